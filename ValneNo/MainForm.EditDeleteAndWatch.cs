/*
 * Adds or edits one PLU record through the EditPLU dialog, saves it with PelroZa, then refills the
 * item grid and its count label. Editing can also write a price-change log before the save. A
 * timer tick runs a SQL connection check on a new thread, and a failed check stops the timer and
 * restarts the app. Right-clicking an online LSG or TSG scale row asks for confirmation. It then
 * starts a thread that finds the matching ScaleConnector in Scales, pauses invoice polling,
 * deletes all PLUs on the scale, logs the result and resumes polling. DeleteDirectory removes a
 * debug folder next to the executable on a background thread.
 */
namespace ValneNo
{
  using System;
  using System.Collections.Generic;
  using System.Data;
  using System.Globalization;
  using System.IO;
  using System.Linq;
  using System.Net;
  using System.Threading;
  using System.Windows.Forms;
  using CyveVel;
  using PelroZa;

  public partial class MainForm : Form
  {
    private void btnEditPlu_Click(object sender, EventArgs e)
    {
      try
      {
        EditPLU EditPlu = new EditPLU();
        // Mode is set to 1 here, while btnAddPLu_Click sets 0 for a new item.
        EditPlu.Mode = 1;
        // Only the first selected row is used. With no row selected, an error box is shown and the
        // dialog never opens.
        if (this.ItemGridView.SelectedRows.Count>0)
        {
          DataGridViewRow row = this.ItemGridView.SelectedRows[0];

          // Each cell is read through Value.ToString(), and most are then parsed with int.Parse. A
          // null cell or non-integer text throws before the dialog opens, and the outer catch
          // shows only the message.
          EditPlu.Group = row.Cells["ItemClassCode"].Value.ToString();
          EditPlu.PluDisable.Checked = Convert.ToBoolean(row.Cells["DeleteFlag"].Value);
          EditPlu.PluNo.Value = int.Parse(row.Cells["PluNo"].Value.ToString());
          EditPlu.FlagBarcode.Value = int.Parse(row.Cells["BarFlags"].Value.ToString());
          EditPlu.BarcodeFormat.Value = int.Parse(row.Cells["BarFormat"].Value.ToString());
          EditPlu.IndexBarcode.Text = row.Cells["IndexBarcode"].Value.ToString();
          EditPlu.ItemCode.Text = row.Cells["ItemCode"].Value.ToString();
          EditPlu.CostPrice.Value = int.Parse(row.Cells["PluCost"].Value.ToString());
          EditPlu.PluName.Text = row.Cells["PluName"].Value.ToString();
          EditPlu.Unit = int.Parse(row.Cells["PluUnit"].Value.ToString());

          EditPlu.PrintFormat.Value = int.Parse(row.Cells["PrintFormat"].Value.ToString());
          EditPlu.EnabelPrintSaleDate.Checked= Convert.ToBoolean(row.Cells["SaleDatePrint"].Value);
          EditPlu.EnabelPrintSaleTime.Checked = Convert.ToBoolean(row.Cells["SaleTimePrint"].Value);
          EditPlu.ValidDays.Value = int.Parse(row.Cells["ShelfDate"].Value.ToString());
          EditPlu.EnabelPrintValidDate.Checked = Convert.ToBoolean(row.Cells["ShelfDatePrint"].Value);
          // Tare and tax pass through decimal here and are turned back into double when the PLU is
          // built.
          EditPlu.TareValue.Value = Convert.ToDecimal(row.Cells["Tare"].Value.ToString());
          EditPlu.TareKeyEnable.Checked = Convert.ToBoolean(row.Cells["OnlyTare"].Value);
          EditPlu.Tax.Value = Convert.ToDecimal(row.Cells["TaxRate"].Value.ToString());

          EditPlu.Text1.Text= row.Cells["Text1"].Value.ToString();
          EditPlu.Text2.Text = row.Cells["Text2"].Value.ToString();
          EditPlu.Text3.Text = row.Cells["Text3"].Value.ToString();
          EditPlu.Text4.Text = row.Cells["Text4"].Value.ToString();
          EditPlu.Text5.Text = row.Cells["Text5"].Value.ToString();
          EditPlu.Text6.Text = row.Cells["Text6"].Value.ToString();
          EditPlu.Text7.Text = row.Cells["Text7"].Value.ToString();

          EditPlu.UnitPrice.Value = int.Parse(row.Cells["UnitPrice"].Value.ToString());

          // Nothing is read back or saved unless the dialog returns OK.
          if (EditPlu.ShowDialog() == DialogResult.OK)
          {
            // The flags come from a new settings instance, and the connection string comes from
            // ValneNoetting.Default.
            ValneNoetting sadrsetting = new ValneNoetting();
            PelroZa dorbevik = new PelroZa(ValneNoetting.Default.ConnectionString);
            // The single PLU is wrapped in a list because InsertSavePLUs and the price-log loop
            // both take a batch.
            List<PluItems> items = new List<PluItems>();
            CyveVel.PluItems PLU = new CyveVel.PluItems();
            PLU.Group= EditPlu.ComboBoxGroup.Text ;
            // An unchecked enable box maps to DelPLU, so the record is saved with its delete flag
            // set rather than left out.
            if (EditPlu.PluEnabel.Checked == false) PLU.DeleteFlag = CyveVel.DeletePLUMode.DelPLU; else PLU.DeleteFlag = CyveVel.DeletePLUMode.NoDelPLU ;
            PLU.PluNo=(int)EditPlu.PluNo.Value ;
            PLU.BarFlags = (int)EditPlu.FlagBarcode.Value ;
            PLU.BarFormat = (int)EditPlu.BarcodeFormat.Value ;
            PLU.IndexBarcode = EditPlu.IndexBarcode.Text ;
            PLU.ItemCode= EditPlu.ItemCode.Text ;
            PLU.PluCost = (int)EditPlu.CostPrice.Value ;
            PLU.PluName= EditPlu.PluName.Text ;
            // The unit combo index is shifted by one. Index 0 becomes PluUnitType value 1, and
            // with nothing selected, -1 becomes 0.
            PLU.PluUnit = (PluUnitType)( EditPlu.ComboBoxUnit.SelectedIndex+1 );
            PLU.PrintFormat = (int)EditPlu.PrintFormat.Value ;
            if (EditPlu.EnabelPrintSaleDate.Checked == false) PLU.SaleDatePrint = PrintorNotType.NotPrint; else PLU.SaleDatePrint = PrintorNotType.Print ;
            if (EditPlu.EnabelPrintSaleTime.Checked == false) PLU.SaleTimePrint = PrintorNotType.NotPrint; else PLU.SaleTimePrint = PrintorNotType.Print ;
            // SendType is always Auto, whatever the dialog shows.
            PLU.SendType = SendType.Auto;
            PLU.ShelfDate = (int)EditPlu.ValidDays.Value ;
            if (EditPlu.EnabelPrintValidDate.Checked == false) PLU.ShelfDatePrint = PrintorNotType.NotPrint; else PLU.ShelfDatePrint = PrintorNotType.Print ;
            PLU.Tare = Convert.ToDouble(EditPlu.TareValue.Value );
            // The tare-key box chooses the mode: checked gives Tare, unchecked gives Bulk.
            if (EditPlu.TareKeyEnable.Checked == false) PLU.PluMode = PluMode.Bulk ; else PLU.PluMode = PluMode.Tare ;
            PLU.TaxRate=Convert.ToDouble(EditPlu.Tax.Value) ;
            PLU.Text1= EditPlu.Text1.Text ;
            PLU.Text2= EditPlu.Text2.Text ;
            PLU.Text3= EditPlu.Text3.Text ;
            PLU.Text4= EditPlu.Text4.Text ;
            PLU.Text5= EditPlu.Text5.Text ;
            PLU.Text6= EditPlu.Text6.Text ;
            PLU.Text7= EditPlu.Text7.Text ;
            PLU.UnitPrice = (int)EditPlu.UnitPrice.Value ;

            items.Add(PLU);
            // The price lookups run before InsertSavePLUs is called, so they read whatever price
            // is stored before this save.
            if (sadrsetting.ChangePriceLog)
            {
              // One timestamp is taken for every entry and formatted with the invariant culture,
              // so the text is a 24-hour year-month-day form whatever the machine's locale.
              string LogDateFormat = "yyyy-MM-dd HH:mm:ss";
              DateTime FillDate = DateTime.Now;
              List<PriceLogDetail> details = new List<PriceLogDetail>();

              foreach (PluItems item in items)
              {
                // LannoBexMode chooses how the stored price is looked up: by index barcode when
                // set, by PLU number otherwise.
                if (sadrsetting.LannoBexMode)
                {
                  // The stored price is fetched once to compare and again to fill LastPrice. For
                  // example, stored 12000 and new 15000 give an entry with LastPrice 12000 and
                  // NewPrice 15000. Equal prices add nothing.
                  if (PLU.UnitPrice != dorbevik.CheckPriceChange(PLU.IndexBarcode))
                  {
                    PriceLogDetail detail = new PriceLogDetail();
                    detail.LastPrice = dorbevik.CheckPriceChange(item.IndexBarcode);
                    detail.IndexBarcode = item.IndexBarcode;
                    detail.NewPrice = item.UnitPrice;
                    detail.PluName = item.PluName;
                    detail.PluNo = item.PluNo;
                    // Every entry records the fixed user "Admin".
                    detail.User = "Admin";
                    detail.DateTime = FillDate.ToString(LogDateFormat, CultureInfo.InvariantCulture);
                    details.Add(detail);
                  }
                }
                else
                {
                  // This branch uses the PLU-number lookup and follows the same steps: compare,
                  // then fetch again for LastPrice.
                  if (PLU.UnitPrice != dorbevik.CheckPriceChangePLU(PLU.PluNo))
                  {
                    PriceLogDetail detail = new PriceLogDetail();
                    detail.LastPrice = dorbevik.CheckPriceChangePLU(PLU.PluNo);
                    detail.IndexBarcode = PLU.IndexBarcode;
                    detail.NewPrice = PLU.UnitPrice;
                    detail.PluName = PLU.PluName;
                    detail.PluNo = PLU.PluNo;
                    detail.User = "Admin";
                    detail.DateTime = FillDate.ToString(LogDateFormat, CultureInfo.InvariantCulture);
                    details.Add(detail);
                  }
                }
              }


              // The log is inserted, and optionally exported, only when at least one price
              // differs. An unchanged price writes no price log at all.
              if (details.Count != 0)
              {
                int priceLog = dorbevik.InsertPriceLog(details);
                // Result.GetResult turns the integer return code into the text stored in the log.
                CreateLog("نرم افزار", "ذخیره سوابق تغییر قیمت" , Result.GetResult(priceLog));
                if (sadrsetting.AutoExportPriceLog)
                  AutoExportPriceChangeLog(details);
              }
            }

            // The save runs whether or not a price log was written, and its result goes only to
            // the log, not to a message box.
            int  res=dorbevik.InsertSavePLUs(items);
            // Refilling the dataset and clearing the filter makes the saved row visible and makes
            // the count reflect the whole view.
            this.dorbeVik_ViewPluTableAdapter.Fill(this.dorbevikScaleDataSet.DORBEVIK_ViewPlu);
            this.dorbeVik_ViewPluBindingSource.Filter = "";            
            this.LabelPLUCount.Text = "تعداد کالا: " + this.dorbevikScaleDataSet.DORBEVIK_ViewPlu.Count.ToString();
            // The group column's visibility is set again from the setting after the refill.
            if (sadrsetting.DisablePLUGroup) this.ItemClassCode.Visible = false; else this.ItemClassCode.Visible = true;
            CreateLog("نرم افزار", "ذخیره کالا", Result.GetResult(res));

          }
        }
        else MessageBox.Show("ردیف کالایی انتخاب نشده است", "خطا", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, MessageBoxOptions.RtlReading);
      }
      catch (Exception exception)
      {
        // Parse, cast and database errors all end here. They are shown by message text only and
        // are not written to the error log.
        MessageBox.Show(exception.Message, "Error");
      }
    }

    /// <summary>
    /// Builds the PLU from the dialog with the same field mapping as the edit path, but it fills no
    /// fields from a grid row and writes no price-change log.
    /// </summary>
    private void btnAddPLu_Click(object sender, EventArgs e)
    {
      try
      {
        EditPLU EditPlu = new EditPLU();
        EditPlu.Mode = 0;
        if (EditPlu.ShowDialog() == DialogResult.OK)
        {
          ValneNoetting sadrsetting = new ValneNoetting();
          PelroZa dorbevik = new PelroZa(ValneNoetting.Default.ConnectionString);
          List<PluItems> items = new List<PluItems>();
          CyveVel.PluItems PLU = new CyveVel.PluItems();
          PLU.Group= EditPlu.ComboBoxGroup.Text ;
          if (EditPlu.PluEnabel.Checked == false) PLU.DeleteFlag = CyveVel.DeletePLUMode.DelPLU; else PLU.DeleteFlag = CyveVel.DeletePLUMode.NoDelPLU ;
          PLU.PluNo=(int)EditPlu.PluNo.Value ;
          PLU.BarFlags = (int)EditPlu.FlagBarcode.Value ;
          PLU.BarFormat = (int)EditPlu.BarcodeFormat.Value ;
          PLU.IndexBarcode = EditPlu.IndexBarcode.Text ;
          PLU.ItemCode= EditPlu.ItemCode.Text ;
          PLU.PluCost = (int)EditPlu.CostPrice.Value ;
          PLU.PluName= EditPlu.PluName.Text ;
          PLU.PluUnit = (PluUnitType)( EditPlu.ComboBoxUnit.SelectedIndex+1 );
          PLU.PrintFormat = (int)EditPlu.PrintFormat.Value ;
          if (EditPlu.EnabelPrintSaleDate.Checked == false) PLU.SaleDatePrint = PrintorNotType.NotPrint; else PLU.SaleDatePrint = PrintorNotType.Print ;
          if (EditPlu.EnabelPrintSaleTime.Checked == false) PLU.SaleTimePrint = PrintorNotType.NotPrint; else PLU.SaleTimePrint = PrintorNotType.Print;
          PLU.SendType = SendType.Auto;
          PLU.ShelfDate = (int)EditPlu.ValidDays.Value ;
          if (EditPlu.EnabelPrintValidDate.Checked == false) PLU.ShelfDatePrint = PrintorNotType.NotPrint; else PLU.ShelfDatePrint = PrintorNotType.Print ;
          PLU.Tare = Convert.ToDouble(EditPlu.TareValue.Value );
          if (EditPlu.TareKeyEnable.Checked == false) PLU.PluMode = PluMode.Bulk ; else PLU.PluMode = PluMode.Tare ;
          PLU.TaxRate=Convert.ToDouble(EditPlu.Tax.Value) ;
          PLU.Text1= EditPlu.Text1.Text ;
          PLU.Text2= EditPlu.Text2.Text ;
          PLU.Text3= EditPlu.Text3.Text ;
          PLU.Text4= EditPlu.Text4.Text ;
          PLU.Text5= EditPlu.Text5.Text ;
          PLU.Text6= EditPlu.Text6.Text ;
          PLU.Text7= EditPlu.Text7.Text ;
          PLU.UnitPrice = (int)EditPlu.UnitPrice.Value ;

          items.Add(PLU);
          // The return code is passed to the log and nothing else. A failed save still refreshes
          // the grid.
          int result = dorbevik.InsertSavePLUs(items);
          this.dorbeVik_ViewPluTableAdapter.Fill(this.dorbevikScaleDataSet.DORBEVIK_ViewPlu);
          this.dorbeVik_ViewPluBindingSource.Filter = "";           
          this.LabelPLUCount.Text = "تعداد کالا: " + this.dorbevikScaleDataSet.DORBEVIK_ViewPlu.Count.ToString();
          if (sadrsetting.DisablePLUGroup) this.ItemClassCode.Visible = false; else this.ItemClassCode.Visible = true;
          CreateLog("نرم افزار","ذخیره کالا", Result.GetResult(result));

        }
      }
      catch (Exception ex)
      {
        MessageBox.Show(ex.Message, "Error");
      }
    }

    /// <summary>
    /// Each tick starts a new, untracked thread so the UI thread never waits on the database, and a
    /// check that outlasts the interval runs alongside the next one.
    /// </summary>
    private void CheckSQLConnection_Tick(object sender, EventArgs e)
    {
      Thread thread = new Thread(() =>
      {
        CheckSqlConnection();
      });
      thread.Start();
    }

    private void CheckSqlConnection()
    {
      try
      {
        ValneNoetting sadrscale = new ValneNoetting();
        PelroZa dorbevik = new PelroZa(ValneNoetting.Default.ConnectionString);
        // Any nonzero return from CheckConnection is treated as a lost connection.
        if (dorbevik.CheckConnection() != 0)
         {
          // The timer belongs to the UI thread, so it is disabled through BeginInvoke. That call
          // only queues the change, so AppRestart can start before it takes effect.
          BeginInvoke(new Action(() => CheckSQLConnection.Enabled = false));
          AppRestart();
        }
      }
      catch (Exception ex)
      {
        // Failures here are written to the error log only, with no message box, because this runs
        // off the UI thread.
        CreateError.InsertErrorLog("CheckSqlConnection", ex.Message);
      }
    }

    private void DeleteDirectory()
    {
      // The folder that holds the running assembly is the base for the debug path.
      string InstallDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

      Thread deletedirectory = new Thread(() =>
      {
        // The path is joined with a literal backslash, which assumes Windows separators.
        DeleteDirectorySelect(InstallDir + @"\debug");
      });
      deletedirectory.Start();
    }

    /// <summary>
    /// Deletes the folder and everything under it. A missing folder does nothing, and any I/O or
    /// access error is logged instead of thrown.
    /// </summary>
    private void DeleteDirectorySelect(string address)
    {
      try
      {
        if (Directory.Exists(address))
          Directory.Delete(address, true);
      }
      catch (Exception ex)
      {
        CreateError.InsertErrorLog("DeleteDirectorySelect", ex.Message);
      }
    }

    private void ScaleGridView_CellMouseClick(object sender, DataGridViewCellMouseEventArgs e)
    {
      if (e.Button == MouseButtons.Right)
      {
        try
        {
          // The right-clicked row, which a right-click does not select; -1 is the header.
          if (e.RowIndex >= 0)
          {
            DataGridViewRow row = this.ScaleGridView.Rows[e.RowIndex];
            string ip = row.Cells["IP"].Value.ToString();
            string model = row.Cells["Model"].Value.ToString();
            string status = row.Cells["Status"].Value.ToString();
            // The direct cast needs the cell to hold a boxed Int32, and any other numeric type
            // throws InvalidCastException, which is caught below.
            int port = (Int32)(row.Cells["Port"].Value);
            bool autoget = Convert.ToBoolean(row.Cells["AutoGetInvoice"].Value);

            // Only the LSG and TSG models are handled, both in the same way, and any other model
            // is ignored.
            switch (model)
            {
              case "LSG":
                if (MessageBox.Show("آیا از حذف تمام کالاهای ترازو اطمینان دارید", "اخطار", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, MessageBoxOptions.RtlReading) == System.Windows.Forms.DialogResult.OK)
                {
                  // The status must equal the online text exactly. Otherwise a failure is logged
                  // and no thread starts.
                  if (status != "آنلاین")
                  {
                    CreateLog(ip, "ترازو آفلاین است", "ناموفق");

                    return ;
                  }
                  // The delete runs on its own thread because DeleteAllPLU blocks with long
                  // sleeps.
                  Thread deleteallplu = new Thread(() =>
                  {
                    DeleteAllPLU(ip, port, autoget);
                  });
                  deleteallplu.Start();
                }
                break;
              case "TSG":
                if (MessageBox.Show("آیا از حذف تمام کالاهای ترازو اطمینان دارید", "اخطار", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, MessageBoxOptions.RtlReading) == System.Windows.Forms.DialogResult.OK)
                {
                  if (status != "آنلاین")
                  {
                    CreateLog(ip, "ترازو آفلاین است", "ناموفق");

                    return ;
                  }
                
                  Thread deleteallplu = new Thread(() =>
                  {
                    DeleteAllPLU(ip,port,autoget);
                  });
                  deleteallplu.Start();
                }
                break;

            }

          }
        }
        catch (Exception ex)
        {
          CreateError.InsertErrorLog("ScaleGridView_CellMouseClick", ex.Message);
        }
      }
    }

    /// <summary>
    /// Deletes every PLU on the scale that matches both IP and port, and logs the scale's result
    /// code.
    /// </summary>
    private void DeleteAllPLU(string ip, int port,bool autoget)
    {
      ScaleConnector scale = null;
      try
      {
        // The lock covers only the lookup in Scales, and the slow delete runs outside it.
        lock (Scales)
        {
          // IPAddress.Parse throws on a malformed string, and the catch logs it. Equals compares
          // address values, not references.
          scale = Scales.Where(x => x.IP.Equals(IPAddress.Parse(ip)) && x.Port == port).FirstOrDefault();
        }
        // When no scale matches, nothing is deleted and nothing is written to the log.
        if (scale != null)
        {
          if (autoget) scale.StopGetInvoice();
          // The one-second pause runs even when polling was never stopped, so with the 10 s inside
          // DeleteAllPlu every call holds this thread for about 21 seconds in total.
          Thread.Sleep(1000);
          int result = scale.DeleteAllPlu();
          // After the delete, this thread waits ten more seconds before it logs the result and
          // before finally restarts polling.
          Thread.Sleep(10000);
          // ErrorStrings.GetError turns the numeric result into the logged text.
          CreateLog(scale.IP.ToString(), "حذف تمام کالاها", ErrorStrings.GetError(result));
        }
      }
      catch (Exception ex)
      {
        CreateError.InsertErrorLog("DeleteAllPLU", ex.Message);
      }
      finally
      {
        // Polling is restarted under the same flag that stopped it, so a scale that was not
        // polling before the delete is never started here; also after an exception.
        if (autoget && scale != null) scale.StartGetInvoice();
      }
    }

    /// <summary>
    /// Releases the designer's components container when disposing, then lets the base Form release
    /// its handle and controls.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }
  }
}
