// Stand-in for MaterialDesignThemes (MaterialDesignThemes.Wpf): ColorZone, a content control on a
// plain coloured panel (style in Themes/Generic.xaml).
using System.Windows;
using System.Windows.Controls;

namespace MaterialDesignThemes.Wpf
{
    public class ColorZone : ContentControl
    {
        static ColorZone()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ColorZone), new FrameworkPropertyMetadata(typeof(ColorZone)));
        }
    }
}
