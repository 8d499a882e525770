using System;

namespace TeldaVo
{
    /// <summary>
    /// One product as the LS6 scale holds it. On a failed read the list holds one item that
    /// carries only Result.
    /// </summary>
    public class PluItems
    {
        public int Result { get; set; }
        public int PluNo { get; set; }
        /// <summary>Item code printed in the product's barcode.</summary>
        public string ItemCode { get; set; }
        public string PluName { get; set; }
        public int UnitPrice { get; set; }
        public PluUnitType PluUnit { get; set; }
        public double Tare { get; set; }
        /// <summary>Shelf life in days.</summary>
        public int ShelfDate { get; set; }
    }

    public class HotKeyItem
    {
        public int Result { get; set; }
        public int PageNo { get; set; }
        public int KeyNo { get; set; }
        public int PluNo { get; set; }
    }

    public class Parameter
    {
        public int Result { get; set; }
        public ParameterType Type { get; set; }
        public int Value { get; set; }
    }

    public class SaleRecordDetails
    {
        public int Result { get; set; }
        /// <summary>IP of the scale the sale was read from.</summary>
        public string IP { get; set; }
        public int ReceiptNo { get; set; }
        public DateTime SaleTime { get; set; }
        public int PLU { get; set; }
        public string PLUName { get; set; }
        /// <summary>Weight or count sold.</summary>
        public decimal Amount { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal TotalPrice { get; set; }
        public decimal DiscountAmt { get; set; }
        public int Clerk { get; set; }
        /// <summary>Unit code, as in UnitType.</summary>
        public int UnitID { get; set; }
        public int TypeID { get; set; }
        public int SubID { get; set; }
        /// <summary>Scale number from the database; not filled by the scale.</summary>
        public int ScaleID { get; set; }
    }

    /// <summary>Raised by polling when the scale holds sale records not yet downloaded.</summary>
    public class InvoiceReceivedEventArgs : EventArgs
    {
    }
}
