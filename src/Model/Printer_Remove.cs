/*
 * Models printer configuration in two shapes. Printer gives nearly every property an initializer
 * and adds a list of Category objects. PrinterLite repeats every other Printer property as a plain
 * scalar and keys _id for DataAnnotations and Dapper.Contrib. Where PrinterLite has an initializer
 * it matches Printer's value, and its remaining properties fall to false, zero or null, so a fresh
 * PrinterLite is disabled with no port while a fresh Printer is enabled on 9100.
 * SpecificPrintingCategory pairs a printer id with a category id.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace solbeto.Model
{
    /// <summary>
    /// Every property except _id and SpecificPrintingCatelgoies has an initializer, so a new
    /// instance carries a complete default configuration before any assignment.
    /// </summary>
    public class Printer
    {
        public String _id { get; set; }

        /// <summary>
        /// Printers start enabled here, while a fresh PrinterLite starts with this flag false.
        /// </summary>
        public Boolean isEnablePrinter { get; set; } = true;
        public Int32 PrinterType { get; set; } = 0;
        public Int32 PrinterInterface { get; set; } = 0;
        public Int32 PrintWidth { get; set; } = 0;
        /// <summary>
        /// Both scale values are strings, so any numeric use needs a parse; a fresh PrinterLite
        /// holds null for them instead.
        /// </summary>
        public String PrintScaleAllDevice { get; set; } = "174";
        public String PrintScaleThermal { get; set; } = "383";

        /***
        - IP address การเชื่อมต่อเครื่องพิมพ์ผ่าน TCP/IP
        LAN Port = 9100
        - printer port ชื่อ printer port ที่ติดตั้งใน
        Control Panel มี 2 type.
        1.USBPXXX -> USB printer port (ใช้ใน USB network sharing printing)
        2.IP_XXX -> TCP/IP printer port
        ***/
        public String PrinterName { get; set; } = "";
        /// <summary>
        /// IpAddress and PrinterName start as empty strings rather than null, so string checks on
        /// them see "" until set; Port is text starting at "9100".
        /// </summary>
        public String IpAddress { get; set; } = "";
        public String Port { get; set; } = "9100";

        public Boolean isEnableReceipt { get; set; } = true;
        /// <summary>
        /// Each copy count starts at 1, and the class does not reject zero or negative values.
        /// </summary>
        public Int32 NumberCopyReceipt { get; set; } = 1;
        public Int32 NumberCopyReceiptDelivery { get; set; } = 1;
        public Int32 NumberCopyOrder { get; set; } = 1;

        //Order Checker
        public Boolean isEnableOrder { get; set; } = false;
        public Boolean isEnableReceiptDelivery { get; set; } = false;

        //Font
        public String ReceiptSize { get; set; } = "Full";
        /// <summary>
        /// FontSizeScale starts at 1 while the individual font sizes start at 0; of the size
        /// values, only HeaderImageSize starts above zero, at 100.
        /// </summary>
        public float FontSizeScale { get; set; } = 1;
        public Double HeaderFontSize { get; set; } = 0;
        public Double HeaderImageSize { get; set; } = 100;
        public Double OrderFontSize { get; set; } = 0;
        public Double SummaryFontSize { get; set; } = 0;
        public Double FooterFontSize { get; set; } = 0;

        public Boolean isEnableNameMultipleLine { get; set; } = true;

        public Boolean isEnableCashDrawer { get; set; } = false;
        public Boolean isEnableCutPaper { get; set; } = true;
        public Boolean isEnableBeepSound { get; set; } = false;

        public Boolean isEnablePauseSale { get; set; } = false;
        public Int32 NumberCopyPauseSale { get; set; } = 1;
        public String PrintPauseSaleType { get; set; } = "Full";

        /// <summary>
        /// Header and footer white space start at 30 and 90; a fresh PrinterLite holds 0 for both.
        /// </summary>
        public Int32 WhiteSpaceHeaderReceipt { get; set; } = 30;
        public Int32 WhiteSpaceFooterReceipt { get; set; } = 90;

        public Boolean isEnableQueueNumber { get; set; } = false;

        public String FontWeight { get; set; } = "1X";
        public Boolean isEnableReceiptNote { get; set; } = false;
        // Printing to normal printer only

        public String ToppingLayout { get; set; } = "Vertical";
        /// <summary>
        /// No initializer, so this list is null on a fresh Printer and has to be created before
        /// items can be added; it is also the one Printer property PrinterLite does not carry.
        /// </summary>
        public List<Category> SpecificPrintingCatelgoies { get; set; }
        public Boolean isDefault { get; set; } = false;
        /// <summary>
        /// Free-text option starting at "Stock"; like the other string options, any value is stored
        /// unchanged.
        /// </summary>
        public String PrintPauseSaleFirstPosition { get; set; } = "Stock";
        public Double SubHeaderFontSize { get; set; } = 0;
        public Boolean isEnablePricePerUnit { get; set; } = true;

        public Boolean isEnableDiscountPerUnit { get; set; } = false;

        public Boolean isEnableTakeHome { get; set; } = false;

        public Boolean isShowCopiedText { get; set; } = false;

        public Boolean isShowNumberCopiedText { get; set; } = false;

        public Boolean isShowProductCode { get; set; } = false;

        public Boolean isEnableShopName { get; set; } = true;

        public Boolean isEnableNoteBill { get; set; } = true;

        public  Boolean isEnableReceiptShopNameRestaurant { get; set; } = true;

        public  Boolean isEnableReceiptNoteRestaurant { get; set; } = true;
        public  Boolean isShowBarcodeInOrderReceipt { get; set; } = false;

        public  Boolean isShowAbbreviateMemberName { get; set; } = false;

        public  Boolean isEnablePrintTableEvent { get; set; } = false;

        public Boolean isShowOrderDivider { get; set; } = true;

        /// <summary>
        /// The paper the WPF printer path lays each receipt page on: "A5", or A4 for any other value.
        /// </summary>
        public String PrinterPaperSize { get; set; } = "A4";
    }


    /// <summary>
    /// Links one printer id to one category id, so a printer tied to several categories needs one
    /// instance per category.
    /// </summary>
    public class SpecificPrintingCategory
    {
        public String printerId { get; set; }
        public String categoryId { get; set; }
    }



    /// <summary>
    /// Flat counterpart of Printer with the same property names but no category list; a new
    /// instance keeps Printer's defaults only where an initializer here repeats them.
    /// </summary>
    public class PrinterLite
    {
        /// <summary>
        /// Both Key attributes mark _id as the row key, for DataAnnotations metadata and for the
        /// Get, Update and Delete calls of Dapper.Contrib; it starts null.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Key]
        [Dapper.Contrib.Extensions.Key]
        public String _id { get; set; }

        /// <summary>
        /// No initializer, so a fresh PrinterLite starts disabled, with PrinterName, IpAddress and
        /// Port null and every copy count 0, where Printer starts enabled with empty strings, port
        /// "9100" and copies of 1.
        /// </summary>
        public Boolean isEnablePrinter { get; set; }
        public Int32 PrinterType { get; set; }
        public Int32 PrinterInterface { get; set; }
        public Int32 PrintWidth { get; set; }
        public String PrintScaleAllDevice { get; set; }
        public String PrintScaleThermal { get; set; }

        /***
        - IP address การเชื่อมต่อเครื่องพิมพ์ผ่าน TCP/IP
        LAN Port = 9100
        - printer port ชื่อ printer port ที่ติดตั้งใน
        Control Panel มี 2 type.
        1.USBPXXX -> USB printer port (ใช้ใน USB network sharing printing)
        2.IP_XXX -> TCP/IP printer port
        ***/
        public String PrinterName { get; set; }
        public String IpAddress { get; set; }
        public String Port { get; set; }

        public Boolean isEnableReceipt { get; set; }
        public Int32 NumberCopyReceipt { get; set; }
        public Int32 NumberCopyReceiptDelivery { get; set; }
        public Int32 NumberCopyOrder { get; set; }

        //Order Checker
        public Boolean isEnableOrder { get; set; } = false;
        public Boolean isEnableReceiptDelivery { get; set; } = false;

        //Font
        public String ReceiptSize { get; set; } = "Full";
        public float FontSizeScale { get; set; } = 1;
        public Double HeaderFontSize { get; set; } = 0;
        public Double HeaderImageSize { get; set; } = 100;
        public Double OrderFontSize { get; set; } = 0;
        public Double SummaryFontSize { get; set; } = 0;
        public Double FooterFontSize { get; set; } = 0;

        public Boolean isEnableNameMultipleLine { get; set; }

        public Boolean isEnableCashDrawer { get; set; } = false;
        /// <summary>
        /// Also false on a fresh instance, like isEnableNameMultipleLine above, where Printer
        /// starts both as true.
        /// </summary>
        public Boolean isEnableCutPaper { get; set; }
        public Boolean isEnableBeepSound { get; set; } = false;

        public Boolean isEnablePauseSale { get; set; } = false;
        public Int32 NumberCopyPauseSale { get; set; }
        public String PrintPauseSaleType { get; set; }

        public Int32 WhiteSpaceFooterReceipt { get; set; }

        public Boolean isEnableQueueNumber { get; set; } = false;

        public String FontWeight { get; set; } = "1X";
        public Boolean isEnableReceiptNote { get; set; } = false;
        // Printing to normal printer only

        public String ToppingLayout { get; set; } = "Vertical";

        public Boolean isDefault { get; set; } = false;
        public String PrintPauseSaleFirstPosition { get; set; }
        public Double SubHeaderFontSize { get; set; } = 0;
        public Boolean isEnablePricePerUnit { get; set; } = true;
        public Int32 WhiteSpaceHeaderReceipt { get; set; }
        public Boolean isEnableDiscountPerUnit { get; set; } = false;

        public Boolean isEnableTakeHome { get; set; } = false;

        public Boolean isShowCopiedText { get; set; } = false;

        public Boolean isShowNumberCopiedText { get; set; } = false;

        public Boolean isShowProductCode { get; set; } = false;

        public Boolean isEnableShopName { get; set; } = true;

        public Boolean isEnableNoteBill { get; set; } = true;

        public Boolean isEnableReceiptShopNameRestaurant { get; set; } = true;

        public Boolean isEnableReceiptNoteRestaurant { get; set; } = true;
        public Boolean isShowBarcodeInOrderReceipt { get; set; } = false;

        public Boolean isShowAbbreviateMemberName { get; set; } = false;

        public Boolean isEnablePrintTableEvent { get; set; } = false;

        public Boolean isShowOrderDivider { get; set; } = true;

        /// <summary>
        /// Starts null rather than "A4" as in Printer.
        /// </summary>
        public String PrinterPaperSize { get; set; }
    }
}
