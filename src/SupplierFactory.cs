/*
 * Makes five scene-graph suppliers on request. The topology supplier is tied to a service address,
 * port and configuration id. The vertex supplier carries the length units, and the face-element,
 * edge-element and normal suppliers are attribute suppliers told apart by name.
 * MakeStreamlineAttributeSuppliers builds all five at once by calling the single makers.
 */
using Ans.SceneGraph.Components;

namespace Melmedex.Study.ModelManagerService.Application.Presentation
{
    /// <summary>
    /// Makes the scene-graph suppliers for the faceted geometry of the model manager service.
    /// </summary>
    internal class SupplierFactory : ISupplierFactory
    {
        public IBoostSharedPtr MakeModelManagerServiceConfigurationTopologySupplier(string address, int port, int configID)
        {
            // Address, port and configuration id are passed straight through to the supplier.
            return new ModelManagerServiceTopologySupplier(address, port, configID);
        }

        public IBoostSharedPtr MakeVertexSupplier(string units)
        {
            // Only the vertex supplier is given units.
            return new AttributeSupplier("vertices", units);
        }

        public IBoostSharedPtr MakeFaceElementSupplier()
        {
            return new AttributeSupplier("face elements");
        }

        public IBoostSharedPtr MakeEdgeElementSupplier()
        {
            return new AttributeSupplier("edge elements");
        }

        public IBoostSharedPtr MakeFaceVertexNormalSupplier()
        {
            return new AttributeSupplier("face vertex normals");
        }

        /// <summary>
        /// Makes the five suppliers through the other members, handed out in this order.
        /// </summary>
        public void MakeStreamlineAttributeSuppliers(
            string address,
            int port,
            int configID,
            string units,
            out IBoostSharedPtr topologySupplier,
            out IBoostSharedPtr vertexSupplier,
            out IBoostSharedPtr faceSupplier,
            out IBoostSharedPtr edgeSupplier,
            out IBoostSharedPtr normalSupplier)
        {
            // Every call creates new supplier objects, so the five outputs share nothing with
            // earlier calls.
            topologySupplier = MakeModelManagerServiceConfigurationTopologySupplier(address, port, configID);
            vertexSupplier = MakeVertexSupplier(units);
            faceSupplier = MakeFaceElementSupplier();
            edgeSupplier = MakeEdgeElementSupplier();
            normalSupplier = MakeFaceVertexNormalSupplier();
        }
    }
}
