namespace solbeto.Helper.RefundChannels
{
    /// <summary>
    /// The refund channel names RefundChannelBuilder gives a segment's pay_type. The ones with a
    /// pay type of this program carry its number (Model.Enum.PaymentType: Cash 1, EDC handled at the
    /// cashier 9, KBank QR 11 with its same-day void checks, Beam QR 15); the others name channels
    /// that no segment of this program carries, numbered apart from its pay types.
    /// </summary>
    public enum PaymentType
    {
        UNDEFINED = -1,
        CASH = 1,
        KBANK_PAYMENT = 11,
        CASHIER_MONITORING_EDC = 9,
        KBANK_QR_PAYMENT = 110,
        BEAM_QR_PAYMENT = 15,
        KBANK_QR_STATIC_PAYMENT = 101,
        KTC_QR_PAYMENT = 102,
        KTC_POINT_QR = 103,
        EDC_POINT_CENTER = 104,
        POINT_QR_PAYMENT = 105,
        KBANK_PAYMENT_INQUIRY = 106,
        BNPL_PAYMENT = 107,
        ZERO_INTEREST_TWO_MONTHS_PAYMENT = 108,
        MERCHANT_EMPLOYEE_PAYMENT = 109
    }
}
