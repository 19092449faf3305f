/*
 * Builds and maintains the EDC payment choices and timers for the sale numpad dialog.
 * BuildEDCPaymentOptions merges the configured EDCPayment list and the BeamChannels constants into
 * one option list for each live provider, then derives the provider filter list and restores the
 * previous selection. A five-second connection timer records the connection state and rebuilds the
 * options when the provider-availability signature changes, but not while a sale, loading or QR
 * polling is active. Countdown timers for the send and ACK phases clear the reference state and
 * warn the user when they reach zero. A separate path requests a KBANK QR code and starts its
 * expiry countdown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using solbeto.Services;
using System.Collections.Immutable;
using solbeto.Model;
using Prism.Commands;
using solbeto.Extensions;
using solbeto.DatabaseServices;
using solbeto.Helper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using solbeto.EDCLib.Model;
using solbeto.EDCLib.Services;
using solbeto.Model.Enum;
using Realms;
using Prism.Services.Dialogs;
using System.Collections.ObjectModel;
using ProviderType = solbeto.EDCLib.Model.Enum.ProviderType;

namespace solbeto.ViewModels
{
    public partial class NumpadForSaleViewModel : Prism.Mvvm.BindableBase, Prism.Services.Dialogs.IDialogAware
    {
        private async Task LoadQRCodeKbank()
        {
            // Logs the request amount, fetches a QR payload from the repository and does nothing
            // further when the repository returns null.
            _log.Information("QR API Generate Start => totalPaid:" + ValueNumpad);

            QRCodeKbankData data = await _repository.LoadQRCodeKbank(ValueNumpad);

            if (data != null)
            {
                _log.Information("QR API Generate Resp => totalPaid:" + ValueNumpad + ", qrcode: " + data.qrCode + ", partnerTxnUid: " + data.partnerTxnUid + ", partnerId: " + data.partnerId);
                string qrCode = data.qrCode;
                string partnerTxnUid = data.partnerTxnUid;
                string partnerId = data.partnerId;
                // The second underscore-separated segment of partnerTxnUid is parsed as the time
                // the QR was produced, so the countdown reflects time already spent, not a fresh
                // full window.
                string[] textTxn = partnerTxnUid.Split('_');
                string fullDate = textTxn[1];
                DateTime producedDate = DateTime.Parse(fullDate);
                int diffSeconds = (int)(DateTime.Now - producedDate).TotalSeconds; // default = 600 sec = 10 mins
                // The amount, QR text and transaction id are kept on the shared Utility instance
                // so other code can reach the latest KBANK QR after this method returns.
                Helper.Utility.Instance.latestKbankAmount = Double.Parse(ValueNumpad);
                Helper.Utility.Instance.latestKbankQRCode = qrCode;
                Helper.Utility.Instance.latestKbankPartnerTxnUid = partnerTxnUid;
                this.LatestKbankQRCode = partnerTxnUid;
                this.MerchantAccountName = data.accountName;

                // The dialog is marked as not closable for the QR flow before the QR image is
                // generated and the countdown starts.
                CanCloseDialogForQRKbank = false;
                await this.GenerateQRCodeKbank(qrCode);
                // The countdown gets what is left of the 600-second window; for example, a QR
                // produced 90 seconds ago starts at 510 seconds.
                this.StartQRCodeKbankTimeout(600 - diffSeconds);

            }

        }

        private void OnRegisterQRCodeKbank()
        {
            // Opens a fixed external page through the helper; no view-model state changes.
            Helper.Utility.OpenUrl("https://line.me/ti/p/@example-shop");
        }

        private void OnSelectedEDCTypeCommand(ExtraEDCPaymentOption item)
        {
            SelectedEDCPayment = item;
        }

        private void OnSelectedEDCProviderFilter(EDCProviderFilterItem item)
        {
            // A null item can arrive from the view when the selection is cleared; it leaves the
            // current filter and list untouched.
            if (item == null)
            {
                return;
            }
            
            SelectedEDCProviderFilter = item;
            List<ExtraEDCPaymentOption> filteredList;
            if (!item.Provider.HasValue)
            {
                // A null Provider is the "All" entry, so every option is shown; the copy keeps the
                // bound collection independent of the master list.
                filteredList = new List<ExtraEDCPaymentOption>(_allEDCPaymentOptions);
            }
            else
            {
                filteredList = _allEDCPaymentOptions.Where(x => x.provider == item.Provider.Value).ToList();
            }
            
            EDCPaymentList = new ObservableCollection<ExtraEDCPaymentOption>(filteredList);
            // The first visible option is selected, or null when the chosen provider has no
            // options.
            SelectedEDCPayment = filteredList.Count > 0 ? filteredList[0] : null;
        }

        private void BuildEDCPaymentOptions()
        {
            List<EDCPayment> edcPaymentList = _edcPaymentSourceList;

            bool kbankEnabled;
            bool ktcEnabled;
            bool beamEnabled;
            GetEDCProviderAvailability(out kbankEnabled, out ktcEnabled, out beamEnabled);
            // The signature, e.g. "True|False|True", is what
            // RefreshEDCPaymentOptionsIfAvailabilityChanged compares against to detect a change in
            // provider availability.
            _edcAvailabilitySignature = $"{kbankEnabled}|{ktcEnabled}|{beamEnabled}";

            List<string> waitingProviders = GetEDCWaitingProviders(kbankEnabled, ktcEnabled);
            IsEDCWaitingConnection = waitingProviders.Count > 0;
            // The waiting text inserts a comma-separated list of unreachable devices, such as
            // "KBANK (COM3), KTC", into the translated message; it is empty when none are waiting.
            EDCWaitingConnectionText = waitingProviders.Count > 0
                ? string.Format("EDCWaitingConnection".Translate(), string.Join(", ", waitingProviders))
                : "";

            // Capture previous selection before rebuilding, so that the same filter and
            // payment option are restored when EDC devices connect or disconnect
            string previousPaymentId = SelectedEDCPayment?._id;
            // Only the provider is kept, not the filter item, because the filter items are
            // recreated below and must be matched by provider value.
            ProviderType? previousFilterProvider = SelectedEDCProviderFilter?.Provider;

            List<ExtraEDCPaymentOption> allOptions = new List<ExtraEDCPaymentOption>();

            // Add KBANK payment options — strict per-provider mapping by EDCPayment.type
            if (kbankEnabled && edcPaymentList != null && edcPaymentList.Count > 0)
            {
                // KBANK options keep the source _id unchanged; each type is allowed only if the
                // matching global SolveNorettings flag is on, and unknown types are dropped.
                foreach (EDCPayment item in edcPaymentList)
                {
                    bool isTypeSupported = false;

                    if (item.type.Equals("credit_debit"))
                    {
                        isTypeSupported = SolveNorettings.isEDCSupportCreditDebit;
                    }
                    else if (item.type.Equals("promptpay"))
                    {
                        isTypeSupported = SolveNorettings.isEDCSupportThaiQRPromptPay;
                    }
                    else if (item.type.Equals("alipay"))
                    {
                        isTypeSupported = SolveNorettings.isEDCSupportAlipay;
                    }
                    else if (item.type.Equals("wechat_pay"))
                    {
                        isTypeSupported = SolveNorettings.isEDCSupportWeChatPay;
                    }
                    else if (item.type.Equals("qr_credit_card"))
                    {
                        isTypeSupported = SolveNorettings.isEDCSupportQRCredit;
                    }

                    if (isTypeSupported)
                    {
                        allOptions.Add(new ExtraEDCPaymentOption()
                        {
                            _id = item._id,
                            name_th = item.name_th,
                            name_en = item.name_en,
                            image = item.image,
                            type = item.type,
                            provider = ProviderType.KBANK,
                            display_name = Helper.Utility.Instance.CurrentLanguageCode.ToLower() == "en" ? item.name_en : item.name_th
                        });
                    }
                }
            }

            // Add KTC payment options — strict per-provider mapping by EDCPayment.type
            ExtraEDCProviderSettings ktcEngine = SolveNorettings.ExtraSettingsObj.ktcEDCSettings;
            // ktcEngine is dereferenced only here; ktcEnabled is true only when ktcSettings is
            // non-null, so this guard also covers null settings.
            if (ktcEnabled && edcPaymentList != null && edcPaymentList.Count > 0)
            {
                foreach (EDCPayment item in edcPaymentList)
                {
                    bool isTypeSupported = false;

                    // The KTC mapping has no wechat_pay branch, so that type is never offered
                    // through KTC.
                    if (item.type.Equals("credit_debit"))
                    {
                        isTypeSupported = ktcEngine.supportCreditDebit;
                    }
                    else if (item.type.Equals("promptpay"))
                    {
                        isTypeSupported = ktcEngine.supportThaiQRPromptPay;
                    }
                    else if (item.type.Equals("alipay"))
                    {
                        isTypeSupported = ktcEngine.supportAlipay;
                    }
                    else if (item.type.Equals("qr_credit_card"))
                    {
                        isTypeSupported = ktcEngine.supportQRCredit;
                    }

                    if (isTypeSupported)
                    {
                        allOptions.Add(new ExtraEDCPaymentOption()
                        {
                            _id = item._id + "_ktc",
                            name_th = item.name_th,
                            name_en = item.name_en,
                            image = item.image,
                            type = item.type,
                            provider = ProviderType.KTC,
                            display_name = Helper.Utility.Instance.CurrentLanguageCode.ToLower() == "en" ? item.name_en : item.name_th
                        });
                    }
                }
            }

            // Add BEAM payment options — built from the BeamChannels constants
            // Channels: credit_debit, truemoney, wechat_pay, (promptpay=Scan to Pay), linepay, shopeepay, alipay
            ExtraBeamEDCSettings beamEngine = SolveNorettings.ExtraSettingsObj.beamEDCSettings;
            // BEAM options come from fixed channel constants instead of edcPaymentList, so they
            // appear even when the configured list is null or empty; beamEngine is non-null
            // whenever beamEnabled is true.
            if (beamEnabled)
            {
                foreach (BeamChannel channel in BeamChannels.All)
                {
                    bool isTypeSupported = false;
                    if (channel.Type.Equals("credit_debit"))
                        isTypeSupported = beamEngine.supportCreditDebit;
                    else if (channel.Type.Equals("promptpay"))
                        isTypeSupported = beamEngine.supportThaiQRPromptPay;
                    else if (channel.Type.Equals("wechat_pay"))
                        isTypeSupported = beamEngine.supportWeChatPay;
                    else if (channel.Type.Equals("truemoney"))
                        isTypeSupported = beamEngine.supportTrueMoney;
                    else if (channel.Type.Equals("linepay"))
                        isTypeSupported = beamEngine.supportLinePay;
                    else if (channel.Type.Equals("shopeepay"))
                        isTypeSupported = beamEngine.supportShopeePay;
                    else if (channel.Type.Equals("alipay"))
                        isTypeSupported = beamEngine.supportAlipay;

                    if (isTypeSupported)
                    {
                        allOptions.Add(new ExtraEDCPaymentOption()
                        {
                            _id = channel.Type + "_beam",
                            name_th = channel.NameTh,
                            name_en = channel.NameEn,
                            image = channel.Type,
                            type = channel.Type,
                            provider = ProviderType.BEAM,
                            display_name = Helper.Utility.Instance.CurrentLanguageCode.ToLower() == "en" ? channel.NameEn : channel.NameTh
                        });
                    }
                }
            }

            // Append provider name to display_name when multiple providers share same channel type
            List<string> types = allOptions.GroupBy(x => x.type).Where(g => g.Count() > 1).Select(g => g.Key).ToList();
            foreach (ExtraEDCPaymentOption option in allOptions)
            {
                if (types.Contains(option.type))
                {
                    string providerName = option.provider.ToString();
                    option.display_name = Helper.Utility.Instance.CurrentLanguageCode.ToLower() == "en"
                        ? option.name_en + " (" + providerName + ")"
                        : option.name_th + " (" + providerName + ")";
                }
            }

            // The copy becomes the master list that OnSelectedEDCProviderFilter filters from.
            _allEDCPaymentOptions = new List<ExtraEDCPaymentOption>(allOptions);

            // Build filter list (only providers that are actually available)
            List<EDCProviderFilterItem> filterList = new List<EDCProviderFilterItem>();
            // The "All" entry with a null provider is always first, followed by each provider that
            // produced at least one option, ordered by enum value.
            filterList.Add(new EDCProviderFilterItem(null, "All"));
            List<ProviderType> distinctProviders = allOptions.Select(x => x.provider).Distinct().OrderBy(x => (int)x).ToList();
            foreach (ProviderType provider in distinctProviders)
            {
                filterList.Add(new EDCProviderFilterItem(provider, provider.ToString()));
            }

            EDCProviderFilterList = new ObservableCollection<EDCProviderFilterItem>(filterList);
            // The filter defaults to "All"; it is replaced below only if the previously chosen
            // provider still has options after the rebuild.
            SelectedEDCProviderFilter = filterList[0];
            // The filter selector is shown only when there is a real choice, i.e. two or more
            // providers.
            IsEDCProviderFilterVisible = distinctProviders.Count > 1;

            // Re-apply filter and rebuild visible payment items, preserving the previous selection
            EDCProviderFilterItem filter = previousFilterProvider.HasValue
                ? filterList.FirstOrDefault(x => x.Provider == previousFilterProvider)
                : null;
            if (filter != null)
            {
                SelectedEDCProviderFilter = filter;
            }
            // With no matching filter the whole list is shown; the ObservableCollection takes its
            // own copy of the items.
            List<ExtraEDCPaymentOption> visibleList = filter != null
                ? allOptions.Where(x => x.provider == filter.Provider.Value).ToList()
                : allOptions;
            EDCPaymentList = new ObservableCollection<ExtraEDCPaymentOption>(visibleList);
            ExtraEDCPaymentOption matchedPaymentOption = previousPaymentId != null
                ? EDCPaymentList.FirstOrDefault(x => x._id == previousPaymentId)
                : null;
            // The previous option is restored by _id when it is still visible; otherwise the first
            // visible option is selected, or null if none.
            SelectedEDCPayment = matchedPaymentOption ?? EDCPaymentList.FirstOrDefault();
        }

        // Checks the live connection state of the devices OblaRex can use for EDC.
        private void GetEDCProviderAvailability(out bool kbankEnabled, out bool ktcEnabled, out bool beamEnabled)
        {
            // Only the KTC and BEAM settings objects are read here; KBANK is enabled by the global
            // SolveNorettings flag.
            ExtraEDCProviderSettings ktcSettings = SolveNorettings.ExtraSettingsObj.ktcEDCSettings;
            ExtraBeamEDCSettings beamSettings = SolveNorettings.ExtraSettingsObj.beamEDCSettings;

            // KBANK device
            kbankEnabled = SolveNorettings.isEnableEDC && EDCService.Instance.isOpen(ProviderType.KBANK);
            // KTC needs non-null settings, its enabled flag and an open device connection; each
            // check short-circuits the next, so null settings never reach isEnabled.
            ktcEnabled = ktcSettings != null && ktcSettings.isEnabled && EDCService.Instance.isOpen(ProviderType.KTC);
            // BEAM availability depends on BeamBoltService readiness, not on an EDCService
            // connection.
            beamEnabled = beamSettings != null && beamSettings.isEnabled && BeamBoltService.Instance.IsReady;
        }

        // Configured COM-based devices (e.g. KBANK or KTC) that are currently unreachable
        private List<string> GetEDCWaitingProviders(bool kbankEnabled, bool ktcEnabled)
        {
            // Only KBANK and KTC are reported; BEAM never appears in this list.
            List<string> waitingProviders = new List<string>();

            // KBANK not running over wifi
            int posModel;
            // A non-numeric EDCModel fails TryParse and counts as not wifi, so a disabled KBANK
            // connection is then reported as waiting.
            bool isKbankWifi = int.TryParse(SolveNorettings.EDCModel, out posModel)
                && solbeto.EDCLib.Model.Enum.EDCModelTypeExtensions.IsWifi((solbeto.EDCLib.Model.Enum.EDCModelType)posModel);
            if (SolveNorettings.isEnableEDC && !isKbankWifi && !kbankEnabled)
            {
                // The COM port is appended when set, e.g. "KBANK (COM3)", otherwise just "KBANK".
                waitingProviders.Add(string.IsNullOrWhiteSpace(SolveNorettings.EDCCOMPort)
                    ? "KBANK" : "KBANK (" + SolveNorettings.EDCCOMPort + ")");
            }

            // KTC (COM)
            ExtraEDCProviderSettings ktcSettings = SolveNorettings.ExtraSettingsObj.ktcEDCSettings;
            if (ktcSettings != null && ktcSettings.isEnabled && !ktcEnabled)
            {
                // Same labelling for KTC, using the port from its own settings object.
                waitingProviders.Add(string.IsNullOrWhiteSpace(ktcSettings.comPort)
                    ? "KTC" : "KTC (" + ktcSettings.comPort + ")");
            }

            return waitingProviders;
        }

        // Rebuild the EDC payment options when a device connects or disconnects (e.g. user
        // plugs the KBANK device in after entering NumpadForSale), so it appears without
        // having to re-enter the screen. Only acts once the options were already built.
        //
        // We deliberately do NOT rebuild while EDC sale/QR-poll work is in progress: doing so
        // would replace EDCPaymentList mid-flight. The rebuild is retried
        // on the next connection-monitor tick once the transaction has concluded.
        private void RefreshEDCPaymentOptionsIfAvailabilityChanged()
        {
            // Nothing is rebuilt until the options have been provided at least once.
            if (!_isEDCPaymentListProvided)
            {
                return;
            }

            bool kbankEnabled;
            bool ktcEnabled;
            bool beamEnabled;
            GetEDCProviderAvailability(out kbankEnabled, out ktcEnabled, out beamEnabled);
            string currentSignature = $"{kbankEnabled}|{ktcEnabled}|{beamEnabled}";

            // An unchanged signature means no provider became available or unavailable since the
            // last build, so the shown options stay as they are.
            if (currentSignature == _edcAvailabilitySignature)
            {
                return;
            }

            // _edcAvailabilitySignature is not updated on this early return, so the next tick sees
            // the difference again and retries the rebuild.
            if (_edcSaleInProgress || isLoading || _edcQrPollingActive)
            {
                return; // busy — retried next tick once the transaction ends
            }

            // The old signature is captured first because BuildEDCPaymentOptions overwrites it,
            // and both are needed for the log line.
            string oldSignature = _edcAvailabilitySignature;
            BuildEDCPaymentOptions();
            _log.Information($"EDC providers changed (kbank|ktc|beam: {oldSignature} -> {currentSignature}) => rebuilt EDC payment options, count: {_allEDCPaymentOptions.Count}");
        }

        private async void OnToggleEDCLayout()
        {
            // The flag flips before saving, so the view changes even if persisting fails; a failed
            // save only logs and does not undo the toggle.
            IsEDCGridLayout = !IsEDCGridLayout;
            try
            {
                ExtraSettings extraSettings = Helper.Utility.Instance.SolveNorettings.ExtraSettingsObj;
                extraSettings.isEDCGridLayout = IsEDCGridLayout;
                // The modified ExtraSettings object is assigned back through the property before
                // the whole SolveNorettings record is written to SQLite.
                Helper.Utility.Instance.SolveNorettings.ExtraSettingsObj = extraSettings;
                await SQLiteHelper.Instance.Update(Helper.Utility.Instance.SolveNorettings, null);
            }
            catch (Exception e)
            {
                _log.Information("Save EDC layout setting error => " + e.Message + "\n");
            }
        }

        public void StartEDCTimeout(int seconds)
        {
            // Start EDC Timeout
            _log.Information($"EDC Start Timeout ({seconds}) Sec.");

            // The counter is set before the timer starts, so the first tick already sees the full
            // count; each tick then takes one unit off.
            remainingEDCTimeout = seconds;
            timeoutEDCSendData.Start();
        }

        public void StopEDCTimeout()
        {
            // The stop is logged only when the timer was actually running; stopping and zeroing
            // the counter happen either way.
            if (timeoutEDCSendData.IsEnabled)
            {
                _log.Information("EDC Stop Timeout.\n");
            }

            timeoutEDCSendData.Stop();
            remainingEDCTimeout = 0;
        }

        private string getOrderDetailText(List<Product> orderProductList)
        {
            // Returns one numbered line per product, e.g. "1. Latte x2 Cup | Total 120", with
            // indented S/N, Topping and Note lines only when those values are non-blank; a null
            // list yields an empty string.
            string orderDetail = "";
            int index = 1;
            if (orderProductList != null)
            {
                orderProductList.ForEach(order =>
                {
                    string serial_numbers_str = Helper.Utility.Instance.GetSerialNumberName(order.serial_numbers);
                    serial_numbers_str = !String.IsNullOrWhiteSpace(serial_numbers_str) ? "\n   S/N: " + serial_numbers_str : "";

                    string sku_list_str = Helper.Utility.Instance.GetSKUName(order.sku_list);
                    string topping_display = !String.IsNullOrWhiteSpace(order.topping_display) ? "\n   Topping: " + order.topping_display : "";
                    string note_display = !String.IsNullOrWhiteSpace(order.note_display) ? "\n   Note: " + order.note_display : "";
                    orderDetail += $"{index++}. {order.name}{sku_list_str} x{order.stock} {order.unit.name} | Total {order.total_paid}{serial_numbers_str}{topping_display}{note_display}\n";
                });
            }

            return orderDetail;
        }

        private void TimeoutEDCSendData_Tick(object sender, EventArgs e)
        {
            // Tick events can still be raised after Stop, so a disabled timer is ignored to avoid
            // running the expiry path twice.
            if (timeoutEDCSendData.IsEnabled == false)
            {
                // This Tick Event Occured After Timer has been Stopped.. (It One Possible..)
                return;
            }

            if (remainingEDCTimeout > 0)
            {
                remainingEDCTimeout--;
            }
            else
            {
                _log.Information($"[Close-Audit] EDC SEND TIMEOUT expired => clearing EDCReferenceCode (was '{EDCReferenceCode}'), isKiosk: {isKioskMode}, NetTotal: {NetTotal}");
                // At zero, any QR polling and, for BEAM, its own polling are cancelled before the
                // state is cleared.
                CancelEdcQrPollingIfActive();
                if (_activeEDCProvider == ProviderType.BEAM)
                {
                    // Stop BEAM polling if in progress
                    BeamBoltService.Instance.CancelPolling();
                }
                // HideLoading also stops this timer and resets the counter, so the expiry path
                // runs once per started timeout.
                HideLoading();
                EDCReferenceCode = "";
                EdcUniqueID = "";
                try
                {
                    // In kiosk mode a diagnostic message with shop, package, amount, selected
                    // channel, connection state and order lines is sent; any error there is
                    // swallowed so the confirm dialog below still appears.
                    if (isKioskMode)
                    {
                        string version = Helper.Utility.Instance.Version;
                        string frompackage = (PackageBalance != null && PackageBalance.main_package != null) ? "(" + PackageBalance.main_package.package.name + ")" : "";
                        String textAlert = $"{ShopSetting.name + frompackage}\nจาก OBLAREX-Windows v{version}";
                        string orderDetail = getOrderDetailText(this.OrderProductList);
                        textAlert += $"\n\nEDC-Debug TimeoutEDCSendData: Total: {NetTotal}, PayType: {this.SelectedEDCPayment?.type}, Channel: {this.SelectedEDCPayment?.name_th}, EDCConnected: {this.isEDCConnected}, ItemCount: {this.OrderProductList?.Count ?? 0}\n{orderDetail}";
                        Helper.Utility.Instance.NotifyTelegramCodeMobiles(textAlert, TelegramChannel.KIOSK, "");
                    }
                }
                catch (Exception err) { }

                ShowEdcTimeoutConfirmDialog();
            }
        }

        private void TimeoutEDCACK_Tick(object sender, EventArgs e)
        {
            // Unlike the send timeout there is no IsEnabled guard; the ACK timer is stopped
            // explicitly once its counter reaches zero.
            if (remainingACKTimeout > 0)
            {
                remainingACKTimeout--;
            }
            else
            {
                _log.Information($"[Close-Audit] EDC ACK TIMEOUT expired => clearing EDCReferenceCode (was '{EDCReferenceCode}'), isKiosk: {isKioskMode}");
                this.HideLoading();
                // Only EDCReferenceCode is cleared here; the user is then told the terminal is
                // busy and asked to finish the pending transaction.
                this.EDCReferenceCode = "";
                StopEDCACKTimeout();
                ShowAlertDialog("EDCBusyAtTheMoment".Translate(), "EDCPleaseCompleteTransaction".Translate());
            }
        }

        void DispatcherTimerEDCConnected()
        {
            // The timer fires every five seconds at Background priority on the current dispatcher,
            // and is created disabled so polling waits until it is enabled.
            timerEDCConnected = new DispatcherTimer(new TimeSpan(0, 0, 0, 5, 0), DispatcherPriority.Background, EDCConnected_Tick, Dispatcher.CurrentDispatcher);
            timerEDCConnected.IsEnabled = false;
        }

        private void EDCConnected_Tick(object sender, EventArgs e)
        {
            // Selecting a BEAM option counts as connected even when no EDCService device is open,
            // because BEAM does not use that connection.
            bool edcConnected = EDCService.Instance.isOpen() || (SelectedEDCPayment != null && SelectedEDCPayment.provider == ProviderType.BEAM);
            if (edcConnected != isEDCConnected)
            {
                // Only logged when the device-connection state actually flips, not every 5s tick
                _log.Information($"[Close-Audit] EDC CONNECTION changed => {(isEDCConnected ? "CONNECTED" : "disconnected")} -> {(edcConnected ? "CONNECTED" : "DISCONNECTED")}, remainingEDCTimeout: {remainingEDCTimeout}, EDCReferenceCode: '{EDCReferenceCode}', _edcSaleInProgress: {_edcSaleInProgress}");
            }
            // The stored state is updated on every tick; the availability check below runs on
            // every tick as well, not only when this flag flips.
            isEDCConnected = edcConnected;

            // A device may connect/disconnect mid-dialog (e.g. the user plugs the KBANK device
            // in after entering NumpadForSale) — rebuild the EDC payment options accordingly.
            RefreshEDCPaymentOptionsIfAvailabilityChanged();
        }


        #region [ ===== EDC ===== ]
        private void ShowLoading()
        {
            // Only the flag is set here; the sale flag and timeout are managed by their own
            // callers.
            isLoading = true;
        }

        /// <summary>
        /// Shared exit for EDC flows: clears loading and the in-progress sale flag, resets the
        /// amount and stops the send timeout, which also unblocks the deferred option rebuild.
        /// </summary>
        private void HideLoading()
        {
            isLoading = false;
            _edcSaleInProgress = false;
            EDCPaymentAmount = 0;
            StopEDCTimeout();
        }
        private void SerialPort_SendCommandSuccessEvent(bool success, solbeto.EDCLib.Model.Enum.ProviderType provider)
        {
            // Events from a provider other than the one currently in use are dropped so they
            // cannot stop the active provider's ACK timeout.
            if (provider != _activeEDCProvider)
            {
                _log.Information($"[Close-Audit] EDC SendCommandSuccess DROPPED (provider mismatch) => incoming: {provider}, active: {_activeEDCProvider}");
                return;
            }

            _log.Information("EDC Send command success.");
            // A confirmed send stops the ACK countdown before TimeoutEDCACK_Tick can report the
            // terminal as busy.
            this.StopEDCACKTimeout();
        }

        private void SerialPort_RawDataReceived(string hexString, solbeto.EDCLib.Model.Enum.ProviderType provider)
        {
            // Received raw data is only logged in hex with its length; it is not parsed here.
            _log.Information($"EDC RawData(RX) => Provider: {provider}, Len: {hexString.Length}, Hex: {hexString}");
        }
        #endregion
    }
}
