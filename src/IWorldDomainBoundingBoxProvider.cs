/*
 * Supplies, for a given user object, the world-domain bounding box as a quantity.
 */
using Ans.SceneGraph.Properties;
using Melmedex.Study.Core.Objects;

namespace Melmedex.Study.ModelManagerService.Application.Presentation
{
    internal interface IWorldDomainBoundingBoxProvider
    {
        Quantity<BoundingBox> WorldDomainBoundingBox(UserObject userObject);
    }
}
