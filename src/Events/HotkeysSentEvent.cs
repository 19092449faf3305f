using Prism.Events;
using solbeto.Model.Enum;

namespace solbeto.Events
{
    /// <summary>
    /// Each publish hands every subscriber one value of the Hotkeys enum.
    /// </summary>
    public class HotkeysSentEvent : PubSubEvent<Hotkeys> { }
}
