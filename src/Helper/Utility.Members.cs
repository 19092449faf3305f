using System;
using System.Collections.Generic;
using System.Diagnostics;
using Prism.Services.Dialogs;
using RJCP.IO.Ports;
using solbeto.Extensions;
using solbeto.Model;

namespace solbeto.Helper
{
    /// <summary>
    /// The program-wide state that the screens keep on the one Utility instance: the loaded
    /// settings, shop and staff, the package, the open serial ports and the session flags.
    /// </summary>
    public sealed partial class Utility
    {
        public static Utility Instance => lazy.Value;

        public SolveNorettings SolveNorettings { get; set; }
        public IDialogService DialogService { get; set; }

        /// <summary>
        /// The program's version as it reports it to the server and in messages.
        /// </summary>
        public string Version { get; set; }

        public string ShopInfo { get; set; }
        public string StaffInfo { get; set; }
        public ShopCurrency ShopCurrency { get; set; }
        public UserPackageBalancesData PackageBalance { get; set; }
        public PackageData ShopPackageInfo { get; set; }
        public OrderStickerSetting OrderStickerSetting { get; set; }
        public WeightInfo WeightInfo { get; set; }
        public string CurrentLanguageCode { get; set; }
        public string SOLVENORhowBasedTopic { get; set; }

        public SerialPortStream SerialPortStream { get; set; }
        public SerialPortStream SerialPortStreamForCashCounter { get; set; }

        /// <summary>
        /// When each queue number was called ready, by its shown number.
        /// </summary>
        public Dictionary<string, DateTime> ReadyQueueTimestamps { get; set; } = new Dictionary<string, DateTime>();

        /// <summary>
        /// The MQTT clients connected to the program's server, per platform, by client id.
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> MQTTClientDict { get; set; } = new Dictionary<string, Dictionary<string, string>>();

        public int ShopCategoryDialogLayoutType { get; set; }
        public int SpecificPrintingCategoryLayoutType { get; set; }

        public bool isDebugMode { get; set; }
        public bool isKioskMode { get; set; }
        public bool isDebuggingKioskMode { get; set; }
        public bool isDebugSimulateNewVersion { get; set; }
        public bool isInactivityPolicyTemporarilyDisabled { get; set; }
        public bool isTemporaryDisableAnimation { get; set; }
        public bool isCustomerDisplayLCDStarted { get; set; }
        public bool autoOpenMemberPhonePad { get; set; }

        /// <summary>
        /// Opens the address in the user's default browser.
        /// </summary>
        public static void OpenUrl(string url)
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }

        /// <summary>
        /// The cash machine set up in the settings (WebHookJSONConfig); null when none is set up or
        /// the stored configuration does not read, as isEnableCashMachine decides.
        /// </summary>
        public CashMachineConfiguration GetCashMachineConfiguration()
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(SolveNorettings?.WebHookJSONConfig))
                {
                    return Newtonsoft.Json.JsonConvert.DeserializeObject<CashMachineConfiguration>(SolveNorettings.WebHookJSONConfig);
                }
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The cash machines that hold the cash and give change, whose balance the time-stamping
        /// screens read from the machine (creatus, tiger standalone, cauley).
        /// </summary>
        public bool isCashRecyclingMachineVendor(string vendorId)
        {
            return vendorId == "creatuscashbox" || vendorId == "tigerstandalone" || vendorId == "cauley";
        }

        /// <summary>
        /// A denomination's kind as shown: type 1 is a coin, any other a bank note.
        /// </summary>
        public string GetDenominationTypeString(int type)
        {
            return type == 1 ? "Coin".Translate() : "BankNote".Translate();
        }
    }
}
