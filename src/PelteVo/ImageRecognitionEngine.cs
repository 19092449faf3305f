using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OpenCvSharp;
using PelteVo.Core;
using PelteVo.Models;
using PelteVo.Services;
using Prism.Events;
using solbeto.Events;
using solbeto.Helper;
using solbeto.Model;

namespace PelteVo
{
    /// <summary>
    /// The AI camera: camera frames -> zoom and boundaries -> object crop (silhouette against the
    /// trained background) -> MobileNet embedding -> k-NN. Training adds embeddings of labelled
    /// images to the training data, refits the classifier and saves it with ModelPersistence.
    /// Without the ONNX model file the engine reports that it is not ready and predicts nothing.
    /// </summary>
    public class ImageRecognitionEngine
    {
        /// <summary>
        /// Training with this class name stores the whole prepared frame, with no crop or
        /// augmentation. Its newest JPEG becomes the reference that Silhouette compares against.
        /// NoProduct also reports this name when nothing is recognised.
        /// </summary>
        public const string BackgroundClass = "__background__";
        private const string ModelFileName = "image_classifier_model.bin";
        private const string OnnxFileName = "mobilenetv3_small.onnx";

        /// <summary>
        /// Serialises Initialize so that concurrent first calls build only one engine.
        /// </summary>
        private static readonly object InstanceLock = new object();
        public static ImageRecognitionEngine Instance { get; private set; }

        private readonly IEventAggregator _ea;
        private readonly MobileNetBackbone _backbone = new MobileNetBackbone();
        private readonly KnnClassifier _classifier = new KnnClassifier();
        private readonly TrainingData _trainingData = new TrainingData();
        private readonly MotionDetector _motion = new MotionDetector();
        /// <summary>
        /// Guards _classifier and _trainingData, which the stream thread and the training callers
        /// share. Embeddings are extracted outside it.
        /// </summary>
        private readonly object _modelLock = new object();
        private readonly string _notReadyMessage;

        private CameraService _camera;
        private int _cameraId = -1;
        private string _cameraUri;
        private int _predictLength = 1;
        private CancellationTokenSource _streamCts;
        private Task _streamTask;
        /// <summary>
        /// Written by the stream thread and read without a lock. A whole array reference is
        /// swapped, so a reader always gets a complete JPEG.
        /// </summary>
        private byte[] _lastClassifiedFrame;

        public ImageClassifierSetting Config { get; private set; }

        /// <summary>
        /// A failing ONNX load does not stop construction. IsModelReady stays false, but the saved
        /// classifier is still loaded, so the class counts can be shown.
        /// </summary>
        private ImageRecognitionEngine(IEventAggregator ea)
        {
            _ea = ea;
            Config = ImageClassifierConfigPersistence.Load() ?? new ImageClassifierSetting();

            var onnxPath = Utility.Instance.GetImageRecognitionPath(OnnxFileName);
            try
            {
                _backbone.Initialize(onnxPath);
            }
            catch (Exception ex)
            {
                _notReadyMessage = "AI model not ready: " + ex.Message;
                Console.WriteLine(_notReadyMessage);
            }

            lock (_modelLock)
            {
                ModelPersistence.LoadModel(ModelPath, _classifier, _trainingData, Config);
            }
        }

        /// <summary>Creates the engine once; later calls keep the existing one.</summary>
        public static void Initialize(IEventAggregator ea)
        {
            // The ea passed to later calls is ignored.
            lock (InstanceLock)
            {
                if (Instance == null)
                    Instance = new ImageRecognitionEngine(ea);
            }
        }

        private static string ModelPath => Utility.Instance.GetImageRecognitionPath(ModelFileName);

        private bool IsModelReady => _backbone.IsInitialized;

        // ════════════════════════════════════════════════════════════════
        // Settings
        // ════════════════════════════════════════════════════════════════

        public void SetBoundaries(int[][] boundaries, bool checkInBoundaries)
        {
            // Null clears the boundaries. Each point array is copied into a new list.
            Config.CheckBoundaries = boundaries == null
                ? new List<List<int>>()
                : boundaries.Select(p => p.ToList()).ToList();
            Config.isCheckInBoundaries = checkInBoundaries;
        }

        public void SetZoomAndBoundaries(double zoom, int centerX, int centerY, int[][] boundaries, bool checkInBoundaries)
        {
            // The zoom is clamped but the centre is not. Neither setter saves Config, and a
            // running stream sees the change on its next frame.
            Config.ZoomLevel = ZoomProcessor.ClampZoom(zoom);
            Config.ZoomCenterX = centerX;
            Config.ZoomCenterY = centerY;
            SetBoundaries(boundaries, checkInBoundaries);
        }

        // ════════════════════════════════════════════════════════════════
        // Camera stream and live detection
        // ════════════════════════════════════════════════════════════════

        public bool IsStreamPredicting()
        {
            // Read once, so a concurrent StopStream nulling the field cannot race the two checks.
            var task = _streamTask;
            return task != null && !task.IsCompleted;
        }

        /// <summary>
        /// The IP camera's address when the settings choose one (mode IPCam with an http, https or
        /// rtsp address, as training plays it); null for a local device, opened by number.
        /// </summary>
        private string ConfiguredCameraUri()
        {
            var address = Config.address;
            if (Config.mode != "IPCam" || string.IsNullOrWhiteSpace(address)) return null;
            return address.StartsWith("http:") || address.StartsWith("https:") || address.StartsWith("rtsp:") ? address : null;
        }

        /// <summary>
        /// Opens the camera the settings name (the IP camera's address, else the local device
        /// <paramref name="cameraId"/>) and classifies each still scene (after motion stops),
        /// publishing the result: one DetectionResult, or the top <paramref name="predictLength"/> as a list.
        /// </summary>
        public void StartDetection(int cameraId, int predictLength = 1)
        {
            // Stopping first keeps only one stream loop running.
            StopStream();
            _cameraId = cameraId;
            // The loop gets the uri as an argument, so a settings change cannot switch cameras
            // mid-stream.
            var uri = _cameraUri = ConfiguredCameraUri();
            // Values below 1 become 1. Publish picks the single or the list event by this value.
            _predictLength = Math.Max(1, predictLength);
            if (_camera == null)
                _camera = new CameraService();
            if (uri != null) _camera.GetOrOpenStream(uri);
            else _camera.GetOrOpenStream(cameraId);
            // Without the reset, motion state from the previous stream would decide the first
            // still scene.
            _motion.Reset();

            var cts = new CancellationTokenSource();
            _streamCts = cts;
            // The loop gets the token of the local cts, not the field, which StopStream nulls.
            _streamTask = Task.Run(() => StreamLoop(cameraId, uri, cts.Token));
        }

        public void StopStreamAndReleaseCamera()
        {
            StopStream();
            if (_camera == null) return;
            // The service keeps no release by address; it holds only this engine's streams.
            if (_cameraUri != null) _camera.ReleaseAll();
            else _camera.ReleaseCamera(_cameraId);
        }

        /// <summary>Non-destructive read of the open camera's latest frame.</summary>
        private Mat PeekFrame()
        {
            return _cameraUri != null ? _camera.PeekLatestFrame(_cameraUri) : _camera.PeekLatestFrame(_cameraId);
        }

        private void StopStream()
        {
            // The field is swapped out before Cancel, so a second call finds nothing to stop.
            var cts = _streamCts;
            _streamCts = null;
            if (cts != null)
            {
                cts.Cancel();
                // Waits at most two seconds. A loop still busy classifying runs on until its next
                // cancellation check, and the task is dropped either way.
                try { _streamTask?.Wait(TimeSpan.FromSeconds(2)); } catch { }
            }
            _streamTask = null;
        }

        private void StreamLoop(int cameraId, string uri, CancellationToken ct)
        {
            // One classification per still period: motion re-arms it. Example: an item is placed
            // (motion frames), then the scene settles, it is classified once, and nothing more
            // happens until something moves.
            bool classifiedStillScene = false;
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    using (var frame = uri != null ? _camera.GetLatestFrame(uri) : _camera.GetLatestFrame(cameraId))
                    {
                        if (frame == null)
                        {
                            Thread.Sleep(30);
                            continue;
                        }

                        var (_, hasMotion) = _motion.Detect(frame);
                        if (hasMotion)
                        {
                            classifiedStillScene = false;
                        }
                        else if (!classifiedStillScene && IsModelReady)
                        {
                            classifiedStillScene = true;
                            // Null (untrained, or below the thresholds) becomes the background
                            // result, so listeners still get an event that means there is nothing
                            // to suggest.
                            var results = ClassifyFrame(frame, _predictLength, true) ?? NoProduct();
                            // Checked again so a result finished during StopStream is not
                            // published after it.
                            if (!ct.IsCancellationRequested)
                                Publish(results);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors are only logged and the loop goes on. A lasting fault logs about
                    // every 100 ms.
                    Console.WriteLine($"AI camera stream error: {ex.Message}");
                }
                // With the sleep, the loop looks at no more than about ten frames a second, plus
                // processing time.
                Thread.Sleep(100);
            }
        }

        private void Publish(List<DetectionResult> results)
        {
            // Without an aggregator, nothing is published and the diagnostics stamp is not set
            // either.
            if (_ea == null) return;
            AICameraDiagnostics.LastPublishTicks = AICameraDiagnostics.Ticks;
            // results[0] always exists: ClassifyFrame keeps its first entry and NoProduct holds
            // one.
            if (_predictLength > 1)
                _ea.GetEvent<AIClassifierMultiPredictEvent>().Publish(results);
            else
                _ea.GetEvent<AIClassifierPredictionEvent>().Publish(results[0]);
        }

        /// <summary>
        /// Classifies one frame of the camera the settings name (as StartDetection). Null when no
        /// frame could be taken or the model is not ready.
        /// </summary>
        public List<DetectionResult> DetectOnce(int cameraId)
        {
            if (!IsModelReady) return null;
            try
            {
                if (_camera == null)
                    _camera = new CameraService();
                var uri = ConfiguredCameraUri();
                // Uses a streamed frame if one is waiting, else grabs one. It does not start a
                // stream, and it uses _predictLength from the last StartDetection (1 by default).
                using (var frame = uri != null
                    ? _camera.PeekLatestFrame(uri) ?? _camera.CaptureFrame(uri)
                    : _camera.PeekLatestFrame(cameraId) ?? _camera.CaptureFrame(cameraId))
                {
                    // keepFrame is true, so this replaces the last classified frame shown by
                    // GetLastClassifiedFrame.
                    return ClassifyFrame(frame, _predictLength, true) ?? NoProduct();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"DetectOnce failed: {ex.Message}");
                return null;
            }
        }

        /// <summary>Tick stamp of the streaming camera's latest frame; 0 when nothing streams.</summary>
        public long GetFrameStamp()
        {
            // Returns 0 when no stream is predicting, even if a camera is still open.
            if (_camera == null || !IsStreamPredicting()) return 0L;
            return _cameraUri != null ? _camera.GetFrameStamp(_cameraUri) : _camera.GetFrameStamp(_cameraId);
        }

        /// <summary>JPEG of the frame last classified by the stream, or null.</summary>
        public byte[] GetLastClassifiedFrame()
        {
            return _lastClassifiedFrame;
        }

        /// <summary>
        /// Latest frame of the open camera as JPEG (zoomed as configured when
        /// <paramref name="applyZoom"/>), or null when no camera is open or no frame has arrived.
        /// </summary>
        public byte[] CaptureRawFrame(bool applyZoom)
        {
            if (_camera == null) return null;
            using (var frame = PeekFrame())
            {
                if (frame == null || frame.Empty()) return null;
                if (!applyZoom) return EncodeJpeg(frame);
                var zoomed = ZoomProcessor.ApplyZoom(frame, Config.ZoomLevel, Config.ZoomCenterX, Config.ZoomCenterY);
                try { return EncodeJpeg(zoomed); }
                finally { if (!ReferenceEquals(zoomed, frame)) zoomed.Dispose(); }
            }
        }

        /// <summary>
        /// Latest frame, zoomed as configured and scaled to at most <paramref name="maxWidth"/>,
        /// as packed BGRA (into <paramref name="reusable"/> when it is large enough). Waits up to
        /// <paramref name="waitMs"/> for a first frame; null when none comes.
        /// </summary>
        public PreviewFrameData CapturePreviewFrame(int maxWidth, int waitMs, byte[] reusable)
        {
            if (_camera == null) return null;
            Mat frame = PeekFrame();
            // Polls every 5 ms. Only sleep time is counted, so the real wait can exceed waitMs. A
            // waitMs of 0 or less does not wait at all.
            for (int waited = 0; frame == null && waited < waitMs; waited += 5)
            {
                Thread.Sleep(5);
                frame = PeekFrame();
            }
            if (frame == null) return null;

            using (frame)
            {
                var zoomed = ZoomProcessor.ApplyZoom(frame, Config.ZoomLevel, Config.ZoomCenterX, Config.ZoomCenterY);
                try
                {
                    using (var scaled = new Mat())
                    using (var bgra = new Mat())
                    {
                        if (maxWidth > 0 && zoomed.Width > maxWidth)
                        {
                            // Keeps the aspect ratio with a height of at least 1. Example:
                            // 1920x1080 with maxWidth 640 gives 640x360.
                            int h = Math.Max(1, (int)Math.Round(zoomed.Height * (double)maxWidth / zoomed.Width));
                            // Area interpolation is used because this only ever shrinks the frame.
                            Cv2.Resize(zoomed, scaled, new Size(maxWidth, h), 0, 0, InterpolationFlags.Area);
                        }
                        else
                        {
                            // Copying keeps scaled as its own Mat, so zoomed can be disposed
                            // independently.
                            zoomed.CopyTo(scaled);
                        }
                        Cv2.CvtColor(scaled, bgra, ColorConversionCodes.BGR2BGRA);

                        // Rows are packed at width*4 bytes. Example: 640x360 gives a stride of
                        // 2560 and 921600 bytes.
                        int stride = bgra.Width * 4;
                        int length = stride * bgra.Height;
                        // A reused buffer may be longer than length; bytes past it keep old data.
                        // The caller gets reusable itself back, so it must not hand the buffer on
                        // while reusing it.
                        var buffer = reusable != null && reusable.Length >= length ? reusable : new byte[length];
                        for (int y = 0; y < bgra.Height; y++)
                            System.Runtime.InteropServices.Marshal.Copy(bgra.Ptr(y), buffer, y * stride, stride);
                        return new PreviewFrameData { Bgra = buffer, Width = bgra.Width, Height = bgra.Height, Stride = stride };
                    }
                }
                finally
                {
                    if (!ReferenceEquals(zoomed, frame)) zoomed.Dispose();
                }
            }
        }

        // ════════════════════════════════════════════════════════════════
        // Prediction
        // ════════════════════════════════════════════════════════════════

        /// <summary>
        /// Classifies an encoded image. Null when the model is not ready or untrained, or when
        /// nothing passes the confidence/distance thresholds.
        /// </summary>
        public DetectionResult DetectObjects(byte[] imageBytes)
        {
            if (!IsModelReady) return null;
            using (var frame = Decode(imageBytes))
            {
                if (frame == null) return null;
                // keepFrame is false, so _lastClassifiedFrame is left as the stream set it.
                return ClassifyFrame(frame, 1, false)?[0];
            }
        }

        /// <summary>
        /// Raw frame -> prepared crop -> embedding -> k-NN top-N. Null when the classifier is
        /// untrained or the best match fails the confidence/distance thresholds.
        /// </summary>
        private List<DetectionResult> ClassifyFrame(Mat frame, int predictLength, bool keepFrame)
        {
            // Same crop path as non-background training, so prediction embeds the same kind of
            // image the classifier was fitted on.
            using (var sample = PrepareSample(frame, false))
            {
                if (keepFrame)
                    _lastClassifiedFrame = EncodeJpeg(sample);

                // Extracted outside the lock, so training and prediction do not wait on each
                // other's embedding.
                float[] embedding = _backbone.ExtractEmbedding(sample);
                List<(string classId, float confidence)> topN;
                double avgDist;
                lock (_modelLock)
                {
                    if (!_classifier.IsReady) return null;
                    // Asks for no more than there are classes. Example: 5 requested with 3 trained
                    // classes gives 3.
                    var full = _classifier.PredictFull(embedding, Math.Min(predictLength, _classifier.Classes.Length));
                    topN = full.topN;
                    avgDist = full.avgNeighborDistance;
                }

                var best = topN[0];
                // A threshold of 0 or below disables its check. The outlier check also needs
                // EnableOutlierDetection. Only the best match is tested: with ConfidenceThreshold
                // 0.6, a best of 0.55 returns null.
                bool lowConfidence = Config.ConfidenceThreshold > 0 && best.confidence < Config.ConfidenceThreshold;
                bool outlier = Config.EnableOutlierDetection && Config.DistanceThreshold > 0 && avgDist > Config.DistanceThreshold;
                if (lowConfidence || outlier) return null;

                return topN
                    .Where((t, i) => i == 0 || t.confidence > 0)
                    .Select(t => new DetectionResult { ClassName = t.classId, Score = t.confidence, MeanDistance = (float)avgDist })
                    .ToList();
            }
        }

        /// <summary>
        /// A classified camera frame with no known product (untrained, or below the thresholds)
        /// reads as the background: nothing to suggest.
        /// </summary>
        private static List<DetectionResult> NoProduct() =>
            new List<DetectionResult> { new DetectionResult { ClassName = BackgroundClass } };

        // ════════════════════════════════════════════════════════════════
        // Training
        // ════════════════════════════════════════════════════════════════

        /// <summary>
        /// Saves the training image of <paramref name="className"/> to its folder, adds its
        /// embedding (and the configured augmentations) to the training data, refits and saves
        /// the model. The returned SavedImageBytes carry the detection box when
        /// <paramref name="includeDetectionOverlay"/>.
        /// </summary>
        public TrainResult Train(string className, byte[] imageBytes, bool includeDetectionOverlay = false)
        {
            if (string.IsNullOrWhiteSpace(className) || imageBytes == null || imageBytes.Length == 0)
                return new TrainResult { Status = "error", Message = "No image", ClassName = className ?? "" };
            if (!IsModelReady)
                return new TrainResult { Status = "error", Message = _notReadyMessage, ClassName = className };

            try
            {
                using (var frame = Cv2.ImDecode(imageBytes, ImreadModes.Color))
                {
                    // The using already owns the Mat, so an empty decode just returns.
                    if (frame.Empty())
                        return new TrainResult { Status = "error", Message = "Image could not be decoded", ClassName = className };

                    // The background is saved as the whole prepared frame. If zoom or boundaries
                    // later change the prepared size, Silhouette returns null and no crop happens
                    // until the background is trained again.
                    bool isBackground = className == BackgroundClass;
                    using (var sample = PrepareSample(frame, isBackground))
                    {
                        var sampleBytes = EncodeJpeg(sample);
                        var savedPath = SaveTrainingImage(className, sampleBytes);

                        // Augmented embeddings are extracted here, outside the lock, when AddRange
                        // enumerates the iterator.
                        var embeddings = new List<(float[] embedding, string technique)>
                        {
                            (_backbone.ExtractEmbedding(sample), "original")
                        };
                        if (!isBackground)
                            embeddings.AddRange(AugmentedEmbeddings(sample));

                        TrainResult result;
                        lock (_modelLock)
                        {
                            // parent is the index the original will take. The original is first in
                            // the list, so the augmented rows' ParentIndex points at it. Example:
                            // with 10 rows before, the original lands at 10.
                            int parent = _trainingData.Count;
                            foreach (var (embedding, technique) in embeddings)
                            {
                                // Embeddings, Labels and Metadata are parallel lists indexed
                                // alike. Always add or remove in all three.
                                _trainingData.Embeddings.Add(embedding);
                                _trainingData.Labels.Add(className);
                                _trainingData.Metadata.Add(new SampleMetadata
                                {
                                    Augmented = technique != "original",
                                    Augmentation = technique,
                                    AugTechnique = technique == "original" ? null : technique,
                                    ParentIndex = technique == "original" ? (int?)null : parent,
                                    Filename = Path.GetFileName(savedPath),
                                    Source = "camera"
                                });
                            }
                            // Trimmed before refit, so the limit also holds in the saved model.
                            TrimClass(className);
                            var message = RefitAndSave();

                            result = new TrainResult
                            {
                                Status = "ok",
                                Message = message,
                                AddedSamples = embeddings.Count,
                                TotalSamples = _trainingData.Count,
                                ClassCounts = _trainingData.ClassCounts,
                                ClassName = className,
                                SavedImagePath = savedPath,
                                SavedImageBytes = sampleBytes
                            };
                        }

                        if (includeDetectionOverlay)
                            result.SavedImageBytes = GetAnnotatedTrainingImage(imageBytes, true) ?? sampleBytes;
                        return result;
                    }
                }
            }
            catch (Exception ex)
            {
                return new TrainResult { Status = "error", Message = ex.Message, ClassName = className };
            }
        }

        private IEnumerable<(float[] embedding, string technique)> AugmentedEmbeddings(Mat sample)
        {
            int count = Config.AugmentationPerImage;
            // A count of 0 or below adds no augmentations.
            if (count <= 0) yield break;

            if (Config.EnableSmartAugmentation)
            {
                // Names are taken by position, so the order GenerateAllAugmentations returns must
                // match TechniqueNames.
                var augmented = Augmentor.GenerateAllAugmentations(sample, count);
                for (int i = 0; i < augmented.Count; i++)
                {
                    // Each augmented Mat is disposed when the iterator resumes, after its
                    // embedding is taken.
                    using (var aug = augmented[i])
                        yield return (_backbone.ExtractEmbedding(aug), Augmentor.TechniqueNames[i]);
                }
            }
            else
            {
                for (int i = 0; i < count; i++)
                {
                    using (var aug = Augmentor.LegacyAugment(sample))
                        yield return (_backbone.ExtractEmbedding(aug), "legacy");
                }
            }
        }

        /// <summary>Drops the oldest samples of a class beyond MaxSamplesPerClass (when set).</summary>
        private void TrimClass(string className)
        {
            // A limit of 0 or below means no limit. Augmented rows count toward it.
            int max = Config.MaxSamplesPerClass;
            if (max <= 0) return;
            while (_trainingData.Labels.Count(l => l == className) > max)
            {
                // New rows are appended, so the first match is the oldest. Example: max 50, 48
                // existing and 1+5 new rows gives 54, so the 4 oldest are dropped.
                int idx = _trainingData.Labels.IndexOf(className);
                _trainingData.Embeddings.RemoveAt(idx);
                _trainingData.Labels.RemoveAt(idx);
                _trainingData.Metadata.RemoveAt(idx);
            }
        }

        /// <summary>Refits the k-NN on all training data and saves it; caller holds _modelLock.</summary>
        private string RefitAndSave()
        {
            // With fewer than 2 samples, the classifier is cleared and the saved file deleted, so
            // a restart does not load a stale model.
            if (_trainingData.Count < 2)
            {
                _classifier.Clear();
                if (File.Exists(ModelPath)) File.Delete(ModelPath);
                return "Not enough samples to fit the classifier";
            }

            // Unset or non-positive settings fall back to 128 PCA dimensions and 3 neighbours.
            int pcaDim = Config.PcaDim > 0 ? Config.PcaDim : 128;
            int k = Config.KNeighbors > 0 ? Config.KNeighbors : 3;
            var (_, message) = _classifier.Fit(_trainingData.Embeddings.ToArray(), _trainingData.Labels.ToArray(), pcaDim, k);

            // The folder may not exist before the first save.
            Directory.CreateDirectory(Path.GetDirectoryName(ModelPath));
            ModelPersistence.SaveModel(ModelPath, _classifier, _trainingData, Config);
            return message;
        }

        public void RemoveClass(string className)
        {
            if (string.IsNullOrEmpty(className)) return;
            lock (_modelLock)
            {
                // Walking backwards keeps RemoveAt from shifting indexes not yet visited.
                for (int i = _trainingData.Count - 1; i >= 0; i--)
                {
                    if (_trainingData.Labels[i] != className) continue;
                    _trainingData.Embeddings.RemoveAt(i);
                    _trainingData.Labels.RemoveAt(i);
                    _trainingData.Metadata.RemoveAt(i);
                }
                RefitAndSave();
            }
            // Deleted outside the lock. A failure is only logged.
            DeleteFolder(GetTrainingImageFolder(className));
        }

        /// <summary>Erases all training data, the saved model and the training images.</summary>
        public void Reset()
        {
            List<string> classes;
            lock (_modelLock)
            {
                // Class names are taken before Clear so their image folders can still be found.
                classes = _trainingData.Labels.Distinct().ToList();
                _trainingData.Clear();
                _classifier.Clear();
                if (File.Exists(ModelPath)) File.Delete(ModelPath);
            }
            foreach (var c in classes)
                DeleteFolder(GetTrainingImageFolder(c));
        }

        /// <summary>Samples per class in the training data (augmented ones included).</summary>
        public Dictionary<string, int> GetClassCounts()
        {
            lock (_modelLock)
                return _trainingData.ClassCounts;
        }

        /// <summary>Saved training JPEGs per trained class.</summary>
        public Dictionary<string, int> GetTrainedImageCounts()
        {
            List<string> classes;
            lock (_modelLock)
                classes = _trainingData.Labels.Distinct().ToList();

            var counts = new Dictionary<string, int>();
            foreach (var c in classes)
            {
                var dir = GetTrainingImageFolder(c);
                // Counts only .jpg files, and only for classes present in the training data.
                counts[c] = Directory.Exists(dir) ? Directory.GetFiles(dir, "*.jpg").Length : 0;
            }
            return counts;
        }

        public string GetTrainingImageFolder(string className)
        {
            // The class name becomes a path under the same image-recognition folder as the model
            // and ONNX files.
            return Utility.Instance.GetImageRecognitionPath(className);
        }

        public bool HasBackgroundImage()
        {
            return LatestBackgroundImagePath() != null;
        }

        private string SaveTrainingImage(string className, byte[] jpegBytes)
        {
            var dir = GetTrainingImageFolder(className);
            Directory.CreateDirectory(dir);
            // Starts after the file count and skips names already taken. Example: with _1, _2 and
            // _4 present, the count of 3 tries _4, then writes _5.
            int seq = Directory.GetFiles(dir, "*.jpg").Length;
            string path;
            do
            {
                seq++;
                path = Path.Combine(dir, $"{className}_{seq}.jpg");
            } while (File.Exists(path));
            File.WriteAllBytes(path, jpegBytes);
            return path;
        }

        private static void DeleteFolder(string dir)
        {
            try
            {
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to delete {dir}: {ex.Message}");
            }
        }

        // ════════════════════════════════════════════════════════════════
        // Frame preparation: zoom, boundaries, object crop
        // ════════════════════════════════════════════════════════════════

        /// <summary>Zoom then boundaries, as configured. The caller disposes the result.</summary>
        private Mat PrepareFrame(Mat frame)
        {
            var zoomed = ZoomProcessor.ApplyZoom(frame, Config.ZoomLevel, Config.ZoomCenterX, Config.ZoomCenterY);
            try
            {
                // Boundaries are applied to the zoomed frame, so boundary coordinates are in
                // zoomed-image pixels.
                return BoundaryProcessor.ApplyBoundariesMat(zoomed, Config.CheckBoundaries, Config.isCheckInBoundaries);
            }
            finally
            {
                // This relies on ApplyBoundariesMat returning a new Mat, because the zoomed copy
                // is disposed here.
                if (!ReferenceEquals(zoomed, frame)) zoomed.Dispose();
            }
        }

        /// <summary>
        /// The image that is embedded: the prepared frame, cropped to the object found against the
        /// background unless <paramref name="whole"/> or no object is found.
        /// </summary>
        private Mat PrepareSample(Mat frame, bool whole)
        {
            var prepared = PrepareFrame(frame);
            // The background and any whole-frame request skip the silhouette.
            if (whole) return prepared;

            using (var mask = Silhouette(prepared))
            {
                var rect = ObjectRect(mask);
                // With no object (or no usable background), the whole prepared frame is embedded.
                if (rect == null) return prepared;
                // Clone is needed because the region shares prepared's memory, which is disposed
                // next.
                var crop = new Mat(prepared, rect.Value).Clone();
                prepared.Dispose();
                return crop;
            }
        }

        /// <summary>
        /// Binary mask of what differs from the latest background image (brightness difference
        /// plus saturation difference times SilhouetteSaturationWeight). Null without a background
        /// image of the same size.
        /// </summary>
        private Mat Silhouette(Mat prepared)
        {
            var bgPath = LatestBackgroundImagePath();
            // The background is read from disk on every call, that is, once per classified frame.
            if (bgPath == null) return null;

            using (var background = Cv2.ImRead(bgPath, ImreadModes.Color))
            {
                // A size mismatch (for example after zoom or boundary changes) gives no mask
                // rather than a failed subtraction.
                if (background.Empty() || background.Size() != prepared.Size()) return null;

                using (var diff = new Mat())
                using (var gray = new Mat())
                using (var hsvA = new Mat())
                using (var hsvB = new Mat())
                using (var satDiff = new Mat())
                using (var combined = new Mat())
                using (var blurred = new Mat())
                using (var kernel = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(5, 5)))
                {
                    Cv2.Absdiff(prepared, background, diff);
                    Cv2.CvtColor(diff, gray, ColorConversionCodes.BGR2GRAY);

                    Cv2.CvtColor(prepared, hsvA, ColorConversionCodes.BGR2HSV);
                    Cv2.CvtColor(background, hsvB, ColorConversionCodes.BGR2HSV);
                    // Channel 1 of HSV is saturation, which separates a coloured object from a
                    // background of similar brightness.
                    using (var sA = hsvA.ExtractChannel(1))
                    using (var sB = hsvB.ExtractChannel(1))
                        Cv2.Absdiff(sA, sB, satDiff);

                    // On 8-bit images the sum saturates at 255. Example: weight 0.5, a grey
                    // difference of 20 and a saturation difference of 40 give 40.
                    Cv2.AddWeighted(gray, 1.0, satDiff, Config.SilhouetteSaturationWeight, 0, combined);
                    Cv2.GaussianBlur(combined, blurred, new Size(5, 5), 0);

                    var mask = new Mat();
                    // After the blur, a pixel counts as object above 30 on the 0 to 255 scale.
                    Cv2.Threshold(blurred, mask, 30, 255, ThresholdTypes.Binary);
                    // Opening removes specks smaller than the 5x5 ellipse. Closing twice fills
                    // small gaps inside the object.
                    Cv2.MorphologyEx(mask, mask, MorphTypes.Open, kernel);
                    Cv2.MorphologyEx(mask, mask, MorphTypes.Close, kernel, iterations: 2);
                    return mask;
                }
            }
        }

        /// <summary>
        /// Bounding box of the largest region of the mask. Null without a mask, when the region is
        /// tiny, or when more of the frame differs than SilhouetteMaxWhiteFraction allows.
        /// </summary>
        private Rect? ObjectRect(Mat mask)
        {
            if (mask == null) return null;
            // Fraction of the frame that differs. A lighting change can push it past the limit,
            // and then the whole frame is used.
            double white = (double)Cv2.CountNonZero(mask) / (mask.Rows * mask.Cols);
            if (Config.SilhouetteMaxWhiteFraction > 0 && white > Config.SilhouetteMaxWhiteFraction) return null;

            Cv2.FindContours(mask, out Point[][] contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
            if (contours.Length == 0) return null;
            var largest = contours.OrderByDescending(c => Cv2.ContourArea(c)).First();
            // Regions under 0.5% of the frame are ignored. Example: 640x480 needs at least 1536
            // pixels.
            if (Cv2.ContourArea(largest) < mask.Rows * mask.Cols * 0.005) return null;
            return Cv2.BoundingRect(largest);
        }

        private string LatestBackgroundImagePath()
        {
            var dir = GetTrainingImageFolder(BackgroundClass);
            if (!Directory.Exists(dir)) return null;
            // The newest file by write time is the reference; older background images are ignored.
            return Directory.GetFiles(dir, "*.jpg").OrderBy(File.GetLastWriteTimeUtc).LastOrDefault();
        }

        // ════════════════════════════════════════════════════════════════
        // Images for the training and debug screens
        // ════════════════════════════════════════════════════════════════

        /// <summary>The image training would embed (zoomed, bounded, cropped), as JPEG.</summary>
        public byte[] GetTrainingDisplayImage(byte[] imageBytes)
        {
            using (var frame = Decode(imageBytes))
            {
                if (frame == null) return null;
                using (var sample = PrepareSample(frame, false))
                    return EncodeJpeg(sample);
            }
        }

        /// <summary>
        /// The prepared frame with the found object's box; with
        /// <paramref name="includeDetectionOverlay"/> also the class the model predicts for it.
        /// </summary>
        public byte[] GetAnnotatedTrainingImage(byte[] imageBytes, bool includeDetectionOverlay)
        {
            using (var frame = Decode(imageBytes))
            {
                if (frame == null) return null;
                using (var prepared = PrepareFrame(frame))
                using (var mask = Silhouette(prepared))
                {
                    var rect = ObjectRect(mask);
                    if (rect != null)
                        Cv2.Rectangle(prepared, rect.Value, new Scalar(0, 255, 0), 2);

                    if (includeDetectionOverlay)
                    {
                        // Decodes and prepares the image again on its own, including the object
                        // crop.
                        var result = DetectObjects(imageBytes);
                        if (result != null)
                        {
                            // The label sits above the box, but never above y=15, so it stays
                            // inside the image.
                            var origin = rect != null ? new Point(rect.Value.X, Math.Max(15, rect.Value.Y - 5)) : new Point(5, 20);
                            Cv2.PutText(prepared, $"{result.ClassName} {result.Score:F2}", origin,
                                HersheyFonts.HersheySimplex, 0.6, new Scalar(0, 255, 0), 2);
                        }
                    }
                    return EncodeJpeg(prepared);
                }
            }
        }

        /// <summary>
        /// The silhouette mask against the background (with the object's contour when
        /// <paramref name="showContour"/>); null without a background image.
        /// </summary>
        public byte[] GetSilhouetteImage(byte[] imageBytes, bool showContour)
        {
            using (var frame = Decode(imageBytes))
            {
                if (frame == null) return null;
                using (var prepared = PrepareFrame(frame))
                using (var mask = Silhouette(prepared))
                {
                    if (mask == null) return null;
                    using (var view = new Mat())
                    {
                        // Converted to BGR so the green contour can be seen on the mask.
                        Cv2.CvtColor(mask, view, ColorConversionCodes.GRAY2BGR);
                        if (showContour)
                        {
                            // The contours are drawn on view, not on the mask.
                            Cv2.FindContours(mask.Clone(), out Point[][] contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
                            Cv2.DrawContours(view, contours, -1, new Scalar(0, 255, 0), 2);
                        }
                        return EncodeJpeg(view);
                    }
                }
            }
        }

        /// <summary>The image with the configured boundaries applied.</summary>
        public byte[] ApplyBoundaries(byte[] imageBytes)
        {
            return BoundaryProcessor.ApplyBoundaries(imageBytes, Config.CheckBoundaries, Config.isCheckInBoundaries);
        }

        private static Mat Decode(byte[] imageBytes)
        {
            // Null or empty input gives null. An undecodable image also gives null, and its Mat is
            // disposed.
            if (imageBytes == null || imageBytes.Length == 0) return null;
            var mat = Cv2.ImDecode(imageBytes, ImreadModes.Color);
            if (!mat.Empty()) return mat;
            mat.Dispose();
            return null;
        }

        private static byte[] EncodeJpeg(Mat img)
        {
            // JPEG quality 90 is used for every image this class encodes.
            Cv2.ImEncode(".jpg", img, out var bytes, new[] { (int)ImwriteFlags.JpegQuality, 90 });
            return bytes;
        }
    }
}
