/*
 * Turns paused-sale products into kitchen display order tables, stores them in SQLite and
 * publishes them through the Prism event aggregator. It also applies settings changes, including a
 * rule that marks plain zero-priced products as quick sale. It renders a QR code image on a worker
 * thread and passes it to a callback, and it handles the lock screen dialog result. Static fields
 * declared here are shared by all instances, with a lock object for the failed printer list.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using solbeto.DatabaseServices;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Views;
using Prism.Events;

namespace solbeto.ViewModels
{
    public partial class ShopTabsViewModel
    {
        /// <summary>
        /// Appends or inserts one order table into the kitchen display whose ShowId matches showId.
        /// If no display matches, nothing is stored or published.
        /// </summary>
        private async void PublishKitchenDisplayOrderTables(string orderTableId, PauseSale pauseSale, List<Product> orders, string showId, bool isSentEvent = true, bool isAppendParentQueue = false, int parentTableNo = -1, string queue = "")
        {
            var staffName = "";
            // The staff detail may hold the literal text "null". In that case nothing is
            // deserialized and the staff name stays empty.
            if (!string.IsNullOrWhiteSpace(pauseSale.actual_staff_detail) && !pauseSale.actual_staff_detail.Equals("null"))
            {
                var actualStaff = Utility.Instance.DeserializeObject<Staff>(pauseSale.actual_staff_detail);
                staffName = ShopHelper.Instance.GetFullNameStaff(actualStaff);
            }

            var itemLines = new List<OrderLines>();
            // Each product becomes one order line with an empty alert list. The converted image
            // path is stored in place of the raw image value.
            orders.ToList().ForEach(order =>
            {
                var imageProduct = new Converter.ProductImagePathConverter().ConvertForSOLVENORhow(order.image);
                var itemLine = new OrderLines
                {
                    id = order.order_id,
                    title = order.name,
                    price = order.price,
                    unit = order.stock,
                    uom = order.unit.name,
                    note = order.note_display,
                    topping = order.topping_display,
                    toppingCode = order.topping_code,
                    sku = Utility.Instance.GetSKUName(order.sku_list),
                    image = imageProduct,
                    alert = new List<string> { }
                };
                itemLines.Add(itemLine);
            });
            var orderTable = new KitchenDisplayOrderTable
            {
                id = orderTableId,
                kitchenId = showId,
                table_id = pauseSale._id,
                table_no = pauseSale.table_no,
                table_name = TemplatePauseSale.table.value + " " + pauseSale.name,
                customer_amount = pauseSale.customer_amount,
                staff = staffName,
                alert = new List<string> { },
                note = pauseSale.note,
                timestamp = pauseSale.timestamp,
                order_lines = itemLines,
                queue = queue
            };

            // Every line is stamped with its table's id and kitchen id so a line can be matched to
            // its table and kitchen.
            orderTable.order_lines.ForEach(item =>
            {
                item.orderTableId = orderTable.id;
                item.kitchenId = orderTable.kitchenId;
            });

            var indexFound = KitchenDisplayList.FindIndex(kitchenDisplay => kitchenDisplay.ShowId.Equals(showId));
            if (indexFound > -1)
            {
                var newOrderTables = KitchenDisplayList[indexFound].KitchenDisplayOrderTables;

                if (isAppendParentQueue && parentTableNo > -1)
                {
                    // Keeps a child queue directly after its parent. If tables with table_no 5 sit
                    // at indexes 1 and 3, the new table is inserted at index 4. If no table has
                    // that number, the method returns without storing or publishing.
                    var lastOrderTable = newOrderTables.FindLastIndex(item => item.table_no == parentTableNo);
                    if (lastOrderTable < 0) return;
                    newOrderTables.Insert(lastOrderTable + 1, orderTable);
                }
                else
                {
                    newOrderTables.Add(orderTable);
                }

                // When isSentEvent is false, the table only goes into the list; nothing is
                // persisted or published.
                if (isSentEvent)
                {
                    var trans = SQLiteHelper.Instance.GetDBTransaction();
                    try
                    {
                        // Rewrites all stored rows for this kitchen: the delete and the re-add
                        // share one transaction. On failure the transaction is rolled back and the
                        // error logged, but the publish below still runs.
                        await SQLiteHelper.Instance.DeleteKitchenDisplayOrderTableByKitchenId(
                            KitchenDisplayList[indexFound].ShowId, trans);

                        await SQLiteHelper.Instance.AddKitchenDisplayOrderTableList(
                            newOrderTables, trans);

                        trans.Commit();
                    }
                    catch (Exception ex)
                    {
                        trans.TryRollback(_logError);
                        _logError.Error(ex, ex.Message);
                    }

                    // Only the affected kitchen display is published, wrapped in a one-item list.
                    List<KitchenDisplayData> currentKitchenDisplay = new List<KitchenDisplayData> { KitchenDisplayList[indexFound] };

                    _ea.GetEvent<MQTTKitchenDisplayOrderTableAllSentEvent>().Publish(currentKitchenDisplay);
                }
            }
        }
        /// <summary>
        /// Reloads settings and compares the previous quick-sale-at-zero flag with the new value.
        /// The initial call only records the flag.
        /// </summary>
        public void OnChangedSettings(bool initial = false)
        {
            SolveNorettings = Utility.Instance.SolveNorettings;
            BusinessType = SolveNorettings.BusinessType;
            isShowQRCodePromtPay = SolveNorettings.isShowQRCodePromtPay;
            var _isEnableQuickSaleToProductPricingZero = SolveNorettings.ExtraSettingsObj.enableQuickSaleToProductPricingZero;

            // On an off-to-on change, each product with no attributes, toppings, serial numbers,
            // quick sale or service charge and a price of 0 is switched to quick sale.
            if (!isEnableQuickSaleToProductPricingZero && _isEnableQuickSaleToProductPricingZero && !initial)
            {
                BaseProductList.ForEach(product =>
                {
                    var isConfigProduct = (!product.attribute_status && !product.enable_topping
                       && !product.status_serial_number && !product.quick_sale_status
                       && !product.enable_service_charge);

                    if (isConfigProduct && product.price == 0)
                    {
                        product.quick_sale_status = true;
                    }
                });
            }

            // On an on-to-off change, the flag is stored first and the data is refreshed. The
            // method then returns without adjusting any products.
            if (isEnableQuickSaleToProductPricingZero && !_isEnableQuickSaleToProductPricingZero && !initial)
            {
                isEnableQuickSaleToProductPricingZero = _isEnableQuickSaleToProductPricingZero;
                OnRefreshData(); return;
            }

            isEnableQuickSaleToProductPricingZero = _isEnableQuickSaleToProductPricingZero;
        }

        /// <summary>
        /// Encodes code as a 300x300 QR image with no margin and saves it as JPEG to a memory
        /// stream on a worker thread. The BitmapImage is built on the UI dispatcher, and the
        /// callback runs on the worker thread with the image, or with null on failure.
        /// </summary>
        private async System.Threading.Tasks.Task CreateQRCodePromtPay(string code, Action<BitmapImage> callback)
        {
            try
            {
                await System.Threading.Tasks.Task.Run(() =>
                {
                    BitmapImage qrImage = null;

                    using (var ms = new System.IO.MemoryStream())
                    {
                        using (var bitmap = new ZXing.BarcodeWriter
                        {
                            Format = ZXing.BarcodeFormat.QR_CODE,
                            Options = new ZXing.Common.EncodingOptions
                            {
                                Height = 300,
                                Width = 300,
                                Margin = 0,
                                PureBarcode = true
                            }
                        }.Write(code))
                        {
                            bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                            // Rewinds the stream so the decoder reads the JPEG from its start.
                            ms.Position = 0;
                        }
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            try
                            {
                                BitmapImage tmp = new BitmapImage();
                                tmp.BeginInit();
                                tmp.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                                // OnLoad reads the whole stream during EndInit, so the image stays
                                // usable after the memory stream is disposed. Freeze lets it be
                                // used from other threads.
                                tmp.CacheOption = BitmapCacheOption.OnLoad;
                                tmp.UriSource = null;
                                tmp.StreamSource = ms;
                                tmp.EndInit();
                                tmp.Freeze();
                                qrImage = tmp;
                            }
                            catch
                            {
                                // A decode failure hands null to the callback rather than
                                // throwing.
                                qrImage = null;
                            }
                        });
                    }

                    callback?.Invoke(qrImage);
                });
            }
            catch
            {
                // An encoding or save failure also hands null to the callback.
                callback?.Invoke(null);
            }

        }

        /// <summary>
        /// Serializes access to the failed printer list across all view-model instances.
        /// </summary>
        private static readonly object _failedPrintersLock = new object();
        private static volatile bool _isRetryDialogShowing = false;
        private static volatile int _pendingDialogHandlers = 0;
        /// <summary>
        /// Each entry holds the printer, the action to retry, an action type, its job logger and
        /// receipt text.
        /// </summary>
        private static readonly List<(Printer printer, Func<Task> retryAction, string actionType, PrintJobLogger logger, string receiptInfo)> _failedPrinters = new List<(Printer, Func<Task>, string, PrintJobLogger, string)>();
        private static PrinterTechnicalConfiguration _technicalPrinterConfiguration = null;
        private static readonly Microsoft.VisualBasic.Devices.ComputerInfo _computerInfo = new Microsoft.VisualBasic.Devices.ComputerInfo();
        /// <summary>
        /// Applies the lock screen result. The performed-action flag is reset first, whatever the
        /// dialog returned.
        /// </summary>
        private void OnLockScreenClosed(Prism.Services.Dialogs.IDialogResult result)
        {
            // check performed action before next result action
            _isActionPerformed = false;

            if (result.Result == Prism.Services.Dialogs.ButtonResult.OK)
            {
                // The unlocked staff replaces the selected actual staff only when the dialog
                // returned a non-null value. FromPage then records that the user came from the
                // lock screen.
                if (result.Parameters.ContainsKey("UnlockedStaff"))
                {
                    var staff = result.Parameters.GetValue<Staff>("UnlockedStaff");
                    if (staff != null)
                    {
                        SelectedActualStaff = staff;
                        FromPage = nameof(LockScreenView);
                    }
                }

                // Orders are cleared only after an OK result, and only when the auto-clear setting
                // is on.
                if (SolveNorettings.ExtraSettingsObj.autoClearOrderWhenLockScreen)
                {
                    OnClearOrderAll("normal");
                }
            }
        }
    }
}
