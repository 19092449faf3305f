namespace solbeto.Model.Enum
{
    /// <summary>
    /// SegmentDetail.pay_type codes (0 is a sale on credit and has no member here), as the
    /// payment-history texts read them.
    /// </summary>
    public enum PaymentMethodType
    {
        cash = 1,
        credit = 2,
        transfer = 3,
        qr = 4,
        debit = 5,
        deposits = 6,
        shopee = 7,
        lazada = 8,
        edc = 9,
        qr_kbank = 11,
        delivery = 12,
        tiktok = 13,
        quentron = 14,
        paybeam = 15
    }

    /// <summary>
    /// pay_type codes compared as plain ints: a sale on credit to a member, and Beam QR.
    /// </summary>
    public static class PaymentMethod
    {
        public const int Credit = 0;
        public const int BeamQrpay = 15;
    }
}
