namespace solbeto.EDCLib.Helper
{
    /// <summary>
    /// Nothing is zero, so an unset outcome reads as Nothing.
    /// </summary>
    public enum EDCWifiAbortOutcome
    {
        /// <summary>No Wi‑Fi EDC connection to drop.</summary>
        Nothing,
        /// <summary>Wi‑Fi EDC connection aborted.</summary>
        Aborted,
        /// <summary>Wi‑Fi EDC has a live transaction in progress.</summary>
        BusyWithLiveTransaction,
    }
}
