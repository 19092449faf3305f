using System.Collections.Generic;
using System.Windows.Media;

namespace solbeto.Helper
{
    // Process-wide cache of FROZEN, shareable SolidColorBrush instances.
    // Building a brush per binding evaluation allocates a new object on every
    // refresh; a table shared across the whole process (frozen brushes may be
    // bound from any number of views) turns that into one lookup. Brushes are
    // cached by the hex string. When alphaPercent >= 0 the hex colour's RGB is
    // combined with that percentage as the alpha.
    //
    // Threading: lock-guarded Dictionary + frozen brushes. Any thread may call
    // FromHex / read Transparent.
    public static class BrushCache
    {
        private static readonly object _sync = new object();
        private static readonly Dictionary<string, SolidColorBrush> _byKey =
            new Dictionary<string, SolidColorBrush>(System.StringComparer.Ordinal);

        private static readonly SolidColorBrush _transparent =
            Freeze(new SolidColorBrush(Colors.Transparent));

        public static SolidColorBrush Transparent { get { return _transparent; } }

        public static SolidColorBrush FromHex(string hex)
        {
            return FromHex(hex, -1);
        }

        public static SolidColorBrush FromHex(string hex, int alphaPercent)
        {
            // Null or empty input returns the shared transparent brush and adds nothing to the
            // cache.
            if (string.IsNullOrEmpty(hex)) return _transparent;

            // A negative alpha shares the plain hex key. Each alpha percentage gets its own entry.
            string key = alphaPercent < 0 ? hex : hex + "|" + alphaPercent.ToString();
            SolidColorBrush hit;
            lock (_sync)
            {
                if (_byKey.TryGetValue(key, out hit)) return hit;
            }

            // The brush is built outside the lock, so two threads can build the same key at once.
            // The later store wins and both results are equal. A string that cannot be parsed
            // throws here and nothing is cached.
            var color = (Color)ColorConverter.ConvertFromString(hex);
            if (alphaPercent >= 0)
            {
                int pct = System.Math.Max(0, System.Math.Min(100, alphaPercent));
                // The percentage is clamped to 0-100 and uses integer maths, so 50 gives 127.
                byte alpha = (byte)(pct * 255 / 100);
                color = Color.FromArgb(alpha, color.R, color.G, color.B);
            }

            var brush = Freeze(new SolidColorBrush(color));
            lock (_sync) { _byKey[key] = brush; }
            return brush;
        }

        private static SolidColorBrush Freeze(SolidColorBrush brush)
        {
            // A frozen brush can be read from any thread and shared by many bindings.
            if (brush.CanFreeze) brush.Freeze();
            return brush;
        }
    }
}
