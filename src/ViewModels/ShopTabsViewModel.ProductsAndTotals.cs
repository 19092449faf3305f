/*
 * Holds the bindable state of the shop sales screen: product and category lists with their
 * selections, category drill-down, payment, bank, member and promotion lookups, and the money
 * fields for totals, discounts, service charge, merchant fees, rounding, receipts and paused
 * sales. Almost every member pairs a field with a property whose setter calls Prism's SetProperty,
 * which stores the value and raises PropertyChanged only when it differs from the current one. No
 * amount is computed here: each total is stored exactly as a caller assigns it. Behaviour beyond
 * storage lies in the BaseProductList setter, the category tree toggle command and two forwarding
 * properties.
 */
using solbeto.Model;
using solbeto.Model.Enum;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using Serilog;
namespace solbeto.ViewModels
{
    public partial class ShopTabsViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        #region ---------- Region ----------

        /// <summary>
        /// Replacing the whole collection goes through SetProperty and notifies bindings; adding or
        /// removing items instead relies on ObservableCollection's own CollectionChanged events.
        /// </summary>
        private ObservableCollection<FontScale> _fontScaleList;
        public ObservableCollection<FontScale> FontScaleList
        {
            get { return _fontScaleList; }
            set { SetProperty(ref _fontScaleList, value); }
        }

        /// <summary>
        /// SetProperty compares with the default equality comparer, so assigning the object that is
        /// already selected (or one equal to it, if FontScale overrides Equals) stores nothing and
        /// raises no PropertyChanged.
        /// </summary>
        private FontScale _selectedFontScale;
        public FontScale SelectedFontScale
        {
            get { return _selectedFontScale; }
            set { SetProperty(ref _selectedFontScale, value); }
        }

        #endregion
        #region -------------------- View Product List Area --------------------
        /// <summary>
        /// SelectedProductBaseDetail and SelectedProductDetail are separate fields, so setting one
        /// leaves the other unchanged; a caller that needs both in step must assign both.
        /// </summary>
        private Product _selectedProductBaseDetail;
        public Product SelectedProductBaseDetail
        {
            get { return _selectedProductBaseDetail; }
            set { SetProperty(ref _selectedProductBaseDetail, value); }
        }

        private Product _selectedProductDetail;
        public Product SelectedProductDetail
        {
            get { return _selectedProductDetail; }
            set { SetProperty(ref _selectedProductDetail, value); }
        }

        /// <summary>
        /// Starts at 0. The setter stores any int without checking it against the number of orders,
        /// so callers must keep it within range themselves.
        /// </summary>
        private int _orderSelectedIndex = 0;
        public int OrderSelectedIndex
        {
            get { return _orderSelectedIndex; }
            set { SetProperty(ref _orderSelectedIndex, value); }
        }

        /// <summary>
        /// Strings compare by value, so assigning the same template text again raises no change
        /// notification even if it is a different string instance.
        /// </summary>
        public string ShopDisplayTemplate
        {
            get { return _shopDisplayTemplate; }
            set { SetProperty(ref _shopDisplayTemplate, value); }
        }

        /// <summary>
        /// Holds whatever count a caller computes; nothing in this class recounts offline
        /// transactions or paused sales when the underlying records change.
        /// </summary>
        private int _transactionOfflineCount;
        public int TransactionOfflineCount
        {
            get { return _transactionOfflineCount; }
            set { SetProperty(ref _transactionOfflineCount, value); }
        }

        private int _pauseSaleCount;
        public int PauseSaleCount
        {
            get { return _pauseSaleCount; }
            set { SetProperty(ref _pauseSaleCount, value); }
        }

        /// <summary>
        /// LimitDisplayCount and isShowLimitDisplayCountButton are independent: changing the count
        /// does not show or hide the button, so callers set the flag themselves.
        /// </summary>
        private int _limitDisplayCount;
        public int LimitDisplayCount
        {
            get { return _limitDisplayCount; }
            set { SetProperty(ref _limitDisplayCount, value); }
        }

        private bool _isShowLimitDisplayCountButton;
        public bool isShowLimitDisplayCountButton
        {
            get { return _isShowLimitDisplayCountButton; }
            set { SetProperty(ref _isShowLimitDisplayCountButton, value); }
        }

        /// <summary>
        /// Not derived from ProductListCollectionView; after changing a filter, the caller must
        /// assign the new count here or it keeps showing the old one.
        /// </summary>
        private int _totalFilteredCount;
        public int TotalFilteredCount
        {
            get { return _totalFilteredCount; }
            set { SetProperty(ref _totalFilteredCount, value); }
        }


        private int _noteRestaurantType;
        public int NoteRestaurantType
        {
            get { return _noteRestaurantType; }
            set { SetProperty(ref _noteRestaurantType, value); }
        }

        /// <summary>
        /// SetProperty raises PropertyChanged before InvalidateBaseProductCodeIndex runs, so
        /// handlers reacting to the new list run ahead of that call. Adding to or removing from the
        /// existing list goes through neither step, so content changes reach neither bindings nor
        /// the index unless a list is assigned again.
        /// </summary>
        public List<Product> BaseProductList
        {
            get { return _baseProductList; }
            set
            {
                SetProperty(ref _baseProductList, value);
                // Invalidate the product code index on every BaseProductList assignment.
                InvalidateBaseProductCodeIndex();
            }
        }

        /// <summary>
        /// A plain List, so edits to its items raise no notification; bindings see a change only
        /// when a new list is assigned.
        /// </summary>
        public List<Product> PinProductList
        {
            get { return _pinProductList; }
            set { SetProperty(ref _pinProductList, value); }
        }

        /// <summary>
        /// Get-only, so it can be set only in a constructor or initializer and stays the same view
        /// object for the view model's lifetime; assigning a new ProductList does not replace this
        /// view.
        /// </summary>
        public ICollectionView ProductListCollectionView { get; }

        /// <summary>
        /// Like ProductListCollectionView, fixed once constructed; replacing ProductLiteList
        /// through its setter leaves this view object as it was.
        /// </summary>
        public ICollectionView ProductLiteListCollectionView { get; }


        /// <summary>
        /// Starts as an empty collection, so readers see a non-null list until something else is
        /// assigned; the setter itself accepts null.
        /// </summary>
        private SmartObservableCollection<ProductLite> _productLiteList = new SmartObservableCollection<ProductLite> { };
        public SmartObservableCollection<ProductLite> ProductLiteList
        {
            get { return _productLiteList; }
            set { SetProperty(ref _productLiteList, value); }
        }


        /// <summary>
        /// Also starts empty rather than null; a caller that replaces it gets PropertyChanged for
        /// ProductList, while item edits raise the collection's own events.
        /// </summary>
        private SmartObservableCollection<Product> _productList = new SmartObservableCollection<Product> { };
        public SmartObservableCollection<Product> ProductList
        {
            get { return _productList; }
            set { SetProperty(ref _productList, value); }
        }

        private bool _isShowOrderListForCalculateTotalWeight;
        public bool isShowOrderListForCalculateTotalWeight
        {
            get { return _isShowOrderListForCalculateTotalWeight; }
            set { SetProperty(ref _isShowOrderListForCalculateTotalWeight, value); }
        }

        /// <summary>
        /// CollectionViewSource is a WPF dispatcher object, so these sources are created and used
        /// on the thread that owns them, normally the UI thread.
        /// </summary>
        private CollectionViewSource _orderProductListViewSource;
        public CollectionViewSource OrderProductListViewSource
        {
            get { return _orderProductListViewSource; }
            set { SetProperty(ref _orderProductListViewSource, value); }
        }

        private CollectionViewSource _pauseSaleProductListViewSource;
        public CollectionViewSource PauseSaleProductListViewSource
        {
            get { return _pauseSaleProductListViewSource; }
            set { SetProperty(ref _pauseSaleProductListViewSource, value); }
        }

        /// <summary>
        /// Replacing OrderProductList raises PropertyChanged for the property; adding, removing or
        /// moving orders inside it raises the collection's own change events instead.
        /// </summary>
        private ObservableCollection<Product> _orderProductList;
        public ObservableCollection<Product> OrderProductList
        {
            get { return _orderProductList; }
            set { SetProperty(ref _orderProductList, value); }
        }

        private ObservableCollection<ProductGroup> _productGroupList;
        public ObservableCollection<ProductGroup> ProductGroupList
        {
            get { return _productGroupList; }
            set { SetProperty(ref _productGroupList, value); }
        }

        private ProductGroup _selectedProductGroup;
        public ProductGroup SelectedProductGroup
        {
            get { return _selectedProductGroup; }
            set { SetProperty(ref _selectedProductGroup, value); }
        }


        private Product _selectedProduct;
        public Product SelectedProduct
        {
            get { return _selectedProduct; }
            set { SetProperty(ref _selectedProduct, value); }
        }

        /// <summary>
        /// Stored by reference, so later changes to that Product's fields are visible through
        /// OrderLatest without a new assignment, but raise no PropertyChanged here.
        /// </summary>
        private Product _orderLatest;
        public Product OrderLatest
        {
            get { return _orderLatest; }
            set { SetProperty(ref _orderLatest, value); }
        }

        private Product _selectedProductForListTemplate;
        public Product SelectedProductForListTemplate
        {
            get { return _selectedProductForListTemplate; }
            set { SetProperty(ref _selectedProductForListTemplate, value); }
        }

        /// <summary>
        /// The list template's search box: it offers the products the search term filters, and
        /// its text is that search term.
        /// </summary>
        public ICollectionView FilteredProducts => ProductListCollectionView;

        /// <summary>
        /// Has no field of its own: both accessors go straight to SearchTerm, so reading and
        /// writing it is the same as using SearchTerm. Nothing here raises PropertyChanged under
        /// the name SuggestCompleteProductName, so a binding to it refreshes only when that name is
        /// raised elsewhere.
        /// </summary>
        public string SuggestCompleteProductName
        {
            get { return SearchTerm; }
            set { SearchTerm = value; }
        }

        /// <summary>
        /// A separate collection from OrderProductList; assigning one leaves the other untouched,
        /// so callers keep them in step themselves.
        /// </summary>
        private ObservableCollection<Product> _orderProductListForNotiConverter;
        public ObservableCollection<Product> OrderProductListForNotiConverter
        {
            get { return _orderProductListForNotiConverter; }
            set { SetProperty(ref _orderProductListForNotiConverter, value); }
        }

        private bool _isShowFontSizeList;
        public bool isShowFontSizeList
        {
            get { return _isShowFontSizeList; }
            set { SetProperty(ref _isShowFontSizeList, value); }
        }

        /// <summary>
        /// Because SetProperty skips equal values, setting one of these flags to the value it
        /// already holds raises nothing; anything that reacts to a change of the flag needs it to
        /// go false before it can react to true again.
        /// </summary>
        private bool _isSearchTextBoxFocused;
        public bool isSearchTextBoxFocused
        {
            get { return _isSearchTextBoxFocused; }
            set { SetProperty(ref _isSearchTextBoxFocused, value); }
        }

        private bool _isProductComboBoxFocused;
        public bool isProductComboBoxFocused
        {
            get { return _isProductComboBoxFocused; }
            set { SetProperty(ref _isProductComboBoxFocused, value); }
        }

        private bool _isShowSearchTextBox;
        public bool isShowSearchTextBox
        {
            get { return _isShowSearchTextBox; }
            set { SetProperty(ref _isShowSearchTextBox, value); }
        }

        /// <summary>
        /// Stored as double, unlike most amounts in this class, which are decimal; combining them
        /// needs an explicit cast because C# has no implicit conversion between the two.
        /// </summary>
        private double _selectedOrderTotalStock;
        public double SelectedOrderTotalStock
        {
            get { return _selectedOrderTotalStock; }
            set { SetProperty(ref _selectedOrderTotalStock, value); }
        }

        /// <summary>
        /// Holds the category level currently shown; when drilling down, the outgoing list is kept
        /// on CategoryListStack so it can be restored.
        /// </summary>
        private ObservableCollection<Category> _categoryList;
        public ObservableCollection<Category> CategoryList
        {
            get { return _categoryList; }
            set { SetProperty(ref _categoryList, value); }
        }

        // ── Category Drill-Down Navigation ──────────────────────────────

        private bool _isViewingSubCategories;
        /// <summary>
        /// Not derived from the stack's count; callers set it alongside Push and Pop so that it
        /// agrees with whether a parent level is saved.
        /// </summary>
        public bool isViewingSubCategories
        {
            get { return _isViewingSubCategories; }
            set { SetProperty(ref _isViewingSubCategories, value); }
        }

        private string _parentCategoryName;
        public string ParentCategoryName
        {
            get { return _parentCategoryName; }
            set { SetProperty(ref _parentCategoryName, value); }
        }

        /// <summary>
        /// The field names its tuple elements Categories and Name while the property type leaves
        /// them unnamed; tuple names are not part of the type, so both refer to the same Stack, but
        /// code using the property reads Item1 and Item2. Push and Pop raise no PropertyChanged,
        /// and the last level pushed is the first popped: after pushing A then B, Pop returns B.
        /// Pop on an empty stack throws InvalidOperationException.
        /// </summary>
        private Stack<(ObservableCollection<Category> Categories, string Name)> _categoryListStack
            = new Stack<(ObservableCollection<Category>, string)>();
        public Stack<(ObservableCollection<Category>, string)> CategoryListStack
        {
            get { return _categoryListStack; }
            set { SetProperty(ref _categoryListStack, value); }
        }

        /// <summary>
        /// Both layout types default to 1 until assigned; the setters store any int without
        /// checking it.
        /// </summary>
        private int _categoryQuickLayoutType = 1;
        public int CategoryQuickLayoutType
        {
            get { return _categoryQuickLayoutType; }
            set { SetProperty(ref _categoryQuickLayoutType, value); }
        }

        private int _pinProductDisplayType = 1;
        public int PinProductDisplayType
        {
            get { return _pinProductDisplayType; }
            set { SetProperty(ref _pinProductDisplayType, value); }
        }

        /// <summary>
        /// Starts closed; opening or closing the popup is just assigning this flag.
        /// </summary>
        private bool _isPinProductDisplayPopupOpen = false;
        public bool IsPinProductDisplayPopupOpen
        {
            get { return _isPinProductDisplayPopupOpen; }
            set { SetProperty(ref _isPinProductDisplayPopupOpen, value); }
        }

        public bool IsCategoryTreeExpanded
        {
            get { return _isCategoryTreeExpanded; }
            set { SetProperty(ref _isCategoryTreeExpanded, value); }
        }

        /// <summary>
        /// Built on first read of the property and cached in the field, so every later read returns
        /// the same command. Its action goes through the IsCategoryTreeExpanded setter, so each run
        /// flips the flag and raises PropertyChanged: false becomes true, then false again. With no
        /// CanExecute delegate given, the command can always execute.
        /// </summary>
        private DelegateCommand _toggleCategoryTreeExpandCommand;
        public DelegateCommand ToggleCategoryTreeExpandCommand =>
            _toggleCategoryTreeExpandCommand ?? (_toggleCategoryTreeExpandCommand = new DelegateCommand(() =>
            {
                IsCategoryTreeExpanded = !IsCategoryTreeExpanded;
            }));

        /// <summary>
        /// Uses expression-bodied accessors but behaves exactly like the other properties: the
        /// value is stored and notified only when it changes.
        /// </summary>
        private Shop _selectedManageBranch;
        public Shop SelectedManageBranch
        {
            get => _selectedManageBranch;
            set => SetProperty(ref _selectedManageBranch, value);
        }

        private ObservableCollection<Shop> _headerTabControlList;
        public ObservableCollection<Shop> HeaderTabControlList
        {
            get { return _headerTabControlList; }
            set { SetProperty(ref _headerTabControlList, value); }
        }

        /// <summary>
        /// Typed as IEnumerable, so if a deferred LINQ query is assigned, every enumeration by a
        /// binding or caller runs the query again rather than reading a stored list.
        /// </summary>
        private IEnumerable<TreeItem<Category>> _categoryTreeList;
        public IEnumerable<TreeItem<Category>> CategoryTreeList
        {
            get { return _categoryTreeList; }
            set { SetProperty(ref _categoryTreeList, value); }
        }

        /// <summary>
        /// A Dictionary with the default string comparer, so keys match case-sensitively; reading a
        /// missing key with the indexer throws KeyNotFoundException, while TryGetValue returns
        /// false instead.
        /// </summary>
        private Dictionary<string, List<Category>> _categoryDict;
        public Dictionary<string, List<Category>> CategoryDict
        {
            get { return _categoryDict; }
            set { SetProperty(ref _categoryDict, value); }
        }

        private bool _isShowPromotionLayout;
        public bool isShowPromotionLayout
        {
            get { return _isShowPromotionLayout; }
            set { SetProperty(ref _isShowPromotionLayout, value); }
        }

        private bool _isShowOnlySelectedCategory;
        public bool isShowOnlySelectedCategory
        {
            get { return _isShowOnlySelectedCategory; }
            set { SetProperty(ref _isShowOnlySelectedCategory, value); }
        }

        private int _categoryLayoutType;
        public int CategoryLayoutType
        {
            get { return _categoryLayoutType; }
            set { SetProperty(ref _categoryLayoutType, value); }
        }

        /// <summary>
        /// Same pattern as the other properties, although this field name has no leading
        /// underscore.
        /// </summary>
        private ListCollectionView promotionListCollectionView;
        public ListCollectionView PromotionListCollectionView
        {
            get { return promotionListCollectionView; }
            set { SetProperty(ref promotionListCollectionView, value); }
        }

        private string _promotionNameExpireSoon;
        public string PromotionNameExpireSoon
        {
            get { return _promotionNameExpireSoon; }
            set { SetProperty(ref _promotionNameExpireSoon, value); }
        }

        /// <summary>
        /// BasePromotionList and PromotionList are separate references; nothing here derives one
        /// from the other, so filtering promotions means assigning PromotionList explicitly.
        /// </summary>
        private List<Promotion> _basePromotionList;
        public List<Promotion> BasePromotionList
        {
            get { return _basePromotionList; }
            set { SetProperty(ref _basePromotionList, value); }
        }

        private List<MerchantFeeData> _merchantFeeList;
        public List<MerchantFeeData> MerchantFeeList
        {
            get { return _merchantFeeList; }
            set { SetProperty(ref _merchantFeeList, value); }
        }

        /// <summary>
        /// Not computed from MerchantFeeList; a caller that loads fees must also set this flag, or
        /// it keeps its old value, false at first.
        /// </summary>
        private bool _hasMerchantFees;
        public bool HasMerchantFees
        {
            get { return _hasMerchantFees; }
            set { SetProperty(ref _hasMerchantFees, value); }
        }

        /// <summary>
        /// The selected fee is spread over three fields set one at a time, each raising its own
        /// notification, so between those assignments bindings can briefly see the new name with
        /// the old type or value.
        /// </summary>
        private string _selectedMerchantFeeName = "";
        public string SelectedMerchantFeeName
        {
            get { return _selectedMerchantFeeName; }
            set { SetProperty(ref _selectedMerchantFeeName, value); }
        }

        private int _selectedMerchantFeeType = 0;
        public int SelectedMerchantFeeType
        {
            get { return _selectedMerchantFeeType; }
            set { SetProperty(ref _selectedMerchantFeeType, value); }
        }

        private double _selectedMerchantFeeValue = 0;
        public double SelectedMerchantFeeValue
        {
            get { return _selectedMerchantFeeValue; }
            set { SetProperty(ref _selectedMerchantFeeValue, value); }
        }

        private List<Promotion> _promotionList;
        public List<Promotion> PromotionList
        {
            get { return _promotionList; }
            set { SetProperty(ref _promotionList, value); }
        }


        /// <summary>
        /// Plain List, so bindings see changes only when a new list is assigned.
        /// </summary>
        private List<RelationPrice> _relationPriceList;
        public List<RelationPrice> RelationPriceList
        {
            get { return _relationPriceList; }
            set { SetProperty(ref _relationPriceList, value); }
        }

        private List<ProductSKUList> _productSKUShops;
        public List<ProductSKUList> ProductSKUShops
        {
            get { return _productSKUShops; }
            set { SetProperty(ref _productSKUShops, value); }
        }

        /// <summary>
        /// Same lookup rules as CategoryDict: keys are case-sensitive, and the indexer throws for a
        /// missing key.
        /// </summary>
        private Dictionary<string, List<ProductSKUList>> _productSKUDict;
        public Dictionary<string, List<ProductSKUList>> ProductSKUDict
        {
            get { return _productSKUDict; }
            set { SetProperty(ref _productSKUDict, value); }
        }


        /// <summary>
        /// The bank, payment, delivery and exchange-rate lookups below are plain Lists; editing one
        /// in place raises nothing, only assigning a new list does.
        /// </summary>
        private List<BankAccount> _bankAccountList;
        public List<BankAccount> BankAccountList
        {
            get { return _bankAccountList; }
            set { SetProperty(ref _bankAccountList, value); }
        }

        private List<Bank> _bankList;
        public List<Bank> BankList
        {
            get { return _bankList; }
            set { SetProperty(ref _bankList, value); }
        }

        private List<FoodDelivery> _foodDeliveryList;
        public List<FoodDelivery> FoodDeliveryList
        {
            get { return _foodDeliveryList; }
            set { SetProperty(ref _foodDeliveryList, value); }
        }

        private List<ExchangeRateData> _exchangeRates;
        public List<ExchangeRateData> ExchangeRates
        {
            get { return _exchangeRates; }
            set { SetProperty(ref _exchangeRates, value); }
        }

        private List<OnlinePayment> _onlinePaymentList;
        public List<OnlinePayment> OnlinePaymentList
        {
            get { return _onlinePaymentList; }
            set { SetProperty(ref _onlinePaymentList, value); }
        }


        private List<EDCPayment> _edcPaymentList;
        public List<EDCPayment> EDCPaymentList
        {
            get { return _edcPaymentList; }
            set { SetProperty(ref _edcPaymentList, value); }
        }

        private List<CreditCard> creditCardList;
        public List<CreditCard> CreditCardList
        {
            get { return creditCardList; }
            set { SetProperty(ref creditCardList, value); }
        }

        /// <summary>
        /// Uses the qualified Model.Shop name where other members write Shop; replacing the
        /// collection notifies, while item changes come from ObservableCollection.
        /// </summary>
        private ObservableCollection<Model.Shop> _branchList;
        public ObservableCollection<Model.Shop> BranchList
        {
            get { return _branchList; }
            set { SetProperty(ref _branchList, value); }
        }

        private List<Member> _memberList;
        public List<Member> MemberList
        {
            get { return _memberList; }
            set { SetProperty(ref _memberList, value); }
        }

        /// <summary>
        /// Stored by reference; assigning the member already selected raises no PropertyChanged.
        /// </summary>
        private Member _selectedMember;
        public Member SelectedMember
        {
            get { return _selectedMember; }
            set { SetProperty(ref _selectedMember, value); }
        }

        private bool _isShowToolsMenu;
        public bool isShowToolsMenu
        {
            get { return _isShowToolsMenu; }
            set { SetProperty(ref _isShowToolsMenu, value); }
        }

        /// <summary>
        /// Starts false, so service charge is off until a caller sets it.
        /// </summary>
        private bool _isUseServiceCharge = false;
        public bool isUseServiceCharge
        {
            get { return _isUseServiceCharge; }
            set { SetProperty(ref _isUseServiceCharge, value); }
        }

        /// <summary>
        /// BeforeServiceCharge and ServiceChargeValue are decimal while ServiceChargeRate is
        /// double, so any calculation mixing them needs an explicit cast such as
        /// (decimal)ServiceChargeRate.
        /// </summary>
        private decimal _beforeServiceCharge;
        public decimal BeforeServiceCharge
        {
            get { return _beforeServiceCharge; }
            set { SetProperty(ref _beforeServiceCharge, value); }
        }

        private double _serviceChargeRate;
        public double ServiceChargeRate
        {
            get { return _serviceChargeRate; }
            set { SetProperty(ref _serviceChargeRate, value); }
        }

        private decimal _serviceChargeValue;
        public decimal ServiceChargeValue
        {
            get { return _serviceChargeValue; }
            set { SetProperty(ref _serviceChargeValue, value); }
        }

        private decimal _vatValue;
        public decimal VatValue
        {
            get { return _vatValue; }
            set { SetProperty(ref _vatValue, value); }
        }

        /// <summary>
        /// decimal equality ignores scale: if Total holds 10.0m and 10.00m is assigned, the two
        /// compare equal, the stored value stays 10.0m and no notification is raised.
        /// </summary>
        private decimal _total;
        public decimal Total
        {
            get { return _total; }
            set { SetProperty(ref _total, value); }
        }
        private decimal _totalIncludeDiscount;
        public decimal TotalIncludeDiscount
        {
            get { return _totalIncludeDiscount; }
            set { SetProperty(ref _totalIncludeDiscount, value); }
        }

        private decimal _totalPaid;
        public decimal TotalPaid
        {
            get { return _totalPaid; }
            set { SetProperty(ref _totalPaid, value); }
        }

        /// <summary>
        /// A ready-made string, kept separately from MerchantFeeAmount and
        /// MerchantFeeAmountExcludeVat; changing either amount does not update this text.
        /// </summary>
        public string MerchantFeeDisplay
        {
            get { return _merchantFeeDisplay; }
            set { SetProperty(ref _merchantFeeDisplay, value); }
        }

        /// <summary>
        /// Both fee amounts are stored as given; neither is worked out from the other or from the
        /// selected fee here.
        /// </summary>
        private decimal _merchantFeeAmountExcludeVat;
        public decimal MerchantFeeAmountExcludeVat
        {
            get { return _merchantFeeAmountExcludeVat; }
            set { SetProperty(ref _merchantFeeAmountExcludeVat, value); }
        }

        private decimal _merchantFeeAmount;
        public decimal MerchantFeeAmount
        {
            get { return _merchantFeeAmount; }
            set { SetProperty(ref _merchantFeeAmount, value); }
        }

        private decimal _subTotalExcludeVat;
        public decimal SubTotalExcludeVat
        {
            get { return _subTotalExcludeVat; }
            set { SetProperty(ref _subTotalExcludeVat, value); }
        }

        private decimal _subTotal;
        public decimal SubTotal
        {
            get { return _subTotal; }
            set { SetProperty(ref _subTotal, value); }
        }

        /// <summary>
        /// Four rounding values are kept as double, each assigned on its own; none of them is
        /// computed from another in this class.
        /// </summary>
        private double _roundingAmount;
        public double RoundingAmount
        {
            get { return _roundingAmount; }
            set { SetProperty(ref _roundingAmount, value); }
        }

        private double _roundingAmountExcludeVat;
        public double RoundingAmountExcludeVat
        {
            get { return _roundingAmountExcludeVat; }
            set { SetProperty(ref _roundingAmountExcludeVat, value); }
        }

        private double _roundingAmountDisplay;
        public double RoundingAmountDisplay
        {
            get { return _roundingAmountDisplay; }
            set { SetProperty(ref _roundingAmountDisplay, value); }
        }


        private double _roundingAmountReceipt;
        public double RoundingAmountReceipt
        {
            get { return _roundingAmountReceipt; }
            set { SetProperty(ref _roundingAmountReceipt, value); }
        }

        /// <summary>
        /// decimal, like Total and SubTotal; nothing here keeps it consistent with them.
        /// </summary>
        private decimal _totalPriceExcludeDiscount;
        public decimal TotalPriceExcludeDiscount
        {
            get { return _totalPriceExcludeDiscount; }
            set { SetProperty(ref _totalPriceExcludeDiscount, value); }
        }


        /// <summary>
        /// Layout flags for the order panel; each is assigned on its own and does not change the
        /// other.
        /// </summary>
        private bool _isMaximizeOrderView;
        public bool isMaximizeOrderView
        {
            get { return _isMaximizeOrderView; }
            set { SetProperty(ref _isMaximizeOrderView, value); }
        }


        public bool isShowRightOrderPannelForPortrait
        {
            get { return _isShowRightOrderPannelForPortrait; }
            set { SetProperty(ref _isShowRightOrderPannelForPortrait, value); }
        }



        /// <summary>
        /// DiscountBillType, DiscountBillValue, TotalDiscountBill and DiscountBillPercentValue are
        /// independent; changing the type does not recompute the other three.
        /// </summary>
        public int DiscountBillType
        {
            get { return _discountBillType; }
            set { SetProperty(ref _discountBillType, value); }
        }

        private decimal _discountBillValue;
        public decimal DiscountBillValue
        {
            get { return _discountBillValue; }
            set { SetProperty(ref _discountBillValue, value); }
        }

        private decimal _totalDiscountBill;
        public decimal TotalDiscountBill
        {
            get { return _totalDiscountBill; }
            set { SetProperty(ref _totalDiscountBill, value); }
        }

        private decimal _discountBillPercentValue;
        public decimal DiscountBillPercentValue
        {
            get { return _discountBillPercentValue; }
            set { SetProperty(ref _discountBillPercentValue, value); }
        }

        private bool _isShowComment;
        public bool isShowComment
        {
            get { return _isShowComment; }
            set { SetProperty(ref _isShowComment, value); }
        }

        /// <summary>
        /// Held as given, including null, until a caller assigns text.
        /// </summary>
        private string _receiptComment;
        public string ReceiptComment
        {
            get { return _receiptComment; }
            set { SetProperty(ref _receiptComment, value); }
        }

        /// <summary>
        /// Until assigned, holds the enum's zero value, whichever member that is.
        /// </summary>
        private PrintReceiptType _printReceiptType;
        public PrintReceiptType PrintReceiptType
        {
            get { return _printReceiptType; }
            set { SetProperty(ref _printReceiptType, value); }
        }

        private InstallmentData _installmentReceipt;
        public InstallmentData InstallmentReceipt
        {
            get { return _installmentReceipt; }
            set { SetProperty(ref _installmentReceipt, value); }
        }

        /// <summary>
        /// The double values below hold receipt figures as assigned; nothing in this class derives
        /// them from the decimal totals above.
        /// </summary>
        private double _vatPercentDisplay;
        public double VatPercentDisplay
        {
            get { return _vatPercentDisplay; }
            set { SetProperty(ref _vatPercentDisplay, value); }
        }

        private double _subTotalExcludeVatValue;
        public double SubTotalExcludeVatValue
        {
            get { return _subTotalExcludeVatValue; }
            set { SetProperty(ref _subTotalExcludeVatValue, value); }
        }

        private double _subTotalAll;
        public double SubTotalAll
        {
            get { return _subTotalAll; }
            set { SetProperty(ref _subTotalAll, value); }
        }

        /// <summary>
        /// The ForPauseSale values are kept apart from the live totals, so setting them leaves
        /// Total, MerchantFeeAmount and the rounding values as they are.
        /// </summary>
        private double _totalBeforeDiscountForPauseSale;
        public double TotalBeforeDiscountForPauseSale
        {
            get { return _totalBeforeDiscountForPauseSale; }
            set { SetProperty(ref _totalBeforeDiscountForPauseSale, value); }
        }

        private MerchantFeeData _merchantFeeForPauseSale;
        public MerchantFeeData MerchantFeeForPauseSale
        {
            get { return _merchantFeeForPauseSale; }
            set { SetProperty(ref _merchantFeeForPauseSale, value); }
        }

        private double _merchantFeeDisplayForPauseSale;
        public double MerchantFeeDisplayForPauseSale
        {
            get { return _merchantFeeDisplayForPauseSale; }
            set { SetProperty(ref _merchantFeeDisplayForPauseSale, value); }
        }

        private double _roundingAmountDisplayForPauseSale;
        public double RoundingAmountDisplayForPauseSale
        {
            get { return _roundingAmountDisplayForPauseSale; }
            set { SetProperty(ref _roundingAmountDisplayForPauseSale, value); }
        }

        private double _grandTotalBeforeTax;
        public double GrandTotalBeforeTax
        {
            get { return _grandTotalBeforeTax; }
            set { SetProperty(ref _grandTotalBeforeTax, value); }
        }

        private double _taxVat;
        public double TaxVat
        {
            get { return _taxVat; }
            set { SetProperty(ref _taxVat, value); }
        }

        /// <summary>
        /// Replacing the receipt order list notifies bindings; item edits come through
        /// ObservableCollection's own events.
        /// </summary>
        private ObservableCollection<Order> _orderListReceipt;
        public ObservableCollection<Order> OrderListReceipt
        {
            get { return _orderListReceipt; }
            set { SetProperty(ref _orderListReceipt, value); }
        }

        private ObservableCollection<DiscountExtra> _discountPromotions;
        public ObservableCollection<DiscountExtra> DiscountPromotions
        {
            get { return _discountPromotions; }
            set { SetProperty(ref _discountPromotions, value); }
        }

        private string _etaxCode;
        public string ETaxCode
        {
            get { return _etaxCode; }
            set { SetProperty(ref _etaxCode, value); }
        }

        private TransactionData _transactionReceipt;
        public TransactionData TransactionReceipt
        {
            get { return _transactionReceipt; }
            set { SetProperty(ref _transactionReceipt, value); }
        }

        /// <summary>
        /// Defaults to 1; the setter stores any int without checking it.
        /// </summary>
        private int _calculateVersionCode = 1;
        public int CalculateVersionCode
        {
            get { return _calculateVersionCode; }
            set { SetProperty(ref _calculateVersionCode, value); }
        }

        /// <summary>
        /// QueueNumber and OrderQueueNumber are separate fields; setting one does not change the
        /// other.
        /// </summary>
        private int _queueNumber;
        public int QueueNumber
        {
            get { return _queueNumber; }
            set { SetProperty(ref _queueNumber, value); }
        }


        private bool _showQueueBarCodeInOrderReceipt;
        public bool showQueueBarCodeInOrderReceipt
        {
            get { return _showQueueBarCodeInOrderReceipt; }
            set { SetProperty(ref _showQueueBarCodeInOrderReceipt, value); }
        }

        private bool _showQueueBarCodeInOrderLabel;
        public bool showQueueBarCodeInOrderLabel
        {
            get { return _showQueueBarCodeInOrderLabel; }
            set { SetProperty(ref _showQueueBarCodeInOrderLabel, value); }
        }

        private int _orderQueueNumber;
        public int OrderQueueNumber
        {
            get { return _orderQueueNumber; }
            set { SetProperty(ref _orderQueueNumber, value); }
        }

        /// <summary>
        /// BitmapImage is a WPF dispatcher object: unless it is frozen, only the thread that
        /// created it can use it, so an image built on a background thread must be frozen before it
        /// is assigned here for binding.
        /// </summary>
        private System.Windows.Media.Imaging.BitmapImage _receiptImage;
        public System.Windows.Media.Imaging.BitmapImage ReceiptImage
        {
            get { return _receiptImage; }
            set { SetProperty(ref _receiptImage, value); }
        }

        private bool _isShowLCDCustomerDisplay;
        public bool isShowLCDCustomerDisplay
        {
            get { return _isShowLCDCustomerDisplay; }
            set { SetProperty(ref _isShowLCDCustomerDisplay, value); }
        }


        /// <summary>
        /// Not tied to MQTTNotificationList.Count; callers update this count themselves when
        /// notifications are added or removed.
        /// </summary>
        private int _mqttNotificationListCount;
        public int MQTTNotificationListCount
        {
            get { return _mqttNotificationListCount; }
            set { SetProperty(ref _mqttNotificationListCount, value); }
        }

        private int _ecommerceCount;
        public int EcommerceCount
        {
            get { return _ecommerceCount; }
            set { SetProperty(ref _ecommerceCount, value); }
        }

        private ObservableCollection<MQTTNotification> _mqttNotificationList;
        public ObservableCollection<MQTTNotification> MQTTNotificationList
        {
            get { return _mqttNotificationList; }
            set { SetProperty(ref _mqttNotificationList, value); }
        }

        private string _version;
        public string Version
        {
            get { return _version; }
            set { SetProperty(ref _version, value); }
        }

        /// <summary>
        /// Holds the weight a caller computes; adding or removing orders does not update it here.
        /// </summary>
        private double _totalWeight;
        public double TotalWeight
        {
            get { return _totalWeight; }
            set { SetProperty(ref _totalWeight, value); }
        }

        /// <summary>
        /// Stored by reference; later changes to that PauseSale's fields show through this property
        /// but raise no PropertyChanged.
        /// </summary>
        private PauseSale _tmpPauseSale;
        public PauseSale TmpPauseSale
        {
            get { return _tmpPauseSale; }
            set { SetProperty(ref _tmpPauseSale, value); }
        }

        /// <summary>
        /// decimal like the totals, so combining it with a Total needs no cast.
        /// </summary>
        private decimal _usePointValue;
        public decimal UsePointValue
        {
            get { return _usePointValue; }
            set { SetProperty(ref _usePointValue, value); }
        }
        #endregion
    }
}
