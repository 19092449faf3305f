/*
 * Code-behind for the truck scale view. It selects all text in a text box on focus and places the
 * caret at the end on the first click. It can preview a camera feed through LibVLC, configured
 * from the view model's CCTVSetting: either a network URL in "IPCam" mode or a DirectShow device
 * in "WebCam" mode. Each preview disposes the previous player and LibVLC instance before creating
 * new ones, and StopRecording releases them. The parent window is pinned near the left edge of the
 * primary screen.
 */
using LibVLCSharp.Shared;
using solbeto.ViewModels;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using MediaPlayer = LibVLCSharp.Shared.MediaPlayer;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for DigitalScaleTruckView.xaml
    /// </summary>
    public partial class DigitalScaleTruckView : UserControl
    {
        /// <summary>
        /// Created per preview and disposed together with _mediaPlayer.
        /// </summary>
        LibVLC _libVLC;
        /// <summary>
        /// Non-null while a preview exists. Only StopRecording sets it back to null.
        /// </summary>
        MediaPlayer _mediaPlayer;

        public DigitalScaleTruckView()
        {
            InitializeComponent();
            // Loads the font from the Fonts folder in the OBLAREX resources. The family name
            // comes from the user settings.
            this.FontFamily = new FontFamily(new Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + Properties.Settings.Default.FontFamily);

            // The Loaded and Unloaded handlers are attached here in code and currently do nothing.
            this.Loaded += UserControl_Loaded;
            this.Unloaded += UserControl_UnLoaded;

        }

        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            var textBox = sender as TextBox;
            if (textBox != null)
            {
                // Selecting all on focus lets typing replace the whole value.
                textBox.SelectAll();
            }
        }

        private void TextBox_MoveCurosrRight(object sender, MouseButtonEventArgs e)
        {
            var textbox = (sender as TextBox);
            // Only the click that gives the box focus is intercepted. Later clicks inside a
            // focused box place the caret normally.
            if (textbox != null && !textbox.IsKeyboardFocusWithin)
            {
                textbox.Focus();
                textbox.CaretIndex = textbox.Text.Length;
                // Marking the click handled keeps the mouse from moving the caret away from the
                // end.
                e.Handled = true;
                return;
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {           
        }

        private void UserControl_UnLoaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Does nothing unless the DataContext is a DigitalScaleTruckViewModel with a CCTVSetting.
        /// Any mode other than "IPCam" or "WebCam" is ignored.
        /// </summary>
        private async void ShowPreviewButton_Click()
        {
            if (this.DataContext is DigitalScaleTruckViewModel)
            {
                var vm = this.DataContext as DigitalScaleTruckViewModel;
                if (vm == null)
                    return;

                if (vm.CCTVSetting == null)
                    return;

                if (vm.CCTVSetting.mode == "IPCam")
                {
                    var url = vm.CCTVSetting.address;
                    if (!string.IsNullOrWhiteSpace(url))
                    {
                        // Only http, https and rtsp addresses are tried; anything else shows the
                        // invalid-URL message.
                        if (url.StartsWith("http:") || url.StartsWith("https:") || url.StartsWith("rtsp:"))
                        {
                            try
                            {
                                var uri = new Uri(url);

                                // The old player is stopped and disposed, together with its LibVLC
                                // instance, before replacing both, so only one stream is open at a
                                // time.
                                if (_mediaPlayer != null)
                                {
                                    if (_mediaPlayer.IsPlaying)
                                        _mediaPlayer.Stop();
                                    _mediaPlayer.Dispose();
                                    _libVLC.Dispose();
                                }

                                _libVLC = new LibVLC(); ;
                                _mediaPlayer = new MediaPlayer(_libVLC);
                                var media = new Media(_libVLC, uri);
                                // Audio is disabled so the preview is video only.
                                media.AddOption(":no-audio");
                                var success = _mediaPlayer.Play(media);

                                // After two seconds, a player that is still not playing is treated
                                // as a bad URL and the invalid-URL message is shown. Exceptions
                                // from Uri parsing or LibVLC are shown as message boxes.
                                await Task.Delay(2000);

                                if (!_mediaPlayer.IsPlaying)
                                {
                                    MessageBox.Show("URL ไม่ถูกต้อง กรุณาตรวจสอบอีกครั้ง");
                                }
                            }
                            catch (Exception ex)
                            {
                                MessageBox.Show(ex.Message);
                            }
                        }
                        else
                        {
                            MessageBox.Show("URL ไม่ถูกต้อง กรุณาตรวจสอบอีกครั้ง");
                        }
                    }
                }
                else if (vm.CCTVSetting.mode == "WebCam")
                {
                    try
                    {
                        if (_mediaPlayer != null)
                        {
                            if (_mediaPlayer.IsPlaying)
                                _mediaPlayer.Stop();
                            _mediaPlayer.Dispose();
                            _libVLC.Dispose();
                        }

                        _libVLC = new LibVLC(); ;
                        var vString = "dshow://";
                        var media = new Media(_libVLC, vString, FromType.FromLocation);

                        // The camera is chosen by the DirectShow device name in CCTVSetting.name,
                        // with no audio device and a 640x480 capture size.
                        media.AddOption(":dshow-vdev=" + vm.CCTVSetting.name);
                        media.AddOption(":dshow-adev=none");
                        media.AddOption(":dshow-size=640x480");

                        _mediaPlayer = new MediaPlayer(_libVLC);
                        _mediaPlayer.Play(media);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message);
                    }
                }


            }
        }

        public void StopRecording()
        {
            // Resources are released only while the player is playing. A player that already
            // stopped is left in place.
            if (_mediaPlayer != null && _mediaPlayer.IsPlaying)
            {
                _mediaPlayer.Stop();

                _mediaPlayer.Dispose();
                _libVLC.Dispose();
                _mediaPlayer = null;
            }
        }

        private void UserControl_SizeChanged(object sender, RoutedEventArgs e)
        {
            Window parentWindow = Window.GetWindow(this);
            var primaryMonitorWidth = SystemParameters.PrimaryScreenWidth;
            var primaryMonitorHeight = SystemParameters.PrimaryScreenHeight;
            // The window is pinned 10 units from the left and centred vertically. For example, a
            // screen height of 1080 and a window height of 600 give Top = 240.
            parentWindow.Left = 10;
            parentWindow.Top = (primaryMonitorHeight - parentWindow.ActualHeight) / 2;
        }
    }
}
