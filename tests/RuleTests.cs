/*
 * Checks the rules the jobs rest on. These are which topology ids CAD colours override under the
 * face-colour flag, and the switch to faceted normals with no suppliers when meshing data exists.
 * They also cover the exceptions thrown by updates and by the missing-facet callback. Each test
 * opens a fresh model and drives it with the same events the job tests use. The static feature
 * flag is reset in a finally block so it cannot leak into later tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ans.Vis.Core.Representation;
using Ans.Vis.Core.Topology;
using Melmedex.Core.Commands;
using Melmedex.Study.Core.PartManagement.Contracts;
using Melmedex.Study.ModelManagerService.Application.Presentation;
using Melmedex.Study.Presentation.Events;
using Melmedex.Study.Presentation.Geometry;
using Melmedex.Utilities;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The rules and error paths that the jobs rest on.
    /// </summary>
    public class RuleTests
    {
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void CadColoursColourFacesAndBodiesOrAnyEntityWithFaceColours(bool allowFaceCadColors)
        {
            var host = HostRun.Start();
            var model = host.Open();
            // Part 1 is the upright.
            var part = model.GetConfiguration().PartManager.Parts[1];
            // Topology ids 0, 1 and 7: the body, its first face and its first edge.
            part.ExternalColorAttributes.Add(new ExternalColorAttribute((255, 128, 0, 255), 0, 1, 7));
            // Set before creation and update, since both run inside the try block.
            FeatureFlags.AllowFaceCadColors = allowFaceCadColors;
            try
            {
                host.Publish(GraphicsEventManager.ObjectCreatedEventName, model);
                host.OutputsGenerated();
            }
            finally
            {
                FeatureFlags.AllowFaceCadColors = false;
            }

            ColorAllocatorRepository.TryGetColorAllocatorForModel(model.GetDataReference(), out var allocator);
            // The base is overridden in both cases by its Bracket colour, as are the upright's
            // body and first face. The edge is overridden only when the flag allows it.
            var expected = new List<ulong> { model.GetConfiguration().PartManager.Parts[0].Id, part.Id, part.Faces[0].Id };
            if (allowFaceCadColors)
                expected.Add(part.Edges[0].Id);
            // Compared without regard to order.
            Assert.Equal(expected.OrderBy(id => id), allocator.OverriddenIds.OrderBy(id => id));
            // Bytes 255, 128, 0 need no brightness shift: plain gamma 2.2.
            Assert.Equal(Math.Pow(128 / 255.0, 2.2), allocator.GetColor(part.Id).G, 5);
        }

        [Fact]
        public void ModelWithMeshingDataGetsNoSuppliersAndFacetedNormals()
        {
            var host = HostRun.Start();
            var model = host.Open();
            // A non-zero handle gives the configuration meshing data.
            model.GetConfiguration().MeshingDataContainer = new IntPtr(1);
            host.Publish(GraphicsEventManager.ObjectCreatedEventName, model);
            host.OutputsGenerated();

            Assert.Empty(host.Api.Topology.Suppliers);
            Assert.Empty(host.Api.Attributes.AttributeSets);
            // The model still gets one representation, but with faceted normals.
            Assert.Equal(NormalDefinition.Faceted(), host.Api.Representations.Representations.Single().Value.NormalSource);
        }

        [Fact]
        public void UpdatesThrowWithoutTheServiceOrWithoutAColourAllocator()
        {
            var host = HostRun.Start();
            var model = host.Open();
            host.Publish(GraphicsEventManager.ObjectCreatedEventName, model);
            // Replacing the model management with a plain object makes the next update throw.
            model.GetSimulation().ModelManagement = new object();
            Assert.Throws<InvalidOperationException>(() => host.OutputsGenerated());

            // A model never published as created has no colour allocator, so its update fails the
            // lookup.
            var uncreated = HostRun.Start();
            uncreated.Open();
            Assert.Throws<KeyNotFoundException>(() => uncreated.OutputsGenerated());
        }

        [Fact]
        public void MissingFacetWarningThrowsForAFaceWithoutReferenceOrWithoutContext()
        {
            var host = HostRun.Start();
            var model = host.Open();
            ITopologyCallback callback = new TopologyCallback(model.GetDataReference());
            var face = model.GetConfiguration().PartManager.Parts[0].Faces[0].Id;

            // Id 999 matches no face, so the call throws, and no warning is recorded.
            Assert.Throws<NullReferenceException>(() => callback.IdsExcluded(new[] { face, 999UL }));
            Assert.Empty(host.Warnings);
            // With no current context, even a valid face throws.
            CurrentContext.Current = null;
            Assert.Throws<InvalidOperationException>(() => callback.IdsExcluded(new[] { face }));
        }
    }
}
