/*
 * Lets the user edit the single stored banner record and the kiosk brand colour in a Prism dialog,
 * then writes them to the local SQLite store. OnDialogOpened starts Load, which fills
 * BannerSettings from the first stored banner and KioskTheme from the shared extra settings. The
 * toggle and browse commands change BannerSettings in place. OnSave and OnApply each replace the
 * banner row inside one transaction, serialize the theme back into the extra settings, repaint the
 * "Primary" brush and publish BannerSettingsChangedEvent. OnSave then closes the dialog with OK.
 * The constructor and OnDialogClosed turn the shared inactivity-policy flag on and off, so they
 * must stay paired.
 */
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using solbeto.Events;
using solbeto.Helper;
using solbeto.Services;
using System.Windows;
using System;
using solbeto.DatabaseServices;
using Microsoft.VisualBasic.Devices;
using solbeto.Model;
using solbeto.Extensions;


namespace solbeto.ViewModels
{
    public class BannerSettingsViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Dialog host name passed to every alert shown from this dialog, so the alerts appear
        /// inside this dialog.
        /// </summary>
        private const string BANNER_SETTINGS_DIALOG_HOST = "BannerSettingsDialogHost";

        private readonly IEventAggregator _ea;
        private readonly IShopsRepository _repository;

        public event Action<IDialogResult> RequestClose;

        UserPackageBalancesData _packageBalance;
        public UserPackageBalancesData PackageBalance { get { return _packageBalance; } set { SetProperty(ref _packageBalance, value); } }
        /// <summary>
        /// Not read anywhere in this class.
        /// </summary>
        const int PACKAGE_SMART = 4;

        bool _isLoading;
        /// <summary>
        /// Falls back to an empty title when the translation lookup returns null.
        /// </summary>
        string _title = "BannerSettings".Translate() ?? "";
        /// <summary>
        /// File-name-only copies of the four stored paths, shown in the view while BannerSettings
        /// keeps the full paths.
        /// </summary>
        string _displayCustomDashboardBgPath, _displayCustomKioskBgPath, _displayCustomKioskBannerPath, _displayVideoKioskBgPath;

        public bool isLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }
        public string Title { get => _title; set => SetProperty(ref _title, value); }
        public string DisplayCustomDashBoardBgPath { get => _displayCustomDashboardBgPath; set => SetProperty(ref _displayCustomDashboardBgPath, value); }
        public string DisplayCustomKioskBgPath { get => _displayCustomKioskBgPath; set => SetProperty(ref _displayCustomKioskBgPath, value); }
        public string DisplayCustomKioskBannerPath { get => _displayCustomKioskBannerPath; set => SetProperty(ref _displayCustomKioskBannerPath, value); }
        public string DisplayVideoKioskBgPath { get => _displayVideoKioskBgPath; set => SetProperty(ref _displayVideoKioskBgPath, value); }
        BannerSetting _bannerSettings;
        public BannerSetting BannerSettings { get => _bannerSettings; set => SetProperty(ref _bannerSettings, value); }

        public DelegateCommand SaveCommand { get; private set; }
        public DelegateCommand ApplyCommand { get; private set; }
        public DelegateCommand CancelCommand { get; private set; }

        public DelegateCommand ToggleEnableCustomDashboardBgCommand { get; private set; }
        public DelegateCommand ToggleEnableCustomKioskBgCommand { get; private set; }
        public DelegateCommand ToggleEnableCustomKioskBannerCommand { get; private set; }
        public DelegateCommand BrowseBannerFileCommand { get; private set; }
        public DelegateCommand BrowseCustomKioskBgCommand { get; private set; }
        public DelegateCommand BrowseCustomKioskBannerCommand { get; private set; }
        public DelegateCommand ToggleEnableVideoKioskBgCommand { get; private set; }
        public DelegateCommand BrowseVideoKioskBgCommand { get; private set; }
        public DelegateCommand ResetThemeColorsCommand { get; private set; }

        KioskTheme _kioskTheme;
        public KioskTheme KioskTheme { get => _kioskTheme; set => SetProperty(ref _kioskTheme, value); }

        bool _isBrandColorValid = true;
        public bool IsBrandColorValid { get => _isBrandColorValid; set => SetProperty(ref _isBrandColorValid, value); }

        /// <summary>
        /// Sets IsBrandColorValid without changing the colour. It accepts only "#" plus 3 or 6 hex
        /// digits and rejects white in either form, so "#02a3ec" passes while "#fff", "#FFFFFF",
        /// "02A3EC" and "#12345" fail.
        /// </summary>
        public void ValidateBrandColor(string color)
        {
            if (string.IsNullOrEmpty(color))
            {
                IsBrandColorValid = false;
                return;
            }

            var hexRegex = new System.Text.RegularExpressions.Regex(@"^#([0-9A-Fa-f]{3}|[0-9A-Fa-f]{6})$");
            if (!hexRegex.IsMatch(color))
            {
                IsBrandColorValid = false;
                return;
            }

            // Upper-casing makes the white check catch "#fff" and "#ffffff" as well.
            string hex = color.ToUpper();
            if (hex == "#FFF" || hex == "#FFFFFF")
            {
                IsBrandColorValid = false;
                return;
            }

            IsBrandColorValid = true;
        }

        public BannerSettingsViewModel(IEventAggregator ea, IShopsRepository repository)
        {
            this._ea = ea;
            this._repository = repository;

            // Keeps the inactivity policy from acting while the dialog is open. OnDialogClosed
            // sets it back to false.
            Utility.Instance.isInactivityPolicyTemporarilyDisabled = true;

            // Placeholder objects so bindings and commands have something to work on before Load
            // replaces BannerSettings.
            BannerSettings = new BannerSetting();
            KioskTheme = new KioskTheme();
            ToggleEnableCustomDashboardBgCommand = new DelegateCommand(OnToggleEnableCustomDashboardBg);
            ResetThemeColorsCommand = new DelegateCommand(OnResetThemeColors);

            BrowseBannerFileCommand = new DelegateCommand(OnBrowseBannerFile);

            ToggleEnableCustomKioskBgCommand = new DelegateCommand(OnToggleEnableCustomKioskBg);
            BrowseCustomKioskBgCommand = new DelegateCommand(OnBrowseCustomKioskBg);

            ToggleEnableCustomKioskBannerCommand = new DelegateCommand(OnToggleEnableCustomKioskBanner);
            BrowseCustomKioskBannerCommand = new DelegateCommand(OnBrowseCustomKioskBanner);

            ToggleEnableVideoKioskBgCommand = new DelegateCommand(OnToggleEnableVideoKioskBg);
            BrowseVideoKioskBgCommand = new DelegateCommand(OnBrowseVideoKioskBg);

            SaveCommand = new DelegateCommand(OnSave);
            ApplyCommand = new DelegateCommand(OnApply);
            CancelCommand = new DelegateCommand(OnCancel);
        }

        /// <summary>
        /// Picking a file also switches the custom dashboard background on. Cancelling leaves the
        /// flag and path as they were.
        /// </summary>
        private void OnBrowseBannerFile()
        {
            System.Windows.Forms.OpenFileDialog d = new System.Windows.Forms.OpenFileDialog();
            d.CheckFileExists = true;
            d.Filter = "Image files (*.jpg;*.png)|*.jpg;*.png";
            d.DefaultExt = ".jpg";
            if (d.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                BannerSettings.isEnableCustomDashboardBg = true;
                BannerSettings.CustomDashboardBgPath = d.FileName;
                DisplayCustomDashBoardBgPath = GetFileName(d.FileName);
            }
            // BannerSettings is changed in place, so SetProperty would not notify. Raising by hand
            // makes bindings read the inner values again. This also runs when the dialog is
            // cancelled.
            RaisePropertyChanged(nameof(BannerSettings));
        }

        /// <summary>
        /// Same flow as OnBrowseBannerFile, but for the kiosk background fields.
        /// </summary>
        private void OnBrowseCustomKioskBg()
        {
            System.Windows.Forms.OpenFileDialog d = new System.Windows.Forms.OpenFileDialog();
            d.CheckFileExists = true;
            d.Filter = "Image files (*.jpg;*.png)|*.jpg;*.png";
            d.DefaultExt = ".jpg";
            if (d.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                BannerSettings.isEnableCustomKioskBg = true;
                BannerSettings.CustomKioskBgPath = d.FileName;
                DisplayCustomKioskBgPath = GetFileName(d.FileName);
            }
            RaisePropertyChanged(nameof(BannerSettings));
        }

        /// <summary>
        /// Same flow as OnBrowseBannerFile, but for the kiosk banner fields.
        /// </summary>
        private void OnBrowseCustomKioskBanner()
        {
            System.Windows.Forms.OpenFileDialog d = new System.Windows.Forms.OpenFileDialog();
            d.CheckFileExists = true;
            d.Filter = "Image files (*.jpg;*.png)|*.jpg;*.png";
            d.DefaultExt = ".jpg";
            if (d.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                BannerSettings.isEnableCustomKioskBanner = true;
                BannerSettings.CustomKioskBannerPath = d.FileName;
                DisplayCustomKioskBannerPath = GetFileName(d.FileName);
            }
            RaisePropertyChanged(nameof(BannerSettings));
        }

        /// <summary>
        /// Returns the text after the last backslash, e.g. "C:\img\top.png" gives "top.png". A path
        /// with no backslash, including "", comes back unchanged. Only '\' is treated as a
        /// separator.
        /// </summary>
        string GetFileName(string path)
        {
            var arr = path.Split(new char[] { '\\' });
            // Split always returns at least one element, so this guard never returns.
            if (arr.Length == 0) return "";
            return arr[arr.Length - 1];
        }

        private void OnToggleEnableCustomDashboardBg()
        {
            BannerSettings.isEnableCustomDashboardBg = !BannerSettings.isEnableCustomDashboardBg;
            RaisePropertyChanged(nameof(BannerSettings));
        }

        private void OnToggleEnableCustomKioskBg()
        {
            BannerSettings.isEnableCustomKioskBg = !BannerSettings.isEnableCustomKioskBg;
            RaisePropertyChanged(nameof(BannerSettings));
        }

        private void OnToggleEnableCustomKioskBanner()
        {
            BannerSettings.isEnableCustomKioskBanner = !BannerSettings.isEnableCustomKioskBanner;
            RaisePropertyChanged(nameof(BannerSettings));
        }

        private void OnToggleEnableVideoKioskBg()
        {
            BannerSettings.isEnableVideoKioskBg = !BannerSettings.isEnableVideoKioskBg;
            RaisePropertyChanged(nameof(BannerSettings));
        }

        /// <summary>
        /// Restores the brand colour that Load also uses when the stored theme has none. Nothing is
        /// saved until Save or Apply.
        /// </summary>
        private void OnResetThemeColors()
        {
            KioskTheme.BrandColor = "#02A3EC";
            RaisePropertyChanged(nameof(KioskTheme));
        }

        /// <summary>
        /// Same flow as the image pickers, but limited to .mp4 files, and it enables the video
        /// kiosk background.
        /// </summary>
        private void OnBrowseVideoKioskBg()
        {
            System.Windows.Forms.OpenFileDialog d = new System.Windows.Forms.OpenFileDialog();
            d.CheckFileExists = true;
            d.Filter = "Video files (*.mp4)|*.mp4";
            d.DefaultExt = ".mp4";
            if (d.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                BannerSettings.isEnableVideoKioskBg = true;
                BannerSettings.VideoKioskBgPath = d.FileName;
                DisplayVideoKioskBgPath = GetFileName(d.FileName);
            }
            RaisePropertyChanged(nameof(BannerSettings));
        }

        /// <summary>
        /// Runs as async void, so the command returns at the first await. Every database step
        /// shares one transaction, and only the Commit at the end finalises it. Any exception
        /// before then shows an alert and returns early, so no event is published and the dialog
        /// stays open.
        /// </summary>
        async void OnSave()
        {
            var trans = SQLiteHelper.Instance.GetDBTransaction();

            try
            {
                // A record with no id is new and gets a fresh GUID. A record with an id has its
                // old row deleted, and AddBanner below inserts it again under the same id, which
                // replaces the row.
                if (String.IsNullOrWhiteSpace(BannerSettings._id))
                {
                    BannerSettings._id = Guid.NewGuid().ToString();
                }
                else
                {
                    await SQLiteHelper.Instance.DeleteBanner(BannerSettings._id, trans);
                }

                // A disabled feature is saved with an empty path, so turning it off also drops the
                // chosen file.
                if (!BannerSettings.isEnableCustomDashboardBg)
                {
                    BannerSettings.CustomDashboardBgPath = string.Empty;
                }
                if (!BannerSettings.isEnableCustomKioskBg)
                {
                    BannerSettings.CustomKioskBgPath = string.Empty;
                }
                if (!BannerSettings.isEnableCustomKioskBanner)
                {
                    BannerSettings.CustomKioskBannerPath = string.Empty;
                }
                if (!BannerSettings.isEnableVideoKioskBg)
                {
                    BannerSettings.VideoKioskBgPath = string.Empty;
                }

                await SQLiteHelper.Instance.AddBanner(BannerSettings, trans);

                // Update kiosk theme in extra settings
                var extraSettings = Utility.Instance.SolveNorettings.ExtraSettingsObj;
                // Only the kioskTheme part of the extra settings changes. The object is serialized
                // back into the extraSettings string before the settings record is updated.
                extraSettings.kioskTheme = KioskTheme;
                Utility.Instance.SolveNorettings.extraSettings = Newtonsoft.Json.JsonConvert.SerializeObject(extraSettings);
                await SQLiteHelper.Instance.Update(Utility.Instance.SolveNorettings, null);

                // Update live theme
                try
                {
                    // The inner catch means a colour string that ColorConverter cannot parse
                    // leaves the current brush in place and does not stop the commit.
                    if (!string.IsNullOrEmpty(KioskTheme.BrandColor))
                    {
                        var color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(KioskTheme.BrandColor);
                        System.Windows.Application.Current.Resources["Primary"] = new System.Windows.Media.SolidColorBrush(color);
                    }
                }
                catch { }

                trans.Commit();
            }
            catch (Exception ex)
            {
                await Utility.Instance.ShowAlertDialogAsync(Title, ex.Message, "", BANNER_SETTINGS_DIALOG_HOST, null);
                return;
            }

            // Published, and the dialog closed, only when saving succeeded above.
            _ea.GetEvent<BannerSettingsChangedEvent>().Publish();

            // The dialog closes only after this alert is awaited.
            await Utility.Instance.ShowAlertDialogAsync("RestartRecommendedTitle".Translate(),
                "RestartRecommendedMessage".Translate(), "", BANNER_SETTINGS_DIALOG_HOST, null);

            RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
        }

        /// <summary>
        /// Performs the same persistence and live-theme update as OnSave and publishes the same
        /// event. It shows no restart prompt and leaves the dialog open.
        /// </summary>
        async void OnApply()
        {
            var trans = SQLiteHelper.Instance.GetDBTransaction();

            try
            {
                if (String.IsNullOrWhiteSpace(BannerSettings._id))
                {
                    BannerSettings._id = Guid.NewGuid().ToString();
                }
                else
                {
                    await SQLiteHelper.Instance.DeleteBanner(BannerSettings._id, trans);
                }

                if (!BannerSettings.isEnableCustomDashboardBg)
                {
                    BannerSettings.CustomDashboardBgPath = string.Empty;
                }
                if (!BannerSettings.isEnableCustomKioskBg)
                {
                    BannerSettings.CustomKioskBgPath = string.Empty;
                }
                if (!BannerSettings.isEnableCustomKioskBanner)
                {
                    BannerSettings.CustomKioskBannerPath = string.Empty;
                }
                if (!BannerSettings.isEnableVideoKioskBg)
                {
                    BannerSettings.VideoKioskBgPath = string.Empty;
                }

                await SQLiteHelper.Instance.AddBanner(BannerSettings, trans);

                // Update kiosk theme in extra settings
                var extraSettings = Utility.Instance.SolveNorettings.ExtraSettingsObj;
                extraSettings.kioskTheme = KioskTheme;
                Utility.Instance.SolveNorettings.extraSettings = Newtonsoft.Json.JsonConvert.SerializeObject(extraSettings);
                await SQLiteHelper.Instance.Update(Utility.Instance.SolveNorettings, null);

                // Update live theme
                try
                {
                    if (!string.IsNullOrEmpty(KioskTheme.BrandColor))
                    {
                        var color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(KioskTheme.BrandColor);
                        System.Windows.Application.Current.Resources["Primary"] = new System.Windows.Media.SolidColorBrush(color);
                    }
                }
                catch { }

                trans.Commit();
            }
            catch (Exception ex)
            {
                await Utility.Instance.ShowAlertDialogAsync(Title, ex.Message, "", BANNER_SETTINGS_DIALOG_HOST, null);
                return;
            }

            _ea.GetEvent<BannerSettingsChangedEvent>().Publish();
        }

        void OnCancel()
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }

        /// <summary>
        /// Load is async void and is not awaited, so PackageBalance is set while the banner query
        /// may still be running.
        /// </summary>
        public void OnDialogOpened(IDialogParameters parameters)
        {
            Load();
            PackageBalance = Utility.Instance.PackageBalance;
        }

        /// <summary>
        /// isLoading stays true from the start until both the banner and the theme are loaded. Only
        /// the first banner in the list is used. An empty list, a null result or any exception
        /// resets to a fresh BannerSetting.
        /// </summary>
        async void Load()
        {
            isLoading = true;

            try
            {
                var banners = await SQLiteHelper.Instance.GetBannerList();
                if (banners != null && banners.Count > 0)
                {
                    BannerSettings = banners[0];
                    DisplayCustomDashBoardBgPath = GetFileName(BannerSettings.CustomDashboardBgPath);
                    DisplayCustomKioskBgPath = GetFileName(BannerSettings.CustomKioskBgPath);
                    DisplayCustomKioskBannerPath = GetFileName(BannerSettings.CustomKioskBannerPath);
                    DisplayVideoKioskBgPath = GetFileName(BannerSettings.VideoKioskBgPath);
                }
                else
                {
                    BannerSettings = new BannerSetting();
                }
            }
            catch (Exception)
            {
                BannerSettings = new BannerSetting();
            }

            RaisePropertyChanged(nameof(BannerSettings));

            // Load kiosk theme from settings
            var extraSettings = Utility.Instance.SolveNorettings.ExtraSettingsObj;
            // Only BrandColor is copied into the existing KioskTheme instance. A missing colour
            // falls back to the default. With no stored theme, the current value is kept.
            if (extraSettings.kioskTheme != null)
            {
                KioskTheme.BrandColor = extraSettings.kioskTheme.BrandColor ?? "#02A3EC";
            }
            RaisePropertyChanged(nameof(KioskTheme));

            isLoading = false;
        }


        #region [Prism Method]  ==========
        /// <summary>
        /// The dialog can always close, whichever button is used.
        /// </summary>
        public bool CanCloseDialog() => true;
        public void OnDialogClosed()
        {
            Utility.Instance.isInactivityPolicyTemporarilyDisabled = false;
        }

        #endregion
    }
}
