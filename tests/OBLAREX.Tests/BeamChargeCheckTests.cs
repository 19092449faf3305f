using solbeto.Helper;
using Xunit;

namespace OBLAREX.Tests
{
    public class BeamChargeCheckTests
    {
        [Fact]
        public void Evaluate_VerifiesMatchingMerchantAmountAndCurrency()
        {
            // The expected id is trimmed and matched without case, and the merchant id reported is
            // the one from the response ("M1"). 125.505 × 100 = 12550.5 must round up to 12551
            // minor units to match, and the currency matches without case ("thb").
            var check = BeamChargeCheckRules.Evaluate(" m1 ", 200, "{\"merchant\":{\"id\":\"M1\"},\"amount\":12551,\"currency\":\"thb\"}", 125.505m);
            Assert.Equal(BeamChargeCheckKind.Verified, check.Kind);
            Assert.Equal("M1", check.MerchantId);
            Assert.True(check.MerchantFieldPresent);
        }

        [Fact]
        public void Evaluate_MissingMerchantFieldStillVerifiesWithExpectedId()
        {
            // The amount may come as a string: "1000" minor units is 10 × 100. With no merchant
            // field, the expected id is reported as given.
            var check = BeamChargeCheckRules.Evaluate("m1", 200, "{\"amount\":\"1000\"}", 10m);
            Assert.Equal(BeamChargeCheckKind.Verified, check.Kind);
            Assert.Equal("m1", check.MerchantId);
            Assert.False(check.MerchantFieldPresent);
        }

        [Fact]
        public void Evaluate_MismatchOnOtherMerchantOr404()
        {
            // A merchant_id field is read too. A 404 counts as a mismatch, not as an unknown.
            Assert.Equal(BeamChargeCheckKind.Mismatch, BeamChargeCheckRules.Evaluate("m1", 200, "{\"merchant_id\":\"m2\"}", 1m).Kind);
            Assert.Equal(BeamChargeCheckKind.Mismatch, BeamChargeCheckRules.Evaluate("m1", 404, null, 1m).Kind);
        }

        [Fact]
        public void Evaluate_UnverifiedOnNoIdErrorsUnreadableAmountOrCurrency()
        {
            // A blank expected id, a 500, a body that is not an object, a wrong amount (99 against
            // 100) or another currency leave the charge unverified rather than mismatched.
            Assert.Equal(BeamChargeCheckKind.Unverified, BeamChargeCheckRules.Evaluate(" ", 200, "{}", 1m).Kind);
            Assert.Equal(BeamChargeCheckKind.Unverified, BeamChargeCheckRules.Evaluate("m1", 500, "{}", 1m).Kind);
            Assert.Equal(BeamChargeCheckKind.Unverified, BeamChargeCheckRules.Evaluate("m1", 200, "[1]", 1m).Kind);
            Assert.Equal(BeamChargeCheckKind.Unverified, BeamChargeCheckRules.Evaluate("m1", 200, "{\"amount\":99}", 1m).Kind);
            Assert.Equal(BeamChargeCheckKind.Unverified, BeamChargeCheckRules.Evaluate("m1", 200, "{\"currency\":\"USD\"}", 1m).Kind);
        }
    }
}
