/*
 * Checks the sales log page against sales the program downloaded itself from the simulated scales.
 * SalesFixture starts the program with base(true) and appends one sale per scale family, LSG, LS6
 * and PLUS, to each scale's file. It then waits until all six sale lines are stored. SalesLogTests
 * shares that one running program. Its constructor refreshes the log before each test, and the
 * tests then check the stored rows, totals, filters, barcode search, printing and Excel export.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace ValneNo.Tests
{
    /// <summary>The program with AutoGetInvoice on, after a sale was added to each scale's file.</summary>
    public class SalesFixture : AppFixture
    {
        public SalesFixture() : base(true)
        {
            // LSG invoice 1: 0.5 kg (unit 1) for 1800.5 (sent as 18005,1) and 3 pieces (unit 2).
            File.AppendAllText(ScaleFile("LSG"), "REE\t25\t1\t15\t10\t30\t0\t1\t1\t0\n"
                + "RES\t1\t18005,1\t7\t0\t0\t0,0\t500,3\t1\t0\t0,0\t\t\t\t\t3601,0\t0\tسیب\n"
                + "RES\t2\t15000,0\t8\t0\t0\t0,0\t3,0\t2\t0\t0,0\t\t\t\t\t5000,0\t0\tنان\nRET\t1\n");
            // LS6: 2.25 kg (unit id 4) of PLU 7, and 2 pieces (unit id 10) sold by hand (PLU 0).
            File.AppendAllText(ScaleFile("LS6"), "SALE|5|2025-01-15 11:00:00|7|2.25|120000|270000|0|1|4|0|1\n"
                + "SALE|6|2025-01-16 09:00:00|0|2|10000|20000|0|1|10|0|1\n");
            // PLUS invoice 123 of scale 4 (general barcode), two lines.
            File.AppendAllText(ScaleFile("PLUS"), "SALE 25004000000123|77|2025-01-16 12:00:00|7|سیب|3|0.5|120000|60000|0|1\n"
                + "SALE 25004000000123|77|2025-01-16 12:00:00|9|تخم مرغ|2|6|4000|24000|0|1\n");
            // Six rows are the two LSG lines, the two LS6 sales and the two PLUS lines; the
            // download can take up to 40000 ms.
            Assert.True(WaitFor(() => (int)Scalar("select count(*) from DORBEVIK_Logs") == 6, 40000), "sales not stored");
        }
    }

    /// <summary>The sales log page over the sales the scales sent.</summary>
    public class SalesLogTests : IClassFixture<SalesFixture>
    {
        readonly SalesFixture app;

        public SalesLogTests(SalesFixture app)
        {
            this.app = app;
            // xUnit builds a new instance for each test, so this refresh reloads all rows and
            // drops any barcode or filter a previous test left.
            app.Call("btnRefreshLog_Click", null, EventArgs.Empty);
        }

        /// <summary>
        /// Returns the count, quantity, weight and price totals, then the filter description, in
        /// that order.
        /// </summary>
        string[] Totals()
        {
            return app.Ui(() => new[] { "ShowTotalCount", "ShowTotalQuantity", "ShowTotalWeight", "ShowTotalPrice", "DetailOfLogFilter" }
                .Select(n => app.Field<Label>(n).Text).ToArray());
        }


        /// <summary>
        /// Sets the box text and raises KeyDown with Return, as pressing Enter after scanning
        /// would.
        /// </summary>
        void Barcode(string code)
        {
            app.Ui(() => app.Field<TextBox>("txtBarcode").Text = code);
            app.Call("txtBarcode_KeyDown", null, new KeyEventArgs(Keys.Return));
        }

        [Fact]
        public void AutoDownload_StoresEachScalesSale_RefusesBadBarcode()
        {
            // LSG's 18005,1 is stored as 1800.5. The LS6 hand sale with PLU 0 gets the name "فروش
            // دستی". PLUS barcode 25004000000123 yields scale 4 and invoice 123.
            Assert.Equal(new[]
            {
                // LSG: scale 1 from its INF line; LS6: numbered after the stored "0" raised to "1".
                "1|1|1|سیب|1|1800.5", "1|1|2|نان|2|15000", "3|2|1|سیب|3|270000", "3|3|1|فروش دستی|2|20000",
                "4|123|1|سیب|3|60000", "4|123|2|تخم مرغ|2|24000"
            }, app.Query("select DeviceNo, FID, SubID, PLUName, Unit, TotalPrice from DORBEVIK_Logs order by DeviceNo, FID, SubID")
                .Rows.Cast<System.Data.DataRow>().Select(r => string.Join("|", r.ItemArray)));
            string[] logs = app.Logs();
            Assert.Contains(app.LsgIp + " | دریافت فاکتور، تعداد 1 | موفق", logs);
            Assert.Contains(app.Ls6Ip + " | ذخیره فاکتورها در پایگاه داده | موفق", logs);
            Assert.Contains(app.PlusIp + " | دریافت فاکتور , آی دی فاکتور 123, شماره فاکتور 77, تعداد اقلام 2 | موفق", logs);
            // Once the LS6 sales are read they no longer remain in that scale's file.
            Assert.DoesNotContain("SALE|", File.ReadAllText(app.ScaleFile("LS6")));
            // A PLUS invoice barcode too short to hold scale and receipt is refused and not logged.
            File.AppendAllText(app.ScaleFile("PLUS"), "SALE 4123|78|2025-01-16 12:05:00|7|سیب|3|1|120000|120000|0|1\n");
            string errors = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "debug", "ErrorLog.txt");
            // The refused barcode is written to debug/ErrorLog.txt as the IP, a tab and the
            // message, and the stored count stays at six.
            Assert.True(app.WaitFor(() => File.ReadAllText(errors).Contains(app.PlusIp + "\tbad invoice barcode 4123")));
            Assert.Equal(6, app.Scalar("select count(*) from DORBEVIK_Logs"));
            Assert.DoesNotContain(app.Logs(), l => l.Contains("شماره فاکتور 78"));
        }

        [Fact]
        public void RefreshLog_TotalsByUnit_KeepsOrDropsFilter()
        {
            // Units 1 and 3 are weight, unit 2 pieces; every row adds to the price.
            Assert.Equal(new[] { "6", "11", "3.25", "390800.5", "نمایش همه" }, Totals());
            Barcode("25004000000123");
            app.Call("btnRefreshLogFilter_Click", null, EventArgs.Empty);
            // Only PLUS invoice 123 is left. Its quantity is 6 eggs, its weight is 0.5 kg of
            // apples and its price is 60000 + 24000.
            Assert.Equal(new[] { "2", "6", "0.5", "84000" }, Totals().Take(4));
            // A full refresh drops the barcode filter, so the filter refresh that follows counts
            // all six rows again.
            app.Call("btnRefreshLog_Click", null, EventArgs.Empty);
            app.Call("btnRefreshLogFilter_Click", null, EventArgs.Empty);
            Assert.Equal("6", Totals()[0]);
        }

        [Fact]
        public void LogsFilter_ByScaleProductAndDates()
        {
            // LogFilter's date pickers are private, so they are reached through reflection and set
            // from the two date strings.
            Action<LogFilter, string, string> dates = (f, from, to) =>
            {
                foreach (var d in new[] { Tuple.Create("dtBegin", from), Tuple.Create("dtEnd", to) })
                    ((DateTimePicker)typeof(LogFilter).GetField(d.Item1, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(f)).Value = DateTime.Parse(d.Item2);
            };
            app.Answer<LogFilter>(f => { f.ListIP.SelectedItem = app.Ls6Ip; f.ListPLU.SelectedItem = "سیب"; dates(f, "2025-01-15", "2025-01-15"); });
            app.Call("LogsFilter_Click", null, EventArgs.Empty);
            // The one matching row is LS6's 2.25 kg apple sale; being weight, it adds nothing to
            // the quantity.
            Assert.Equal(new[] { "1", "0", "2.25", "270000" }, Totals().Take(4));
            Assert.Equal(new[] { "سیب" }, app.Column("LogsGridView", "LogPLUName"));
            // "همه" (index 0) of both lists: only the dates count.
            app.Answer<LogFilter>(f => dates(f, "2025-01-16", "2025-01-16"));
            app.Call("LogsFilter_Click", null, EventArgs.Empty);
            // Sorted by name length so the check does not depend on grid order; the 16th holds the
            // two PLUS lines and the LS6 hand sale.
            Assert.Equal(new[] { "سیب", "تخم مرغ", "فروش دستی" }, app.Column("LogsGridView", "LogPLUName").OrderBy(n => n.Length));
            // A product name with an apostrophe (set in the loaded rows; the refresh reloads them).
            app.Ui(() => ((System.Data.DataRowView)app.Field<BindingSource>("dorbeVik_LogsBindingSource1")[0])["PLUName"] = "چای 'دبش'");
            app.Answer<LogFilter>(f => { f.ListPLU.SelectedItem = "چای 'دبش'"; dates(f, "2025-01-01", "2025-01-31"); });
            app.Call("LogsFilter_Click", null, EventArgs.Empty);
            Assert.Equal(new[] { "چای 'دبش'" }, app.Column("LogsGridView", "LogPLUName"));
        }

        [Fact]
        public void PrintLogs_PrintsRowsToPdf_RefusesEmptyLog()
        {
            // Starts one second back so a PDF written within the same second as the click still
            // counts.
            DateTime start = DateTime.Now.AddSeconds(-1);
            app.Answer<PrintDialog>(d => { });
            app.Call("btnPrintLogs_Click", null, EventArgs.Empty);
            // Places where a CUPS-PDF printer writes its files.
            string[] folders = { "/var/spool/cups-pdf/ANONYMOUS", Path.Combine(Environment.GetEnvironmentVariable("HOME"), "PDF") };
            // Takes only a PDF newer than the start that already ends with %%EOF, so a file still
            // being written is not read.
            Func<string> pdf = () => folders.Where(Directory.Exists).SelectMany(Directory.GetFiles)
                .FirstOrDefault(f => f.EndsWith(".pdf") && File.GetLastWriteTime(f) > start && File.ReadAllText(f).TrimEnd().EndsWith("%%EOF"));
            Assert.True(app.WaitFor(() => pdf() != null, 60000), "no PDF printed");
            Assert.StartsWith("%PDF", File.ReadAllText(pdf()));
            string text = null;
            try
            {
                // The "-" argument makes pdftotext write the text to standard output.
                text = Process.Start(new ProcessStartInfo("pdftotext", "\"" + pdf() + "\" -") { UseShellExecute = false, RedirectStandardOutput = true }).StandardOutput.ReadToEnd();
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // No pdftotext (poppler-utils): the PDF alone is checked.
            }
            if (text != null)
            {
                // Six rows dated 2025 (cairo's Type 3 glyphs make some other numbers unreadable to pdftotext).
                Assert.Equal(6, Regex.Matches(text, "2025").Count);
                Assert.Contains("1800.5", text);
            }
            // A longer log: each page's stroked cell borders stay on the paper and none overlaps another.
            app.Ui(() => { DataTable t = app.Field<DataSet>("dorbevikScaleDataSet").Tables["DORBEVIK_Logs"]; for (int i = 0; i < 30; i++) t.ImportRow(t.Rows[0]); });
            // Moves the start to the last PDF's time so pdf() waits for the new file.
            start = File.GetLastWriteTime(pdf());
            app.Answer<PrintDialog>(d => { });
            app.Call("btnPrintLogs_Click", null, EventArgs.Empty);
            Assert.True(app.WaitFor(() => pdf() != null, 60000), "no PDF printed");
            // ISO-8859-1 maps each byte to one character and back, so the compressed streams
            // survive the trip through a string.
            Encoding latin = Encoding.GetEncoding(28591);
            // Length of the shared span of two boxes on axis i, 0 for x and 1 for y, with a[i+2]
            // as width or height; it is negative when they are apart.
            Func<double[], double[], int, double> overlap = (a, b, i) => Math.Min(a[i] + a[i + 2], b[i] + b[i + 2]) - Math.Max(a[i], b[i]);
            foreach (Match page in Regex.Matches(latin.GetString(File.ReadAllBytes(pdf())), "FlateDecode>>\\s*stream\r?\n(.*?)endstream", RegexOptions.Singleline))
            {
                byte[] zip = latin.GetBytes(page.Groups[1].Value);
                // Skipping the two-byte zlib header lets DeflateStream read raw deflate; each "x y
                // w h re" followed by S is one stroked cell border.
                double[][] boxes = Regex.Matches(new StreamReader(new DeflateStream(new MemoryStream(zip, 2, zip.Length - 2), CompressionMode.Decompress), latin).ReadToEnd(),
                    "([-\\d.]+) ([-\\d.]+) ([\\d.]+) ([\\d.]+) re\nS").Cast<Match>()
                    .Select(m => m.Groups.Cast<Group>().Skip(1).Select(g => double.Parse(g.Value, CultureInfo.InvariantCulture)).ToArray()).ToArray();
                Assert.NotEmpty(boxes);
                // A negative y lies off the page. Shared borders overlap by at most 5 units, so a
                // larger overlap on both axes means two cells cross.
                Assert.DoesNotContain(boxes, a => a[1] < 0 || boxes.Any(b => b != a && overlap(a, b, 0) > 5 && overlap(a, b, 1) > 5));
            }
            // Receipt 999 matches no sale, so printing finds no rows and shows its message.
            Barcode("25004000000999");
            app.AnswerMessageBox();
            app.Call("btnPrintLogs_Click", null, EventArgs.Empty);
            Assert.Equal("اطلاعاتی برای چاپ وجو ندارد", app.MessageBoxText);
        }

        [Fact]
        public void ExportInvoice_WritesShownRowsToXlsx_NotOnCancel()
        {
            string file = Path.Combine(app.Dir, "sales.xlsx"), dir = Path.Combine(app.Dir, "sales");
            app.Answer<SaveFileDialog>(d => d.FileName = file, DialogResult.OK);
            app.Call("btnExportInvoiceToExcel_Click", null, EventArgs.Empty);
            ZipFile.ExtractToDirectory(file, dir);
            Assert.Contains("name=\"گزارش فروش\"", File.ReadAllText(Path.Combine(dir, "xl", "workbook.xml")));
            // Each worksheet row becomes its cell values joined by "|".
            string[] rows = Regex.Matches(File.ReadAllText(Path.Combine(dir, "xl", "worksheets", "sheet1.xml")), "<x:row.*?</x:row>").Cast<Match>()
                .Select(r => string.Join("|", Regex.Matches(r.Value, "<x:v>(.*?)</x:v>").Cast<Match>().Select(v => v.Groups[1].Value))).ToArray();
            // The header plus the six sales.
            Assert.Equal(7, rows.Length);
            Assert.StartsWith("ردیف|زمان|آی پی|شماره ترازو|نام کالا|قیمت واحد|مقدار|قیمت کل", rows[0]);
            // The LSG apple line: scale 1, unit price 3601, 0.5 kg, total 1800.5.
            Assert.Contains(rows, r => r.EndsWith(app.LsgIp + "|1|سیب|3601|0.5|1800.5|1|0|1"));
            File.Delete(file);
            int logs = app.Logs().Length;
            // Cancelling must write no file and add no log line.
            app.Answer<SaveFileDialog>(d => d.FileName = file, DialogResult.Cancel);
            app.Call("btnExportInvoiceToExcel_Click", null, EventArgs.Empty);
            Assert.False(File.Exists(file));
            Assert.Equal(logs, app.Logs().Length);
        }

        [Fact]
        public void BarcodeSearch_SplitsScaleAndReceipt_RefusesNonDigits()
        {
            // "25" + 3-digit scale + 9-digit receipt; otherwise 2-digit scale + 11-digit receipt + an unread digit.
            Barcode("25004000000123");
            Assert.Equal(new[] { app.PlusIp, app.PlusIp }, app.Column("LogsGridView", "LogIdentify"));
            // Splits into scale 01 and receipt 00000000001, leaving the final 9 unread, so it
            // finds the LSG invoice with apple and bread.
            Barcode("01000000000019");
            Assert.Equal(new[] { "سیب", "نان" }, app.Column("LogsGridView", "LogPLUName"));
            // A successful search clears the box for the next scan.
            Assert.Equal("", app.Ui(() => app.Field<TextBox>("txtBarcode").Text));
            app.AnswerMessageBox();
            // Thirteen digits fit neither layout.
            Barcode("2500400000012");
            Assert.Equal("فرمت بارکد صحیح نیست", app.MessageBoxText);
            // Handled set to true means the key is refused: letters and '-' are blocked, while
            // digits and backspace pass.
            Func<char, bool> refused = c =>
            {
                KeyPressEventArgs e = new KeyPressEventArgs(c);
                app.Call("txtBarcode_KeyPress", null, e);
                return e.Handled;
            };
            Assert.Equal(new[] { true, true, false, false }, new[] { 'a', '-', '7', '\b' }.Select(refused));
        }
    }
}
