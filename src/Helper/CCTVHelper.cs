using System;
using System.IO;
using Accord.Video.DirectShow;
using OpenCvSharp;
using solbeto.DatabaseServices;
using solbeto.Model;

namespace solbeto.Helper
{
    /// <summary>
    /// Takes the still picture of a sale for a CCTV setting whose fileType is not "video": one
    /// frame from the IP camera at the setting's address, or from the webcam named in the setting,
    /// saved as "&lt;sale code&gt;.jpg" in the output folder at the setting's JPEG quality, with a
    /// CCTVHistory row for it. Frames are read through OpenCV. A camera that cannot be opened or
    /// gives no frame throws, and nothing is saved; the callers log the error.
    /// </summary>
    public class CCTVHelper
    {
        private readonly CCTVSetting _setting;

        /// <summary>
        /// dbName is the shop database the setting belongs to. Its history rows go through
        /// SQLiteHelper.InstanceCustoms, which is opened on that same name.
        /// </summary>
        public CCTVHelper(CCTVSetting setting, string dbName)
        {
            _setting = setting;
        }

        public void CaptureImageIPCamera(string code)
        {
            using (var capture = new VideoCapture(_setting.address))
            {
                SaveFrame(capture, code, "IP camera not found");
            }
        }

        /// <summary>
        /// The webcam is found by its DirectShow name among the video input devices, and opened
        /// at that position through OpenCV's DirectShow backend, which lists them in the same order.
        /// </summary>
        public void CaptureImageWebCam(string code)
        {
            var devices = new FilterInfoCollection(FilterCategory.VideoInputDevice);
            int index = -1;
            for (int i = 0; i < devices.Count; i++)
            {
                if (devices[i].Name == _setting.name)
                {
                    index = i;
                    break;
                }
            }
            if (index < 0)
            {
                throw new InvalidOperationException("WebCam not found");
            }
            using (var capture = new VideoCapture(index, VideoCaptureAPIs.DSHOW))
            {
                SaveFrame(capture, code, "WebCam not found");
            }
        }

        private void SaveFrame(VideoCapture capture, string code, string notFoundMessage)
        {
            if (!capture.IsOpened())
            {
                throw new InvalidOperationException(notFoundMessage);
            }
            using (var frame = new Mat())
            {
                if (!capture.Read(frame) || frame.Empty())
                {
                    throw new InvalidOperationException(notFoundMessage);
                }
                Directory.CreateDirectory(_setting.outputPath);
                var fileName = Path.Combine(_setting.outputPath, code + ".jpg");
                Cv2.ImWrite(fileName, frame, new ImageEncodingParam(ImwriteFlags.JpegQuality, _setting.quality));

                // Same row as a renamed video: the save time, sale code, file type, camera name,
                // no duration and the file path.
                var sdatetime = Utility.Instance.UnixTimeStampToDateTime(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()).ToString();
                var cctvHistory = new CCTVHistory(sdatetime, code, _setting.fileType, _setting.name, "-", fileName);
                SQLiteHelper.InstanceCustoms.InsertCCTVHistoryTable(cctvHistory, null).GetAwaiter().GetResult();
            }
        }
    }
}
