/*
 * Prism pub-sub event with no payload, published when banner settings change.
 */
using Prism.Events;

namespace solbeto.Events
{
    public class BannerSettingsChangedEvent : PubSubEvent { }
}
