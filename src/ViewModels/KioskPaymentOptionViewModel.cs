/*
 * Presents the kiosk's payment methods as a Prism dialog and reports the chosen one back to the
 * opener. OnDialogOpened copies the total, the rounding amount and a KioskSetting from the dialog
 * parameters, then builds PaymentOptions from that setting's enable flags. Each option carries one
 * of the lazily created commands. Selecting an option runs its command, which closes the dialog
 * with OK and a "KioskPaymentType" string naming the method. The back command closes with Cancel,
 * and ColumnCount lays the options out in two or three columns.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;
using solbeto.Services;

namespace solbeto.ViewModels
{
    public class KioskPaymentOptionViewModel : BindableBase, IDialogAware
    {
        private const string DIALOG_HOST = "KioskPaymentOptionViewHost";
        private const int PACKAGE_SMART = 4;
        private readonly IEventAggregator _ea;
        private readonly IShopsRepository _repository;
        private DelegateCommand _payWithQRBeamCommand;
        /// <summary>
        /// Each command is created on first access and cached, so the bindings and the payment
        /// options share one instance per method.
        /// </summary>
        public DelegateCommand PayWithQRBeamCommand =>
            _payWithQRBeamCommand ?? (_payWithQRBeamCommand = new DelegateCommand(OnPayWithQRBeamCommand));
        private DelegateCommand _payWithQRCodeCommand;
        public DelegateCommand PayWithQRCodeCommand =>
            _payWithQRCodeCommand ?? (_payWithQRCodeCommand = new DelegateCommand(OnPayWithQRCodeCommand));
        private DelegateCommand _payWithEDCCommand;
        public DelegateCommand PayWithEDCCommand =>
            _payWithEDCCommand ?? (_payWithEDCCommand = new DelegateCommand(OnPayWithEDCCommand));

        private DelegateCommand _payAtCounterCommand;
        public DelegateCommand PayAtCounterCommand =>
            _payAtCounterCommand ?? (_payAtCounterCommand = new DelegateCommand(OnPayAtCounterCommand));

        private DelegateCommand _payAtKioskManuallyCommand;
        public DelegateCommand PayAtKioskManuallyCommand =>
            _payAtKioskManuallyCommand ?? (_payAtKioskManuallyCommand = new DelegateCommand(OnPayAtKioskManuallyCommand));

        private DelegateCommand _payWithPromptPayCommand;
        public DelegateCommand PayWithPromptPayCommand =>
            _payWithPromptPayCommand ?? (_payWithPromptPayCommand = new DelegateCommand(OnPayWithPromptPayCommand));

        private DelegateCommand _payWithOnlinePayCommand;
        public DelegateCommand PayWithOnlinePayCommand =>
            _payWithOnlinePayCommand ?? (_payWithOnlinePayCommand = new DelegateCommand(OnPayWithOnlinePayCommand));

        private DelegateCommand _backCommand;
        public DelegateCommand BackCommand =>
            _backCommand ?? (_backCommand = new DelegateCommand(OnBackCommand));


        public event Action<IDialogResult> RequestClose;
        private decimal _totalPaid;
        /// <summary>
        /// Set in OnDialogOpened only when its key is present, otherwise it keeps its earlier value
        /// (0 on a fresh instance). No logic in this class reads it.
        /// </summary>
        public decimal TotalPaid
        {
            get => _totalPaid;
            set
            {
                SetProperty(ref _totalPaid, value);
            }
        }
        private double _roundingAmount;
        public double RoundingAmount
        {
            get => _roundingAmount;
            set
            {
                SetProperty(ref _roundingAmount, value);
            }
        }
        private KioskSetting _kioskPaymentSetting;
        public KioskSetting KioskPaymentSetting
        {
            get => _kioskPaymentSetting;
            set
            {
                SetProperty(ref this._kioskPaymentSetting, value);
            }
        }
        private ObservableCollection<PaymentOption> _paymentOptions;
        /// <summary>
        /// Replacing the collection also raises a change for ColumnCount. Adding items to an
        /// existing collection does not raise that notification.
        /// </summary>
        public ObservableCollection<PaymentOption> PaymentOptions
        {
            get => _paymentOptions;
            set
            {
                SetProperty(ref _paymentOptions, value);
                RaisePropertyChanged(nameof(ColumnCount));
            }
        }
        /// <summary>
        /// Null or fewer than five options give 2 columns, five or more give 3. For example, 4
        /// enabled methods give 2 columns and 5 give 3.
        /// </summary>
        public int ColumnCount
        {
            get
            {
                if (PaymentOptions == null || PaymentOptions.Count < 5)
                {
                    return 2;
                }
                return 3;
            }
        }
        private PaymentOption _selectedPaymentOption;
        /// <summary>
        /// Selection acts as a click: a non-null option whose command can execute runs it at once,
        /// and that closes the dialog. Null, or an option with no command, is only stored.
        /// </summary>
        public PaymentOption SelectedPaymentOption
        {
            get { return _selectedPaymentOption; }
            set
            {
                SetProperty(ref _selectedPaymentOption, value);
                if (value != null && value.Command != null && value.Command.CanExecute())
                {
                    value.Command.Execute();
                }
            }
        }

        /// <summary>
        /// Starting text only; OnDialogOpened replaces it with the translated
        /// "PleaseChoosePaymentMethod" text.
        /// </summary>
        private string _title = "โปรดระบุช่องทางชำระ";
        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }

        public KioskPaymentOptionViewModel(IEventAggregator ea, IShopsRepository repository)
        {
            _ea = ea;
            this._repository = repository;
        }


        private void OnPayWithQRCodeCommand()
        {
            // Every pay handler closes with OK and puts exactly one KioskPaymentType string in the
            // result. The opener tells the methods apart only by these strings, so they must match
            // what it checks.
            DialogResult result = new DialogResult(ButtonResult.OK);
            result.Parameters.Add("KioskPaymentType", "QRCode");
            RequestClose?.Invoke(result);
        }
        private void OnPayWithQRBeamCommand()
        {
            DialogResult result = new DialogResult(ButtonResult.OK);
            result.Parameters.Add("KioskPaymentType", "QRCodeBeam");
            RequestClose?.Invoke(result);
        }

        private void OnPayWithEDCCommand()
        {
            DialogResult result = new DialogResult(ButtonResult.OK);
            result.Parameters.Add("KioskPaymentType", "EDC");
            RequestClose?.Invoke(result);
        }

        private void OnPayAtCounterCommand()
        {
            DialogResult result = new DialogResult(ButtonResult.OK);
            result.Parameters.Add("KioskPaymentType", "PayAtCounter");
            RequestClose?.Invoke(result);
        }

        private void OnPayAtKioskManuallyCommand()
        {
            DialogResult result = new DialogResult(ButtonResult.OK);
            result.Parameters.Add("KioskPaymentType", "PayAtKioskManually");
            RequestClose?.Invoke(result);
        }

        private void OnPayWithPromptPayCommand()
        {
            DialogResult result = new DialogResult(ButtonResult.OK);
            result.Parameters.Add("KioskPaymentType", "PromptPay");
            RequestClose?.Invoke(result);
        }

        private void OnPayWithOnlinePayCommand()
        {
            DialogResult result = new DialogResult(ButtonResult.OK);
            result.Parameters.Add("KioskPaymentType", "OnlinePayment");
            RequestClose?.Invoke(result);
        }

        private void OnBackCommand()
        {
            // Cancel carries no parameters, so the opener finds no KioskPaymentType key.
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }

        /// <summary>
        /// Needs KioskPaymentSetting to be non-null because every flag is read from it. The order
        /// of these checks fixes the display order of the options. If every flag is false the list
        /// stays empty, ColumnCount gives 2, and nothing can be chosen except back.
        /// </summary>
        private void InitializePaymentOptions()
        {
            PaymentOptions = new ObservableCollection<PaymentOption>();
            if (KioskPaymentSetting.enableQRCodeKbank)
            {
                PaymentOptions.Add(new PaymentOption("KioskPayWithQRKbank".Translate(), "pack://application:,,,/OBLAREX;component/Images/ic_kiosk_qr-code.png", PayWithQRCodeCommand, true));
            }


            if (KioskPaymentSetting.enableQRCodeBeam)
            {
                PaymentOptions.Add(new PaymentOption("KioskPayWithQRBeam".Translate(), "pack://application:,,,/OBLAREX;component/Images/beam_qr_logo.png", PayWithQRBeamCommand, true));
            }

            if (KioskPaymentSetting.enableEDC)
            {
                PaymentOptions.Add(new PaymentOption("KioskPayWithEDC".Translate(), "pack://application:,,,/OBLAREX;component/Images/ic_kiosk_credit-card.png", PayWithEDCCommand, true));
            }

            if (KioskPaymentSetting.enablePayAtCounter)
            {
                PaymentOptions.Add(new PaymentOption("KioskPayAtCounter".Translate(), "pack://application:,,,/OBLAREX;component/Images/ic_kiosk_counter.png", PayAtCounterCommand, true));
            }

            if (KioskPaymentSetting.enablePayManualAtKiosk)
            {
                PaymentOptions.Add(new PaymentOption("KioskPayManualAtCounter".Translate(), "pack://application:,,,/OBLAREX;component/Images/ic_kiosk_manual.png", PayAtKioskManuallyCommand, true));
            }

            if (KioskPaymentSetting.enablePromptPay)
            {
                PaymentOptions.Add(new PaymentOption("KioskPayWithPromptPay".Translate(), "pack://application:,,,/OBLAREX;component/Images/promtpay_logo.jpg", PayWithPromptPayCommand, true));
            }

            if (KioskPaymentSetting.enableOnlinePay)
            {
                PaymentOptions.Add(new PaymentOption("KioskPayWithOnlinePay".Translate(), "pack://application:,,,/OBLAREX;component/Images/online_banks_logo/Other.png", PayWithOnlinePayCommand, true));
            }
        }
        #region DialogAware

        public bool CanCloseDialog()
        {
            // Closing is never refused, so a RequestClose from any command closes the dialog at
            // once.
            return true;
        }

        public void OnDialogClosed()
        {

        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            // The title is translated again on every opening, so it follows the current language.
            Title = "PleaseChoosePaymentMethod".Translate();
            if (parameters.ContainsKey("TotalPaid"))
            {
                TotalPaid = parameters.GetValue<decimal>("TotalPaid");
            }
            if (parameters.ContainsKey("RoundingAmount"))
            {
                RoundingAmount = parameters.GetValue<double>("RoundingAmount");
            }
            // Options are built only when a setting is passed. Without this key PaymentOptions
            // keeps its earlier value, which is null on a fresh instance. The setting is assigned
            // before InitializePaymentOptions runs because that method reads it.
            if (parameters.ContainsKey("KioskPaymentSetting"))
            {
                KioskPaymentSetting = parameters.GetValue<KioskSetting>("KioskPaymentSetting");
                RaisePropertyChanged("KioskPaymentSetting");
                InitializePaymentOptions();
            }
        }
        #endregion
    }
}
