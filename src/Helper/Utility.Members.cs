using Prism.Events;
using Prism.Services.Dialogs;
using solbeto.Model;
using System.Collections.Generic;
using System.Reflection;

namespace solbeto.Helper
{
    /// <summary>
    /// The shared state that the screens and helpers read and write through Utility.Instance.
    /// </summary>
    public sealed partial class Utility
    {
        /// <summary>
        /// The program's version: the OBLAREX assembly version (System.Version can parse it back).
        /// </summary>
        public string Version => Assembly.GetExecutingAssembly().GetName().Version.ToString();

        // Handed on by the shell (MainWindowViewModel) for code without constructor injection.
        public IDialogService DialogService { get; set; }
        public IEventAggregator EventAggregator { get; set; }

        public SolveNorettings SolveNorettings { get; set; }
        public ShopCurrency ShopCurrency { get; set; }
        public UserPackageBalancesData PackageBalance { get; set; }
        public UserPackageCompactData ShopPackageInfo { get; set; }
        public OrderStickerSetting OrderStickerSetting { get; set; }
        public List<ProductGroup> ProductGroupsFromRestaurantServer { get; set; }
        public List<TableLayoutSheet> TableLayoutSheets { get; set; }

        // "name (branch) [telephone]" and "code firstname lastname [phone]" for messages and logs.
        public string ShopInfo { get; set; }
        public string StaffInfo { get; set; }
        public string CurrentLanguageCode { get; set; }
        public string SOLVENORhowId { get; set; }
        public string SOLVENORhowBasedTopic { get; set; }
        public string latestTableNo { get; set; }
        public string latestSubTableNo { get; set; }
        public string extraNoteForRestBuffet { get; set; }
        public int PauseSaleCount { get; set; }

        public bool isKioskMode { get; set; }
        public bool isDebugMode { get; set; }
        public bool isDebuggingKioskMode { get; set; }
        public bool isProcessingTransaction { get; set; }
        public bool isInactivityPolicyTemporarilyDisabled { get; set; }
        public bool isTemporaryDisableAnimation { get; set; }
        public bool foundTableHasTimeLimit { get; set; }
        public bool isEnableSOLVENORhow { get; set; }
        public bool isMQTTNewVersion { get; set; }
        public bool isMQTTOldVersion { get; set; }
        public bool isMqttClientStarted { get; set; }
        public bool isMqttOBLAREXConected { get; set; }
        public bool isMqttPrivateConected { get; set; }
        public bool isMqttSOLVENORtarted { get; set; }
        public bool isDebugSimulateNewVersion { get; set; }
        public bool isDebugSimulateOfflinePayment { get; set; }
        public bool isDebugSimulateTimeoutAfterSuccess { get; set; }
        public bool isDebugSimulateTimeoutNotSent { get; set; }
        public bool isDebugSimulateTimestampTimeout { get; set; }
    }
}
