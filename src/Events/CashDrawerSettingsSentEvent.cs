/*
 * Prism pub-sub event with no payload, published for cash-drawer settings.
 */
using Prism.Events;

namespace solbeto.Events
{
    public class CashDrawerSettingsSentEvent : PubSubEvent { }
}
