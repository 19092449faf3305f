/*
 * Supplies the fixed option lists and presets that the settings screens bind to, reads machine and
 * OS details, keeps persistent client identifiers, and shows alert, HTML and confirm dialogs. Each
 * list method builds a fresh list on every call, and each single-item lookup searches the list its
 * paired method returns. The identifier getters share one pattern: read a saved user setting, and
 * if it is blank, create a value, save the settings and return it. The dialog methods depend on
 * the DialogService, isKioskMode and SolveNorettings members of this partial class, and they
 * swallow exceptions instead of passing them to callers.
 */
using solbeto.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Threading.Tasks;
using System.Windows;
using solbeto.ViewModels;
using solbeto.Model;
using Prism.Services.Dialogs;
using solbeto.Views;
using MaterialDesignThemes.Wpf;

namespace solbeto.Helper
{
    public sealed partial class Utility
    {
        /// <summary>
        /// Builds the panel split choices, where first and second read as a first:second ratio. The
        /// three named entries are 7:3, 3:2 and 2:1. From value 4 on, first equals value and second
        /// stays 3, so "5x" (value 8) gives 8:3. "4x" repeats the 7:3 of the default entry under a
        /// different value.
        /// </summary>
        public List<ShopPanelRatio> GetShopPanelRatioList()
        {
            // The ?? "" keeps name non-null even if Translate yields null, so bound combo boxes
            // never show a null label.
            return new List<ShopPanelRatio>()
            {
                new ShopPanelRatio() {name = "DisplayRatioDefault".Translate() ?? "" , value = 1, first = 7, second = 3 },
                new ShopPanelRatio() {name = "DisplayRatioShoppingCart".Translate() ?? "", value = 2, first = 3, second = 2 },
                new ShopPanelRatio() {name = "DisplayRatioSmall".Translate() ?? "" , value = 3, first = 2, second = 1 },
                new ShopPanelRatio() {name = "1x" , value = 4, first = 4, second = 3 },
                new ShopPanelRatio() {name = "2x" , value = 5, first = 5, second = 3 },
                new ShopPanelRatio() {name = "3x" , value = 6, first = 6, second = 3 },
                new ShopPanelRatio() {name = "4x" , value = 7, first = 7, second = 3 },
                new ShopPanelRatio() {name = "5x" , value = 8, first = 8, second = 3 },
                new ShopPanelRatio() {name = "6x" , value = 9, first = 9, second = 3 },
                new ShopPanelRatio() {name = "7x" , value = 10, first = 10, second = 3 },
                new ShopPanelRatio() {name = "8x" , value = 11, first = 11, second = 3 },
                new ShopPanelRatio() {name = "9x" , value = 12, first = 12, second = 3 },
                new ShopPanelRatio() {name = "10x" , value = 13, first = 13, second = 3 },
                new ShopPanelRatio() {name = "11x" , value = 14, first = 14, second = 3 },
                new ShopPanelRatio() {name = "12x" , value = 15, first = 15, second = 3 },
            };
        }
       /// <summary>
       /// The first member, name, is the display text; value is the key a caller matches against
       /// when it picks a preset such as GetSunfordSettings. Display and key differ for two
       /// entries, so match on value, not name. The last entry maps to value "Custom" and has no
       /// preset method in this file.
       /// </summary>
       public List<StringData> GetDigitalScaleList()
        {
            return new List<StringData>()
            {
                 new StringData() {name = "Tiger TPLS-01P" , value = "Tiger TPLS-01P" },
                 new StringData() {name = "Tiger TWT-01" , value = "Tiger TWT-01" },
                 new StringData() {name = "Tiger TI-01" , value = "Tiger TI-01" },
                 new StringData() {name = "Tiger TPRS-01A" , value = "Tiger TPRS-01A" },
                 new StringData() {name = "Tiger TTA-01" , value = "Tiger TTA-01" },
                 new StringData() {name = "CAS ED30H" , value = "CAS ED30H" },
                 new StringData() {name = "CAS CL5200" , value = "CAS CL5200" },
                 new StringData() {name = "Wintec" , value = "Wintec" },
                 new StringData() {name = "SUNFORD" , value = "Sunford" },
                 new StringData() {name = "SUNFORD (Scientific)" , value = "SunfordScientific" },
                 new StringData() {name = "Bluetooth Adapter" , value = "Bluetooth Adapter" },
                 new StringData() {name = "กำหนดค่าเอง"  , value = "Custom" },
            };
        }

        /// <summary>
        /// Frame layout for this preset: a 12-byte frame at 19200 baud with a 1-byte head, a 6-byte
        /// weight field, a 1-byte unit and a 7-byte tare, ending in CR. It is the only preset here
        /// with zero and tare enabled, and it supplies the hex command strings for both.
        /// </summary>
        public SolveNorettings GetTigerTPLS01PSettings()
        {
            return new SolveNorettings()
            {
                BaudRateDigitalScale = 19200,
                DataSizeDigitalScale = 12,
                HeadSizeDigitalScale = 1,
                WeightSizeDigitalScale = 6,
                UnitSizeDigitalScale = 1,
                TareSizeDigitalScale = 7,
                VerifyDigitalScale = "CR",
                VerifyTextDigitalScale = "",
                isLittleEndianDigitalScale = false, 
                OriginUnitTypeDigitalScale = "Nothing",
                POSUnitTypeDigitalScale = "kg",
                isEnableZeroAndTare = true,
                ZeroCustomCommandDigitalScale = "025A030D", // 0x02 Z 0x03 0x0D Zero balance 
                TareCustomCommandDigitalScale = "0254030D" // 0x02 T 0x03 0x0D Tare 
            };
        }

        /// <summary>
        /// A 10-byte frame at 1200 baud with only a 6-byte weight field, no head, unit or tare
        /// bytes, and no terminator check. Zero and tare are off, so both command strings stay
        /// empty.
        /// </summary>
        public SolveNorettings GetTigerTTA01Settings()
        {
            return new SolveNorettings()
            {
                BaudRateDigitalScale = 1200,
                DataSizeDigitalScale = 10,
                HeadSizeDigitalScale = 0,
                WeightSizeDigitalScale = 6,
                UnitSizeDigitalScale = 0,
                TareSizeDigitalScale = 0,
                VerifyDigitalScale = "Nothing",
                VerifyTextDigitalScale = "",
                isLittleEndianDigitalScale = false,
                OriginUnitTypeDigitalScale = "kg",
                POSUnitTypeDigitalScale = "kg",
                isEnableZeroAndTare = false,
                ZeroCustomCommandDigitalScale = "",
                TareCustomCommandDigitalScale = ""
            };
        }


        /// <summary>
        /// A 9-byte frame at 9600 baud carrying an 8-byte weight, ending in LF, read and shown in
        /// kg.
        /// </summary>
        public SolveNorettings GetSunfordSettings()
        {
            return new SolveNorettings()
            {
                BaudRateDigitalScale = 9600,
                DataSizeDigitalScale = 9,
                HeadSizeDigitalScale = 0,
                WeightSizeDigitalScale = 8,
                UnitSizeDigitalScale = 0,
                TareSizeDigitalScale = 0,
                VerifyDigitalScale = "LF",
                VerifyTextDigitalScale = "",
                isLittleEndianDigitalScale = false,
                OriginUnitTypeDigitalScale = "kg",
                POSUnitTypeDigitalScale = "kg",
                isEnableZeroAndTare = false,
                ZeroCustomCommandDigitalScale = "",
                TareCustomCommandDigitalScale = ""
            };
        }

        /// <summary>
        /// Like GetSunfordSettings but 11 bytes, with a 1-byte head, a CRLF terminator and grams on
        /// both the scale and POS side, so no kg conversion is implied.
        /// </summary>
        public SolveNorettings GetSunfordScientificSettings()
        {
            return new SolveNorettings()
            {
                BaudRateDigitalScale = 9600,
                DataSizeDigitalScale = 11,
                HeadSizeDigitalScale = 1,
                WeightSizeDigitalScale = 8,
                UnitSizeDigitalScale = 0,
                TareSizeDigitalScale = 0,
                VerifyDigitalScale = "CRLF",
                VerifyTextDigitalScale = "",
                isLittleEndianDigitalScale = false,
                OriginUnitTypeDigitalScale = "g",
                POSUnitTypeDigitalScale = "g",
                isEnableZeroAndTare = false,
                ZeroCustomCommandDigitalScale = "",
                TareCustomCommandDigitalScale = ""
            };
        }


        /// <summary>
        /// The value keys "Nothing", "kg", "g" and "lbs" are what the presets store in
        /// OriginUnitTypeDigitalScale and POSUnitTypeDigitalScale. Any new unit must use the same
        /// key in both places.
        /// </summary>
        public List<StringData> GetUnitTypeDigitalScaleList()
        {
            return new List<StringData>()
            {
                new StringData() {name = "ค่าเริ่มต้น" , value = "Nothing" },
                new StringData() {name = "กิโลกรัม" , value = "kg" },
                new StringData() {name = "กรัม" , value = "g" },
                new StringData() {name = "ปอนด์" , value = "lbs" },
            };
        }


        /// <summary>
        /// Baud rates are kept as strings to fit the StringData binding. Every preset rate (1200,
        /// 9600, 19200) appears here, so a preset always has a matching entry.
        /// </summary>
        public List<StringData> GetBaudRateDigitalScaleList()
        {
            return new List<StringData>()
            {
                new StringData() {name = "1200" , value = "1200" },
                new StringData() {name = "9600" , value = "9600" },
                new StringData() {name = "19200" , value = "19200" },
                new StringData() {name = "57600" , value = "57600" },
                new StringData() {name = "115200" , value = "115200" }
            };
        }


        /// <summary>
        /// The keys match the VerifyDigitalScale values used by the presets. "Text" selects a
        /// user-defined terminator, presumably the one held in VerifyTextDigitalScale.
        /// </summary>
        public List<StringData> GetVerifyDigitalScaleList()
        {
            return new List<StringData>()

            {
                new StringData() {name = "ไม่ตรวจสอบ" , value = "Nothing" },
                new StringData() {name = "CR" , value = "CR" },
                new StringData() {name = "LF" , value = "LF" },
                new StringData() {name = "CRLF" , value = "CRLF" },
                new StringData() {name = "Custom" , value = "Text" },
            };
        }

        /// <summary>
        /// Returns the default value of FirstOrDefault when no entry has that value, for example a
        /// stored 0 or 16, so callers must handle a missing match.
        /// </summary>
        public ShopPanelRatio GetShopPanelRatio(int value)
        {
            return GetShopPanelRatioList().Where(item => item.value == value).FirstOrDefault();
        }


        /// <summary>
        /// Every size keeps height at 1.2 times width, for example 150 to 180 and 265 to 318.
        /// Values 2, 4 and 5 all start at 230x276 and differ only in how the caller treats them.
        /// </summary>
        public List<ColumnSize> GetColumnProductTypeList()
        {
            return new List<ColumnSize>()
            {
                new ColumnSize() {name = "ColumnSmall".Translate() ?? "", value = 1, width = 150, height = 180 },
                new ColumnSize() {name = "ColumnDefault".Translate() ?? "" , value = 2, width = 230, height = 276 },
                new ColumnSize() {name = "ColumnBig".Translate() ?? "" , value = 3, width = 265, height = 318 },
                new ColumnSize() {name = "ColumnBaseWidth".Translate() ?? "" , value = 4, width = 230, height = 276 },
                new ColumnSize() {name = "ColumnCustom".Translate() ?? "" , value = 5, width = 230, height = 276 },
            };
        }

        /// <summary>
        /// Same lookup rule as GetShopPanelRatio: an unknown value gives the default result.
        /// </summary>
        public ColumnSize GetColumnProductType(int value)
        {
            return GetColumnProductTypeList().Where(item => item.value == value).FirstOrDefault();
        }

        /// <summary>
        /// Reuses FontScale to hold pixel sizes, so value here is a whole pixel count, not a
        /// multiplier. The 400px and 500px entries share short_name "S", so short_name alone does
        /// not identify an entry.
        /// </summary>
        public List<FontScale> GetImageScaleList()
        {
            return new List<FontScale>()
            {
                new FontScale() {name = "200px" , short_name = "XSSS" , value = 200 },
                new FontScale() {name = "250px" , short_name = "XSS" , value = 250 },
                new FontScale() {name = "300px" , short_name = "XS" , value = 300 },
                new FontScale() {name = "400px" , short_name = "S" , value = 400 },
                new FontScale() {name = "500px" , short_name = "S" , value = 500 },
                new FontScale() {name = "600px" , short_name = "M" , value = 600 },
                new FontScale() {name = "700px" , short_name = "L"  , value = 700 },
                new FontScale() {name = "800px" , short_name = "XL"  , value = 800 },
                new FontScale() {name = "900px" , short_name = "XXL" , value = 900 },
                new FontScale() {name = "1000px" , short_name = "3XL" , value = 1000 },
                new FontScale() {name = "1100px" , short_name = "4XL" , value = 1100 },
                new FontScale() {name = "1200px" , short_name = "5XL" , value = 1200 },
                new FontScale() {name = "1300px" , short_name = "6XL" , value = 1300 },
                new FontScale() {name = "1400px" , short_name = "7XL" , value = 1400 },
            };
        }

        /// <summary>
        /// value is a multiplier where 1.0f is standard size. The last two entries add a suffix to
        /// the same translated label to tell them apart.
        /// </summary>
        public List<FontScale> GetFontScaleList()
        {
            return new List<FontScale>()
            {
                new FontScale() {name = "FontScaleVerySmall".Translate() , short_name = "XS" , value = 0.7f },
                new FontScale() {name = "FontScaleSmall".Translate() , short_name = "S" , value = 0.8f },
                new FontScale() {name = "FontScaleStandard".Translate() , short_name = "M" , value = 1.0f },
                new FontScale() {name = "FontScaleMedium".Translate() , short_name = "L"  , value = 1.1f },
                new FontScale() {name = "FontScaleLarge".Translate() , short_name = "XL"  , value = 1.2f },
                new FontScale() {name = "FontScaleExtraLarge".Translate() , short_name = "XXL" , value = 1.6f },
                new FontScale() {name = "FontScaleExtraLarge".Translate() + " 3XL" , short_name = "3XL" , value = 1.8f },
                new FontScale() {name = "FontScaleExtraLarge".Translate() + " 4XL" , short_name = "4XL" , value = 2.0f },
            };
        }

        /// <summary>
        /// Matches by exact float equality. It finds an entry only when the caller passes one of
        /// the same literals, for example 1.1f; a value computed another way that is off in its
        /// last bits returns the default.
        /// </summary>
        public FontScale GetFontScale(float value)
        {
            return GetFontScaleList().Where(item => item.value == value).FirstOrDefault();
        }


        /// <summary>
        /// value holds the image stretch mode names "UniformToFill", "Uniform" and "Fill". The
        /// lookup below compares against these exact strings, so they must not be translated.
        /// </summary>
        public List<ContentModeProductData> GetContentModeProductImageList()
        {
            return new List<ContentModeProductData>()
            {
                new ContentModeProductData() {name = "ContentModeUniformToFile".Translate() , value = "UniformToFill" , description = "รูปภาพจะถูกขยายให้เต็มกรอบ โดยรักษาอัตราส่วนรูปภาพไว้" },
                new ContentModeProductData() {name = "ContentModeUniform".Translate() , value = "Uniform" , description = "รูปภาพจะถูกปรับขนาดให้พอดี โดยยังคงอัตราส่วนภาพดั้งเดิมไว้" },
                new ContentModeProductData() {name = "ContentModeFill".Translate() , value = "Fill" , description = "รูปภาพจะถูกขยายให้เต็มกรอบ โดยไม่รักษาอัตราส่วนรูปภาพ" },
            };
        }


        /// <summary>
        /// Codes 0 to 3 stand for none, up, down and auto. name and description use the same
        /// translated text.
        /// </summary>
        public List<RoundingRuleCondition> GetNumberCeilingConditionList()
        {
            return new List<RoundingRuleCondition>()
            {
                new RoundingRuleCondition() {name = "RoundingRuleNone".Translate() , value = 0 , description = "RoundingRuleNone".Translate()},
                new RoundingRuleCondition() {name = "RoundingRuleUp".Translate() , value = 1 , description = "RoundingRuleUp".Translate() },
                new RoundingRuleCondition() {name = "RoundingRuleDown".Translate() , value = 2 , description = "RoundingRuleDown".Translate() },
                new RoundingRuleCondition() {name = "RoundingRuleAuto".Translate() , value = 3 , description = "RoundingRuleAuto".Translate()},
            };
        }

        /// <summary>
        /// Discount rounding offers exactly the same choices and codes, through a separately built
        /// list instance.
        /// </summary>
        public List<RoundingRuleCondition> GetDiscountRoundingConditionList()
        {
            return GetNumberCeilingConditionList();
        }

        /// <summary>
        /// Rounding steps in currency units, largest first, so code that picks a step works with
        /// multiples of 1, 0.5, 0.25, 0.1 or 0.05.
        /// </summary>
        public List<RoundingValue> GetRoundingValues()
        {
            return new List<RoundingValue>()
            {
                new RoundingValue() {name = "1.00 " , value = 1 , description = "1.00" },
                new RoundingValue() {name = "0.50" , value = 0.5 , description = "0.50" },
                new RoundingValue() {name = "0.25" , value = 0.25 , description = "0.25" },
                new RoundingValue() {name = "0.10" , value = 0.1 , description = "0.10" },
                new RoundingValue() {name = "0.05" , value = 0.05 , description = "0.05" },
            };
        }

        /// <summary>
        /// Values are zero-based and the labels one-based, so value 0 is shown as "1" and value 6
        /// as "7".
        /// </summary>
        public List<PaymentChannelTabValue> GetPaymentChannelTabList()
        {
            return new List<PaymentChannelTabValue>()
            {
                new PaymentChannelTabValue() {name = "1" , value = 0 , description = "1" },
                new PaymentChannelTabValue() {name = "2" , value = 1 , description = "2" },
                new PaymentChannelTabValue() {name = "3" , value = 2 , description = "3" },
                new PaymentChannelTabValue() {name = "4" , value = 3 , description = "4" },
                new PaymentChannelTabValue() {name = "5" , value = 4 , description = "5" },
                new PaymentChannelTabValue() {name = "6" , value = 5 , description = "6" },
                new PaymentChannelTabValue() {name = "7" , value = 6 , description = "7" },
            };
        }


        /// <summary>
        /// The keys "Receipt" and "PauseSale" each group several document kinds under one template,
        /// as the display names show.
        /// </summary>
        public List<StringData> GetReceiptTemplateTypes()
        {
            return new List<StringData>()
            {
                new StringData() {name = "Receipt/Delivery" , value = "Receipt" },
                new StringData() {name = "Pause sale/Order/Kitchen" , value = "PauseSale" },
            };
        }


        /// <summary>
        /// Calls Equals on each entry's value, so it relies on every list entry having a non-null
        /// value. A null argument finds nothing and returns the default.
        /// </summary>
        public ContentModeProductData GetContentModeProductImage(String value)
        {
            return GetContentModeProductImageList().Where(item =>  item.value.Equals(value)).FirstOrDefault();
        }

        /// <summary>
        /// Gets the abbreviated invoice code from either kind of transaction object and returns "-"
        /// whenever there is no object, no reference or an unsupported type.
        /// </summary>
        public string GetCodeABB(Object value)
        { 
            if(value == null)
            {
                return "-";
            }
            
            // A history record has no code of its own here; it uses the code of its linked
            // abbreviated tax invoice, if one is set.
            if (value is TransactionHistory)
            {
                TransactionHistory invoice = (TransactionHistory)value;
                if (invoice.reference_tax_invoice_abbreviate != null)
                {
                    return invoice.reference_tax_invoice_abbreviate.code;
                }
                return "-";
            }else if (value is TransactionData)
            {
                // A live transaction returns its own code directly, which may itself be null.
                TransactionData invoice = (TransactionData)value;
                return invoice.code;
            }

            return "-";

        }

        /// <summary>
        /// Queries WMI for the computer system and formats "Manufacturer (Model)" from the first
        /// result only. No results give "Unknow Manufacturer", and any WMI failure gives an empty
        /// string.
        /// </summary>
        public string getManufacturer()
        {
            try
            {
                var query = new SelectQuery("Select * from Win32_ComputerSystem");
                using (var searcher = new ManagementObjectSearcher(query))
                {
                    foreach (var share in searcher.Get())
                    {
                        ManagementObject queryObj = (ManagementObject)share;
                        // Get() reloads the object's properties before the indexers read them.
                        queryObj.Get();
                        return String.Format("{0} ({1})", queryObj["Manufacturer"], queryObj["Model"]);
                    }

                    return "Unknow Manufacturer";
                }

            }
            catch (Exception ex) { }

            return "";
        }

        /// <summary>
        /// Uses only the major number from Environment.OSVersion, so any build reporting major 10
        /// counts.
        /// </summary>
        public bool IsWindows10()
        {
            var os = Environment.OSVersion;
            var vs = os.Version;
            return vs.Major == 10;
        }

        /// <summary>
        /// Maps Environment.OSVersion to a readable Windows name and appends the service pack
        /// string when there is one. A combination it does not map gives "", and any exception also
        /// gives "".
        /// </summary>
        public string getOSInfo()
        {
            try
            {
                var os = Environment.OSVersion;
                var vs = os.Version;

                var operatingSystem = "";
                if (os.Platform == PlatformID.Win32Windows)
                {
                    // For the Win32Windows platform family the minor number tells the releases
                    // apart: 0, 10 and 90. Any other minor leaves the name empty.
                    switch (vs.Minor)
                    {
                        case 0: operatingSystem = "95"; break;
                        case 10:
                            switch (vs.Revision.ToString())
                            {
                                case "2222A": operatingSystem = "98SE"; break;
                                default: operatingSystem = "98"; break;
                            }
                            break;
                        case 90: operatingSystem = "Me"; break;
                    }
                }
                else if (os.Platform == PlatformID.Win32NT)
                {
                    // On NT-based systems the name comes from major and minor together; for
                    // example major 6 with minor 1 gives "7".
                    switch (vs.Major)
                    {
                        case 3: operatingSystem = "NT 3.51"; break;
                        case 4: operatingSystem = "NT 4.0"; break;
                        case 5:

                            if (vs.Minor == 0)
                                operatingSystem = "2000";
                            else
                                operatingSystem = "XP";
                            break;
                        case 6:
                            if (vs.Minor == 0)
                                operatingSystem = "Vista";
                            else if (vs.Minor == 1)
                                operatingSystem = "7";
                            else if (vs.Minor == 2)
                                operatingSystem = "8";
                            else
                                operatingSystem = "8.1";
                            break;
                        case 10:
                            operatingSystem = "10";
                            break;
                        // An unlisted major is shown as its bare number, so major 11 would read
                        // "Windows 11".
                        default:
                            operatingSystem = vs.Major.ToString();

                            break;
                    }
                }
                //make it look better...
                if (operatingSystem != "")
                {
                    operatingSystem = "Windows " + operatingSystem;
                    // For example "Windows 7" plus a service pack string of "Service Pack 1" gives
                    // "Windows 7 Service Pack 1".
                    if (os.ServicePack != "") //Add ServicePack, if any 
                        operatingSystem += " " + os.ServicePack;
                }
                return operatingSystem;
            }
            catch (Exception e) { return ""; }
        }

        /// <summary>
        /// Reads the Version property of the first Win32_OperatingSystem WMI result and prefixes
        /// "Windows". If there is no result, no property value, or any other error, the catch
        /// returns "Windows Unknown".
        /// </summary>
        public string getOSVersion()
        {
            try
            {
                string query = "SELECT * FROM Win32_OperatingSystem";
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);
                ManagementObject os = searcher.Get().Cast<ManagementObject>().FirstOrDefault();
                string version = os.Properties["Version"].Value.ToString();
                string osName = "Windows " + version;
                return osName;
            }
            catch (Exception e) { return "Windows Unknown"; }
        }

        /// <summary>
        /// Returns a GUID kept in user settings, creating and saving it the first time. Later
        /// calls, including after a restart, return the same value.
        /// </summary>
        public String GetTicketID()
        {
            String ticketId = Properties.Settings.Default.ticketId;
            if (String.IsNullOrWhiteSpace(ticketId))
            {
                Properties.Settings.Default.ticketId = Guid.NewGuid().ToString();
                Properties.Settings.Default.Save();
                ticketId = Properties.Settings.Default.ticketId;
            }

            return ticketId;
        }

        /// <summary>
        /// Same lazy create-and-save rule as GetTicketID, but this value can be reset with
        /// ClearTransactionID.
        /// </summary>
        public String GetTransactionID()
        {
            String transactionId = Properties.Settings.Default.transactionId;
            if (String.IsNullOrWhiteSpace(transactionId))
            {
                Properties.Settings.Default.transactionId = Guid.NewGuid().ToString();
                Properties.Settings.Default.Save();
                transactionId = Properties.Settings.Default.transactionId;
            }

            return transactionId;
        }

        /// <summary>
        /// Blanking the setting makes the next GetTransactionID call create and save a new GUID.
        /// </summary>
        public void ClearTransactionID()
        {
            Properties.Settings.Default.transactionId = "";
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// A GUID that stays the same for this installation's settings once it has been created,
        /// because nothing in this file clears it.
        /// </summary>
        public String GetClientID()
        {
            String clientID = Properties.Settings.Default.clientID;
            if (String.IsNullOrWhiteSpace(clientID))
            {
                Properties.Settings.Default.clientID = Guid.NewGuid().ToString();
                Properties.Settings.Default.Save();
                clientID = Properties.Settings.Default.clientID;
            }

            return clientID;
        }

        /// <summary>
        /// Same lazy pattern, but the value comes from SessionCodeGenerator instead of a GUID.
        /// </summary>
        public String GetSessionCode()
        {
            String sessionCode = Properties.Settings.Default.sessionCode;
            if (String.IsNullOrWhiteSpace(sessionCode))
            {
                Properties.Settings.Default.sessionCode = SessionCodeGenerator.Generate();
                Properties.Settings.Default.Save();
                sessionCode = Properties.Settings.Default.sessionCode;
            }

            return sessionCode;
        }

        /// <summary>
        /// Puts the session code, and the shop database name when it is known, on an outgoing
        /// request's headers. It can be called many times on the same header collection.
        /// </summary>
        public void AddSessionHeaders(System.Net.Http.Headers.HttpRequestHeaders headers)
        {
            // TryAddWithoutValidation adds values rather than replacing them, so removing first
            // keeps exactly one x-session-code value when headers are reused.
            headers.Remove("x-session-code");
            headers.TryAddWithoutValidation("x-session-code", GetSessionCode());

            headers.Remove("x-shop-db");
            // If SolveNorettings is null or DBName is null or empty, the request goes out without
            // x-shop-db.
            var dbName = SolveNorettings?.DBName;
            if (!string.IsNullOrEmpty(dbName))
            {
                headers.TryAddWithoutValidation("x-shop-db", dbName);
            }
        }

        /// <summary>
        /// Writes the id straight to user settings and saves at once, so it persists even if the
        /// app closes right after.
        /// </summary>
        public void SetSOLVENORhowID(String id)
        {
            Properties.Settings.Default.SolveNorhowID = id;
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Sends an empty button text, which leaves the button label up to the alert dialog view.
        /// </summary>
        public async Task ShowPrintingFailedAlertDialogAsync(String identifierDialogHost)
        {
            await ShowAlertDialogAsync("CannotConnentToPrinter".Translate(), "RetryPrinting".Translate(), "", identifierDialogHost);
        }


        /// <summary>
        /// Shows the Prism alert view without waiting for it to close. The returned task is already
        /// complete, so callers that need to react to the close must pass onCloseDialog. With no
        /// DialogService, nothing is shown and onCloseDialog is never called.
        /// </summary>
        public Task ShowAlertDialogAsync(String header, String content = "", String textButton = "", String identifier = "RootDialogHost", Action onCloseDialog = null)
        {
            if (DialogService == null)
            {
                return Task.CompletedTask;
            }

            try
            {
                String messageContent = !string.IsNullOrWhiteSpace(content) ? content : "";
                // Messages that mention certain fixed server addresses are replaced by a generic
                // translated connection error, so users never see the raw address text.
                if (messageContent.Contains("203.0.113.10") || messageContent.Contains("203.0.113.11") || messageContent.Contains("203.0.113.12"))
                {
                    messageContent = "CannotConnectToServer".Translate();
                }

                var parameters = new DialogParameters
                {
                    { "header", header },
                    { "content", messageContent },
                    { "button", textButton },
                    { "isKioskMode", isKioskMode }
                };

                // The callback goes both to the view as a parameter and into the close handler
                // below, so the view can reach it as well.
                if (onCloseDialog != null)
                {
                    parameters.Add("onCloseCallback", onCloseDialog);
                }

                // ShowDialogSafe is an extension on the dialog service. Any exception it throws is
                // caught below and ignored.
                DialogService.ShowDialogSafe("PrismAlertDialogView", parameters, result =>
                {
                    if (onCloseDialog != null)
                    {
                        onCloseDialog();
                    }
                    return;
                });
            }
            catch (Exception ex) { }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Unlike the Prism alerts, this uses the MaterialDesign DialogHost named by identifier and
        /// awaits until the dialog closes. A blank button text falls back to the translated OK
        /// label.
        /// </summary>
        public async Task ShowHTMLFormatDialogAsync(String header, String content = "", String textButton = "", String identifier = "RootDialogHost")
        {
            try
            {
                String button = !string.IsNullOrWhiteSpace(textButton) ? textButton : "DialogOkBtn".Translate();
                var dialog = new CustomHtmlFormatDialogView
                {
                    DataContext = new CustomHtmlFormatDialogViewModel
                    {
                        HeaderText = header,
                        ContentText = content,
                        OKTextButton = button
                    }
                };

                // Closes any dialog already open, so Show does not meet an open host. This means
                // whatever dialog was open is dismissed without warning.
                DialogHost.CloseDialogCommand.Execute(null, null);
                await DialogHost.Show(dialog, identifier);
            }
            catch (Exception ex) { }
        }
        /// <summary>
        /// Runs the alert on the UI thread through Dispatcher.Invoke, so it can be called from a
        /// background thread. It blocks the caller only until the dialog has been requested, not
        /// until it closes.
        /// </summary>
        public void ShowAlertDialogWithForegroundAsync(String header, String content = "", String textButton = "", String identifier = "RootDialogHost")
        {
            Application.Current.Dispatcher.Invoke(() => {
                ShowAlertDialogAsync(header, content, textButton, identifier);
            });
        }

        /// <summary>
        /// Sends the user's choice to callback: true only when the Yes button is chosen, and false
        /// when there is no DialogService, on any other result, or when showing the dialog throws.
        /// The optional parameters are added only when they carry a value.
        /// </summary>
        public void ShowConfirmDialog(String header, String content, String yesButton, String noButton, String identifier, Action<bool> callback, String linkText = null, String linkPath = null, System.Windows.Media.ImageSource previewImage = null, int cooldownSec = 0)
        {
            if (DialogService == null)
            {
                callback?.Invoke(false);
                return;
            }
            try
            {
                var parameters = new DialogParameters
                {
                    { "header", header },
                    { "content", content },
                    { "yesButton", yesButton },
                    { "noButton", noButton },
                    { "isKioskMode", isKioskMode }
                };
                // A cooldown of 0 or less sends no parameter, so the view keeps its default
                // behaviour.
                if (cooldownSec > 0)
                {
                    parameters.Add("cooldownSec", cooldownSec);
                }

                // The link is sent only when both its text and its path are non-blank; supplying
                // just one of them shows no link.
                if (!string.IsNullOrWhiteSpace(linkText) && !string.IsNullOrWhiteSpace(linkPath))
                {
                    parameters.Add("linkText", linkText);
                    parameters.Add("linkPath", linkPath);
                }

                if (previewImage != null)
                {
                    parameters.Add("previewImage", previewImage);
                }

                DialogService.ShowDialogSafe("PrismConfirmDialogView", parameters, result =>
                {
                    callback?.Invoke(result.Result == ButtonResult.Yes);
                });
            }
            catch (Exception ex)
            {
                callback?.Invoke(false);
            }
        }

    }
}
