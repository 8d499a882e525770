using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;

namespace PelroZa
{
    /// <summary>
    /// The data methods the program calls. Each write returns a Messages code (0 done, 1 the
    /// database could not be used, 2 data not correct, 3 duplicate sale received, 4 hot key
    /// group missing) and logs every failure with CreateErrorLog.
    /// </summary>
    public partial class PelroZa
    {
        #region Products

        /// <summary>Replaces the group's products with the products read from an LSG/TSG scale.</summary>
        public int InsertGetPLUs(List<CyveVel.PluItems> items, string group)
        {
            return ReplaceGroupItems("InsertGetPLUs", group, items.Select(p => ItemRow(p, group)));
        }

        /// <summary>
        /// Replaces the group's products with the products read from an LS6 scale. Its units (4 kg,
        /// 5 oz, 6 lb, 10 pcs) become the database's unit codes: 2 for pieces, 3 for weight.
        /// </summary>
        public int InsertGetPLUsAclas(List<TeldaVo.PluItems> items, string group)
        {
            return ReplaceGroupItems("InsertGetPLUsAclas", group, items.Select(p => Values("ItemClassCode", group, "PluNo", p.PluNo,
                "PluUnit", p.PluUnit == TeldaVo.PluUnitType.PCS ? 2 : 3, "UnitPrice", p.UnitPrice, "ItemCode", p.ItemCode, "Tare", p.Tare,
                "ShelfDate", p.ShelfDate, "PluName", p.PluName)));
        }

        /// <summary>Replaces the group's products with the product set a PLUS scale sent (same unit codes as the database).</summary>
        public int InsertGetPLUsPlus(List<WelteNix.PLU_Item> items, string group)
        {
            return ReplaceGroupItems("InsertGetPLUsPlus", group, items.Select(p => Values("ItemClassCode", group, "PluNo", p.PluNo,
                "PluUnit", p.PluUnit, "UnitPrice", p.UnitPrice, "ItemCode", p.ItemCode, "IndexBarcode", p.IndexBarcode, "Tare", p.Tare,
                "ShelfDate", p.ShelfDate, "TaxRate", p.TaxRate, "PrintFormat", p.PrintFormat, "BarFormat", p.BarFormat, "BarFlags", p.BarFlags,
                "PluName", p.PluName)));
        }

        /// <summary>Name of the group's product with this PLU number, "" when there is none.</summary>
        public string GetPLUNameAclas(int pluNo, string group)
        {
            object name = Read("GetPLUNameAclas", "", "SELECT MAX(PluName) FROM DORBEVIK_Item WHERE PluNo = @PluNo AND ItemClassCode = @ItemClassCode",
                "PluNo", pluNo, "ItemClassCode", group);
            return name == null ? "" : name.ToString();
        }

        /// <summary>Saves the product grid: each product is updated by group and PLU number, or added.</summary>
        public int InsertSavePLUs(List<CyveVel.PluItems> items)
        {
            return SaveItems("InsertSavePLUs", items, "ItemClassCode", "PluNo");
        }

        /// <summary>
        /// Hyper mode save: a product is known by its IndexBarcode alone, so group and PLU number
        /// of that barcode's row are overwritten. Products without a barcode are not saved (2).
        /// </summary>
        public int InsertSavePLUsHyper(List<CyveVel.PluItems> items)
        {
            if (items.Any(p => string.IsNullOrEmpty(p.IndexBarcode)))
                return Fail("InsertSavePLUsHyper", "", "a product has no IndexBarcode", Messages.DataInTabelisNotCorrect);
            return SaveItems("InsertSavePLUsHyper", items, "IndexBarcode");
        }

        /// <summary>Stored unit price of the PLU number (the highest when several groups hold it, 0 when none).</summary>
        public int CheckPriceChangePLU(int pluNo)
        {
            object price = Read("CheckPriceChangePLU", "", "SELECT MAX(UnitPrice) FROM DORBEVIK_Item WHERE PluNo = @PluNo", "PluNo", pluNo);
            return price == null ? 0 : Convert.ToInt32(price);
        }

        /// <summary>Stored unit price of the product with this barcode (0 when there is none).</summary>
        public int CheckPriceChange(string indexBarcode)
        {
            object price = Read("CheckPriceChange", "", "SELECT MAX(UnitPrice) FROM DORBEVIK_Item WHERE IndexBarcode = @IndexBarcode", "IndexBarcode", indexBarcode);
            return price == null ? 0 : Convert.ToInt32(price);
        }

        public int InsertPriceLog(List<PriceLogDetail> details)
        {
            var rows = new List<Dictionary<string, object>>();
            foreach (PriceLogDetail d in details)
            {
                DateTime time;
                if (!DateTime.TryParseExact(d.DateTime, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out time))
                    return Fail("InsertPriceLog", "", "bad date " + d.DateTime, Messages.DataInTabelisNotCorrect);
                rows.Add(Values("PluNo", d.PluNo, "IndexBarcode", d.IndexBarcode, "PluName", d.PluName, "LastPrice", d.LastPrice,
                    "NewPrice", d.NewPrice, "DateTime", time, "User", d.User));
            }
            return Run("InsertPriceLog", "", (con, tr) =>
            {
                foreach (var row in rows)
                    InsertNew(con, tr, "DORBEVIK_PriceLog", row);
                return (int)Messages.Done;
            });
        }

        /// <summary>Sets the print format of every product.</summary>
        public int InsertPrintFormat(string value)
        {
            return SetAllItems("InsertPrintFormat", "PrintFormat", value);
        }

        /// <summary>Sets the barcode format of every product.</summary>
        public int InsertBarcodeFormat(string value)
        {
            return SetAllItems("InsertBarcodeFormat", "BarFormat", value);
        }

        /// <summary>Sets the barcode flag of every product.</summary>
        public int InsertBarcodeFlagFormat(string value)
        {
            return SetAllItems("InsertBarcodeFlagFormat", "BarFlags", value);
        }

        /// <summary>Newest change marker (LastUpdate of DORBEVIK_ViewPlu) of the group's products, "0" when none.</summary>
        public string GetMaxItemTimeStamp(string group)
        {
            object last = Read("GetMaxItemTimeStamp", "", "SELECT MAX(LastUpdate) FROM DORBEVIK_ViewPlu WHERE ItemClassCode = @ItemClassCode", "ItemClassCode", group);
            return last == null ? "0" : last.ToString();
        }

        /// <summary>Newest change marker of all products, "0" when none.</summary>
        public string GetMaxItemTimeStampWithoutGroup()
        {
            object last = Read("GetMaxItemTimeStampWithoutGroup", "", "SELECT MAX(LastUpdate) FROM DORBEVIK_ViewPlu");
            return last == null ? "0" : last.ToString();
        }

        static Dictionary<string, object> ItemRow(CyveVel.PluItems p, string group)
        {
            return Values("ItemClassCode", group, "PluNo", p.PluNo, "PluUnit", (int)p.PluUnit, "UnitPrice", p.UnitPrice,
                "PrintFormat", p.PrintFormat, "PluCost", p.PluCost, "BarFormat", p.BarFormat, "BarFlags", p.BarFlags,
                "ItemCode", p.ItemCode, "IndexBarcode", p.IndexBarcode, "Tare", p.Tare, "ShelfDate", p.ShelfDate,
                "ShelfDatePrint", (int)p.ShelfDatePrint, "SaleDatePrint", (int)p.SaleDatePrint, "SaleTimePrint", (int)p.SaleTimePrint,
                "OnlyTare", (int)p.PluMode, "TaxRate", p.TaxRate, "PluName", p.PluName,
                "Text1", p.Text1, "Text2", p.Text2, "Text3", p.Text3, "Text4", p.Text4, "Text5", p.Text5, "Text6", p.Text6, "Text7", p.Text7,
                "DeleteFlag", (int)p.DeleteFlag);
        }

        /// <summary>Updates each product by the key columns, or adds it; every group must exist (else 2).</summary>
        int SaveItems(string method, List<CyveVel.PluItems> items, params string[] keys)
        {
            return Run(method, "", (con, tr) =>
            {
                foreach (string group in items.Select(p => p.Group).Distinct())
                    if (!GroupExists(con, tr, group))
                        return Fail(method, "", "group " + group + " is not in DORBEVIK_ItemClass", Messages.DataInTabelisNotCorrect);
                foreach (CyveVel.PluItems item in items)
                    Save(con, tr, "DORBEVIK_Item", ItemRow(item, item.Group), keys);
                return (int)Messages.Done;
            });
        }

        int ReplaceGroupItems(string method, string group, IEnumerable<Dictionary<string, object>> rows)
        {
            return Run(method, "", (con, tr) =>
            {
                if (!GroupExists(con, tr, group))
                    return Fail(method, "", "group " + group + " is not in DORBEVIK_ItemClass", Messages.DataInTabelisNotCorrect);
                Execute(con, tr, "DELETE FROM DORBEVIK_Item WHERE ItemClassCode = @ItemClassCode", Values("ItemClassCode", group));
                foreach (var row in rows)
                    InsertNew(con, tr, "DORBEVIK_Item", row);
                return (int)Messages.Done;
            });
        }

        int SetAllItems(string method, string column, string value)
        {
            int number;
            if (!int.TryParse(value, out number))
                return Fail(method, "", "not a number: " + value, Messages.DataInTabelisNotCorrect);
            return Run(method, "", (con, tr) =>
            {
                Execute(con, tr, "UPDATE DORBEVIK_Item SET [" + column + "] = @Value", Values("Value", number));
                return (int)Messages.Done;
            });
        }

        #endregion

        #region Hot keys

        /// <summary>Replaces the group's hot keys with the keys read from an LSG/TSG scale.</summary>
        public int InsertHotKeys(List<CyveVel.HotKeyItem> keys, string group)
        {
            return SaveKeys("InsertHotKeys", new[] { group }, keys.Select(k => KeyRow(group, k.PageNo, k.KeyNo, k.PluNo)), true);
        }

        /// <summary>
        /// Stores the hot keys read from an LS6 scale under the group. With clear the group's keys
        /// are removed first; otherwise each key is updated by page and key number, or added.
        /// </summary>
        public int InsertHotKeysAclas(List<TeldaVo.HotKeyItem> keys, string group, bool clear)
        {
            return SaveKeys("InsertHotKeysAclas", new[] { group }, keys.Select(k => KeyRow(group, k.PageNo, k.KeyNo, k.PluNo)), clear);
        }

        /// <summary>
        /// Saves the hot key grid. With clear the keys of the groups in the list are removed first,
        /// so the list becomes their whole layout; otherwise each key is updated, or added.
        /// </summary>
        public int InsertSaveHotKeys(List<CyveVel.HotKeyItem> keys, bool clear)
        {
            return SaveKeys("InsertSaveHotKeys", keys.Select(k => k.Group).Distinct(), keys.Select(k => KeyRow(k.Group, k.PageNo, k.KeyNo, k.PluNo)), clear);
        }

        static Dictionary<string, object> KeyRow(string group, int pageNo, int keyNo, int pluNo)
        {
            return Values("ItemClassCode", group, "PageNo", pageNo, "KeyNo", keyNo, "PluNo", pluNo);
        }

        /// <summary>Every group must exist in DORBEVIK_ItemClass, or nothing is saved and 4 is returned.</summary>
        int SaveKeys(string method, IEnumerable<string> groups, IEnumerable<Dictionary<string, object>> rows, bool clear)
        {
            return Run(method, "", (con, tr) =>
            {
                foreach (string group in groups)
                {
                    if (!GroupExists(con, tr, group))
                        return Fail(method, "", "group " + group + " is not in DORBEVIK_ItemClass", Messages.CannotaddKey);
                    if (clear)
                        Execute(con, tr, "DELETE FROM DORBEVIK_KeyAssignment WHERE ItemClassCode = @ItemClassCode", Values("ItemClassCode", group));
                }
                foreach (var row in rows)
                    Save(con, tr, "DORBEVIK_KeyAssignment", row, "ItemClassCode", "PageNo", "KeyNo");
                return (int)Messages.Done;
            });
        }

        #endregion

        #region Groups and stores

        /// <summary>Each group is updated by its code, or added.</summary>
        public int InsertSaveGroup(List<GroupDetail> groups)
        {
            return Run("InsertSaveGroup", "", (con, tr) =>
            {
                foreach (GroupDetail g in groups)
                    Save(con, tr, "DORBEVIK_ItemClass", Values("ItemClassCode", g.ItemClassCode, "ItemClassName", g.ItemClassName, "Descriptions", g.Descriptions), "ItemClassCode");
                return (int)Messages.Done;
            });
        }

        /// <summary>Each store is updated by its code, or added.</summary>
        public int InsertSaveStore(List<StoreDetail> stores)
        {
            return Run("InsertSaveStore", "", (con, tr) =>
            {
                foreach (StoreDetail s in stores)
                    Save(con, tr, "DORBEVIK_Store", Values("StoreCode", s.StoreCode, "StoreName", s.StoreName, "Descriptions", s.Descriptions), "StoreCode");
                return (int)Messages.Done;
            });
        }

        #endregion

        #region Scales

        /// <summary>Updates the scale row of this IP, or adds it; the Mac column is left as it is.</summary>
        public int InsertScaleWithoutMac(string ip, string model, string deviceName, string storeName, int scaleId, string group, int port,
            bool autoSendItems, bool autoGetInvoice, bool sendScaleDetail, bool getScaleDetail)
        {
            return SaveScale("InsertScaleWithoutMac", Values("ScaleIP", ip, "Category", model, "DeviceName", deviceName, "StoreName", storeName,
                "ScaleID", scaleId, "ItemClassCode", group, "Port", port, "AutoSendItems", autoSendItems, "AutoGetInvoice", autoGetInvoice,
                "SendScaleDetail", sendScaleDetail, "GetScaleDetail", getScaleDetail));
        }

        /// <summary>Updates the scale row of this IP, or adds it, with its MAC.</summary>
        public int InsertScaleWithMac(string ip, string model, string deviceName, string storeName, int scaleId, string group, int port,
            bool autoSendItems, bool autoGetInvoice, bool sendScaleDetail, bool getScaleDetail, string mac)
        {
            return SaveScale("InsertScaleWithMac", Values("ScaleIP", ip, "Category", model, "DeviceName", deviceName, "StoreName", storeName,
                "ScaleID", scaleId, "ItemClassCode", group, "Port", port, "AutoSendItems", autoSendItems, "AutoGetInvoice", autoGetInvoice,
                "SendScaleDetail", sendScaleDetail, "GetScaleDetail", getScaleDetail, "Mac", mac));
        }

        public int InsertScaleOffline(string ip)
        {
            return Run("InsertScaleOffline", ip, (con, tr) =>
            {
                Execute(con, tr, "UPDATE DORBEVIK_Scale SET Status = 'Offline' WHERE ScaleIP = @ScaleIP", Values("ScaleIP", ip));
                return (int)Messages.Done;
            });
        }

        /// <summary>Stores the name, store name and number that a PLUS scale reports about itself.</summary>
        public int InsertScaleInfoPlus(string ip, string deviceName, string storeName, string scaleId)
        {
            int id;
            if (!int.TryParse(scaleId, out id))
                return Fail("InsertScaleInfoPlus", ip, "scale number is not a number: " + scaleId, Messages.DataInTabelisNotCorrect);
            return Run("InsertScaleInfoPlus", ip, (con, tr) =>
            {
                if (ScaleIdTaken(con, tr, id, ip))
                    return Fail("InsertScaleInfoPlus", ip, "scale number " + id + " belongs to another scale", Messages.DataInTabelisNotCorrect);
                Execute(con, tr, "UPDATE DORBEVIK_Scale SET DeviceName = @DeviceName, StoreName = @StoreName, ScaleID = @ScaleID WHERE ScaleIP = @ScaleIP",
                    Values("DeviceName", deviceName, "StoreName", storeName, "ScaleID", id, "ScaleIP", ip));
                return (int)Messages.Done;
            });
        }

        /// <summary>Marks the products up to this change marker as sent to the scale.</summary>
        public int InsertLastSendItems(string timestamp, string ip)
        {
            return Run("InsertLastSendItems", ip, (con, tr) =>
            {
                Execute(con, tr, "UPDATE DORBEVIK_Scale SET LastSendItem = @LastSendItem WHERE ScaleIP = @ScaleIP", Values("LastSendItem", timestamp, "ScaleIP", ip));
                return (int)Messages.Done;
            });
        }

        /// <summary>Number (ScaleID) of the scale with this IP, 0 when there is none.</summary>
        public int GetScaleNo(string ip)
        {
            object id = Read("GetScaleNo", ip, "SELECT MAX(ScaleID) FROM DORBEVIK_Scale WHERE ScaleIP = @ScaleIP", "ScaleIP", ip);
            return id == null ? 0 : Convert.ToInt32(id);
        }

        int SaveScale(string method, Dictionary<string, object> row)
        {
            string ip = (string)row["ScaleIP"];
            return Run(method, ip, (con, tr) =>
            {
                if (ScaleIdTaken(con, tr, (int)row["ScaleID"], ip))
                    return Fail(method, ip, "scale number " + row["ScaleID"] + " belongs to another scale", Messages.DataInTabelisNotCorrect);
                Save(con, tr, "DORBEVIK_Scale", row, "ScaleIP");
                return (int)Messages.Done;
            });
        }

        static bool ScaleIdTaken(SqlConnection con, SqlTransaction tr, int id, string ip)
        {
            return Convert.ToInt32(Scalar(con, tr, "SELECT COUNT(*) FROM DORBEVIK_Scale WHERE ScaleID = @ScaleID AND ScaleIP <> @ScaleIP", Values("ScaleID", id, "ScaleIP", ip))) > 0;
        }

        #endregion

        #region Sales

        /// <summary>Stores the invoices an LSG/TSG scale sent (one DORBEVIK_Logs row per line).</summary>
        public int InsertInvoice(List<CyveVel.InvoiceHeader> invoices, bool workWithHoloo, bool insertDirect)
        {
            var rows = new List<Dictionary<string, object>>();
            foreach (CyveVel.InvoiceHeader h in invoices)
            {
                DateTime time;
                if (!DateTime.TryParse(h.DateTime, CultureInfo.InvariantCulture, DateTimeStyles.None, out time))
                    return Fail("InsertInvoice", h.DeviceIP, "bad date " + h.DateTime, Messages.DataInTabelisNotCorrect);
                foreach (CyveVel.InvoiceDetails d in h.Details ?? new List<CyveVel.InvoiceDetails>())
                    rows.Add(LogRow(h.DeviceNo, h.DeviceIP, time, h.FID, h.SID, h.Salesman, d.SubID, (double)d.TotalPrice, d.PLU, d.Class, d.Dept,
                        (double)d.Amount, (int)d.Unit, (int)d.InvoiceType, (double)d.Tax, d.Text1, d.Text2, d.Text3, d.Text4, (double)d.UnitPrice, d.CoFID, d.PLUName));
            }
            return InsertLogs("InsertInvoice", invoices.Count > 0 ? invoices[0].DeviceIP : "", rows, workWithHoloo, insertDirect);
        }

        /// <summary>
        /// Stores sale records read from an LS6 scale (numbered by the caller). ReceiptNo is the
        /// FID and the SID; unit 10 (pcs) becomes unit 2, every other (weight) unit becomes 3.
        /// </summary>
        public int InsertInvoiceAclas(List<TeldaVo.SaleRecordDetails> items, bool workWithHoloo, bool insertDirect)
        {
            var rows = items.Select(r => LogRow(r.ScaleID, r.IP, r.SaleTime, r.ReceiptNo, r.ReceiptNo, r.Clerk, r.SubID, (double)r.TotalPrice, r.PLU, 0, 0,
                (double)r.Amount, r.UnitID == (int)TeldaVo.UnitType.PCS ? 2 : 3, r.TypeID, 0, null, null, null, null, (double)r.UnitPrice, 0, r.PLUName)).ToList();
            return InsertLogs("InsertInvoiceAclas", items.Count > 0 ? items[0].IP : "", rows, workWithHoloo, insertDirect);
        }

        /// <summary>
        /// Stores the sale lines a PLUS scale sent. Scale number and FID come from the invoice
        /// barcode as the receipt search reads it ("25" + 3-digit scale + 9-digit FID, otherwise
        /// 2-digit scale + 11-digit FID); Factor_Number is the SID and the lines of one invoice are
        /// numbered 1, 2, ... as SubID. convertToToman divides the prices by 10 (rial to toman).
        /// </summary>
        public int InsertInvoiceItemPlus(List<WelteNix.SaleRecord> records, string ip, bool convertToToman, bool workWithHoloo, bool insertDirect)
        {
            var rows = new List<Dictionary<string, object>>();
            var lines = new Dictionary<string, int>();
            double divisor = convertToToman ? 10 : 1;
            foreach (WelteNix.SaleRecord r in records)
            {
                string barcode = r.Factor_Barcode ?? "";
                bool general = barcode.StartsWith("25");
                int device = 0, fid = 0;
                if (barcode.Length < (general ? 14 : 13)
                    || !int.TryParse(general ? barcode.Substring(2, 3) : barcode.Substring(0, 2), out device)
                    || !int.TryParse(general ? barcode.Substring(5, 9) : barcode.Substring(2, 11), out fid))
                    return Fail("InsertInvoiceItemPlus", ip, "bad invoice barcode " + barcode, Messages.DataInTabelisNotCorrect);
                int line;
                lines.TryGetValue(barcode, out line);
                lines[barcode] = ++line;
                rows.Add(LogRow(device, ip, r.SaleDateTime, fid, r.Factor_Number, r.Seller, line, r.TotalPrice / divisor, r.PLU, 0, 0,
                    r.Amount, r.Unit, 0, r.Tax, null, null, null, null, r.UnitPrice / divisor, 0, r.PLUName));
            }
            return InsertLogs("InsertInvoiceItemPlus", ip, rows, workWithHoloo, insertDirect);
        }

        /// <summary>Receipt number (FID) of the last stored sale of the scale with this IP, "0" when none.</summary>
        public string GetLastFID(string ip)
        {
            object fid = Read("GetLastFID", ip, "SELECT MAX(FID) FROM DORBEVIK_Logs WHERE Identify = @Identify", "Identify", ip);
            return fid == null ? "0" : fid.ToString();
        }

        static Dictionary<string, object> LogRow(int deviceNo, string ip, DateTime time, int fid, int sid, int salesman, int subId, double totalPrice,
            int plu, int cls, int dept, double amount, int unit, int logType, double tax, string text1, string text2, string text3, string text4,
            double unitPrice, int coFid, string pluName)
        {
            return Values("DeviceNo", deviceNo.ToString(), "Identify", ip, "DateTime", time, "FID", fid, "SID", sid, "Salesman", salesman,
                "SubID", subId, "TotalPrice", totalPrice, "PLU", plu, "Class", cls, "Dept", dept, "Amount", amount, "Unit", unit,
                "LogType", logType, "Tax", tax, "Text1", text1, "Text2", text2, "Text3", text3, "Text4", text4,
                "UnitPrice", unitPrice, "CoFID", coFid, "PLUName", pluName ?? "");
        }

        /// <summary>
        /// Writes one DORBEVIK_Logs row per sale line, skipping a line already stored (same DeviceNo,
        /// FID and SubID, the parts of the trigger's composed barcode) and then returning 3. With
        /// workWithHoloo the row is copied to JHMA_Logs. With insertDirect (no triggers) the
        /// DORBEVIK_Total and DORBEVIK_Detail rows are written here with the triggers' computations.
        /// </summary>
        int InsertLogs(string method, string ip, List<Dictionary<string, object>> rows, bool workWithHoloo, bool insertDirect)
        {
            return Run(method, ip, (con, tr) =>
            {
                bool duplicate = false;
                foreach (var row in rows)
                {
                    // Counted first, so a line already stored is skipped and reported as a duplicate.
                    if (Convert.ToInt32(Scalar(con, tr, "SELECT COUNT(*) FROM DORBEVIK_Logs WHERE DeviceNo = @DeviceNo AND FID = @FID AND SubID = @SubID", row)) > 0)
                    {
                        duplicate = true;
                        continue;
                    }
                    InsertNew(con, tr, "DORBEVIK_Logs", row);
                    if (workWithHoloo)
                        InsertNew(con, tr, "JHMA_Logs", row);
                    if (insertDirect)
                        InsertTotalAndDetail(con, tr, row);
                }
                return duplicate ? Fail(method, ip, "duplicate sale received", Messages.DuplicateLogReceived) : (int)Messages.Done;
            });
        }

        static void InsertTotalAndDetail(SqlConnection con, SqlTransaction tr, Dictionary<string, object> log)
        {
            long device = long.Parse((string)log["DeviceNo"]);
            int fid = (int)log["FID"], subId = (int)log["SubID"], unit = (int)log["Unit"];
            string totalBarcode = (25000000000000 + device * 1000000000 + fid).ToString();
            string itemBarcode = (2500000000000000 + subId * 1000000000000 + device * 1000000000 + fid).ToString();
            InsertNew(con, tr, "DORBEVIK_Total", Values("ScaleID", (int)device, "SaleDateTime", log["DateTime"], "TotalBarcode", totalBarcode,
                "ItemBarcode", itemBarcode, "ReceiptNo", log["SID"], "NTrans", subId, "ClerkNo", log["Salesman"]));
            if (unit != 2 && unit != 3)
                return;
            // Detail.TotalID holds the log row's ID, as the triggers write it.
            Execute(con, tr, "INSERT INTO DORBEVIK_Detail (TotalID, TotalBarcode, ItemBarcode, TransNo, PluNo, " + (unit == 2 ? "QTY" : "Weight") +
                ", Uprice, ActPrice, TaxRtNo, ItemStatus) SELECT MAX(ID), @TotalBarcode, @ItemBarcode, @TransNo, @PluNo, @Amount, @Uprice, @ActPrice, @TaxRtNo, @ItemStatus" +
                " FROM DORBEVIK_Logs WHERE DeviceNo = @DeviceNo AND FID = @FID AND SubID = @TransNo",
                Values("TotalBarcode", totalBarcode, "ItemBarcode", itemBarcode, "TransNo", subId, "PluNo", log["PLU"], "Amount", log["Amount"],
                    "Uprice", (int)(double)log["UnitPrice"], "ActPrice", (int)(double)log["TotalPrice"], "TaxRtNo", (int)(double)log["Tax"],
                    "ItemStatus", log["LogType"], "DeviceNo", log["DeviceNo"], "FID", fid));
        }

        #endregion

        /// <summary>0 when the database answers, 1 otherwise.</summary>
        public int CheckConnection()
        {
            return Read("CheckConnection", "", "SELECT 1") == null ? (int)Messages.CannotAccessSQL : (int)Messages.Done;
        }

        #region Helpers

        /// <summary>Runs work on one open connection inside one transaction; any exception is logged and gives 1.</summary>
        int Run(string method, string ip, Func<SqlConnection, SqlTransaction, int> work)
        {
            try
            {
                using (SqlConnection dataCon = new SqlConnection(ConnectonString))
                {
                    dataCon.Open();
                    using (SqlTransaction tr = dataCon.BeginTransaction())
                    {
                        int result = work(dataCon, tr);
                        tr.Commit();
                        return result;
                    }
                }
            }
            catch (Exception ex)
            {
                CreateErrorLog.InsertErrorLog(method, ip, ex.Message);
                return (int)Messages.CannotAccessSQL;
            }
        }

        /// <summary>First value of a query, or null when it is NULL, missing or the query failed (logged).</summary>
        object Read(string method, string ip, string sql, params object[] pairs)
        {
            try
            {
                using (SqlConnection dataCon = new SqlConnection(ConnectonString))
                {
                    dataCon.Open();
                    object value = Scalar(dataCon, null, sql, Values(pairs));
                    return value == DBNull.Value ? null : value;
                }
            }
            catch (Exception ex)
            {
                CreateErrorLog.InsertErrorLog(method, ip, ex.Message);
                return null;
            }
        }

        static int Fail(string method, string ip, string message, Messages code)
        {
            CreateErrorLog.InsertErrorLog(method, ip, message);
            return (int)code;
        }

        static Dictionary<string, object> Values(params object[] pairs)
        {
            var values = new Dictionary<string, object>();
            for (int i = 0; i < pairs.Length; i += 2)
                values[(string)pairs[i]] = pairs[i + 1];
            return values;
        }

        static SqlCommand Command(SqlConnection con, SqlTransaction tr, string sql, Dictionary<string, object> values)
        {
            SqlCommand com = new SqlCommand(sql, con, tr);
            foreach (var v in values)
                com.Parameters.AddWithValue("@" + v.Key, v.Value ?? DBNull.Value);
            return com;
        }

        static int Execute(SqlConnection con, SqlTransaction tr, string sql, Dictionary<string, object> values)
        {
            using (SqlCommand com = Command(con, tr, sql, values))
                return com.ExecuteNonQuery();
        }

        static object Scalar(SqlConnection con, SqlTransaction tr, string sql, Dictionary<string, object> values)
        {
            using (SqlCommand com = Command(con, tr, sql, values))
                return com.ExecuteScalar();
        }

        static bool GroupExists(SqlConnection con, SqlTransaction tr, string group)
        {
            return Convert.ToInt32(Scalar(con, tr, "SELECT COUNT(*) FROM DORBEVIK_ItemClass WHERE ItemClassCode = @ItemClassCode", Values("ItemClassCode", group))) > 0;
        }

        /// <summary>Adds the row; with key columns, only when no row with the same keys exists.</summary>
        static int InsertNew(SqlConnection con, SqlTransaction tr, string table, Dictionary<string, object> row, params string[] keys)
        {
            string sql = "INSERT INTO " + table + " (" + string.Join(", ", row.Keys.Select(k => "[" + k + "]")) + ") ";
            string values = string.Join(", ", row.Keys.Select(k => "@" + k));
            if (keys.Length == 0)
                sql += "VALUES (" + values + ")";
            else
                sql += "SELECT " + values + " WHERE NOT EXISTS (SELECT 1 FROM " + table + " WHERE " + string.Join(" AND ", keys.Select(k => "[" + k + "] = @" + k)) + ")";
            return Execute(con, tr, sql, row);
        }

        /// <summary>Updates the row with these key values, or adds it.</summary>
        static void Save(SqlConnection con, SqlTransaction tr, string table, Dictionary<string, object> row, params string[] keys)
        {
            Execute(con, tr, "UPDATE " + table + " SET " + string.Join(", ", row.Keys.Where(k => !keys.Contains(k)).Select(k => "[" + k + "] = @" + k)) +
                " WHERE " + string.Join(" AND ", keys.Select(k => "[" + k + "] = @" + k)), row);
            InsertNew(con, tr, table, row, keys);
        }

        #endregion
    }
}
