using System.Linq;
using Melmedex.Core.DataModel;

using Melmedex.Study.Core.Common.Geometry;

namespace Melmedex.Study.ModelManagerService.Application.Presentation
{
    /// <summary>
    /// Called on the model manager thread to track events from the model manager service.
    /// </summary>
    internal interface IModelListener
    {
        /// <summary>
        /// Called when the model has been created in the model manager service.
        /// </summary>
        void ModelCreated(Model model);

        /// <summary>
        /// Update of the provided model has been completed on the model manager thread.
        /// </summary>
        void UpdateModel(Model model);

        /// <summary>
        /// Unload of the provided model has been completed on the model manager thread.
        /// </summary>
        void ClearModel(DataReference modelRef);

        /// <summary>
        /// Delete of the provided model has been completed on the model manager thread.
        /// </summary>
        void ModelDeleted(DataReference modelRef);
    }
}
