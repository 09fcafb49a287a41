// Stand-in of the host application: its events, event hub, messages, add-in base class and
// feature setting. Not the real host; it dispatches events for real and keeps nothing else.
using System;
using System.Collections.Generic;
using System.Linq;
using Melmedex.Core.DataModel;
using Melmedex.Core.Events;

namespace Melmedex.Core.Events
{
    public interface IEvent
    {
        string Name { get; }

        object GetData(string key);

        IEnumerable<DataReference> GetAllDataReferences();
    }

    public interface IEventFilter
    {
        bool IsMatch(IEvent eventInformation);
    }

    public interface IEventObserver
    {
        void Receive(IEvent eventInformation);
    }

    public interface IEventSubscriptionProvider
    {
        void Subscribe(IEventFilter filter, IEventObserver observer);

        void Unsubscribe(IEventObserver observer);
    }

    /// <summary>
    /// An event with a name and named data.
    /// </summary>
    public class Event : IEvent
    {
        private readonly Dictionary<string, object> _data;

        public Event(string name, params (string Key, object Value)[] data)
        {
            Name = name;
            _data = data.ToDictionary(item => item.Key, item => item.Value);
        }

        public string Name { get; }

        public object GetData(string key) => _data.TryGetValue(key, out var value) ? value : null;

        public IEnumerable<DataReference> GetAllDataReferences() => _data.Values.OfType<DataReference>();
    }

    /// <summary>
    /// Hands each event to every observer whose filter matches it, in the order they subscribed.
    /// </summary>
    public class EventManager : IEventSubscriptionProvider
    {
        private readonly List<(IEventFilter Filter, IEventObserver Observer)> _subscriptions =
            new List<(IEventFilter Filter, IEventObserver Observer)>();

        public void Subscribe(IEventFilter filter, IEventObserver observer) => _subscriptions.Add((filter, observer));

        public void Unsubscribe(IEventObserver observer) => _subscriptions.RemoveAll(s => s.Observer == observer);

        public void PublishAndWait(IEvent eventInformation)
        {
            // Over a copy, so an observer may unsubscribe while it is being called.
            foreach (var subscription in _subscriptions.ToList())
            {
                if (_subscriptions.Contains(subscription) && subscription.Filter.IsMatch(eventInformation))
                {
                    subscription.Observer.Receive(eventInformation);
                }
            }
        }
    }
}

namespace Melmedex.Core.Messaging
{
    public enum MessageType
    {
        Warning
    }

    /// <summary>
    /// A message for the user; its type, title, category and text are the event's data.
    /// </summary>
    public class StandardMessageEvent : Event
    {
        public StandardMessageEvent(MessageType type, string title, string category, string text)
            : base(nameof(StandardMessageEvent), ("MessageType", type), ("Title", title), ("Category", category), ("Text", text))
        {
        }
    }
}

namespace Melmedex.Core.Locale
{
    /// <summary>
    /// The stand-in has one language, so a message is its format filled in.
    /// </summary>
    public static class Message
    {
        public static string Format(string format, params object[] args) => string.Format(format, args);
    }
}

namespace Melmedex.Study.Presentation.Events
{
    /// <summary>
    /// The presentation layer's event hub. A data object's created, loaded and deleted events
    /// carry its reference as "DataReference".
    /// </summary>
    public class GraphicsEventManager : EventManager
    {
        public const string TaskFailedEventName = "TaskFailed";
        public const string ObjectCreatedEventName = "DataObjectCreated";
        public const string ObjectLoadedEventName = "DataObjectLoaded";
        public const string ObjectDeletedEventName = "DataObjectDeleted";

        /// <summary>
        /// The host sets a new hub for each session it runs.
        /// </summary>
        public static GraphicsEventManager Instance { get; set; } = new GraphicsEventManager();
    }

    public interface IPresentationInitializationContext
    {
        Ans.Vis.Core.Api.IApi Api { get; }

        Melmedex.Study.Presentation.Scene.ISceneState SceneState { get; }
    }
}

namespace Melmedex.Study.Presentation.Utility
{
    using Melmedex.Study.Presentation.Events;

    public class EventPolicy
    {
        public Func<IEvent, bool> Filter { get; set; }

        public Action<IEvent> Handler { get; set; }
    }

    /// <summary>
    /// Filter and observer at once: matches the added events that their policy's filter (when
    /// set) accepts, and the created, loaded and deleted events of a data object of type T.
    /// </summary>
    public class EventHelper<T> : IEventFilter, IEventObserver
    {
        private readonly Func<DataReference, bool> _created;
        private readonly Func<DataReference, bool> _loaded;
        private readonly Action<DataReference> _deleted;
        private readonly Dictionary<string, EventPolicy> _policies = new Dictionary<string, EventPolicy>();

        public EventHelper(Func<DataReference, bool> created, Func<DataReference, bool> loaded, Action<DataReference> deleted)
        {
            _created = created;
            _loaded = loaded;
            _deleted = deleted;
        }

        public void Add(string eventName, EventPolicy policy) => _policies[eventName] = policy;

        public bool IsMatch(IEvent eventInformation)
        {
            if (_policies.TryGetValue(eventInformation.Name, out var policy))
            {
                return policy.Filter == null || policy.Filter(eventInformation);
            }

            var isObjectEvent = eventInformation.Name == GraphicsEventManager.ObjectCreatedEventName
                || eventInformation.Name == GraphicsEventManager.ObjectLoadedEventName
                || eventInformation.Name == GraphicsEventManager.ObjectDeletedEventName;
            return isObjectEvent && eventInformation.GetData("DataReference") is DataReference reference && reference.Target is T;
        }

        public void Receive(IEvent eventInformation)
        {
            if (_policies.TryGetValue(eventInformation.Name, out var policy))
            {
                policy.Handler(eventInformation);
                return;
            }

            var reference = (DataReference)eventInformation.GetData("DataReference");
            if (eventInformation.Name == GraphicsEventManager.ObjectCreatedEventName)
                _created(reference);
            else if (eventInformation.Name == GraphicsEventManager.ObjectLoadedEventName)
                _loaded(reference);
            else
                _deleted(reference);
        }
    }
}

namespace Melmedex.Study.Addin.Core
{
    /// <summary>
    /// The host finds the add-in's subclass, creates it and calls OnLoad once.
    /// </summary>
    public abstract class ApplicationProvider
    {
        public virtual void OnLoad()
        {
        }
    }
}

namespace Melmedex.Study.Core.FeatureNames
{
    public static class ModelManagerFeatureHelper
    {
        /// <summary>
        /// The user's setting MODEL_MANAGER_SERVICE: on unless it is "off".
        /// </summary>
        public static bool IsModelManagerServiceEnabled() =>
            Environment.GetEnvironmentVariable("MODEL_MANAGER_SERVICE") != "off";
    }
}
