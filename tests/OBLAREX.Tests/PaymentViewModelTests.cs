using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Prism.Services.Dialogs;
using solbeto.Model;
using solbeto.ViewModels;
using Xunit;

namespace OBLAREX.Tests
{
    public class PaymentViewModelTests
    {
        // One online part of a split bill: an amount typed above what is left of the bill is
        // replaced by what is left (50 - 20 = 30), and that part can then be confirmed.
        [Fact]
        public void OnlinePaymentSegment_AmountIsCappedAtTheRemainingBalance()
        {
            var online = new OnlinePayment { _id = "o1" };
            var vm = new OnlinePaymentSegmentDialogViewModel(null);
            vm.OnDialogOpened(new DialogParameters
            {
                { "OnlinePaymentList", new List<OnlinePayment> { online } },
                { "SelectedOnlinePayment", online },
                { "NetTotal", 50d },
                { "AllocatedAmount", 20d }
            });

            vm.ClickNumpadCommand.Execute("3");
            vm.ClickNumpadCommand.Execute("5");

            Assert.Equal("30", vm.ValueNumpad);
            Assert.True(vm.IsExceedLimit);
            IDialogResult result = null;
            vm.RequestClose += r => result = r;
            vm.ConfirmCommand.Execute();
            Assert.Equal(30, result.Parameters.GetValue<SegmentDetail>("SegmentDetail").price);
        }

        // On a machine whose culture writes decimals with a comma, the numpad's "12.5" is still
        // twelve and a half, not 125 capped to the remaining 30.
        [Fact]
        public void OnlinePaymentSegment_DotAmountUnderCommaCulture()
        {
            var culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var online = new OnlinePayment { _id = "o1" };
                var vm = new OnlinePaymentSegmentDialogViewModel(null);
                vm.OnDialogOpened(new DialogParameters
                {
                    { "OnlinePaymentList", new List<OnlinePayment> { online } },
                    { "SelectedOnlinePayment", online },
                    { "NetTotal", 50d },
                    { "AllocatedAmount", 20d }
                });

                foreach (var key in new[] { "1", "2", ".", "5" })
                    vm.ClickNumpadCommand.Execute(key);

                Assert.Equal("12.5", vm.ValueNumpad);
                IDialogResult result = null;
                vm.RequestClose += r => result = r;
                vm.ConfirmCommand.Execute();
                Assert.Equal(12.5, result.Parameters.GetValue<SegmentDetail>("SegmentDetail").price);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        // Merchant fee choice: a fixed fee is offered as is, a percentage fee as that share of the
        // amount paid; inactive fees are left out and "no fee" comes first.
        [Fact]
        public void MerchantFee_PercentFeeIsAShareOfTheAmountPaid()
        {
            var vm = new MerchantFeeViewModel();
            vm.OnDialogOpened(new DialogParameters
            {
                { "TotalPaid", 80m },
                { "MerchantFeeList", new List<MerchantFeeData>
                    {
                        new MerchantFeeData { is_active = true, type = 2, value = 2.5 },
                        new MerchantFeeData { is_active = true, type = 1, value = 10 },
                        new MerchantFeeData { is_active = false, type = 1, value = 99 }
                    } }
            });

            Assert.Equal(new[] { 0m, 2m, 10m }, vm.MerchantFeeItems.Select(i => i.CalculatedFee));
        }

        // Creatus cash machine paying out: a dispense still in progress when the configured wait
        // runs out is cancelled at the machine (the same cancel request the Cancel button sends)
        // before the user is told it was cancelled.
        [Fact]
        public async Task CreatusDispense_StillInProgressWhenTheWaitRunsOut_IsCancelledAtTheMachine()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var machine = new HttpListener();
            machine.Prefixes.Add($"http://127.0.0.1:{port}/");
            machine.Start();
            var cancelRequest = new TaskCompletionSource<string>();
            _ = Task.Run(async () =>
            {
                while (machine.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await machine.GetContextAsync(); } catch { return; }
                    string path = context.Request.Url.AbsolutePath;
                    string body = path == "/dispense" ? "{\"success\":true,\"wipId\":7,\"data\":{\"id\":5,\"amount\":100}}"
                        : path == "/status/wip" ? "{\"success\":true,\"data\":{\"id\":7,\"status\":\"WIP\"}}"
                        : "{\"success\":true,\"message\":\"cancelled\"}";
                    if (path.StartsWith("/cancel/"))
                        cancelRequest.TrySetResult(context.Request.HttpMethod + " " + path);
                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    context.Response.ContentType = "application/json";
                    context.Response.ContentLength64 = bytes.Length;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            });
            try
            {
                var vm = new CashMachineViewModel(null, null)
                {
                    TotalAmount = 100,
                    WebHookConfig = new CashMachineConfiguration
                    {
                        vendor_id = "creatuscashbox",
                        host = $"http://127.0.0.1:{port}",
                        header = new List<Header>(),
                        post_dispense_path = "/dispense",
                        get_dispense_status_path = "/status",
                        cancel_order_path = "/cancel",
                        wait_success_status_duration = 1
                    }
                };
                vm.SendWebHookCreateDispense_creatus();

                Assert.Same(cancelRequest.Task, await Task.WhenAny(cancelRequest.Task, Task.Delay(15000)));
                Assert.Equal("PATCH /cancel/5", cancelRequest.Task.Result);
            }
            finally
            {
                machine.Close();
            }
        }
    }
}
