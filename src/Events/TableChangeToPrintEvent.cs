/*
 * Prism pub-sub event that delivers a TicketMessage payload to its subscribers.
 */
using Prism.Events;
using solbeto.Model;

namespace solbeto.Events
{
    public class TableChangeToPrintEvent : PubSubEvent<TicketMessage>
    {
    }
}
