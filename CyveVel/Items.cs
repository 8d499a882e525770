/*
 * Data carriers passed between the scale protocol code and its callers: scale identity, invoices
 * with their sale lines, products, hot keys, scale parameters, salesmen and text settings. Only
 * SpecItem and SalesmanItem hold logic. SpecItem keeps a fixed table of known parameter numbers,
 * which names a parameter and builds a TMS block at factory values, and SalesmanItem derives a
 * salesman record's access value from its price range. The PelroZa data methods turn invoices,
 * products and hot keys into database rows.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace CyveVel
{
    public class ScaleDetail
    {
        public int Result { get; set; }
        public string Name { get; set; }
        public IPAddress IP { get; set; }
        public string Mac { get; set; }
        public int ID { get; set; }
        public string StoreName { get; set; }
        public string Version { get; set; }
    }

    /// <summary>
    /// One receipt from a scale; PelroZa.InsertInvoice treats a null Details as no lines, parses
    /// DateTime with the invariant culture and stores DeviceIP as the Identify column.
    /// </summary>
    public class InvoiceHeader
    {
        public int Result { get; set; }
        public int DeviceNo { get; set; }
        /// <summary>Sale time as the text "20yy-MM-dd hh:mm:ss" built from the scale's fields.</summary>
        public string DateTime { get; set; }
        /// <summary>
        /// DeviceNo, FID and each line's SubID together are the key InsertLogs uses to skip a sale
        /// line that is already stored.
        /// </summary>
        public int FID { get; set; }
        /// <summary>
        /// Written to the SID column of the log row and, with direct insertion, as ReceiptNo of the
        /// total row.
        /// </summary>
        public int SID { get; set; }
        public int Salesman { get; set; }
        public string DeviceIP { get; set; }
        public List<InvoiceDetails> Details { get; set; }
    }

    /// <summary>
    /// One sale line; when it becomes a log row the decimal amounts are converted to double, and
    /// Unit and InvoiceType are written as their numeric values.
    /// </summary>
    public class InvoiceDetails
    {
        public int SubID { get; set; }
        public decimal TotalPrice { get; set; }
        public int PLU { get; set; }
        public int Class { get; set; }
        public int Dept { get; set; }
        public decimal Cost { get; set; }
        public decimal Amount { get; set; }
        public InvoicUnitType Unit { get; set; }
        public InvoiceType InvoiceType { get; set; }
        public decimal Tax { get; set; }
        public string Text1 { get; set; }
        public string Text2 { get; set; }
        public string Text3 { get; set; }
        public string Text4 { get; set; }
        public decimal UnitPrice { get; set; }
        public int CoFID { get; set; }
        public string PLUName { get; set; }
    }

    public class InvoiceReceivedEventArgs : EventArgs
    {
        public List<InvoiceHeader> NewInvoice { get; set; }
    }

    /// <summary>
    /// One product as sent to or read from a scale; the PelroZa row builder writes every enum field
    /// as its int value, PluMode going to the OnlyTare column.
    /// </summary>
    public class PluItems
    {
        public int Result { get; set; }
        /// <summary>Product group (class code) the item is stored under in the database.</summary>
        public string Group { get; set; }
        public DeletePLUMode DeleteFlag { get; set; }
        /// <summary>CLR sends the item as a delete command; any other value downloads it.</summary>
        public SendType SendType { get; set; }
        /// <summary>
        /// Together with Group, this is the key of the normal product save; the hyper save matches
        /// on IndexBarcode instead.
        /// </summary>
        public int PluNo { get; set; }
        public string ItemCode { get; set; }
        /// <summary>
        /// The hyper save rejects the whole list with code 2 when any product leaves this null or
        /// empty.
        /// </summary>
        public string IndexBarcode { get; set; }
        public PluUnitType PluUnit { get; set; }
        public int UnitPrice { get; set; }
        public int PluCost { get; set; }
        public double Tare { get; set; }
        public int PrintFormat { get; set; }
        public int BarFormat { get; set; }
        public int BarFlags { get; set; }
        public string PluName { get; set; }
        public string Text1 { get; set; }
        public string Text2 { get; set; }
        public string Text3 { get; set; }
        public string Text4 { get; set; }
        public string Text5 { get; set; }
        public string Text6 { get; set; }
        public string Text7 { get; set; }
        public PrintorNotType SaleDatePrint { get; set; }
        public PrintorNotType SaleTimePrint { get; set; }
        public PrintorNotType ShelfDatePrint { get; set; }
        public int ShelfDate { get; set; }
        /// <summary>Tax as a fraction (0.09 for 9 %).</summary>
        public double TaxRate { get; set; }
        public PluMode PluMode { get; set; }
    }

    /// <summary>A product sent together with the hot key (1 based, across all pages) that calls it.</summary>
    public class KeyItem : PluItems
    {
        public int HotKey { get; set; }
    }

    /// <summary>
    /// One key assignment; saves match it on Group, PageNo and KeyNo, and a group missing from the
    /// group table stops the save with code 4.
    /// </summary>
    public class HotKeyItem
    {
        public int Result { get; set; }
        public string Group { get; set; }
        public int PageNo { get; set; }
        public int KeyNo { get; set; }
        public int PluNo { get; set; }
    }

    public class SpecItem
    {
        // Scale parameters (TMS numbers) this library writes, with their description and factory value.
        static readonly Dictionary<int, KeyValuePair<string, int>> Specs = new Dictionary<int, KeyValuePair<string, int>>
        {
            { 0, new KeyValuePair<string, int>("فرمت چاپ ۱", 0) },
            { 1, new KeyValuePair<string, int>("فرمت بارکد ۱", 0) },
            { 2, new KeyValuePair<string, int>("پرچم بارکد ۱", 0) },
            { 5, new KeyValuePair<string, int>("فرمت چاپ ۲", 0) },
            { 6, new KeyValuePair<string, int>("فرمت بارکد ۲", 0) },
            { 7, new KeyValuePair<string, int>("پرچم بارکد ۲", 0) },
            { 21, new KeyValuePair<string, int>("کاغذ لیبل", 1) },
            { 40, new KeyValuePair<string, int>("شماره ترازو", 1) },
            { 50, new KeyValuePair<string, int>("نوع شبکه (۰ = LAN)", 0) },
            { 192, new KeyValuePair<string, int>("نمایش پیام", 0) },
            { 246, new KeyValuePair<string, int>("کاغذ پیوسته", 0) },
            { 281, new KeyValuePair<string, int>("قفل و پیام ترازو", 0) },
        };

        public int Result { get; set; }
        public int SpecNo { get; set; }
        public int SpecValue { get; set; }
        public string SpecDesc { get; set; }
        /// <summary>When set, SendSpec sends the factory values (GetDefaultSpec) in place of the items before it.</summary>
        public bool DefaultSpec { get; set; }

        /// <summary>
        /// Looks the number up in the fixed table; a number outside it gets a generic label
        /// followed by the number, e.g. 99 yields that label and 99.
        /// </summary>
        public string GetSpecDesc(int specNo)
        {
            KeyValuePair<string, int> spec;
            return Specs.TryGetValue(specNo, out spec) ? spec.Key : "پارامتر " + specNo;
        }

        /// <summary>The TMS block head followed by one line per known parameter at its factory value.</summary>
        public string GetDefaultSpec()
        {
            // The head is wrapped in CRLF pairs, while each parameter line below ends with a bare
            // LF.
            string text = "\r\nDWL\tTMS\t\r\n";
            // Parameters 40 and 50 are left out, so this block never changes them; of the twelve
            // table entries, ten lines remain, e.g. 21 gives "TMS", 21 and 1 separated by tabs.
            foreach (KeyValuePair<int, KeyValuePair<string, int>> spec in Specs)
                if (spec.Key != 40 && spec.Key != 50)
                    text = text + "TMS\t" + spec.Key + "\t" + spec.Value.Value + "\t\n";
            return text;
        }
    }

    /// <summary>
    /// Number identifies the salesman both for a download and for a delete.
    /// </summary>
    public class SalesmanItem
    {
        /// <summary>DWL downloads the salesman; any other value deletes it by Number.</summary>
        public SendType SendType { get; set; }
        public int Number { get; set; }
        public string Name { get; set; }
        public string Password { get; set; }
        public int PriceChangeLow { get; set; }
        public int PriceChangeHigh { get; set; }
        public string Code { get; set; }

        /// <summary>Access value of the SAL record: 1 lets the salesman change prices within
        /// PriceChangeLow..PriceChangeHigh, 0 keeps the stored prices.</summary>
        public int GetRightTabel(SalesmanItem salesman)
        {
            // Only the passed salesman is read, not this instance; equal bounds or a low above the
            // high give 0, e.g. low 1000 and high 5000 give 1, both 0 give 0.
            return salesman.PriceChangeHigh > salesman.PriceChangeLow ? 1 : 0;
        }
    }

    public class TextSettingItem
    {
        public int Result { get; set; }
        public string StorName { get; set; }
        public string DeviceName { get; set; }
        public string Text1 { get; set; }
        public string Text2 { get; set; }
        public string Text3 { get; set; }
        public string Text4 { get; set; }
        public string Text5 { get; set; }
        public string Text6 { get; set; }
        public string Text7 { get; set; }
        public string Text8 { get; set; }
    }

    public class Setting
    {
        public int DeviceNumber { get; set; }
        public string StoreName { get; set; }
        public string DeviceName { get; set; }
    }
}
