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
    }
}
