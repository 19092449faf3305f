
/*
 * Defines a Realm-persisted object that holds 48 IndexObject entries. Each entry pairs an integer
 * index with a Thai display string in value and an English hint in placehoder, and together they
 * cover receipt and tax-invoice wording such as titles, customer details, item columns, totals,
 * VAT, payment methods and signature lines. The constructor fills every entry with a default, so a
 * new instance is already a complete set before it is stored. Each property reads and writes its
 * private backing field while the object is unmanaged, and goes through the Realm accessors
 * GetValue and SetValue once it is managed. When the object is added to a Realm, the nested
 * RealmHelper's CopyToRealm handles the entries one at a time: it adds each non-null entry to the
 * same Realm and then reassigns it through the now-managed property, so the link is stored. The
 * type declares no primary key.
 */
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using Realms;
using System.Diagnostics;

namespace solbeto.Model
{
    /// <summary>
    /// Woven names the nested RealmHelper, which Realm uses to create instances and to copy an
    /// unmanaged instance into a Realm. Preserve with its first argument true keeps every member
    /// from being stripped by a linker, including the woven properties that are only reached by
    /// name.
    /// </summary>
    [Realms.Preserve(true, false)]
    [Realms.Woven(typeof(TemplateTaxInvoiceAbbreviate.RealmHelper))]
    public class TemplateTaxInvoiceAbbreviate:RealmObject
    {
        /// <summary>
        /// Backing fields are read and written by the properties only while the instance is
        /// unmanaged. After the instance is added to a Realm, the setters write to the Realm
        /// instead, so these fields keep whatever they held at that moment. CopyToRealm reads them
        /// directly for that reason.
        /// </summary>
        private IndexObject _branch;
        private IndexObject _headquarters;
        /// <summary>
        /// This field and the next four hold alternative document headings, which the constructor
        /// numbers 3 to 7.
        /// </summary>
        private IndexObject _receipt_tax_invoice_title;
        private IndexObject _tax_invoice_title;
        private IndexObject _receipt_title;
        private IndexObject _delivery_order_title;
        private IndexObject _memorandum_order_title;
        /// <summary>
        /// bill_number through customer_phone_number hold header entries, numbered 8 to 15 by the
        /// constructor.
        /// </summary>
        private IndexObject _bill_number;
        private IndexObject _date;
        private IndexObject _refference_receipt_abbreviate;
        private IndexObject _refference_tax_invoice;
        private IndexObject _customer_code;
        private IndexObject _customer_data;
        private IndexObject _customer_tax_id;
        private IndexObject _customer_phone_number;
        /// <summary>
        /// order_list through note label the item lines, indexes 16 to 21.
        /// </summary>
        private IndexObject _order_list;
        private IndexObject _quantity;
        private IndexObject _price;
        private IndexObject _product_topping;
        private IndexObject _product_discount;
        private IndexObject _note;
        /// <summary>
        /// bill_total through grand_total label the summary amounts, indexes 22 to 29.
        /// </summary>
        private IndexObject _bill_total;
        private IndexObject _discount_total;
        private IndexObject _service_charge;
        private IndexObject _bill_rounding;
        private IndexObject _non_vat;
        private IndexObject _before_vat;
        private IndexObject _vat_rate;
        private IndexObject _grand_total;
        /// <summary>
        /// payment_type through trace_number label payment details, indexes 30 to 34.
        /// </summary>
        private IndexObject _payment_type;
        private IndexObject _bill_note;
        private IndexObject _refference_number;
        private IndexObject _card_number;
        private IndexObject _trace_number;
        /// <summary>
        /// The four signature fields take indexes 35 to 38.
        /// </summary>
        private IndexObject _payee_signature;
        private IndexObject _authorized_signature;
        private IndexObject _receiver_signature;
        private IndexObject _sender_signature;
        /// <summary>
        /// cash through sell_on_credit are numbered 39 to 45 in the constructor.
        /// </summary>
        private IndexObject _cash;
        private IndexObject _credit_card;
        private IndexObject _transfer;
        private IndexObject _qrcode;
        private IndexObject _debit_card;
        private IndexObject _online;
        private IndexObject _sell_on_credit;
        /// <summary>
        /// ecommerce_shipping_fee and total_all take indexes 46 and 47.
        /// </summary>
        private IndexObject _ecommerce_shipping_fee;
        private IndexObject _total_all;
        /// <summary>
        /// The constructor gives qrcode_kbank index 49, so 48 is not among the default indexes;
        /// code that looks entries up by number has to use 49 for this one.
        /// </summary>
        private IndexObject _qrcode_kbank;

        /// <summary>
        /// DoNotNotify stops the PropertyChanged weaver from adding its own notification, because
        /// the setter raises the event itself on the unmanaged path. WovenProperty marks this as a
        /// Realm-persisted property. The string "branch" passed to GetValue and SetValue has to
        /// stay equal to the property name. The constructor seeds this entry with index 1 and a
        /// branch-office hint.
        /// </summary>
        [PropertyChanged.DoNotNotify]
        [Realms.Preserve]
        [Realms.WovenProperty]
        public IndexObject branch
        {
            // Returns the Realm-stored link when managed, otherwise the backing field. Because
            // CopyToRealm links the constructor's default, a default instance shows the same
            // IndexObject before and after it is stored.
            get
            {
                if (IsManaged)
                {
                    // GetValue returns a Realm value, which is converted to RealmObjectBase and
                    // then cast down to IndexObject.
                    return (IndexObject)(RealmObjectBase)GetValue("branch");
                }
                // Unmanaged path: a plain field read with no Realm access, so this works on an
                // instance that has never been added anywhere.
                return _branch;
            }
            // The setter mirrors the getter. While unmanaged it updates the field and notifies by
            // hand; while managed it writes to the Realm.
            set
            {
                // Checked on every call, so the same setter call behaves differently before and
                // after the instance is added to a Realm.
                if (!IsManaged)
                {
                    _branch = value;
                    // Raised explicitly because DoNotNotify suppresses the woven notification. The
                    // return that follows keeps the unmanaged path from reaching SetValue.
                    RaisePropertyChanged("branch");
                    return;
                }
                // Managed path: stores the link in the Realm and leaves _branch as it was. As with
                // any write to a managed Realm object, this must run inside a write transaction.
                SetValue("branch", (RealmObjectBase)value);
            }
        }

        /// <summary>
        /// Head-office entry, index 2 by default. It uses the same unmanaged/managed switch as
        /// branch, keyed by the name "headquarters".
        /// </summary>
        [PropertyChanged.DoNotNotify]
        [Realms.Preserve]
        [Realms.WovenProperty]
        public IndexObject headquarters
        {
            get
            {
                if (IsManaged)
                {
                    // Same conversion as in branch: the Realm value becomes RealmObjectBase and is
                    // then cast to IndexObject.
                    return (IndexObject)(RealmObjectBase)GetValue("headquarters");
                }
                return _headquarters;
            }
            set
            {
                if (!IsManaged)
                {
                    _headquarters = value;
                    RaisePropertyChanged("headquarters");
                    return;
                }
                SetValue("headquarters", (RealmObjectBase)value);
            }
        }

        /// <summary>
        /// Entry for the combined receipt and tax-invoice heading, index 3 by default, with the
        /// hint "Receipt/Tax Invoice Title".
        /// </summary>
        [PropertyChanged.DoNotNotify]
        [Realms.Preserve]
        [Realms.WovenProperty]
        public IndexObject receipt_tax_invoice_title
        {
            get
            {
                if (IsManaged)
                {
                    return (IndexObject)(RealmObjectBase)GetValue("receipt_tax_invoice_title");
                }
                return _receipt_tax_invoice_title;
            }
            set
            {
                if (!IsManaged)
                {
                    _receipt_tax_invoice_title = value;
                    RaisePropertyChanged("receipt_tax_invoice_title");
                    return;
                }
                SetValue("receipt_tax_invoice_title", (RealmObjectBase)value);
            }
        }

        /// <summary>
        /// Entry for the tax-invoice-only heading, index 4 by default. It is separate from
        /// receipt_tax_invoice_title, so changing one label leaves the other as it was.
        /// </summary>
        [PropertyChanged.DoNotNotify]
        [Realms.Preserve]
        [Realms.WovenProperty]
        public IndexObject tax_invoice_title
        {
            get
            {
                if (IsManaged)
                {
                    return (IndexObject)(RealmObjectBase)GetValue("tax_invoice_title");
                }
                return _tax_invoice_title;
            }
            set
            {
                if (!IsManaged)
                {
                    _tax_invoice_title = value;
                    RaisePropertyChanged("tax_invoice_title");
                    return;
                }
                SetValue("tax_invoice_title", (RealmObjectBase)value);
            }
        }

        /// <summary>
        /// Entry for the receipt-only heading, index 5 by default.
        /// </summary>
        [PropertyChanged.DoNotNotify]
        [Realms.Preserve]
        [Realms.WovenProperty]
        public IndexObject receipt_title
        {
            get
            {
                if (IsManaged)
                {
                    return (IndexObject)(RealmObjectBase)GetValue("receipt_title");
                }
                return _receipt_title;
            }
            set
            {
                if (!IsManaged)
                {
                    _receipt_title = value;
                    RaisePropertyChanged("receipt_title");
                    return;
                }
                SetValue("receipt_title", (RealmObjectBase)value);
            }
        }

        /// <summary>
        /// Entry for the delivery order / debit note heading, index 6 by default.
        /// </summary>
        [PropertyChanged.DoNotNotify]
        [Realms.Preserve]
        [Realms.WovenProperty]
        public IndexObject delivery_order_title
        {
            get
            {
                if (IsManaged)
                {
                    return (IndexObject)(RealmObjectBase)GetValue("delivery_order_title");
                }
                return _delivery_order_title;
            }
            set
            {
                if (!IsManaged)
                {
                    _delivery_order_title = value;
                    RaisePropertyChanged("delivery_order_title");
                    return;
                }
                SetValue("delivery_order_title", (RealmObjectBase)value);
            }
        }

        /// <summary>
        /// Entry for the credit memorandum heading, index 7 by default.
        /// </summary>
        [PropertyChanged.DoNotNotify]
        [Realms.Preserve]
        [Realms.WovenProperty]
        public IndexObject memorandum_order_title
        {
            get
            {
                if (IsManaged)
                {
                    return (IndexObject)(RealmObjectBase)GetValue("memorandum_order_title");
                }
                return _memorandum_order_title;
            }
            set
            {
                if (!IsManaged)
                {
                    _memorandum_order_title = value;
                    RaisePropertyChanged("memorandum_order_title");
                    return;
                }
                SetValue("memorandum_order_title", (RealmObjectBase)value);
            }
        }

        /// <summary>
        /// Entry for the transaction-number label, index 8 by default. It holds label text in an
        /// IndexObject, not the number itself.
        /// </summary>
        [PropertyChanged.DoNotNotify]
        [Realms.Preserve]
        [Realms.WovenProperty]
        public IndexObject bill_number
        {
            get
            {
                if (IsManaged)
                {
                    return (IndexObject)(RealmObjectBase)GetValue("bill_number");
                }
                return _bill_number;
            }
            set
            {
                if (!IsManaged)
                {
                    _bill_number = value;
                    RaisePropertyChanged("bill_number");
                    return;
                }
                SetValue("bill_number", (RealmObjectBase)value);
            }
        }

        /// <summary>
        /// Entry for the date label, index 9 by default. Despite the name it is an IndexObject with
        /// text, not a DateTime.
        /// </summary>
        [PropertyChanged.DoNotNotify]
        [Realms.Preserve]
        [Realms.WovenProperty]
        public IndexObject date
        {
            get
            {
                if (IsManaged)
                {
                    return (IndexObject)(RealmObjectBase)GetValue("date");
                }
                return _date;
            }
            set
            {
                if (!IsManaged)
                {
                    _date = value;
                    RaisePropertyChanged("date");
                    return;
                }
                SetValue("date", (RealmObjectBase)value);
            }
        }

        /// <summary>
        /// Entry whose hint is "TAX INV (ABB) No.", index 10 by default. The name keeps its own
        /// spelling, and the persisted key string must match it exactly.
        /// </summary>
        [PropertyChanged.DoNotNotify]
        [Realms.Preserve]
        [Realms.WovenProperty]
        public IndexObject refference_receipt_abbreviate
        {
            get
            {
                if (IsManaged)
                {
                    return (IndexObject)(RealmObjectBase)GetValue("refference_receipt_abbreviate");
                }
                return _refference_receipt_abbreviate;
            }
            set
            {
                if (!IsManaged)
                {
                    _refference_receipt_abbreviate = value;
                    RaisePropertyChanged("refference_receipt_abbreviate");
                    return;
                }
                SetValue("refference_receipt_abbreviate", (RealmObjectBase)value);
            }
        }

        /// <summary>
        /// Entry for the tax-invoice reference label, index 11 by default.
        /// </summary>
        [PropertyChanged.DoNotNotify]
        [Realms.Preserve]
        [Realms.WovenProperty]
        public IndexObject refference_tax_invoice
        {
            get
            {
                if (IsManaged)
                {
                    return (IndexObject)(RealmObjectBase)GetValue("refference_tax_invoice");
                }
                return _refference_tax_invoice;
            }
            set
            {
                if (!IsManaged)
                {
                    _refference_tax_invoice = value;
                    RaisePropertyChanged("refference_tax_invoice");
                    return;
                }
                SetValue("refference_tax_invoice", (RealmObjectBase)value);
            }
        }

        /// <summary>
        /// Entry for the customer-code label, index 12 by default.
        /// </summary>
        [PropertyChanged.DoNotNotify]
        [Realms.Preserve]
        [Realms.WovenProperty]
        public IndexObject customer_code
        {
            get
            {
                if (IsManaged)
                {
                    return (IndexObject)(RealmObjectBase)GetValue("customer_code");
                }
                return _customer_code;
            }
            set
            {
                if (!IsManaged)
                {
                    _customer_code = value;
                    RaisePropertyChanged("customer_code");
                    return;
                }
                SetValue("customer_code", (RealmObjectBase)value);
            }
        }

        /// <summary>
        /// Entry whose hint is "Customer Data", index 13 by default.
        /// </summary>
        [PropertyChanged.DoNotNotify]
        [Realms.Preserve]
        [Realms.WovenProperty]
        public IndexObject customer_data
        {
            get
            {
                if (IsManaged)
                {
                    return (IndexObject)(RealmObjectBase)GetValue("customer_data");
                }
                return _customer_data;
            }
            set
            {
                if (!IsManaged)
                {
                    _customer_data = value;
                    RaisePropertyChanged("customer_data");
                    return;
                }
                SetValue("customer_data", (RealmObjectBase)value);
            }
        }

        /// <summary>
        /// Entry for the customer tax-ID label, index 14 by default.
        /// </summary>
        [PropertyChanged.DoNotNotify]
        [Realms.Preserve]
        [Realms.WovenProperty]
        public IndexObject customer_tax_id
        {
            get
            {
                if (IsManaged)
                {
                    return (IndexObject)(RealmObjectBase)GetValue("customer_tax_id");
                }
                return _customer_tax_id;
            }
            set
            {
                if (!IsManaged)
                {
                    _customer_tax_id = value;
                    RaisePropertyChanged("customer_tax_id");
                    return;
                }
                SetValue("customer_tax_id", (RealmObjectBase)value);
            }
        }

        /// <summary>
        /// Entry for the customer phone-number label, index 15 by default.
        /// </summary>
        [PropertyChanged.DoNotNotify]
        [Realms.Preserve]
        [Realms.WovenProperty]
        public IndexObject customer_phone_number
        {
            get
            {
                if (IsManaged)
                {
                    return (IndexObject)(RealmObjectBase)GetValue("customer_phone_number");
                }
                return _customer_phone_number;
            }
            set
            {
                if (!IsManaged)
                {
                    _customer_phone_number = value;
                    RaisePropertyChanged("customer_phone_number");
                    return;
                }
                SetValue("customer_phone_number", (RealmObjectBase)value);
            }
        }

        /// <summary>
        /// Entry for the order-list heading, index 16 by default. It is a single IndexObject, not a
        /// collection of order lines.
        /// </summary>
        [PropertyChanged.DoNotNotify]
        [Realms.Preserve]
        [Realms.WovenProperty]
        public IndexObject order_list
        {
            get
            {
                if (IsManaged)
                {
                    return (IndexObject)(RealmObjectBase)GetValue("order_list");
                }
                return _order_list;
            }
            set
            {
                if (!IsManaged)
                {
                    _order_list = value;
                    RaisePropertyChanged("order_list");
                    return;
                }
                SetValue("order_list", (RealmObjectBase)value);
            }
        }

        /// <summary>
        /// Entry for the quantity column label, index 17 by default. It holds text, not a numeric
        /// quantity.
        /// </summary>
        [PropertyChanged.DoNotNotify]
        [Realms.Preserve]
        [Realms.WovenProperty]
        public IndexObject quantity
        {
            get
            {
                if (IsManaged)
                {
                    return (IndexObject)(RealmObjectBase)GetValue("quantity");
                }
                return _quantity;
            }
            set
            {
                if (!IsManaged)
                {
                    _quantity = value;
                    RaisePropertyChanged("quantity");
                    return;
                }
                SetValue("quantity", (RealmObjectBase)value);
            }
        }

        /// <summary>
        /// Entry for the price column label, index 18 by default.
        /// </summary>
        [PropertyChanged.DoNotNotify]
        [Realms.Preserve]
        [Realms.WovenProperty]
        public IndexObject price
        {
            get
            {
                if (IsManaged)
                {
                    return (IndexObject)(RealmObjectBase)GetValue("price");
                }
                return _price;
            }
            set
            {
                if (!IsManaged)
                {
                    _price = value;
                    RaisePropertyChanged("price");
                    return;
                }
                SetValue("price", (RealmObjectBase)value);
            }
        }

        /// <summary>
        /// Entry for the product-topping label, index 19 by default.
        /// </summary>
        [PropertyChanged.DoNotNotify]
        [Realms.Preserve]
        [Realms.WovenProperty]
        public IndexObject product_topping
        {
            get
            {
                if (IsManaged)
                {
                    return (IndexObject)(RealmObjectBase)GetValue("product_topping");
                }
                return _product_topping;
            }
            set
            {
                if (!IsManaged)
                {
                    _product_topping = value;
                    RaisePropertyChanged("product_topping");
                    return;
                }
                SetValue("product_topping", (RealmObjectBase)value);
            }
        }

        /// <summary>
        /// Entry for the per-product discount label, index 20 by default. It is distinct from
        /// discount_total, index 23.
        /// </summary>
        [PropertyChanged.DoNotNotify]
        [Realms.Preserve]
        [Realms.WovenProperty]
        public IndexObject product_discount
        {
            get
            {
                if (IsManaged)
                {
                    return (IndexObject)(RealmObjectBase)GetValue("product_discount");
                }
                return _product_discount;
            }
            set
            {
                if (!IsManaged)
                {
                    _product_discount = value;
                    RaisePropertyChanged("product_discount");
                    return;
                }
                SetValue("product_discount", (RealmObjectBase)value);
            }
        }

        /// <summary>
        /// Entry whose hint is "Product Note", index 21 by default. It is separate from bill_note,
        /// index 31, whose hint is "Transaction Note".
        /// </summary>
        [PropertyChanged.DoNotNotify]
        [Realms.Preserve]
        [Realms.WovenProperty]
        public IndexObject note
        {
            get
            {
                if (IsManaged)
                {
                    return (IndexObject)(RealmObjectBase)GetValue("note");
                }
                return _note;
            }
            set
            {
                if (!IsManaged)
                {
                    _note = value;
                    RaisePropertyChanged("note");
                    return;
                }
                SetValue("note", (RealmObjectBase)value);
            }
        }

        /// <summary>
        /// Entry whose hint is "Sub Total", index 22 by default. grand_total (29) and total_all
        /// (47) are further, separate total labels.
        /// </summary>
        [PropertyChanged.DoNotNotify]
        [Realms.Preserve]
        [Realms.WovenProperty]
        public IndexObject bill_total
        {
            get
            {
                if (IsManaged)
                {
                    return (IndexObject)(RealmObjectBase)GetValue("bill_total");
                }
                return _bill_total;
            }
            set
            {
                if (!IsManaged)
                {
                    _bill_total = value;
                    RaisePropertyChanged("bill_total");
                    return;
                }
                SetValue("bill_total", (RealmObjectBase)value);
            }
        }

        /// <summary>
        /// Entry for the discount-total label, index 23 by default.
        /// </summary>
        [PropertyChanged.DoNotNotify]
        [Realms.Preserve]
        [Realms.WovenProperty]
        public IndexObject discount_total
        {
            get
            {
                if (IsManaged)
                {
                    return (IndexObject)(RealmObjectBase)GetValue("discount_total");
                }
                return _discount_total;
            }
            set
            {
                if (!IsManaged)
                {
                    _discount_total = value;
                    RaisePropertyChanged("discount_total");
                    return;
                }
                SetValue("discount_total", (RealmObjectBase)value);
            }
        }

        /// <summary>
        /// Entry for the service-charge label, index 24 by default.
        /// </summary>
        [PropertyChanged.DoNotNotify]
        [Realms.Preserve]
        [Realms.WovenProperty]
        public IndexObject service_charge
        {
            get
            {
                if (IsManaged)
                {
                    return (IndexObject)(RealmObjectBase)GetValue("service_charge");
                }
                return _service_charge;
            }
            set
            {
                if (!IsManaged)
                {
                    _service_charge = value;
                    RaisePropertyChanged("service_charge");
                    return;
                }
                SetValue("service_charge", (RealmObjectBase)value);
            }
        }

        /// <summary>
        /// Entry for the rounding label, index 25 by default.
        /// </summary>
        [PropertyChanged.DoNotNotify]
        [Realms.Preserve]
        [Realms.WovenProperty]
        public IndexObject bill_rounding
        {
            get
            {
                if (IsManaged)
                {
                    return (IndexObject)(RealmObjectBase)GetValue("bill_rounding");
                }
                return _bill_rounding;
            }
            set
            {
                if (!IsManaged)
                {
                    _bill_rounding = value;
                    RaisePropertyChanged("bill_rounding");
                    return;
                }
                SetValue("bill_rounding", (RealmObjectBase)value);
            }
        }

        /// <summary>
        /// Entry whose hint is "NON VAT", index 26 by default.
        /// </summary>
        [PropertyChanged.DoNotNotify]
        [Realms.Preserve]
        [Realms.WovenProperty]
        public IndexObject non_vat
        {
            get
            {
                if (IsManaged)
                {
                    return (IndexObject)(RealmObjectBase)GetValue("non_vat");
                }
                return _non_vat;
            }
            set
            {
                if (!IsManaged)
                {
                    _non_vat = value;
                    RaisePropertyChanged("non_vat");
                    return;
                }
                SetValue("non_vat", (RealmObjectBase)value);
            }
        }

        /// <summary>
        /// Entry whose hint is "VAT EXC", index 27 by default.
        /// </summary>
        [PropertyChanged.DoNotNotify]
        [Realms.Preserve]
        [Realms.WovenProperty]
        public IndexObject before_vat
        {
            get
            {
                if (IsManaged)
                {
                    return (IndexObject)(RealmObjectBase)GetValue("before_vat");
                }
                return _before_vat;
            }
            set
            {
                if (!IsManaged)
                {
                    _before_vat = value;
                    RaisePropertyChanged("before_vat");
                    return;
                }
                SetValue("before_vat", (RealmObjectBase)value);
            }
        }

        /// <summary>
        /// Entry whose hint is "VAT", index 28 by default. Despite the name it stores a label, not
        /// a numeric rate.
        /// </summary>
        [PropertyChanged.DoNotNotify]
        [Realms.Preserve]
        [Realms.WovenProperty]
        public IndexObject vat_rate
        {
            get
            {
                if (IsManaged)
                {
                    return (IndexObject)(RealmObjectBase)GetValue("vat_rate");
                }
                return _vat_rate;
            }
            set
            {
                if (!IsManaged)
                {
                    _vat_rate = value;
                    RaisePropertyChanged("vat_rate");
                    return;
                }
                SetValue("vat_rate", (RealmObjectBase)value);
            }
        }

        /// <summary>
        /// Entry for the grand-total label, index 29 by default.
        /// </summary>
        [PropertyChanged.DoNotNotify]
        [Realms.Preserve]
        [Realms.WovenProperty]
        public IndexObject grand_total
        {
            get
            {
                if (IsManaged)
                {
                    return (IndexObject)(RealmObjectBase)GetValue("grand_total");
                }
                return _grand_total;
            }
            set
            {
                if (!IsManaged)
                {
                    _grand_total = value;
                    RaisePropertyChanged("grand_total");
                    return;
                }
                SetValue("grand_total", (RealmObjectBase)value);
            }
        }

        /// <summary>
        /// Entry whose hint is "Payment by", index 30 by default. The individual method names are
        /// separate entries with indexes 39 to 45 and 49.
        /// </summary>
        [PropertyChanged.DoNotNotify]
        [Realms.Preserve]
        [Realms.WovenProperty]
        public IndexObject payment_type
        {
            get
            {
                if (IsManaged)
                {
                    return (IndexObject)(RealmObjectBase)GetValue("payment_type");
                }
                return _payment_type;
            }
            set
            {
                if (!IsManaged)
                {
                    _payment_type = value;
                    RaisePropertyChanged("payment_type");
                    return;
                }
                SetValue("payment_type", (RealmObjectBase)value);
            }
        }

        /// <summary>
        /// Entry for the transaction-note label, index 31 by default.
        /// </summary>
        [PropertyChanged.DoNotNotify]
        [Realms.Preserve]
        [Realms.WovenProperty]
        public IndexObject bill_note
        {
            get
            {
                if (IsManaged)
                {
                    return (IndexObject)(RealmObjectBase)GetValue("bill_note");
                }
                return _bill_note;
            }
            set
            {
                if (!IsManaged)
                {
                    _bill_note = value;
                    RaisePropertyChanged("bill_note");
                    return;
                }
                SetValue("bill_note", (RealmObjectBase)value);
            }
        }

        /// <summary>
        /// Entry for the reference-number label, index 32 by default. Like
        /// refference_receipt_abbreviate, its persisted key string uses the name exactly as
        /// spelled.
        /// </summary>
        [PropertyChanged.DoNotNotify]
        [Realms.Preserve]
        [Realms.WovenProperty]
        public IndexObject refference_number
        {
            get
            {
                if (IsManaged)
                {
                    return (IndexObject)(RealmObjectBase)GetValue("refference_number");
                }
                return _refference_number;
            }
            set
            {
                if (!IsManaged)
                {
                    _refference_number = value;
                    RaisePropertyChanged("refference_number");
                    return;
                }
                SetValue("refference_number", (RealmObjectBase)value);
            }
        }

        /// <summary>
        /// Entry for the card-number label, index 33 by default.
        /// </summary>
        [PropertyChanged.DoNotNotify]
        [Realms.Preserve]
        [Realms.WovenProperty]
        public IndexObject card_number
        {
            get
            {
                if (IsManaged)
                {
                    return (IndexObject)(RealmObjectBase)GetValue("card_number");
                }
                return _card_number;
            }
            set
            {
                if (!IsManaged)
                {
                    _card_number = value;
                    RaisePropertyChanged("card_number");
                    return;
                }
                SetValue("card_number", (RealmObjectBase)value);
            }
        }

        /// <summary>
        /// Entry for the trace-number label, index 34 by default.
        /// </summary>
        [PropertyChanged.DoNotNotify]
        [Realms.Preserve]
        [Realms.WovenProperty]
        public IndexObject trace_number
        {
            get
            {
                if (IsManaged)
                {
                    return (IndexObject)(RealmObjectBase)GetValue("trace_number");
                }
                return _trace_number;
            }
            set
            {
                if (!IsManaged)
                {
                    _trace_number = value;
                    RaisePropertyChanged("trace_number");
                    return;
                }
                SetValue("trace_number", (RealmObjectBase)value);
            }
        }

        /// <summary>
        /// Entry whose hint is "Payee", index 35 by default. It is the first of the four signature
        /// entries.
        /// </summary>
        [PropertyChanged.DoNotNotify]
        [Realms.Preserve]
        [Realms.WovenProperty]
        public IndexObject payee_signature
        {
            get
            {
                if (IsManaged)
                {
                    return (IndexObject)(RealmObjectBase)GetValue("payee_signature");
                }
                return _payee_signature;
            }
            set
            {
                if (!IsManaged)
                {
                    _payee_signature = value;
                    RaisePropertyChanged("payee_signature");
                    return;
                }
                SetValue("payee_signature", (RealmObjectBase)value);
            }
        }

        /// <summary>
        /// Entry for the authorized-signature label, index 36 by default.
        /// </summary>
        [PropertyChanged.DoNotNotify]
        [Realms.Preserve]
        [Realms.WovenProperty]
        public IndexObject authorized_signature
        {
            get
            {
                if (IsManaged)
                {
                    return (IndexObject)(RealmObjectBase)GetValue("authorized_signature");
                }
                return _authorized_signature;
            }
            set
            {
                if (!IsManaged)
                {
                    _authorized_signature = value;
                    RaisePropertyChanged("authorized_signature");
                    return;
                }
                SetValue("authorized_signature", (RealmObjectBase)value);
            }
        }

        /// <summary>
        /// Entry whose hint is "Received By", index 37 by default.
        /// </summary>
        [PropertyChanged.DoNotNotify]
        [Realms.Preserve]
        [Realms.WovenProperty]
        public IndexObject receiver_signature
        {
            get
            {
                if (IsManaged)
                {
                    return (IndexObject)(RealmObjectBase)GetValue("receiver_signature");
                }
                return _receiver_signature;
            }
            set
            {
                if (!IsManaged)
                {
                    _receiver_signature = value;
                    RaisePropertyChanged("receiver_signature");
                    return;
                }
                SetValue("receiver_signature", (RealmObjectBase)value);
            }
        }

        /// <summary>
        /// Entry whose hint is "Delivered By", index 38 by default. It is the last signature entry.
        /// </summary>
        [PropertyChanged.DoNotNotify]
        [Realms.Preserve]
        [Realms.WovenProperty]
        public IndexObject sender_signature
        {
            get
            {
                if (IsManaged)
                {
                    return (IndexObject)(RealmObjectBase)GetValue("sender_signature");
                }
                return _sender_signature;
            }
            set
            {
                if (!IsManaged)
                {
                    _sender_signature = value;
                    RaisePropertyChanged("sender_signature");
                    return;
                }
                SetValue("sender_signature", (RealmObjectBase)value);
            }
        }

        /// <summary>
        /// Entry for the cash payment-method label, index 39 by default.
        /// </summary>
        [PropertyChanged.DoNotNotify]
        [Realms.Preserve]
        [Realms.WovenProperty]
        public IndexObject cash
        {
            get
            {
                if (IsManaged)
                {
                    // Managed read of "cash"; the key string and property name must stay identical
                    // for the stored link to be found.
                    return (IndexObject)(RealmObjectBase)GetValue("cash");
                }
                return _cash;
            }
            set
            {
                if (!IsManaged)
                {
                    _cash = value;
                    RaisePropertyChanged("cash");
                    return;
                }
                SetValue("cash", (RealmObjectBase)value);
            }
        }

        /// <summary>
        /// Entry for the credit-card label, index 40 by default.
        /// </summary>
        [PropertyChanged.DoNotNotify]
        [Realms.Preserve]
        [Realms.WovenProperty]
        public IndexObject credit_card
        {
            get
            {
                if (IsManaged)
                {
                    return (IndexObject)(RealmObjectBase)GetValue("credit_card");
                }
                return _credit_card;
            }
            set
            {
                if (!IsManaged)
                {
                    _credit_card = value;
                    RaisePropertyChanged("credit_card");
                    return;
                }
                SetValue("credit_card", (RealmObjectBase)value);
            }
        }

        /// <summary>
        /// Entry for the transfer label, index 41 by default.
        /// </summary>
        [PropertyChanged.DoNotNotify]
        [Realms.Preserve]
        [Realms.WovenProperty]
        public IndexObject transfer
        {
            get
            {
                if (IsManaged)
                {
                    return (IndexObject)(RealmObjectBase)GetValue("transfer");
                }
                return _transfer;
            }
            set
            {
                if (!IsManaged)
                {
                    _transfer = value;
                    RaisePropertyChanged("transfer");
                    return;
                }
                SetValue("transfer", (RealmObjectBase)value);
            }
        }

        /// <summary>
        /// Entry for the QR-code label, index 42 by default. It is separate from qrcode_kbank,
        /// index 49.
        /// </summary>
        [PropertyChanged.DoNotNotify]
        [Realms.Preserve]
        [Realms.WovenProperty]
        public IndexObject qrcode
        {
            get
            {
                if (IsManaged)
                {
                    return (IndexObject)(RealmObjectBase)GetValue("qrcode");
                }
                return _qrcode;
            }
            set
            {
                if (!IsManaged)
                {
                    _qrcode = value;
                    RaisePropertyChanged("qrcode");
                    return;
                }
                SetValue("qrcode", (RealmObjectBase)value);
            }
        }

        /// <summary>
        /// Entry for the debit-card label, index 43 by default.
        /// </summary>
        [PropertyChanged.DoNotNotify]
        [Realms.Preserve]
        [Realms.WovenProperty]
        public IndexObject debit_card
        {
            get
            {
                if (IsManaged)
                {
                    return (IndexObject)(RealmObjectBase)GetValue("debit_card");
                }
                return _debit_card;
            }
            set
            {
                if (!IsManaged)
                {
                    _debit_card = value;
                    RaisePropertyChanged("debit_card");
                    return;
                }
                SetValue("debit_card", (RealmObjectBase)value);
            }
        }

        /// <summary>
        /// Entry for the online label, index 44 by default.
        /// </summary>
        [PropertyChanged.DoNotNotify]
        [Realms.Preserve]
        [Realms.WovenProperty]
        public IndexObject online
        {
            get
            {
                if (IsManaged)
                {
                    return (IndexObject)(RealmObjectBase)GetValue("online");
                }
                return _online;
            }
            set
            {
                if (!IsManaged)
                {
                    _online = value;
                    RaisePropertyChanged("online");
                    return;
                }
                SetValue("online", (RealmObjectBase)value);
            }
        }

        /// <summary>
        /// Entry for the sell-on-credit label, index 45 by default.
        /// </summary>
        [PropertyChanged.DoNotNotify]
        [Realms.Preserve]
        [Realms.WovenProperty]
        public IndexObject sell_on_credit
        {
            get
            {
                if (IsManaged)
                {
                    return (IndexObject)(RealmObjectBase)GetValue("sell_on_credit");
                }
                return _sell_on_credit;
            }
            set
            {
                if (!IsManaged)
                {
                    _sell_on_credit = value;
                    RaisePropertyChanged("sell_on_credit");
                    return;
                }
                SetValue("sell_on_credit", (RealmObjectBase)value);
            }
        }

        /// <summary>
        /// Entry whose hint is "Shipping Fee", index 46 by default.
        /// </summary>
        [PropertyChanged.DoNotNotify]
        [Realms.Preserve]
        [Realms.WovenProperty]
        public IndexObject ecommerce_shipping_fee
        {
            get
            {
                if (IsManaged)
                {
                    return (IndexObject)(RealmObjectBase)GetValue("ecommerce_shipping_fee");
                }
                return _ecommerce_shipping_fee;
            }
            set
            {
                if (!IsManaged)
                {
                    _ecommerce_shipping_fee = value;
                    RaisePropertyChanged("ecommerce_shipping_fee");
                    return;
                }
                SetValue("ecommerce_shipping_fee", (RealmObjectBase)value);
            }
        }

        /// <summary>
        /// Entry whose hint is "Total All", index 47 by default. It is the highest index before the
        /// jump to 49.
        /// </summary>
        [PropertyChanged.DoNotNotify]
        [Realms.Preserve]
        [Realms.WovenProperty]
        public IndexObject total_all
        {
            get
            {
                if (IsManaged)
                {
                    return (IndexObject)(RealmObjectBase)GetValue("total_all");
                }
                return _total_all;
            }
            set
            {
                if (!IsManaged)
                {
                    _total_all = value;
                    RaisePropertyChanged("total_all");
                    return;
                }
                SetValue("total_all", (RealmObjectBase)value);
            }
        }

        /// <summary>
        /// Entry whose hint is "QR (Kbank)", default index 49. It is the last property and the last
        /// entry handled in CopyToRealm.
        /// </summary>
        [PropertyChanged.DoNotNotify]
        [Realms.Preserve]
        [Realms.WovenProperty]
        public IndexObject qrcode_kbank
        {
            get
            {
                if (IsManaged)
                {
                    return (IndexObject)(RealmObjectBase)GetValue("qrcode_kbank");
                }
                return _qrcode_kbank;
            }
            set
            {
                if (!IsManaged)
                {
                    _qrcode_kbank = value;
                    RaisePropertyChanged("qrcode_kbank");
                    return;
                }
                // Managed write for the last property. Like every other setter, it leaves the
                // backing field unchanged once the instance is managed.
                SetValue("qrcode_kbank", (RealmObjectBase)value);
            }
        }


        /// <summary>
        /// Preserve keeps this parameterless constructor, which RealmHelper.CreateInstance calls.
        /// The object is still unmanaged here, so each assignment takes the setter's unmanaged
        /// branch: it fills the backing field and raises PropertyChanged. Any instance built
        /// through CreateInstance therefore runs all 48 assignments too.
        /// </summary>
        [Preserve]
        public TemplateTaxInvoiceAbbreviate()
        {
            // Each entry is a new IndexObject set up with an object initializer. index numbers the
            // entries 1 to 47 in declaration order and then 49; value is the display text;
            // placehoder is an English hint for the same slot.
            branch = new IndexObject
            {
                index = 1,
                value = "สาขา",
                placehoder = "Barnch office"
            };
            headquarters = new IndexObject
            {
                index = 2,
                value = "สำนักงานใหญ่",
                placehoder = "Head office"
            };
            // The three title entries for receipt and tax invoice (indexes 3 to 5) get separate
            // objects, so editing one heading's value does not change the others.
            receipt_tax_invoice_title = new IndexObject
            {
                index = 3,
                value = "ใบเสร็จรับเงิน/ใบกำกับภาษี",
                placehoder = "Receipt/Tax Invoice Title"
            };
            tax_invoice_title = new IndexObject
            {
                index = 4,
                value = "ใบกำกับภาษี",
                placehoder = "Tax Invoice Title"
            };
            receipt_title = new IndexObject
            {
                index = 5,
                value = "ใบเสร็จรับเงิน",
                placehoder = "Receipt Title"
            };
            delivery_order_title = new IndexObject
            {
                index = 6,
                value = "ใบส่งของ/ใบแจ้งหนี้",
                placehoder = "Delivery order/Debit note Title"
            };
            memorandum_order_title = new IndexObject
            {
                index = 7,
                value = "ใบคืนสินค้า/ใบลดหนี้",
                placehoder = "Credit memorandum Title"
            };
            // From here the header entries follow in the same order as the backing fields, indexes
            // 8 to 15.
            bill_number = new IndexObject
            {
                index = 8,
                value = "เลขที่",
                placehoder = "Transaction number"
            };
            date = new IndexObject
            {
                index = 9,
                value = "วันที่",
                placehoder = "Date"
            };
            refference_receipt_abbreviate = new IndexObject
            {
                index = 10,
                value = "เลขที่ใบกำกับภาษีอย่างย่อ",
                placehoder = "TAX INV (ABB) No."
            };
            refference_tax_invoice = new IndexObject
            {
                index = 11,
                value = "เลขที่ใบกำกับภาษี",
                placehoder = "Tax invoice reference"
            };
            customer_code = new IndexObject
            {
                index = 12,
                value = "รหัสลูกค้า",
                placehoder = "Customer Code"
            };
            customer_data = new IndexObject
            {
                index = 13,
                value = "ชื่อที่อยู่ลูกค้า",
                placehoder = "Customer Data"
            };
            customer_tax_id = new IndexObject
            {
                index = 14,
                value = "เลขประจำตัวผู้เสียภาษี",
                placehoder = "Tax ID"
            };
            customer_phone_number = new IndexObject
            {
                index = 15,
                value = "โทร",
                placehoder = "Customer phone number"
            };
            // Item-line entries start here, indexes 16 to 21.
            order_list = new IndexObject
            {
                index = 16,
                value = "รายการ",
                placehoder = "Order list"
            };
            quantity = new IndexObject
            {
                index = 17,
                value = "จำนวน",
                placehoder = "Quantity"
            };
            price = new IndexObject
            {
                index = 18,
                value = "จำนวนเงิน",
                placehoder = "Price"
            };
            product_topping = new IndexObject
            {
                index = 19,
                value = "ท็อปปิ้ง",
                placehoder = "Product Topping"
            };
            product_discount = new IndexObject
            {
                index = 20,
                value = "ส่วนลด",
                placehoder = "Product Discount"
            };
            note = new IndexObject
            {
                index = 21,
                value = "โน๊ต",
                placehoder = "Product Note"
            };
            // Summary-amount entries start here, indexes 22 to 29.
            bill_total = new IndexObject
            {
                index = 22,
                value = "รวม",
                placehoder = "Sub Total"
            };
            discount_total = new IndexObject
            {
                index = 23,
                value = "หักส่วนลด",
                placehoder = "Discount"
            };
            service_charge = new IndexObject
            {
                index = 24,
                value = "ค่าบริการ",
                placehoder = "Service Charge"
            };
            bill_rounding = new IndexObject
            {
                index = 25,
                value = "ปัดเศษ",
                placehoder = "Rounding"
            };
            non_vat = new IndexObject
            {
                index = 26,
                value = "สินค้าไม่เสียภาษี",
                placehoder = "NON VAT"
            };
            before_vat = new IndexObject
            {
                index = 27,
                value = "จำนวนเงินก่อนภาษี",
                placehoder = "VAT EXC"
            };
            vat_rate = new IndexObject
            {
                index = 28,
                value = "ภาษีมูลค่าเพิ่ม",
                placehoder = "VAT"
            };
            grand_total = new IndexObject
            {
                index = 29,
                value = "จำนวนเงินรวมทั้งสิ้น",
                placehoder = "Grand Total"
            };
            payment_type = new IndexObject
            {
                index = 30,
                value = "ชำระด้วย",
                placehoder = "Payment by"
            };
            // Unlike the other defaults, this value ends with a colon and a space, so the label
            // carries its own separator before whatever follows it.
            bill_note = new IndexObject
            {
                index = 31,
                value = "หมายเหตุ : ",
                placehoder = "Transaction Note"
            };
            refference_number = new IndexObject
            {
                index = 32,
                value = "หมายเลขอ้างอิง",
                placehoder = "Reference Number"
            };
            card_number = new IndexObject
            {
                index = 33,
                value = "หมายเลขบัตร",
                placehoder = "Card Number"
            };
            trace_number = new IndexObject
            {
                index = 34,
                value = "หมายเลข Trace",
                placehoder = "Trace Number"
            };
            // Signature entries, indexes 35 to 38.
            payee_signature = new IndexObject
            {
                index = 35,
                value = "ผู้รับเงิน/เช็ค",
                placehoder = "Payee"
            };
            authorized_signature = new IndexObject
            {
                index = 36,
                value = "ผู้รับมอบอำนาจ",
                placehoder = "Authorized Signature"
            };
            receiver_signature = new IndexObject
            {
                index = 37,
                value = "ผู้รับสินค้า",
                placehoder = "Received By"
            };
            sender_signature = new IndexObject
            {
                index = 38,
                value = "ผู้ส่งสินค้า",
                placehoder = "Delivered By"
            };
            // Payment-method entries run from here to sell_on_credit, indexes 39 to 45.
            cash = new IndexObject
            {
                index = 39,
                value = "เงินสด",
                placehoder = "Cash"
            };
            credit_card = new IndexObject
            {
                index = 40,
                value = "บัตรเครดิต",
                placehoder = "Credit Card"
            };
            transfer = new IndexObject
            {
                index = 41,
                value = "โอน",
                placehoder = "Transfer"
            };
            qrcode = new IndexObject
            {
                index = 42,
                value = "คิวอาร์โค้ด",
                placehoder = "QR Code"
            };
            debit_card = new IndexObject
            {
                index = 43,
                value = "บัตรเดบิต",
                placehoder = "Dedit Card"
            };
            online = new IndexObject
            {
                index = 44,
                value = "ออนไลน์",
                placehoder = "Online"
            };
            sell_on_credit = new IndexObject
            {
                index = 45,
                value = "ขายเชื่อ",
                placehoder = "Sell on credit"
            };
            ecommerce_shipping_fee = new IndexObject
            {
                index = 46,
                value = "ค่าจัดส่ง",
                placehoder = "Shipping Fee"
            };
            total_all = new IndexObject
            {
                index = 47,
                value = "รวมทั้งหมด",
                placehoder = "Total All"
            };
            // The only default whose index is not one more than the previous entry's: 47 is
            // followed by 49.
            qrcode_kbank = new IndexObject
            {
                index = 49,
                value = "คิวอาร์ (กสิกร)",
                placehoder = "QR (Kbank)"
            };
        }

        /// <summary>
        /// Helper that Realm uses for this type through the Woven attribute. It supplies the
        /// factory, the copy into a Realm and the primary-key lookup.
        /// </summary>
        private class RealmHelper : global::Realms.Weaving.IRealmObjectHelper
        {
            /// <summary>
            /// Factory that calls the public constructor, so an instance built here starts with all
            /// 48 default entries in its backing fields.
            /// </summary>
            public global::Realms.IRealmObjectBase CreateInstance() => new global::solbeto.Model.TemplateTaxInvoiceAbbreviate();

            /// <summary>
            /// Runs when an unmanaged instance is being added to a Realm. It reads
            /// typedInstance.Realm and relies on the setters taking their managed branch, so the
            /// instance must already be attached. For each of the 48 entries it adds the
            /// IndexObject from the backing field to that same Realm, passing update through
            /// unchanged, and then assigns it back to the property so this object stores the link.
            /// A null field is not added but is still assigned, which writes a null link.
            /// </summary>
            [global::Realms.Preserve]
            public void CopyToRealm(global::Realms.IRealmObjectBase instance, bool update, bool skipDefaults)
            {
                // Cast from the interface to this type, so the private backing fields of the
                // instance can be read.
                var typedInstance = (global::solbeto.Model.TemplateTaxInvoiceAbbreviate)instance;
                // Reads the backing field rather than the property. The instance is already
                // managed at this point, so the getter would query the Realm instead of returning
                // the unmanaged entry set by the constructor or a caller.
                if (typedInstance._branch != null)
                {
                    ((global::Realms.IRealmObjectBase)typedInstance).Realm.Add(typedInstance._branch, update);
                }
                // Runs after the Add, so the setter links an object that already belongs to this
                // Realm. Realm's Add makes the passed object managed in place, so the property is
                // given the very instance that was just added.
                typedInstance.branch = typedInstance._branch;
                // Worked case for a default instance: _branch held the index 1 entry; the lines
                // above added it and linked it, so branch now returns it from the Realm. The same
                // two steps repeat here for headquarters and for every later entry.
                if (typedInstance._headquarters != null)
                {
                    ((global::Realms.IRealmObjectBase)typedInstance).Realm.Add(typedInstance._headquarters, update);
                }
                typedInstance.headquarters = typedInstance._headquarters;
                if (typedInstance._receipt_tax_invoice_title != null)
                {
                    ((global::Realms.IRealmObjectBase)typedInstance).Realm.Add(typedInstance._receipt_tax_invoice_title, update);
                }
                typedInstance.receipt_tax_invoice_title = typedInstance._receipt_tax_invoice_title;
                if (typedInstance._tax_invoice_title != null)
                {
                    ((global::Realms.IRealmObjectBase)typedInstance).Realm.Add(typedInstance._tax_invoice_title, update);
                }
                typedInstance.tax_invoice_title = typedInstance._tax_invoice_title;
                if (typedInstance._receipt_title != null)
                {
                    ((global::Realms.IRealmObjectBase)typedInstance).Realm.Add(typedInstance._receipt_title, update);
                }
                typedInstance.receipt_title = typedInstance._receipt_title;
                if (typedInstance._delivery_order_title != null)
                {
                    ((global::Realms.IRealmObjectBase)typedInstance).Realm.Add(typedInstance._delivery_order_title, update);
                }
                typedInstance.delivery_order_title = typedInstance._delivery_order_title;
                if (typedInstance._memorandum_order_title != null)
                {
                    ((global::Realms.IRealmObjectBase)typedInstance).Realm.Add(typedInstance._memorandum_order_title, update);
                }
                typedInstance.memorandum_order_title = typedInstance._memorandum_order_title;
                if (typedInstance._bill_number != null)
                {
                    ((global::Realms.IRealmObjectBase)typedInstance).Realm.Add(typedInstance._bill_number, update);
                }
                typedInstance.bill_number = typedInstance._bill_number;
                // Date entry: it is added and linked in the same way as the rest, because it is an
                // IndexObject, not a scalar value.
                if (typedInstance._date != null)
                {
                    ((global::Realms.IRealmObjectBase)typedInstance).Realm.Add(typedInstance._date, update);
                }
                typedInstance.date = typedInstance._date;
                if (typedInstance._refference_receipt_abbreviate != null)
                {
                    ((global::Realms.IRealmObjectBase)typedInstance).Realm.Add(typedInstance._refference_receipt_abbreviate, update);
                }
                typedInstance.refference_receipt_abbreviate = typedInstance._refference_receipt_abbreviate;
                if (typedInstance._refference_tax_invoice != null)
                {
                    ((global::Realms.IRealmObjectBase)typedInstance).Realm.Add(typedInstance._refference_tax_invoice, update);
                }
                typedInstance.refference_tax_invoice = typedInstance._refference_tax_invoice;
                if (typedInstance._customer_code != null)
                {
                    ((global::Realms.IRealmObjectBase)typedInstance).Realm.Add(typedInstance._customer_code, update);
                }
                typedInstance.customer_code = typedInstance._customer_code;
                if (typedInstance._customer_data != null)
                {
                    ((global::Realms.IRealmObjectBase)typedInstance).Realm.Add(typedInstance._customer_data, update);
                }
                typedInstance.customer_data = typedInstance._customer_data;
                if (typedInstance._customer_tax_id != null)
                {
                    ((global::Realms.IRealmObjectBase)typedInstance).Realm.Add(typedInstance._customer_tax_id, update);
                }
                typedInstance.customer_tax_id = typedInstance._customer_tax_id;
                if (typedInstance._customer_phone_number != null)
                {
                    ((global::Realms.IRealmObjectBase)typedInstance).Realm.Add(typedInstance._customer_phone_number, update);
                }
                typedInstance.customer_phone_number = typedInstance._customer_phone_number;
                // Order-list entry: a single linked object, handled like the others.
                if (typedInstance._order_list != null)
                {
                    ((global::Realms.IRealmObjectBase)typedInstance).Realm.Add(typedInstance._order_list, update);
                }
                typedInstance.order_list = typedInstance._order_list;
                if (typedInstance._quantity != null)
                {
                    ((global::Realms.IRealmObjectBase)typedInstance).Realm.Add(typedInstance._quantity, update);
                }
                typedInstance.quantity = typedInstance._quantity;
                if (typedInstance._price != null)
                {
                    ((global::Realms.IRealmObjectBase)typedInstance).Realm.Add(typedInstance._price, update);
                }
                typedInstance.price = typedInstance._price;
                if (typedInstance._product_topping != null)
                {
                    ((global::Realms.IRealmObjectBase)typedInstance).Realm.Add(typedInstance._product_topping, update);
                }
                typedInstance.product_topping = typedInstance._product_topping;
                if (typedInstance._product_discount != null)
                {
                    ((global::Realms.IRealmObjectBase)typedInstance).Realm.Add(typedInstance._product_discount, update);
                }
                typedInstance.product_discount = typedInstance._product_discount;
                if (typedInstance._note != null)
                {
                    ((global::Realms.IRealmObjectBase)typedInstance).Realm.Add(typedInstance._note, update);
                }
                typedInstance.note = typedInstance._note;
                if (typedInstance._bill_total != null)
                {
                    ((global::Realms.IRealmObjectBase)typedInstance).Realm.Add(typedInstance._bill_total, update);
                }
                typedInstance.bill_total = typedInstance._bill_total;
                if (typedInstance._discount_total != null)
                {
                    ((global::Realms.IRealmObjectBase)typedInstance).Realm.Add(typedInstance._discount_total, update);
                }
                typedInstance.discount_total = typedInstance._discount_total;
                if (typedInstance._service_charge != null)
                {
                    ((global::Realms.IRealmObjectBase)typedInstance).Realm.Add(typedInstance._service_charge, update);
                }
                typedInstance.service_charge = typedInstance._service_charge;
                if (typedInstance._bill_rounding != null)
                {
                    ((global::Realms.IRealmObjectBase)typedInstance).Realm.Add(typedInstance._bill_rounding, update);
                }
                typedInstance.bill_rounding = typedInstance._bill_rounding;
                if (typedInstance._non_vat != null)
                {
                    ((global::Realms.IRealmObjectBase)typedInstance).Realm.Add(typedInstance._non_vat, update);
                }
                typedInstance.non_vat = typedInstance._non_vat;
                if (typedInstance._before_vat != null)
                {
                    ((global::Realms.IRealmObjectBase)typedInstance).Realm.Add(typedInstance._before_vat, update);
                }
                typedInstance.before_vat = typedInstance._before_vat;
                if (typedInstance._vat_rate != null)
                {
                    ((global::Realms.IRealmObjectBase)typedInstance).Realm.Add(typedInstance._vat_rate, update);
                }
                typedInstance.vat_rate = typedInstance._vat_rate;
                // Grand-total entry; the order of these add-then-assign pairs follows the field
                // order, and no pair depends on another.
                if (typedInstance._grand_total != null)
                {
                    ((global::Realms.IRealmObjectBase)typedInstance).Realm.Add(typedInstance._grand_total, update);
                }
                typedInstance.grand_total = typedInstance._grand_total;
                if (typedInstance._payment_type != null)
                {
                    ((global::Realms.IRealmObjectBase)typedInstance).Realm.Add(typedInstance._payment_type, update);
                }
                typedInstance.payment_type = typedInstance._payment_type;
                if (typedInstance._bill_note != null)
                {
                    ((global::Realms.IRealmObjectBase)typedInstance).Realm.Add(typedInstance._bill_note, update);
                }
                typedInstance.bill_note = typedInstance._bill_note;
                if (typedInstance._refference_number != null)
                {
                    ((global::Realms.IRealmObjectBase)typedInstance).Realm.Add(typedInstance._refference_number, update);
                }
                typedInstance.refference_number = typedInstance._refference_number;
                if (typedInstance._card_number != null)
                {
                    ((global::Realms.IRealmObjectBase)typedInstance).Realm.Add(typedInstance._card_number, update);
                }
                typedInstance.card_number = typedInstance._card_number;
                if (typedInstance._trace_number != null)
                {
                    ((global::Realms.IRealmObjectBase)typedInstance).Realm.Add(typedInstance._trace_number, update);
                }
                typedInstance.trace_number = typedInstance._trace_number;
                if (typedInstance._payee_signature != null)
                {
                    ((global::Realms.IRealmObjectBase)typedInstance).Realm.Add(typedInstance._payee_signature, update);
                }
                typedInstance.payee_signature = typedInstance._payee_signature;
                if (typedInstance._authorized_signature != null)
                {
                    ((global::Realms.IRealmObjectBase)typedInstance).Realm.Add(typedInstance._authorized_signature, update);
                }
                typedInstance.authorized_signature = typedInstance._authorized_signature;
                if (typedInstance._receiver_signature != null)
                {
                    ((global::Realms.IRealmObjectBase)typedInstance).Realm.Add(typedInstance._receiver_signature, update);
                }
                typedInstance.receiver_signature = typedInstance._receiver_signature;
                if (typedInstance._sender_signature != null)
                {
                    ((global::Realms.IRealmObjectBase)typedInstance).Realm.Add(typedInstance._sender_signature, update);
                }
                typedInstance.sender_signature = typedInstance._sender_signature;
                // Payment-method entries begin here and follow the same add-then-link pattern.
                if (typedInstance._cash != null)
                {
                    ((global::Realms.IRealmObjectBase)typedInstance).Realm.Add(typedInstance._cash, update);
                }
                typedInstance.cash = typedInstance._cash;
                if (typedInstance._credit_card != null)
                {
                    ((global::Realms.IRealmObjectBase)typedInstance).Realm.Add(typedInstance._credit_card, update);
                }
                typedInstance.credit_card = typedInstance._credit_card;
                if (typedInstance._transfer != null)
                {
                    ((global::Realms.IRealmObjectBase)typedInstance).Realm.Add(typedInstance._transfer, update);
                }
                typedInstance.transfer = typedInstance._transfer;
                if (typedInstance._qrcode != null)
                {
                    ((global::Realms.IRealmObjectBase)typedInstance).Realm.Add(typedInstance._qrcode, update);
                }
                typedInstance.qrcode = typedInstance._qrcode;
                if (typedInstance._debit_card != null)
                {
                    ((global::Realms.IRealmObjectBase)typedInstance).Realm.Add(typedInstance._debit_card, update);
                }
                typedInstance.debit_card = typedInstance._debit_card;
                if (typedInstance._online != null)
                {
                    ((global::Realms.IRealmObjectBase)typedInstance).Realm.Add(typedInstance._online, update);
                }
                typedInstance.online = typedInstance._online;
                if (typedInstance._sell_on_credit != null)
                {
                    ((global::Realms.IRealmObjectBase)typedInstance).Realm.Add(typedInstance._sell_on_credit, update);
                }
                typedInstance.sell_on_credit = typedInstance._sell_on_credit;
                if (typedInstance._ecommerce_shipping_fee != null)
                {
                    ((global::Realms.IRealmObjectBase)typedInstance).Realm.Add(typedInstance._ecommerce_shipping_fee, update);
                }
                typedInstance.ecommerce_shipping_fee = typedInstance._ecommerce_shipping_fee;
                if (typedInstance._total_all != null)
                {
                    ((global::Realms.IRealmObjectBase)typedInstance).Realm.Add(typedInstance._total_all, update);
                }
                typedInstance.total_all = typedInstance._total_all;
                // Last entry, index 49 by default. The pattern is unchanged.
                if (typedInstance._qrcode_kbank != null)
                {
                    ((global::Realms.IRealmObjectBase)typedInstance).Realm.Add(typedInstance._qrcode_kbank, update);
                }
                // After this assignment, every entry that was non-null in the backing fields is
                // managed and linked from this instance. The backing fields still refer to those
                // same, now-managed objects.
                typedInstance.qrcode_kbank = typedInstance._qrcode_kbank;
            }

            /// <summary>
            /// Sets value to null and returns false, which tells Realm that instances of this type
            /// carry no primary-key value.
            /// </summary>
            [global::Realms.Preserve]
            public bool TryGetPrimaryKeyValue(global::Realms.IRealmObjectBase instance, out object value)
            {
                value = null;
                return false;
            }

            /// <summary>
            /// Preserve keeps this empty constructor so the helper can still be created after
            /// linking.
            /// </summary>
            [global::Realms.Preserve]
            public RealmHelper()
            {
            }
        }
    }
}
