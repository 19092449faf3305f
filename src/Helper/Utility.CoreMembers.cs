using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using solbeto.Model;
using solbeto.Model.Enum;
using solbeto.Properties;

namespace solbeto.Helper
{
    /// <summary>
    /// The state that the Utility parts keep between calls, the program's server addresses, and
    /// the time form the held bills carry for the other devices.
    /// </summary>
    public sealed partial class Utility
    {
        // The code holds no address of the program's own servers: until the admin menu's private
        // connect sets one, there is no server to reach.
        private const string DefaultBaseURL = "";
        private const string DefaultBaseImageURL = "";
        private const string DefaultBaseUrlWebview = "";
        private const string DefaultMqttURL = "";
        private const string DefaultMqttPORT = "";

        // Taller elements are rendered in tiles this tall, well under RenderTargetBitmap's
        // 32K-pixel limit.
        private const int SAFE_RTB_HEIGHT = 8192;

        // Files larger than this go to Telegram in parts (the Bot API takes uploads up to 50 MB).
        private const long MAX_TELEGRAM_FILE_SIZE = 45L * 1024 * 1024;

        // Properties a held bill gets anew on every save, so they do not count as an edit.
        private readonly List<string> ignoreComparisonKeys = new List<string> { "timestamp", "timestamp_android" };

        private DiscountRoundingCache _discountRoundingCache;
        private UnauthorizedTokenSnapshot _lastUnauthorized;
        private CancellationTokenSource _debounceCts;
        private bool _isSendingDebugFile;

        /// <summary>
        /// Which part of a multi-language product/category name to show on screen, on the
        /// receipt and on the kitchen order (index in the visible languages); -1 shows the whole
        /// name.
        /// </summary>
        public int UserDisplayLanguageIndex { get; set; } = -1;
        public int ReceiptLanguageIndex { get; set; } = -1;
        public int KitchenOrderLanguageIndex { get; set; } = -1;

        /// <summary>
        /// The calculation version this program stamps on its transactions (version_code); the
        /// receipts lay out by it.
        /// </summary>
        public int VersionCalculate => (int)ReceiptCalculateVersionCode.VervionCode2;

        public bool isMqttServerStarted { get; set; }

        /// <summary>
        /// The program's version as one growing number (1.2.3.4 gives 1020304), as the release
        /// check and the last-run record compare it.
        /// </summary>
        public int VersionCode
        {
            get
            {
                var version = System.Version.Parse(Version);
                return version.Major * 1000000 + version.Minor * 10000 + Math.Max(version.Build, 0) * 100 + Math.Max(version.Revision, 0);
            }
        }

        /// <summary>
        /// One token refresh at a time: a caller waits while another refresh is on its way.
        /// </summary>
        public async Task<InfoResponse<RefreshTokenData>> RefreshTokenAsync(string refreshToken)
        {
            await _refreshLock.WaitAsync();
            try
            {
                return await RefreshTokenInnerAsync(refreshToken);
            }
            finally
            {
                _refreshLock.Release();
            }
        }

        /// <summary>The same Telegram notice as NotifyTelegramValneLix, under the name the callers use.</summary>
        public void NotifyTelegramCodeMobiles(string msg, TelegramChannel channel, string shopName = "")
        {
            NotifyTelegramValneLix(msg, channel, shopName);
        }

        /// <summary>
        /// The technical printing settings (SolveNorettings.TechnicalPrinterDebounceTimes); the
        /// defaults when none are stored or the stored text does not read.
        /// </summary>
        public PrinterTechnicalConfiguration GetPrinterTechnicalConfiguration()
        {
            try
            {
                var json = SolveNorettings?.TechnicalPrinterDebounceTimes;
                if (!string.IsNullOrWhiteSpace(json))
                {
                    return JsonConvert.DeserializeObject<PrinterTechnicalConfiguration>(json) ?? new PrinterTechnicalConfiguration();
                }
            }
            catch (Exception)
            {
                // falls to the defaults
            }
            return new PrinterTechnicalConfiguration();
        }

        // The cash machines that take the whole payment through the cash machine screen
        // (CashMachineViewModel drives these vendors); the others only count cash.
        private static readonly List<string> CashMachineFullPaymentVendors = new List<string> { "tigercashbox", "creatuscashbox", "genericcashbox", "tigerstandalone", "cauley" };

        public bool IsCashMachineFullPaymentVendor(string vendorId)
        {
            return vendorId != null && CashMachineFullPaymentVendors.Contains(vendorId);
        }

        /// <summary>Whether the set-up cash machine is to take every cash payment.</summary>
        public bool IsCashMachinePaymentOnly()
        {
            var config = GetCashMachineConfiguration();
            return config != null && config.pay_with_machine_only;
        }

        /// <summary>The API address, ending in "/".</summary>
        public string GetBaseURL()
        {
            return IsPrivateConnect() ? Settings.Default.BaseURLPrivateConnect : DefaultBaseURL;
        }

        public string GetBaseImageURL()
        {
            return IsPrivateConnect() ? Settings.Default.BaseImageURLPrivateConnect : DefaultBaseImageURL;
        }

        /// <summary>
        /// The web back office's login address as a format: {0} token, {1} device, {2} shop,
        /// {3} and {4} extra query parts. While the local web server runs (the web view starts it
        /// for a fresh local copy) the page comes from it, on the login path private connect uses.
        /// </summary>
        public string GetBaseUrlWebview()
        {
            if (!IsPrivateConnect() && LocalWebviewServer.Instance.IsRunning)
                return LocalWebviewServer.Instance.BaseUrl + "auth/login?token={0}&device={1}&shop={2}{3}{4}";
            return IsPrivateConnect() ? Settings.Default.BaseUrlWebviewPrivateConnect : DefaultBaseUrlWebview;
        }

        public string GetMqttURL()
        {
            return IsPrivateConnect() ? Settings.Default.MqttURLPrivateConnect : DefaultMqttURL;
        }

        public string GetMqttPORT()
        {
            return IsPrivateConnect() ? Settings.Default.MqttPORTPrivateConnect : DefaultMqttPORT;
        }

        private bool IsPrivateConnect()
        {
            return SolveNorettings != null && SolveNorettings.isEnablePrivateConnect;
        }

        /// <summary>
        /// Now as the held bills carry it for the phone apps: Unix time in milliseconds, as text.
        /// </summary>
        public string GetDateTimeCurrentForAndroid()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A bill's timestamp (GetDateTimeCurrent's text) in the same form; now when it does not
        /// read.
        /// </summary>
        public string GetDateTimeCurrentForAndroid(string timestamp)
        {
            if (DateTimeOffset.TryParse(timestamp, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var time))
            {
                return time.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture);
            }
            return GetDateTimeCurrentForAndroid();
        }
    }
}
