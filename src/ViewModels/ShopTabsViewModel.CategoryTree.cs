/*
 * Manages the shop screen's category tree and the device and session setup around it. The category
 * part builds a parent-to-children map from CategoryList and reads children, descendants and root
 * categories from it. A second tap on a category that has children drills into them, pushing a
 * snapshot onto CategoryListStack so the back action can restore the previous level. Other methods
 * connect the payment terminals and the weighing scale from saved settings, load the rest of the
 * product catalogue in pages, and warn when the local clock differs from the server's. Further
 * methods handle the tab, version-check, close-shift and staff-profile actions.
 */
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using solbeto.Constants;
using solbeto.DatabaseServices;
using solbeto.EDCLib.Model.Enum;
using solbeto.EDCLib.Services;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;
using solbeto.Services;
using solbeto.Views;
using RJCP.IO.Ports;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Weakly;

namespace solbeto.ViewModels
{
    public partial class ShopTabsViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        /// <summary>
        /// True only when the showSubCategoriesSeparately snapshot setting is on and
        /// CategoryLayoutType is not 1. Both selection handlers use this as the first condition for
        /// drilling into subcategories.
        /// </summary>
        private bool enabledSeparatedSubCategroyDisplayMode()
        {
            return (SolveNorettings.ExtraSettingsSnapshot.showSubCategoriesSeparately && CategoryLayoutType != 1);
        }

        /// <summary>
        /// Exposes the same check as a property, so it is evaluated again on every read rather than
        /// stored.
        /// </summary>
        public bool IsSeparatedSubCategoryModeEnabled
        {
            get { return enabledSeparatedSubCategroyDisplayMode(); }
        }

        /// <summary>
        /// Send client info for staff terminal in tasklist page
        /// </summary>
        private void SubmitOnlineClientInfo()
        {
            // Gathers device, staff and register details; when no cash register is selected, the
            // register name and pos_id are sent as empty strings.
            string app_version = Utility.Instance.Version;
            string manufacturer_device = Utility.Instance.getManufacturer();
            string os_version = Utility.Instance.getOSVersion();
            string staff_name = ShopHelper.Instance.GetFullNameStaffOnReceipt(StaffData);
            string device_name = Helper.DeviceInfo.GetDeviceName();
            string cash_register_name = SelectedCashRegister != null ? SelectedCashRegister.name : "";
            string pos_id = SelectedCashRegister != null ? SelectedCashRegister.pos_id : "";
            int pending_sale_queue_count = TransactionHelper.Instance.Count();
            OnlineClientInfo onlineClientInfo = new OnlineClientInfo()
            {
                client_sw_version = app_version,
                manufacture = manufacturer_device,
                optional_info = "",
                os_version = os_version,
                platform = "windows",
                shop_id = ShopSetting._id,
                staff_name = staff_name,
                terminal_name = cash_register_name,
                client_id = Utility.Instance.GetTicketID(),
                pending_sale_offline = pending_sale_queue_count,
                pos_id = pos_id
            };

            // The returned task is not awaited, so this method returns before the send completes
            // and any failure is not seen here.
            _repository.SendDataOnlineClientInfoAsync(onlineClientInfo);
        }

        private void HandleManagePackageExpired()
        {
            // Both collections are replaced with new instances rather than cleared, so bindings
            // see fresh collections on each call.
            PackageNearExpiry = new ObservableCollection<ShopMainPackageData>();
            PackageExpired = new ObservableCollection<ShopMainPackageData>();
            List<ShopMainPackageData> packageList = new List<ShopMainPackageData>();
            packageList.Add(PackageBalance.main_package);
            packageList.AddRange(PackageBalance.extra_packages);

            // Main package first, then extras; unsubscribed packages are skipped. A package with
            // 10 days left goes to PackageNearExpiry, one with -3 goes to PackageExpired, and one
            // with exactly 0 or more than 14 days goes to neither.
            packageList.Where(item => item.is_unsubscribed == false).ForEach(item =>
            {
                double totalDaysDiff = Utility.Instance.GetDateDiff(item.expired_date);
                if (totalDaysDiff > 0 && totalDaysDiff <= 14)
                {
                    PackageNearExpiry.Add(item);

                }
                else if (totalDaysDiff < 0)
                {
                    PackageExpired.Add(item);
                }
            });
        }

        private void AutoSelectFirstCategoryInKioskWhenHideShowAllCategoryMenu()
        {
            // Needs at least two entries, because index 1 is taken; with one category or none the
            // selection is left unchanged.
            if (isKioskMode && 
                !Utility.Instance.SolveNorettings.ExtraSettingsObj.showAllCategoryInKiosk &&
                CategoryList != null &&
                CategoryList.Count > 1)
            {
                // Skip the first category (Group ทั้งหมด) by selecting the second category
                SelectedCategory = CategoryList[1];
            }
        }

        /// <summary>
        /// Writes into the InstanceCustoms database, while AddCategoryListForKitchenDisplay writes
        /// the same list into the Instance database.
        /// </summary>
        private async Task AddCategoryListForKitchenDisplayHistory()
        {
            IDbTransaction tranCustoms = SQLiteHelper.InstanceCustoms.GetDBTransaction();
            try
            {
                // Delete and insert share one transaction, so a failed insert rolls back the
                // delete and the old rows stay instead of an empty table.
                await SQLiteHelper.InstanceCustoms.DeleteCategoryAll(tranCustoms);
                await SQLiteHelper.InstanceCustoms.AddCategoryList(_allCategoryList, tranCustoms);
                tranCustoms.Commit();
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so callers awaiting this task never see an
                // exception.
                tranCustoms.TryRollback(_logError);
                _logError.Error(ex, ex.Message);
            }
        }

        private async Task AddCategoryListForKitchenDisplay()
        {
            IDbTransaction trans = SQLiteHelper.Instance.GetDBTransaction();
            try
            {
                // Same replace-all pattern as the history variant: clear, insert _allCategoryList,
                // commit, or roll back on any exception.
                await SQLiteHelper.Instance.DeleteCategoryAll(trans);
                await SQLiteHelper.Instance.AddCategoryList(_allCategoryList, trans);
                trans.Commit();
            }
            catch (Exception ex)
            {
                trans.TryRollback(_logError);
                _logError.Error(ex, ex.Message);
            }
        }

        /// <summary>
        /// Groups CategoryList by parent_id into CategoryChildrenMap. Example: A (no parent), B and
        /// C (parent A) give { A: [B, C] }. Root categories are never keys unless another category
        /// points to them.
        /// </summary>
        private void BuildCategoryChildrenMap()
        {
            var map = new Dictionary<string, List<Category>>();
            
            // An empty or null list still assigns an empty map, so later ContainsKey lookups find
            // nothing rather than reading an old map.
            if (CategoryList == null || CategoryList.Count == 0)
            {
                CategoryChildrenMap = map;
                return;
            }
            
            foreach (var category in CategoryList)
            {
                // Children keep the order they have in CategoryList; a category with an empty
                // parent_id is treated as a root and left out of the map.
                if (!string.IsNullOrEmpty(category.parent_id))
                {
                    if (!map.ContainsKey(category.parent_id))
                    {
                        map[category.parent_id] = new List<Category>();
                    }
                    map[category.parent_id].Add(category);
                }
            }
            
            // The map reflects CategoryList as it was when this ran; later changes to CategoryList
            // are not picked up until it runs again.
            CategoryChildrenMap = map;
        }
        
   
        /// <summary>
        /// Returns a new empty list for a null or empty id, or for an id with no entry.
        /// </summary>
        public List<Category> GetCategoryChildren(string parentId)
        {
            if (string.IsNullOrEmpty(parentId))
            {
                return new List<Category>();
            }
            
            // Use pre-built map (O(1) lookup)
            if (CategoryChildrenMap.ContainsKey(parentId))
            {
                // This is the list stored in the map itself, so a caller that adds to or removes
                // from it changes CategoryChildrenMap.
                return CategoryChildrenMap[parentId];
            }
            
            // Return empty list if parent not found in map
            return new List<Category>();
        }
        
        
        /// <summary>
        /// Collects all direct children first, then appends each child's own descendants
        /// recursively. With A→[B, C] and B→[D], the result for A is [B, C, D]. It relies on the
        /// parent links forming no cycle, since each level recurses with no visited set.
        /// </summary>
        public List<Category> GetAllCategoryDescendants(string parentId)
        {
            var descendants = new List<Category>();
            
            if (string.IsNullOrEmpty(parentId))
            {
                return descendants;
            }
            
            var children = GetCategoryChildren(parentId);
            descendants.AddRange(children);
            
            foreach (var child in children)
            {
                var childDescendants = GetAllCategoryDescendants(child._id);
                descendants.AddRange(childDescendants);
            }
            
            return descendants;
        }
        
        /// <summary>
        /// Roots are the categories whose parent_id is null or empty, in CategoryList order.
        /// </summary>
        public List<Category> GetRootCategories()
        {
            if (CategoryList == null || CategoryList.Count == 0)
            {
                return new List<Category>();
            }
            
            return CategoryList.Where(c => string.IsNullOrEmpty(c.parent_id)).ToList();
        }
        /// <summary>
        /// Looks up the register saved in settings on the repository by its _id. If the result is
        /// not a CashRegister, it falls back to the deserialized copy from settings.
        /// </summary>
        private async Task LoadCashRegisterAsync()
        {
            if (!string.IsNullOrWhiteSpace(SolveNorettings.SelectedCashRegister))
            {
                CashRegister tmpSelectedCashRegister = JsonConvert.DeserializeObject<CashRegister>(SolveNorettings.SelectedCashRegister);
                CashRegister innerCashRegister = await _repository.LoadCashRegisterByIDAsync(tmpSelectedCashRegister._id) 
                                              is CashRegister x ? x : null;
                if (innerCashRegister != null)
                {
                    SelectedCashRegister = innerCashRegister;
                }
                else
                {
                    SelectedCashRegister = tmpSelectedCashRegister;
                }
            }
            else
            {
                // With no saved register the user is alerted and logged out. The alert call is not
                // awaited, so logout starts while the dialog is showing.
                Utility.Instance.ShowAlertDialogAsync("", "PosNotFoundPleaseReLogin".Translate(), "", SHOP_DIALOG_HOST);
                LogoutForExpiredDate();
            }
        }

        /// <summary>
        /// Fetches the rest of the catalogue in pages when the first response says there are more
        /// than 100 products. It then applies quick-sale and best-seller rules to BaseProductList
        /// whether or not more products were fetched.
        /// </summary>
        private async Task LoadAdditionalProductInBackgroundThreadAsync(InfoResponseList<Product> response, bool isFetchDataFromServer, bool cachingEnable)
        {
            try
            {
                int total = response.total;
                int initailProductSize = (isKioskMode ? 100 : 100);
                if (total > initailProductSize)
                {
                    // Page count is ceil(total / LIMIT_PER_REQUEST), at least 1. For example, 250
                    // products with a limit of 100 gives 3 requests.
                    double requestCountPage = Math.Max(1, Math.Ceiling((double)total / LIMIT_PER_REQUEST));
                    bool isOfflineMode = Properties.Settings.Default.isEnableSyncOffline;
                    // A new token source is stored in additionalProductToken before the parallel
                    // load, so the load can be cancelled through that field.
                    additionalProductToken = new CancellationTokenSource();
                    InfoResponseList<Product> info = await _repository.LoadProductsInParallel(isFetchDataFromServer, cachingEnable, !isOfflineMode, requestCountPage, LIMIT_PER_REQUEST,
                        additionalProductToken, false);
                    if (info.data.Count > initailProductSize)
                    {
                        var newList = info.data;
                        var productWithPriceLevels = newList.FindAll(item => item.price_levels.Count > 0);
                        productWithPriceLevels.ForEach(product =>
                        {
                            for (var i = 0; i < product.price_levels.Count; i++)
                            {
                                // Price levels are numbered 1..n by their position in the list, so
                                // the first level gets level_value 1.
                                product.price_levels[i].level_value = i + 1;
                            }
                        });
                        // Both branches append only products whose _id is not already in
                        // BaseProductList; only the first also clears ProductsInProgress.
                        if (ProductsInProgress.Count > 0)
                        {
                            var uniqueProducts = newList.Where(newProduct =>
                                !BaseProductList.Exists(product => product._id.Equals(newProduct._id))).ToList();
                            BaseProductList.AddRange(uniqueProducts);
                            ProductsInProgress.Clear();
                        }
                        else
                        {
                            var uniqueProducts = newList.Where(newProduct =>
                                !BaseProductList.Exists(product => product._id.Equals(newProduct._id))).ToList();
                            BaseProductList.AddRange(uniqueProducts);
                        }

                        // handle caching for fast product barcode lookup state
                        InvalidateBaseProductCodeIndex();
                    }
                }

                // When enabled, a product priced 0 that has no attributes, toppings, serial
                // numbers or service charge, and is not already quick-sale, is turned into a
                // quick-sale item.
                bool isEnableQuickSaleToProductPricing =  SolveNorettings.ExtraSettingsObj.enableQuickSaleToProductPricingZero;
                if (isEnableQuickSaleToProductPricing)
                {
                    BaseProductList.ForEach(product =>
                    {
                        bool isProductPriceIsZeroWithOutAttribute = !product.attribute_status
                                                                    && !product.enable_topping
                                                                    && !product.status_serial_number
                                                                    && !product.quick_sale_status
                                                                    && !product.enable_service_charge;
                        if (isProductPriceIsZeroWithOutAttribute && product.price == 0)
                        {
                            product.quick_sale_status = true;
                        }
                    });
                }
                
                // The best-seller pin list is rebuilt from the fuller BaseProductList, and the
                // filter is reapplied without awaiting it.
                if (ShopSetting.enable_best_seller && !isKioskMode)
                {
                    PinProductList = BaseProductList.Where(it => it.best_selling_product).ToList();
                    OnFilterChangedAsync();
                }
            }
            catch (Exception ex)
            {
                // Any failure in loading or post-processing is logged only; products already added
                // stay in BaseProductList.
                _logError.Error(ex, ex.Message);
            }
        }

        /// <summary>
        /// Returns false without a message when the mode is not "DigitalScale". A model or COM port
        /// that is blank or "-1" counts as unset: it shows an alert and returns false.
        /// </summary>
        private bool CheckValidateDigitalScaleSetting()
        {
            if(!SolveNorettings.DigitalScaleModeType.Equals("DigitalScale"))
            {
                return false;
            }

            string digitalScaleModel = SolveNorettings.DigitalScaleModel;
            if(string.IsNullOrWhiteSpace(digitalScaleModel) || digitalScaleModel.Equals("-1"))
            {
                Utility.Instance.ShowAlertDialogAsync("", "DialogConfirmDigitalScaleNoDevice".Translate(), "", SHOP_DIALOG_HOST);
                return false;
            }

            string comPort = SolveNorettings.PortCOMDigitalScale;
            if (string.IsNullOrWhiteSpace(comPort) || comPort.Equals("-1"))
            {

                Utility.Instance.ShowAlertDialogAsync("", "DialogConfirmDigitalScaleNoCOMPort".Translate(), "", SHOP_DIALOG_HOST);
                return false;
            }

            return true;

        }

        /// <summary>
        /// Runs on a worker thread so that opening ports does not block the UI. The timer and
        /// isEDCConnected are set through the dispatcher because they belong to the UI thread.
        /// </summary>
        private Task ConnectEDCSerialPort()
        {
            return Task.Run(() =>
            {
                try
                {
                    // Removing the handler before adding it keeps it attached once, however many
                    // times this method runs.
                    EDCService.Instance.ExceptionEvent -= Instance_ExceptionEvent;
                    EDCService.Instance.ExceptionEvent += Instance_ExceptionEvent;
                    // Wifi KBank
                    var isKBankWifi = int.TryParse(SolveNorettings.EDCModel, out var intEdcModel) 
                                      && EDCModelTypeExtensions.IsWifi((EDCModelType)intEdcModel);
                    bool shouldKeepOpen;
                    if (isKBankWifi)
                    {
                        string ipAddress = SolveNorettings.ExtraSettingsObj.kbankEDCWifiIpAddress;
                        shouldKeepOpen = SolveNorettings.isEnableEDC
                                                      && !string.IsNullOrWhiteSpace(ipAddress);
                        if (shouldKeepOpen)
                        {
                            // The Wi-Fi terminal is configured with the saved IP address and port
                            // 4001; a blank IP, or EDC turned off, closes the KBANK provider
                            // instead.
                            EDCService.Instance.ConfigureKbankWifi(ipAddress, 4001);
                        }
                        else
                        {
                            EDCService.Instance.Close(ProviderType.KBANK);
                        }
                    }
                    else
                    {
                        // KBank Serial
                        shouldKeepOpen = SolveNorettings.isEnableEDC
                                                      && !string.IsNullOrWhiteSpace(SolveNorettings.EDCCOMPort);
                        if (shouldKeepOpen)
                            EDCService.Instance
                                .Connect(SolveNorettings.EDCCOMPort, SolveNorettings.EDCBaudRate, ProviderType.KBANK);
                        else
                            EDCService.Instance.Close(ProviderType.KBANK);
                    }

                    // KTC Serial
                    var ktcEDCSettings = SolveNorettings.ExtraSettingsObj.ktcEDCSettings;
                    // KTC is opened only when its settings object exists, isEnabled is true and a
                    // COM port is set; otherwise the KTC provider is closed.
                    var shouldKeepOpenKTC = ktcEDCSettings is { isEnabled: true } && !string.IsNullOrWhiteSpace(ktcEDCSettings.comPort);
                    if (shouldKeepOpenKTC)
                        EDCService.Instance
                            .Connect(ktcEDCSettings.comPort, ktcEDCSettings.baudRate, ProviderType.KTC);
                    else
                        EDCService.Instance.Close(ProviderType.KTC);
                    
                    // The timer runs if any provider should be open or BeamBolt is ready. The
                    // connected flag needs an open EDC port or a ready BeamBolt.
                    var beamBoltReady = BeamBoltService.Instance.IsReady;
                    bool anyEnabled = shouldKeepOpen || shouldKeepOpenKTC || beamBoltReady;
                    bool connected = EDCService.Instance.isOpen() || beamBoltReady;

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        timerEDCConnected.IsEnabled = anyEnabled;
                        isEDCConnected = connected;
                    });
                }
                catch (Exception)
                {
                    // Any exception in the setup stops the timer and marks the terminal
                    // disconnected.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        timerEDCConnected.IsEnabled = false;
                        isEDCConnected = false;
                    });

                }
               
            });

            
       
        }

        /// <summary>
        /// Opens the scale port only when the scale is enabled in "DigitalScale" mode and the
        /// settings pass validation. When the scale is disabled, an open port is closed.
        /// </summary>
        private void ConnectDigitalScaleSerialPort()
        {

            
            if (SolveNorettings.isEnableDigitalScale  && SolveNorettings.DigitalScaleModeType.Equals("DigitalScale"))
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if(CheckValidateDigitalScaleSetting())
                    {
                        string comPort = SolveNorettings.PortCOMDigitalScale;
                        // The stream is rebuilt only when none exists or its port name or baud
                        // rate no longer match settings, so an unchanged configuration reuses the
                        // existing stream.
                        if (Helper.Utility.Instance.SerialPortStream == null || 
                            (Helper.Utility.Instance.SerialPortStream != null 
                            && (!Utility.Instance.SerialPortStream.PortName.Equals(comPort) || Utility.Instance.SerialPortStream.BaudRate != SolveNorettings.BaudRateDigitalScale)))
                        {
                            // The old stream is closed before it is replaced, so the COM port is
                            // released before the new stream is created.
                            if (Helper.Utility.Instance.SerialPortStream != null && Utility.Instance.SerialPortStream.IsOpen)
                            {
                                Utility.Instance.SerialPortStream.Close();
                            }

                            // The port is opened with 8 data bits, no parity and one stop bit at
                            // the configured baud rate.
                            Helper.Utility.Instance.SerialPortStream = new SerialPortStream(comPort, SolveNorettings.BaudRateDigitalScale, 8, Parity.None, StopBits.One);
                        }

                        try
                        {
                            if (Helper.Utility.Instance.SerialPortStream != null && !Utility.Instance.SerialPortStream.IsOpen)
                            {
                                // The loading indicator is shown only for the duration of Open;
                                // the catch also hides it, so a failure does not leave it visible.
                                ShowLoading();
                                Helper.Utility.Instance.SerialPortStream.Open();
                                HideLoading();
                            }
                        }
                        catch (Exception ex)
                        {
                            _logError.Error(ex, ex.Message);
                            HideLoading();
                            // Errors whose message contains "serial port state" get a fixed
                            // Thai-language alert; all other errors show their own message under
                            // the common error title.
                            if (ex.Message.Contains("serial port state"))
                            {
                                Utility.Instance.ShowAlertDialogAsync("เชื่อมต่อเครื่องชั่งไม่สำเร็จ", "กรุณาถอดสายเครื่องชั่งออกจากคอมพิวเตอร์ และเสียบใหม่อีกครั้ง", "", SHOP_DIALOG_HOST);
                            }
                            else
                            {
                                Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", SHOP_DIALOG_HOST);
                            }
                        }
                    }

                });
            }
            else
            {
                if(Helper.Utility.Instance.SerialPortStream != null && Utility.Instance.SerialPortStream.IsOpen)
                {
                    Utility.Instance.SerialPortStream.Close();
                }
            }
        }

     
        /// <summary>
        /// Compares the server's reference_time, parsed as UTC, with the given local time converted
        /// to UTC. It returns a completed task in every path, so the work is synchronous.
        /// </summary>
        private Task CheckLocalDateTimeDiffServer(Shop shopSetting, DateTime? datetimeForDiffServer)
        {

            try
            {
                // Nothing is checked when there is no shop, no reference time or no local
                // timestamp.
                if(shopSetting == null || string.IsNullOrWhiteSpace(shopSetting.reference_time)) { return Task.CompletedTask; }

                if(!datetimeForDiffServer.HasValue) { return Task.CompletedTask; }


                DateTime serverTime = DateTime.Parse(shopSetting.reference_time, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                TimeSpan difference = serverTime - datetimeForDiffServer.Value.ToUniversalTime();
                double differenceInSeconds = difference.TotalSeconds;
                // Check if the time difference is more than 1 minute and 30 seconds
                if (differenceInSeconds > 90 || differenceInSeconds < -90)
                {
                    // The dialog shows the current local time formatted in the Thai culture.
                    string thaiMonth = DateTime.Now.ToString("dddd dd MMMM yyyy HH:mm:ss", new CultureInfo("th-TH"));
                    string message = string.Format("DialogConfirmInvalidDateTimeContent".Translate(), thaiMonth);
                    Utility.Instance.ShowConfirmDialog("DialogConfirmInvalidDateTimeTitle".Translate(), message, "DialogEditBtn".Translate(), "DialogCancelBtn".Translate(), SHOP_DIALOG_HOST, (result) =>
                    {
                        if (result)
                        {
                            try
                            {
                                // Choosing edit tries to open the Windows Date and Time control
                                // panel; if that fails, the error is logged and an alert is shown.
                                System.Diagnostics.Process.Start("timedate.cpl"); // To open Date & time
                            }
                            catch (Exception ex )
                            {
                                _logError.Error(ex, ex.Message);
                                Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), "ไม่สามารถเปิด ตั้งค่าวันที่/เวลาของระบบได้", "", SHOP_DIALOG_HOST);
                            }
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                // A reference_time that cannot be parsed lands here and is only logged.
                _logError.Error(ex, ex.Message);
            }
            return Task.CompletedTask;

         
        }

        /// <summary>
        /// The handler runs through tabDT.Debounce with SHORT_DEBOUNCE_TIME. A non-numeric index is
        /// ignored.
        /// </summary>
        private void OnSelectedTabs(string index)
        {
            tabDT.Debounce(() =>
            {
                var cvt = int.TryParse(index, out var number);
                if (cvt)
                {
                    if (number == 0)
                    {
                        // Tab 0 is selected directly, with no webview handling.
                        SelectedTabIndex = number;
                        return;
                    }

                    // Any other tab is applied only once the webview tab exists; otherwise the
                    // request has no effect.
                    if (isAlreadyWebviewTab)
                    {
                        if (string.IsNullOrWhiteSpace(TitleMenuWebView))
                            TitleMenuWebView = ShopSetting != null ? ShopSetting.name : "";
                        isShowSearchTextBox = false;
                        // The purchase-order path reopens that menu. Otherwise, tapping the
                        // already-selected tab opens the dashboard or the menu, depending on the
                        // default-page setting. The check runs before SelectedTabIndex is updated,
                        // so it sees the previous tab.
                        if (!string.IsNullOrWhiteSpace(MenuPath) && MenuPath.Equals("core/stock/purchaseorder/shop"))
                        {
                            _ea.GetEvent<ShopSentEvent>().Publish(new StringData { name = "OpenMenu", value = "core/stock/purchaseorder/shop" });
                        }
                        else if (SelectedTabIndex == number)
                        {
                            _ea.GetEvent<ShopSentEvent>().Publish(new StringData { name = "OpenMenuDirectly", value = SolveNorettings.isEnableDashboardAsDefaultPage ? "core/dashboard" : "core/menu" });
                        }

                        SelectedTabIndex = number;
                    }
                }
            }, TimeSpan.FromSeconds(SHORT_DEBOUNCE_TIME));
        }

        /// <summary>
        /// Drilling needs two taps: the first records the category in _lastSelectedCategoryId, and
        /// a second tap on the same category drills in if separated mode is on and the map lists
        /// children for it.
        /// </summary>
        private void OnSelectedCategoryHorizontal(Category category)
        {
            if (enabledSeparatedSubCategroyDisplayMode() && 
                CategoryChildrenMap.ContainsKey(category._id) && 
                _lastSelectedCategoryId == category._id)
                
            {
                // Drill into subcategories
                CategoryListStack.Push((new ObservableCollection<Category>(CategoryList), ParentCategoryName));

               
                // The current list and parent name are pushed as a copy before CategoryList is
                // replaced, so OnBackToParentCategory can restore them.
                ParentCategoryName = category.name;   
                isViewingSubCategories = true;
                CategoryList = new ObservableCollection<Category>(CategoryChildrenMap[category._id]);
                
              
                // The first child is auto-selected. _lastSelectedCategoryId is left unchanged
                // here, so the next tap on that child is treated as its first tap.
                SelectedCategory = CategoryList.FirstOrDefault();
                
            }
            else
            {
                _lastSelectedCategoryId = category._id;
                // Normal category selection
                if (SelectedCategory != null && SelectedCategory._id.Equals("all") && category._id.Equals("all"))
                {
                    // A second tap on the "all" category while it is already selected also opens
                    // the category dialog.
                    SelectedCategory = category;
                    OnShowCategoryDialog();
                }
                else
                {
                    SelectedCategory = category;
                }

                // Analytics are sent only for normal selections, not when drilling in.
                SendTrackAnlytics("SelectedCategoryXItem", "HeaderView");
            }
        }
        /// <summary>
        /// Restores the most recent level from the stack and selects its first entry. Clearing
        /// _lastSelectedCategoryId means the next tap on any category records it instead of
        /// drilling.
        /// </summary>
        private void OnBackToParentCategory()
        {
            if (CategoryListStack != null && CategoryListStack.Count > 0)
            {
                // Get the previous list from stack
                var (previousList, parentCateName) = CategoryListStack.Pop();
                CategoryList = previousList;
                ParentCategoryName = parentCateName;
                
                // Reset viewing state if stack is empty
                isViewingSubCategories = CategoryListStack.Count > 0;
                
                // Auto-select first category
                SelectedCategory = CategoryList.FirstOrDefault();
                _lastSelectedCategoryId = "";
            }
        }
        /// <summary>
        /// Jumps back to the list enumerated last from CategoryListStack (for a Stack&lt;T&gt; that
        /// is the first one pushed, the top level) and empties the stack. It does nothing when no
        /// drill has happened.
        /// </summary>
        public void ClearCategoryStack()
        {
            if (CategoryListStack != null && CategoryListStack.Count > 0)
            {
                (ObservableCollection<Category> previousList, string parentCateName) = CategoryListStack.LastOrDefault();
                CategoryList = previousList;
                CategoryListStack.Clear();
                isViewingSubCategories = false;
                ParentCategoryName = string.Empty;
            }
        }
        /// <summary>
        /// Same two-tap drill rule as the horizontal handler, but a normal tap only records the id:
        /// it does not change SelectedCategory or send analytics, and a null category is ignored.
        /// </summary>
        private void OnSelectedCategoryVertical(Category category)
        {

            if(category == null) { return; }
            // Check if this category has subcategories (drill down)
            if (enabledSeparatedSubCategroyDisplayMode() && 
                CategoryChildrenMap.ContainsKey(category._id) && 
                _lastSelectedCategoryId == category._id)
            {
                // Drill into subcategories
                CategoryListStack.Push((new ObservableCollection<Category>(CategoryList), ParentCategoryName));

                ParentCategoryName = category.name;
                isViewingSubCategories = true;
                CategoryList = new ObservableCollection<Category>(CategoryChildrenMap[category._id]);
                SelectedCategory = CategoryList.FirstOrDefault();

            }
            else
            {
                _lastSelectedCategoryId = category._id;
            }
        }
        /// <summary>
        /// Publishes the "CheckVersionUpdate" message for subscribers to act on, then records the
        /// analytics event.
        /// </summary>
        private void OnOpenCheckVersionUpdate()
        {
            _ea.GetEvent<MessageSentEvent>().Publish("CheckVersionUpdate");
            SendTrackAnlytics("CheckVersionUpdate", "HeaderView");
        }

        /// <summary>
        /// Popups are closed first, and the staff, permissions and shop setting are passed to the
        /// close-shift dialog.
        /// </summary>
        private void OnCloseTimeStamp()
        {
            HidePopup();
            HideFooterMenuPopup();
            DialogParameters param = new DialogParameters();
            param.Add("Staff",StaffData);
            param.Add("StaffList", StaffList);
            param.Add("PermissionData", Permission);
            param.Add("ShopSetting", ShopSetting);
            param.Add("actionType", "close_timestamp");


            _dialogService.ShowDialogSafe(nameof(CloseTimeStampingView), param, result =>
            {
                // Only an OK result navigates. A summary goes to TimeStampingView with the
                // schedule id, rounds and remaining cash; otherwise a "skipPage" value names the
                // view to open.
                if (result.Result == ButtonResult.OK)
                {
                    if (result.Parameters.ContainsKey("SummaryClockSchedule"))
                    {
                        SummaryClockSchedule summaryClockSchedule = result.Parameters.GetValue<SummaryClockSchedule>("SummaryClockSchedule");
                        string clockScheduleId = result.Parameters.GetValue<string>("ClockScheduleId");
                        int roundOfMoney = result.Parameters.GetValue<int>("ROUND");
                        double remainMoneyInPos = result.Parameters.GetValue<double>("MONEY");
                        NavigationParameters navigationParameters = new NavigationParameters();
                        navigationParameters.Add("ClockScheduleId", clockScheduleId);
                        navigationParameters.Add("SummaryClockSchedule", summaryClockSchedule);
                        navigationParameters.Add("ROUND", roundOfMoney);
                        navigationParameters.Add("MONEY", remainMoneyInPos);

                        _regionManager.RequestNavigate("ContentRegion", nameof(TimeStampingView), navigationParameters);
                    }
                    else if (result.Parameters.ContainsKey("skipPage"))
                    {
                        string skipPage = result.Parameters.GetValue<string>("skipPage");
                        _regionManager.RequestNavigate("ContentRegion",skipPage);
                    }
                }
            });

            // The analytics call comes right after the dialog call, so it does not depend on the
            // dialog's result.
            SendTrackAnlytics("CloseTimeStamping", "StaffProfileView");
        }



        /// <summary>
        /// Flips the profile view. Opening it closes the footer menu popup and is tracked; closing
        /// it does neither.
        /// </summary>
        private void OnToggleViewStaffProfile()
        {
            isViewStaffProfile = !isViewStaffProfile;
            if (isViewStaffProfile)
            {
                HideFooterMenuPopup();
                SendTrackAnlytics("OpenStaffProfilePopup", "StaffProfileView");
            }
        }
    }

}
