using System;
using System.Collections.Generic;
using System.Linq;
using Melmedex.Study.Common.ExtensionMethod;
using Melmedex.Study.Core.PartManagement.Contracts;
using Melmedex.Study.Core.PartManagement.Contracts.Enums;
using Melmedex.Study.Core.ReferenceManager.Contracts;
using Melmedex.Study.Core.ReferenceManager.Contracts.Enums;
using Melmedex.Study.Presentation.Utility;
using Melmedex.Utilities;

namespace Melmedex.Study.ModelManagerService.Application.Presentation
{
    /// <summary>
    /// Loads external colors from assembly files.
    /// </summary>
    internal class AssemblyColorLoader
    {
        /// <summary>
        /// Alpha given to every imported CAD color; it matches the default body translucency.
        /// </summary>
        private const float DefaultTranslucencyFloat = 0.75f; // to be consistent with default body color
        private const double GammaAdjust = 2.2;
        private readonly Dictionary<ulong, Color> _refToColorMap;

        /// <summary>
        /// ctor
        /// </summary>
        internal AssemblyColorLoader(IPartManager partManager, IEnumerable<IWrapReference> partReferences)
        {
            // Keys are reference ids; Add throws on a duplicate id, so two attributes naming the
            // same face or body fail the whole load.
            _refToColorMap = new Dictionary<ulong, Color>();

            // Only model data object references are parts; other entity types are skipped.
            foreach (var wrapRef in partReferences.Where(r => r.EntityType == EntityType.ModelDataObject))
            {
                var part = partManager.GetPartById((uint)wrapRef.Id);
                var externalColorAttributes = part.GetAllExternalColorAttributes();
                if (externalColorAttributes.IsEmpty()) continue;

                foreach (var attr in externalColorAttributes)
                {
                    // the CAD supplier colors are in sRGB

                    var sRgbU = attr.Color;
                    // Only the first three bytes are used as red, green and blue; any alpha in the
                    // attribute is ignored.
                    var srgbUList = new List<byte> { sRgbU.Item1, sRgbU.Item2, sRgbU.Item3 };
                    var color = CADByteListToColor(srgbUList); // sRgbU texture

                    foreach (var topoId in attr.TopoIds)
                    {
                        // With face colors off, only faces and bodies are mapped, so vertices and
                        // edges take their color from the body entry.
                        if (FeatureFlags.AllowFaceCadColors)
                        {
                            // map each face to its own color
                            var geomRefId = part.GetReferenceId(topoId);
                            _refToColorMap.Add(geomRefId, color);
                        }
                        else
                        {
                            // map bodies to color, so underlying vertices, edges and faces will be found in color map
                            part.GetReference(topoId, out uint topoRefId, out ReferenceType topoRefType);
                            if ((topoRefType & ReferenceType.Face) > 0
                                || (topoRefType & ReferenceType.Body) > 0)
                                _refToColorMap.Add(topoRefId, color);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Converts a list of 3 bytes to a color. 
        /// </summary>
        /// <remarks>
        /// We use the CAD byte value to get white-ish values with a darker background 
        /// and don't rely on the float values as the background color is then white as well.
        /// CAD byte values should be in sRGB color-space, so they are converted to linear-RGB
        /// then returned as the vector [0.0-1.0]. Gamma is 2.2
        /// </remarks>
        /// <param name="sRgbU">sRgb u8 values</param>
        /// <returns>color with translucent default</returns>
        private Color CADByteListToColor(IEnumerable<byte> sRgbU)
        {

            // Scales each byte to 0..1, e.g. 204 becomes 0.8.
            var r = sRgbU.Select(x => x / 255f).ToArray();
            // Shifts all channels so the brightest sits at 1 before gamma, which keeps light
            // colors from darkening. For bytes 255, 128, 0 the shift is 0.
            var fudgeFactor = 1 - r.Max(); // brings back colors at the upper end
            // Worked case: bytes 204, 204, 204 give 0.8 and shift 0.2, so each channel becomes
            // 1^2.2 - 0.2 = 0.8. A pure gamma would give about 0.61.
            var e = r.Select(x => (float)Math.Pow(x + fudgeFactor, GammaAdjust) - fudgeFactor).ToArray();
            return new Color(e[0], e[1], e[2], DefaultTranslucencyFloat);
        }

        /// <summary>
        /// The live dictionary is returned, so callers see and can change the same map.
        /// </summary>
        public Dictionary<ulong, Color> Colors => _refToColorMap;
    }
}
