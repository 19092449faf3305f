/*
 * Holds the bindable state and commands of the sale payment numpad dialog, and keeps dependent
 * values in step when a choice changes. Setters cascade: switching mix online payment resets the
 * numpad and segment total, picking an online payment switches the customer display QR mode, and
 * merchant or pay-type changes re-raise the derived Beam QR flags. Enabling member credit patches
 * the selected member, saves it to the local Realm store and re-runs verification. Most setters
 * end by re-evaluating SubmitPaymentCommand. Closing goes through SafeRequestClose, which uses a
 * shared flag to allow a single close and queues one retry on the dispatcher.
 */
#region using

using solbeto.Model;
using solbeto.Helper;
using solbeto.Properties;
using solbeto.Services;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Printing;
using System.Windows.Interop;
using Serilog;
using System.Windows.Controls;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Prism.Events;
using solbeto.Events;
using solbeto.EDCLib.Model;
using solbeto.EDCLib.Model.Enum;
using solbeto.Extensions;
using System.Windows;
using System.Windows.Media.Imaging;
using ZXing;
using System.Windows.Input;
using System.Text.Json;
using System.Collections.ObjectModel;
using Realms;
using System.Security.AccessControl;
using System.Windows.Media.Animation;
using System.Windows.Threading;

#endregion using

namespace solbeto.ViewModels
{
    public partial class NumpadForSaleViewModel : BindableBase, IDialogAware
    {
        /* Properties */
        public bool isMixOnlinePayment
        {
            get => _isMixOnlinePayment;
            set
            {
                // The segment list is cleared on every set, turning on or off, and even when the
                // value did not change, because the setter does not check SetProperty's result.
                SetProperty(ref _isMixOnlinePayment, value);

                OnlinePaymentSegmentList.Clear();

                // Entering mix mode starts from a zero amount with the add-channel panel hidden.
                // Clearing SelectedOnlinePayment runs that property's setter, which updates the
                // customer display.
                if (value)
                {
                    // เริ่มโหมด Mix Online: ตัวเลข = 0 + ซ่อน panel เพิ่มช่องทาง
                    ValueNumpad = "0";
                    DisplayNumber = "0";
                    isAddMoreView = false;
                    SelectedOnlinePayment = null;
                }
                // The total is recalculated after the clear, so with an empty list it reflects no
                // segments. The null check is needed because a set can happen before
                // SubmitPaymentCommand is assigned.
                RecalcMixOnlineTotal();
                SubmitPaymentCommand?.RaiseCanExecuteChanged();
            }
        }
        public ObservableCollection<SegmentDetail> OnlinePaymentSegmentList
        {
            get => _onlinePaymentSegmentList;
            set => SetProperty(ref _onlinePaymentSegmentList, value);
        }

        public OnlinePayment SelectedOnlinePayment
        {
            get => _selectedOnlinePayment;
            set
            {
                // The customer display argument is false only when a payment is chosen and
                // SelectedPaymentType is 2. For example, type 2 with a payment gives false; type 1
                // with a payment, or any type with null, gives true.
                SetProperty(ref _selectedOnlinePayment, value);
                
                if (value != null)
                {
                    if (SelectedPaymentType == 2)
                    {
                        OnShowQRCODEInCustomerDisplay(false);
                    }
                    else
                    {
                        OnShowQRCODEInCustomerDisplay(true);
                    }
                }
                else
                {
                    OnShowQRCODEInCustomerDisplay(true);
                }

                // When type is 2 the publish runs even when the selection was cleared to null.
                if (SelectedPaymentType == 2)
                {
                    PublishSOLVENORhowOnlinePayment();
                }

                SubmitPaymentCommand?.RaiseCanExecuteChanged();
            }
        }

        public bool isEnableEDC
        {
            get { return _isEnableEDC; }
            set
            {
                SetProperty(ref _isEnableEDC, value);
            }
        }

        public bool isEnableQRKbank
        {
            get { return _isEnableQRKbank; }
            set
            {
                SetProperty(ref _isEnableQRKbank, value);
            }
        }

        // ===== Beam QR =====
        public BeamQrPanelViewModel BeamQr { get; private set; }

        // Beam Online — true while a live Beam charge holds the cart amount.
        private bool IsBeamQrAmountLocked
        {
            get
            {
                // All four conditions must hold. The literal is on the left of Equals, so a null
                // BankType gives false instead of throwing.
                return SelectedPaymentType == 1
                    && "QRCodeBeam".Equals(BankType)
                    && BeamQr != null
                    && BeamQr.HasLiveCharge;
            }
        }

        public string BeamMerchantId
        {
            get => _beamMerchantId;
            set
            {
                // SetProperty returns true only when the value changed, so the three derived flags
                // are re-announced only on a real change.
                if (SetProperty(ref _beamMerchantId, value))
                {
                    RaisePropertyChanged(nameof(BeamQrAvailable));
                    RaisePropertyChanged(nameof(BeamQrPromo));
                    RaisePropertyChanged(nameof(BeamQrTabVisible));
                }
            }
        }

        // Merchant assigned and Beam QR allowed for the current pay type and kiosk setting.
        public bool BeamQrAvailable
        {
            get
            {
                // Example: merchant "M1", MultiplePayType "1", not kiosk gives true. In kiosk mode
                // the extra-settings toggle must also be on. A MultiplePayType of "2" hides Beam
                // QR in every mode.
                return !string.IsNullOrWhiteSpace(BeamMerchantId)
                    && !"2".Equals(MultiplePayType)
                    && (!isKioskMode || IsKioskBeamQrEnabled);
            }
        }

        // Kiosk has no credentials fields, so the promo CTA would be a dead end.
        public bool BeamQrPromo
        {
            get
            {
                // Null and blank are treated differently. A null merchant id gives no promo, while
                // an empty or whitespace id gives the promo outside kiosk mode. Because Available
                // needs a non-blank id and Promo a blank one, the two are never both true.
                return BeamMerchantId != null
                    && string.IsNullOrWhiteSpace(BeamMerchantId)
                    && !"2".Equals(MultiplePayType)
                    && !isKioskMode;
            }
        }

        public bool BeamQrTabVisible
        {
            // With a null merchant id both flags are false, so the tab is hidden.
            get { return BeamQrAvailable || BeamQrPromo; }
        }

        // Kiosk toggle for Beam QR (extra-settings). OFF = Beam QR hidden on the kiosk.
        private bool IsKioskBeamQrEnabled
        {
            get
            {
                // Missing settings or a missing ExtraSettingsObj count as off, so Beam QR stays
                // hidden on the kiosk unless the setting is present and enabled.
                ExtraSettings extra = SolveNorettings?.ExtraSettingsObj;
                return extra != null && extra.enableKioskBeamQRPayment;
            }
        }

        public bool isOfflineMode
        {
            get { return _isOfflineMode; }
            set { SetProperty(ref _isOfflineMode, value); }
          
        }

        public bool isKioskMode
        {
            get { return _isKioskMode; }
            set { SetProperty(ref _isKioskMode, value); }
        }

        public bool isPortraitDisplay
        {
            // Each get asks Utility for the orientation. The setter stores the backing field and
            // raises change notification, which makes bindings read the getter again.
            get { return Utility.Instance.isPortraitDisplay(); }
            set { SetProperty(ref _isPortraitDisplay, value); }
        }

        public bool isEDCConnected
        {
            get { return _isEDCConnected; }
            set { SetProperty(ref _isEDCConnected, value); }
        }

        public bool IsEDCWaitingConnection
        {
            get { return _isEDCWaitingConnection; }
            set { SetProperty(ref _isEDCWaitingConnection, value); }
        }

        public string EDCWaitingConnectionText
        {
            get { return _edcWaitingConnectionText; }
            set { SetProperty(ref _edcWaitingConnectionText, value); }
        }

        public ObservableCollection<ExtraEDCPaymentOption> EDCPaymentList
        {
            get => _edcPaymentList;
            set => SetProperty(ref _edcPaymentList, value);
        }

        public ExtraEDCPaymentOption SelectedEDCPayment
        {
            get => _selectedEDCPayment;
            set
            {
                // The four flags below are computed from this selection and have no setters, so
                // they are announced here.
                SetProperty(ref _selectedEDCPayment, value);
                RaisePropertyChanged(nameof(IsEDCPromptPaySelected));
                RaisePropertyChanged(nameof(isBEAMBoltEDCSelected));
                RaisePropertyChanged(nameof(IsEDCManualCreditDebit));
                RaisePropertyChanged(nameof(IsEDCManualWallet));
            }
        }

        /// <summary>
        /// PromptPay counts only when the provider is not BEAM. A BEAM promptpay option is reported
        /// through isBEAMBoltEDCSelected instead.
        /// </summary>
        public bool IsEDCPromptPaySelected => SelectedEDCPayment != null && "promptpay".Equals(SelectedEDCPayment.type) && !"BEAM".Equals(SelectedEDCPayment.provider);
        public bool isBEAMBoltEDCSelected => ProviderType.BEAM.Equals(SelectedEDCPayment?.provider);

        /// <summary>
        /// With a selection, exactly one of these two is true. Every type other than credit_debit,
        /// promptpay included, counts as wallet. With no selection, both are false.
        /// </summary>
        public bool IsEDCManualCreditDebit => SelectedEDCPayment != null && "credit_debit".Equals(SelectedEDCPayment.type);
        public bool IsEDCManualWallet => SelectedEDCPayment != null && !"credit_debit".Equals(SelectedEDCPayment.type);

        public ObservableCollection<EDCProviderFilterItem> EDCProviderFilterList
        {
            get => _edcProviderFilterList;
            set => SetProperty(ref _edcProviderFilterList, value);
        }

        public EDCProviderFilterItem SelectedEDCProviderFilter
        {
            get => _selectedEDCProviderFilter;
            set => SetProperty(ref _selectedEDCProviderFilter, value);
        }

        public bool IsEDCProviderFilterVisible
        {
            get => _isEDCProviderFilterVisible;
            set => SetProperty(ref _isEDCProviderFilterVisible, value);
        }

        // Layout toggle (true = grid, false = list)
        public bool IsEDCGridLayout
        {
            get => _isEDCGridLayout;
            set => SetProperty(ref _isEDCGridLayout, value);
        }

        public Member SelectedMember
        {
            get { return _selectedMember; }
            set
            {
                // The credit panel is reset when a different member is selected. The reset is
                // skipped while OnMemberCreditEnabled swaps in the patched member, so the panel
                // that just reported success is not cleared.
                if (SetProperty(ref _selectedMember, value) && !_isApplyingEnabledCredit)
                {
                    CreditEnable?.Reset();
                }
            }
        }

        /// <summary>Self-contained child ViewModel for the "Enable credit" panel.</summary>
        public MemberCreditEnablePanelViewModel CreditEnable { get; private set; }

        /// <summary>
        /// Patches the currently-selected member with the new credit limit, persists the
        /// local copy, and re-runs verification so the ยืนยันชำระ button re-evaluates.
        /// </summary>
        private void OnMemberCreditEnabled(solbeto.Model.EnableMemberCreditData data)
        {
            Member current = SelectedMember;
            // Callbacks that arrive for a member other than the current selection, or with no
            // data, are ignored.
            if (current == null || data == null || current._id != data._id) return;

            _isApplyingEnabledCredit = true;
            try
            {
                // A Realm-managed object can only be changed inside a write transaction, so the
                // edits go to the copy returned by RealmClone.
                if (current.IsManaged)
                {
                    current = current.RealmClone();
                }

                current.member_credit_status = true;
                current.member_credit = data.member_credit;
                current.payment_limit = data.payment_limit;

                // When no clone was made, current is the same instance, so SetProperty sees no
                // change and raises nothing. The notification is then raised by hand so bindings
                // pick up the new credit values.
                bool wasSameRef = ReferenceEquals(current, SelectedMember);
                SelectedMember = current;
                if (wasSameRef)
                {
                    RaisePropertyChanged(nameof(SelectedMember));
                }
            }
            finally
            {
                // The flag is cleared in finally so a throw cannot leave later member changes
                // unable to reset the panel.
                _isApplyingEnabledCredit = false;
            }

            try
            {
                // A save failure is only logged. The in-memory member keeps the new credit and
                // verification below still runs.
                new RealmManager().AddMember(current);
                // Dropping the "member/all" cache entry makes the next member list read reload the
                // updated record.
                _repository.RemoveMemoryCache("member/all");
            }
            catch (Exception ex)
            {
                _logError.Error(ex, "Enable credit: update local member failed");
            }

            // Re-verification uses the patched member, so the submit button can enable once the
            // new limit covers the payment.
            ResultVerify = CheckMember();
            SubmitPaymentCommand.RaiseCanExecuteChanged();
        }

        public Bank SelectedBank
        {
            get { return _selectedBank; }
            set {
                // The selected bank takes part in whether payment can be submitted, so the command
                // is re-evaluated.
                SetProperty(ref _selectedBank, value);
                SubmitPaymentCommand?.RaiseCanExecuteChanged();
            }
        }

        public string LastFourDigits
        {
            get { return _lastFourDigits; }
            set { SetProperty(ref _lastFourDigits, value); }
        }

        public string TraceNumber
        {
            get { return _traceNumber; }
            set { SetProperty(ref _traceNumber, value); }
        }

        public string ReferenceNumber
        {
            get { return _referenceNumber; }
            set { SetProperty(ref _referenceNumber, value); }
        }

        public string ApprovalCode
        {
            get { return _approvalCode; }
            set { SetProperty(ref _approvalCode, value); }
        }

        public string Note
        {
            get { return _note; }
            set { SetProperty(ref _note, value); }
        }

        public int NoteReceiptCount
        {
            get { return _noteReceiptCount; }
            set { SetProperty(ref _noteReceiptCount, value); }
        }

        public SolveNorettings SolveNorettings
        {
            get { return _solveNorettings; }
            set { SetProperty(ref _solveNorettings, value); }
        }

        public BitmapImage QRCodePromtPayImage
        {
            get { return _qrCodePromtPayImage; }
            set { SetProperty(ref _qrCodePromtPayImage, value); }
        }

        public bool isShowPromptPayQRCodeInReceipt
        {
            // The flag lives in ReceiptSnapshotBuilder, not in this view model. There is no
            // backing field to compare, so the setter raises notification itself on every set.
            get { return ReceiptSnapshotBuilder.IsPromptPayQRCodeInReceiptEnabled(); }
            set
            {
                ReceiptSnapshotBuilder.SetPromptPayQRCodeInReceiptEnabled(value);
                RaisePropertyChanged(nameof(isShowPromptPayQRCodeInReceipt));
            }
        }

        public ShopCurrency ShopCurrency
        {
            get { return _shopCurrency; }
            set { SetProperty(ref _shopCurrency, value); }
        }

        public string EDCReferenceCode
        {
            get { return _edcReferenceCode; }
            set { SetProperty(ref _edcReferenceCode, value); }
        }

        public string EdcUniqueID
        {
            get { return _edcUniqueID; }
            set { SetProperty(ref _edcUniqueID, value); }
        }

        public BitmapImage QRCodeKbankImage
        {
            get { return _qrCodeKbankImage; }
            set { SetProperty(ref _qrCodeKbankImage, value); }
        }

        public string MerchantId
        {
            get { return _merchantId; }
            set { SetProperty(ref _merchantId, value); }
        }

        public string MerchantAccountName
        {
            get { return _merchantAccountName; }
            set { SetProperty(ref _merchantAccountName, value); }
        }

        public string MultiplePayType
        {
            get { return _multiplePayType; }
            set
            {
                // Pay type "2" hides Beam QR, so the derived flags are refreshed before
                // OnChangePaymentMethod switches the method for the new value.
                SetProperty(ref _multiplePayType, value);
                RaisePropertyChanged(nameof(BeamQrAvailable));
                RaisePropertyChanged(nameof(BeamQrPromo));
                RaisePropertyChanged(nameof(BeamQrTabVisible));
                OnChangePaymentMethod(value);
                SubmitPaymentCommand?.RaiseCanExecuteChanged();
            }
        }

        public Model.Shop ShopSetting
        {
            get { return _shopSetting; }
            set { SetProperty(ref _shopSetting, value); }
        }

        public string QRCodeKbankTimer
        {
            get { return _qrCodeKbankTimer; }
            set { SetProperty(ref _qrCodeKbankTimer, value); }
        }

        /* Commands */
        public DelegateCommand SubNumPadCommand { get; private set; }
        /// <summary>
        /// These commands have private setters and are assigned elsewhere in the class. Until then
        /// they are null, which is why setters call SubmitPaymentCommand with ?..
        /// </summary>
        public DelegateCommand SubmitPaymentCommand { get; private set; }
        public DelegateCommand CancelCommand { get; private set; }
        public DelegateCommand CloseDialogCommand { get; private set; }
        public DelegateCommand<string> ClickNumpadCommand { get; private set; }
        public DelegateCommand<string> ClickPriceCommand { get; private set; }
        public DelegateCommand RemoveNumpadCommand { get; private set; }
        public DelegateCommand ClearNumpadCommand { get; private set; }
        public DelegateCommand OpenCashCounterCommand { get; private set; }
        public DelegateCommand OpenCalendarCommand { get; private set; }
        public DelegateCommand ClearCalendarCommand { get; private set; }
        public DelegateCommand ToggleViewMoreQRCodeCommand { get; private set; }
        public DelegateCommand LoadedCommand { get; private set; }
        public DelegateCommand<string> SelectedTabsCommand { get; private set; }
        public DelegateCommand<KeyEventArgs> KeyDownEventCommand { get; private set; }

        /// <summary>
        /// Each of these commands is created lazily on its first get through ?? and then reused.
        /// </summary>
        public DelegateCommand PrintPromptPayCommand =>
            _printPromptPayCommand ?? (_printPromptPayCommand = new DelegateCommand(OnPrintPromptPayCommand));
        public DelegateCommand DownloadQRCodeImageCommand =>
            _downloadQRCodeImageCommand ?? (_downloadQRCodeImageCommand = new DelegateCommand(OnDownloadQRCodeImageCommand));
        public DelegateCommand AddMemberCommand =>
            _addMemberCommand ?? (_addMemberCommand = new DelegateCommand(OnAddMemberCommand));
        public DelegateCommand AddNoteReceiptCommand =>
            _addNoteReceiptCommand ?? (_addNoteReceiptCommand = new DelegateCommand(OnAddNoteReceiptCommand));
        public DelegateCommand CurrencyExchangeConverterCommand =>
            _currencyExchangeConverterCommand ?? (_currencyExchangeConverterCommand = new DelegateCommand(OnCurrencyExchangeConverterCommand));
        public DelegateCommand BankAccountSelectionCommand =>
            _bankAccountSelectionCommand ?? (_bankAccountSelectionCommand = new DelegateCommand(OnBankAccountSelection));
        public DelegateCommand<ExtraEDCPaymentOption> SelectedEDCTypeCommand =>
            _selectedEDCTypeCommand ?? (_selectedEDCTypeCommand = new DelegateCommand<ExtraEDCPaymentOption>(OnSelectedEDCTypeCommand));
        public DelegateCommand<EDCProviderFilterItem> SelectedEDCProviderFilterCommand =>
            _selectedEDCProviderFilterCommand ?? (_selectedEDCProviderFilterCommand = new DelegateCommand<EDCProviderFilterItem>(OnSelectedEDCProviderFilter));
        public DelegateCommand ToggleEDCLayoutCommand =>
            _toggleEDCLayoutCommand ?? (_toggleEDCLayoutCommand = new DelegateCommand(OnToggleEDCLayout));
        public DelegateCommand RegisterQRCodeKbankCommand =>
            _registerQRCodeKbankCommand ?? (_registerQRCodeKbankCommand = new DelegateCommand(OnRegisterQRCodeKbank));
        public DelegateCommand GenerateQRCoreKbankCommand =>
            _generateQRCoreKbankCommand ?? (_generateQRCoreKbankCommand = new DelegateCommand(OnReGenerateQRCodeKbank));
        public DelegateCommand ToggleKioskModeForSaleCommand =>
            _toggleKioskModeForSaleCommand ?? (_toggleKioskModeForSaleCommand = new DelegateCommand(OnToggleKioskModeForSaleCommand));

        public bool isKioskModeForSale
        {
            get { return _isKioskModeForSale; }
            set { SetProperty(ref _isKioskModeForSale, value); }
        }

        public PermissionData Permission
        {
            get { return _permission; }
            set { SetProperty(ref _permission, value); }
        }

        public List<Staff> StaffList
        {
            get { return _staffList; }
            set { SetProperty(ref _staffList, value); }
        }

        private bool VerifyPinCode(bool access, List<Staff> selectedStaffList, string key)
        {
            // An empty staff list returns true without looking at access or showing a dialog.
            if (selectedStaffList.Count == 0)
            {
                return true;
            }

            // Direct access skips the PIN dialog. Otherwise the result becomes true only when the
            // dialog callback reports ButtonResult.OK. For example, with access false and the user
            // cancelling, the result is false.
            var isVerify = access;
            if (!access)
            {
                var param = new DialogParameters();
                param.Add("StaffList", selectedStaffList);
                param.Add("PermissionKey", key);

                _dialogService.ShowDialogSafe("VerifyPinCodeView", param, r =>
                {
                    isVerify = r.Result == ButtonResult.OK;
                });
            }

            return isVerify;
        }
        void OnToggleKioskModeForSaleCommand()
        {
            // Only staff with a PIN for "shop_kiosk_mode" are offered. A null Permission counts as
            // no direct access, so the PIN is asked if any such staff exist.
            var staffList = Utility.Instance.GetStaffWithPinCodePermission(StaffList, "shop_kiosk_mode");
            if (VerifyPinCode(Permission?.shop_kiosk_mode ?? false, staffList, "shop_kiosk_mode"))
            {
                // Each successful verification flips the mode, so the same command turns
                // kiosk-for-sale on and off.
                isKioskModeForSale = !isKioskModeForSale;
            }
        }

        async void OnReGenerateQRCodeKbank()
        {
            try
            {

                // The last partner transaction id, when present, is cancelled before a new QR is
                // made. A cancel failure is only logged and does not stop regeneration.
                var partnerTxnUid = Utility.Instance.latestKbankPartnerTxnUid;

                if (!string.IsNullOrWhiteSpace(partnerTxnUid))
                {
                    try
                    {
                        await _repository.CancelQRCodeKbank(partnerTxnUid);
                    }
                    catch (Exception ex)
                    {
                        _logError.Error(ex, ex.Message);
                    }
                }

                // The running timeout is stopped before generating, so the old countdown does not
                // run against the new QR. The outer catch logs failures from these two calls,
                // because an async void method would otherwise let them escape.
                StopQRCodeKbankTimeout();
                OnGenerateQRCoreKbank();

            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
            }
        }

        public DelegateCommand CopyRefKbankCodeCommand =>
            _copyRefKbankCodeCommand ?? (_copyRefKbankCodeCommand = new DelegateCommand(OnCopyRefKbankCode));

        private void OnCopyRefKbankCode()
        {
            // Copies the latest Kbank QR string and shows a Thai success toast.
            Clipboard.SetText(LatestKbankQRCode);
            notifier.ShowSuccess("คัดลอกสำเร็จ");
        }

        public bool CanCloseDialogForQRKbank
        {
            get { return _canCloseDialogForQRKbank; }
            set { SetProperty(ref _canCloseDialogForQRKbank, value); }
        }

        public bool CanCloseDialogForEDC
        {
            get { return _canCloseDialogForEDC; }
            set { SetProperty(ref _canCloseDialogForEDC, value); }
        }

        /// <summary>
        /// Plain auto-property with no change notification, so bindings are not told when it
        /// changes.
        /// </summary>
        public bool IsShowingConfirmClose { get; set; }

        private void SafeRequestClose(IDialogResult dialogResult)
        {
            // After a successful close the flag is never cleared, so every later call on this
            // instance is only logged and skipped.
            if (_isClosingDialog)
            {
                _log.Information($"SafeRequestClose skipped (already closing) => Result: {dialogResult?.Result}");
                return;
            }

            _isClosingDialog = true;
            try
            {
                // Only InvalidOperationException is caught. Any other exception propagates and
                // leaves the flag set.
                RequestClose?.Invoke(dialogResult);
            }
            catch (InvalidOperationException ex)
            {
                _log.Information($"SafeRequestClose failed => retry after current close: {ex.Message}");
                // The flag is cleared before queuing so the retry can pass its guard. Background
                // priority runs the retry after the dispatcher's higher-priority pending work.
                _isClosingDialog = false;
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    RetryRequestClose(dialogResult);
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
        }

        private void RetryRequestClose(IDialogResult dialogResult)
        {
            // The guard is checked again because another close may have started before the queued
            // retry ran.
            if (_isClosingDialog) return;
            _isClosingDialog = true;
            try
            {
                RequestClose?.Invoke(dialogResult);
            }
            catch (InvalidOperationException ex)
            {
                _log.Information($"SafeRequestClose retry failed: {ex.Message}");
                // A failed retry only logs and clears the flag. Nothing is queued again, so a
                // later close request can still try.
                _isClosingDialog = false;
            }
        }
    }
}
