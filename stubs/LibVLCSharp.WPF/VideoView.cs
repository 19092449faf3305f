// Stand-in for LibVLCSharp.WPF: VideoView. Hosts a native window (a Windows Forms panel in a
// WindowsFormsHost) and hands its handle to the LibVLCSharp MediaPlayer set on it, so the player
// draws its video there.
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

        public VideoView()
        {
            _videoPanel = new System.Windows.Forms.Panel { BackColor = System.Drawing.Color.Black };
            _videoPanel.HandleCreated += (s, e) => AttachPlayer(MediaPlayer);
            Content = new WindowsFormsHost { Child = _videoPanel };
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
