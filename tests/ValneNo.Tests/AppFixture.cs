/*
 * Runs the real ValneNo MainForm against a fresh database and a scale simulator, and lets tests
 * drive it from their own thread. The constructor points the settings, SCALE_DEVICES and the
 * desktop folder at temporary folders, and writes one device file for each of three scale models.
 * It runs MainForm once so the schema exists, inserts three scale rows and one product, then runs
 * a second MainForm on an STA thread and waits for every scale to show online. Ui moves work onto
 * that thread and rethrows its errors. Answer and AnswerMessageBox queue handlers that a 100 ms
 * timer on the UI thread applies, in order, to the dialogs that open. Dispose closes the window,
 * stops the simulator and deletes the folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Settings (ValneNoetting.Default) and SCALE_DEVICES are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValneNo.Tests
{
    /// <summary>The real MainForm on an STA thread: fresh database, LSG/LS6/PLUS rows online, one product.</summary>
    public class AppFixture : IDisposable
    {
        /// <summary>
        /// Static, so every fixture in the process shares one data folder.
        /// </summary>
        static readonly string Xdg = Path.Combine(Path.GetTempPath(), "valneno-xdg-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Reaches MainForm's and Mono's private members through reflection.
        /// </summary>
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
        public readonly string Dir, Devices, Cs, LsgIp, Ls6Ip, PlusIp;
        /// <summary>
        /// Only the LSG port is random; the LS6 and PLUS files are kept apart by their addresses.
        /// </summary>
        public readonly int LsgPort, Ls6Port = 5003, PlusPort = 5004;
        public readonly ScaleSimulator.Simulator Simulator;
        public MainForm Form { get; private set; }
        public string MessageBoxText { get; private set; }
        /// <summary>
        /// Each handler gets an open form and returns the action to run on it, or null when that
        /// form is not its dialog.
        /// </summary>
        readonly ConcurrentQueue<Func<Form, Action>> answers = new ConcurrentQueue<Func<Form, Action>>();
        readonly Thread ui;
        /// <summary>
        /// Set by a failed fill on the UI thread, then thrown by the next Ui call.
        /// </summary>
        Exception answerError;

        public AppFixture() : this(false)
        {
        }

        /// <summary>
        /// autoGetInvoice goes into all three scale rows.
        /// </summary>
        protected AppFixture(bool autoGetInvoice)
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Xdg);
            Dir = Path.Combine(Path.GetTempPath(), "valneno-" + Guid.NewGuid().ToString("N"));
            Devices = Path.Combine(Dir, "devices");
            Directory.CreateDirectory(Devices);
            Environment.SetEnvironmentVariable("SCALE_DEVICES", Devices);
            // Mono's file dialogs fall back to the desktop folder and complain when it is missing.
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Dir);
            Random random = new Random();
            // Three consecutive loopback addresses from one base of 10 to 249, so the third one
            // stays at 251 or below.
            int x = random.Next(10, 250);
            LsgIp = "127.0.0." + x;
            Ls6Ip = "127.0.0." + (x + 1);
            PlusIp = "127.0.0." + (x + 2);
            LsgPort = random.Next(20000, 40000);
            File.WriteAllText(ScaleFile("LSG"), "INF\tفروشگاه\tترازو یک\t1\tLSG V3.01\nINM\t00:1A:2B:3C:4D:02\nTMS\t50\t0\n");
            File.WriteAllText(ScaleFile("LS6"), "PLU|1|1001|خیار|380000|4|0|5\n");
            // The PLUS scale's own name (End1), number and store differ from its row's until it connects.
            File.WriteAllText(ScaleFile("PLUS"), "ID PLUS-4\nPARAM ScaleID=4\nPARAM Markat=بازار\nPARAM End1=با تشکر\n");
            Cs = "Data Source=127.0.0.1,1433;Initial Catalog=T" + Guid.NewGuid().ToString("N") + ";User ID=sa;Password=sa;Connect Timeout=5";
            // Reset removes what earlier fixtures saved, and this fixture's connection string is
            // saved before any MainForm reads it.
            ValneNoetting.Default.Reset();
            ValneNoetting.Default.ConnectionString = Cs;
            ValneNoetting.Default.Save();
            // The device files are written before the simulator starts serving the folder.
            Simulator = new ScaleSimulator.Simulator(Devices);
            Simulator.Start();
            // The first start creates the database and its schema; the second runs until Dispose.
            Thread first = new Thread(() => new MainForm().Dispose());
            first.SetApartmentState(ApartmentState.STA);
            first.Start();
            // Joining before the inserts means the schema exists when PelroZa writes to it.
            first.Join();
            PelroZa.PelroZa sql = new PelroZa.PelroZa(Cs);
            // Each insert returns 0 on success. The last one saves product 7 in group 0.
            Assert.Equal(new[] { 0, 0, 0, 0 }, new[]
            {
                sql.InsertScaleWithoutMac(LsgIp, "LSG", "ترازو یک", "فروشگاه", 1, "0", LsgPort, false, autoGetInvoice, false, true),
                sql.InsertScaleWithMac(Ls6Ip, "LS6", "ترازو دو", "فروشگاه", 3, "0", Ls6Port, false, autoGetInvoice, false, true, "LS6-3"),
                sql.InsertScaleWithMac(PlusIp, "PLUS", "ترازو پلاس", "فروشگاه", 14, "0", PlusPort, false, autoGetInvoice, false, true, "PLUS-4"),
                sql.InsertSavePLUs(new List<CyveVel.PluItems> { new CyveVel.PluItems { Group = "0", PluNo = 7, PluName = "سیب", UnitPrice = 120000, ItemCode = "1007", IndexBarcode = "" } })
            });
            ManualResetEventSlim up = new ManualResetEventSlim();
            ui = new Thread(() =>
            {
                Form = new MainForm();
                // A Windows Forms timer ticks on the UI thread, so AnswerDialog sees open dialogs
                // without marshalling.
                System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
                timer.Tick += AnswerDialog;
                timer.Start();
                Form.Shown += delegate { up.Set(); };
                // Application.Run blocks until the form closes, so this thread lives as long as
                // the window does.
                Application.Run(Form);
            }) { IsBackground = true };
            // Setting IsBackground above keeps a hung window from holding the test process open.
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            // Waits up to 60 seconds for the first show, then up to 60 more until every Status
            // cell reads the online text.
            Assert.True(up.Wait(60000) && WaitFor(() => Column("ScaleGridView", "Status").All(s => s == "آنلاین"), 60000), "scales not online");
            // The info the program asks a connecting PLUS scale for comes in before a test asks it for its parameters.
            WaitFor(() => Logs().Any(l => l.StartsWith(PlusIp + " | دریافت اطلاعات ترازو")), 10000);
        }

        public void Dispose()
        {
            // The form is closed through the UI thread only while its loop still runs; Join then
            // waits up to 30 seconds for Application.Run to return.
            if (ui.IsAlive)
                Ui(() => Form.Close());
            ui.Join(30000);
            Simulator.Stop();
            Directory.Delete(Dir, true);
        }

        /// <summary>False once the window's message loop has ended.</summary>
        public bool Running
        {
            get { return ui.IsAlive; }
        }

        /// <summary>Runs f on the UI thread; throws its exception, a failed Answer fill, or names unanswered dialogs.</summary>
        public T Ui<T>(Func<T> f)
        {
            // On the UI thread, f runs directly, so a Ui call made from a handler does not wait on
            // itself.
            if (!Form.InvokeRequired)
                return f();
            T result = default(T);
            Exception error = null;
            ManualResetEventSlim done = new ManualResetEventSlim();
            Form.BeginInvoke(new Action(() =>
            {
                try
                {
                    result = f();
                }
                catch (Exception ex)
                {
                    // Handlers invoked through Call throw TargetInvocationException, so the inner
                    // exception is kept so tests see the real error.
                    error = ex is TargetInvocationException ? ex.InnerException : ex;
                }
                done.Set();
            }));
            // After 60 seconds, the error lists every other open form by type and, where it has
            // one, its private message box text.
            if (!done.Wait(60000))
                error = new TimeoutException("unanswered: " + string.Join("; ", Application.OpenForms.Cast<Form>().Where(d => d != Form)
                    .Select(d => d.GetType().Name + " " + d.GetType().GetField("msgbox_text", Any)?.GetValue(d))));
            // A fill error from Answer takes precedence and is cleared, so it is thrown once.
            error = answerError ?? error;
            answerError = null;
            if (error != null)
                ExceptionDispatchInfo.Capture(error).Throw();
            return result;
        }

        public void Ui(Action a)
        {
            Ui(() => { a(); return 0; });
        }

        /// <summary>The devices-folder file of the LSG, LS6 or PLUS scale.</summary>
        public string ScaleFile(string model)
        {
            // Any model other than LSG or LS6 is taken as PLUS.
            string ip = model == "LSG" ? LsgIp : model == "LS6" ? Ls6Ip : PlusIp;
            int port = model == "LSG" ? LsgPort : model == "LS6" ? Ls6Port : PlusPort;
            return Path.Combine(Devices, model + "_" + ip + "_" + port + ".txt");
        }

        public T Field<T>(string name)
        {
            // Reads a MainForm field by reflection on the calling thread; callers that need the UI
            // thread wrap it in Ui.
            return (T)typeof(MainForm).GetField(name, Any).GetValue(Form);
        }

        public void Call(string handler, params object[] args)
        {
            Ui(() => typeof(MainForm).GetMethod(handler, Any).Invoke(Form, args));
        }

        /// <summary>The next dialog T (a Form, file or print dialog) to show gets filled, once ready, then its OK/Cancel clicked.</summary>
        public void Answer<T>(Action<T> fill, DialogResult result = DialogResult.OK, Func<T, bool> ready = null) where T : class
        {
            answers.Enqueue(d =>
            {
                // A form counts as the target when it is a T, or when its private owner field
                // holds one, as with file and print dialogs.
                T target = d as T ?? d.GetType().GetField("owner", Any)?.GetValue(d) as T;
                // Null while the form is not the target or ready returns false, so the handler
                // stays queued for a later tick.
                return target == null || ready != null && !ready(target) ? null : (Action)(() =>
                {
                    try
                    {
                        fill(target);
                    }
                    catch (Exception ex)
                    {
                        answerError = ex;
                        // A failing fill cancels the dialog instead of leaving it open, and the
                        // error comes out at the next Ui call.
                        result = DialogResult.Cancel;
                    }
                    FileDialog file = target as FileDialog;
                    if (file != null)
                    {
                        // Mono checks the folder the dialog shows, which may be gone: show the file's own.
                        object view = typeof(FileDialog).GetField("mwfFileView", Any).GetValue(file);
                        // Points the file view at the folder of the chosen file and puts the name
                        // in the name box, so OK accepts that path.
                        view.GetType().GetMethod("ChangeDirectory", Any, null, new[] { typeof(object), typeof(string) }, null)
                            .Invoke(view, new object[] { null, Path.GetDirectoryName(Path.GetFullPath(file.FileName)) });
                        ((ComboBox)typeof(FileDialog).GetField("fileNameComboBox", Any).GetValue(file)).Text = file.FileName;
                    }
                    // Clicking the dialog's own Accept or Cancel button runs its click handlers; a
                    // dialog without one gets DialogResult set directly.
                    IButtonControl button = result == DialogResult.OK ? d.AcceptButton : result == DialogResult.Cancel ? d.CancelButton : null;
                    if (button != null)
                        button.PerformClick();
                    else
                        d.DialogResult = result;
                });
            });
        }

        public void AnswerMessageBox(DialogResult result = DialogResult.OK)
        {
            answers.Enqueue(d => d.GetType().Name != "MessageBoxForm" ? null : (Action)(() =>
            {
                // Keeps the box's text so tests can check which message appeared.
                MessageBoxText = (string)d.GetType().GetField("msgbox_text", Any).GetValue(d);
                d.DialogResult = result;
            }));
        }

        void AnswerDialog(object sender, EventArgs e)
        {
            Func<Form, Action> answer;
            // Only the queue's head is tried, against visible forms, and the last match in
            // OpenForms order is used.
            Action act = answers.TryPeek(out answer) ? Application.OpenForms.Cast<Form>().Where(d => d.Visible).Select(answer).LastOrDefault(a => a != null) : null;
            // Run after this tick: Mono does not tick a timer again while its Tick runs, and dialogs nest.
            if (act != null && answers.TryDequeue(out answer))
                Form.BeginInvoke(act);
        }

        public bool WaitFor(Func<bool> cond, int ms = 30000)
        {
            // Polls every 50 ms, returning true as soon as cond holds and false once ms have
            // passed.
            for (DateTime end = DateTime.Now.AddMilliseconds(ms); !cond(); Thread.Sleep(50))
                if (DateTime.Now > end)
                    return false;
            return true;
        }

        public string[] Column(string grid, string column)
        {
            // Skips the grid's new-row placeholder; Convert.ToString turns null cells into empty
            // strings.
            return Ui(() => Field<DataGridView>(grid).Rows.Cast<DataGridViewRow>()
                .Where(r => !r.IsNewRow).Select(r => Convert.ToString(r.Cells[column].Value)).ToArray());
        }

        /// <summary>args are @p0, @p1, ...</summary>
        public DataTable Query(string sql, params object[] args)
        {
            using (SqlCommand com = new SqlCommand(sql, new SqlConnection(Cs)))
            {
                for (int i = 0; i < args.Length; i++)
                    com.Parameters.AddWithValue("@p" + i, args[i]);
                DataTable table = new DataTable();
                // Fill opens and closes the connection itself.
                new SqlDataAdapter(com).Fill(table);
                return table;
            }
        }

        public object Scalar(string sql, params object[] args)
        {
            // The first cell of the first row; an empty result throws.
            return Query(sql, args).Rows[0][0];
        }

        /// <summary>The lines of lstMessages (CreateLog) as "source | action | result".</summary>
        public string[] Logs()
        {
            // Sub-item 0 is left out; sub-items 1 to 3 form each line.
            return Ui(() => Field<ListView>("lstMessages").Items.Cast<ListViewItem>()
                .Select(i => i.SubItems[1].Text + " | " + i.SubItems[2].Text + " | " + i.SubItems[3].Text).ToArray());
        }

        public string LastLog()
        {
            // Null when nothing has been logged yet.
            return Logs().LastOrDefault();
        }
    }
}
