/*
 * Holds the bindable state of the shop tab view model: point and discount figures, feature and
 * connection switches, print templates, pause-sale, kiosk and kitchen data, and lookup
 * dictionaries. Each property wraps a backing field and writes it through Prism's SetProperty.
 * SetProperty stores the value and raises PropertyChanged only when the new value differs from the
 * old one, so WPF bindings refresh only on real changes. Replacing a List or Dictionary notifies
 * bindings, but editing one in place does not; ObservableCollection properties also report item
 * changes. Only isSaleReadyForKiosk does more in its setter.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using MaterialDesignThemes.Wpf;
using Prism.Mvvm;
using Prism.Regions;
using solbeto.Model;
using solbeto.Views;
using solbeto.Model.Enum;
using System.Windows.Media.Imaging;
using System.Collections.Specialized;

namespace solbeto.ViewModels
{
    public partial class ShopTabsViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        /// <summary>
        /// NewPointValue is a double while DiscountPointValue is a decimal, and C# has no implicit
        /// conversion between the two, so any code that combines them needs an explicit cast.
        /// Because of SetProperty, assigning 5.0 twice in a row raises PropertyChanged once, on the
        /// first call.
        /// </summary>
        private double _newPointValue;
        public double NewPointValue
        {
            get { return _newPointValue; }
            set { SetProperty(ref _newPointValue, value); }
        }
        /// <summary>
        /// Nothing here derives this string or the other point texts from the numeric point
        /// properties. Each one is assigned on its own, so a text and a number can disagree until
        /// both have been set.
        /// </summary>
        private string _newPointText;
        public string NewPointText
        {
            get { return _newPointText; }
            set { SetProperty(ref _newPointText, value); }
        }
        private string _pointBalanceText;
        public string PointBalanceText
        {
            get { return _pointBalanceText; }
            set { SetProperty(ref _pointBalanceText, value); }
        }
        private string _earnPointText;
        public string EarnPointText
        {
            get { return _earnPointText; }
            set { SetProperty(ref _earnPointText, value); }
        }
        /// <summary>
        /// As a decimal this amount keeps exact base-10 values: 0.1m + 0.2m is exactly 0.3m, where
        /// the same sum in double is not. It is 0 until first assigned.
        /// </summary>
        private decimal _discountPointValue;
        public decimal DiscountPointValue
        {
            get { return _discountPointValue; }
            set { SetProperty(ref _discountPointValue, value); }
        }
        /// <summary>
        /// The getter returns _pointHistories as is, and that field is null until a list is
        /// assigned. Adding items to the existing List raises no notification, so assign a new list
        /// to make bound views re-read it.
        /// </summary>
        private List<MemberPointHistory> _pointHistories;
        public List<MemberPointHistory> PointHistoryList
        {
            get { return _pointHistories; }
            set { SetProperty(ref _pointHistories, value); }
        }

        //Coupon + Promotion
        private decimal _discountPromotionValue;
        /// <summary>
        /// This promotion amount is stored apart from DiscountPromotionList and DiscountCouponList.
        /// No code here sums those lists into it, so whoever changes the lists must update this
        /// value too.
        /// </summary>
        public decimal DiscountPromotionValue
        {
            get { return _discountPromotionValue; }
            set { SetProperty(ref _discountPromotionValue, value); }
        }
        private DiscountExtra _discountPoint;
        /// <summary>
        /// The property name is spelled DiscounPoint and the field _discountPoint. Binding paths
        /// refer to the property name exactly as spelled, so renaming it breaks XAML bindings
        /// without a compile error. It holds one DiscountExtra and is null until assigned.
        /// </summary>
        public DiscountExtra DiscounPoint
        {
            get { return _discountPoint; }
            set { SetProperty(ref _discountPoint, value); }
        }

        /// <summary>
        /// The promotion and coupon discounts are plain Lists. Replacing the reference notifies
        /// bindings, but an in-place Add or Remove does not.
        /// </summary>
        private List<DiscountExtra> _discountPromotionList;
        public List<DiscountExtra> DiscountPromotionList
        {
            get { return _discountPromotionList; }
            set { SetProperty(ref _discountPromotionList, value); }
        }
        private List<DiscountExtra> _discountCouponList;
        public List<DiscountExtra> DiscountCouponList
        {
            get { return _discountCouponList; }
            set { SetProperty(ref _discountCouponList, value); }
        }

        /// <summary>
        /// As an ObservableCollection, Add, Remove and Clear on this collection reach bound item
        /// controls directly, and assigning a new collection also raises PropertyChanged. WPF
        /// rejects CollectionChanged raised from a non-UI thread unless collection synchronization
        /// is enabled, so edits from background work must be marshaled to the dispatcher.
        /// </summary>
        private ObservableCollection<DiscountExtra> _discountExtraList;
        public ObservableCollection<DiscountExtra> DiscountExtraList
        {
            get { return _discountExtraList; }
            set { SetProperty(ref _discountExtraList, value); }
        }
        
        /// <summary>
        /// No code here sums DiscountExtraList into this value. Keeping the two in step is the
        /// caller's job.
        /// </summary>
        private decimal _discountExtraValue;
        public decimal DiscountExtraValue
        {
            get { return _discountExtraValue; }
            set { SetProperty(ref _discountExtraValue, value); }
        }

        /// <summary>
        /// ShopPanelRatioFirst and ShopPanelRatioSecond are separate ints that both start at 0.
        /// Nothing here ties them together, so any rule linking the pair is kept by whoever assigns
        /// them.
        /// </summary>
        private int _shopPanelRatioFirst;
        public int ShopPanelRatioFirst
        {
            get { return _shopPanelRatioFirst; }
            set { SetProperty(ref _shopPanelRatioFirst, value); }
        }

        private int _shopPanelRatioSecond;
        public int ShopPanelRatioSecond
        {
            get { return _shopPanelRatioSecond; }
            set { SetProperty(ref _shopPanelRatioSecond, value); }
        }

        private int _productImageLandscapeHeight;
        public int ProductImageLandscapeHeight
        {
            get { return _productImageLandscapeHeight; }
            set { SetProperty(ref _productImageLandscapeHeight, value); }
        }

        /// <summary>
        /// A plain string with no validation; it is null until assigned, and any value is accepted.
        /// </summary>
        private string _contentModeProductImage;
        public string ContentModeProductImage
        {
            get { return _contentModeProductImage; }
            set { SetProperty(ref _contentModeProductImage, value); }
        }

        /// <summary>
        /// ReceiptDateTime, QRCodeDateTime and BuffetEndServiceDateTime are strings, not DateTime.
        /// They carry whatever format the assigning code chose, so comparing or sorting them
        /// requires parsing them back first.
        /// </summary>
        private string _receiptDateTime;
        public string ReceiptDateTime
        {
            get { return _receiptDateTime; }
            set { SetProperty(ref _receiptDateTime, value); }
        }
        private string _qrCodeDateTime;
        public string QRCodeDateTime
        {
            get { return _qrCodeDateTime; }
            set { SetProperty(ref _qrCodeDateTime, value); }
        }

        private string _buffetEndServiceDateTime;
        public string BuffetEndServiceDateTime
        {
            get { return _buffetEndServiceDateTime; }
            set { SetProperty(ref _buffetEndServiceDateTime, value); }
        }

        /// <summary>
        /// SetProperty compares values with EqualityComparer&lt;T&gt;.Default. Unless CurrentOrder
        /// overrides Equals, that is a reference check, so assigning the same instance again after
        /// editing its contents raises no PropertyChanged.
        /// </summary>
        private CurrentOrder _customerDisplayData;
        public CurrentOrder CustomerDisplayData
        {
            get { return _customerDisplayData; }
            set { SetProperty(ref _customerDisplayData, value); }
        }

        /// <summary>
        /// OrderedDictionary is the non-generic collection. Keys and values are typed object and
        /// need a cast on read, and entries keep insertion order and can be read by position as
        /// well as by key. It is null until assigned.
        /// </summary>
        private OrderedDictionary _orderDict;
        public OrderedDictionary OrderDict
        {
            get { return _orderDict; }
            set { SetProperty(ref _orderDict, value); }
        }

        /// <summary>
        /// Bound item controls see in-place edits to this collection; assigning a new one also
        /// notifies the property itself.
        /// </summary>
        private ObservableCollection<Product> _pauseSaleProductList;
        public ObservableCollection<Product> PauseSaleProductList
        {
            get { return _pauseSaleProductList; }
            set { SetProperty(ref _pauseSaleProductList, value); }
        }

        /// <summary>
        /// Holds a single PauseSale, apart from the PauseSales list; it is null until assigned.
        /// </summary>
        private PauseSale _pauseSaleForPrint;
        public PauseSale PauseSaleForPrint
        {
            get { return _pauseSaleForPrint; }
            set { SetProperty(ref _pauseSaleForPrint, value); }
        }
       

        private string _titlePauseSale;
        public string TitlePauseSale
        {
            get { return _titlePauseSale; }
            set { SetProperty(ref _titlePauseSale, value); }
        }

        /// <summary>
        /// Like every bool in this class, this feature switch starts false, so each feature reads
        /// as off until some code sets it.
        /// </summary>
        private bool _isEnableQueueDisplay;
        public bool isEnableQueueDisplay
        {
            get { return _isEnableQueueDisplay; }
            set { SetProperty(ref _isEnableQueueDisplay, value); }
        }

        private bool _isEnableRestaurant;
        public bool isEnableRestaurant
        {
            get { return _isEnableRestaurant; }
            set { SetProperty(ref _isEnableRestaurant, value); }
        }

        /// <summary>
        /// The MQTT switches and connection flags below are only stored here; assigning them does
        /// not connect or start anything.
        /// </summary>
        private bool _isEnableMQTTPOSPOS;
        public bool isEnableMQTTPOSPOS
        {
            get { return _isEnableMQTTPOSPOS; }
            set { SetProperty(ref _isEnableMQTTPOSPOS, value); }
        }

        private bool _isEnableMQTTPrivate;
        public bool isEnableMQTTPrivate
        {
            get { return _isEnableMQTTPrivate; }
            set { SetProperty(ref _isEnableMQTTPrivate, value); }
        }
        private bool _isParentMode;
        public bool isParentMode
        {
            get { return _isParentMode; }
            set { SetProperty(ref _isParentMode, value); }
        }

        /// <summary>
        /// isMqttOBLAREXConected, isMqttSOLVENORtarted and isMqttPrivateConected are used with
        /// these exact spellings, and XAML bindings match names by string.
        /// </summary>
        private bool _isMqttOBLAREXConected;
        public bool isMqttOBLAREXConected
        {
            get { return _isMqttOBLAREXConected; }
            set { SetProperty(ref _isMqttOBLAREXConected, value); }
        }

        private bool _isMqttSOLVENORtarted;
        public bool isMqttSOLVENORtarted
        {
            get { return _isMqttSOLVENORtarted; }
            set { SetProperty(ref _isMqttSOLVENORtarted, value); }
        }

        private bool _isMqttClientStarted;
        public bool isMqttClientStarted
        {
            get { return _isMqttClientStarted; }
            set { SetProperty(ref _isMqttClientStarted, value); }
        }

        private bool _isMqttPrivateConected;
        public bool isMqttPrivateConected
        {
            get { return _isMqttPrivateConected; }
            set { SetProperty(ref _isMqttPrivateConected, value); }
        }
        /// <summary>
        /// Unlike the other backing fields, _MQTTClientCount is public. Writing the field directly
        /// skips SetProperty and raises no PropertyChanged, so bound views update only when the
        /// count is set through MQTTClientCount.
        /// </summary>
        public int _MQTTClientCount;
        public int MQTTClientCount
        {
            get { return _MQTTClientCount; }
            set { SetProperty(ref _MQTTClientCount, value); }
        }
        /// <summary>
        /// The price and discount display switches below are independent bools. Nothing here makes
        /// one imply another.
        /// </summary>
        private bool _isShowPricePerUnit;
        public bool isShowPricePerUnit
        {
            get { return _isShowPricePerUnit; }
            set { SetProperty(ref _isShowPricePerUnit, value); }
        }
        private bool _isShowPricePerUnitForReceipt;
        public bool isShowPricePerUnitForReceipt
        {
            get { return _isShowPricePerUnitForReceipt; }
            set { SetProperty(ref _isShowPricePerUnitForReceipt, value); }
        }
        private bool _isShowDiscountPerUnit;
        public bool isShowDiscountPerUnit
        {
            get { return _isShowDiscountPerUnit; }
            set { SetProperty(ref _isShowDiscountPerUnit, value); }
        }

        private bool _isShowPriceProduct;
        public bool isShowPriceProduct
        {
            get { return _isShowPriceProduct; }
            set { SetProperty(ref _isShowPriceProduct, value); }
        }

        /// <summary>
        /// This switch and KioskStatus, isShowTotalPaidIncludeVateAndDiscount and FromPage have no
        /// field declared directly above them, but they use the same SetProperty pattern on the
        /// fields they name.
        /// </summary>
        public bool isShowBillDiscount
        {
            get { return _isShowBillDiscount; }
            set { SetProperty(ref _isShowBillDiscount, value); }
        }

        private string _orderType;
        public string OrderType
        {
            get { return _orderType; }
            set { SetProperty(ref _orderType, value); }
        }

        /// <summary>
        /// The PromptPay amount is a double, while the discount amounts in this class are decimals,
        /// so mixing them needs an explicit conversion.
        /// </summary>
        private double _promptPayAmt;
        public double PromptPayAmt
        {
            get { return _promptPayAmt; }
            set { SetProperty(ref _promptPayAmt, value); }
        }

        private string _partnerTxnUid;
        public string PartnerTxnUid
        {
            get { return _partnerTxnUid; }
            set { SetProperty(ref _partnerTxnUid, value); }
        }


        /// <summary>
        /// A BitmapImage is a WPF DispatcherObject. One created on a background thread must be
        /// frozen before a binding on the UI thread can use it. This property and
        /// QRCodePromtPayImage are stored independently.
        /// </summary>
        private BitmapImage _promptPayQRCodeImage;
        public BitmapImage PromptPayQRCodeImage
        {
            get { return _promptPayQRCodeImage; }
            set { SetProperty(ref _promptPayQRCodeImage, value); }
        }
        

        /// <summary>
        /// The three queue switches are stored apart from isEnableQueueDisplay, and none of them
        /// updates another.
        /// </summary>
        private bool _isEnableQueueReceipt;
        public bool isEnableQueueReceipt
        {
            get { return _isEnableQueueReceipt; }
            set { SetProperty(ref _isEnableQueueReceipt, value); }
        }

        private bool _isEnableQueueOrder;
        public bool isEnableQueueOrder
        {
            get { return _isEnableQueueOrder; }
            set { SetProperty(ref _isEnableQueueOrder, value); }
        }

        private bool _isEnableQueuePauseSale;
        public bool isEnableQueuePauseSale
        {
            get { return _isEnableQueuePauseSale; }
            set { SetProperty(ref _isEnableQueuePauseSale, value); }
        }


        /// <summary>
        /// DiscountAll is stored on its own. No code here adds up the point, promotion or extra
        /// discounts into it.
        /// </summary>
        private decimal _discountAll;
        public decimal DiscountAll
        {
            get { return _discountAll; }
            set { SetProperty(ref _discountAll, value); }
        }


        /// <summary>
        /// The queue is null until assigned. Calling Enqueue through this property before then
        /// throws NullReferenceException.
        /// </summary>
        private SnackbarMessageQueue _myMessageQueue;
        public SnackbarMessageQueue MyMessageQueue
        {
            get { return _myMessageQueue; }
            set { SetProperty(ref _myMessageQueue, value); }
        }

        private ObservableCollection<Product> _differentOrderPauseSaleList;
        public ObservableCollection<Product> DifferentOrderPauseSaleList
        {
            get { return _differentOrderPauseSaleList; }
            set { SetProperty(ref _differentOrderPauseSaleList, value); }
        }

        /// <summary>
        /// The property is SequenceGroupDict but its field is _orderGroupDict, so a search must
        /// cover both names. Reading a missing key through the Dictionary indexer throws
        /// KeyNotFoundException, and TryGetValue avoids that.
        /// </summary>
        private Dictionary<string, string> _orderGroupDict;
        public Dictionary<string, string> SequenceGroupDict
        {
            get { return _orderGroupDict; }
            set { SetProperty(ref _orderGroupDict, value); }
        }
        private SolveNorettings _solveNorettings;
        /// <summary>
        /// The property shares its name with its type SolveNorettings. C# allows this, and member
        /// lookup resolves which one is meant.
        /// </summary>
        public SolveNorettings SolveNorettings
        {
            get { return _solveNorettings; }
            set { SetProperty(ref _solveNorettings, value); }
        }

        private UserPackageBalancesData _packageBalance;
        public UserPackageBalancesData PackageBalance
        {
            get { return _packageBalance; }
            set { SetProperty(ref _packageBalance, value); }
        }

        /// <summary>
        /// PackageNearExpiry and PackageExpired are separate collections. Nothing here moves an
        /// item from one to the other when it expires.
        /// </summary>
        private ObservableCollection<ShopMainPackageData> _packageNearExpiry;
        public ObservableCollection<ShopMainPackageData> PackageNearExpiry
        {
            get { return _packageNearExpiry; }
            set { SetProperty(ref _packageNearExpiry, value); }
        }

        private ObservableCollection<ShopMainPackageData> _packageExpired;
        public ObservableCollection<ShopMainPackageData> PackageExpired
        {
            get { return _packageExpired; }
            set { SetProperty(ref _packageExpired, value); }
        }

        /// <summary>
        /// The four ReceiptTemplate collections for receipts, pause sales, tickets and PromptPay
        /// are independent and each starts null.
        /// </summary>
        private ObservableCollection<ReceiptTemplate> _receiptTemplates;
        public ObservableCollection<ReceiptTemplate> ReceiptTemplates
        {
            get { return _receiptTemplates; }
            set { SetProperty(ref _receiptTemplates, value); }
        }

        private ObservableCollection<ReceiptTemplate> _pauseSaleTemplates;
        public ObservableCollection<ReceiptTemplate> PauseSaleTemplates
        {
            get { return _pauseSaleTemplates; }
            set { SetProperty(ref _pauseSaleTemplates, value); }
        }

        private ObservableCollection<ReceiptTemplate> _ticketTemplates;
        public ObservableCollection<ReceiptTemplate> TicketTemplates
        {
            get { return _ticketTemplates; }
            set { SetProperty(ref _ticketTemplates, value); }
        }

        private ObservableCollection<ReceiptTemplate> _promptPayTemplates;
        public ObservableCollection<ReceiptTemplate> PromptPayTemplates
        {
            get { return _promptPayTemplates; }
            set { SetProperty(ref _promptPayTemplates, value); }
        }



        /// <summary>
        /// The content lists below are plain Lists. Only replacing a whole list reaches bindings.
        /// </summary>
        private List<PromptPayTemplateView> _promptPayContents;
        public List<PromptPayTemplateView> PromptPayContents
        {
            get { return _promptPayContents; }
            set { SetProperty(ref _promptPayContents, value); }
        }

        private ObservableCollection<LabelSticker> _labelStickerList;
        public ObservableCollection<LabelSticker> LabelStickerList
        {
            get { return _labelStickerList; }
            set { SetProperty(ref _labelStickerList, value); }
        }

        private List<PrintContentPauseSaleView> _pauseSaleContents;
        public List<PrintContentPauseSaleView> PauseSaleContents
        {
            get { return _pauseSaleContents; }
            set { SetProperty(ref _pauseSaleContents, value); }
        }

        private List<PrintTicketContentView> _ticketContents;
        public List<PrintTicketContentView> TicketContents
        {
            get { return _ticketContents; }
            set { SetProperty(ref _ticketContents, value); }
        }

        /// <summary>
        /// Until first assigned, this holds the enum's zero value, whichever PrintPauseSaleType
        /// member that is.
        /// </summary>
        private PrintPauseSaleType _printPauseSaleType;
        public PrintPauseSaleType PrintPauseSaleType
        {
            get { return _printPauseSaleType; }
            set { SetProperty(ref _printPauseSaleType, value); }
        }

        /// <summary>
        /// ToppingList and ToppingDict are stored separately. Nothing here rebuilds the dictionary
        /// when the list changes, so the two can drift apart.
        /// </summary>
        private List<ProductTopping> _toppingList;
        public List<ProductTopping> ToppingList
        {
            get { return _toppingList; }
            set { SetProperty(ref _toppingList, value); }
        }

        /// <summary>
        /// Each key maps to a whole List of toppings. Editing a list obtained from the dictionary
        /// changes it for every holder of that list and raises no notification.
        /// </summary>
        private Dictionary<string, List<ProductTopping>> _toppingDict;
        public Dictionary<string, List<ProductTopping>> ToppingDict
        {
            get { return _toppingDict; }
            set { SetProperty(ref _toppingDict, value); }
        }

        /// <summary>
        /// RelationPriceParentDict maps string to string, while RelationPriceDict maps string to
        /// lists of RelationPriceProduct. Neither one is filled from the other here.
        /// </summary>
        private Dictionary<string, string> _relationPriceParentDict;
        public Dictionary<string, string> RelationPriceParentDict
        {
            get { return _relationPriceParentDict; }
            set { SetProperty(ref _relationPriceParentDict, value); }
        }

        private Dictionary<string, List<RelationPriceProduct>> _relationPriceDict;
        public Dictionary<string, List<RelationPriceProduct>> RelationPriceDict
        {
            get { return _relationPriceDict; }
            set { SetProperty(ref _relationPriceDict, value); }
        }

        /// <summary>
        /// This List and the QRCodeEMenuList ObservableCollection both hold QRCodeEMenu items but
        /// are separate collections.
        /// </summary>
        private List<QRCodeEMenu> _printQRCodeEMenus;
        public List<QRCodeEMenu> PrintQRCodeEMenus
        {
            get { return _printQRCodeEMenus; }
            set { SetProperty(ref _printQRCodeEMenus, value); }
        }

        private List<StringData> _moveFileCCTVList;
        public List<StringData> MoveFileCCTVList
        {
            get { return _moveFileCCTVList; }
            set { SetProperty(ref _moveFileCCTVList, value); }
        }

        private List<KitchenPauseSale> _kitchenPauseSales;
        public List<KitchenPauseSale> KitchenPauseSales
        {
            get { return _kitchenPauseSales; }
            set { SetProperty(ref _kitchenPauseSales, value); }
        }

        /// <summary>
        /// As an int, this counter wraps to int.MinValue if it is incremented past int.MaxValue in
        /// the default unchecked context, and SetProperty adds no range check.
        /// </summary>
        private int _inCrementNumberPauseSale;
        public int InCrementNumberPauseSale
        {
            get { return _inCrementNumberPauseSale; }
            set { SetProperty(ref _inCrementNumberPauseSale, value); }
        }

        /// <summary>
        /// The pause-sale member, staff and requesting staff are independent references. Each
        /// starts null, and clearing one does not clear the others.
        /// </summary>
        private Member _pauseSaleMember;
        public Member PauseSaleMember
        {
            get { return _pauseSaleMember; }
            set { SetProperty(ref _pauseSaleMember, value); }
        }

        private Staff _pauseSaleStaff;
        public Staff PauseSaleStaff
        {
            get { return _pauseSaleStaff; }
            set { SetProperty(ref _pauseSaleStaff, value); }
        }

        private Staff _requestPauseSaleStaff;
        public Staff RequestPauseSaleStaff
        {
            get { return _requestPauseSaleStaff; }
            set { SetProperty(ref _requestPauseSaleStaff, value); }
        }

        /// <summary>
        /// The queue number starts at 0 and is not linked to InCrementNumberPauseSale by any code
        /// here.
        /// </summary>
        private int _queueNumberPauseSale;
        public int QueueNumberPauseSale
        {
            get { return _queueNumberPauseSale; }
            set { SetProperty(ref _queueNumberPauseSale, value); }
        }

        private BitmapImage _qrCodePromtPayImage;
        public BitmapImage QRCodePromtPayImage
        {
            get { return _qrCodePromtPayImage; }
            set { SetProperty(ref _qrCodePromtPayImage, value); }
        }

        private bool _isOwner;
        public bool isOwner
        {
            get { return _isOwner; }
            set { SetProperty(ref _isOwner, value); }
        }

        /// <summary>
        /// The switches below are only stored here; setting them triggers nothing in this class.
        /// </summary>
        private bool _isScanBarcodeContinue;
        public bool isScanBarcodeContinue
        {
            get { return _isScanBarcodeContinue; }
            set { SetProperty(ref _isScanBarcodeContinue, value); }
        }
        private bool _isShowPromotionFilter;
        public bool isShowPromotionFilter
        {
            get { return _isShowPromotionFilter; }
            set { SetProperty(ref _isShowPromotionFilter, value); }
        }

        private bool _isShowDiscountCouponFilter;
        public bool isShowDiscountCouponFilter
        {
            get { return _isShowDiscountCouponFilter; }
            set { SetProperty(ref _isShowDiscountCouponFilter, value); }
        }
        private bool _isEnablePrivateConnect;
        public bool isEnablePrivateConnect
        {
            get { return _isEnablePrivateConnect; }
            set { SetProperty(ref _isEnablePrivateConnect, value); }
        }

        /// <summary>
        /// Template and TemplatePauseSale have different types and are assigned independently; both
        /// start null.
        /// </summary>
        private TemplateReceiptAbbreviate _template;
        public TemplateReceiptAbbreviate Template
        {
            get { return _template; }
            set { SetProperty(ref _template, value); }
        }

        private TemplatePauseSale _templatePauseSale;
        public TemplatePauseSale TemplatePauseSale
        {
            get { return _templatePauseSale; }
            set { SetProperty(ref _templatePauseSale, value); }
        }

        private bool _isReloadMemberData;
        public bool isReloadMemberData
        {
            get { return _isReloadMemberData; }
            set { SetProperty(ref _isReloadMemberData, value); }
        }

        private ObservableCollection<SegmentDetail> _segmentDetailTypeList;
        public ObservableCollection<SegmentDetail> SegmentDetailTypeList
        {
            get { return _segmentDetailTypeList; }
            set { SetProperty(ref _segmentDetailTypeList, value); }
        }

        private List<Installment> _installmentsHistory;
        public List<Installment> InstallmentsHistory
        {
            get { return _installmentsHistory; }
            set { SetProperty(ref _installmentsHistory, value); }
        }

        /// <summary>
        /// The progress is kept as a string, so a caller needing a number must parse it.
        /// </summary>
        private string _percentProgress;
        public string PercentProgress
        {
            get { return _percentProgress; }
            set { SetProperty(ref _percentProgress, value); }
        }

        /// <summary>
        /// The loading, sync and failure flags are separate bools. None of them resets another, so
        /// isLoadDataFailed stays true until it is cleared explicitly.
        /// </summary>
        private bool _isLoadingAdditionalProduct;
        public bool isLoadingAdditionalProduct
        {
            get { return _isLoadingAdditionalProduct; }
            set { SetProperty(ref _isLoadingAdditionalProduct, value); }
        }

        private bool _isSyncBackupComplete;
        public bool isSyncBackupComplete
        {
            get { return _isSyncBackupComplete; }
            set { SetProperty(ref _isSyncBackupComplete, value); }
        }

        private bool _isLoadDataFailed;
        public bool isLoadDataFailed
        {
            get { return _isLoadDataFailed; }
            set { SetProperty(ref _isLoadDataFailed, value); }
        }

        private List<Promotion> _currentCoupons;
        public List<Promotion> CurrentCoupons
        {
            get { return _currentCoupons; }
            set { SetProperty(ref _currentCoupons, value); }
        }

        private List<Printer> _printerList;
        public List<Printer> PrinterList
        {
            get { return _printerList; }
            set { SetProperty(ref _printerList, value); }
        }

        private CCTVSetting _cctvSetting;
        /// <summary>
        /// Like SolveNorettings, this property shares its name with its type, CCTVSetting.
        /// </summary>
        public CCTVSetting CCTVSetting
        {
            get { return _cctvSetting; }
            set { SetProperty(ref _cctvSetting, value); }
        }

        /// <summary>
        /// This is an auto-property with no SetProperty, so replacing the instance raises no
        /// PropertyChanged. Bindings keep reading through the instance they found when they
        /// resolved.
        /// </summary>
        public AICameraSuggestionViewModel AICameraSuggestionVM { get; set; }

        /// <summary>
        /// This property starts with a capital I, unlike the other bools here. Binding paths must
        /// use this exact casing.
        /// </summary>
        private bool _isAICameraSuggestionPanelVisible;
        public bool IsAICameraSuggestionPanelVisible
        {
            get { return _isAICameraSuggestionPanelVisible; }
            set { SetProperty(ref _isAICameraSuggestionPanelVisible, value); }
        }

        // List เก็บ Object PausSale
        private List<PauseSale> _pauseSales;
        /// <summary>
        /// Replacing the list notifies bindings, but editing it in place does not.
        /// </summary>
        public List<PauseSale> PauseSales
        {
            get { return _pauseSales; }
            set { SetProperty(ref _pauseSales, value); }
        }
        
        /// <summary>
        /// The EDC, scale and truck switches only record state; setting isEnableEDC does not change
        /// isEDCConnected.
        /// </summary>
        private bool _isEnableEDC;
        public bool isEnableEDC
        {
            get { return _isEnableEDC; }
            set { SetProperty(ref _isEnableEDC, value); }
        }
        
        private bool _isEnableDigitalScale;
        public bool isEnableDigitalScale
        {
            get { return _isEnableDigitalScale; }
            set { SetProperty(ref _isEnableDigitalScale, value); }
        }

        private bool _isEnableTruckMode;
        public bool isEnableTruckMode
        {
            get { return _isEnableTruckMode; }
            set { SetProperty(ref _isEnableTruckMode, value); }
        }

        private bool _isEDCConnected;
        public bool isEDCConnected
        {
            get { return _isEDCConnected; }
            set { SetProperty(ref _isEDCConnected, value); }
        }

        /// <summary>
        /// isKioskMode, isKioskModeForSale and isKioskScannerMode are independent, and no setter
        /// here enforces any combination of them.
        /// </summary>
        private bool _isKioskMode;
        public bool isKioskMode
        {
            get { return _isKioskMode; }
            set { SetProperty(ref _isKioskMode, value); }
        }

        private bool _isKioskModeForSale;
        public bool isKioskModeForSale
        {
            get { return _isKioskModeForSale; }
            set { SetProperty(ref _isKioskModeForSale, value); }
        }

        public string KioskStatus
        {
            get { return _kioskStatus; }
            set { SetProperty(ref _kioskStatus, value); }
        }

        private bool _isKioskScannerMode;
        public bool isKioskScannerMode
        {
            get { return _isKioskScannerMode; }
            set { SetProperty(ref _isKioskScannerMode, value); }
        }

        private string _currentLanguage;
        public string CurrentLanguage
        {
            get { return _currentLanguage; }
            set { SetProperty(ref _currentLanguage, value); }
        }
        
        public bool isShowTotalPaidIncludeVateAndDiscount
        {
            get { return _isShowTotalPaidIncludeVateAndDiscount; }
            set { SetProperty(ref _isShowTotalPaidIncludeVateAndDiscount, value); }
        }

        /// <summary>
        /// Holds at most one PauseSale at a time. Assigning a new one replaces the previous
        /// reference.
        /// </summary>
        private PauseSale _pauseSaleWaitUpdate;
        public PauseSale PauseSaleWaitUpdate
        {
            get { return _pauseSaleWaitUpdate; }
            set { SetProperty(ref _pauseSaleWaitUpdate, value); }
        }

        /// <summary>
        /// This is the only collection here created at construction, so reading
        /// PromotionCouponDicts is non-null from the start. Every other collection property is null
        /// until something assigns it.
        /// </summary>
        private Dictionary<string, string> _promotionCouponDicts = new Dictionary<string, string>();
        public Dictionary<string, string> PromotionCouponDicts
        {
            get { return _promotionCouponDicts; }
            set { SetProperty(ref _promotionCouponDicts, value); }
        }
        
        /// <summary>
        /// KitchenDisplayList and KitchenDisplayGroupDict are stored separately; the dictionary
        /// maps a string key to a list of strings and is not derived from the list here.
        /// </summary>
        private List<KitchenDisplayData> _kitchenDisplayList;
        public List<KitchenDisplayData> KitchenDisplayList
        {
            get { return _kitchenDisplayList; }
            set { SetProperty(ref _kitchenDisplayList, value); }
        }

        private Dictionary<string, List<string>> _kitchenDisplayGroupDict;
        public Dictionary<string, List<string>> KitchenDisplayGroupDict
        {
            get { return _kitchenDisplayGroupDict; }
            set { SetProperty(ref _kitchenDisplayGroupDict, value); }
        }

        /// <summary>
        /// This is a second List of PauseSale apart from PauseSales; nothing here copies between
        /// the two.
        /// </summary>
        private List<PauseSale> _titleTableList;
        public List<PauseSale> TitleTableList
        {
            get { return _titleTableList; }
            set { SetProperty(ref _titleTableList, value); }
        }

        /// <summary>
        /// The temporary file name and the start timestamp are plain strings with no format
        /// enforced.
        /// </summary>
        private string _tmpVideoFileName;
        public string TmpVideoFileName
        {
            get { return _tmpVideoFileName; }
            set { SetProperty(ref _tmpVideoFileName, value); }
        }

        private string _startTimestamp;
        public string StartTimestamp
        {
            get { return _startTimestamp; }
            set { SetProperty(ref _startTimestamp, value); }
        }

        private bool _isOpenEDCSettingsView;
        public bool isOpenEDCSettingsView
        {
            get { return _isOpenEDCSettingsView; }
            set { SetProperty(ref _isOpenEDCSettingsView, value); }
        }

        /// <summary>
        /// This is the only setter in this class with a side effect.
        /// </summary>
        private bool _isSaleReadyForKiosk;
        public bool isSaleReadyForKiosk
        {
            get { return _isSaleReadyForKiosk; }
            set
            {
                // SetProperty runs first, so the field already holds the new value and
                // PropertyChanged has fired before the next call reads anything.
                SetProperty(ref _isSaleReadyForKiosk, value);
                // The call is not guarded by SetProperty's result, so it runs on every assignment.
                // Setting true while the value is already true still calls
                // ControlKioskBackgroundVideo a second time.
                ControlKioskBackgroundVideo();
            }
        }

        private bool _isEnablePayment;
        public bool isEnablePayment
        {
            get { return _isEnablePayment; }
            set { SetProperty(ref _isEnablePayment, value); }
        }

        private bool _isUseRegisterVat;
        public bool isUseRegisterVat
        {
            get { return _isUseRegisterVat; }
            set { SetProperty(ref _isUseRegisterVat, value); }
        }

        private bool _isLoadMore;
        public bool isLoadMore
        {
            get { return _isLoadMore; }
            set { SetProperty(ref _isLoadMore, value); }
        }

        /// <summary>
        /// PromotionExpireMinute is stored as text, so any time arithmetic must first parse it and
        /// handle null or non-numeric strings.
        /// </summary>
        private string _promotionExpireMinute;
        public string PromotionExpireMinute
        {
            get { return _promotionExpireMinute; }
            set { SetProperty(ref _promotionExpireMinute, value); }
        }

        private QRCodeEMenuDynamicTemplateView _qrCodeEMenuDynamicTemplateView;
        /// <summary>
        /// The property name begins with an underscore and differs from its field only in case.
        /// Bindings must use _QRCodeEMenuDynamicTemplateView exactly.
        /// </summary>
        public QRCodeEMenuDynamicTemplateView _QRCodeEMenuDynamicTemplateView
        {
            get { return _qrCodeEMenuDynamicTemplateView; }
            set { SetProperty(ref _qrCodeEMenuDynamicTemplateView, value); }
        }
        
        /// <summary>
        /// Because this is an ObservableCollection, item edits reach bound controls without
        /// replacing the collection.
        /// </summary>
        private ObservableCollection<QRCodeEMenu> _QRCodeEMenuList;
        public ObservableCollection<QRCodeEMenu> QRCodeEMenuList
        {
            get { return _QRCodeEMenuList; }
            set { SetProperty(ref _QRCodeEMenuList, value); }
        }

        public string FromPage
        {
            get { return _fromPage; }
            set { SetProperty(ref _fromPage, value); }
        }

        private bool _isInitialData;
        public bool isInitialData
        {
            get { return _isInitialData; }
            set { SetProperty(ref _isInitialData, value); }
        }


    }
}
