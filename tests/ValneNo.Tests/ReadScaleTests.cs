using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ValneNo.Tests
{
    /// <summary>Products, hot keys, parameters and texts read from the LSG, LS6 and PLUS scales.</summary>
    public class ReadScaleTests : IClassFixture<AppFixture>
    {
        readonly AppFixture app;
        int mark;

        public ReadScaleTests(AppFixture app)
        {
            this.app = app;
        }

        /// <summary>An LSG product line: number, item code, barcode, unit 2 (count), price, then the seeded defaults.</summary>
        static string Plu(int no, string name, int price)
        {
            return "PLU\t" + no + "\t" + (1000 + no) + "\t" + no + "\t2\t" + price + ",0\t0,0\t0,0\t1\t1\t20\t0\t0\t0\t9\t" + name
                + "\t\t\t\t\t\t\t\t1\t1\t0\t0\t0\t0\t0\t0\t0\t7\t0\t0\t0,0\t0,0\t0\t0\t0,0\t0,0\t0,0\t0\t0\t0,0\t0,0\t0,0\t0\t0"
                + "\t0,0\t0,0\t0,0\t0\t0\t0,0\t0,0\t0,0\t0\t0\t0\t0\t0\t0\t0\t0\t0\t0\n";
        }

        /// <summary>Picks ip in the scale dialog the handler shows, as a person would, and clicks OK.</summary>
        void Read(string handler, string ip, Action<SelectScale> look = null)
        {
            for (int attempt = 1; ; attempt++)
            {
                // An LSG scale answers nothing while it clears its display notice (TMS 192), 3 s after each request.
                if (ip == app.LsgIp)
                {
                    Assert.True(app.WaitFor(() => File.ReadAllText(app.ScaleFile("LSG")).Contains("TMS\t192\t0")), File.ReadAllText(app.ScaleFile("LSG")));
                    Thread.Sleep(700);
                }
                mark = app.Logs().Length;
                app.Answer<SelectScale>(s =>
                {
                    look?.Invoke(s);
                    s.ComboScales.SelectedItem = ip;
                });
                app.Call(handler, null, EventArgs.Empty);
                // Every LSG read logs the connector's result. A call that meets the connector's own status
                // probe on the socket gets "no reply" at once, and a person tries again.
                if (ip != app.LsgIp || attempt == 3 || !app.WaitFor(() => app.Logs().Skip(mark).Any(l => l.StartsWith(ip + " | ")))
                    || !app.Logs().Skip(mark).Any(l => l.StartsWith(ip + " | ") && l.EndsWith(CyveVel.ErrorStrings.GetError(5))))
                    return;
            }
        }

        string[] Rows(string grid)
        {
            return app.Ui(() => app.Field<DataGridView>(grid).Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow)
                .Select(r => string.Join("|", r.Cells.Cast<DataGridViewCell>().Select(c => Convert.ToString(c.Value)))).ToArray());
        }

        /// <summary>Waits until the grid shows ip's rows, then returns them.</summary>
        string[] GridOf(string grid, string ip)
        {
            Assert.True(app.WaitFor(() => Rows(grid).Any(r => r.Contains("|" + ip + "|") || r.EndsWith("|" + ip))), grid + " " + ip);
            return Rows(grid);
        }

        void WaitLog(string ip, string action)
        {
            Assert.True(app.WaitFor(() => app.Logs().Skip(mark).Any(l => l.StartsWith(ip + " | " + action))), string.Join("\n", app.Logs()));
        }

        string[] Items()
        {
            return app.Query("select ItemClassCode, PluNo, PluName, UnitPrice, PluUnit from DORBEVIK_Item order by PluNo").Rows
                .Cast<DataRow>().Select(r => string.Join("|", r.ItemArray)).ToArray();
        }

        [Fact]
        public void Products_FromEachFamily_ReplaceTheScaleGroupsProducts()
        {
            File.AppendAllText(app.ScaleFile("LSG"), Plu(11, "موز", 150000) + Plu(12, "انار", 98000));
            Read("btnGetPLUScale_Click", app.LsgIp);
            WaitLog(app.LsgIp, "ذخیره کالاها در پایگاه داده | موفق");
            // The stored product 7 of group 0 is replaced by the scale's products.
            Assert.Equal(new[] { "0|11|موز|150000|2", "0|12|انار|98000|2" }, Items());
            Assert.True(app.WaitFor(() => app.Column("ItemGridView", "PluName").SequenceEqual(new[] { "موز", "انار" })));

            // LS6 units: 4 (kg) is stored as weight 3, 10 (pcs) as count 2.
            File.AppendAllText(app.ScaleFile("LS6"), "PLU|2|1002|ماست|90000|10|0|3\n");
            Read("btnGetPLUScale_Click", app.Ls6Ip);
            WaitLog(app.Ls6Ip, "ذخیره کالاها در پایگاه داده | موفق");
            Assert.Equal(new[] { "0|1|خیار|380000|3", "0|2|ماست|90000|2" }, Items());

            // PLUS answers through On_PLU_Update.
            File.WriteAllText(app.ScaleFile("PLUS"), "ID PLUS-4\nPLU 5|پنیر|1005|2000005|1|250000|0|10|9|1|0|25\n");
            Read("btnGetPLUScale_Click", app.PlusIp);
            WaitLog(app.PlusIp, "ذخیره کالاها در پایگاه داده");
            Assert.Equal(new[] { "0|5|پنیر|250000|1" }, Items());
            Assert.True(app.WaitFor(() => app.Column("ItemGridView", "PluName").SequenceEqual(new[] { "پنیر" })));
        }

        [Fact]
        public void Products_SecondRowOnTheSameIp_EachRowKeepsItsOwnPort()
        {
            // An offline TSG row on the LSG scale's IP at another port: the LSG row must still be read.
            DataGridView grid = app.Field<DataGridView>("ScaleGridView");
            app.Ui(() =>
            {
                DataGridViewRow r = grid.Rows[grid.Rows.Add()];
                object[] v = { "IP", app.LsgIp, "Status", "آفلاین", "Model", "TSG", "Port", app.LsgPort + 1, "Group", "0", "PlusID", "", "AutoSendItems", false, "AutoGetInvoice", false };
                for (int i = 0; i < v.Length; i += 2)
                    r.Cells[(string)v[i]].Value = v[i + 1];
            });
            try
            {
                Read("btnGetPLUScale_Click", app.LsgIp);
                WaitLog(app.LsgIp, "دریافت کالاها");
            }
            finally
            {
                app.Ui(() => grid.Rows.RemoveAt(grid.Rows.Count - 1));
            }
        }

        [Fact]
        public void Hotkeys_FromLsgAndLs6_StoredUnderTheScaleGroup()
        {
            string[] offered = null;
            // A key without a product (PLU 0) is not stored; PLUS scales are not offered.
            File.AppendAllText(app.ScaleFile("LSG"), "SCP\t0\t1\t7\nSCP\t0\t2\t0\nSCP\t1\t5\t8\n");
            Read("GetHotkeys_Click", app.LsgIp, s => offered = s.ComboScales.Items.Cast<string>().ToArray());
            WaitLog(app.LsgIp, "ذخیره کلیدهای سریع در پایگاه داده | موفق");
            Assert.Equal(new[] { app.LsgIp, app.Ls6Ip }, offered);
            Func<string[]> keys = () => app.Query("select ItemClassCode, PageNo, KeyNo, PluNo from DORBEVIK_KeyAssignment order by PageNo, KeyNo")
                .Rows.Cast<DataRow>().Select(r => string.Join("|", r.ItemArray)).ToArray();
            Assert.Equal(new[] { "0|0|1|7", "0|1|5|8" }, keys());

            // LS6 keys update the same page and key, or are added.
            File.AppendAllText(app.ScaleFile("LS6"), "KEY|0|1|9\nKEY|2|3|1\n");
            Read("GetHotkeys_Click", app.Ls6Ip);
            WaitLog(app.Ls6Ip, "ذخیره کلیدهای سریع در پایگاه داده | موفق");
            Assert.Equal(new[] { "0|0|1|9", "0|1|5|8", "0|2|3|1" }, keys());
        }

        [Fact]
        public void Parameters_FromEachFamily_FillTheParameterGrid()
        {
            File.AppendAllText(app.ScaleFile("LSG"), "TMS\t5\t2500\n");
            Read("GetSpec_Click", app.LsgIp);
            // Each row: number and description, value, IP, number; the scale's own notice flag 192 is listed too.
            string[] lsg = GridOf("SpecGridView", app.LsgIp);
            Assert.Contains("50 " + new CyveVel.SpecItem().GetSpecDesc(50) + "|0|" + app.LsgIp + "|50", lsg);
            Assert.Contains("5 " + new CyveVel.SpecItem().GetSpecDesc(5) + "|2500|" + app.LsgIp + "|5", lsg);
            Assert.Equal(lsg.Length, File.ReadAllLines(app.ScaleFile("LSG")).Count(l => l.StartsWith("TMS\t")));
            Assert.Equal("N0", app.Ui(() => app.Field<DataGridViewColumn>("SpecValue").DefaultCellStyle.Format));

            File.AppendAllText(app.ScaleFile("LS6"), "PARAM|10|3\nPARAM|4|1\n");
            Read("GetSpec_Click", app.Ls6Ip);
            Assert.Equal(new[] { "DotCount|3|" + app.Ls6Ip + "|", "PaperType|1|" + app.Ls6Ip + "|" }, GridOf("SpecGridView", app.Ls6Ip));
            Assert.Equal("", app.Ui(() => app.Field<DataGridViewColumn>("SpecValue").DefaultCellStyle.Format));
            // An LS6 scale that stopped answering is reported with the LS6 wording.
            string file = app.ScaleFile("LS6");
            File.Move(file, file + ".off");
            try
            {
                Read("GetSpec_Click", app.Ls6Ip);
                Assert.True(app.WaitFor(() => app.LastLog() == app.Ls6Ip + " | دریافت پارامترها | " + TeldaVo.ErrorStrings.GetError(3)), app.LastLog());
            }
            finally
            {
                File.Move(file + ".off", file);
            }

            // PLUS: the reply to Get_Parameters is read as the full settings list (On_Parameters_Update).
            File.WriteAllText(app.ScaleFile("PLUS"), "ID PLUS-4\nPARAM ScaleID=4\nPARAM Markat=فروشگاه نمونه\n");
            Read("GetSpec_Click", app.PlusIp);
            Assert.Equal(new[] { "4 شماره ترازو|4|" + app.PlusIp + "|4", "1 نام فروشگاه|فروشگاه نمونه|" + app.PlusIp + "|1" },
                GridOf("SpecGridView", app.PlusIp));
        }

        [Fact]
        public void Texts_FromEachFamily_FillTheTextGrid()
        {
            // The LSG text lines are read by position: 0 store, 1 device, 4 to 11 texts 1 to 8.
            // Line 5 is the scale's own notice line, which every request overwrites.
            File.AppendAllText(app.ScaleFile("LSG"), string.Concat(Enumerable.Range(0, 12).Where(i => i != 5).Select(i => "TMT\t" + i + "\tمتن" + i + "\n")));
            Read("GetText_Click", app.LsgIp);
            string[] lsg = GridOf("TextGridView", app.LsgIp);
            Assert.Equal(new[] { "متن1", "متن0", "متن4", "متن6", "متن7", "متن8", "متن9", "متن10", "متن11" }, lsg.Select(r => r.Split('|')[1]).Where((v, i) => i != 3));
            Assert.Equal("متن 1|متن4|" + app.LsgIp, lsg[2]);

            File.AppendAllText(app.ScaleFile("LS6"), "TEXT|HEAD|سلام\nTEXT|LCD|خوش آمدید\n");
            Read("GetText_Click", app.Ls6Ip);
            Assert.Equal(new[] { "متن ابتدای چاپ|سلام|" + app.Ls6Ip, "متن انتهای چاپ||" + app.Ls6Ip, "متن نمایشگر|خوش آمدید|" + app.Ls6Ip },
                GridOf("TextGridView", app.Ls6Ip));

            // PLUS: the reply is read as text settings; absent keys stay empty.
            File.WriteAllText(app.ScaleFile("PLUS"), "ID PLUS-4\nPARAM DeviceName=ترازو پلاس\nPARAM End1=متشکریم\nPARAM BoothName=لبنیات\n");
            Read("GetText_Click", app.PlusIp);
            Assert.Equal(new[] { "ترازو پلاس", "", "", "", "", "لبنیات", "متشکریم", "" },
                GridOf("TextGridView", app.PlusIp).Select(r => r.Split('|')[1]));

            // An LS6 scale that stopped answering is reported with the LS6 wording.
            string file = app.ScaleFile("LS6"), moved = file + ".off";
            File.Move(file, moved);
            try
            {
                Read("GetText_Click", app.Ls6Ip);
                Assert.True(app.WaitFor(() => app.LastLog() == app.Ls6Ip + " | دریافت متن ها | " + TeldaVo.ErrorStrings.GetError(3)), app.LastLog());
            }
            finally
            {
                File.Move(moved, file);
            }
        }
    }
}
