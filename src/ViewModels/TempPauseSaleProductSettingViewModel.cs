using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using Serilog;
using solbeto.DatabaseServices;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace solbeto.ViewModels
{
    /// <summary>
    /// Dialog for the products paused from sale for a while (the PauseSaleProducts rows). A product
    /// is picked from the shop's products, loaded as the sale screen loads them; each row may get a
    /// start and an end time. Saving replaces every stored row, hands the rows to Utility and
    /// publishes TempPauseSaleProductsChangedEvent.
    /// </summary>
    public class TempPauseSaleProductSettingViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Alerts from this dialog open in the DialogHost with this identifier in the view.
        /// </summary>
        private const string TEMP_PAUSE_SALE_DIALOG_HOST = "TempPauseSaleProductSettingDialogHost";

        private readonly IEventAggregator _ea;
        private readonly IShopsRepository _repository;
        private List<Product> _productList = new List<Product>();

        private string _title = "ปิดการขายสินค้าชั่วคราว";
        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }

        private ObservableCollection<TempPauseSaleProduct> _pausedProducts = new ObservableCollection<TempPauseSaleProduct>();
        public ObservableCollection<TempPauseSaleProduct> PausedProducts
        {
            get { return _pausedProducts; }
            set { SetProperty(ref _pausedProducts, value); }
        }

        private ObservableCollection<Product> _searchProductList = new ObservableCollection<Product>();
        public ObservableCollection<Product> SearchProductList
        {
            get { return _searchProductList; }
            set { SetProperty(ref _searchProductList, value); }
        }

        private string _filterProductList;
        /// <summary>
        /// The text typed in the search box. Each change refilters the products by name or code
        /// and opens the drop-down while there is text.
        /// </summary>
        public string FilterProductList
        {
            get { return _filterProductList; }
            set
            {
                SetProperty(ref _filterProductList, value);
                ApplyFilter();
                IsSearchDropDownOpen = !string.IsNullOrWhiteSpace(value);
            }
        }

        private bool _isSearchDropDownOpen;
        public bool IsSearchDropDownOpen
        {
            get { return _isSearchDropDownOpen; }
            set { SetProperty(ref _isSearchDropDownOpen, value); }
        }

        private bool _isLoading;
        public bool isLoading
        {
            get { return _isLoading; }
            set { SetProperty(ref _isLoading, value); }
        }

        public DelegateCommand<Product> AddProductCommand { get; private set; }
        public DelegateCommand<TempPauseSaleProduct> RemoveProductCommand { get; private set; }
        public DelegateCommand SaveCommand { get; private set; }
        public DelegateCommand CancelCommand { get; private set; }

        public event Action<IDialogResult> RequestClose;

        public TempPauseSaleProductSettingViewModel(IEventAggregator ea, IShopsRepository repository)
        {
            _ea = ea;
            _repository = repository;
            AddProductCommand = new DelegateCommand<Product>(OnAddProduct);
            RemoveProductCommand = new DelegateCommand<TempPauseSaleProduct>(OnRemoveProduct);
            SaveCommand = new DelegateCommand(async () => await OnSaveAsync());
            CancelCommand = new DelegateCommand(OnCancel);
        }

        /// <summary>
        /// A product already in the list (same code) is not added twice. The new row has no times,
        /// so it is paused until removed unless a start or end is typed in.
        /// </summary>
        private void OnAddProduct(Product product)
        {
            if (product == null || string.IsNullOrEmpty(product.code)) return;
            if (!PausedProducts.Any(p => p.code == product.code))
            {
                PausedProducts.Add(new TempPauseSaleProduct
                {
                    productId = product._id,
                    productName = product.name ?? "",
                    code = product.code,
                    image = product.image,
                    createdAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                });
            }
            FilterProductList = "";
        }

        private void OnRemoveProduct(TempPauseSaleProduct row)
        {
            if (row != null) PausedProducts.Remove(row);
        }

        private async Task OnSaveAsync()
        {
            try
            {
                var rows = PausedProducts.ToList();
                var invalid = rows.FirstOrDefault(r => !IsValidPauseTime(r.startTime) || !IsValidPauseTime(r.endTime));
                if (invalid != null)
                {
                    ShowAlertMessage("DialogConfirmErrorCommonTitle".Translate(), invalid.productName + ": HH:mm / yyyy-MM-dd HH:mm");
                    return;
                }

                // The old rows are deleted and the list written in one transaction, so a failed
                // insert leaves the stored rows as they were.
                var db = SQLiteHelper.InstanceCustoms;
                using (IDbTransaction trans = db.GetDBTransaction())
                {
                    await db.DeleteAllPauseSaleProducts(trans);
                    await db.AddPauseSaleProductList(rows, trans);
                    trans.Commit();
                }

                Utility.Instance.SetPausedProducts(rows);
                _ea.GetEvent<TempPauseSaleProductsChangedEvent>().Publish();
                Log.Information("TempPauseSaleProductSetting saved " + rows.Count + " product(s)\n");
                RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
            }
            catch (Exception ex)
            {
                Log.Error(ex, "TempPauseSaleProductSetting save failed");
                ShowAlertMessage("DialogConfirmErrorCommonTitle".Translate(), ex.Message);
            }
        }

        /// <summary>
        /// An empty time, a time of day ("HH:mm") or a date and time, read the way
        /// Utility.IsTempPauseActiveNow reads them.
        /// </summary>
        private static bool IsValidPauseTime(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return true;
            if (!value.Contains("-") && !value.Contains("/") && TimeSpan.TryParse(value, CultureInfo.InvariantCulture, out _)) return true;
            return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out _);
        }

        private void OnCancel()
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }

        private void ApplyFilter()
        {
            string search = FilterProductList.ValueOrDefault().ToLower().Trim();
            var found = string.IsNullOrEmpty(search)
                ? _productList
                : _productList.Where(p => p.name.ValueOrDefault().ToLower().Contains(search) || p.code.ToLower().Contains(search)).ToList();
            SearchProductList = new ObservableCollection<Product>(found);
        }

        private async void ShowAlertMessage(string title, string content)
        {
            try
            {
                await Utility.Instance.ShowAlertDialogAsync(title, content, "", TEMP_PAUSE_SALE_DIALOG_HOST);
            }
            catch (Exception) { }
        }

        #region IDialogAware
        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            Log.Information(MethodBase.GetCurrentMethod().Name + " " + GetType().Name + "\n");
            LoadData();
        }
        #endregion

        /// <summary>
        /// The stored rows come from SQLite, the products to pick from from the server as the sale
        /// screen loads them, or from the local Realm store when the server cannot be reached (only
        /// products with a code, since a pause is matched by code).
        /// </summary>
        private async void LoadData()
        {
            try
            {
                isLoading = true;
                var rows = await SQLiteHelper.InstanceCustoms.GetPauseSaleProducts();
                PausedProducts = new ObservableCollection<TempPauseSaleProduct>(rows);
                var products = await _repository.LoadProductsWithPaginationAsync(true, true, "", false, "", true);
                _productList = products.data.Where(p => !string.IsNullOrEmpty(p.code)).ToList();
                ApplyFilter();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "TempPauseSaleProductSetting load failed");
                ShowAlertMessage("DialogConfirmErrorCommonTitle".Translate(), ex.Message);
            }
            finally
            {
                isLoading = false;
            }
        }
    }
}
