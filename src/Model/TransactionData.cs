/*
 * Holds one sale transaction as a Realm-persisted object: its amounts, discounts, tax and rounding
 * settings, the people and register involved, related documents, and its order and promotion
 * lists. Realm stores every property except the two marked Ignored, and code and isSync are
 * indexed so queries that filter on them avoid a full scan. CreateDeepCopy hands back a detached
 * copy through Helper.ObjectCopier. ToString gives a short identity summary for logs or debugging.
 */
using Newtonsoft.Json;
using solbeto;
using solbeto.Interface;
using PropertyChanged;
using Realms;
using System;
using System.Collections.Generic;
using System.Windows;

namespace solbeto.Model
{
    /// <summary>
    /// Preserve on the class, and again on each member, keeps the build linker from stripping
    /// properties that are only reached by reflection, as Realm and JSON serialization reach them.
    /// </summary>
    [Preserve(AllMembers = true)]
    public class TransactionData : RealmObject, IPrototype<TransactionData>
    {
        /// <summary>
        /// Each instance built in code gets a fresh GUID string, so new transactions have distinct
        /// keys unless transaction_id is assigned by hand. A plain Realm Add of an object whose key
        /// already exists throws, while an update-style Add overwrites the stored row.
        /// </summary>
        [PrimaryKey][DoNotNotify][Preserve]
        public string transaction_id { get; set; }=Guid.NewGuid().ToString();
        /// <summary>
        /// Indexed so that lookups by code stay fast as the number of stored transactions grows;
        /// unlike the primary key, the index does not force values to be unique.
        /// </summary>
        [Indexed][DoNotNotify][Preserve]
        public string code { get; set; }
        /// <summary>
        /// DoNotNotify here and on the other settable properties stops the PropertyChanged weaver
        /// from adding its own change-notification code to these setters.
        /// </summary>
        [DoNotNotify][Preserve]
        public string codeTmp { get; set; }
        [DoNotNotify][Preserve]
        public string _id { get; set; }
        [DoNotNotify][Preserve]
        public double discount { get; set; }
        [DoNotNotify][Preserve]
        public double discount_by_points { get; set; }
        [DoNotNotify][Preserve]
        public double discount_by_promotion { get; set; }
        [DoNotNotify][Preserve]
        public double discount_by_bill { get; set; }
        [DoNotNotify][Preserve]
        public bool point_status { get; set; }
        [DoNotNotify][Preserve]
        public double tax_percent { get; set; }
        [DoNotNotify][Preserve]
        public double total_weight { get; set; }
        [DoNotNotify][Preserve]
        public double sub_total { get; set; }
        [DoNotNotify][Preserve]
        public double sub_total_exclude_vat { get; set; }
        [DoNotNotify][Preserve]
        public double grand_total { get; set; }
        [DoNotNotify][Preserve]
        public double paid { get; set; }
        [DoNotNotify][Preserve]
        public double change { get; set; }
        /// <summary>
        /// Realm list properties must be getter-only, because Realm supplies the list instance.
        /// Callers add, remove or clear items on the list, and once the object is managed those
        /// edits must happen inside a write transaction.
        /// </summary>
        [Preserve]
        public IList<Order> order_list { get; }
        /// <summary>
        /// Like order_list, this list is supplied by Realm and is changed in place rather than
        /// replaced.
        /// </summary>
        [Preserve]
        public IList<Promotion> promotions { get; }
        [DoNotNotify][Preserve]
        public string staff { get; set; }
        [DoNotNotify][Preserve]
        public Member buyer { get; set; }
        [DoNotNotify][Preserve]
        public Staff staff_detail { get; set; }
        [DoNotNotify][Preserve]
        public CashRegister cash_register { get; set; }
        [DoNotNotify][Preserve]
        public Member buyer_detail { get; set; }
        [DoNotNotify][Preserve]
        public string timestamp { get; set; }
        [DoNotNotify][Preserve]
        public string status { get; set; }
        [DoNotNotify][Preserve]
        public string comment { get; set; }
        [DoNotNotify][Preserve]
        public bool tax_invoice { get; set; }
        [DoNotNotify][Preserve]
        public bool register_vat { get; set; }
        [DoNotNotify][Preserve]
        public int segment_type { get; set; }
        [DoNotNotify][Preserve]
        public SegmentDetail segment_detail_type { get; set; }
        /// <summary>
        /// Unlike segment_detail_type, which links a single SegmentDetail, this holds any number of
        /// them; it is getter-only for the same reason as order_list.
        /// </summary>
        [Preserve]
        public IList<SegmentDetail> segment_detail_type_list { get; }
        [DoNotNotify][Preserve]
        public string log { get; set; }
        [DoNotNotify][Preserve]
        public bool sumvat { get; set; }
        [DoNotNotify][Preserve]
        public string return_date { get; set; }
        [DoNotNotify][Preserve]
        public bool ceiling_status { get; set; }
        [DoNotNotify][Preserve]
        public int order_price_rounding_rule { get; set; }
        [DoNotNotify][Preserve]
        public double order_price_rounding_rule_value { get; set; }
        [DoNotNotify][Preserve]
        public int rounding_rule { get; set; }
        [DoNotNotify][Preserve]
        public double rounding_rule_value { get; set; }
        [DoNotNotify][Preserve]
        public int order_discount_rounding_rule { get; set; }
        [DoNotNotify][Preserve]
        public double order_discount_rounding_rule_value { get; set; }
        [DoNotNotify][Preserve]
        public int discount_rounding_rule { get; set; }
        [DoNotNotify][Preserve]
        public double discount_rounding_rule_value { get; set; }
        [DoNotNotify][Preserve]
        public double rounding_amount { get; set; }
        [DoNotNotify][Preserve]
        public double number_of_order_list { get; set; }
        [DoNotNotify][Preserve]
        public ShippingInfomationData shipping_information { get; set; }
        [DoNotNotify][Preserve]
        public bool installment_status { get; set; }
        [DoNotNotify][Preserve]
        public double installment_balance { get; set; }
        [DoNotNotify][Preserve]
        public TransactionQuotation reference_quotation { get; set; }
        [DoNotNotify][Preserve]
        public ReceiptInvoiceExcludeTransaction reference_receipt { get; set; }
        [DoNotNotify][Preserve]
        public TransactionDeliveryInvoice reference_credit_delivery { get; set; }
        [DoNotNotify][Preserve]
        public TaxInvoice reference_tax_invoice { get; set; }
        [DoNotNotify][Preserve]
        public ReferenceTaxInvoiceAbbreviate reference_tax_invoice_abbreviate { get; set; }
        [DoNotNotify][Preserve]
        public string version { get; set; }
        [DoNotNotify][Preserve]
        public string platform { get; set; }
        [DoNotNotify][Preserve]
        public double service_charge_percent { get; set; }
        [DoNotNotify][Preserve]
        public double service_charge_total { get; set; }
        [DoNotNotify][Preserve]
        public double before_service_charge { get; set; }
        [DoNotNotify][Preserve]
        public ForeignExchange foreign_exchange { get; set; }
        [DoNotNotify][Preserve]
        public string sales_channel { get; set; }
        [DoNotNotify][Preserve]
        public ShoppingCart shopping_cart { get; set; }
        [DoNotNotify][Preserve]
        public bool product_tax_inclusive { get; set; }
        /// <summary>
        /// The initializer sets the starting value only for objects created in code. An object read
        /// back from the realm carries whatever value was stored.
        /// </summary>
        [DoNotNotify][Preserve]
        public int vat_layout { get; set; } = 1;
        [DoNotNotify][Preserve]
        public bool enable_avoid_vat { get; set; }
        /// <summary>
        /// Starts as true for new objects; as with vat_layout, an object loaded from the realm
        /// keeps its stored value.
        /// </summary>
        [DoNotNotify][Preserve]
        public bool setting_shop_tax_inclusive { get; set; } = true;
        [DoNotNotify][Preserve]
        public bool is_have_sku_product { get; set; }
        [DoNotNotify][Preserve]
        public ShopCurrency currency { get; set; }
        [DoNotNotify][Preserve]
        public bool multi_channel_payment { get; set; }
        [DoNotNotify][Preserve]
        public string client_uuid { get; set; }
        /// <summary>
        /// Indexed so that queries filtering on this flag stay cheap as the number of stored
        /// transactions grows.
        /// </summary>
        [Indexed][DoNotNotify][Preserve]
        public bool isSync { get; set; }
        /// <summary>
        /// Ignored means Realm never stores this property. Any value set here is lost once the
        /// transaction is read back from the realm, and reading this property on a managed object
        /// gives only what was set on that same instance.
        /// </summary>
        [Ignored]
        public Staff staff_return_product { get; set; }
        /// <summary>
        /// Not persisted either, so it lives only on the in-memory instance, as with
        /// staff_return_product.
        /// </summary>
        [Ignored]
        public SegmentDetail return_segment_detail_type { get; set; }
        [DoNotNotify][Preserve]
        public Staff actual_staff_detail { get; set; }
        [DoNotNotify][Preserve]
        public string start_timestamp { get; set; }
        [DoNotNotify][Preserve]
        public string table_name { get; set; }
        [DoNotNotify][Preserve]
        public int member_type_on_transaction { get; set; }
        [DoNotNotify][Preserve]
        public int version_code { get; set; }
        [DoNotNotify][Preserve]
        public double total_vat { get; set; }
        [DoNotNotify][Preserve]
        public double rounding_amount_exclude_vat { get; set; }
        [DoNotNotify][Preserve]
        public MerchantFeeData merchant_fee { get; set; }
        [DoNotNotify][Preserve]
        public double merchant_fee_total { get; set; }
        [DoNotNotify][Preserve]
        public double merchant_fee_total_exclude_vat { get; set; }

        /// <summary>
        /// Includes only the identifying fields and the timestamp, which keeps log lines short.
        /// String concatenation turns a null field into an empty string, so this never throws on
        /// unset values.
        /// </summary>
        public override string ToString()
        {
            return "transaction_id: "+transaction_id+", code: "+code+", codeTmp: "+codeTmp+", timestamp: "+timestamp;
        }
        /// <summary>
        /// Returns a new TransactionData rather than this instance, so later edits to the copy
        /// leave the source untouched.
        /// </summary>
        public TransactionData CreateDeepCopy()
        {
            // A JSON round trip copies order_list, promotions and every related object, so the
            // copy shares nothing with the source and no realm manages it.
            return Helper.ObjectCopier.Clone(this);
        }
    }
}
