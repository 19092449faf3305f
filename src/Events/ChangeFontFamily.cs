using Prism.Events;

namespace solbeto.Events
{
    /// <summary>
    /// The payload is a plain string, not a font object.
    /// </summary>
    public class ChangeFontFamily : PubSubEvent<string> { }
}
