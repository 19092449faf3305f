using System;
using System.Globalization;

namespace solbeto.Helper
{
    /// <summary>
    /// Mirrors the Beam transaction's settlement window.
    /// A transaction paid today is still considered "Open" until 20:00 local
    /// time the same day; from then on, and for any earlier day, it is Settled.
    /// </summary>
    public static class BeamSettlement
    {
        public static readonly TimeSpan SettlementTime = new TimeSpan(20, 0, 0);

        public static bool IsSettled(string paidTimestamp, DateTime nowLocal)
        {
            // A blank or unparseable timestamp is reported as not settled.
            if (!TryGetPaidLocalTime(paidTimestamp, out var paidLocal)) return false;

            // Paid at 14:00 today means open at 19:59 and settled from 20:00. Paid on any other
            // day means settled at all times.
            return paidLocal.Date != nowLocal.Date || nowLocal.TimeOfDay >= SettlementTime;
        }

        private static bool TryGetPaidLocalTime(string timestamp, out DateTime paidLocal)
        {
            paidLocal = default;
            if (string.IsNullOrWhiteSpace(timestamp)) return false;

            // A timestamp without an offset is read as UTC and then converted to local time for
            // the day comparison.
            if (!DateTime.TryParse(timestamp, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var utc))
            {
                return false;
            }

            paidLocal = utc.ToLocalTime();
            return true;
        }
    }
}
