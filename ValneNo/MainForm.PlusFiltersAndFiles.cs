/*
 * Handles events from networked scales and the main form's product and key filters and file
 * uploads. Device callbacks arrive off the UI thread: results that touch controls are marshalled
 * with BeginInvoke or Invoke, and sale batches are moved to threads of their own. The settings
 * reply fills one of three grids, depending on the form's GetParameterType value.
 * btnSendFile_Click sends a file in one of three ways, chosen by the selected scale's Model cell;
 * the PLUS path works with the confirmation handler through the PlusScaleUpdate flag and the
 * progress bar. Column header right-clicks either set a row filter on the shared product binding
 * source or run a bulk change and reload it.
 */
using System;
using WelteNix;
using CyveVel;
using System.Net;
using System.IO;
using System.Threading;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Linq;
using TeldaVo;
using PelroZa;
using ParameterType = WelteNix.ParameterType;
using Excel = Microsoft.Office.Interop.Excel;
using System.Net.NetworkInformation;

namespace ValneNo
{
    public partial class MainForm : Form
    {
        #region WelteNix Events

        /// <summary>
        /// Receives a scale's parameter reply and shows it in the grid chosen by GetParameterType;
        /// for scale info it also stores the values through sql.
        /// </summary>
        private void sibeDorbevik_Server_On_Parameters_Update(WelteNix_Device device, string p)
        {
            try
            {
                // This connection object is captured by the GetScaleInfo lambda and used there on
                // the UI thread.
                PelroZa.PelroZa sql = new PelroZa.PelroZa(ValneNoetting.Default.ConnectionString);
                // Only one branch runs per reply; a GetParameterType value other than these three
                // ignores the reply.
                if (GetParameterType == GetParameterType.GetTextSetting)
                {
                    // These locals are captured by the lambda and filled there; a parameter the
                    // device did not send leaves its row's value as an empty string.
                    string BoothName = "";
                    string BoothNo = "";
                    string End1 = "";
                    string End2 = "";
                    string DeviceName = "";
                    string StoreName = "";
                    string Address = "";
                    string Tel = "";
                    // The lambda runs later on the UI thread, so the surrounding try only covers
                    // queuing it, not the grid work inside.
                    this.BeginInvoke(new Action(() =>
                    {
                        CreateLog(GetIP(device.ClientIP), "دریافت اطلاعات ترازو", CyveVel.ErrorStrings.GetError(0));
                        // Each key is checked against every type. If a key appears more than once,
                        // the last value read wins.
                        foreach (var item in device.Parameteres)
                        {
                            if (item.Key == ParameterType.BoothName)
                                BoothName = item.Value;

                            if (item.Key == ParameterType.BootNo)
                                BoothNo = item.Value;

                            if (item.Key == ParameterType.End1)
                                End1 = item.Value;

                            if (item.Key == ParameterType.End2)
                                End2 = item.Value;

                            if (item.Key == ParameterType.DeviceName)
                                DeviceName = item.Value;

                            if (item.Key == ParameterType.Markat)
                                StoreName = item.Value;

                            if (item.Key == ParameterType.Address)
                                Address = item.Value;

                            if (item.Key == ParameterType.Tel)
                                Tel = item.Value;
                        }
                        // The grid is rebuilt on every reply: eight fixed rows of label, value and
                        // the device's IP, in the order below.
                        TextGridView.Rows.Clear();
                        TextGridView.Rows.Add(new object[] { "نام دستگاه", DeviceName, GetIP(device.ClientIP) });
                        TextGridView.Rows.Add(new object[] { "نام فروشگاه", StoreName, GetIP(device.ClientIP) });
                        TextGridView.Rows.Add(new object[] { "آدرس", Address, GetIP(device.ClientIP) });
                        TextGridView.Rows.Add(new object[] { "تلفن", Tel, GetIP(device.ClientIP) });
                        TextGridView.Rows.Add(new object[] { "شماره غرفه", BoothNo, GetIP(device.ClientIP) });
                        TextGridView.Rows.Add(new object[] { "نام غرفه", BoothName, GetIP(device.ClientIP) });
                        TextGridView.Rows.Add(new object[] { "متن انتهای 1", End1, GetIP(device.ClientIP) });
                        TextGridView.Rows.Add(new object[] { "متن انتهای 2", End2, GetIP(device.ClientIP) });
                    }));
                }
                else if (GetParameterType == GetParameterType.GetAllSetting)
                {
                    this.BeginInvoke(new Action(() =>
                    {
                        // One row per parameter the device sent; the last cell keeps the numeric
                        // code, while the first combines code and label.
                        SpecGridView.Rows.Clear();
                        foreach (var item in device.Parameteres)
                        {
                            // The key's GetHashCode value is used as the numeric code. For
                            // example, a code of 5 gives "5 " followed by the label of case 5 in
                            // GetPlusParameterType, and an unknown code gives only the number and
                            // a space.
                            SpecGridView.Rows.Add(new object[] { item.Key.GetHashCode() + " " + GetPlusParameterType(item.Key.GetHashCode()), item.Value, GetIP(device.ClientIP), item.Key.GetHashCode() });
                        }
                    }));
                }
                else if (GetParameterType == GetParameterType.GetScaleInfo)
                {
                    // Locals captured by the lambda below; any parameter missing from the reply
                    // stays empty.
                    string StoreName = "";
                    string ScaleID = "";
                    string End1 = "";

                    this.BeginInvoke(new Action(() =>
                    {
                        CreateLog(GetIP(device.ClientIP), "دریافت اطلاعات ترازو", CyveVel.ErrorStrings.GetError(0));
                        foreach (var item in device.Parameteres)
                        {
                            if (item.Key == ParameterType.End1)
                                End1 = item.Value;

                            if (item.Key == ParameterType.Markat)
                                StoreName = item.Value;

                            if (item.Key == ParameterType.ScaleID)
                                ScaleID = item.Value;
                        }

                        // Every row needs a non-null IP cell. Every row whose IP matches the
                        // device is updated, so duplicate rows for one IP all change.
                        foreach (DataGridViewRow row in ScaleGridView.Rows)
                        {
                            string ip = row.Cells["IP"].Value.ToString();
                            if (ip == GetIP(device.ClientIP))
                            {
                                // The grid's device name column is filled from the End1 parameter,
                                // not from DeviceName.
                                row.Cells["DeviceName"].Value = End1;
                                // The cell holds an int (btnChangeScale unboxes it); a number that is not one is left out.
                                row.Cells["DeviceNo"].Value = int.TryParse(ScaleID, out int No) ? No : row.Cells["DeviceNo"].Value;
                                row.Cells["StorName"].Value = StoreName;
                            }
                        }
                        // The info is saved once per reply even when no grid row matched, with
                        // ScaleID passed as the raw string, including a value that did not parse.
                        sql.InsertScaleInfoPlus(GetIP(device.ClientIP), End1, StoreName, ScaleID);
                    }));
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged; the stack trace and exception type are dropped.
                CreateError.InsertErrorLog("sibeDorbevik_Server_On_Parameters_Update", ex.Message);
                return;
            }
        }

        /// <summary>
        /// Each sale batch is handed to a new thread, so the device callback returns without
        /// waiting for the database insert.
        /// </summary>
        private void sibeDorbevik_Server_On_Purchace(WelteNix_Device device, List<SaleRecord> records)
        {
            Thread t = new Thread(delegate()
            {
                InsertInvoiceItemPlus(records, GetIP(device.ClientIP));
            });
            t.Start();
        }

        /// <summary>
        /// Saves a sale batch through sql and then writes one log entry for each invoice ID that
        /// differs from the last one logged.
        /// </summary>
        private void InsertInvoiceItemPlus(List<SaleRecord> records, string ip)
        {
            try
            {
                PelroZa.PelroZa sql = new PelroZa.PelroZa(ValneNoetting.Default.ConnectionString);
                ValneNoetting setting = new ValneNoetting();
                // The return code is checked per record below; records are logged only when it is
                // 0. The conversion and trigger options come from a fresh settings object.
                int res = sql.InsertInvoiceItemPlus(records, ip, setting.ConvertToToman, setting.WorkWithHoloo, !setting.InsertWithTrigger);
                // Each batch runs on a thread of its own: one batch at a time reads and sets PlusFID.
                lock (PlusScales)
                foreach (var item in records)
                {
                    if (res == 0)
                    {
                        int PlusFactorID = 0;
                        // The invoice ID is cut out of the barcode. A barcode starting with "25"
                        // uses the 9 characters from index 5, so "25abc000001234..." gives 1234.
                        // Any other barcode uses the 11 characters from index 2. A short barcode
                        // or one that is not numeric throws, and so does an 11-digit value above
                        // 2147483647. The catch below then logs it and skips the remaining
                        // records.
                        if (item.Factor_Barcode.Substring(0, 2) == "25")
                            PlusFactorID = int.Parse(item.Factor_Barcode.Substring(5, 9));
                        else
                            PlusFactorID = int.Parse(item.Factor_Barcode.Substring(2, 11));

                        // PlusFID keeps its value across batches. Consecutive records of one
                        // invoice therefore log once, and a later batch that begins with the same
                        // ID logs nothing.
                        if (PlusFID != PlusFactorID)
                        {
                            // The barcode is parsed again for the message, and the item count is
                            // the size of the whole batch, not of this invoice.
                            if (item.Factor_Barcode.Substring(0, 2) == "25")
                                CreateLog(ip, string.Format("دریافت فاکتور , آی دی فاکتور {0}, شماره فاکتور {1}, تعداد اقلام {2}", int.Parse(item.Factor_Barcode.Substring(5, 9)), item.Factor_Number.ToString(), records.Count), "موفق");
                            else
                                CreateLog(ip, string.Format("دریافت فاکتور , آی دی فاکتور {0}, شماره فاکتور {1}, تعداد اقلام {2}", int.Parse(item.Factor_Barcode.Substring(2, 11)), item.Factor_Number.ToString(), records.Count), "موفق");

                            PlusFID = PlusFactorID;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached from the sql call or the barcode parsing; records already logged stay
                // logged.
                CreateError.InsertErrorLog("InsertInvoiceItemPlus", ex.Message);
                return;
            }
        }

        /// <summary>
        /// Device command failures go only to the visible log, with the exception message as the
        /// result text.
        /// </summary>
        private void sibeDorbevik_Server_On_CommandError(WelteNix_Device device, Exception ex)
        {
            CreateLog(GetIP(device.ClientIP), "خطا", ex.Message);
        }

        /// <summary>
        /// Called when a scale confirms a firmware upgrade; it releases the single-update flag that
        /// btnSendFile_Click sets.
        /// </summary>
        private void sibeDorbevik_Server_On_Firmware_Upgrade_Confirmed(WelteNix_Device device)
        {
            try
            {
                // The flag is cleared at once on the device thread, before the UI hides and resets
                // the progress bar.
                PlusScaleUpdate = false;
                this.BeginInvoke(new Action(() =>
                {
                    TaskProgressBar.Visible = false;
                    TaskProgressBar.Value = 0;
                }));
                CreateLog(GetIP(device.ClientIP), "آپدیت ترازو", CyveVel.ErrorStrings.GetError(0));
            }
            catch (Exception ex)
            {
                CreateError.InsertErrorLog("sibeDorbevik_Server_On_Firmware_Upgrade_Confirmed", ex.Message);
                return;
            }
        }

        /// <summary>
        /// Receives a scale's product list and stores it for each grid row whose PlusID equals the
        /// device ID, then reloads the product view.
        /// </summary>
        private void sibeDorbevik_Server_On_PLU_Update(WelteNix_Device device, string p)
        {
            // Both objects are created on the device thread; the insert itself runs inside Invoke
            // on the UI thread.
            PelroZa.PelroZa sql = new PelroZa.PelroZa(ValneNoetting.Default.ConnectionString);
            ValneNoetting setting = new ValneNoetting();
            try
            {

                // Every row needs non-null PlusID, IP and Group cells. If a device ID appears on
                // several rows, its products are inserted once per row.
                // The event comes on a device thread; the rows are read on the UI thread.
                Invoke(new Action(() =>
                {
                // Cells are read before the ID check, so a row for another scale with an empty
                // Group cell still throws and stops the loop.
                foreach (DataGridViewRow row in ScaleGridView.Rows)
                {
                    string PlusID = row.Cells["PlusID"].Value.ToString();
                    string ip = row.Cells["IP"].Value.ToString();
                    string gname = row.Cells["Group"].Value.ToString();

                    if (PlusID == device.ID)
                    {
                        // The products are stored under the group name taken from the matching
                        // row.
                        sql.InsertGetPLUsPlus(device.PLU_SET, gname);
                        // Queued from the UI thread itself, so the reload runs after the Invoke
                        // above has returned.
                        this.BeginInvoke(new Action(() =>
                        {
                            dorbeVik_ViewPluTableAdapter.Fill(this.dorbevikScaleDataSet.DORBEVIK_ViewPlu);
                            // The filter is cleared so that the count label shows every stored
                            // product, not a filtered subset.
                            dorbeVik_ViewPluBindingSource.Filter = "";
                            LabelPLUCount.Text = "تعداد کالا: " + this.dorbevikScaleDataSet.DORBEVIK_ViewPlu.Count;
                        }));
                        CreateLog(GetIP(device.ClientIP), "ذخیره کالاها در پایگاه داده", CyveVel.ErrorStrings.GetError(0));

                    }
                }
                }));
            }
            catch (Exception ex)
            {
                CreateError.InsertErrorLog("sibeDorbevik_Server_On_PLU_Update", ex.Message);
                return;
            }
        }

        /// <summary>
        /// Copies a user record read from a scale into the controls of EditUserPlusForm, one
        /// checkbox per access right plus the enabled flag and the name and password text boxes.
        /// </summary>
        private void sibeDorbevik_Server_On_UserRecieved(WelteNix_Device device, DeviceUser user)
        {
            try
            {
                // The reply comes on a device thread; the form's controls are written on the UI thread.
                this.BeginInvoke(new Action(() =>
                {
                EditUserPlusForm.AccessSetting.Checked = user.AccessToDeviceSettings;
                EditUserPlusForm.AccessMemory.Checked = user.AccessToFalshMemoryFunctions;
                EditUserPlusForm.AccessNetwork.Checked = user.AccessToNetworkSettings;
                EditUserPlusForm.AccessPluSet.Checked = user.AccessToPluProperties;
                EditUserPlusForm.AccessPrinter.Checked = user.AccessToPrinterSettings;
                EditUserPlusForm.AccessReport.Checked = user.AccessToReports;
                EditUserPlusForm.AccessUserSetting.Checked = user.AccessToUserProperties;
                EditUserPlusForm.EnabelUser.Checked = user.Enabled;
                EditUserPlusForm.txtPass.Text = user.Password;
                EditUserPlusForm.txtUserName.Text = user.Username;
                }));
            }
            catch (Exception ex)
            {
                CreateError.InsertErrorLog("sibeDorbevik_Server_On_UserRecieved", ex.Message);
                return;
            }
        }

        /// <summary>
        /// Logs that the scale accepted the user settings; the success text is error code 0's
        /// message.
        /// </summary>
        private void sibeDorbevik_Server_On_SetUserConfirmed(WelteNix_Device device)
        {
            CreateLog(GetIP(device.ClientIP), "بروزرسانی تنظیمات کاربر ترازو", CyveVel.ErrorStrings.GetError(0));
        }

        #endregion

        #region Methodes

        /// <summary>
        /// Maps a numeric parameter code to its label for the all-settings grid; codes 1 to 76 have
        /// labels.
        /// </summary>
        public string GetPlusParameterType(int number)
        {
            switch (number)
            {
                case 1:
                    return "نام فروشگاه";
                case 2:
                    return "آدرس فروشگاه";
                case 3:
                    return "شماره تلفن";
                case 4:
                    return "شماره ترازو";
                case 5:
                    return "متن انتهای 1";
                case 6:
                    return "متن انتهای 2";
                case 7:
                    return "چاپ دو خط نام کالا";
                case 8:
                    return "چاپ بارکد سطر";
                case 9:
                    return "چاپ بارکد تجمیعی";
                case 10:
                    return "نوع اتصال";
                case 11:
                    return "پورت";
                case 12:
                    return "محافظ نمایشگر";
                case 13:
                    return "رند کردن";
                case 14:
                    return "مقدار رند کردن";
                case 15:
                    return "نوع رند کردن";
                case 16:
                    return "فیلدهای تعریف کالا";
                case 17:
                    return "فعال سازی مالیات";
                case 18:
                    return "درصد مالیات";
                case 19:
                    return "فعال سازی تخفیف";
                case 20:
                    return "درصد تخفیف";
                case 21:
                    return "تاریخ و ساعت";
                case 22:
                    return "نام دستگاه";
                case 23:
                    return "آی پی شبکه ";
                case 24:
                    return "آی پی سرور";
                case 25:
                    return "آی پی گیت وی";
                case 26:
                    return "Subnet";
                case 27:
                    return "پورت سرور";
                case 28:
                    return "نوع ارتباط سریال";
                case 29:
                    return "سایز لیبل";
                case 30:
                    return "حالت لیبل";
                case 31:
                    return "تنظیمات لیبل";
                case 32:
                    return "فونت لیبل";
                case 33:
                    return "شماره غرفه";
                case 34:
                    return "قفل ترازو";
                case 35:
                    return "نوع تخفیف";
                case 36:
                    return "فروش با وزن پایدار";
                case 37:
                    return "فروش با برگشت به صفر";
                case 38:
                    return "فروش سریع";
                case 39:
                    return "کنترل حذف";
                case 40:
                    return "تغییر قیمت";
                case 41:
                    return "حالت کاری";
                case 42:
                    return "نام غرفه";
                case 43:
                    return "ریست شماره فاکتور";
                case 44:
                    return "ورژن برنامه";
                case 45:
                    return "سایز فریم ویر ";
                case 46:
                    return "آخرین زمان آپدیت موفق";
                case 47:
                    return "صدای بازر";
                case 48:
                    return "واحد پول";
                case 49:
                    return "بودریت سریال";
                case 50:
                    return "پسورد مدیر";
                case 51:
                    return "رمز کاربر 1";
                case 52:
                    return "رمز کاربر 2";
                case 53:
                    return "رمز کاربر 3";
                case 54:
                    return "رمز کاربر 4";
                case 55:
                    return "رمز کاربر 5";
                case 56:
                    return "رمز کاربر 6";
                case 57:
                    return "رمز کاربر 7";
                case 58:
                    return "رمز کاربر 8";
                case 59:
                    return "رمز کاربر 9";
                case 60:
                    return "نام مدیر";
                case 61:
                    return "کاربر 1";
                case 62:
                    return "کاربر 2";
                case 63:
                    return "کاربر 3";
                case 64:
                    return "کاربر 4";
                case 65:
                    return "کاربر 5";
                case 66:
                    return "کاربر 6";
                case 67:
                    return "کاربر 7";
                case 68:
                    return "کاربر 8";
                case 69:
                    return "کاربر 9";
                case 70:
                    return "نوع کارتخوان";
                case 71:
                    return "کنترل دسترسی";
                case 72:
                    return "چاپ نام غرفه";
                case 73:
                    return "چاپ نام کاربر";
                case 74:
                    return "فلگ بارکد فروش وزنی";
                case 75:
                    return "فلگ بارکد فروش تعدادی";
                case 76:
                    return "فلگ بارکد فروش دستی";
                // Any other code, including 0 and negatives, gives an empty label, so the grid
                // cell shows only the number.
                default:
                    return "";
            }
        }


        /// <summary>
        /// A right-click on a product grid header opens a filter dialog. Columns 0 and 2 to 5
        /// filter the view; columns 8 to 10 apply one value to all products and reload.
        /// </summary>
        private void ItemGridView_ColumnHeaderMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            try
            {
                // The database and settings objects are created on every header click but used
                // only by the bulk-change columns.
                PelroZa.PelroZa sql = new PelroZa.PelroZa(ValneNoetting.Default.ConnectionString);
                ValneNoetting setting = new ValneNoetting();
                // Other buttons skip all dialogs; only the count label below is refreshed.
                if (e.Button == System.Windows.Forms.MouseButtons.Right)
                {
                    if (e.ColumnIndex == 0)
                    {
                        ItemFilter Filter = new ItemFilter();
                        Filter.FilterName.Text = "گروه کالا";
                        Filter.Text = "فیلتر کالا";
                        Filter.txtFilter.MaxLength = 3;
                        Filter.IsNumber = true;
                        if (Filter.ShowDialog() == DialogResult.OK)
                        {
                            // The dialog text is quoted as a string literal in the row filter. For
                            // example, 12 gives ItemClassCode = '12'. The filter replaces any
                            // earlier one rather than combining with it.
                            dorbeVik_ViewPluBindingSource.Filter = string.Format("ItemClassCode = '{0}'", Filter.txtFilter.Text);
                        }
                    }
                    if (e.ColumnIndex == 2)
                    {
                        ItemFilter Filter = new ItemFilter();
                        Filter.FilterName.Text = "شماره کالا";
                        Filter.Text = "فیلتر کالا";
                        Filter.txtFilter.MaxLength = 6;
                        Filter.IsNumber = true;
                        if (Filter.ShowDialog() == DialogResult.OK)
                        {
                            dorbeVik_ViewPluBindingSource.Filter = string.Format("PluNo = '{0}'", Filter.txtFilter.Text);
                        }
                    }
                    if (e.ColumnIndex == 3)
                    {
                        ItemFilter Filter = new ItemFilter();
                        Filter.FilterName.Text = "کد کالا";
                        Filter.Text = "فیلتر کالا";
                        Filter.txtFilter.MaxLength = 6;
                        Filter.IsNumber = true;
                        if (Filter.ShowDialog() == DialogResult.OK)
                        {
                            dorbeVik_ViewPluBindingSource.Filter = string.Format("ItemCode = '{0}'", Filter.txtFilter.Text);
                        }
                    }
                    if (e.ColumnIndex == 4)
                    {
                        ItemFilter Filter = new ItemFilter();
                        Filter.FilterName.Text = "بارکد کالا";
                        Filter.Text = "فیلتر کالا";
                        Filter.txtFilter.MaxLength = 20;
                        Filter.IsNumber = true;
                        if (Filter.ShowDialog() == DialogResult.OK)
                        {
                            dorbeVik_ViewPluBindingSource.Filter = string.Format("IndexBarcode = '{0}'", Filter.txtFilter.Text);
                        }
                    }
                    if (e.ColumnIndex == 5)
                    {
                        ItemFilter Filter = new ItemFilter();
                        Filter.FilterName.Text = "نام کالا";
                        Filter.Text = "فیلتر کالا";
                        Filter.txtFilter.MaxLength = 50;
                        Filter.IsNumber = false;
                        if (Filter.ShowDialog() == DialogResult.OK)
                        {
                            // Name search is a substring match. Single quotes are doubled to keep
                            // the filter literal valid, so ab'c becomes PluName LIKE '%ab''c%'.
                            dorbeVik_ViewPluBindingSource.Filter = string.Format("PluName LIKE '%{0}%'", Filter.txtFilter.Text.Replace("'", "''"));
                        }
                    }
                    // The entered value is written to the database by sql, and the view is then
                    // reloaded from the database.
                    if (e.ColumnIndex == 8)
                    {
                        ItemFilter Filter = new ItemFilter();
                        Filter.FilterName.Text = "فرمت چاپ";
                        Filter.Text = "تغییر گروهی";
                        Filter.txtFilter.MaxLength = 2;
                        Filter.IsNumber = true;
                        if (Filter.ShowDialog() == DialogResult.OK)
                        {
                            sql.InsertPrintFormat(Filter.txtFilter.Text);
                            this.dorbeVik_ViewPluTableAdapter.Fill(this.dorbevikScaleDataSet.DORBEVIK_ViewPlu);
                            // The group column's visibility is reapplied from settings after the
                            // reload.
                            if (setting.DisablePLUGroup)
                                ItemClassCode.Visible = false;
                            else
                                ItemClassCode.Visible = true;
                        }
                    }
                    if (e.ColumnIndex == 9)
                    {
                        ItemFilter Filter = new ItemFilter();
                        Filter.FilterName.Text = "فرمت بارکد";
                        Filter.Text = "تغییر گروهی";
                        Filter.txtFilter.MaxLength = 3;
                        Filter.IsNumber = true;
                        if (Filter.ShowDialog() == DialogResult.OK)
                        {
                            sql.InsertBarcodeFormat(Filter.txtFilter.Text);
                            this.dorbeVik_ViewPluTableAdapter.Fill(this.dorbevikScaleDataSet.DORBEVIK_ViewPlu);
                            if (setting.DisablePLUGroup)
                                ItemClassCode.Visible = false;
                            else
                                ItemClassCode.Visible = true;
                        }
                    }
                    if (e.ColumnIndex == 10)
                    {
                        ItemFilter Filter = new ItemFilter();
                        Filter.FilterName.Text = "فلگ بارکد";
                        Filter.Text = "تغییر گروهی";
                        Filter.txtFilter.MaxLength = 2;
                        Filter.IsNumber = true;
                        if (Filter.ShowDialog() == DialogResult.OK)
                        {
                            sql.InsertBarcodeFlagFormat(Filter.txtFilter.Text);
                            this.dorbeVik_ViewPluTableAdapter.Fill(this.dorbevikScaleDataSet.DORBEVIK_ViewPlu);
                            if (setting.DisablePLUGroup)
                                ItemClassCode.Visible = false;
                            else
                                ItemClassCode.Visible = true;
                        }
                    }
                }
                // Runs after any header click, so the label tracks the rows left visible by the
                // current filter.
                LabelPLUCount.Text = "تعداد کالا: " + ItemGridView.RowCount;
            }
            catch (Exception ex)
            {
                CreateError.InsertErrorLog("ItemGridView_ColumnHeaderMouseClick", ex.Message);
                return;
            }
        }

        /// <summary>
        /// Right-click header filters for the key grid. The column indexes differ from
        /// ItemGridView, but the filter is set on the same product binding source, so both grids
        /// that use it are affected. No count label is updated here.
        /// </summary>
        private void KeyItemGridView_ColumnHeaderMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            try
            {
                PelroZa.PelroZa sql = new PelroZa.PelroZa(ValneNoetting.Default.ConnectionString);
                ValneNoetting setting = new ValneNoetting();
                if (e.Button == System.Windows.Forms.MouseButtons.Right)
                {
                    if (e.ColumnIndex == 0)
                    {
                        ItemFilter Filter = new ItemFilter();
                        Filter.FilterName.Text = "گروه کالا";
                        Filter.Text = "فیلتر کالا";
                        Filter.txtFilter.MaxLength = 3;
                        Filter.IsNumber = true;
                        if (Filter.ShowDialog() == DialogResult.OK)
                        {
                            // Same filter form as in ItemGridView_ColumnHeaderMouseClick: the
                            // value is quoted, and it replaces any earlier filter.
                            dorbeVik_ViewPluBindingSource.Filter = string.Format("ItemClassCode = '{0}'", Filter.txtFilter.Text);
                        }
                    }
                    if (e.ColumnIndex == 1)
                    {
                        ItemFilter Filter = new ItemFilter();
                        Filter.FilterName.Text = "شماره کالا";
                        Filter.Text = "فیلتر کالا";
                        Filter.txtFilter.MaxLength = 6;
                        Filter.IsNumber = true;
                        if (Filter.ShowDialog() == DialogResult.OK)
                        {
                            dorbeVik_ViewPluBindingSource.Filter = string.Format("PluNo = '{0}'", Filter.txtFilter.Text);
                        }
                    }
                    if (e.ColumnIndex == 2)
                    {
                        ItemFilter Filter = new ItemFilter();
                        Filter.FilterName.Text = "کد کالا";
                        Filter.Text = "فیلتر کالا";
                        Filter.txtFilter.MaxLength = 6;
                        Filter.IsNumber = true;
                        if (Filter.ShowDialog() == DialogResult.OK)
                        {
                            dorbeVik_ViewPluBindingSource.Filter = string.Format("ItemCode = '{0}'", Filter.txtFilter.Text);
                        }
                    }
                    if (e.ColumnIndex == 3)
                    {
                        ItemFilter Filter = new ItemFilter();
                        Filter.FilterName.Text = "نام کالا";
                        Filter.Text = "فیلتر کالا";
                        Filter.txtFilter.MaxLength = 50;
                        Filter.IsNumber = false;
                        if (Filter.ShowDialog() == DialogResult.OK)
                        {
                            // Substring match with single quotes doubled, as in the product grid
                            // handler.
                            dorbeVik_ViewPluBindingSource.Filter = string.Format("PluName LIKE '%{0}%'", Filter.txtFilter.Text.Replace("'", "''"));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                CreateError.InsertErrorLog("KeyItemGridView_ColumnHeaderMouseClick", ex.Message);
                return;
            }
        }

        /// <summary>
        /// Sends a file to the first selected scale. The Model cell chooses the path: a text file
        /// for LSG and TSG, a label table for LS6, or a firmware image for PLUS.
        /// </summary>
        private void btnSendFile_Click(object sender, EventArgs e)
        {
            try
            {
                if (ScaleGridView.SelectedRows.Count > 0)
                {
                    // Only the first selected row is used when several are selected.
                    DataGridViewRow row = ScaleGridView.SelectedRows[0];
                    string ip = row.Cells["IP"].Value.ToString();
                    // The cast unboxes, so the Port cell must hold an int; any other type throws
                    // and is logged by the outer catch.
                    int port = (int)row.Cells["Port"].Value;
                    string Model = row.Cells["Model"].Value.ToString();
                    bool autosend = Convert.ToBoolean(row.Cells["AutoSendItems"].Value);
                    bool autoget = Convert.ToBoolean(row.Cells["AutoGetInvoice"].Value);

                    // Both comparisons are evaluated because the non-short-circuit operator is
                    // used; the result is the same as with ||.
                    if (Model == "LSG" | Model == "TSG")
                    {
                        string DataFile = "";

                        OpenFileDialog openFileDialog1 = new OpenFileDialog();
                        openFileDialog1.Filter = "TMS Files|*.TMS";
                        openFileDialog1.FilterIndex = 1;
                        openFileDialog1.Multiselect = false;
                        if (openFileDialog1.ShowDialog() == DialogResult.OK)
                        {
                            string[] lines = File.ReadAllLines(openFileDialog1.FileName);
                            int len = lines.Length;
                            for (int i = 0; i < len; i++)
                            {
                                // Each line is ended with tab, carriage return and line feed, so
                                // lines "A" and "B" become "A\t\r\nB\t\r\n". An empty file gives
                                // an empty string.
                                DataFile += lines[i] + "\t\r\n";
                            }
                            // The send runs on its own thread because SendFile sleeps and waits on
                            // the scale.
                            Thread t = new Thread(delegate()
                            {
                                SendFile(ip, port, DataFile, autoget);
                            });
                            t.Start();
                        }

                    }
                    else if (Model == "LS6")
                    {
                        OpenFileDialog openFileDialog1 = new OpenFileDialog();
                        openFileDialog1.Filter = "TBL Files|*.tbl";
                        openFileDialog1.FilterIndex = 1;
                        openFileDialog1.Multiselect = false;
                        if (openFileDialog1.ShowDialog() == DialogResult.OK)
                        {
                            SelectLabelNo selectLabelNo = new SelectLabelNo();
                            if (selectLabelNo.ShowDialog() == DialogResult.OK)
                            {
                                // The chosen label number is passed to SendFileAclas together with
                                // the file path; the file itself is read there.
                                int lblno = int.Parse(selectLabelNo.LabelNo.Value.ToString());
                                Thread t = new Thread(delegate()
                                {
                                    SendFileAclas(ip, openFileDialog1.FileName, lblno, autoget);
                                });
                                t.Start();
                            }
                        }
                    }
                    else if (Model == "PLUS")
                    {
                        try
                        {
                            OpenFileDialog openFileDialog1 = new OpenFileDialog();
                            openFileDialog1.Filter = "BIN Files|*.bin";
                            openFileDialog1.FilterIndex = 1;
                            openFileDialog1.Multiselect = false;
                            if (openFileDialog1.ShowDialog() == DialogResult.OK)
                            {
                                // The whole image is read into memory and checked before any
                                // device is contacted.
                                using (FileStream rd = System.IO.File.OpenRead(openFileDialog1.FileName))
                                {
                                    byte[] Fdata = new byte[rd.Length];
                                    rd.Read(Fdata, 0, (int)rd.Length);
                                    // Two header bytes must match fixed values. A file shorter
                                    // than 8 bytes throws here and is reported by the inner
                                    // catch's message box.
                                    if (Fdata[3] != 32 || Fdata[7] != 8)
                                    {
                                        MessageBox.Show("فایل انتخاب شده معتبر نیست", "فایل نا معتبر", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                        return;
                                    }

                                    // Only one firmware update may run at a time. The flag is
                                    // cleared in sibeDorbevik_Server_On_Firmware_Upgrade_Confirmed.
                                    if (PlusScaleUpdate)
                                    {
                                        MessageBox.Show("آپدیت دیگری در حال اجراست، لطفاً صبر کنید", "خطا", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                        return;
                                    }

                                    WelteNix_Device device = null;
                                    // The device list is shared with other threads, so the lookup
                                    // holds its lock. A device is matched by IP only.
                                    lock (PlusScales)
                                    {
                                        device = PlusScales.Where(x => GetIP(x.ClientIP) == ip).FirstOrDefault();
                                    }
                                    if (device != null)
                                    {
                                        // The progress bar is shown before the call, and the
                                        // confirmation handler hides it.
                                        TaskProgressBar.Visible = true;
                                        TaskProgressBar.Value = 0;
                                        PlusScaleUpdate = true;
                                        try
                                        {
                                            // The upgrade call runs on the UI thread.
                                            device.UpdateFirmeware(Fdata);
                                        }
                                        catch
                                        {
                                            // A call that fails gets no confirmation to clear the flag.
                                            PlusScaleUpdate = false;
                                            TaskProgressBar.Visible = false;
                                            throw;
                                        }
                                    }
                                    else
                                        MessageBox.Show("ترازو آنلاین نیست", "خطا", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Errors on the PLUS path, including the rethrow above, are shown to
                            // the user instead of going to the error log.
                            MessageBox.Show(ex.Message, "اخطار", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                }
                else
                    CreateLog("نرم افزار", "ابتدا یک ترازو انتخاب کنید", "ناموفق");
            }
            catch (Exception ex)
            {
                // Catches failures of the LSG, TSG and LS6 paths that happen before their threads
                // start, such as reading cells or the text file.
                CreateError.InsertErrorLog("btnSendFile_Click", ex.Message);
                return;
            }
        }

        /// <summary>
        /// Sends text data to the connector that matches both IP and port, pausing its invoice
        /// polling around the send when autoget is set.
        /// </summary>
        private void SendFile(string ip, int port, string Data, bool autoget)
        {
            CyveVel.ScaleConnector scale = null;
            try
            {
                lock (Scales)
                {
                    // IPAddress.Parse throws on a malformed IP string. The catch logs it, and
                    // since no scale was found the finally block does nothing.
                    scale = Scales.Where(x => x.IP.Equals(IPAddress.Parse(ip)) && x.Port == port).FirstOrDefault();
                }
                if (scale != null)
                {
                    if(autoget)
                        scale.StopGetInvoice();
                    // The one-second pause after stopping polling comes before the send.
                    Thread.Sleep(1000);
                    int res = scale.SendData(Data);
                    // The numeric result is turned into text by the connector library's
                    // ErrorStrings and logged under the scale's IP.
                    CreateLog(scale.IP.ToString(), "ارسال فایل", CyveVel.ErrorStrings.GetError(res));
                }
                else
                {
                    CreateLog(ip, "ترازو آفلاین است", "ناموفق");
                }
            }
            catch (Exception ex)
            {
                CreateError.InsertErrorLog("SendFile", ex.Message);
                return;
            }
            finally
            {
                // Polling stopped for the send starts again, also after an exception.
                if (autoget && scale != null)
                    scale.StartGetInvoice();
            }
        }

        /// <summary>
        /// Sends a label format file to the connector with a matching IP, pausing invoice polling
        /// around the send when autoget is set.
        /// </summary>
        private void SendFileAclas(string ip, string path, int number, bool autoget)
        {
            TeldaVo.ScaleConnector scale = null;
            try
            {
                lock (AclasScales)
                {
                    // Unlike SendFile, the port is not part of the match, so the first connector
                    // with this IP is used.
                    scale = AclasScales.Where(x => x.IP.Equals(IPAddress.Parse(ip))).FirstOrDefault();
                }
                if (scale != null)
                {
                    if (autoget)
                        scale.StopGetInvoice();
                    // The pause here is two seconds, twice the one in SendFile.
                    Thread.Sleep(2000);
                    // The connector receives the file path, not its contents, together with the
                    // label number.
                    int res = scale.SendLabelFormat(path, number);
                    CreateLog(scale.IP.ToString(), "ارسال فایل", TeldaVo.ErrorStrings.GetError(res));
                }
                else
                {
                    CreateLog(ip, "ترازو آفلاین است", "ناموفق");
                }
            }
            catch (Exception ex)
            {
                CreateError.InsertErrorLog("SendFileAclas", ex.Message);
                return;
            }
            finally
            {
                // Polling stopped for the send starts again, also after an exception.
                if (autoget && scale != null)
                    scale.StartGetInvoice();
            }
        }

        /// <summary>
        /// Rebuilds the key view's filter for the selected page. In Filter mode the page filter is
        /// combined with the group code shown in GroupList.
        /// </summary>
        private void KeyTabControl_Selected(object sender, TabControlEventArgs e)
        {
            try
            {
                // In All mode the page object is compared; in Filter mode the tab index is used
                // instead.
                if (groupmode == GroupMode.All)
                {
                    if (e.TabPage == KeyPage1)
                    {
                        // PageNo in the data is zero-based, while KeyPageNumber is one-based: the
                        // first tab gives PageNo '0' and KeyPageNumber 1.
                        dorbeVik_ViewKeyBindingSource.Filter = string.Format("PageNo = '{0}'", "0");
                        KeyPageNumber = 1;
                    }
                    if (e.TabPage == KeyPage2)
                    {
                        dorbeVik_ViewKeyBindingSource.Filter = string.Format("PageNo = '{0}'", "1");
                        KeyPageNumber = 2;
                    }
                    if (e.TabPage == KeyPage3)
                    {
                        dorbeVik_ViewKeyBindingSource.Filter = string.Format("PageNo = '{0}'", "2");
                        KeyPageNumber = 3;
                    }
                }
                else
                {
                    // A selected index outside 0 to 2 keeps the previous filter and page number.
                    if (KeyTabControl.SelectedIndex == 0)
                    {
                        // GroupList's text is used as the class code. For example, with the second
                        // tab and group 7 the filter is PageNo = '1' and ItemClassCode = '7'.
                        dorbeVik_ViewKeyBindingSource.Filter = string.Format("PageNo = '{0}' and ItemClassCode = '{1}'", "0", GroupList.Text);
                        KeyPageNumber = 1;
                    }
                    if (KeyTabControl.SelectedIndex == 1)
                    {
                        dorbeVik_ViewKeyBindingSource.Filter = string.Format("PageNo = '{0}' and ItemClassCode = '{1}'", "1", GroupList.Text);
                        KeyPageNumber = 2;
                    }
                    if (KeyTabControl.SelectedIndex == 2)
                    {
                        dorbeVik_ViewKeyBindingSource.Filter = string.Format("PageNo = '{0}' and ItemClassCode = '{1}'", "2", GroupList.Text);
                        KeyPageNumber = 3;
                    }
                }
            }
            catch (Exception ex)
            {
                CreateError.InsertErrorLog("KeyTabControl_Selected", ex.Message);
                return;
            }
        }

        /// <summary>
        /// Index 0 selects All mode and any other index selects Filter mode. This method only
        /// records the mode; KeyTabControl_Selected reads it when it builds the key filter.
        /// </summary>
        private void GroupList_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (GroupList.SelectedIndex == 0)
            {
                groupmode = GroupMode.All;
            }
            else
            {
                groupmode = GroupMode.Filter;
            }
        }

        #endregion
    }
}
