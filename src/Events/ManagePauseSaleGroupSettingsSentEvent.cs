using Prism.Events;

namespace solbeto.Events
{
    /// <summary>
    /// Carries no payload: subscribers only learn that it was published.
    /// </summary>
    public class ManagePauseSaleGroupSettingsSentEvent : PubSubEvent { }
}
