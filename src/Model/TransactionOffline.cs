/*
 * A locally stored sales transaction, kept as a Realm object and also marked with Dapper and
 * data-annotation keys so the same class can act as a table row. Money, tax, rounding and fee
 * figures are doubles, and related records such as the order list, promotions, staff and buyer are
 * held as plain strings. Numeric and flag fields start from fixed defaults. An indexed sync flag
 * allows queries for records not yet marked as synced.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PropertyChanged;
using Realms;
using System;
using System.ComponentModel.DataAnnotations;

namespace solbeto.Model {
    /// <summary>
    /// Preserve keeps every member from being removed by the linker, and DoNotNotify leaves this
    /// class out of the PropertyChanged weaving that would otherwise add change notification to
    /// these setters.
    /// </summary>
    [Preserve(AllMembers = true)]
    [DoNotNotify]
    public class TransactionOffline : RealmObject {

        /// <summary>
        /// The same property is the Realm primary key, the Dapper Contrib key and the validation
        /// key. A new GUID string is assigned whenever an instance is constructed, so each new
        /// object gets a distinct id unless a caller overwrites it.
        /// </summary>
        [PrimaryKey]
        [Preserve]
        [Dapper.Contrib.Extensions.Key]
        [Key]
        public string transaction_id { get; set; } =  System.Guid.NewGuid().ToString();
        /// <summary>
        /// Indexed so that Realm queries filtering on the transaction code avoid a full scan.
        /// </summary>
        [Indexed]
        public string code { get; set; }
        public string codeTmp { get; set; }
        public string _id { get; set; }
        public double discount { get; set; } = 0.00;
        public double discount_by_points { get; set; } = 0.00;
        public double discount_by_promotion { get; set; } = 0.00;
        public double discount_by_bill { get; set; } = 0.00;
        public bool point_status { get; set; } = false;
        public double tax_percent { get; set; } = 0.00;
        public double total_weight { get; set; } = 0.00;
        public double sub_total { get; set; } = 0.00;
        public double sub_total_exclude_vat { get; set; } = 0.00;
        public double grand_total { get; set; } = 0.00;
        public double paid { get; set; } = 0.00;
        public double change { get; set; } = 0.00;
        public string order_list { get; set; }
        public string promotions { get; set; }
        public string staff { get; set; }
        public string buyer { get; set; }
        public string staff_detail { get; set; }
        public string cash_register { get; set; }
        public string buyer_detail { get; set; }
        public string timestamp { get; set; }
        public string status { get; set; }
        public string comment { get; set; }
        public bool tax_invoice { get; set; } = false;
        public bool register_vat { get; set; } = false;
        public int segment_type { get; set; } = 0;
        public string segment_detail_type { get; set; }
        public string segment_detail_type_list { get; set; }
        public string log { get; set; }
        public bool sumvat { get; set; } = false;
        public string return_date { get; set; }
        public bool ceiling_status { get; set; } = false;
        /// <summary>
        /// Each rounding setting is an integer rule paired with a double value. This class stores
        /// both as given and applies neither.
        /// </summary>
        public int order_price_rounding_rule { get; set; } = 0;
        public double order_price_rounding_rule_value { get; set; } = 0.00;
        public int rounding_rule { get; set; } = 0;
        public double rounding_rule_value { get; set; } = 0.00;
        public int order_discount_rounding_rule { get; set; } = 0;
        public double order_discount_rounding_rule_value { get; set; } = 0.00;
        public int discount_rounding_rule { get; set; } = 0;
        public double discount_rounding_rule_value { get; set; } = 0.00;
        public double rounding_amount { get; set; } = 0.00;
        public double number_of_order_list { get; set; } = 0.00;
        public string shipping_information { get; set; }
        public bool installment_status { get; set; } = false;
        public double installment_balance { get; set; } = 0.00;
        public string reference_quotation { get; set; }
        public string reference_credit_delivery { get; set; }
        public string version { get; set; }
        public string platform { get; set; }
        public double service_charge_percent { get; set; } = 0.00;
        public double service_charge_total { get; set; } = 0.00;
        public double before_service_charge { get; set; } = 0.00;
        public string foreign_exchange { get; set; }

        public string sales_channel { get; set; }
        public string shopping_cart { get; set; }

        public string currency { get; set; }
        public bool multi_channel_payment { get; set; } = false;
        public string client_uuid { get; set; }

        public bool product_tax_inclusive { get; set; } = false;
        public int vat_layout { get; set; } = 0;
        public bool enable_avoid_vat { get; set; } = false;

        /// <summary>
        /// This is the only boolean here that defaults to true, so a fresh transaction assumes
        /// tax-inclusive shop prices until it is told otherwise.
        /// </summary>
        public bool setting_shop_tax_inclusive { get; set; } = true;
        public bool is_have_sku_product { get; set; } = false;
        /// <summary>
        /// New records start unsynced, and the index keeps lookups of pending records cheap.
        /// </summary>
        [Indexed]
        public bool isSync { get; set; } = false;

        /// <summary>
        /// Only the three identifiers are printed. String.Format renders a null code as empty, so a
        /// new object prints as "transaction_id: &lt;guid&gt;, code: , codeTmp: ".
        /// </summary>
        public override string ToString()
        {
            return String.Format("transaction_id: {0}, code: {1}, codeTmp: {2}", transaction_id, code, codeTmp);
        }
        /// <summary>
        /// These properties are declared after ToString but are still persisted like the fields
        /// above it.
        /// </summary>
        public string actual_staff_detail { get; set; }
        public string start_timestamp { get; set; }
        public string table_name { get; set; }
        public int member_type_on_transaction { get; set; } = 0;
        public int version_code { get; set; } = 0;
        public double total_vat { get; set; } = 0;
        public double rounding_amount_exclude_vat { get; set; } = 0;
        public string merchant_fee { get; set; }
        public double merchant_fee_total { get; set; } = 0;
        public double merchant_fee_total_exclude_vat { get; set; } = 0;
    } 
}
