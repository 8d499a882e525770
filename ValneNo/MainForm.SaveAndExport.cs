/*
 * Exports the quick-key grids and the sales log grid to Excel workbooks, and saves product rows
 * and quick-key rows from the grids to the database through PelroZa. The product and quick-key
 * saves run on new threads. Their click handlers refuse a second start while SavePluDone or
 * SaveHotkeyDone is false, clear the flag before starting the thread, and each worker sets it back
 * in its finally block. Each worker turns grid rows into CyveVel items and collects the labels of
 * missing required fields in a string. If any items were collected, it may write price-change
 * records first, then calls the matching InsertSave method and writes the outcome with CreateLog.
 * The Excel exports fill a hidden workbook cell by cell, with headers in row 1, and save it only
 * when the file dialog returns OK.
 */
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using System.Reflection;
using CyveVel;
using PelroZa;
using System;
using Excel = Microsoft.Office.Interop.Excel;
using TeldaVo;

namespace ValneNo
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// SaveHotKey compares this with HotKeyMode.Aclas. Only in that mode does the EnabelCAclas
        /// setting reach InsertSaveHotKeys; every other mode passes false.
        /// </summary>
        private HotKeyMode hotkeymode;
        /// <summary>
        /// Source grid for btnExportInvoiceToExcel_Click. Every row, including the last, is written
        /// to the sheet.
        /// </summary>
        private DataGridView LogsGridView;
        /// <summary>
        /// The only quick-key grid that SaveHotKey reads. It is exported when tab 0 is selected.
        /// Both paths leave out the last row.
        /// </summary>
        private DataGridView KeyGridView1;
        /// <summary>
        /// SelectedIndex 0, 1 or 2 picks the grid that btnExportExcelKey_Click exports. Any other
        /// index writes no cells, and the empty workbook can still be saved.
        /// </summary>
        private TabControl KeyTabControl;
        /// <summary>
        /// Exported when tab 1 is selected. Every row is written, with no last-row skip.
        /// </summary>
        private DataGridView KeyGridView2;
        /// <summary>
        /// Exported when tab 2 is selected, with the same all-rows loop as KeyGridView2.
        /// </summary>
        private DataGridView KeyGridView3;
        private DataGridViewTextBoxColumn Group;
        /// <summary>
        /// Read by SavePlus and SavePlusHyper through cell names such as "PluNo" and "UnitPrice".
        /// Those names must match the column names of this grid, or the cell lookup throws.
        /// </summary>
        private DataGridView ItemGridView;
        private DataGridViewTextBoxColumn ItemClassCode;
        /// <summary>
        /// Read with Convert.ToBoolean: true maps to DeletePLUMode.DeleteOnly and false to
        /// NoDelete. An empty cell leaves the item's default value.
        /// </summary>
        private DataGridViewCheckBoxColumn DeleteFlag;
        /// <summary>
        /// Required in both product saves. An empty cell adds a missing-field label; otherwise
        /// Int32.Parse converts it.
        /// </summary>
        private DataGridViewTextBoxColumn PluNo;
        private DataGridViewTextBoxColumn ItemCode;
        /// <summary>
        /// Copied to the item, or set to "" when the cell is empty. SavePlusHyper uses it as the
        /// key for the old-price lookup.
        /// </summary>
        private DataGridViewTextBoxColumn IndexBarcode;
        private DataGridViewTextBoxColumn PluName;
        /// <summary>
        /// Parsed as an integer and cast to CyveVel.PluUnitType.
        /// </summary>
        private DataGridViewTextBoxColumn PluUnit;
        /// <summary>
        /// Required. It is parsed as Int32 and compared with the stored price when ChangePriceLog
        /// is on.
        /// </summary>
        private DataGridViewTextBoxColumn UnitPrice;
        private DataGridViewTextBoxColumn PrintFormat;
        private DataGridViewTextBoxColumn BarFormat;
        private DataGridViewTextBoxColumn BarFlags;
        private DataGridViewTextBoxColumn PluCost;
        private DataGridViewTextBoxColumn ShelfDate;
        private DataGridViewCheckBoxColumn ShelfDatePrint;
        private DataGridViewCheckBoxColumn SaleDatePrint;
        private DataGridViewCheckBoxColumn SaleTimePrint;
        /// <summary>
        /// Convert.ToBoolean maps true to PluMode.Tare and false to PluMode.NoTare.
        /// </summary>
        private DataGridViewCheckBoxColumn OnlyTare;
        private DataGridViewTextBoxColumn Tare;
        private DataGridViewTextBoxColumn TaxRate;
        private DataGridViewTextBoxColumn Text1;
        private DataGridViewTextBoxColumn Text2;
        private DataGridViewTextBoxColumn Text3;
        private DataGridViewTextBoxColumn Text4;
        private DataGridViewTextBoxColumn Text5;
        private DataGridViewTextBoxColumn Text6;
        private DataGridViewTextBoxColumn Text7;
        /// <summary>
        /// Starts true. Set to false while the product save runs and back to true in the workers'
        /// finally block. btnSavelPlu_Click starts a new save only when this is true.
        /// </summary>
        private bool SavePluDone=true;
        /// <summary>
        /// Same rule as SavePluDone, but for the quick-key save. btnSaveKeyAssign_Click clears it
        /// and SaveHotKey sets it again in finally.
        /// </summary>
        private bool SaveHotkeyDone=true;

        //#############################################
        #region btnExportExcelKey_Click :  export excel for hotkey assign
        private void btnExportExcelKey_Click(object sender, EventArgs e)
        {
            // Declared outside the try block so that finally can reach it and call Quit even when
            // the workbook code throws.
            Excel._Application excel = null;
            try
            {
                object misValue = System.Reflection.Missing.Value;
                // Starts a separate Excel process through COM interop. The rest of the method
                // drives it by remote calls.
                excel = new Excel.Application();
                // Adds one new workbook built from Excel's default template.
                Excel._Workbook wb = excel.Workbooks.Add(Type.Missing);
                Excel._Worksheet ws = null;
                // Keeps the Excel window hidden while cells are filled.
                excel.Visible = false;
                ws = (Excel.Worksheet)wb.Sheets["Sheet1"];
                ws = (Excel.Worksheet)wb.ActiveSheet;
                // Sets the sheet name that the saved file shows.
                ws.Name = "Sheet1";

                // The three SelectedIndex checks are separate ifs. Only one can match, so at most
                // one grid is written.
                if (KeyTabControl.SelectedIndex == 0)
                {
                    // Excel cells are 1-based. Column i takes the header of grid column i-1; with
                    // 3 columns, the headers fill cells (1,1), (1,2) and (1,3).
                    for (int i = 1; i < KeyGridView1.Columns.Count + 1; i++)
                    {
                        // Writes the header text, not the column's internal name.
                        ws.Cells[1, i] = KeyGridView1.Columns[i - 1].HeaderText;
                    }
                    // The last row is the placeholder for a new key (as in SaveHotKey), so it is
                    // left out.
                    for (int j = 0; j < KeyGridView1.Rows.Count - 1; j++)
                    {
                        // Grid row j goes to sheet row j+2 because row 1 holds the headers: grid
                        // row 0 lands in row 2, row 4 in row 6.
                        for (int k = 0; k < KeyGridView1.Columns.Count; k++)
                        {
                            // Each value is written as its ToString text, so numbers and flags
                            // arrive in Excel as strings.
                            ws.Cells[j + 2, k + 1] = KeyGridView1.Rows[j].Cells[k].Value.ToString();
                        }
                    }
                }
                // Same layout as tab 0, but the row loop below runs to Rows.Count, so the last
                // grid row is exported too.
                if (KeyTabControl.SelectedIndex == 1)
                {
                    for (int i = 1; i < KeyGridView2.Columns.Count + 1; i++)
                    {
                        ws.Cells[1, i] = KeyGridView2.Columns[i - 1].HeaderText;
                    }
                    // Covers every row of KeyGridView2.
                    for (int j = 0; j < KeyGridView2.Rows.Count; j++)
                    {
                        for (int k = 0; k < KeyGridView2.Columns.Count; k++)
                        {
                            ws.Cells[j + 2, k + 1] = KeyGridView2.Rows[j].Cells[k].Value.ToString();
                        }
                    }
                }
                // Same layout as tab 1, for KeyGridView3.
                if (KeyTabControl.SelectedIndex == 2)
                {
                    for (int i = 1; i < KeyGridView3.Columns.Count + 1; i++)
                    {
                        ws.Cells[1, i] = KeyGridView3.Columns[i - 1].HeaderText;
                    }
                    // Covers every row of KeyGridView3.
                    for (int j = 0; j < KeyGridView3.Rows.Count; j++)
                    {
                        for (int k = 0; k < KeyGridView3.Columns.Count; k++)
                        {
                            ws.Cells[j + 2, k + 1] = KeyGridView3.Rows[j].Cells[k].Value.ToString();
                        }
                    }
                }

                // The workbook is built before the dialog opens. Cancelling discards it; Quit
                // still runs, the log entry only for a saved file.
                SaveFileDialog sfg = new SaveFileDialog();
                // The dialog offers only .xlsx files.
                sfg.Filter = "ExcelCode Document(*.xlsx)|*.xlsx";
                // Default file name the dialog proposes; the user can change it.
                sfg.FileName = "لیست کلیدهای سریع";

                if (sfg.ShowDialog() == DialogResult.OK)
                {
                    // Optional SaveAs arguments are passed as Missing, so Excel uses its defaults.
                    // This includes the file format, while access mode is set to xlExclusive.
                    wb.SaveAs(sfg.FileName,
                             System.Reflection.Missing.Value,
                             System.Reflection.Missing.Value,
                             System.Reflection.Missing.Value,
                             System.Reflection.Missing.Value,
                             System.Reflection.Missing.Value,
                             Excel.XlSaveAsAccessMode.xlExclusive,
                             System.Reflection.Missing.Value,
                             System.Reflection.Missing.Value,
                             System.Reflection.Missing.Value,
                             System.Reflection.Missing.Value,
                             System.Reflection.Missing.Value);
                    // Called only after SaveAs returns, so a SaveAs exception skips this log entry
                    // and goes to the catch block.
                    CreateLog("نرم افزار", "ذخیره کلیدهای سریع در فایل اکسل", "موفق");
                }
            }
            catch (Exception ex)
            {
                // Any COM or grid error ends up here. The message shows the exception text in
                // right-to-left reading order, and nothing more is logged.
                MessageBox.Show("خطای زیر رخ داده است\n" + ex.Message, "خطا", MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1, MessageBoxOptions.RtlReading);
            }
            finally
            {
                // The hidden Excel instance is closed on every path, also after an exception.
                if (excel != null)
                    excel.Quit();
            }
        }
        #endregion
        //##############################################

        //#############################################
        #region btnExportInvoiceToExcel_Click :  export invoice log to excel
        private void btnExportInvoiceToExcel_Click(object sender, EventArgs e)
        {
            // Kept outside try so finally can quit the Excel process on every path.
            Excel._Application excel = null;
            try
            {
                object misValue = System.Reflection.Missing.Value;
                // Starts a hidden Excel instance, as in btnExportExcelKey_Click.
                excel = new Excel.Application();
                Excel._Workbook wb = excel.Workbooks.Add(Type.Missing);
                Excel._Worksheet ws = null;
                excel.Visible = false;
                ws = (Excel.Worksheet)wb.Sheets["Sheet1"];
                ws = (Excel.Worksheet)wb.ActiveSheet;
                // The sheet gets a fixed title instead of the default sheet name.
                ws.Name = "گزارش فروش";

                // Row 1 holds the headers, with column i taking grid column i-1 because Excel is
                // 1-based.
                for (int i = 1; i < LogsGridView.Columns.Count + 1; i++)
                {
                    ws.Cells[1, i] = LogsGridView.Columns[i - 1].HeaderText;
                }
                // Every row of LogsGridView is exported. Grid row j is written to sheet row j+2.
                for (int j = 0; j < LogsGridView.Rows.Count; j++)
                {
                    for (int k = 0; k < LogsGridView.Columns.Count; k++)
                    {
                        // Cell values are written as their ToString text.
                        ws.Cells[j + 2, k + 1] = LogsGridView.Rows[j].Cells[k].Value.ToString();
                    }
                }

                // The dialog opens after the whole sheet is built, so a large log is fully copied
                // before the user picks a file.
                SaveFileDialog sfg = new SaveFileDialog();
                // Restricts the dialog to .xlsx.
                sfg.Filter = "ExcelCode Document(*.xlsx)|*.xlsx";
                sfg.FileName = "گزارش فروش";

                // Without OK the file is not written and no export is logged.
                if (sfg.ShowDialog() == DialogResult.OK)
                {
                    // Same SaveAs call as the key export: default arguments plus exclusive access
                    // mode.
                    wb.SaveAs(sfg.FileName,
                             System.Reflection.Missing.Value,
                             System.Reflection.Missing.Value,
                             System.Reflection.Missing.Value,
                             System.Reflection.Missing.Value,
                             System.Reflection.Missing.Value,
                             Excel.XlSaveAsAccessMode.xlExclusive,
                             System.Reflection.Missing.Value,
                             System.Reflection.Missing.Value,
                             System.Reflection.Missing.Value,
                             System.Reflection.Missing.Value,
                             System.Reflection.Missing.Value);
                    // Logged only when SaveAs completed without throwing.
                    CreateLog("نرم افزار", "ذخیره فاکتورها در فایل اکسل", "موفق");
                }
            }
            catch (Exception ex)
            {
                // Errors from Excel or the grid show their message. The finally block still closes
                // Excel.
                MessageBox.Show("خطای زیر رخ داده است\n" + ex.Message, "خطا", MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1, MessageBoxOptions.RtlReading);
            }
            finally
            {
                // Quit closes the hidden instance; without it the Excel process would remain open.
                if (excel != null)
                    excel.Quit();
            }
        }
        #endregion
        //##############################################

        //#############################################
        #region btnSavelPlu_Click : save item information
        private void btnSavelPlu_Click(object sender, EventArgs e)
        {
            // False means a SavePlus or SavePlusHyper thread has not reached its finally block
            // yet.
            if(SavePluDone==false)
            {
                // Refuses the request; the running save is not affected.
                MessageBox.Show("ذخیره کالای دیگر در حال اجراست لطفاً تا تمام شدن آن صبر کنید", "خطا", MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1, MessageBoxOptions.RtlReading);
            }
            else
            {
                // Cleared before the worker starts, so a second quick click is refused.
                SavePluDone = false;
                // LannoBexMode picks the routine. SavePlusHyper always requires a group, looks up
                // old prices by IndexBarcode and stores through InsertSavePLUsHyper. SavePlus
                // looks up old prices by PluNo and stores through InsertSavePLUs.
                ValneNoetting st = new ValneNoetting();
                // The setting is read once per click. The thread started below makes its own
                // settings object again.
                if (st.LannoBexMode == false)
                {
                    // Start returns at once; the click handler does not wait for the save.
                    new Thread(SavePlus).Start();
                }
                else
                {
                    new Thread(SavePlusHyper).Start();
                }
            }
        }

        /// <summary>
        /// Reads every ItemGridView row into a PluItems object and stops the whole save at the
        /// first row with an empty required field. Required fields are PluNo, PluName, UnitPrice,
        /// and the group unless DisablePLUGroup is set. If all rows pass, it can write price-change
        /// records, looked up by PluNo, and then stores all items with InsertSavePLUs. Parse
        /// failures and database errors are shown by the catch block, and finally re-enables
        /// saving.
        /// </summary>
        private void SavePlus()
        {
            try
            {
            // The click handler cleared the flag. The finally block below restores it on every
            // exit path, including the early return.
            ValneNoetting st = new ValneNoetting();
            // One connection object serves the price lookups, the price log and the item insert
            // below.
            PelroZa.PelroZa sadrconnection = new PelroZa.PelroZa(ValneNoetting.Default.ConnectionString);
            // Holds only rows that passed validation. In this method it is stored only when every
            // row passed.
            List<CyveVel.PluItems> Dorbevik = new List<CyveVel.PluItems>();
            // Collects the labels of missing fields, each followed by ", ". An empty string means
            // the current row is complete.
            string DorbevikLastResult = "";
            // Compared with ItemGridView.RowCount, which equals the number of rows foreach visits,
            // so every row passes this check. SaveHotKey uses RowCount - 1 instead.
            int DorbevikCounter = 0;
            foreach (DataGridViewRow OneRow in ItemGridView.Rows)
            {
                if (DorbevikCounter < ItemGridView.RowCount)
                {
                    DorbevikCounter += 1;
                    //###########
                    #region Scale.ItemUpdate
                    CyveVel.PluItems PluItemUpdate = new CyveVel.PluItems();
                    // Group is required unless DisablePLUGroup is set. In that case an empty group
                    // becomes "0" instead of a missing-field label.
                    if (string.IsNullOrEmpty(OneRow.Cells["ItemClassCode"].Value.ToString()))
                    {
                        if (st.DisablePLUGroup)
                            PluItemUpdate.Group = "0";
                        else DorbevikLastResult += "گروه, ";
                    }
                    else PluItemUpdate.Group = OneRow.Cells["ItemClassCode"].Value.ToString();
                    // An empty DeleteFlag cell leaves DeleteFlag at the PluItems default.
                    if (!string.IsNullOrEmpty(OneRow.Cells["DeleteFlag"].Value.ToString()))
                    {
                        if (Convert.ToBoolean(OneRow.Cells["DeleteFlag"].Value) == true)
                            PluItemUpdate.DeleteFlag = DeletePLUMode.DeleteOnly;
                        else PluItemUpdate.DeleteFlag = DeletePLUMode.NoDelete;
                    }
                    // Int32.Parse throws FormatException on non-numeric text. The catch block at
                    // the end handles it, and nothing is stored.
                    if (String.IsNullOrEmpty(OneRow.Cells["PluNo"].Value.ToString()))
                        DorbevikLastResult += "شماره کالا, ";
                    else PluItemUpdate.PluNo = Int32.Parse(OneRow.Cells["PluNo"].Value.ToString());
                    // Optional numeric fields such as BarFlags, BarFormat and PluCost are set only
                    // when the cell has text; otherwise the item keeps its default value.
                    if (!string.IsNullOrEmpty(OneRow.Cells["BarFlags"].Value.ToString()))
                    {
                        PluItemUpdate.BarFlags = Int32.Parse(OneRow.Cells["BarFlags"].Value.ToString());
                    }
                    if (!string.IsNullOrEmpty(OneRow.Cells["BarFormat"].Value.ToString()))
                    {
                        PluItemUpdate.BarFormat = Int32.Parse(OneRow.Cells["BarFormat"].Value.ToString());
                    }
                    // Optional text fields are set to "" when empty, so the item never carries a
                    // null for them.
                    if (!string.IsNullOrEmpty(OneRow.Cells["IndexBarcode"].Value.ToString()))
                        PluItemUpdate.IndexBarcode = OneRow.Cells["IndexBarcode"].Value.ToString();
                    else PluItemUpdate.IndexBarcode = "";
                    if (!string.IsNullOrEmpty(OneRow.Cells["ItemCode"].Value.ToString()))
                        PluItemUpdate.ItemCode = OneRow.Cells["ItemCode"].Value.ToString();
                    else PluItemUpdate.ItemCode = "";
                    if (!string.IsNullOrEmpty(OneRow.Cells["PluCost"].Value.ToString()))
                        PluItemUpdate.PluCost = Int32.Parse(OneRow.Cells["PluCost"].Value.ToString());
                    // Required. An empty name adds its label and the row is rejected below.
                    if (String.IsNullOrEmpty(OneRow.Cells["PluName"].Value.ToString()))
                        DorbevikLastResult += "نام کالا, ";
                    else PluItemUpdate.PluName = OneRow.Cells["PluName"].Value.ToString();
                    // The integer in the cell is cast straight to PluUnitType. The cast itself
                    // does not check that the value is a defined member.
                    if (!string.IsNullOrEmpty(OneRow.Cells["PluUnit"].Value.ToString()))
                    {
                        PluItemUpdate.PluUnit = (CyveVel.PluUnitType)Int32.Parse(OneRow.Cells["PluUnit"].Value.ToString());
                    }
                    if (!string.IsNullOrEmpty(OneRow.Cells["PrintFormat"].Value.ToString()))
                    {
                        PluItemUpdate.PrintFormat = int.Parse(OneRow.Cells["PrintFormat"].Value.ToString());
                    }
                    // The integer in the cell is cast to PrintorNotType, like SaleTimePrint and
                    // ShelfDatePrint below.
                    if (!string.IsNullOrEmpty(OneRow.Cells["SaleDatePrint"].Value.ToString()))
                        PluItemUpdate.SaleDatePrint = (PrintorNotType)Int32.Parse(OneRow.Cells["SaleDatePrint"].Value.ToString());
                    if (!string.IsNullOrEmpty(OneRow.Cells["SaleTimePrint"].Value.ToString()))
                        PluItemUpdate.SaleTimePrint = (PrintorNotType)Int32.Parse(OneRow.Cells["SaleTimePrint"].Value.ToString());
                    // Set the same way for every row; no cell controls it.
                    PluItemUpdate.SendType = SendType.UnicodeUpdate;
                    if (!string.IsNullOrEmpty(OneRow.Cells["ShelfDate"].Value.ToString()))
                        PluItemUpdate.ShelfDate = Int32.Parse(OneRow.Cells["ShelfDate"].Value.ToString());
                    if (!string.IsNullOrEmpty(OneRow.Cells["ShelfDatePrint"].Value.ToString()))
                        PluItemUpdate.ShelfDatePrint = (PrintorNotType)Int32.Parse(OneRow.Cells["ShelfDatePrint"].Value.ToString());
                    if (!string.IsNullOrEmpty(OneRow.Cells["Tare"].Value.ToString()))
                        PluItemUpdate.Tare = Convert.ToDouble(OneRow.Cells["Tare"].Value.ToString());
                    // An empty OnlyTare cell leaves PluMode at its default.
                    if (!string.IsNullOrEmpty(OneRow.Cells["OnlyTare"].Value.ToString()))
                    {
                        if (Convert.ToBoolean(OneRow.Cells["OnlyTare"].Value) == true)
                            PluItemUpdate.PluMode = PluMode.Tare;
                        else PluItemUpdate.PluMode = PluMode.NoTare;
                    }
                    // Parsed with the current culture, like Tare.
                    if (!string.IsNullOrEmpty(OneRow.Cells["TaxRate"].Value.ToString()))
                        PluItemUpdate.TaxRate = Convert.ToDouble(OneRow.Cells["TaxRate"].Value.ToString());
                    // Text1 to Text7 are optional and become "" when empty.
                    if (!string.IsNullOrEmpty(OneRow.Cells["Text1"].Value.ToString()))
                        PluItemUpdate.Text1 = OneRow.Cells["Text1"].Value.ToString();
                    else PluItemUpdate.Text1 = "";
                    if (!string.IsNullOrEmpty(OneRow.Cells["Text2"].Value.ToString()))
                        PluItemUpdate.Text2 = OneRow.Cells["Text2"].Value.ToString();
                    else PluItemUpdate.Text2 = "";
                    if (!string.IsNullOrEmpty(OneRow.Cells["Text3"].Value.ToString()))
                        PluItemUpdate.Text3 = OneRow.Cells["Text3"].Value.ToString();
                    else PluItemUpdate.Text3 = "";
                    if (!string.IsNullOrEmpty(OneRow.Cells["Text4"].Value.ToString()))
                        PluItemUpdate.Text4 = OneRow.Cells["Text4"].Value.ToString();
                    else PluItemUpdate.Text4 = "";
                    if (!string.IsNullOrEmpty(OneRow.Cells["Text5"].Value.ToString()))
                        PluItemUpdate.Text5 = OneRow.Cells["Text5"].Value.ToString();
                    else PluItemUpdate.Text5 = "";
                    if (!string.IsNullOrEmpty(OneRow.Cells["Text6"].Value.ToString()))
                        PluItemUpdate.Text6 = OneRow.Cells["Text6"].Value.ToString();
                    else PluItemUpdate.Text6 = "";
                    if (!string.IsNullOrEmpty(OneRow.Cells["Text7"].Value.ToString()))
                        PluItemUpdate.Text7 = OneRow.Cells["Text7"].Value.ToString();
                    else PluItemUpdate.Text7 = "";
                    // Required last field. For example, a row with empty PluName and UnitPrice
                    // ends with two labels in DorbevikLastResult and is rejected.
                    if (String.IsNullOrEmpty(OneRow.Cells["UnitPrice"].Value.ToString()))
                        DorbevikLastResult += "قیمت واحد, ";
                    else PluItemUpdate.UnitPrice = Int32.Parse(OneRow.Cells["UnitPrice"].Value.ToString());

                    // DorbevikLastResult is never cleared between rows. After the first row with a
                    // missing field, the message lists that row's gaps and the method returns. No
                    // rows are stored and no price log is written.
                    if (DorbevikLastResult == "")
                        Dorbevik.Add(PluItemUpdate);
                    else
                    {
                        // Lists the labels of every empty required field in the failing row.
                        MessageBox.Show("مقادیر زیر نمی توانند خالی باشند:\r\n" + DorbevikLastResult);
                        // Leaves the method before any database call. The finally block still
                        // restores SavePluDone.
                        return;
                    }
                    #endregion
                }
            }

            // Nonzero here only when every row passed. An empty grid reaches the else branch and
            // logs a failure entry.
            if (Dorbevik.Count != 0)
            {
                // Price-change records are built only when the ChangePriceLog setting is on.
                if(st.ChangePriceLog)
                {
                    // Format for the timestamp of each price record: year-month-day, then a
                    // 24-hour time.
                    string ChangePriceTime = "yyyy-MM-dd HH:mm:ss";
                    // Read once, so every record from this save has the same timestamp.
                    DateTime tNow = DateTime.Now;
                    List<PriceLogDetail> priceLogs = new List<PriceLogDetail>();
                    // Dorbevik still holds the new prices, and the items are not yet inserted, so
                    // the database still returns the old prices.
                    foreach(var read in Dorbevik)
                    {
                        // The stored price is looked up by PluNo. Example: stored 12000 and grid
                        // 12500 gives a record with LastPrice 12000 and NewPrice 12500; equal
                        // prices give no record.
                        if(read.UnitPrice != sadrconnection.CheckPriceChangePLU(read.PluNo))
                        {
                            PriceLogDetail priceLog = new PriceLogDetail();
                            // Queries the stored price a second time for the LastPrice field.
                            priceLog.LastPrice = sadrconnection.CheckPriceChangePLU(read.PluNo);
                            priceLog.IndexBarcode = read.IndexBarcode;
                            priceLog.NewPrice = read.UnitPrice;
                            priceLog.PluName = read.PluName;
                            priceLog.PluNo = read.PluNo;
                            // Every record carries the fixed user name "Admin".
                            priceLog.User = "Admin";
                            // Invariant culture makes the text independent of the system's
                            // culture, calendar and digits.
                            priceLog.DateTime = tNow.ToString(ChangePriceTime, System.Globalization.CultureInfo.InvariantCulture);
                            priceLogs.Add(priceLog);
                        }
                    }
                    // Nothing is inserted or exported when no price changed.
                    if (priceLogs.Count!=0)
                    {
                        // The returned code goes to Result.GetResult, which supplies the result
                        // text for the log entry.
                        int PriceLogResult = sadrconnection.InsertPriceLog(priceLogs);
                        CreateLog("نرم افزار", "ذخیره سوابق تغییر قیمت", Result.GetResult(PriceLogResult));
                        // The automatic export receives only the changed items collected in priceLogs,
                        // never the full item list.
                        if (st.AutoExportPriceLog)
                            AutoExportPriceChangeLog(priceLogs);
                    }
                }
                
                // Runs after the price comparison. Inserting first would make each lookup return
                // the new price, and no change would be found.
                int result = sadrconnection.InsertSavePLUs(Dorbevik);
                // The insert result code becomes the log entry's result text.
                CreateLog("نرم افزار", "ذخیره تمام کالاها", Result.GetResult(result));
            }
            else
            {
                // Reached when ItemGridView has no rows.
                CreateLog("نرم افزار", "کالایی برای ذخیره وجود ندارد", "ناموفق");
            }
            }catch(Exception ex)
            {
                // Catches parse, conversion and database errors from any step. Steps done before
                // the error, such as the price log, remain.
                MessageBox.Show("خطای زیر رخ داده است\r\n" + ex.Message, "اخطار", MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1, MessageBoxOptions.RtlReading);
            }
            finally
            {
                // Runs on every exit, including the early return, so the next click can start a
                // save.
                SavePluDone = true;
            }
        }

        /// <summary>
        /// Same row reading as SavePlus, with four differences. An empty group is always rejected.
        /// The loop breaks at the first incomplete row, so rows before it are still stored. Old
        /// prices are looked up by IndexBarcode through CheckPriceChange. Items are stored with
        /// InsertSavePLUsHyper.
        /// </summary>
        private void SavePlusHyper()
        {
            try
            {
            ValneNoetting st = new ValneNoetting();
            // A single connection for the lookups and inserts of this save.
            PelroZa.PelroZa sadrconnection = new PelroZa.PelroZa(ValneNoetting.Default.ConnectionString);
            List<CyveVel.PluItems> Dorbevik = new List<CyveVel.PluItems>();
            string DorbevikLastResult = "";
            int DorbevikCounter = 0;
            foreach (DataGridViewRow OneRow in ItemGridView.Rows)
            {
                // Always true inside this foreach, as in SavePlus; every row is visited until a
                // break.
                if (DorbevikCounter < ItemGridView.RowCount)
                {
                    DorbevikCounter += 1;
                    //###########
                    #region Scale.ItemUpdate
                    CyveVel.PluItems PluItemUpdate = new CyveVel.PluItems();
                    // There is no DisablePLUGroup fallback here, so an empty group always adds a
                    // missing-field label.
                    if (String.IsNullOrEmpty(OneRow.Cells["ItemClassCode"].Value.ToString()))
                        DorbevikLastResult += "گروه, ";
                    else PluItemUpdate.Group = OneRow.Cells["ItemClassCode"].Value.ToString();
                    if (!string.IsNullOrEmpty(OneRow.Cells["DeleteFlag"].Value.ToString()))
                    {
                        if (Convert.ToBoolean(OneRow.Cells["DeleteFlag"].Value) == true)
                            PluItemUpdate.DeleteFlag = DeletePLUMode.DeleteOnly;
                        else PluItemUpdate.DeleteFlag = DeletePLUMode.NoDelete;
                    }
                    // Required. Non-numeric text throws and reaches the catch block.
                    if (String.IsNullOrEmpty(OneRow.Cells["PluNo"].Value.ToString()))
                        DorbevikLastResult += "شماره کالا, ";
                    else PluItemUpdate.PluNo = Int32.Parse(OneRow.Cells["PluNo"].Value.ToString());
                    if (!string.IsNullOrEmpty(OneRow.Cells["BarFlags"].Value.ToString()))
                    {
                        PluItemUpdate.BarFlags = Int32.Parse(OneRow.Cells["BarFlags"].Value.ToString());
                    }
                    if (!string.IsNullOrEmpty(OneRow.Cells["BarFormat"].Value.ToString()))
                    {
                        PluItemUpdate.BarFormat = Int32.Parse(OneRow.Cells["BarFormat"].Value.ToString());
                    }
                    // An empty barcode becomes "", and the price lookup below runs with that
                    // value.
                    if (!string.IsNullOrEmpty(OneRow.Cells["IndexBarcode"].Value.ToString()))
                        PluItemUpdate.IndexBarcode = OneRow.Cells["IndexBarcode"].Value.ToString();
                    else PluItemUpdate.IndexBarcode = "";
                    if (!string.IsNullOrEmpty(OneRow.Cells["ItemCode"].Value.ToString()))
                        PluItemUpdate.ItemCode = OneRow.Cells["ItemCode"].Value.ToString();
                    else PluItemUpdate.ItemCode = "";
                    if (!string.IsNullOrEmpty(OneRow.Cells["PluCost"].Value.ToString()))
                        PluItemUpdate.PluCost = Int32.Parse(OneRow.Cells["PluCost"].Value.ToString());
                    // Required, as in SavePlus.
                    if (String.IsNullOrEmpty(OneRow.Cells["PluName"].Value.ToString()))
                        DorbevikLastResult += "نام کالا, ";
                    else PluItemUpdate.PluName = OneRow.Cells["PluName"].Value.ToString();
                    if (!string.IsNullOrEmpty(OneRow.Cells["PluUnit"].Value.ToString()))
                    {
                        PluItemUpdate.PluUnit = (CyveVel.PluUnitType)Int32.Parse(OneRow.Cells["PluUnit"].Value.ToString());
                    }
                    if (!string.IsNullOrEmpty(OneRow.Cells["PrintFormat"].Value.ToString()))
                    {
                        PluItemUpdate.PrintFormat = int.Parse(OneRow.Cells["PrintFormat"].Value.ToString());
                    }
                    if (!string.IsNullOrEmpty(OneRow.Cells["SaleDatePrint"].Value.ToString()))
                        PluItemUpdate.SaleDatePrint = (PrintorNotType)Int32.Parse(OneRow.Cells["SaleDatePrint"].Value.ToString());
                    if (!string.IsNullOrEmpty(OneRow.Cells["SaleTimePrint"].Value.ToString()))
                        PluItemUpdate.SaleTimePrint = (PrintorNotType)Int32.Parse(OneRow.Cells["SaleTimePrint"].Value.ToString());
                    // Set for every row, as in SavePlus.
                    PluItemUpdate.SendType = SendType.UnicodeUpdate;
                    if (!string.IsNullOrEmpty(OneRow.Cells["ShelfDate"].Value.ToString()))
                        PluItemUpdate.ShelfDate = Int32.Parse(OneRow.Cells["ShelfDate"].Value.ToString());
                    if (!string.IsNullOrEmpty(OneRow.Cells["ShelfDatePrint"].Value.ToString()))
                        PluItemUpdate.ShelfDatePrint = (PrintorNotType)Int32.Parse(OneRow.Cells["ShelfDatePrint"].Value.ToString());
                    // Converted with the current culture's number format.
                    if (!string.IsNullOrEmpty(OneRow.Cells["Tare"].Value.ToString()))
                        PluItemUpdate.Tare = Convert.ToDouble(OneRow.Cells["Tare"].Value.ToString());
                    if (!string.IsNullOrEmpty(OneRow.Cells["OnlyTare"].Value.ToString()))
                    {
                        if (Convert.ToBoolean(OneRow.Cells["OnlyTare"].Value) == true)
                            PluItemUpdate.PluMode = PluMode.Tare;
                        else PluItemUpdate.PluMode = PluMode.NoTare;
                    }
                    if (!string.IsNullOrEmpty(OneRow.Cells["TaxRate"].Value.ToString()))
                        PluItemUpdate.TaxRate = Convert.ToDouble(OneRow.Cells["TaxRate"].Value.ToString());
                    if (!string.IsNullOrEmpty(OneRow.Cells["Text1"].Value.ToString()))
                        PluItemUpdate.Text1 = OneRow.Cells["Text1"].Value.ToString();
                    else PluItemUpdate.Text1 = "";
                    if (!string.IsNullOrEmpty(OneRow.Cells["Text2"].Value.ToString()))
                        PluItemUpdate.Text2 = OneRow.Cells["Text2"].Value.ToString();
                    else PluItemUpdate.Text2 = "";
                    if (!string.IsNullOrEmpty(OneRow.Cells["Text3"].Value.ToString()))
                        PluItemUpdate.Text3 = OneRow.Cells["Text3"].Value.ToString();
                    else PluItemUpdate.Text3 = "";
                    if (!string.IsNullOrEmpty(OneRow.Cells["Text4"].Value.ToString()))
                        PluItemUpdate.Text4 = OneRow.Cells["Text4"].Value.ToString();
                    else PluItemUpdate.Text4 = "";
                    if (!string.IsNullOrEmpty(OneRow.Cells["Text5"].Value.ToString()))
                        PluItemUpdate.Text5 = OneRow.Cells["Text5"].Value.ToString();
                    else PluItemUpdate.Text5 = "";
                    if (!string.IsNullOrEmpty(OneRow.Cells["Text6"].Value.ToString()))
                        PluItemUpdate.Text6 = OneRow.Cells["Text6"].Value.ToString();
                    else PluItemUpdate.Text6 = "";
                    if (!string.IsNullOrEmpty(OneRow.Cells["Text7"].Value.ToString()))
                        PluItemUpdate.Text7 = OneRow.Cells["Text7"].Value.ToString();
                    else PluItemUpdate.Text7 = "";
                    // Required. Parsed as Int32 for storing and for the price comparison.
                    if (String.IsNullOrEmpty(OneRow.Cells["UnitPrice"].Value.ToString()))
                        DorbevikLastResult += "قیمت واحد, ";
                    else PluItemUpdate.UnitPrice = Int32.Parse(OneRow.Cells["UnitPrice"].Value.ToString());

                    if (DorbevikLastResult == "")
                        Dorbevik.Add(PluItemUpdate);
                    else
                    {
                        MessageBox.Show("مقادیر زیر نمی توانند خالی باشند:\r\n" + DorbevikLastResult);
                        // break, not return. Rows already added to Dorbevik before the incomplete
                        // row go on to the price log and InsertSavePLUsHyper.
                        break;
                    }
                    #endregion
                }
            }

            // May be nonzero even after an incomplete row, because break keeps the rows before it.
            // If the first row is incomplete, the list is empty and the failure entry is logged.
            if (Dorbevik.Count != 0)
            {
                // Same price-log flow as SavePlus, keyed by barcode.
                if (st.ChangePriceLog)
                {
                    string ChangePriceTime = "yyyy-MM-dd HH:mm:ss";
                    // One timestamp shared by every record of this save.
                    DateTime tNow = DateTime.Now;
                    List<PriceLogDetail> priceLogs = new List<PriceLogDetail>();
                    foreach (var read in Dorbevik)
                    {
                        // Compares with the price stored for the barcode. Example: stored 8000 and
                        // grid 8000 gives no record.
                        if (read.UnitPrice != sadrconnection.CheckPriceChange(read.IndexBarcode))
                        {
                            PriceLogDetail priceLog = new PriceLogDetail();
                            // Queries the stored price again to fill LastPrice.
                            priceLog.LastPrice = sadrconnection.CheckPriceChange(read.IndexBarcode);
                            priceLog.IndexBarcode = read.IndexBarcode;
                            priceLog.NewPrice = read.UnitPrice;
                            priceLog.PluName = read.PluName;
                            priceLog.PluNo = read.PluNo;
                            // Fixed user name, as in SavePlus.
                            priceLog.User = "Admin";
                            priceLog.DateTime = tNow.ToString(ChangePriceTime, System.Globalization.CultureInfo.InvariantCulture);
                            priceLogs.Add(priceLog);
                        }
                    }
                    if (priceLogs.Count != 0)
                    {
                        // Written before the items, while the database still holds the old prices.
                        int PriceLogResult = sadrconnection.InsertPriceLog(priceLogs);
                        CreateLog("نرم افزار", "ذخیره سوابق تغییر قیمت", Result.GetResult(PriceLogResult));
                        // Only the changed items are exported.
                        if (st.AutoExportPriceLog)
                            AutoExportPriceChangeLog(priceLogs);
                    }
                }
                
                // Stores the collected items through the Hyper insert routine.
                int result = sadrconnection.InsertSavePLUsHyper(Dorbevik);
                CreateLog("نرم افزار", "ذخیره تمام کالاها", Result.GetResult(result));
            }
            else
            {
                // Reached when the first row is incomplete or the grid is empty.
                CreateLog("نرم افزار", "کالایی برای ذخیره وجود ندارد", "ناموفق");
            }
            }
            catch(Exception ex)
            {
                // Shows parse, conversion and database errors. Nothing written before the error is
                // undone.
                MessageBox.Show("خطای زیر رخ داده است\r\n" + ex.Message, "اخطار", MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1, MessageBoxOptions.RtlReading);
            }
            finally
            {
                // Restores the flag on every exit so the next save can start.
                SavePluDone = true;
            }
        }
        #endregion
        //#############################################

        //#############################################
        #region btnSaveKeyAssign_Click : save quickkey 
        private void btnSaveKeyAssign_Click(object sender, EventArgs e)
        {
            // False while a SaveHotKey thread is still running.
            if(SaveHotkeyDone == false)
            {
                MessageBox.Show("ذخیره کلید سریع دیگر در حال اجراست لطفاً تا تمام شدن آن صبر کنید", "خطا", MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1, MessageBoxOptions.RtlReading);
            }
            else
            {
                // Cleared on the UI thread before the worker starts, so a second click arriving
                // before the thread runs is refused.
                SaveHotkeyDone = false;
                // Runs the quick-key save in the background; the handler returns at once.
                new Thread(SaveHotKey).Start();
            }
        }

        /// <summary>
        /// Reads KeyGridView1 rows into HotKeyItem objects. Group, PLU number, key number and page
        /// number are required, and the group may fall back to "0" when DisableKeyGroup is set. The
        /// loop stops at the first incomplete row but keeps the rows before it. If any items were
        /// collected, they are stored with InsertSaveHotKeys, using a flag that depends on
        /// hotkeymode and EnabelCAclas.
        /// </summary>
        private void SaveHotKey()
        {
            try
            {
                //###########
                PelroZa.PelroZa sadrconnection = new PelroZa.PelroZa(ValneNoetting.Default.ConnectionString);
                ValneNoetting st = new ValneNoetting();
                // Grows row by row until the first incomplete row.
                List<CyveVel.HotKeyItem> Dorbevik = new List<CyveVel.HotKeyItem>();
                // Empty while every required key field is present; the labels are appended with ",
                // ".
                string DorbevikLastResult = "";
                int DorbevikCounter = 0;
                // Only KeyGridView1 is saved. The rows of KeyGridView2 and KeyGridView3 are not
                // read here.
                foreach (DataGridViewRow OneRow in KeyGridView1.Rows)
                {
                    // RowCount - 1 skips the last row. Example: with 5 rows, the counter passes
                    // for the first 4 rows and the 5th is skipped.
                    if (DorbevikCounter < KeyGridView1.RowCount - 1)
                    {
                        DorbevikCounter += 1;
                        #region Scale.HotKeyAssign
                        //###########
                        CyveVel.HotKeyItem hotkey = new CyveVel.HotKeyItem();
                        // An empty group becomes "0" when DisableKeyGroup is set; otherwise it is
                        // reported as missing.
                        if (String.IsNullOrEmpty(OneRow.Cells["KeyClassCode"].Value.ToString()))
                        {
                            if (st.DisableKeyGroup)
                                hotkey.Group = "0";
                            else DorbevikLastResult += "گروه, ";
                        }
                        else hotkey.Group = OneRow.Cells["KeyClassCode"].Value.ToString();
                        // Required. Int32.Parse throws on non-numeric text, and the catch block
                        // handles it.
                        if (String.IsNullOrEmpty(OneRow.Cells["KeyPluNo"].Value.ToString()))
                            DorbevikLastResult += "شماره کالا, ";
                        else hotkey.PluNo = Int32.Parse(OneRow.Cells["KeyPluNo"].Value.ToString());
                        // Required key number, parsed the same way.
                        if (String.IsNullOrEmpty(OneRow.Cells["KeyNo"].Value.ToString()))
                            DorbevikLastResult += "شماره کلید, ";
                        else hotkey.KeyNo = Int32.Parse(OneRow.Cells["KeyNo"].Value.ToString());
                        // Required page number, parsed the same way.
                        if (String.IsNullOrEmpty(OneRow.Cells["PageNo"].Value.ToString()))
                            DorbevikLastResult += "شماره صفحه, ";
                        else hotkey.PageNo = Int32.Parse(OneRow.Cells["PageNo"].Value.ToString());

                        //###########
                        if (DorbevikLastResult == "")
                            Dorbevik.Add(hotkey);
                        else
                        {
                            // DorbevikLastResult is not cleared, so the loop stops at the first
                            // row that lacks a field. The rows before it are kept.
                            MessageBox.Show("مقادیر زیر نمی توانند خالی باشند\r\n" + DorbevikLastResult);
                            // Leaves the loop. Rows collected before this row are still stored
                            // below.
                            break;
                        }
                        #endregion
                    }
                }

                // Empty when the grid has only its last row or when the first row is incomplete.
                if (Dorbevik.Count != 0)
                {
                    // Holds the code returned by InsertSaveHotKeys for the log entry.
                    int result = 0;
                    // The second argument of InsertSaveHotKeys can be true only in Aclas mode with
                    // EnabelCAclas on.
                    if (hotkeymode == HotKeyMode.Aclas)
                    {
                        // The EnabelCAclas setting decides the flag in Aclas mode.
                        if (st.EnabelCAclas)
                            result = sadrconnection.InsertSaveHotKeys(Dorbevik, true);
                        else result = sadrconnection.InsertSaveHotKeys(Dorbevik, false);
                    }
                    else
                    {

                        // Every mode other than Aclas passes false.
                        result = sadrconnection.InsertSaveHotKeys(Dorbevik, false);
                    }
                    // Result.GetResult turns the insert code into the log result text.
                    CreateLog("نرم افزار", "ذخیره تمام کلیدهای سریع", Result.GetResult(result));
                }
                else
                {
                    // Logs a failure entry when no key row was collected.
                    CreateLog("نرم افزار", "کلید سریع برای ذخیره وجود ندارد", "ناموفق");
                }
            }
            catch (Exception ex)
            {
                // Parse and database errors are shown. Nothing written before the error is undone.
                MessageBox.Show("خطای زیر رخ داده است\r\n" + ex.Message, "اخطار", MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1, MessageBoxOptions.RtlReading);
            }
            finally
            {
                // Always re-enables the quick-key save, whether it succeeded, failed or threw.
                SaveHotkeyDone = true;
            }
        }
        #endregion
        //#############################################

        //#############################################
        #region btnSaveGroup_Click : save groups
        private void btnSaveGroup_Click(object sender, EventArgs e)
        {
            // Unlike the product and quick-key saves, no busy flag is checked here. The save runs
            // on the UI thread, which owns the grid and the message boxes, after this click.
            BeginInvoke(new Action(SaveGroup));
        }
        #endregion
        //#############################################
    }
}
