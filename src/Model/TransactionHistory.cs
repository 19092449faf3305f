using System.Collections.Generic;

namespace solbeto.Model
{
    /// <summary>
    /// A sale transaction as the server returns it: totals, VAT settings, rounding and discount
    /// rules, staff and buyer, and the documents it references (tax invoice, receipt, quotation,
    /// credit delivery).
    /// </summary>
    public class TransactionHistory
    {
        public ShopCurrency currency { get; set; }
        public ReferenceTaxInvoiceAbbreviate reference_tax_invoice_abbreviate { get; set; }
        public double grand_total { get; set; }
        public SegmentDetail segment_detail_type { get; set; }
        public double tax_percent { get; set; }
        public List<Order> order_list { get; set; }
        public double service_charge_total { get; set; }
        public double service_charge_percent { get; set; }
        public double total_vat { get; set; }
        public double rounding_amount_exclude_vat { get; set; }
        public double rounding_amount { get; set; }
        public double before_service_charge { get; set; }
        public double discount { get; set; }
        public bool register_vat { get; set; }
        public bool product_tax_inclusive { get; set; }
        public int vat_layout { get; set; }
        public double sub_total { get; set; }
        public double sub_total_exclude_vat { get; set; }
        public double discount_by_bill { get; set; }
        public double discount_by_points { get; set; }
        public double paid { get; set; }
        public double change { get; set; }
        public bool multi_channel_payment { get; set; }
        public CashRegister cash_register { get; set; }
        public int version_code { get; set; }
        public Member buyer_detail { get; set; }
        public Staff staff_detail { get; set; }
        public string timestamp { get; set; }
        /// <summary>
        /// This is an IList, unlike the List fields, so any IList implementation may be assigned.
        /// </summary>
        public IList<SegmentDetail> segment_detail_type_list { get; set; }
        public List<Promotion> promotions { get; set; }
        public Staff actual_staff_detail { get; set; }
        public TransactionDeliveryInvoice reference_credit_delivery { get; set; }
        public bool installment_status { get; set; }
        public string _id { get; set; }
        public int segment_type { get; set; }
        public bool setting_shop_tax_inclusive { get; set; }
        /// <summary>
        /// Rounding rules come as an int rule plus a double value: one pair for prices and one for
        /// discounts.
        /// </summary>
        public int order_price_rounding_rule { get; set; }
        public double order_price_rounding_rule_value { get; set; }
        public bool ceiling_status { get; set; }
        public int order_discount_rounding_rule { get; set; }
        public double order_discount_rounding_rule_value { get; set; }
        public string code { get; set; }
        public double merchant_fee_total_exclude_vat { get; set; }
        public double merchant_fee_total { get; set; }
        public MerchantFeeData merchant_fee { get; set; }
        public string comment { get; set; }
        /// <summary>
        /// status is a string here, but an int on TaxInvoice.
        /// </summary>
        public string status { get; set; }
        public Staff staff_return_product { get; set; }
        public SegmentDetail return_segment_detail_type { get; set; }
        public double installment_balance { get; set; }
        public TransactionQuotation reference_quotation { get; set; }
        public string return_date { get; set; }
        public TaxInvoice reference_tax_invoice { get; set; }
        public ReceiptInvoiceExcludeTransaction reference_receipt { get; set; }
        public string codeTmp { get; set; }
        public ShippingInfomationData shipping_information { get; set; }
    }
}
