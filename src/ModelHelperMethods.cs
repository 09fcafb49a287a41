/*
 * Classifies a model as plain geometry when its configuration carries no meshing data container.
 */
using Ans.Vis.Core.Attributes;
using Ans.Vis.Core.Synchronize;
using Melmedex.Core.DataModel;
using Melmedex.Core.DataModel.DataObjects;
using Melmedex.Study.Common;
using Melmedex.Study.Common.Interfaces;
using Melmedex.Study.Core;
using Melmedex.Study.Core.Common.Geometry;
using Melmedex.Study.Core.ReferenceManager.Contracts;
using Melmedex.Study.Core.ReferenceManager.Contracts.Enums;
using Melmedex.Study.Core.Utility;
using System;

namespace Melmedex.Study.ModelManagerService.Application.Presentation {
    internal class ModelHelperMethods {

        internal static bool IsGeometry(Melmedex.Study.Core.Common.Geometry.Model model) {
            // A zero pointer means no meshing data is attached, so the model counts as geometry;
            // any non-zero handle does not.
            return model.GetConfiguration().MeshingDataContainer == IntPtr.Zero;
        }
    }
}
