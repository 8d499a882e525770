// Stand-in for the PLUS scales' device SDK (namespace WelteNix; SibeDorbevik.cs holds the server).
// The real SDK cannot be had here. Each simulated PLUS scale's memory is one plain text file
// PLUS_<ip>_<port>.txt in the devices folder (SCALE_DEVICES, else stubs/devices found upwards from
// the running assembly). Encoding UTF-8; empty lines and lines starting with '#' are skipped;
// numbers use '.' as decimal point; flags are 1/0; fields are separated by '|':
//   ID <device id>
//   PARAM <ParameterType name or number>=<text>
//   PLU <PluNo>|<PluName>|<ItemCode>|<IndexBarcode>|<PluUnit: 1/3 weight, 2 count>|<UnitPrice>|<Tare>|<ShelfDate>|<TaxRate>|<PrintFormat>|<BarFormat>|<BarFlags>
//   USER <Username>|<Password>|<Enabled>|<AccessToDeviceSettings>|<AccessToFalshMemoryFunctions>|<AccessToNetworkSettings>|<AccessToPluProperties>|<AccessToPrinterSettings>|<AccessToReports>|<AccessToUserProperties>
//   SALE <Factor_Barcode>|<Factor_Number>|<yyyy-MM-dd HH:mm:ss>|<PLU>|<PLUName>|<Unit>|<Amount>|<UnitPrice>|<TotalPrice>|<Tax>|<Seller>
// One SALE line is one sale line of an invoice; lines of one invoice share Factor_Barcode.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace WelteNix
{
    /// <summary>Parameter numbers of a PLUS scale.</summary>
    public enum ParameterType
    {
        Markat = 1,
        Address = 2,
        Tel = 3,
        ScaleID = 4,
        End1 = 5,
        End2 = 6,
        DeviceName = 22,
        BootNo = 33,
        BoothName = 42
    }

    /// <summary>One product in a PLUS scale's memory.</summary>
    public class PLU_Item
    {
        public int PluNo { get; set; }
        public string PluName { get; set; }
        public string ItemCode { get; set; }
        public string IndexBarcode { get; set; }
        public int PluUnit { get; set; }
        public int UnitPrice { get; set; }
        public double Tare { get; set; }
        public int ShelfDate { get; set; }
        public double TaxRate { get; set; }
        public int PrintFormat { get; set; }
        public int BarFormat { get; set; }
        public int BarFlags { get; set; }
    }

    /// <summary>One sale line, with the invoice it belongs to.</summary>
    public class SaleRecord
    {
        public string Factor_Barcode { get; set; }
        public int Factor_Number { get; set; }
        public DateTime SaleDateTime { get; set; }
        /// <summary>The device's ScaleID parameter (0 when it has none).</summary>
        public int ScaleID { get; set; }
        public int PLU { get; set; }
        public string PLUName { get; set; }
        public int Unit { get; set; }
        public double Amount { get; set; }
        public double UnitPrice { get; set; }
        public double TotalPrice { get; set; }
        public double Tax { get; set; }
        public int Seller { get; set; }
    }

    public class DeviceUser
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public bool Enabled { get; set; }
        public bool AccessToDeviceSettings { get; set; }
        public bool AccessToFalshMemoryFunctions { get; set; }
        public bool AccessToNetworkSettings { get; set; }
        public bool AccessToPluProperties { get; set; }
        public bool AccessToPrinterSettings { get; set; }
        public bool AccessToReports { get; set; }
        public bool AccessToUserProperties { get; set; }
    }

    /// <summary>
    /// A connected PLUS scale. Requests are answered on a worker thread through the server's
    /// events; failures arrive through On_CommandError.
    /// </summary>
    public class WelteNix_Device
    {
        /// <summary>"ip:port".</summary>
        public string ClientIP { get; internal set; }
        public string ID { get; internal set; }
        /// <summary>Filled by Get_Parameters.</summary>
        public List<KeyValuePair<ParameterType, string>> Parameteres { get; private set; }
        /// <summary>Filled by Get_PLU_SET.</summary>
        public List<PLU_Item> PLU_SET { get; private set; }

        internal string FilePath;
        internal SibeDorbevik.SibeDorbevik_Server Server;

        internal WelteNix_Device()
        {
            Parameteres = new List<KeyValuePair<ParameterType, string>>();
            PLU_SET = new List<PLU_Item>();
        }

        /// <summary>Reads the parameters; answers with On_Parameters_Update.</summary>
        public void Get_Parameters()
        {
            Server.Run(this, () =>
            {
                DeviceMemory m = DeviceMemory.Read(FilePath);
                Parameteres = m.Parameters;
                Server.RaiseParameters(this, string.Join("\r\n", m.Parameters.Select(x => (int)x.Key + "=" + x.Value)));
            });
        }

        /// <summary>Reads the products; answers with On_PLU_Update.</summary>
        public void Get_PLU_SET()
        {
            Server.Run(this, () =>
            {
                DeviceMemory m = DeviceMemory.Read(FilePath);
                PLU_SET = m.Plus;
                Server.RaisePlu(this, m.Plus.Count.ToString());
            });
        }

        /// <summary>Writes the products into the device, replacing those of the same PluNo; answers with On_SET_PLU_Confirmed.</summary>
        public void Set_PLU_SET(List<PLU_Item> items)
        {
            Server.Run(this, () =>
            {
                HashSet<string> numbers = new HashSet<string>(items.Select(p => p.PluNo.ToString(CultureInfo.InvariantCulture)));
                List<string> lines = File.ReadAllLines(FilePath, Encoding.UTF8)
                    .Where(x => !x.TrimStart().StartsWith("PLU ") || !numbers.Contains(x.TrimStart().Substring(4).Split('|')[0].Trim())).ToList();
                lines.AddRange(items.Select(p => "PLU " + string.Join("|", p.PluNo, p.PluName, p.ItemCode, p.IndexBarcode, p.PluUnit, p.UnitPrice,
                    p.Tare.ToString(CultureInfo.InvariantCulture), p.ShelfDate, p.TaxRate.ToString(CultureInfo.InvariantCulture), p.PrintFormat, p.BarFormat, p.BarFlags)));
                File.WriteAllLines(FilePath, lines, Encoding.UTF8);
                Server.RaisePluConfirmed(this);
            });
        }

        /// <summary>Reads the user; answers with On_UserRecieved.</summary>
        public void Get_User()
        {
            Server.Run(this, () =>
            {
                DeviceUser user = DeviceMemory.Read(FilePath).User;
                if (user == null)
                    throw new InvalidOperationException("no user on device " + ClientIP);
                Server.RaiseUser(this, user);
            });
        }

        /// <summary>Writes the user into the device; answers with On_SetUserConfirmed.</summary>
        public void Set_User(DeviceUser user)
        {
            Server.Run(this, () =>
            {
                string line = "USER " + string.Join("|", user.Username, user.Password, Flag(user.Enabled),
                    Flag(user.AccessToDeviceSettings), Flag(user.AccessToFalshMemoryFunctions), Flag(user.AccessToNetworkSettings),
                    Flag(user.AccessToPluProperties), Flag(user.AccessToPrinterSettings), Flag(user.AccessToReports),
                    Flag(user.AccessToUserProperties));
                List<string> lines = File.ReadAllLines(FilePath, Encoding.UTF8).Where(x => !x.TrimStart().StartsWith("USER ")).ToList();
                lines.Add(line);
                File.WriteAllLines(FilePath, lines, Encoding.UTF8);
                Server.RaiseUserConfirmed(this);
            });
        }

        /// <summary>Sends a firmware image; reports On_Progress per 1 KB block, then On_Firmware_Upgrade_Confirmed.</summary>
        public void UpdateFirmeware(byte[] data)
        {
            Server.Run(this, () => Server.Upgrade(this, data));
        }

        static string Flag(bool b)
        {
            return b ? "1" : "0";
        }
    }

    /// <summary>The parsed content of one device file.</summary>
    internal class DeviceMemory
    {
        public string ID;
        public List<KeyValuePair<ParameterType, string>> Parameters = new List<KeyValuePair<ParameterType, string>>();
        public List<PLU_Item> Plus = new List<PLU_Item>();
        public DeviceUser User;
        /// <summary>Each SALE line's text with its record.</summary>
        public List<KeyValuePair<string, SaleRecord>> Sales = new List<KeyValuePair<string, SaleRecord>>();

        public static DeviceMemory Read(string path)
        {
            DeviceMemory m = new DeviceMemory();
            foreach (string raw in File.ReadAllLines(path, Encoding.UTF8))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                int sp = line.IndexOf(' ');
                string tag = sp < 0 ? line : line.Substring(0, sp);
                string rest = sp < 0 ? "" : line.Substring(sp + 1).Trim();
                string[] f = rest.Split('|').Select(x => x.Trim()).ToArray();
                try
                {
                    switch (tag)
                    {
                        case "ID":
                            m.ID = rest;
                            break;
                        case "PARAM":
                            int eq = rest.IndexOf('=');
                            ParameterType key = (ParameterType)Enum.Parse(typeof(ParameterType), rest.Substring(0, eq).Trim());
                            m.Parameters.Add(new KeyValuePair<ParameterType, string>(key, rest.Substring(eq + 1).Trim()));
                            break;
                        case "PLU":
                            m.Plus.Add(new PLU_Item
                            {
                                PluNo = Int(f[0]), PluName = f[1], ItemCode = f[2], IndexBarcode = f[3], PluUnit = Int(f[4]),
                                UnitPrice = Int(f[5]), Tare = Num(f[6]), ShelfDate = Int(f[7]), TaxRate = Num(f[8]),
                                PrintFormat = Int(f[9]), BarFormat = Int(f[10]), BarFlags = Int(f[11])
                            });
                            break;
                        case "USER":
                            m.User = new DeviceUser
                            {
                                Username = f[0], Password = f[1], Enabled = Bool(f[2]), AccessToDeviceSettings = Bool(f[3]),
                                AccessToFalshMemoryFunctions = Bool(f[4]), AccessToNetworkSettings = Bool(f[5]),
                                AccessToPluProperties = Bool(f[6]), AccessToPrinterSettings = Bool(f[7]),
                                AccessToReports = Bool(f[8]), AccessToUserProperties = Bool(f[9])
                            };
                            break;
                        case "SALE":
                            m.Sales.Add(new KeyValuePair<string, SaleRecord>(line, new SaleRecord
                            {
                                Factor_Barcode = f[0], Factor_Number = Int(f[1]),
                                SaleDateTime = DateTime.ParseExact(f[2], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                                PLU = Int(f[3]), PLUName = f[4], Unit = Int(f[5]), Amount = Num(f[6]), UnitPrice = Num(f[7]),
                                TotalPrice = Num(f[8]), Tax = Num(f[9]), Seller = Int(f[10])
                            }));
                            break;
                        default:
                            throw new FormatException("unknown entry");
                    }
                }
                catch (Exception ex)
                {
                    throw new FormatException(Path.GetFileName(path) + ": bad line '" + line + "': " + ex.Message);
                }
            }
            int scaleId;
            string id = m.Parameters.Where(x => x.Key == ParameterType.ScaleID).Select(x => x.Value).LastOrDefault();
            int.TryParse(id, out scaleId);
            foreach (var sale in m.Sales)
                sale.Value.ScaleID = scaleId;
            return m;
        }

        static int Int(string s)
        {
            return int.Parse(s, CultureInfo.InvariantCulture);
        }

        static double Num(string s)
        {
            return double.Parse(s, CultureInfo.InvariantCulture);
        }

        static bool Bool(string s)
        {
            return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase);
        }
    }
}
