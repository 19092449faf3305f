/*
 * Drives the dialog shown after a completed sale or credit payment, with actions for receipt
 * printing, bill previews, delivery, installment and exchange rate. OnDialogOpened copies the
 * caller's parameters into bindable properties, loads settings from the shared utility instance,
 * and may start a one-second countdown that closes the dialog with OK when it reaches zero. Most
 * action handlers stop the countdown first, then publish an event-aggregator event, open another
 * dialog, or raise RequestClose with a result the caller inspects. The two settings toggles write
 * back both to the shared settings object and to SQLite. Escape, Space, Return and scanner text
 * ending in whitespace are routed to the same print and close handlers.
 */
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using solbeto.Converter;
using solbeto.DatabaseServices;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;
using solbeto.Services;
using solbeto.Views;
using Microsoft.AppCenter.Analytics;
using Serilog;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Sentry;

namespace solbeto.ViewModels
{
    /// <summary>
    /// Implements Prism's IDialogAware, so the dialog service passes caller parameters into
    /// OnDialogOpened and closes the view when RequestClose is raised.
    /// </summary>
    public class TransactionSuccessViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Host name handed to ShowAlertDialogAsync so error alerts open on this dialog's host.
        /// </summary>
        private const string TRANSACTION_SUCCESS_DIALOG_HOST = "TransactionSuccessDialogHost";
        private readonly IEventAggregator _ea;
        private readonly IDialogService _dialogService;
        private readonly RealmManager _realmManager;
        /// <summary>
        /// Each debounced action has its own DispatcherTimer, used as the Debounce state for that
        /// action alone.
        /// </summary>
        DispatcherTimer printFullDT = new DispatcherTimer();
        DispatcherTimer printOrderDT = new DispatcherTimer();
        DispatcherTimer printReceiptDT = new DispatcherTimer();
        DispatcherTimer openInstallmentDT = new DispatcherTimer();
        DispatcherTimer printDeliveryDT = new DispatcherTimer();
        string _title = "";
        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }
        string _description;
        public string Description
        {
            get => _description;
            set => SetProperty(ref _description, value);
        }
        string _currencyChange;
        public string CurrencyChange
        {
            get => _currencyChange;
            set => SetProperty(ref _currencyChange, value);
        }
        string _referenceId;
        public string ReferenceId
        {
            get => _referenceId;
            set => SetProperty(ref _referenceId, value);
        }
        /// <summary>
        /// The visibility flags and button texts below are set only from OnDialogOpened parameters;
        /// a missing key leaves the field at its default.
        /// </summary>
        bool _isShowReceiptDeliveryButton;
        public bool isShowReceiptDeliveryButton
        {
            get => _isShowReceiptDeliveryButton;
            set => SetProperty(ref _isShowReceiptDeliveryButton, value);
        }
        bool _isShowPreviewFirstButton;
        public bool isShowPreviewFirstButton
        {
            get => _isShowPreviewFirstButton;
            set => SetProperty(ref _isShowPreviewFirstButton, value);
        }
        bool _isShowPreviewSecondButton;
        public bool isShowPreviewSecondButton
        {
            get => _isShowPreviewSecondButton;
            set => SetProperty(ref _isShowPreviewSecondButton, value);
        }
        bool _isShowPrintReceiptButton;
        public bool isShowPrintReceiptButton
        {
            get => _isShowPrintReceiptButton;
            set => SetProperty(ref _isShowPrintReceiptButton, value);
        }
        bool _isShowDeliveryButton;
        public bool isShowDeliveryButton
        {
            get => _isShowDeliveryButton;
            set => SetProperty(ref _isShowDeliveryButton, value);
        }
        bool _hideTitleChange;
        public bool hideTitleChange
        {
            get => _hideTitleChange;
            set => SetProperty(ref _hideTitleChange, value);
        }
        bool _isShowPrintReceiptReturnButton;
        public bool isShowPrintReceiptReturnButton
        {
            get => _isShowPrintReceiptReturnButton;
            set => SetProperty(ref _isShowPrintReceiptReturnButton, value);
        }
        string _textPreviewFirstButton;
        public string TextPreviewFirstButton
        {
            get => _textPreviewFirstButton;
            set => SetProperty(ref _textPreviewFirstButton, value);
        }
        string _textPreviewSecondButton;
        public string TextPreviewSecondButton
        {
            get => _textPreviewSecondButton;
            set => SetProperty(ref _textPreviewSecondButton, value);
        }
        /// <summary>
        /// Set from the caller's parameter; timer creation in DispatcherCountDownTimer checks
        /// Helper.Utility.Instance.isKioskMode instead, not this property.
        /// </summary>
        bool _isKioskMode;
        public bool isKioskMode
        {
            get => _isKioskMode;
            set => SetProperty(ref _isKioskMode, value);
        }
        bool _isKioskModeForSale;
        public bool isKioskModeForSale
        {
            get => _isKioskModeForSale;
            set => SetProperty(ref _isKioskModeForSale, value);
        }
        /// <summary>
        /// Backs the user's auto-close toggle and mirrors
        /// SolveNorettings.isEnableCloseTransactionSuccessAuto.
        /// </summary>
        private bool _isEnableCloseTransactionSuccessAuto;
        public bool isEnableCloseTransactionSuccessAuto
        {
            get => _isEnableCloseTransactionSuccessAuto;
            set
            {
                // SaveStatusSetting runs on every assignment, even when the value is unchanged, so
                // each set persists the flag and resets the countdown to its full timeout.
                _ = SetProperty(ref _isEnableCloseTransactionSuccessAuto, value);
                SaveStatusSetting(value);
            }
        }

        /// <summary>
        /// The in-memory settings are updated before the await, so other readers see the new flag
        /// while the SQLite write is still pending.
        /// </summary>
        private async void SaveStatusSetting(bool value)
        {
            SolveNorettings.isEnableCloseTransactionSuccessAuto = value;
            Helper.Utility.Instance.SolveNorettings = SolveNorettings;
            await SQLiteHelper.Instance.UpdateField("isEnableCloseTransactionSuccessAuto", value);

            // The timeout setting is parsed as seconds; "10" gives a 10-second countdown labelled
            // "10", and text that does not parse falls back to 5 seconds.
            if (double.TryParse(SolveNorettings.TimeoutCloseSuccessDialog, out double timer))
            {
                TIME = TimeSpan.FromSeconds(timer);
                CountdownTimer = $"{timer}";
            }
            else
            {
                TIME = TimeSpan.FromSeconds(5);
                CountdownTimer = "5";
            }
            // With no timer, for example when auto-close was off outside kiosk mode, there is
            // nothing to start. Otherwise the timer runs only when the flag is on and the settings
            // menu is closed. Turning the flag on while the menu is open records that the
            // countdown should resume once the menu closes.
            if (countDownTimer != null)
            {
                _resumeCountdownAfterMenu = value;
                countDownTimer.IsEnabled = value && !IsSettingsMenuOpen;
            }
        }

        /// <summary>
        /// _resumeCountdownAfterMenu records whether the countdown was running when the settings
        /// menu opened, so closing the menu can restore that state.
        /// </summary>
        private bool _isSettingsMenuOpen;
        private bool _resumeCountdownAfterMenu;
        public bool IsSettingsMenuOpen
        {
            get => _isSettingsMenuOpen;
            set
            {
                // Does nothing when the value is unchanged or no countdown timer exists.
                if (!SetProperty(ref _isSettingsMenuOpen, value) || countDownTimer == null)
                {
                    return;
                }

                // Opening the menu pauses the countdown without resetting TIME, so after the menu
                // closes the countdown continues from the seconds that were left.
                if (value)
                {
                    _resumeCountdownAfterMenu = countDownTimer.IsEnabled;
                    countDownTimer.IsEnabled = false;
                }
                else if (_resumeCountdownAfterMenu && isEnableCloseTransactionSuccessAuto)
                {
                    countDownTimer.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Gate for direct receipt printing; it is cleared on each direct print and set again after
        /// DirectPrintCooldownMs.
        /// </summary>
        private bool _isReceiptPrintAvailable = true;
        private const int DirectPrintCooldownMs = 3000;

        public bool IsReceiptPrintAvailable
        {
            get => _isReceiptPrintAvailable;
            private set => SetProperty(ref _isReceiptPrintAvailable, value);
        }

        /// <summary>
        /// Fire-and-forget: with a print at 0 s, a second direct print at 1 s is dropped and one at
        /// 3 s goes through.
        /// </summary>
        private async void ReleaseReceiptPrintAfterCooldown()
        {
            await Task.Delay(DirectPrintCooldownMs);
            IsReceiptPrintAvailable = true;
        }

        /// <summary>
        /// Defaults to true until OnDialogOpened loads the saved setting into the backing field.
        /// </summary>
        private bool _isEnablePreviewBeforePrint = true;
        public bool isEnablePreviewBeforePrint
        {
            get => _isEnablePreviewBeforePrint;
            set
            {
                // Persists only when the value actually changes.
                if (SetProperty(ref _isEnablePreviewBeforePrint, value))
                {
                    SavePreviewBeforePrintSetting(value);
                }
            }
        }

        /// <summary>
        /// Read-modify-write of the extra-settings object: the object is assigned back to the
        /// property, then the extraSettings field is written. A failed write is only logged, and
        /// the in-memory setting keeps the new value.
        /// </summary>
        private async void SavePreviewBeforePrintSetting(bool value)
        {
            var extra = SolveNorettings.ExtraSettingsObj;
            extra.isEnablePreviewBeforePrint = value;
            SolveNorettings.ExtraSettingsObj = extra;
            Helper.Utility.Instance.SolveNorettings = SolveNorettings;
            try
            {
                await SQLiteHelper.Instance.UpdateField("extraSettings", SolveNorettings.extraSettings);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "TransactionSuccess: failed to save isEnablePreviewBeforePrint");
            }
        }
        private DelegateCommand _toggleEnableCloseTransactionSuccessAutoCommand;
        public DelegateCommand ToggleEnableCloseTransactionSuccessAutoCommand =>
            _toggleEnableCloseTransactionSuccessAutoCommand ?? (_toggleEnableCloseTransactionSuccessAutoCommand = new DelegateCommand(OnToggleEnableCloseTransactionSuccessAuto));

        /// <summary>
        /// Flipping the property goes through its setter, which persists the flag and resets the
        /// countdown.
        /// </summary>
        void OnToggleEnableCloseTransactionSuccessAuto()
        {
            isEnableCloseTransactionSuccessAuto = !isEnableCloseTransactionSuccessAuto;
        }

        /// <summary>
        /// PreviewPageType shown by the first preview button; it stays at the enum default unless
        /// the caller passes PreviewFirstButtonType.
        /// </summary>
        private PreviewPageType _previewFirstButtonType;
        public PreviewPageType PreviewFirstButtonType
        {
            get => _previewFirstButtonType;
            set => SetProperty(ref _previewFirstButtonType, value);
        }

        private PreviewPageType _previewSecondButtonType;
        public PreviewPageType PreviewSecondButtonType
        {
            get => _previewSecondButtonType;
            set => SetProperty(ref _previewSecondButtonType, value);
        }
        #region scanner
        /// <summary>
        /// Scanner input bound as text. The value is stored first, then its last character is
        /// checked.
        /// </summary>
        string _KeyCommand;
        public string KeyCommand
        {
            get => _KeyCommand;
            set
            {
                SetProperty(ref _KeyCommand, value);
                // An empty string gives index -1 and triggers nothing.
                int index = value.Length - 1;
                if (index >= 0)
                {
                    string strSearch = value.Substring(index, 1);
                    // Text whose last character is whitespace, such as "ABC ", acts like Space: it
                    // prints the receipt if that button is shown, otherwise the delivery receipt.
                    if (string.IsNullOrWhiteSpace(strSearch))
                    {
                        if (isShowPrintReceiptButton)
                        {
                            OnClickPrintReceipt();
                        }
                        else
                        {
                            OnPrintReceiptDelivery();
                        }
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Set near the end of OnDialogOpened; read by the shop-view preview and passed to
        /// TransactionHistoryView when previewing before print.
        /// </summary>
        Shop _shopSetting;
        public Shop ShopSetting
        {
            get => _shopSetting;
            set => SetProperty(ref _shopSetting, value);
        }
        TransactionData _transaction;
        public TransactionData Transaction
        {
            get => _transaction;
            set => SetProperty(ref _transaction, value);
        }
        TaxInvoice _taxInvoice;
        public TaxInvoice TaxInvoice
        {
            get => _taxInvoice;
            set => SetProperty(ref _taxInvoice, value);
        }
        DeliveryInvoice _deliveryInvoice;
        public DeliveryInvoice DeliveryInvoice
        {
            get => _deliveryInvoice;
            set => SetProperty(ref _deliveryInvoice, value);
        }
        ReceiptInvoice _receiptInvoice;
        public ReceiptInvoice ReceiptInvoice
        {
            get => _receiptInvoice;
            set => SetProperty(ref _receiptInvoice, value);
        }
        /// <summary>
        /// A plain auto-property with no change notification; it is copied into every PrintReceipt
        /// published from this dialog.
        /// </summary>
        public int QueueNumber { get; set; }
        string _navigatedFrom;
        public string NavigatedFrom
        {
            get => _navigatedFrom;
            set => SetProperty(ref _navigatedFrom, value);
        }
        /// <summary>
        /// Loaded from Helper.Utility.Instance when the dialog opens, and assigned back there
        /// whenever one of the two toggles is saved.
        /// </summary>
        SolveNorettings _solveNorettings;
        public SolveNorettings SolveNorettings
        {
            get => _solveNorettings;
            set => SetProperty(ref _solveNorettings, value);
        }
        public DelegateCommand PreviewFirstCommand { get; private set; }
        public DelegateCommand PreviewSecondCommand { get; private set; }
        public DelegateCommand PrintReceiptCommand { get; private set; }
        public DelegateCommand PrintOrderCommand { get; private set; }
        public DelegateCommand PrintLabelCommand { get; private set; }
        public DelegateCommand PrintFullReceiptCommand { get; private set; }
        public DelegateCommand OpenInstallmentCommand { get; set; }
        public DelegateCommand PrintReceiptDeliveryCommand { get; private set; }
        public DelegateCommand PrintReceiptReturnCommand { get; private set; }
        public DelegateCommand AddDeliveryCommand { get; private set; }
        public DelegateCommand ViewExchangeRateCommand { get; private set; }
        public DelegateCommand<KeyEventArgs> KeyDownEventCommand { get; private set; }

        private DelegateCommand _closeDialogCommand;
        public DelegateCommand CloseDialogCommand =>
            _closeDialogCommand ?? (_closeDialogCommand = new DelegateCommand(ExecuteCloseDialogCommand));

        /// <summary>
        /// Closes with Cancel, unlike OnCloseDialog and the other closing actions, which return OK,
        /// so the caller can tell a dismissal apart.
        /// </summary>
        void ExecuteCloseDialogCommand()
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }

        /// <summary>
        /// Wires every command to its handler. PrintReceiptCommand wraps OnClickPrintReceipt in a
        /// lambda because that method's optional parameter does not fit the parameterless Action
        /// signature.
        /// </summary>
        public TransactionSuccessViewModel(IEventAggregator ea, IDialogService dialogService)
        {
            _ea = ea;
            _dialogService = dialogService;
            _realmManager = new RealmManager();
            PreviewFirstCommand = new DelegateCommand(OnPreviewFirst);
            PreviewSecondCommand = new DelegateCommand(OnPreviewSecond);
            PrintReceiptCommand = new DelegateCommand(() => OnClickPrintReceipt());
            PrintOrderCommand = new DelegateCommand(OnClickPrintOrder);
            PrintLabelCommand = new DelegateCommand(OnClickPrintLabel);
            PrintFullReceiptCommand = new DelegateCommand(OnClickPrintfullReceipt);
            PrintReceiptDeliveryCommand = new DelegateCommand(OnPrintReceiptDelivery);
            OpenInstallmentCommand = new DelegateCommand(OnOpenInstallment);
            PrintReceiptReturnCommand = new DelegateCommand(OnPrintReceiptReturn);
            AddDeliveryCommand = new DelegateCommand(OnClickAddDelivery);
            ViewExchangeRateCommand = new DelegateCommand(OnViewExchangeRate);
            KeyDownEventCommand = new DelegateCommand<KeyEventArgs>(KeyDownEventHandler);
        }

        /// <summary>
        /// Also clears the resume flag, so closing the settings menu later cannot restart a
        /// countdown that a user action stopped. TIME is left as it is.
        /// </summary>
        private void StopCountDownTimer()
        {
            if (countDownTimer != null)
            {
                countDownTimer.IsEnabled = false;
            }

            _resumeCountdownAfterMenu = false;
        }

        /// <summary>
        /// Opens the exchange-rate dialog with the current transaction. The callback ignores the
        /// result, and the countdown stays stopped afterwards.
        /// </summary>
        void OnViewExchangeRate()
        {
            StopCountDownTimer();
            var myDialogParam = new DialogParameters
            {
                { "Transaction", Transaction }
            };
            _dialogService.ShowDialogSafe("ExchangeRateView", myDialogParam, r =>
            {

            });
        }

        /// <summary>
        /// The first preview button shows the page chosen by PreviewFirstButtonType, routed by
        /// NavigatedFrom.
        /// </summary>
        void OnPreviewFirst()
        {
            StopCountDownTimer();
            ChooseShowPreviewPage(PreviewFirstButtonType);
            SendTrackAnlytics("PreviewFirst");

        }

        void OnPreviewSecond()
        {
            StopCountDownTimer();
            ChooseShowPreviewPage(PreviewSecondButtonType);
            SendTrackAnlytics("PreviewSecond");
        }

        /// <summary>
        /// Publishes a ShopWebViewSentEvent with empty action and data, then closes the dialog with
        /// OK.
        /// </summary>
        void OnClickPrintfullReceipt()
        {
            StopCountDownTimer();
            printFullDT.Debounce(() => //Debounce 300ms, run only last call
            {
                var a = new ShopWebViewAction { action = "", data = "" };
                _ea.GetEvent<ShopWebViewSentEvent>().Publish(a);
                RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
            },
            TimeSpan.FromMilliseconds(300),
            false);
        }

        void OnClickPrintOrder()
        {
            StopCountDownTimer();
            printOrderDT.Debounce(() => //Debounce 300ms, run only last call
            {
                var printType = PrintReceiptType.ReceiptOrder;
                // Uses codeTmp when it is not blank, otherwise code; codeTmp "" with code "X1"
                // gives id "X1".
                string argsId = !string.IsNullOrWhiteSpace(Transaction.codeTmp) ? Transaction.codeTmp : Transaction.code;
                PrintReceipt args = new PrintReceipt { id = argsId, transaction = Transaction, type = printType, queueNumber = QueueNumber };
                _ea.GetEvent<PrintReceiptSentEvent>().Publish(args);
            },
            TimeSpan.FromMilliseconds(300),
            false);
            // Analytics is sent on every click, outside the debounce, so it counts clicks even
            // when several of them collapse into one print.
            SendTrackAnlytics("PrintReceipt");
        }

        /// <summary>
        /// Publishes the label event only; unlike the other print actions it does not stop the
        /// countdown.
        /// </summary>
        void OnClickPrintLabel()
        {
            _ea.GetEvent<ShopPrintNormalLabelEvent>().Publish();
            return;
        }

        /// <summary>
        /// Prints either directly or through a preview, depending on isEnablePreviewBeforePrint.
        /// With closeAfterPrint the dialog closes after a direct print, or after the preview dialog
        /// returns OK. Any exception inside the debounced body is shown as an alert instead of
        /// being raised.
        /// </summary>
        void OnClickPrintReceipt(bool closeAfterPrint = false)
        {
            StopCountDownTimer();
            printReceiptDT.Debounce(() => //Debounce 300ms, run only last call
            {
                try
                {
                    // A dialog opened from SellOnCreditView prints a sell-on-credit receipt; any
                    // other origin, including null, prints a normal receipt.
                    var printType = NavigatedFrom != null && NavigatedFrom.Equals("SellOnCreditView") ? PrintReceiptType.ReceiptSellOnCredit : PrintReceiptType.Receipt;
                    string argsId = !string.IsNullOrWhiteSpace(Transaction.codeTmp) ? Transaction.codeTmp : Transaction.code;
                    PrintReceipt args = new PrintReceipt { id = argsId, transaction = Transaction, type = printType, isForcePrint = true, queueNumber = QueueNumber };

                    if (!isEnablePreviewBeforePrint)
                    {
                        // This return leaves only the debounced body, so a print blocked by the
                        // cooldown publishes nothing and the dialog stays open even when
                        // closeAfterPrint is set.
                        if (!IsReceiptPrintAvailable)
                            return;

                        IsReceiptPrintAvailable = false;
                        ReleaseReceiptPrintAfterCooldown();
                        _ea.GetEvent<PrintReceiptSentEvent>().Publish(args);

                        if (closeAfterPrint)
                        {
                            OnCloseDialog();
                        }
                    }
                    else
                    {
                        // The JSON round trip builds a separate TransactionHistory object from
                        // Transaction, matched by property names, so changes made to the copy's
                        // order list for the receipt do not reach Transaction.
                        var myTransaction = JsonConvert.DeserializeObject<TransactionHistory>(JsonConvert.SerializeObject(Transaction));
                        List<Order> myOrderList = myTransaction.order_list;
                        ShopHelper.Instance.HandleUpdateOrderListForReceipt(myOrderList, myTransaction.buyer_detail, myTransaction.order_price_rounding_rule, myTransaction.order_price_rounding_rule_value, myTransaction.ceiling_status, myTransaction.setting_shop_tax_inclusive, myTransaction.order_discount_rounding_rule, myTransaction.order_discount_rounding_rule_value);
                        var myDialogParam = new DialogParameters
                        {
                             { "TransactionHistory", myTransaction },
                             { "ShopSetting", ShopSetting },
                             { "ManualPrintReceipt", args },
                        };
                        // The preview dialog gets the prepared PrintReceipt as ManualPrintReceipt;
                        // this dialog closes only when the user confirms with OK and
                        // closeAfterPrint was requested.
                        _dialogService.ShowDialogSafe("TransactionHistoryView", myDialogParam, result =>
                        {
                            if (closeAfterPrint && result.Result == ButtonResult.OK)
                            {
                                OnCloseDialog();
                            }
                        });
                    }

                }
                catch (Exception ex)
                {
                    ShowAlertDialog("DialogConfirmErrorCommonTitle".Translate(), ex.Message);
                }
            }, TimeSpan.FromMilliseconds(300), false);//Debounce 300ms, run only last call
            SendTrackAnlytics("PrintReceipt");
        }

        /// <summary>
        /// Prints the delivery receipt only when the transaction has a credit-delivery reference;
        /// otherwise the debounced body does nothing.
        /// </summary>
        void OnPrintReceiptDelivery()
        {
            StopCountDownTimer();
            printDeliveryDT.Debounce(() => //Debounce 300ms, run only last call
            {
                if (Transaction != null && Transaction.reference_credit_delivery != null)
                {
                    // Overwrites Transaction.code with the delivery reference's code. The change
                    // stays on the shared Transaction, so later prints that fall back to code use
                    // the delivery code.
                    Transaction.code = Transaction.reference_credit_delivery.code;
                    var args = new PrintReceipt { id = Transaction.code, transaction = Transaction, type = PrintReceiptType.ReceiptDelivery, queueNumber = QueueNumber };
                    _ea.GetEvent<PrintReceiptSentEvent>().Publish(args);
                    SendTrackAnlytics("PrintReceiptDelivery");
                }
            }, TimeSpan.FromMilliseconds(300), false);
        }

        /// <summary>
        /// Closes with OK and an ActionType of "InstallmentButtonClicked" plus the transaction; the
        /// caller reads ActionType to tell this apart from a plain OK close.
        /// </summary>
        void OnOpenInstallment()
        {
            StopCountDownTimer();
            openInstallmentDT.Debounce(() => //Debounce 300ms, run only last call
            {
                DialogParameters p = new DialogParameters
                {
                    { "ActionType","InstallmentButtonClicked" }, { "Transaction",Transaction}
                };
                RequestClose?.Invoke(new DialogResult(ButtonResult.OK, p));
            }, TimeSpan.FromMilliseconds(300), false);//Debounce 300ms, run only last call
        }

        /// <summary>
        /// Prints nothing itself; it records analytics and closes with OK and an empty parameter
        /// set.
        /// </summary>
        void OnPrintReceiptReturn()
        {
            StopCountDownTimer();
            SendTrackAnlytics("PrintReceiptReturn");
            RequestClose?.Invoke(new DialogResult(ButtonResult.OK, new DialogParameters()));
        }

        /// <summary>
        /// Opens the delivery dialog. When it returns OK, the delivery button is hidden once the
        /// returned transaction has shipping information. This dialog's own Transaction is not
        /// replaced.
        /// </summary>
        void OnClickAddDelivery()
        {
            StopCountDownTimer();
            var myDialogParam = new DialogParameters
            {
                { "Transaction", Transaction }
            };
            _dialogService.ShowDialogSafe("DeliveryView", myDialogParam, r =>
            {
                if (r.Result == ButtonResult.OK)
                {
                    var transactionResult = r.Parameters.GetValue<TransactionData>("Transaction");

                    this.isShowDeliveryButton = transactionResult.shipping_information == null;
                    SendTrackAnlytics("AddDelivery");
                }
            });
        }

        /// <summary>
        /// Only ShopTabsView and SellOnCreditView origins open a preview; any other origin does
        /// nothing.
        /// </summary>
        private void ChooseShowPreviewPage(PreviewPageType previewPageType)
        {
            if (NavigatedFrom.Equals("ShopTabsView"))
            {
                ShowPreviewPageForShopView(previewPageType);
            }
            else if (NavigatedFrom.Equals("SellOnCreditView"))
            {
                ShowPreviewPageForSellOnCreditView(previewPageType);
            }
        }
        #region Preview
        /// <summary>
        /// Builds bill data in three cases. VAT shops with merged bills pick the tax or delivery
        /// invoice by page type, and non-tax pages reference the tax invoice code. VAT shops
        /// without merging always show the tax invoice under the combined title. Non-VAT shops show
        /// the delivery invoice.
        /// </summary>
        private void ShowPreviewPageForShopView(PreviewPageType previewPageType)
        {
            TitleData titleData;
            string dataOnBill;
            string code = "";

            if (ShopSetting.register_vat)
            {
                if (ShopSetting.merge_bill)
                {
                    titleData = GetTitlePreviewPage(previewPageType);
                    dataOnBill = previewPageType == PreviewPageType.TaxInvoice ? JsonConvert.SerializeObject(TaxInvoice) : JsonConvert.SerializeObject(DeliveryInvoice);
                    code = previewPageType == PreviewPageType.TaxInvoice ? "" : TaxInvoice.code;
                }
                else
                {
                    dataOnBill = JsonConvert.SerializeObject(TaxInvoice);
                    titleData = new TitleData { title_en = "TAX INVOICE/DELIVERY ORDER/DEBIT NOTE", title_th = "ใบกำกับภาษี/ใบส่งของ/ใบแจ้งหนี้" };
                }
            }
            else
            {
                titleData = GetTitlePreviewPage(previewPageType);
                dataOnBill = JsonConvert.SerializeObject(DeliveryInvoice);
                code = "";
            }
            // PreviewPageType is passed as an int; the invoice itself goes as a JSON string in
            // DataOnBill.
            var myDialogParam = new DialogParameters
            {
                { "PreviewPageType", (int)previewPageType },
                { "TitleOnBill", titleData },
                { "DataOnBill", dataOnBill },
                { "TransactionDataOnBill", Transaction },
                { "BillReference", code }
            };

            // ReferenceId is added only for non-tax pages when a tax invoice code exists, for
            // example the delivery page of a merged VAT bill.
            if (TaxInvoice?.code != null && previewPageType != PreviewPageType.TaxInvoice)
            {
                myDialogParam.Add("ReferenceId", TaxInvoice.code);
            }
            myDialogParam.Add("ReferenceType", "1");
            myDialogParam.Add("BillType", "");

            _dialogService.ShowDialogSafe("PreviewPageView", myDialogParam, r =>
            {

            });
        }

        /// <summary>
        /// The Receipt page uses ReceiptInvoice and any other page uses TaxInvoice.
        /// TransactionDataOnBill comes from the chosen invoice's own transaction, not from this
        /// dialog's Transaction. BillReference is always empty, and ReferenceId comes from the
        /// caller's parameter.
        /// </summary>
        private void ShowPreviewPageForSellOnCreditView(PreviewPageType previewPageType)
        {
            TitleData titleData;
            string code = "";

            titleData = GetTitlePreviewPage(previewPageType);
            string dataOnBill = previewPageType == PreviewPageType.Receipt ? JsonConvert.SerializeObject(ReceiptInvoice) : JsonConvert.SerializeObject(TaxInvoice);

            var myDialogParam = new DialogParameters
            {
                { "PreviewPageType", (int)previewPageType },
                { "TitleOnBill", titleData },
                { "DataOnBill", dataOnBill }
            };
            if (previewPageType == PreviewPageType.Receipt)
            {
                myDialogParam.Add("TransactionDataOnBill", ReceiptInvoice.transaction);

            }
            else
            {
                myDialogParam.Add("TransactionDataOnBill", TaxInvoice.transaction);
            }

            myDialogParam.Add("BillReference", code);
            myDialogParam.Add("ReferenceType", "1");
            myDialogParam.Add("ReferenceId", ReferenceId);
            myDialogParam.Add("BillType", "");
            _dialogService.ShowDialogSafe("PreviewPageSellOnCreditView", myDialogParam, r =>
            {

            });
        }

        /// <summary>
        /// Maps TaxInvoice, Delivery and Receipt to English and Thai bill titles; any other type
        /// gets empty titles.
        /// </summary>
        private TitleData GetTitlePreviewPage(PreviewPageType previewType)
        {
            if (previewType == PreviewPageType.TaxInvoice)
                return new TitleData { title_en = "TAX INVOICE", title_th = "ใบกำกับภาษี" };
            else if (previewType == PreviewPageType.Delivery)
                return new TitleData { title_en = "DELIVERY ORDER/DEBIT NOTE", title_th = "ใบส่งของ/ใบแจ้งหนี้" };
            else if (previewType == PreviewPageType.Receipt)
                return new TitleData { title_en = "RECEIPT", title_th = "ใบเสร็จรับเงิน" };
            else
                return new TitleData { title_en = "", title_th = "" };
        }
        #endregion
        /// <summary>
        /// Closes with OK; most closing paths in this dialog use it, while CloseDialogCommand
        /// returns Cancel.
        /// </summary>
        void OnCloseDialog()
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
        }

        private void KeyDownEventHandler(KeyEventArgs e)
        {
            // Escape closes with OK. Space prints the receipt when its button is shown, otherwise
            // the delivery receipt.
            if (e.Key == Key.Escape)
            {
                OnCloseDialog();
            }
            else if (e.Key == Key.Space)
            {
                if (isShowPrintReceiptButton)
                {
                    OnClickPrintReceipt();
                }
                else
                {
                    OnPrintReceiptDelivery();
                }
            }
            else if (e.Key == Key.Return)
            {
                // When EnterKeyAction is 1, Return prints and closes. For the receipt,
                // OnClickPrintReceipt closes after its own print or preview. For delivery, the
                // debounced print is scheduled and the dialog closes at once without waiting for
                // it. Any other EnterKeyAction value only closes.
                if (SolveNorettings.EnterKeyAction == 1)
                {
                    if (isShowPrintReceiptButton)
                    {
                        OnClickPrintReceipt(closeAfterPrint: true);
                    }
                    else
                    {
                        OnPrintReceiptDelivery();
                    }

                    if (!isShowPrintReceiptButton)
                    {
                        OnCloseDialog();
                    }
                }
                else
                {
                    OnCloseDialog();
                }
            }
        }

        #region helpers
        /// <summary>
        /// Exceptions from showing the alert are swallowed, so this async void helper cannot raise
        /// onto the dispatcher.
        /// </summary>
        private async void ShowAlertDialog(string title, string content)
        {
            try
            {
                await Helper.Utility.Instance.ShowAlertDialogAsync(title, content, "", TRANSACTION_SUCCESS_DIALOG_HOST);
            }
            catch (Exception)
            {
            }
        }
        #endregion
        #region Track Analytics
        /// <summary>
        /// Sends an App Center event named TransactionSuccessView whose EventAction property
        /// identifies the button used.
        /// </summary>
        private static void SendTrackAnlytics(string eventAction)
        {
            var trackDictionary = new Dictionary<string, string>
            {
                { "EventAction", eventAction}
            };
            Analytics.TrackEvent("TransactionSuccessView", trackDictionary);

        }

        /// <summary>
        /// Same event name with EventAction "Navigate"; it is sent once per successful
        /// OnDialogOpened.
        /// </summary>
        private static void SendTrackNavigateAnlytics()
        {
            var trackDictionary = new Dictionary<string, string>
            {
                { "EventAction", "Navigate"}
            };
            Analytics.TrackEvent("TransactionSuccessView", trackDictionary);

        }
        #endregion

        #region IDialogAware implementation...
        /// <summary>
        /// Prism's dialog service subscribes to this event; raising it closes the dialog and passes
        /// the result to the caller's callback.
        /// </summary>
        public event Action<IDialogResult> RequestClose;

        public bool CanCloseDialog()
        {
            return true;
        }

        /// <summary>
        /// Stopping the countdown here keeps a later tick from raising RequestClose on a dialog
        /// that has already closed.
        /// </summary>
        public void OnDialogClosed()
        {
            StopCountDownTimer();
        }

        /// <summary>
        /// Exchange rate chosen by the caller; OnDialogOpened uses it to compute CurrencyChange.
        /// </summary>
        ExchangeRateData _selectedExchangeRate;
        public ExchangeRateData SelectedExchangeRate
        {
            get => _selectedExchangeRate;
            set => SetProperty(ref _selectedExchangeRate, value);
        }
        #endregion

        /// <summary>
        /// Set from the EnableCountDownTimer parameter; when false, the auto-close setting is never
        /// read and no timer is created.
        /// </summary>
        private bool _isEnableCountDownTimer;
        public bool isEnableCountDownTimer
        {
            get => _isEnableCountDownTimer;
            set => SetProperty(ref _isEnableCountDownTimer, value);
        }

        private DispatcherTimer countDownTimer;
        private TimeSpan TIME;
        /// <summary>
        /// In kiosk mode the timer is created even when enable is false, left disabled, so the
        /// toggle or the settings menu can start it later. Without kiosk mode and enable,
        /// countDownTimer stays null and the timer-handling code elsewhere skips it.
        /// </summary>
        private void DispatcherCountDownTimer(bool enable)
        {
            if (enable || Helper.Utility.Instance.isKioskMode)
            {
                // Ticks every second at Background priority on the current thread's dispatcher.
                // IsEnabled is set right after construction, so the running state matches enable.
                countDownTimer = new DispatcherTimer(new TimeSpan(0, 0, 0, 1, 0), DispatcherPriority.Background, CountDownTimer_Tick, Dispatcher.CurrentDispatcher);
                countDownTimer.IsEnabled = enable;
            }
        }

        /// <summary>
        /// Countdown label; it starts at "5" and is overwritten with the configured timeout.
        /// </summary>
        string _countdownTimer = "5";
        public string CountdownTimer
        {
            get => _countdownTimer;
            set => SetProperty(ref _countdownTimer, value);
        }

        /// <summary>
        /// Scans every application window for a loaded, visible window whose content is the alert
        /// or confirm dialog view. Returns false when no application exists.
        /// </summary>
        private static bool IsModalAlertOrConfirmOpen()
        {
            if (Application.Current == null) return false;
            foreach (Window win in Application.Current.Windows)
            {
                if (win.IsLoaded && win.IsVisible &&
                    (win.Content is PrismAlertDialogView || win.Content is PrismConfirmDialogView))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Counts TIME down one second per tick and updates the label. A 3-second timeout shows 2,
        /// 1, 0 and closes on the tick that reaches zero; a timeout of 0 closes on the first tick.
        /// </summary>
        private void CountDownTimer_Tick(object sender, EventArgs e)
        {
            if (TIME > TimeSpan.Zero)
            {
                TIME = TIME.Add(TimeSpan.FromSeconds(-1));
                CountdownTimer = TIME.TotalSeconds.ToString();
            }
            if (TIME == TimeSpan.Zero)
            {
                // The timer stays enabled while waiting, so it rechecks every second and closes on
                // the first tick after the prompt is dismissed.
                if (IsModalAlertOrConfirmOpen())
                {
                    // Prompt active — wait for user to dismiss before closing.
                    return;
                }
                countDownTimer.IsEnabled = false;
                this.RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
            }
        }

        /// <summary>
        /// Fire-and-forget handler that copies parameters into properties in a fixed order.
        /// Transaction must be read before SelectedExchangeRate, because the change calculation
        /// uses it.
        /// </summary>
        public async void OnDialogOpened(IDialogParameters parameters)
        {
            Log.Information($"{MethodBase.GetCurrentMethod().Name} { this.GetType().Name }\n");

            try
            {

                if (parameters.ContainsKey("Title"))
                {
                    this.Title = parameters.GetValue<string>("Title");
                }
                if (parameters.ContainsKey("isKioskMode"))
                {
                    this.isKioskMode = parameters.GetValue<bool>("isKioskMode");
                }
                if (parameters.ContainsKey("isKioskModeForSale"))
                {
                    this.isKioskModeForSale = parameters.GetValue<bool>("isKioskModeForSale");
                }
                // Must come before the preview and timeout settings are read from SolveNorettings
                // below.
                SolveNorettings = Helper.Utility.Instance.SolveNorettings;
                // Writes the backing field directly and raises the change notification, so the
                // view updates without the setter saving the value back to SQLite.
                _isEnablePreviewBeforePrint = SolveNorettings.ExtraSettingsObj.isEnablePreviewBeforePrint;
                RaisePropertyChanged(nameof(isEnablePreviewBeforePrint));
                if (parameters.ContainsKey("Description"))
                {
                    this.Description = parameters.GetValue<string>("Description");
                }
                if (parameters.ContainsKey("TransactionDataOnBill"))
                {
                    this.Transaction = parameters.GetValue<TransactionData>("TransactionDataOnBill");
                }
                if (parameters.ContainsKey("SelectedExchangeRate"))
                {
                    SelectedExchangeRate = parameters.GetValue<ExchangeRateData>("SelectedExchangeRate");
                    if (SelectedExchangeRate != null)
                    {
                        // The transaction total with its rounding amount and the paid amount are
                        // converted with the selected rate. The change is rounded to 2 decimals
                        // away from zero, so 0.125 becomes 0.13, then formatted with the rate's
                        // abbreviation and prefixed with its symbol.
                        var totalTHB = Transaction.grand_total.Addition(Transaction.rounding_amount).Multiply(SelectedExchangeRate.rate);
                        var paidTHB = Transaction.paid.Multiply(SelectedExchangeRate.rate);
                        var changeTHB = Math.Round(paidTHB.Subtract(totalTHB), 2, MidpointRounding.AwayFromZero);
                        var s = new NumpadToCurrencyForExchangeRateConverter().Convert(changeTHB.ToString(), abbreviation: SelectedExchangeRate.abbreviation);
                        this.CurrencyChange = $"{SelectedExchangeRate.symbol}{s}";
                    }
                }
                if (parameters.ContainsKey("ShowPrintReceiptDeliveryButton"))
                {
                    this.isShowReceiptDeliveryButton = parameters.GetValue<bool>("ShowPrintReceiptDeliveryButton");
                }
                if (parameters.ContainsKey("ShowPreviewFirstButton"))
                {
                    this.isShowPreviewFirstButton = parameters.GetValue<bool>("ShowPreviewFirstButton");
                }
                if (parameters.ContainsKey("ShowPreviewSecondButton"))
                {
                    this.isShowPreviewSecondButton = parameters.GetValue<bool>("ShowPreviewSecondButton");
                }
                if (parameters.ContainsKey("ShowPrintReceiptButton"))
                {
                    this.isShowPrintReceiptButton = parameters.GetValue<bool>("ShowPrintReceiptButton");
                }
                if (parameters.ContainsKey("ShowDeliveryButton"))
                {
                    this.isShowDeliveryButton = parameters.GetValue<bool>("ShowDeliveryButton");
                }
                if (parameters.ContainsKey("HideTitleChange"))
                {
                    this.hideTitleChange = parameters.GetValue<bool>("HideTitleChange");
                }
                if (parameters.ContainsKey("ShowPrintReceiptReturnButton"))
                {
                    this.isShowPrintReceiptReturnButton = parameters.GetValue<bool>("ShowPrintReceiptReturnButton");
                }
                if (parameters.ContainsKey("TextPreviewFirstButton"))
                {
                    this.TextPreviewFirstButton = parameters.GetValue<string>("TextPreviewFirstButton");
                }

                if (parameters.ContainsKey("TextPreviewSecondButton"))
                {
                    this.TextPreviewSecondButton = parameters.GetValue<string>("TextPreviewSecondButton");
                }

                if (parameters.ContainsKey("PreviewFirstButtonType"))
                {
                    this.PreviewFirstButtonType = parameters.GetValue<PreviewPageType>("PreviewFirstButtonType");
                }

                if (parameters.ContainsKey("PreviewSecondButtonType"))
                {
                    this.PreviewSecondButtonType = parameters.GetValue<PreviewPageType>("PreviewSecondButtonType");
                }

                if (parameters.ContainsKey("NavigatedFrom"))
                {
                    this.NavigatedFrom = parameters.GetValue<string>("NavigatedFrom");
                }

                if (parameters.ContainsKey("TaxInvoice"))
                {
                    this.TaxInvoice = parameters.GetValue<TaxInvoice>("TaxInvoice");
                }

                if (parameters.ContainsKey("DeliveryInvoice"))
                {
                    this.DeliveryInvoice = parameters.GetValue<DeliveryInvoice>("DeliveryInvoice");

                }

                if (parameters.ContainsKey("ReceiptInvoice"))
                {
                    this.ReceiptInvoice = parameters.GetValue<ReceiptInvoice>("ReceiptInvoice");
                }
                if (parameters.ContainsKey("QueueNumber"))
                {
                    this.QueueNumber = parameters.GetValue<int>("QueueNumber");
                }
                if (parameters.ContainsKey("ReferenceId"))
                {
                    this.ReferenceId = parameters.GetValue<string>("ReferenceId");
                }
                if (parameters.ContainsKey("EnableCountDownTimer"))
                {
                    this.isEnableCountDownTimer = parameters.GetValue<bool>("EnableCountDownTimer");

                    if (this.isEnableCountDownTimer)
                    {
                        // This assignment goes through the setter, which writes the loaded flag
                        // back to SQLite and resets TIME as well. Both paths compute the same
                        // timeout, so their relative order does not change the result.
                        this.isEnableCloseTransactionSuccessAuto = SolveNorettings.isEnableCloseTransactionSuccessAuto;

                        // Countdown timer
                        if (isEnableCloseTransactionSuccessAuto)
                        {
                            if (double.TryParse(SolveNorettings.TimeoutCloseSuccessDialog, out double timer))
                            {
                                TIME = TimeSpan.FromSeconds(timer);
                                CountdownTimer = $"{timer}";
                            }
                            else
                            {
                                TIME = TimeSpan.FromSeconds(5);
                                CountdownTimer = "5";
                            }
                        }
                        // Creates the timer, running only when auto-close is on; in kiosk mode it
                        // is created even when auto-close is off.
                        DispatcherCountDownTimer(isEnableCloseTransactionSuccessAuto);
                    }
                }

                if (parameters.ContainsKey("ShopSetting"))
                {
                    ShopSetting = parameters.GetValue<Shop>("ShopSetting");
                }

                // Reached only when every step above succeeded.
                SendTrackNavigateAnlytics();

            }
            catch (Exception ex)
            {
                await Task.Delay(300); // Waiting until the parent view finish render
                // Any exception stops the remaining parameter reads, so properties after the
                // failing step keep their previous values.
                ShowAlertDialog("DialogConfirmErrorCommonTitle".Translate(), ex.Message);
            }
        }
    }
}
