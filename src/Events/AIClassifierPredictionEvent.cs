using Prism.Events;
using PelteVo.Models;

namespace solbeto.Events
{
    /// <summary>
    /// One detection result per publish; AIClassifierMultiPredictEvent carries several.
    /// </summary>
    public class AIClassifierPredictionEvent : PubSubEvent<DetectionResult> { }
}
