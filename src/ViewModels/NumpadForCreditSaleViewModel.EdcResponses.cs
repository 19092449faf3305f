/*
 * Handles the results of card-terminal (EDC) payments for the credit-sale numpad dialog, from both
 * serial-port terminal events and Beam BOLT sales. It also edits the entered amount through a
 * nested numpad and renders PromptPay and KBANK QR codes. Each approved payment becomes a
 * SegmentDetail with pay_type 9, is appended to the shared Segments list, and is returned through
 * RequestClose with ButtonResult.OK. Serial handlers filter on _activeEDCProvider and move work
 * onto the WPF dispatcher before touching dialogs or bound properties. Customer-display updates go
 * out as PrintReceipt events on the Prism event aggregator, usually after a closeDialog activity
 * and through a 0.5 second debounce.
 */
using Dapper;
using Microsoft.ML.OnnxRuntime;
using Microsoft.Win32;
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using SkiaSharp;
using solbeto.EDCLib.Helper;
using solbeto.EDCLib.Model;
using solbeto.EDCLib.Model.Enum;
using solbeto.EDCLib.Services;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;
using solbeto.Services;
using solbeto.Views;
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;

namespace solbeto.ViewModels
{
    public partial class NumpadForCreditSaleViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Acts only when the event comes from the active provider. A confirmed send calls
        /// StopEDCACKTimeout, so that timeout no longer runs for a command the terminal has already
        /// accepted.
        /// </summary>
        private void SerialPort_SendCommandSuccessEvent(bool success, ProviderType provider)
        {
            if (provider != _activeEDCProvider) return;
            _log.Information("EDC Send command success.");
            StopEDCACKTimeout();
        }

        /// <summary>
        /// Logs every raw frame without the active-provider filter the other handlers apply. Len is
        /// the length of the hex text, not a parsed field count.
        /// </summary>
        private void SerialPort_RawDataReceived(string hexString, ProviderType provider)
        {
            _log.Information($"EDC RawData(RX) => Provider: {provider}, Len: {hexString.Length}, Hex: {hexString}");
        }

        /// <summary>
        /// Cancels the running Beam sale and decides whether the dialog closes as Cancel or as a
        /// paid bill. The EDC timeout is stopped first so it cannot fire during the await. A
        /// throwing cancel is logged and leaves result null, which then takes the plain cancel
        /// path.
        /// </summary>
        private async Task CancelBeamPaymentAsync()
        {
            _log.Information($"[Close-Audit] Beam cancel requested (CreditSale) => intent: {BeamBoltService.Instance.ActiveIntentId}, reference: '{EDCReferenceCode}'");
            StopEDCTimeout();
            BeamResult result = null;
            try
            {
                result = await BeamBoltService.Instance.CancelActiveSaleAsync();
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
            }

            // Both flags are reset on every outcome, before any dialog is shown, so the dialog is
            // closable whatever the cancel returned.
            _edcSaleInProgress = false;
            CanCloseDialogForEDC = true;

            // An Approved cancel result means the charge completed before the cancel took effect.
            // The bill is saved through CompleteBeamPayment, which closes with OK, and the Cancel
            // close below is skipped.
            if (result != null && result.Approved)
            {
                _log.Information($"[Close-Audit] Beam cancel arrived too late (CreditSale) => charge: {result.ChargeId}, saving the bill");
                await Helper.Utility.Instance.ShowAlertDialogAsync(StringExtenstions.Translate("EDCBeamAlreadyPaid"), "", "", NUMPAD_FOR_CREATE_SALE_DIALOG_HOST, null);
                CompleteBeamPayment(result);
                return;
            }

            HideLoading();
            // A ResultUnknown cancel is reported with the service message before closing, because
            // the charge state could not be confirmed. A null or plainly cancelled result closes
            // without an alert.
            if (result != null && result.ResultUnknown)
            {
                await Helper.Utility.Instance.ShowAlertDialogAsync(StringExtenstions.Translate("EDCBeamCancelUnconfirmed"), result.Message, "", NUMPAD_FOR_CREATE_SALE_DIALOG_HOST, null);
            }
            SafeRequestClose(new DialogResult(ButtonResult.Cancel));
        }

        #region Beam BOLT (v2) sale
        /// <summary>
        /// Runs a Beam sale for the numpad amount. It is async void, so only the SaleAsync call is
        /// guarded and any other exception escapes to the caller's context. The payment type is
        /// mapped to a channel first, and an unsupported type ends the sale before any reference or
        /// timeout is set.
        /// </summary>
        private async void ProcessBeamSale(double amount)
        {
            BeamChannel channel = BeamChannels.FromType(SelectedEDCPayment.type);
            if (channel == null)
            {
                _edcSaleInProgress = false;
                HideLoading();
                ShowAlertDialog(StringExtenstions.Translate("EDCChannelNotSupported"), SelectedEDCPayment.type);
                return;
            }

            // Keep a local reference for the receipt.
            var reference = "OBLAREX" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // The reference is "OBLAREX" followed by the current Unix time in milliseconds; a
            // millisecond value of 1234 gives "OBLAREX1234". EDCUniqueID is cleared because Beam
            // has no terminal unique id.
            EDCReferenceCode = reference;
            EDCUniqueID = "";

			// Stops any running EDC timeout before starting a new one with the value 310, so only
			// this sale's timer is active.
			StopEDCTimeout();
			StartEDCTimeout(310);

			_log.Information($"Beam SALE => Channel: {channel.MethodType}, Amount: {amount}, Reference: {reference}");

            BeamResult result = null;
            try
            {
                // The same reference is sent to Beam and kept in EDCReferenceCode, so the saved
                // segment's reference_number matches what the sale was created with.
                result = await BeamBoltService.Instance.SaleAsync(amount, channel.Method, reference);
            }
            catch (Exception ex)
            {
                _log.Error(ex, "ProcessBeamSale");
                _edcSaleInProgress = false;
                HideLoading();
                ShowAlertDialog(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), ex.Message);
                return;
            }
            // A null result returns here without clearing _edcSaleInProgress or hiding the loading
            // indicator, leaving that state to other code.
            if (result == null) return;

            _edcSaleInProgress = false;
            HideLoading();

            // Exactly one of three outcomes follows. Approved closes the dialog with a segment,
            // ResultUnknown shows a warning, and anything else is shown as declined. In both
            // non-approved branches the dialog stays open.
            if (result.Approved)
            {
                CompleteBeamPayment(result);
            }
            else if (result.ResultUnknown)
            {
                // The customer may have paid — never toast a clean failure here.
                _log.Information("Beam SALE result unknown => " + result.Message);
                ShowAlertDialog(StringExtenstions.Translate("EDCBeamResultUnknown"), result.Message);
            }
            else
            {
                _log.Information("Beam SALE not approved => Code: " + result.Code + ", Message: " + result.Message);
                ShowAlertDialog(StringExtenstions.Translate("EDCTransactionIsDeclined"), result.Message);
            }
        }

        /// <summary>
        /// Build the SegmentDetail (pay_type 9 — EDC) from a BOLT result and close the
        /// dialog with a balance change. Called for both immediate and late approvals.
        /// </summary>
        private void CompleteBeamPayment(BeamResult result)
        {
            // Stopping the timeout here covers both callers, the direct sale and the late approval
            // found during cancel, so no timeout acts after the dialog closes.
            StopEDCTimeout();

            // Beam has no separate trace or approval number, so ChargeId fills both fields.
            // BoltConnectionId stands in the terminal slot and MerchantId fills both merchant
            // fields. The price comes from parsing DisplayEDCNumber, and the timestamp is the
            // local time in round-trip "o" format passed through GetDateTimeCurrentForServer.
            var segmentDetail = new SegmentDetail()
            {
                pay_type = 9,
                price = double.Parse(DisplayEDCNumber),
                timestamp = Utility.Instance.GetDateTimeCurrentForServer(DateTimeOffset.Now.ToString("o")),
                trace_number = result.ChargeId,
                approval_code = result.ChargeId,
                reference_number = EDCReferenceCode,
                terminal_id = BeamBoltService.Instance.BoltConnectionId,
                merchant_id = BeamBoltService.Instance.MerchantId,
                merchant_number = BeamBoltService.Instance.MerchantId,
                edc_detail = new EDCPayment()
                {
                    _id = SelectedEDCPayment._id,
                    name_th = SelectedEDCPayment.name_th,
                    name_en = SelectedEDCPayment.name_en,
                    image = SelectedEDCPayment.image,
                    type = SelectedEDCPayment.type,
                    provider_name = _activeEDCProvider.ToString(),
                    edc_model = edcModel.ToString()
                }
            };

            _log.Information("Beam SALE approved => Charge: " + result.ChargeId + ", Intent: " + result.IntentId + ", Reference: " + EDCReferenceCode);

            // Segments holds the payments already collected across channels. SegmentDetailMulti
            // carries the whole list, while SegmentDetail carries only the payment just added.
            Segments.Add(segmentDetail);

            DialogParameters parameters = new DialogParameters();
            parameters.Add("isMultiPaymentChannel", isMultiPaymentChannel);
            parameters.Add("SegmentDetailMulti", Segments);
            parameters.Add("SegmentDetail", segmentDetail);
            parameters.Add("isExactPaid", isExactPaid);
            parameters.Add("orders", OrderProductList);

            RequestClose?.Invoke(new DialogResult(ButtonResult.OK, parameters));
            // isExactPaid is a bool, so the parameters already hold its value from the Add call.
            // Resetting it after RequestClose does not change what the caller receives.
            isExactPaid = false;
        }
        #endregion

        /// <summary>
        /// Handles a parsed terminal frame from the active provider. It replies "06" to the
        /// terminal before parsing, so the reply goes out even when parsing later fails. All
        /// further work runs synchronously on the UI dispatcher.
        /// </summary>
        private void SerialPort_DataReceived(EDCDataReceived payload)
        {
            if (payload.provider != _activeEDCProvider) return;
            string result = payload.hexString;
            _log.Information("EDC DataReceived => Result: " + result);
            EDCService.Instance.SendData("06", _activeEDCProvider);
            Application.Current.Dispatcher.Invoke(() =>
            {
                HideLoading();
                try
                {
                    // Parsing uses edcProvider, while the filter and the reply above use
                    // _activeEDCProvider.
                    EDCResponse data = EDCHelper.Instance.GetResponseMessage(payload, edcProvider, false);
                    _log.Information("EDC DataReceived => ResponseCode: " + data.responseCode + ", ResponseText: " + data.responseText + ", TransactionCode: " + data.transactionCode);

                    // After the user has confirmed closing, failures are only logged, so no alert
                    // pops over a closing dialog. Successful responses still continue below, so a
                    // completed charge is still recorded.
                    if (_edcCloseConfirmedByUser && !data.success)
                    {
                        _log.Information($"[Close-Audit] EDC response after user confirmed close (CreditSale) => no alert (ResponseCode: {data.responseCode}, ResponseText: {data.responseText}, TransactionCode: {data.transactionCode})");
                        return;
                    }

                    if (data.success)
                    {
						_log.Information("EDC DataReceived => Reference: " + data.data.reference);

                        // Validate reference echo back — defense-in-depth against stale buffered responses.
                        if (edcProvider == ProviderType.KBANK
                            && (edcModel == EDCModelType.DIGIO_A80 || edcModel == EDCModelType.BPS_A80)
                            && !string.IsNullOrWhiteSpace(data.data.reference)
                            && !EDCReferenceCode.Equals(data.data.reference))
                        {
                            // Builds a diagnostic for the log only. Both references have leading
                            // zeros trimmed and are parsed as numbers. For example, origin
                            // "000150000" gives 150000 and destination "147000" gives 147000, a
                            // delta of 3000 under 5000, labelled "double-send". A delta of 10000
                            // would be labelled "stale buffer / old response". A reference of all
                            // zeros trims to "" and fails to parse, giving "unparsable reference".
                            string deltaDiag;
                            if (string.IsNullOrEmpty(EDCReferenceCode))
                            {
                                deltaDiag = "Origin empty (timeout cleared ref before late response)";
                            }
                            else if (long.TryParse(EDCReferenceCode.TrimStart('0'), out long originNum)
                                     && long.TryParse((data.data.reference ?? "").TrimStart('0'), out long destNum))
                            {
                                long deltaMs = originNum - destNum;
                                deltaDiag = $"DeltaMs: {deltaMs} ({(Math.Abs(deltaMs) < 5000 ? "double-send" : "stale buffer / old response")})";
                            }
                            else
                            {
                                deltaDiag = "unparsable reference";
                            }
                            _log.Information($"EDC Reference not match => Origin: {EDCReferenceCode}, Destination: {data.data.reference}, Diag: {deltaDiag}");
                            // The mismatch is shown and the handler returns without adding a
                            // segment, so the dialog stays open for the expected response.
                            ShowAlertDialog(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), $"EDC Reference not match => Origin: {EDCReferenceCode}, Destination: {data.data.reference}");
                            return;
                        }

                        DialogParameters parameters = new DialogParameters();
                        // KBANK responses carry the transaction code directly. Other providers
                        // derive it from transaction type, payment type and card issuer name, and
                        // the result chooses among the "20" branch, the "70" branch and an alert.
                        string transactionCode = (edcProvider == ProviderType.KBANK) ? data.transactionCode : EDCHelper.Instance.GetTransactionCodeForKTC(data.data.transaction_type, data.data.payment_type, data.data.card_issuer_name);
                        if (transactionCode.Equals("20"))
                        {
                            EDCData paymentDetail = data.data;

                            //Credit
                            var creditState = CreditCardList.Where(item => item.name_en.ToLower().Replace(" ", "").Equals(paymentDetail.card_issuer_type)).FirstOrDefault();

                            // The card type is matched by lowercasing name_en and removing spaces,
                            // so "Master Card" becomes "mastercard" before comparing with
                            // card_issuer_type. With no match credit_detail is null. last_4_digits
                            // takes the tail of account_number, so "1234567890" gives "7890", and
                            // a value shorter than four characters or null gives null. For KTC
                            // merchant_id comes from merchant_id, otherwise from merchant_number.
                            SegmentDetail segmentDetail = new SegmentDetail()
                            {
                                pay_type = 9,
                                price = double.Parse(DisplayEDCNumber),
                                timestamp = Utility.Instance.GetDateTimeCurrentForServer(paymentDetail.timestamp),
                                trace_number = paymentDetail.invoice_number,
                                last_4_digits = paymentDetail.account_number?.Length >= 4 ? paymentDetail.account_number.Substring(paymentDetail.account_number.Length - 4, 4) : null,
                                edc_detail = new EDCPayment()
                                {
                                    _id = SelectedEDCPayment._id,
                                    name_th = SelectedEDCPayment.name_th,
                                    name_en = SelectedEDCPayment.name_en,
                                    image = SelectedEDCPayment.image,
                                    type = SelectedEDCPayment.type,
                                    provider_name = _activeEDCProvider.ToString(),
                                    edc_model = edcModel.ToString()
                                },
                                credit_detail = creditState,
                                terminal_id = paymentDetail.terminal_identification_number,
                                merchant_id = (edcProvider == ProviderType.KTC) ? paymentDetail.merchant_id : paymentDetail.merchant_number,
                                merchant_number = paymentDetail.merchant_number,
                                approval_code = paymentDetail.approval_code,
                                batch_number = paymentDetail.batch_number,
                                reference_number = paymentDetail.reference
                            };
                            // Closes the same way as the Beam path, with the full Segments list
                            // and the new segment as parameters.
                            Segments.Add(segmentDetail);
                            parameters.Add("isMultiPaymentChannel", isMultiPaymentChannel);
                            parameters.Add("SegmentDetailMulti", Segments);
                            parameters.Add("SegmentDetail", segmentDetail);
                            parameters.Add("isExactPaid", isExactPaid);
                            parameters.Add("orders", OrderProductList);

                            RequestClose?.Invoke(new DialogResult(ButtonResult.OK, parameters));
                            isExactPaid = false;
                        }
                        else if (transactionCode.Equals("70"))
                        {
                            EDCData paymentDetail = data.data;
                            // Unlike the "20" branch, this segment has no card digits or
                            // credit_detail. Its reference_number is the approval code for KTC and
                            // the invoice number for other providers.
                            SegmentDetail segmentDetail = new SegmentDetail()
                            {
                                pay_type = 9,
                                price = double.Parse(DisplayEDCNumber),
                                timestamp = Utility.Instance.GetDateTimeCurrentForServer(paymentDetail.timestamp),
                                reference_number = (edcProvider == ProviderType.KTC) ? paymentDetail.approval_code : paymentDetail.invoice_number,
                                trace_number = paymentDetail.invoice_number,
                                edc_detail = new EDCPayment()
                                {
                                    _id = SelectedEDCPayment._id,
                                    name_th = SelectedEDCPayment.name_th,
                                    name_en = SelectedEDCPayment.name_en,
                                    image = SelectedEDCPayment.image,
                                    type = SelectedEDCPayment.type,
                                    provider_name = _activeEDCProvider.ToString(),
                                    edc_model = edcModel.ToString()
                                },
                                terminal_id = paymentDetail.terminal_identification_number,
                                merchant_id = (edcProvider == ProviderType.KTC) ? paymentDetail.merchant_id : paymentDetail.merchant_number,
                                merchant_number = paymentDetail.merchant_number,
                                approval_code = paymentDetail.approval_code,
                                batch_number = paymentDetail.batch_number
                            };
                            // The bank detail is attached only for the promptpay type, and only
                            // when the account matching SolveNorettings.EDCBank exists in
                            // BankAccountList.
                            if (SelectedEDCPayment.type.Equals("promptpay"))
                            {
                                // The account is chosen by matching _id against
                                // SolveNorettings.EDCBank, and only _id, account_number and
                                // bank_id are copied into the segment.
                                var bankDetail = BankAccountList.Where(item => item._id.Equals(SolveNorettings.EDCBank)).FirstOrDefault();
                                if (bankDetail != null)
                                {
                                    BankDetail bank = new BankDetail()
                                    {
                                        _id = bankDetail._id,
                                        account_number = bankDetail.account_number,
                                        bank_id = bankDetail.bank_id,
                                    };
                                    segmentDetail.bank_detail = bank;
                                }
                            }
                            // Segments receives this segment whether or not a bank detail was
                            // attached.
                            Segments.Add(segmentDetail);
                            parameters.Add("isMultiPaymentChannel", isMultiPaymentChannel);
                            parameters.Add("SegmentDetailMulti", Segments);
                            parameters.Add("SegmentDetail", segmentDetail);
                            parameters.Add("isExactPaid", isExactPaid);
                            parameters.Add("orders", OrderProductList);

                            RequestClose?.Invoke(new DialogResult(ButtonResult.OK, parameters));
                            isExactPaid = false;
                        }
                        else
                        {
                            // An unrecognised transaction code leaves the dialog open. In kiosk
                            // mode it is not shown at all.
                            if (!Helper.Utility.Instance.isKioskMode)
                            {
                                ShowAlertDialog(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), "Transaction Code: " + data.transactionCode);
                            }
                        }
                    }
                    else
                    {
                        // ND, NB and any other failure code all show the same title with
                        // data.message. They differ only in the log line, and a blank response
                        // code falls to the last branch.
                        if (!string.IsNullOrWhiteSpace(data.responseCode) && data.responseCode.Equals("ND"))
                        {
                            _log.Information("EDC DataReceived => Declined: " + data.message);
                            ShowAlertDialog(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), data.message);
                        }
                        else if (!string.IsNullOrWhiteSpace(data.responseCode) && data.responseCode.Equals("NB"))
                        {
                            _log.Information("EDC DataReceived => NoBatch: " + data.message);
                            ShowAlertDialog(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), data.message);
                        }
                        else
                        {
                            _log.Information("EDC DataReceived => Error: " + data.message);
                            ShowAlertDialog(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), data.message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A parse failure shows the exception message as the title and the raw hex
                    // text as the detail.
                    _logError.Error(ex, "EDC DataReceived => Exception: " + ex.Message);
                    ShowAlertDialog(ex.Message, result);
                }
            });
        }

        /// <summary>
        /// Reports that the terminal is busy, only for the active provider. The loading indicator
        /// is hidden first so the alert is not covered.
        /// </summary>
        private void SerialPort_EDCBusyReceived(string error, ProviderType provider)
        {
            if (provider != _activeEDCProvider) return;
            _log.Information("EDC EDCBusyReceived => " + error);
            Application.Current.Dispatcher.Invoke(() =>
            {
                HideLoading();
                try
                {
                    // The terminal's error text becomes the title, and a fixed message in Thai is
                    // the body.
                    ShowAlertDialog(error, "กรุณาทำรายการที่เครื่องรูดบัตร EDC ให้เรียบร้อย!!");
                }
                catch (Exception ex)
                {
                    // If showing the alert throws, the exception is logged and a second alert
                    // shows its message with the original error.
                    _logError.Error(ex, "EDC EDCBusyReceived => Exception: " + ex.Message);
                    ShowAlertDialog(ex.Message, error);
                }
            });
        }

        /// <summary>
        /// Takes no provider argument, so errors from any provider raise an alert, unlike the busy
        /// and data handlers.
        /// </summary>
        private void SerialPort_ErrorReceived(string error)
        {
            _log.Information("EDC ErrorReceived => " + error);
            Application.Current.Dispatcher.Invoke(() =>
            {
                HideLoading();
                try
                {
                    ShowAlertDialog(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), error);
                }
                catch (Exception ex)
                {
                    _logError.Error(ex, "EDC ErrorReceived => Exception: " + ex.Message);
                    ShowAlertDialog(ex.Message, error);
                }
            });
        }

        /// <summary>
        /// Also not filtered by provider. The exception is logged before the dispatcher call, so it
        /// is recorded even if showing the alert fails.
        /// </summary>
        private void SerialPort_ExceptionEvent(Exception ex)
        {
            _logError.Error(ex, "EDC ExceptionEvent => " + ex.Message);
            Application.Current.Dispatcher.Invoke(() =>
            {
                HideLoading();
                try
                {
                    ShowAlertDialog(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), ex.Message);
                }
                catch (Exception exx)
                {
                    _logError.Error(exx, "EDC ErrorReceived => Exception: " + exx.Message);
                    ShowAlertDialog(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), exx.Message);
                }
            });
        }

        /// <summary>
        /// Opens the shared NumpadView to edit the current field. It does nothing while the Beam QR
        /// amount is locked, or when mixed online payment is on and SelectedPaymentType is 2.
        /// </summary>
        void OnSubNumPadCommand()
        {
            if (IsBeamQrAmountLocked) return;
            if (isMixOnlinePayment && SelectedPaymentType == 2) return;

            // The balance is the rounded total minus every channel's amount, plus the current
            // field's own value so that field can be re-entered, floored at 0. For example, a
            // rounded total of 100 with 30 entered across channels, 10 of it in this field, gives
            // 100 - 30 + 10 = 80.
            double amountRound = Utility.Instance.AdjustRoundingNumber(TotalPaid, SolveNorettings.RoundingRule, SolveNorettings.RoundingRuleValue, false);
            double totalPaidAmount = Double.Parse(DisplayCashNumber)
                + Double.Parse(DisplayBankNumber)
                + Double.Parse(DisplayOnlineNumber)
                + Double.Parse(DisplayCreditNumber)
                + Double.Parse(DisplayFoodDeliveryNumber)
                + Double.Parse(DisplayEDCNumber);
            string value = GetCurrentValueNumpad();
            // An empty or whitespace current value counts as 0 instead of reaching Double.Parse.
            double currentValue = !string.IsNullOrWhiteSpace(value) ? Double.Parse(value) : 0;
            decimal balance = Math.Max(0, amountRound.Subtract(totalPaidAmount).Addition(currentValue));

            DialogParameters parameters = new DialogParameters();
            parameters.Add("Title", "ราคาขาย");
            parameters.Add("ValueNumpad", 0);
            parameters.Add("NumpadType", NumpadType.Price);
            parameters.Add("Mode", "SellOnCredit");
            parameters.Add("Balance", balance);
            _dialogService.ShowDialogSafe("NumpadView", parameters, r =>
            {

                if (r.Result == ButtonResult.OK)
                {
                    ValueNumpad = r.Parameters.GetValue<double>("ValueNumpad").ToString();
                    if (SelectedPaymentType != 0)
                    {
                        // Any payment type other than 0 caps the entry at the balance, so entering
                        // 120 against a balance of 80 stores 80. Type 0 keeps the value exactly as
                        // entered.
                        double total = Math.Min(balance.ToDouble(), double.Parse(ValueNumpad));
                        ValueNumpad = total.ToString();
                        DisplayNumber = total.ToString();
                        UpdateValueNumpad(total);
                    }
                    else
                    {
                        DisplayNumber = ValueNumpad;
                        UpdateValueNumpad(double.Parse(ValueNumpad));
                    }
                }

            });
        }

        /// <summary>
        /// Renders the PromptPay payload as a 300 by 300 QR code with no margin on a worker thread
        /// and saves it as JPEG into a memory stream. A failure anywhere is logged and clears
        /// QRCodePromtPayImage.
        /// </summary>
        private async Task GenerateQRcode(string code)
        {
            try
            {
                BitmapImage _tmpQRCodeImage = new BitmapImage();
                await Task.Run(() =>
                {
                    using (var ms = new System.IO.MemoryStream())
                    {
                        var writer = new ZXing.BarcodeWriter
                        {
                            Format = ZXing.BarcodeFormat.QR_CODE,
                            Options = new ZXing.Common.EncodingOptions
                            {
                                Height = 300,
                                Width = 300,
                                Margin = 0,
                                PureBarcode = true
                            }
                        };
                        using (var bitmap = writer.Write(code))
                        {
                            bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                            ms.Position = 0;
                        }

                        // The BitmapImage is initialised on the UI thread. CacheOption OnLoad
                        // makes it read the whole stream during EndInit, before the using block
                        // disposes the stream.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            _tmpQRCodeImage.BeginInit();
                            _tmpQRCodeImage.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                            _tmpQRCodeImage.CacheOption = BitmapCacheOption.OnLoad;
                            _tmpQRCodeImage.UriSource = null;
                            _tmpQRCodeImage.StreamSource = ms;
                            _tmpQRCodeImage.EndInit();
                            QRCodePromtPayImage = _tmpQRCodeImage;
                        });
                    }
                });
            }
            catch (Exception e)
            {
                QRCodePromtPayImage = null;
                _logError.Error(e, e.Message);
            }
        }
        /// <summary>
        /// Uses the same render-and-load steps as GenerateQRcode, but sets or clears
        /// QRCodeKbankImage instead.
        /// </summary>
        private async Task GenerateQRCodeKbank(string code)
        {
            try
            {
                BitmapImage _tmpQRCodeImage = new BitmapImage();
                await Task.Run(() =>
                {
                    using (var ms = new System.IO.MemoryStream())
                    {
                        var writer = new ZXing.BarcodeWriter
                        {
                            Format = ZXing.BarcodeFormat.QR_CODE,
                            Options = new ZXing.Common.EncodingOptions
                            {
                                Height = 300,
                                Width = 300,
                                Margin = 0,
                                PureBarcode = true
                            }
                        };
                        using (var bitmap = writer.Write(code))
                        {
                            bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                            ms.Position = 0;
                        }

                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            _tmpQRCodeImage.BeginInit();
                            _tmpQRCodeImage.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                            _tmpQRCodeImage.CacheOption = BitmapCacheOption.OnLoad;
                            _tmpQRCodeImage.UriSource = null;
                            _tmpQRCodeImage.StreamSource = ms;
                            _tmpQRCodeImage.EndInit();
                            QRCodeKbankImage = _tmpQRCodeImage;
                        });
                    }
                });
            }
            catch (Exception e)
            {
                QRCodeKbankImage = null;
                _logError.Error(e, e.Message);
            }
        }
        void OnBankAccountSelection()
        {
            HandleGenerateQRCodePromtPay();
        }
        /// <summary>
        /// Refreshes the PromptPay QR and the customer display for the chosen bank type. It is
        /// async void, and the old QR image is cleared first so a stale code is not shown while the
        /// new one renders.
        /// </summary>
        private async void HandleGenerateQRCodePromtPay()
        {
            QRCodePromtPayImage = null;
            // With no bank type or account, both customer-display views are cleared and a
            // closeDialog activity is published.
            if (BankType == null || SelectedBankAccount == null)
            {

                OnShowBankAccountImageInCustomerDisplay(true);
                OnShowPromptPayInCustomerDisplay(true);
                PublishSOLVENORhowCloseDialogActivity();
                return;
            }

            if (BankType != null && BankType.Equals("Transfer"))
            {
                OnShowPromptPayInCustomerDisplay(true);
                OnShowBankAccountImageInCustomerDisplay();
                PublishSOLVENORhowCloseDialogActivity();
                // The bank-account show event is sent only when the account has QR enabled and a
                // non-blank image. It goes through debounceEvent with a 0.5 second window and uses
                // the amount parsed from DisplayBankNumber.
                if (SelectedBankAccount.qr_code_enabled && !string.IsNullOrWhiteSpace(SelectedBankAccount.image))
                {
                    debounceEvent.Debounce(() =>
                    {
                        PrintReceipt printReceipt = new PrintReceipt
                        {
                            transaction = null,
                            type = PrintReceiptType.SOLVENORhowBankAccount,
                            solveNorhowPromptPay = new SOLVENORhowPromptPay
                            {
                                amount = Double.Parse(DisplayBankNumber)
                            },
                            promptPayData = new PromptPayData() {
                                bankAccount = SelectedBankAccount
                            }
                        };
                        _ea.GetEvent<PrintReceiptSentEvent>().Publish(printReceipt);
                    }, TimeSpan.FromSeconds(0.5));
                }


            }
            else if (BankType != null && BankType.Equals("QRCodePromtPay"))
            {
                if (!string.IsNullOrEmpty(SelectedBankAccount.prompt_pay_number))
                {
                    double amt = Double.Parse(DisplayBankNumber);
                    // Dashes are removed before building the payload, so "12-34-56" becomes
                    // "123456".
                    string cleanMob = SelectedBankAccount.prompt_pay_number.Replace("-", "");
                    string code = Utility.Instance.GetQRCodePromtpayFormat(cleanMob, amt);
                    // A blank payload returns early, which also skips the customer-display calls
                    // after this block.
                    if (string.IsNullOrWhiteSpace(code))
                    {
                        return;
                    }
                    // The QR image is awaited before the show event is published, so the dialog's
                    // image is set first.
                    await GenerateQRcode(code);
                    PublishSOLVENORhowPromtPay(code, amt);
                }
                // These two calls still run when prompt_pay_number is empty, even though no QR was
                // made.
                OnShowBankAccountImageInCustomerDisplay(true);
                OnShowPromptPayInCustomerDisplay(false);
            }
        }
        void PublishSOLVENORhowCloseDialogActivity()
        {
            // A version 1, interactive message with activity "closeDialog". In this file it is
            // published before each debounced customer-display show event and on the
            // empty-selection path.
            SolveNorhowActivityCloseDialog solveNorhowActivityCloseDialog = new SolveNorhowActivityCloseDialog()
            {
                version = 1,
                interactive = true,
                activity = "closeDialog"
            };
            _ea.GetEvent<SOLVENORhowCloseDialogSentEvent>().Publish(solveNorhowActivityCloseDialog);
        }
        void PublishSOLVENORhowPromtPay(string code, double amt)
        {

            // The close activity is sent immediately, and the PromptPay show event with its
            // payload and amount goes through showPromtPayDT with a 0.5 second window.
            PublishSOLVENORhowCloseDialogActivity();
            showPromtPayDT.Debounce(() =>
            {
                PrintReceipt printReceipt = new PrintReceipt
                {
                    transaction = null,
                    type = PrintReceiptType.SOLVENORhowPromptPay,
                    solveNorhowPromptPay = new SOLVENORhowPromptPay
                    {
                        code = code,
                        amount = amt
                    }
                };
                _ea.GetEvent<PrintReceiptSentEvent>().Publish(printReceipt);
            }, TimeSpan.FromSeconds(0.5));
        }
        /// <summary>
        /// Returns early when the customer display LCD is not started. isClear sends a null bank
        /// account rather than the selected one, and any exception is logged and not rethrown.
        /// </summary>
        private void OnShowBankAccountImageInCustomerDisplay(bool isClear = false)
        {
            try
            {
                if (!Utility.Instance.isCustomerDisplayLCDStarted)
                {
                    return;
                }
                PromptPayData data = new PromptPayData()
                {
                    bankAccount = isClear ? null : SelectedBankAccount
                };

                PrintReceipt printReceipt = new PrintReceipt
                {
                    transaction = null,
                    type = PrintReceiptType.ShowBankAccountImageInCustomerDisplay,
                    promptPayData = data
                };
                _ea.GetEvent<PrintReceiptSentEvent>().Publish(printReceipt);
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
            }
        }

        private void PublishSOLVENORhowOnlinePayment()
        {
            // With no selected online payment, or one whose image contains "ic_", only the close
            // activity is published and nothing is shown.
            if (SelectedOnlinePayment == null || (SelectedOnlinePayment != null && SelectedOnlinePayment.image != null && SelectedOnlinePayment.image.Contains("ic_")))
            {
                PublishSOLVENORhowCloseDialogActivity();
                return;
            }
            PublishSOLVENORhowCloseDialogActivity();
            // Otherwise the online-payment show event, with the amount parsed from
            // DisplayOnlineNumber, goes through showOnlinePayDT with a 0.5 second window.
            showOnlinePayDT.Debounce(() =>
            {
                PrintReceipt printReceipt = new PrintReceipt
                {
                    transaction = null,
                    type = PrintReceiptType.SOLVENORhowOnlinePayment,
                    solveNorhowPromptPay = new SOLVENORhowPromptPay
                    {
                        amount = Double.Parse(DisplayOnlineNumber)
                    },
                    promptPayData = new PromptPayData()
                    {
                        onlinePayment = SelectedOnlinePayment
                    }
                };
                _ea.GetEvent<PrintReceiptSentEvent>().Publish(printReceipt);
            }, TimeSpan.FromSeconds(0.5));
        }
    }
}
