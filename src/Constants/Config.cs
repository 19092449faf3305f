namespace solbeto.Constants
{
    /// <summary>
    /// Payment segment kinds as SegmentDetail.pay_type numbers (the server's codes).
    /// </summary>
    public static class Config
    {
        public const int SEGMENT_CASH = 1;
        public const int SEGMENT_FOOD_ORDER = 12;
        public const int SEGMENT_QR_BEAM = 15;
    }
}
