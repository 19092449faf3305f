using MaterialDesignThemes.Wpf;
using Microsoft.AppCenter.Analytics;
using Newtonsoft.Json;
using solbeto.DatabaseServices;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.IDKub.NET;
using solbeto.IDKub.NET.Models;
using solbeto.Model;
using solbeto.Model.Enum;
using solbeto.Services;
using solbeto.Views;
using PCSC;
using PCSC.Monitoring;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using Serilog;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;

namespace solbeto.ViewModels
{
    /// <summary>
    /// Runs as a Prism dialog. OnDialogOpened fills the state from its parameters and the shared
    /// settings, and RequestClose hands the chosen member back to the caller. OnDialogClosed
    /// disposes the card-reader monitors, publishes MemberSentEvent when the member list changed
    /// and drops the event-aggregator subscription.
    /// </summary>
    public class MemberViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Raised in three ways. A confirmed member gives OK plus SelectedMember and
        /// SelectedTaxType (2 or 1). The history requests give Ignore plus a CheckMemberTransaction
        /// or CheckMemberCreditHistory flag. CloseDialogCommand gives Cancel.
        /// </summary>
        public event Action<IDialogResult> RequestClose;
        IEventAggregator _ea;
        /// <summary>
        /// Identifier of the MaterialDesign DialogHost inside this view. Every DialogHost.Show call
        /// and every ShowAlertMessage targets it, so popups open within the member dialog.
        /// </summary>
        private const string MEMBER_DIALOG_HOST = "MemberDialogHost";
        private const double LONG_DEBOUNCE_TIME = 1;
        private DispatcherTimer dispatcherTimer = new DispatcherTimer();
        /// <summary>
        /// Holds the pending Return action that KeyDownEventHandler schedules through the Debounce
        /// extension with a 0.5 second delay. TryCommitHighlightedMember and
        /// OnShowMemberDetailAsync call CancelDebounce on it, so one key press does not select a
        /// member twice.
        /// </summary>
        private DispatcherTimer debounceEvent = new DispatcherTimer();
        /// <summary>
        /// Country _id that switches address handling between the structured province, district and
        /// sub-district pickers and the free-text province_other field. It also decides whether
        /// ThaiTaxIdValidator checks a tax ID. It is only compared by string equality.
        /// </summary>
        const string countryThai = "5a8e9be55e843e9239e91b76";
        /// <summary>
        /// Fraction of the screen's working-area height that DialogHeight returns.
        /// </summary>
        const double DialogHeightRatio = 0.75;

        /// <summary>
        /// Default dialog width; OnDialogOpened lowers it to 462 in kiosk mode.
        /// </summary>
        private int _widthDialog = 632;
        public int WidthDialog
        {
            get
            {
                return _widthDialog;
            }
            set
            {
                SetProperty(ref _widthDialog, value);
            }
        }

        /// <summary>
        /// Computed on every read and never announced through PropertyChanged, so a binding sees a
        /// screen change only when it reads the value again.
        /// </summary>
        public double DialogHeight
        {
            get
            {
                var mainWindow = Application.Current?.MainWindow;
                WpfScreenHelper.Screen screen;
                // The main window's screen is used only when that window is loaded and visible. In
                // every other case, a null main window included, the primary screen is measured.
                // Example: a working area 1040 units tall gives 1040 × 0.75 = 780.
                if (mainWindow != null && mainWindow.IsLoaded && mainWindow.IsVisible)
                    screen = WpfScreenHelper.Screen.FromWindow(mainWindow);
                else
                    screen = WpfScreenHelper.Screen.PrimaryScreen;
                return screen.WpfWorkingArea.Height * DialogHeightRatio;
            }
        }

        /// <summary>
        /// Choices for the tax-type picker, rebuilt for every selected member. It holds kCompany
        /// and kNotCompany when isAllowCompanyInvoice passes, and kNotCompany alone otherwise.
        /// </summary>
        private List<string> _customerTypeList;
        public List<string> CustomerTypeList
        {
            get
            {
                return _customerTypeList;
            }
            set
            {
                SetProperty(ref _customerTypeList, value);
            }
        }
        /// <summary>
        /// Translated heading; the ?? keeps it non-null when Translate returns null. Kiosk mode
        /// replaces it in OnDialogOpened.
        /// </summary>
        private string _title = "CustomerAndMembership".Translate() ?? "";
        public string Title
        {
            get
            {
                return _title;
            }
            set
            {
                SetProperty(ref _title, value);
            }
        }
        private bool _isLoading;
        /// <summary>
        /// Set by ShowLoading and cleared by HideLoading; while it is true, KeyDownEventHandler
        /// ignores every key.
        /// </summary>
        public bool isLoading
        {
            get
            {
                return _isLoading;
            }
            set
            {
                SetProperty(ref _isLoading, value);
            }
        }

        /// <summary>
        /// Re-entry guard shared by OnConfirmSelectedMember and OnSubmitCreateMemberAsync. Each
        /// returns at once while it is true and clears it in finally. Because the guard is shared,
        /// a confirm attempted while a create is still running returns without closing the dialog.
        /// </summary>
        public bool _isActionPerformed { get; set; }

        private bool _isShowTaxSelectionCombox;
        /// <summary>
        /// Shows the tax-type picker; OnSelectedMemberAsync copies isRequestTaxMode into it on each
        /// selection.
        /// </summary>
        public bool isShowTaxSelectionCombox
        {
            get
            {
                return _isShowTaxSelectionCombox;
            }
            set
            {
                SetProperty(ref _isShowTaxSelectionCombox, value);
            }
        }

        private bool _isRequestTaxMode;
        /// <summary>
        /// Taken from the IsRequestTaxMode dialog parameter. When it is true, selecting a member
        /// without autoConfirm loads that member's outstanding invoices, just as a credit member's
        /// would be.
        /// </summary>
        public bool isRequestTaxMode
        {
            get
            {
                return _isRequestTaxMode;
            }
            set
            {
                SetProperty(ref _isRequestTaxMode, value);
            }
        }
        private bool _isOnline;
        /// <summary>
        /// Starts from DetectedConnectInternet and follows NetworkChange afterwards.
        /// SubmitCreateMemberCommand can run only while it is true, and FetchTaxpayerCommand
        /// re-evaluates whenever it changes.
        /// </summary>
        public bool isOnline
        {
            get
            {
                return _isOnline;
            }
            set
            {
                SetProperty(ref _isOnline, value);
            }
        }
        private int _selectedTabIndex;
        /// <summary>
        /// Tab 1 holds the create form and tab 0 the search. Any assignment of 1, and any
        /// assignment at all in kiosk mode, starts LoadDataAsync. This happens even for an
        /// unchanged value, because the SetProperty result is not checked; OnSelectedTabs compares
        /// first to avoid that reload.
        /// </summary>
        public int SelectedTabIndex
        {
            get
            {
                return _selectedTabIndex;
            }
            set
            {
                SetProperty(ref _selectedTabIndex, value);
                if (value == 1 || isKioskMode)
                {
                    // Not awaited, so the setter returns while the repository calls run;
                    // LoadDataAsync reports its own errors through an alert.
                    LoadDataAsync();
                }
            }
        }

        private bool _isEnableRFIDReader;
        /// <summary>
        /// When this is true and tab 0 is showing, KeyDownEventHandler passes every key to
        /// SearchMemberByScanCode. OnSubmitSettingsMember saves it together with the scanner length
        /// and speed.
        /// </summary>
        public bool isEnableRFIDReader
        {
            get
            {
                return _isEnableRFIDReader;
            }
            set
            {
                SetProperty(ref _isEnableRFIDReader, value);
            }
        }

        private string _keyCardIDLength;
        /// <summary>
        /// Scanner code length, typed as text in the settings tab. OnSubmitSettingsMember parses
        /// it, and OnDialogOpened shows an empty box when the stored length is 0 or less.
        /// </summary>
        public string KeyCardIDLength
        {
            get
            {
                return _keyCardIDLength;
            }
            set
            {
                SetProperty(ref _keyCardIDLength, value);
            }
        }

        private string _addressSuggest;
        /// <summary>
        /// Free-text address that OnAddressSuggest sends to the repository's address parser;
        /// OnCopyDataFromIDCard fills it from the card's address.
        /// </summary>
        public string AddressSuggest
        {
            get
            {
                return _addressSuggest;
            }
            set
            {
                SetProperty(ref _addressSuggest, value);
            }
        }

        private int _keyCardIDSpeed;
        /// <summary>
        /// Settings-tab value for the longest gap, in milliseconds, allowed between scanner
        /// keystrokes. SearchMemberByScanCode reads the saved SolveNorettings.KeyCardIDSpeed
        /// instead of this property, so an edit counts only after it is submitted.
        /// </summary>
        public int KeyCardIDSpeed
        {
            get
            {
                return _keyCardIDSpeed;
            }
            set
            {
                SetProperty(ref _keyCardIDSpeed, value);
            }
        }

        private List<char> _barcode;
        /// <summary>
        /// Exposes the scanner buffer. SearchMemberByScanCode edits the backing _barcode list in
        /// place, so no change notification follows each character.
        /// </summary>
        public List<char> Barcode
        {
            get
            {
                return _barcode;
            }
            set
            {
                SetProperty(ref _barcode, value);
            }
        }

        /// <summary>
        /// The two tax-type entries. OnConfirmSelectedMember and CreateMemberSuccess send
        /// SelectedTaxType as 2 when it equals kCompany and 1 otherwise. A member whose
        /// is_natural_person_default is set starts on kNotCompany.
        /// </summary>
        const string kCompany = "นิติบุคคล";
        const string kNotCompany = "บุคคลธรรมดา";

        /// <summary>
        /// Set after a successful refresh; together with hasCreateNewMember it makes OnDialogClosed
        /// publish MemberSentEvent.
        /// </summary>
        bool hasRefreshMemberList = false;
        private bool _hasCreateNewMember;
        public bool hasCreateNewMember
        {
            get
            {
                return _hasCreateNewMember;
            }
            set
            {
                SetProperty(ref _hasCreateNewMember, value);
            }
        }

        private bool _isOpenMemberViewAutomatic;
        /// <summary>
        /// Every assignment is saved through SaveStatusSetting, including the one in OnDialogOpened
        /// that copies the stored value. Opening the dialog therefore writes that same value back
        /// and sends an analytics event.
        /// </summary>
        public bool isOpenMemberViewAutomatic
        {
            get
            {
                return _isOpenMemberViewAutomatic;
            }
            set
            {
                SetProperty(ref _isOpenMemberViewAutomatic, value);
                SaveStatusSetting(value);

            }
        }
        /// <summary>
        /// async void, so callers cannot await it. The settings object, the shared Utility copy and
        /// the SQLite field are updated in that order, and any exception becomes an alert.
        /// </summary>
        private async void SaveStatusSetting(bool value)
        {
            try
            {
                SolveNorettings.isOpenMemberViewAutomatic = value;
                Utility.Instance.SolveNorettings = SolveNorettings;
                await SQLiteHelper.Instance.UpdateField("isOpenMemberViewAutomatic", value);
                SendTrackAnlytics("ToggleOpenMemberViewAuto");
            }
            catch (Exception ex)
            {
                ShowAlertMessage(ex.Message, "DialogConfirmErrorCommonTitle".Translate());
            }
        }
        private bool _isAddMore;
        /// <summary>
        /// Set true when the form is prefilled from an e-commerce user or an ID card;
        /// ToggleAddMoreCommand flips it.
        /// </summary>
        public bool isAddMore
        {
            get
            {
                return _isAddMore;
            }
            set
            {
                SetProperty(ref _isAddMore, value);
            }
        }

        private bool _isShowingAddress;
        /// <summary>
        /// OnToggleShowingAddress copies this into NewMember.address_status, which is the flag
        /// VerifyMemberAddressOption actually checks.
        /// </summary>
        public bool isShowingAddress
        {
            get
            {
                return _isShowingAddress;
            }
            set
            {
                SetProperty(ref _isShowingAddress, value);
            }
        }

        private bool _isShowingLevelPriceAndPoint;
        /// <summary>
        /// Each assignment runs OnToggleShowingLevelPriceAndPoint and so rewrites NewMember.type.
        /// That includes the assignment LoadDataAsync makes from ShopSetting.enable_auto_member.
        /// </summary>
        public bool isShowingLevelPriceAndPoint
        {
            get
            {
                return _isShowingLevelPriceAndPoint;
            }
            set
            {
                SetProperty(ref _isShowingLevelPriceAndPoint, value);
                OnToggleShowingLevelPriceAndPoint();
            }
        }

        private bool _isShowingCreditPanel;
        /// <summary>
        /// OnToggleShowingCreditPanel copies this into NewMember.member_credit_status.
        /// </summary>
        public bool isShowingCreditPanel
        {
            get
            {
                return _isShowingCreditPanel;
            }
            set
            {
                SetProperty(ref _isShowingCreditPanel, value);
            }
        }

        private bool _isShowingCompanyPanel;
        /// <summary>
        /// OnToggleShowingCompanyPanel copies this into NewMember.status, which switches on the
        /// VerifyCompanyOption checks.
        /// </summary>
        public bool isShowingCompanyPanel
        {
            get
            {
                return _isShowingCompanyPanel;
            }
            set
            {
                SetProperty(ref _isShowingCompanyPanel, value);
            }
        }

        private bool _isUseProvinceLatest;
        /// <summary>
        /// One-shot flag. Set it true just before assigning SelectedCountry, and that setter keeps
        /// the current ProvinceList and province_other instead of reloading, then resets the flag.
        /// It is consumed only when NewMember and the new country are both non-null; otherwise it
        /// stays set and affects the next assignment.
        /// </summary>
        public bool isUseProvinceLatest
        {
            get
            {
                return _isUseProvinceLatest;
            }
            set
            {
                SetProperty(ref _isUseProvinceLatest, value);
            }
        }

        private bool _isUseDistrictLatest;
        /// <summary>
        /// One-shot flag read by the SelectedProvince setter. When it is true, the setter keeps
        /// DistrictList and SubDistrictList instead of reloading them, then resets the flag.
        /// </summary>
        public bool isUseDistrictLatest
        {
            get
            {
                return _isUseDistrictLatest;
            }
            set
            {
                SetProperty(ref _isUseDistrictLatest, value);
            }
        }

        private bool _isUseSubDistrictLatest;
        /// <summary>
        /// One-shot flag read by the SelectedDistrict setter. When it is true, the setter neither
        /// reloads SubDistrictList nor blanks the zipcode, then resets the flag.
        /// </summary>
        public bool isUseSubDistrictLatest
        {
            get
            {
                return _isUseSubDistrictLatest;
            }
            set
            {
                SetProperty(ref _isUseSubDistrictLatest, value);
            }
        }

        private bool _isUseProvinceMemberAddress;
        /// <summary>
        /// Company-address counterpart of isUseProvinceLatest, consumed by the
        /// SelectedCompanyCountry setter.
        /// </summary>
        public bool isUseProvinceMemberAddress
        {
            get
            {
                return _isUseProvinceMemberAddress;
            }
            set
            {
                SetProperty(ref _isUseProvinceMemberAddress, value);
            }
        }

        private bool _isUseDistrictMemberAddress;
        /// <summary>
        /// Company-address counterpart of isUseDistrictLatest, consumed by the
        /// SelectedCompanyProvince setter.
        /// </summary>
        public bool isUseDistrictMemberAddress
        {
            get
            {
                return _isUseDistrictMemberAddress;
            }
            set
            {
                SetProperty(ref _isUseDistrictMemberAddress, value);
            }
        }

        private bool _isUseSubDistrictMemberAddress;
        /// <summary>
        /// Company-address counterpart of isUseSubDistrictLatest, consumed by the
        /// SelectedCompanyDistrict setter. TryApplyParsedCompanyAddressAsync resets all three
        /// company flags in finally, because a null selection leaves them unconsumed.
        /// </summary>
        public bool isUseSubDistrictMemberAddress
        {
            get
            {
                return _isUseSubDistrictMemberAddress;
            }
            set
            {
                SetProperty(ref _isUseSubDistrictMemberAddress, value);
            }
        }
        /// <summary>
        /// A null value is ignored entirely. Any other value loses every run of the listed
        /// punctuation before it is stored and copied into NewMember.firstname, which must already
        /// exist. Letters, digits and spaces stay, so "O'Neil Jr." becomes "ONeil Jr".
        /// </summary>
        private string _firstName;
        public string FirstName
        {
            get
            {
                return _firstName;
            }
            set
            {
                if (value != null)
                {
                    var result = Regex.Replace(value, @"[!@#$%^&*()_+\-=\[\]{};':""\\|,.<>\/?`~]+", "");
                    SetProperty(ref _firstName, result);
                    NewMember.firstname = result;
                }

            }
        }
        private string _lastName = "";
        /// <summary>
        /// Stores the raw value first and the cleaned one after, using the same punctuation filter
        /// as FirstName. A null value is stored as is and not copied into NewMember.
        /// </summary>
        public string LastName
        {
            get
            {
                return _lastName;
            }
            set
            {
                SetProperty(ref _lastName, value);
                if (value != null)
                {
                    var result = Regex.Replace(value, @"[!@#$%^&*()_+\-=\[\]{};':""\\|,.<>\/?`~]+", "");
                    SetProperty(ref _lastName, result);
                    NewMember.lastname = result;
                }
            }
        }

        private System.DateTime _dateOfBirth;
        /// <summary>
        /// Each assignment is also written to NewMember.date_of_birth through
        /// Utility.GetDateTimeCurrent, whenever a member form exists.
        /// </summary>
        public System.DateTime DateOfBirth
        {
            get
            {
                return _dateOfBirth;
            }
            set
            {
                SetProperty(ref _dateOfBirth, value);
                if (NewMember != null)
                {
                    NewMember.date_of_birth = Utility.Instance.GetDateTimeCurrent(DateOfBirth);
                }
            }
        }

        private Member _newMember;
        /// <summary>
        /// Moves the PropertyChanged subscription from the old member to the new one, so
        /// OnNewMemberPropertyChanged only hears the current form. Every assignment, even of the
        /// same instance, then resets the taxpayer lookup and re-checks the tax-ID hint.
        /// </summary>
        public Member NewMember
        {
            get
            {
                return _newMember;
            }
            set
            {
                if (_newMember != null)
                {
                    _newMember.PropertyChanged -= OnNewMemberPropertyChanged;
                }

                SetProperty(ref _newMember, value);

                if (_newMember != null)
                {
                    _newMember.PropertyChanged += OnNewMemberPropertyChanged;
                }

                // Bumping the request counter here makes any lookup still in flight for the
                // previous member discard its result.
                ResetTaxpayerLookup();
                RefreshTaxIdFormatHint();

            }
        }

        private MemberLatest _memberLatest;
        public MemberLatest MemberLatest
        {
            get
            {
                return _memberLatest;
            }
            set
            {
                SetProperty(ref _memberLatest, value);
            }
        }

        private string _selectedTaxType;
        /// <summary>
        /// One of the CustomerTypeList strings; it is read when the dialog closes with a member, to
        /// choose tax type 2 or 1.
        /// </summary>
        public string SelectedTaxType
        {
            get
            {
                return _selectedTaxType;
            }
            set
            {
                SetProperty(ref _selectedTaxType, value);
            }
        }
        private int _selectedSexIndex;
        /// <summary>
        /// Index 1 maps to male, 2 to female, and every other index, 0 included, to no_gender.
        /// GetIndexSexList is the reverse mapping. Nothing is written while NewMember is null.
        /// </summary>
        public int SelectedSexIndex
        {
            get
            {
                return _selectedSexIndex;
            }
            set
            {
                SetProperty(ref _selectedSexIndex, value);
                if (NewMember != null)
                {
                    if (value == 1)
                    {
                        NewMember.sex = "male";
                    }
                    else if (value == 2)
                    {
                        NewMember.sex = "female";
                    }
                    else
                    {
                        NewMember.sex = "no_gender";
                    }
                }
            }
        }

        private ObservableCollection<MemberType> _memberTypeList;
        public ObservableCollection<MemberType> MemberTypeList
        {
            get
            {
                return _memberTypeList;
            }
            set
            {
                SetProperty(ref _memberTypeList, value);
            }
        }

        private ObservableCollection<PriceLevel> _priceLevelList;
        /// <summary>
        /// LoadDataAsync fills this with an extra entry at index 0 whose _id is "0". New members
        /// start with that same value as their price_level.
        /// </summary>
        public ObservableCollection<PriceLevel> PriceLevelList
        {
            get
            {
                return _priceLevelList;
            }
            set
            {
                SetProperty(ref _priceLevelList, value);
            }
        }

        private PriceLevel _selectedPriceLevel;
        /// <summary>
        /// Writes the chosen level's _id into NewMember.price_level. A null choice writes "0", the
        /// id of the entry LoadDataAsync inserts first.
        /// </summary>
        public PriceLevel SelectedPriceLevel
        {
            get
            {
                return _selectedPriceLevel;
            }
            set
            {
                SetProperty(ref _selectedPriceLevel, value);
                if (NewMember != null && value != null)
                {
                    NewMember.price_level = value._id;
                }
                else
                {
                    NewMember.price_level = "0";
                }
            }
        }

        private bool _isShowSOLVENORuccess;
        /// <summary>
        /// Raised for 3.5 seconds after a kiosk registration succeeds, before CreateMemberSuccess
        /// closes the dialog.
        /// </summary>
        public bool isShowSOLVENORuccess
        {
            get
            {
                return _isShowSOLVENORuccess;
            }
            set
            {
                SetProperty(ref _isShowSOLVENORuccess, value);
            }
        }
        private ObservableCollection<Country> _countryList;
        public ObservableCollection<Country> CountryList
        {
            get
            {
                return _countryList;
            }
            set
            {
                SetProperty(ref _countryList, value);
            }
        }
        private Country _SelectedCountry;
        /// <summary>
        /// Besides storing the country on NewMember, a change clears province_other and starts
        /// LoadProvince, which is not awaited. Callers that already hold a matching ProvinceList
        /// set isUseProvinceLatest first to skip both steps. A null value only updates the field.
        /// </summary>
        public Country SelectedCountry
        {
            get
            {
                return _SelectedCountry;
            }
            set
            {
                SetProperty(ref _SelectedCountry, value);
                if (NewMember != null && value != null)
                {
                    NewMember.country = value;
                    if (!isUseProvinceLatest)
                    {
                        NewMember.province_other = "";
                        LoadProvince(value);
                    }
                    else
                    {
                        isUseProvinceLatest = false;
                    }

                }
            }
        }

        private Country _SelectedCompanyCountry;
        /// <summary>
        /// Company-address version of SelectedCountry. LoadCompanyProvince is async void, so the
        /// new CompanyProvinceList arrives after the setter returns.
        /// </summary>
        public Country SelectedCompanyCountry
        {
            get
            {
                return _SelectedCompanyCountry;
            }
            set
            {
                SetProperty(ref _SelectedCompanyCountry, value);
                if (NewMember != null && value != null)
                {
                    NewMember.company_country = value;
                    if (!isUseProvinceMemberAddress)
                    {
                        NewMember.company_province_other = "";
                        LoadCompanyProvince(value);
                    }
                    else
                    {
                        isUseProvinceMemberAddress = false;
                    }

                }
            }
        }

        private bool _isShowProviceOther;
        /// <summary>
        /// LoadProvince sets this true for every country other than countryThai; for those
        /// countries the free-text province_other replaces the structured pickers.
        /// </summary>
        public bool isShowProviceOther
        {
            get
            {
                return _isShowProviceOther;
            }
            set
            {
                SetProperty(ref _isShowProviceOther, value);
            }
        }

        private bool _isShowCompanyProviceOther;
        /// <summary>
        /// Company counterpart of isShowProviceOther, set by LoadCompanyProvince and by the
        /// address-copy and taxpayer paths.
        /// </summary>
        public bool isShowCompanyProviceOther
        {
            get
            {
                return _isShowCompanyProviceOther;
            }
            set
            {
                SetProperty(ref _isShowCompanyProviceOther, value);
            }
        }


        private ObservableCollection<Province> _provinceList;
        /// <summary>
        /// Replaced wholesale on every load rather than edited, so bindings receive a new
        /// collection each time.
        /// </summary>
        public ObservableCollection<Province> ProvinceList
        {
            get
            {
                return _provinceList;
            }
            set
            {
                SetProperty(ref _provinceList, value);
            }
        }

        private ObservableCollection<Province> _companyProvinceList;
        public ObservableCollection<Province> CompanyProvinceList
        {
            get
            {
                return _companyProvinceList;
            }
            set
            {
                SetProperty(ref _companyProvinceList, value);
            }
        }
        private Province _SelectedProvince;
        /// <summary>
        /// A real province reloads DistrictList and empties SubDistrictList, so a sub-district of
        /// the previous province cannot stay selectable. The "Other" entry, which LoadProvince
        /// picks for countries other than countryThai, loads nothing because such addresses use
        /// province_other. A null value leaves NewMember.province unchanged.
        /// </summary>
        public Province SelectedProvince
        {
            get
            {
                return _SelectedProvince;
            }
            set
            {
                SetProperty(ref _SelectedProvince, value);
                if (NewMember != null && value != null)
                {
                    NewMember.province = value;
                    if (!isUseDistrictLatest)
                    {
                        if (!value.PROVINCE_NAME_EN.Equals("Other"))
                        {
                            LoadDistrict(value);
                            this.SubDistrictList = new ObservableCollection<SubDistrict>();
                        }
                    }
                    else
                    {
                        isUseDistrictLatest = false;
                    }
                }
            }
        }

        private Province _SelectedCompanyProvince;
        /// <summary>
        /// Company version of SelectedProvince. It follows the same "Other" and one-shot flag
        /// rules, writing NewMember.company_province and DistrictCompanyList.
        /// </summary>
        public Province SelectedCompanyProvince
        {
            get
            {
                return _SelectedCompanyProvince;
            }
            set
            {
                SetProperty(ref _SelectedCompanyProvince, value);
                if (NewMember != null && value != null)
                {
                    NewMember.company_province = value;

                    if (!isUseDistrictMemberAddress)
                    {
                        if (!value.PROVINCE_NAME_EN.Equals("Other"))
                        {
                            LoadCompanyDistrict(value);
                            this.SubDistrictCompanyList = new ObservableCollection<SubDistrict>();
                        }
                    }
                    else
                    {
                        isUseDistrictMemberAddress = false;
                    }

                }
            }
        }
        private ObservableCollection<District> _districtList;
        public ObservableCollection<District> DistrictList
        {
            get
            {
                return _districtList;
            }
            set
            {
                SetProperty(ref _districtList, value);
            }
        }

        private District _selectedDistrict;
        /// <summary>
        /// Unlike the province setter, this writes a null district to NewMember.district. Choosing
        /// a real district reloads SubDistrictList and blanks the zipcode, since
        /// SelectedSubDistrict refills it from ZIP_CODE.
        /// </summary>
        public District SelectedDistrict
        {
            get
            {
                return _selectedDistrict;
            }
            set
            {
                SetProperty(ref _selectedDistrict, value);
                if (NewMember != null)
                {
                    NewMember.district = value;
                    if (value != null)
                    {
                        if (!isUseSubDistrictLatest)
                        {
                            if (!value.DISTRICT_NAME_EN.Equals("Other"))
                            {
                                LoadSubDistrict(value);                                
                                NewMember.zipcode = "";
                            }
                        }
                        else
                        {
                            isUseSubDistrictLatest = false;
                        }
                    }
                }
            }
        }

        private ObservableCollection<District> _districtCompanyList;
        public ObservableCollection<District> DistrictCompanyList
        {
            get
            {
                return _districtCompanyList;
            }
            set
            {
                SetProperty(ref _districtCompanyList, value);
            }
        }

        private District _selectedCompanyDistrict;
        /// <summary>
        /// Company version of SelectedDistrict. A null value is written to company_district. A real
        /// one reloads SubDistrictCompanyList and blanks company_zipcode unless
        /// isUseSubDistrictMemberAddress is set.
        /// </summary>
        public District SelectedCompanyDistrict
        {
            get
            {
                return _selectedCompanyDistrict;
            }
            set
            {
                SetProperty(ref _selectedCompanyDistrict, value);
                if (NewMember != null)
                {
                    NewMember.company_district = value;
                    if (value != null)
                    {
                        if (!isUseSubDistrictMemberAddress)
                        {
                            if (!value.DISTRICT_NAME_EN.Equals("Other"))
                            {
                                LoadCompanySubDistrict(value);
                                NewMember.company_zipcode = "";
                            }

                        }
                        else
                        {
                            isUseSubDistrictMemberAddress = false;
                        }
                    }
                }

            }
        }
        private ObservableCollection<SubDistrict> _subDistrictList;
        public ObservableCollection<SubDistrict> SubDistrictList
        {
            get
            {
                return _subDistrictList;
            }
            set
            {
                SetProperty(ref _subDistrictList, value);
            }
        }
        private SubDistrict _selectedSubDistrict;
        /// <summary>
        /// Choosing a sub-district copies its ZIP_CODE into NewMember.zipcode; clearing the choice
        /// keeps whatever zipcode is already there.
        /// </summary>
        public SubDistrict SelectedSubDistrict
        {
            get
            {
                return _selectedSubDistrict;
            }
            set
            {
                SetProperty(ref _selectedSubDistrict, value);
                if (NewMember != null)
                {
                    NewMember.sub_district = value;
                    if (value != null)
                    {
                        NewMember.zipcode = value.ZIP_CODE;
                    }
                }

            }
        }

        private ObservableCollection<SubDistrict> _subDistrictCompanyList;
        public ObservableCollection<SubDistrict> SubDistrictCompanyList
        {
            get
            {
                return _subDistrictCompanyList;
            }
            set
            {
                SetProperty(ref _subDistrictCompanyList, value);
            }
        }
        private SubDistrict _selectedCompanySubDistrict;
        /// <summary>
        /// Company version: a chosen sub-district overwrites company_zipcode with its ZIP_CODE, and
        /// a null one leaves it.
        /// </summary>
        public SubDistrict SelectedCompanySubDistrict
        {
            get
            {
                return _selectedCompanySubDistrict;
            }
            set
            {
                SetProperty(ref _selectedCompanySubDistrict, value);
                if (NewMember != null)
                {
                    NewMember.company_sub_district = value;
                    if (value != null)
                    {
                        NewMember.company_zipcode = value.ZIP_CODE;
                    }
                }
            }
        }

        private ObservableCollection<Member> _memberList;
        /// <summary>
        /// Full member list, received from the dialog parameters or a refresh. The phone, scanner
        /// and ID-card lookups search it directly, while the search box works through
        /// MemberListCollectionView.
        /// </summary>
        public ObservableCollection<Member> MemberList
        {
            get
            {
                return _memberList;
            }
            set
            {
                SetProperty(ref _memberList, value);
            }
        }

        private ListCollectionView memberListCollectionView;
        /// <summary>
        /// Filtered view over MemberList, also relevance-sorted for multi-word searches.
        /// RebuildMemberListCollectionView replaces it whenever MemberList is replaced or gains a
        /// member, which drops the old Filter and CustomSort until OnFilterChanged runs again.
        /// </summary>
        public ListCollectionView MemberListCollectionView
        {
            get
            {
                return memberListCollectionView;
            }
            set
            {
                SetProperty(ref memberListCollectionView, value);
            }
        }

        /// <summary>
        /// Store behind the restore-previous-address feature and the cached member list;
        /// CreateMemberSuccess and OnRefreshMemberListAsync write to it on worker threads.
        /// </summary>
        private RealmManager _realmManager { get; set; }


        private string _deviceReaderName;
        /// <summary>
        /// Name of the reader the PC/SC device monitor reported first; ChooseOrCreateMember reads
        /// cards only while this is non-blank.
        /// </summary>
        public string DeviceReaderName
        {
            get
            {
                return _deviceReaderName;
            }
            set
            {
                SetProperty(ref _deviceReaderName, value);
            }
        }

        private Member _selectedMember;
        /// <summary>
        /// Clone of the member chosen in this dialog, or null; this is the member the dialog closes
        /// with on OK.
        /// </summary>
        public Member SelectedMember
        {
            get
            {
                return _selectedMember;
            }
            set
            {
                SetProperty(ref _selectedMember, value);
            }
        }

        private string _filterMemberList;
        /// <summary>
        /// Every assignment, null and unchanged values included, refilters the view, re-sorts it
        /// and updates IsMemberNotFound. It also moves the highlight to the first row, or to none
        /// for a blank term.
        /// </summary>
        public string FilterMemberlist
        {
            get
            {
                return _filterMemberList;
            }
            set
            {
                SetProperty(ref _filterMemberList, value);
                OnFilterChanged();
            }
        }

        /// <summary>
        /// keySearch holds the last assembled scanner code. _lastKeystroke starts at tick 0, so the
        /// first key's gap always exceeds the speed limit and starts a fresh buffer.
        /// </summary>
        string keySearch = "";
        DateTime _lastKeystroke = new DateTime(0);

        private bool _isMemberNotFound;
        /// <summary>
        /// True only when a non-blank search outside kiosk mode leaves the view empty and no
        /// refresh is running.
        /// </summary>
        public bool IsMemberNotFound
        {
            get
            {
                return _isMemberNotFound;
            }
            set
            {
                SetProperty(ref _isMemberNotFound, value);
            }
        }

        private bool _isRefreshingMemberList;
        /// <summary>
        /// While this is true, a second refresh is refused and IsMemberNotFound stays false.
        /// </summary>
        public bool IsRefreshingMemberList
        {
            get
            {
                return _isRefreshingMemberList;
            }
            set
            {
                SetProperty(ref _isRefreshingMemberList, value);
            }
        }

        /// <summary>
        /// Position of each member in MemberList at the last rebuild. MemberSearchRelevanceComparer
        /// uses it as the final tie-breaker, so equally relevant members keep list order.
        /// </summary>
        Dictionary<Member, int> _memberOriginalIndex = new Dictionary<Member, int>();

        private int _highlightedMemberIndex = -1;
        /// <summary>
        /// Index into the filtered, sorted view, or -1 for no highlight. Only SetHighlightedIndex
        /// changes it, always together with HighlightedMember.
        /// </summary>
        public int HighlightedMemberIndex
        {
            get
            {
                return _highlightedMemberIndex;
            }
            private set
            {
                SetProperty(ref _highlightedMemberIndex, value);
            }
        }

        private Member _highlightedMember;
        public Member HighlightedMember
        {
            get
            {
                return _highlightedMember;
            }
            private set
            {
                SetProperty(ref _highlightedMember, value);
            }
        }

        /// <summary>
        /// Computed on read; nothing in this class raises PropertyChanged for it.
        /// </summary>
        public bool HasMemberHighlight
        {
            get
            {
                return _highlightedMember != null;
            }
        }

        private List<TaxInvoice> _memberSellOnCreditHistorys = new List<TaxInvoice>();
        /// <summary>
        /// Outstanding invoices that LoadDataMemberByIdAsync returned for the selected member;
        /// SellOnCreditLogText reports their count.
        /// </summary>
        public List<TaxInvoice> MemberSellOnCreditHistorys
        {
            get
            {
                return _memberSellOnCreditHistorys;
            }
            set
            {
                SetProperty(ref _memberSellOnCreditHistorys, value);
            }
        }

        private string _sellOnCreditLogText;
        public string SellOnCreditLogText
        {
            get
            {
                return _sellOnCreditLogText;
            }
            set
            {
                SetProperty(ref _sellOnCreditLogText, value);
            }
        }

        private string _paymentLimitBalanceText;
        /// <summary>
        /// Cleared on each selection and filled only when the member's payment_limit is above 0.
        /// </summary>
        public string PaymentLimitBalanceText
        {
            get
            {
                return _paymentLimitBalanceText;
            }
            set
            {
                SetProperty(ref _paymentLimitBalanceText, value);
            }
        }

        private bool _isShowMemberTags;
        public bool isShowMemberTags
        {
            get
            {
                return _isShowMemberTags;
            }
            set
            {
                SetProperty(ref _isShowMemberTags, value);
            }
        }

        private string _searchMemberTagTextbox;
        /// <summary>
        /// Each change clears SelectedMemberTag and reapplies the tag filter.
        /// </summary>
        public string SearchMemberTagTextbox
        {
            get
            {
                return _searchMemberTagTextbox;
            }
            set
            {
                SetProperty(ref _searchMemberTagTextbox, value);
                OnFilterMemberTagChanged();
            }
        }

        private ObservableCollection<MemberTag> _memberTags;
        /// <summary>
        /// All tags loaded by LoadDataAsync; MemberTagListCollectionView filters them for the
        /// picker.
        /// </summary>
        public ObservableCollection<MemberTag> MemberTags
        {
            get
            {
                return _memberTags;
            }
            set
            {
                SetProperty(ref _memberTags, value);
            }
        }

        private ListCollectionView _memberTagListCollectionView;
        public ListCollectionView MemberTagListCollectionView
        {
            get
            {
                return _memberTagListCollectionView;
            }
            set
            {
                SetProperty(ref _memberTagListCollectionView, value);
            }
        }

        private ObservableCollection<MemberTag> _selectedMemberTagList;
        /// <summary>
        /// Tags chosen for the new member. OnSubmitCreateMemberAsync adds them to NewMember.tags
        /// and clears this list only after the server accepts the member.
        /// </summary>
        public ObservableCollection<MemberTag> SelectedMemberTagList
        {
            get
            {
                return _selectedMemberTagList;
            }
            set
            {
                SetProperty(ref _selectedMemberTagList, value);
            }
        }

        private MemberTag _selectedMemberTag;
        /// <summary>
        /// Picking a tag appends it to SelectedMemberTagList unless a tag with the same _id is
        /// already there, so repeated picks add nothing. The filter and delete paths reset this to
        /// null, so the same tag can be picked again and still run the setter.
        /// </summary>
        public MemberTag SelectedMemberTag
        {
            get
            {
                return _selectedMemberTag;
            }
            set
            {
                SetProperty(ref _selectedMemberTag, value);
                if (value != null)
                {
                    var index = SelectedMemberTagList.ToList().FindIndex(item => item._id.Equals(value._id));
                    if (index < 0)
                    {
                        SelectedMemberTagList.Add(value);
                    }

                }

            }
        }

        private PermissionData _permission;
        /// <summary>
        /// member_edit_access gates member creation through CheckPermission; a null Permission
        /// counts as no access.
        /// </summary>
        public PermissionData Permission
        {
            get
            {
                return _permission;
            }
            set
            {
                SetProperty(ref _permission, value);
            }
        }

        private SolveNorettings _solveNorettings;
        /// <summary>
        /// Shared settings object taken from Utility.Instance when the dialog opens. The setting
        /// setters here change it in place, write it back to Utility.Instance and persist the field
        /// to SQLite.
        /// </summary>
        public SolveNorettings SolveNorettings
        {
            get
            {
                return _solveNorettings;
            }
            set
            {
                SetProperty(ref _solveNorettings, value);
            }
        }

        private Button _confirmButton;
        /// <summary>
        /// Focus target of FocusConfirmButton. This and the three element properties below are not
        /// assigned anywhere in this class; the methods that use them expect them to be supplied.
        /// </summary>
        public Button ConfirmButton
        {
            get
            {
                return _confirmButton;
            }
            set
            {
                SetProperty(ref _confirmButton, value);
            }
        }

        private Button _hiddenButton;
        /// <summary>
        /// Receives a synthetic Click from CreateMemberSuccess and ChooseOrCreateMember.
        /// </summary>
        public Button HiddenButton
        {
            get
            {
                return _hiddenButton;
            }
            set
            {
                SetProperty(ref _hiddenButton, value);
            }
        }

        private TextBox _memberTextBox;
        /// <summary>
        /// Search text box; ClearSearchTextIfAny, FocusSearchBox and OnSearchByIDCard edit and
        /// focus it directly.
        /// </summary>
        public TextBox MemberTextBox
        {
            get
            {
                return _memberTextBox;
            }
            set
            {
                SetProperty(ref _memberTextBox, value);
            }
        }

        private ComboBox _memberComboBox;
        /// <summary>
        /// Search drop-down. Its IsDropDownOpen is set directly, and each call ignores a
        /// Win32Exception from doing so.
        /// </summary>
        public ComboBox MemberComboBox
        {
            get
            {
                return _memberComboBox;
            }
            set
            {
                SetProperty(ref _memberComboBox, value);
            }
        }

        private bool _isRequestZipcode;
        /// <summary>
        /// VerifyMemberAddressOption sets this true when the address section is on and the zipcode
        /// is blank.
        /// </summary>
        public bool isRequestZipcode
        {
            get
            {
                return _isRequestZipcode;
            }
            set
            {
                SetProperty(ref _isRequestZipcode, value);
            }
        }

        private bool _isEnableCloseOutside;
        /// <summary>
        /// Turned off by ShowLoading, ShowAlertMessage and the create-success dialog, and turned on
        /// for the reader-status dialogs.
        /// </summary>
        public bool isEnableCloseOutside
        {
            get
            {
                return _isEnableCloseOutside;
            }
            set
            {
                SetProperty(ref _isEnableCloseOutside, value);
            }
        }

        private bool _isIDCardReaderConnected;
        /// <summary>
        /// Tracks the PC/SC device monitor: true once a reader is found or attached, false when one
        /// is detached.
        /// </summary>
        public bool IsIDCardReaderConnected
        {
            get
            {
                return _isIDCardReaderConnected;
            }
            set
            {
                SetProperty(ref _isIDCardReaderConnected, value);
            }
        }

        private PersonalPhoto _idCardInfo;
        /// <summary>
        /// Last card read by ChooseOrCreateMember. It is cleared on card insertion or removal, on
        /// reader detach, and after a selection made with clearIdCard.
        /// </summary>
        public PersonalPhoto IdCardInfo
        {
            get
            {
                return _idCardInfo;
            }
            set
            {
                SetProperty(ref _idCardInfo, value);
            }
        }

        private bool _canAddNewMember;
        /// <summary>
        /// True when the last card's CitizenID matches no member's id_card; CreateMemberSuccess
        /// resets it.
        /// </summary>
        public bool CanAddNewMember
        {
            get
            {
                return _canAddNewMember;
            }
            set
            {
                SetProperty(ref _canAddNewMember, value);
            }
        }

        private bool _isContinueAddMember;

        public bool IsContinueAddMember
        {
            get
            {
                return _isContinueAddMember;
            }
            set
            {
                SetProperty(ref _isContinueAddMember, value);
            }
        }

        private EcommerceUser _ecommerceUser;
        /// <summary>
        /// Filled from the NewMember dialog parameter. When present, the dialog opens on tab 1
        /// prefilled from it, and selections that skip the invoice check confirm at once.
        /// </summary>
        public EcommerceUser EcommerceUser
        {
            get
            {
                return _ecommerceUser;
            }
            set
            {
                SetProperty(ref _ecommerceUser, value);
            }
        }

        private Shop _shopSetting;
        /// <summary>
        /// Shop options passed in by the caller; enable_auto_member and
        /// enable_required_member_phone are read from it.
        /// </summary>
        public Shop ShopSetting
        {
            get
            {
                return _shopSetting;
            }
            set
            {
                SetProperty(ref _shopSetting, value);
            }
        }

        private bool _isHideDecimalButton;
        public bool isHideDecimalButton
        {
            get
            {
                return _isHideDecimalButton;
            }
            set
            {
                SetProperty(ref _isHideDecimalButton, value);
            }
        }

        private bool _isKioskMode;
        /// <summary>
        /// In kiosk mode, tab 0 runs the phone keypad flow and every tab assignment reloads create
        /// data. Selections also confirm at once, and the dialog closes right after a registration.
        /// </summary>
        public bool isKioskMode
        {
            get
            {
                return _isKioskMode;
            }
            set
            {
                SetProperty(ref _isKioskMode, value);
            }
        }

        private bool _allowRegisterMemberOnlyPhone;
        /// <summary>
        /// Saved on every assignment, including the copy OnDialogOpened makes. When it is true,
        /// submitting needs a phone of at least 10 characters, uses it as the first name and skips
        /// the four Verify checks.
        /// </summary>
        public bool allowRegisterMemberOnlyPhone
        {
            get
            {
                return _allowRegisterMemberOnlyPhone;
            }
            set
            {
                SetProperty(ref _allowRegisterMemberOnlyPhone, value);
                SaveAllowRegisterMemberOnlyPhoneSetting(value);
            }
        }

        /// <summary>
        /// Same sequence as SaveStatusSetting but without analytics; exceptions are caught without
        /// an alert.
        /// </summary>
        private async void SaveAllowRegisterMemberOnlyPhoneSetting(bool value)
        {
            try
            {
                SolveNorettings.allowRegisterMemberOnlyPhone = value;
                Utility.Instance.SolveNorettings = SolveNorettings;
                await SQLiteHelper.Instance.UpdateField("allowRegisterMemberOnlyPhone", value);
            }
            catch (Exception)
            {
            }
        }

        public DelegateCommand ToggleAddMoreCommand { get; private set; }

        public DelegateCommand OnToggleShowingAddressCommand { get; private set; }

        public DelegateCommand OnToggleShowingLevelPriceAndPointCommand { get; private set; }

        public DelegateCommand OnToggleShowingCompanyPanelCommand { get; private set; }
        public DelegateCommand OnToggleShowingCreditPanelCommand { get; private set; }

        public DelegateCommand SubmitCreateMemberCommand { get; private set; }

        public DelegateCommand<object> SelectedMemberCommand { get; private set; }
        public DelegateCommand<object> ShowMemberDetailCommand { get; private set; }
        public DelegateCommand ConfirmSelectedMemberCommand { get; private set; }

        public DelegateCommand CheckMemberTransactionCommand { get; private set; }
        public DelegateCommand CheckMemberCreditHistoryCommand { get; private set; }

        public DelegateCommand ClearSearchTextCommand { get; private set; }
        public DelegateCommand RestoreLastDataCommand { get; private set; }

        public DelegateCommand ToggleOpenMemberViewAutomaticCommand { get; private set; }

        public DelegateCommand UseBaseDataAddressCommand { get; private set; }

        public DelegateCommand FetchTaxpayerCommand { get; private set; }

        public DelegateCommand<string> SelectedTabsCommand { get; private set; }

        public DelegateCommand<MemberTag> DeleteMemberTagCommand { get; private set; }

        public DelegateCommand SubmitSettingsMemberCommand { get; private set; }

        public DelegateCommand AddressSuggestCommand { get; private set; }

        public DelegateCommand SearchByIDCardCommand { get; private set; }

        public DelegateCommand CheckConnectionIDCardReaderCommand { get; set; }

        public DelegateCommand AddNewMemberCommand { get; set; }

        public DelegateCommand<KeyEventArgs> KeyDownEventCommand { get; private set; }

        private readonly IDialogService _dialogService;
        IShopsRepository _repository;
        /// <summary>
        /// _deviceMonitor, _cardMonitor and _cardReader are created only by StartSmartCardReader
        /// when the ID-card setting is on, so every teardown path checks them for null.
        /// </summary>
        IDeviceMonitor _deviceMonitor;
        ISCardMonitor _cardMonitor;
        ThaiNationalIDCardReader _cardReader;

        private DelegateCommand _dateOfBirthCommand;
        public DelegateCommand DateOfBirthCommand =>
            _dateOfBirthCommand ?? (_dateOfBirthCommand = new DelegateCommand(ExecuteDateOfBirthCommand));

        /// <summary>
        /// Opens the calendar dialog at the current date of birth. An OK result goes back through
        /// DateOfBirth, which also updates NewMember.
        /// </summary>
        void ExecuteDateOfBirthCommand()
        {
            var parameter = new DialogParameters();
            parameter.Add("CurrentDate", DateOfBirth);

            _dialogService.ShowDialogSafe("CalendarView", parameter, r => {
                if (r.Result == ButtonResult.OK)
                {
                    try
                    {
                        var date = r.Parameters.GetValue<System.DateTime>("CurrentDate");
                        DateOfBirth = date;
                    }
                    catch (Exception ex)
                    {
                        ShowAlertMessage(ex.Message, "DialogConfirmErrorCommonTitle".Translate());
                    }
                }
            });
        }

        private DelegateCommand _searchMemberByPhoneNumberCommand;
        /// <summary>
        /// Can run only when PhoneNumberSearch is exactly 10 characters. The keypad and Back paths
        /// call RaiseCanExecuteChanged after each change.
        /// </summary>
        public DelegateCommand SearchMemberByPhoneNumberCommand =>
            _searchMemberByPhoneNumberCommand ?? (_searchMemberByPhoneNumberCommand = new DelegateCommand(OnSearchMemberByPhoneNumberCommand, OnCanSearchMemberByPhoneNumber));

        private DelegateCommand _backCommand;
        public DelegateCommand BackCommand =>
            _backCommand ?? (_backCommand = new DelegateCommand(OnBackCommand));


        private DelegateCommand<string> _clickNumpadCommand;
        public DelegateCommand<string> ClickNumpadCommand =>
            _clickNumpadCommand ?? (_clickNumpadCommand = new DelegateCommand<string>(OnClickNumpad));

        private DelegateCommand _removeNumpadCommand;
        public DelegateCommand RemoveNumpadCommand =>
            _removeNumpadCommand ?? (_removeNumpadCommand = new DelegateCommand(OnRemoveNumpad));

        private DelegateCommand _clearPhoneNumberCommand;
        public DelegateCommand ClearPhoneNumberCommand =>
            _clearPhoneNumberCommand ?? (_clearPhoneNumberCommand = new DelegateCommand(OnClearPhoneNumberCommand));

        private DelegateCommand _openPhoneNumpadCommand;
        public DelegateCommand OpenPhoneNumpadCommand =>
            _openPhoneNumpadCommand ?? (_openPhoneNumpadCommand = new DelegateCommand(OnOpenPhoneNumpad));

        private DelegateCommand _openSearchNumpadCommand;
        public DelegateCommand OpenSearchNumpadCommand =>
            _openSearchNumpadCommand ?? (_openSearchNumpadCommand = new DelegateCommand(OnOpenSearchNumpad));

        private DelegateCommand _refreshMemberListCommand;
        /// <summary>
        /// Refresh is throttled inside OnRefreshMemberListAsync rather than through a can-execute
        /// check, so the command stays enabled during the cooldown.
        /// </summary>
        public DelegateCommand RefreshMemberListCommand => _refreshMemberListCommand ??
            (_refreshMemberListCommand = new DelegateCommand(async () => await OnRefreshMemberListAsync()));


        /// <summary>
        /// Searches by phone on a numeric pad. OK turns on Utility.autoOpenMemberPhonePad, so the
        /// pad reopens with the next member dialog, and any other result turns it off. The number
        /// must equal a member's phone exactly, so "0812" does not find "0812345678".
        /// </summary>
        void OnOpenSearchNumpad()
        {
            var parameter = new DialogParameters();
            parameter.Add("Title", "CustomerNameAndNumber".Translate());

            _dialogService.ShowDialogSafe("PhonePadView", parameter, async r => {
                if (r.Result == ButtonResult.OK)
                {
                    Utility.Instance.autoOpenMemberPhonePad = true;
                    var numpadValue = r.Parameters.GetValue<string>("TextNumpad");
                    if (!string.IsNullOrEmpty(numpadValue))
                    {

                        var memberFoundPhonenumber = MemberList.Where(member => member.phonenumber.ValueOrDefault().Equals(numpadValue)).FirstOrDefault();
                        if (memberFoundPhonenumber != null)
                        {
                            await OnSelectedMemberAsync(memberFoundPhonenumber, true, false);
                        }
                        else
                        {
                            ShowAlertMessage("MemberNotFoundWithPhoneNumber".Translate() + " (" + numpadValue + ")", "DialogConfirmErrorCommonTitle".Translate());
                        }
                    }

                }
                else
                {
                    Utility.Instance.autoOpenMemberPhonePad = false;
                }
            });
        }

        /// <summary>
        /// Fills NewMember.phonenumber from the pad and submits at once; in phone-only mode that is
        /// the whole registration.
        /// </summary>
        void OnOpenPhoneNumpad()
        {
            var parameter = new DialogParameters();
            parameter.Add("Title", "CustomerNumber".Translate());

            _dialogService.ShowDialogSafe("PhonePadView", parameter, async r => {
                if (r.Result == ButtonResult.OK)
                {
                    var numpadValue = r.Parameters.GetValue<string>("TextNumpad");
                    if (!string.IsNullOrEmpty(numpadValue))
                    {
                        NewMember.phonenumber = numpadValue;
                        await OnSubmitCreateMemberAsync();
                    }
                }
            });
        }

        private DelegateCommand _closeDialogCommand;
        public DelegateCommand CloseDialogCommand =>
            _closeDialogCommand ?? (_closeDialogCommand = new DelegateCommand(OnCloseDialogCommand));


        /// <summary>
        /// The caller receives Cancel with no parameters.
        /// </summary>
        void OnCloseDialogCommand()
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }


        private DelegateCommand<string> _changeMemberSearchStatusCommand;
        public DelegateCommand<string> ChangeMemberSearchStatusCommand =>
            _changeMemberSearchStatusCommand ?? (_changeMemberSearchStatusCommand = new DelegateCommand<string>(ExecuteChangeMemberSearchStatusCommand));

        /// <summary>
        /// Lets the view set the kiosk state directly. The states used in this class are "",
        /// "register", "found" and "not_found".
        /// </summary>
        void ExecuteChangeMemberSearchStatusCommand(string parameter)
        {
            MemberSearchStatus = parameter;
        }

        private string _phoneNumberSearch = "";
        /// <summary>
        /// Kiosk keypad input, capped at 10 characters by OnClickNumpad.
        /// </summary>
        public string PhoneNumberSearch
        {
            get
            {
                return _phoneNumberSearch;
            }
            set
            {
                SetProperty(ref _phoneNumberSearch, value);
                SearchMemberByPhoneNumberCommand?.RaiseCanExecuteChanged();
            }
        }


        private string _memberSearchStatus = "";
        public string MemberSearchStatus
        {
            get
            {
                return _memberSearchStatus;
            }
            set
            {
                SetProperty(ref _memberSearchStatus, value);
            }
        }

        /// <summary>
        /// Token for the phone-entry subscription made in the constructor; OnDialogClosed needs it
        /// to unsubscribe.
        /// </summary>
        public SubscriptionToken SOLVENORhowMemberEnterSubscribe { get; set; }
        /// <summary>
        /// Builds every command and wires the event-aggregator subscription and the network
        /// listener. Member data, settings and card readers wait for OnDialogOpened.
        /// </summary>
        public MemberViewModel(IEventAggregator ea, IShopsRepository repository, IDialogService dialogService)
        {
            _ea = ea;
            _realmManager = new RealmManager();
            _repository = repository;
            _dialogService = dialogService;
            Permission = PermissionHelper.Instance.permission;
            MemberList = new ObservableCollection<Member>();

            MemberTags = new ObservableCollection<MemberTag>();
            SelectedMemberTagList = new ObservableCollection<MemberTag>();
            MemberSellOnCreditHistorys = new List<TaxInvoice>();
            SelectedMemberCommand = new DelegateCommand<object>(async (object member) =>
            {
                await OnSelectedMemberAsync(member, true, true);
            });

            ShowMemberDetailCommand = new DelegateCommand<object>(async (object member) =>
            {
                await OnShowMemberDetailAsync(member);
            });

            SubmitCreateMemberCommand = new DelegateCommand(async () =>
            {
                await OnSubmitCreateMemberAsync();
            }, OnCanSubmitCreateMember);
            ToggleAddMoreCommand = new DelegateCommand(OnToggleAddMore);
            OnToggleShowingAddressCommand = new DelegateCommand(OnToggleShowingAddress);
            OnToggleShowingLevelPriceAndPointCommand = new DelegateCommand(OnToggleShowingLevelPriceAndPoint);
            OnToggleShowingCompanyPanelCommand = new DelegateCommand(OnToggleShowingCompanyPanel);
            OnToggleShowingCreditPanelCommand = new DelegateCommand(OnToggleShowingCreditPanel);
            ConfirmSelectedMemberCommand = new DelegateCommand(OnConfirmSelectedMember);
            CheckMemberTransactionCommand = new DelegateCommand(OnCheckMemberTransactionCommand);
            CheckMemberCreditHistoryCommand = new DelegateCommand(OnCheckMemberCreditHistoryCommand);

            SearchByIDCardCommand = new DelegateCommand(OnSearchByIDCard);
            CheckConnectionIDCardReaderCommand = new DelegateCommand(OnCheckConnectionIDCardReader);
            AddNewMemberCommand = new DelegateCommand(OnAddNewMember);
            ClearSearchTextCommand = new DelegateCommand(OnClearSearchText);
            RestoreLastDataCommand = new DelegateCommand(OnRestoreMemberAddressPrevious);
            ToggleOpenMemberViewAutomaticCommand = new DelegateCommand(OnToggleEnableOpenMemberViewAutomatic);
            UseBaseDataAddressCommand = new DelegateCommand(OnCopyMemberAddressToCompanyAddress);
            // ObservesProperty re-checks can-execute whenever any of these three properties
            // changes. Tax-ID and country edits reach it through RefreshTaxIdFormatHint instead.
            FetchTaxpayerCommand = new DelegateCommand(async () => await OnFetchTaxpayerAsync(), OnCanFetchTaxpayer)
                .ObservesProperty(() => isOnline)
                .ObservesProperty(() => IsTaxpayerBusy)
                .ObservesProperty(() => IsTaxpayerCoolingDown);
            SelectedTabsCommand = new DelegateCommand<string>(OnSelectedTabs);
            DeleteMemberTagCommand = new DelegateCommand<MemberTag>(OnDeleteMemberTag);
            SubmitSettingsMemberCommand = new DelegateCommand(OnSubmitSettingsMember);
            AddressSuggestCommand = new DelegateCommand(OnAddressSuggest);
            KeyDownEventCommand = new DelegateCommand<KeyEventArgs>(KeyDownEventHandler);

            // OnSearchByEnterPhoneNumber matches the phone numbers published on this event.
            SOLVENORhowMemberEnterSubscribe = _ea.GetEvent<SOLVENORhowMemberEnterReceiveEvent>().Subscribe(OnSearchByEnterPhoneNumber);

            isOnline = DetectedConnectInternet.IsConnectedToInternet();
            NetworkChange.NetworkAvailabilityChanged += NetworkChange_NetworkAvailabilityChanged;

            // Starts empty; SearchMemberByScanCode fills it one key at a time.
            Barcode = new List<char>();

        }

        /// <summary>
        /// Kiosk keypad action. In the register state with 10 digits, it builds a member whose
        /// first name and phone are the number and submits it. Otherwise it looks the number up and
        /// either selects that member or moves to not_found.
        /// </summary>
        private async void OnSearchMemberByPhoneNumberCommand()
        {
            try
            {
                if (MemberSearchStatus.Equals("register") && !string.IsNullOrWhiteSpace(PhoneNumberSearch) && PhoneNumberSearch.Length == 10)
                {
                    NewMember.firstname = PhoneNumberSearch;
                    NewMember.phonenumber = PhoneNumberSearch;
                    NewMember.sex = "no_gender";
                    // With two or more member types, the first type and the first price level (the
                    // normal-price entry) are used. With fewer, the form's current values stay.
                    if (MemberTypeList.Count >= 2)
                    {
                        NewMember.type = MemberTypeList[0];
                        SelectedPriceLevel = PriceLevelList[0];
                    }
                    await OnSubmitCreateMemberAsync();
                    return;
                }

                var memberFoundPhonenumber = MemberList.Where(member => member.phonenumber.ValueOrDefault().Equals(PhoneNumberSearch)).FirstOrDefault();
                if (memberFoundPhonenumber != null)
                {
                    MemberSearchStatus = "found";
                    await OnSelectedMemberAsync(memberFoundPhonenumber, true, false);
                }
                else
                {
                    MemberSearchStatus = "not_found";
                }
            }
            catch (Exception)
            {
                // Any failure returns the kiosk to its start state.
                this.MemberSearchStatus = "";
            }

        }

        private bool OnCanSearchMemberByPhoneNumber()
        {
            return PhoneNumberSearch != null && PhoneNumberSearch.Length == 10;
        }

        void OnBackCommand()
        {
            this.PhoneNumberSearch = "";
            this.MemberSearchStatus = "";
            this.SelectedMember = null;
            SearchMemberByPhoneNumberCommand?.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Appends a digit until 10 characters are reached and ignores the rest. With "081234567",
        /// one more key makes 10 characters and every later key is dropped.
        /// </summary>
        private void OnClickNumpad(string keyContent)
        {
            if (string.IsNullOrWhiteSpace(keyContent)) return;
            if (this.PhoneNumberSearch.Length < 10)
            {
                this.PhoneNumberSearch += keyContent;
            }
            SearchMemberByPhoneNumberCommand?.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Removes the last character; on an empty number only the can-execute check is refreshed.
        /// </summary>
        private void OnRemoveNumpad()
        {
            if (this.PhoneNumberSearch.Length > 0)
            {
                this.PhoneNumberSearch = this.PhoneNumberSearch.Remove(this.PhoneNumberSearch.Length - 1);
            }
            SearchMemberByPhoneNumberCommand?.RaiseCanExecuteChanged();
        }

        private void OnClearPhoneNumberCommand()
        {
            this.PhoneNumberSearch = "";
            SearchMemberByPhoneNumberCommand?.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// With no reader connected, it shows the insert-card dialog, and that dialog's bool result
        /// chooses which help page opens in the browser. With a reader, it shows a success notice.
        /// Errors are ignored.
        /// </summary>
        private async void OnCheckConnectionIDCardReader()
        {
            try
            {
                isLoading = false;
                if (!IsIDCardReaderConnected)
                {
                    var ContentDialog = new PleaseInsertIDCardDialogView()
                    {
                        DataContext = new PleaseInsertIDCardDialogViewModel()
                    };

                    this.isEnableCloseOutside = true;
                    // DialogHost.Show throws on a host that already shows a dialog, so any open
                    // dialog is closed first.
                    DialogHost.CloseDialogCommand.Execute(null, null);
                    var result = await DialogHost.Show(ContentDialog, MEMBER_DIALOG_HOST);
                    if (result is bool)
                    {
                        var isOpenBuyURL = (bool)result;
                        if (isOpenBuyURL)
                        {
                            Utility.OpenUrl("https://www.store.example/accessory#ID-Reader");
                        }
                        else
                        {
                            Utility.OpenUrl("https://www.youtube.com/watch?v=QgbHWDuHdUE");
                        }

                    }
                }
                else
                {
                    var ContentDialog = new SuccessDialogView()
                    {
                        DataContext = new SuccessDialogViewModel()
                        {
                            ContentText = "เชื่อมต่อเครื่องอ่านบัตรสำเร็จ"
                        }
                    };

                    this.isEnableCloseOutside = true;
                    DialogHost.CloseDialogCommand.Execute(null, null);
                    var result = await DialogHost.Show(ContentDialog, MEMBER_DIALOG_HOST);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Sends AddressSuggest to the address parser and fills the personal address. Each isUse
        /// flag is set before the matching Selected assignment, so that setter keeps the lists
        /// loaded here. The loads are awaited, so the lookups below see the new items. Blank parsed
        /// address or zipcode values leave the current ones.
        /// </summary>
        private async void OnAddressSuggest()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(AddressSuggest)) return;

                ShowLoading();
                var autoFillAddress = await _repository.UtilityAddressParserAsync(AddressSuggest);

                if (!string.IsNullOrWhiteSpace(autoFillAddress.address))
                {
                    this.NewMember.address = autoFillAddress.address;
                }

                if (!string.IsNullOrWhiteSpace(autoFillAddress.zipcode))
                {
                    this.NewMember.zipcode = autoFillAddress.zipcode;
                }

                if (autoFillAddress.country != null)
                {
                    isUseProvinceLatest = true;
                    // When the parsed country is not in CountryList this assigns null, which
                    // leaves isUseProvinceLatest set for the next country change.
                    this.SelectedCountry = this.CountryList.Where(country => country._id.Equals(autoFillAddress.country._id)).FirstOrDefault();
                }

                if (autoFillAddress.province != null)
                {
                    isUseDistrictLatest = true;
                    var province_latest = this.ProvinceList.Where(province => province._id.Equals(autoFillAddress.province._id)).FirstOrDefault();
                    // A province missing from the current list triggers a reload of provinces for
                    // SelectedCountry before matching again.
                    if (province_latest == null)
                    {
                        await LoadProvince(this.SelectedCountry);
                        this.SelectedProvince = this.ProvinceList.Where(province => province._id.Equals(autoFillAddress.province._id)).FirstOrDefault();
                    }
                    else
                    {
                        this.SelectedProvince = province_latest;
                    }


                    if (autoFillAddress.district != null)
                    {
                        isUseSubDistrictLatest = true;
                        // The province setter skipped its own district load because of the flag,
                        // so districts are loaded and awaited here. The district is then set with
                        // isUseSubDistrictLatest, so the parsed zipcode is not blanked.
                        await LoadDistrict(this.SelectedProvince);
                        this.SelectedDistrict = this.DistrictList.Where(district => district._id.Equals(autoFillAddress.district._id)).FirstOrDefault();

                        if (autoFillAddress.sub_district != null)
                        {
                            // Sub-districts are loaded explicitly for the same reason, and
                            // choosing one writes its ZIP_CODE over the parsed zipcode.
                            await LoadSubDistrict(this.SelectedDistrict);
                            this.SelectedSubDistrict = this.SubDistrictList.Where(subDistrict => subDistrict._id.Equals(autoFillAddress.sub_district._id)).FirstOrDefault();
                        }
                    }
                }

                HideLoading();
            }
            catch (Exception ex)
            {
                HideLoading();
                ShowAlertMessage(ex.Message, "DialogConfirmErrorCommonTitle".Translate());
            }
        }

        /// <summary>
        /// Handles phone numbers published through SOLVENORhowMemberEnterReceiveEvent. A member
        /// with exactly that phone is selected without auto-confirm; with no match, a memberEnter
        /// activity is published back. Errors are ignored.
        /// </summary>
        private async void OnSearchByEnterPhoneNumber(string tel)
        {
            try
            {
                var memberFoundPhonenumber = MemberList.Where(member => member.phonenumber.Equals(tel)).FirstOrDefault();
                if (memberFoundPhonenumber != null)
                {
                    await OnSelectedMemberAsync(memberFoundPhonenumber, true, false);
                }
                else
                {
                    PublishSOLVENORhowMemberEnterActivity();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Payload sent when an entered phone matches no member.
        /// </summary>
        private void PublishSOLVENORhowMemberEnterActivity()
        {
            var _enterData = new SolveNorhowActivityMemberEnter()
            {
                version = 1,
                interactive = true,
                activity = "memberEnter",
            };

            _ea.GetEvent<SOLVENORhowMemberEnterSentEvent>().Publish(_enterData);
        }

        /// <summary>
        /// Removes the tag with the same _id from the chosen list, then resets SelectedMemberTag so
        /// that picking that tag again runs the setter.
        /// </summary>
        private void OnDeleteMemberTag(MemberTag memberTag)
        {
            if (memberTag != null)
            {
                var index = SelectedMemberTagList.ToList().FindIndex(item => item._id.Equals(memberTag._id));
                SelectedMemberTagList.RemoveAt(index);
                SelectedMemberTag = null;
            }
        }


        /// <summary>
        /// Assigning a new Predicate makes the view refilter with the current search text.
        /// </summary>
        private void OnFilterMemberTagChanged()
        {
            SelectedMemberTag = null;
            if (MemberTagListCollectionView != null)
            {
                MemberTagListCollectionView.Filter = new Predicate<object>(ContainsMemberTag);
            }
        }

        /// <summary>
        /// Case-insensitive substring match on the tag name; a blank search shows every tag.
        /// </summary>
        bool ContainsMemberTag(object e)
        {
            var member = (MemberTag)e;

            if (string.IsNullOrWhiteSpace(SearchMemberTagTextbox) || SearchMemberTagTextbox.Length == 0)
            {
                return true;
            }

            return member.name.ToLower().Contains(SearchMemberTagTextbox.ToLower());
        }

        /// <summary>
        /// The tab index arrives as a string. Comparing first avoids the reload that the setter
        /// starts even for an unchanged value.
        /// </summary>
        void OnSelectedTabs(string index)
        {
            if (this.SelectedTabIndex != int.Parse(index))
            {
                this.SelectedTabIndex = int.Parse(index);

            }
        }
        /// <summary>
        /// Prepares tab 1. It hides the optional panels, loads the lookup lists and tags, and
        /// starts a fresh NewMember. It then prefills that member from EcommerceUser or, when
        /// IsContinueAddMember is set, from the ID card. Any exception hides the loading state and
        /// shows the message.
        /// </summary>
        async Task LoadDataAsync()
        {
            try
            {
                ShowLoading();
                isShowingAddress = false;
                isShowingCompanyPanel = false;
                isShowingCreditPanel = false;
                var item = await _repository.LoadDataForCreateMemberAsync();
                var memberTags = await _repository.LoadMemberTagListAsync();
                this.MemberTags = new ObservableCollection<MemberTag>(memberTags);
                this.MemberTagListCollectionView = new ListCollectionView(this.MemberTags);
                CountryList = new ObservableCollection<Country>(item.country);
                ProvinceList = new ObservableCollection<Province>(item.province);
                CompanyProvinceList = new ObservableCollection<Province>(item.province);
                MemberTypeList = new ObservableCollection<MemberType>(item.type);
                PriceLevelList = new ObservableCollection<PriceLevel>(item.price_level);
                // Normal-price entry with _id "0", so a new member's price_level of "0" and a null
                // SelectedPriceLevel both point at it.
                PriceLevelList.Insert(0, new PriceLevel { _id = "0", index = 0, name = "ราคาปกติ" });

                // Set after the lists and before every setter below, since those setters write
                // into it. The new instance also resets the taxpayer lookup.
                this.NewMember = new Member { price_level = "0", lastname = "" };
                // The date of birth starts at the current UTC time until the calendar or an ID
                // card sets it.
                DateOfBirth = System.DateTime.UtcNow;

                if (EcommerceUser != null)
                {
                    NewMember.firstname = EcommerceUser.firstname;
                    NewMember.lastname = EcommerceUser.lastname;
                    NewMember.phonenumber = EcommerceUser.phonenumber;
                    SelectedSexIndex = GetIndexSexList(EcommerceUser.sex);
                    isAddMore = true;

                    if (!string.IsNullOrWhiteSpace(EcommerceUser.address))
                    {
                        isShowingAddress = true;
                        NewMember.address_status = isShowingAddress;
                        NewMember.address = EcommerceUser.address;

                        // With a country present, the flags make the setters keep the lists loaded
                        // here. Those are the province list from the combined load and the
                        // districts and sub-districts fetched for the user's own ids.
                        if (EcommerceUser.country != null)
                        {
                            isUseProvinceLatest = true;
                            SelectedCountry = CountryList.Where(country => country._id.Equals(EcommerceUser.country._id)).FirstOrDefault();

                            isUseDistrictLatest = true;
                            SelectedProvince = ProvinceList.Where(provice => provice._id.Equals(EcommerceUser.province._id)).FirstOrDefault();
                            NewMember.province_other = EcommerceUser.province_other;

                            isUseSubDistrictLatest = true;
                            var districts = await _repository.LoadDistrictListAsync(EcommerceUser.province._id);
                            this.DistrictList = new ObservableCollection<District>(districts);
                            this.SelectedDistrict = this.DistrictList.Where(district => district._id.Equals(EcommerceUser.district._id)).FirstOrDefault();

                            if (EcommerceUser.district != null && EcommerceUser.sub_district != null)
                            {
                                var sub_districts = await _repository.LoadSubDistrictByDistrictIdAsync(EcommerceUser.district._id);
                                this.SubDistrictList = new ObservableCollection<SubDistrict>(sub_districts);
                                this.SelectedSubDistrict = this.SubDistrictList.Where(subDistrict => subDistrict._id.Equals(EcommerceUser.sub_district._id)).FirstOrDefault();
                            }
                        }
                        else if (CountryList.Count > 0)
                        {
                            SelectedCountry = CountryList[0];
                            SelectedCompanyCountry = CountryList[0];
                        }
                    }
                    else
                    {
                        if (CountryList.Count > 0)
                        {
                            SelectedCountry = CountryList[0];
                            SelectedCompanyCountry = CountryList[0];
                        }
                    }

                    // The e-commerce zipcode is used only when no sub-district was given, because
                    // a selected sub-district writes its own ZIP_CODE.
                    if (EcommerceUser.sub_district == null)
                    {
                        NewMember.zipcode = EcommerceUser.zipcode;
                    }

                    NewMember.email = EcommerceUser.email;

                    if (ShopSetting != null)
                    {
                        // Each assignment rewrites NewMember.type through
                        // OnToggleShowingLevelPriceAndPoint.
                        isShowingLevelPriceAndPoint = ShopSetting.enable_auto_member;
                    }
                }
                else
                {
                    if (CountryList.Count > 0)
                    {
                        // When continuing from an ID card, the country is left to the card's
                        // address suggestion, which OnCopyDataFromIDCard runs.
                        if (!IsContinueAddMember)
                        {
                            SelectedCountry = CountryList[0];
                            SelectedCompanyCountry = CountryList[0];
                        }
                    }
                    if (ShopSetting != null)
                    {
                        isShowingLevelPriceAndPoint = ShopSetting.enable_auto_member;
                    }

                    // Resets sex to no_gender and clears any district choices left from an earlier
                    // form.
                    SelectedSexIndex = 0;
                    SelectedDistrict = null;
                    SelectedCompanyDistrict = null;
                }

                // OnCopyDataFromIDCard acts only on tab 1 and only with card data present.
                if (IsContinueAddMember)
                {
                    OnCopyDataFromIDCard();
                }

                HideLoading();

            }
            catch (Exception ex)
            {
                HideLoading();
                ShowAlertMessage(ex.Message, "DialogConfirmErrorCommonTitle".Translate());
            }
        }

        /// <summary>
        /// Reverse of the SelectedSexIndex mapping: any value other than no_gender or male gives 2,
        /// the female index.
        /// </summary>
        private int GetIndexSexList(string sex)
        {
            if (sex.Equals("no_gender")) return 0;
            if (sex.Equals("male")) return 1;
            return 2;
        }
        /// <summary>
        /// Returns a Task so OnAddressSuggest can await it; the SelectedCountry setter does not.
        /// For any country other than countryThai, it shows province_other and sets
        /// NewMember.province straight to the "Other" entry, bypassing SelectedProvince so no
        /// districts load. A list without "Other" leaves province null.
        /// </summary>
        async Task LoadProvince(Country country)
        {
            try
            {
                ShowLoading();
                var items = await _repository.LoadProvinceByIdAsync(country._id);

                if (!country._id.Equals(countryThai))
                {
                    isShowProviceOther = true;
                    NewMember.province = items.Where(provice => provice.PROVINCE_NAME_EN.Equals("Other")).FirstOrDefault();
                }
                else
                {
                    isShowProviceOther = false;
                }

                this.ProvinceList = new ObservableCollection<Province>(items);

                HideLoading();
            }
            catch (Exception ex)
            {
                HideLoading();
                ShowAlertMessage(ex.Message, "DialogConfirmErrorCommonTitle".Translate());
            }
        }

        /// <summary>
        /// Company version of LoadProvince. Being async void, it cannot be awaited, so the copy and
        /// taxpayer paths assign CompanyProvinceList themselves and skip this method through
        /// isUseProvinceMemberAddress.
        /// </summary>
        async void LoadCompanyProvince(Country country)
        {
            try
            {
                ShowLoading();
                var items = await _repository.LoadProvinceByIdAsync(country._id);

                if (!country._id.Equals(countryThai))
                {
                    isShowCompanyProviceOther = true;
                    NewMember.company_province = items.Where(provice => provice.PROVINCE_NAME_EN.Equals("Other")).FirstOrDefault();


                }
                else
                {
                    isShowCompanyProviceOther = false;
                }

                this.CompanyProvinceList = new ObservableCollection<Province>(items);

                HideLoading();
            }
            catch (Exception ex)
            {
                HideLoading();
                ShowAlertMessage(ex.Message, "DialogConfirmErrorCommonTitle".Translate());
            }
        }

        /// <summary>
        /// Loads the districts of one province and replaces DistrictList; a failure leaves the old
        /// list and shows an alert. The three loaders below follow the same pattern.
        /// </summary>
        async Task LoadDistrict(Province province)
        {
            try
            {
                ShowLoading();
                var items = await _repository.LoadDistrictListAsync(province._id);
                this.DistrictList = new ObservableCollection<District>(items);
                HideLoading();
            }
            catch (Exception ex)
            {
                HideLoading();
                ShowAlertMessage(ex.Message, "DialogConfirmErrorCommonTitle".Translate());
            }
        }

        async Task LoadCompanyDistrict(Province value)
        {
            try
            {
                ShowLoading();
                var items = await _repository.LoadDistrictListAsync(value._id);
                this.DistrictCompanyList = new ObservableCollection<District>(items);
                HideLoading();
            }
            catch (Exception ex)
            {
                HideLoading();
                ShowAlertMessage(ex.Message, "DialogConfirmErrorCommonTitle".Translate());
            }
        }

        async Task LoadSubDistrict(District district)
        {
            try
            {
                ShowLoading();
                var items = await _repository.LoadSubDistrictByDistrictIdAsync(district._id);
                this.SubDistrictList = new ObservableCollection<SubDistrict>(items);
                HideLoading();
            }
            catch (Exception ex)
            {
                HideLoading();
                ShowAlertMessage(ex.Message, "DialogConfirmErrorCommonTitle".Translate());
            }
        }

        async Task LoadCompanySubDistrict(District district)
        {
            try
            {
                ShowLoading();
                var items = await _repository.LoadSubDistrictByDistrictIdAsync(district._id);
                this.SubDistrictCompanyList = new ObservableCollection<SubDistrict>(items);
                HideLoading();
            }
            catch (Exception ex)
            {
                HideLoading();
                ShowAlertMessage(ex.Message, "DialogConfirmErrorCommonTitle".Translate());
            }
        }

        /// <summary>
        /// Restores the address of the last member saved by CreateMemberSuccess. The cached
        /// province, district and sub-district lists replace the current ones first, so the id
        /// lookups below find their items. The isUse flags keep the setters from reloading over
        /// them. Nothing is restored when that member had no address saved.
        /// </summary>
        void OnRestoreMemberAddressPrevious()
        {
            try
            {
                var memberLatest = _realmManager.GetMemberLatest();
                var subDistrictLatest = _realmManager.GetSubDistrictLatestAll();
                var districtLatest = _realmManager.GetDistrictLatestAll();
                var provinceLatest = _realmManager.GetProvinceLatestAll();

                ProvinceList = new ObservableCollection<Province>(provinceLatest);
                DistrictList = new ObservableCollection<District>(districtLatest);
                SubDistrictList = new ObservableCollection<SubDistrict>(subDistrictLatest);

                if (memberLatest != null && memberLatest.address_status)
                {
                    NewMember.address = memberLatest.address;
                    NewMember.zipcode = memberLatest.zipcode;
                    if (memberLatest.country != null)
                    {
                        isUseProvinceLatest = true;
                        SelectedCountry = CountryList.Where(country => country._id.Equals(memberLatest.country._id)).FirstOrDefault();
                    }

                    if (memberLatest.province != null)
                    {
                        isUseDistrictLatest = true;
                        SelectedProvince = ProvinceList.Where(province => province._id.Equals(memberLatest.province._id)).FirstOrDefault();
                        // An "Other" province means the saved address used free text, so
                        // province_other is restored and its field shown.
                        if (SelectedProvince.PROVINCE_NAME_EN.Equals("Other"))
                        {
                            NewMember.province_other = memberLatest.province_other;
                            isShowProviceOther = true;
                        }
                        else
                        {
                            isShowProviceOther = false;
                        }
                    }

                    if (memberLatest.district != null)
                    {
                        // The sub-district needs no flag because SelectedSubDistrict does not
                        // cascade. It does write the cached entry's ZIP_CODE over the zipcode
                        // restored above.
                        isUseSubDistrictLatest = true;
                        SelectedDistrict = DistrictList.Where(district => district._id.Equals(memberLatest.district._id)).FirstOrDefault();

                        if (memberLatest.sub_district != null)
                        {
                            var subDistrict = this.SubDistrictList.Where(item => item._id.Equals(memberLatest.sub_district._id)).FirstOrDefault();
                            SelectedSubDistrict = subDistrict;
                        }
                    }
                    SendTrackAnlytics("RestoreMemberAddressPrevious");
                }
                else
                {
                    // Shows an empty message, with the notice as its title.
                    ShowAlertMessage("", "คุณยังไม่มีข้อมูลลูกค้าก่อนหน้า");
                }
            }
            catch (Exception ex)
            {
                ShowAlertMessage(ex.Message, "DialogConfirmErrorCommonTitle".Translate());
            }
        }

        /// <summary>
        /// Copies the personal contact and address into the company fields. The company lists
        /// become separate copies of the personal lists, so later company choices do not touch the
        /// personal pickers. The isUse flags stop the company setters from reloading over those
        /// copies.
        /// </summary>
        void OnCopyMemberAddressToCompanyAddress()
        {
            try
            {
                if (NewMember != null)
                {
                    NewMember.company_email = NewMember.email;
                    NewMember.company_phonenumber = NewMember.phonenumber;
                    NewMember.company_address = NewMember.address;
                    if (NewMember.country != null)
                    {
                        isUseProvinceMemberAddress = true;
                        SelectedCompanyCountry = CountryList.Where(country => country._id.Equals(NewMember.country._id)).FirstOrDefault();
                    }


                    if (ProvinceList.Count > 0)
                    {
                        CompanyProvinceList = new ObservableCollection<Province>(ProvinceList.ToList());
                    }
                    else
                    {
                        CompanyProvinceList = new ObservableCollection<Province>();
                    }
                    if (NewMember.province != null)
                    {
                        isUseDistrictMemberAddress = true;
                        SelectedCompanyProvince = CompanyProvinceList.Where(province => province._id.Equals(NewMember.province._id)).FirstOrDefault();
                        if (SelectedCompanyProvince.PROVINCE_NAME_EN.Equals("Other"))
                        {
                            isShowCompanyProviceOther = true;
                            NewMember.company_province_other = NewMember.province_other;
                        }
                        else
                        {
                            isShowCompanyProviceOther = false;
                        }
                    }
                    else
                    {
                        SelectedCompanyProvince = null;
                        isShowCompanyProviceOther = SelectedCompanyProvince != null && SelectedCompanyProvince.PROVINCE_NAME_EN.Equals("Other");
                    }


                    if (DistrictList.Count > 0)
                    {
                        DistrictCompanyList = new ObservableCollection<District>(DistrictList.ToList());
                    }
                    else
                    {
                        DistrictCompanyList = new ObservableCollection<District>();
                    }
                    if (NewMember.district != null)
                    {
                        isUseSubDistrictMemberAddress = true;
                        SelectedCompanyDistrict = DistrictCompanyList.Where(district => district._id.Equals(NewMember.district._id)).FirstOrDefault();
                    }
                    else
                    {
                        SelectedCompanyDistrict = null;
                    }


                    if (SubDistrictList.Count > 0)
                    {
                        SubDistrictCompanyList = new ObservableCollection<SubDistrict>(SubDistrictList.ToList());
                    }
                    else
                    {
                        SubDistrictCompanyList = new ObservableCollection<SubDistrict>();
                    }
                    if (NewMember.sub_district != null)
                    {
                        SelectedCompanySubDistrict = SubDistrictCompanyList.Where(sub_district => sub_district._id.Equals(NewMember.sub_district._id)).FirstOrDefault();
                    }
                    else
                    {
                        SelectedCompanySubDistrict = null;
                    }

                    // Copied last so it overrides the ZIP_CODE the company sub-district setter
                    // wrote, keeping a hand-edited personal zipcode.
                    NewMember.company_zipcode = NewMember.zipcode;

                    SendTrackAnlytics("CopyMemberAddressToCompanyAddress");
                }
            }
            catch (Exception ex)
            {
                ShowAlertMessage(ex.Message, "DialogConfirmErrorCommonTitle".Translate());
            }
        }

        /// <summary>
        /// Central selection path. The member is cloned so edits never reach the list item, then
        /// becomes both SelectedMember and NewMember so the company-invoice check reads its fields.
        /// Kiosk mode confirms at once. Otherwise, credit members and tax-request mode load
        /// outstanding invoices unless autoConfirm is set, and the remaining cases confirm when
        /// autoConfirm is set or an e-commerce user is present. Arguments that are not a Member are
        /// ignored.
        /// </summary>
        private async Task OnSelectedMemberAsync(object member, bool clearIdCard = true, bool autoConfirm = false)
        {

            if (member is Member)
            {
                try
                {
                    var memberItem = (Member)member;
                    SelectedMember = ObjectCopier.Clone(memberItem);

                    // Assigning NewMember also resets the taxpayer lookup and moves the
                    // PropertyChanged handler onto the clone.
                    NewMember = SelectedMember; 

                    if (isAllowCompanyInvoice())
                    {
                        CustomerTypeList = new List<string> { kCompany, kNotCompany };
                        SelectedTaxType = SelectedMember.is_natural_person_default ? CustomerTypeList[1] : CustomerTypeList[0];
                    }
                    else
                    {
                        CustomerTypeList = new List<string> { kNotCompany };
                        SelectedTaxType = CustomerTypeList[0];
                    }
                    isShowTaxSelectionCombox = isRequestTaxMode;

                    PaymentLimitBalanceText = "";

                    if (isKioskMode)
                    {
                        OnConfirmSelectedMember();
                    }
                    else
                    {
                        if ((SelectedMember.member_credit_status || isRequestTaxMode) && !autoConfirm)
                        {
                            SellOnCreditLogText = "ตรวจสอบรายการ...";

                            // Timing the load lets a fast reply still leave the checking text on
                            // screen briefly.
                            var lastTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

                            var memberDataResult = await _repository.LoadDataMemberByIdAsync(memberItem._id);

                            var endTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                            var timeTookInMillis = endTime - lastTime;

                            // Only replies under 300 ms get the extra 200 ms. A 120 ms reply
                            // therefore takes about 320 ms, while a 299 ms reply takes about 499
                            // ms.
                            if (timeTookInMillis < 300)
                            {
                                await Task.Delay(200);
                            }

                            MemberSellOnCreditHistorys = memberDataResult.data;
                            // pending_point is written onto the clone, not onto the list item.
                            SelectedMember.pending_point = memberDataResult.pending_point;
                            SellOnCreditLogText = $"ค้างจ่าย {MemberSellOnCreditHistorys.Count} รายการ";

                            if (SelectedMember.payment_limit > 0)
                            {
                                // Remaining credit is the limit minus the unpaid total. A
                                // payment_limit of 5000 with sum_grand_total 3200 shows 1800 in
                                // the shop's currency format.
                                double creditBalance = SelectedMember.payment_limit - memberDataResult.sum_grand_total;
                                PaymentLimitBalanceText = "เครดิตคงเหลือ: " + Utility.Instance.DisplayCurrencyType(creditBalance, DisplayCurrencyType.symbol);
                            }

                        }
                        else
                        {
                            if (EcommerceUser != null)
                            {
                                OnConfirmSelectedMember();
                            }
                            else if (autoConfirm)
                            {
                                OnConfirmSelectedMember();
                            }
                        }
                    }

                    // clearIdCard is false only when the selection came from the card itself or
                    // from a just-created member, so the card data stays in those cases.
                    if (clearIdCard)
                    {
                        IdCardInfo = null;
                    }
                    // Clearing the search resets the filter, so the full list shows again.
                    OnClearSearchText();

                    await FocusConfirmButton();
                }
                catch (Exception)
                {
                    // Any failure, such as a failed invoice load, keeps the steps already done and
                    // replaces the log text. It also skips the confirmation and focus steps that
                    // follow.
                    SellOnCreditLogText = "ไม่สามารถตรวจสอบรายการค้างจ่ายได้";
                }
            }
        }

        /// <summary>
        /// Closes with Ignore and the member; the CheckMemberCreditHistory flag tells the caller
        /// what to open. Nothing happens without a selection.
        /// </summary>
        void OnCheckMemberCreditHistoryCommand()
        {
            if (SelectedMember != null)
            {
                var dialogParameters = new DialogParameters();
                dialogParameters.Add(nameof(SelectedMember), SelectedMember);
                dialogParameters.Add("CheckMemberCreditHistory", true);

                RequestClose?.Invoke(new DialogResult(ButtonResult.Ignore, dialogParameters));
            }
        }
        void OnCheckMemberTransactionCommand()
        {
            if (SelectedMember != null)
            {
                var dialogParameters = new DialogParameters();
                dialogParameters.Add(nameof(SelectedMember), SelectedMember);
                dialogParameters.Add("CheckMemberTransaction", true);

                RequestClose?.Invoke(new DialogResult(ButtonResult.Ignore, dialogParameters));

            }
        }

        /// <summary>
        /// Closes with OK, the member, and tax type 2 for kCompany or 1 otherwise. Without a
        /// selection, kiosk mode switches to the register state with an empty number, so the keypad
        /// can create a member.
        /// </summary>
        void OnConfirmSelectedMember()
        {
            if (this._isActionPerformed) return;
            this._isActionPerformed = true;
            try
            {
                if (SelectedMember != null)
                {
                    var dialogParameters = new DialogParameters();
                    dialogParameters.Add(nameof(SelectedMember), SelectedMember);
                    dialogParameters.Add("SelectedTaxType", SelectedTaxType.Equals(kCompany) ? 2 : 1);

                    RequestClose?.Invoke(new DialogResult(ButtonResult.OK, dialogParameters));
                }
                else
                {
                    if (isKioskMode)
                    {
                        this.PhoneNumberSearch = "";
                        this.MemberSearchStatus = "register";
                        this.SelectedMember = null;
                        this.SearchMemberByPhoneNumberCommand?.RaiseCanExecuteChanged();

                    }
                }
            }
            finally
            {
                this._isActionPerformed = false;
            }
        }

        bool OnCanSubmitCreateMember()
        {
            return isOnline;
        }

        /// <summary>
        /// Creates NewMember on the server after permission and field checks. In phone-only mode,
        /// the phone fills the required fields and the four Verify checks are skipped. The first
        /// failing check picks the message, in the order core, address, credit, company.
        /// </summary>
        private async Task OnSubmitCreateMemberAsync()
        {
            if (this._isActionPerformed) return;
            this._isActionPerformed = true;
            try
            {
                if (CheckPermission(Permission?.member_edit_access ?? false))
                {
                    if (allowRegisterMemberOnlyPhone)
                    {
                        // A phone of fewer than 10 characters is refused: 9 digits fail, while 10
                        // or more pass.
                        if (string.IsNullOrWhiteSpace(NewMember.phonenumber) || NewMember.phonenumber.Length < 10)
                        {
                            ShowAlertMessage("กรุณากรอกเบอร์โทร 10 หลัก", "DialogConfirmErrorCommonTitle".Translate());
                            return;
                        }
                        NewMember.firstname = NewMember.phonenumber;
                        NewMember.sex = "no_gender";
                        if (MemberTypeList != null && MemberTypeList.Count >= 1)
                        {
                            NewMember.type = MemberTypeList[0];
                        }
                    }

                    // These short-circuit, so in phone-only mode the Verify methods never run and
                    // isRequestZipcode keeps its last value.
                    bool isVerifyCore = allowRegisterMemberOnlyPhone || VerifyCore();
                    bool isVerifyMemberAddressOption = allowRegisterMemberOnlyPhone || VerifyMemberAddressOption();
                    bool isVerifyCreditOption = allowRegisterMemberOnlyPhone || VerifyCreditOption();
                    bool isVerifyCompanyOption = allowRegisterMemberOnlyPhone || VerifyCompanyOption();

                    if (isVerifyCore && isVerifyMemberAddressOption && isVerifyCreditOption && isVerifyCompanyOption)
                    {
                        try
                        {
                            ShowLoading();

                            // A blank key card id is sent as null.
                            if (string.IsNullOrWhiteSpace(NewMember.key_card_id))
                            {
                                NewMember.key_card_id = null;
                            }

                            // A blank phone is sent as "-" and skips the duplicate check. Any
                            // other number is refused when the server reports it as taken.
                            if (string.IsNullOrWhiteSpace(NewMember.phonenumber))
                            {
                                NewMember.phonenumber = "-";
                            }
                            else
                            {
                                var number = await _repository.CheckMemberPhoneNumberAsync(NewMember.phonenumber);
                                if (number)
                                {
                                    HideLoading();
                                    ShowAlertMessage("เบอร์มือถือนี้มีผู้ใช้งานแล้ว", "DialogConfirmErrorCommonTitle".Translate());
                                    return;
                                }
                            }

                            // Tags are appended to the member only at this point, so a failed
                            // duplicate check leaves NewMember.tags untouched.
                            this.SelectedMemberTagList.ToList().ForEach(item =>
                            {
                                NewMember.tags.Add(item);
                            });

                            var response = await _repository.PostCreateMemberAsync(NewMember);
                            HideLoading();

                            // A null response, missing data or an empty list counts as failure.
                            // The tags just appended are removed, so a retry does not send them
                            // twice.
                            if (response == null || response.data == null || response.data.Count == 0)
                            {
                                foreach (var item in SelectedMemberTagList)
                                {
                                    NewMember.tags.Remove(item);
                                }

                                ShowAlertMessage("ไม่สามารถสร้างสมาชิกได้", "DialogConfirmErrorCommonTitle".Translate());
                                return;
                            }

                            // Cleared only after the server has accepted the member.
                            SelectedMemberTagList.Clear();

                            if (isKioskMode)
                            {
                                isShowSOLVENORuccess = true;
                                // The kiosk success banner stays for 3.5 seconds before
                                // CreateMemberSuccess closes the dialog.
                                await Task.Delay(3500);
                                isShowSOLVENORuccess = false;
                                await CreateMemberSuccess(response);
                            }
                            else
                            {
                                var ContentDialog = new CustomAlertDialogView()
                                {
                                    DataContext = new CustomAlertDialogViewModel()
                                    {
                                        HeaderText = "สร้างข้อมูลสำเร็จ",
                                        OKTextButton = "ปิด"
                                    }
                                };
                                DialogHost.CloseDialogCommand.Execute(null, null);

                                this.isEnableCloseOutside = false;
                                var result = await DialogHost.Show(ContentDialog, MEMBER_DIALOG_HOST);
                                // Only a bool result continues to CreateMemberSuccess; closing the
                                // dialog any other way leaves the filled form in place.
                                if (result is bool)
                                {
                                    var isOk = (bool)result;
                                    await CreateMemberSuccess(response);
                                }
                            }

                            SendTrackAnlytics("CreateMember");
                        }
                        catch (Exception ex)
                        {
                            HideLoading();
                            ShowAlertMessage(ex.Message, "DialogConfirmErrorCommonTitle".Translate());
                        }
                    }
                    else if (!isVerifyCore)
                    {
                        // The message asks for name and phone only when the shop requires a phone.
                        if (ShopSetting.enable_required_member_phone)
                        {

                            ShowAlertMessage("เช่น ชื่อ-สกุล และเบอร์โทร", "กรุณากรอกข้อมูลสมาชิกให้ครบ");
                        }
                        else
                        {
                            ShowAlertMessage("กรุณากรอกข้อมูลสมาชิกให้ครบ", "");
                        }

                    }
                    else if (!isVerifyMemberAddressOption)
                    {
                        ShowAlertMessage("กรุณากรอกข้อมูลติดต่อให้ครบ", "");
                    }
                    else if (!isVerifyCreditOption)
                    {
                        ShowAlertMessage("จำนวนวันที่ให้เครดิต อย่างน้อย 1 วัน", "");
                    }
                    else if (!isVerifyCompanyOption)
                    {
                        ShowAlertMessage("กรุณากรอกข้อมูลบริษัทให้ครบ", "");
                    }
                    else
                    {
                        ShowAlertMessage("กรุณากรอกข้อมูลให้ครบ", "");
                    }
                }
            }
            finally
            {
                this._isActionPerformed = false;
            }

        }

        /// <summary>
        /// Finishes a successful create. It refreshes the cached address lists and the last member
        /// in RealmManager and puts the new member at the top of the list. It then resets the form
        /// and either closes with the member in kiosk mode or selects it on tab 0. Each cache step
        /// replaces the stored list on a worker thread and is awaited before the next.
        /// </summary>
        private async Task CreateMemberSuccess(InfoResponseList<Member> response)
        {
            ShowLoading();
            // Update to Realm
            if (SubDistrictList != null)
            {
                await Task.Run(() =>
                {
                    _realmManager.DeleteSubDistrictLatestAll();
                    _realmManager.AddSubDistrictLatestList(SubDistrictList.ToList());
                });
            }

            if (DistrictList != null)
            {
                await Task.Run(() =>
                {
                    _realmManager.DeleteDistrictLatestAll();
                    _realmManager.AddDistrictLatestList(DistrictList.ToList());
                });
            }

            if (ProvinceList != null)
            {
                await Task.Run(() =>
                {
                    _realmManager.DeleteProvinceLatestAll();
                    _realmManager.AddProvinceLatestList(ProvinceList.ToList());
                });
            }


            //Copy Member to MemberLatest
            await Task.Run(() =>
            {
                // A JSON round trip copies NewMember's serialized values into a MemberLatest by
                // matching property names. This must run before FirstName and LastName are cleared
                // below, since those setters also write into NewMember.
                var memberLatest = JsonConvert.DeserializeObject<MemberLatest>(JsonConvert.SerializeObject(NewMember));
                _realmManager.AddMemberLatest(memberLatest);
                _realmManager.AddMember(response.data[0]);
            });
            // Inserted at index 0, and the rebuild then indexes it as 0, so it wins the comparer's
            // final tie-break.
            MemberList.Insert(0, response.data[0]);
            RebuildMemberListCollectionView();
            hasCreateNewMember = true;
            IsContinueAddMember = false;
            CanAddNewMember = false;
            FirstName = "";
            LastName = "";
            // A fresh member with the default price level; assigning it also resets the taxpayer
            // lookup.
            NewMember = new Member { price_level = "0", lastname = "" };
            HideLoading();
            if (isKioskMode)
            {
                SelectedMember = response.data[0];

                // Same tax-type rule as OnSelectedMemberAsync, applied here because kiosk mode
                // closes without going through that method.
                if (isAllowCompanyInvoice())
                {
                    CustomerTypeList = new List<string> { kCompany, kNotCompany };
                    SelectedTaxType = SelectedMember.is_natural_person_default ? CustomerTypeList[1] : CustomerTypeList[0];
                }
                else
                {
                    CustomerTypeList = new List<string> { kNotCompany };
                    SelectedTaxType = CustomerTypeList[0];
                }

                var dialogParameters = new DialogParameters();
                dialogParameters.Add(nameof(SelectedMember), SelectedMember);
                dialogParameters.Add("SelectedTaxType", SelectedTaxType.Equals(kCompany) ? 2 : 1);

                RequestClose?.Invoke(new DialogResult(ButtonResult.OK, dialogParameters));
            }
            else
            {
                // Outside kiosk mode, tab 0 does not reload data. The new member is then selected
                // without clearing the card, and the hidden button's Click is raised.
                SelectedTabIndex = 0;
                await OnSelectedMemberAsync(response.data[0], false, false);
                HiddenButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                await FocusConfirmButton();


            }
        }

        /// <summary>
        /// Validates in order: blank length, speed not above 0, then an unparsable length. "12"
        /// with speed 50 passes, while "abc" fails at the third check. Valid values update the
        /// shared settings and SQLite together, then the view returns to tab 0.
        /// </summary>
        private async void OnSubmitSettingsMember()
        {
            if (string.IsNullOrWhiteSpace(KeyCardIDLength))
            {
                ShowAlertMessage("กรุณาระบุจำนวนความยาว", "DialogConfirmErrorCommonTitle".Translate());
                return;
            }

            if (KeyCardIDSpeed <= 0)
            {
                ShowAlertMessage("กรุณาระบุจำนวนความเร็ว", "DialogConfirmErrorCommonTitle".Translate());
                return;
            }

            if (!int.TryParse(KeyCardIDLength, out var keyCardIDLength))
            {
                ShowAlertMessage("กรุณาระบุจำนวนความยาว", "DialogConfirmErrorCommonTitle".Translate());
                return;
            }

            SolveNorettings.isEnableRFIDReader = isEnableRFIDReader;
            SolveNorettings.KeyCardIDLength = keyCardIDLength;
            SolveNorettings.KeyCardIDSpeed = KeyCardIDSpeed;
            Utility.Instance.SolveNorettings = SolveNorettings;

            var result = await SQLiteHelper.Instance.UpdateFields(
                    new Dictionary<string, object>() {
                            {"isEnableRFIDReader",isEnableRFIDReader},
                            {"KeyCardIDLength",keyCardIDLength},
                            {"KeyCardIDSpeed",KeyCardIDSpeed}
                        }
                );


            SelectedTabIndex = 0;
            await FocusConfirmButton();
        }

        /// <summary>
        /// Moves keyboard focus to ConfirmButton after a 150 ms delay; callers await it as their
        /// last step.
        /// </summary>
        private async Task FocusConfirmButton()
        {
            await Task.Delay(150);
            Keyboard.Focus(ConfirmButton);
        }
        /// <summary>
        /// First name and sex are always required, and the phone is also required when the shop's
        /// enable_required_member_phone is on. A null NewMember fails.
        /// </summary>
        private bool VerifyCore()
        {
            var isLatest = ShopSetting.enable_required_member_phone;
            if (isLatest)
            {
                return NewMember != null && !string.IsNullOrWhiteSpace(NewMember.firstname) && !string.IsNullOrWhiteSpace(NewMember.sex) && !string.IsNullOrWhiteSpace(NewMember.phonenumber);
            }
            return NewMember != null && !string.IsNullOrWhiteSpace(NewMember.firstname) && !string.IsNullOrWhiteSpace(NewMember.sex);
        }

        /// <summary>
        /// Applies only when the address section is on. A countryThai address needs address,
        /// province, district, sub-district and zipcode; any other country needs address, country,
        /// province_other and zipcode. As a side effect, it flags a blank zipcode for the view.
        /// </summary>
        private bool VerifyMemberAddressOption()
        {
            if (NewMember != null && NewMember.address_status)
            {
                this.isRequestZipcode = string.IsNullOrWhiteSpace(NewMember.zipcode);
                if (isHasObject(NewMember.country) && NewMember.country._id.Equals(countryThai))
                {
                    return !string.IsNullOrWhiteSpace(NewMember.address) && isHasObject(NewMember.province) && isHasObject(NewMember.district) && isHasObject(NewMember.sub_district) && !string.IsNullOrWhiteSpace(NewMember.zipcode);
                }
                else
                {
                    return !string.IsNullOrWhiteSpace(NewMember.address) && isHasObject(NewMember.country) && !string.IsNullOrWhiteSpace(NewMember.province_other) && !string.IsNullOrWhiteSpace(NewMember.zipcode);
                }
            }
            return true;
        }

        /// <summary>
        /// With credit on, the credit days must be above 0; the toggle starts them at 30.
        /// </summary>
        private bool VerifyCreditOption()
        {
            if (NewMember != null && NewMember.member_credit_status)
            {
                return NewMember.member_credit > 0;
            }
            return true;
        }

        /// <summary>
        /// Applies only when the company section is on. A countryThai company needs name, address,
        /// province, district, sub-district, zipcode and phone; other countries need province_other
        /// in place of the three pickers.
        /// </summary>
        private bool VerifyCompanyOption()
        {
            if (NewMember != null && NewMember.status)
            {

                if (isHasObject(NewMember.company_country) && NewMember.company_country._id.Equals(countryThai))
                {
                    return !string.IsNullOrWhiteSpace(NewMember.storename) && !string.IsNullOrWhiteSpace(NewMember.company_address) && isHasObject(NewMember.company_province) && isHasObject(NewMember.company_district) && isHasObject(NewMember.company_sub_district) && !string.IsNullOrWhiteSpace(NewMember.company_zipcode) && !string.IsNullOrWhiteSpace(NewMember.company_phonenumber);
                }
                else
                {
                    return !string.IsNullOrWhiteSpace(NewMember.storename) && !string.IsNullOrWhiteSpace(NewMember.company_address) && !string.IsNullOrWhiteSpace(NewMember.company_province_other) && !string.IsNullOrWhiteSpace(NewMember.company_zipcode) && !string.IsNullOrWhiteSpace(NewMember.company_phonenumber);
                }
            }
            return true;
        }

        /// <summary>
        /// Decides whether kCompany is offered. It checks the same company fields as
        /// VerifyCompanyOption, except that a countryThai company needs no sub-district. It also
        /// ignores the company section switch.
        /// </summary>
        private bool isAllowCompanyInvoice()
        {
            if (isHasObject(NewMember.company_country) && NewMember.company_country._id.Equals(countryThai))
            {
                return !string.IsNullOrWhiteSpace(NewMember.storename) && !string.IsNullOrWhiteSpace(NewMember.company_address) && isHasObject(NewMember.company_province) && isHasObject(NewMember.company_district) && !string.IsNullOrWhiteSpace(NewMember.company_zipcode) && !string.IsNullOrWhiteSpace(NewMember.company_phonenumber);
            }
            else
            {
                return !string.IsNullOrWhiteSpace(NewMember.storename) && !string.IsNullOrWhiteSpace(NewMember.company_address) && !string.IsNullOrWhiteSpace(NewMember.company_province_other) && !string.IsNullOrWhiteSpace(NewMember.company_zipcode) && !string.IsNullOrWhiteSpace(NewMember.company_phonenumber);
            }
        }

        private bool isHasObject(object value)
        {
            return value != null ? true : false;
        }
        void OnToggleAddMore()
        {
            isAddMore = !isAddMore;
        }
        private async void OnToggleEnableOpenMemberViewAutomatic()
        {
            try
            {
                isOpenMemberViewAutomatic = !isOpenMemberViewAutomatic;
                SolveNorettings.isOpenMemberViewAutomatic = isOpenMemberViewAutomatic;
                Utility.Instance.SolveNorettings = SolveNorettings;
                await SQLiteHelper.Instance.UpdateField("isOpenMemberViewAutomatic", isOpenMemberViewAutomatic);
            }
            catch (Exception ex)
            {
                ShowAlertMessage(ex.Message, "DialogConfirmErrorCommonTitle".Translate());
            }
        }

        /// <summary>
        /// Copies the current switch value, because VerifyMemberAddressOption reads address_status
        /// rather than isShowingAddress.
        /// </summary>
        void OnToggleShowingAddress()
        {
            if (NewMember != null)
            {
                NewMember.address_status = isShowingAddress;
            }
        }

        /// <summary>
        /// Needs at least two member types. Turning the option on picks the first type and the
        /// normal-price level; turning it off picks the second type. With fewer types nothing
        /// changes.
        /// </summary>
        void OnToggleShowingLevelPriceAndPoint()
        {
            if (MemberTypeList.Count >= 2)
            {
                if(isShowingLevelPriceAndPoint){
                    NewMember.type = MemberTypeList[0];
                    SelectedPriceLevel = PriceLevelList[0];
                }else{

                    NewMember.type = MemberTypeList[1];
                }

            }
        }

        void OnToggleShowingCompanyPanel()
        {
            if (NewMember != null)
            {
                NewMember.status = isShowingCompanyPanel;
            }
        }

        /// <summary>
        /// True while a lookup or a branch apply is running; it disables the branch picker and
        /// FetchTaxpayerCommand.
        /// </summary>
        private bool _isTaxpayerBusy;

        public bool IsTaxpayerBusy
        {
            get => _isTaxpayerBusy;
            set
            {
                if (SetProperty(ref _isTaxpayerBusy, value))
                    RaisePropertyChanged(nameof(IsTaxpayerBranchPickerEnabled));
            }
        }

        public bool IsTaxpayerBranchPickerEnabled => !IsTaxpayerBusy;

        private TaxpayerLookupStatus _taxpayerStatus;

        /// <summary>
        /// A change re-raises the four properties derived from the status.
        /// </summary>
        public TaxpayerLookupStatus TaxpayerStatus
        {
            get => _taxpayerStatus;
            set
            {
                if (SetProperty(ref _taxpayerStatus, value))
                {
                    RaisePropertyChanged(nameof(IsTaxpayerFound));
                    RaisePropertyChanged(nameof(IsTaxpayerWarning));
                    RaisePropertyChanged(nameof(IsTaxpayerError));
                    RaisePropertyChanged(nameof(HasMultipleTaxpayerBranches));
                }
            }
        }

        public bool IsTaxpayerFound => TaxpayerStatus == TaxpayerLookupStatus.Found;
        public bool IsTaxpayerWarning => TaxpayerStatus == TaxpayerLookupStatus.NotFound;
        public bool IsTaxpayerError => TaxpayerStatus == TaxpayerLookupStatus.Error;

        /// <summary>
        /// True only for a found taxpayer with two or more branches; both the status setter and the
        /// branch-list setter raise it.
        /// </summary>
        public bool HasMultipleTaxpayerBranches =>
            TaxpayerStatus == TaxpayerLookupStatus.Found && (TaxpayerBranches?.Count ?? 0) > 1;

        private string _taxpayerMessage;

        public string TaxpayerMessage
        {
            get => _taxpayerMessage;
            set => SetProperty(ref _taxpayerMessage, value);
        }

        private ObservableCollection<TaxpayerBranchItem> _taxpayerBranches =
            new ObservableCollection<TaxpayerBranchItem>();

        public ObservableCollection<TaxpayerBranchItem> TaxpayerBranches
        {
            get => _taxpayerBranches;
            set
            {
                SetProperty(ref _taxpayerBranches, value);
                RaisePropertyChanged(nameof(HasMultipleTaxpayerBranches));
            }
        }

        private TaxpayerBranchItem _selectedTaxpayerBranch;

        /// <summary>
        /// A user pick applies the branch to the company fields. Code that sets this property
        /// itself holds _suppressTaxpayerBranchApply, so the setter starts nothing.
        /// </summary>
        public TaxpayerBranchItem SelectedTaxpayerBranch
        {
            get => _selectedTaxpayerBranch;
            set
            {
                if (!SetProperty(ref _selectedTaxpayerBranch, value)) return;
                // Fire-and-forget, because OnTaxpayerBranchPickedAsync handles its own errors.
                if (value != null && !_suppressTaxpayerBranchApply)
                    _ = OnTaxpayerBranchPickedAsync(value);
            }
        }

        /// <summary>
        /// Generation counter for taxpayer work. ResetTaxpayerLookup increments it, each async step
        /// captures it first, and a step that finds it changed drops its result. A lookup that
        /// captured 5 ignores its reply after an edit moves the counter to 6.
        /// </summary>
        private int _taxpayerRequestId;
        /// <summary>
        /// Normalized tax ID of the current lookup. It is null after every reset, so it is also
        /// null in the format-error state that RefreshTaxIdFormatHint sets while idle.
        /// </summary>
        private string _taxpayerLookupTaxId;
        private string _taxpayerCompanyName;
        /// <summary>
        /// While this is true, assigning SelectedTaxpayerBranch applies nothing.
        /// </summary>
        private bool _suppressTaxpayerBranchApply;
        /// <summary>
        /// Last branch whose data reached the form; RevertTaxpayerBranchSelection puts the picker
        /// back on it.
        /// </summary>
        private TaxpayerBranchItem _appliedTaxpayerBranch;

        /// <summary>
        /// FetchTaxpayerCommand stays disabled for this long after each lookup finishes.
        /// </summary>
        private const int TaxpayerCooldownMs = 1000;
        private bool _isTaxpayerCoolingDown;

        public bool IsTaxpayerCoolingDown
        {
            get => _isTaxpayerCoolingDown;
            set => SetProperty(ref _isTaxpayerCoolingDown, value);
        }

        /// <summary>
        /// An empty normalized ID is never valid. When the company country is missing or
        /// countryThai, the ThaiTaxIdValidator checksum rule applies; for any other country, any
        /// non-empty ID passes.
        /// </summary>
        private bool IsTaxIdFormatValid()
        {
            var taxId = ThaiTaxIdValidator.Normalize(NewMember?.taxid);
            if (taxId.Length == 0) return false;
            var isThaiCompany = NewMember?.company_country == null || NewMember.company_country._id.Equals(countryThai);
            return !isThaiCompany || ThaiTaxIdValidator.IsValid(taxId);
        }

        private bool OnCanFetchTaxpayer()
        {
            return isOnline && !IsTaxpayerBusy && !IsTaxpayerCoolingDown && IsTaxIdFormatValid();
        }

        /// <summary>
        /// Reacts only to taxid and company_country. Outside Idle, a tax ID that differs from the
        /// looked-up one resets the lookup. A country change resets it only when no lookup ID is
        /// recorded, which is the format-error state. A country written while a found branch is
        /// applied therefore does not undo that lookup.
        /// </summary>
        private void OnNewMemberPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(Member.taxid) && e.PropertyName != nameof(Member.company_country)) return;

            if (TaxpayerStatus != TaxpayerLookupStatus.Idle)
            {
                var taxIdChanged = e.PropertyName == nameof(Member.taxid)
                    && !string.Equals(ThaiTaxIdValidator.Normalize(NewMember?.taxid), _taxpayerLookupTaxId);
                var countryChangedAfterLookup = e.PropertyName == nameof(Member.company_country) && _taxpayerLookupTaxId == null;
                if (taxIdChanged || countryChangedAfterLookup)
                    ResetTaxpayerLookup();
            }

            RefreshTaxIdFormatHint();
        }

        /// <summary>
        /// Flags a bad tax ID only in Idle, and only once 13 or more characters are present. Twelve
        /// digits show nothing, while 13 that fail the check show InvalidTaxId as Error. The next
        /// tax-ID edit clears that Error, because the new ID differs from the null lookup ID and
        /// triggers a reset.
        /// </summary>
        private void RefreshTaxIdFormatHint()
        {
            var taxId = ThaiTaxIdValidator.Normalize(NewMember?.taxid);
            if (TaxpayerStatus == TaxpayerLookupStatus.Idle && taxId.Length >= 13 && !IsTaxIdFormatValid())
            {
                TaxpayerMessage = "InvalidTaxId".Translate();
                TaxpayerStatus = TaxpayerLookupStatus.Error;
            }

            FetchTaxpayerCommand?.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// The counter is bumped first, so work in flight is already stale before the fields are
        /// cleared. The selection is cleared under suppression, so clearing it applies nothing.
        /// </summary>
        private void ResetTaxpayerLookup()
        {
            _taxpayerRequestId++;
            _taxpayerLookupTaxId = null;
            _taxpayerCompanyName = null;
            _appliedTaxpayerBranch = null;

            _suppressTaxpayerBranchApply = true;
            try
            {
                SelectedTaxpayerBranch = null;
            }
            finally
            {
                _suppressTaxpayerBranchApply = false;
            }

            TaxpayerBranches = new ObservableCollection<TaxpayerBranchItem>();
            TaxpayerStatus = TaxpayerLookupStatus.Idle;
            TaxpayerMessage = "";
            IsTaxpayerBusy = false;
            IsTaxpayerCoolingDown = false;
            FetchTaxpayerCommand?.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Looks up the tax ID, asks the user to confirm the company and branch, then fills the
        /// company fields. Each await is followed by a request-ID check, so an edit or reset during
        /// the lookup makes the rest stop.
        /// </summary>
        private async Task OnFetchTaxpayerAsync()
        {
            if (NewMember == null || IsTaxpayerBusy || IsTaxpayerCoolingDown || !OnCanFetchTaxpayer()) return;

            var taxId = ThaiTaxIdValidator.Normalize(NewMember.taxid);
            // Reset before capturing, so this call owns the new generation.
            ResetTaxpayerLookup();
            var requestId = _taxpayerRequestId;

            _taxpayerLookupTaxId = taxId;
            // Busy is cleared in finally, and the cooldown lasts TaxpayerCooldownMs longer, so the
            // button stays off for a second after each answer.
            IsTaxpayerBusy = true;
            IsTaxpayerCoolingDown = true;
            try
            {
                TaxpayerData data;
                try
                {
                    data = await _repository.GetTaxpayerByTaxIdAsync(taxId);
                }
                catch (Exception)
                {
                    // A service failure becomes a status message rather than an alert.
                    if (requestId != _taxpayerRequestId) return;
                    TaxpayerMessage = "TaxpayerServiceError".Translate();
                    TaxpayerStatus = TaxpayerLookupStatus.Error;
                    return;
                }
                if (requestId != _taxpayerRequestId) return;

                var branches = new ObservableCollection<TaxpayerBranchItem>();
                if (data?.branches != null)
                {
                    foreach (var b in data.branches)
                    {
                        string name;
                        // Head offices use the translated label and other branches use their name.
                        // An unnamed branch uses the TaxpayerBranchN format with its code.
                        if (b.is_head_office)
                            name = "TaxpayerHeadOffice".Translate();
                        else if (!string.IsNullOrWhiteSpace(b.branch_name))
                            name = b.branch_name;
                        else
                            name = string.Format("TaxpayerBranchN".Translate(), b.branch_code);

                        branches.Add(new TaxpayerBranchItem
                        {
                            BranchCode = b.branch_code,
                            IsHeadOffice = b.is_head_office,
                            Name = name,
                            Address = b.full_address ?? ""
                        });
                    }
                }

                // A null reply, or one without branches, counts as NotFound.
                if (branches.Count == 0)
                {
                    TaxpayerMessage = "TaxpayerNotFound".Translate();
                    TaxpayerStatus = TaxpayerLookupStatus.NotFound;
                    return;
                }

                // The head office is offered as the default, and the first branch when there is
                // none.
                var defaultBranch = branches.FirstOrDefault(b => b.IsHeadOffice) ?? branches[0];
                // An existing company name or address adds a replace warning to the dialog.
                var hasCompanyData = !string.IsNullOrWhiteSpace(NewMember.storename)
                                     || !string.IsNullOrWhiteSpace(NewMember.company_address);
                var chosenBranch = await ConfirmTaxpayerSummaryAsync(taxId, data.company_name, branches, defaultBranch, hasCompanyData);
                if (requestId != _taxpayerRequestId) return;

                // Cancel resets the lookup. The reset also clears busy and cooldown and bumps the
                // counter, so the finally block below skips its cooldown.
                if (chosenBranch == null)
                {
                    ResetTaxpayerLookup();
                    return;
                }

                _taxpayerCompanyName = data.company_name;
                TaxpayerBranches = branches;
                var message = "TaxpayerFound".Translate();
                if (branches.Count > 1)
                    message += " · " + string.Format("TaxpayerBranchCount".Translate(), branches.Count);
                TaxpayerMessage = message;
                TaxpayerStatus = TaxpayerLookupStatus.Found;
                // Writes back the normalized form only when it differs. The handler then finds it
                // equal to the lookup ID and does not reset.
                if (!string.Equals(NewMember.taxid, taxId))
                    NewMember.taxid = taxId;

                // Selected under suppression so the setter starts no second apply; the apply is
                // awaited just below instead.
                _suppressTaxpayerBranchApply = true;
                try
                {
                    SelectedTaxpayerBranch = chosenBranch;
                }
                finally
                {
                    _suppressTaxpayerBranchApply = false;
                }

                await ApplyTaxpayerBranchAsync(chosenBranch, requestId);
                if (requestId == _taxpayerRequestId)
                    _appliedTaxpayerBranch = chosenBranch;
            }
            catch (Exception ex)
            {
                if (requestId == _taxpayerRequestId)
                    ShowAlertMessage(ex.Message, "DialogConfirmErrorCommonTitle".Translate());
            }
            finally
            {
                // Only the current generation clears busy and, 1000 ms later, the cooldown; a
                // newer request has already set both its own way.
                if (requestId == _taxpayerRequestId)
                {
                    IsTaxpayerBusy = false;
                    await Task.Delay(TaxpayerCooldownMs);
                    if (requestId == _taxpayerRequestId)
                        IsTaxpayerCoolingDown = false;
                }
            }
        }

        /// <summary>
        /// Applies a branch the user picked. A pick made during other taxpayer work is refused and
        /// the picker reverted.
        /// </summary>
        private async Task OnTaxpayerBranchPickedAsync(TaxpayerBranchItem branch)
        {
            if (NewMember == null) return;

            if (IsTaxpayerBusy)
            {
                RevertTaxpayerBranchSelection();
                return;
            }

            var requestId = _taxpayerRequestId;
            IsTaxpayerBusy = true;
            try
            {
                await ApplyTaxpayerBranchAsync(branch, requestId);
                if (requestId == _taxpayerRequestId)
                    _appliedTaxpayerBranch = branch;
            }
            catch (Exception ex)
            {
                if (requestId == _taxpayerRequestId)
                    ShowAlertMessage(ex.Message, "DialogConfirmErrorCommonTitle".Translate());
            }
            finally
            {
                if (requestId == _taxpayerRequestId)
                    IsTaxpayerBusy = false;
            }
        }

        /// <summary>
        /// Deferred through the dispatcher, so the revert runs after the setter that triggered it
        /// has returned instead of nesting inside it.
        /// </summary>
        private void RevertTaxpayerBranchSelection()
        {
            var applied = _appliedTaxpayerBranch;
            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                _suppressTaxpayerBranchApply = true;
                try
                {
                    SelectedTaxpayerBranch = applied;
                }
                finally
                {
                    _suppressTaxpayerBranchApply = false;
                }
            }));
        }

        /// <summary>
        /// Wraps the callback-based dialog in a Task. Without a dialog service, the default branch
        /// is returned without asking. Yes returns the dialog's branch and any other result returns
        /// null. A failure to show the dialog alerts and returns null.
        /// </summary>
        private Task<TaxpayerBranchItem> ConfirmTaxpayerSummaryAsync(
            string taxId,
            string companyName,
            ObservableCollection<TaxpayerBranchItem> branches,
            TaxpayerBranchItem defaultBranch,
            bool hasCompanyData)
        {
            var dialogService = Utility.Instance.DialogService;
            if (dialogService == null)
                return Task.FromResult(defaultBranch);

            var completion = new TaskCompletionSource<TaxpayerBranchItem>();
            var p = new DialogParameters();
            p.Add("header", "CustomerCompanyInfo".Translate());
            p.Add("companyNameLabel", "CustomerCompanyName".Translate());
            p.Add("taxIdLabel", "CustomerTaxIDNumber".Translate());
            p.Add("branchLabel", "CustomerCompanyBranch".Translate());
            p.Add("addressLabel", "CustomerAddress".Translate());
            p.Add("companyName", companyName);
            p.Add("taxId", taxId);
            p.Add("warning", hasCompanyData ? "ConfirmReplaceCompanyInfo".Translate() : "");
            p.Add("yesButton", "Confirm".Translate());
            p.Add("noButton", "Cancel".Translate());
            p.Add("branches", branches.ToList());
            p.Add("selectedBranch", defaultBranch);

            try
            {
                dialogService.ShowDialogSafe("TaxpayerSummaryDialogView", p, result =>
                {
                    var chosenBranch = result.Result == ButtonResult.Yes
                        ? result.Parameters.GetValue<TaxpayerBranchItem>("branch") : null;
                    completion.TrySetResult(chosenBranch);
                });
            }
            catch (Exception ex)
            {
                ShowAlertMessage(ex.Message, "DialogConfirmErrorCommonTitle".Translate());
                completion.TrySetResult(null);
            }

            return completion.Task;
        }

        /// <summary>
        /// Blanks the structured company address; the null selections skip the setters' cascades.
        /// </summary>
        void ClearCompanyStructuredAddress()
        {
            if (NewMember == null) return;
            NewMember.company_province_other = "";
            isShowCompanyProviceOther = false;
            SelectedCompanyProvince = null;
            NewMember.company_province = null;
            SelectedCompanyDistrict = null;
            SelectedCompanySubDistrict = null;
            NewMember.company_zipcode = "";
        }

        /// <summary>
        /// Writes the company name, branch code and address of a branch. A blank address clears
        /// every company address field. Otherwise the text is parsed and applied as structured
        /// fields when possible, or else stored as plain text with the structured fields cleared.
        /// </summary>
        private async Task ApplyTaxpayerBranchAsync(TaxpayerBranchItem branch, int requestId)
        {
            if (NewMember == null || branch == null) return;

            if (!string.IsNullOrWhiteSpace(_taxpayerCompanyName))
                NewMember.storename = _taxpayerCompanyName;

            NewMember.branch = branch.BranchCode;

            var address = (branch.Address ?? "").Trim();
            if (address.Length == 0)
            {
                ClearCompanyStructuredAddress();
                NewMember.company_address = "";
                return;
            }

            AutoFillAddress parsed;
            try
            {
                // A parser failure is treated like an unparsable address.
                parsed = await _repository.UtilityAddressParserAsync(address);
            }
            catch (Exception)
            {
                parsed = null;
            }
            if (requestId != _taxpayerRequestId) return;

            var applied = await TryApplyParsedCompanyAddressAsync(parsed, requestId);
            if (!applied && requestId == _taxpayerRequestId)
            {
                ClearCompanyStructuredAddress();
                NewMember.company_address = address;
            }
        }

        /// <summary>
        /// Applies a parsed address only for countryThai. All lists are loaded into locals first,
        /// so a failed load returns false without touching the form. Only then are the company
        /// lists and selections replaced, with the isUse flags stopping each setter from reloading
        /// over them.
        /// </summary>
        private async Task<bool> TryApplyParsedCompanyAddressAsync(AutoFillAddress parsed, int requestId)
        {
            if (parsed == null || parsed.country == null || CountryList == null)
                return false;

            var country = CountryList.FirstOrDefault(item => item._id.Equals(parsed.country._id));
            if (country == null || !country._id.Equals(countryThai))
                return false;

            District district = null;
            SubDistrict subDistrict = null;
            var districts = new List<District>();
            var subDistricts = new List<SubDistrict>();
            Province province;
            List<Province> provinces;

            try
            {
                provinces = await _repository.LoadProvinceByIdAsync(country._id);
                province = parsed.province == null
                    ? null
                    : provinces.FirstOrDefault(item => item._id.Equals(parsed.province._id));

                if (province != null)
                {
                    districts = await _repository.LoadDistrictListAsync(province._id);
                    district = parsed.district == null
                        ? null
                        : districts.FirstOrDefault(item => item._id.Equals(parsed.district._id));
                }

                if (district != null)
                {
                    subDistricts = await _repository.LoadSubDistrictByDistrictIdAsync(district._id);
                    subDistrict = parsed.sub_district == null
                        ? null
                        : subDistricts.FirstOrDefault(item => item._id.Equals(parsed.sub_district._id));
                }
            }
            catch (Exception)
            {
                return false;
            }

            // A stale request reports true, so the caller writes no fallback either.
            if (requestId != _taxpayerRequestId || NewMember == null) return true;

            NewMember.company_province_other = "";
            isShowCompanyProviceOther = false;

            try
            {
                // Set before the country, so its setter skips LoadCompanyProvince, which would
                // replace the list assigned next.
                isUseProvinceMemberAddress = true;
                SelectedCompanyCountry = country;
                CompanyProvinceList = new ObservableCollection<Province>(provinces);
                DistrictCompanyList = new ObservableCollection<District>(districts);
                SubDistrictCompanyList = new ObservableCollection<SubDistrict>(subDistricts);

                if (province != null)
                {
                    isUseDistrictMemberAddress = true;
                    SelectedCompanyProvince = province;
                }
                else
                {
                    SelectedCompanyProvince = null;
                    NewMember.company_province = null;
                }

                if (district != null)
                {
                    isUseSubDistrictMemberAddress = true;
                }

                SelectedCompanyDistrict = district;
                SelectedCompanySubDistrict = subDistrict;
                NewMember.company_address = parsed.address ?? "";

                // Zipcode precedence: the parsed zipcode, then the sub-district's ZIP_CODE, then
                // blank.
                if (!string.IsNullOrWhiteSpace(parsed.zipcode))
                    NewMember.company_zipcode = parsed.zipcode;
                else if (subDistrict != null)
                    NewMember.company_zipcode = subDistrict.ZIP_CODE;
                else
                    NewMember.company_zipcode = "";
            }
            finally
            {
                // Reset even when a setter did not consume its flag, as happens when no province
                // or district was found.
                isUseProvinceMemberAddress = false;
                isUseDistrictMemberAddress = false;
                isUseSubDistrictMemberAddress = false;
            }

            return true;
        }

        /// <summary>
        /// Turning credit on sets 30 days. Turning it off keeps the days value, but
        /// VerifyCreditOption no longer checks it.
        /// </summary>
        void OnToggleShowingCreditPanel()
        {
            if (NewMember != null)
            {
                NewMember.member_credit_status = isShowingCreditPanel;
                if (isShowingCreditPanel)
                {
                    NewMember.member_credit = 30;
                }
            }
        }

        void OnClearSearchText()
        {
            FilterMemberlist = "";
        }

        /// <summary>
        /// A new view carries no Filter or CustomSort, so callers then run OnFilterChanged,
        /// directly or through FilterMemberlist, before the view is searched. The index map is
        /// rebuilt at the same time from the list order.
        /// </summary>
        private void RebuildMemberListCollectionView()
        {
            this.MemberListCollectionView = new ListCollectionView(MemberList);
            _memberOriginalIndex = new Dictionary<Member, int>();
            for (var i = 0; i < MemberList.Count; i++)
            {
                _memberOriginalIndex[MemberList[i]] = i;
            }
        }

        /// <summary>
        /// Filter and sort apply only once the view exists. The highlight goes to the first row for
        /// a non-blank term and to none otherwise.
        /// </summary>
        void OnFilterChanged()
        {
            if (this.memberListCollectionView != null)
            {
                this.memberListCollectionView.Filter = new Predicate<object>(Contains);
                UpdateMemberSearchRelevanceSort();
            }
            UpdateMemberNotFoundState();
            SetHighlightedIndex(string.IsNullOrWhiteSpace(FilterMemberlist) ? -1 : 0);
        }

        private void UpdateMemberNotFoundState()
        {
            IsMemberNotFound = !isKioskMode
                               && !IsRefreshingMemberList
                               && !string.IsNullOrWhiteSpace(FilterMemberlist)
                               && this.memberListCollectionView != null
                               && this.memberListCollectionView.Count == 0;
        }

        /// <summary>
        /// Clamps into the view: with 5 rows, 7 becomes 4 and -3 becomes -1. An empty view always
        /// gives -1.
        /// </summary>
        private void SetHighlightedIndex(int index)
        {
            var count = this.memberListCollectionView != null ? this.memberListCollectionView.Count : 0;
            if (count == 0 || index < 0)
            {
                index = -1;
            }
            else if (index >= count)
            {
                index = count - 1;
            }
            HighlightedMemberIndex = index;
            HighlightedMember = index >= 0 ? this.memberListCollectionView.GetItemAt(index) as Member : null;
        }

        /// <summary>
        /// From no highlight, moving down starts at the first row and moving up at the last.
        /// Otherwise the step is clamped at the ends rather than wrapping, so +1 on the last of 3
        /// rows stays on row 2.
        /// </summary>
        public void MoveHighlight(int delta)
        {
            var count = this.memberListCollectionView != null ? this.memberListCollectionView.Count : 0;
            if (count == 0)
            {
                SetHighlightedIndex(-1);
                return;
            }
            var current = HighlightedMemberIndex;
            if (current < 0)
            {
                current = delta > 0 ? 0 : count - 1;
            }
            else
            {
                current += delta;
            }
            SetHighlightedIndex(current);
        }

        public void MoveHighlightToEdge(bool toLast)
        {
            var count = this.memberListCollectionView != null ? this.memberListCollectionView.Count : 0;
            SetHighlightedIndex(count == 0 ? -1 : (toLast ? count - 1 : 0));
        }

        /// <summary>
        /// Selects the highlighted member with autoConfirm, which closes the dialog without the
        /// invoice check. Returns false in kiosk mode, off tab 0, or when the highlighted member is
        /// no longer in the filtered view.
        /// </summary>
        public bool TryCommitHighlightedMember()
        {
            if (isKioskMode || SelectedTabIndex != 0) return false;
            if (this.memberListCollectionView == null) return false;

            var member = HighlightedMember;
            if (member == null || !this.memberListCollectionView.Contains(member)) return false;
            // Cancels the pending debounced Return, so it does not select a second time.
            debounceEvent.CancelDebounce();

            if (MemberComboBox != null)
            {
                try { MemberComboBox.SetCurrentValue(ComboBox.IsDropDownOpenProperty, false); }
                catch (Win32Exception) { }
            }
            // Not awaited, so true is returned before the selection finishes.
            OnSelectedMemberAsync(member, true, true);
            return true;
        }

        /// <summary>
        /// Selects without auto-confirm, so credit members show their outstanding invoices before
        /// confirmation.
        /// </summary>
        public async Task OnShowMemberDetailAsync(object member)
        {
            if (!(member is Member)) return;
            debounceEvent.CancelDebounce();
            if (MemberComboBox != null)
            {
                try { MemberComboBox.SetCurrentValue(ComboBox.IsDropDownOpenProperty, false); }
                catch (Win32Exception) { }
            }
            await OnSelectedMemberAsync(member, true, false);
        }

        /// <summary>
        /// Returns false when there is nothing to clear. Otherwise it empties the text box
        /// directly, clears the filter and returns true.
        /// </summary>
        public bool ClearSearchTextIfAny()
        {
            if (string.IsNullOrEmpty(FilterMemberlist)) return false;
            if (MemberTextBox != null)
            {
                MemberTextBox.Text = "";
                MemberTextBox.CaretIndex = 0;
            }
            FilterMemberlist = "";
            return true;
        }

        /// <summary>
        /// Opens the drop-down and focuses the text box, selecting any existing text so that new
        /// typing replaces it.
        /// </summary>
        public void FocusSearchBox()
        {
            if (MemberComboBox != null)
            {
                try { MemberComboBox.SetCurrentValue(ComboBox.IsDropDownOpenProperty, true); }
                catch (Win32Exception) { }
            }
            if (MemberTextBox == null) return;
            MemberTextBox.Focusable = true;
            MemberTextBox.Focus();
            if (string.IsNullOrEmpty(MemberTextBox.Text))
                MemberTextBox.CaretIndex = 0;
            else
                MemberTextBox.SelectAll();
        }

        /// <summary>
        /// _lastMemberRefreshUtc enforces the 10-second gap between refreshes; the timer below only
        /// drives IsMemberRefreshCoolingDown for the view.
        /// </summary>
        private DateTime _lastMemberRefreshUtc = DateTime.MinValue;

        private const int MEMBER_REFRESH_COOLDOWN_SECONDS = 10;

        private DispatcherTimer _memberRefreshCooldownTimer;
        private bool _isMemberRefreshOnCooldown;

        public bool IsMemberRefreshCoolingDown
        {
            get => _isMemberRefreshOnCooldown;
            private set => SetProperty(ref _isMemberRefreshOnCooldown, value);
        }

        private bool IsMemberRefreshOnCooldown()
        {
            return (DateTime.UtcNow - _lastMemberRefreshUtc) < TimeSpan.FromSeconds(MEMBER_REFRESH_COOLDOWN_SECONDS);
        }

        /// <summary>
        /// Restarts the countdown from the full interval. The Tick handler is attached once, when
        /// the timer is first created.
        /// </summary>
        private void StartMemberRefreshCooldown()
        {
            IsMemberRefreshCoolingDown = true;

            if (_memberRefreshCooldownTimer == null)
            {
                _memberRefreshCooldownTimer = new DispatcherTimer();
                _memberRefreshCooldownTimer.Tick += OnMemberRefreshCooldownElapsed;
            }

            _memberRefreshCooldownTimer.Stop();
            _memberRefreshCooldownTimer.Interval = TimeSpan.FromSeconds(MEMBER_REFRESH_COOLDOWN_SECONDS);
            _memberRefreshCooldownTimer.Start();
        }

        private void OnMemberRefreshCooldownElapsed(object sender, EventArgs e)
        {
            _memberRefreshCooldownTimer.Stop();
            IsMemberRefreshCoolingDown = false;
        }

        /// <summary>
        /// Reloads members from the repository, at most once per 10 seconds and never twice at
        /// once. A non-empty result replaces the RealmManager cache and MemberList. An empty or
        /// failed result keeps the current list, and a failure is only logged.
        /// </summary>
        private async Task OnRefreshMemberListAsync()
        {
            if (IsRefreshingMemberList) return;
            if (IsMemberRefreshOnCooldown()) return;

            _lastMemberRefreshUtc = DateTime.UtcNow;
            StartMemberRefreshCooldown();

            // Captured so that typing during the refresh can be detected afterwards.
            var keyword = FilterMemberlist;
            IsRefreshingMemberList = true;
            IsMemberNotFound = false;
            try
            {
                var membersData = await _repository.LoadMembersAsync(true, false, true);
                if (membersData != null && membersData.Count > 0)
                {
                    await Task.Run(() =>
                    {
                        _realmManager.DeleteMemberAll();
                        _realmManager.AddMemberList(membersData);
                    });

                    MemberList = new ObservableCollection<Member>(membersData);
                    RebuildMemberListCollectionView();
                    this.hasRefreshMemberList = true;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
            }
            finally
            {
                // Cleared before the filter is reapplied, so UpdateMemberNotFoundState can report
                // an empty search again. Either branch below runs OnFilterChanged once on the
                // rebuilt view.
                IsRefreshingMemberList = false;
                if (FilterMemberlist != keyword)
                {
                    // carried over input while re-fetching — search wasn't applied, so re-apply now
                    FilterMemberlist = keyword;
                }
                else
                {
                    OnFilterChanged();
                }
            }
        }

        /// <summary>
        /// Whitespace splits the term into keywords, and a member passes only when every keyword
        /// matches at least one field. "jo 081" needs one field containing jo and one containing
        /// 081.
        /// </summary>
        public bool Contains(object e)
        {
            var member = (Member)e;
            if (string.IsNullOrWhiteSpace(FilterMemberlist) || FilterMemberlist.Length == 0)
                return true;

            var keywords = FilterMemberlist.ValueOrDefault().ToLower().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);

            return keywords.All(keyword => MatchesFilterKeyword(member, keyword));
        }

        /// <summary>
        /// Spaces are stripped from the names, and first and last names are also joined, so a
        /// keyword spanning both parts matches. First name "Mary" and last name "Ann" give
        /// "maryann", which contains "ryan". The phone is compared without lowercasing.
        /// </summary>
        bool MatchesFilterKeyword(Member member, string keyword)
        {
            var firstName = member.firstname.ValueOrDefault().ToLower().Replace(" ", "");
            var lastName = member.lastname.ValueOrDefault().ToLower().Replace(" ", "");
            var fullName = firstName + lastName;

            return firstName.Contains(keyword)
                   || lastName.Contains(keyword)
                   || fullName.Contains(keyword)
                   || member.code.ValueOrDefault().ToLower().Contains(keyword)
                   || member.id_card.ValueOrDefault().ToLower().Contains(keyword)
                   || member.phonenumber.ValueOrDefault().Contains(keyword)
                   || member.key_card_id.ValueOrDefault().ToLower().Contains(keyword);
        }

        /// <summary>
        /// Only searches with two or more keywords get the relevance sort; a single keyword keeps
        /// the list order.
        /// </summary>
        private void UpdateMemberSearchRelevanceSort()
        {
            if (this.MemberListCollectionView == null) return;

            this.MemberListCollectionView.CustomSort = HasMultipleKeywords(FilterMemberlist)
                ? new MemberSearchRelevanceComparer(this, NormalizeForSearchMatch(FilterMemberlist))
                : null;
        }

        static bool HasMultipleKeywords(string term)
        {
            if (string.IsNullOrWhiteSpace(term)) return false;

            var keywords = term.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            return keywords.Length > 1;
        }

        /// <summary>
        /// Lowercases and collapses whitespace runs into single spaces, so "  Jo   SM " becomes "jo
        /// sm".
        /// </summary>
        static string NormalizeForSearchMatch(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;

            var lower = value.ToLower();
            var tokens = lower.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            return string.Join(" ", tokens);
        }

        /// <summary>
        /// Joins first and last name with a space and normalizes the result for the comparer.
        /// </summary>
        static string GetNormalizedFullName(Member member)
        {
            var full = (member.firstname.ValueOrDefault() + " " + member.lastname.ValueOrDefault());
            return NormalizeForSearchMatch(full);
        }

        // Lower = better match (keywords occur earlier in the name)
        static int ComputeKeywordPositionScore(string normalizedText, string normalizedSearchTerm)
        {
            // Sums the first position of each keyword. In "mary ann", searching "ann ma" scores 5
            // + 0 = 5, and a missing keyword adds the text length.
            if (string.IsNullOrEmpty(normalizedSearchTerm)) return 0;

            // Splitting on a single space is enough because the term is already normalized.
            var keywords = normalizedSearchTerm.Split(' ');
            var score = 0;
            foreach (var keyword in keywords)
            {
                if (string.IsNullOrEmpty(keyword)) continue;

                var idx = normalizedText.IndexOf(keyword, StringComparison.Ordinal);
                score += idx >= 0 ? idx : normalizedText.Length; // penalize missing keyword with max length
            }
            return score;
        }

        // Note: This is O(n*m) time and memory; fine for name-sized strings.
        static int ComputeLevenshteinDistance(string s, string t)
        {
            // Edit distance: the fewest single-character insertions, deletions and substitutions,
            // so "kitten" to "sitting" is 3. When one side is empty, the cost is the other side's
            // length.
            if (string.IsNullOrEmpty(s))
            {
                return string.IsNullOrEmpty(t) ? 0 : t.Length;
            }
            if (string.IsNullOrEmpty(t)) return s.Length;

            var n = s.Length;
            var m = t.Length;
            var d = new int[n + 1, m + 1];

            // First column and row: turning a prefix into the empty string costs its length. The
            // post-increment inside the assignment advances each loop.
            for (var i = 0; i <= n; d[i, 0] = i++) { }
            for (var j = 0; j <= m; d[0, j] = j++) { }

            for (var i = 1; i <= n; i++)
            {
                var sChar = s[i - 1];
                for (var j = 1; j <= m; j++)
                {
                    var cost = (t[j - 1] == sChar) ? 0 : 1;
                    // Takes the cheapest of deleting from s, inserting from t, or substituting,
                    // which is free when the characters match.
                    d[i, j] = Math.Min(
                        Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1),
                        d[i - 1, j - 1] + cost
                    );
                }
            }
            return d[n, m];
        }

        /// <summary>
        /// Three-level ordering: keyword position score, then edit distance to the whole search
        /// string, then original list position. Every comparison recomputes both scores from
        /// scratch.
        /// </summary>
        class MemberSearchRelevanceComparer : IComparer
        {
            private readonly MemberViewModel _owner;
            private readonly string _normalizedSearch;

            public MemberSearchRelevanceComparer(MemberViewModel owner, string normalizedSearch)
            {
                _owner = owner;
                _normalizedSearch = normalizedSearch;
            }

            public int Compare(object x, object y)
            {
                var mx = x as Member;
                var my = y as Member;
                // Items that are not members compare as equal.
                if (mx == null || my == null) return 0;

                var fullX = GetNormalizedFullName(mx);
                var fullY = GetNormalizedFullName(my);

                // 1) Keyword position score (earlier matches rank higher)
                int scoreX = ComputeKeywordPositionScore(fullX, _normalizedSearch);
                int scoreY = ComputeKeywordPositionScore(fullY, _normalizedSearch);
                if (scoreX != scoreY) return scoreX.CompareTo(scoreY);

                // 2) Levenshtein distance to the search string (closer typo rank higher)
                int distX = ComputeLevenshteinDistance(fullX, _normalizedSearch);
                int distY = ComputeLevenshteinDistance(fullY, _normalizedSearch);
                if (distX != distY) return distX.CompareTo(distY);

                // 3) Stable fallback: original order
                return _owner.GetMemberOriginalIndex(mx).CompareTo(_owner.GetMemberOriginalIndex(my));
            }
        }

        /// <summary>
        /// Looks up the position recorded by RebuildMemberListCollectionView.
        /// </summary>
        int GetMemberOriginalIndex(Member member)
        {
            if (!_memberOriginalIndex.TryGetValue(member, out var index))
                return int.MaxValue; // show unknown members at the end
            return index;
        }

        /// <summary>
        /// Also refreshes SubmitCreateMemberCommand, which has no ObservesProperty for isOnline.
        /// </summary>
        void NetworkChange_NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            isOnline = e.IsAvailable;
            if (SubmitCreateMemberCommand != null)
            {
                SubmitCreateMemberCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Assembles scanner input from key presses. A gap longer than KeyCardIDSpeed ms starts a
        /// new buffer: with speed 50, a reader sending keys 10 ms apart fills it, while typing 200
        /// ms apart keeps restarting it. At KeyCardIDLength characters, the code has spaces removed
        /// and a leading non-alphanumeric character dropped, and must then equal exactly one
        /// key_card_id. Otherwise an alert shows the code.
        /// </summary>
        private async void SearchMemberByScanCode(Key key)
        {
            TimeSpan timeSpan = DateTime.Now - this._lastKeystroke;
            if (timeSpan.TotalMilliseconds > SolveNorettings.KeyCardIDSpeed)
            {
                this._barcode.Clear();
            }

            var c = KeyboardHelper.KeyToChar(key);

            // Keys with no character and whitespace keys are not buffered, but they still update
            // _lastKeystroke.
            if (c != char.MinValue && !string.IsNullOrWhiteSpace(c.ToString()))
            {
                this._barcode.Add(c);
            }
            this._lastKeystroke = DateTime.Now;

            if (this._barcode.Count >= SolveNorettings.KeyCardIDLength)
            {
                this.keySearch = new string(this._barcode.ToArray());

                try
                {
                    this.keySearch = this.keySearch.Replace(" ", String.Empty);
                    // Only the first character is filtered, so ";12AB" becomes "12AB" while
                    // punctuation later in the code stays. An all-space buffer fails here and is
                    // dropped by the catch.
                    string prefix = this.keySearch.Substring(0, 1);
                    string barcodeValue = this.keySearch.Substring(1);

                    // filter only alpanumeric characters
                    prefix = Regex.Replace(prefix, @"[^0-9a-zA-Z]+", "");
                    barcodeValue = prefix + barcodeValue;

                    var member = MemberList.Where(item => item.key_card_id != null && item.key_card_id.Equals(barcodeValue));
                    if (member.ToList().Count == 1)
                    {
                        await OnSelectedMemberAsync(member.ToList()[0], true, false);
                    }
                    else
                    {
                        ShowAlertMessage("รหัสที่ค้นหา: " + barcodeValue, "ไม่พบข้อมูลสมาชิก");
                    }
                }
                catch (Exception)
                {
                }

                // The buffer is emptied after every attempt, matched or not.
                this._barcode.Clear();
            }
        }
        /// <summary>
        /// Key handler for the dialog, doing nothing while loading. In kiosk mode on tab 0, Escape
        /// closes, Back or Delete erase a digit, Return submits the number and digits are typed.
        /// Every other key goes to the scanner buffer when it is enabled and restarts a 0.5 second
        /// debounce that acts only on Return.
        /// </summary>
        public void KeyDownEventHandler(KeyEventArgs e)
        {
            try
            {
                if (isLoading)
                {
                    return;
                }

                var key = e.Key;

                if (isKioskMode && this.SelectedTabIndex == 0)
                {
                    if (key == Key.Escape)
                    {
                        CloseDialogCommand.Execute();
                        return;
                    }
                    if (key == Key.Back || key == Key.Delete)
                    {
                        OnRemoveNumpad();
                        return;
                    }
                    if (key == Key.Return)
                    {
                        if (SearchMemberByPhoneNumberCommand.CanExecute())
                        {
                            SearchMemberByPhoneNumberCommand.Execute();
                        }
                        return;
                    }

                    // Non-digit keys fall through to the scanner and debounce code below.
                    char c = Helper.InputKey.GetCharFromKey(e.Key);
                    if (c >= '0' && c <= '9')
                    {
                        OnClickNumpad(c.ToString());
                        return;
                    }


                }
                // Every key is passed to the card reader buffer as it arrives, without debounce.
                if (this.SelectedTabIndex == 0 && SolveNorettings.isEnableRFIDReader)
                {
                    SearchMemberByScanCode(key);
                }
                debounceEvent.Debounce(() =>
                    {
                        if (key == Key.Return)
                        {
                            // Return takes the first row of the filtered, sorted view rather than
                            // the highlighted one, and confirms it. Otherwise it confirms the
                            // current selection or feeds the scanner once more.
                            if (!string.IsNullOrWhiteSpace(this.FilterMemberlist) && this.MemberListCollectionView.Count > 0)
                            {
                                var member = (Member)this.MemberListCollectionView.GetItemAt(0);
                                OnSelectedMemberAsync(member, true, true);
                            }
                            else if (SelectedMember != null)
                            {
                                OnConfirmSelectedMember();
                            }
                            else if (this.SelectedTabIndex == 0 && SolveNorettings.isEnableRFIDReader)
                            {
                                SearchMemberByScanCode(key);
                            }
                        }
                    }
                    , TimeSpan.FromSeconds(0.5));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Also blocks closing the dialog by clicking outside it while loading.
        /// </summary>
        private void ShowLoading()
        {
            this.isLoading = true;
            this.isEnableCloseOutside = false;
        }

        private void HideLoading()
        {
            this.isLoading = false;
        }

        /// <summary>
        /// Not awaited; the alert shows in this dialog's host.
        /// </summary>
        private void ShowAlertMessage(string message, string title)
        {
            this.isEnableCloseOutside = false;
            Helper.Utility.Instance.ShowAlertDialogAsync(title, message, "", MEMBER_DIALOG_HOST);
        }

        /// <summary>
        /// Sends one App Center event named MemberView with the action name.
        /// </summary>
        static void SendTrackAnlytics(string eventAction)
        {
            Analytics.TrackEvent("MemberView", new Dictionary<string, string> {
                    { "EventAction", eventAction },
            });
        }

        static void SendTrackNavigateAnlytics()
        {
            Analytics.TrackEvent("MemberView", new Dictionary<string, string> {
                    { "EventAction", "Navigate" },
            });
        }

        /// <summary>
        /// Shows a no-access alert when access is false, and returns access. The catch only covers
        /// a failure in showing that alert.
        /// </summary>
        bool CheckPermission(bool access)
        {
            try
            {
                if (!access)
                {
                    ShowAlertMessage("คุณไม่มีสิทธิ์เข้าถึงข้อมูล", "DialogConfirmErrorCommonTitle".Translate());
                }
                return access;
            }
            catch (Exception ex)
            {
                ShowAlertMessage(ex.Message, "DialogConfirmErrorCommonTitle".Translate());
            }
            return false;
        }
        /// <summary>
        /// Searches the list with the card holder's first name, opens the drop-down and puts the
        /// caret at the start of the box.
        /// </summary>
        public void OnSearchByIDCard()
        {
            if (IdCardInfo != null)
            {
                var name = IdCardInfo.ThaiPersonalInfo.FirstName;
                FilterMemberlist = name;
                try
                {
                    MemberComboBox.IsDropDownOpen = true;
                }
                catch (Win32Exception) { }

                MemberTextBox.Focusable = true;
                MemberTextBox.Focus();
                MemberTextBox.CaretIndex = 0;
            }
        }

        /// <summary>
        /// Each subscribe helper has an unsubscribe twin, which the teardown paths call before
        /// disposing the monitor.
        /// </summary>
        private void subscribeDeviceMonitor()
        {
            this._deviceMonitor.Initialized += this._deviceMonitor_Initialized;
            this._deviceMonitor.StatusChanged += this._deviceMonitor_StatusChanged;
        }

        private void unsubscribeDeviceMonitor()
        {
            this._deviceMonitor.Initialized -= this._deviceMonitor_Initialized;
            this._deviceMonitor.StatusChanged -= this._deviceMonitor_StatusChanged;
        }

        private void subscribeCardMonitor()
        {
            this._cardMonitor.Initialized += this._monitorReader_Initialized;
            this._cardMonitor.CardInserted += this._monitorReader_CardInserted;
            this._cardMonitor.CardRemoved += this._monitorReader_CardRemoved;
        }

        private void unsubscribeCardMonitor()
        {
            this._cardMonitor.Initialized -= this._monitorReader_Initialized;
            this._cardMonitor.CardInserted -= this._monitorReader_CardInserted;
            this._cardMonitor.CardRemoved -= this._monitorReader_CardRemoved;
        }

        /// <summary>
        /// Creates the PC/SC device and card monitors only when the ID-card setting is on, and
        /// starts the device monitor. The card monitor starts once a reader is known. Failures
        /// leave the readers off without notice.
        /// </summary>
        void StartSmartCardReader()
        {
            try
            {
                if (SolveNorettings.isEnableIDCard)
                {
                    this._deviceMonitor = DeviceMonitorFactory.Instance.Create(SCardScope.System);
                    this._cardMonitor = MonitorFactory.Instance.Create(SCardScope.System);
                    this._cardReader = new ThaiNationalIDCardReader();
                    subscribeDeviceMonitor();
                    this._deviceMonitor.Start();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Uses the first reader listed; when there is none, the card monitor is not started.
        /// </summary>
        private void _deviceMonitor_Initialized(object sender, DeviceChangeEventArgs e)
        {
            if (e.AllReaders.Count() > 0)
            {
                DeviceReaderName = e.AllReaders.ToList()[0];
                IsIDCardReaderConnected = true;
                subscribeCardMonitor();
                this._cardMonitor.Start(DeviceReaderName);
            }
        }

        /// <summary>
        /// Detaching a reader clears the card data and selection and disposes the card monitor.
        /// Attaching one creates a fresh monitor and reader and returns to tab 0. Both can occur in
        /// one event, and the detach is handled first.
        /// </summary>
        private void _deviceMonitor_StatusChanged(object sender, DeviceChangeEventArgs e)
        {
            if (e.DetachedReaders.Count() > 0)
            {
                IsIDCardReaderConnected = false;
                IdCardInfo = null;
                SelectedMember = null;
                unsubscribeCardMonitor();
                this._cardMonitor.Cancel();
                this._cardMonitor.Dispose();
            }

            if (e.AttachedReaders.Count() > 0)
            {
                DeviceReaderName = e.AttachedReaders.ToList()[0];
                IsIDCardReaderConnected = true;
                SelectedTabIndex = 0;

                var mf = MonitorFactory.Instance;

                this._cardMonitor = mf.Create(SCardScope.System);
                this._cardReader = new ThaiNationalIDCardReader();
                subscribeCardMonitor();
                this._cardMonitor.Start(DeviceReaderName);
            }
        }

        /// <summary>
        /// A card already in the reader when monitoring starts is read at once, without the loading
        /// indicator.
        /// </summary>
        private void _monitorReader_Initialized(object sender, CardStatusEventArgs e)
        {
            // The state enum is checked through its text, split on commas, for an item equal to
            // Present.
            var stateList = e.State.ToString().Split(',');

            var isPresent = stateList.Any(item => item == "Present");

            if (isPresent && !string.IsNullOrWhiteSpace(DeviceReaderName))
            {
                ChooseOrCreateMember();
            }
        }

        /// <summary>
        /// A newly inserted card drops the previous card and selection, and is read with the
        /// loading indicator.
        /// </summary>
        private void _monitorReader_CardInserted(object sender, CardStatusEventArgs e)
        {
            IdCardInfo = null;
            SelectedMember = null;
            var stateList = e.State.ToString().Split(',');

            var isPresent = stateList.Any(item => item == "Present");

            if (isPresent && !string.IsNullOrWhiteSpace(DeviceReaderName))
            {
                ChooseOrCreateMember(true);
            }
        }

        private void _monitorReader_CardRemoved(object sender, CardStatusEventArgs e)
        {
            IdCardInfo = null;
            SelectedMember = null;
        }

        /// <summary>
        /// Copies the card into the form on tab 1: ID number, names through the
        /// punctuation-filtering setters, birth date, sex index and address text. It then runs the
        /// address parser.
        /// </summary>
        void OnCopyDataFromIDCard()
        {
            if (this.SelectedTabIndex == 1 && IdCardInfo != null)
            {
                this.isAddMore = true;

                this.isShowingAddress = true;
                NewMember.address_status = isShowingAddress;
                NewMember.id_card = IdCardInfo.CitizenID;
                FirstName = IdCardInfo.ThaiPersonalInfo.FirstName;
                LastName = IdCardInfo.ThaiPersonalInfo.LastName;
                DateOfBirth = IdCardInfo.DateOfBirth;
                // The card's Sex text is parsed as the picker index. 1 and 2 give male and female
                // and any other number gives no_gender, while non-numeric text throws.
                SelectedSexIndex = int.Parse(IdCardInfo.Sex);
                AddressSuggest = IdCardInfo.AddressInfo.ToString();

                //เรียกเช็ค ตำบล อำเภอ ปลายทาง
                OnAddressSuggest();
            }
        }

        /// <summary>
        /// Reads the inserted card on the UI thread. Dispatcher.Invoke runs an async lambda, so it
        /// returns at the first await and does not wait for the read. An exactly matching id_card
        /// selects that member and keeps the card data; no match enables adding a new member.
        /// </summary>
        private void ChooseOrCreateMember(bool isShowLoading = false)
        {
            Application.Current.Dispatcher.Invoke(new Action(async () =>
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(DeviceReaderName))
                    {
                        return;
                    }

                    if (isShowLoading) ShowLoading();

                    Keyboard.ClearFocus();
                    this.SelectedTabIndex = 0;

                    var personalPhoto = await _cardReader.GetPersonalPhotoAsync(DeviceReaderName, "bitmap");

                    this.IdCardInfo = personalPhoto;

                    var idCard = personalPhoto.CitizenID;
                    var member = MemberList.Where(item => item.id_card != null && item.id_card.Equals(idCard));
                    // Two or more matches select no one and leave CanAddNewMember false.
                    CanAddNewMember = member.ToList().Count == 0 ? true : false;

                    if (member.ToList().Count == 1)
                    {
                        await OnSelectedMemberAsync(member.ToList()[0], false, false);
                    }

                    HiddenButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    await FocusConfirmButton();

                    HideLoading();
                }
                catch (Exception ex)
                {
                    HideLoading();
                    // The protocol errors named in these messages dispose every reader object, so
                    // no more cards are read in this dialog. Other errors are shown.
                    if (ex.Message.Contains("The requested protocols") || ex.Message.Contains("SmartCard not support") || ex.Message.Contains("Protocol not supported"))
                    {
                        if (_cardMonitor != null)
                        {
                            try
                            {
                                unsubscribeCardMonitor();
                                _cardMonitor.Dispose();
                            }
                            catch (Exception)
                            {
                            }
                        }

                        if (_deviceMonitor != null)
                        {
                            try
                            {
                                unsubscribeDeviceMonitor();
                                _deviceMonitor.Dispose();
                            }
                            catch (Exception)
                            {
                            }
                        }

                        if (_cardReader != null)
                        {
                            try
                            {
                                _cardReader.Close();
                            }
                            catch (Exception)
                            {
                            }
                        }
                        return;
                    }
                    ShowAlertMessage(ex.Message, "DialogConfirmErrorCommonTitle".Translate());
                }
            }));

        }

        /// <summary>
        /// The flag is set before the tab change, because the tab change starts LoadDataAsync,
        /// which reads it.
        /// </summary>
        void OnAddNewMember()
        {
            this.IsContinueAddMember = true;
            SelectedTabIndex = 1;
        }

        /// <summary>
        /// Closing is never refused.
        /// </summary>
        public bool CanCloseDialog()
        {
            return true;
        }

        /// <summary>
        /// Stops the refresh cooldown timer, disposes the card and device monitors and closes the
        /// card reader, ignoring each failure. Listeners get MemberSentEvent only when a member was
        /// created or the list was refreshed.
        /// </summary>
        public void OnDialogClosed()
        {
            if (this._memberRefreshCooldownTimer != null)
            {
                this._memberRefreshCooldownTimer.Stop();
                this._memberRefreshCooldownTimer.Tick -= this.OnMemberRefreshCooldownElapsed;
                this._memberRefreshCooldownTimer = null;
            }
            if (_cardMonitor != null)
            {
                try
                {
                    unsubscribeCardMonitor();
                    _cardMonitor.Dispose();
                }
                catch (Exception)
                {
                }
            }

            if (_deviceMonitor != null)
            {
                try
                {
                    unsubscribeDeviceMonitor();
                    _deviceMonitor.Dispose();
                }
                catch (Exception)
                {
                }
            }

            if (_cardReader != null)
            {
                try
                {
                    _cardReader.Close();
                }
                catch (Exception)
                {
                }
            }

            if (hasCreateNewMember || hasRefreshMemberList)
            {
                _ea.GetEvent<MemberSentEvent>().Publish();
            }

            _ea.GetEvent<SOLVENORhowMemberEnterReceiveEvent>().Unsubscribe(this.SOLVENORhowMemberEnterSubscribe);
        }

        /// <summary>
        /// Reads the shared settings first, then the dialog parameters, then the setting-backed
        /// properties, and finally picks the start tab and starts the card reader. A NewMember
        /// parameter is an EcommerceUser and makes the dialog open on tab 1.
        /// </summary>
        public async void OnDialogOpened(IDialogParameters parameters)
        {
            Log.Information(MethodBase.GetCurrentMethod().Name + " " + this.GetType().Name + "\n");
            try
            {
                // Must be set before the settings setters below. Each writes back into
                // SolveNorettings, persists to SQLite and may track analytics.
                this.SolveNorettings = Utility.Instance.SolveNorettings;

                if (parameters.ContainsKey("isKioskMode"))
                {
                    // Kiosk mode narrows the dialog to 462 and swaps the title.
                    this.isKioskMode = parameters.GetValue<bool>("isKioskMode");
                    if (this.isKioskMode)
                    {
                        Title = "สะสมแต้ม / ใช้ส่วนลด";
                        this.WidthDialog = 462;
                        this.isHideDecimalButton = true;
                    }
                }

                if (parameters.ContainsKey("ShopSetting"))
                {
                    this.ShopSetting = parameters.GetValue<Shop>("ShopSetting");

                }

                if (parameters.ContainsKey("MemberList"))
                {
                    // MemberList is replaced and indexed; its filter is applied when
                    // FilterMemberlist is assigned below.
                    var items = parameters.GetValue<List<Member>>("MemberList");

                    MemberList = new ObservableCollection<Member>(items);
                    RebuildMemberListCollectionView();
                }

                if (parameters.ContainsKey("NewMember"))
                {
                    this.EcommerceUser = parameters.GetValue<EcommerceUser>("NewMember");
                }


                if (parameters.ContainsKey("IsRequestTaxMode"))
                {
                    isRequestTaxMode = parameters.GetValue<bool>("IsRequestTaxMode");
                }

                isOpenMemberViewAutomatic = SolveNorettings.isOpenMemberViewAutomatic;

                isEnableRFIDReader = SolveNorettings.isEnableRFIDReader;
                KeyCardIDLength = SolveNorettings.KeyCardIDLength > 0 ? SolveNorettings.KeyCardIDLength.ToString() : "";
                KeyCardIDSpeed = SolveNorettings.KeyCardIDSpeed;

                allowRegisterMemberOnlyPhone = SolveNorettings.allowRegisterMemberOnlyPhone;

                // Assigned after EcommerceUser and isKioskMode are known, because tab 1 or kiosk
                // mode starts LoadDataAsync from the setter.
                this.SelectedTabIndex = this.EcommerceUser != null ? 1 : 0;

                this.SelectedMember = null;

                this.FilterMemberlist = null;

                CountryList = new ObservableCollection<Country>();
                ProvinceList = new ObservableCollection<Province>();
                MemberTypeList = new ObservableCollection<MemberType>();
                PriceLevelList = new ObservableCollection<PriceLevel>();
                DistrictList = new ObservableCollection<District>();
                DistrictCompanyList = new ObservableCollection<District>();

                // The phone pad reopens automatically when the last search pad closed with OK,
                // except in kiosk mode.
                if (Utility.Instance.autoOpenMemberPhonePad)
                {
                    if (!this.isKioskMode)
                    {
                        OnOpenSearchNumpad();
                    }
                }

                StartSmartCardReader();
                SendTrackNavigateAnlytics();
            }
            catch (Exception ex)
            {
                await Task.Delay(300);
                ShowAlertMessage(ex.Message, "DialogConfirmErrorCommonTitle".Translate());
            }
        }
    }
}
