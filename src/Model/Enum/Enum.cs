namespace solbeto.Model.Enum
{
    public enum PreviewPageType
    {
        // Bill (PreviewPageView) keeps the default page height, as Delivery does; the two others go to PreviewPageSellOnCreditView.
        TaxInvoice, Delivery, Receipt, Quotation, MultiplePay, Bill, ReceiptSellOnCredit, Tax
    }

    /// <summary>
    /// Starts at 1, so an unset field (0) matches no member.
    /// </summary>
    public enum CashDrawerType
    {
        Deposit = 1, Withdraw = 2
    }
    public enum TaxInvoiceType
    {
        General, SellOnCredit, Quotation
    }

    /// <summary>
    /// Same members, order and values as TaxInvoiceType.
    /// </summary>
    public enum DeliveryInvoiceType
    {
        General, SellOnCredit, Quotation
    }

    public enum PrintReceiptType
    {
        Receipt,
        ReceiptDelivery,
        ReceiptSellOnCredit,
        ReceiptOrder,
        PromptPay,
        DownloadPromptPay,
        ShowPromptPayInCustomerDisplay,
        SOLVENORhowPromptPay,
        ShowQRCODEInCustomerDisplay,
        SOLVENORhowOnlinePayment,
        SOLVENORhowBankAccount,
        ShowBankAccountImageInCustomerDisplay,
    }
    public enum PrinterType
    {
        Thermal = 0, AllDevice = 1, DotMatrix = 2, GSv0 = 3,
        // Names the off-screen receipt path uses: its thermal pair is types 0 and 3 with image mode (type == 0 ? 0 : 1), so Native (mode 1) = GSv0 and Adapter (mode 0) = Thermal; Windows printing (1) takes the A4 page path, Dot Matrix (2) the A5 document path.
        AdapterPrinter = Thermal, NativePrinter = GSv0, WpfPrinter = AllDevice, A5Printer = DotMatrix
    }

    public enum PrinterInterface
    {
        USB = 0,
        IP = 1
    }

    /// <summary>
    /// Shares Thermal = 0 and AllDevice = 1 with PrinterType, so a cast between the two keeps only
    /// these members.
    /// </summary>
    public enum OnlineType
    {
        Thermal = 0, AllDevice = 1
    }

    public enum NumpadType
    {
        Price = 0,
        Qty = 1,
        UpdatePrice = 2,
        MemberPoint = 3,
        SKUQty = 4,
        DigitalScale = 5,
        CustomerAmount = 6,
        TableNo = 7,
        PassCode = 8,
        IncreaseTime = 9,
        DecreaseTime = 10,
        SetTime = 11,
    }

    public enum NumpadForSaleType
    {
        Cash = 0,
        Bank = 1,
        Online = 2,
        CreditDebit = 3,
        SellOnCredit = 4,
        FoodDelivery = 5,
        EDC = 6,
        MultiplePay = 7,
        EDCManual = 8
    }

    /// <summary>
    /// Same names as NumpadForSaleType but with no SellOnCredit or MultiplePay, so from
    /// FoodDelivery on the numbers differ; convert by name, not by cast.
    /// </summary>
    public enum NumpadForCreditSaleType
    {
        Cash = 0,
        Bank = 1,
        Online = 2,
        CreditDebit = 3,
        FoodDelivery = 4,
        EDC = 5,
        EDCManual = 6,
    }

    public enum NoteRestaurantType
    {
        AtStore = 1, TakeHome = 2, Customs = 3, NoComment = 4
    }

    public enum ProductImage
    {
        ShowImage = 1, HideImage = 2
    }

    /// <summary>
    /// Implicit values from 0; adding a member anywhere but the end changes the value of every
    /// later one.
    /// </summary>
    public enum PaymentType
    {
        SellOnCredit,
        Cash,
        Credit,
        Transfer,
        QRCode,
        Debit,
        Online,
        SHOPEE,
        LAZADA,
        EDC,
        Cart,
        QRCodeKbank,
        FoodDelivery,
        Tiktok,
        TapToPay,
        BeamQR,
        CreditCard = Credit,
        QRCheckOut = BeamQR
    }

    /// <summary>
    /// Baht = 1, Percent = 2; an int left at 0 matches neither.
    /// </summary>
    public enum DiscountType
    {
        Baht = 1,
        Percent = 2
    }

    public enum ReloadNumpadAddNoteType
    {
        NONE, NUMPAD_FOR_NORMAL_SALE, NUMPAD_FOR_QUICK_SALE, NUMPAD_FOR_CREDIT_SALE
    }

    /// <summary>
    /// Same members and order as ReloadNumpadAddNoteType, so the values line up one to one.
    /// </summary>
    public enum ReloadNumpadAddMemberType
    {
        NONE, NUMPAD_FOR_NORMAL_SALE, NUMPAD_FOR_QUICK_SALE, NUMPAD_FOR_CREDIT_SALE
    }

    public enum CustomerDisplay
    {
        DotMatrix = 1, LCD = 2, SevenSegment = 3
    }

    public enum MemberStatusType
    {
        General = 1, Legal = 2
    }

    public enum TelegramChannel
    {
        OBLAREX_DEBUG, OBLAREX_RESTAURANT, OFFLINE_WINDOWS, PAYMENT_HOOK, KIOSK, UPDATE_NEW_VERSION, OTP, AI
    }

    public enum VATLayoutType
    {
        INCLUDE_VAT = 1, EXCLUDE_VAT = 2
    }

    public enum EnterKeyActionType
    {
        PrintAndClose = 1, Close = 2
    }

    public enum ScanBarcodeType
    {
        Normal = 0, ProductCodeAndPrice = 1, ProductCodeAndWeight = 2
    }

    public enum BarCodeType
    {
        ProductCode = 1, Custom = 2
    }

    public enum PointType
    {
        NewPoint = 0, UsePoint = 1,
        // The earn entry of a sale (get_point true, value NewPointValue): the new-point code.
        Import = NewPoint
    }

    public enum DecoratorType
    {
        Text = 0,
        Icon = 1,
        TextAndIcon = 2,
        ImageAndText = 3
    }

    public enum DecoratorIconType
    {
        None = 0, Exit = 1, Entrance = 2, Tree = 3, Restroom = 4, Stairs = 5, Door = 6, Window = 7, Kitchen = 8, Bar = 9, Counter = 10, Elevator = 11, Cashier = 12, Pool = 13
    }

    /// <summary>
    /// BoldItalic = 3 equals Bold | Italic, though the enum has no Flags attribute.
    /// </summary>
    public enum DecoratorTextStyle
    {
        Normal = 0, Bold = 1, Italic = 2, BoldItalic = 3
    }

    public enum ShopRatioType
    {
        SevenToThree = 1, ThreeToTwo = 2, TwoToOne = 3
    }

    public enum ActionPauseSaleType
    {
        None,
        Add,
        Move,
        Merge,
        ManageGroup,
        PrintInvoiceMultiple,
        Update,
        FoundPauseSale
    }

    public enum PrintWidth
    {
        /// <summary>
        /// Leading underscore because an identifier cannot start with a digit; the values are 0, 1
        /// and 2, not widths.
        /// </summary>
        _58mm, _76mm, _80mm
    }

    public enum QueueStatusUpdateMode
    {
        SimpleWay = 1, PreparingFirst = 2
    }

    public enum TransactionCodeVersion
    { ONE = 1, TWO = 2, THREE = 3, FOUR = 4 }

    public enum ColumnProductType
    {
        Small = 1, Standard = 2, Large = 3, Customs = 4
    }

    public enum FontScaleType
    {
        Standard = 1, Medium = 2, Large = 3, ExtraLarge = 4
    }

    public enum DisplayCurrencyType
    {
        code, symbol, name, native, none
    }

    public enum CategoryLayoutType
    {
        ComboBox = 1, VerticalList = 2, HorizontalList = 3
    }

    public enum CategoryQuickLayoutType
    {
        Listview = 1, Treeview = 2
    }

    public enum Hotkeys
    {
        Search = 0,
        Payment = 1,
        Dashboard = 2,
        Tax = 3,
        Member = 4,
        ClearAll = 5,
        HistoryTransaction = 6,
        LockScreen = 7,
        PauseSale = 8,
        CashDrawer = 9,
        SellOnCredit = 10,
        Delivery = 11,
        RefreshLastData = 12,
        ECommerce = 13,
        FullScreen = 14,
        PinProduct = 15
    }

    /// <summary>
    /// Values match the day count each name gives: Weekly 7, Monthly 30, Yearly 365.
    /// </summary>
    public enum TransactionFilter
    {
        Daily = 1, Weekly = 7, HalfMonthly = 15, Monthly = 30, Yearly = 365
    }

    /// <summary>
    /// Explicit values 10 to 12; default(CustomButtonResult) is 0 and matches no member.
    /// </summary>
    public enum CustomButtonResult
    {
        Payment = 10, SplitPayment = 11, RefreshLayout = 12
    }

    public enum PrintPauseSaleType
    {
        Cashier = 0, Kitchen = 1, TakeHome = 2, Order = 3, Payment = 4
    }

    public enum MQTTType
    {
        Server = 0, Client = 1, Update = 2, ServerOffline = 3, ClientOffline = 4
    }

    public enum PinProductDisplayType
    {
        OnlyPinned = 0, PinnedFirst = 1
    }
}

namespace solbeto.Model
{
    /// <summary>
    /// Compared with the int page type (PreviewPageType) a credit-sale preview is opened with:
    /// NORMAL is the tax-invoice page (0), WITHHOLDING_TAX the installment receipt page (2).
    /// </summary>
    public enum ReceiptType
    {
        NORMAL = 0,
        WITHHOLDING_TAX = 2,
        // No page type opens a customer copy; -1 matches none.
        CUSTOMER_COPY = -1
    }

    /// <summary>
    /// Compared with an installment's segment_type, the pay_type codes of PaymentType: Cash 1,
    /// Transfer 3; OnlineBanking fills the credit-card line (Credit 2), Crypto the online line (Online 6).
    /// </summary>
    public enum SegmentType
    {
        Cash = 1,
        OnlineBanking = 2,
        Transfer = 3,
        Crypto = 6,
        // No pay type for a cheque; -1 matches none.
        Cheque = -1,
        // No pay type for a deferred payment; -2 matches none.
        Deferred = -2
    }
}
