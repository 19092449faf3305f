using System;
using System.Collections.Generic;
using System.Globalization;
using solbeto.Model;

namespace solbeto.Helper
{
    /// <summary>
    /// Shared state of the sale and payment screens that they read and write through
    /// Utility.Instance: the last KBank QR, the default bank account, the
    /// buffet being joined, MQTT client count and a few once-per-session flags.
    /// </summary>
    public sealed partial class Utility
    {
        public string latestKbankPartnerTxnUid { get; set; }
        public string latestKbankQRCode { get; set; }
        public double latestKbankAmount { get; set; }
        public BankAccount BankAccountDefault { get; set; }
        public bool isSubmitOnlineClientInfo { get; set; }
        public bool isSendNotificationOffline { get; set; }
        public int cashMachineTelegramDebuggingCount { get; set; }
        public int reloadCount { get; set; }
        public int MQTTClientCount { get; set; }

        // The print and kitchen-display jobs in progress; each queue waits while its job is active.
        public StatusPrinterReceipt StatusPrinterReceipt { get; set; }
        public StatusPrinterQRCodeEMenu StatusPrinterQRCodeEMenu { get; set; }
        public StatusKitchenPauseSale StatusKitchenDisplay { get; set; }

        /// <summary>Buffet product id to its code, for the buffet promotion being joined; null when none.</summary>
        public Dictionary<string, string> JoiningBuffetProductsDict { get; set; }

        /// <summary>Input product id to the buffet promotion id it was added under.</summary>
        public Dictionary<string, string> BuffetIdAndInputProductIdDict { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// Now, as the UTC text the segments and sales carry (as the refund segments are stamped).
        /// </summary>
        public string GetDateTimeCurrent()
        {
            return GetDateTimeCurrent(DateTime.Now);
        }

        /// <summary>A chosen date and time (e.g. a payment date picked on the numpad) in the same text.</summary>
        public string GetDateTimeCurrent(DateTime dateTime)
        {
            return dateTime.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A timestamp text (ISO 8601, e.g. DateTimeOffset.Now.ToString("o"), or a payment's time)
        /// in the UTC text the server takes; a text that does not read as a date gives now.
        /// </summary>
        public string GetDateTimeCurrentForServer(string timestamp)
        {
            DateTimeOffset parsed;
            if (DateTimeOffset.TryParse(timestamp, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out parsed))
            {
                return parsed.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
            }
            return GetDateTimeCurrent();
        }
    }
}
