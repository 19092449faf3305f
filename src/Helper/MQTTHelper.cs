using System;
using System.Collections.Generic;
using System.Linq;
using solbeto.DatabaseServices;
using solbeto.Model;

namespace solbeto.Helper
{
    /// <summary>
    /// The notification log is the MQTTNotifications table that the shop screen writes the
    /// received notifications to (kept 30 minutes there); it is read newest first.
    /// </summary>
    public class MQTTHelper
    {
        private static readonly Lazy<MQTTHelper> lazy = new Lazy<MQTTHelper>(() => new MQTTHelper());
        public static MQTTHelper Instance => lazy.Value;

        private MQTTHelper() { }

        public List<MQTTNotification> GetLogNotifications()
        {
            var list = SQLiteHelper.InstanceCustoms.GetMQTTNotificationList().GetAwaiter().GetResult();
            // Timestamps are unix time as text; one that does not parse sorts last.
            return list.OrderByDescending(item => double.TryParse(item.timestamp, out var ts) ? ts : double.MinValue).ToList();
        }
    }
}
