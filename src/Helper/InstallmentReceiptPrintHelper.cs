using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using solbeto.Model;
using solbeto.Model.Enum;

namespace solbeto.Helper
{
    /// <summary>
    /// Builds the sell-on-credit print job by mutating the passed TransactionData in place. After
    /// the call, the caller's object carries the receipt code, paid/change and segment fields set
    /// here.
    /// </summary>
    public static class InstallmentReceiptPrintHelper
    {
        public static PrintReceipt Build(
            TransactionData transactionData,
            string receiptCode,
            string receiptCreateIso,
            Installment installment,
            IEnumerable<Installment> installmentsHistory,
            TransactionHistory receiptTransaction)
        {
            // Apply tax/rounding/ceiling to order_list before printing
            ShopHelper.Instance.HandleUpdateOrderListForReceipt(
                transactionData.order_list,
                transactionData.buyer_detail,
                transactionData.order_price_rounding_rule,
                transactionData.order_price_rounding_rule_value,
                transactionData.ceiling_status,
                transactionData.setting_shop_tax_inclusive,
                transactionData.order_discount_rounding_rule,
                transactionData.order_discount_rounding_rule_value);

            // Replaces the transaction's code so the printed receipt shows the installment
            // receipt's code.
            transactionData.code = receiptCode;

            // Installment-specific: สร้าง InstallmentData จาก Installment แล้วใส่ใบเสร็จ
            InstallmentData installmentReceipt = null;
            if (installment != null)
            {
                installmentReceipt = new InstallmentData
                {
                    _id = installment._id,
                    installment_number = installment.installment_number,
                    transaction_ref = installment.transaction_ref,
                    receipt_ref = installment.receipt_ref,
                    amount_pay = installment.amount_pay,
                    balance_owed = installment.balance_owed,
                    segment_type = installment.segment_type,
                    due_date = installment.due_date,
                    pay_status = installment.pay_status,
                    note = installment.note
                };

                // Owed total is grand_total plus rounding, e.g. 1000.00 + 0.25 = 1000.25. With
                // balance_owed 400.25 the printed installment_balance is 600.00. Both steps round
                // to 2 places, away from zero.
                double totalOwed = Math.Round(transactionData.grand_total + transactionData.rounding_amount, 2, MidpointRounding.AwayFromZero);
                transactionData.installment_balance = Math.Round(totalOwed - installment.balance_owed, 2, MidpointRounding.AwayFromZero);
            }

            // เลือก paid/change/segment_detail_type จาก TransactionHistory ถ้ามี
            if (receiptTransaction != null)
            {
                transactionData.paid = receiptTransaction.paid;
                transactionData.change = receiptTransaction.change;
            }

            // The installment's own segment wins over the transaction history's. The list is
            // reduced to that single entry.
            if (installment != null && installment.segment_detail_type != null)
            {
                transactionData.segment_detail_type_list.Clear();
                transactionData.segment_detail_type_list.Add(installment.segment_detail_type);
                transactionData.segment_detail_type = installment.segment_detail_type;
                transactionData.segment_type = installment.segment_type;
            }
            else if (receiptTransaction != null && receiptTransaction.segment_detail_type != null)
            {
                transactionData.segment_detail_type_list.Clear();
                // A null or empty history list falls back to the single segment_detail_type, so
                // the list is never left empty in this branch.
                var segmentList = receiptTransaction.segment_detail_type_list ?? new List<SegmentDetail>();
                if (segmentList.Count <= 0)
                {
                    segmentList = new List<SegmentDetail> { receiptTransaction.segment_detail_type };
                }
                foreach (var s in segmentList)
                {
                    transactionData.segment_detail_type_list.Add(s);
                }
                transactionData.segment_detail_type = receiptTransaction.segment_detail_type;
                transactionData.segment_type = receiptTransaction.segment_type;
            }

            return new PrintReceipt
            {
                transaction = transactionData,
                type = PrintReceiptType.ReceiptSellOnCredit,
                installmentsHistory = installment != null && installmentsHistory != null
                    ? installmentsHistory.ToList()
                    : null,
                installmentReceiptOverride = installmentReceipt,
                receiptDateTimeOverride = FormatReceiptDateTime(receiptCreateIso),
                isForcePrint = true
            };
        }

        /// <summary>
        /// แปลง ISO datetime (UTC) ให้เป็น Local
        /// </summary>
        public static DateTime? ParseServerLocalTime(string value)
        {
            if (string.IsNullOrEmpty(value)) return null;
            // AssumeUniversal treats text without an offset as UTC, and AdjustToUniversal converts
            // text with an offset to UTC. Either way dt is UTC; unparseable text yields null.
            if (!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime dt)) return null;
            return DateTime.SpecifyKind(dt, DateTimeKind.Utc).ToLocalTime();
        }

        /// <summary>
        /// แปลงเป็น string ในรูป "dd/MM/yyyy HH:mm:ss" (ฝั่ง print ใช้ตาม)
        /// </summary>
        public static string FormatReceiptDateTime(string value)
        {
            var local = ParseServerLocalTime(value);
            // A fixed en-US culture keeps the Gregorian year and Western digits whatever the
            // machine's current culture is. Returns null when the value is empty or unparseable.
            return local?.ToString("dd/MM/yyyy HH:mm:ss", new CultureInfo("en-US"));
        }
    }
}
