/*
 * Code-behind for a training screen that plays a live camera preview through LibVLC, adds training
 * samples for the selected class by running view-model commands, shows trained or product images
 * in a zoom dialog, and draws the engine's check boundary over the preview. StartCamera loads
 * _cameraSetting and sets _mediaPlayer and _previewRotate180. TakeSnapshot reads those fields, and
 * its frames feed both a 500 ms debug loop that runs detection and the view model through
 * CaptureFrameFromCamera. Loaded must start the camera before the panel width and overlay steps,
 * which reuse or require the loaded setting. Unloaded stops the timer and then the camera.
 */
using LibVLCSharp.Shared;
using PelteVo;
using PelteVo.Core;
using PelteVo.Models;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Threading.Tasks;

using solbeto.ViewModels;
using solbeto.Model;

using solbeto.Helper;
using OpenCvSharp;
using System.Windows.Threading;
using PelteVo.Services;
using System.Windows.Input;
using System.Windows.Shapes;

namespace solbeto.Views
{
    public partial class ImageClassifierTrainingView : UserControl
    {
        /// <summary>
        /// Set by StartCamera from the camera setting; decides both the VLC transform filter and
        /// whether TakeSnapshot rotates frames back before returning them.
        /// </summary>
        private bool _previewRotate180;
        private LibVLC _libVLC;
        private LibVLCSharp.Shared.MediaPlayer _mediaPlayer;
        /// <summary>
        /// Loaded by StartCamera; reused by RestorePreviewPanelWidth and required by
        /// DrawBoundaryOverlay, which returns early while it is null.
        /// </summary>
        private ImageClassifierSetting _cameraSetting;
        private DispatcherTimer _debugTimer;
        /// <summary>
        /// Guards the async tick handler so a tick that fires while detection is still awaited
        /// returns at once instead of starting a second detection.
        /// </summary>
        private bool _debugTickInFlight;
        /// <summary>
        /// Counts consecutive detection failures only; a successful detection resets it to zero,
        /// and reaching DEBUG_MAX_ERRORS stops the timer.
        /// </summary>
        private int _debugErrorCount;
        private const int DEBUG_MAX_ERRORS = 5;
        /// <summary>
        /// True during the debounce delay of AddSampleButton_Click, so further clicks in that
        /// window are dropped rather than queued.
        /// </summary>
        private bool _addSampleClickInFlight;
        private const int ADD_SAMPLE_DEBOUNCE_MS = 300;

        public List<List<System.Windows.Point>> boundry_points = new List<List<System.Windows.Point>>();
        public bool check_in_boundries = true;
        public Color outline = Color.FromArgb(255, 0, 255, 0);
        public Color fill = Color.FromArgb(100, 0, 255, 0);

        public ImageClassifierTrainingView()
        {
            InitializeComponent();
            // Loads the font family named in application settings from the Fonts folder packaged
            // with the application assembly.
            FontFamily = new FontFamily(new Uri("pack://application:,,,/OBLAREX;component"), @"./Fonts/#" + Properties.Settings.Default.FontFamily);
            // Lets the Focus call in UserControl_Loaded take keyboard focus.
            Focusable = true;
        }

        private void ScrollViewer_ManipulationBoundaryFeedback(object sender, ManipulationBoundaryFeedbackEventArgs e)
        {
            // Marking the feedback handled stops WPF from shifting the window when a touch pan
            // reaches the end of the scroll range.
            e.Handled = true;
        }

        /// <summary>
        /// The Train button lives inside a ListViewItem. Select that item
        /// when the button is clicked.
        /// </summary>
        private void TrainButton_Click(object sender, RoutedEventArgs e)
        {
            DependencyObject dep = sender as DependencyObject;
            // Walks up the visual tree from the clicked button until it reaches its ListViewItem
            // container, or stops at the root with null if there is none.
            while (dep != null && !(dep is ListViewItem))
            {
                dep = VisualTreeHelper.GetParent(dep);
            }
            if (dep is ListViewItem item)
            {
                item.IsSelected = true;
            }
        }

        /// <summary>
        /// Single-sample capture from the left-panel button. Runs the
        /// train command for the selected class.
        ///
        /// Debounced: 300ms delay + guard prevents rapid-fire. Button pulse
        /// animation fires on click for visual feedback.
        /// </summary>
        private async void AddSampleButton_Click(object sender, RoutedEventArgs e)
        {
            // The flag is set before the first await, so a second click on the UI thread sees it
            // and returns; the finally block clears it even when no view model is bound.
            if (_addSampleClickInFlight) return;
            _addSampleClickInFlight = true;

            try
            {
                AnimateClickFeedback(sender as Button);
                // The selected class is read after this delay, so a selection change made during
                // the 300 ms wait decides which class gets the sample.
                await Task.Delay(ADD_SAMPLE_DEBOUNCE_MS);

                var vm = this.DataContext as ImageClassifierTrainingViewModel;
                if (vm == null) return;
                var selectedClass = vm.SelectedClassEntry;
                if (vm.TrainClassCommand != null && vm.TrainClassCommand.CanExecute(selectedClass))
                {
                    vm.TrainClassCommand.Execute(selectedClass);
                }
            }
            finally
            {
                _addSampleClickInFlight = false;
            }
        }

        /// <summary>
        /// Three-sample collection button. Runs the auto-train-three command
        /// for the selected class. Button pulse animation fires on click for
        /// visual feedback.
        /// </summary>
        private void AddThreeSamplesButton_Click(object sender, RoutedEventArgs e)
        {
            // No debounce here; each click that passes CanExecute runs the command.
            AnimateClickFeedback(sender as Button);

            var vm = this.DataContext as ImageClassifierTrainingViewModel;
            if (vm == null) return;
            var selectedClass = vm.SelectedClassEntry;
            if (vm.AutoTrainThreeCommand != null && vm.AutoTrainThreeCommand.CanExecute(selectedClass))
            {
                vm.AutoTrainThreeCommand.Execute(selectedClass);
            }
        }

        /// <summary>
        /// Scale pulse animation on a button for click feedback.
        /// </summary>
        private void AnimateClickFeedback(Button btn)
        {
            if (btn == null) return;
            // Works only when the button's RenderTransform is a ScaleTransform set elsewhere; any
            // other transform or none skips the animation silently.
            var scale = btn.RenderTransform as ScaleTransform;
            if (scale == null) return;

            // Animates from the current scale down to 0.80 in 120 ms and back again, so one pulse
            // takes 240 ms and ends at its starting size.
            var anim = new System.Windows.Media.Animation.DoubleAnimation
            {
                To = 0.80,
                Duration = TimeSpan.FromMilliseconds(120),
                AutoReverse = true,
                EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
            };
            // The same animation object drives both axes so they shrink and grow together;
            // starting it again replaces a pulse that is still running.
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, anim);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, anim);
        }

        /// <summary>
        /// Click on a trained-image thumbnail. Loads the matching PNG from disk
        /// at full resolution and shows it in the shared ImageZoom dialog host.
        /// </summary>
        private void TrainedImage_Click(object sender, MouseButtonEventArgs e)
        {
            try
            {
                var fe = sender as FrameworkElement;
                if (fe == null) return;
                var item = fe.DataContext as ImageClassifierTrainingViewModel.TrainedImageItem;
                if (item == null) return;

                // A missing file, an empty path or a decode failure all return null here, never an
                // exception.
                var fullBitmap = LoadFullImage(item.FilePath);
                if (fullBitmap == null)
                {
                    // Fall back to the thumbnail if the file can't be read
                    fullBitmap = item.Thumbnail;
                }

                ShowZoomDialog(fullBitmap);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Failed to open zoom image dialog: " + ex.Message);
            }
        }

        /// <summary>
        /// Click on a product thumbnail (left panel). Shows the remote
        /// product image (imageUrl) in the zoom dialog.
        /// </summary>
        private void ProductImage_Click(object sender, MouseButtonEventArgs e)
        {
            try
            {
                var fe = sender as FrameworkElement;
                if (fe == null) return;
                var item = fe.DataContext as ImageClassifierTrainingViewModel.ClassifierClassAndToggleDelete;
                if (item == null || item.Class == null) return;
                var url = item.Class.imageUrl;
                if (string.IsNullOrEmpty(url)) return;

                // If the cache yields no image, ShowZoomDialog returns without opening anything.
                var bitmap = ImageCache.Get(url);
                ShowZoomDialog(bitmap);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Failed to open product zoom image dialog: " + ex.Message);
            }
        }

        /// <summary>
        /// Shows an ImageSource in a zoom dialog (white card + X close badge).
        /// Reuses the same DialogHost as the CCTV settings view.
        /// </summary>
        private void ShowZoomDialog(ImageSource img)
        {
            // A null source means nothing to show, so no dialog opens.
            if (img == null) return;

            var img2 = new Image
            {
                Source = img,
                Stretch = Stretch.Uniform,
                MaxWidth = 640,
                MaxHeight = 640,
                Margin = new Thickness(8)
            };

            var card = new Border
            {
                Background = Brushes.White,
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(8),
                Cursor = System.Windows.Input.Cursors.Hand,
                Child = img2,
                ToolTip = "Click to close"
            };
            // Clicking anywhere on the card closes the dialog.
            card.MouseLeftButtonUp += (s, args) => CloseZoomDialog();

            var closeGlyph_preview = new MaterialDesignThemes.Wpf.PackIcon
            {
                Kind = MaterialDesignThemes.Wpf.PackIconKind.Close,
                Width = 22,
                Height = 22,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            var closeBadge = new Border
            {
                Width = 34,
                Height = 34,
                Margin = new Thickness(8),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Background = new SolidColorBrush(Color.FromArgb(0xB0, 0x00, 0x00, 0x00)),
                CornerRadius = new CornerRadius(17),
                Cursor = System.Windows.Input.Cursors.Hand,
                Child = closeGlyph_preview,
                ToolTip = "Close"
            };
            // The badge handles its own click and marks it handled, so the event goes no further
            // up the element tree.
            closeBadge.MouseLeftButtonUp += (s, args) => { args.Handled = true; CloseZoomDialog(); };

            var host = new Grid();
            host.Children.Add(card);
            // Added after the card so it draws on top, pinned to the card's top-left corner.
            host.Children.Add(closeBadge);

            // The task DialogHost.Show returns is not awaited, so this method returns while the
            // dialog is still open.
            MaterialDesignThemes.Wpf.DialogHost.Show(host, "CCTVSettingsDialogHost");
        }

        private void CloseZoomDialog()
        {
            // Close is called only while a dialog is open on that host identifier, so a second
            // click after closing does nothing.
            if (MaterialDesignThemes.Wpf.DialogHost.IsDialogOpen("CCTVSettingsDialogHost"))
            {
                MaterialDesignThemes.Wpf.DialogHost.Close("CCTVSettingsDialogHost");
            }
        }

        /// <summary>
        /// Loads an image from disk at full resolution into a frozen BitmapImage.
        /// Returns null if the file is missing or unreadable.
        /// </summary>
        private static BitmapImage LoadFullImage(string filePath)
        {
            try
            {
                if (string.IsNullOrEmpty(filePath) || !System.IO.File.Exists(filePath)) return null;
                // Reading the whole file into memory first means the image keeps no handle on the
                // file after loading.
                var bytes = System.IO.File.ReadAllBytes(filePath);
                var bmp = new BitmapImage();
                using (var ms = new System.IO.MemoryStream(bytes))
                {
                    bmp.BeginInit();
                    // OnLoad decodes all pixels during EndInit, which lets the memory stream be
                    // disposed as soon as the using block ends.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.StreamSource = ms;
                    bmp.EndInit();
                }
                // Freezing makes the bitmap read-only and usable from threads other than the one
                // that created it.
                bmp.Freeze();
                return bmp;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Failed to load full image " + filePath + ": " + ex.Message);
                return null;
            }
        }

        private void ClassList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var viewModel = this.DataContext as ImageClassifierTrainingViewModel;
            var lv = sender as ListView;
            if (viewModel == null || lv == null) return;

            var item = lv.SelectedItem as ImageClassifierTrainingViewModel.ClassifierClassAndToggleDelete;
            // Items flagged as load-more entries are list controls rather than classes, so
            // selecting one does not change the trained-image panel.
            if (item == null || item.IsLoadMore) return;

            // Show trained samples for whichever class is currently highlighted.
            viewModel.ShowTrainedImages(item);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            Focus();
            // Runs first because it loads _cameraSetting, which the panel width and boundary
            // overlay steps use.
            StartCamera();
            RestorePreviewPanelWidth();
            DrawBoundaryOverlay();
            StartDebugTimer();

            // Let the view model capture frames from the camera preview.
            if (DataContext is ImageClassifierTrainingViewModel vm)
            {
                // Gives the view model a delegate to this view's TakeSnapshot, which returns PNG
                // bytes, or null when no frame is available.
                vm.CaptureFrameFromCamera = TakeSnapshot;
            }
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Stopping the timer before the camera keeps new ticks from calling TakeSnapshot while
            // the player is being torn down.
            StopDebugTimer();
            StopCamera();
        }

        private void RestorePreviewPanelWidth()
        {
            try
            {
                // Uses the setting StartCamera already loaded, and reads the file again only if
                // that left it null.
                var setting = _cameraSetting ?? ImageClassifierConfigPersistence.Load();
                if (setting == null) return;
                double saved = setting.trainingPreviewPanelWidth;
                // A stored width outside the column's MinWidth to MaxWidth range, such as an unset
                // zero, is ignored and the layout width stays.
                if (saved >= PreviewColumn.MinWidth && saved <= PreviewColumn.MaxWidth)
                {
                    PreviewColumn.Width = new System.Windows.GridLength(saved);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to restore preview panel width: " + ex.Message);
            }
        }

        private void PreviewResizeThumb_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            // Drag left = decrease width (reveal more ListView), drag right = increase width (reveal more camera)
            double newWidth = PreviewColumn.ActualWidth - e.HorizontalChange;
            // An out-of-range width is skipped rather than clamped, so the column holds its last
            // in-range width until the drag comes back into range.
            if (newWidth >= PreviewColumn.MinWidth && newWidth <= PreviewColumn.MaxWidth)
            {
                PreviewColumn.Width = new System.Windows.GridLength(newWidth);
            }
        }

        private void PreviewResizeThumb_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            try
            {
                // Loads the current file so saving changes only the width field and writes back
                // the other stored values unchanged.
                var setting = ImageClassifierConfigPersistence.Load();
                if (setting == null) return;
                setting.trainingPreviewPanelWidth = PreviewColumn.ActualWidth;
                ImageClassifierConfigPersistence.Save(setting);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to save preview panel width: " + ex.Message);
            }
        }

        private void StartDebugTimer()
        {
            // Already running, so a second Loaded does not add a second timer or handler.
            if (_debugTimer != null) return;
            _debugErrorCount = 0;
            _debugTimer = new DispatcherTimer();
            _debugTimer.Interval = TimeSpan.FromMilliseconds(500);
            _debugTimer.Tick += OnDebugTick;
            _debugTimer.Start();
        }

        private void StopDebugTimer()
        {
            if (_debugTimer == null) return;
            _debugTimer.Stop();
            _debugTimer.Tick -= OnDebugTick;
            // Clearing the field lets a later StartDebugTimer create a new timer, for example
            // after the control is loaded again.
            _debugTimer = null;
        }

        private async void OnDebugTick(object sender, EventArgs e)
        {
            if (_debugTickInFlight) return;
            _debugTickInFlight = true;

            try
            {
                var engine = ImageRecognitionEngine.Instance;
                if (engine == null)
                {
                    DebugTextBlock.Text = "Engine not ready";
                    return;
                }

                // The snapshot is taken on the UI thread and may block it for up to about 200 ms
                // while TakeSnapshot waits for the file.
                byte[] pngBytes = TakeSnapshot();
                if (pngBytes == null)
                {
                    DebugTextBlock.Text = "Waiting for frame...";
                    return;
                }

                DetectionResult result = null;
                string errorMsg = null;
                // Detection runs on a worker thread. The result and any error message come back
                // through captured locals and are read only after the await, on the UI thread.
                await Task.Run(() =>
                {
                    try
                    {
                        result = engine.DetectObjects(pngBytes);
                    }
                    catch (Exception ex)
                    {
                        errorMsg = ex.Message;
                    }
                });

                // After four failures in a row an error is shown; the fifth stops the timer, and
                // only a reload restarts it.
                if (errorMsg != null)
                {
                    _debugErrorCount++;
                    if (_debugErrorCount >= DEBUG_MAX_ERRORS)
                    {
                        DebugTextBlock.Text = "Debug stopped: " + errorMsg;
                        StopDebugTimer();
                    }
                    else
                    {
                        DebugTextBlock.Text = "Error: " + errorMsg;
                    }
                    return;
                }

                _debugErrorCount = 0; // reset on success

                if (result == null)
                {
                    DebugTextBlock.Text = "No match";
                    return;
                }

                var r = result;

                // Show class code + product name when the class is a known
                // product; falls back to the bare code otherwise.
                string productName = null;
                var vm = this.DataContext as ImageClassifierTrainingViewModel;
                if (vm != null && !string.IsNullOrEmpty(r.ClassName))
                {
                    productName = vm.GetProductNameByCode(r.ClassName);
                }

                DebugTextBlock.Text = string.IsNullOrEmpty(productName)
                    ? string.Format("{0}\nConf: {1:F2}\nDist: {2:F2}", r.ClassName, r.Score, r.MeanDistance)
                    : string.Format("{0} - {1}\nConf: {2:F2}\nDist: {3:F2}", r.ClassName, productName, r.Score, r.MeanDistance);
            }
            catch (Exception ex)
            {
                // Exceptions caught here do not count toward the consecutive failure limit.
                DebugTextBlock.Text = "Error: " + ex.Message;
            }
            finally
            {
                _debugTickInFlight = false;
            }
        }

        private void StartCamera()
        {
            try
            {
                _cameraSetting = ImageClassifierConfigPersistence.Load();
                // With no setting or a disabled camera, no player is created, so TakeSnapshot
                // returns null and the debug text stays on waiting for a frame.
                if (_cameraSetting == null || !_cameraSetting.isEnable) return;

                _previewRotate180 = _cameraSetting.previewRotate180;
                // The rotation is applied inside VLC's video filter chain, so preview frames and
                // snapshots both come out rotated.
                _libVLC = _previewRotate180
                    ? new LibVLC("--no-snapshot-preview", "--no-osd", "--video-filter=transform", "--transform-type=180")
                    : new LibVLC("--no-snapshot-preview", "--no-osd");

                // Boundary overlay must share the video's rotation so the zone polygon
                // stays aligned with the spot it covers.
                BoundaryOverlay.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
                // The rotation pivots on the overlay's centre, which is the same 180-degree turn
                // the video gets, so polygon points drawn in unrotated space land over the rotated
                // image.
                BoundaryOverlay.RenderTransform = _previewRotate180 ? new System.Windows.Media.RotateTransform(180) : System.Windows.Media.Transform.Identity;

                var vm = this.DataContext as ImageClassifierTrainingViewModel;
                if (vm != null) vm.PreviewRotate180 = _previewRotate180;

                Media media = null;

                // An IP camera address must start with http, https or rtsp; any other scheme
                // leaves media null and nothing plays.
                if (_cameraSetting.mode == "IPCam" && !string.IsNullOrWhiteSpace(_cameraSetting.address))
                {
                    if (_cameraSetting.address.StartsWith("http:") ||
                        _cameraSetting.address.StartsWith("https:") ||
                        _cameraSetting.address.StartsWith("rtsp:"))
                    {
                        media = new Media(_libVLC, new Uri(_cameraSetting.address));
                        media.AddOption(":dshow-adev=none");
                        media.AddOption(":dshow-size=640x480");
                    }
                }
                else if (_cameraSetting.mode == "WebCam" && !string.IsNullOrWhiteSpace(_cameraSetting.name))
                {
                    // A webcam is opened through DirectShow by device name, with audio off and a
                    // 640x480 capture size.
                    media = new Media(_libVLC, "dshow://", FromType.FromLocation);
                    media.AddOption(":dshow-vdev=" + _cameraSetting.name);
                    media.AddOption(":dshow-adev=none");
                    media.AddOption(":dshow-size=640x480");
                }

                if (media != null)
                {
                    _mediaPlayer = new LibVLCSharp.Shared.MediaPlayer(_libVLC);
                    // Attaches the player to the preview control before playback starts.
                    LiveCameraPlayer.MediaPlayer = _mediaPlayer;
                    _mediaPlayer.Play(media);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to start camera in training view: " + ex.Message);
            }
        }

        private async void DrawBoundaryOverlay()
        {
            try
            {
                // The delay gives the overlay time to get its size; if it is still zero
                // afterwards, nothing is drawn.
                await Task.Delay(500); // wait for container to layout

                if (_cameraSetting == null) return;

                // Boundaries are configured in the shared engine's space. When
                // zoom is enabled they are mapped back through ZoomedToRaw so
                // the overlay lines up with the preview.
                var engine = ImageRecognitionEngine.Instance;
                if (engine == null) return;
                var storedBoundaries = engine.Config.CheckBoundaries;
                // A polygon needs at least three points, so fewer than three stored boundary
                // points draw nothing.
                if (storedBoundaries == null || storedBoundaries.Count < 3) return;

                // Clears any polygon from an earlier call so repeated calls do not stack outlines.
                BoundaryOverlay.Children.Clear();

                double overlayW = BoundaryOverlay.ActualWidth;
                double overlayH = BoundaryOverlay.ActualHeight;
                if (overlayW <= 0 || overlayH <= 0) return;

                // Boundaries are in 640x480 frame pixels. An overlay 320 wide gives scaleX 2, so x
                // = 100 maps to (100 + 0.5) / 2 = 50.25, the centre of that pixel.
                double scaleX = 640.0 / overlayW;
                double scaleY = 480.0 / overlayH;

                Color outlineColor = Color.FromArgb(200, 0, 255, 0);
                Color fillColor = Color.FromArgb(40, 0, 255, 0);

                var cfg = engine.Config;
                bool zoomed = ZoomProcessor.IsZoomed(cfg.ZoomLevel);

                var points = new PointCollection();
                foreach (var pt in storedBoundaries)
                {
                    double px = pt[0], py = pt[1];
                    if (zoomed)
                        ZoomProcessor.ZoomedToRaw(px, py, cfg.ZoomLevel, cfg.ZoomCenterX, cfg.ZoomCenterY, out px, out py);

                    double cx = (px + 0.5) / scaleX;
                    double cy = (py + 0.5) / scaleY;
                    points.Add(new System.Windows.Point(cx, cy));
                }

                var polygon = new Polygon
                {
                    Points = points,
                    Stroke = new SolidColorBrush(outlineColor),
                    StrokeThickness = 2,
                    Fill = new SolidColorBrush(fillColor)
                };
                BoundaryOverlay.Children.Add(polygon);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to draw boundary overlay: " + ex.Message);
            }
        }

        private byte[] TakeSnapshot()
        {
            try
            {
                // A player that is missing or not playing cannot supply a frame, so callers get
                // null.
                if (_mediaPlayer == null || !_mediaPlayer.IsPlaying) return null;
                string tempPath = System.IO.Path.Combine(
                    System.IO.Path.GetTempPath(),
                    "oblarex_train_snapshot_" + DateTime.Now.Ticks + ".png");
                // Requests a 640x480 snapshot of the first video track, matching the frame size
                // DrawBoundaryOverlay assumes; false means the request failed.
                bool ok = _mediaPlayer.TakeSnapshot(0, tempPath, 640, 480);
                if (!ok) return null;

                int retries = 0;
                long lastSize = 0;
                // retries counts milliseconds, so the loop makes at most 20 checks of 10 ms each.
                // It stops early once two checks in a row see the same non-zero size, as a sign
                // the file is fully written.
                while (retries < 200)
                {
                    try
                    {
                        var fi = new System.IO.FileInfo(tempPath);
                        if (fi.Exists && fi.Length > 0)
                        {
                            if (lastSize == fi.Length && lastSize > 0) break;
                            lastSize = fi.Length;
                        }
                    }
                    catch { }
                    System.Threading.Thread.Sleep(10);
                    retries += 10;
                }

                // The file is read even when its size never settled within 200 ms; only a missing
                // file returns null.
                if (!System.IO.File.Exists(tempPath)) return null;
                byte[] png = System.IO.File.ReadAllBytes(tempPath);
                // Deleting the temporary file is best effort; a failure is ignored and the frame
                // is still returned.
                try { System.IO.File.Delete(tempPath); } catch { }
                // Frames come out of the rotated filter chain, so they are turned back before
                // detection or training uses them.
                return _previewRotate180 ? Rotate180Png(png) : png;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to take snapshot: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Un-rotates a preview-orientation PNG back to the engine's processing
        /// orientation.
        /// </summary>
        private static byte[] Rotate180Png(byte[] pngBytes)
        {
            if (pngBytes == null || pngBytes.Length == 0) return null;
            try
            {
                // Decoding as 3-channel colour drops any alpha channel from the PNG.
                using (var mat = Cv2.ImDecode(pngBytes, ImreadModes.Color))
                {
                    if (mat == null || mat.Empty()) return null;
                    using (var rotated = new Mat())
                    {
                        Cv2.Rotate(mat, rotated, RotateFlags.Rotate180);
                        Cv2.ImEncode(".png", rotated, out byte[] encoded);
                        // An empty encoding, like a decode or rotate failure, yields null, which
                        // TakeSnapshot passes on as no frame.
                        return (encoded != null && encoded.Length > 0) ? encoded : null;
                    }
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Failed to un-rotate snapshot: " + ex.Message);
                return null;
            }
        }

        private void StopCamera()
        {
            try
            {
                if (_mediaPlayer != null)
                {
                    _mediaPlayer.Stop();
                    // Detaches the player from the view before disposing it, then disposes LibVLC
                    // last, after the player that was created from it.
                    LiveCameraPlayer.MediaPlayer = null;
                    _mediaPlayer.Dispose();
                    _mediaPlayer = null;
                }
                if (_libVLC != null)
                {
                    _libVLC.Dispose();
                    _libVLC = null;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to stop camera in training view: " + ex.Message);
            }
        }
    }
}
