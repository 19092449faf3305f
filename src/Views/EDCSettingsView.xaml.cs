/*
 * Code-behind for the EDC provider settings view. On load, a portrait display triggers a
 * rearrangement of the provider grid into a single column with a scroll area sized to the screen.
 * The copy button renders the analyzer result card plus a caption into a bitmap at the monitor's
 * pixel density. That bitmap goes on the clipboard in two formats, and the button briefly shows
 * success or failure. The feedback reuses one timer and a saved button caption across clicks,
 * restoring the caption 1.5 seconds after the last click.
 */
using MaterialDesignThemes.Wpf;
using solbeto.Helper;
using Serilog;
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for EDCSettingsView.xaml
    /// </summary>
    public partial class EDCSettingsView : UserControl
    {
        /// <summary>
        /// The button's own caption, captured on first feedback so the reset timer can restore it.
        /// </summary>
        private string _copyImageLabel;
        /// <summary>
        /// Caption drawn beneath the card in the copied image.
        /// </summary>
        private const string CopyImageFootnote = "* ข้อความในวงเล็บ ( ) คือคำอธิบาย ไม่ใช่ payload";
        private const double CopyImageFootnotePadding = 8; // DIPs between card and caption
        /// <summary>
        /// Created lazily on first feedback and reused for every later click.
        /// </summary>
        private DispatcherTimer _copyImageResetTimer;

        public EDCSettingsView()
        {
            InitializeComponent();
            this.FontFamily = new System.Windows.Media.FontFamily(new System.Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + Properties.Settings.Default.FontFamily);
        }

        private void EDCSettingsView_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            if (Helper.Utility.Instance.isPortraitDisplay())
            {
                ApplyPortraitLayout();
            }
        }

        private void ApplyPortraitLayout()
        {
            // A fixed width of 560 DIPs; a NaN height lets the view size to its content.
            this.Width = 560;
            this.Height = Double.NaN;

            // Collapse the two-column layout to a single column (sidebar on top, cards below)
            ProvidersGrid.ColumnDefinitions.Clear();
            // With columns cleared the grid has one implicit column. The three auto rows hold the
            // sidebar, the divider and the cards.
            ProvidersGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            ProvidersGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            ProvidersGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            Grid.SetColumn(ProviderSidebar, 0); Grid.SetRow(ProviderSidebar, 0);
            Grid.SetColumn(ProviderDivider, 0); Grid.SetRow(ProviderDivider, 1);
            // Turns the divider into a horizontal 1-DIP rule across the full width.
            ProviderDivider.Width = Double.NaN;
            ProviderDivider.Height = 1;
            ProviderDivider.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            ProviderDivider.Margin = new System.Windows.Thickness(10, 15, 10, 15);
            // All three provider cards share the same cell in row 2.
            Grid.SetColumn(KbankCard, 0); Grid.SetRow(KbankCard, 2);
            Grid.SetColumn(KtcCard, 0); Grid.SetRow(KtcCard, 2);
            Grid.SetColumn(BeamCard, 0); Grid.SetRow(BeamCard, 2);

            // Let the cards column scroll (it overflows in portrait), keep footer buttons visible
            double screenHeight = SystemParameters.WorkArea.Height;
            // For example, a 1080 work area gives 920, while a 700 work area is held at the 570
            // floor.
            ContentScrollViewer.Height = Math.Max(570, screenHeight - 160);
        }

        private void ScrollViewer_ManipulationBoundaryFeedback(object sender, ManipulationBoundaryFeedbackEventArgs e)
        {
            //set handled to true to prevent the ScrollViewer from delegating the touch manipulation to the parent ScrollViewer.
            e.Handled = true;
        }

        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            // Each typed chunk may contain only digits, '.' or '-'. Their position is not checked,
            // so "1-2.." can still be typed.
            Regex regex = new Regex("[^0-9.-]+");
            e.Handled = regex.IsMatch(e.Text);
        }

        private void CopyAnalyzerResultImage_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // A null image, a busy clipboard or any exception all fall through to the failure
            // feedback; only success returns early.
            try
            {
                var image = RenderToBitmap(PayloadAnalyzerResultBorder, CopyImageFootnote);
                if (image != null && TrySetClipboardImage(image))
                {
                    ShowCopyImageFeedback(PackIconKind.Check, "Copied");
                    return;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[EDCSettings] Copy analyzer result image failed");
            }
            ShowCopyImageFeedback(PackIconKind.AlertCircleOutline, "Copy failed");
        }

        /// <summary>
        /// Draws the analyzer card plus a wrapped footnote below it onto one bitmap.
        /// DIPs map to the element's monitor scale factor.
        /// </summary>
        private BitmapSource RenderToBitmap(System.Windows.FrameworkElement element, string footnote)
        {
            // An unmeasured or zero-size element yields null, which the caller reports as a failed
            // copy.
            if (element == null || element.ActualWidth <= 0 || element.ActualHeight <= 0) return null;

            // Device scale factors; they stay 1 (96 DPI) if the element has no presentation
            // source. At 150% scaling, M11 and M22 are 1.5.
            double dx = 1, dy = 1;
            var source = System.Windows.PresentationSource.FromVisual(element);
            if (source?.CompositionTarget != null)
            {
                dx = source.CompositionTarget.TransformToDevice.M11;
                dy = source.CompositionTarget.TransformToDevice.M22;
            }
            // Passing dy as pixels-per-DIP shapes the caption text for the same scale the bitmap
            // uses.
            var noteText = new System.Windows.Media.FormattedText(
                footnote,
                System.Globalization.CultureInfo.CurrentUICulture,
                System.Windows.FlowDirection.LeftToRight,
                new System.Windows.Media.Typeface(FontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
                12,
                new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x75, 0x75, 0x75)), dy);
            // Wraps the caption to the card width minus padding on both sides. Math.Max keeps the
            // width positive for very narrow cards.
            noteText.MaxTextWidth = Math.Max(1, element.ActualWidth - CopyImageFootnotePadding * 2);

            var width = element.ActualWidth;
            // Example: a 300x200 card with a 16-DIP caption gives 300x232 DIPs, which is 450x348
            // pixels at a 1.5 scale.
            var height = element.ActualHeight + noteText.Height + CopyImageFootnotePadding * 2;
            int pixelWidth = (int)Math.Ceiling(width * dx);
            int pixelHeight = (int)Math.Ceiling(height * dy);

            var drawingVisual = new System.Windows.Media.DrawingVisual();
            using (var dc = drawingVisual.RenderOpen())
            {
                // White backdrop
                dc.DrawRectangle(System.Windows.Media.Brushes.White, null,
                    new System.Windows.Rect(0, 0, pixelWidth / dx, pixelHeight / dy));
                // VisualBrush paints the card's current on-screen look at its own size, at the
                // top-left.
                dc.DrawRectangle(new System.Windows.Media.VisualBrush(element), null,
                    new System.Windows.Rect(0, 0, element.ActualWidth, element.ActualHeight));
                dc.DrawText(noteText, new System.Windows.Point(CopyImageFootnotePadding,
                    element.ActualHeight + CopyImageFootnotePadding));
            }

            // A DPI of 96 times the scale maps each DIP of the drawing onto exactly dx by dy
            // pixels, matching the pixel size computed above.
            var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(
                pixelWidth, pixelHeight, 96 * dx, 96 * dy,
                System.Windows.Media.PixelFormats.Pbgra32);
            bitmap.Render(drawingVisual);
            // Freezing makes the bitmap immutable so it can be handed to the clipboard.
            bitmap.Freeze();
            return bitmap;
        }

        /// <summary>
        /// Puts the image on the clipboard twice: as a bitmap and as a PNG stream,
        /// for apps that read PNG instead of the bitmap format.
        /// </summary>
        private static bool TrySetClipboardImage(BitmapSource image)
        {
            var dataObject = new System.Windows.DataObject();
            dataObject.SetImage(image);

            // Also provide raw PNG bytes
            var pngStream = new System.IO.MemoryStream();
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(image));
            encoder.Save(pngStream);
            // The same image is stored as encoded PNG bytes under the format name "PNG".
            dataObject.SetData("PNG", pngStream);

            try
            {
                // Passing true keeps the data on the clipboard after the application exits. An
                // ExternalException is thrown when another process holds the clipboard open.
                System.Windows.Clipboard.SetDataObject(dataObject, true);
                return true;
            }
            catch (ExternalException ex)
            {
                Log.Warning(ex, "[EDCSettings] Clipboard is busy, copy image failed");
                return false;
            }
        }

        private void ShowCopyImageFeedback(PackIconKind icon, string text)
        {
            // Captured only once, so a second click during feedback does not save "Copied" as the
            // label.
            if (_copyImageLabel == null) _copyImageLabel = CopyImageText.Text;
            CopyImageIcon.Kind = icon;
            CopyImageText.Text = text;

            if (_copyImageResetTimer == null)
            {
                _copyImageResetTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
                // The tick stops the timer itself, so the reset runs once per countdown and
                // restores the copy icon and the saved caption.
                _copyImageResetTimer.Tick += (s, args) =>
                {
                    _copyImageResetTimer.Stop();
                    CopyImageIcon.Kind = PackIconKind.ContentCopy;
                    CopyImageText.Text = _copyImageLabel;
                };
            }
            // Stop then Start restarts the 1.5-second countdown, so rapid clicks extend the
            // feedback.
            _copyImageResetTimer.Stop();
            _copyImageResetTimer.Start();
        }
    }
}
