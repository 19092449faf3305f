/*
 * Handles CCTV recording around a sale, plus out-of-stock alerts, printer copy counts and the
 * pause-sale button. StartCameraVideoRecording has LibVLC record a timestamp-named mp4 into
 * CCTVSetting.outputPath. EndRecordVideo later stops the player, renames that file to the given
 * code and writes a history row. In image mode it asks the CCTV helper for a capture instead.
 * OnCancelRecordCamera deletes the temporary file instead of keeping it. Start, End and Cancel
 * share videoPlayer, TmpVideoFileName and StartTimestamp, so End or Cancel must follow a Start
 * that set TmpVideoFileName; they rebuild the same path from it.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using Dapper;
using LibVLCSharp.Shared;
using Newtonsoft.Json;
using OpenCvSharp;
using Prism.Commands;
using solbeto.DatabaseServices;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using Prism.Mvvm;
using solbeto.Views;
using Realms;
using Prism.Services.Dialogs;
using Prism.Regions;
using Serilog;
using System.Timers;
using System.Diagnostics;
using System.Windows.Media.Animation;
using solbeto.Services;
using System.Windows.Threading;

namespace solbeto.ViewModels
{
    public partial class ShopTabsViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        /// <summary>
        /// For each order whose _id is in BaseProductList, works out the product's stock after the
        /// order and collects a notification when it is zero or below. Orders with attribute_status
        /// set, or with no matching product, are skipped. Example: stock 3 and an order stock of 3
        /// give 0, so a notification is raised; stock 5 and order stock 2 give 3, so none is.
        /// </summary>
        private async Task CheckOutOfStockOrderListAndSendNotfication(IList<Order> orderList)
        {
            var notifications = new List<MQTTNotification>();
            foreach (var order in orderList)
            {
                var index = BaseProductList.FindIndex(p => p._id.Equals(order._id));
                if (index >= 0)
                {
                    if (!order.attribute_status)
                    {
                        var onHandStock = BaseProductList[index].stock;
                        if (order.status_serial_number)
                        {
                            foreach (var item in order.serial_numbers)
                            {
                                // Serials are compared after removing spaces and lowercasing, so a
                                // product serial "AB 12" matches an order serial "ab12".
                                var indexSerial = BaseProductList[index].serial_numbers.ToList().FindIndex(s => {
                                    var sn = s.serial_number.Replace(" ", "").ToLower();
                                    var orderSn = item.serial_number.Replace(" ", "").ToLower();             
                                    return sn.Equals(orderSn);
                                });
                                if (indexSerial >= 0)
                                {
                                    // Each order serial found among the product's serials takes
                                    // off exactly one unit; order serials not found there take off
                                    // nothing.
                                    onHandStock = onHandStock.Subtract(1).ToDouble();
                                }
                            }
                        }
                        else
                        {
                            onHandStock = onHandStock.Subtract(order.stock).ToDouble();
                        }
                        // Negative results also count, so overselling is reported the same way as
                        // an exact sell-out.
                        if (onHandStock <= 0)
                        {
                            var notification = new MQTTNotification
                            {
                                id = Guid.NewGuid().ToString(),
                                ver = "1.0",
                                command = "noti",
                                category = "stock",
                                subcategory = "outOfStock",
                                title = "สต๊อกหมด",
                                subtitle = "รหัส:" + BaseProductList[index].code + " ชื่อ:" + BaseProductList[index].name,
                                detail = "-",
                                timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(),
                                read = false
                            };
                            notifications.Add(notification);
                        }
                    }
                }
            }
            // Runs even when no notification was built, so both calls must accept an empty list.
            await SaveAndSendNotificaionToClientDevice(notifications);
            OnLoadNotification(notifications);
        }

        private void StartCameraVideoRecording()
        {
            // A clip starts only when recording is enabled, the file type is video and
            // StartTimestamp is empty. Image mode records nothing here; the capture happens when
            // the sale ends. Any mode other than "IPCam" or "WebCam" does nothing.
            if (CCTVSetting != null && CCTVSetting.isEnable && StartTimestamp.Equals("") && CCTVSetting.fileType.Equals("video"))
            {
                if(CCTVSetting.mode == "IPCam")
                {
                    StartRecordVideoIPCamera();
                }
                else if (CCTVSetting.mode == "WebCam")
                {
                    StartRecordVideoWebCam();
                }
            }
        }

        private void StartRecordVideoIPCamera()
        {
            try
            {
                if (CCTVSetting != null && CCTVSetting.isEnable)
                {
                    // The temporary name is the current Unix time in milliseconds, so a value of
                    // 12345 gives "12345.mp4" in the output folder. EndRecordVideo and
                    // OnCancelRecordCamera rebuild this path from TmpVideoFileName, so it must not
                    // change while the clip is open.
                    TmpVideoFileName = $"{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}";
                    var videoFileName = Path.Combine(CCTVSetting.outputPath, TmpVideoFileName + ".mp4");
                    // quality is a percentage turned into a scale factor for the transcoder, e.g.
                    // 50 gives 0.5. The double cast keeps 50 / 100 from truncating to 0.
                    var scale = ((double)CCTVSetting.quality / 100);
                    using (Media media = new Media(videoLibVlc, new Uri(CCTVSetting.address)))
                    {
                        media.AddOption(":dshow-vdev=" + CCTVSetting.name);
                        // With showLiveCamera, the duplicate output both shows the stream and
                        // writes the transcoded mp4. Without it, the stream goes only to the file,
                        // and that branch also encodes audio as AAC.
                        media.AddOption(":screen-fps=24");
                        // for local file name
                        if (CCTVSetting.showLiveCamera)
                            media.AddOption($":sout=#duplicate{{dst=display,dst=\"transcode{{vcodec=h264,vb=1024,scale={scale}}}:standard{{access=file,mux=mp4,dst='{videoFileName}'}}\"}}");
                        else
                            media.AddOption(":sout=#transcode{vcodec=h264,vb=1024,scale=" + scale + ",acodec=mp4a,ab=96,channels=2,samplerate=44100}:file{dst=" + videoFileName + "}");
                        // no-sout-all keeps only one stream of each kind in the output; sout-keep
                        // keeps the output chain open while the player runs.
                        media.AddOption(":no-sout-all");
                        media.AddOption(":sout-keep");
                        // Playing the media is what starts writing the file; the shared
                        // videoPlayer is later stopped by the end or cancel methods.
                        videoPlayer.Play(media);
                    }
                }
            }catch(Exception ex)
            {
                _logError.Error(ex, ex.Message);
                // Any failure here, not only a missing camera, is logged and reported with the
                // same "IP camera not found" text.
                Utility.Instance.ShowAlertDialogWithForegroundAsync("DialogConfirmErrorCommonTitle".Translate(), "IP camera not found", "", SHOP_DIALOG_HOST);
            }
        }

        private void StartRecordVideoWebCam()
        {
            try
            {
                if (CCTVSetting != null && CCTVSetting.isEnable)
                {
                    TmpVideoFileName = $"{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}";
                    var videoFileName = Path.Combine(CCTVSetting.outputPath, TmpVideoFileName + ".mp4");
                    var scale = ((double)CCTVSetting.quality / 100);
                    // Opens the DirectShow capture device named in CCTVSetting.name, at a fixed
                    // 640x480.
                    using (Media media = new Media(videoLibVlc, "dshow://", FromType.FromLocation))
                    {
                        media.AddOption(":dshow-vdev=" + CCTVSetting.name);
                        media.AddOption(":dshow-size=640x480");
                        // The live preview is added only when showLiveCamera is set and the first
                        // tab is selected. The preview leg drops audio, while the file leg keeps
                        // it.
                        media.AddOption(":screen-fps=24");
                        // for local file name
                        if (CCTVSetting.showLiveCamera &&
                            SelectedTabIndex == 0)
                            media.AddOption($":sout=#duplicate{{dst=display{{noaudio}},dst=\"transcode{{vcodec=h264,vb=1024,scale={scale},acodec=mp4a,ab=96,channels=2,samplerate=44100}}:standard{{access=file,mux=mp4,dst='{videoFileName}'}}\"}}");
                        else
                            media.AddOption($":sout=#transcode{{vcodec=h264,vb=1024,scale={scale},acodec=mp4a,ab=96,channels=2,samplerate=44100}}:file{{dst='{videoFileName}'}}");
                        media.AddOption(":no-sout-all");
                        media.AddOption(":sout-keep");
                        videoPlayer.Play(media);
                    }
                }
                else
                {
                    // Reached only when the setting is null or disabled; the alert is still shown.
                    Utility.Instance.ShowAlertDialogWithForegroundAsync("DialogConfirmErrorCommonTitle".Translate(), "WebCam not found", "", SHOP_DIALOG_HOST);
                }
            }catch(Exception ex)
            {
                _logError.Error(ex, ex.Message);
                Utility.Instance.ShowAlertDialogWithForegroundAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", SHOP_DIALOG_HOST);
            }
        }

        /// <summary>
        /// Returns at once, because the stop, wait and rename run on a background task. Any error
        /// inside that task is logged and never shown to the user. If the temporary file does not
        /// exist after the wait, nothing is renamed and no history is saved.
        /// </summary>
        private void EndRecordVideoIPCamera(string code)
        {
            try
            {
                if(CCTVSetting != null && CCTVSetting.isEnable)
                {
                    Task.Run(async () =>
                    {
                        string fileName = "";
                        string newFileName = "";
                        try
                        {
                            if (CCTVSetting.fileType.Equals("video"))
                            {
                                videoPlayer.Stop();
                                // for use file name
                                fileName = Path.Combine(CCTVSetting.outputPath, TmpVideoFileName + ".mp4");
                                newFileName = Path.Combine(CCTVSetting.outputPath, code + ".mp4");
                                // Waits two seconds after Stop so the player can finish writing
                                // the mp4 and release it before it is moved.
                                await Task.Delay(2000);
                                if (File.Exists(fileName))
                                {
                                    _logError.Information(fileName + " === " + newFileName);
                                    // The move fails if a file named after this code already
                                    // exists in the folder. That error is only logged; its message
                                    // does not match the locked-file check below, so it is not
                                    // queued.
                                    File.Move(fileName, newFileName);
                                    // Clears TmpVideoFileName only if it still points at the moved
                                    // file. If a new recording set a new name during the wait,
                                    // that new name is kept.
                                    if (Path.Combine(CCTVSetting.outputPath, TmpVideoFileName + ".mp4") == fileName)
                                        TmpVideoFileName = "";
                                    // Not awaited; saveCCTVHistoryAsync catches and logs its own
                                    // errors.
                                    saveCCTVHistoryAsync(code, newFileName);
                                }
                            }
                            else
                            {
                                _cctvHelper.CaptureImageIPCamera(code);
                            }
                        }
                        catch (Exception ex)
                        {
                            _logError.Error(ex, ex.Message);
                            // A file still held by another process is queued as "old,new" in
                            // MoveFileCCTVList with value "0". timerMoveFileCCTV is then enabled
                            // so the move can be handled later.
                            if (ex.Message.Contains("another process"))
                            {
                                MoveFileCCTVList.Add(new StringData { name = fileName + "," + newFileName, value = "0" });
                                timerMoveFileCCTV.IsEnabled = true;
                            }
                        }
                    });
                }
            }catch(Exception ex)
            {
                // Catches only errors raised before the background task starts.
                _logError.Error(ex, ex.Message);
                Utility.Instance.ShowAlertDialogWithForegroundAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", SHOP_DIALOG_HOST);
            }
        }

        /// <summary>
        /// Sends the end of a sale to the IP-camera or webcam handler, matching the mode used to
        /// start. Other modes and a disabled setting do nothing.
        /// </summary>
        private void EndRecordVideo(string code)
        {
            if(CCTVSetting != null && CCTVSetting.isEnable)
            {
                if(CCTVSetting.mode == "IPCam")
                {
                    EndRecordVideoIPCamera(code);
                }else if(CCTVSetting.mode == "WebCam")
                {
                    EndRecordVideoWebCam(code);
                }
            }
        }

        /// <summary>
        /// Same flow as EndRecordVideoIPCamera, including the two-second wait, rename and retry
        /// queue. Only image mode differs: it captures from the webcam.
        /// </summary>
        private void EndRecordVideoWebCam(string code)
        {
            try
            {
                if (CCTVSetting != null && CCTVSetting.isEnable)
                {
                    Task.Run(async () =>
                    {
                        string fileName = "";
                        string newFileName = "";
                        try
                        {
                            if (CCTVSetting.fileType.Equals("video"))
                            {
                                videoPlayer.Stop();
                                // for use file name
                                fileName = Path.Combine(CCTVSetting.outputPath, TmpVideoFileName + ".mp4");
                                newFileName = Path.Combine(CCTVSetting.outputPath, code + ".mp4");
                                await Task.Delay(2000);
                                if (File.Exists(fileName))
                                {
                                    _logError.Information(fileName + " === " + newFileName);
                                    File.Move(fileName, newFileName);
                                    if (Path.Combine(CCTVSetting.outputPath, TmpVideoFileName + ".mp4") == fileName)
                                        TmpVideoFileName = "";
                                    saveCCTVHistoryAsync(code, newFileName);
                                }
                            }
                            else
                            {
                                _cctvHelper.CaptureImageWebCam(code);
                            }
                        }
                        catch (Exception ex)
                        {
                            _logError.Error(ex, ex.Message);
                            if (ex.Message.Contains("another process"))
                            {
                                MoveFileCCTVList.Add(new StringData { name = fileName + "," + newFileName, value = "0" });
                                timerMoveFileCCTV.IsEnabled = true;
                            }
                        }
                    });
                }
            }catch(Exception ex)
            {
                _logError.Error(ex, ex.Message);
                Utility.Instance.ShowAlertDialogWithForegroundAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", SHOP_DIALOG_HOST);
            }
        }

        /// <summary>
        /// async void, so callers cannot await it or see its errors; failures are only logged. The
        /// row stores the current time as converted by Utility, the code, the file type, the camera
        /// name and the renamed path.
        /// </summary>
        private async void saveCCTVHistoryAsync(string code, string fileName)
        {
            try
            {
                var sdatetime = Utility.Instance.UnixTimeStampToDateTime(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()).ToString();
                var cctvHistory = new CCTVHistory(sdatetime, code, CCTVSetting.fileType, CCTVSetting.name, "-", fileName);
                await SQLiteHelper.InstanceCustoms.InsertCCTVHistoryTable(cctvHistory, null);
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
            }
        }

        /// <summary>
        /// Throws away the clip in progress. Nothing is done unless there is an output path and a
        /// temporary name, so a cancel with no clip started is a no-op.
        /// </summary>
        private void OnCancelRecordCamera()
        {
            try
            {
                if (CCTVSetting != null && CCTVSetting.isEnable && !string.IsNullOrWhiteSpace(CCTVSetting.outputPath) && !string.IsNullOrWhiteSpace(TmpVideoFileName))
                {
                    Task.Run(async () =>
                    {
                        try
                        {
                            var fileName = Path.Combine(CCTVSetting.outputPath, TmpVideoFileName + ".mp4");
                            // Stops the player before deleting, because the open recording would
                            // otherwise keep the file in use.
                            videoPlayer?.Stop();
                            if (File.Exists(fileName))
                            {
                                // Same two-second wait as the end methods, so the stopped player
                                // releases the file before it is deleted.
                                await Task.Delay(2000);
                                File.Delete(fileName);
                                // Both fields are reset only when the file existed or the delete
                                // failed. Otherwise StartTimestamp keeps its value, and
                                // StartCameraVideoRecording will not start a new clip while it is
                                // non-empty.
                                TmpVideoFileName = "";
                                StartTimestamp = "";
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any failure, including a locked file, still resets both fields, so
                            // the next start is not blocked.
                            _logError.Error(ex, ex.Message);
                            TmpVideoFileName = "";
                            StartTimestamp = "";
                        }
                    });
                }
            }catch(Exception ex)
            {
                _logError.Error(ex, ex.Message);
                Utility.Instance.ShowAlertDialogWithForegroundAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", SHOP_DIALOG_HOST);
            }
        }


        /// <summary>
        /// Builds the expected file name from the code, with mp4 for video mode and jpg otherwise.
        /// It then opens Explorer with that file selected, or shows a not-found alert that names
        /// it.
        /// </summary>
        private void OnOpenFileCCTV(string code)
        {
            try
            {
                if (CCTVSetting != null && CCTVSetting.isEnable)
                {
                    var typeFile = CCTVSetting.fileType.Equals("video") ? "mp4" : "jpg";
                    var fileName = Path.Combine(CCTVSetting.outputPath, code + "." + typeFile);
                    if (File.Exists(fileName))
                    {
                        var argument = "/select, \"" + fileName;
                        System.Diagnostics.Process.Start("explorer.exe", argument);
                    }
                    else
                    {
                        Utility.Instance.ShowAlertDialogWithForegroundAsync("DialogConfirmErrorCommonTitle".Translate(), "ไม่พบไฟล์นี้ " + code + "." + typeFile, "", SHOP_DIALOG_HOST);
                    }
                }
            }catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                Utility.Instance.ShowAlertDialogWithForegroundAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", SHOP_DIALOG_HOST);
            }
        }

        /// <summary>
        /// Sums NumberCopyPauseSale over printers that are enabled and have pause sale on. For
        /// example, two such printers set to 1 and 2 copies give 3; with no match the result is 0.
        /// </summary>
        private int GetCopyNumberPauseSale()
        {
            var printers = PrinterList.Where(printer => 
                printer.isEnablePrinter && printer.isEnablePauseSale).ToList();
            return printers.Aggregate(0, (pre,current) => pre + current.NumberCopyPauseSale);
        }
        /// <summary>
        /// An enabled default printer counts even without the delivery-receipt flag, adding its
        /// NumberCopyReceiptDelivery to the total.
        /// </summary>
        private int GetCopyNumberDelivery()
        {
            var printers = PrinterList.Where(printer =>
                printer.isEnablePrinter && 
                (printer.isEnableReceiptDelivery || printer.isDefault)).ToList();
            return printers.Aggregate(0, (pre, current) => pre + current.NumberCopyReceiptDelivery);
        }

        /// <summary>
        /// Outside restaurant mode, the button follows the staff pause-sale permission. A missing
        /// staff record, employment type or permission set counts as true, so the button shows. In
        /// restaurant mode it always shows.
        /// </summary>
        private void AdjustShowPauseSaleButton()
        {
            if (!isEnableRestaurant)
            {
                isShowPauseSaleButton = StaffData?.employment_type?.permissions?.pause_sell_access ?? true;
            }
            else
            {
                isShowPauseSaleButton = true;
            }
        }
    }
}
