/*
 * Handles the payment side of a sale dialog. It mirrors the bank or online QR onto a customer
 * display, tracks the active numpad tab, decides when submit is enabled, and turns the typed
 * amounts for each channel into SegmentDetail records returned to the caller. Display, print and
 * download requests all go out as PrintReceipt messages on PrintReceiptSentEvent through _ea, so
 * nothing here draws or prints directly. Amounts live as strings in the Display*Number properties
 * and are parsed with double.Parse wherever this code reads them. Submit flows from
 * OnSubmitPayment to the Beam card flow, OnSubmitMixedPayment or OnSubmitSingleChannelPayment. The
 * mixed path ends by starting a Kbank inquiry, starting an EDC device sale or closing the dialog
 * with the segments.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows;
using System.Windows.Input;
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using solbeto.Events;
using solbeto.EDCLib.Helper;
using solbeto.EDCLib.Model.Enum;
using solbeto.EDCLib.Services;
using solbeto.EDCLib.Model;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;
using solbeto.Properties;
using solbeto.Services;
using solbeto.Extensions;
using QRCoder;

namespace solbeto.ViewModels
{
    public partial class NumpadForCreditSaleViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Pushes the bank tab's QR and amount to the customer display, or a blanked payload when
        /// isClear is set. The payload depends on BankType. Kbank carries its image, account name,
        /// a loading flag while QRCodeKbankImage is null, and a creation time. PromptPay carries
        /// its own image. Transfer always sends a zero, image-less payload whatever isClear says.
        /// Any other BankType publishes nothing. Exceptions, such as a non-numeric
        /// DisplayBankNumber, are logged and swallowed, so the display simply keeps what it had.
        /// </summary>
        private void OnShowPromptPayInCustomerDisplay(bool isClear = false)
        {
            try
            {
                // Both guards return quietly: with the display not started or no bank type chosen
                // there is nothing to show or clear.
                if (!Utility.Instance.isCustomerDisplayLCDStarted) { return; }
                if (BankType == null) { return; }

                if (BankType.Equals("QRCodeBeam"))
                {
                    // Beam owns its own customer-display QR.
                    // Only clear it — never overwrite with the generic PromptPay QR.
                    if (isClear) ClearBeamQrFromCustomerDisplay();
                    return;
                }

                PromptPayData promptPayData;
                if (BankType.Equals("QRCodeKbank"))
                {
                    string latestPartnerTxnUid = Utility.Instance.latestKbankPartnerTxnUid;
                    // With isClear, the amount, image and type are blanked, but the account name
                    // and the loading flag are still filled from current state.
                    promptPayData = new PromptPayData
                    {
                        promptPayAmt = isClear ? 0 : double.Parse(DisplayBankNumber),
                        promptPayBitmap = isClear ? null : QRCodeKbankImage,
                        qrcodeType = isClear ? null : BankType,
                        kbankAccountName = MerchantAccountName,
                        isLoadingQRCodeKbank = QRCodeKbankImage == null
                    };

                    // The creation time comes from the second '_'-separated part of the uid. A uid
                    // without '_', or a part DateTime.Parse cannot read, throws here, and the
                    // catch drops the whole update before anything is published.
                    if (!string.IsNullOrWhiteSpace(latestPartnerTxnUid))
                    {
                        string dateString = latestPartnerTxnUid.Split('_')[1];
                        promptPayData.qrcodeCreateAt = DateTime.Parse(dateString);
                    }

                    var printReceipt = new PrintReceipt
                    {
                        transaction = null,
                        type = PrintReceiptType.ShowPromptPayInCustomerDisplay,
                        promptPayData = promptPayData
                    };
                    _ea.GetEvent<PrintReceiptSentEvent>().Publish(printReceipt);
                }
                else if (BankType.Equals("QRCodePromtPay"))
                {
                    promptPayData = new PromptPayData
                    {
                        promptPayAmt = isClear ? 0 : double.Parse(DisplayBankNumber),
                        promptPayBitmap = isClear ? null : QRCodePromtPayImage,
                        qrcodeType = isClear ? null : BankType,
                    };
                    var printReceipt = new PrintReceipt
                    {
                        transaction = null,
                        type = PrintReceiptType.ShowPromptPayInCustomerDisplay,
                        promptPayData = promptPayData
                    };
                    _ea.GetEvent<PrintReceiptSentEvent>().Publish(printReceipt);
                }else if (BankType.Equals("Transfer")){
                    promptPayData = new PromptPayData
                    {
                        promptPayAmt = 0,
                        promptPayBitmap = null,
                        qrcodeType = null,
                    };
                    var printReceipt = new PrintReceipt
                    {
                        transaction = null,
                        type = PrintReceiptType.ShowPromptPayInCustomerDisplay,
                        promptPayData = promptPayData
                    };
                    _ea.GetEvent<PrintReceiptSentEvent>().Publish(printReceipt);
                }
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
            }
        }

        /// <summary>
        /// Sends the selected online payment to the customer display, or null when isClear is set,
        /// under the ShowQRCODEInCustomerDisplay receipt type. Unlike the bank variant, it reads
        /// neither BankType nor any amount, and it publishes even when nothing is selected.
        /// </summary>
        private void OnShowQRCODEInCustomerDisplay(bool isClear = false)
        {
            try
            {
                if (!Utility.Instance.isCustomerDisplayLCDStarted) { return; }

                PromptPayData promptPayData;
                promptPayData = new PromptPayData
                {
                    onlinePayment = isClear ? null : SelectedOnlinePayment,
                };
                var printReceipt = new PrintReceipt
                {
                    transaction = null,
                    type = PrintReceiptType.ShowQRCODEInCustomerDisplay,
                    promptPayData = promptPayData
                };
                _ea.GetEvent<PrintReceiptSentEvent>().Publish(printReceipt);
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
            }
        }


        /// <summary>
        /// Publishes a PromptPay print request for the current bank amount and QR. Kbank uses its
        /// own image and the second '_'-separated part of the latest partner transaction uid. Every
        /// other BankType, Transfer and Beam included, falls back to the PromptPay image and an
        /// empty uid. Parse or split failures are logged and also shown to the cashier in an alert.
        /// </summary>
        private void OnPrintPromptPayCommand()
        {
            try
            {
                var promptPayData = new PromptPayData
                {
                    promptPayAmt = double.Parse(DisplayBankNumber),
                    promptPayBitmap = BankType.Equals("QRCodeKbank") ? QRCodeKbankImage : QRCodePromtPayImage,
                    qrcodeType = BankType,
                    partnerTxnUid = BankType.Equals("QRCodeKbank") ? Utility.Instance.latestKbankPartnerTxnUid.Split('_')[1] : "",
                };
                var printReceipt = new PrintReceipt
                {
                    transaction = null,
                    type = PrintReceiptType.PromptPay,
                    promptPayData = promptPayData
                };
                _ea.GetEvent<PrintReceiptSentEvent>().Publish(printReceipt);
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                ShowAlertDialog("DialogConfirmErrorCommonTitle".Translate(), ex.Message);
            }

        }

        /// <summary>
        /// Builds the same payload as the print command but publishes it as DownloadPromptPay, so
        /// the two commands differ only in the receipt type the subscriber receives. Keep their
        /// payload code in step when changing either.
        /// </summary>
        private void OnDownloadQRCodeImageCommand()
        {
            try
            {
                var promptPayData = new PromptPayData
                {
                    promptPayAmt = double.Parse(DisplayBankNumber),
                    promptPayBitmap = BankType.Equals("QRCodeKbank") ? QRCodeKbankImage : QRCodePromtPayImage,
                    qrcodeType = BankType,
                    partnerTxnUid = BankType.Equals("QRCodeKbank") ? Utility.Instance.latestKbankPartnerTxnUid.Split('_')[1] : "",
                };
                var printReceipt = new PrintReceipt
                {
                    transaction = null,
                    type = PrintReceiptType.DownloadPromptPay,
                    promptPayData = promptPayData
                };
                _ea.GetEvent<PrintReceiptSentEvent>().Publish(printReceipt);
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                ShowAlertDialog("DialogConfirmErrorCommonTitle".Translate(), ex.Message);
            }

        }

        public DialogResult LatestDialogResult
        {
            get { return _latestDialogResult; }
            // Prism's SetProperty raises PropertyChanged only when the new value differs from the
            // stored one.
            set { SetProperty(ref _latestDialogResult, value); }
        }

        /// <summary>
        /// Maps the tab index to that tab's raw numpad string: 0 is cash, 1 bank, 2 online, 3
        /// credit and 4 food delivery. Index 5 and any other value return an empty string, so the
        /// EDC tab gets no value from here.
        /// </summary>
        private string GetCurrentValueNumpad()
        {
            switch (SelectedPaymentType)
            {
                case 0:
                    return ValueCashNumpad;
                case 1:
                    return ValueBankNumpad;
                case 2:
                    return ValueOnlineNumpad;
                case 3:
                    return ValueCreditNumpad;
                case 4:
                    return ValueFoodDeliveryNumpad;
                default:
                    return "";
            }
        }

        /// <summary>
        /// Writes a numeric amount into the active tab's Value and Display pair. It clears
        /// isExactPaid first, so any amount set through here is reported to the caller as not
        /// exact-paid. The string comes from double.ToString with the current culture; for example,
        /// 12.5 becomes "12.5" under an invariant-style culture.
        /// </summary>
        private void UpdateValueNumpad(double value)
        {
            isExactPaid = false;
            switch (SelectedPaymentType)
            {
                case 0:
                    ValueCashNumpad = value.ToString();
                    DisplayCashNumber = ValueCashNumpad;
                    break;
                case 1:
                    ValueBankNumpad = value.ToString();
                    DisplayBankNumber = ValueBankNumpad;
                    // On the bank tab the QR for the current BankType is regenerated with the new
                    // amount. Kbank and Beam use their own generators, and PromptPay and Transfer
                    // share the PromptPay one. The Beam task is not awaited, so this method
                    // returns before that QR is ready.
                    if (BankType.Equals("QRCodeKbank"))
                    {
                        OnGenerateQRCoreKbank();
                    }
                    else if (BankType.Equals("QRCodePromtPay") || BankType.Equals("Transfer"))
                    {
                        HandleGenerateQRCodePromtPay();
                    }
                    else if (BankType.Equals("QRCodeBeam"))
                    {
                        BeamQr.AutoGenerateAsync();
                    }
                    break;
                case 2:
                    ValueOnlineNumpad = value.ToString();
                    DisplayOnlineNumber = ValueOnlineNumpad;
                    break;
                case 3:
                    ValueCreditNumpad = value.ToString();
                    DisplayCreditNumber = ValueCreditNumpad;
                    break;
                case 4:
                    ValueFoodDeliveryNumpad = value.ToString();
                    DisplayFoodDeliveryNumber = ValueFoodDeliveryNumpad;
                    break;
                case 5:
                    ValueEDCNumpad = value.ToString();
                    DisplayEDCNumber = ValueEDCNumpad;
                    break;
            }
        }
        /// <summary>
        /// Switches the payment tab, in order. It confirms the release of a live Beam QR, clears
        /// the entered data in single-channel mode, blocks the EDC tab when the package lacks EDC,
        /// sets SelectedPaymentType, then blanks the customer-display content of the tabs not
        /// selected. A non-numeric index skips every step except ClearData.
        /// </summary>
        private async void OnSelectedTabs(string index)
        {
            // Leaving the Beam tab releases its charge — ask first if a QR is live.
            if (
                int.TryParse(index, out int newIndex)
                && newIndex != SelectedPaymentType
                && HasBeamToRelease)
            {
                // A declined confirmation returns before ClearData, so the current tab and its
                // amounts stay as they were.
                if (!await ConfirmAndReleaseBeamQrAsync())
                {
                    return;
                }
            }

            // Without multiple channels, the entered data is cleared on every switch, including a
            // switch that the EDC package check below then blocks.
            if (!isAllowMultipleChannel)
            {
                ClearData();
            }

            if (int.TryParse(index, out int intValue))
            {
                // Tab 5 is blocked only when EDC is enabled in settings, a package balance is
                // loaded and its package_info has edc_enable false. With no package balance
                // loaded, the tab opens. When blocked, the method returns without changing
                // SelectedPaymentType.
                if (intValue == 5 && isEnableEDCFromSetting && PackageBalance != null && !PackageBalance.package_info.edc_enable)
                {
                    // The dialog is awaited. Its callback passes the upgrade link to
                    // Utility.OpenUrl only when the cashier accepts.
                    await Utility.Instance.ShowLimitPackageDialogAsync("กรุณาอัพเกรดแพคเกจ เพื่อใช้งานความสามารถ เครื่องรูดบัตร EDC", "อัพเกรดแพคเกจ", NUMPAD_FOR_CREATE_SALE_DIALOG_HOST, (result) =>
                    {
                        if (result)
                        {
                            Utility.OpenUrl("https://upgrade.example/core/package");
                        }
                    });
                    return;
                }
                SelectedPaymentType = intValue;
                // This only clears: leaving tab 1 blanks the bank QR and bank-account image, and
                // leaving tab 2 blanks the online QR. Selecting a tab does not push its own
                // content from here.
                if (intValue != 1)
                {
                    OnShowPromptPayInCustomerDisplay(true);
                    OnShowBankAccountImageInCustomerDisplay(true);
                }
                if (intValue != 2)
                {
                    OnShowQRCODEInCustomerDisplay(true);
                }
            }
        }

        /// <summary>
        /// Submit-enable rule for each tab. Cash, food delivery and EDC always enable. Bank depends
        /// on BankType. Online needs a segment in mixed mode or a real selection otherwise. Credit
        /// needs a bank. An _id of "-1" counts as no selection; for example, a SelectedBank with
        /// _id "-1" returns false.
        /// </summary>
        private bool OnCanExecute()
        {
            if (SelectedPaymentType == 0)
            {
                return true;
            }
            else if (SelectedPaymentType == 1)
            {
                if (BankType.Equals("QRCodeKbank"))
                {
                    // Kbank needs a merchant id, a generated partner transaction uid and a QR not
                    // marked expired; submit stays off until all three hold.
                    return !string.IsNullOrWhiteSpace(MerchantId) && !string.IsNullOrWhiteSpace(Utility.Instance.latestKbankPartnerTxnUid) && !isQRCodeKbankExpire;
                }
                else if (BankType.Equals("QRCodeBeam"))
                {
                    // Submittable while the in-card control is available.
                    return BeamQr != null && BeamQrAvailable;
                }
                else
                {
                    // Transfer and PromptPay both need a real bank account and a non-blank
                    // SelectedDate, because submit parses SelectedDate into the segment timestamp.
                    return SelectedBankAccount != null && !SelectedBankAccount._id.Equals("-1") && !string.IsNullOrWhiteSpace(SelectedDate);
                }

            }
            else if (SelectedPaymentType == 2)
            {
                if (isMixOnlinePayment)
                {
                    // In mixed online mode, the prepared segments replace the single selection, so
                    // only their count matters.
                    return OnlinePaymentSegmentList.Count > 0;
                }
                else
                {
                    return SelectedOnlinePayment != null && !SelectedOnlinePayment._id.Equals("-1");
                }

            }
            else if (SelectedPaymentType == 3)
            {
                return SelectedBank != null && !SelectedBank._id.Equals("-1");
            }
            else if (SelectedPaymentType == 4 || SelectedPaymentType == 5)
            {
                return true;
            }
            else
            {
                // Any index outside 0 to 5 falls through to requiring a selected member.
                return SelectedMember != null;
            }

        }

        private void OnToggleViewMoreQRCode()
        {
            isAddMoreView = !isAddMoreView;
        }

        /// <summary>
        /// Physical keyboard entry works on the cash tab only. Back and Delete call OnRemoveNumpad,
        /// digits and '.' go to OnClickNumpad as if tapped, and every other key is ignored.
        /// </summary>
        private void KeyDownEventHandler(KeyEventArgs e)
        {
            if (SelectedPaymentType == 0)
            {
                if (e.Key == Key.Back || e.Key == Key.Delete)
                {
                    OnRemoveNumpad();
                }
                else
                {
                    switch (InputKey.GetCharFromKey(e.Key))
                    {
                        case '0':
                        case '1':
                        case '2':
                        case '3':
                        case '4':
                        case '5':
                        case '6':
                        case '7':
                        case '8':
                        case '9':
                        case '.':
                            OnClickNumpad(InputKey.GetCharFromKey(e.Key).ToString());
                            break;
                        default:
                            return;
                    }
                }
            }
        }

        /// <summary>
        /// Entry point for the submit button. _isActionPerformed blocks re-entry while this body
        /// runs and is reset in finally on every path, early returns included. The order matters:
        /// the Beam check comes first, so Beam never reaches the mixed-online package gate, then
        /// that gate, then the split between mixed and single-channel submit.
        /// </summary>
        private void OnSubmitPayment()
        {
            if (_isActionPerformed)
            {
                return;
            }

            _isActionPerformed = true;

            try
            {
                // In-card Beam submit — the QR-Beam tab is bound to the card's own
                // Beam checkout instance.
                if (SelectedPaymentType == 1 && "QRCodeBeam".Equals(BankType))
                {
                    if (!isAllowMultipleChannel)
                    {
                        // Single-channel: route straight to the card-owned pay-flow.
                        BeamQr.CheckStatusAsync();
                        return;
                    }

                    if (_beamPaidHeld)
                    {
                        // Card already captured — record the captured charge as a segment.
                        OnSubmitMixedPayment();
                        return;
                    }

                    // First capture for this dialog: open the card's pay-flow in
                    // multi-channel mode.
                    CheckBeamQrThenSubmitAsync();
                    return;
                }

                if (isMixOnlinePayment)
                {
                    // Mixed online payment needs package level 105 or higher. With no package
                    // balance loaded, the check is skipped and submit continues.
                    if (PackageBalance != null && PackageBalance.package_info.package_level < 105)
                    {
                        ShowAlertDialog("อัพเกรดแพคเกจ", "แพคเกจของคุณไม่รองรับการชำระเงินออนไลน์หลายช่องทางพร้อมกัน กรุณาอัพเกรดแพคเกจเพื่อใช้งานฟีเจอร์นี้");
                        return;
                    }
                }

                if (isAllowMultipleChannel)
                {
                    OnSubmitMixedPayment();
                    return;
                }

                OnSubmitSingleChannelPayment();
            }
            finally
            {
                _isActionPerformed = false;
            }


        }

        /// <summary>
        /// Returns true when submit must stop, after showing the matching alert; false means every
        /// channel with an amount has its selection. Checks run bank, online, then food delivery
        /// and stop at the first failure. Beam is exempt from the bank-account check. Online is
        /// checked only outside mixed mode, where the segments come ready-made from
        /// OnlinePaymentSegmentList.
        /// </summary>
        private bool CheckValidateSubmit()
        {
            if (double.Parse(DisplayBankNumber) > 0 && !"QRCodeBeam".Equals(BankType))
            {
                if (SelectedBankAccount == null || SelectedBankAccount._id.Equals("-1"))
                {
                    ShowAlertDialog("PleaseSelectBankAccountBeforePayment".Translate(), "");
                    return true;
                }
            }

            if (!isMixOnlinePayment && double.Parse(DisplayOnlineNumber) > 0)
            {
                if (SelectedOnlinePayment == null || SelectedOnlinePayment._id.Equals("-1"))
                {
                    ShowAlertDialog("PleaseSelectOnlinePaymentBeforePayment".Translate(), "");
                    return true;
                }
            }

            if (double.Parse(DisplayFoodDeliveryNumber) > 0)
            {
                if (SelectedFoodDelivery == null || SelectedFoodDelivery._id.Equals("-1"))
                {
                    ShowAlertDialog("PleaseSelectFoodDeliveryBeforePayment".Translate(), "");
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// When isMultiplePay is set, checks coverage before building segments. The sale total is
        /// first adjusted by the RoundingRule settings, then both sides are rounded to two places
        /// away from zero and compared. Example: an adjusted total of 150.25 with cash 100 and bank
        /// 50.25 proceeds, while cash 100 and bank 50 gives 150 and shows the shortfall alert.
        /// Overpaying passes. Without isMultiplePay, no total check happens here.
        /// </summary>
        private void OnSubmitMixedPayment()
        {
            try
            {
                var calculatedTotalPaid = Utility.Instance.AdjustRoundingNumber(TotalPaid, SolveNorettings.RoundingRule, SolveNorettings.RoundingRuleValue);
                if (isMultiplePay)
                {
                    double totalPay = double.Parse(DisplayCashNumber) + double.Parse(DisplayBankNumber) + double.Parse(DisplayOnlineNumber) + double.Parse(DisplayCreditNumber) + double.Parse(DisplayFoodDeliveryNumber) + double.Parse(DisplayEDCNumber);

                    isFullPayment = Math.Round(totalPay, 2, MidpointRounding.AwayFromZero) >= Math.Round(calculatedTotalPaid, 2, MidpointRounding.AwayFromZero);

                    if (isFullPayment)
                    {
                        HandleSubmitMixedPayment();
                    }
                    else
                    {
                        ShowAlertDialog("ยอดเงินชำระไม่เพียงพอ", "");
                    }
                }
                else
                {
                    HandleSubmitMixedPayment();
                }
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                ShowAlertDialog("DialogConfirmErrorCommonTitle".Translate(), ex.Message);
            }

        }

        /// <summary>
        /// Sums all six display amounts; any non-numeric one throws FormatException to the caller.
        /// </summary>
        private double GetTotalPaymentValue()
        {
            return (double.Parse(DisplayCashNumber) + double.Parse(DisplayBankNumber) + double.Parse(DisplayOnlineNumber) + double.Parse(DisplayCreditNumber) + double.Parse(DisplayFoodDeliveryNumber) + double.Parse(DisplayEDCNumber));
        }

        /// <summary>
        /// Builds Segments in a fixed order: cash, online, food delivery, card, then bank. It then
        /// hands off to a Kbank inquiry, starts an EDC sale, or closes the dialog. Segments is
        /// replaced on each call, so an earlier failed attempt leaves nothing behind. RequestClose
        /// is reached only when neither the bank step nor the EDC step returns early. A Kbank bank
        /// amount or any EDC amount always returns early.
        /// </summary>
        private void HandleSubmitMixedPayment()
        {
            if (CheckValidateSubmit())
            {
                return;
            }

            // On credit sales the payment must be positive; for example, all six amounts at 0 stop
            // here.
            if (isSellOnCredit)
            {
                if (GetTotalPaymentValue() <= 0)
                {
                    ShowAlertDialog("ยอดเงินชำระต้องมากกว่า 0", "");
                    return;
                }
            }
            // parameters is filled only at the end, after every early return has been passed.
            DialogParameters parameters = new DialogParameters();
            Segments = new List<SegmentDetail>();
            if (double.Parse(DisplayCashNumber) > 0)
            {
                SegmentDetail segment = new SegmentDetail
                {
                    pay_type = 1,
                    price = double.Parse(DisplayCashNumber)
                };
                Segments.Add(segment);
            }
            // Mixed online mode copies the prepared segments as they are, and DisplayOnlineNumber
            // is not read in that case.
            if (isMixOnlinePayment)
            {
                foreach (var item in OnlinePaymentSegmentList)
                {
                    Segments.Add(item);
                }

            }
            else
            {
                if (double.Parse(DisplayOnlineNumber) > 0)
                {
                    // The timestamp takes SelectedDate's date part, adds SelectedHour minus 7
                    // hours and SelectedMinute, and formats with en-US culture. Example: hour 10
                    // and minute 30 give 03:30 on the selected day, while hour 5 gives 22:30 on
                    // the previous day because AddHours receives -2. Food delivery, Transfer and
                    // PromptPay repeat this rule.
                    DateTime date = DateTime.Parse(SelectedDate);
                    string dateStr = date.ToString("yyyy-MM-dd");
                    DateTime dateTime = DateTime.Parse(dateStr);
                    dateTime = dateTime.AddHours(SelectedHour - 7);
                    dateTime = dateTime.AddMinutes(SelectedMinute);
                    string timestamp = dateTime.ToString("yyyy-MM-ddTHH:mm:ss.sssZ", CultureInfo.CreateSpecificCulture("en-US"));

                    SegmentDetail segment2 = new SegmentDetail
                    {
                        pay_type = 6,
                        price = double.Parse(DisplayOnlineNumber),
                        timestamp = timestamp,
                        reference_number = ReferenceNumber,
                        note = Note,
                        online_pay_id = SelectedOnlinePayment._id,
                        online_pay_detail = SelectedOnlinePayment

                    };
                    Segments.Add(segment2);
                }
            }
            // Food delivery shares the date, reference number and note with online, so both
            // segments carry identical timestamps and references when both are used.
            if (double.Parse(DisplayFoodDeliveryNumber) > 0)
            {
                DateTime date = DateTime.Parse(SelectedDate);
                string dateStr = date.ToString("yyyy-MM-dd");
                DateTime dateTime = DateTime.Parse(dateStr);
                dateTime = dateTime.AddHours(SelectedHour - 7);
                dateTime = dateTime.AddMinutes(SelectedMinute);
                string timestamp = dateTime.ToString("yyyy-MM-ddTHH:mm:ss.sssZ", CultureInfo.CreateSpecificCulture("en-US"));

                SegmentDetail segment3 = new SegmentDetail
                {
                    pay_type = 12,
                    price = double.Parse(DisplayFoodDeliveryNumber),
                    timestamp = timestamp,
                    reference_number = ReferenceNumber,
                    note = Note,
                    food_delivery_id = SelectedFoodDelivery._id,
                    food_delivery_detail = SelectedFoodDelivery
                };
                Segments.Add(segment3);
            }

            // For the card segment, CardType "Credit" gives pay_type 2 and any other CardType
            // gives 5. The bank is copied field by field into a new BankDetail, while
            // SelectedCreditCard is attached as is. Both selections must be non-null here.
            if (double.Parse(DisplayCreditNumber) > 0)
            {
                var bankDetail = new BankDetail
                {
                    _id = SelectedBank._id,
                    name_th = SelectedBank.name_th,
                    name_en = SelectedBank.name_en,
                    abbreviation = SelectedBank.abbreviation,
                    image = SelectedBank.image,
                };
                SegmentDetail segment4 = new SegmentDetail
                {
                    pay_type = CardType.Equals("Credit") ? 2 : 5,
                    price = double.Parse(DisplayCreditNumber),
                    credit_type_id = SelectedCreditCard._id,
                    bank_id = SelectedBank._id,
                    last_4_digits = LastFourDigits,
                    trace_number = TraceNumber,
                    note = Note,
                    credit_detail = SelectedCreditCard,
                    bank_detail = bankDetail

                };
                Segments.Add(segment4);
            }
            // Set unconditionally, so the caller always receives true for isMultiPaymentChannel
            // from this method.
            isMultiPaymentChannel = true;
            if (double.Parse(DisplayBankNumber) > 0)
            {
                // Transfer and PromptPay differ only in pay_type, 3 and 4. Both record the
                // selected bank account and the typed amount with the shared timestamp rule.
                if (BankType.Equals("Transfer"))
                {
                    DateTime date = DateTime.Parse(SelectedDate);
                    string dateStr = date.ToString("yyyy-MM-dd");
                    DateTime dateTime = DateTime.Parse(dateStr);
                    dateTime = dateTime.AddHours(SelectedHour - 7);
                    dateTime = dateTime.AddMinutes(SelectedMinute);
                    string timestamp = dateTime.ToString("yyyy-MM-ddTHH:mm:ss.sssZ", CultureInfo.CreateSpecificCulture("en-US"));
                    var bankDetail = new BankDetail
                    {
                        _id = SelectedBankAccount._id,
                        account_number = SelectedBankAccount.account_number,
                        bank_id = SelectedBankAccount.bank_id,
                    };
                    SegmentDetail segment5 = new SegmentDetail
                    {
                        pay_type = 3,
                        price = double.Parse(DisplayBankNumber),
                        timestamp = timestamp,
                        reference_number = ReferenceNumber,
                        note = Note,
                        bank_id = SelectedBankAccount._id,
                        bank_detail = bankDetail
                    };
                    Segments.Add(segment5);
                }
                else if (BankType.Equals("QRCodePromtPay"))
                {

                    DateTime date = DateTime.Parse(SelectedDate);
                    string dateStr = date.ToString("yyyy-MM-dd");
                    DateTime dateTime = DateTime.Parse(dateStr);
                    dateTime = dateTime.AddHours(SelectedHour - 7);
                    dateTime = dateTime.AddMinutes(SelectedMinute);
                    string timestamp = dateTime.ToString("yyyy-MM-ddTHH:mm:ss.sssZ", CultureInfo.CreateSpecificCulture("en-US"));
                    var bankDetail = new BankDetail
                    {
                        _id = SelectedBankAccount._id,
                        account_number = SelectedBankAccount.account_number,
                        bank_id = SelectedBankAccount.bank_id,
                    };
                    SegmentDetail segment6 = new SegmentDetail
                    {
                        pay_type = 4,
                        price = double.Parse(DisplayBankNumber),
                        timestamp = timestamp,
                        reference_number = ReferenceNumber,
                        note = Note,
                        bank_id = SelectedBankAccount._id,
                        bank_detail = bankDetail
                    };
                    Segments.Add(segment6);

                }
                else if (BankType.Equals("QRCodeBeam"))
                {
                    // Submit records the card's captured proof (chargeId) and consumes it.
                    if (!_beamPaidHeld) { return; }
                    // A Beam capture cannot be combined with an EDC amount. The held capture stays
                    // unconsumed, because the flag is cleared only after the segment is added.
                    if (double.Parse(DisplayEDCNumber) > 0) { ShowAlertDialog("", "BeamQrNoEdcCombo".Translate()); return; }

                    // The price comes from the held capture, not the typed bank amount, and the
                    // timestamp is the current time rather than the selected date and hour.
                    Segments.Add(new SegmentDetail
                    {
                        pay_type = 15,
                        price = _beamPaidAmount,
                        timestamp = Utility.Instance.GetDateTimeCurrent(),
                        reference_number = _beamPaidChargeId,
                        merchant_id = BeamMerchantId
                    });
                    _log.Information($"QR Beam Submit PAID (multi) => chargeId: {_beamPaidChargeId}, amount: {_beamPaidAmount}, merchant: {BeamMerchantId}");
                    _beamPaidHeld = false;
                }
                else if (BankType.Equals("QRCodeKbank"))
                {
                    // Tab-side QR Kbank flow: requires MerchantId + latestKbankPartnerTxnUid
                    // to claim the QR. Absent → the QR is stale → don't submit.
                    if (!string.IsNullOrWhiteSpace(MerchantId) && !string.IsNullOrWhiteSpace(Utility.Instance.latestKbankPartnerTxnUid))
                    {
                        // The method returns after the inquiry starts, so the segments built so
                        // far are not sent from here, and any EDC amount is not processed in this
                        // call.
                        HandleInquiryQRCodeKbank();
                    }
                    else
                    {
                        _log.Information("QR API Submit => Expire");
                        ClearCacheQRCodeKbank();
                        ShowAlertDialog("", "QR Code หมดอายุ");
                    }
                    return;
                }
            }
            if (double.Parse(DisplayEDCNumber) > 0)
            {
                // EDC needs a connected device and a chosen EDC payment; otherwise an alert is
                // shown. Either way the method returns below, so a submit with an EDC amount never
                // closes the dialog here.
                if (isEDCConnected && SelectedEDCPayment != null)
                {
                    // Guard against duplicate SALE: cashier submitting twice must not spawn 2 charges.
                    if (_edcSaleInProgress)
                    {
                        _log.Information("EDC SALE already in progress — ignore duplicate submit. CurrentRef: " + EDCReferenceCode);
                        return;
                    }
                    // The guard flag is set before any device call, so a second submit during the
                    // sale hits the check above.
                    _edcSaleInProgress = true;
                    _edcCloseConfirmedByUser = false;

                    // ToAmount converts the display string for EDCPaymentAmount, while the payload
                    // builders below parse the same string with double.Parse.
                    EDCPaymentAmount = ToAmount(DisplayEDCNumber);
                    _activeEDCProvider = SelectedEDCPayment.provider;
                    edcProvider = _activeEDCProvider;

                    // Choose model from the selected payment channel's provider.
                    if (_activeEDCProvider == ProviderType.BEAM)
                    {
                        // A BEAM sale goes through ProcessBeamSale, and no timeout is started
                        // here, unlike the other providers.
                        edcModel = EDCModelType.BEAM_BOLT_PLUS;
                        ShowLoading();
                        ProcessBeamSale(double.Parse(DisplayEDCNumber));
                    }
                    else
                    {
                        // BEAM is handled above. KBANK takes the model from settings, or DIGIO_A80
                        // when that setting is blank; every other provider uses GetKTCEDCModel. A
                        // non-numeric EDCModel setting throws into the catch.
                        edcModel = _activeEDCProvider == ProviderType.KBANK
                            ? (!string.IsNullOrWhiteSpace(SolveNorettings.EDCModel) ? (EDCModelType)int.Parse(SolveNorettings.EDCModel) : EDCModelType.DIGIO_A80)
                            : GetKTCEDCModel();

                        ShowLoading();
                        // credit_debit uses 60 as its timeout value, and other types use
                        // GetEDCTimeoutRequest for the provider. The timer starts before the
                        // payload is built and sent.
                        var timeoutRequest = SelectedEDCPayment.type.Equals("credit_debit")
                            ? 60
                            : GetEDCTimeoutRequest(SelectedEDCPayment.provider);
                        StartEDCTimeout(timeoutRequest);

                        if (SelectedEDCPayment.type.Equals("credit_debit"))
                        {
                            // Each type branch generates a payload plus a reference code and
                            // unique id, logs them, stores them in EDCReferenceCode and
                            // EDCUniqueID, then sends the payload to the active provider. The
                            // branches differ only in generator and wallet type.
                            var (payload, referenceCode, uniqueId) = EDCLib.Helper.EDCHelper.Instance.GenerateSaleCreditCardPayload(double.Parse(DisplayEDCNumber), edcProvider);
                            _log.Information($"EDC SendData => Provider: {edcProvider}, PayType: {SelectedEDCPayment.type}, Reference: {referenceCode}, UniqueID: {uniqueId}, Payload: {payload}");
                            EDCReferenceCode = referenceCode;
                            EDCUniqueID = uniqueId;
                            EDCService.Instance.SendData(payload, _activeEDCProvider);
                        }
                        else if (SelectedEDCPayment.type.Equals("promptpay"))
                        {
                            // The wallet starts as Thai QR. Models using combined QR wallets
                            // switch to the combined type only when both Thai QR and QR credit are
                            // enabled in settings. KTC switches on its own extra settings whatever
                            // the model, so KTC with both KTC flags on gets the combined type even
                            // with the global flags off.
                            var walletType = WalletType.ThaiQRPayment;
                            if (edcModel.UsesCombinedQRWalletType())
                            {
                                if (SolveNorettings.isEDCSupportThaiQRPromptPay && SolveNorettings.isEDCSupportQRCredit)
                                {
                                    walletType = WalletType.ThaiQRPaymentAndQRCredit;
                                }
                            }
                            if (_activeEDCProvider == ProviderType.KTC)
                            {
                                var settings = SolveNorettings.ExtraSettingsObj?.ktcEDCSettings;
                                if (settings != null && settings.supportThaiQRPromptPay && settings.supportQRCredit)
                                {
                                    walletType = WalletType.ThaiQRPaymentAndQRCredit;
                                }
                            }
                            var (payload, referenceCode, uniqueId) = EDCLib.Helper.EDCHelper.Instance.GenerateSaleWalletPayload(walletType, double.Parse(DisplayEDCNumber), edcProvider);
                            _log.Information($"EDC SendData => Provider: {edcProvider}, PayType: {SelectedEDCPayment.type}, Reference: {referenceCode}, UniqueID: {uniqueId}, Payload: {payload}");
                            EDCReferenceCode = referenceCode;
                            EDCUniqueID = uniqueId;
                            EDCService.Instance.SendData(payload, _activeEDCProvider);
                        }
                        else if (SelectedEDCPayment.type.Equals("alipay"))
                        {
                            var (payload, referenceCode, uniqueId) = EDCLib.Helper.EDCHelper.Instance.GenerateSaleWalletPayload(WalletType.AliPay, double.Parse(DisplayEDCNumber), edcProvider);
                            _log.Information($"EDC SendData => Provider: {edcProvider}, PayType: {SelectedEDCPayment.type}, Reference: {referenceCode}, UniqueID: {uniqueId}, Payload: {payload}");
                            EDCReferenceCode = referenceCode;
                            EDCUniqueID = uniqueId;
                            EDCService.Instance.SendData(payload, _activeEDCProvider);
                        }
                        else if (SelectedEDCPayment.type.Equals("wechat_pay"))
                        {
                            var (payload, referenceCode, uniqueId) = EDCLib.Helper.EDCHelper.Instance.GenerateSaleWalletPayload(WalletType.WeChat, double.Parse(DisplayEDCNumber), edcProvider);
                            _log.Information($"EDC SendData => Provider: {edcProvider}, PayType: {SelectedEDCPayment.type}, Reference: {referenceCode}, Payload: {payload}");
                            EDCReferenceCode = referenceCode;
                            EDCUniqueID = uniqueId;
                            EDCService.Instance.SendData(payload, _activeEDCProvider);
                        }
                        else if (SelectedEDCPayment.type.Equals("qr_credit_card"))
                        {
                            // Same selection as PromptPay but starting from QRCredit; there is no
                            // KTC-specific override here.
                            var walletType = WalletType.QRCredit;
                            if (edcModel.UsesCombinedQRWalletType())
                            {
                                if (SolveNorettings.isEDCSupportThaiQRPromptPay && SolveNorettings.isEDCSupportQRCredit)
                                {
                                    walletType = WalletType.ThaiQRPaymentAndQRCredit;
                                }
                            }
                            var (payload, referenceCode, uniqueId) = EDCLib.Helper.EDCHelper.Instance.GenerateSaleWalletPayload(walletType, double.Parse(DisplayEDCNumber), edcProvider);
                            _log.Information($"EDC SendData => Provider: {edcProvider}, PayType: {SelectedEDCPayment.type}, Reference: {referenceCode}, UniqueID: {uniqueId}, Payload: {payload}");
                            EDCReferenceCode = referenceCode;
                            EDCUniqueID = uniqueId;
                            EDCService.Instance.SendData(payload, _activeEDCProvider);
                        }
                        else
                        {
                            // Loading is hidden here because no device request was sent for an
                            // unsupported type.
                            HideLoading();
                            _log.Information($"EDC SendData => Provider: {edcProvider}, ไม่รองรับช่องทางนี้ {SelectedEDCPayment.name_th}");
                            ShowAlertDialog("DialogConfirmErrorCommonTitle".Translate(), "ไม่รองรับช่องทางนี้ " + SelectedEDCPayment.name_th);
                        }
                    }


                }
                else
                {
                    _log.Information($"EDC SendData => Provider: {edcProvider}, กรุณาตรวจสอบการเชื่อมต่อเครื่องรูดบัตร EDC");
                    ShowAlertDialog("DialogConfirmErrorCommonTitle".Translate(), $"กรุณาตรวจสอบการเชื่อมต่อเครื่องรูดบัตร EDC");
                }
                return;
            }
            // The caller receives the flags, the built segments under SegmentDetailMulti, and
            // OrderProductList under orders.
            parameters.Add("isMultiPaymentChannel", isMultiPaymentChannel);
            parameters.Add("SegmentDetailMulti", Segments);
            parameters.Add("isExactPaid", isExactPaid);
            parameters.Add("orders", OrderProductList);
            RequestClose?.Invoke(new DialogResult(ButtonResult.OK, parameters));
            // Reset after RequestClose returns, so the value sent in parameters is the one from
            // before the reset.
            isExactPaid = false;
        }
    }
}
