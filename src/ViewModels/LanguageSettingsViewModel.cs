/*
 * Backs a Prism dialog that sets which languages are shown and in what order, which language
 * kitchen and payment-receipt printing use, and which separators join multi-language product and
 * category names. When the dialog opens, the settings object cached on Utility.Instance is read
 * into LanguageList, or seven built-in defaults are used instead. From that list it derives
 * VisibleLanguageOptions with a leading "Default" entry, then matches the saved codes and
 * separators against these options. The move, toggle and reset commands edit LanguageList,
 * renumber DisplayOrder and rebuild the options. Save writes everything into ExtraSettingsObj,
 * stores it on Utility.Instance, persists it through SQLiteHelper, publishes
 * LanguageSettingsSentEvent and closes the dialog.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using solbeto.DatabaseServices;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Services;
using Utility = solbeto.Helper.Utility;

namespace solbeto.ViewModels
{
    public class LanguageSettingsViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Host name passed to AlertUpgradePackageWarning when Save is blocked by the package
        /// check.
        /// </summary>
        private const string DIALOG_HOST = "LanguageSettingsDialogHost";

        private readonly IEventAggregator _ea;
        private readonly IShopsRepository _repository;

        /// <summary>
        /// Raised with a DialogResult to close the dialog: OK after a save, and Cancel on cancel or
        /// when saving throws.
        /// </summary>
        public event Action<IDialogResult> RequestClose;
        private string _title = "Language Settings";

        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }

        /// <summary>
        /// Assigned in OnDialogOpened after LoadSettings has run. OnSave reads
        /// package_info.oblarex_extra_enable from it, and when it is null the package check is
        /// skipped.
        /// </summary>
        private UserPackageBalancesData _packageBalance;
        public UserPackageBalancesData PackageBalance
        {
            get { return _packageBalance; }
            set { SetProperty(ref _packageBalance, value); }
        }

        /// <summary>
        /// Master ordered list of every language, hidden ones included. Its position order is what
        /// becomes DisplayOrder on save.
        /// </summary>
        private ObservableCollection<LanguageSettingItem> _languageList;
        public ObservableCollection<LanguageSettingItem> LanguageList
        {
            get { return _languageList; }
            set { SetProperty(ref _languageList, value); }
        }

        private LanguageSettingItem _selectedLanguage;
        public LanguageSettingItem SelectedLanguage
        {
            get { return _selectedLanguage; }
            set { SetProperty(ref _selectedLanguage, value); }
        }

        private bool _isShowProductNameByLanguage;
        public bool IsShowProductNameByLanguage
        {
            get { return _isShowProductNameByLanguage; }
            set { SetProperty(ref _isShowProductNameByLanguage, value); }
        }

        /// <summary>
        /// Derived list for the print-language pickers. Index 0 is always a "Default" entry with an
        /// empty code. The other items are copies, not the LanguageList instances, so selections
        /// are matched by LanguageCode rather than by reference.
        /// </summary>
        private ObservableCollection<LanguageSettingItem> _visibleLanguageOptions;
        public ObservableCollection<LanguageSettingItem> VisibleLanguageOptions
        {
            get { return _visibleLanguageOptions; }
            set { SetProperty(ref _visibleLanguageOptions, value); }
        }

        /// <summary>
        /// Saved only as its LanguageCode, so the "Default" entry and a null selection both persist
        /// as an empty string.
        /// </summary>
        private LanguageSettingItem _selectedKitchenPrintLanguage;
        public LanguageSettingItem SelectedKitchenPrintLanguage
        {
            get { return _selectedKitchenPrintLanguage; }
            set { SetProperty(ref _selectedKitchenPrintLanguage, value); }
        }

        private LanguageSettingItem _selectedPaymentReceiptPrintLanguage;
        public LanguageSettingItem SelectedPaymentReceiptPrintLanguage
        {
            get { return _selectedPaymentReceiptPrintLanguage; }
            set { SetProperty(ref _selectedPaymentReceiptPrintLanguage, value); }
        }

        /// <summary>
        /// The fixed set of separators offered for joining the language parts of product and
        /// category names.
        /// </summary>
        private ObservableCollection<SeparatorOption> _separatorOptions;
        public ObservableCollection<SeparatorOption> SeparatorOptions
        {
            get { return _separatorOptions; }
            set { SetProperty(ref _separatorOptions, value); }
        }

        private SeparatorOption _selectedProductNameSeparator;
        public SeparatorOption SelectedProductNameSeparator
        {
            get { return _selectedProductNameSeparator; }
            set { SetProperty(ref _selectedProductNameSeparator, value); }
        }

        private SeparatorOption _selectedCategorySeparator;
        public SeparatorOption SelectedCategorySeparator
        {
            get { return _selectedCategorySeparator; }
            set { SetProperty(ref _selectedCategorySeparator, value); }
        }

        private DelegateCommand _cancelCommand;
        /// <summary>
        /// Each command is created lazily on first access and then reused.
        /// </summary>
        public DelegateCommand CancelCommand => _cancelCommand ?? (_cancelCommand = new DelegateCommand(OnCancel));

        private DelegateCommand _saveCommand;
        public DelegateCommand SaveCommand => _saveCommand ?? (_saveCommand = new DelegateCommand(OnSave));

        private DelegateCommand<LanguageSettingItem> _moveUpCommand;
        public DelegateCommand<LanguageSettingItem> MoveUpCommand =>
            _moveUpCommand ?? (_moveUpCommand = new DelegateCommand<LanguageSettingItem>(OnMoveUp));

        private DelegateCommand<LanguageSettingItem> _moveDownCommand;
        public DelegateCommand<LanguageSettingItem> MoveDownCommand =>
            _moveDownCommand ?? (_moveDownCommand = new DelegateCommand<LanguageSettingItem>(OnMoveDown));

        private DelegateCommand<LanguageSettingItem> _toggleVisibilityCommand;
        public DelegateCommand<LanguageSettingItem> ToggleVisibilityCommand =>
            _toggleVisibilityCommand ?? (_toggleVisibilityCommand = new DelegateCommand<LanguageSettingItem>(OnToggleVisibility));

        private DelegateCommand _resetCommand;
        public DelegateCommand ResetCommand => _resetCommand ?? (_resetCommand = new DelegateCommand(OnReset));

        /// <summary>
        /// LanguageList starts empty so bindings have a collection before OnDialogOpened loads the
        /// real one. The separator options never change after this.
        /// </summary>
        public LanguageSettingsViewModel(IEventAggregator ea, IShopsRepository repository)
        {
            _ea = ea;
            _repository = repository;

            LanguageList = new ObservableCollection<LanguageSettingItem>();
            InitializeSeparatorOptions();
        }

        private void InitializeSeparatorOptions()
        {
            // The first argument is the stored value and the second is the label. The first entry,
            // new line, is the fallback used by reset, by the error path, and whenever a saved
            // separator matches none of these four.
            SeparatorOptions = new ObservableCollection<SeparatorOption>
            {
                new SeparatorOption("\n", "New Line (\\n)"),
                new SeparatorOption(";", "Semicolon ( ; )"),
                new SeparatorOption(",", "Comma (, )"),
                new SeparatorOption(" ", "Space ( )")
            };
        }

        private void OnCancel()
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }

        private async void OnSave()
        {
            try
            {
                // If product names by language are turned on but the package lacks the extra
                // feature, a warning is shown. Both print selections go back to the first visible
                // option, which is "Default", and the flag is turned off. The method then returns,
                // so nothing is saved and the dialog stays open.
                if (IsShowProductNameByLanguage && PackageBalance != null &&
                    !PackageBalance.package_info.oblarex_extra_enable)
                {
                    Utility.Instance.AlertUpgradePackageWarning(DIALOG_HOST, "Product Language");
                    SelectedKitchenPrintLanguage = VisibleLanguageOptions.FirstOrDefault();
                    SelectedPaymentReceiptPrintLanguage = VisibleLanguageOptions.FirstOrDefault();
                    IsShowProductNameByLanguage = false;
                    return;
                }

                // When no settings are cached, nothing is written, but the dialog still closes
                // with OK.
                var fullSettings = Utility.Instance.SolveNorettings;
                if (fullSettings != null)
                {
                    // Reusing the existing ExtraSettingsObj keeps any fields this dialog does not
                    // set.
                    var extraSettings = fullSettings.ExtraSettingsObj ?? new ExtraSettings();
                    // Sync DisplayOrder from the reordered list before persisting
                    var orderedList = LanguageList.ToList();
                    // For example, moving en to the top of th-TH, en, zh-CN gives en=1, th-TH=2,
                    // zh-CN=3. These are the same item instances that LanguageList holds.
                    for (int i = 0; i < orderedList.Count; i++)
                    {
                        orderedList[i].DisplayOrder = i + 1;
                    }

                    extraSettings.languageSettings = orderedList;
                    extraSettings.isShowProductNameByLanguage = IsShowProductNameByLanguage;
                    // An empty string stands for the "Default" entry, whose code is "".
                    extraSettings.kitchenPrintLanguageCode = SelectedKitchenPrintLanguage?.LanguageCode ?? "";
                    extraSettings.paymentReceiptPrintLanguageCode = SelectedPaymentReceiptPrintLanguage?.LanguageCode ?? "";
                    extraSettings.productNameLanguageSeparator =
                        SelectedProductNameSeparator?.Value ?? "\n"; // Default to new line if null
                    extraSettings.categoryLanguageSeparator =
                        SelectedCategorySeparator?.Value ?? " "; // Default to space if null
                    
                    fullSettings.ExtraSettingsObj = extraSettings;
                    Utility.Instance.SolveNorettings = fullSettings;
                    // The cache on Utility.Instance is replaced before the database write is
                    // awaited. The event is published only after that write completes.
                    await SQLiteHelper.Instance.Update(fullSettings);
                    _ea.GetEvent<LanguageSettingsSentEvent>().Publish();
                }

                // OnSave is async void, so this close happens after the await. Any exception
                // thrown before this point ends in the Cancel close below instead.
                RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
            }
            catch (Exception e)
            {
                RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
            }
        }

        /// <summary>
        /// The top item (index 0) stays put. Otherwise the item swaps with its neighbour above, and
        /// then every DisplayOrder is renumbered.
        /// </summary>
        private void OnMoveUp(LanguageSettingItem item)
        {
            if (item == null) return;

            int index = LanguageList.IndexOf(item);
            if (index > 0)
            {
                LanguageList.Move(index, index - 1);
                UpdateDisplayOrders();
            }
        }

        /// <summary>
        /// The item at the last index stays put. Otherwise it swaps with its neighbour below.
        /// VisibleLanguageOptions is not rebuilt here, so the picker order follows on its next
        /// rebuild.
        /// </summary>
        private void OnMoveDown(LanguageSettingItem item)
        {
            if (item == null) return;

            int index = LanguageList.IndexOf(item);
            if (index < LanguageList.Count - 1)
            {
                LanguageList.Move(index, index + 1);
                UpdateDisplayOrders();
            }
        }

        /// <summary>
        /// Flips the item's visibility, then rebuilds the picker options so a hidden language can
        /// no longer be chosen for printing.
        /// </summary>
        private void OnToggleVisibility(LanguageSettingItem item)
        {
            if (item == null) return;

            item.IsVisible = !item.IsVisible;

            // Force refresh of the item in the collection
            var index = LanguageList.IndexOf(item);
            if (index >= 0)
            {
                // Removing and re-inserting at the same index keeps the order while raising
                // collection-change notifications for that row.
                LanguageList.RemoveAt(index);
                LanguageList.Insert(index, item);
            }

            // Store current selections before updating
            string previousKitchenSelection = SelectedKitchenPrintLanguage?.LanguageCode;
            // Codes are captured because the rebuild below replaces every option instance, so the
            // old objects cannot be reselected.
            string previousPaymentReceiptSelection = SelectedPaymentReceiptPrintLanguage?.LanguageCode;

            // Update visible language options
            UpdateVisibleLanguageOptions();

            // Restore selections if they still exist in the visible options
            if (!string.IsNullOrEmpty(previousKitchenSelection))
            {
                // If the kitchen language was the one just hidden, no option matches and the
                // selection becomes null.
                SelectedKitchenPrintLanguage = VisibleLanguageOptions.FirstOrDefault(l => l.LanguageCode == previousKitchenSelection);
            }

            if (!string.IsNullOrEmpty(previousPaymentReceiptSelection))
            {
                SelectedPaymentReceiptPrintLanguage = VisibleLanguageOptions.FirstOrDefault(l => l.LanguageCode == previousPaymentReceiptSelection);
            }
        }

        /// <summary>
        /// Replaces any custom order and visibility with the seven defaults, all visible. Both
        /// print selections go to "Default" and both separators to new line.
        /// </summary>
        private void OnReset()
        {
            LoadDefaultLanguages();
            UpdateVisibleLanguageOptions();

            SelectedKitchenPrintLanguage = VisibleLanguageOptions.FirstOrDefault();
            SelectedPaymentReceiptPrintLanguage = VisibleLanguageOptions.FirstOrDefault();
            SelectedProductNameSeparator = SeparatorOptions.First();
            SelectedCategorySeparator = SeparatorOptions.First();
        }

        private void UpdateDisplayOrders()
        {
            // DisplayOrder is 1-based and follows list position, for example index 0 gets 1.
            for (int i = 0; i < LanguageList.Count; i++)
            {
                LanguageList[i].DisplayOrder = i + 1;
            }
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            // The dialog parameters are not read; all state comes from Utility.Instance.
            LoadSettings();
            PackageBalance = Utility.Instance.PackageBalance;
        }

        /// <summary>
        /// Fills the dialog from the cached settings. A missing settings object, a missing
        /// ExtraSettingsObj, or an empty language list each fall back to the built-in defaults.
        /// </summary>
        private void LoadSettings()
        {
            try
            {
                var solveNorettings = Utility.Instance.SolveNorettings;
                string savedKitchenPrintLanguageCode = "";
                string savedPaymentReceiptPrintLanguageCode = "";
                // Separator values used when no ExtraSettingsObj exists. When it does exist, the
                // null fallbacks below are new line for product names and space for categories.
                string savedProductNameSeparator = "\n";
                string savedCategorySeparator = "\n";

                if (solveNorettings != null && solveNorettings.ExtraSettingsObj != null)
                {
                    IsShowProductNameByLanguage = solveNorettings.ExtraSettingsObj.isShowProductNameByLanguage;
                    savedKitchenPrintLanguageCode = solveNorettings.ExtraSettingsObj.kitchenPrintLanguageCode ?? "";
                    savedPaymentReceiptPrintLanguageCode = solveNorettings.ExtraSettingsObj.paymentReceiptPrintLanguageCode ?? "";
                    savedProductNameSeparator = solveNorettings.ExtraSettingsObj.productNameLanguageSeparator ?? "\n";
                    savedCategorySeparator = solveNorettings.ExtraSettingsObj.categoryLanguageSeparator ?? " ";

                    if (solveNorettings.ExtraSettingsObj.languageSettings != null &&
                        solveNorettings.ExtraSettingsObj.languageSettings.Count > 0)
                    {
                        // Create new instances to avoid ObservableCollection issues
                        var sortedLanguages = solveNorettings.ExtraSettingsObj.languageSettings
                            .OrderBy(l => l.DisplayOrder)
                            .ToList();

                        // Copying each saved item means edits made in the dialog do not touch the
                        // cached settings until Save runs, so Cancel leaves them as they were.
                        var newLanguageList = new List<LanguageSettingItem>();
                        foreach (var lang in sortedLanguages)
                        {
                            newLanguageList.Add(new LanguageSettingItem(lang.LanguageCode, lang.LanguageName, lang.DisplayOrder, lang.IsVisible));
                        }

                        LanguageList = new ObservableCollection<LanguageSettingItem>(newLanguageList);
                    }
                    else
                    {
                        // Load default languages if none exist
                        LoadDefaultLanguages();
                    }
                }
                else
                {
                    // Load default languages if no settings exist
                    LoadDefaultLanguages();
                }

                // Generate visible language options with "Default" option
                UpdateVisibleLanguageOptions();

                // Set selected values from saved settings
                SelectedKitchenPrintLanguage = VisibleLanguageOptions.FirstOrDefault(l => l.LanguageCode == (savedKitchenPrintLanguageCode ?? ""));
                // A saved code that is hidden or unknown matches no option, so that selection is
                // null. An empty saved code selects the "Default" entry.
                SelectedPaymentReceiptPrintLanguage = VisibleLanguageOptions.FirstOrDefault(l => l.LanguageCode == (savedPaymentReceiptPrintLanguageCode ?? ""));

                // Set selected separators from saved settings
                SelectedProductNameSeparator = SeparatorOptions.FirstOrDefault(s => s.Value == (savedProductNameSeparator ?? "\n")) ?? SeparatorOptions.First();
                // A saved separator outside the four options falls back to the first one, new
                // line.
                SelectedCategorySeparator = SeparatorOptions.FirstOrDefault(s => s.Value == (savedCategorySeparator ?? "\n")) ?? SeparatorOptions.First();
            }
            catch (Exception e)
            {
                // On any exception the lists are reset to the defaults. The print selections are
                // not reassigned here.
                LoadDefaultLanguages();
                UpdateVisibleLanguageOptions();

                // Set defaults for separators
                SelectedProductNameSeparator = SeparatorOptions.First();
                SelectedCategorySeparator = SeparatorOptions.First();
            }
        }

        /// <summary>
        /// Builds the picker list as the "Default" entry (code "", order 0) followed by copies of
        /// the visible languages sorted by DisplayOrder. For example, the defaults with ru-RU
        /// hidden give "", th-TH, en, zh-CN, ja-JP, lo-LA, my-MM.
        /// </summary>
        private void UpdateVisibleLanguageOptions()
        {
            var visibleOptions = new List<LanguageSettingItem>
            {
                new LanguageSettingItem("", "Default".Translate(), 0, true)
            };

            var languageItems = LanguageList.Where(l => l.IsVisible).OrderBy(l => l.DisplayOrder)
                .Select(l => new LanguageSettingItem(l.LanguageCode, l.LanguageName, l.DisplayOrder, l.IsVisible))
                .ToList();

            visibleOptions.AddRange(languageItems);
            VisibleLanguageOptions =
                new ObservableCollection<LanguageSettingItem>(
                    visibleOptions); // Create new instance to trigger UI update
        }

        private void LoadDefaultLanguages()
        {
            // Seven languages numbered 1 to 7, all visible, with th-TH first.
            var defaultLanguages = new List<LanguageSettingItem>
            {
                new LanguageSettingItem("th-TH", "ไทย (TH)", 1, true),
                new LanguageSettingItem("en", "English (EN)", 2, true),
                new LanguageSettingItem("zh-CN", "中文 (CN)", 3, true),
                new LanguageSettingItem("ru-RU", "Русский (RU)", 4, true),
                new LanguageSettingItem("ja-JP", "日本語 (JP)", 5, true),
                new LanguageSettingItem("lo-LA", "ລາວ (LA)", 6, true),
                new LanguageSettingItem("my-MM", "မြန်မာပြည် (MM)", 7, true)
            };

            LanguageList = new ObservableCollection<LanguageSettingItem>(defaultLanguages);
        }

        public bool CanCloseDialog()
        {
            // Closing is never blocked.
            return true;
        }

        /// <summary>
        /// No event subscriptions are made here, so there is nothing to release when the dialog
        /// closes.
        /// </summary>
        public void OnDialogClosed()
        {
        }
    }
}
