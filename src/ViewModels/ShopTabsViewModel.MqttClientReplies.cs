/*
 * Handles MQTT replies and connection events for the shop tabs screen. OnClientRequestDone
 * branches on substrings of the reply topic: a pause-sale update confirms the pause, and a new
 * payment reply prints the receipt, queues take-home or at-store order prints, clears the cart and
 * shows the success dialog. A one-second DispatcherTimer counts down remainingMqttTimeout, which
 * StartMqttTimeout sets. If no reply arrives in time, the user can resend LastDataForMQTT or, for
 * payment requests, finish the sale locally with no queue number. LastTopic, LastDataForMQTT,
 * LastDataForPrint and LastDataForOrderList hold the pending request for both the reply handler
 * and the timeout path, and both paths reset them.
 */
using solbeto.DatabaseServices;
using solbeto.Helper;
using solbeto.Model;
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using Prism.Mvvm;
using Prism.Regions;
using solbeto.Views;
using Prism.Events;
using Serilog.Events;
using System.Windows.Interop;
using Realms;
using System.Windows.Media.Imaging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;
using System.Net.Http;
using MQTTnet.Server;
using DrawingImage = System.Drawing.Image;

namespace solbeto.ViewModels
{
    public partial class ShopTabsViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        /// <summary>
        /// Runs when the main unit answers a request. The tuple's first item is the topic and the
        /// second is the parsed payment reply. Any exception is logged and swallowed, so a failure
        /// partway through leaves the pending request state uncleared.
        /// </summary>
        private void OnClientRequestDone((string topic, MQTTPaymentResponse body) arg)
        {
            try
            {
                // Despite its name, this holds the reply topic, and every branch below tests it
                // with Contains.
                string jsonMessage = arg.topic;
                MQTTPaymentResponse mqttPaymentResponse = arg.body;
                // The countdown is stopped before the view check, so a reply that arrives while
                // another view or a dialog is showing still cancels the timeout prompt.
                StopMqttTimeout();

                // The reply is acted on only when the content region's current journal entry is
                // ShopTabsView and no dialog is open. Otherwise it is dropped after the timer stop
                // above. A missing current entry throws here and ends up in the catch block.
                Uri currentView = _regionManager.Regions["ContentRegion"].NavigationService.Journal.CurrentEntry.Uri;
                if (currentView.Equals("ShopTabsView") && !isAlreadyOpenDialog)
                {
                    this._log.Information($"OnClientRequestDone ShopTabsView Topic = {jsonMessage}" + "\n");
                    StopMqttTimeout();
                    HideLoading();

                    // Either pause-sale update reply counts as a successful pause.
                    if (jsonMessage.Contains("update/order/all/response") || jsonMessage.Contains("update/order/response"))
                    {
                        // The kitchen copy is queued only when restaurant mode is both enabled and
                        // selected as the mode type. It prints the pause sale and order list that
                        // were stored when the request was sent.
                        if (SolveNorettings.isEnableRestaurant && SolveNorettings.ModeType.Equals("Restaurant"))
                        {
                            AddQueuePrinterList(LastDataForPrint, LastDataForOrderList, "", Model.Enum.PrintPauseSaleType.Kitchen);
                        }
                        notifier.ShowSuccess("พักการขายสำเร็จ");
                        ShowPauseSaleDialog();
                    }
                    else if (jsonMessage.Contains("payment/all/new/response") || jsonMessage.Contains("payment/split/new/response"))
                    {
                        // The main unit assigns both queue numbers. The receipt number goes on the
                        // receipt and the queue display, and the pause-sale number goes on order,
                        // kitchen and sticker output.
                        var queuePause = mqttPaymentResponse.queue_pausesale;
                        var queueR = mqttPaymentResponse.queue_receipt;
                        // The transaction comes from the stored request body, not from the reply,
                        // so LastDataForMQTT must still be set when a payment reply arrives.
                        TransactionData transactionData = LastDataForMQTT.transaction;

                        LogQueueDiag("OnClientRequestDone", $"RECV queue_receipt={queueR} queue_pausesale={queuePause} topic={jsonMessage} enableQueueSystem={SolveNorettings.ExtraSettingsObj.isEnableQueueSystem}");

                        Model.Enum.PrintReceiptType printReceiptType = Model.Enum.PrintReceiptType.Receipt;
                        // The receipt id prefers the temporary code when it is not blank and falls
                        // back to the final code. The same choice names the recorded video below.
                        PrintReceipt printReceipt = new PrintReceipt()
                        {
                            id = !string.IsNullOrWhiteSpace(transactionData.codeTmp) ? transactionData.codeTmp : transactionData.code,
                            transaction = transactionData,
                            type = printReceiptType,
                            isRunQueueNumber = false,
                            queueNumber = queueR,
                            isReceiptCopied = false
                        };

                        // Create print job logger
                        var logger = new Helper.PrintJobLogger(printReceipt.id, printReceipt.type.ToString());
                        // A timestamp that DateTime.Parse cannot read throws here. The catch then
                        // skips printing, clearing and the success dialog for this reply.
                        DateTime saleSubmitTime = DateTime.Parse(transactionData.timestamp);
                        logger.SetSubmitTime(saleSubmitTime);
                        // The logged amount is the grand total plus rounding. For example, a grand
                        // total of 99.75 with a rounding amount of 0.25 logs 100.
                        logger.SetTransactionInfo(transactionData.order_list?.Count ?? 0, transactionData.grand_total + transactionData.rounding_amount);
                        printReceipt.logger = logger;

                        // The copy flag and print counter are reset before the new receipt is
                        // printed, so earlier receipts do not carry over into it.
                        isReceiptCopied = false;
                        PrintCounter = 0;

                        if (SolveNorettings.ExtraSettingsObj.isEnableQueueSystem)
                        {
                            // The receipt queue number is shown on the queue display only when the
                            // queue system is switched on in the extra settings.
                            AddQueueToDisplaySystem(queueR.ToString());
                        }

                        PrintReceiptOffScreen(printReceipt);

                        // Take-home and at-store are handled as exclusive branches. These order
                        // prints build from TransactionReceipt, while the receipt above uses the
                        // stored transactionData.
                        if (isTakeHome())
                        {
                            // This is a lazy LINQ query, so each Count() below filters PrinterList
                            // again. A printer qualifies only if it is enabled, allows pause sales
                            // and allows take-home.
                            IEnumerable<Printer> takeHomePrinters = PrinterList
                                .Where(printer => printer.isEnablePrinter && printer.isEnablePauseSale && printer.isEnableTakeHome);

                            // A take-home pause sale is generated only if at least one matching
                            // printer or kitchen display exists. The same generated object then
                            // feeds both outputs.
                            if (takeHomePrinters.Count() > 0 || KitchenDisplayList.Count > 0)
                            {
                                (PauseSale takeHomePauseSale, List<Product> orders) = GeneratePauseSale(TransactionReceipt, queuePause);
                                takeHomePauseSale.reference_receipt_code = TransactionReceipt.code;
                                if (takeHomePrinters.Count() > 0)
                                {
                                    AddQueueTakeHomePrinterList(takeHomePauseSale, orders);
                                }
                                if(KitchenDisplayList.Count > 0)
                                {
                                    // Kitchen displays are not sent to directly. The pause sale is
                                    // queued in KitchenPauseSales with the pause queue number as a
                                    // string, and the kitchen timer is enabled to process the
                                    // queue.
                                    KitchenPauseSales.Add(new KitchenPauseSale() 
                                    { 
                                        orders = orders, 
                                        currentPauseSale = takeHomePauseSale,
                                        action = Model.Enum.ActionKitchenType.None.Value,
                                        queue = $"{queuePause}"
                                    });
                                    timerKitchenPauseSale.IsEnabled = true;
                                }
                            }
                        }
                        else if (isAtStore())
                        {
                            IEnumerable<Printer> atStorePrinters = PrinterList
                                .Where(printer => printer.isEnablePrinter && printer.isEnableOrder);

                            if (atStorePrinters.Count() > 0)
                            {
                                // With no stored pause-sale product list, a fresh pause sale is
                                // generated from the receipt. Otherwise the existing TmpPauseSale
                                // is reused and linked to the receipt code.
                                if (string.IsNullOrWhiteSpace(TmpPauseSale.product_list))
                                {
                                    (PauseSale atStorePauseSale, List<Product> orders) = GeneratePauseSale(TransactionReceipt, queuePause);
                                    atStorePauseSale.reference_receipt_code = TransactionReceipt.code;
                                    AddQueuePrinterList(atStorePauseSale, orders, "", Model.Enum.PrintPauseSaleType.Order);
                                }
                                else
                                {
                                    TmpPauseSale.reference_receipt_code = TransactionReceipt.code;
                                    // The serialize-then-deserialize round trip gives the print
                                    // job its own Product list, separate from the receipt's
                                    // order_list objects.
                                    List<Product> orders = Utility.Instance.DeserializeObjectList<Product>(Utility.Instance.SerializeObject(TransactionReceipt.order_list));
                                    AddQueuePrinterList(TmpPauseSale, orders, "", Model.Enum.PrintPauseSaleType.Order);
                                }
                            }
                        }

                        // Label stickers print automatically only when the order sticker setting
                        // asks for it, and they carry the pause queue number.
                        if (Utility.Instance.OrderStickerSetting.isAutoPrint)
                        {
                            PrintLabelStickerNormal(TransactionReceipt, queuePause);
                        }
                        // The stored weight reading is cleared so it cannot carry over into the
                        // next sale.
                        Utility.Instance.WeightInfo = null;
                        PrintOrderReceiptOffScreen(false, queuePause);

                        // Clearing the order also clears the receipt comment, so the comment is
                        // saved first and restored afterwards.
                        string tmpReceiptComment = ReceiptComment;
                        OnClearOrderAllForTransactionSuccess();
                        ReceiptComment = tmpReceiptComment;

                        // The success dialog gets the receipt queue number from the reply, unlike
                        // the timeout path, which passes -1.
                        ShowSuccessDialog(transactionData, transactionData.segment_detail_type_list.ToList(), queueR);

                        // For example, codeTmp "0012" gives "TMP-ABB-0012". An empty codeTmp with
                        // code "R001" gives "ABB-R001".
                        string fileName = !string.IsNullOrEmpty(transactionData.codeTmp) ? "TMP-ABB-" + transactionData.codeTmp : "ABB-" + transactionData.code;
                        EndRecordVideo(fileName);
                        PublishSOLVENORhowCloseDialogActivity();

                        // A kiosk returns to its order state and is marked not ready for a sale.
                        if (isKioskMode)
                        {
                            KioskStatus = "order";
                            UpdateSaleReadyForKioskStatus(false);
                        }
                    }

                    // The pending request state is cleared for every handled topic except plain
                    // payment/all/response and payment/split/response. For example,
                    // "payment/all/new/response" does not contain "payment/all/response", so it
                    // clears. A plain payment/all/response keeps the stored request.
                    if (!jsonMessage.Contains("payment/all/response") && !jsonMessage.Contains("payment/split/response"))
                    {
                        LastTopic = "";
                        LastDataForMQTT = null;
                        LastDataForPrint = null;
                        LastDataForOrderList = new List<Product>();
                    }
                }
            }
            catch (Exception ex)
            {
                // The timer is stopped again in case the exception came before the first stop
                // call.
                StopMqttTimeout();
                _logError.Error(ex, ex.Message);
            }
        }

        /// <summary>
        /// Replaces the pause-sale list with the main unit's per-device summary, but only while the
        /// shop tabs view is current and no dialog is open.
        /// </summary>
        private void OnSummaryByDeviceResponse(InfoResponseMQTTList<PauseSaleForSummaryTopic> response)
        {
            try
            {
                Uri currentView = _regionManager.Regions["ContentRegion"].NavigationService.Journal.CurrentEntry.Uri;
                if (currentView.Equals("ShopTabsView") && !isAlreadyOpenDialog)
                {
                    this._log.Information("OnSummaryByDeviceResponse ShopTabsView" + "\n");
                    // The JSON round trip converts each summary-topic item into a PauseSale with
                    // the same field names. Fields that PauseSale lacks are dropped.
                    List<PauseSale> pauseSales = Utility.Instance.DeserializeObjectList<PauseSale>(Utility.Instance.SerializeObject(response.data));
                    PauseSales = pauseSales;
                }
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
            }
        }

        /// <summary>
        /// Shows a broadcast text in the root dialog host. There is no try/catch here, so a missing
        /// journal entry throws to the caller.
        /// </summary>
        private void OnTestBroadcast(string message)
        {
            Uri currentView = _regionManager.Regions["ContentRegion"].NavigationService.Journal.CurrentEntry.Uri;
            if (currentView.Equals("ShopTabsView") && !isAlreadyOpenDialog)
            {
                Utility.Instance.ShowAlertDialogAsync("", message, "", "RootDialogHost");
            }
        }

        /// <summary>
        /// Reacts to a status string. "UpdateSettings" reloads settings from the shared Utility
        /// instance. "Connected" and "Disconnected" set the flags for the active MQTT mode. Any
        /// other value copies the shared flags into this view model. The method is async void, so
        /// exceptions after an await are not caught by the caller.
        /// </summary>
        private async void UpdateMQTTConnectedStatus(string status)
        {
            // Parent mode is recomputed on every status event, before the branch, so it tracks the
            // latest settings.
            this.isParentMode = this.isOBLAREXParentMode() || this.isPrivateParentMode() || this.isEnableNormalMode();

            if (status.Equals("UpdateSettings"))
            {
                // The view model's connection flags are copied from the shared Utility instance,
                // which keeps them in sync after a settings change.
                this.isMqttPrivateConected = Utility.Instance.isMqttPrivateConected;
                this.isMqttClientStarted = Utility.Instance.isMqttClientStarted;
                this.isMqttOBLAREXConected = Utility.Instance.isMqttOBLAREXConected;
                this.isMqttSOLVENORtarted = Utility.Instance.isMqttSOLVENORtarted;
                this.SolveNorettings = Utility.Instance.SolveNorettings;
                this.RaisePropertyChanged(nameof(this.SolveNorettings));

                // These two awaits load the pause-sale template and the table list. The code after
                // them resumes once both loads finish.
                this.TemplatePauseSale = await SQLiteHelper.Instance.GetTemplatePauseSale(null);
                this.TitleTableList = await PauseSaleHelper.InstanceOBLAREX.GetAll();
                this.isEnableQueueSystem = this.SolveNorettings.ExtraSettingsObj.isEnableQueueSystem;
                this.isEnableRestaurant = this.SolveNorettings.isEnableRestaurant;

                this.isEnableMQTTPOSPOS = this.SolveNorettings.isEnableMQTTPOSPOS;
                this.isEnableMQTTPrivate = this.SolveNorettings.isEnableMQTTPrivate;

                // In child mode, the product groups received from the restaurant server replace
                // the local list. A failure building the collection is logged and the old list
                // stays.
                if(isChildMode && Utility.Instance.ProductGroupsFromRestaurantServer != null)
                {
                    try
                    {
                        this.ProductGroupList = new ObservableCollection<ProductGroup>(Utility.Instance.ProductGroupsFromRestaurantServer);
                    }
                    catch (Exception e)
                    {
                        _logError.Error(e, e.Message);
                    }
                }

                this.AdjustShowPauseSaleButton();

                // A service charge applies only when its rate is above zero. With
                // NoteRestaurantType 2 it is on unless take-away is excepted, and with 1 it is on
                // unless at-store is excepted. For example, a rate of 10 with type 1 and
                // isExceptAtStore true turns it off. Any other type, or a rate of zero, leaves the
                // flag unchanged.
                if (this.SolveNorettings.ServiceChargeRate > 0)
                {
                    if (this.NoteRestaurantType == 2)
                    {
                        this.isUseServiceCharge = !this.SolveNorettings.isExceptTakeAway;
                    } 
                    else if (this.NoteRestaurantType == 1)
                    {
                        this.isUseServiceCharge = !this.SolveNorettings.isExceptAtStore;
                    }
                }

                // Totals are pushed to the payment view and customer display only when the cart
                // has items, because the new settings may change them.
                if(OrderProductList.Count > 0)
                {
                    UpdateTotalPaidToPaymentView();
                    UpdateTotalPaidCustomerDisplay();
                }

                UpdatePauseSaleCount();
                // Outside the restaurant mode, the receipt comment is cleared and no default note
                // restaurant type is applied.
                if (SolveNorettings.isEnableRestaurant && SolveNorettings.ModeType.Equals("Restaurant"))
                {
                    ApplyDefaultNoteRestaurantType();
                }
                else
                {
                    ReceiptComment = "";
                }
            }
            else if (status.Equals("Connected"))
            {
                // Private MQTT takes precedence. When it is enabled, only the private flags
                // change. The POSPOS flags change only when private is off and POSPOS is on, and
                // with both off nothing changes. The same rule applies to Disconnected below.
                if (isEnableMQTTPrivate)
                {
                    Utility.Instance.isMqttPrivateConected = true;
                    Utility.Instance.isMqttClientStarted = true;
                    this.isMqttPrivateConected = true;
                    this.isMqttClientStarted = true;
                }
                else if (isEnableMQTTPOSPOS)
                {
                    Utility.Instance.isMqttOBLAREXConected = true;
                    Utility.Instance.isMqttSOLVENORtarted = true;
                    this.isMqttOBLAREXConected = true;
                    this.isMqttSOLVENORtarted = true;
                }
            }
            else if (status.Equals("Disconnected"))
            {
                if (isEnableMQTTPrivate)
                {
                    Utility.Instance.isMqttPrivateConected = false;
                    Utility.Instance.isMqttClientStarted = false;
                    this.isMqttPrivateConected = false;
                    this.isMqttClientStarted = false;
                }
                else if (isEnableMQTTPOSPOS)
                {
                    Utility.Instance.isMqttOBLAREXConected = false;
                    Utility.Instance.isMqttSOLVENORtarted = false;
                    this.isMqttOBLAREXConected = false;
                    this.isMqttSOLVENORtarted = false;
                }
            }
            else
            {
                // For any unrecognised status, the view model re-reads all four flags from the
                // shared Utility instance without changing them.
                this.isMqttPrivateConected = Utility.Instance.isMqttPrivateConected;
                this.isMqttClientStarted = Utility.Instance.isMqttClientStarted;
                this.isMqttOBLAREXConected = Utility.Instance.isMqttOBLAREXConected;
                this.isMqttSOLVENORtarted = Utility.Instance.isMqttSOLVENORtarted;
            }
        }

        /// <summary>
        /// The client list argument is not read. The count is taken from the shared Utility
        /// instance instead.
        /// </summary>
        private void UpdateMQTTClientList(IList<MqttClientStatus> mqttClients)
        {
            this.MQTTClientCount = Utility.Instance.MQTTClientCount;
        }

        private void UpdateMQTTClientCount(int clientCount)
        {
            this.MQTTClientCount = clientCount;
        }

        /// <summary>
        /// Arms the reply timeout. With the default of 5, the ticks take the counter 5→4→3→2→1→0,
        /// and the sixth tick finds 0 and fires the timeout. The prompt therefore appears about six
        /// seconds after the start.
        /// </summary>
        public void StartMqttTimeout(int seconds = 5)
        {
            this._log.Information($"StartMqttTimeout: {seconds} sec.");
            this.remainingMqttTimeout = seconds;
            this.timeoutMqtt.Start();
        }

        public void StopMqttTimeout()
        {
            // The remaining seconds are logged before they are reset, which records how much time
            // was left when the reply arrived.
            this._log.Information($"StopMqttTimeout: {this.remainingMqttTimeout} sec.");
            this.timeoutMqtt.Stop();
            this.remainingMqttTimeout = 0;
        }

        /// <summary>
        /// Must run before StartMqttTimeout or StopMqttTimeout, because both use timeoutMqtt. The
        /// timer ticks each second at background priority on the dispatcher of the calling thread.
        /// It starts disabled, so nothing counts down until StartMqttTimeout.
        /// </summary>
        private void DispatcherTimeoutMqtt()
        {
            this.timeoutMqtt = new DispatcherTimer(new TimeSpan(0, 0, 0, 1, 0), DispatcherPriority.Background,
                    new EventHandler(TimeoutMqtt_Tick), Dispatcher.CurrentDispatcher);
            this.timeoutMqtt.IsEnabled = false;
        }

        private void TimeoutMqtt_Tick(object sender, EventArgs e)
        {
            // Each tick while time remains takes off one second and does nothing else.
            if (this.remainingMqttTimeout > 0)
            {
                remainingMqttTimeout -= 1;
                return;
            }

            this.StopMqttTimeout();
            this.HideLoading();

            // The log line reads LastDataForMQTT.topic, so the pending request body must still be
            // set when the timeout fires.
            this.WriteLogFileLites(this.LastDataForMQTT, $"Send Request Timeout: {this.LastDataForMQTT.topic}");
            string topicName = this.getLastDataTopicName();
            // Choosing to sync resends the same stored request and restarts a five-second
            // countdown, keeping the pending state for the reply. Cancelling finishes a payment
            // locally. For any other request, cancelling leaves the state as it is.
            Utility.Instance.ShowConfirmDialog("การเชื่อมต่อกับเครื่องหลักมีปัญหา", $"กรุณาตรวจสอบการเชื่อมต่อ และทำซิงค์ข้อมูล \"{topicName}\" ใหม่อีกครั้ง", "ซิงค์ข้อมูล", "ยกเลิก", SHOP_DIALOG_HOST, (result) =>
            {
                if (result)
                {
                    this.ShowLoading();
                    _ea.GetEvent<MQTTClientWithBodyRequestSentEvent>().Publish(this.LastDataForMQTT);
                    this.StartMqttTimeout(5);
                }
                else
                {
                    // This tests the request topic in LastTopic, not a reply topic, to decide
                    // whether the unanswered request was a payment.
                    if (this.LastTopic.Contains("payment/all/request") || this.LastTopic.Contains("payment/split/request"))
                    {
                        TransactionData transactionData = LastDataForMQTT.transaction;

                        Model.Enum.PrintReceiptType printReceiptType = Model.Enum.PrintReceiptType.Receipt;
                        PrintReceipt printReceipt = new PrintReceipt()
                        {
                            id = !string.IsNullOrWhiteSpace(transactionData.codeTmp) ? transactionData.codeTmp : transactionData.code,
                            transaction = transactionData,
                            type = printReceiptType,
                            isRunQueueNumber = false,
                            queueNumber = -1,
                            isReceiptCopied = false
                        };

                        // Create print job logger
                        var logger = new Helper.PrintJobLogger(printReceipt.id, printReceipt.type.ToString());
                        DateTime saleSubmitTime = DateTime.Parse(transactionData.timestamp);
                        logger.SetSubmitTime(saleSubmitTime);
                        logger.SetTransactionInfo(transactionData.order_list?.Count ?? 0, transactionData.grand_total + transactionData.rounding_amount);
                        printReceipt.logger = logger;

                        isReceiptCopied = false;
                        PrintCounter = 0;

                        PrintReceiptOffScreen(printReceipt);

                        string tmpReceiptComment = ReceiptComment;
                        OnClearOrderAllForTransactionSuccess();
                        ReceiptComment = tmpReceiptComment;

                        ShowSuccessDialog(transactionData, transactionData.segment_detail_type_list.ToList(), -1);

                        string fileName = !string.IsNullOrEmpty(transactionData.codeTmp) ? "TMP-ABB-" + transactionData.codeTmp : "ABB-" + transactionData.code;
                        EndRecordVideo(fileName);
                        PublishSOLVENORhowCloseDialogActivity();
                        if (isKioskMode)
                        {
                            KioskStatus = "order";
                            UpdateSaleReadyForKioskStatus(false);
                        }

                        // The pending request is cleared only after a payment is completed
                        // locally.
                        this.LastTopic = "";
                        this.LastDataForMQTT = null;
                        this.LastDataForPrint = null;
                        this.LastDataForOrderList = new List<Product>();
                    }
                }
            });
        }

        /// <summary>
        /// Marks a queue number as ready only when the display message status is exactly "ready". A
        /// null status is ignored.
        /// </summary>
        private void ReceiveQueueDisplayDone(MQTTQueueDisplay display)
        {
            if (display.status != null && display.status.Equals("ready"))
            {
                UpdateQueueToReady(display.queue);
            }
        }

        public string Initialpage
        {
            get { return _initialpage; }
            set { SetProperty(ref _initialpage, value); }
        }
        public string MenuPath {
            get { return _menuPath; }
            set { SetProperty(ref _menuPath, value); }
        }
        public bool isShopMode {
            get { return _isShopMode; }
            set { SetProperty(ref _isShopMode, value); }
        }

        public bool isLoading
        {
            get { return _isLoading; }
            set { SetProperty(ref _isLoading, value); }
        }

        public int BarcodeHeight
        {
            get { return _barcodeHeight; }
            set { SetProperty(ref _barcodeHeight, value); }
        }

        public int QRcodeHeight
        {
            get { return _qRcodeheight; }
            set { SetProperty(ref _qRcodeheight, value); }
        }

        public int PropmtPayQRCodeHeight
        {
            get { return _propmtPayQRCodeHeight; }
            set { SetProperty(ref _propmtPayQRCodeHeight, value); }
        }

        public bool isLoadingWebview
        {
            get { return _isLoadingWebview; }
            set { SetProperty(ref _isLoadingWebview, value); }
        }

        public bool isOnline
        {
            get { return _isOnline; }
            set { SetProperty(ref _isOnline, value); }
        }
        public bool isFetchDataFromServer
        {
            // The getter reports false whenever offline mode is on, whatever value was stored.
            get { return _isFetchDataFromServer && !isOfflineMode; }
            set { SetProperty(ref _isFetchDataFromServer, value); }
        }

        public bool haveNewVersion
        {
            get { return _haveNewVersion; }
            set { SetProperty(ref _haveNewVersion, value); }
        }

        public BitmapImage FooterQRCodeImage
        {
            get { return _footerQRCodeImage; }
            set { SetProperty(ref _footerQRCodeImage, value); }
        }

        public BitmapImage ETaxQRCodeImage
        {
            get { return _etaxQRCodeImage; }
            set { SetProperty(ref _etaxQRCodeImage, value); }
        }

        public BitmapImage TransactionBarCodeImage
        {
            get { return _transactionBarCodeImage; }
            set { SetProperty(ref _transactionBarCodeImage, value); }
        }

        public TicketMessage MessageTicket
        {
            get { return _messageTicket; }
            set { SetProperty(ref _messageTicket, value); }
        }

        public double StockOrderMax
        {
            get { return _stockOrderMax; }
            set { SetProperty(ref _stockOrderMax, value); }
        }

        public string TitleMenuWebView
        {
            get { return _titleMenuWebView; }
            set { SetProperty(ref _titleMenuWebView, value); }
        }
        /// <summary>
        /// The MQTT handlers above check this flag and drop replies while it is true.
        /// </summary>
        public bool isAlreadyOpenDialog
        {
            get { return _isAlreadyOpenDialog; }
            set { SetProperty(ref _isAlreadyOpenDialog, value); }
        }


        public PermissionData Permission
        {
            get { return _permission; }
            set { SetProperty(ref _permission, value); }
        }

        public Popup StaffDetailPopup
        {
            get { return _staffDetailPopup; }
            set { SetProperty(ref _staffDetailPopup, value); }
        }

        public Popup WeightReceiptPopup
        {
            get { return _weightReceiptPopup; }
            set { SetProperty(ref _weightReceiptPopup, value); }
        }

        public Popup NumpadMultipayPopup
        {
            get { return _numpadMultipayPopup; }
            set { SetProperty(ref _numpadMultipayPopup, value); }
        }

        public Popup DropdownMenuPopup
        {
            get { return _dropdownMenuPopup; }
            set { SetProperty(ref _dropdownMenuPopup, value); }
        }

        public Popup BranchDetailPopup
        {
            get { return _branchDetailPopup; }
            set { SetProperty(ref _branchDetailPopup, value); }
        }

        public Popup NotificationDetailPopup
        {
            get { return _notificationDetailPopup; }
            set { SetProperty(ref _notificationDetailPopup, value); }
        }

        public ShopTabsView _ShopView
        {
            get { return _shopView; }
            set { SetProperty(ref _shopView, value); }
        }

        public WebviewView _WebviewView
        {
            get { return _webviewView; }
            set { SetProperty(ref _webviewView, value); }
        }

        public bool isShowProductImage
        {
            get { return _isShowProductImage; }
            set { SetProperty(ref _isShowProductImage, value); }
        }

        public bool isShowOrderImage
        {
            get { return _isShowOrderImage; }
            set { SetProperty(ref _isShowOrderImage, value); }
        }

        public bool isShowProductCode
        {
            get { return _isShowProductCode; }
            set { SetProperty(ref _isShowProductCode, value); }
        }

        public bool isShowOrderFullTemplate
        {
            get { return _isShowOrderFullTemplate; }
            set { SetProperty(ref _isShowOrderFullTemplate, value); }
        }

        public bool isShowProductStock
        {
            get { return _isShowProductStock; }
            set { SetProperty(ref _isShowProductStock, value); }
        }

        public Staff StaffData
        {
            get { return _staffData; }
            set { SetProperty(ref _staffData, value); }
        }

        public Staff SelectedActualStaff
        {
            get { return _selectedActualStaff; }
            set { SetProperty(ref _selectedActualStaff, value); }
        }

        public CashRegister SelectedCashRegister
        {
            get { return _selectedCashRegister; }
            set { SetProperty(ref _selectedCashRegister, value); }
        }

        public List<Staff> StaffList
        {
            get { return _staffList; }
            set { SetProperty(ref _staffList, value); }
        }

        public Shop ShopSetting
        {
            get { return _shopSetting; }
            set { SetProperty(ref _shopSetting, value); }
        }

        public ShopCurrency ShopCurrency
        {
            get { return _shopCurrency; }
            set { SetProperty(ref _shopCurrency, value); }
        }

        public bool isTaxExclusive
        {
            get { return _isTaxExclusive; }
            set { SetProperty(ref _isTaxExclusive, value); }
        }

        public double ShippingCost
        {
            get { return _shippingCost; }
            set { SetProperty(ref _shippingCost, value); }
        }

        public ShoppingCart ShoppingCartSelected
        {
            get { return _shoppingCartSelected; }
            set { SetProperty(ref _shoppingCartSelected, value); }
        }
        
        public bool isCustomReOrder
        {
            get { return _isCustomReOrder; }
            set { SetProperty(ref _isCustomReOrder, value); }
        }

        public bool isClockIn
        {
            get { return _isClockIn; }
            set { SetProperty(ref _isClockIn, value); }
        }

        public int RoundClockIn
        {
            get { return _roundClockIn; }
            set { SetProperty(ref _roundClockIn, value); }
        }

        public bool isViewStaffProfile
        {
            get { return _isViewStaffProfile; }
            set { SetProperty(ref _isViewStaffProfile, value); }
        }

        public bool isWarningExpiredDate
        {
            get { return _isWarningExpiredDate; }
            set { SetProperty(ref _isWarningExpiredDate, value); }
        }
        public bool isShowExpiredBadge
        {
            get { return _isShowExpiredBadge; }
            set { SetProperty(ref _isShowExpiredBadge, value); }
        }

        public bool isOverDataSize
        {
            get
            {
                return _isOverDataSize;
            }
            set { SetProperty(ref _isOverDataSize, value); }
        }

        public string MessageExpiredDate
        {
            get { return _messageExpiredDate; }
            set { SetProperty(ref _messageExpiredDate, value); }
        }

        public bool isPromotionExpireSoon
        {
            get { return _isPromotionExpireSoon; }
            set { SetProperty(ref _isPromotionExpireSoon, value); }
        }

        public bool isForceClosePromotionExpireSoon
        {
            get { return _isForceClosePromotionExpireSoon; }
            set { SetProperty(ref _isForceClosePromotionExpireSoon, value); }
        }

        /// <summary>
        /// Holds the topic of the request in flight. The timeout path reads it to tell payment
        /// requests from others, and both the reply and timeout paths reset it to "".
        /// </summary>
        public string LastTopic
        {
            get { return _lastTopic; }
            set { SetProperty(ref _lastTopic, value); }
        }

        /// <summary>
        /// Holds the last request body sent to the main unit. Its transaction is the source of the
        /// receipt on both the reply and timeout paths, and it is resent unchanged when the user
        /// chooses to sync.
        /// </summary>
        public InfoResponseMQTTList<PauseSaleMQTT> LastDataForMQTT
        {
            get { return _lastDataForMQTT; }
            set { SetProperty(ref _lastDataForMQTT, value); }
        }

        /// <summary>
        /// Holds the pause sale to print for the kitchen when a pause-sale update reply arrives. It
        /// is reset to null once the reply or timeout is handled.
        /// </summary>
        public PauseSale LastDataForPrint
        {
            get { return _lastDataForPrint; }
            set { SetProperty(ref _lastDataForPrint, value); }
        }

        /// <summary>
        /// Holds the order list paired with LastDataForPrint. It is reset to an empty list rather
        /// than null.
        /// </summary>
        public List<Product> LastDataForOrderList
        {
            get { return _lastDataForOrderList; }
            set { SetProperty(ref _lastDataForOrderList, value); }
        }

        public bool isReceiptCopied
        {
            get { return _isReceiptCopied; }
            set { SetProperty(ref _isReceiptCopied, value); }
        }

        /// <summary>
        /// Reset to 0 before each new receipt is printed, on both the reply and timeout paths.
        /// </summary>
        public int PrintCounter
        {
            get { return _printCounter; }
            set { SetProperty(ref _printCounter, value); }
        }

        public string LastUpdateText
        {
            get { return _lastUpdateText; }
            set { SetProperty(ref _lastUpdateText, value); }
        }

        public DateTime LastUpdate
        {
            get { return _lastUpdate; }
            set { SetProperty(ref _lastUpdate, value); }
        }

        public List<FontScale> FontScaleData
        {
            get { return _fontScaleData; }
            set { SetProperty(ref _fontScaleData, value); }
        }

    }
}
