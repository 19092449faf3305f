using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;
using solbeto.Services;
using Xunit;

namespace OBLAREX.Tests
{
    public class SnapshotTests
    {
        // The shop repository as the receipt print path uses it: only the installment lookup.
        public class InstallmentRepository : DispatchProxy
        {
            public List<InstallmentData> Loaded;
            public int Calls;

            /// <summary>
            /// Any call other than the installment lookup for "tx1" fails the test. A null Loaded
            /// gives a faulted task, which stands for an offline load.
            /// </summary>
            protected override object Invoke(MethodInfo method, object[] args)
            {
                Assert.Equal(nameof(IShopsRepository.LoadInstallmentsByTransactionIdAsync), method.Name);
                Assert.Equal("tx1", args[0]);
                Calls++;
                return Loaded == null
                    ? Task.FromException<InfoResponseList<InstallmentData>>(new HttpRequestException("offline"))
                    : Task.FromResult(new InfoResponseList<InstallmentData> { data = Loaded });
            }
        }

        private static async Task<(ReceiptSnapshot, InstallmentRepository)> LoadInstallment(List<InstallmentData> loaded, int lastPaidNumber, InstallmentData preset = null)
        {
            var repository = DispatchProxy.Create<IShopsRepository, InstallmentRepository>();
            // DispatchProxy.Create returns the interface type, so the cast to the proxy class has
            // to go through object.
            var fake = (InstallmentRepository)(object)repository;
            fake.Loaded = loaded;
            var snapshot = new ReceiptSnapshot
            {
                TransactionReceipt = new TransactionData { _id = "tx1" },
                InstallmentsHistory = new List<Installment> { new Installment { installment_number = 1 }, new Installment { installment_number = lastPaidNumber } },
                InstallmentReceipt = preset
            };
            await ReceiptSnapshotBuilder.LoadInstallmentAsync(snapshot, repository);
            return (snapshot, fake);
        }

        private static List<InstallmentData> Records(params int[] numbers)
            => numbers.Select(n => new InstallmentData { installment_number = n }).ToList();

        // An installment receipt prints the record of the last installment paid, else the latest one.
        [Fact]
        public async Task ReceiptInstallment_LastPaidNumberElseLatestRecord()
        {
            var (matched, _) = await LoadInstallment(Records(1, 2, 3), 2);
            Assert.Equal(2, matched.InstallmentReceipt.installment_number);

            // No record has number 7, so the latest record (3) is taken.
            var (fallback, _) = await LoadInstallment(Records(1, 2, 3), 7);
            Assert.Equal(3, fallback.InstallmentReceipt.installment_number);
        }

        [Fact]
        public async Task ReceiptInstallment_KeepsTheUsersRecordAndSurvivesAFailedLoad()
        {
            var preset = new InstallmentData { installment_number = 9 };
            // A receipt already set on the snapshot is kept and the repository is never called.
            var (kept, repository) = await LoadInstallment(Records(1), 1, preset);
            Assert.Same(preset, kept.InstallmentReceipt);
            Assert.Equal(0, repository.Calls);

            // A failed load leaves the receipt null instead of throwing.
            var (failed, _) = await LoadInstallment(null, 1);
            Assert.Null(failed.InstallmentReceipt);
        }

        // Which printers an order-list slip goes to, by print type.
        [Fact]
        public void OrderListPrinters_ByPrintTypeWithDefaultFallbacks()
        {
            var receipt = new Printer { PrinterName = "receipt" };
            var kitchen = new Printer { PrinterName = "kitchen", isEnableReceipt = false, isEnablePauseSale = true };
            var order = new Printer { PrinterName = "order", isEnableReceipt = false, isEnableOrder = true };
            var offDefault = new Printer { PrinterName = "offDefault", isEnablePrinter = false, isDefault = true };
            var onDefault = new Printer { PrinterName = "onDefault", isEnableReceipt = false, isDefault = true };
            var all = new List<Printer> { receipt, kitchen, order, offDefault };

            static string[] Names(List<Printer> printers) => printers.Select(p => p.PrinterName).ToArray();
            Assert.Equal(new[] { "receipt" }, Names(OrderListSnapshotBuilder.FilterPrinters(all, PrintPauseSaleType.Payment)));
            Assert.Equal(new[] { "order" }, Names(OrderListSnapshotBuilder.FilterPrinters(all, PrintPauseSaleType.Order)));
            // With the third argument true, the default printer is added even though it is
            // disabled.
            Assert.Equal(new[] { "order", "offDefault" }, Names(OrderListSnapshotBuilder.FilterPrinters(all, PrintPauseSaleType.Order, true)));
            Assert.Equal(new[] { "kitchen" }, Names(OrderListSnapshotBuilder.FilterPrinters(all, PrintPauseSaleType.Kitchen)));
            // For TakeHome only the enabled default printer is chosen. The disabled default and
            // the receipt printer are left out.
            Assert.Equal(new[] { "onDefault" }, Names(OrderListSnapshotBuilder.FilterPrinters(new List<Printer> { receipt, offDefault, onDefault }, PrintPauseSaleType.TakeHome)));
        }
    }
}
