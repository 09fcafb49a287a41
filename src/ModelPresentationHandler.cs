/*
 * Projects model lifecycle events onto visualization objects. ModelCreated makes per-model plane,
 * topology appearance and visibility synchronizers, and ensures a colour allocator is registered
 * and handed to the base colour repository. UpdateModel creates the lifetime synchronizer and
 * refreshes assembly, material and edge colours. It then asks the representation factory for a
 * topology representation that ties all those keys together. ClearModel deletes only the lifetime
 * synchronizer, while ModelDeleted deletes the creation-time synchronizers and the allocator;
 * UpdateModel needs ModelCreated to have run first for the same model.
 */
using Ans.Vis.Core.Attributes;
using Ans.Vis.Core.Representation;
using Ans.Vis.Core.Synchronize;
using Ans.Vis.Core.Topology;
using Melmedex.Core.DataModel;
using Melmedex.Core.DataModel.DataObjects;
using Melmedex.Study.Core.Common;
using Melmedex.Study.Core.Common.Geometry;
using Melmedex.Study.Core.ExtensionMethods;
using Melmedex.Study.Core.ReferenceManager.Contracts;
using Melmedex.Study.Core.ReferenceManager.Contracts.Enums;
using Melmedex.Study.Presentation.Geometry;
using Melmedex.Study.Presentation.Utility;
using Melmedex.Study.Solution.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using Melmedex.Study.Tasks.Logic.Queries;
using Model = Melmedex.Study.Core.Common.Geometry.Model;

namespace Melmedex.Study.ModelManagerService.Application.Presentation
{

    /// <summary>
    /// Handle projection of model changes to presentation side.
    /// </summary>
    internal class ModelPresentationHandler : IModelListener, IDisposable
    {
        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the ModelPresentationHandler.
        /// </summary>
        /// <param name="modelEventManager">Send model events to handler</param>
        /// <param name="representationFactory">Factory for making view representations</param>
        /// <param name="synchronizerFactory">Factory for making synchronizers</param>
        /// <param name="baseColorRepository">Repository for storing temporary base colors for FEA regions</param>
        public ModelPresentationHandler(ModelEventManager modelEventManager, IRepresentationFactory representationFactory, ISynchronizerFactory synchronizerFactory, HACK_BaseColorRepository baseColorRepository)
        {
            // Save the services used by the Plugin
            _representationFactory = representationFactory;
            // The services are stored before subscribing, so any event delivered after
            // registration finds them set.
            _synchronizerFactory = synchronizerFactory;
            _modelEventManager = modelEventManager;
            _baseColorRepository = baseColorRepository;

            // Subscribe for Model Object changes
            modelEventManager.Subscribe(this);
        }
        #endregion // Constructors and Destructors

        #region Public Methods and Operators

        void IModelListener.ModelCreated(Model model)
        {
            // Create a Plane synchronizer
            DataReference modelDataReference = model.GetDataReference();
            // The same volume plane key is rebuilt in UpdateModel as the clipping key and in
            // ModelDeleted for removal.
            SynchronizerKey modelSynchronizerKey =
                AttributeSetKeyGenerator.GenerateVolumePlaneKey(modelDataReference);
            _synchronizerFactory.CreatePlane(modelSynchronizerKey);

            // Make the appearance synchronizer
            MakeAppearanceSynchronizer(model);

            // Faces and edges later share this one visibility synchronizer in UpdateModel.
            MakeVisibilitySynchronizer(modelDataReference);

            // This must precede any UpdateModel, which throws KeyNotFoundException when the
            // allocator is missing.
            MakeColorAllocator(model);
        }

        private void MakeAppearanceSynchronizer(Model model)
        {
            DataReference modelDataReference = model.GetDataReference();
            // Create an Appearance synchronizer
            SynchronizerKey appearanceSynchronizerKey =
                AppearanceUtilities.MaterialLibrarySynchronizerKey;
            // The per-model appearance is layered over the global material library synchronizer;
            // UpdateModel passes the same pair to the topology representation.
            SynchronizerKey topologyAppearanceSynchronizerKey =
                AttributeSetKeyGenerator.GenerateAppearanceSynchronizerKey(modelDataReference);
            ITopologyAppearance appearance = _synchronizerFactory.CreateTopologyAppearanceSynchronizer(
                topologyAppearanceSynchronizerKey, appearanceSynchronizerKey);
            // Default edge colours are set at creation and set again in UpdateModel after the
            // materials update.
            HACK_AddEdgeColors(model, appearance);
        }

        private void HACK_AddEdgeColors(Model model, ITopologyAppearance appearanceSynchronizer)
        {
            // The HashSet keeps each edge id once, even when several bodies report the same edge.
            HashSet<ulong> hackEdgeIds = new HashSet<ulong>();
            var edgeColorCategory = new TopologyAppearanceCategory("temporary_edge color");

            // Only active bodies that implement IWrapTopologicalReference contribute edges; OfType
            // skips the rest.
            foreach (var wrapTopologicalReference in model.GetAllActiveBodies().OfType<IWrapTopologicalReference>()) {
                if (wrapTopologicalReference == null) return;
                foreach (var wrapReference in wrapTopologicalReference.GetEntitiesOfType(
                    model.ModelID,
                    WrappedTopologyType.Edge)) {
                    hackEdgeIds.Add(wrapReference.Id);
                }
            }

            // Every collected edge gets DefaultEdgeColor under one category named "temporary_edge
            // color". With no edges, an empty sequence is passed.
            appearanceSynchronizer.SetAppearanceMaterials(
                edgeColorCategory,
                hackEdgeIds.Select(id => new Tuple<ulong, AppearanceKey>(id, AppearanceUtilities.DefaultEdgeColor)));
        }

        private void MakeVisibilitySynchronizer(DataReference modelDataRef)
        {
            SynchronizerKey visibilitySynchronizerKey =
                AttributeSetKeyGenerator.GenerateVisibilitySynchronizerKey(modelDataRef);
            _synchronizerFactory.CreateTopologyVisibilitySynchronizer(
                visibilitySynchronizerKey);
        }

        private void MakeColorAllocator(Model model)
        {
            DataReference modelDataRef = model.GetDataReference();
            ColorAllocator existing;
            // An allocator already registered for this reference is reused, keeping its colour
            // assignments. Otherwise a new one is built from the model and registered.
            if (!ColorAllocatorRepository.TryGetColorAllocatorForModel(modelDataRef, out existing))
            {
                existing = new ColorAllocator(model);
                ColorAllocatorRepository.RegisterColorAllocatorForModel(modelDataRef, existing);
            }

            // The base colour repository receives the allocator whether it was found or newly
            // made.
            _baseColorRepository.SetModelColorAllocator(modelDataRef, existing);
        }

        /// <summary>
        /// Returns the SynchronizerKey used by PlateActorGenerator to create the LifetimeSynchronizer
        /// </summary>
        internal static SynchronizerKey GenerateLifetimeSynchronizerKey(DataReference modelDataRef)
        {
            // The key is built from the reference name alone: a model named "Body" gives "Lifetime
            // of Body". ClearModel rebuilds this key to delete the synchronizer.
            return new SynchronizerKey("Lifetime of " + modelDataRef.Name);
        }

        /// <summary>
        /// Nodal normals are used only for geometry models (no meshing data) inside a task whose
        /// type is one of the four listed strings. Meshed models, models in no task and other task
        /// types get faceted normals.
        /// </summary>
        private static bool UsePredefinedNormals(Model model)
        {
            if (!ModelHelperMethods.IsGeometry(model)) { return false; }
            var task = UserObjectToTaskQueryLogic.GetTaskThatContainsUserObject(model);
            if (task == null) { return false; }
            var taskType = TaskQueryLogic.GetTaskType(task);
            // These are exact, case-sensitive string comparisons.
            return taskType == "Import"
             || taskType == "Configuration"
             || taskType == "Geometry Modeling"
             || taskType == "Model Manager Import"
                ;
        }
        void IModelListener.UpdateModel(Model model)
        {
            DataReference dataRef = model.GetDataReference();

            ElementalAttributeSet2DKey faceAttributeSetKey = AttributeSetKeyGenerator.GenerateFaceAttributeSetKey(dataRef);
            ElementalAttributeSet1DKey edgeAttributeSetKey = AttributeSetKeyGenerator.GenerateEdgeAttributeSetKey(dataRef);
            NodalAttributeSetKey vertexAttributeSetKey = AttributeSetKeyGenerator.GenerateVertexAttributeSetKey(dataRef);
            // Nodal normals read the predefined face-vertex normal attribute; the faceted choice
            // takes normals per face instead.
            NormalDefinition normalDefinition = UsePredefinedNormals(model) ?
                NormalDefinition.Nodal(AttributeSetKeyGenerator.FaceVertexNormalsAttributeKey) :
                NormalDefinition.Faceted();
            RepresentationKey representationKey =
                ModelRepresentationKeyGenerator.GenerateRepresentationKey(dataRef);

            SynchronizerKey lifetimeSynchronizerKey =
                GenerateLifetimeSynchronizerKey(dataRef);

            SynchronizerKey appearanceSynchronizerKey =
                AttributeSetKeyGenerator.GenerateAppearanceSynchronizerKey(dataRef);

            SynchronizerKey visibilitySynchronizerKey =
                AttributeSetKeyGenerator.GenerateVisibilitySynchronizerKey(dataRef);

            // This filter synchronizer is one global key shared by all models.
            SynchronizerKey geometryFilterSynchronizerKey = Study.Presentation.Bootstrap.FilterSynchronizerKey;

            // For parts to share list of entity IDs
            _synchronizerFactory.CreateObjectLifetimeSynchronizer(
                lifetimeSynchronizerKey);


            // Create plane synchronizer for visualization (clipping)
            SynchronizerKey modelSynchronizerKey =
                AttributeSetKeyGenerator.GenerateVolumePlaneKey(dataRef);

            // Computes the bounding box of the whole model and passes it to the topology as
            // domainBb.
            var domainBb = Study.Presentation.Post.BoundingBoxHelper.BoundingBoxForModel(model);
            // Builds assembly colours from the part manager for every active part reference.
            AssemblyColorLoader acl = new AssemblyColorLoader(
                model.GetConfiguration().PartManager,
                model.ActiveParts().Select(part => part.Reference)
            );

            ColorAllocator existing;
            // Throws when no allocator is registered, either because ModelCreated never ran or
            // because ModelDeleted removed it.
            if (!ColorAllocatorRepository.TryGetColorAllocatorForModel(dataRef, out existing))
            {
                throw new KeyNotFoundException("Model " + dataRef + " does not have a color allocator");
            }
            // Assembly colours are set as overrides before the allocator is handed to the topology
            // representation.
            existing.SetOverrideColors(acl.Colors);
            _baseColorRepository.UpdateModelMaterials(model);
            // Edge colours are written again to the appearance synchronizer that ModelCreated
            // made, after the materials update.
            HACK_AddEdgeColors(model, _synchronizerFactory.GetSynchronizer<ITopologyAppearance>(appearanceSynchronizerKey));

            TopologySupplierKey topologySupplierKey = AttributeSetKeyGenerator.GenerateTopologySupplierKey(dataRef);
            // The representation is keyed by the model name and uses the lifetime synchronizer as
            // its geometry definition. It gets one visibility key for both faces and edges, the
            // volume plane for clipping, and element boundaries turned off.
            _representationFactory.CreateTopology(
                representationKey: representationKey,
                supplierKey: topologySupplierKey,
                faceAttributeSetKey: faceAttributeSetKey,
                normalSource: normalDefinition,
                edgeAttributeSetKey: edgeAttributeSetKey,
                vertexAttributeSetKey: vertexAttributeSetKey,
                geometryDefinitionSynchronizerKey: lifetimeSynchronizerKey,
                topologyCallback: new TopologyCallback(dataRef),
                colorAllocator: existing,
                appearanceSynchronizerKey: new TopologyAppearanceDefinition(AppearanceUtilities.MaterialLibrarySynchronizerKey, appearanceSynchronizerKey),
                facesVisibilityKey: visibilitySynchronizerKey,
                edgesVisibilityKey: visibilitySynchronizerKey,
                filterKey: geometryFilterSynchronizerKey,
                elementDisplay: ElementBoundaryDisplay.Off,
                clippingKey: modelSynchronizerKey,
                domainBb: domainBb
                );
        }

        void IModelListener.ClearModel(DataReference modelDataRef)
        {
            // Only the lifetime synchronizer goes; the plane, appearance and visibility
            // synchronizers and the allocator stay for the next UpdateModel.
            SynchronizerKey geometryDefinitionSynchronizerKey =
                GenerateLifetimeSynchronizerKey(modelDataRef);
            _synchronizerFactory.DeleteSynchronizer(
                geometryDefinitionSynchronizerKey);
        }

        void IModelListener.ModelDeleted(DataReference model)
        {
            // Removes each synchronizer ModelCreated made, plus the allocator, so a later
            // ModelCreated with the same reference starts fresh. The lifetime synchronizer is
            // deleted only in ClearModel.
            SynchronizerKey modelSynchronizerKey = AttributeSetKeyGenerator.GenerateVolumePlaneKey(model);
            _synchronizerFactory.DeleteSynchronizer(modelSynchronizerKey);

            SynchronizerKey appearanceSynchronizerKey = AttributeSetKeyGenerator.GenerateAppearanceSynchronizerKey(model);
            _synchronizerFactory.DeleteSynchronizer(appearanceSynchronizerKey);

            SynchronizerKey visibilitySynchronizerKey = AttributeSetKeyGenerator.GenerateVisibilitySynchronizerKey(model);
            _synchronizerFactory.DeleteSynchronizer(visibilitySynchronizerKey);

            ColorAllocatorRepository.RemoveColorAllocatorForModel(model);
        }

        /// <summary>
        /// Releases all resources created in the scope of the plugin
        /// </summary>
        public void Dispose()
        {
            // Deregister from Event Manager
            _modelEventManager.Unsubscribe(this);
        }
        #endregion // Public methods and operators
        #region Private members to store external services and states

        private readonly IRepresentationFactory _representationFactory;
        private readonly ISynchronizerFactory _synchronizerFactory;
        private readonly ModelEventManager _modelEventManager;
        /// <summary>
        /// Gets the model's allocator at creation and a materials update on every UpdateModel.
        /// </summary>
        private readonly HACK_BaseColorRepository _baseColorRepository;

        #endregion // Private members to store external services and states
    }
}
