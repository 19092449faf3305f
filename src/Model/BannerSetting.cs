namespace solbeto.Model
{
    public class BannerSetting
    {
        /// <summary>
        /// Each isEnable flag turns on the custom background, banner or video whose path follows
        /// it.
        /// </summary>
        public bool isEnableCustomDashboardBg { get; set; }
        public string CustomDashboardBgPath { get; set; }
        public bool isEnableCustomKioskBg { get; set; }
        public string CustomKioskBgPath { get; set; }
        public bool isEnableCustomKioskBanner { get; set; }
        public string CustomKioskBannerPath { get; set; }
        public bool isEnableVideoKioskBg { get; set; }
        public string VideoKioskBgPath { get; set; }
        public string _id { get; set; }
    }
}
