/*
 * Builds an exploded-view animation for models. When a model is created, it makes one time-keyed
 * transform synchronizer per active part and stores their keys under the model's reference. When
 * the scene reports an explode-related change, it switches the shared time synchronizer on or off.
 * On the first enable for the displayed model, it gives each part synchronizer two keyframes, rest
 * and exploded. A part's offset is the vector from the model's bounding-box centre to the part's
 * bounding-box centre, rescaled per axis and doubled. _configuredTransforms lets that geometry
 * work run once per model until ModelDeleted clears it.
 */
using Ans.SceneGraph.Properties;
using Ans.Vis.Core.Representation;
using Ans.Vis.Core.Synchronize;
using Melmedex.Core.DataModel;
using Melmedex.Libraries.MathObjects;
using Melmedex.Study.Core.Common;
using Melmedex.Study.Core.Common.Geometry;
using Melmedex.Study.Core.Common.Interfaces;
using Melmedex.Study.Core.ExtensionMethods;
using Melmedex.Study.Core.MathObjects;
using Melmedex.Study.Core.ReferenceManager.Contracts;
using Melmedex.Study.Presentation.Geometry;
using Melmedex.Study.Presentation.Geometry.Generators;
using Melmedex.Study.Presentation.Scene;
using Melmedex.Study.Solution.Common;
using Melmedex.Utility.SystemFramework;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Melmedex.Study.ModelManagerService.Application.Presentation {

    /// <summary>
    /// Handle projection of model changes to explode synchronizer and explode scene state changes to time synchronizer.
    /// </summary>
    internal class ModelExplodeHandler : IModelListener, IStateListener, IDisposable
    {
        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the ModelExplodeHandler.
        /// </summary>
        /// <param name="synchronizerFactory">For creating time keyed transform synchronizers</param>
        /// <param name="eventManager">Send model events to handler</param>
        /// <param name="sceneState">Send scene state changed events to handler</param>
        public ModelExplodeHandler(ISynchronizerFactory synchronizerFactory, ModelEventManager eventManager, ISceneState sceneState)
        {
            // The services are assigned before the handler registers with either source, so any
            // callback after registration finds them set.
            _synchronizerFactory = synchronizerFactory;
            _eventManager = eventManager;
            _sceneState = sceneState;

            eventManager.Subscribe(this);
            sceneState.AddListener(this);
        }
        #endregion // Constructors and Destructors

        #region Public Methods and Operators

        void IModelListener.ModelCreated(Model model)
        {
            var modelRef = model.GetDataReference();

            var syncs = new List<SynchronizerData>();
            // Each active part gets one synchronizer keyed by model reference and part id;
            // ExplodeEnabled rebuilds the same key later to look it up.
            foreach (var id in model.ActiveParts().Select(part => part.Reference.Id))
            {
                var key = ExplodedViewKeyGenerator.GenerateTimeKeyedTransformSynchronizerKey(modelRef, id);
                _synchronizerFactory.CreateTimeKeyedTransformSynchronizer(key);

                syncs.Add(new SynchronizerData {SynchronizerKey = key, PartId = id});
            }

            // Dictionary.Add throws ArgumentException if the same model reference is created twice
            // without a delete in between.
            _modelRefToSynchronizers.Add(modelRef, syncs);
        }
        void IModelListener.ModelDeleted(DataReference modelRef)
        {
            // The indexer throws KeyNotFoundException for a model reference that ModelCreated
            // never recorded.
            foreach (var key in _modelRefToSynchronizers[modelRef].Select(data => data.SynchronizerKey))
            {
                _synchronizerFactory.DeleteSynchronizer(key);
            }
            _modelRefToSynchronizers.Remove(modelRef);

            // Dropping the configured flag means a later model with the same reference gets its
            // keyframes computed afresh.
            _configuredTransforms.Remove(modelRef);
        }

        /// <summary>
        /// Nothing is recomputed on update, so keyframes set by ExplodeEnabled stay as they are
        /// until the model is deleted.
        /// </summary>
        void IModelListener.UpdateModel(Model model)
        {
        }

        void IModelListener.ClearModel(DataReference modelRef)
        {
        }

        /// <summary>
        /// This method defines a time-keyed transform synchronizer
        /// The synchronizer takes a value for the time step to be applied to its output (not used), 
        /// an array of individual part offsets that is used
        /// to compute transformation of geometry for the exploded view
        /// </summary>
        private List<TimeKeyedTransformDefinition> MakeTimeKeyedTransforms(Vector3DUnited offset)
        {
            // Each component is converted to metres and multiplied by ScaleFactor, so an offset of
            // 0.05 m along X becomes 0.1 m, tagged as a Length in metres.
            Quantity<Vector3> offsetVector = new Quantity<Vector3>(new Vector3(offset.X.GetConvertedValue("m") * ScaleFactor, offset.Y.GetConvertedValue("m") * ScaleFactor, offset.Z.GetConvertedValue("m") * ScaleFactor), "Length", "m");

            // The time-1 keyframe matches IdentityTransform except that it carries the offset in
            // its second vector. Moving from time 0 to time 1 therefore takes a part from rest to
            // its exploded position.
            var t1 = new TimeKeyedTransformDefinition(
                new Quantity<Vector3>(new Vector3(0, 0, 0), "m"),
                    offsetVector,
                    new Ans.SceneGraph.Properties.Vector3(1, 1, 1),
                    new Ans.SceneGraph.Properties.Quaternion(),
                    timeValue: ExplodedViewKeyGenerator.MakeTime(1)
                );

            // The keyframes are listed in time order: the rest frame first, then the exploded one.
            return new List<TimeKeyedTransformDefinition>()
            {
                IdentityTransform,
                t1
            };
        }

        /// <summary>
        /// This rest keyframe at time 0 has zero vectors, unit scale and a default quaternion. It
        /// is static and shared by every part's list.
        /// </summary>
        private static readonly TimeKeyedTransformDefinition IdentityTransform = new TimeKeyedTransformDefinition(
            new Quantity<Vector3>(new Vector3(0, 0, 0), "m"),
            new Quantity<Vector3>(new Vector3(0, 0, 0), "m"),
            new Ans.SceneGraph.Properties.Vector3(1, 1, 1),
            new Ans.SceneGraph.Properties.Quaternion(),
            timeValue: ExplodedViewKeyGenerator.MakeTime(0)
        );

        /// <summary>
        /// Returns the centre of the bounding box of the given references, min + (max - min) / 2;
        /// for min (0,0,0) and max (2,4,6) it gives (1,2,3). ExplodeEnabled calls it once for the
        /// whole model and once per part.
        /// </summary>
        private Point3DUnited GetCentroid(IEnumerable<IWrapReference> topologicalReferences, IExecutionScope executionScope)
        {
            Point3DUnited min;
            Point3DUnited max;
            topologicalReferences.GetEntityBoundingBox(executionScope, out min, out max);
            var diff = max - min;
            var half = new Point3DUnited(diff.X * 0.5, diff.Y * 0.5, diff.Z * 0.5);
            var center = min + half;
            return center;
        }

        private Vector3 GetScaleFactors(IEnumerable<IWrapReference> topologicalReferences, IExecutionScope executionScope)
        {
            Point3DUnited min, max;
            topologicalReferences.GetEntityBoundingBox(executionScope, out min, out max);
            var diff = max - min;
            // A box with zero size can't be normalized, so no rescaling is applied in that case.
            if (DoubleComparator.Equals(diff.GetMagnitude().Value, 0))
            {
                return new Vector3(1, 1, 1);
            }

            var diffVector = new Vector3(diff.X.Value, diff.Y.Value, diff.Z.Value);
            diffVector.Normalize();
            // len is the square root of the number of axes with non-zero extent. An axis scale
            // comes out as 1 exactly when its normalized component equals 1/len.
            var len = Math.Sqrt((diffVector.X != 0 ? 1 : 0) + (diffVector.Y != 0 ? 1 : 0) + (diffVector.Z != 0 ? 1 : 0));
            // Example: extents (3, 4, 0) normalize to (0.6, 0.8, 0), so n = 2 and len ≈ 1.414,
            // giving scales ≈ (1.179, 0.884, 1). A cube gives (1, 1, 1). Offsets grow along the
            // shorter axis and shrink along the longer one.
            var scaleX = diffVector.X != 0 ? 1 / (diffVector.X * len) : 1;
            var scaleY = diffVector.Y != 0 ? 1 / (diffVector.Y * len) : 1;
            var scaleZ = diffVector.Z != 0 ? 1 / (diffVector.Z * len) : 1;
            return new Vector3(scaleX, scaleY, scaleZ);
        }

        #endregion

        #region Struct SynchronizerData
        /// <summary>
        /// Pairs the synchronizer key made for one part with that part's id.
        /// </summary>
        private struct SynchronizerData
        {
            public SynchronizerKey SynchronizerKey;
            public ulong PartId;
        }
        #endregion

        #region Private members to store external services and states

        /// <summary>
        /// Holds, per model reference, the part synchronizers created in ModelCreated; each entry
        /// lives until ModelDeleted.
        /// </summary>
        private readonly IDictionary<DataReference, IEnumerable<SynchronizerData>> _modelRefToSynchronizers =
            new Dictionary<DataReference, IEnumerable<SynchronizerData>>();
        /// <summary>
        /// Holds the models whose part synchronizers already have keyframes. ExplodeEnabled checks
        /// and fills it, and ModelDeleted removes entries.
        /// </summary>
        private readonly HashSet<DataReference> _configuredTransforms = new HashSet<DataReference>();

        private readonly ISynchronizerFactory _synchronizerFactory;
        private readonly ModelEventManager _eventManager;
        private readonly ISceneState _sceneState;
        /// <summary>
        /// Multiplies every exploded offset after conversion to metres.
        /// </summary>
        private const double ScaleFactor = 2.0;

        /// <summary>
        /// Releases all resources created in the scope of the plugin
        /// </summary>
        void IDisposable.Dispose()
        {
            // Deregister from Event Manager
            _eventManager.Unsubscribe(this);
            // Undoes both registrations made in the constructor.
            _sceneState.RemoveListener(this);
        }
        #endregion // Private members to store external services and states
        #region IStateListener Support

        void IStateListener.SceneStateChanged(StateChangeContext context, string clientContext)
        {
            // Only these three contexts re-evaluate explode; every other state change is ignored.
            if (context == StateChangeContext.ExplodeViewStateChanged ||
                context == StateChangeContext.VisualizationModeChanged || context == StateChangeContext.PreferencesChanged)
            {
                // The single shared time synchronizer follows the scene's explode flag. Turning
                // explode off leaves the part keyframes in place for the next enable.
                _synchronizerFactory.GetSynchronizer<ITime>(ExplodedViewKeyGenerator.TimeSynchronizerKey).Enabled =
                    _sceneState.IsExplodeEnabled;
                if (_sceneState.IsExplodeEnabled)
                {
                    // Only the displayed model is configured here; other models get keyframes when
                    // shown while explode is on.
                    ExplodeEnabled(_sceneState.DisplayedModelDataRef);
                }
            }
        }

        #endregion // IStateListener Support

        private void ExplodeEnabled(DataReference modelRef)
        {
            // Returning early keeps the bounding-box work to once per model.
            if (_configuredTransforms.Contains(modelRef))
            {
                return;
            }

            // One execution scope from the bound model serves every bounding-box query below.
            var model = modelRef.Bind<Melmedex.Study.Core.Common.Geometry.Model>();
            var executionScope = model.GetExecutionScope();
            var allRefs = model.ActiveParts().Select(part => part.Reference).ToList();
            var modelCenter = GetCentroid(allRefs, executionScope);
            var scaleFactors = GetScaleFactors(allRefs, executionScope);

            foreach (var topRef in allRefs)
            {
                // A part whose centre coincides with the model centre gets a zero offset and stays
                // where it is.
                var partCenter = GetCentroid(new[] {topRef}, executionScope);
                var partVector = partCenter - modelCenter;
                var partVectorScaled = new Vector3DUnited(partVector.X * scaleFactors.X,
                    partVector.Y * scaleFactors.Y, partVector.Z * scaleFactors.Z);
                var transforms = MakeTimeKeyedTransforms(partVectorScaled);

                var synchronizerKey =
                    ExplodedViewKeyGenerator.GenerateTimeKeyedTransformSynchronizerKey(modelRef, topRef.Id);
                // Overwrites the keyframes of the synchronizer that ModelCreated made under this
                // same key.
                _synchronizerFactory.GetSynchronizer<ITimeKeyedTransform>(synchronizerKey).Definitions = transforms;
            }
            // The model is marked only after every part is set, so an exception partway through
            // leaves it to be retried on the next qualifying change.
            _configuredTransforms.Add(modelRef);
        }
    }
}
