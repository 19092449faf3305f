/*
 * Backs a Prism dialog for adding a product that was not found in stock. Prism calls
 * OnDialogOpened, and when a "barcode" parameter is present, LoadData fills the form's name and
 * code and loads the category and unit lists, selecting the first entry of each. Both save
 * commands run OnSaveCommand. It parses the Price, Cost and Stock text, sets fixed defaults, calls
 * CreateProduct and, on success, raises RequestClose with the created product and an isAddToCart
 * flag. Failures are shown as alerts in a named dialog host, and isLoading is set around each
 * repository call.
 */
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Services;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using Serilog;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;

namespace solbeto.ViewModels
{
    public class CreateProductFormViewModel : BindableBase, IDialogAware
    {
        
        /// <summary>
        /// Identifier of the dialog host that ShowAlertMessage targets, so alerts appear inside
        /// this dialog.
        /// </summary>
        private const string CREATE_PRODUCT_FORM_DIALOG_HOST = "CreateProductFormDialogHost";

        private readonly IShopsRepository _repository;

        private string _title = "ไม่พบสินค้านี้ในสต็อก กรุณาเพิ่มสินค้า";
        public string Title { get { return _title; } set { SetProperty(ref _title, value); } }

        private bool _isLoading;
        public bool isLoading { get { return _isLoading; } set { SetProperty(ref _isLoading, value); } }

        private bool _isAddMore;
        public bool isAddMore { get { return _isAddMore; } set { SetProperty(ref _isAddMore, value); } }

        private CreateProductForm _productForm;
        public CreateProductForm ProductForm { get => _productForm; set { SetProperty(ref _productForm, value); } }

        /// <summary>
        /// Price, Cost and Stock stay as raw text until save, when double.Parse converts them; text
        /// that does not parse throws, and the catch in OnSaveCommand shows the message.
        /// </summary>
        private string _price;
        public string Price { get => _price; set { SetProperty(ref _price, value); } }

        private string _cost;
        public string Cost { get => _cost; set { SetProperty(ref _cost, value); } }

        private string _stock;
        public string Stock { get => _stock; set { SetProperty(ref _stock, value); } }

        /// <summary>
        /// Set by isValidForm: true when the name is blank, false once a save passes validation.
        /// </summary>
        private bool _isProductNameRequire;
        public bool isProductNameRequire { get => _isProductNameRequire; set { SetProperty(ref _isProductNameRequire, value); } }

        private ObservableCollection<Category> _categories;
        public ObservableCollection<Category> Categories { get => _categories; set { SetProperty(ref _categories, value); } }

        private Category _selectedCategory;
        public Category SelectedCategory { get => _selectedCategory; set { SetProperty(ref _selectedCategory, value); } }

        private ObservableCollection<Unit> _units;
        public ObservableCollection<Unit> Units { get => _units; set { SetProperty(ref _units, value); } }

        private Unit _selectedUnit;
        public Unit SelectedUnit { get => _selectedUnit; set { SetProperty(ref _selectedUnit, value); } }

        public DelegateCommand ToggleAddMoreCommand
        {
            // Each command is created on first access and then reused.
            get => _toggleAddMoreCommand
                    ?? (_toggleAddMoreCommand = new DelegateCommand(OnToggleAddMore));

        }
        private DelegateCommand _toggleAddMoreCommand;

        public DelegateCommand SaveCommand
        {
            get => _saveCommand
                    ?? (_saveCommand = new DelegateCommand(() => {OnSaveCommand(); }));

        }
        private DelegateCommand _saveCommand;

        public DelegateCommand SaveAndAddToCartCommand
        {
            get => _saveAndAddToCartCommand
                    ?? (_saveAndAddToCartCommand = new DelegateCommand(OnSaveAndAddToCartCommand));

        }
        private DelegateCommand _saveAndAddToCartCommand;

        public CreateProductFormViewModel(IShopsRepository repository)
        {
            _repository = repository;
            ProductForm = new CreateProductForm();
        }

        private void ShowLoading()
        {
            isLoading = true;
        }
        private void HideLoading()
        {
            isLoading = false;
        }

        private void OnToggleAddMore()
        {
            isAddMore = !isAddMore;
        }

        /// <summary>
        /// Only the product name is checked; a null form fails without changing
        /// isProductNameRequire.
        /// </summary>
        private bool isValidForm()
        {
            if (ProductForm == null) return false;
            if(string.IsNullOrWhiteSpace(ProductForm.name))
            {
                isProductNameRequire = true;
                return false;
            }
            else
            {
                isProductNameRequire = false;
                return true;
            }
        }

        /// <summary>
        /// Because this is async void, callers cannot await it; every exception is handled by the
        /// catch below. isAddToCart is only passed through into the close parameters.
        /// </summary>
        private async void OnSaveCommand(bool isAddToCart = false)
        {
            try
            {
                if (isValidForm())
                {
                    ShowLoading();

                    // A blank Price becomes 0; "12.5" becomes 12.5. special_price is then copied
                    // from this value, so both match.
                    ProductForm.price = !string.IsNullOrWhiteSpace(Price) ? double.Parse(Price) : 0;
                    ProductForm.special_price = ProductForm.price;
                    // If no categories or units were loaded, these selections are null, so these
                    // lines throw and the catch reports the exception message.
                    ProductForm.category = SelectedCategory._id;
                    ProductForm.unit = SelectedUnit._id;
                    ProductForm.discount_type = 1;
                    ProductForm.cost_discount_price = 0;
                    ProductForm.lastupdate = Utility.Instance.GetDateTimeCurrent();
                    ProductForm.min_stock = 5;
                    ProductForm.cost = !string.IsNullOrWhiteSpace(Cost) ? double.Parse(Cost) : 0;
                    // A blank Stock defaults to 1, while blank Price and Cost default to 0.
                    ProductForm.stock = !string.IsNullOrWhiteSpace(Stock) ? double.Parse(Stock) : 1;

                    var product = await _repository.CreateProduct(ProductForm);


                    HideLoading();

                    // Any success count above zero closes the dialog, returning the first element
                    // of data as "Product" along with the add-to-cart flag.
                    if (product.success > 0)
                    {
                        var dialogParameters = new DialogParameters();
                        dialogParameters.Add("isAddToCart", isAddToCart);
                        dialogParameters.Add("Product", product.data[0]);

                        RequestClose?.Invoke(new DialogResult(ButtonResult.OK, dialogParameters));
                    }
                    else
                    {
                        // Uses the server's message when present, otherwise a fixed fallback text.
                        string errorMessage = !string.IsNullOrWhiteSpace(product.message) ? product.message : "ไม่สามารถเพิ่มสินค้าได้ในขณะนี้ กรุณาลองใหม่อีกครั้ง";
                        // A message containing E11000 (MongoDB's duplicate-key code) is replaced
                        // with one naming ProductForm.code.
                        errorMessage = errorMessage.Contains("E11000") ? $"รหัสสินค้า {ProductForm.code} นี้ มีอยู่ในระบบแล้ว" : errorMessage;
                        ShowAlertMessage("DialogConfirmErrorCommonTitle".Translate(), errorMessage);
                    }
                }
            }catch (Exception ex)
            {
                // Clears the loading flag even if the failure came before or during the repository
                // call.
                HideLoading();
                ShowAlertMessage("DialogConfirmErrorCommonTitle".Translate(), ex.Message);
            }
        }

        private void OnSaveAndAddToCartCommand()
        {
            // Same save path; only the isAddToCart value in the close result differs.
            OnSaveCommand(true);
        }

        private void ShowAlertMessage(string title, string message)
        {
            // The returned task is not awaited, so this method returns before the alert is closed.
            Utility.Instance.ShowAlertDialogAsync(title, message, "", CREATE_PRODUCT_FORM_DIALOG_HOST, null);
        }

        public event Action<IDialogResult> RequestClose;

        public bool CanCloseDialog()
        {
            // The dialog can always be closed, including while a save is in progress.
            return true;
        }

        public void OnDialogClosed()
        {
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {

            Log.Information(MethodBase.GetCurrentMethod().Name + " " + GetType().Name + "\n");

            // Without a barcode, nothing is loaded: the form stays as the constructor left it, and
            // the category and unit lists stay unset.
            if (parameters.ContainsKey("barcode"))
            {
                LoadData(parameters);
            }
        }

        /// <summary>
        /// Async void with its own catch, so load errors appear as alerts rather than reaching
        /// OnDialogOpened.
        /// </summary>
        private async void LoadData(IDialogParameters parameters)
        {
            try
            {
                ShowLoading();

                var barcode = parameters.GetValue<string>("barcode");

                GlobalLookupProduct globalProduct = parameters.GetValue<GlobalLookupProduct>("globalProduct");

                // A fresh form replaces any earlier state; a global lookup result supplies both
                // name and code, otherwise the scanned barcode becomes the code.
                ProductForm = new CreateProductForm();

                if(globalProduct != null)
                {
                    ProductForm.name = globalProduct.name;
                    ProductForm.code = globalProduct.code;
                }
                else
                {
                    ProductForm.code = barcode;
                }

                // Raised again because the ProductForm setter fired before name and code were
                // assigned.
                RaisePropertyChanged("ProductForm");

                var rawProduct = await _repository.LoadRawProductForCreate();

                // A null result leaves Categories, Units and the selections unchanged.
                if(rawProduct != null)
                {
                    Categories = new ObservableCollection<Category>(rawProduct.category);
                    Units = new ObservableCollection<Unit>(rawProduct.unit);
                    if (Categories.Any())
                    {
                        SelectedCategory = Categories[0];
                    }

                    if (Units.Any())
                    {
                        SelectedUnit = Units[0];
                    }

                }
                

                 HideLoading();

            }
            catch (Exception ex)
            {
                HideLoading();
                ShowAlertMessage("DialogConfirmErrorCommonTitle".Translate(), ex.Message);
            }
        }
    }
}
