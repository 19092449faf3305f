/*
 * Manages the shop screen's promotion list, notification list, barcode and PLU pads, and queue
 * menu. Promotions are loaded or refiltered into BasePromotionList, PromotionList and
 * PromotionListCollectionView, and two countdown timers are restarted from the computed start and
 * expiry seconds. Every promotion change is followed by product mapping, totals, customer display
 * updates and a published event. The pad and queue dialogs share the isOpenPLUNumpad flag: each
 * one sets it when opening and clears it when closing. Notification edits recount unread items,
 * and deletions rewrite or delete the cache entry under GetCacheKey.
 */
using Dapper;
using Makaretu.Dns;
using solbeto.Constant;
using solbeto.DatabaseServices;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Threading;
using HorizontalAlignment = System.Windows.HorizontalAlignment;

namespace solbeto.ViewModels
{
    public partial class ShopTabsViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        /// <summary>
        /// Computes the seconds until the next promotion starts and until the soonest one ends,
        /// with their titles, as (comingSeconds, expireSeconds, comingTitle, expireTitle). Each
        /// stays 0 or "" when nothing qualifies. basePromotions feeds the coming side and
        /// activePromotions feeds the expiry side.
        /// </summary>
        private (double, double, string, string) GetCommingAndExpireTimeForPromotion(List<Promotion> basePromotions, List<Promotion> activePromotions)
        {
            List<int> weekDays = new List<int> { 0, 1, 2, 3, 4, 5, 6 };

            // Captured once so both filters compare against the same instant; the final second
            // counts read DateTime.Now again.
            DateTime currentDate = DateTime.Now;

            // Pairs each promotion with its parsed date range and with its daily start and end
            // times placed on an anchor day. The anchor is the start date if that is still in the
            // future, otherwise today. Select is deferred, so this parsing reruns each time the
            // query is enumerated.
            var preparePromotionList = basePromotions.Select(promotion =>
            {

                // DateTime.Parse follows the current culture; a malformed date throws, and
                // ProcessReRenderPromotionList catches it after both timers were already stopped.
                DateTime startPromotionDate = DateTime.Parse(promotion.start_date);
                DateTime endPromotionDtate = DateTime.Parse(promotion.end_date);
                // Example: start_date tomorrow anchors on tomorrow; start_date last week anchors
                // on currentDate, and only its year, month and day are used below.
                DateTime compareDate = DateTime.Today < startPromotionDate ? startPromotionDate : currentDate;


                // Expects "HH:mm"; only the first two parts are read, so "09:30:15" gives 09:30. A
                // string without ':' throws at index 1.
                List<string> startTimeStrList = promotion.start_time.Split(':').ToList();
                int hour = int.Parse(startTimeStrList[0]);
                int minute = int.Parse(startTimeStrList[1]);
                DateTime startTimeDate = new DateTime(compareDate.Year, compareDate.Month, compareDate.Day, hour, minute, 0);

                List<string> endTimeStrList = promotion.end_time.Split(':').ToList();
                int hourEnd = int.Parse(endTimeStrList[0]);
                int minuteEnd = int.Parse(endTimeStrList[1]);
                // Seconds are set to 59 so the window covers its whole last minute: end_time
                // "21:00" becomes 21:00:59 on the anchor day.
                DateTime endTimeDate = new DateTime(compareDate.Year, compareDate.Month, compareDate.Day, hourEnd, minuteEnd, 59);


                return new { promotion, startDate = startPromotionDate, endDate = endPromotionDtate, startDateTime = startTimeDate, endDateTime = endTimeDate };
            });

            // Same projection for the active list, used only for the expiry countdown.
            var prepareActivePromotionList = activePromotions.Select(promotion =>
            {

                DateTime startPromotionDate = DateTime.Parse(promotion.start_date);
                DateTime endPromotionDate = DateTime.Parse(promotion.end_date);
                DateTime compareDate = DateTime.Today < startPromotionDate ? startPromotionDate : currentDate;


                List<string> startTimeStrList = promotion.start_time.Split(':').ToList();
                int hour = int.Parse(startTimeStrList[0]);
                int minute = int.Parse(startTimeStrList[1]);
                DateTime startTimeDate = new DateTime(compareDate.Year, compareDate.Month, compareDate.Day, hour, minute, 0);

                List<string> endTimeStrList = promotion.end_time.Split(':').ToList();
                int hourEnd = int.Parse(endTimeStrList[0]);
                int minuteEnd = int.Parse(endTimeStrList[1]);
                DateTime endTimeDate = new DateTime(compareDate.Year, compareDate.Month, compareDate.Day, hourEnd, minuteEnd, 59);


                return new { promotion, startDate = startPromotionDate, endDate = endPromotionDate, startDateTime = startTimeDate, endDateTime = endTimeDate };
            });


            // Sorted by start date and then anchored start time, so the first item that passes the
            // Where is the next promotion to begin.
            var commingPromotions = preparePromotionList.OrderBy(item => item.startDate).ThenBy(item => item.startDateTime).Select(item => item).Where(item =>
            {
                bool isActivePromotion;
                // With no days_active the promotion counts as running every day.
                if (item.promotion.days_active != null)
                {
                    isActivePromotion = ShopHelper.Instance.isTodayActive(item.promotion.days_active);
                }
                else
                {
                    isActivePromotion = true;
                }
                // The anchored start time must lie after now, and the promotion must run today.
                // The start date must also lie after now, unless the promotion has active days and
                // its date range has not ended.
                return ((item.startDate >= currentDate || (item.promotion.days_active != null && item.endDate >= DateTime.Today)) && item.startDateTime > currentDate) && isActivePromotion;
            });

            // Sorted by anchored end time. Day-scheduled promotions qualify while today's end time
            // is ahead. Others qualify while their end date has not passed, and a date without a
            // time parses to midnight.
            var expirePromotionsTemp = prepareActivePromotionList.OrderBy(item => item.endDateTime).Select(item => item);
            var expirePromotions = expirePromotionsTemp.FirstOrDefault(item => item.promotion.days_active != null ? item.endDateTime > currentDate : item.endDate >= currentDate);

            int promotionCommingSeconds = 0;
            int promotionExpireSeconds = 0;

            string promotionNameComming = "";
            string promotionNameExpire = "";

            // Day-scheduled promotions count down to the anchored start time, others to the start
            // date itself. Example: at 10:00, a day-scheduled promotion anchored to start at 10:30
            // today gives 1800 seconds.
            if (commingPromotions.FirstOrDefault() != null)
            {
                var diffSecond = commingPromotions.FirstOrDefault().promotion.days_active != null ? (commingPromotions.FirstOrDefault().startDateTime - DateTime.Now).TotalSeconds : (commingPromotions.FirstOrDefault().startDate - DateTime.Now).TotalSeconds;
                // The cast truncates fractions; a result of zero or less leaves the title empty.
                promotionCommingSeconds = (int)diffSecond;

                if (promotionCommingSeconds > 0)
                {
                    promotionNameComming = commingPromotions.FirstOrDefault().promotion.title;
                }
            }

            if (expirePromotions != null)
            {
                // Same split for expiry. Example: an end time of 21:00:59 checked at 20:59:00
                // gives 119 seconds, while a promotion without days counts to midnight of its end
                // date.
                promotionExpireSeconds = (int)(expirePromotions.promotion.days_active != null ? (expirePromotions.endDateTime - DateTime.Now).TotalSeconds : (expirePromotions.endDate - DateTime.Now).TotalSeconds);

                if (promotionExpireSeconds > 0)
                {
                    promotionNameExpire = expirePromotions.promotion.title;
                }

            }


            return (promotionCommingSeconds, promotionExpireSeconds, promotionNameComming, promotionNameExpire);

        }

        /// <summary>
        /// Loads promotions from the repository, with isFetchDataFromServer passed through, and
        /// keeps the full list. It narrows the list to those ShopHelper reports as inside their
        /// active duration and restarts the timers. It then rebinds the product mapping and
        /// collection view, replaces the local store, updates totals and the display, and
        /// publishes. Being async void, callers cannot await it; every exception ends in the log
        /// here.
        /// </summary>
        private async void OnLoadPromotion()
        {
            try
            {
                // Load Promotion
                List<Promotion> promotions = await _repository.LoadPromotionsForShopAsync(isFetchDataFromServer, false, false);
                // Kept unfiltered so OnFilteredPromotions can later refilter by time without
                // another repository call.
                BasePromotionList = promotions;
                var filteredPromotions = promotions.Where(promotion =>
                {
                    return ShopHelper.Instance.isInActivePromotionDuration(promotion);
                }).ToList();
                //start, expire
                ProcessReRenderPromotionList(promotions, filteredPromotions);
                PromotionList = filteredPromotions;

                //Mapping PromotionList(Found)
                MappingHasPromotionInProductList(OrderProductList.ToList(), true);

                // A new ListCollectionView starts without a Filter, so the promotion-type toggles
                // take effect again only after OnPromotionFilterChanged assigns it.
                PromotionListCollectionView = new ListCollectionView(filteredPromotions);

                if (promotions != null)
                {
                    // Runs on a worker thread so the UI thread is not blocked. The store is
                    // cleared and refilled with the full list, not the filtered subset.
                    await Task.Run(() =>
                    {
                        _realmManager.DeletePromotionAll();
                        _realmManager.AddPromotionList(promotions);
                    });
                }

                //Sum Total
                UpdateTotalPaidAllToOrderView(true);

                //Sum Total PaymentView
                UpdateTotalPaidToPaymentView();

                //Send to Text To Display
                UpdateOrderCustomerDisplay();

                // Subscribers receive only the promotions currently in their active duration.
                _ea.GetEvent<ReloadPromotionListSentEvent>().Publish(filteredPromotions);
                notifier.ShowSuccess("โหลดโปรโมชั่นล่าสุดสำเร็จ");
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
            }
        }


        /// <summary>
        /// Stops both countdowns first, so a reload never leaves an older countdown running, then
        /// starts each only for a positive number of seconds. Starting the expiry countdown also
        /// sets isForceClosePromotionExpireSoon to false and stores the expiring title. Errors are
        /// logged, and both timers stay stopped.
        /// </summary>
        private void ProcessReRenderPromotionList(List<Promotion> basePromotions, List<Promotion> activePromotions)
        {
            try
            {
                StopNextPromotionTimeout();
                StopExpirePromotionTimeout();
                var (promotionCommingSeconds, promotionExpireSeconds, promotionNameComming, promotionNameExpire) = GetCommingAndExpireTimeForPromotion(basePromotions, activePromotions);
                //Comming Soon
                if (promotionCommingSeconds > 0)
                {
                    StartNextPromotionTimeout(promotionCommingSeconds);
                }


                if (promotionExpireSeconds > 0)
                {
                    isForceClosePromotionExpireSoon = false;
                    PromotionNameExpireSoon = promotionNameExpire;
                    StartExpirePromotionTimeout(promotionExpireSeconds);
                }
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
            }
        }


        /// <summary>
        /// Repeats the load's UI steps against the cached BasePromotionList, without a repository
        /// call and without rewriting the local store. A null BasePromotionList throws, and the
        /// catch logs it.
        /// </summary>
        private void OnFilteredPromotions()
        {
            try
            {
                var filteredPromotions = BasePromotionList.Where(promotion =>
               {
                   return ShopHelper.Instance.isInActivePromotionDuration(promotion);
               }).ToList();

                ProcessReRenderPromotionList(BasePromotionList, filteredPromotions);
                PromotionList = filteredPromotions;

                //Mapping PromotionList(Found)
                MappingHasPromotionInProductList(OrderProductList.ToList(), true);


                PromotionListCollectionView = new ListCollectionView(filteredPromotions);


                //Sum Total
                UpdateTotalPaidAllToOrderView(true);

                //Sum Total PaymentView
                UpdateTotalPaidToPaymentView();

                //Send to Text To Display
                UpdateOrderCustomerDisplay();

                _ea.GetEvent<ReloadPromotionListSentEvent>().Publish(filteredPromotions);
                notifier.ShowSuccess("โหลดโปรโมชั่นล่าสุดสำเร็จ");
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
            }
        }

        /// <summary>
        /// "1" toggles the promotion-type flag and any other value toggles the discount-coupon
        /// flag; the view filter is then reassigned.
        /// </summary>
        private void OnPromotionFilter(string type)
        {
            if (type.Equals("1"))
            {
                isShowPromotionFilter = !isShowPromotionFilter;
            }
            else
            {
                isShowDiscountCouponFilter = !isShowDiscountCouponFilter;
            }
            OnPromotionFilterChanged();
        }

        /// <summary>
        /// Assigning Filter makes the view re-evaluate every item; before the first load the view
        /// is null and nothing happens.
        /// </summary>
        private void OnPromotionFilterChanged()
        {
            if (PromotionListCollectionView != null)
            {
                PromotionListCollectionView.Filter = PromotionListContains;
            }
        }

        /// <summary>
        /// Hides an item only when its type id equals one of the two fixed ids and the flag for
        /// that id is off; every other promotion stays visible. Items must be Promotion, or the
        /// cast throws.
        /// </summary>
        public bool PromotionListContains(object e)
        {

            var promotion = (Promotion)e;
            if (!isShowPromotionFilter && promotion.type._id.Equals("5cd15d24e27aa279a23b17ef"))
            {
                return false;
            }
            else
            {
                if (!isShowDiscountCouponFilter && promotion.type._id.Equals("62be72a2611ab84d5b10c0ed"))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Dispatches a sound key to local playback; unknown keys are ignored.
        /// </summary>
        private void OnPlaySoundEffectToNative(string key)
        {
            if (key.Equals("SOUND_EFFECT_SUCCESS_V1"))
            {
                PlaySoundSuccess();
            }
            else if (key.Equals("SOUND_EFFECT_FAILED_V1"))
            {
                PlaySoundNotFound();
            }
        }

        /// <summary>
        /// Closes the popup, then warns and stops on an empty order. Otherwise it builds receipt
        /// text lines from the order, totals and shop settings, copies them joined by newlines, and
        /// shows an alert dialog.
        /// </summary>
        private async void OnShareOrderInClipboard()
        {
            HidePopup();
            if (OrderProductList.Count == 0)
            {
                notifier.ShowWarning("DialogConfirmOrderEmpty".Translate());
                return;
            }

            // Prefers the fee excluding VAT when it is non-zero; example: 0 excluding VAT and
            // 12.50 plain gives 12.50.
            decimal merchantFee = MerchantFeeAmountExcludeVat != 0 ? MerchantFeeAmountExcludeVat : MerchantFeeAmount;

            string[] data = Utility.Instance.GetTextOrders(StaffData, SelectedMember, OrderProductList.ToList(), TotalPaid.ToDouble(), VatValue.ToDouble(), DiscountAll.ToDouble(), ServiceChargeRate, ServiceChargeValue.ToDouble(), _selectedMerchantFeeData, merchantFee.ToDouble(), RoundingAmountDisplay, RoundingAmount, NewPointText, ReceiptComment, Template, shopSetting: ShopSetting, isTaxExclusive: isTaxExclusive);
            OnCopyText(String.Join("\n", data));
            await Utility.Instance.ShowAlertDialogAsync("", String.Format("DialogConfirmShareReceiptToLineTitle".Translate()), "", SHOP_DIALOG_HOST);
        }

        /// <summary>
        /// Removes the first notification whose id matches; a null id on either side never matches.
        /// It then recounts unread items and writes the remaining list to the cache under
        /// GetCacheKey. Errors are logged and shown in a dialog.
        /// </summary>
        private async void OnDeleteNotification(MQTTNotification notification)
        {
            try
            {
                var index = MQTTNotificationList.ToList().FindIndex(item => item.id != null && notification.id != null && item.id.Equals(notification.id));

                if (index > -1)
                {

                    MQTTNotificationList.RemoveAt(index);
                }

                // Recounted from scratch, so the count is right whether the removed item was read
                // or unread.
                MQTTNotificationListCount = MQTTNotificationList.ToList().FindAll(item => !item.read).Count;

                await _repository.SetCachesAsync(GetCacheKey(), MQTTNotificationList.ToList());
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", SHOP_DIALOG_HOST);
            }
        }

        /// <summary>
        /// Acts only on categories containing "ecommerce": the item is removed and the ecommerce
        /// view opened. OnDeleteNotification is async void, so OnOpenECommerce runs without waiting
        /// for the cache write.
        /// </summary>
        private void OnViewNotification(MQTTNotification notification)
        {
            var isECommerceNotificationType = notification.category.Contains("ecommerce");
            if (isECommerceNotificationType)
            {
                OnDeleteNotification(notification);
                OnOpenECommerce();
            }
        }

        private void OnMarkAsReadNotification(MQTTNotification notification)
        {
            try
            {
                // Changes the shared object in place, so the list entry reflects it before the
                // unread count is recomputed.
                notification.read = true;

                MQTTNotificationListCount = MQTTNotificationList.ToList().FindAll(item => !item.read).Count;
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
            }
        }

        /// <summary>
        /// Selects the "all" category when present and then runs the kiosk auto-select; otherwise
        /// it falls back to the first category. A null or empty list leaves the selection
        /// unchanged.
        /// </summary>
        private void OnResetCategory()
        {
            if (CategoryList != null && CategoryList.Count > 0)
            {
                int index = CategoryList.ToList().FindIndex(c => c._id.Equals("all"));
                if (index > -1)
                {
                    SelectedCategory = CategoryList[index];
                    AutoSelectFirstCategoryInKioskWhenHideShowAllCategoryMenu();
                }
                else
                {
                    if (CategoryList.Count > 0)
                    {
                        SelectedCategory = CategoryList[0];
                    }
                }
            }
        }

        /// <summary>
        /// Shared by the footer pad, grid pad, PLU dialog and queue numpad: each opening sets it
        /// and each closing clears it.
        /// </summary>
        private bool _isOpenPLUNumpad = false;

        public bool isOpenPLUNumpad { get => _isOpenPLUNumpad; set => SetProperty(ref _isOpenPLUNumpad, value); }


        private bool _isShowFooterBarcodePad = false;
        public bool isShowFooterBarcodePad
        {
            get { return _isShowFooterBarcodePad; }
            set { SetProperty(ref _isShowFooterBarcodePad, value); }
        }

        /// <summary>
        /// The shared flag follows the footer pad's new state; the grid pad's own flag is left as
        /// it is.
        /// </summary>
        private void OnToggleFooterBarcodePad()
        {
            isShowFooterBarcodePad = !isShowFooterBarcodePad;
            isOpenPLUNumpad = isShowFooterBarcodePad;
        }

        private bool _isShowGridBarcodePad = false;
        public bool isShowGridBarcodePad
        {
            get { return _isShowGridBarcodePad; }
            set { SetProperty(ref _isShowGridBarcodePad, value); }
        }

        /// <summary>
        /// Same as the footer toggle, but driven by the grid pad's state.
        /// </summary>
        private void OnToggleGridBarcodePad()
        {
            isShowGridBarcodePad = !isShowGridBarcodePad;
            isOpenPLUNumpad = isShowGridBarcodePad;
        }

        // ===== PLU pad button visibility =====

        public bool IsShowBarcodePadButton
        {
            get => _isShowBarcodePadButton;
            set => SetProperty(ref _isShowBarcodePadButton, value);
        }

        private DelegateCommand _hideBarcodePadButtonCommand;
        /// <summary>
        /// Created on first access and reused afterwards.
        /// </summary>
        public DelegateCommand HideBarcodePadButtonCommand => _hideBarcodePadButtonCommand
            ?? (_hideBarcodePadButtonCommand = new DelegateCommand(async () => await SetBarcodePadButtonVisible(false)));

        private DelegateCommand _showBarcodePadButtonCommand;
        public DelegateCommand ShowBarcodePadButtonCommand => _showBarcodePadButtonCommand
            ?? (_showBarcodePadButtonCommand = new DelegateCommand(async () => await SetBarcodePadButtonVisible(true)));

        /// <summary>
        /// Sets the button's visibility and closes both pads when hiding. It persists
        /// showGridBarcodePadButton through SQLiteHelper. A save failure is only logged, so the
        /// on-screen change stays. The toast appears only when hiding.
        /// </summary>
        private async Task SetBarcodePadButtonVisible(bool visible)
        {
            IsShowBarcodePadButton = visible;
            if (!visible)
            {
                // Close any open pad so the popup state stays consistent
                isShowGridBarcodePad = false;
                isShowFooterBarcodePad = false;
                isOpenPLUNumpad = false;
            }

            try
            {
                // A null ExtraSettingsObj is replaced by a new ExtraSettings and assigned back
                // before the extraSettings field is written.
                var extra = SolveNorettings.ExtraSettingsObj ?? new ExtraSettings();
                extra.showGridBarcodePadButton = visible;
                SolveNorettings.ExtraSettingsObj = extra;
                await SQLiteHelper.Instance.UpdateField(nameof(SolveNorettings.extraSettings), SolveNorettings.extraSettings);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to persist showGridBarcodePadButton");
            }

            if (!visible) ToastMessage("PLUPadButtonHiddenToast".Translate(), true, "info");
        }

        // ===== QueueMenuPopup =====
        private bool _isQueueMenuPopupOpen = false;
        public bool isQueueMenuPopupOpen
        {
            get => _isQueueMenuPopupOpen;
            set => SetProperty(ref _isQueueMenuPopupOpen, value);
        }

        /// <summary>
        /// On opening, copies the scheduled-reset flag and time from the current extra settings
        /// into the popup fields; closing skips this, and null settings leave the fields as they
        /// were.
        /// </summary>
        private void OnToggleQueueMenuPopup()
        {
            if (!isQueueMenuPopupOpen)
            {
                var settings = Utility.Instance.SolveNorettings?.ExtraSettingsObj;
                if (settings != null)
                {
                    isEnableScheduledQueueReset = settings.isEnableScheduledQueueReset;
                    scheduledQueueResetTime = settings.scheduledQueueResetTime;
                }
            }
            isQueueMenuPopupOpen = !isQueueMenuPopupOpen;
        }
        /// <summary>
        /// Closes the popup before opening the dialog; the dialog result is ignored.
        /// </summary>
        private void OnOpenQueueSettings()
        {
            isQueueMenuPopupOpen = false;
            var parameters = new DialogParameters();
            _dialogService.ShowDialogSafe("QueueDisplaySettingsView", parameters, r => { });
        }

        /// <summary>
        /// Closes the popup and opens a fixed web page through the shell's default handler.
        /// </summary>
        private void OnOpenQueueHelp()
        {
            isQueueMenuPopupOpen = false;
            Process.Start(new System.Diagnostics.ProcessStartInfo(
                "https://www.youtube.com/watch?v=ExJBGJfZwm4") { UseShellExecute = true });
        }
        /// <summary>
        /// Starts the reset only on a confirmed yes; ResetAllQueuesAsync is async void, so nothing
        /// awaits it.
        /// </summary>
        private void OnResetQueue()
        {
            isQueueMenuPopupOpen = false;
            Utility.Instance.ShowConfirmDialog("", "ResetQueueConfirmMessage".Translate(), "Yes".Translate(), "No".Translate(), SHOP_DIALOG_HOST, result =>
            {
                if (result) ResetAllQueuesAsync();
            });
        }

        /// <summary>
        /// Sets the queue, pause-sale queue and order queue numbers to 0 and stamps all three with
        /// one current time. It persists all six fields in a single UpdateFields call. Afterwards
        /// it clears ready timestamps, publishes an empty queue display, raises the reset and speak
        /// events, and shows a toast. On failure the in-memory values keep the reset.
        /// </summary>
        private async void ResetAllQueuesAsync()
        {
            try
            {
                var oldQueue = SolveNorettings.QueueNumber;
                var now = Utility.Instance.GetDateTimeCurrent();
                SolveNorettings.QueueTimestamp = now;
                SolveNorettings.QueueNumber = 0;
                SolveNorettings.PauseSaleQueueNumber = 0;
                SolveNorettings.PauseSaleQueueTimestamp = now;
                SolveNorettings.OrderQueueNumber = 0;
                SolveNorettings.OrderQueueTimestamp = now;
                LogQueueDiag("ResetAllQueues", $"QueueNumber {oldQueue}->{SolveNorettings.QueueNumber}");
                // Assigned before the save, so readers of Utility.Instance.SolveNorettings see the
                // zeros even if persisting fails.
                Utility.Instance.SolveNorettings = SolveNorettings;
                await SQLiteHelper.Instance.UpdateFields(new Dictionary<string, object>
            {
                { nameof(SolveNorettings.QueueTimestamp),       SolveNorettings.QueueTimestamp },
                { nameof(SolveNorettings.QueueNumber),          SolveNorettings.QueueNumber },
                { nameof(SolveNorettings.PauseSaleQueueTimestamp), SolveNorettings.PauseSaleQueueTimestamp },
                { nameof(SolveNorettings.PauseSaleQueueNumber), SolveNorettings.PauseSaleQueueNumber },
                { nameof(SolveNorettings.OrderQueueTimestamp),  SolveNorettings.OrderQueueTimestamp },
                { nameof(SolveNorettings.OrderQueueNumber),     SolveNorettings.OrderQueueNumber },
            });
                // Runs only after the save succeeds, so displays are cleared and notified only
                // once the stored values are reset.
                Utility.Instance.ReadyQueueTimestamps.Clear();
                SaveQueueDisplayDataAndPublishMQTT(new QueueDisplayData());
                _ea.GetEvent<QueueResetRequestEvent>().Publish();
                ToastMessage("QueueResetSuccessMessage".Translate(), true, "success");
                _ea.GetEvent<MQTTQueueDisplaySpeakRequestEvent>().Publish("queue_cmd_reset");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "ShopTabsViewModel: Error resetting all queues");
            }
        }

        /// <summary>
        /// Sets the shared flag, then opens the PLU dialog as an unmasked passcode numpad in text
        /// mode. Both the close callback and the catch clear the flag.
        /// </summary>
        private void OnOpenPLUNumPad()
        {
            try
            {
                isOpenPLUNumpad = true;

                DialogParameters parameters = new DialogParameters();
                parameters.Add("Title", "เพิ่มสินค้าลงตะกร้ารหัสพนักงาน");
                parameters.Add("NumpadType", NumpadType.PassCode);
                parameters.Add("IsObfuscated", false);
                parameters.Add("IsTextMode", true);

                _dialogService.ShowDialogSafe("PLUPadView", parameters, (r) =>
                {
                    isOpenPLUNumpad = false;
                });


            }
            catch (Exception ex)
            {
                isOpenPLUNumpad = false;
                _logError.Error(ex, ex.Message);
            }
        }

        /// <summary>
        /// Failures from toggling the soft keyboard are only logged.
        /// </summary>
        private void OnOpenSoftKeyboard()
        {
            try
            {
                SoftKeyboardManager.Toggle();
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
            }
        }

        /// <summary>
        /// Closes the queue popup and sets the shared flag. The value handler is subscribed only
        /// while the queue numpad is open. The close callback and the catch both unsubscribe, so
        /// repeated openings do not stack handlers.
        /// </summary>
        private void OnOpenQueueNumPad()
        {
            try
            {
                isQueueMenuPopupOpen = false;
                isOpenPLUNumpad = true;
                _ea.GetEvent<QueueNumPadValueEnteredEvent>().Subscribe(OnQueueNumPadValueEntered);
                var parameters = new DialogParameters();
                parameters.Add("Title", $"{"EnterQueueNumber".Translate()} (Ready)");
                _dialogService.ShowDialogSafe("QueueNumPadView", parameters, (r) =>
                {
                    _ea.GetEvent<QueueNumPadValueEnteredEvent>().Unsubscribe(OnQueueNumPadValueEntered);
                    isOpenPLUNumpad = false;
                });
            }
            catch (Exception ex)
            {
                _ea.GetEvent<QueueNumPadValueEnteredEvent>().Unsubscribe(OnQueueNumPadValueEntered);
                isOpenPLUNumpad = false;
                Log.Error(ex, "ShopTabsViewModel: Error showing queue numpad");
            }
        }

        private void OnQueueNumPadValueEntered(string value)
        {
            // Null or empty input is ignored; any other text goes unchanged to UpdateQueueToReady.
            if (!String.IsNullOrEmpty(value))
            {
                UpdateQueueToReady(value);
            }
        }


        /// <summary>
        /// Replaces the collection with a new empty one, sets the unread count to 0 and deletes the
        /// cache entry; errors are logged and shown in a dialog.
        /// </summary>
        private async void OnDeleteAllNotification()
        {
            try
            {
                MQTTNotificationList = new ObservableCollection<MQTTNotification>();
                MQTTNotificationListCount = 0;
                await _repository.DeleteCachesAsync(GetCacheKey());
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", SHOP_DIALOG_HOST);

            }
        }

    }
}
