using Prism.Events;
using solbeto.Model;

namespace solbeto.Events
{
    /// <summary>
    /// Same payload type as ShopSentEvent, but subscribers are kept apart.
    /// </summary>
    public class ShopTabsSentEvent : PubSubEvent<StringData> { }
}
