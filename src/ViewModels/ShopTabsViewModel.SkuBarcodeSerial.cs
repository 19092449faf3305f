/*
 * Adds products to the open order from scanned codes, from the serial-number dialog and from the
 * quick-sale numpad, and publishes order, payment, change and member activities as Prism events on
 * _ea. A scan enters at OnAddProductSerialToOrderByCode, which first rejects a serial already held
 * in a paused sale, then looks for the serial in BaseProductList, and otherwise falls back to
 * OnAddProductSkuToOrderByCustomSkuBarCode. That method matches SKU barcodes locally, then
 * searches the repository by codeOriginal, and finally offers a global lookup plus a
 * create-product dialog. The flows share BaseProductList, OrderProductList, the
 * isScanBarcodeContinue gate and isOpenPLUNumpad, which picks a toast over a modal alert. Every
 * publish method does nothing unless Utility.Instance.isEnableSOLVENORhow is set.
 */
using OpenCvSharp;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;
using solbeto.Properties;
using solbeto.Services;
using Prism.Events;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using Sentry;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Threading;
using Utility = solbeto.Helper.Utility;

namespace solbeto.ViewModels
{
    public partial class ShopTabsViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        /// <summary>
        /// Mirrors an order quantity onto the lightweight grid tiles, and only when one of the two
        /// "clean" grid templates is active; in any other template ProductLiteList is left
        /// untouched.
        /// </summary>
        private void UpdateUIProductLite(Product product, double orderStock)
        {
            if (ShopDisplayTemplate.Equals("GridViewCleanTemplate") || ShopDisplayTemplate.Equals("GridViewCleanNoImageTemplate"))
            {
                // The match is by _id, and -1 means the product has no tile, so nothing is
                // written.
                int indexFoundedProduct = ProductLiteList.ToList().FindIndex(p => p._id.Equals(product._id));
                if (indexFoundedProduct > -1)
                {
                    // The format keeps group separators and up to three optional decimals, so
                    // 1234.5 becomes "1,234.5" and 2 becomes "2"; the separator characters follow
                    // the current culture.
                    ProductLiteList[indexFoundedProduct].selected_stock = orderStock.ToString("#,##0.###");
                    // The selected indicator is switched off when the quantity is zero or
                    // negative, so the same call both sets and clears it.
                    ProductLiteList[indexFoundedProduct].show_view_selected = orderStock > 0;
                }

            }
        }

        /// <summary>
        /// Builds a snapshot of the whole current order, one line per entry in OrderProductList,
        /// and publishes it as an "order" activity.
        /// </summary>
        private void PublishSOLVENORhowOrderActivity()
        {
            if (!Utility.Instance.isEnableSOLVENORhow)
            {
                return;
            }

            List<SolveNorhowActivityOrderLines> itemLines = new List<SolveNorhowActivityOrderLines>();
            OrderProductList.ToList().ForEach(order =>
            {
                // A new converter is made for each line so that the image path is translated into
                // the form this activity expects.
                var converter = new Converter.ProductImagePathConverter();
                var imagePath = converter.ConvertForSOLVENORhow(order.image);
                SolveNorhowActivityOrderLines itemLine = new SolveNorhowActivityOrderLines()
                {
                    title = order.name,
                    price = order.price_include_discount,
                    unit = order.stock,
                    uom = order.unit.name,
                    note = order.note_display,
                    sku = Utility.Instance.GetSKUName(order.sku_list),
                    topping = order.topping_display,
                    toppingCode = order.topping_code,
                    image = imagePath
                };
                itemLines.Add(itemLine);
            });

            // sub_total adds DiscountAll back onto the pre-service-charge amount when a service
            // charge applies, and onto Total otherwise. With Total 90 and DiscountAll 10 it is
            // 100. vat and vat_percent are only filled when vat_layout is 2 and are 0 for any
            // other layout.
            SolveNorhowActivityOrder eventData = new SolveNorhowActivityOrder()
            {
                version = 1,
                interactive = true,
                activity = "order",
                total = TotalPaid.ToDouble(),
                sub_total = ServiceChargeValue > 0 ? BeforeServiceCharge.Addition(DiscountAll).ToDouble() : Total.Addition(DiscountAll).ToDouble(),
                vat = ShopSetting.vat_layout == 2 ? VatValue.ToDouble() : 0,
                vat_percent = ShopSetting.vat_layout == 2 ? VatPercentDisplay : 0,
                rounding_amount = RoundingAmount,
                discount = DiscountAll.ToDouble(),
                currency = "THB",
                order_lines = itemLines
            };
            // Subscribers to SOLVENORhowOrderSentEvent receive the object built above; no reply
            // comes back to this method.
            _ea.GetEvent<SOLVENORhowOrderSentEvent>().Publish(eventData);
        }

        /// <summary>
        /// Publishes the change amount due to the customer; shopName falls back to an empty string
        /// when ShopSetting has not been loaded.
        /// </summary>
        private void PublishSOLVENORhowChangeActivity(double change)
        {
            if (!Utility.Instance.isEnableSOLVENORhow)
            {
                return;
            }

            SolveNorhowActivityChange eventData = new SolveNorhowActivityChange()
            {
                version = 1,
                interactive = true,
                activity = "change",
                change = change,
                currency = "THB",
                shopName = ShopSetting != null ? ShopSetting.name : "",
                posOS = "windows"
            };
            _ea.GetEvent<SOLVENORhowChangeSentEvent>().Publish(eventData);
        }

        /// <summary>
        /// Carries only the version/interactive/activity header and tells subscribers to close
        /// whatever activity they are showing.
        /// </summary>
        private void PublishSOLVENORhowCloseDialogActivity()
        {
            if (!Utility.Instance.isEnableSOLVENORhow)
            {
                return;
            }

            SolveNorhowActivityCloseDialog eventData = new SolveNorhowActivityCloseDialog()
            {
                version = 1,
                interactive = true,
                activity = "closeDialog"
            };
            _ea.GetEvent<SOLVENORhowCloseDialogSentEvent>().Publish(eventData);
        }

        /// <summary>
        /// Used when the raw QR payload is known; it is sent as a string and no image URL is set.
        /// </summary>
        private void PublishSOLVENORhowQrCodePaymentActivity(string qrcodeValue, double price)
        {
            if (!Utility.Instance.isEnableSOLVENORhow)
            {
                return;
            }

            SolveNorhowActivityQrCodePayment eventData = new SolveNorhowActivityQrCodePayment()
            {
                version = 1,
                interactive = true,
                activity = "qrCodePayment",
                title = "สแกนเพื่อชำระเงิน",
                price = price,
                qrcode_value_string = qrcodeValue
            };
            _ea.GetEvent<SOLVENORhowQrCodePaymentSentEvent>().Publish(eventData);
        }

        /// <summary>
        /// Reuses the QR payment event type but sends the payment method's image URL. The string
        /// field then holds the method's display name: th_name when the language tag is exactly
        /// "th-TH", otherwise name.
        /// </summary>
        private void PublishSOLVENORhowOnlinePaymentActivity(OnlinePayment onlinePayment, double price)
        {
            if (!Utility.Instance.isEnableSOLVENORhow)
            {
                return;
            }

            SolveNorhowActivityQrCodePayment eventData = new SolveNorhowActivityQrCodePayment()
            {
                version = 1,
                interactive = true,
                activity = "qrCodePayment",
                title = "สแกนเพื่อชำระเงิน",
                price = price,
                qrcode_value_image_url = new Converter.OnlinePaymentImagePathConverter().Convert(onlinePayment.image),
                qrcode_value_string = Properties.Settings.Default.LanguageTag.Equals("th-TH") ? onlinePayment.th_name : onlinePayment.name
            };
            _ea.GetEvent<SOLVENORhowQrCodePaymentSentEvent>().Publish(eventData);
        }

        /// <summary>
        /// Same shape as the online-payment variant, with the image taken from the bank account and
        /// the name taken from its bank_id in Thai or English.
        /// </summary>
        private void PublishSOLVENORhowBankAccountActivity(BankAccount bankAccount, double price)
        {
            if (!Utility.Instance.isEnableSOLVENORhow)
            {
                return;
            }

            SolveNorhowActivityQrCodePayment eventData = new SolveNorhowActivityQrCodePayment()
            {
                version = 1,
                interactive = true,
                activity = "qrCodePayment",
                title = "สแกนเพื่อชำระเงิน",
                price = price,
                qrcode_value_image_url = new Converter.BankAccountImagePathConverter().Convert(bankAccount.image),
                qrcode_value_string = Properties.Settings.Default.LanguageTag.Equals("th-TH") ? bankAccount.bank_id.name_th : bankAccount.bank_id.name_en
            };
            _ea.GetEvent<SOLVENORhowQrCodePaymentSentEvent>().Publish(eventData);
        }

        /// <summary>
        /// Signals that the member-entry step has started; the event carries only the header
        /// fields.
        /// </summary>
        private void PublishSOLVENORhowMemberEnterActivity()
        {
            if (!Utility.Instance.isEnableSOLVENORhow)
            {
                return;
            }

            SolveNorhowActivityMemberEnter eventData = new SolveNorhowActivityMemberEnter()
            {
                version = 1,
                interactive = true,
                activity = "memberEnter"
            };
            _ea.GetEvent<SOLVENORhowMemberEnterSentEvent>().Publish(eventData);
        }

        /// <summary>
        /// Resolves a scanned code that is not a serial number. code is used for local matching and
        /// user messages, while codeOriginal is what goes to the repository search and to the
        /// create-product dialog.
        /// </summary>
        private async Task OnAddProductSkuToOrderByCustomSkuBarCode(string code, string codeOriginal)
        {
            (Product product, ProductSKUList productSKUShop) = ShopHelper.Instance.FindProductSKUBarcode(BaseProductList.ToList(), ProductSKUShops, code);
            // The local SKU barcode match succeeded; the server search, global lookup and
            // not-found paths in the else branch are all skipped.
            if (product != null)
            {
                // isScanBarcodeContinue is false while a not-found alert is on screen (it is set
                // false and then true around that alert below), so scans arriving in that window
                // are ignored.
                if (!isScanBarcodeContinue)
                {
                    return;
                }

                if (product.not_ready_for_sale)
                {
                    notifier.ShowWarning("NotReadyForSale".Translate());
                    return;
                }

                PlaySoundSuccess();

                // SelectedProduct is set even when the product has no variations. Only products
                // with attribute_status reach AddProductSKUToOrder from here.
                SelectedProduct = product;
                if (product.attribute_status)
                {
                    // The clone keeps the base product unchanged while its price, stock and
                    // sku_list are rewritten for this order line. The fresh order_id makes the
                    // line distinct from other lines of the same product.
                    Product productClonedForVariation = ObjectCopier.Clone(product);
                    productClonedForVariation.order_id = Guid.NewGuid().ToString();
                    HandleAddSequenceGroup(productClonedForVariation);
                    // If the product has no entry in ProductSKUDict, the scan plays the success
                    // sound but adds nothing.
                    if (ProductSKUDict.ContainsKey(productClonedForVariation._id))
                    {
                        List<ProductSKUList> data = ProductSKUDict[productClonedForVariation._id];
                        // The variant is found by comparing SKU strings without regard to case
                        // against the SKU entry matched by the scan.
                        int index = data.FindIndex(item =>
                        {
                            return item.sku.ToLower().Equals(productSKUShop.sku.ToLower());
                        });

                        if (index > -1)
                        {
                            // The SKU entry is cloned so that rewriting its stock below does not
                            // change the cached entry in ProductSKUDict.
                            ProductSKUList sku = ObjectCopier.Clone(data[index]);
                            // An existing line for the same variant is identified by the _id of
                            // its first sku_list entry. This works because each variant line holds
                            // exactly one SKU, as set up further down.
                            int orderItemIndex = OrderProductList.ToList().FindIndex(order =>
                            {
                                if (order.attribute_status)
                                {
                                    if (order.sku_list?.Count > 0)
                                    {
                                        return order.sku_list[0]._id.ValueOrDefault().Equals(sku._id.ValueOrDefault());
                                    }
                                }
                                return false;
                            });

                            // For an existing line, the limit is the stock_balance recorded when
                            // that line was created. With a balance of 3 and a line quantity of 3,
                            // 3 + 1 > 3 blocks the scan.
                            if (orderItemIndex > -1)
                            {
                                Product p = OrderProductList[orderItemIndex];
                                double product_stock_balance = p.sku_list[0].stock_balance;

                                if (p.stock + 1 > product_stock_balance)
                                {
                                    // When show_out_of_stock is on, the stock checks are skipped
                                    // and the line is added even past the available stock.
                                    if (ShopSetting.show_out_of_stock == false)
                                    {
                                        if (isOpenPLUNumpad)
                                        {
                                            ToastMessage("ProductOutOfStock".Translate(), true, "warning");
                                        }
                                        else
                                        {
                                            Utility.Instance.ShowAlertDialogAsync("ProductOutOfStock".Translate(), string.Empty, string.Empty, "RootDialogHost");
                                        }
                                        return;
                                    }
                                }
                            }
                            else
                            {
                                // With no existing line, a variant whose stock is zero or negative
                                // is blocked under the same show_out_of_stock rule.
                                if (sku.stock <= 0)
                                {
                                    if (ShopSetting.show_out_of_stock == false)
                                    {
                                        if (isOpenPLUNumpad)
                                        {
                                            ToastMessage("ProductOutOfStock".Translate(), true, "warning");
                                        }
                                        else
                                        {
                                            Utility.Instance.ShowAlertDialogAsync("ProductOutOfStock".Translate(), string.Empty, string.Empty, "RootDialogHost");
                                        }
                                        return;
                                    }
                                }
                            }

                            // The available stock moves into stock_balance and stock becomes the
                            // ordered quantity 1. The existing-line check above compares against
                            // stock_balance on later scans.
                            sku.stock_balance = sku.stock;
                            sku.stock = 1;

                            productClonedForVariation.stock = 1;
                            // Price and discount fields come from the variant; special_price is
                            // also set to the variant's price, so no product-level special price
                            // carries over.
                            productClonedForVariation.price = sku.price;
                            productClonedForVariation.special_price = sku.price;
                            productClonedForVariation.cost_discount_price = sku.cost_discount_price;
                            productClonedForVariation.discount_status = sku.discount_status;
                            productClonedForVariation.discount_type = sku.discount_type;
                            // A variant cost of -1 or lower leaves the product's own cost in
                            // place.
                            if (sku.cost > -1)
                            {
                                productClonedForVariation.cost = sku.cost;
                            }
                            // sku_list is reduced to the single scanned variant, which is the
                            // shape the first-entry comparison above relies on.
                            productClonedForVariation.sku_list.Clear();
                            productClonedForVariation.sku_list.Add(sku);

                            AddProductSKUToOrder(productClonedForVariation);
                        }
                    }
                }
            }
            else
            {
                // An empty code cannot be looked up, so it is reported as an invalid barcode
                // format.
                if (string.IsNullOrEmpty(code))
                {
                    PlaySoundNotFound();
                    if (isOpenPLUNumpad)
                    {
                        ToastMessage("DialogConfirmScanBarcodeFormatInvalid".Translate(), true, "warning");
                    }
                    else
                    {
                        await Utility.Instance.ShowAlertDialogAsync("DialogConfirmScanBarcodeFormatInvalid".Translate(), string.Empty, string.Empty, SHOP_DIALOG_HOST);
                    }
                }
                else
                {
                    // Get All Product
                    string _code = Regex.Replace(code, @"[^0-9a-zA-Z]+", "");
                    // _code keeps only ASCII letters and digits. If nothing remains (for example
                    // the input was all symbols or non-Latin characters), the user is asked to
                    // switch the keyboard language rather than told the product is missing.
                    if (string.IsNullOrEmpty(_code))
                    {
                        PlaySoundNotFound();
                        await Utility.Instance.ShowAlertDialogAsync("DialogConfirmScanBarcodeChangeLanguageKeyboard".Translate(), string.Empty, string.Empty, SHOP_DIALOG_HOST);
                    }
                    else
                    {
                        InfoResponseList<Product> productResponse = null;
                        try
                        {
                            ShowLoading();
                            // Searches the server by codeOriginal. A thrown exception is logged
                            // and treated the same as an empty result, and HideLoading runs on
                            // both paths.
                            productResponse = await _repository.LoadProductsWithPaginationAsync(true, true, codeOriginal, true, "", ShopSetting.show_out_of_stock);
                            HideLoading();
                        }
                        catch (Exception ex)
                        {
                            HideLoading();
                            _logError.Error(ex, ex.Message);
                        }

                        // When the server returns products and one of them matches code as a
                        // product code or serial number, the local list is reloaded and the flow
                        // ends. If products return but none match, control falls through to
                        // not-found, because the global lookup below is only an else branch.
                        if (productResponse != null && productResponse.data != null && productResponse.data.Count > 0)
                        {
                            int indexFoundedProduct = ShopHelper.Instance.FindIndexBaseProducts(productResponse.data, code);
                            (Product productFoundedSerial, _) = ShopHelper.Instance.FindProductSerialNumber(productResponse.data, code);
                            if (indexFoundedProduct > -1 || productFoundedSerial != null)
                            {
                                await HandleLoadNewProducts(code);
                                return;
                            }
                        }
                        else if (ShopSetting.enable_scan_barcode_product)
                        {
                            // Global look up
                            GlobalLookupProduct globalProduct = null;
                            // The global lookup runs only when the server search found nothing and
                            // barcode product creation is enabled; a failure just leaves
                            // globalProduct null.
                            try
                            {
                                ShowLoading();
                                globalProduct = await _repository.LoadGlobalLookupProduct(codeOriginal);
                                HideLoading();
                            }
                            catch (Exception ex)
                            {
                                HideLoading();
                                _logError.Error(ex, ex.Message);
                            }

                            // The create dialog always opens with the barcode prefilled. Lookup
                            // data is added only when the result has a non-blank code, so a failed
                            // lookup still allows manual creation.
                            var parameters = new DialogParameters { { "barcode", codeOriginal } };

                            if (!string.IsNullOrWhiteSpace(globalProduct?.code))
                            {
                                parameters.Add("globalProduct", globalProduct);
                            }

                            _dialogService.ShowDialogSafe("CreateProductFormView", parameters, r =>
                            {
                                if (r.Result == ButtonResult.OK)
                                {
                                    if (r.Parameters.ContainsKey("Product"))
                                    {
                                        Product createdProduct = r.Parameters.GetValue<Product>("Product");
                                        bool isAddToCart = r.Parameters.GetValue<bool>("isAddToCart");
                                        // The new product is added locally and the code index is
                                        // invalidated, so a repeat scan of the same barcode finds
                                        // it without another server call.
                                        BaseProductList.Add(createdProduct);
                                        InvalidateBaseProductCodeIndex();
                                        if (isAddToCart)
                                        {
                                            OnCheckBeforeAddProductToOrderLine(createdProduct, true);
                                        }
                                    }
                                }
                            });
                            // Returning here skips the not-found sound and alert, because the
                            // create dialog already handled the scan.
                            return;
                        }

                        PlaySoundNotFound();
                        // Scanning is paused while the awaited alert is open and resumed
                        // afterwards. In the toast branch nothing is awaited, so scanning resumes
                        // at once.
                        isScanBarcodeContinue = false;
                        if (isOpenPLUNumpad)
                        {
                            ToastMessage("DialogConfirmScanBarcodeProductNotFound".Translate(), true, "warning");
                        }
                        else
                        {
                            await Utility.Instance.ShowAlertDialogAsync("DialogConfirmScanBarcodeProductNotFound".Translate(), string.Format("DialogConfirmScanBarcodeNotFoundContent".Translate(), code), string.Empty, SHOP_DIALOG_HOST);
                        }
                        isScanBarcodeContinue = true;
                    }
                }
            }
        }

        /// <summary>
        /// Entry point for a scanned code. Serial numbers are tried first and the SKU barcode path
        /// is the fallback.
        /// </summary>
        private async Task OnAddProductSerialToOrderByCode(string code, string codeOriginal)
        {
            // Find Serial In Order
            List<Product> allProductOrderHolding = PauseSales
                .Where(pauseSale =>
                {
                    // The raw JSON text is checked for a true status_serial_number before
                    // deserializing, so held sales without serial items are never parsed.
                    return !string.IsNullOrWhiteSpace(pauseSale.product_list) && pauseSale.product_list.Contains("\"status_serial_number\":true");
                })
                .SelectMany(pauseSale => { return Utility.Instance.DeserializeObjectList<Product>(pauseSale.product_list); })
                .Where(holdingProduct => holdingProduct.status_serial_number && holdingProduct.serial_numbers?.Count > 0).ToList();
            var findSerialIndexInOrder = allProductOrderHolding.Any(holdingProduct =>
            {
                // Only the first serial of each held product is compared, and the comparison is
                // exact and case-sensitive.
                return holdingProduct.serial_numbers[0].serial_number.Equals(code);
            });

            // A serial already parked in a held sale cannot be sold again in the current order.
            if (findSerialIndexInOrder)
            {
                PlaySoundNotFound();
                if (isOpenPLUNumpad)
                {
                    ToastMessage("SerialNumberExists".Translate(), true, "warning");
                }
                else
                {
                    await Utility.Instance.ShowAlertDialogAsync("SerialNumberExists".Translate(), string.Empty, string.Empty, SHOP_DIALOG_HOST);
                }
                return;
            }

            (Product product, SerialNumber serailNumberFound) = ShopHelper.Instance.FindProductSerialNumber(BaseProductList.ToList(), code);
            // A matching serial was found in BaseProductList; the same not-ready and scan-gate
            // rules as the SKU path apply.
            if (product != null)
            {
                if (!isScanBarcodeContinue)
                {
                    return;
                }

                if (product.not_ready_for_sale)
                {
                    notifier.ShowWarning("NotReadyForSale".Translate());
                    return;
                }

                PlaySoundSuccess();

                // The clone carries only the scanned serial, so AddProductSerialToOrder creates
                // exactly one line for it.
                Product productClonedForSerial = ObjectCopier.Clone(product);
                productClonedForSerial.serial_numbers.Clear();
                productClonedForSerial.serial_numbers.Add(serailNumberFound);

                HandleAddSequenceGroup(productClonedForSerial);

                AddProductSerialToOrder(productClonedForSerial);
            }
            else
            {
                // No serial matched, so the code is retried as a SKU barcode, which may go on to
                // the server search.
                await OnAddProductSkuToOrderByCustomSkuBarCode(code, codeOriginal);
            }
        }

        /// <summary>
        /// Lets the user pick serials in a dialog that works on a clone. Cancelling, or confirming
        /// with no serials, clears the selection only when nothing of this product is already in
        /// the order.
        /// </summary>
        private void OnAddProductSerialToOrder(Product product)
        {
            if (product.not_ready_for_sale)
            {
                notifier.ShowWarning("NotReadyForSale".Translate());
                return;
            }

            var parameters = new DialogParameters();
            var titleDialogSerial = $"#{product.code}: {product.name}";
            parameters.Add("Title", titleDialogSerial);
            parameters.Add("Product", ObjectCopier.Clone(product));
            _dialogService.ShowDialogSafe("SerialView", parameters, r =>
            {
                if (r.Result == ButtonResult.OK)
                {
                    Product productRes = r.Parameters.GetValue<Product>("Product");
                    // A null result makes the comparison false, so it is handled like an empty
                    // selection.
                    if (productRes?.serial_numbers.Count > 0)
                    {
                        AddProductSerialToOrder(productRes);
                    }
                    else if (product.selected_stock == 0)
                    {
                        SelectedProduct = null;
                        OrderLatest = null;
                    }
                }
                else if (product.selected_stock == 0)
                {
                    SelectedProduct = null;
                    OrderLatest = null;
                }
            });
        }

        /// <summary>
        /// Moves each given serial out of the base product into its own one-unit order line. It
        /// requires the product to exist in BaseProductList and to have no matching order line
        /// according to FindIndexOrder.
        /// </summary>
        private void AddProductSerialToOrder(Product product)
        {
            if (product.not_ready_for_sale)
            {
                notifier.ShowWarning("NotReadyForSale".Translate());
                return;
            }

            int indexFoundedProduct = BaseProductList.FindIndex(p => p._id.Equals(product._id));
            if (indexFoundedProduct < 0)
            {
                return;
            }

            // A product that already has a matching order line is rejected as a whole rather than
            // merged.
            int indexFoundOrder = Utility.Instance.FindIndexOrder(product, OrderProductList);
            if (indexFoundOrder > -1)
            {
                notifier.ShowWarning("AlreadyExists".Translate());
                return;
            }

            Product productClonedForSerial = new Product();
            double objTotalSelectedStock = 0;
            foreach (SerialNumber item in product.serial_numbers)
            {
                // The serial match ignores spaces and case, so "AB 12" matches "ab12". Serials not
                // present in the base list are skipped silently.
                int SerialIndex = BaseProductList[indexFoundedProduct].serial_numbers.ToList()
                    .FindIndex(s => s.serial_number.Replace(" ", "").ToLower().Equals(item.serial_number.Replace(" ", "").ToLower()));

                if (SerialIndex >= 0)
                {
                    BaseProductList[indexFoundedProduct].serial_numbers.RemoveAt(SerialIndex);
                    // Each matched serial takes one unit off the base stock and adds one to
                    // selected_stock. A base stock of 5 with two matched serials ends at stock 3
                    // and selected_stock 2.
                    BaseProductList[indexFoundedProduct].stock = BaseProductList[indexFoundedProduct].stock.Subtract(1).ToDouble();
                    objTotalSelectedStock = BaseProductList[indexFoundedProduct].selected_stock = BaseProductList[indexFoundedProduct].selected_stock.Addition(1).ToDouble();

                    productClonedForSerial = ObjectCopier.Clone(product);
                    // Each serial gets its own order_id and quantity 1, so every serial is a
                    // separate order line.
                    productClonedForSerial.order_id = Guid.NewGuid().ToString();
                    productClonedForSerial.serial_numbers.Clear();
                    productClonedForSerial.serial_numbers.Add(ObjectCopier.Clone(item));

                    productClonedForSerial.stock = 1;
                    productClonedForSerial.total_paid = productClonedForSerial.price;
                    productClonedForSerial.total_price_include_discount = product.total_paid;

                    // Price rounding is applied only when enable_rounding is set.
                    // price_before_update and cost_before_update are captured after rounding, so
                    // they hold the rounded price.
                    productClonedForSerial.price = productClonedForSerial.enable_rounding ? Utility.Instance.AdjustRoundingNumber(productClonedForSerial.price, SolveNorettings.OrderPriceRoundingRule, SolveNorettings.OrderPriceRoundingRuleValue, false) : productClonedForSerial.price;
                    productClonedForSerial.price_before_update = productClonedForSerial.price;
                    productClonedForSerial.cost_before_update = productClonedForSerial.cost;
                    productClonedForSerial.is_update_price_order_lines = false;
                    productClonedForSerial.status_edited_price = false;

                    // The line is inserted and the list re-sorted before the totals and customer
                    // display for that line are updated; the ListView template also gets a fresh
                    // copy of the list for its notification binding.
                    InsertOrderAndMappingPromotion(productClonedForSerial);

                    HandleSortIndexOrderProductList();

                    if (ShopDisplayTemplate.Equals("ListViewTemplate"))
                    {
                        OrderProductListForNotiConverter = new ObservableCollection<Product>(OrderProductList.ToList());
                    }

                    UpdateTotalPaidToOrderView(productClonedForSerial);
                    UpdateCustomerDisplayData(productClonedForSerial);
                }
            }

            // The running total from the loop is written back once more together with the selected
            // flag, and the tile is refreshed with the same quantity.
            BaseProductList[indexFoundedProduct].selected_stock = objTotalSelectedStock;
            BaseProductList[indexFoundedProduct].show_view_selected = true;
            UpdateUIProductLite(product, objTotalSelectedStock);
            // Wholesale-priced products trigger a recompute of every order line and a full
            // customer-display order refresh; other products only refresh the payment totals and
            // the display totals.
            if (product.status_wholesale_price)
            {
                UpdateTotalPaidAllToOrderView();
            }

            UpdateTotalPaidToPaymentView();
            if (product.status_wholesale_price)
            {
                UpdateOrderCustomerDisplay(product);
            }
            else
            {
                UpdateTotalPaidCustomerDisplay();
            }
        }

        /// <summary>
        /// Opens the quick-sale numpad with the computed price. On OK it either adds the item to
        /// the cart or, for other payment types, adds it and submits the payment straight away. On
        /// Ignore it hands off to the member or note flow.
        /// </summary>
        private void OnAddProductQuickSaleToOrder(Product product)
        {
            if (product.not_ready_for_sale)
            {
                notifier.ShowWarning("NotReadyForSale".Translate());
                return;
            }

            // indexProduct may be -1 and is passed on unchanged to OnAddProductToOrder.
            var indexProduct = BaseProductList.FindIndex(prod => prod._id.Equals(product._id));
            // The passed product is modified directly here and in the callback, not a clone.
            product.price_before_update = product.price;
            product.cost_before_update = product.cost;
            decimal quickSaleAmount = ShopHelper.Instance.GetProductPrice(product, SelectedMember, OrderProductList.ToList(), SolveNorettings.OrderPriceRoundingRule, SolveNorettings.OrderPriceRoundingRuleValue, RelationPriceParentDict, RelationPriceDict);
            var parameters = new DialogParameters
            {
                { "ValueNumpad", quickSaleAmount },
                { "TotalPaid", quickSaleAmount },
                { "Product",product },
                { "SelectedMember", SelectedMember },
                { "BankAccountList", BankAccountList },
                { "OnlinePaymentList", OnlinePaymentList },
                { "CreditCardList", CreditCardList },
                { "BankList", BankList },
                { "FoodDeliveryList", FoodDeliveryList },
                { "NoteReceiptCount", note_in_receipt.Count },
                { "OrderProductListCount", OrderProductList.Count },
                { "OrderProductList", OrderProductList.ToList() },
                { "ShopSetting", ShopSetting },
                { "isTaxExclusive", isTaxExclusive },
                { "currentNumpadIndex", quickNumpadTabToRestore },
            };

            _dialogService.ShowDialogSafe("NumpadForQuickSaleView", parameters, async r =>
            {
                if (r.Result == ButtonResult.OK)
                {
                    List<Product> orders = r.Parameters.GetValue<List<Product>>("orders");
                    double amount = r.Parameters.GetValue<double>("ValueNumpad");
                    SegmentDetail segmentDetail = r.Parameters.GetValue<SegmentDetail>("SegmentDetail");
                    string quickSaleProductNameOptional = r.Parameters.GetValue<string>("ProductNameOptional");
                    // The original name is stored on first use so that suffixes do not stack.
                    // "Misc" with "tea" becomes "Misc (tea)", and a later entry of "cake" gives
                    // "Misc (cake)".
                    if (!string.IsNullOrWhiteSpace(quickSaleProductNameOptional))
                    {
                        if (string.IsNullOrWhiteSpace(product.quick_sale_original_name))
                        {
                            product.quick_sale_original_name = product.name;
                        }
                        product.name = product.quick_sale_original_name + " (" + quickSaleProductNameOptional + ")";
                    }

                    // The amount typed in the numpad replaces both price and special_price.
                    product.special_price = amount;
                    product.price = amount;

                    // Payment type 10 only adds the item to the cart; every other type also
                    // submits a transaction immediately.
                    if (segmentDetail.pay_type == 10)
                    {
                        OnAddProductToOrder(product, indexProduct);
                        SendTrackAnlytics("QuickSaleAddCart", "ProductView");
                    }
                    else
                    {
                        OnAddProductToOrder(product, indexProduct);
                        ShowLoading();
                        // The item is added, then the loading overlay stays up for 700 ms before
                        // the orders returned by the dialog are recalculated with the current
                        // member, settings and tax mode.
                        await Task.Delay(700);
                        ShopHelper.Instance.HandleUpdateOrderList(orders, SelectedMember, SolveNorettings, ShopSetting, isTaxExclusive, RelationPriceParentDict, RelationPriceDict);
                        try
                        {
                            // Payment type 0 is recorded as a credit sale with a delivery receipt;
                            // all other types go through the normal transaction with a standard
                            // receipt.
                            if (segmentDetail.pay_type == 0)
                            {
                                PrintReceiptType = PrintReceiptType.ReceiptDelivery;
                                await CreateTransactionSellOnCreditAsync(orders, segmentDetail, false);
                            }
                            else
                            {
                                PrintReceiptType = PrintReceiptType.Receipt;
                                await OnSubmitTransactionAsync(orders, new List<SegmentDetail> { segmentDetail }, false);
                            }
                            HideLoading();
                            SendTrackAnlytics("QuickSalePayment", "ProductView");
                        }
                        catch (Exception ex)
                        {
                            // A submit failure is logged with the product's code and name and
                            // shown to the user; the item added above stays in the order.
                            HideLoading();
                            _logError.Error(ex, ex.Message + "\n" + product.code + ": " + product.name);
                            await Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, string.Empty, SHOP_DIALOG_HOST);
                        }
                    }
                }
                else if (r.Result == ButtonResult.Ignore)
                {
                    // Ignore with AddMoreInfoType means the numpad closed to collect a member or a
                    // note. The reload types and currentNumpadIndex let that flow reopen the
                    // quick-sale numpad on the same tab.
                    if (r.Parameters.ContainsKey("AddMoreInfoType"))
                    {
                        string modeAddMoreInfo = r.Parameters.GetValue<string>("AddMoreInfoType");
                        int currentNumpadIndex = r.Parameters.GetValue<int>("currentNumpadIndex");
                        if (modeAddMoreInfo.Equals("Member"))
                        {
                            this.reloadNumpadAddMemberType = ReloadNumpadAddMemberType.NUMPAD_FOR_QUICK_SALE;
                            OnAddMemberToOrder(null, currentNumpadIndex);
                        }
                        else if (modeAddMoreInfo.Equals("Note"))
                        {
                            this.reloadNumpadAddNoteType = ReloadNumpadAddNoteType.NUMPAD_FOR_QUICK_SALE;
                            OnOpenNoteReceipt(null, currentNumpadIndex);
                        }
                    }
                }
            });
        }
    }
}
