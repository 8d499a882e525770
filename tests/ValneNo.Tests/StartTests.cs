using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ValneNo.Tests
{
    /// <summary>
    /// P1: the program's real start against the stand-ins: the SQL Server stand-in (started outside
    /// the test on 127.0.0.1:1433), an LSG scale simulator hosted here and an LS6 device file.
    /// </summary>
    public class StartTests
    {
        static T Field<T>(MainForm form, string name)
        {
            return (T)typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
        }

        static string[] Column(MainForm form, string grid, string column)
        {
            return (string[])form.Invoke(new Func<string[]>(() => Field<DataGridView>(form, grid).Rows.Cast<DataGridViewRow>()
                .Where(r => !r.IsNewRow).Select(r => Convert.ToString(r.Cells[column].Value)).ToArray()));
        }

        [Fact]
        public void Start_CreatesSchema_ShowsBothScalesOnline_FillsProducts()
        {
            string dir = Path.Combine(Path.GetTempPath(), "valneno-p1-" + Guid.NewGuid().ToString("N"));
            string devices = Path.Combine(dir, "devices");
            Directory.CreateDirectory(devices);
            Environment.SetEnvironmentVariable("SCALE_DEVICES", devices);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(dir, "xdg"));
            File.WriteAllText(Path.Combine(devices, "LSG_127.0.0.2_5002.txt"), "INF\tفروشگاه\tترازو یک\t1\tLSG V3.01\nINM\t00:1A:2B:3C:4D:02\nTMS\t50\t0\n");
            File.WriteAllText(Path.Combine(devices, "LS6_127.0.0.3_5003.txt"), "PLU|1|1001|خیار|380000|4|0|5\n");
            string cs = "Data Source=127.0.0.1,1433;Initial Catalog=P1_" + Guid.NewGuid().ToString("N") + ";User ID=sa;Password=sa;Connect Timeout=5";
            ValneNoetting.Default.ConnectionString = cs;
            ValneNoetting.Default.Save();
            ScaleSimulator.Simulator simulator = new ScaleSimulator.Simulator(devices);
            simulator.Start();
            try
            {
                // First start on a database that does not exist: it creates the database and schema.
                Thread first = new Thread(() => new MainForm().Dispose());
                first.SetApartmentState(ApartmentState.STA);
                first.Start();
                first.Join();
                PelroZa.PelroZa sql = new PelroZa.PelroZa(cs);
                Assert.Equal(0, sql.InsertScaleWithoutMac("127.0.0.2", "LSG", "ترازو یک", "فروشگاه", 1, "0", 5002, false, false, false, true));
                Assert.Equal(0, sql.InsertScaleWithMac("127.0.0.3", "LS6", "ترازو دو", "فروشگاه", 3, "0", 5003, false, false, false, true, "LS6-3"));
                Assert.Equal(0, sql.InsertSavePLUs(new List<CyveVel.PluItems>
                {
                    new CyveVel.PluItems { Group = "0", PluNo = 7, PluName = "سیب", UnitPrice = 120000, ItemCode = "1007", IndexBarcode = "" }
                }));

                // Second start: both scales connect and the product grid shows the stored product.
                MainForm main = null;
                ManualResetEventSlim up = new ManualResetEventSlim();
                Thread ui = new Thread(() =>
                {
                    MainForm form = new MainForm();
                    form.Shown += delegate { main = form; up.Set(); };
                    Application.Run(form);
                });
                ui.SetApartmentState(ApartmentState.STA);
                ui.Start();
                Assert.True(up.Wait(60000));
                string[] status = null;
                for (int i = 0; i < 300; i++)
                {
                    status = Column(main, "ScaleGridView", "Status");
                    if (status.Length == 2 && status.All(s => s == "آنلاین"))
                        break;
                    Thread.Sleep(100);
                }
                Assert.Equal(new[] { "آنلاین", "آنلاین" }, status);
                Assert.Equal(new[] { "سیب" }, Column(main, "ItemGridView", "PluName"));
                main.Invoke(new Action(main.Close));
                ui.Join();
            }
            finally
            {
                simulator.Stop();
            }
        }
    }
}
