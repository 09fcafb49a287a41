using Ans.SceneGraph.Components;

namespace Melmedex.Study.ModelManagerService.Application.Presentation
{
    /// <summary>
    /// Interface for factory to create SceneGraph suppliers needed for rendering of faceted geometry.
    /// </summary>
    internal interface ISupplierFactory
    {
        /// <summary>
        /// Make a topology supplier for use by the model manager service.
        /// </summary>
        /// <param name="address">Url to communicate with the service.</param>
        /// <param name="port">Port to communicate with the service.</param>
        /// <param name="configID">Configuration ID for supplier which determines launch method, None for local service</param>
        /// <returns>Wrapped supplier.</returns>
        IBoostSharedPtr MakeModelManagerServiceConfigurationTopologySupplier(string address, int port, int configID);

        /// <summary>
        /// Make a vertex supplier for use by the model manager service.
        /// </summary>
        /// <param name="units">Model Units.</param>
        /// <returns>Wrapped supplier.</returns>
        IBoostSharedPtr MakeVertexSupplier(string units);

        /// <summary>
        /// Make a face element supplier for use by the model manager service.
        /// </summary>
        /// <returns>Wrapped supplier.</returns>
        IBoostSharedPtr MakeFaceElementSupplier();
        /// <summary>
        /// Make a edge element supplier for use by the model manager service.
        /// </summary>
        /// <returns>Wrapped supplier.</returns>
        IBoostSharedPtr MakeEdgeElementSupplier();

        /// <summary>
        /// Make a face vertex normal supplier for use by the model manager service.
        /// </summary>
        /// <returns>Wrapped supplier.</returns>
        IBoostSharedPtr MakeFaceVertexNormalSupplier();

        /// <summary>
        /// Make a wrapped suppliers that are used to create a streamline attribute.
        /// </summary>
        /// <param name="address">Url to communicate with the service.</param>
        /// <param name="port">Port to communicate with the service.</param>
        /// <param name="configID">Configuration ID for supplier which determines launch method, None for local service</param>
        /// <param name="units">Geometry units.</param>
        /// <param name="topologySupplier">Wrapped topology supplier required by the attribute.</param>
        /// <param name="vertexSupplier">Wrapped vertex supplier required by the attribute.</param>
        /// <param name="faceSupplier">Wrapped face supplier required by the attribute.</param>
        /// <param name="edgeSupplier">Wrapped edge supplier required by the attribute.</param>
        /// <param name="normalSupplier">Wrapped normal supplier required by the attribute.</param>
        void MakeStreamlineAttributeSuppliers(
            string address,
            int port,
            int configID,
            string units,
            out IBoostSharedPtr topologySupplier,
            out IBoostSharedPtr vertexSupplier,
            out IBoostSharedPtr faceSupplier,
            out IBoostSharedPtr edgeSupplier,
            out IBoostSharedPtr normalSupplier);
    }
}
