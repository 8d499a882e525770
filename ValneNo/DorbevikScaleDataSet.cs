using System;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;

namespace ValneNo
{
    /// <summary>
    /// The data set behind the product, key and sales-log grids: one table per view or table it
    /// shows, with the columns of the SQL schema (PelroZa's CreateTables). The rowversion columns
    /// (Timestamp, LastUpdate) are left to Fill, which adds them with whatever type the server sends.
    /// </summary>
    public class DorbevikScaleDataSet : DataSet
    {
        public DorbevikScaleDataSet()
        {
            DataSetName = "DorbevikScaleDataSet";
            // Filters compare DateTime columns with 'yyyy-MM-dd HH:mm:ss' text, read in this culture.
            Locale = CultureInfo.InvariantCulture;
            Tables.Add(DORBEVIK_ViewPlu = new DORBEVIK_ViewPluDataTable());
            Tables.Add(DORBEVIK_ViewKey = new DORBEVIK_ViewKeyDataTable());
            Tables.Add(DORBEVIK_Logs = new DORBEVIK_LogsDataTable());
        }

        public DORBEVIK_ViewPluDataTable DORBEVIK_ViewPlu { get; }
        public DORBEVIK_ViewKeyDataTable DORBEVIK_ViewKey { get; }
        public DORBEVIK_LogsDataTable DORBEVIK_Logs { get; }

        public class DORBEVIK_ViewPluDataTable : DataTable
        {
            public DORBEVIK_ViewPluDataTable() : base("DORBEVIK_ViewPlu")
            {
                AddColumns(this, typeof(int), "ID");
                AddColumns(this, typeof(string), "ItemClassCode");
                AddColumns(this, typeof(int), "PluNo", "PluUnit", "UnitPrice", "PrintFormat", "PluCost", "BarFormat", "BarFlags");
                AddColumns(this, typeof(string), "ItemCode", "IndexBarcode");
                AddColumns(this, typeof(double), "Tare");
                AddColumns(this, typeof(int), "ShelfDate", "ShelfDatePrint", "SaleDatePrint", "SaleTimePrint", "OnlyTare", "TaxNo");
                AddColumns(this, typeof(double), "TaxRate");
                AddColumns(this, typeof(string), "PluName", "Text1", "Text2", "Text3", "Text4", "Text5", "Text6", "Text7");
                AddColumns(this, typeof(int), "DeleteFlag");
            }

            public int Count { get { return Rows.Count; } }
        }

        public class DORBEVIK_ViewKeyDataTable : DataTable
        {
            public DORBEVIK_ViewKeyDataTable() : base("DORBEVIK_ViewKey")
            {
                AddColumns(this, typeof(string), "ItemClassCode");
                AddColumns(this, typeof(int), "PageNo", "KeyNo", "PluNo");
            }

            public int Count { get { return Rows.Count; } }
        }

        public class DORBEVIK_LogsDataTable : DataTable
        {
            public DORBEVIK_LogsDataTable() : base("DORBEVIK_Logs")
            {
                AddColumns(this, typeof(int), "ID");
                AddColumns(this, typeof(string), "DeviceNo", "Identify");
                AddColumns(this, typeof(DateTime), "DateTime");
                AddColumns(this, typeof(int), "FID", "SID", "Salesman", "SubID");
                AddColumns(this, typeof(double), "TotalPrice");
                AddColumns(this, typeof(int), "PLU", "Class", "Dept");
                AddColumns(this, typeof(double), "Amount");
                AddColumns(this, typeof(int), "Unit", "LogType");
                AddColumns(this, typeof(double), "Tax");
                AddColumns(this, typeof(string), "Text1", "Text2", "Text3", "Text4");
                AddColumns(this, typeof(double), "UnitPrice");
                AddColumns(this, typeof(int), "CoFID");
                AddColumns(this, typeof(string), "PLUName");
            }

            public int Count { get { return Rows.Count; } }
        }

        static void AddColumns(DataTable table, Type type, params string[] names)
        {
            foreach (string name in names)
                table.Columns.Add(name, type);
        }
    }
}

namespace ValneNo.DorbevikScaleDataSetTableAdapters
{
    /// <summary>Each adapter reloads its table with every row of its view or table.</summary>
    public class DORBEVIK_ViewPluTableAdapter
    {
        public int Fill(DorbevikScaleDataSet.DORBEVIK_ViewPluDataTable table)
        {
            return Query.Fill(table, "SELECT * FROM DORBEVIK_ViewPlu");
        }
    }

    public class DORBEVIK_ViewKeyTableAdapter
    {
        public int Fill(DorbevikScaleDataSet.DORBEVIK_ViewKeyDataTable table)
        {
            return Query.Fill(table, "SELECT * FROM DORBEVIK_ViewKey");
        }
    }

    public class DORBEVIK_LogsTableAdapter
    {
        public int Fill(DorbevikScaleDataSet.DORBEVIK_LogsDataTable table)
        {
            return Query.Fill(table, "SELECT * FROM DORBEVIK_Logs");
        }
    }

    static class Query
    {
        /// <summary>Replaces the table's rows with the query's result; returns the row count.</summary>
        internal static int Fill(DataTable table, string sql)
        {
            using (SqlDataAdapter adapter = new SqlDataAdapter(sql, ValneNoetting.Default.ConnectionString))
            {
                table.Clear();
                return adapter.Fill(table);
            }
        }
    }
}
