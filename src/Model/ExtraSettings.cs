namespace solbeto.Model
{
    public class ExtraSettings
    {
        public QueueDisplayData queueDisplayHistory { get; set; }
        public WeightDeductionSettings weightDeduction { get; set; }
        public int queueStatusUpdateMode { get; set; }
        public bool isEnableQueueSound { get; set; }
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
        public long expiredPackageAlertClosedAtTicks { get; set; }
        public bool isShowRestViewFullscreen { get; set; }
        public KioskTheme kioskTheme { get; set; }
    }
}
