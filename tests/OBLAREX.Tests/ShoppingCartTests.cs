using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using solbeto.Model;
using solbeto.Services;
using solbeto.ViewModels;
using Xunit;

namespace OBLAREX.Tests
{
    public class ShoppingCartTests
    {
        // The shop repository as the shopping cart history uses it: one page of carts and the
        // day's sales total, both empty.
        public class CartRepository : DispatchProxy
        {
            public List<QueryShoppingCartPagination> Queries = new List<QueryShoppingCartPagination>();

            protected override object Invoke(MethodInfo method, object[] args)
            {
                if (method.Name == nameof(IShopsRepository.LoadShoppingCartWithPaginationAsync))
                {
                    Queries.Add((QueryShoppingCartPagination)args[0]);
                    return Task.FromResult(new InfoResponseList<ShoppingCart> { data = new List<ShoppingCart>() });
                }
                Assert.Equal(nameof(IShopsRepository.LoadTotalSalesShoppingCardPerDayAsync), method.Name);
                return Task.FromResult(new InfoResponse<ShoppingCartTotalSales> { data = new ShoppingCartTotalSales() });
            }
        }

        private static (ShoppingCartViewModel, CartRepository) OpenCartHistory()
        {
            var repository = DispatchProxy.Create<IShopsRepository, CartRepository>();
            var vm = new ShoppingCartViewModel(null, null, repository);
            vm.isInitial = true;
            vm.CurrentPage = 1;
            vm.SelectedFilterStatus = vm.FilterStatusList[0];
            vm.SelectedLimitPerPage = vm.LimitPerPageList[1];
            vm.SelectedFilterType = vm.FilterTypeList[0];
            return (vm, (CartRepository)(object)repository);
        }

        // A day D is asked for as D-1 17:00:00 to D 16:59:59.
        private static void AssertDay(DateTime day, QueryShoppingCartPagination query)
        {
            Assert.StartsWith(day.AddDays(-1).ToString("yyyy-MM-dd") + "T17:00:00", query.start_date);
            Assert.StartsWith(day.ToString("yyyy-MM-dd") + "T16:59:59", query.end_date);
        }

        // Shopping cart history on today: previous date shows yesterday alone, and next date
        // then shows today alone again.
        [Fact]
        public void ShoppingCart_DateStepsMoveTheOneDayWindowByOneDay()
        {
            var (vm, repository) = OpenCartHistory();
            vm.RefreshCommand.Execute();
            vm.PreviousDateCommand.Execute();
            vm.NextDateCommand.Execute();

            AssertDay(DateTime.Today, repository.Queries[0]);
            AssertDay(DateTime.Today.AddDays(-1), repository.Queries[1]);
            AssertDay(DateTime.Today, repository.Queries[2]);
        }

        // A custom range keeps its days when the list is loaded again, here by a new page size.
        [Fact]
        public void ShoppingCart_CustomRangeKeepsItsDaysOnReload()
        {
            var (vm, repository) = OpenCartHistory();
            vm.isInitial = false;
            vm.SelectedFilterType = vm.FilterTypeList.Find(f => f.value == "customs");
            vm.SelectedLimitPerPage = vm.LimitPerPageList[2];

            AssertDay(DateTime.Today, repository.Queries[0]);
            AssertDay(DateTime.Today, repository.Queries[1]);
        }
    }
}
