/*
 * Builds and reads the hex-encoded messages exchanged with an EDC payment terminal, choosing the
 * framing by ProviderType. For KBANK, fields are ASCII-encoded as hex and wrapped by
 * GenerateMessageStructure in STX, a length, two headers, 1C-separated type/length/value fields,
 * ETX and an XOR LRC; replies are sliced at fixed hex offsets and their fields copied onto EDCData
 * by reflection. For KTC, a string dictionary is serialized to JSON and framed by
 * KTCHelper.PackJson, and replies are checksum-checked and deserialized. The Decode methods render
 * either framing as readable text. Every provider switch falls back to the KBANK path for other
 * provider values.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using solbeto.EDCLib.Model;
using solbeto.EDCLib.Model.Enum;
using Weakly;
using solbeto.Extensions;
using solbeto.EDCLib.Services;
using Nanoid = NanoidDotNet;

namespace solbeto.EDCLib.Helper
{
    public class EDCHelper
    {
        /// <summary>
        /// Lazy&lt;T&gt; with the default mode builds the single instance once, even when first
        /// touched from several threads; methods here call EDCHelper.Instance and this
        /// interchangeably, which is the same object.
        /// </summary>
        private static readonly Lazy<EDCHelper> lazy = new Lazy<EDCHelper>(() => new EDCHelper());
        public static EDCHelper Instance { get { return lazy.Value; } }

        /// <summary>
        /// Used only when deserializing KTC reply JSON; the Error handler marks every error as
        /// handled, so a bad member is left at its default instead of aborting the whole
        /// deserialization.
        /// </summary>
        private readonly JsonSerializerSettings _serializerSettings;

        /// <summary>
        /// Maps the two-character KBANK field type (the ASCII text, not its hex) to the EDCData
        /// property name that ParseKBANKFieldData sets by reflection; a name with no matching
        /// property is skipped silently. The decoder also uses it for labels, falling back to the
        /// raw type.
        /// </summary>
        private Dictionary<string, string> fieldTypeDefinition = new Dictionary<string, string>()
        {
            { "01", "approval_code" },
            { "02", "status" },
            { "03", "date" },
            { "04", "time" },
            { "16", "terminal_identification_number" },
            { "30", "account_number" },
            { "31", "card_expiration_date" },
            { "40", "amount" },
            { "50", "batch_number" },
            { "65", "invoice_number" },
            { "A1", "wallet_type" },
            { "D0", "merchant_name" },
            { "D1", "merchant_number" },
            { "D2", "card_issuer_name" },
            { "D3", "retrieval_reference_number" },
            { "D4", "card_issuer_id" },
            { "D5", "card_holder_name" },
            { "R1", "reference" },
            { "U1", "unique_id" },
        };

        /// <summary>
        /// Used only by DecodeKBANKPayload to label the transaction code; codes built elsewhere
        /// here but absent from the table, such as IQ and CQ, are shown as Unknown.
        /// </summary>
        private static readonly Dictionary<string, string> transactionCodeDefinition = new Dictionary<string, string>()
        {
            { "20", "Sale Credit/Debit Card" },
            { "26", "Void" },
            { "27", "Refund" },
            { "41", "Installment" },
            { "50", "Settlement" },
            { "70", "Sale Wallet/Online" },
            { "73", "Retrieve Transaction" },
            { "D0", "Communications Test" },
            { "D1", "Communications Cancel" },
            { "I1", "Card Information" }
        };

        /// <summary>
        /// Keyed by the single ASCII digit read from the presentation header indicator byte; only
        /// used for decoder labels.
        /// </summary>
        private static readonly Dictionary<string, string> indicatorDefinition = new Dictionary<string, string>()
        {
            { "0", "Request" },
            { "1", "Response" },
            { "2", "No Response Required" },
        };

        /// <summary>
        /// Keys are the two-digit strings GenerateSaleWalletPayloadForKBANK writes into field A1
        /// ("0" plus the enum value); the decoder shows the raw value when no key matches.
        /// </summary>
        private static readonly Dictionary<string, string> walletTypeDefinition = new Dictionary<string, string>()
        {
            { "01", "Alipay" },
            { "02", "WeChat Pay" },
            { "03", "Thai QR PromptPay" },
            { "04", "QR Credit" },
        };

        /// <summary>
        /// Already in hex form (the ASCII File Separator byte 0x1C), so it is appended raw and
        /// never passed through AsciiToHexString.
        /// </summary>
        private const string SEPARATOR = "1C";

        private EDCHelper()
        {
            // NullValueHandling.Ignore means a JSON null does not overwrite a property's default;
            // MissingMemberHandling.Ignore lets replies carry extra keys.
            _serializerSettings = new JsonSerializerSettings()
            {
                NullValueHandling = NullValueHandling.Ignore,
                MissingMemberHandling = MissingMemberHandling.Ignore,
                Error = (sender, args) =>
                {
                    args.ErrorContext.Handled = true;
                }
            };
        }

        public string GetCommunicationTestPayload(ProviderType provider)
        {
            // KBANK sends a bare D0 frame with no field data, so its length is the fixed 0018; KTC
            // sends an ECHO JSON request instead.
            if (provider == ProviderType.KBANK)
            {
                return GenerateMessageStructure("D0", moreIndicator: MoreIndicatorType.LastMessage);
            }
            else if (provider == ProviderType.KTC)
            {
                // The merchantId is the literal 01 here, unlike the void request, which takes it
                // from the caller.
                Dictionary<string, string> payload = new Dictionary<string, string>()
                {
                    { "version", "1.0" },
                    { "acquirerName", "KTC" },
                    { "transactionType", "ECHO" },
                    { "merchantId", "01" }
                };
                string jsonString = JsonConvert.SerializeObject(payload);

                // The JSON text is handed to PackJson and the framed bytes are turned into
                // uppercase hex with no dashes, matching the hex strings the KBANK path returns.
                byte[] bytes = KTCHelper.Instance.PackJson(jsonString);
                string hexMessage = EDCHelper.Instance.ByteArrayToHexString(bytes);
                return hexMessage;
            }
            // Any provider other than KTC, including KBANK, ends up with the same D0 frame.
            return GenerateMessageStructure("D0", moreIndicator: MoreIndicatorType.LastMessage);
        }

        public string GetCommunicationCancelPayload(ProviderType provider)
        {
            // Mirrors GetCommunicationTestPayload with code D1 for KBANK and transactionType CA
            // for KTC.
            if (provider == ProviderType.KBANK)
            {
                return GenerateMessageStructure("D1", moreIndicator: MoreIndicatorType.LastMessage);
            }
            else if (provider == ProviderType.KTC)
            {
                Dictionary<string, string> payload = new Dictionary<string, string>()
                {
                    { "version", "1.0" },
                    { "acquirerName", "KTC" },
                    { "transactionType", "CA" },
                    { "merchantId", "01" }
                };
                string jsonString = JsonConvert.SerializeObject(payload);

                byte[] bytes = KTCHelper.Instance.PackJson(jsonString);
                string hexMessage = EDCHelper.Instance.ByteArrayToHexString(bytes);
                return hexMessage;
            }
            return GenerateMessageStructure("D1", moreIndicator: MoreIndicatorType.LastMessage);
        }

        /// <summary>
        /// Only KBANK gets a frame (code IQ, no fields); for KTC the caller receives an empty
        /// string, so callers must treat an empty result as nothing to send.
        /// </summary>
        public string GetInquiryQRPaymentPayload(ProviderType provider)
        {
            if (provider == ProviderType.KBANK)
            {
                return GenerateMessageStructure("IQ", moreIndicator: MoreIndicatorType.LastMessage);
            }
            else if (provider == ProviderType.KTC)
            {
                return "";
            }
            return GenerateMessageStructure("IQ", moreIndicator: MoreIndicatorType.LastMessage);
        }

        /// <summary>
        /// Same shape as the inquiry builder with code CQ; KTC again yields an empty string.
        /// </summary>
        public string GetCancelQRPaymentPayload(ProviderType provider)
        {
            if (provider == ProviderType.KBANK)
            {
                return GenerateMessageStructure("CQ", moreIndicator: MoreIndicatorType.LastMessage);
            }
            else if (provider == ProviderType.KTC)
            {
                return "";
            }
            return GenerateMessageStructure("CQ", moreIndicator: MoreIndicatorType.LastMessage);
        }
        
        /// <summary>
        /// Returns the framed message plus the reference (created) and unique_id written into it,
        /// so the caller can later match replies or retrieve the transaction with
        /// GenerateRetrieveTransactionByUniqueID.
        /// </summary>
        public (string message, string created, string unique_id) GenerateSaleWalletPayloadForKBANK(WalletType walletType, double amount)
        {
            string amountIdentifier = AsciiToHexString("40");
            string amountLength = "0012";
            // N2 formatting follows the current culture; with ',' grouping and '.' decimals,
            // 1234.5 becomes "1,234.50", then "123450", then "000000123450". Amounts below
            // 10,000,000,000 fit the declared 12-digit length.
            string formatedAmount = string.Format("{0:N2}", amount);
            string amountWithoutComma = formatedAmount.Replace(".", "").Replace(",", "").PadLeft(12, '0');
            string amountValue = AsciiToHexString(amountWithoutComma);

            string walletTypeIdentifier = AsciiToHexString("A1");
            string walletTypeLength = "0002";
            // Produces "0" followed by the enum's integer, such as "03" for value 3, which fits
            // the declared length 0002 only for enum values 0 to 9.
            string walletTypeValue = AsciiToHexString(string.Format("0{0}", (int)walletType));

            string referenceIdentifier = AsciiToHexString("R1");
            string referenceLength = "0020";
            // Unix milliseconds, currently 13 digits, left-padded with zeros to the 20 characters
            // declared in the R1 length.
            string created = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString().PadLeft(20, '0');
            string referenceValue = AsciiToHexString(created);

            string uniqueIDIdentifier = AsciiToHexString("U1");
            string uniqueIDLength = "0020";
            // The 14-character UTC timestamp plus 6 Nanoid characters from a 64-symbol alphabet is
            // exactly 20 characters, so the PadLeft leaves it unchanged; the random suffix
            // separates ids made within the same second.
            string unique_id = (DateTime.UtcNow.ToString("yyyyMMddHHmmss") + Nanoid.Nanoid.Generate("_-0123456789abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ", 6)).PadLeft(20, '0');
            string uniqueIDValue = AsciiToHexString(unique_id);

            // Each field is type (ASCII as hex), then a 4-digit length in decimal byte count
            // written raw, then the value as hex, then 1C; the trailing 1C after the last field is
            // what ParseKBANKFieldData later drops along with ETX and LRC.
            string fieldData = (
                amountIdentifier + amountLength + amountValue + SEPARATOR +
                walletTypeIdentifier + walletTypeLength + walletTypeValue + SEPARATOR +
                referenceIdentifier + referenceLength + referenceValue + SEPARATOR +
                uniqueIDIdentifier + uniqueIDLength + uniqueIDValue + SEPARATOR);

            return (GenerateMessageStructure(
                "70",
                fieldData,
                moreIndicator: MoreIndicatorType.MoreMessage), created, unique_id);
        }

        /// <summary>
        /// KTC selects the payment method through the JSON paymentType rather than a transaction
        /// code: WL by default, QR for ThaiQRPayment, QC for QRCredit or the combined QR option.
        /// </summary>
        public (string message, string created, string unique_id) GenerateSaleWalletPayloadForKTC(WalletType walletType, double amount)
        {
            string paymentType = "WL";

            if (walletType == WalletType.ThaiQRPayment)
            {
                paymentType = "QR";
            }
            else if (walletType == WalletType.QRCredit || walletType == WalletType.ThaiQRPaymentAndQRCredit)
            {
                paymentType = "QC";
            }

            Dictionary<string, string> payload = new Dictionary<string, string>()
            {
                { "version", "1.0" },
                { "acquirerName", "KTC" },
                { "transactionType", "SALE" },
                { "paymentType", paymentType }
            };
            // Same culture-dependent 12-digit amount as the KBANK builder, but sent as a plain
            // JSON string rather than hex.
            string formatedAmount = string.Format("{0:N2}", amount);
            string amountWithoutComma = formatedAmount.Replace(".", "").Replace(",", "").PadLeft(12, '0');
            payload.Add("amount", amountWithoutComma);
            payload.Add("merchantId", "01");

            string jsonString = JsonConvert.SerializeObject(payload);

            byte[] bytes = KTCHelper.Instance.PackJson(jsonString);
            string hexMessage = EDCHelper.Instance.ByteArrayToHexString(bytes);

            // KTC requests carry no reference or unique id, so both extra tuple items are empty
            // strings.
            return (hexMessage, "", "");
        }

        /// <summary>
        /// Dispatches on provider; any value other than KTC is built in the KBANK format.
        /// </summary>
        public (string message, string created, string unique_id) GenerateSaleWalletPayload(WalletType walletType, double amount, ProviderType provider)
        {
            if (provider == ProviderType.KBANK)
            {
                return GenerateSaleWalletPayloadForKBANK(walletType, amount);
            }
            else if (provider == ProviderType.KTC)
            {
                return GenerateSaleWalletPayloadForKTC(walletType, amount);
            }
            return GenerateSaleWalletPayloadForKBANK(walletType, amount);
        }

        /// <summary>
        /// Same as the KBANK wallet sale without the A1 wallet field, and sent under transaction
        /// code 20 instead of 70.
        /// </summary>
        public (string message, string created, string unique_id) GenerateSaleCreditCardPayloadForKBANK(double amount)
        {
            string amountIdentifier = AsciiToHexString("40");
            string amountLength = "0012";
            string formatedAmount = string.Format("{0:N2}", amount);
            string amountWithoutComma = formatedAmount.Replace(".", "").Replace(",", "").PadLeft(12, '0');
            string amountValue = AsciiToHexString(amountWithoutComma);

            string referenceIdentifier = AsciiToHexString("R1");
            string referenceLength = "0020";
            string created = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString().PadLeft(20, '0');
            string referenceValue = AsciiToHexString(created);

            string uniqueIDIdentifier = AsciiToHexString("U1");
            string uniqueIDLength = "0020";
            string unique_id = (DateTime.UtcNow.ToString("yyyyMMddHHmmss") + Nanoid.Nanoid.Generate("_-0123456789abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ", 6)).PadLeft(20, '0');
            string uniqueIDValue = AsciiToHexString(unique_id);

            string fieldData = (
                amountIdentifier + amountLength + amountValue + SEPARATOR +
                referenceIdentifier + referenceLength + referenceValue + SEPARATOR +
                uniqueIDIdentifier + uniqueIDLength + uniqueIDValue + SEPARATOR);

            return (GenerateMessageStructure(
                "20",
                fieldData,
                moreIndicator: MoreIndicatorType.MoreMessage), created, unique_id);
        }

        /// <summary>
        /// Identical to the KTC wallet sale except paymentType is fixed to CR.
        /// </summary>
        public (string message, string created, string unique_id) GenerateSaleCreditCardPayloadForKTC(double amount)
        {
            Dictionary<string, string> payload = new Dictionary<string, string>()
            {
                { "version", "1.0" },
                { "acquirerName", "KTC" },
                { "transactionType", "SALE" },
                { "paymentType", "CR" }
            };
            string formatedAmount = string.Format("{0:N2}", amount);
            string amountWithoutComma = formatedAmount.Replace(".", "").Replace(",", "").PadLeft(12, '0');
            payload.Add("amount", amountWithoutComma);
            payload.Add("merchantId", "01");
            string jsonString = JsonConvert.SerializeObject(payload);

            byte[] bytes = KTCHelper.Instance.PackJson(jsonString);
            string hexMessage = EDCHelper.Instance.ByteArrayToHexString(bytes);

            return (hexMessage, "", "");
        }

        public (string message, string created, string unique_id) GenerateSaleCreditCardPayload(double amount, ProviderType provider)
        {
            if (provider == ProviderType.KBANK)
            {
                return GenerateSaleCreditCardPayloadForKBANK(amount);
            }
            else if (provider == ProviderType.KTC)
            {
                return GenerateSaleCreditCardPayloadForKTC(amount);
            }
            return GenerateSaleCreditCardPayloadForKBANK(amount);
        }

        /// <summary>
        /// traceNo and merchantId are passed through unchanged as JSON strings; the unique_id item
        /// is always empty for KTC.
        /// </summary>
        public (string message, string unique_id) GenerateVoidPayloadForKTC(string traceNo, string merchantId)
        {
            Dictionary<string, string> payload = new Dictionary<string, string>()
            {
                { "version", "1.0" },
                { "acquirerName", "KTC" },
                { "transactionType", "VOID" },
                { "traceNo", traceNo },
                { "merchantId", merchantId }
            };
            string jsonString = JsonConvert.SerializeObject(payload);

            byte[] bytes = KTCHelper.Instance.PackJson(jsonString);
            string hexMessage = EDCHelper.Instance.ByteArrayToHexString(bytes);

            return (hexMessage, "");
        }

        /// <summary>
        /// The trace number goes into invoice field 65 with a declared length of 6 bytes, so
        /// traceNo is expected to be six ASCII characters.
        /// </summary>
        public (string message, string unique_id) GenerateVoidPayloadForKBANK(string traceNo)
        {
            string invoiceIdentifier = AsciiToHexString("65");
            string invoiceLength = "0006";
            string invoiceValue = AsciiToHexString(traceNo);

            string uniqueIDIdentifier = AsciiToHexString("U1");
            string uniqueIDLength = "0020";
            // A fresh 20-character id is generated for the void itself, built the same way as in
            // the sale builders.
            string unique_id = (DateTime.UtcNow.ToString("yyyyMMddHHmmss") + Nanoid.Nanoid.Generate("_-0123456789abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ", 6)).PadLeft(20, '0');
            string uniqueIDValue = AsciiToHexString(unique_id);

            string fieldData = (
                invoiceIdentifier + invoiceLength + invoiceValue + SEPARATOR +
                uniqueIDIdentifier + uniqueIDLength + uniqueIDValue + SEPARATOR);

            return (GenerateMessageStructure(
                "26",
                fieldData,
                moreIndicator: MoreIndicatorType.MoreMessage), unique_id);
        }

        /// <summary>
        /// Only the KTC path uses merchantId; the KBANK path ignores it.
        /// </summary>
        public (string message, string unique_id) GenerateVoidPayload(string traceNo, string merchantId, ProviderType provider)
        {
            if (provider == ProviderType.KBANK)
            {
                return GenerateVoidPayloadForKBANK(traceNo);
            }
            else if (provider == ProviderType.KTC)
            {
                return GenerateVoidPayloadForKTC(traceNo, merchantId);
            }
            return GenerateVoidPayloadForKBANK(traceNo);
        }

        /// <summary>
        /// uniqueID should be the 20-character id returned by a KBANK sale builder, since the U1
        /// length is fixed at 0020 whatever is passed in.
        /// </summary>
        public string GenerateRetrieveTransactionByUniqueID(string uniqueID)
        {
            string uniqueIDIdentifier = AsciiToHexString("U1");
            string uniqueIDLength = "0020";
            string uniqueIDValue = AsciiToHexString(uniqueID);

            string fieldData = (
                uniqueIDIdentifier + uniqueIDLength + uniqueIDValue + SEPARATOR);

            return GenerateMessageStructure(
                "73",
                fieldData,
                moreIndicator: MoreIndicatorType.MoreMessage);
        }

        /// <summary>
        /// Frames a KBANK message as "02" + LLLL + transport header + presentation header + field
        /// data + "03" + LRC, all as uppercase hex text. fieldData must already be hex and end with
        /// 1C; null means a header-only frame.
        /// </summary>
        public string GenerateMessageStructure(string code, string fieldData = null, IndicatorType indicator = IndicatorType.Request, MoreIndicatorType moreIndicator = MoreIndicatorType.MoreMessage, string formatVersion = "1")
        {
            // GetLLLL counts bytes after LLLL up to the end of the field data; with no fields only
            // the 18 header bytes remain, hence the fixed 0018.
            string messageLength = fieldData != null ? GetLLLL(fieldData) : "0018";

            // Transport Header
            string transactionType = AsciiToHexString("60");
            // The destination and source are both the ASCII text 0000, so each becomes eight hex
            // characters; with the 2-byte type that makes 10 header bytes.
            string z1z2 = AsciiToHexString("0000");
            string y1y2 = AsciiToHexString("0000");
            string transportHeader = transactionType + z1z2 + y1y2;

            // Presentation Header
            string presentationFormat = AsciiToHexString(formatVersion);
            // Enum values are written as their decimal integer text, so they must be single digits
            // to keep each of these fields one byte long.
            string indicatorString = AsciiToHexString($"{(int)indicator}");
            string transactionCode = AsciiToHexString(code);
            string responseCode = AsciiToHexString("00");
            string moreIndicatorString = AsciiToHexString($"{(int)moreIndicator}");
            // Version 1 + indicator 1 + code 2 + response 2 + more 1 + separator 1 = 8 bytes,
            // which with the 10-byte transport header gives the 18 that GetLLLL adds.
            string presentationHeader = presentationFormat + indicatorString + transactionCode + responseCode + moreIndicatorString + SEPARATOR;

            // Payload
            string payload = fieldData == null ? (transportHeader + presentationHeader) : (transportHeader + presentationHeader + fieldData);
            // The LRC covers every byte after STX up to and including ETX; leaving out the length
            // or ETX would give a checksum the terminal rejects.
            string lrc = this.GetXORChecksum(messageLength + payload + "03");

            return "02" + messageLength + payload + "03" + lrc;
        }

        /// <summary>
        /// Maps KTC's textual transaction and payment types onto the KBANK-style codes 70, 20, D1
        /// and 26 so the reply handling can share the card-type rule for code 20. A SALE with no
        /// paymentType counts as a wallet sale only when the card label starts with QR, ignoring
        /// case.
        /// </summary>
        public string GetTransactionCodeForKTC(string transactionType, string paymentType, string cardLabel = null)
        {
            switch (transactionType)
            {
                case "SALE":
                    if (string.IsNullOrWhiteSpace(paymentType) && !string.IsNullOrWhiteSpace(cardLabel) && cardLabel.StartsWith("QR", StringComparison.OrdinalIgnoreCase))
                    {
                        return "70";
                    }
                    // Any unlisted paymentType, including null, falls to the card sale code 20.
                    switch (paymentType)
                    {
                        case "WL":
                        case "QR":
                            return "70";
                        case "CR":
                        case "QC":
                        default:
                            return "20";
                    }
                case "CA":
                    return "D1";
                // VOID and every unrecognized transaction type map to 26.
                case "VOID":
                default:
                    return "26";
            }
        }

        public EDCResponse GetResponseMessageForKTC(EDCDataReceived payload)
        {
            // A frame that fails the checksum never reaches JSON parsing and comes back with
            // success false and only a message.
            if (KTCHelper.Instance.isVerifyCheckSum(payload.bytes))
            {
                // Skips the first two hex characters and leaves off the last nine, then turns the
                // rest into text for the JSON parser.
                string payloadText = payload.hexString.Substring(2, payload.hexString.Length - 1 - 10);
                string jsonString = HexStringToAscii(payloadText);
                // Thanks to the handled-error settings, this yields null or a partly filled
                // EDCData instead of throwing on bad members.
                EDCData edcData = JsonConvert.DeserializeObject<EDCData>(jsonString, _serializerSettings);
                // A reply with no transaction_type is treated as empty regardless of its response
                // code.
                if (edcData == null || string.IsNullOrWhiteSpace(edcData.transaction_type))
                {
                    return new EDCResponse()
                    {
                        message = StringExtenstions.Translate("EDCEmptyResponse"),
                    };
                }
                else
                {
                    // Order matters: the CA, TO and NA transaction types are reported before any
                    // response-code check, then codes 05 and 91 get fixed Thai messages, then any
                    // code other than 00 or 0 (or a missing one) fails with the terminal's own
                    // text or the translated empty-response message.
                    if (edcData.transaction_type.Equals("CA"))
                    {
                        return new EDCResponse()
                        {
                            responseCode = edcData.response_code,
                            transactionCode = edcData.transaction_type,
                            responseText = edcData.response_text,
                            message = StringExtenstions.Translate("EDCTransactionIsDeclined"),
                        };
                    }
                    else if (edcData.transaction_type.Equals("TO"))
                    {
                        return new EDCResponse()
                        {
                            responseCode = edcData.response_code,
                            transactionCode = edcData.transaction_type,
                            responseText = edcData.response_text,
                            message = "ธุระกรรมนี้ หมดเวลาเชื่อมต่อ",
                        };
                    }
                    else if (edcData.transaction_type.Equals("NA"))
                    {
                        return new EDCResponse()
                        {
                            responseCode = edcData.response_code,
                            transactionCode = edcData.transaction_type,
                            responseText = edcData.response_text,
                            message = "เครื่อง EDC ไม่พร้อมใช้งาน",
                        };
                    }
                    else if (string.Equals(edcData.response_code, "05"))
                    {
                        return new EDCResponse()
                        {
                            responseCode = edcData.response_code,
                            transactionCode = edcData.transaction_type,
                            responseText = edcData.response_text,
                            message = "ธุระกรรมนี้ ไม่ถูกอนุมัติ",
                        };
                    }
                    else if (string.Equals(edcData.response_code, "91"))
                    {
                        return new EDCResponse()
                        {
                            responseCode = edcData.response_code,
                            transactionCode = edcData.transaction_type,
                            responseText = edcData.response_text,
                            message = "เครื่อง EDC ไม่ตอบสนอง",
                        };
                    }
                    else if (edcData.response_code == null || (!edcData.response_code.Equals("00") && !edcData.response_code.Equals("0")))
                    {
                        return new EDCResponse()
                        {
                            responseCode = edcData.response_code,
                            transactionCode = edcData.transaction_type,
                            responseText = edcData.response_text,
                            message = string.IsNullOrWhiteSpace(edcData.response_text) ? StringExtenstions.Translate("EDCEmptyResponse") : edcData.response_text,
                        };
                    }
                    else
                    {
                        // Only this branch sets success true and attaches the parsed data.
                        DateTime parsedPaymentDate;
                        // Accepts both two-digit and four-digit years. If parsing fails, the current
                        // UTC time is used, so approved replies always carry a timestamp.
                        if (DateTime.TryParseExact(edcData.date + " " + edcData.time, new string[] { "yyMMdd HHmmss", "yyyyMMdd HHmmss" }, new CultureInfo("en-US"), DateTimeStyles.None, out parsedPaymentDate))
                        {
                            // TryParseExact with DateTimeStyles.None gives an Unspecified kind, so
                            // ToUniversalTime treats the terminal time as the host's local time
                            // before converting.
                            edcData.timestamp = parsedPaymentDate.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", new CultureInfo("en-US"));
                        }
                        else
                        {
                            edcData.timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", new CultureInfo("en-US"));
                        }
                        // card_issuer_name is passed as the card label, so a blank paymentType
                        // with a QR-prefixed issuer name is handled as a wallet sale and skips
                        // card typing.
                        string transactionCode = GetTransactionCodeForKTC(edcData.transaction_type, edcData.payment_type, edcData.card_issuer_name);
                        if (transactionCode.Equals("20"))
                        {
                            if (!string.IsNullOrWhiteSpace(edcData.account_number))
                            {
                                // Masked digits X or x become 0 so the prefix and length patterns
                                // in GetCardType can still match a masked account number.
                                edcData.card_issuer_type = EDCHelper.Instance.GetCardType(edcData.account_number.Replace('X', '0').Replace('x', '0'));
                            }
                        }
                        return new EDCResponse()
                        {
                            success = true,
                            responseCode = edcData.response_code,
                            transactionCode = edcData.transaction_type,
                            responseText = edcData.response_text,
                            data = edcData,
                        };

                    }
                }
            }
            else
            {
                return new EDCResponse()
                {
                    message = "Checksum not match.",
                };
            }
        }

        /// <summary>
        /// Reads a KBANK reply hex string by fixed offsets: indicator at 28, transaction code at 30
        /// to 34, response code at 34 to 38. 42 hex characters is the shortest length that covers
        /// STX through the presentation header's separator.
        /// </summary>
        public EDCResponse GetResponseMessageForKBANK(string result, bool parseFieldDataWhenDeclined = false)
        {
            if (string.IsNullOrWhiteSpace(result) || result.Length < 42)
            {
                return new EDCResponse()
                {
                    message = "Not response message",
                };
            }
            string indicator = EDCHelper.Instance.HexStringToAscii(result.Substring(28, 2));
            // Anything that is not a Response, such as an echoed request, is rejected with the
            // same message as a too-short input.
            if (!indicator.Equals("" + (int)IndicatorType.Response))
            {
                return new EDCResponse()
                {
                    message = "Not response message",
                };
            }
            string transactionCode = EDCHelper.Instance.HexStringToAscii(result.Substring(30, 4));
            string responseCode = EDCHelper.Instance.HexStringToAscii(result.Substring(34, 4));
            EDCResponse edcResponse = new EDCResponse()
            {
                transactionCode = transactionCode,
                responseCode = responseCode,
            };
            // ND is a decline; its field data is parsed only when the caller asks for it, and
            // success stays false either way.
            if (responseCode.Equals("ND"))
            {
                edcResponse.message = StringExtenstions.Translate("EDCTransactionIsDeclined");
                if (parseFieldDataWhenDeclined)
                {
                    EDCData declinedData = this.ParseKBANKFieldData(result, transactionCode);
                    edcResponse.data = declinedData;
                    edcResponse.responseText = declinedData?.status;
                }
                return edcResponse;
            }
            else if (responseCode.Equals("NB"))
            {
                edcResponse.message = "The batch is empty when doing settlement.";
                return edcResponse;
            }
            else if (!responseCode.Equals("00"))
            {
                edcResponse.message = "ธุรกรรมนี้ถูกปฏิเสธ (" + responseCode + ")";
                return edcResponse;
            }

            edcResponse.success = true;
            // A 00 reply with no field area gives null data but still counts as a success, so
            // callers must check data before use.
            edcResponse.data = this.ParseKBANKFieldData(result, transactionCode);
            if (edcResponse.data == null) {
                return edcResponse;
            }
            edcResponse.responseText = edcResponse.data.status;
            return edcResponse;
        }

        /// <summary>
        /// Field data starts at hex offset 42 (STX 2 + LLLL 4 + transport 20 + presentation 14 +
        /// separator 2); the length leaves off six characters, which in the layout
        /// GenerateMessageStructure builds are the closing 1C, the ETX 03 and the LRC.
        /// </summary>
        private EDCData ParseKBANKFieldData(string result, string transactionCode)
        {
            if (result.Length - 42 - 6 <= 0)
            {
                return null;
            }
            string fieldData = result.Substring(42, result.Length - 42 - 6);
            // Lowercasing first lets the split on "1c" match either case of the separator; the
            // empty piece after the last separator is skipped by the length check below.
            string[] fieldDataArray = fieldData.ToLower().Split(new string[] { "1c" }, StringSplitOptions.None);
            EDCData data = new EDCData();
            Weakly.EnumerableHelper.ForEach(fieldDataArray, fieldDataHex =>
            {
                // Eight hex characters is the minimum for a 2-byte type plus a 4-digit length;
                // shorter pieces are ignored.
                if (fieldDataHex.Length < 8) { return; }
                string fieldType = EDCHelper.Instance.HexStringToAscii(fieldDataHex.Substring(0, 4));
                string key = EDCHelper.Instance.GetFieldKey(fieldType);
                // The length is read as decimal digits from the raw hex text, so "0012" means 12
                // bytes, or 24 hex characters of value.
                if (!int.TryParse(fieldDataHex.Substring(4, 4), out int length))
                {
                    return;
                }
                length *= 2; // unit: 2, It's converted from Hex to Assci text. (4 = 8/2);
                // A segment shorter than its declared length is skipped rather than truncated, so
                // one damaged field does not stop the others from being read.
                if (length > 0 && fieldDataHex.Length < 8 + length) { return; }
                string value = length > 0 ? fieldDataHex.Substring(8, length) : "";
                string text = EDCHelper.Instance.HexStringToAscii(value);
                if (!string.IsNullOrWhiteSpace(key))
                {
                    // Reflection looks up the mapped name on EDCData; a missing property is
                    // skipped via ?. and values are trimmed of the padding the terminal adds.
                    data.GetType().GetProperty(key)?.SetValue(data, text.Trim());
                }
            });
            DateTime parsedPaymentDate;
            // Only the two-digit-year form is accepted here, and an unparsable date leaves
            // timestamp unset, unlike the KTC path, which falls back to the current time.
            if (DateTime.TryParseExact(data.date + " " + data.time, "yyMMdd HHmmss", new CultureInfo("en-US"), DateTimeStyles.None, out parsedPaymentDate))
            {
                data.timestamp = parsedPaymentDate.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", new CultureInfo("en-US"));
            }
            if (transactionCode.Equals("20"))
            {
                if (data.account_number != null)
                {
                    // KBANK masks digits with '*', which is replaced by 0 so the card patterns can
                    // match.
                    data.card_issuer_type = EDCHelper.Instance.GetCardType(data.account_number.Replace('*', '0'));
                }
            }
            return data;
        }

        /// <summary>
        /// The KBANK path reads only the hex string, while KTC also needs the raw bytes for its
        /// checksum; parseFieldDataWhenDeclined only affects KBANK.
        /// </summary>
        public EDCResponse GetResponseMessage(EDCDataReceived payload, ProviderType provider, bool parseFieldDataWhenDeclined = false)
        {
            if (provider == ProviderType.KBANK)
            {
                return GetResponseMessageForKBANK(payload.hexString, parseFieldDataWhenDeclined);
            }
            else if (provider == ProviderType.KTC)
            {
                return GetResponseMessageForKTC(payload);
            }
            return GetResponseMessageForKBANK(payload.hexString, parseFieldDataWhenDeclined);
        }

        /// <summary>
        /// Utilities
        /// </summary>
        private string GetLLLL(string fieldData)
        {
            // Byte count of the field data plus the 18 header bytes, written as decimal digits and
            // left-padded to four; 40 hex characters of field data give 20 + 18 = 38, so "0038".
            return $"{((fieldData.Length / 2) + 18)}".PadLeft(4, '0');
        }

        /// <summary>
        /// XORs every byte of the hex input and returns two uppercase hex digits; for "0102" it
        /// gives 01 ^ 02 = "03". Odd-length input throws from HexStringToByteArray.
        /// </summary>
        public string GetXORChecksum(string hexString)
        {
            byte[] bytes = HexStringToByteArray(hexString);
            byte xor = 0;
            for (int i = 0; i < bytes.Length; i++)
            {
                xor = (byte)(xor ^ bytes[i]);
            }

            return xor.ToString("X2");
        }

        /// <summary>
        /// Returns null for unknown types, which callers use to skip the reflection step or to show
        /// the raw type instead.
        /// </summary>
        public string GetFieldKey(string fieldType)
        {
            if (!fieldTypeDefinition.ContainsKey(fieldType))
            {
                return null;
            }
            return fieldTypeDefinition[fieldType];
        }

   

        /// <summary>
        /// Reads back a KBANK sale frame into its transaction code and known fields; any exception,
        /// such as from a string too short for the fixed offsets, yields code "", amount 0,
        /// ThaiQRPayment, and empty reference and id.
        /// </summary>
        public (string message, double amount, WalletType walletType, string reference, string unique_id) DecodeSaleWalletPayloadForKBANK(string hexPayload)
        {
            try
            {
                string message = HexStringToAscii(hexPayload.Substring(30, 4));
                // Only ETX and LRC are cut here, so the final 1C stays and produces an empty
                // segment that ParseKBANKFields skips.
                string fieldDataHex = hexPayload.Substring(42, hexPayload.Length - 42 - 4);
                var fields = ParseKBANKFields(fieldDataHex);
                double amount = 0;
                WalletType walletType = WalletType.ThaiQRPayment;
                string reference = "";
                string uniqueId = "";

                foreach (var (fieldType, fieldValue) in fields)
                {
                    switch (fieldType)
                    {
                        case "40":
                            double amountRaw;
                            // A failed parse leaves amountRaw at 0, and the value is in
                            // hundredths, so "000000123450" gives 1234.50.
                            Double.TryParse(fieldValue, out amountRaw);
                            amount = amountRaw / 100.0;
                            break;
                        case "A1":
                            // Any integer is cast without range checks, so an unknown wallet code
                            // becomes an undefined WalletType value rather than the default.
                            if (int.TryParse(fieldValue, out int walletIndex))
                            {
                                walletType = (WalletType)walletIndex;
                            }
                            break;
                        case "R1":
                            // Strips the zero padding added to the millisecond reference; an
                            // all-zero reference becomes an empty string.
                            reference = fieldValue.TrimStart('0');
                            break;
                        case "U1":
                            uniqueId = fieldValue;
                            break;
                    }
                }

                return (message, amount, walletType, reference, uniqueId);
            }
            catch (Exception)
            {
                return ("", 0, WalletType.ThaiQRPayment, "", "");
            }
        }

        /// <summary>
        /// Parse KBANK field data area into a list of (fieldType, fieldValue) pairs.
        /// </summary>
        private List<(string fieldType, string fieldValue)> ParseKBANKFields(string fieldDataHex)
        {
            var fields = new List<(string fieldType, string fieldValue)>();
            string[] fieldSegments = fieldDataHex.ToLower().Split(new string[] { "1c" }, StringSplitOptions.None);

            foreach (string fieldDataHex2 in fieldSegments)
            {
                if (fieldDataHex2.Length < 8) { continue; }
                string fieldType = HexStringToAscii(fieldDataHex2.Substring(0, 4));
                if (!int.TryParse(fieldDataHex2.Substring(4, 4), out int length))
                {
                    continue;
                }
                length *= 2; // unit: 2, It's converted from Hex to Ascii text. (4 = 8/2);
                if (length > 0 && fieldDataHex2.Length < 8 + length) { continue; }
                string value = length > 0 ? fieldDataHex2.Substring(8, length) : "";
                string text = HexStringToAscii(value);

                fields.Add((fieldType, text));
            }

            return fields;
        }

        /// <summary>
        /// Picks the decoder from the first two bytes: STX followed by 7B goes to the KTC decoder,
        /// and everything else, including input without a leading 02, is decoded as KBANK.
        /// </summary>
        public string DecodePayload(string hexPayload)
        {
            if (string.IsNullOrWhiteSpace(hexPayload))
            {
                return "Payload is empty.";
            }
            hexPayload = hexPayload.Trim();
            // KTC payloads carry JSON, so the byte after STX is 7B ('{')
            if (hexPayload.Length >= 4 && hexPayload.StartsWith("02", StringComparison.OrdinalIgnoreCase))
            {
                string byte2 = hexPayload.Substring(2, 2);
                if (byte2.Equals("7B", StringComparison.OrdinalIgnoreCase))
                {
                    return DecodeKTCPayload(hexPayload);
                }
            }
            return DecodeKBANKPayload(hexPayload);
        }

        /// <summary>
        /// Assumes the layout STX, JSON, an 8-hex-character checksum and a 2-character ETX; any
        /// exception from slicing or conversion is returned as an "Error:" string rather than
        /// thrown.
        /// </summary>
        public string DecodeKTCPayload(string hexPayload)
        {
            if (string.IsNullOrWhiteSpace(hexPayload))
            {
                return "Payload is empty.";
            }
            try
            {
                hexPayload = hexPayload.Trim();
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                // STX
                string stx = hexPayload.Substring(0, 2);
                // The STX is echoed as found and not checked.
                sb.AppendLine("[STX] " + stx);
                sb.AppendLine("[Provider] KTC");
                // ETX (last 2 chars)
                string etx = hexPayload.Substring(hexPayload.Length - 2, 2);
                // Checksum (4 bytes = 8 hex chars before ETX)
                string checkSumHex = hexPayload.Substring(hexPayload.Length - 10, 8);
                // JSON payload (from after STX to before checksum)
                string jsonHex = hexPayload.Substring(2, hexPayload.Length - 2 - 8 - 2);
                // The JSON slice stops before the checksum, unlike GetResponseMessageForKTC, which
                // slices by its own offsets.
                string jsonAscii = HexStringToAscii(jsonHex);

                sb.AppendLine("[JSON Payload]");
                try
                {
                    // Deserializing to a string dictionary fails on nested objects or arrays; the
                    // catch then prints the raw JSON text instead.
                    var payload = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(jsonAscii);
                    if (payload != null)
                    {
                        foreach (var kvp in payload)
                        {
                            string key = kvp.Key;
                            string val = kvp.Value;
                            double amountVal;
                            // Only a 12-character numeric amount gets the Baht rendering, in
                            // hundredths, so "000000012550" shows as 125.50.
                            if (key == "amount" && val.Length == 12 && double.TryParse(val, out amountVal))
                            {
                                sb.AppendLine($"  {key}: {val} ({amountVal / 100.0:N2} Baht)");
                            }
                            else if (key == "paymentType")
                            {
                                string wallet = "";
                                switch (val)
                                {
                                    case "CR": wallet = "Credit Card"; break;
                                    case "WL": wallet = "Wallet"; break;
                                    case "QR": wallet = "QR Code"; break;
                                    case "QC": wallet = "QR Credit"; break;
                                }
                                // Unknown payment types are printed without a label.
                                sb.AppendLine($"  {key}: {val}" + (wallet.Length > 0 ? $" ({wallet})" : ""));
                            }
                            else
                            {
                                sb.AppendLine($"  {key}: {val}");
                            }
                        }
                    }
                    else
                    {
                        sb.AppendLine("  " + jsonAscii);
                    }
                }
                catch (Exception)
                {
                    sb.AppendLine("  " + jsonAscii);
                }

                // verify checksum
                byte[] bytes = HexStringToByteArray(hexPayload);
                // Checks the whole frame, so the Valid/Invalid result is shown alongside the
                // checksum text sliced above.
                bool isChecksumValid = KTCHelper.Instance.isVerifyCheckSum(bytes);
                sb.AppendLine($"[Checksum] {checkSumHex} {(isChecksumValid ? "(Valid)" : "(Invalid)")}");
                sb.AppendLine($"[ETX] {etx}");

                return sb.ToString();
            }
            catch (Exception ex)
            {
                return $"Error: {ex.Message}";
            }
        }

        /// <summary>
        /// Lays out a KBANK frame field by field at the same fixed offsets
        /// GetResponseMessageForKBANK uses; input under 42 hex characters is reported instead of
        /// parsed.
        /// </summary>
        public string DecodeKBANKPayload(string hexPayload)
        {
            if (string.IsNullOrWhiteSpace(hexPayload))
            {
                return "Payload is empty.";
            }
            try
            {
                hexPayload = hexPayload.Trim();
                if (hexPayload.Length < 42)
                {
                    return $"Payload too short ({hexPayload.Length} chars, minimum 42).";
                }

                System.Text.StringBuilder sb = new System.Text.StringBuilder();

                // STX (1 byte = 2 hex chars)
                string stx = hexPayload.Substring(0, 2);
                sb.AppendLine($"[STX] {stx}");
                sb.AppendLine($"[Provider] KBANK");

                // Message Length (LLLL) - 2 bytes = 4 hex chars
                string llll = hexPayload.Substring(2, 4);
                // LLLL is read as decimal digits from the hex text, matching how GetLLLL writes
                // it; a non-numeric value shows as 0.
                int messageLength;
                int.TryParse(llll, out messageLength);
                sb.AppendLine($"[LLLL] {llll} (Message Length: {messageLength} bytes)");

                // Transport Header: transaction type (2 bytes) + destination (4 bytes) + source (4 bytes) = 20 hex chars
                string txType = HexStringToAscii(hexPayload.Substring(6, 4));
                // Destination and source are shown as ASCII; frames from GenerateMessageStructure
                // hold 0000 in both.
                string destination = HexStringToAscii(hexPayload.Substring(10, 8));
                string source = HexStringToAscii(hexPayload.Substring(18, 8));
                sb.AppendLine($"[Transport Header] Type: {txType}, Dest: {destination}, Source: {source}");

                // Presentation Header: vv(2) + i(2) + tt(4) + rr(4) + m(2) = 14 hex chars, starts at position 26
                string version = HexStringToAscii(hexPayload.Substring(26, 2));
                string indicatorHex = HexStringToAscii(hexPayload.Substring(28, 2));
                string indicator = indicatorDefinition.ContainsKey(indicatorHex) ? indicatorDefinition[indicatorHex] : "Unknown";
                string transactionCode = HexStringToAscii(hexPayload.Substring(30, 4));
                string transactionName = transactionCodeDefinition.ContainsKey(transactionCode) ? transactionCodeDefinition[transactionCode] : "Unknown";
                string responseCode = HexStringToAscii(hexPayload.Substring(34, 4));
                string more = HexStringToAscii(hexPayload.Substring(38, 2));
                // Any value other than "0" is shown as More Message.
                string moreText = more == "0" ? "Last Message" : "More Message";

                sb.AppendLine($"[Presentation Header]");
                sb.AppendLine($"  Version: {version}");
                sb.AppendLine($"  Indicator: {indicatorHex} ({indicator})");
                sb.AppendLine($"  Transaction Code: {transactionCode} ({transactionName})");
                sb.AppendLine($"  Response Code: {responseCode}");
                sb.AppendLine($"  More: {more} ({moreText})");

                // Last byte = 2 hex chars is the LRC checksum (XOR of the bytes after STX)
                // ETX (1 byte) is the last byte BEFORE LRC, not the last byte of payload
                string etxHex = hexPayload.Substring(hexPayload.Length - 4, 2);
                // The LRC is recomputed as GenerateMessageStructure does, over LLLL through ETX,
                // and compared ignoring case, so a mismatch still prints along with the expected
                // value.
                string lrcHex = hexPayload.Substring(hexPayload.Length - 2, 2);
                string expectedLrc = GetXORChecksum(hexPayload.Substring(2, hexPayload.Length - 2 - 2 - 2) + etxHex);
                bool isLrcValid = lrcHex.Equals(expectedLrc, StringComparison.OrdinalIgnoreCase);

                // Field Data (from position 42 to end - 4 = ETX position)
                // fieldDataEnd = hexPayload.Length - 42 - 4 where 4 = 2 (ETX) + 2 (LRC)
                if (hexPayload.Length - 42 - 4 > 0)
                {
                    // Field data runs from offset 42 up to ETX, leaving the final 1C in place,
                    // where it becomes an empty segment that the parser skips.
                    string fieldDataHex = hexPayload.Substring(42, hexPayload.Length - 42 - 4);
                    var fields = ParseKBANKFields(fieldDataHex);

                    sb.AppendLine($"[Field Data]");
                    int idx = 1;
                    foreach (var (fieldType, fieldValue) in fields)
                    {
                        string key = GetFieldKey(fieldType);
                        string keyName = !string.IsNullOrWhiteSpace(key) ? key : fieldType;

                        // Add human-readable labels for known fields
                        if (fieldType == "40" && fieldValue.Length > 0)
                        {
                            double amountVal;
                            if (double.TryParse(fieldValue, out amountVal))
                            {
                                sb.AppendLine($"  #{idx} [{keyName}] {fieldValue} ({amountVal / 100.0:N2} Baht)");
                            }
                            else
                            {
                                sb.AppendLine($"  #{idx} [{keyName}] {fieldValue}");
                            }
                        }
                        else if (fieldType == "A1")
                        {
                            // Wallet codes use the same two-digit keys the sale builder writes; an
                            // unknown code is repeated as its own label.
                            string wallet = walletTypeDefinition.ContainsKey(fieldValue) ? walletTypeDefinition[fieldValue] : fieldValue;
                            sb.AppendLine($"  #{idx} [{keyName}] {fieldValue} ({wallet})");
                        }
                        else
                        {
                            sb.AppendLine($"  #{idx} [{keyName}] {fieldValue}");
                        }

                        idx++;
                    }
                }
                else
                {
                    sb.AppendLine($"[Field Data] (none)");
                }

                sb.AppendLine($"[ETX] {etxHex}");
                sb.AppendLine($"[LRC] {lrcHex} {(isLrcValid ? "(Valid)" : $"(Invalid, expected: {expectedLrc})")}");

                return sb.ToString();
            }
            catch (Exception ex)
            {
                return $"Error: {ex.Message}";
            }
        }

        /// <summary>
        /// Returns the key of the first pattern that matches in the dictionary's enumeration order,
        /// or "unknown". Patterns overlap, so order decides: a 16-digit number starting 4026
        /// matches both electron and visa, while 4111111111111111 matches only visa. The input must
        /// be digits only, which is why callers replace masking characters with 0 first.
        /// </summary>
        public string GetCardType(string number)
        {
            Dictionary<string, string> cards = new Dictionary<string, string>()
            {
                { "electron", "^(4026|417500|4405|4508|4844|4913|4917)\\d+$" },
                { "maestro", "^(5018|5020|5038|5612|5893|6304|6759|6761|6762|6763|0604|6390)\\d+$" },
                { "dankort", "^(5019)\\d+$" },
                { "interpayment", "^(636)\\d+$" },
                { "unionpay", "^(62|88)\\d+$" },
                { "visa", "^4[0-9]{12}(?:[0-9]{3})?$" },
                { "mastercard", "^(5[1-5][0-9]{14}|2(22[1-9][0-9]{12}|2[3-9][0-9]{13}|[3-6][0-9]{14}|7[0-1][0-9]{13}|720[0-9]{12}))$" },
                { "americanexpress", "^3[47][0-9]{13}$" },
                { "diners", "^3(?:0[0-5]|[68][0-9])[0-9]{11}$" },
                { "discover", "^6(?:011|5[0-9]{2})[0-9]{12}$" },
                { "jcb", "^(?:2131|1800|35\\d{3})\\d{11}$" }
            };
            foreach (KeyValuePair<string, string> card in cards)
            {
                // Each call rebuilds the dictionary and runs the static Regex.IsMatch, which uses
                // the library's regex cache.
                if (Regex.IsMatch(number, card.Value))
                {
                    return card.Key;
                }
            }

            return "unknown";
        }



        /// <summary>
        /// Takes every even offset and converts that pair with base 16, so "0A1C" becomes { 0x0A,
        /// 0x1C }; an odd-length string throws at its last character, and non-hex text throws a
        /// FormatException.
        /// </summary>
        public byte[] HexStringToByteArray(string hexString)
        {
            return Enumerable.Range(0, hexString.Length)
                            .Where(x => x % 2 == 0)
                            .Select(x => Convert.ToByte(hexString.Substring(x, 2), 16))
                            .ToArray();
        }

        public string ByteArrayToHexString(byte[] bytes, bool isLittleEndian = false)
        {
            // BitConverter writes uppercase pairs joined by dashes, which are removed;
            // isLittleEndian reverses the byte order first.
            return BitConverter.ToString(isLittleEndian ? bytes.Reverse().ToArray() : bytes).Replace("-", string.Empty);
        }

        public string AsciiToHexString(string value)
        {
            // Each character becomes its code in uppercase hex with no zero padding, so "40" gives
            // "3430"; only codes from 0x10 to 0xFF give the two digits per byte the frame layout
            // relies on.
            return value.ToCharArray().Aggregate("", (prev, curr) => prev + string.Format("{0:X}", Convert.ToInt32(curr)));
        }

        public string HexStringToAscii(string hexString)
        {
            if (string.IsNullOrWhiteSpace(hexString))
            {
                return "";
            }
            // Each pair becomes one character from its code point; an odd trailing character is
            // ignored, and empty or whitespace input gives "".
            return Enumerable.Range(0, hexString.Length / 2).Select(i => Convert.ToInt32(hexString.Substring(i * 2, 2), 16)).Aggregate("", (s, i) => s + Char.ConvertFromUtf32(i));
        }
    }

}
