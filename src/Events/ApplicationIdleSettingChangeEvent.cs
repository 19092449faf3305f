using Prism.Events;

namespace solbeto.Events
{
    /// <summary>
    /// No payload, so a subscriber reads the current setting itself.
    /// </summary>
    public class ApplicationIdleSettingChangeEvent : PubSubEvent { }
}
