/*
 * Writes and reads one binary model file holding the kNN classifier's scaler, PCA and training
 * state, then the raw training samples with JSON metadata, then a JSON copy of the classifier
 * settings, in that fixed order, so LoadModel must read fields in exactly the sequence SaveModel
 * writes them. Each file opens with a magic number and a format version; files older than version
 * 2 carry extra per-sample image bytes that are pulled into the metadata, and such loads raise
 * LastLoadNeedsMigration. A second class stores the settings alone as indented JSON; on save it
 * copies them field by field into the running engine's config and sets the diagnostics switch.
 */
using System;
using System.IO;

namespace PelteVo.Services
{
    /// <summary>
    /// Handles saving and loading of the ImageClassifier model state.
    /// </summary>
    public static class ModelPersistence
    {
        /// <summary>
        /// Written right after the magic number; LoadModel rejects any higher version and treats
        /// any version below 2 as the older sample layout.
        /// </summary>
        private const int FORMAT_VERSION = 2;
        /// <summary>
        /// Written first as a 4-byte uint; LoadModel throws on a mismatch, which its catch turns
        /// into a false return.
        /// </summary>
        private const uint MAGIC = 0x504F5341; // "POSA"

        /// <summary>
        /// True after a v1 model file is loaded.
        /// </summary>
        public static bool LastLoadNeedsMigration { get; private set; }

        /// <summary>
        /// Exceptions are not caught here and reach the caller. Any change to the field order or a
        /// field's type must be mirrored in LoadModel and needs a FORMAT_VERSION bump so older
        /// files can still be told apart.
        /// </summary>
        public static void SaveModel(
            string path,
            PelteVo.Core.KnnClassifier classifier,
            PelteVo.Models.TrainingData trainingData,
            solbeto.Model.ImageClassifierSetting config,
            string savedBy = "CSharp")
        {
            // FileMode.Create truncates an existing file at path, so the previous model is gone as
            // soon as the stream opens.
            using var fs = new FileStream(path, FileMode.Create, FileAccess.Write);
            using var bw = new BinaryWriter(fs);

            bw.Write(MAGIC);
            bw.Write(FORMAT_VERSION);

            // Round-trip "o" format of local time; LoadModel reads it back only for its log line.
            var timestamp = System.DateTime.Now.ToString("o");
            bw.Write(timestamp);
            bw.Write(savedBy);

            // 1. kNN model state
            WriteDoubleArray(bw, classifier.ScalerMean);
            WriteDoubleArray(bw, classifier.ScalerStd);

            // Stored as row and column counts followed by the values row by row; for a 3×4 matrix
            // that is two Int32s plus 12 doubles, 8 + 96 = 104 bytes.
            double[,] comp = classifier.PcaComponents;
            int rows = comp.GetLength(0), cols = comp.GetLength(1);
            bw.Write(rows);
            bw.Write(cols);
            for (int i = 0; i < rows; i++)
                for (int j = 0; j < cols; j++)
                    bw.Write(comp[i, j]);

            WriteDoubleArray(bw, classifier.PcaMean);
            WriteDoubleArray(bw, classifier.ExplainedVarianceRatio);

            bw.Write(classifier.NNeighbors);

            double[][] trainPts = classifier.TrainingPoints;
            bw.Write(trainPts.Length);
            // Only the first row's length is stored as the common width, so every row must have
            // that length. An empty TrainingPoints array throws IndexOutOfRangeException here,
            // before anything after it is written.
            bw.Write(trainPts[0].Length);
            for (int i = 0; i < trainPts.Length; i++)
                for (int j = 0; j < trainPts[i].Length; j++)
                    bw.Write(trainPts[i][j]);

            // Labels and class names are each a count followed by BinaryWriter's length-prefixed
            // strings.
            string[] trainLabels = classifier.TrainingLabels;
            bw.Write(trainLabels.Length);
            foreach (var s in trainLabels) bw.Write(s);

            string[] classes = classifier.Classes;
            bw.Write(classes.Length);
            foreach (var s in classes) bw.Write(s);

            // 2. Training data
            bw.Write(trainingData.Count);
            // Embeddings, Labels and Metadata are read in parallel by index up to
            // trainingData.Count. Each sample becomes a float array, its label, and its metadata
            // as a System.Text.Json string.
            for (int i = 0; i < trainingData.Count; i++)
            {
                WriteFloatArray(bw, trainingData.Embeddings[i]);
                bw.Write(trainingData.Labels[i]);

                var meta = System.Text.Json.JsonSerializer.Serialize(trainingData.Metadata[i]);
                bw.Write(meta);
            }

            // 3. Config (as JSON)
            var configJson = System.Text.Json.JsonSerializer.Serialize(config);
            // The whole settings object is a single JSON string and is the last field in the file.
            bw.Write(configJson);

            Console.WriteLine($"Model saved to: {path}");
        }

        /// <summary>
        /// Fills the passed-in classifier, trainingData and config in place rather than replacing
        /// them. Returns false when the file is missing or when any read, parse or Restore call
        /// throws.
        /// </summary>
        public static bool LoadModel(
            string path,
            PelteVo.Core.KnnClassifier classifier,
            PelteVo.Models.TrainingData trainingData,
            solbeto.Model.ImageClassifierSetting config)
        {
            // Reset first so a missing or failed load never leaves the flag from an earlier call.
            LastLoadNeedsMigration = false;

            // A missing file returns false without logging; read errors are logged by the catch
            // below.
            if (!File.Exists(path)) return false;

            try
            {
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read);
                using var br = new BinaryReader(fs);

                uint magic = br.ReadUInt32();
                if (magic != MAGIC) throw new InvalidDataException("Invalid model file format");

                int version = br.ReadInt32();
                // Version 3 or higher throws; versions 2 and below are accepted, and anything
                // below 2 takes the older sample layout further down.
                if (version > FORMAT_VERSION)
                    throw new InvalidDataException($"Model file version {version} is newer than supported version {FORMAT_VERSION}");

                string savedAt = br.ReadString();
                string savedBy = br.ReadString();

                // 1. kNN model state
                double[] mean = ReadDoubleArray(br);
                double[] std = ReadDoubleArray(br);

                // Counts come from the file, so a corrupted or truncated file makes these
                // allocations or reads throw, for example EndOfStreamException, and the catch
                // reports a failed load.
                int rows = br.ReadInt32(), cols = br.ReadInt32();
                double[,] comp = new double[rows, cols];
                for (int i = 0; i < rows; i++)
                    for (int j = 0; j < cols; j++)
                        comp[i, j] = br.ReadDouble();

                double[] pcaMean = ReadDoubleArray(br);
                double[] evr = ReadDoubleArray(br);
                int kNeighbors = br.ReadInt32();

                // One width applies to every row, matching how SaveModel writes the first row's
                // length.
                int trainRows = br.ReadInt32(), pcaDim = br.ReadInt32();
                double[][] trainPts = new double[trainRows][];
                for (int i = 0; i < trainRows; i++)
                {
                    trainPts[i] = new double[pcaDim];
                    for (int j = 0; j < pcaDim; j++)
                        trainPts[i][j] = br.ReadDouble();
                }

                int labelCount = br.ReadInt32();
                string[] trainLabels = new string[labelCount];
                for (int i = 0; i < labelCount; i++) trainLabels[i] = br.ReadString();

                int classCount = br.ReadInt32();
                string[] classes = new string[classCount];
                for (int i = 0; i < classCount; i++) classes[i] = br.ReadString();

                // Restore takes the values in a different order from the file: kNeighbors, read
                // before the training points, is passed last.
                classifier.Restore(mean, std, comp, pcaMean, evr, trainPts, trainLabels, classes, kNeighbors);

                // 2. Training data (with auto-migration for old v1 files)
                trainingData.Clear();
                int count = br.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    var emb = ReadFloatArray(br);
                    var lbl = br.ReadString();
                    var metaJson = br.ReadString();
                    // A JSON null yields a fresh SampleMetadata instead of a null list entry.
                    var meta = System.Text.Json.JsonSerializer.Deserialize<PelteVo.Models.SampleMetadata>(metaJson)
                               ?? new PelteVo.Models.SampleMetadata();

                    // Auto-migration: old v1 files had OriginalImage after metadata
                    if (version < 2)
                    {
                        // Older files store a flag after each sample's metadata and, when it is
                        // true, an Int32 length followed by that many image bytes. Version-2 files
                        // have neither, so skipping this branch for them keeps the reader aligned
                        // with the next sample.
                        bool hasImage = br.ReadBoolean();
                        if (hasImage)
                        {
                            int imgSize = br.ReadInt32();
                            meta.OriginalImage = br.ReadBytes(imgSize);
                        }
                    }

                    trainingData.Embeddings.Add(emb);
                    trainingData.Labels.Add(lbl);
                    trainingData.Metadata.Add(meta);
                }

                // 3. Config
                var configJson = br.ReadString();
                var loadedConfig = System.Text.Json.JsonSerializer.Deserialize<solbeto.Model.ImageClassifierSetting>(configJson);
                // Only these eight fields are copied into the caller's config, and its other
                // settings keep their current values. A JSON null leaves config untouched.
                if (loadedConfig != null)
                {
                    config.DistanceThreshold = loadedConfig.DistanceThreshold;
                    config.ConfidenceThreshold = loadedConfig.ConfidenceThreshold;
                    config.EnableOutlierDetection = loadedConfig.EnableOutlierDetection;
                    config.AugmentationPerImage = loadedConfig.AugmentationPerImage;
                    config.EnableSmartAugmentation = loadedConfig.EnableSmartAugmentation;
                    config.KNeighbors = loadedConfig.KNeighbors;
                    config.PcaDim = loadedConfig.PcaDim;
                    config.MaxSamplesPerClass = loadedConfig.MaxSamplesPerClass;
                }

                // Reached only on success, since any exception jumps to the catch first.
                LastLoadNeedsMigration = version < 2;
                Console.WriteLine($"Loaded model v{version} (saved by {savedBy} at {savedAt})");
                return true;
            }
            catch (Exception ex)
            {
                // Catches every exception type, including InvalidDataException from the header
                // checks.
                Console.WriteLine($"Error loading model: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Layout shared by every double array: an Int32 length, then 8 bytes per element. An empty
        /// array is just the length 0.
        /// </summary>
        private static void WriteDoubleArray(BinaryWriter bw, double[] arr)
        {
            bw.Write(arr.Length);
            foreach (var d in arr) bw.Write(d);
        }

        private static double[] ReadDoubleArray(BinaryReader br)
        {
            int len = br.ReadInt32();
            var arr = new double[len];
            for (int i = 0; i < len; i++) arr[i] = br.ReadDouble();
            return arr;
        }

        private static void WriteFloatArray(BinaryWriter bw, float[] arr)
        {
            bw.Write(arr.Length);
            foreach (var f in arr) bw.Write(f);
        }

        /// <summary>
        /// Mirrors WriteFloatArray: an Int32 length, then that many 4-byte floats.
        /// </summary>
        private static float[] ReadFloatArray(BinaryReader br)
        {
            int len = br.ReadInt32();
            var arr = new float[len];
            for (int i = 0; i < len; i++) arr[i] = br.ReadSingle();
            return arr;
        }
    }

    /// <summary>
    /// Dedicated persistence for ImageClassifier configuration,
    /// stored as JSON independently of the model file.
    /// </summary>
    public static class ImageClassifierConfigPersistence
    {
        /// <summary>
        /// Resolved through Utility.Instance on every access rather than cached.
        /// </summary>
        private static string DefaultFilePath =>
            solbeto.Helper.Utility.Instance.GetImageRecognitionPath("image_classifier_settings.json");

        /// <summary>
        /// Save ImageClassifier config to JSON file.
        /// </summary>
        public static bool Save(solbeto.Model.ImageClassifierSetting setting, string? filePath = null)
        {
            // A null filePath uses the default path. Directory or write errors are logged and
            // return false. SyncToEngine catches its own errors, so a sync failure still returns
            // true.
            try
            {
                var path = filePath ?? DefaultFilePath;
                var dir = Path.GetDirectoryName(path);
                // A bare file name has no directory part, so nothing is created and the file is
                // written relative to the working directory.
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                // Indented Newtonsoft JSON, which Load reads back with the same library.
                var json = Newtonsoft.Json.JsonConvert.SerializeObject(setting, Newtonsoft.Json.Formatting.Indented);
                System.IO.File.WriteAllText(path, json);

                // Runs only after the file write succeeds, so the running engine never receives
                // settings that failed to save.
                SyncToEngine(setting);
                solbeto.Helper.AICameraDiagnostics.Enabled = setting.enableDiagnostics;

                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error saving ImageClassifier config: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Propagate persisted ImageClassifierSetting properties to the running ImageRecognitionEngine
        /// so that its callers see the saved settings without needing a restart.
        /// </summary>
        private static void SyncToEngine(solbeto.Model.ImageClassifierSetting setting)
        {
            // Returns early when the engine or its config is null, or when setting already is that
            // object. Otherwise it overwrites each listed property on engine.Config, so properties
            // not listed below keep their engine values.
            try
            {
                var engine = ImageRecognitionEngine.Instance;
                if (engine == null || engine.Config == null)
                    return;

                // If the engine already references the same object, nothing to sync
                if (ReferenceEquals(engine.Config, setting))
                    return;

                var ec = engine.Config;
                // Copy the config fields individually to keep the same object reference
                // so any UI binding referencing engine.Config stays valid.
                ec.isEnable = setting.isEnable;
                ec.name = setting.name;
                ec.address = setting.address;
                ec.mode = setting.mode;
                ec.PcaDim = setting.PcaDim;
                ec.MaxSamplesPerClass = setting.MaxSamplesPerClass;
                ec.KNeighbors = setting.KNeighbors;
                ec.AugmentationPerImage = setting.AugmentationPerImage;
                ec.EnableSmartAugmentation = setting.EnableSmartAugmentation;
                ec.DistanceThreshold = setting.DistanceThreshold;
                ec.ConfidenceThreshold = setting.ConfidenceThreshold;
                ec.EnableOutlierDetection = setting.EnableOutlierDetection;
                ec.CheckBoundaries = setting.CheckBoundaries;
                ec.isCheckInBoundaries = setting.isCheckInBoundaries;
                ec.SilhouetteMaxWhiteFraction = setting.SilhouetteMaxWhiteFraction;
                ec.SilhouetteSaturationWeight = setting.SilhouetteSaturationWeight;
                ec.ZoomLevel = setting.ZoomLevel;
                ec.ZoomCenterX = setting.ZoomCenterX;
                ec.ZoomCenterY = setting.ZoomCenterY;
                ec.autoInit = setting.autoInit;
                ec.autoAddDetectedProduct = setting.autoAddDetectedProduct;
                ec.autoAddSkipIfAlreadyInOrder = setting.autoAddSkipIfAlreadyInOrder;
                ec.enableDiagnostics = setting.enableDiagnostics;
                ec.suggestionCompactMode = setting.suggestionCompactMode;
                ec.suggestionPanelHeightFull = setting.suggestionPanelHeightFull;
                ec.suggestionPanelHeightCompact = setting.suggestionPanelHeightCompact;
                ec.previewIntervalMs = setting.previewIntervalMs;
                ec.trainedProductCount = setting.trainedProductCount;
                ec.previewRotate180 = setting.previewRotate180;
                ec.suggestionImageAspect = setting.suggestionImageAspect;
            }
            catch (Exception ex)
            {
                // Errors are only logged, and Save goes on to set the diagnostics flag and return
                // true.
                Console.WriteLine($"Failed to sync config to engine: {ex.Message}");
            }
        }

        /// <summary>
        /// Load ImageClassifier config from JSON file.
        /// </summary>
        public static solbeto.Model.ImageClassifierSetting? Load(string? filePath = null)
        {
            try
            {
                // Returns null for a missing file, a JSON null, or any read or parse error, so the
                // result alone does not tell these cases apart.
                var path = filePath ?? DefaultFilePath;
                if (!File.Exists(path))
                    return null;

                var json = File.ReadAllText(path);
                var setting = Newtonsoft.Json.JsonConvert.DeserializeObject<solbeto.Model.ImageClassifierSetting>(json);

                // The diagnostics switch follows the loaded file, the same way Save sets it.
                if (setting != null)
                    solbeto.Helper.AICameraDiagnostics.Enabled = setting.enableDiagnostics;
                return setting;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error loading ImageClassifier config: {ex.Message}");
                return null;
            }
        }
    }
}
