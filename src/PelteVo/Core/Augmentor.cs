/*
 * Produces randomly varied copies of an OpenCV image for training-data augmentation. An integer
 * index selects one of eight techniques; most draw their parameters from a per-thread random
 * generator, so every call gives a different result. Each technique allocates and returns a new
 * Mat and disposes its own temporaries, so the caller owns and must dispose every returned Mat.
 * GenerateAllAugmentations runs the techniques in index order. LegacyAugment instead chains a
 * random subset of flip, brightness and affine.
 */
using System;
using System.Collections.Generic;
using OpenCvSharp;

namespace PelteVo.Core
{
    public static class Augmentor
    {
        // ThreadLocal Random to avoid contention in parallel augmentation
        private static int _rngSeed = Environment.TickCount;
        private static readonly System.Threading.ThreadLocal<Random> RngLocal =
            new System.Threading.ThreadLocal<Random>(() => new Random(System.Threading.Interlocked.Increment(ref _rngSeed)));
        private static Random Rng => RngLocal.Value;

        /// <summary>
        /// Position in this array matches the augType index in ApplyAugmentation, and its length
        /// caps how many results GenerateAllAugmentations returns.
        /// </summary>
        public static readonly string[] TechniqueNames = new[]
        {
            "horizontal_flip", "rotate", "affine",
            "brightness", "color", "clahe", "noise", "shadow"
        };

        /// <summary>
        /// Any index outside 0–7 still returns a new Mat (an unchanged clone), so callers can
        /// dispose the result without checking which branch ran.
        /// </summary>
        public static Mat ApplyAugmentation(Mat src, int augType)
        {
            switch (augType)
            {
                case 0: return HorizontalFlip(src);
                case 1: return Rotate(src);
                case 2: return AffineTransform(src);
                case 3: return BrightnessContrast(src);
                case 4: return ColorJitter(src);
                case 5: return ApplyClahe(src);
                case 6: return GaussianNoise(src);
                case 7: return RandomShadow(src);
                default: return src.Clone();
            }
        }

        /// <summary>
        /// Returns Math.Min(count, 8) new Mats, one per technique in index order. For example,
        /// count 3 gives flip, rotate and affine, and a count of zero or less gives an empty list.
        /// </summary>
        public static List<Mat> GenerateAllAugmentations(Mat src, int count = 8)
        {
            var results = new List<Mat>();
            int num = Math.Min(count, TechniqueNames.Length);
            for (int i = 0; i < num; i++)
                results.Add(ApplyAugmentation(src, i));
            return results;
        }

        private static Mat HorizontalFlip(Mat src)
        {
            var dst = new Mat();
            Cv2.Flip(src, dst, FlipMode.Y);
            return dst;
        }

        private static Mat Rotate(Mat src)
        {
            // Uniform angle in [-15, 15) degrees, applied about the image centre at scale 1.0.
            double angle = Rng.NextDouble() * 30 - 15;
            var center = new Point2f(src.Width / 2f, src.Height / 2f);
            var rotMat = Cv2.GetRotationMatrix2D(center, angle, 1.0);
            var dst = new Mat();
            // Output keeps the source size, and corners uncovered by the rotation are filled by
            // mirroring edge pixels rather than with black.
            Cv2.WarpAffine(src, dst, rotMat, src.Size(), InterpolationFlags.Linear, BorderTypes.Reflect);
            return dst;
        }

        private static Mat AffineTransform(Mat src)
        {
            float scale = (float)(0.85 + Rng.NextDouble() * 0.3); // 0.85–1.15
            float tx_pct = (float)(Rng.NextDouble() * 0.2 - 0.1); // ±10% of width
            float ty_pct = (float)(Rng.NextDouble() * 0.2 - 0.1); // ±10% of height
            float tx = tx_pct * src.Width;
            float ty = ty_pct * src.Height;
            double angle = Rng.NextDouble() * 10 - 5;

            var center = new Point2f(src.Width / 2f, src.Height / 2f);
            var rotMat = Cv2.GetRotationMatrix2D(center, angle, scale);
            // Column 2 of the 2x3 matrix holds the translation, so adding tx and ty shifts the
            // image after rotation and scaling. On a 640-wide image, tx_pct 0.05 adds 32 px.
            rotMat.Set(0, 2, rotMat.Get<double>(0, 2) + tx);
            rotMat.Set(1, 2, rotMat.Get<double>(1, 2) + ty);
            var dst = new Mat();
            Cv2.WarpAffine(src, dst, rotMat, src.Size(), InterpolationFlags.Linear, BorderTypes.Reflect);
            return dst;
        }

        private static Mat BrightnessContrast(Mat src)
        {
            double alpha = 1.0 + (Rng.NextDouble() * 0.6 - 0.3); // 0.7–1.3
            double beta = Rng.NextDouble() * 60 - 30; // ±30
            var dst = new Mat();
            // Depth -1 keeps the source type, and each value becomes value*alpha+beta. For 8-bit
            // data the result saturates, so 200*1.3+30 = 290 is stored as 255.
            src.ConvertTo(dst, -1, alpha, beta);
            return dst;
        }

        private static Mat ColorJitter(Mat src)
        {
            using (var hsv = new Mat())
            {
                // Assumes a 3-channel BGR source, because the split below indexes channels 0–2.
                Cv2.CvtColor(src, hsv, ColorConversionCodes.BGR2HSV);
                var channels = Cv2.Split(hsv);
                try
                {
                    // Random.Next has an exclusive upper bound, so shifts are -18..18 for hue and
                    // -50..50 for saturation and value.
                    int hShift = Rng.Next(-18, 19);
                    int sShift = Rng.Next(-50, 51);
                    int vShift = Rng.Next(-50, 51);
                    // Cv2.Add on 8-bit channels saturates, so shifted values are clipped to 0–255
                    // instead of wrapping.
                    Cv2.Add(channels[0], new Scalar(hShift), channels[0]);
                    Cv2.Add(channels[1], new Scalar(sShift), channels[1]);
                    Cv2.Add(channels[2], new Scalar(vShift), channels[2]);
                    using (var merged = new Mat())
                    {
                        Cv2.Merge(channels, merged);
                        var dst = new Mat();
                        Cv2.CvtColor(merged, dst, ColorConversionCodes.HSV2BGR);
                        return dst;
                    }
                }
                finally
                {
                    // Runs after dst is built, releasing the split channels on both the return and
                    // the exception path, while dst itself goes to the caller.
                    foreach (var channel in channels)
                        channel.Dispose();
                }
            }
        }

        private static Mat ApplyClahe(Mat src)
        {
            using (var lab = new Mat())
            {
                Cv2.CvtColor(src, lab, ColorConversionCodes.BGR2Lab);
                var channels = Cv2.Split(lab);
                try
                {
                    // Only the L (lightness) channel is equalized, using a clip limit of 2.0 over
                    // an 8x8 tile grid, so colour in the a and b channels is left unchanged.
                    using (var clahe = Cv2.CreateCLAHE(2.0, new OpenCvSharp.Size(8, 8)))
                    using (var cl = new Mat())
                    {
                        clahe.Apply(channels[0], cl);
                        // The old L channel is disposed before being replaced, because the finally
                        // block only reaches what is in the array at the end.
                        channels[0].Dispose();
                        // A clone is needed because cl is disposed when its using block ends,
                        // while channels[0] must stay valid until the finally block.
                        channels[0] = cl.Clone();
                        using (var merged = new Mat())
                        {
                            Cv2.Merge(channels, merged);
                            var dst = new Mat();
                            Cv2.CvtColor(merged, dst, ColorConversionCodes.Lab2BGR);
                            return dst;
                        }
                    }
                }
                finally
                {
                    foreach (var channel in channels)
                        channel.Dispose();
                }
            }
        }

        private static Mat GaussianNoise(Mat src)
        {
            // The float noise buffer has the same channel count as the source, so each channel
            // gets its own zero-mean Gaussian values.
            var noise = new Mat(src.Size(), MatType.CV_32FC(src.Channels()));
            double sigma = 10 + Rng.NextDouble() * 40; // 10–50
            Cv2.Randn(noise, Scalar.All(0), Scalar.All(sigma));
            var dst = new Mat();
            // Passing the source type as dtype converts the float sum back to the source depth,
            // which saturates. An 8-bit pixel of 250 plus noise 20 stays at 255.
            Cv2.Add(src, noise, dst, null, (int)src.Type());
            noise.Dispose();
            return dst;
        }

        private static Mat RandomShadow(Mat src)
        {
            var result = src.Clone();
            int h = src.Height, w = src.Width;
            int yStart = h / 2;
            // Random.Next(3, 6) gives 3 to 5 vertices, with every y drawn from [h/2, h), so the
            // shadow always lies in the lower half.
            int numPts = Rng.Next(3, 6);
            var pts = new Point[numPts];
            for (int i = 0; i < numPts; i++)
                pts[i] = new Point(Rng.Next(0, w), Rng.Next(yStart, h));

            using (var shadowMask = Mat.Zeros(src.Size(), MatType.CV_8UC1).ToMat())
            {
                Cv2.FillConvexPoly(shadowMask, pts, new Scalar(255));
                using (var hsv = new Mat())
                {
                    Cv2.CvtColor(result, hsv, ColorConversionCodes.BGR2HSV);
                    var channels = Cv2.Split(hsv);
                    try
                    {
                        double darkenFactor = 0.4 + Rng.NextDouble() * 0.3; // 0.4–0.7
                        var indexer = shadowMask.GetGenericIndexer<byte>();
                        var vIndexer = channels[2].GetGenericIndexer<byte>();
                        // Scans every pixel and scales V only where the mask is set. With factor
                        // 0.5, a V of 200 becomes 100, while hue and saturation are untouched.
                        for (int r = 0; r < h; r++)
                            for (int c = 0; c < w; c++)
                                if (indexer[r, c] > 0)
                                    vIndexer[r, c] = (byte)(vIndexer[r, c] * darkenFactor);
                        using (var merged = new Mat())
                        {
                            Cv2.Merge(channels, merged);
                            // Writes the darkened image over the clone made at the start, so the
                            // source Mat is never modified.
                            Cv2.CvtColor(merged, result, ColorConversionCodes.HSV2BGR);
                        }
                    }
                    finally
                    {
                        foreach (var channel in channels)
                            channel.Dispose();
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// The steps run in a fixed order with independent chances (flip 50%, brightness/contrast
        /// 30%, affine 30%), so anything from zero to three may apply. Each replaced intermediate
        /// is disposed at once, leaving only the returned Mat, which is a clone even when no step
        /// fires.
        /// </summary>
        public static Mat LegacyAugment(Mat src)
        {
            var result = src.Clone();
            if (Rng.NextDouble() < 0.5)
            {
                var flipped = HorizontalFlip(result);
                result.Dispose();
                result = flipped;
            }
            if (Rng.NextDouble() < 0.3)
            {
                var bc = BrightnessContrast(result);
                result.Dispose();
                result = bc;
            }
            if (Rng.NextDouble() < 0.3)
            {
                var aff = AffineTransform(result);
                result.Dispose();
                result = aff;
            }
            return result;
        }
    }
}
