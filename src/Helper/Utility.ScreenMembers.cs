using MaterialDesignThemes.Wpf;
using Prism.Events;
using solbeto.Extensions;
using solbeto.Model;
using solbeto.ViewModels;
using solbeto.Views;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace solbeto.Helper
{
    /// <summary>
    /// State of the start, dashboard and restaurant screens kept on the one Utility instance, and
    /// the small helpers they call on it.
    /// </summary>
    public sealed partial class Utility
    {
        private Utility()
        {
            // The program's version as the OBLAREX assembly carries it (System.Version parses it).
            Version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        // Handed on by the shell (MainWindowViewModel) for code without constructor injection.
        public IEventAggregator EventAggregator { get; set; }

        public List<ProductGroup> ProductGroupsFromRestaurantServer { get; set; }
        // Edited layout sheets handed from the layout-sheet dialog to the restaurant screen.
        public List<TableLayoutSheet> TableLayoutSheets { get; set; }

        public string SOLVENORhowId { get; set; }
        public string latestTableNo { get; set; }
        public string latestSubTableNo { get; set; }
        public string extraNoteForRestBuffet { get; set; }
        public int PauseSaleCount { get; set; }

        public bool isProcessingTransaction { get; set; }
        public bool foundTableHasTimeLimit { get; set; }
        public bool isEnableSOLVENORhow { get; set; }
        public bool isMQTTNewVersion { get; set; }
        public bool isMQTTOldVersion { get; set; }
        public bool isMqttClientStarted { get; set; }
        public bool isMqttOBLAREXConected { get; set; }
        public bool isMqttPrivateConected { get; set; }
        public bool isMqttSOLVENORtarted { get; set; }
        public bool isDebugSimulateOfflinePayment { get; set; }
        public bool isDebugSimulateTimeoutAfterSuccess { get; set; }
        public bool isDebugSimulateTimeoutNotSent { get; set; }
        public bool isDebugSimulateTimestampTimeout { get; set; }

        // Culture names of the display languages and the option codes the language menus use
        // (the same pairs as GetFilteredLanguageOptions).
        private static readonly Dictionary<string, string> LanguageCodeByCulture = new Dictionary<string, string>
        {
            { "th-TH", "TH" },
            { "en", "EN" },
            { "zh-CN", "CN" },
            { "ru-RU", "RU" },
            { "ja-JP", "JP" },
            { "lo-LA", "LA" },
            { "my-MM", "MM" }
        };

        /// <summary>
        /// The culture name of a language option code, any case ("th" or "TH" gives "th-TH").
        /// </summary>
        public string GetCultureInfoBy(string code)
        {
            return LanguageCodeByCulture.FirstOrDefault(pair => string.Equals(pair.Value, code, StringComparison.OrdinalIgnoreCase)).Key;
        }

        /// <summary>
        /// The language option code of a culture name ("th-TH" gives "TH"); a regional name such as
        /// "en-US" falls to its language ("EN").
        /// </summary>
        public string GetLangCodeByCultureInfo(string cultureName)
        {
            if (string.IsNullOrEmpty(cultureName)) return null;
            if (LanguageCodeByCulture.TryGetValue(cultureName, out var code)) return code;
            string language = cultureName.Split('-')[0];
            return LanguageCodeByCulture.FirstOrDefault(pair => pair.Key.Split('-')[0].Equals(language, StringComparison.OrdinalIgnoreCase)).Value;
        }

        /// <summary>
        /// A Unix time in milliseconds (as the program stores its sync and message times) as local
        /// time.
        /// </summary>
        public DateTime UnixTimeStampToDateTime(double unixTimeStampMilliseconds)
        {
            return DateTimeOffset.FromUnixTimeMilliseconds((long)unixTimeStampMilliseconds).LocalDateTime;
        }

        /// <summary>
        /// How long ago a time was, in whole minutes ("12 minutes").
        /// </summary>
        public string GetTimeMiniteAgo(DateTime dateTime)
        {
            int minutes = (int)Math.Floor((DateTime.Now - dateTime).TotalMinutes);
            return $"{minutes} {"Minutes".Translate()}";
        }

        /// <summary>
        /// The package-limit notice on the given dialog host. The callback gets true when the user
        /// presses the button, false when the dialog is closed any other way.
        /// </summary>
        public async Task ShowLimitPackageDialogAsync(string message, string okButton, string identifier, Action<bool> callback)
        {
            var dialog = new LimitPackageDialogView
            {
                DataContext = new LimitPackageDialogViewModel
                {
                    Message = message,
                    OkButton = okButton
                }
            };
            var result = await DialogHost.Show(dialog, identifier);
            callback?.Invoke(result is bool pressed && pressed);
        }
    }
}
