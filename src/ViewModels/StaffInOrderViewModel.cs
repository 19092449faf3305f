/*
 * Dialog view model for choosing the staff member on an order. On open it takes the staff list
 * from the dialog parameters, wraps it in a ListCollectionView and loads the shop setting and
 * permissions. Typing in the filter reapplies the Contains predicate. A staff member can be picked
 * by command, by the Enter key or through a numeric pad dialog that matches an RFID code or an
 * "S"-prefixed staff code. Confirming closes with OK and passes the selection as "SelectedStaff".
 * A shared animation-disable flag is set when the dialog opens and cleared on confirm.
 */
using Newtonsoft.Json;
using solbeto.DatabaseServices;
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
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Threading;

namespace solbeto.ViewModels
{
    public class StaffInOrderViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Dialog host identifier that error alerts from OnDialogOpened are shown in.
        /// </summary>
        private const String STAFF_IN_ORDER_DIALOG_HOST = "StaffInOrderDialogHost";
        public string Title => "www.vendor.example";

        private readonly RealmManager _realmManager;
        private readonly IDialogService _dialogService;

        /// <summary>
        /// Single timer shared by every KeyDownEventHandler call and handed to the Debounce
        /// extension with a half-second interval.
        /// </summary>
        DispatcherTimer debounceEvent = new DispatcherTimer();

        private bool _isLoading;
        public bool isLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }


        ListCollectionView _staffListCollectionView;
        public ListCollectionView StaffListCollectionView
        {
            get => _staffListCollectionView;
            set => SetProperty(ref _staffListCollectionView, value);
        }

        Staff _selectedStaff;
        public Staff SelectedStaff
        {
            get => _selectedStaff;
            set => SetProperty(ref _selectedStaff, value);
        }

        private string _filterStaffList;
        public string FilterStaffList
        {
            get => _filterStaffList;
            set
            {
                SetProperty(ref _filterStaffList, value);
                // Each change reassigns the view's Filter, which makes the ListCollectionView
                // re-evaluate every item. Before a staff list has been loaded the view is null and
                // nothing is filtered.
                this.OnFilterChanged();
            }
        }

        private SolveNorettings _solveNorettings;
        public SolveNorettings SolveNorettings
        {
            get => _solveNorettings;
            set => SetProperty(ref _solveNorettings, value);
        }


        private Shop _shopSetting;
        public Shop ShopSetting
        {
            get { return _shopSetting; }
            set { SetProperty(ref _shopSetting, value); }
        }

        private Product _product;
        public Product Product
        {
            get => _product;
            set => SetProperty(ref _product, value);
        }

        private PermissionData _permission;
        public PermissionData Permission
        {
            get => _permission;
            set => SetProperty(ref _permission, value);
        }


        ObservableCollection<Staff> _staffList;
        public ObservableCollection<Staff> StaffList
        {
            get => _staffList;
            set => SetProperty(ref _staffList, value);
        }

        public event Action<IDialogResult> RequestClose;
        public DelegateCommand ResetFilterCommand { get; private set; }
        public DelegateCommand<object> SelectedStaffCommand { get; private set; }
        public DelegateCommand ConfirmSelectedStaffCommand { get; private set; }
        public DelegateCommand ClearSearchTextCommand { get; private set; }
        public DelegateCommand SearchStaffWithNumPadCommand { get; private set; }

        public bool CanCloseDialog()
        {
            return true;
        }

        public StaffInOrderViewModel(IDialogService dialogService)
        {
            _realmManager = new RealmManager();
            _dialogService = dialogService;
            SelectedStaffCommand = new DelegateCommand<object>(OnSelectedStaff);
            ConfirmSelectedStaffCommand = new DelegateCommand(OnConfirmSelectedStaff);
            ClearSearchTextCommand = new DelegateCommand(OnClearSearchText);
            ResetFilterCommand = new DelegateCommand(OnResetFilter);
            SearchStaffWithNumPadCommand = new DelegateCommand(OnSearchStaffWithNumPadCommand);

        }

        /// <summary>
        /// Opens StaffPadView with a new list holding the current staff and with no PIN required.
        /// On OK, the entered text is checked against StaffList in order, and the first match is
        /// selected.
        /// </summary>
        private void OnSearchStaffWithNumPadCommand()
        {
            var p = new DialogParameters();
            p.Add("StaffList", new List<Staff>(StaffList));
            p.Add("RequirePin", false);

            _dialogService.ShowDialogSafe("StaffPadView", p, r =>
            {
                // Handle the result if necessary
                if (r.Result == ButtonResult.OK)
                {
                    var searchText = r.Parameters.GetValue<string>("TextNumpad");
                    foreach (var staff in StaffList)
                    {
                        // Input longer than 6 characters is treated as an RFID code for staff who
                        // have one. Such staff are compared only by RFID, case-insensitively, and
                        // the continue skips the code check for them. Staff without an RFID still
                        // reach the code check below.
                        if(staff.rfid_code != null && searchText.Length > 6)
                        {
                            if(staff.rfid_code.Equals(searchText, StringComparison.OrdinalIgnoreCase))
                            {
                                OnSelectedStaff(staff);
                                if (Utility.Instance.SolveNorettings.isSearchStaffWithNumPadDefault)
                                {
                                CloseWithDelay(isOK: true);

                                }
                                break;
                            }
                            continue;
                        }

                        // Short input is matched as a staff code by adding the "S" prefix. For
                        // example, "12" matches the code "S12" or "s12".
                        if (staff.code.Equals("S" + searchText, StringComparison.OrdinalIgnoreCase))
                        {
                            OnSelectedStaff(staff);

                            // When the numeric pad is the default search mode, a match also
                            // confirms and closes the dialog, so the pad stands in for the whole
                            // picker.
                            if (Utility.Instance.SolveNorettings.isSearchStaffWithNumPadDefault)
                            {
                                CloseWithDelay(isOK: true);
                            }

                            break;
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Waits 100 ms before confirming, or before cancelling when isOK is false. Confirming
        /// still does nothing if no staff is selected.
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
        /// Filter predicate for the list view. Names are lowercased and stripped of spaces, and
        /// phone numbers have dashes removed. For example, "Ann Lee" becomes "annlee" and matches
        /// the joined first and last name. The code is lowercased too.
        /// </summary>
        public bool Contains(object e)
        {
            Staff staff = (Staff)e;
            // An empty or whitespace-only filter lets every item through.
            if (String.IsNullOrWhiteSpace(FilterStaffList) || FilterStaffList.Length == 0) return true;
            string FilterText = FilterStaffList.ValueOrDefault().ToLower().Replace(" ", "");
            string fullname = (staff.firstname.ValueOrDefault().ToLower() + staff.lastname.ValueOrDefault().ToLower()).Replace(" ", "");
            string firstName = staff.firstname.ValueOrDefault().ToLower().Replace(" ", "");
            string lastName = staff.lastname.ValueOrDefault().ToLower().Replace(" ", "");
            // Phone numbers lose only their dashes and are not lowercased, and the filter has its
            // spaces removed. For example, the filter "555 12" becomes "55512", which matches
            // "555-1234" stored as "5551234".
            string phoneNumber = staff.phonenumber.ValueOrDefault().Replace("-", "");
            // The staff code is lowercased but keeps its spaces, so a code with a space never
            // matches a filter, because the filter has its spaces stripped.
            return firstName.Contains(FilterText) || lastName.Contains(FilterText) || fullname.Contains(FilterText) || phoneNumber.Contains(FilterText) || staff.code.ToLower().Contains(FilterText);
        }
        private void OnClearSearchText()
        {
            this.FilterStaffList = "";
        }

        /// <summary>
        /// Clears both the selection and the filter, so the full list shows with nothing picked.
        /// </summary>
        private void OnResetFilter()
        {
            SelectedStaff = null;
            FilterStaffList = "";
        }

        /// <summary>
        /// Without a selection this does nothing and the dialog stays open. Otherwise it clears the
        /// animation flag set in OnDialogOpened and returns the selection to the caller.
        /// </summary>
        private void OnConfirmSelectedStaff()
        {
            if (SelectedStaff != null)
            {
                DialogParameters p = new DialogParameters();
                p.Add("SelectedStaff", SelectedStaff);
                Utility.Instance.isTemporaryDisableAnimation = false;
                RequestClose?.Invoke(new DialogResult(ButtonResult.OK, p));
            }
        }

        /// <summary>
        /// Button that FocusConfirmButton moves keyboard focus to after a selection. It is set from
        /// outside this view model.
        /// </summary>
        private Button _confirmButton;
        public Button ConfirmButton
        {
            get => _confirmButton;
            set => SetProperty(ref _confirmButton, value);
        }

        private async Task FocusConfirmButton()
        {
            // Waits 150 ms before moving focus to the button.
            await Task.Delay(150);
            Keyboard.Focus(ConfirmButton);
        }

        /// <summary>
        /// Ignored while isLoading. Only Return acts, half a second after the last key press. With
        /// filter text and at least one visible row, it selects the first visible row. Otherwise it
        /// confirms the current selection. Selecting clears the filter, so typing a name and
        /// pressing Enter twice selects and then confirms.
        /// </summary>
        public void KeyDownEventHandler(KeyEventArgs e)
        {
            try
            {
                if (isLoading) { return; }
                var key = e.Key;
                debounceEvent.Debounce(() =>
                {
                    if (key == Key.Return)
                    {
                        if (!string.IsNullOrWhiteSpace(FilterStaffList) && StaffListCollectionView.Count > 0)
                        {
                            Staff firstStaff = (Staff)StaffListCollectionView.GetItemAt(0);
                            OnSelectedStaff(firstStaff);
                            return;
                        }
                        else if (SelectedStaff != null)
                        {
                            OnConfirmSelectedStaff();
                            return;
                        }
                    }
                    return;
                }, TimeSpan.FromSeconds(0.5));
            }
            catch (Exception ex)
            {
            }
        }


        /// <summary>
        /// Arguments that are not Staff are ignored. It stores the result of ObjectCopier.Clone
        /// rather than the list item, then clears the filter so the full list shows again, and then
        /// focuses the confirm button.
        /// </summary>
        private async void OnSelectedStaff(object staff)
        {
            if (staff is Staff)
            {
                Staff temp = (Staff)staff;
                SelectedStaff = ObjectCopier.Clone(temp);
                OnClearSearchText();
                await FocusConfirmButton();
            }
        }

        private void OnFilterChanged()
        {
            if (StaffListCollectionView != null)
            {
                StaffListCollectionView.Filter = new Predicate<object>(Contains);
            }
        }

        /// <summary>
        /// Sets the shared animation-disable flag before loading anything. Without a "StaffList"
        /// parameter, StaffList and its view stay null. When the numeric pad is the default, the
        /// pad opens as soon as the data is loaded.
        /// </summary>
        public async void OnDialogOpened(IDialogParameters parameters)
        {
            try
            {
                Utility.Instance.isTemporaryDisableAnimation = true;
                # region Setting
                SolveNorettings = Utility.Instance.SolveNorettings;
                # endregion

                #region Shop
                ShopSetting = _realmManager.GetShopSetting();
                #endregion
                #region StaffList
                if (parameters.ContainsKey("StaffList"))
                {
                    var staffs = parameters.GetValue<List<Staff>>("StaffList");
                    StaffList = new ObservableCollection<Staff>(staffs);
                    StaffListCollectionView = new ListCollectionView(StaffList);
                }
                #endregion

                #region Product
                if (parameters.ContainsKey("Product"))
                {
                    Product = parameters.GetValue<Product>("Product");
                }
                #endregion

                Permission = PermissionHelper.Instance.permission;

                if (Utility.Instance.SolveNorettings.isSearchStaffWithNumPadDefault)
                {
                    OnSearchStaffWithNumPadCommand();
                }
            }
            catch (Exception ex)
            {
                // Any failure while loading is shown as an alert on the STAFF_IN_ORDER_DIALOG_HOST
                // host after a 300 ms wait, with the exception message as its content.
                await Task.Delay(300);
                Utility.Instance.ShowAlertDialogWithForegroundAsync(header: "DialogConfirmErrorCommonTitle".Translate(), content: ex.Message, textButton: "", identifier: STAFF_IN_ORDER_DIALOG_HOST);
            }
        }

        public void OnDialogClosed()
        {
        }

    }
}
