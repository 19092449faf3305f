/*
 * Holds one flat record of device settings, session state and running counters. Its Key attributes
 * for Dapper.Contrib and DataAnnotations map it to a single keyed row. Every property is a scalar
 * string, number or Boolean, so any value with more structure than a flag or a number can only be
 * held as a string. The two identifiers get new GUIDs at construction and isShowDecimal starts
 * true, while every other property starts at false, zero or null.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace solbeto.Model
{
    public class SolveNorettingsLite
    {
        /// <summary>
        /// Both attributes mark _id as the key, for DataAnnotations metadata and for the Get,
        /// Update and Delete calls of Dapper.Contrib. A fresh GUID string is assigned on
        /// construction, so an instance built in code already has its own id, and an id assigned
        /// afterwards replaces it.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Key]
        [Dapper.Contrib.Extensions.Key]
        public String _id { get; set; } = Guid.NewGuid().ToString();
        /// <summary>
        /// Gets its own GUID, separate from _id, so the two start as different values;
        /// Guid.ToString() gives the 36-character hyphenated form.
        /// </summary>
        public String ClientID { get; set; } = Guid.NewGuid().ToString();
        /// <summary>
        /// Credential and session strings start null, and the class checks neither their format nor
        /// their length.
        /// </summary>
        public String Email { get; set; }
        public String Password { get; set; }
        public String Token { get; set; }
        public String DBName { get; set; }
        public Boolean isLogin { get; set; }
        public Boolean isClearLocalStorage { get; set; }
        public Boolean isRememberMe { get; set; }

        /// <summary>
        /// RoundClockIn is an Int32 beside the isClockIn flag; they start at false and 0, and
        /// nothing here keeps them in step.
        /// </summary>
        public Boolean isClockIn { get; set; }
        public Int32 RoundClockIn { get; set; }



        /// <summary>
        /// Several counters here are paired with a timestamp string: PauseSale, Queue,
        /// PauseSaleQueue, OrderQueue and PauseSaleTableActive. The class holds no rule linking a
        /// number to its timestamp, so keeping them consistent is left to whoever writes them.
        /// </summary>
        public String PauseSaleTimestamp { get; set; }
        public Int32 PauseSaleNumber { get; set; }


        public String QueueTimestamp { get; set; }
        public Int32 QueueNumber { get; set; }


        public String ShopMode { get; set; }
        public Boolean isLockScreen { get; set; }
        /// <summary>
        /// A string, so leading zeros and non-digit characters keep their exact form.
        /// </summary>
        public String PassCode { get; set; }
        public String ScannerSource { get; set; }


        public Boolean isOpenMemberViewAutomatic { get; set; }
        public Boolean isSaveStaffInBill { get; set; }


        public String ShopDisplayTemplate { get; set; }
        public String OrderTemplate { get; set; }

        public Int32 CategoryLayoutType { get; set; }
        public Int32 CategoryQuickLayoutType { get; set; }

        public Boolean isShowPromotionLayout { get; set; }
        public Boolean isShowOnlySelectedCategory { get; set; }

        public Int32 EnterKeyAction { get; set; }
        /// <summary>
        /// A float with no initializer, so it starts at 0, not 1.
        /// </summary>
        public float ScaleBarcodeInReceipt { get; set; }

        /// <summary>
        /// Three separate properties: setting the default flag does not clear
        /// PaymentSuccessSoundPath, so both can hold values at once.
        /// </summary>
        public Boolean isEnablePaymentSuccessSound { get; set; }
        public Boolean isPaymentSuccessSoundDefault { get; set; }
        public String PaymentSuccessSoundPath { get; set; }
        public Boolean isShowLogoShopInSummaryReport { get; set; }

        public Boolean isShowOrderInSummaryReport { get; set; }


        /// <summary>
        /// These printer properties share names with Printer but have no initializers. Copy counts
        /// start at 0 rather than 1, isEnableCutPaper starts false rather than true, and Port,
        /// PrinterName and both print scales start null rather than as Printer's strings.
        /// </summary>
        public Boolean isEnablePrinter { get; set; }


        public Int32 NumberCopyReceipt { get; set; }
        public Int32 NumberCopyReceiptDelivery { get; set; }
        public Int32 NumberCopyOrder { get; set; }
        public Boolean isEnableNameMultipleLine { get; set; }
        public Boolean isEnableCashDrawer { get; set; }
        public Boolean isEnableCutPaper { get; set; }

        public Boolean isEnableQueueNumber { get; set; }
        public Boolean isEnableQueueReceipt { get; set; }
        public Boolean isEnableQueueOrder { get; set; }
        public Boolean isEnableReceiptDelivery { get; set; }

        public Boolean isEnablePauseSale { get; set; }
        public Int32 NumberCopyPauseSale { get; set; }
        public String PrintPauseSaleType { get; set; }

        public Boolean isEnableReceiptNote { get; set; }


        public Int32 PrinterType { get; set; }
        public Int32 PrinterInterface { get; set; }
        public Int32 PrintWidth { get; set; }

        public String PrintScaleAllDevice { get; set; }
        public String PrintScaleThermal { get; set; }

        public String PrinterName { get; set; }
        public String IpAddress { get; set; }
        public String Port { get; set; }

        /// <summary>
        /// Four separate footer spacing integers, one general and three variants, all starting at
        /// 0; setting one leaves the others unchanged.
        /// </summary>
        public Int32 WhiteSpaceFooterReceipt { get; set; }
        public Int32 WhiteSpaceFooterReceiptThermal58 { get; set; }
        public Int32 WhiteSpaceFooterReceiptThermal80 { get; set; }
        public Int32 WhiteSpaceFooterReceiptAllDevice { get; set; }



        /// <summary>
        /// The only property with a non-default initializer apart from the two GUIDs, so
        /// isShowDecimal alone starts true.
        /// </summary>
        public Boolean isShowDecimal { get; set; } = true;

        public Boolean isShowProductImage { get; set; }
        public Boolean isShowOrderImage { get; set; }
        public Boolean isShowProductCode { get; set; }
        public Boolean isShowProductStock { get; set; }
        public Boolean isEnableCeilingOrderPrice { get; set; }
        public Boolean isPrintOrderPauseSaleAutomatic { get; set; }

        public String ContentModeProductImage { get; set; }

        /// <summary>
        /// Rounding is split into an Int32 rule and a Double value, once under RoundingRule and
        /// once under OrderPriceRoundingRule. The two pairs are independent, and all four start at
        /// 0.
        /// </summary>
        public Int32 RoundingRule { get; set; }
        public Int32 OrderPriceRoundingRule { get; set; }

        public Double RoundingRuleValue { get; set; }
        public Double OrderPriceRoundingRuleValue { get; set; }


        /// <summary>
        /// Starts at 0 here, not the 1 a fresh Printer carries.
        /// </summary>
        public float FontSizeScale { get; set; }

        public Int32 ShopPanelRatio { get; set; }
        public Int32 ColumnProductType { get; set; }
        public Int32 ColumnProductWidth { get; set; }
        public Int32 ColumnProductHeight { get; set; }
        public Int32 ProductImageHeight { get; set; }
        public Int32 ProductImageLandscapeHeight { get; set; }

        /// <summary>
        /// The customer display port is a string, and its three float scale factors start at 0
        /// rather than 1.
        /// </summary>
        public String CustomerDisplayName { get; set; }
        public String TextLineFirstCustomerDisplay { get; set; }
        public String TextLineSecondCustomerDisplay { get; set; }
        public Boolean isEnableCustomerDisplay { get; set; }
        public String CustomerDisplayType { get; set; }
        public String PortCOMCustomerDisplay { get; set; }
        public float FontSizeScaleCustomerDisplay { get; set; }
        public float ImageSizeScaleCustomerDisplay { get; set; }
        public float FullImageSizeScaleCustomerDisplay { get; set; }
        public Boolean isPathVideoLocal { get; set; }
        public String VideoFolderName { get; set; }


        public Boolean isEnableDigitalScale { get; set; }
        public String PortCOMDigitalScale { get; set; }
        public String DigitalScaleModel { get; set; }


        /// <summary>
        /// The digit counts are separate Int32 values that the class does not check against
        /// BarcodeTypeLength or against each other; all start at 0.
        /// </summary>
        public Boolean isSupportScanBarcode { get; set; }
        public Boolean isAddProductToOrderAuto { get; set; }
        public Int32 ScannerType { get; set; }
        public Int32 ScanBarcodeType { get; set; }
        public Int32 ProductCodeDigit { get; set; }
        public Int32 PriceDigit { get; set; }
        public Int32 DecimalPriceDigit { get; set; }
        public Int32 BarcodeTypeLength { get; set; }

        /// <summary>
        /// The cash drawer port and custom open command are held as text, so any command has to be
        /// stored in string form.
        /// </summary>
        public String CashDrawerType { get; set; }
        public String PortCOMCashDrawer { get; set; }
        public String CustomCommandOpenCashDrawer { get; set; }

        public Boolean isEnableRestaurant { get; set; }
        public String DeviceName { get; set; }
        public Int32 NoteDefaultValue { get; set; }

        /// <summary>
        /// Four independent MQTT mode flags; the class enforces no exclusivity, so a parent flag
        /// and a child flag can both be true at once.
        /// </summary>
        public Boolean isEnableMQTTPrivate { get; set; }
        public Boolean isEnableMQTTPOSPOS { get; set; }

        public Boolean isMQTTPOSPOSParentMode { get; set; }
        public Boolean isMQTTPOSPOSChildMode { get; set; }
        public Boolean isMQTTPrivateParentMode { get; set; }
        public Boolean isMQTTPrivateChildMode { get; set; }


        public Boolean isExceptTakeAway { get; set; }
        /// <summary>
        /// A Double starting at 0.0, with no range enforced.
        /// </summary>
        public Double ServiceChargeRate { get; set; }

        public Int32 PauseSaleQueueNumber { get; set; }
        public String PauseSaleQueueTimestamp { get; set; }

        public Int32 AmountTable { get; set; }
        public String HostMQTT { get; set; }

        /// <summary>
        /// Key card length and speed are Int32 values starting at 0.
        /// </summary>
        public Boolean isEnableRFIDReader { get; set; }
        public Int32 KeyCardIDLength { get; set; }
        public Int32 KeyCardIDSpeed { get; set; }
        public Boolean isHideZeroSummarySaleChannel { get; set; }
        public String LastSelectedTabIndex { get; set; }
        public Boolean isEnableCloseTransactionSuccessAuto { get; set; }
        public Boolean isEnablePrivateConnect { get; set; }

        /// <summary>
        /// Held as a string, as are the EDC timeout and poll delay values below, so use as a number
        /// needs a parse; empty or non-numeric text is stored as is.
        /// </summary>
        public String TimeoutCloseSuccessDialog { get; set; }

        public Boolean isShowBillDiscount { get; set; }

        public Boolean isShowCodeFullColumn { get; set; }

        public Boolean isShowMemberColumn { get; set; }

        public Boolean isShowListCountColumn { get; set; }

        public Boolean isShowDateTimeColumn { get; set; }

        public Boolean isShowPaymentColumn { get; set; }

        public Boolean isShowTotalPaidIncludeVateAndDiscount { get; set; }

        public String PauseSaleTableActiveTimestamp { get; set; }
        public Int32 PauseSaleTableActiveMax { get; set; }

        public Boolean isShowTableNameHistoryBill { get; set; }

        public Boolean isAutoOpenCustomerDisplay { get; set; }

        public String FontFamily { get; set; }

        public String ModeType { get; set; }
        public Boolean isShowManageGroupOrderLayout { get; set; }

        public Boolean isEnableEDC { get; set; }
        public String EDCBank { get; set; }
        public String EDCModel { get; set; }
        public String EDCCOMPort { get; set; }
        public Boolean isEDCSupportCreditDebit { get; set; }
        public Boolean isEDCSupportThaiQRPromptPay { get; set; }
        public Boolean isEDCSupportAlipay { get; set; }
        public Boolean isEDCSupportWeChatPay { get; set; }
        public String SelectedBankQRPromptPay { get; set; }
        public String EDCActiveTimestamp { get; set; }
        public String EDCTimeoutRequest { get; set; }
        public String EDCQrPollFirstDelay { get; set; }
        public String EDCQrPollInterval { get; set; }
        public Boolean isEDCSupportQRCredit { get; set; }
        public Boolean isEDCTestPass { get; set; }
        public Boolean isEnableEDCKioskMode { get; set; }
        public Boolean isEDCPaymentPass { get; set; }

        public String SelectedCashRegister { get; set; }

        public String StartOverDataSizeTimestamp { get; set; }

        /// <summary>
        /// The scale frame is described by integer sizes for data, head, weight, unit and tare,
        /// plus a byte-order flag. The class does not check that the parts fit within
        /// DataSizeDigitalScale, and all of them start at 0.
        /// </summary>
        public String OriginUnitTypeDigitalScale { get; set; }
        public String POSUnitTypeDigitalScale { get; set; }
        public Int32 BaudRateDigitalScale { get; set; }
        public Int32 DataSizeDigitalScale { get; set; }
        public Int32 HeadSizeDigitalScale { get; set; }
        public Int32 WeightSizeDigitalScale { get; set; }
        public Int32 UnitSizeDigitalScale { get; set; }
        public String VerifyDigitalScale { get; set; }
        public Boolean isLittleEndianDigitalScale { get; set; }
        public String VerifyTextDigitalScale { get; set; }
        /// <summary>
        /// The zero and tare commands are strings, stored whether or not isEnableZeroAndTare is
        /// set.
        /// </summary>
        public Boolean isEnableZeroAndTare { get; set; }
        public String ZeroCustomCommandDigitalScale { get; set; }
        public String TareCustomCommandDigitalScale { get; set; }

        public Boolean isEnableIDCard { get; set; }
        public Int32 TareSizeDigitalScale { get; set; }

        public Boolean isEnableCashier { get; set; }

        public String DigitalScaleModeType { get; set; }

        public Boolean isUseQueuePauseSale { get; set; }
        public Boolean isEnableQueuePauseSale { get; set; }

        public String OrderQueueTimestamp { get; set; }
        public Int32 OrderQueueNumber { get; set; }

        /// <summary>
        /// Int32 rather than Boolean, so these hold a number, 0 on a fresh instance.
        /// </summary>
        public Int32 isEnableScanSuccessSound { get; set; }
        public Int32 isEnableScanFailureSound { get; set; }

        public String sortOrderInCart { get; set; }
        public Boolean isExceptAtStore { get; set; }

        /// <summary>
        /// An Int32, while TechnicalPrinterDebounceTimes further down is a separate string; writing
        /// one does not update the other.
        /// </summary>
        public Int32 DeboundTimePrinter { get; set; }

        public String EMenuQRCodeType { get; set; }
        public Boolean isShowQRCodePromtPay { get; set; }

        public String WebHookJSONConfig { get; set; }

        public String ToppingDisplayLayout { get; set; }

        public Boolean isOrderUseQueuePauseSale { get; set; }

        public Boolean isEnableTruckMode { get; set; }

        public Boolean isHidePausedProductFromSell { get; set; }

        public Boolean isEnableFingerPrint { get; set; }

        public Boolean isEnableOnlineUnLockScreen { get; set; }

        public Int32 SpeedScannerTurning { get; set; }

        public String BusinessType { get; set; }
        public Int32 DefaultBuffetTimeLimit { get; set; }

        /// <summary>
        /// Queue prefixes start null rather than empty, so concatenating one yields no prefix text.
        /// </summary>
        public String QueueReceiptPrefix { get; set; }
        public String QueueOrderPrefix { get; set; }
        public String QueuePausePrefix { get; set; }
        public Int32 DefaultCustomerAmountPerTable { get; set; }

        /// <summary>
        /// Kiosk payment options are independent Booleans, and nothing here requires any of them to
        /// be true, so a fresh instance has all of them false.
        /// </summary>
        public Boolean enableKioskQRCodePayment { get; set; }

        public Boolean enableKioskEDCPayment { get; set; }

        public Boolean enableKioskPayAtCounterPayment { get; set; }
        public Boolean hideKioskExitButton { get; set; }
        public Boolean hideKioskCategoryScrollbar { get; set; }
        public Boolean enableKioskServeAtTable { get; set; }
        public Boolean hideKioskLanguageOptions { get; set; }

        public Boolean isEnableDashboardAsDefaultPage { get; set; }

        public String DefaultPaymentChannelTab { get; set; }
        public Int32 BuffetWarningTimeEnd { get; set; }
        public Boolean hideKioskHomeScreen { get; set; }

        public Boolean hideKioskCategoryBar { get; set; }

        /// <summary>
        /// A Double starting at 0.0.
        /// </summary>
        public Double kioskBannerHeightSetting { get; set; }

        public Boolean hideOptionTakeAwayOrAtShop { get; set; }

        public Boolean enableKioskPayManually { get; set; }

        public Boolean hideZeroPriceOrderInReceipt { get; set; }

        public Boolean enableAutoReloadProductsInKiosk { get; set; }

        public Boolean isAllowOpenTableFromEMenu { get; set; }

		public Boolean useHighProductImageResolution { get; set; }
		public Boolean showVerticalCategoryScrollbar { get; set; }

        public Boolean enableShowProductUnitPrice { get; set; }

        public Boolean isEnableAutoSaveReceiptImage { get; set; }

        /// <summary>
        /// Retry count and delay are Int32 values starting at 0, and the class sets no lower or
        /// upper bound.
        /// </summary>
        public Int32 NetworkAutoRetryCount { get; set; }

        public Int32 NetworkRetryDelayMs { get; set; }

        public Boolean isEnableReceiptOrderHeader { get; set; }

        public Boolean isShowStockUnitInReceipt { get; set; }

        public Boolean isEnableShopAnimation { get; set; }

        public Boolean isAlwaysUseGeneratedPauseSaleName { get; set; }
        /// <summary>
        /// An Int32 starting at 0, with no range enforced.
        /// </summary>
        public Int32   idleCountDownMinutesLockScreen { get; set; }

        public Boolean isRequiredAtLeastOrderOneItemBeforeTableSelection { get; set; }
        public String  kioskActiveProductCategoryDisplay { get; set; }
        public String  kioskNameSetting { get; set; }
        public Boolean kioskShowRightToppingSkuImageColumn { get; set; }

        public Boolean isShowFullProductNameInOrderCart { get; set; }

        /// <summary>
        /// Table layout settings are mostly strings, with restTableTimeWatchStyle and
        /// restTableLayoutMode as the Int32 exceptions; all start null or 0.
        /// </summary>
        public String restTableCellSize { get; set; }
        public Int32  restTableTimeWatchStyle  { get; set; }

        public Boolean allowDynamicBuffetTime { get; set; }

        public Boolean payBeforeTableSelection { get; set; }
        public Boolean isShowResetAlertStatusButton { get; set; }
        public Boolean isShowRealBankNoteImage { get; set; }

        public String TechnicalPrinterDebounceTimes { get; set; }

        public Int32 EDCProvider { get; set; }
        public Int32 EDCBaudRate { get; set; }
        /// <summary>
        /// Both expiry values are Int64 and start at 0, and the class does not tie them to the
        /// Token or RefreshToken strings.
        /// </summary>
        public Int64  TokenExpiredAt { get; set; }
        public String RefreshToken { get; set; }
        public Int64  RefreshTokenExpiredAt { get; set; }
        public Boolean isSearchStaffWithNumPadDefault { get; set; }
        public Boolean isEnableAutoPrintInPreview { get; set; }
        public Boolean isQuickToolbarExpanded { get; set; }
        public Boolean isShowOrderStaffInPaper { get; set; }
        public Boolean enableKioskPromptPayPayment { get; set; }
        public Boolean enableKioskOnlinePayment { get; set; }
        public Boolean isFixedSelectedActualStaffUtilExitSale { get; set; }
        public String  restDisplayTableCellSize { get; set; }
        public String  RestaurantDisplayScreenName { get; set; }
        public String  restTableLayoutPositions { get; set; }
        public Int32  restTableLayoutMode { get; set; }
        public String  restTableLayoutDecorators { get; set; }
        public Boolean  isAllowMoveOrderToOpenedTable { get; set; }
        public Boolean  allowRegisterMemberOnlyPhone { get; set; }
        public String  restLayoutSetting { get; set; }
        /// <summary>
        /// Free-form strings that start null; the class places no format on either.
        /// </summary>
        public String  extraSettings { get; set; }
        public String  lastAppVersion { get; set; }
    }
}
