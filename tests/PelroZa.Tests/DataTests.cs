/*
 * Exercises PelroZa's database methods, each test on a fresh schema from TestDb: products,
 * formats, price changes and their log, hot keys, groups and stores, scales, sales from three
 * kinds of sale record, and the connection check. Every test builds its database through Db, which
 * also saves groups 1 and 2 that most product and key rows refer to. Results are then read back
 * with raw SQL through Rows and Value, mostly from the ViewPlu and ViewKey views and the Item,
 * Scale, Logs, Total and Detail tables. The tests expect 0 on success, and 2, 3 or 4 in the
 * refused and duplicate cases traced below.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Xunit;

namespace PelroZa.Tests
{
    /// <summary>PelroZa's data methods, grouped by job, against the SQL Server stand-in.</summary>
    public class DataTests
    {
        /// <summary>
        /// The one sale time used by the TeldaVo and WelteNix sale records below.
        /// </summary>
        static readonly DateTime Sold = new DateTime(2024, 3, 5, 10, 15, 30);

        /// <summary>
        /// Returns all rows of a query on the given connection string, passing the parameters on to
        /// TestDb.Query.
        /// </summary>
        static DataRowCollection Rows(string cs, string sql, params object[] parameters)
        {
            return TestDb.Query(cs, sql, parameters).Rows;
        }

        /// <summary>
        /// First column of the first row. A query that returns no rows makes Rows[0] throw, so this
        /// is used only for counts and single values.
        /// </summary>
        static object Value(string cs, string sql, params object[] parameters)
        {
            return TestDb.Query(cs, sql, parameters).Rows[0][0];
        }

        /// <summary>A fresh schema with groups 1 and 2.</summary>
        static PelroZa Db(out string cs, bool triggers = false)
        {
            // The triggers flag lets each sale test run once on a schema made with triggers and
            // once without. Those tests pass the opposite flag to the insert methods.
            cs = TestDb.Create(true, triggers);
            var db = new PelroZa(cs);
            // Group 2 is saved without a name. Later tests need both codes to exist, and
            // GroupsAndStores fills the name in later.
            Assert.Equal(0, db.InsertSaveGroup(new List<GroupDetail> { new GroupDetail { ItemClassCode = "1", ItemClassName = "میوه" }, new GroupDetail { ItemClassCode = "2" } }));
            return db;
        }

        /// <summary>
        /// All fields except group, number, price and barcode are fixed, so rows read back can be
        /// compared with constants.
        /// </summary>
        static CyveVel.PluItems Plu(string group, int pluNo, int price, string barcode = "")
        {
            return new CyveVel.PluItems
            {
                Group = group, PluNo = pluNo, UnitPrice = price, IndexBarcode = barcode, PluName = "کالا " + pluNo, ItemCode = pluNo.ToString(),
                PluUnit = (CyveVel.PluUnitType)2, Tare = 0.05, TaxRate = 0.09, PluMode = CyveVel.PluMode.Tare,
                DeleteFlag = CyveVel.DeletePLUMode.DelPLU, SaleDatePrint = CyveVel.PrintorNotType.Print, Text1 = "t1"
            };
        }

        // ---------------- products ----------------

        [Fact]
        public void SavePLUs_ReadBackThroughView_ThenUpdatedByGroupAndPluNo()
        {
            string cs;
            var db = Db(out cs);
            // Both products have number 10 but different groups, so two rows are stored.
            Assert.Equal(0, db.InsertSavePLUs(new List<CyveVel.PluItems> { Plu("1", 10, 500), Plu("2", 10, 700) }));
            var row = Rows(cs, "SELECT PluName, UnitPrice, PluUnit, Tare, TaxRate, OnlyTare, DeleteFlag, SaleDatePrint, Text1, LastUpdate FROM DORBEVIK_ViewPlu WHERE ItemClassCode = '1'")[0];
            // Only the first nine columns are compared; the row's LastUpdate is kept for the check
            // after the update. The enum and flag fields read back as the numbers 2 and 1 shown
            // here.
            Assert.Equal(new object[] { "کالا 10", 500, 2, 0.05, 0.09, 1, 1, 1, "t1" }, row.ItemArray.Take(9).ToArray());

            // The same group and PLU number is updated in place; the change marker grows.
            Assert.Equal(0, db.InsertSavePLUs(new List<CyveVel.PluItems> { Plu("1", 10, 550) }));
            // Still two rows: the second save matched group 1 and number 10 instead of adding a
            // row.
            var rows = Rows(cs, "SELECT ItemClassCode, UnitPrice, LastUpdate FROM DORBEVIK_ViewPlu ORDER BY ItemClassCode");
            Assert.Equal(2, rows.Count);
            Assert.Equal(550, rows[0]["UnitPrice"]);
            Assert.Equal(700, rows[1]["UnitPrice"]);
            // The updated row's LastUpdate must be larger than the value read before the update.
            Assert.True((int)rows[0]["LastUpdate"] > (int)row["LastUpdate"]);
        }

        [Fact]
        public void SavePLUs_UnknownGroup_SavesNothing()
        {
            string cs;
            var db = Db(out cs);
            // A list with one item in the unknown group 9 returns 2. The count of 0 below shows
            // that the valid group 1 item in the same list was not saved either.
            Assert.Equal(2, db.InsertSavePLUs(new List<CyveVel.PluItems> { Plu("1", 1, 5), Plu("9", 2, 5) }));
            // InsertGetPLUs takes the group from its second argument, here 9, not from the items,
            // whose group is null.
            Assert.Equal(2, db.InsertGetPLUs(new List<CyveVel.PluItems> { Plu(null, 1, 5) }, "9"));
            Assert.Equal(0, Value(cs, "SELECT COUNT(*) FROM DORBEVIK_Item"));
        }

        [Fact]
        public void GetPLUs_ReplaceOnlyTheScalesGroup()
        {
            string cs;
            var db = Db(out cs);
            // Setup: products 1 and 2 in group 1, and product 1 in group 2.
            db.InsertSavePLUs(new List<CyveVel.PluItems> { Plu("1", 1, 5), Plu("1", 2, 5), Plu("2", 1, 5) });

            // Products read from a scale of group 1 replace that group's products 1 and 2, and
            // group 2's product stays.
            Assert.Equal(0, db.InsertGetPLUs(new List<CyveVel.PluItems> { Plu(null, 3, 30), Plu(null, 4, 40) }, "1"));
            // Each entry is group:number, sorted by group and then number.
            Assert.Equal(new[] { "1:3", "1:4", "2:1" }, Rows(cs, "SELECT ItemClassCode, PluNo FROM DORBEVIK_Item ORDER BY ItemClassCode, PluNo")
                .Cast<DataRow>().Select(r => r[0] + ":" + r[1]));

            // LS6 units become the database's codes (pcs 2, weight 3); PLUS units are kept.
            Assert.Equal(0, db.InsertGetPLUsAclas(new List<TeldaVo.PluItems>
            {
                new TeldaVo.PluItems { PluNo = 7, PluName = "نان", ItemCode = "70", UnitPrice = 90, PluUnit = TeldaVo.PluUnitType.PCS },
                new TeldaVo.PluItems { PluNo = 8, PluName = "پنیر", UnitPrice = 80, PluUnit = TeldaVo.PluUnitType.kg, Tare = 0.1, ShelfDate = 3 }
            }, "1"));
            // WelteNix items keep their numeric unit, 1 here, unchanged.
            Assert.Equal(0, db.InsertGetPLUsPlus(new List<WelteNix.PLU_Item>
            {
                new WelteNix.PLU_Item { PluNo = 9, PluName = "شیر", IndexBarcode = "123", PluUnit = 1, UnitPrice = 60, PrintFormat = 2, BarFormat = 3, BarFlags = 4 }
            }, "2"));
            // Each call replaced its group's earlier products: 3 and 4 in group 1 and product 1 in
            // group 2 are gone, leaving only 7, 8 and 9.
            Assert.Equal(new[] { "1:7:نان:2:90", "1:8:پنیر:3:80", "2:9:شیر:1:60" },
                Rows(cs, "SELECT ItemClassCode, PluNo, PluName, PluUnit, UnitPrice FROM DORBEVIK_ViewPlu ORDER BY PluNo").Cast<DataRow>().Select(r => string.Join(":", r.ItemArray)));
            // The name lookup is limited to one group. Product 7 exists only in group 1, so group
            // 2 returns an empty string rather than null.
            Assert.Equal("نان", db.GetPLUNameAclas(7, "1"));
            Assert.Equal("", db.GetPLUNameAclas(7, "2"));
        }

        [Fact]
        public void SavePLUsHyper_KnowsProductsByIndexBarcode()
        {
            string cs;
            var db = Db(out cs);
            // Setup: barcodes 111 and 222, both in group 1.
            db.InsertSavePLUs(new List<CyveVel.PluItems> { Plu("1", 1, 100, "111"), Plu("1", 2, 200, "222") });

            // The barcode's row takes the new group, number and price; a new barcode is added.
            Assert.Equal(0, db.InsertSavePLUsHyper(new List<CyveVel.PluItems> { Plu("2", 5, 150, "111"), Plu("2", 6, 600, "333") }));
            Assert.Equal(new[] { "111:2:5:150", "222:1:2:200", "333:2:6:600" },
                Rows(cs, "SELECT IndexBarcode, ItemClassCode, PluNo, UnitPrice FROM DORBEVIK_Item ORDER BY IndexBarcode").Cast<DataRow>().Select(r => string.Join(":", r.ItemArray)));

            // This list holds a new barcode 444 and an item with an empty barcode, and returns 2.
            // The count staying at 3 shows that 444 was not saved either.
            Assert.Equal(2, db.InsertSavePLUsHyper(new List<CyveVel.PluItems> { Plu("1", 7, 1, "444"), Plu("1", 8, 1, "") }));
            Assert.Equal(3, Value(cs, "SELECT COUNT(*) FROM DORBEVIK_Item"));
        }

        [Fact]
        public void Formats_SetForAllProducts()
        {
            string cs;
            var db = Db(out cs);
            db.InsertSavePLUs(new List<CyveVel.PluItems> { Plu("1", 1, 5), Plu("2", 1, 5) });
            // Each format call writes its value to every product row, in both groups.
            Assert.Equal(0, db.InsertPrintFormat("4"));
            Assert.Equal(0, db.InsertBarcodeFormat("12"));
            Assert.Equal(0, db.InsertBarcodeFlagFormat("27"));
            // A value that is not a number returns 2 and leaves the stored format 4 in place, as
            // the final check shows.
            Assert.Equal(2, db.InsertPrintFormat("x"));
            Assert.Equal(new[] { "4:12:27", "4:12:27" }, Rows(cs, "SELECT PrintFormat, BarFormat, BarFlags FROM DORBEVIK_Item").Cast<DataRow>().Select(r => string.Join(":", r.ItemArray)));
        }

        // ---------------- price change ----------------

        [Fact]
        public void PriceChange_OldPriceFoundAndLogWritten()
        {
            string cs;
            var db = Db(out cs);
            db.InsertSavePLUs(new List<CyveVel.PluItems> { Plu("1", 3, 1200, "999") });
            // The price lookups find the stored price by PLU number or by barcode, and return 0
            // for a number or barcode that is not stored.
            Assert.Equal(1200, db.CheckPriceChangePLU(3));
            Assert.Equal(1200, db.CheckPriceChange("999"));
            Assert.Equal(0, db.CheckPriceChangePLU(4));
            Assert.Equal(0, db.CheckPriceChange("998"));

            // The time is passed as year-month-day text and must read back as the matching
            // DateTime.
            var log = new PriceLogDetail { PluNo = 3, IndexBarcode = "999", PluName = "کالا 3", LastPrice = 1200, NewPrice = 1300, User = "Admin", DateTime = "2024-03-05 14:05:09" };
            Assert.Equal(0, db.InsertPriceLog(new List<PriceLogDetail> { log }));
            Assert.Equal(new object[] { 3, "999", "کالا 3", 1200, 1300, new DateTime(2024, 3, 5, 14, 5, 9), "Admin" },
                Rows(cs, "SELECT PluNo, IndexBarcode, PluName, LastPrice, NewPrice, DateTime, [User] FROM DORBEVIK_PriceLog")[0].ItemArray);

            // A time text in another layout makes the insert return 2, and the log keeps a single
            // row.
            log.DateTime = "5/3/2024";
            Assert.Equal(2, db.InsertPriceLog(new List<PriceLogDetail> { log }));
            Assert.Equal(1, Value(cs, "SELECT COUNT(*) FROM DORBEVIK_PriceLog"));
        }

        // ---------------- hot keys ----------------

        static string Keys(string cs)
        {
            // Flattens the key view into space-separated group:page:key:plu entries, sorted, so a
            // whole layout can be compared as one string.
            return string.Join(" ", Rows(cs, "SELECT ItemClassCode, PageNo, KeyNo, PluNo FROM DORBEVIK_ViewKey ORDER BY ItemClassCode, PageNo, KeyNo")
                .Cast<DataRow>().Select(r => string.Join(":", r.ItemArray)));
        }

        static CyveVel.HotKeyItem Key(string group, int page, int key, int plu)
        {
            return new CyveVel.HotKeyItem { Group = group, PageNo = page, KeyNo = key, PluNo = plu };
        }

        [Fact]
        public void HotKeys_SaveAndReplace()
        {
            string cs;
            var db = Db(out cs);
            // Setup: keys 1 and 2 on page 0 of group 1, and key 1 on page 1 of group 2.
            Assert.Equal(0, db.InsertSaveHotKeys(new List<CyveVel.HotKeyItem> { Key("1", 0, 1, 10), Key("1", 0, 2, 20), Key("2", 1, 1, 30) }, false));
            // Without clear a key is updated by group, page and key number, or added.
            Assert.Equal(0, db.InsertSaveHotKeys(new List<CyveVel.HotKeyItem> { Key("1", 0, 2, 25), Key("1", 0, 3, 35) }, false));
            Assert.Equal("1:0:1:10 1:0:2:25 1:0:3:35 2:1:1:30", Keys(cs));
            // With clear the listed groups' layout is replaced.
            Assert.Equal(0, db.InsertSaveHotKeys(new List<CyveVel.HotKeyItem> { Key("1", 2, 5, 50) }, true));
            // Only group 1, the group named in the call, lost its old keys; group 2's key is
            // untouched.
            Assert.Equal("1:2:5:50 2:1:1:30", Keys(cs));

            // Keys read from a scale replace (LSG/TSG) or update (LS6) the scale's group.
            Assert.Equal(0, db.InsertHotKeys(new List<CyveVel.HotKeyItem> { Key(null, 0, 1, 11) }, "2"));
            Assert.Equal(0, db.InsertHotKeysAclas(new List<TeldaVo.HotKeyItem> { new TeldaVo.HotKeyItem { PageNo = 0, KeyNo = 4, PluNo = 44 } }, "1", false));
            // Group 1 keeps its page 2 key next to the new page 0 key 4. Group 2's old key on page
            // 1 was replaced by key 1 on page 0.
            Assert.Equal("1:0:4:44 1:2:5:50 2:0:1:11", Keys(cs));

            // The unknown group 9 returns 4, both for keys read from a scale and for a save with
            // clear, and the layout stays unchanged.
            Assert.Equal(4, db.InsertHotKeys(new List<CyveVel.HotKeyItem> { Key(null, 0, 1, 1) }, "9"));
            Assert.Equal(4, db.InsertSaveHotKeys(new List<CyveVel.HotKeyItem> { Key("9", 0, 1, 1) }, true));
            Assert.Equal("1:0:4:44 1:2:5:50 2:0:1:11", Keys(cs));
        }

        // ---------------- groups and stores ----------------

        [Fact]
        public void GroupsAndStores_AddedThenUpdatedByCode()
        {
            string cs;
            var db = Db(out cs);
            // Group 2 existed without a name, and saving it again under the same code fills in the
            // name.
            Assert.Equal(0, db.InsertSaveGroup(new List<GroupDetail> { new GroupDetail { ItemClassCode = "2", ItemClassName = "لبنیات", Descriptions = "d" } }));
            // Code 0 appears although Db saved only 1 and 2, so it comes with the schema.
            Assert.Equal(new[] { "0:پیشفرض", "1:میوه", "2:لبنیات" },
                Rows(cs, "SELECT ItemClassCode, ItemClassName FROM DORBEVIK_ItemClass ORDER BY ItemClassCode").Cast<DataRow>().Select(r => r[0] + ":" + r[1]));

            // Store codes behave like group codes, and the result holds exactly stores 0 and 5.
            Assert.Equal(0, db.InsertSaveStore(new List<StoreDetail> { new StoreDetail { StoreCode = "0", StoreName = "مرکزی" }, new StoreDetail { StoreCode = "5", StoreName = "شعبه ۵", Descriptions = "" } }));
            Assert.Equal(new[] { "0:مرکزی", "5:شعبه ۵" },
                Rows(cs, "SELECT StoreCode, StoreName FROM DORBEVIK_Store ORDER BY StoreCode").Cast<DataRow>().Select(r => r[0] + ":" + r[1]));
        }

        // ---------------- scales ----------------

        [Fact]
        public void Scales_InsertUpdateOfflineInfoAndLastSent()
        {
            string cs;
            var db = Db(out cs);
            // The arguments are the IP, category, device name, store name, scale number, group and
            // port, followed by four flags. The stored flags read back as AutoSendItems and
            // AutoGetInvoice.
            Assert.Equal(0, db.InsertScaleWithoutMac("127.0.0.2", "LSG", "ترازو ۱", "فروشگاه", 1, "1", 5002, false, true, false, true));
            Assert.Equal(0, db.InsertScaleWithMac("127.0.0.3", "LS6", "ترازو ۲", "فروشگاه", 2, "2", 5003, true, false, false, true, "LS6-2"));
            // The same IP updates its row; without a MAC the stored one stays.
            Assert.Equal(0, db.InsertScaleWithoutMac("127.0.0.3", "TSG", "ترازو ۳", "", 3, "1", 5004, false, true, false, true));
            // The updated second row shows the new number 3, the new category and port, and is
            // still Offline.
            Assert.Equal(new[] { "1:127.0.0.2:LSG:1:5002::False:True:Offline", "3:127.0.0.3:TSG:1:5004:LS6-2:False:True:Offline" },
                Rows(cs, "SELECT ScaleID, ScaleIP, Category, ItemClassCode, Port, Mac, AutoSendItems, AutoGetInvoice, Status FROM DORBEVIK_Scale ORDER BY ScaleID")
                    .Cast<DataRow>().Select(r => string.Join(":", r.ItemArray)));
            // A number held by another scale is refused.
            Assert.Equal(2, db.InsertScaleWithMac("127.0.0.4", "PLUS", "", "", 1, "1", 5005, false, true, false, true, "PLUS-1"));
            // GetScaleNo looks a scale up by IP, and returns 0 for an IP that is not stored.
            Assert.Equal(3, db.GetScaleNo("127.0.0.3"));
            Assert.Equal(0, db.GetScaleNo("127.0.0.9"));

            TestDb.Query(cs, "UPDATE DORBEVIK_Scale SET Status = 'Online'");
            // After all rows were set Online, scale 1 is set back to Offline.
            Assert.Equal(0, db.InsertScaleOffline("127.0.0.2"));
            // This call renumbers the scale to 7 and sets its device and store names.
            Assert.Equal(0, db.InsertScaleInfoPlus("127.0.0.3", "پلاس", "بازار", "7"));
            // Number 1 is held by the other scale, so renumbering to 1 returns 2 and the scale
            // stays at 7.
            Assert.Equal(2, db.InsertScaleInfoPlus("127.0.0.3", "پلاس", "بازار", "1"));
            Assert.Equal(new[] { "1:Offline:ترازو ۱:فروشگاه", "7:Online:پلاس:بازار" },
                Rows(cs, "SELECT ScaleID, Status, DeviceName, StoreName FROM DORBEVIK_Scale ORDER BY ScaleID").Cast<DataRow>().Select(r => string.Join(":", r.ItemArray)));

            // Last sent mark: the newest change marker of the scale's group, or of all products.
            Assert.Equal("0", db.GetMaxItemTimeStamp("1"));
            db.InsertSavePLUs(new List<CyveVel.PluItems> { Plu("1", 1, 5), Plu("2", 1, 5) });
            string group1 = db.GetMaxItemTimeStamp("1"), all = db.GetMaxItemTimeStampWithoutGroup();
            Assert.Equal(Value(cs, "SELECT MAX(LastUpdate) FROM DORBEVIK_ViewPlu WHERE ItemClassCode = '1'").ToString(), group1);
            // The mark over all products also covers group 2's product, and must be larger than
            // group 1's mark.
            Assert.True(int.Parse(all) > int.Parse(group1));
            Assert.Equal(0, db.InsertLastSendItems(group1, "127.0.0.2"));
            // The mark is stored per scale as LastSendItem, and found by IP.
            Assert.Equal(group1, Value(cs, "SELECT LastSendItem FROM DORBEVIK_Scale WHERE ScaleIP = '127.0.0.2'"));
        }

        // ---------------- sales ----------------

        static CyveVel.InvoiceHeader Invoice(int fid)
        {
            // One piece line with tax 9 and one weighed line with a text, so QTY, Weight and the
            // tax column all get values.
            return new CyveVel.InvoiceHeader
            {
                DeviceNo = 12, DateTime = "2024-03-05 10:15:30", FID = fid, SID = 7, Salesman = 3, DeviceIP = "127.0.0.2",
                Details = new List<CyveVel.InvoiceDetails>
                {
                    new CyveVel.InvoiceDetails { SubID = 1, PLU = 42, PLUName = "سیب", Amount = 2, Unit = (CyveVel.InvoicUnitType)2, UnitPrice = 500, TotalPrice = 1000, Tax = 9 },
                    new CyveVel.InvoiceDetails { SubID = 2, PLU = 43, PLUName = "موز", Amount = 1.5m, Unit = (CyveVel.InvoicUnitType)3, UnitPrice = 400, TotalPrice = 600, Text1 = "x" }
                }
            };
        }

        /// <summary>
        /// Joins the three sales tables into one string: log lines, then Total rows, then Detail
        /// rows, separated by a bar.
        /// </summary>
        static string Sales(string cs)
        {
            string logs = string.Join(" ", Rows(cs, "SELECT DeviceNo, Identify, FID, SID, SubID, PLU, Unit, Amount, TotalPrice, PLUName FROM DORBEVIK_Logs ORDER BY ID")
                .Cast<DataRow>().Select(r => string.Join(":", r.ItemArray)));
            string totals = string.Join(" ", Rows(cs, "SELECT ScaleID, TotalBarcode, ItemBarcode, ReceiptNo, NTrans, ClerkNo FROM DORBEVIK_Total ORDER BY ItemBarcode")
                .Cast<DataRow>().Select(r => string.Join(":", r.ItemArray)));
            string details = string.Join(" ", Rows(cs, "SELECT TotalBarcode, ItemBarcode, PluNo, QTY, Weight, Uprice, ActPrice, TaxRtNo FROM DORBEVIK_Detail ORDER BY ItemBarcode")
                .Cast<DataRow>().Select(r => string.Join(":", r.ItemArray)));
            return logs + " | " + totals + " | " + details;
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void InsertInvoice_WritesLogsTotalAndDetail(bool triggers)
        {
            string cs;
            var db = Db(out cs, triggers);
            // Before any sale, the last invoice number for the IP is the text 0.
            Assert.Equal("0", db.GetLastFID("127.0.0.2"));
            Assert.Equal(0, db.InsertInvoice(new List<CyveVel.InvoiceHeader> { Invoice(5) }, false, !triggers));
            Assert.Equal("12:127.0.0.2:5:7:1:42:2:2:1000:سیب 12:127.0.0.2:5:7:2:43:3:1.5:600:موز"
                + " | 12:25012000000005:2501012000000005:7:1:3 12:25012000000005:2502012000000005:7:2:3"
                + " | 25012000000005:2501012000000005:42:2:0:500:1000:9 25012000000005:2502012000000005:43:0:1.5:400:600:0", Sales(cs));
            // The time given as text is stored as a DateTime.
            Assert.Equal(new DateTime(2024, 3, 5, 10, 15, 30), Value(cs, "SELECT DateTime FROM DORBEVIK_Logs WHERE SubID = 2"));

            // A sale line already stored is skipped and reported as a duplicate; the new line is kept.
            var again = Invoice(5);
            again.Details[1].SubID = 3;
            // The call returns 3 for the duplicate, yet the new line still adds a third Logs row
            // and a third Total row.
            Assert.Equal(3, db.InsertInvoice(new List<CyveVel.InvoiceHeader> { again }, false, !triggers));
            Assert.Equal(3, Value(cs, "SELECT COUNT(*) FROM DORBEVIK_Logs"));
            Assert.Equal(3, Value(cs, "SELECT COUNT(*) FROM DORBEVIK_Total"));
            Assert.Equal("5", db.GetLastFID("127.0.0.2"));
            // With the first flag false, nothing is copied to JHMA_Logs.
            Assert.Equal(0, Value(cs, "SELECT COUNT(*) FROM JHMA_Logs"));

            // With Holoo the rows are copied to the accounting table.
            Assert.Equal(0, db.InsertInvoice(new List<CyveVel.InvoiceHeader> { Invoice(6) }, true, !triggers));
            // Both lines of invoice 6 are copied.
            Assert.Equal(2, Value(cs, "SELECT COUNT(*) FROM JHMA_Logs WHERE FID = 6"));
            Assert.Equal("6", db.GetLastFID("127.0.0.2"));

            var bad = Invoice(7);
            bad.DateTime = "not a date";
            // A time text that cannot be read as a date makes the insert return 2.
            Assert.Equal(2, db.InsertInvoice(new List<CyveVel.InvoiceHeader> { bad }, false, !triggers));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void InsertInvoiceAclas_NumberedRecordsWithScaleNo(bool triggers)
        {
            string cs;
            var db = Db(out cs, triggers);
            // Registers the scale under number 4, so the scale number and the barcodes below use 4
            // and 004.
            db.InsertScaleWithMac("127.0.0.3", "LS6", "", "", 4, "1", 5003, false, true, false, true, "LS6-4");
            int scaleNo = db.GetScaleNo("127.0.0.3");
            var records = new List<TeldaVo.SaleRecordDetails>
            {
                new TeldaVo.SaleRecordDetails { IP = "127.0.0.3", ScaleID = scaleNo, ReceiptNo = 41, SaleTime = Sold, PLU = 7, PLUName = "نان", Amount = 3, UnitID = 10, UnitPrice = 90, TotalPrice = 270, Clerk = 2, SubID = 1 },
                new TeldaVo.SaleRecordDetails { IP = "127.0.0.3", ScaleID = scaleNo, ReceiptNo = 42, SaleTime = Sold, PLU = 8, PLUName = "پنیر", Amount = 0.25m, UnitID = 4, UnitPrice = 800, TotalPrice = 200, Clerk = 2, SubID = 1 }
            };
            Assert.Equal(0, db.InsertInvoiceAclas(records, false, !triggers));
            Assert.Equal("4:127.0.0.3:41:41:1:7:2:3:270:نان 4:127.0.0.3:42:42:1:8:3:0.25:200:پنیر"
                + " | 4:25004000000041:2501004000000041:41:1:2 4:25004000000042:2501004000000042:42:1:2"
                + " | 25004000000041:2501004000000041:7:3:0:90:270:0 25004000000042:2501004000000042:8:0:0.25:800:200:0", Sales(cs));
            // The last invoice number for the IP is the highest receipt, 42.
            Assert.Equal("42", db.GetLastFID("127.0.0.3"));
            // Sending receipt 41 again returns 3 as a duplicate.
            Assert.Equal(3, db.InsertInvoiceAclas(records.Take(1).ToList(), false, !triggers));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void InsertInvoiceItemPlus_InvoiceFromBarcodeInToman(bool triggers)
        {
            string cs;
            var db = Db(out cs, triggers);
            // Only the barcode, PLU and total vary, and the unit price is set equal to the total.
            Func<string, int, double, WelteNix.SaleRecord> sale = (barcode, plu, total) => new WelteNix.SaleRecord
            {
                Factor_Barcode = barcode, Factor_Number = 9, SaleDateTime = Sold, PLU = plu, PLUName = "کالا", Unit = 2, Amount = 1, UnitPrice = total, TotalPrice = total, Seller = 1
            };
            // Two lines share a 14-digit invoice barcode; the third has a 13-digit one.
            var records = new List<WelteNix.SaleRecord> { sale("25004000000123", 1, 5000), sale("25004000000123", 2, 2500), sale("0400000000077", 3, 100) };
            // With true here, the expected prices are a tenth of those sent: 5000 is stored as
            // 500, 2500 as 250 and 100 as 10.
            Assert.Equal(0, db.InsertInvoiceItemPlus(records, "127.0.0.4", true, false, !triggers));
            // The device and invoice come from the barcode: 25004000000123 gives device 4, invoice
            // 123, and 0400000000077 gives device 4, invoice 77. Lines are numbered from 1 within
            // each invoice, and Factor_Number 9 becomes SID.
            Assert.Equal("4:127.0.0.4:123:9:1:1:2:1:500:کالا 4:127.0.0.4:123:9:2:2:2:1:250:کالا 4:127.0.0.4:77:9:1:3:2:1:10:کالا"
                + " | 4:25004000000077:2501004000000077:9:1:1 4:25004000000123:2501004000000123:9:1:1 4:25004000000123:2502004000000123:9:2:1"
                + " | 25004000000077:2501004000000077:3:1:0:10:10:0 25004000000123:2501004000000123:1:1:0:500:500:0 25004000000123:2502004000000123:2:1:0:250:250:0", Sales(cs));
            // The last invoice number for the IP is the highest invoice read from the barcodes,
            // 123.
            Assert.Equal("123", db.GetLastFID("127.0.0.4"));

            // A five-digit barcode returns 2.
            Assert.Equal(2, db.InsertInvoiceItemPlus(new List<WelteNix.SaleRecord> { sale("25004", 1, 1) }, "127.0.0.4", false, false, !triggers));
        }

        // ---------------- connection ----------------

        [Fact]
        public void CheckConnection_ZeroOnlyWhenTheDatabaseAnswers()
        {
            // A freshly created database answers, so the check returns 0.
            Assert.Equal(0, new PelroZa(TestDb.Create()).CheckConnection());
            // No server answers on port 1 within the one-second timeout, so the check returns 1.
            Assert.Equal(1, new PelroZa("Data Source=127.0.0.1,1;Initial Catalog=x;User ID=sa;Password=sa;Connect Timeout=1").CheckConnection());
            // Result turns codes into messages, and codes 0 and 1 must give different ones.
            Assert.Equal("موفق", Result.GetResult(0));
            Assert.NotEqual(Result.GetResult(0), Result.GetResult(1));
        }
    }
}
