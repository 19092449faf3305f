/*
 * Tests the SQLite stores behind SQLiteHelper.Instance, SQLiteHelper.InstanceCustoms and
 * TransactionHelper.Instance, and two view models that save through or list from them. Most tests
 * set XDG_DATA_HOME to a new temporary folder, create the tables they need, write rows and read
 * them back. Where a test needs a database name, ??= sets one only if none is set yet, so an
 * earlier test's name stays in place. The dialog test gets its products from an IShopsRepository
 * built with DispatchProxy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using solbeto.DatabaseServices;
using solbeto.Events;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Services;
using solbeto.ViewModels;
using Prism.Events;
using Xunit;

namespace OBLAREX.Tests
{
    public class SQLiteStoreTests
    {
        [Fact]
        public async Task MQTTNotifications_TakeANotificationWithoutVerOnceTheTableIsRebuilt()
        {
            // SQLiteHelper opens its file under the local application data folder; point that at a
            // temporary folder before the helper is first built.
            string folder = Path.Combine(Path.GetTempPath(), "oblarex-sqlite-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // On Unix, .NET reads LocalApplicationData from XDG_DATA_HOME.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
            var db = SQLiteHelper.Instance;

            // This creates the table in its first form, with ver required, so the insert below is
            // expected to fail.
            await db.CreateMQTTNotification();
            var notification = new MQTTNotification { id = "n1", ver = null, title = "Order ready", read = false };

            // The table as first created requires ver.
            await Assert.ThrowsAnyAsync<Exception>(() => db.AddMQTTNotificationList(new List<MQTTNotification> { notification }));

            // After the migration, the same row with ver null is accepted.
            await db.MigrateMQTTNotificationRemoveVerNotNull();
            await db.AddMQTTNotificationList(new List<MQTTNotification> { notification });

            List<MQTTNotification> stored = await db.GetMQTTNotificationList();
            Assert.Single(stored);
            Assert.Equal("n1", stored[0].id);
            Assert.Equal("Order ready", stored[0].title);
            // A null ver reads back as null.
            Assert.Null(stored[0].ver);
        }

        [Fact]
        public async Task TempPauseSaleSave_ReplacesStoredRowsAndUpdatesThePausedCodes()
        {
            string folder = Path.Combine(Path.GetTempPath(), "oblarex-sqlite-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
            Utility.Instance.SolveNorettings ??= new SolveNorettings { DBName = "test-" + Guid.NewGuid().ToString("N") };
            var db = SQLiteHelper.InstanceCustoms;
            await db.CreatePauseSaleProductsTable();
            // One old row is stored first, so the save has to replace it, not add to it.
            await db.AddPauseSaleProductList(new List<TempPauseSaleProduct> { new TempPauseSaleProduct { productId = "old", productName = "Old", code = "P0", createdAt = "2026-01-01 00:00:00" } });

            var ea = new EventAggregator();
            var saved = new TaskCompletionSource<bool>();
            // The save completes in the background, so the test waits for this event before it
            // reads.
            ea.GetEvent<TempPauseSaleProductsChangedEvent>().Subscribe(() => saved.TrySetResult(true));
            var vm = new TempPauseSaleProductSettingViewModel(ea, null);
            vm.AddProductCommand.Execute(new Product { _id = "p1", code = "P1", name = "Tea" });
            vm.AddProductCommand.Execute(new Product { _id = "p2", code = "P2", name = "Cake" });
            // p1 is added a second time, but the stored list has P1 only once.
            vm.AddProductCommand.Execute(new Product { _id = "p1", code = "P1", name = "Tea" });
            // Index 1 is the second distinct product, P2, and it is the row checked for 14:00.
            vm.PausedProducts[1].startTime = "10:00";
            vm.PausedProducts[1].endTime = "14:00";
            vm.SaveCommand.Execute();
            // WaitAsync throws a TimeoutException if no event arrives within 10 seconds.
            await saved.Task.WaitAsync(TimeSpan.FromSeconds(10));

            List<TempPauseSaleProduct> stored = await db.GetPauseSaleProducts();
            Assert.Equal(new[] { "P1", "P2" }, stored.ConvertAll(r => r.code).ToArray());
            Assert.Equal("14:00", stored[1].endTime);
            Assert.Equal(new[] { "P1", "P2" }, Utility.Instance.PausedProductCodes.ToArray());
        }

        [Fact]
        public async Task PrinterPaperSize_IsStoredWithThePrinter()
        {
            var db = SQLiteHelper.Instance;
            // The start creates the tables and adds the columns PrinterLite names (SplashScreenViewModel).
            await db.CreatePrinterTable();
            await db.CreateCategoryTable();
            await db.CreateSpecificPrintingCategoryTable();
            await db.RepairColumns<PrinterLite>("Printers");

            // A fresh id lets the test find its own row among rows left by other runs.
            string id = Guid.NewGuid().ToString("N");
            // The printer is written inside this transaction, so it is only committed once Commit
            // runs.
            var trans = db.GetDBTransaction();
            await db.AddPrinter(new Printer { _id = id, PrinterName = "Office", PrinterType = 1, PrinterPaperSize = "A5" }, trans);
            trans.Commit();

            List<Printer> stored = await db.GetPrinterAllAsync();
            Assert.Equal("A5", stored.Find(p => p._id == id).PrinterPaperSize);
        }

        // A sale saved while offline is read back for the later upload with the staff who made it
        // and the foreign currency it was paid in.
        [Fact]
        public async Task OfflineTransaction_IsReadBackWithItsStaffAndForeignExchange()
        {
            string folder = Path.Combine(Path.GetTempPath(), "oblarex-sqlite-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
            Utility.Instance.SolveNorettings ??= new SolveNorettings { DBName = "test-" + Guid.NewGuid().ToString("N") };
            var store = TransactionHelper.Instance;
            await store.CreateTable();
            // Adds the TransactionOfflineSQLite columns that the table may not have yet.
            await store.RepairColumns<TransactionOfflineSQLite>("TransactionOfflines");

            string id = Guid.NewGuid().ToString("N");
            store.AddTransactionOffline(new TransactionData { transaction_id = id, staff = "staff-1", foreign_exchange = new ForeignExchange { payment_selected_abbreviation = "USD", payment_rate = 35.5, payment_amt = 20 } });

            TransactionData stored = store.GetTransactionOfflineByID(id);
            Assert.Equal("staff-1", stored.staff);
            // ?. makes a missing foreign exchange fail as an assertion rather than as a null
            // reference.
            Assert.Equal("USD", stored.foreign_exchange?.payment_selected_abbreviation);
            Assert.Equal(35.5, stored.foreign_exchange.payment_rate);
            Assert.Equal(20, stored.foreign_exchange.payment_amt);
        }

        // The paused-products dialog offers the shop's products as the sale screen loads them (the
        // shop repository), not only those an offline sync left in Realm.
        [Fact]
        public async Task TempPauseSaleDialog_OffersTheProductsTheRepositoryLoads()
        {
            Utility.Instance.SolveNorettings ??= new SolveNorettings { DBName = "test-" + Guid.NewGuid().ToString("N") };
            await SQLiteHelper.InstanceCustoms.CreatePauseSaleProductsTable();
            // Every call on this IShopsRepository goes to ProductsRepository.Invoke.
            var repository = DispatchProxy.Create<IShopsRepository, ProductsRepository>();
            ((ProductsRepository)(object)repository).Products = new List<Product> { new Product { _id = "p1", code = "P1", name = "Tea" }, new Product { _id = "p2", name = "No code" } };

            var vm = new TempPauseSaleProductSettingViewModel(new EventAggregator(), repository);
            // The dialog is opened with no parameters.
            vm.OnDialogOpened(null);
            // The products load in the background, so this polls up to 100 × 50 ms = 5 seconds
            // until the list fills.
            for (int i = 0; i < 100 && vm.SearchProductList.Count == 0; i++) await Task.Delay(50);

            // Only P1 is listed, so the product that has no code is left out.
            Assert.Equal("P1", Assert.Single(vm.SearchProductList).code);
        }

        /// <summary>
        /// Stands in for the shop repository, answering only the product page load.
        /// </summary>
        public class ProductsRepository : DispatchProxy
        {
            public List<Product> Products;

            protected override object Invoke(MethodInfo targetMethod, object[] args)
            {
                // Any other member throws NotSupportedException with the member's name.
                if (targetMethod.Name != nameof(IShopsRepository.LoadProductsWithPaginationAsync)) throw new NotSupportedException(targetMethod.Name);
                // The arguments are ignored, so every page request gets the whole list with
                // success 1.
                return Task.FromResult(new InfoResponseList<Product> { success = 1, data = Products });
            }
        }
    }
}
