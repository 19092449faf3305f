using System.Runtime.CompilerServices;
using Prism.Services.Dialogs;
using solbeto.Model;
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

        // Truck weighing with the weight barcode (5 code digits leave 6 places, 3 of them
        // decimals): a net of 7600 kg needs "7600000", which does not fit, so no label code is
        // made rather than one that reads back as 760 kg. The view model is made without its
        // constructor, which starts a WPF timer.
        [Fact]
        public void TruckWeightBarcode_NetTooWideForItsPlacesGivesNoCode()
        {
            var vm = (DigitalScaleTruckViewModel)RuntimeHelpers.GetUninitializedObject(typeof(DigitalScaleTruckViewModel));
            vm.SolveNorettings = new SolveNorettings { ScanBarcodeType = 2, ProductCodeDigit = 5 };
            vm.Product = new Product { code = "12345", unit = new Unit { name = "kg" } };
            vm.WeightBefore = 12000;
            vm.WeightAfter = 4000;
            vm.DeductWeight = "400";

            Assert.Equal(7600, vm.WeightDiff, 6);
            Assert.Contains("\"Error Format \"", vm.BarcodeFormat);
        }
    }
}
