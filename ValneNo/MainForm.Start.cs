using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using SibeDorbevik;
using Excel = Microsoft.Office.Interop.Excel;

namespace ValneNo
{
    public partial class MainForm : Form
    {
        /// <summary>Connected LSG/TSG scales.</summary>
        private List<CyveVel.ScaleConnector> Scales = new List<CyveVel.ScaleConnector>();
        /// <summary>Connected LS6 scales.</summary>
        private List<TeldaVo.ScaleConnector> AclasScales = new List<TeldaVo.ScaleConnector>();
        /// <summary>Every PLUS device the server reports connected.</summary>
        private List<SibeDorbevik_Device> PlusScales = new List<SibeDorbevik_Device>();
        /// <summary>PLUS devices connected from a scale row (start or reconnect).</summary>
        private List<SibeDorbevik_Device> PlusOnlineScales = new List<SibeDorbevik_Device>();
        private List<SibeDorbevik_Device> PlusBusyScales = new List<SibeDorbevik_Device>();
        /// <summary>Set when the start has connected every scale; from then on a dropped PLUS scale is reconnected.</summary>
        private bool AutoCheckStatusPlusDone = false;
        /// <summary>True while a PLUS firmware update runs.</summary>
        private bool PlusScaleUpdate = false;
        /// <summary>What the next PLUS parameter reply is read as.</summary>
        private GetParameterType GetParameterType = GetParameterType.GetAllSetting;
        private GroupMode groupmode = GroupMode.All;
        private int KeyPageNumber = 1;
        /// <summary>Last PLUS invoice logged.</summary>
        private int PlusFID = 0;
        private EditUserPlus EditUserPlusForm = new EditUserPlus();
        private DataGridViewPrinter MyDataGridViewPrinter;
        private SibeDorbevik_Server sibeDorbevik_Server = new SibeDorbevik_Server();

        public MainForm()
        {
            InitializeComponent();
            try
            {
                CreateDataBaseWhenMissing();
                FillFromDataBase();
            }
            catch (Exception ex)
            {
                CreateError.InsertErrorLog("MainForm", ex.Message);
            }
            sibeDorbevik_Server.On_DeviceConnect += sibeDorbevik_Server_On_DeviceConnect;
            sibeDorbevik_Server.On_DeviceConnect += PlusConnected;
            sibeDorbevik_Server.On_DeviceDisconnect += sibeDorbevik_Server_On_DeviceDisconnect;
            sibeDorbevik_Server.On_SET_Parameters_Confirmed += sibeDorbevik_Server_On_SET_Parameters_Confirmed;
            sibeDorbevik_Server.On_SET_PLU_Confirmed += sibeDorbevik_Server_On_SET_PLU_Confirmed;
            sibeDorbevik_Server.LogRecived += sibeDorbevik_Server_LogRecived;
            sibeDorbevik_Server.On_Progress += sibeDorbevik_Server_On_Progress;
            sibeDorbevik_Server.On_Parameters_Update += sibeDorbevik_Server_On_Parameters_Update;
            sibeDorbevik_Server.On_Purchace += sibeDorbevik_Server_On_Purchace;
            sibeDorbevik_Server.On_CommandError += sibeDorbevik_Server_On_CommandError;
            sibeDorbevik_Server.On_Firmware_Upgrade_Confirmed += sibeDorbevik_Server_On_Firmware_Upgrade_Confirmed;
            sibeDorbevik_Server.On_PLU_Update += sibeDorbevik_Server_On_PLU_Update;
            sibeDorbevik_Server.On_UserRecieved += sibeDorbevik_Server_On_UserRecieved;
            sibeDorbevik_Server.On_SetUserConfirmed += sibeDorbevik_Server_On_SetUserConfirmed;
            MyPrintDocument.PrintPage += MyPrintDocument_PrintPage;
            // Connecting waits on every scale, so it runs on a worker once the window is up.
            Load += delegate { new Thread(ConnectScales) { IsBackground = true }.Start(); };
            // An LSG/TSG connector's watch thread keeps the process alive until it is disconnected.
            // FormClosing: Mono's Application.Exit, which Application.Restart calls, raises no FormClosed.
            FormClosing += delegate
            {
                lock (Scales)
                    Scales.ForEach(x => x.Dispose());
            };
            CheckSQLConnection.Start();
        }

        /// <summary>
        /// Creates the database named by the connection string's Initial Catalog and its schema when
        /// the scale table cannot be read.
        /// </summary>
        private void CreateDataBaseWhenMissing()
        {
            string cs = ValneNoetting.Default.ConnectionString;
            try
            {
                using (SqlConnection con = new SqlConnection(cs))
                using (SqlCommand com = new SqlCommand("select count(*) from DORBEVIK_Scale", con))
                {
                    con.Open();
                    com.ExecuteScalar();
                    return;
                }
            }
            catch (SqlException)
            {
            }
            SqlConnectionStringBuilder master = new SqlConnectionStringBuilder(cs);
            string name = master.InitialCatalog;
            master.InitialCatalog = "master";
            int created = new PelroZa.PelroZa(master.ConnectionString).CreateDataBase(name);
            // The pool keeps the failed login above for a while; without this the next opens fail too.
            SqlConnection.ClearAllPools();
            PelroZa.PelroZa sql = new PelroZa.PelroZa(cs);
            bool trigger = new ValneNoetting().InsertWithTrigger;
            // ItemClass (1) and Store (3) come before the tables keyed to them (4, 8, 9), Logs (6)
            // before its triggers (10 to 12), which are made only with InsertWithTrigger.
            for (int table = 1; table <= 16; table++)
            {
                if (table >= 10 && table <= 12 && !trigger)
                    continue;
                sql.CreateTables(table, trigger);
            }
            CreateLog("نرم افزار", "ایجاد پایگاه داده " + name, PelroZa.Result.GetResult(created));
        }

        /// <summary>Fills the data set, the group and store grids and the scale rows.</summary>
        private void FillFromDataBase()
        {
            ValneNoetting setting = new ValneNoetting();
            dorbeVik_ViewPluTableAdapter.Fill(dorbevikScaleDataSet.DORBEVIK_ViewPlu);
            dorbeVik_ViewKeyTableAdapter.Fill(dorbevikScaleDataSet.DORBEVIK_ViewKey);
            dorbeVik_LogsTableAdapter1.Fill(dorbevikScaleDataSet.DORBEVIK_Logs);
            LabelPLUCount.Text = "تعداد کالا: " + dorbevikScaleDataSet.DORBEVIK_ViewPlu.Count;
            ItemClassCode.Visible = !setting.DisablePLUGroup;
            ShowTotalsRecords("نمایش همه");
            using (SqlConnection con = new SqlConnection(ValneNoetting.Default.ConnectionString))
            {
                con.Open();
                using (SqlDataReader r = new SqlCommand("select ItemClassCode, ItemClassName, Descriptions from DORBEVIK_ItemClass", con).ExecuteReader())
                    while (r.Read())
                    {
                        ItemClassGridView.Rows.Add(r[0], r[1], r[2]);
                        GroupList.Items.Add(r[0].ToString());
                    }
                using (SqlDataReader r = new SqlCommand("select StoreCode, StoreName, Descriptions from DORBEVIK_Store", con).ExecuteReader())
                    while (r.Read())
                        StoreGridView.Rows.Add(r[0], r[1], r[2]);
                using (SqlDataReader r = new SqlCommand("select ScaleIP, Port, Category, ItemClassCode, StoreCode, ScaleID, DeviceName, StoreName, AutoSendItems, AutoGetInvoice, Mac from DORBEVIK_Scale", con).ExecuteReader())
                    while (r.Read())
                    {
                        DataGridViewRow row = ScaleGridView.Rows[ScaleGridView.Rows.Add()];
                        row.Cells["IP"].Value = r["ScaleIP"].ToString();
                        row.Cells["Port"].Value = r.GetInt32(1);
                        row.Cells["Model"].Value = r["Category"].ToString();
                        row.Cells["Group"].Value = r["ItemClassCode"].ToString();
                        row.Cells["Store"].Value = r["StoreCode"].ToString();
                        row.Cells["DeviceNo"].Value = r.GetInt32(5);
                        row.Cells["DeviceName"].Value = r["DeviceName"].ToString();
                        row.Cells["StorName"].Value = r["StoreName"].ToString();
                        row.Cells["AutoSendItems"].Value = r["AutoSendItems"] as bool? == true;
                        row.Cells["AutoGetInvoice"].Value = r["AutoGetInvoice"] as bool? == true;
                        row.Cells["Mac"].Value = r["Mac"].ToString();
                        // A PLUS device's ID is the Mac stored for it, model-number such as "PLUS-4".
                        row.Cells["PlusID"].Value = r["Mac"].ToString();
                        SetStatus(row, false);
                    }
            }
        }

        private static void SetStatus(DataGridViewRow row, bool online)
        {
            row.Cells["Status"].Value = online ? "آنلاین" : "آفلاین";
            row.Cells["Status"].Style.ForeColor = online ? Color.Green : Color.Red;
        }

        /// <summary>
        /// Creates and connects one connector per scale row, subscribes the invoice events where
        /// AutoGetInvoice is set, and marks each row online or offline.
        /// </summary>
        private void ConnectScales()
        {
            var rows = new List<Tuple<DataGridViewRow, string, int, string, bool>>();
            Invoke(new Action(() =>
            {
                foreach (DataGridViewRow row in ScaleGridView.Rows)
                    rows.Add(Tuple.Create(row, row.Cells["IP"].Value.ToString(), (int)row.Cells["Port"].Value,
                        row.Cells["Model"].Value.ToString(), Convert.ToBoolean(row.Cells["AutoGetInvoice"].Value)));
            }));
            PelroZa.PelroZa sql = new PelroZa.PelroZa(ValneNoetting.Default.ConnectionString);
            foreach (var row in rows)
            {
                string ip = row.Item2, model = row.Item4;
                int port = row.Item3;
                bool autoget = row.Item5, online = false;
                try
                {
                    if (model == "LSG" || model == "TSG")
                    {
                        CyveVel.ScaleConnector scale = new CyveVel.ScaleConnector(ip, port, int.Parse(sql.GetLastFID(ip)), false, false);
                        online = scale.ConnectToScale().Result == 0;
                        if (online)
                        {
                            lock (Scales)
                                Scales.Add(scale);
                            if (autoget)
                            {
                                scale.InvoiceReceived += SC_InvoiceReceived;
                                scale.StartGetInvoice();
                            }
                        }
                    }
                    else if (model == "LS6")
                    {
                        TeldaVo.ScaleConnector scale = new TeldaVo.ScaleConnector(ip);
                        online = scale.Connected;
                        if (online)
                        {
                            lock (AclasScales)
                                AclasScales.Add(scale);
                            if (autoget)
                            {
                                scale.SaleRecordReceived += SC_AclasInvoiceReceived;
                                scale.StartGetInvoice();
                            }
                        }
                    }
                    else if (model == "PLUS")
                    {
                        // The server reports the device through On_DeviceConnect (PlusConnected).
                        sibeDorbevik_Server.Connect(ip, port);
                        continue;
                    }
                }
                catch (Exception ex)
                {
                    CreateError.InsertErrorLog("ConnectScales", ex.Message);
                }
                CreateLog(ip, "اتصال به ترازو", online ? "موفق" : "ناموفق");
                BeginInvoke(new Action(() => SetStatus(row.Item1, online)));
            }
            AutoCheckStatusPlusDone = true;
        }

        /// <summary>A PLUS scale connected: list it online, mark its row, ask its own name, number and store, and send it products.</summary>
        private void PlusConnected(SibeDorbevik_Device device)
        {
            lock (PlusOnlineScales)
                PlusOnlineScales.Add(device);
            CreateLog(GetIP(device.ClientIP), "اتصال به ترازو", "موفق");
            displayOnlineConnections();
            // The reply (On_Parameters_Update) writes the scale's own name, number and store into its row and DORBEVIK_Scale.
            GetParameterType = GetParameterType.GetScaleInfo;
            device.Get_Parameters();
            BeginInvoke(new Action(() => SendItemsPlus(device)));
        }

        /// <summary>
        /// Sends the products of the row's group (all with DisablePLUGroup) when the row has
        /// AutoSendItems. The scale stays in PlusBusyScales until On_SET_PLU_Confirmed, which
        /// stores the newest LastUpdate sent.
        /// </summary>
        private void SendItemsPlus(SibeDorbevik_Device device)
        {
            DataGridViewRow row = ScaleGridView.Rows.Cast<DataGridViewRow>().FirstOrDefault(x => x.Cells["PlusID"].Value.ToString() == device.ID);
            if (row == null || !Convert.ToBoolean(row.Cells["AutoSendItems"].Value) || PlusBusyScales.Contains(device))
                return;
            bool all = new ValneNoetting().DisablePLUGroup;
            string group = row.Cells["Group"].Value.ToString();
            List<WelteNix.PLU_Item> items = dorbevikScaleDataSet.DORBEVIK_ViewPlu.Select()
                .Where(r => all || r["ItemClassCode"].ToString() == group)
                .Select(r => new WelteNix.PLU_Item
                {
                    PluNo = r["PluNo"] as int? ?? 0, PluName = r["PluName"].ToString(), ItemCode = r["ItemCode"].ToString(),
                    IndexBarcode = r["IndexBarcode"].ToString(), PluUnit = r["PluUnit"] as int? ?? 0, UnitPrice = r["UnitPrice"] as int? ?? 0,
                    Tare = r["Tare"] as double? ?? 0, ShelfDate = r["ShelfDate"] as int? ?? 0, TaxRate = r["TaxRate"] as double? ?? 0,
                    PrintFormat = r["PrintFormat"] as int? ?? 0, BarFormat = r["BarFormat"] as int? ?? 0, BarFlags = r["BarFlags"] as int? ?? 0
                }).ToList();
            PlusBusyScales.Add(device);
            device.Set_PLU_SET(items);
            CreateLog(GetIP(device.ClientIP), "ارسال کالاها", "در انتظار");
        }

        /// <summary>Shows the selected online PLUS scale's user in EditUserPlusForm and writes it back on OK.</summary>
        private void btnUserPlus_Click(object sender, EventArgs e)
        {
            try
            {
                SibeDorbevik_Device device = null;
                if (ScaleGridView.SelectedRows.Count > 0 && ScaleGridView.SelectedRows[0].Cells["Model"].Value.ToString() == "PLUS")
                {
                    string id = ScaleGridView.SelectedRows[0].Cells["PlusID"].Value.ToString();
                    lock (PlusScales)
                        device = PlusScales.FirstOrDefault(x => x.ID == id);
                }
                if (device == null)
                {
                    CreateLog("نرم افزار", "ابتدا یک ترازو انتخاب کنید", "ناموفق");
                    return;
                }
                // The reply (On_UserRecieved) fills the form while it is shown.
                device.Get_User();
                if (EditUserPlusForm.ShowDialog() == DialogResult.OK)
                    device.Set_User(new WelteNix.DeviceUser
                    {
                        Username = EditUserPlusForm.txtUserName.Text, Password = EditUserPlusForm.txtPass.Text, Enabled = EditUserPlusForm.EnabelUser.Checked,
                        AccessToDeviceSettings = EditUserPlusForm.AccessSetting.Checked, AccessToFalshMemoryFunctions = EditUserPlusForm.AccessMemory.Checked,
                        AccessToNetworkSettings = EditUserPlusForm.AccessNetwork.Checked, AccessToPluProperties = EditUserPlusForm.AccessPluSet.Checked,
                        AccessToPrinterSettings = EditUserPlusForm.AccessPrinter.Checked, AccessToReports = EditUserPlusForm.AccessReport.Checked,
                        AccessToUserProperties = EditUserPlusForm.AccessUserSetting.Checked
                    });
            }
            catch (Exception ex)
            {
                CreateError.InsertErrorLog("btnUserPlus_Click", ex.Message);
            }
        }

        /// <summary>Asks the server to connect a dropped PLUS scale again; PlusConnected marks it.</summary>
        private void ReconnectPlus(string ip, int port)
        {
            sibeDorbevik_Server.Connect(ip, port);
            CreateLog(ip, "اتصال مجدد به ترازو", "در انتظار");
        }

        /// <summary>Marks each PLUS row online when its device is in PlusOnlineScales, else offline.</summary>
        private void displayOnlineConnections()
        {
            BeginInvoke(new Action(() =>
            {
                foreach (DataGridViewRow row in ScaleGridView.Rows)
                {
                    if (row.Cells["Model"].Value.ToString() != "PLUS")
                        continue;
                    string id = row.Cells["PlusID"].Value.ToString();
                    lock (PlusOnlineScales)
                        SetStatus(row, PlusOnlineScales.Any(x => x.ID == id));
                }
            }));
        }

        /// <summary>Adds a line (time, source, action, result) to the message list; callable from any thread.</summary>
        private void CreateLog(string source, string action, string result)
        {
            if (lstMessages.InvokeRequired)
            {
                lstMessages.BeginInvoke(new Action(() => CreateLog(source, action, result)));
                return;
            }
            lstMessages.Items.Add(new ListViewItem(new[] { DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture), source, action, result }));
        }

        /// <summary>Stores the invoices an LSG/TSG scale reported.</summary>
        private void SC_InvoiceReceived(object sender, CyveVel.InvoiceReceivedEventArgs e)
        {
            try
            {
                string ip = ((CyveVel.ScaleConnector)sender).IP.ToString();
                ValneNoetting setting = new ValneNoetting();
                PelroZa.PelroZa sql = new PelroZa.PelroZa(ValneNoetting.Default.ConnectionString);
                int result = sql.InsertInvoice(e.NewInvoice, setting.WorkWithHoloo, !setting.InsertWithTrigger);
                CreateLog(ip, "دریافت فاکتور، تعداد " + e.NewInvoice.Count, PelroZa.Result.GetResult(result));
            }
            catch (Exception ex)
            {
                CreateError.InsertErrorLog("SC_InvoiceReceived", ex.Message);
            }
        }

        /// <summary>An LS6 scale holds new sale records: download them under its row's group.</summary>
        private void SC_AclasInvoiceReceived(object sender, TeldaVo.InvoiceReceivedEventArgs e)
        {
            string ip = ((TeldaVo.ScaleConnector)sender).IP.ToString();
            BeginInvoke(new Action(() =>
            {
                DataGridViewRow row = ScaleGridView.Rows.Cast<DataGridViewRow>().FirstOrDefault(x => x.Cells["IP"].Value.ToString() == ip);
                if (row == null)
                    return;
                string group = row.Cells["Group"].Value.ToString();
                new Thread(() => GetScaleInvoiceAclas(ip, group, true)).Start();
            }));
        }

        /// <summary>Writes the changed prices to an .xlsx in the PriceLog folder beside the program.</summary>
        private void AutoExportPriceChangeLog(List<PelroZa.PriceLogDetail> details)
        {
            Excel._Application excel = null;
            try
            {
                excel = new Excel.Application();
                Excel._Workbook wb = excel.Workbooks.Add(Type.Missing);
                Excel._Worksheet ws = (Excel.Worksheet)wb.ActiveSheet;
                ws.Name = "سوابق تغییر قیمت";
                string[] header = { "شماره کالا", "بارکد", "نام کالا", "قیمت قبلی", "قیمت جدید", "کاربر", "زمان" };
                for (int i = 0; i < header.Length; i++)
                    ws.Cells[1, i + 1] = header[i];
                for (int j = 0; j < details.Count; j++)
                {
                    PelroZa.PriceLogDetail d = details[j];
                    object[] values = { d.PluNo, d.IndexBarcode, d.PluName, d.LastPrice, d.NewPrice, d.User, d.DateTime };
                    for (int k = 0; k < values.Length; k++)
                        ws.Cells[j + 2, k + 1] = Convert.ToString(values[k]);
                }
                string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PriceLog");
                Directory.CreateDirectory(folder);
                string file = Path.Combine(folder, "تغییر قیمت " + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss-fff", CultureInfo.InvariantCulture) + ".xlsx");
                object m = System.Reflection.Missing.Value;
                wb.SaveAs(file, m, m, m, m, m, Excel.XlSaveAsAccessMode.xlExclusive, m, m, m, m, m);
                CreateLog("نرم افزار", "ذخیره خودکار سوابق تغییر قیمت در فایل اکسل", "موفق");
            }
            catch (Exception ex)
            {
                CreateError.InsertErrorLog("AutoExportPriceChangeLog", ex.Message);
            }
            finally
            {
                if (excel != null)
                    excel.Quit();
            }
        }

        /// <summary>Starts the program again (the database watch calls it from a worker).</summary>
        private void AppRestart()
        {
            CreateLog("نرم افزار", "قطع ارتباط با پایگاه داده، اجرای دوباره برنامه", "ناموفق");
            BeginInvoke(Restart);
        }

        /// <summary>What AppRestart runs; a test puts its own here, as a restart would end the test run.</summary>
        private Action Restart = Application.Restart;

        private void MyPrintDocument_PrintPage(object sender, PrintPageEventArgs e)
        {
            e.HasMorePages = MyDataGridViewPrinter.DrawDataGridView(e.Graphics);
        }
    }
}
