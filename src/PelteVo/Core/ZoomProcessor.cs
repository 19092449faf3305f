using System;
using OpenCvSharp;

namespace PelteVo.Core
{
    /// <summary>
    /// Page-00 / CCTV zoom maths. Shared by Page-00 stream, Page-00 enrollment
    /// and Page-01 so the zoom region is applied/unapplied identically everywhere.
    ///
    /// Model: 1..8 with the centre of the source crop inside a fixed 640x480
    /// reference. All identity <c>zoom == 1.0</c> short-circuits: the caller keeps
    /// its original frame untouched, so changes here cannot affect the unzoomed path.
    /// </summary>
    public static class ZoomProcessor
    {
        public const double MinZoom = 1.0;
        public const double MaxZoom = 8.0;
        public const int RefWidth = 640;
        public const int RefHeight = 480;

        /// <summary>Float tolerance around identity zoom.</summary>
        private const double ZOOM_EPSILON = 0.001;

        /// <summary>True when <paramref name="zoom"/> would actually crop+resize.</summary>
        public static bool IsZoomed(double zoom) => zoom > 1.0 + ZOOM_EPSILON;

        /// <summary>Clamp zoom into 1..8 and guard NaN.</summary>
        public static double ClampZoom(double zoom)
        {
            // NaN compares false with everything, so without this check it would pass both range
            // tests unchanged.
            if (double.IsNaN(zoom) || zoom < MinZoom) return MinZoom;
            return zoom > MaxZoom ? MaxZoom : zoom;
        }

        /// <summary>
        /// Clamp an R centre so the crop window never escapes the 640x480 footprint.
        /// </summary>
        public static void ClampCenter(double zoom, ref double cx, ref double cy)
        {
            zoom = ClampZoom(zoom);
            // Half the crop window in reference pixels. At zoom 2 the window is 320x240, so cx
            // stays within 160..480 and cy within 120..360.
            double hw = RefWidth / zoom / 2.0;
            double hh = RefHeight / zoom / 2.0;
            cx = Math.Max(hw, Math.Min(RefWidth - hw, cx));
            cy = Math.Max(hh, Math.Min(RefHeight - hh, cy));
        }

        /// <summary>
        /// The source-coordinate crop window for a (zoom, cx, cy) in R-space.
        /// Output is clipped by the caller to the actual source size.
        /// </summary>
        public static void GetCropRect(double zoom, double cx, double cy,
                                       out double x, out double y, out double w, out double h)
        {
            zoom = ClampZoom(zoom);
            w = RefWidth / zoom;
            h = RefHeight / zoom;
            ClampCenter(zoom, ref cx, ref cy);
            x = cx - w / 2.0;
            y = cy - h / 2.0;
        }

        /// <summary>Map a point just displayed as <c>(zx, zy)</c> in R back to raw R coords.</summary>
        public static void ZoomedToRaw(double zx, double zy, double zoom, double cx, double cy,
                                       out double rx, out double ry)
        {
            // Inverse of RawToZoomed. At zoom 2 centred on (320,240) the crop origin is (160,120),
            // so displayed (0,0) maps to raw (160,120).
            GetCropRect(zoom, cx, cy, out double x, out double y, out _, out _);
            rx = x + zx / ClampZoom(zoom);
            ry = y + zy / ClampZoom(zoom);
        }

        /// <summary>Map a raw R coordinate to zoomed R coordinates under the current view.</summary>
        public static void RawToZoomed(double rx, double ry, double zoom, double cx, double cy,
                                       out double zx, out double zy)
        {
            GetCropRect(zoom, cx, cy, out double x, out double y, out _, out _);
            // Zoom is clamped as in GetCropRect, so the two mappings remain exact inverses.
            zx = (rx - x) * ClampZoom(zoom);
            zy = (ry - y) * ClampZoom(zoom);
        }

        /// <summary>
        /// Crop + resize a BGR <paramref name="src"/> Mat to the same footprint
        /// <paramref name="src"/> had originally (source-size-relative, so 640x480 refs
        /// and 1920x1080 streams both work). Returns the untouched input when
        /// <c>zoom == 1.0</c>. Caller owns both Mats and disposes.
        /// </summary>
        public static Mat ApplyZoom(Mat? src, double zoom, double cx, double cy)
        {
            // Null or empty input is handed back as the same reference.
            if (src == null || src.Empty()) return src!;
            // At identity zoom the input instance itself is returned. Callers must compare
            // references before disposing, as ApplyZoomJpeg does.
            if (!IsZoomed(zoom)) return src;

            // Crop rect lives in 640x480 R-space → scale to src pixels.
            GetCropRect(zoom, cx, cy, out double sx, out double sy, out double sw, out double sh);

            // On a 1920x1080 frame at zoom 2 with a centred view, the 320x240 reference window
            // becomes 960x540 at (480,270).
            double srcRatioX = src.Width / (double)RefWidth;
            double srcRatioY = src.Height / (double)RefHeight;

            int cropX = (int)Math.Round(sx * srcRatioX);
            int cropY = (int)Math.Round(sy * srcRatioY);
            // At least one pixel in each direction, so the Rect is never empty.
            int cropW = Math.Max(1, (int)Math.Round(sw * srcRatioX));
            int cropH = Math.Max(1, (int)Math.Round(sh * srcRatioY));

            // Clip into the source to avoid an out-of-range Rect exception.
            if (cropX + cropW > src.Width) cropX = src.Width - cropW;
            if (cropY + cropH > src.Height) cropY = src.Height - cropH;
            // Runs after the right and bottom shifts, so a crop larger than the source starts at
            // 0.
            if (cropX < 0) cropX = 0;
            if (cropY < 0) cropY = 0;

            using var crop = new Mat(src, new Rect(cropX, cropY, cropW, cropH));
            var dst = new Mat();
            // The output keeps the source size, so downstream code sees the same frame dimensions
            // at every zoom.
            Cv2.Resize(crop, dst, new Size(src.Width, src.Height), 0, 0, InterpolationFlags.Linear);
            return dst;
        }

        /// <summary>
        /// Decode a JPEG, zoom-crop-resize, re-encode. Returns the untouched bytes
        /// when <c>zoom == 1.0</c> so zero JPEG round-trip on the common path,
        /// and also when decoding or encoding fails.
        /// </summary>
        public static byte[] ApplyZoomJpeg(byte[]? imageBytes, double zoom, double cx, double cy)
        {
            if (imageBytes == null || imageBytes.Length == 0) return imageBytes!;
            if (!IsZoomed(zoom)) return imageBytes;

            try
            {
                using var srcMat = Cv2.ImDecode(imageBytes, ImreadModes.Color);
                if (srcMat.Empty()) return imageBytes;

                var zoomed = ApplyZoom(srcMat, zoom, cx, cy);
                try
                {
                    Cv2.ImEncode(".jpg", zoomed, out var encoded, new[] { (int)ImwriteFlags.JpegQuality, 85 });
                    return encoded;
                }
                finally
                {
                    // ApplyZoom may return srcMat itself, which the using block already disposes.
                    // Only a newly created Mat is disposed here.
                    if (!ReferenceEquals(zoomed, srcMat))
                        zoomed.Dispose();
                }
            }
            catch
            {
                // Any decode, zoom or encode exception returns the original bytes.
                return imageBytes;
            }
        }
    }
}
