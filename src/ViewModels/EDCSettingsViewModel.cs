/*
 * Backs a dialog that configures three payment terminal integrations, keyed by ProviderType.KBANK,
 * KTC and BEAM, tests each one, and saves the choices into the shared settings object and the
 * local database. When the dialog opens, LoadData fills the bindable properties from
 * Utility.Instance.SolveNorettings and its ExtraSettingsObj. The toggle and selection commands
 * then edit those properties, and OnSave validates them, copies them back and closes the dialog
 * through RequestClose. KBANK and KTC tests set amountTest and _testingProvider, then send a
 * payload either over a serial port, whose DataReceived handler buffers and parses replies off the
 * UI thread, or through a Wi-Fi transaction helper; two one-second DispatcherTimers count down the
 * reply and ACK deadlines. BEAM tests go through BeamBoltService after pairing with merchant
 * credentials read from the repository. isLoading, the pairing state and the tab flags gate every
 * test command, so changes to them re-raise CanExecuteChanged.
 */
using MaterialDesignThemes.Wpf;
using Microsoft.AppCenter.Analytics;
using Microsoft.Win32;
using Newtonsoft.Json;
using solbeto.EDCLib.Helper;
using solbeto.EDCLib.Model;
using solbeto.EDCLib.Model.Enum;
using solbeto.EDCLib.Services;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.DatabaseServices;
using solbeto.Services;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using RJCP.IO.Ports;
using Serilog;
using Serilog.Exceptions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using SysDiag = System.Diagnostics;

namespace solbeto.ViewModels
{
    /// <summary>
    /// Implements IDialogAware, so the Prism dialog service calls OnDialogOpened to load data and
    /// OnDialogClosed to release the serial port and reply timer. Closing is always allowed, so a
    /// dialog closed mid-test relies on OnDialogClosed to detach the port.
    /// </summary>
    public class EDCSettingsViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Set in OnDialogOpened to the translated dialog label followed by " v" and the
        /// application version.
        /// </summary>
        private string _title = "";

        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }

        /// <summary>
        /// True while a test, a credential load or LoadData is running. The setter itself does not
        /// refresh the commands; ShowLoading and HideLoading set it and then re-raise
        /// CanExecuteChanged, and every test CanExecute returns false while it is true.
        /// </summary>
        private bool _isLoading;

        public bool isLoading
        {
            get { return _isLoading; }
            set { SetProperty(ref _isLoading, value); }
        }
        /// <summary>
        /// The KBANK tab is active by default. The three tab flags are kept mutually exclusive only
        /// by the OnSelect*Tab methods. Each setter re-raises CanExecuteChanged because
        /// SharedTestCommand and SharedPaymentTestCommand pick their target from whichever flag is
        /// true.
        /// </summary>
        private bool _isKBankTabActive = true;

        public bool isKBankTabActive
        {
            get { return _isKBankTabActive; }
            set { SetProperty(ref _isKBankTabActive, value); RaiseTestCanExecuteChanged(); }
        }

        private bool _isKTCTabActive;

        public bool isKTCTabActive
        {
            get { return _isKTCTabActive; }
            set { SetProperty(ref _isKTCTabActive, value); RaiseTestCanExecuteChanged(); }
        }

        private bool _isBEAMTabActive;

        public bool isBEAMTabActive
        {
            get { return _isBEAMTabActive; }
            set { SetProperty(ref _isBEAMTabActive, value); RaiseTestCanExecuteChanged(); }
        }


        /// <summary>
        /// Master switch for the KBANK terminal. It gates OnCanTestKBank, chooses which branch
        /// OnTestKBank takes, and decides whether OnSave writes and validates the KBANK fields at
        /// all.
        /// </summary>
        private bool _isEnableEDC;

        public bool isEnableEDC
        {
            get { return _isEnableEDC; }
            set { SetProperty(ref _isEnableEDC, value); RaiseTestCanExecuteChanged(); }
        }

        private ObservableCollection<StringData> _edcModelList;

        public ObservableCollection<StringData> EDCModelList
        {
            get { return _edcModelList; }
            set { SetProperty(ref _edcModelList, value); }
        }

        private StringData _selectedEDCModel;

        /// <summary>
        /// Besides storing the model, the setter refreshes the three computed properties that
        /// depend on it, then forces kiosk mode off when the new model does not support it.
        /// Example: with kiosk mode on, picking a model whose SupportsKioskMode() is false sets
        /// isEnableEDCKioskMode to false, so the kiosk poll values are no longer validated at save.
        /// </summary>
        public StringData SelectedEDCModel
        {
            get { return _selectedEDCModel; }
            set
            {
                SetProperty(ref _selectedEDCModel, value);
                RaisePropertyChanged(nameof(IsSelectedEDCModelWifi));
                RaisePropertyChanged(nameof(IsSelectedEDCModelSerial));
                RaisePropertyChanged(nameof(IsEDCKioskModeAvailable));
                if (!IsEDCKioskModeAvailable && isEnableEDCKioskMode)
                {
                    isEnableEDCKioskMode = false;
                }
                RaiseTestCanExecuteChanged();
            }
        }

        /// <summary>
        /// Parses the selected model's string value as an int, casts it to EDCModelType and asks
        /// IsWifi(). It returns false when no model is selected or the value is not numeric, so
        /// those cases fall to the serial path in testing and saving.
        /// </summary>
        public bool IsSelectedEDCModelWifi
        {
            get
            {
                return SelectedEDCModel != null &&
                    int.TryParse(SelectedEDCModel.value, out int modelValue) &&
                    ((EDCModelType)modelValue).IsWifi();
            }
        }

        /// <summary>
        /// The exact complement of IsSelectedEDCModelWifi, so it is also true when no model is
        /// selected or the value does not parse.
        /// </summary>
        public bool IsSelectedEDCModelSerial
        {
            get { return !IsSelectedEDCModelWifi; }
        }

        /// <summary>
        /// Permissive by design of the expression: true when no model is chosen or the value does
        /// not parse, and otherwise whatever SupportsKioskMode() reports for the parsed model type.
        /// </summary>
        public bool IsEDCKioskModeAvailable
        {
            get
            {
                return SelectedEDCModel == null ||
                    !int.TryParse(SelectedEDCModel.value, out int modelValue) ||
                    ((EDCModelType)modelValue).SupportsKioskMode();
            }
        }

        /// <summary>
        /// Used only when the selected model is Wi-Fi. It is trimmed before a test or save and
        /// stored in ExtraSettingsObj.kbankEDCWifiIpAddress rather than in a top-level settings
        /// field.
        /// </summary>
        private string _edcIPAddress;

        public string EDCIPAddress
        {
            get { return _edcIPAddress; }
            set { SetProperty(ref _edcIPAddress, value); RaiseTestCanExecuteChanged(); }
        }

        /// <summary>
        /// Starts empty and is filled with five fixed rates in LoadData. SelectedBaudRate stays
        /// null until then, and both the serial test and OnSave dereference it.
        /// </summary>
        private ObservableCollection<IntData> _baudRateList;

        public ObservableCollection<IntData> BaudRateList
        {
            get { return _baudRateList; }
            set { SetProperty(ref _baudRateList, value); }
        }

        private IntData _selectedBaudRate;

        public IntData SelectedBaudRate
        {
            get { return _selectedBaudRate; }
            set { SetProperty(ref _selectedBaudRate, value); }
        }

        /// <summary>
        /// One list shared by the KBANK and KTC selectors. Both selections are stored as indexes
        /// into it, so replacing the list (OnReloadCOMPort, LoadData) must remap both indexes by
        /// port name.
        /// </summary>
        private ObservableCollection<string> _comPortList;

        public ObservableCollection<string> COMPortList
        {
            get { return _comPortList; }
            set { SetProperty(ref _comPortList, value); }
        }

        /// <summary>
        /// Index into COMPortList; -1 means no port. It starts at 0 and is only moved by LoadData
        /// when the saved port is found, or by OnReloadCOMPort, which sets -1 when the previous
        /// port disappeared.
        /// </summary>
        private int _selectedCOMPortIndex;

        public int SelectedCOMPortIndex
        {
            get { return _selectedCOMPortIndex; }
            set { SetProperty(ref _selectedCOMPortIndex, value); RaiseTestCanExecuteChanged(); }
        }

        private bool _isEDCSupportCreditDebit;

        public bool isEDCSupportCreditDebit
        {
            get { return _isEDCSupportCreditDebit; }
            set { SetProperty(ref _isEDCSupportCreditDebit, value); }
        }

        private bool _isEDCSupportThaiQRPromptPay;

        public bool isEDCSupportThaiQRPromptPay
        {
            get { return _isEDCSupportThaiQRPromptPay; }
            set { SetProperty(ref _isEDCSupportThaiQRPromptPay, value); }
        }

        /// <summary>
        /// Filled in LoadData from the repository. It is required only when
        /// isEDCSupportThaiQRPromptPay is on, where OnSave stores the selected account's _id.
        /// </summary>
        private ObservableCollection<BankAccount> _bankAccountList;

        public ObservableCollection<BankAccount> BankAccountList
        {
            get { return _bankAccountList; }
            set { SetProperty(ref _bankAccountList, value); }
        }

        private BankAccount _selectedBankAccount;

        public BankAccount SelectedBankAccount
        {
            get { return _selectedBankAccount; }
            set { SetProperty(ref _selectedBankAccount, value); }
        }

        private bool _isEDCSupportAlipay;

        public bool isEDCSupportAlipay
        {
            get { return _isEDCSupportAlipay; }
            set { SetProperty(ref _isEDCSupportAlipay, value); }
        }

        private bool _isEDCSupportWeChatPay;

        public bool isEDCSupportWeChatPay
        {
            get { return _isEDCSupportWeChatPay; }
            set { SetProperty(ref _isEDCSupportWeChatPay, value); }
        }

        private bool _isEDCSupportQRCredit;

        public bool isEDCSupportQRCredit
        {
            get { return _isEDCSupportQRCredit; }
            set { SetProperty(ref _isEDCSupportQRCredit, value); }
        }


        /// <summary>
        /// When on, OnSave additionally requires EDCQrPollFirstDelay and EDCQrPollInterval to be
        /// integers from 5 to 60. The SelectedEDCModel setter forces it off for models without
        /// kiosk support.
        /// </summary>
        private bool _isEnableEDCKioskMode;

        public bool isEnableEDCKioskMode
        {
            get { return _isEnableEDCKioskMode; }
            set { SetProperty(ref _isEnableEDCKioskMode, value); }
        }

        /// <summary>
        /// Set by a successful KBANK connection test (ACK or parsed reply) and saved as is, so a
        /// configuration that was never tested is persisted with the previous value.
        /// </summary>
        private bool _isEDCTestPass;

        public bool isEDCTestPass
        {
            get { return _isEDCTestPass; }
            set { SetProperty(ref _isEDCTestPass, value); }
        }

        /// <summary>
        /// Kept as text for the binding. It is parsed with int.TryParse both at test time and at
        /// save, and it only sets the reply deadline for payment tests; connection tests use
        /// CommunicationTestTimeoutSeconds instead.
        /// </summary>
        private string _edcTimeoutRequest;

        public string EDCTimeoutRequest
        {
            get { return _edcTimeoutRequest; }
            set { SetProperty(ref _edcTimeoutRequest, value); }
        }

        /// <summary>
        /// Defaults to "30" in LoadData when nothing is saved; OnSave accepts 5 to 60 when kiosk
        /// mode is on.
        /// </summary>
        private string _edcQrPollFirstDelay;

        public string EDCQrPollFirstDelay
        {
            get { return _edcQrPollFirstDelay; }
            set { SetProperty(ref _edcQrPollFirstDelay, value); }
        }

        /// <summary>
        /// Defaults in LoadData to CommunicationTestTimeoutSeconds, giving "10", which falls inside
        /// the 5 to 60 range OnSave enforces.
        /// </summary>
        private string _edcQrPollInterval;

        public string EDCQrPollInterval
        {
            get { return _edcQrPollInterval; }
            set { SetProperty(ref _edcQrPollInterval, value); }
        }

        // KTC EDC Properties
        private bool _isEnableKTCEDC;

        /// <summary>
        /// Master switch for the KTC terminal; gates OnCanTestKTC and whether OnSave validates and
        /// writes the KTC COM port, baud rate and timeout.
        /// </summary>
        public bool isEnableKTCEDC
        {
            get { return _isEnableKTCEDC; }
            set { SetProperty(ref _isEnableKTCEDC, value); RaiseTestCanExecuteChanged(); }
        }

        private ObservableCollection<IntData> _ktcBaudRateList;

        public ObservableCollection<IntData> KTCBaudRateList
        {
            get { return _ktcBaudRateList; }
            set { SetProperty(ref _ktcBaudRateList, value); }
        }

        private IntData _selectedKTCBaudRate;

        public IntData SelectedKTCBaudRate
        {
            get { return _selectedKTCBaudRate; }
            set { SetProperty(ref _selectedKTCBaudRate, value); }
        }

        /// <summary>
        /// Index into the same COMPortList as the KBANK selection. When both terminals are enabled,
        /// OnSave rejects the pair if both indexes name the same port.
        /// </summary>
        private int _selectedKTCCOMPortIndex;

        public int SelectedKTCCOMPortIndex
        {
            get { return _selectedKTCCOMPortIndex; }
            set { SetProperty(ref _selectedKTCCOMPortIndex, value); RaiseTestCanExecuteChanged(); }
        }

        private bool _isKTCEDCSupportCreditDebit;

        public bool isKTCEDCSupportCreditDebit
        {
            get { return _isKTCEDCSupportCreditDebit; }
            set { SetProperty(ref _isKTCEDCSupportCreditDebit, value); }
        }

        private bool _isKTCEDCSupportAlipay;

        public bool isKTCEDCSupportAlipay
        {
            get { return _isKTCEDCSupportAlipay; }
            set { SetProperty(ref _isKTCEDCSupportAlipay, value); }
        }

        private bool _isKTCEDCSupportThaiQRPromptPay;

        public bool isKTCEDCSupportThaiQRPromptPay
        {
            get { return _isKTCEDCSupportThaiQRPromptPay; }
            set { SetProperty(ref _isKTCEDCSupportThaiQRPromptPay, value); }
        }

        private bool _isKTCEDCSupportQRCredit;

        public bool isKTCEDCSupportQRCredit
        {
            get { return _isKTCEDCSupportQRCredit; }
            set { SetProperty(ref _isKTCEDCSupportQRCredit, value); }
        }

        /// <summary>
        /// Parsed like EDCTimeoutRequest, but stored in the KTC entry of ExtraSettingsObj rather
        /// than in a top-level field.
        /// </summary>
        private string _ktcEDCTimeoutRequest;

        public string KTCEDCTimeoutRequest
        {
            get { return _ktcEDCTimeoutRequest; }
            set { SetProperty(ref _ktcEDCTimeoutRequest, value); }
        }

        private bool _isKTCEDCTestPass;

        public bool isKTCEDCTestPass
        {
            get { return _isKTCEDCTestPass; }
            set { SetProperty(ref _isKTCEDCTestPass, value); }
        }

        // KTC Models
        private ObservableCollection<StringData> _ktcModelList;

        public ObservableCollection<StringData> KTCModelList
        {
            get { return _ktcModelList; }
            set { SetProperty(ref _ktcModelList, value); }
        }

        private StringData _selectedKTCModel;

        /// <summary>
        /// OnSave stores this model even when KTC is disabled, unlike the port, baud rate and
        /// support flags.
        /// </summary>
        public StringData SelectedKTCModel
        {
            get { return _selectedKTCModel; }
            set { SetProperty(ref _selectedKTCModel, value); }
        }

        // BEAM EDC Properties
        private bool _isEnableBEAMEDC;

        public bool isEnableBEAMEDC
        {
            get { return _isEnableBEAMEDC; }
            set { SetProperty(ref _isEnableBEAMEDC, value); RaiseTestCanExecuteChanged(); }
        }

        private ObservableCollection<StringData> _beamModelList;

        /// <summary>
        /// Holds a single entry built in LoadData; OnSave falls back to that model's value when
        /// nothing is selected.
        /// </summary>
        public ObservableCollection<StringData> BEAMModelList
        {
            get { return _beamModelList; }
            set { SetProperty(ref _beamModelList, value); }
        }

        private StringData _selectedBEAMModel;

        public StringData SelectedBEAMModel
        {
            get { return _selectedBEAMModel; }
            set { SetProperty(ref _selectedBEAMModel, value); }
        }

        private string _beamPairingCode;

        public string BEAMPairingCode
        {
            get { return _beamPairingCode; }
            set
            {
                // Connection ID is case-sensitive (lowercase "boltc_" prefix + random
                // chars) — never auto-uppercase it, or the typed value won't match and
                // pairing fails with a context error.
                string newValue = value ?? "";
                // Example: "ab12cd" becomes "AB12CD", while "boltc_Ab12" and "BOLTC_Ab12" are kept
                // exactly as typed because the prefix test ignores case. A null value becomes an
                // empty string.
                if (!newValue.StartsWith("boltc_", StringComparison.OrdinalIgnoreCase))
                {
                    newValue = newValue.ToUpperInvariant();
                }
                SetProperty(ref _beamPairingCode, newValue);
            }
        }

        /// <summary>
        /// Mirrors BeamBoltService.Instance.IsPaired and is refreshed only through
        /// RefreshBEAMPairingStatus.
        /// </summary>
        private bool _isBEAMPaired;

        /// <summary>Current paired state exposed for binding (pair / unpair button, status dot).</summary>
        public bool isBEAMPaired
        {
            get { return _isBEAMPaired; }
            set
            {
                // The setter re-raises the test commands because OnCanTestBEAM requires pairing,
                // and the copy command because its CanExecute is isBEAMPaired.
                SetProperty(ref _isBEAMPaired, value);
                RaiseTestCanExecuteChanged();
                CopyBEAMConnectionIdCommand?.RaiseCanExecuteChanged();
            }
        }

        private bool _isBEAMCopiedHintVisible;

        /// <summary>
        /// True immediately after <see cref="CopyBEAMConnectionIdCommand"/> runs and for ~2s
        /// afterward. Drives the temporary "Copied" affordance on the little copy icon in
        /// the paired card (so the click gets visible confirmation without being a modal).
        /// </summary>
        public bool isBEAMCopiedHintVisible
        {
            get { return _isBEAMCopiedHintVisible; }
            set { SetProperty(ref _isBEAMCopiedHintVisible, value); }
        }

        /// <summary>
        /// Created lazily on the first copy and reused afterwards; its Tick handler stops the
        /// timer, so it fires once per copy.
        /// </summary>
        private DispatcherTimer _beamCopiedHintTimer;

        /// <summary>
        /// Copies the paired Beam Bolt+ Connection ID to the clipboard. Available only when paired.
        /// </summary>
        public DelegateCommand CopyBEAMConnectionIdCommand { get; private set; }

        /// <summary>
        /// Reads the Connection ID from BeamBoltService, puts it on the clipboard and shows the
        /// hint for two seconds. A blank ID returns without touching the clipboard or the hint.
        /// Clipboard failures are logged rather than shown.
        /// </summary>
        private void OnCopyBEAMConnectionId()
        {
            try
            {
                string connectionId = EDCLib.Services.BeamBoltService.Instance.BoltConnectionId;

                if (string.IsNullOrWhiteSpace(connectionId))
                    return;

                Clipboard.SetText(connectionId);

                if (_beamCopiedHintTimer == null)
                {
                    _beamCopiedHintTimer = new DispatcherTimer
                    {
                        Interval = TimeSpan.FromSeconds(2),
                    };
                    _beamCopiedHintTimer.Tick += (s, e) =>
                    {
                        _beamCopiedHintTimer.Stop();
                        isBEAMCopiedHintVisible = false;
                    };
                }

                // Stopping before starting restarts the two-second window. Example: a second click
                // 1.5 s after the first keeps the hint visible for 2 s more instead of hiding it
                // 0.5 s later.
                _beamCopiedHintTimer.Stop();
                isBEAMCopiedHintVisible = true;
                _beamCopiedHintTimer.Start();
            }
            catch (Exception ex)
            {
                _logError.Error(ex, nameof(OnCopyBEAMConnectionId));
            }
        }

        /// <summary>
        /// Replaced wholesale by ShowBEAMChannelPicker each time the payment test opens the picker.
        /// </summary>
        private ObservableCollection<ExtraEDCPaymentOption> _beamTestChannelList = new ObservableCollection<ExtraEDCPaymentOption>();

        /// <summary>The channel choices shown when the payment test button is clicked (one card per Bolt channel).</summary>
        public ObservableCollection<ExtraEDCPaymentOption> BEAMTestChannelList
        {
            get { return _beamTestChannelList; }
            set { SetProperty(ref _beamTestChannelList, value); }
        }

        /// <summary>
        /// While the picker is open, OnCanTestBEAM returns false, so neither BEAM test can start a
        /// second picker; the setter re-raises CanExecuteChanged for that reason.
        /// </summary>
        private bool _isBEAMChannelPickerVisible;

        public bool isBEAMChannelPickerVisible
        {
            get { return _isBEAMChannelPickerVisible; }
            set { SetProperty(ref _isBEAMChannelPickerVisible, value); RaiseTestCanExecuteChanged(); }
        }

        /// <summary>
        /// True from StartBEAMPaymentTestWait until EndBEAMPaymentTestWait; blocks further BEAM
        /// tests while a sale is pending.
        /// </summary>
        private bool _isBEAMPaymentTestWaiting;

        public bool isBEAMPaymentTestWaiting
        {
            get { return _isBEAMPaymentTestWaiting; }
            set { SetProperty(ref _isBEAMPaymentTestWaiting, value); RaiseTestCanExecuteChanged(); }
        }

        /// <summary>
        /// Text shown during a payment test, built as "channel display name - amount" followed by
        /// the translated currency word.
        /// </summary>
        private string _beamPaymentTestDetail;

        public string BEAMPaymentTestDetail
        {
            get { return _beamPaymentTestDetail; }
            set { SetProperty(ref _beamPaymentTestDetail, value); }
        }

        /// <summary>
        /// Seconds-left text driven by _beamPaymentTestCountdownTimer, starting at "310".
        /// </summary>
        private string _beamPaymentTestCountdown;

        public string BEAMPaymentTestCountdown
        {
            get { return _beamPaymentTestCountdown; }
            set { SetProperty(ref _beamPaymentTestCountdown, value); }
        }

        /// <summary>
        /// Drives CancelBEAMPaymentTestCommand's CanExecute, so the setter re-raises it; it is
        /// cleared as soon as cancel is pressed to stop a second cancel request.
        /// </summary>
        private bool _canCancelBEAMPaymentTest;

        public bool canCancelBEAMPaymentTest
        {
            get { return _canCancelBEAMPaymentTest; }
            set { SetProperty(ref _canCancelBEAMPaymentTest, value); CancelBEAMPaymentTestCommand?.RaiseCanExecuteChanged(); }
        }

        /// <summary>
        /// One-second countdown timer, created on first use by StartBEAMPaymentTestWait and reused;
        /// _beamPaymentTestSecondsLeft is the number it displays.
        /// </summary>
        private DispatcherTimer _beamPaymentTestCountdownTimer;
        private int _beamPaymentTestSecondsLeft;

        private string _beamPairingStatusText;

        /// <summary>
        /// Either the translated "paired" text formatted with the Connection ID, or the "not
        /// paired" text; also appended to several success alerts.
        /// </summary>
        public string BEAMPairingStatusText
        {
            get { return _beamPairingStatusText; }
            set { SetProperty(ref _beamPairingStatusText, value); }
        }

        private bool _isBEAMEDCSupportCreditDebit;

        public bool isBEAMEDCSupportCreditDebit
        {
            get { return _isBEAMEDCSupportCreditDebit; }
            set { SetProperty(ref _isBEAMEDCSupportCreditDebit, value); }
        }

        private bool _isBEAMEDCSupportThaiQRPromptPay;

        public bool isBEAMEDCSupportThaiQRPromptPay
        {
            get { return _isBEAMEDCSupportThaiQRPromptPay; }
            set { SetProperty(ref _isBEAMEDCSupportThaiQRPromptPay, value); }
        }

        private bool _isBEAMEDCSupportWeChatPay;

        public bool isBEAMEDCSupportWeChatPay
        {
            get { return _isBEAMEDCSupportWeChatPay; }
            set { SetProperty(ref _isBEAMEDCSupportWeChatPay, value); }
        }

        private bool _isBEAMEDCSupportTrueMoney;

        public bool isBEAMEDCSupportTrueMoney
        {
            get { return _isBEAMEDCSupportTrueMoney; }
            set { SetProperty(ref _isBEAMEDCSupportTrueMoney, value); }
        }

        private bool _isBEAMEDCSupportLinePay;

        public bool isBEAMEDCSupportLinePay
        {
            get { return _isBEAMEDCSupportLinePay; }
            set { SetProperty(ref _isBEAMEDCSupportLinePay, value); }
        }

        private bool _isBEAMEDCSupportShopeePay;

        public bool isBEAMEDCSupportShopeePay
        {
            get { return _isBEAMEDCSupportShopeePay; }
            set { SetProperty(ref _isBEAMEDCSupportShopeePay, value); }
        }

        private bool _isBEAMEDCSupportAlipay;

        public bool isBEAMEDCSupportAlipay
        {
            get { return _isBEAMEDCSupportAlipay; }
            set { SetProperty(ref _isBEAMEDCSupportAlipay, value); }
        }

        private bool _isBEAMEDCTestPass;

        public bool isBEAMEDCTestPass
        {
            get { return _isBEAMEDCTestPass; }
            set { SetProperty(ref _isBEAMEDCTestPass, value); }
        }

        private UserPackageBalancesData _packageBalance;

        /// <summary>
        /// Loaded from Utility.Instance in LoadData. When present and its package_info.edc_enable
        /// is false, OnSave refuses to save with any terminal enabled and offers an upgrade dialog
        /// instead.
        /// </summary>
        public UserPackageBalancesData PackageBalance
        {
            get { return _packageBalance; }
            set { SetProperty(ref _packageBalance, value); }
        }

        private SolveNorettings _solveNorettings;

        /// <summary>
        /// The shared settings object taken from Utility.Instance in LoadData. OnSave edits it in
        /// place and reassigns it to Utility.Instance before writing the database.
        /// </summary>
        public SolveNorettings SolveNorettings
        {
            get { return _solveNorettings; }
            set { SetProperty(ref _solveNorettings, value); }
        }

        // ─── Payload Analyzer ───

        private bool _isPayloadAnalyzerVisible;

        public bool IsPayloadAnalyzerVisible
        {
            get { return _isPayloadAnalyzerVisible; }
            set { SetProperty(ref _isPayloadAnalyzerVisible, value); }
        }

        private string _payloadAnalyzerInput = "";

        /// <summary>
        /// Hex text typed by the user; OnAnalyzePayload trims it and passes it to
        /// EDCHelper.DecodePayload.
        /// </summary>
        public string PayloadAnalyzerInput
        {
            get { return _payloadAnalyzerInput; }
            set { SetProperty(ref _payloadAnalyzerInput, value); }
        }

        private string _payloadAnalyzerResult = "";

        public string PayloadAnalyzerResult
        {
            get { return _payloadAnalyzerResult; }
            set { SetProperty(ref _payloadAnalyzerResult, value); }
        }

        /// <summary>
        /// Raised by OnSave with ButtonResult.OK after a successful write, and by OnCancel with
        /// ButtonResult.Cancel; the dialog service closes the window in response.
        /// </summary>
        public event Action<IDialogResult> RequestClose;
        public DelegateCommand SaveCommand { get; private set; }
        public DelegateCommand TestCommand { get; private set; }
        public DelegateCommand PaymentTestCommand { get; private set; }
        public DelegateCommand CancelCommand { get; private set; }
        public DelegateCommand ToggleEnableCommand { get; private set; }
        public DelegateCommand ToggleSupportCreditDebitCommand { get; private set; }
        public DelegateCommand ToggleSupportQRPromptPayCommand { get; private set; }
        public DelegateCommand ToggleSupportAlipayCommand { get; private set; }
        public DelegateCommand ToggleSupportWeChatPayCommand { get; private set; }
        public DelegateCommand ToggleSupportQRCreditCommand { get; private set; }
        public DelegateCommand ToggleEDCKioskModeCommand { get; private set; }
        public DelegateCommand SearchEDCIPAddressCommand { get; private set; }
        public DelegateCommand HelpCommand { get; private set; }

        // KTC EDC Commands
        public DelegateCommand ToggleEnableKTCCommand { get; private set; }
        public DelegateCommand ToggleKTCSupportCreditDebitCommand { get; private set; }
        public DelegateCommand ToggleKTCSupportAlipayCommand { get; private set; }
        public DelegateCommand ToggleKTCSupportThaiQRPromptPayCommand { get; private set; }
        public DelegateCommand ToggleKTCSupportQRCreditCommand { get; private set; }
        public DelegateCommand KTCTestCommand { get; private set; }
        public DelegateCommand KTCPaymentTestCommand { get; private set; }
        public DelegateCommand ReloadCOMPortCommand { get; private set; }

        // BEAM EDC Commands
        public DelegateCommand ToggleEnableBEAMCommand { get; private set; }
        public DelegateCommand ToggleBEAMSupportCreditDebitCommand { get; private set; }
        public DelegateCommand ToggleBEAMSupportQRPromptPayCommand { get; private set; }
        public DelegateCommand ToggleBEAMSupportWeChatPayCommand { get; private set; }
        public DelegateCommand ToggleBEAMSupportTrueMoneyCommand { get; private set; }
        public DelegateCommand ToggleBEAMSupportLinePayCommand { get; private set; }
        public DelegateCommand ToggleBEAMSupportShopeePayCommand { get; private set; }
        public DelegateCommand ToggleBEAMSupportAlipayCommand { get; private set; }
        public DelegateCommand BEAMTestCommand { get; private set; } // connection test — success = "connected"
        public DelegateCommand BEAMPaymentTestCommand { get; private set; } // test payment — user picks the channel right before paying, success = "paid"
        public DelegateCommand PairBEAMCommand { get; private set; }
        public DelegateCommand UnpairBEAMCommand { get; private set; }
        public DelegateCommand<ExtraEDCPaymentOption> SelectBEAMTestChannelCommand { get; private set; }
        public DelegateCommand CloseBEAMChannelPickerCommand { get; private set; }
        public DelegateCommand CancelBEAMPaymentTestCommand { get; private set; }

        public DelegateCommand AnalyzePayloadCommand { get; private set; }
        public DelegateCommand ClearPayloadCommand { get; private set; }
        public DelegateCommand TogglePayloadAnalyzerCommand { get; private set; }

        // Tab switching commands
        public DelegateCommand SelectKBankTabCommand { get; private set; }
        public DelegateCommand SelectKTCTabCommand { get; private set; }
        public DelegateCommand SelectBEAMTabCommand { get; private set; }

        // Context-aware commands that delegate by active tab
        public DelegateCommand SharedTestCommand { get; private set; }
        public DelegateCommand SharedPaymentTestCommand { get; private set; }

        /// <summary>
        /// Seconds left before TimeoutEDCSendData_Tick reports a connection timeout; set by
        /// StartTimeout and zeroed by StopTimeout.
        /// </summary>
        public int remainingEDCTimeout { get; set; }
        /// <summary>
        /// Seconds left before TimeoutEDCACK_Tick reports that the terminal never answered; set by
        /// StartEDCACKTimeout and zeroed by StopEDCACKTimeout.
        /// </summary>
        public int remainingACKTimeout { get; set; }
        /// <summary>
        /// At most one open port at a time, shared by KBANK and KTC serial tests. Each test closes
        /// the previous one through CloseSerialPort before creating a new stream.
        /// </summary>
        public SerialPortStream _serialPort { get; set; }
        /// <summary>
        /// Accumulates KBANK serial bytes across DataReceived events until ProcessBuffer sees a
        /// complete frame. Every access takes _bufferLock because the port's event thread appends
        /// while the test task and OnDialogClosed clear it.
        /// </summary>
        private List<byte> _receiveBuffer = new List<byte>();
        private readonly object _bufferLock = new object();
        /// <summary>
        /// 0 means a connection test and any positive value means a payment test for that amount.
        /// It is read again when the reply arrives, so its value at reply time decides how
        /// HandleDataReceived interprets the data.
        /// </summary>
        private int amountTest { get; set; }
        /// <summary>
        /// Both timers tick once per second on the dispatcher of the thread that built the view
        /// model, so their handlers can touch bound properties directly.
        /// </summary>
        private DispatcherTimer timeoutEDCSendData;
        private DispatcherTimer timeoutEDCACK;
        /// <summary>
        /// Used as the reply deadline for 0-amount tests, as the ACK deadline for every serial
        /// test, and as the default QR poll interval text.
        /// </summary>
        private const int CommunicationTestTimeoutSeconds = 10;

        /// <summary>
        /// KBANK socket / COM communication test (amount 0, empty reference).
        /// Report success as soon as the terminal sends 06 — same as _serialPort_DataReceived.
        /// </summary>
        private volatile bool _kbankTestReportedOnAck;

        /// <summary>
        /// Chooses how replies are handled: KBANK serial data is buffered into frames, KTC data is
        /// parsed per chunk, and HandleDataReceived passes it to EDCHelper to pick the response
        /// format.
        /// </summary>
        private ProviderType _testingProvider { get; set; }
        private ILogger _log;
        private ILogger _logError;

        private const string EDC_SETTINGS_DIALOG_HOST = "EDCSettingsDialogHost";

        // Merchant credentials loaded before pairing.
        private string _beamMerchantIdForPairing = "";
        private string _beamApiKeyForPairing = "";

        private readonly IEventAggregator _ea;
        private readonly IShopsRepository _repository;
        /// <summary>
        /// Builds both loggers, creates the collections and every command, and finally creates the
        /// two timers disabled. The timers must exist before anything calls HideLoading, since
        /// HideLoading calls StopTimeout, which reads timeoutEDCSendData.
        /// </summary>
        public EDCSettingsViewModel(IEventAggregator ea, IShopsRepository repository)
        {
            // Both log files live under a folder in the user's local application data directory.
            var _pathLog = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData) + @"\OBLAREX\Logs";

            // Verbose text log with millisecond timestamps: daily files, a size limit of
            // 1073741824 bytes (1 GiB) per file, shared file access, and 14 files kept.
            _log = new LoggerConfiguration()
                   .WriteTo
                   .File(Path.Combine(_pathLog, "log.txt"), Serilog.Events.LogEventLevel.Verbose, "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}", null, 1073741824, null, false, true, null, Serilog.RollingInterval.Day, false, 14, null, null, null)
                   .CreateLogger();

            // Separate error log written as JSON with exception details destructured, rolled daily
            // with 7 files kept, so stack traces are kept apart from the general log.
            _logError = new LoggerConfiguration()
            .Enrich.WithExceptionDetails(new Serilog.Exceptions.Core.DestructuringOptionsBuilder().WithDefaultDestructurers())
            .WriteTo
            .File(new Serilog.Formatting.Json.JsonFormatter("\n\n", true, null), Path.Combine(_pathLog, "error.txt"), Serilog.Events.LogEventLevel.Verbose, 1073741824, null, false, true, null, Serilog.RollingInterval.Day, false, 7, null, null, null)
            .CreateLogger();

            _ea = ea;
            _repository = repository;

            COMPortList = new ObservableCollection<string>();
            EDCModelList = new ObservableCollection<StringData>();
            // The baud lists start empty and are filled with the five fixed rates in LoadData.
            BaudRateList = new ObservableCollection<IntData>()
            {
            };
            KTCBaudRateList = new ObservableCollection<IntData>()
            {
            };
            BankAccountList = new ObservableCollection<BankAccount>();

            ToggleEnableCommand = new DelegateCommand(OnToggleEnable);
            ToggleSupportCreditDebitCommand = new DelegateCommand(OnToggleSupportCreditDebit);
            ToggleSupportQRPromptPayCommand = new DelegateCommand(OnToggleSupportQRPromptPay);
            ToggleSupportAlipayCommand = new DelegateCommand(OnToggleSupportAlipay);
            ToggleSupportWeChatPayCommand = new DelegateCommand(OnToggleSupportWeChatPay);
            ToggleSupportQRCreditCommand = new DelegateCommand(OnToggleSupportQRCredit);
            ToggleEDCKioskModeCommand = new DelegateCommand(OnToggleEDCKioskMode);
            SearchEDCIPAddressCommand = new DelegateCommand(OnSearchEDCIPAddress);

            // KTC EDC Commands
            ToggleEnableKTCCommand = new DelegateCommand(OnToggleEnableKTC);
            ToggleKTCSupportCreditDebitCommand = new DelegateCommand(OnToggleKTCSupportCreditDebit);
            ToggleKTCSupportAlipayCommand = new DelegateCommand(OnToggleKTCSupportAlipay);
            ToggleKTCSupportThaiQRPromptPayCommand = new DelegateCommand(OnToggleKTCSupportThaiQRPromptPay);
            ToggleKTCSupportQRCreditCommand = new DelegateCommand(OnToggleKTCSupportQRCredit);

            // BEAM EDC Commands
            ToggleEnableBEAMCommand = new DelegateCommand(OnToggleEnableBEAM);
            // The seven BEAM channel toggles flip their flags inline. The same flags decide which
            // cards ShowBEAMChannelPicker offers and what OnSave stores in the BEAM settings.
            ToggleBEAMSupportCreditDebitCommand = new DelegateCommand(() => isBEAMEDCSupportCreditDebit = !isBEAMEDCSupportCreditDebit);
            ToggleBEAMSupportQRPromptPayCommand = new DelegateCommand(() => isBEAMEDCSupportThaiQRPromptPay = !isBEAMEDCSupportThaiQRPromptPay);
            ToggleBEAMSupportWeChatPayCommand = new DelegateCommand(() => isBEAMEDCSupportWeChatPay = !isBEAMEDCSupportWeChatPay);
            ToggleBEAMSupportTrueMoneyCommand = new DelegateCommand(() => isBEAMEDCSupportTrueMoney = !isBEAMEDCSupportTrueMoney);
            ToggleBEAMSupportLinePayCommand = new DelegateCommand(() => isBEAMEDCSupportLinePay = !isBEAMEDCSupportLinePay);
            ToggleBEAMSupportShopeePayCommand = new DelegateCommand(() => isBEAMEDCSupportShopeePay = !isBEAMEDCSupportShopeePay);
            ToggleBEAMSupportAlipayCommand = new DelegateCommand(() => isBEAMEDCSupportAlipay = !isBEAMEDCSupportAlipay);
            PairBEAMCommand = new DelegateCommand(OnPairBEAM);
            UnpairBEAMCommand = new DelegateCommand(OnUnpairBEAM);
            // The copy command is enabled only while paired; the isBEAMPaired setter re-raises its
            // CanExecute.
            CopyBEAMConnectionIdCommand = new DelegateCommand(OnCopyBEAMConnectionId, () => isBEAMPaired);

            // Tab switching commands
            SelectKBankTabCommand = new DelegateCommand(OnSelectKBankTab);
            SelectKTCTabCommand = new DelegateCommand(OnSelectKTCTab);
            SelectBEAMTabCommand = new DelegateCommand(OnSelectBEAMTab);

            SaveCommand = new DelegateCommand(OnSave);
            // A connection test: amount 0 makes the send path use the communication-test payload
            // and the 10-second deadline.
            TestCommand = new DelegateCommand(() =>
            {
                amountTest = 0;
                _testingProvider = ProviderType.KBANK;
                OnTestKBank();
            }, OnCanTestKBank);
            // Random.Next(1, 11) returns 1 to 10 inclusive. Example: a draw of 7 sends a 7-unit
            // sale and later reports "7" as the amount paid.
            PaymentTestCommand = new DelegateCommand(() =>
            {
                var random = new Random();
                amountTest = random.Next(1, 11);
                _testingProvider = ProviderType.KBANK;
                OnTestKBank();
            }, OnCanTestKBank);
            ReloadCOMPortCommand = new DelegateCommand(OnReloadCOMPort);
            // KTC counterparts of the KBANK test commands; they differ only in the provider they
            // set and the method they call.
            KTCTestCommand = new DelegateCommand(() =>
            {
                amountTest = 0;
                _testingProvider = ProviderType.KTC;
                OnTestKTC();
            }, OnCanTestKTC);
            KTCPaymentTestCommand = new DelegateCommand(() =>
            {
                var random = new Random();
                amountTest = random.Next(1, 11);
                _testingProvider = ProviderType.KTC;
                OnTestKTC();
            }, OnCanTestKTC);

            // A connection-only BEAM test; OnTestBEAM treats amount 0 as proof enough once the
            // service reports pairing.
            BEAMTestCommand = new DelegateCommand(() =>
            {
                amountTest = 0;
                _testingProvider = ProviderType.BEAM;
                OnTestBEAM();
            }, OnCanTestBEAM);
            BEAMPaymentTestCommand = new DelegateCommand(() =>
            {
                amountTest = 1; // non-zero just means "go through the payment flow" past the 0-amount connection check
                _testingProvider = ProviderType.BEAM;
                OnTestBEAM();
            }, OnCanTestBEAM);
            SelectBEAMTestChannelCommand = new DelegateCommand<ExtraEDCPaymentOption>(OnSelectBEAMTestChannel);
            // Closing the picker without choosing re-enables the BEAM test commands through the
            // setter's CanExecute refresh.
            CloseBEAMChannelPickerCommand = new DelegateCommand(() => isBEAMChannelPickerVisible = false);
            // Enabled only while canCancelBEAMPaymentTest is true, which StartBEAMPaymentTestWait
            // sets and the cancel handler clears.
            CancelBEAMPaymentTestCommand = new DelegateCommand(OnCancelBEAMPaymentTest, () => canCancelBEAMPaymentTest);

            // Forwards to the active tab's command. Its own CanExecute, OnCanTestShared, mirrors
            // the same tab's check, so the shared button is enabled exactly when the forwarded
            // command would be.
            SharedTestCommand = new DelegateCommand(() =>
            {
                if (isKBankTabActive)
                {
                    TestCommand.Execute();
                }
                else if (isKTCTabActive)
                {
                    KTCTestCommand.Execute();
                }
                else if (isBEAMTabActive)
                {
                    BEAMTestCommand.Execute();
                }
            }, OnCanTestShared);
            SharedPaymentTestCommand = new DelegateCommand(() =>
            {
                if (isKBankTabActive)
                {
                    PaymentTestCommand.Execute();
                }
                else if (isKTCTabActive)
                {
                    KTCPaymentTestCommand.Execute();
                }
                else if (isBEAMTabActive)
                {
                    BEAMPaymentTestCommand.Execute();
                }
            }, OnCanTestShared);

            CancelCommand = new DelegateCommand(OnCancel);
            HelpCommand = new DelegateCommand(OnHelp);

            // Payload Analyzer Commands
            AnalyzePayloadCommand = new DelegateCommand(OnAnalyzePayload);
            ClearPayloadCommand = new DelegateCommand(() => { PayloadAnalyzerInput = ""; PayloadAnalyzerResult = ""; });
            TogglePayloadAnalyzerCommand = new DelegateCommand(() => IsPayloadAnalyzerVisible = !IsPayloadAnalyzerVisible);

            // Created last, disabled, and started only by StartTimeout and StartEDCACKTimeout.
            DispatcherTimeoutEDCSendData();
            DispatcherTimeoutEDCACK();
        }

        /// <summary>
        /// One-second interval at Background priority on Dispatcher.CurrentDispatcher, so the timer
        /// belongs to the constructing thread's dispatcher; IsEnabled = false keeps it idle until
        /// StartTimeout.
        /// </summary>
        private void DispatcherTimeoutEDCSendData()
        {
            timeoutEDCSendData = new DispatcherTimer(new TimeSpan(0, 0, 0, 1),
            DispatcherPriority.Background, TimeoutEDCSendData_Tick, System.Windows.Threading.Dispatcher.CurrentDispatcher);
            timeoutEDCSendData.IsEnabled = false;
        }

        /// <summary>
        /// Counts remainingACKTimeout down once per tick and reports on the first tick that finds
        /// it at 0. Example: StartEDCACKTimeout(10) decrements through ticks 1 to 10 and shows
        /// EDCNoResponse on tick 11, about 11 seconds after start.
        /// </summary>
        private void TimeoutEDCACK_Tick(object sender, EventArgs e)
        {
            if (remainingACKTimeout > 0)
            {
                remainingACKTimeout -= 1;
            }
            else
            {
                // HideLoading also stops the reply timer, and StopEDCACKTimeout stops this one, so
                // the alert is shown once and no later timeout alert follows.
                HideLoading();
                StopEDCACKTimeout();
                ShowAlertMessage(StringExtenstions.Translate("EDCNoResponse"), "");
            }
        }

        /// <summary>
        /// Any data arriving on the serial port calls StopEDCACKTimeout, so this deadline only
        /// fires when the terminal sends nothing at all.
        /// </summary>
        public void StartEDCACKTimeout(int seconds)
        {
            _log.Information(string.Format("EDC ACK Start Timeout ({0}) Sec.", seconds));
            remainingACKTimeout = seconds;
            timeoutEDCACK.Start();
        }

        public void StopEDCACKTimeout()
        {
            // StopEDCACKTimeout is called from the serial port's DataReceived handler, which runs
            // off the UI thread; this re-posts the call to the timer's dispatcher instead of
            // touching the timer there.
            if (!timeoutEDCACK.Dispatcher.CheckAccess())
            {
                timeoutEDCACK.Dispatcher.BeginInvoke(new Action(StopEDCACKTimeout));
                return;
            }

            if (timeoutEDCACK.IsEnabled)
            {
                // The stop is logged only when the timer was actually running, so repeated stops
                // do not add log lines.
                _log.Information($"EDC ACK Stop Timeout.\n");
            }
            timeoutEDCACK.Stop();
            remainingACKTimeout = 0;
        }

        private void DispatcherTimeoutEDCACK()
        {
            timeoutEDCACK = new DispatcherTimer(new TimeSpan(0, 0, 0, 1),
            DispatcherPriority.Background, TimeoutEDCACK_Tick, System.Windows.Threading.Dispatcher.CurrentDispatcher);
            timeoutEDCACK.IsEnabled = false;
        }

        /// <summary>
        /// The timer keeps ticking after reaching 0 until HideLoading stops it; every path that
        /// ends a test is expected to call HideLoading or StopTimeout.
        /// </summary>
        public void StartTimeout(int seconds)
        {
            _log.Information(string.Format("EDC Start Timeout ({0}) Sec.", seconds));
            remainingEDCTimeout = seconds;
            timeoutEDCSendData.Start();
        }

        public void StopTimeout()
        {
            // HideLoading, which calls this, runs from the serial DataReceived thread in several
            // paths, so the call is marshalled to the timer's dispatcher rather than stopping it
            // from the wrong thread.
            if (!timeoutEDCSendData.Dispatcher.CheckAccess())
            {
                timeoutEDCSendData.Dispatcher.BeginInvoke(new Action(StopTimeout));
                return;
            }

            if (timeoutEDCSendData.IsEnabled)
            {
                _log.Information($"EDC Stop Timeout.\n");
            }
            timeoutEDCSendData.Stop();
            remainingEDCTimeout = 0;
        }

        /// <summary>
        /// Once remainingEDCTimeout reaches 0, HideLoading calls StopTimeout, which disables this
        /// timer, so the timeout alert appears once per test.
        /// </summary>
        private void TimeoutEDCSendData_Tick(object sender, EventArgs e)
        {
            if (remainingEDCTimeout > 0)
            {
                remainingEDCTimeout -= 1;
            }
            else
            {
                HideLoading();
                ShowAlertMessage(StringExtenstions.Translate("EDCConnectionTimeout"), "");
            }
        }

        /// <summary>
        /// For a Wi-Fi model a non-blank IP address is required; otherwise any index from 0 up is
        /// accepted, including the initial 0 before ports are loaded. Nothing runs while loading or
        /// while KBANK is disabled.
        /// </summary>
        private bool OnCanTestKBank()
        {
            if (isEnableEDC && !isLoading)
            {
                if (IsSelectedEDCModelWifi)
                {
                    return !string.IsNullOrWhiteSpace(EDCIPAddress);
                }
                return SelectedCOMPortIndex > -1;
            }
            return false;
        }

        /// <summary>
        /// KTC has no Wi-Fi path, so only the enable switch, a port index of 0 or more, and not
        /// loading are checked.
        /// </summary>
        private bool OnCanTestKTC()
        {
            return isEnableKTCEDC && SelectedKTCCOMPortIndex > -1 && !isLoading;
        }

        private bool OnCanTestBEAM()
        {
            // Besides enable, pairing and loading, a BEAM test is blocked while the channel picker
            // is open or a sale is pending, so only one payment test can be in flight.
            return isEnableBEAMEDC && isBEAMPaired && !isLoading && !isBEAMChannelPickerVisible && !isBEAMPaymentTestWaiting;
        }

        /// <summary>
        /// Returns false when no tab flag is set, so the shared buttons stay disabled in that
        /// state.
        /// </summary>
        private bool OnCanTestShared()
        {
            if (isKBankTabActive)
            {
                return OnCanTestKBank();
            }
            else if (isKTCTabActive)
            {
                return OnCanTestKTC();
            }
            else if (isBEAMTabActive)
            {
                return OnCanTestBEAM();
            }
            return false;
        }

        /// <summary>
        /// Every long operation in this class brackets itself with ShowLoading and HideLoading; the
        /// re-raise disables all test buttons at once.
        /// </summary>
        private void ShowLoading()
        {
            isLoading = true;
            RaiseTestCanExecuteChanged();
        }

        /// <summary>
        /// Also stops the reply timer, so callers that end a test this way do not need a separate
        /// StopTimeout; the ACK timer is left for StopEDCACKTimeout.
        /// </summary>
        private void HideLoading()
        {
            isLoading = false;
            RaiseTestCanExecuteChanged();
            StopTimeout();
        }

        /// <summary>
        /// The null-conditional calls let property setters raise this before the constructor has
        /// created the commands.
        /// </summary>
        private void RaiseTestCanExecuteChanged()
        {
            TestCommand?.RaiseCanExecuteChanged();
            PaymentTestCommand?.RaiseCanExecuteChanged();
            KTCTestCommand?.RaiseCanExecuteChanged();
            KTCPaymentTestCommand?.RaiseCanExecuteChanged();
            BEAMTestCommand?.RaiseCanExecuteChanged();
            BEAMPaymentTestCommand?.RaiseCanExecuteChanged();
            SharedTestCommand?.RaiseCanExecuteChanged();
            SharedPaymentTestCommand?.RaiseCanExecuteChanged();
        }

        // Tab switching methods
        private void OnSelectKBankTab()
        {
            isKBankTabActive = true;
            isKTCTabActive = false;
            isBEAMTabActive = false;
            RaiseTestCanExecuteChanged();
        }

        private void OnSelectKTCTab()
        {
            isKBankTabActive = false;
            isKTCTabActive = true;
            isBEAMTabActive = false;
            RaiseTestCanExecuteChanged();
        }

        /// <summary>
        /// Besides switching flags, the BEAM tab refreshes the pairing display and, when the
        /// service is unpaired or lacks credentials, starts loading merchant credentials without
        /// waiting. The discarded task is safe to ignore because EnsureBEAMCredentialsAsync catches
        /// and reports its own exceptions.
        /// </summary>
        private void OnSelectBEAMTab()
        {
            isKBankTabActive = false;
            isKTCTabActive = false;
            isBEAMTabActive = true;
            RefreshBEAMPairingStatus();
            RaiseTestCanExecuteChanged();

            // Load the merchant credentials ahead of time when not paired or missing.
            if (!BeamBoltService.Instance.IsPaired || !BeamBoltService.Instance.HasCredentials)
            {
                _ = EnsureBEAMCredentialsAsync();
            }
        }

        private void OnToggleEnable()
        {
            isEnableEDC = !isEnableEDC;
        }

        private void OnToggleSupportCreditDebit()
        {
            isEDCSupportCreditDebit = !isEDCSupportCreditDebit;
        }

        private void OnToggleSupportQRPromptPay()
        {
            isEDCSupportThaiQRPromptPay = !isEDCSupportThaiQRPromptPay;
        }

        private void OnToggleSupportAlipay()
        {
            isEDCSupportAlipay = !isEDCSupportAlipay;
        }

        private void OnToggleSupportWeChatPay()
        {
            isEDCSupportWeChatPay = !isEDCSupportWeChatPay;
        }
        private void OnToggleSupportQRCredit()
        {
            isEDCSupportQRCredit = !isEDCSupportQRCredit;
        }


        private void OnToggleEDCKioskMode()
        {
            isEnableEDCKioskMode = !isEnableEDCKioskMode;
        }

        /// <summary>
        /// Opens the network scan view inside this dialog's DialogHost and waits for it to close. A
        /// string result replaces EDCIPAddress; any other result, including a blank or non-string
        /// close value, leaves the address unchanged.
        /// </summary>
        private async void OnSearchEDCIPAddress()
        {
            try
            {
                var searchView = new Views.EDCWifiScanView
                {
                    DataContext = new EDCWifiScanViewModel()
                };

                object result = await DialogHost.Show(searchView, EDC_SETTINGS_DIALOG_HOST);
                string selectedIpAddress = result as string;
                if (!string.IsNullOrWhiteSpace(selectedIpAddress))
                {
                    EDCIPAddress = selectedIpAddress;
                    _log.Information("EDC KBANK WIFI => IP selected from network scan: " + selectedIpAddress);
                }
            }
            catch (Exception ex)
            {
                _logError.Error(ex, nameof(OnSearchEDCIPAddress));
            }
        }

        // KTC EDC Methods
        private void OnToggleEnableKTC()
        {
            isEnableKTCEDC = !isEnableKTCEDC;
        }

        private void OnToggleKTCSupportCreditDebit()
        {
            isKTCEDCSupportCreditDebit = !isKTCEDCSupportCreditDebit;
        }

        private void OnToggleKTCSupportAlipay()
        {
            isKTCEDCSupportAlipay = !isKTCEDCSupportAlipay;
        }

        private void OnToggleKTCSupportThaiQRPromptPay()
        {
            isKTCEDCSupportThaiQRPromptPay = !isKTCEDCSupportThaiQRPromptPay;
        }

        private void OnToggleKTCSupportQRCredit()
        {
            isKTCEDCSupportQRCredit = !isKTCEDCSupportQRCredit;
        }

        /// <summary>
        /// Rebuilds the port list from the system, sorted and with duplicates removed, then
        /// restores both selections by port name. Example: with [COM3, COM1] and KBANK at index 0
        /// (COM3), the new list [COM1, COM3] moves KBANK to index 1; a port that vanished gives -1.
        /// </summary>
        private void OnReloadCOMPort()
        {
            try
            {
                // Names are captured before the list is replaced, because the indexes refer to the
                // old list's order.
                string selectedKBankPort = SelectedCOMPortIndex > -1 && COMPortList.Count > SelectedCOMPortIndex
                    ? COMPortList[SelectedCOMPortIndex]
                    : null;
                string selectedKTCPort = SelectedKTCCOMPortIndex > -1 && COMPortList.Count > SelectedKTCCOMPortIndex
                    ? COMPortList[SelectedKTCCOMPortIndex]
                    : null;

                var portNames = System.IO.Ports.SerialPort.GetPortNames()
                    .Distinct()
                    .OrderBy(item => item)
                    .ToList();

                COMPortList = new ObservableCollection<string>(portNames);
                SelectedCOMPortIndex = selectedKBankPort != null
                    ? portNames.IndexOf(selectedKBankPort)
                    : -1;
                SelectedKTCCOMPortIndex = selectedKTCPort != null
                    ? portNames.IndexOf(selectedKTCPort)
                    : -1;

                _log.Information("EDC Settings => Reload COM ports: [" + string.Join(", ", portNames) + "], KBANK: " + selectedKBankPort + ", KTC: " + selectedKTCPort);
            }
            catch (Exception e)
            {
                _logError.Error(e, e.Message);
                ShowAlertMessage(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), e.Message);
            }
        }

        /// <summary>
        /// Runs the KBANK test over Wi-Fi when the selected model is Wi-Fi, otherwise over the
        /// serial port. The Wi-Fi path awaits the whole transaction here; the serial path only
        /// sends and returns, leaving the result to _serialPort_DataReceived and the two timers.
        /// Any exception stops both timers, hides loading and shows the message.
        /// </summary>
        private async void OnTestKBank()
        {
            try
            {
                if (isEnableEDC && IsSelectedEDCModelWifi)
                {
                    if (string.IsNullOrWhiteSpace(EDCIPAddress))
                    {
                        ShowAlertMessage(StringExtenstions.Translate("EDCTestConnectionFailed"), StringExtenstions.Translate("EDCPleaseEnterIPAddress"));
                        return;
                    }

                    // Parsed even for a connection test, so a non-numeric timeout blocks both test
                    // kinds, though GetTestTimeoutSeconds ignores it when amountTest is 0.
                    if (!int.TryParse(EDCTimeoutRequest, out int wifiTimeout))
                    {
                        ShowAlertMessage(StringExtenstions.Translate("EDCTimeoutRequestNumberOnly"), "");
                        return;
                    }

                    wifiTimeout = GetTestTimeoutSeconds(wifiTimeout);
                    ShowLoading();
                    StartTimeout(wifiTimeout);

                    // Closes the provider's connection held by EDCService so the test does not
                    // contend with it for the terminal.
                    if (EDCService.Instance.isOpen(ProviderType.KBANK))
                    {
                        EDCService.Instance.Close(ProviderType.KBANK);
                    }

                    string ipAddress = EDCIPAddress.Trim();
                    int amount = amountTest;
                    var payloadResult = EDCHelper.Instance.GenerateSaleCreditCardPayload(amount, ProviderType.KBANK);
                    // A positive amount sends the sale payload; 0 sends the communication-test
                    // payload instead.
                    string payloadHexString = amount > 0
                        ? payloadResult.Item1
                        : EDCHelper.Instance.GetCommunicationTestPayload(ProviderType.KBANK);
                    // The transaction code passed to the helper follows the same choice: one value
                    // for a payment test and another for the communication test.
                    string transactionCode = amount > 0 ? "20" : "D0";

                    _log.Information("EDC KBANK WIFI Sending => IP: " + ipAddress + " Payload: " + payloadHexString);

                    // Only the first 06 control signal reports success. CompareExchange flips
                    // ackReported from 0 to 1 exactly once, even if the callback fires again or
                    // from another thread, and the final result is then ignored.
                    int ackReported = 0;
                    Action<string> onControlSignal = controlSignal =>
                    {
                        if (!"06".Equals(controlSignal))
                            return;
                        if (Interlocked.CompareExchange(ref ackReported, 1, 0) != 0)
                            return;
                        _log.Information("EDC KBANK WIFI => ACK (06) received, connection OK");
                        ReportAckTestPass();
                    };

                    // The blocking transaction runs on a pool thread so the UI stays responsive;
                    // the overall timeout is passed in milliseconds, for example 10 seconds
                    // becomes 10000.
                    EDCWifiTransactionResult result = await Task.Run(() =>
                        EDCWifiHelper.Instance.RunTransaction(
                            ipAddress,
                            4001,
                            payloadHexString,
                            transactionCode,
                            6000,
                            wifiTimeout * 1000,
                            onControlSignal,
                            true));

                    // The transaction has returned, so the countdown is stopped before the outcome
                    // is reported, avoiding a late timeout alert.
                    StopTimeout();

                    if (ackReported != 0)
                    {
                        _log.Information($"EDC KBANK WIFI => Final result ignored (already reported on ACK). Success: {result.Success}, Result: {result.DecryptedHexString ?? result.ErrorMessage}");
                        HideLoading();
                        return;
                    }

                    // A decrypted reply goes through the same HandleDataReceived path as serial
                    // data, so payment and connection results are reported in one place.
                    if (result.Success)
                    {
                        _log.Information("EDC DataReceived => Result: " + result.DecryptedHexString);
                        HandleDataReceived(EDCHelper.Instance.HexStringToByteArray(result.DecryptedHexString));
                    }
                    else if ("06".Equals(result.RawControlBytes))
                    {
                        _log.Information("EDC KBANK WIFI => ACK (06) only, connection OK");
                        ReportAckTestPass();
                    }
                    else
                    {
                        // Hide loading
                        HideLoading();
                        ShowAlertMessage(StringExtenstions.Translate("EDCTestConnectionFailed"), result.ErrorMessage ?? "");
                    }
                }
                else if (isEnableEDC && COMPortList.Count > SelectedCOMPortIndex)
                {
                    int serialPortTimeout;
                    if (!int.TryParse(EDCTimeoutRequest, out serialPortTimeout))
                    {
                        ShowAlertMessage(StringExtenstions.Translate("EDCTimeoutRequestNumberOnly"), "");
                        return;
                    }

                    ShowLoading();

                    // Reset before sending so an ACK flag left from an earlier test cannot
                    // suppress this test's replies.
                    _kbankTestReportedOnAck = false;
                    // Two deadlines run at once: the reply deadline (payment timeout, or 10 s for
                    // a connection test) and a 10-second deadline for any byte at all.
                    StartTimeout(GetTestTimeoutSeconds(serialPortTimeout));
                    StartEDCACKTimeout(CommunicationTestTimeoutSeconds);

                    if (EDCService.Instance.isOpen(ProviderType.KBANK))
                    {
                        EDCService.Instance.Close(ProviderType.KBANK);
                    }

                    // Make sure any previous port is closed and cleaned up first
                    CloseSerialPort();

                    // Port, baud rate and amount are read on the UI thread before Task.Run, so the
                    // background work does not read bound properties; SelectedBaudRate must
                    // already be set by LoadData.
                    string portName = COMPortList[SelectedCOMPortIndex];
                    int baudRate = SelectedBaudRate.value;
                    int amount = amountTest;

                    // ✅ Move sync SerialPort work to background thread — never block UI thread
                    await Task.Run(async () =>
                    {
                        // Bytes left from a previous test would otherwise be merged into this
                        // test's first frame.
                        lock (_bufferLock) { _receiveBuffer.Clear(); }

                        // Opens the port with 8 data bits, no parity and one stop bit, at the
                        // selected baud rate.
                        _serialPort = new SerialPortStream(
                            portName,
                            baudRate,
                            8,
                            RJCP.IO.Ports.Parity.None,
                            RJCP.IO.Ports.StopBits.One);

                        // Handlers are attached before Open so no early reply is missed;
                        // CloseSerialPort detaches the same three.
                        _serialPort.DataReceived += _serialPort_DataReceived;
                        _serialPort.ErrorReceived += _serialPort_ErrorReceived;
                        _serialPort.PinChanged += _serialPort_PinChanged;
                        _serialPort.Open();

                        // Short delay before sending the payload.
                        await Task.Delay(300);

                        var payloadResult = EDCHelper.Instance.GenerateSaleCreditCardPayload(amount, ProviderType.KBANK);
                        string payloadHexString = amount > 0
                            ? payloadResult.Item1
                            : EDCHelper.Instance.GetCommunicationTestPayload(ProviderType.KBANK);
                        byte[] payload = EDCHelper.Instance.HexStringToByteArray(payloadHexString);

                        // The write is the last step here; the method returns with loading still
                        // shown, and the reply, ACK or timeout decides the outcome.
                        _serialPort.Write(payload, 0, payload.Length);

                        _log.Information("EDC KBANK Sending => Payload: " + payloadHexString);
                    });
                }
                else
                {
                    ShowAlertMessage(StringExtenstions.Translate("EDCTestConnectionFailed"), StringExtenstions.Translate("EDCInvalidCOMPort"));
                }
            }
            catch (Exception e)
            {
                StopEDCACKTimeout();
                StopTimeout();
                _logError.Error(e, e.Message);
                HideLoading();
                ShowAlertMessage(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), e.Message);
            }
        }

        /// <summary>
        /// Same flow as the KBANK serial path, using the KTC port, baud rate and timeout. There is
        /// no Wi-Fi branch and no ACK-only shortcut, so a KTC test ends only on a parsed reply, a
        /// busy or cancel signal, or a timeout.
        /// </summary>
        private async void OnTestKTC()
        {
            try
            {
                if (isEnableKTCEDC && COMPortList.Count > SelectedKTCCOMPortIndex)
                {
                    int serialPortTimeout;
                    if (!int.TryParse(KTCEDCTimeoutRequest, out serialPortTimeout))
                    {
                        ShowAlertMessage(StringExtenstions.Translate("EDCTimeoutRequestNumberOnly"), "");
                        return;
                    }

                    ShowLoading();
                    StartTimeout(GetTestTimeoutSeconds(serialPortTimeout));
                    StartEDCACKTimeout(CommunicationTestTimeoutSeconds);

                    if (EDCService.Instance.isOpen(ProviderType.KTC))
                    {
                        EDCService.Instance.Close(ProviderType.KTC);
                    }

                    // Make sure any previous port is closed and cleaned up first
                    CloseSerialPort();

                    string portName = COMPortList[SelectedKTCCOMPortIndex];
                    int baudRate = SelectedKTCBaudRate.value;
                    int amount = amountTest;

                    // ✅ Move sync SerialPort work to background thread — never block UI thread
                    await Task.Run(async () =>
                    {
                        lock (_bufferLock) { _receiveBuffer.Clear(); }

                        _serialPort = new SerialPortStream(
                            portName,
                            baudRate,
                            8,
                            RJCP.IO.Ports.Parity.None,
                            RJCP.IO.Ports.StopBits.One);

                        _serialPort.DataReceived += _serialPort_DataReceived;
                        _serialPort.ErrorReceived += _serialPort_ErrorReceived;
                        _serialPort.PinChanged += _serialPort_PinChanged;
                        _serialPort.Open();

                        await Task.Delay(300);

                        var payloadResult = EDCHelper.Instance.GenerateSaleCreditCardPayload(amount, ProviderType.KTC);
                        string payloadHexString = amount > 0
                            ? payloadResult.Item1
                            : EDCHelper.Instance.GetCommunicationTestPayload(ProviderType.KTC);
                        byte[] payload = EDCHelper.Instance.HexStringToByteArray(payloadHexString);

                        _serialPort.Write(payload, 0, payload.Length);

                        _log.Information("EDC KTC Sending => Payload: " + payloadHexString);
                    });
                }
                else
                {
                    ShowAlertMessage(StringExtenstions.Translate("EDCTestConnectionFailed"), StringExtenstions.Translate("EDCInvalidCOMPort"));
                }
            }
            catch (Exception e)
            {
                StopEDCACKTimeout();
                StopTimeout();
                _logError.Error(e, e.Message);
                HideLoading();
                ShowAlertMessage(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), e.Message);
            }
        }

        /// <summary>
        /// Must be called with _bufferLock held, which its only caller does. It looks for the first
        /// 0x02, then for 0x1C immediately followed by 0x03 after it, and needs one more byte after
        /// the 0x03. Example: [02, 41, 1C, 03] has etxIndex 3 and needs a count of at least 5, so
        /// it waits; the next chunk's first byte completes the frame.
        /// </summary>
        private void ProcessBuffer()
        {
            while (_receiveBuffer.Count > 0)
            {
                int stxIndex = _receiveBuffer.FindIndex(b => b == 0x02);
                if (stxIndex == -1) break; // ยังไม่เจอ STX

                int etxIndex = -1;
                // The loop stops one short of the end so _receiveBuffer[i + 1] is always in range.
                for (int i = stxIndex + 1; i < _receiveBuffer.Count - 1; i++)
                {
                    if (_receiveBuffer[i] == 0x1C && _receiveBuffer[i + 1] == 0x03)
                    {
                        etxIndex = i + 1;
                        break;
                    }
                }
                if (etxIndex == -1 || _receiveBuffer.Count < etxIndex + 2) break; // ยังไม่เจอ ETX + LRC

                // The whole accumulated buffer is handed on as one packet and then emptied, so the
                // loop ends at the next Count check.
                var packet = _receiveBuffer.ToArray();
                HandleDataReceived(packet);
                _receiveBuffer.Clear();
            }
        }

        /// <summary>
        /// Interprets a complete reply. With amountTest above 0 it parses it as a payment response
        /// and shows the trace number, reference, last four digits and amount. With amountTest at
        /// 0, KTC replies are checksum-verified and KBANK replies are parsed and judged by
        /// CheckResponseMessageKbank. Exceptions hide loading and are shown.
        /// </summary>
        private void HandleDataReceived(byte[] bytes)
        {
            string hexString = EDCHelper.Instance.ByteArrayToHexString(bytes, false);
            try
            {
                // Payment replies hide loading up front, so every branch below only needs to show
                // its message.
                if (amountTest > 0)
                {
                    HideLoading();
                    EDCDataReceived dataReceived = new EDCDataReceived()
                    {
                        bytes = bytes,
                        hexString = hexString,
                        provider = _testingProvider
                    };

                    EDCResponse response = EDCHelper.Instance.GetResponseMessage(dataReceived, _testingProvider);

                    if (response.success)
                    {
                        // Example: account number "1234567890123456" gives "3456"; a null or
                        // shorter-than-four number gives an empty string.
                        string last4Digits = response.data?.account_number?.Length >= 4
                            ? response.data.account_number.Substring(response.data.account_number.Length - 4, 4)
                            : "";

                        // Only the KTC pass flag is set on a successful payment here; a KBANK
                        // payment test leaves isEDCTestPass unchanged.
                        if (_testingProvider == ProviderType.KTC)
                        {
                            isKTCEDCTestPass = true;
                        }

                        string invoiceNumber = response.data != null ? response.data.invoice_number : "";
                        string reference = response.data != null ? response.data.reference : "";

                        ShowAlertMessage(StringExtenstions.Translate("EDCPaymentSuccess"),
                            string.Format("Trace NO. : {0}\nRef NO. : {1}\n{2} : {3}\n{4} : {5} {6}",
                            invoiceNumber, reference,
                            StringExtenstions.Translate("EDCLast4Digits"), last4Digits,
                            StringExtenstions.Translate("EDCAmountPaid"), amountTest, StringExtenstions.Translate("EDCBaht")));
                    }
                    else if (!string.IsNullOrWhiteSpace(response.responseCode) && response.responseCode.Equals("ND"))
                    {
                        ShowAlertMessage(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), response.message);
                    }
                    else if (!string.IsNullOrWhiteSpace(response.responseCode) && response.responseCode.Equals("NB"))
                    {
                        ShowAlertMessage(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), response.message);
                    }
                    else
                    {
                        ShowAlertMessage(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), response.message);
                    }
                }
                else
                {
                    if (_testingProvider == ProviderType.KTC)
                    {
                        CheckResponseMessageKtc(bytes, hexString);
                    }
                    else
                    {
                        EDCDataReceived dataReceived = new EDCDataReceived()
                        {
                            bytes = bytes,
                            hexString = hexString,
                            provider = _testingProvider
                        };

                        EDCResponse response = EDCHelper.Instance.GetResponseMessage(dataReceived, _testingProvider);
                        CheckResponseMessageKbank(response, hexString);
                    }
                }
            }
            catch (Exception e)
            {
                HideLoading();
                _logError.Error(e, e.Message);
                ShowAlertMessage(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), e.Message);
            }
        }

        /// <summary>
        /// Runs on the serial port's event thread. It reads whatever bytes are available, answers
        /// each chunk with 06, stops the ACK deadline, then handles single-value control replies
        /// before passing data to the KBANK frame buffer or straight to HandleDataReceived for KTC.
        /// </summary>
        private void _serialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (_serialPort != null)
            {
                // Reads only BytesToRead, so one reply may arrive over several events; KBANK
                // relies on _receiveBuffer to join them, while KTC handles each chunk as it comes.
                byte[] receivedData = new byte[_serialPort.BytesToRead];
                _serialPort.Read(receivedData, 0, receivedData.Length);

                string hexString = EDCHelper.Instance.ByteArrayToHexString(receivedData, false);

                _log.Information("EDC DataReceived => Result: " + hexString);

                // Every received chunk, including a bare 06, is answered with 06 before it is
                // examined.
                byte[] controlSignal = EDCHelper.Instance.HexStringToByteArray("06");
                _serialPort.Write(controlSignal, 0, controlSignal.Length);

                // Any byte from the terminal counts as a response, so the no-response deadline is
                // cancelled here whatever the content.
                StopEDCACKTimeout();

                // Once a KBANK connection test has passed on ACK, later data is still answered
                // with 06 above but is not reported again.
                if (_testingProvider == ProviderType.KBANK && _kbankTestReportedOnAck)
                {
                    _log.Information("EDC KBANK => Data ignored (already reported on ACK). Result: " + hexString);
                    return;
                }

                if (hexString.Equals("06")) // Data ACK
                {
                    // Only models that accept an ACK as a connection test finish here; for others
                    // the 06 is ignored and the test keeps waiting for a full reply or the
                    // timeout.
                    if (IsAckOnlyConnectionTest())
                    {
                        _kbankTestReportedOnAck = true;
                        _log.Information("EDC KBANK => ACK (06) received, connection OK");
                        // The reply timer is stopped explicitly because ReportAckTestPass is
                        // reached without waiting for a full frame.
                        StopTimeout();
                        ReportAckTestPass();
                    }
                    return;
                }
                else if (hexString.Equals("15")) // Busy now
                {
                    HideLoading();
                    ShowAlertMessage(StringExtenstions.Translate("EDCBusyAtTheMoment"), StringExtenstions.Translate("EDCPleaseCompleteTransaction"));
                    return;
                }
                else if (hexString.Equals("0000")) // Cancel
                {
                    HideLoading();
                    ShowAlertMessage(StringExtenstions.Translate("EDCTransactionCancelled"), "");
                    return;
                }

                // KBANK EDC - Parse packets with STX (0x02) and ETX (0x1C)
                if (_testingProvider == ProviderType.KBANK)
                {
                    lock (_bufferLock)
                    {
                        _receiveBuffer.AddRange(receivedData);
                        ProcessBuffer();
                    }
                    return;
                }

                // KTC EDC - Parse KT packets
                HandleDataReceived(receivedData);
            }
            else
            {
                // Reached when the port was closed between the event being raised and this handler
                // running.
                _log.Information("EDC ErrorReceived => SerialPort is null");
                HideLoading();
            }
        }

        /// <summary>
        /// These two handlers take no action; they are subscribed and unsubscribed alongside
        /// DataReceived.
        /// </summary>
        private void _serialPort_PinChanged(object sender, SerialPinChangedEventArgs e)
        {
        }

        private void _serialPort_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
        }

        /// <summary>
        /// Only DIGIO_A80, A80_WIFI and BPS_A80 get their reply inspected. For those, "15" reports
        /// busy, "52" an invalid port, response code "00" success and "ND" is reported with its
        /// message; anything else is a failure. Every other model passes on any complete reply.
        /// </summary>
        private void CheckResponseMessageKbank(EDCResponse response, string hexString)
        {
            var supportEDCSendTransaction =
                SelectedEDCModel != null
                && (SelectedEDCModel.value.Equals($"{(int)EDCModelType.DIGIO_A80}")
                    || SelectedEDCModel.value.Equals($"{(int)EDCModelType.A80_WIFI}")
                    || SelectedEDCModel.value.Equals($"{(int)EDCModelType.BPS_A80}")
                    );

            if (supportEDCSendTransaction)
            {
                string responseCode = response?.responseCode;

                if (hexString.Equals("15")) // Busy now
                {
                    HideLoading();
                    ShowAlertMessage(
                        StringExtenstions.Translate("EDCBusyAtTheMoment"),
                        StringExtenstions.Translate("EDCPleaseCompleteTransaction"));
                }
                else if (hexString.Equals("52")) // Invalid port
                {
                    HideLoading();
                    ShowAlertMessage(
                        StringExtenstions.Translate("EDCTestConnectionFailed"),
                        StringExtenstions.Translate("EDCInvalidCOMPort"));
                }
                else if ("00".Equals(responseCode)) // Connection success
                {
                    isEDCTestPass = true;
                    HideLoading();
                    ShowAlertMessage(StringExtenstions.Translate("EDCConnectionSuccess"), "");
                }
                else if ("ND".Equals(responseCode))
                {
                    isEDCTestPass = true;
                    HideLoading();
                    ShowAlertMessage(StringExtenstions.Translate("EDCTestConnectionFailed"), response.message);
                }
                else
                {
                    HideLoading();
                    ShowAlertMessage(StringExtenstions.Translate("EDCTestConnectionFailed"), "Error Code: " + hexString.Substring(0, hexString.Length > 120 ? 120 : hexString.Length));
                }
            }
            else
            {
                isEDCTestPass = true;
                HideLoading();
                ShowAlertMessage(StringExtenstions.Translate("EDCConnectionSuccess"), "");
            }
        }

        /// <summary>
        /// Example: with a timeout of "45", a payment test waits 45 s, while a connection test
        /// waits CommunicationTestTimeoutSeconds, 10 s, whatever was entered.
        /// </summary>
        private int GetTestTimeoutSeconds(int paymentTimeoutSeconds)
        {
            if (amountTest > 0)
            {
                return paymentTimeoutSeconds;
            }

            return CommunicationTestTimeoutSeconds;
        }

        /// <summary>
        /// True only for a KBANK connection test (amount 0 or less) whose selected model parses and
        /// reports AcceptsAckAsConnectionTest(); a missing or non-numeric model value gives false.
        /// </summary>
        private bool IsAckOnlyConnectionTest()
        {
            return _testingProvider == ProviderType.KBANK
                && amountTest <= 0
                && SelectedEDCModel != null
                && int.TryParse(SelectedEDCModel.value, out var modelValue)
                && ((EDCModelType)modelValue).AcceptsAckAsConnectionTest();
        }

        /// <summary>
        /// Shared by the Wi-Fi and serial ACK paths: marks the KBANK test passed, hides loading and
        /// shows the success alert.
        /// </summary>
        private void ReportAckTestPass()
        {
            isEDCTestPass = true;
            HideLoading();
            ShowAlertMessage(StringExtenstions.Translate("EDCConnectionSuccess"), "");
        }

        /// <summary>
        /// Success depends only on KTCHelper.isVerifyCheckSum; the reply content itself is not
        /// interpreted for a connection test.
        /// </summary>
        private void CheckResponseMessageKtc(byte[] bytes, string hexString)
        {
            var isVerifyCheckSum = KTCHelper.Instance.isVerifyCheckSum(bytes);
            if (isVerifyCheckSum)
            {
                isKTCEDCTestPass = true;
                HideLoading();
                ShowAlertMessage(StringExtenstions.Translate("EDCConnectionSuccess"), "");
            }
            else
            {
                HideLoading();
                ShowAlertMessage(StringExtenstions.Translate("EDCTestConnectionFailed"), "Error Code: " + hexString.Substring(0, hexString.Length > 120 ? 120 : hexString.Length));
            }
        }

        /// <summary>
        /// Detaches the three handlers before Close so no further events reach this view model,
        /// then clears the field so DataReceived takes its null branch. Errors during close are
        /// logged and not rethrown, so callers can always continue.
        /// </summary>
        public void CloseSerialPort()
        {
            try
            {
                if (_serialPort != null)
                {
                    _serialPort.DataReceived -= _serialPort_DataReceived;
                    _serialPort.ErrorReceived -= _serialPort_ErrorReceived;
                    _serialPort.PinChanged -= _serialPort_PinChanged;
                    _serialPort.Close();
                    _serialPort = null;
                }
            }
            catch (Exception e)
            {
                _logError.Error(e, e.Message);
            }
        }

        private void OnHelp()
        {
            Utility.OpenUrl("https://www.youtube.com/watch?v=Bd_z_zkB4TI");
        }

        /// <summary>
        /// Checks run in order: package permission, distinct COM ports, KBANK fields, KTC fields,
        /// then BEAM pairing. Any failure shows an alert and returns without writing the database
        /// or closing the dialog. On success it writes the settings object, persists the listed
        /// fields, closes the serial port, publishes EDCSettingsSentEvent and closes with OK.
        /// </summary>
        private async void OnSave()
        {
            try
            {
                // The package check applies only when at least one terminal is enabled, so turning
                // everything off can always be saved.
                if (isEnableEDC || isEnableKTCEDC || isEnableBEAMEDC)
                {
                    // Check PackageBalance and EDC availability
                    if (PackageBalance != null && !PackageBalance.package_info.edc_enable)
                    {
                        // Show upgrade package dialog
                        await Utility.Instance.ShowLimitPackageDialogAsync(StringExtenstions.Translate("DialogPleaseUpdatePackageEDC") ?? "", 
                            StringExtenstions.Translate("UpgradePackage") ?? "",
                            EDC_SETTINGS_DIALOG_HOST, 
                            (result) =>
                        {
                            if (result)
                            {
                                // Opens the package upgrade page only when the user confirms the
                                // dialog.
                                Utility.OpenUrl("https://shop.example/core/package");
                            }
                        });
                        return;
                    }
                }

                // Prevent both EDCs from using the same COM port
                if (isEnableEDC && isEnableKTCEDC && SelectedCOMPortIndex > -1 && SelectedKTCCOMPortIndex > -1
                    && COMPortList.Count > SelectedCOMPortIndex && COMPortList.Count > SelectedKTCCOMPortIndex
                    && COMPortList[SelectedCOMPortIndex].Equals(COMPortList[SelectedKTCCOMPortIndex]))
                {
                    ShowAlertMessage(StringExtenstions.Translate("EDCDuplicateCOMPort"), StringExtenstions.Translate("EDCDuplicateCOMPortMessage"));
                    return;
                }

                // Fields are written into SolveNorettings as each check passes. A later early
                // return leaves them written, skips the database write, and keeps the dialog open.
                SolveNorettings.isEnableEDC = isEnableEDC;
                SolveNorettings.isEnableEDCKioskMode = isEnableEDCKioskMode;

                if (isEnableEDC)
                {
                    SolveNorettings.EDCProvider = (int)ProviderType.KBANK;

                    if (SelectedEDCModel != null)
                    {
                        SolveNorettings.EDCModel = SelectedEDCModel.value;
                    }
                    else
                    {
                        ShowAlertMessage(StringExtenstions.Translate("EDCPleaseSelectModel"), "");
                        return;
                    }

                    // A Wi-Fi model needs an IP address and stores an empty COM port; the baud
                    // rate is left at its previous saved value.
                    if (IsSelectedEDCModelWifi)
                    {
                        if (string.IsNullOrWhiteSpace(EDCIPAddress))
                        {
                            ShowAlertMessage(StringExtenstions.Translate("EDCPleaseEnterIPAddress"), "");
                            return;
                        }
                        SolveNorettings.EDCCOMPort = "";
                    }
                    else
                    {
                        // Requires SelectedBaudRate from LoadData; the baud rate is written before
                        // the COM port is checked.
                        SolveNorettings.EDCBaudRate = SelectedBaudRate.value;

                        if (SelectedCOMPortIndex > -1 && COMPortList.Count > SelectedCOMPortIndex)
                        {
                            SolveNorettings.EDCCOMPort = COMPortList[SelectedCOMPortIndex];
                        }
                        else
                        {
                            ShowAlertMessage(StringExtenstions.Translate("EDCPleaseSelectCOMPortKBANK"), "");
                            return;
                        }
                    }

                    SolveNorettings.isEDCSupportCreditDebit = isEDCSupportCreditDebit;
                    SolveNorettings.isEDCSupportThaiQRPromptPay = isEDCSupportThaiQRPromptPay;

                    // With PromptPay support on, a bank account must be selected; LoadData leaves
                    // it empty when the saved account no longer exists, which forces a choice
                    // here.
                    if (isEDCSupportThaiQRPromptPay)
                    {
                        if (SelectedBankAccount != null)
                        {
                            SolveNorettings.SelectedBankQRPromptPay = SelectedBankAccount._id;
                        }
                        else
                        {
                            ShowAlertMessage(StringExtenstions.Translate("EDCPleaseSelectBank"), "");
                            return;
                        }
                    }

                    // int.TryParse with default styles accepts surrounding whitespace, so " 45"
                    // passes and is stored exactly as typed.
                    if (int.TryParse(EDCTimeoutRequest, out int result))
                    {
                        SolveNorettings.EDCTimeoutRequest = EDCTimeoutRequest;
                    }
                    else
                    {
                        ShowAlertMessage(StringExtenstions.Translate("EDCTimeoutRequestKBANKNumberOnly"), "");
                        return;
                    }

                    if (isEnableEDCKioskMode)
                    {
                        // Both values must be whole numbers from 5 to 60 inclusive. Example: "4"
                        // and "61" are rejected, "5" and "60" are accepted. They are written only
                        // when kiosk mode is on.
                        if (!int.TryParse(EDCQrPollFirstDelay, out int firstDelay) || firstDelay < 5 || firstDelay > 60)
                        {
                            ShowAlertMessage(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), StringExtenstions.Translate("EDCQrPollFirstDelayInvalid"));
                            return;
                        }
                        if (!int.TryParse(EDCQrPollInterval, out int pollInterval) || pollInterval < 5 || pollInterval > 60)
                        {
                            ShowAlertMessage(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), StringExtenstions.Translate("EDCQrPollIntervalInvalid"));
                            return;
                        }
                        SolveNorettings.EDCQrPollFirstDelay = EDCQrPollFirstDelay;
                        SolveNorettings.EDCQrPollInterval = EDCQrPollInterval;
                    }

                    SolveNorettings.isEDCSupportAlipay = isEDCSupportAlipay;
                    SolveNorettings.isEDCSupportWeChatPay = isEDCSupportWeChatPay;
                    SolveNorettings.isEDCSupportQRCredit = isEDCSupportQRCredit;
                    SolveNorettings.isEDCTestPass = isEDCTestPass;
                }

                ExtraSettings extraSettings = SolveNorettings.ExtraSettingsObj;

                ExtraEDCProviderSettings ktcSettings = extraSettings.ktcEDCSettings ?? new ExtraEDCProviderSettings();
                // The IP is written only for an enabled Wi-Fi KBANK model; otherwise the
                // previously saved address stays in the extra settings.
                if (isEnableEDC && IsSelectedEDCModelWifi)
                {
                    extraSettings.kbankEDCWifiIpAddress = EDCIPAddress?.Trim() ?? "";
                }

                // Enable state and model are always written; port, baud rate, support flags,
                // timeout and test state only when KTC is enabled, so a disabled terminal keeps
                // its last values.
                ktcSettings.isEnabled = isEnableKTCEDC;
                if (SelectedKTCModel != null)
                {
                    ktcSettings.model = SelectedKTCModel.value;
                }
                if (isEnableKTCEDC)
                {
                    ktcSettings.baudRate = SelectedKTCBaudRate.value;

                    if (SelectedKTCCOMPortIndex > -1 && COMPortList.Count > SelectedKTCCOMPortIndex)
                    {
                        ktcSettings.comPort = COMPortList[SelectedKTCCOMPortIndex];
                    }
                    else
                    {
                        ShowAlertMessage(StringExtenstions.Translate("EDCPleaseSelectCOMPortKTC"), "");
                        return;
                    }

                    ktcSettings.supportCreditDebit = isKTCEDCSupportCreditDebit;
                    ktcSettings.supportAlipay = isKTCEDCSupportAlipay;
                    ktcSettings.supportThaiQRPromptPay = isKTCEDCSupportThaiQRPromptPay;
                    ktcSettings.supportQRCredit = isKTCEDCSupportQRCredit;

                    if (int.TryParse(KTCEDCTimeoutRequest, out int ktcResult))
                    {
                        ktcSettings.timeoutRequest = KTCEDCTimeoutRequest;
                    }
                    else
                    {
                        ShowAlertMessage(StringExtenstions.Translate("EDCTimeoutRequestKTCNumberOnly"), "");
                        return;
                    }
                    ktcSettings.isTestPass = isKTCEDCTestPass;
                }
                extraSettings.ktcEDCSettings = ktcSettings;

                ExtraBeamEDCSettings beamSettings = extraSettings.beamEDCSettings ?? new ExtraBeamEDCSettings();
                // An enabled BEAM terminal can only be saved while the service reports pairing;
                // this is checked after the KTC entry has already been placed in extraSettings.
                if (isEnableBEAMEDC && !BeamBoltService.Instance.IsPaired)
                {
                    ShowAlertMessage(StringExtenstions.Translate("EDCBeamNotPaired"), "");
                    return;
                }
                beamSettings.isEnabled = isEnableBEAMEDC;
                // Falls back to the BEAM_BOLT_PLUS model value when nothing is selected.
                beamSettings.model = SelectedBEAMModel != null ? SelectedBEAMModel.value : $"{(int)EDCModelType.BEAM_BOLT_PLUS}";
                if (isEnableBEAMEDC)
                {
                    beamSettings.supportCreditDebit = isBEAMEDCSupportCreditDebit;
                    beamSettings.supportThaiQRPromptPay = isBEAMEDCSupportThaiQRPromptPay;
                    beamSettings.supportWeChatPay = isBEAMEDCSupportWeChatPay;
                    beamSettings.supportTrueMoney = isBEAMEDCSupportTrueMoney;
                    beamSettings.supportLinePay = isBEAMEDCSupportLinePay;
                    beamSettings.supportShopeePay = isBEAMEDCSupportShopeePay;
                    beamSettings.supportAlipay = isBEAMEDCSupportAlipay;
                    beamSettings.isTestPass = isBEAMEDCTestPass;
                }
                extraSettings.beamEDCSettings = beamSettings;
                SolveNorettings.ExtraSettingsObj = extraSettings;

                // Published to Utility.Instance before the database write, so the application sees
                // the new settings even if persisting throws.
                Utility.Instance.SolveNorettings = SolveNorettings;

                // The field names are the database column keys. Nullable strings are written as
                // empty strings so no null is sent, and the provider extra settings travel in the
                // single extraSettings field.
                var updateFields = new Dictionary<string, object>
                {
                    { "isEnableEDC", SolveNorettings.isEnableEDC },
                    { "EDCProvider", SolveNorettings.EDCProvider },
                    { "EDCModel", SolveNorettings.EDCModel ?? "" },
                    { "EDCBaudRate", SolveNorettings.EDCBaudRate },
                    { "EDCCOMPort", SolveNorettings.EDCCOMPort ?? "" },
                    { "isEDCSupportCreditDebit", SolveNorettings.isEDCSupportCreditDebit },
                    { "isEDCSupportThaiQRPromptPay", SolveNorettings.isEDCSupportThaiQRPromptPay },
                    { "SelectedBankQRPromptPay", SolveNorettings.SelectedBankQRPromptPay ?? "" },
                    { "EDCTimeoutRequest", SolveNorettings.EDCTimeoutRequest ?? "" },
                    { "EDCQrPollFirstDelay", SolveNorettings.EDCQrPollFirstDelay ?? "" },
                    { "EDCQrPollInterval", SolveNorettings.EDCQrPollInterval ?? "" },
                    { "isEDCSupportAlipay", SolveNorettings.isEDCSupportAlipay },
                    { "isEDCSupportWeChatPay", SolveNorettings.isEDCSupportWeChatPay },
                    { "isEDCSupportQRCredit", SolveNorettings.isEDCSupportQRCredit },
                    { "isEDCTestPass", SolveNorettings.isEDCTestPass },
                    { "isEnableEDCKioskMode", SolveNorettings.isEnableEDCKioskMode },
                    { "extraSettings", SolveNorettings.extraSettings },
                };

                await SQLiteHelper.Instance.UpdateFields(updateFields, null);

                CloseSerialPort();

                // Subscribers of EDCSettingsSentEvent are told the settings changed only after the
                // database write succeeded.
                _ea.GetEvent<EDCSettingsSentEvent>().Publish();

                var dialogResult = new DialogParameters();
                RequestClose?.Invoke(new DialogResult(ButtonResult.OK, dialogResult));
            }
            catch (Exception e)
            {
                _logError.Error(e, e.Message);
                ShowAlertMessage(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), e.Message);
            }
        }

        private void OnCancel()
        {
            // Closes without saving; property edits made in the dialog are not copied back to
            // SolveNorettings.
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }

        // ─── Payload Analyzer ───

        private void OnAnalyzePayload()
        {
            if (string.IsNullOrWhiteSpace(PayloadAnalyzerInput))
            {
                PayloadAnalyzerResult = "Please enter a hex payload.";
                return;
            }
            PayloadAnalyzerResult = EDCHelper.Instance.DecodePayload(PayloadAnalyzerInput.Trim());
        }

        // ─── Bolt+ pairing & channel-aware testing ───────────────────────

        private void OnToggleEnableBEAM()
        {
            isEnableBEAMEDC = !isEnableBEAMEDC;
        }

        /// <summary>Refresh paired-state + Connection ID display and bound Boolean for Pair / Unlink button.</summary>
        private void RefreshBEAMPairingStatus()
        {
            bool paired = BeamBoltService.Instance.IsPaired;
            isBEAMPaired = paired;
            BEAMPairingStatusText = paired
                ? string.Format(StringExtenstions.Translate("EDCBeamPaired"), BeamBoltService.Instance.BoltConnectionId)
                : StringExtenstions.Translate("EDCBeamNotPaired");
        }

        /// <summary>
        /// Loads and caches the Beam merchant ID and API key from the payment gateway
        /// settings, unless they are already cached.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> EnsureBEAMCredentialsAsync()
        {
            if (!string.IsNullOrWhiteSpace(_beamMerchantIdForPairing) && !string.IsNullOrWhiteSpace(_beamApiKeyForPairing))
            {
                return true;
            }

            ShowLoading();
            try
            {
                var paymentGatewaySettings = await _repository.LoadPaymentGateWaySettingAsync("BEAM");
                string merchantId = (paymentGatewaySettings?.data?.beam_mid ?? "").Trim();
                string apiKey = (paymentGatewaySettings?.data?.beam_token ?? "").Trim();

                HideLoading();
                if (!string.IsNullOrWhiteSpace(merchantId) && !string.IsNullOrWhiteSpace(apiKey))
                {
                    _beamMerchantIdForPairing = merchantId;
                    _beamApiKeyForPairing = apiKey;
                    return true;
                }
                ShowAlertMessage(StringExtenstions.Translate("EDCBeamCredentialsMissing"), "");
                return false;
            }
            catch (Exception e)
            {
                HideLoading();
                _logError.Error(e, nameof(EnsureBEAMCredentialsAsync));
                ShowAlertMessage(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), e.Message);
                return false;
            }
        }

        /// <summary>
        /// Requires a non-blank code and loaded credentials. It first lets the service accept the
        /// code locally, otherwise it runs the full pairing request. On success it clears the code,
        /// marks the test passed, refreshes the status and shows it, adding an "unverified" note
        /// when the code was handled locally.
        /// </summary>
        private async void OnPairBEAM()
        {
            string code = (BEAMPairingCode ?? "").Trim();
            if (string.IsNullOrWhiteSpace(code))
            {
                ShowAlertMessage(StringExtenstions.Translate("EDCBeamPairFailed"), "");
                return;
            }

            // Make sure the merchant credentials are loaded before pairing.
            bool credentialsReady = await EnsureBEAMCredentialsAsync();
            if (!credentialsReady)
            {
                return;
            }

            ShowLoading();
            try
            {
                // A Connection ID may be accepted locally; otherwise run the pairing request.
                bool handledLocally = await BeamBoltService.Instance.TryPairWithConnectionIdForDebugAsync(code, _beamMerchantIdForPairing, _beamApiKeyForPairing);

                if (!handledLocally)
                {
                    var pairResult = await BeamBoltService.Instance.PairAsync(code, _beamMerchantIdForPairing, _beamApiKeyForPairing);
                    if (!pairResult.Success)
                    {
                        HideLoading();
                        // The status is refreshed on failure too, so the display shows whatever
                        // pairing state the failed attempt left behind.
                        RefreshBEAMPairingStatus();
                        ShowAlertMessage(StringExtenstions.Translate("EDCBeamPairFailed"), pairResult.Message);
                        return;
                    }
                }

                BEAMPairingCode = "";
                isBEAMEDCTestPass = true; // a successful pair is itself the connection proof
                HideLoading();
                RefreshBEAMPairingStatus();
                ShowAlertMessage(StringExtenstions.Translate("EDCConnectionSuccess"),
                    handledLocally
                        ? BEAMPairingStatusText + Environment.NewLine + StringExtenstions.Translate("EDCBeamConnectionUnverified")
                        : BEAMPairingStatusText);
            }
            catch (Exception e)
            {
                HideLoading();
                _logError.Error(e, nameof(OnPairBEAM));
                ShowAlertMessage(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), e.Message);
            }
        }

        /// <summary>
        /// Only a confirmed dialog unpairs; cancelling leaves pairing, credentials and settings
        /// untouched.
        /// </summary>
        private void OnUnpairBEAM()
        {
            // Ask for confirmation before unpairing.
            Utility.Instance.ShowConfirmDialogAsync(
                StringExtenstions.Translate("EDCBeamUnpair"),
                StringExtenstions.Translate("EDCBeamUnpairConfirm"),
                StringExtenstions.Translate("Confirm"),
                StringExtenstions.Translate("Cancel"),
                EDC_SETTINGS_DIALOG_HOST,
                async (confirmed) =>
                {
                    if (confirmed)
                    {
                        await UnpairBEAMAsync();
                    }
                });
        }

        /// <summary>
        /// Calls the service to unpair, then stops its polling, disables BEAM, clears the pass flag
        /// and the cached credentials, so the next pairing reloads them. A server failure is
        /// reported after the local state has already been reset.
        /// </summary>
        private async System.Threading.Tasks.Task UnpairBEAMAsync()
        {
            ShowLoading();
            try
            {
                var unpairResult = await BeamBoltService.Instance.UnpairAsync();

                HideLoading();
                BeamBoltService.Instance.CancelPolling();

                // Reflect the unpaired state in the UI even if the server call failed.
                isEnableBEAMEDC = false;
                isBEAMEDCTestPass = false;
                _beamMerchantIdForPairing = "";
                _beamApiKeyForPairing = "";
                RefreshBEAMPairingStatus();

                if (!unpairResult.Success)
                {
                    ShowAlertMessage(StringExtenstions.Translate("EDCBeamUnpair"), string.Format(StringExtenstions.Translate("EDCBeamUnpairServerFailed"), unpairResult.Message));
                }
            }
            catch (Exception e)
            {
                HideLoading();
                _logError.Error(e, nameof(OnUnpairBEAM));
                ShowAlertMessage(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), e.Message);
            }
        }

        /// <summary>
        /// Refreshes the status first so the check and the displayed text agree. A connection test
        /// passes on the pairing state alone; a payment test opens the channel picker, and the sale
        /// starts only when a channel is chosen.
        /// </summary>
        private void OnTestBEAM()
        {
            RefreshBEAMPairingStatus();
            if (!BeamBoltService.Instance.IsPaired)
            {
                ShowAlertMessage(StringExtenstions.Translate("EDCBeamNotPaired"), "");
                return;
            }

            // Connection-only test (amount 0) doesn't open a payment window at all, so
            // there's no channel to ask for.
            if (amountTest <= 0)
            {
                isBEAMEDCTestPass = true;
                ShowAlertMessage(StringExtenstions.Translate("EDCConnectionSuccess"), BEAMPairingStatusText);
                return;
            }

            ShowBEAMChannelPicker();
        }

        /// <summary>
        /// Opens the channel picker overlay populated with the Bolt channel cards.
        /// </summary>
        private void ShowBEAMChannelPicker()
        {
            // Any language code other than "en", compared case-insensitively, shows the Thai name.
            bool isEn = Utility.Instance.CurrentLanguageCode.ToLower() == "en";
            var channels = new List<ExtraEDCPaymentOption>();
            foreach (var channel in BeamChannels.All)
            {
                channels.Add(new ExtraEDCPaymentOption
                {
                    _id = channel.Type + "_beam_test",
                    name_th = channel.NameTh,
                    name_en = channel.NameEn,
                    image = "pack://application:,,,/OBLAREX;component/Images/edc_logo/" + channel.Type + ".png",
                    type = channel.Type,
                    provider = ProviderType.BEAM,
                    display_name = isEn ? channel.NameEn : channel.NameTh,
                });
            }

            // Only channels enabled via the checkboxes are shown; all channels when none is enabled.
            var availableChannels = channels.Where(o => IsBEAMChannelEnabled(o.type)).ToList();

            BEAMTestChannelList = new ObservableCollection<ExtraEDCPaymentOption>(availableChannels.Count > 0 ? availableChannels : channels);
            isBEAMChannelPickerVisible = true;
        }

        /// <summary>Same enabled/disabled state the Bolt+ settings checkboxes control.</summary>
        private bool IsBEAMChannelEnabled(string type)
        {
            switch (type)
            {
                case "credit_debit": return isBEAMEDCSupportCreditDebit;
                case "promptpay": return isBEAMEDCSupportThaiQRPromptPay;
                case "wechat_pay": return isBEAMEDCSupportWeChatPay;
                case "truemoney": return isBEAMEDCSupportTrueMoney;
                case "linepay": return isBEAMEDCSupportLinePay;
                case "shopeepay": return isBEAMEDCSupportShopeePay;
                case "alipay": return isBEAMEDCSupportAlipay;
                default: return false;
            }
        }

        /// <summary>
        /// Closes the picker and ignores a null choice. The channel must resolve through
        /// BeamChannels.FromType, or an unsupported-channel alert is shown. It then starts the
        /// countdown, sends a sale for amountTest through BeamBoltService and reports approved,
        /// unknown or declined; a null result ends the wait silently.
        /// </summary>
        private async void OnSelectBEAMTestChannel(ExtraEDCPaymentOption option)
        {
            isBEAMChannelPickerVisible = false;
            if (option == null)
            {
                return;
            }

            var channel = BeamChannels.FromType(option.type);
            if (channel == null)
            {
                ShowAlertMessage(StringExtenstions.Translate("EDCChannelNotSupported"), option.type);
                return;
            }

            BEAMPaymentTestDetail = $"{option.display_name} - {amountTest} {StringExtenstions.Translate("EDCBaht")}";
            StartBEAMPaymentTestWait();
            try
            {
                // The reference is a fixed prefix plus the current Unix time in milliseconds, so
                // two tests started in different milliseconds get different references.
                string reference = "OBLAREX-TEST-" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
                _log.Information($"Beam PAYMENT TEST => Channel: {channel.MethodType}, Amount: {amountTest}, Reference: {reference}");

                // Awaited on the UI thread; the cancel command stays usable meanwhile because
                // StartBEAMPaymentTestWait enabled it.
                var result = await BeamBoltService.Instance.SaleAsync(amountTest, channel.Method, reference);
                EndBEAMPaymentTestWait();

                if (result == null)
                {
                    // No result — nothing to report.
                    return;
                }

                if (result.Approved)
                {
                    isBEAMEDCTestPass = true; // a paid test payment proves the pairing and payment pipeline work
                    ShowAlertMessage(StringExtenstions.Translate("EDCPaymentSuccess"), $"{StringExtenstions.Translate("EDCAmountPaid")} {amountTest} {StringExtenstions.Translate("EDCBaht")}");
                }
                else if (result.ResultUnknown)
                {
                    ShowAlertMessage(StringExtenstions.Translate("EDCBeamResultUnknown"), result.Message);
                }
                else
                {
                    ShowAlertMessage(StringExtenstions.Translate("EDCTransactionIsDeclined"), result.Message);
                }
            }
            catch (Exception e)
            {
                EndBEAMPaymentTestWait();
                _logError.Error(e, nameof(OnSelectBEAMTestChannel));
                ShowAlertMessage(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), e.Message);
            }
        }

        /// <summary>
        /// Attempts to cancel an in-flight payment test. The payment may already have gone
        /// through, or the cancellation may be unconfirmed; both are reported as such.
        /// </summary>
        private async void OnCancelBEAMPaymentTest()
        {
            canCancelBEAMPaymentTest = false;
            try
            {
                var result = await BeamBoltService.Instance.CancelActiveSaleAsync();
                EndBEAMPaymentTestWait();

                if (result != null && result.Approved)
                {
                    isBEAMEDCTestPass = true; // payment had already gone through — still proof it worked
                    ShowAlertMessage(StringExtenstions.Translate("EDCBeamAlreadyPaid"), $"{StringExtenstions.Translate("EDCAmountPaid")} {amountTest} {StringExtenstions.Translate("EDCBaht")}");
                }
                else if (result != null && result.ResultUnknown)
                {
                    ShowAlertMessage(StringExtenstions.Translate("EDCBeamCancelUnconfirmed"), result.Message);
                }
                else
                {
                    ShowAlertMessage(StringExtenstions.Translate("EDCTransactionCancelled"), "");
                }
            }
            catch (Exception e)
            {
                EndBEAMPaymentTestWait();
                _logError.Error(e, nameof(OnCancelBEAMPaymentTest));
                ShowAlertMessage(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), e.Message);
            }
        }

        /// <summary>
        /// Marks a sale as pending, enables cancel and restarts the countdown at 310. Each tick
        /// lowers it by one and stops at 0; the display stays at 0 until EndBEAMPaymentTestWait
        /// stops the timer. Example: after 12 ticks the text reads "298".
        /// </summary>
        private void StartBEAMPaymentTestWait()
        {
            isBEAMPaymentTestWaiting = true;
            canCancelBEAMPaymentTest = true;
            _beamPaymentTestSecondsLeft = 310;
            BEAMPaymentTestCountdown = _beamPaymentTestSecondsLeft.ToString();

            if (_beamPaymentTestCountdownTimer == null)
            {
                // This timer is bound to the application's main dispatcher, unlike the two reply
                // timers, which use the constructing thread's dispatcher.
                _beamPaymentTestCountdownTimer = new DispatcherTimer(TimeSpan.FromSeconds(1),
                    DispatcherPriority.Background,
                    (s, e) =>
                    {
                        if (_beamPaymentTestSecondsLeft > 0)
                        {
                            _beamPaymentTestSecondsLeft -= 1;
                        }

                        BEAMPaymentTestCountdown = _beamPaymentTestSecondsLeft.ToString();
                    },
                    System.Windows.Application.Current.Dispatcher);
            }

            _beamPaymentTestCountdownTimer.Start();
        }

        /// <summary>
        /// Safe to call more than once: it is reached from both the sale completion and the cancel
        /// path, and a second call only re-applies the same false values.
        /// </summary>
        private void EndBEAMPaymentTestWait()
        {
            if (_beamPaymentTestCountdownTimer != null)
            {
                _beamPaymentTestCountdownTimer.Stop();
            }
            canCancelBEAMPaymentTest = false;
            isBEAMPaymentTestWaiting = false;
        }

        /// <summary>
        /// Always shows the alert on the application dispatcher, because several callers run on the
        /// serial port's thread. Dispatcher.Invoke returns once the async lambda reaches its first
        /// await, so callers do not wait for the dialog to close; errors from the dialog are
        /// logged.
        /// </summary>
        private void ShowAlertMessage(string title, string content)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(async () =>
            {
                try
                {
                    await Utility.Instance.ShowAlertDialogAsync(title, content, "", EDC_SETTINGS_DIALOG_HOST);
                }
                catch (Exception e)
                {
                    _logError.Error(e, e.Message);
                }
            });
        }

        /// <summary>
        /// Sends an App Center event with the given action under a fixed view name.
        /// </summary>
        private static void SendTrackAnlytics(string eventAction)
        {
            Analytics.TrackEvent("CCTVSettingsView", new Dictionary<string, string> {
                { "EventAction", eventAction },
            });
        }

        /// <summary>
        /// Sends the same fixed view name with the action "Navigate"; called once per dialog
        /// opening.
        /// </summary>
        private static void SendTrackNavigateAnlytics()
        {
            Analytics.TrackEvent("CCTVSettingsView", new Dictionary<string, string> {
                { "EventAction", "Navigate" },
            });
        }

        public bool CanCloseDialog()
        {
            return true;
        }

        /// <summary>
        /// Releases the serial port, stops the reply timer and empties the receive buffer, so a
        /// test still running when the dialog closes cannot post further replies into this view
        /// model.
        /// </summary>
        public void OnDialogClosed()
        {
            CloseSerialPort();
            StopTimeout();
            lock (_bufferLock) { _receiveBuffer.Clear(); }
        }

        /// <summary>
        /// Copies saved settings into the bound properties. Each saved choice is looked up in a
        /// fixed list and falls back to a default when it is missing or unknown. Loading stays
        /// shown across the awaited bank account query and is hidden at the end or on any
        /// exception.
        /// </summary>
        private async void LoadData()
        {
            try
            {
                ShowLoading();

                SolveNorettings = Helper.Utility.Instance.SolveNorettings;
                PackageBalance = Utility.Instance.PackageBalance;
                // Unlike OnReloadCOMPort, this list keeps the system's order without sorting or
                // removing duplicates; saved ports are matched by exact name.
                var portNames = System.IO.Ports.SerialPort.GetPortNames().ToList<string>();
                COMPortList = new ObservableCollection<string>(portNames);
                isEnableEDC = SolveNorettings.isEnableEDC;
                isEDCSupportCreditDebit = SolveNorettings.isEDCSupportCreditDebit;
                isEDCSupportThaiQRPromptPay = SolveNorettings.isEDCSupportThaiQRPromptPay;
                isEDCSupportAlipay = SolveNorettings.isEDCSupportAlipay;
                isEDCSupportWeChatPay = SolveNorettings.isEDCSupportWeChatPay;
                isEDCSupportQRCredit = SolveNorettings.isEDCSupportQRCredit;
                EDCTimeoutRequest = SolveNorettings.EDCTimeoutRequest;
                // Defaults keep both poll values inside OnSave's 5 to 60 range: "30" for the first
                // delay and "10" for the interval.
                EDCQrPollFirstDelay = string.IsNullOrWhiteSpace(SolveNorettings.EDCQrPollFirstDelay) ? "30" : SolveNorettings.EDCQrPollFirstDelay;
                EDCQrPollInterval = string.IsNullOrWhiteSpace(SolveNorettings.EDCQrPollInterval) ? $"{CommunicationTestTimeoutSeconds}" : SolveNorettings.EDCQrPollInterval;
                isEDCTestPass = SolveNorettings.isEDCTestPass;
                isEnableEDCKioskMode = SolveNorettings.isEnableEDCKioskMode;

                // A saved port that is no longer present leaves SelectedCOMPortIndex unchanged, at
                // 0 on first load.
                if (COMPortList.Count > 0 && !string.IsNullOrWhiteSpace(SolveNorettings.EDCCOMPort))
                {
                    int comNum = portNames.FindIndex(item => item.Equals(SolveNorettings.EDCCOMPort));
                    if (comNum > -1)
                    {
                        SelectedCOMPortIndex = comNum;
                    }
                }

                // A saved model value not in this list, or no saved value, selects the first
                // entry; that selection also runs the SelectedEDCModel setter's kiosk check.
                var itemsEDCModel = new List<StringData>()
                {
                    new StringData { name = "DIGIO A80",  value = $"{(int)EDCModelType.DIGIO_A80}" },
                    new StringData { name = "CASTLES V3",  value = $"{(int)EDCModelType.CASTLES_V3}" },
                    new StringData { name = "A80 (WIFI)",  value = $"{(int)EDCModelType.A80_WIFI}" },
                    new StringData { name = "A920Pro (WIFI)",  value = $"{(int)EDCModelType.A920PRO_WIFI}" },
                    new StringData { name = "BPS A80",  value = $"{(int)EDCModelType.BPS_A80}" },
                };
                EDCModelList = new ObservableCollection<StringData>(itemsEDCModel);

                if (!string.IsNullOrWhiteSpace(SolveNorettings.EDCModel))
                {
                    int edcModel = itemsEDCModel.FindIndex(item => item.value == SolveNorettings.EDCModel);
                    if (edcModel > -1)
                    {
                        SelectedEDCModel = EDCModelList[edcModel];
                    }
                    else
                    {
                        SelectedEDCModel = EDCModelList[0];
                    }
                }
                else
                {
                    SelectedEDCModel = EDCModelList[0];
                }

                // Unknown or missing saved rates select the first entry, 9600.
                var itemsBaudRate = new List<IntData>()
                {
                    new IntData { name = "9600",  value = 9600 },
                    new IntData { name = "19200",  value = 19200 },
                    new IntData { name = "38400",  value = 38400 },
                    new IntData { name = "57600",  value = 57600 },
                    new IntData { name = "115200",  value = 115200 }
                };
                BaudRateList = new ObservableCollection<IntData>(itemsBaudRate);

                if (SolveNorettings.EDCBaudRate > 0)
                {
                    int edcBaudRate = itemsBaudRate.FindIndex(item => item.value == SolveNorettings.EDCBaudRate);
                    if (edcBaudRate > -1)
                    {
                        SelectedBaudRate = BaudRateList[edcBaudRate];
                    }
                    else
                    {
                        SelectedBaudRate = BaudRateList[0];
                    }
                }
                else
                {
                    SelectedBaudRate = BaudRateList[0];
                }

                var itemsBankAccount = await _repository.LoadBankAccountListAsync(true, true);
                BankAccountList = new ObservableCollection<BankAccount>(itemsBankAccount);

                if (BankAccountList.Count > 0)
                {
                    // With a saved account ID that no longer exists, nothing is selected, so
                    // OnSave asks for a bank when PromptPay support is on. With no saved ID, the
                    // first account is preselected.
                    if (!string.IsNullOrWhiteSpace(SolveNorettings.SelectedBankQRPromptPay))
                    {
                        int bankAccountIndex = itemsBankAccount.FindIndex(item => item._id.Equals(SolveNorettings.SelectedBankQRPromptPay));
                        if (bankAccountIndex > -1)
                        {
                            SelectedBankAccount = BankAccountList[bankAccountIndex];
                        }
                    }
                    else
                    {
                        SelectedBankAccount = BankAccountList[0];
                    }
                }

                // Load KTC EDC Settings from ExtraSettings
                var extraSettings = SolveNorettings.ExtraSettingsObj;
                var ktcSettings = extraSettings.ktcEDCSettings ?? new ExtraEDCProviderSettings();
                // The Wi-Fi IP is loaded whatever model is selected; it is only written back when
                // a Wi-Fi model is saved.
                EDCIPAddress = extraSettings.kbankEDCWifiIpAddress ?? "";
                isEnableKTCEDC = ktcSettings.isEnabled;

                isKTCEDCSupportCreditDebit = ktcSettings.supportCreditDebit;
                isKTCEDCSupportAlipay = ktcSettings.supportAlipay;
                isKTCEDCSupportThaiQRPromptPay = ktcSettings.supportThaiQRPromptPay;
                isKTCEDCSupportQRCredit = ktcSettings.supportQRCredit;
                KTCEDCTimeoutRequest = ktcSettings.timeoutRequest;
                isKTCEDCTestPass = ktcSettings.isTestPass;

                // Load BEAM EDC Settings from ExtraSettings
                var beamSettings = extraSettings.beamEDCSettings ?? new ExtraBeamEDCSettings();
                isEnableBEAMEDC = beamSettings.isEnabled;
                isBEAMEDCSupportCreditDebit = beamSettings.supportCreditDebit;
                isBEAMEDCSupportThaiQRPromptPay = beamSettings.supportThaiQRPromptPay;
                isBEAMEDCSupportWeChatPay = beamSettings.supportWeChatPay;
                isBEAMEDCSupportTrueMoney = beamSettings.supportTrueMoney;
                isBEAMEDCSupportLinePay = beamSettings.supportLinePay;
                isBEAMEDCSupportShopeePay = beamSettings.supportShopeePay;
                isBEAMEDCSupportAlipay = beamSettings.supportAlipay;
                isBEAMEDCTestPass = beamSettings.isTestPass;
                // Pairing state comes from the live service, not from the saved settings.
                RefreshBEAMPairingStatus();

                var itemsBEAMModel = new List<StringData>()
                {
                    new StringData { name = "Beam Bolt+",  value = $"{(int)EDCModelType.BEAM_BOLT_PLUS}" },
                };
                BEAMModelList = new ObservableCollection<StringData>(itemsBEAMModel);
                SelectedBEAMModel = BEAMModelList[0];

                // Filter KTC brands to only 3 supported models
                var itemsKTCModel = new List<StringData>()
                {
                    new StringData { name = "APOS A8",  value = $"{(int)EDCModelType.APOS_A8}" },
                    new StringData { name = "NEW 9830",  value = $"{(int)EDCModelType.NEW_9830}" },
                    new StringData { name = "SUNMI P3",  value = $"{(int)EDCModelType.SUNMI_P3}" },
                };
                KTCModelList = new ObservableCollection<StringData>(itemsKTCModel);

                // A missing or unknown saved KTC model selects the first of the three entries.
                if (!string.IsNullOrWhiteSpace(ktcSettings.model))
                {
                    int ktcModel = itemsKTCModel.FindIndex(item => item.value == ktcSettings.model);
                    if (ktcModel > -1)
                    {
                        SelectedKTCModel = KTCModelList[ktcModel];
                    }
                    else
                    {
                        SelectedKTCModel = KTCModelList[0];
                    }
                }
                else
                {
                    SelectedKTCModel = KTCModelList[0];
                }

                var itemsBaudRateKTC = new List<IntData>()
                {
                    new IntData { name = "9600",  value = 9600 },
                    new IntData { name = "19200",  value = 19200 },
                    new IntData { name = "38400",  value = 38400 },
                    new IntData { name = "57600",  value = 57600 },
                    new IntData { name = "115200",  value = 115200 }
                };
                KTCBaudRateList = new ObservableCollection<IntData>(itemsBaudRateKTC);

                // A missing or unknown saved KTC rate selects index 4, 115200, unlike KBANK, which
                // defaults to 9600.
                if (ktcSettings.baudRate > 0)
                {
                    int ktcBaudRate = itemsBaudRateKTC.FindIndex(item => item.value == ktcSettings.baudRate);
                    if (ktcBaudRate > -1)
                    {
                        SelectedKTCBaudRate = KTCBaudRateList[ktcBaudRate];
                    }
                    else
                    {
                        SelectedKTCBaudRate = KTCBaudRateList[4]; // Default 115200
                    }
                }
                else
                {
                    SelectedKTCBaudRate = KTCBaudRateList[4]; // Default 115200
                }

                // As with KBANK, a saved KTC port that is absent leaves the index unchanged.
                if (COMPortList.Count > 0 && !string.IsNullOrWhiteSpace(ktcSettings.comPort))
                {
                    int comNum = portNames.FindIndex(item => item.Equals(ktcSettings.comPort));
                    if (comNum > -1)
                    {
                        SelectedKTCCOMPortIndex = comNum;
                    }
                }

                HideLoading();
            }
            catch (Exception e)
            {
                _logError.Error(e, e.Message);
                HideLoading();
            }
        }

        /// <summary>
        /// Sets the title, starts LoadData without awaiting it and records the navigation event.
        /// LoadData catches its own errors, so this catch only covers the synchronous steps; it
        /// waits 300 ms before showing the error.
        /// </summary>
        public async void OnDialogOpened(IDialogParameters parameters)
        {
            Log.Information($"{System.Reflection.MethodBase.GetCurrentMethod().Name} {GetType().Name}\n");

            try
            {
                Title = StringExtenstions.Translate("EDCConnectionSettings") + " v" + Utility.Instance.Version;

                LoadData();
                SendTrackNavigateAnlytics();
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                await Task.Delay(300);
                ShowAlertMessage(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), ex.Message);
            }
        }
    }
}
