/*
 * Filters, orders and pages the shop's product grid, and handles the product-level dialogs and the
 * temporary-pause schedule. Each product is tested against kiosk visibility, buffet membership,
 * category and search keywords. The matches may be reordered by search relevance or with pinned
 * best sellers first, then cut to LimitDisplayCount and shown in ProductList or, as lightweight
 * ProductLite rows, in ProductLiteList. The topping and category dialogs write their results back
 * onto the bound Product or SelectedCategory. ApplyTempPauseSaleFlags rebuilds not_ready_for_sale
 * from a stored base value plus a per-code pause lookup, and a one-minute dispatcher timer reruns
 * it and refilters whenever a pause state changes.
 */
using Makaretu.Dns;
using solbeto.DatabaseServices;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;
using solbeto.Services;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Dynamic;
using System.Linq;
using System.Net.Http;
using System.Reflection.Emit;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using static System.Net.Mime.MediaTypeNames;

namespace solbeto.ViewModels
{
    public partial class ShopTabsViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        /// <summary>
        /// Opens the topping dialog for one product. On OK it copies the chosen notes, toppings and
        /// price onto this same Product instance and then adds it to the order, passing -2 as the
        /// second argument. On No it removes the product from the order. Products flagged
        /// not_ready_for_sale are stopped with a warning before any dialog opens.
        /// </summary>
        private void OnAddProductToppingToOrder(Product product)
        {
            try
            {
                if (product.not_ready_for_sale)
                {
                    notifier.ShowWarning(StringExtenstions.Translate("NotReadyForSale"));
                    return;
                }
                DialogParameters param = new DialogParameters();
                param.Add("Title", product.name);
                param.Add("SelectedNoteList", product.note_in_order);
                param.Add("SelectedProduct", product);
                param.Add("CategorySort", ShopSetting.category_sort);
                param.Add("ToppingDict", ToppingDict);
                param.Add("isKioskMode", isKioskMode);
                // The full-screen view is used only when the setting equals "FullScreen" exactly,
                // as a case-sensitive Equals. Any other value gets the small view.
                var name = (SolveNorettings.ToppingDisplayLayout.Equals("FullScreen")) ? "ProductToppingView" : "ProductToppingSmallView";

                // Each result key is optional and handled on its own, so the dialog can return
                // notes without toppings or a price.
                _dialogService.ShowDialogSafe(name, param, r =>
                {
                    if (r.Result == ButtonResult.OK)
                    {
                        if (r.Parameters.ContainsKey("SelectedNoteList"))
                        {
                            List<string> si = r.Parameters.GetValue<List<string>>("SelectedNoteList");
                            // Clearing and refilling keeps the existing note_in_order collection
                            // object instead of assigning a new list.
                            product.note_in_order.Clear();
                            si.ForEach(item => { product.note_in_order.Add(item); });
                            product.note_display = string.Join(", ", si);
                        }

                        if (r.Parameters.ContainsKey("SelectedToppingList"))
                        {
                            List<ProductTopping> si = r.Parameters.GetValue<List<ProductTopping>>("SelectedToppingList");
                            product.topping_in_order.Clear();
                            // category_toppings is emptied as well, so after an OK only
                            // topping_in_order holds the selection.
                            product.category_toppings.Clear();

                            si.ForEach(delegate (ProductTopping item) { product.topping_in_order.Add(item); });
                            // A topping named Cheese with stock 2 is shown as "Cheese(2)". A stock
                            // of 1, or any value below 2, shows just "Cheese".
                            List<string> str = si.Select(item => (item.stock > 1) ? $"{item.name}({item.stock})" : item.name).ToList();
                            product.topping_display = string.Join(", ", str);
                        }

                        if (r.Parameters.ContainsKey("NewPrice"))
                        {
                            var newPrice = r.Parameters.GetValue<double>("NewPrice");
                            var totalToppingPrice = r.Parameters.GetValue<double>("TotalToppingPrice");
                            // Rounding is applied only when the product has enable_rounding. It
                            // uses the shop's order price rounding rule and value; otherwise the
                            // dialog price is used as is.
                            var adjustNewPrice = (product.enable_rounding) ? Utility.Instance.AdjustRoundingNumber(newPrice, SolveNorettings.OrderPriceRoundingRule, SolveNorettings.OrderPriceRoundingRuleValue) : newPrice;

                            product.total_topping_price = totalToppingPrice;
                            product.special_price = adjustNewPrice;
                            product.price = adjustNewPrice;
                            // The snapshot is taken after price is assigned, so
                            // price_before_update equals the new adjusted price.
                            // cost_before_update records the current cost.
                            product.price_before_update = product.price;
                            product.cost_before_update = product.cost;
                        }

                        // A returned OrderStock is passed on as the quantity with false as the
                        // fourth argument. Without it the product is added with quantity 1 and the
                        // default fourth argument.
                        if (r.Parameters.ContainsKey("OrderStock"))
                        {
                            var orderStock = r.Parameters.GetValue<double>("OrderStock");
                            OnAddProductToOrder(product, -2, orderStock, false);
                        }
                        else
                        {
                            OnAddProductToOrder(product, -2, 1);
                        }

                    }
                    else if (r.Result == ButtonResult.No)
                    {
                        OnDeleteOrderByOrder(product);
                    }
                });
            }
            catch (Exception e)
            {
                // The product code and name are appended to the log entry so the failing item can
                // be identified. The user then sees the exception message in an alert on
                // SHOP_DIALOG_HOST.
                _logError.Error(e, e.Message + "\n" + product.code + ": " + product.name);
                Utility.Instance.ShowAlertDialogAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), e.Message, "", SHOP_DIALOG_HOST);
            }
        }

        /// <summary>
        /// Offers the visible categories, the full category list and the current id to the picker.
        /// It does nothing when no category is selected.
        /// </summary>
        private void OnShowCategoryDialog()
        {
            if (SelectedCategory is null) return;
            DialogParameters param = new DialogParameters();
            param.Add("Category", CategoryList.ToList());
            param.Add("AllCategory", _allCategoryList);
            param.Add("CurrentSelectedCategoryId", SelectedCategory._id);
            param.Add("isKioskMode", isKioskMode);

            _dialogService.ShowDialogSafe("ShopCategoryDialogView", param, r =>
            {
                if (r.Result == ButtonResult.OK && r.Parameters.ContainsKey("SelectedCategoryId"))
                {
                    var selectedCategoryId = r.Parameters.GetValue<string>("SelectedCategoryId");
                    // The returned id is looked up only in CategoryList. If it is not there,
                    // FirstOrDefault sets SelectedCategory to null.
                    SelectedCategory = CategoryList.Where(c => c._id.Equals(selectedCategoryId)).FirstOrDefault();
                    SendTrackAnlytics("CategoryDialog", "HeaderView");
                }
            });
        }

        /// <summary>
        /// Widens the display window by LIMIT_DISPLAY and refilters. It does nothing while a
        /// load-more or an additional load is running, when the show-more button is hidden, or when
        /// LimitDisplayCount is negative. A negative value such as -1 means no limit in
        /// sortAndLimit.
        /// </summary>
        public void TryLoadMoreProducts()
        {
            if (isLoadMore || isLoadingAdditionalProduct) return;
            if (!isShowLimitDisplayCountButton) return;
            if (LimitDisplayCount < 0) return;
            isLoadMore = true;
            // Both flags are set before the refilter starts, so they are already visible to it.
            // isLoadMore is not cleared anywhere in this method.
            _appendRequested = true;
            LimitDisplayCount += LIMIT_DISPLAY;
            OnFilterChangedAsync();
            SendTrackAnlytics("LimitDisplayCount", "FooterView");
        }

        /// <summary>
        /// Two products are the same if they are the same reference or share an _id. Two nulls
        /// count as the same through ReferenceEquals.
        /// </summary>
        private static bool IsSameProduct(Product a, Product b)
            => ReferenceEquals(a, b) || (a != null && b != null && a._id == b._id);

        private static bool IsSameProductLite(ProductLite a, ProductLite b)
            => ReferenceEquals(a, b) || (a != null && b != null && a._id == b._id);

        /// <summary>
        /// TotalFilteredCount is taken before any limit, so it counts every match, not just the
        /// rows shown. The IList cast enumerates the input only once and copies it only when it is
        /// not already a list.
        /// </summary>
        private void ShowProductWindow(IEnumerable<Product> filtered, string sortKey, bool isLite = false)
        {
            var list = filtered as IList<Product> ?? filtered.ToList();
            TotalFilteredCount = list.Count;
            if (isLite)
            {
                // The lite path sorts, applies LimitDisplayCount and converts to ProductLite in
                // one step. It then returns, so the promotion mapping below runs only for full
                // Product rows.
                var liteSorted = sortAndLimit(list, sortKey, LimitDisplayCount);
                if (_isAppendLoad)
                {
                    ProductLiteList.AppendOrClearAddRange(liteSorted, IsSameProductLite);
                }
                else
                {
                    ProductLiteList.ClearAddRange(liteSorted);
                }
                return;
            }
            if (_isAppendLoad)
            {
                ProductList.AppendOrClearAddSortRange(list, sortKey, LimitDisplayCount, IsSameProduct);
            }
            else
            {
                ProductList.ClearAddSortRange(list, sortKey, LimitDisplayCount);
            }

            // Runs on a copy of the displayed ProductList after it has been filled, covering both
            // the append and the rebuild branch.
            MappingHasPromotionInProductList(ProductList.ToList(), false);
        }

        /// <summary>
        /// Shows the detail panel by setting OrderSelectedIndex to 1. The base record is matched by
        /// _id in BaseProductList. If none matches, SelectedProductBaseDetail keeps its previous
        /// value.
        /// </summary>
        private void OnViewProductDetail(Product product)
        {
            SelectedProductDetail = product;
            OrderSelectedIndex = 1;

            var baseProduct = BaseProductList.Where(item => item._id.Equals(product._id)).FirstOrDefault();
            if (baseProduct is not null)
            {
                SelectedProductBaseDetail = baseProduct;
            }
            SendTrackAnlytics("ViewProductDetail", "ProductItemView");
        }

        /// <summary>
        /// When false (default): all space-separated terms must each match (AND).
        /// When true: the full phrase must appear contiguously across name / code / barcode / serial.
        /// Persisted in <see cref="ExtraSettings.isEnableExactProductSearch"/>.
        /// </summary>
        public bool IsExactSearchEnabled
        {
            get => _isExactSearchEnabled;
            set => SetProperty(ref _isExactSearchEnabled, value);
        }

        /// <summary>
        /// Toggles exact-phrase product search.
        /// </summary>
        public DelegateCommand ToggleExactProductSearchCommand
            => _toggleExactProductSearchCommand ??= new DelegateCommand(async () => await OnToggleExactProductSearch());

        private async Task OnToggleExactProductSearch()
        {
            // The flag flips before anything is saved, so the UI and the refilter use the new mode
            // even if saving fails.
            IsExactSearchEnabled = !IsExactSearchEnabled;

            try
            {
                // A missing ExtraSettingsObj is replaced by a new ExtraSettings. The change is
                // saved under the "extraSettings" field from SolveNorettings.extraSettings after
                // the object is assigned.
                var es = SolveNorettings.ExtraSettingsObj ?? new ExtraSettings();
                es.isEnableExactProductSearch = IsExactSearchEnabled;
                SolveNorettings.ExtraSettingsObj = es;
                await SQLiteHelper.Instance.UpdateField("extraSettings", SolveNorettings.extraSettings);
            }
            catch (Exception ex)
            {
                // A save failure is only logged. The refilter and the toast below still run.
                Serilog.Log.Error(ex, "Failed to persist isEnableExactProductSearch");
            }

            OnFilterChangedAsync();

            ToastMessage(
                StringExtenstions.Translate(IsExactSearchEnabled
                    ? "ExactProductSearchEnabledToast"
                    : "ExactProductSearchDisabledToast"),
                true,
                "info");
        }

        /// <summary>
        /// Dispatches between contiguous phrase matching (exact toggle) and AND-of-tokens (default).
        /// </summary>
        private bool FilterSearchTerm(Product product)
        {
            // Exact mode treats the whole lowercased term, spaces included, as one substring. "red
            // tea" matches a product named "Red Tea Large" but not "Tea Red", and whitespace is
            // not collapsed.
            if (IsExactSearchEnabled) return MatchesSearchKeyword(product, SearchTerm.ToLower());

            // A null separator array splits on any whitespace. Each token must match some field,
            // but tokens may match different fields: "red 123" matches a product named Red with
            // code 123.
            var keywords = SearchTerm.ToLower().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            return keywords.All(keyword => MatchesSearchKeyword(product, keyword));
        }

        /// <summary>
        /// True when the search term contains more than one whitespace-separated token. Used
        /// to decide whether the smart-sort relevance pass should kick in.
        /// </summary>
        private bool HasMultiWordSearchTerm()
        {
            // Exact mode never counts as multi-word, so it never triggers the relevance pass.
            // "green tea" gives two tokens and returns true; " tea " gives one and returns false.
            if (string.IsNullOrWhiteSpace(SearchTerm)) return false;
            if (IsExactSearchEnabled) return false;
            var keywords = SearchTerm.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            return keywords.Length > 1;
        }

        /// <summary>
        /// Normalises a string for search matching: lowercase + collapse whitespace.
        /// Null-safe.
        /// </summary>
        private static string NormalizeForSearchMatch(string value)
        {
            // "  Green   TEA " becomes "green tea". Null, empty and whitespace-only input all
            // become an empty string.
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            var tokens = value.ToLower().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            return string.Join(" ", tokens);
        }

        /// <summary>
        /// Wagner-Fischer Levenshtein distance — iterative DP, O(m*n) time and space.
        /// Inputs are assumed to be already normalised by the caller.
        /// </summary>
        private static int ComputeLevenshteinDistance(string s, string t)
        {
            // When either input is empty, the distance is the other string's length, because every
            // character must be inserted.
            if (string.IsNullOrEmpty(s)) return string.IsNullOrEmpty(t) ? 0 : t.Length;
            if (string.IsNullOrEmpty(t)) return s.Length;

            int m = s.Length;
            int n = t.Length;
            // dp[i, j] holds the edit distance between the first i characters of s and the first j
            // of t. Row 0 and column 0 are pure insertion or deletion counts.
            int[,] dp = new int[m + 1, n + 1];
            for (int i = 0; i <= m; i++) dp[i, 0] = i;
            for (int j = 0; j <= n; j++) dp[0, j] = j;

            for (int i = 1; i <= m; i++)
            {
                for (int j = 1; j <= n; j++)
                {
                    // A cell takes the cheapest of deletion, insertion, or substitution;
                    // substitution is free when the characters are equal. "tea" against "teas"
                    // ends at 1.
                    int cost = (t[j - 1] == s[i - 1]) ? 0 : 1;
                    dp[i, j] = Math.Min(
                        Math.Min(dp[i - 1, j] + 1, dp[i, j - 1] + 1),
                        dp[i - 1, j - 1] + cost);
                }
            }
            return dp[m, n];
        }

        /// <summary>
        /// Sums the index of every search keyword's first occurrence inside the normalised
        /// product name. Tokens that don't appear get <c>text.Length</c> added as a penalty,
        /// so the smallest sum naturally favours products that contain every keyword near the
        /// start of their name. Used as the secondary sort key for multi-keyword searches.
        /// </summary>
        private static int ComputeKeywordPositionScore(string normalizedText, string normalizedSearchTerm)
        {
            // For the name "green tea latte" and the term "tea green", "tea" is at index 6 and
            // "green" at 0, giving 6. The term "tea milk" scores 6 plus 15, the name's length,
            // giving 21.
            if (string.IsNullOrEmpty(normalizedSearchTerm)) return 0;
            // Splitting on a single space is enough because the term is already normalised. The
            // empty-token check skips any empty piece.
            var tokens = normalizedSearchTerm.Split(' ');
            int score = 0;
            foreach (var token in tokens)
            {
                if (string.IsNullOrEmpty(token)) continue;
                // The match is ordinal substring search, so "tea" also matches inside "steam".
                // Both sides are already lowercased.
                int idx = normalizedText.IndexOf(token, StringComparison.Ordinal);
                score += idx >= 0 ? idx : normalizedText.Length;
            }
            return score;
        }

        /// <summary>
        /// Reorders the filtered product list with a deterministic relevance pass for the
        /// multi-keyword case:
        /// <list type="number">
        ///   <item>Sum of keyword positions inside the name (a missing keyword counts as the
        ///         name's length).</item>
        ///   <item>Levenshtein distance between the normalised name and normalised search term
        ///         (lower = closer overall, breaks ties from #1).</item>
        ///   <item>Original index (stable fallback to whatever ordering the DB returned).</item>
        /// </list>
        /// </summary>
        private List<Product> OrderProductsBySearchRelevance(IEnumerable<Product> products)
        {
            // The term is normalised once per call, not once per product. For "green tea", the
            // name "green tea" scores position 6 and distance 0, "green tea latte" scores 6 and
            // distance 6, and "iced green tea" scores 16, so they sort in that order.
            string normalizedSearch = NormalizeForSearchMatch(SearchTerm);

            return products
                .Select((product, originalIndex) => new
                {
                    product,
                    originalIndex,
                    normalizedName = NormalizeForSearchMatch(product.name)
                })
                .Select(x => new
                {
                    x.product,
                    x.originalIndex,
                    position = ComputeKeywordPositionScore(x.normalizedName, normalizedSearch),
                    distance = ComputeLevenshteinDistance(x.normalizedName, normalizedSearch)
                })
                .OrderBy(x => x.position)
                .ThenBy(x => x.distance)
                .ThenBy(x => x.originalIndex)
                .Select(x => x.product)
                .ToList();
        }

        /// <summary>
        /// Per-token matcher — name / code / barcode are matched via substring containment;
        /// serial numbers only count when <see cref="Product.status_serial_number"/> is set.
        /// </summary>
        private bool MatchesSearchKeyword(Product product, string keyword)
        {
            // Name and code are lowercased on every call. The keyword is already lowercased by the
            // callers.
            bool matchesName = product.name.ToLower().Contains(keyword);
            bool matchesCode = product.code.ToLower().Contains(keyword);
            bool matchesBarcode = false;
            // The barcode is checked only when barcode_input_type is 2 and a barcode exists.
            // Spaces are removed first, so a stored "4901 234" matches the keyword "4901234".
            if (product.barcode_input_type == 2 && !string.IsNullOrWhiteSpace(product.barcode_code))
            {
                var normalized = product.barcode_code.Replace(" ", "");
                matchesBarcode = normalized.ToLower().Contains(keyword);
            }
            // Serial numbers count only when status_serial_number is set. A match needs any serial
            // that contains the keyword; a null serial_numbers list gives no match.
            bool matchesSerialNumber = product.status_serial_number
                && (product.serial_numbers?.Where(s => s.serial_number.ToLower().Contains(keyword))?.ToList().Count ?? 0) > 0;
            return matchesName || matchesCode || matchesBarcode || matchesSerialNumber;
        }

        /// <summary>Lightweight-search dispatcher; same exact-vs-AND contract as <see cref="FilterSearchTerm"/>.</summary>
        private bool FilterSearchTermV2(ProductLite product)
        {
            if (IsExactSearchEnabled) return MatchesSearchKeywordLite(product, SearchTerm.ToLower());

            var keywords = SearchTerm.ToLower().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            return keywords.All(keyword => MatchesSearchKeywordLite(product, keyword));
        }

        /// <summary>
        /// Name, code and barcode are tested with the same rules as MatchesSearchKeyword, including
        /// the barcode type check and space removal.
        /// </summary>
        private bool MatchesSearchKeywordLite(ProductLite product, string keyword)
        {
            // ProductLite has no `SerialNumbers` collection, so the lightweight search
            // skips serial-number matching intentionally — only name / code / barcode are considered.
            bool matchesName = product.name.ToLower().Contains(keyword);
            bool matchesCode = product.code.ToLower().Contains(keyword);
            bool matchesBarcode = false;
            if (product.barcode_input_type == 2 && !string.IsNullOrWhiteSpace(product.barcode_code))
            {
                var normalized = product.barcode_code.Replace(" ", "");
                matchesBarcode = normalized.ToLower().Contains(keyword);
            }
            return matchesName || matchesCode || matchesBarcode;
        }

        /// <summary>
        /// Every product passes unless showOnlyBuffet is on and the buffet dictionary exists. In
        /// that case only products whose _id is a key in the dictionary pass.
        /// </summary>
        private bool FilterBuffet(Product product)
        {
            if (Utility.Instance.JoiningBuffetProductsDict is null || !showOnlyBuffet) return true;
            return Utility.Instance.JoiningBuffetProductsDict.ContainsKey(product._id);
        }

        /// <summary>
        /// Checks run in order: hidden in kiosk mode, buffet, category, then search. Any exception
        /// is logged with the product code and name, and the product is excluded instead of the
        /// exception propagating.
        /// </summary>
        private bool FilterCategory(Product product, List<string> categoryIds, bool showCategoryAll = true)
        {
            try
            {
                if (isKioskMode is true && product.hidden_e_menu is true) return false;
                if (!FilterBuffet(product)) return false;
                var includeFilterList = showCategoryAll;

                // With a non-empty categoryIds, the product's category id must be in that list.
                // With an empty list, it must equal the selected category's id. showCategoryAll
                // skips this test entirely.
                if (!showCategoryAll)
                    includeFilterList = (categoryIds.Count > 0) ? categoryIds.Exists(id => id.Equals(product.category._id)) : product.category._id.Equals(SelectedCategory._id);
                // An empty or whitespace search term leaves the category result as the only test.
                if (string.IsNullOrWhiteSpace(SearchTerm) || SearchTerm.Length == 0) return includeFilterList;

                return includeFilterList && FilterSearchTerm(product);
            }
            catch (Exception e)
            {
                _logError.Error(e, e.Message + "\n" + product.code + ": " + product.name);
                return false;
            }
        }

        /// <summary>
        /// Descending on a bool puts best sellers first. The two known keys then order by their
        /// index. Any other key keeps the input order within each group, because OrderByDescending
        /// is stable.
        /// </summary>
        private List<Product> SortPinnedFirst(IEnumerable<Product> list, string sortKey)
        {
            if (sortKey.Equals("global_index"))
            {
                return list
                    .OrderByDescending(product => product.best_selling_product)
                    .ThenBy(product => product.global_index)
                    .ToList();
            }
            if (sortKey.Equals("category_index"))
            {
                return list
                    .OrderByDescending(product => product.best_selling_product)
                    .ThenBy(product => product.category_index)
                    .ToList();
            }
            return list
                .OrderByDescending(product => product.best_selling_product)
                .ToList();
        }

        /// <summary>
        /// The list comes back unchanged when best sellers are off or in kiosk mode.
        /// </summary>
        private (List<Product> products, string sortKey) ApplyPinProductDisplay(List<Product> products, string sortKey, bool scopedSort = false)
        {
            if (!ShopSetting.enable_best_seller || isKioskMode) return (products, sortKey);

            // Display type 0 shows only best sellers. With scopedSort (a list scoped to a category),
            // an empty pinned set falls back to the full list so the grid does not go blank.
            if (PinProductDisplayType == 0)
            {
                var pinned = products.Where(product => product.best_selling_product).ToList();
                if (scopedSort && pinned.Count == 0)
                {
                    return (products, sortKey);
                }
                return (pinned, sortKey);
            }

            // Any display type other than 0 sorts pinned products first and returns an empty sort
            // key. sortAndLimit only sorts on the two index keys, so it keeps this pinned-first
            // order.
            return (SortPinnedFirst(products, sortKey), "");
        }

        private ProductLite GetNewProductLite(string baseImageURL, Product item)
        {
            // The image is empty when display_mode is 2 or the product has no image. Otherwise it
            // is the base URL plus DBName, "/product/" and the file name.
            string productImage = (item.display_mode == 2 || string.IsNullOrWhiteSpace(item.image)) ? "" : baseImageURL + SolveNorettings.DBName + "/product/" + item.image;
            return new ProductLite
            {
                _id = item._id,
                code = item.code,
                barcode_code = item.barcode_code,
                barcode_input_type = item.barcode_input_type,
                index = item.index,
                image = productImage,
                name = item.name,
                price = GetProductPriceAndSymbol(item),
                stock = item.stock,
                attribute_status = item.attribute_status,
                color_code = item.color_code,
                display_mode = item.display_mode,
                not_ready_for_sale = item.not_ready_for_sale,
                isTempPauseSale = item.isTempPauseSale,
                best_selling_product = item.best_selling_product,
                selected_stock = item.selected_stock.ToString("#,##0.###"),
                show_view_selected = item.show_view_selected,
            };
        }

        private List<ProductLite> sortAndLimit(IEnumerable<Product> list, string sortKey, int limit)
        {
            // The base image URL is read once and reused for every row.
            var baseImageURL = Utility.Instance.GetBaseImageURL();
            List<ProductLite> productLiteList = new List<ProductLite>();

            if (sortKey.Equals("global_index"))
            {
                list = list.OrderBy(i => i.global_index).ToList();
            }
            else if (sortKey.Equals("category_index"))
            {
                list = list.OrderBy(i => i.category_index).ToList();
            }

            // A limit of -1 converts every product. Any other value goes through Take, so 0 or
            // another negative number yields an empty list.
            if (limit == -1)
            {
                foreach (var item in list)
                {
                    ProductLite productLite = GetNewProductLite(baseImageURL, item);

                    productLiteList.Add(productLite);
                }
            }
            else
            {
                foreach (var item in list.Take(limit).ToList())
                {
                    ProductLite productLite = GetNewProductLite(baseImageURL, item);
                    productLiteList.Add(productLite);
                }
            }

            return productLiteList;
        }

        private string GetProductPriceAndSymbol(Product product)
        {
            // Attribute (SKU) products show "SKU" instead of a price. Other products show the
            // formatted price, followed by "N" when exclude_vat is set.
            var tGain = product.exclude_vat ? "N" : "";
            return product.attribute_status ? "SKU" : Utility.Instance.DisplayCurrencyType(product.price, DisplayCurrencyType.symbol) + tGain;
        }

        /// <param name="captureServerValue">
        /// True after each cloud sync — snapshot server truth into notReadyForSaleBase.
        /// False on product-page refresh / timer — preserve existing base, no DB read here.
        /// </param>
        /// <returns>True if any product's effective pause state changed (UI must refresh).</returns>
        private bool ApplyTempPauseSaleFlags(IEnumerable<Product> products, bool captureServerValue)
        {
            // Null input changes nothing and reports no change.
            if (products == null) return false;

            var pausedByCode = Utility.Instance.PausedScheduleByCode;
            bool noPauseRows = pausedByCode == null || pausedByCode.Count == 0;

            // _tempPauseFlagsApplied records whether the previous run left any product paused.
            // When the pause list is empty and nothing is still paused, there is nothing to set or
            // clear. After the last pause is removed, one more full pass runs to clear the flags.
            if (noPauseRows && !_tempPauseFlagsApplied)
            {
                return false;
            }

            bool anyChanged = false;
            bool anyPaused = false;

            foreach (var product in products)
            {
                if (product == null) continue;

                // With captureServerValue, the current not_ready_for_sale is saved as the base
                // before it is overwritten. Otherwise the earlier base is reused. With base false,
                // an active pause makes not_ready_for_sale true, and once the pause ends it
                // returns to false.
                if (captureServerValue)
                    product.not_ready_for_sale_base = product.not_ready_for_sale;

                bool isPausedActive = false;
                // Pauses are looked up by product code, so a product with no code is never paused.
                if (!noPauseRows && !string.IsNullOrEmpty(product.code) &&
                    pausedByCode.TryGetValue(product.code, out var pauseRow))
                {
                    isPausedActive = Utility.Instance.IsTempPauseActiveNow(pauseRow);
                }

                // Only a change in isTempPauseSale counts as a change. That result decides whether
                // the timer tick refilters.
                if (product.isTempPauseSale != isPausedActive)
                    anyChanged = true;

                product.isTempPauseSale = isPausedActive;
                product.not_ready_for_sale = product.not_ready_for_sale_base || isPausedActive;

                if (isPausedActive) anyPaused = true;
            }

            _tempPauseFlagsApplied = anyPaused;
            return anyChanged;
        }

        /// <summary>
        /// The timer and its Tick handler are set up only once; later calls just start it again.
        /// DispatcherTimer ticks on the dispatcher of the thread that created it, once a minute.
        /// </summary>
        private void StartTempPauseScheduleTimer()
        {
            if (_tempPauseScheduleTimer == null)
            {
                _tempPauseScheduleTimer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromMinutes(1),
                };
                _tempPauseScheduleTimer.Tick += TempPauseScheduleTimer_Tick;
            }
            _tempPauseScheduleTimer.Start();
        }

        /// <summary>
        /// The timer runs only while some temporary pause is scheduled. Otherwise it is stopped if
        /// it exists.
        /// </summary>
        private void UpdateTempPauseScheduleTimer()
        {
            if (Utility.Instance.HasScheduledTempPause)
                StartTempPauseScheduleTimer();
            else
                _tempPauseScheduleTimer?.Stop();
        }

        /// <summary>
        /// Reapplies pause flags without recapturing the base values and refilters only when a flag
        /// changed. Exceptions are logged so they do not escape the timer callback.
        /// </summary>
        private void TempPauseScheduleTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                if (BaseProductList == null || !Utility.Instance.HasScheduledTempPause)
                    return;

                if (ApplyTempPauseSaleFlags(BaseProductList, captureServerValue: false))
                    OnFilterChangedAsync();
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
            }
        }
    }

}
