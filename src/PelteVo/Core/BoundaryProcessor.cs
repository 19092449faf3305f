/*
 * Blackens the part of an image that lies on one side of a polygon given as [x, y] integer point
 * lists. ApplyBoundaries works on encoded image bytes through SkiaSharp and returns JPEG bytes.
 * ApplyBoundariesMat does the same on an OpenCV Mat and returns a new Mat. In both,
 * checkInBoundaries true keeps the inside of the polygon and blacks out the outside, and false
 * does the reverse. Fewer than three points leaves the image unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OpenCvSharp;
using SkiaSharp;

namespace PelteVo.Core
{
    public static class BoundaryProcessor
    {
        /// <summary>
        /// If the boundary has fewer than three points or the bytes cannot be decoded, the input
        /// array itself is returned rather than a re-encoded copy.
        /// </summary>
        public static byte[] ApplyBoundaries(byte[] jpegBytes,
            List<List<int>> boundary,
            bool checkInBoundaries = true,
            bool debugGreen = false)
        {
            if (boundary == null || boundary.Count < 3) return jpegBytes;

            using (var bitmap = SKBitmap.Decode(jpegBytes))
            {
                if (bitmap == null) return jpegBytes;

                int width = bitmap.Width;
                int height = bitmap.Height;

                // Only the mask's alpha matters: a nonzero alpha marks a pixel to be blacked out
                // (or tinted green in debug mode).
                using (var mask = new SKBitmap(width, height, SKColorType.Alpha8, SKAlphaType.Opaque))
                {
                    using (var maskCanvas = new SKCanvas(mask))
                    {
                        // In keep-inside mode the whole mask starts fully set and the polygon is
                        // cleared out of it, and in the other mode the mask starts empty and only
                        // the polygon is set.
                        if (checkInBoundaries)
                            maskCanvas.Clear(new SKColor(255, 255, 255));
                        else
                            maskCanvas.Clear(new SKColor(0, 0, 0, 0));

                        var path = new SKPath();
                        // Each point is read as [0] = x and [1] = y in pixel coordinates, and
                        // Close joins the last point back to the first.
                        path.MoveTo((float)boundary[0][0], (float)boundary[0][1]);
                        for (int i = 1; i < boundary.Count; i++)
                            path.LineTo((float)boundary[i][0], (float)boundary[i][1]);
                        path.Close();

                        using (var paint = new SKPaint())
                        {
                            if (checkInBoundaries)
                            {
                                paint.Color = new SKColor(0, 0, 0, 0);
                                // Clear blend mode erases the mask under the polygon regardless of
                                // paint colour, leaving alpha 0 inside the boundary.
                                paint.BlendMode = SKBlendMode.Clear;
                            }
                            else
                            {
                                paint.Color = new SKColor(255, 255, 255, 255);
                            }
                            maskCanvas.DrawPath(path, paint);
                        }
                    }

                    using (var fullImage = bitmap.Copy())
                    {
                        // Reads and writes one pixel at a time through GetPixel/SetPixel, so cost
                        // grows with width*height.
                        for (int y = 0; y < height; y++)
                        {
                            for (int x = 0; x < width; x++)
                            {
                                byte maskVal = mask.GetPixel(x, y).Alpha;
                                if (maskVal > 0)
                                {
                                    if (debugGreen)
                                    {
                                        var pixel = fullImage.GetPixel(x, y);
                                        // Debug mode tints the pixel instead of blackening it: red
                                        // and blue go to 0 and green becomes G/2+128, so G 100
                                        // becomes 178, always in 128–255.
                                        fullImage.SetPixel(x, y, new SKColor(0, (byte)(pixel.Green / 2 + 128), 0, 128));
                                    }
                                    else
                                    {
                                        fullImage.SetPixel(x, y, SKColors.Black);
                                    }
                                }
                            }
                        }

                        if (debugGreen)
                        {
                            // The image is redrawn onto a surface so that a 2-px green outline of
                            // the same polygon can be stroked over the tinted pixels before
                            // encoding.
                            using (var surface = SKSurface.Create(new SKImageInfo(width, height)))
                            {
                                var debugCanvas = surface.Canvas;
                                debugCanvas.DrawBitmap(fullImage, 0, 0);
                                var outlinePath = new SKPath();
                                outlinePath.MoveTo((float)boundary[0][0], (float)boundary[0][1]);
                                for (int i = 1; i < boundary.Count; i++)
                                    outlinePath.LineTo((float)boundary[i][0], (float)boundary[i][1]);
                                outlinePath.Close();
                                using (var linePaint = new SKPaint
                                {
                                    Color = new SKColor(0, 255, 0),
                                    Style = SKPaintStyle.Stroke,
                                    StrokeWidth = 2
                                })
                                {
                                    debugCanvas.DrawPath(outlinePath, linePaint);
                                }
                                using (var img = surface.Snapshot())
                                using (var data = img.Encode(SKEncodedImageFormat.Jpeg, 85))
                                {
                                    // Debug output is returned here, so the plain encode below
                                    // only runs when debugGreen is false. Both paths use JPEG
                                    // quality 85.
                                    return data.ToArray();
                                }
                            }
                        }

                        using (var result = SKImage.FromBitmap(fullImage))
                        using (var encoded = result.Encode(SKEncodedImageFormat.Jpeg, 85))
                        {
                            return encoded.ToArray();
                        }
                    }
                }
            }
        }

        public static Mat ApplyBoundariesMat(Mat src, List<List<int>> boundary, bool checkInBoundaries = true)
        {
            if (boundary == null || boundary.Count < 3) return src.Clone();

            // Mask convention: 255 marks pixels to keep. Keep-inside mode starts at 0 and fills
            // the polygon with 255, and the other mode starts at 255 and fills the polygon with 0.
            var mask = new Mat(src.Size(), MatType.CV_8UC1);
            mask.SetTo(checkInBoundaries ? 0 : 255);

            var pts = boundary.Select(p => new Point(p[0], p[1])).ToArray();
            byte fillVal = checkInBoundaries ? (byte)255 : (byte)0;
            Cv2.FillPoly(mask, new[] { pts }, new Scalar(fillVal));

            var result = src.Clone();
            using (var invMask = new Mat())
            {
                // Inverting the keep-mask selects the pixels to discard, which SetTo then sets to
                // zero in every channel of the clone.
                Cv2.BitwiseNot(mask, invMask);
                result.SetTo(new Scalar(0, 0, 0), invMask);
            }
            mask.Dispose();
            return result;
        }
    }
}
