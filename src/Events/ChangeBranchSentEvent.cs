using Prism.Events;
using solbeto.Model;

namespace solbeto.Events
{
    /// <summary>
    /// Subscribers receive the ChangeBranchData exactly as it was published.
    /// </summary>
    public class ChangeBranchSentEvent : PubSubEvent<ChangeBranchData> { }
}
