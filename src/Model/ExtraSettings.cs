using System.Collections.Generic;

namespace solbeto.Model
{
    public class ExtraSettings
    {
        public QueueDisplayData queueDisplayHistory { get; set; }
        public WeightDeductionSettings weightDeduction { get; set; }
        public int queueStatusUpdateMode { get; set; }
        public bool isEnableQueueSound { get; set; }
        /// <summary>
        /// Both rounding settings may be null when never configured.
        /// </summary>
        public DiscountRoundingSettings orderDiscountRounding { get; set; }
        public DiscountRoundingSettings billDiscountRounding { get; set; }
        public bool isAutoFullscreenAtStartup { get; set; }
        public int categoryLabelFontSize { get; set; }
        public bool showSubCategoriesSeparately { get; set; }
        public bool isEnableExactProductSearch { get; set; }
        public bool autoClearOrderWhenLockScreen { get; set; }
        public ExtraEDCProviderSettings ktcEDCSettings { get; set; }
        public string kbankEDCWifiIpAddress { get; set; }
        public ExtraBeamEDCSettings beamEDCSettings { get; set; }
        public bool enableKioskBeamQRPayment { get; set; }
        public bool isEDCGridLayout { get; set; }
        /// <summary>
        /// A time kept as ticks of 100 ns: 10,000,000 ticks make one second.
        /// </summary>
        public long expiredPackageAlertClosedAtTicks { get; set; }
        public bool isShowRestViewFullscreen { get; set; }
        public KioskTheme kioskTheme { get; set; }
        public bool branchViewIsExpandedMode { get; set; }
        public bool branchViewIsGridViewMode { get; set; }
        public string categoryLanguageSeparator { get; set; }
        public bool enableNotificationForAppNewVersion { get; set; }
        public bool enableQuickSaleToProductPricingZero { get; set; }
        public bool isEnableAutoCloseDigitalScale { get; set; }
        public bool isEnableAutoDimLockScreen { get; set; }
        public bool isEnableClientOrderSound { get; set; }
        public bool isEnableCustomTableLayout { get; set; }
        public bool isEnableEcommerceNewOrderSound { get; set; }
        public bool isEnableLocalWebserver { get; set; }
        public bool isEnablePreviewBeforePrint { get; set; }
        public bool isEnableQueueAds { get; set; }
        public bool isEnableQueueSystem { get; set; }
        public bool isEnableScheduledQueueReset { get; set; }
        public bool isProductSearchGridLayout { get; set; }
        public bool isShowActualTotalCountsInOrderReceipt { get; set; }
        public bool isShowIndexInSplitTable { get; set; }
        public bool isShowProductImageInSplitTable { get; set; }
        public bool isShowProductNameByLanguage { get; set; }
        public bool isShowPromptPayQRCodeInReceipt { get; set; }
        public string kioskDisplayMode { get; set; }
        public string kitchenPrintLanguageCode { get; set; }
        /// <summary>
        /// Null until languages are configured.
        /// </summary>
        public List<LanguageSettingItem> languageSettings { get; set; }
        public int lastRunVersionCode { get; set; }
        /// <summary>
        /// In hours, so 24 keeps a day.
        /// </summary>
        public int localWebserverRetentionHours { get; set; }
        /// <summary>
        /// Also ticks of 100 ns, so 600,000,000 is one minute.
        /// </summary>
        public long noticeDialogClosedAtTicks { get; set; }
        public double orderCartWidth { get; set; }
        public string paymentReceiptPrintLanguageCode { get; set; }
        public int pinProductDisplayType { get; set; }
        public string productNameLanguageSeparator { get; set; }
        public string queueAdsFolderPath { get; set; }
        /// <summary>
        /// In seconds: 10 changes the ad every ten seconds.
        /// </summary>
        public int queueAdsIntervalSeconds { get; set; }
        public int queueAdsStretchMode { get; set; }
        public int queueAdsWidth { get; set; }
        public string queueBarcodePrefix { get; set; }
        public int queueDisplayFontSizeLevel { get; set; }
        public string queueDisplayScreenName { get; set; }
        /// <summary>
        /// In minutes, unlike the seconds used for ads.
        /// </summary>
        public int readyQueueTimeoutMinutes { get; set; }
        /// <summary>
        /// The only nested setting given a default, so it is not null after construction unless set
        /// to null; the other objects and lists start null.
        /// </summary>
        public RestaurantVisibilitySettings restaurantVisibility { get; set; } = new RestaurantVisibilitySettings();
        /// <summary>
        /// Times of day are kept as strings and must be parsed before use.
        /// </summary>
        public string scheduledQueueResetTime { get; set; }
        public bool showAllCategoryInKiosk { get; set; }
        public bool showMemberPointWidgetInKiosk { get; set; }
        public bool showSearchProductWidgetInKiosk { get; set; }
        public bool showMainProductQtyInTopping { get; set; }
        public bool showMemoryUsage { get; set; }
        public bool showQueueBarCodeInOrderLabel { get; set; }
        public bool showQueueBarCodeInOrderReceipt { get; set; }
        /// <summary>
        /// A float, unlike the double widths elsewhere in this class.
        /// </summary>
        public float splitTableFontSize { get; set; }
        public bool isEnableScheduledLockScreen { get; set; }
        public string scheduledAutoLockTime { get; set; }
        public string scheduledAutoUnlockTime { get; set; }
        public bool showGridBarcodePadButton { get; set; }
        public double shopVerticalCategoryWidth { get; set; }
        public double kioskVerticalCategoryWidth { get; set; }
        public bool autoOpenKioskModeAfterStartup { get; set; }
    }
}
