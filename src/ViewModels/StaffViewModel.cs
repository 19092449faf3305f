/*
 * Staff picker dialog. OnDialogOpened loads "StaffList" into an ObservableCollection wrapped by a
 * ListCollectionView, and every change of FilterStaffList reinstalls the filter so that name,
 * phone and code searches narrow the list. Picking a staff member, by click, by Enter on the first
 * filtered row, or by a numpad match, stores the result of ObjectCopier.Clone in SelectedStaff,
 * clears the search and moves focus to the confirm button. Confirming closes with OK and
 * "SelectedStaff". When the numpad-by-default setting is on, StaffPadView opens at once and its
 * result confirms or cancels this dialog after a short delay.
 */
using Microsoft.AppCenter.Analytics;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Services;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;

namespace solbeto.ViewModels
{
    public class StaffViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Dialog host identifier used for every alert this view model shows.
        /// </summary>
        private const string STAFF_DIALOG_HOST = "StaffDialogHost";
        private const double LONG_DEBOUNCE_TIME = 1.0;

        /// <summary>
        /// Timer passed to the Debounce extension in KeyDownEventHandler, together with a 0.5
        /// second span.
        /// </summary>
        DispatcherTimer debounceEvent = new DispatcherTimer();

        private string keySearch = "";
        private DateTime _lastKeystroke = new DateTime(0);

        private IEventAggregator _ea;
        private readonly IDialogService _dialogService;

        #region basic property

        private string _title = "พนักงาน";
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
        public bool isLoading
        {
            get { return _isLoading; }
            set
            {
                SetProperty(ref _isLoading, value);
            }
        }

        private bool _isOnline;
        public bool isOnline
        {
            get { return _isOnline; }
            set
            {
                SetProperty(ref _isOnline, value);
            }
        }

        private int _selectedTabIndex;

        public int SelectedTabIndex
        {
            get { return _selectedTabIndex; }
            set
            {
                SetProperty(ref _selectedTabIndex, value);
            }
        }

        /// <summary>
        /// Replaced with a new collection each time the dialog opens with a "StaffList" parameter.
        /// </summary>
        private ObservableCollection<Staff> _staffList;
        public ObservableCollection<Staff> StaffList
        {
            get { return _staffList; }
            set
            {
                SetProperty(ref _staffList, value);
            }
        }

        /// <summary>
        /// Stays null until a staff list arrives, which is why OnFilterChanged checks it for null.
        /// </summary>
        private ListCollectionView _staffListCollectionView;
        public ListCollectionView StaffListCollectionView
        {
            get { return _staffListCollectionView; }
            set
            {
                SetProperty(ref _staffListCollectionView, value);
            }
        }


        /// <summary>
        /// Holds the ObjectCopier.Clone result for the picked item. OnConfirmSelectedStaff does
        /// nothing while it is null.
        /// </summary>
        private Staff _selectedStaff;
        public Staff SelectedStaff
        {
            get { return _selectedStaff; }
            set
            {
                SetProperty(ref _selectedStaff, value);
            }
        }

        /// <summary>
        /// The setter reinstalls the filter after SetProperty stores the new text, so Contains
        /// reads the new value. Assigning ListCollectionView.Filter makes the view re-run the
        /// predicate, even when the text did not change.
        /// </summary>
        private string _filterStaffList;
        public string FilterStaffList
        {
            get { return _filterStaffList; }
            set
            {
                SetProperty(ref _filterStaffList, value);
                OnFilterChanged();
            }
        }

        private PermissionData _permission;
        public PermissionData Permission
        {
            get { return _permission; }
            set
            {
                SetProperty(ref _permission, value);
            }
        }

        private SolveNorettings _solveNorettings;
        public SolveNorettings SolveNorettings
        {
            get { return _solveNorettings; }
            set
            {
                SetProperty(ref _solveNorettings, value);
            }
        }


        #endregion


        #region Command



        #endregion

        public DelegateCommand ResetFilterCommand
        {
            get; private set;
        }

        public DelegateCommand<object> SelectedStaffCommand
        {
            get; private set;
        }
        public DelegateCommand ConfirmSelectedStaffCommand
        {
            get; private set;
        }


        public DelegateCommand ClearSearchTextCommand
        {
            get; private set;
        }

        public DelegateCommand SearchStaffWithNumPadCommand
        {
            get; private set;
        }


        public StaffViewModel(IEventAggregator ea, IShopsRepository repository, IDialogService dialogService)
        {
            _ea = ea;
            _dialogService = dialogService;
            // Read once at construction; later changes in PermissionHelper are not picked up.
            Permission = PermissionHelper.Instance.permission;
            StaffList = new ObservableCollection<Staff>();

            SelectedStaffCommand = new DelegateCommand<object>(OnSelectedStaff);
            ConfirmSelectedStaffCommand = new DelegateCommand(OnConfirmSelectedStaff);
            ClearSearchTextCommand = new DelegateCommand(OnClearSearchText);
            ResetFilterCommand = new DelegateCommand(OnResetFilter);
            SearchStaffWithNumPadCommand = new DelegateCommand(OnSearchStaffWithNumPadCommand);

            // Connectivity is checked once here and not refreshed.
            this.isOnline = DetectedConnectInternet.IsConnectedToInternet();
        }

        /// <summary>
        /// The index is a decimal string, and int.Parse throws on anything else. The tab changes
        /// only when the index differs.
        /// </summary>
        private void OnSelectedTabs(string index)
        {
            if (SelectedTabIndex != int.Parse(index))
            {
                SelectedTabIndex = int.Parse(index);
            }
        }

        /// <summary>
        /// Items that are not Staff are ignored. The search is cleared so the full list shows
        /// again, then focus moves to the confirm button.
        /// </summary>
        private async void OnSelectedStaff(object staff)
        {
            if (staff is Staff selectStaff)
            {
                this.SelectedStaff = ObjectCopier.Clone(selectStaff);

                OnClearSearchText();

                await FocusConfirmButton();
            }
        }

        private void OnFilterChanged()
        {
            if (StaffListCollectionView != null)
                StaffListCollectionView.Filter = new Predicate<object>(Contains);
        }

        /// <summary>
        /// Filter predicate. Text is lowercased and spaces removed on both sides. For example, "Ann
        /// Lee" becomes "annlee" and matches first name "Ann" plus last name "Lee" through
        /// fullName. A search of "081" matches phone "081-234-5678" once dashes are removed, and
        /// "s1" matches code "S12".
        /// </summary>
        public bool Contains(object e)
        {
            Staff a = (Staff)e;
            // A null or blank filter lets every staff member through.
            if ((string.IsNullOrWhiteSpace(FilterStaffList) || FilterStaffList.Length == 0))
            {
                return true;
            }

            string strSearch = this.FilterStaffList.ValueOrDefault().ToLower().Replace(" ", "");
            string firstName = a.firstname.ValueOrDefault().ToLower().Replace(" ", "");
            string lastName = a.lastname.ValueOrDefault().ToLower().Replace(" ", "");
            string fullName = firstName + lastName;
            return firstName.Contains(strSearch) || lastName.Contains(strSearch) || fullName.Contains(strSearch) || a.phonenumber.ValueOrDefault().Replace("-", "").Contains(strSearch) || a.code.ToLower().Contains(strSearch);
        }

        private void OnClearSearchText()
        {
            FilterStaffList = "";
        }

        /// <summary>
        /// Unlike OnClearSearchText, this also clears the selection.
        /// </summary>
        private void OnResetFilter()
        {
            SelectedStaff = null;
            FilterStaffList = "";
        }

        private void OnSearchStaffWithNumPadCommand()
        {
            DialogParameters d = new DialogParameters();
            // A new list is passed to the pad dialog, which only reads it.
            d.Add("StaffList", new List<Staff>(StaffList));
            _dialogService.ShowDialogSafe(nameof(Views.StaffPadView), d, (r) =>
            {
                // The returned code is matched with the same rules StaffPadViewModel uses: card
                // numbers for codes over 6 characters, "S" plus the code otherwise. It therefore
                // finds the staff member the pad matched.
                if (r.Result == ButtonResult.OK)
                {
                    string Input = r.Parameters.GetValue<string>("TextNumpad");
                    foreach (var staff in StaffList)
                    {
                        if (staff.rfid_code != null && Input.Length > 6)
                        {
                            if (staff.rfid_code.Equals(Input, StringComparison.OrdinalIgnoreCase))
                            {
                                OnSelectedStaff(staff);
                                // Auto-confirm happens only in numpad-by-default mode; otherwise
                                // the selection waits for the user to confirm.
                                if (Utility.Instance.SolveNorettings.isSearchStaffWithNumPadDefault)
                                {
                                    CloseWithDelay(true);
                                }
                                break;
                            }

                        }
                        else if (staff.code.Equals("S" + Input, StringComparison.OrdinalIgnoreCase))
                        {
                            OnSelectedStaff(staff);
                            if (Utility.Instance.SolveNorettings.isSearchStaffWithNumPadDefault)
                            {
                                CloseWithDelay(true);
                            }
                            break;
                        }
                    }
                }
                else
                {
                    // In numpad-by-default mode, cancelling the pad also cancels this dialog.
                    if (Utility.Instance.SolveNorettings.isSearchStaffWithNumPadDefault)
                    {
                        CloseWithDelay(false);
                    }
                }
            });
        }

        /// <summary>
        /// Turns animation back on after OnDialogOpened turned it off, then returns the selection.
        /// </summary>
        private void OnConfirmSelectedStaff()
        {
            if (SelectedStaff != null)
            {
                DialogParameters parameters = new DialogParameters();
                parameters.Add("SelectedStaff", SelectedStaff);
                Utility.Instance.isTemporaryDisableAnimation = false;
                RequestClose?.Invoke(new DialogResult(ButtonResult.OK, parameters));
            }
        }

        /// <summary>
        /// Held so that FocusConfirmButton can move keyboard focus to it.
        /// </summary>
        private Button _confirmButton;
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

        /// <summary>
        /// OnSelectedStaff awaits this after clearing the search, so focus moves 150 ms after a
        /// pick.
        /// </summary>
        private async Task FocusConfirmButton()
        {
            await Task.Delay(150);
            Keyboard.Focus(ConfirmButton);
        }

        /// <summary>
        /// OnSelectedStaff sets SelectedStaff before its first await. The selection is therefore in
        /// place when this confirms, 100 ms later.
        /// </summary>
        private async void CloseWithDelay(bool isOK)
        {
            await Task.Delay(100);
            if (isOK)
            {
                OnConfirmSelectedStaff();
            }
            else
            {
                RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
            }
        }

        /// <summary>
        /// Ignored while loading. The first Enter with filter text selects the first visible result
        /// and clears the filter; a second Enter then confirms that selection.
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
                debounceEvent.Debounce(
                    () =>
                    {
                        if (key == Key.Return)
                        {
                            if (!string.IsNullOrWhiteSpace(FilterStaffList))
                            {
                                if (StaffListCollectionView.Count > 0)
                                {
                                    Staff firstSearch = (Staff)StaffListCollectionView.GetItemAt(0);
                                    OnSelectedStaff(firstSearch);
                                    return;
                                }
                            }

                            if (SelectedStaff != null)
                            {
                                OnConfirmSelectedStaff();
                            }
                        }
                    },
                    TimeSpan.FromSeconds(0.5)
                );
            }
            catch (Exception ex)
            {

            }
        }

        #region loading and Alert message

        private void ShowLoading()
        {
            this.isLoading = true;
        }

        private void HideLoading()
        {
            this.isLoading = false;
        }

        /// <summary>
        /// The alert is always shown in the STAFF_DIALOG_HOST dialog host.
        /// </summary>
        private void ShowAlertMessage(string message, string title, string indentifier = STAFF_DIALOG_HOST)
        {

            Utility.Instance.ShowAlertDialogAsync(header: title, content: message, identifier: STAFF_DIALOG_HOST);
        }

        #endregion

        #region anlytics

        private static void SendTrackAnlytics(string eventAction)
        {
            Analytics.TrackEvent("StaffView", new Dictionary<string, string>
            {
                { "EventAction", eventAction }
            });
        }

        /// <summary>
        /// Records a "Navigate" action; OnDialogOpened calls it once per opening.
        /// </summary>
        private static void SendTrackNavigateAnlytics()
        {
            Analytics.TrackEvent("StaffView", new Dictionary<string, string>
            {
                { "EventAction", "Navigate" }
            });
        }

        #endregion

        #region check permission
        /// <summary>
        /// ตรวจสอบสิทธิ์การเข้าถึงเมนูนี้หรือไม่
        /// </summary>
        /// <param name="access">ค่าของ bool</param>
        /// <returns>คืนค่าเป็น true หรือ false หากเป็น false จะโชว์ข้อความที่ dialog ว่าเกิดข้อผิดพลาดให้ตรวจสอบการเชื่อมต่ออินเตอร์เน็ท</returns>
        private bool CheckPermission(bool access)
        {
            try
            {
                if (!access)
                {
                    ShowAlertMessage("คุณไม่มีสิทธิ์เข้าถึงข้อมูล", "DialogConfirmErrorCommonTitle".Translate(), STAFF_DIALOG_HOST);
                }
                return access;
            }
            catch (Exception e)
            {
                ShowAlertMessage(e.Message, "DialogConfirmErrorCommonTitle".Translate(), STAFF_DIALOG_HOST);
            }
            // Reached only when the try block throws.
            return false;
        }



        #endregion

        #region dialog service


        public event Action<IDialogResult> RequestClose;

        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
        }

        private Shop _shopSetting;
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

        /// <summary>
        /// Turns animation off for this dialog; OnConfirmSelectedStaff turns it back on.
        /// </summary>
        public async void OnDialogOpened(IDialogParameters parameters)
        {
            Log.Information($"{MethodBase.GetCurrentMethod().Name} {this.GetType().Name}\n");
            try
            {
                Utility.Instance.isTemporaryDisableAnimation = true;

                this.SolveNorettings = Utility.Instance.SolveNorettings;

                if (parameters.ContainsKey("ShopSetting"))
                {
                    ShopSetting = parameters.GetValue<Shop>("ShopSetting");

                }

                if (parameters.ContainsKey("StaffList"))
                {
                    List<Staff> StaffList = parameters.GetValue<List<Staff>>("StaffList");
                    // Builds a new collection and view on each opening. The filter is installed on
                    // the new view when FilterStaffList is set below.
                    this.StaffList = new ObservableCollection<Staff>(StaffList);
                    this.StaffListCollectionView = new ListCollectionView(this.StaffList);
                }

                this.SelectedStaff = null;
                // OnFilterChanged runs even when the value was already null, so the new view
                // always gets the predicate. A null filter lets every staff member through.
                this.FilterStaffList = null;

                // Opens the numpad at once; its result callback may confirm or cancel this dialog.
                if (Utility.Instance.SolveNorettings.isSearchStaffWithNumPadDefault)
                {
                    OnSearchStaffWithNumPadCommand();
                }

                SendTrackNavigateAnlytics();

            }
            catch (Exception excep)
            {
                // Any failure during opening is shown as an alert after a 300 ms wait.
                await Task.Delay(300);
                ShowAlertMessage(excep.Message, "DialogConfirmErrorCommonTitle".Translate(), STAFF_DIALOG_HOST);
            }


        }

        #endregion
    }
}
