/*
 * Declares the Prism event types that parts of the application use to signal one another through
 * an event aggregator, plus three small data classes carried by the print-queue events. Each event
 * class acts only as a key: a publisher and a subscriber meet when both resolve the same type from
 * the aggregator. The generic argument fixes the payload that Publish takes and that every
 * subscriber callback receives, and non-generic events carry no payload at all. Nothing here holds
 * state or requires an order of calls; that belongs to the code that subscribes and publishes.
 */
using solbeto.Model;
using Prism.Events;
using System.Collections.Generic;
using MQTTnet.Server;

namespace solbeto.Events
{
    /// <summary>
    /// A payload-less event gives subscribers an argument-free callback, so they learn only that
    /// something happened and must fetch any data they need elsewhere.
    /// </summary>
    public class ReloadPermissionSentEvent : PubSubEvent { }

    public class RenderOrderInReceiptSentEvent : PubSubEvent { }

    #region SOLVENORhow
    /// <summary>
    /// The first four events in this group carry nothing; the rest each carry their own activity
    /// object, so the payload type differs per event.
    /// </summary>
    public class SOLVENORhowSubscribeSentEvent : PubSubEvent { }
    public class SOLVENORhowUnSubscribeSentEvent : PubSubEvent { }
    public class SOLVENORhowInitialActivitySentEvent : PubSubEvent { }
    public class SOLVENORhowTestLinkPongActivitySentEvent : PubSubEvent { }
    public class SOLVENORhowOrderSentEvent : PubSubEvent<SolveNorhowActivityOrder> { }
    public class SOLVENORhowChangeSentEvent : PubSubEvent<SolveNorhowActivityChange> { }
    public class SOLVENORhowCloseDialogSentEvent : PubSubEvent<SolveNorhowActivityCloseDialog> { }
    public class SOLVENORhowQrCodePaymentSentEvent : PubSubEvent<SolveNorhowActivityQrCodePayment> { }
    public class SOLVENORhowMemberEnterSentEvent : PubSubEvent<SolveNorhowActivityMemberEnter> { }
    /// <summary>
    /// Has a string payload while the similarly named sent event carries an activity object; they
    /// are separate types, so a subscriber to one never receives the other's publications.
    /// </summary>
    public class SOLVENORhowMemberEnterReceiveEvent : PubSubEvent<string> { }
    public class SOLVENORhowTypedToastMessageSentEvent : PubSubEvent<ToastMessage> { }
    #endregion
    /// <summary>
    /// The list is handed to every subscriber as the same reference, so a subscriber that adds or
    /// removes items changes what the publisher and later subscribers see.
    /// </summary>
    public class ReloadPromotionListSentEvent : PubSubEvent<List<Promotion>> { }

    public class RestoreHiddenTableSentEvent : PubSubEvent<List<int>> { }

    /// <summary>
    /// Carries plain strings; nothing here constrains their format, so publisher and subscribers
    /// must agree on it themselves.
    /// </summary>
    public class GroupVisibilityChangedEvent : PubSubEvent<List<string>> { }

    /// <summary>
    /// These two add-product events differ only in payload type, Product versus
    /// RelationPriceProduct, and a subscriber must listen to both to catch either kind.
    /// </summary>
    public class AddProductToOrderForWholeSaleSentEvent : PubSubEvent<Product> { }
    public class AddProductToOrderForRelationPriceSentEvent : PubSubEvent<RelationPriceProduct> { }

    /// <summary>
    /// Despite its name, the payload is a Product, not an order object.
    /// </summary>
    public class DeleteOrderSentEvent : PubSubEvent<Product> { }

    #region ----- MQTT Notification
    /// <summary>
    /// Carries a single notification; the list form used for bulk delivery is a separate event type
    /// later in the file.
    /// </summary>
    public class MQTTOblaRexNotificationSentEvent : PubSubEvent<MQTTNotification> { }
    #endregion ----- End of MQTT Notification

    #region ----- MQTT Report
    public class MQTTReportSaleProductSentEvent : PubSubEvent<InfoResponseList<ReportSaleProduct>> { }
    #endregion ----- End of MQTT Report

    #region ----- MQTT PaymentGateway
    public class MQTTPaymentGatewaySentEvent : PubSubEvent<MQTTPaymentGateway> { }
    #endregion ----- End of MQTT PaymentGateway

    #region ----- MQTT Shope Received Payment
    public class MQTTNoticeShopeSentEvent : PubSubEvent { }
    #endregion ----- End of MQTT Shope Received Payment


    public class ShoppingCartSentEvent : PubSubEvent<ShoppingCart> { }

    #region ----- MQTT Client Count
    /// <summary>
    /// An int count; publishing zero is valid and reaches subscribers like any other value.
    /// </summary>
    public class MQTTClientCountSentEvent : PubSubEvent<int> { }
    #endregion ----- End of MQTT Client Count

    #region ----- MQTT Client List
    /// <summary>
    /// The payload is typed against MQTTnet's server-side client status, so changes to that library
    /// type flow straight through to subscribers.
    /// </summary>
    public class MQTTClientListSentEvent : PubSubEvent<IList<MqttClientStatus>> { }
    #endregion ----- End of MQTT Client List

    #region ----- MQTT Request Client List
    public class MQTTRequestClientListSentEvent : PubSubEvent { }
    #endregion ----- End of MQTT Request Client List

    #region ----- MQTT Orders
    /// <summary>
    /// Many events in this file share InfoResponseMQTTList&lt;PauseSale&gt; as their payload, so
    /// the payload says nothing about meaning; only the event class does, and subscribing to the
    /// wrong class still compiles.
    /// </summary>
    public class MQTTOrderSubmitEvent : PubSubEvent<InfoResponseMQTTList<PauseSale>> { }
    public class MQTTOrderPrintSentEvent : PubSubEvent<InfoResponseMQTTList<PauseSale>> { }
    public class MQTTOrderPrintInvoiceSentEvent : PubSubEvent<InfoResponseMQTTList<PauseSale>> { }
    #endregion ----- End of MQTT Orders


    #region ----- MQTT Print -----
    public class MQTTPrintStatusSentEvent : PubSubEvent<MQTTPrintStatus> { }
    /// <summary>
    /// The request's inner data is typed as object, so subscribers have to cast it to whatever the
    /// publisher actually placed there.
    /// </summary>
    public class MQTTGetSummaryPrintQueueSentEvent : PubSubEvent<MQTTTRequest<object>> { }
    public class MQTTSummaryPrintQueueResponseSentEvent : PubSubEvent<InfoResponseMQTTList<MQTTSummaryPrintQueue>> { }

    /// <summary>
    /// All three members are free strings; no set of allowed status values is enforced here.
    /// </summary>
    public class MQTTPrintStatus
    {
        public string clientId { get; set; }
        public string payload { get; set; }
        public string status { get; set; }
    }

    /// <summary>
    /// Properties have no initializers, so orders stays null until something assigns it and
    /// consumers must allow for that.
    /// </summary>
    public class MQTTSummaryPrintQueue
    {
        public int queue { get; set; }
        public string printerName { get; set; }
        public string tableNo { get; set; }
        public string tableName { get; set; }
        public List<MQTTOrderDisplay> orders { get; set; }
        /// <summary>
        /// Kept as a string; no parsing or time zone handling happens in this class.
        /// </summary>
        public string timestamp { get; set; }
        public string type { get; set; }
    }

    public class MQTTOrderDisplay
    {
        public string name { get; set; }
        /// <summary>
        /// A double, so fractional quantities such as 0.5 are representable.
        /// </summary>
        public double stock { get; set; }
    }

    #endregion ----- End of MQTT Print -----


    #region ----- MQTT Table Transfer -----
    /// <summary>
    /// Each merge, move, update and delete in this region comes as a pair of events with identical
    /// payload types; they are distinct channels, so publishing on one never triggers subscribers
    /// of its partner.
    /// </summary>
    public class MQTTTableMergeSentEvent : PubSubEvent<InfoResponseMQTTList<PauseSale>> { }
    public class MQTTPublishTableMergeSentEvent : PubSubEvent<InfoResponseMQTTList<PauseSale>> { }

    public class MQTTTableMoveSentEvent : PubSubEvent<InfoResponseMQTTList<PauseSale>> { }
    public class MQTTPublishTableMoveSentEvent : PubSubEvent<InfoResponseMQTTList<PauseSale>> { }

    /// <summary>
    /// Carries a bare int with no accompanying context object.
    /// </summary>
    public class MQTTTableAllSentEvent : PubSubEvent<int> { }
    #endregion ----- MQTT Table Transfer -----


    #region ----- MQTT Update Order -----
    public class MQTTOrderUpdateAllSentEvent : PubSubEvent<InfoResponseMQTTList<PauseSale>> { }
    public class MQTTPublishOrderUpdateSentEvent : PubSubEvent<InfoResponseMQTTList<PauseSale>> { }

    public class MQTTOrderUpdateItemSentEvent : PubSubEvent<InfoResponseMQTTList<PauseSale>> { }
    public class MQTTPublishOrderUpdateItemSentEvent : PubSubEvent<InfoResponseMQTTList<PauseSale>> { }

    public class MQTTOrderDeleteSentEvent : PubSubEvent<InfoResponseMQTTList<PauseSale>> { }
    public class MQTTPublishOrderDeleteSentEvent : PubSubEvent<InfoResponseMQTTList<PauseSale>> { }

    public class MQTTOrdersCallbackSentEvent : PubSubEvent<InfoResponseMQTTList<PauseSale>> { }
    public class MQTTOrderAllSentEvent : PubSubEvent<InfoResponseMQTTList<PauseSale>> { }
    #endregion ----- End of MQTT Update Order -----

    #region ----- MQTT Update Order Stock -----

    /// <summary>
    /// Generic over T, so every closed type such as MQTTResponseSentEvent&lt;string&gt; is its own
    /// separate event; publishers and subscribers must use the same T to meet.
    /// </summary>
    public class MQTTResponseSentEvent<T> : PubSubEvent<MQTTTResponse<T>> { }
    /// <summary>
    /// The payload type does not use T, yet each closed type is still a separate channel, so both
    /// sides must pick the same T even though the data is identical.
    /// </summary>
    public class MQTTResponseQueryOrderSentEvent<T> : PubSubEvent<InfoResponseMQTTList<PauseSaleForSearchOrder>> { }
    public class MQTTOrderUpdateStockSentEvent : PubSubEvent<InfoResponseMQTTList<PauseSale>> { }

    public class MQTTOrderResponseOldVersionSentEvent : PubSubEvent<InfoResponseMQTTList<PauseSale>> { }

    #endregion ----- End of MQTT Update Order Stock -----

    #region ----- MQTT Order All ----

    public class MQTTReceiveOrderStockSentEvent : PubSubEvent<InfoResponseMQTTList<PauseSale>> { }

    public class MQTTReceiveOrderAllSentEvent : PubSubEvent<InfoResponseMQTTList<PauseSale>> { }

    public class MQTTReceiveOrderAllForDashboardSentEvent : PubSubEvent<InfoResponseMQTTList<PauseSale>> { }

    /// <summary>
    /// Unlike its neighbours, this one carries a settings response rather than a PauseSale list.
    /// </summary>
    public class MQTTReceiveSettingTableAllForDashboardSentEvent : PubSubEvent<InfoResponseMQTTSettings> { }

    public class MQTTReceiveOrderAllForChildSentEvent : PubSubEvent<InfoResponseMQTTList<PauseSale>> { }

    #endregion ----- End of MQTT Order All ----

    #region ----- MQTT KDS -----

    /// <summary>
    /// The connected and test-link events carry KitchenDisplayConnected, whereas the receive-side
    /// initial and test-link events below carry KitchenDisplayInitial.
    /// </summary>
    public class MQTTKitchenDisplayConnectedSentEvent : PubSubEvent<KitchenDisplayConnected> { }

    public class MQTTKitchenDisplayTestLinkSentEvent : PubSubEvent<KitchenDisplayConnected> { }

    public class MQTTReceiveKitchenDisplayInitialSentEvent : PubSubEvent<KitchenDisplayInitial> { }

    public class MQTTReceiveKitchenDisplayInitialForDashboardSentEvent : PubSubEvent<KitchenDisplayInitial> { }

    public class MQTTReceiveKitchenDisplayTestLinkSentEvent : PubSubEvent<KitchenDisplayInitial> { }

    public class MQTTReceiveKitchenDisplayTestLinkForDashboardSentEvent : PubSubEvent<KitchenDisplayInitial> { }

    public class MQTTReceiveKitchenDisplayReloadSentEvent : PubSubEvent { }

    /// <summary>
    /// This and the next five events share the KitchenDisplayAction payload, so the action kind is
    /// known only from which event class fired.
    /// </summary>
    public class MQTTReceiveKitchenDisplayDoneSentEvent : PubSubEvent<KitchenDisplayAction> { }

    public class MQTTReceiveKitchenDisplayCancelSentEvent : PubSubEvent<KitchenDisplayAction> { }

    public class MQTTReceiveKitchenDisplayCookingSentEvent : PubSubEvent<KitchenDisplayAction> { }

    public class MQTTReceiveKitchenDisplayPrioritySentEvent : PubSubEvent<KitchenDisplayAction> { }

    public class MQTTReceiveKitchenDisplayPrintSentEvent : PubSubEvent<KitchenDisplayAction> { }

    public class MQTTReceiveKitchenDisplayIssueSentEvent : PubSubEvent<KitchenDisplayAction> { }

    /// <summary>
    /// Carries one response object, while the following event carries a whole list of
    /// KitchenDisplayData.
    /// </summary>
    public class MQTTKitchenDisplayOrderTableSentEvent : PubSubEvent<InfoResponseMQTTKitchenDisplay> { }

    public class MQTTKitchenDisplayOrderTableAllSentEvent : PubSubEvent<List<KitchenDisplayData>> { }

    /// <summary>
    /// Takes a condition object rather than a list of orders, so the subscriber decides which
    /// entries match.
    /// </summary>
    public class MQTTReceiveKitchenDisplayClearOrderAllSentEvent : PubSubEvent<KitchenDisplayConditionAction> { }

    #endregion ----- End of MQTT KDS -----

    #region ----- MQTT Notification ----

    public class MQTTNotificationAllSentEvent : PubSubEvent<List<MQTTNotification>> { }

    #endregion ----- End of MQTT Notification ----

    #region ----- MQTT Latest Pause sale-----
    public class MQTTLatestPauseSaleSentEvent : PubSubEvent<InfoResponseMQTTList<PauseSale>> { }
    #endregion ----- MQTT Latest Pause sale-----

    #region ----- MQTT SPLIT ORDERS -----

    /// <summary>
    /// The three Windows split events here and their publish counterparts below all share one
    /// payload type and differ only by class.
    /// </summary>
    public class MQTTMoveSplitForWindowsSentEvent : PubSubEvent<InfoResponseMQTTList<PauseSale>> { }
    public class MQTTPaymentSplitForWindowsSentEvent : PubSubEvent<InfoResponseMQTTList<PauseSale>> { }
    public class MQTTPrintInvoiceForWindowsSentEvent : PubSubEvent<InfoResponseMQTTList<PauseSale>> { }

    public class MQTTPublishMoveSplitForWindowsSentEvent : PubSubEvent<InfoResponseMQTTList<PauseSale>> { }
    public class MQTTPublishPaymentSplitForWindowsSentEvent : PubSubEvent<InfoResponseMQTTList<PauseSale>> { }
    public class MQTTPublishPrintInvoiceForWindowsSentEvent : PubSubEvent<InfoResponseMQTTList<PauseSale>> { }
    #endregion ----- End of MQTT SPLIT ORDERS -----

    #region ----- MQTT ADD ORDERS -----
    public class MQTTOrderAddSentEvent : PubSubEvent<InfoResponseMQTTList<PauseSale>> { }
    public class MQTTPublishOrderAddSentEvent : PubSubEvent<InfoResponseMQTTList<PauseSale>> { }
    #endregion ----- End of MQTT ADD ORDERS -----

    #region ----- MQTT API CALL -----

    //middleware to pos
    public class MQTTSummaryAllSentEvent : PubSubEvent<MQTTTRequest<object>> { }
    /// <summary>
    /// These request events carry untyped object data, while the group starting with the merge
    /// event carries PauseSale, letting those subscribers read it without casting.
    /// </summary>
    public class MQTTOrderDetailSentEvent : PubSubEvent<MQTTTRequest<object>> { }
    public class MQTTTableStatusSentEvent : PubSubEvent<MQTTTRequest<object>> { }

    public class MQTTMergeAllSentEvent : PubSubEvent<MQTTTRequest<PauseSale>> { }
    public class MQTTMoveAllSentEvent : PubSubEvent<MQTTTRequest<PauseSale>> { }
    public class MQTTMoveSplitSentEvent : PubSubEvent<MQTTTRequest<PauseSale>> { }
    public class MQTTPaymentAllSentEvent : PubSubEvent<MQTTTRequest<PauseSale>> { }
    public class MQTTPaymentSplitSentEvent : PubSubEvent<MQTTTRequest<PauseSale>> { }
    public class MQTTPrintKitchenSentEvent : PubSubEvent<MQTTTRequest<PauseSale>> { }
    public class MQTTPrintInvoiceSentEvent : PubSubEvent<MQTTTRequest<PauseSale>> { }
    public class MQTTRemoveTableSentEvent : PubSubEvent<MQTTTRequest<PauseSale>> { }

    #endregion ----- MQTT API CALL -----


    #region ----- MQTT Connected Status -----

    /// <summary>
    /// The three events in this region all carry a plain string whose meaning rests on agreement
    /// between publisher and subscriber.
    /// </summary>
    public class MQTTPrivateConnectedStatusSentEvent : PubSubEvent<string> { }

    public class MQTTConnectedStatusSentEvent : PubSubEvent<string> { }

    public class MQTTTestBroadcastSentEvent : PubSubEvent<string> { }

    #endregion ----- End of MQTT Connected Status -----

    public class PauseSaleSentEvent : PubSubEvent { }

    public class HandlePauseSaleSuccessSentEvent : PubSubEvent { }

    /// <summary>
    /// The empty body is equivalent to the one-line declarations elsewhere; the type adds no
    /// members.
    /// </summary>
    public class PrintAndKitchenDisplayPauseSaleSentEvent : PubSubEvent<PrintPauseSale>
    {

    }

    /// <summary>
    /// Typed as IEnumerable, so if a publisher passes a deferred query each subscriber that
    /// enumerates it runs the query again.
    /// </summary>
    public class PrintInvoiceMultipleSentEvent : PubSubEvent<IEnumerable<PauseSale>> { }
    /// <summary>
    /// Carries only an int after the multiple-invoice print, not the invoices themselves.
    /// </summary>
    public class PrintInvoiceMultipleSuccessSentEvent : PubSubEvent<int> { }

    public class ActionKitchenPauseSaleSentEvent : PubSubEvent<PauseSale> { }

    public class ActionKitchenPauseSaleMergeSentEvent : PubSubEvent<InfoResponseMQTTList<PauseSale>> { }

    /// <summary>
    /// Uses KitchenPauseSale, a different payload from the PauseSale used by the kitchen action
    /// event above.
    /// </summary>
    public class ActionKitchenPauseSaleMoveOrderSentEvent : PubSubEvent<KitchenPauseSale> { }

    public class UpdateSubTablePauseSaleSentEvent : PubSubEvent<string> { }

    public class UpdateMainTablePauseSaleSentEvent : PubSubEvent<string> { }

    public class ShareReceiptSentEvent : PubSubEvent<PrintReceipt> { }

    public class ShopWebViewSentEvent : PubSubEvent<ShopWebViewAction>
    {
    }

    public class ShowUpgradePackageSentEvent : PubSubEvent<string> { }

    #region TabletPLUPad
    /// <summary>
    /// Only adding an order carries a string; clearing and the quantity steps carry nothing, so
    /// they act on whatever state the subscriber already holds.
    /// </summary>
    public class PLUPadAddOrderEvent : PubSubEvent<string> { }

    public class PLUPadClearAllOrdersEvent : PubSubEvent { }

    public class PLUPadIncreaseQtyEvent : PubSubEvent { }

    public class PLUPadDecreaseQtyEvent : PubSubEvent { }
    #endregion 

    #region ----- Queue display ----
    /// <summary>
    /// Carries the entered value as a string; no numeric parsing or range check happens at this
    /// level.
    /// </summary>
    public class QueueNumPadValueEnteredEvent : PubSubEvent<string> { }
    public class QueueDisplaySettingsSentEvent : PubSubEvent { }

    public class LanguageSettingsSentEvent : PubSubEvent { }
    public class QueueDisplayDataUpdatedEvent : PubSubEvent { }

    public class QueueResetRequestEvent : PubSubEvent { }

    /// <summary>
    /// Event to request reset back to ShopTabViewModel from QueueDisplay
    /// </summary>
    public class QueueResetToShopTabViewModelRequestEvent : PubSubEvent<string> { }
    #endregion ----- End of Queue display ----

    public class TitleWebviewSentEvent : PubSubEvent<string> { }
    public class PlaySoundEffectToNativeSentEvent : PubSubEvent<string> { }

    public class OpenDigitalScaleModalSendEvent : PubSubEvent<string> { }

    public class EditDigitalScaleModalSendEvent : PubSubEvent<string> { }

    public class OpenSummaryScheduleSendEvent : PubSubEvent<string> { }

    /// <summary>
    /// Carries a DigitalScaleCallback object, unlike the other scale events, which carry strings.
    /// </summary>
    public class ExcuteScriptDigitalScaleSendEvent : PubSubEvent<DigitalScaleCallback> { }

    #region CCTV
    /// <summary>
    /// Starting and cancelling carry no data, while ending and opening a file each carry a string.
    /// </summary>
    public class StartRecordCCTVSendEvent : PubSubEvent
    {
    }

    public class EndRecordCCTVSentEvent : PubSubEvent<string>
    {
    }

    public class CancelRecordCCTVSentEvent : PubSubEvent
    {
    }

    public class OpenFileCCTVSentEvent : PubSubEvent<string>
    {
    }
    #endregion 

    public class RequestSmartCardSentEvent : PubSubEvent { }
    /// <summary>
    /// The request and response are separate types; a reply arrives only to code that has
    /// subscribed to the response event.
    /// </summary>
    public class ResponseSmartCardSentEvent : PubSubEvent<string> { }

    public class SavePauseBuySentEvent : PubSubEvent<string> { }

    public class RequestPauseBuySentEvent : PubSubEvent { }

    public class RequestRefreshTokenSentEvent : PubSubEvent { }

    public class LoadPausedWeightInfoIntoWebViewSendEvent : PubSubEvent<Product>
    {
    }

    public class SubmitBuyTransactionSentEvent : PubSubEvent<string> 
    {
        
    }

    /// <summary>
    /// Wraps its text in StringData rather than passing a raw string like the similar title event
    /// above.
    /// </summary>
    public class TitleSentEvent : PubSubEvent<StringData>
    {

    }

    public class DeletePathSentEvent : PubSubEvent<string>
    {
    }

    #region ----- Offline ---
    /// <summary>
    /// Both offline events are payload-less notifications.
    /// </summary>
    public class TransactionOfflineSentEvent : PubSubEvent {}

    public class TransactionOfflineSyncSuccessEvent : PubSubEvent { }
    #endregion ------ End of Offline ---

    public class ScanBarcodeSettingsSentEvent : PubSubEvent { }

    /// <summary>
    /// The bool is the only information delivered with the event.
    /// </summary>
    public class OpenDialogForKioskModeSentEvent : PubSubEvent<bool> { }

    public class PrinterSettingsSentEvent : PubSubEvent { }

    public class CCTVSttingsSentEvent : PubSubEvent { }

    public class KitchenDisplaySettingsSentEvent : PubSubEvent
    {

    }

    public class CustomerDisplaySettingsSentEvent : PubSubEvent
    {

    }

    public class MemberSentEvent : PubSubEvent
    {

    }

    /// <summary>
    /// Carries an MqttPauseSale object, while the other MQTT settings events carry nothing.
    /// </summary>
    public class MQTTSettingsSentEvent : PubSubEvent<MqttPauseSale>
    {

    }

    public class MQTTSettingsNameSentEvent : PubSubEvent { }

    public class MQTTSettingsBusinessTypeSentEvent : PubSubEvent { }

    public class MQTTSettingsSendBroadcastSentEvent : PubSubEvent<string>
    {

    }

    /// <summary>
    /// The by-ID variant carries an MqttBroadCast object, while the plain broadcast event above
    /// carries only a string.
    /// </summary>
    public class MQTTSettingsSendBroadcastByIDSentEvent : PubSubEvent<MqttBroadCast>
    {

    }
}
