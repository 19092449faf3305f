/*
 * Holds one of three outcomes of checking a Beam charge. Each outcome is built only through its
 * static factory, which fills just the fields that outcome uses.
 */
namespace solbeto.Helper
{
    /// <summary>
    /// The result of checking a Beam charge against this shop.
    /// </summary>
    public sealed class BeamChargeCheck
    {
        public BeamChargeCheckKind Kind { get; private set; }

        public string MerchantId { get; private set; }

        public string Detail { get; private set; }

        /// <summary>
        /// True only on a Verified result whose Beam answer named a merchant. Mismatch and
        /// Unverified never set it, so it stays false there.
        /// </summary>
        public bool MerchantFieldPresent { get; private set; }

        public static BeamChargeCheck Verified(string merchantId, bool fieldPresent)
        {
            return new BeamChargeCheck
            {
                Kind = BeamChargeCheckKind.Verified,
                MerchantId = merchantId,
                MerchantFieldPresent = fieldPresent
            };
        }

        public static BeamChargeCheck Mismatch(string detail)
        {
            return new BeamChargeCheck { Kind = BeamChargeCheckKind.Mismatch, Detail = detail };
        }

        public static BeamChargeCheck Unverified(string detail)
        {
            return new BeamChargeCheck { Kind = BeamChargeCheckKind.Unverified, Detail = detail };
        }
    }
}
