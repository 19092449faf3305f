/*
 * Backs a Prism dialog where the user picks one option from each attribute level of a product,
 * which identifies a single SKU, and then picks a quantity. The dialog returns a copy of the
 * product narrowed to that SKU. OnDialogOpened takes the product, the shop settings and a
 * dictionary of SKU lists keyed by product id from the dialog parameters, then resets the
 * selection state and calls LoadData. LoadData gives each SKU a search key and remaining stock,
 * and gives each option a stock total. OnSelectAttribute keeps at most one choice per level; when
 * every level has a choice, it joins the chosen ids in level order and looks up the SKU with that
 * search key. The quantity commands do nothing until a SKU has matched, and OnSubmit closes the
 * dialog with the cloned product under "SelectedProduct".
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.AppCenter.Analytics;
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


#endregion

namespace solbeto.ViewModels
{
    /// <summary>
    /// Selection state lives in bindable properties, and the commands change it; SubmitCommand is
    /// the only path that returns a product to the caller.
    /// </summary>
    public class ProductSKUViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Host name passed to Utility.Instance.ShowAlertDialogAsync so that alerts from this view
        /// model open inside this dialog's own dialog host.
        /// </summary>
        private const string PRODUCT_SKU_DIALOG_HOST = "ProductSKUDialogHost";

        private readonly IDialogService _dialogService;
        /// <summary>
        /// Created on first read and cached in _closeDialogCommand; it closes with Cancel, just as
        /// CancelCommand does.
        /// </summary>
        public DelegateCommand CloseDialogCommand =>
            _closeDialogCommand ?? (_closeDialogCommand = new DelegateCommand(ExecuteCloseDialogCommand));

        private void ExecuteCloseDialogCommand()
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }

        private string _title = "";
        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        private bool _isLoading = false;

        public bool isLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        private bool _hideRightLargeImageColumn = false;
        public bool hideRightLargeImageColumn
        {
            get => _hideRightLargeImageColumn;
            set => SetProperty(ref _hideRightLargeImageColumn, value);
        }

        private bool _isLandscapeLayout = false;

        public bool isLandscapeLayout
        {
            get => _isLandscapeLayout;
            set => SetProperty(ref _isLandscapeLayout, value);
        }

        private bool _isKioskMode = false;

        public bool isKioskMode
        {
            get => _isKioskMode;
            set => SetProperty(ref _isKioskMode, value);
        }


        /// <summary>
        /// Product _id mapped to that product's SKU list; LoadData edits the lists held here
        /// directly, since it works on the same List instances.
        /// </summary>
        private Dictionary<string, List<ProductSKUList>> _productSKUDict = null;

        public Dictionary<string, List<ProductSKUList>> ProductSKUDict
        {
            get => _productSKUDict;
            set => SetProperty(ref _productSKUDict, value);
        }

        private ObservableCollection<ProductSKUList> _productSKUList = null;

        public ObservableCollection<ProductSKUList> ProductSKUList
        {
            get => _productSKUList;
            set => SetProperty(ref _productSKUList, value);
        }

        private ObservableCollection<ProductAttribute> _productAttributeList = null;

        public ObservableCollection<ProductAttribute> ProductAttributeList
        {
            get => _productAttributeList;
            set => SetProperty(ref _productAttributeList, value);
        }

        private ObservableCollection<ProductAttributeChild> _selectedAttributeChildCollection = null;

        public ObservableCollection<ProductAttributeChild> SelectedAttributeChildCollection
        {
            get => _selectedAttributeChildCollection;
            set => SetProperty(ref _selectedAttributeChildCollection, value);
        }

        private List<ProductAttributeChild> _selectedAttributeChild = null;

        public List<ProductAttributeChild> SelectedAttributeChild
        {
            get => _selectedAttributeChild;
            set => SetProperty(ref _selectedAttributeChild, value);
        }

        private bool _isSelectedAttributeComplete = false;

        public bool isSelectedAttributeComplete
        {
            get => _isSelectedAttributeComplete;
            set => SetProperty(ref _isSelectedAttributeComplete, value);
        }

        /// <summary>
        /// Stock of the matched SKU, or 0 when no SKU matches; it caps the quantity unless
        /// ShopSetting.show_out_of_stock is true.
        /// </summary>
        private double _productSKUCount = 0;

        public double ProductSKUCount
        {
            get => _productSKUCount;
            set => SetProperty(ref _productSKUCount, value);
        }

        /// <summary>
        /// Quantity the user wants of the matched SKU; it starts at 1 and goes back to 1 on every
        /// attribute tap.
        /// </summary>
        private double _selectedProductSKUCount = 1;

        public double SelectedProductSKUCount
        {
            get => _selectedProductSKUCount;
            set => SetProperty(ref _selectedProductSKUCount, value);
        }


        private ProductSKUList _selectedProductSKU = null;

        public ProductSKUList SelectedProductSKU
        {
            get => _selectedProductSKU;
            set => SetProperty(ref _selectedProductSKU, value);
        }

        private Product _selectedProduct = null;

        public Product SelectedProduct
        {
            get => _selectedProduct;
            set => SetProperty(ref _selectedProduct, value);
        }

        private Shop _shopSetting = null;

        public Shop ShopSetting
        {
            get => _shopSetting;
            set => SetProperty(ref _shopSetting, value);
        }

        public DelegateCommand CancelCommand { get; private set; }
        public DelegateCommand SubmitCommand { get; private set; }
        public DelegateCommand AddStockSKUCommand { get; private set; }
        public DelegateCommand AddStockSKUByNumpadCommand { get; private set; }
        public DelegateCommand MinusStockSKUCommand { get; private set; }
        public DelegateCommand<ProductAttributeChild> SelectAttributeCommand { get; private set; }

        private readonly IShopsRepository _repository;
        private DelegateCommand _closeDialogCommand;
        public event Action<IDialogResult> RequestClose;

        public ProductSKUViewModel(IDialogService dialogService, IShopsRepository repository)
        {
            _dialogService = dialogService;
            _repository = repository;

            CancelCommand = new DelegateCommand(OnCancel);
            // Submit is enabled only while isSelectedAttributeComplete is true; OnSelectAttribute
            // raises CanExecuteChanged after it updates that flag.
            SubmitCommand = new DelegateCommand(OnSubmit, OnCanExecute);
            AddStockSKUCommand = new DelegateCommand(OnAddStockSKU);
            AddStockSKUByNumpadCommand = new DelegateCommand(OnAddStockSKUByNumpad);
            MinusStockSKUCommand = new DelegateCommand(OnMinusStockSKU);
            SelectAttributeCommand = new DelegateCommand<ProductAttributeChild>(OnSelectAttribute);

            // Gives bindings empty, non-null collections before the dialog opens; OnDialogOpened
            // sets the same starting values again before LoadData.
            ProductSKUList = new ObservableCollection<ProductSKUList>();
            ProductAttributeList = new ObservableCollection<ProductAttribute>();
            SelectedAttributeChild = new List<ProductAttributeChild>();
            SelectedAttributeChildCollection = new ObservableCollection<ProductAttributeChild>();
            isSelectedAttributeComplete = false;
            ProductSKUCount = 0;
            SelectedProductSKUCount = 1;
        }

        private bool OnCanExecute()
        {
            return isSelectedAttributeComplete;
        }

        /// <summary>
        /// Runs as async void, so its own try/catch handles every failure and shows the message as
        /// an alert, because the caller never awaits it.
        /// </summary>
        private async void LoadData()
        {
            try
            {
                var tmp = SelectedProduct;
                if (ProductSKUDict.ContainsKey(tmp._id))
                {
                    var tmpskuList = ProductSKUDict[tmp._id];

                    var attributes = tmp.attribute;
                    // Sets each SKU's stock to stock_balance minus stock of the SKU with the same
                    // _id in the product's sku_list; for example, balance 10 and stock 3 give 7.
                    var tmpSelectedSKUList = SelectedProduct.sku_list.ToList();
                    tmpskuList.ForEach(item =>
                    {
                        tmpSelectedSKUList.ForEach(selectedSKU =>
                        {
                            if (item._id.Equals(selectedSKU._id))
                                item.stock = (selectedSKU.stock_balance.Subtract(selectedSKU.stock)).ToDouble();
                        });
                        // Joins the SKU's option ids with "-" in the order the options are stored,
                        // so options "a" and "b" give the search key "a-b"; the first id is taken
                        // alone because the seed is empty.
                        var key = item.options.Aggregate("", (pre, current) =>
                            string.IsNullOrWhiteSpace(pre) ? current._id : $"{pre}-{current._id}");
                        item.search_key = key;
                    });
                    ProductSKUList = new ObservableCollection<ProductSKUList>(tmpskuList);

                    // An option's level is its attribute's index in the product's attribute list.
                    // Its total is the summed stock of visible SKUs whose search_key contains the
                    // option's id. For example, visible SKUs "a-b" (stock 7) and "c-b" (stock 2)
                    // give option "b" a total of 9.
                    attributes.Select((value, index) => new { value, index }).ToList().ForEach(attribute =>
                    {
                        attribute.value.child.ToList().ForEach(child =>
                        {
                            child.level = attribute.index;
                            var sum = ProductSKUList.Aggregate(decimal.Zero, (pre, current) =>
                            {
                                var hasOption = current.search_key.IndexOf(child._id);
                                if (hasOption > -1 && current.visible)
                                    return pre.Addition(current.stock);
                                else
                                    return pre.Addition(0d);
                            });
                            child.total = sum.ToDouble();
                        });
                    });
                    ProductAttributeList = new ObservableCollection<ProductAttribute>(attributes);
                    HideLoading();
                }
                else
                {
                    // The product's id is not in ProductSKUDict, so the lists stay empty and an
                    // alert made of a fixed prefix plus the product name is shown.
                    ShowAlertMessage("ไม่พบสินค้า SKU " + tmp.name, "DialogConfirmErrorCommonTitle".Translate());
                }
            }
            catch (Exception e)
            {
                // Waits 300 ms before the error alert is shown.
                await Task.Delay(300);
                ShowAlertMessage(e.Message, "DialogConfirmErrorCommonTitle".Translate());
            }
        }

        /// <summary>
        /// Tapping an option that is already chosen removes it. Tapping another option on a level
        /// that already has a choice replaces that choice; otherwise the option is added. This
        /// keeps at most one option per level.
        /// </summary>
        private void OnSelectAttribute(ProductAttributeChild attributeChild)
        {
            var mapAttributeList = ProductAttributeList.Count;
            var index = SelectedAttributeChild.FindIndex(item => item._id.Equals(attributeChild._id));
            if (index > -1)
            {
                SelectedAttributeChild.RemoveAt(index);
            }
            else
            {
                var indexByLevel = SelectedAttributeChild.FindIndex(item => item.level == attributeChild.level);
                if (indexByLevel > -1)
                {
                    SelectedAttributeChild[indexByLevel] = attributeChild;
                }
                else
                {
                    SelectedAttributeChild.Add(attributeChild);
                }
            }

            // Sorting by level puts the key's ids in attribute order, so a SKU matches only when
            // its options are stored in that same order.
            var sortedChild = SelectedAttributeChild.OrderBy(item => item.level).ToList();
            // The selection is complete only when there is one choice for each attribute. For
            // example, with color at level 0 and size at level 1, picking size and then color
            // still builds "colorId-sizeId".
            if (SelectedAttributeChild.Count == mapAttributeList)
            {
                var findKey = sortedChild.Aggregate("", (pre, current) =>
                    string.IsNullOrWhiteSpace(pre) ? current._id : $"{pre}-{current._id}");

                // Looks for the first SKU whose search_key equals the built key exactly; when none
                // matches, the selection counts as incomplete and the SKU and stock are cleared.
                var findSelectedSKu = ProductSKUList.ToList().FindIndex(item =>
                    !string.IsNullOrWhiteSpace(item.search_key) && item.search_key.Equals(findKey));
                if (findSelectedSKu > -1)
                {
                    isSelectedAttributeComplete = true;
                    ProductSKUCount = ProductSKUList[findSelectedSKu].stock;
                    SelectedProductSKU = ProductSKUList[findSelectedSKu];
                }
                else
                {
                    isSelectedAttributeComplete = false;
                    ProductSKUCount = 0;
                    SelectedProductSKU = null;
                }
            }
            else
            {
                isSelectedAttributeComplete = false;
                ProductSKUCount = 0;
                SelectedProductSKU = null;
            }
            
            // Updates whether Submit is enabled, now that isSelectedAttributeComplete may have
            // changed.
            SubmitCommand.RaiseCanExecuteChanged();


            SelectedProductSKUCount = 1;
            // A new collection is assigned rather than the old one edited, so the property setter
            // raises a change notice for bound views.
            SelectedAttributeChildCollection = new ObservableCollection<ProductAttributeChild>(SelectedAttributeChild);
        }

        /// <summary>
        /// Lowers the quantity by 1 but never below 1: 3 becomes 2, and 1 stays 1.
        /// </summary>
        private void OnMinusStockSKU()
        {
            if (!isSelectedAttributeComplete)
            {
                return;
            }

            if (SelectedProductSKUCount > 1)
                SelectedProductSKUCount = SelectedProductSKUCount.Subtract(1).ToDouble();
        }

        /// <summary>
        /// Opens the numpad dialog with the current quantity and type SKUQty; the returned value is
        /// applied only when the numpad closes with OK.
        /// </summary>
        private void OnAddStockSKUByNumpad()
        {
            if (!isSelectedAttributeComplete)
            {
                return;
            }
            DialogParameters parameters = new DialogParameters();
            parameters.Add("Title", "จำนวนสินค้า");
            parameters.Add("ValueNumpad", SelectedProductSKUCount);
            parameters.Add("NumpadType", NumpadType.SKUQty);
            _dialogService.ShowDialogSafe("NumpadView", parameters, r =>
            {
                if (r.Result == ButtonResult.OK)
                {
                    var value = r.Parameters.GetValue<double>("ValueNumpad");
                    // With show_out_of_stock off, the entered value is clamped to the range 1 to
                    // ProductSKUCount. With it on, only the lower bound of 1 applies.
                    if (value <= 0)
                    {
                        // Zero or a negative entry resets the quantity to 1.
                        SelectedProductSKUCount = 1;
                        return;
                    }

                    // For example, with 5 in stock and show_out_of_stock false, an entry of 8
                    // becomes 5.
                    if (value > ProductSKUCount && !ShopSetting.show_out_of_stock)
                    {
                        SelectedProductSKUCount = ProductSKUCount;
                        return;
                    }

                    SelectedProductSKUCount = value;
                }
            });
        }

        /// <summary>
        /// Raises the quantity by 1 only if the result stays within ProductSKUCount, or if
        /// show_out_of_stock is true. With 5 in stock, a quantity of 5 stays at 5.
        /// </summary>
        private void OnAddStockSKU()
        {
            if (!isSelectedAttributeComplete)
            {
                return;
            }

            if ((SelectedProductSKUCount + 1 <= ProductSKUCount) || ShopSetting.show_out_of_stock)
                SelectedProductSKUCount = SelectedProductSKUCount.Addition(1).ToDouble();
        }

        /// <summary>
        /// Returns stock_balance from the product's sku_list entry that has the same _id. If there
        /// is no such entry, it returns the SKU's own stock, which LoadData may already have set to
        /// the remaining amount.
        /// </summary>
        private double FindStockBalance(ProductSKUList attribute)
        {
            var findSKUIndx = SelectedProduct.sku_list.ToList().FindIndex(item => item._id.Equals(attribute._id));
            if (findSKUIndx > -1)
            {
                return SelectedProduct.sku_list[findSKUIndx].stock_balance;
            }

            return attribute.stock;
        }

        /// <summary>
        /// Does nothing unless a SKU is matched. The values it changes are those returned by
        /// ObjectCopier.Clone, not SelectedProductSKU or SelectedProduct. The product copy takes
        /// the chosen quantity as stock, and the SKU's price as both price and special_price.
        /// </summary>
        private void OnSubmit()
        {
            if (SelectedProductSKU != null)
            {
                var clonedSKU = ObjectCopier.Clone(SelectedProductSKU);
                clonedSKU.stock = SelectedProductSKUCount;
                clonedSKU.stock_balance = FindStockBalance(SelectedProductSKU);
                var clonedProduct = ObjectCopier.Clone(SelectedProduct);
                clonedProduct.stock = SelectedProductSKUCount;
                clonedProduct.price = SelectedProductSKU.price;
                clonedProduct.special_price = SelectedProductSKU.price;
                clonedProduct.cost_discount_price = SelectedProductSKU.cost_discount_price;
                clonedProduct.discount_status = SelectedProductSKU.discount_status;
                clonedProduct.discount_type = SelectedProductSKU.discount_type;
                // Copies the SKU's cost only when it is greater than -1; otherwise the product
                // keeps its own cost.
                if (SelectedProductSKU.cost > -1)
                {
                    clonedProduct.cost = SelectedProductSKU.cost;
                }
                // The returned product carries only the chosen SKU in its sku_list.
                clonedProduct.sku_list.Clear();
                clonedProduct.sku_list.Add(clonedSKU);


                var sqliteParameters = new DialogParameters();
                sqliteParameters.Add("SelectedProduct", clonedProduct);
                // Clears the animation flag that OnDialogOpened set to true.
                Utility.Instance.isTemporaryDisableAnimation = false;
                RequestClose?.Invoke(new DialogResult(ButtonResult.OK, sqliteParameters));
            }
        }

        private void OnCancel()
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }

        private void ShowLoading()
        {
            isLoading = true;
        }

        private void HideLoading()
        {
            isLoading = false;
        }

        /// <summary>
        /// Starts the alert without awaiting it, passing an empty third argument and a null last
        /// argument, and shows it in this dialog's host.
        /// </summary>
        private void ShowAlertMessage(string message, string title)
        {
            Utility.Instance.ShowAlertDialogAsync(
                title,
                message,
                "",
                PRODUCT_SKU_DIALOG_HOST,
                null);
        }

        /// <summary>
        /// Sends an analytics event named "ProductSKUView" with EventAction "Navigate";
        /// OnDialogOpened calls it on every opening.
        /// </summary>
        private static void SendTrackNavigateAnlytics()
        {
            var properties = new Dictionary<string, string>
            {
                { "EventAction", "Navigate" }
            };
            Analytics.TrackEvent("ProductSKUView", properties);
        }

        #region IDialogAware

        /// <summary>
        /// The dialog can always be closed.
        /// </summary>
        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
            
        }

        /// <summary>
        /// Parameters must be read before LoadData runs, because LoadData uses SelectedProduct and
        /// ProductSKUDict. The title is built from fixed text plus the app version, and the passed
        /// "Title" value is used only as a signal to set it.
        /// </summary>
        public void OnDialogOpened(IDialogParameters parameters)
        {
            Log.Information(MethodBase.GetCurrentMethod().Name + " " + GetType().Name + "\n");
            Utility.Instance.isTemporaryDisableAnimation = true;
            if (parameters.ContainsKey("Title"))
            {
                Title = "เลือกสินค้า v" + Utility.Instance.Version;
            }

            if (parameters.ContainsKey("isKioskMode"))
            {
                isKioskMode = parameters.GetValue<bool>("isKioskMode");
                // The layout counts as landscape whenever the display is not portrait. The right
                // image column is hidden only in portrait, and only when
                // kioskShowRightToppingSkuImageColumn is off.
                isLandscapeLayout = !Utility.Instance.isPortraitDisplay();
                hideRightLargeImageColumn =
                    !isLandscapeLayout && !Utility.Instance.SolveNorettings.kioskShowRightToppingSkuImageColumn;
            }

            if (parameters.ContainsKey("SelectedProduct"))
            {
                SelectedProduct = parameters.GetValue<Product>("SelectedProduct");
            }

            if (parameters.ContainsKey("ShopSetting"))
            {
                ShopSetting = parameters.GetValue<Shop>("ShopSetting");
            }

            if (parameters.ContainsKey("ProductSKUDict"))
            {
                ProductSKUDict = parameters.GetValue<Dictionary<string, List<ProductSKUList>>>("ProductSKUDict");
            }

            // Clears all selection state, so that LoadData starts from empty lists and Submit
            // starts disabled with a quantity of 1.
            ProductSKUList = new ObservableCollection<ProductSKUList>();
            ProductAttributeList = new ObservableCollection<ProductAttribute>();
            SelectedAttributeChild = new List<ProductAttributeChild>();
            SelectedAttributeChildCollection = new ObservableCollection<ProductAttributeChild>();
            isSelectedAttributeComplete = false;
            ProductSKUCount = 0;
            SelectedProductSKU = null;
            SelectedProductSKUCount = 1;
            LoadData();
            SendTrackNavigateAnlytics();
        }

        #endregion
    }
}
