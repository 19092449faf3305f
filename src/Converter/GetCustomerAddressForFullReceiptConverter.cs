using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;
using solbeto.Model;

namespace solbeto.Converter
{
    /// <summary>
    /// The customer's address line on a full tax invoice, from the invoice's member: the company
    /// address for a company invoice (status 2), the member's own address otherwise. The parts are
    /// the address text, sub-district, district, province (the free-text province when the
    /// province is "Other" or missing) and zip code, joined by spaces; empty parts are left out.
    /// </summary>
    public class GetCustomerAddressForFullReceiptConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values == null || values.Length < 2)
                return "";
            return Convert(values[0] as TaxInvoice, values[1] as Shop);
        }

        public string Convert(TaxInvoice taxInvoice, Shop shop)
        {
            Member member = taxInvoice?.member_detail;
            if (member == null)
                return "";

            bool isCompany = taxInvoice.status == 2;
            var parts = isCompany
                ? AddressParts(member.company_address, member.company_sub_district, member.company_district, member.company_province, member.company_province_other, member.company_zipcode)
                : AddressParts(member.address, member.sub_district, member.district, member.province, member.province_other, member.zipcode);
            return string.Join(" ", parts);
        }

        private static List<string> AddressParts(string address, SubDistrict subDistrict, District district, Province province, string provinceOther, string zipcode)
        {
            bool isOtherProvince = province == null || "Other".Equals(province.PROVINCE_NAME_EN);
            var parts = new List<string>
            {
                address,
                subDistrict?.SUB_DISTRICT_NAME_TH,
                district?.DISTRICT_NAME_TH,
                isOtherProvince ? provinceOther : province.PROVINCE_NAME_TH,
                zipcode
            };
            parts.RemoveAll(string.IsNullOrWhiteSpace);
            return parts;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
