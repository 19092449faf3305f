using solbeto.Helper;
using Xunit;

namespace OBLAREX.Tests
{
    public class PaymentInputTests
    {
        [Fact]
        public void CashAmountInput_BuildsTenderedAmount()
        {
            string text = "";
            foreach (var key in new[] { "1", "2", ".", "5", "0" })
                Assert.True(CashAmountInput.TryApply(text, key, out text));
            Assert.True(CashAmountInput.TryParse(text, out decimal amount));
            Assert.Equal(12.50m, amount);
        }

        [Fact]
        public void CashAmountInput_RefusesThirdDecimalLeadingZeroAndTenthDigit()
        {
            Assert.False(CashAmountInput.TryApply("1.25", "3", out var next));
            Assert.Equal("1.25", next);
            Assert.False(CashAmountInput.TryApply("0", "0", out _));
            Assert.False(CashAmountInput.TryApply("999999999", "9", out _));
            Assert.True(CashAmountInput.TryApply("", ".", out next));
            Assert.Equal("0.", next);
        }

        [Fact]
        public void EmvQrParser_ReadsTagsAndChecksCrc()
        {
            const string payload = "00020101021129370016A000000677010111011300668123456785802TH530376463045D82";
            var entries = EmvQrParser.Parse(payload);
            Assert.Equal("01", entries[0].Value);
            Assert.Equal("29", entries[2].Key);
            Assert.True(EmvQrParser.IsCrcValid(payload));
            Assert.False(EmvQrParser.IsCrcValid(payload.Substring(0, payload.Length - 1) + "3"));
        }
    }
}
