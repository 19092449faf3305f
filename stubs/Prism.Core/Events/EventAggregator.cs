// Stand-in for Prism (Prism.Core): Prism.Events.IEventAggregator / EventAggregator, one shared
// instance of each event type, handed out by GetEvent<T>().
using System;
using System.Collections.Generic;
using System.Threading;

namespace Prism.Events
{
    public interface IEventAggregator
    {
        TEventType GetEvent<TEventType>() where TEventType : EventBase, new();
    }

    public class EventAggregator : IEventAggregator
    {
        private readonly Dictionary<Type, EventBase> _events = new Dictionary<Type, EventBase>();
        // The synchronization context of the thread that creates the aggregator: on the WPF UI thread that
        // is the dispatcher's, and ThreadOption.UIThread subscribers are posted to it.
        private readonly SynchronizationContext _uiContext = SynchronizationContext.Current;

        public TEventType GetEvent<TEventType>() where TEventType : EventBase, new()
        {
            lock (_events)
            {
                if (!_events.TryGetValue(typeof(TEventType), out var existing))
                {
                    existing = new TEventType();
                    existing.UIContext = _uiContext;
                    _events[typeof(TEventType)] = existing;
                }
                return (TEventType)existing;
            }
        }
    }
}
