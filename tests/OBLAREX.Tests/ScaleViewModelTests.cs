using Prism.Services.Dialogs;
using solbeto.ViewModels;
using Xunit;

namespace OBLAREX.Tests
{
    public class ScaleViewModelTests
    {
        // Weight deduction: a percentage is taken of the gross weight, a kg amount is taken off
        // as it is; switching the unit starts the amount over.
        [Fact]
        public void WeightDeduction_NetWeightForPercentAndKg()
        {
            var vm = new WeightDeductionDialogViewModel();
            vm.OnDialogOpened(new DialogParameters
            {
                { "GrossWeight", 200d },
                { "UnitName", "kg" },
                { "Value", 10d },
                { "Unit", 1 }
            });
            Assert.Equal(180, vm.NetWeight, 6);

            vm.SelectKgCommand.Execute();
            vm.KeyCommand.Execute("1");
            vm.KeyCommand.Execute("5");
            Assert.Equal(185, vm.NetWeight, 6);
        }
    }
}
