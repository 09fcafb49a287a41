/*
 * Sets up one run of the host and drives its steps. The constructor gives the run a fresh event
 * hub and an empty key-generator registry, puts the study into the project and sets the calling
 * thread's command context. It then subscribes the host so every StandardMessageEvent's text lands
 * in Warnings. After construction the calls go LoadAddin, then RaisePresentationLayer, then Open.
 * Open builds a configuration of box parts, serves it and records the model as the output of an
 * Import task. The Publish overloads then push events synchronously through the same hub.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Ans.SceneGraph.Properties;
using Ans.Vis.Core.Api;
using Ans.Vis.Core.Synchronize;
using Melmedex.Core.Commands;
using Melmedex.Core.DataModel;
using Melmedex.Core.DataModel.ProjectSystem;
using Melmedex.Core.Events;
using Melmedex.Core.Messaging;
using Melmedex.Study.Addin.Core;
using Melmedex.Study.Common;
using Melmedex.Study.Common.Interfaces;
using Melmedex.Study.Core.Common.Geometry;
using Melmedex.Study.Core.MathObjects;
using Melmedex.Study.Core.PartManagement.Contracts;
using Melmedex.Study.Geometry.ModelManagerService;
using Melmedex.Study.Presentation.Events;
using Melmedex.Study.Presentation.Geometry;
using Melmedex.Study.Presentation.Geometry.Generators;
using Melmedex.Study.Presentation.Scene;
using Melmedex.Study.Presentation.Utility;
using Melmedex.Study.Solution.Common;
using Melmedex.Study.Tasks;

namespace Example
{
    /// <summary>
    /// Does the host application's part of a run: loads the add-in, raises the presentation
    /// layer, opens a model file into a study and publishes the host's events. Warnings that are
    /// published are kept.
    /// </summary>
    public class Host : IEventFilter, IEventObserver
    {
        /// <summary>
        /// Incremented before each Open, so the first model and its configuration both get id 1,
        /// the second 2.
        /// </summary>
        private uint _lastModelId;

        public Host()
        {
            // Set before the command context is made, because that context keeps the hub it is
            // given.
            GraphicsEventManager.Instance = new GraphicsEventManager();
            // Cleared so that KeyGenerator only sees generators registered after this host was
            // built.
            AttributeSetKeyGeneratorRegistry.KeyGenerators.Clear();
            // Lets Project.GetContainersByType find the study by its type string.
            Project.Containers.Add(Study);
            // CurrentContext is thread-static, so only the thread that built the host has this
            // context.
            CurrentContext.Current = new CommandContext(Project, GraphicsEventManager.Instance);
            // The host is both filter and observer: IsMatch admits only StandardMessageEvent, and
            // Receive keeps its "Text".
            GraphicsEventManager.Instance.Subscribe(this, this);
        }

        public Project Project { get; } = new Project();

        public DataContainerReference Study { get; } = new DataContainerReference("Melmedex.Study.Addin.Addin:Study");

        public VisualizationApi Api { get; } = new VisualizationApi();

        public SceneState SceneState { get; } = new SceneState();

        /// <summary>
        /// The constructor records this instance in a static table under its address and port, so
        /// ModelManagerService.At with the same pair returns it.
        /// </summary>
        public ModelManagerService Service { get; } = new ModelManagerService("localhost", 50051);

        public List<string> Warnings { get; } = new List<string>();

        /// <summary>
        /// Null when nothing has been registered since construction; with several, the last one
        /// wins.
        /// </summary>
        public IAttributeSetKeyGenerator KeyGenerator => AttributeSetKeyGeneratorRegistry.KeyGenerators.LastOrDefault();

        /// <summary>
        /// Only works after RaisePresentationLayer has stored the library under this key.
        /// </summary>
        public AppearanceLibrary MaterialLibrary =>
            (AppearanceLibrary)Api.Synchronizers.Synchronizers[AppearanceUtilities.MaterialLibrarySynchronizerKey];

        /// <summary>
        /// Finds the add-in's application provider, creates it and loads it.
        /// </summary>
        public void LoadAddin()
        {
            var addin = Assembly.Load("Melmedex.Study.ModelManagerService.Application");
            // Single throws unless exactly one type in the assembly derives from
            // ApplicationProvider.
            var provider = addin.GetTypes().Single(type => type.IsSubclassOf(typeof(ApplicationProvider)));
            ((ApplicationProvider)Activator.CreateInstance(provider)).OnLoad();
        }

        /// <summary>
        /// The material library (with the default edge colour), time and geometry filter
        /// synchronizers exist before the presentation layer says it is initialized.
        /// </summary>
        public void RaisePresentationLayer()
        {
            var library = new AppearanceLibrary();
            library.MakeMaterial(AppearanceUtilities.DefaultEdgeColor, new Color3(0, 0, 0), 1, 0, 0, 0);
            Api.Synchronizers.Synchronizers[AppearanceUtilities.MaterialLibrarySynchronizerKey] = library;
            Api.Synchronizers.Synchronizers[ExplodedViewKeyGenerator.TimeSynchronizerKey] = new TimeSynchronizer();
            Api.Synchronizers.Synchronizers[Melmedex.Study.Presentation.Bootstrap.FilterSynchronizerKey] = new Synchronizer("geometry filter");
            // Published last, so observers handling it already find all three synchronizers.
            Publish("PresentationLayerInitialized",
                ("PresentationInitializationContext", new PresentationInitializationContext(Api, SceneState)));
        }

        /// <summary>
        /// Opens a model file's lines (the stand-in of opening a CAD file) into a model of the
        /// study, made by an Import task whose output holds it, and served by the model manager
        /// service. Each part is one box body.
        /// </summary>
        public Model Open(IEnumerable<string> lines)
        {
            var configuration = new Configuration(++_lastModelId);
            Model model = null;
            // Lines are trimmed first; blank lines and lines starting with "#" are skipped.
            foreach (var line in lines.Select(text => text.Trim()).Where(text => text.Length > 0 && !text.StartsWith("#")))
            {
                // A null separator array splits on any whitespace.
                var words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (words[0] == "model")
                {
                    var simulation = new Simulation { ModelManagement = Service };
                    // A model line reads "model name unit", and the unit is used for every part's
                    // corners.
                    model = new Model(Study, words[1], _lastModelId, words[2], simulation, configuration);
                    continue;
                }
                // A part line before any model line is rejected.
                if (words[0] != "part" || model == null)
                    throw new FormatException("Expected a model line, then part lines: " + line);

                var unit = model.GetLengthUnitString();
                // Words 2 to 7 are the min and max corners, parsed with the invariant culture;
                // "part P 0 0 0 1 2 3" gives min (0,0,0) and max (1,2,3).
                var corners = words.Skip(2).Take(6).Select(word => double.Parse(word, CultureInfo.InvariantCulture)).ToArray();
                // The first part gets id 1 and topology ids 1 to 27 (body, faces 2–7, edges 8–19,
                // vertices 20–27), so the next part starts at 28.
                var part = configuration.PartManager.AddPart(words[1],
                    new Point3DUnited(corners[0], corners[1], corners[2], unit), new Point3DUnited(corners[3], corners[4], corners[5], unit));
                var options = words.Skip(8).ToList();
                var color = options.IndexOf("color");
                if (color >= 0)
                {
                    // Expects "color r g b" with three values from 0 to 255; byte.Parse throws
                    // outside that range.
                    var rgb = options.Skip(color + 1).Take(3).Select(byte.Parse).ToArray();
                    // Alpha is 255, and topology id 0 is the part's body entry.
                    part.ExternalColorAttributes.Add(new ExternalColorAttribute((rgb[0], rgb[1], rgb[2], 255), 0));
                }
                var noFacets = options.IndexOf("nofacets");
                if (noFacets >= 0)
                {
                    // Face numbers are 1-based and run up to "color" or the end; "nofacets 2 5
                    // color 9 9 9" marks Faces[1] and Faces[4].
                    part.FacesWithoutFacets.AddRange(options.Skip(noFacets + 1).TakeWhile(word => word != "color")
                        .Select(word => part.Faces[int.Parse(word) - 1]));
                }
            }

            // Served only after every part has been added; the service keys it by configuration
            // id.
            Service.Serve(configuration);
            // If there was no model line, model is still null here and this line throws
            // NullReferenceException.
            var task = new StudyTask(Study, "import of " + model.GetDataReference().Name, "Import");
            // This output is how UserObjectToTaskQueryLogic finds an Import task for the model.
            new TaskOutput(Study, "output of " + task.GetDataReference().Name, task).AllOutputObjects.Add(model);
            return model;
        }

        /// <summary>
        /// Event throws on duplicate keys; observers run before this returns.
        /// </summary>
        public void Publish(string eventName, params (string Key, object Value)[] data) =>
            GraphicsEventManager.Instance.PublishAndWait(new Event(eventName, data));

        public void Publish(string eventName, Model model) => Publish(eventName, ("DataReference", model.GetDataReference()));

        public void OutputsGenerated() => Publish("ContainerOutputsGenerated", ("Container", Study));

        /// <summary>
        /// The model is deleted before the event, so observers see a reference that no longer binds
        /// and a model already gone from its task outputs.
        /// </summary>
        public void Delete(Model model)
        {
            model.Delete();
            Publish(GraphicsEventManager.ObjectDeletedEventName, model);
        }

        bool IEventFilter.IsMatch(IEvent eventInformation) => eventInformation is StandardMessageEvent;

        void IEventObserver.Receive(IEvent eventInformation) => Warnings.Add((string)eventInformation.GetData("Text"));
    }
}
