using Prism.Events;
using PelteVo.Models;
using System.Collections.Generic;

namespace solbeto.Events
{
    /// <summary>
    /// Several detection results in one publish, unlike AIClassifierPredictionEvent.
    /// </summary>
    public class AIClassifierMultiPredictEvent : PubSubEvent<List<DetectionResult>> { }
}
