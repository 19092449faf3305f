using System;
using System.Globalization;
using System.Text;
using solbeto.EDCLib.Helper;
using solbeto.EDCLib.Model;
using solbeto.EDCLib.Model.Enum;
using solbeto.EDCLib.Services;
using Xunit;

namespace OBLAREX.Tests
{
    public class EdcFramingTests
    {
        private static readonly EDCHelper Edc = EDCHelper.Instance;

        /// <summary>
        /// A field is its type as hex ASCII, then the value's character count as four digits, then
        /// the value as hex ASCII, then 1C. For example, Field("01", "123456") gives "3031" +
        /// "0006" + "313233343536" + "1C".
        /// </summary>
        private static string Field(string type, string value)
            => Edc.AsciiToHexString(type) + value.Length.ToString("D4") + Edc.AsciiToHexString(value) + "1C";

        [Fact]
        public void KbankFrame_HasLengthHeaderAndXorChecksum()
        {
            string frame = Edc.GetCommunicationTestPayload(ProviderType.KBANK);
            // The frame opens with 02 and then the length header "0018".
            Assert.StartsWith("02" + "0018", frame);
            Assert.Equal("60", Edc.HexStringToAscii(frame.Substring(6, 4)));
            // The four hex characters at offset 30 decode to the frame's two-character code. The
            // retrieve test reads the same offset.
            Assert.Equal("D0", Edc.HexStringToAscii(frame.Substring(30, 4)));
            // The checksum covers everything after the leading 02 and before the last two
            // characters. For example, the XOR of 01 and 02 is 03.
            string body = frame.Substring(2, frame.Length - 4);
            Assert.Equal(Edc.GetXORChecksum(body), frame.Substring(frame.Length - 2));
            Assert.Equal("03", Edc.GetXORChecksum("0102"));
        }

        [Fact]
        public void KbankResponse_ApprovedParsesFieldsAndCardType()
        {
            // "ZZ" is a field type the parser does not know, so it has to be skipped without
            // failing the reply. The masked 4111 card number has to map to "visa".
            string fields = Field("01", "123456") + Field("02", "APPROVED") + Field("30", "4111********1111")
                + Field("03", "260310") + Field("04", "143000") + Field("ZZ", "x");
            // Only a frame marked IndicatorType.Response is accepted as a reply.
            string reply = Edc.GenerateMessageStructure("20", fields, IndicatorType.Response);

            var response = Edc.GetResponseMessageForKBANK(reply);
            Assert.True(response.success);
            Assert.Equal("20", response.transactionCode);
            // No field carries "00", so the response code is read from the header.
            Assert.Equal("00", response.responseCode);
            Assert.Equal("APPROVED", response.responseText);
            Assert.Equal("123456", response.data.approval_code);
            Assert.Equal("visa", response.data.card_issuer_type);
            // The terminal's local time goes out as UTC with milliseconds.
            string utc = new DateTime(2026, 3, 10, 14, 30, 0, DateTimeKind.Local).ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
            Assert.Equal(utc, response.data.timestamp);
        }

        [Fact]
        public void KbankResponse_RejectsRequestsShortRepliesAndErrorCodes()
        {
            // The same fields without the Response indicator make a request, so the parse fails.
            Assert.False(Edc.GetResponseMessageForKBANK(Edc.GenerateMessageStructure("20", Field("01", "1"))).success);
            // "0200" is too short to hold a header.
            Assert.Equal("Not response message", Edc.GetResponseMessageForKBANK("0200").message);
            string header = Edc.GenerateMessageStructure("20", null, IndicatorType.Response);
            // Hex characters 34 to 37 of the header hold the response code. Swapping in "NB" must
            // give responseCode "NB" and success false.
            string nb = header.Substring(0, 34) + Edc.AsciiToHexString("NB") + header.Substring(38);
            var batchEmpty = Edc.GetResponseMessageForKBANK(nb);
            Assert.False(batchEmpty.success);
            Assert.Equal("NB", batchEmpty.responseCode);
            string rejected = header.Substring(0, 34) + Edc.AsciiToHexString("12") + header.Substring(38);
            // Any other code is reported in the message inside parentheses.
            Assert.Contains("(12)", Edc.GetResponseMessageForKBANK(rejected).message);
        }

        [Fact]
        public void KtcResponse_ChecksumMismatchAndTransactionCodes()
        {
            byte[] frame = KTCHelper.Instance.PackJson("{\"transaction_type\":\"SALE\",\"response_code\":\"00\"}");
            // Flipping one bit of a payload byte must break the checksum.
            frame[3] ^= 0x01;
            var bad = Edc.GetResponseMessage(new EDCDataReceived { bytes = frame, hexString = Edc.ByteArrayToHexString(frame) }, ProviderType.KTC);
            Assert.False(bad.success);
            Assert.Equal("Checksum not match.", bad.message);
            // A "qr pay" third argument, or wallet type "WL", turns a SALE into code 70. "QC"
            // keeps it at 20.
            Assert.Equal("70", Edc.GetTransactionCodeForKTC("SALE", null, "qr pay"));
            Assert.Equal("70", Edc.GetTransactionCodeForKTC("SALE", "WL"));
            Assert.Equal("20", Edc.GetTransactionCodeForKTC("SALE", "QC"));
            Assert.Equal("D1", Edc.GetTransactionCodeForKTC("CA", null));
            Assert.Equal("26", Edc.GetTransactionCodeForKTC("SETTLE", null));
        }

        [Fact]
        public void RetrieveByUniqueId_CarriesU1Field()
        {
            string frame = Edc.GenerateRetrieveTransactionByUniqueID("20260310143000abcdef");
            Assert.Equal("73", Edc.HexStringToAscii(frame.Substring(30, 4)));
            // The 20-character unique ID goes out as a U1 field with length "0020".
            Assert.Contains(Field("U1", "20260310143000abcdef"), frame);
            // An empty card number gives "unknown" rather than an error.
            Assert.Equal("unknown", Edc.GetCardType(""));
        }
    }
}
