using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using solbeto.DatabaseServices;
using solbeto.Model;
using Xunit;

namespace OBLAREX.Tests
{
    public class SQLiteStoreTests
    {
        [Fact]
        public async Task MQTTNotifications_TakeANotificationWithoutVerOnceTheTableIsRebuilt()
        {
            // SQLiteHelper opens its file under the local application data folder; point that at a
            // temporary folder before the helper is first built.
            string folder = Path.Combine(Path.GetTempPath(), "oblarex-sqlite-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
            var db = SQLiteHelper.Instance;

            await db.CreateMQTTNotification();
            var notification = new MQTTNotification { id = "n1", ver = null, title = "Order ready", read = false };

            // The table as first created requires ver.
            await Assert.ThrowsAnyAsync<Exception>(() => db.AddMQTTNotificationList(new List<MQTTNotification> { notification }));

            await db.MigrateMQTTNotificationRemoveVerNotNull();
            await db.AddMQTTNotificationList(new List<MQTTNotification> { notification });

            List<MQTTNotification> stored = await db.GetMQTTNotificationList();
            Assert.Single(stored);
            Assert.Equal("n1", stored[0].id);
            Assert.Equal("Order ready", stored[0].title);
            Assert.Null(stored[0].ver);
        }
    }
}
