using System.Collections.Generic;
using solbeto.Helper;
using solbeto.Model;
using Xunit;

namespace OBLAREX.Tests
{
    public class PromotionTests
    {
        // A promotion with levels 5 for 100, 2 for 30 and 1 for 5, and 8 units in the cart: 5 units
        // give 100, and the 3 left over give 30 for 2 and 5 for the last one, 135 for all 8 units.
        [Fact]
        public void PromotionLeftoverUnitsEarnEveryLevelTheyReach()
        {
            var promotion = new Promotion
            {
                _id = "pr1",
                title = "Mix",
                status = "active",
                start_date = "2000-01-01",
                end_date = "2100-01-01"
            };
            promotion.inputProducts.Add(new Product { code = "A" });
            promotion.outputDiscounts.Add(new PromotionDiscount { qty = 5, discount = 100 });
            promotion.outputDiscounts.Add(new PromotionDiscount { qty = 2, discount = 30 });
            promotion.outputDiscounts.Add(new PromotionDiscount { qty = 1, discount = 5 });

            var result = ShopHelper.Instance.GetDiscountPromotionList(
                new List<Promotion> { promotion }, new List<Product> { new Product { _id = "a", code = "A", stock = 8 } });

            var discount = Assert.Single(result);
            Assert.Equal(135, discount.discount_max);
            Assert.Equal(8, discount.qty_max);
        }
    }
}
