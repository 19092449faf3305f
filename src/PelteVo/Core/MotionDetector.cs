/*
 * Measures how much of a frame changed since the previous call by comparing blurred brightness
 * images at a fixed 160x120 size. Detect keeps one blurred frame between calls and compares each
 * new one against it. The first call after construction or Reset only stores that frame and
 * reports 100% motion. Reset releases the stored frame.
 */
using System;
using OpenCvSharp;

namespace PelteVo.Core
{
    /// <summary>
    /// Motion detection using frame differencing.
    /// Algorithm: resize small → HSV value channel → GaussianBlur → absdiff → threshold → morphology
    /// </summary>
    public class MotionDetector
    {
        /// <summary>
        /// Owned clone of the last blurred frame, disposed whenever it is replaced or reset.
        /// </summary>
        private Mat? _previousFrame;

        /// <summary>
        /// Detect motion between current and previous frame.
        /// Returns (motionLevel %, hasMotion).
        /// </summary>
        /// <param name="currentFrame">Current BGR frame</param>
        /// <param name="threshold">Motion threshold percentage (default 1.0)</param>
        public (double motionLevel, bool hasMotion) Detect(Mat currentFrame, double threshold = 1.0)
        {
            using var resized = new Mat();
            // A fixed size makes Absdiff sizes match and keeps the percentage independent of
            // camera resolution.
            Cv2.Resize(currentFrame, resized, new Size(160, 120), 0, 0, InterpolationFlags.Linear);

            using var hsv = new Mat();
            Cv2.CvtColor(resized, hsv, ColorConversionCodes.BGR2HSV);
            var channels = hsv.Split();
            var grayish = channels[2];

            using var blurred = new Mat();
            Cv2.GaussianBlur(grayish, blurred, new Size(21, 21), 0, 0, BorderTypes.Default);

            channels[0].Dispose();
            channels[1].Dispose();

            if (_previousFrame == null)
            {
                // Cloned because blurred is disposed when the method returns.
                _previousFrame = blurred.Clone();
                grayish.Dispose();
                return (100.0, true);
            }

            using var diff = new Mat();
            Cv2.Absdiff(_previousFrame, blurred, diff);

            using var thresholded = new Mat();
            Cv2.Threshold(diff, thresholded, 25, 255, ThresholdTypes.Binary);

            using var opened = new Mat();
            using var closed = new Mat();
            using var kernel = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(5, 5));
            Cv2.MorphologyEx(thresholded, opened, MorphTypes.Open, kernel, iterations: 1);
            // Opening drops isolated noise specks, then closing fills small gaps in changed
            // regions.
            Cv2.MorphologyEx(opened, closed, MorphTypes.Close, kernel, iterations: 1);

            int nonZeroCount = Cv2.CountNonZero(closed);
            int totalPixels = closed.Rows * closed.Cols;
            // Example: 192 changed pixels of 19200 gives 1.0%, which is not motion at the default
            // threshold because the comparison is strictly greater.
            double motionLevel = ((double)nonZeroCount / totalPixels) * 100.0;

            _previousFrame.Dispose();
            _previousFrame = blurred.Clone();
            grayish.Dispose();

            return (motionLevel, motionLevel > threshold);
        }

        /// <summary>Reset previous frame (call when resuming camera)</summary>
        public void Reset()
        {
            if (_previousFrame != null)
            {
                _previousFrame.Dispose();
                _previousFrame = null;
            }
        }
    }
}
