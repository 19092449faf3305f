using solbeto.Helper;
using Xunit;

namespace OBLAREX.Tests
{
    public class PaymentInputTests
    {
        [Fact]
        public void CashAmountInput_BuildsTenderedAmount()
        {
            // Each key is applied to the text left by the previous one. "1", "2", ".", "5", "0"
            // build "12.50".
            string text = "";
            foreach (var key in new[] { "1", "2", ".", "5", "0" })
                Assert.True(CashAmountInput.TryApply(text, key, out text));
            Assert.True(CashAmountInput.TryParse(text, out decimal amount));
            Assert.Equal(12.50m, amount);
        }

        [Fact]
        public void CashAmountInput_RefusesThirdDecimalLeadingZeroAndTenthDigit()
        {
            // A refused key returns the input text unchanged.
            Assert.False(CashAmountInput.TryApply("1.25", "3", out var next));
            Assert.Equal("1.25", next);
            // A second leading zero is refused.
            Assert.False(CashAmountInput.TryApply("0", "0", out _));
            // Nine digits is the most allowed.
            Assert.False(CashAmountInput.TryApply("999999999", "9", out _));
            // A leading "." becomes "0.".
            Assert.True(CashAmountInput.TryApply("", ".", out next));
            Assert.Equal("0.", next);
        }

        [Fact]
        public void EmvQrParser_ReadsTagsAndChecksCrc()
        {
            const string payload = "00020101021129370016A000000677010111011300668123456785802TH530376463045D82";
            var entries = EmvQrParser.Parse(payload);
            // Entries keep the order of the payload.
            Assert.Equal("01", entries[0].Value);
            Assert.Equal("29", entries[2].Key);
            Assert.True(EmvQrParser.IsCrcValid(payload));
            // Changing only the last CRC character must fail the check.
            Assert.False(EmvQrParser.IsCrcValid(payload.Substring(0, payload.Length - 1) + "3"));
        }
            [Fact]
        public void EmvQrParser_StopsAtTruncatedEntryAndDescribesNestedTemplates()
        {
            // "5905AB" declares five characters but holds two. Parsing stops there and keeps the
            // earlier entry.
            var entries = EmvQrParser.Parse("000201" + "5905AB");
            Assert.Single(entries);
            // Template 29 (length 12) is opened and its sub-entries listed in braces. There is no
            // valid CRC, so it ends "crc=BAD".
            Assert.Equal("00=01 29={00=A0 01=BC} crc=BAD", EmvQrParser.Describe("000201" + "2912" + "0002A0" + "0102BC"));
            // Too short to hold a CRC.
            Assert.False(EmvQrParser.IsCrcValid("1234"));
        }

        [Fact]
        public void CashMachineTender_ReceivedAndChangeShort()
        {
            // Zero received counts as the exact amount due.
            Assert.Equal(85, CashMachineTender.Received(85, 0));
            Assert.Equal(100, CashMachineTender.Received(85, 100));
            // Change due is 100 - 85 = 15. Dispensing 10 leaves 5 short, and dispensing 15 leaves
            // none.
            Assert.Equal(5, CashMachineTender.ChangeShort(85, 100, 10), 3);
            Assert.Equal(0, CashMachineTender.ChangeShort(85, 100, 15));
            // Underpaying gives 0, never a negative shortfall.
            Assert.Equal(0, CashMachineTender.ChangeShort(85, 80, 0));
        }

        [Fact]
        public void CauleyAmount_RoundsUpToQuarterSteps()
        {
            // Amounts round up to the next 0.25, exact steps stay, and negative amounts give 0.
            Assert.Equal(10.25, CauleyAmount.RoundUpToStep(10.10));
            Assert.Equal(10.25, CauleyAmount.RoundUpToStep(10.25));
            Assert.Equal(0, CauleyAmount.RoundUpToStep(-1));
            // Only positive multiples of 0.25 are acceptable.
            Assert.True(CauleyAmount.IsAcceptable(10.25));
            Assert.False(CauleyAmount.IsAcceptable(10.10));
            Assert.False(CauleyAmount.IsAcceptable(0));
        }

        [Fact]
        public void CreditEnableRules_DaysLimitAndBanner()
        {
            Assert.Equal("1", CreditEnableRules.NormalizeDigits("0012345", CreditEnableRules.MaxDaysLength));
            // A result made only of zeros keeps one "0", and null gives an empty string.
            Assert.Equal("0", CreditEnableRules.NormalizeDigits("a000", 3));
            Assert.Equal("", CreditEnableRules.NormalizeDigits(null, 3));
            Assert.True(CreditEnableRules.TryGetDays("30", out var days));
            Assert.Equal(30, days);
            Assert.False(CreditEnableRules.IsDaysValid("0"));
            // A sign is refused, though integer parsing would accept "+5".
            Assert.False(CreditEnableRules.IsDaysValid("+5"));
            Assert.False(CreditEnableRules.IsDaysValid("1000"));
            Assert.Equal(150000, CreditEnableRules.ParseLimit("150000"));
            // Exponent notation is not read as a limit and gives 0.
            Assert.Equal(0, CreditEnableRules.ParseLimit("1e9"));
            // The limit gets thousands separators. A limit of 0 shows the unlimited text instead.
            Assert.Equal("On · 30 d · 150,000 THB", CreditEnableRules.BuildBanner("On", 30, 150000, "d", "THB", "unlimited"));
            Assert.Equal("On · 7 d · unlimited", CreditEnableRules.BuildBanner("On", 7, 0, "d", "THB", "unlimited"));
        }
    }
}
