/*
 * Tests for the Beam QR payment helpers: the pure decision and time functions in BeamQrLogic and
 * BeamSettlement, the BeamQrRefunder with its file-backed refund marker, and the
 * BeamQrPaidRegistry of used payment ids. Every test gets its own temporary directory, removed on
 * Dispose. Objects built through File(name) with the same name share one file, so a second
 * refunder or registry on that file shows what the first one persisted. FakeApi stands in for the
 * network calls, and NoDelay lets polling loops run without waiting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Services;
using Xunit;

namespace OBLAREX.Tests
{
    public class BeamQrTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets a fresh Guid and its own
        /// directory.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "oblarex-beam-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // Exists is checked because a test may finish without writing anything. The true
            // argument deletes the directory's files with it.
            if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Two calls with the same name point at the same path. This is how a test simulates a
        /// restart over saved state.
        /// </summary>
        private BeamQrLineFile File(string name) => new BeamQrLineFile(Path.Combine(_dir, name));

        private sealed class FakeApi : IBeamQrApi
        {
            /// <summary>
            /// Entries are factories, so the thrown-post test can make the call throw at the moment
            /// it is made. Dequeue on an empty queue throws, so each test enqueues one entry per
            /// post it expects.
            /// </summary>
            public readonly Queue<Func<BeamQrResponse>> Refunds = new Queue<Func<BeamQrResponse>>();
            public readonly Queue<string> InquiryStatuses = new Queue<string>();
            /// <summary>
            /// Counts refund posts, so a test can prove that a later RefundAsync reused saved state
            /// instead of posting again.
            /// </summary>
            public int RefundPosts;

            public Task<BeamQrResponse> BeamQrGenerateAsync(BeamQrGenerateRequest request) => throw new NotSupportedException();
            public Task<BeamQrResponse> BeamQrInquiryAsync(string chargeId) => throw new NotSupportedException();
            public Task<BeamQrResponse> BeamQrCancelAsync(string chargeId) => throw new NotSupportedException();

            public Task<BeamQrResponse> BeamQrRefundAsync(string chargeId, string reason)
            {
                RefundPosts++;
                return Task.FromResult(Refunds.Dequeue()());
            }

            public Task<BeamQrResponse> BeamQrRefundInquiryAsync(string refundId)
            {
                // When the queue is empty, every inquiry reports PENDING. failureCode is always
                // "F1", which is the code the failed-status test expects.
                var status = InquiryStatuses.Count > 0 ? InquiryStatuses.Dequeue() : "PENDING";
                return Task.FromResult(Ok(new BeamQrData { refundId = refundId, status = status, failureCode = "F1" }));
            }
        }

        private static BeamQrResponse Ok(BeamQrData data) => new BeamQrResponse { success = new JValue(true), data = data };

        /// <summary>
        /// Returns an already completed task, so every wait that the refunder asks for ends at
        /// once.
        /// </summary>
        private static Task NoDelay(int ms, System.Threading.CancellationToken ct) => Task.CompletedTask;

        [Fact]
        public void MapStatus_TerminalAndPendingStates()
        {
            // These expect the input to be trimmed and matched without regard to case. "Canceled"
            // ends a charge as Failed, but "CANCELLED" leaves a refund Pending.
            Assert.Equal(BeamQrLogic.Outcome.Succeeded, BeamQrLogic.MapStatus(" succeeded"));
            Assert.Equal(BeamQrLogic.Outcome.Failed, BeamQrLogic.MapStatus("Canceled"));
            Assert.Equal(BeamQrLogic.Outcome.Pending, BeamQrLogic.MapStatus(null));
            Assert.Equal(BeamQrLogic.Outcome.Pending, BeamQrLogic.MapRefundStatus("CANCELLED"));
            Assert.Equal(BeamQrLogic.Outcome.Failed, BeamQrLogic.MapRefundStatus("failed"));
        }

        [Fact]
        public void DecideSettle_CancelsPendingOnceThenNotPaid()
        {
            // A pending charge gets one Cancel while the flag is false. Once the flag is true it
            // counts as NotPaid, and a null outcome gives Unknown.
            Assert.Equal(BeamQrLogic.SettleStep.Unknown, BeamQrLogic.DecideSettle(null, false));
            Assert.Equal(BeamQrLogic.SettleStep.Paid, BeamQrLogic.DecideSettle(BeamQrLogic.Outcome.Succeeded, true));
            Assert.Equal(BeamQrLogic.SettleStep.Cancel, BeamQrLogic.DecideSettle(BeamQrLogic.Outcome.Pending, false));
            Assert.Equal(BeamQrLogic.SettleStep.NotPaid, BeamQrLogic.DecideSettle(BeamQrLogic.Outcome.Pending, true));
            Assert.Equal(BeamQrLogic.SettleStep.NotPaid, BeamQrLogic.DecideSettle(BeamQrLogic.Outcome.Failed, false));
        }

        [Fact]
        public void DecideRefund_PollsExistingAndBlocksWithinTtl()
        {
            // An existing refund id is always polled. With no id, a post is blocked for less than
            // RefundUnknownTtlMs after markedAt and allowed at exactly the TTL. An empty id counts
            // as none, and a markedAt of 5000 later than now 1000 still posts.
            Assert.Equal(BeamQrLogic.RefundAction.PollExisting, BeamQrLogic.DecideRefund("r1", 0, 1));
            Assert.Equal(BeamQrLogic.RefundAction.BlockedUnknown, BeamQrLogic.DecideRefund(null, 1000, 1000 + BeamQrLogic.RefundUnknownTtlMs - 1));
            Assert.Equal(BeamQrLogic.RefundAction.Post, BeamQrLogic.DecideRefund(null, 1000, 1000 + BeamQrLogic.RefundUnknownTtlMs));
            Assert.Equal(BeamQrLogic.RefundAction.Post, BeamQrLogic.DecideRefund("", 5000, 1000));
        }

        [Fact]
        public void Countdown_ExpiryRemainingTimerAndAmount()
        {
            // Expiry is the creation time plus 600 s. An expiry of 2:00.5 checked at 0.5 s leaves
            // 120 s. An unparseable expiry falls back to 600 − 90.5 = 509.5, rounded up to 510. A
            // null expiry clamps to 0, and a far-off expiry is capped at 600. 10.005 becoming
            // "10.01" shows that midpoints round up, not to even.
            Assert.Equal("1970-01-01T00:10:00Z", BeamQrLogic.ExpiryTimeIso(0));
            Assert.Equal(120, BeamQrLogic.RemainingSeconds("1970-01-01T00:02:00.500Z", 0, 500));
            Assert.Equal(510, BeamQrLogic.RemainingSeconds("not a date", 0, 90500));
            Assert.Equal(0, BeamQrLogic.RemainingSeconds(null, 0, 10_000_000));
            Assert.Equal(600, BeamQrLogic.RemainingSeconds("2100-01-01T00:00:00Z", 0, 0));
            Assert.Equal("02:05", BeamQrLogic.FormatTimer(125));
            Assert.Equal("00:00", BeamQrLogic.FormatTimer(-3));
            Assert.Equal("10.01", BeamQrLogic.AmountText(10.005m));
        }

        [Fact]
        public void Settlement_OpenUntilEightPmOnPaidDay()
        {
            // A payment made at 14:00 local time, stored as a UTC string, is still open at 19:59
            // and settled from 20:00 onward. Text that cannot be parsed is never settled.
            var paidLocal = new DateTime(2026, 3, 10, 14, 0, 0, DateTimeKind.Local);
            string paid = paidLocal.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
            Assert.False(BeamSettlement.IsSettled(paid, paidLocal.Date.AddHours(19).AddMinutes(59)));
            Assert.True(BeamSettlement.IsSettled(paid, paidLocal.Date.AddHours(20)));
            Assert.True(BeamSettlement.IsSettled(paid, paidLocal.Date.AddDays(1).AddHours(8)));
            Assert.False(BeamSettlement.IsSettled("garbage", paidLocal));
        }

        [Fact]
        public async Task Refunder_PostsOncePollsToSuccessAndRemembers()
        {
            var api = new FakeApi();
            api.Refunds.Enqueue(() => Ok(new BeamQrData { refundId = "rf1" }));
            api.InquiryStatuses.Enqueue("PENDING");
            api.InquiryStatuses.Enqueue("SUCCEEDED");
            var marker = new BeamQrRefundMarker(File("marker.txt"));
            var refunder = new BeamQrRefunder(api, null, marker, NoDelay);

            // The single post returns rf1, and the polls then read PENDING and then SUCCEEDED.
            var result = await refunder.RefundAsync("ch1", new string('x', 300));
            Assert.Equal(BeamQrRefundOutcome.Succeeded, result.Outcome);
            Assert.Null(refunder.PendingRefundId);

            // A new refunder over the same marker file returns Succeeded without posting, which
            // shows the success was saved to disk.
            var again = await new BeamQrRefunder(api, null, new BeamQrRefundMarker(File("marker.txt")), NoDelay).RefundAsync("ch1", "r");
            Assert.Equal(BeamQrRefundOutcome.Succeeded, again.Outcome);
            Assert.Equal(1, api.RefundPosts);
        }

        [Fact]
        public async Task Refunder_NoRefundIdFailsAndClearsMarker()
        {
            var api = new FakeApi();
            // A failed response with no refund id gives Failed, with the message as its code. The
            // marker is cleared so that a later attempt may post.
            api.Refunds.Enqueue(() => new BeamQrResponse { success = new JValue(false), message = "denied" });
            var marker = new BeamQrRefundMarker(File("marker.txt"));

            var result = await new BeamQrRefunder(api, null, marker, NoDelay).RefundAsync("ch2", "r");
            Assert.Equal(BeamQrRefundOutcome.Failed, result.Outcome);
            Assert.Equal("denied", result.Code);
            Assert.Null(marker.MarkedAt("ch2"));
        }

        [Fact]
        public async Task Refunder_ThrownPostIsPendingAndBlocksASecondPost()
        {
            var api = new FakeApi();
            // A thrown post leaves the outcome unknown, so it is Pending. The saved marker then
            // blocks a second refunder within the TTL, and RefundPosts stays at 1.
            api.Refunds.Enqueue(() => throw new InvalidOperationException("timeout"));
            var marker = new BeamQrRefundMarker(File("marker.txt"));

            var first = await new BeamQrRefunder(api, null, marker, NoDelay).RefundAsync("ch3", "r");
            var second = await new BeamQrRefunder(api, null, marker, NoDelay).RefundAsync("ch3", "r");
            Assert.Equal(BeamQrRefundOutcome.Pending, first.Outcome);
            Assert.Equal(BeamQrRefundOutcome.Pending, second.Outcome);
            Assert.Equal(1, api.RefundPosts);
        }

        [Fact]
        public async Task Refunder_FailedRefundStatusReturnsFailureCode()
        {
            var api = new FakeApi();
            api.Refunds.Enqueue(() => Ok(new BeamQrData { refundId = "rf4" }));
            // The FAILED refund status is returned with the inquiry's failureCode, and the stored
            // refund id is removed.
            api.InquiryStatuses.Enqueue("FAILED");
            var marker = new BeamQrRefundMarker(File("marker.txt"));

            var result = await new BeamQrRefunder(api, null, marker, NoDelay).RefundAsync("ch4", "r");
            Assert.Equal(BeamQrRefundOutcome.Failed, result.Outcome);
            Assert.Equal("F1", result.Code);
            Assert.Null(marker.RefundIdOf("ch4"));
        }

        [Fact]
        public void PaidRegistry_ReservesAtomicallyAndPersistsUsedIds()
        {
            var registry = new BeamQrPaidRegistry(File("paid.txt"));
            // TryReserve is all-or-nothing: {c, a} fails because a is already reserved, and it
            // leaves c free, as the next call shows. " a " is expected to be trimmed, and a used
            // id stays blocked after Release.
            Assert.True(registry.TryReserve(new[] { "a", "b" }));
            Assert.False(registry.TryReserve(new[] { "c", "a" }));
            Assert.True(registry.TryReserve(new[] { "c" }));
            registry.MarkUsed(new[] { " a " });
            registry.Release(new[] { "a", "b" });
            Assert.False(registry.TryReserve(new[] { "a" }));

            // Only used ids are persisted, so b, which was only reserved, is gone after the
            // reload.
            var reloaded = new BeamQrPaidRegistry(File("paid.txt"));
            Assert.True(reloaded.IsUsed("a"));
            Assert.False(reloaded.IsUsed("b"));
        }

        [Fact]
        public void PaidRegistry_EvictsOldestBeyondLimit()
        {
            var registry = new BeamQrPaidRegistry(File("paid.txt"));
            // Limit + 1 ids are written, so the oldest, id0, is evicted and the newest is kept.
            for (int i = 0; i <= BeamQrPaidRegistry.Limit; i++) registry.MarkUsed(new[] { "id" + i });
            var reloaded = new BeamQrPaidRegistry(File("paid.txt"));
            Assert.False(reloaded.IsUsed("id0"));
            Assert.True(reloaded.IsUsed("id" + BeamQrPaidRegistry.Limit));
        }

        [Fact]
        public void PaidRegistry_LockedFileIsReadAgainAndNotOverwritten()
        {
            new BeamQrPaidRegistry(File("paid.txt")).MarkUsed(new[] { "a" });
            var registry = new BeamQrPaidRegistry(File("paid.txt"));
            // FileShare.None makes the write fail. The registry must still know a, and the file
            // must still contain a, rather than being replaced by the failed write.
            using (new FileStream(Path.Combine(_dir, "paid.txt"), FileMode.Open, FileAccess.Read, FileShare.None))
            {
                registry.MarkUsed(new[] { "b" });
            }
            Assert.True(registry.IsUsed("a"));
            Assert.True(new BeamQrPaidRegistry(File("paid.txt")).IsUsed("a"));
        }
    }
}
