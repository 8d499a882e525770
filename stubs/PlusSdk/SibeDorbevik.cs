// Stand-in for the PLUS scales' device SDK (namespace SibeDorbevik): the server that connects
// PLUS scales by IP and port and raises their events on worker threads. The devices are the text
// files described at the top of WelteNix.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using WelteNix;

namespace SibeDorbevik
{
    public enum SibeDorbevikDeviceCommand
    {
        Firmware_Upgrade
    }

    public class SibeDorbevik_Device : WelteNix_Device
    {
        internal string LastError;

        internal SibeDorbevik_Device()
        {
        }
    }

    /// <summary>
    /// Connect(ip, port) registers an address. A poll timer then connects it (On_DeviceConnect)
    /// once its file exists, disconnects it (On_DeviceDisconnect) when the file is gone, and
    /// delivers SALE lines not delivered before to that address (On_Purchace). After a disconnect
    /// the address must be connected again.
    /// </summary>
    public class SibeDorbevik_Server
    {
        const int PollMilliseconds = 500;

        public event Action<SibeDorbevik_Device> On_DeviceConnect;
        public event Action<SibeDorbevik_Device> On_DeviceDisconnect;
        // Nothing raises On_SET_Parameters_Confirmed yet: no call sends parameters to a scale.
        public event Action<SibeDorbevik_Device> On_SET_Parameters_Confirmed;
        public event Action<SibeDorbevik_Device> On_SET_PLU_Confirmed;
        public event Action<SibeDorbevik_Device, Exception> LogRecived;
        public event Action<SibeDorbevik_Device, SibeDorbevikDeviceCommand, int> On_Progress;
        public event Action<SibeDorbevik_Device, string> On_Parameters_Update;
        public event Action<SibeDorbevik_Device, List<SaleRecord>> On_Purchace;
        public event Action<SibeDorbevik_Device, Exception> On_CommandError;
        public event Action<SibeDorbevik_Device> On_Firmware_Upgrade_Confirmed;
        public event Action<SibeDorbevik_Device, string> On_PLU_Update;
        public event Action<SibeDorbevik_Device, DeviceUser> On_UserRecieved;
        public event Action<SibeDorbevik_Device> On_SetUserConfirmed;

        readonly object sync = new object();
        readonly object pollLock = new object();
        readonly List<string> pending = new List<string>();
        readonly List<SibeDorbevik_Device> devices = new List<SibeDorbevik_Device>();
        // SALE lines already delivered, by "ip:port", kept across reconnects.
        readonly Dictionary<string, HashSet<string>> delivered = new Dictionary<string, HashSet<string>>();
        string folder;
        Timer timer;

        /// <summary>Connects the PLUS scale at ip:port as soon as its file is in the devices folder.</summary>
        public void Connect(string ip, int port)
        {
            string address = ip + ":" + port;
            lock (sync)
            {
                if (folder == null)
                    folder = StandIns.DevicesFolder.Find() ?? throw new DirectoryNotFoundException("no devices folder: set SCALE_DEVICES");
                if (!pending.Contains(address) && !devices.Exists(x => x.ClientIP == address))
                    pending.Add(address);
                if (timer == null)
                    timer = new Timer(Poll, null, 0, PollMilliseconds);
                else
                    timer.Change(0, PollMilliseconds);
            }
        }

        void Poll(object state)
        {
            if (!Monitor.TryEnter(pollLock))
                return;
            try
            {
                string[] waiting;
                List<SibeDorbevik_Device> connected;
                lock (sync)
                {
                    waiting = pending.ToArray();
                    connected = new List<SibeDorbevik_Device>(devices);
                }
                foreach (string address in waiting)
                {
                    int colon = address.LastIndexOf(':');
                    string path = Path.Combine(folder, "PLUS_" + address.Substring(0, colon) + "_" + address.Substring(colon + 1) + ".txt");
                    if (!File.Exists(path))
                        continue;
                    SibeDorbevik_Device d = new SibeDorbevik_Device { ClientIP = address, FilePath = path, Server = this };
                    try
                    {
                        d.ID = DeviceMemory.Read(path).ID;
                    }
                    catch (Exception ex)
                    {
                        LogRecived?.Invoke(d, ex);
                        continue;
                    }
                    lock (sync)
                    {
                        pending.Remove(address);
                        devices.Add(d);
                    }
                    connected.Add(d);
                    On_DeviceConnect?.Invoke(d);
                }
                foreach (SibeDorbevik_Device d in connected)
                {
                    try
                    {
                        if (!File.Exists(d.FilePath))
                        {
                            lock (sync)
                                devices.Remove(d);
                            On_DeviceDisconnect?.Invoke(d);
                            continue;
                        }
                        HashSet<string> sent;
                        if (!delivered.TryGetValue(d.ClientIP, out sent))
                            delivered[d.ClientIP] = sent = new HashSet<string>();
                        List<SaleRecord> fresh = new List<SaleRecord>();
                        foreach (var sale in DeviceMemory.Read(d.FilePath).Sales)
                        {
                            if (sent.Add(sale.Key))
                                fresh.Add(sale.Value);
                        }
                        d.LastError = null;
                        if (fresh.Count > 0)
                            On_Purchace?.Invoke(d, fresh);
                    }
                    catch (Exception ex)
                    {
                        // A file being edited may fail to read on several polls; report it once.
                        if (d.LastError != ex.Message)
                            LogRecived?.Invoke(d, ex);
                        d.LastError = ex.Message;
                    }
                }
            }
            finally
            {
                Monitor.Exit(pollLock);
            }
        }

        /// <summary>Runs a device request on a worker thread; a failure raises On_CommandError.</summary>
        internal void Run(WelteNix_Device d, Action work)
        {
            ThreadPool.QueueUserWorkItem(s =>
            {
                try
                {
                    bool online;
                    lock (sync)
                        online = devices.Contains((SibeDorbevik_Device)d);
                    if (!online)
                        throw new IOException("device " + d.ClientIP + " is not connected");
                    work();
                }
                catch (Exception ex)
                {
                    On_CommandError?.Invoke((SibeDorbevik_Device)d, ex);
                }
            });
        }

        internal void RaiseParameters(WelteNix_Device d, string reply)
        {
            On_Parameters_Update?.Invoke((SibeDorbevik_Device)d, reply);
        }

        internal void RaisePlu(WelteNix_Device d, string reply)
        {
            On_PLU_Update?.Invoke((SibeDorbevik_Device)d, reply);
        }

        internal void RaisePluConfirmed(WelteNix_Device d)
        {
            On_SET_PLU_Confirmed?.Invoke((SibeDorbevik_Device)d);
        }

        internal void RaiseUser(WelteNix_Device d, DeviceUser user)
        {
            On_UserRecieved?.Invoke((SibeDorbevik_Device)d, user);
        }

        internal void RaiseUserConfirmed(WelteNix_Device d)
        {
            On_SetUserConfirmed?.Invoke((SibeDorbevik_Device)d);
        }

        internal void Upgrade(WelteNix_Device d, byte[] data)
        {
            if (data == null || data.Length == 0)
                throw new ArgumentException("empty firmware image");
            SibeDorbevik_Device device = (SibeDorbevik_Device)d;
            int last = -1;
            for (int sent = 0; sent < data.Length; )
            {
                sent = Math.Min(data.Length, sent + 1024);
                int percent = (int)(sent * 100L / data.Length);
                if (percent != last)
                    On_Progress?.Invoke(device, SibeDorbevikDeviceCommand.Firmware_Upgrade, percent);
                last = percent;
            }
            On_Firmware_Upgrade_Confirmed?.Invoke(device);
        }
    }
}
