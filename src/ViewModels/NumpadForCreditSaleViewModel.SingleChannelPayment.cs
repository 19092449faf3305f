/*
 * Handles the single-channel submit of the credit-sale numpad dialog. The cashier's chosen channel
 * becomes a SegmentDetail, which is returned through the dialog result, or the submit starts an
 * EDC sale, a Beam sale or a KBank QR inquiry whose result arrives later. Beam QR callbacks update
 * the customer display and, once paid, close the dialog or hold the charge, depending on
 * isAllowMultipleChannel. ValueNumpad is the shared amount string: the numpad, quick-price and
 * clear handlers edit it, and the submit paths parse it. isExactPaid and tempNumber track whether
 * the amount came from the Full key or from summed quick prices.
 */
using solbeto.Events;
using solbeto.EDCLib.Helper;
using solbeto.EDCLib.Model.Enum;
using solbeto.EDCLib.Services;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;
using solbeto.Services;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace solbeto.ViewModels
{
    public partial class NumpadForCreditSaleViewModel : BindableBase, IDialogAware
    {
        private void OnSubmitSingleChannelPayment()
        {
            try
            {
                // The balance comes from Utility's AdjustRoundingNumber, applied to TotalPaid with
                // the store's rounding rule and value and the flag false.
                var TotalBalanceWithoutRounding = Utility.Instance.AdjustRoundingNumber(TotalPaid, SolveNorettings.RoundingRule, SolveNorettings.RoundingRuleValue, false);
                // In multiple mode the typed amount must cover the balance before anything is
                // built. In single mode the amount check is skipped.
                if (isMultiplePay)
                {
                    string numpad = GetCurrentValueNumpad();
                    // A blank numpad counts as 0, so the check fails unless the balance rounds to
                    // 0 or less.
                    double data = !string.IsNullOrWhiteSpace(numpad) ? double.Parse(numpad) : 0;
                    // Both sides are rounded to two decimals before comparing. For example, a
                    // typed 150 against a balance of 149.999 compares 150.00 with 150.00 and
                    // counts as full payment.
                    isFullPayment = Math.Round(data, 2, MidpointRounding.AwayFromZero) >= Math.Round(TotalBalanceWithoutRounding, 2, MidpointRounding.AwayFromZero);
                    if (isFullPayment)
                    {
                        HandleSubmitSingleChannelPayment();
                        return;
                    }
                    // An amount that is too small shows an alert and returns without building any
                    // segment.
                    ShowAlertDialog("ยอดเงินชำระไม่เพียงพอ", "");
                    return;
                }
                HandleSubmitSingleChannelPayment();
            }
            catch (Exception ex)
            {
                // Any exception thrown during the submit, including the FormatException from
                // double.Parse or DateTime.Parse below, also clears the EDC in-progress flag. A
                // later submit is therefore not ignored as a duplicate.
                _edcSaleInProgress = false;
                _logError.Error(ex, ex.Message);
                ShowAlertDialog("DialogConfirmErrorCommonTitle".Translate(), ex.Message);
            }
        }
        /// <summary>
        /// Builds the dialog parameters for the selected channel, then either closes the dialog
        /// with them or leaves it open for an asynchronous channel (EDC or KBank QR). The result is
        /// sent to analytics at the end, except on the early returns.
        /// </summary>
        private void HandleSubmitSingleChannelPayment()
        {
            // A true result from CheckValidateSubmit stops the submit before any state is touched.
            if (CheckValidateSubmit())
            {
                return;
            }

            // Segments is reset on every submit that passes validation, so segments from an
            // earlier attempt are not reused.
            Segments = new List<SegmentDetail>();
            // On a credit sale a zero or negative total shows the alert and stops here; other
            // sales continue to the payment switch, as in the mixed payment.
            if (isSellOnCredit && GetTotalPaymentValue() <= 0)
            {
                ShowAlertDialog("ยอดเงินชำระต้องมากกว่า 0", "");
                return;
            }

            // Each case adds either a single "SegmentDetail" or a "SegmentDetailMulti" list. The
            // shared keys are added after the switch.
            var paras = new DialogParameters();
            // Only the mixed online branch sets this back to true.
            isMultiPaymentChannel = false;
            string method;
            switch (SelectedPaymentType)
            {
                // Cash
                case 0:
                    method = "Cash";
                    // Cash is pay_type 1, with the price parsed from ValueNumpad.
                    SegmentDetail renderSegment = new SegmentDetail()
                    {
                        pay_type = 1,
                        price = double.Parse(ValueNumpad)
                    };
                    paras.Add("SegmentDetail", renderSegment);
                    break;
                // Bank (Transfer / PromptPay / QR)
                case 1:
                    // A BankType that matches none of the branches leaves method empty and adds no
                    // SegmentDetail.
                    method = "";
                    if (BankType.Equals("Transfer"))
                    {
                        method = "Transfer";
                        // Formatting to yyyy-MM-dd and parsing again drops any time of day carried
                        // in SelectedDate, so only the picked hour and minute are added. An empty
                        // or unparsable SelectedDate throws here.
                        DateTime bankDateTime = DateTime.Parse(SelectedDate);
                        var bankUtcTimeCreatedDate = bankDateTime.ToString("yyyy-MM-dd");
                        bankDateTime = DateTime.Parse(bankUtcTimeCreatedDate);
                        // The entered hour is moved back seven hours before formatting with a
                        // literal Z suffix. For hour 10 and minute 30 the time part becomes 03:30;
                        // for hour 3 it becomes 20:00 on the previous day.
                        bankDateTime = bankDateTime.AddHours(SelectedHour - 7);
                        bankDateTime = bankDateTime.AddMinutes(SelectedMinute);
                        var utcTimeBank = bankDateTime.ToString("yyyy-MM-ddTHH:mm:ss.sssZ", new CultureInfo("en-US"));
                        // Only the id, account number and bank id of the selected account are
                        // copied into the segment's bank detail.
                        var bankDetail = new BankDetail()
                        {
                            _id = SelectedBankAccount._id,
                            account_number = SelectedBankAccount.account_number,
                            bank_id = SelectedBankAccount.bank_id
                        };
                        // Transfer is pay_type 3 and carries the timestamp, reference, note and
                        // the account id as bank_id.
                        var bankSegment = new SegmentDetail()
                        {
                            pay_type = 3,
                            price = double.Parse(ValueNumpad),
                            timestamp = utcTimeBank,
                            reference_number = ReferenceNumber,
                            note = Note,
                            bank_id = SelectedBankAccount._id,
                            bank_detail = bankDetail
                        };
                        paras.Add("SegmentDetail", bankSegment);
                    }
                    else if (BankType.Equals("QRCodePromtPay"))
                    {
                        method = "QRCodePromtPay";
                        // Same date and time handling as Transfer. The PromptPay QR segment
                        // differs only in pay_type 4.
                        DateTime qrPromtPayDateTime = DateTime.Parse(SelectedDate);
                        var qrPromtPayUtcDate = qrPromtPayDateTime.ToString("yyyy-MM-dd");
                        qrPromtPayDateTime = DateTime.Parse(qrPromtPayUtcDate);
                        qrPromtPayDateTime = qrPromtPayDateTime.AddHours(SelectedHour - 7);
                        qrPromtPayDateTime = qrPromtPayDateTime.AddMinutes(SelectedMinute);
                        var utcTimeQRPromtPay = qrPromtPayDateTime.ToString("yyyy-MM-ddTHH:mm:ss.sssZ", new CultureInfo("en-US"));
                        var qrPromtPayDetail = new BankDetail()
                        {
                            _id = SelectedBankAccount._id,
                            account_number = SelectedBankAccount.account_number,
                            bank_id = SelectedBankAccount.bank_id
                        };
                        var qrPromtPaySegment = new SegmentDetail()
                        {
                            pay_type = 4,
                            price = double.Parse(ValueNumpad),
                            timestamp = utcTimeQRPromtPay,
                            reference_number = ReferenceNumber,
                            note = Note,
                            bank_id = SelectedBankAccount._id,
                            bank_detail = qrPromtPayDetail
                        };
                        paras.Add("SegmentDetail", qrPromtPaySegment);
                    }
                    else if (BankType.Equals("QRCodeKbank"))
                    {
                        method = "QRCodeKbank";

                        // Inquiry runs only when both a merchant id and the latest KBank partner
                        // transaction uid are present. If either is blank, the QR is treated as
                        // expired, its cache is cleared and an alert is shown.
                        if(!string.IsNullOrWhiteSpace(MerchantId) && !string.IsNullOrWhiteSpace(Utility.Instance.latestKbankPartnerTxnUid))
                        {
                            HandleInquiryQRCodeKbank();
                        }
                        else
                        {
                            _log.Information("QR API Submit => Expire");
                            ClearCacheQRCodeKbank();
                            ShowAlertDialog("", "QR Code หมดอายุ");
                        }
                    }

                    break;
                // Online
                case 2:
                    method = "Online";
                    // In mixed online mode the list of online segments is sent instead of a single
                    // segment. ToList hands the dialog a new list, not the bound collection.
                    if (isMixOnlinePayment)
                    {
                        isMultiPaymentChannel = true;
                        paras.Add("SegmentDetailMulti", OnlinePaymentSegmentList.ToList());
                    }
                    else
                    {
                        // A single online payment is pay_type 6 and uses the same seven-hour date
                        // and time shift as the bank channels.
                        DateTime onlineDateTime = DateTime.Parse(SelectedDate);
                        var onlineUTCDate = onlineDateTime.ToString("yyyy-MM-dd");
                        onlineDateTime = DateTime.Parse(onlineUTCDate);
                        onlineDateTime = onlineDateTime.AddHours(SelectedHour - 7);
                        onlineDateTime = onlineDateTime.AddMinutes(SelectedMinute);
                        var utcTimeOnline = onlineDateTime.ToString("yyyy-MM-ddTHH:mm:ss.sssZ", new CultureInfo("en-US"));
                        var onlineSegment = new SegmentDetail()
                        {
                            pay_type = 6,
                            price = double.Parse(ValueNumpad),
                            timestamp = utcTimeOnline,
                            reference_number = ReferenceNumber,
                            note = Note,
                            online_pay_id = SelectedOnlinePayment._id,
                            online_pay_detail = SelectedOnlinePayment
                        };
                        paras.Add("SegmentDetail", onlineSegment);
                    }
                    break;
                // Credit or Debit
                case 3:
                    method = "CreditOrDebit";
                    // For cards the bank detail comes from SelectedBank (names, abbreviation,
                    // image), not from a bank account.
                    var crBankDetail = new BankDetail()
                    {
                        _id = SelectedBank._id,
                        name_th = SelectedBank.name_th,
                        name_en = SelectedBank.name_en,
                        abbreviation = SelectedBank.abbreviation,
                        image = SelectedBank.image
                    };
                    // Any CardType other than "Credit" is recorded as pay_type 5.
                    var crSegment = new SegmentDetail()
                    {
                        pay_type = CardType.Equals("Credit") ? 2 : 5,
                        price = double.Parse(ValueNumpad),
                        credit_type_id = SelectedCreditCard._id,
                        bank_id = SelectedBank._id,
                        last_4_digits = LastFourDigits,
                        trace_number = TraceNumber,
                        note = Note,
                        credit_detail = SelectedCreditCard,
                        bank_detail = crBankDetail
                    };
                    paras.Add("SegmentDetail", crSegment);
                    break;
                // FoodDelivery
                case 4:
                    method = "FoodDelivery";
                    // Food delivery is pay_type 12 with the same date and time shift, and it links
                    // the selected delivery provider.
                    DateTime fdDateTime = DateTime.Parse(SelectedDate);
                    var fdUtcTimeCreatedDate = fdDateTime.ToString("yyyy-MM-dd");
                    fdDateTime = DateTime.Parse(fdUtcTimeCreatedDate);
                    fdDateTime = fdDateTime.AddHours(SelectedHour - 7);
                    fdDateTime = fdDateTime.AddMinutes(SelectedMinute);
                    var utcTimeFoodDelivery = fdDateTime.ToString("yyyy-MM-ddTHH:mm:ss.sssZ", new CultureInfo("en-US"));
                    var fdSegment = new SegmentDetail()
                    {
                        pay_type = 12,
                        price = double.Parse(ValueNumpad),
                        timestamp = utcTimeFoodDelivery,
                        reference_number = ReferenceNumber,
                        note = Note,
                        food_delivery_id = SelectedFoodDelivery._id,
                        food_delivery_detail = SelectedFoodDelivery,

                    };
                    paras.Add("SegmentDetail", fdSegment);
                    break;
                case 5:
                    method = "EDC";

                    // The EDC sale needs both a connected terminal and a selected EDC payment.
                    // Otherwise an alert is shown, and the dialog still stays open because channel
                    // 5 never closes here.
                    if (isEDCConnected && SelectedEDCPayment != null)
                    {
                        // A second submit while a sale is running is logged and dropped. The early
                        // return also skips the analytics call.
                        if (_edcSaleInProgress)
                        {
                            _log.Information($"EDC SALE already in progress — ignore duplicate submit. CurrentRef: {EDCReferenceCode}");
                            return;
                        }
                        // The flag is set before any terminal call, so a repeated click during the
                        // send is caught by the check above.
                        _edcSaleInProgress = true;
                        _edcCloseConfirmedByUser = false;

                        // The amount is kept on the view model as well as being passed into the
                        // payload builders below.
                        EDCPaymentAmount = ToAmount(ValueNumpad);

                        // The provider is stored in both fields, and later calls in this path use
                        // them.
                        _activeEDCProvider = SelectedEDCPayment.provider;
                        edcProvider = _activeEDCProvider;

                        // Beam goes through ProcessBeamSale with a fixed model, and it starts none
                        // of the timeout timers used by the other providers.
                        if (_activeEDCProvider == ProviderType.BEAM)
                        {
                            edcModel = EDCModelType.BEAM_BOLT_PLUS;

                            ShowLoading();
                            ProcessBeamSale(double.Parse(ValueNumpad));
                        }
                        else
                        {
                            // For KBANK, a non-empty EDCModel setting is parsed as the enum's
                            // integer value, and an empty one falls back to DIGIO_A80. A
                            // non-numeric setting throws FormatException, which
                            // OnSubmitSingleChannelPayment catches, also clearing
                            // _edcSaleInProgress.
                            edcModel = _activeEDCProvider switch
                            {
                                ProviderType.KBANK => !string.IsNullOrWhiteSpace(SolveNorettings.EDCModel)
                                    ? (EDCModelType)int.Parse(SolveNorettings.EDCModel)
                                    : EDCModelType.DIGIO_A80,
                                _ => GetKTCEDCModel()
                            };
                            ShowLoading();
                            // Card sales use a fixed timeout of 60; other EDC types take the
                            // provider's value from GetEDCTimeoutRequest. A separate
                            // acknowledgement timer starts with 10.
                            int requestTimeout = SelectedEDCPayment.type.Equals("credit_debit") ? 60 : GetEDCTimeoutRequest(SelectedEDCPayment.provider);
                            StartEDCTimeout(requestTimeout);
                            StartEDCACKTimeout(10);
                            // Each supported type builds a payload through EDCHelper, logs it,
                            // stores its reference code and unique id on the view model, and then
                            // sends it. The stored values are in place before SendData is called.
                            if (SelectedEDCPayment.type.Equals("credit_debit"))
                            {
                                (string EDCMessage, string referenceCode, string uniqueId) creditCardPayload = EDCHelper.Instance.GenerateSaleCreditCardPayload(double.Parse(ValueNumpad), edcProvider);
                                _log.Information($"EDC SendData => Provider: {edcProvider}, PayType: {SelectedEDCPayment.type}, Reference: {creditCardPayload.referenceCode}, UniqueID: {creditCardPayload.uniqueId}, Payload: {creditCardPayload.EDCMessage}");
                                EDCReferenceCode = creditCardPayload.referenceCode;
                                EDCUniqueID = creditCardPayload.uniqueId;
                                EDCService.Instance.SendData(creditCardPayload.EDCMessage, _activeEDCProvider);
                            }
                            else if (SelectedEDCPayment.type.Equals("promptpay"))
                            {
                                // PromptPay defaults to ThaiQRPayment. It switches to the combined
                                // wallet type when the model uses it and the store settings enable
                                // both PromptPay and QR credit.
                                WalletType generateWalletType = WalletType.ThaiQRPayment;
                                if (edcModel.UsesCombinedQRWalletType() && SolveNorettings.isEDCSupportThaiQRPromptPay && SolveNorettings.isEDCSupportQRCredit)
                                {
                                    generateWalletType = WalletType.ThaiQRPaymentAndQRCredit;
                                }
                                // For KTC, its own extra settings can also switch PromptPay to the
                                // combined wallet type when both of its flags are set. A null
                                // settings object keeps the type chosen above.
                                if (_activeEDCProvider == ProviderType.KTC)
                                {
                                    var ktcSettings = SolveNorettings.ExtraSettingsObj?.ktcEDCSettings;
                                    if (ktcSettings != null && ktcSettings.supportThaiQRPromptPay && ktcSettings.supportQRCredit)
                                    {
                                        generateWalletType = WalletType.ThaiQRPaymentAndQRCredit;
                                    }
                                }
                                (string EDCMessage, string referenceCode, string uniqueId) walletPayload = EDCHelper.Instance.GenerateSaleWalletPayload(generateWalletType, double.Parse(ValueNumpad), edcProvider);
                                _log.Information($"EDC SendData => Provider: {edcProvider}, PayType: {SelectedEDCPayment.type}, Reference: {walletPayload.referenceCode}, UniqueID: {walletPayload.uniqueId}, Payload: {walletPayload.EDCMessage}");
                                EDCReferenceCode = walletPayload.referenceCode;
                                EDCUniqueID = walletPayload.uniqueId;
                                EDCService.Instance.SendData(walletPayload.EDCMessage, _activeEDCProvider);
                            }
                            else if (SelectedEDCPayment.type.Equals("alipay"))
                            {
                                (string EDCMessage, string referenceCode, string uniqueId) walletPayload = EDCHelper.Instance.GenerateSaleWalletPayload(WalletType.AliPay, double.Parse(ValueNumpad), edcProvider);
                                _log.Information($"EDC SendData => Provider: {edcProvider}, PayType: {SelectedEDCPayment.type}, Reference: {walletPayload.referenceCode}, UniqueID: {walletPayload.uniqueId}, Payload: {walletPayload.EDCMessage}");
                                EDCReferenceCode = walletPayload.referenceCode;
                                EDCUniqueID = walletPayload.uniqueId;
                                EDCService.Instance.SendData(walletPayload.EDCMessage, _activeEDCProvider);
                            }
                            else if (SelectedEDCPayment.type.Equals("wechat_pay"))
                            {
                                (string EDCMessage, string referenceCode, string uniqueId) walletPayload = EDCHelper.Instance.GenerateSaleWalletPayload(WalletType.WeChat, double.Parse(ValueNumpad), edcProvider);
                                _log.Information($"EDC SendData => Provider: {edcProvider}, PayType: {SelectedEDCPayment.type}, Reference: {walletPayload.referenceCode}, UniqueID: {walletPayload.uniqueId}, Payload: {walletPayload.EDCMessage}");
                                EDCReferenceCode = walletPayload.referenceCode;
                                EDCUniqueID = walletPayload.uniqueId;
                                EDCService.Instance.SendData(walletPayload.EDCMessage, _activeEDCProvider);
                            }
                            else if (SelectedEDCPayment.type.Equals("qr_credit_card"))
                            {
                                // QR credit defaults to QRCredit and switches to the combined type
                                // only through the store-wide settings; the KTC extra settings are
                                // not read here.
                                WalletType generateWalletType = WalletType.QRCredit;
                                if (edcModel.UsesCombinedQRWalletType() && SolveNorettings.isEDCSupportThaiQRPromptPay && SolveNorettings.isEDCSupportQRCredit)
                                {
                                    generateWalletType = WalletType.ThaiQRPaymentAndQRCredit;
                                }

                                (string EDCMessage, string referenceCode, string uniqueId) walletPayload = EDCHelper.Instance.GenerateSaleWalletPayload(generateWalletType, double.Parse(ValueNumpad), edcProvider);
                                _log.Information($"EDC SendData => Provider: {edcProvider}, PayType: {SelectedEDCPayment.type}, Reference: {walletPayload.referenceCode}, UniqueID: {walletPayload.uniqueId}, Payload: {walletPayload.EDCMessage}");
                                EDCReferenceCode = walletPayload.referenceCode;
                                EDCUniqueID = walletPayload.uniqueId;
                                EDCService.Instance.SendData(walletPayload.EDCMessage, _activeEDCProvider);
                            }
                            else
                            {
                                // An unsupported EDC type hides the loading indicator and shows an
                                // alert with the channel's Thai name.
                                HideLoading();
                                _log.Information($"EDC SendData => Provider: {edcProvider}, ไม่รองรับช่องทางนี้ {SelectedEDCPayment.name_th}");
                                ShowAlertDialog("DialogConfirmErrorCommonTitle".Translate(), "ไม่รองรับช่องทางนี้ " + SelectedEDCPayment.name_th);
                            }
                        }
                    }
                    else
                    {
                        _log.Information($"EDC SendData => Provider: {edcProvider}, กรุณาตรวจสอบการเชื่อมต่อเครื่องรูดบัตร EDC");
                        ShowAlertDialog("DialogConfirmErrorCommonTitle".Translate(), "กรุณาตรวจสอบการเชื่อมต่อเครื่องรูดบัตร EDC");
                    }
                    break;
                default:
                    // An unknown payment type builds no segment but still reaches the close below
                    // with only the shared keys.
                    method = "";
                    break;
            }
            // The EDC channel and the KBank QR do not close the dialog here (the QR closes through
            // OnSubmitQRCodeBkank once paid). Every other channel returns its parameters now, and
            // isExactPaid is reset after the close request.
            if (SelectedPaymentType != 5 && !(SelectedPaymentType == 1 && BankType.Equals("QRCodeKbank")))
            {
                // The shared keys go with every closing channel: the multi-channel flag, the
                // exact-paid flag set by the Full key, and the order list.
                paras.Add("isMultiPaymentChannel", isMultiPaymentChannel);
                paras.Add("isExactPaid", isExactPaid);
                paras.Add("orders", OrderProductList);
                RequestClose?.Invoke(new DialogResult(ButtonResult.OK, paras));
                // Resetting after the close request means the next dialog session starts without
                // the Full flag.
                isExactPaid = false;
            }
            // method is always assigned by the switch, so analytics gets an empty suffix for an
            // unmatched bank type or an unknown payment type.
            SendTrackAnlytics("PaymentType " + method);
        }
        // Beam QR display callback: shows the QR image on the customer display and
        // forwards the raw QR data. A null image clears the customer display.
        private void OnBeamQrDisplayChanged(string rawData, BitmapImage image, double amount)
        {
            try
            {
                if (image == null)
                {
                    ClearBeamQrFromCustomerDisplay();
                    return;
                }

                // The QR is pushed to the customer display only while the LCD has started. The raw
                // data is forwarded below either way.
                if (Utility.Instance.isCustomerDisplayLCDStarted)
                {
                    // The creation time assumes a 600-second QR life. With 540 seconds remaining,
                    // qrcodeCreateAt is set 60 seconds before now.
                    PromptPayData showPromptPayData = new PromptPayData()
                    {
                        promptPayAmt = amount,
                        promptPayBitmap = image,
                        qrcodeType = "QRCodeBeam",
                        qrcodeCreateAt = DateTime.Now.AddSeconds(-(600 - BeamQr.SecondsRemaining)),
                        kbankAccountName = BeamQr.VerifiedMerchantId
                    };

                    _ea.GetEvent<PrintReceiptSentEvent>().Publish(new PrintReceipt
                    {
                        transaction = null,
                        type = PrintReceiptType.ShowPromptPayInCustomerDisplay,
                        promptPayData = showPromptPayData
                    });
                }

                // Blank raw data is not forwarded, even when an image was shown.
                if (!string.IsNullOrWhiteSpace(rawData))
                {
                    PublishSOLVENORhowPromtPay(rawData, amount);
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged, so a display failure never interrupts the Beam payment
                // flow.
                _logError.Error(ex, ex.Message);
            }
        }

        // Close path: publishes an empty PromptPayData so the customer display stops
        // showing the Beam QR, then closes the customer display dialog.
        private void ClearBeamQrFromCustomerDisplay()
        {
            // The cleared PromptPayData has a zero amount and no image or type, and it is
            // published only when the LCD has started.
            if (Utility.Instance.isCustomerDisplayLCDStarted)
            {
                _ea.GetEvent<PrintReceiptSentEvent>().Publish(new PrintReceipt
                {
                    transaction = null,
                    type = PrintReceiptType.ShowPromptPayInCustomerDisplay,
                    promptPayData = new PromptPayData()
                    {
                        promptPayAmt = 0,
                        promptPayBitmap = null,
                        qrcodeType = null
                    }
                });
            }
            // The close-dialog event is published whether or not the LCD has started.
            PublishSOLVENORhowCloseDialogActivity();
        }

        // Beam charge is PAID. Build a Beam receipt segment and return it
        // through the dialog result. Guarded by the handled flag.
        private void OnBeamQrPaid(string chargeId, double chargedAmount)
        {
            // Repeated PAID callbacks are ignored once the first one has closed the dialog.
            if (_beamQrPaidHandled)
            {
                return;
            }
            _beamQrPaidHandled = true;

            // Multi-payment mode: hold the paid charge instead of closing the dialog;
            // the cashier applies it to the bill with OK.
            if (isAllowMultipleChannel)
            {
                _beamPaidChargeId = chargeId;
                _beamPaidAmount = chargedAmount;
                _beamPaidHeld = true;
                // The handled flag is cleared again in held mode, so the guard only blocks repeats
                // on the closing path.
                _beamQrPaidHandled = false;

                BeamQr.PaidNotice = "BeamQrHeldNotice".Translate();
                // The property change lets bindings that depend on BeamPaidHeld update for the
                // held charge.
                RaisePropertyChanged(nameof(BeamPaidHeld));
                _log.Information($"QR Beam PAID (held for OK) => chargeId: {chargeId}, amount: {chargedAmount}, merchant: {BeamMerchantId}");
                return;
            }

            _log.Information($"QR Beam Submit PAID => chargeId: {chargeId}, amount: {chargedAmount}, merchant: {BeamMerchantId}");

            // The Beam segment takes its price from the charged amount reported by Beam, not from
            // ValueNumpad, and uses the charge id as its reference.
            SegmentDetail segment = new SegmentDetail()
            {
                // pay_type 15: Beam QR code
                pay_type = 15,
                price = chargedAmount,
                timestamp = Utility.Instance.GetDateTimeCurrent(),
                reference_number = chargeId,
                merchant_id = BeamMerchantId
            };

            // Segments is replaced by a one-item list, and the dialog result carries the same
            // segment under both the single and the multi key.
            Segments = new List<SegmentDetail>() { segment };

            DialogParameters dialogParam = new DialogParameters();
            dialogParam.Add("isMultiPaymentChannel", false);
            dialogParam.Add("SegmentDetailMulti", Segments);
            dialogParam.Add("SegmentDetail", segment);
            dialogParam.Add("isExactPaid", isExactPaid);
            dialogParam.Add("orders", OrderProductList);
            SafeRequestClose(new DialogResult(ButtonResult.OK, dialogParam));
            // As in the other closing paths, isExactPaid is reset after the close request.
            isExactPaid = false;
        }
        /// <summary>
        /// Checks the Beam charge status and, if a PAID charge ended up held, submits the mixed
        /// payment. Errors are logged, not rethrown.
        /// </summary>
        private async Task CheckBeamQrThenSubmitAsync()
        {
            try
            {
                await BeamQr.CheckStatusAsync();
                // The empty Background-priority dispatcher call lets work already queued at higher
                // priority, such as a PAID callback raised by the status check, run before
                // _beamPaidHeld is read.
                await Application.Current.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);
                if (_beamPaidHeld)
                {
                    OnSubmitMixedPayment();
                }
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
            }
        }
        // Reads the Beam merchant id from the payment gateway settings.
        private async Task LoadBeamMerchantIdAsync()
        {
            try
            {
                var res = await _repository.LoadPaymentGateWaySettingAsync("BEAM", true, false);
                // A null response, null data or null beam_mid gives an empty merchant id;
                // otherwise the value is trimmed.
                BeamMerchantId = (res != null && res.data != null) ? (res.data.beam_mid ?? "").Trim() : "";
            }
            catch (Exception ex)
            {
                // A load failure is logged at Information level and leaves the merchant id empty
                // instead of throwing.
                _log.Information("QR Beam merchant id not loaded => " + ex.Message);
                BeamMerchantId = "";
            }
        }
        /// <summary>
        /// Cancels the live KBank QR and swallows any error, logging it with the latest partner
        /// transaction uid, so callers can go on closing.
        /// </summary>
        private async Task CancelLiveKbankQrQuietlyAsync()
        {
            try
            {
                await OnCancelQRCodeKbank();
            }
            catch (Exception cancelEx)
            {
                _log.Information("QR API Close Dialog Error => msg: " + cancelEx.Message + ", partnerTxnUid: " + Utility.Instance.latestKbankPartnerTxnUid);
                _logError.Error(cancelEx, cancelEx.Message);
            }
        }
        /// <summary>
        /// Returns true only when the cashier confirms and Beam reports the charge as closed. A
        /// decline, a network failure or any other abandon result returns false and keeps the
        /// charge.
        /// </summary>
        private async Task<bool> ConfirmAndReleaseBeamQrAsync()
        {
            // A held PAID charge shows a different prompt.
            if (_beamPaidHeld)
            {
                return await ConfirmDiscardHeldBeamQrAsync();
            }

            // The TaskCompletionSource turns the dialog's callback into an awaitable answer, and
            // TrySetResult ignores any second callback.
            TaskCompletionSource<bool> answer = new TaskCompletionSource<bool>();
            await Utility.Instance.ShowConfirmDialogAsync(
                "เปลี่ยนช่องทางชำระเงิน",
                "BeamQrConfirmCancel".Translate(),
                "Confirm".Translate(),
                "Cancel".Translate(),
                NUMPAD_FOR_CREATE_SALE_DIALOG_HOST,
                (result) => answer.TrySetResult(result));

            bool confirmed = await answer.Task;
            if (!confirmed)
            {
                return false;
            }

            // The charge is released only after the cashier confirms.
            BeamQrAbandonResult released = await BeamQr.AbandonAsync();

            if (released == BeamQrAbandonResult.Closed)
            {
                return true;
            }

            // CouldNotAsk => show the network error and keep the current charge.
            if (released == BeamQrAbandonResult.CouldNotAsk)
            {
                await BeamQr.ShowNetworkErrorAsync();
            }
            // Results other than Closed and CouldNotAsk return false without any message.
            return false;
        }

        // Held-PAID release path: after confirmation the held state is dropped.
        private async Task<bool> ConfirmDiscardHeldBeamQrAsync()
        {
            // Same callback-to-task pattern as ConfirmAndReleaseBeamQrAsync, but with the
            // close-window prompt for a charge that is already paid.
            TaskCompletionSource<bool> answer = new TaskCompletionSource<bool>();
            await Utility.Instance.ShowConfirmDialogAsync(
                "ConfirmCloseWindowTitle".Translate(),
                "BeamQrHeldCloseConfirm".Translate(),
                "Confirm".Translate(),
                "Cancel".Translate(),
                NUMPAD_FOR_CREATE_SALE_DIALOG_HOST,
                (result) => answer.TrySetResult(result));

            bool confirmed = await answer.Task;
            if (!confirmed)
            {
                return false;
            }

            // The discard is logged as a warning with the charge id and amount, since the paid
            // charge is then in no bill.
            _log.Warning($"QR Beam PAID but DISCARDED by the cashier (not in any bill, refund manually) => chargeId: {_beamPaidChargeId}, amount: {_beamPaidAmount}, merchant: {BeamMerchantId}");
            _beamPaidHeld = false;
            _beamPaidChargeId = null;
            _beamPaidAmount = 0;
            // The held fields are cleared before BeamQr discards its paid state, and the property
            // change lets BeamPaidHeld bindings update.
            BeamQr.DiscardPaid();
            RaisePropertyChanged(nameof(BeamPaidHeld));
            return true;
        }

        // Close-window path for a held PAID charge: confirm the discard, then close the dialog.
        private async Task ConfirmDiscardThenCloseAsync()
        {
            try
            {
                bool closed = await ConfirmDiscardHeldBeamQrAsync();
                if (closed)
                {
                    // Cleared before the close, or the view's close veto would still see it set.
                    IsShowingConfirmClose = false;
                    SafeRequestClose(new DialogResult(ButtonResult.Cancel));
                }
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
            }
            finally
            {
                // The finally block also clears the flag when the cashier declines or an error is
                // thrown, not only after a close.
                IsShowingConfirmClose = false;
            }
        }

        // Fires `next` only after the open Beam charge is released; if the cashier
        // declines or the release fails, `next` is skipped.
        private async Task ReleaseBeamQrThenAsync(Action next)
        {
            try
            {
                bool released = await ConfirmAndReleaseBeamQrAsync();
                if (released)
                {
                    next();
                }
            }
            catch (Exception ex)
            {
                // An exception from the confirm or from next is logged and not rethrown.
                _logError.Error(ex, ex.Message);
            }
        }

        /// <summary>
        /// Cancel closes through SafeRequestClose with no parameters.
        /// </summary>
        private void OnCancel()
        {
            SafeRequestClose(new DialogResult(ButtonResult.Cancel));
        }
        /// <summary>
        /// Appends a typed digit or decimal point to ValueNumpad and mirrors the result into both
        /// display strings.
        /// </summary>
        private void OnClickNumpad(string keyContent)
        {
            // While the Beam QR amount is locked, every numpad edit is ignored.
            if (IsBeamQrAmountLocked)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(keyContent))
            {
                return;
            }
            // Typing discards the Full flag and the quick-price sum, so a later quick-price key
            // starts again from 0.
            isExactPaid = false;
            tempNumber = 0;
            // Characters are appended only while the string is at most 9 long, so it stops growing
            // at 10 characters.
            if (ValueNumpad.Length <= 9)
            {
                if (!keyContent.Equals("."))
                {
                    // A leading "0" or "0.00" is replaced by the first digit. For example, "0"
                    // then "5" gives "5", not "05".
                    if (ValueNumpad.Equals("0") || ValueNumpad.Equals("0.00"))
                    {
                        ValueNumpad = keyContent;
                    }
                    else
                    {
                        // Further digits are appended only when CheckLengthDecimalLessTwoDigit
                        // returns true.
                        if (CheckLengthDecimalLessTwoDigit())
                        {
                            ValueNumpad += keyContent;
                        }
                    }
                }
                else
                {
                    // A second decimal point is ignored. For example, "12." stays "12." when "."
                    // is pressed again.
                    if (!ValueNumpad.Contains("."))
                    {
                        ValueNumpad += ".";
                    }
                }
            }
            
            // The displays are refreshed even when the key was rejected, so they always match
            // ValueNumpad.
            DisplayNumber = ValueNumpad;
            DisplayCashNumber = ValueNumpad;
        }
        /// <summary>
        /// The Full key fills in the rounded balance. Other keys add their value to a running sum,
        /// so pressing 100 and then 500 shows 600.
        /// </summary>
        private void OnClickPrice(string keyContent)
        {
            if (IsBeamQrAmountLocked)
            {
                return;
            }

            if (keyContent.Equals("Full"))
            {
                isExactPaid = true;
                // Same balance and two-decimal rounding as the submit check, so a Full amount
                // always passes it.
                var TotalBalanceWithoutRounding = Utility.Instance.AdjustRoundingNumber(TotalPaid, SolveNorettings.RoundingRule, SolveNorettings.RoundingRuleValue, false);
                tempNumber = Math.Round(TotalBalanceWithoutRounding, 2, MidpointRounding.AwayFromZero);
                SendTrackAnlytics("NumpadType Full");
            }
            else
            {
                isExactPaid = false;
                // keyContent must be an integer string for int.Parse. After Full the sum starts
                // from the balance, so 149.50 followed by 100 gives 249.50.
                tempNumber = tempNumber + int.Parse(keyContent);
                SendTrackAnlytics("NumpadType " + keyContent);
            }

            ValueNumpad = tempNumber.ToString();

            DisplayNumber = ValueNumpad;
            DisplayCashNumber = ValueNumpad;
        }
        /// <summary>
        /// Deletes the last character of ValueNumpad and refreshes the displays. Like the other
        /// edits, it clears the Full flag and the quick-price sum.
        /// </summary>
        private void OnRemoveNumpad()
        {
            if (IsBeamQrAmountLocked)
            {
                return;
            }

            isExactPaid = false;
            tempNumber = 0;
            // When CheckLengthDecimalLessTwoDigit is true, the shortened string is reparsed as a
            // double so it is normalized. For example, "1.5" becomes "1." and then "1", and "7"
            // becomes "0".
            if (CheckLengthDecimalLessTwoDigit())
            {
                // A blank value is first set to "0", so Remove never runs on an empty string.
                if (string.IsNullOrWhiteSpace(ValueNumpad))
                {
                    ValueNumpad = "0";
                }
                string value = ValueNumpad.Remove(ValueNumpad.Length - 1);
                ValueNumpad = value.Length == 0 ? "0" : double.Parse(value).ToString();
            }
            else
            {
                if (string.IsNullOrWhiteSpace(ValueNumpad))
                {
                    ValueNumpad = "0";
                }
                // Otherwise the last character is removed as it is, with no reparse.
                ValueNumpad = ValueNumpad.Remove(ValueNumpad.Length - 1);
            }
            
            DisplayNumber = ValueNumpad;
            DisplayCashNumber = DisplayNumber;
        }
        /// <summary>
        /// Resets the amount to "0" and clears the quick-price sum and the Full flag, unless the
        /// Beam amount is locked.
        /// </summary>
        private void OnClearNumpad()
        {
            if (IsBeamQrAmountLocked)
            {
                return;
            }

            tempNumber = 0;
            ValueNumpad = "0";
            DisplayNumber = ValueNumpad;
            DisplayCashNumber = DisplayNumber;
            isExactPaid = false;
        }
        /// <summary>
        /// Toggles single versus multiple channel mode. It is async void because it awaits the Beam
        /// release dialog, and a declined or failed release leaves the mode unchanged.
        /// </summary>
        private async void OnToggleEnableMultiPaymentChannelCommand()
        {
            // Switching between Single and Multiple mode closes any open Beam charge so
            // the QR does not keep polling while the user is on a different channel.
            if (HasBeamToRelease)
            {
                bool released = await ConfirmAndReleaseBeamQrAsync();
                if (!released)
                {
                    return;
                }
            }

            isAllowMultipleChannel = !isAllowMultipleChannel;
            // Beam QR must not be chosen when its tab is hidden — drop the user back to Transfer.
            if ("QRCodeBeam".Equals(BankType) && !BeamQrTabVisible)
            {
                BankType = "Transfer";
            }
            // Every channel's amount is zeroed after the toggle, so no amount carries over between
            // modes.
            ClearData();
        }
        /// <summary>
        /// Resets every per-channel display and value string to "0", then runs OnClearNumpad for
        /// the shared numpad state.
        /// </summary>
        private void ClearData()
        {
            DisplayCashNumber = "0";
            DisplayBankNumber = "0";
            DisplayCreditNumber = "0";
            DisplayEDCNumber = "0";
            DisplayOnlineNumber = "0";
            DisplayFoodDeliveryNumber = "0";
            DisplayNumber = "0";

            ValueNumpad = "0";
            ValueCashNumpad = "0";
            ValueBankNumpad = "0";
            ValueCreditNumpad = "0";
            ValueEDCNumpad = "0";
            ValueOnlineNumpad = "0";
            ValueFoodDeliveryNumpad = "0";

            // When the Beam amount is locked, OnClearNumpad returns early, so tempNumber and
            // isExactPaid keep their values even though ValueNumpad was already set to "0" above.
            OnClearNumpad();
        }
        /// <summary>
        /// Opens the calendar dialog, starting at the selected date or the current date, and stores
        /// the picked date when the cashier confirms with OK.
        /// </summary>
        private void OnOpenCalendar()
        {
            try
            {
                // A blank SelectedDate falls back to the current date-time string, and
                // Convert.ToDateTime throws on an unparsable value, which the catch below reports.
                var dateTime = !string.IsNullOrWhiteSpace(SelectedDate) ? SelectedDate : Utility.Instance.GetDateTimeCurrent();
                DateTime currentDate = Convert.ToDateTime(dateTime);
                var paras = new DialogParameters();
                paras.Add("CurrentDate", currentDate);

                _dialogService.ShowDialogSafe("CalendarView", paras, r =>
                {
                    if (r.Result == ButtonResult.OK)
                    {
                        DateTime curentDate = r.Parameters.GetValue<DateTime>("CurrentDate");
                        // The picked date is stored as the string from GetDateTimeCurrent, the
                        // same form the submit parses later. The submit command's can-execute
                        // state is then re-evaluated.
                        SelectedDate = Utility.Instance.GetDateTimeCurrent(curentDate);
                        SubmitPaymentCommand.RaiseCanExecuteChanged();
                    }
                });
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                ShowAlertDialog("DialogConfirmErrorCommonTitle".Translate(), ex.Message);
            }
        }
        private void OnClearCalendar()
        {
            // Clearing leaves SelectedDate empty, and the submit command is re-evaluated. A
            // timestamped channel submitted with an empty date throws in DateTime.Parse.
            SelectedDate = "";
            SubmitPaymentCommand.RaiseCanExecuteChanged();
        }
        /// <summary>
        /// The command is created on first access and the same instance is returned afterwards.
        /// </summary>
        public DelegateCommand AddOnlinePaymentSegmentCommand => _addOnlinePaymentSegmentCommand ?? (_addOnlinePaymentSegmentCommand = new DelegateCommand(OnAddOnlinePaymentSegment));
    }
}
