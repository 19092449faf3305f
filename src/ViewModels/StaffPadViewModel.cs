/*
 * Numeric keypad dialog that identifies a staff member from a typed code and can then require a
 * 6-digit PIN. Key presses collect in CodeList. In search mode every press runs a match against
 * the staff list passed in the parameters: by card number when the input is longer than 6
 * characters, otherwise by "S" plus the input. A match on a staff member with PIN enabled, while
 * RequirePin is not off, switches to PIN mode and remembers that staff member and the code. The
 * sixth PIN digit is checked through the repository, and against the stored bcrypt hash if that
 * call throws. Success closes with OK and the code under "TextNumpad".
 */
using BCrypt.Net;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Extensions;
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
using System.Drawing.Printing;
using System.Windows.Documents;
using System.Windows.Markup;

namespace solbeto.ViewModels
{
    public class StaffPadViewModel : BindableBase, IDialogAware
    {
        private readonly IShopsRepository _repository;

        #region basic property

        /// <summary>
        /// Replaced by the PIN prompt when OnStaffMatched enters PIN mode.
        /// </summary>
        string _title = "ระบุรหัสพนักงาน";
        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }

        /// <summary>
        /// One entry per key press. The entries are joined into a single string for matching and
        /// for the PIN.
        /// </summary>
        private ObservableCollection<string> _codeList;
        public ObservableCollection<string> CodeList
        {
            get { return _codeList; }
            set { SetProperty(ref _codeList, value); }
        }

        /// <summary>
        /// Switches OnClickNumpad from staff search to PIN entry. Nothing in this class sets it
        /// back.
        /// </summary>
        private bool _isPinMode;
        public bool isPinMode
        {
            get { return _isPinMode; }
            set { SetProperty(ref _isPinMode, value); }
        }

        private bool _isInvalid;
        public bool isInvalid
        {
            get { return _isInvalid; }
            set { SetProperty(ref _isInvalid, value); }
        }

        private string _errorMessage;
        public string ErrorMessage
        {
            get { return _errorMessage; }
            set { SetProperty(ref _errorMessage, value); }
        }

        private bool _isLoading;
        public bool isLoading
        {
            get { return _isLoading; }
            set { SetProperty(ref _isLoading, value); }
        }

        private List<Staff> _staffList;
        /// <summary>
        /// _matchedStaff and _matchedCode are set together in OnStaffMatched and read by both PIN
        /// checks. _requirePin stays true unless the "RequirePin" parameter lowers it.
        /// </summary>
        private Staff _matchedStaff;
        private string _matchedCode;
        private bool _requirePin = true;
        /// <summary>
        /// Starts true and is not changed anywhere in this class.
        /// </summary>
        private bool _isHideDecimalButton = true;

        public bool isHideDecimalButton
        {
            get { return _isHideDecimalButton; }
            set { SetProperty(ref _isHideDecimalButton, value); }
        }
        #endregion

        #region Commands
        private DelegateCommand<string> _clickNumpadCommand;
        public DelegateCommand<string> ClickNumpadCommand =>
            _clickNumpadCommand ?? (_clickNumpadCommand = new DelegateCommand<string>(OnClickNumpad));

        private DelegateCommand _removeNumpadCommand;
        public DelegateCommand RemoveNumpadCommand =>
            _removeNumpadCommand ?? (_removeNumpadCommand = new DelegateCommand(OnRemoveNumpad));
        #endregion

        public event Action<IDialogResult> RequestClose;

        public StaffPadViewModel(IShopsRepository repository)
        {
            _repository = repository;
            // Created here so the numpad handlers never see a null list.
            CodeList = new ObservableCollection<string>();
        }

        /// <summary>
        /// Blank input and the decimal point are ignored. In PIN mode input is capped at 6 entries,
        /// and extra presses add nothing.
        /// </summary>
        private async void OnClickNumpad(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            if (value == ".") return; // ไม่รับจุดทศนิยม
            // In search mode there is no cap. In PIN mode a seventh press is skipped, but the list
            // clears after each 6-digit attempt anyway.
            if (CodeList.Count < 6 || !isPinMode)
            {
                // Any accepted press clears the error flag, so the message disappears as the user
                // types again.
                isInvalid = false;
                CodeList.Add(value);
            }

            if (isPinMode)
            {
                // PIN mode: ตรวจครบ 6 หลักแล้วยิง API
                if (CodeList.Count == 6)
                {
                    try
                    {
                        isLoading = true;
                        string pinCode = string.Join("", CodeList);
                        // _matchedStaff is always set by OnStaffMatched before isPinMode turns on,
                        // so it is not null here.
                        var response = await _repository.VerifyPinCodeAsync(_matchedStaff._id, pinCode);
                        isLoading = false;

                        // A success value of 1 means the PIN was accepted; any other value shows
                        // the error.
                        if (response.success == 1)
                        {
                            CloseWithResult(_matchedCode);
                        }
                        else
                        {
                            isInvalid = true;
                            ErrorMessage = "PIN ไม่ถูกต้อง";
                        }
                    }
                    catch (Exception ex)
                    {
                        isLoading = false;
                        // CodeList still holds the 6 digits at this point, because it is cleared
                        // only after the try block, so the local check reads the same PIN.
                        VerifyPinCodeFromOffline();
                    }
                    // Cleared after every 6-digit attempt, whether it passed, failed or fell back,
                    // so the next attempt starts empty.
                    CodeList.Clear();
                }
            }
            else
            {
                // Staff search mode: ค้นหา staff ตาม code ที่รับมา
                TryMatchStaff();
            }
        }

        /// <summary>
        /// Backspace; it does nothing on an empty list.
        /// </summary>
        private void OnRemoveNumpad()
        {
            if (CodeList.Count > 0)
            {
                isInvalid = false;
                CodeList.RemoveAt(CodeList.Count - 1);
            }
        }

        /// <summary>
        /// Runs after every digit, so a short code matches as soon as it is complete. For example,
        /// typing "1" matches "S1" before "12" can be entered. The error shows and the input clears
        /// only at 6 digits, or the length of the longest card number, with no match.
        /// </summary>
        private void TryMatchStaff()
        {
            // Returns when no list was passed in or nothing has been typed.
            if (_staffList == null || CodeList.Count == 0) return;

            string input = string.Join("", CodeList);
            foreach (var staff in _staffList)
            {
                // The card number is compared only when the staff member has one and the input is
                // longer than 6 characters. For example, "1234567" is checked against card
                // numbers, while "12" is checked as code "S12". A staff member without a card
                // always gets the code comparison.
                if (staff.rfid_code != null && input.Length > 6)
                {
                    if (staff.rfid_code.Equals(input, StringComparison.OrdinalIgnoreCase))
                    {
                        OnStaffMatched(staff, input);
                        return;
                    }
                }
                else if (staff.code.Equals("S" + input, StringComparison.OrdinalIgnoreCase))
                {
                    OnStaffMatched(staff, input);
                    return;
                }
            }

            // ครบความยาวแต่ไม่พบ staff
            int maxCardLength = _staffList.Select(s => s.rfid_code?.Length ?? 0).DefaultIfEmpty(0).Max();
            if (CodeList.Count >= Math.Max(6, maxCardLength))
            {
                isInvalid = true;
                ErrorMessage = "ไม่พบรหัสพนักงาน";
                CodeList.Clear();
            }
        }

        private void OnStaffMatched(Staff staff, string code)
        {
            // Both conditions must hold for PIN mode; otherwise the typed code is returned at
            // once.
            if (_requirePin && staff.enable_pin_code)
            {
                // เข้าสู่โหมด PIN
                _matchedStaff = staff;
                _matchedCode = code;
                isPinMode = true;
                Title = "ใส่รหัส PIN";
                // Clears the staff code so that the PIN digits start from empty.
                CodeList.Clear();
            }
            else
            {
                // ไม่ต้อง PIN ปิด dialog ส่ง code
                CloseWithResult(code);
            }
        }

        /// <summary>
        /// Runs only after the repository call throws. BCrypt.Verify compares the typed PIN with
        /// the stored hash. If Verify throws, the exception is caught and the dialog stays open
        /// with no message.
        /// </summary>
        private void VerifyPinCodeFromOffline()
        {
            try
            {
                string inputPin = string.Join("", CodeList);
                bool isMatch = BCrypt.Net.BCrypt.Verify(inputPin, _matchedStaff.pin_code);

                if (isMatch)
                {
                    CloseWithResult(_matchedCode);
                }
                else
                {
                    isInvalid = true;
                    ErrorMessage = "PIN ไม่ถูกต้อง";
                }
            }
            catch (Exception ex){
                
            }
        }

        /// <summary>
        /// StaffViewModel reads the "TextNumpad" key to find the chosen staff member.
        /// </summary>
        private void CloseWithResult(string code)
        {
            DialogParameters parameters = new DialogParameters();
            parameters.Add("TextNumpad", code);
            RequestClose?.Invoke(new DialogResult(ButtonResult.OK, parameters));
        }

        #region dialog service

        /// <summary>
        /// Both keys are optional. Without "StaffList", TryMatchStaff returns at once and no code
        /// can match.
        /// </summary>
        public void OnDialogOpened(IDialogParameters parameters)
        {
            if (parameters.ContainsKey("StaffList"))
            {
                _staffList = parameters.GetValue<List<Staff>>("StaffList");
            }
            if (parameters.ContainsKey("RequirePin"))
            {
                _requirePin = parameters.GetValue<bool>("RequirePin");
            }
        }

        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
            
        }

        #endregion
    }
}
