/*
 * Data shapes for a QR payment flow: four request bodies (generate, charge, refund, refund
 * inquiry) and one response wrapper whose data block holds whichever fields a call returns.
 * Callers should test BeamQrResponse.IsSuccess() rather than read success directly, because
 * success may arrive as a boolean, a number or a string.
 */
using Newtonsoft.Json.Linq;
using System;

namespace solbeto.Model
{
    public class BeamQrGenerateRequest
    {
        /// <summary>
        /// amount is sent as a string but comes back in BeamQrData as a JToken, so the returned
        /// value may be either a number or a string.
        /// </summary>
        public string amount { get; set; }
        public string referenceId { get; set; }
        public string expiryTime { get; set; }
    }

    public class BeamQrChargeRequest
    {
        public string chargeId { get; set; }
    }

    public class BeamQrRefundRequest
    {
        public string chargeId { get; set; }
        public string reason { get; set; }
    }

    public class BeamQrRefundInquiryRequest
    {
        public string refundId { get; set; }
    }

    public class BeamQrResponse
    {
        public JToken success { get; set; }
        public string message { get; set; }
        public BeamQrData data { get; set; }

        // Helper method: รองรับ success ทุกรูปแบบ
        public bool IsSuccess()
        {
            if (success == null) return false;
            // Only exact matches count as success: true, integer 1, "true" or "1". "True", 2, 1.0
            // (a Float token) and a JSON null token all give false.
            switch (success.Type)
            {
                case JTokenType.Boolean:
                    return success.Value<bool>();
                case JTokenType.Integer:
                    return success.Value<long>() == 1;
                case JTokenType.String:
                    var str = success.Value<string>();
                    return str == "true" || str == "1";
                default:
                    return false;
            }
        }
    }

    public class BeamQrData
    {
        public string chargeId { get; set; }
        public string referenceId { get; set; }
        public string qrImageBase64 { get; set; }
        public string rawData { get; set; }
        public string expiry { get; set; }
        public string status { get; set; }
        public string failureCode { get; set; }
        public string refundId { get; set; }
        public JToken amount { get; set; }
        public string currency { get; set; }
    }
}
