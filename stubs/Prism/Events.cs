// Stand-in for Prism (namespace Prism.Events): the event aggregator and its publish/subscribe events.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Prism.Events
{
    public interface IEventAggregator
    {
        TEventType GetEvent<TEventType>() where TEventType : EventBase, new();
    }

    /// <summary>
    /// Hands out one instance per event type.
    /// </summary>
    public class EventAggregator : IEventAggregator
    {
        private readonly Dictionary<Type, EventBase> _events = new Dictionary<Type, EventBase>();

        public TEventType GetEvent<TEventType>() where TEventType : EventBase, new()
        {
            lock (_events)
            {
                if (!_events.TryGetValue(typeof(TEventType), out var existing))
                {
                    existing = new TEventType();
                    _events[typeof(TEventType)] = existing;
                }
                return (TEventType)existing;
            }
        }
    }

    /// <summary>
    /// Keeps the subscribers; Publish calls them on the publishing thread, in subscription order.
    /// </summary>
    public abstract class EventBase
    {
        private readonly List<Delegate> _subscribers = new List<Delegate>();

        protected void Add(Delegate subscriber)
        {
            lock (_subscribers)
            {
                _subscribers.Add(subscriber);
            }
        }

        protected void Remove(Delegate subscriber)
        {
            lock (_subscribers)
            {
                _subscribers.Remove(subscriber);
            }
        }

        protected IEnumerable<TDelegate> Subscribers<TDelegate>()
        {
            lock (_subscribers)
            {
                return _subscribers.OfType<TDelegate>().ToList();
            }
        }
    }

    public class PubSubEvent : EventBase
    {
        /// <summary>
        /// Subscribers are held by strong references and Subscribe returns nothing, unlike Prism,
        /// which by default keeps weak references and returns a SubscriptionToken.
        /// </summary>
        public void Subscribe(Action action) => Add(action);

        public void Unsubscribe(Action action) => Remove(action);

        public void Publish()
        {
            foreach (var subscriber in Subscribers<Action>())
            {
                subscriber();
            }
        }
    }

    public class PubSubEvent<TPayload> : EventBase
    {
        public void Subscribe(Action<TPayload> action) => Add(action);

        public void Publish(TPayload payload)
        {
            foreach (var subscriber in Subscribers<Action<TPayload>>())
            {
                subscriber(payload);
            }
        }
    }
}
