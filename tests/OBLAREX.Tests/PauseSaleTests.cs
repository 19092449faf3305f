using System.Collections.Generic;
using solbeto.Helper;
using solbeto.Model;
using Xunit;

namespace OBLAREX.Tests
{
    public class PauseSaleTests
    {
        // Merging tables: a line the target already has gets the merged quantity added, any
        // other line is appended.
        [Fact]
        public void MergeOrderList_AddsMatchingLineAndAppendsOthers()
        {
            var productToList = new List<Product> { new Product { _id = "a", stock = 2 } };
            var productFromList = new List<Product> { new Product { _id = "a", stock = 3 }, new Product { _id = "b", stock = 1 } };

            PauseSaleHelper.MergeOrderList(productToList, productFromList);

            Assert.Equal(2, productToList.Count);
            Assert.Equal(5, productToList[0].stock);
            Assert.Equal("b", productToList[1]._id);
        }
    }
}
