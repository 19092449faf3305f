/*
 * Connects this shop view model to the Prism event aggregator so that settings changes, MQTT
 * traffic, device events and UI requests published elsewhere reach the view model. Every
 * subscription is made inside InitialEvents, which also seeds a few bound flags from the settings
 * held on Utility.Instance. Most settings handlers follow one pattern: copy
 * Utility.Instance.SolveNorettings into the bound SolveNorettings property, re-derive
 * isShowQRCodePromtPay from it, then update the values that the event concerns. MQTT and device
 * handlers mostly forward their payload to Receive*, Handle* or On* methods of this class.
 * InitialEvents should run once per instance, because each Prism Subscribe call adds another
 * subscription and a handler would then run once per registration.
 */
using LibVLCSharp.Shared;
using MathNet.Numerics;
using Newtonsoft.Json;
using solbeto.Events;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;
using solbeto.Views;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using QRCoder;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using Application = System.Windows.Application;

namespace solbeto.ViewModels
{
    public partial class ShopTabsViewModel : BindableBase, IRegionMemberLifetime, INavigationAware
    {
        /// <summary>
        /// Registers every event handler and reads the initial display flags. The settings object
        /// must already be loaded, because the last two assignments read it without null checks.
        /// Subscriptions that pass no ThreadOption use Prism's default, PublisherThread, so they
        /// run on whatever thread published the event. Subscriptions marked UIThread are marshalled
        /// to the UI thread.
        /// </summary>
        private void InitialEvents()
        {
            _ea.GetEvent<ApplicationIdleEvent>().Subscribe(OnApplicationIdleEvent);
            // Lock-screen requests are marshalled to the UI thread. ApplicationIdleEvent above
            // passes no option and so runs on the publisher's thread.
            _ea.GetEvent<ScheduledLockScreenRequestEvent>().Subscribe(OnScheduledLockScreenRequest, ThreadOption.UIThread);
            // The same UpdateSolveNorettings handler is subscribed for cash drawer, barcode
            // scanner and queue display settings, so all three events refresh the settings in one
            // way.
            _ea.GetEvent<CashDrawerSettingsSentEvent>().Subscribe(UpdateSolveNorettings);
            _ea.GetEvent<PrinterSettingsSentEvent>().Subscribe(UpdatePrinterSettings);
            _ea.GetEvent<KitchenDisplaySettingsSentEvent>().Subscribe(UpdateKitchenDisplaySettings);
            // PublisherThread is also Prism's default, so this subscription behaves like the cash
            // drawer one above.
            _ea.GetEvent<ScanBarcodeSettingsSentEvent>().Subscribe(UpdateSolveNorettings, ThreadOption.PublisherThread);
            // MessageSentEvent carries a string command, and each subscription uses a filter to
            // pick out its own commands. The match is a substring test, so one message whose text
            // contains both "RefreshNotificationSetting" and "RefreshShowMemoryUsage" runs both
            // handlers. The payload must be non-null, because the filter calls Contains on it.
            _ea.GetEvent<MessageSentEvent>().Subscribe((_) =>
            {
                // Raises a change notification for SolveNorettings without assigning anything, so
                // bindings read the current settings object again.
                RaisePropertyChanged("SolveNorettings");
            }, ThreadOption.PublisherThread, false, (string filter) => {
                return filter.Contains("RefreshNotificationSetting");
            });
            _ea.GetEvent<MessageSentEvent>().Subscribe((_) =>
            {
                OnUpdateMemoryUsageSettingChanged();
            }, ThreadOption.PublisherThread, false, (string filter) => {
                return filter.Contains("RefreshShowMemoryUsage");
            });
            _ea.GetEvent<QueueDisplaySettingsSentEvent>().Subscribe(UpdateSolveNorettings);
            // The source string names whoever requested the reset and appears in the toast. The
            // scheduler-specific text is written to the diagnostic log no matter what the source
            // is.
            _ea.GetEvent<QueueResetToShopTabViewModelRequestEvent>().Subscribe((source) =>
            {
                ToastMessage($"Queue is reset by {source}", true, "success");
                LogQueueDiag("ResetAllQueues", "Reset by scheduler");
                // ResetAllQueuesAsync is not awaited, so the handler returns to the publisher
                // before the reset has finished.
                ResetAllQueuesAsync();
            });


            _ea.GetEvent<CustomerDisplaySettingsSentEvent>().Subscribe(() =>
            {
                // The false argument is passed on every customer-display settings change; what it
                // controls is decided inside CheckShowCustomerDisplayLCD.
                CheckShowCustomerDisplayLCD(false);
            });

            _ea.GetEvent<CCTVSttingsSentEvent>().Subscribe(() =>
            {
                // While a transaction is being processed, a CCTV settings change does not navigate
                // away, so the sale screen stays in place. Otherwise the content region switches
                // to DashboardView.
                if (Utility.Instance.isProcessingTransaction) return;
                _regionManager.RequestNavigate("ContentRegion", "DashboardView");
            });

            _ea.GetEvent<ShopSettingResizeFrameSentEvent>().Subscribe(() =>
            {
                // The settings object is copied before the flag is read, so isShowQRCodePromtPay
                // always comes from the same object that was just bound.
                SolveNorettings = Utility.Instance.SolveNorettings;
                isShowQRCodePromtPay = SolveNorettings.isShowQRCodePromtPay;
            }, ThreadOption.UIThread);

            // These four flags are read once, during setup, with fallbacks for missing settings.
            // For example, if ExtraSettingsObj is null, showMemoryUsage, grid layout and exact
            // search start as false and the barcode pad button starts as shown (true). Later
            // changes to memory usage arrive through the RefreshShowMemoryUsage message above.
            showMemoryUsage = Utility.Instance.SolveNorettings?.ExtraSettingsObj?.showMemoryUsage ?? false;
            IsProductSearchGridLayout = Utility.Instance.SolveNorettings?.ExtraSettingsObj?.isProductSearchGridLayout ?? false;
            IsExactSearchEnabled = Utility.Instance.SolveNorettings?.ExtraSettingsObj?.isEnableExactProductSearch ?? false;
            IsShowBarcodePadButton = Utility.Instance.SolveNorettings?.ExtraSettingsObj?.showGridBarcodePadButton ?? true;

            _ea.GetEvent<ShopSettingImageContentModeSentEvent>().Subscribe(() =>
            {
                SolveNorettings = Utility.Instance.SolveNorettings;
                isShowQRCodePromtPay = SolveNorettings.isShowQRCodePromtPay;
                // Besides the usual settings copy and QR flag, only the product image content mode
                // is refreshed here.
                ContentModeProductImage = SolveNorettings.ContentModeProductImage;
            }, ThreadOption.UIThread);

            _ea.GetEvent<ShopSettingPanelRatioSentEvent>().Subscribe(() =>
            {
                SolveNorettings = Utility.Instance.SolveNorettings;
                isShowQRCodePromtPay = SolveNorettings.isShowQRCodePromtPay;

                // GetShopPanelRatio turns the stored ratio setting into a pair, whose first and
                // second parts drive the two panel sizes separately.
                ShopPanelRatio shopPanelRatio = Utility.Instance.GetShopPanelRatio(SolveNorettings.ShopPanelRatio);
                ShopPanelRatioFirst = shopPanelRatio.first;
                ShopPanelRatioSecond = shopPanelRatio.second;

            }, ThreadOption.UIThread);

            _ea.GetEvent<ShopSettingCategoryLayoutSentEvent>().Subscribe(() =>
            {
                SolveNorettings = Utility.Instance.SolveNorettings;
                isShowQRCodePromtPay = SolveNorettings.isShowQRCodePromtPay;
                CategoryLayoutType = SolveNorettings.CategoryLayoutType;
                // The category stack is cleared after the layout type changes, so navigation state
                // built under the old layout is not shown in the new one.
                ClearCategoryStack();
            }, ThreadOption.UIThread);

            _ea.GetEvent<ShopSettingsSentEvent>().Subscribe(() =>
            {
                // Errors are logged here instead of reaching the publisher. UpdateShopSettings
                // runs before ReRenderView so the re-render uses the new settings; if the update
                // throws, the re-render is skipped.
                try
                {
                    UpdateShopSettings();
                    ReRenderView();
                }
                catch(Exception ex)
                {
                    _logError.Error(ex, ex.Message);
                }
            });

            _ea.GetEvent<OrderStickerSettingsSentEvent>().Subscribe(() =>
            {
                try
                {
                    UpdateOrderStickerSettings();
                }
                catch (Exception ex)
                {
                    _logError.Error(ex, ex.Message);
                }
            });

            _ea.GetEvent<TempPauseSaleProductsChangedEvent>().Subscribe(() =>
            {
                try
                {
                    RefreshLastData();
                }
                catch (Exception ex)
                {
                    _logError.Error(ex, ex.Message);
                }
            });

            _ea.GetEvent<DigitalScaleSettingsSentEvent>().Subscribe(() =>
            {
                try
                {
                    // The serial port is reconnected first, and the flags are re-read afterwards.
                    // Because change notifications are raised by name after each assignment,
                    // bindings for both flags refresh even if the assignments do not raise them.
                    ConnectDigitalScaleSerialPort();
                    isEnableDigitalScale = Utility.Instance.SolveNorettings.isEnableDigitalScale;
                    RaisePropertyChanged("isEnableDigitalScale");
                    // Truck mode depends on the scale. For example, scale disabled with truck mode
                    // enabled gives isEnableTruckMode false; both enabled gives true.
                    isEnableTruckMode = isEnableDigitalScale && Utility.Instance.SolveNorettings.isEnableTruckMode;
                    RaisePropertyChanged("isEnableTruckMode");
                }
                catch (Exception ex)
                {
                    _logError.Error(ex, ex.Message);
                }
            });

            _ea.GetEvent<EDCSettingsSentEvent>().Subscribe(() =>
            {
                try
                {
                    SolveNorettings = Utility.Instance.SolveNorettings;
                    isShowQRCodePromtPay = SolveNorettings.isShowQRCodePromtPay;

                    // ExtraSettingsObj is dereferenced without a null check. If it is null, the
                    // exception is caught and logged, and neither isEnableEDC nor the serial port
                    // connection is updated.
                    var kTCEDCSettings = SolveNorettings.ExtraSettingsObj.ktcEDCSettings;

                    // EDC counts as enabled if the main flag is set or if KTC EDC settings exist
                    // and are enabled. For example, isEnableEDC false with
                    // ktcEDCSettings.isEnabled true gives true; false with null KTC settings gives
                    // false.
                    isEnableEDC = SolveNorettings.isEnableEDC || (kTCEDCSettings != null && kTCEDCSettings.isEnabled);
                    // The port connection runs after isEnableEDC has been updated, so it sees the
                    // new value.
                    ConnectEDCSerialPort();
                }
                catch (Exception ex)
                {
                    _logError.Error(ex, ex.Message);
                }
            });

            _ea.GetEvent<MQTTSettingsNameSentEvent>().Subscribe(UpdateMQTTSettingName);
            _ea.GetEvent<ClearCacheSentEvent>().Subscribe(ClearCacheMainService);
            _ea.GetEvent<TitleWebviewSentEvent>().Subscribe(UpdateTitleMenuWebview);

            // Subscribe takes an Action, so this async lambda runs as async void. The publisher
            // resumes at the first await and does not wait for the product to be added; the hotkey
            // handler below behaves the same way.
            _ea.GetEvent<ScannerSentEvent>().Subscribe(async (data) => {
                await OnScanBarcodeAddProductToOrderListAsync(data);
            }); 
            
            _ea.GetEvent<HotkeysSentEvent>().Subscribe(async (data) => {
                await HotkeysActionAsync(data);
            });

            _ea.GetEvent<PrintReceiptSentEvent>().Subscribe(OnPrintReceiptAgain, ThreadOption.UIThread);
            _ea.GetEvent<WebviewNavStateEvent>().Subscribe(OnWebviewNavStateChanged, ThreadOption.UIThread);
            _ea.GetEvent<ShopWebViewSentEvent>().Subscribe(OnShopWebViewAction);
            _ea.GetEvent<MemberSentEvent>().Subscribe(UpdateMemberData);

            // These lambdas only forward the payload, so they act like the method-group
            // subscriptions next to them.
            _ea.GetEvent<MQTTOrderAddSentEvent>().Subscribe((data) =>
            {
                ReceiveOrderAdd(data);
            });

            _ea.GetEvent<MQTTOrderUpdateAllSentEvent>().Subscribe((data) =>
            {
                ReceiveOrderUpdateAll(data);
            });

            _ea.GetEvent<MQTTOrderUpdateItemSentEvent>().Subscribe((data) =>
            {
                ReceiveOrderUpdateItem(data);
            });

            _ea.GetEvent<MQTTOrderDeleteSentEvent>().Subscribe((data) =>
            {
                ReceiveOrderDelete(data);
            });

            _ea.GetEvent<MQTTRemoveTableSentEvent>().Subscribe(ReceiveRemoveTable);
            _ea.GetEvent<MQTTMoveSplitForWindowsSentEvent>().Subscribe(ReceiveMoveSplitForWindows);
            _ea.GetEvent<MQTTPaymentSplitForWindowsSentEvent>().Subscribe(ReceivePaymentSplitForWindows);
            _ea.GetEvent<MQTTPrintInvoiceForWindowsSentEvent>().Subscribe(ReceivePrintInvoiceForWindows);

            _ea.GetEvent<MQTTOrderPrintSentEvent>().Subscribe((data) =>
            {
                ReceiveOrderPrint(data);
            });

            _ea.GetEvent<MQTTPrintKitchenSentEvent>().Subscribe(ReceivePrintKitchen);

            // Two events, the order print-invoice event here and MQTTPrintInvoiceSentEvent just
            // below, lead to the same ReceivePrintInvoice handler.
            _ea.GetEvent<MQTTOrderPrintInvoiceSentEvent>().Subscribe((data) =>
            {
                ReceivePrintInvoice(data);
            });

            _ea.GetEvent<MQTTPrintInvoiceSentEvent>().Subscribe(ReceivePrintInvoice);
            _ea.GetEvent<MQTTSummaryAllSentEvent>().Subscribe(RequestMQTTSummaryAll);

            // Order-detail broadcasts use the full-version handler, while the
            // MQTTOrderRequestEvent request further down uses the lite version.
            _ea.GetEvent<MQTTOrderDetailSentEvent>().Subscribe(RequestMQTTOrderDetailFullVersion);

            _ea.GetEvent<MQTTTableMoveSentEvent>().Subscribe((data) =>
            {
                ReceiveTableMove(data);
            });

            _ea.GetEvent<MQTTMoveAllSentEvent>().Subscribe(ReceiveTableMoveAll);

            _ea.GetEvent<MQTTTableMergeSentEvent>().Subscribe((data) =>
            {
                ReceiveTableMerge(data); 
            });

            _ea.GetEvent<MQTTMergeAllSentEvent>().Subscribe(ReceiveTableMergeAll);

            _ea.GetEvent<MQTTReceiveOrderAllSentEvent>().Subscribe(ReceiveOrderAll);

            _ea.GetEvent<MQTTReceiveOrderStockSentEvent>().Subscribe((data) =>
            {
                ReceiveOrderUpdateStock(data);
            });

            _ea.GetEvent<MQTTPaymentAllSentEvent>().Subscribe(ReceivePaymentAll);
            _ea.GetEvent<MQTTPaymentSplitSentEvent>().Subscribe(ReceivePaymentSplit);
            _ea.GetEvent<MQTTTableStatusSentEvent>().Subscribe(ReceiveUpdateTableStatus);
            _ea.GetEvent<MQTTMoveSplitSentEvent>().Subscribe(ReceiveTableMoveSplit);

            // ╔═════════════════════════════════════════╗
            // ║     ManageTableRequest Handlers        ║
            // ╚═════════════════════════════════════════╝

            // Client requests
            _ea.GetEvent<MQTTManageTableRequestEvent>().Subscribe(HandleManageTableRequest);
            // Each request event has its own Handle* method. None passes a ThreadOption, so each
            // runs on the thread that published the request.
            _ea.GetEvent<MQTTCreateOrderRequestEvent>().Subscribe(HandleCreateOrderRequest);
            _ea.GetEvent<MQTTUpdateOrderItemRequestEvent>().Subscribe(HandleUpdateOrderItemRequest);
            _ea.GetEvent<MQTTUpdateOrderAllRequestEvent>().Subscribe(HandleUpdateOrderAllRequest);
            _ea.GetEvent<MQTTRemoveTableRequestEvent>().Subscribe(HandleRemoveTableRequest);
            _ea.GetEvent<MQTTMergeAllRequestEvent>().Subscribe(HandleMergeAllRequest);
            _ea.GetEvent<MQTTMoveAllRequestEvent>().Subscribe(HandleMoveAllRequest);
            _ea.GetEvent<MQTTMoveSplitRequestEvent>().Subscribe(HandleMoveSplitRequest);
            _ea.GetEvent<MQTTPaymentAllRequestEvent>().Subscribe(HandlePaymentAllRequest);
            _ea.GetEvent<MQTTPaymentSplitRequestEvent>().Subscribe(HandlePaymentSplitRequest);
            _ea.GetEvent<MQTTPrintKitchenRequestEvent>().Subscribe(HandlePrintKitchenRequest);
            _ea.GetEvent<MQTTPrintInvoiceRequestEvent>().Subscribe(HandlePrintInvoiceRequest);
            _ea.GetEvent<MQTTPrintSubTableInvoiceRequestEvent>().Subscribe(HandlePrintSubTableInvoiceRequest);
            _ea.GetEvent<MQTTPrintInvoiceSplitRequestEvent>().Subscribe(HandlePrintInvoiceSplitRequest);
            _ea.GetEvent<MQTTSummaryRequestEvent>().Subscribe(HandleGetSummaryAllRequest);
            _ea.GetEvent<MQTTQueueReceiptRequestEvent>().Subscribe(HandleGetQueueReceiptRequest);
            _ea.GetEvent<MQTTQueuePauseSaleRequestEvent>().Subscribe(HandleGetQueuePauseSaleRequest);
            // Single-order requests are answered by the lite handler, unlike the full-version
            // handler used for order-detail broadcasts above.
            _ea.GetEvent<MQTTOrderRequestEvent>().Subscribe(HandleGetOrderDetailRequestLiteVersion);
            _ea.GetEvent<MQTTUpdateStatusRequestEvent>().Subscribe(HandleUpdateStatusRequest);
            _ea.GetEvent<MQTTPrintKitchenNoteRequestEvent>().Subscribe(HandlePrintKitchenNoteRequest);
            _ea.GetEvent<MQTTQueryOrderRequestEvent>().Subscribe(HandleQueryOrderRequest);
            _ea.GetEvent<MQTTMonitorRestaurantRequestEvent>().Subscribe(HandleMonitorRestaurantRequest);
            // MQTTGetSummaryPrintQueueSentEvent is grouped with the client requests and goes to a
            // Handle*Request method.
            _ea.GetEvent<MQTTGetSummaryPrintQueueSentEvent>().Subscribe(HandleGetSummaryPrintQueueRequest);
            _ea.GetEvent<MQTTUpdateSubTableRequestEvent>().Subscribe(HandleUpdateSubTableRequest);

            // Response and done events are marshalled to the UI thread, because their handlers can
            // update what is on screen.
            _ea.GetEvent<MQTTTotalResponseEvent>().Subscribe(OnReceiveTableCount, ThreadOption.UIThread);
            _ea.GetEvent<MQTTClientRequestDoneEvent>().Subscribe(OnClientRequestDone, ThreadOption.UIThread);
            _ea.GetEvent<MQTTSummaryByDeviceResponseEvent>().Subscribe(OnSummaryByDeviceResponse, ThreadOption.UIThread);
            _ea.GetEvent<MQTTTestBroadcastSentEvent>().Subscribe(OnTestBroadcast, ThreadOption.UIThread);

            // After a failed request with a body, this handler stops the timeout, hides the
            // loading indicator and clears the stored state of the last request.
            // LastDataForOrderList is reset to a new empty list instead of null, so code that
            // reads it afterwards still gets a list.
            _ea.GetEvent<MQTTClientWithBodyRequestFailureSentEvent>().Subscribe(() => {

                try
                {
                    _log.Information("MQTTClientWithBodyRequestFailureSentEvent Done");

                    StopMqttTimeout();
                    HideLoading();

                    LastTopic = "";
                    LastDataForMQTT = null;
                    LastDataForPrint = null;
                    LastDataForOrderList = new System.Collections.Generic.List<Product>();
                }
                catch (Exception ex)
                {
                    _logError.Error(ex, ex.Message);
                }

            }, ThreadOption.UIThread);

            // Kitchen display events pass no ThreadOption and run on the publisher's thread. The
            // queue display updates below are marshalled to the UI thread.
            _ea.GetEvent<MQTTReceiveKitchenDisplayInitialSentEvent>().Subscribe(ReceiveKitchenDisplayInitial);
            _ea.GetEvent<MQTTReceiveKitchenDisplayTestLinkSentEvent>().Subscribe(ReceiveKitchenDisplayTestLink);
            _ea.GetEvent<MQTTReceiveKitchenDisplayDoneSentEvent>().Subscribe(ReceiveKitchenDisplayDone);
            _ea.GetEvent<MQTTReceiveKitchenDisplayCancelSentEvent>().Subscribe(ReceiveKitchenDisplayCancel);

            _ea.GetEvent<MQTTReceiveKitchenDisplayCookingSentEvent>().Subscribe(ReceiveKitchenDisplayCooking);
            _ea.GetEvent<MQTTReceiveKitchenDisplayPrioritySentEvent>().Subscribe(ReceiveKitchenDisplayPriority);
            _ea.GetEvent<MQTTReceiveKitchenDisplayPrintSentEvent>().Subscribe(ReceiveKitchenDisplayPrint);
            _ea.GetEvent<MQTTReceiveKitchenDisplayIssueSentEvent>().Subscribe(ReceiveKitchenDisplayIssue);
            _ea.GetEvent<MQTTReceiveKitchenDisplayClearOrderAllSentEvent>().Subscribe(ReceiveKitchenDisplayClearOrderAll);

            _ea.GetEvent<MQTTQueueDisplayUpdateEvent>().Subscribe(ReceiveQueueDisplayDone, ThreadOption.UIThread);
            _ea.GetEvent<MQTTQueueDisplayAllQueuesUpdateEvent>().Subscribe(ReceiveQueueDisplayAll, ThreadOption.UIThread);

            // Each incoming notification is wrapped in a one-item list, first for saving and
            // sending to client devices and then for local loading. Only the "promotion" category
            // goes further. category must be non-null, because Equals is called on it.
            _ea.GetEvent<MQTTOblaRexNotificationSentEvent>().Subscribe((MQTTNotification notification) =>
            {
                SaveAndSendNotificaionToClientDevice(new List<MQTTNotification> { notification });
                OnLoadNotification(new List<MQTTNotification> { notification });

                if (notification.category.Equals("promotion"))
                {
                    // Dispatcher.Invoke runs the promotion reload on the UI thread and blocks this
                    // handler until that work returns.
                    Application.Current.Dispatcher.Invoke(new Action(() => {

                        // If the current order has items, the promotion reload waits for the
                        // user's answer. For example, with three items a dialog appears and
                        // OnLoadPromotion runs only if the user confirms; with zero items the
                        // dialog is skipped and the reload runs at once.
                        if (OrderProductList.Count > 0)
                        {
                            Utility.Instance.ShowConfirmDialog(
                                                    "โปรโมชั่นมีการเปลี่ยนแปลง",
                                                    "กรุณารีโหลดข้อมูลใหม่ เพื่อใช้งานโปรโมชั่นใหม่ล่าสุด",
                                                    "รีโหลดข้อมูล",
                                                    "ยกเลิก",
                                                    SHOP_DIALOG_HOST, (result) =>
                                                    {
                                                        if (result == true)
                                                        {
                                                            OnLoadPromotion();
                                                        }
                                                    }, null, null, null, 0
                                                );
                            // This return keeps the unconditional reload below from running while
                            // the dialog is still open.
                            return;
                        }

                        OnLoadPromotion();
                    }));
                    
                }

            });

            _ea.GetEvent<PauseSaleSentEvent>().Subscribe(() => {
                UpdatePauseSaleCount();
            });

            _ea.GetEvent<UpdateTemplateReceiptSentEvent>().Subscribe(UpdateTemplateReceipt);
            _ea.GetEvent<UpdateTemplatePauseSaleSentEvent>().Subscribe(UpdateTemplatePauseSale);

            _ea.GetEvent<TransactionOfflineSentEvent>().Subscribe(() => {
                UpdateTransactionOfflineCount();
            });

            _ea.GetEvent<TransactionOfflineSyncSuccessEvent>().Subscribe(() => {
                SubmitOnlineClientInfo();
            });

            // Connection status from both the shared and the private MQTT connection goes to the
            // same UpdateMQTTConnectedStatus handler.
            _ea.GetEvent<MQTTConnectedStatusSentEvent>().Subscribe(UpdateMQTTConnectedStatus);
            _ea.GetEvent<MQTTPrivateConnectedStatusSentEvent>().Subscribe(UpdateMQTTConnectedStatus);
            _ea.GetEvent<MQTTClientListSentEvent>().Subscribe(UpdateMQTTClientList);
            _ea.GetEvent<MQTTClientCountSentEvent>().Subscribe(UpdateMQTTClientCount);

            _ea.GetEvent<PrintAndKitchenDisplayPauseSaleSentEvent>().Subscribe((data) =>
            {
                // The true argument is passed on every print-and-kitchen-display pause-sale event;
                // its meaning is decided by HandlePauseSaleSuccess.
                HandlePauseSaleSuccess(data, true);
            });

            _ea.GetEvent<HandlePauseSaleSuccessSentEvent>().Subscribe(() =>
            {
                // After a pause sale succeeds, the whole order is cleared on the UI thread, with
                // "pauseSale" passed as the reason.
                OnClearOrderAll("pauseSale");
            }, ThreadOption.UIThread, false);

            _ea.GetEvent<ActionKitchenPauseSaleSentEvent>().Subscribe(HandleActionKitchenPauseSale);
            _ea.GetEvent<ActionKitchenPauseSaleMergeSentEvent>().Subscribe(HandleActionKitchenPauseSaleMerge);

            _ea.GetEvent<UndoTransactionSentEvent>().Subscribe(() => {
                // This handler only sets a flag; member data is not reloaded here.
                isReloadMemberData = true;
            });

            // Wholesale and relation-price products use separate add-to-order handlers, subscribed
            // on the publisher's thread.
            _ea.GetEvent<AddProductToOrderForWholeSaleSentEvent>().Subscribe(OnAddProductToOrderForWholeSale);
            _ea.GetEvent<AddProductToOrderForRelationPriceSentEvent>().Subscribe(OnAddProductToOrderForRelationPriceProduct);

            _ea.GetEvent<DeleteOrderSentEvent>().Subscribe(OnDeleteOrder);
            _ea.GetEvent<PlaySoundEffectToNativeSentEvent>().Subscribe(OnPlaySoundEffectToNative);

            _ea.GetEvent<PrivateConnectSentEvent>().Subscribe(OnPrivateConnectStatus);

            // Start, end, cancel and open events for CCTV recording each go to their own handler,
            // all on the publisher's thread.
            _ea.GetEvent<StartRecordCCTVSendEvent>().Subscribe(StartCameraVideoRecording);
            _ea.GetEvent<EndRecordCCTVSentEvent>().Subscribe(EndRecordVideo);
            _ea.GetEvent<CancelRecordCCTVSentEvent>().Subscribe(OnCancelRecordCamera);
            _ea.GetEvent<OpenFileCCTVSentEvent>().Subscribe(OnOpenFileCCTV);

            // Ticket messages, table print changes, multiple invoice printing and shop notices are
            // all marshalled to the UI thread.
            _ea.GetEvent<ChannelMessageTicketEvent>().Subscribe(MessageTicketReceived, ThreadOption.UIThread);
            _ea.GetEvent<TableChangeToPrintEvent>().Subscribe(TableChangeToPrintReceived,ThreadOption.UIThread);
            _ea.GetEvent<PrintInvoiceMultipleSentEvent>().Subscribe(ReceiptPrintInvoiceMultiple, ThreadOption.UIThread);
            _ea.GetEvent<MQTTNoticeShopeSentEvent>().Subscribe(LoadNotices, ThreadOption.UIThread);

            _ea.GetEvent<ChangeLanguageToFrontEndEvent>().Subscribe(ChangeLanguageToFrontEnd);

            _ea.GetEvent<ShopPrintNormalLabelEvent>().Subscribe(OnPrintNormalLabelEvent);
            _ea.GetEvent<ShopPrintWeightLabelEvent>().Subscribe(OnPrintWeightLabelEvent);

            // Precondition: Utility.Instance.SolveNorettings must already be loaded, because this
            // read has no null-conditional, unlike the reads above. Truck mode follows the same
            // rule as the scale-settings handler: it is only on while the digital scale is
            // enabled.
            isEnableDigitalScale = Utility.Instance.SolveNorettings.isEnableDigitalScale;
            // This mirrors the digital-scale handler, so the startup value of truck mode follows
            // the same rule as later changes.
            isEnableTruckMode = isEnableDigitalScale && Utility.Instance.SolveNorettings.isEnableTruckMode;
        }
    }
}
