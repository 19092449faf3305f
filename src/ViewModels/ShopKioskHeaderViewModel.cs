/*
 * Builds the kiosk header's state: the language picker, layout flags read from the shop settings,
 * and the custom banner image path. The constructor loads the language options and settings, then
 * subscribes to shop-settings, language-settings and translation-change notices so the header
 * stays current. Choosing a language through SelectedLanguage applies it across the app and saves
 * it. Code inside the class writes _selectedLanguage directly, so a sync does not start another
 * language change. The banner command opens the banner settings dialog and, on OK, navigates to
 * the dashboard so the kiosk reopens.
 */
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using solbeto.DatabaseServices;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Localization;
using solbeto.Model;
using solbeto.Services;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.IO;

namespace solbeto.ViewModels
{
    public class ShopKioskHeaderViewModel : BindableBase
    {
        bool _isPortraitDisplay = true;
        /// <summary>
        /// The getter always reads the live display orientation from Utility. The setter only
        /// updates the backing field and raises change notice when the value differs.
        /// </summary>
        public bool isPortraitDisplay { get => Utility.Instance.isPortraitDisplay(); set => SetProperty(ref _isPortraitDisplay, value); }
        bool _hideLanguageOptions;
        /// <summary>
        /// As with isPortraitDisplay, reads come straight from the shop settings, and the setter
        /// only stores and notifies.
        /// </summary>
        public bool hideLanguageOptions { get => Utility.Instance.SolveNorettings.hideKioskLanguageOptions; set => SetProperty(ref _hideLanguageOptions, value); }
        private readonly IDialogService _dialogService;
        bool _hideKioskHomeScreen;
        public bool hideKioskHomeScreen { get => _hideKioskHomeScreen; set => SetProperty(ref _hideKioskHomeScreen, value); }
        double _customBannerHeight;
        public double CustomBannerHeight { get => _customBannerHeight; set => SetProperty(ref _customBannerHeight, value); }

        private DelegateCommand _bannerSettingCommand;
        private string _bannerPath = "";

        /// <summary>
        /// Created on first access and reused after that.
        /// </summary>
        public DelegateCommand BannerSettingCommand =>
            _bannerSettingCommand ?? (_bannerSettingCommand = new DelegateCommand(OnBannerSetting));

        public BannerSetting BannerSettings
        {
            get { return _bannerSettings; }
            set { SetProperty(ref _bannerSettings, value); }
        }

        private BannerSetting _bannerSettings;

        public string BannerPath
        {
            get { return _bannerPath; }
            set { SetProperty(ref _bannerPath, value); }
        }

        private string _currentLanguage;
        public string CurrentLanguage
        {
            get { return _currentLanguage; }
            set { SetProperty(ref _currentLanguage, value); }
        }

        // Language options from database
        private List<LanguageOption> _languageOptions;
        public List<LanguageOption> LanguageOptions
        {
            get { return _languageOptions; }
            set { SetProperty(ref _languageOptions, value); }
        }

        private LanguageOption _selectedLanguage;
        public LanguageOption SelectedLanguage
        {
            get { return _selectedLanguage; }
            // Any non-null assignment, including one from the view, switches the app language.
            // Internal syncs bypass this setter.
            set 
            { 
                SetProperty(ref _selectedLanguage, value);
                if (value != null)
                {
                    OnLanguageSelected(value);
                }
            }
        }

        private readonly IRegionManager _regionManager;
        private readonly IEventAggregator _ea;
        private readonly IShopsRepository _repository;

        public event System.Action<IDialogResult> RequestClose;

        public ShopKioskHeaderViewModel(IEventAggregator ea, IShopsRepository repository, IDialogService dialogService, IRegionManager regionManager)
        {
            _regionManager = regionManager;
            _ea = ea;
            _repository = repository;
            _dialogService = dialogService;
            
            // Initialize with current language
            CurrentLanguage = Properties.Settings.Default.LanguageTag.Equals("th-TH") ? "th" : "en";
            
            // Initialize language options from database
            InitializeLanguageOptions();
            
            // Initialize UI with current settings
            UpdateUI();

            // Handlers run on the thread that publishes the event. Passing false for
            // keepSubscriberReferenceAlive makes Prism hold the subscriber only weakly.
            _ea.GetEvent<ShopSettingsSentEvent>().Subscribe(() => UpdateUI(), ThreadOption.PublisherThread, false);
            _ea.GetEvent<LanguageSettingsSentEvent>().Subscribe(OnLanguageSettingsChanged, ThreadOption.PublisherThread, false);
            
            // Subscribe to translation changes
            TranslationManager.Instance.LanguageChanged += OnTranslationLanguageChanged;
        }
        
        /// <summary>
        /// Syncs the picker to a language change made elsewhere. Option codes are upper case, so
        /// "th" is matched as "TH". Writing the field directly avoids calling OnLanguageSelected a
        /// second time.
        /// </summary>
        private void OnTranslationLanguageChanged(object sender, System.EventArgs e)
        {
            // Update the selected language when language is changed from outside
            CurrentLanguage = Utility.Instance.GetLangCodeByCultureInfo(TranslationManager.Instance.CurrentLanguage.Name);
            
            // Find and select the matching language option
            var matchingOption = LanguageOptions?.FirstOrDefault(x => x.Code == CurrentLanguage.ToUpper());
            if (matchingOption != null && matchingOption != _selectedLanguage)
            {
                _selectedLanguage = matchingOption;
                RaisePropertyChanged(nameof(SelectedLanguage));
            }
        }
        
        private void InitializeLanguageOptions()
        {
            // Load filtered language options from database
            LanguageOptions = Utility.Instance.GetFilteredLanguageOptions();
            
            // Set current selection
            CurrentLanguage = Utility.Instance.GetLangCodeByCultureInfo(TranslationManager.Instance.CurrentLanguage.Name);

            // Find matching language option
            _selectedLanguage = LanguageOptions.FirstOrDefault(x => x.Code == CurrentLanguage.ToUpper());
            
            // If no match found, select first available option
            if (_selectedLanguage == null && LanguageOptions.Count > 0)
            {
                _selectedLanguage = LanguageOptions.First();
            }
            
            RaisePropertyChanged(nameof(SelectedLanguage));
        }
        
        /// <summary>
        /// When the option list changes and the current language has gone from it, the first option
        /// is selected and CurrentLanguage is updated, e.g. "EN" becomes "en". The app's
        /// translation language is not changed here.
        /// </summary>
        private void OnLanguageSettingsChanged()
        {
            // Reload language options when language settings change
            LanguageOptions = Utility.Instance.GetFilteredLanguageOptions();
            
            var matchingOption = LanguageOptions.FirstOrDefault(x => x.Code == CurrentLanguage.ToUpper());
            if (matchingOption != null)
            {
                _selectedLanguage = matchingOption;
            }
            else if (LanguageOptions.Count > 0)
            {
                _selectedLanguage = LanguageOptions.First();
                CurrentLanguage = _selectedLanguage.Code.ToLower();
            }
            
            RaisePropertyChanged(nameof(SelectedLanguage));
        }

        /// <summary>
        /// GetCultureInfoBy returns a culture name that is used both to build the CultureInfo and
        /// as the saved LanguageTag. The front-end event is published before the UI language is
        /// switched.
        /// </summary>
        private void OnLanguageSelected(LanguageOption languageOption)
        {
            if (languageOption == null) return;
            
            var cultureInfo = Utility.Instance.GetCultureInfoBy(languageOption.Code);
            CurrentLanguage = languageOption.Code.ToLower();

            // Update the static language code
            Utility.Instance.CurrentLanguageCode = CurrentLanguage;
            _ea.GetEvent<ChangeLanguageToFrontEndEvent>().Publish(CurrentLanguage);
            // Tell UI to change language
            Application.Current.Dispatcher.Invoke(() => 
            {                
                try
                {
                    // Set Setting value so that next time app is launched language is remember
                    //NOTE: This needs to be Invoked in UI thread because it is using CultureInfo.
                    TranslationManager.Instance.CurrentLanguage = new CultureInfo(cultureInfo);
                    Properties.Settings.Default.LanguageTag = cultureInfo;
                    Properties.Settings.Default.Save();
                }
                catch (System.Exception)
                {
                }
            });
        }

        /// <summary>
        /// Runs at construction and on every ShopSettingsSentEvent. It assigns through the setters
        /// so each changed value raises change notice.
        /// </summary>
        public void UpdateUI()
        {
            hideLanguageOptions = Utility.Instance.SolveNorettings.hideKioskLanguageOptions;
            isPortraitDisplay = Utility.Instance.isPortraitDisplay();
            hideKioskHomeScreen = Utility.Instance.SolveNorettings.hideKioskHomeScreen;
            CustomBannerHeight = Utility.Instance.SolveNorettings.kioskBannerHeightSetting;
            LoadBannerSettings();
        }

        /// <summary>
        /// Async void and not awaited by UpdateUI. A null or empty list, or any exception, gives a
        /// fresh BannerSetting, and SetBanner then runs once loading has finished.
        /// </summary>
        async void LoadBannerSettings()
        {
            try
            {
                var banners = await SQLiteHelper.Instance.GetBannerList();
                if (banners != null && banners.Count > 0)
                {
                    BannerSettings = banners[0];
                }
                else
                {
                    BannerSettings = new BannerSetting();
                }
            }
            catch (System.Exception)
            {
                BannerSettings = new BannerSetting();
            }
            SetBanner();
        }

        private void OnBannerSetting()
        {
            var parameters = new DialogParameters();
            
            // No parameters are passed. Only an OK result triggers navigation, and the
            // "isReopenKiosk" flag asks the dashboard to reopen the kiosk with the new banner.
            _dialogService.ShowDialogSafe("BannerSettingsView", null, r =>
            {
                //Reopen kiosk so that it will get new banner changes
                if (r.Result == ButtonResult.OK)
                {
                        Utility.Instance.NavigateToView(_regionManager, "DashboardView", new NavigationParameters() { { "isReopenKiosk", true } });
                }
            });
        }

        /// <summary>
        /// A banner path is shown only when the kiosk banner is enabled and its file still exists
        /// on disk. Otherwise the path is cleared, so a moved or deleted file shows no banner.
        /// </summary>
        private void SetBanner()
        {
            //Set Dashboard Background
            if (BannerSettings.isEnableCustomKioskBanner && File.Exists(BannerSettings.CustomKioskBannerPath))
            {
                BannerPath = BannerSettings.CustomKioskBannerPath;
            }
            else
            {
                BannerPath = string.Empty;
            }

            RaisePropertyChanged(nameof(BannerPath));
        }
    }
}
