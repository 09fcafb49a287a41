/*
 * Turns the face ids that the topology reader reports as excluded into one warning message,
 * published through the calling thread's query context. Each id is resolved to a face reference in
 * the configuration returned by GetConfiguration(null) and wrapped in a selection record. The
 * records are gathered into a location set, which is turned into journal strings joined into a
 * single sentence. Publishing blocks until the event is delivered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ans.Vis.Core.Topology;
using Melmedex.Core.Commands;
using Melmedex.Core.DataModel;
using Melmedex.Core.Events;
using Melmedex.Core.Locale;
using Melmedex.Core.Messaging;
using Melmedex.Study.Core.Common;
using Melmedex.Study.Core.Common.Geometry;
using Melmedex.Study.Core.Common.Referencing;
using Melmedex.Study.Core.ExtensionMethods;
using Melmedex.Study.Core.ReferenceManager.Contracts;
using Melmedex.Study.Core.ReferenceManager.Contracts.Enums;

namespace Melmedex.Study.ModelManagerService.Application.Presentation
{
    /// <summary>
    /// Callback to handle events from reading the model topology.
    /// </summary>
    internal class TopologyCallback : ITopologyCallback
    {
        /// <summary>
        /// Only the reference is kept; the model is bound from it again each time ids are resolved.
        /// </summary>
        private readonly DataReference _modelRef;

        /// <summary>
        /// Create a new instance of <see cref="TopologyCallback"/> class.
        /// </summary>
        /// <param name="modelRef">Reference to the model being processed for events.</param>
        public TopologyCallback(DataReference modelRef)
        {
            _modelRef = modelRef;
        }

        private LocationSet GetLocationSetFromIds(IEnumerable<ulong> excludedIds)
        {
            var model = _modelRef.Bind<Model>();
            var refManager = model.GetReferenceManager();
            var records = new List<SelectionRecord>();

            var configuration = model.GetConfiguration(null);
            // An empty id sequence gives an empty location set. Any id without a face reference
            // throws, so no warning is published for that call.
            foreach (var id in excludedIds)
            {
                var reference = refManager.GetReference(EntityType.Faces, id, configuration);
                if (reference == null)
                {
                    throw new NullReferenceException($"RefId {id} had no associated reference");
                }
                var record = new SelectionRecord
                {
                    SelectedObject = reference
                };
                records.Add(record);
            }
            // The location set keeps the reference manager and configuration that were used to
            // resolve the ids.
            return new LocationSet(records, refManager, model.GetConfiguration(null));
        }


        void ITopologyCallback.IdsExcluded(IEnumerable<ulong> excludedIds)
        {
            var eqJournalElements = GetLocationSetFromIds(excludedIds).GetEquivalentJournalStrings(false);
            // For example, journal strings A and B become "A, B.", and an empty list becomes just
            // ".".
            var journalStr = string.Join(", ", eqJournalElements) + ".";
            var outString = Message.Format("The following geometry elements cannot be displayed because of missing facet information: {0}", journalStr);
            Publish(new StandardMessageEvent(MessageType.Warning,
                                             Message.Format("Warning"),
                                             Message.Format("Geometry"),
                                             outString));
        }

        /// <summary>
        /// Publish Event Information.
        /// </summary>
        /// <param name="eventInformation">Event.</param>
        private static void Publish(IEvent eventInformation)
        {
            // Both checks throw before anything is published, so calling this off a query-context
            // thread fails instead of silently dropping the warning.
            if (!CurrentContext.IsAvailable)
            {
                throw new InvalidOperationException("Unable to find a valid thread local context to publish and event with");
            }

            if (!CurrentContext.IsQueryContext)
            {
                throw new InvalidOperationException("Thread local context is not a QueryContext.");
            }

            // This will block the thread it is called on until the event is published
            CurrentContext.AsQueryContext.EventManager.PublishAndWait(eventInformation);
        }
    }
}
