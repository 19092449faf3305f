using solbeto.Model;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace solbeto.Helper
{
    /// <summary>
    /// The products paused for sale (the PauseSaleProducts rows the dashboard loads at start), by
    /// product code, and whether a row's pause is in force now.
    /// </summary>
    public sealed partial class Utility
    {
        public List<string> PausedProductCodes { get; private set; }
        public Dictionary<string, TempPauseSaleProduct> PausedScheduleByCode { get; private set; }

        /// <summary>True when some pause has a start or end time, so its state changes with the clock.</summary>
        public bool HasScheduledTempPause => PausedScheduleByCode != null
            && PausedScheduleByCode.Values.Any(row => !string.IsNullOrEmpty(row.startTime) || !string.IsNullOrEmpty(row.endTime));

        public void SetPausedProducts(List<TempPauseSaleProduct> rows)
        {
            var withCode = (rows ?? new List<TempPauseSaleProduct>()).Where(row => !string.IsNullOrEmpty(row.code)).ToList();
            PausedProductCodes = withCode.Select(row => row.code).Distinct().ToList();
            // A later row of the same code replaces an earlier one.
            PausedScheduleByCode = new Dictionary<string, TempPauseSaleProduct>();
            foreach (var row in withCode) PausedScheduleByCode[row.code] = row;
        }

        /// <summary>
        /// A row without times is paused until it is removed. A start or end given as a date and
        /// time bounds the pause once; given as a time of day ("HH:mm") it bounds it every day, and
        /// an end before the start runs past midnight.
        /// </summary>
        public bool IsTempPauseActiveNow(TempPauseSaleProduct row)
        {
            if (row == null) return false;
            var now = DateTime.Now;
            bool startIsTime = TimeSpan.TryParse(row.startTime, CultureInfo.InvariantCulture, out var startOfDay) && !row.startTime.Contains("-") && !row.startTime.Contains("/");
            bool endIsTime = TimeSpan.TryParse(row.endTime, CultureInfo.InvariantCulture, out var endOfDay) && !row.endTime.Contains("-") && !row.endTime.Contains("/");
            if (startIsTime && endIsTime)
            {
                var time = now.TimeOfDay;
                return startOfDay <= endOfDay ? time >= startOfDay && time < endOfDay : time >= startOfDay || time < endOfDay;
            }
            if (!string.IsNullOrEmpty(row.startTime) && DateTime.TryParse(row.startTime, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var start) && now < start)
                return false;
            if (!string.IsNullOrEmpty(row.endTime) && DateTime.TryParse(row.endTime, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var end) && now >= end)
                return false;
            return true;
        }
    }
}
