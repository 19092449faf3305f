/*
 * Backs a Prism dialog that splits a paused restaurant sale into numbered sub-tables, one unit at
 * a time. CurrentProductList holds how much of each order line is still unassigned, and each
 * sub-table keeps its own cloned lines; the `stock` field serves as the quantity on both sides.
 * Each move, edit or delete changes both sides, then rebuilds the affected SubTableData through
 * CreateSubTableData so its totals are recomputed. It then publishes the serialized sub-table
 * list, or the edited order lines, through the event aggregator. OnDialogOpened must run before
 * any command, because the totals need SelectedPauseSale and RawSummaryReceipt. The dialog closes
 * with Cancel, Yes (edit order), OK (pay a sub-table) or Retry (reopen on a given sub-table).
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Newtonsoft.Json;

using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;

using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;
using solbeto.Views;

using Serilog;

#endregion Using Directives

namespace solbeto.ViewModels
{
    /// <summary>
    /// Implements IDialogAware, so the dialog service supplies the input through OnDialogOpened and
    /// receives the result through RequestClose. All state lives on the instance; no data is shared
    /// between dialogs beyond what the Utility and ShopHelper singletons hold.
    /// </summary>
    public class SplitSubTablesViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Shown title; UpdateTitleWithOrderCount replaces it with _baseTitle followed by the
        /// current item count in brackets.
        /// </summary>
        private string _title = "เลือกรายการสินค้าที่ต้องการ";
        /// <summary>
        /// Prefix used when the title is rebuilt; OnDialogOpened swaps it for the Payment or Move
        /// wording before the first title update.
        /// </summary>
        private string _baseTitle = "เลือกรายการสินค้าที่ต้องการ";
        /// <summary>
        /// Header over the chosen-items side; OnDialogOpened overwrites it for the Payment and Move
        /// action types and leaves it as is for any other value.
        /// </summary>
        private string _newChooseOrderTitle = "รายการที่เลือก";
        private string _confirmTitleButton;
        /// <summary>
        /// Filled once in the constructor from Utility.Instance.Version for display.
        /// </summary>
        private string _version;
        /// <summary>
        /// Staff list received as a dialog parameter; it is handed on to the item edit dialog, with
        /// an empty list used when none was passed.
        /// </summary>
        private List<Staff> _staffList;
        /// <summary>
        /// Shared pricing context: GetSummaryReceipt and GetNewPauseSaleForSplitOrder overwrite its
        /// Orders, Member and discount fields before each calculation, so after any call it
        /// reflects the last list priced.
        /// </summary>
        private RawSummaryReceipt _rawSummaryReceipt;
        /// <summary>
        /// The sale being split; its product_list and sub_table_list are JSON strings that the code
        /// deserializes afresh each time it needs them.
        /// </summary>
        private PauseSale _selectedPauseSale;
        /// <summary>
        /// "Payment" or "Move" select the titles in OnDialogOpened; it is read with Equals, so it
        /// must not be null once a PauseSale parameter is present.
        /// </summary>
        private string _actionType;
        /// <summary>
        /// Remaining unassigned quantity per order line: OnDialogOpened starts each line at its
        /// full order quantity minus what saved sub-tables already hold, and every move in or out
        /// adjusts it by one unit.
        /// </summary>
        private ObservableCollection<Product> _currentProductList;
        /// <summary>
        /// Display copy of the selected sub-table's lines, rebuilt by clearing and re-adding the
        /// same Product objects with a 1-based index.
        /// </summary>
        private ObservableCollection<Product> _selectedProductList;
        /// <summary>
        /// Every sub-table, in creation order; entries are replaced rather than edited whenever
        /// totals change, so the UI sees a Replace notification.
        /// </summary>
        private ObservableCollection<SubTableData> _subTableList;
        /// <summary>
        /// Must be the same instance that sits in SubTableList, since the rebuild steps locate it
        /// with IndexOf; each rebuild therefore assigns the new instance here too.
        /// </summary>
        private SubTableData _selectedSubTable;
        private SubTableData _selectedSubTableItem;

        private DelegateCommand<Product> _addProductToSelectedSubTableCommand;
        private DelegateCommand<SubTableData> _selectedSubTableCommand;
        private DelegateCommand<Product> _decreaseStockCommand;
        private DelegateCommand<Product> _increaseStockCommand;
        private DelegateCommand<Product> _removeProductFromSubTableCommand;
        private DelegateCommand _addSubTableCommand;
        private DelegateCommand<Product> _printAllInvoicesCommand;
        private DelegateCommand _addRestProductsToSelectedSubTableCommand;
        private DelegateCommand<SubTableData> _deleteSubTableCommand;
        private DelegateCommand<SubTableData> _printInVoiceSubTableCommand;
        private DelegateCommand _closeCommand;
        private DelegateCommand _editOrderCommand;
        private DelegateCommand<SubTableData> _paymentSubTableCommand;
        private DelegateCommand<Product> _deleteProductFromOrderCommand;
        private DelegateCommand<Product> _changeUnitPriceCommand;
        private DelegateCommand<Product> _removeProductFromMainTableCommand;
        private DelegateCommand<object> _moveProductToSpecificSubTableCommand;
        private DelegateCommand<Product> _openMoveToSubTableDialogCommand;
        private DelegateCommand _openSettingsCommand;
        /// <summary>
        /// Defaults apply only until OnDialogOpened or OnOpenSettings loads the saved split-table
        /// settings.
        /// </summary>
        private bool _isShowProductImageInSplitTable = false;
        /// <summary>
        /// Font size for the split view; OnDialogOpened replaces any saved value below 10 with 16.
        /// </summary>
        private float _splitTableFontSize = 16F;
        private bool _isShowIndexInSplitTable = true;
        /// <summary>
        /// Settings object read from Utility.Instance in OnDialogOpened; its rounding rule feeds
        /// the price edit path.
        /// </summary>
        private SolveNorettings _solveNorettings;
        /// <summary>
        /// Sum of `stock` across SelectedProductList, kept by the CollectionChanged handler set up
        /// in the constructor.
        /// </summary>
        private double _selectedProductTotalStock;
        /// <summary>
        /// Opens the item edit, print and settings dialogs through ShowDialogSafe.
        /// </summary>
        private readonly IDialogService _dialogService;
        /// <summary>
        /// Carries the UpdateSubTablePauseSaleSentEvent and UpdateMainTablePauseSaleSentEvent
        /// payloads to the rest of the app.
        /// </summary>
        private readonly IEventAggregator _ea;

        //debounce updates to Title
        private CancellationTokenSource _updateTitleCts;

        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }

        public string NewChooseOrderTitle
        {
            get { return _newChooseOrderTitle; }
            set { SetProperty(ref _newChooseOrderTitle, value); }
        }

        public string ConfirmTitleButton
        {
            get { return _confirmTitleButton; }
            set { SetProperty(ref _confirmTitleButton, value); }
        }

        public string Version
        {
            get { return _version; }
            set { SetProperty(ref _version, value); }
        }

        public RawSummaryReceipt RawSummaryReceipt
        {
            get { return _rawSummaryReceipt; }
            set { SetProperty(ref _rawSummaryReceipt, value); }
        }

        public PauseSale SelectedPauseSale
        {
            get { return _selectedPauseSale; }
            set { SetProperty(ref _selectedPauseSale, value); }
        }

        public string ActionType
        {
            get { return _actionType; }
            set { SetProperty(ref _actionType, value); }
        }

        /// <summary>
        /// Replacing the collection also raises FilteredCurrentProductList, which is computed from
        /// it; changing an item's stock does not, so every method that edits quantities raises that
        /// name itself.
        /// </summary>
        public ObservableCollection<Product> CurrentProductList
        {
            get { return _currentProductList; }
            set
            {
                SetProperty(ref _currentProductList, value);
                RaisePropertyChanged(nameof(FilteredCurrentProductList));
            }
        }

        /// <summary>
        /// Filtered product list that only contains products with stock > 0
        /// </summary>
        public IEnumerable<Product> FilteredCurrentProductList
        {
            // Returns a deferred Where query, so the filter runs again each time a binding reads
            // the property after a change notification; a line whose remaining quantity hits 0
            // drops out of view.
            get
            {
                if (CurrentProductList == null)
                    return Enumerable.Empty<Product>();

                return CurrentProductList.Where(p => p.stock > 0);
            }
        }

        public ObservableCollection<Product> SelectedProductList
        {
            get { return _selectedProductList; }
            set { SetProperty(ref _selectedProductList, value); }
        }

        public ObservableCollection<SubTableData> SubTableList
        {
            get { return _subTableList; }
            set { SetProperty(ref _subTableList, value); }
        }

        public SubTableData SelectedSubTable
        {
            get { return _selectedSubTable; }
            set { SetProperty(ref _selectedSubTable, value); }
        }

        public SubTableData SelectedSubTableItem
        {
            get { return _selectedSubTableItem; }
            set { SetProperty(ref _selectedSubTableItem, value); }
        }

        /// <summary>
        /// Every command below is created on first access and then cached in its backing field, so
        /// bindings always get the same instance.
        /// </summary>
        public DelegateCommand<Product> AddProductToSelectedSubTableCommand =>
            _addProductToSelectedSubTableCommand ?? (_addProductToSelectedSubTableCommand = new DelegateCommand<Product>(OnAddProductToSelectedSubTable));

        public DelegateCommand<SubTableData> SelectedSubTableCommand =>
            _selectedSubTableCommand ?? (_selectedSubTableCommand = new DelegateCommand<SubTableData>(OnSelectSubTable));

        public DelegateCommand<Product> DecreaseStockCommand =>
            _decreaseStockCommand ?? (_decreaseStockCommand = new DelegateCommand<Product>(OnDecreaseStock));

        public DelegateCommand<Product> IncreaseStockCommand =>
            _increaseStockCommand ?? (_increaseStockCommand = new DelegateCommand<Product>(OnIncreaseStock));

        public DelegateCommand<Product> RemoveProductFromSubTableCommand =>
            _removeProductFromSubTableCommand ?? (_removeProductFromSubTableCommand = new DelegateCommand<Product>(OnRemoveProductFromSubTable));

        public DelegateCommand AddSubTableCommand =>
            _addSubTableCommand ?? (_addSubTableCommand = new DelegateCommand(OnAddSubTable));

        public DelegateCommand<Product> PrintAllInvoicesCommand =>
            _printAllInvoicesCommand ?? (_printAllInvoicesCommand = new DelegateCommand<Product>(OnPrintAllInvoices));

        public DelegateCommand AddRestProductsToSelectedSubTableCommand =>
            _addRestProductsToSelectedSubTableCommand ?? (_addRestProductsToSelectedSubTableCommand = new DelegateCommand(OnAddRestProductToSelectedSubTable));

        public DelegateCommand<SubTableData> DeleteSubTableCommand =>
            _deleteSubTableCommand ?? (_deleteSubTableCommand = new DelegateCommand<SubTableData>(OnDeleteSubTable));

        public DelegateCommand<SubTableData> PrintInVoiceSubTableCommand =>
            _printInVoiceSubTableCommand ?? (_printInVoiceSubTableCommand = new DelegateCommand<SubTableData>(OnPrintInvoice));

        public DelegateCommand CloseCommand =>
            _closeCommand ?? (_closeCommand = new DelegateCommand(OnClose));

        public DelegateCommand EditOrderCommand =>
            _editOrderCommand ?? (_editOrderCommand = new DelegateCommand(OnEditOrder));

        public DelegateCommand<SubTableData> PaymentSubTableCommand =>
            _paymentSubTableCommand ?? (_paymentSubTableCommand = new DelegateCommand<SubTableData>(OnPaymentSubTable));

        public DelegateCommand<Product> DeleteProductFromOrderCommand =>
            _deleteProductFromOrderCommand ?? (_deleteProductFromOrderCommand = new DelegateCommand<Product>(OnDeleteProductFromOrder));

        public DelegateCommand<Product> ChangeUnitPriceCommand =>
            _changeUnitPriceCommand ?? (_changeUnitPriceCommand = new DelegateCommand<Product>(OnChangeUnitPrice));

        /// <summary>
        /// Parameter: Product
        /// </summary>
        public DelegateCommand<Product> RemoveProductFromMainTableCommand =>
            _removeProductFromMainTableCommand ?? (_removeProductFromMainTableCommand = new DelegateCommand<Product>(OnRemoveProductFromMainTable));

        /// <summary>
        /// Takes object because it expects a Tuple&lt;Product, SubTableData&gt;; any other
        /// parameter type is ignored by the handler.
        /// </summary>
        public DelegateCommand<object> MoveProductToSpecificSubTableCommand =>
            _moveProductToSpecificSubTableCommand ?? (_moveProductToSpecificSubTableCommand = new DelegateCommand<object>(OnMoveProductToSpecificSubTable));

        public DelegateCommand<Product> OpenMoveToSubTableDialogCommand =>
            _openMoveToSubTableDialogCommand ?? (_openMoveToSubTableDialogCommand = new DelegateCommand<Product>(OnOpenMoveToSubTableDialog));

        public DelegateCommand OpenSettingsCommand =>
            _openSettingsCommand ?? (_openSettingsCommand = new DelegateCommand(OnOpenSettings));

        /// <summary>
        /// Subtable menu list
        /// </summary>
        public List<SubTableData> SubTableMenuItems
        {
            // Returns a fresh List copy on every read, so a menu bound to it only changes when
            // SubTableMenuItems itself is raised, which OnMoveProductToSpecificSubTable does after
            // a move.
            get
            {
                if (SubTableList == null)
                    return new List<SubTableData>();

                return SubTableList.ToList();
            }
        }

        public float SplitTableFontSize
        {
            get => _splitTableFontSize;
            set => SetProperty(ref _splitTableFontSize, value);
        }

        public bool IsShowProductImageInSplitTable
        {
            get => _isShowProductImageInSplitTable;
            set => SetProperty(ref _isShowProductImageInSplitTable, value);
        }

        public bool IsShowIndexInSplitTable
        {
            get => _isShowIndexInSplitTable;
            set => SetProperty(ref _isShowIndexInSplitTable, value);
        }

        public SolveNorettings SolveNorettings
        {
            get => _solveNorettings;
            set => SetProperty(ref _solveNorettings, value);
        }

        public double SelectedProductTotalStock
        {
            get => _selectedProductTotalStock;
            set => SetProperty(ref _selectedProductTotalStock, value);
        }

        #region Constructors

        /// <summary>
        /// Both collections start empty so handlers and bindings never see null before
        /// OnDialogOpened fills them.
        /// </summary>
        public SplitSubTablesViewModel(IDialogService dialogService, IEventAggregator eventAggregator)
        {
            _dialogService = dialogService;
            _ea = eventAggregator;

            CurrentProductList = new ObservableCollection<Product>();
            SelectedProductList = new ObservableCollection<Product>();
            // The handler fires only on Add, Remove or Clear, not on an item's stock edit; the
            // rebuild paths refill the list by clearing and re-adding, which is when the total is
            // recomputed.
            SelectedProductList.CollectionChanged += (s, e) =>
            {
                SelectedProductTotalStock = SelectedProductList.Sum(p => p.stock);
            };
            Version = Utility.Instance.Version;
        }

        #endregion Constructors

        #region OnCommand

        /// <summary>
        /// Moves one unit of a main-list line into the selected sub-table. Example: Coffee has 3
        /// left and the sub-table has none, so a clone with stock 1 is added and the main line
        /// drops to 2. The second call raises the clone to 2 and the main line to 1. The third
        /// leaves the main line at 0, marks it show_view_selected and hides it from the filtered
        /// list.
        /// </summary>
        private void OnAddProductToSelectedSubTable(Product product)
        {
            try
            {
                if (SelectedSubTable == null)
                    return;
                // The clone keeps the sub-table line a separate object, so later quantity edits on
                // one side do not change the other.
                Product productClone = ObjectCopier.Clone<Product>(product);

                //Product in current order list
                int indexOrder = Utility.Instance.FindIndexOrder(productClone, CurrentProductList);
                // Nothing happens if the product is not in the main list, or if none of it is left
                // to assign.
                if (indexOrder < 0)
                    return;
                if (CurrentProductList[indexOrder].stock <= 0)
                    return;

                if (SelectedSubTable.productList == null)
                    SelectedSubTable.productList = new List<Product>();

                // Matches an existing sub-table line with the same FindIndexOrder rule used for
                // the main list, by testing each line against a one-item collection holding the
                // clone.
                Product findProductFromList = SelectedSubTable.productList.FirstOrDefault(p => Utility.Instance.FindIndexOrder(p, new ObservableCollection<Product> { productClone }) > -1);

                if (findProductFromList != null)
                {
                    findProductFromList.stock = findProductFromList.stock.Addition(1d).ToDouble();
                    // For products with attributes, the first SKU entry's stock is kept equal to
                    // the line quantity; the same mirroring follows every quantity change in this
                    // class.
                    if (findProductFromList.attribute_status)
                    {
                        if (findProductFromList.sku_list?.Count > 0)
                            findProductFromList.sku_list[0].stock = findProductFromList.stock;
                    }
                }
                else
                {
                    productClone.stock = 1;
                    if (productClone.attribute_status)
                    {
                        if (productClone.sku_list?.Count > 0)
                            productClone.sku_list[0].stock = productClone.stock;
                    }
                    SelectedSubTable.productList.Add(productClone);
                }

                // The main-list decrement happens only after the sub-table side succeeded, so both
                // sides always change by the same single unit.
                CurrentProductList[indexOrder].stock = CurrentProductList[indexOrder].stock.Subtract(1d).ToDouble();
                if (CurrentProductList[indexOrder].attribute_status)
                {
                    if (CurrentProductList[indexOrder].sku_list?.Count > 0)
                        CurrentProductList[indexOrder].sku_list[0].stock = CurrentProductList[indexOrder].stock;
                }
                if (CurrentProductList[indexOrder].stock <= 0)
                    CurrentProductList[indexOrder].show_view_selected = true;

                // CreateSubTableData recomputes the totals for the changed list; assigning the new
                // object into the list and into SelectedSubTable keeps IndexOf working for the
                // next call.
                int index = SubTableList.IndexOf(SelectedSubTable);
                if (index > -1)
                {
                    SubTableData newSubTable = CreateSubTableData(SelectedSubTable.mainTableNo, SelectedSubTable.subTableNo, SelectedSubTable.productList, SelectedSubTable.customerAmount);
                    SubTableList[index] = newSubTable;

                    SelectedSubTable = newSubTable;
                }
                // After an add the list always has at least one line, so the display copy is
                // refilled here with fresh 1-based indexes.
                if (SelectedSubTable.productList != null && SelectedSubTable.productList.Count > 0)
                {
                    SelectedProductList.Clear();
                    foreach (var (o, i) in SelectedSubTable.productList.WithIndex())
                    {
                        o.index = i + 1;
                        SelectedProductList.Add(o);
                    }
                }

                // Publishes the whole sub-table list so the restaurant view stays in step, then
                // re-filters the main list because a line may just have reached 0.
                PublishEventToRestaurantView();
                RaisePropertyChanged(nameof(FilteredCurrentProductList));
            }
            catch (Exception ex)
            {
                Log.Error(ex, System.Reflection.MethodBase.GetCurrentMethod().Name + " " + this.GetType().Name + "\n");
            }
        }

        /// <summary>
        /// Prices a single product list. It deep-copies the sale only to read its member, discount,
        /// service charge, VAT and merchant fee settings, then writes those into the shared
        /// RawSummaryReceipt and runs ShopHelper on it. It needs both SelectedPauseSale and
        /// RawSummaryReceipt to be set.
        /// </summary>
        private SummaryReceipt GetSummaryReceipt(List<Product> productList)
        {
            var newPauseSale = SelectedPauseSale.CreateDeepCopy();

            RawSummaryReceipt.Member = Utility.Instance.DeserializeObject<Member>(newPauseSale.member);
            RawSummaryReceipt.Orders = productList;

            //This values not have discount
            RawSummaryReceipt.UsePointValue = 0;
            RawSummaryReceipt.DiscountPointValue = 0;

            RawSummaryReceipt.DiscountBillType = newPauseSale.discount_type;
            RawSummaryReceipt.DiscountBillValue = newPauseSale.discount_type == 1 ? 0 : newPauseSale.discount_rate;

            RawSummaryReceipt.isUseServiceCharge = newPauseSale.is_use_service_charge;
            RawSummaryReceipt.isEnableAvoidVat = newPauseSale.enable_avoid_vat;
            RawSummaryReceipt.MerchantFee = Utility.Instance.DeserializeObject<MerchantFeeData>(newPauseSale.merchant_fee);
            return ShopHelper.Instance.GetSummaryReceipt(RawSummaryReceipt);
        }

        /// <summary>
        /// True as soon as any sub-table has at least one line; false when the list is empty or
        /// every sub-table is empty.
        /// </summary>
        private bool hasProductInAnySubTable()
        {
            foreach (var subTable in SubTableList)
            {
                if (subTable.productList != null && subTable.productList.Count > 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Sends null instead of JSON when no sub-table holds any product, so receivers get no
        /// saved split while everything is still unassigned.
        /// </summary>
        private void PublishEventToRestaurantView()
        {
            string subTablePauseSaleStr = hasProductInAnySubTable() ? Utility.Instance.SerializeObject(SubTableList) : null;
            _ea.GetEvent<UpdateSubTablePauseSaleSentEvent>().Publish(subTablePauseSaleStr);
        }

        /// <summary>
        /// Debounced: each call cancels the pending one and waits 300 ms, so a burst of changes
        /// updates the title once; immediate skips both the wait and the token. The count is the
        /// remaining main-list quantity plus every sub-table line's quantity. For example, 2 left
        /// on the main list and 3 in one sub-table gives the base title followed by "(5 Items)" in
        /// the current language, shown without decimals.
        /// </summary>
        private async void UpdateTitleWithOrderCount(bool immediate = false)
        {
            //cancel any pending update so only latest run wins
            if (_updateTitleCts != null)
            {
                // Cancelling wakes the earlier call's Task.Delay with TaskCanceledException, which
                // that call catches and returns from, so only the latest call writes Title.
                _updateTitleCts.Cancel();
                _updateTitleCts.Dispose();
                _updateTitleCts = null;
            }

            if (!immediate)
            {
                _updateTitleCts = new CancellationTokenSource();
                var token = _updateTitleCts.Token;
                try
                {
                    await Task.Delay(300, token);
                    // Also covers cancellation that arrives after the delay has already finished.
                    if (token.IsCancellationRequested)
                        return;
                }
                catch (TaskCanceledException)
                {
                    return; // superseded by newer update
                }
            }

            // Count remaining items in main order list
            double mainTotalItems = 0;
            if (CurrentProductList != null)
            {
                mainTotalItems = CurrentProductList.Sum(p => p.stock);
            }

            // Count items in sub-tables
            if (SubTableList != null)
            {
                foreach (var subTable in SubTableList)
                {
                    if (subTable.productList != null)
                    {
                        mainTotalItems += subTable.productList.Sum(p => p.stock);
                    }
                }
            }

            Title = $"{_baseTitle} ({mainTotalItems:0} {"Items".Translate()})";
        }

        /// <summary>
        /// Sets the selection and refills the display list; a null or empty sub-table leaves
        /// SelectedProductList empty.
        /// </summary>
        private void OnSelectSubTable(SubTableData data)
        {
            SelectedSubTable = data;
            if (data != null && data.productList != null && data.productList.Count > 0)
            {
                SelectedProductList.Clear();
                foreach (var (o, i) in data.productList.WithIndex())
                {
                    o.index = i + 1;
                    SelectedProductList.Add(o);
                }
            }
            else
            {
                SelectedProductList.Clear();
            }
        }

        /// <summary>
        /// Lowers a sub-table line by one and gives that unit back to the main list. A line never
        /// goes below 1 here; removing the last unit goes through OnRemoveProductFromSubTable
        /// instead.
        /// </summary>
        private void OnDecreaseStock(Product product)
        {
            if (product.stock <= 1)
                return;

            var newStock = product.stock.Subtract(1d).ToDouble();
            product.stock = newStock;
            if (product.attribute_status)
            {
                if (product.sku_list?.Count > 0)
                    product.sku_list[0].stock = product.stock;
            }

            int indexOrder = Utility.Instance.FindIndexOrder(product, CurrentProductList);
            if (indexOrder < 0)
                return;

            CurrentProductList[indexOrder].stock = CurrentProductList[indexOrder].stock.Addition(1d).ToDouble();
            if (CurrentProductList[indexOrder].attribute_status)
            {
                if (CurrentProductList[indexOrder].sku_list?.Count > 0)
                    CurrentProductList[indexOrder].sku_list[0].stock = CurrentProductList[indexOrder].stock;
            }
            RebuildSelectedSubTable();
            RaisePropertyChanged(nameof(FilteredCurrentProductList));
        }

        /// <summary>
        /// Takes one more unit from the main list into a sub-table line. It does nothing when the
        /// product has no main-list line or when that line has 0 left, so the sub-table can never
        /// hold more than the order.
        /// </summary>
        private void OnIncreaseStock(Product product)
        {
            int indexOrder = Utility.Instance.FindIndexOrder(product, CurrentProductList);
            if (indexOrder < 0)
                return;
            if (CurrentProductList[indexOrder].stock == 0)
                return;

            var newStock = product.stock.Addition(1d).ToDouble();
            product.stock = newStock;
            if (product.attribute_status)
            {
                if (product.sku_list?.Count > 0)
                    product.sku_list[0].stock = product.stock;
            }

            CurrentProductList[indexOrder].stock = CurrentProductList[indexOrder].stock.Subtract(1d).ToDouble();
            if (CurrentProductList[indexOrder].attribute_status)
            {
                if (CurrentProductList[indexOrder].sku_list?.Count > 0)
                    CurrentProductList[indexOrder].sku_list[0].stock = CurrentProductList[indexOrder].stock;
            }
            RebuildSelectedSubTable();
            RaisePropertyChanged(nameof(FilteredCurrentProductList));
        }

        /// <summary>
        /// Recomputes the selected sub-table's totals and publishes the list. The display list is
        /// not refilled because its items are the same Product objects as the sub-table's lines.
        /// </summary>
        private void RebuildSelectedSubTable()
        {
            if (SelectedSubTable == null || SubTableList == null)
                return;
            int index = SubTableList.IndexOf(SelectedSubTable);
            if (index > -1)
            {
                SubTableData newSubTable = CreateSubTableData(SelectedSubTable.mainTableNo, SelectedSubTable.subTableNo, SelectedSubTable.productList, SelectedSubTable.customerAmount);
                SubTableList[index] = newSubTable;
                SelectedSubTable = newSubTable;
            }
            PublishEventToRestaurantView();
        }

        /// <summary>
        /// Gives one unit of a sub-table line back to the main list. Example: a line holding 2
        /// drops to 1. A line holding 1 is removed from the sub-table. In both cases the matching
        /// main line gains 1 and is shown again once it is above 0.
        /// </summary>
        private void OnRemoveProductFromSubTable(Product product)
        {
            try
            {
                if (SelectedSubTable == null)
                    return;

                if (SelectedSubTable.productList == null || SelectedSubTable.productList.Count == 0)
                    return;

                // Returns quietly when nothing is selected, the sub-table is empty, or the product
                // is not in it or not in the main list.
                var findProduct = SelectedSubTable.productList.FirstOrDefault(p => Utility.Instance.FindIndexOrder(p, new ObservableCollection<Product> { product }) > -1);
                if (findProduct == null)
                    return;

                int indexOrder = Utility.Instance.FindIndexOrder(product, CurrentProductList);
                if (indexOrder < 0)
                    return;

                if (findProduct.stock > 1)
                {
                    findProduct.stock = findProduct.stock.Subtract(1d).ToDouble();
                    if (findProduct.attribute_status)
                    {
                        if (findProduct.sku_list?.Count > 0)
                            findProduct.sku_list[0].stock = findProduct.stock;
                    }
                }
                else
                {
                    SelectedSubTable.productList.Remove(findProduct);
                }

                CurrentProductList[indexOrder].stock = CurrentProductList[indexOrder].stock.Addition(1d).ToDouble();
                if (CurrentProductList[indexOrder].attribute_status)
                {
                    if (CurrentProductList[indexOrder].sku_list?.Count > 0)
                        CurrentProductList[indexOrder].sku_list[0].stock = CurrentProductList[indexOrder].stock;
                }
                if (CurrentProductList[indexOrder].stock > 0)
                    CurrentProductList[indexOrder].show_view_selected = false;

                int index = SubTableList.IndexOf(SelectedSubTable);
                if (index > -1)
                {
                    SubTableData newSubTable = CreateSubTableData(SelectedSubTable.mainTableNo, SelectedSubTable.subTableNo, SelectedSubTable.productList, SelectedSubTable.customerAmount);
                    SubTableList[index] = newSubTable;

                    SelectedSubTable = newSubTable;
                }
                // Unlike the add path, an emptied sub-table is handled here by clearing the
                // display list.
                if (SelectedSubTable.productList != null && SelectedSubTable.productList.Count > 0)
                {
                    SelectedProductList.Clear();
                    foreach (var (o, i) in SelectedSubTable.productList.WithIndex())
                    {
                        o.index = i + 1;
                        SelectedProductList.Add(o);
                    }
                }
                else
                {
                    SelectedProductList.Clear();
                }

                PublishEventToRestaurantView();
                RaisePropertyChanged(nameof(FilteredCurrentProductList));
            }
            catch (Exception ex)
            {
                Log.Error(ex, System.Reflection.MethodBase.GetCurrentMethod().Name + " " + this.GetType().Name + "\n");
            }
        }

        /// <summary>
        /// Deletes one unit from the order itself. It first returns a unit from the selected
        /// sub-table to the main list, then removes one unit from the order total. Example: a
        /// sub-table holds the only Coffee and the main list has 0. The first call brings the main
        /// list to 1, and the second finds a total of 1 and drops the line from the order.
        /// </summary>
        private void OnDeleteProductFromOrder(Product product)
        {
            OnRemoveProductFromSubTable(product);
            OnRemoveProductFromMainTable(product);
        }

        /// <summary>
        /// Opens the item edit dialog on a clone, so the line changes only when the user confirms
        /// with OK. On OK the notes and the price are applied to the sub-table line and to the same
        /// line in the sale's product list, and the rebuilt list is published. The dialog then
        /// closes with Retry and the sub-table number, for the caller to reopen it on that
        /// sub-table. A Retry result from the edit dialog undoes the price change through
        /// CancelProductPriceChange.
        /// </summary>
        private void OnChangeUnitPrice(Product product)
        {
            try
            {
                if (product == null || SelectedSubTable == null)
                    return;

                var productClone = ObjectCopier.Clone(product);

                var solveNorettings = Utility.Instance.SolveNorettings;
                // The price is worked out against the selected sub-table's lines, not the whole
                // order, using the current rounding rule and relation price tables; missing tables
                // are replaced with empty ones.
                decimal productPrice = ShopHelper.Instance.GetProductPrice(
                    productClone,
                    RawSummaryReceipt?.Member,
                    SelectedSubTable.productList ?? new List<Product>(),
                    solveNorettings.OrderPriceRoundingRule,
                    solveNorettings.OrderPriceRoundingRuleValue,
                    RawSummaryReceipt?.RelationPriceParentDict ?? new Dictionary<string, string>(),
                    RawSummaryReceipt?.RelationPriceDict ?? new Dictionary<string, List<RelationPriceProduct>>()
                );

                var modalParameters = new DialogParameters();
                modalParameters.Add("Title", productClone.name);
                modalParameters.Add("ShopSetting", RawSummaryReceipt?.ShopSetting);
                modalParameters.Add("SelectedNoteList", productClone.note_in_order);
                modalParameters.Add("SelectedProduct", productClone);
                modalParameters.Add("SelectedMember", RawSummaryReceipt?.Member);
                modalParameters.Add("ProductPrice", productPrice);
                modalParameters.Add("StaffList", _staffList ?? new List<Staff>());

                _dialogService.ShowDialogSafe("OrderItemEditView", modalParameters, r =>
                {
                    if (r.Result == ButtonResult.OK)
                    {
                        if (r.Parameters.ContainsKey("SelectedNoteList"))
                        {
                            var noteItems = r.Parameters.GetValue<List<string>>("SelectedNoteList");
                            // The returned notes replace the line's notes completely, and
                            // note_display joins them with ", ".
                            product.note_in_order.Clear();
                            noteItems.ForEach(item => product.note_in_order.Add(item));
                            product.note_display = string.Join(", ", noteItems);
                        }

                        if (r.Parameters.ContainsKey("SelectedProduct"))
                        {
                            var productSelected = r.Parameters.GetValue<Product>("SelectedProduct");

                            product.is_update_price_order_lines = true;
                            product.status_edited_price = true;
                            // The entered price is rounded with the order rounding rule only when
                            // the line has enable_rounding; the result is written to price,
                            // price_include_discount and special_price alike.
                            double updatedPrice = product.enable_rounding ? Utility.Instance.AdjustRoundingNumber(productSelected.price, SolveNorettings.OrderPriceRoundingRule, SolveNorettings.OrderPriceRoundingRuleValue) : productSelected.price;
                            product.price = updatedPrice;
                            product.price_include_discount = updatedPrice;
                            product.special_price = updatedPrice;
                            product.discount_status = productSelected.discount_status;
                            product.discount_type = productSelected.discount_type;
                            product.cost_discount_price = productSelected.cost_discount_price;
                            // Prices are treated as VAT-exclusive only when the shop is
                            // VAT-registered, product prices are not tax-inclusive, and the sale
                            // does not have avoid-VAT turned on.
                            var isPriceExclVat = RawSummaryReceipt.ShopSetting.register_vat && !RawSummaryReceipt.ShopSetting.product_tax_inclusive && !SelectedPauseSale.enable_avoid_vat;

                            ShopHelper.Instance.HandleUpdateOrder(product, new List<Product> { product }, RawSummaryReceipt?.Member, SolveNorettings, RawSummaryReceipt.ShopSetting, isPriceExclVat, RawSummaryReceipt.RelationPriceParentDict, RawSummaryReceipt.RelationPriceDict, true);

                            //Update SelectedPauseSale
                            var productList = Utility.Instance.DeserializeObjectList<Product>(SelectedPauseSale.product_list);
                            // The same edit is applied to a freshly deserialized copy of the
                            // sale's lines, which is published as a whole;
                            // SelectedPauseSale.product_list itself is not rewritten here.
                            int indexOrder = Utility.Instance.FindIndexOrder(product, new ObservableCollection<Product>(productList));
                            if (indexOrder > -1)
                            {
                                productList[indexOrder].is_update_price_order_lines = true;
                                productList[indexOrder].status_edited_price = true;
                                productList[indexOrder].price = updatedPrice;
                                productList[indexOrder].price_include_discount = updatedPrice;
                                productList[indexOrder].special_price = updatedPrice;

                                productList[indexOrder].discount_status = productSelected.discount_status;
                                productList[indexOrder].discount_type = productSelected.discount_type;
                                productList[indexOrder].cost_discount_price = productSelected.cost_discount_price;
                                ShopHelper.Instance.HandleUpdateOrder(productList[indexOrder], new List<Product> { productList[indexOrder] }, RawSummaryReceipt?.Member, SolveNorettings, RawSummaryReceipt.ShopSetting, isPriceExclVat, RawSummaryReceipt.RelationPriceParentDict, RawSummaryReceipt.RelationPriceDict, true);

                                _ea.GetEvent<UpdateMainTablePauseSaleSentEvent>().Publish(Utility.Instance.SerializeObject(productList));
                            }

                            // Rebuild the sub-table so its totals use the new price, then close so
                            // the dialog can be reopened on this sub-table.
                            int index = SubTableList.IndexOf(SelectedSubTable);
                            if (index > -1)
                            {
                                SubTableData newSubTable = CreateSubTableData(SelectedSubTable.mainTableNo, SelectedSubTable.subTableNo, SelectedSubTable.productList, SelectedSubTable.customerAmount);
                                SubTableList[index] = newSubTable;
                                SelectedSubTable = newSubTable;
                            }
                            if (SelectedSubTable.productList != null && SelectedSubTable.productList.Count > 0)
                            {
                                SelectedProductList.Clear();
                                foreach (var (o, i) in SelectedSubTable.productList.WithIndex())
                                {
                                    o.index = i + 1;
                                    SelectedProductList.Add(o);
                                }
                            }

                            PublishEventToRestaurantView();
                            RaisePropertyChanged(nameof(SubTableList));
                            DialogParameters p = new DialogParameters();
                            p.Add("autoSelectedSubtableNumber", SelectedSubTable.subTableNo);
                            // Goes through SafeRequestClose, so only the first close request from
                            // this instance is sent on.
                            SafeRequestClose(new DialogResult(ButtonResult.Retry, p));
                        }
                    }
                    else if (r.Result == ButtonResult.Retry)
                    {
                        CancelProductPriceChange(product);
                    }
                });
            }
            catch (Exception ex)
            {
                Log.Error(ex, System.Reflection.MethodBase.GetCurrentMethod().Name + " " + this.GetType().Name + "\n");
            }
        }

        /// <summary>
        /// Reverts a price edit. It clears the discount flags, sets discount type 1 and restores
        /// price_before_update on the sub-table line and on the matching line in the sale's product
        /// list. It reprices both, publishes the order and the sub-tables, and closes with Retry so
        /// the dialog reopens on the same sub-table.
        /// </summary>
        public void CancelProductPriceChange(Product product)
        {
            //ออกจากการแก้ไขแฟล็ช
            product.discount_status = false;
            product.discount_type = 1;
            product.cost_discount_price = 0;
            product.is_update_price_order_lines = false;
            product.status_edited_price = false;
            product.special_price = product.price_before_update;
            product.price = product.price_before_update;

            // Same VAT-exclusive rule as the edit path, so the undo reprices the line the same way
            // the edit did.
            var isPriceExclVat = RawSummaryReceipt.ShopSetting.register_vat && !RawSummaryReceipt.ShopSetting.product_tax_inclusive && !SelectedPauseSale.enable_avoid_vat;
            ShopHelper.Instance.HandleUpdateOrder(product, new List<Product> { product }, RawSummaryReceipt?.Member, SolveNorettings, RawSummaryReceipt.ShopSetting, isPriceExclVat, RawSummaryReceipt.RelationPriceParentDict, RawSummaryReceipt.RelationPriceDict, true);

            //Update SelectedPauseSale
            var productList = Utility.Instance.DeserializeObjectList<Product>(SelectedPauseSale.product_list);
            int indexOrder = Utility.Instance.FindIndexOrder(product, new ObservableCollection<Product>(productList));
            if (indexOrder > -1)
            {
                //ออกจากการแก้ไขแฟล็ช
                productList[indexOrder].discount_status = false;
                productList[indexOrder].discount_type = 1;
                productList[indexOrder].cost_discount_price = 0;
                productList[indexOrder].is_update_price_order_lines = false;
                productList[indexOrder].status_edited_price = false;
                productList[indexOrder].price = product.price_before_update;
                productList[indexOrder].special_price = product.price_before_update;
                ShopHelper.Instance.HandleUpdateOrder(productList[indexOrder], new List<Product> { productList[indexOrder] }, RawSummaryReceipt?.Member, SolveNorettings, RawSummaryReceipt.ShopSetting, isPriceExclVat, RawSummaryReceipt.RelationPriceParentDict, RawSummaryReceipt.RelationPriceDict, true);

                //Update subTable to mainTable
                _ea.GetEvent<UpdateMainTablePauseSaleSentEvent>().Publish(Utility.Instance.SerializeObject(productList));
            }

            //Update UI SubTable List
            int index = SubTableList.IndexOf(SelectedSubTable);
            if (index > -1)
            {
                SubTableData newSubTable = CreateSubTableData(SelectedSubTable.mainTableNo, SelectedSubTable.subTableNo, SelectedSubTable.productList, SelectedSubTable.customerAmount);
                SubTableList[index] = newSubTable;
                SelectedSubTable = newSubTable;
            }
            if (SelectedSubTable.productList != null && SelectedSubTable.productList.Count > 0)
            {
                SelectedProductList.Clear();
                foreach (var (o, i) in SelectedSubTable.productList.WithIndex())
                {
                    o.index = i + 1;
                    SelectedProductList.Add(o);
                }
            }

            PublishEventToRestaurantView();
            RaisePropertyChanged(nameof(SubTableList));
            DialogParameters p = new DialogParameters();
            p.Add("autoSelectedSubtableNumber", SelectedSubTable.subTableNo);
            RequestClose?.Invoke(new DialogResult(ButtonResult.Retry, p));
        }

        /// <summary>
        /// Removes one unit from the order itself. The total of a line is what remains on the main
        /// list plus what all sub-tables hold. A total of 1 or less drops the line; otherwise the
        /// main remaining goes down by one. Example: 2 remaining and 1 in sub-tables gives a total
        /// of 3, so the main line becomes 1 and the order line is set to 1 + 1 = 2.
        /// </summary>
        private void OnRemoveProductFromMainTable(Product product)
        {
            try
            {
                if (product == null)
                    return;

                int indexOrder = Utility.Instance.FindIndexOrder(product, CurrentProductList);
                if (indexOrder < 0)
                    return;

                // Count total quantity of this product across ALL sub-tables
                double totalInSubTables = 0;
                if (SubTableList != null)
                {
                    foreach (var subTable in SubTableList)
                    {
                        if (subTable.productList != null && subTable.productList.Count > 0)
                        {
                            // Adds up the matching line from every sub-table, not only the
                            // selected one, because all of them count toward the order quantity.
                            var findInSubTable = subTable.productList.FirstOrDefault(p => Utility.Instance.FindIndexOrder(p, new ObservableCollection<Product> { product }) > -1);
                            if (findInSubTable != null)
                            {
                                totalInSubTables += findInSubTable.stock;
                            }
                        }
                    }
                }

                // Total quantity of this product
                double totalProductQuantity = CurrentProductList[indexOrder].stock + totalInSubTables;

                // Check if this is the last item
                if (totalProductQuantity <= 1)
                {
                    // Remove the entire product from the main list
                    CurrentProductList.RemoveAt(indexOrder);
                }
                else
                {
                    // Just reduce the stock count
                    CurrentProductList[indexOrder].stock = CurrentProductList[indexOrder].stock.Subtract(1d).ToDouble();
                    if (CurrentProductList[indexOrder].attribute_status)
                    {
                        if (CurrentProductList[indexOrder].sku_list?.Count > 0)
                            CurrentProductList[indexOrder].sku_list[0].stock = CurrentProductList[indexOrder].stock;
                    }
                }

                //Update SelectedPauseSale
                var productList = Utility.Instance.DeserializeObjectList<Product>(SelectedPauseSale.product_list);
                // The published order is built from the sale's stored lines. If the product is not
                // found there, the method returns before re-filtering or updating the title.
                int orderIndex = Utility.Instance.FindIndexOrder(product, new ObservableCollection<Product>(productList));
                if (orderIndex < 0)
                    return;
                if (productList[orderIndex].stock <= 1)
                {
                    productList.RemoveAt(orderIndex);
                }
                else
                {
                    // The new order quantity is the reduced main remaining plus the sub-table
                    // total, which is the old total minus one.
                    productList[orderIndex].stock = CurrentProductList[indexOrder].stock + totalInSubTables;
                    if (productList[orderIndex].attribute_status)
                    {
                        if (productList[orderIndex].sku_list?.Count > 0)
                            productList[orderIndex].sku_list[0].stock = productList[orderIndex].stock;
                    }
                }

                // Publishes the whole updated line list, so the main table receives the new order
                // quantities.
                _ea.GetEvent<UpdateMainTablePauseSaleSentEvent>().Publish(Utility.Instance.SerializeObject(productList));

                RaisePropertyChanged(nameof(FilteredCurrentProductList));
                // Uses the debounced title update, so several quick removals change the title
                // once.
                UpdateTitleWithOrderCount();
            }
            catch (Exception ex)
            {
                Log.Error(ex, System.Reflection.MethodBase.GetCurrentMethod().Name + " " + this.GetType().Name + "\n");
            }
        }

        /// <summary>
        /// Same one-unit move as OnAddProductToSelectedSubTable, but into the sub-table carried in
        /// the tuple. Afterwards that sub-table becomes the selection through OnSelectSubTable, and
        /// the menu snapshot is raised because a sub-table may have just been created.
        /// </summary>
        private void OnMoveProductToSpecificSubTable(object parameter)
        {
            try
            {
                if (parameter == null)
                    return;

                // Parameter is a Tuple<Product, SubTableData>
                var tuple = parameter as Tuple<Product, SubTableData>;
                if (tuple == null)
                    return;

                Product product = tuple.Item1;
                SubTableData targetSubTable = tuple.Item2;

                if (product == null || targetSubTable == null)
                    return;

                Product productClone = ObjectCopier.Clone<Product>(product);

                //Product in current order list
                int indexOrder = Utility.Instance.FindIndexOrder(productClone, CurrentProductList);
                if (indexOrder < 0)
                    return;
                if (CurrentProductList[indexOrder].stock <= 0)
                    return;

                // A target restored from JSON may have no list yet, so one is created before
                // matching.
                if (targetSubTable.productList == null)
                    targetSubTable.productList = new List<Product>();

                Product findProductFromList = targetSubTable.productList.FirstOrDefault(p => Utility.Instance.FindIndexOrder(p, new ObservableCollection<Product> { productClone }) > -1);

                if (findProductFromList != null)
                {
                    findProductFromList.stock = findProductFromList.stock.Addition(1d).ToDouble();
                    if (findProductFromList.attribute_status)
                    {
                        if (findProductFromList.sku_list?.Count > 0)
                            findProductFromList.sku_list[0].stock = findProductFromList.stock;
                    }
                }
                else
                {
                    productClone.stock = 1;
                    if (productClone.attribute_status)
                    {
                        if (productClone.sku_list?.Count > 0)
                            productClone.sku_list[0].stock = productClone.stock;
                    }
                    targetSubTable.productList.Add(productClone);
                }

                CurrentProductList[indexOrder].stock = CurrentProductList[indexOrder].stock.Subtract(1d).ToDouble();
                if (CurrentProductList[indexOrder].attribute_status)
                {
                    if (CurrentProductList[indexOrder].sku_list?.Count > 0)
                        CurrentProductList[indexOrder].sku_list[0].stock = CurrentProductList[indexOrder].stock;
                }
                if (CurrentProductList[indexOrder].stock <= 0)
                    CurrentProductList[indexOrder].show_view_selected = true;

                // When the target is not in SubTableList, the quantities still move but no rebuild
                // or selection takes place.
                int index = SubTableList.IndexOf(targetSubTable);
                if (index > -1)
                {
                    SubTableData newSubTable = CreateSubTableData(targetSubTable.mainTableNo, targetSubTable.subTableNo, targetSubTable.productList, targetSubTable.customerAmount);
                    SubTableList[index] = newSubTable;

                    OnSelectSubTable(newSubTable);
                }

                PublishEventToRestaurantView();
                RaisePropertyChanged(nameof(FilteredCurrentProductList));
                RaisePropertyChanged(nameof(SubTableMenuItems));
            }
            catch (Exception ex)
            {
                Log.Error(ex, System.Reflection.MethodBase.GetCurrentMethod().Name + " " + this.GetType().Name + "\n");
            }
        }

        /// <summary>
        /// Only after OK are the three display settings read back from Utility.Instance; this path
        /// keeps whatever font size was saved, without the minimum of 10 applied on open.
        /// </summary>
        private void OnOpenSettings()
        {
            _dialogService.ShowDialogSafe("SplitPaymentSettingsView", null, r =>
            {
                if (r.Result == ButtonResult.OK)
                {
                    var extraSettings = Utility.Instance.SolveNorettings.ExtraSettingsObj;
                    this.SplitTableFontSize = extraSettings.splitTableFontSize;
                    this.IsShowProductImageInSplitTable = extraSettings.isShowProductImageInSplitTable;
                    this.IsShowIndexInSplitTable = extraSettings.isShowIndexInSplitTable;
                }
            });
        }

        /// <summary>
        /// Builds the move picker in code and shows it in the DialogHost named
        /// "SplitSubTablesDialogHost", which the dialog's view must contain. Each existing
        /// sub-table gets a button, and there are also a create button and a cancel button.
        /// Whatever sub-table a button hands to CloseDialogCommand becomes the result of Show; any
        /// SubTableData result triggers a one-unit move into it.
        /// </summary>
        private async void OnOpenMoveToSubTableDialog(Product product)
        {
            try
            {
                if (product == null)
                    return;

                // With no sub-tables there is nothing to offer, so the picker is not shown.
                if (SubTableList == null || SubTableList.Count == 0)
                    return;

                // Build Material Design dialog content with sub-table buttons
                var stackPanel = new System.Windows.Controls.StackPanel
                {
                    Margin = new System.Windows.Thickness(20),
                    MinWidth = 250
                };

                var titleText = new System.Windows.Controls.TextBlock
                {
                    Text = "MoveToSubTable".Translate(),
                    FontSize = 18,
                    FontWeight = System.Windows.FontWeights.SemiBold,
                    Margin = new System.Windows.Thickness(0, 0, 0, 15),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center
                };
                stackPanel.Children.Add(titleText);

                // Existing sub-table buttons
                foreach (var subTable in SubTableList)
                {
                    // Labels each button "main/sub", for example "5/2" for table 5, sub-table 2,
                    // and keeps the sub-table in Tag for the click handler.
                    var btn = new System.Windows.Controls.Button
                    {
                        Content = $"{subTable.mainTableNo}/{subTable.subTableNo}",
                        Tag = subTable,
                        Height = 45,
                        Margin = new System.Windows.Thickness(0, 5, 0, 5),
                        FontSize = 16,
                        HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center
                    };
                    btn.Click += (s, e) =>
                    {
                        var button = s as System.Windows.Controls.Button;
                        var targetSubTable = button.Tag as SubTableData;
                        // The value passed to CloseDialogCommand is what the awaited
                        // DialogHost.Show call returns.
                        MaterialDesignThemes.Wpf.DialogHost.CloseDialogCommand.Execute(targetSubTable, null);
                    };
                    stackPanel.Children.Add(btn);
                }

                // Separator
                var separator = new System.Windows.Controls.Separator
                {
                    Margin = new System.Windows.Thickness(0, 10, 0, 5),
                    Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#e5e5e5"))
                };
                stackPanel.Children.Add(separator);

                // Create new sub-table button
                var createNewBtn = new System.Windows.Controls.Button
                {
                    Height = 45,
                    Margin = new System.Windows.Thickness(0, 5, 0, 5),
                    FontSize = 16,
                    HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center,
                    Style = System.Windows.Application.Current.FindResource("MaterialDesignOutlinedButton") as System.Windows.Style
                };
                var createNewPanel = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                createNewPanel.Children.Add(new System.Windows.Controls.TextBlock { Text = "+ " + "CreateNewSubTable".Translate(), VerticalAlignment = System.Windows.VerticalAlignment.Center });
                createNewBtn.Content = createNewPanel;
                createNewBtn.Click += (s, e) =>
                {
                    // New number is the highest existing number plus one, so 1, 2 and 4 give 5.
                    // The sub-table is added to the list before the dialog closes, so it exists
                    // when the move runs.
                    int newSubTableNo = SubTableList.Count > 0 ? SubTableList.Max(st => st.subTableNo) + 1 : 1;
                    var newSubTable = CreateSubTableData(SelectedPauseSale.table_no, newSubTableNo, new List<Product>(), 0);
                    SubTableList.Add(newSubTable);
                    MaterialDesignThemes.Wpf.DialogHost.CloseDialogCommand.Execute(newSubTable, null);
                };
                stackPanel.Children.Add(createNewBtn);

                // Cancel button
                var cancelBtn = new System.Windows.Controls.Button
                {
                    Content = "Cancel".Translate(),
                    Height = 40,
                    Margin = new System.Windows.Thickness(0, 15, 0, 0),
                    FontSize = 14,
                    Style = System.Windows.Application.Current.FindResource("MaterialDesignFlatButton") as System.Windows.Style
                };
                // Closing with null means the pattern test below fails and nothing moves.
                cancelBtn.Click += (s, e) => MaterialDesignThemes.Wpf.DialogHost.CloseDialogCommand.Execute(null, null);
                stackPanel.Children.Add(cancelBtn);

                var border = new System.Windows.Controls.Border
                {
                    Background = System.Windows.Media.Brushes.White,
                    CornerRadius = new System.Windows.CornerRadius(8),
                    Padding = new System.Windows.Thickness(10),
                    Child = stackPanel
                };

                var result = await MaterialDesignThemes.Wpf.DialogHost.Show(border, "SplitSubTablesDialogHost");

                if (result is SubTableData target)
                {
                    Tuple<Product, SubTableData> data = new Tuple<Product, SubTableData>(product, target);
                    OnMoveProductToSpecificSubTable(data);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, System.Reflection.MethodBase.GetCurrentMethod().Name + " " + this.GetType().Name + "\n");
            }
        }

        /// <summary>
        /// Prices the given lines with the same receipt setup as GetSummaryReceipt. It then asks
        /// ShopHelper for a new PauseSale based on the original sale, those lines and that summary,
        /// passing ignoreIncrement through unchanged.
        /// </summary>
        private PauseSale GetNewPauseSaleForSplitOrder(PauseSale pauseSale, List<Product> currentOrderList, bool ignoreIncrement = false)
        {
            PauseSale newPauseSale = pauseSale.CreateDeepCopy();

            RawSummaryReceipt.Member = Utility.Instance.DeserializeObject<Member>(newPauseSale.member);
            RawSummaryReceipt.Orders = currentOrderList;

            //This value not have discount
            RawSummaryReceipt.UsePointValue = 0;
            RawSummaryReceipt.DiscountPointValue = 0;

            RawSummaryReceipt.DiscountBillType = newPauseSale.discount_type;
            RawSummaryReceipt.DiscountBillValue = newPauseSale.discount_type == 1 ? 0 : newPauseSale.discount_rate;

            RawSummaryReceipt.isUseServiceCharge = newPauseSale.is_use_service_charge;
            RawSummaryReceipt.isEnableAvoidVat = newPauseSale.enable_avoid_vat;
            RawSummaryReceipt.MerchantFee = Utility.Instance.DeserializeObject<MerchantFeeData>(newPauseSale.merchant_fee);
            var sumRawData = ShopHelper.Instance.GetSummaryReceipt(RawSummaryReceipt);

            return ShopHelper.Instance.GetNewPauseSale(pauseSale, currentOrderList, sumRawData, ignoreIncrement);
        }

        /// <summary>
        /// Creates an empty sub-table numbered one above the current highest (1 when there are
        /// none), selects it, and clears the display list.
        /// </summary>
        private void OnAddSubTable()
        {
            if (SubTableList == null)
                SubTableList = new ObservableCollection<SubTableData>();

            int subTableNo = SubTableList.Count > 0 ? SubTableList.Max(st => st.subTableNo) + 1 : 1;
            var subTable = CreateSubTableData(SelectedPauseSale.table_no, subTableNo, new List<Product>(), 0);
            SubTableList.Add(subTable);
            SelectedSubTable = subTable;
            SelectedProductList.Clear();
        }

        /// <summary>
        /// Assigns everything still remaining to the selected sub-table one unit at a time. Each
        /// pass moves one unit of every line that still has some. Example: A has 2 left and B has
        /// 1, so pass one leaves A at 1 and B at 0, and pass two empties A. The inner ToList
        /// snapshot is needed because each call changes the stocks the query filters on.
        /// </summary>
        private void OnAddRestProductToSelectedSubTable()
        {
            if (CurrentProductList == null || SelectedSubTable == null)
                return;

            while (CurrentProductList.Any(p => p.stock > 0))
            {
                foreach (var product in CurrentProductList.Where(p => p.stock > 0).ToList())
                {
                    OnAddProductToSelectedSubTable(product);
                }
            }
        }

        /// <summary>
        /// Selects the sub-table, waits 100 ms, and asks for confirmation in the same DialogHost.
        /// On confirm every line's quantity goes back to the main list. Deleting the only sub-table
        /// clears the list and starts a fresh empty sub-table 1. Otherwise the sub-table is removed
        /// and, if it was selected, the first remaining one is selected. Cancelling changes
        /// nothing.
        /// </summary>
        private async void OnDeleteSubTable(SubTableData subTable)
        {
            this.OnSelectSubTable(subTable);
            await Task.Delay(100);

            // Checked before the dialog so the confirmation text can say whether a new empty
            // sub-table will be created.
            bool isLastSubTable = this.SubTableList.Count <= 1;
            var view = new CustomConfirmDialogView
            {
                DataContext = new CustomConfirmDialogViewModel
                {
                    HeaderText = "Confirm".Translate(),
                    ContentText = isLastSubTable
                        ? $"ต้องการลบโต๊ะย่อย {subTable.mainTableNo}/{subTable.subTableNo} หรือไม่?\nรายการสินค้าในโต๊ะย่อยนี้จะถูกคืนกลับไปยังรายการหลัก และจะสร้างโต๊ะย่อยใหม่ว่างเปล่า"
                        : $"ต้องการลบโต๊ะย่อย {subTable.mainTableNo}/{subTable.subTableNo} หรือไม่?\nรายการสินค้าในโต๊ะย่อยนี้จะถูกคืนกลับไปยังรายการหลัก",
                    YesTextButton = "Confirm".Translate(),
                    NoTextButton = "Cancel".Translate(),
                    isSwicthPositionBtn = false
                }
            };

            var result = await MaterialDesignThemes.Wpf.DialogHost.Show(view, "SplitSubTablesDialogHost");

            // Only a boolean true result counts as confirmation; null or false leaves everything
            // in place.
            if (result is bool boolValue && boolValue)
            {
                if (subTable.productList != null && subTable.productList.Count > 0)
                {
                    foreach (var product in subTable.productList)
                    {
                        int indexOrder = Utility.Instance.FindIndexOrder(product, this.CurrentProductList);
                        if (indexOrder >= 0)
                        {
                            // Returns the whole line quantity at once and shows the main line
                            // again when it is above 0; lines with no main-list match are dropped
                            // with the sub-table.
                            this.CurrentProductList[indexOrder].stock = this.CurrentProductList[indexOrder].stock.Addition(product.stock).ToDouble();
                            if (this.CurrentProductList[indexOrder].attribute_status)
                            {
                                if (this.CurrentProductList[indexOrder].sku_list?.Count > 0)
                                    this.CurrentProductList[indexOrder].sku_list[0].stock = this.CurrentProductList[indexOrder].stock;
                            }
                            if (this.CurrentProductList[indexOrder].stock > 0)
                                this.CurrentProductList[indexOrder].show_view_selected = false;
                        }
                    }
                    RaisePropertyChanged(nameof(FilteredCurrentProductList));
                }

                if (isLastSubTable)
                {
                    this.SubTableList.Clear();
                    var newSubTable = this.CreateSubTableData(this.SelectedPauseSale.table_no, 1, new List<Product>(), 0);
                    this.SubTableList.Add(newSubTable);
                    this.SelectedSubTable = newSubTable;
                    this.SelectedProductList.Clear();
                }
                else
                {
                    this.SubTableList.Remove(subTable);
                    // The OnSelectSubTable call at the start normally makes this true, so the
                    // first remaining sub-table becomes the selection.
                    if (this.SelectedSubTable == subTable)
                    {
                        if (this.SubTableList.Count > 0)
                        {
                            this.SelectedSubTable = this.SubTableList[0];
                            if (this.SelectedSubTable.productList != null && this.SelectedSubTable.productList.Count > 0)
                            {
                                this.SelectedProductList.Clear();
                                foreach (var (o, i) in this.SelectedSubTable.productList.WithIndex())
                                {
                                    o.index = i + 1;
                                    this.SelectedProductList.Add(o);
                                }
                            }
                            else
                            {
                                this.SelectedProductList.Clear();
                            }
                        }
                        else
                        {
                            this.SelectedSubTable = null;
                            this.SelectedProductList.Clear();
                        }
                    }
                }
                // Published only on confirm, so a cancelled delete leaves the saved split
                // untouched.
                this.PublishEventToRestaurantView();
            }
        }

        /// <summary>
        /// Wraps a product list in a new SubTableData with freshly computed total, service charge
        /// and merchant fee. The list is stored by reference, so later edits to it show up in the
        /// lines but not in the totals until this runs again. The displayed fee is the
        /// VAT-exclusive amount when that is non-zero, otherwise the plain fee amount.
        /// </summary>
        private SubTableData CreateSubTableData(int mainTableNo, int subTableNo, List<Product> productList, int customerAmount = 0)
        {
            var sumRawData = GetSummaryReceipt(productList);
            SubTableData subTableData = new SubTableData()
            {
                mainTableNo = mainTableNo,
                subTableNo = subTableNo,
                customerAmount = customerAmount,
                total = sumRawData.TotalPaid,
                serviceChargeRate = sumRawData.ServiceChargeRate,
                serviceChargeValue = sumRawData.ServiceChargeValue,
                productList = productList,
                merchantFee = RawSummaryReceipt.MerchantFee,
                merchantFeeDisplay = sumRawData.MerchantFeeAmountExcludeVat != 0 ? sumRawData.MerchantFeeAmountExcludeVat : sumRawData.MerchantFeeAmount
            };

            return subTableData;
        }

        /// <summary>
        /// Cancel closes without returning any split data.
        /// </summary>
        private void OnClose()
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }

        /// <summary>
        /// Yes hands the unchanged sale back, for the caller to reopen it for editing.
        /// </summary>
        private void OnEditOrder()
        {
            DialogParameters p = new DialogParameters();
            p.Add(nameof(PauseSale), SelectedPauseSale);
            RequestClose?.Invoke(new DialogResult(ButtonResult.Yes, p));
        }

        /// <summary>
        /// The parameter is not used; every sub-table is printed in turn. Each OnPrintInvoice call
        /// returns at its first await, so all selections happen before any print dialog opens.
        /// </summary>
        private void OnPrintAllInvoices(Product product)
        {
            foreach (var subTable in this.SubTableList)
            {
                this.OnPrintInvoice(subTable);
            }
        }

        /// <summary>
        /// Prints a pre-bill for one sub-table, doing nothing when it is empty. A new sale is
        /// priced from the sub-table's lines without incrementing, given a new GUID id and named
        /// "&lt;sale name&gt; / &lt;sub-table number&gt;", then passed to the print dialog as a
        /// cashier print.
        /// </summary>
        private async void OnPrintInvoice(SubTableData subTable)
        {
            this.OnSelectSubTable(subTable);

            await Task.Delay(100);

            List<Product> productList = subTable.productList ?? new List<Product>();
            //Check Data
            if (productList.Count > 0)
            {
                DialogParameters keys = new DialogParameters();

                //สร้าง Pausesale เลย คิดราคาตาม subTable.productList
                PauseSale newPauseSale = GetNewPauseSaleForSplitOrder(SelectedPauseSale, productList, true);
                newPauseSale._id = System.Guid.NewGuid().ToString();
                newPauseSale.name = $"{newPauseSale.name} / {subTable.subTableNo}";
                keys.Add(nameof(PauseSale), newPauseSale);

                keys.Add(nameof(Title), "RestaurantTitlePay".Translate());
                keys.Add(nameof(PrintPauseSaleType), PrintPauseSaleType.Cashier);

                // This is the shared receipt object, which GetNewPauseSaleForSplitOrder has just
                // set up with this sub-table's lines.
                keys.Add(nameof(RawSummaryReceipt), RawSummaryReceipt);

                _dialogService.ShowDialogSafe("PrintPauseSaleView", keys, p =>
                {
                    //Finish
                });

                SendTrackAnlytics("PrintPauseSale");
            }
        }

        /// <summary>
        /// Closes the dialog with OK so the caller can take payment for one sub-table. It passes
        /// the sub-table and the main-list lines that still have a remaining quantity. An empty
        /// sub-table does nothing.
        /// </summary>
        private async void OnPaymentSubTable(SubTableData subTable)
        {
            this.OnSelectSubTable(subTable);

            await Task.Delay(100);

            List<Product> productList = subTable.productList ?? new List<Product>();
            //Check Data
            if (productList.Count > 0)
            {
                // The Select step clears show_view_selected on the actual main-list items, not on
                // copies, before they are handed over.
                List<Product> dataList = CurrentProductList.Where(product => product.stock > 0)
                                                         .Select(product =>
                                                         {
                                                             product.show_view_selected = false;
                                                             return product;
                                                         }).ToList();
                DialogParameters p = new DialogParameters();
                p.Add("CurrentProductList", dataList);
                p.Add("SubTableData", subTable);

                RequestClose?.Invoke(new DialogResult(ButtonResult.OK, p));
            }
        }

        /// <summary>
        /// Replaces the sub-table list with a single empty sub-table 1 on the sale's table and
        /// selects it; used when the sale has no usable saved split.
        /// </summary>
        private void CreateDefaultSubTable()
        {
            SubTableList = new ObservableCollection<SubTableData>();
            var defaultSubTable = CreateSubTableData(SelectedPauseSale.table_no, 1, new List<Product>());
            SubTableList.Add(defaultSubTable);
            SelectedSubTable = defaultSubTable;
        }

        #endregion OnCommand

        #region Tracks

        /// <summary>
        /// Records an App Center Analytics event named "SplitOrderView" with the given action.
        /// </summary>
        private static void SendTrackAnlytics(string eventAction)
        {
            var properties = new Dictionary<string, string> { { "EventAction", eventAction } };
            Microsoft.AppCenter.Analytics.Analytics.TrackEvent("SplitOrderView", properties);
        }

        /// <summary>
        /// Records the same event name with action "Navigate" each time the dialog opens.
        /// </summary>
        private static void SendTrackNavigateAnlytics()
        {
            var properties = new Dictionary<string, string> { { "EventAction", "Navigate" } };
            Microsoft.AppCenter.Analytics.Analytics.TrackEvent("SplitOrderView", properties);
        }

        #endregion Tracks

        #region Prism

        /// <summary>
        /// Prism's dialog service listens to this event; invoking it closes the dialog with the
        /// given result.
        /// </summary>
        public event Action<IDialogResult> RequestClose;

        /// <summary>
        /// Prevents duplicate RequestClose invocations.
        /// </summary>
        private bool _isClosingDialog;

        /// <summary>
        /// Lets through only the first close request from this instance: the flag is set before
        /// invoking and is not reset here. An InvalidOperationException thrown while closing is
        /// logged and swallowed.
        /// </summary>
        private void SafeRequestClose(IDialogResult dialogResult)
        {
            if (_isClosingDialog)
                return;
            _isClosingDialog = true;
            try
            {
                RequestClose?.Invoke(dialogResult);
            }
            catch (InvalidOperationException ex)
            {
                Log.Information("SafeRequestClose ignored: " + ex.Message);
            }
        }

        /// <summary>
        /// Closing is never vetoed.
        /// </summary>
        public bool CanCloseDialog()
        {
            return true;
        }

        /// <summary>
        /// The pending debounce is cancelled so a delayed title update does not run after the
        /// dialog has gone.
        /// </summary>
        public void OnDialogClosed()
        {
            // Cancel any pending debounce to prevent ObjectDisposedException on CancellationTokenSource
            if (_updateTitleCts != null)
            {
                _updateTitleCts.Cancel();
                _updateTitleCts.Dispose();
                _updateTitleCts = null;
            }
        }

        /// <summary>
        /// Sets up the whole split from the dialog parameters. It reads the sale, the action type,
        /// the pricing context, the staff and an optional sub-table number to select. It then fills
        /// the main list with full order quantities and restores saved sub-tables, subtracting what
        /// each one holds. Finally it updates the title and loads the display settings. Any
        /// exception is swallowed by the outer catch, which skips whatever setup was still left.
        /// </summary>
        public void OnDialogOpened(IDialogParameters parameters)
        {
            Log.Information(System.Reflection.MethodBase.GetCurrentMethod().Name + " " + this.GetType().Name + "\n");
            try
            {
                // Without a PauseSale parameter only the title, analytics and display settings are
                // set up, and the lists stay empty.
                if (parameters.ContainsKey(nameof(PauseSale)))
                {
                    SelectedPauseSale = parameters.GetValue<PauseSale>(nameof(PauseSale));
                    ActionType = parameters.GetValue<string>(nameof(ActionType));

                    int autoSelectedSubtableNumber = 0;
                    if (parameters.ContainsKey("autoSelectedSubtableNumber"))
                    {
                        // Comes back in the Retry result of a price edit or undo, so reopening
                        // lands on the same sub-table.
                        autoSelectedSubtableNumber = parameters.GetValue<int>("autoSelectedSubtableNumber");
                    }

                    if (parameters.ContainsKey(nameof(RawSummaryReceipt)))
                    {
                        RawSummaryReceipt = parameters.GetValue<RawSummaryReceipt>(nameof(RawSummaryReceipt));
                    }

                    if (parameters.ContainsKey("StaffList"))
                    {
                        _staffList = parameters.GetValue<List<Staff>>("StaffList");
                    }

                    if (this.ActionType.Equals("Payment"))
                    {
                        this._baseTitle = "เลือกรายการสินค้าที่ต้องการชำระเงิน";
                        this.NewChooseOrderTitle = "ChosenItems".Translate();
                        this.ConfirmTitleButton = "Payment".Translate();
                    }
                    else if (this.ActionType.Equals("Move"))
                    {
                        // The Move action also needs the destination sale, whose name appears in
                        // the chosen-items header.
                        var pauseSaleTo = parameters.GetValue<PauseSale>("PauseSaleTo");
                        this._baseTitle = "เลือกรายการสินค้าที่ต้องการย้าย";
                        this.NewChooseOrderTitle = "ChosenItems".Translate() + " " + "RestaurantTable".Translate() + " #" + pauseSaleTo.name;
                        this.ConfirmTitleButton = "Confirm".Translate();
                    }

                    // Every order line gets a 1-based index before it is copied into the main
                    // list.
                    var productList = Utility.Instance.DeserializeObjectList<Product>(SelectedPauseSale.product_list);
                    foreach (var (element, idx) in productList.WithIndex())
                    {
                        element.index = idx + 1;
                    }

                    CurrentProductList = new ObservableCollection<Product>(productList);

                    // A saved split is restored only when sub_table_list has content and parses to
                    // at least one sub-table; any parse or deduction error falls back to a single
                    // empty sub-table.
                    if (!string.IsNullOrWhiteSpace(SelectedPauseSale.sub_table_list))
                    {
                        try
                        {
                            var subTableList = Utility.Instance.DeserializeObjectList<SubTableData>(SelectedPauseSale.sub_table_list);
                            if (subTableList != null && subTableList.Count > 0)
                            {
                                this.SubTableList = new ObservableCollection<SubTableData>(subTableList);
                                Utility.Instance.IncreaseStatCount(StatCountKey.op_sub_table);

                                foreach (var subTable in SubTableList)
                                {
                                    if (subTable.productList != null && subTable.productList.Count > 0)
                                    {
                                        foreach (var product in subTable.productList)
                                        {
                                            int indexOrder = Utility.Instance.FindIndexOrder(product, CurrentProductList);
                                            if (indexOrder >= 0)
                                            {
                                                // Takes each saved sub-table line's quantity off the
                                                // matching main line. Example: the order has 3
                                                // Coffee and saved sub-table 1 holds 2, so 1 Coffee
                                                // remains. A line reduced to 0 is marked
                                                // show_view_selected.
                                                CurrentProductList[indexOrder].stock = CurrentProductList[indexOrder].stock.Subtract(product.stock).ToDouble();
                                                if (CurrentProductList[indexOrder].attribute_status)
                                                {
                                                    if (CurrentProductList[indexOrder].sku_list?.Count > 0)
                                                        CurrentProductList[indexOrder].sku_list[0].stock = CurrentProductList[indexOrder].stock;
                                                }
                                                if (CurrentProductList[indexOrder].stock <= 0)
                                                    CurrentProductList[indexOrder].show_view_selected = true;
                                            }
                                        }
                                    }
                                }

                                // The requested sub-table number wins when it exists; otherwise,
                                // or when none was requested, the first sub-table is selected.
                                SubTableData targetSubTable = null;
                                if (autoSelectedSubtableNumber > 0)
                                {
                                    targetSubTable = SubTableList.FirstOrDefault(st => st.subTableNo == autoSelectedSubtableNumber);
                                }
                                if (targetSubTable == null)
                                {
                                    targetSubTable = SubTableList[0];
                                }

                                SelectedSubTable = targetSubTable;
                                if (SelectedSubTable.productList != null && SelectedSubTable.productList.Count > 0)
                                {
                                    SelectedProductList.Clear();
                                    foreach (var (o, i) in SelectedSubTable.productList.WithIndex())
                                    {
                                        o.index = i + 1;
                                        SelectedProductList.Add(o);
                                    }
                                }

                                RaisePropertyChanged(nameof(FilteredCurrentProductList));
                            }
                            else
                            {
                                CreateDefaultSubTable();
                            }
                        }
                        catch (Exception)
                        {
                            CreateDefaultSubTable();
                        }
                    }
                    else
                    {
                        CreateDefaultSubTable();
                    }
                }
                // Immediate, because this first title should appear without the 300 ms debounce.
                UpdateTitleWithOrderCount(immediate: true);

                SendTrackNavigateAnlytics();

                this.SolveNorettings = Utility.Instance.SolveNorettings;
                var extraSettings = SolveNorettings.ExtraSettingsObj;
                this.SplitTableFontSize = extraSettings.splitTableFontSize;
                // Saved sizes below 10 are treated as unset and replaced with the default 16.
                if (this.SplitTableFontSize < 10)
                {
                    this.SplitTableFontSize = 16;
                }
                this.IsShowProductImageInSplitTable = extraSettings.isShowProductImageInSplitTable;
                this.IsShowIndexInSplitTable = extraSettings.isShowIndexInSplitTable;
            }
            catch (Exception)
            {
            }
        }

        #endregion Prism
    }
}
