/*
 * Exercises RealmManager against a real on-disk Realm store, and checks that copying a sale gives
 * independent objects. Each store test first sets Utility.Instance.SolveNorettings to a new
 * database name and then builds the manager, so the manager works in a fresh store. Afterwards the
 * test deletes every file in the store's folder whose name holds that database name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Services;
using Xunit;

// The program keeps its state on the one Utility instance, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OBLAREX.Tests
{
    public class RealmManagerTests
    {
        [Fact]
        public void SaleLowersStockAndRemovesSoldSerialNumbers()
        {
            // A unique name keeps rows from earlier runs out of the stock and count checks.
            var dbName = "test-" + Guid.NewGuid().ToString("N");
            Utility.Instance.SolveNorettings = new SolveNorettings { DBName = dbName };
            var manager = new RealmManager();
            try
            {
                var product = new Product { _id = "p1", stock = 10, status_serial_number = true };
                product.serial_numbers.Add(new SerialNumber { _id = "s1" });
                product.serial_numbers.Add(new SerialNumber { _id = "s2" });
                manager.AddProductList(new List<Product> { product, new Product { _id = "p2", stock = 3 } });

                // The sale line is an Order with the product's _id, and its stock is the quantity
                // sold: 10 - 4 = 6.
                var line = new Order { _id = "p1", stock = 4, status_serial_number = true };
                line.serial_numbers.Add(new SerialNumber { _id = "s1" });
                // The line for an id the store does not hold is skipped. No product is added for
                // it, so the count below stays at 2.
                manager.UpdateProductList(new List<Order> { line, new Order { _id = "unknown", stock = 1 } });

                var stored = manager.GetProductAll().Find(p => p._id == "p1");
                Assert.Equal(6, stored.stock);
                // Only s1 was on the sale line, so only s2 remains.
                Assert.Equal(new[] { "s2" }, new List<SerialNumber>(stored.serial_numbers).ConvertAll(s => s._id).ToArray());
                Assert.Equal(2, manager.GetProductListCount());
            }
            finally
            {
                // The store's path as RealmManager builds it (Windows separators).
                var path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\OBLAREX\\" + dbName + ".realm";
                // Matching on the name removes the store file and any other files beside it that
                // carry the same database name.
                foreach (var f in Directory.GetFiles(Path.GetDirectoryName(Path.GetFullPath(path)))) if (f.Contains(dbName)) File.Delete(f);
            }
        }

        // Clocking in with counted cash: the counted bank notes come back with the stored schedule.
        [Fact]
        public void ClockScheduleKeepsItsCountedDenominations()
        {
            var dbName = "test-" + Guid.NewGuid().ToString("N");
            Utility.Instance.SolveNorettings = new SolveNorettings { DBName = dbName };
            var manager = new RealmManager();
            try
            {
                // before_money equals the counted notes below: 1000 + 500 = 1500.
                var schedule = new ClockSchedule { _id = "c1", staff_id = "s1", before_money = 1500 };
                schedule.before_denominations.Add(new Denomination { denom = "1000", qty = 1, value = 1000 });
                schedule.before_denominations.Add(new Denomination { denom = "500", qty = 1, value = 500 });
                schedule.after_denominations.Add(new Denomination { denom = "100", qty = 3, value = 100 });
                manager.SetClockSchedule(schedule);

                var stored = manager.GetClockSchedule();
                // The notes come back in the order they were added.
                Assert.Equal(new[] { "1000", "500" }, new List<Denomination>(stored.before_denominations).ConvertAll(d => d.denom).ToArray());
                // The after-count list is stored apart from the before-count list.
                Assert.Equal(3, Assert.Single(stored.after_denominations).qty);
            }
            finally
            {
                var path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\OBLAREX\\" + dbName + ".realm";
                foreach (var f in Directory.GetFiles(Path.GetDirectoryName(Path.GetFullPath(path)))) if (f.Contains(dbName)) File.Delete(f);
            }
        }

        // Editing a copy of a sale (its orders and its member) leaves the sale it came from as it was.
        [Fact]
        public void TransactionCopyLeavesTheOriginalSaleAsItWas()
        {
            var sale = new TransactionData { code = "T1", buyer = new Member { firstname = "Ann" } };
            sale.order_list.Add(new Order { _id = "p1", number = 2 });

            // Changing a copied order, adding an order to the copy and renaming the copy's buyer
            // must not reach the sale. So the list, its orders and the buyer have to be new
            // objects, while scalar fields such as code are kept.
            var copy = sale.CreateDeepCopy();
            copy.order_list[0].number = 5;
            copy.order_list.Add(new Order { _id = "p2", number = 1 });
            copy.buyer.firstname = "Ben";

            Assert.Equal("T1", copy.code);
            Assert.Equal(2, Assert.Single(sale.order_list).number);
            Assert.Equal("Ann", sale.buyer.firstname);
        }
    }
}
