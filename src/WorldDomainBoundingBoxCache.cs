/*
 * Caches the bounding box of a solution's input model, keyed by the physics definition that
 * GetSolution returns, and computes it on first request. A second map from model reference to the
 * physics entries built from it lets ClearModel and ModelDeleted evict every cached box for that
 * model. Creation and update leave the cache as it is.
 */
using Ans.SceneGraph.Properties;
using Melmedex.Core.DataModel;
using Melmedex.Study.Core.Common;
using Melmedex.Study.Core.Common.Geometry;
using Melmedex.Study.Core.Common.Interfaces;
using Melmedex.Study.Core.ExtensionMethods;
using Melmedex.Study.Core.Objects;
using Melmedex.Study.Core.SolverManager;
using Melmedex.Study.Solution.Common;
using System;
using System.Collections.Generic;

namespace Melmedex.Study.ModelManagerService.Application.Presentation {

    /// <summary>
    /// Provides the computation for the world domain bounding box
    /// and caches the results
    /// </summary>
    internal class WorldDomainBoundingBoxCache : IModelListener, IWorldDomainBoundingBoxProvider
    {
        private readonly Dictionary<PhysicsDefinition, Quantity<BoundingBox>> _physicsToBoundingBox = new Dictionary<PhysicsDefinition, Quantity<BoundingBox>>();
        /// <summary>
        /// One model can feed several physics definitions, so each reference maps to a list.
        /// </summary>
        private readonly Dictionary<DataReference, List<PhysicsDefinition>> _modelToPhysics = new Dictionary<DataReference, List<PhysicsDefinition>>();

        /// <summary>
        /// Construct the cache
        /// </summary>
        /// <param name="modelEventManager"> Needed to detect when model changes </param>
        public WorldDomainBoundingBoxCache(ModelEventManager modelEventManager)
        {
            modelEventManager.Subscribe(this);
        }

        Quantity<BoundingBox> IWorldDomainBoundingBoxProvider.WorldDomainBoundingBox(UserObject userObject)
        {
            var physics = userObject.GetSolution();
            if (physics is null)
            {
                // A user object with no solution has no cache key, so it is rejected.
                throw new ArgumentException("Provided user object does not have a solution");
            }

            // A cache hit returns the stored box without touching the model.
            if (_physicsToBoundingBox.TryGetValue(physics, out Quantity<BoundingBox> cached))
            {
                return cached;
            }

            // The execution scope must implement IProvideInputModel; otherwise the cast throws
            // InvalidCastException.
            var model = ((IProvideInputModel)userObject.GetExecutionScope()).GetInputModel();
            var bbox = Study.Presentation.Post.BoundingBoxHelper.BoundingBoxForModel(model);
            // Add can't collide here, because the lookup above found no entry.
            _physicsToBoundingBox.Add(physics, bbox);

            // Recording the physics under its model is what lets ModelOutOfDate find this entry
            // later.
            _modelToPhysics.GetOrCreate(model.GetDataReference()).Add(physics);
            return bbox;
        }

        void IModelListener.ModelCreated(Study.Core.Common.Geometry.Model model)
        {
            // nothing needed
        }

        void IModelListener.UpdateModel(Study.Core.Common.Geometry.Model model)
        {
        }

        void IModelListener.ClearModel(DataReference modelRef)
        {
            ModelOutOfDate(modelRef);
        }

        void IModelListener.ModelDeleted(DataReference modelRef)
        {
            ModelOutOfDate(modelRef);
        }

        private void ModelOutOfDate(DataReference model)
        {
            // A model that was never queried has nothing cached, so there is nothing to evict.
            if (!_modelToPhysics.TryGetValue(model, out var physicsList))
            {
                return;
            }

            foreach (var physics in physicsList)
            {
                _physicsToBoundingBox.Remove(physics);
            }

            // The model entry is dropped after its boxes are gone; the next query rebuilds both
            // maps.
            _modelToPhysics.Remove(model);
        }
    }
}
