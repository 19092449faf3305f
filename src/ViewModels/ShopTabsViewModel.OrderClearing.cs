/*
 * Opens the sale screen's dialogs for receipt notes, e-commerce carts, member and staff selection,
 * the daily sale summary and transaction history, and resets the order afterwards. Each dialog
 * callback writes its result into bound properties, then calls UpdateTotalPaidAllToOrderView,
 * UpdateTotalPaidToPaymentView and UpdateOrderCustomerDisplay so totals follow the new member.
 * OnClearOrderAll cancels a sale: it returns stock, serial numbers, SKU stock and coupon balances
 * to BaseProductList and PromotionList before emptying the order.
 * OnClearOrderAllForTransactionSuccess empties the order after a sale without returning any of
 * these. The note and member dialogs read their pending numpad-reload flag and reset it to NONE
 * before opening, so the numpad reopens at most once per request.
 */
using Newtonsoft.Json;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Interface;
using solbeto.Model;
using solbeto.Model.Enum;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace solbeto.ViewModels
{
    public partial class ShopTabsViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        #region Method

        /// <summary>
        /// Opens the note dialog with the current notes preselected. On OK the returned list
        /// replaces note_in_receipt and is joined into ReceiptComment, e.g. ["No ice", "Less
        /// sugar"] gives "No ice, Less sugar". On any other result onCancel runs instead.
        /// </summary>
        private void OnOpenNoteReceipt(Action onCancel = null, int quickNumpadTab = 0)
        {
            // The flag is copied to a local and cleared before anything else, so it is used up
            // even when the method returns early or throws. The callback only ever sees the local
            // copy.
            ReloadNumpadAddNoteType reloadType = reloadNumpadAddNoteType;
            reloadNumpadAddNoteType = ReloadNumpadAddNoteType.NONE;
            try
            {
                HidePopup();
                // With no order lines the dialog never opens: a warning is shown and onCancel
                // runs. Because the flag is already cleared, the numpad is not reopened.
                if (OrderProductList.Count == 0)
                {
                    notifier.ShowWarning("DialogConfirmOrderEmpty".Translate());
                    onCancel?.Invoke();
                    return;
                }

                DialogParameters p = new DialogParameters();
                p.Add("ShopSetting", ShopSetting);
                p.Add("SelectedNoteReceiptList", note_in_receipt);
                _dialogService.ShowDialogSafe("NoteReceiptView", p, r =>
                {
                    if (r.Result == ButtonResult.OK)
                    {
                        if (r.Parameters.ContainsKey("SelectedNoteReceiptList"))
                        {
                            note_in_receipt = r.Parameters.GetValue<List<string>>("SelectedNoteReceiptList");
                            ReceiptComment = string.Join(", ", note_in_receipt);
                            // The comment is shown only when the joined text has visible
                            // characters, so an empty returned list hides it.
                            isShowComment = !string.IsNullOrWhiteSpace(ReceiptComment);
                        }
                    }
                    else
                    {
                        onCancel?.Invoke();
                    }
                    
                    // This runs after both OK and cancel, so the numpad reopens whether or not the
                    // notes were saved. quickNumpadTab is used only for the quick-sale numpad.
                    switch (reloadType)
                    {
                        case ReloadNumpadAddNoteType.NUMPAD_FOR_NORMAL_SALE:
                            ReopenNumpadForSale();
                            break;
                        case ReloadNumpadAddNoteType.NUMPAD_FOR_QUICK_SALE:
                            ReopenNumpadForQuickSale(quickNumpadTab);
                            break;
                        default:
                            break;
                    }
                });

                SendTrackAnlytics("Note", "PaymentView");
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
            }
        }

        /// <summary>
        /// Does nothing unless CheckPermission passes for ecommerce_access; a null Permission
        /// counts as no access. The dialog receives the staff list and the package balance.
        /// </summary>
        private void OnOpenECommerce()
        {
            if (CheckPermission(Permission?.ecommerce_access ?? false))
            {
                var p = new DialogParameters();
                p.Add("StaffList", StaffList);
                p.Add("PackageBalance", PackageBalance);

                _dialogService.ShowDialogSafe("ShoppingCartView", p, async r =>
                {
                    if (r.Result == ButtonResult.OK)
                    {
                        string type = r.Parameters.GetValue<string>("Type");
                        var shoppingCart = r.Parameters.GetValue<ShoppingCart>("ShoppingCart");

                        // "CreateOrderAndMember" sends the cart through the member dialog, so a
                        // buyer is chosen before the cart is loaded. Any other type loads the cart
                        // straight into the order.
                        if (type.Equals("CreateOrderAndMember"))
                        {
                            OnAddMemberToOrder(shoppingCart);
                        }
                        else
                        {
                            HandleLoadOrderEcommerceToCart(shoppingCart);
                        }
                    }
                    // E-commerce notifications are reloaded after every result, including cancel.
                    await LoadNotificationEcommerceAsync();
                });
            }
        }

        /// <summary>
        /// Clears the current member, opens the member dialog, and attaches the chosen member to
        /// the order. OK selects a member. Yes asks for that member's transaction or credit
        /// history. A cart passed in prefills the dialog with its buyer, and the cart is loaded
        /// only after a member is confirmed.
        /// </summary>
        private void OnAddMemberToOrder(ShoppingCart shoppingCart = null, int quickNumpadTab = 0)
        {
            // Same use-once handling as the note dialog: the reload type is kept locally and the
            // field is reset to NONE.
            ReloadNumpadAddMemberType reloadType = reloadNumpadAddMemberType;
            reloadNumpadAddMemberType = ReloadNumpadAddMemberType.NONE;
            try
            {
                // Passing "new" skips undoing member-specific prices on the order lines; only the
                // member, the points and the totals are reset.
                ClearMember("new");

                var p = new DialogParameters();
                p.Add("MemberList", MemberList);
                p.Add("ShopSetting", ShopSetting);
                p.Add("isKioskMode", isKioskMode);
                if (shoppingCart != null && shoppingCart.buyer != null)
                {
                    p.Add("NewMember", shoppingCart.buyer);
                }

                PublishSOLVENORhowMemberEnterActivity();

                _dialogService.ShowDialogSafe("MemberView", p, async r =>
                {
                    if (r.Result == ButtonResult.OK)
                    {
                        Member selectedMember = r.Parameters.GetValue<Member>("SelectedMember");
                        if (selectedMember != null)
                        {
                            // The cart is loaded into the order only here, after a member has been
                            // chosen. Cancelling the dialog leaves the cart unloaded.
                            if (shoppingCart != null && shoppingCart.buyer != null)
                            {
                                HandleLoadOrderEcommerceToCart(shoppingCart);
                            }

                            try
                            {
                                ShowLoading();
                                // The member is reloaded by _id from the repository, not taken
                                // from the dialog. pending_point is then copied over from the
                                // dialog's instance, so the dialog's value wins over the loaded
                                // one.
                                var newMember = await _repository.LoadMemberByIdAsync(selectedMember._id);
                                SelectedMember = newMember;
                                SelectedMember.pending_point = selectedMember.pending_point;
                                HideLoading();

                                // Totals and the customer display are recalculated only after
                                // SelectedMember is replaced, so member pricing and points use the
                                // new member.
                                UpdateTotalPaidAllToOrderView(true);
                                UpdateTotalPaidToPaymentView();
                                UpdateOrderCustomerDisplay();

                                // The numpad is reopened only when loading succeeds. The catch
                                // below shows an alert and does not reopen it.
                                ReopenNumpadAfterAddMember(reloadType, quickNumpadTab);
                                SendTrackAnlytics("AddMember", "OrderView");
                            }
                            catch (Exception innerEx)
                            {
                                _logError.Error(innerEx, innerEx.Message);
                                HideLoading();
                                await Helper.Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), innerEx.Message, "", SHOP_DIALOG_HOST);
                            }
                        }
                    }
                    else if (r.Result == ButtonResult.Yes)
                    {
                        var member = r.Parameters.GetValue<Member>("SelectedMember");
                        // CheckMemberTransaction is checked first. If both keys are present, only
                        // the transaction view opens.
                        if (r.Parameters.ContainsKey("CheckMemberTransaction"))
                        {
                            var isCheckMemberTransaction = r.Parameters.GetValue<bool>("CheckMemberTransaction");
                            if (isCheckMemberTransaction)
                            {
                                ShowTransaction(member);
                            }
                        }
                        else if (r.Parameters.ContainsKey("CheckMemberCreditHistory"))
                        {
                            var isCheckMemberCreditHistory = r.Parameters.GetValue<bool>("CheckMemberCreditHistory");
                            if (isCheckMemberCreditHistory)
                            {
                                ShowSellOnCredit(member);
                            }
                        }

                        // The member is still reloaded after the history view opens. The
                        // recalculation calls sit outside the try, so totals update even when the
                        // reload fails.
                        if (member != null)
                        {
                            try
                            {
                                ShowLoading();
                                var newMember = await _repository.LoadMemberByIdAsync(member._id);
                                SelectedMember = newMember;
                                HideLoading();
                            }
                            catch (Exception innerEx)
                            {
                                _logError.Error(innerEx, innerEx.Message);
                                HideLoading();
                                await Helper.Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), innerEx.Message, "", SHOP_DIALOG_HOST);
                            }

                            UpdateTotalPaidAllToOrderView(true);
                            UpdateTotalPaidToPaymentView();
                            UpdateOrderCustomerDisplay();
                        }
                    }

                    // Shop settings and the PromptPay QR flag are refreshed from the Utility
                    // singleton after every result.
                    SolveNorettings = Utility.Instance.SolveNorettings;
                    isShowQRCodePromtPay = SolveNorettings.isShowQRCodePromtPay;
                    // Only Abort and Cancel reopen the numpad here. OK reopens it on its success
                    // path, and Yes never does.
                    if (r.Result == ButtonResult.Abort || r.Result == ButtonResult.Cancel)
                    {
                        ReopenNumpadAfterAddMember(reloadType, quickNumpadTab);
                    }
                });

                // Published right after the dialog is requested, not when it returns a result.
                PublishSOLVENORhowCloseDialogActivity();
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                // The method is synchronous, so the alert task is started and not awaited.
                Helper.Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", SHOP_DIALOG_HOST);
            }
        }

        /// <summary>
        /// Picks the staff member recorded on the sale. ClearStaff first puts in a "-" placeholder.
        /// OK with a staff member replaces it, OK with none keeps the placeholder, and any other
        /// result restores StaffData.
        /// </summary>
        private void OnAddActualStaff()
        {
            try
            {
                ClearStaff();

                var p = new DialogParameters();
                p.Add("ShopSetting", ShopSetting);
                // A copy of the staff collection is passed to the dialog.
                p.Add("StaffList", StaffList.ToList());
                _dialogService.ShowDialogSafe("StaffView", p, r =>
                {
                    if (r.Result == ButtonResult.OK)
                    {
                        var staff = r.Parameters.GetValue<Staff>("SelectedStaff");
                        if (staff != null)
                        {
                            SelectedActualStaff = staff;
                            WriteLogInfomationFile($"Add Actual Staff => {staff.code} {staff.firstname} {staff.lastname} {staff.phonenumber}");
                        }
                    }
                    else
                    {
                        SelectedActualStaff = StaffData;
                    }

                    SolveNorettings = Helper.Utility.Instance.SolveNorettings;
                    isShowQRCodePromtPay = SolveNorettings.isShowQRCodePromtPay;
                });
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                Helper.Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", SHOP_DIALOG_HOST);
            }
        }

        /// <summary>
        /// Removes the member from the order. With any action other than "new", every order line's
        /// member price is undone. Points, totals and the customer display are then recalculated.
        /// </summary>
        private void ClearMember(string action = "")
        {
            HideFooterMenuPopup();
            HidePopup();

            SelectedMember = null;
            if (!action.Equals("new"))
            {
                // ToList iterates a snapshot, so the loop is unaffected if the undo changes
                // OrderProductList.
                OrderProductList.ToList().ForEach(product =>
                {
                    OnUndoProductPriceForSelectedMember(product);
                });
            }

            ClearMemberPoint();

            UpdateTotalPaidAllToOrderView(true);
            UpdateTotalPaidToPaymentView();
            UpdateOrderCustomerDisplay();
        }

        private void ClearStaff()
        {
            HideFooterMenuPopup();
            HidePopup();

            // Placeholder staff shown as "-" until a real staff member is chosen.
            SelectedActualStaff = new Staff { firstname = "-", lastname = "" };
        }

        /// <summary>
        /// Cancels the whole order and returns reserved quantities to the catalogue. With
        /// actionType "normal", serial-numbered lines also give back their first serial number.
        /// With other values that step is skipped, and such lines fall through to the attribute
        /// check instead.
        /// </summary>
        private void OnClearOrderAll(string actionType = "normal")
        {
            isShowRightOrderPannelForPortrait = false;
            _isActionPerformed = false;
            OnClearLatestTableNo();
            HideFooterMenuPopup();
            HidePopup();
            // A camera recording still in progress for this sale is cancelled.
            if (!string.IsNullOrEmpty(TmpVideoFileName))
            {
                OnCancelRecordCamera();
            }

            StartTimestamp = "";
            TmpPauseSale = new PauseSale();
            PauseSaleWaitUpdate = new PauseSale();
            DifferentOrderPauseSaleList = new ObservableCollection<Product>();

            // The sub-table number is reset to "-1", the same value the post-sale reset uses.
            Utility.Instance.latestSubTableNo = "-1";

            UpdateIsEditingSplitPaymentPausesale();

            SelectedProduct = null;
            OrderLatest = null;

            SelectedProductGroup = null;
            SequenceGroupDict.Clear();

            foreach (var order in OrderProductList)
            {
                // Each order line is matched to the catalogue by _id. Lines with no catalogue
                // entry are skipped, so nothing is returned for them.
                int index = BaseProductList.FindIndex(p => p._id.Equals(order._id));
                if (index >= 0)
                {
                    // Only the first serial number of the line goes back to the catalogue. It is
                    // marked unselected so it can be picked again.
                    if (order.status_serial_number && order.serial_numbers?.Count > 0 && actionType.Equals("normal"))
                    {
                        order.serial_numbers[0].isSelected = false;
                        BaseProductList[index].serial_numbers.Add(order.serial_numbers[0]);
                    }
                    else if (order.attribute_status)
                    {
                        if (order.sku_list?.Count > 0)
                        {
                            // For attribute products, the first SKU's stock is restored before the
                            // catalogue product's SKU list is emptied.
                            AdjustStockBalanceForSKU(BaseProductList[index], order.sku_list[0], "restore");
                            BaseProductList[index].sku_list.Clear();
                        }
                    }

                    BaseProductList[index].selected_stock = 0;
                    BaseProductList[index].show_view_selected = false;

                    // Products without attributes add the ordered quantity back, e.g. stock 8 with
                    // 2 ordered becomes 10. SKU products were already handled above.
                    if (!order.attribute_status)
                    {
                        var addition = BaseProductList[index].stock.Addition(order.stock);
                        BaseProductList[index].stock = addition.ToDouble();
                    }

                    UpdateUIProductLite(order, 0);
                }
            }

            OrderProductList.Clear();
            OrderProductListForNotiConverter = new ObservableCollection<Product>();
            SelectedOrderTotalStock = 0;

            DiscountExtraList = new ObservableCollection<DiscountExtra>();
            DiscountPromotionList = new List<DiscountExtra>();
            // Each used coupon returns its qty to the linked promotion's limited_balance, found
            // through PromotionCouponDicts (coupon _id to promotion _id). For example, a balance
            // of 5 with qty 1 becomes 6. This must run before the coupon list and dictionary are
            // replaced below.
            DiscountCouponList.ForEach(discountCoupon =>
            {
                var promotionId = PromotionCouponDicts[discountCoupon._id];
                int promotionIndex = PromotionList.FindIndex(promotion => promotion._id.Equals(promotionId));
                if (promotionIndex > -1)
                {
                    var oldBalance = PromotionList[promotionIndex].limited_balance;
                    var newBalance = oldBalance.Addition(discountCoupon.qty);
                    PromotionList[promotionIndex].limited_balance = newBalance.ToDouble();
                }
            });
            DiscountCouponList = new List<DiscountExtra>();
            PromotionCouponDicts = new Dictionary<string, string>();

            // Restaurant mode resets to its default note type; every other mode just blanks the
            // receipt comment.
            if (SolveNorettings.isEnableRestaurant && SolveNorettings.ModeType.Equals("Restaurant"))
            {
                ApplyDefaultNoteRestaurantType();
            }
            else
            {
                ReceiptComment = "";
            }
            isShowComment = false;
            note_in_receipt.Clear();

            // The service charge flag is recalculated only when a rate is set. Type 2 follows the
            // take-away exception and type 1 the at-store exception; any other type leaves the
            // flag as it was.
            if (SolveNorettings.ServiceChargeRate > 0)
            {
                if (NoteRestaurantType == 2)
                {
                    isUseServiceCharge = !SolveNorettings.isExceptTakeAway;
                }
                else if (NoteRestaurantType == 1)
                {
                    isUseServiceCharge = !SolveNorettings.isExceptAtStore;
                }
            }

            Total = 0;
            TotalIncludeDiscount = 0;
            TotalPaid = 0;
            VatValue = 0;
            RoundingAmount = 0;
            TotalPriceExcludeDiscount = 0;
            DiscountExtraValue = 0;
            DiscountPromotionValue = 0;
            DiscountBillValue = 0;

            SelectedMember = null;
            ClearMerchantFee();
            ClearSelectedBuffetPromotion();
            ClearMemberPoint();

            // Reset Customer Display
            if (SolveNorettings.isEnableCustomerDisplay)
            {
                string firstLine = SolveNorettings.TextLineFirstCustomerDisplay;
                string secondLine = SolveNorettings.TextLineSecondCustomerDisplay;
                string portCOM = SolveNorettings.PortCOMCustomerDisplay;
                OrderDict?.Clear();
                CustomerDisplayData = new CurrentOrder();
                CustomerDisplayData.status = "clear";
                var selectedType = SolveNorettings.CustomerDisplayType;
                // CustomerDisplayType holds the enum's numeric form, which ToString("D") produces
                // for the comparison. Dot-matrix and seven-segment devices are reset with the two
                // configured text lines on the configured COM port. Any other type gets a "clear"
                // CurrentOrder through the event aggregator.
                var isDotMatrix = selectedType.Equals(CustomerDisplay.DotMatrix.ToString("D"));
                var isSevenSegment = selectedType.Equals(CustomerDisplay.SevenSegment.ToString("D"));
                if (isDotMatrix || isSevenSegment)
                {
                    // Enum.Parse accepts the numeric string and gives back the matching
                    // CustomerDisplay value.
                    var customerDisplayType = (CustomerDisplay)Enum.Parse(typeof(CustomerDisplay), selectedType);
                    CustomerDisplayHelper.SetDefaultCustomerDisplay(firstLine, secondLine, portCOM, customerDisplayType);
                }
                else
                {
                    _ea.GetEvent<CurrentOrderSentEvent>().Publish(CustomerDisplayData);
                }
            }

            ShoppingCartSelected = null;

            // The actual staff falls back to the logged-in staff unless the setting keeps the
            // choice until the sale screen is left.
            if (!SolveNorettings.isFixedSelectedActualStaffUtilExitSale)
            {
                SelectedActualStaff = StaffData;
            }

            PublishSOLVENORhowOrderActivity();
        }

        private void ClearMerchantFee()
        {
            // The "no fee" label is shown only when the shop has merchant fees; otherwise the name
            // is empty.
            SelectedMerchantFeeName = HasMerchantFees ? "NoMerchantFee".Translate() : "";
            SelectedMerchantFeeType = 0;
            SelectedMerchantFeeValue = 0;
            MerchantFeeDisplay = "0";
            _selectedMerchantFeeData = null;
        }

        private void ClearSelectedBuffetPromotion()
        {
            // Does nothing unless a buffet promotion's product dictionary is set. Clearing it also
            // resets the product view: kiosk mode jumps to the first category, while other modes
            // re-run the filter without awaiting it.
            if (Helper.Utility.Instance.JoiningBuffetProductsDict != null)
            {
                SelectedBuffetPromotionId = null;
                Helper.Utility.Instance.JoiningBuffetProductsDict = null;
                SelectedBuffetPromotionTitle = null;
                if (isKioskMode)
                {
                    SelectedCategory = CategoryList.FirstOrDefault();
                }
                else
                {
                    OnFilterChangedAsync();
                }
            }
        }

        /// <summary>
        /// Resets the screen after a completed sale. Stock, serial numbers, SKU stock and coupon
        /// balances are not returned, because the sale consumed them. The product view is reset
        /// before the empty-order check, so it is reset even when the order is already empty.
        /// </summary>
        private void OnClearOrderAllForTransactionSuccess()
        {
            _isActionPerformed = false;
            OnClearLatestTableNo();
            ClearSelectedBuffetPromotion();
            ScrollProductListViewToTop();
            if (isKioskMode)
            {
                SelectedCategory = CategoryList.FirstOrDefault();
            }
            else
            {
                OnFilterChangedAsync();
            }

            // With an empty order nothing else is reset, including totals, the member and the
            // numpad flags.
            if (OrderProductList.Count == 0)
                return;

            StartTimestamp = "";
            TmpPauseSale = new PauseSale();
            PauseSaleWaitUpdate = new PauseSale();

            Utility.Instance.latestSubTableNo = "-1";

            UpdateIsEditingSplitPaymentPausesale();

            DifferentOrderPauseSaleList = new ObservableCollection<Product>();
            OrderSelectedIndex = 0;
            SelectedProduct = null;

            if (isKioskMode)
            {
                SelectedCategory = CategoryList.FirstOrDefault();
            }

            OrderLatest = null;

            SelectedProductGroup = null;
            SequenceGroupDict.Clear();

            foreach (var order in OrderProductList)
            {
                int index = BaseProductList.FindIndex(p => p._id.Equals(order._id));
                if (index >= 0)
                {
                    // Only the catalogue's SKU selection is cleared here; no SKU stock is
                    // restored.
                    if (order.attribute_status)
                    {
                        if (order.sku_list.Count > 0)
                        {
                            BaseProductList[index].sku_list.Clear();
                        }
                    }

                    BaseProductList[index].selected_stock = 0;
                    BaseProductList[index].show_view_selected = false;

                    UpdateUIProductLite(order, 0);
                }
            }

            OrderProductList.Clear();
            OrderProductListForNotiConverter = new ObservableCollection<Product>();

            if (SolveNorettings.isEnableRestaurant && SolveNorettings.ModeType.Equals("Restaurant"))
            {
                ApplyDefaultNoteRestaurantType();
            }
            else
            {
                ReceiptComment = "";
            }

            DiscountExtraList = new ObservableCollection<DiscountExtra>();
            DiscountPromotionList = new List<DiscountExtra>();
            // Coupons are dropped without adding their qty back to promotion balances, unlike the
            // cancel path.
            DiscountCouponList = new List<DiscountExtra>();

            isShowComment = false;
            note_in_receipt.Clear();

            if (SolveNorettings.ServiceChargeRate > 0)
            {
                if (NoteRestaurantType == 2)
                {
                    isUseServiceCharge = !SolveNorettings.isExceptTakeAway;
                }
                else if (NoteRestaurantType == 1)
                {
                    isUseServiceCharge = !SolveNorettings.isExceptAtStore;
                }
            }

            Total = 0;
            TotalIncludeDiscount = 0;
            TotalPaid = 0;
            VatValue = 0;
            RoundingAmount = 0;
            // DiscountAll is zeroed in this path in addition to the totals cleared on cancel.
            DiscountAll = 0;
            TotalPriceExcludeDiscount = 0;
            DiscountExtraValue = 0;
            DiscountPromotionValue = 0;
            DiscountBillValue = 0;

            SelectedMember = null;
            ClearMerchantFee();
            ClearMemberPoint();
            // E-commerce notifications are reloaded only when the sale came from a cart. This has
            // to be checked before ShoppingCartSelected is cleared on the next line, and the
            // reload is not awaited.
            if (ShoppingCartSelected != null)
            {
                LoadNotificationEcommerceAsync();
            }

            ShoppingCartSelected = null;

            if (!SolveNorettings.isFixedSelectedActualStaffUtilExitSale)
            {
                SelectedActualStaff = StaffData;
            }

            // Pending numpad reloads and the numpad index are reset so the next sale starts
            // without reopening a numpad.
            this.reloadNumpadAddMemberType = ReloadNumpadAddMemberType.NONE;
            this.reloadNumpadAddNoteType = ReloadNumpadAddNoteType.NONE;
            this.currentNumpadIndex = 0;

            if (isPortraitDisplay)
            {
                isShowRightOrderPannelForPortrait = false;
            }

            PublishSOLVENORhowOrderActivity();
        }

        private void OnShowDailySaleSummary()
        {
            try
            {
                HideFooterMenuPopup();
                HidePopup();
                // Leaves without opening the report when print_summary_access is missing; a null
                // Permission counts as no access.
                if (!CheckPermission(Permission?.print_summary_access ?? false))
                {
                    return;
                }

                var p = new DialogParameters();
                p.Add("ReportType", "ReportSale");
                _dialogService.ShowDialogSafe("ReportSaleProductDailyView", p, r =>
                {
                    if (r.Result == ButtonResult.OK)
                    {
                        // On OK the report dialog may return an error message, which is shown in
                        // an alert on the shop dialog host.
                        if (r.Parameters.ContainsKey("errorMessage"))
                        {
                            string errorMessage = r.Parameters.GetValue<string>("errorMessage");
                            Helper.Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), errorMessage, "", SHOP_DIALOG_HOST);
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                Helper.Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", SHOP_DIALOG_HOST);
            }
        }

        /// <summary>
        /// Opens transaction history, optionally filtered to one member. On OK with a reorder
        /// request, the transaction's lines are loaded back into the order. Member data is reloaded
        /// afterwards when isReloadMemberData is set.
        /// </summary>
        private void ShowTransaction(Member specificMember = null)
        {
            try
            {
                HideFooterMenuPopup();
                HidePopup();

                var p = new DialogParameters();
                p.Add("MemberList", MemberList);
                if (specificMember != null)
                {
                    // The member is passed as a "firstname lastname" string, not as the Member
                    // object.
                    var selectedMember = specificMember.firstname + " " + specificMember.lastname;
                    p.Add("SelectedMember", selectedMember);
                }
                // The notification token and the cancel-notify flag are passed only when
                // notifications are enabled, a config exists, and cancel_bill_enable is set.
                if (ShopSetting.notification_enables && ShopSetting.notification_config != null && ShopSetting.notification_config.cancel_bill_enable)
                {
                    p.Add("LineNotifyToken", ShopSetting.notification_token);
                    p.Add("isNotifyLineWhenCancel", true);
                }

                p.Add("Mode", "Success");
                p.Add("ShopSetting", ShopSetting);

                _dialogService.ShowDialogSafe("TransactionView", p, async r =>
                {
                    if (r.Result == ButtonResult.OK && r.Parameters.ContainsKey("ReorderTransaction"))
                    {
                        var transaction = r.Parameters.GetValue<TransactionHistory>("ReorderTransaction");
                        var targetCode = "";
                        // The abbreviated invoice code takes precedence over the full invoice
                        // code. With neither, the reference is left empty.
                        if (transaction.reference_tax_invoice_abbreviate != null)
                        {
                            targetCode = "เลขที่ : #" + transaction.reference_tax_invoice_abbreviate.code;
                        }
                        else if (transaction.reference_tax_invoice != null)
                        {
                            targetCode = "เลขที่ : #" + transaction.reference_tax_invoice.code;
                        }
                        // Each order line is converted into a separate Product by a JSON round
                        // trip, with fields matched by name.
                        var products = transaction.order_list.Select(order =>
                        {
                            return JsonConvert.DeserializeObject<Product>(JsonConvert.SerializeObject(order));
                        }).ToList();
                        ReorderThisTransactionProduct(products, targetCode);
                    }

                    if (isReloadMemberData)
                    {
                        await ReloadMemberData();
                    }                     
                });
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                Helper.Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", SHOP_DIALOG_HOST);
            }
        }

        /// <summary>
        /// Converts order lines to Product with the Utility serialize and deserialize helpers, then
        /// reorders them with the given reference code.
        /// </summary>
        private void ReorderThisTransactionOrder(IList<Order> orderList, string referenceCode)
        {
            ReorderThisTransactionProduct(Utility.Instance.DeserializeObjectList<Product>(Utility.Instance.SerializeObject(orderList)), referenceCode);
        }
        #endregion
    }
}
