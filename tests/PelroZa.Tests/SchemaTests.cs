/*
 * Tests the database schema that PelroZa builds. Each test starts from its own fresh database made
 * by TestDb.Create, so no test sees another's rows. The tests cover an empty database, tables with
 * and without triggers, what an inserted log row writes to Total and Detail, dropping triggers,
 * and how failing calls return 1 and write to the error log. InsertLog and Count are the shared
 * helpers. InsertLog sends the same sale fields every time and varies only Unit, so two calls with
 * the same unit compose the same barcodes.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using Xunit;

namespace PelroZa.Tests
{
    public class SchemaTests
    {
        /// <summary>
        /// Every log insert and the price-log row use this time. Its seconds and milliseconds let a
        /// test see how the stored column rounds it.
        /// </summary>
        static readonly DateTime Sold = new DateTime(2024, 2, 29, 13, 45, 30, 500);

        /// <summary>
        /// Inserts one sale line into DORBEVIK_Logs in which only Unit changes. The numbers agree
        /// with each other: Amount 2.5 × UnitPrice 500 = TotalPrice 1250.
        /// </summary>
        static void InsertLog(string cs, int unit)
        {
            TestDb.Insert(cs, "DORBEVIK_Logs", "DeviceNo", "12", "DateTime", Sold, "FID", 5, "SID", 7, "Salesman", 3, "SubID", 4,
                "TotalPrice", 1250.0, "PLU", 42, "Class", 1, "Dept", 1, "Amount", 2.5, "Unit", unit, "LogType", 0, "Tax", 9.0,
                "UnitPrice", 500.0, "CoFID", 0, "PLUName", "سیب");
        }

        static int Count(string cs, string table)
        {
            // A missing table raises SqlException instead of returning 0, which the empty-database
            // test relies on.
            return (int)TestDb.Query(cs, "SELECT COUNT(*) FROM " + table).Rows[0][0];
        }

        [Fact]
        public void CreateDataBase_MakesAnEmptyDatabase()
        {
            string cs = TestDb.Create();
            // CreateDataBase made no tables, so even counting one fails.
            Assert.Throws<SqlException>(() => Count(cs, "DORBEVIK_Scale"));
        }

        [Fact]
        public void CreateTables_WithoutTriggers_MakesSeededSchema()
        {
            string cs = TestDb.Create();
            // Without triggers, steps 10 to 12 are skipped, so results holds 13 entries, keyed 1
            // to 9 and 13 to 16.
            var results = TestDb.CreateTables(cs, false);
            // 13 drops InT_Dorbevik_DorbevikLogs, which no table of the schema creates.
            Assert.All(results, r => Assert.Equal(r.Key == 13 ? 1 : 0, r.Value));
            Assert.Equal(13, results.Count);

            // The seeded group and store 0 satisfy the foreign keys of the defaults; other codes do not.
            TestDb.Insert(cs, "DORBEVIK_Scale", "ScaleID", 1, "ScaleIP", "127.0.0.2");
            // No group has code "9", so the foreign key rejects the product.
            Assert.Throws<SqlException>(() => TestDb.Insert(cs, "DORBEVIK_Item", "PluNo", 1, "ItemClassCode", "9"));
            // The scale row was inserted with only an id and an address, so every column read here
            // comes from the schema's defaults.
            var scale = TestDb.Query(cs, "SELECT ItemClassCode, StoreCode, Category, Status, Port FROM DORBEVIK_Scale").Rows[0];
            Assert.Equal(new object[] { "0", "0", "LSG", "Offline", 33581 }, scale.ItemArray);

            // LastUpdate of the views follows the rowversion: it grows with each update.
            TestDb.Insert(cs, "DORBEVIK_Item", "PluNo", 1);
            // This reads the value before the update, and the cast needs the view to expose
            // LastUpdate as int.
            int before = (int)TestDb.Query(cs, "SELECT LastUpdate FROM DORBEVIK_ViewPlu").Rows[0][0];
            TestDb.Query(cs, "UPDATE DORBEVIK_Item SET UnitPrice = @UnitPrice", "UnitPrice", 5);
            Assert.True((int)TestDb.Query(cs, "SELECT LastUpdate FROM DORBEVIK_ViewPlu").Rows[0][0] > before);

            TestDb.Insert(cs, "DORBEVIK_PriceLog", "PluNo", 1, "LastPrice", 1, "NewPrice", 2, "DateTime", Sold);
            // The insert gave no [User], so the column default filled it.
            Assert.Equal("Admin", TestDb.Query(cs, "SELECT [User] FROM DORBEVIK_PriceLog").Rows[0][0]);

            InsertLog(cs, 2);
            // No triggers were created, so a log row leaves both tables empty.
            Assert.Equal(0, Count(cs, "DORBEVIK_Total") + Count(cs, "DORBEVIK_Detail"));
        }

        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        [InlineData(3)]
        public void CreateTables_WithTriggers_LogRowFillsTotalAndDetail(int unit)
        {
            string cs = TestDb.Create();
            // With triggers, all 16 steps run; exactly one of them returns 1 and the rest return
            // 0.
            Assert.Equal(1, TestDb.CreateTables(cs, true).Values.Sum());
            InsertLog(cs, unit);

            // Single() needs exactly one Total row. Each value is traced from InsertLog: ScaleID
            // 12 from DeviceNo, ReceiptNo 7 from SID, NTrans 4 from SubID, ClerkNo 3 from
            // Salesman, and both barcodes end in FID 5.
            var total = TestDb.Query(cs, "SELECT TotalID, ScaleID, SaleDateTime, TotalBarcode, ItemBarcode, ReceiptNo, NTrans, ClerkNo FROM DORBEVIK_Total").Rows.Cast<DataRow>().Single();
            // smalldatetime rounds 13:45:30.5 to the next minute.
            Assert.Equal(new object[] { 1, 12, new DateTime(2024, 2, 29, 13, 46, 0), "25012000000005", "2504012000000005", 7, 4, 3 }, total.ItemArray);

            var detail = TestDb.Query(cs, "SELECT TotalID, TotalBarcode, ItemBarcode, TransNo, PluNo, QTY, Weight, Uprice, ActPrice, TaxRtNo FROM DORBEVIK_Detail").Rows;
            // Unit 1 writes no Detail row. Unit 2 puts Amount 2.5 into QTY and unit 3 puts it into
            // Weight, leaving the other column 0. UnitPrice 500, TotalPrice 1250 and Tax 9 become
            // Uprice, ActPrice and TaxRtNo.
            if (unit == 1)
                Assert.Equal(0, detail.Count);
            else
                Assert.Equal(new object[] { 1, "25012000000005", "2504012000000005", 4, 42, unit == 2 ? 2.5 : 0.0, unit == 3 ? 2.5 : 0.0, 500, 1250, 9 }, detail[0].ItemArray);

            // A second log with the same composed ItemBarcode fails in the trigger and is rolled back.
            Assert.Throws<SqlException>(() => InsertLog(cs, unit));
            // The count shows the Logs row of the failed insert is gone as well, not only the rows
            // the trigger would have written.
            Assert.Equal(1, Count(cs, "DORBEVIK_Logs"));
        }

        [Fact]
        public void CreateTables_WithTriggers_MultiRowInsertFillsEveryRow()
        {
            string cs = TestDb.Create(true, true);
            // One statement adds lines 1 (pieces), 2 (weighed) and 3 (unit 1) of receipt 5.
            TestDb.Query(cs, "INSERT INTO DORBEVIK_Logs (DeviceNo, DateTime, FID, SID, Salesman, SubID, TotalPrice, PLU, Class, Dept, Amount, Unit, LogType, Tax, UnitPrice, CoFID, PLUName)"
                + " VALUES ('12', @Sold, 5, 7, 3, 1, 1000, 42, 1, 1, 2, 2, 0, 9, 500, 0, 'a'), ('12', @Sold, 5, 7, 3, 2, 600, 43, 1, 1, 1.5, 3, 0, 0, 400, 0, 'b'),"
                + " ('12', @Sold, 5, 7, 3, 3, 100, 44, 1, 1, 1, 1, 0, 0, 100, 0, 'c')", "Sold", Sold);
            // Joins each row's values with ':' and the rows with spaces, so a whole result
            // compares as one string.
            Func<string, string> rows = sql => string.Join(" ", TestDb.Query(cs, sql).Rows.Cast<DataRow>().Select(r => string.Join(":", r.ItemArray)));
            // One Total row per log line shows the trigger handles every inserted row. NTrans
            // follows SubID 1, 2, 3, and only the matching digit of ItemBarcode changes with it.
            Assert.Equal("1:12:25012000000005:2501012000000005:7:1:3 2:12:25012000000005:2502012000000005:7:2:3 3:12:25012000000005:2503012000000005:7:3:3",
                rows("SELECT TotalID, ScaleID, TotalBarcode, ItemBarcode, ReceiptNo, NTrans, ClerkNo FROM DORBEVIK_Total ORDER BY TotalID"));
            Assert.Equal("1:25012000000005:2501012000000005:1:42:2:0:500:1000:9:0 2:25012000000005:2502012000000005:2:43:0:1.5:400:600:0:0",
                rows("SELECT TotalID, TotalBarcode, ItemBarcode, TransNo, PluNo, QTY, Weight, Uprice, ActPrice, TaxRtNo, ItemStatus FROM DORBEVIK_Detail ORDER BY TotalID"));
        }

        [Fact]
        public void DeleteTriggers_RemovesThemAndRepeats()
        {
            string cs = TestDb.Create(true, true);
            var db = new PelroZa(cs);
            Assert.Equal(0, db.DeleteTriggers());
            // A second call also returns 0, so dropping triggers that are already gone is not an
            // error.
            Assert.Equal(0, db.DeleteTriggers());
            InsertLog(cs, 2);
            // With the triggers dropped, a log row no longer fills Total or Detail.
            Assert.Equal(0, Count(cs, "DORBEVIK_Total") + Count(cs, "DORBEVIK_Detail"));
        }

        [Fact]
        public void Failures_Return1AndLog()
        {
            string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "debug", "ErrorLog.txt");
            // The log's length before this test runs, so only text that this test's failures write
            // is read back.
            long start = File.Exists(log) ? new FileInfo(log).Length : 0;
            string cs = TestDb.Create(true);
            // Port 1 with a one-second timeout makes every call on this connection fail quickly.
            string bad = "Data Source=127.0.0.1,1;Initial Catalog=x;User ID=sa;Password=sa;Connect Timeout=1";

            // Create(true) already made table 1, so creating it again fails.
            Assert.Equal(1, new PelroZa(cs).CreateTables(1, false));
            // Out of the order CreateTables' comment gives: keys to a missing ItemClass, a trigger on a missing Logs.
            var empty = new PelroZa(TestDb.Create());
            Assert.Equal(1, empty.CreateTables(4, false));
            Assert.Equal(1, empty.CreateTables(10, true));
            // The database named in cs already exists, so creating it fails.
            Assert.Equal(1, new PelroZa(TestDb.Server + "master").CreateDataBase(new SqlConnectionStringBuilder(cs).InitialCatalog));
            // An unreachable server makes each call return 1 instead of throwing.
            Assert.Equal(1, new PelroZa(bad).CreateTables(2, false));
            Assert.Equal(1, new PelroZa(bad).DeleteTriggers());
            Assert.Equal(1, new PelroZa(bad).CreateDataBase("x"));

            string text;
            // FileShare.ReadWrite lets the file open even while a writer keeps it open.
            using (var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                text = reader.ReadToEnd().Substring((int)start);
            // Each fragment belongs to one failure above: the missing group table, a table or
            // database that already exists, a trigger on a missing table, and the DeleteTriggers
            // call written between tabs.
            Assert.Contains("DORBEVIK_ItemClass", text);
            Assert.Contains("already exists", text);
            Assert.Contains("references invalid table", text);
            Assert.Contains("\tDeleteTriggers\t", text);
        }
    }
}
