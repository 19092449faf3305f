/*
 * Backs a promotion detail dialog that shows a promotion's title, note, date range, active days,
 * time window, discount tiers and the products it covers. OnDialogOpened turns the Promotion
 * parameter into display strings and product lists. When an OrderList is passed, it copies each
 * matching order line's stock into the listed products so that quantities already ordered appear.
 * The add and delete commands change selected_stock on the bound product and then publish an event
 * through the event aggregator. CloseDialogCommand ends the dialog with ButtonResult.OK.
 */
using Newtonsoft.Json;
using solbeto.DatabaseServices;
using solbeto.Events;
using solbeto.Helper;
using solbeto.Model;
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
    public class PromotionDetailViewModel : BindableBase, IDialogAware
    {
        private const string PROMOTION_DETAIL_DIALOG_HOST = "PromotionDetailDialogHost";
        private readonly IEventAggregator _ea;

        public event Action<IDialogResult> RequestClose;

        public string Title => "";

        private bool _isLoading;

        public bool isLoading
        {
            get { return _isLoading; }
            set { SetProperty(ref _isLoading, value); }
        }

        private List<PromotionDiscount> _promotionDiscountList;

        public List<PromotionDiscount> PromotionDiscountList
        {
            get { return _promotionDiscountList; }
            set { SetProperty(ref _promotionDiscountList, value); }
        }

        private PromotionDiscount _selectedPromotionDiscount;

        public PromotionDiscount SelectedPromotionDiscount
        {
            get { return _selectedPromotionDiscount; }
            // Accepts a value only while the field is still null, so the first assignment stays
            // for the life of this view model and later sets, including null, are ignored without
            // a change notification. The first-tier assignment in OnDialogOpened therefore takes
            // effect only on the first opening.
            set
            {
                if(_selectedPromotionDiscount == null)
                {
                    SetProperty(ref _selectedPromotionDiscount, value);
                }
            }
        }


        private string _promotionTitle;

        public string PromotionTitle
        {
            get { return _promotionTitle; }
            set { SetProperty(ref _promotionTitle, value); }
        }

        private string _note;

        public string Note
        {
            get { return _note; }
            set { SetProperty(ref _note, value); }
        }

        private string _dateText;

        public string DateText
        {
            get { return _dateText; }
            set { SetProperty(ref _dateText, value); }
        }

        private string _dayActiveText;

        public string DayActiveText
        {
            get { return _dayActiveText; }
            set { SetProperty(ref _dayActiveText, value); }
        }

        private string _timeText;

        public string TimeText
        {
            get { return _timeText; }
            set { SetProperty(ref _timeText, value); }
        }

        private List<Product> _productList;

        public List<Product> ProductList
        {
            get { return _productList; }
            set { SetProperty(ref _productList, value); }
        }

        private List<ProductBuffet> _buffetProductList;

        public List<ProductBuffet> BuffetProductList
        {
            get { return _buffetProductList; }
            set { SetProperty(ref _buffetProductList, value); }
        }

        private bool _isShowDetail;

        public bool isShowDetail
        {
            get { return _isShowDetail; }
            set { SetProperty(ref _isShowDetail, value); }
        }

        private bool _isShowTime;

        public bool isShowTime
        {
            get { return _isShowTime; }
            set { SetProperty(ref _isShowTime, value); }
        }

        private DelegateCommand _closeDialogCommand;
        public DelegateCommand CloseDialogCommand =>
            _closeDialogCommand ?? (_closeDialogCommand = new DelegateCommand(OnCloseDialog));

        private DelegateCommand<Product> _addProductToOrderCommand;
        public DelegateCommand<Product> AddProductToOrderCommand =>
            _addProductToOrderCommand ?? (_addProductToOrderCommand = new DelegateCommand<Product>(OnAddProductToOrder));

        private DelegateCommand<Product> _deleteOrderCommand;
        public DelegateCommand<Product> DeleteOrderCommand =>
            _deleteOrderCommand ?? (_deleteOrderCommand = new DelegateCommand<Product>(OnDeleteOrderCommand));

        private DelegateCommand _toggleViewDetailComand;
        /// <summary>
        /// Set and read only in OnDialogOpened.
        /// </summary>
        private Promotion promotion;
        private bool _isShowBuffetDetail;

        /// <summary>
        /// Backed by _isShowBuffetDetail; it is true only when the promotion type's name_en is
        /// exactly "Buffet".
        /// </summary>
        public bool isBuffetPromotion
        {
            get { return _isShowBuffetDetail; }
            set { SetProperty(ref _isShowBuffetDetail, value); }
        }

        public DelegateCommand ToggleViewDetailComand =>
            _toggleViewDetailComand ?? (_toggleViewDetailComand = new DelegateCommand(OnToggleViewDetail));

        public PromotionDetailViewModel(IEventAggregator ea)
        {
            _ea = ea;
            ProductList = new List<Product>();
        }

        /// <summary>
        /// Raises the bound product's selected_stock by one locally, then publishes only its code
        /// on ScannerSentEvent, so subscribers get the code rather than the product or the new
        /// count.
        /// </summary>
        private void OnAddProductToOrder(Product product)
        {
            product.selected_stock = product.selected_stock + 1;
            _ea.GetEvent<ScannerSentEvent>().Publish(product.code);
        }

        /// <summary>
        /// Resets the quantity to zero before publishing the whole product, so DeleteOrderSentEvent
        /// subscribers receive it with selected_stock already 0.
        /// </summary>
        private void OnDeleteOrderCommand(Product product)
        {
            product.selected_stock = 0;
            _ea.GetEvent<DeleteOrderSentEvent>().Publish(product);
        }

        private void OnToggleViewDetail()
        {
            isShowDetail = !isShowDetail;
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


        private void ShowAlertMessage(string message, string title)
        {
            Utility.Instance.ShowAlertDialogAsync(title, message, "", PROMOTION_DETAIL_DIALOG_HOST);
        }

        private void OnCloseDialog()
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
        }

        /// <summary>
        /// Does its work only when a Promotion parameter is present; OrderList is optional, and a
        /// null value skips the stock merge. DateTime.Parse uses the current culture and throws on
        /// an unparseable start_date or end_date, which ends the method before any display value is
        /// set.
        /// </summary>
        public void OnDialogOpened(IDialogParameters parameters)
        {
            Log.Information($"{MethodBase.GetCurrentMethod().Name} {this.GetType().Name}\n");

            if (parameters.ContainsKey("Promotion"))
            {
                promotion = parameters.GetValue<Promotion>("Promotion");
                var orderList = parameters.GetValue<List<Product>>("OrderList");
                var start = DateTime.Parse(promotion.start_date);
                var end = DateTime.Parse(promotion.end_date);

                if(promotion.type.name_en == "Buffet")
                {
                    isBuffetPromotion = true;
                }
                else
                {
                    isBuffetPromotion = false;
                    // Non-buffet promotions need at least one entry in outputDiscounts, because
                    // the first entry becomes the selected tier; buffet promotions leave the
                    // discount list and the selection as they were.
                    PromotionDiscountList = new List<PromotionDiscount>(promotion.outputDiscounts);
                    SelectedPromotionDiscount = PromotionDiscountList[0];
                }

                PromotionTitle = promotion.title;
                // A blank or whitespace-only note is shown as "-".
                Note = string.IsNullOrWhiteSpace(promotion.note) ? "-" : promotion.note;
                DateText = $"{start.ToString("dd MMMM yyyy")} - {end.ToString("dd MMMM yyyy")}";
                // TimeText is built even without a start time; isShowTime is the only value that
                // records whether start_time is set.
                isShowTime = promotion.start_time != null;
                TimeText = $"เวลา {promotion.start_time} น. - {promotion.end_time} น.";
                DayActiveText = Utility.Instance.GetPromotionDaysActive(promotion.days_active);
                // Both lists are built by a JSON round trip of the promotion's inputProducts and
                // buffetProducts, which turns them into Product and ProductBuffet objects for
                // binding.
                ProductList = Utility.Instance.DeserializeObjectList<Product>(JsonConvert.SerializeObject(promotion.inputProducts));
                BuffetProductList = Utility.Instance.DeserializeObjectList<ProductBuffet>(JsonConvert.SerializeObject(promotion.buffetProducts));
                
                if (orderList != null)
                {
                    // Copies stock from the order line with the same _id into each product's
                    // selected_stock; FindIndex returns -1 when there is no match, which leaves
                    // that product's value as it was. For example, an order line for product P
                    // with stock 3 makes P show 3. ToList builds a new list, so ProductList raises
                    // PropertyChanged.
                    ProductList = ProductList.Select(product =>
                    {
                        var index = orderList.FindIndex(order => order._id.Equals(product._id));
                        if (index > -1)
                        {
                            product.selected_stock = orderList[index].stock;
                        }

                        return product;
                    }).ToList();
                }

            }
        }
    }
}
