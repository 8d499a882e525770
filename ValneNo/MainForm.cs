/*
 * Fetches items, hot keys, parameters, texts and sale records from networked scales and then saves
 * them through PelroZa or shows them in the form's grids. LSG and TSG rows go through CyveVel
 * connectors, LS6 rows through TeldaVo connectors, and PLUS rows through SibeDorbevik devices.
 * Each of the four fetch handlers lists scales from ScaleGridView in a SelectScale dialog, then
 * starts a new thread that runs the worker for the chosen IP's model. Workers find the live
 * connector in the shared Scales, AclasScales or PlusScales list under a lock. When the row's
 * AutoGetInvoice flag is set they pause automatic invoice collection, then fetch, log through
 * CreateLog, and hand grid updates back to the UI thread with BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using CyveVel;
using System.Data.SqlClient;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Xml.Serialization;
using Excel = Microsoft.Office.Interop.Excel;
using System.Text.RegularExpressions;
using System.IO.Ports;
using TeldaVo;
using SibeDorbevik;
using PelroZa;

namespace ValneNo
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Reads the sale records held by a TeldaVo scale, numbers them after the last stored
        /// receipt for that IP, and saves them when the scale reports success. It is not started by
        /// any handler in this file, and like the other workers it runs off the UI thread.
        /// </summary>
        private void GetScaleInvoiceAclas(string ip, string group, bool autoget)
        {

            // Declared outside the try so the finally block can still restart invoice collection
            // when the exception came after the lookup.
            TeldaVo.ScaleConnector Connector = null;
            try
            {
                // A new PelroZa instance on each call, built from the stored connection string, so
                // every thread works with its own instance.
                PelroZa.PelroZa dorbevik = new PelroZa.PelroZa(ValneNoetting.Default.ConnectionString);
                // A fresh settings instance supplies WorkWithHoloo and InsertWithTrigger for the
                // insert call further down.
                ValneNoetting sadrsetting = new ValneNoetting();
                // AclasScales is shared with other threads, so only the lookup runs under the
                // lock. The connector found here is used outside it. The TeldaVo lookup matches on
                // IP alone, and FirstOrDefault yields null when no connector has that address, in
                // which case nothing is fetched or logged.
                lock (AclasScales)
                {
                    Connector = AclasScales.Where(x => x.IP.Equals(IPAddress.Parse(ip))).FirstOrDefault();
                }
                if (Connector != null)
                {
                    // Automatic collection is paused so this request does not run on the
                    // connection at the same time as the scale's own invoice polling. The finally
                    // block turns it back on.
                    if (autoget)
                        Connector.StopGetInvoice();
                    // A fixed two second pause before the request. It runs even when autoget is
                    // false.
                    System.Threading.Thread.Sleep(2000);
                    var invoice = Connector.GetSaleRecord();

                    List<TeldaVo.SaleRecordDetails> items = new List<TeldaVo.SaleRecordDetails>();
                    // After the loop this holds the Result of the last record only. An empty
                    // record set leaves it at 0, which is then treated as success.
                    int result = 0;


                    int addingIndex = 0;
                    int scaleid = dorbevik.GetScaleNo(ip);
                    string lastfID = dorbevik.GetLastFID(ip);
                    // A stored value of "0" is replaced by "1" before numbering starts. So with no
                    // earlier receipts the first new record gets receipt number 2, not 1.
                    if (lastfID == "0")
                        lastfID = "1";
                    // Each device record is copied field by field into a new SaleRecordDetails.
                    // The result code is kept, and ScaleID and ReceiptNo are added from the
                    // database side.
                    foreach (var record in invoice)
                    {

                        var saleRecord = new TeldaVo.SaleRecordDetails();
                        result = record.Result;
                        saleRecord.Amount = record.Amount;
                        saleRecord.Clerk = record.Clerk;
                        saleRecord.DiscountAmt = record.DiscountAmt;
                        saleRecord.IP = record.IP;
                        saleRecord.PLU = record.PLU;
                        // PLU 0 is not looked up. It gets the fixed manual-sale label instead,
                        // while other PLUs are named by looking them up with the row's group.
                        if (saleRecord.PLU != 0)
                            saleRecord.PLUName = dorbevik.GetPLUNameAclas(record.PLU, group);
                        else
                            saleRecord.PLUName = "فروش دستی";
                        // Receipts are numbered in sequence after the last stored one. For
                        // example, with lastfID "41" and three records, the records get 42, 43 and
                        // 44. int.Parse throws on a non-numeric value, and the catch below then
                        // logs the error.
                        saleRecord.ReceiptNo = int.Parse(lastfID) + addingIndex + 1;
                        saleRecord.SaleTime = record.SaleTime;
                        saleRecord.TotalPrice = record.TotalPrice;
                        saleRecord.TypeID = record.TypeID;
                        saleRecord.UnitID = record.UnitID;
                        saleRecord.UnitPrice = record.UnitPrice;
                        saleRecord.ScaleID = scaleid;
                        saleRecord.SubID = record.SubID;
                        items.Add(saleRecord);
                        addingIndex++;
                    }
                    // The fetch outcome is logged even on failure, using the text
                    // TeldaVo.ErrorStrings gives for the last record's code.
                    CreateLog(Connector.IP.ToString(), "دریافت فاکتور", TeldaVo.ErrorStrings.GetError(result));

                    // The items are only saved when the last record reported 0. On any other code
                    // the built list is dropped.
                    if (result == 0)
                    {
                        // InsertWithTrigger is passed negated. The call's return code replaces
                        // result and is logged through Result.GetResult.
                        result = dorbevik.InsertInvoiceAclas(items, sadrsetting.WorkWithHoloo, !sadrsetting.InsertWithTrigger);
                        CreateLog(Connector.IP.ToString(), "ذخیره فاکتورها در پایگاه داده", Result.GetResult(result));
                    }
                }

            }
            catch (Exception ex)
            {
                // Catching here keeps an exception on this worker thread from going unhandled,
                // which in .NET would end the process. Only the message is stored, under the
                // method name.
                CreateError.InsertErrorLog("GetScaleInvoiceAclas", ex.Message);
            }
            finally
            {
                // Collection stopped for this request starts again, also after an exception.
                if (autoget && Connector != null)
                    Connector.StartGetInvoice();
            }
        }

        /// <summary>
        /// Lets the user pick one online scale and starts a thread that pulls its item (PLU) list,
        /// with the worker chosen by the row's Model cell.
        /// </summary>
        private void btnGetPLUScale_Click(object sender, EventArgs e)
        {
            try
            {
                // SendToAll is hidden, so only the single IP chosen in ComboScales is acted on.
                SelectScale select = new SelectScale();
                select.SendToAll.Visible = false;
                int Port = 0;
                string IP = "", Group = "";
                foreach (DataGridViewRow row in ScaleGridView.Rows)
                {
                    string ip = row.Cells["IP"].Value.ToString();
                    string status = row.Cells["Status"].Value.ToString();
                    string model = row.Cells["Model"].Value.ToString();
                    // The == comparisons bind first, then | joins the model tests, then &&. So
                    // this reads as online AND one of LSG, TSG, LS6 or PLUS. For example, an
                    // online LS6 row is added, while an offline LSG row is not.
                    if (status == "آنلاین" && model == "LSG" | model == "TSG" | model == "LS6" | model == "PLUS")
                    {
                        select.ComboScales.Items.Add(ip);
                    }

                }
                // The grid is walked a second time after the dialog closes. Every row whose IP
                // equals the chosen text is dispatched, so two rows with the same IP would each
                // start a thread.
                if (select.ShowDialog() == DialogResult.OK)
                {
                    // A cell whose Value is null makes ToString throw here, and the catch ends the
                    // whole click.
                    foreach (DataGridViewRow row in ScaleGridView.Rows)
                    {
                        string ip = row.Cells["IP"].Value.ToString();
                        int port = (int)row.Cells["Port"].Value;
                        string group = row.Cells["Group"].Value.ToString();
                        string model = row.Cells["Model"].Value.ToString();
                        string id = row.Cells["PlusID"].Value.ToString();
                        bool AutoSend = Convert.ToBoolean(row.Cells["AutoSendItems"].Value);
                        bool AutoGet = Convert.ToBoolean(row.Cells["AutoGetInvoice"].Value);
                        // The chosen IP comes from the combo box's Text, compared as a plain
                        // string with the row's IP cell.
                        if (ip == select.ComboScales.Text)
                        {
                            if (model == "LSG" | model == "TSG")
                            {

                                Group = group;
                                Port = port;
                                IP = ip;
                                // ip, group, port and AutoGet are declared inside this loop body,
                                // so each lambda captures that row's own values. The thread is a
                                // foreground thread by default, so it keeps the process alive
                                // until it finishes.
                                Thread th = new Thread(() =>
                                {

                                    GetPlu(ip, group, port, AutoGet);
                                });
                                th.Start();


                            }
                            else if (model == "PLUS")
                            {

                                // PLUS scales are addressed by the row's PlusID rather than by IP
                                // and port.
                                Thread th = new Thread(() =>
                                {
                                    GetPluPlus(id);
                                });
                                th.Start();
                            }
                            else if (model == "LS6")
                            {
                                Group = group;
                                Port = port;
                                IP = ip;
                                // The LS6 worker runs on its own thread, like the others, so the
                                // dialog's caller returns at once.
                                Thread th = new Thread(() =>
                                {
                                    GetPluAclas(ip, group, port, AutoGet);
                                });
                                th.Start();
                            }
                        }

                    }

                }

            }
            catch (Exception ex)
            {
                CreateError.InsertErrorLog("btnGetPLUScale_Click", ex.Message);
            }
        }

        /// <summary>
        /// Pulls the item list from a CyveVel scale, stores it under the row's group when the scale
        /// reports success, then reloads the item view on the UI thread.
        /// </summary>
        private void GetPlu(string ip, string group, int port, bool autoget)
        {

            // Kept outside the try so the finally block can restart invoice polling.
            CyveVel.ScaleConnector Connector = null;
            try
            {
                PelroZa.PelroZa dorbevik = new PelroZa.PelroZa(ValneNoetting.Default.ConnectionString);
                lock (Scales)
                {
                    // CyveVel connectors are matched on both IP and port. If neither matches, the
                    // method does nothing and logs nothing.
                    Connector = Scales.Where(x => x.IP.Equals(IPAddress.Parse(ip)) && x.Port == port).FirstOrDefault();
                }
                // For this driver the pause before the request is one second rather than two.
                if (Connector != null)
                {
                    if (autoget)
                        Connector.StopGetInvoice();
                    System.Threading.Thread.Sleep(1000);
                    var plu = Connector.GetPLU();
                    int result = 0;
                    // Only the last item's Result is kept. An empty list leaves 0 and goes on to
                    // the insert as a success.
                    foreach (CyveVel.PluItems record in plu)
                    {
                        result = record.Result;
                    }
                    CreateLog(Connector.IP.ToString(), "دریافت کالاها", CyveVel.ErrorStrings.GetError(result));

                    // The fetched list is passed to InsertGetPLUs with the group. Its return code
                    // replaces result for the second log entry.
                    if (result == 0)
                    {
                        result = dorbevik.InsertGetPLUs(plu, group);
                        // This runs on a worker thread, so the table reload, the filter reset and
                        // the count label are queued to the UI thread with BeginInvoke. Clearing
                        // the filter makes the count label match the full refilled table.
                        BeginInvoke(new Action(() =>
                        {
                            dorbeVik_ViewPluTableAdapter.Fill(dorbevikScaleDataSet.DORBEVIK_ViewPlu);
                            dorbeVik_ViewPluBindingSource.Filter = "";
                            LabelPLUCount.Text = "تعداد کالا: " + dorbevikScaleDataSet.DORBEVIK_ViewPlu.Count;
                        }));
                        // This log entry is queued after the UI update has been posted but may be
                        // written before that update runs, because BeginInvoke does not wait.
                        CreateLog(Connector.IP.ToString(), "ذخیره کالاها در پایگاه داده", Result.GetResult(result));
                    }
                }


            }
            catch (Exception ex)
            {
                // Logged under the method name. The finally block still restarts polling after
                // this.
                CreateError.InsertErrorLog("GetPlu", ex.Message);
            }
            finally
            {
                if (autoget && Connector != null)
                    Connector.StartGetInvoice();
            }
        }

        /// <summary>
        /// Asks a PLUS device for its item set. Nothing returned by the call is read here, and no
        /// item view is refreshed by this method.
        /// </summary>
        private void GetPluPlus(string id)
        {
            try
            {
                SibeDorbevik_Device connector = null;
                lock (PlusScales)
                {
                    // PlusScales is matched on the device ID from the PlusID cell, under the
                    // shared lock.
                    connector = PlusScales.Where(x => x.ID == id).FirstOrDefault();
                }
                if (connector != null)
                {
                    connector.Get_PLU_SET();
                }
                else
                {
                    // When no PLUS device with that ID is in the list, an offline entry is logged
                    // with an empty IP.
                    CreateLog("", "ترازو آفلاین است", "ناموفق");
                }

            }
            catch (Exception ex)
            {
                CreateError.InsertErrorLog("GetPluPlus", ex.Message);
            }
        }
        /// <summary>
        /// Pulls the item list from a TeldaVo scale, stores it with InsertGetPLUsAclas and reloads
        /// the item view. It follows the same steps as GetPlu but with a two second pause.
        /// </summary>
        private void GetPluAclas(string ip, string group, int port, bool autoget)
        {

            TeldaVo.ScaleConnector Connector = null;
            try
            {
                PelroZa.PelroZa dorbevik = new PelroZa.PelroZa(ValneNoetting.Default.ConnectionString);
                lock (AclasScales)
                {
                    // The port argument takes no part in this lookup. Only the IP is matched, so
                    // the first TeldaVo connector with that address is used.
                    Connector = AclasScales.Where(x => x.IP.Equals(IPAddress.Parse(ip))).FirstOrDefault();
                }
                if (Connector != null)
                {
                    if (autoget)
                        Connector.StopGetInvoice();
                    System.Threading.Thread.Sleep(2000);
                    var plu = Connector.GetPLU();
                    int result = 0;
                    // As in the other workers, the last item's Result decides whether the list is
                    // saved.
                    foreach (TeldaVo.PluItems record in plu)
                    {
                        result = record.Result;
                    }
                    CreateLog(Connector.IP.ToString(), "دریافت کالاها", TeldaVo.ErrorStrings.GetError(result));

                    if (result == 0)
                    {
                        // The return code of the insert replaces result and feeds the second log
                        // entry, written after the UI refresh has been queued.
                        result = dorbevik.InsertGetPLUsAclas(plu, group);
                        BeginInvoke(new Action(() =>
                        {
                            dorbeVik_ViewPluTableAdapter.Fill(dorbevikScaleDataSet.DORBEVIK_ViewPlu);
                            dorbeVik_ViewPluBindingSource.Filter = "";
                            LabelPLUCount.Text = "تعداد کالا: " + dorbevikScaleDataSet.DORBEVIK_ViewPlu.Count;
                        }));
                        CreateLog(Connector.IP.ToString(), "ذخیره کالاها در پایگاه داده", Result.GetResult(result));
                    }
                }


            }
            catch (Exception ex)
            {
                CreateError.InsertErrorLog("GetPluAclas", ex.Message);
            }
            finally
            {
                if (autoget && Connector != null)
                    Connector.StartGetInvoice();
            }
        }


        /// <summary>
        /// Lets the user pick an online LSG, TSG or LS6 scale and starts a thread that reads its
        /// hot keys. PLUS rows are skipped.
        /// </summary>
        private void GetHotkeys_Click(object sender, EventArgs e)
        {
            try
            {
                SelectScale select = new SelectScale();
                select.SendToAll.Visible = false;
                int Port = 0;
                string IP = "", Group = "";
                foreach (DataGridViewRow row in ScaleGridView.Rows)
                {
                    string ip = row.Cells["IP"].Value.ToString();
                    string status = row.Cells["Status"].Value.ToString();
                    string model = row.Cells["Model"].Value.ToString();
                    // Precedence groups this as online AND (LSG or TSG or LS6). PLUS scales are
                    // left out of the list for hot keys.
                    if (status == "آنلاین" && model == "LSG" | model == "TSG" | model == "LS6")
                    {
                        select.ComboScales.Items.Add(ip);
                    }
                    // Any online row whose model is neither LSG nor TSG sets both dialog flags.
                    // One online LS6 or PLUS row is enough, whatever scale is picked later.
                    if (status == "آنلاین" && model != "LSG" && model != "TSG")
                    {
                        select.NotForLS6 = true;
                        select.NotForPlus = true;
                    }

                }
                // Only rows whose IP equals the picked text start a worker. Rows with other IPs
                // fall through without effect.
                if (select.ShowDialog() == DialogResult.OK)
                {
                    foreach (DataGridViewRow row in ScaleGridView.Rows)
                    {
                        string ip = row.Cells["IP"].Value.ToString();
                        int port = (int)row.Cells["Port"].Value;
                        string group = row.Cells["Group"].Value.ToString();
                        string model = row.Cells["Model"].Value.ToString();
                        bool AutoSend = Convert.ToBoolean(row.Cells["AutoSendItems"].Value);
                        bool AutoGet = Convert.ToBoolean(row.Cells["AutoGetInvoice"].Value);
                        if (ip == select.ComboScales.Text)
                        {
                            if (model == "LSG" | model == "TSG")
                            {

                                Group = group;
                                Port = port;
                                IP = ip;
                                Thread th = new Thread(() =>
                                {
                                    GetHotkey(ip, group, port, AutoGet);
                                });
                                th.Start();

                            }
                            else if (model == "PLUS")
                            {
                                // A PLUS row with the chosen IP starts no worker here.
                                continue;
                            }
                            else if (model == "LS6")
                            {
                                Group = group;
                                Port = port;
                                IP = ip;
                                Thread th = new Thread(() =>
                                {
                                    GetHotKeyAclas(ip, group, port, AutoGet);
                                });
                                th.Start();
                            }
                        }

                    }

                }

            }
            catch (Exception ex)
            {
                CreateError.InsertErrorLog("GetHotkeys_Click", ex.Message);
            }

        }
        /// <summary>
        /// Reads hot keys from a CyveVel scale matched on IP and port, and stores them for the
        /// row's group when the last entry reports 0.
        /// </summary>
        private void GetHotkey(string ip, string group, int port, bool autoget)
        {

            CyveVel.ScaleConnector Connector = null;
            try
            {
                PelroZa.PelroZa dorbevik = new PelroZa.PelroZa(ValneNoetting.Default.ConnectionString);
                lock (Scales)
                {
                    Connector = Scales.Where(x => x.IP.Equals(IPAddress.Parse(ip)) && x.Port == port).FirstOrDefault();
                }
                if (Connector != null)
                {
                    if (autoget)
                        Connector.StopGetInvoice();
                    System.Threading.Thread.Sleep(1000);
                    var hotkey = Connector.GetHotKey();
                    int result = 0;
                    // The last entry's code decides success. With no entries, result stays 0 and
                    // the empty set still goes to InsertHotKeys.
                    foreach (CyveVel.HotKeyItem record in hotkey)
                    {
                        result = record.Result;
                    }
                    CreateLog(Connector.IP.ToString(), "دریافت کلیدهای سریع", CyveVel.ErrorStrings.GetError(result));

                    if (result == 0)
                    {
                        // Unlike the item workers, no grid is refreshed after storing hot keys.
                        // Only the log entry records the outcome.
                        result = dorbevik.InsertHotKeys(hotkey, group);
                        CreateLog(Connector.IP.ToString(), "ذخیره کلیدهای سریع در پایگاه داده", Result.GetResult(result));
                    }
                }


            }
            catch (Exception ex)
            {
                CreateError.InsertErrorLog("GetHotkey", ex.Message);
            }
            finally
            {
                if (autoget && Connector != null)
                    Connector.StartGetInvoice();
            }
        }


        /// <summary>
        /// Reads hot keys from a TeldaVo scale matched by IP only and stores them through
        /// InsertHotKeysAclas, with the same pause, log and restart steps as GetHotkey.
        /// </summary>
        private void GetHotKeyAclas(string ip, string group, int port, bool autoget)
        {

            TeldaVo.ScaleConnector Connector = null;
            try
            {
                PelroZa.PelroZa dorbevik = new PelroZa.PelroZa(ValneNoetting.Default.ConnectionString);
                lock (AclasScales)
                {
                    Connector = AclasScales.Where(x => x.IP.Equals(IPAddress.Parse(ip))).FirstOrDefault();
                }
                if (Connector != null)
                {
                    if (autoget)
                        Connector.StopGetInvoice();
                    System.Threading.Thread.Sleep(2000);
                    var hotkey = Connector.GetHotKey();
                    int result = 0;
                    foreach (TeldaVo.HotKeyItem record in hotkey)
                    {
                        result = record.Result;
                    }
                    CreateLog(Connector.IP.ToString(), "دریافت کلیدهای سریع", TeldaVo.ErrorStrings.GetError(result));

                    if (result == 0)
                    {
                        // The third argument is always false on this path.
                        result = dorbevik.InsertHotKeysAclas(hotkey, group, false);
                        CreateLog(Connector.IP.ToString(), "ذخیره کلیدهای سریع در پایگاه داده", Result.GetResult(result));
                    }
                }


            }
            catch (Exception ex)
            {
                CreateError.InsertErrorLog("GetHotKeyAclas", ex.Message);
            }
            finally
            {
                if (autoget && Connector != null)
                    Connector.StartGetInvoice();
            }
        }

        /// <summary>
        /// Lets the user pick any online scale and starts a thread that reads its parameters into
        /// SpecGridView. The worker is chosen by model.
        /// </summary>
        private void GetSpec_Click(object sender, EventArgs e)
        {
            try
            {
                SelectScale select = new SelectScale();
                select.SendToAll.Visible = false;
                foreach (DataGridViewRow row in ScaleGridView.Rows)
                {
                    string ip = row.Cells["IP"].Value.ToString();
                    string status = row.Cells["Status"].Value.ToString();
                    string model = row.Cells["Model"].Value.ToString();
                    // Every online row is listed here, whatever its model. A model with no branch
                    // below starts nothing.
                    if (status == "آنلاین")
                    {
                        select.ComboScales.Items.Add(ip);
                    }

                }
                if (select.ShowDialog() == DialogResult.OK)
                {
                    foreach (DataGridViewRow row in ScaleGridView.Rows)
                    {
                        string ip = row.Cells["IP"].Value.ToString();
                        string id = row.Cells["PlusID"].Value.ToString();
                        string model = row.Cells["Model"].Value.ToString();
                        int port = (int)row.Cells["Port"].Value;
                        // Group is parsed as a number for this request. A non-numeric Group cell
                        // throws here and the catch ends the click before any thread starts.
                        int group = int.Parse(row.Cells["Group"].Value.ToString());
                        bool AutoSend = Convert.ToBoolean(row.Cells["AutoSendItems"].Value);
                        bool AutoGet = Convert.ToBoolean(row.Cells["AutoGetInvoice"].Value);
                        if (model == "LSG" | model == "TSG")
                        {
                            if (ip == select.ComboScales.Text)
                            {
                                // Set on the UI thread before the worker starts. "N0" shows the
                                // value as a whole number with group separators, so 12345.6
                                // appears as 12,346 under an en-US culture. The PLUS and LS6
                                // branches clear this format.
                                SpecValue.DefaultCellStyle.Format = "N0";
                                Thread th = new Thread(() =>
                                {
                                    GetSpecs(ip, group, port, AutoGet);

                                });
                                th.Start();

                            }
                        }
                        else if (model == "PLUS")
                        {
                            if (ip == select.ComboScales.Text)
                            {
                                // Cleared so values are shown as they are, without number
                                // formatting.
                                SpecValue.DefaultCellStyle.Format = "";
                                Thread th = new Thread(() =>
                                {
                                    GetSpecPlus(id);

                                });
                                th.Start();

                            }
                        }
                        else if (model == "LS6")
                        {
                            if (ip == select.ComboScales.Text)
                            {
                                SpecValue.DefaultCellStyle.Format = "";
                                Thread th = new Thread(() =>
                                {
                                    GetSpecAclas(ip, AutoGet);

                                });
                                th.Start();

                            }
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                CreateError.InsertErrorLog("GetSpec_Click", ex.Message);
            }

        }

        /// <summary>
        /// Reads parameters from a CyveVel scale and refills SpecGridView on the UI thread. Nothing
        /// is written to the database, and the group argument is not used in the body.
        /// </summary>
        private void GetSpecs(string ip, int group, int port, bool autoget)
        {

            CyveVel.ScaleConnector Connector = null;
            try
            {
                lock (Scales)
                {
                    Connector = Scales.Where(x => x.IP.Equals(IPAddress.Parse(ip)) && x.Port == port).FirstOrDefault();
                }
                if (Connector != null)
                {
                    if (autoget)
                        Connector.StopGetInvoice();
                    System.Threading.Thread.Sleep(1000);
                    var Specs = Connector.GetSpec();
                    int result = 0;
                    foreach (CyveVel.SpecItem record in Specs)
                    {
                        result = record.Result;
                    }
                    CreateLog(Connector.IP.ToString(), "دریافت پارامترها", CyveVel.ErrorStrings.GetError(result));
                    if (result == 0)
                    {
                        // The grid is cleared and refilled in one queued action, so the rows are
                        // only replaced when the fetch succeeded. A failed fetch leaves the
                        // previous rows in place.
                        BeginInvoke(new Action(() =>
                        {
                            SpecGridView.Rows.Clear();
                            foreach (CyveVel.SpecItem record in Specs)
                            {
                                // Each row has four cells: number and description joined by a
                                // space, the value, the scale IP, and the bare spec number. The IP
                                // cell keeps track of which scale each row came from.
                                SpecGridView.Rows.Add(record.SpecNo + " " + record.SpecDesc,
                                    record.SpecValue, ip, record.SpecNo);
                            }
                        }));

                    }

                }


            }
            catch (Exception ex)
            {
                CreateError.InsertErrorLog("GetSpecs", ex.Message);
            }
            finally
            {
                if (autoget && Connector != null)
                    Connector.StartGetInvoice();
            }
        }

        /// <summary>
        /// Asks a PLUS device for its parameters. This method only marks the request as a full
        /// parameter read and does not fill any grid itself.
        /// </summary>
        private void GetSpecPlus(string id)
        {
            try
            {
                SibeDorbevik_Device connector = null;
                lock (PlusScales)
                {
                    connector = PlusScales.Where(x => x.ID == id).FirstOrDefault();
                }
                if (connector != null)
                {
                    // GetParameterType is a single form field, set before the request to mark a
                    // full read. GetTextPlus sets the same field to a text read, so concurrent
                    // PLUS requests share one value.
                    GetParameterType = ValneNo.GetParameterType.GetAllSetting;
                    connector.Get_Parameters();
                }
                else
                {
                    CreateLog("", "ترازو آفلاین است", "ناموفق");
                }
            }
            catch (Exception ex)
            {
                CreateError.InsertErrorLog("GetSpecPlus", ex.Message);
            }
        }

        /// <summary>
        /// Reads settings from a TeldaVo scale matched by IP and lists them in SpecGridView. The
        /// PelroZa instance created here is not used in the body.
        /// </summary>
        private void GetSpecAclas(string ip,  bool autoget)
        {

            TeldaVo.ScaleConnector Connector = null;
            try
            {
                PelroZa.PelroZa dorbevik = new PelroZa.PelroZa(ValneNoetting.Default.ConnectionString);
                lock (AclasScales)
                {
                    Connector = AclasScales.Where(x => x.IP.Equals(IPAddress.Parse(ip))).FirstOrDefault();
                }
                if (Connector != null)
                {
                    if (autoget)
                        Connector.StopGetInvoice();
                    System.Threading.Thread.Sleep(2000);
                    // GetSetting returns a collection of parameters, and as elsewhere the last
                    // one's Result decides success.
                    var set = Connector.GetSetting();
                    int result = 0;
                    foreach (TeldaVo.Parameter record in set)
                    {
                        result = record.Result;
                    }
                    CreateLog(Connector.IP.ToString(), "دریافت پارامترها", TeldaVo.ErrorStrings.GetError(result));

                    if (result == 0)
                    {
                        BeginInvoke(new Action(() =>
                        {
                            SpecGridView.Rows.Clear();
                            foreach (TeldaVo.Parameter record in set)
                            {
                                // Aclas rows carry three cells (type, value, IP) and leave the
                                // fourth, spec-number column empty, unlike the CyveVel rows.
                                SpecGridView.Rows.Add(record.Type,
                                    record.Value, ip);
                            }
                        }));
                    }
                }


            }
            catch (Exception ex)
            {
                CreateError.InsertErrorLog("GetSpecAclas", ex.Message);
            }
            finally
            {
                if (autoget && Connector != null)
                    Connector.StartGetInvoice();
            }
        }
        /// <summary>
        /// Lets the user pick any online scale and starts a thread that reads its display and print
        /// texts into TextGridView, chosen by model.
        /// </summary>
        private void GetText_Click(object sender, EventArgs e)
        {

            try
            {
                SelectScale select = new SelectScale();
                select.SendToAll.Visible = false;
                foreach (DataGridViewRow row in ScaleGridView.Rows)
                {
                    string ip = row.Cells["IP"].Value.ToString();
                    string status = row.Cells["Status"].Value.ToString();
                    string model = row.Cells["Model"].Value.ToString();
                    if (status == "آنلاین")
                    {
                        select.ComboScales.Items.Add(ip);
                    }

                }
                if (select.ShowDialog() == DialogResult.OK)
                {
                    foreach (DataGridViewRow row in ScaleGridView.Rows)
                    {
                        string ip = row.Cells["IP"].Value.ToString();
                        int port = (int)row.Cells["Port"].Value;
                        string model = row.Cells["Model"].Value.ToString();
                        string id = row.Cells["PlusID"].Value.ToString();
                        bool AutoSend = Convert.ToBoolean(row.Cells["AutoSendItems"].Value);
                        bool AutoGet = Convert.ToBoolean(row.Cells["AutoGetInvoice"].Value);
                        // The model is tested before the IP here, the reverse of the item and hot
                        // key handlers. The outcome is the same: only rows with the chosen IP
                        // start a thread.
                        if (model == "LSG" | model == "TSG")
                        {
                            if (ip == select.ComboScales.Text)
                            {
                                Thread th = new Thread(() =>
                                {
                                    GetTexts(ip, port, AutoGet);

                                });
                                th.Start();

                            }
                        }
                        else if (model == "PLUS")
                        {
                            if (ip == select.ComboScales.Text)
                            {
                                Thread th = new Thread(() =>
                                {
                                    GetTextPlus(id);
                                });
                                th.Start();
                            }
                        }
                        else if (model == "LS6")
                        {
                            if (ip == select.ComboScales.Text)
                            {
                                Thread th = new Thread(() =>
                                {
                                    GetTextAclas(ip, AutoGet);
                                });
                                th.Start();

                            }
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                CreateError.InsertErrorLog("GetText_Click", ex.Message);
            }

        }
        /// <summary>
        /// Reads the text block of a CyveVel scale matched on IP and port and lists it in
        /// TextGridView.
        /// </summary>
        private void GetTexts(string ip, int port, bool autoget)
        {
            CyveVel.ScaleConnector Connector = null;
            try
            {
                lock (Scales)
                {
                    Connector = Scales.Where(x => x.IP.Equals(IPAddress.Parse(ip)) && x.Port == port).FirstOrDefault();
                }
                if (Connector != null)
                {
                    if (autoget)
                        Connector.StopGetInvoice();
                    System.Threading.Thread.Sleep(1000);
                    var text = Connector.GetText();
                    int result = 0;
                    // GetText returns a single object, so its own Result is the whole outcome and
                    // no loop is needed.
                    result = text.Result;
                    CreateLog(Connector.IP.ToString(), "دریافت متن ها", CyveVel.ErrorStrings.GetError(result));
                    if (result == 0)
                    {
                        BeginInvoke(new Action(() =>
                        {
                            TextGridView.Rows.Clear();
                            // Ten rows in fixed order: device name, store name, then texts 1 to 8.
                            // Each row carries the IP as its third cell.
                            TextGridView.Rows.Add("نام دستگاه", text.DeviceName, ip);
                            TextGridView.Rows.Add("نام فروشگاه", text.StorName, ip);
                            TextGridView.Rows.Add("متن 1", text.Text1, ip);
                            TextGridView.Rows.Add("متن 2", text.Text2, ip);
                            TextGridView.Rows.Add("متن 3", text.Text3, ip);
                            TextGridView.Rows.Add("متن 4", text.Text4, ip);
                            TextGridView.Rows.Add("متن 5", text.Text5, ip);
                            TextGridView.Rows.Add("متن 6", text.Text6, ip);
                            TextGridView.Rows.Add("متن 7", text.Text7, ip);
                            TextGridView.Rows.Add("متن 8", text.Text8, ip);
                        }));
                    }

                }


            }
            catch (Exception ex)
            {
                CreateError.InsertErrorLog("GetTexts", ex.Message);
            }
            finally
            {
                if (autoget && Connector != null)
                    Connector.StartGetInvoice();
            }
        }

        /// <summary>
        /// Asks a PLUS device for its parameters after marking the request as a text read. No grid
        /// is filled here.
        /// </summary>
        private void GetTextPlus(string id)
        {
            try
            {
                SibeDorbevik_Device connector = null;
                lock (PlusScales)
                {
                    connector = PlusScales.Where(x => x.ID == id).FirstOrDefault();
                }
                if (connector != null)
                {
                    // This shares the GetParameterType field with GetSpecPlus. Whichever ran last
                    // decides the value that the field holds.
                    GetParameterType = ValneNo.GetParameterType.GetTextSetting;
                    connector.Get_Parameters();
                }
                else
                {
                    CreateLog("", "ترازو آفلاین است", "ناموفق");
                }
            }
            catch (Exception ex)
            {
                CreateError.InsertErrorLog("GetTextPlus", ex.Message);
            }
        }
        /// <summary>
        /// Reads the text settings of a TeldaVo scale matched by IP and lists them in TextGridView,
        /// with a two second pause and the usual restart of polling.
        /// </summary>
        private void GetTextAclas(string ip, bool autoget)
        {

            TeldaVo.ScaleConnector Connector = null;
            try
            {
                PelroZa.PelroZa dorbevik = new PelroZa.PelroZa(ValneNoetting.Default.ConnectionString);
                lock (AclasScales)
                {
                    Connector = AclasScales.Where(x => x.IP.Equals(IPAddress.Parse(ip))).FirstOrDefault();
                }
                if (Connector != null)
                {
                    if (autoget)
                        Connector.StopGetInvoice();
                    System.Threading.Thread.Sleep(2000);
                    // A single text-settings object whose Result decides whether the grid is
                    // replaced.
                    var text = Connector.GetTextSetting();
                    int result = 0;
                    result = text.Result;
                    CreateLog(Connector.IP.ToString(), "دریافت متن ها", TeldaVo.ErrorStrings.GetError(result));

                    if (result == 0)
                    {
                        BeginInvoke(new Action(() =>
                        {
                            TextGridView.Rows.Clear();
                            // Three rows: the text printed at the start, the text printed at the
                            // end, and the display text, each tagged with the IP.
                            TextGridView.Rows.Add("متن ابتدای چاپ", text.HeadText, ip);
                            TextGridView.Rows.Add("متن انتهای چاپ", text.TailText, ip);
                            TextGridView.Rows.Add("متن نمایشگر", text.LCDText, ip);
                        }));
                    }
                }


            }
            catch (Exception ex)
            {
                CreateError.InsertErrorLog("GetTextAclas", ex.Message);
            }
            finally
            {
                if (autoget && Connector != null)
                    Connector.StartGetInvoice();
            }
        }

        /// <summary>
        /// Shows the full, unfiltered log. It runs on the UI thread, so errors go to a message box
        /// instead of the error log.
        /// </summary>
        private void btnRefreshLog_Click(object sender, EventArgs e)
        {
            try
            {
                txtBarcode.Text = "";
                // Both the binding filter and the saved LogFilterValue are cleared, so a later
                // filtered refresh also starts with no filter.
                dorbeVik_LogsBindingSource1.Filter = null;
                LogFilterValue = "";
                dorbeVik_LogsTableAdapter1.Fill(dorbevikScaleDataSet.DORBEVIK_Logs);
                // Clears the barcode box, refills the log table and updates the total labels, then
                // returns focus to the barcode box so the next scan goes there.
                ShowTotalsRecords("نمایش همه");
                txtBarcode.Focus();
                ShowTotalInvoice();
            }
            catch (Exception ex)
            {
                // Only the message is shown. The filter and barcode changes made before the
                // failing step remain in effect.
                MessageBox.Show(ex.Message, "Error");
            }
        }

        /// <summary>
        /// Reloads the log with the filter stored in LogFilterValue, which btnRefreshLog_Click
        /// resets to an empty string.
        /// </summary>
        private void btnRefreshLogFilter_Click(object sender, EventArgs e)
        {
            try
            {
                txtBarcode.Text = "";
                // The filter is applied before the fill, so the refilled rows appear already
                // filtered and the invoice totals are recomputed after them.
                dorbeVik_LogsBindingSource1.Filter = LogFilterValue;
                dorbeVik_LogsTableAdapter1.Fill(dorbevikScaleDataSet.DORBEVIK_Logs);
                ShowTotalInvoice();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error");
            }
        }
    }
}
