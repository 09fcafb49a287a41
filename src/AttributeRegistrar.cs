/*
 * Registers each geometry model's streamed topology and its vertex, edge and face attribute sets
 * with the visualization repositories, and removes them again when a model is cleared. It learns
 * of models only through the ModelEventManager it subscribes to on construction, so registration
 * follows model updates rather than direct calls. On update, a supplier factory builds one
 * topology supplier and four data suppliers from the model's server address, port, configuration
 * id and length unit. The topology supplier is added first, and the id lists it yields key the
 * three attribute sets. Every key comes from AttributeSetKeyGenerator, so clearing finds exactly
 * the entries that registration added.
 */
using Melmedex.Core.DataModel;
using Melmedex.Study.Core.Common.Geometry;
using Melmedex.Study.Geometry.Core.Contracts;
using Melmedex.Study.Geometry.ModelManagerService;
using System;
using System.Collections.Generic;
using Ans.SceneGraph.Components;
using Ans.Vis.Core.Attributes;
using Ans.Vis.Core.Topology;
using Ans.Vis.Core.Utility;
using Melmedex.Study.Core.Common;
using Melmedex.Study.Core.Objects;
using Melmedex.Study.Presentation.Utility;
using Melmedex.Study.Core.ReferenceManager.Contracts;
using Melmedex.Study.Core.ReferenceManager.Contracts.Enums;

namespace Melmedex.Study.ModelManagerService.Application.Presentation
{
    /// <summary>
    /// This class is responsible for registering the model's Suppliers with the
    /// AttributeRepository and TopologyRepository.
    /// </summary>
    /// <remarks>
    /// The code in this class is responsible for telling the visualization system about the 
    /// Suppliers of the model, keyed so the rest of the visualization system can find the suppliers to 
    /// create representations.
    /// </remarks>
    internal class AttributeRegistrar : IModelListener, IDisposable
    {
        private readonly ModelEventManager _modelEventManager;
        private readonly ITopologyRepository _topologyRepository;
        private readonly IAttributeRepository _attributeRepository;
        private readonly ISupplierFactory _supplierFactory;

        public AttributeRegistrar(ModelEventManager modelEventManager,
            ITopologyRepository topologyRepository,
            IAttributeRepository attributeRepository,
            ISupplierFactory supplierFactory)
        {
            _modelEventManager = modelEventManager;
            // Subscribing here is how this instance receives model events; Dispose must run to
            // stop them.
            modelEventManager.Subscribe(this);
            _attributeRepository = attributeRepository;
            _supplierFactory = supplierFactory;
            _topologyRepository = topologyRepository;
        }

        /// <summary>
        /// Creation and deletion are ignored; registration happens on update and removal on clear.
        /// </summary>
        void IModelListener.ModelCreated(Model model) {}

        void IModelListener.ModelDeleted(DataReference modelRef) {}

        void IModelListener.UpdateModel(Model model)
        {
            // A model that is not geometry is left untouched, so nothing is added to either
            // repository for it.
            if (!ModelHelperMethods.IsGeometry(model)) // surface bodies do not have unique Model
                return;
            LoadGeometryModel(model);
        }

        private void LoadGeometryModel(Model model)
        {
            RegisterGeometryTopologySupplier(model);
        }

        void IModelListener.ClearModel(DataReference modelDataRef)
        {
            // Keys are rebuilt from the data reference's Name, so this removes whatever was
            // registered under that name, whichever model registered it.
            var faceAttributeSetKey = AttributeSetKeyGenerator.GenerateFaceAttributeSetKey(modelDataRef);
            _attributeRepository.RemoveAttributeSet(faceAttributeSetKey);

            var edgeAttributeSetKey = AttributeSetKeyGenerator.GenerateEdgeAttributeSetKey(modelDataRef);
            _attributeRepository.RemoveAttributeSet(edgeAttributeSetKey);

            var vertexAttributeSetKey = AttributeSetKeyGenerator.GenerateVertexAttributeSetKey(modelDataRef);
            _attributeRepository.RemoveAttributeSet(vertexAttributeSetKey);

            // The topology supplier is removed last, after every attribute set keyed on its ids.
            var topologySupplierKey = AttributeSetKeyGenerator.GenerateTopologySupplierKey(modelDataRef);
            _topologyRepository.RemoveTopologySupplier(topologySupplierKey);
        }

        private void RegisterGeometryFaceAttributeSet(Model model,
            IEnumerable<ulong> faceRegionIds,
            IBoostSharedPtr vertexSupplier,
            IBoostSharedPtr normalSupplier,
            IBoostSharedPtr faceSupplier)
        {
            var faceAttributeSetKey = AttributeSetKeyGenerator.GenerateFaceAttributeSetKey(model.GetDataReference());
            // The returned set then gets the face-vertex normals as a nodal attribute; this key
            // must equal the one GetBaseModelKeys puts in NormalDefinition, or normals will not be
            // found.
            var faceAttributeSet = _attributeRepository.AddElementalAttributeSet2D(faceAttributeSetKey, faceRegionIds, vertexSupplier, faceSupplier);
            var normals = AttributeSetKeyGenerator.FaceVertexNormalsAttributeKey;
            faceAttributeSet.AddNodalAttribute(normals, normalSupplier);
        }

        private void RegisterGeometryEdgeAttributeSet(Model model,
                                                      IEnumerable<ulong> edgeRegionIds,
                                                      IBoostSharedPtr vertexSupplier,
                                                      IBoostSharedPtr edgeSupplier)
        {
            var edgeAttributeSetKey = AttributeSetKeyGenerator.GenerateEdgeAttributeSetKey(model.GetDataReference());
            // Edges share the vertex supplier, so edge elements are expressed over the same vertex
            // data as the nodal set.
            _attributeRepository.AddElementalAttributeSet1D(edgeAttributeSetKey, edgeRegionIds, vertexSupplier, edgeSupplier);
        }

        private void RegisterGeometryVertexAttributeSet(Model model, IEnumerable<ulong> vertexRegionIds, IBoostSharedPtr vertexSupplier)
        {
            var vertexAttributeSetKey = AttributeSetKeyGenerator.GenerateVertexAttributeSetKey(model.GetDataReference());
            _attributeRepository.AddNodalAttributeSet(vertexAttributeSetKey, vertexRegionIds, vertexSupplier);
        }

        private void RegisterGeometryTopologySupplier(Model model)
        {
            var key = AttributeSetKeyGenerator.GenerateTopologySupplierKey(model.GetDataReference());
            // The cast yields null when ModelManagement is any other type; the throw then happens
            // before any supplier or key is registered.
            var modelSession = model.GetSimulation().ModelManagement as Melmedex.Study.Geometry.ModelManagerService.ModelManagerService;
            if (modelSession == null)
                throw new InvalidOperationException("Invalid Model Manager core Object");

            // The configuration id is narrowed from its own type to int for the factory call.
            _supplierFactory.MakeStreamlineAttributeSuppliers(
                modelSession.ServerAddress, modelSession.ServerPort, (int)model.GetConfiguration().Id, model.GetLengthUnitString(),
                out var topologySupplier, out var vertexSupplier, out var faceSupplier, out var edgeSupplier, out var normalSupplier);

            // The topology supplier is registered first, then it gives the vertex, edge and face id
            // lists the attribute sets are keyed on.
            _topologyRepository.AddTopologySupplier(key, topologySupplier);
            TopologyHelperMethods.GetLazyDomainIdLists(topologySupplier, out var vertexIds, out var edgeIds, out var faceIds);

            // One vertex supplier feeds all three sets, each keyed on its own id list from the
            // topology supplier.
            RegisterGeometryVertexAttributeSet(model, vertexIds, vertexSupplier);
            RegisterGeometryEdgeAttributeSet(model, edgeIds, vertexSupplier, edgeSupplier);
            RegisterGeometryFaceAttributeSet(model, faceIds, vertexSupplier, normalSupplier, faceSupplier);
        }

        void IDisposable.Dispose()
        {
            // Only stops model events; attribute sets and suppliers already registered stay in the
            // repositories.
            _modelEventManager.Unsubscribe(this);
        }
    }
}
