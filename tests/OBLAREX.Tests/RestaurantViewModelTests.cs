using System.Collections.Generic;
using System.Linq;
using Prism.Events;
using Prism.Services.Dialogs;
using solbeto.Events;
using solbeto.Helper;
using solbeto.Model;
using solbeto.ViewModels;
using Xunit;

namespace OBLAREX.Tests
{
    public class RestaurantViewModelTests
    {
        private static string Lines(params Product[] products) => Utility.Instance.SerializeObject(products.ToList());

        // Split a table's order: whatever is moved to the chosen list is taken off the current
        // one, so both lists always add up to the quantity held, and confirm returns only the
        // lines that still have units left.
        [Fact]
        public void SplitOrder_MovedUnitsLeaveTheCurrentList()
        {
            var vm = new SplitOrderViewModel(null);
            vm.OnDialogOpened(new DialogParameters
            {
                { "PauseSale", new PauseSale { product_list = Lines(new Product { _id = "a", stock = 3 }, new Product { _id = "b", stock = 2 }) } },
                { "ActionType", "Payment" }
            });

            vm.ToggleProductToNewListCommand.Execute(vm.CurrentProductList[0]);
            vm.DecreaseStockCommand.Execute(vm.NewProductList[0]);
            IDialogResult result = null;
            vm.RequestClose += r => result = r;
            vm.ConfirmCommand.Execute();

            var current = result.Parameters.GetValue<List<Product>>("CurrentProductList");
            var chosen = result.Parameters.GetValue<List<Product>>("NewProductList");
            Assert.Equal(new[] { ("a", 1d), ("b", 2d) }, current.Select(p => (p._id, p.stock)));
            Assert.Equal(new[] { ("a", 2d) }, chosen.Select(p => (p._id, p.stock)));
        }

        // Reopening a table split into sub-tables: the main list shows the order quantity less
        // what the saved sub-tables already hold.
        [Fact]
        public void SplitSubTables_ReopenTakesSavedSubTablesOffTheMainList()
        {
            var saved = new List<SubTableData>
            {
                new SubTableData { subTableNo = 1, productList = new List<Product> { new Product { _id = "a", stock = 2 } } },
                new SubTableData { subTableNo = 2, productList = new List<Product> { new Product { _id = "a", stock = 1 }, new Product { _id = "b", stock = 1 } } }
            };
            var vm = new SplitSubTablesViewModel(null, new EventAggregator());
            vm.OnDialogOpened(new DialogParameters
            {
                { "PauseSale", new PauseSale { product_list = Lines(new Product { _id = "a", stock = 5 }, new Product { _id = "b", stock = 1 }), sub_table_list = Utility.Instance.SerializeObject(saved) } },
                { "ActionType", "Payment" },
                { "autoSelectedSubtableNumber", 2 }
            });

            Assert.Equal(new[] { 2d, 0d }, vm.CurrentProductList.Select(p => p.stock));
            Assert.Equal(2, vm.SelectedSubTable.subTableNo);
        }

        // Removing a unit of an option product from the order while a sub-table holds one: the
        // held line's option quantity follows the line's new total (2 left), not the main list's.
        [Fact]
        public void SplitSubTables_RemoveFromOrderKeepsOptionStockWithTheLine()
        {
            Product Option(double stock)
            {
                var product = new Product { _id = "a", stock = stock, attribute_status = true };
                product.sku_list.Add(new ProductSKUList { _id = "s1", stock = stock });
                return product;
            }
            var saved = new List<SubTableData> { new SubTableData { subTableNo = 1, productList = new List<Product> { Option(1) } } };
            var ea = new EventAggregator();
            string published = null;
            ea.GetEvent<UpdateMainTablePauseSaleSentEvent>().Subscribe(value => published = value);
            var vm = new SplitSubTablesViewModel(null, ea);
            vm.OnDialogOpened(new DialogParameters
            {
                { "PauseSale", new PauseSale { product_list = Lines(Option(3)), sub_table_list = Utility.Instance.SerializeObject(saved) } },
                { "ActionType", "Payment" }
            });

            vm.RemoveProductFromMainTableCommand.Execute(vm.CurrentProductList[0]);

            var line = Utility.Instance.DeserializeObjectList<Product>(published)[0];
            Assert.Equal(2, line.stock);
            Assert.Equal(2, line.sku_list[0].stock);
        }
    }
}
