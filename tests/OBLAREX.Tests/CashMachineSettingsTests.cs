using System;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Prism.Events;
using solbeto.DatabaseServices;
using solbeto.Helper;
using solbeto.Model;
using solbeto.ViewModels;
using Xunit;

namespace OBLAREX.Tests
{
    public class CashMachineSettingsTests
    {
        [Fact]
        public async Task PayWithMachineOnlyToggle_StoresTheConfigurationAndKeepsAllowPaymentOnlyWebhookSuccess()
        {
            string folder = Path.Combine(Path.GetTempPath(), "oblarex-sqlite-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // Points XDG_DATA_HOME at a new folder before SQLiteHelper.Instance is first touched
            // here. The variable is process-wide.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
            var db = SQLiteHelper.Instance;
            await db.CreateSolveNorettingTable();
            await db.RepairColumns<SolveNorettingsLite>("SolveNorettings");
            var settings = new SolveNorettings
            {
                DBName = "test-" + Guid.NewGuid().ToString("N"),
                WebHookJSONConfig = "{\"vendor_id\":\"genericcashbox\",\"pay_with_machine_only\":false,\"allow_payment_only_webhook_success\":true}"
            };
            await db.Add(settings, null);
            Utility.Instance.SolveNorettings = settings;

            var vm = new CashMachineSettingsViewModel(new EventAggregator(), null, null);
            // The bound check box flips the flag before its command runs.
            vm.Configuration.pay_with_machine_only = true;
            // The save runs asynchronously, so the loop below polls up to 100 × 50 ms = 5 s for
            // the flag.
            vm.TogglePayWithMachineOnlyCommand.Execute();

            JObject stored = null;
            for (int i = 0; i < 100 && (stored == null || !(bool)stored["pay_with_machine_only"]); i++)
            {
                stored = JObject.Parse((await db.Get()).WebHookJSONConfig);
                await Task.Delay(50);
            }
            Assert.True((bool)stored["pay_with_machine_only"]);
            // Turning on machine-only payment must keep the other flag that was already true.
            Assert.True((bool)stored["allow_payment_only_webhook_success"]);
        }
    }
}
