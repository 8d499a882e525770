/*
 * Handles saving item groups and stores from their grids, editing a scale's settings, filtering,
 * totalling and printing the sales log, searching that log by barcode, and reacting to events from
 * the networked scale server. Grid rows are checked and passed as lists to the PelroZa database
 * wrapper, which is built anew for each operation from the connection string in the settings. Each
 * log filter is written to both dorbeVik_LogsBindingSource1.Filter and LogFilterValue.
 * ShowTotalsRecords then recomputes the totals over the filtered rows. Printing copies the log
 * rows into an off-screen grid and gives it to DataGridViewPrinter once page settings are chosen.
 * Device events arrive off the UI thread, so PlusScales and PlusOnlineScales are changed under
 * their locks and grid rows are touched through Invoke or BeginInvoke.
 */
using System;
using System.Linq;
using System.Net;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Data;
using System.IO.Ports;
using System.Data.Sql;
using System.Drawing.Printing;
using System.Threading;


namespace ValneNo
{
    public partial class MainForm : Form
    {
        #region Save Groups and Stores

        //ذخیره کردن گروه ها
        private void SaveGroup()
        {
            // Validates every grid row except the last (the new-row placeholder) and saves the
            // groups in one call only if all rows pass. A cell left untyped holds null and counts as
            // empty, here and in SaveStore.
            try
            {
                // A new database wrapper is built for each save, using the connection string held
                // in the saved settings.
                PelroZa.PelroZa MyConnection = new PelroZa.PelroZa(ValneNoetting.Default.ConnectionString);
                List<PelroZa.GroupDetail> GroupDetail = new List<PelroZa.GroupDetail>();
                // Error collects the names of empty required fields, index counts the rows seen so
                // the placeholder can be skipped, and CheckStatus marks a failed check.
                string Error = "";
                int index = 0;
                bool CheckStatus = false;
                foreach (DataGridViewRow row in ItemClassGridView.Rows)
                {
                    // RowCount includes the new-row placeholder. With 3 data rows RowCount is 4,
                    // so only rows with index values 0, 1 and 2 pass, and the fourth row is left
                    // out.
                    if (index < ItemClassGridView.RowCount - 1)
                    {
                        index++;
                        PelroZa.GroupDetail _GroupDetail = new PelroZa.GroupDetail();

                        // The group code is the only required field. The name and description fall
                        // back to empty text when left blank.
                        if (String.IsNullOrEmpty(row.Cells["ClassCode"].Value?.ToString()))
                            Error += "شماره گروه ";
                        else
                            _GroupDetail.ItemClassCode = row.Cells["ClassCode"].Value.ToString();

                        if (String.IsNullOrEmpty(row.Cells["ClassName"].Value?.ToString()))
                            _GroupDetail.ItemClassName = "";
                        else
                            _GroupDetail.ItemClassName = row.Cells["ClassName"].Value.ToString();

                        if (String.IsNullOrEmpty(row.Cells["Descriptions"].Value?.ToString()))
                            _GroupDetail.Descriptions = "";
                        else
                            _GroupDetail.Descriptions = row.Cells["Descriptions"].Value.ToString();

                        // Error is never cleared, so once a row fails it stays non-empty. The loop
                        // breaks at that first failing row and nothing gathered so far is saved.
                        if (Error == "")
                            GroupDetail.Add(_GroupDetail);
                        else
                        {
                            MessageBox.Show(": مقادیر زیر نمی توانند خالی باشند \r\n" + Error, "خطا", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, MessageBoxOptions.RightAlign);
                            CheckStatus = true;
                            break;
                        }

                    }
                }
                // When the grid holds only the placeholder row, the list is empty but the insert
                // is still called with it.
                if (CheckStatus == false)
                {
                    // The insert's integer result is turned into the log's result text by
                    // PelroZa.Result.GetResult.
                    int Result = MyConnection.InsertSaveGroup(GroupDetail);
                    CreateLog("نرم افزار", "ذخیره تمام گروه ها", PelroZa.Result.GetResult(Result));
                }
                else
                {
                    CreateLog("نرم افزار", "بروز خطا در ذخیره سازی گروه ها", "ناموفق");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("خطای زیر رخ داده است\r\n" + ex.Message, "اخطار", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, MessageBoxOptions.RtlReading);
            }
        }
        //ذخیره کردن شعبات
        private void btnSaveStore_Click(object sender, EventArgs e)
        {
            // The save runs on the UI thread, which owns the grid and the message boxes, after
            // this click.
            BeginInvoke(new Action(SaveStore));
        }

        private void SaveStore()
        {
            try
            {
                // As in SaveGroup, a fresh wrapper is built from the saved connection string for
                // this save.
                PelroZa.PelroZa MyConnection = new PelroZa.PelroZa(ValneNoetting.Default.ConnectionString);
                List<PelroZa.StoreDetail> StoreDetail = new List<PelroZa.StoreDetail>();
                string Error = "";
                int index = 0;
                foreach (DataGridViewRow row in StoreGridView.Rows)
                {
                    // The same placeholder skip as in SaveGroup: index stops one short of
                    // RowCount, so the last grid row is never read.
                    if (index < StoreGridView.RowCount - 1)
                    {
                        index++;
                        PelroZa.StoreDetail _StoreDetail = new PelroZa.StoreDetail();

                        // A store needs a code. The comma-separated Error text is shown once, at
                        // the first row that has none.
                        if (String.IsNullOrEmpty(row.Cells["StoreCode"].Value?.ToString()))
                            Error += "شماره شعبه, ";
                        else
                            _StoreDetail.StoreCode = row.Cells["StoreCode"].Value.ToString();
                        if (String.IsNullOrEmpty(row.Cells["StoreName"].Value?.ToString()))
                            _StoreDetail.StoreName = "";
                        else
                            _StoreDetail.StoreName = row.Cells["StoreName"].Value.ToString();
                        if (String.IsNullOrEmpty(row.Cells["StoreDes"].Value?.ToString()))
                            _StoreDetail.Descriptions = "";
                        else
                            _StoreDetail.Descriptions = row.Cells["StoreDes"].Value.ToString();

                        if (Error == "")
                            StoreDetail.Add(_StoreDetail);
                        else
                        {
                            MessageBox.Show("مقادیر زیر نمی توانند خالی باشند:\r\n" + Error);
                            // Rows gathered before the empty code are dropped, so nothing is saved.
                            StoreDetail.Clear();
                            break;
                        }
                    }
                }
                // An empty list here covers both a failed check (the list was cleared) and a grid
                // holding only the placeholder row. In either case nothing is sent and a failure
                // entry is logged.
                if (StoreDetail.Count != 0)
                {
                    int Result = MyConnection.InsertSaveStore(StoreDetail);
                    CreateLog("نرم افزار", "ذخیره تمام شعب", PelroZa.Result.GetResult(Result));
                }
                else
                {
                    CreateLog("نرم افزار", "شعبه ای برای ذخیره وجود ندارد", "ناموفق");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("خطای زیر رخ داده است\r\n" + ex.Message, "اخطار", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, MessageBoxOptions.RtlReading);
            }
        }

        #endregion

        #region Scale Settings

        private void btnChangeScale_Click(object sender, EventArgs e)
        {
            try
            {
                // Only the first selected row is edited. With no selection, a log entry asks the
                // user to choose a scale.
                if (ScaleGridView.SelectedRows.Count > 0)
                {
                    DataGridViewRow row = ScaleGridView.SelectedRows[0];

                    CyveVel.ScaleConnector _Scale = null;
                    TeldaVo.ScaleConnector _AScale = null;

                    // Port and DeviceNo are unboxed with a cast, so their cells must hold int
                    // values. A null or another type throws, and the catch below shows the
                    // message.
                    string IP = row.Cells["IP"].Value.ToString();
                    int Port = (int)row.Cells["Port"].Value;
                    // Model and the two auto flags keep the values from before the dialog. They
                    // are compared with the dialog's choices below to decide which connector to
                    // use and whether invoice listening starts or stops.
                    string Model = row.Cells["Model"].Value.ToString();
                    string Group = row.Cells["Group"].Value.ToString();
                    string Store = row.Cells["Store"].Value.ToString();
                    int ID = (int)row.Cells["DeviceNo"].Value;
                    string DeviceName = row.Cells["DeviceName"].Value.ToString();
                    string StoreName = row.Cells["StorName"].Value.ToString();
                    bool AutoSendItems = Convert.ToBoolean(row.Cells["AutoSendItems"].Value);
                    bool AutoGetInvoice = Convert.ToBoolean(row.Cells["AutoGetInvoice"].Value);

                    // The dialog is filled from the row, so the user edits the scale's current
                    // settings.
                    ChangeScale Change = new ChangeScale();
                    Change.txtIP.Text = IP;
                    Change.numPort.Value = Port;
                    Change.ScaleModelsList.Text = Model;
                    Change.ScaleGroup = Group;
                    Change.ScaleStore = Store;
                    Change.numID.Value = ID;
                    Change.txtDeviceName.Text = DeviceName;
                    Change.txtStoreName.Text = StoreName;
                    Change.AutoGetInvoice.Checked = AutoGetInvoice;
                    Change.AutoSendItems.Checked = AutoSendItems;

                    if (Change.ShowDialog() == DialogResult.OK)
                    {
                        // NumericUpDown holds a decimal. Going through its text turns a value such
                        // as 5000 into the int 5000.
                        Port = int.Parse(Change.numPort.Value.ToString());
                        if (Port < 1)
                        {
                            MessageBox.Show("پورت نامعتبر", "خطا", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, MessageBoxOptions.RtlReading);
                            return;
                        }

                        int TempID = 0;
                        TempID = int.Parse(Change.numID.Value.ToString());
                        // Device IDs outside 0 to 99 are refused before anything is saved.
                        if (TempID < 0 || TempID > 99)
                        {
                            MessageBox.Show("شماره ترازو نامعتبر", "خطا", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, MessageBoxOptions.RtlReading);
                            return;
                        }

                        Group = Change.ComboGroup.Text;

                        PelroZa.PelroZa Conn = new PelroZa.PelroZa(ValneNoetting.Default.ConnectionString);
                        int MyResult = 0;

                        // LSG and TSG scales are stored without a MAC value. Other models get one
                        // built from model and ID, so model LS6 with ID 12 gives "LS6-12".
                        if (Change.ScaleModelsList.Text == "LSG" || Change.ScaleModelsList.Text == "TSG")
                            MyResult = Conn.InsertScaleWithoutMac(IP, Change.ScaleModelsList.Text, Change.txtDeviceName.Text, Change.txtStoreName.Text, TempID, Group, Port, Change.AutoSendItems.Checked, Change.AutoGetInvoice.Checked, false, true);
                        else
                            MyResult = Conn.InsertScaleWithMac(IP, Change.ScaleModelsList.Text, Change.txtDeviceName.Text, Change.txtStoreName.Text, TempID, Group, Port, Change.AutoSendItems.Checked, Change.AutoGetInvoice.Checked, false, true, Change.ScaleModelsList.Text + "-" + TempID.ToString());

                        // A zero result from the insert counts as success, and only then are the
                        // running connectors and the grid updated.
                        if (MyResult == 0)
                        {
                            // Every row with the same IP is updated, so duplicate IPs in the grid
                            // all receive the new values.
                            foreach (DataGridViewRow scaleRow in ScaleGridView.Rows)
                            {
                                string _IP = scaleRow.Cells["IP"].Value.ToString();

                                if (_IP == IP)
                                {
                                    // The branch follows the old model, since the live connector
                                    // sits in the list that matched the scale before the edit.
                                    if (Model == "LSG" | Model == "TSG")
                                    {
                                        lock (Scales)
                                        {
                                            // Matches on the port the row held before this dialog;
                                            // the row takes the new port below.
                                            _Scale = Scales.Where(x => x.IP.Equals(IPAddress.Parse(IP)) && x.Port == (int)scaleRow.Cells["Port"].Value).FirstOrDefault();
                                        }
                                        if (_Scale != null)
                                        {
                                            // Listening starts only when auto-invoice turns from
                                            // off to on, and stops only on the opposite change. An
                                            // unchanged flag leaves the connector alone.
                                            if (Change.AutoGetInvoice.Checked && !AutoGetInvoice)
                                            {
                                                // The handler is attached before StartGetInvoice, so
                                                // an invoice that arrives as soon as listening
                                                // starts already has a handler.
                                                _Scale.InvoiceReceived += new EventHandler<CyveVel.InvoiceReceivedEventArgs>(SC_InvoiceReceived);

                                                MyResult = _Scale.StartGetInvoice();
                                                if (MyResult == 0)
                                                {
                                                    CreateLog(_Scale.IP.ToString(), "شروع دریافت خودکار فاکتور", CyveVel.ErrorStrings.GetError(MyResult));
                                                }
                                            }
                                            else if (!Change.AutoGetInvoice.Checked & AutoGetInvoice)
                                            {
                                                MyResult = _Scale.StopGetInvoice();
                                                // The handler stays attached for one second after
                                                // the stop, so invoices delivered during that second
                                                // are still handled. The UI thread is blocked for
                                                // that second.
                                                Thread.Sleep(1000);
                                                // Removing a newly created delegate works because
                                                // delegates compare equal when they name the same
                                                // method on the same target.
                                                _Scale.InvoiceReceived -= new EventHandler<CyveVel.InvoiceReceivedEventArgs>(SC_InvoiceReceived);

                                                if (MyResult == 0)
                                                {
                                                    CreateLog(_Scale.IP.ToString(), "توقف دریافت خودکار فاکتور", CyveVel.ErrorStrings.GetError(MyResult));
                                                }
                                            }
                                        }
                                    }
                                    else if (Model == "LS6")
                                    {
                                        lock (AclasScales)
                                        {
                                            // Aclas connectors are matched by IP only, unlike the
                                            // IP-and-port match used for the other list.
                                            _AScale = AclasScales.Where(x => x.IP.Equals(IPAddress.Parse(IP))).FirstOrDefault();
                                        }
                                        if (_AScale != null)
                                        {
                                            if (Change.AutoGetInvoice.Checked && !AutoGetInvoice)
                                            {
                                                _AScale.SaleRecordReceived += new EventHandler<TeldaVo.InvoiceReceivedEventArgs>(SC_AclasInvoiceReceived);

                                                MyResult = _AScale.StartGetInvoice();
                                                if (MyResult == 0)
                                                {
                                                    CreateLog(_AScale.IP.ToString(), "شروع دریافت خودکار فاکتور", TeldaVo.ErrorStrings.GetError(MyResult));
                                                }
                                            }
                                            else if (!Change.AutoGetInvoice.Checked & AutoGetInvoice)
                                            {
                                                // StopGetInvoice's return value is not stored here.
                                                // MyResult therefore still holds the 0 from the
                                                // database update, and the log entry below is always
                                                // written.
                                                _AScale.StopGetInvoice();
                                                Thread.Sleep(1000);
                                                _AScale.SaleRecordReceived -= new EventHandler<TeldaVo.InvoiceReceivedEventArgs>(SC_AclasInvoiceReceived);

                                                if (MyResult == 0)
                                                {
                                                    CreateLog(_AScale.IP.ToString(), "توقف دریافت خودکار فاکتور", TeldaVo.ErrorStrings.GetError(MyResult));
                                                }
                                            }
                                        }
                                    }

                                    // The grid row is updated in place to match what was saved.
                                    // Mac is set only for models that are stored with one.
                                    scaleRow.Cells["DeviceNo"].Value = TempID;
                                    scaleRow.Cells["DeviceName"].Value = Change.txtDeviceName.Text;
                                    scaleRow.Cells["StorName"].Value = Change.txtStoreName.Text;
                                    scaleRow.Cells["Port"].Value = Port;
                                    scaleRow.Cells["Group"].Value = Group;
                                    scaleRow.Cells["AutoSendItems"].Value = Change.AutoSendItems.Checked;
                                    scaleRow.Cells["AutoGetInvoice"].Value = Change.AutoGetInvoice.Checked;
                                    scaleRow.Cells["Model"].Value = Change.ScaleModelsList.Text;
                                    if (Change.ScaleModelsList.Text != "LSG" && Change.ScaleModelsList.Text != "TSG")
                                        scaleRow.Cells["Mac"].Value = Change.ScaleModelsList.Text + "-" + TempID.ToString();
                                    // The log text comes from MyResult, which by now may be the
                                    // start or stop result rather than the database result.
                                    CreateLog(IP, "بروزرسانی مشخصات ترازو", CyveVel.ErrorStrings.GetError(MyResult));
                                }
                            }
                        }
                        else
                            CreateLog(IP, "خطا در بروزرسانی اطلاعات ترازو در پایگاه داده", "ناموفق");
                    }
                }
                else
                    CreateLog("نرم افزار", "ابتدا یک ترازو انتخاب کنید", "ناموفق");
            }
            catch (Exception ex)
            {
                MessageBox.Show("خطای زیر رخ داده است\r\n" + ex.Message, "اخطار", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, MessageBoxOptions.RtlReading);
            }
        }

        #endregion

        #region Print And Log Functions

        /// <summary>
        /// Totals are taken over LogsGridView.Rows, which after a binding-source filter hold only
        /// the matching records.
        /// </summary>
        private void ShowTotalsRecords(string Detail)
        {
            try
            {
                decimal TotalPrice = 0;
                int TotalQuantity = 0;
                decimal TotalWeight = 0;

                foreach (DataGridViewRow row in LogsGridView.Rows)
                {
                    // Convert.ToDecimal turns a null price into 0. A missing or non-numeric unit
                    // throws in int.Parse, so the labels keep their old values and an error log is
                    // written instead.
                    TotalPrice += Convert.ToDecimal(row.Cells["LogTotalPrice"].Value);
                    // Unit codes 1 and 3 add the amount to the weight total, and code 2 adds it to
                    // the quantity total. For example, rows with (unit, amount) of (1, 2.5), (3,
                    // 0.5) and (2, 4) give weight 3.0 and quantity 4. Other codes add only to the
                    // price.
                    if (int.Parse(row.Cells["LogUnit"].Value.ToString()) == 3 | int.Parse(row.Cells["LogUnit"].Value.ToString()) == 1)
                        TotalWeight += Convert.ToDecimal(row.Cells["LogAmount"].Value.ToString());
                    if (int.Parse(row.Cells["LogUnit"].Value.ToString()) == 2)
                        TotalQuantity += int.Parse(row.Cells["LogAmount"].Value.ToString());
                }
                ShowTotalPrice.Text = TotalPrice.ToString();
                ShowTotalQuantity.Text = TotalQuantity.ToString();
                ShowTotalWeight.Text = TotalWeight.ToString();
                // The count covers all grid rows, whatever their unit.
                ShowTotalCount.Text = LogsGridView.Rows.Count.ToString();
                // DetailOfLogFilter keeps a text description of the filter, which
                // SetupInvoicePrinting puts into the printed title.
                DetailOfLogFilter.Text = Detail;
            }
            catch (Exception ex)
            {
                CreateError.InsertErrorLog("ShowTotalsRecords", ex.Message);
            }

        }

        /// <summary>
        /// Computes the same totals as ShowTotalsRecords but leaves the filter description label as
        /// it was.
        /// </summary>
        private void ShowTotalInvoice()
        {
            try
            {
                decimal TotalPrice = 0;
                int TotalQuantity = 0;
                decimal TotalWeight = 0;

                foreach (DataGridViewRow row in LogsGridView.Rows)
                {
                    TotalPrice += Convert.ToDecimal(row.Cells["LogTotalPrice"].Value);
                    if (int.Parse(row.Cells["LogUnit"].Value.ToString()) == 3 | int.Parse(row.Cells["LogUnit"].Value.ToString()) == 1)
                        TotalWeight += Convert.ToDecimal(row.Cells["LogAmount"].Value.ToString());
                    if (int.Parse(row.Cells["LogUnit"].Value.ToString()) == 2)
                        TotalQuantity += int.Parse(row.Cells["LogAmount"].Value.ToString());
                }
                ShowTotalPrice.Text = TotalPrice.ToString();
                ShowTotalQuantity.Text = TotalQuantity.ToString();
                ShowTotalWeight.Text = TotalWeight.ToString();
                ShowTotalCount.Text = LogsGridView.Rows.Count.ToString();
            }
            catch (Exception ex)
            {
                CreateError.InsertErrorLog("ShowTotalInvoice", ex.Message);
            }
        }

        private void LogsFilter_Click(object sender, EventArgs e)
        {
            try
            {
                // The dialog's IP and product lists are filled with each distinct value found in
                // the current grid rows. The Contains checks keep duplicates out.
                LogFilter Filter = new LogFilter();
                foreach (DataGridViewRow row in LogsGridView.Rows)
                {
                    string _IP = row.Cells["LogIdentify"].Value.ToString();
                    string _PLUName = row.Cells["LogPLUName"].Value.ToString();

                    if (!Filter.ListIP.Items.Contains(_IP))
                    {
                        Filter.ListIP.Items.Add(_IP);
                    }

                    if (!Filter.ListPLU.Items.Contains(_PLUName))
                    {
                        Filter.ListPLU.Items.Add(_PLUName);
                    }
                }

                if (Filter.ShowDialog() == DialogResult.OK)
                {
                    // Whole days are covered: the begin date starts at 00:00:00 and the end date
                    // runs to 23:59:59. Picking the same day for both keeps that full day.
                    string _BeginDate = Filter.BeginDate + " 00:00:00";
                    string _EndDate = Filter.EndDate + " 23:59:59";
                    string _IP = Filter.ListIP.Text;
                    string _PLUName = Filter.ListPLU.Text;

                    // A selected index of 0 in either list leaves that field out of the filter.
                    // The four branches cover every pairing of the two choices, and the date range
                    // is always included.
                    if (Filter.ListIP.SelectedIndex != 0 && Filter.ListPLU.SelectedIndex != 0)
                    {
                        // A quote in the product name is doubled to stay inside the filter's
                        // string literal.
                        dorbeVik_LogsBindingSource1.Filter = string.Format("Identify LIKE '{0}' AND PLUName LIKE '{1}' AND DateTime >= '{2}' AND DateTime <= '{3}'", _IP, _PLUName.Replace("'", "''"), _BeginDate, _EndDate);
                        // LogFilterValue keeps the same expression text as the binding source
                        // filter.
                        LogFilterValue = string.Format("Identify LIKE '{0}' AND PLUName LIKE '{1}' AND DateTime >= '{2}' AND DateTime <= '{3}'", _IP, _PLUName.Replace("'", "''"), _BeginDate, _EndDate);
                    }
                    else if (Filter.ListIP.SelectedIndex == 0 && Filter.ListPLU.SelectedIndex != 0)
                    {
                        dorbeVik_LogsBindingSource1.Filter = string.Format("PLUName LIKE '{0}' AND DateTime >= '{1}' AND DateTime <= '{2}'", _PLUName.Replace("'", "''"), _BeginDate, _EndDate);
                        LogFilterValue = string.Format("PLUName LIKE '{0}' AND DateTime >= '{1}' AND DateTime <= '{2}'", _PLUName.Replace("'", "''"), _BeginDate, _EndDate);
                    }

                    else if (Filter.ListIP.SelectedIndex != 0 && Filter.ListPLU.SelectedIndex == 0)
                    {
                        dorbeVik_LogsBindingSource1.Filter = string.Format("Identify LIKE '{0}' AND DateTime >= '{1}' AND DateTime <= '{2}'", _IP, _BeginDate, _EndDate);
                        LogFilterValue = string.Format("Identify LIKE '{0}' AND DateTime >= '{1}' AND DateTime <= '{2}'", _IP, _BeginDate, _EndDate);
                    }
                    else if (Filter.ListIP.SelectedIndex == 0 && Filter.ListPLU.SelectedIndex == 0)
                    {
                        dorbeVik_LogsBindingSource1.Filter = string.Format("DateTime >= '{0}' AND DateTime <= '{1}'", _BeginDate, _EndDate);
                        LogFilterValue = string.Format("DateTime >= '{0}' AND DateTime <= '{1}'", _BeginDate, _EndDate);
                    }

                    // The description shows the chosen texts even when a list choice was left out
                    // of the filter.
                    ShowTotalsRecords(string.Format("فیلتر کالا: {0}, تاریخ از: {1} تا {2}, ترازو: {3}", _PLUName, _BeginDate, _EndDate, _IP));

                }
            }
            catch (Exception ex)
            {
                CreateError.InsertErrorLog("LogsFilter_Click", ex.Message);
            }
        }

        private void btnPrintLogs_Click(object sender, EventArgs e)
        {
            // The grid has no new-row placeholder, so no rows means nothing to print.
            if (LogsGridView.RowCount < 1)
            {
                MessageBox.Show("اطلاعاتی برای چاپ وجو ندارد", "خطا", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, MessageBoxOptions.RtlReading);
            }
            else
            {
                // Printing starts only after SetupInvoicePrinting has had a printer chosen and has
                // built the printer object. A cancelled dialog or an error returns false.
                if (SetupInvoicePrinting() == true)
                    MyPrintDocument.Print();
            }
        }

        /// <summary>
        /// Builds the report grid and the DataGridViewPrinter. Returns true only when the user
        /// confirms a printer and no exception occurs.
        /// </summary>
        bool SetupInvoicePrinting()
        {
            try
            {
                int index = 0;
                // The copy grid is never shown. AllowUserToAddRows is off so its RowCount has no
                // placeholder row that DataGridViewPrinter would draw as an empty line.
                DataGridView MyLogGridView = new DataGridView();
                MyLogGridView.AllowUserToAddRows = false;
                // Ten report columns with their header texts. Their order must match the ten
                // values passed to Rows.Add below.
                MyLogGridView.Columns.Add("Column1", "ردیف");
                MyLogGridView.Columns.Add("Column2", "زمان");
                MyLogGridView.Columns.Add("Column3", "آی پی");
                MyLogGridView.Columns.Add("Column4", "شماره ترازو");
                MyLogGridView.Columns.Add("Column5", "نام کالا");
                MyLogGridView.Columns.Add("Column6", "قیمت واحد");
                MyLogGridView.Columns.Add("Column7", "مقدار");
                MyLogGridView.Columns.Add("Column8", "قیمت کل");
                MyLogGridView.Columns.Add("Column9", "شماره فاکتور");
                MyLogGridView.Columns.Add("Column10", "مالیات");
                // The printer gives each column its share of the grid's width; as wide as its
                // columns, the grid fits the page.
                MyLogGridView.Width = MyLogGridView.Columns.Cast<DataGridViewColumn>().Sum(c => c.Width);

                foreach (DataGridViewRow row in LogsGridView.Rows)
                {
                    index++;
                    // A new-row placeholder, if the grid had one, is not copied.
                    if (!row.IsNewRow) //زیرا یک سطر جدید دارد که باید در نظر نگرفته شود
                        MyLogGridView.Rows.Add(
                            row.Cells["LogID"].Value,
                            row.Cells["LogDateTime"].Value,
                            row.Cells["LogIdentify"].Value,
                            row.Cells["LogDeviceNo"].Value,
                            row.Cells["LogPLUName"].Value,
                            row.Cells["LogUnitPrice"].Value,
                            row.Cells["LogAmount"].Value,
                            row.Cells["LogTotalPrice"].Value,
                            row.Cells["LogSID"].Value,
                            row.Cells["LogTax"].Value
                            );
                }

                // The dialog only lets the user choose a printer and its settings. Page ranges,
                // selection and printing to file are switched off.
                PrintDialog MyPrintDialog = new PrintDialog();
                MyPrintDialog.AllowCurrentPage = false;
                MyPrintDialog.AllowPrintToFile = false;
                MyPrintDialog.AllowSelection = false;
                MyPrintDialog.AllowSomePages = false;
                MyPrintDialog.PrintToFile = false;
                MyPrintDialog.ShowHelp = false;
                MyPrintDialog.ShowNetwork = false;

                if (MyPrintDialog.ShowDialog() != DialogResult.OK)
                    return false;

                MyPrintDocument.DocumentName = "گزارش فروش";
                // Settings are placed on the document before the printer object is built, because
                // the DataGridViewPrinter constructor reads the paper size and margins to size the
                // columns and the page count.
                MyPrintDocument.PrinterSettings = MyPrintDialog.PrinterSettings;
                MyPrintDocument.DefaultPageSettings = MyPrintDialog.PrinterSettings.DefaultPageSettings;
                MyPrintDocument.DefaultPageSettings.Landscape = true;
                // Margins are in hundredths of an inch, so 40 gives 0.4 inch on each side.
                MyPrintDocument.DefaultPageSettings.Margins = new Margins(40, 40, 40, 40);

                // The arguments are: centred, with title, the title text including the filter
                // description, a bold title font, a black title colour, and paging on. The footer
                // defaults to empty text.
                MyDataGridViewPrinter = new DataGridViewPrinter(MyLogGridView, MyPrintDocument,
                    true, true, "گزارش فروش با فیلتر: "+ DetailOfLogFilter.Text,
                    new Font("B Koodak", 12, FontStyle.Bold, GraphicsUnit.Point),
                    Color.Black, true);

                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error");
                return false;
            }
        }

        private void txtBarcode_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                try
                {
                    // Enter runs the search. The barcode must be exactly 14 characters; otherwise
                    // the box is cleared and a message is shown.
                    if (txtBarcode.Text.Length != 14)
                    {
                        MessageBox.Show("فرمت بارکد صحیح نیست", "اخطار", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, MessageBoxOptions.RtlReading);
                        txtBarcode.Text = "";
                        return;
                    }
                    // A barcode starting with 25 carries a 3-digit device number at positions 2 to
                    // 4 and a 9-digit invoice number at 5 to 13. For example, 25007000001234 gives
                    // DeviceNo 7 and FID 1234 once leading zeros are trimmed.
                    if (txtBarcode.Text.Substring(0, 2) == "25")
                    {
                        string DeviceNo = txtBarcode.Text.Substring(2, 3).ToString();
                        DeviceNo = DeviceNo.TrimStart(new Char[] { '0' });
                        string FID = txtBarcode.Text.Substring(5, 9).ToString();
                        FID = FID.TrimStart(new Char[] { '0' });

                        dorbeVik_LogsBindingSource1.Filter = "";
                        // The numbers go into the filter without quotes, so DeviceNo and FID are
                        // compared as numbers.
                        dorbeVik_LogsBindingSource1.Filter = string.Format("DeviceNo = {0} AND FID = {1}", DeviceNo, FID);
                        LogFilterValue = string.Format("DeviceNo = {0} AND FID = {1}", DeviceNo, FID);

                        ShowTotalsRecords(string.Format("جستجوی بارکد : {0} بارکد تجمیعی عمومی", txtBarcode.Text));
                        txtBarcode.Text = "";
                        txtBarcode.Focus();
                    }
                    else
                    {
                        // Any other start: the first 2 digits are the device number and the next
                        // 11 are the invoice number, and the last character is not used. For
                        // example, 01000000056789 gives DeviceNo 1 and FID 5678.
                        string DeviceNo = txtBarcode.Text.Substring(0, 2).ToString();
                        DeviceNo = DeviceNo.TrimStart(new Char[] { '0' });
                        string FID = txtBarcode.Text.Substring(2, 11).ToString();
                        FID = FID.TrimStart(new Char[] { '0' });

                        dorbeVik_LogsBindingSource1.Filter = "";
                        dorbeVik_LogsBindingSource1.Filter = string.Format("DeviceNo = {0} AND FID = {1}", DeviceNo, FID);
                        LogFilterValue = string.Format("DeviceNo = {0} AND FID = {1}", DeviceNo, FID);

                        ShowTotalsRecords(string.Format("جستجوی بارکد : {0} بارکد تجمیعی هلو", txtBarcode.Text));
                        txtBarcode.Text = "";
                        txtBarcode.Focus();
                    }
                }
                catch (Exception ex)
                {
                    // A failing barcode is written to the error log and a message is shown. The
                    // box keeps its text in this case.
                    CreateError.InsertErrorLog("txtBarcode_KeyDown", ex.Message);
                    MessageBox.Show("بارکد صحیح نیست، لطفا فرمت بارکد را بر روی تجمیعی قرار دهید", "اخطار", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, MessageBoxOptions.RtlReading);
                }
            }
        }

        private void txtBarcode_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Only digits and control keys such as Backspace are let through to the box.
            e.Handled = !char.IsDigit(e.KeyChar) && !char.IsControl(e.KeyChar);
        }

        #endregion

        #region Event From PLUS Scales

        void sibeDorbevik_Server_On_DeviceConnect(SibeDorbevik.SibeDorbevik_Device device)
        {
            lock (PlusScales)
            {
                // Each connecting device is added to PlusScales under its lock, since device
                // events can arrive on other threads.
                PlusScales.Add(device);
            }
        }

        void sibeDorbevik_Server_On_SET_Parameters_Confirmed(SibeDorbevik.SibeDorbevik_Device device)
        {
            // GetIP strips the port from the client address for the log entry. Code 0 gives the
            // success text.
            CreateLog(GetIP(device.ClientIP), "بروزرسانی اطلاعات ترازو", CyveVel.ErrorStrings.GetError(0));
        }

        void sibeDorbevik_Server_On_DeviceDisconnect(SibeDorbevik.SibeDorbevik_Device device)
        {
            try
            {
                PelroZa.PelroZa MyConnection = new PelroZa.PelroZa(ValneNoetting.Default.ConnectionString);
                SibeDorbevik.SibeDorbevik_Device _SibeDorbevikDevice = null;
                string IP = "";
                int Port = 5000;

                lock (PlusOnlineScales)
                {
                    // The device is looked up by ID in PlusOnlineScales. A device not found there
                    // is ignored entirely.
                    _SibeDorbevikDevice = PlusOnlineScales.Where(x => x.ID == device.ID).FirstOrDefault();
                }
                if (_SibeDorbevikDevice != null)
                {
                    // Each list is locked separately while the device is removed from it.
                    lock (PlusScales)
                        PlusScales.Remove(_SibeDorbevikDevice);
                    lock (PlusOnlineScales)
                        PlusOnlineScales.Remove(_SibeDorbevikDevice);

                    // The event comes on a device thread; the rows are written on the UI thread.
                    Invoke(new Action(() =>
                    {
                    foreach (DataGridViewRow row in ScaleGridView.Rows)
                    {
                        // Rows are matched on the PlusID cell. Each match is marked offline in
                        // red, recorded offline in the database, counted again in the online
                        // display and logged.
                        string _ID = row.Cells["PlusID"].Value.ToString();

                        if (_ID == device.ID)
                        {
                            row.Cells["Status"].Value = "آفلاین";
                            row.Cells["Status"].Style.ForeColor = Color.Red;
                            IP = row.Cells["IP"].Value.ToString();
                            Port = int.Parse(row.Cells["Port"].Value.ToString());
                            MyConnection.InsertScaleOffline(IP);
                            displayOnlineConnections();
                            CreateLog(IP, "آفلاین", "");
                        }
                    }
                    }));
                    // Invoke waits for the UI work, so IP and Port now hold the last matching
                    // row's values, or "" and 5000 when no row matched, before a reconnect is
                    // tried.
                    if (AutoCheckStatusPlusDone)
                    {
                        ReconnectPlus(IP, Port);
                    }
                }
            }
            catch (Exception ex)
            {
                CreateError.InsertErrorLog("sibeDorbevik_Server_On_DeviceDisconnect", ex.Message);
            }
        }

        void sibeDorbevik_Server_On_SET_PLU_Confirmed(SibeDorbevik.SibeDorbevik_Device device)
        {
            try
            {
                PelroZa.PelroZa MyConnection = new PelroZa.PelroZa(ValneNoetting.Default.ConnectionString);
                // A fresh settings object is read for the DisablePLUGroup flag.
                ValneNoetting MySetting = new ValneNoetting();
                // The event comes on a device thread; the rows are read on the UI thread.
                Invoke(new Action(() =>
                {
                foreach (DataGridViewRow row in ScaleGridView.Rows)
                {
                    string _ID = row.Cells["PlusID"].Value.ToString();
                    string IP = row.Cells["IP"].Value.ToString();
                    string Group = row.Cells["Group"].Value.ToString();

                    // For the matching scale, the newest item timestamp (per group, or over all
                    // items when grouping is off) is stored as what was last sent to that IP, and
                    // the device leaves the busy list.
                    if (_ID == device.ID)
                    {
                        string Timestamp = "";
                        if (!MySetting.DisablePLUGroup)
                            Timestamp = MyConnection.GetMaxItemTimeStamp(Group);
                        else
                            Timestamp = MyConnection.GetMaxItemTimeStampWithoutGroup();

                        MyConnection.InsertLastSendItems(Timestamp, IP);
                        PlusBusyScales.Remove(device);
                    }
                }
                }));

                // The log is written after Invoke returns, so the rows and the database have
                // already been updated.
                CreateLog(GetIP(device.ClientIP), "بروزرسانی کالاها", CyveVel.ErrorStrings.GetError(0));
            }
            catch (Exception ex)
            {
                CreateError.InsertErrorLog("sibeDorbevik_Server_On_SET_PLU_Confirmed", ex.Message);
            }
        }

        void sibeDorbevik_Server_LogRecived(SibeDorbevik.SibeDorbevik_Device device, Exception ex)
        {
            // Messages from the device server are logged under a service label with the
            // exception's text.
            CreateLog("سرویس", "پیغام", ex.Message);
        }

        void sibeDorbevik_Server_On_Progress(SibeDorbevik.SibeDorbevik_Device device, SibeDorbevik.SibeDorbevikDeviceCommand com, int val)
        {
            // Progress is shown only during a scale update. BeginInvoke does not wait, so the
            // device thread carries on. val must lie between the bar's Minimum and Maximum, or
            // setting Value throws on the UI thread.
            if (PlusScaleUpdate)
                this.BeginInvoke(new Action(() =>
                {
                    TaskProgressBar.Value = val;
                }));
        }

        string GetIP(string ip)
        {
            try
            {
                // Returns the text before the last colon, so host:5000 gives host. With no colon,
                // or a null input, the call throws and null is returned.
                int colon = ip.LastIndexOf(":");
                return ip.Substring(0, colon);
            }
            catch
            {
                return null;
            }
        }

        #endregion

        /// <summary>
        /// Holds the last filter expression applied by the filter dialog or the barcode search, in
        /// the same text given to the binding source.
        /// </summary>
        private string LogFilterValue = "";
    }
}
