/*
 * Helpers on the Utility partial class for a sales app: they format amounts to the shop's decimal
 * places, build SQLite column and parameter lists by reflection, pick document codes and display
 * names, find an order line in a list, and convert a paused sale to and from the slimmer
 * PauseSaleMQTT form. ConvertPauseSaleToPauseSaleLite shrinks the staff, member, product and
 * sub-table data to their Lite types through SerializeAndChangeType and
 * SerializeAndChangeTypeList. ConvertPauseSaleLiteToPauseSale goes the other way, rebuilding full
 * records by looking up ids in the staff, member, product and topping lists the caller passes in.
 * The Serialize and Deserialize helpers at the end treat null, blank, "null" and "[]" as empty,
 * and both conversions depend on those rules.
 */
using solbeto.Extensions;
using solbeto.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace solbeto.Helper
{
    public sealed partial class Utility
    {
        /// <summary>
        /// เช็คว่าสินค้านี้มีการดึงราคาสมาชิกเข้ามาหรือยัง
        /// </summary>
        /// <param name="product"></param>
        /// <returns></returns>
        public bool CheckMemberUsePriceLevel(Product product)
        {
            // Returns the flag stored on the product; nothing is computed or fetched here, so the
            // flag must be set before this is called.
            return product.status_received_price_levels;
        }

        /// <summary>
        /// เช็คว่าสินค้านี้มีการดึงราคาความสัมพันธ์เข้ามาหรือยัง
        /// </summary>
        /// <param name="product"></param>
        /// <returns></returns>
        public bool CheckMemberUseRelationPrice(Product product)
        {
            // Like CheckMemberUsePriceLevel, this only reads the stored flag.
            return product.status_received_relation_price;
        }

        /// <summary>
        /// แสดงจำนวนทศนิม
        /// </summary>
        /// <param name="value"></param>
        /// <param name="showSymbol"></param>
        /// <returns></returns>
        public string ConvertCurrency(double value, bool showSymbol = false)
        {
            // The precision is read from the shop currency setting on each call, so a change there
            // affects the next call. showSymbol is never read in the body.
            var decimal_places = ShopCurrency.decimal_places;
            if (decimal_places > 0)
            {
                // Builds a custom format with one "0" per decimal place. With 2 places the format
                // is "#,##0.00", so 1234.5 becomes "1,234.50", using the current culture's
                // separators.
                var convertDecimal = "#,##0.";
                for (var i = 0; i < decimal_places; i++)
                {
                    convertDecimal = convertDecimal + "0";
                }
                return value.ToString(convertDecimal);
            }
            else
            {
                // With zero or negative decimal places the value is rounded to a whole number with
                // grouping, e.g. 1234.56 gives "1,235".
                return value.ToString("#,##0");
            }
        }

        /// <summary>
        /// ตรวจสอบว่า IP Address ถูกต้องหรือไม่
        /// </summary>
        /// <param name="ipString"></param>
        /// <returns></returns>
        public bool ValidateIPv4(string ipString)
        {
            // Null, empty or whitespace-only input is rejected before splitting.
            if (string.IsNullOrWhiteSpace(ipString))
            {
                return false;
            }

            // Needs exactly four dot-separated parts. "1.2.3" gives 3 parts, and a trailing dot as
            // in "1.2.3.4." gives 5 because the last part is empty, so both fail.
            string[] splitValues = ipString.Split('.');
            if (splitValues.Length != 4)
            {
                return false;
            }

            byte tempForParsing;

            // Each part must parse as a byte, so 0 to 255. "256" fails, an empty part from ".."
            // fails, and "010" passes as 10. tempForParsing only receives the parsed values, which
            // are discarded.
            return splitValues.All(r => byte.TryParse(r, out tempForParsing));
        }

        /// <summary>
        /// ดึงชื่อ key ออกมาใช้สำหรับการ Update
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        /// <example>
        /// this.GetValueKeysForUpdate(typeof(Entity.Product));
        /// </example>
        public string GetValueKeysForUpdate(System.Type type, List<string> ignores = null)
        {
            // A null ignore list is treated as empty, so every property is kept.
            var newIgnores = ignores == null ? new List<string>() : ignores;
            // Makes "Name = @Name" for each property from GetProperties, then drops the pairs
            // whose property name exactly matches an ignore entry (case-sensitive). Properties
            // code and name with ignores ["code"] give "name = @name".
            var keys = type.GetProperties().Select(key => key.Name + " = @" + key.Name).Where(key =>
            {
                return !newIgnores.Any(ignore => key.Equals(ignore + " = @" + ignore));
            }).ToList();
            // Joins the pairs with ", "; if no properties remain the result is an empty string.
            return string.Join(", ", keys);
        }

        /// <summary>
        /// ดึงชื่อ key ล้วนๆ ออกมา
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        /// <example>
        /// this.GetValueKeys(typeof(Entity.Product));
        /// </example>
        public string GetValueKeys(System.Type type, List<string> ignores = null)
        {
            // A null ignore list is treated as empty.
            var newIgnores = ignores == null ? new List<string>() : ignores;
            // Makes "@Name" for each property, with the same exact, case-sensitive ignore matching
            // as GetSelectKeys. Properties code and name give "@code, @name".
            var keys = type.GetProperties().Select(key => "@" + key.Name).Where(key =>
            {
                return !newIgnores.Any(ignore => key.Equals("@" + ignore));
            }).ToList();
            return string.Join(", ", keys);
        }

        /// <summary>
        /// เอาไว้ทำรูปแบบ INSERT สำหรับ SQLite
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        /// <example>
        /// this.GetInsertSql("Product", typeof(Entity.Product));
        /// </example>
        public string GetInsertSql(string tableName, System.Type type, List<string> ignores = null, string ignoreValues = null)
        {
            // Columns and parameters pair up by position, so GetSelectKeys and GetValueKeys must
            // build from the same GetProperties order and the same ignores. With ignoreValues
            // "REPLACE" the result is "INSERT OR REPLACE INTO Product (code, name) VALUES (@code,
            // @name)".
            var selectKeys = this.GetSelectKeys(type, ignores);

            // Both key lists are built from the same type and ignore list, so the column count and
            // parameter count come out equal.
            var valueKeys = this.GetValueKeys(type, ignores);

            // ignoreValues is inserted after " OR " exactly as given; null leaves a plain INSERT.
            string replaceString = ignoreValues != null ? " OR " + ignoreValues : "";

            // The table name and keys are put into the SQL as given, with no quoting or escaping.
            return "INSERT" + replaceString + " INTO " + tableName + " (" + selectKeys + ") VALUES (" + valueKeys + ")";
        }

        /// <summary>
        /// ดึงชื่อ Key ออกมา
        /// </summary>
        /// <param name="type"></param>
        /// <param name="ignores"></param>
        /// <returns></returns>
        /// <example>
        /// this.GetSelectKeys(typeof(Entity.Product));
        /// </example>
        public string GetSelectKeys(System.Type type, List<string> ignores = null)
        {
            // A null ignore list is treated as empty.
            var newIgnores = ignores == null ? new List<string>() : ignores;
            // Returns bare property names in GetProperties order, e.g. "code, name", to pair with
            // GetValueKeys. An ignore entry must equal the property name exactly.
            var keys = type.GetProperties().Select(key => key.Name ?? "").Where(key =>
            {
                return !newIgnores.Any(ignore => key.Equals(ignore));
            }).ToList();
            return string.Join(", ", keys);
        }

        /// <summary>
        /// ดึงรหัสเอกสาร
        /// </summary>
        /// <returns></returns>
        public string GetFileCode(TransactionHistory transaction)
        {
            // Both references may be null; the result depends on which of them is present.
            var taxInvoiceAbbreviate = transaction.reference_tax_invoice_abbreviate;
            var delivery = transaction.reference_credit_delivery;

            // With an abbreviated tax invoice, a non-blank codeTmp wins (codeTmp 7 gives
            // "TMP-ABB-7"); otherwise its code is used as "ABB-" + code. Without one, the
            // transaction's own code is used.
            var abbFileCode = taxInvoiceAbbreviate != null ?
                                (!string.IsNullOrWhiteSpace(taxInvoiceAbbreviate.codeTmp) ? "TMP-ABB-" + taxInvoiceAbbreviate.codeTmp : "ABB-" + taxInvoiceAbbreviate.code) :
                                "ABB-" + transaction.code;

            // A credit delivery reference takes precedence over everything else, so abbFileCode is
            // built but not returned in this case.
            if (delivery != null)
                return "DEBIT-" + delivery.code;

            return abbFileCode;
        }

        /// <summary>
        /// ดึงรายการ SKU
        /// </summary>
        /// <param name="productSKUList"></param>
        /// <returns></returns>
        public string GetSKUName(IList<ProductSKUList> productSKUList)
        {
            // A null or empty list gives an empty string.
            if (productSKUList != null && productSKUList.Count > 0)
            {
                // Only the first SKU entry is used. Its option names are joined with "/", and the
                // blank seed means the first name has no leading slash: options Red and L give
                // "Red/L".
                var options = productSKUList[0].options.Aggregate("", (string pre, ProductSKUListOptions current) =>
                {
                    return string.IsNullOrWhiteSpace(pre) ? current.name : $"{pre}/{current.name}";
                });

                // The names are wrapped in "( " and " )", e.g. "( Red/L )"; an entry with no
                // options gives "(  )".
                return $"( {options} )";
            }
            return "";
        }

        /// <summary>
        /// ดึงเลข Serial Number
        /// </summary>
        /// <param name="serialNumbers"></param>
        /// <returns></returns>
        public string GetSerialNumberName(IList<SerialNumber> serialNumbers)
        {
            // Only the first serial number is shown; a null or empty list gives an empty string.
            if (serialNumbers != null && serialNumbers.Count > 0)
            {
                return serialNumbers[0].serial_number;
            }
            return "";
        }

        /// <summary>
        /// หา Index ของสินค้าที่เลือก
        /// </summary>
        /// <param name="selectedOrder"></param>
        /// <param name="orders"></param>
        /// <returns></returns>
        public int FindIndexOrder(Product selectedOrder, IEnumerable<Product> orders)
        {
            // สั่งอาหาร
            if (selectedOrder.staff_in_charge != null)
            {
                // The checks run in this order and the first one that applies decides. A line with
                // staff_in_charge set is matched only by order_id, even if it also has toppings or
                // a serial number. Each side is passed through ValueOrDefault before comparing.
                // When nothing matches, the result is -1.
                return orders.ToList().FindIndex(order => order.order_id.ValueOrDefault().Equals(selectedOrder.order_id.ValueOrDefault()));
            }

            // สั่งอาหารที่มี Topping
            if (selectedOrder.enable_topping)
            {
                // A blank topping_code is filled from order_id on the selected line itself. This
                // matches lines rebuilt by ConvertPauseSaleLiteToPauseSale, which set topping_code
                // to order_id.
                if (string.IsNullOrWhiteSpace(selectedOrder.topping_code))
                {
                    selectedOrder.topping_code = selectedOrder.order_id;
                }
                // Only lines that also have toppings enabled can match, and they are compared by
                // topping_code.
                return orders.ToList().FindIndex(order => order.enable_topping && order.topping_code.ValueOrDefault().Equals(selectedOrder.topping_code.ValueOrDefault()));
            }

            // สั่งอาหารที่มี Serial Number
            if (selectedOrder.status_serial_number)
            {
                // Compares only the first serial number of each line. If the selected line has no
                // serial numbers, every comparison is false and the result is -1.
                return orders.ToList().FindIndex(order =>
                {
                    if (selectedOrder.serial_numbers?.Count > 0 && order.status_serial_number)
                    {
                        if (order.serial_numbers?.Count > 0)
                        {
                            return order.serial_numbers[0].serial_number.ValueOrDefault().Equals(selectedOrder.serial_numbers[0].serial_number.ValueOrDefault());
                        }
                        return false;
                    }
                    return false;
                });
            }

            // สั่งอาหารที่มี SKU_list
            if (selectedOrder.attribute_status)
            {
                // Compares only the first SKU entry's _id. A selected line with an empty sku_list
                // never matches.
                return orders.ToList().FindIndex(order =>
                {
                    if (selectedOrder.sku_list?.Count > 0 && order.attribute_status)
                    {
                        if (order.sku_list?.Count > 0)
                        {
                            return order.sku_list[0]._id.ValueOrDefault().Equals(selectedOrder.sku_list[0]._id.ValueOrDefault());
                        }
                        return false;
                    }
                    return false;
                });
            }

            // Weighed lines are matched by digital_weight_code, which falls back to order_id when
            // blank, as at the conversion step that sets it from order_id.
            if (selectedOrder.status_digital_weight)
            {
                if (string.IsNullOrWhiteSpace(selectedOrder.digital_weight_code))
                {
                    selectedOrder.digital_weight_code = selectedOrder.order_id;
                }
                return orders.ToList().FindIndex(order => order.status_digital_weight && order.digital_weight_code.ValueOrDefault().Equals(selectedOrder.digital_weight_code.ValueOrDefault()));
            }

            // Quick-sale lines are matched by quick_sale_code, filled from order_id when blank.
            if (selectedOrder.quick_sale_status)
            {
                if (string.IsNullOrWhiteSpace(selectedOrder.quick_sale_code))
                {
                    selectedOrder.quick_sale_code = selectedOrder.order_id;
                }
                // The search also fills a blank quick_sale_code on each line it examines.
                // FindIndex stops at the first match, so lines after it are left as they were.
                return orders.ToList().FindIndex(order =>
                {
                    if (string.IsNullOrWhiteSpace(order.quick_sale_code))
                    {
                        order.quick_sale_code = order.order_id;
                    }
                    return order.quick_sale_status && order.quick_sale_code.ValueOrDefault().Equals(selectedOrder.quick_sale_code.ValueOrDefault());
                });
            }

            // Fallback match by product _id. Weighed and quick-sale lines are excluded, so a plain
            // product never lands on one of those lines for the same product.
            return orders.ToList().FindIndex(order =>
            {
                return  !order.status_digital_weight && // ไม่ใช่น้ำหนัก
                        !order.quick_sale_status && // ไม่ใช่ ขายเบ็ดเตล็ด
                        order._id.Equals(selectedOrder._id);
            });
        }

        /// <summary>
        /// ตัด data บางตัวออก
        /// </summary>
        /// <param name="pauseSale"></param>
        /// <param name="staffDefault"></param>
        /// <returns></returns>
        public PauseSaleMQTT ConvertPauseSaleToPauseSaleLite(PauseSale pauseSale, Staff staffDefault)
        {
            // The default staff is converted to the StaffLite JSON shape. It is the fallback for
            // both staff and actual_staff_detail when the sale's own value is empty.
            var saleStaff = SerializeAndChangeType<StaffLite>(SerializeObject(staffDefault));
            // SerializeAndChangeType accepts either a JSON string or an object. It returns null
            // for null, blank, "null" or "[]", and then the fallback above is used.
            var cacheSaleStaff = SerializeAndChangeType<StaffLite>(pauseSale.staff);
            var cacheActualStaff = SerializeAndChangeType<StaffLite>(pauseSale.actual_staff_detail);
            var serializeMemberLite = SerializeAndChangeType<MemberLite>(pauseSale.member);
            // The list conversions return "[]" rather than null when the source is empty, so
            // product_list and sub_table_list are never null in the result.
            var serializeProductList = SerializeAndChangeTypeList<List<OrderLite>>(pauseSale.product_list);
            var serializeSubTableList = SerializeAndChangeTypeList<List<SubTableLiteData>>(pauseSale.sub_table_list);

            // Scalar fields are copied unchanged. Only staff, member, product and sub-table data
            // are reduced to their Lite shapes. alert always ends up as a fresh list, empty when
            // the source has none, and a blank timestamp_android is derived from timestamp.
            var newData = new PauseSaleMQTT
            {
                _id = pauseSale._id,
                table_no = pauseSale.table_no,
                title = pauseSale.title,
                name = pauseSale.name,
                timestamp = pauseSale.timestamp,
                createAt = pauseSale.createAt,
                member = serializeMemberLite,
                staff = !string.IsNullOrWhiteSpace(cacheSaleStaff) ? cacheSaleStaff : saleStaff,
                note = pauseSale.note,
                product_list = serializeProductList,
                discount_type = pauseSale.discount_type,
                discount_rate = pauseSale.discount_rate,
                use_point_value = pauseSale.use_point_value,
                discount_point = pauseSale.discount_point,
                discount_all = pauseSale.discount_all,
                increment_number = pauseSale.increment_number,
                queue_number = pauseSale.queue_number,
                service_charge_rate = pauseSale.service_charge_rate,
                service_charge_percent = pauseSale.service_charge_percent,
                before_service_charge = pauseSale.before_service_charge,
                service_charge_total = pauseSale.service_charge_total,
                is_use_service_charge = pauseSale.is_use_service_charge,
                sub_total = pauseSale.sub_total,
                sub_total_include_vat = pauseSale.sub_total_include_vat,
                sub_total_exclude_vat = pauseSale.sub_total_exclude_vat,
                rounding_amount = pauseSale.rounding_amount,
                total = pauseSale.total,
                customer_amount = pauseSale.customer_amount,
                enable_avoid_vat = pauseSale.enable_avoid_vat,
                discount_coupon = pauseSale.discount_coupon,
                amount = pauseSale.amount,
                bill_discount = pauseSale.bill_discount,
                promotion_discount = pauseSale.promotion_discount,
                new_point = pauseSale.new_point,
                timestamp_android = string.IsNullOrWhiteSpace(pauseSale.timestamp_android) ? GetDateTimeCurrentForAndroid(pauseSale.timestamp) : pauseSale.timestamp_android,
                actual_staff_detail = !string.IsNullOrWhiteSpace(cacheActualStaff) ? cacheActualStaff : saleStaff,
                rounding_rule = pauseSale.rounding_rule,
                alert = pauseSale.alert?.Count > 0 ? pauseSale.alert.ToList() : new List<string>(),
                selected_buffet_promotion_id = pauseSale.selected_buffet_promotion_id,
                selected_buffet_promotion_title = pauseSale.selected_buffet_promotion_title,
                buffetTableTimeLimit = pauseSale.buffetTableTimeLimit,
                sub_table_list = serializeSubTableList,
                rounding_amount_exclude_vat = pauseSale.rounding_amount_exclude_vat,
                merchant_fee = pauseSale.merchant_fee,
                merchant_fee_total = pauseSale.merchant_fee_total,
                merchant_fee_total_exclude_vat = pauseSale.merchant_fee_total_exclude_vat,
                total_vat = pauseSale.total_vat,
            };

            return newData;
        }

        /// <summary>
        /// ประกอบ object อีกที
        /// </summary>
        /// <param name="pauseSaleLite"></param>
        /// <returns></returns>
        public (PauseSale newPauseSale, List<OrderLite> orderErrorList) ConvertPauseSaleLiteToPauseSale(PauseSaleMQTT pauseSaleLite, List<Staff> staffList, List<Member> memberList, List<Product> baseProductList, List<ProductTopping> toppingList)
        {
            // Scalar fields are copied straight across, and sub_table_list is kept as the Lite
            // JSON it arrived as. staff, actual_staff_detail, member, alert and product_list are
            // filled in afterwards from the lookup lists.
            var newPauseSale = new PauseSale
            {
                _id = pauseSaleLite._id,
                table_no = pauseSaleLite.table_no,
                title = pauseSaleLite.title,
                name = pauseSaleLite.name,
                timestamp = pauseSaleLite.timestamp,
                createAt = pauseSaleLite.createAt,
                note = pauseSaleLite.note,
                discount_type = pauseSaleLite.discount_type,
                discount_rate = pauseSaleLite.discount_rate,
                use_point_value = pauseSaleLite.use_point_value,
                discount_point = pauseSaleLite.discount_point,
                discount_all = pauseSaleLite.discount_all,
                increment_number = pauseSaleLite.increment_number,
                queue_number = pauseSaleLite.queue_number,
                service_charge_rate = pauseSaleLite.service_charge_rate,
                service_charge_percent = pauseSaleLite.service_charge_percent,
                before_service_charge = pauseSaleLite.before_service_charge,
                service_charge_total = pauseSaleLite.service_charge_total,
                is_use_service_charge = pauseSaleLite.is_use_service_charge,
                rounding_rule = pauseSaleLite.rounding_rule,
                sub_total = pauseSaleLite.sub_total,
                sub_total_include_vat = pauseSaleLite.sub_total_include_vat,
                sub_total_exclude_vat = pauseSaleLite.sub_total_exclude_vat,
                rounding_amount = pauseSaleLite.rounding_amount,
                total = pauseSaleLite.total,
                customer_amount = pauseSaleLite.customer_amount,
                enable_avoid_vat = pauseSaleLite.enable_avoid_vat,
                discount_coupon = pauseSaleLite.discount_coupon,
                amount = pauseSaleLite.amount,
                bill_discount = pauseSaleLite.bill_discount,
                promotion_discount = pauseSaleLite.promotion_discount,
                new_point = pauseSaleLite.new_point,
                timestamp_android = string.IsNullOrWhiteSpace(pauseSaleLite.timestamp_android) ? GetDateTimeCurrentForAndroid(pauseSaleLite.timestamp) : pauseSaleLite.timestamp_android,
                selected_buffet_promotion_id = pauseSaleLite.selected_buffet_promotion_id,
                selected_buffet_promotion_title = pauseSaleLite.selected_buffet_promotion_title,
                buffetTableTimeLimit = pauseSaleLite.buffetTableTimeLimit,
                sub_table_list = pauseSaleLite.sub_table_list,
                rounding_amount_exclude_vat = pauseSaleLite.rounding_amount_exclude_vat,
                merchant_fee = pauseSaleLite.merchant_fee,
                merchant_fee_total = pauseSaleLite.merchant_fee_total,
                merchant_fee_total_exclude_vat = pauseSaleLite.merchant_fee_total_exclude_vat,
                total_vat = pauseSaleLite.total_vat,
            };
            // Incoming alerts replace whatever the new PauseSale starts with, and alert_list gets
            // the same alerts as a JSON array. With no incoming alerts both keep their initial
            // values.
            if (pauseSaleLite.alert?.Count > 0)
            {
                newPauseSale.alert.Clear();
                pauseSaleLite.alert.ForEach(alert =>
                {
                    newPauseSale.alert.Add(alert);
                });
                newPauseSale.alert_list = SerializeObject<string>(pauseSaleLite.alert);
            }
            // The Lite staff only identifies the person. The full Staff with the same _id is taken
            // from staffList and stored as JSON. If no match is found, staff keeps the PauseSale
            // default.
            var tmpStaff = DeserializeObject<StaffLite>(pauseSaleLite.staff);
            if (tmpStaff != null)
            {
                var findStaffIndex = staffList.FindIndex(item => item._id.Equals(tmpStaff._id));
                if (findStaffIndex > -1)
                {
                    newPauseSale.staff = SerializeObject(staffList[findStaffIndex]);
                }
            }
            // Resolved the same way as staff, against the same staffList.
            var tmpActualStaffDetail = DeserializeObject<StaffLite>(pauseSaleLite.actual_staff_detail);
            if (tmpActualStaffDetail != null)
            {
                var findActualStaffIndex = staffList.FindIndex(item => item._id.Equals(tmpActualStaffDetail._id));
                if (findActualStaffIndex > -1)
                {
                    newPauseSale.actual_staff_detail = SerializeObject(staffList[findActualStaffIndex]);
                }
            }
            // The member is resolved by _id from memberList; with no match, member keeps the
            // PauseSale default.
            var tmpMember = DeserializeObject<MemberLite>(pauseSaleLite.member);
            if (tmpMember != null)
            {
                var findMemberIndex = memberList.FindIndex(item => item._id.Equals(tmpMember._id));
                if (findMemberIndex > -1)
                {
                    newPauseSale.member = SerializeObject(memberList[findMemberIndex]);
                }
            }
            // isError records failures that do not appear in orderErrorList: a missing topping, an
            // empty serial or SKU list, and the stock-total mismatch below. Any of these makes the
            // result null even when orderErrorList is empty.
            var isError = false;
            var orderSuccessList = new List<Product>();
            var orderErrorList = new List<OrderLite>();
            // Blank, "null" or "[]" gives an empty list, so the loop below simply does nothing.
            var tmpProductLiteList = DeserializeObjectList<OrderLite>(pauseSaleLite.product_list);
            tmpProductLiteList.ForEach(order =>
            {
                // Each order line must match a base product by _id. Lines without a match go to
                // orderErrorList.
                var findProductIndex = baseProductList.FindIndex(product => product._id.Equals(order._id));
                if (findProductIndex > -1) // ดึงอาหารใน POS มาใส่ในบิล
                {
                    var newProduct = ObjectCopier.Clone(baseProductList[findProductIndex]); // Clone object เพื่อจะไม่แก้ไขของเดิม
                    if (newProduct.enable_topping)
                    {
                        var selectedToppingList = new List<ProductTopping>();
                        // topping_code is set to the line's order_id so FindIndexOrder can find
                        // this line later. The cloned product's own topping lists are cleared so
                        // only this order's toppings remain.
                        newProduct.topping_code = order.order_id;
                        newProduct.topping_in_order.Clear();
                        newProduct.category_toppings.Clear();
                        // Each chosen topping is cloned from toppingList and given the ordered
                        // stock. An unknown topping id sets isError, but the loop continues with
                        // the rest.
                        order.topping_in_order.ForEach(item =>
                        {
                            var findToppingIndex = toppingList.FindIndex(topping => topping._id.Equals(item._id));
                            if (findToppingIndex >= 0)
                            {
                                var newTopping = ObjectCopier.Clone(toppingList[findToppingIndex]);
                                newTopping.stock = item.stock;
                                selectedToppingList.Add(newTopping);
                            }
                            else
                            {
                                isError = true;
                            }
                        });
                        // เอาเฉพาะที่เลือกใส่ในออเดอร์นี้
                        if (order.topping_in_order?.Count > 0)
                        {
                            if (selectedToppingList?.Count > 0)
                            {
                                // Only toppings that were found are attached. topping_display
                                // lists their names, adding the count in brackets when stock is
                                // above 1, e.g. "Cheese(2), Egg".
                                selectedToppingList.ForEach(item =>
                                {
                                    newProduct.topping_in_order.Add(item);
                                });
                                // รวมราคา Topping ทั้งหมด
                                if (order.total_topping_price <= 0D)
                                {
                                    // A total of zero or less is recomputed as the sum of price
                                    // times stock: prices 10 and 15 with stock 2 and 1 give 35. A
                                    // positive total from the order is kept as sent.
                                    order.total_topping_price = selectedToppingList.Aggregate(decimal.Zero, (decimal pre, ProductTopping item) =>
                                    {
                                        return (pre + item.price.Multiply(item.stock));
                                    }).ToDouble();
                                }
                                // ชื่อ Topping ทั้งหมด
                                newProduct.topping_display = string.Join(", ", selectedToppingList.Select(item => { return item.stock > 1 ? $"{item.name}({item.stock})" : item.name; }).ToList());
                            }
                        }
                    }
                    else if (newProduct.status_serial_number)
                    {
                        // An empty serial list fails the whole conversion. The return skips this
                        // line, so it is in neither orderSuccessList nor orderErrorList.
                        if (order.serial_numbers?.Count == 0)
                        {
                            isError = true;
                            return;
                        }
                        // Only the first serial number is kept. The JSON round trip produces a
                        // separate SerialNumber object from the one in the order.
                        var newSerialNumber = DeserializeObject<SerialNumber>(SerializeObject(order.serial_numbers[0]));
                        newProduct.serial_numbers.Clear();
                        newProduct.serial_numbers.Add(newSerialNumber);
                    }
                    else if (newProduct.attribute_status)
                    {
                        // An empty SKU list fails the conversion and skips the line, as in the
                        // serial-number case.
                        if (order.sku_list?.Count == 0)
                        {
                            isError = true;
                            return;
                        }
                        // The order's SKU entries replace the cloned product's and are added as
                        // the same objects.
                        newProduct.sku_list.Clear();
                        order.sku_list.ForEach(item =>
                        {
                            newProduct.sku_list.Add(item);
                        });
                    }
                    else if (newProduct.status_digital_weight)
                    {
                        // Weighed lines take order_id as their code, which FindIndexOrder then
                        // matches on.
                        newProduct.digital_weight_code = order.order_id;
                    }
                    else if (newProduct.quick_sale_status)
                    {
                        // Quick-sale lines take order_id as their code and keep the name sent with
                        // the order.
                        newProduct.quick_sale_code = order.order_id;
                        newProduct.quick_sale_original_name = order.quick_sale_original_name;
                    }
                    // Per-line values from the order override the base product's, including name,
                    // price, stock and cost. status_edited_price follows
                    // is_update_price_order_lines.
                    newProduct.name = order.name;
                    newProduct.order_id = order.order_id;
                    newProduct.stock = order.stock;
                    newProduct.cost = order.cost;
                    newProduct.cost_before_update = order.cost_before_update;
                    newProduct.price = order.price;
                    newProduct.special_price = order.special_price;
                    newProduct.total_topping_price = order.total_topping_price;
                    newProduct.price_before_update = order.price_before_update;
                    newProduct.is_update_price_order_lines = order.is_update_price_order_lines;
                    newProduct.status_edited_price = order.is_update_price_order_lines;
                    newProduct.discount_status = order.discount_status;
                    newProduct.discount_type = order.discount_type;
                    newProduct.cost_discount_price = order.cost_discount_price;
                    newProduct.group = order.group;
                    newProduct.group_name = order.group_name;
                    newProduct.sequence_group = order.sequence_group;
                    newProduct.sequence_order = order.sequence_order;
                    // Order notes are appended to any notes the cloned product already has, and
                    // note_display joins all of them with ", ".
                    if (order.note_in_order?.Count > 0)
                    {
                        order.note_in_order.ForEach(item =>
                        {
                            newProduct.note_in_order.Add(item);
                        });
                        newProduct.note_display = string.Join(", ", newProduct.note_in_order);
                    }
                    orderSuccessList.Add(newProduct);
                }
                else
                {
                    // The line is not in the product list. It is reported back, and isError is not
                    // set here.
                    orderErrorList.Add(order);
                }
            });
            // ราคา local ต้องเท่ากับ ราคา Server
            var orderStockSumServer = tmpProductLiteList.Aggregate(0D, (double pre, OrderLite curr) =>
            {
                // Total quantity sent: each line's stock plus the stock of its toppings. A line of
                // stock 2 with toppings of stock 1 and 3 counts 6.
                if (curr.topping_in_order?.Count > 0)
                {
                    var toppingStock = curr.topping_in_order.Aggregate(0D, (double total, ProductToppingLite item) =>
                    {
                        return total + item.stock;
                    });
                    return pre + curr.stock + toppingStock;
                }
                return pre + curr.stock;
            });
            // The same total over the lines rebuilt here. A skipped line or a missing topping
            // makes this smaller, unless its stock is zero.
            var orderStockSumLocal = orderSuccessList.Aggregate(0D, (double pre, Product curr) =>
            {
                if (curr.topping_in_order?.Count > 0)
                {
                    var toppingStock = curr.topping_in_order.Aggregate(0D, (double total, ProductTopping item) =>
                    {
                        return total + item.stock;
                    });
                    return pre + curr.stock + toppingStock;
                }
                return pre + curr.stock;
            });
            // The check only runs when base products exist. With an empty baseProductList, every
            // line goes to orderErrorList and isError stays false, so the sale is returned without
            // product_list and with an empty error list.
            if (baseProductList.Count > 0)
            {
                // An exact double comparison; product_list is set only when the two totals are
                // equal.
                if (orderStockSumServer == orderStockSumLocal)
                {
                    newPauseSale.product_list = SerializeObject(orderSuccessList);
                }
                else
                {
                    isError = true;
                }
            }
            if (isError)
            {
                // On any failure the sale is withheld and only the lines with unknown product ids
                // are returned.
                return (null, orderErrorList);
            }
            // On success the error list is always a new empty list.
            return (newPauseSale, new List<OrderLite>());
        }

        #region Serialize / Desearialize

        /// <summary>
        /// Null gives null rather than the JSON text "null".
        /// </summary>
        public string SerializeObject(object value)
        {
            if (value == null)
            {
                return null;
            }
            return JsonConvert.SerializeObject(value);
        }

        /// <summary>
        /// Null or empty collections give "[]". Count() walks the sequence once before it is
        /// serialized.
        /// </summary>
        public string SerializeObject<T>(IEnumerable<T> value)
        {
            if (value == null || value.Count() <= 0)
            {
                return "[]";
            }
            return JsonConvert.SerializeObject(value);
        }

        /// <summary>
        /// Converts a value to the JSON shape of T. Properties that T lacks are dropped because
        /// unknown members are ignored, and T's properties that are absent stay unset. This is how
        /// the Lite forms are produced.
        /// </summary>
        public string SerializeAndChangeType<T>(object value)
        {
            if (value == null)
            {
                return null;
            }
            var resultValue = "";
            // String input is taken to already be JSON and is used as is, without being serialized
            // again.
            if (value.GetType().Name.Equals("String"))
            {
                resultValue = (string)value;
            }
            else
            {
                resultValue = JsonConvert.SerializeObject(value);
            }
            // Empty results give null, so callers can fall back to another value, as
            // ConvertPauseSaleToPauseSaleLite does for staff.
            if (string.IsNullOrWhiteSpace(resultValue) || resultValue.Equals("null") || resultValue.Equals("[]"))
            {
                return null;
            }
            var convertValue = JsonConvert.DeserializeObject<T>(resultValue, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore, // Ignore else each property will be null
                MissingMemberHandling = MissingMemberHandling.Ignore // Ignore If disappear properties
            });
            // Re-serializing the T instance is what removes the dropped fields from the output.
            return JsonConvert.SerializeObject(convertValue);
        }

        /// <summary>
        /// Same steps as SerializeAndChangeType, but T is the whole list type, e.g.
        /// List&lt;OrderLite&gt;.
        /// </summary>
        public string SerializeAndChangeTypeList<T>(object value)
        {
            if (value == null)
            {
                return null;
            }
            var resultValue = "";
            if (value.GetType().Name.Equals("String"))
            {
                resultValue = (string)value;
            }
            else
            {
                resultValue = JsonConvert.SerializeObject(value);
            }
            // Empty input gives "[]" here rather than null, so list fields stay valid JSON arrays.
            if (string.IsNullOrWhiteSpace(resultValue) || resultValue.Equals("null") || resultValue.Equals("[]"))
            {
                return "[]";
            }
            var convertValue = JsonConvert.DeserializeObject<T>(resultValue, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore, // Ignore else each property will be null
                MissingMemberHandling = MissingMemberHandling.Ignore // Ignore If disappear properties
            });
            return JsonConvert.SerializeObject(convertValue);
        }

        /// <summary>
        /// Blank or "null" gives default(T), which is null for class types. Callers check for that
        /// before looking up ids.
        /// </summary>
        public T DeserializeObject<T>(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Equals("null"))
            {
                return default(T);
            }
            // Unknown JSON members are skipped, so a Lite string can be read into a type with
            // fewer properties.
            return JsonConvert.DeserializeObject<T>(value, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore, // Ignore else each property will be null
                MissingMemberHandling = MissingMemberHandling.Ignore // Ignore If disappear properties
            });
        }

        /// <summary>
        /// Blank, "null" or "[]" gives a new empty list, never null, so callers can enumerate the
        /// result directly.
        /// </summary>
        public List<T> DeserializeObjectList<T>(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Equals("null") || value.Equals("[]"))
            {
                return new List<T>();
            }
            return JsonConvert.DeserializeObject<List<T>>(value, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore, // Ignore else each property will be null
                MissingMemberHandling = MissingMemberHandling.Ignore // Ignore If disappear properties
            });
        }

        #endregion
    }
}
