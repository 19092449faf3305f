// Stand-in for Prism (Prism.Core): Prism.Events.IEventAggregator / EventAggregator, one shared
// instance of each event type, handed out by GetEvent<T>().
using System;
using System.Collections.Generic;
using System.Windows.Threading;

namespace Prism.Events
{
    public interface IEventAggregator
    {
        TEventType GetEvent<TEventType>() where TEventType : EventBase, new();
    }

    public class EventAggregator : IEventAggregator
    {
        private readonly Dictionary<Type, EventBase> _events = new Dictionary<Type, EventBase>();
        // The dispatcher of the thread that creates the aggregator (the UI thread): ThreadOption.UIThread runs there.
        private readonly Dispatcher _uiDispatcher = Dispatcher.CurrentDispatcher;

        public TEventType GetEvent<TEventType>() where TEventType : EventBase, new()
        {
            lock (_events)
            {
                if (!_events.TryGetValue(typeof(TEventType), out var existing))
                {
                    existing = new TEventType();
                    existing.UIDispatcher = _uiDispatcher;
                    _events[typeof(TEventType)] = existing;
                }
                return (TEventType)existing;
            }
        }
    }
}
