/*
 * xUnit tests that drive the main form through the shared AppFixture. Each test picks a scale row
 * by its IP, queues answers for the dialogs or message boxes a handler will open, then invokes the
 * form's private click handler by name with app.Call. It then checks the log list, the
 * DORBEVIK_Scale rows, the grid cells and the files the scales keep. Answers must be queued before
 * the Call that opens the dialog. All tests in the class share one fixture, so a test that changes
 * a port or a scale file restores it before it ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using MiniExcelLibs;
using SibeDorbevik;
using Xunit;

namespace ValneNo.Tests
{
    /// <summary>Key export, scale settings, PLUS events, files to scales, delete-all.</summary>
    public class ScaleJobsTests : IClassFixture<AppFixture>
    {
        /// <summary>
        /// Used to reach the connectors' private fields, such as CheckLogs and ScaleConnected, by
        /// reflection.
        /// </summary>
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
        /// <summary>
        /// Text of CyveVel's code 0, which the LSG and PLUS success log lines end with; LS6 lines
        /// use TeldaVo's code 0 instead.
        /// </summary>
        static readonly string Ok = CyveVel.ErrorStrings.GetError(0);
        readonly AppFixture app;

        public ScaleJobsTests(AppFixture app)
        {
            this.app = app;
        }

        /// <summary>
        /// Array.IndexOf gives -1 for an IP not in the grid, including null.
        /// </summary>
        int Row(string ip)
        {
            return Array.IndexOf(app.Column("ScaleGridView", "IP"), ip);
        }

        object Cell(string ip, string column)
        {
            int row = Row(ip);
            // The row is found before entering the UI call; a -1 row makes the indexer throw
            // rather than return a blank.
            return app.Ui(() => app.Field<DataGridView>("ScaleGridView").Rows[row].Cells[column].Value);
        }

        /// <summary>
        /// With a null or unknown IP the row is -1, so this only clears the selection, leaving no
        /// scale selected.
        /// </summary>
        void Select(string ip)
        {
            int row = Row(ip);
            app.Ui(() =>
            {
                DataGridView grid = app.Field<DataGridView>("ScaleGridView");
                grid.ClearSelection();
                if (row >= 0)
                    grid.Rows[row].Selected = true;
            });
        }

        string WaitLog(string part, int from)
        {
            // Only lines after index `from` count, so lines from earlier steps or tests cannot
            // satisfy the wait; on timeout the failure message lists every log line.
            Assert.True(app.WaitFor(() => app.Logs().Skip(from).Any(l => l.Contains(part)), 40000), string.Join("\n", app.Logs()));
            // Returns the newest match, so a later retry's line wins over an earlier one.
            return app.Logs().Skip(from).Last(l => l.Contains(part));
        }

        /// <summary>
        /// With refused set, a message-box answer is queued as well, so the refusal box the handler
        /// shows is dismissed instead of blocking.
        /// </summary>
        void ChangeScale(string ip, Action<ChangeScale> fill, bool refused = false)
        {
            Select(ip);
            app.Answer(fill);
            if (refused)
                app.AnswerMessageBox();
            app.Call("btnChangeScale_Click", null, EventArgs.Empty);
        }

        [Fact]
        public void ExportKeyPage_EmptyPageAndOneKey()
        {
            // Returns each exported row with its cells joined by "|"; MiniExcel's Query without a
            // header row puts the header line first.
            Func<string, string[]> export = name =>
            {
                string file = Path.Combine(app.Dir, name + ".xlsx");
                app.Answer<SaveFileDialog>(d => d.FileName = file);
                app.Call("btnExportExcelKey_Click", null, EventArgs.Empty);
                return MiniExcel.Query(file).Cast<IDictionary<string, object>>().Select(r => string.Join("|", r.Values)).ToArray();
            };
            app.Ui(() => app.Field<TabControl>("MainTabControl").SelectedTab = app.Field<TabPage>("KeysPage"));
            Assert.Equal(new[] { "گروه|شماره کالا|شماره کلید|شماره صفحه" }, export("empty"));
            // A key typed into page 1 as a person would (Mono's bound grid first commits an empty row); the placeholder stays out.
            app.Ui(() =>
            {
                DataGridView grid = app.Field<DataGridView>("KeyGridView1");
                foreach (string[] cell in new[] { new[] { "KeyClassCode", "0" }, new[] { "KeyPluNo", "7" }, new[] { "KeyNo", "3" }, new[] { "PageNo", "0" } })
                {
                    // Only the first cell goes into the new row, which commits it; the other cells
                    // are written to that committed row at NewRowIndex - 1.
                    grid.CurrentCell = grid.Rows[cell[0] == "KeyClassCode" ? grid.NewRowIndex : grid.NewRowIndex - 1].Cells[cell[0]];
                    grid.BeginEdit(true);
                    grid.EditingControl.Text = cell[1];
                    grid.EndEdit();
                }
                // Leaving the grid commits the last edit before the export reads the page.
                grid.CurrentCell = null;
            });
            // The key row comes after the header, so Last picks it: class 0, item 7, key 3, page
            // 0.
            Assert.Equal("0|7|3|0", export("one").Last());
            Assert.EndsWith("ذخیره کلیدهای سریع در فایل اکسل | موفق", app.LastLog());
            int logs = app.Logs().Length;
            app.Answer<SaveFileDialog>(d => d.FileName = Path.Combine(app.Dir, "none.xlsx"), DialogResult.Cancel);
            app.Call("btnExportExcelKey_Click", null, EventArgs.Empty);
            // A cancelled save dialog exports nothing and adds no log line.
            Assert.Equal(logs, app.Logs().Length);
        }

        [Fact]
        public void ChangeScale_SavesRow_SwitchesSalesDownload_RefusesBadPortAndNumber()
        {
            // Runs the same checks once for each scale family, LSG and LS6.
            foreach (string ip in new[] { app.LsgIp, app.Ls6Ip })
            {
                // Single asserts that the fixture holds exactly one connector of each family.
                object scale = app.Ui(() => ip == app.LsgIp ? (object)app.Field<List<CyveVel.ScaleConnector>>("Scales").Single()
                    : app.Field<List<TeldaVo.ScaleConnector>>("AclasScales").Single());
                // The connector's private CheckLogs timer is running while automatic invoice
                // download is on.
                Func<bool> polling = () => ((System.Timers.Timer)scale.GetType().GetField("CheckLogs", Any).GetValue(scale)).Enabled;
                string ok = ip == app.LsgIp ? Ok : TeldaVo.ErrorStrings.GetError(0);
                int before = app.Logs().Length;
                ChangeScale(ip, d => { d.AutoGetInvoice.Checked = true; d.txtDeviceName.Text = "ترازو نو"; });
                Assert.EndsWith(ip + " | شروع دریافت خودکار فاکتور | " + ok, WaitLog("شروع دریافت", before));
                Assert.True(polling());
                Assert.Equal(true, app.Scalar("select AutoGetInvoice from DORBEVIK_Scale where ScaleIP = @p0", ip));
                // A port changed along with the switch: the connector is the one started on the old port.
                ChangeScale(ip, d => { d.AutoGetInvoice.Checked = false; d.numPort.Value++; });
                Assert.EndsWith(ip + " | توقف دریافت خودکار فاکتور | " + ok, WaitLog("توقف دریافت", before));
                Assert.False(polling());
                Assert.Equal(new object[] { "ترازو نو", false }, app.Query("select DeviceName, AutoGetInvoice from DORBEVIK_Scale where ScaleIP = @p0", ip).Rows[0].ItemArray);
                Assert.Equal(new object[] { "ترازو نو", false }, new[] { Cell(ip, "DeviceName"), Cell(ip, "AutoGetInvoice") });
                // Puts back the port the previous step raised, so later tests reach the scale on
                // its original port.
                ChangeScale(ip, d => d.numPort.Value--);
            }
            Assert.Equal("LS6-3", app.Scalar("select Mac from DORBEVIK_Scale where ScaleIP = @p0", app.Ls6Ip));
            // Port 0 and scale number 100 are each refused, and the message box shows the reason.
            foreach (var bad in new[] { Tuple.Create<Action<ChangeScale>, string>(d => d.numPort.Value = 0, "پورت نامعتبر"), Tuple.Create<Action<ChangeScale>, string>(d => d.numID.Value = 100, "شماره ترازو نامعتبر") })
            {
                ChangeScale(app.LsgIp, bad.Item1, true);
                Assert.Equal(bad.Item2, app.MessageBoxText);
            }
            // Neither refused change reached the database: the port and ScaleID 1 are still
            // stored.
            Assert.Equal(new object[] { app.LsgPort, 1 }, app.Query("select Port, ScaleID from DORBEVIK_Scale where ScaleIP = @p0", app.LsgIp).Rows[0].ItemArray);
        }

        [Fact]
        public void PlusScale_DropsAndReconnects_GetsItsProducts_ReportsMessages()
        {
            string file = app.ScaleFile("PLUS");
            // Turning on automatic item sending lets the reconnect below push the products.
            ChangeScale(app.PlusIp, d => d.AutoSendItems.Checked = true);
            int before = app.Logs().Length;
            // Moving the scale's file away makes the scale unreachable, so the grid and the
            // database show it offline.
            File.Move(file, file + ".off");
            Assert.True(app.WaitFor(() => (string)Cell(app.PlusIp, "Status") == "آفلاین"));
            Assert.Equal("Offline", app.Scalar("select Status from DORBEVIK_Scale where ScaleIP = @p0", app.PlusIp));
            WaitLog(app.PlusIp + " | اتصال مجدد به ترازو | در انتظار", before);
            File.Move(file + ".off", file);
            Assert.EndsWith(app.PlusIp + " | بروزرسانی کالاها | " + Ok, WaitLog("بروزرسانی کالاها", before));
            Assert.Equal("آنلاین", Cell(app.PlusIp, "Status"));
            Assert.Contains("PLU 7|سیب|1007|", File.ReadAllText(file));
            // LastSendItem is stored as the newest LastUpdate of the class-0 items that were sent.
            Assert.Equal(app.Scalar("select max(LastUpdate) from DORBEVIK_ViewPlu where ItemClassCode = '0'").ToString(),
                app.Scalar("select LastSendItem from DORBEVIK_Scale where ScaleIP = @p0", app.PlusIp));
            // Once the send completes, no PLUS scale is left in the busy list.
            Assert.Empty(app.Ui(() => app.Field<List<SibeDorbevik_Device>>("PlusBusyScales")));
            ChangeScale(app.PlusIp, d => d.AutoSendItems.Checked = false);
            string[] lines = File.ReadAllLines(file);
            // A malformed line in the scale's file comes back as a service message that names it;
            // the file is rewritten afterwards.
            File.AppendAllText(file, "BAD\n");
            Assert.Contains("bad line 'BAD'", WaitLog("سرویس | پیغام | ", before));
            File.WriteAllLines(file, lines);
        }

        [Fact]
        public void PlusScaleInfo_OnConnect_UpdatesRowAndDatabase()
        {
            // The fixture's row holds "ترازو پلاس", 14 and "فروشگاه"; the scale's file End1, ScaleID 4 and Markat.
            Assert.True(app.WaitFor(() => (string)Cell(app.PlusIp, "DeviceName") == "با تشکر"));
            Assert.Equal(new object[] { 4, "بازار" }, new[] { Cell(app.PlusIp, "DeviceNo"), Cell(app.PlusIp, "StorName") });
            // The database is polled as well, since it may be updated after the grid.
            Assert.True(app.WaitFor(() => app.Query("select DeviceName, StoreName, ScaleID from DORBEVIK_Scale where ScaleIP = @p0", app.PlusIp)
                .Rows[0].ItemArray.SequenceEqual(new object[] { "با تشکر", "بازار", 4 })));
        }

        [Fact]
        public void PlusUser_ShownInForm_WrittenBackOnOk()
        {
            string file = app.ScaleFile("PLUS");
            File.AppendAllText(file, "USER ali|1234|1|1|0|1|0|1|0|1\n");
            Select(app.LsgIp);
            int before = app.Logs().Length;
            // With the LSG scale selected, the PLUS user button refuses and only logs.
            app.Call("btnUserPlus_Click", null, EventArgs.Empty);
            Assert.EndsWith("نرم افزار | ابتدا یک ترازو انتخاب کنید | ناموفق", WaitLog("ابتدا یک ترازو", before));
            Select(app.PlusIp);
            string shown = null;
            // The ready check waits until the form has loaded the user from the scale before
            // reading it.
            app.Answer<EditUserPlus>(form =>
            {
                shown = string.Join("|", form.txtPass.Text, form.EnabelUser.Checked, form.AccessSetting.Checked, form.AccessMemory.Checked, form.AccessNetwork.Checked,
                    form.AccessPluSet.Checked, form.AccessPrinter.Checked, form.AccessReport.Checked, form.AccessUserSetting.Checked);
                form.txtPass.Text = "99";
            }, ready: form => form.txtUserName.Text == "ali");
            app.Call("btnUserPlus_Click", null, EventArgs.Empty);
            // The password and the eight flags after it in the USER line, each 1 shown as True and
            // 0 as False.
            Assert.Equal("1234|True|True|False|True|False|True|False|True", shown);
            Assert.EndsWith(app.PlusIp + " | بروزرسانی تنظیمات کاربر ترازو | " + Ok, WaitLog("تنظیمات کاربر", before));
            // Only the password changed; the flags are written back as read.
            Assert.Contains("USER ali|99|1|1|0|1|0|1|0|1", File.ReadAllLines(file));
        }

        [Fact]
        public void PlusFirmware_ProgressAndConfirmation_WrongHeaderRefused()
        {
            string bin = Path.Combine(app.Dir, "firmware.bin");
            // A 5000-byte image, zero except bytes 3 and 7.
            byte[] data = new byte[5000];
            data[3] = 32;
            data[7] = 8;
            File.WriteAllBytes(bin, data);
            ProgressBar bar = app.Field<ProgressBar>("TaskProgressBar");
            Select(app.PlusIp);
            int before = app.Logs().Length;
            app.Answer<OpenFileDialog>(d => d.FileName = bin);
            // The bar is read in the same UI call as the click, so it is seen before the send can
            // finish and hide it.
            Assert.True(app.Ui(() => { app.Call("btnSendFile_Click", null, EventArgs.Empty); return bar.Visible; }));
            Assert.EndsWith(app.PlusIp + " | آپدیت ترازو | " + Ok, WaitLog("آپدیت ترازو", before));
            // After the update the bar is hidden and reset, and the PlusScaleUpdate flag is
            // cleared.
            Assert.True(app.WaitFor(() => app.Ui(() => !bar.Visible && bar.Value == 0 && !app.Field<bool>("PlusScaleUpdate"))));
            // Only byte 7 changes, and that alone is enough for the file to be refused.
            data[7] = 9;
            File.WriteAllBytes(bin, data);
            before = app.Logs().Length;
            app.Answer<OpenFileDialog>(d => d.FileName = bin);
            app.AnswerMessageBox();
            app.Call("btnSendFile_Click", null, EventArgs.Empty);
            Assert.Equal("فایل انتخاب شده معتبر نیست", app.MessageBoxText);
            // Gives any background work half a second to log; none may appear.
            Thread.Sleep(500);
            Assert.Equal(before, app.Logs().Length);
        }

        [Fact]
        public void SendFile_TmsToLsg_LabelFormatToLs6_NoScaleSelected()
        {
            string tms = Path.Combine(app.Dir, "spec.TMS"), tbl = Path.Combine(app.Dir, "label.tbl");
            // Tab-separated lines; the middle line must reach the LSG scale's file.
            File.WriteAllLines(tms, new[] { "DWL\tTMS", "TMS\t51\t7", "END\tTMS" });
            File.WriteAllBytes(tbl, new byte[] { 1, 2, 3, 4 });
            int before = app.Logs().Length;
            Select(app.LsgIp);
            app.Answer<OpenFileDialog>(d => d.FileName = tms);
            app.Call("btnSendFile_Click", null, EventArgs.Empty);
            Assert.EndsWith(app.LsgIp + " | ارسال فایل | " + Ok, WaitLog(app.LsgIp + " | ارسال فایل", before));
            Assert.Contains("TMS\t51\t7", File.ReadAllLines(app.ScaleFile("LSG")));
            Select(app.Ls6Ip);
            app.Answer<OpenFileDialog>(d => d.FileName = tbl);
            app.Answer<SelectLabelNo>(d => d.LabelNo.Value = 3);
            app.Call("btnSendFile_Click", null, EventArgs.Empty);
            Assert.EndsWith(app.Ls6Ip + " | ارسال فایل | " + TeldaVo.ErrorStrings.GetError(0), WaitLog(app.Ls6Ip + " | ارسال فایل", before));
            // The label bytes are stored as Base64: 1, 2, 3, 4 gives AQIDBA==.
            Assert.Contains("LABEL|3|AQIDBA==", File.ReadAllLines(app.ScaleFile("LS6")));
            Select(null);
            app.Call("btnSendFile_Click", null, EventArgs.Empty);
            Assert.EndsWith("ابتدا یک ترازو انتخاب کنید | ناموفق", app.LastLog());
        }

        [Fact]
        public void RightClickLsg_DeletesAllProducts_OnlyWhenOnline()
        {
            string file = app.ScaleFile("LSG");
            File.AppendAllText(file, "PLU\t7\tسیب\n");
            int row = Row(app.LsgIp);
            // The status cell of the LSG row, set directly to make the scale look offline or
            // online.
            DataGridViewCell status = app.Ui(() => app.Field<DataGridView>("ScaleGridView").Rows[row].Cells["Status"]);
            Action rightClick = () =>
            {
                app.AnswerMessageBox();
                app.Call("ScaleGridView_CellMouseClick", app.Field<DataGridView>("ScaleGridView"),
                    new DataGridViewCellMouseEventArgs(0, row, 5, 5, new MouseEventArgs(MouseButtons.Right, 1, 5, 5, 0)));
            };
            // Another scale is selected: the right-clicked row is the one acted on.
            Select(app.PlusIp);
            // The status is read from the grid, so an offline cell refuses the delete without
            // contacting the scale.
            app.Ui(() => status.Value = "آفلاین");
            rightClick();
            Assert.EndsWith(app.LsgIp + " | ترازو آفلاین است | ناموفق", app.LastLog());
            Assert.Contains("PLU\t7\tسیب", File.ReadAllLines(file));
            app.Ui(() => status.Value = "آنلاین");
            // DeleteAllPlu does not check its send, which the connector's status probe can hold: a
            // person who still sees the products on the scale clicks again.
            for (int attempt = 1; attempt == 1 || attempt <= 3 && File.ReadAllLines(file).Any(l => l.StartsWith("PLU")); attempt++)
            {
                int before = app.Logs().Length;
                rightClick();
                Assert.EndsWith(app.LsgIp + " | حذف تمام کالاها | " + Ok, WaitLog("حذف تمام کالاها", before));
            }
            Assert.DoesNotContain(File.ReadAllLines(file), l => l.StartsWith("PLU"));
            // A second click while the first delete runs meets a busy scale, and is logged so.
            int from = app.Logs().Length;
            rightClick();
            rightClick();
            WaitLog("حذف تمام کالاها | " + Ok, from);
            // Error code 4's text marks the click that found the scale busy.
            Assert.Contains(app.LsgIp + " | حذف تمام کالاها | " + CyveVel.ErrorStrings.GetError(4), app.Logs().Skip(from));
        }
    }
}
