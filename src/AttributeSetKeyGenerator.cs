/*
 * Builds the string keys under which a model's topology supplier, attribute sets, synchronizers
 * and representations are stored, each formed from a fixed prefix plus the model data reference's
 * Name. The static builders are shared with AttributeRegistrar, which registers and removes
 * entries under these keys, so both sides must stay in step. Interface members mostly forward to
 * these static builders or to ModelRepresentationKeyGenerator. The instance holds a base color
 * repository and a bounding box provider and passes calls through to them. Virtual-topology and
 * analytic key requests report that no keys exist.
 */
using Melmedex.Study.Presentation.Geometry;
using System.Collections.Generic;
using ANSTopology = Ans.Vis.Core.Topology;
using ANSAttributes = Ans.Vis.Core.Attributes;
using ANSSynchronize = Ans.Vis.Core.Synchronize;
using ANSRepresentation = Ans.Vis.Core.Representation;
using Melmedex.Study.Presentation.Utility;
using Melmedex.Core.DataModel;
using Melmedex.Study.Core.ReferenceManager.Contracts;

namespace Melmedex.Study.ModelManagerService.Application.Presentation
{
    /// <summary>
    /// Generate <see cref="ANSTopology.ITopologySupplier"/> and <see cref="ANSAttributes.IAttributeSet"/>
    /// keys for <see cref="ANSAttributes.IAttributeRepository"/> and <see cref="ANSTopology.ITopologyRepository"/>
    /// </summary>
    internal class AttributeSetKeyGenerator : IAttributeSetKeyGenerator
    {
        /// <summary>
        /// The same instance that Bootstrap hands to ModelPresentationHandler, so the translucency
        /// switch below acts on shared state.
        /// </summary>
        private readonly HACK_BaseColorRepository _baseColorRepository;
        private readonly ModelExplodeHandler _explodeHandler;
        private readonly IWorldDomainBoundingBoxProvider _boundingBoxProvider;

        internal AttributeSetKeyGenerator(HACK_BaseColorRepository baseColorRepository, ModelExplodeHandler explodeHandler, IWorldDomainBoundingBoxProvider boundingBoxProvider)
        {
            _baseColorRepository = baseColorRepository;
            _explodeHandler = explodeHandler;
            _boundingBoxProvider = boundingBoxProvider;
        }

        internal static ANSTopology.TopologySupplierKey GenerateTopologySupplierKey(DataReference modelDataRef)
        {
            // For a model named Part1 this gives "topology of Part1"; two models with the same
            // Name get the same key.
            return new ANSTopology.TopologySupplierKey("topology of " + modelDataRef.Name);
        }

        internal static ANSAttributes.ElementalAttributeSet2DKey GenerateFaceAttributeSetKey(DataReference modelDataRef)
        {
            // Same pattern gives "faces of Part1", "edges of Part1" and "vertices of Part1" below,
            // so all key types differ only by prefix.
            return new ANSAttributes.ElementalAttributeSet2DKey("faces of " + modelDataRef.Name);
        }

        internal static ANSAttributes.ElementalAttributeSet1DKey GenerateEdgeAttributeSetKey(DataReference modelDataRef)
        {
            return new ANSAttributes.ElementalAttributeSet1DKey("edges of " + modelDataRef.Name);
        }

        internal static ANSAttributes.NodalAttributeSetKey GenerateVertexAttributeSetKey(DataReference modelDataRef)
        {
            return new ANSAttributes.NodalAttributeSetKey("vertices of " + modelDataRef.Name);
        }

        IEnumerable<ANSRepresentation.RepresentationKey> IAttributeSetKeyGenerator.GenerateRepresentationKeys(DataReference modelDataRef)
        {
            // Yields exactly one key, the same one the base model key returns, so callers
            // iterating all representations see a single entry.
            yield return ModelRepresentationKeyGenerator.GenerateRepresentationKey(modelDataRef);
        }

        ANSRepresentation.RepresentationKey IAttributeSetKeyGenerator.GenerateBaseModelRepresentationKey(
            DataReference modelDataRef)
        {
            return ModelRepresentationKeyGenerator.GenerateRepresentationKey(modelDataRef);
        }

        ANSRepresentation.RepresentationKey IAttributeSetKeyGenerator.GetRepresentationKeyContainingReference(DataReference modelDataRef, IWrapReference reference)
        {
            // The reference is not inspected: any reference maps to the model's single
            // representation.
            return ModelRepresentationKeyGenerator.GenerateRepresentationKey(modelDataRef);
        }

        internal static ANSAttributes.NodalAttribute3DKey FaceVertexNormalsAttributeKey 
            => new ANSAttributes.NodalAttribute3DKey("normals");

        ANSSynchronize.SynchronizerKey IAttributeSetKeyGenerator.GenerateAppearanceSynchronizerKey(DataReference modelDataRef)
        {
            return GenerateAppearanceSynchronizerKey(modelDataRef);
        }

        internal static ANSSynchronize.SynchronizerKey GenerateAppearanceSynchronizerKey(
            DataReference modelDataRef)
        {
            // Appearance, visibility, mesh visibility and volume plane keys each use a distinct
            // prefix, so all four can exist for one model without clashing.
            return new ANSSynchronize.SynchronizerKey("appearance for " + modelDataRef.Name);
        }

        ANSSynchronize.SynchronizerKey IAttributeSetKeyGenerator.GenerateVisibilitySynchronizerKey(DataReference modelDataRef)
        {
            return GenerateVisibilitySynchronizerKey(modelDataRef);
        }

        internal static ANSSynchronize.SynchronizerKey GenerateVisibilitySynchronizerKey(
            DataReference modelDataRef)
        {
            return new ANSSynchronize.SynchronizerKey("visibility of " + modelDataRef.Name);
        }

        ANSSynchronize.SynchronizerKey IAttributeSetKeyGenerator.GenerateMeshVisibilitySynchronizerKeyFromModel(DataReference modelDataRef)
        {
            return GenerateMeshVisibilitySynchronizerKeyFromModel(modelDataRef);
        }

        internal static ANSSynchronize.SynchronizerKey GenerateMeshVisibilitySynchronizerKeyFromModel(
            DataReference modelDataRef)
        {
            return new ANSSynchronize.SynchronizerKey("mesh visibility of " + modelDataRef.Name);
        }

        internal static ANSSynchronize.SynchronizerKey GenerateVolumePlaneKey(DataReference modelDataRef)
        {
            return new ANSSynchronize.SynchronizerKey("volume plane for " + modelDataRef.Name);
        }

        ANSSynchronize.SynchronizerKey IAttributeSetKeyGenerator.GenerateVolumePlaneKey(
            DataReference modelDataRef)
        {
            return GenerateVolumePlaneKey(modelDataRef);
        }

        void IAttributeSetKeyGenerator.HACK_RenderModelAsTranslucent(bool value)
        {
            // Forwards straight to the base color repository; the generator keeps no translucency
            // state of its own.
            _baseColorRepository.RenderModelAsTranslucent(value);
        }

        TopologyKeyPack IAttributeSetKeyGenerator.GetBaseModelKeys(DataReference modelDataRef)
        {
            // Bundles the same keys AttributeRegistrar registers, with normals described as nodal
            // data under the shared "normals" key.
            return new TopologyKeyPack
            {
                TopologySupplierKey = GenerateTopologySupplierKey(modelDataRef),
                FaceAttributeSetKey = GenerateFaceAttributeSetKey(modelDataRef),
                EdgeAttributeSetKey = GenerateEdgeAttributeSetKey(modelDataRef),
                VertexAttributeSetKey = GenerateVertexAttributeSetKey(modelDataRef),
                NormalDefinition = ANSRepresentation.NormalDefinition.Nodal(FaceVertexNormalsAttributeKey)
            };
        }

        public bool TryGetVirtualTopologyKeys(DataReference modelDataRef, out TopologyKeyPack keyPack)
        {
            // Always sets keyPack to null and returns false, so callers take their no-keys path.
            keyPack = null;
            return false;
        }

        public bool TryGetAnalyticKeys(DataReference modelDataRef, out TopologyKeyPack keyPack)
        {
            keyPack = null;
            return false;
        }

        Ans.SceneGraph.Properties.Quantity<Ans.SceneGraph.Properties.BoundingBox> IAttributeSetKeyGenerator.WorldDomainBoundingBox(Melmedex.Study.Core.Objects.UserObject userObject)
        {
            // Delegates to the provider Bootstrap supplies, a WorldDomainBoundingBoxCache fed by
            // model events.
            return _boundingBoxProvider.WorldDomainBoundingBox(userObject);
        }
    }
}
