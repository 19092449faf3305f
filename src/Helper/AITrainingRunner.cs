/*
 * Runs one AI training pass for a product. It checks the training guard, makes sure the
 * recognition engine has a camera, and captures a frame. It then asks the user to confirm with a
 * preview and trains the engine on that frame on a background thread. Results and errors reach the
 * caller only through notify, as a message plus a level of "warning", "success" or "error". A
 * static flag blocks a second run while one is pending; once set, it is cleared in finally on
 * every exit. ResolveCameraId maps a configured camera name to its position in the DirectShow
 * video device list.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using Accord.Video.DirectShow;
using solbeto.Extensions;
using solbeto.Model;
using solbeto.ViewModels;

namespace solbeto.Helper
{
    /// <summary>
    /// Train AI สำหรับสินค้า — ใช้ร่วมกันระหว่างหน้า SearchProduct และ เพิ่ม/แก้ไขสินค้า
    /// (runner เดียวกัน notify callback ผ่าน ViewModel ของหน้านั้นรับต่อเนื่อง)
    /// </summary>
    public static class AITrainingRunner
    {
        /// <summary>
        /// Set only after the product and guard checks pass, and cleared in RunAsync's finally
        /// block. A call that arrives while a run is awaiting the dialog or training therefore
        /// returns without doing anything.
        /// </summary>
        private static bool _inProgress;

        public static async Task RunAsync(
            Product product,
            string dialogHostIdentifier,
            Action<string, string> notify,
            Func<Task> ensureCameraReadyAsync,
            Func<PelteVo.ImageRecognitionEngine, Task> afterTrainedAsync,
            Serilog.Core.Logger logError)
        {
            // A null product, or a run already pending, returns silently without calling notify.
            if (product == null || _inProgress)
            {
                return;
            }

            // A non-null guard means training is refused for this product code. Its Message is
            // shown as a warning, and _inProgress is never set.
            var guard = ImageClassifierTrainingViewModel.CheckTrainingAllowed(product.code);
            if (guard != null)
            {
                notify(guard.Message, "warning");
                return;
            }

            _inProgress = true;
            try
            {
                // The camera callback runs only when there is no engine instance or the engine is
                // not predicting from its stream. An engine that is already streaming is used as
                // it is.
                if (PelteVo.ImageRecognitionEngine.Instance == null || !PelteVo.ImageRecognitionEngine.Instance.IsStreamPredicting())
                {
                    if (ensureCameraReadyAsync != null)
                    {
                        await ensureCameraReadyAsync();
                    }
                }

                // Instance is read again after the callback so that an engine it created is picked
                // up. If there is still none, the user gets the camera-not-ready warning.
                var engine = PelteVo.ImageRecognitionEngine.Instance;
                if (engine == null)
                {
                    notify("AITrainingCameraNotReady".Translate(), "warning");
                    return;
                }

                // ลองถ่ายเฟรมสูงสุด 4 ครั้ง เผื่อกล้องยัง warm ไม่เสร็จ (แต่ละครั้งบน background thread)
                byte[] frame = null;
                // Stops at the first non-empty frame or after 4 captures, with no pause between
                // them. For example, empty, empty, then data stops after three captures. Each
                // capture runs through Task.Run, so the awaiting thread is not blocked.
                for (var attempt = 0; attempt < 4 && (frame == null || frame.Length == 0); attempt++)
                {
                    var bytes = await Task.Run(() => engine.CaptureRawFrame(false));
                    frame = bytes;
                }
                if (frame == null || frame.Length == 0)
                {
                    notify("AITrainingCameraNotReady".Translate(), "warning");
                    return;
                }

                // Cancelling the dialog returns before training; the finally block still clears
                // the flag.
                bool confirm = await ConfirmFrameAsync(product, frame, engine, dialogHostIdentifier, logError);
                if (!confirm)
                {
                    return;
                }

                // Trains on the thread pool with the same raw frame bytes that were confirmed,
                // keyed by the product code.
                var trainResult = await Task.Run(() =>
                {
                    return engine.Train(product.code, frame);
                });

                var productName = Utility.Instance.ProductNameFromSelectedLanguage(product.name);
                // Only the exact status string "ok" counts as success. A null result or any other
                // status takes the failure branch.
                if (trainResult != null && trainResult.Status == "ok")
                {
                    // The stored sample count is looked up only when ClassCounts contains this
                    // product code; otherwise 0 is shown, as in "name (0)".
                    var count = trainResult.ClassCounts != null && trainResult.ClassCounts.ContainsKey(product.code)
                        ? ImageClassifierTrainingViewModel.GetTrainedSampleCount(product.code)
                        : 0;
                    notify($"{"AITrainingSuccess".Translate()}: {productName} ({count})", "success");

                    if (afterTrainedAsync != null)
                    {
                        // Runs only after a success and receives the engine that was trained. If
                        // it throws, the catch below also reports a failure, after the success
                        // message was already sent.
                        await afterTrainedAsync(engine);
                    }
                }
                else
                {
                    // A null result gives an empty message, so the text ends with the product name
                    // and a trailing space.
                    var msg = trainResult != null ? trainResult.Message : "";
                    notify("AITrainingFailed".Translate() + ": " + productName + " " + msg, "warning");
                }
            }
            catch (Exception ex)
            {
                // Any exception, including ones from the callbacks, is logged when a logger was
                // given and shown as a generic failure.
                logError?.Error(ex, "Error in AITrainingRunner.RunAsync");
                notify("AITrainingFailed".Translate(), "error");
            }
            finally
            {
                _inProgress = false;
            }
        }

        /// <summary>map ชื่อกล้อง -> camera id ของ AI engine (index เดียวกับ FilterInfoCollection)</summary>
        public static int ResolveCameraId(ImageClassifierSetting setting)
        {
            // Returns -1 for a null setting or blank name, when no device name matches, or when
            // enumerating devices throws. Otherwise it returns the zero-based position of the
            // first matching device; for example, a match on the second listed device gives 1.
            try
            {
                if (setting == null || string.IsNullOrWhiteSpace(setting.name))
                {
                    return -1;
                }
                // Devices are enumerated fresh on each call, so the index follows the current
                // device order.
                var videoDevices = new FilterInfoCollection(FilterCategory.VideoInputDevice);
                int i = 0;
                foreach (FilterInfo f in videoDevices)
                {
                    // The comparison is exact and case-sensitive. With two devices of the same
                    // name, the first one wins.
                    if (setting.name == f.Name)
                    {
                        return i;
                    }
                    i++;
                }
                return -1;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Builds the preview and message, shows a confirm dialog and turns its callback into an
        /// awaitable bool. If building the processed preview throws, the error is only logged.
        /// </summary>
        private static async Task<bool> ConfirmFrameAsync(
            Product product,
            byte[] frame,
            PelteVo.ImageRecognitionEngine engine,
            string dialogHostIdentifier,
            Serilog.Core.Logger logError)
        {
            var name = Utility.Instance.ProductNameFromSelectedLanguage(product.name);
            byte[] previewBytes = null;
            try
            {
                // สร้างภาพ preview บน background thread
                previewBytes = await Task.Run(() => engine.GetTrainingDisplayImage(frame));
            }
            catch (Exception exPreview)
            {
                logError?.Error(exPreview, "Error building AI training preview");
            }

            // Falls back to the raw frame when the processed image is null or empty. If decoding
            // also fails, the dialog gets a null preview.
            var preview = BytesToPreviewImage(previewBytes != null && previewBytes.Length > 0 ? previewBytes : frame, logError);

            // A count above 0 selects the already-trained text, formatted with the name and count.
            // Otherwise the plain confirm text is formatted with the name only.
            var count = ImageClassifierTrainingViewModel.GetTrainedSampleCount(product.code);
            var content = count > 0
                ? string.Format("AITrainingAlreadyTrainedContent".Translate(), name, count)
                : string.Format("AITrainingConfirmContent".Translate(), name);

            // "เปิดโฟลเดอร์รูปตัวอย่าง" ให้ตกเฉพาะตอน train ซ้ำ (ยังไม่มีโฟลเดอร์ = ซ่อน)
            string trainedFolder = null;
            // The open-folder label and path are both passed only when retraining and the folder
            // exists on disk; otherwise both are null.
            if (count > 0)
            {
                var folder = engine.GetTrainingImageFolder(product.code);
                if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
                {
                    trainedFolder = folder;
                }
            }

            // The dialog answers through a callback, and the TaskCompletionSource turns that
            // answer into the awaited result. TrySetResult ignores any call after the first.
            var tcs = new TaskCompletionSource<bool>();
            Utility.Instance.ShowConfirmDialog(
                "AITraining".Translate(),
                content,
                "DialogConfirmBtn".Translate(),
                "DialogCancelBtn".Translate(),
                dialogHostIdentifier,
                confirmed => tcs.TrySetResult(confirmed),
                trainedFolder != null ? "AITrainingOpenImageFolder".Translate() : null,
                trainedFolder,
                preview);
            return await tcs.Task;
        }

        /// <summary>
        /// Decodes image bytes into a frozen BitmapImage. Returns null for null or empty input, or
        /// when decoding throws.
        /// </summary>
        private static BitmapImage BytesToPreviewImage(byte[] bytes, Serilog.Core.Logger logError)
        {
            if (bytes == null || bytes.Length == 0)
            {
                return null;
            }
            try
            {
                var bi = new BitmapImage();
                using (var ms = new MemoryStream(bytes))
                {
                    bi.BeginInit();
                    // OnLoad reads the whole stream during EndInit, which is why the MemoryStream
                    // can be disposed when the using block ends.
                    bi.CacheOption = BitmapCacheOption.OnLoad;
                    bi.StreamSource = ms;
                    bi.EndInit();
                    // A frozen bitmap is read-only and can be used from threads other than the one
                    // that created it.
                    bi.Freeze();
                }
                return bi;
            }
            catch (Exception ex)
            {
                logError?.Error(ex, "Error decoding AI training preview");
                return null;
            }
        }
    }
}
