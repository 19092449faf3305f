/*
 * Generic and specific shapes for server responses, read and written with Newtonsoft.Json.
 * InfoResponse<T> wraps a single data payload along with token fields, while InfoResponseList<T>
 * wraps a list with paging and totals. Flags marked JsonIgnore are never serialized or
 * deserialized, so client code has to set them itself after a call.
 */
using System.Collections.Generic;

namespace solbeto.Model
{
    public class InfoResponse<T>
    {
        /// <summary>
        /// Both code and success are numeric; nothing here says which values mean success.
        /// </summary>
        public int code { get; set; }
        public int success { get; set; }
        public T data { get; set; }
        public string message { get; set; }
        public int count { get; set; }
        public string token { get; set; }
        public long token_expired_at { get; set; }
        public string refresh_token { get; set; }
        public long refresh_token_expired_at { get; set; }
        public int errorCode { get; set; }

        /// <summary>
        /// Excluded from JSON, so it stays false unless calling code sets it.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public bool isOutcomeUnknown { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public bool isRequestInProgress { get; set; }
        /// <summary>
        /// Optional extras sent alongside the main payload; they stay null when the server omits
        /// them.
        /// </summary>
        public List<Shop> shop { get; set; }
        public List<Promotion> current_coupons { get; set; }
    }

    /// <summary>
    /// Request body; the matching response is EnableMemberCreditData, which adds the id and a
    /// status flag.
    /// </summary>
    public class EnableMemberCreditRequestData
    {
        public int member_credit { get; set; }
        public double payment_limit { get; set; }
    }

    public class EnableMemberCreditData
    {
        public string _id { get; set; }
        public bool member_credit_status { get; set; }
        public int member_credit { get; set; }
        public double payment_limit { get; set; }
    }

    public class InfoResponseList<T>
    {
        public int code { get; set; }
        public int success { get; set; }
        public List<T> data { get; set; }
        /// <summary>
        /// These are public fields rather than properties; Newtonsoft still maps them by name
        /// because it includes public fields by default.
        /// </summary>
        public int total;
        public int total_page;
        public double pending_point;
        public double sum_grand_total;
        public string message;
        public string last_updated;
        public string source_currency;
        public double total_paid;

        [Newtonsoft.Json.JsonIgnore]
        public bool isOutcomeUnknown { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public bool isRequestInProgress { get; set; }
        public List<Promotion> current_coupons { get; set; }
        public SummaryReport summary { get; set; }
        public List<ProductAttribute> attributes { get; set; }
        public List<ProductSKUList> sku_list { get; set; }
    }

    /// <summary>
    /// Returned on shop switch, carrying the new staff, the new shop and a fresh token pair.
    /// </summary>
    public class InfoResponseSwitchShop
    {
        public int success { get; set; }
        public Staff staff { get; set; }
        public Shop shop { get; set; }
        public string message { get; set; }
        public string token { get; set; }
        public long token_expired_at { get; set; }
        public string refresh_token { get; set; }
        public long refresh_token_expired_at { get; set; }
    }

    /// <summary>
    /// Holds one selectable text-size option: a name, its short form and a numeric scale.
    /// </summary>
    public class FontScale
    {
        public string name { get; set; }
        public string short_name { get; set; }
        public float value { get; set; }
    }
}
