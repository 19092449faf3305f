// Stand-in for MaterialDesignThemes (MaterialDesignThemes.Wpf): Card, a content control drawn on a
// plain raised panel (style in Themes/Generic.xaml).
using System.Windows;
using System.Windows.Controls;

namespace MaterialDesignThemes.Wpf
{
    public class Card : ContentControl
    {
        static Card()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(Card), new FrameworkPropertyMetadata(typeof(Card)));
        }
    }
}
