// Stand-in for the LS6 scale maker's SDK, which cannot be had here. It holds only the calls that
// TeldaVo.ScaleConnector makes and answers with the numbers of TeldaVo's Messages codes.
//
// Each simulated LS6 scale is one UTF-8 text file in the devices folder (SCALE_DEVICES, or else
// stubs/devices found upwards from the running assembly), named LS6_<ip>_<port>.txt and found by
// its IP alone (any port). A scale with no file is not connected. One record per line, fields
// separated by '|'; blank lines and lines starting with '#' are comments. Numbers use '.' decimals.
//   PLU|<plu no>|<item code>|<name>|<unit price>|<unit: 4 kg, 5 oz, 6 lb, 10 pcs>|<tare>|<shelf days>
//   KEY|<page no>|<key no>|<plu no>
//   PARAM|<parameter number, as TeldaVo.ParameterType>|<value>
//   TEXT|HEAD|<receipt head text>   TEXT|TAIL|<receipt tail text>   TEXT|LCD|<display text>
//   SALE|<receipt no>|<yyyy-MM-dd HH:mm:ss>|<plu>|<amount>|<unit price>|<total price>|<discount>|<clerk>|<unit id>|<type id>|<sub id>
//   DONE|...  a SALE already downloaded. Reading the sales clears them from the scale's memory:
//             each SALE line handed out is rewritten as DONE and is not read again.
//   LABEL|<label no>|<label-format file, base64>   written by DownloadLabel, one per label number.
// Sales added by hand as SALE lines are handed out by the next read.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Ls6Sdk
{
    public static class Device
    {
        const int Success = 0, DeviceNotConnected = 3, NoSaleRecord = 6, NoPLU = 7, CannotOpenInputFile = 264;
        static readonly object sync = new object();

        public static int Open(string ip)
        {
            return FindFile(ip) == null ? DeviceNotConnected : Success;
        }

        /// <summary>Fields (after the tag) of every record of one kind: PLU, KEY, PARAM, TEXT or SALE.</summary>
        public static int Upload(string ip, string kind, out List<string[]> records)
        {
            records = new List<string[]>();
            string file = FindFile(ip);
            if (file == null)
                return DeviceNotConnected;
            lock (sync)
            {
                string[] lines = File.ReadAllLines(file, Encoding.UTF8);
                for (int i = 0; i < lines.Length; i++)
                {
                    string[] f = lines[i].Split('|').Select(x => x.Trim()).ToArray();
                    if (f[0] != kind)
                        continue;
                    records.Add(f.Skip(1).ToArray());
                    if (kind == "SALE")
                        lines[i] = "DONE|" + string.Join("|", f.Skip(1));
                }
                if (records.Count == 0)
                    return kind == "SALE" ? NoSaleRecord : kind == "PLU" ? NoPLU : Success;
                if (kind == "SALE")
                    File.WriteAllLines(file, lines, new UTF8Encoding(false));
            }
            return Success;
        }

        /// <summary>Number of sales waiting in the scale, without downloading them.</summary>
        public static int SaleCount(string ip, out int count)
        {
            count = 0;
            string file = FindFile(ip);
            if (file == null)
                return DeviceNotConnected;
            lock (sync)
                count = File.ReadAllLines(file, Encoding.UTF8).Count(l => l.Split('|')[0].Trim() == "SALE");
            return Success;
        }

        /// <summary>Stores a label-format file in the scale under labelNo, replacing the one there.</summary>
        public static int DownloadLabel(string ip, string path, int labelNo)
        {
            string file = FindFile(ip);
            if (file == null)
                return DeviceNotConnected;
            byte[] data;
            try
            {
                data = File.ReadAllBytes(path);
            }
            catch (Exception)
            {
                return CannotOpenInputFile;
            }
            string tag = "LABEL|" + labelNo + "|";
            lock (sync)
            {
                List<string> lines = File.ReadAllLines(file, Encoding.UTF8).Where(l => !l.StartsWith(tag)).ToList();
                lines.Add(tag + Convert.ToBase64String(data));
                File.WriteAllLines(file, lines, new UTF8Encoding(false));
            }
            return Success;
        }

        static string FindFile(string ip)
        {
            string dir = StandIns.DevicesFolder.Find();
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                return null;
            return Directory.GetFiles(dir, "LS6_" + ip + "_*.txt").FirstOrDefault();
        }
    }
}
