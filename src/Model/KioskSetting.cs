namespace solbeto.Model
{
    /// <summary>
    /// A new instance has every flag false, every string null and a banner height of 0. Any setting
    /// left unset therefore switches its feature off.
    /// </summary>
    public class KioskSetting
    {
        public bool kioskShowRightToppingSkuImageColumn { get; set; }
        public bool showMemberPointWidgetInKiosk { get; set; }
        public bool showAllCategoryInKiosk { get; set; }
        public bool showMainProductQtyInTopping { get; set; }
        public bool showSearchProductWidgetInKiosk { get; set; }
        public bool autoOpenKioskModeAfterStartup { get; set; }
        public string kioskActiveProductCategoryDisplay { get; set; }
        public bool enableAutoReloadProductsInKiosk { get; set; }
        public bool enablePayManualAtKiosk { get; set; }
        public bool hideOptionTakeAwayOrAtShop { get; set; }
        public bool hideKioskHomeScreen { get; set; }
        public bool hideExitButton { get; set; }
        public bool enableQRCodeKbank { get; set; }
        public bool enableQRCodeBeam { get; set; }
        public bool enableEDC { get; set; }
        public bool enablePayAtCounter { get; set; }
        public bool enablePromptPay { get; set; }
        public bool enableOnlinePay { get; set; }
        public bool showVerticalCategoryScrollbar { get; set; }
        public bool hideCategoryScrollbar { get; set; }
        public bool enableServeAtTable { get; set; }
        public bool hideLanguageOptions { get; set; }
        public bool hideCategoryBar { get; set; }
        public double kioskBannerHeightSetting { get; set; }
        public string kioskNameSetting { get; set; }
        public string kioskDisplayMode { get; set; }
    }
}
