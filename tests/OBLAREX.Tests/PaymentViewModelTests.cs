using System.Collections.Generic;
using System.Globalization;
using System.Linq;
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
    }
}
