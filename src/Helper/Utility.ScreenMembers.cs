using MaterialDesignThemes.Wpf;
using Prism.Events;
using solbeto.DatabaseServices;
using solbeto.Model;
using solbeto.ViewModels;
using solbeto.Views;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using ToastNotifications.Lifetime;
using ToastNotifications.Position;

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

        /// <summary>
        /// The date of this version: the day the OBLAREX assembly was built, as dd/MM/yyyy.
        /// </summary>
        public string DateUpdateVersion => System.IO.File.GetLastWriteTime(Assembly.GetExecutingAssembly().Location).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);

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
        /// Keeps the session's access and refresh tokens with their expiry times in the settings and
        /// in the local database, as SetDbNameAsync does for the database name.
        /// </summary>
        public async Task SetTokenAsync(string token, long token_expired_at, string refresh_token, long refresh_token_expired_at)
        {
            this.SolveNorettings.Token = token;
            this.SolveNorettings.TokenExpiredAt = token_expired_at;
            this.SolveNorettings.RefreshToken = refresh_token;
            this.SolveNorettings.RefreshTokenExpiredAt = refresh_token_expired_at;

            await SQLiteHelper.Instance.UpdateFields(new Dictionary<string, object>
            {
                { nameof(SolveNorettings.Token), token },
                { nameof(SolveNorettings.TokenExpiredAt), token_expired_at },
                { nameof(SolveNorettings.RefreshToken), refresh_token },
                { nameof(SolveNorettings.RefreshTokenExpiredAt), refresh_token_expired_at }
            });
        }

        /// <summary>
        /// The held orders with a product whose name holds every word of the search term (case and
        /// spacing ignored): each as a copy of its PauseSale carrying those products.
        /// </summary>
        public List<PauseSaleForSearchOrder> GetPauseSaleForSearchOrders(List<PauseSale> pauseSales, string searchTerm)
        {
            string[] keywords = (searchTerm ?? "").ToLower().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            var results = new List<PauseSaleForSearchOrder>();
            foreach (var pauseSale in pauseSales)
            {
                var matches = DeserializeObjectList<Product>(pauseSale.product_list)
                    .Where(product =>
                    {
                        string name = string.Join(" ", (product.name ?? "").ToLower().Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
                        return keywords.All(keyword => name.Contains(keyword));
                    })
                    .Select(product => new ProductForSearch { name = product.name })
                    .ToList();
                if (matches.Count == 0) continue;

                var found = DeserializeObject<PauseSaleForSearchOrder>(SerializeObject(pauseSale));
                found.match_orders = matches;
                results.Add(found);
            }
            return results;
        }

        private SafeNotifier _toastNotifier;

        /// <summary>
        /// The program-wide toast notifier (bottom right of the main window, 3 s, at most five at
        /// once, as the screens configure their own), made on first use.
        /// </summary>
        public SafeNotifier ToastNotifier => _toastNotifier ?? (_toastNotifier = new SafeNotifier(cfg =>
        {
            cfg.PositionProvider = new SafeWindowPositionProvider(
                parentWindow: Application.Current.MainWindow,
                corner: Corner.BottomRight,
                offsetX: 10,
                offsetY: 10);

            cfg.LifetimeSupervisor = new TimeAndCountBasedLifetimeSupervisor(
                notificationLifetime: TimeSpan.FromSeconds(3),
                maximumNotificationCount: MaximumNotificationCount.FromCount(5));

            cfg.Dispatcher = Application.Current.Dispatcher;
        }));

        public void ShowToast(string message, ToastMessageType type)
        {
            switch (type)
            {
                case ToastMessageType.Success:
                    ToastNotifier.ShowSuccess(message);
                    break;
                case ToastMessageType.Warning:
                    ToastNotifier.ShowWarning(message);
                    break;
                case ToastMessageType.Info:
                    ToastNotifier.ShowInformation(message);
                    break;
                default:
                    ToastNotifier.ShowError(message);
                    break;
            }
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
        /// How long ago a time was, in the days/hours/minutes text of GetDurationBetweenDateTime.
        /// </summary>
        public string GetTimeMiniteAgo(DateTime dateTime)
        {
            return GetDurationBetweenDateTime(dateTime, DateTime.Now);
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
