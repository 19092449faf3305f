using Realms;

namespace solbeto.Model
{
    [Preserve(AllMembers = true)]
    public class TemplateReceiptAbbreviate : RealmObject
    {
        /// <summary>
        /// Each slot is an IndexObject whose index sets its position. Changing a field here changes
        /// the stored Realm schema.
        /// </summary>
        public IndexObject bill_note { get; set; }
        public IndexObject bill_rounding { get; set; }
        public IndexObject bill_total { get; set; }
        public IndexObject cash { get; set; }
        public IndexObject credit_card { get; set; }
        public IndexObject customer { get; set; }
        public IndexObject debit_card { get; set; }
        public IndexObject discount_total { get; set; }
        public IndexObject net_total { get; set; }
        public IndexObject online { get; set; }
        public IndexObject payment_type { get; set; }
        public IndexObject product_note { get; set; }
        public IndexObject product_topping { get; set; }
        public IndexObject qrcode { get; set; }
        public IndexObject qrcode_kbank { get; set; }
        public IndexObject receipt_title { get; set; }
        public IndexObject sell_on_credit { get; set; }
        public IndexObject service_charge { get; set; }
        public IndexObject staff { get; set; }
        public IndexObject transfer { get; set; }

        /// <summary>
        /// A new template starts with every slot filled (the template editor refuses an empty one), with
        /// the texts of the same slots of TemplateTaxInvoiceAbbreviate.
        /// </summary>
        public TemplateReceiptAbbreviate()
        {
            // Indexes run 1 to 20 in the alphabetical order of the field names. Give a new slot an
            // unused index. value is the slot's default text and placehoder carries its English
            // name. Each call builds twenty fresh IndexObject instances, so no two templates share
            // a slot object.
            bill_note = new IndexObject { index = 1, value = "หมายเหตุ : ", placehoder = "Transaction Note" };
            bill_rounding = new IndexObject { index = 2, value = "ปัดเศษ", placehoder = "Rounding" };
            bill_total = new IndexObject { index = 3, value = "รวม", placehoder = "Sub Total" };
            cash = new IndexObject { index = 4, value = "เงินสด", placehoder = "Cash" };
            credit_card = new IndexObject { index = 5, value = "บัตรเครดิต", placehoder = "Credit Card" };
            customer = new IndexObject { index = 6, value = "ชื่อที่อยู่ลูกค้า", placehoder = "Customer Data" };
            debit_card = new IndexObject { index = 7, value = "บัตรเดบิต", placehoder = "Dedit Card" };
            discount_total = new IndexObject { index = 8, value = "หักส่วนลด", placehoder = "Discount" };
            net_total = new IndexObject { index = 9, value = "จำนวนเงินรวมทั้งสิ้น", placehoder = "Grand Total" };
            online = new IndexObject { index = 10, value = "ออนไลน์", placehoder = "Online" };
            payment_type = new IndexObject { index = 11, value = "ชำระด้วย", placehoder = "Payment by" };
            product_note = new IndexObject { index = 12, value = "โน๊ต", placehoder = "Product Note" };
            product_topping = new IndexObject { index = 13, value = "ท็อปปิ้ง", placehoder = "Product Topping" };
            qrcode = new IndexObject { index = 14, value = "คิวอาร์โค้ด", placehoder = "QR Code" };
            qrcode_kbank = new IndexObject { index = 15, value = "คิวอาร์ (กสิกร)", placehoder = "QR (Kbank)" };
            receipt_title = new IndexObject { index = 16, value = "ใบเสร็จรับเงิน", placehoder = "Receipt Title" };
            sell_on_credit = new IndexObject { index = 17, value = "ขายเชื่อ", placehoder = "Sell on credit" };
            service_charge = new IndexObject { index = 18, value = "ค่าบริการ", placehoder = "Service Charge" };
            staff = new IndexObject { index = 19, value = "พนักงาน", placehoder = "Staff" };
            transfer = new IndexObject { index = 20, value = "โอน", placehoder = "Transfer" };
        }
    }
}
