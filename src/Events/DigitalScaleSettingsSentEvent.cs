using Prism.Events;

namespace solbeto.Events
{
    /// <summary>
    /// No payload, so a subscriber reads the current scale settings itself.
    /// </summary>
    public class DigitalScaleSettingsSentEvent : PubSubEvent { }
}
