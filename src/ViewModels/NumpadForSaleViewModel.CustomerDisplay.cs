/*
 * Drives the customer display and payment-tab behaviour of the sale numpad dialog. QR images are
 * rendered off the UI thread and handed back through the dispatcher, and each payment choice
 * becomes a PrintReceipt payload published on PrintReceiptSentEvent through the Prism event
 * aggregator. Display updates only run while Utility.Instance.isCustomerDisplayLCDStarted is set,
 * branch on the BankType string, and use an isClear flag to blank a panel instead of filling it.
 * Several publishes first send a closeDialog activity and then hand the payload to a debouncer
 * with a half-second interval. Tab switching resolves a live Beam charge or pending Kbank QR
 * first, then persists the new tab and clears panels owned by other tabs.
 */
#region

using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;
using solbeto.Services;

using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;

using Sentry;

using System;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Media.Imaging;

using ZXing;
using System.Net.Http;
using solbeto.DatabaseServices;
using Newtonsoft.Json;
using ZXing.Common;
using DialogHost = MaterialDesignThemes.Wpf.DialogHost;

#endregion

namespace solbeto.ViewModels
{
    public partial class NumpadForSaleViewModel : BindableBase, IDialogAware
    {
        #region Command

        /// <summary>
        /// Encodes the given text as a 300x300 QR code with no margin and no human-readable text
        /// (PureBarcode), then publishes it as QRCodeKbankImage. Any failure in encoding or image
        /// creation leaves QRCodeKbankImage null, and the exception is logged rather than rethrown.
        /// </summary>
        private async Task GenerateQRCodeKbank(string code)
        {
            try
            {
                // The BitmapImage is created before Task.Run, but it is only initialised inside
                // the dispatcher callback below, so every property set on it happens on the UI
                // thread.
                BitmapImage _tmpQRCodeImage = new BitmapImage();
                // Encoding and JPEG saving run on a thread-pool thread so the dialog stays
                // responsive while the bitmap is drawn.
                await Task.Run(() =>
                {
                    using (MemoryStream ms = new MemoryStream())
                    {
                        var qrCodeWriter = new BarcodeWriter
                        {
                            Format = BarcodeFormat.QR_CODE,
                            Options = new EncodingOptions
                            {
                                Height = 300,
                                Width = 300,
                                Margin = 0,
                                PureBarcode = true
                            }
                        };
                        using (var bitmap = qrCodeWriter.Write(code))
                        {
                            bitmap.Save(ms, ImageFormat.Jpeg);
                            // Rewinding is required because Save leaves the position at the end,
                            // and the BitmapImage reads the stream from its current position.
                            ms.Position = 0;
                        };
                        // Invoke is synchronous, so the MemoryStream is still open while EndInit
                        // reads it. The using block disposes it only after the UI thread has
                        // finished.
                        System.Windows.Application.Current.Dispatcher.Invoke((Action)(() =>
                        {
                            _tmpQRCodeImage.BeginInit();
                            _tmpQRCodeImage.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                            // OnLoad makes EndInit copy all pixel data right away, which is what
                            // allows the stream to be disposed once Invoke returns.
                            _tmpQRCodeImage.CacheOption = BitmapCacheOption.OnLoad;
                            _tmpQRCodeImage.UriSource = null;
                            _tmpQRCodeImage.StreamSource = ms;
                            _tmpQRCodeImage.EndInit();
                            QRCodeKbankImage = _tmpQRCodeImage;
                        }));
                    }
                });
            }
            catch (Exception ex)
            {
                QRCodeKbankImage = null;
                _logError.Error(ex, ex.Message);
            }
        }

        #region Methods

        /// <summary>
        /// Selecting a bank account recomputes the QR code and refreshes the customer display for
        /// the current BankType.
        /// </summary>
        private void OnBankAccountSelection()
        {
            HandleGenerateQRCodePromtPay();
        }

        /// <summary>
        /// Routes on BankType. A missing BankType or account blanks both display panels. "Transfer"
        /// shows the account image and may print it. "QRCodePromtPay" builds and shows a PromptPay
        /// QR. Other BankType values only get the image reset that comes first.
        /// </summary>
        private async void HandleGenerateQRCodePromtPay()
        {
            // The old image is cleared first, so a stale QR is never shown while a new one is
            // built or when building is skipped.
            QRCodePromtPayImage = null;

            if (BankType == null || SelectedBankAccount == null)
            {
                OnShowBankAccountImageInCustomerDisplay(true);
                OnShowPromptPayInCustomerDisplay(true);
                PublishSOLVENORhowCloseDialogActivity();
                return;
            }

            // Transfer
            if (BankType != null && BankType.Equals("Transfer"))
            {
                OnShowPromptPayInCustomerDisplay(true);
                OnShowBankAccountImageInCustomerDisplay(false);

                PublishSOLVENORhowCloseDialogActivity();
                // The bank-account print is only published when the account has QR enabled and a
                // non-blank image. Its amount comes from DisplayBankNumber, not DisplayNumber.
                if (SelectedBankAccount.qr_code_enabled && !string.IsNullOrWhiteSpace(SelectedBankAccount.image))
                {
                    printPromptPayDT.Debounce(() =>
                    {
                        var printData = new PrintReceipt()
                        {
                            transaction = null,
                            type = PrintReceiptType.SOLVENORhowBankAccount,
                            solveNorhowPromptPay = new SOLVENORhowPromptPay()
                            {
                                amount = double.Parse(DisplayBankNumber)
                            },
                            promptPayData = new PromptPayData
                            {
                                bankAccount = SelectedBankAccount
                            }
                        };
                        _ea.GetEvent<PrintReceiptSentEvent>().Publish(printData);
                    }, TimeSpan.FromSeconds(0.5), false);
                }
            }
            // QRCodePromtPay
            else if ((BankType != null && BankType.Equals("QRCodePromtPay")))
            {
                // With an empty prompt_pay_number no code is built, yet the panels below are still
                // refreshed, so the PromptPay panel receives the null image set at the top.
                if (!string.IsNullOrEmpty(SelectedBankAccount.prompt_pay_number))
                {
                    double amt = double.Parse(DisplayNumber);
                    // Dashes are stripped before formatting, so "081-234-5678" becomes
                    // "0812345678".
                    string value = SelectedBankAccount.prompt_pay_number.Replace("-", "");
                    string code = Utility.Instance.GetQRCodePromtpayFormat(value, amt);
                    // A blank code returns early, which also skips the display refresh at the end
                    // of the method.
                    if (string.IsNullOrWhiteSpace(code))
                    {
                        return;
                    }
                    await GenerateQRCodePromtPay(code);
                    PublishSOLVENORhowPromtPay(code, amt);
                }

                // The bank-account image is cleared before the PromptPay panel is filled, so only
                // one of the two panels is populated.
                OnShowBankAccountImageInCustomerDisplay(true);
                OnShowPromptPayInCustomerDisplay();
            }
        }

        /// <summary>
        /// Builds the closeDialog activity (version 1, interactive) and publishes it so the other
        /// side dismisses whatever dialog it is showing. Publishers below send it before each new
        /// payload.
        /// </summary>
        private void PublishSOLVENORhowCloseDialogActivity()
        {
            var publisData = new SolveNorhowActivityCloseDialog()
            {
                version = 1,
                interactive = true,
                activity = "closeDialog"
            };
            _ea.GetEvent<SOLVENORhowCloseDialogSentEvent>().Publish(publisData);
        }

        /// <summary>
        /// Sends closeDialog immediately, then passes the PromptPay payload (code and amount) to
        /// the showPromptPayDT debouncer with a 0.5 s interval.
        /// </summary>
        private void PublishSOLVENORhowPromtPay(string code, double amt)
        {
            PublishSOLVENORhowCloseDialogActivity();
            showPromtPayDT.Debounce(() =>
            {
                var printData = new PrintReceipt()
                {
                    transaction = null,
                    type = PrintReceiptType.SOLVENORhowPromptPay,
                    solveNorhowPromptPay = new SOLVENORhowPromptPay()
                    {
                        code = code,
                        amount = amt
                    }
                };
                _ea.GetEvent<PrintReceiptSentEvent>().Publish(printData);
            }, TimeSpan.FromSeconds(0.5), false);
        }

        /// <summary>
        /// Fills or blanks the bank-account image panel. isClear sends a null bankAccount. Nothing
        /// is published while the LCD display is not started, and exceptions are logged only.
        /// </summary>
        private void OnShowBankAccountImageInCustomerDisplay(bool isClear = false)
        {
            try
            {
                if (!Utility.Instance.isCustomerDisplayLCDStarted)
                {
                    return;
                }
                var promptPayData = new PromptPayData
                {
                    bankAccount = isClear ? null : SelectedBankAccount
                };
                PrintReceipt wsPrintData = new PrintReceipt()
                {
                    transaction = null,
                    type = PrintReceiptType.ShowBankAccountImageInCustomerDisplay,
                    promptPayData = promptPayData
                };
                _ea.GetEvent<PrintReceiptSentEvent>().Publish(wsPrintData);
            }
            catch (Exception e)
            {
                _logError.Error(e, e.Message);
            }
        }

        /// <summary>
        /// A null selection, or one whose image contains "ic_", gets only the closeDialog activity.
        /// Any other selection also schedules a debounced online-payment payload carrying the
        /// amount from DisplayNumber.
        /// </summary>
        private void PublishSOLVENORhowOnlinePayment()
        {
            if (SelectedOnlinePayment == null ||
                (SelectedOnlinePayment != null &&
                 SelectedOnlinePayment.image != null &&
                 SelectedOnlinePayment.image.Contains("ic_")))
            {
                PublishSOLVENORhowCloseDialogActivity();
                return;
            }
            PublishSOLVENORhowCloseDialogActivity();
            showOnlinePayDT.Debounce(() =>
            {
                var printData = new PrintReceipt()
                {
                    transaction = null,
                    type = PrintReceiptType.SOLVENORhowOnlinePayment,
                    solveNorhowPromptPay = new SOLVENORhowPromptPay()
                    {
                        amount = double.Parse(DisplayNumber)
                    },
                    promptPayData = new PromptPayData
                    {
                        onlinePayment = SelectedOnlinePayment
                    }
                };
                _ea.GetEvent<PrintReceiptSentEvent>().Publish(printData);
            }, TimeSpan.FromSeconds(0.5), false);
        }

        /// <summary>
        /// SHOW IMAGE (PromptPay/QRCodePromtPay/QRCodeKbank) IN CUSTOMER DISPLAY
        /// </summary>
        /// <param name="isClear">true if want to clear screen</param>
        private void OnShowPromptPayInCustomerDisplay(bool isClear = false)
        {
            try
            {
                if (!Utility.Instance.isCustomerDisplayLCDStarted)
                {
                    return;
                }
                if (BankType == null)
                {
                    return;
                }
                // For QRCodeBeam this method only handles clearing. A non-clear call for Beam
                // publishes nothing from here.
                if (BankType.Equals("QRCodeBeam"))
                {
                    if (isClear)
                    {
                        ClearBeamQrFromCustomerDisplay();
                    }
                }
                else if (BankType.Equals("QRCodeKbank"))
                {
                    // The partner txn uid is read once into a local, so the timestamp parse below
                    // uses the same value that was tested for blank.
                    string tmpTxnUid = Utility.Instance.latestKbankPartnerTxnUid;
                    // The merchant name is sent even on clear. isLoadingQRCodeKbank is true while
                    // QRCodeKbankImage is still null, which lets the display show a loading state
                    // before GenerateQRCodeKbank finishes.
                    var promptPayData = new PromptPayData
                    {
                        promptPayAmt = isClear ? 0 : double.Parse(DisplayNumber),
                        promptPayBitmap = isClear ? null : QRCodeKbankImage,
                        qrcodeType = isClear ? null : BankType,
                        kbankAccountName = MerchantAccountName,
                        isLoadingQRCodeKbank = QRCodeKbankImage == null
                    };
                    if (!string.IsNullOrWhiteSpace(tmpTxnUid))
                    {
                        // The text after the first underscore is parsed as the QR creation time. A
                        // uid without an underscore, or with an unparsable segment, throws, and
                        // the catch below logs it without publishing anything.
                        string createAQRAtStr = tmpTxnUid.Split('_')[1];
                        promptPayData.qrcodeCreateAt = DateTime.Parse(createAQRAtStr);
                    }
                    PrintReceipt wsPrintData = new PrintReceipt()
                    {
                        transaction = null,
                        type = PrintReceiptType.ShowPromptPayInCustomerDisplay,
                        promptPayData = promptPayData
                    };
                    _ea.GetEvent<PrintReceiptSentEvent>().Publish(wsPrintData);
                }
                else if (BankType.Equals("QRCodePromtPay"))
                {

                    var promptPayData = new PromptPayData
                    {
                        promptPayAmt = isClear ? 0 : double.Parse(DisplayNumber),
                        promptPayBitmap = isClear ? null : QRCodePromtPayImage,
                        qrcodeType = isClear ? null : BankType
                    };
                    PrintReceipt wsPrintData = new PrintReceipt()
                    {
                        transaction = null,
                        type = PrintReceiptType.ShowPromptPayInCustomerDisplay,
                        promptPayData = promptPayData
                    };
                    _ea.GetEvent<PrintReceiptSentEvent>().Publish(wsPrintData);
                }
                else if (BankType.Equals("Transfer"))
                {
                    var promptPayData = new PromptPayData()
                    {
                        promptPayAmt = 0,
                        promptPayBitmap = null,
                        qrcodeType = null
                    };
                    PrintReceipt wsPrintData = new PrintReceipt()
                    {
                        transaction = null,
                        type = PrintReceiptType.ShowPromptPayInCustomerDisplay,
                        promptPayData = promptPayData
                    };
                    _ea.GetEvent<PrintReceiptSentEvent>().Publish(wsPrintData);
                }
            }
            catch (Exception e)
            {
                _logError.Error(e, e.Message);
            }
        }

        /// <summary>
        /// Fills or blanks the online-payment QR panel with SelectedOnlinePayment. The behaviour
        /// matches the bank-account variant: it is skipped when the LCD is not started, and
        /// exceptions are logged.
        /// </summary>
        private void OnShowQRCODEInCustomerDisplay(bool isClear = false)
        {
            try
            {
                if (!Utility.Instance.isCustomerDisplayLCDStarted)
                {
                    return;
                }
                var promptPayData = new PromptPayData
                {
                    onlinePayment = isClear ? null : SelectedOnlinePayment
                };
                PrintReceipt wsPrintData = new PrintReceipt()
                {
                    transaction = null,
                    type = PrintReceiptType.ShowQRCODEInCustomerDisplay,
                    promptPayData = promptPayData
                };
                _ea.GetEvent<PrintReceiptSentEvent>().Publish(wsPrintData);
            }
            catch (Exception e)
            {
                _logError.Error(e, e.Message);
            }
        }

        /// <summary>
        /// Sends the current QR to be printed. The bitmap is the Kbank image when BankType is
        /// "QRCodeKbank" and the PromptPay image otherwise, and the Kbank uid segment after the
        /// first underscore is attached. Failures, including a null BankType or a non-numeric
        /// DisplayNumber, are logged and shown in an alert.
        /// </summary>
        private void OnPrintPromptPayCommand()
        {
            try
            {
                var promptPayData = new PromptPayData
                {
                    promptPayAmt = double.Parse(DisplayNumber),
                    promptPayBitmap = BankType.Equals("QRCodeKbank") ? QRCodeKbankImage : QRCodePromtPayImage,
                    qrcodeType = BankType,
                    partnerTxnUid = BankType.Equals("QRCodeKbank") ? Utility.Instance.latestKbankPartnerTxnUid.Split('_')[1] : "",
                };
                PrintReceipt wsPrintData = new PrintReceipt()
                {
                    transaction = null,
                    type = PrintReceiptType.PromptPay,
                    promptPayData = promptPayData
                };
                _ea.GetEvent<PrintReceiptSentEvent>().Publish(wsPrintData);
            }
            catch (Exception e)
            {
                _logError.Error(e, e.Message);
                ShowAlertDialog("DialogConfirmErrorCommonTitle".Translate(), e.Message);
            }
        }

        /// <summary>
        /// Same payload as the print command, published with the DownloadPromptPay type, and errors
        /// are handled the same way.
        /// </summary>
        private void OnDownloadQRCodeImageCommand()
        {
            try
            {
                var promptPayData = new PromptPayData
                {
                    promptPayAmt = double.Parse(DisplayNumber),
                    promptPayBitmap = BankType.Equals("QRCodeKbank") ? QRCodeKbankImage : QRCodePromtPayImage,
                    qrcodeType = BankType,
                    partnerTxnUid = BankType.Equals("QRCodeKbank") ? Utility.Instance.latestKbankPartnerTxnUid.Split('_')[1] : "",
                };
                PrintReceipt wsPrintData = new PrintReceipt()
                {
                    transaction = null,
                    type = PrintReceiptType.DownloadPromptPay,
                    promptPayData = promptPayData
                };
                _ea.GetEvent<PrintReceiptSentEvent>().Publish(wsPrintData);
            }
            catch (Exception e)
            {
                _logError.Error(e, e.Message);
                ShowAlertDialog("DialogConfirmErrorCommonTitle".Translate(), e.Message);
            }
        }
        #endregion
        #endregion

        /// <summary>
        /// SetProperty stores the value and raises PropertyChanged only when it differs from the
        /// current one.
        /// </summary>
        public DialogResult LatestDialogResult
        {
            get => _latestDialogResult;
            set => SetProperty(ref _latestDialogResult, value);
        }

        /// <summary>If a Beam QR charge is still live, ask before continuing.
        /// Returns true to proceed.</summary>
        private async Task<bool> ReleaseBeamQrIfLiveAsync()
        {
            // With no Beam QR or no live charge this returns true at once. Otherwise the caller
            // proceeds only if ConfirmAndReleaseBeamQrAsync returns true.
            if (BeamQr == null || !BeamQr.HasLiveCharge) return true;
            return await ConfirmAndReleaseBeamQrAsync();
        }

        /// <summary>
        /// Closes the numpad with ButtonResult.Ignore and AddMoreInfoType "Member", passing the
        /// current tab index so the caller can reopen on the same tab. A declined Beam release
        /// aborts before anything is logged or closed.
        /// </summary>
        private async void OnAddMemberCommand()
        {
            if (!await ReleaseBeamQrIfLiveAsync()) return;
            _log.Information("Numpad Dialog Choose member");
            var parameters = new DialogParameters();
            parameters.Add("AddMoreInfoType", "Member");
            parameters.Add("currentNumpadIndex", SelectedPaymentType);
            var res = new DialogResult(ButtonResult.Ignore, parameters);
            // The result is stored in LatestDialogResult before RequestClose fires, so it is
            // already set when the close is handled.
            LatestDialogResult = res;
            RequestClose?.Invoke(new DialogResult(ButtonResult.Ignore, parameters));
        }

        /// <summary>
        /// Same flow as the member command, with AddMoreInfoType "Note"; here the stored result
        /// object is also the one passed to RequestClose.
        /// </summary>
        private async void OnAddNoteReceiptCommand()
        {
            if (!await ReleaseBeamQrIfLiveAsync()) return;
            _log.Information("Numpad Dialog Add note");
            var parameters = new DialogParameters();
            parameters.Add("AddMoreInfoType", "Note");
            parameters.Add("currentNumpadIndex", SelectedPaymentType);
            var res = new DialogResult(ButtonResult.Ignore, parameters);
            LatestDialogResult = res;
            RequestClose?.Invoke(res);
        }

        /// <summary>
        /// Opens the currency converter with NetTotal and, only on OK, applies the returned rate,
        /// symbol, flag image and amounts. Any other result leaves state unchanged.
        /// </summary>
        private void OnCurrencyExchangeConverterCommand()
        {
            DialogParameters optionsDialogParameters = new DialogParameters();
            optionsDialogParameters.Add("NetTotal", NetTotal);
            _dialogService.ShowDialogSafe("CurrencyExchangeConverterView", optionsDialogParameters, r =>
            {
                if (r.Result == ButtonResult.OK)
                {
                    ExchangeRatePaid = r.Parameters.GetValue<double>("ExchangeRatePaid");
                    SelectedExchangeRate = r.Parameters.GetValue<ExchangeRateData>("SelectedExchangeRate");
                    var isFull = r.Parameters.GetValue<bool>("isFull");
                    ExchangeRateSymbol = SelectedExchangeRate.symbol;
                    ExchangeRateImage =
                        $"pack://application:,,,/OBLAREX;component/Images/exchange_logo/{SelectedExchangeRate.abbreviation}.png";
                    // isNewTotalPaid records whether the converter returned a replacement total,
                    // and that replacement is rounded with the configured rounding rule before it
                    // becomes NetTotal.
                    isNewTotalPaid = r.Parameters.ContainsKey("NewTotalPaid");
                    if (r.Parameters.ContainsKey("NewTotalPaid"))
                    {
                        var newTotalPaid = r.Parameters.GetValue<double>("NewTotalPaid");
                        NetTotal = Utility.Instance.AdjustRoundingNumber(newTotalPaid, SolveNorettings.RoundingRule,
                            SolveNorettings.RoundingRuleValue);
                    }

                    // When isFull is true, the amount entered is the whole (possibly just
                    // replaced) NetTotal. Otherwise it is derived from ExchangeRatePaid and the
                    // selected rate. In both cases the result is rounded to two decimals away from
                    // zero, so 10.125 becomes 10.13.
                    if (isFull)
                    {
                        var num = Utility.Instance.AdjustRoundingNumber(NetTotal, SolveNorettings.RoundingRule,
                            SolveNorettings.RoundingRuleValue);
                        tempNumber = Math.Round(num, 2, MidpointRounding.AwayFromZero);
                    }
                    else
                    {
                        var num = Utility.Instance.AdjustRoundingNumber(
                            ExchangeRatePaid.Divide(SelectedExchangeRate.rate), SolveNorettings.RoundingRule,
                            SolveNorettings.RoundingRuleValue);
                        tempNumber = Math.Round(num.ToDouble(), 2, MidpointRounding.AwayFromZero);
                    }

                    // The numpad value and the displayed number are set to the same string, so
                    // later double.Parse(DisplayNumber) calls see the converted amount.
                    ValueNumpad = tempNumber.ToString();
                    DisplayNumber = ValueNumpad;
                }
            });
        }

        /// <summary>
        /// Switches payment tabs from a string index. A non-integer index is ignored. Each guard
        /// below can cancel the switch, and every path that goes ahead ends in
        /// HandleSelectedPaymentType.
        /// </summary>
        private async void OnSelectedTabs(string index)
        {
            var tryParse = int.TryParse(index, out var tabIndex);
            if (!tryParse)
            {
                return;
            }
            // Let the user release a live Beam QR charge before switching tabs.
            if (tabIndex != SelectedPaymentType && BeamQr != null && BeamQr.HasLiveCharge)
            {
                if (!await ConfirmAndReleaseBeamQrAsync())
                {
                    return;
                }
            }
            // Tab 6 returns without switching when EDC is enabled but the package lacks
            // edc_enable; a confirmed dialog only opens the upgrade URL. This branch does not run
            // the Kbank QR check below.
            if (tabIndex == 6)
            {
                if (isEnableEDC && PackageBalance != null && !PackageBalance.package_info.edc_enable)
                {
                    await Utility.Instance.ShowLimitPackageDialogAsync(
                        "กรุณาอัพเกรดแพคเกจ เพื่อใช้งานความสามารถ เครื่องรูดบัตร EDC",
                        "อัพเกรดแพคเกจ", NUMPAD_FOR_SALE_DIALOG_HOST,
                        (result) =>
                        {
                            if (result)
                            {
                                Utility.OpenUrl("https://upgrade.example/core/package");
                            }
                        });
                    return;
                }

                await HandleSelectedPaymentType(index, tabIndex);
            }
            else if (!string.IsNullOrWhiteSpace(LatestKbankQRCode) && !CanCloseDialogForQRKbank)
            {
                string message = "เมื่อเปลี่ยนช่องทางชำระเงิน จะยกเลิกการสร้าง คิวอาร์ (กสิกร) ปัจจุบัน";
                await Utility.Instance.ShowConfirmDialogAsync("เปลี่ยนช่องทางชำระเงิน",
                    message, "ยืนยัน", "ยกเลิก", NUMPAD_FOR_SALE_DIALOG_HOST, async result =>
                    {
                        if (result)
                        {
                            try
                            {
                                string tmpTxnUid = Utility.Instance.latestKbankPartnerTxnUid;
                                _log.Information(
                                    $"QR API Close Dialog => totalPaid: {ValueNumpad}, partnerTxnUid: {tmpTxnUid}");
                                // The remote cancel is only tried when a uid exists. A failure is
                                // logged, but the cache is still cleared and the switch still
                                // happens.
                                if (!string.IsNullOrWhiteSpace(tmpTxnUid))
                                {
                                    await _repository.CancelQRCodeKbank(tmpTxnUid);
                                }
                            }
                            catch (Exception ex)
                            {
                                _log.Information(
                                    $"QR API Close Dialog Error => msg: {ex.Message}, totalPaid: {ValueNumpad}, partnerTxnUid: {Utility.Instance.latestKbankPartnerTxnUid}");
                                _logError.Error(ex, ex.Message);
                            }

                            ClearCacheQRCodeKbank(true);
                            await HandleSelectedPaymentType(index, tabIndex);
                        }
                    });
            }
            else
            {
                await HandleSelectedPaymentType(index, tabIndex);
            }
        }

        /// <summary>
        /// Applies a tab change: resets CreditEnable when the tab actually changes, persists the
        /// index, then blanks customer-display panels owned by other tabs.
        /// </summary>
        private async Task HandleSelectedPaymentType(string index, int tabIndex)
        {
            if (tabIndex != SelectedPaymentType)
            {
                // reset
                CreditEnable?.Reset();
            }

            SelectedPaymentType = tabIndex;
            if (SolveNorettings != null)
            {
                SolveNorettings.LastSelectedTabIndex = index;
                Utility.Instance.SolveNorettings = SolveNorettings;
                // The index is saved in three places: the settings object, the Utility singleton
                // copy, and the LastSelectedTabIndex SQLite field.
                await SQLiteHelper.Instance.UpdateField("LastSelectedTabIndex", index);
            }

            // Tab 1 owns the PromptPay and bank-account panels and tab 2 owns the online-payment
            // QR panel; leaving them clears those panels. With both checks, any tab other than 1
            // or 2 clears all three.
            if (tabIndex != 1)
            {
                OnShowPromptPayInCustomerDisplay(true);
                OnShowBankAccountImageInCustomerDisplay(true);
            }

            if (tabIndex != 2)
            {
                OnShowQRCODEInCustomerDisplay(true);
            }
        }

        /// <summary>
        /// Decides whether the current tab's payment can be confirmed. Each case checks only the
        /// selections that tab needs, and any tab number without a case falls to the member check.
        /// </summary>
        private bool OnCanExecute()
        {
            switch (SelectedPaymentType)
            {
                case 0:
                    // Cash
                    return true;
                case 1:
                    // BankTransfer
                    if (BankType == null)
                    {
                        return false;
                    }

                    // A Kbank QR payment needs a merchant id, a live partner txn uid and an
                    // unexpired code.
                    if (BankType.Equals("QRCodeKbank"))
                    {
                        return !String.IsNullOrWhiteSpace(MerchantId) &&
                            !String.IsNullOrWhiteSpace(Utility.Instance.latestKbankPartnerTxnUid) &&
                            !isQRCodeKbankExpire;
                    }

                    if (BankType.Equals("QRCodeBeam"))
                    {
                        return BeamQr != null && BeamQrAvailable;
                    }

                    // Other bank types need a real account (an _id of "-1" is rejected) and a
                    // non-blank SelectedDate.
                    return SelectedBankAccount != null && !SelectedBankAccount._id.Equals("-1") &&
                           !string.IsNullOrWhiteSpace(SelectedDate);
                case 2:
                    // OnlinePament
                    if (isMixOnlinePayment)
                    {
                        if (OnlinePaymentSegmentList.Count == 0)
                        {
                            return false;
                        }

                        var sumSegPrice = OnlinePaymentSegmentList.Sum(s => s.price);
                        // Mixed online payment passes when the segment prices cover NetTotal
                        // within 0.0001. With NetTotal 100 and segments 60 and 39.99995 the sum is
                        // 99.99995, which is at least 99.9999, so it passes.
                        return sumSegPrice >= NetTotal - 0.0001;
                    }

                    return SelectedOnlinePayment != null && !SelectedOnlinePayment._id.Equals("-1");
                case 5:
                    // FoodDeliveryTab
                    return SelectedFoodDelivery != null;
                case 3:
                    // BankTab
                    return SelectedBank != null && !SelectedBank._id.Equals("-1");
                case 4:
                    // CreditTab
                    if (isEnableAvoidVat)
                    {
                        return false;
                    }

                    var memberResult = CheckMember();
                    var isCheckMembCredit = (memberResult != (int)MemberResult.NoMember &&
                                             memberResult != (int)MemberResult.MemberCardInvalid);
                    return isCheckMembCredit;
                case 6:
                    // EDC
                    return true;
                case 8:
                    // ExtraEDC
                    if (SelectedEDCPayment == null) return false;
                    // For an EDC payment of type "credit_debit" a card must also be chosen; other
                    // EDC types only need the payment itself.
                    if ("credit_debit".Equals(SelectedEDCPayment.type))
                    {
                        return SelectedCreditCard != null;
                    }

                    return true;
                default:
                    // MemberTab
                    return SelectedMember != null;
            }
        }

        /**
         * AddMore
         */
        private void OnToggleViewMoreQRCode() { isAddMoreView = !isAddMoreView; }

        /// <summary>
        /// Keyboard input only affects the cash tab (0). Backspace and Delete remove a digit, the
        /// digits 0 to 9 and '.' are forwarded to OnClickNumpad, and any other key is ignored.
        /// </summary>
        private void KeyDownEventHandler(KeyEventArgs e)
        {
            if (SelectedPaymentType == 0)
            {
                // Backspace or Del
                if (e.Key == Key.Back || e.Key == Key.Delete)
                {
                    OnRemoveNumpad();
                }
                else
                {
                    // Number
                    char key = InputKey.GetCharFromKey(e.Key);
                    switch (key)
                    {
                        case '1':
                        case '2':
                        case '3':
                        case '4':
                        case '5':
                        case '6':
                        case '7':
                        case '8':
                        case '9':
                        case '0':
                        case '.':
                            OnClickNumpad(InputKey.GetCharFromKey(e.Key).ToString());
                            break;
                    }
                }
            }
        }
    }
}
