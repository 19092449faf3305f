/*
 * Drives a panel that turns on credit for the member returned by a provider delegate, taking a day
 * count and a limit as text. Open and Close show or hide the panel, and Open does so only after
 * re-reading edit permission. ConfirmAsync validates the days, checks permission again and calls
 * the repository. On a successful response it passes the returned data to the onEnabled callback
 * and shows a summary banner. A counter shared by Reset and ConfirmAsync tags each save, so a
 * response that arrives after Reset or after a newer save is ignored.
 */
using System;
using System.Threading.Tasks;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Services;
using Prism.Commands;
using Prism.Mvvm;
using Serilog;

namespace solbeto.ViewModels
{
    /// <summary>
    /// ViewModel ของแผง "เปิดใช้งานเครดิต" (เครดิตร้าน).
    /// รับค่า 2  อย่าง: ระยะเวลาเครดิต (วัน) และ ยอดเครดิตสูงสุด (บาท).
    /// </summary>
    public class MemberCreditEnablePanelViewModel : BindableBase
    {
        private readonly IShopsRepository _repository;
        /// <summary>
        /// Called before the save and again after the await, so the member checked at each point is
        /// the one current at that moment.
        /// </summary>
        private readonly Func<Member> _memberProvider;
        /// <summary>
        /// May be null or throw; RefreshPermission treats both cases as no permission.
        /// </summary>
        private readonly Func<bool> _canEditProvider;
        /// <summary>
        /// Invoked only when the response reports credit enabled and the same member is still
        /// selected.
        /// </summary>
        private readonly Action<EnableMemberCreditData> _onEnabled;

        /// <summary>
        /// Generation counter. Each save takes an incremented value and Reset bumps it again, so a
        /// save applies its result, and clears IsSaving, only while the two values still match.
        /// </summary>
        private int _token;
        private bool _canEdit;
        private bool _isPanelOpen;
        private bool _isSaving;
        /// <summary>
        /// Default of 30 days, restored by Reset.
        /// </summary>
        private string _daysText = 30.ToString();
        private string _limitText = "0";
        private string _errorMessage;
        private string _banner;

        public MemberCreditEnablePanelViewModel(
            IShopsRepository repository,
            Func<Member> memberProvider,
            Func<bool> canEditProvider,
            Action<EnableMemberCreditData> onEnabled)
        {
            _repository = repository;
            _memberProvider = memberProvider;
            _canEditProvider = canEditProvider;
            _onEnabled = onEnabled;

            OpenCommand = new DelegateCommand(Open);
            CloseCommand = new DelegateCommand(Close);
            // ConfirmAsync catches its own exceptions, so this fire-and-forget lambda does not
            // surface them; CanConfirm gates execution.
            ConfirmCommand = new DelegateCommand(async () => await ConfirmAsync(), CanConfirm);
        }

        public DelegateCommand OpenCommand { get; private set; }
        public DelegateCommand CloseCommand { get; private set; }
        public DelegateCommand ConfirmCommand { get; private set; }

        public bool CanEdit
        {
            get => _canEdit;
            private set => SetProperty(ref _canEdit, value);
        }

        public bool IsPanelOpen
        {
            get => _isPanelOpen;
            private set => SetProperty(ref _isPanelOpen, value);
        }

        public string DaysText
        {
            get => _daysText;
            set
            {
                var normalized = CreditEnableRules.NormalizeDigits(value, 3);
                // SetProperty stays silent when the value is unchanged. Raising here makes the
                // bound view re-read the normalized text when the user's input normalizes back to
                // the stored value.
                if (_daysText == normalized) RaisePropertyChanged(nameof(DaysText));
                SetProperty(ref _daysText, normalized);
                // CanConfirm reads the days text, so the command is re-evaluated here. The limit
                // setter skips this because CanConfirm never reads the limit.
                ConfirmCommand.RaiseCanExecuteChanged();
            }
        }

        public string LimitText
        {
            get => _limitText;
            set
            {
                var normalized = CreditEnableRules.NormalizeDigits(value, 9);
                if (_limitText == normalized) RaisePropertyChanged(nameof(LimitText));
                SetProperty(ref _limitText, normalized);
            }
        }

        public bool IsSaving
        {
            get => _isSaving;
            private set
            {
                SetProperty(ref _isSaving, value);
                ConfirmCommand.RaiseCanExecuteChanged();
            }
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            private set
            {
                SetProperty(ref _errorMessage, value);
                // HasError is computed from this field, so it needs its own notification.
                RaisePropertyChanged(nameof(HasError));
            }
        }

        public bool HasError => !string.IsNullOrWhiteSpace(_errorMessage);

        public string Banner
        {
            get => _banner;
            private set
            {
                SetProperty(ref _banner, value);
                RaisePropertyChanged(nameof(HasBanner));
            }
        }

        public bool HasBanner => !string.IsNullOrWhiteSpace(_banner);

        /// <summary>
        /// Permission is not checked here; Open and ConfirmAsync check it.
        /// </summary>
        private bool CanConfirm()
        {
            return !_isSaving && CreditEnableRules.IsDaysValid(_daysText);
        }

        /// <summary>รีเซ็ตเมื่อสลับไปยังสมาชิกคนอื่น — ตัดการบันทึกที่ค้างและซ่อนแผง.</summary>
        public void Reset()
        {
            // Invalidates any pending save. IsSaving is cleared here because that save's finally
            // block will no longer match the token and will skip it.
            _token++;
            IsSaving = false;

            IsPanelOpen = false;
            ErrorMessage = null;
            Banner = null;
            // Fields are written directly to bypass normalization, then change notifications are
            // raised by hand.
            _daysText = 30.ToString();
            _limitText = "0";
            RaisePropertyChanged(nameof(DaysText));
            RaisePropertyChanged(nameof(LimitText));

            RefreshPermission();
        }

        /// <summary>
        /// อ่านสิทธิ์แก้ไขของผู้ใช้ใหม่ — ถ้าอ่านไม่ได้ถือว่าไม่มีสิทธิ์.
        /// </summary>
        public void RefreshPermission()
        {
            bool allowed;
            try
            {
                allowed = _canEditProvider != null && _canEditProvider.Invoke();
            }
            catch (Exception)
            {
                allowed = false;
            }
            CanEdit = allowed;
        }

        private void Open()
        {
            RefreshPermission();
            if (!CanEdit) return;

            ErrorMessage = null;
            IsPanelOpen = true;
        }

        private void Close()
        {
            // While a save is running, the panel cannot be closed, so its outcome stays visible.
            if (IsSaving) return;
            ErrorMessage = null;
            IsPanelOpen = false;
        }

        private async Task ConfirmAsync()
        {
            if (IsSaving) return;

            var member = _memberProvider();
            if (member == null || string.IsNullOrWhiteSpace(member._id)) return;
            // Days are parsed again even though CanConfirm already validated them; an unparsable
            // value ends the call silently.
            if (!CreditEnableRules.TryGetDays(_daysText, out int days)) return;

            // เช็คสิทธิ์อีกครั้งตอนจะยิง.
            RefreshPermission();
            if (!CanEdit) return;

            long limit = CreditEnableRules.ParseLimit(_limitText);

            string memberId = member._id;
            // Example: _token is 4, so this save holds 5. If Reset runs during the await, _token
            // becomes 6, and the checks below see 5 ≠ 6 and discard everything.
            var token = ++_token;
            IsSaving = true;
            ErrorMessage = null;

            try
            {
                var response = await _repository.EnableMemberCreditAsync(memberId, days, limit);

                if (token != _token) return; // สมาชิกเปลี่ยนหรือถูก Reset ระหว่างทาง

                // A null response, null data or a false status counts as failure, and the server's
                // message is shown when it has one.
                if (response == null || response.data == null || !response.data.member_credit_status)
                {
                    ErrorMessage = !string.IsNullOrWhiteSpace(response?.message)
                        ? response.message
                        : GenericError();
                    return;
                }

                // ตรวจว่ายังเป็นสมาชิกคนเดิมอยู่.
                var current = _memberProvider();
                // The token catches a Reset but not a member change without one, so the id is
                // compared as well.
                if (current == null || current._id != memberId) return;

                var data = response.data;
                // Fills in a missing id with the requested one, so the callback receives the
                // member it applies to.
                if (string.IsNullOrWhiteSpace(data._id)) data._id = memberId;

                // อัปเดต member เพื่อให้ badge/ปุ่มเครดิตอ่านสถานะใหม่.
                _onEnabled(data);
                IsPanelOpen = false;

                // หลังเปิดเครดิต ให้สรุปสถานะในแผงด้านบน.
                Banner = CreditEnableRules.BuildBanner(
                    "CreditEnabled".Translate(),
                    data.member_credit,
                    data.payment_limit,
                    "CreditUnitDay".Translate(),
                    "CreditUnitBaht".Translate(),
                    "CreditUnlimited".Translate());
            }
            catch (Exception ex)
            {
                Log.Error(ex, "MemberCreditEnablePanel.Confirm error");
                // An error from a stale save is logged but not shown.
                if (token == _token)
                {
                    ErrorMessage = !string.IsNullOrWhiteSpace(ex.Message) ? ex.Message : GenericError();
                }
            }
            finally
            {
                if (token == _token) IsSaving = false;
            }
        }

        private static string GenericError()
        {
            return "ไม่สามารถเปิดใช้งานเครดิตได้ กรุณาลองใหม่อีกครั้ง";
        }
    }
}
