using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Threading;
using Ls6Sdk;

namespace TeldaVo
{
    /// <summary>
    /// One instance drives one LS6 scale through the maker's SDK; the scale is found by IP alone.
    /// Every result is a Messages code. A failed list read returns one item carrying only Result.
    /// </summary>
    public class ScaleConnector
    {
        internal System.Timers.Timer CheckLogs;
        internal int Polling = 0;

        public IPAddress IP { get; set; }
        /// <summary>Whether the scale answered when the connector was made.</summary>
        public bool Connected { get; private set; }
        public event EventHandler<InvoiceReceivedEventArgs> SaleRecordReceived;

        /// <summary>ip must parse as an address. The 3 s polling timer starts only in StartGetInvoice.</summary>
        public ScaleConnector(string ip)
        {
            IP = IPAddress.Parse(ip);
            Connected = Device.Open(IP.ToString()) == (int)Messages.ASSDK_Err_Success;
            CheckLogs = new System.Timers.Timer(3000);
            CheckLogs.Elapsed += CheckLogs_Elapsed;
        }

        /// <summary>Reads one kind of record from the scale and turns each into an item.</summary>
        internal int Read<T>(string kind, Func<string[], T> parse, out List<T> items)
        {
            items = new List<T>();
            List<string[]> rows;
            try
            {
                int result = Device.Upload(IP.ToString(), kind, out rows);
                if (result != (int)Messages.ASSDK_Err_Success)
                    return result;
            }
            catch (Exception)
            {
                return (int)Messages.ASSDK_Err_CommDataFailed;
            }
            try
            {
                foreach (string[] f in rows)
                    items.Add(parse(f));
            }
            catch (Exception)
            {
                items.Clear();
                return (int)Messages.ASSDK_Err_ParseDataFailed;
            }
            return (int)Messages.ASSDK_Err_Success;
        }

        static decimal Num(string s)
        {
            return decimal.Parse(s, CultureInfo.InvariantCulture);
        }

        public List<PluItems> GetPLU()
        {
            List<PluItems> list;
            int result = Read("PLU", f => new PluItems
            {
                PluNo = int.Parse(f[0]),
                ItemCode = f[1],
                PluName = f[2],
                UnitPrice = int.Parse(f[3]),
                PluUnit = (PluUnitType)int.Parse(f[4]),
                Tare = (double)Num(f[5]),
                ShelfDate = int.Parse(f[6])
            }, out list);
            if (result != (int)Messages.ASSDK_Err_Success)
                list.Add(new PluItems { Result = result });
            return list;
        }

        public List<HotKeyItem> GetHotKey()
        {
            List<HotKeyItem> list;
            int result = Read("KEY", f => new HotKeyItem { PageNo = int.Parse(f[0]), KeyNo = int.Parse(f[1]), PluNo = int.Parse(f[2]) }, out list);
            if (result != (int)Messages.ASSDK_Err_Success)
                list.Add(new HotKeyItem { Result = result });
            return list;
        }

        public List<Parameter> GetSetting()
        {
            List<Parameter> list;
            int result = Read("PARAM", f => new Parameter { Type = (ParameterType)int.Parse(f[0]), Value = int.Parse(f[1]) }, out list);
            if (result != (int)Messages.ASSDK_Err_Success)
                list.Add(new Parameter { Result = result });
            return list;
        }

        public TextItems GetTextSetting()
        {
            List<KeyValuePair<string, string>> list;
            var text = new TextItems();
            text.Result = Read("TEXT", f => new KeyValuePair<string, string>(f[0], f[1]), out list);
            foreach (var t in list)
            {
                if (t.Key == "HEAD")
                    text.HeadText = t.Value;
                else if (t.Key == "TAIL")
                    text.TailText = t.Value;
                else if (t.Key == "LCD")
                    text.LCDText = t.Value;
            }
            return text;
        }

        /// <summary>Downloads the sales waiting in the scale; the scale then forgets them.</summary>
        public List<SaleRecordDetails> GetSaleRecord()
        {
            List<SaleRecordDetails> list;
            int result = Read("SALE", f => new SaleRecordDetails
            {
                IP = IP.ToString(),
                ReceiptNo = int.Parse(f[0]),
                SaleTime = DateTime.ParseExact(f[1], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                PLU = int.Parse(f[2]),
                Amount = Num(f[3]),
                UnitPrice = Num(f[4]),
                TotalPrice = Num(f[5]),
                DiscountAmt = Num(f[6]),
                Clerk = int.Parse(f[7]),
                UnitID = int.Parse(f[8]),
                TypeID = int.Parse(f[9]),
                SubID = int.Parse(f[10])
            }, out list);
            if (result != (int)Messages.ASSDK_Err_Success)
                list.Add(new SaleRecordDetails { Result = result });
            return list;
        }

        public int SendLabelFormat(string path, int labelNo)
        {
            try
            {
                return Device.DownloadLabel(IP.ToString(), path, labelNo);
            }
            catch (Exception)
            {
                return (int)Messages.ASSDK_Err_CommDataFailed;
            }
        }

        /// <summary>Polling begins with the next 3 s tick.</summary>
        public int StartGetInvoice()
        {
            CheckLogs.Enabled = true;
            return (int)Messages.ASSDK_Err_Success;
        }

        public void StopGetInvoice()
        {
            CheckLogs.Enabled = false;
        }

        /// <summary>
        /// Raises SaleRecordReceived while the scale holds sales not yet downloaded; the handler
        /// downloads them with GetSaleRecord. A tick that finds the previous one running drops out.
        /// </summary>
        protected void CheckLogs_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (Interlocked.Exchange(ref Polling, 1) == 1)
                return;
            try
            {
                int count;
                if (Device.SaleCount(IP.ToString(), out count) == (int)Messages.ASSDK_Err_Success && count > 0 && SaleRecordReceived != null)
                    SaleRecordReceived(this, new InvoiceReceivedEventArgs());
            }
            catch (Exception)
            {
                // The file may be busy (edited by hand); the next tick tries again.
            }
            finally
            {
                Polling = 0;
            }
        }
    }
}
