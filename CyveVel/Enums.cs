namespace CyveVel
{
    /// <summary>Scale family; set from the INF version (2.x OldLSG, 3.x LSG). OldLSG cannot upload products.</summary>
    public enum Model
    {
        LSG,
        OldLSG,
        TSG
    }

    public enum SendType
    {
        DWL,
        CLR,
        Auto,
        UnicodeUpdate
    }

    /// <summary>The database keeps this as its DeleteFlag column (1 = deleted); both spellings are used by the callers.</summary>
    public enum DeletePLUMode
    {
        NoDelete = 0,
        NoDelPLU = 0,
        DeleteOnly = 1,
        DelPLU = 1
    }

    /// <summary>Tare key mode (the OnlyTare column); Bulk and NoTare name the same state.</summary>
    public enum PluMode
    {
        NoTare = 0,
        Bulk = 0,
        Tare = 1
    }

    /// <summary>The scale's numeric unit code (1 based); values are sent and read as numbers.</summary>
    public enum PluUnitType
    {
    }

    /// <summary>Unit code of a sale line as the scale reports it.</summary>
    public enum InvoicUnitType
    {
    }

    /// <summary>Sale type code of a sale line as the scale reports it.</summary>
    public enum InvoiceType
    {
    }

    public enum PrintorNotType
    {
        NotPrint = 0,
        Print = 1
    }

    /// <summary>Hot key layout: 63 keys a page with a pole display, 40 without.</summary>
    public enum HotKeyType
    {
        WithPole,
        WithoutPole
    }

    public enum PaperType
    {
        Label,
        Continuous
    }

    /// <summary>Label size, width x height in mm.</summary>
    public enum PrintFormat
    {
        Label40x30,
        Label60x40,
        Label58x60
    }

    /// <summary>EAN-13 layouts of the weight/price barcode.</summary>
    public enum BarcodeFormat
    {
        Weight,
        SumBarcode,
        SumBarcodeHoloo,
        SumBarcodeKyan,
        LannoBex
    }
}
