namespace PelroZa
{
    /// <summary>One row of DORBEVIK_ItemClass (a product group).</summary>
    public class GroupDetail
    {
        public string ItemClassCode { get; set; }
        public string ItemClassName { get; set; }
        public string Descriptions { get; set; }
    }

    /// <summary>One row of DORBEVIK_PriceLog. DateTime is the text "yyyy-MM-dd HH:mm:ss" (invariant culture).</summary>
    public class PriceLogDetail
    {
        public int PluNo { get; set; }
        public string IndexBarcode { get; set; }
        public string PluName { get; set; }
        public int LastPrice { get; set; }
        public int NewPrice { get; set; }
        public string DateTime { get; set; }
        public string User { get; set; }
    }
}
