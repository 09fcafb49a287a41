// Stand-in of the host application's geometry: models, configurations, parts as box bodies with
// their faces, edges and vertices, references, capping surfaces, bounding boxes and the model
// manager service (in this process: no socket). Not the real host; lookups and boxes are real.
using System;
using System.Collections.Generic;
using System.Linq;
using Melmedex.Core.DataModel;
using Melmedex.Study.Common;
using Melmedex.Study.Core;
using Melmedex.Study.Core.Common;
using Melmedex.Study.Core.Common.Geometry;
using Melmedex.Study.Core.Common.Referencing;
using Melmedex.Study.Core.ExtensionMethods;
using Melmedex.Study.Core.MathObjects;
using Melmedex.Study.Core.Objects;
using Melmedex.Study.Core.PartManagement.Contracts;
using Melmedex.Study.Core.PartManagement.Contracts.Enums;
using Melmedex.Study.Core.ReferenceManager.Contracts;
using Melmedex.Study.Core.ReferenceManager.Contracts.Enums;
using Melmedex.Study.Core.Utility;
using Melmedex.Study.Geometry.Core.Contracts;
using Melmedex.Study.Solution.Common;
using Ans.SceneGraph.Properties;
using Ans.Vis.Core.Synchronize;

namespace Melmedex.Study.Core.Common.Geometry
{
    /// <summary>
    /// A geometry model of a study: its configuration with the parts, its simulation and its
    /// length unit.
    /// </summary>
    public class Model : UserObject
    {
        private readonly string _lengthUnit;
        private readonly Simulation _simulation;
        private readonly Configuration _configuration;
        private readonly TopologyReferenceManager _referenceManager = new TopologyReferenceManager();

        public Model(DataContainerReference container, string name, uint modelId, string lengthUnit,
            Simulation simulation, Configuration configuration) : base(container, name)
        {
            ModelID = modelId;
            _lengthUnit = lengthUnit;
            _simulation = simulation;
            _configuration = configuration;
        }

        public uint ModelID { get; }

        /// <summary>
        /// The configuration given, or the model's own.
        /// </summary>
        public Configuration GetConfiguration(Configuration configuration = null) => configuration ?? _configuration;

        public Simulation GetSimulation() => _simulation;

        public string GetLengthUnitString() => _lengthUnit;

        /// <summary>
        /// Each active part is one body.
        /// </summary>
        public IEnumerable<IWrapReference> GetAllActiveBodies() => this.ActiveParts();

        public TopologyReferenceManager GetReferenceManager() => _referenceManager;
    }

    public class TopologyReferenceManager
    {
        /// <summary>
        /// The entity of that type and id among the configuration's parts, or null.
        /// </summary>
        public IWrapReference GetReference(EntityType type, ulong id, Configuration configuration) =>
            configuration.PartManager.Parts.SelectMany(part => part.Topology)
                .FirstOrDefault(reference => reference.EntityType == type && reference.Id == id);
    }
}

namespace Melmedex.Study.Common
{
    public class Configuration
    {
        public Configuration(uint id)
        {
            Id = id;
        }

        public uint Id { get; }

        /// <summary>
        /// Zero for plain geometry; a mesh's data otherwise.
        /// </summary>
        public IntPtr MeshingDataContainer { get; set; }

        public PartManager PartManager { get; } = new PartManager();
    }
}

namespace Melmedex.Study.Solution.Common
{
    public class Simulation
    {
        /// <summary>
        /// What manages the simulation's models, such as the model manager service.
        /// </summary>
        public object ModelManagement { get; set; }
    }
}

namespace Melmedex.Study.Core
{
    /// <summary>
    /// A part: one box body with 6 faces, 12 edges and 8 vertices, each with an id of its own
    /// that follows the part's id. Its topology ids count from 0 (the body) through the faces,
    /// the edges and the vertices.
    /// </summary>
    public class Part : IWrapTopologicalReference
    {
        private readonly string _name;
        private readonly List<(IWrapReference Reference, ReferenceType Type)> _topology =
            new List<(IWrapReference Reference, ReferenceType Type)>();

        public Part(ulong id, string name, Point3DUnited min, Point3DUnited max)
        {
            Id = id;
            _name = name;
            Min = min;
            Max = max;
            _topology.Add((this, ReferenceType.Body));
            foreach (var (count, entityType, label, referenceType) in new[]
            {
                (6, EntityType.Faces, "Face", ReferenceType.Face),
                (12, EntityType.Edges, "Edge", ReferenceType.Edge),
                (8, EntityType.Vertices, "Vertex", ReferenceType.Vertex)
            })
            {
                for (var n = 1; n <= count; n++)
                {
                    _topology.Add((new EntityReference(id + (ulong)_topology.Count, entityType, $"{name}.{label}{n}"), referenceType));
                }
            }
        }

        public ulong Id { get; }

        public EntityType EntityType => EntityType.ModelDataObject;

        public IWrapReference Reference => this;

        public Point3DUnited Min { get; }

        public Point3DUnited Max { get; }

        public IEnumerable<IWrapReference> Topology => _topology.Select(entry => entry.Reference);

        public List<IWrapReference> Faces => Of(EntityType.Faces);

        public List<IWrapReference> Edges => Of(EntityType.Edges);

        public List<IWrapReference> Vertices => Of(EntityType.Vertices);

        public List<IWrapReference> FacesWithoutFacets { get; } = new List<IWrapReference>();

        public List<ExternalColorAttribute> ExternalColorAttributes { get; } = new List<ExternalColorAttribute>();

        public IList<ExternalColorAttribute> GetAllExternalColorAttributes() => ExternalColorAttributes;

        public ulong GetReferenceId(uint topoId) => _topology[(int)topoId].Reference.Id;

        public void GetReference(uint topoId, out uint referenceId, out ReferenceType referenceType)
        {
            referenceId = (uint)_topology[(int)topoId].Reference.Id;
            referenceType = _topology[(int)topoId].Type;
        }

        public IEnumerable<IWrapReference> GetEntitiesOfType(uint modelId, WrappedTopologyType type) => Edges;

        public override string ToString() => _name;

        private List<IWrapReference> Of(EntityType type) => Topology.Where(reference => reference.EntityType == type).ToList();
    }
}

namespace Melmedex.Study.Core.Utility
{
    public class PartManager : IPartManager
    {
        private ulong _nextId = 1;

        public List<Part> Parts { get; } = new List<Part>();

        public Part AddPart(string name, Point3DUnited min, Point3DUnited max)
        {
            var part = new Part(_nextId, name, min, max);
            _nextId = part.Topology.Max(reference => reference.Id) + 1;
            Parts.Add(part);
            return part;
        }

        public Part GetPartById(uint id) => Parts.Single(part => part.Id == id);
    }
}

namespace Melmedex.Study.Core.PartManagement.Contracts
{
    public interface IPartManager
    {
        Part GetPartById(uint id);
    }

    /// <summary>
    /// A colour from the CAD file (sRGB bytes and alpha) on the part's topology ids.
    /// </summary>
    public class ExternalColorAttribute
    {
        public ExternalColorAttribute((byte, byte, byte, byte) color, params uint[] topoIds)
        {
            Color = color;
            TopoIds = topoIds;
        }

        public (byte, byte, byte, byte) Color { get; }

        public IEnumerable<uint> TopoIds { get; }
    }
}

namespace Melmedex.Study.Core.PartManagement.Contracts.Enums
{
    [Flags]
    public enum ReferenceType
    {
        Face = 1,
        Body = 2,
        Edge = 4,
        Vertex = 8
    }
}

namespace Melmedex.Study.Core.ReferenceManager.Contracts
{
    public interface IWrapReference
    {
        ulong Id { get; }

        EntityType EntityType { get; }
    }

    public interface IWrapTopologicalReference : IWrapReference
    {
        IEnumerable<IWrapReference> GetEntitiesOfType(uint modelId, WrappedTopologyType type);
    }
}

namespace Melmedex.Study.Core.ReferenceManager.Contracts.Enums
{
    public enum EntityType
    {
        ModelDataObject,
        Faces,
        Edges,
        Vertices
    }

    public enum WrappedTopologyType
    {
        Edge
    }
}

namespace Melmedex.Study.Geometry.Core.Contracts
{
    /// <summary>
    /// A face, edge or vertex of a part; its name is its journal string.
    /// </summary>
    public class EntityReference : IWrapReference
    {
        private readonly string _name;

        public EntityReference(ulong id, EntityType entityType, string name)
        {
            Id = id;
            EntityType = entityType;
            _name = name;
        }

        public ulong Id { get; }

        public EntityType EntityType { get; }

        public override string ToString() => _name;
    }
}

namespace Melmedex.Study.Core.Common.Locators.AnalyticGeometry
{
    public class CappingSurface : UserObject
    {
        public CappingSurface(DataContainerReference container, string name) : base(container, name)
        {
        }

        public List<IWrapReference> CappingReferences { get; } = new List<IWrapReference>();

        public IEnumerable<IWrapReference> GetCappingReferences() => CappingReferences;
    }
}

namespace Melmedex.Study.Core.Common.Referencing
{
    public class SelectionRecord
    {
        public IWrapReference SelectedObject { get; set; }
    }

    public class LocationSet
    {
        private readonly List<SelectionRecord> _records;

        public LocationSet(IEnumerable<SelectionRecord> records, TopologyReferenceManager referenceManager, Configuration configuration)
        {
            _records = records.ToList();
        }

        /// <summary>
        /// One journal string per selected reference, in order.
        /// </summary>
        public IEnumerable<string> GetEquivalentJournalStrings(bool qualified) =>
            _records.Select(record => record.SelectedObject.ToString());
    }
}

namespace Melmedex.Study.Core.ExtensionMethods
{
    public static class GeometryExtensionMethods
    {
        public static IEnumerable<Part> ActiveParts(this Model model) => model.GetConfiguration().PartManager.Parts;

        /// <summary>
        /// The box around the parts' bodies, in the first part's unit.
        /// </summary>
        public static void GetEntityBoundingBox(this IEnumerable<IWrapReference> references, IExecutionScope scope,
            out Point3DUnited min, out Point3DUnited max)
        {
            var parts = references.Cast<Part>().ToList();
            min = Corner(parts.Select(part => part.Min), Enumerable.Min);
            max = Corner(parts.Select(part => part.Max), Enumerable.Max);
        }

        private static Point3DUnited Corner(IEnumerable<Point3DUnited> points, Func<IEnumerable<double>, double> pick)
        {
            var unit = points.First().X.Unit;
            ScalarUnited Axis(Func<Point3DUnited, ScalarUnited> axis) =>
                new ScalarUnited(pick(points.Select(point => axis(point).GetConvertedValue(unit))), unit);
            return new Point3DUnited(Axis(point => point.X), Axis(point => point.Y), Axis(point => point.Z));
        }
    }
}

namespace Melmedex.Study.Geometry.ModelManagerService
{
    /// <summary>
    /// The model manager service at an address and port, in this process: it serves the parts,
    /// and so the vertex, edge and face ids, of each configuration it is given.
    /// </summary>
    public class ModelManagerService
    {
        private static readonly Dictionary<(string, int), ModelManagerService> Running =
            new Dictionary<(string, int), ModelManagerService>();
        private readonly Dictionary<int, Configuration> _configurations = new Dictionary<int, Configuration>();

        public ModelManagerService(string serverAddress, int serverPort)
        {
            ServerAddress = serverAddress;
            ServerPort = serverPort;
            Running[(serverAddress, serverPort)] = this;
        }

        public string ServerAddress { get; }

        public int ServerPort { get; }

        public static ModelManagerService At(string address, int port) => Running[(address, port)];

        public void Serve(Configuration configuration) => _configurations[(int)configuration.Id] = configuration;

        public IEnumerable<Part> GetParts(int configurationId) => _configurations[configurationId].PartManager.Parts;
    }
}

namespace Melmedex.Study.Presentation
{
    public static class Bootstrap
    {
        /// <summary>
        /// The presentation layer's geometry filter.
        /// </summary>
        public static SynchronizerKey FilterSynchronizerKey { get; } = new SynchronizerKey("geometry filter");
    }
}

namespace Melmedex.Study.Presentation.Post
{
    public static class BoundingBoxHelper
    {
        /// <summary>
        /// The box around the model's bodies, in the model's length unit.
        /// </summary>
        public static Quantity<BoundingBox> BoundingBoxForModel(Model model)
        {
            var unit = model.GetLengthUnitString();
            model.GetAllActiveBodies().GetEntityBoundingBox(model.GetExecutionScope(), out var min, out var max);
            Vector3 InUnit(Point3DUnited point) =>
                new Vector3(point.X.GetConvertedValue(unit), point.Y.GetConvertedValue(unit), point.Z.GetConvertedValue(unit));
            return new Quantity<BoundingBox>(new BoundingBox(InUnit(min), InUnit(max)), unit);
        }
    }
}
