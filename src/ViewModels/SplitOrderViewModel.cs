/*
 * Runs a Prism dialog that splits the items of a paused sale into two lists: CurrentProductList
 * holds what stays, and NewProductList holds what the user picks to pay for or move to another
 * table. OnDialogOpened loads the sale's products and display settings. The toggle, decrease and
 * increase commands then shift quantities between the two lists, so a picked row and its source
 * row together keep the original quantity. Confirm closes the dialog with both lists as results,
 * while printing builds a separate pause sale for the picked items by recalculating totals through
 * the shared RawSummaryReceipt. Confirm and print are enabled only while NewProductList has at
 * least one row.
 */
using Microsoft.AppCenter.Analytics;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Properties;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Windows;

namespace solbeto.ViewModels
{
    public class SplitOrderViewModel : BindableBase, IDialogAware
    {
        #region [Properties]

        private readonly IDialogService _dialogService;

        private string _title = "เลือกรายการสินค้าที่ต้องการ";

        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        private string _newChooseOrderTitle = "รายการที่เลือก";

        public string NewChooseOrderTitle
        {
            get => _newChooseOrderTitle;
            set => SetProperty(ref _newChooseOrderTitle, value);
        }

        private string _confirmTitleButton;

        public string ConfirmTitleButton
        {
            get => _confirmTitleButton;
            set => SetProperty(ref _confirmTitleButton, value);
        }

        private string _version;

        public string Version
        {
            get => _version;
            set => SetProperty(ref _version, value);
        }

        /// <summary>
        /// Supplied by the caller through the RawSummaryReceipt dialog parameter;
        /// GetNewPauseSaleForSplitOrder overwrites several of its fields in place, and
        /// OnPrintInvoice passes this same object on to the print dialog.
        /// </summary>
        private RawSummaryReceipt _rawSummaryReceipt;

        public RawSummaryReceipt RawSummaryReceipt
        {
            get => _rawSummaryReceipt;
            set => SetProperty(ref _rawSummaryReceipt, value);
        }

        private PauseSale _selectedPauseSale;

        public PauseSale SelectedPauseSale
        {
            get => _selectedPauseSale;
            set => SetProperty(ref _selectedPauseSale, value);
        }

        /// <summary>
        /// Payment or Move selects the titles set in OnDialogOpened; any other value leaves the
        /// default titles.
        /// </summary>
        private string _actionType;

        public string ActionType
        {
            get => _actionType;
            set => SetProperty(ref _actionType, value);
        }

        /// <summary>
        /// Rows that stay on the original sale; a row's stock is the quantity not yet picked, so 0
        /// means the whole row has moved to NewProductList.
        /// </summary>
        private ObservableCollection<Product> _currentProductList;

        public ObservableCollection<Product> CurrentProductList
        {
            get => _currentProductList;
            set => SetProperty(ref _currentProductList, value);
        }

        /// <summary>
        /// Picked rows, each carrying the picked quantity; index is renumbered from 1 after every
        /// add or remove.
        /// </summary>
        private ObservableCollection<Product> _newProductList;

        public ObservableCollection<Product> NewProductList
        {
            get => _newProductList;
            set => SetProperty(ref _newProductList, value);
        }

        private DelegateCommand<Product> _toggleProductToNewListCommand;

        public DelegateCommand<Product> ToggleProductToNewListCommand =>
            _toggleProductToNewListCommand ?? (_toggleProductToNewListCommand = new DelegateCommand<Product>(OnToggleProductToNewList));

        private DelegateCommand<Product> _decreaseStockCommand;

        public DelegateCommand<Product> DecreaseStockCommand =>
            _decreaseStockCommand ?? (_decreaseStockCommand = new DelegateCommand<Product>(OnDecreaseStock));

        private DelegateCommand<Product> _increaseStockCommand;

        public DelegateCommand<Product> IncreaseStockCommand =>
            _increaseStockCommand ?? (_increaseStockCommand = new DelegateCommand<Product>(OnIncreaseStock));

        private DelegateCommand _closeCommand;

        public DelegateCommand CloseCommand =>
            _closeCommand ?? (_closeCommand = new DelegateCommand(OnClose));

        private DelegateCommand _printInvoiceCommand;

        private bool _isShowProductImageInSplitTable;

        /// <summary>
        /// ObservesProperty re-evaluates OnCanConfirm whenever NewProductList raises a change for
        /// Count, so the button follows adds and removes without manual RaiseCanExecuteChanged
        /// calls.
        /// </summary>
        public DelegateCommand PrintInvoiceCommand =>
            _printInvoiceCommand ?? (_printInvoiceCommand = new DelegateCommand(OnPrintInvoice, OnCanConfirm).ObservesProperty(() => NewProductList.Count));

        private DelegateCommand _confirmCommand;

        public DelegateCommand ConfirmCommand =>
            _confirmCommand ?? (_confirmCommand = new DelegateCommand(OnConfirm, OnCanConfirm).ObservesProperty(() => NewProductList.Count));

        private DelegateCommand _openSettingsCommand;

        public DelegateCommand OpenSettingsCommand =>
            _openSettingsCommand ?? (_openSettingsCommand = new DelegateCommand(OnOpenSettings));

        /// <summary>
        /// Default 16; OnDialogOpened also falls back to 16 when the stored size is below 10.
        /// </summary>
        private float _splitTableFontSize = 16f;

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

        private bool _isShowIndexInSplitTable = true;

        public bool IsShowIndexInSplitTable
        {
            get => _isShowIndexInSplitTable;
            set => SetProperty(ref _isShowIndexInSplitTable, value);
        }

        #endregion [Properties]

        #region [Construtors]

        public SplitOrderViewModel(IDialogService dialogService)
        {
            _dialogService = dialogService;
            CurrentProductList = new ObservableCollection<Product>();
            NewProductList = new ObservableCollection<Product>();
            Version = Utility.Instance.Version;
        }

        #endregion [Construtors]

        #region [Functions]

        /// <summary>
        /// Moves a whole row into or out of the picked list, matching rows through FindIndexOrder
        /// rather than by reference. If the row is already picked, its picked quantity is added
        /// back to the source row and the picked row is removed. Otherwise the source quantity
        /// drops to 0 and the value from ObjectCopier.Clone, still holding the full quantity, is
        /// added. Example: with source stock 3, the first toggle gives source 0 and a picked row of
        /// 3; toggling again gives source 3 and removes the picked row.
        /// </summary>
        private void OnToggleProductToNewList(Product product)
        {
            Product currentProduct = ObjectCopier.Clone(product);
            int iCurrentOrder = Utility.Instance.FindIndexOrder(currentProduct, CurrentProductList);
            // A product not found in CurrentProductList is ignored.
            if (iCurrentOrder < 0)
            {
                return;
            }

            int iNewOrder = Utility.Instance.FindIndexOrder(currentProduct, NewProductList);
            if (iNewOrder > -1)
            {
                Product newOrder = NewProductList[iNewOrder];
                double currentStock = CurrentProductList[iCurrentOrder].stock;
                CurrentProductList[iCurrentOrder].stock = currentStock.Addition(newOrder.stock).ToDouble();
                CurrentProductList[iCurrentOrder].show_view_selected = false;

                var attribute_status = CurrentProductList[iCurrentOrder].attribute_status;
                // For products with attributes, the first SKU's stock is kept equal to the row
                // stock so both places holding the quantity agree.
                if (attribute_status == true)
                {
                    if (CurrentProductList[iCurrentOrder].sku_list?.Count > 0)
                    {
                        CurrentProductList[iCurrentOrder].sku_list[0].stock = CurrentProductList[iCurrentOrder].stock;
                    }
                }

                // Renumbering after removal keeps index contiguous; removing the second of three
                // rows turns indexes 1, 2, 3 into 1, 2.
                NewProductList.RemoveAt(iNewOrder);

                foreach (var (item, index) in NewProductList.WithIndex())
                {
                    item.index = index + 1;
                }
            }
            else
            {
                // The clone was taken before this line, so the picked row keeps the original
                // quantity while the source row is zeroed.
                CurrentProductList[iCurrentOrder].stock = 0;
                CurrentProductList[iCurrentOrder].show_view_selected = true;
                NewProductList.Add(currentProduct);

                foreach (var (item, index) in NewProductList.WithIndex())
                {
                    item.index = index + 1;
                }
            }
        }

        /// <summary>
        /// Lowers the passed picked row by one and gives that unit back to the matching source row.
        /// Rows at 1 or less are left unchanged, so this never takes a picked row to 0; removing a
        /// row is done by toggling. Example: picked 2 with source 1 becomes picked 1 with source 2,
        /// and a further decrease does nothing.
        /// </summary>
        private void OnDecreaseStock(Product product)
        {
            if (product.stock <= 1)
            {
                return;
            }

            double subStock = product.stock.Subtract(1d).ToDouble();
            product.stock = subStock;

            var attribute_status = product.attribute_status;
            if (attribute_status == true)
            {
                if (product.sku_list?.Count > 0)
                {
                    product.sku_list[0].stock = product.stock;
                }
            }

            // The passed product's stock has already been lowered at this point; the lookup only
            // decides whether the source row receives the unit.
            int iOrder = Utility.Instance.FindIndexOrder(product, CurrentProductList);
            if (iOrder < 0)
            {
                return;
            }

            CurrentProductList[iOrder].stock = CurrentProductList[iOrder].stock.Addition(1d).ToDouble();

            var attribute_status2 = CurrentProductList[iOrder].attribute_status;
            if (attribute_status2 == true)
            {
                if (CurrentProductList[iOrder].sku_list?.Count > 0)
                {
                    CurrentProductList[iOrder].sku_list[0].stock = CurrentProductList[iOrder].stock;
                }
            }
        }

        /// <summary>
        /// Takes one unit from the matching source row and adds it to the passed picked row.
        /// Nothing changes when the source row has no units left, so the picked quantity cannot
        /// exceed the original. Example: picked 2 with source 1 becomes picked 3 with source 0, and
        /// a further increase stops at the zero check.
        /// </summary>
        private void OnIncreaseStock(Product product)
        {
            int iOrder = Utility.Instance.FindIndexOrder(product, CurrentProductList);
            if (iOrder < 0)
            {
                return;
            }

            if (CurrentProductList[iOrder].stock == 0)
            {
                return;
            }

            double addStock = product.stock.Addition(1d).ToDouble();
            product.stock = addStock;

            var attribute_status = product.attribute_status;
            if (attribute_status == true)
            {
                if (product.sku_list?.Count > 0)
                {
                    product.sku_list[0].stock = product.stock;
                }
            }

            CurrentProductList[iOrder].stock = CurrentProductList[iOrder].stock.Subtract(1d).ToDouble();

            var attribute_status2 = CurrentProductList[iOrder].attribute_status;
            if (attribute_status2 == true)
            {
                if (CurrentProductList[iOrder].sku_list?.Count > 0)
                {
                    CurrentProductList[iOrder].sku_list[0].stock = CurrentProductList[iOrder].stock;
                }
            }
        }

        /// <summary>
        /// Prepares RawSummaryReceipt for the given order list, lets ShopHelper compute the totals,
        /// then builds the new pause sale from the original sale, those orders and that summary.
        /// RawSummaryReceipt must be non-null, which holds only if the caller passed it when
        /// opening the dialog. Member and merchant fee are read from the copy's serialized fields,
        /// point use and point discount are reset to 0, and the bill discount, service charge and
        /// VAT flags are carried over.
        /// </summary>
        private PauseSale GetNewPauseSaleForSplitOrder(PauseSale pauseSale, List<Product> currentOrderList, bool ignoreIncrement = false)
        {
            PauseSale newPauseSale = pauseSale.CreateDeepCopy();

            RawSummaryReceipt.Member = Utility.Instance.DeserializeObject<Member>(newPauseSale.member);
            RawSummaryReceipt.Orders = currentOrderList;
            RawSummaryReceipt.UsePointValue = 0;
            RawSummaryReceipt.DiscountPointValue = 0;
            RawSummaryReceipt.DiscountBillType = newPauseSale.discount_type;
            // Discount type 1 sets the bill discount value to 0; any other type carries
            // discount_rate over unchanged.
            RawSummaryReceipt.DiscountBillValue = newPauseSale.discount_type == 1 ? 0 : newPauseSale.discount_rate;

            RawSummaryReceipt.isUseServiceCharge = newPauseSale.is_use_service_charge;
            RawSummaryReceipt.isEnableAvoidVat = newPauseSale.enable_avoid_vat;

            RawSummaryReceipt.MerchantFee = Utility.Instance.DeserializeObject<MerchantFeeData>(newPauseSale.merchant_fee);

            SummaryReceipt summaryReceipt = ShopHelper.Instance.GetSummaryReceipt(RawSummaryReceipt);

            return ShopHelper.Instance.GetNewPauseSale(pauseSale, currentOrderList, summaryReceipt, ignoreIncrement);
        }

        private void OnClose()
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }

        private void OnPrintInvoice()
        {
            if (NewProductList.Count > 0)
            {
                DialogParameters param = new DialogParameters();
                // Rows still holding stock mean only part of the sale was picked; when none
                // remain, every item was picked and the original sale is printed as is.
                var itemAdd = CurrentProductList.Where(product => product.stock > 0).ToList();
                if (itemAdd.Count == 0)
                {
                    param.Add("PauseSale", SelectedPauseSale);
                }
                else
                {
                    // The partial sale is built from the picked rows with ignoreIncrement set to
                    // true, and it gets a fresh Guid so its _id differs from the original's.
                    var newSale = GetNewPauseSaleForSplitOrder(SelectedPauseSale, NewProductList.ToList(), true);
                    newSale._id = Guid.NewGuid().ToString();
                    param.Add("PauseSale", newSale);
                }
                param.Add("Title", "RestaurantTitlePay".Translate());

                param.Add("PrintPauseSaleType", Model.Enum.PrintPauseSaleType.Cashier);

                param.Add("RawSummaryReceipt", RawSummaryReceipt);

                // The print dialog's result is ignored.
                _dialogService.ShowDialogSafe("PrintPauseSaleView", param, result => { });

                SendTrackAnlytics("PrintPauseSale");
            }
        }

        private bool OnCanConfirm()
        {
            return NewProductList.Count > 0;
        }

        private void OnConfirm()
        {
            // Only rows with stock left are returned as the remaining list. Select clears
            // show_view_selected on those same objects when ToList runs, so the change also shows
            // in CurrentProductList. The caller receives both lists as List<Product> with an OK
            // result.
            var resultCurrentProductList = CurrentProductList.Where(product => product.stock > 0).Select(product =>
            {
                product.show_view_selected = false;
                return product;
            }).ToList();
            DialogParameters param = new DialogParameters();
            param.Add("CurrentProductList", resultCurrentProductList);
            param.Add("NewProductList", NewProductList.ToList());
            RequestClose?.Invoke(new DialogResult(ButtonResult.OK, param));
        }

        /// <summary>
        /// When the settings dialog closes with OK, the three display values are read again from
        /// ExtraSettingsObj as stored; the under-10 font fallback in OnDialogOpened is not applied
        /// here.
        /// </summary>
        private void OnOpenSettings()
        {
            _dialogService.ShowDialogSafe("SplitPaymentSettingsView", null, r =>
            {
                if (r.Result == ButtonResult.OK)
                {
                    var extraSettings = Utility.Instance.SolveNorettings.ExtraSettingsObj;
                    SplitTableFontSize = extraSettings.splitTableFontSize;
                    IsShowProductImageInSplitTable = extraSettings.isShowProductImageInSplitTable;
                    IsShowIndexInSplitTable = extraSettings.isShowIndexInSplitTable;
                }
            });
        }

        #endregion [Functions]

        #region [Analytics]

        /// <summary>
        /// Both analytics helpers send a SplitOrderView event whose EventAction property names what
        /// happened.
        /// </summary>
        private static void SendTrackAnlytics(string eventAction)
        {
            var x = new Dictionary<string, string>{
                { "EventAction", eventAction },
            };

            Analytics.TrackEvent("SplitOrderView", x);
        }

        private static void SendTrackNavigateAnlytics()
        {
            var x = new Dictionary<string, string>
            {
                {"EventAction", "Navigate"},
            };

            Analytics.TrackEvent("SplitOrderView", x);
        }

        #endregion [Analytics]

        #region [Navigate Functions]

        public event Action<IDialogResult> RequestClose;

        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
        }

        /// <summary>
        /// Reads PauseSale, ActionType, an optional RawSummaryReceipt and, for Move, PauseSaleTo.
        /// Products from the sale's serialized product_list are numbered from 1 and become
        /// CurrentProductList, replacing the empty list made in the constructor. Without a
        /// PauseSale parameter, only analytics and the display settings are applied.
        /// </summary>
        public void OnDialogOpened(IDialogParameters parameters)
        {
            Log.Information(MethodBase.GetCurrentMethod().Name + " " + GetType().Name + "\n");

            try
            {
                if (parameters.ContainsKey("PauseSale"))
                {
                    var selectedPauseSale = parameters.GetValue<PauseSale>("PauseSale");
                    SelectedPauseSale = selectedPauseSale;

                    var actionType = parameters.GetValue<string>("ActionType");
                    ActionType = actionType;

                    if (parameters.ContainsKey("RawSummaryReceipt"))
                    {
                        RawSummaryReceipt = parameters.GetValue<RawSummaryReceipt>("RawSummaryReceipt");
                    }

                    // ActionType is dereferenced here, so a missing ActionType throws. The empty
                    // catch then ends setup silently, leaving later steps such as the display
                    // settings unapplied.
                    if (ActionType.Equals("Payment"))
                    {
                        Title = $"เลือกรายการสินค้าที่ต้องการชำระเงิน";
                        NewChooseOrderTitle = "ChosenItems".Translate();
                        ConfirmTitleButton = "Payment".Translate();
                    }
                    else if (ActionType.Equals("Move"))
                    {
                        var selectedPauseSaleTo = parameters.GetValue<PauseSale>("PauseSaleTo");
                        Title = $"เลือกรายการสินค้าที่ต้องการย้าย";
                        NewChooseOrderTitle = $"{"ChosenItems".Translate()} {"RestaurantTable".Translate()} #{selectedPauseSaleTo.name}";
                        ConfirmTitleButton = "Confirm".Translate();
                    }

                    var pauseProductList = Utility.Instance.DeserializeObjectList<Product>(SelectedPauseSale.product_list);
                    foreach (var (item, index) in pauseProductList.WithIndex())
                    {
                        item.index = index + 1;
                    }
                    CurrentProductList = new ObservableCollection<Product>(pauseProductList);
                }

                SendTrackNavigateAnlytics();

                var extraSettings = Utility.Instance.SolveNorettings.ExtraSettingsObj;

                SplitTableFontSize = extraSettings.splitTableFontSize;

                // Stored sizes under 10 fall back to 16; 8 becomes 16 while 12 is kept.
                if (SplitTableFontSize < 10)
                    SplitTableFontSize = 16f;

                IsShowProductImageInSplitTable = extraSettings.isShowProductImageInSplitTable;
                IsShowIndexInSplitTable = extraSettings.isShowIndexInSplitTable;
            }
            catch (Exception)
            {
            }
        }

        #endregion [Navigate Functions]
    }
}
