/*
 * Handles changes to the lines of the current order: deleting them from the order list or the
 * product grid, per-item discounts and price edits, notes, the restaurant note type, merchant
 * fees, and reopening numpads after a member is added. Each deletion path first checks the
 * restaurant-mode exception, which compares the line against DifferentOrderPauseSaleList, or a
 * staff PIN. All of them then go through OnDeleteOrder, which returns the line's quantities to
 * BaseProductList, removes it from OrderProductList, rebuilds the difference list and refreshes
 * totals. Edit handlers change the Product in place and then refresh the order view, the payment
 * view and the customer display, in that order. Dialog results are applied inside the Prism dialog
 * callbacks.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing.Printing;
using System.Linq;
using System.Resources;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Documents;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;
using solbeto.Views;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System.Windows.Media.Animation;

namespace solbeto.ViewModels
{
    public partial class ShopTabsViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        #region Private Method
        /// <summary>
        /// Decides whether a delete started from the product grid may remove a line directly. Some
        /// products can have several order lines: those with serial numbers, attributes, quick
        /// sale, digital weight or toppings, and all products while the digital scale is active.
        /// For these the method handles the delete itself and returns false. With no matching line
        /// it does nothing. With one line it deletes it here. With two or more it shows a confirm
        /// dialog. Any other product returns true, and the caller deletes it.
        /// </summary>
        private bool isAllowDeleteOrderFromProductListing(Product product)
        {
            // Inside the scale clause && binds tighter than ||. So DigitalScale mode also needs a
            // COM port, but Custom mode qualifies without one.
            if (product.status_serial_number || product.attribute_status || product.quick_sale_status || product.status_digital_weight || product.enable_topping || (SolveNorettings.isEnableDigitalScale && (SolveNorettings.DigitalScaleModeType.Equals("DigitalScale") && !string.IsNullOrWhiteSpace(SolveNorettings.PortCOMDigitalScale) || SolveNorettings.DigitalScaleModeType.Equals("Custom"))))
            {
                // Lines are matched by product _id, so one grid product with several serials or
                // SKUs can have more than one order line.
                var groupedProduct = OrderProductList.Where(p => p._id.Equals(product._id)).ToList();
                if (groupedProduct.Count == 0) return false;

                if (groupedProduct.Count < 2)
                {
                    // The single line is deleted here, and false is returned so that
                    // OnDeleteOrderByProduct does not delete it a second time.
                    OnDeleteOrder(groupedProduct[0]);
                    return false;
                }

                Utility.Instance.ShowConfirmDialog(StringExtenstions.Translate("DialogConfirmDeleteProductSKUTitle"), StringExtenstions.Translate("DialogConfirmDeleteProductSKUContent"), StringExtenstions.Translate("DialogConfirmBtn"), StringExtenstions.Translate("DialogCancelBtn"), SHOP_DIALOG_HOST, async (v) =>
                {
                });

                return false;
            }
            return true;
        }

        /// <summary>
        /// Deletes a line tapped in the order list. A paused sale with a saved product list and sub
        /// tables blocks the delete with an alert unless the restaurant exception applies.
        /// Otherwise the line is deleted when the exception applies or the PIN check passes.
        /// </summary>
        private void OnDeleteOrderByOrder(Product product)
        {
            // The staff who may authorise by PIN are worked out first, because VerifyPinCode needs
            // them.
            var listStaffHavePermission = Utility.Instance.GetStaffWithPinCodePermission(StaffList, StateStaffPermission.shop_product_delete_access);
            bool allowDeletionOrder = allowDeletionExceptionInRestaurantMode(product);

            // A product_list holding the text "null" counts as having no saved list, so it cannot
            // block the delete.
            if (TmpPauseSale != null && !string.IsNullOrWhiteSpace(TmpPauseSale.product_list) && !TmpPauseSale.product_list.Equals("null") && !allowDeletionOrder && !string.IsNullOrWhiteSpace(TmpPauseSale.sub_table_list))
            {
                Utility.Instance.ShowAlertDialogAsync("ไม่สามารถลบออเดอร์ได้", "เนื่องจากโต๊ะนี้ มีโต๊ะย่อยอยู่", "", SHOP_DIALOG_HOST, null);
            }
            else
            {
                // Short-circuit: when the restaurant exception applies, VerifyPinCode never runs
                // and no PIN is asked for. If Permission is null, the permission flag passed in is
                // false.
                if (allowDeletionOrder || VerifyPinCode(Permission?.shop_product_delete_access ?? false, listStaffHavePermission, StateStaffPermission.shop_product_delete_access))
                {
                    OnDeleteOrder(product);
                    SendTrackAnlytics("DeleteOrderByOrder", "OrderItemView");
                }
            }
        }

        /// <summary>
        /// Returns true when the product's _id appears in DifferentOrderPauseSaleList. Otherwise it
        /// falls back to the shared rule: restaurant mode is on and the paused sale has no name.
        /// </summary>
        private bool allowMinusQtyExceptionInRestaurantMode(Product product)
        {
            if (product != null && this.DifferentOrderPauseSaleList != null)
            {
                var foundItem = this.DifferentOrderPauseSaleList.Any(item =>
                {
                    if (item._id.Equals(product._id))
                    {
                        return true;
                    }
                    return false;
                });

                if (foundItem)
                {
                    return true;
                }
            }

            // This same fallback ends allowModifyByNumPad and allowDeletion as well, so the three
            // checks differ only in how an item in the difference list must match.
            return SolveNorettings.isEnableRestaurant && this.TmpPauseSale.name == null;
        }

        /// <summary>
        /// An item matches on the same _id and only when product.stock minus item.stock is at most
        /// newQty. Example: line stock 5 and difference stock 2 give 3. A new quantity of 3 or more
        /// passes, while 2 falls through to the fallback.
        /// </summary>
        private bool allowModifyByNumPadExceptionInRestaurantMode(Product product, double newQty)
        {
            if (product != null && this.DifferentOrderPauseSaleList != null)
            {
                var foundItem = this.DifferentOrderPauseSaleList.Any(item =>
                {
                    if (item._id.Equals(product._id) && (product.stock - item.stock) <= newQty)
                    {
                        return true;
                    }
                    return false;
                });

                if (foundItem)
                {
                    return true;
                }
            }

            return SolveNorettings.isEnableRestaurant && this.TmpPauseSale.name == null;
        }

        /// <summary>
        /// An item matches only on the same _id and an equal stock, so the whole line must be in
        /// the difference list. Example: line stock 4 matches a difference of 4 but not a
        /// difference of 1.
        /// </summary>
        private bool allowDeletionExceptionInRestaurantMode(Product product = null)
        {
            if (product != null && this.DifferentOrderPauseSaleList != null)
            {
                var foundItem = this.DifferentOrderPauseSaleList.Any(item =>
                {
                    if (item._id.Equals(product._id) && item.stock == product.stock)
                    {
                        return true;
                    }
                    return false;
                });

                if (foundItem)
                {
                    return true;
                }
            }

            return SolveNorettings.isEnableRestaurant && this.TmpPauseSale.name == null;
        }

        /// <summary>
        /// Only in restaurant mode. Returns true when the paused sale amount is 0, or when the
        /// difference list is null or empty. Outside restaurant mode it always returns false.
        /// </summary>
        private bool allowClearAllExceptionInRestaurantMode(Product product = null)
        {
            if (SolveNorettings.isEnableRestaurant && this.TmpPauseSale.amount == 0)
            {
                return true;
            }

            if (SolveNorettings.isEnableRestaurant)
            {
                if (DifferentOrderPauseSaleList == null || DifferentOrderPauseSaleList.Count == 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Same gate and delete as OnDeleteOrderByOrder; only the analytics event name differs.
        /// </summary>
        private void OnDeleteOrderByOrderList(Product product)
        {
            var listStaffHavePermission = Utility.Instance.GetStaffWithPinCodePermission(StaffList, StateStaffPermission.shop_product_delete_access);
            bool allowDeletionOrder = allowDeletionExceptionInRestaurantMode(product);

            if (TmpPauseSale != null && !string.IsNullOrWhiteSpace(TmpPauseSale.product_list) && !TmpPauseSale.product_list.Equals("null") && !allowDeletionOrder && !string.IsNullOrWhiteSpace(TmpPauseSale.sub_table_list))
            {
                Utility.Instance.ShowAlertDialogAsync("ไม่สามารถลบออเดอร์ได้", "เนื่องจากโต๊ะนี้ มีโต๊ะย่อยอยู่", "", SHOP_DIALOG_HOST, null);
            }
            else
            {
                if (allowDeletionOrder || VerifyPinCode(Permission?.shop_product_delete_access ?? false, listStaffHavePermission, StateStaffPermission.shop_product_delete_access))
                {
                    OnDeleteOrder(product);
                    SendTrackAnlytics("DeleteOrderByOrderList", "OrderItemView");
                }
            }
        }

        /// <summary>
        /// The delete path for a tap in the product grid. After the same sub-table and PIN gate,
        /// isAllowDeleteOrderFromProductListing may delete or prompt by itself. OnDeleteOrder runs
        /// here only when it returns true.
        /// </summary>
        private void OnDeleteOrderByProduct(Product product)
        {
            var listStaffHavePermission = Utility.Instance.GetStaffWithPinCodePermission(StaffList, StateStaffPermission.shop_product_delete_access);
            bool allowDeletionOrder = allowDeletionExceptionInRestaurantMode(product);

            if (TmpPauseSale != null && !string.IsNullOrWhiteSpace(TmpPauseSale.product_list) && !TmpPauseSale.product_list.Equals("null") && !allowDeletionOrder && !string.IsNullOrWhiteSpace(TmpPauseSale.sub_table_list))
            {
                Utility.Instance.ShowAlertDialogAsync("ไม่สามารถลบออเดอร์ได้", "เนื่องจากโต๊ะนี้ มีโต๊ะย่อยอยู่", "", SHOP_DIALOG_HOST, null);
            }
            else
            {
                if (allowDeletionOrder || VerifyPinCode(Permission?.shop_product_delete_access ?? false, listStaffHavePermission, StateStaffPermission.shop_product_delete_access))
                {
                    bool isAllowDeleteOrder = isAllowDeleteOrderFromProductListing(product);
                    if (isAllowDeleteOrder)
                    {
                        OnDeleteOrder(product);
                        SendTrackAnlytics("DeleteOrderByProduct", "ProductItemView");
                    }
                }
            }
        }

        /// <summary>
        /// Appends the current staff to the message before logging. Example: "Delete Order =&gt;
        /// ..." becomes "Delete Order =&gt; ...  |  Staff: &lt;StaffInfo&gt;" followed by a
        /// newline.
        /// </summary>
        private void WriteLogInfomationFile(string content)
        {
            try
            {
                string logMessage = content + "  |  Staff: " + Utility.Instance.StaffInfo + "\n";
                _log.Information(logMessage);
            }
            // Do not throw any exception if there is an error in writing log file.
            catch (Exception) { }
        }

        /// <summary>
        /// Removes one order line and reverses its effect on the matching BaseProductList entry.
        /// Steps, in order: log the delete; find both indices and stop silently if either is
        /// missing; lower selected_stock by branch type; return stock for non-attribute products;
        /// remove and re-sort the line; then clear the whole order if it is empty, or refresh
        /// totals if it is not. Finally it updates the customer display and rebuilds the restaurant
        /// difference list.
        /// </summary>
        private void OnDeleteOrder(Product product)
        {
            var product_name = ShopHelper.Instance.GetProductFullName(product);
            WriteLogInfomationFile($"Delete Order => code: {product.code}, name: {product_name}, stock: {product.stock}");

            // The grid entry is found by _id and the order line by FindIndexOrder. Both indices
            // are used before RemoveAt, so both must be valid here.
            int productIndex = BaseProductList.FindIndex(p => p._id.Equals(product._id));
            int orderIndex = Utility.Instance.FindIndexOrder(product, OrderProductList);
            
            if (productIndex < 0 || orderIndex < 0) return;
            // Serial products give back their first serial: it is marked unselected and added back
            // to the grid product's serial list. selected_stock then drops by exactly 1, for
            // example 3 to 2.
            if (product.status_serial_number && product.serial_numbers?.Count > 0)
            {
                product.serial_numbers[0].isSelected = false;
                this.BaseProductList[productIndex].serial_numbers.Add(product.serial_numbers[0]);

                var result = this.BaseProductList[productIndex].selected_stock.Subtract(1).ToDouble();
                this.BaseProductList[productIndex].selected_stock = result;

                // Once none of this product is selected, the grid badge is hidden and
                // SelectedProduct and OrderLatest are cleared. The other two branches do the same.
                if (this.BaseProductList[productIndex].selected_stock == 0)
                {
                    this.BaseProductList[productIndex].show_view_selected = false;
                    SelectedProduct = null;
                    OrderLatest = null;
                }

                UpdateUIProductLite(product, result);
            }
            else if (product.attribute_status && product.sku_list?.Count > 0)
            {
                // Attribute products subtract the quantity of the line's first SKU, for example
                // selected_stock 5 minus SKU stock 2 gives 3. The SKU with the same _id is removed
                // from the grid entry's sku_list, and the order line's SKU goes to
                // AdjustStockBalanceForSKU with "restore".
                var result = this.BaseProductList[productIndex].selected_stock.Subtract(product.sku_list[0].stock).ToDouble();
                this.BaseProductList[productIndex].selected_stock = result;

                var skuInBaseList = this.BaseProductList[productIndex].sku_list.FirstOrDefault(item => item._id.Equals(product.sku_list[0]._id));
                this.BaseProductList[productIndex].sku_list.Remove(skuInBaseList);

                AdjustStockBalanceForSKU(product, this.OrderProductList[orderIndex].sku_list[0], "restore");

                if (this.BaseProductList[productIndex].selected_stock == 0)
                {
                    this.BaseProductList[productIndex].show_view_selected = false;
                    SelectedProduct = null;
                    OrderLatest = null;
                }

                UpdateUIProductLite(product, result);
            }
            else
            {
                // Other products subtract the whole line quantity. For example, selected_stock 3
                // minus a line of 3 gives 0, which also hides the badge below.
                var result = this.BaseProductList[productIndex].selected_stock.Subtract(this.OrderProductList[orderIndex].stock).ToDouble();
                this.BaseProductList[productIndex].selected_stock = result;

                if (this.BaseProductList[productIndex].selected_stock == 0)
                {
                    this.BaseProductList[productIndex].show_view_selected = false;
                    SelectedProduct = null;
                    OrderLatest = null;
                }

                UpdateUIProductLite(product, result);
            }

            // Attribute products are left out here; their only stock change in this method is the
            // AdjustStockBalanceForSKU call. For others the line quantity goes back to the grid
            // stock, for example 10 plus 2 gives 12.
            if (!product.attribute_status)
            {
                var result = this.BaseProductList[productIndex].stock.Addition(this.OrderProductList[orderIndex].stock);
                this.BaseProductList[productIndex].stock = result.ToDouble();
            }

            // The line is kept before removal so its customer-display entry can still be deleted
            // afterwards.
            var tmpOrderProduct = OrderProductList[orderIndex];

            // orderIndex is no longer valid after this call, so every read that uses it comes
            // before this line.
            OrderProductList.RemoveAt(orderIndex);
            HandleSortIndexOrderProductList();
            if (ShopDisplayTemplate.Equals("ListViewTemplate"))
            {
                // The list-view template binds to a separate copy, which must be rebuilt after
                // each removal.
                OrderProductListForNotiConverter = new ObservableCollection<Product>(OrderProductList.ToList());
            }
            // Removing the last line clears the whole order: the kiosk variant in kiosk mode,
            // otherwise the "normal" clear.
            if (OrderProductList.Count == 0)
            {
                if (this.isKioskMode)
                {
                    OnClearOrderAllInKioskMode();
                }
                else
                {
                    OnClearOrderAll("normal");
                }
            }
            else
            {
                // Reset Order Discount To None 
                if (DiscountBillType == 1)
                {
                    // Only bill discount type 1 is reset. Other discount types keep their value
                    // after a line is removed.
                    DiscountBillValue = 0;
                }

                // Cal Price new
                if (product.status_wholesale_price)
                {
                    // Removing a wholesale-priced product triggers a reprice of all lines before
                    // the payment total is refreshed.
                    UpdateTotalPaidAllToOrderView(true);
                }

                UpdateTotalPaidToPaymentView();
            }

            if (product.status_wholesale_price)
            {
                // Wholesale products refresh the customer display as a whole, with a flag that
                // says whether the order is now empty. Other products just drop the removed line's
                // entry.
                UpdateOrderCustomerDisplay(product, this.OrderProductList.Count == 0);
            }
            else
            {
                DeleteCustomerDisplayData(tmpOrderProduct);
            }

            // Clear Different OrderList
            if (SolveNorettings.isEnableRestaurant && this.TmpPauseSale != null && !string.IsNullOrWhiteSpace(this.TmpPauseSale.product_list))
            {
                // The difference between the current order and the saved paused-sale list is
                // recomputed, so the allow... checks see the order after the delete.
                var serializePauseSaleOrderProduct = Utility.Instance.DeserializeObjectList<Product>(this.TmpPauseSale.product_list);
                var differentOrderPauseSaleList = ShopHelper.Instance.GetDifferentOrderPauseSale(OrderProductList.ToList(), serializePauseSaleOrderProduct);
                DifferentOrderPauseSaleList = new ObservableCollection<Product>(differentOrderPauseSaleList);
            }
        }

        /// <summary>
        /// Opens the per-item discount numpad after a PIN check. The numpad follows the line's
        /// current discount type: Baht opens the Baht numpad, and any other value opens the percent
        /// one.
        /// </summary>
        private void OnAddDiscountToProduct(Product product)
        {
            var listStaffHavePermission = Utility.Instance.GetStaffWithPinCodePermission(StaffList, StateStaffPermission.shop_discount_per_item_edit_access);

            if (VerifyPinCode(Permission?.shop_discount_per_item_edit_access ?? false, listStaffHavePermission, StateStaffPermission.shop_discount_per_item_edit_access))
            {
                DiscountType discountType = (DiscountType)product.discount_type;
                if (discountType == DiscountType.Baht)
                {
                    OpenNumpadForDiscountBaht(product);
                }
                else
                {
                    OpenNumpadForDiscountPercent(product);
                }

                SendTrackAnlytics("DiscountProduct", "OrderItemView");
            }        
        }

        /// <summary>
        /// Switching the discount type sets cost_discount_price to 0 before the numpad opens. The
        /// totals are then refreshed with that zero discount.
        /// </summary>
        private void OnChangeTypeDiscountToBaht(Product product)
        {
            var listStaffHavePermission = Utility.Instance.GetStaffWithPinCodePermission(StaffList, StateStaffPermission.shop_discount_per_item_edit_access);

            if (VerifyPinCode(Permission?.shop_discount_per_item_edit_access ?? false, listStaffHavePermission, StateStaffPermission.shop_discount_per_item_edit_access))
            {
                product.discount_type = (int)DiscountType.Baht;
                product.cost_discount_price = 0;
                OpenNumpadForDiscountBaht(product);

                UpdateTotalPaidToOrderView(product, true);
                UpdateTotalPaidToPaymentView();
                UpdateTotalPaidCustomerDisplay();

                SendTrackAnlytics("DiscountProductType Baht", "OrderItemView");
            }
        }

        /// <summary>
        /// Mirror of the Baht switch for percent discounts.
        /// </summary>
        private void OnChangeTypeDiscountToPercent(Product product)
        {
            var listStaffHavePermission = Utility.Instance.GetStaffWithPinCodePermission(StaffList, StateStaffPermission.shop_discount_per_item_edit_access);

            if (VerifyPinCode(Permission?.shop_discount_per_item_edit_access ?? false, listStaffHavePermission, StateStaffPermission.shop_discount_per_item_edit_access))
            {
                product.discount_type = (int)DiscountType.Percent;
                product.cost_discount_price = 0;
                OpenNumpadForDiscountPercent(product);

                UpdateTotalPaidToOrderView(product, true);
                UpdateTotalPaidToPaymentView();
                UpdateTotalPaidCustomerDisplay();

                SendTrackAnlytics("DiscountProductType Percent", "OrderItemView");
            }             
        }

        /// <summary>
        /// Price edits need a PIN check first. They are then refused with an alert if a wholesale,
        /// member price level or relation price applies to the product. Even then the numpad opens
        /// only when ShopSetting.update_product_price is on; otherwise a second alert explains why.
        /// </summary>
        private void OnChangeValueUpdatePriceProduct(Product product)
        {
            var listStaffHavePermission = Utility.Instance.GetStaffWithPinCodePermission(StaffList, StateStaffPermission.shop_product_price_edit_access);

            if (VerifyPinCode(Permission?.shop_product_price_edit_access ?? false, listStaffHavePermission, StateStaffPermission.shop_product_price_edit_access))
            {
                var isUseWholeSalePrice = Utility.Instance.CheckUseWholeSalePrice(product);
                var isUseMemberPriceLevel = Utility.Instance.CheckMemberUsePriceLevel(product);
                var isUseRelationPrice = Utility.Instance.CheckMemberUseRelationPrice(product);

                // หาก สินค้า มีราคา WholeSale และ มากกว่า 1 ระดับขึ้นไป
                if (isUseWholeSalePrice || isUseMemberPriceLevel || isUseRelationPrice)
                {
                    Utility.Instance.ShowAlertDialogAsync(StringExtenstions.Translate("DiglogConfirmCannotEditPriceTitle"), StringExtenstions.Translate("DiglogConfirmCannotEditPriceContent"), "", SHOP_DIALOG_HOST, null);
                    return;
                }

                if (ShopSetting.update_product_price)
                {
                    OpenNumpadForChangeValueUpdatePriceProduct(product);
                }
                else
                {
                    Utility.Instance.ShowAlertDialogAsync(StringExtenstions.Translate("DiglogConfirmEditPriceTitle"), StringExtenstions.Translate("DiglogConfirmEditPriceContent"), "", SHOP_DIALOG_HOST, null);
                }                
            }   
        }
       
        /// <summary>
        /// Sets the restaurant note type from a string. Types 1, 2 and 4 set the preset comment and
        /// hide the comment box. Any other value, such as 3, opens the receipt note dialog. The
        /// previous type, comment and visibility are saved first so the callback given to that
        /// dialog can restore them.
        /// </summary>
        private void OnChangeTypeNoteRestaurant(string type)
        {
            int previousType = NoteRestaurantType;
            string previousComment = ReceiptComment;
            bool previousIsShowComment = isShowComment;
            // int.Parse throws on text that is not a whole number, so callers must pass a numeric
            // string.
            NoteRestaurantType = int.Parse(type);

            if (NoteRestaurantType == 1)
            {
                ReceiptComment = TemplatePauseSale.quick_note_one.value;
                isShowComment = false;
            }
            else if (NoteRestaurantType == 2)
            {
                ReceiptComment = TemplatePauseSale.quick_note_two.value;
                isShowComment = false;
            }
            else if (NoteRestaurantType == 4)
            {
                ReceiptComment = "";
                isShowComment = false;
            }
            else
            {
                // Nothing is changed here directly. The callback only puts back the three values
                // saved above.
                OnOpenNoteReceipt(() =>
                {
                    NoteRestaurantType = previousType;
                    ReceiptComment = previousComment;
                    isShowComment = previousIsShowComment;
                });
            }

            // Only types 1, 2 and 4 change isUseServiceCharge and refresh totals. For the dialog
            // path the service charge and totals stay as they were.
            if (NoteRestaurantType == 2)
            {
                // Ship Away
                isUseServiceCharge = !SolveNorettings.isExceptTakeAway;
                UpdateTotalPaidToPaymentView();
                UpdateTotalPaidCustomerDisplay();
            }
            else if (NoteRestaurantType == 1)
            {
                // At Store
                isUseServiceCharge = !SolveNorettings.isExceptAtStore;
                UpdateTotalPaidToPaymentView();
                UpdateTotalPaidCustomerDisplay();
            }
            else if (NoteRestaurantType == 4)
            {
                // Is Split Bill Between Person
                isUseServiceCharge = false;
                UpdateTotalPaidToPaymentView();
                UpdateTotalPaidCustomerDisplay();
            }

            SendTrackAnlytics("NoteRestaurantType", "PaymentView");
        }

        /// <summary>
        /// Sets the starting note type and comment. Unlike OnChangeTypeNoteRestaurant, it leaves
        /// isUseServiceCharge and the totals untouched.
        /// </summary>
        private void ApplyDefaultNoteRestaurantType()
        {
            // If kiosk mode and hideOptionTakeAwayOrAtShop is on => force Takeaway
            if (isKioskMode && SolveNorettings.hideOptionTakeAwayOrAtShop)
            {
                NoteRestaurantType = 2;
                ReceiptComment = TemplatePauseSale.quick_note_two.value;
                return;
            }

            // Only 2 and 4 are used as given. Any other default value, including 3, falls back to
            // type 1 with the first quick note.
            int defaultType = SolveNorettings.NoteDefaultValue;
            if (defaultType == 2)
            {
                NoteRestaurantType = defaultType;
                ReceiptComment = TemplatePauseSale.quick_note_two.value;
            }
            else if (defaultType == 4)
            {
                NoteRestaurantType = defaultType;
                ReceiptComment = "";
            }
            else 
            {
                NoteRestaurantType = 1;
                ReceiptComment = TemplatePauseSale.quick_note_one.value;
            }
        }

        /// <summary>
        /// Discards every edit on the line with no PIN check. Discount and edit flags are reset,
        /// and the price goes back to price_before_update.
        /// </summary>
        private void OnCancelChangeAll(Product product)
        {
            product.discount_status = false;
            product.discount_type = (int)DiscountType.Baht;
            product.cost_discount_price = 0;
            product.is_update_price_order_lines = false;
            product.status_edited_price = false;

            // Both special_price and price are reset, because the edit dialog sets both to the
            // edited price.
            product.special_price = product.price_before_update;
            product.price = product.price_before_update;

            UpdateTotalPaidToOrderView(product, true);
            UpdateTotalPaidToPaymentView();
            UpdateCustomerDisplayData(product);

            SendTrackAnlytics("DiscardChangeOrderItem", "OrderItemView");
        }

        /// <summary>
        /// Like OnCancelChangeAll, but only the price is reverted; any discount on the line is
        /// kept.
        /// </summary>
        private void OnUndoProductPrice(Product product)
        {
            product.is_update_price_order_lines = false;
            product.status_edited_price = false;

            product.special_price = product.price_before_update;
            product.price = product.price_before_update;

            UpdateTotalPaidToOrderView(product, true);
            UpdateTotalPaidToPaymentView();
            UpdateCustomerDisplayData(product);

            SendTrackAnlytics("UndoUpdatePriceProduct", "OrderItemView");
        }

        /// <summary>
        /// Opens the note picker for a line. On OK the existing note_in_order list is cleared and
        /// refilled in place. note_display becomes the notes joined by ", ", for example ["a", "b"]
        /// gives "a, b".
        /// </summary>
        private void OnNoteInOrder(Product product)
        {
            var dialogParameters = new DialogParameters();
            dialogParameters.Add("Title", product.name);
            dialogParameters.Add("SelectedNoteList", product.note_in_order);
            _dialogService.ShowDialogSafe("NoteInOrderView", dialogParameters, (r) =>
            {
                if (r.Result == ButtonResult.OK && r.Parameters.ContainsKey("SelectedNoteList"))
                {
                    var selectedNote = r.Parameters.GetValue<List<string>>("SelectedNoteList");
                    product.note_in_order.Clear();
                    selectedNote.ForEach((item) =>
                    {
                        product.note_in_order.Add(item);
                    });

                    product.note_display = string.Join(", ", selectedNote);

                    SendTrackAnlytics("NoteInOrder", "OrderItemView");
                }
            });
        }

        /// <summary>
        /// Edits one line through a dialog. It is blocked when the line's order_id appears in any
        /// sub table of the paused sale. The alert names each such sub table as "&lt;table
        /// name&gt;/&lt;subTableNo&gt;", for example "A1/1, A1/2".
        /// </summary>
        private void OnOrderItemEdit(Product product)
        {
            // ตรวจสอบ subTableList ถ้าสินค้า order นี้อยู่ในโต๊ะย่อย ให้แสดง Dialog แจ้งเตือน
            if (this.TmpPauseSale != null && !string.IsNullOrWhiteSpace(this.TmpPauseSale.sub_table_list))
            {
                var subTableList = Utility.Instance.DeserializeObjectList<SubTableData>(this.TmpPauseSale.sub_table_list);
                if (subTableList != null)
                {
                    var subTablesWithProduct = subTableList.Where(st =>
                        st.productList != null && st.productList.Any(p => p.order_id == product.order_id)).ToList();

                    if (subTablesWithProduct.Count > 0)
                    {
                        string subTableNames = string.Join(", ", subTablesWithProduct.Select(st => $"{this.TmpPauseSale.name}/{st.subTableNo}"));
                        Utility.Instance.ShowAlertDialogAsync("ไม่สามารถแก้ไขออเดอร์ได้", 
                            $"เนื่องจากสินค้านี้ถูกเพิ่มในโต๊ะย่อย {subTableNames} แล้ว", "", SHOP_DIALOG_HOST, null);
                        return;
                    }
                }
            }

            SelectedProduct = product;
            // The dialog works on a clone. The live product is changed only by the OK callback,
            // from the returned product.
            Product SelectedProductCopy = ObjectCopier.Clone(product);
            // The price shown in the dialog is computed from the clone. The calculation takes in
            // the selected member, the whole order, the rounding rule and both relation-price
            // dictionaries.
            decimal productPrice = ShopHelper.Instance.GetProductPrice(SelectedProductCopy, SelectedMember, OrderProductList.ToList(), SolveNorettings.OrderPriceRoundingRule, SolveNorettings.OrderPriceRoundingRuleValue, this.RelationPriceParentDict, RelationPriceDict);
            var dialogParameters = new DialogParameters();
            dialogParameters.Add("Title", SelectedProductCopy.name);
            dialogParameters.Add("ShopSetting", ShopSetting);
            dialogParameters.Add("SelectedNoteList", SelectedProductCopy.note_in_order);
            dialogParameters.Add("SelectedProduct", SelectedProductCopy);
            dialogParameters.Add("SelectedMember", SelectedMember);
            dialogParameters.Add("ProductPrice", productPrice);
            dialogParameters.Add("StaffList", StaffList);
            _dialogService.ShowDialogSafe("OrderItemEditView", dialogParameters, (r) =>
            {
                if (r.Result == ButtonResult.OK)
                {
                    if (r.Parameters.ContainsKey("SelectedNoteList"))
                    {
                        var selectedNote = r.Parameters.GetValue<List<string>>("SelectedNoteList");
                        product.note_in_order.Clear();
                        selectedNote.ForEach((item) =>
                        {
                            product.note_in_order.Add(item);
                        });

                        product.note_display = string.Join(", ", selectedNote);
                    }

                    if (r.Parameters.ContainsKey("SelectedProduct"))
                    {
                        var selectedProduct = r.Parameters.GetValue<Product>("SelectedProduct");

                        // Both price and special_price take the edited price, and
                        // status_edited_price mirrors is_update_price_order_lines.
                        product.price = selectedProduct.price;
                        product.special_price = selectedProduct.price;
                        product.is_update_price_order_lines = selectedProduct.is_update_price_order_lines;
                        product.status_edited_price = selectedProduct.is_update_price_order_lines;
                        product.discount_status = selectedProduct.discount_status;
                        product.discount_type = selectedProduct.discount_type;
                        product.cost_discount_price = selectedProduct.cost_discount_price;

                        UpdateTotalPaidToOrderView(product, false);
                        UpdateTotalPaidToPaymentView();
                        UpdateCustomerDisplayData(product);

                        SendTrackAnlytics("OrderItemEdit", "OrderItemView");
                    }
                } 

                // Retry from the edit dialog means discard all changes, handled through
                // OnCancelChangeAll.
                if (r.Result == ButtonResult.Retry)
                {
                    OnCancelChangeAll(product);
                    SendTrackAnlytics("OrderItemEdit", "OrderItemView");
                }
            });            
        }

        /// <summary>
        /// Copies text to the clipboard and queues a confirmation message on a background task.
        /// Clipboard access can throw while another process holds the clipboard, so failures are
        /// logged rather than thrown.
        /// </summary>
        private void OnCopyText(string text)
        {
            try
            {
                System.Windows.Clipboard.SetText(text);

                Task.Factory.StartNew(() =>
                {
                    MyMessageQueue.Enqueue("คัดลอกข้อความแล้ว");
                });

                SendTrackAnlytics("Clipboard", "OrderItemView");
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
            }
        }

        /// <summary>
        /// Opens the merchant fee picker with the current total. On OK a selection with a positive
        /// value sets the fee name, type and value. A null selection or a value of 0 or less clears
        /// the fee instead. The totals are refreshed either way.
        /// </summary>
        private void OnOpenMerchantFee()
        {
            try
            {
                var dialogParameters = new DialogParameters();
                dialogParameters.Add("TotalPaid", TotalPaid);
                dialogParameters.Add("MerchantFeeList", MerchantFeeList);
                _dialogService.ShowDialogSafe("MerchantFeeView", dialogParameters, (r) =>
                {
                    if (r.Result == ButtonResult.OK)
                    {
                        _selectedMerchantFeeData = r.Parameters.GetValue<MerchantFeeData>("SelectedItem");
                        decimal result = r.Parameters.GetValue<decimal>("CalculatedFee");

                        if (_selectedMerchantFeeData != null && _selectedMerchantFeeData.value > 0)
                        {
                            SelectedMerchantFeeName = _selectedMerchantFeeData.name;
                            SelectedMerchantFeeType = _selectedMerchantFeeData.type;
                            SelectedMerchantFeeValue = _selectedMerchantFeeData.value;
                        }
                        else
                        {
                            ClearMerchantFee();
                        }

                        UpdateTotalPaidToPaymentView();
                        UpdateTotalPaidCustomerDisplay();
                    }
                });
            }
            catch(Exception ex)
            {
                _logError.Error(ex, ex.Message);
            }            
        }

        /// <summary>
        /// Use BeginInvoke for preventing close the other dialog.
        /// </summary>
        private void ReopenNumpadForSale()
        {
            // Background priority queues the reopen behind any higher-priority dispatcher work
            // that is already pending.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                OnOpenNumpadForSale();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Reopen the correct quick-sale numpad tab after adding a member.
        /// </summary>
        private void ReopenNumpadForQuickSale(int tabIndex)
        {
            // The tab index is set only for the duration of the call. The finally block puts it
            // back to 0 even if the call throws, so 0 is the resting value.
            quickNumpadTabToRestore = tabIndex;
            try
            {
                OnCheckBeforeAddProductToOrderLine(SelectedProduct, true);
            }
            finally
            {
                quickNumpadTabToRestore = 0;
            }
        }

        /// <summary>
        /// Reopen the correct numpad after adding a member, based on which tab opened it.
        /// </summary>
        private void ReopenNumpadAfterAddMember(ReloadNumpadAddMemberType reloadType, int quickNumpadTab)
        {
            // Reload types not listed here do nothing.
            switch (reloadType)
            {
                case ReloadNumpadAddMemberType.NUMPAD_FOR_NORMAL_SALE:
                    ReopenNumpadForSale();
                    break;
                case ReloadNumpadAddMemberType.NUMPAD_FOR_QUICK_SALE:
                    ReopenNumpadForQuickSale(quickNumpadTab);
                    break;
                case ReloadNumpadAddMemberType.NUMPAD_FOR_CREDIT_SALE:
                    OnOpenNumpadForCreditSale();
                    break;
            }
        }
        #endregion
    }
}
