/*
 * Holds one device's settings record as a flat set of properties. Defaults are assigned by
 * property initializers and then again in the constructor body, so every new instance starts from
 * the same baseline. A free-form JSON string, extraSettings, carries further options.
 * ExtraSettingsObj parses that string on every read and serializes on every write.
 * ExtraSettingsSnapshot parses it once and reuses the result until the string changes. Both
 * readers fall back to a default ExtraSettings for blank, null-producing or unparseable text, so
 * neither returns null.
 */
using System;
using System.Collections.Generic;
using Dapper.Contrib.Extensions;
using Newtonsoft.Json;

namespace solbeto.Model
{
    /// <summary>
    /// Apart from the ExtraSettings cache, the class is defaults only. A new setting needs a
    /// property plus, to match the rest, a matching assignment in the constructor body. That body
    /// runs after the initializers, so its value wins where the two differ.
    /// </summary>
    public class SolveNorettings
    {
        // Cached deserialization of extraSettings. Not persisted; validated against the source
        // `extraSettings` string so any new assignment forces a refresh.
        private volatile ExtraSettingsSnapshotHolder _extraSettingsSnapshot;

        /// <summary>
        /// Rebuilds an ExtraSettings from extraSettings on every get, so each read returns a
        /// separate object. Edits to that object reach extraSettings only when it is assigned back
        /// through the setter. WriteAttribute(false) keeps Dapper.Contrib from writing this
        /// property as a column.
        /// </summary>
        [WriteAttribute(false)]
        public ExtraSettings ExtraSettingsObj
        {
            get
            {
                // Null, empty or whitespace-only text short-circuits to defaults without calling
                // the JSON parser.
                if (string.IsNullOrWhiteSpace(extraSettings))
                {
                    // A new default object on each call, so a caller's changes to it affect nobody
                    // else.
                    return new ExtraSettings();
                }

                try
                {
                    // The local has the same name as the property, so this.extraSettings is
                    // required to read the stored string rather than the local being declared.
                    ExtraSettings extraSettings =
                        JsonConvert.DeserializeObject<ExtraSettings>(this.extraSettings);

                    // The JSON literal null parses to a null object. For example, extraSettings =
                    // "null" ends here and returns a default ExtraSettings.
                    return extraSettings ?? new ExtraSettings();
                }
                catch
                {
                    // Any parse failure, such as malformed text, is swallowed and yields defaults.
                    // A bad value never breaks a read, but it is not reported and stays in
                    // extraSettings unchanged.
                    return new ExtraSettings();
                }
            }
            set
            {
                // Serializes the whole object into extraSettings. Assigning null stores the text
                // null, which both getters later turn back into a default ExtraSettings. Unless
                // the new text is identical to the old, the next ExtraSettingsSnapshot read sees a
                // different string and parses again.
                extraSettings = JsonConvert.SerializeObject(value);
            }
        }

        /// <summary>
        /// Cached counterpart of ExtraSettingsObj that returns the same ExtraSettings instance on
        /// repeated reads while extraSettings is unchanged. Callers therefore share one object, and
        /// any mutation one makes is seen by later readers but is not written back to
        /// extraSettings. JsonIgnore keeps it out of Newtonsoft output, and WriteAttribute(false)
        /// keeps it out of Dapper.Contrib writes.
        /// </summary>
        [WriteAttribute(false)]
        [Newtonsoft.Json.JsonIgnore]
        public ExtraSettings ExtraSettingsSnapshot
        {
            get
            {
                // Reading the property once into a local means the cache check, the parse and the
                // new cache entry all use the same string, even if extraSettings is reassigned
                // during the call.
                string json = this.extraSettings;

                // Copying the volatile field to a local gives one holder for both the check and
                // the return, so Json and Value come from the same pair.
                ExtraSettingsSnapshotHolder holder = _extraSettingsSnapshot;
                // Reference equality is the cheap path when the string object itself has not been
                // replaced. The ordinal comparison still hits when an equal string is assigned
                // anew, for example setting "{}" again. Two nulls also compare equal, so a null
                // extraSettings is cached as well.
                if (holder != null &&
                    (ReferenceEquals(holder.Json, json) || string.Equals(holder.Json, json, StringComparison.Ordinal)))
                {
                    return holder.Value;
                }

                ExtraSettings value;
                // Uses the same fallback rules as ExtraSettingsObj. The resulting default is
                // cached just like a parsed value, so a blank or broken string is not re-parsed on
                // every read.
                if (string.IsNullOrWhiteSpace(json))
                {
                    value = new ExtraSettings();
                }
                else
                {
                    try
                    {
                        value = JsonConvert.DeserializeObject<ExtraSettings>(json) ?? new ExtraSettings();
                    }
                    catch
                    {
                        value = new ExtraSettings();
                    }
                }

                // A new immutable holder is published with a single reference write, so another
                // reader sees either the old pair or the new one, never a mix. Two threads that
                // miss at the same time may each parse and store. The last store stays in the
                // field, and each thread returns its own result.
                _extraSettingsSnapshot = new ExtraSettingsSnapshotHolder(json, value);
                // Returns the local rather than re-reading the field, so a concurrent overwrite
                // cannot hand this caller another thread's object.
                return value;
            }
        }

        /// <summary>
        /// Pairs the source string with its parsed result. Both fields are readonly and set only in
        /// the constructor, which is what lets the cache be replaced by swapping one reference.
        /// </summary>
        private sealed class ExtraSettingsSnapshotHolder
        {
            /// <summary>
            /// The exact string that was parsed, compared against extraSettings on each read to
            /// decide whether Value is stale.
            /// </summary>
            public readonly string Json;
            public readonly ExtraSettings Value;

            public ExtraSettingsSnapshotHolder(string json, ExtraSettings value)
            {
                this.Json = json;
                this.Value = value;
            }
        }

        /// <summary>
        /// Marked as the key for both DataAnnotations and Dapper.Contrib. Each new instance gets a
        /// fresh GUID string from the initializer, and a loader that sets the property afterwards
        /// replaces it.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Key, Dapper.Contrib.Extensions.Key]
        public string _id { get; set; } = System.Guid.NewGuid().ToString();
        /// <summary>
        /// Also a fresh GUID per constructed instance. The constructor body does not reset it, so
        /// the initializer's value stands.
        /// </summary>
        public string ClientID { get; set; } = System.Guid.NewGuid().ToString();
        public string Email { get; set; }
        public string Password { get; set; }
        public string Token { get; set; }
        public string DBName { get; set; }
        public string SelectedCashRegister { get; set; }
        /// <summary>
        /// isLogin, isClearLocalStorage and isRememberMe are never assigned in the constructor, so
        /// a new instance starts with all three false.
        /// </summary>
        public Boolean isLogin { get; set; }
        public Boolean isClearLocalStorage { get; set; }
        public Boolean isRememberMe { get; set; }
        public List<string> EmailSuggestList { get; set; }
        public Boolean isClockIn { get; set; }
        public int RoundClockIn { get; set; }
        public string PauseSaleTimestamp { get; set; }
        public int PauseSaleNumber { get; set; }
        public string QueueTimestamp { get; set; }
        public int QueueNumber { get; set; }
        public string ShopMode { get; set; }
        public Boolean isLockScreen { get; set; }
        public string PassCode { get; set; }
        public string ScannerSource { get; set; }
        public Boolean isOpenMemberViewAutomatic { get; set; }
        public Boolean isSaveStaffInBill { get; set; }
        public string ShopDisplayTemplate { get; set; }
        public string OrderTemplate { get; set; } 
        /// <summary>
        /// This initializer and the constructor both assign true. Like every initializer here, it
        /// runs before the constructor body.
        /// </summary>
        public Boolean isShowDecimal { get; set; } = true;
        public int CategoryLayoutType { get; set; }
        public int CategoryQuickLayoutType { get; set; }
        public Boolean isShowPromotionLayout { get; set; } = true;
        public Boolean isShowManageGroupOrderLayout { get; set; } = false;
        public Boolean isShowOnlySelectedCategory { get; set; }
        public int EnterKeyAction { get; set; }
        /// <summary>
        /// Has no initializer and is not assigned in the constructor, so it starts at 0.
        /// </summary>
        public float ScaleBarcodeInReceipt { get; set; }
        public Boolean isEnablePaymentSuccessSound { get; set; }
        public Boolean isPaymentSuccessSoundDefault { get; set; }
        public string PaymentSuccessSoundPath { get; set; }
        public Boolean isShowLogoShopInSummaryReport { get; set; }
        public Boolean isShowOrderInSummaryReport { get; set; }
        /// <summary>
        /// Created empty in the constructor, so a new instance can be added to without a null
        /// check.
        /// </summary>
        public List<Printer> PrinterList { get; set; }
        public Boolean isEnablePrinter { get; set; }
        public int NumberCopyReceipt { get; set; }
        public int NumberCopyReceiptDelivery { get; set; }
        public int NumberCopyOrder { get; set; }
        public Boolean isEnableNameMultipleLine { get; set; } 
        public Boolean isEnableCashDrawer { get; set; }
        public Boolean isEnableCutPaper { get; set; }
        public Boolean isEnableQueueNumber { get; set; }
        public Boolean isEnableQueueReceipt { get; set; }
        public Boolean isEnableQueueOrder { get; set; }
        public Boolean isEnableReceiptDelivery { get; set; }
        public Boolean isEnablePauseSale { get; set; }
        public int NumberCopyPauseSale { get; set; }
        public string PrintPauseSaleType { get; set; }
        public Boolean isEnableReceiptNote { get; set; }
        public int PrinterType { get; set; }
        public int PrinterInterface { get; set; }
        public int PrintWidth { get; set; }
        /// <summary>
        /// Both print scales are stored as text and have no initializers. Their only defaults come
        /// from the constructor ("174" and "383"), so readers must parse them as numbers.
        /// </summary>
        public string PrintScaleAllDevice { get; set; }
        public string PrintScaleThermal { get; set; }
        public string PrinterName { get; set; }
        public string IpAddress { get; set; }
        /// <summary>
        /// Held as text. Its only default, "9100", is set in the constructor.
        /// </summary>
        public string Port { get; set; }
        public int DeboundTimePrinter { get; set; } = 300;
        public int WhiteSpaceFooterReceipt { get; set; }
        public int WhiteSpaceFooterReceiptThermal58 { get; set; }
        public int WhiteSpaceFooterReceiptThermal80 { get; set; }
        public int WhiteSpaceFooterReceiptAllDevice { get; set; }
        public Boolean isShowProductImage { get; set; }
        public Boolean isShowOrderImage { get; set; }
        public Boolean isShowProductCode { get; set; }
        public Boolean isShowProductStock { get; set; }
        public Boolean isEnableCeilingOrderPrice { get; set; }
        public Boolean isPrintOrderPauseSaleAutomatic { get; set; }
        public string ContentModeProductImage { get; set; }
        public int RoundingRule { get; set; }
        public int OrderPriceRoundingRule { get; set; }
        public double RoundingRuleValue { get; set; }
        public double OrderPriceRoundingRuleValue { get; set; }
        public float FontSizeScale { get; set; }
        public int ShopPanelRatio { get; set; }
        public int ColumnProductType { get; set; }
        public int ColumnProductWidth { get; set; }
        public int ColumnProductHeight { get; set; }
        public int ProductImageHeight { get; set; }
        public int ProductImageLandscapeHeight { get; set; }
        /// <summary>
        /// Not assigned in the constructor, so it starts as null, unlike the two text-line
        /// properties below, which start as "".
        /// </summary>
        public string CustomerDisplayName { get; set; }
        public string TextLineFirstCustomerDisplay { get; set; }
        public string TextLineSecondCustomerDisplay { get; set; }
        public Boolean isEnableCustomerDisplay { get; set; }
        public string CustomerDisplayType { get; set; }
        public string PortCOMCustomerDisplay { get; set; }
        public float FontSizeScaleCustomerDisplay { get; set; }
        public float ImageSizeScaleCustomerDisplay { get; set; }
        public float FullImageSizeScaleCustomerDisplay { get; set; }
        public Boolean isPathVideoLocal { get; set; }
        public string VideoFolderName { get; set; }
        public Boolean isEnableDigitalScale { get; set; }
        /// <summary>
        /// Not assigned in the constructor, so it starts as null while the other digital-scale
        /// strings get values there.
        /// </summary>
        public string DigitalScaleModel { get; set; }
        public string PortCOMDigitalScale { get; set; }
        public string OriginUnitTypeDigitalScale { get; set; }
        public string POSUnitTypeDigitalScale { get; set; }
        public int BaudRateDigitalScale { get; set; }
        public int DataSizeDigitalScale { get; set; }
        public int HeadSizeDigitalScale { get; set; }
        public int WeightSizeDigitalScale { get; set; }
        public int UnitSizeDigitalScale { get; set; }
        public int TareSizeDigitalScale { get; set; }
        public string VerifyDigitalScale { get; set; }
        public Boolean isLittleEndianDigitalScale { get; set; }
        public string VerifyTextDigitalScale { get; set; }
        public Boolean isEnableZeroAndTare { get; set; }
        public string ZeroCustomCommandDigitalScale { get; set; }
        public string TareCustomCommandDigitalScale { get; set; }
        public Boolean isSupportScanBarcode { get; set; } = true;
        public Boolean isAddProductToOrderAuto { get; set; }
        public int ScannerType { get; set; }
        public int ScanBarcodeType { get; set; }
        public int ProductCodeDigit { get; set; }
        public int PriceDigit { get; set; }
        public int DecimalPriceDigit { get; set; }
        public int BarcodeTypeLength { get; set; }
        public string CashDrawerType { get; set; }
        public string PortCOMCashDrawer { get; set; } // Deprecated, use PortCOMCashDrawer in CashDrawerConfig
        public string CustomCommandOpenCashDrawer { get; set; } // Deprecated, use PortCOMCashDrawer in CashDrawerConfig
        public Boolean isEnableRestaurant { get; set; }
        public string DeviceName { get; set; }
        public string ModeType { get; set; }
        public int NoteDefaultValue { get; set; }
        public Boolean isEnableMQTTPrivate { get; set; }
        public Boolean isEnableMQTTPOSPOS { get; set; }
        public Boolean isMQTTPOSPOSParentMode { get; set; }
        public Boolean isMQTTPOSPOSChildMode { get; set; }
        public Boolean isMQTTPrivateParentMode { get; set; }
        public Boolean isMQTTPrivateChildMode { get; set; }
        /// <summary>
        /// Neither isExceptTakeAway nor ServiceChargeRate is set in the constructor, so they start
        /// at false and 0.
        /// </summary>
        public Boolean isExceptTakeAway { get; set; }
        public double ServiceChargeRate { get; set; }
        public int PauseSaleQueueNumber { get; set; }
        public string PauseSaleQueueTimestamp { get; set; }
        public int AmountTable { get; set; }
        /// <summary>
        /// Has no initializer and no constructor assignment, so it starts as null.
        /// </summary>
        public string HostMQTT { get; set; }
        /// <summary>
        /// Typed as a list of PauseSale and created empty in the constructor.
        /// </summary>
        public List<PauseSale> TitleTableList { get; set; }
        public Boolean isEnableRFIDReader { get; set; }
        public int KeyCardIDLength { get; set; }
        public int KeyCardIDSpeed { get; set; }
        public Boolean isHideZeroSummarySaleChannel { get; set; }
        public string LastSelectedTabIndex { get; set; }
        public Boolean isEnableCloseTransactionSuccessAuto { get; set; } = true;
        public Boolean isEnablePrivateConnect { get; set; }
        /// <summary>
        /// A number stored as text; the constructor sets it to "5".
        /// </summary>
        public string TimeoutCloseSuccessDialog { get; set; }
        /// <summary>
        /// The initializer creates a TemplatePauseSale, and the constructor then creates another
        /// that replaces it. Each instance ends with its own object, and KitchenDisplayList follows
        /// the same pattern.
        /// </summary>
        public TemplatePauseSale TemplatePauseSale { get; set; } = new TemplatePauseSale();
        public Boolean isShowBillDiscount { get; set; } = true;
        public List<KitchenDisplayData> KitchenDisplayList { get; set; } = new List<KitchenDisplayData>();
        public Boolean isShowCodeFullColumn { get; set; }
        public Boolean isShowMemberColumn { get; set; }
        public Boolean isShowListCountColumn { get; set; }
        public Boolean isShowDateTimeColumn { get; set; }
        public Boolean isShowPaymentColumn { get; set; }
        public Boolean isShowTotalPaidIncludeVateAndDiscount { get; set; }
        public string PauseSaleTableActiveTimestamp { get; set; }
        public int PauseSaleTableActiveMax { get; set; }
        public Boolean isShowTableNameHistoryBill { get; set; }
        public Boolean isAutoOpenCustomerDisplay { get; set; }
        public Boolean isAutoMoveTable { get; set; }
        public string FontFamily { get; set; }
        public Boolean isEnableEDC { get; set; }
        public string EDCBank { get; set; }
        public string EDCModel { get; set; }
        public string EDCCOMPort { get; set; }
        public Boolean isEDCSupportCreditDebit { get; set; }
        public Boolean isEDCSupportThaiQRPromptPay { get; set; }
        public Boolean isEDCSupportAlipay { get; set; }
        public Boolean isEDCSupportWeChatPay { get; set; }
        public string SelectedBankQRPromptPay { get; set; }
        /// <summary>
        /// The EDC timing values are strings. The constructor fills EDCTimeoutRequest with "130",
        /// the first QR poll delay with "30" and the poll interval with "10", so consumers must
        /// parse them.
        /// </summary>
        public string EDCActiveTimestamp { get; set; }
        public string EDCTimeoutRequest { get; set; }
        public string EDCQrPollFirstDelay { get; set; }
        public string EDCQrPollInterval { get; set; }
        public bool isEDCSupportQRCredit { get; set; }
        public bool isEDCTestPass { get; set; }
        public bool isEnableEDCKioskMode {  get; set; }
        public bool isEDCPaymentPass { get; set; }
        /// <summary>
        /// Not assigned in the constructor, so it starts as null.
        /// </summary>
        public string StartOverDataSizeTimestamp { get; set; }
        public bool isEnableIDCard { get; set; } = true;
        public bool isEnableCashier { get; set; } = true;
        public string DigitalScaleModeType { get; set; } = "DigitalScale";
        public bool isUseQueuePauseSale { get; set; } = false;
        public bool isEnableQueuePauseSale { get; set; } = false;
        /// <summary>
        /// OrderQueueTimestamp and OrderQueueNumber are not set in the constructor and start as
        /// null and 0. By contrast, QueueTimestamp and PauseSaleTimestamp are set to "".
        /// </summary>
        public string OrderQueueTimestamp { get; set; }
        public int OrderQueueNumber { get; set; }
        public bool isEnableScanSuccessSound { get; set; } = false;
        public bool isEnableScanFailureSound { get; set; } = true;
        public string SortOrderInCart { get; set; } = "Down";
        public bool isExceptAtStore { get; set; } = false;
        public string EMenuQRCodeType { get; set; } = "Dynamic";
        public bool isShowQRCodePromtPay { get; set; } = true;
        /// <summary>
        /// Starts as the empty JSON object, which both ExtraSettings readers turn into a default
        /// ExtraSettings. This string is the stored value; ExtraSettingsObj and
        /// ExtraSettingsSnapshot only read it or replace it.
        /// </summary>
        public string extraSettings { get; set; } = "{}";
        /// <summary>
        /// Not assigned in the constructor, so it starts as null.
        /// </summary>
        public string WebHookJSONConfig { get; set; }
        public String ToppingDisplayLayout { get; set; } = "FullScreen";
        public Boolean isOrderUseQueuePauseSale { get; set; } = false;
        public Boolean isEnableTruckMode { get; set; } = false;
        public Boolean isHidePausedProductFromSell { get; set; } = false;
        public Boolean isEnableFingerPrint { get; set; } = false;
        public Boolean isEnableOnlineUnLockScreen { get; set; } = true;
        public int SpeedScannerTurning { get; set; } = 150;
        public string BusinessType { get; set; } = "Restaurant"; // Restaurant, DrinkBeer, CoffeeTea, Cafe, Accessories, Clothing, Health, MotorCycle, Farm, Hardware, Electronics, Hospital, Dentist, Built, Shoes, Watches, Drink, PetShop, Other
        public int DefaultBuffetTimeLimit { get; set; } = 0;
        public int BuffetWarningTimeEnd { get; set; } = 0;

        // Queue number prefixes
        public string QueueReceiptPrefix { get; set; } = "";
        /// <summary>
        /// Each queue prefix defaults to an empty string in both the initializer and the
        /// constructor.
        /// </summary>
        public string QueueOrderPrefix { get; set; } = "";
        public string QueuePausePrefix { get; set; } = "";

        // Table pax settings
        public int DefaultCustomerAmountPerTable { get; set; } = -1;

        // Kiosk payment method settings
        public bool enableKioskQRCodePayment { get; set; } = true;
        /// <summary>
        /// Every kiosk payment method flag, including enableKioskPayManually, starts as true; the
        /// other kiosk hide and show flags start as false.
        /// </summary>
        public bool enableKioskEDCPayment { get; set; } = true;
        public bool enableKioskPayAtCounterPayment { get; set; } = true;
        public bool enableKioskPromptPayPayment { get; set; } = true;
        public bool enableKioskOnlinePayment { get; set; } = true;
        public bool hideKioskExitButton { get; set; } = false;
        public bool hideKioskCategoryScrollbar { get; set; } = false;
        public bool enableKioskServeAtTable { get; set; } = false;
        public bool hideKioskLanguageOptions { get; set; } = false;
        public bool isEnableDashboardAsDefaultPage { get; set; } = false;
        public string DefaultPaymentChannelTab { get; set; } = "1";
        public bool hideKioskHomeScreen { get; set; } = false;
        public bool hideKioskCategoryBar { get; set; } = false;
        public double kioskBannerHeightSetting { get; set; } = 0;
        public bool hideOptionTakeAwayOrAtShop { get; set; } = false;
        public bool enableKioskPayManually { get; set; } = true;
        public bool hideZeroPriceOrderInReceipt { get; set; } = false;
        public bool enableAutoReloadProductsInKiosk { get; set; } = false;
        public bool isAllowOpenTableFromEMenu { get; set; } = false;
        public bool useHighProductImageResolution { get; set; } = false;
        public bool showVerticalCategoryScrollbar { get; set; } = false;
        public bool enableShowProductUnitPrice { get; set; } = false;
        public Boolean isEnableAutoSaveReceiptImage { get; set; } = false;
        /// <summary>
        /// The retry count and delay default to 1 and 500 in both the initializer and the
        /// constructor.
        /// </summary>
        public int NetworkAutoRetryCount { get; set; } = 1;
        public int NetworkRetryDelayMs { get; set; } = 500;
        public Boolean isEnableReceiptOrderHeader { get; set; } = false;
        public Boolean isShowStockUnitInReceipt { get; set; } = false;
        public Boolean isEnableShopAnimation { get; set; } = true;
        public Boolean isAlwaysUseGeneratedPauseSaleName { get; set; } = false;
        public int idleCountDownMinutesLockScreen { get; set; } = 0;
        public Boolean isRequiredAtLeastOrderOneItemBeforeTableSelection { get; set; } = false;

        // Kiosk appearance configuration
        public string kioskActiveProductCategoryDisplay { get; set; } = "All"; // "ListView", "GridView", "All"
        public string kioskNameSetting { get; set; } = "K0"; // K0, K1, K2, K3, K4, K5, K6, K7, K8, K9
        public bool kioskShowRightToppingSkuImageColumn { get; set; } = false; // Show/hide SKU image column on right side in all-toppings view

        // Order cart display setting
        public bool isShowFullProductNameInOrderCart { get; set; } = false;

        // Restaurant table display settings
        public string restTableCellSize { get; set; } = "250x150"; // Format: "widthxheight" - for POS reception
        public string restDisplayTableCellSize { get; set; } = "250x150"; // Format: "widthxheight" - for kitchen display screen
        public string RestaurantDisplayScreenName { get; set; } = ""; // Selected display screen name for kitchen orders
        /// <summary>
        /// The layout positions and decorators start as empty strings rather than empty JSON. A
        /// reader must handle "" before parsing either value.
        /// </summary>
        public string restTableLayoutPositions { get; set; } = ""; // JSON format: {"deviceId": {"tableNumber": {"row": 0, "col": 0}}}
        public int restTableLayoutMode { get; set; } = 0; // 0 = Shared layout, 1 = Device only (mirror mode)
        public string restTableLayoutDecorators { get; set; } = ""; // JSON format: [{"id": "decorator_1", "x": 100, "y": 100, "width": 150, "height": 60, "text": "Note", "type": "text"}]
        public int restTableTimeWatchStyle { get; set; } = 0; // 0 = Use layout mode (shared/device), 1 = Always use shared layout
        public bool allowDynamicBuffetTime { get; set; } = false; // Allow automatic buffet time adjustment when changing table entry times
        public bool payBeforeTableSelection { get; set; } = false; // When true, restaurant pay flow shows payment dialog before table selection
        public bool isShowResetAlertStatusButton { get; set; } = false; // Show/hide reset alert status button in restaurant table
        public bool isShowRealBankNoteImage { get; set; } = true; // Show/hide real bank note images (bate.png) on cash payment
        /// <summary>
        /// The same JSON text is repeated in the constructor body, and that copy overrides this
        /// one. A change to the default has to be made in both places.
        /// </summary>
        public string TechnicalPrinterDebounceTimes { get; set; } = "{\"hideReceiptView\":true,\"disableDelays\":false,\"initialDelay\":1.0,\"mediumDelay\":0.5,\"microDelay\":0.3,\"debounce\":1.0,\"optimizedDocument\":true,\"restQos\":3,\"webAPI\":0000,\"restEnableMQTTLog\":false,\"enableLogToPOSPOSX\":false,\"timeoutLoaded\":10.0,\"ramUsageAlertGB\":0.2,\"networkPrinterTimeoutMs\":5000}"; // JSON settings for printer service timing and optimization

        // EDC Revamped settings
        public int EDCProvider { get; set; } = 1;
        /// <summary>
        /// EDCProvider and EDCBaudRate keep their values of 1 and 9600 from the constructor as
        /// well.
        /// </summary>
        public int EDCBaudRate { get; set; } = 9600;

        // === JWT TOKEN FIELDS ===
        public long TokenExpiredAt { get; set; } = 0;
        /// <summary>
        /// Not assigned in the constructor, so it starts as null.
        /// </summary>
        public string RefreshToken { get; set; }
        /// <summary>
        /// Set to 0 only by its initializer. The constructor resets TokenExpiredAt but not this
        /// property, though both end at 0.
        /// </summary>
        public long RefreshTokenExpiredAt { get; set; } = 0;

        // Barcode / Keyboard staff selection settings
        public bool isSearchStaffWithNumPadDefault { get; set; } = false;
        // Receipt preview settings
        public bool isEnableAutoPrintInPreview { get; set; } = false;

        // Toolbar expand/collapse state (default: expanded)
        public bool isQuickToolbarExpanded { get; set; } = true;

        /// <summary>
        /// Set to false both here and in the constructor.
        /// </summary>
        public bool isShowOrderStaffInPaper { get; set; } = false;

        // Staff selection gate for creating sales, regardless of clock-in room type
        public bool isFixedSelectedActualStaffUtilExitSale { get; set; } = false;
        // Allow moving a new order to use an occupied table's active bill instead of taking another seat.
        public bool isAllowMoveOrderToOpenedTable { get; set; } = false;
        // Allow member registration with phone-only input.
        public bool allowRegisterMemberOnlyPhone { get; set; } = false;
        // JSON layout entries view mode for restaurant floor plan editing: "grid" or "list"
        public string restLayoutSetting { get; set; } = "";

        // Tracks the POS build version the user has last propagated settings for, so the
        // migration only runs once per app upgrade and only on the main POS instance.
        public string lastAppVersion { get; set; }

        /// <summary>
        /// Runs after all property initializers and reassigns most defaults, so this body fixes the
        /// starting state. Properties it leaves out keep their initializer value or the type
        /// default of null, false or 0. Examples are Email, Token, HostMQTT, WebHookJSONConfig and
        /// lastAppVersion.
        /// </summary>
        public SolveNorettings()
        {
            // These two lists have no initializers, so this is the only place that gives a new
            // instance an empty collection instead of null.
            EmailSuggestList = new List<string>();
            TitleTableList = new List<PauseSale>();
            isClockIn = false;
            RoundClockIn = 0;
            PauseSaleTimestamp = "";
            PauseSaleNumber = 0;
            QueueTimestamp = "";
            QueueNumber = 0;
            // ShopMode and the two template names below have no initializers, so their defaults
            // exist only here.
            ShopMode = "Native";
            isLockScreen = false;
            isOpenMemberViewAutomatic = false;
            isSaveStaffInBill = false;
            PassCode = "";
            ScannerSource = "";
            ShopDisplayTemplate = "GridViewCleanNoImageTemplate";
            OrderTemplate = "FullTemplate";
            CategoryLayoutType = 1;
            CategoryQuickLayoutType = 2;
            isShowPromotionLayout = true;
            isShowManageGroupOrderLayout = false;
            isShowOnlySelectedCategory = false;
            EnterKeyAction = 1;
            isEnablePaymentSuccessSound = false;
            isPaymentSuccessSoundDefault = true;
            PaymentSuccessSoundPath = "";
            isShowLogoShopInSummaryReport = false;
            isShowOrderInSummaryReport = true;
            PrinterList = new List<Printer>();
            isEnablePrinter = false;
            NumberCopyReceipt = 1;
            NumberCopyReceiptDelivery = 1;
            NumberCopyOrder = 1;
            isEnableNameMultipleLine = true;
            isEnableCashDrawer = false;
            isEnableCutPaper = true;
            isEnableQueueNumber = false;
            isEnableQueueReceipt = false;
            isEnableQueueOrder = false;
            isEnableReceiptDelivery = false;
            isEnablePauseSale = false;
            NumberCopyPauseSale = 1;
            PrintPauseSaleType = "Full";
            isEnableReceiptNote = false;
            PrinterType = 0;
            PrinterInterface = 0;
            PrintWidth = 0;
            // Numeric print scales are held as strings; see the properties for parsing.
            PrintScaleThermal = "383";
            PrintScaleAllDevice = "174";
            PrinterName = "";
            IpAddress = "";
            // The only place Port receives its default.
            Port = "9100";
            isShowProductImage = true;
            isShowOrderImage = false;
            isShowProductCode = true;
            isShowProductStock = false;
            isEnableCeilingOrderPrice = false;
            RoundingRule = 0;
            OrderPriceRoundingRule = 0;
            RoundingRuleValue = 1;
            OrderPriceRoundingRuleValue = 1;
            ContentModeProductImage = "Uniform";
            FontSizeScale = 1;
            ShopPanelRatio = 1;
            ColumnProductType = 2;
            ColumnProductWidth = 230;
            ColumnProductHeight = 250;
            ProductImageHeight = 173;
            ProductImageLandscapeHeight = 50;
            WhiteSpaceFooterReceipt = 90;
            WhiteSpaceFooterReceiptThermal58 = 90;
            WhiteSpaceFooterReceiptThermal80 = 240;
            WhiteSpaceFooterReceiptAllDevice = 90;
            TextLineFirstCustomerDisplay = "";
            TextLineSecondCustomerDisplay = "";
            isEnableCustomerDisplay = false;
            CustomerDisplayType = "";
            PortCOMCustomerDisplay = "";
            FontSizeScaleCustomerDisplay = 1;
            ImageSizeScaleCustomerDisplay = 700;
            FullImageSizeScaleCustomerDisplay = 700;
            isPathVideoLocal = false;
            VideoFolderName = "";
            isEnableDigitalScale = false;
            isSupportScanBarcode = true;
            PortCOMDigitalScale = "";
            // Several digital-scale options start as the text "Nothing" rather than an empty
            // string. Comparisons must match that exact value.
            OriginUnitTypeDigitalScale = "Nothing";
            POSUnitTypeDigitalScale = "Nothing";
            BaudRateDigitalScale = 9600;
            DataSizeDigitalScale = 0;
            HeadSizeDigitalScale = 0;
            WeightSizeDigitalScale = 0;
            UnitSizeDigitalScale = 0;
            TareSizeDigitalScale = 0;
            VerifyDigitalScale = "Nothing";
            VerifyTextDigitalScale = "";
            isEnableZeroAndTare = false;
            ZeroCustomCommandDigitalScale = "";
            TareCustomCommandDigitalScale = "";
            isLittleEndianDigitalScale = false;
            isAddProductToOrderAuto = false;
            ScannerType = 0;
            ScanBarcodeType = 0;
            // The barcode digit defaults of 4, 7, 2 and 13 are set only here, because none of
            // these properties has an initializer.
            ProductCodeDigit = 4;
            PriceDigit = 7;
            DecimalPriceDigit = 2;
            BarcodeTypeLength = 13;
            CashDrawerType = "Printer";
            PortCOMCashDrawer = "";
            isEnableRestaurant = false;
            DeviceName = "Main";
            ModeType = "Restaurant";
            NoteDefaultValue = 1;
            isEnableMQTTPrivate = false;
            isEnableMQTTPOSPOS = false;
            isMQTTPOSPOSParentMode = false;
            isMQTTPOSPOSChildMode = false;
            isMQTTPrivateParentMode = false;
            isMQTTPrivateChildMode = false;
            PauseSaleQueueNumber = 0;
            PauseSaleQueueTimestamp = "";
            AmountTable = 20;
            isEnableRFIDReader = false;
            KeyCardIDLength = 0;
            KeyCardIDSpeed = 100;
            isHideZeroSummarySaleChannel = false;
            LastSelectedTabIndex = "0";
            isEnableCloseTransactionSuccessAuto = true;
            isEnablePrivateConnect = false;
            TimeoutCloseSuccessDialog = "5";
            // Replaces the TemplatePauseSale created by the initializer, so the first object is
            // discarded.
            TemplatePauseSale = new TemplatePauseSale();
            isShowBillDiscount = true;
            // Replaces the list created by the initializer with another empty list.
            KitchenDisplayList = new List<KitchenDisplayData>();
            isShowCodeFullColumn = true;
            isShowMemberColumn = true;
            isShowListCountColumn = true;
            isShowDateTimeColumn = true;
            isShowPaymentColumn = true;
            isShowTotalPaidIncludeVateAndDiscount = true;
            PauseSaleTableActiveTimestamp = "";
            PauseSaleTableActiveMax = 10;
            isShowTableNameHistoryBill = false;
            isAutoOpenCustomerDisplay = true;
            FontFamily = "Noto Sans Thai";
            isEnableEDC = false;
            EDCBank = "";
            EDCModel = "";
            EDCCOMPort = "";
            isEDCSupportCreditDebit = false;
            isEDCSupportThaiQRPromptPay = false;
            isEDCSupportAlipay = false;
            isEDCSupportWeChatPay = false;
            SelectedBankQRPromptPay = "";
            EDCActiveTimestamp = "";
            EDCTimeoutRequest = "130";
            // Builds the text from an int, which gives "30", and "10" on the next line.
            EDCQrPollFirstDelay = 30.ToString();
            EDCQrPollInterval = 10.ToString();
            isEDCSupportQRCredit = false;
            isEDCTestPass = false;
            isEnableEDCKioskMode = false;
            isEDCPaymentPass = false;
            isEnableIDCard = true;
            isEnableCashier = true;
            DigitalScaleModeType = "DigitalScale";
            isUseQueuePauseSale = false;
            isEnableQueuePauseSale = false;
            isEnableScanSuccessSound = false;
            isEnableScanFailureSound = true;
            SortOrderInCart = "Down";
            isExceptAtStore = false;
            DeboundTimePrinter = 300;
            EMenuQRCodeType = "Dynamic";
            isShowQRCodePromtPay = true;
            // Assigning the string here does not touch the snapshot cache, which is still null on
            // a new instance. The first ExtraSettingsSnapshot read parses "{}" and caches the
            // result.
            extraSettings = "{}";
            ToppingDisplayLayout = "FullScreen";
            isOrderUseQueuePauseSale = false;
            isEnableTruckMode = false;
            isHidePausedProductFromSell = false;
            isEnableFingerPrint = false;
            isEnableOnlineUnLockScreen = true;
            SpeedScannerTurning = 150;
            BusinessType = "Restaurant";
            DefaultBuffetTimeLimit = 0;
            BuffetWarningTimeEnd = 0;
            QueueReceiptPrefix = "";
            QueueOrderPrefix = "";
            QueuePausePrefix = "";
            // Matches the initializer's value of -1 rather than 0.
            DefaultCustomerAmountPerTable = -1;
            enableKioskQRCodePayment = true;
            enableKioskEDCPayment = true;
            enableKioskPayAtCounterPayment = true;
            enableKioskPromptPayPayment = true;
            enableKioskOnlinePayment = true;
            hideKioskExitButton = false;
            hideKioskCategoryScrollbar = false;
            enableKioskServeAtTable = false;
            hideKioskLanguageOptions = false;
            isEnableDashboardAsDefaultPage = false;
            DefaultPaymentChannelTab = "1";
            hideKioskHomeScreen = false;
            hideKioskCategoryBar = false;
            kioskBannerHeightSetting = 0;
            hideOptionTakeAwayOrAtShop = false;
            enableKioskPayManually = true;
            hideZeroPriceOrderInReceipt = false;
            enableAutoReloadProductsInKiosk = false;
            isAllowOpenTableFromEMenu = false;
            useHighProductImageResolution = false;
            showVerticalCategoryScrollbar = false;
            enableShowProductUnitPrice = false;
            isEnableAutoSaveReceiptImage = false;
            NetworkAutoRetryCount = 1;
            NetworkRetryDelayMs = 500;
            isEnableReceiptOrderHeader = false;
            isShowStockUnitInReceipt = false;
            isEnableShopAnimation = true;
            isAlwaysUseGeneratedPauseSaleName = false;
            idleCountDownMinutesLockScreen = 0;
            isRequiredAtLeastOrderOneItemBeforeTableSelection = false;
            kioskActiveProductCategoryDisplay = "All";
            kioskNameSetting = "K0";
            kioskShowRightToppingSkuImageColumn = false;
            isShowFullProductNameInOrderCart = false;
            restTableCellSize = "250x150";
            restDisplayTableCellSize = "250x150";
            RestaurantDisplayScreenName = "";
            restTableLayoutPositions = "";
            restTableLayoutMode = 0;
            restTableLayoutDecorators = "";
            restTableTimeWatchStyle = 0;
            allowDynamicBuffetTime = false;
            payBeforeTableSelection = false;
            isShowResetAlertStatusButton = false;
            isShowOrderStaffInPaper = false;
            isShowRealBankNoteImage = true;
            // Must stay identical to the initializer's JSON; this assignment is the one that takes
            // effect.
            TechnicalPrinterDebounceTimes = "{\"hideReceiptView\":true,\"disableDelays\":false,\"initialDelay\":1.0,\"mediumDelay\":0.5,\"microDelay\":0.3,\"debounce\":1.0,\"optimizedDocument\":true,\"restQos\":3,\"webAPI\":0000,\"restEnableMQTTLog\":false,\"enableLogToPOSPOSX\":false,\"timeoutLoaded\":10.0,\"ramUsageAlertGB\":0.2,\"networkPrinterTimeoutMs\":5000}";
            EDCProvider = 1;
            EDCBaudRate = 9600;
            // Only TokenExpiredAt is reset here. RefreshToken keeps null and RefreshTokenExpiredAt
            // keeps its initializer value of 0.
            TokenExpiredAt = 0;
            isSearchStaffWithNumPadDefault = false;
            isEnableAutoPrintInPreview = false;
            isQuickToolbarExpanded = true;
            isFixedSelectedActualStaffUtilExitSale = false;
            isAllowMoveOrderToOpenedTable = false;
            allowRegisterMemberOnlyPhone = false;
            // This is the last assignment. lastAppVersion is never assigned, so a new instance
            // holds null for it.
            restLayoutSetting = "";
        }
    }
}
