/*
 * Defines plain data classes for MQTT messages, whose snake_case property names are used as JSON
 * keys under Newtonsoft.Json's default naming. Request and response envelopes carry a topic and
 * transaction_id around a payload. MQTTTRequest and MQTTTResponse wrap the generic
 * InfoResponseMQTTList<T>, whose data list holds items of T, while the query-order types carry a
 * search payload and a list of PauseSaleForSearchOrder. InfoResponseMQTTSettings groups pricing,
 * rounding, service-charge and grouping options.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace solbeto.Model
{
    public class
    MQTTRoot
    {
        public string dbname { get; set; }

        public string transaction_id { get; set; }

        public string version { get; set; }

        public string platform { get; set; }

        /// <summary>
        /// These default to empty strings, so an unset value serializes as "" rather than null. A
        /// null only appears if the incoming JSON explicitly supplies one.
        /// </summary>
        public string ticket_id { get; set; } = "";
        public string owner_request_id { get; set; } = "";
    }
    public class MQTTClientRequest
    {
        public string dbname { get; set; }
        public string topic { get; set; }
        public string version { get; set; }
        public string platform { get; set; }
    }
    public class
    MQTTTestLink
    {
        public string name { get; set; }
        public string uuid { get; set; }

        public string timestamp { get; set; }
    }
    /// <summary>
    /// The generic parameter only shapes the payload: MQTTTRequest&lt;T&gt; sends an
    /// InfoResponseMQTTList&lt;T&gt;, so T is the element type of payload.data.
    /// </summary>
    public class
    MQTTTRequest<T>
    {
        public string topic { get; set; }
        public string client_id { get; set; }

        public string ticket_id { get; set; }

        public string table_no { get; set; }

        public string status { get; set; }

        public string transaction_id { get; set; }

        public InfoResponseMQTTList<T> payload { get; set; }

        public string platform { get; set; }
    }
    public class
    MQTTTOrderQueryRequest<T>
    {
        public string topic { get; set; }
        public string client_id { get; set; }

        public string ticket_id { get; set; }

        public string table_no { get; set; }

        public string status { get; set; }

        public string transaction_id { get; set; }

        public MQTTTRequestQueryOrder payload { get; set; }

        public string platform { get; set; }
    }

    /// <summary>
    /// Unlike the other envelopes, payload here is T itself rather than an
    /// InfoResponseMQTTList&lt;T&gt;. Any serializable value goes out under payload with only a
    /// topic beside it.
    /// </summary>
    public class
    MQTTTRequestWithPlainText<T>
    {
        public string topic { get; set; }
        public T payload { get; set; }
    }
    public class MQTTTRequestQueryOrder
    {
        public string table_no { get; set; }
        public string search_term { get; set; }
    }
    public class
    MQTTTResponse<T>
    {
        public string topic { get; set; }

        public string transaction_id { get; set; }

        /// <summary>
        /// These are two integer counters returned alongside the payload. As non-nullable ints they
        /// read as 0 when the JSON omits them.
        /// </summary>
        public int queue_pausesale { get; set; }

        public int queue_receipt { get; set; }

        public InfoResponseMQTTList<T> payload { get; set; }
    }
    public class
    MQTTTQueryOrderResponse<T>
    {
        public string topic { get; set; }

        public string transaction_id { get; set; }

        public List<PauseSaleForSearchOrder> payload { get; set; }
    }


    public class
    InfoResponseMQTTList<T>
    {
        public string topic { get; set; }

        public string _id { get; set; }
        /// <summary>
        /// ticket_id and owner_request_id default to "", and print_order defaults to true. A newly
        /// built message therefore asks for an order print unless a caller clears it, while
        /// print_receipt and open_cashdrawer default to false.
        /// </summary>
        public string ticket_id { get; set; } = "";

        public int success { get; set; }

        public string platform { get; set; }

        public string version { get; set; }

        public string device_name { get; set; }

        public string transaction_id { get; set; }

        public TransactionData transaction { get; set; }

        public List<Promotion> current_coupons { get; set; }

        public bool print_receipt { get; set; }

        public bool print_order { get; set; } = true;

        public bool open_cashdrawer { get; set; }

        public List<T> data { get; set; }

        public List<int> from { get; set; }

        public List<int> to { get; set; }

        public List<string> from_ids { get; set; }

        public List<string> to_ids { get; set; }

        public string dbname { get; set; }

        public string message { get; set; }

        public string owner_request_id { get; set; } = "";
        public PauseSale newPauseSale { get; set; }

        /// <summary>
        /// This is typed as object, so serialization writes whatever instance is assigned. On
        /// deserialization, Newtonsoft produces a JSON token here rather than an instance of a
        /// specific settings class.
        /// </summary>
        public object settings { get; set; }

        public string ip_address { get; set; }
        public string request_staff { get; set; }
    }

    public class InfoResponseMQTTSettings
    {
        public string version { get; set; }

        public string dbname { get; set; }

        public List<string> titles { get; set; }

        public int amount { get; set; }
        public bool ceiling_status { get; set; }
        public int order_price_rounding_rule { get; set; }
        public double order_price_rounding_rule_value { get; set; }
        public int rounding_rule { get; set; }

        public double rounding_rule_value { get; set; }

        /// <summary>
        /// The discount rounding fields are nullable, unlike the price rounding fields above. A
        /// missing key therefore stays null and can be told apart from an explicit 0.
        /// </summary>
        public int? order_discount_rounding_rule { get; set; }

        public double? order_discount_rounding_rule_value { get; set; }

        public int? discount_rounding_rule { get; set; }

        public double? discount_rounding_rule_value { get; set; }

        public double service_charge_percent { get; set; }

        public bool is_except_at_store { get; set; }

        public bool is_except_take_away { get; set; }

        public List<PauseSaleGroup> groups { get; set; }

        public bool show_table_name_history_bill { get; set; }

        public string eMenuQRCodeType { get; set; }

        public List<ProductGroup> orderProductGroups { get; set; }
    }
}
