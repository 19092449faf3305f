using System;
using solbeto.Extensions;
using solbeto.Helper;
using Xunit;

namespace OBLAREX.Tests
{
    public class RoundingTests
    {
        [Fact]
        public void Adjust_RoundsToStepByRule()
        {
            // Step 0.05: rule 1 rounds 12.34 up to 12.35, rule 2 down to 12.30, and rule 3 sends
            // the midpoint 12.325 to 12.35. Rule 0 leaves the value as it is.
            Assert.Equal(12.35m, RoundingMath.Adjust(12.34m, 1, 0.05));
            Assert.Equal(12.30m, RoundingMath.Adjust(12.34m, 2, 0.05));
            Assert.Equal(12.35m, RoundingMath.Adjust(12.325m, 3, 0.05));
            Assert.Equal(12.34m, RoundingMath.Adjust(12.34m, 0, 0.05));
            // A step finer than the value's precision leaves 12.34 unchanged.
            Assert.Equal(12.34m, RoundingMath.Adjust(12.34m, 1, 0.001));
            // As a discount, rule 1 with step 0.05 turns 12.7 into 12.
            Assert.Equal(12m, RoundingMath.Adjust(12.7m, 1, 0.05, isDiscount: true));
            // The double overload gives the decimal result to six places.
            Assert.Equal(12.35, RoundingMath.Adjust(12.34, 1, 0.05), 6);
        }

        [Fact]
        public void StoredDiscountRounding_NormalisesRuleAndStep()
        {
            // Rule 0 with step 0 becomes (2, 1.0). A usable step 0.5 keeps rule 0. An unknown rule
            // with a NaN step falls back to (2, 1.0).
            Assert.Equal((2, 1.0), RoundingMath.ResolveStoredDiscountRounding(0, 0));
            Assert.Equal((0, 0.5), RoundingMath.ResolveStoredDiscountRounding(0, 0.5));
            Assert.Equal((2, 1.0), RoundingMath.ResolveStoredDiscountRounding(7, double.NaN));
        }

        [Fact]
        public void ApplyDiscountRounding_GatesAndClampsToCap()
        {
            // With 0 in the third argument, 9.6 stays 9.6. With 1 it stops at the cap 9.7. A value
            // already above the cap, 9.8, still comes to 10. A negative cap turns 0.4 into 0.
            Assert.Equal(9.6m, RoundingMath.ApplyDiscountRounding(9.6m, 9.7m, 0, 1, 1));
            Assert.Equal(9.7m, RoundingMath.ApplyDiscountRounding(9.6m, 9.7m, 1, 1, 1));
            Assert.Equal(10m, RoundingMath.ApplyDiscountRounding(9.8m, 9.7m, 1, 1, 1));
            Assert.Equal(0m, RoundingMath.ApplyDiscountRounding(0.4m, -1m, 1, 3, 1));
        }

        // A double beyond decimal's range cannot be worked in decimal; it must not come back as
        // its mantissa alone (1e30 + 1 giving 2).
        [Fact]
        public void DoubleExtension_ValueBeyondDecimalRangeThrows()
        {
            Assert.Throws<OverflowException>(() => 1e30.Addition(1));
            Assert.Throws<OverflowException>(() => 1e40.ToDecimal());
        }
    }
}
