/*
 * Turns the amount and method entered on the sale numpad into a SegmentDetail and returns it when
 * the dialog closes, or starts a flow that finishes later. OnSubmitPayment switches on
 * SelectedPaymentType. Cash, bank transfer, PromptPay, card, sell-on-credit, food delivery, typed
 * online and manual EDC entries close the dialog at once with OK. The EDC sale, the QRCodeKbank
 * and QRCodeBeam branches and the webhook online payment leave it open. They finish through
 * HandleInquiryQRCodeKbank with OnSubmitQRCodeBkank, through CashMachineView with
 * executeWebhookPayment, or through OnBeamQrPaid. These paths share _isActionPerformed,
 * _edcSaleInProgress, EDCReferenceCode/EdcUniqueID and the Kbank QR uid held in Utility.
 */
using Newtonsoft.Json;
using solbeto.EDCLib;
using solbeto.EDCLib.Helper;
using solbeto.EDCLib.Model.Enum;
using solbeto.EDCLib.Services;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using Serilog;
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;

namespace solbeto.ViewModels
{
    public partial class NumpadForSaleViewModel : BindableBase, IDialogAware
    {


        /// <summary>
        /// Handles the pay button. When hookOrderId is non-null, the cash branch skips the
        /// machine-only redirect and writes the id into the note. Every exit, including the early
        /// returns inside try, passes through finally, which clears _isActionPerformed. The guard
        /// therefore only blocks re-entry while this synchronous body runs, not while the dialogs,
        /// inquiries or EDC sales it started are still pending.
        /// </summary>
        private void OnSubmitPayment(string hookOrderId = null)
        {
            // A second call that arrives while the first is still executing returns without
            // touching any state.
            if (_isActionPerformed)
            {
                return;
            }

            _isActionPerformed = true;
            try
            {
                // Mixed online payment needs a package_level of 105 or more. When PackageBalance
                // is null the check is skipped and the payment goes ahead. The return still runs
                // finally, so the user can submit again after changing the selection.
                if (isMixOnlinePayment && PackageBalance != null && PackageBalance.package_info.package_level < 105)
                {
                    ShowAlertDialog("อัพเกรดแพคเกจ", "แพคเกจของคุณไม่รองรับการชำระเงินออนไลน์หลายช่องทางพร้อมกัน กรุณาอัพเกรดแพคเกจเพื่อใช้งานฟีเจอร์นี้");
                    return;
                }
                // parameter collects what the caller receives on OK. Each branch adds at most one
                // SegmentDetail or SegmentDetailMulti, and the closing step after the switch adds
                // the kiosk flag and the order list.
                var parameter = new DialogParameters();
                parameter.Add("isNewTotalPaid", isNewTotalPaid);
                string paymentType;
                // Each case value maps to the pay_type written into the record: 0 gives pay_type
                // 1, 5 gives 12, 3 gives 2 or 5, 4 gives 0, 8 gives 9, and case 1 gives 3 or 4 for
                // its typed records.
                switch (SelectedPaymentType)
                {
                    case 0:
                        {
                            var cashMachineConfiguration = Utility.Instance.GetCashMachineConfiguration();
                            // Shops configured for machine-only cash are sent to the cash counter
                            // instead of recording the numpad amount. A non-null hookOrderId skips
                            // this, so an amount already received through a hook is recorded
                            // directly.
                            if (hookOrderId == null && cashMachineConfiguration != null && cashMachineConfiguration.pay_with_machine_only)
                            {
                                OnOpenCashCounter();
                                return;
                            }
                            // The payment is accepted when the typed amount is at least NetTotal
                            // after the shop's rounding rule. Both sides are rounded to 2 decimals
                            // with midpoints away from zero. For example, 100.005 becomes 100.01
                            // and passes against a rounded total of 100.00, while 99.99 fails and
                            // shows NotEnoughPayment. double.Parse uses the current culture and
                            // throws on unreadable text, which the catch below reports.
                            var rounded = Utility.Instance.AdjustRoundingNumber(NetTotal, SolveNorettings.RoundingRule, SolveNorettings.RoundingRuleValue);
                            isPayment = Math.Round(double.Parse(ValueNumpad), 2, MidpointRounding.AwayFromZero) >= Math.Round(rounded, 2, MidpointRounding.AwayFromZero);
                            paymentType = "Cash";
                            if (isPayment)
                            {
                                // price keeps the typed amount as parsed, not the rounded value
                                // used in the check above. The hook id, when present, is the only
                                // note on a cash record.
                                var detail = new SegmentDetail
                                {
                                    pay_type = 1,
                                    price = double.Parse(ValueNumpad),
                                    selected_exchange_rate = SelectedExchangeRate,
                                    new_total_paid = NetTotal,
                                    exchange_payment = ExchangeRatePaid,
                                    note = hookOrderId != null ? ("(HookId: " + hookOrderId + ")") : null
                                };
                                parameter.Add("SegmentDetail", detail);
                            }
                            else
                            {
                                ShowAlertDialog("NotEnoughPayment".Translate(), "");
                                return;
                            }
                        }
                        break;
                    case 1:
                        // paymentType starts empty, so a BankType matching none of the four names
                        // leaves it empty and adds no SegmentDetail. A null BankType makes Equals
                        // throw, which the catch reports.
                        paymentType = "";
                        if (BankType.Equals("Transfer"))
                        {
                            paymentType = "Transfer";
                            // Builds the timestamp from the picked date, hour and minute. The
                            // round trip through yyyy-MM-dd drops any time of day, then
                            // SelectedHour - 7 hours and SelectedMinute minutes are added. With
                            // hour 9 and minute 30 the result is 02:30 on the picked day. With
                            // hour 3, AddHours(-4) crosses midnight and gives 20:30 on the
                            // previous day. The same steps repeat in every branch that sends a
                            // timestamp.
                            DateTime dateTime = DateTime.Parse(SelectedDate);
                            string date = dateTime.ToString("yyyy-MM-dd");
                            dateTime = DateTime.Parse(date);
                            dateTime = dateTime.AddHours(SelectedHour - 7);
                            dateTime = dateTime.AddMinutes(SelectedMinute);
                            // Formatting with the en-US culture keeps digits and separators
                            // independent of the machine's culture. The Z is copied as literal
                            // text; no conversion happens here beyond the hour shift above.
                            string sendDateTime = dateTime.ToString("yyyy-MM-ddTHH:mm:ss.sssZ", new CultureInfo("en-US"));
                            // Only the id, account number and bank id are copied from
                            // SelectedBankAccount. A null SelectedBankAccount throws here and ends
                            // in the catch.
                            var bank = new BankDetail
                            {
                                _id = SelectedBankAccount._id,
                                account_number = SelectedBankAccount.account_number,
                                bank_id = SelectedBankAccount.bank_id
                            };
                            // pay_type 3 marks a transfer. The PromptPay branch below builds the
                            // same record with pay_type 4.
                            var detail = new SegmentDetail
                            {
                                pay_type = 3,
                                price = double.Parse(ValueNumpad),
                                timestamp = sendDateTime,
                                reference_number = ReferenceNumber,
                                note = Note,
                                bank_id = SelectedBankAccount._id,
                                bank_detail = bank,
                                selected_exchange_rate = SelectedExchangeRate,
                                new_total_paid = NetTotal,
                                exchange_payment = ExchangeRatePaid
                            };
                            parameter.Add("SegmentDetail", detail);
                        }
                        else if (BankType.Equals("QRCodePromtPay"))
                        {
                            paymentType = "QRCodePromtPay";
                            DateTime dateTime = DateTime.Parse(SelectedDate);
                            string date = dateTime.ToString("yyyy-MM-dd");
                            dateTime = DateTime.Parse(date);
                            dateTime = dateTime.AddHours(SelectedHour - 7);
                            dateTime = dateTime.AddMinutes(SelectedMinute);
                            string sendDateTime = dateTime.ToString("yyyy-MM-ddTHH:mm:ss.sssZ", new CultureInfo("en-US"));
                            var bank = new BankDetail
                            {
                                _id = SelectedBankAccount._id,
                                account_number = SelectedBankAccount.account_number,
                                bank_id = SelectedBankAccount.bank_id
                            };
                            var detail = new SegmentDetail
                            {
                                pay_type = 4,
                                price = double.Parse(ValueNumpad),
                                timestamp = sendDateTime,
                                reference_number = ReferenceNumber,
                                note = Note,
                                bank_id = SelectedBankAccount._id,
                                bank_detail = bank,
                                selected_exchange_rate = SelectedExchangeRate,
                                new_total_paid = NetTotal,
                                exchange_payment = ExchangeRatePaid
                            };
                            parameter.Add("SegmentDetail", detail);
                        }
                        else if (BankType.Equals("QRCodeKbank"))
                        {
                            paymentType = "QRCodeKbank";
                            // An inquiry needs both the merchant id and the partner transaction
                            // uid kept from the last generated QR. If either is blank, the QR is
                            // reported as expired and the QR cache is cleared.
                            if (!string.IsNullOrWhiteSpace(MerchantId) && !string.IsNullOrWhiteSpace(Utility.Instance.latestKbankPartnerTxnUid))
                            {
                                // HandleInquiryQRCodeKbank is async void, so this call returns at
                                // its first await and OnSubmitPayment carries on. The dialog stays
                                // open because the check after the switch skips closing for
                                // QRCodeKbank. Only a PAID status later closes it, through
                                // OnSubmitQRCodeBkank.
                                HandleInquiryQRCodeKbank();
                            }
                            else
                            {
                                _log.Information("QR API Submit => Expire");
                                ClearCacheQRCodeKbank();
                                ShowAlertDialog("", "QR Code หมดอายุ");
                            }
                        }
                        else if (BankType.Equals("QRCodeBeam"))
                        {
                            paymentType = "QRCodeBeam";
                            // CheckStatusAsync is started without being awaited, and the closing
                            // check after the switch leaves the dialog open for QRCodeBeam.
                            // Exceptions it raises after its first await do not reach the catch
                            // below.
                            BeamQr.CheckStatusAsync();
                        }
                        break;
                    case 2:
                        paymentType = "Online";
                        if (isMixOnlinePayment)
                        {
                            // ToList hands the caller a new list built from
                            // OnlinePaymentSegmentList, so later changes to that collection don't
                            // alter what is returned.
                            parameter.Add("SegmentDetailMulti", OnlinePaymentSegmentList.ToList());
                        }
                        else
                        {
                            // Online methods whose th_name contains (WebHook) are settled through
                            // CashMachineView instead of being recorded from the typed fields.
                            if (SelectedOnlinePayment.th_name.Contains("(WebHook)"))
                            {
                                // A separate DialogParameters feeds CashMachineView; the outer
                                // parameter is kept for this dialog's own result.
                                DialogParameters parameters = new DialogParameters();
                                parameters.Add("NetTotal", this.NetTotal);
                                parameters.Add("dbname", this.ShopSetting.dbname);

                                // The order title is the first product's name, with .. appended
                                // when there is more than one item. An empty OrderProductList
                                // throws on index 0 and ends in the catch.
                                if (OrderProductList.Count > 1)
                                {
                                    parameters.Add("OrderTitle", OrderProductList[0].name + "..");
                                }
                                else
                                {
                                    parameters.Add("OrderTitle", OrderProductList[0].name);
                                }

                                parameters.Add("SelectedOnlinePayment", this.SelectedOnlinePayment);
                                // The callback reuses the captured parameter, so the
                                // isNewTotalPaid added above travels with the webhook result. An
                                // OK result records the payment with the order id, cash-in amount
                                // and optional manual note returned by CashMachineView. Any other
                                // result cancels this dialog.
                                _dialogService.ShowDialogSafe("CashMachineView", parameters, r =>
                                {
                                    if (r.Result == ButtonResult.OK)
                                    {
                                        // รับ hookOrderId ที่ CashMachineView ส่งกลับมาผ่าน Dialog Parameters
                                        string responseOrderId = r.Parameters.GetValue<string>("order_id");
                                        // A missing cashin reads as 0, which executeWebhookPayment
                                        // treats as no cash-in and replaces with the numpad value.
                                        double responseCashin = r.Parameters.GetValue<double>("cashin");
                                        // รับ manual_note ที่ CashMachineView ส่งกลับมา (ถ้ามี)
                                        string manualNote = r.Parameters.GetValue<string>("manual_note");

                                        executeWebhookPayment("Cash", parameter, responseOrderId, responseCashin, manualNote);
                                    }
                                    else
                                    {
                                        OnCancel();
                                    }
                                });
                                // Returning here skips the closing block and the analytics below.
                                // executeWebhookPayment does both itself once CashMachineView
                                // reports OK.
                                return;
                            }
                            else
                            {
                                DateTime dateTime = DateTime.Parse(SelectedDate);
                                string date = dateTime.ToString("yyyy-MM-dd");
                                dateTime = DateTime.Parse(date);
                                dateTime = dateTime.AddHours(SelectedHour - 7);
                                dateTime = dateTime.AddMinutes(SelectedMinute);
                                string sendDateTime = dateTime.ToString("yyyy-MM-ddTHH:mm:ss.sssZ", new CultureInfo("en-US"));
                                // pay_type 6 is the typed online payment. It carries the selected
                                // method both as an id and as the whole object.
                                var detail = new SegmentDetail
                                {
                                    pay_type = 6,
                                    price = double.Parse(ValueNumpad),
                                    timestamp = sendDateTime,
                                    reference_number = ReferenceNumber,
                                    note = Note,
                                    online_pay_id = SelectedOnlinePayment._id,
                                    online_pay_detail = SelectedOnlinePayment,
                                    selected_exchange_rate = SelectedExchangeRate,
                                    new_total_paid = NetTotal,
                                    exchange_payment = ExchangeRatePaid
                                };
                                parameter.Add("SegmentDetail", detail);
                            }
                        }
                        break;
                    case 5:
                        {
                            paymentType = "FoodDelivery";
                            DateTime dateTime = DateTime.Parse(SelectedDate);
                            string date = dateTime.ToString("yyyy-MM-dd");
                            dateTime = DateTime.Parse(date);
                            dateTime = dateTime.AddHours(SelectedHour - 7);
                            dateTime = dateTime.AddMinutes(SelectedMinute);
                            string sendDateTime = dateTime.ToString("yyyy-MM-ddTHH:mm:ss.sssZ", new CultureInfo("en-US"));
                            // Unlike the other typed payments here, food delivery records carry no
                            // exchange-rate fields.
                            var detail = new SegmentDetail
                            {
                                pay_type = 12,
                                price = double.Parse(ValueNumpad),
                                timestamp = sendDateTime,
                                reference_number = ReferenceNumber,
                                note = Note,
                                food_delivery_id = SelectedFoodDelivery._id,
                                food_delivery_detail = SelectedFoodDelivery,
                                new_total_paid = NetTotal,

                            };
                            parameter.Add("SegmentDetail", detail);
                        }
                        break;
                    case 3:
                        {
                            paymentType = "CreditOrDebit";
                            // The card's bank is copied by names, abbreviation and image, rather
                            // than by account fields as in the bank branches. A null SelectedBank
                            // or SelectedCreditCard throws into the catch.
                            var bank = new BankDetail()
                            {
                                _id = SelectedBank._id,
                                name_th = SelectedBank.name_th,
                                name_en = SelectedBank.name_en,
                                abbreviation = SelectedBank.abbreviation,
                                image = SelectedBank.image
                            };
                            // pay_type is 2 when CardType equals Credit and 5 for any other value.
                            var detail = new SegmentDetail
                            {
                                pay_type = CardType.Equals("Credit") ? 2 : 5,
                                price = double.Parse(ValueNumpad),
                                credit_type_id = SelectedCreditCard._id,
                                bank_id = SelectedBank._id,
                                last_4_digits = LastFourDigits,
                                trace_number = TraceNumber,
                                note = Note,
                                credit_detail = SelectedCreditCard,
                                bank_detail = bank,
                                selected_exchange_rate = SelectedExchangeRate,
                                new_total_paid = NetTotal,
                                exchange_payment = ExchangeRatePaid
                            };
                            parameter.Add("SegmentDetail", detail);
                        }
                        break;
                    case 4:
                        {
                            paymentType = "SellOnCredit";
                            // Sell-on-credit attaches the member and parses MemberType as an
                            // integer; a non-numeric MemberType throws into the catch.
                            // isMultiplePay is true only when MultiplePayType is the string 2.
                            var detail = new SegmentDetail
                            {
                                pay_type = 0,
                                price = double.Parse(ValueNumpad),
                                member = SelectedMember,
                                member_type = int.Parse(MemberType),
                                selected_exchange_rate = SelectedExchangeRate,
                                new_total_paid = NetTotal,
                                exchange_payment = ExchangeRatePaid
                            };
                            parameter.Add("SegmentDetail", detail);
                            parameter.Add("isMultiplePay", MultiplePayType.Equals("2"));
                        }
                        break;
                    case 6:
                        paymentType = "EDC";
                        // A sale is sent only when the terminal is connected and an EDC method is
                        // selected. Otherwise an alert is shown, and because the closing check
                        // skips type 6, the dialog stays open.
                        if (isEDCConnected && SelectedEDCPayment != null)
                        {
                            // sale dup guard:
                            //   EDC machine already processing a sale → ignore duplicate submit
                            if (_edcSaleInProgress)
                            {
                                _log.Information($"EDC SALE already in progress — ignore duplicate submit (กัน reference mismatch จาก double-send). " +
                                                 $"CurrentRef: {EDCReferenceCode}, Total: {NetTotal}");
                            }
                            else
                            {
                                // _edcSaleInProgress stays set after this method returns, so later
                                // submits hit the duplicate guard above. The catch below clears it
                                // when building or sending the sale throws.
                                _edcSaleInProgress = true;
                                _edcCloseConfirmedByUser = false; // reset close-confirmation genuineness flag for this new transaction
                                EDCPaymentAmount = NetTotal;
                                ShowLoading();
                                // Kiosk + non-KBank (FW/BEAM): firmware may re-prompt (e.g. re-insert card)
                                // and the default 25s window used to expire before external-merchant QRs could settle.
                                var edcTotalTimeoutSeconds = SelectedEDCPayment.type.Equals("credit_debit")
                                    ? 60
                                    : GetEDCTimeoutRequest(SelectedEDCPayment.provider);
                                // Card sales get a fixed 60-second overall timeout, and other EDC
                                // types use GetEDCTimeoutRequest for the provider.
                                // _edcQrPollingActive records whether IsKioskQrWalletEdc classed
                                // this sale as a kiosk QR/wallet sale.
                                var isKioskQrWalletSale = IsKioskQrWalletEdc();
                                _edcQrPollingActive = isKioskQrWalletSale;
                                // Two timers start before anything is sent: the overall sale
                                // timeout and a 10-second wait for the acknowledgement.
                                // CanCloseDialogForEDC is cleared for the sale; the
                                // unsupported-type branch sets it back to true.
                                StartEDCTimeout(edcTotalTimeoutSeconds);
                                StartEDCACKTimeout(10); // 10 วินาที
                                CanCloseDialogForEDC = false;
                                // Both fields hold the selected provider. The payload generators
                                // receive edcProvider, and SendData receives _activeEDCProvider.
                                _activeEDCProvider = SelectedEDCPayment.provider;
                                edcProvider = _activeEDCProvider;
                                if (_activeEDCProvider == ProviderType.BEAM)
                                {
                                    // The 10-second acknowledgement timer started above is stopped
                                    // at once, because this branch goes to ProcessBeamSale instead
                                    // of the socket send.
                                    StopEDCACKTimeout();
                                    // Correctness: EDCService.SendData() silently no-ops for the BEAM provider (no machine socket send),
                                    // so the independent BEAM payment flow (IsBEAM=true) must branch out BEFORE the machine-socket path.
                                    ProcessBeamSale();
                                }
                                else
                                {
                                    // For KBANK, the model is SolveNorettings.EDCModel parsed as
                                    // an integer, falling back to 1 when blank. Other providers
                                    // use GetKTCEDCModel. A non-numeric setting makes int.Parse
                                    // throw, which the catch reports while also clearing
                                    // _edcSaleInProgress.
                                    edcModel = (EDCModelType)((_activeEDCProvider == ProviderType.KBANK) ?
                                        (!string.IsNullOrWhiteSpace(SolveNorettings.EDCModel) ? int.Parse(SolveNorettings.EDCModel) : 1)
                                        : (int)GetKTCEDCModel());
                                    // Every supported type follows the same steps: build the
                                    // payload for NetTotal, keep its reference and unique id in
                                    // EDCReferenceCode and EdcUniqueID, log, then send through
                                    // EDCService.
                                    if (SelectedEDCPayment.type.Equals("credit_debit"))
                                    {
                                        // paytype = 1: บัตรเครดิต/เดบิต
                                        (string payload, string reference, string uniqueID) = EDCHelper.Instance.GenerateSaleCreditCardPayload(NetTotal, edcProvider);
                                        _log.Information($"EDC SendData => Provider: {edcProvider}, PayType: {SelectedEDCPayment.type}, Reference: {reference}, UniqueID: {uniqueID}, Payload: {payload}");
                                        EDCReferenceCode = reference;
                                        EdcUniqueID = uniqueID;
                                        EDCService.Instance.SendData(payload, _activeEDCProvider);
                                    }
                                    else if (SelectedEDCPayment.type.Equals("promptpay"))
                                    {
                                        // paytype = 2: สแกนจ่าย PromptPay
                                        var walletType = WalletType.ThaiQRPayment;
                                        // PromptPay starts from the Thai QR wallet. It widens to
                                        // the combined wallet when the model uses a combined type
                                        // and both shop flags are on. For KTC it also widens when
                                        // both ktcEDCSettings flags are on. Example: KTC with
                                        // supportThaiQRPromptPay and supportQRCredit both true
                                        // gets the combined type even if the shop-level flags are
                                        // off.
                                        if (edcModel.UsesCombinedQRWalletType() && SolveNorettings.isEDCSupportThaiQRPromptPay && SolveNorettings.isEDCSupportQRCredit)
                                        {
                                            walletType = WalletType.ThaiQRPaymentAndQRCredit;
                                        }
                                        if (_activeEDCProvider == ProviderType.KTC)
                                        {
                                            var ktcEDC = SolveNorettings.ExtraSettingsObj?.ktcEDCSettings ?? null;
                                            if (ktcEDC != null && ktcEDC.supportThaiQRPromptPay && ktcEDC.supportQRCredit)
                                            {
                                                walletType = WalletType.ThaiQRPaymentAndQRCredit;
                                            }
                                        }
                                        (string payload, string reference, string uniqueID) = EDCHelper.Instance.GenerateSaleWalletPayload(walletType, NetTotal, edcProvider);
                                        _log.Information($"EDC SendData => PayType: {SelectedEDCPayment.type}, Reference: {reference}, UniqueID: {uniqueID}, Payload: {payload}");
                                        EDCReferenceCode = reference;
                                        EdcUniqueID = uniqueID;
                                        EDCService.Instance.SendData(payload, _activeEDCProvider);
                                    }
                                    else if (SelectedEDCPayment.type.Equals("alipay"))
                                    {
                                        // paytype = 3: สแกนจ่าย ALIPAY
                                        (string payload, string reference, string uniqueID) = EDCHelper.Instance.GenerateSaleWalletPayload(WalletType.AliPay, NetTotal, edcProvider);
                                        _log.Information($"EDC SendData => PayType: {SelectedEDCPayment.type}, Reference: {reference}, UniqueID: {uniqueID}, Payload: {payload}");
                                        EDCReferenceCode = reference;
                                        EdcUniqueID = uniqueID;
                                        EDCService.Instance.SendData(payload, _activeEDCProvider);
                                    }
                                    else if (SelectedEDCPayment.type.Equals("wechat_pay"))
                                    {
                                        // paytype = 4: WECHATPAY
                                        (string payload, string reference, string uniqueID) = EDCHelper.Instance.GenerateSaleWalletPayload(WalletType.WeChat, NetTotal, edcProvider);
                                        _log.Information($"EDC SendData => PayType: {SelectedEDCPayment.type}, Reference: {reference}, UniqueID: {uniqueID}, Payload: {payload}");
                                        EDCReferenceCode = reference;
                                        EdcUniqueID = uniqueID;
                                        EDCService.Instance.SendData(payload, _activeEDCProvider);
                                    }
                                    else if (SelectedEDCPayment.type.Equals("qr_credit_card"))
                                    {
                                        // paytype = 5: สแกนจ่าย QR Credit Card
                                        var walletType = WalletType.QRCredit;
                                        // QR credit starts from QRCredit and widens by the same
                                        // model-and-shop-flags rule, without the KTC-specific
                                        // check used for PromptPay.
                                        if (edcModel.UsesCombinedQRWalletType() && SolveNorettings.isEDCSupportThaiQRPromptPay && SolveNorettings.isEDCSupportQRCredit)
                                        {
                                            walletType = WalletType.ThaiQRPaymentAndQRCredit;
                                        }
                                        (string payload, string reference, string uniqueID) = EDCHelper.Instance.GenerateSaleWalletPayload(walletType, NetTotal, edcProvider);
                                        _log.Information($"EDC SendData => PayType: {SelectedEDCPayment.type}, Reference: {reference}, UniqueID: {uniqueID}, Payload: {payload}");
                                        EDCReferenceCode = reference;
                                        EdcUniqueID = uniqueID;
                                        EDCService.Instance.SendData(payload, _activeEDCProvider);
                                    }
                                    else
                                    {
                                        // An EDC type with no payload builder ends the attempt:
                                        // loading is hidden, closing is allowed again and an alert
                                        // names the method.
                                        HideLoading();
                                        CanCloseDialogForEDC = true;
                                        _log.Information($"EDC SendData => ไม่รองรับช่องทางนี้ {SelectedEDCPayment.name_th}");
                                        ShowAlertDialog("DialogConfirmErrorCommonTitle".Translate(), "EDCChannelNotSupported".Translate() + " " + SelectedEDCPayment.name_th);
                                    }
                                }
                            }



                        }
                        else
                        {
                            _log.Information($"EDC SendData => กรุณาตรวจสอบการเชื่อมต่อเครื่องรูดบัตร EDC");
                            ShowAlertDialog("DialogConfirmErrorCommonTitle".Translate(), "EDCCheckConnection".Translate());
                        }
                        break;
                    case 8:
                        {
                            // A manual EDC entry is built from fields the user typed, such as
                            // trace number, approval code and note. Loading and the
                            // acknowledgement timer are stopped and closing is allowed before the
                            // record is built.
                            paymentType = "EDCManual";
                            HideLoading();
                            StopEDCACKTimeout();
                            CanCloseDialogForEDC = true;
                            // edc_detail stores the provider and model as text from
                            // _activeEDCProvider and edcModel, using the values those fields hold
                            // at this moment.
                            var detail = new SegmentDetail
                            {
                                pay_type = 9,
                                price = double.Parse(ValueNumpad),
                                trace_number = TraceNumber,
                                approval_code = ApprovalCode,
                                note = Note,
                                new_total_paid = NetTotal,
                                edc_detail = new EDCPayment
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
                            // Card entries add the last four digits and the chosen card type.
                            // Every other EDC type records the typed reference number instead.
                            if (SelectedEDCPayment.type.Equals("credit_debit"))
                            {
                                // paytype = 1: บัตรเครดิต/เดบิต
                                detail.last_4_digits = LastFourDigits;
                                detail.credit_detail = SelectedCreditCard;
                            }
                            else
                            {
                                // paytype = 2, 3, 4: สแกนจ่าย ลูกค้า scan payment
                                detail.reference_number = ReferenceNumber;
                                // promptpay
                                if (SelectedEDCPayment.type.Equals("promptpay"))
                                {
                                    // PromptPay looks up the bank account whose _id equals
                                    // SolveNorettings.EDCBank. A null list or no match leaves
                                    // bank_detail unset rather than failing.
                                    var _EDCBank = this.BankAccountList == null ? null : this.BankAccountList.Where(item => item._id.Equals(SolveNorettings.EDCBank)).FirstOrDefault();
                                    if (_EDCBank != null)
                                    {
                                        detail.bank_detail = new BankDetail()
                                        {
                                            _id = _EDCBank._id,
                                            account_number = _EDCBank.account_number,
                                            bank_id = _EDCBank.bank_id,
                                        };
                                    }
                                }
                            }
                            parameter.Add("SegmentDetail", detail);
                        }
                        break;
                    default:
                        paymentType = "";
                        break;
                }
                // Runs for every branch that reaches here, but reports only in kiosk mode and only
                // when a payment type name was set.
                SendKioskPaymentDebug(paymentType);
                // Closing is deferred for every EDC attempt and for the QRCodeKbank and QRCodeBeam
                // branches, even when they only showed an alert. Every other outcome that reaches
                // here closes the dialog with OK, after clearing the Kbank QR cache.
                if (SelectedPaymentType == 6 || (SelectedPaymentType == 1 && (BankType.Equals("QRCodeKbank") || BankType.Equals("QRCodeBeam"))))
                {
                    // EDC: รอ firmware cloud ACK (approve/fail) ก่อน — OnEDCACKReceived จะเป็นผู้ปิด dialog ให้
                }
                else
                {
                    ClearCacheQRCodeKbank();
                    CanCloseDialogForQRKbank = true;
                    parameter.Add("isKioskModeForSale", isKioskModeForSale);
                    parameter.Add("orders", OrderProductList);
                    RequestClose?.Invoke(new DialogResult(ButtonResult.OK, parameter));
                }
                // The analytics event is sent for every outcome that reaches the end of try,
                // deferred or not, using the payment type name, which may be empty.
                SendTrackAnlytics("PaymentType " + paymentType);
            }
            catch (Exception ex)
            {
                // Clearing _edcSaleInProgress lets the user retry an EDC sale whose setup threw.
                // The exception message is shown to the user as it is.
                _edcSaleInProgress = false;
                _logError.Error(ex, ex.Message);
                ShowAlertDialog("DialogConfirmErrorCommonTitle".Translate(), ex.Message);
            }
            finally
            {
                _isActionPerformed = false;
            }

        }

        /// <summary>
        /// Posts the given action text, with the shop info held by Utility, to the payment-hook
        /// notification channel.
        /// </summary>
        void SendDebugTelegram(string action)
        {
            var shopInfo = Utility.Instance.ShopInfo;
            Utility.Instance.NotifyTelegramValneLix(action, TelegramChannel.PAYMENT_HOOK, shopInfo);
        }

        /// <summary>
        /// Kiosk-only diagnostic. It builds a message with shop name, app version, total, payment
        /// type, item count and order details, then writes it to the log and posts it to the kiosk
        /// channel.
        /// </summary>
        void SendKioskPaymentDebug(string paymentType)
        {
            if (!isKioskMode) { return; }
            if (string.IsNullOrEmpty(paymentType)) { return; }

            var version = Utility.Instance.Version;
            var mainPackageName = PackageBalance != null && PackageBalance.main_package != null ?
                                 $"({PackageBalance.main_package.package.name})" : "";
            // The main package name is appended in parentheses only when both PackageBalance and
            // main_package exist. A shop named A on package B gives the first line A(B); otherwise
            // the line is just A.
            var text = $"{ShopSetting.name + mainPackageName}\nจาก OBLAREX-Windows v{version}";

            var orders = OrderProductList;
            string orderDetailText = getOrderDetailText(orders);

            // orders?.Count ?? 0 reports 0 items when OrderProductList is null.
            text += $"\n\nPayment-Debug Pay: Total: {NetTotal}, PayType: {paymentType}, ItemCount: {orders?.Count ?? 0}\n{orderDetailText}";
            _log.Information(text);

            Utility.Instance.NotifyTelegramValneLix(text, TelegramChannel.KIOSK, "");
        }

        /// <summary>
        /// Finishes a webhook online payment after CashMachineView returns OK. paymentType only
        /// labels the analytics event; the record always uses pay_type 1 with the selected online
        /// method attached.
        /// </summary>
        private void executeWebhookPayment(string paymentType, DialogParameters parameter, string hookOrderId, double cashIn, string manualNote = null)
        {
            DateTime dateTime = DateTime.Parse(SelectedDate);
            string date = dateTime.ToString("yyyy-MM-dd");
            dateTime = DateTime.Parse(date);
            dateTime = dateTime.AddHours(SelectedHour - 7);
            dateTime = dateTime.AddMinutes(SelectedMinute);
            string sendDateTime = dateTime.ToString("yyyy-MM-ddTHH:mm:ss.sssZ", new CultureInfo("en-US"));
            // A positive cash-in amount from the dialog takes priority over the numpad value, and
            // 0 or less falls back to parsing ValueNumpad. For example, cashIn 150 records 150
            // even if the numpad shows 120.
            double priceResult = cashIn > 0 ? cashIn : double.Parse(ValueNumpad);

            // เพิ่ม HookId (และ manualNote ถ้ามี) ไว้ใน note
            string hookNote;
            // The note puts the hook id first, then the manual note if any, then the user's Note.
            // With id A1, manual note late and Note extra, it reads (HookId: A1) late extra.
            // Without a manual note it reads (HookId: A1) extra.
            if (string.IsNullOrEmpty(manualNote))
            {
                hookNote = "(HookId: " + hookOrderId + ") " + Note;
            }
            else
            {
                hookNote = "(HookId: " + hookOrderId + ") " + manualNote + " " + Note;
            }

            var detail = new SegmentDetail
            {
                pay_type = 1,
                price = priceResult,
                timestamp = sendDateTime,
                reference_number = ReferenceNumber,
                note = hookNote,
                online_pay_id = SelectedOnlinePayment._id,
                online_pay_detail = SelectedOnlinePayment,
                selected_exchange_rate = SelectedExchangeRate,
                new_total_paid = NetTotal,
                exchange_payment = ExchangeRatePaid
            };
            parameter.Add("SegmentDetail", detail);
            // This is reached from the Online branch, where SelectedPaymentType is 2, so the
            // condition is false and the dialog closes with OK. Unlike the check in
            // OnSubmitPayment, it has no QRCodeBeam case.
            if (SelectedPaymentType == 6 || (SelectedPaymentType == 1 && BankType.Equals("QRCodeKbank")))
            {
                // EDC: รอ firmware cloud ACK (approve/fail) ก่อน — OnEDCACKReceived จะเป็นผู้ปิด dialog ให้
            }
            else
            {
                ClearCacheQRCodeKbank();
                CanCloseDialogForQRKbank = true;
                parameter.Add("isKioskModeForSale", isKioskModeForSale);
                parameter.Add("orders", OrderProductList);
                RequestClose?.Invoke(new DialogResult(ButtonResult.OK, parameter));
            }
            SendTrackAnlytics("PaymentType " + paymentType);
        }

        /// <summary>
        /// Asks the repository for the status of the last Kbank QR by its partner transaction uid
        /// and reacts to the answer. Because it is async void, its exceptions never reach the
        /// caller. It catches all of them itself and tells the user to check the customer's slip.
        /// </summary>
        private async void HandleInquiryQRCodeKbank()
        {
            try
            {
                _log.Information($"QR API Inquiry Start => totalPaid: {ValueNumpad}, partnerTxnUid: {Utility.Instance.latestKbankPartnerTxnUid}");
                isLoadingInquiry = true;
                var resp = await _repository.InquiryQRCodeKbank(Utility.Instance.latestKbankPartnerTxnUid);
                // inquiryQRCodeCounter counts answered inquiries and is set back to 0 on PAID.
                inquiryQRCodeCounter += 1;
                isLoadingInquiry = false;
                // A null response, or a status other than the five handled below, shows nothing
                // and leaves the dialog open.
                if (resp != null)
                {
                    string status = resp.txnStatus;
                    string partnerTxnUid = resp.partnerTxnUid;
                    string txnNo = resp.txnNo;
                    _log.Information($"QR API Inquiry Resp => status: {status}, txnNo: {txnNo}, totalPaid: {ValueNumpad}, partnerTxnUid: {Utility.Instance.latestKbankPartnerTxnUid}");
                    switch (status)
                    {
                        // REQUESTED keeps the cached QR, so the user can press submit and inquire
                        // again. EXPIRED, CANCELLED and VOIDED clear it first.
                        case "REQUESTED":
                            ShowAlertDialog("", "ยังไม่มีการชำระเงิน " + Utility.Instance.DisplayCurrencyType(double.Parse(ValueNumpad)) + " บาท");
                            break;
                        case "EXPIRED":
                            ClearCacheQRCodeKbank();
                            ShowAlertDialog("", "QR Code หมดอายุ");
                            break;
                        case "CANCELLED":
                            ClearCacheQRCodeKbank();
                            ShowAlertDialog("", "QR Code ถูกยกเลิกไปแล้ว");
                            break;
                        case "VOIDED":
                            ClearCacheQRCodeKbank();
                            ShowAlertDialog("", "QR Code Voided");
                            break;
                        case "PAID":
                            inquiryQRCodeCounter = 0;
                            OnSubmitQRCodeBkank(txnNo);
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Information($"QR API Inquiry Error => msg: {ex.Message}, totalPaid: {ValueNumpad}, partnerTxnUid: {Utility.Instance.latestKbankPartnerTxnUid}");
                _logError.Error(ex, ex.Message);
                isLoadingInquiry = false;
                ShowAlertDialog("ไม่สามารถเชื่อมต่อได้", "กรุณาตรวจสอบสลิปลูกค้าโดยตรง ว่าชำระเงินสำเร็จหรือไม่");
            }
        }
        /// <summary>
        /// Closes the dialog with a pay_type 11 record once the Kbank QR reports PAID. The
        /// reference is the partner transaction uid, and the note holds the txnNo returned by the
        /// inquiry.
        /// </summary>
        private void OnSubmitQRCodeBkank(string txnNo = "")
        {
            _log.Information($"QR API Submit PAID => txnNo: {txnNo}, totalPaid: {ValueNumpad}, partnerTxnUid: {Utility.Instance.latestKbankPartnerTxnUid}");
            var parameter = new DialogParameters();
            parameter.Add("isNewTotalPaid", isNewTotalPaid);
            // The record is built before ClearCacheQRCodeKbank runs, so reference_number is read
            // from the uid still in place. The timestamp comes from Utility's current time, not
            // from the date pickers.
            var detail = new SegmentDetail
            {
                pay_type = 11,
                price = double.Parse(ValueNumpad),
                timestamp = Utility.Instance.GetDateTimeCurrent(),
                reference_number = Utility.Instance.latestKbankPartnerTxnUid,
                note = txnNo
            };
            parameter.Add("SegmentDetail", detail);

            ClearCacheQRCodeKbank();
            CanCloseDialogForQRKbank = true;
            parameter.Add("isKioskModeForSale", isKioskModeForSale);
            parameter.Add("orders", OrderProductList);
            RequestClose?.Invoke(new DialogResult(ButtonResult.OK, parameter));
        }

        /// <summary>
        /// Beam: ชำระ QR สำเร็จ → ปิด dialog ส่ง pay_type = 15 พร้อม chargeId และ merchant id (ทำงานครั้งเดียวต่อรายการ)
        /// </summary>
        private void OnBeamQrPaid(string chargeId, double chargedAmount)
        {
            // _beamQrPaidHandled is not cleared here, so any further call returns at once while
            // the flag stays set.
            if (_beamQrPaidHandled) { return; }
            _beamQrPaidHandled = true;
            _log.Information($"QR Beam Submit PAID => chargeId: {chargeId}, amount: {chargedAmount}, merchant: {BeamMerchantId}");
            var parameter = new DialogParameters();
            parameter.Add("isNewTotalPaid", isNewTotalPaid);
            // price is the charged amount passed in, not the numpad value. merchant_id carries
            // BeamMerchantId, and the chargeId becomes the reference number.
            var detail = new SegmentDetail
            {
                pay_type = 15,
                price = chargedAmount,
                timestamp = Utility.Instance.GetDateTimeCurrent(),
                reference_number = chargeId,
                merchant_id = BeamMerchantId
            };
            parameter.Add("SegmentDetail", detail);
            parameter.Add("isKioskModeForSale", isKioskModeForSale);
            parameter.Add("orders", OrderProductList);
            SafeRequestClose(new DialogResult(ButtonResult.OK, parameter));
        }
    }
}
