using System.Configuration;

namespace solbeto.Properties
{
    /// <summary>
    /// The program's own user settings (Settings.Default.X, Save()), written by hand: no designer
    /// runs here. ApplicationSettingsBase keeps them per user in user.config and falls back to the
    /// DefaultSettingValue of each property until a value has been saved.
    /// </summary>
    internal sealed partial class Settings : ApplicationSettingsBase
    {
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default => defaultInstance;

        // ----- Display -----

        /// <summary>A font name under ./Fonts/ of the assembly; the shop settings offer the list.</summary>
        [UserScopedSetting]
        [DefaultSettingValue("Noto Sans Thai")]
        public string FontFamily
        {
            get => (string)this[nameof(FontFamily)];
            set => this[nameof(FontFamily)] = value;
        }

        /// <summary>Culture name of the chosen language, one of those the language settings offer.</summary>
        [UserScopedSetting]
        [DefaultSettingValue("th-TH")]
        public string LanguageTag
        {
            get => (string)this[nameof(LanguageTag)];
            set => this[nameof(LanguageTag)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("230")]
        public int ColumnProductWidth
        {
            get => (int)this[nameof(ColumnProductWidth)];
            set => this[nameof(ColumnProductWidth)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("250")]
        public int ColumnProductHeight
        {
            get => (int)this[nameof(ColumnProductHeight)];
            set => this[nameof(ColumnProductHeight)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("173")]
        public int ProductImageHeight
        {
            get => (int)this[nameof(ProductImageHeight)];
            set => this[nameof(ProductImageHeight)] = value;
        }

        /// <summary>DeviceName of the screen that shows the customer display.</summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string CustomerDisplayName
        {
            get => (string)this[nameof(CustomerDisplayName)];
            set => this[nameof(CustomerDisplayName)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool UseSoftwareRendering
        {
            get => (bool)this[nameof(UseSoftwareRendering)];
            set => this[nameof(UseSoftwareRendering)] = value;
        }

        // ----- Requests and private connect -----

        /// <summary>Seconds; a blank entry in the shop settings stores 20.</summary>
        [UserScopedSetting]
        [DefaultSettingValue("20")]
        public double TimeoutRequest
        {
            get => (double)this[nameof(TimeoutRequest)];
            set => this[nameof(TimeoutRequest)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string BaseURLPrivateConnect
        {
            get => (string)this[nameof(BaseURLPrivateConnect)];
            set => this[nameof(BaseURLPrivateConnect)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string BaseImageURLPrivateConnect
        {
            get => (string)this[nameof(BaseImageURLPrivateConnect)];
            set => this[nameof(BaseImageURLPrivateConnect)] = value;
        }

        /// <summary>A format string with the login path appended by the admin menu.</summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string BaseUrlWebviewPrivateConnect
        {
            get => (string)this[nameof(BaseUrlWebviewPrivateConnect)];
            set => this[nameof(BaseUrlWebviewPrivateConnect)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string MqttURLPrivateConnect
        {
            get => (string)this[nameof(MqttURLPrivateConnect)];
            set => this[nameof(MqttURLPrivateConnect)] = value;
        }

        /// <summary>Kept as text; the admin menu stores "1813" when the field is left blank.</summary>
        [UserScopedSetting]
        [DefaultSettingValue("1813")]
        public string MqttPORTPrivateConnect
        {
            get => (string)this[nameof(MqttPORTPrivateConnect)];
            set => this[nameof(MqttPORTPrivateConnect)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool isUseTlsPrivateConnect
        {
            get => (bool)this[nameof(isUseTlsPrivateConnect)];
            set => this[nameof(isUseTlsPrivateConnect)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string MqttUsername
        {
            get => (string)this[nameof(MqttUsername)];
            set => this[nameof(MqttUsername)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string MqttPassword
        {
            get => (string)this[nameof(MqttPassword)];
            set => this[nameof(MqttPassword)] = value;
        }

        // ----- Device identity -----

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string ticketId
        {
            get => (string)this[nameof(ticketId)];
            set => this[nameof(ticketId)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string transactionId
        {
            get => (string)this[nameof(transactionId)];
            set => this[nameof(transactionId)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string clientID
        {
            get => (string)this[nameof(clientID)];
            set => this[nameof(clientID)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string sessionCode
        {
            get => (string)this[nameof(sessionCode)];
            set => this[nameof(sessionCode)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string SolveNorhowID
        {
            get => (string)this[nameof(SolveNorhowID)];
            set => this[nameof(SolveNorhowID)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string IpAddressPPShowInfo
        {
            get => (string)this[nameof(IpAddressPPShowInfo)];
            set => this[nameof(IpAddressPPShowInfo)] = value;
        }

        // ----- Modes, packages, versions -----

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool isEnableModeAdmin
        {
            get => (bool)this[nameof(isEnableModeAdmin)];
            set => this[nameof(isEnableModeAdmin)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool isActiveRestaurantPackage
        {
            get => (bool)this[nameof(isActiveRestaurantPackage)];
            set => this[nameof(isActiveRestaurantPackage)] = value;
        }

        /// <summary>Read through the indexer (Settings.Default["MAExpireDate"]) as date text.</summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string MAExpireDate
        {
            get => (string)this[nameof(MAExpireDate)];
            set => this[nameof(MAExpireDate)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool isHaveNewVersion
        {
            get => (bool)this[nameof(isHaveNewVersion)];
            set => this[nameof(isHaveNewVersion)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool isShowLatestVersionAlready
        {
            get => (bool)this[nameof(isShowLatestVersionAlready)];
            set => this[nameof(isShowLatestVersionAlready)] = value;
        }

        // ----- Offline -----

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool isEnableOffline
        {
            get => (bool)this[nameof(isEnableOffline)];
            set => this[nameof(isEnableOffline)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool isEnableSyncOffline
        {
            get => (bool)this[nameof(isEnableSyncOffline)];
            set => this[nameof(isEnableSyncOffline)] = value;
        }

        /// <summary>Unix time in milliseconds as text; blank until the first sync.</summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string LastSyncOffline
        {
            get => (string)this[nameof(LastSyncOffline)];
            set => this[nameof(LastSyncOffline)] = value;
        }

        /// <summary>Unix time in milliseconds as text; blank until the first check.</summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string LastCheckTransactionOffline
        {
            get => (string)this[nameof(LastCheckTransactionOffline)];
            set => this[nameof(LastCheckTransactionOffline)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool isReSentOrderAll
        {
            get => (bool)this[nameof(isReSentOrderAll)];
            set => this[nameof(isReSentOrderAll)] = value;
        }

        // ----- Stored data -----

        /// <summary>JSON of the settings kept across a re-login; blank when there is none.</summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string BackupSettings
        {
            get => (string)this[nameof(BackupSettings)];
            set => this[nameof(BackupSettings)] = value;
        }

        /// <summary>JSON of the usage counts; blank when there is none.</summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string StatCounts
        {
            get => (string)this[nameof(StatCounts)];
            set => this[nameof(StatCounts)] = value;
        }

        // ----- Sale -----

        /// <summary>Abbreviation of the currency chosen last in the exchange converter.</summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string ExchangeRateAbb
        {
            get => (string)this[nameof(ExchangeRateAbb)];
            set => this[nameof(ExchangeRateAbb)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public double ShippingPerKilogram
        {
            get => (double)this[nameof(ShippingPerKilogram)];
            set => this[nameof(ShippingPerKilogram)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public double PackagingPrice
        {
            get => (double)this[nameof(PackagingPrice)];
            set => this[nameof(PackagingPrice)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool showPricePrintProductPauseSale
        {
            get => (bool)this[nameof(showPricePrintProductPauseSale)];
            set => this[nameof(showPricePrintProductPauseSale)] = value;
        }

        // ----- Printing -----

        /// <summary>Print width in dots of a 58 mm paper roll, used when a printer gives no scale.</summary>
        [UserScopedSetting]
        [DefaultSettingValue("384")]
        public int ScaleDefault58
        {
            get => (int)this[nameof(ScaleDefault58)];
            set => this[nameof(ScaleDefault58)] = value;
        }

        /// <summary>Print width in dots of an 80 mm paper roll, used when a printer gives no scale.</summary>
        [UserScopedSetting]
        [DefaultSettingValue("576")]
        public int ScaleDefault80
        {
            get => (int)this[nameof(ScaleDefault80)];
            set => this[nameof(ScaleDefault80)] = value;
        }
    }
}
