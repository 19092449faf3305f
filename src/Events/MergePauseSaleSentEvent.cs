using Prism.Events;
using solbeto.Model;

namespace solbeto.Events
{
    /// <summary>
    /// Each publish hands every subscriber one PauseSale object.
    /// </summary>
    public class MergePauseSaleSentEvent : PubSubEvent<PauseSale> { }
}
