/*
 * Helpers that bring up a test host and feed it models. Start loads the add-in and then raises the
 * presentation layer, in that order. Open and Import build a model from text, one part per line.
 * Import also publishes object-created and then signals outputs generated, so the model it returns
 * has been through both steps. The two lookups read the synchronizer registry of the host's API by
 * name.
 */
using System.Collections.Generic;
using System.Linq;
using Ans.Vis.Core.Synchronize;
using Example;
using Melmedex.Study.Core.Common.Geometry;
using Melmedex.Study.Presentation.Events;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The host's part of a run, through the example's host: the add-in loaded, the presentation
    /// layer raised, models opened and their events published.
    /// </summary>
    internal static class HostRun
    {
        /// <summary>
        /// Default model text for Open and Import: a two-part bracket in millimetres, with a colour
        /// on the base.
        /// </summary>
        public const string Bracket = "model bracket mm\n"
            + "part base 0 0 0 100 60 10 color 204 204 204\n"
            + "part upright 0 0 10 10 60 80 nofacets 3";

        public static Host Start()
        {
            var host = new Host();
            host.LoadAddin();
            host.RaisePresentationLayer();
            return host;
        }

        public static Model Open(this Host host, string text = Bracket) => host.Open(text.Split('\n'));

        public static Model Import(this Host host, string text = Bracket)
        {
            var model = host.Open(text);
            host.Publish(GraphicsEventManager.ObjectCreatedEventName, model);
            host.OutputsGenerated();
            return model;
        }

        /// <summary>
        /// Returns null when no synchronizer has this name, so tests can assert that one was
        /// removed.
        /// </summary>
        public static object Synchronizer(this Host host, string name) =>
            host.Api.Synchronizers.Synchronizers.GetValueOrDefault(new SynchronizerKey(name));

        /// <summary>
        /// Sorted so that tests can compare against a fixed array whatever the registration order
        /// was.
        /// </summary>
        public static string[] SynchronizerNames(this Host host) =>
            host.Api.Synchronizers.Synchronizers.Keys.Select(key => key.Name).OrderBy(name => name).ToArray();
    }
}
