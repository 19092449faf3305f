/*
 * Carries the body of a bill-cancellation request: a note, one or a list of return segment
 * details, and return-product options, with names kept as they stand for JSON.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace solbeto.Model
{
    public class CancelBillRequest
    {
        public string note { get; set; }
        public SegmentDetail return_segment_detail_type { get; set; }
        public List<SegmentDetail> return_segment_detail_type_list { get; set; }
        /// <summary>
        /// A null staff id is left out of the JSON entirely instead of being written as null.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string staff_return_product_id { get; set; }
        public Boolean not_return_product { get; set; }
        public CancelBillRequest() { }
    }
}
