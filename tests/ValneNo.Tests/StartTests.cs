/*
 * Checks what the program does when started by AppFixture, and how it reacts when its database is
 * lost or unreachable. StartTests reads the grids and logs after the fixture's starts.
 * DatabaseWatchTests replaces the form's Restart action with one that records the state and closes
 * the window. It then runs the connection check, first with the working database and then with a
 * catalog that does not exist. Each change to the connection string is undone in a finally block,
 * so later tests see the original.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ValneNo.Tests
{
    /// <summary>
    /// The program's real start against the stand-ins (the SQL Server stand-in, started outside
    /// the test on 127.0.0.1:1433, and the three scale families); AppFixture does both starts.
    /// </summary>
    public class StartTests : IClassFixture<AppFixture>
    {
        readonly AppFixture app;

        public StartTests(AppFixture app)
        {
            this.app = app;
        }

        [Fact]
        public void Start_CreatesSchema_ShowsScalesOnline_FillsProducts()
        {
            // The first start made the schema the scale rows were stored in; the second shows them online.
            Assert.Equal(new[] { app.LsgIp, app.Ls6Ip, app.PlusIp }, app.Column("ScaleGridView", "IP"));
            Assert.Equal(new[] { "آنلاین", "آنلاین", "آنلاین" }, app.Column("ScaleGridView", "Status"));
            Assert.Equal(new[] { "سیب" }, app.Column("ItemGridView", "PluName"));
            // Exactly one successful connect log line per scale.
            Assert.Equal(3, app.Logs().Count(l => l.EndsWith("اتصال به ترازو | موفق")));
        }
    }

    /// <summary>The database watch, in a window of its own, as its restart ends the window.</summary>
    public class DatabaseWatchTests : IClassFixture<AppFixture>
    {
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
        readonly AppFixture app;

        public DatabaseWatchTests(AppFixture app)
        {
            this.app = app;
        }

        [Fact]
        public void DatabaseWatch_RestartsOnlyWhenTheDatabaseIsLost_DisconnectsTheScales()
        {
            string restarted = null;
            bool timerOn = true;
            System.Windows.Forms.Timer timer = app.Field<System.Windows.Forms.Timer>("CheckSQLConnection");
            // Application.Restart ends the window through Application.Exit, then starts a new process (left out here).
            app.Ui(() => typeof(MainForm).GetField("Restart", Any).SetValue(app.Form, new Action(() =>
            {
                restarted = app.LastLog();
                timerOn = timer.Enabled;
                Application.Exit();
            })));
            // With the working database, the check must neither restart nor stop the timer.
            app.Call("CheckSQLConnection_Tick", null, EventArgs.Empty);
            Thread.Sleep(1500);
            Assert.Null(restarted);
            Assert.True(app.Ui(() => timer.Enabled));
            List<CyveVel.ScaleConnector> scales = app.Field<List<CyveVel.ScaleConnector>>("Scales");
            // Reads the connector's private ScaleConnected flag.
            Func<CyveVel.ScaleConnector, bool> connected = s => (bool)typeof(CyveVel.ScaleConnector).GetField("ScaleConnected", Any).GetValue(s);
            Assert.True(scales.Count == 1 && connected(scales[0]));
            string cs = ValneNoetting.Default.ConnectionString;
            try
            {
                // A fresh GUID in the catalog name gives a database that does not exist.
                ValneNoetting.Default.ConnectionString = new SqlConnectionStringBuilder(cs) { InitialCatalog = "Lost" + Guid.NewGuid().ToString("N") }.ConnectionString;
                app.Call("CheckSQLConnection_Tick", null, EventArgs.Empty);
                Assert.True(app.WaitFor(() => !app.Running));
            }
            finally
            {
                ValneNoetting.Default.ConnectionString = cs;
            }
            Assert.EndsWith("قطع ارتباط با پایگاه داده، اجرای دوباره برنامه | ناموفق", restarted);
            // The watch timer was already stopped when Restart ran.
            Assert.False(timerOn);
            // The scale connector was disconnected as part of the restart.
            Assert.False(connected(scales[0]));
        }

        [Fact]
        public void DatabaseDown_StartLogsTheCreationFailed()
        {
            string cs = ValneNoetting.Default.ConnectionString;
            string[] logs = null;
            // SqlClient reads "host,port", so this points the start at port 1 on the local host.
            ValneNoetting.Default.ConnectionString = new SqlConnectionStringBuilder(cs) { DataSource = "127.0.0.1,1" }.ConnectionString;
            try
            {
                // A second MainForm built on its own STA thread, as Windows Forms controls need;
                // the using block disposes it once the message list is read.
                Thread start = new Thread(() =>
                {
                    using (MainForm form = new MainForm())
                        logs = ((ListView)typeof(MainForm).GetField("lstMessages", Any).GetValue(form)).Items.Cast<ListViewItem>()
                            .Select(i => i.SubItems[1].Text + " | " + i.SubItems[2].Text + " | " + i.SubItems[3].Text).ToArray();
                });
                start.SetApartmentState(ApartmentState.STA);
                start.Start();
                start.Join();
            }
            finally
            {
                ValneNoetting.Default.ConnectionString = cs;
            }
            // The database-creation log line ends with PelroZa's result text for code 1.
            Assert.Contains(logs, l => l.StartsWith("نرم افزار | ایجاد پایگاه داده ") && l.EndsWith(PelroZa.Result.GetResult(1)));
        }
    }
}
