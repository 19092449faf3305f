// Stand-in for MaterialDesignThemes (MaterialDesignThemes.Wpf): PackIcon. Draws its Kind as a glyph
// of the Windows symbol font "Segoe MDL2 Assets", scaled to the control's size, in its Foreground.
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf
{
    public class PackIcon : Control
    {
        private static readonly Dictionary<PackIconKind, string> Glyphs = new Dictionary<PackIconKind, string>
        {
            { PackIconKind.AlertCircleOutline, "\uE783" },          // Error
            { PackIconKind.ArrowLeftThinCircleOutline, "\uE72B" },  // Back
            { PackIconKind.ArrowRightThinCircleOutline, "\uE72A" }, // Forward
            { PackIconKind.BoxOutline, "\uE7B8" },                  // Package
            { PackIconKind.Check, "\uE73E" },                       // CheckMark
            { PackIconKind.Close, "\uE711" },                       // Cancel
            { PackIconKind.ContentCopy, "\uE8C8" },                 // Copy
            { PackIconKind.WindowMaximize, "\uE922" },              // ChromeMaximize
            { PackIconKind.WindowRestore, "\uE923" }                // ChromeRestore
        };

        public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
            nameof(Kind), typeof(PackIconKind), typeof(PackIcon),
            new PropertyMetadata(default(PackIconKind), (d, e) => ((PackIcon)d).UpdateGlyph()));

        private static readonly DependencyPropertyKey GlyphPropertyKey = DependencyProperty.RegisterReadOnly(
            nameof(Glyph), typeof(string), typeof(PackIcon), new PropertyMetadata(null));

        public static readonly DependencyProperty GlyphProperty = GlyphPropertyKey.DependencyProperty;

        static PackIcon()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(PackIcon), new FrameworkPropertyMetadata(typeof(PackIcon)));
            FontFamilyProperty.OverrideMetadata(typeof(PackIcon), new FrameworkPropertyMetadata(new FontFamily("Segoe MDL2 Assets")));
        }

        public PackIcon()
        {
            UpdateGlyph();
        }

        public PackIconKind Kind
        {
            get => (PackIconKind)GetValue(KindProperty);
            set => SetValue(KindProperty, value);
        }

        /// <summary>The symbol-font character drawn for <see cref="Kind"/>.</summary>
        public string Glyph => (string)GetValue(GlyphProperty);

        private void UpdateGlyph()
        {
            // A Kind missing from Glyphs draws nothing in this stub; MaterialDesign's PackIcon
            // draws every kind as vector path data, not a font glyph.
            SetValue(GlyphPropertyKey, Glyphs.TryGetValue(Kind, out var glyph) ? glyph : null);
        }
    }
}
