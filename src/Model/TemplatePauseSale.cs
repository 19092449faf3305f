/*
 * Holds a fixed set of 29 text entries, each an IndexObjectLite pairing a number, a display value
 * in Thai and an English placeholder that describes the slot. The constructor seeds every entry
 * with its default, numbering them 1 to 29 with no gaps or repeats. Every property has a public
 * setter, so callers can replace a whole entry after construction; the defaults only apply to a
 * newly constructed instance.
 */
using System.Collections.Generic;

namespace solbeto.Model
{
    public class TemplatePauseSale
    {
        /// <summary>
        /// Each property holds its own IndexObjectLite instance, so changing one entry's value
        /// leaves the others unchanged.
        /// </summary>
        public IndexObjectLite queue { get; set; }
        public IndexObjectLite edit { get; set; }
        public IndexObjectLite pause_sale_title { get; set; }
        public IndexObjectLite restaurant_title { get; set; }
        public IndexObjectLite order_receipt_title { get; set; }

        public IndexObjectLite table { get; set; }
        public IndexObjectLite customer { get; set; }
        public IndexObjectLite product_topping { get; set; }
        public IndexObjectLite product_discount { get; set; }
        public IndexObjectLite product_note { get; set; }

        /// <summary>
        /// The declaration order here does not match the numbering: bill_total is numbered 11 and
        /// discount_bill 12 in the constructor. Code that needs the numbered order should sort by
        /// index rather than rely on the order the properties are declared.
        /// </summary>
        public IndexObjectLite discount_bill { get; set; }
        public IndexObjectLite bill_total { get; set; }
        public IndexObjectLite service_charge { get; set; }
        public IndexObjectLite bill_rounding { get; set; }

        public IndexObjectLite net_total { get; set; }

        /// <summary>
        /// The entry and entries defaults below share the same Thai value; only their index and
        /// placeholder tell them apart.
        /// </summary>
        public IndexObjectLite total_entries { get; set; }
        public IndexObjectLite entry { get; set; }
        public IndexObjectLite entries { get; set; }

        public IndexObjectLite shop { get; set; }
        public IndexObjectLite staff { get; set; }

        public IndexObjectLite bill_note { get; set; }
        public IndexObjectLite date { get; set; }

        /// <summary>
        /// The two quick notes are separate entries numbered 23 and 24, not a list, so adding a
        /// third means a new property and the next index.
        /// </summary>
        public IndexObjectLite quick_note_one { get; set; }
        public IndexObjectLite quick_note_two { get; set; }

        public IndexObjectLite create_time { get; set; }
        public IndexObjectLite service_time { get; set; }
        public IndexObjectLite total_all { get; set; }
        public IndexObjectLite refference_receipt_abbreviate { get; set; }
        public IndexObjectLite invoice_footer { get; set; }

        /// <summary>
        /// Assigns every property in index order, 1 through 29. A new entry should take index 30 to
        /// keep the numbers unique and contiguous.
        /// </summary>
        public TemplatePauseSale()
        {
            // The placeholder is English text naming the slot, while value holds the Thai default.
            // Code that shows or edits these entries can tell them apart by these two fields.
            queue = new IndexObjectLite() { index = 1, value = "คิวที่", placehoder = "Queue" };
            edit = new IndexObjectLite() { index = 2, value = "(แก้ไข)", placehoder = "Symbol Edit Title" };
            pause_sale_title = new IndexObjectLite() { index = 3, value = "ชื่อบิล", placehoder = "Pause Sale Title" };
            restaurant_title = new IndexObjectLite() { index = 4, value = "ใบรายการสั่งอาหาร", placehoder = "Restaurant Title" };
            order_receipt_title = new IndexObjectLite() { index = 5, value = "ใบจัดรายการสินค้า", placehoder = "Order Receipt Title" };
            table = new IndexObjectLite() { index = 6, value = "โต๊ะ", placehoder = "Table" };
            customer = new IndexObjectLite() { index = 7, value = "ลูกค้า", placehoder = "Customer" };
            product_topping = new IndexObjectLite() { index = 8, value = "ท็อปปิ้ง", placehoder = "Product Topping" };
            product_discount = new IndexObjectLite() { index = 9, value = "ส่วนลด", placehoder = "Product Discount" };
            product_note = new IndexObjectLite() { index = 10, value = "โน้ต", placehoder = "Product note" };
            // bill_total's placeholder is "Sub Total", and net_total's is "Grand Total", so the
            // property name and the placeholder wording differ for these entries.
            bill_total = new IndexObjectLite() { index = 11, value = "รวม", placehoder = "Sub Total" };
            discount_bill = new IndexObjectLite() { index = 12, value = "รวมส่วนลด", placehoder = "Discount Total" };
            service_charge = new IndexObjectLite() { index = 13, value = "ค่าบริการ", placehoder = "Service Charge" };
            bill_rounding = new IndexObjectLite() { index = 14, value = "จำนวนปัดเศษ", placehoder = "Rounding Amount" };
            net_total = new IndexObjectLite() { index = 15, value = "สุทธิ", placehoder = "Grand Total" };
            total_entries = new IndexObjectLite() { index = 16, value = "ทั้งหมด", placehoder = "Total Entries" };
            entry = new IndexObjectLite() { index = 17, value = "รายการ", placehoder = "Entry" };
            entries = new IndexObjectLite() { index = 18, value = "รายการ", placehoder = "Entries" };
            shop = new IndexObjectLite() { index = 19, value = "ร้าน", placehoder = "Shop" };
            staff = new IndexObjectLite() { index = 20, value = "พนักงาน", placehoder = "Staff" };
            bill_note = new IndexObjectLite() { index = 21, value = "หมายเหตุ", placehoder = "Remarks" };
            date = new IndexObjectLite() { index = 22, value = "วันที่", placehoder = "Date" };
            quick_note_one = new IndexObjectLite() { index = 23, value = "ทานที่ร้าน", placehoder = "Quick Note 1" };
            quick_note_two = new IndexObjectLite() { index = 24, value = "สั่งกลับบ้าน", placehoder = "Quick Note 2" };
            create_time = new IndexObjectLite() { index = 25, value = "เวลาเริ่มสั่ง", placehoder = "Start Time" };
            service_time = new IndexObjectLite() { index = 26, value = "เวลาใช้บริการ", placehoder = "Service Time" };
            total_all = new IndexObjectLite() { index = 27, value = "รวมทั้งหมด", placehoder = "Total All" };
            refference_receipt_abbreviate = new IndexObjectLite() { index = 28, value = "เลขที่ใบเสร็จ", placehoder = "Receipt Code" };
            // invoice_footer is the only entry seeded with an empty value, so it has no default
            // text until a caller sets one.
            invoice_footer = new IndexObjectLite() { index = 29, value = "", placehoder = "Invoice Footer" };
        }
    }
}
