/*
 * Prism event-aggregator message types for MQTT traffic. Each class is its own event key, so
 * publishing through GetEvent<T>() reaches only subscribers of that exact class, even where
 * several classes share a payload type. The Subscribe region groups request events, most of which
 * carry MQTTTRequest<PauseSaleMQTT>. The Publish region groups completion, failure and sent
 * notices.
 */
using Prism.Events;

namespace solbeto.Model
{
    #region Subscribe
    public class MQTTManageTableRequestEvent : PubSubEvent<MQTTTRequest<PauseSaleMQTT>>
    {
    }
    public class MQTTCreateOrderRequestEvent : PubSubEvent<MQTTTRequest<PauseSaleMQTT>>
    {
    }
    public class MQTTUpdateOrderItemRequestEvent : PubSubEvent<MQTTTRequest<PauseSaleMQTT>>
    {
    }
    public class MQTTUpdateOrderAllRequestEvent : PubSubEvent<MQTTTRequest<PauseSaleMQTT>>
    {
    }
    public class MQTTRemoveTableRequestEvent : PubSubEvent<MQTTTRequest<PauseSaleMQTT>>
    {
    }
    public class MQTTMergeAllRequestEvent : PubSubEvent<MQTTTRequest<PauseSaleMQTT>>
    {
    }
    public class MQTTMoveAllRequestEvent : PubSubEvent<MQTTTRequest<PauseSaleMQTT>>
    {
    }
    public class MQTTMoveSplitRequestEvent : PubSubEvent<MQTTTRequest<PauseSaleMQTT>>
    {
    }
    public class MQTTPaymentAllRequestEvent : PubSubEvent<MQTTTRequest<PauseSaleMQTT>>
    {
    }
    public class MQTTPaymentSplitRequestEvent : PubSubEvent<MQTTTRequest<PauseSaleMQTT>>
    {
    }
    public class MQTTPrintKitchenRequestEvent : PubSubEvent<MQTTTRequest<PauseSaleMQTT>>
    {
    }
    /// <summary>
    /// Unlike the events around it, this one carries an order-query request with an untyped
    /// payload.
    /// </summary>
    public class MQTTQueryOrderRequestEvent : PubSubEvent<MQTTTOrderQueryRequest<object>>
    {
    }

    /// <summary>
    /// Non-generic PubSubEvent: publishing it sends no payload, so subscribers get only the signal.
    /// </summary>
    public class MQTTMonitorRestaurantRequestEvent : PubSubEvent
    {
    }

    public class MQTTPrintInvoiceRequestEvent : PubSubEvent<MQTTTRequest<PauseSaleMQTT>>
    {
    }

    public class MQTTPrintSubTableInvoiceRequestEvent : PubSubEvent<MQTTTRequest<PauseSaleMQTT>>
    {
    }

    public class MQTTPrintInvoiceSplitRequestEvent : PubSubEvent<MQTTTRequest<PauseSaleMQTT>>
    {
    }

    /// <summary>
    /// From here down to MQTTUpdateStatusRequestEvent, payloads are object, or int inside
    /// plain-text wrappers, rather than PauseSaleMQTT, so subscribers must handle the shape of the
    /// body themselves.
    /// </summary>
    public class MQTTSummaryRequestEvent : PubSubEvent<MQTTTRequest<object>>
    {
    }

    public class MQTTOrderRequestEvent : PubSubEvent<MQTTTRequest<object>>
    {
    }

    public class MQTTQueueReceiptRequestEvent : PubSubEvent<MQTTTRequest<object>>
    {
    }

    public class MQTTQueuePauseSaleRequestEvent : PubSubEvent<MQTTTRequest<object>>
    {
    }

    public class MQTTPublishQueueReceiptSentEvent : PubSubEvent<MQTTTRequestWithPlainText<int>>
    {
    }

    public class MQTTPublishQueuePauseSaleSentEvent : PubSubEvent<MQTTTRequestWithPlainText<int>>
    {
    }

    public class MQTTUpdateStatusRequestEvent : PubSubEvent<MQTTTRequest<object>>
    {
    }

    public class MQTTPrintKitchenNoteRequestEvent : PubSubEvent<MQTTTRequest<TicketMessage>>
    {
    }
    #endregion

    #region Publish
    
    /// <summary>
    /// Tuple payload: subscribers receive a string together with the MQTTPaymentResponse and must
    /// unpack both items.
    /// </summary>
    public class MQTTClientRequestDoneEvent : PubSubEvent<(string, MQTTPaymentResponse)> { }
    

   

    public class MQTTClientWithBodyRequestFailureSentEvent : PubSubEvent { }
    public class MQTTClientRequestSentEvent : PubSubEvent<MQTTClientRequest> { }
    #endregion
}
