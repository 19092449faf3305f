/*
 * Prism pub-sub event whose subscribers each receive a TicketMessage payload.
 */
using Prism.Events;
using solbeto.Model;

namespace solbeto.Events
{
    public class ChannelMessageTicketEvent : PubSubEvent<TicketMessage>
    {

    }
}
