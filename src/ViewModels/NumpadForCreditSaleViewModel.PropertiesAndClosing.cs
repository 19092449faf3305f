/*
 * Holds the bindable state and commands of a credit-sale numpad dialog, together with the flows
 * that take cash and close the dialog. The cash-counter command asks for an amount on a numpad,
 * then hands it to a cash machine or a cash-count dialog, and applies the amount only when that
 * second dialog returns OK. Every close here goes through SafeRequestClose, whose _isClosingDialog
 * flag drops a second request while one is running and retries an InvalidOperationException once
 * at background dispatcher priority. ShowConfirmCloseDialog picks a confirmation by payment type
 * (EDC, KBank QR or Beam QR) and cancels or abandons the pending payment before it asks to close.
 */
using System;
using System.Threading.Tasks;
using solbeto.Events;
using solbeto.Helper;
using solbeto.Model.Enum;
using solbeto.Model;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Serilog;
using solbeto.Services;
using System.Collections.ObjectModel;
using Newtonsoft.Json;
using System.Net.Http;
using Sentry;
using Newtonsoft.Json.Linq;
using solbeto.Extensions;
using System.Net.NetworkInformation;
using solbeto.EDCLib.Helper;
using solbeto.EDCLib.Model.Enum;
using solbeto.EDCLib.Services;

namespace solbeto.ViewModels
{
    public partial class NumpadForCreditSaleViewModel : BindableBase, IDialogAware
    {
        public ExtraEDCPaymentOption SelectedEDCPayment
        {
            get => _selectedEDCPayment;
            set => SetProperty(ref _selectedEDCPayment, value);
        }

        /// <summary>
        /// The list of EDC provider filters. Replacing the whole collection raises change
        /// notification through SetProperty, but adding or removing items is reported by the
        /// ObservableCollection itself.
        /// </summary>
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

        public bool IsEDCGridLayout
        {
            get => _isEDCGridLayout;
            set => SetProperty(ref _isEDCGridLayout, value);
        }

        /// <summary>
        /// Setting the member only raises change notification. Unlike SelectedBank, it does not
        /// re-check whether submit can run.
        /// </summary>
        public Member SelectedMember
        {
            get { return _selectedMember; }
            set
            {
                this.SetProperty(ref this._selectedMember, value);
            }
        }

        public Bank SelectedBank
        {
            get { return _selectedBank; }
            set
            {
                // The bank is stored first so that the CanExecute re-check that follows reads the
                // new bank. SubmitPaymentCommand must already be assigned before this setter runs,
                // or the call after this line throws NullReferenceException.
                this.SetProperty(ref this._selectedBank, value);
                SubmitPaymentCommand.RaiseCanExecuteChanged();
            }
        }

        public string LastFourDigits
        {
            get { return _lastFourDigits; }
            set
            {
                this.SetProperty(ref this._lastFourDigits, value);
            }
        }

        public string TraceNumber
        {
            get { return _traceNumber; }
            set
            {
                this.SetProperty(ref this._traceNumber, value);
            }
        }

        public string ReferenceNumber
        {
            get { return _referenceNumber; }
            set
            {
                this.SetProperty(ref this._referenceNumber, value);
            }
        }

        public string Note
        {
            get { return _note; }
            set
            {
                this.SetProperty(ref this._note, value);
            }
        }

        public int NoteReceiptCount
        {
            get { return _noteReceiptCount; }
            set
            {
                this.SetProperty(ref this._noteReceiptCount, value);
            }
        }
        public UserPackageBalancesData PackageBalance
        {
            get { return _packageBalance; }
            set { SetProperty(ref _packageBalance, value); }
        }

        public SolveNorettings SolveNorettings
        {
            get { return _solveNorettings; }
            set { SetProperty(ref _solveNorettings, value); }
        }

        public BitmapImage QRCodePromtPayImage
        {
            get => _qrCodePromtPayImage;
            set { SetProperty(ref _qrCodePromtPayImage, value); }
        }

        /// <summary>
        /// The command is created on first read and cached in _openCashCounterCommand, so each
        /// later read returns the same instance.
        /// </summary>
        public DelegateCommand OpenCashCounterCommand => _openCashCounterCommand ?? (_openCashCounterCommand = new DelegateCommand(OnOpenCashCounter));
        private void OnOpenCashCounter()
        {
            var total = TotalPaid;

            // Apply rounding rule
            double netTotal = Utility.Instance.AdjustRoundingNumber(total, SolveNorettings.RoundingRule, SolveNorettings.RoundingRuleValue, false);

            // All six display strings must hold numeric text, because double.Parse throws
            // FormatException on an empty or non-numeric value, and it parses with the current
            // culture.
            double paid = double.Parse(DisplayCashNumber) + double.Parse(DisplayBankNumber) + double.Parse(DisplayOnlineNumber) + double.Parse(DisplayCreditNumber) + double.Parse(DisplayFoodDeliveryNumber) + double.Parse(DisplayEDCNumber);
            // Math.Max clamps overpayment to zero. For example, with netTotal 100 and paid 30 the
            // balance is 70, and with paid 120 the difference is -20, which becomes 0.
            decimal balance = Math.Max(0, netTotal.Subtract(paid));
            // The numpad opens at 0 in Price mode. The remaining balance is passed in for display,
            // and the "SellOnCredit" mode tag goes with it.
            var dialogLog = new DialogParameters();
            dialogLog.Add("Title", "ยอดชำระที่ต้องการ");
            dialogLog.Add("ValueNumpad", 0);
            dialogLog.Add("NumpadType", NumpadType.Price);
            dialogLog.Add("Mode", "SellOnCredit");
            dialogLog.Add("Balance", balance);
            // A numpad result other than OK ends the flow here, with no cash dialog and no change
            // to the entered amounts.
            _dialogService.ShowDialogSafe("NumpadView", dialogLog, result =>
            {
                if (result.Result == ButtonResult.OK)
                {
                    // The double returned by the numpad is turned into a string here. That string
                    // is what the next dialog receives, and it is parsed back with double.Parse
                    // when the amount is applied.
                    var valueFromNumPad = result.Parameters.GetValue<double>("ValueNumpad").ToString();
                    var vendor = Utility.Instance.GetCashMachineConfiguration();
                    // A cash machine configuration whose vendor counts as full-payment goes to
                    // CashMachineView. A null configuration, or any other vendor, falls through to
                    // the manual cash-count dialog.
                    if (vendor != null && Utility.Instance.IsCashMachineFullPaymentVendor(vendor.vendor_id))
                    {
                        var cashMachineParams = new DialogParameters();
                        cashMachineParams.Add("NetTotal", valueFromNumPad);
                        cashMachineParams.Add("dbname", ShopSetting.dbname);
                        // The machine dialog gets the amount as a string together with the shop
                        // database name from ShopSetting. ShopSetting must therefore be set, or
                        // this line throws.
                        _dialogService.ShowDialogSafe("CashMachineView", cashMachineParams,
                             r =>
                             {
                                 if (r.Result == ButtonResult.OK)
                                 {
                                     var orderId = r.Parameters.GetValue<string>("order_id");
                                     // The amount is applied only after the machine reports OK.
                                     // Any other result goes to OnCancel instead.
                                     UpdateValueNumpad(double.Parse(valueFromNumPad));
                                 }
                                 else
                                     OnCancel();
                             });
                    }
                    else
                    {
                        // The cash-count dialog treats the amount typed on the numpad as its
                        // minimum payment and shows a get-total button. A missing translation
                        // gives an empty title.
                        _dialogService.ShowDialogSafe("CashCountDialogView", new DialogParameters
                        {
                            { "title", "CashCountingMachine".Translate() ?? "" },
                            { "ShowGetTotalButton", true },
                            { "MinimumPaymentAmount", valueFromNumPad },
                        }, r =>
                            {
                                if (r.Result == ButtonResult.OK)
                                {
                                    // As with the cash machine, the amount is applied only on OK.
                                    UpdateValueNumpad(double.Parse(valueFromNumPad));
                                }
                                else
                                    OnCancel();
                            });
                    }
                }
            });
        }
        public DelegateCommand GenerateQRCoreKbankCommand => _generateQRCoreKbankCommand ?? (_generateQRCoreKbankCommand = new DelegateCommand(() =>
        {
        }));

        public DelegateCommand RegisterQRCodeKbankCommand => _registerQRCodeKbankCommand ?? (_registerQRCodeKbankCommand = new DelegateCommand(() =>
        {
        }));

        /// <summary>
        /// The command is cached in the same lazy way as the other commands built on first read.
        /// </summary>
        public DelegateCommand PrintPromptPayCommand => _printPromptPayCommand ?? (_printPromptPayCommand = new DelegateCommand(OnPrintPromptPayCommand));
        public string QRCodeKbankTimer
        {
            get => _qrCodeKbankTimer;
            set { SetProperty(ref _qrCodeKbankTimer, value); }
        }

        public BitmapImage QRCodeKbankImage
        {
            get => _qrCodeKbankImage;
            set { SetProperty(ref _qrCodeKbankImage, value); }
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
        /// After storing the value, the setter refreshes whatever depends on whether Beam QR is
        /// available. A change of kiosk mode therefore updates that state at once.
        /// </summary>
        public bool isKioskMode
        {
            get { return _isKioskMode; }
            set
            {
                SetProperty(ref _isKioskMode, value);
                RaiseBeamQrAvailabilityChanged();
            }
        }

        /// <summary>
        /// Each read asks Utility.Instance.isPortraitDisplay again. The setter writes
        /// _isPortraitDisplay, but bindings see what Utility returns.
        /// </summary>
        public bool isPortraitDisplay
        {
            get { return Utility.Instance.isPortraitDisplay(); }
            set { SetProperty(ref _isPortraitDisplay, value); }
        }

        public DelegateCommand DownloadQRCodeImageCommand => _downloadQRCodeImageCommand ?? (_downloadQRCodeImageCommand = new DelegateCommand(OnDownloadQRCodeImageCommand));

        /// <summary>
        /// There is no backing field. The flag is read from and written to ReceiptSnapshotBuilder,
        /// so RaisePropertyChanged has to be called by hand where SetProperty would normally do it.
        /// </summary>
        public bool isShowPromptPayQRCodeInReceipt
        {
            get
            {
                return ReceiptSnapshotBuilder.IsPromptPayQRCodeInReceiptEnabled();
            }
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
        public string EDCUniqueID
        {
            get { return _edcUniqueID; }
            set { SetProperty(ref _edcUniqueID, value); }
        }
        public List<SegmentDetail> Segments
        {
            get { return _segments; }
            set { SetProperty(ref _segments, value); }
        }

        public string INV
        {
            get { return _inv; }
            set { SetProperty(ref _inv, value); }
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

        public Shop ShopSetting
        {
            get { return _shopSetting; }
            set { SetProperty(ref _shopSetting, value); }
        }

        /// <summary>
        /// These commands have private setters, so they can be assigned only from inside this
        /// class. Until they are assigned they are null.
        /// </summary>
        public DelegateCommand SubmitPaymentCommand { get; private set; }
        public DelegateCommand CancelCommand { get; private set; }
        public DelegateCommand CloseDialogCommand { get; private set; }
        public DelegateCommand<string> ClickNumpadCommand { get; private set; }
        public DelegateCommand<string> ClickPriceCommand { get; private set; }
        public DelegateCommand RemoveNumpadCommand { get; private set; }
        public DelegateCommand ClearNumpadCommand { get; private set; }
        public DelegateCommand OpenCalendarCommand { get; private set; }
        public DelegateCommand ClearCalendarCommand { get; private set; }
        public DelegateCommand ToggleViewMoreQRCodeCommand { get; private set; }
        public DelegateCommand LoadedCommand { get; private set; }
        public DelegateCommand<string> SelectedTabsCommand { get; private set; }
        public DelegateCommand ToggleEnableMultiPaymentChannelCommand { get; private set; }
        public DelegateCommand<KeyEventArgs> KeyDownEventCommand { get; private set; }
        public DelegateCommand SubNumPadCommand { get; private set; }
        public DelegateCommand AddNoteReceiptCommand { get; private set; }

        public DelegateCommand AddMemberCommand => _addMemberCommand ?? (_addMemberCommand = new DelegateCommand(() =>
        {
        }));

        public DelegateCommand CurrencyExchangeConverterCommand => _currencyExchangeConverterCommand ?? (_currencyExchangeConverterCommand = new DelegateCommand(() =>
          {
          }));

        public DelegateCommand BankAccountSelectionCommand => _bankAccountSelectionCommand ?? (_bankAccountSelectionCommand = new DelegateCommand(OnBankAccountSelection));

        public DelegateCommand<ExtraEDCPaymentOption> SelectedEDCTypeCommand => _selectedEDCTypeCommand ?? (_selectedEDCTypeCommand = new DelegateCommand<ExtraEDCPaymentOption>(OnSelectedEDCTypeCommand));

        public DelegateCommand<EDCProviderFilterItem> SelectedEDCProviderFilterCommand => _selectedEDCProviderFilterCommand ?? (_selectedEDCProviderFilterCommand = new DelegateCommand<EDCProviderFilterItem>(OnSelectedEDCProviderFilter));

        public DelegateCommand ToggleEDCLayoutCommand => _toggleEDCLayoutCommand ?? (_toggleEDCLayoutCommand = new DelegateCommand(OnToggleEDCLayout));

        public DelegateCommand ToggleKioskModeForSaleCommand => _toggleKioskModeForSaleCommand ?? (_toggleKioskModeForSaleCommand = new DelegateCommand(() =>
            {
            }));

        /// <summary>
        /// Each confirmation callback in ShowConfirmCloseDialog sets this back to false as its
        /// first step, whatever the user answered.
        /// </summary>
        public bool IsShowingConfirmClose { get; set; }

        /// <summary>
        /// Closes the dialog at most once while a close is in flight. A second call made while
        /// _isClosingDialog is true is logged and dropped.
        /// </summary>
        private void SafeRequestClose(IDialogResult dialogResult)
        {
            if (_isClosingDialog)
            {
                _log.Information($"SafeRequestClose skipped (already closing) => Result: {dialogResult?.Result}");
                return;
            }

            // The flag is set before RequestClose is invoked. A nested call made while the host
            // handles the close is therefore skipped rather than closing twice.
            _isClosingDialog = true;
            try
            {
                RequestClose?.Invoke(dialogResult);
            }
            catch (InvalidOperationException ex)
            {
                // Async EDC callbacks must NOT throw out of their await continuation (that hits the
                // UI dispatcher's unhandled-exception handler and blows up the whole app).
                // Retry the close once after the current call stack/window is free.
                _log.Information("SafeRequestClose failed => retry after current close: " + ex.Message);
                // The flag is cleared before the retry is queued, so RetryRequestClose can claim
                // it. If some other close sets the flag first, the retry sees it and returns
                // without invoking.
                _isClosingDialog = false;
                Application.Current.Dispatcher.BeginInvoke(new Action(() => RetryRequestClose(dialogResult)),
                    System.Windows.Threading.DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Makes the single queued retry. It does nothing if a close has started meanwhile.
        /// </summary>
        private void RetryRequestClose(IDialogResult dialogResult)
        {
            if (_isClosingDialog)
            {
                return;
            }

            _isClosingDialog = true;
            try
            {
                RequestClose?.Invoke(dialogResult);
            }
            catch (InvalidOperationException ex)
            {
                _log.Information("SafeRequestClose retry failed: " + ex.Message);
                // Allow a later attempt (e.g. operator presses the button again).
                _isClosingDialog = false;
            }
        }

        /// <summary>
        /// The type is compared case-sensitively with Equals, so a null type throws
        /// NullReferenceException. A type that matches no branch does nothing.
        /// </summary>
        public void ShowConfirmCloseDialog(string type)
        {
            if (type.Equals("EDC"))
            {
                // The loading indicator is cleared so the confirmation is not hidden behind it.
                // The decline branch shows it again while EDC time remains.
                isLoading = false;
                Utility.Instance.ShowConfirmDialog("ยืนยันการปิดหน้าต่าง", "เมื่อปิดหน้าต่างนี้ จะยกเลิกคำสั่งการชำระเงินบนเครื่อง EDC", "ยืนยัน", "ยกเลิก", NUMPAD_FOR_CREATE_SALE_DIALOG_HOST, async result =>
                {
                    IsShowingConfirmClose = false;
                    try
                    {
                        if (result)
                        {
                            try
                            {
                                _log.Information($"[Close-Audit] USER CONFIRMED close EDC payment (CreditSale) => sending Cancel, EDCReferenceCode: '{EDCReferenceCode}', remainingEDCTimeout: {remainingEDCTimeout}");
                                // The close is marked as user-confirmed and the EDC timeout is
                                // stopped before anything is sent to the terminal.
                                _edcCloseConfirmedByUser = true;
                                StopEDCTimeout();
                                // Beam payments are cancelled through their own async path, and
                                // this branch returns without calling SafeRequestClose here.
                                if (_activeEDCProvider == solbeto.EDCLib.Model.Enum.ProviderType.BEAM)
                                {
                                    await CancelBeamPaymentAsync();
                                    return;
                                }
                                // For other providers the cancel payload is built from edcProvider
                                // but sent over the connection of _activeEDCProvider.
                                var cancelPayload = solbeto.EDCLib.Helper.EDCHelper.Instance.GetCommunicationCancelPayload(edcProvider);
                                _log.Information($"EDC SendData => Provider: {edcProvider}, PayType: Cancel, Payload: {cancelPayload}");
                                EDCService.Instance.SendData(cancelPayload, _activeEDCProvider);
                                // Request close directly: the provider may not echo a slip/cancel frame, and
                                // a dialog stuck open after "confirm close" is a bad UX. Late frames no-op.
                                CanCloseDialogForEDC = true;
                                SafeRequestClose(new DialogResult(ButtonResult.Abort));
                            }
                            catch (Exception exs)
                            {
                                // If building or sending the cancel throws, the error is logged
                                // and an alert is attempted. The dialog is then closed with Abort
                                // all the same.
                                _logError.Error(exs, exs.Message);
                                // Best-effort cleanup only: the main-window host can be gone by now
                                // (fire-and-forget "superseded" close), so a throwing dialog would crash.
                                try
                                {
                                    await Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), exs.Message, "", NUMPAD_FOR_CREATE_SALE_DIALOG_HOST);
                                }
                                catch (Exception exDialog)
                                {
                                    _log.Information("ShowAlertDialogAsync failed (window may be closing): " + exDialog.Message);
                                }
                                CanCloseDialogForEDC = true;
                                SafeRequestClose(new DialogResult(ButtonResult.Abort));
                            }
                        }
                        else
                        {
                            // When the user declines, the loading overlay comes back only if the
                            // EDC timeout still has time left. At zero or below nothing is shown.
                            if (remainingEDCTimeout > 0)
                                ShowLoading();
                        }
                    }
                    catch (InvalidOperationException ex)
                    {
                        // An InvalidOperationException from anywhere in the callback is logged and
                        // swallowed, so the async callback does not throw onto the dispatcher.
                        _log.Information("ShowConfirmCloseDialog EDC callback ignored (window closing): " + ex.Message);
                    }
                });
            }
            else if (type.Equals("QRCodeKbank"))
            {
                // Only a confirmed answer does anything more. Declining just resets
                // IsShowingConfirmClose.
                Utility.Instance.ShowConfirmDialog("ตรวจสอบการโอนเงินจากลูกค้าก่อนยกเลิก", "เมื่อปิดหน้าต่างนี้ จะยกเลิกการสร้าง คิวอาร์ (กสิกร) ปัจจุบัน", "ยืนยัน", "ยกเลิก", NUMPAD_FOR_CREATE_SALE_DIALOG_HOST, async (result) =>
                {
                    IsShowingConfirmClose = false;
                    try
                    {
                        if (result)
                        {
                            try
                            {
                                // Success and failure of the KBank cancel both end the same way.
                                // CanCloseDialogForQRKbank is set and the dialog closes with
                                // LatestDialogResult.
                                await OnCancelQRCodeKbank();
                                CanCloseDialogForQRKbank = true;
                                SafeRequestClose(LatestDialogResult);
                                return;
                            }
                            catch (Exception ex)
                            {
                                //cant cancel qr code
                                _log.Information($"QR API Close Dialog Error => msg: {ex.Message}, totalPaid: {DisplayBankNumber}, partnerTxnUid: {Utility.Instance.latestKbankPartnerTxnUid}");
                                _logError.Error(ex, ex.Message);

                                //forece close when cant cancel
                                //happen case when network connection loss
                                CanCloseDialogForQRKbank = true;
                                SafeRequestClose(LatestDialogResult);
                                return;
                            }
                        }
                    }
                    catch (InvalidOperationException ex)
                    {
                        _log.Information("ShowConfirmCloseDialog QRKbank callback ignored (window closing): " + ex.Message);
                    }
                });
            }
            else if (type.Equals("QRCodeBeam") && _beamPaidHeld)
            {
                // When Beam has a held paid state, no confirmation is asked here. The
                // discard-then-close task is started without being awaited. This branch must stay
                // before the plain QRCodeBeam branch, which would otherwise catch this case too.
                ConfirmDiscardThenCloseAsync();
            }
            else if (type.Equals("QRCodeBeam"))
            {
                Utility.Instance.ShowConfirmDialog(
                    "ConfirmCloseWindowTitle".Translate(),
                    "BeamQrConfirmCancel".Translate(),
                    "Confirm".Translate(),
                    "Cancel".Translate(),
                    NUMPAD_FOR_CREATE_SALE_DIALOG_HOST,
                    async (result) =>
                    {
                        IsShowingConfirmClose = false;
                        if (!result) return;
                        try
                        {
                            // Only a Closed outcome closes the dialog, with Abort. CouldNotAsk
                            // shows a network error and the dialog stays open, as it does for any
                            // other outcome.
                            var outcome = await BeamQr.AbandonAsync();
                            if (outcome == BeamQrAbandonResult.Closed)
                            {
                                SafeRequestClose(new DialogResult(ButtonResult.Abort));
                            }
                            else if (outcome == BeamQrAbandonResult.CouldNotAsk)
                            {
                                await BeamQr.ShowNetworkErrorAsync();
                            }
                        }
                        catch (InvalidOperationException ex)
                        {
                            _log.Information("ShowConfirmCloseDialog QRBeam callback ignored (window closing): " + ex.Message);
                        }
                    });
            }
        }

        /// <summary>
        /// Cancels the current KBank QR transaction when one is recorded. A blank transaction id
        /// skips the API call and the cache clear alike.
        /// </summary>
        private async Task OnCancelQRCodeKbank()
        {
            var totalPaid = DisplayBankNumber;
            var uid = Utility.Instance.latestKbankPartnerTxnUid;

            _log.Information($"QR API Close Dialog => totalPaid: {totalPaid}, partnerTxnUid: {uid}");

            if (!string.IsNullOrWhiteSpace(uid))
            {
                try
                {
                    // If the repository call throws, the exception still reaches the caller once
                    // the finally block has run. The KBank branch of ShowConfirmCloseDialog
                    // catches it and force-closes.
                    await _repository.CancelQRCodeKbank(uid);
                }
                finally
                {
                    // The cached QR state is cleared in finally, so it is reset whether or not the
                    // cancel request succeeded.
                    ClearCacheQRCodeKbank();
                }
            }
        }
    }
}
