// Stand-in of the visualization engine and of the host's presentation layer: keys, synchronizers,
// the topology and attribute repositories, the representation factory, scene-graph suppliers,
// colour allocators, key generators and the scene state. Not the real engine: it draws nothing
// and keeps what it is handed, by key, so that a run can show it.
using System;
using System.Collections.Generic;
using System.Linq;
using Ans.SceneGraph.Components;
using Ans.SceneGraph.Properties;
using Ans.Vis.Core.Attributes;
using Ans.Vis.Core.Representation;
using Ans.Vis.Core.Synchronize;
using Ans.Vis.Core.Topology;
using Melmedex.Core.DataModel;
using Melmedex.Study.Core;
using Melmedex.Study.Core.Common.Geometry;
using Melmedex.Study.Core.Objects;
using Melmedex.Study.Core.ReferenceManager.Contracts;
using Melmedex.Study.Geometry.ModelManagerService;
using Melmedex.Study.Presentation.Geometry;
using Melmedex.Study.Presentation.Scene;
using Melmedex.Utilities;

namespace Ans.SceneGraph.Components
{
    /// <summary>
    /// A scene-graph object shared with the engine.
    /// </summary>
    public interface IBoostSharedPtr
    {
    }

    /// <summary>
    /// The topology of one configuration of the model manager service at an address and port;
    /// it asks the service for the ids each time they are enumerated.
    /// </summary>
    public class ModelManagerServiceTopologySupplier : IBoostSharedPtr
    {
        private readonly string _address;
        private readonly int _port;
        private readonly int _configurationId;

        public ModelManagerServiceTopologySupplier(string address, int port, int configurationId)
        {
            _address = address;
            _port = port;
            _configurationId = configurationId;
        }

        public IEnumerable<ulong> VertexIds => Ids(part => part.Vertices);

        public IEnumerable<ulong> EdgeIds => Ids(part => part.Edges);

        public IEnumerable<ulong> FaceIds => Ids(part => part.Faces);

        public IEnumerable<ulong> FaceIdsWithoutFacets => Ids(part => part.FacesWithoutFacets);

        private IEnumerable<ulong> Ids(Func<Part, IEnumerable<IWrapReference>> entities)
        {
            foreach (var part in ModelManagerService.At(_address, _port).GetParts(_configurationId))
            {
                foreach (var entity in entities(part))
                    yield return entity.Id;
            }
        }
    }

    /// <summary>
    /// A supplier of a model's vertices (in their length unit), elements or normals.
    /// </summary>
    public record AttributeSupplier(string Kind, string Units = null) : IBoostSharedPtr;
}

namespace Ans.Vis.Core.Utility
{
    public static class TopologyHelperMethods
    {
        /// <summary>
        /// The supplier's vertex, edge and face ids, read only when they are enumerated.
        /// </summary>
        public static void GetLazyDomainIdLists(IBoostSharedPtr topologySupplier, out IEnumerable<ulong> vertexIds,
            out IEnumerable<ulong> edgeIds, out IEnumerable<ulong> faceIds)
        {
            var supplier = (ModelManagerServiceTopologySupplier)topologySupplier;
            vertexIds = supplier.VertexIds;
            edgeIds = supplier.EdgeIds;
            faceIds = supplier.FaceIds;
        }
    }
}

namespace Ans.Vis.Core.Synchronize
{
    public record SynchronizerKey(string Name);

    public record AppearanceKey(string Name);

    /// <summary>
    /// A synchronizer that holds nothing but its kind.
    /// </summary>
    public record Synchronizer(string Kind);

    public interface ISynchronizerFactory
    {
        T GetSynchronizer<T>(SynchronizerKey key);

        void CreatePlane(SynchronizerKey key);

        ITopologyAppearance CreateTopologyAppearanceSynchronizer(SynchronizerKey key, SynchronizerKey libraryKey);

        void CreateTopologyVisibilitySynchronizer(SynchronizerKey key);

        void CreateObjectLifetimeSynchronizer(SynchronizerKey key);

        void CreateTimeKeyedTransformSynchronizer(SynchronizerKey key);

        void DeleteSynchronizer(SynchronizerKey key);
    }

    public class SynchronizerFactory : ISynchronizerFactory
    {
        public Dictionary<SynchronizerKey, object> Synchronizers { get; } = new Dictionary<SynchronizerKey, object>();

        public T GetSynchronizer<T>(SynchronizerKey key) => (T)Synchronizers[key];

        public void CreatePlane(SynchronizerKey key) => Synchronizers[key] = new Synchronizer("plane");

        public ITopologyAppearance CreateTopologyAppearanceSynchronizer(SynchronizerKey key, SynchronizerKey libraryKey)
        {
            var appearance = new TopologyAppearance(libraryKey);
            Synchronizers[key] = appearance;
            return appearance;
        }

        public void CreateTopologyVisibilitySynchronizer(SynchronizerKey key) => Synchronizers[key] = new Synchronizer("topology visibility");

        public void CreateObjectLifetimeSynchronizer(SynchronizerKey key) => Synchronizers[key] = new Synchronizer("object lifetime");

        public void CreateTimeKeyedTransformSynchronizer(SynchronizerKey key) => Synchronizers[key] = new TimeKeyedTransform();

        public void DeleteSynchronizer(SynchronizerKey key) => Synchronizers.Remove(key);
    }

    public interface ITopologyAppearance
    {
        void SetAppearanceMaterials(TopologyAppearanceCategory category, IEnumerable<Tuple<ulong, AppearanceKey>> pairs);
    }

    /// <summary>
    /// The id-material pairs of each category, with the key of the library that holds the
    /// materials.
    /// </summary>
    public class TopologyAppearance : ITopologyAppearance
    {
        public TopologyAppearance(SynchronizerKey libraryKey)
        {
            LibraryKey = libraryKey;
        }

        public SynchronizerKey LibraryKey { get; }

        public Dictionary<TopologyAppearanceCategory, List<Tuple<ulong, AppearanceKey>>> Materials { get; } =
            new Dictionary<TopologyAppearanceCategory, List<Tuple<ulong, AppearanceKey>>>();

        public void SetAppearanceMaterials(TopologyAppearanceCategory category, IEnumerable<Tuple<ulong, AppearanceKey>> pairs) =>
            Materials[category] = pairs.ToList();
    }

    public interface IAppearanceLibrary
    {
        void MakeMaterial(AppearanceKey key, Color3 color, float alpha, float specular, float shininess, float emission);
    }

    public class AppearanceLibrary : IAppearanceLibrary
    {
        public Dictionary<AppearanceKey, (Color3 Color, float Alpha)> Materials { get; } =
            new Dictionary<AppearanceKey, (Color3 Color, float Alpha)>();

        /// <summary>
        /// A key names one material: making it a second time throws.
        /// </summary>
        public void MakeMaterial(AppearanceKey key, Color3 color, float alpha, float specular, float shininess, float emission) =>
            Materials.Add(key, (color, alpha));
    }

    public interface ITime
    {
        bool Enabled { get; set; }
    }

    public class TimeSynchronizer : ITime
    {
        public bool Enabled { get; set; }
    }

    public interface ITimeKeyedTransform
    {
        List<TimeKeyedTransformDefinition> Definitions { get; set; }
    }

    public class TimeKeyedTransform : ITimeKeyedTransform
    {
        public List<TimeKeyedTransformDefinition> Definitions { get; set; }
    }

    public class TimeKeyedTransformDefinition
    {
        public TimeKeyedTransformDefinition(Quantity<Vector3> translationFrom, Quantity<Vector3> translationTo, Vector3 scale,
            Quaternion rotation, double timeValue)
        {
            TranslationFrom = translationFrom;
            TranslationTo = translationTo;
            Scale = scale;
            Rotation = rotation;
            TimeValue = timeValue;
        }

        public Quantity<Vector3> TranslationFrom { get; }

        public Quantity<Vector3> TranslationTo { get; }

        public Vector3 Scale { get; }

        public Quaternion Rotation { get; }

        public double TimeValue { get; }
    }
}

namespace Ans.Vis.Core.Topology
{
    public record TopologySupplierKey(string Name);

    public record TopologyAppearanceCategory(string Name);

    public interface ITopologyRepository
    {
        void AddTopologySupplier(TopologySupplierKey key, IBoostSharedPtr supplier);

        void RemoveTopologySupplier(TopologySupplierKey key);
    }

    public class TopologyRepository : ITopologyRepository
    {
        public Dictionary<TopologySupplierKey, IBoostSharedPtr> Suppliers { get; } = new Dictionary<TopologySupplierKey, IBoostSharedPtr>();

        public void AddTopologySupplier(TopologySupplierKey key, IBoostSharedPtr supplier) => Suppliers[key] = supplier;

        public void RemoveTopologySupplier(TopologySupplierKey key) => Suppliers.Remove(key);
    }

    public interface ITopologyCallback
    {
        void IdsExcluded(IEnumerable<ulong> excludedIds);
    }
}

namespace Ans.Vis.Core.Attributes
{
    public record AttributeSetKey(string Name);

    public record ElementalAttributeSet2DKey(string Name) : AttributeSetKey(Name);

    public record ElementalAttributeSet1DKey(string Name) : AttributeSetKey(Name);

    public record NodalAttributeSetKey(string Name) : AttributeSetKey(Name);

    public record NodalAttribute3DKey(string Name);

    /// <summary>
    /// The ids of a set, with the suppliers of their vertices and elements (none for a nodal
    /// set), and its nodal attributes.
    /// </summary>
    public class AttributeSet
    {
        public AttributeSet(IEnumerable<ulong> ids, IBoostSharedPtr vertexSupplier, IBoostSharedPtr elementSupplier)
        {
            Ids = ids;
            VertexSupplier = vertexSupplier;
            ElementSupplier = elementSupplier;
        }

        public IEnumerable<ulong> Ids { get; }

        public IBoostSharedPtr VertexSupplier { get; }

        public IBoostSharedPtr ElementSupplier { get; }

        public Dictionary<NodalAttribute3DKey, IBoostSharedPtr> NodalAttributes { get; } = new Dictionary<NodalAttribute3DKey, IBoostSharedPtr>();

        public void AddNodalAttribute(NodalAttribute3DKey key, IBoostSharedPtr supplier) => NodalAttributes[key] = supplier;
    }

    public interface IAttributeRepository
    {
        AttributeSet AddElementalAttributeSet2D(ElementalAttributeSet2DKey key, IEnumerable<ulong> faceIds,
            IBoostSharedPtr vertexSupplier, IBoostSharedPtr faceSupplier);

        void AddElementalAttributeSet1D(ElementalAttributeSet1DKey key, IEnumerable<ulong> edgeIds,
            IBoostSharedPtr vertexSupplier, IBoostSharedPtr edgeSupplier);

        void AddNodalAttributeSet(NodalAttributeSetKey key, IEnumerable<ulong> vertexIds, IBoostSharedPtr vertexSupplier);

        void RemoveAttributeSet(AttributeSetKey key);
    }

    public class AttributeRepository : IAttributeRepository
    {
        public Dictionary<AttributeSetKey, AttributeSet> AttributeSets { get; } = new Dictionary<AttributeSetKey, AttributeSet>();

        public AttributeSet AddElementalAttributeSet2D(ElementalAttributeSet2DKey key, IEnumerable<ulong> faceIds,
            IBoostSharedPtr vertexSupplier, IBoostSharedPtr faceSupplier) =>
            AttributeSets[key] = new AttributeSet(faceIds, vertexSupplier, faceSupplier);

        public void AddElementalAttributeSet1D(ElementalAttributeSet1DKey key, IEnumerable<ulong> edgeIds,
            IBoostSharedPtr vertexSupplier, IBoostSharedPtr edgeSupplier) =>
            AttributeSets[key] = new AttributeSet(edgeIds, vertexSupplier, edgeSupplier);

        public void AddNodalAttributeSet(NodalAttributeSetKey key, IEnumerable<ulong> vertexIds, IBoostSharedPtr vertexSupplier) =>
            AttributeSets[key] = new AttributeSet(vertexIds, vertexSupplier, null);

        public void RemoveAttributeSet(AttributeSetKey key) => AttributeSets.Remove(key);
    }
}

namespace Ans.Vis.Core.Representation
{
    public record RepresentationKey(string Name);

    /// <summary>
    /// Normals from a nodal attribute, or from the facets when there is no key.
    /// </summary>
    public record NormalDefinition(NodalAttribute3DKey NormalsKey)
    {
        public static NormalDefinition Nodal(NodalAttribute3DKey normalsKey) => new NormalDefinition(normalsKey);

        public static NormalDefinition Faceted() => new NormalDefinition((NodalAttribute3DKey)null);

        public override string ToString() => NormalsKey == null ? "faceted normals" : "nodal normals from " + NormalsKey.Name;
    }

    public enum ElementBoundaryDisplay
    {
        Off
    }

    public record TopologyAppearanceDefinition(SynchronizerKey LibraryKey, SynchronizerKey AppearanceKey);

    public record TopologyRepresentation(TopologySupplierKey SupplierKey, ElementalAttributeSet2DKey FaceAttributeSetKey,
        ElementalAttributeSet1DKey EdgeAttributeSetKey, NodalAttributeSetKey VertexAttributeSetKey, NormalDefinition NormalSource,
        IColorAllocator ColorAllocator, TopologyAppearanceDefinition Appearance, Quantity<BoundingBox> DomainBb);

    public interface IRepresentationFactory
    {
        void CreateTopology(RepresentationKey representationKey, TopologySupplierKey supplierKey,
            ElementalAttributeSet2DKey faceAttributeSetKey, NormalDefinition normalSource,
            ElementalAttributeSet1DKey edgeAttributeSetKey, NodalAttributeSetKey vertexAttributeSetKey,
            SynchronizerKey geometryDefinitionSynchronizerKey, ITopologyCallback topologyCallback, IColorAllocator colorAllocator,
            TopologyAppearanceDefinition appearanceSynchronizerKey, SynchronizerKey facesVisibilityKey,
            SynchronizerKey edgesVisibilityKey, SynchronizerKey filterKey, ElementBoundaryDisplay elementDisplay,
            SynchronizerKey clippingKey, Quantity<BoundingBox> domainBb);
    }

    public class RepresentationFactory : IRepresentationFactory
    {
        private readonly TopologyRepository _topologyRepository;

        public RepresentationFactory(TopologyRepository topologyRepository)
        {
            _topologyRepository = topologyRepository;
        }

        public Dictionary<RepresentationKey, TopologyRepresentation> Representations { get; } =
            new Dictionary<RepresentationKey, TopologyRepresentation>();

        public void CreateTopology(RepresentationKey representationKey, TopologySupplierKey supplierKey,
            ElementalAttributeSet2DKey faceAttributeSetKey, NormalDefinition normalSource,
            ElementalAttributeSet1DKey edgeAttributeSetKey, NodalAttributeSetKey vertexAttributeSetKey,
            SynchronizerKey geometryDefinitionSynchronizerKey, ITopologyCallback topologyCallback, IColorAllocator colorAllocator,
            TopologyAppearanceDefinition appearanceSynchronizerKey, SynchronizerKey facesVisibilityKey,
            SynchronizerKey edgesVisibilityKey, SynchronizerKey filterKey, ElementBoundaryDisplay elementDisplay,
            SynchronizerKey clippingKey, Quantity<BoundingBox> domainBb)
        {
            Representations[representationKey] = new TopologyRepresentation(supplierKey, faceAttributeSetKey, edgeAttributeSetKey,
                vertexAttributeSetKey, normalSource, colorAllocator, appearanceSynchronizerKey, domainBb);

            // Faces without facet data cannot be drawn: their ids go to the callback.
            if (topologyCallback != null && _topologyRepository.Suppliers.TryGetValue(supplierKey, out var supplier))
            {
                var excludedIds = ((ModelManagerServiceTopologySupplier)supplier).FaceIdsWithoutFacets.ToList();
                if (excludedIds.Any())
                    topologyCallback.IdsExcluded(excludedIds);
            }
        }
    }
}

namespace Ans.Vis.Core.Api
{
    public interface IApi
    {
        IRepresentationFactory GetRepresentationFactory();

        ISynchronizerFactory GetSynchronizerFactory();

        ITopologyRepository GetTopologyRepository();

        IAttributeRepository GetAttributeRepository();
    }

    /// <summary>
    /// The engine's services, one of each.
    /// </summary>
    public class VisualizationApi : IApi
    {
        public VisualizationApi()
        {
            Representations = new RepresentationFactory(Topology);
        }

        public RepresentationFactory Representations { get; }

        public SynchronizerFactory Synchronizers { get; } = new SynchronizerFactory();

        public TopologyRepository Topology { get; } = new TopologyRepository();

        public AttributeRepository Attributes { get; } = new AttributeRepository();

        public IRepresentationFactory GetRepresentationFactory() => Representations;

        public ISynchronizerFactory GetSynchronizerFactory() => Synchronizers;

        public ITopologyRepository GetTopologyRepository() => Topology;

        public IAttributeRepository GetAttributeRepository() => Attributes;
    }
}

namespace Melmedex.Study.Common.Interfaces
{
    public class PresentationInitializationContext : Melmedex.Study.Presentation.Events.IPresentationInitializationContext
    {
        public PresentationInitializationContext(Ans.Vis.Core.Api.IApi api, ISceneState sceneState)
        {
            Api = api;
            SceneState = sceneState;
        }

        public Ans.Vis.Core.Api.IApi Api { get; }

        public ISceneState SceneState { get; }
    }
}

namespace Melmedex.Study.Presentation.Utility
{
    public static class AppearanceUtilities
    {
        public static SynchronizerKey MaterialLibrarySynchronizerKey { get; } = new SynchronizerKey("material library");

        public static AppearanceKey DefaultEdgeColor { get; } = new AppearanceKey("default edge color");
    }
}

namespace Melmedex.Study.Presentation.Geometry
{
    public interface IColorAllocator
    {
        Color GetColor(ulong id);
    }

    /// <summary>
    /// Gives each body of the model a colour of the palette in turn, and an overridden id its
    /// override colour.
    /// </summary>
    public class ColorAllocator : IColorAllocator
    {
        private static readonly Color[] Palette =
        {
            new Color(0.6f, 0.6f, 0.6f, 0.75f), new Color(0.3f, 0.5f, 0.8f, 0.75f), new Color(0.8f, 0.5f, 0.2f, 0.75f)
        };
        private readonly List<ulong> _bodyIds;
        private Dictionary<ulong, Color> _overrideColors = new Dictionary<ulong, Color>();

        public ColorAllocator(Model model)
        {
            _bodyIds = model.GetAllActiveBodies().Select(body => body.Id).ToList();
        }

        public IEnumerable<ulong> OverriddenIds => _overrideColors.Keys;

        public void SetOverrideColors(Dictionary<ulong, Color> overrideColors) => _overrideColors = overrideColors;

        public Color GetColor(ulong id) =>
            _overrideColors.TryGetValue(id, out var color) ? color : Palette[Math.Max(0, _bodyIds.IndexOf(id)) % Palette.Length];
    }

    public static class ColorAllocatorRepository
    {
        private static readonly Dictionary<DataReference, ColorAllocator> Allocators = new Dictionary<DataReference, ColorAllocator>();

        public static bool TryGetColorAllocatorForModel(DataReference modelRef, out ColorAllocator allocator) =>
            Allocators.TryGetValue(modelRef, out allocator);

        public static void RegisterColorAllocatorForModel(DataReference modelRef, ColorAllocator allocator) => Allocators[modelRef] = allocator;

        public static void RemoveColorAllocatorForModel(DataReference modelRef) => Allocators.Remove(modelRef);
    }

    public class TopologyKeyPack
    {
        public TopologySupplierKey TopologySupplierKey { get; set; }

        public ElementalAttributeSet2DKey FaceAttributeSetKey { get; set; }

        public ElementalAttributeSet1DKey EdgeAttributeSetKey { get; set; }

        public NodalAttributeSetKey VertexAttributeSetKey { get; set; }

        public NormalDefinition NormalDefinition { get; set; }
    }

    public interface IAttributeSetKeyGenerator
    {
        IEnumerable<RepresentationKey> GenerateRepresentationKeys(DataReference modelDataRef);

        RepresentationKey GenerateBaseModelRepresentationKey(DataReference modelDataRef);

        RepresentationKey GetRepresentationKeyContainingReference(DataReference modelDataRef, IWrapReference reference);

        SynchronizerKey GenerateAppearanceSynchronizerKey(DataReference modelDataRef);

        SynchronizerKey GenerateVisibilitySynchronizerKey(DataReference modelDataRef);

        SynchronizerKey GenerateMeshVisibilitySynchronizerKeyFromModel(DataReference modelDataRef);

        SynchronizerKey GenerateVolumePlaneKey(DataReference modelDataRef);

        void HACK_RenderModelAsTranslucent(bool value);

        TopologyKeyPack GetBaseModelKeys(DataReference modelDataRef);

        bool TryGetVirtualTopologyKeys(DataReference modelDataRef, out TopologyKeyPack keyPack);

        bool TryGetAnalyticKeys(DataReference modelDataRef, out TopologyKeyPack keyPack);

        Quantity<BoundingBox> WorldDomainBoundingBox(UserObject userObject);
    }

    public static class AttributeSetKeyGeneratorRegistry
    {
        public static List<IAttributeSetKeyGenerator> KeyGenerators { get; } = new List<IAttributeSetKeyGenerator>();

        public static void RegisterKeyGenerator(IAttributeSetKeyGenerator keyGenerator) => KeyGenerators.Add(keyGenerator);
    }
}

namespace Melmedex.Study.Presentation.Geometry.Generators
{
    public static class ExplodedViewKeyGenerator
    {
        public static SynchronizerKey TimeSynchronizerKey { get; } = new SynchronizerKey("explode time");

        public static SynchronizerKey GenerateTimeKeyedTransformSynchronizerKey(DataReference modelRef, ulong partId) =>
            new SynchronizerKey("explode transform of part " + partId + " of " + modelRef.Name);

        /// <summary>
        /// The time of an explode keyframe: 0 assembled, 1 fully exploded.
        /// </summary>
        public static double MakeTime(int keyframe) => keyframe;
    }
}

namespace Melmedex.Study.Presentation.Scene
{
    public enum StateChangeContext
    {
        ExplodeViewStateChanged,
        VisualizationModeChanged,
        PreferencesChanged
    }

    public interface IStateListener
    {
        void SceneStateChanged(StateChangeContext context, string clientContext);
    }

    public interface ISceneState
    {
        void AddListener(IStateListener listener);

        void RemoveListener(IStateListener listener);

        bool IsExplodeEnabled { get; }

        DataReference DisplayedModelDataRef { get; }
    }

    public class SceneState : ISceneState
    {
        private readonly List<IStateListener> _listeners = new List<IStateListener>();
        private bool _isExplodeEnabled;

        public void AddListener(IStateListener listener) => _listeners.Add(listener);

        public void RemoveListener(IStateListener listener) => _listeners.Remove(listener);

        public DataReference DisplayedModelDataRef { get; set; }

        /// <summary>
        /// Setting it tells every listener that the explode view state changed.
        /// </summary>
        public bool IsExplodeEnabled
        {
            get => _isExplodeEnabled;
            set
            {
                _isExplodeEnabled = value;
                foreach (var listener in _listeners.ToList())
                    listener.SceneStateChanged(StateChangeContext.ExplodeViewStateChanged, null);
            }
        }
    }
}
