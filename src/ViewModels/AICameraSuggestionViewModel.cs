using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Media;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Events;
using Prism.Regions;
using Prism.Services.Dialogs;
using solbeto.Model;
using solbeto.Services;
using solbeto.Helper;
using PelteVo;
using PelteVo.Models;
using PelteVo.Services;
using Utility = solbeto.Helper.Utility;

namespace solbeto.ViewModels
{
    public class AICameraSuggestionViewModel : BindableBase, IDialogAware
    {
        private string _title = "สินค้าแนะนำโดย AI";
        public string Title { get => _title; set => SetProperty(ref _title, value); }

        public event Action<IDialogResult> RequestClose;
        private readonly IEventAggregator _ea;
        private readonly IShopsRepository _repository;

        const string DIALOG_HOST = "AICameraSuggestionDialogHost";

        // Click sound effect
        private SoundPlayer _clickSoundPlayer;

        // Add field to track multi-predict mode
        private bool _multiPredict;

        // Compact mode
        private bool _isCompactMode = false;

        // Track whether a suggestion is currently displayed (vs scanning preview)
        private bool _hasSuggestion;

        private ImageSource _previewFrame;
        private ImageSource _capturedFrame;

        // Default fps ≈ 60 (previewIntervalMs configurable, 8–200).
        private const int DefaultPreviewIntervalMs = 16;
        private const int PreviewMaxWidth = 320; // max preview width in pixels; trades sharpness for GPU speed

        // How long a frame request may block a timer tick, kept no longer than the
        // timer period so the DispatcherTimer stays as its own queued-tick guard and
        // ticks never pile up in the dispatcher queue.
        private const int PreviewFrameWaitMs = 60;

        private DispatcherTimer _previewTimer;
        private bool _previewTickInFlight;
        private long _paintedFrameStamp;
        private long _lastPreviewTickTicks;
        private long _previewStoppedAtTicks;
        private byte[] _previewBuffer; // reused BGRA buffer across ticks
        private WriteableBitmap _previewBitmap; // reused display bitmap across ticks

        // Keep the AI Suggestion panel on screen briefly when the match is lost,
        // so a fleeting background gap does not blank it mid-dwell.
        private static readonly TimeSpan BackgroundClearDelay = TimeSpan.FromSeconds(2);
        private DispatcherTimer _pendingClearTimer;

        private void LoadCapturedFrame()
        {
            try
            {
                var engine = ImageRecognitionEngine.Instance;
                byte[] frameBytes = engine?.GetLastClassifiedFrame();
                // No frame, or a decode failure below, leaves the previous CapturedFrame in place.
                if (frameBytes == null || frameBytes.Length == 0) return;

                // OnLoad decodes the whole image before the using block disposes the stream.
                // Freeze makes the bitmap immutable and usable from any thread.
                var bitmap = new BitmapImage();
                using (var ms = new MemoryStream(frameBytes))
                {
                    bitmap.BeginInit();
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.StreamSource = ms;
                    bitmap.EndInit();
                }
                bitmap.Freeze();
                CapturedFrame = bitmap;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to load captured frame: {ex.Message}");
            }
        }

        public void ResetToScanning()
        {
            // A pending delayed clear is dropped so it cannot fire after this immediate reset.
            // UpdatePreviewTimerState is also called directly, because the HasSuggestion setter
            // only calls it when the value actually changes.
            CancelPendingClear();
            HasSuggestion = false;
            UpdatePreviewTimerState();
        }

        // Delay the switch back to scanning so a transient mismatch (focus
        // tear, lighting dip) does not knock the suggestion panel away. A new
        // match inside the window cancels the clear.
        public void ScheduleResetToScanning()
        {
            // A clear is only scheduled while a suggestion is shown, and only one can be pending.
            // Later calls inside the window neither restart nor extend the 2 seconds.
            if (!HasSuggestion) return;
            if (_pendingClearTimer != null) return; // already waiting

            _pendingClearTimer = new DispatcherTimer { Interval = BackgroundClearDelay };
            _pendingClearTimer.Tick += (s, e) =>
            {
                // One-shot: the timer stops and releases itself before clearing. The HasSuggestion
                // setter then updates the preview state.
                CancelPendingClear();
                HasSuggestion = false;
            };
            _pendingClearTimer.Start();
        }

        private void CancelPendingClear()
        {
            if (_pendingClearTimer == null) return;
            _pendingClearTimer.Stop();
            _pendingClearTimer = null;
        }

        private void LoadClickSound()
        {
            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                var stream = assembly.GetManifestResourceStream("solbeto.Audios.audio_click.wav");
                _clickSoundPlayer = new SoundPlayer(stream);
                _clickSoundPlayer.LoadAsync(); // Load asynchronously for better performance
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to load click sound: {ex.Message}");
            }
        }

        private void PlayClickSound()
        {
            try
            {
                // Silent when the sound failed to load and no player was created.
                _clickSoundPlayer?.Play();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to play click sound: {ex.Message}");
            }
        }

        public bool MultiPredict { get => _multiPredict; set => SetProperty(ref _multiPredict, value); }
        public bool IsCompactMode
        {
            get => _isCompactMode;
            set
            {
                // Compact mode hides the live preview, so the timer state and panel height both
                // follow this flag.
                if (SetProperty(ref _isCompactMode, value))
                {
                    UpdatePreviewTimerState();
                    RaisePropertyChanged(nameof(PanelHeight));
                }
            }
        }

        public bool HasSuggestion
        {
            get => _hasSuggestion;
            set
            {
                // The scanning overlay depends on this flag, and a delayed or immediate reset
                // arrives through here.
                if (SetProperty(ref _hasSuggestion, value))
                {
                    RaisePropertyChanged(nameof(IsScanningPreviewVisible));
                    UpdatePreviewTimerState();
                }
            }
        }

        public ImageSource PreviewFrame { get => _previewFrame; set => SetProperty(ref _previewFrame, value); }
        public ImageSource CapturedFrame
        {
            get => _capturedFrame;
            set
            {
                if (SetProperty(ref _capturedFrame, value))
                {
                    RaisePropertyChanged(nameof(HasCapturedFrame));
                    RaisePropertyChanged(nameof(HasScanTile));
                }
            }
        }
        public bool HasCapturedFrame => _capturedFrame != null;

        private bool _isPreviewVisible;
        public bool IsPreviewVisible
        {
            get => _isPreviewVisible;
            private set
            {
                if (SetProperty(ref _isPreviewVisible, value))
                {
                    RaisePropertyChanged(nameof(HasScanTile));
                    RaisePropertyChanged(nameof(IsScanningPreviewVisible));
                }
            }
        }

        // Scanning state: preview running while no suggestion is shown yet.
        public bool IsScanningPreviewVisible => IsPreviewVisible && !HasSuggestion;

        /// <summary>
        /// The scan tile stays visible with either a live preview or a still captured frame.
        /// </summary>
        public bool HasScanTile => IsPreviewVisible || HasCapturedFrame;

        private int _panelHeightFull = 230; // default height when suggestion is shown in full mode
        private int _panelHeightCompact = 180; // default height in compact mode
        public double PanelHeight => IsCompactMode
            ? _panelHeightCompact
            : _panelHeightFull;

        private double _previewRotationAngle;
        public double PreviewRotationAngle
        {
            get => _previewRotationAngle;
            private set => SetProperty(ref _previewRotationAngle, value);
        }

        private Stretch _productImageStretch = Stretch.Uniform;
        public Stretch ProductImageStretch
        {
            get => _productImageStretch;
            private set => SetProperty(ref _productImageStretch, value);
        }

        public void LoadViewPreferences()
        {
            try
            {
                // The live engine config is preferred, then the file on disk. With neither, the
                // built-in heights and settings stay.
                var config = ImageRecognitionEngine.Instance?.Config
                    ?? ImageClassifierConfigPersistence.Load();
                if (config == null) return;

                _panelHeightFull = config.suggestionPanelHeightFull;
                _panelHeightCompact = config.suggestionPanelHeightCompact;

                // Rotate the preview image in WPF rather than through the camera.
                PreviewRotationAngle = config.previewRotate180 ? 180d : 0d;

                ProductImageStretch = ResolveProductImageStretch(config.suggestionImageAspect);

                RaisePropertyChanged(nameof(PanelHeight));
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to load view preferences: {ex.Message}");
            }
        }

        private static Stretch ResolveProductImageStretch(string aspect)
        {
            if (string.IsNullOrWhiteSpace(aspect)) return Stretch.Uniform;

            // Matching ignores case and surrounding whitespace, e.g. " CropCenter " gives
            // UniformToFill. Unknown values fall back to Uniform.
            switch (aspect.Trim().ToLowerInvariant())
            {
                case "cropcenter": return Stretch.UniformToFill;
                case "fill": return Stretch.Fill;
                case "uniform":
                default: return Stretch.Uniform;
            }
        }

        private void UpdatePreviewTimerState()
        {
            var engine = ImageRecognitionEngine.Instance;
            bool inferenceOn = engine != null && engine.IsStreamPredicting();
            // The panel stays alive while live detection is running — including
            // the frame right after a suggestion is found and scanning continues.
            // The gate is purely whether the AI preview (stream prediction) is on,
            // so disabling it tears the preview down.
            bool previewOn = !IsCompactMode && inferenceOn;
            // Whether a suggestion is showing does not enter the gate, so the preview keeps
            // running under a shown suggestion. Only compact mode or stopped stream prediction
            // hides it.
            IsPreviewVisible = previewOn;
            if (previewOn)
            {
                if (_previewTimer == null)
                {
                    // Measure how long the preview was off before this restart.
                    if (_previewStoppedAtTicks != 0)
                    {
                        AICameraDiagnostics.Sample("preview.offDuration",
                            AICameraDiagnostics.ToMs(AICameraDiagnostics.Ticks - _previewStoppedAtTicks));
                        _previewStoppedAtTicks = 0;
                    }
                    AICameraDiagnostics.Event("preview.start", $"compact={IsCompactMode} hasSuggestion={HasSuggestion}");
                    // Reset so the first tick after a restart logs no tick period spanning the
                    // time the preview was off. A zero painted stamp also means the first frame is
                    // always painted.
                    _lastPreviewTickTicks = 0;
                    _paintedFrameStamp = 0;
                    // Run at render priority rather than background: each tick then
                    // competes with complete dispatcher work instead of queueing
                    // behind whatever happens to be in the queue. The per-tick work
                    // (a pool hand-off and a small writeback) is cheap, so this
                    // cannot starve input.
                    _previewTimer = new DispatcherTimer(DispatcherPriority.Render)
                    {
                        Interval = TimeSpan.FromMilliseconds(ResolvePreviewIntervalMs())
                    };
                    // The interval is read only when the timer is created, so a changed
                    // previewIntervalMs takes effect on the next stop and start.
                    _previewTimer.Tick += OnPreviewTick;
                    _previewTimer.Start();
                }
                // Timer already running: keep refreshing — rect/class data updates
                // in step with scanning even while a suggestion badge is showing.
            }
            else
            {
                if (_previewTimer != null)
                {
                    _previewTimer.Stop();
                    _previewTimer.Tick -= OnPreviewTick;
                    _previewTimer = null;
                    _previewStoppedAtTicks = AICameraDiagnostics.Ticks;
                    AICameraDiagnostics.Event("preview.stop", $"reason={(IsCompactMode ? "compactMode" : HasSuggestion ? "suggestionShowing" : "streamNotPredicting")}");
                }
                // Dropping the bitmap makes the next start build a new one. The BGRA buffer is
                // kept for reuse.
                PreviewFrame = null;
                _previewBitmap = null;
            }
        }

        private static int ResolvePreviewIntervalMs()
        {
            try
            {
                var config = ImageRecognitionEngine.Instance?.Config;
                if (config == null || config.previewIntervalMs <= 0)
                    return DefaultPreviewIntervalMs;
                // Clamped to 8–200 ms, e.g. 5 becomes 8 and 500 becomes 200. Zero, a negative
                // value, a missing config or any error gives the 16 ms default.
                return Math.Max(8, Math.Min(200, config.previewIntervalMs));
            }
            catch
            {
                return DefaultPreviewIntervalMs;
            }
        }

        private async void OnPreviewTick(object sender, EventArgs e)
        {
            // Ticks keep firing while an earlier tick awaits its background capture, so this flag
            // drops any tick that arrives before the previous one reaches its finally block.
            // Without it, two captures could share and overwrite the same reused buffer and
            // bitmap.
            if (_previewTickInFlight)
            {
                AICameraDiagnostics.Count("preview.tickDropped");
                return;
            }
            _previewTickInFlight = true;
            long tickTicks = AICameraDiagnostics.Ticks;
            if (_lastPreviewTickTicks != 0)
            {
                AICameraDiagnostics.Sample("preview.tickPeriod",
                    AICameraDiagnostics.ToMs(tickTicks - _lastPreviewTickTicks));
            }
            _lastPreviewTickTicks = tickTicks;
            try
            {
                var engine = ImageRecognitionEngine.Instance;
                if (engine == null) return;

                // Gate on the stream pipeline being active.
                if (!engine.IsStreamPredicting())
                {
                    // Stream prediction stopped between ticks: re-evaluating the state here stops
                    // the timer and clears the preview.
                    UpdatePreviewTimerState();
                    return;
                }

                // Cheap guard first: skip when the camera is busy or no new frame
                // has arrived since the last one painted.

                long stamp = engine.GetFrameStamp();
                if (stamp == -1) { AICameraDiagnostics.Count("preview.cameraBusy"); return; }
                // A stamp of -1 means the camera is busy and nothing is painted. A stamp of 0 is
                // never treated as unchanged, so an engine that reports 0 gets a fresh capture on
                // every tick.
                if (stamp != 0 && stamp == _paintedFrameStamp) { AICameraDiagnostics.Count("preview.frameUnchanged"); return; }

                // Pull the latest raw frame and present it. The capture runs off the
                // UI thread; the UI thread only paints the returned BGRA buffer into
                // the persistent WriteableBitmap, so scanning never stalls the POS.
                // Still inside this outer try, so a failure still lands in the catch
                // below. The pool wait is sampled inside the task, which captures
                // postedTicks.
                PreviewFrameData data = null;
                // Pass the buffer returned last time back to the capture so it can be refilled.
                // waitMs is the smaller of 60 and the timer period, e.g. 16 for the default 16 ms
                // interval and 60 for a 200 ms interval.
                byte[] reusable = _previewBuffer;
                // Cap any single wait at the timer period so a stalled capture
                // never outruns the timer and piles up the queue.
                int waitMs = Math.Min(PreviewFrameWaitMs,
                    _previewTimer == null ? PreviewFrameWaitMs : (int)_previewTimer.Interval.TotalMilliseconds);
                long postedTicks = AICameraDiagnostics.Ticks;
                await System.Threading.Tasks.Task.Run(() =>
                {
                    AICameraDiagnostics.SampleSince("preview.poolWait", postedTicks);
                    long capStart = AICameraDiagnostics.Ticks;
                    try { data = engine.CapturePreviewFrame(PreviewMaxWidth, waitMs, reusable); }
                    catch { data = null; }
                    AICameraDiagnostics.SampleSince("preview.capture", capStart);
                });
                // A failed or timed-out capture only skips this tick. The stored buffer and
                // painted stamp stay as they were, so the next tick tries the same frame again.
                if (data == null || data.Bgra == null || data.Width <= 0 || data.Height <= 0)
                {
                    AICameraDiagnostics.Count("preview.noFrame");
                    return;
                }

                // Keep the buffer for the next tick to reuse.
                _previewBuffer = data.Bgra;

                // A stop may have landed while the background task ran.
                if (_previewTimer == null || !IsPreviewVisible) return;

                // Paint into a reused bitmap: the frame is already tightly-packed
                // BGRA, so updating pixels in place is all that's needed.
                if (_previewBitmap == null
                    || _previewBitmap.PixelWidth != data.Width
                    || _previewBitmap.PixelHeight != data.Height)
                {
                    // A new bitmap, and a new PreviewFrame binding, is made only on the first
                    // frame or when the frame size changes. Otherwise WritePixels updates the
                    // bitmap the view already shows.
                    _previewBitmap = new WriteableBitmap(
                        data.Width, data.Height, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null);
                    PreviewFrame = _previewBitmap;
                }
                var paintStart = AICameraDiagnostics.Ticks;
                _previewBitmap.WritePixels(
                    new System.Windows.Int32Rect(0, 0, data.Width, data.Height), data.Bgra, data.Stride, 0);
                AICameraDiagnostics.SampleSince("preview.writePixels", paintStart);
                // Recorded only after a successful paint, so a frame that failed to paint is not
                // later skipped as unchanged.
                _paintedFrameStamp = stamp;
                AICameraDiagnostics.Count("preview.framePainted");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Preview tick failed: {ex.Message}");
            }
            finally
            {
                AICameraDiagnostics.SampleSince("preview.tickTotal", tickTicks);
                _previewTickInFlight = false;
            }
        }

        public Category ProductCategory { get; set; }
        public Product SuggestedProduct { get => _suggestedProduct; set => SetProperty(ref _suggestedProduct, value); }
        public List<Product> SuggestedProducts { get => _suggestedProducts; set => SetProperty(ref _suggestedProducts, value); }

        private Product _suggestedProduct;
        private List<Product> _suggestedProducts;
        private string _productCode;
        public string ProductCode { get => _productCode; set => SetProperty(ref _productCode, value); }

        private string _productName;
        public string ProductName
        {
            get => _productName;
            set
            {
                SetProperty(ref _productName, value);
                // Major-word search term: the part of the product name before the
                // first digit or space, e.g. "น้ำปลา" from "น้ำปลา ตราหอยเป๋าฮื้อ".
                SimilarSearchTerm = GetBaseProductName(value);
                // The similar search is offered only when the shortened term differs from the full
                // name, so it never repeats the main search. A null or blank name gives no similar
                // term.
                HasSimilarSearchTerm = !string.IsNullOrWhiteSpace(SimilarSearchTerm) && SimilarSearchTerm != value;
            }
        }

        // Shorter search term derived from ProductName, used by the "similar"
        // search next to the main (full-name) search button.
        private string _similarSearchTerm;
        public string SimilarSearchTerm { get => _similarSearchTerm; set => SetProperty(ref _similarSearchTerm, value); }

        private bool _hasSimilarSearchTerm;
        public bool HasSimilarSearchTerm { get => _hasSimilarSearchTerm; set => SetProperty(ref _hasSimilarSearchTerm, value); }
        private string _productImage;
        public string ProductImage { get => _productImage; set => SetProperty(ref _productImage, value); }

        private string _predictedClassName;
        public string PredictedClassName { get => _predictedClassName; set => SetProperty(ref _predictedClassName, value); }

        private string _confidenceText;
        public string ConfidenceText { get => _confidenceText; set => SetProperty(ref _confidenceText, value); }

        private List<string> _predictedClassNames;
        public List<string> PredictedClassNames { get => _predictedClassNames; set => SetProperty(ref _predictedClassNames, value); }

        private List<string> _confidences;
        public List<string> Confidences { get => _confidences; set => SetProperty(ref _confidences, value); }

        private string _distanceText;
        public string DistanceText { get => _distanceText; set => SetProperty(ref _distanceText, value); }

        private List<SuggestItem> _suggestItems;
        public List<SuggestItem> SuggestItems { get => _suggestItems; set => SetProperty(ref _suggestItems, value); }

        public DelegateCommand ConfirmCommand { get; private set; }
        public DelegateCommand SearchProductCommand { get; private set; }
        public DelegateCommand SearchSimilarProductCommand { get; private set; }
        public DelegateCommand<SuggestItem> SelectContenderItemCommand { get; private set; }
        public DelegateCommand RetryCommand { get; private set; }
        public DelegateCommand DismissCommand { get; private set; }
        public DelegateCommand OpenSettingsCommand { get; private set; }
        public DelegateCommand ToggleViewModeCommand { get; private set; }

        // Fired when the operator confirms the suggested product (Confirm or a
        // contender pick). The host uses it to land the suggestion on the cart in
        // one motion rather than treating each confirm path as a bare dialog
        // dismissal.
        public event Action<Product> Confirmed;

        // Fires when the cashier wants to handle the classification result on their
        // own: Search hands off to the POS product search with the displayed name as
        // the query.
        public event Action<string> SearchRequested;
        // Fires when the current classification attempt is being dismissed and the
        // cashier wants to capture a fresh frame and classify again.
        public event Action RetryRequested;
        // Fires when the cashier asks to open the AI Setting page.
        public event Action SettingsRequested;

        public AICameraSuggestionViewModel(IEventAggregator ea, IShopsRepository repository)
        {
            _ea = ea;
            _repository = repository;
            ConfirmCommand = new DelegateCommand(OnConfirm);
            SearchProductCommand = new DelegateCommand(OnSearchProduct);
            SearchSimilarProductCommand = new DelegateCommand(OnSearchSimilarProduct);
            RetryCommand = new DelegateCommand(OnRetry);
            DismissCommand = new DelegateCommand(OnDismiss);
            SelectContenderItemCommand = new DelegateCommand<SuggestItem>(OnSelectContenderItem);
            OpenSettingsCommand = new DelegateCommand(OnOpenSettings);
            ToggleViewModeCommand = new DelegateCommand(OnToggleViewMode);
            // Compact mode is restored before the view preferences. Its setter starts or stops the
            // preview only if the saved value differs from the default of false.
            LoadCompactModePreference();
            LoadViewPreferences();
            LoadClickSound();
        }

        // On startup, restore the last saved suggestion layout (compact/full).
        // Prefer the already-loaded engine config; otherwise read it from disk.
        private void LoadCompactModePreference()
        {
            try
            {
                var config = ImageRecognitionEngine.Instance?.Config
                    ?? ImageClassifierConfigPersistence.Load();
                if (config != null)
                {
                    IsCompactMode = config.suggestionCompactMode;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to load compact mode preference: {ex.Message}");
            }
        }

        // Toggle between the full and compact suggestion layouts, and persist the
        // choice so later popups reopen in the layout the cashier last used.
        private void OnToggleViewMode()
        {
            // The layout changes on screen even if saving fails. With a loaded engine config, the
            // same object is changed in memory before it is written to disk.
            IsCompactMode = !IsCompactMode;
            try
            {
                var config = ImageRecognitionEngine.Instance?.Config
                    ?? ImageClassifierConfigPersistence.Load() ?? new ImageClassifierSetting();
                config.suggestionCompactMode = IsCompactMode;
                ImageClassifierConfigPersistence.Save(config);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to save compact mode preference: {ex.Message}");
            }
        }

        // Show a single product suggestion
        public void ShowSingle(Product product, DetectionResult result)
        {
            // A new match cancels any pending delayed clear, so the panel is not blanked two
            // seconds after showing this suggestion.
            CancelPendingClear();
            var parameters = new DialogParameters();
            parameters.Add("SuggestedProduct", product);
            parameters.Add("PredictionResult", result);
            OnDialogOpened(parameters);
            LoadCapturedFrame();
            HasSuggestion = true;
        }

        // Show multiple product candidates
        public void ShowMulti(List<Product> products, List<DetectionResult> results)
        {
            CancelPendingClear();
            var parameters = new DialogParameters();
            parameters.Add("MultiPredict", true);
            parameters.Add("SuggestedProduct", products);
            parameters.Add("PredictionResult", results);
            OnDialogOpened(parameters);
            LoadCapturedFrame();
            HasSuggestion = true;
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            if (parameters == null) return;

            // MultiPredict is reset when the key is absent, so a single suggestion never inherits
            // multi mode from an earlier call.
            if (parameters.ContainsKey("MultiPredict"))
                MultiPredict = parameters.GetValue<bool>("MultiPredict");
            else
                MultiPredict = false;

            if (parameters.ContainsKey("SuggestedProduct"))
            {
                if (!MultiPredict)
                {
                    SuggestedProduct = parameters.GetValue<Product>("SuggestedProduct");
                    if (SuggestedProduct != null)
                    {
                        ProductCode = SuggestedProduct.code;
                        ProductName = SuggestedProduct.name;
                        ProductImage = SuggestedProduct.image;
                    }
                }
                else  // Multi-predict mode
                {
                    var products = parameters.GetValue<List<Product>>("SuggestedProduct");
                    SuggestedProducts = products;
                    if (SuggestedProducts != null && SuggestedProducts.Count > 0)
                    {
                        // The top candidate fills the main display fields. Everything after it
                        // becomes a contender below.
                        SuggestedProduct = SuggestedProducts.FirstOrDefault();
                        ProductCode = SuggestedProduct.code;
                        ProductName = SuggestedProduct.name;
                        ProductImage = SuggestedProduct.image;
                    }
                }
            }
            if (parameters.ContainsKey("PredictionResult"))
            {
                if (!MultiPredict)
                {
                    var detection = parameters.GetValue<DetectionResult>("PredictionResult");
                    if (detection != null)
                    {
                        PredictedClassName = detection.ClassName;
                        // P0 shows a score as a whole percentage in the current culture, e.g.
                        // 0.873 shows as about 87%. A distance of 0.456 shows as "0.46 m", and no
                        // distance shows as "N/A".
                        ConfidenceText = $"{detection.Score:P0}";
                        DistanceText = detection.MeanDistance.HasValue ? $"{detection.MeanDistance:F2} m" : "N/A";
                    }
                }
                else
                {
                    var detections = parameters.GetValue<List<DetectionResult>>("PredictionResult");
                    if (detections != null)
                    {
                        PredictedClassName = detections.FirstOrDefault().ClassName;
                        ConfidenceText = $"{detections.FirstOrDefault().Score:P0}";
                        DistanceText = detections.FirstOrDefault().MeanDistance.HasValue
                            ? $"{detections.FirstOrDefault().MeanDistance.Value:F2} m"
                            : "N/A";

                        PredictedClassNames = detections.Select(p => p.ClassName).ToList();
                        Confidences = detections.Select(p => $"{p.Score:P0}").ToList();
                        // Zip pairs products and confidences by position and stops at the shorter
                        // list. Skip(1) drops the top match already shown as the main suggestion,
                        // e.g. three products with three detections give two contenders.
                        SuggestItems = SuggestedProducts.Zip(Confidences, (suggested, confidence) =>
                                    new SuggestItem
                                    {
                                        Suggested = suggested,
                                        Confidence = confidence
                                    })
                            .Skip(1).ToList();
                    }
                }
            }

            // With no contenders left, for example only one candidate, the panel falls back to the
            // single-suggestion layout. In single mode, SuggestItems keeps whatever value it had
            // before this call.
            if (SuggestItems == null || SuggestItems.Count < 1) MultiPredict = false;
        }

        public bool CanCloseDialog() => true;
        public void OnDialogClosed()
        {
        }

        public void OnSelectContenderItem(SuggestItem item)
        {
            var parameters = new DialogParameters();
            parameters.Add("SuggestedProduct", item.Suggested);
            // Unlike Confirm, this path plays no click sound and sends no stat count or
            // notification.
            RequestClose?.Invoke(new DialogResult(ButtonResult.OK, parameters));
            // Contender pick is a confirmation path: land the chosen product on
            // the cart just as Confirm does.
            Confirmed?.Invoke(item.Suggested);
        }

        private void OnConfirm()
        {
            // Nothing to confirm without a product. The pending clear is cancelled so the panel
            // does not switch state while the confirm runs.
            if (SuggestedProduct == null) return;
            CancelPendingClear();
            PlayClickSound();
            var parameters = new DialogParameters();
            parameters.Add("SuggestedProduct", SuggestedProduct);

            // Order: the dialog closes first, then the stat count and notification run, and
            // Confirmed fires last. The message uses the distance and confidence text currently on
            // display.
            RequestClose?.Invoke(new DialogResult(ButtonResult.OK, parameters));

            // An empty database name is used when the settings are not loaded.
            string dbName = Utility.Instance.SolveNorettings?.DBName ?? "";
            String txtMsg = $"AI Camera Suggesting : {SuggestedProduct.name} - {DistanceText} - {ConfidenceText}\n" +
                            $"{Utility.Instance.ShopInfo} {dbName}\n" +
                            " OBLAREX-Windows\n" +
                            $"{Utility.Instance.Version}";

            Utility.Instance.IncreaseStatCount(StatCountKey.op_kiosk);
            Utility.Instance.NotifyTelegramValneLix(txtMsg, Model.Enum.TelegramChannel.AI);

            // Tell the host to land the suggestion on the cart after the close
            // (add if missing / select + scroll when already added).
            Confirmed?.Invoke(SuggestedProduct);
        }

        // Search in POS instead of Confirm: hand the shown product name to the POS
        // product list as the query, resolved via search rather than adding the
        // suggested product directly.
        private void OnSearchProduct()
        {
            if (string.IsNullOrWhiteSpace(ProductName)) return;

            PlayClickSound();
            SearchRequested?.Invoke(ProductName);
        }

        // Search using the item's major word as the query, a shorter/wider term
        // than the full name.
        private void OnSearchSimilarProduct()
        {
            if (string.IsNullOrWhiteSpace(SimilarSearchTerm)) return;

            PlayClickSound();
            SearchRequested?.Invoke(SimilarSearchTerm);
        }

        // The item's "major word": the portion of the name before the first digit,
        // or, when there is no digit, before the first space, e.g. "น้ำปลา" from
        // "น้ำปลา ตราหอยเป๋าฮื้อ". If the name starts with a digit there is no
        // leading major word to take, so we fall back to the whole name (same term
        // the main Search button uses).
        public static string GetBaseProductName(string name)
        {
            // A null or blank name is returned unchanged, not trimmed.
            if (string.IsNullOrWhiteSpace(name)) return name;

            string trimmed = name.Trim();

            int cut = -1;
            for (int i = 0; i < trimmed.Length; i++)
            {
                // char.IsDigit accepts any Unicode decimal digit, not only 0–9.
                if (char.IsDigit(trimmed[i]))
                {
                    cut = i;
                    break;
                }
            }
            if (cut < 0)
                cut = trimmed.IndexOf(' ');

            // A cut at 0 means the name starts with a digit, and -1 means there is no digit and no
            // space. Both return the whole trimmed name. Examples: "Coke 325ml" gives "Coke",
            // "Milk Tea" gives "Milk", "7up" gives "7up", and "Water" gives "Water".
            if (cut <= 0) return trimmed;
            string segment = trimmed.Substring(0, cut).Trim();
            // The trim removes a space between the word and the digit, e.g. "Coke 325" becomes
            // "Coke".
            return !string.IsNullOrEmpty(segment) ? segment : trimmed;
        }

        // Recapture a frame and classify it again. Closes the dialog with
        // ButtonResult.Retry so it can be told apart from a real OK/Cancel.
        private void OnRetry()
        {
            // The dialog closes before RetryRequested fires, so the host starts the new capture
            // with this result already closed.
            RequestClose?.Invoke(new DialogResult(ButtonResult.Retry));
            RetryRequested?.Invoke();
        }

        // True when the AI is not yet set up: it needs at least three check
        // boundary points and a background class with a captured background
        // image. Without both the setup guidance is shown on the buttons instead
        // of Search/Similar.
        public static bool IsAiSetupIncomplete()
        {
            var engine = ImageRecognitionEngine.Instance;
            if (engine == null) return true; // engine not initialised at all

            bool hasCheckBoundaries = engine.Config != null
                && engine.Config.CheckBoundaries != null
                && engine.Config.CheckBoundaries.Count >= 3;

            int bgCount = 0;
            var classCounts = engine.GetClassCounts();
            if (classCounts != null)
                classCounts.TryGetValue("__background__", out bgCount);
            bool hasBackgroundImage = bgCount > 0 && engine.HasBackgroundImage();

            return !(hasCheckBoundaries && hasBackgroundImage);
        }

        private void OnOpenSettings()
        {
            SettingsRequested?.Invoke();
        }

        // Dismiss without adding anything — just close.
        private void OnDismiss()
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }

        //helper class
        public class SuggestItem
        {
            public Product Suggested { get; set; }
            public string Confidence { get; set; }
        }
    }
}
