// Stand-in for HN.Controls.ImageEx.Wpf: ImageEx, an image control that shows the picture its Source
// names (a path or URL, a Uri or an ImageSource) and reports a source it cannot load through
// ImageFailed, with the source and the exception.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace HN.Controls
{
    public delegate void ImageExFailedEventHandler(in object sender, in ImageExFailedEventArgs e);

    public class ImageExFailedEventArgs : EventArgs
    {
        public ImageExFailedEventArgs(object source, Exception exception)
        {
            Source = source;
            Exception = exception;
        }

        public object Source { get; }

        public Exception Exception { get; }
    }

    public class ImageEx : ContentControl
    {
        public static readonly DependencyProperty SourceProperty = DependencyProperty.Register(
            nameof(Source), typeof(object), typeof(ImageEx), new PropertyMetadata(null, OnSourceChanged));

        private readonly Image _image = new Image();

        public ImageEx()
        {
            Content = _image;
            _image.ImageFailed += (s, e) => RaiseImageFailed(Source, e.ErrorException);
        }

        public event ImageExFailedEventHandler ImageFailed;

        public object Source
        {
            get => GetValue(SourceProperty);
            set => SetValue(SourceProperty, value);
        }

        private static void OnSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ImageEx)d).Load(e.NewValue);
        }

        private void Load(object source)
        {
            _image.Source = null;
            if (source == null || (source is string text && string.IsNullOrWhiteSpace(text)))
                return;
            try
            {
                if (source is ImageSource imageSource)
                {
                    _image.Source = imageSource;
                    return;
                }
                var uri = source as Uri ?? new Uri(source.ToString(), UriKind.RelativeOrAbsolute);
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = uri;
                bitmap.EndInit();
                bitmap.DownloadFailed += (s, e) => RaiseImageFailed(source, e.ErrorException);
                bitmap.DecodeFailed += (s, e) => RaiseImageFailed(source, e.ErrorException);
                _image.Source = bitmap;
            }
            catch (Exception ex)
            {
                RaiseImageFailed(source, ex);
            }
        }

        private void RaiseImageFailed(object source, Exception exception)
        {
            ImageFailed?.Invoke(this, new ImageExFailedEventArgs(source, exception));
        }
    }
}
