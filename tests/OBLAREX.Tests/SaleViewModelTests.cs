using System;
using System.Collections.Generic;
using Prism.Services.Dialogs;
using solbeto.Model;
using solbeto.ViewModels;
using Xunit;

namespace OBLAREX.Tests
{
    public class SaleViewModelTests
    {
        // Choosing a product option (SKU): the quantity can be raised only up to what is left of
        // that SKU (balance 3 less 1 already in the cart = 2), and the product handed back carries
        // that quantity and the SKU's price.
        [Fact]
        public void ProductSku_QuantityStopsAtTheSkuStockLeft()
        {
            var product = new Product { _id = "p" };
            var attribute = new ProductAttribute();
            attribute.child.Add(new ProductAttributeChild { _id = "red" });
            product.attribute.Add(attribute);
            product.sku_list.Add(new ProductSKUList { _id = "s1", stock_balance = 3, stock = 1 });
            var sku = new ProductSKUList { _id = "s1", price = 45, stock = 9, visible = true };
            sku.options.Add(new ProductSKUListOptions { _id = "red" });

            var vm = new ProductSKUViewModel(null, null);
            vm.OnDialogOpened(new DialogParameters
            {
                { "SelectedProduct", product },
                { "ShopSetting", new Shop { show_out_of_stock = false } },
                { "ProductSKUDict", new Dictionary<string, List<ProductSKUList>> { { "p", new List<ProductSKUList> { sku } } } }
            });
            vm.SelectAttributeCommand.Execute(vm.ProductAttributeList[0].child[0]);
            vm.AddStockSKUCommand.Execute();
            vm.AddStockSKUCommand.Execute();

            Assert.Equal(2, vm.SelectedProductSKUCount);
            IDialogResult result = null;
            vm.RequestClose += r => result = r;
            vm.SubmitCommand.Execute();
            var chosen = result.Parameters.GetValue<Product>("SelectedProduct");
            Assert.Equal(2, chosen.stock);
            Assert.Equal(45, chosen.price);
        }

        // Out-of-stock selling on: a quantity of zero typed on the numpad still leaves at least one.
        [Fact]
        public void ProductSku_NumpadZeroKeepsOneWithOutOfStockSelling()
        {
            var product = new Product { _id = "p" };
            var attribute = new ProductAttribute();
            attribute.child.Add(new ProductAttributeChild { _id = "red" });
            product.attribute.Add(attribute);
            var sku = new ProductSKUList { _id = "s1", price = 45, stock = 9, visible = true };
            sku.options.Add(new ProductSKUListOptions { _id = "red" });

            var vm = new ProductSKUViewModel(new NumpadAnswers(0), null);
            vm.OnDialogOpened(new DialogParameters
            {
                { "SelectedProduct", product },
                { "ShopSetting", new Shop { show_out_of_stock = true } },
                { "ProductSKUDict", new Dictionary<string, List<ProductSKUList>> { { "p", new List<ProductSKUList> { sku } } } }
            });
            vm.SelectAttributeCommand.Execute(vm.ProductAttributeList[0].child[0]);
            vm.AddStockSKUByNumpadCommand.Execute();

            Assert.Equal(1, vm.SelectedProductSKUCount);
        }

        // Staff pad: a staff card number longer than six digits typed on the pad finds its owner.
        [Fact]
        public void StaffPad_MatchesCardNumberLongerThanSixDigits()
        {
            var vm = new StaffPadViewModel(null);
            vm.OnDialogOpened(new DialogParameters
            {
                { "StaffList", new List<Staff> { new Staff { code = "S12", rfid_code = "0012345678" } } },
                { "RequirePin", false }
            });
            IDialogResult result = null;
            vm.RequestClose += r => result = r;

            foreach (var key in "0012345678")
                vm.ClickNumpadCommand.Execute(key.ToString());
            Assert.Equal("0012345678", result.Parameters.GetValue<string>("TextNumpad"));
        }

        // Staff pad: digits are matched against staff codes ("S" + digits) as they are typed;
        // six digits that match nobody are refused and cleared.
        [Fact]
        public void StaffPad_MatchesStaffCodeAndRefusesUnknownCode()
        {
            var vm = new StaffPadViewModel(null);
            vm.OnDialogOpened(new DialogParameters
            {
                { "StaffList", new List<Staff> { new Staff { code = "S12" } } },
                { "RequirePin", false }
            });
            IDialogResult result = null;
            vm.RequestClose += r => result = r;

            foreach (var key in new[] { "9", "9", "9", "9", "9", "9" })
                vm.ClickNumpadCommand.Execute(key);
            Assert.Null(result);
            Assert.True(vm.isInvalid);
            Assert.Empty(vm.CodeList);

            vm.ClickNumpadCommand.Execute("1");
            vm.ClickNumpadCommand.Execute("2");
            Assert.Equal("12", result.Parameters.GetValue<string>("TextNumpad"));
        }

        // Answers every numpad dialog with OK and the given value.
        private class NumpadAnswers : IDialogService
        {
            private readonly double _value;
            public NumpadAnswers(double value) => _value = value;
            public void Show(string name, IDialogParameters parameters, Action<IDialogResult> callback) => ShowDialog(name, parameters, callback);
            public void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult> callback) =>
                callback(new DialogResult(ButtonResult.OK, new DialogParameters { { "ValueNumpad", _value } }));
        }
    }
}
