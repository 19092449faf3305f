/*
 * Holds plain data classes passed between the training, browsing and sync code and serialized with
 * System.Text.Json. TrainingData keeps embeddings, labels and per-sample metadata in three
 * parallel lists, where index i in each list describes the same sample. Count, UniqueClassCount
 * and ClassCounts are recomputed from Labels on every access rather than stored. SampleMetadata
 * records how a sample was produced and carries its raw image only in memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace PelteVo.Models
{
    /// <summary>
    /// Stride is the byte length of one row in Bgra, so pixel (x, y) starts at y*Stride + x*4.
    /// </summary>
    public class PreviewFrameData
    {
        public byte[] Bgra { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int Stride { get; set; }
    }

    public class TrainResult
    {
        public string Status { get; set; } = "ok";
        public string Message { get; set; } = "";
        public int AddedSamples { get; set; }
        public int TotalSamples { get; set; }
        /// <summary>
        /// ClassCounts and FailedFiles have no initializer and stay null unless set.
        /// </summary>
        public Dictionary<string, int> ClassCounts { get; set; }
        public string ClassName { get; set; } = "";
        public List<string> FailedFiles { get; set; }
        public string SavedImagePath { get; set; }
        public byte[] SavedImageBytes { get; set; }
    }

    public class PreparedTrainingSample
    {
        public byte[] OriginalBytes { get; set; }
        public byte[] TrainingBytes { get; set; }
        public int CameraId { get; set; }
    }

    public class BrowseResult
    {
        public int TotalSamples { get; set; }
        public int TotalClasses { get; set; }
        public Dictionary<string, int> Classes { get; set; } = new Dictionary<string, int>();
        public Dictionary<string, ClassStats> ClassStatistics { get; set; } = new Dictionary<string, ClassStats>();
        /// <summary>
        /// Unlike the dictionaries and CurrentThresholds, DistanceStatistics has no default and is
        /// null until assigned.
        /// </summary>
        public DistanceStats DistanceStatistics { get; set; }
        public ThresholdConfig CurrentThresholds { get; set; } = new ThresholdConfig();
        public bool ClassifierReady { get; set; }
        public int PcaComponents { get; set; }
        public int KNeighbors { get; set; }
    }

    public class ClassStats
    {
        public int Count { get; set; }
        public double Variance { get; set; }
        public double AugmentedRatio { get; set; }
    }

    public class DistanceStats
    {
        public double Min { get; set; }
        public double Max { get; set; }
        public double Mean { get; set; }
        public double Median { get; set; }
        public double Percentile75 { get; set; }
        public double Percentile90 { get; set; }
        public double Percentile95 { get; set; }
        public double RecommendedThreshold { get; set; }
    }

    public class ThresholdConfig
    {
        public double DistanceThreshold { get; set; }
        public double ConfidenceThreshold { get; set; }
    }

    public class SystemInfo
    {
        public string Backend { get; set; } = "MobileNetV3-Small";
        /// <summary>
        /// Default text only, set at construction and not derived from the loaded model.
        /// </summary>
        public string Pipeline { get; set; } = "576d -> PCA (128d) -> k-NN";
        public double MemoryUsageMb { get; set; }
        public int TrainingSamples { get; set; }
        public int UniqueClasses { get; set; }
        public int EmbeddingsCached { get; set; }
        public bool ModelSaved { get; set; }
        public string SharedModelPath { get; set; }
    }

    public class SyncStatus
    {
        public bool InSync { get; set; }
        public int MemorySamples { get; set; }
        public int MemoryClasses { get; set; }
        public int DiskSamples { get; set; }
        public int DiskClasses { get; set; }
        public string SavedBy { get; set; }
        public string Timestamp { get; set; }
    }

    public class TrainingData
    {
        /// <summary>
        /// Parallel to Labels and Metadata. Adding or removing a sample must touch all three lists
        /// at the same index, or Count and the per-index lookups fall out of step.
        /// </summary>
        public List<float[]> Embeddings { get; set; } = new List<float[]>();
        public List<string> Labels { get; set; } = new List<string>();
        public List<SampleMetadata> Metadata { get; set; } = new List<SampleMetadata>();

        public int Count => Labels.Count;
        public int UniqueClassCount => Labels.Distinct().Count();

        /// <summary>
        /// Groups labels on each read, so repeated labels collapse to one key. For example, labels
        /// [a, b, a] give {a: 2, b: 1}.
        /// </summary>
        public Dictionary<string, int> ClassCounts =>
            Labels.GroupBy(l => l).ToDictionary(g => g.Key, g => g.Count());

        public void Clear()
        {
            // Empties all three lists together so the parallel-index rule still holds afterwards.
            Embeddings.Clear();
            Labels.Clear();
            Metadata.Clear();
        }
    }

    public class SampleMetadata
    {
        /// <summary>
        /// Set at construction to local time in the round-trip "o" format, including the UTC
        /// offset, unless a deserializer or caller overwrites it.
        /// </summary>
        public string Timestamp { get; set; } = DateTime.Now.ToString("o");
        public bool Augmented { get; set; }
        public string Augmentation { get; set; } = "original";
        public string AugTechnique { get; set; }
        /// <summary>
        /// Nullable so that original samples can have no parent, while augmented entries may point
        /// to their source sample's index.
        /// </summary>
        public int? ParentIndex { get; set; }
        public string Filename { get; set; }
        public string Source { get; set; }
        public string TriggeredBy { get; set; }
        public bool PosIntegration { get; set; }
        public bool Reprocessed { get; set; }
        public string ReprocessedTimestamp { get; set; }
        public string OriginalTimestamp { get; set; }
        /// <summary>
        /// Excluded from JSON, so the image bytes are lost when metadata is saved and reloaded.
        /// </summary>
        [JsonIgnore]
        public byte[] OriginalImage { get; set; }
    }
}
