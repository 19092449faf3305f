/*
 * Lets the user draw a detection polygon over a 640x480 video frame, zoom and pan that frame, and
 * push the polygon, zoom and the inside/outside flag to the image recognition engine and the
 * persisted settings. Clicks in panel coordinates are snapped to frame pixels and kept in
 * Boundries, which is in zoomed space, with an index-aligned raw-space copy that SetZoom uses to
 * remap the polygon after every zoom or pan. Saving needs a closed polygon. It asks for
 * confirmation when the framing differs from the engine config and other trained classes exist,
 * checks that parameters are positive, then applies and persists everything.
 * CaptureBackgroundAfterCloseAsync retrains the "__background__" class from up to three snapshots.
 * An optional DispatcherTimer runs detection for a debug overlay, and the view is driven through
 * the BoundariesNeedRerender, ZoomChanged and CloseRequested events.
 */
using solbeto;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Services;
using PelteVo;
using PelteVo.Core;
using PelteVo.Models;
using PelteVo.Services;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using Prism.Commands;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace solbeto.ViewModels
{
    public class ImageClassifierTestingViewModel : BindableBase, IDialogAware
    {
        private const string AI_BOUNDARY_SETTINGS_DIALOG_HOST = "AIBoundarySettingsDialogHost";
        /// <summary>
        /// Host for both the clear confirmation and the boundary-change confirmation in
        /// ConfirmBoundaryChangeAsync.
        /// </summary>
        private const string CLEAR_CONFIRM_DIALOG_HOST = "CCTVSettingsDialogHost";
        private const int PACKAGE_SMART = 4;
        private const int BOUNDARY_PIXEL_WIDTH = 640;
        private const int BOUNDARY_PIXEL_HEIGHT = 480;

        private readonly IEventAggregator _ea;
        private readonly IShopsRepository _repository;

        #region Dialog Properties

        private string _title = "ตั้งค่าขอบเขตการวิเคราะห์ของ AI";
        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        public event Action<IDialogResult> RequestClose;
        /// <summary>
        /// Raised by PerformSaveAsync once the settings are persisted, and by OnCancel.
        /// </summary>
        public event EventHandler CloseRequested;
        /// <summary>
        /// Raised after Boundries is replaced, cleared or remapped (Initialize,
        /// GenerateAutoBoundary, OnClear, SetZoom), so the overlay can be redrawn from it.
        /// </summary>
        public event EventHandler BoundariesNeedRerender;
        /// <summary>
        /// Raised after the zoom level or center actually changes, and once from Initialize with
        /// the restored zoom.
        /// </summary>
        public event EventHandler ZoomChanged;

        #endregion

        #region Bound Properties

        private ImageClassifierSetting _setting;
        public ImageClassifierSetting Setting
        {
            get => _setting;
            set => SetProperty(ref _setting, value);
        }

        /// <summary>
        /// Polygon vertices as two-element [x, y] lists in zoomed frame pixels, each kept within
        /// 0..639 and 0..479. Saving assigns this list itself to Setting.CheckBoundaries.
        /// </summary>
        public List<List<int>> Boundries { get; set; } = new List<List<int>>();
        /// <summary>
        /// The same vertices in view panel coordinates, each at the center of its frame pixel;
        /// RecomputeBoundryPoints rebuilds it from Boundries for a given panel size.
        /// </summary>
        public List<Point> BoundryPoints { get; set; } = new List<Point>();
        /// <summary>
        /// Once true, TryAddBoundaryPoint and TryClosePolygon refuse further edits until OnClear or
        /// RecomputeBoundryPoints resets it.
        /// </summary>
        public bool IsBoundryClosed { get; set; }

        private bool _checkInBoundries = true;
        /// <summary>
        /// Sent to the engine and saved as isCheckInBoundaries. A change recolors the overlay
        /// (green when true, red when false); SetProperty returns false on an equal value, so
        /// colors are only recomputed on a real change.
        /// </summary>
        public bool CheckInBoundries
        {
            get => _checkInBoundries;
            set
            {
                if (SetProperty(ref _checkInBoundries, value))
                {
                    UpdateColors();
                }
            }
        }

        public Color OutlineColor { get; private set; } = Color.FromArgb(255, 0, 255, 0);
        public Color FillColor { get; private set; } = Color.FromArgb(100, 0, 255, 0);

        private string _debugText = string.Empty;

        private bool _isDebugOverlayVisible;

        private bool _isDebugEnabled;
        /// <summary>
        /// The overlay visibility follows this flag. Turning it on starts the 500 ms detection
        /// timer; turning it off stops the timer and blanks the text. Setting the same value again
        /// does nothing because SetProperty reports no change.
        /// </summary>
        public bool IsDebugEnabled
        {
            get => _isDebugEnabled;
            set
            {
                if (!SetProperty(ref _isDebugEnabled, value)) return;

                IsDebugOverlayVisible = value;
                if (value)
                {
                    StartDebugTimer();
                }
                else
                {
                    StopDebugTimer();
                    DebugText = string.Empty;
                }
            }
        }

        public bool IsCapturingBackground
        {
            get => _isCapturingBackground;
            set => SetProperty(ref _isCapturingBackground, value);
        }

        private string _captureStatusText = string.Empty;
        public string CaptureStatusText
        {
            get => _captureStatusText;
            set => SetProperty(ref _captureStatusText, value);
        }

        #endregion

        #region Commands

        private DelegateCommand _saveCommand;
        /// <summary>
        /// The async lambda lets the command await the confirmation dialog before anything is
        /// applied or closed.
        /// </summary>
        public DelegateCommand SaveCommand => _saveCommand ?? (_saveCommand = new DelegateCommand(async () => await OnSaveAsync()));

        private DelegateCommand _cancelCommand;
        public DelegateCommand CancelCommand => _cancelCommand ?? (_cancelCommand = new DelegateCommand(OnCancel));

        private DelegateCommand _resetDefaultsCommand;
        public DelegateCommand ResetDefaultsCommand => _resetDefaultsCommand ?? (_resetDefaultsCommand = new DelegateCommand(OnResetDefaults));

        private DelegateCommand _clearCommand;
        public DelegateCommand ClearCommand => _clearCommand ?? (_clearCommand = new DelegateCommand(OnClear));

        private DelegateCommand _autoGenerateBoundaryCommand;
        /// <summary>
        /// Skips the boundary-required check and goes straight to the generated rectangle,
        /// background capture and save.
        /// </summary>
        public DelegateCommand AutoGenerateBoundaryCommand => _autoGenerateBoundaryCommand ?? (_autoGenerateBoundaryCommand = new DelegateCommand(async () => await RunAutoBoundaryAndSaveAsync()));


        #endregion

        /// <summary>
        /// Returns the current frame's image bytes. While it is null, background capture returns
        /// early and the debug tick reports waiting for a frame.
        /// </summary>
        public Func<byte[]> SnapshotProvider { get; set; }

        public ImageClassifierTestingViewModel(IEventAggregator ea, IShopsRepository repository)
        {
            _ea = ea;
            _repository = repository;
        }

        /// <summary>
        /// The order matters. Setting is loaded first, then the zoom is restored, and only then are
        /// raw points rebuilt from Boundries as it currently stands. Any loaded polygon must
        /// already be in Boundries, and the saved zoom must be in place so the raw mapping uses the
        /// frame it was drawn in.
        /// </summary>
        public void Initialize()
        {
            if (Setting == null)
            {
                // Show the current runtime config (persisted file when no engine
                // is running, else the engine's in-memory config).
                Setting = PelteVo.ImageRecognitionEngine.Instance == null
                    ? ImageClassifierConfigPersistence.Load() ?? new ImageClassifierSetting()
                    : PelteVo.ImageRecognitionEngine.Instance.Config;
            }
            // Setting can still be null here when the engine exists but its Config is null, so the
            // fallbacks give an unzoomed view centered on the 640x480 frame.
            _zoomLevel = ZoomProcessor.ClampZoom(Setting != null ? Setting.ZoomLevel : 1.0);
            _zoomCenterX = Setting != null ? Setting.ZoomCenterX : 320.0;
            _zoomCenterY = Setting != null ? Setting.ZoomCenterY : 240.0;
            // The center is adjusted in place for the clamped zoom level before anything reads it.
            ZoomProcessor.ClampCenter(_zoomLevel, ref _zoomCenterX, ref _zoomCenterY);
            RebuildRawBoundaryPoints();
            RaiseZoomProperties();
            ZoomChanged?.Invoke(this, EventArgs.Empty);
            UpdateColors();
            BoundariesNeedRerender?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Without this the DispatcherTimer keeps firing detection ticks after the dialog is gone.
        /// </summary>
        public void Shutdown()
        {
            StopDebugTimer();
        }

        /// <summary>
        /// Converts a click to a frame pixel and back to a snapped panel point. Example: on a
        /// 1280x960 panel, a click at (100, 50) gives a scale of 0.5, pixel (50, 25) and snapped
        /// point (101, 51). previousPoint stays default for the first vertex.
        /// </summary>
        public bool TryAddBoundaryPoint(double clickX, double clickY, double actualWidth, double actualHeight,
            out Point snappedPoint, out Point previousPoint)
        {
            snappedPoint = default;
            previousPoint = default;

            if (IsBoundryClosed)
            {
                return false;
            }

            if (actualWidth <= 0 || actualHeight <= 0)
            {
                return false;
            }

            const double EFFECTIVE_VIDEO_WIDTH = 640.0;
            const double EFFECTIVE_VIDEO_HEIGHT = 480.0;

            double scaleX = EFFECTIVE_VIDEO_WIDTH / actualWidth;
            double scaleY = EFFECTIVE_VIDEO_HEIGHT / actualHeight;

            // The cast truncates, and the clamp keeps clicks on the far right or bottom edge,
            // which would map to 640 or 480, inside the frame.
            int pixelX = (int)(clickX * scaleX);
            int pixelY = (int)(clickY * scaleY);

            pixelX = Math.Max(0, Math.Min(639, pixelX));
            pixelY = Math.Max(0, Math.Min(479, pixelY));

            // Boundaries are stored in ZOOMED space (BuildProcessView's frame space).
            Boundries.Add(new List<int> { pixelX, pixelY });

            // Also keep raw-space coords in sync for pixel-exact storage.
            ZoomProcessor.ZoomedToRaw(pixelX, pixelY, _zoomLevel, _zoomCenterX, _zoomCenterY,
                out double rawX, out double rawY);
            // Must stay index-aligned with Boundries, because RemapBoundariesFromRaw pairs the two
            // lists by position.
            _rawBoundaryPoints.Add(new double[] { rawX, rawY });

            // Adding 0.5 puts the marker in the middle of the snapped pixel rather than at its
            // top-left corner.
            double panelX = (pixelX + 0.5) / scaleX;
            double panelY = (pixelY + 0.5) / scaleY;

            snappedPoint = new Point(panelX, panelY);

            if (BoundryPoints.Count > 0)
            {
                previousPoint = BoundryPoints[BoundryPoints.Count - 1];
            }

            BoundryPoints.Add(snappedPoint);

            return true;
        }

        /// <summary>
        /// Needs at least three panel points. The first and last points are returned so the caller
        /// can draw the closing edge; Boundries itself is unchanged.
        /// </summary>
        public bool TryClosePolygon(out Point firstPoint, out Point lastPoint)
        {
            firstPoint = default;
            lastPoint = default;

            if (IsBoundryClosed)
            {
                return false;
            }

            if (BoundryPoints.Count < 3)
            {
                return false;
            }

            firstPoint = BoundryPoints[0];
            lastPoint = BoundryPoints[BoundryPoints.Count - 1];
            IsBoundryClosed = true;

            return true;
        }

        /// <summary>
        /// Resets _captureAborted first. Only a declined confirmation or zero successful captures
        /// set it. Early returns for a missing engine, an open polygon or a missing
        /// SnapshotProvider leave it false, so RunAutoBoundaryAndSaveAsync still goes on to save.
        /// </summary>
        public async Task CaptureBackgroundAfterCloseAsync()
        {
            _captureAborted = false;
            PelteVo.ImageRecognitionEngine engine = PelteVo.ImageRecognitionEngine.Instance;
            if (engine == null)
            {
                return;
            }

            if (!IsBoundryClosed || Boundries.Count < 3)
            {
                return;
            }

            if (SnapshotProvider == null)
            {
                return;
            }

            bool confirmed = await ConfirmBoundaryChangeAsync();
            if (!confirmed)
            {
                _captureAborted = true;
                return;
            }

            // Debug detection is paused for the capture and restarted in finally only if it was
            // running before.
            bool resumeTimer = IsDebugEnabled;
            StopDebugTimer();

            IsCapturingBackground = true;

            try
            {
                // Zoom and polygon are applied to the engine and persisted before the background
                // class is reset and retrained.
                engine.SetZoomAndBoundaries(_zoomLevel,
                    (int)Math.Round(_zoomCenterX),
                    (int)Math.Round(_zoomCenterY),
                    ConvertTo2DArray(Boundries), CheckInBoundries);

                if (Setting != null)
                {
                    CommitZoomToSetting();
                    Setting.CheckBoundaries = Boundries;
                    Setting.isCheckInBoundaries = CheckInBoundries;
                    ImageClassifierConfigPersistence.Save(Setting);
                }

                CaptureStatusText = "Resetting background...";
                // Old background samples are dropped before new ones are trained, on a worker
                // thread.
                await Task.Run(() => engine.RemoveClass("__background__"));

                int captured = 0;
                // Three attempts one second apart. An empty frame gets one retry after 500 ms, and
                // an attempt counts only if Train returns a result whose Status is not "error".
                // With two good frames the status reads "Background captured 2/3 ✓".
                for (int i = 1; i <= 3; i++)
                {
                    CaptureStatusText = string.Format("Capturing background {0}/{1}...", i, 3);
                    await Task.Delay(1000);

                    byte[] bytes = SnapshotProvider?.Invoke();
                    if (bytes == null || bytes.Length == 0)
                    {
                        CaptureStatusText = "Waiting for frame...";
                        await Task.Delay(500);
                        bytes = SnapshotProvider?.Invoke();
                    }

                    if (bytes != null && bytes.Length > 0)
                    {
                        TrainResult result = await Task.Run(() => engine.Train("__background__", bytes));
                        if (result != null && result.Status != "error")
                        {
                            captured++;
                        }
                    }
                }

                // Marks the capture as aborted so the auto flow does not save. The engine and file
                // already hold the new boundaries from the step above.
                if (captured == 0)
                {
                    _captureAborted = true;
                    CaptureStatusText = "Background capture failed — no frame from camera. Please retry.";
                    await Task.Delay(2000);
                    return;
                }

                CaptureStatusText = captured < 3 ? string.Format("Background captured {0}/{1} ✓", captured, 3) : "Background captured ✓";
                await Task.Delay(800);
            }
            catch (Exception ex)
            {
                CaptureStatusText = "Capture failed: " + ex.Message;
                await Task.Delay(1500);
            }
            finally
            {
                IsCapturingBackground = false;
                if (resumeTimer)
                {
                    StartDebugTimer();
                }
            }
        }

        /// <summary>
        /// Rebuilds the panel points for a new panel size and treats three or more vertices as
        /// closed. Example: on a 320x240 panel the scale is 2, so vertex (20, 20) becomes (10.25,
        /// 10.25).
        /// </summary>
        public void RecomputeBoundryPoints(double actualWidth, double actualHeight)
        {
            BoundryPoints.Clear();
            IsBoundryClosed = false;

            if (actualWidth <= 0 || actualHeight <= 0)
            {
                return;
            }

            const double EFFECTIVE_VIDEO_WIDTH = 640.0;
            const double EFFECTIVE_VIDEO_HEIGHT = 480.0;

            double scaleX = EFFECTIVE_VIDEO_WIDTH / actualWidth;
            double scaleY = EFFECTIVE_VIDEO_HEIGHT / actualHeight;

            foreach (List<int> boundary in Boundries)
            {
                double panelX = (boundary[0] + 0.5) / scaleX;
                double panelY = (boundary[1] + 0.5) / scaleY;
                BoundryPoints.Add(new Point(panelX, panelY));
            }

            if (BoundryPoints.Count >= 3)
            {
                IsBoundryClosed = true;
            }
        }

        /// <summary>
        /// Alpha 255 outline with alpha 100 fill gives a translucent area. These properties raise
        /// no change notification.
        /// </summary>
        private void UpdateColors()
        {
            if (CheckInBoundries)
            {
                OutlineColor = Color.FromArgb(255, 0, 255, 0);
                FillColor = Color.FromArgb(100, 0, 255, 0);
            }
            else
            {
                OutlineColor = Color.FromArgb(255, 255, 0, 0);
                FillColor = Color.FromArgb(100, 255, 0, 0);
            }
        }

        private async Task OnSaveAsync()
        {
            if (!IsBoundaryDefined())
            {
                ShowBoundaryRequiredDialog();
                return;
            }

            await PerformSaveAsync();
        }

        /// <summary>
        /// Both conditions are needed: three or more vertices alone do not count until the polygon
        /// is closed.
        /// </summary>
        private bool IsBoundaryDefined()
        {
            return Boundries != null && Boundries.Count >= 3 && IsBoundryClosed;
        }

        /// <summary>
        /// Only the string answer "isReTryBtn" runs the auto-generate path. Any other result,
        /// including a non-string, just returns.
        /// </summary>
        private void ShowBoundaryRequiredDialog()
        {
            Utility.Instance.ShowEDCConfirmDialogAsync(
                "Boundary required",
                "You need to define the detection boundary before saving.",
                "Manual Create",
                "Cancel",
                "Auto Create",
                AI_BOUNDARY_SETTINGS_DIALOG_HOST,
                async result =>
                {
                    if (!(result is string answer) || answer != "isReTryBtn")
                    {
                        return;
                    }

                    await RunAutoBoundaryAndSaveAsync();
                });
        }

        /// <summary>
        /// Overwrites any drawn polygon, captures the background, and saves unless the capture was
        /// declined or got no frame.
        /// </summary>
        private async Task RunAutoBoundaryAndSaveAsync()
        {
            GenerateAutoBoundary();
            await CaptureBackgroundAfterCloseAsync();
            if (_captureAborted)
            {
                return;
            }
            await PerformSaveAsync();
        }

        /// <summary>
        /// Builds a rectangle inset by 20 px in zoomed space: (20, 20), (620, 20), (620, 460), (20,
        /// 460). The raw copy is rebuilt from the current zoom, while BoundryPoints is left as it
        /// is.
        /// </summary>
        private void GenerateAutoBoundary()
        {
            Boundries = new List<List<int>>
            {
                new List<int> { AUTO_BOUNDARY_PADDING, AUTO_BOUNDARY_PADDING },
                new List<int> { 640 - AUTO_BOUNDARY_PADDING, AUTO_BOUNDARY_PADDING },
                new List<int> { 640 - AUTO_BOUNDARY_PADDING, 480 - AUTO_BOUNDARY_PADDING },
                new List<int> { AUTO_BOUNDARY_PADDING, 480 - AUTO_BOUNDARY_PADDING }
            };
            IsBoundryClosed = true;
            RebuildRawBoundaryPoints();
            BoundariesNeedRerender?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Resolves to true without asking when the change was already acknowledged, no engine
        /// config exists, the framing is unchanged, or only background samples exist. For example,
        /// counts of {"__background__": 3, "cat": 5, "dog": 0} make otherClassCount 1, which shows
        /// the dialog.
        /// </summary>
        private Task<bool> ConfirmBoundaryChangeAsync()
        {
            if (_boundaryChangeAcknowledged)
            {
                return Task.FromResult(true);
            }

            PelteVo.ImageRecognitionEngine engine = PelteVo.ImageRecognitionEngine.Instance;
            if (engine == null || engine.Config == null)
            {
                return Task.FromResult(true);
            }

            if (!HasFrameChanged(engine.Config))
            {
                return Task.FromResult(true);
            }

            Dictionary<string, int> counts = engine.GetClassCounts() ?? new Dictionary<string, int>();
            int otherClassCount = counts.Count(kv => kv.Key != "__background__" && kv.Value > 0);

            if (otherClassCount == 0)
            {
                _boundaryChangeAcknowledged = true;
                return Task.FromResult(true);
            }

            // The TaskCompletionSource turns the callback-style dialog into an awaitable result.
            // Cancelling does not set the acknowledged flag, so the next save asks again.
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
            Utility.Instance.ShowConfirmDialog(
                "AIBoundaryChangedTitle".Translate(),
                string.Format("AIBoundaryChangedContent".Translate(), otherClassCount),
                "DialogConfirmBtn".Translate(),
                "DialogCancelBtn".Translate(),
                CLEAR_CONFIRM_DIALOG_HOST,
                confirmed =>
                {
                    if (confirmed)
                    {
                        _boundaryChangeAcknowledged = true;
                    }
                    tcs.TrySetResult(confirmed);
                });
            return tcs.Task;
        }

        /// <summary>
        /// Compares the pending framing with the engine's config. Centers are rounded like
        /// CommitZoomToSetting stores them, and the zoom uses a 0.001 tolerance, so a value saved
        /// after 3-decimal rounding, off by at most 0.0005, still matches. Boundaries must match in
        /// count, order and every coordinate.
        /// </summary>
        private bool HasFrameChanged(ImageClassifierSetting current)
        {
            if (Math.Abs(current.ZoomLevel - _zoomLevel) > 0.001) return true;
            if (current.ZoomCenterX != (int)Math.Round(_zoomCenterX)) return true;
            if (current.ZoomCenterY != (int)Math.Round(_zoomCenterY)) return true;
            if (current.isCheckInBoundaries != CheckInBoundries) return true;

            List<List<int>> savedBoundaries = current.CheckBoundaries ?? new List<List<int>>();
            List<List<int>> currentBoundaries = Boundries ?? new List<List<int>>();

            if (savedBoundaries.Count != currentBoundaries.Count)
            {
                return true;
            }

            for (int i = 0; i < savedBoundaries.Count; i++)
            {
                List<int> a = savedBoundaries[i];
                List<int> b = currentBoundaries[i];
                if (a == null || b == null || a.Count != b.Count)
                {
                    return true;
                }
                for (int j = 0; j < a.Count; j++)
                {
                    if (a[j] != b[j])
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Runs in this order: confirm, validate, apply to the engine, persist, wait 200 ms, raise
        /// CloseRequested. Any failed step returns before the dialog closes.
        /// </summary>
        private async Task PerformSaveAsync()
        {
            bool confirmed = await ConfirmBoundaryChangeAsync();
            if (!confirmed)
            {
                return;
            }

            if (Setting != null)
            {
                List<string> invalid = new List<string>();
                // Every non-positive parameter is collected so a single warning lists them all as
                // bullets.
                if (Setting.PcaDim <= 0) invalid.Add("PCA dim");
                if (Setting.MaxSamplesPerClass <= 0) invalid.Add("Max samples / class");
                if (Setting.KNeighbors <= 0) invalid.Add("K neighbors");
                if (Setting.AugmentationPerImage <= 0) invalid.Add("Augmentation / image");
                if (Setting.DistanceThreshold <= 0) invalid.Add("Distance threshold");
                if (Setting.ConfidenceThreshold <= 0) invalid.Add("Confidence threshold");

                if (invalid.Count > 0)
                {
                    MessageBox.Show(
                        "The following parameter(s) must be greater than 0:\n\n• " + string.Join("\n• ", invalid),
                        "Invalid parameters",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }
            }

            PelteVo.ImageRecognitionEngine engine = PelteVo.ImageRecognitionEngine.Instance;

            if (engine != null)
            {
                engine.SetZoomAndBoundaries(_zoomLevel,
                    (int)Math.Round(_zoomCenterX),
                    (int)Math.Round(_zoomCenterY),
                    ConvertTo2DArray(Boundries), CheckInBoundries);
            }

            if (Setting != null)
            {
                CommitZoomToSetting();
                Setting.CheckBoundaries = Boundries;
                Setting.isCheckInBoundaries = CheckInBoundries;
                ImageClassifierConfigPersistence.Save(Setting);
            }

            await Task.Delay(200);

            CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        private void OnCancel()
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// SetProperty ignores an equal reference, so Setting is set to null and then back to the
        /// same instance to make bindings re-read every field after ResetToDefaults.
        /// </summary>
        private void OnResetDefaults()
        {
            if (Setting == null)
            {
                return;
            }

            Setting.ResetToDefaults();
            // Reassign to trigger a full bound-view refresh.
            var current = Setting;
            Setting = null;
            Setting = current;
        }

        /// <summary>
        /// After confirmation, the zoomed, panel and raw vertex lists are all emptied and the
        /// polygon is reopened. Removing the background class runs on a worker thread without being
        /// awaited, and the engine keeps its boundaries until the next save.
        /// </summary>
        private void OnClear()
        {
            Utility.Instance.ShowConfirmDialog(
                "Clear".Translate() ?? "",
                "AreYouSure".Translate() ?? "",
                "DialogConfirmBtn".Translate() ?? "",
                "DialogCancelBtn".Translate() ?? "",
                CLEAR_CONFIRM_DIALOG_HOST,
                result =>
                {
                    if (!result) return;

                    Boundries.Clear();
                    BoundryPoints.Clear();
                    _rawBoundaryPoints.Clear();
                    IsBoundryClosed = false;
                    BoundariesNeedRerender?.Invoke(this, EventArgs.Empty);

                    PelteVo.ImageRecognitionEngine engine = PelteVo.ImageRecognitionEngine.Instance;
                    if (engine != null)
                    {
                        Task.Run(() => engine.RemoveClass("__background__"));
                    }
                });
        }

        /// <summary>
        /// Calling it again while a timer exists does nothing. The error count restarts at zero,
        /// and ticks run on the dispatcher thread that created the timer.
        /// </summary>
        private void StartDebugTimer()
        {
            if (_debugTimer != null)
            {
                return;
            }

            _debugErrorCount = 0;
            _debugTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(500)
            };
            _debugTimer.Tick += OnDebugTick;
            _debugTimer.Start();
        }

        /// <summary>
        /// Unhooks the handler and drops the timer so StartDebugTimer can create a fresh one.
        /// </summary>
        private void StopDebugTimer()
        {
            if (_debugTimer == null)
            {
                return;
            }

            _debugTimer.Stop();
            _debugTimer.Tick -= OnDebugTick;
            _debugTimer = null;
        }

        /// <summary>
        /// Ticks that arrive while a detection is still running are skipped. Detection runs on a
        /// worker thread, and IsDebugEnabled is checked again both there and after the await
        /// because it can be turned off meanwhile.
        /// </summary>
        private async void OnDebugTick(object sender, EventArgs e)
        {
            if (_debugTickInFlight) return;
            _debugTickInFlight = true;
            try
            {
                PelteVo.ImageRecognitionEngine engine = PelteVo.ImageRecognitionEngine.Instance;
                if (engine == null)
                {
                    DebugText = "Engine not ready";
                    return;
                }

                byte[] bytes = SnapshotProvider?.Invoke();
                if (bytes == null)
                {
                    DebugText = "Waiting for frame...";
                    return;
                }

                DetectionResult result = null;
                string error = null;
                await Task.Run(() =>
                {
                    try
                    {
                        if (IsDebugEnabled)
                        {
                            result = engine.DetectObjects(bytes);
                        }
                    }
                    catch (Exception ex)
                    {
                        error = ex.Message;
                    }
                });

                // Counters & errors mutate here on the UI thread
                // (this async void continuation).
                if (error != null)
                {
                    // Counts consecutive failures only, since a successful tick resets the count.
                    // On the fifth failure debug is switched off, and that stops the timer through
                    // the property setter.
                    _debugErrorCount++;
                    if (_debugErrorCount >= DEBUG_MAX_ERRORS)
                    {
                        DebugText = "Debug stopped: " + error;
                        if (IsDebugEnabled)
                        {
                            IsDebugEnabled = false;
                        }
                    }
                    else
                    {
                        DebugText = "Error: " + error;
                    }
                    return;
                }

                _debugErrorCount = 0;
                if (IsDebugEnabled)
                {
                    if (result == null)
                    {
                        DebugText = "No match";
                        return;
                    }

                    // Example: "cat\nConf: 0.87\nDist: 1.23".
                    DebugText = string.Format("{0}\nConf: {1:F2}\nDist: {2:F2}", result.ClassName, result.Score, result.MeanDistance);
                }
            }
            catch (Exception ex)
            {
                DebugText = "Error: " + ex.Message;
            }
            finally
            {
                _debugTickInFlight = false;
            }
        }

        /// <summary>
        /// Turns each [x, y] list into an int[2] row of the jagged array the engine takes.
        /// </summary>
        private static int[][] ConvertTo2DArray(List<List<int>> polygon)
        {
            return polygon.Select(row => row.ToArray()).ToArray();
        }

        #region IDialogAware

        public void OnDialogOpened(IDialogParameters parameters)
        {
        }

        public bool CanCloseDialog()
        {
            // The dialog never vetoes closing.
            return true;
        }

        public void OnDialogClosed()
        {
        }

        #endregion

        public bool IsDebugOverlayVisible
        {
            get => _isDebugOverlayVisible;
            set => SetProperty(ref _isDebugOverlayVisible, value);
        }

        public string DebugText
        {
            get => _debugText;
            set => SetProperty(ref _debugText, value);
        }

        private DispatcherTimer _debugTimer;
        private bool _debugTickInFlight;
        private int _debugErrorCount;
        /// <summary>
        /// Number of consecutive failed debug ticks before debug is switched off.
        /// </summary>
        private const int DEBUG_MAX_ERRORS = 5;

        private bool _isCapturingBackground;
        /// <summary>
        /// Set by CaptureBackgroundAfterCloseAsync and read by RunAutoBoundaryAndSaveAsync to skip
        /// the save.
        /// </summary>
        private bool _captureAborted;

        #region Zoom

        private const int AUTO_BOUNDARY_PADDING = 20;
        /// <summary>
        /// Once set true it stays true for the life of this view model, so the boundary-change
        /// dialog appears at most once after being confirmed.
        /// </summary>
        private bool _boundaryChangeAcknowledged;

        private double _zoomLevel = 1.0;
        /// <summary>
        /// The zoom center is in raw frame pixels, and 320, 240 is the middle of the 640x480 frame.
        /// </summary>
        private double _zoomCenterX = 320.0;
        private double _zoomCenterY = 240.0;

        // Raw-space boundary storage for pixel-exact save + zoom remapping.
        private readonly List<double[]> _rawBoundaryPoints = new List<double[]>();

        public double ZoomLevel => _zoomLevel;

        public double ZoomCenterX => _zoomCenterX;

        public double ZoomCenterY => _zoomCenterY;

        public bool IsZoomed => ZoomProcessor.IsZoomed(_zoomLevel);

        /// <summary>
        /// One decimal place, so after two zoom-ins 1.5625 shows as "1.6x".
        /// </summary>
        public string ZoomDisplayText => _zoomLevel.ToString("0.0") + "x";

        /// <summary>
        /// Clamps and applies the zoom state, remaps the boundaries and
        /// notifies subscribers.
        /// </summary>
        public void SetZoom(double newZoom, double newCx, double newCy)
        {
            newZoom = ZoomProcessor.ClampZoom(newZoom);
            ZoomProcessor.ClampCenter(newZoom, ref newCx, ref newCy);

            // Changes smaller than 0.0001 in zoom or 0.01 px in center are ignored, so no events
            // fire.
            if (Math.Abs(newZoom - _zoomLevel) < 0.0001
                && Math.Abs(newCx - _zoomCenterX) < 0.01
                && Math.Abs(newCy - _zoomCenterY) < 0.01)
            {
                return;
            }

            _zoomLevel = newZoom;
            _zoomCenterX = newCx;
            _zoomCenterY = newCy;

            // Remapping happens before the events so handlers already see the new Boundries.
            RemapBoundariesFromRaw();
            RaiseZoomProperties();
            ZoomChanged?.Invoke(this, EventArgs.Empty);
            BoundariesNeedRerender?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Zoom around a zoomed-space anchor point (e.g. the mouse position)
        /// so the point under the cursor stays put.
        /// </summary>
        public void ZoomTowards(double zx, double zy, double factor)
        {
            // With the mapping this formula inverts, zoomed = (raw − center) × zoom + 320.
            // Example: zooming from 1 to 2 at anchor (480, 240) with center (320, 240) finds raw
            // 480 under the anchor, so newCx = 480 − 240 + 160 = 400. Raw 480 then maps to (480 −
            // 400) × 2 + 320 = 480, so it stays under the cursor.
            double newZoom = ZoomProcessor.ClampZoom(_zoomLevel * factor);
            // The raw point currently under the anchor must map back to it.
            ZoomProcessor.ZoomedToRaw(zx, zy, _zoomLevel, _zoomCenterX, _zoomCenterY,
                out double rawX, out double rawY);
            double newCx = rawX - zx / newZoom + 320.0 / newZoom;
            double newCy = rawY - zy / newZoom + 240.0 / newZoom;
            SetZoom(newZoom, newCx, newCy);
        }

        /// <summary>
        /// Does nothing at 1x. A zoomed-pixel delta divided by the zoom gives the raw shift, so at
        /// 2x a dzx of 160 moves the center 80 raw pixels toward smaller x.
        /// </summary>
        public void PanByZoomedPixels(double dzx, double dzy)
        {
            if (!IsZoomed)
            {
                return;
            }
            SetZoom(_zoomLevel,
                _zoomCenterX - dzx / _zoomLevel,
                _zoomCenterY - dzy / _zoomLevel);
        }

        /// <summary>
        /// Recompute the zoomed-space Boundries from the raw-space master list
        /// so the overlay stays aligned with the video after a zoom/pan change.
        /// </summary>
        private void RemapBoundariesFromRaw()
        {
            // Pairs vertices by index and stops at the shorter list. Results are rounded and
            // clamped, so a vertex outside the zoomed view is pinned to the frame edge while its
            // raw copy stays exact.
            if (Boundries == null)
            {
                return;
            }
            int count = Math.Min(Boundries.Count, _rawBoundaryPoints.Count);
            for (int i = 0; i < count; i++)
            {
                ZoomProcessor.RawToZoomed(_rawBoundaryPoints[i][0], _rawBoundaryPoints[i][1],
                    _zoomLevel, _zoomCenterX, _zoomCenterY, out double zx, out double zy);
                Boundries[i][0] = Math.Max(0, Math.Min(639, (int)Math.Round(zx)));
                Boundries[i][1] = Math.Max(0, Math.Min(479, (int)Math.Round(zy)));
            }
        }

        /// <summary>
        /// Rebuild the raw-space master boundary list from the current
        /// zoomed-space Boundries (after load/edits while zoomed).
        /// </summary>
        public void RebuildRawBoundaryPoints()
        {
            // Uses the current zoom, so it must run while Boundries is still in the zoom it was
            // drawn under.
            _rawBoundaryPoints.Clear();
            if (Boundries == null)
            {
                return;
            }
            foreach (List<int> b in Boundries)
            {
                ZoomProcessor.ZoomedToRaw(b[0], b[1], _zoomLevel, _zoomCenterX, _zoomCenterY,
                    out double rawX, out double rawY);
                _rawBoundaryPoints.Add(new double[] { rawX, rawY });
            }
        }

        /// <summary>
        /// Rounding here matches what HasFrameChanged compares against, so saving an unchanged
        /// framing is not later seen as a change.
        /// </summary>
        private void CommitZoomToSetting()
        {
            if (Setting == null)
            {
                return;
            }
            Setting.ZoomLevel = Math.Round(_zoomLevel, 3);
            Setting.ZoomCenterX = (int)Math.Round(_zoomCenterX);
            Setting.ZoomCenterY = (int)Math.Round(_zoomCenterY);
        }

        /// <summary>
        /// Refreshes the bindings that depend on the zoom level.
        /// </summary>
        private void RaiseZoomProperties()
        {
            RaisePropertyChanged(nameof(ZoomLevel));
            RaisePropertyChanged(nameof(IsZoomed));
            RaisePropertyChanged(nameof(ZoomDisplayText));
        }

        private DelegateCommand _zoomInCommand;
        private DelegateCommand _zoomOutCommand;
        private DelegateCommand _zoomResetCommand;

        /// <summary>
        /// Zooms around the frame center. 0.8 is the inverse of 1.25, so zooming in then out
        /// returns to the same level unless clamping intervened.
        /// </summary>
        public DelegateCommand ZoomInCommand => _zoomInCommand ?? (_zoomInCommand = new DelegateCommand(() => ZoomTowards(320.0, 240.0, 1.25)));
        public DelegateCommand ZoomOutCommand => _zoomOutCommand ?? (_zoomOutCommand = new DelegateCommand(() => ZoomTowards(320.0, 240.0, 0.8)));
        public DelegateCommand ZoomResetCommand => _zoomResetCommand ?? (_zoomResetCommand = new DelegateCommand(() => SetZoom(1.0, 320.0, 240.0)));

        /// <summary>
        /// A quarter of the 640-pixel frame width per pan step, measured in zoomed pixels.
        /// </summary>
        private const double PAN_STEP_ZOOMED_PX = 160.0;

        private DelegateCommand<string> _panCommand;
        public DelegateCommand<string> PanCommand => _panCommand ?? (_panCommand = new DelegateCommand<string>(OnPan));

        /// <summary>
        /// "Left" passes a positive delta, which moves the center toward smaller x. Strings other
        /// than the four directions are ignored.
        /// </summary>
        private void OnPan(string direction)
        {
            switch (direction)
            {
                case "Left":
                    PanByZoomedPixels(PAN_STEP_ZOOMED_PX, 0.0);
                    break;
                case "Right":
                    PanByZoomedPixels(-PAN_STEP_ZOOMED_PX, 0.0);
                    break;
                case "Up":
                    PanByZoomedPixels(0.0, PAN_STEP_ZOOMED_PX);
                    break;
                case "Down":
                    PanByZoomedPixels(0.0, -PAN_STEP_ZOOMED_PX);
                    break;
            }
        }

        #endregion

    }
}
