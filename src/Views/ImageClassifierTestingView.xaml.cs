/*
 * Hosts the boundary-drawing surface for an image classifier. A LibVLC camera feed plays under
 * BoundryCanvas, and mouse input on the canvas adds vertices or closes the polygon through
 * ImageClassifierTestingViewModel, which owns all boundary state. This view converts mouse
 * positions, draws dots, lines and the fill, and supplies snapshots through SnapshotProvider.
 * While the view model reports a zoom, a 300 ms timer takes 640x480 snapshots off the UI thread
 * and shows the cropped zoom window in ZoomPreviewImage. Loaded wires events, initializes, copies
 * the saved boundary and starts the camera; Unloaded reverses all of this.
 */
using LibVLCSharp.Shared;
using LibVLCSharp.WPF;
using solbeto.Properties;
using solbeto.ViewModels;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace solbeto.Views
{
    /// <summary>
    /// ImageClassifierTestingView.xaml의 상호 작용 논리
    /// </summary>
    public partial class ImageClassifierTestingView : UserControl
    {
        /// <summary>
        /// Non-null only while the zoom preview is running; StopZoomPreviewTimer nulls it, so
        /// StartZoomPreviewTimer can tell whether one exists.
        /// </summary>
        private DispatcherTimer _zoomPreviewTimer;
        /// <summary>
        /// Set for the whole of a preview tick, so a slow snapshot (at least 150 ms of waiting)
        /// never overlaps the next tick.
        /// </summary>
        private bool _zoomTickInFlight;
        private bool _isPanning;
        /// <summary>
        /// The last pointer position in canvas coordinates, updated on every pan move so each move
        /// pans only by its own delta.
        /// </summary>
        private Point _panLast;

        // Left click vs. left drag disambiguation while zoomed: we don't know until the
        // user either moves (drag/pan) or releases (click) — so stash the button-down
        // position and the click-vs-drag decision lives in MouseMove/MouseUp.
        private bool _leftClickPending;
        private Point _leftDownPos;
        /// <summary>
        /// The press counts as a drag once the pointer moves more than this on either axis.
        /// </summary>
        private const double DRAG_THRESHOLD_PX = 5.0;

        public ImageClassifierTestingView()
        {
            InitializeComponent();
            this.FontFamily = new FontFamily(new Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + Properties.Settings.Default.FontFamily);
        }

        public VideoView VlcPlayer => vlcPlayer;

        private ImageClassifierTestingViewModel ViewModel => this.DataContext as ImageClassifierTestingViewModel;

        /// <summary>
        /// The setter replaces the view model's list, using an empty list for null, then rebuilds
        /// the raw points. Without a view model the getter returns null and the setter does
        /// nothing.
        /// </summary>
        public System.Collections.Generic.List<System.Collections.Generic.List<int>> boundries
        {
            get => ViewModel?.Boundries;
            set
            {
                if (ViewModel != null)
                {
                    ViewModel.Boundries = value ?? new System.Collections.Generic.List<System.Collections.Generic.List<int>>();
                    ViewModel.RebuildRawBoundaryPoints();
                }
            }
        }

        public bool check_in_boundries
        {
            get => ViewModel != null && ViewModel.CheckInBoundries;
            set { if (ViewModel != null) ViewModel.CheckInBoundries = value; }
        }

        private void BoundryCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var vm = ViewModel;
            if (vm == null) return;

            var clickPoint = e.GetPosition(BoundryCanvas);

            // While zoomed, the gesture set changes:
            //   Ctrl+left-drag or middle-drag = pan the zoom window around the image.
            //   Plain left-click               = add a boundary point. The actual
            //                                    add-vs-pan decision is deferred to
            //                                    MouseMove/MouseUp by _leftDownPos vs
            //                                    the release position — a single click
            //                                    keeps adding a point, but a real drag
            //                                    pans instead of dropping a stray vertex.
            if (vm.IsZoomed)
            {
                // Ctrl skips the click-or-drag wait and starts panning at once.
                if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                {
                    _isPanning = true;
                    _panLast = clickPoint;
                    BoundryCanvas.CaptureMouse();
                    e.Handled = true;
                    return;
                }

                // Capturing the mouse keeps MouseMove and MouseUp arriving on the canvas even if
                // the pointer leaves it before release.
                _leftClickPending = true;
                _leftDownPos = clickPoint;
                _panLast = clickPoint;
                BoundryCanvas.CaptureMouse();
                e.Handled = true;
                return;
            }

            // When not zoomed, there is no pan gesture, so the vertex is added on the press
            // itself.
            AddBoundaryPointAt(clickPoint);
        }

        /// <summary>
        /// Commits a left-click at the given canvas point as the next boundary vertex.
        /// </summary>
        private void AddBoundaryPointAt(Point clickPoint)
        {
            var vm = ViewModel;
            if (vm == null) return;

            // The view model gets the canvas point and size. It returns the point to draw and the
            // previous vertex, or false, in which case nothing is drawn.
            if (!vm.TryAddBoundaryPoint(clickPoint.X, clickPoint.Y, BoundryCanvas.ActualWidth, BoundryCanvas.ActualHeight, out var normalizedPoint, out var lastPoint))
            {
                return;
            }

            var lineBrush = new SolidColorBrush(vm.OutlineColor);
            // Only the new dot and its edge are added here, rather than re-rendering every child
            // of the canvas.
            DrawDot(normalizedPoint, lineBrush);

            // The first vertex has no predecessor, so it gets a dot but no line.
            if (vm.BoundryPoints.Count > 1)
            {
                DrawLine(normalizedPoint, lastPoint, lineBrush);
            }
        }

        private async void BoundryCanvas_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            var vm = ViewModel;
            if (vm == null) return;

            // When the view model refuses to close the polygon, nothing is drawn and no background
            // is captured.
            if (!vm.TryClosePolygon(out var firstPoint, out var lastPoint))
            {
                return;
            }

            var lineBrush = new SolidColorBrush(vm.OutlineColor);
            DrawLine(lastPoint, firstPoint, lineBrush);

            var polygonBrush = new SolidColorBrush(vm.FillColor);
            // The polygon is added after the dots and lines, so as a later child it paints over
            // them.
            DrawPolygon(vm.BoundryPoints, polygonBrush);

            // Baseline snapshot of the now-closed ROI.
            await vm.CaptureBackgroundAfterCloseAsync();
        }

        private void RenderBoundaries()
        {
            var vm = ViewModel;
            if (vm == null) return;

            // Points are recomputed for the current canvas size before the canvas is cleared, so a
            // resized canvas redraws at the right scale.
            vm.RecomputeBoundryPoints(BoundryCanvas.ActualWidth, BoundryCanvas.ActualHeight);

            BoundryCanvas.Children.Clear();

            var lineBrush = new SolidColorBrush(vm.OutlineColor);

            // For example, three closed points give three dots, two edges in this loop, and then
            // the closing edge and the fill below.
            for (int i = 0; i < vm.BoundryPoints.Count; i++)
            {
                var point = vm.BoundryPoints[i];
                DrawDot(point, lineBrush);

                if (i == 0)
                    continue;

                DrawLine(point, vm.BoundryPoints[i - 1], lineBrush);
            }

            // A closed boundary with fewer than three points gets no closing edge or fill.
            if (vm.IsBoundryClosed && vm.BoundryPoints.Count >= 3)
            {
                var lastPoint = vm.BoundryPoints[vm.BoundryPoints.Count - 1];
                var firstPoint = vm.BoundryPoints[0];
                DrawLine(lastPoint, firstPoint, lineBrush);

                var polygonBrush = new SolidColorBrush(vm.FillColor);
                DrawPolygon(vm.BoundryPoints, polygonBrush);
            }
        }

        private void DrawDot(Point p, Brush fill)
        {
            var dot = new Ellipse
            {
                Fill = fill,
                Width = 4,
                Height = 4
            };

            // Offsetting by half the 4 px size centres the dot on the point.
            Canvas.SetLeft(dot, p.X - 2);
            Canvas.SetTop(dot, p.Y - 2);
            BoundryCanvas.Children.Add(dot);
        }

        private void DrawLine(Point a, Point b, Brush stroke)
        {
            var line = new Line
            {
                Stroke = stroke,
                StrokeThickness = 2,
                X1 = a.X,
                Y1 = a.Y,
                X2 = b.X,
                Y2 = b.Y
            };

            BoundryCanvas.Children.Add(line);
        }

        private void DrawPolygon(System.Collections.Generic.IEnumerable<Point> points, Brush fill)
        {
            var polygon = new Polygon
            {
                Fill = fill,
                Points = new PointCollection(points)
            };

            BoundryCanvas.Children.Add(polygon);
        }

        private byte[] TakeSnapshotBytes()
        {
            return TakeSnapshotBytesFrom(vlcPlayer?.MediaPlayer);
        }

        private byte[] TakeSnapshotBytesFrom(LibVLCSharp.Shared.MediaPlayer mp)
        {
            try
            {
                // Returns null when there is no player or it is not playing, and every caller
                // treats null as no frame.
                if (mp == null || !mp.IsPlaying)
                    return null;

                // TakeSnapshot returns once the request is issued, before the PNG file
                // exists, so wait a fixed time before reading it.
                //
                // The snapshot is pinned to 640x480 so it shares the coordinate space
                // of the zoom crop rect.
                var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "oblarex_debug_snapshot_" + DateTime.Now.Ticks + ".png");
                if (!mp.TakeSnapshot(0, path, 640, 480))
                    return null;

                // If the file is still absent after this fixed wait, the snapshot counts as failed
                // and null is returned.
                Thread.Sleep(150);
                if (!File.Exists(path))
                    return null;

                byte[] bytes = File.ReadAllBytes(path);
                // A failed delete is ignored, because the bytes have already been read.
                try { File.Delete(path); } catch { }
                return bytes;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Debug snapshot failed: " + ex.Message);
                return null;
            }
        }

        public void LoadBoundries()
        {
            RenderBoundaries();
        }

        private void BoundryCanvas_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            var vm = ViewModel;
            if (vm == null || BoundryCanvas.ActualWidth <= 0 || BoundryCanvas.ActualHeight <= 0) return;

            var point = e.GetPosition(BoundryCanvas);
            // Maps the canvas position into the 640x480 frame space. For example, on a 1280x960
            // canvas, (640, 480) becomes (320, 240). Wheel up zooms by 1.25 towards that point and
            // wheel down by 0.8.
            double x = point.X * 640 / BoundryCanvas.ActualWidth;
            double y = point.Y * 480 / BoundryCanvas.ActualHeight;

            vm.ZoomTowards(x, y, e.Delta > 0 ? 1.25 : 0.8);
            e.Handled = true;
        }

        private void BoundryCanvas_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var vm = ViewModel;
            if (vm == null || !vm.IsZoomed) return;

            // Only the middle button is handled here; left presses go through
            // BoundryCanvas_MouseLeftButtonDown.
            if (e.ChangedButton == MouseButton.Middle)
            {
                _isPanning = true;
                _panLast = e.GetPosition(BoundryCanvas);
                BoundryCanvas.CaptureMouse();
                e.Handled = true;
            }
        }

        private void BoundryCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (BoundryCanvas.ActualWidth <= 0 || BoundryCanvas.ActualHeight <= 0) return;

            // Pending ordinary left-click: promote it to a drag (pan) once the pointer
            // has travelled enough, rather than treating the whole press→release span
            // as "one click" and adding a stray vertex every time.
            if (_leftClickPending)
            {
                var p = e.GetPosition(BoundryCanvas);
                // For example, a press at (100, 100) moved to (104, 106) exceeds 5 px on Y, so
                // panning starts from (104, 106). The first 6 px do not pan.
                if (Math.Abs(p.X - _leftDownPos.X) > DRAG_THRESHOLD_PX ||
                    Math.Abs(p.Y - _leftDownPos.Y) > DRAG_THRESHOLD_PX)
                {
                    _leftClickPending = false;
                    _isPanning = true;
                    _panLast = p;
                }
                return;
            }

            if (!_isPanning) return;

            var curr = e.GetPosition(BoundryCanvas);
            // Converts the canvas delta into 640x480 frame pixels. On a 1280-wide canvas, a 20 px
            // drag becomes 10.
            double dispX = (curr.X - _panLast.X) * 640 / BoundryCanvas.ActualWidth;
            double dispY = (curr.Y - _panLast.Y) * 480 / BoundryCanvas.ActualHeight;
            _panLast = curr;
            ViewModel?.PanByZoomedPixels(dispX, dispY);
        }

        private void BoundryCanvas_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // A release that never crossed the drag threshold adds the vertex at the press
            // position, not at the release position.
            if (_leftClickPending && e.ChangedButton == MouseButton.Left)
            {
                _leftClickPending = false;
                BoundryCanvas.ReleaseMouseCapture();
                AddBoundaryPointAt(_leftDownPos);
                return;
            }

            if (!_isPanning) return;
            _isPanning = false;
            BoundryCanvas.ReleaseMouseCapture();
        }

        private void BoundryCanvas_LostMouseCapture(object sender, MouseEventArgs e)
        {
            // Losing capture by any means cancels both a pan and a pending click, so no vertex is
            // added afterwards.
            _isPanning = false;
            _leftClickPending = false;
        }

        private void OnViewModelZoomChanged(object sender, EventArgs e)
        {
            var vm = ViewModel;
            if (vm != null && vm.IsZoomed)
            {
                StartZoomPreviewTimer();
                // One tick runs immediately, so the preview appears without waiting the first 300
                // ms; starting the timer again while it runs does nothing.
                OnZoomPreviewTick(null, EventArgs.Empty);
            }
            else
            {
                // Leaving zoom stops the timer and also hides and clears the preview image.
                StopZoomPreviewTimer();
            }
        }

        private void StartZoomPreviewTimer()
        {
            if (_zoomPreviewTimer != null) return;
            _zoomPreviewTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
            _zoomPreviewTimer.Tick += OnZoomPreviewTick;
            _zoomPreviewTimer.Start();
        }

        private void StopZoomPreviewTimer()
        {
            if (_zoomPreviewTimer != null)
            {
                _zoomPreviewTimer.Stop();
                _zoomPreviewTimer.Tick -= OnZoomPreviewTick;
                _zoomPreviewTimer = null;
            }
            ZoomPreviewImage.Source = null;
            ZoomPreviewImage.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// One preview frame: TakeSnapshotBytesFrom -> BitmapImage -> crop rect ->
        /// CroppedBitmap -> ZoomPreviewImage.Source. The crop rect is scaled to the
        /// snapshot's size and clamped inside it before cropping.
        /// </summary>
        private async void OnZoomPreviewTick(object sender, EventArgs e)
        {
            if (_zoomTickInFlight) return;
            var vm = ViewModel;
            if (vm == null || !vm.IsZoomed) return;

            _zoomTickInFlight = true;
            try
            {
                // The zoom state is read on the UI thread before the await, so the crop matches
                // the state at the start of the tick.
                double zoom = vm.ZoomLevel;
                double cx = vm.ZoomCenterX;
                double cy = vm.ZoomCenterY;
                var mp = vlcPlayer?.MediaPlayer;

                // The snapshot, including its file wait, runs on a worker thread so the UI does
                // not block.
                byte[] bytes = await Task.Run(() => TakeSnapshotBytesFrom(mp));
                if (bytes == null || bytes.Length == 0) return;

                var bmp = new BitmapImage();
                using (var ms = new MemoryStream(bytes))
                {
                    bmp.BeginInit();
                    // OnLoad decodes during EndInit, which is what allows the stream to be
                    // disposed straight after.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.StreamSource = ms;
                    bmp.EndInit();
                }
                bmp.Freeze();

                PelteVo.Core.ZoomProcessor.GetCropRect(zoom, cx, cy, out var cropX, out var cropY, out var cropW, out var cropH);

                // The crop rect is in 640x480 space and is scaled to the snapshot's real size. At
                // 1280x960 both scales are 2.
                double scaleX = bmp.PixelWidth / 640.0;
                double scaleY = bmp.PixelHeight / 480.0;

                int originX = (int)Math.Round(cropX * scaleX);
                int originY = (int)Math.Round(cropY * scaleY);
                int destW = Math.Max(1, (int)Math.Round(cropW * scaleX));
                int destH = Math.Max(1, (int)Math.Round(cropH * scaleY));

                // The origin is pulled back so the rect ends inside the bitmap, then floored at 0.
                // For example, crop x 500 with width 200 on a 640-wide image moves to 440.
                if (originX + destW > bmp.PixelWidth) originX = bmp.PixelWidth - destW;
                if (originY + destH > bmp.PixelHeight) originY = bmp.PixelHeight - destH;
                if (originX < 0) originX = 0;
                if (originY < 0) originY = 0;

                var cropped = new CroppedBitmap(bmp, new System.Windows.Int32Rect(originX, originY, destW, destH));
                cropped.Freeze();

                ZoomPreviewImage.Source = cropped;
                ZoomPreviewImage.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Zoom preview tick failed: " + ex.Message);
            }
            finally
            {
                // Cleared in finally, so early returns and errors still let the next tick run.
                _zoomTickInFlight = false;
            }
        }

        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            var vm = ViewModel;
            if (vm == null) return;

            // The handlers and the snapshot provider are attached before vm.Initialize runs.
            vm.SnapshotProvider = TakeSnapshotBytes;
            vm.CloseRequested += OnViewModelCloseRequested;
            vm.BoundariesNeedRerender += OnViewModelBoundariesNeedRerender;
            vm.ZoomChanged += OnViewModelZoomChanged;

            vm.Initialize();
            // The saved boundary and its mode go to the view model once Initialize has loaded the
            // setting and its zoom. A copy, so zooming and Clear change the setting only on Save.
            if (vm.Setting?.CheckBoundaries != null) check_in_boundries = vm.Setting.isCheckInBoundaries;
            boundries = vm.Setting?.CheckBoundaries?.ConvertAll(p => new System.Collections.Generic.List<int>(p));
            StartCamera(vm.Setting);

            // RenderBoundaries scales by the canvas's ActualWidth and ActualHeight, so it runs
            // after this fixed delay rather than immediately.
            await System.Threading.Tasks.Task.Delay(400);
            RenderBoundaries();
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            var vm = ViewModel;
            if (vm == null) return;

            // Undoes Loaded. Clearing SnapshotProvider stops the view model from calling into this
            // view once it is gone.
            vm.Shutdown();
            vm.CloseRequested -= OnViewModelCloseRequested;
            vm.BoundariesNeedRerender -= OnViewModelBoundariesNeedRerender;
            vm.ZoomChanged -= OnViewModelZoomChanged;
            vm.SnapshotProvider = null;
            StopZoomPreviewTimer();
            StopCamera();
        }

        private LibVLC _libVLC;

        /// <summary>
        /// Plays the configured camera in vlcPlayer, from the same sources as the training view,
        /// unrotated: the boundary and the snapshots stay in the engine's frame.
        /// </summary>
        private void StartCamera(solbeto.Model.ImageClassifierSetting setting)
        {
            try
            {
                // A missing or disabled setting plays nothing.
                if (setting == null || !setting.isEnable) return;
                _libVLC = new LibVLC("--no-snapshot-preview", "--no-osd");
                Media media = null;
                // IPCam needs an address starting with http:, https: or rtsp:. WebCam opens the
                // named DirectShow device at 640x480 with no audio. Any other combination leaves
                // media null.
                if (setting.mode == "IPCam" && !string.IsNullOrWhiteSpace(setting.address)
                    && (setting.address.StartsWith("http:") || setting.address.StartsWith("https:") || setting.address.StartsWith("rtsp:")))
                {
                    media = new Media(_libVLC, new Uri(setting.address));
                }
                else if (setting.mode == "WebCam" && !string.IsNullOrWhiteSpace(setting.name))
                {
                    media = new Media(_libVLC, "dshow://", FromType.FromLocation);
                    media.AddOption(":dshow-vdev=" + setting.name);
                    media.AddOption(":dshow-adev=none");
                    media.AddOption(":dshow-size=640x480");
                }
                if (media == null) return;
                vlcPlayer.MediaPlayer = new LibVLCSharp.Shared.MediaPlayer(_libVLC);
                vlcPlayer.MediaPlayer.Play(media);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to start camera in boundary view: " + ex.Message);
            }
        }

        private void StopCamera()
        {
            try
            {
                var mp = vlcPlayer.MediaPlayer;
                // The view lets go of the player before it is disposed.
                vlcPlayer.MediaPlayer = null;
                if (mp != null)
                {
                    mp.Stop();
                    mp.Dispose();
                }
                // The LibVLC instance is released only after the player that uses it.
                _libVLC?.Dispose();
                _libVLC = null;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to stop camera in boundary view: " + ex.Message);
            }
        }

        private void OnViewModelCloseRequested(object sender, EventArgs e)
        {
            var window = Window.GetWindow(this);
            // Closes the hosting window, if the view has one.
            window?.Close();
        }

        private void OnViewModelBoundariesNeedRerender(object sender, EventArgs e)
        {
            RenderBoundaries();
        }

        private void StackPanel_IsStylusDirectlyOverChanged(object sender, DependencyPropertyChangedEventArgs e)
        {

        }
    }
}
