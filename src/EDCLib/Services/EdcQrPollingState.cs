namespace solbeto.EDCLib.Services
{
    /// <summary>
    /// State of the QR polling flow.
    /// </summary>
    public enum EdcQrPollingState
    {
        /// <summary>
        /// Idle is zero, so a new or unset state reads as Idle.
        /// </summary>
        Idle = 0,
        Polling = 1,
        Paid = 2,
        Cancelled = 3,
        Stopped = 4,
    }
}
