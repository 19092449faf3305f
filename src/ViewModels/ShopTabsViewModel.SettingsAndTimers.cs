/*
 * Turns codes into barcode and QR images, reloads settings, printer templates, kitchen display
 * groups and CCTV playback from the local database, and drives the view model's periodic work
 * through dispatcher timers. Image building runs the encoder on a worker thread, then finishes
 * each BitmapImage on the application dispatcher so bindings can use it. The promotion countdowns
 * hold a number of seconds that their one-second tick handlers decrement; at zero they stop and
 * reload promotions, asking first when the order is not empty. Other timers check the EDC
 * connection, refresh the last-update text, post a restaurant status summary and run the receipt
 * time and RAM checks. The Dispatcher* methods must create each timer before any Start or Stop
 * method touches it.
 */
using LibVLCSharp.Shared;
using Newtonsoft.Json;
using solbeto.DatabaseServices;
using solbeto.EDCLib.Services;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model.Enum;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Management;
using System.Media;
using System.Printing;
using System.Security.Cryptography;
using solbeto.Model;
using solbeto.Properties;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Xps.Packaging;
using System.Windows.Xps.Serialization;
using Config = solbeto.Properties.Settings;
using Control = System.Windows.Controls.Control;

namespace solbeto.ViewModels
{
    public partial class ShopTabsViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        /// <summary>
        /// Returns a 400x60 CODE_128 image of the code, or null when encoding or decoding throws
        /// for any reason. The caller gets the image instead of a property being set.
        /// </summary>
        private async Task<BitmapImage> GenerateProductBarcodeImage(string code)
        {
            try
            {
                BitmapImage _tmpQRCodeImage;
                // The BitmapImage is created on the calling thread before Task.Run, and its
                // initialisation is later run on the application dispatcher.
                _tmpQRCodeImage = new BitmapImage();
                await Task.Run(() =>
                {
                    using (MemoryStream ms = new MemoryStream())
                    {
                        // PureBarcode with a zero margin gives only the bars, with no printed text
                        // and no quiet zone around them.
                        var writer = new ZXing.BarcodeWriter()
                        {
                            Format = ZXing.BarcodeFormat.CODE_128,
                            Options = new ZXing.Common.EncodingOptions()
                            {
                                Height = 60,
                                Width = 400,
                                Margin = 0,
                                PureBarcode = true,

                            }
                        };
                        using (Bitmap bitmap = writer.Write(code))
                        {
                            bitmap.Save(ms, ImageFormat.Jpeg);
                            // Rewinding is required because Save leaves the position at the end,
                            // and EndInit reads the stream from its current position.
                            ms.Position = 0;
                        }
                        // Invoke is synchronous, so EndInit runs while the using block still holds
                        // the stream open.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            _tmpQRCodeImage.BeginInit();
                            _tmpQRCodeImage.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                            // OnLoad makes EndInit read the whole stream at once, so the image
                            // stays valid after the MemoryStream is disposed at the end of the
                            // using block.
                            _tmpQRCodeImage.CacheOption = BitmapCacheOption.OnLoad;
                            _tmpQRCodeImage.UriSource = null;
                            _tmpQRCodeImage.StreamSource = ms;
                            _tmpQRCodeImage.EndInit();
                        });
                    }
                });
                return _tmpQRCodeImage;
            }
            catch
            {
                // Every exception is swallowed without logging, so a null result is the only sign
                // of failure.
                return null;
            }
        }

        /// <summary>
        /// Same pipeline as the product barcode, but 200x50, and the result is stored in
        /// TransactionBarCodeImage instead of being returned.
        /// </summary>
        private async Task GenerateTransactionBarcodeImage(string code)
        {
            try
            {

                // A null or blank code returns early and leaves TransactionBarCodeImage as it was.
                // The catch below is what clears it on failure.
                if (String.IsNullOrWhiteSpace(code))
                {
                    return;
                }

                BitmapImage _tmpQRCodeImage;
                _tmpQRCodeImage = new BitmapImage();
                await Task.Run(() =>
                {



                    using (MemoryStream ms = new MemoryStream())
                    {
                        var writer = new ZXing.BarcodeWriter()
                        {
                            Format = ZXing.BarcodeFormat.CODE_128,
                            Options = new ZXing.Common.EncodingOptions()
                            {
                                Height = 50,
                                Width = 200,
                                Margin = 0,
                                PureBarcode = true,

                            }
                        };
                        using (Bitmap bitmap = writer.Write(code))
                        {
                            bitmap.Save(ms, ImageFormat.Jpeg);
                            ms.Position = 0;
                        }
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            _tmpQRCodeImage.BeginInit();
                            _tmpQRCodeImage.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                            _tmpQRCodeImage.CacheOption = BitmapCacheOption.OnLoad;
                            _tmpQRCodeImage.UriSource = null; // << not needed if StreamSource is used
                            _tmpQRCodeImage.StreamSource = ms;
                            _tmpQRCodeImage.EndInit();
                            // The property is set inside the dispatcher call, so change
                            // notification is raised on the UI thread.
                            TransactionBarCodeImage = _tmpQRCodeImage;
                        });
                    }




                });
            }
            catch (Exception ex)
            {
                // Clears the image so a failed code does not leave the previous transaction's
                // barcode on screen.
                TransactionBarCodeImage = null;
                _logError.Error(ex, ex.Message);
            }


        }

        /// <summary>
        /// Builds a 200x200 QR code and stores it in ETaxQRCodeImage, or sets it to null and logs
        /// when anything throws.
        /// </summary>
        private async Task GenerateETaxQRcode(String code)
        {
            try
            {
                BitmapImage _tmpQRCodeImage;
                _tmpQRCodeImage = new BitmapImage();
                await Task.Run(() =>
                {
                    using (MemoryStream ms = new MemoryStream())
                    {
                        var writer = new ZXing.BarcodeWriter()
                        {
                            Format = ZXing.BarcodeFormat.QR_CODE,
                            Options = new ZXing.Common.EncodingOptions()
                            {
                                Height = 200,
                                Width = 200,
                                Margin = 0,
                                PureBarcode = true,
                            }
                        };
                        using (Bitmap bitmap = writer.Write(code))
                        {
                            bitmap.Save(ms, ImageFormat.Jpeg);
                            ms.Position = 0;
                        }
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            _tmpQRCodeImage.BeginInit();
                            _tmpQRCodeImage.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                            _tmpQRCodeImage.CacheOption = BitmapCacheOption.OnLoad;
                            _tmpQRCodeImage.UriSource = null; // << not needed if StreamSource is used
                            _tmpQRCodeImage.StreamSource = ms;
                            _tmpQRCodeImage.EndInit();
                            ETaxQRCodeImage = _tmpQRCodeImage;
                        });
                    }
                });
            }
            catch (Exception ex)
            {
                ETaxQRCodeImage = null;
                _logError.Error(ex, ex.Message);
            }
        }

        /// <summary>
        /// async void, so callers cannot await it. Fields are copied from
        /// Utility.Instance.SolveNorettings before the await, and the rest after the template
        /// loads. Any exception is logged and shown in the shop dialog host.
        /// </summary>
        private async void UpdateSolveNorettings()
        {
            try
            {
                SolveNorettings = Utility.Instance.SolveNorettings;
                isShowQRCodePromtPay = SolveNorettings.isShowQRCodePromtPay;
                isEnableQueueSystem = SolveNorettings.ExtraSettingsObj.isEnableQueueSystem;
                TemplatePauseSale = await SQLiteHelper.Instance.GetTemplatePauseSale();
                CategoryLayoutType = SolveNorettings.CategoryLayoutType;
                CategoryQuickLayoutType = SolveNorettings.CategoryQuickLayoutType;
                PinProductDisplayType = SolveNorettings.ExtraSettingsObj.pinProductDisplayType;
                isShowPromotionLayout = SolveNorettings.isShowPromotionLayout;
                showQueueBarCodeInOrderLabel = SolveNorettings.ExtraSettingsObj.showQueueBarCodeInOrderLabel;
                showQueueBarCodeInOrderReceipt = SolveNorettings.ExtraSettingsObj.showQueueBarCodeInOrderReceipt;
                // Raised by name after all the copied fields are set, so bindings that read
                // through SolveNorettings see the new values together.
                RaisePropertyChanged("SolveNorettings");
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", SHOP_DIALOG_HOST);
            }
        }

        /// <summary>
        /// Reloads every kitchen display, then rebuilds the category grouping from the new list.
        /// The grouping is never built from a partial load.
        /// </summary>
        private async void UpdateKitchenDisplaySettings()
        {
            try
            {
                KitchenDisplayList = await SQLiteHelper.Instance.GetKitchenDisplayFullAllAsync();
                HandleGroupShowIdForKitchenDisplay();
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", SHOP_DIALOG_HOST);
            }
        }

        /// <summary>
        /// Groups display ShowIds by the exact, ordered list of category ids. Displays A and B with
        /// categories [c1, c2] and C with [c3] give {"c1 ,c2": [A, B], "c3": [C]}. [c2, c1] would
        /// form a separate group.
        /// </summary>
        private void HandleGroupShowIdForKitchenDisplay()
        {
            // Cleared first so that repeated reloads do not append ShowIds to groups from the
            // previous list.
            KitchenDisplayGroupDict.Clear();
            for (var i = 0; i < KitchenDisplayList.Count; i++)
            {
                var kitchenDisplay = KitchenDisplayList[i];
                List<string> specificCategoryIdList = kitchenDisplay.SpecificPrintingCatelgoies.Select(item => item._id).ToList();
                var key = String.Join(" ,", specificCategoryIdList);
                if (!KitchenDisplayGroupDict.ContainsKey(key))
                {

                    KitchenDisplayGroupDict.Add(key, new List<string>() { kitchenDisplay.ShowId });

                }
                else
                {
                    KitchenDisplayGroupDict[key].Add(kitchenDisplay.ShowId);
                }
            }
        }

        /// <summary>
        /// Only the first CCTV setting is used, and nothing is done when the list is empty or that
        /// entry is disabled.
        /// </summary>
        private async void UpdateCCTVSettings()
        {
            var tmpCCTVSettingList = await SQLiteHelper.Instance.GetCCTVList();
            if (tmpCCTVSettingList.Count == 0)
            {
                return;
            }
            CCTVSetting = tmpCCTVSettingList[0];
            if (!CCTVSetting.isEnable)
            {
                return;
            }

            // LibVLC native libraries must be initialised before any LibVLC or MediaPlayer is
            // constructed below.
            Core.Initialize();
            if (CCTVSetting.fileType.Equals("video"))
            {
                // A recording in progress ends through OnCancelRecordCamera while the order has
                // products. With an empty order, playback is just stopped.
                if (videoPlayer?.IsPlaying ?? false)
                {
                    if (OrderProductList.Count > 0)
                    {
                        OnCancelRecordCamera();
                    } else
                    {
                        videoPlayer.Stop();
                    }
                    
                }
                // The player is disposed before the LibVLC instance it was created from, and both
                // are rebuilt so that new settings take effect.
                videoPlayer?.Dispose();
                videoLibVlc?.Dispose();
                videoLibVlc = new LibVLC();
                videoPlayer = new LibVLCSharp.Shared.MediaPlayer(videoLibVlc);
            } else
            {

                // Non-video file types skip LibVLC and get a new CCTVHelper bound to the current
                // setting and database name.
                _cctvHelper = new CCTVHelper(CCTVSetting, SolveNorettings.DBName);
            }


        }

        /// <summary>
        /// Builds receipt, pause-sale and ticket templates from the enabled printers. The bound
        /// collections are replaced only after all three lists are built, so an exception part way
        /// leaves the previous templates in place.
        /// </summary>
        private async void UpdatePrinterSettings()
        {
            try
            {
                SolveNorettings = Utility.Instance.SolveNorettings;
                isShowQRCodePromtPay = SolveNorettings.isShowQRCodePromtPay;
                PrinterList = await SQLiteHelper.Instance.GetPrinterAllAsync();
                TemplatePauseSale = await SQLiteHelper.Instance.GetTemplatePauseSale();

                // Receipt printers must be enabled and either default, receipt-enabled or
                // delivery-receipt-enabled.
                var printers = PrinterList
                    .Where(printer => printer.isEnablePrinter && (printer.isDefault || printer.isEnableReceipt || printer.isEnableReceiptDelivery))
                    .ToList();
                List<ReceiptTemplate> tmpReceiptTemplates = new List<ReceiptTemplate>();
                printers.ForEach(printer =>
                {
                    ReceiptTemplate receiptTemplate = ShopHelper.Instance.GetReceiptTemplate(printer, ShopSetting);
                    tmpReceiptTemplates.Add(receiptTemplate);

                });

                // Pause-sale and ticket templates share this printer set: enabled printers that
                // are default, order-enabled or pause-sale-enabled.
                var pauseSalePrinters = PrinterList
                    .Where(printer => printer.isEnablePrinter && (printer.isDefault || printer.isEnableOrder || printer.isEnablePauseSale))
                .ToList();
                List<ReceiptTemplate> tmpPauseSaleTemplates = new List<ReceiptTemplate>();
                pauseSalePrinters.ForEach(printer =>
                {
                    // The printer and the resulting template are cloned here, and only here, so
                    // pause-sale templates are separate objects from the ticket templates built
                    // from the same printers below.
                    ReceiptTemplate receiptTemplate = ShopHelper.Instance.GetReceiptTemplate(printer.Clone(), ShopSetting);
                    tmpPauseSaleTemplates.Add(receiptTemplate.Clone());

                });

                List<ReceiptTemplate> tmpTicketTemplates = new List<ReceiptTemplate>();
                pauseSalePrinters.ForEach(printer =>
                {
                    ReceiptTemplate receiptTemplate = ShopHelper.Instance.GetReceiptTemplate(printer, ShopSetting);
                    tmpTicketTemplates.Add(receiptTemplate);

                });

                RaisePropertyChanged("SolveNorettings");
                ReceiptTemplates = new ObservableCollection<ReceiptTemplate>(tmpReceiptTemplates);
                PauseSaleTemplates = new ObservableCollection<ReceiptTemplate>(tmpPauseSaleTemplates);
                // ShopHelper gets the same list instance so that code outside this view model sees
                // the same pause-sale templates.
                ShopHelper.Instance.PauseSaleTemplates = tmpPauseSaleTemplates;

                // PromptPay templates are built from the receipt list, so both collections hold
                // the same template objects.
                PromptPayTemplates = new ObservableCollection<ReceiptTemplate>(tmpReceiptTemplates);
                TicketTemplates = new ObservableCollection<ReceiptTemplate>(tmpTicketTemplates);

            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", SHOP_DIALOG_HOST);
            }



        }

        /// <summary>
        /// The timer ticks once a second, and the handler fires one tick after the count reaches
        /// zero. Start(3) counts 2, 1, 0 and acts on the fourth tick.
        /// </summary>
        public void StartNextPromotionTimeout(double second)
        {
            remainingNextPromotionTimeout = second;
            timeoutNextPromotion.Start();
        }

        /// <summary>
        /// The count is cleared as well as stopped, so a later tick, if any, goes straight to the
        /// reload path.
        /// </summary>
        public void StopNextPromotionTimeout()
        {
            timeoutNextPromotion.Stop();
            remainingNextPromotionTimeout = 0;
        }

        public void StartExpirePromotionTimeout(double second)
        {
            remainingExpirePromotionTimeout = second;
            timeoutExpirePromotion.Start();
        }

        /// <summary>
        /// Also clears the expire-soon flag, so the warning disappears whenever the countdown is
        /// stopped.
        /// </summary>
        public void StopExpirePromotionTimeout()
        {
            timeoutExpirePromotion.Stop();
            remainingExpirePromotionTimeout = 0;
            isPromotionExpireSoon = false;
        }

        /// <summary>
        /// The timer is bound to the dispatcher of the calling thread and created disabled;
        /// StartNextPromotionTimeout enables it.
        /// </summary>
        private void DispatcherTimeoutNextPromotion()
        {
            timeoutNextPromotion = new DispatcherTimer(new TimeSpan(0, 0, 0, 1, 0), DispatcherPriority.Background, TimeoutNextPromotion_Tick, Dispatcher.CurrentDispatcher);
            timeoutNextPromotion.IsEnabled = false;
        }

        private void DispatcherTimeoutExpirePromotion()
        {
            timeoutExpirePromotion = new DispatcherTimer(new TimeSpan(0, 0, 0, 1, 0), DispatcherPriority.Background, TimeoutExpirePromotion_Tick, Dispatcher.CurrentDispatcher);
            timeoutExpirePromotion.IsEnabled = false;
        }

        private void TimeoutNextPromotion_Tick(object sender, EventArgs e)
        {

            // Decrements once per tick until zero. Only the tick after zero stops the timer and
            // reloads.
            if (remainingNextPromotionTimeout > 0)
            {
                remainingNextPromotionTimeout -= 1;
                return;
            }

            // Stopping before the dialog means a cancelled reload does not repeat every second.
            StopNextPromotionTimeout();
            Application.Current.Dispatcher.Invoke(() =>
            {


            // With products in the order, reloading waits for the user to confirm. With an empty
            // order, it reloads at once.
            if (OrderProductList.Count > 0)
            {

                    
                    Utility.Instance.ShowConfirmDialog("โปรโมชั่นมีการเปลี่ยนแปลง", "กรุณารีโหลดข้อมูลใหม่ เพื่อใช้งานโปรโมชั่นใหม่ล่าสุด", "รีโหลดข้อมูล", "ยกเลิก", SHOP_DIALOG_HOST, (result) =>
                    {
                    if (result)
                    {

                            OnFilteredPromotions();
                    }
                });
                return;
            }
            OnFilteredPromotions();
            });

        }

        /// <summary>
        /// Each tick also updates the minutes shown, rounded up. 1,805 seconds becomes 1,804 and
        /// shows 31. Five ticks later, at 1,800, it shows 30 and the warning turns on.
        /// </summary>
        private void TimeoutExpirePromotion_Tick(object sender, EventArgs e)
        {
            if (remainingExpirePromotionTimeout > 0)
            {
                remainingExpirePromotionTimeout -= 1;
                double remainingMinutes = Math.Ceiling(remainingExpirePromotionTimeout / 60);
                PromotionExpireMinute = remainingMinutes.ToString();
                // The warning turns on at 30 minutes (1,800 seconds) or less, unless the user has
                // dismissed it with isForceClosePromotionExpireSoon.
                if (remainingExpirePromotionTimeout <= TimeSpan.FromMinutes(30).TotalSeconds && !isForceClosePromotionExpireSoon)
                {
                    isPromotionExpireSoon = true;
                }
                return;
            }

            // At zero this follows the same stop-then-reload path as the next-promotion timer,
            // including the confirmation when the order is not empty.
            StopExpirePromotionTimeout();
            Application.Current.Dispatcher.Invoke(() =>
            {


                if (OrderProductList.Count > 0)
                {
                    Utility.Instance.ShowConfirmDialog("โปรโมชั่นมีการเปลี่ยนแปลง", "กรุณารีโหลดข้อมูลใหม่ เพื่อใช้งานโปรโมชั่นใหม่ล่าสุด", "รีโหลดข้อมูล", "ยกเลิก", SHOP_DIALOG_HOST, (result) =>
                    {
                        if (result)
                        {

                            OnFilteredPromotions();
                        }
                    });
                    return;
                }
                OnFilteredPromotions();
            });

        }

        /// <summary>
        /// Checks every 15 seconds once enabled. It starts disabled, so nothing is checked until
        /// other code turns it on.
        /// </summary>
        private void DispatcherTimerEDCConnected()
        {
            timerEDCConnected = new DispatcherTimer(new TimeSpan(0, 0, 0, 15, 0), DispatcherPriority.Background, EDCConnected_Tick, Dispatcher.CurrentDispatcher);
            timerEDCConnected.IsEnabled = false;
        }

        private void EDCConnected_Tick(object sender, EventArgs e)
        {
            // Either EDCService being open or BeamBoltService being ready counts as connected.
            isEDCConnected = EDCService.Instance.isOpen() || BeamBoltService.Instance.IsReady;
            // Reconnection is skipped while the EDC settings view is open, even when disconnected.
            if (!isEDCConnected && !isOpenEDCSettingsView)
            {
                ConnectEDCSerialPort();
            }
        }


        /// <summary>
        /// This timer starts enabled and refreshes the text once a minute, so the text can lag the
        /// real age by up to a minute.
        /// </summary>
        private void DispatcherTimerLastUpdate()
        {
            timerLastUpdate = new DispatcherTimer(new TimeSpan(0, 0, 1, 0, 0), DispatcherPriority.Background, LastUpdate_Tick, Dispatcher.CurrentDispatcher);
            timerLastUpdate.IsEnabled = true;
        }

        private void LastUpdate_Tick(object sender, EventArgs e)
        {
            // While loading or syncing, the previous text is kept unchanged.
            if (isLoadingAdditionalProduct || !isSyncBackupComplete)
            {
                return;
            }
            if (isLoadDataFailed)
            {
                LastUpdateText = "อัปเดตข้อมูลไม่สำเร็จ กรุณาลองใหม่";
                return;
            }
            DateTime dateTimeNow = DateTime.Now;
            TimeSpan counter = dateTimeNow - LastUpdate;
            LastUpdateText = "";
            // Days > 1 means two full days or more. An age of 1 day 3 hours falls through to the
            // time-of-day text below.
            if (counter.Days > 1)
            {
                // A null translation falls back to an empty string, so LastUpdateText is never
                // null after a tick.
                LastUpdateText = "PressUpdateData".Translate() ?? "";
                return;
            }
            // These are TimeSpan components, not totals, so any age of one minute or more shows
            // the last update time. 5 minutes gives the formatted HH:mm text, and 40 seconds gives
            // the recently-updated text.
            if (counter.Minutes > 0 || counter.Hours > 0 || counter.Days > 0)
            {
                LastUpdateText = String.Format("UpdatedAt".Translate() ?? "", LastUpdate.ToString("HH:mm"));
                return;
            }
            LastUpdateText = "DataRecentlyUpdated".Translate() ?? "";
        }

        private void DispatcherTimerSendNotifyLine()
        {
            // This constructor slot is minutes, so this timer fires every 15 minutes, unlike the
            // 15-second EDC and RAM timers.
            timerSendNotifyLine = new DispatcherTimer(new TimeSpan(0, 0, 15, 0, 0), DispatcherPriority.Background, SendNotifyLine_Tick, Dispatcher.CurrentDispatcher);
            timerSendNotifyLine.IsEnabled = true;
        }

        /// <summary>
        /// Fires every 15 minutes but only sends when the open pause-sale count passes the stored
        /// threshold.
        /// </summary>
        private void SendNotifyLine_Tick(object sender, EventArgs e)
        {
            SendConnectRestaurantModeNotifyLine();
        }

        /// <summary>
        /// Posts a status summary only for restaurant mode, outside private child mode, and once
        /// shop settings are loaded. Errors, including unparseable timestamps, are only logged.
        /// </summary>
        private async void SendConnectRestaurantModeNotifyLine()
        {
            try
            {
                if (!SolveNorettings.isEnableRestaurant)
                {
                    return;
                }
                if (isPrivateChildMode())
                {
                    return;
                }
                if (ShopSetting == null)
                {
                    return;
                }
                // On first use, the current time is stored in memory and in the database so that
                // the day comparison below has a start point.
                if (String.IsNullOrWhiteSpace(SolveNorettings.PauseSaleTableActiveTimestamp))
                {
                    SolveNorettings.PauseSaleTableActiveTimestamp = Utility.Instance.GetDateTimeCurrent();
                    Utility.Instance.SolveNorettings = SolveNorettings;
                    await SQLiteHelper.Instance.UpdateField("PauseSaleTableActiveTimestamp", SolveNorettings.PauseSaleTableActiveTimestamp);
                }
                String dateString = Utility.Instance.GetDateTimeCurrent();
                DateTime start = DateTime.Parse(SolveNorettings.PauseSaleTableActiveTimestamp);
                DateTime end = DateTime.Parse(dateString);
                double diffInDays = (end - start).TotalDays;
                // After more than a day, or with no threshold set, the threshold drops to 0 so any
                // open sale triggers a report. Example: a timestamp two days old, a threshold of
                // 30 and 5 sales gives a threshold of 0, a report, and a new threshold of 10.
                if (diffInDays > 1 || SolveNorettings.PauseSaleTableActiveMax == 0)
                {
                    SolveNorettings.PauseSaleTableActiveMax = 0;
                }
                List<PauseSale> results = await PauseSaleHelper.Instance.GetAll();



                // With the count at or below the threshold nothing is sent or persisted, including
                // any reset of the threshold to 0 above.
                if (results.Count > SolveNorettings.PauseSaleTableActiveMax)
                {


                    SolveNorettings.PauseSaleTableActiveTimestamp = Utility.Instance.GetDateTimeCurrent();

                    var mod = results.Count % 10;

                    // The next report waits until the count passes the next multiple of
                    // 10 above the current one. For example, 23 open
                    // sales give 23 - 3 + 10 = 30, so nothing more is sent until 31. Exactly 30
                    // gives 40.
                    SolveNorettings.PauseSaleTableActiveMax = results.Count - mod + 10;
                    var countTables = $"โต๊ะ: ( {results.Count}/{SolveNorettings.AmountTable} )\n";

                    var MQTTClientDict = Utility.Instance.MQTTClientDict;
                    // Each device-type count appears only when the MQTT client dictionary has that
                    // key; otherwise its part is empty.
                    var iosStr = MQTTClientDict.ContainsKey("ios") ? $"🍎({MQTTClientDict["ios"].Count})" : "";
                    var androidStr = MQTTClientDict.ContainsKey("android") ? $"🤖({MQTTClientDict["android"].Count})" : "";
                    var windowsStr = MQTTClientDict.ContainsKey("windows") ? $"🖥\uFE0F({MQTTClientDict["windows"].Count})" : "";
                    var kitchenStr = MQTTClientDict.ContainsKey("kitchen") ? $"🧑\u200D🍳({MQTTClientDict["kitchen"].Count})" : "";
                    var otherStr = MQTTClientDict.ContainsKey("other") ? $"🌐({MQTTClientDict["other"].Count})" : "";

                    var packageName = PackageBalance != null && PackageBalance.main_package != null ? "(" + PackageBalance.main_package.package.name + ")" : "";
                    var eMenu = SolveNorettings.isEnableMQTTPOSPOS && SolveNorettings.isMQTTPOSPOSParentMode ? "โหมด: E-Menu" : "";
                    // In Restaurant mode the mode line appears only when MQTT parent mode is on.
                    // Any other mode type gets the fixed general line.
                    var modeText = SolveNorettings.ModeType.Equals("Restaurant") ? eMenu : "โหมด: สินค้าทั่วไป\n";

                    // With a positive client count, one is subtracted before display.
                    var clientCount = Utility.Instance.MQTTClientCount > 0 ? $"อุปกรณ์: {(Utility.Instance.MQTTClientCount - 1)} เครื่อง {(iosStr)} {(androidStr)} {(windowsStr)} {(kitchenStr)} {(otherStr)}\n" : "อุปกรณ์ 0 เครื่อง\n";
                    // Totals customer_amount over all open pause sales.
                    var sumPax = results.Aggregate(0, (prev, curr) => prev += curr.customer_amount);
                    var customerCount = $"ลูกค้า: {sumPax} คน, S/C: {SolveNorettings.ServiceChargeRate}\n";
                    var printerCount = $"เครื่องพิมพ์: {PrinterList.Count} เครื่อง\n";

                    // The owner is the first staff member with no main_user. Without one, the
                    // shop's own email and telephone are used.
                    var owner = StaffList.Where(item => item.main_user == null).FirstOrDefault();
                    var email = owner != null ? owner.email : ShopSetting.email;
                    var phonenumber = owner != null ? owner.phonenumber : ShopSetting.telephone;
                    var emailStr = $"อีเมล: {email}\n";
                    var telStr = $"เบอร์: {phonenumber}\n";

                    var text = countTables + modeText + clientCount + customerCount + printerCount + emailStr + telStr;
                    var textNotify = $"{text}\nร้าน {ShopSetting.name}{packageName}\nจาก OBLAREX-Windows v{Version}";
                    Utility.Instance.NotifyTelegramValneLix(textNotify, TelegramChannel.OBLAREX_RESTAURANT);
                    Utility.Instance.SolveNorettings = SolveNorettings;
                    // Timestamp and threshold are written together after sending, so the next tick
                    // compares against the new threshold.
                    await SQLiteHelper.Instance.UpdateFields(new Dictionary<string, object>()
                    {
                    { "PauseSaleTableActiveTimestamp", SolveNorettings.PauseSaleTableActiveTimestamp },
                    { "PauseSaleTableActiveMax", SolveNorettings.PauseSaleTableActiveMax }
                    });
                }
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
            }

        }

        /// <summary>
        /// Ticks every second and starts enabled.
        /// </summary>
        private void DispatcherTimerReceiptDateTime()
        {
            timer = new DispatcherTimer(new TimeSpan(0, 0, 0, 1, 0), DispatcherPriority.Background, ReceiptDateTime_Tick, Dispatcher.CurrentDispatcher);
            timer.IsEnabled = true;
        }

        private void DispatcherTimerCheckResouceRAM()
        {
            // RAM is checked every 15 seconds, and this timer starts enabled.
            timerCheckResouceRAM = new DispatcherTimer(new TimeSpan(0, 0, 0, 15, 0), DispatcherPriority.Background, CheckResouceRAM_Tick, Dispatcher.CurrentDispatcher);
            timerCheckResouceRAM.IsEnabled = true;
        }

        #region Memory Monitoring Properties
        /// <summary>
        /// Like the other properties in this region, SetProperty raises change notification only
        /// when the value differs.
        /// </summary>
        public double MemoryUsed
        {
            get { return _memoryUsed; }
            set { SetProperty(ref _memoryUsed, value); }
        }

        public double MemoryTotal
        {
            get { return _memoryTotal; }
            set { SetProperty(ref _memoryTotal, value); }
        }

        public double MemoryAvailable
        {
            get { return _memoryAvailable; }
            set { SetProperty(ref _memoryAvailable, value); }
        }

        public bool IsMemoryWarning
        {
            get { return _isMemoryWarning; }
            set { SetProperty(ref _isMemoryWarning, value); }
        }

        public bool showMemoryUsage
        {
            get { return _showMemoryUsage; }
            set { SetProperty(ref _showMemoryUsage, value); }
        }

        /// <summary>
        /// ผังแบบ grid ของสินค้าค้นหา (true) หรือ list ทรง invoice (false)
        /// สลับโดยปุ่มใต้ช่อง search — persist ลง extraSettings.isProductSearchGridLayout
        /// </summary>
        public bool IsProductSearchGridLayout
        {
            get { return _isProductSearchGridLayout; }
            set { SetProperty(ref _isProductSearchGridLayout, value); }
        }

        public DelegateCommand ToggleProductSearchLayoutCommand
        {
            get
            {
                // Created on first access and cached, so bindings always get the same command
                // instance.
                return _toggleProductSearchLayoutCommand ?? (_toggleProductSearchLayoutCommand = new DelegateCommand(async () =>
                {
                    await OnToggleProductSearchLayout();
                }));
            }
        }

        /// <summary>
        /// The property flips before the save, so the layout changes even when saving fails. A
        /// failure is only logged and the new layout lasts for this session.
        /// </summary>
        private async Task OnToggleProductSearchLayout()
        {
            IsProductSearchGridLayout = !IsProductSearchGridLayout;
            try
            {
                // An ExtraSettings is created when none exists, so the flag has somewhere to be
                // stored.
                var ex = SolveNorettings.ExtraSettingsObj ?? new ExtraSettings();
                ex.isProductSearchGridLayout = IsProductSearchGridLayout;
                SolveNorettings.ExtraSettingsObj = ex;
                // Persists the extraSettings value of SolveNorettings under the "extraSettings"
                // field after the object is assigned back.
                await SQLiteHelper.Instance.UpdateField("extraSettings", SolveNorettings.extraSettings);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to persist isProductSearchGridLayout");
            }
        }

        public string MemoryWarningText
        {
            get { return _memoryWarningText; }
            set { SetProperty(ref _memoryWarningText, value); }
        }

        public DelegateCommand MemoryWarningCommand
        {
            get
            {
                // Created once and cached, like the layout toggle command.
                return _memoryWarningCommand ?? (_memoryWarningCommand = new DelegateCommand(async () =>
                {
                    await OnMemoryWarningClicked();
                }));
            }
        }

        /// <summary>
        /// 1,024 MB or more is shown in GB with two decimals, so 1,536 gives "1.50 GB". Smaller
        /// values are rounded up to whole MB, so 512.3 gives "513 MB".
        /// </summary>
        private string FormatMemorySize(double megabytes)
        {
            if (megabytes >= 1024)
            {
                return $"{(megabytes / 1024):F2} GB";
            }
            return $"{Math.Ceiling(megabytes)} MB";
        }

        #endregion
    }
}
