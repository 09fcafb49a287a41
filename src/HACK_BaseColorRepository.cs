/*
 * Assigns a material color to each body of a model and pushes those materials to the model's
 * topology appearance. Callers register a ColorAllocator for each model, and optionally an
 * analytic allocator. UpdateModelMaterials collects the model's active body ids plus the
 * allocator's overridden ids, and the capping-surface reference ids when an analytic allocator
 * exists. It turns every resulting color into a material key and sends all id/key pairs to that
 * model's appearance synchronizer in one call. Materials are created in the appearance library
 * only once per color string, and toggling translucency re-runs the update for each registered
 * model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ans.SceneGraph.Properties;
using Ans.Vis.Core.Synchronize;
using Ans.Vis.Core.Topology;
using Melmedex.Core.Commands;
using Melmedex.Core.DataModel;
using Melmedex.Core.DataModel.DataObjects;
using Melmedex.Study.Core;
using Melmedex.Study.Core.Common;
using Melmedex.Study.Core.Common.Geometry;
using Melmedex.Study.Core.Common.Locators.AnalyticGeometry;
using Melmedex.Study.Core.ExtensionMethods;
using Melmedex.Study.Core.ReferenceManager.Contracts;
using Melmedex.Study.Presentation.Geometry;
using Melmedex.Study.Presentation.Utility;
using Melmedex.Utilities;

namespace Melmedex.Study.ModelManagerService.Application.Presentation
{
    /// <summary>
    /// Encapsulates the base color behavior of the custom model renderer.
    /// </summary>
    class HACK_BaseColorRepository
    {
        /// <summary>
        /// Alpha values that overwrite whatever alpha the allocator returns; Translucent is used
        /// while _renderAsTranslucent is set.
        /// </summary>
        const byte FullyOpaque = 255;
        const byte Translucent = 150;
        private static readonly TopologyAppearanceCategory Category = new TopologyAppearanceCategory("model base colors");
        private readonly ISynchronizerFactory _synchronizerFactory;
        /// <summary>
        /// Color keys already sent to the material library; the set is never cleared, so each
        /// distinct key is created at most once per instance.
        /// </summary>
        private readonly HashSet<string> _createdMaterials = new HashSet<string>();
        /// <summary>
        /// Its keys decide which models RenderModelAsTranslucent refreshes, and
        /// UpdateModelMaterials requires an entry for the model it is given.
        /// </summary>
        private readonly Dictionary<DataReference, ColorAllocator> _colorAllocatorsIndexedByModel =
            new Dictionary<DataReference, ColorAllocator>();

        /// <summary>
        /// Optional per model; when a model has no entry here, its capping-surface references get
        /// no colors.
        /// </summary>
        private readonly Dictionary<DataReference, IColorAllocator> _analyticColorAllocatorsIndexedByModel =
            new Dictionary<DataReference, IColorAllocator>();

        private bool _renderAsTranslucent;

        public HACK_BaseColorRepository(ISynchronizerFactory synchronizerFactory)
        {
            _synchronizerFactory = synchronizerFactory;
        }

        AppearanceKey MakeMaterial(Color color)
        {
            // Colors whose string forms are equal share one material key.
            var colorKey = GetColorKey(color);
            var key = new AppearanceKey(colorKey);
            // A cache hit returns the key without contacting the synchronizer.
            if (_createdMaterials.Contains(colorKey))
            {
                return key;
            }

            var materialSynchronizerKey = AppearanceUtilities.MaterialLibrarySynchronizerKey;
            var materialLibrarySynchronizer = _synchronizerFactory.GetSynchronizer<IAppearanceLibrary>(materialSynchronizerKey);
            // The color goes to the library in linear color space, with its alpha passed
            // separately as a float.
            materialLibrarySynchronizer.MakeMaterial(key, color.ToColor3(ColorSpaceType.Linear), color.AlphaF, 0f, 0f, 0f);
            // Recorded only after MakeMaterial returns, so a call that throws leaves the key to be
            // retried next time.
            _createdMaterials.Add(colorKey);
            return key;
        }

        static string GetColorKey(Color color)
        {
            return color.ToString();
        }

        public void RenderModelAsTranslucent(bool value)
        {
            // Repeating the current value does nothing, which avoids re-sending materials for
            // every model.
            if (_renderAsTranslucent == value)
            {
                return;
            }

            _renderAsTranslucent = value;
            // Only models with a registered ColorAllocator are refreshed; a model that has only an
            // analytic allocator is not.
            var models = _colorAllocatorsIndexedByModel.Keys.BindWherePossible<Model>().ToList();
            foreach (var model in models)
            {
                // The single-argument overload looks up capping surfaces again for each model.
                UpdateModelMaterials(model);
            }
        }

        public void SetAnalyticColorAllocator(DataReference modelRef, IColorAllocator colorAllocator)
        {
          // Assigning through the indexer replaces any allocator set earlier for the same model.
          _analyticColorAllocatorsIndexedByModel[modelRef] = colorAllocator;
        }

        public void SetModelColorAllocator(DataReference modelRef,
            ColorAllocator colorAllocator)
        {
            _colorAllocatorsIndexedByModel[modelRef] = colorAllocator;
        }

        List<Tuple<ulong, AppearanceKey>> MakeIdColorPairs(
          IColorAllocator colorAllocator,
          IEnumerable<ulong> referenceIds)
        {
            var idColorPairs = new List<Tuple<ulong, AppearanceKey>>();
            // For example, in translucent mode every id gets alpha 150, whatever color the
            // allocator chose.
            var alpha = _renderAsTranslucent ? Translucent : FullyOpaque;
            foreach (var id in referenceIds)
            {
                var color = colorAllocator.GetColor(id);
                color.Alpha = alpha;
                var key = MakeMaterial(color);
                idColorPairs.Add(new Tuple<ulong, AppearanceKey>(id, key));
            }

            return idColorPairs;
        }

        public void UpdateModelMaterials(Model model,
          IEnumerable<IWrapReference> analyticReferences)
        {
            var modelRef = model.GetDataReference();
            // The indexer throws KeyNotFoundException if SetModelColorAllocator was never called
            // for this model.
            var colorAllocator = _colorAllocatorsIndexedByModel[modelRef];
            // The HashSet removes duplicates, so a body id that is also in OverriddenIds produces
            // one pair.
            var referenceIds = new HashSet<ulong>(model.GetAllActiveBodies().Select(r => r.Id));
            referenceIds.UnionWith(colorAllocator.OverriddenIds);

            var colorPairs = MakeIdColorPairs(colorAllocator, referenceIds);

            // Analytic pairs are appended after the body pairs in the same list.
            if (_analyticColorAllocatorsIndexedByModel.TryGetValue(modelRef, out var analyticColorAllocator))
            {
                var analyticReferenceIds = analyticReferences.Select(r => r.Id);
                colorPairs.AddRange(MakeIdColorPairs(analyticColorAllocator, analyticReferenceIds));
            }

            // The key is derived from the model reference, so each model has its own appearance
            // synchronizer.
            var synchronizerKey = AttributeSetKeyGenerator.GenerateAppearanceSynchronizerKey(modelRef);
            var topologySynchronizer = _synchronizerFactory.GetSynchronizer<ITopologyAppearance>(synchronizerKey);

            topologySynchronizer.SetAppearanceMaterials(Category, colorPairs);
        }

        public void UpdateModelMaterials(Model model)
        {
            // ToList runs the lazy lookup once, before any material work starts.
            UpdateModelMaterials(model, HACK_GetCappingSurfaceReferencesForModel(model).ToList());
        }

        /// <summary>
        /// Lazily yields the capping references of every CappingSurface whose execution scope's
        /// input model is this model.
        /// </summary>
        static IEnumerable<IWrapReference> HACK_GetCappingSurfaceReferencesForModel(Model model)
        {
            // Only the first container of this type is searched; if there is none, nothing is
            // yielded.
            var project = CurrentContext.AsQueryContext.Project
              .GetContainersByType("Melmedex.Study.Addin.Addin:Study")
              .FirstOrDefault();
            if (project == null)
                yield break;

            List<DataReference> cappingSurfaceReferences;
            // References are copied under the read lock; binding and the scope checks happen after
            // the lock is released.
            using (project.ReadLock())
            {
                cappingSurfaceReferences = project.GetDataReferencesByType((typeof(CappingSurface)).Name).ToList();
            }

            foreach (var reference in cappingSurfaceReferences)
            {
                if (!reference.TryBind<CappingSurface>(out var cappingSurface))
                    continue;

                var modelScope = cappingSurface.GetExecutionScope()?.GetInputModel();
                // Skips surfaces that cannot report an input model and surfaces that belong to a
                // different model.
                if (modelScope == null || modelScope != model)
                    continue;

                foreach (var cappingReference in cappingSurface.GetCappingReferences())
                    yield return cappingReference;
            }
        }
    }
}
