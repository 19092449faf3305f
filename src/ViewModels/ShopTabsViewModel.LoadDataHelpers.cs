/*
 * Supports the shop tabs view model's data load. Thin fetch wrappers forward to the repository
 * with the current server-or-offline flag. Indexers group SKUs, relation prices and toppings into
 * dictionaries by id. Completion handlers set the last-update text and sync flags. An offline load
 * ends by filling empty lists from Realm; a server load ends as complete. Other helpers drop a
 * sold serial number locally, rebuild the product group list after a dialog, run device and event
 * setup after loading, and flag products shared by buffet promotions.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.DatabaseServices;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;

namespace solbeto.ViewModels
{
    public partial class ShopTabsViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        /// <summary>
        /// Removes one serial number from the cached product and lowers its stock by one. Only
        /// product.serial_numbers[0] is matched, and spaces and case are ignored, so "AB 12"
        /// matches "ab12". If the product or serial is not found it returns with stock unchanged.
        /// </summary>
        private void ProductSerialNumberPublicAndRefreshDb(Product product)
        {
            int productIndex = BaseProductList.FindIndex(p => p._id.Equals(product._id));

            if (productIndex < 0)
            {
                return;
            }

            // ToList copies the serials only so FindIndex can be used; the copy keeps the same
            // order, so the index is valid for the RemoveAt on the original collection.
            int serialNumberIndex = BaseProductList[productIndex].serial_numbers.ToList().FindIndex(s => s.serial_number.Replace(" ", "").ToLower().Equals(product.serial_numbers[0].serial_number.Replace(" ", "").ToLower()));

            if (serialNumberIndex < 0)
            {
                return;
            }

            // Remove LocalData
            BaseProductList[productIndex].serial_numbers.RemoveAt(serialNumberIndex);

            // Stock Update LocalData
            BaseProductList[productIndex].stock = BaseProductList[productIndex].stock.Subtract(1).ToDouble();
        }

        private void BackupDataComplete()
        {
            notifier.ShowSuccess("DataBackupComplete".Translate() ?? "");
        }

        /// <summary>
        /// Runs after the product group dialog and does nothing unless OK was pressed. It reloads
        /// groups from SQLite and clears the selection when no groups remain or the edited group is
        /// gone. It then appends the add-group entry and, in parent mode with private MQTT
        /// connected, publishes a settings update.
        /// </summary>
        private async void SetProductGroup(IDialogResult r, ProductGroup _productGroup)
        {
            if (r.Result != ButtonResult.OK)
            {
                return;
            }

            List<ProductGroup> dbDetails = await SQLiteHelper.Instance.GetProductGroups();

            ProductGroupList = new ObservableCollection<ProductGroup>(dbDetails);

            // ถ้าไม่มีข้อมูล กลุ่มสินค้าเลย
            if (ProductGroupList.Count == 0)
            {
                SelectedProductGroup = null;
                SequenceGroupDict.Clear();
            }
            else
                if (ProductGroupList.Where(item => item._id.Equals(_productGroup._id)).FirstOrDefault() == null)
                {
                    SelectedProductGroup = null;

                    if (SequenceGroupDict.ContainsKey(_productGroup._id))
                    {
                        SequenceGroupDict.Remove(_productGroup._id);
                    }
                }

            //Max 5 groups
            if (ProductGroupList.Count < 5)
            {
                // Placeholder entry with _id "create" is added only while fewer than five real
                // groups exist, so at most five groups plus this entry are listed.
                ProductGroupList.Add(new ProductGroup() { _id = "create", name = "เพิ่มกลุ่ม" });
            }
            if (isMqttPrivateConected && isParentMode)
            {
                _ea.GetEvent<MQTTSettingUpdateSentEvent>().Publish();
            }
        }

        /// <summary>
        /// Each fetch wrapper passes isFetchDataFromServer so the repository chooses server or
        /// local data, and returns the task without awaiting it.
        /// </summary>
        private Task<List<Member>> FetchMembers(bool cachingEnable, bool forceSaveCache)
        {
            return _repository.LoadMembersAsync(isFetchDataFromServer, cachingEnable, forceSaveCache);
        }

        /// <summary>
        /// Shop, promotion and topping fetches pass a fixed false where the member and category
        /// fetches pass cachingEnable.
        /// </summary>
        private Task<Shop> FetchShop(bool forceSaveCache)
        {
            return _repository.LoadShopAsync(isFetchDataFromServer, false, forceSaveCache);
        }

        private Task<InfoResponse<Staff>> FetchStaff()
        {
            return _repository.LoadStaffAsync(isFetchDataFromServer);
        }

        private Task<List<Promotion>> FetchPromotions(bool forceSaveCache)
        {
            return _repository.LoadPromotionsForShopAsync(isFetchDataFromServer, false, forceSaveCache);
        }

        private Task<List<Category>> FetchCategories(bool cachingEnable, bool forceSaveCache)
        {
            return _repository.LoadCategoriesAsync(isFetchDataFromServer, cachingEnable, forceSaveCache);
        }

        private Task<List<ProductTopping>> FetchProductToppings(bool forceSaveCache)
        {
            return _repository.LoadProductToppingsAsync(isFetchDataFromServer, false, forceSaveCache);
        }

        private Task<ShopCurrency> FetchShopCurrency(string dbName)
        {
            return _repository.LoadShopCurrencyAsync(isFetchDataFromServer, dbName);
        }

        private Task<List<RelationPrice>> FetchRelationPrices(bool cachingEnable, bool forceSaveCache)
        {
            return _repository.LoadProductRelationPriceAsync(isFetchDataFromServer, cachingEnable, forceSaveCache);
        }

        private Task<InfoResponseList<ProductSKUList>> FetchSkus(bool cachingEnable, bool forceSaveCache)
        {
            // An extra fixed false goes before forceSaveCache in the SKU call.
            return _repository.LoadSkusWithPaginationAsync(isFetchDataFromServer, cachingEnable, false, forceSaveCache);
        }

        private Task<InfoResponseList<MerchantFeeData>> FetchMerchantFees(bool cachingEnable, bool forceSaveCache)
        {
            // Merchant fees are the only fetch here that does not pass isFetchDataFromServer.
            return _repository.LoadMerchantFeesAsync(cachingEnable, forceSaveCache);
        }

        /// <summary>
        /// Groups SKUs by product_id: the first SKU for an id creates the list and later ones are
        /// appended, so two SKUs with product_id "p1" give one entry holding both.
        /// </summary>
        private void AddProductSKUToDict(ProductSKUList sku)
        {
            if (ProductSKUDict.ContainsKey(sku.product_id))
            {
                ProductSKUDict[sku.product_id].Add(sku);
                return;
            }

            ProductSKUDict.Add(sku.product_id, new List<ProductSKUList>() { sku });
        }

        /// <summary>
        /// Fills two maps. One maps a child product id to its parent id, and the first pair seen
        /// wins. The other maps a parent id to its child products, and every entry is appended.
        /// </summary>
        private void AddRelationPriceToDict(RelationPrice relationPrice)
        {
            if (!RelationPriceParentDict.ContainsKey(relationPrice.product._id))
            {
                RelationPriceParentDict.Add(relationPrice.product._id, relationPrice.parent_product_id);
            }

            if (RelationPriceDict.ContainsKey(relationPrice.parent_product_id))
            {
                RelationPriceDict[relationPrice.parent_product_id].Add(relationPrice.product);
                return;
            }

            RelationPriceDict.Add(relationPrice.parent_product_id, new List<RelationPriceProduct>() { relationPrice.product });
        }

        /// <summary>
        /// Groups toppings by their category id, creating the list on first sight.
        /// </summary>
        private void AddToppingToDict(ProductTopping topping)
        {
            if (ToppingDict.ContainsKey(topping.category._id))
            {
                ToppingDict[topping.category._id].Add(topping);
                return;
            }

            ToppingDict.Add(topping.category._id, new List<ProductTopping>() { topping });
        }

        /// <summary>
        /// Marks a successful load: last update is now, with the translated "recently updated"
        /// text.
        /// </summary>
        private void LoadDataComplete()
        {
            LastUpdate = DateTime.Now; // datatime update เป็น update ตามปัจจุบัน
            LastUpdateText = "DataRecentlyUpdated".Translate() ?? ""; // Context " ข้อมูลอัปเดตล่าสุด "
            isSyncBackupComplete = true;
            isLoadDataFailed = false;
        }

        /// <summary>
        /// Sets the same time and flags as a success but shows text asking the user to press
        /// update; isLoadDataFailed is left false.
        /// </summary>
        private void LoadDataFailed()
        {
            LastUpdate = DateTime.Now;

            LastUpdateText = "PressUpdateData".Translate() ?? "";
            isSyncBackupComplete = true;
            isLoadDataFailed = false;
        }

        /// <summary>
        /// Ends a load that wrote nothing to Realm. A server load keeps the server's lists. An
        /// offline load reads back from Realm each list PrepareDataAsync stores there that the
        /// load left empty, and asks for an update once back online.
        /// </summary>
        private void GetDataFromRealm()
        {
            if (isFetchDataFromServer)
            {
                LoadDataComplete();
                return;
            }

            // Keeps a list that already has items and otherwise reads it from Realm. An empty
            // MemberList is replaced by GetMemberAll, while one with three members is kept.
            List<T> Stored<T>(List<T> list, Func<List<T>> read) => list != null && list.Count > 0 ? list : read();
            // Categories, relation prices, toppings and SKUs are refilled inline, not through
            // Stored, because they need an ObservableCollection or must also rebuild their
            // dictionaries.
            if (CategoryList == null || CategoryList.Count == 0) CategoryList = new ObservableCollection<Category>(_realmManager.GetCategoryAll());
            if (RelationPriceList == null || RelationPriceList.Count == 0)
            {
                RelationPriceList = _realmManager.GetRelationPriceAll();
                // The relation price dictionaries are rebuilt only when the shop enables relation
                // prices.
                if (ShopSetting.enable_relation_price) RelationPriceList.ForEach(AddRelationPriceToDict);
            }
            BaseProductList = Stored(BaseProductList, _realmManager.GetProductAll);
            if (ToppingList == null || ToppingList.Count == 0)
            {
                ToppingList = _realmManager.GetProductToppingAll();
                ToppingList.ForEach(AddToppingToDict);
            }
            if (ProductSKUShops == null || ProductSKUShops.Count == 0)
            {
                ProductSKUShops = _realmManager.GetSKUShops();
                // Only SKUs with has_resource and a ref_product_id that is set and not "-1" are
                // indexed; ProductSKUShops still holds all of them.
                ProductSKUShops.Where(sku => sku.has_resource && sku.ref_product_id != null && !sku.ref_product_id.Equals("-1")).ToList().ForEach(AddProductSKUToDict);
            }
            MemberList = Stored(MemberList, _realmManager.GetMemberAll);
            BasePromotionList = Stored(BasePromotionList, _realmManager.GetPromotionAll);
            BankAccountList = Stored(BankAccountList, _realmManager.GetBankAccountAll);
            OnlinePaymentList = Stored(OnlinePaymentList, _realmManager.GetOnlinePaymentAll);
            CreditCardList = Stored(CreditCardList, _realmManager.GetCreditCardTypeAll);
            BankList = Stored(BankList, _realmManager.GetBankAll);
            FoodDeliveryList = Stored(FoodDeliveryList, _realmManager.GetFoodDeliveryAll);
            ExchangeRates = Stored(ExchangeRates, _realmManager.GetExchangeRateAll);
            // An offline load always ends here, so the user is prompted to update once data can
            // come from the server.
            LoadDataFailed();
        }

        /// <summary>
        /// Unlike LoadDataFailed, this sets isLoadDataFailed to true, enables payment, and uses
        /// fixed Thai text that is not translated.
        /// </summary>
        private void ConnectDBMysqlFailed()
        {
            isSyncBackupComplete = true;
            isEnablePayment = true;
            isLoadDataFailed = true;
            LastUpdateText = "อัปเดตข้อมูลไม่สำเร็จ กรุณาลองใหม่";
        }

        /// <summary>
        /// Being async void, its errors cannot reach the caller, so all of them are caught and
        /// logged. The data size warning is awaited before any device or event step runs.
        /// </summary>
        private async void ConnectDevicesAfterLoadData()
        {
            try
            {
                await ShowWarningOverDataSizeAsync();

                if (SolveNorettings.isOpenMemberViewAutomatic)
                {
                    OnAddMemberToOrder(null, 0);
                }

                ConnectEDCSerialPort();
                ConnectDigitalScaleSerialPort();
                CheckShowCustomerDisplayLCD(false);
                CheckShowAlertSyncTransactionOffline();
                UpdatePauseSaleCount(-1);

                // The menu or dashboard page is opened only when the first tab is selected, and
                // the webview tab is then marked as opened.
                if (SelectedTabIndex == 0)
                {
                    _ea.GetEvent<ShopSentEvent>().Publish(new StringData() { name = "OpenMenu", value = SolveNorettings.isEnableDashboardAsDefaultPage ? "core/dashboard" : "core/menu" });
                    isAlreadyWebviewTab = true;
                }

                // Broadcasts the branch and tax mode, the MQTT settings and the kitchen display
                // list so subscribers refresh with the loaded data.
                _ea.GetEvent<ChangeBranchSentEvent>().Publish(new ChangeBranchData() { shop = ShopSetting, isTaxExclusive = isTaxExclusive });
                _ea.GetEvent<MQTTSettingsUpdateEvent>().Publish();
                _ea.GetEvent<MQTTKitchenDisplayOrderTableAllSentEvent>().Publish(KitchenDisplayList);
            }
            catch (Exception exception)
            {
                _logError.Error(exception, exception.Message);
            }
        }

        /// <summary>
        /// Returns false only when the promotion is outside its active period; otherwise it returns
        /// true. For buffet promotions it also records each input product id against the promotion
        /// id in the shared dictionary.
        /// </summary>
        private bool IsActivePromotion(Promotion promotion, List<Promotion> promotionList)
        {
            if (!ShopHelper.Instance.isInActivePromotionDuration(promotion))
            {
                return false;
            }

            if (promotion.buffetProducts != null && promotion.buffetProducts.Count > 0 && promotion.inputProducts != null)
            {
                Weakly.EnumerableHelper.ForEach(promotion.inputProducts, inputProduct =>
                {
                    // The first buffet to claim an input product owns it; a later buffet with the
                    // same product only triggers the alert and is not recorded.
                    if (!Utility.Instance.BuffetIdAndInputProductIdDict.ContainsKey(inputProduct._id))
                    {
                        Utility.Instance.BuffetIdAndInputProductIdDict.Add(inputProduct._id, promotion._id);
                        return;
                    }

                    string existingPromotionId = Utility.Instance.BuffetIdAndInputProductIdDict[inputProduct._id];
                    // The owning promotion is looked up in promotionList so both titles can be
                    // shown in the alert.
                    Promotion existingPromotion = promotionList.FirstOrDefault(p => p._id.Equals(existingPromotionId));

                    // The alert is not awaited, so checking continues and the promotion still
                    // counts as active.
                    Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), $"สินค้าที่ชื่อว่า \"{inputProduct.name}\" ไม่ควรอยู่ได้เกินหนึ่ง Buffet Promotion\n\n1. \"{existingPromotion.title}\"\n2. \"{promotion.title}\"\n\nกรุณาสร้างสินค้า (ตัวเลือก) แยกของแต่ละ Buffet Promotion", "", SHOP_DIALOG_HOST, null).ConfigureAwait(false);
                });
            }

            return true;
        }
    }
}
