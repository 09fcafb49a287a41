/*
 * Drives one host through a full run on the model file named by the first argument. The run loads
 * the add-in, raises the presentation layer, opens the model and announces it, then reports
 * outputs generated. It then turns translucency and the exploded view on, asks for the result's
 * bounding box twice and deletes the model. After each step, Show prints the topology suppliers,
 * attribute sets, representations and synchronizers held by the host's Api, plus any warnings
 * published since the last step.
 */
using System;
using System.IO;
using System.Linq;
using Ans.SceneGraph.Components;
using Ans.Vis.Core.Synchronize;
using Melmedex.Study.Core.FeatureNames;
using Melmedex.Study.Core.Objects;
using Melmedex.Study.Core.SolverManager;
using Melmedex.Study.Presentation.Events;

namespace Example
{
    /// <summary>
    /// Runs the add-in in the host's place on a model file and prints, after each step, what the
    /// viewer stand-in holds.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            var host = new Host();
            host.LoadAddin();
            // On unless the MODEL_MANAGER_SERVICE environment variable is exactly "off".
            Console.WriteLine("Add-in loaded, model manager service feature "
                + (ModelManagerFeatureHelper.IsModelManagerServiceEnabled() ? "on" : "off (MODEL_MANAGER_SERVICE=off)"));
            host.RaisePresentationLayer();
            Show(host, "presentation layer raised");

            // The first argument must exist; Open reads the file's lines once.
            var model = host.Open(File.ReadLines(args[0]));
            var modelRef = model.GetDataReference();
            // Published only after Open has served the configuration, so handlers can reach its
            // parts.
            host.Publish(GraphicsEventManager.ObjectCreatedEventName, model);
            Show(host, "model " + modelRef.Name + " created");
            host.OutputsGenerated();
            Show(host, "outputs of the import generated");

            var keyGenerator = host.KeyGenerator;
            if (keyGenerator == null)
            {
                Console.WriteLine("No key generator is registered: the add-in wired nothing.");
            }
            else
            {
                // Skipped when the add-in registered no generator.
                keyGenerator.HACK_RenderModelAsTranslucent(true);
                Show(host, "see-through on");
            }

            host.SceneState.DisplayedModelDataRef = modelRef;
            host.SceneState.IsExplodeEnabled = true;
            Show(host, "exploded view on");

            if (keyGenerator != null)
            {
                // The solution's execution scope hands back the model as input, so the bounding
                // box is worked out from that model's parts.
                var result = new UserObject(host.Study, "result") { Solution = new PhysicsDefinition(model) };
                var first = keyGenerator.WorldDomainBoundingBox(result);
                var second = keyGenerator.WorldDomainBoundingBox(result);
                // ReferenceEquals shows whether the second call returned the same object as the
                // first.
                Console.WriteLine($"== world bounding box of the result, asked twice: {first.Value.Min} to {first.Value.Max} {first.Unit}"
                    + (ReferenceEquals(first, second) ? ", the second from the cache" : ", computed again"));
            }

            host.Delete(model);
            Show(host, "model deleted; what is left");
        }

        private static void Show(Host host, string step)
        {
            Console.WriteLine("== " + step);
            foreach (var (key, supplier) in host.Api.Topology.Suppliers)
            {
                // Assumes every topology supplier is of this type; any other throws
                // InvalidCastException.
                var topology = (ModelManagerServiceTopologySupplier)supplier;
                Console.WriteLine($"topology supplier '{key.Name}': {topology.VertexIds.Count()} vertex, "
                    + $"{topology.EdgeIds.Count()} edge and {topology.FaceIds.Count()} face ids");
            }
            foreach (var (key, set) in host.Api.Attributes.AttributeSets)
                Console.WriteLine($"attribute set '{key.Name}': {set.Ids.Count()} ids");
            foreach (var (key, representation) in host.Api.Representations.Representations)
                Console.WriteLine($"representation '{key.Name}': {representation.NormalSource}");
            foreach (var (key, synchronizer) in host.Api.Synchronizers.Synchronizers)
            {
                // A synchronizer that matches none of these cases prints nothing.
                switch (synchronizer)
                {
                    case TopologyAppearance appearance:
                        Console.WriteLine($"appearance '{key.Name}'");
                        foreach (var (category, pairs) in appearance.Materials)
                        {
                            // Pairs are (id, material); grouping by material prints one line per
                            // material listing every id that uses it.
                            foreach (var material in pairs.GroupBy(pair => pair.Item2))
                            {
                                var (color, alpha) = host.MaterialLibrary.Materials[material.Key];
                                // Invariant formatting keeps the decimal point the same whatever
                                // the machine's culture.
                                Console.WriteLine(FormattableString.Invariant(
                                    $"  {category.Name}: colour ({color.R:0.###}, {color.G:0.###}, {color.B:0.###}) alpha {alpha:0.###} on ids ")
                                    + string.Join(", ", material.Select(pair => pair.Item1)));
                            }
                        }
                        break;
                    case TimeSynchronizer time:
                        Console.WriteLine("time synchronizer " + (time.Enabled ? "enabled" : "disabled"));
                        break;
                    case TimeKeyedTransform transform:
                        Console.WriteLine($"'{key.Name}': explode offset "
                            + (transform.Definitions == null ? "not set" : transform.Definitions.Last().TranslationTo.Value + " m"));
                        break;
                    case Synchronizer plain:
                        Console.WriteLine($"'{key.Name}': {plain.Kind}");
                        break;
                }
            }
            foreach (var warning in host.Warnings)
                Console.WriteLine("warning: " + warning);
            // Cleared so each step prints only the warnings raised since the previous one.
            host.Warnings.Clear();
        }
    }
}
