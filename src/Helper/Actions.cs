/*
 * Declares a three-member enum and a static class made only of public string constants, with no
 * methods, fields or mutable state. The constants serve as fixed keys, grouped by blank lines and
 * a few section comments into navigation, settings pages, order and pause-sale commands,
 * transaction and credit views, paging, device options, hotkeys and quantity changes. Because each
 * is a const, its literal is compiled into any code that reads it, so a changed value reaches that
 * code only after it is rebuilt. Most values match their member names exactly; the exceptions are
 * noted where they occur.
 */
using solbeto.Services;
using solbeto.ViewModels;
using Realms;
using Serilog;

namespace solbeto.Helper
{
    /// <summary>
    /// No member is given a number, so values count up from zero: Verified is 0, Mismatch is 1 and
    /// Unverified is 2. Since 0 is the default of any enum, a field or array element of this type
    /// that was never assigned reads as Verified, not Unverified. Inserting or reordering members
    /// shifts the numbers of those after them, which matters wherever the values are stored or
    /// compared as integers.
    /// </summary>
    public enum BeamChargeCheckKind
    {
        Verified,
        Mismatch,
        Unverified,
    }

    /// <summary>
    /// Being static, the class cannot be instantiated or inherited. It holds only compile-time
    /// constants, so reading a member has no side effect and needs no setup or call order. Every
    /// member is a public, non-null, non-empty string.
    /// </summary>
    public static class Actions
    {
        /// <summary>
        /// In this group, as in most of the class, each value is the member name spelled exactly
        /// the same, so comparing against the constant and comparing against the raw literal give
        /// the same result.
        /// </summary>
        public const string EventAction = "EventAction";
        public const string Navigate = "Navigate";
        public const string Accessory = "Accessory";
        public const string ECommerce = "ECommerce";
        public const string Document = "Document";
        public const string Contact = "Contact";
        public const string About = "About";
        public const string Dashboard = "Dashboard";
        public const string ExitProgram = "ExitProgram";

        //Setting
        public const string ShopSettings = "ShopSettings";
        /// <summary>
        /// The settings keys keep the Settings suffix in their values; for example, PrinterSettings
        /// is "PrinterSettings". The one exception follows below.
        /// </summary>
        public const string PrinterSettings = "PrinterSettings";
        public const string KitchenDisplaySettings = "KitchenDisplaySettings";
        public const string CustomerDisplaySettings = "CustomerDisplaySettings";
        public const string ScanBarcodeSettings = "ScanBarcodeSettings";
        public const string CashDrawerSettings = "CashDrawerSettings";
        public const string WebHookSettings = "WebHookSettings";
        public const string OrderStickerSettings = "OrderStickerSettings";
        public const string MQTTServerSettings = "MQTTServerSettings";
        public const string CCTVSettings = "CCTVSettings";
        /// <summary>
        /// The value is "ImageClassifier", without the Settings suffix, so it differs from the
        /// member name; comparing it against the text "ImageClassifierSettings" will not match.
        /// </summary>
        public const string ImageClassifierSettings = "ImageClassifier";
        public const string EDCSettings = "EDCSettings";
        public const string DigitalScaleSettings = "DigitalScaleSettings";
        public const string LanguageSettings = "LanguageSettings";
        public const string QueueDisplaySettings = "QueueDisplaySettings";

        /// <summary>
        /// Blank-line groups and declaration order mean nothing to the compiler, because callers
        /// reach members by name. Moving a constant between groups changes nothing, while renaming
        /// one breaks every reference to it, and editing a value changes what it compares equal to.
        /// </summary>
        public const string MenuForAdmin = "MenuForAdmin";
        public const string ShopTabsPage = "ShopTabsPage";
        public const string ForgotPassword = "ForgotPassword";
        public const string Register = "Register";
        public const string EnableDevMode = "EnableDevMode";
        public const string DemoLogin = "DemoLogin";
        public const string NormalLogin = "NormalLogin";
        public const string SelectedCategoryXItem = "SelectedCategoryXItem";
        public const string CheckVersionUpdate = "CheckVersionUpdate";
        public const string ViewPackage = "ViewPackage";
        public const string RefreshShopNative = "RefreshShopNative";
        public const string RefreshShopWebview = "RefreshShopWebview";
        public const string NavigateBackWebview = "NavigateBackWebview";

        public const string FontScale = "FontScale";
        public const string CategoryLayoutType = "CategoryLayoutType";

        /// <summary>
        /// ComboBox, ListView and GridView share the names of common UI control types, but here
        /// they are only strings and refer to no control type.
        /// </summary>
        public const string ComboBox = "ComboBox";
        public const string ListView = "ListView";
        public const string GridView = "GridView";
        public const string CustomerDisplayFull = "CustomerDisplayFull";

        public const string ReloadData = "ReloadData";
        public const string PackageExpiredDate = "PackageExpiredDate";

        public const string ShopNativeTab = "ShopNativeTab";
        public const string ShopWebviewTab = "ShopWebviewTab";
        public const string CategoryDialog = "CategoryDialog";

        public const string IncreaseImageSize = "IncreaseImageSize";
        public const string DecreaseImageSize = "DecreaseImageSize";

        public const string CloseTimeStamping = "CloseTimeStamping";
        public const string OpenStaffProfilePopup = "OpenStaffProfilePopup";
        public const string Logout = "Logout";
        public const string ChangeBranch = "ChangeBranch";
        public const string TransactionHistory = "TransactionHistory";
        public const string SellOnCredit = "SellOnCredit";
        public const string TransactionShipping = "TransactionShipping";
        /// <summary>
        /// Several other keys contain the text "CashDrawer": CashDrawerSettings, OpenCashDrawer,
        /// CashDrawerType, CashDrawerInterface, TestCashDrawer and EnableCashDrawer. A
        /// contains-style test on "CashDrawer" would match all of them, and CashDrawerHotkey
        /// further down holds exactly this value.
        /// </summary>
        public const string CashDrawer = "CashDrawer";
        public const string LockScreen = "LockScreen";

        //Menu Tools
        public const string ShowMenuTools = "ShowMenuTools";

        public const string ClearOrderAll = "ClearOrderAll";

        /// <summary>
        /// DiscountOnTopType, DiscountOnTop and ClearDiscountOnTop are three distinct values.
        /// "DiscountOnTop" is contained in all three, so only exact equality tells them apart, not
        /// a prefix or substring test.
        /// </summary>
        public const string DiscountOnTopType = "DiscountOnTopType";
        public const string DiscountOnTop = "DiscountOnTop";
        public const string ClearDiscountOnTop = "ClearDiscountOnTop";

        public const string Note = "Note";
        public const string ClearNote = "ClearNote";

        public const string NoteRestaurantType = "NoteRestaurantType";

        public const string CreatePauseSale = "CreatePauseSale";
        public const string UpdatePauseSale = "UpdatePauseSale";
        public const string ShowPauseSale = "ShowPauseSale";
        public const string SplitPaymentPauseSale = "SplitPaymentPauseSale";
        public const string PaymentPauseSale = "PaymentPauseSale";

        public const string PrintInvoice = "PrintInvoice";

        public const string AddMember = "AddMember";
        public const string ExchangePoint = "ExchangePoint";

        public const string MaximizeOrderView = "MaximizeOrderView";
        public const string Clipboard = "Clipboard";
        public const string CloseViewProductDetail = "CloseViewProductDetail";

        //OrderView
        public const string DeleteOrderByOrder = "DeleteOrderByOrder";
        /// <summary>
        /// "DeleteOrderByOrder" is a prefix of "DeleteOrderByOrderList", so a StartsWith test on
        /// the shorter key would also accept the longer one.
        /// </summary>
        public const string DeleteOrderByOrderList = "DeleteOrderByOrderList";

        public const string AddOrderQtyByNumpad = "AddOrderQtyByNumpad";

        public const string DiscountProduct = "DiscountProduct";

        public const string DiscountProductType = "DiscountProductType";
        public const string DiscardChangeOrderItem = "DiscardChangeOrderItem";

        public const string UndoUpdatePriceProduct = "UndoUpdatePriceProduct";
        public const string NoteInOrder = "NoteInOrder";
        public const string OrderItemEdit = "OrderItemEdit";
        public const string UpdatePriceProduct = "UpdatePriceProduct";
        public const string UseNoteFavorite = "UseNoteFavorite";

        public const string QuickSalePayment = "QuickSalePayment";
        public const string QuickSaleAddCart = "QuickSaleAddCart";

        public const string DeleteOrderByProduct = "DeleteOrderByProduct";

        public const string ViewProductDetail = "ViewProductDetail";
        public const string LimitDisplayCount = "LimitDisplayCount";

        /// <summary>
        /// Ten keys share the "Receive" prefix, from ReceiveManageTable through ReceiveOrderSubmit.
        /// They nest: "ReceiveOrderPrint" is a prefix of "ReceiveOrderPrintInvoice", which is
        /// itself a prefix of "ReceiveOrderPrintInvoiceSplit", so matching must use whole-string
        /// equality to tell the three print keys apart.
        /// </summary>
        public const string ReceiveManageTable = "ReceiveManageTable";
        public const string ReceiveOrderAdd = "ReceiveOrderAdd";
        public const string ReceiveOrderUpdate = "ReceiveOrderUpdate";
        public const string ReceiveOrderDelete = "ReceiveOrderDelete";
        public const string ReceiveOrderMove = "ReceiveOrderMove";
        public const string ReceiveOrderSplit = "ReceiveOrderSplit";
        public const string ReceiveOrderPrint = "ReceiveOrderPrint";
        public const string ReceiveOrderPrintInvoice = "ReceiveOrderPrintInvoice";
        public const string ReceiveOrderPrintInvoiceSplit = "ReceiveOrderPrintInvoiceSplit";
        public const string ReceiveOrderSubmit = "ReceiveOrderSubmit";

        public const string OrderMove = "OrderMove";
        public const string TableMove = "TableMove";
        public const string TableMerge = "TableMerge";

        public const string AdjustPauseSaleGroup = "AdjustPauseSaleGroup";

        public const string AtStore = "AtStore";
        public const string TakeHome = "TakeHome";


        public const string TransactioHistoryTab = "TransactioHistoryTab";
        public const string ViewReportSaleProductDaily = "ViewReportSaleProductDaily";
        public const string SyncTransactionAll = "SyncTransactionAll";
        public const string SyncTransactionItem = "SyncTransactionItem";
        public const string ViewTransactionItem = "ViewTransactionItem";
        public const string CancelTransactionItem = "CancelTransactionItem";
        public const string TransactionFilter = "TransactionFilter";
        public const string CreateTaxInvoice = "CreateTaxInvoice";
        public const string ViewReceiptFull = "ViewReceiptFull";
        public const string PrintReport = "PrintReport";

        public const string ToggleOpenMemberViewAuto = "ToggleOpenMemberViewAuto";
        public const string CopyMemberAddressToCompanyAddress = "CopyMemberAddressToCompanyAddress";
        public const string RestoreMemberAddressPrevious = "RestoreMemberAddressPrevious";
        public const string CreateMember = "CreateMember";

        public const string SellOnCreditFilter = "SellOnCreditFilter";
        public const string PaymentReceiptInvoice = "PaymentReceiptInvoice";
        public const string PaymentTaxInvoice = "PaymentTaxInvoice";
        public const string PreviewBill = "PreviewBill";
        public const string CancelSellOnCredit = "CancelSellOnCredit";
        public const string FilterType = "FilterType";
        public const string ConfirmShipping = "ConfirmShipping";

        public const string ShowLastPage = "ShowLastPage";
        public const string ShowNextPage = "ShowNextPage";
        public const string ShowFirstPage = "ShowFirstPage";
        public const string ShowPreviousPage = "ShowPreviousPage";
        public const string LimitPage = "LimitPage";

        //CashDrawerPage
        public const string OpenCashDrawer = "OpenCashDrawer";
        public const string CashDrawerType = "CashDrawerType";

        //PrinterPage
        public const string EnableCutPaper = "EnableCutPaper";
        public const string EnableBeepSound = "EnableBeepSound";

        public const string RemoveItemPauseSale = "RemoveItemPauseSale";
        public const string PrintPauseSale = "PrintPauseSale";
        public const string ResumeOrder = "ResumeOrder";
        public const string SaveAndGeneratePauseSale = "SaveAndGeneratePauseSale";
        public const string SavePauseSale = "SavePauseSale";
        public const string MovePauseSale = "MovePauseSale";
        public const string MergePauseSale = "MergePauseSale";

        public const string ShowPriceProduct = "ShowPriceProduct";

        public const string WebOBLAREX = "WebOBLAREX";
        public const string FacebookOBLAREX = "FacebookOBLAREX";

        public const string CashDrawerInterface = "CashDrawerInterface";

        public const string TestCashDrawer = "TestCashDrawer";

        public const string NewReleaseNote = "NewReleaseNote";
        public const string DownloadInstallerOnly = "DownloadInstallerOnly";

        public const string CustomerDisplayType = "CustomerDisplayType";

        public const string CourierType = "CourierType";
        public const string AutoFillReceiverAddress = "AutoFillReceiverAddress";

        public const string ToggleEnableRestaurant = "ToggleEnableRestaurant";
        public const string ToggleEnableMQTTClient = "ToggleEnableMQTTClient";
        public const string ToggleEnableMQTTServer = "ToggleEnableMQTTServer";
        public const string ToggleShowTableNameHistoryBill = "ToggleShowTableNameHistoryBill";

        public const string ExceptTakeAway = "ExceptTakeAway";

        public const string PaymentType = "PaymentType";
        public const string NumpadType = "NumpadType";

        //Device
        public const string ToggleEnablePrinter = "ToggleEnablePrinter";
        public const string AddPrinter = "AddPrinter";
        public const string EditPrinter = "EditPrinter";
        public const string AddKitchenDisplay = "AddKitchenDisplay";
        public const string EditKitchenDisplay = "EditKitchenDisplay";
        public const string SetDefault = "SetDefault";
        public const string PrinterType = "PrinterType";
        public const string PrinterInterface = "PrinterInterface";
        public const string EnableReceipt = "EnableReceipt";
        public const string EnableNameMultipleLine = "EnableNameMultipleLine";
        public const string EnableOrder = "EnableOrder";
        public const string EnableReceiptDelivery = "EnableReceiptDelivery";
        public const string EnableCashDrawer = "EnableCashDrawer";
        public const string EnablePauseSale = "EnablePauseSale";
        public const string TestPrinter = "TestPrinter";

        public const string ScanBarcodeType = "ScanBarcodeType";

        public const string ShopDisplayTemplate = "ShopDisplayTemplate";
        public const string OrderTemplate = "OrderTemplate";
        public const string ShowProductImage = "ShowProductImage";
        public const string ShowOrderImage = "ShowOrderImage";
        public const string ShowProductCode = "ShowProductCode";
        public const string ShowProductStock = "ShowProductStock";
        public const string EnableCeilingOrderPrice = "EnableCeilingOrderPrice";
        public const string EnableOpenMemberViewAutomatic = "EnableOpenMemberViewAutomatic";
        public const string EnableSaveStaffInBill = "EnableSaveStaffInBill";
        public const string EnableQueueReceipt = "EnableQueueReceipt";
        public const string EnableQueueOrder = "EnableQueueOrder";
        public const string EnablePaymentSuccessSound = "EnablePaymentSuccessSound";
        public const string EnableShowPromotionLayout = "EnableShowPromotionLayout";
        public const string EnableShowManageGroupOrderLayout = "EnableShowManageGroupOrderLayout";
        public const string ShowOnlySelectedCategory = "ShowOnlySelectedCategory";
        public const string UsePaymentSuccessSoundDefault = "UsePaymentSuccessSoundDefault";
        public const string SkipTimeStamping = "SkipTimeStamping";
        public const string AddDelivery = "AddDelivery";

        public const string PreviewFirst = "PreviewFirst";
        public const string PreviewSecond = "PreviewSecond";
        public const string PrintReceipt = "PrintReceipt";
        public const string PrintReceiptDelivery = "PrintReceiptDelivery";
        public const string PrintReceiptReturn = "PrintReceiptReturn";

        /// <summary>
        /// Hotkey members drop the Hotkey suffix from their values. For example, SearchHotkey is
        /// "Search", PaymentHotkey is "Payment" and FullScreenHotkey is "FullScreen".
        /// </summary>
        public const string SearchHotkey = "Search";
        public const string PaymentHotkey = "Payment";
        public const string FullScreenHotkey = "FullScreen";
        /// <summary>
        /// DashboardHotkey is "Dashboard", the same value as Dashboard above. LockScreenHotkey,
        /// CashDrawerHotkey, SellOnCreditHotkey and ECommerceHotkey likewise equal LockScreen,
        /// CashDrawer, SellOnCredit and ECommerce. A string comparison cannot tell such a pair
        /// apart, and using both members of a pair as case labels in one switch fails to compile,
        /// because C# rejects duplicate constant case labels.
        /// </summary>
        public const string DashboardHotkey = "Dashboard";

        public const string TaxHotkey = "Tax";
        public const string MemberHotkey = "Member";
        public const string ECommerceHotkey = "ECommerce";
        public const string ClearAllHotkey = "ClearAll";
        /// <summary>
        /// The value "HistoryTransaction" reverses the word order of TransactionHistory's value, so
        /// the two never compare equal, unlike the identical hotkey pairs above.
        /// </summary>
        public const string HistoryTransactionHotkey = "HistoryTransaction";
        public const string LockScreenHotkey = "LockScreen";
        public const string PauseSaleHotkey = "PauseSale";
        public const string CashDrawerHotkey = "CashDrawer";
        public const string SellOnCreditHotkey = "SellOnCredit";
        public const string PinProductHotkey = "PinProduct";
        public const string DeliveryHotkey = "Delivery";
        public const string RefreshLastDataHotkey = "RefreshLastData";

        public const string AddTopping = "AddTopping";

        public const string TncreaseStock = "TncreaseStock";
        public const string DecreaseStock = "DecreaseStock";

        /// <summary>
        /// These four keys form add/remove pairs for order lines and toppings. "AddOrderQty" is a
        /// prefix of AddOrderQtyByNumpad, and "AddTopping" is a prefix of both "AddToppingQty" and
        /// "AddToppingQtyByNumpad", so telling them apart needs exact equality.
        /// </summary>
        public const string AddOrderQty = "AddOrderQty";
        public const string RemoveOrderQty = "RemoveOrderQty";
        public const string AddToppingQty = "AddToppingQty";
        public const string RemoveToppingQty = "RemoveToppingQty";
        public const string AddToppingQtyByNumpad = "AddToppingQtyByNumpad";
    }


}
