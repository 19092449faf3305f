namespace solbeto.EDCLib.Constants
{
    /// <summary>
    /// Centralised timing constants for the QR polling flow.
    /// </summary>
    public static class EdcQrPollConstants
    {
        /// <summary>
        /// Each default lies within its own range: the poll interval is 10 s within 5–60, and the
        /// first delay is 30 s within 5–60.
        /// </summary>
        public const int DefaultPollIntervalSeconds = 10;
        public const int MinPollIntervalSeconds = 5;
        public const int MaxPollIntervalSeconds = 60;

        public const int DefaultFirstPollDelaySeconds = 30;
        public const int MinFirstPollDelaySeconds = 5;
        public const int MaxFirstPollDelaySeconds = 60;
    }
}
