// Stand-in for LibVLCSharp.WPF: VideoView. Hosts a native window (a Windows Forms panel in a
// WindowsFormsHost) and hands its handle to the LibVLCSharp MediaPlayer set on it, so the player
// draws its video there. Content set on it (an overlay) shows above the video, in a borderless
// see-through window owned by the view's window and kept over the view (a hosted native window
// hides any WPF content drawn in the same place).
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using LibVLCSharp.Shared;

namespace LibVLCSharp.WPF
{
    public class VideoView : ContentControl
    {
        public static readonly DependencyProperty MediaPlayerProperty = DependencyProperty.Register(
            nameof(MediaPlayer), typeof(MediaPlayer), typeof(VideoView),
            new PropertyMetadata(null, (d, e) => ((VideoView)d).OnMediaPlayerChanged((MediaPlayer)e.OldValue, (MediaPlayer)e.NewValue)));

        private readonly System.Windows.Forms.Panel _videoPanel;
        private readonly WindowsFormsHost _host;
        private readonly Window _overlay = new Window { WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = System.Windows.Media.Brushes.Transparent, ShowInTaskbar = false, ShowActivated = false };

        public VideoView()
        {
            _videoPanel = new System.Windows.Forms.Panel { BackColor = System.Drawing.Color.Black };
            _videoPanel.HandleCreated += (s, e) => AttachPlayer(MediaPlayer);
            _host = new WindowsFormsHost { Child = _videoPanel };
            Content = _host;
            _overlay.SetBinding(DataContextProperty, new System.Windows.Data.Binding(nameof(DataContext)) { Source = this });
            LayoutUpdated += (s, e) => PlaceOverlay();
            IsVisibleChanged += (s, e) => PlaceOverlay();
            Unloaded += (s, e) => _overlay.Hide();
        }

        protected override void OnContentChanged(object oldContent, object newContent)
        {
            base.OnContentChanged(oldContent, newContent);
            if (newContent == _host) return;
            _overlay.Content = newContent;
            Content = _host;
        }

        private void PlaceOverlay()
        {
            var owner = Window.GetWindow(this);
            var source = PresentationSource.FromVisual(this);
            if (_overlay.Content == null || owner == null || source == null || !IsVisible)
            {
                _overlay.Hide();
                return;
            }
            var topLeft = source.CompositionTarget.TransformFromDevice.Transform(PointToScreen(new Point(0, 0)));
            _overlay.Owner = owner;
            _overlay.Left = topLeft.X;
            _overlay.Top = topLeft.Y;
            _overlay.Width = ActualWidth;
            _overlay.Height = ActualHeight;
            if (!_overlay.IsVisible) _overlay.Show();
        }

        public MediaPlayer MediaPlayer
        {
            get => (MediaPlayer)GetValue(MediaPlayerProperty);
            set => SetValue(MediaPlayerProperty, value);
        }

        private void OnMediaPlayerChanged(MediaPlayer oldPlayer, MediaPlayer newPlayer)
        {
            if (oldPlayer != null) oldPlayer.Hwnd = IntPtr.Zero;
            AttachPlayer(newPlayer);
        }

        private void AttachPlayer(MediaPlayer player)
        {
            if (player != null && _videoPanel.IsHandleCreated)
                player.Hwnd = _videoPanel.Handle;
        }
    }
}
