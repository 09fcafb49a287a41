/*
 * Starts the model presentation bootstrap on load only when the model manager service feature is
 * enabled.
 */
using Melmedex.Study.Core.FeatureNames;
using Melmedex.Study.ModelManagerService.Application.Presentation;

namespace Melmedex.Study.ModelManagerService.Application
{
    /// <summary>
    /// <see cref="ApplicationProvider"/>
    /// </summary>
    internal class ApplicationProvider : Melmedex.Study.Addin.Core.ApplicationProvider
    {
        public override void OnLoad()
        {
            if (!ModelManagerFeatureHelper.IsModelManagerServiceEnabled())
            {
                return;
            }

            // When the feature is disabled, both this and base.OnLoad are skipped.
            Bootstrap.Initialize();
            base.OnLoad();
        }
    }
}
