// Stand-in for MaterialDesignThemes (MaterialDesignThemes.Wpf): TimePicker, a text box for a time of
// day ("HH:mm"); SelectedTime holds the time typed (today's date), or null while the text is no time.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace MaterialDesignThemes.Wpf
{
    public class TimePicker : TextBox
    {
        public static readonly DependencyProperty SelectedTimeProperty = DependencyProperty.Register(
            nameof(SelectedTime), typeof(DateTime?), typeof(TimePicker),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, e) => ((TimePicker)d).OnSelectedTimeChanged()));

        private bool _updatingText;

        public DateTime? SelectedTime
        {
            get => (DateTime?)GetValue(SelectedTimeProperty);
            set => SetValue(SelectedTimeProperty, value);
        }

        private void OnSelectedTimeChanged()
        {
            if (_updatingText) return;
            _updatingText = true;
            Text = SelectedTime?.ToString("HH:mm", CultureInfo.InvariantCulture) ?? string.Empty;
            _updatingText = false;
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            if (_updatingText) return;
            _updatingText = true;
            SelectedTime = TimeSpan.TryParse(Text, CultureInfo.InvariantCulture, out var time) && time >= TimeSpan.Zero && time < TimeSpan.FromDays(1)
                ? DateTime.Today.Add(time)
                : (DateTime?)null;
            _updatingText = false;
        }
    }
}
