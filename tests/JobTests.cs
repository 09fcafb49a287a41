/*
 * Tests each job the add-in does once the host joins it. Covered are wiring under the
 * MODEL_MANAGER_SERVICE variable, one-time presentation wiring, model events fanned out to
 * listeners, topology and attribute suppliers, and per-model synchronizers and representations.
 * Also covered are CAD colours and see-through, the exploded view, base model keys, bounding-box
 * caching and missing-facet warnings. Most tests start a fresh host through HostRun, publish
 * events, then call OutputsGenerated to drive the update path. They touch static state such as the
 * environment variable, the key generator registry and the colour allocator repository, so they
 * depend on the assembly setting that runs tests one at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ans.SceneGraph.Components;
using Ans.Vis.Core.Api;
using Ans.Vis.Core.Attributes;
using Ans.Vis.Core.Representation;
using Ans.Vis.Core.Synchronize;
using Ans.Vis.Core.Topology;
using Example;
using Melmedex.Core.DataModel;
using Melmedex.Study.Common.Interfaces;
using Melmedex.Study.Core.Objects;
using Melmedex.Study.Core.SolverManager;
using Melmedex.Study.Presentation.Events;
using Melmedex.Study.Presentation.Geometry;
using Melmedex.Study.Presentation.Scene;
using Melmedex.Study.Tasks;
using Melmedex.Study.Tasks.Logic.Queries;
using Melmedex.Study.ModelManagerService.Application.Presentation;
using Xunit;

namespace Tests
{
    /// <summary>
    /// One test a job, through the add-in as the host joins it.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Synchronizers the host owns itself, in sorted order. When the add-in is unwired or the
        /// model is deleted, only these remain.
        /// </summary>
        private static readonly string[] HostSynchronizers = { "explode time", "geometry filter", "material library" };

        [Fact]
        public void FeatureOnWiresTheAddinAndOffLeavesItUnwired()
        {
            // With the variable unset, Start wires the add-in and a key generator exists.
            Assert.NotNull(HostRun.Start().KeyGenerator);

            // Set before Start so that this host comes up unwired. The finally block clears it so
            // later tests see the default again.
            Environment.SetEnvironmentVariable("MODEL_MANAGER_SERVICE", "off");
            try
            {
                var host = HostRun.Start();
                host.Import();
                Assert.Null(host.KeyGenerator);
                // An unwired host adds no per-model synchronizers and no topology suppliers on
                // import.
                Assert.Equal(HostSynchronizers, host.SynchronizerNames());
                Assert.Empty(host.Api.Topology.Suppliers);
            }
            finally
            {
                Environment.SetEnvironmentVariable("MODEL_MANAGER_SERVICE", null);
            }
        }

        [Fact]
        public void PresentationIsWiredOnTheFirstInitializationOnly()
        {
            var host = HostRun.Start();
            // A second API, published as though the presentation layer were initialized again; it
            // must stay empty.
            var second = new VisualizationApi();
            host.Publish("PresentationLayerInitialized",
                ("PresentationInitializationContext", new PresentationInitializationContext(second, new SceneState())));
            host.Import();

            // Exactly one key generator in the static registry shows that the second event
            // registered nothing.
            Assert.Single(AttributeSetKeyGeneratorRegistry.KeyGenerators);
            Assert.Empty(second.Synchronizers.Synchronizers);
            // Per-model synchronizers still land on the first API.
            Assert.Contains("Lifetime of bracket", host.SynchronizerNames());
        }

        /// <summary>
        /// Records each callback as listener name plus event, so the test can check the order
        /// across both listeners.
        /// </summary>
        private class RecordingListener : IModelListener
        {
            private readonly string _name;
            private readonly List<string> _calls;

            public RecordingListener(string name, List<string> calls)
            {
                _name = name;
                _calls = calls;
            }

            public void ModelCreated(Melmedex.Study.Core.Common.Geometry.Model model) => _calls.Add(_name + " created");

            public void UpdateModel(Melmedex.Study.Core.Common.Geometry.Model model) => _calls.Add(_name + " update");

            public void ClearModel(DataReference modelRef) => _calls.Add(_name + " clear");

            public void ModelDeleted(DataReference modelRef) => _calls.Add(_name + " deleted");
        }

        [Fact]
        public void ModelEventsReachEveryListenerWithEachClearBeforeTheUpdates()
        {
            // Skips HostRun.Start; the listeners are subscribed directly to a ModelEventManager
            // built on the shared GraphicsEventManager instance.
            var host = new Host();
            var calls = new List<string>();
            var modelEventManager = new ModelEventManager(GraphicsEventManager.Instance);
            modelEventManager.Subscribe(new RecordingListener("a", calls));
            modelEventManager.Subscribe(new RecordingListener("b", calls));
            var model = host.Open();
            var task = UserObjectToTaskQueryLogic.GetTaskThatContainsUserObject(model);

            host.Publish(GraphicsEventManager.ObjectCreatedEventName, model);
            host.Publish(GraphicsEventManager.ObjectLoadedEventName, model);
            host.OutputsGenerated();
            host.Publish(GraphicsEventManager.TaskFailedEventName, ("Task", task.GetDataReference()));
            host.Publish("ClearModelEventName", ("Model", model.GetDataReference()));
            // Collected before the deletion; the assert below expects exactly the opened model.
            var models = ModelEventManager.GetModelsFromContainer(host.Study);
            host.Delete(model);

            Assert.Equal(new[] { model }, models);
            // Each event reaches a before b. Every update round clears both listeners before
            // updating either. Deletion clears and deletes one listener at a time.
            var update = new[] { "a clear", "b clear", "a update", "b update" };
            var expected = new[] { "a created", "b created", "a created", "b created" }
                .Concat(update).Concat(update).Concat(update)
                .Concat(new[] { "a clear", "b clear", "a clear", "a deleted", "b clear", "b deleted" });
            Assert.Equal(expected, calls);
        }

        [Fact]
        public void SuppliersHoldTheConfigurationsIdsUntilTheModelIsCleared()
        {
            var host = HostRun.Start();
            var model = host.Import();
            var parts = model.GetConfiguration().PartManager.Parts;
            var sets = host.Api.Attributes.AttributeSets;

            // Supplier and attribute set keys are named after the model, here "bracket".
            var topology = (ModelManagerServiceTopologySupplier)host.Api.Topology.Suppliers[new TopologySupplierKey("topology of bracket")];
            // Face ids of all parts in part order; the faces attribute set below must hold the
            // same list.
            Assert.Equal(parts.SelectMany(part => part.Faces).Select(face => face.Id), topology.FaceIds);
            var vertices = sets[new NodalAttributeSetKey("vertices of bracket")];
            Assert.Equal(parts.SelectMany(part => part.Vertices).Select(vertex => vertex.Id), vertices.Ids);
            Assert.Equal(new AttributeSupplier("vertices", "mm"), vertices.VertexSupplier);
            var edges = sets[new ElementalAttributeSet1DKey("edges of bracket")];
            Assert.Equal(parts.SelectMany(part => part.Edges).Select(edge => edge.Id), edges.Ids);
            Assert.Equal(new AttributeSupplier("edge elements"), edges.ElementSupplier);
            var faces = sets[new ElementalAttributeSet2DKey("faces of bracket")];
            Assert.Equal(topology.FaceIds, faces.Ids);
            Assert.Equal(new AttributeSupplier("face elements"), faces.ElementSupplier);
            // Face normals are supplied per vertex, under the "normals" key that representations
            // use.
            Assert.Equal(new AttributeSupplier("face vertex normals"), faces.NodalAttributes[new NodalAttribute3DKey("normals")]);

            // Clearing the model drops every supplier and attribute set; sets is the API's own
            // collection, so it is empty afterwards too.
            host.Publish("ClearModelEventName", ("Model", model.GetDataReference()));
            Assert.Empty(host.Api.Topology.Suppliers);
            Assert.Empty(sets);
        }

        [Fact]
        public void PresentationIsMadeOnCreateBuiltOnUpdateAndRemovedOnDelete()
        {
            var host = HostRun.Start();
            var model = host.Open();
            // Creation alone makes the three per-model synchronizers and the colour allocator; the
            // representation is read only after OutputsGenerated.
            host.Publish(GraphicsEventManager.ObjectCreatedEventName, model);
            Assert.IsType<Synchronizer>(host.Synchronizer("volume plane for bracket"));
            Assert.IsType<TopologyAppearance>(host.Synchronizer("appearance for bracket"));
            Assert.IsType<Synchronizer>(host.Synchronizer("visibility of bracket"));
            Assert.True(ColorAllocatorRepository.TryGetColorAllocatorForModel(model.GetDataReference(), out var allocator));

            host.OutputsGenerated();
            var representation = host.Api.Representations.Representations[new RepresentationKey("bracket")];
            // By default the representation takes nodal normals from the faces set and reuses the
            // model's allocator.
            Assert.Equal(NormalDefinition.Nodal(new NodalAttribute3DKey("normals")), representation.NormalSource);
            Assert.Same(allocator, representation.ColorAllocator);

            // Changing the owning task's type to Mesh switches the next update to faceted normals.
            UserObjectToTaskQueryLogic.GetTaskThatContainsUserObject(model).Type = "Mesh";
            host.OutputsGenerated();
            Assert.Equal(NormalDefinition.Faceted(), host.Api.Representations.Representations[new RepresentationKey("bracket")].NormalSource);

            // Deletion removes every per-model synchronizer, leaving only the host's own, and
            // drops the allocator.
            host.Delete(model);
            Assert.Equal(HostSynchronizers, host.SynchronizerNames());
            Assert.False(ColorAllocatorRepository.TryGetColorAllocatorForModel(model.GetDataReference(), out _));
        }

        [Fact]
        public void CadColoursAreLinearAndOpaqueOnTheirBodies()
        {
            var host = HostRun.Start();
            var model = host.Import();
            // Part 0 is the base, coloured 204 204 204 in Bracket.
            var baseId = model.GetConfiguration().PartManager.Parts[0].Id;

            var appearance = (TopologyAppearance)host.Synchronizer("appearance for bracket");
            var baseColor = appearance.Materials[new TopologyAppearanceCategory("model base colors")].Single(pair => pair.Item1 == baseId).Item2;
            var (color, alpha) = host.MaterialLibrary.Materials[baseColor];
            // 204 / 255 = 0.8 exactly, so the channel reaches the material with no gamma step, and
            // the alpha stays 1.
            Assert.Equal(0.8f, color.R, 5);
            Assert.Equal(0.8f, color.B, 5);
            Assert.Equal(1f, alpha);
        }

        [Fact]
        public void SeeThroughSetsTheAlphaOfEveryBaseColourOnce()
        {
            var host = HostRun.Start();
            host.Import();
            var appearance = (TopologyAppearance)host.Synchronizer("appearance for bracket");
            var category = new TopologyAppearanceCategory("model base colors");
            // Reads the alpha of each base colour's material afresh on every call.
            float[] Alphas() => appearance.Materials[category].Select(pair => host.MaterialLibrary.Materials[pair.Item2].Alpha).ToArray();

            // Both parts' base colours switch to an alpha of 150 / 255 ≈ 0.588.
            host.KeyGenerator.HACK_RenderModelAsTranslucent(true);
            Assert.Equal(new[] { 150 / 255f, 150 / 255f }, Alphas());
            var pairs = appearance.Materials[category];
            // A repeated true leaves the same pairs instance in place, so nothing is rebuilt.
            host.KeyGenerator.HACK_RenderModelAsTranslucent(true);
            Assert.Same(pairs, appearance.Materials[category]);

            host.KeyGenerator.HACK_RenderModelAsTranslucent(false);
            Assert.Equal(new[] { 1f, 1f }, Alphas());
            // The library throws when a material is made twice: the edge colour and two colours,
            // opaque and see-through.
            host.KeyGenerator.HACK_RenderModelAsTranslucent(true);
            // 1 edge colour plus 2 base colours times 2 alphas gives 5. Switching back to true
            // reuses the see-through materials rather than making them again.
            Assert.Equal(5, host.MaterialLibrary.Materials.Count);
        }

        [Fact]
        public void ExplodedViewMovesEachPartByItsScaledCentreOffset()
        {
            var host = HostRun.Start();
            // Part lines give two corners: a spans x 0 to 2 and b spans x 4 to 6, so the box is 6
            // × 2 × 2 mm.
            var model = host.Import("model pair mm\npart a 0 0 0 2 2 2\npart b 4 0 0 6 2 2");
            var key = "explode transform of part 1 of pair";
            Assert.All(model.GetConfiguration().PartManager.Parts, part =>
                Assert.IsType<TimeKeyedTransform>(host.Synchronizer("explode transform of part " + part.Id + " of pair")));

            // Showing the model and turning explode on enables the host's explode time.
            host.SceneState.DisplayedModelDataRef = model.GetDataReference();
            host.SceneState.IsExplodeEnabled = true;

            Assert.True(((ITime)host.Synchronizer("explode time")).Enabled);
            // Part a sits 2 mm left of the centre; the box 6 x 2 x 2 scales x by 1 / (6 / √44 · √3).
            var offset = ((ITimeKeyedTransform)host.Synchronizer(key)).Definitions.Last().TranslationTo;
            Assert.Equal("m", offset.Unit);
            // Trace: 6 / √44 · √3 ≈ 1.567; −0.002 m / 1.567 ≈ −0.001277, doubled ≈ −0.00255 m. The
            // value is in metres, although the model is in mm.
            Assert.Equal(-0.002 / (6 / Math.Sqrt(44) * Math.Sqrt(3)) * 2, offset.Value.X, 9);
            Assert.Equal(0, offset.Value.Y, 9);

            host.Delete(model);
            // The transform goes away with the model.
            Assert.Null(host.Synchronizer(key));
        }

        [Fact]
        public void BaseModelKeysFindWhatTheRegistrarRegistered()
        {
            var host = HostRun.Start();
            var modelRef = host.Import().GetDataReference();
            // Keys regenerated from the model reference alone must match what import registered.
            var keys = host.KeyGenerator.GetBaseModelKeys(modelRef);

            Assert.Contains(keys.TopologySupplierKey, host.Api.Topology.Suppliers.Keys);
            Assert.Contains(keys.VertexAttributeSetKey, host.Api.Attributes.AttributeSets.Keys);
            Assert.Contains(keys.EdgeAttributeSetKey, host.Api.Attributes.AttributeSets.Keys);
            var faces = host.Api.Attributes.AttributeSets[keys.FaceAttributeSetKey];
            Assert.Contains(keys.NormalDefinition.NormalsKey, faces.NodalAttributes.Keys);
            Assert.Contains(host.KeyGenerator.GenerateBaseModelRepresentationKey(modelRef), host.Api.Representations.Representations.Keys);
        }

        [Fact]
        public void WorldBoundingBoxIsCachedPerSolutionUntilTheModelIsCleared()
        {
            var host = HostRun.Start();
            var model = host.Import();
            // A user object whose solution refers to the model, which the bounding box is computed
            // from.
            var result = new UserObject(host.Study, "result") { Solution = new PhysicsDefinition(model) };

            var box = host.KeyGenerator.WorldDomainBoundingBox(result);
            Assert.Equal("mm", box.Unit);
            // The base reaches (100, 60, 10) and the upright (10, 60, 80), so the maximum is (100,
            // 60, 80) in the model's mm.
            Assert.Equal((100.0, 60.0, 80.0), (box.Value.Max.X, box.Value.Max.Y, box.Value.Max.Z));
            // A second call returns the cached instance.
            Assert.Same(box, host.KeyGenerator.WorldDomainBoundingBox(result));

            host.Publish("ClearModelEventName", ("Model", model.GetDataReference()));
            // Clearing the model drops the cache, so a new box is built.
            Assert.NotSame(box, host.KeyGenerator.WorldDomainBoundingBox(result));
            // A user object with no solution is rejected.
            Assert.Throws<ArgumentException>(() => host.KeyGenerator.WorldDomainBoundingBox(new UserObject(host.Study, "no solution")));
        }

        [Fact]
        public void FacesWithoutFacetsGiveOneWarningNamingThem()
        {
            var host = HostRun.Start();
            host.Import("model plate mm\npart plate 0 0 0 1 1 1 nofacets 2 5");

            // Both faces without facets are named in a single warning rather than one warning
            // each.
            var warning = Assert.Single(host.Warnings);
            Assert.EndsWith("missing facet information: plate.Face2, plate.Face5.", warning);
        }
    }
}
