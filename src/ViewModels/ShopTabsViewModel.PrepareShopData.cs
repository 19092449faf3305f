/*
 * Finishes shop startup after the product response has arrived. First it either asks for a summary
 * over MQTT or publishes serial numbers held in paused sales. Then it awaits each repository list
 * in turn and assigns them all in a single UI-thread call. Finally it chooses between saving to
 * Realm, reading Realm or neither. Work that reaches the UI is marshalled through
 * Application.Current.Dispatcher. The steps share the view model's own properties, so the Realm
 * save copies whatever those properties hold at that moment, including lists assigned a few steps
 * earlier.
 */
using Prism;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Properties;
using System;
using System.Linq;
using System.Windows;
using Microsoft.Extensions.Caching.Abstractions;
using Microsoft.Extensions.Caching.InMemory;
using solbeto.Model;
using System.Collections.Generic;
using System.Threading.Tasks;
using CommandEventPubSub;

namespace solbeto.ViewModels
{

    public partial class ShopTabsViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        /// <summary>
        /// Loads payment, bank, delivery, rate, branch, staff and notification data after products,
        /// pushes it to the screen, then copies it to Realm when a sync is due (else reads Realm
        /// back) and connects the devices. Any failure is logged and shown as an alert.
        /// </summary>
        private async Task PrepareDataAsync(InfoResponseList<Product> productResponse, bool _cachingEnable, bool cachingEnable, string cacheKey, bool isEnableSyncOffline, bool forceSaveCache)
        {
            var viewModel = this;
            try
            {
                // Additional products load only when the response carries no message; a non-empty
                // message skips this step, but every later step still runs.
                if (string.IsNullOrWhiteSpace(productResponse.message))
                {
                    await viewModel.LoadAdditionalProductInBackgroundThreadAsync(productResponse, viewModel.isFetchDataFromServer, _cachingEnable);
                }
                // The flag is cleared on both paths: here whether or not the extra load ran, and
                // in the catch block so it cannot stay set after a failure.
                viewModel.isLoadingAdditionalProduct = false;
                // A restaurant child terminal must have restaurant mode enabled and be in one of
                // the two child modes; it requests a summary instead of reading paused sales
                // locally.
                var isRestaurantChild = viewModel.SolveNorettings.isEnableRestaurant && (viewModel.isOBLAREXChildMode() || viewModel.isPrivateChildMode());
                if (isRestaurantChild)
                {
                    var details = new MQTTClientRequest
                    {
                        topic = "summary/request",
                        dbname = viewModel.SolveNorettings.DBName,
                        version = Utility.Instance.Version,
                        platform = "windows"
                    };
                    // The request is only published here; this method does not wait for any reply
                    // before continuing.
                    viewModel._ea.GetEvent<MQTTClientRequestSentEvent>().Publish(details);
                }
                else
                {
                    var pauseSaleList = await PauseSaleHelper.Instance.GetAll();
                    // The text check is a pre-filter, so only paused sales whose product JSON
                    // contains that exact fragment are deserialized. Products are then kept only
                    // with tracking on and at least one serial number. A null serial_numbers list
                    // gives null > 0, which is false, so that product is dropped. Example: a sale
                    // with one product holding three serials and one untracked product contributes
                    // one product.
                    var pauseSaleSerialNumbers = pauseSaleList
                            .Where(pauseSale => !string.IsNullOrWhiteSpace(pauseSale.product_list) && pauseSale.product_list.Contains("\"status_serial_number\":true"))
                            .SelectMany(pauseSale => Utility.Instance.DeserializeObjectList<Product>(pauseSale.product_list))
                            .Where(product => product.status_serial_number && product.serial_numbers?.Count > 0)
                            .ToList();

                    // Publishing inside Dispatcher.Invoke makes the subscribers run on the UI
                    // thread.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        CommandEventPubSubExtension.PublishCommandEventPayload(CommandEventKeyData.LOAD_PAUSE_SALE_SERIAL_NUMBER_FROM_SALE, pauseSaleSerialNumbers, true);
                    });
                }
                // Each load is awaited before the next starts. Most take the server flag and
                // cachingEnable; _cachingEnable is used only for the product load above. EDC
                // payments take only the caching flag, and exchange rates only the server flag.
                List<BankAccount> bankAccountList = await viewModel._repository.LoadBankAccountListAsync(viewModel.isFetchDataFromServer, cachingEnable);
                List<OnlinePayment> onlinePaymentList = await viewModel._repository.LoadOnlinePaymentListAsync(viewModel.isFetchDataFromServer, cachingEnable);
                List<EDCPayment> edcPaymentList = await viewModel._repository.LoadEDCPaymentListAsync(cachingEnable);
                List<CreditCard> creditCardList = await viewModel._repository.LoadCreditCardTypeListAsync(viewModel.isFetchDataFromServer, cachingEnable);
                List<Bank> bankList = await viewModel._repository.LoadBankListAsync(viewModel.isFetchDataFromServer, cachingEnable);
                List<FoodDelivery> foodDeliveryList = await viewModel._repository.LoadFoodDeliveryListAsync(viewModel.isFetchDataFromServer, cachingEnable);
                List<ExchangeRateData> exchangeRates = await viewModel._repository.LoadExchangeRateAsync(viewModel.isFetchDataFromServer);
                // Starting from an empty list means BranchList is empty, never null, when the
                // owner call fails or the staff has no shops.
                List<Shop> branchList = new List<Shop>();
                if (viewModel.isOwner)
                {
                    InfoResponseList<Shop> branchList2 = await viewModel._repository.LoadShopListAsync(viewModel.isFetchDataFromServer);
                    // The owner's branches are used only when success is 1 and data is non-empty;
                    // otherwise the list stays empty.
                    if (branchList2.success == 1 && branchList2.data.Count > 0)
                    {
                        branchList = branchList2.data;
                    }
                }
                else
                {
                    // Non-owners get their branches from their own staff record, and only the
                    // first entry of the returned data is read.
                    InfoResponseList<StaffForChangeBranch> branchStaffList = await viewModel._repository
                        .LoadStaffByIdAsync(viewModel.StaffData._id);
                    if (branchStaffList.success == 1 && branchStaffList.data.Count > 0)
                    {
                        var staffForChangeBranch = branchStaffList.data[0];
                        if (staffForChangeBranch.myshop.Count > 0)
                        {
                            // Select sets is_access on the shop objects themselves when ToList
                            // runs, so the entries inside myshop are changed as well.
                            var shopList = staffForChangeBranch
                                .myshop
                                .Select(it =>
                                {
                                    it.is_access = true;
                                    return it;
                                })
                                .ToList();
                            branchList = branchList.Concat(shopList).ToList();
                        }
                    }
                }
                List<Staff> staffList = await viewModel._repository.LoadStaffListAsync(viewModel.isFetchDataFromServer);
                // Notifications come from the cache under cacheKey, not from the server flag.
                List<MQTTNotification> notificationList = await viewModel._repository.LoadCachesAsync(cacheKey);
                // Picks the first account marked default, else the first account. Example: [A,
                // B(default)] gives B; [A, B] with none marked gives A; an empty list leaves null.
                BankAccount defaultBackAccount = bankAccountList.Where(item => item.is_default).FirstOrDefault();
                if (defaultBackAccount == null & bankAccountList.Count > 0)
                {
                    defaultBackAccount = bankAccountList[0];
                }
                // All lists are assigned in a single dispatcher call so bound properties change on
                // the UI thread together; payment opens once they are in place.
                Application.Current.Dispatcher.Invoke(delegate ()
                {
                    viewModel.BranchList = new System.Collections.ObjectModel.ObservableCollection<Shop>(branchList);
                    viewModel.BankAccountList = bankAccountList;
                    // The default account is stored on the shared Utility instance, so code
                    // outside this view model sees it.
                    Utility.Instance.BankAccountDefault = defaultBackAccount;
                    viewModel.OnlinePaymentList = onlinePaymentList;
                    viewModel.EDCPaymentList = edcPaymentList;
                    viewModel.CreditCardList = creditCardList;
                    viewModel.BankList = bankList;
                    viewModel.FoodDeliveryList = foodDeliveryList;
                    viewModel.StaffList = staffList;
                    viewModel.ExchangeRates = exchangeRates;
                    viewModel.notificationList = notificationList;
                    viewModel.isEnablePayment = true;
                });

                // These run only after the lists are assigned and payment is enabled.
                await viewModel.LoadNotificationEcommerceAsync();
                await viewModel.AddCategoryListForKitchenDisplay();
                await viewModel.AddCategoryListForKitchenDisplayHistory();
                if (viewModel.isFetchDataFromServer & isEnableSyncOffline)
                {
                    // A sync is due when no timestamp was ever stored; otherwise the elapsed hours
                    // are compared with DAY_TIME_AUTO_SYNC.
                    bool flag = string.IsNullOrWhiteSpace(Settings.Default.LastSyncOffline);
                    if (!string.IsNullOrWhiteSpace(Settings.Default.LastSyncOffline))
                    {
                        // double.Parse throws on a non-numeric stored value, and the catch block
                        // then skips the rest, including device connection. Example: 30 computed
                        // hours against a threshold of 24 makes the sync due.
                        double hours = (DateTime.Now - Utility.Instance.UnixTimeStampToDateTime(double.Parse(Settings.Default.LastSyncOffline))).TotalHours;
                        flag = hours >= viewModel.DAY_TIME_AUTO_SYNC;
                    }
                    if (flag || forceSaveCache)
                    {
                        // The new timestamp is saved before any Realm write. If a write then
                        // fails, the next run still sees a recent sync and waits for the interval
                        // to pass.
                        Settings.Default.LastSyncOffline = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
                        Settings.Default.Save();
                        // Marks "RealmDB" as true in the memory cache; the entry expires after 15
                        // minutes.
                        viewModel.memoryCache.Set("RealmDB", true, TimeSpan.FromMinutes(15));
                        viewModel._realmManager.SetUserPackageBalance(viewModel.PackageBalance);
                        // Each block replaces a whole Realm table by deleting everything and then
                        // adding the current list. A null source skips its block, so the stored
                        // copy is kept.
                        if (viewModel.CategoryList != null)
                        {
                            viewModel._realmManager.DeleteCategoryAll();
                            viewModel._realmManager.AddCategoryList(viewModel.CategoryList.ToList());
                        }
                        if (viewModel.RelationPriceList != null)
                        {
                            viewModel._realmManager.DeleteRelationPriceAll();
                            viewModel._realmManager.AddRelationPriceList(viewModel.RelationPriceList.ToList());
                        }
                        if (viewModel.BaseProductList != null)
                        {
                            viewModel._realmManager.DeleteProductAll();
                            viewModel._realmManager.AddProductList(viewModel.BaseProductList);
                        }
                        if (viewModel.ToppingList != null)
                        {
                            viewModel._realmManager.DeleteProductToppingAll();
                            viewModel._realmManager.AddProductToppingList(viewModel.ToppingList.ToList());
                        }
                        if (viewModel.ProductSKUShops != null)
                        {
                            viewModel._realmManager.DeleteSKUShopAll();
                            viewModel._realmManager.AddSKUShopList(viewModel.ProductSKUShops);
                        }
                        if (viewModel.MemberList != null)
                        {
                            viewModel._realmManager.DeleteMemberAll();
                            viewModel._realmManager.AddMemberList(viewModel.MemberList);
                        }
                        if (viewModel.BasePromotionList != null)
                        {
                            viewModel._realmManager.DeletePromotionAll();
                            viewModel._realmManager.AddPromotionList(viewModel.BasePromotionList);
                        }
                        if (viewModel.BankAccountList != null)
                        {
                            viewModel._realmManager.DeleteBankAccountAll();
                            viewModel._realmManager.AddBankAccountList(viewModel.BankAccountList);
                        }
                        if (viewModel.OnlinePaymentList != null)
                        {
                            viewModel._realmManager.DeleteOnlinePaymentAll();
                            viewModel._realmManager.AddOnlinePaymentList(viewModel.OnlinePaymentList);
                        }
                        if (viewModel.CreditCardList != null)
                        {
                            viewModel._realmManager.DeleteCreditCardAll();
                            viewModel._realmManager.AddCreditCardTypeList(viewModel.CreditCardList);
                        }
                        if (viewModel.BankList != null)
                        {
                            // The bank list is added without a preceding delete, unlike the other
                            // tables.
                            viewModel._realmManager.AddBankList(viewModel.BankList);
                        }
                        if (viewModel.FoodDeliveryList != null)
                        {
                            viewModel._realmManager.DeleteFoodDeliveryAll();
                            viewModel._realmManager.AddFoodDeliveryList(viewModel.FoodDeliveryList);
                        }
                        if (viewModel.ShopSetting != null)
                        {
                            // Shop settings and staff are stored as single records, each cleared
                            // before it is set.
                            viewModel._realmManager.ClearShop();
                            viewModel._realmManager.SetShop(viewModel.ShopSetting);
                        }
                        if (viewModel.StaffData != null)
                        {
                            viewModel._realmManager.ClearAllStaff();
                            viewModel._realmManager.SetStaff(viewModel.StaffData);
                        }
                        if (viewModel.ExchangeRates != null)
                        {
                            viewModel._realmManager.DeleteExchangeRateAll();
                            viewModel._realmManager.AddExchangeRateList(viewModel.ExchangeRates);
                        }
                        // The cart badge is refreshed on the UI thread only outside kiosk mode and
                        // only when a save ran.
                        if (!viewModel.isKioskMode)
                        {
                            Application.Current.Dispatcher.Invoke(() => { viewModel.SetBadgeCart(); });
                        }
                    }


                    // LoadDataComplete runs on every server-and-sync pass, whether or not the save
                    // ran.
                    Application.Current.Dispatcher.Invoke(() => { viewModel.LoadDataComplete(); });
                }
                else
                {
                    // Realm is read back when the data did not come from the server or offline
                    // sync is off.
                    Application.Current.Dispatcher.Invoke(() => { viewModel.GetDataFromRealm(); });
                }
                // Devices connect after either branch, but only when no step above threw.
                Application.Current.Dispatcher.Invoke(() => { viewModel.ConnectDevicesAfterLoadData(); });
            }
            catch (Exception ex)
            {
                // An exception from any step lands here and skips all steps after it.
                viewModel.isLoadingAdditionalProduct = false;
                viewModel._logError.Error(ex, ex.Message);
                // The raw exception message is shown under a translated title in the shop dialog
                // host.
                Utility.Instance.ShowAlertDialogWithForegroundAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", SHOP_DIALOG_HOST);
            }
        }
    }
}
