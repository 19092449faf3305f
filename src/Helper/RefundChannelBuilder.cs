/*
 * Turns a bill being cancelled into a refund plan: one row per paid segment, plus restrictions for
 * segments whose original channel cannot take the refund. Build reads the paid segments and
 * computes the net amount. Through IsRefundedAsCash it also computes the total that must go back
 * as cash instead, and adds that total either to the bill's cash row or to one added cash row.
 * CheckKbank, IsBeamSettled and HasBeamQrReference judge each channel against the supplied time.
 * After rows are edited, CalculateTotals checks that they add up to the net amount, and
 * BuildRequest turns them into the cancel request.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using solbeto.Extensions;
using solbeto.Helper.RefundChannels;
using solbeto.Model;
using solbeto.ViewModels;

namespace solbeto.Helper
{
    /// <summary>
    /// สร้างแผนการคืนเงินแบบรายช่องจากบิล และภาษาบิลปัจจุบัน.
    /// </summary>
    public static class RefundChannelBuilder
    {
        /// <summary>
        /// เวลาตัดยอด KBANK.
        /// </summary>
        private static readonly TimeSpan KbankSettlementTime = new TimeSpan(23, 0, 0);

        /// <summary>
        /// ประเภทช่องที่ต้อง refresh เวลาก่อนส่งคำขอคืนเงิน.
        /// </summary>
        private static readonly HashSet<int> AutoTimestampPayTypes = new HashSet<int>()
        {
            (int)PaymentType.CASHIER_MONITORING_EDC,
            (int)PaymentType.EDC_POINT_CENTER,
            (int)PaymentType.KBANK_PAYMENT,
            (int)PaymentType.KBANK_QR_PAYMENT,
            (int)PaymentType.KBANK_QR_STATIC_PAYMENT,
            (int)PaymentType.KTC_QR_PAYMENT,
            (int)PaymentType.KTC_POINT_QR,
            (int)PaymentType.BEAM_QR_PAYMENT,
        };

        /// <summary>
        /// จำนวนทศนิยมต่ำสุดสำหรับการเทียบยอดคืนเงิน.
        /// </summary>
        private const int MinDecimals = 2;

        /// <summary>
        /// คีย์ข้อความเงื่อนไขการคืนเงิน.
        /// </summary>
        public const string BeamNoReferenceKey = "BeamRefundNoReference";
        /// <summary>
        /// Restrictions carry these values as keys in RefundRestriction.Messages, not as display
        /// text; GetKbankMessages emits the three KBANK keys in a fixed order.
        /// </summary>
        public const string KbankInvalidReferenceKey = "RefundConditionKbankInvalidReference";
        public const string KbankOtherBankKey = "RefundConditionKbankOtherBank";
        public const string KbankSettledKey = "RefundConditionKbankSettled";
        public const string BeamSettledKey = "RefundConditionBeamSettled";
        public const string BeamBoltSettledKey = "RefundConditionBeamBoltSettled";
        public const string DeviceNotSupportedKey = "RefundConditionDeviceNotSupported";

        /// <summary>
        /// สร้างแผนการคืนเงินจากข้อมูลบิล.
        /// </summary>
        /// <param name="bill">บิลที่ต้องการยกเลิก.</param>
        /// <param name="currencyDecimals">จำนวนทศนิยมของสกุลเงินต้นทาง.</param>
        /// <param name="now">เวลาปัจจุบัน.</param>
        /// <param name="titleOf">ฟังก์ชันแปลชื่อช่องตามภาษาปัจจุบัน.</param>
        /// <returns>แผนการคืนเงิน.</returns>
        public static RefundChannelPlan Build(TransactionHistory bill, int currencyDecimals, DateTime now, Func<SegmentDetail, string> titleOf)
        {
            // At least two decimals are always used, so even a zero-decimal currency is compared
            // to two places.
            var decimals = Math.Max(currencyDecimals, MinDecimals);
            var net = GetNetAmount(bill, decimals);
            var paidSegments = GetPaidSegments(bill);
            // With exactly one paid segment, most locked rows take the net amount instead of the
            // segment price, so that row alone covers the whole refund.
            var isSingleSegment = paidSegments.Count == 1;
            var result = new RefundChannelPlan
            {
                NetAmount = net,
                Decimals = decimals,
                Change = bill.change,
                HasKbank = paidSegments.Any(s => s.pay_type == (int)PaymentType.KBANK_PAYMENT),
                HasBeam = paidSegments.Any(s => s.pay_type == (int)PaymentType.BEAM_QR_PAYMENT),
                HasBeamBolt = paidSegments.Any(IsBeamBolt)
            };

            var hasCash = paidSegments.Any(s => s.pay_type == (int)PaymentType.CASH);
            // fallbackCash is summed before any row exists because the whole amount must later
            // land in a single row: the CASH case adds it to the bill's cash row, or
            // addFallbackCashRow puts it in a new one. Example: a settled KBANK segment of 300
            // plus cash 500 gives fallbackCash 300.
            var fallbackCash = paidSegments
                .Where(s => IsRefundedAsCash(s, now))
                .Sum(s => ToMoney(s.price, decimals));
            bool isFallbackCashRowAdded = false;

            // เพิ่มแถวเงินสดสำหรับช่องที่ไม่สามารถคืนผ่านช่องเดิมได้.
            Action addFallbackCashRow = () =>
            {
                // When the bill has a cash segment, the fallback amount is added in the CASH case
                // instead. The flag stops several restricted segments from adding more than one
                // row, and that single row carries the full fallbackCash total at the position of
                // the first restricted segment.
                if (hasCash || isFallbackCashRowAdded)
                {
                    return;
                }

                var cash = new SegmentDetail { pay_type = (int)PaymentType.CASH };
                // The added cash row is unlocked (false), so its amount stays editable.
                result.Rows.Add(NewRow(cash, titleOf(cash), (double)fallbackCash, false));
                isFallbackCashRowAdded = true;
            };

            foreach (var segment in paidSegments)
            {
                var title = titleOf(segment);
                // Every segment is listed in PaidChannels, whether it ends up as a row, a
                // restriction or neither.
                result.PaidChannels.Add(new RefundPaidChannel
                {
                    Title = title,
                    Price = segment.price
                });

                var rowPrice = isSingleSegment ? (double)net : segment.price;

                // Each restricted branch below must match a true result from IsRefundedAsCash for
                // the same segment. Otherwise the restricted amount would be missing from
                // fallbackCash, or the cash row would not match the restrictions.
                switch ((PaymentType)segment.pay_type)
                {
                    case PaymentType.KBANK_PAYMENT:
                        var kbank = CheckKbank(segment, now);
                        var kbankMessages = GetKbankMessages(kbank);
                        // An empty message list means the card payment can be voided through
                        // KBANK, so it gets a locked row.
                        if (kbankMessages.Count == 0)
                        {
                            result.Rows.Add(NewRow(segment, title, rowPrice, true));
                        }
                        else
                        {
                            result.Restrictions.Add(new RefundRestriction
                            {
                                Title = title,
                                Messages = kbankMessages
                            });
                            addFallbackCashRow();
                        }
                        break;

                    case PaymentType.CASHIER_MONITORING_EDC:
                        // The KTC QR test comes before the Beam bolt test, so a KTC QR segment
                        // only ever gets the device restriction.
                        if (CancelBillDialogViewModel.IsKTCQRSegment(segment))
                        {
                            // KTC QR ยังไม่รองรับการคืนเงินบน terminal handler.
                            result.Restrictions.Add(NewDeviceRestriction(title));
                            addFallbackCashRow();
                        }
                        else
                        {
                            if (IsBeamBolt(segment) && IsBeamSettled(segment, now))
                            {
                                result.Restrictions.Add(new RefundRestriction
                                {
                                    Title = title,
                                    Messages = new List<string> { BeamBoltSettledKey }
                                });
                                addFallbackCashRow();
                                // This break leaves the switch, so a settled Beam bolt segment
                                // gets no terminal row.
                                break;
                            }

                            var edcRow = NewRow(segment, title, rowPrice, true);
                            // Voiding on the terminal is offered only when the segment has
                            // edc_detail, and VoidOnTerminal starts at that same value.
                            edcRow.CanVoidOnTerminal = segment.edc_detail != null;
                            edcRow.VoidOnTerminal = edcRow.CanVoidOnTerminal;
                            result.Rows.Add(edcRow);
                        }
                        break;

                    case PaymentType.KTC_POINT_QR:
                        // KTC Point QR ยังไม่รองรับการคืนเงินบน terminal handler.
                        result.Restrictions.Add(NewDeviceRestriction(title));
                        addFallbackCashRow();
                        break;

                    case PaymentType.BEAM_QR_PAYMENT:
                        // The missing reference is checked before settlement, so a Beam QR segment
                        // gets one restriction message, never both.
                        if (!HasBeamQrReference(segment))
                        {
                            // Attended backend Beam QR refund ต้องมี reference_number.
                            result.Restrictions.Add(new RefundRestriction
                            {
                                Title = title,
                                Messages = new List<string> { BeamNoReferenceKey }
                            });
                            addFallbackCashRow();
                        }
                        else if (IsBeamSettled(segment, now))
                        {
                            result.Restrictions.Add(new RefundRestriction
                            {
                                Title = title,
                                Messages = new List<string> { BeamSettledKey }
                            });
                            addFallbackCashRow();
                        }
                        else
                        {
                            var beamRow = NewRow(segment, title, rowPrice, true);
                            beamRow.IsBeamQrRefund = true;
                            result.Rows.Add(beamRow);
                        }
                        break;

                    case PaymentType.CASH:
                        // Example: cash 500, change 20 and fallbackCash 300 give a cash row of
                        // 780. If the result is negative, no cash row is added. Because hasCash is
                        // true, addFallbackCashRow adds none either.
                        var cashPrice = ToMoney(segment.price, decimals) - ToMoney(bill.change, decimals) + fallbackCash;
                        if (cashPrice >= 0)
                        {
                            result.Rows.Add(NewRow(segment, title, (double)cashPrice, false));
                        }
                        break;

                    case PaymentType.KBANK_QR_PAYMENT:
                    case PaymentType.KBANK_QR_STATIC_PAYMENT:
                    case PaymentType.KTC_QR_PAYMENT:
                        // These QR types always take the full net amount, even when the bill has
                        // several segments.
                        result.Rows.Add(NewRow(segment, title, (double)net, true));
                        break;

                    case PaymentType.EDC_POINT_CENTER:
                    case PaymentType.POINT_QR_PAYMENT:
                    case PaymentType.KBANK_PAYMENT_INQUIRY:
                    case PaymentType.BNPL_PAYMENT:
                        result.Rows.Add(NewRow(segment, title, rowPrice, true));
                        break;

                    // UNDEFINED, ZERO_INTEREST_TWO_MONTHS_PAYMENT and MERCHANT_EMPLOYEE_PAYMENT
                    // produce no row and no restriction, and IsRefundedAsCash leaves them out of
                    // fallbackCash.
                    case PaymentType.UNDEFINED:
                        break;

                    case PaymentType.ZERO_INTEREST_TWO_MONTHS_PAYMENT:
                        break;

                    case PaymentType.MERCHANT_EMPLOYEE_PAYMENT:
                        break;

                    default:
                        // Any other type gets an unlocked row at its own price, even when it is
                        // the only segment.
                        result.Rows.Add(NewRow(segment, title, segment.price, false));
                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// ตรวจว่าช่องชำระเดิมถูกคืนเป็นเงินสดจริงหรือไม่.
        /// </summary>
        private static bool IsRefundedAsCash(SegmentDetail segment, DateTime now)
        {
            // The conditions in this switch mirror the restricted branches in Build. A true result
            // means the segment's price is added to fallbackCash.
            switch ((PaymentType)segment.pay_type)
            {
                case PaymentType.KTC_POINT_QR:
                    return true;
                case PaymentType.KBANK_PAYMENT:
                    // A KBANK segment is refunded as cash whenever a void is not allowed, which
                    // covers any of the three GetKbankMessages conditions.
                    return !CheckKbank(segment, now).IsVoidAllowed;
                case PaymentType.BEAM_QR_PAYMENT:
                    return !HasBeamQrReference(segment) || IsBeamSettled(segment, now);
                case PaymentType.CASHIER_MONITORING_EDC:
                    return CancelBillDialogViewModel.IsKTCQRSegment(segment) ||
                           (IsBeamBolt(segment) && IsBeamSettled(segment, now));
                default:
                    return false;
            }
        }

        /// <summary>
        /// ตรวจว่าเป็น Beam bolt.
        /// </summary>
        public static bool IsBeamBolt(SegmentDetail segment)
        {
            // A Beam bolt is a cashier-monitored EDC segment that IsBeamPayment identifies as
            // Beam. Null gives false.
            return segment != null &&
                   segment.pay_type == (int)PaymentType.CASHIER_MONITORING_EDC &&
                   segment.IsBeamPayment();
        }

        /// <summary>
        /// ตรวจว่า Beam bolt/Beam QR เลยเวลาตัดยอดแล้ว.
        /// </summary>
        public static bool IsBeamSettled(SegmentDetail segment, DateTime now)
        {
            // The settlement rule lives in BeamSettlement.IsSettled, which receives the segment's
            // timestamp string. A null segment counts as not settled.
            return segment != null && BeamSettlement.IsSettled(segment.timestamp, now);
        }

        /// <summary>
        /// ตรวจว่า Beam QR ช่องนี้ attended backend refund ได้.
        /// </summary>
        public static bool HasBeamQrReference(SegmentDetail segment)
        {
            // A reference that is only whitespace counts as missing.
            return segment != null && !string.IsNullOrWhiteSpace(segment.reference_number);
        }

        /// <summary>
        /// ตรวจเงื่อนไข KBANK.
        /// </summary>
        public static RefundKbankStatus CheckKbank(SegmentDetail segment, DateTime now)
        {
            // IsOtherBank is true when the note is empty or contains "API" in any letter case.
            var result = new RefundKbankStatus
            {
                HasReference = !string.IsNullOrEmpty(segment.reference_number),
                IsOtherBank = string.IsNullOrEmpty(segment.note) || segment.note.IndexOf("API", StringComparison.OrdinalIgnoreCase) >= 0
            };

            // Without a reference, the date test passes and only the 23:00 cutoff applies. With a
            // reference whose date cannot be parsed, isKbankDate stays false, so the segment
            // counts as settled. Example: a parsed date equal to today gives not settled at 22:59
            // and settled at 23:00; any other date gives settled.
            bool isKbankDate = !result.HasReference;
            if (result.HasReference && TryGetKbankDate(segment.reference_number, out DateTime kbankDate))
            {
                isKbankDate = kbankDate.Date == now.Date;
            }

            result.IsSettled = !isKbankDate || now.TimeOfDay >= KbankSettlementTime;
            return result;
        }

        /// <summary>
        /// คำนวณยอดรวมและเงินเกิน/ขาด.
        /// </summary>
        public static RefundTotals CalculateTotals(IList<RefundChannelRow> rows, decimal net, int decimals)
        {
            // Row prices are rounded to decimals before summing, so floating-point noise in Price
            // cannot leave a tiny nonzero remainder.
            var total = rows.Sum(r => ToMoney(r.Price, decimals));
            var remaining = net - total;
            // For a zero net amount, completeness needs exactly one row. Otherwise every row must
            // be above zero. Example: net 780 with rows 500 and 280 is complete, while rows 780
            // and 0 are not, because of the zero row.
            var allPositive = net == 0
                ? rows.Count == 1
                : rows.All(r => ToMoney(r.Price, decimals) > 0);

            return new RefundTotals
            {
                Total = total,
                Remaining = remaining,
                IsComplete = rows.Count > 0 && remaining == 0 && allPositive
            };
        }

        /// <summary>
        /// สร้างคำขอจากแถวที่ผ่านการแก้ไข.
        /// </summary>
        public static CancelBillRequest BuildRequest(IEnumerable<RefundChannelRow> rows, string note, string staffReturnProductId, bool notReturnProduct, DateTime now)
        {
            // Segments are sorted by pay_type in ascending order, and the first becomes
            // return_segment_detail_type. With no rows, that field is null and the list is empty.
            var returnSegments = rows
                .Select(r => ToReturnSegment(r, now))
                .OrderBy(s => s.pay_type)
                .ToList();

            return new CancelBillRequest
            {
                note = note,
                return_segment_detail_type = returnSegments.FirstOrDefault(),
                return_segment_detail_type_list = returnSegments,
                staff_return_product_id = staffReturnProductId,
                not_return_product = notReturnProduct
            };
        }

        /// <summary>
        /// ตรวจว่าค่านี้ถูกตัดจาก shop decimals.
        /// </summary>
        public static bool IsCutByShopDecimals(double value, int shopDecimals, int decimals)
        {
            // Example: 10.125 with shopDecimals 2 and decimals 3 rounds to 10.13 and 10.125, so
            // the result is true.
            return ToMoney(value, shopDecimals) != ToMoney(value, decimals);
        }

        /// <summary>
        /// ปัดยอดตามจำนวนทศนิยม.
        /// </summary>
        public static double RoundPrice(double value, int decimals)
        {
            // The value is rounded through decimal before being returned as double.
            return (double)ToMoney(value, decimals);
        }

        /// <summary>
        /// แปลง double เป็น decimal money ตาม currency decimals.
        /// </summary>
        /// <param name="value">ค่าเงิน.</param>
        /// <param name="decimals">จำนวนทศนิยม.</param>
        /// <returns>ค่าเงิน decimal.</returns>
        private static decimal ToMoney(double value, int decimals)
        {
            // Midpoints round away from zero, so 2.345 at two decimals becomes 2.35 and -2.345
            // becomes -2.35.
            return Math.Round((decimal)value, decimals, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// คำนวณ net amount ของบิล.
        /// </summary>
        private static decimal GetNetAmount(TransactionHistory bill, int decimals)
        {
            // The rounding amount is added before rounding, so the two values are rounded once as
            // a sum.
            return Math.Round((decimal)bill.grand_total + (decimal)bill.rounding_amount, decimals, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// ดึงรายการชำระเงินของบิล.
        /// </summary>
        public static List<SegmentDetail> GetPaidSegments(TransactionHistory bill)
        {
            // A non-empty segment list wins over the single segment, and null entries are dropped
            // from it. With neither, the result is an empty list, which gives Build no rows.
            if (bill.segment_detail_type_list != null && bill.segment_detail_type_list.Count > 0)
            {
                return bill.segment_detail_type_list.Where(s => s != null).ToList();
            }

            if (bill.segment_detail_type != null)
            {
                return new List<SegmentDetail> { bill.segment_detail_type };
            }

            return new List<SegmentDetail>();
        }

        /// <summary>
        /// แปลงสถานะ KBANK เป็น stable message keys.
        /// </summary>
        private static List<string> GetKbankMessages(RefundKbankStatus status)
        {
            // The checks always run in the same order, so a segment that fails all three gets
            // reference, other-bank and settled keys in that order.
            var result = new List<string>();
            if (!status.HasReference)
            {
                result.Add(KbankInvalidReferenceKey);
            }

            if (status.IsOtherBank)
            {
                result.Add(KbankOtherBankKey);
            }

            if (status.IsSettled)
            {
                result.Add(KbankSettledKey);
            }

            return result;
        }

        /// <summary>
        /// แปลงวันที่จาก KBANK reference.
        /// </summary>
        private static bool TryGetKbankDate(string reference, out DateTime created)
        {
            created = default(DateTime);
            if (string.IsNullOrEmpty(reference))
            {
                return false;
            }

            // The date is taken from the text between the first and second underscore and parsed
            // with the invariant culture. A reference without an underscore returns false.
            var splitString = reference.Split('_');
            return splitString.Length > 1 && DateTime.TryParse(splitString[1], CultureInfo.InvariantCulture, DateTimeStyles.None, out created);
        }

        /// <summary>
        /// สร้างแถวคืนเงินชุดเดียว. ชื่อแปลตามภาษาปัจจุบันตอนสร้างแถว.
        /// </summary>
        private static RefundChannelRow NewRow(SegmentDetail segment, string title, double price, bool isLocked)
        {
            // SourcePrice always keeps the segment's own price, even when Price was set to the net
            // amount or a cash-adjusted total.
            return new RefundChannelRow
            {
                PayType = segment.pay_type,
                Title = title,
                Price = price,
                IsLocked = isLocked,
                Segment = segment,
                SourcePrice = segment.price
            };
        }

        /// <summary>
        /// สร้างข้อความ restriction อุปกรณ์ที่ยังไม่รองรับ, ภาษาปัจจุบัน.
        /// </summary>
        private static RefundRestriction NewDeviceRestriction(string title)
        {
            return new RefundRestriction
            {
                Title = title,
                Messages = new List<string> { DeviceNotSupportedKey }
            };
        }

        /// <summary>
        /// แปลงแถวคืนเงินเป็น segment ที่ส่งแบ็กเอนด์.
        /// </summary>
        private static SegmentDetail ToReturnSegment(RefundChannelRow row, DateTime now)
        {
            // The JSON round trip builds a separate SegmentDetail, so changing price and timestamp
            // below leaves row.Segment untouched.
            var segment = JsonConvert.DeserializeObject<SegmentDetail>(JsonConvert.SerializeObject(row.Segment));
            segment.price = row.Price;

            if (AutoTimestampPayTypes.Contains(segment.pay_type) || string.IsNullOrEmpty(segment.timestamp))
            {
                // Listed auto-timestamp types, and segments with no timestamp, get the current
                // time in UTC with millisecond precision and a trailing Z.
                segment.timestamp = now.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
            }

            return segment;
        }
    }
}
