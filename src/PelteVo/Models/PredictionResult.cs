/*
 * Plain data holders for classifier output: a per-file result with its chosen label (defaulting to
 * "NO MATCH" until one is set), confidence, timing, status, ranked top predictions and outlier
 * flag, plus the class/probability pairs for that ranking and a per-detection score with optional
 * mean distance.
 */
using System.Collections.Generic;

namespace PelteVo.Models
{
    public class PredictionResult
    {
        public string File { get; set; }
        public string Prediction { get; set; } = "NO MATCH";
        public float Confidence { get; set; }
        public double InferenceTimeMs { get; set; }
        public List<TopPrediction> TopPredictions { get; set; } = new List<TopPrediction>();
        public string Status { get; set; } = "success";

        public double MeanDistance { get; set; }

        public bool OutlierDetected { get; set; }

        /// <summary>Error message on prediction failure.</summary>
        public string? ErrorMessage { get; set; }
    }

    public class TopPrediction
    {
        public string ClassName { get; set; } = "";
        public float Probability { get; set; }
    }

    public class DetectionResult
    {
        public string ClassName { get; set; } = "";
        public float Score { get; set; }
        public float? MeanDistance { get; set; }
    }
}
