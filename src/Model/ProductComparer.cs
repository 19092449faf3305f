/*
 * Decides whether two products count as the same item: the first mode both share, checked in a
 * fixed order, picks the code they are compared by, and products sharing no mode fall back to
 * their identifiers.
 */
using solbeto.Extensions;
using System;
using System.Collections.Generic;

namespace solbeto.Model
{
    public class ProductComparer : IEqualityComparer<Product>
    {
        public bool Equals(Product current, Product next)
        {
            // Only a null next is handled; current is read below without a check.
            if (next == null)
            {
                return false;
            }
            // Order matters: two topping products compare by topping code alone, whatever other
            // flags they both set.
            if (current.enable_topping && next.enable_topping) {
                return current.topping_code.ValueOrDefault().Equals(next.topping_code.ValueOrDefault());
            }
            if (current.attribute_status && next.attribute_status)
            {
                // Only the first sku is compared; an empty or missing list on either side makes
                // the pair unequal, even with matching identifiers.
                if (current.sku_list?.Count > 0)
                {
                    if (next.sku_list?.Count > 0)
                    {
                        return current.sku_list[0]._id.ValueOrDefault().Equals(next.sku_list[0]._id.ValueOrDefault());
                    }
                }
                return false;
            }
            if (current.status_serial_number && next.status_serial_number) {
                if (current.serial_numbers?.Count > 0) {
                    if (next.serial_numbers?.Count > 0) {
                        return current.serial_numbers[0].serial_number.ValueOrDefault().Equals(next.serial_numbers[0].serial_number.ValueOrDefault());
                    }
                }
                return false;
            }
            if (current.status_digital_weight && next.status_digital_weight) {
                return current.digital_weight_code.ValueOrDefault().Equals(next.digital_weight_code.ValueOrDefault());
            }
            if (current.quick_sale_status && next.quick_sale_status) {
                return current.quick_sale_code.ValueOrDefault().Equals(next.quick_sale_code.ValueOrDefault());
            }
            // Also reached when one side sets a mode flag the other lacks.
            return current._id.Equals(next._id);
        }

        public int GetHashCode(Product obj)
        {
            // Equal products may differ in identifier and in every code, so no field gives a consistent hash.
            return 0;
        }
    }
}
