using System;
using solbeto.EDCLib.Model.Enum;
using solbeto.Helper;
using solbeto.Model;

namespace solbeto.Extensions
{
    /// <summary>
    /// Extension methods for SegmentDetail to handle EDC provider detection
    /// 
    /// Provides utilities to detect and display EDC provider information from segment data
    /// </summary>
    public static class SegmentDetailExtensions
    {
        /// <summary>
        /// Gets the EDC provider type from segment
        /// Defaults to KBANK if provider_name is not set or unrecognized
        /// </summary>
        public static ProviderType GetEDCProvider(this SegmentDetail segment)
        {
            // A null segment or a missing edc_detail falls to the KBANK default.
            EDCPayment edcDetail = segment?.edc_detail;
            if (edcDetail == null)
            {
                return ProviderType.KBANK;
            }

            if (!string.IsNullOrWhiteSpace(edcDetail.provider_name))
            {
                // Matching ignores case, so "beam" gives BEAM. TryParse also accepts numeric
                // strings such as "99", and IsDefined rejects those out-of-range values.
                if (Enum.TryParse(edcDetail.provider_name, true, out ProviderType providerType) &&
                    Enum.IsDefined(typeof(ProviderType), providerType))
                {
                    return providerType;
                }
            }

            // Fallback: use the _id suffix convention.
            if (!string.IsNullOrWhiteSpace(edcDetail._id))
            {
                // This EndsWith is case-sensitive, so "x_BEAM" does not match and falls through to
                // KBANK.
                if (edcDetail._id.EndsWith("_beam"))
                {
                    return ProviderType.BEAM;
                }

                if (edcDetail._id.EndsWith("_ktc"))
                {
                    return ProviderType.KTC;
                }
            }

            return ProviderType.KBANK;
        }

        /// <summary>
        /// Gets the EDC provider display name in English
        /// </summary>
        public static string GetEDCProviderDisplayName(this SegmentDetail segment)
        {
            ProviderType providerType = segment.GetEDCProvider();
            switch (providerType)
            {
                case ProviderType.KTC:
                    return "KTC";
                case ProviderType.BEAM:
                    return "Beam";
                case ProviderType.KBANK:
                // Any other enum value shows as KBank, the same as the GetEDCProvider default.
                default:
                    return "KBank";
            }
        }

        /// <summary>
        /// Gets the EDC channel/type name from segment.
        /// When app language is English and name_en is present, returns English.
        /// </summary>
        public static string GetEDCChannelName(this SegmentDetail segment)
        {
            EDCPayment edcDetail = segment?.edc_detail;
            if (edcDetail == null)
            {
                return "";
            }

            bool useEnglish =
                "en".Equals(Utility.Instance.CurrentLanguageCode, StringComparison.OrdinalIgnoreCase);

            // Non-English languages, or a blank name_en, fall back to name_th. A null name_th
            // becomes "".
            string name = useEnglish && !string.IsNullOrWhiteSpace(edcDetail.name_en)
                ? edcDetail.name_en
                : edcDetail.name_th;

            return name ?? "";
        }

        /// <summary>
        /// True when the segment was paid through the Beam account (beam provider).
        /// </summary>
        public static bool IsBeamPayment(this SegmentDetail segment)
        {
            EDCPayment edcDetail = segment?.edc_detail;
            if (edcDetail == null)
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(edcDetail.provider_name))
            {
                // The _id suffix below is still checked when provider_name is set but is not
                // "beam".
                if (edcDetail.provider_name.Equals(ProviderType.BEAM.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return !string.IsNullOrWhiteSpace(edcDetail._id) &&
                   edcDetail._id.EndsWith("_beam");
        }

        /// <summary>
        /// Short "EDC (subtype)" label built from edc_detail.type.
        /// </summary>
        public static string GetEDCShortPaymentName(this SegmentDetail segment)
        {
            EDCPayment edcDetail = segment?.edc_detail;
            if (edcDetail == null)
            {
                return "EDC";
            }

            // Lower-casing lets "PromptPay" and "promptpay" match the same case. A null or unknown
            // type uses the localized channel name.
            string type = (edcDetail.type ?? "").ToLowerInvariant();
            string channel;

            switch (type)
            {
                case "promptpay":
                    channel = "PromptPay";
                    break;
                case "credit_debit":
                    channel = "Credit/Debit";
                    break;
                case "qr_credit_card":
                    channel = "QR Credit";
                    break;
                case "alipay":
                    channel = "Alipay";
                    break;
                case "wechat_pay":
                    channel = "WeChat Pay";
                    break;
                case "truemoney":
                    channel = "TrueMoney";
                    break;
                case "linepay":
                    channel = "LINE Pay";
                    break;
                case "shopeepay":
                    channel = "ShopeePay";
                    break;
                default:
                    channel = segment.GetEDCChannelName();
                    break;
            }

            // For example, type "credit_debit" gives "EDC (Credit/Debit)". A blank channel name
            // gives plain "EDC".
            return string.IsNullOrWhiteSpace(channel) ? "EDC" : $"EDC ({channel})";
        }
    }
}
