using Ans.Vis.Core.Representation;
using Melmedex.Core.DataModel;

namespace Melmedex.Study.ModelManagerService.Application.Presentation {

    internal class ModelRepresentationKeyGenerator {

        /// <summary>
        /// Returns the RepresentationKey used for the Model's body mesh
        /// </summary>
        ///
        /// <param name="modelDataRef">the DataReference to the Model </param>
        internal static RepresentationKey GenerateRepresentationKey(DataReference modelDataRef) {
            // The body mesh key is the bare model name; the other keys in this class add a prefix
            // so they cannot collide with it.
            return new RepresentationKey(modelDataRef.Name
            );
        }

        /// <summary>
        /// Returns the RepresentationKey used for the virtual model representation of the vertices
        /// </summary>
        ///
        /// <param name="modelDataRef">DataReference to the model being represented.</param>
        public static RepresentationKey GenerateVirtualTopologyRepresentationKey(DataReference modelDataRef) {
            return new RepresentationKey("virtual topology of " + modelDataRef.Name);
        }

        /// <summary>
        /// Returns the RepresentationKey used for the analytic model representation
        /// </summary>
        ///
        /// <param name="modelDataRef">the DataReference to the Model </param>
        public static RepresentationKey GenerateAnalyticRepresentationKey(DataReference modelDataRef) {
            return new RepresentationKey("analytic topology of " + modelDataRef.Name);
        }

    }
}
