/*
 * Defines the taxpayer and branch shapes read from an API, plus a flatter branch item for ComboBox
 * display. No attributes rename the properties, so deserialization relies on the payload keys
 * matching these snake_case names.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace solbeto.Model
{
    /// <summary>
    /// Model สำหรับรับข้อมูลผู้เสียภาษีจาก API
    /// </summary>
    public class TaxpayerData
    {
        public string tax_id { get; set; }
        public string company_name { get; set; }
        public List<TaxpayerBranchData> branches { get; set; }

        public TaxpayerData()
        {
            // Starting with an empty list means a payload without branches leaves branches empty
            // rather than null.
            branches = new List<TaxpayerBranchData>();
        }
    }

    /// <summary>
    /// Model สำหรับรับข้อมูลสาขาจาก API
    /// </summary>
    public class TaxpayerBranchData
    {
        public string branch_code { get; set; }
        public bool is_head_office { get; set; }
        public string branch_name { get; set; }
        public string full_address { get; set; }
    }

    /// <summary>
    /// Item สำหรับแสดงใน ComboBox
    /// </summary>
    public class TaxpayerBranchItem
    {
        public string BranchCode { get; set; }
        public bool IsHeadOffice { get; set; }
        public string Name { get; set; }
        public string Address { get; set; }

        // Property สำหรับแสดงใน ComboBox
        public string DisplayText
        {
            get
            {
                // A name that is only whitespace counts as missing. BranchCode 00001 with Name
                // Main gives "00001 - Main", and with a blank Name it gives just "00001".
                if (!string.IsNullOrWhiteSpace(Name))
                {
                    return $"{BranchCode} - {Name}";
                }
                return BranchCode;
            }
        }
    }
}
