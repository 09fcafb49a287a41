/*
 * Translates model-related project events into calls on the registered IModelListener instances.
 * The constructor builds an EventHelper with create, load and delete callbacks plus three named
 * event policies, then subscribes it; Dispose unsubscribes it again. Output-generation and
 * task-failure events are resolved to the TaskOutput models of a container, and each of those
 * models is refreshed. A refresh calls ClearModel on all listeners before any listener receives
 * UpdateModel. A load is handled as a creation followed by a refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melmedex.Core.Commands;
using Melmedex.Core.DataModel;
using Melmedex.Core.DataModel.ProjectSystem;
using Melmedex.Core.Events;
using Melmedex.Study.Core;
using Melmedex.Study.Core.Common.Geometry;
using Melmedex.Study.Core.ExtensionMethods;
using Melmedex.Study.Presentation.Events;
using Melmedex.Study.Presentation.Utility;
using Melmedex.Study.Tasks;

namespace Melmedex.Study.ModelManagerService.Application.Presentation
{
    /// <summary>
    /// Handles model event processing and forwards it to the subscribed <see cref="IModelListener"/> instances.
    /// </summary>
    class ModelEventManager : IDisposable
    {
        private readonly IEventSubscriptionProvider _eventManager;
        private readonly EventHelper<Model> _eventHelper;
        /// <summary>
        /// Because this is a set, a listener subscribed twice is notified only once, and
        /// unsubscribing an unknown listener does nothing.
        /// </summary>
        private readonly HashSet<IModelListener> _listeners = new HashSet<IModelListener>();

        public ModelEventManager(IEventSubscriptionProvider eventManager)
        {
            _eventManager = eventManager;
            _eventHelper = new EventHelper<Model>(OnCreated, OnLoaded, OnDeleted);
            // The filter runs the container query, and the handler runs it again; an event without
            // a DataContainerReference under "Container" makes the filter throw.
            _eventHelper.Add("ContainerOutputsGenerated", new EventPolicy
            {
                Filter = e => GetModelsFromOutputEvent(e).Any(),
                Handler = OnOutputsGenerated
            });
            // There is no filter here; the handler itself ignores events that carry no task
            // reference.
            _eventHelper.Add(GraphicsEventManager.TaskFailedEventName, new EventPolicy
            {
                Handler = OnFailedTask,
            });
            // The handler clears every data reference the event carries, without looking them up
            // as models.
            _eventHelper.Add("ClearModelEventName", new EventPolicy
            {
                Handler = OnClearModel
            });
            _eventManager.Subscribe(_eventHelper, _eventHelper);
        }

        public void Subscribe(IModelListener listener)
        {
            _listeners.Add(listener);
        }

        public void Unsubscribe(IModelListener listener)
        {
            _listeners.Remove(listener);
        }

        void OnOutputsGenerated(IEvent eventInformation)
        {
            foreach (var model in GetModelsFromOutputEvent(eventInformation))
            {
                UpdateModel(model);
            }        
        }

        private void OnFailedTask(IEvent eventInformation)
        {
            // The pattern match rejects "Task" data that is either missing or not a DataReference.
            if (!(eventInformation.GetData("Task") is DataReference taskRef))
                return;
            foreach (var model in GetModelsFromContainer(taskRef.Container))
            {
                UpdateModel(model);
            }
        }

        private void UpdateModel(Model model)
        {
            // Has to clear model first to avoid race conditions
            foreach (var listener in _listeners)
            {
                listener.ClearModel(model.GetDataReference());
            }

            // This second pass starts only after every listener has cleared the model.
            foreach (var listener in _listeners)
            {
                listener.UpdateModel(model);
            }
        }

        bool OnCreated(DataReference modelRef)
        {
            // The model is bound once and the same instance is passed to every listener.
            var model = modelRef.Bind<Model>();
            foreach(var listener in _listeners)
            {
                listener.ModelCreated(model);
            }
            return true;
        }

        bool OnLoaded(DataReference modelRef)
        {
            // The creation notification goes out first; UpdateModel then binds the reference
            // again.
            OnCreated(modelRef);
            UpdateModel(modelRef.Bind<Model>());
            return true;
        }


        private void OnClearModel(IEvent eventInfo)
        {
            foreach (var modelRef in eventInfo.GetAllDataReferences())
            {
                foreach (var listener in _listeners)
                {
                    listener.ClearModel(modelRef);
                }
            }
        }

        void OnDeleted(DataReference modelRef)
        {
            // Unlike UpdateModel, each listener gets both ClearModel and ModelDeleted before the
            // next listener is called.
            foreach (var listener in _listeners)
            {
                listener.ClearModel(modelRef);
                listener.ModelDeleted(modelRef);
            }
        }

        public void Dispose()
        {
            // The listener set is kept as it is; only the event subscription is removed.
            _eventManager.Unsubscribe(_eventHelper);
        }

        public static IEnumerable<Model> GetModelsFromOutputEvent(IEvent eventInformation)
        {
            // Missing "Container" data, or data of another type, raises NullReferenceException
            // rather than returning an empty sequence.
            if (!(eventInformation.GetData("Container") is DataContainerReference containerRef))
            {
                throw new NullReferenceException();
            }
            return GetModelsFromContainer(containerRef);
        }

        public static IEnumerable<Model> GetModelsFromContainer(DataContainerReference containerReference)
        {
            var project = CurrentContext.AsQueryContext.Project;
            // The query is run into a list inside the lock, so the lookup and binding are done
            // before the lock is released.
            using (CurrentContext.AsCommandContext.ContainerReadLockRecursive(containerReference))
            {
                // Each TaskOutput in the container that can be bound contributes every one of its
                // output objects that is a Model.
                return
                    (from taskOutput in project.GetDataReferencesByType(containerReference, typeof(TaskOutput).Name).BindWherePossible<TaskOutput>()
                    from outputObject in taskOutput.AllOutputObjects.OfType<Model>()
                    select outputObject).ToList();
            }
        }
    }
}
