/*
 * Handles the shop screen's kiosk-mode actions: opening and closing the queue display, numpad
 * dialogs for customer count and exit passcode, moving the kiosk status between "order" and
 * "cart", and leaving kiosk mode through a countdown, an optional passcode and a staff PIN check.
 * It also loads scanner and payment sounds from embedded resources, manages product groups, and
 * removes discounts while returning their quantity to the promotion balance. Kiosk and settings
 * state is kept twice, on the view model and on Utility.Instance. Settings handlers copy
 * SolveNorettings back to Utility.Instance and save the changed field to SQLite.
 */
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using ToastNotifications;
using ToastNotifications.Core;
using ToastNotifications.Messages;
using solbeto.DatabaseServices;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;
using NumpadType = solbeto.Model.Enum.NumpadType;

namespace solbeto.ViewModels
{

    public partial class ShopTabsViewModel :  BindableBase, INavigationAware, IRegionMemberLifetime
    {
        /// <summary>
        /// Works as a toggle. If the display is already open, only the close event is published.
        /// The flag is cleared by the dialog's close callback, so a second call while the window is
        /// up closes it instead of opening another one.
        /// </summary>
        private void OnOpenQueueDisplay()
        {
            // The queue menu popup is closed first, whichever branch runs.
            isQueueMenuPopupOpen = false;
            if (isShowQueueDisplay)
            {
                _ea.GetEvent<CloseQueueDisplayEvent>().Publish();
            }
            else
            {
                isShowQueueDisplay = true;
                var dParameters = new DialogParameters();
                dParameters.Add("Title", "QueueDisplay".Translate());
                _dialogService.Show("QueueDisplayView", dParameters, (r) =>
                {
                    isShowQueueDisplay = false;
                }); ;
            }
        }

        private void OnChangeCustomerAmount()
        {
            // ShowChooseAmountPeople reads TmpPauseSale.name and writes customer_amount, so it
            // must not run without a paused sale.
            if (this.TmpPauseSale == null) return;
            ShowChooseAmountPeople();
        }

        /// <summary>
        /// Public, and it dereferences TmpPauseSale without a check, so callers need a paused sale
        /// in place first.
        /// </summary>
        public void ShowChooseAmountPeople()
        {
            var parms = new DialogParameters();
            parms.Add("Title", "RestaurantTable".Translate() + " " + this.TmpPauseSale.name);
            parms.Add("NumpadType", NumpadType.CustomerAmount);
            // The numpad starts with the configured default customer count per table.
            parms.Add("ValueNumpad", SolveNorettings.DefaultCustomerAmountPerTable.ToString());
            parms.Add("isHidePriceLayout", true);
            _dialogService.ShowDialogSafe("NumpadView", parms, (r) =>
            {
                if (r.Result == ButtonResult.OK)
                {
                    var customerAmount = r.Parameters.GetValue<double>("ValueNumpad");
                    // The entered value goes through ClampToInt with the bounds 1 and 9999. On
                    // cancel, customer_amount is left unchanged.
                    this.TmpPauseSale.customer_amount = CalculateHelper.ClampToInt(customerAmount, 1, 9999);
                }
            });
        }

        private void OnKioskMode()
        {
            Utility.Instance.NavigateToView(_regionManager, "DashboardView", new NavigationParameters
            {
                {"isReopenKiosk", true }
            });
        }

        private void OnCloseGuidelinePickUpOrderAtCounter()
        {
            ShowGuidelinePickUpOrderAtCounter = false;
        }

        private void OnToggleEatAtOrTakeAway()
        {
            // Only type 1 switches to "2". Every other value, including 2 or an unset value,
            // switches to "1".
            if (NoteRestaurantType == 1)
            {
                OnChangeTypeNoteRestaurant("2");
            }
            else
            {
                OnChangeTypeNoteRestaurant("1");
            }
        }

        private void OnUpdateKioskStatus()
        {
            // A pending search is cleared on each status change, so the next screen starts
            // unfiltered.
            if (!string.IsNullOrEmpty(SearchTerm))
            {
                SearchTerm = "";
            }

            // In scanner mode the status stays "cart" and is set at once, without the debounce.
            if (isKioskScannerMode)
            {
                KioskStatus = "cart";
                return;
            }

            // This shares the debouncer used in OnSolveNorhow. The status moves to "cart" only
            // from "order" with at least one item; every other case, including an empty order,
            // goes to "order".
            openSOLVENORhowDT.Debounce(() =>
            {
                // The check runs when the debounce fires, so it reads KioskStatus and
                // OrderProductList at that moment, not at call time.
                if (KioskStatus.Equals("order") && OrderProductList.Count > 0)
                {
                    KioskStatus = "cart";
                }
                else
                {
                    KioskStatus = "order";
                }
            }, TimeSpan.FromMilliseconds(200));
        }

        private void OnClearOrderAllInKioskMode()
        {
            // Clearing runs first, so the debounced status check sees the order list as it is
            // after the clear attempt.
            OnClearOrderAllCommand();
            OnUpdateKioskStatus();
        }

        private void OnClearOrderAllCommand()
        {
            try
            {
                List<Staff> staffWithPermission = Utility.Instance.GetStaffWithPinCodePermission(StaffList, "shop_product_delete_access");
                // The || short-circuits: when the restaurant-mode exception allows clearing, no
                // PIN is asked for.
                if (allowClearAllExceptionInRestaurantMode(null) || VerifyPinCode(Permission?.shop_product_delete_access == true, staffWithPermission, "shop_product_delete_all_access"))
                {
                    // The order is serialized as OrderLite and logged before clearing, so the log
                    // keeps what the clear removes.
                    string newValue = Utility.Instance.SerializeAndChangeTypeList<List<OrderLite>>(Utility.Instance.SerializeObject<Product>(OrderProductList));
                    WriteLogInfomationFile("Clear Order All => order list: " + newValue);
                    OnClearOrderAll("normal");
                    SendTrackAnlytics("ClearOrderAll", "PaymentView");
                }
            }
            catch (Exception ex)
            {
                // Failures here are only logged; the user sees no alert.
                _logError.Error(ex, ex.Message);
            }

        }

        private void OnExitKioskMode()
        {
            // Each press while the countdown is above zero only relabels the button and counts
            // down. For example, starting at 3, presses show "(3)", "(2)", "(1)", and the fourth
            // press reaches the passcode step. The debugging flag skips the countdown.
            if (_kioskExitCountDown > 0 && !Utility.Instance.isDebuggingKioskMode)
            {
                KioskExitButtonTitle = $"{"Exit".Translate()} ({_kioskExitCountDown})";
                _kioskExitCountDown--;
            }
            else
            {
                string passCode = Utility.Instance.SolveNorettings.PassCode;
                // With no passcode set (null or empty), exit goes straight on; the staff PIN check
                // in ExitKioskMode still applies.
                if (passCode != null && passCode != "")
                {
                    var parms = new DialogParameters();
                    parms.Add("Title", "Passcode".Translate());
                    parms.Add("ValueNumpad", "");
                    parms.Add("NumpadType", NumpadType.PassCode);
                    parms.Add("isHidePriceLayout", true);
                    _dialogService.ShowDialogSafe("NumpadView", parms, (r) =>
                    {
                        if (r.Result == ButtonResult.OK)
                        {
                            string textNumpad = r.Parameters.GetValue<string>("TextNumpad");
                            // The entry is compared with the passcode as it stands in settings
                            // when the dialog closes.
                            if (textNumpad != null && textNumpad == Utility.Instance.SolveNorettings.PassCode)
                            {
                                ExitKioskMode();
                            }
                            else
                            {
                                // A wrong code shows a message box. Cancelling the numpad shows
                                // nothing and leaves kiosk mode on.
                                MessageBox.Show("Invalid passcode");
                            }
                        }
                    });
                }
                else
                {
                    ExitKioskMode();
                }
            }

        }

        private void ExitKioskMode()
        {
            // The exit button is reset before the PIN check, whatever its outcome, so a failed PIN
            // leaves kiosk mode on with the button already reset.
            ResetKioskExitButton();
            List<Staff> staffWithPermission = Utility.Instance.GetStaffWithPinCodePermission(StaffList, "shop_kiosk_mode");
            if (VerifyPinCode(Permission?.shop_kiosk_mode == true, staffWithPermission, "shop_kiosk_mode"))
            {
                // Saved settings are restored before UpdateShopSettings reads them. Only then is
                // kiosk mode switched off and the "ExitKioskMode" message published.
                Utility.Instance.RestoreSettings();
                UpdateShopSettings();
                UpdateKioskMode(false);
                _ea.GetEvent<MessageSentEvent>().Publish("ExitKioskMode");

            }
        }

        private void UpdateKioskMode(bool value)
        {
            // Both flags are set before the effective template is read, because
            // GetEffectiveShopDisplayTemplate is taken from Utility.Instance after its kiosk flag
            // changes.
            isKioskMode = value;
            Utility.Instance.isKioskMode = value;
            var displayTemplate = Utility.Instance.GetEffectiveShopDisplayTemplate();
            // An ordinal comparison. The product view is rebuilt only when the template string
            // actually changes.
            if (!string.Equals(ShopDisplayTemplate, displayTemplate, StringComparison.Ordinal))
            {
                ShopDisplayTemplate = displayTemplate;
                ReloadProductListCollectionView();
            }
            // Scanner mode is recalculated on every kiosk change, so leaving kiosk mode always
            // turns it off.
            UpdateKioskScannerMode(value);
        }


        private void UpdateKioskScannerMode(bool isKiosk)
        {
            // Scanner mode needs both kiosk mode and kioskDisplayMode equal to "scanner". On
            // entering it, the status is forced to "cart".
            isKioskScannerMode = isKiosk && SolveNorettings.ExtraSettingsObj.kioskDisplayMode == "scanner";
            if (isKioskScannerMode)
            {
                KioskStatus = "cart";
            }
        }
        /// <summary>
        /// Both scanner players load their embedded WAV streams asynchronously, and load failures
        /// reach the log through the LoadCompleted handlers. The custom payment player is created
        /// with no source.
        /// </summary>
        private void InitialLoadResourceFiles()
        {
            var currentAssembly = Assembly.GetExecutingAssembly();
            var scanSuccessPath = currentAssembly.GetManifestResourceStream("solbeto.Sounds.scansuccess.wav");
            var scanErrorPath = currentAssembly.GetManifestResourceStream("solbeto.Sounds.scanerror.wav");
            playerProductSuccess = new System.Media.SoundPlayer(scanSuccessPath);
            playerProductSuccess.LoadCompleted += PlayerProductSuccess_LoadCompleted;
            playerProductSuccess.LoadAsync();
            playerProductNotFound = new System.Media.SoundPlayer(scanErrorPath);
            playerProductNotFound.LoadCompleted += PlayerProductNotFound_LoadCompleted;
            playerProductNotFound.LoadAsync();

            LoadPaymentSuccessSound();
            playerPaymentSuccessCustom = new System.Media.SoundPlayer();

        }

        /// <summary>
        /// Picks a thank-you sound for the current language. For example, code "EN" looks for
        /// "solbeto.Sounds.thankyou_en.wav". When the code is empty, or no such resource exists
        /// (GetManifestResourceStream returns null), the generic thankyou.wav is used.
        /// </summary>
        private void LoadPaymentSuccessSound()
        {
            var currentAssembly = Assembly.GetExecutingAssembly();
            string languageCode = Utility.Instance.CurrentLanguageCode;
            var paymentSuccessPath = !string.IsNullOrEmpty(languageCode)
                ? currentAssembly.GetManifestResourceStream("solbeto.Sounds.thankyou_" + languageCode.ToLower() + ".wav")
                : null;
            if (paymentSuccessPath == null)
            {
                paymentSuccessPath = currentAssembly.GetManifestResourceStream("solbeto.Sounds.thankyou.wav");
            }
            playerPaymentSuccessDefault = new System.Media.SoundPlayer(paymentSuccessPath);
            playerPaymentSuccessDefault.LoadCompleted += PlayerPaymentSuccessDefault_LoadCompleted;
            playerPaymentSuccessDefault.LoadAsync();
        }

        /// <summary>
        /// The LoadCompleted handlers only log load errors; a failed sound never stops the screen.
        /// </summary>
        private void PlayerPaymentSuccessDefault_LoadCompleted(object sender, AsyncCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                _logError.Error(e.Error, "Sound Payment Success" + e.Error.Message);
            }
        }

        private void PlayerProductSuccess_LoadCompleted(object sender, AsyncCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                _logError.Error(e.Error, "Sound Scanner Success" + e.Error.Message);
            }
        }

        private void PlayerProductNotFound_LoadCompleted(object sender, AsyncCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                _logError.Error(e.Error, "Sound Scanner Failure" + e.Error.Message);
            }
        }

        private void OnShowMQTTClientConnected()
        {
            try
            {
                // && binds tighter than ||, so the list dialog opens when (private MQTT is
                // connected and this is the parent) or the queue system is on. Otherwise only the
                // local IP address is shown.
                if (isMqttPrivateConected && isParentMode || isEnableQueueSystem)
                {
                    DialogParameters parameters = new DialogParameters();

                    _dialogService.ShowDialogSafe("MQTTClientConnectedListView", parameters, (r) =>
                    {
                    });
                }
                else
                {
                    string ipAddress = Utility.Instance.GetLocalIPAddress();
                    Utility.Instance.ShowAlertDialogAsync("MQTT Client Connected", "IP-Address: " + ipAddress, "", SHOP_DIALOG_HOST);
                }
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
            }
        }
        

        /// <summary>
        /// After OK, the new group becomes the selected group. When this device is the connected
        /// parent, an MQTT settings update is published.
        /// </summary>
        private void OnAddNewGroupOrder()
        {         
            _dialogService.ShowDialogSafe("CreateGroupOrderView", new DialogParameters(), (r) =>
            {
                if (r.Result == ButtonResult.OK)
                {
                    if (r.Parameters.ContainsKey("ProductGroup"))
                    {
                        ProductGroup productGroup = r.Parameters.GetValue<ProductGroup>("ProductGroup");
                        // The group is inserted before the current last entry, so that entry stays
                        // at the end; the list needs at least one entry for Count - 1 to be valid.
                        ProductGroupList.Insert(ProductGroupList.Count - 1, productGroup);
                        SelectedProductGroup = productGroup;
                        // Caps the list: if the insert brings it to 6 entries, the final entry is
                        // dropped. For example, 5 entries become 6, and then 5 again.
                        if (ProductGroupList.Count == 6)
                        {
                            ProductGroupList.RemoveAt(ProductGroupList.Count - 1);
                        }
                        if (isMqttPrivateConected && isParentMode)
                        {
                            _ea.GetEvent<MQTTSettingUpdateSentEvent>().Publish();
                        }
                    }
                }
            });
        }

        private void OnSelectedGroupOrder(ProductGroup _productGroup)
        {
            // Toggles the selection: clicking the group already selected (same _id) clears it; any
            // other group, or none selected, selects the clicked one.
            if (SelectedProductGroup == null || SelectedProductGroup != null && !SelectedProductGroup._id.Equals(_productGroup._id))
            {
                SelectedProductGroup = _productGroup;
            }
            else
            {
                SelectedProductGroup = null;
            }
        }

        /// <summary>
        /// Opens the same dialog with the group passed in; an OK result triggers no follow-up here.
        /// </summary>
        private void OnEditGroupOrder(ProductGroup _productGroup)
        {
            DialogParameters parameters = new DialogParameters();
            parameters.Add("ProductGroup", _productGroup);
            _dialogService.ShowDialogSafe("CreateGroupOrderView", parameters, (r) =>
            {
                if (r.Result == ButtonResult.OK)
                {

                }
            });
        }

        private void OnDeleteDiscountItem(DiscountExtra discountExtra)
        {

            try
            {
                // Discounts without an _id, or not mapped to a promotion in PromotionCouponDicts,
                // are ignored silently.
                if (string.IsNullOrWhiteSpace(discountExtra._id))
                {
                    return;
                }
                if (!PromotionCouponDicts.ContainsKey(discountExtra._id))
                {
                    return;
                }

                Utility.Instance.ShowConfirmDialog("", "คุณต้องการที่จะลบ \"" + discountExtra.title + "\" หรือไม่", "ลบ", "DialogCancelBtn".Translate(), SHOP_DIALOG_HOST, (result) =>
                {
                    if (result)
                    {

                        var index = DiscountExtraList.ToList().FindIndex(item => item._id.Equals(discountExtra._id));
                        var indexCoupon = DiscountCouponList.ToList().FindIndex(item => item._id.Equals(discountExtra._id));
                        // Removal goes ahead only when the discount is found in both
                        // DiscountExtraList and DiscountCouponList, so the two lists stay paired.
                        if (index > -1 && indexCoupon > -1)
                        {
                            string promotionId = PromotionCouponDicts[discountExtra._id];
                            //ADD BACK BALANCE OF PROMOTION
                            var promotionIndex = PromotionList.FindIndex((promotion) => promotion._id.Equals(promotionId));
                            if (promotionIndex > -1)
                            {
                                // The discount's qty is returned to the promotion's limited
                                // balance. For example, a balance of 4 with qty 1 becomes 5.
                                PromotionList[promotionIndex].limited_balance = PromotionList[promotionIndex].limited_balance.Addition(discountExtra.qty).ToDouble();
                            }

                            DiscountExtraList.RemoveAt(index);
                            DiscountCouponList.RemoveAt(indexCoupon);
                            // Totals are recalculated after both removals, for the payment view
                            // and the customer display.
                            UpdateTotalPaidToPaymentView();
                            UpdateTotalPaidCustomerDisplay();

                        }
                    }
                });
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", SHOP_DIALOG_HOST);
            }

        }
        private async void OnToggleTotalPaidIncludeVatAndDiscount(string type)
        {
            // Only "1" turns the option on; any other string turns it off. The value is mirrored
            // into settings and Utility.Instance, then saved under the property's name.
            isShowTotalPaidIncludeVateAndDiscount = type.Equals("1");
            SolveNorettings.isShowTotalPaidIncludeVateAndDiscount = isShowTotalPaidIncludeVateAndDiscount;
            Utility.Instance.SolveNorettings = SolveNorettings;
            await SQLiteHelper.Instance.UpdateField(nameof(isShowTotalPaidIncludeVateAndDiscount), isShowTotalPaidIncludeVateAndDiscount);
        }


        private void OnCheckBeforeAddOrderQtyByNumpad(Product product)
        {
            // Products with attributes, serial numbers, quick sale or toppings are skipped. Only a
            // product already in the order gets the quantity numpad.
            if (product.attribute_status || product.status_serial_number || product.quick_sale_status || product.enable_topping)
            {
                return;
            }


            int index = Utility.Instance.FindIndexOrder(product, OrderProductList);
            if (index > -1)
            {
                OnAddOrderQtyByNumpad(OrderProductList[index]);
            }
        }

        private async void OnSelectedCategoryQuickLayoutType(string parameter)
        {
            // int.Parse throws on input that is not numeric. Layout type 2 also clears
            // indexTreeItems.
            int type = int.Parse(parameter);
            CategoryQuickLayoutType = type;
            SolveNorettings.CategoryQuickLayoutType = CategoryQuickLayoutType;
            if (type == 2)
            {
                indexTreeItems.Clear();
            }
            Utility.Instance.SolveNorettings = SolveNorettings;
            await SQLiteHelper.Instance.UpdateField(nameof(CategoryQuickLayoutType), CategoryQuickLayoutType);
        }

        private async void OnSelectedPinProductDisplayType(string parameter)
        {
            // The popup closes first. Unparsable or unchanged values then return without
            // refiltering or saving.
            IsPinProductDisplayPopupOpen = false;
            if (!int.TryParse(parameter, out int type)) return;
            if (type == PinProductDisplayType) return;

            PinProductDisplayType = type;
            // The filter refresh runs before saving, so the screen updates even if the save fails.
            OnFilterChangedAsync();

            try
            {
                // ExtraSettingsObj is created when missing. Then the serialized extraSettings
                // field is saved, and settings are copied to Utility.Instance only after the save
                // succeeds.
                var extraSettings = SolveNorettings.ExtraSettingsObj ?? new ExtraSettings();
                extraSettings.pinProductDisplayType = PinProductDisplayType;
                SolveNorettings.ExtraSettingsObj = extraSettings;
                await SQLiteHelper.Instance.UpdateField("extraSettings", SolveNorettings.extraSettings);
                Utility.Instance.SolveNorettings = SolveNorettings;
            }
            catch (Exception ex)
            {
                // On a save failure the new display type stays in memory but is not persisted.
                _logError.Error(ex, "Failed to persist pinProductDisplayType: " + ex.Message);
            }
        }

        private void OnToggleShowOrderListForCalculateTotalWeight()
        {
            isShowOrderListForCalculateTotalWeight = !isShowOrderListForCalculateTotalWeight;
        }

        private void OnSolveNorhow()
        {
            // Enables the feature, then subscribes, then publishes the initial activity, before
            // the debounced order activity runs one second later.
            Utility.Instance.isEnableSOLVENORhow = true;
            SubscribeSOLVENORhow();
            PublishSOLVENORhowInitialActivity();

            openSOLVENORhowDT.Debounce(() => PublishSOLVENORhowOrderActivity(), TimeSpan.FromSeconds(1));

            var dParameters = new DialogParameters();
            _dialogService.ShowDialogSafe("SOLVENORhowView", dParameters, (r) =>
            {
            });
            // The stat counter is increased after ShowDialogSafe returns.
            Utility.Instance.IncreaseStatCount(StatCountKey.op_oblarex_show);
        }

        private void SubscribeSOLVENORhow()
        {
            _ea.GetEvent<SOLVENORhowSubscribeSentEvent>().Publish();
        }

        private void PublishSOLVENORhowInitialActivity()
        {
            _ea.GetEvent<SOLVENORhowInitialActivitySentEvent>().Publish();
        }

        private void OnPrivateConnectStatus(bool status)
        {
            isEnablePrivateConnect = status;
        }

        public void ToastMessage(string msg, bool allowDuplicate = true, string type = "success")
        {
            // Dispatcher.Invoke runs the toast synchronously on the UI thread, so it can be called
            // from any thread.
            Application.Current.Dispatcher.Invoke(new System.Action(() =>
            {
                // With allowDuplicate false, a message equal to the last one shown is dropped. Any
                // shown message becomes the new lastToastMessage.
                if (!allowDuplicate && msg.Equals(lastToastMessage))
                {
                    return;
                }

                lastToastMessage = msg;
                var options = new MessageOptions
                {
                    FreezeOnMouseEnter = true,
                    UnfreezeOnMouseLeave = true,
                    NotificationClickAction = (notification) =>
                    {
                        notification.Close();
                        Utility.Instance.ShowAlertDialogAsync("", msg, "", SHOP_DIALOG_HOST);
                    }
                };
                // A type outside the four cases shows no toast, but lastToastMessage has already
                // been updated.
                switch (type)
                {
                    case "success":
                        ((Notifier)notifier).ShowSuccess(msg, options);
                        break;
                    case "info":
                        ((Notifier)notifier).ShowInformation(msg, options);
                        break;
                    case "warning":
                        ((Notifier)notifier).ShowWarning(msg, options);
                        break;
                    case "error":
                        ((Notifier)notifier).ShowError(msg, options);
                        break;
                }
            }));
        }
        
        private void UpdateTemplateReceipt()
        {
            ShopSetting = _realmManager.GetShopSetting();
            // The VAT-registered layout is used only when the shop is VAT-registered and avoid-VAT
            // is off.
            isUseRegisterVat = ShopSetting.register_vat && !isEnableAvoidVat;
            this.Template = Utility.Instance.GetTemplateReceiptAbbreviate(ShopSetting);
        }

        private async void UpdateTemplatePauseSale()
        {
            try
            {
                // Settings are refreshed from Utility.Instance before the QR flag and the
                // pause-sale template are read from them and from SQLite.
                SolveNorettings = Utility.Instance.SolveNorettings;

                isShowQRCodePromtPay = SolveNorettings.isShowQRCodePromtPay;
                RaisePropertyChanged(nameof(SolveNorettings));
                TemplatePauseSale = await SQLiteHelper.Instance.GetTemplatePauseSale();
            }
            catch (Exception ex)
            {
                // Errors are logged, and an alert shows the message to the user.
                _logError.Error(ex, ex.Message);
                await Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", SHOP_DIALOG_HOST);
            }
        }

    }
}
