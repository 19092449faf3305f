/*
 * Shows a raw camera frame with optional overlays drawn by ImageRecognitionEngine. It redraws
 * whenever an overlay checkbox toggles or the refresh button fetches a new frame. _rawImageBytes
 * keeps the unprocessed frame, and each RefreshImage derives the displayed image from it anew, so
 * overlays never build on one another.
 */
using PelteVo;
using System;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace solbeto.Views
{
    public partial class AIDebugImageWindow : Window
    {
        private byte[] _rawImageBytes;

        public AIDebugImageWindow(byte[] rawImageBytes)
        {
            InitializeComponent();
            _rawImageBytes = rawImageBytes;

            // The first frame is drawn once the window has loaded, using the checkbox states at
            // that moment.
            this.Loaded += (s, e) => RefreshImage();
        }

        private void OnOverlayToggleChanged(object sender, RoutedEventArgs e)
        {
            RefreshImage();
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            var engine = ImageRecognitionEngine.Instance;
            if (engine == null) return;

            var raw = engine.CaptureRawFrame(false);
            // A failed or empty capture keeps the previous frame and leaves the picture unchanged.
            if (raw != null && raw.Length > 0)
            {
                _rawImageBytes = raw;
                RefreshImage();
            }
        }

        private void RefreshImage()
        {
            if (_rawImageBytes == null || _rawImageBytes.Length == 0) return;

            try
            {
                var engine = ImageRecognitionEngine.Instance;
                // Without an engine no overlay can be produced, so the raw frame is shown as is.
                if (engine == null)
                {
                    SetImage(_rawImageBytes);
                    return;
                }

                bool showBoundaries = ShowBoundariesCheckBox.IsChecked == true;
                bool showContour = ShowContourCheckBox.IsChecked == true;
                bool showSilhouette = ShowSilhouetteCheckBox.IsChecked == true;

                // The checkboxes are applied in precedence order: silhouette, then contour, then
                // boundaries, then the raw frame. A null result from a higher option falls through
                // to the next. Silhouette also receives the contour flag, so both can show at
                // once.
                if (showSilhouette)
                {
                    var silhouetteBytes = engine.GetSilhouetteImage(_rawImageBytes, showContour);
                    if (silhouetteBytes != null)
                    {
                        SetImage(silhouetteBytes);
                        return;
                    }
                }

                if (showContour)
                {
                    var annotatedBytes = engine.GetAnnotatedTrainingImage(_rawImageBytes, false);
                    if (annotatedBytes != null)
                    {
                        SetImage(annotatedBytes);
                        return;
                    }
                }

                if (showBoundaries)
                {
                    // The result is passed straight on; a null or empty result leaves the
                    // previously shown image in place, because SetImage ignores it.
                    var boundariedBytes = engine.ApplyBoundaries(_rawImageBytes);
                    SetImage(boundariedBytes);
                }
                else
                {
                    SetImage(_rawImageBytes);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("AIDebugImageWindow RefreshImage error: " + ex.Message);
                // On any overlay error the unprocessed frame is shown, so the window never stays
                // stuck on an error.
                SetImage(_rawImageBytes);
            }
        }

        private void SetImage(byte[] imageBytes)
        {
            // Null or empty bytes leave the current Source untouched.
            if (imageBytes == null || imageBytes.Length == 0) return;

            var bitmapImage = new BitmapImage();
            bitmapImage.BeginInit();
            bitmapImage.StreamSource = new MemoryStream(imageBytes);
            // OnLoad decodes the whole image during EndInit, and Freeze makes the bitmap immutable
            // before it is assigned.
            bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
            bitmapImage.EndInit();
            bitmapImage.Freeze();
            DebugImage.Source = bitmapImage;
        }
    }
}
