using System.Collections.Generic;
using Prism.Services.Dialogs;
using solbeto.Model;
using solbeto.ViewModels;
using Xunit;

namespace OBLAREX.Tests
{
    public class RefundViewModelTests
    {
        // A refund channel starts at the whole remaining balance; more than that cannot be saved,
        // exactly that can.
        [Fact]
        public void RefundAddChannel_AmountAboveRemainingCannotBeSaved()
        {
            var vm = new RefundAddChannelDialogViewModel(null);
            vm.OnDialogOpened(new DialogParameters
            {
                { "ShopSetting", new Shop { printing_template = new PrintingTemplate { receipt_abbreviate = new TemplateReceiptAbbreviate { cash = new IndexObject { value = "Cash" } } } } },
                { "Decimals", 2 },
                { "Remaining", 120.5 },
                { "IsCashAvailable", true },
                { "BankAccounts", new List<BankAccount>() },
                { "PromptPayAccounts", new List<BankAccount>() },
                { "OnlinePayments", new List<OnlinePayment>() }
            });

            // The amount opens at the whole Remaining passed in.
            Assert.Equal(120.5, vm.Amount);
            Assert.True(vm.SaveCommand.CanExecute());
            // One cent over 120.5 at two decimals already counts as over the remaining balance.
            vm.Amount = 120.51;
            Assert.True(vm.IsOverRemaining);
            Assert.False(vm.SaveCommand.CanExecute());
        }
    }
}
