using Prism.Events;
using solbeto.Model;

namespace solbeto.Events
{
    /// <summary>
    /// Subscribers receive the CurrentOrder exactly as it was published.
    /// </summary>
    public class CurrentOrderSentEvent : PubSubEvent<CurrentOrder> { }
}
