/*
 * Turns payment-terminal traffic for the sale numpad dialog into a finished payment: on success it
 * builds a SegmentDetail and closes the dialog with OK, and on failure it shows an alert.
 * Serial-port frames arrive in SerialPort_DataReceived, which drops frames from other providers
 * and replies to the terminal. Then, on the UI thread, it either hands the frame to the KBank
 * wallet QR polling controller or branches on the response code. Beam sales take an async service
 * path that ends in CompleteBeamPayment. The handlers share EDCReferenceCode, EdcUniqueID,
 * _edcQrPollingActive, _qrPollingController and _isClosingDialog. A first success frame with no
 * approval code is what creates the polling controller.
 */
using solbeto.EDCLib.Helper;
using solbeto.EDCLib.Model;
using solbeto.EDCLib.Model.Enum;
using solbeto.EDCLib.Services;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Services;
using solbeto.Views;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Imaging;
using ZXing;
using ZXing.Common;
using DialogResult = Prism.Services.Dialogs.DialogResult;

namespace solbeto.ViewModels
{
	public partial class NumpadForSaleViewModel : BindableBase, IDialogAware
	{
		private void SerialPort_DataReceived(EDCDataReceived payload)
		{
			// A frame from any provider other than the one this sale started on is logged and
			// dropped before anything is sent back, so a stray terminal cannot complete or fail
			// this bill.
			if (payload.provider != _activeEDCProvider)
			{
				_log.Information($"[Close-Audit] EDC DataReceived DROPPED (provider mismatch) => incoming: {payload.provider}, active: {_activeEDCProvider}, hex: {payload.hexString}");
				return;
			}
			var result = payload.hexString;

			_log.Information("EDC DataReceived => Result: " + result);

			// The reply "06" goes to the active provider for every accepted frame, before the
			// frame is parsed, so it is sent even when parsing later throws.
			EDCService.Instance.SendData("06", _activeEDCProvider);

			// All of the UI and state work below runs synchronously on the dispatcher, so the
			// port's thread waits until the frame has been fully handled.
			Application.Current.Dispatcher.Invoke(() =>
			{
				if (!Utility.Instance.isKioskMode)
				{
					HideLoading();
				}

				try
				{
					CanCloseDialogForEDC = true;
					// The parse depends on edcProvider and on whether QR polling is active, so the
					// same hex can give a different result before and after polling starts.
					var obj = EDCHelper.Instance.GetResponseMessage(payload, edcProvider, _edcQrPollingActive);
					_log.Information("EDC DataReceived => ResponseCode: " + obj.responseCode + ", ResponseText: " + obj.responseText + ", TransactionCode: " + obj.transactionCode);

					// Once the user has confirmed closing, a failed late response is only logged.
					// Successful responses still go on, so money already taken is not silently
					// lost.
					if (_edcCloseConfirmedByUser && !obj.success)
					{
						_log.Information("[Close-Audit] EDC response after user confirmed close => no alert (ResponseCode: " + obj.responseCode + ", ResponseText: " + obj.responseText + ", TransactionCode: " + obj.transactionCode + ")");
						return;
					}

					// Polling-phase routing. If a controller exists, a terminal-side cancel (ND
					// with status "Trans Cancelled") tears polling down. Every other frame goes to
					// the controller. If no controller exists yet, a success frame either starts
					// polling or completes the payment. A failure frame clears the flag and falls
					// through to normal handling.
					if (_edcQrPollingActive)
					{
						if (_qrPollingController != null)
						{
							// When the CUSTOMER cancels at the terminal the frame is rc=ND/status="Trans Cancelled".
							var edcPollStatus = obj.data != null ? obj.data.status : null;
							if (!string.IsNullOrWhiteSpace(obj.responseCode) && obj.responseCode.Equals("ND")
								&& !string.IsNullOrWhiteSpace(edcPollStatus) && edcPollStatus.Equals("Trans Cancelled", StringComparison.OrdinalIgnoreCase))
							{
								_log.Information("\nEDC kiosk => QR cancelled by customer at terminal (status: " + edcPollStatus + ") => stop polling");
								_edcQrPollingActive = false;
								_qrPollingController.Stop();
								_qrPollingController = null;
								// Teardown order: clear the flag, stop and drop the controller,
								// stop the sale timeout, and only then show the alert. This stops
								// later frames from reaching a dead controller.
								StopEDCTimeout();
								HideLoading();
								ShowAlertDialog("", "EDCTransactionCancelled".Translate());
								return;
							}
							// Controller owns every response while QR polling is active.
							_qrPollingController.OnEdcResponse(obj);
							return;
						}

						if (obj.success)
						{
							// A success code with no field data is not treated as a QR-generated
							// frame. It is ignored, and the sale waits for a proper frame or the
							// timeout.
							if (obj.data == null)
							{
								_log.Information("EDC kiosk => 00 with no field data before polling => ignore (wait for valid QR-gen / timeout)");
								return;
							}

							var qrUnique = obj.data.unique_id;
							// Despite its name, this flag is true only when both IDs are non-blank
							// and equal after trimming. For example, expected " A1 " and got "A1"
							// passes, while a blank expected ID always leads to the frame being
							// ignored.
							bool unmatched = !string.IsNullOrWhiteSpace(EdcUniqueID) && !string.IsNullOrWhiteSpace(qrUnique)
								&& qrUnique.Trim().Equals(EdcUniqueID.Trim());
							if (!unmatched)
							{
								_log.Information("EDC kiosk => 00 but U1 mismatch before polling (expected: " + EdcUniqueID + ", got: " + qrUnique + ") => ignore");
								return;
							}

							var approvalObj = obj.data.approval_code;

							// A blank approval code means a QR was only generated and the customer
							// has not paid, so polling begins. A present approval code means
							// payment is already done.
							if (string.IsNullOrWhiteSpace(approvalObj))
							{
								_log.Information("\nEDC kiosk => QR generated (sale-like, no approval_code) => start polling");
								StartEdcQrPolling();
							}
							else
							{
								_log.Information("EDC kiosk => sale-like with approval_code before polling => complete");
								CompleteWalletPayment(obj);
							}
							return;
						}

						_log.Information("EDC kiosk => no sale-like payload (rc: " + obj.responseCode + ") => no polling, fall through");
						// A non-success frame before polling started ends the polling phase, and
						// the response-code branches below handle it like a normal sale.
						_edcQrPollingActive = false;
					}

					// In kiosk mode the loading overlay stays up for the listed transaction codes
					// and is hidden for any other code. Outside kiosk mode the loading was already
					// hidden above.
					if (Utility.Instance.isKioskMode)
					{
						switch (obj.transactionCode)
						{
							case "C0":
							case "C1":
							case "P1":
							case "S1":
							case "C2":
							case "P2":
							case "S2":
							case "C3":
							case "P3":
							case "P4":
								break;

							default:
								HideLoading();
								break;
						}
					}


					if (obj.success)
					{
						var reference = obj.data != null ? obj.data.reference : "";

						_log.Information("EDC DataReceived => Reference: " + reference);

						// The reference guard applies only to KBANK on the DIGIO_A80 or BPS_A80
						// models, and only when the terminal returned a non-blank reference that
						// differs from EDCReferenceCode.
						if (edcProvider == ProviderType.KBANK
							&& (edcModel == EDCModelType.DIGIO_A80 || edcModel == EDCModelType.BPS_A80)
							&& !string.IsNullOrWhiteSpace(reference) && !EDCReferenceCode.Equals(reference))
						{
							string referenceDiag;
							if (string.IsNullOrEmpty(EDCReferenceCode))
							{
								referenceDiag = "Origin empty (timeout cleared ref before late response)";
							}
							else if (long.TryParse(EDCReferenceCode.TrimStart('0'), out var originMs)
								&& long.TryParse((reference ?? "").TrimStart('0'), out var destMs))
							{
								long deltaMs = originMs - destMs;
								string verdict = Math.Abs(deltaMs) < 5000 ? "double-send"
									: "stale buffer / old response";
								referenceDiag = $"DeltaMs: {deltaMs} ({verdict})";
							}
							else
							{
								referenceDiag = "unparsable reference";
							}

							_log.Information("EDC Reference not match => Origin: " + EDCReferenceCode + ", Destination: " + reference + ", Diag: " + referenceDiag);
							// TC=20 + RC=00 with reference mismatch = money already captured but bill was NOT saved (late
							// response from a superseded sale) => mark it for incident triage.
							_log.Information("[Close-Audit] EDC response DISCARDED by reference guard => TransactionCode: " + obj.transactionCode + ", ResponseCode: " + obj.responseCode + ", Destination: " + reference + ", Diag: " + referenceDiag + " (ถ้า TC=20/RC=00 = เงินตัดแล้วแต่ไม่บันทึกบิล)");
							ShowAlertDialog(Extensions.StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), "EDC Reference not match => Origin: " + EDCReferenceCode + ", Destination: " + reference);
							return;
						}

						var parameters = new DialogParameters();

						parameters.Add("isNewTotalPaid", isNewTotalPaid);

						// KBANK frames carry their own transaction code. For other providers the
						// code is derived from the transaction type, payment type and card issuer
						// name. "20" is handled as a card sale, "70" as a wallet payment, and
						// anything else only raises an alert outside kiosk mode.
						string txnCode = edcProvider == ProviderType.KBANK ? obj.transactionCode : EDCHelper.Instance.GetTransactionCodeForKTC(obj.data.transaction_type, obj.data.payment_type, obj.data.card_issuer_name);

						if (txnCode.Equals("20"))
						{
							EDCData paymentDetail = obj.data;

							// The card list is matched by name_en lowercased with spaces removed,
							// so "Master Card" becomes "mastercard" and must equal
							// card_issuer_type exactly. If nothing matches, credit_detail is null.
							CreditCard creditCardSelected = CreditCardList.Where(item => item.name_en.ToLower().Replace(" ", "").Equals(paymentDetail.card_issuer_type)).FirstOrDefault();

							// The price is parsed from the numpad text, so non-numeric ValueNumpad
							// throws into the catch below. The last four digits are taken only
							// when the account number has at least 4 characters:
							// "1234567890123456" gives "3456", and "12" or null gives null.
							SegmentDetail segmentDetail = new SegmentDetail()
							{
								pay_type = 9,
								price = double.Parse(ValueNumpad),
								timestamp = Utility.Instance.GetDateTimeCurrentForServer(paymentDetail.timestamp),
								trace_number = paymentDetail.invoice_number,
								last_4_digits = paymentDetail.account_number != null && paymentDetail.account_number.Length >= 4 ? paymentDetail.account_number.Substring(paymentDetail.account_number.Length - 4, 4) : null,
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
								new_total_paid = NetTotal,
								credit_detail = creditCardSelected,
								terminal_id = paymentDetail.terminal_identification_number,
								merchant_id = edcProvider == ProviderType.KTC ? paymentDetail.merchant_id : paymentDetail.merchant_number,
								merchant_number = paymentDetail.merchant_number,
								approval_code = paymentDetail.approval_code,
								batch_number = paymentDetail.batch_number,
								reference_number = paymentDetail.reference
							};

							parameters.Add("SegmentDetail", segmentDetail);
							parameters.Add("isKioskModeForSale", isKioskModeForSale);
							parameters.Add("orders", OrderProductList);

							// The cached KBank QR state is cleared before closing so the next sale
							// starts without it.
							ClearCacheQRCodeKbank(true);

							RequestClose?.Invoke(new DialogResult(ButtonResult.OK, parameters));
						}
						else if (txnCode.Equals("70"))
						{
							CompleteWalletPayment(obj);
						}
						else
						{
							if (!Utility.Instance.isKioskMode)
							{
								ShowAlertDialog(Extensions.StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), "Transaction Code: " + obj.transactionCode);
							}
						}
					}
					else if (!string.IsNullOrWhiteSpace(obj.responseCode) && obj.responseCode.Equals("ND"))
					{
						_log.Information("EDC DataReceived => Declined: " + obj.message);

						// A declined frame whose transaction code is "20" always raises an alert.
						// Other declines are silent only when the inactivity policy is temporarily
						// disabled and the dialog is in kiosk mode.
						bool isRefundDeclined = !string.IsNullOrWhiteSpace(obj.transactionCode) && obj.transactionCode.Equals("20");

						if (!Utility.Instance.isInactivityPolicyTemporarilyDisabled || !isKioskMode || isRefundDeclined)
						{
							ShowAlertDialog(Extensions.StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), obj.message);
						}
					}
					else if (!string.IsNullOrWhiteSpace(obj.responseCode) && obj.responseCode.Equals("NB"))
					{
						_log.Information("EDC DataReceived => NoBatch: " + obj.message);

						ShowAlertDialog(Extensions.StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), obj.message);
					}
					else
					{
						_log.Information("EDC DataReceived => Error: " + obj.message);

						ShowAlertDialog(Extensions.StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), obj.message);
					}
				}
				catch (Exception ex)
				{
					// On any exception the alert shows the exception message as its title and the
					// raw hex frame as its body.
					_logError.Error(ex, "EDC DataReceived => Exception: " + ex.Message);
					ShowAlertDialog(ex.Message, result);
				}
				finally
				{
					// Loading is hidden again here because a return inside the try, such as in the
					// polling branches, skips the hide calls further down.
					if (!Utility.Instance.isKioskMode)
					{
						HideLoading();
					}
				}
			});
		}

		/// <summary>
		/// Cancels a pending Beam sale. A cancel call that throws leaves the result null, which is
		/// handled like a plain cancel. If the terminal approved the sale while the cancel was in
		/// flight, the bill is saved instead of closing the dialog.
		/// </summary>
		private async Task CancelBeamPaymentAsync()
		{
			_log.Information($"[Close-Audit] Beam cancel requested => intent: {BeamBoltService.Instance.ActiveIntentId}, reference: '{EDCReferenceCode}', remainingEDCTimeout: {remainingEDCTimeout}");
			// Both watchdogs are stopped first so neither can fire while the cancel request is
			// awaited.
			StopEDCTimeout();
			StopEDCACKTimeout();

			BeamResult result = null;
			try
			{
				result = await BeamBoltService.Instance.CancelActiveSaleAsync();
			}
			catch (Exception ex)
			{
				_log.Error(ex, "CancelBeamPaymentAsync");
			}

			// The in-progress flag and close permission are reset whatever the cancel outcome was,
			// including when the call threw.
			_edcSaleInProgress = false;
			CanCloseDialogForEDC = true;

			if (result != null && result.Approved)
			{
				// The terminal already accepted the payment while cancel was in flight => never lose
				// the money, complete the bill instead of closing the dialog.
				_log.Information("[Close-Audit] Beam cancel arrived too late => charge: " + result.ChargeId + ", saving the bill");
				await Utility.Instance.ShowAlertDialogAsync(Extensions.StringExtenstions.Translate("EDCBeamAlreadyPaid"), "", "", NUMPAD_FOR_SALE_DIALOG_HOST, null);
				CompleteBeamPayment(result);
				return;
			}

			HideLoading();

			// When the service cannot confirm the cancel, the user is warned before the dialog
			// closes with Cancel. This alert is awaited, so the close only happens after it is
			// dismissed.
			if (result != null && result.ResultUnknown)
			{
				await Utility.Instance.ShowAlertDialogAsync(Extensions.StringExtenstions.Translate("EDCBeamCancelUnconfirmed"), result.Message, "", NUMPAD_FOR_SALE_DIALOG_HOST, null);
			}

			ClearCacheQRCodeKbank(true);
			SafeRequestClose(new DialogResult(ButtonResult.Cancel));
		}

		/// <summary>
		/// async void, so an exception from code outside the try would not reach any caller. The
		/// sale's own failures are caught and shown as alerts.
		/// </summary>
		private async void ProcessBeamSale()
		{
			// A payment type with no Beam channel ends the sale at once with an
			// unsupported-channel alert, and no request is sent.
			BeamChannel channel = BeamChannels.FromType(SelectedEDCPayment.type);
			if (channel == null)
			{
				_edcSaleInProgress = false;
				HideLoading();
				ShowAlertDialog(Extensions.StringExtenstions.Translate("EDCChannelNotSupported"), SelectedEDCPayment.type);
				return;
			}

			edcModel = EDCModelType.BEAM_BOLT_PLUS;

			// The sale reference is a fixed prefix plus the current Unix time in milliseconds. It
			// is stored in EDCReferenceCode so the completion and cancel paths report the same
			// value, and EdcUniqueID is cleared because Beam does not use it.
			string uniqueID = "OBLAREX" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
			EDCReferenceCode = uniqueID;
			EdcUniqueID = "";

			StopEDCTimeout();
			// Any earlier watchdog is stopped before a fresh one is started, so only one timeout
			// is running for this sale.
			StartEDCTimeout(310);

			_log.Information($"Beam SALE => Channel: {channel.MethodType}, Amount: {NetTotal}, Reference: {uniqueID}");

			BeamResult result = null;
			try
			{
				result = await BeamBoltService.Instance.SaleAsync(NetTotal, channel.Method, uniqueID);
			}
			catch (Exception ex)
			{
				_log.Error(ex, "ProcessBeamSale");
				_edcSaleInProgress = false;
				CanCloseDialogForEDC = true;
				HideLoading();
				ShowAlertDialog(Extensions.StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), ex.Message);
				return;
			}

			if (result == null)
			{
				return;
			}

			_edcSaleInProgress = false;
			CanCloseDialogForEDC = true;

			// Approved is the only success condition.
			if (result.Approved)
			{
				CompleteBeamPayment(result);
			}
			else
			{
				HideLoading();

				// An unknown outcome may still mean money was taken, so it opens the timeout
				// confirmation dialog rather than a decline alert.
				if (result.ResultUnknown)
				{
					_log.Information("Beam SALE result unknown => " + result.Message);
					ShowEdcTimeoutConfirmDialog();
				}
				else
				{
					_log.Information("Beam SALE not approved => Code: " + result.Code + ", Message: " + result.Message);
					ShowAlertDialog(Extensions.StringExtenstions.Translate("EDCTransactionIsDeclined"), result.Message);
				}
			}
		}

		private void CompleteBeamPayment(BeamResult result)
		{
			StopEDCTimeout();
			StopEDCACKTimeout();

			var parameters = new DialogParameters();

			parameters.Add("isNewTotalPaid", isNewTotalPaid);

			// Beam returns no card details, so the charge ID fills both trace_number and
			// approval_code, the reference is this sale's EDCReferenceCode, and the timestamp is
			// the local time now in round-trip "o" format.
			SegmentDetail segmentDetail = new SegmentDetail()
			{
				pay_type = 9,
				price = double.Parse(ValueNumpad),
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
				},
				new_total_paid = NetTotal
			};

			parameters.Add("SegmentDetail", segmentDetail);
			parameters.Add("isKioskModeForSale", isKioskModeForSale);
			parameters.Add("orders", OrderProductList);

			_log.Information("Beam SALE approved => Charge: " + result.ChargeId + ", Intent: " + result.IntentId + ", Reference: " + EDCReferenceCode);

			// The polling flag is cleared before closing so a late terminal frame is not treated
			// as part of a QR flow.
			_edcQrPollingActive = false;
			ClearCacheQRCodeKbank(true);

			SafeRequestClose(new DialogResult(ButtonResult.OK, parameters));
		}

		private void CompleteWalletPayment(EDCResponse response)
		{
			// With no data there is nothing to record, so it returns without stopping timers or
			// closing. The sale stays open until a timeout or a later frame.
			if (response == null || response.data == null)
			{
				_log.Information("[Close-Audit] CompleteWalletPayment => response.data null (rc: " + (response != null ? response.responseCode : "null") + ", tc: " + (response != null ? response.transactionCode : "null") + ") => ไม่ปิดบิล");
				return;
			}

			StopEDCTimeout();
			StopEDCACKTimeout();

			var parameters = new DialogParameters();

			parameters.Add("isNewTotalPaid", isNewTotalPaid);

			EDCData paymentDetail = response.data;

			SegmentDetail segmentDetail = new SegmentDetail()
			{
				pay_type = 9,
				price = double.Parse(ValueNumpad),
				timestamp = Utility.Instance.GetDateTimeCurrentForServer(paymentDetail.timestamp),
				reference_number = edcProvider == ProviderType.KTC ? paymentDetail.approval_code : paymentDetail.invoice_number,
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
				new_total_paid = NetTotal,
				terminal_id = paymentDetail.terminal_identification_number,
				merchant_id = edcProvider == ProviderType.KTC ? paymentDetail.merchant_id : paymentDetail.merchant_number,
				merchant_number = paymentDetail.merchant_number,
				approval_code = paymentDetail.approval_code,
				batch_number = paymentDetail.batch_number
			};

			// Only the "promptpay" type gets bank details, taken from the bank account whose _id
			// equals the configured EDC bank. If there is no match, bank_detail stays unset.
			if (SelectedEDCPayment.type.Equals("promptpay"))
			{
				BankAccount selectedEdcBank = BankAccountList.Where(item => item._id.Equals(SolveNorettings.EDCBank)).FirstOrDefault();
				if (selectedEdcBank != null)
				{
					BankDetail bankDetail = new BankDetail()
					{
						_id = selectedEdcBank._id,
						account_number = selectedEdcBank.account_number,
						bank_id = selectedEdcBank.bank_id
					};

					segmentDetail.bank_detail = bankDetail;
				}
			}

			parameters.Add("SegmentDetail", segmentDetail);
			parameters.Add("isKioskModeForSale", isKioskModeForSale);
			parameters.Add("orders", OrderProductList);

			_edcQrPollingActive = false;
			ClearCacheQRCodeKbank(true);

			SafeRequestClose(new DialogResult(ButtonResult.OK, parameters));
		}

		// kiosk + KBank: wallet types whose success may surface as 00-QR-gen then 00-paid over polling
		private bool IsKioskQrWalletEdc()
		{
			// Every condition must hold: kiosk mode, EDC kiosk enabled in settings, a model that
			// supports kiosk mode, and a KBANK payment whose type is in EDC_QR_WALLET_TYPES. An
			// EDCModel that does not parse as an int skips the model check.
			if (!isKioskMode || SolveNorettings == null || !SolveNorettings.isEnableEDCKioskMode)
			{
				return false;
			}

			if (int.TryParse(SolveNorettings.EDCModel, out var modelInt) && !((EDCModelType)modelInt).SupportsKioskMode())
			{
				return false;
			}

			return SelectedEDCPayment != null
				&& SelectedEDCPayment.provider == ProviderType.KBANK
				&& SelectedEDCPayment.type != null
				&& EDC_QR_WALLET_TYPES.Contains(SelectedEDCPayment.type);
		}

		private void StartEdcQrPolling()
		{
			// Polling starts only when the QR phase is active and no controller exists yet, so a
			// repeated QR-generated frame does not create a second controller.
			if (!_edcQrPollingActive || _qrPollingController != null)
			{
				return;
			}

			// QR generated => stop the pre-ACK sale watchdog; the controller runs its own window.
			StopEDCACKTimeout();

			// Settings that do not parse fall back to a 10-second interval and a 30-second first
			// delay.
			int pollInterval = int.TryParse(SolveNorettings.EDCQrPollInterval, out var interval) ? interval : 10;
			int firstDelay = int.TryParse(SolveNorettings.EDCQrPollFirstDelay, out var delay) ? delay : 30;

			// Clamp the first delay only when it would not fit the total timeout, so the first poll
			// still lands before the timeout, leaving a small tail margin.
			if (int.TryParse(SolveNorettings.EDCTimeoutRequest, out var totalTimeout) && totalTimeout > 0)
			{
				// For example, a total of 60 with an interval of 10 allows a delay up to 50, so 30
				// stays. A total of 30 clamps 30 down to 20. A total of 12 gives max(2, 5) = 5.
				int safeDelay = Math.Max(totalTimeout - pollInterval, 5);
				if (firstDelay > safeDelay)
				{
					_log.Information($"EDC QR Poll => first delay {firstDelay}s ไม่ทัน timeout {totalTimeout}s => clamp เหลือ {safeDelay}s (กัน timeout ตัดก่อน IQ รอบแรก)");
					firstDelay = safeDelay;
				}
			}

			// All four events are wired before Start, so the controller's first inquiry or result
			// has a handler.
			_qrPollingController = new EdcQrPollingController(EdcUniqueID, _log.Information, pollInterval, firstDelay);

			_qrPollingController.SendInquiryRequested += EdcQrPoll_SendInquiry;
			_qrPollingController.SendCancelRequested += EdcQrPoll_SendCancel;
			_qrPollingController.Paid += EdcQrPoll_Paid;
			_qrPollingController.Cancelled += EdcQrPoll_Cancelled;

			_qrPollingController.Start();
		}

		private void EdcQrPoll_SendInquiry()
		{
			// The inquiry payload is built for the active provider and sent without waiting. Its
			// answer comes back through SerialPort_DataReceived and is passed to the controller.
			var inquiry = EDCHelper.Instance.GetInquiryQRPaymentPayload(_activeEDCProvider);
			_log.Information($"EDC SendData => Provider: {_activeEDCProvider}, PayType: InquiryQR (IQ), Payload: {inquiry}");
			EDCService.Instance.SendData(inquiry, _activeEDCProvider);
		}

		private void EdcQrPoll_SendCancel()
		{
			var cancel = EDCHelper.Instance.GetCancelQRPaymentPayload(_activeEDCProvider);
			_log.Information($"EDC SendData => Provider: {_activeEDCProvider}, PayType: CancelQR (CQ), Payload: {cancel}");
			EDCService.Instance.SendData(cancel, _activeEDCProvider);
		}

		/// <summary>
		/// The controller is stopped and its field cleared before completing, so any later frame is
		/// no longer routed to it.
		/// </summary>
		private void EdcQrPoll_Paid(EDCResponse response)
		{
			_log.Information("EDC QR Poll => PAID => complete wallet payment");
			if (_qrPollingController != null)
			{
				_qrPollingController.Stop();
				_qrPollingController = null;
			}

			CompleteWalletPayment(response);
		}

		private void ShowEdcTimeoutConfirmDialog()
		{
			// Kiosk mode uses a fixed bilingual staff-call title and a full-screen dialog whose
			// message also mentions the timeout. Manual mode uses a translated title and the
			// normal confirm dialog. Both pass the same continue action.
			var title = isKioskMode
				? "!!! กรุณาแจ้งเจ้าหน้าที่ / Contact Staff !!!\n"
				: "EDCConnectionTimeout".Translate();

			Action<object> continueAction = rap;

			// kiosk gets the full-screen dialog; manual mode keeps the normal confirm dialog.
			if (isKioskMode)
			{
				Utility.Instance.ShowEDCConfirmFullScreenDialogAsync(
					title,
					"\n" + "EDCCheckPaymentStatus".Translate() + ", " + "EDCConnectionTimeout".Translate(),
					"EnterManually".Translate(),
					"Close".Translate(),
					"",
					NUMPAD_FOR_SALE_DIALOG_HOST,
					continueAction);
			}
			else
			{
				Utility.Instance.ShowEDCConfirmDialogAsync(
					title,
					"\n" + "EDCCheckPaymentStatus".Translate(),
					"EnterManually".Translate(),
					"Close".Translate(),
					"",
					NUMPAD_FOR_SALE_DIALOG_HOST,
					continueAction);
			}
		}

		/// <summary>
		/// Only the polling flag and the loading overlay are handled here, and _qrPollingController
		/// is left as it is.
		/// </summary>
		private void EdcQrPoll_Cancelled()
		{
			_log.Information("EDC QR Poll CANCELLED => cleanup (caller closes dialog)");
			_edcQrPollingActive = false;
			HideLoading();
		}

		/// <summary>
		/// Does nothing unless the QR phase is active. With a controller, the controller is told to
		/// cancel and then dropped. Without one, a cancel-QR payload goes straight to the terminal.
		/// In both cases the flag is cleared at the end.
		/// </summary>
		private void CancelEdcQrPollingIfActive()
		{
			if (!_edcQrPollingActive)
			{
				return;
			}

			// QR generated => a pre-ACK window cancel is meaningless, kill the wallet QR instead.
			if (_qrPollingController != null)
			{
				_qrPollingController.Cancel();
				_qrPollingController.Stop();
				_qrPollingController = null;
			}
			else
			{
				// Cancel while the QR may already be generated kills the wallet QR; otherwise an unopened QR
				// would keep polling and could auto-mark the bill paid after the dialog closes.
				var cancel = EDCHelper.Instance.GetCancelQRPaymentPayload(_activeEDCProvider);
				_log.Information($"EDC SendData => Provider: {_activeEDCProvider}, PayType: CancelQR (CQ, pre-ACK), Payload: {cancel}");
				EDCService.Instance.SendData(cancel, _activeEDCProvider);
			}

			_edcQrPollingActive = false;
		}

		private void SerialPort_EDCBusyReceived(string error, ProviderType provider)
		{
			// The same provider filter as DataReceived: a busy report from another terminal is
			// ignored.
			if (provider != _activeEDCProvider)
			{
				_log.Information($"[Close-Audit] EDC Busy DROPPED (provider mismatch) => incoming: {provider}, active: {_activeEDCProvider}");
				return;
			}

			_log.Information("EDC EDCBusyReceived => " + error);

			// Guard: never pop alert dialogs for late echoes while the dialog is already closing.
			if (_isClosingDialog)
			{
				return;
			}

			// The controller is snapshotted and checked off the UI thread, then checked again
			// inside the dispatcher call, because a UI handler may have cleared it between the two
			// checks.
			EdcQrPollingController pollingController = _qrPollingController;
			if (_edcQrPollingActive && pollingController != null)
			{
				Application.Current.Dispatcher.Invoke(() =>
				{
					if (_qrPollingController != null)
					{
						_qrPollingController.OnBusy();
					}
				});
				return;
			}

			Application.Current.Dispatcher.Invoke(() =>
			{
				HideLoading();

				try
				{
					// Outside polling, a busy report hides loading and tells the user to finish
					// the transaction on the card terminal.
					ShowAlertDialog(error, "กรุณาทำรายการที่เครื่องรูดบัตร EDC ให้เรียบร้อย!!");
				}
				catch (Exception ex)
				{
					_logError.Error(ex, "EDC EDCBusyReceived => Exception: " + ex.Message);
					ShowAlertDialog(ex.Message, error);
				}
			});
		}

		private void SerialPort_ErrorReceived(string error)
		{
			_log.Information($"[Close-Audit] EDC ErrorReceived (serial port error / อาจสายหลุด) => {error}, remainingEDCTimeout: {remainingEDCTimeout}, EDCReferenceCode: '{EDCReferenceCode}', _edcSaleInProgress: {_edcSaleInProgress}");

			// Guard: silence serial alerts after user/inactivity close started dispatching.
			if (_isClosingDialog)
			{
				return;
			}

			Application.Current.Dispatcher.Invoke(() =>
			{
				// A port error stops any QR polling before the alert, so no wallet QR or polling
				// keeps running after the link failed.
				CancelEdcQrPollingIfActive();

				HideLoading();

				try
				{
					ShowAlertDialog(Extensions.StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), error);
				}
				catch (Exception ex)
				{
					_logError.Error(ex, "EDC ErrorReceived => Exception: " + ex.Message);
					ShowAlertDialog(ex.Message, error);
				}
			});
		}

		private void SerialPort_ExceptionEvent(Exception ex)
		{
			_logError.Error(ex, "EDC ExceptionEvent => " + ex.Message);

			_log.Information($"[Close-Audit] EDC ExceptionEvent => {ex.Message}, remainingEDCTimeout: {remainingEDCTimeout}, EDCReferenceCode: '{EDCReferenceCode}', _edcSaleInProgress: {_edcSaleInProgress}");

			// Guard: same late-exception alert storm protection as ErrorReceived above.
			if (_isClosingDialog)
			{
				return;
			}

			Application.Current.Dispatcher.Invoke(() =>
			{
				// Same order as ErrorReceived: polling is cancelled, loading is hidden, then the
				// error is shown.
				CancelEdcQrPollingIfActive();

				HideLoading();

				try
				{
					ShowAlertDialog(Extensions.StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), ex.Message);
				}
				catch (Exception ex1)
				{
					_logError.Error(ex1, "EDC ErrorReceived => Exception: " + ex1.Message);
					ShowAlertDialog(Extensions.StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), ex1.Message);
				}
			});
		}

		private void OnSubNumPadCommand()
		{

		}

		/// <summary>
		/// Renders the PromptPay string as a 300x300 JPEG QR code with no margin. Encoding runs on
		/// a worker thread, and only the BitmapImage setup runs on the dispatcher.
		/// </summary>
		private async Task GenerateQRCodePromtPay(string code)
		{
			BitmapImage tmpQRCodeImage;

			try
			{
				tmpQRCodeImage = new BitmapImage();

				await Task.Run(() =>
				{
					using (var ms = new MemoryStream())
					{
						var barcodeWriter = new BarcodeWriter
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

						using (var image = barcodeWriter.Write(code))
						{
							image.Save(ms, ImageFormat.Jpeg);
							ms.Position = 0;
						}

						// Invoke is synchronous, so the memory stream is still open while EndInit
						// runs. OnLoad caching reads the whole stream during EndInit, so it is
						// safe to dispose the stream after this call.
						Application.Current.Dispatcher.Invoke(() =>
						{
							tmpQRCodeImage.BeginInit();
							tmpQRCodeImage.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
							tmpQRCodeImage.CacheOption = BitmapCacheOption.OnLoad;
							tmpQRCodeImage.UriSource = null;
							tmpQRCodeImage.StreamSource = ms;
							tmpQRCodeImage.EndInit();

							QRCodePromtPayImage = tmpQRCodeImage;
						});
					}
				});
			}
			catch (Exception ex)
			{
				// Any encoding or load failure clears the bound image instead of leaving a stale
				// QR code on screen.
				QRCodePromtPayImage = null;
				_logError.Error(ex, ex.Message);
			}
		}
	}
}
