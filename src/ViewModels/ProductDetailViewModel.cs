/*
 * Backs a product detail dialog that shows the promotions, wholesale prices and relation prices
 * for one product. OnDialogOpened reads the Product, PromotionList and RelationPriceProduct
 * parameters, keeps only the promotions that list this product, and picks the first tab that has
 * content. Adding a wholesale or relation-price entry publishes an event through the event
 * aggregator and leaves the dialog open. Choosing a promotion closes the dialog and returns that
 * promotion in the result.
 */
using solbeto.Events;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Services;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace solbeto.ViewModels
{
    public class ProductDetailViewModel : BindableBase, IDialogAware
    {
        public event Action<IDialogResult> RequestClose;



        private const string PRODUCT_DETAIL_DIALOG_HOST = "ProductDetailDialogHost";
        private readonly IDialogService _dialogService;
        private readonly IEventAggregator _ea;

        public string Title => "";

        private bool _isLoading;

        public bool isLoading
        {
            get { return _isLoading; }
            set { SetProperty(ref _isLoading, value); }
        }

        /// <summary>
        /// Tab order is fixed: 0 is promotions, 1 is wholesale prices and 2 is relation prices, as
        /// set by both OnSelectedTabs and OnDialogOpened.
        /// </summary>
        private int _selectedTabIndex;

        public int SelectedTabIndex
        {
            get { return _selectedTabIndex; }
            set { SetProperty(ref _selectedTabIndex, value); }
        }

        private Product _product;

        public Product Product
        {
            get { return _product; }
            set { SetProperty(ref _product, value); }
        }

        private List<Promotion> _promotionActiveList;

        public List<Promotion> PromotionActiveList
        {
            get { return _promotionActiveList; }
            set { SetProperty(ref _promotionActiveList, value); }
        }

        private List<RelationPriceProduct> _relationPriceProductList;

        public List<RelationPriceProduct> RelationPriceProductList
        {
            get { return _relationPriceProductList; }
            set { SetProperty(ref _relationPriceProductList, value); }
        }

        private DelegateCommand<string> _selectedTabsCommand;
        public DelegateCommand<string> SelectedTabsCommand =>
            _selectedTabsCommand ?? (_selectedTabsCommand = new DelegateCommand<string>(OnSelectedTabs));

        private DelegateCommand<Promotion> _viewPromotionDetailCommand;
        public DelegateCommand<Promotion> ViewPromotionDetailCommand =>
            _viewPromotionDetailCommand ?? (_viewPromotionDetailCommand = new DelegateCommand<Promotion>(OnViewPromotionDetail));

        private DelegateCommand<WholeSalePrice> _addProductWholeSalePriceCommand;
        public DelegateCommand<WholeSalePrice> AddProductWholeSalePriceCommand =>
            _addProductWholeSalePriceCommand ?? (_addProductWholeSalePriceCommand = new DelegateCommand<WholeSalePrice>(OnAddProductWholeSalePrice));

        private DelegateCommand<RelationPriceProduct> _addRelationPriceProductCommand;
        public DelegateCommand<RelationPriceProduct> AddRelationPriceProductCommand =>
            _addRelationPriceProductCommand ?? (_addRelationPriceProductCommand = new DelegateCommand<RelationPriceProduct>(OnAddRelationPriceProduct));

        public ProductDetailViewModel(IEventAggregator ea, IDialogService dialogService)
        {
            _ea = ea;
            _dialogService = dialogService;
            PromotionActiveList = new List<Promotion>();
            RelationPriceProductList = new List<RelationPriceProduct>();
        }

        /// <summary>
        /// Maps a tab key from the view to an index: "promotion" gives 0, "wholesale" gives 1, and
        /// any other string, including null, falls through to 2.
        /// </summary>
        private void OnSelectedTabs(string parameter)
        {
            if(parameter == "promotion")
            {
                SelectedTabIndex = 0;
            }
            else if (parameter == "wholesale")
            {
                SelectedTabIndex = 1;
            } else
            {
                SelectedTabIndex = 2;
            }

        }

        /// <summary>
        /// Closes the dialog with ButtonResult.Cancel, not OK, but still puts the chosen promotion
        /// under the "Promotion" key, the same key PromotionDetailViewModel.OnDialogOpened reads,
        /// so a Cancel result from here can carry a promotion.
        /// </summary>
        private void OnViewPromotionDetail(Promotion promotion)
        {
            var dialogParameters = new DialogParameters
            {
                {"Promotion", promotion },
            };
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel, dialogParameters));
        }

        private void OnAddProductWholeSalePrice(WholeSalePrice wholeSale)
        {
            // Sets selected_stock on the object returned by ObjectCopier.Clone, not on the bound
            // Product, and the tier's amount becomes that quantity; for example, a tier with
            // amount 12 publishes the product with selected_stock 12.
            var product = ObjectCopier.Clone(Product);
            product.selected_stock = wholeSale.amount;
            _ea.GetEvent<AddProductToOrderForWholeSaleSentEvent>().Publish(product);
        }

        private void OnAddRelationPriceProduct(RelationPriceProduct relationPriceProduct)
        {
            // Publishes what ObjectCopier.Clone returns for the chosen entry; this method does not
            // change the entry held in RelationPriceProductList.
            var product = ObjectCopier.Clone(relationPriceProduct);
            _ea.GetEvent<AddProductToOrderForRelationPriceSentEvent>().Publish(product);
        }


        public bool CanCloseDialog()
        {
            return true;
        }


        public void OnDialogClosed()
        {
           
        }

        private void ShowLoading()
        {
            isLoading = true;
        }

        private void HideLoading()
        {
            isLoading = false;
        }


        private void ShowAlertMessage(string message, string title, string indentifier = PRODUCT_DETAIL_DIALOG_HOST)
        {
            Utility.Instance.ShowAlertDialogAsync(title, message, "", PRODUCT_DETAIL_DIALOG_HOST);
        }

        /// <summary>
        /// Product is applied first because the promotion filter below compares against
        /// Product._id. Each key is optional, and a missing key leaves the current value in place,
        /// such as the empty lists from the constructor.
        /// </summary>
        public void OnDialogOpened(IDialogParameters parameters)
        {
            Log.Information($"{MethodBase.GetCurrentMethod().Name} {this.GetType().Name}\n");

            if(parameters.ContainsKey("Product"))
            {
                Product = parameters.GetValue<Product>("Product");
            }

            if(parameters.ContainsKey("PromotionList"))
            {
                var promotionList = parameters.GetValue<List<Promotion>>("PromotionList");
                // Keeps the promotions whose inputProducts contain an entry with this product's
                // _id and drops those with null inputProducts; for example, of A with inputs X and
                // Y and B with input Z, only A stays when Product is X.
                var findPromotionActive = promotionList.Where(promotion => promotion.inputProducts != null && promotion.inputProducts.Any(inputProduct =>  Product._id.Equals(inputProduct._id))).ToList();
                PromotionActiveList = new List<Promotion>(findPromotionActive);
            }

            if (parameters.ContainsKey("RelationPriceProduct"))
            {
                var relationPriceActiveList = parameters.GetValue<List<RelationPriceProduct>>("RelationPriceProduct");
                // Copied into a new list so that SetProperty sees a different reference and raises
                // PropertyChanged, even when the caller passes the same list again.
                RelationPriceProductList = new List<RelationPriceProduct>(relationPriceActiveList);
            }

            // Opens on the first tab with content, checked in the order promotion, wholesale,
            // relation price; if none applies, SelectedTabIndex keeps its current value.
            if(PromotionActiveList?.Count > 0)
            {
                SelectedTabIndex = 0;
            }
            else if (Product.status_wholesale_price)
            {
                SelectedTabIndex = 1;
            }
            else if(RelationPriceProductList?.Count > 0)
            {
                SelectedTabIndex = 2;
            }
        }
    }
}
