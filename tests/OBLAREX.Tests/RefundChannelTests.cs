using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using solbeto.Helper;
using solbeto.Model;
using Xunit;

namespace OBLAREX.Tests
{
    // The refund plan RefundBillDialogViewModel builds from a bill (pay_type 1 cash, 2 hand-keyed
    // credit card, 4 QR code, 11 KBank QR, 15 Beam QR).
    public class RefundChannelTests
    {
        /// <summary>
        /// A fixed local "now" at 10:00 keeps the same-day, before-23:00 and settlement checks from
        /// depending on when the tests run.
        /// </summary>
        private static readonly DateTime Now = new DateTime(2026, 3, 10, 10, 0, 0, DateTimeKind.Local);

        private static SegmentDetail Seg(int payType, double price, string reference = null, string timestamp = null)
            => new SegmentDetail { pay_type = payType, price = price, reference_number = reference, timestamp = timestamp };

        private static TransactionHistory Bill(double grandTotal, double rounding, double change, params SegmentDetail[] segments)
            => new TransactionHistory { grand_total = grandTotal, rounding_amount = rounding, change = change, segment_detail_type_list = segments.ToList() };

        private static string Title(SegmentDetail segment) => "pay" + segment.pay_type;

        /// <summary>
        /// Segment timestamps are UTC text in this shape. Now.AddHours(-1) gives 09:00 local,
        /// converted to UTC.
        /// </summary>
        private static string Utc(DateTime time) => time.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

        [Fact]
        public void Build_BlockedKbankQrAmountGoesToTheCashRowLessChange()
        {
            // Cash 500 and a KBank QR 300 with no reference, less 20 change: the single cash row
            // refunds 500 + 300 - 20 = 780.
            var plan = RefundChannelBuilder.Build(Bill(780, 0, 20, Seg(1, 500), Seg(11, 300)), 0, Now, Title);

            var cash = Assert.Single(plan.Rows);
            Assert.Equal((1, 780d, false), (cash.PayType, cash.Price, cash.IsLocked));
            // The one restriction carries both KBank messages, because the QR segment has no
            // reference and no note.
            Assert.Equal(new[] { RefundChannelBuilder.KbankInvalidReferenceKey, RefundChannelBuilder.KbankOtherBankKey }, Assert.Single(plan.Restrictions).Messages);
            Assert.Equal(2, plan.Decimals);
            Assert.True(RefundChannelBuilder.CalculateTotals(plan.Rows, plan.NetAmount, plan.Decimals).IsComplete);

            // Lowering the cash row to 700 leaves 780 - 700 = 80 unrefunded, so the plan is no
            // longer complete.
            cash.Price = 700;
            var under = RefundChannelBuilder.CalculateTotals(plan.Rows, plan.NetAmount, plan.Decimals);
            Assert.Equal(80m, under.Remaining);
            Assert.False(under.IsComplete);
        }

        [Fact]
        public void Build_WithoutCashBlockedChannelsShareOneCashRowAndBeamQrRefundsUntilSettlement()
        {
            // There is no cash segment: a Beam QR 100 without a reference, a Beam QR 50 charged an
            // hour earlier, and a KBank QR 30 without a reference.
            var bill = Bill(180, 0, 0, Seg(15, 100), Seg(15, 50, "ch_1", Utc(Now.AddHours(-1))), Seg(11, 30));

            var plan = RefundChannelBuilder.Build(bill, 2, Now, Title);
            // The Beam 100 and the KBank 30 merge into one cash row of 130. The referenced Beam 50
            // keeps its own locked row.
            Assert.Equal(new[] { (1, 130d, false), (15, 50d, true) }, plan.Rows.Select(r => (r.PayType, r.Price, r.IsLocked)));
            Assert.True(plan.Rows[1].IsBeamQrRefund);
            Assert.Equal(RefundChannelBuilder.BeamNoReferenceKey, plan.Restrictions[0].Messages.Single());
            // One restriction each for the Beam without a reference and the blocked KBank QR.
            Assert.Equal(2, plan.Restrictions.Count);

            // By 20:00 the same day the referenced Beam charge counts as settled, so the whole 180
            // moves to the cash row.
            var late = RefundChannelBuilder.Build(bill, 2, Now.Date.AddHours(20), Title);
            Assert.Equal(180d, Assert.Single(late.Rows).Price);
            Assert.Equal(RefundChannelBuilder.BeamSettledKey, late.Restrictions[1].Messages.Single());
        }

        [Fact]
        public void CheckKbank_VoidOnlySameBankSameDayBeforeElevenPm()
        {
            // The segment has no timestamp, so the only date it carries is in its reference.
            var kbankQr = Seg(11, 99.98, "KB_2026-03-10_0001");
            kbankQr.note = "card";

            // The grand total 99.98 plus rounding 0.02 gives a locked KBank row of 100.
            var plan = RefundChannelBuilder.Build(Bill(99.98, 0.02, 0, kbankQr), 2, Now, Title);
            Assert.Equal((11, 100d, true), plan.Rows.Select(r => (r.PayType, r.Price, r.IsLocked)).Single());
            // Void is open up to 22:59 and closed from 23:00 and on the next day.
            Assert.True(RefundChannelBuilder.CheckKbank(kbankQr, Now.Date.AddHours(22).AddMinutes(59)).IsVoidAllowed);
            Assert.False(RefundChannelBuilder.CheckKbank(kbankQr, Now.Date.AddHours(23)).IsVoidAllowed);
            Assert.False(RefundChannelBuilder.CheckKbank(kbankQr, Now.AddDays(1)).IsVoidAllowed);
            // The note decides the bank: "card" is treated as the same bank, "via api" as another
            // bank.
            kbankQr.note = "via api";
            Assert.True(RefundChannelBuilder.CheckKbank(kbankQr, Now).IsOtherBank);
        }

        // A hand-keyed credit card (pay_type 2) carries no KBank reference; it is refunded on its own
        // channel, not blocked by the KBank QR checks and moved to cash.
        [Fact]
        public void Build_HandKeyedCardKeepsItsOwnChannel()
        {
            var plan = RefundChannelBuilder.Build(Bill(300, 0, 0, Seg(2, 300)), 2, Now, Title);

            Assert.Equal((2, 300d, false), plan.Rows.Select(r => (r.PayType, r.Price, r.IsLocked)).Single());
            Assert.Empty(plan.Restrictions);
            Assert.False(plan.HasKbank);
        }

        // KTC QR paid through the monitoring EDC (pay_type 9) cannot be refunded on the terminal; its
        // amount moves to a cash row like the other blocked channels.
        [Fact]
        public void Build_KtcQrOnMonitoringEdcMovesToCash()
        {
            var ktcQr = Seg(9, 120);
            // The KTC provider with the promptpay type on a pay_type 9 segment is what marks it as
            // unsupported on the device.
            ktcQr.edc_detail = new EDCPayment { provider_name = "KTC", type = "promptpay" };

            var plan = RefundChannelBuilder.Build(Bill(200, 0, 0, ktcQr, Seg(2, 80)), 2, Now, Title);

            // The moved 120 comes first as cash, and the card's 80 keeps its own unlocked row.
            Assert.Equal(new[] { (1, 120d, false), (2, 80d, false) }, plan.Rows.Select(r => (r.PayType, r.Price, r.IsLocked)));
            Assert.Equal(RefundChannelBuilder.DeviceNotSupportedKey, Assert.Single(plan.Restrictions).Messages.Single());
            Assert.True(RefundChannelBuilder.CalculateTotals(plan.Rows, plan.NetAmount, plan.Decimals).IsComplete);
        }

        [Fact]
        public void BuildRequest_SortsByPayTypeAndStampsDeviceAndUndatedChannels()
        {
            var rows = new List<RefundChannelRow>
            {
                new RefundChannelRow { Price = 40, Segment = Seg(15, 50, "ch_1", "2026-03-10T02:00:00Z") },
                new RefundChannelRow { Price = 10, Segment = Seg(1, 10, null, "2026-03-10T03:00:00Z") },
                new RefundChannelRow { Price = 5, Segment = Seg(4, 5) }
            };

            // The third argument shows up as not_return_product.
            var request = RefundChannelBuilder.BuildRequest(rows, "wrong size", null, true, Now);

            // The stamp carries milliseconds, unlike the Utc helper above.
            string stamp = Now.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
            var sent = request.return_segment_detail_type_list;
            // Rows are sent in pay_type order 1, 4, 15. Cash keeps its own timestamp. The undated
            // QR and the Beam row are stamped with now, even though the Beam row had a timestamp.
            // The price sent is the row's 40, not the segment's 50.
            Assert.Equal(new[] { (1, 10d, "2026-03-10T03:00:00Z"), (4, 5d, stamp), (15, 40d, stamp) }, sent.Select(s => (s.pay_type, s.price, s.timestamp)));
            // The single-segment field holds the same instance as the first list entry.
            Assert.Same(sent[0], request.return_segment_detail_type);
            // The row's own segment is left at 50, so the request is built on copies.
            Assert.Equal(50, rows[0].Segment.price);
            Assert.True(request.not_return_product);
        }
    }
}
