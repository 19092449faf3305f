// Stand-in for Saladpuk.PromptPay (the PromptPay QR payload builder): the static credit-transfer QR
// that the program builds for a mobile number, national ID or e-wallet ID with an amount. It writes
// the EMV merchant-presented payload (Thai QR Payment tag layout) with its CRC-16/CCITT checksum.
using System.Globalization;
using System.Text;

namespace Saladpuk.PromptPay.Facades
{
    public static class PPay
    {
        /// <summary>A new builder for a static (reusable) PromptPay QR.</summary>
        public static PromptPayQrBuilder StaticQR => new PromptPayQrBuilder();
    }

    public class PromptPayQrBuilder
    {
        // The PromptPay credit-transfer application ID (tag 29, sub-tag 00).
        private const string CreditTransferAid = "A000000677010111";

        private string _accountTag;
        private string _accountValue;
        private double? _amount;

        /// <summary>A Thai mobile number ("0812345678" is sent as "0066812345678").</summary>
        public PromptPayQrBuilder MobileNumber(string mobileNumber)
        {
            string digits = mobileNumber.Trim();
            if (digits.StartsWith("0")) digits = "66" + digits.Substring(1);
            _accountTag = "01";
            _accountValue = digits.PadLeft(13, '0');
            return this;
        }

        /// <summary>A 13-digit national ID or tax ID.</summary>
        public PromptPayQrBuilder NationalId(string nationalId)
        {
            _accountTag = "02";
            _accountValue = nationalId.Trim();
            return this;
        }

        /// <summary>A 15-digit e-wallet ID.</summary>
        public PromptPayQrBuilder EWallet(string eWalletId)
        {
            _accountTag = "03";
            _accountValue = eWalletId.Trim();
            return this;
        }

        public PromptPayQrBuilder Amount(double amount)
        {
            _amount = amount;
            return this;
        }

        /// <summary>The QR payload text.</summary>
        public string CreateCreditTransferQrCode()
        {
            var payload = new StringBuilder();
            payload.Append(Field("00", "01"));
            payload.Append(Field("01", "11"));
            payload.Append(Field("29", Field("00", CreditTransferAid) + Field(_accountTag, _accountValue)));
            payload.Append(Field("53", "764"));
            if (_amount.HasValue && _amount.Value > 0)
            {
                payload.Append(Field("54", _amount.Value.ToString("0.00", CultureInfo.InvariantCulture)));
            }
            payload.Append(Field("58", "TH"));
            payload.Append("6304");
            payload.Append(Crc16(payload.ToString()).ToString("X4"));
            return payload.ToString();
        }

        private static string Field(string tag, string value)
        {
            return tag + value.Length.ToString("00") + value;
        }

        // CRC-16/CCITT-FALSE: polynomial 0x1021, initial value 0xFFFF, over the text's bytes.
        private static ushort Crc16(string text)
        {
            ushort crc = 0xFFFF;
            foreach (byte b in Encoding.ASCII.GetBytes(text))
            {
                crc ^= (ushort)(b << 8);
                for (int i = 0; i < 8; i++)
                {
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
                }
            }
            return crc;
        }
    }
}
