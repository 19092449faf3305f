/*
 * Decides whether Beam's answer for one charge belongs to this shop. Evaluate checks, in order,
 * the configured merchant id, the HTTP status, then the merchant, amount and currency in the JSON
 * body, and returns at the first check that fails. ReadMerchantId, ReadString and ReadDecimal pull
 * fields from the parsed body. They treat missing, null, blank, object or array values as absent,
 * so a field Beam leaves out never fails the check.
 */
using System;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace solbeto.Helper
{
    /// <summary>
    /// Checks Beam's answer for a charge: the merchant must be this shop's, and where
    /// Beam reports them, the amount (in satang) and the currency must match.
    /// </summary>
    public static class BeamChargeCheckRules
    {
        public const string Currency = "THB";

        public static BeamChargeCheck Evaluate(string expectedMerchantId, int httpStatus, string body, decimal expectedAmountBaht)
        {
            string expected = (expectedMerchantId ?? "").Trim();
            // With no configured id there is nothing to compare against, so the result is
            // Unverified rather than Mismatch.
            if (expected.Length == 0) return BeamChargeCheck.Unverified("no merchant id");
            // Only a 404 counts as a Mismatch; every other non-200 status is merely Unverified.
            if (httpStatus == 404)
                return BeamChargeCheck.Mismatch("Beam does not know this charge under merchant " + expected);
            if (httpStatus != 200)
                return BeamChargeCheck.Unverified("Beam answered HTTP " + httpStatus.ToString(CultureInfo.InvariantCulture));

            JObject root;
            try
            {
                root = JObject.Parse(body ?? "");
            }
            catch (Exception)
            {
                return BeamChargeCheck.Unverified("Beam's answer could not be read");
            }

            string merchantId = ReadMerchantId(root);
            bool fieldPresent = !string.IsNullOrEmpty(merchantId);
            // A missing merchant field passes; only a present id that differs, ignoring case, is a
            // Mismatch.
            if (fieldPresent && !string.Equals(merchantId, expected, StringComparison.OrdinalIgnoreCase))
                return BeamChargeCheck.Mismatch("charge belongs to merchant " + merchantId + ", this shop is " + expected);

            // Beam's amount may arrive as a JSON number or a numeric string; either is read
            // through its invariant text.
            decimal? amount = ReadDecimal(root["amount"]);
            if (amount.HasValue)
            {
                // Converts baht to satang: 12.345 baht gives 1234.5, which rounds away from zero
                // to 1235.
                decimal expectedSatang = Math.Round(expectedAmountBaht * 100m, 0, MidpointRounding.AwayFromZero);
                // A wrong amount or currency gives Unverified, not Mismatch, because the merchant
                // already matched or was absent.
                if (amount.Value != expectedSatang)
                    return BeamChargeCheck.Unverified("charge amount "
                        + amount.Value.ToString(CultureInfo.InvariantCulture) + " satang, expected "
                        + expectedSatang.ToString(CultureInfo.InvariantCulture));
            }

            string currency = ReadString(root["currency"]);
            if (!string.IsNullOrEmpty(currency) && !string.Equals(currency, Currency, StringComparison.OrdinalIgnoreCase))
                return BeamChargeCheck.Unverified("charge currency " + currency);

            // If the body named no merchant, the configured id is reported, with
            // MerchantFieldPresent false.
            return BeamChargeCheck.Verified(fieldPresent ? merchantId : expected, fieldPresent);
        }

        private static string ReadMerchantId(JObject root)
        {
            string id = ReadString(root["merchantId"]);
            if (!string.IsNullOrEmpty(id)) return id;
            id = ReadString(root["merchant_id"]);
            if (!string.IsNullOrEmpty(id)) return id;
            var merchant = root["merchant"] as JObject;
            if (merchant == null) return null;
            // Inside a nested merchant object, id is tried before merchantId.
            return ReadString(merchant["id"]) ?? ReadString(merchant["merchantId"]);
        }

        private static string ReadString(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null
                || token.Type == JTokenType.Object || token.Type == JTokenType.Array)
                return null;
            string text = Convert.ToString(token, CultureInfo.InvariantCulture);
            return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        }

        private static decimal? ReadDecimal(JToken token)
        {
            string text = ReadString(token);
            decimal value;
            if (text == null || !decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                return null;
            return value;
        }
    }
}
