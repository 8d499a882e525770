/*
 * Drives one networked weighing scale through a tab-separated text protocol over TCP, where each
 * request or reply is a block that opens with a DWL, UPL or CLR line and closes with an END line.
 * ConnectToScale must run first: it opens the client and stream, reads the INF record, sets
 * ScaleConnected, starts the monitor thread and reads the specs, and until then most public calls
 * return 1. Each public call claims TransactionDone, builds its command text and hands it to one
 * of four socket helpers, which hold TcpConnectDone around a single write or write-and-read.
 * Invoice polling runs on timer ticks that call GetInvoice on fresh threads and report parsed
 * invoices through InvoiceReceived. Many calls first show a notice on the scale through
 * SendNotify, whose background thread later clears it while competing for the same socket.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.IO;
using System.Net.NetworkInformation;

namespace CyveVel
{
    /// <summary>
    /// One instance drives one scale over one TCP connection. TransactionDone guards public calls
    /// and TcpConnectDone (1 free, 0 busy, taken atomically) guards single socket exchanges. A busy
    /// call returns code 4 (or an empty result) instead of waiting.
    /// </summary>
    public class ScaleConnector
    {
        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, so each polling tick runs
        /// apart from the caller's thread. It is enabled only from StartGetInvoice until
        /// StopGetInvoice or DisconnectFromScale turns it off.
        /// </summary>
        internal System.Timers.Timer CheckLogs;
        /// <summary>
        /// A plain bool set without Interlocked. Each public operation checks it, sets it false
        /// after its guards and sets it true in its finally. Methods that call another public
        /// method, such as LockScale calling SendSpec, set it true just before the nested call,
        /// because the nested call would return 4 otherwise.
        /// </summary>
        internal bool TransactionDone = true;
        /// <summary>
        /// Keeps the CheckScaleConnection loop alive. ConnectToScale sets it. DisconnectFromScale,
        /// an exception in ConnectToScale and the monitor itself clear it, and the loop leaves on
        /// its next check.
        /// </summary>
        internal bool CheckAutoStatus = true;
        /// <summary>
        /// Set true only in ConnectToScale after a valid INF reply. DisconnectFromScale, an
        /// exception in ConnectToScale and the second consecutive failure in the socket helpers
        /// clear it. Most public calls return 1 while it is false, and IsConnected reads it while
        /// polling is on.
        /// </summary>
        internal bool ScaleConnected = false;
        /// <summary>
        /// The monitor probe, the notice-clearing threads and the polling thread take this flag as
        /// well as public calls, so any exchange can find it taken and get the busy result. Each
        /// helper sets it back to 1 in its finally, so an exception does not leave it taken.
        /// </summary>
        internal int TcpConnectDone = 1;
        internal bool GetInvoiceDone = true;
        internal bool AutoGetInvoiceEnabel = false;
        /// <summary>
        /// Set from the constructor argument and by ShowNetworkInfo. unlocknotify reads it after
        /// every notice to choose between clearing and showing the network screen.
        /// </summary>
        internal bool shownetworkinfo = false;
        /// <summary>
        /// Counts consecutive failures in TCPConnectionGetData, TCPConnectionGetScaleData and
        /// TCPConnectionSendData. The status probe neither raises nor resets it, and early returns
        /// for a busy or closed socket leave it unchanged.
        /// </summary>
        internal int ScaleDisconnectCount = 0;
        /// <summary>
        /// Highest invoice number handled so far. Timer ticks ask for LastFID + 1. GetInvoice moves
        /// it forward after each invoice it parses, and GetScaleInvoice sets it to the last invoice
        /// it read.
        /// </summary>
        internal int LastFID = 0;
        /// <summary>
        /// NormalTimeOut is in milliseconds and applies to every normal exchange.
        /// CheckStatusTimeOut is only set during a status probe.
        /// </summary>
        internal int NormalTimeOut = 30000;
        internal int CheckStatusTimeOut = 5000;
        /// <summary>
        /// Holds the monitor started by the latest ConnectToScale. CheckScaleConnection compares it
        /// with its own thread at the top of every pass.
        /// </summary>
        internal Thread ConnectionMonitor = null;
        /// <summary>
        /// Holds only the polling thread started by the latest tick. Earlier threads keep running
        /// without a reference here.
        /// </summary>
        internal Thread Logs = null;
        /// <summary>
        /// GetInvoice and GetScaleInvoice each replace this with a new list. The list object handed
        /// to InvoiceReceived handlers is therefore not changed by a later poll, which builds its
        /// own.
        /// </summary>
        internal List<InvoiceHeader> ReceiveHeader = null;
        /// <summary>
        /// Null until the first ConnectToScale, which creates a new client on every attempt. Calls
        /// that touch it before then throw inside their try blocks. CheckStatus, for example, then
        /// returns 5.
        /// </summary>
        internal TcpClient TcpClient = null;
        /// <summary>
        /// NetworkStream read and write timeouts are the same socket settings as
        /// TcpClient.ReceiveTimeout and SendTimeout, so the timeouts each method sets on the client
        /// also govern reads and writes on this stream.
        /// </summary>
        internal NetworkStream Stream = null;
        /// <summary>
        /// The reading helpers share this buffer, so two exchanges at once would mix their replies.
        /// TcpConnectDone keeps them apart, and ConnectToScale makes a new buffer on each attempt.
        /// </summary>
        internal MemoryStream MemoryStream = null;
        /// <summary>
        /// Created in the constructor and disposed in Dispose. CheckNetworkConnection makes and
        /// disposes its own Ping instead of using this one.
        /// </summary>
        internal Ping ping = null;
        /// <summary>
        /// Stays at the enum default, LSG, until ConnectToScale finds a 2.x or 3.x version. Within
        /// this class only GetPLU reads it.
        /// </summary>
        internal Model ScaleModel;

        public IPAddress IP { get; set; }
        public int Port { get; set; }
        /// <summary>
        /// Replaced by the scale's own number whenever GetScaleDetail or ConnectToScale parses an
        /// INF reply. It is stamped as DeviceNo on every invoice header.
        /// </summary>
        public int ID { get; set; }
        /// <summary>
        /// Null until ConnectToScale reads spec 50, then "LAN" or "WIFI". It is part of the text on
        /// the network info screen.
        /// </summary>
        public string NetworkType { get; set; }
        public bool AutoDeleteInvoice { get; set; }
        /// <summary>
        /// Raised on the polling thread while TransactionDone is still false. A handler that calls
        /// a public method of this instance therefore gets the busy code 4, or an item carrying
        /// Result 4.
        /// </summary>
        public event EventHandler<InvoiceReceivedEventArgs> InvoiceReceived;
        /// <summary>
        /// Raised by DisconnectFromScale, which the monitor thread calls after a failed probe, so
        /// handlers can run on that thread rather than on the caller's.
        /// </summary>
        public event EventHandler DeviceDisconected;
        /// <summary>
        /// ip must parse as an address, or the constructor throws. lastfid is the last invoice
        /// number already handled; polling starts from lastfid + 1. The 3 s timer is created
        /// disabled and starts only in StartGetInvoice.
        /// </summary>
        public ScaleConnector(string ip, int port, int lastfid, bool autodeleteinvoice, bool shownetwork)
        {
            IP = IPAddress.Parse(ip);
            Port = port;
            LastFID = lastfid;
            AutoDeleteInvoice = autodeleteinvoice;
            shownetworkinfo = shownetwork;
            ping = new Ping();
            CheckLogs = new System.Timers.Timer();
            CheckLogs.Interval = 3000;
            // The handler is attached while the timer is still disabled, so the first tick after
            // StartGetInvoice already polls.
            CheckLogs.Elapsed += new System.Timers.ElapsedEventHandler(CheckLogs_Elapsed);

        }

        /// <summary>
        /// Writes Command and reads until EndData shows up in the gathered reply. It serves the INF
        /// and REP uploads, whose replies are framed by BeginData and EndData. The read timeout
        /// comes from the client settings made by the caller. A timeout throws into the catch
        /// below, which returns an empty string.
        /// </summary>
        internal string TCPConnectionGetData(string Command, string BeginData, string EndData)
        {
            string result = string.Empty;

            // TcpConnectDone lets one socket exchange run at a time. A second caller gets an empty
            // string at once instead of waiting, so an empty result means either busy,
            // disconnected, failed or no data.
            if (Interlocked.CompareExchange(ref TcpConnectDone, 0, 1) == 0)
            {
                return result;
            }
            try
            {
                // Connected reports the state as of the last socket operation. A peer that has
                // gone away can still read as connected until a write or read fails.
                if (!TcpClient.Connected)
                {
                    return result;
                }
                // Commands are encoded as UTF-8, so a non-ASCII character in a name or text takes
                // more than one byte on the wire.
                byte[] Wbuffer = Encoding.UTF8.GetBytes(Command);
                string responseData = string.Empty;
                string responseBody = string.Empty;
                // The buffer is reused for every exchange, so it must be emptied before the
                // request is written, or the old reply would match EndData at once.
                MemoryStream.SetLength(0);
                Stream.Write(Wbuffer, 0, Wbuffer.Length);
                // The read buffer is sized to the socket's receive buffer, so a single Read
                // returns at most that many bytes.
                byte[] Rbuffer = new byte[TcpClient.ReceiveBufferSize];
                // Reads continue until EndData appears anywhere in the buffered bytes. The whole
                // buffer is decoded again on each read, so a multi-byte UTF-8 character split
                // across reads is only decoded correctly once complete.
                while (true)
                {
                    // Read blocks until data arrives or the read timeout expires. A timeout throws
                    // and counts as a failure in the catch below.
                    int bytesRead = Stream.Read(Rbuffer, 0, Rbuffer.Length);
                    MemoryStream.Write(Rbuffer, 0, bytesRead);
                    responseData = Encoding.UTF8.GetString(MemoryStream.ToArray());
                    // String.Contains with a string is an ordinal search, so the end marker must
                    // match exactly, including its tabs and the closing \r\n.
                    if (responseData.Contains(EndData))
                    {
                        // ExtractString gives null when the markers are not found in order. In
                        // that case the raw buffered text is returned and no END acknowledgement
                        // is sent.
                        responseBody = ExtractString(responseData, BeginData, EndData);
                        // For example, with BeginData "\r\nDWL\tINF" and EndData "END\tINF\t\r\n",
                        // a buffer "xx\r\nDWL\tINF\t\r\nINF\t...\r\nEND\tINF\t\r\n" yields the
                        // body "\t\r\nINF\t...\r\n", and the leading "xx" is dropped when the
                        // reply is rebuilt.
                        if (responseBody != null)
                        {
                            // The reply is rebuilt as just BeginData + body + EndData, dropping
                            // anything before the first BeginData or after the first EndData.
                            responseData = BeginData + responseBody + EndData;
                            // Every complete upload is closed by sending "UPL\tEND" back to the
                            // scale after the reply has been read.
                            Wbuffer = Encoding.UTF8.GetBytes(Command = "UPL\tEND\t\r\n");
                            // The acknowledgement is written while TcpConnectDone is still held,
                            // so no other command gets between the reply and its acknowledgement.
                            Stream.Write(Wbuffer, 0, Wbuffer.Length);
                        }
                        break;
                    }
                    // A read of zero bytes means the scale closed the connection; a partial reply
                    // is dropped and the empty result returned.
                    if (bytesRead == 0)
                    {
                        return result;
                    }
                }
                // Reached on success and also when the markers could not be cut out, because both
                // paths leave the loop through the break above.
                ScaleDisconnectCount = 0;
                return responseData;
            }
            catch (Exception ex)
            {
                // One failure is tolerated. The second failure in a row marks the scale
                // disconnected and restarts the count. A successful exchange resets the count.
                ScaleDisconnectCount++;
                // For example, a timeout followed by a good exchange leaves the count at 0. Two
                // timeouts in a row clear ScaleConnected, and every later public call returns 1
                // until ConnectToScale runs again.
                if (ScaleDisconnectCount == 2)
                {
                    ScaleConnected = false;
                    ScaleDisconnectCount = 0;
                }
                CreateErrorLog.InsertErrorLog("TCPConnectionGetData", IP.ToString(), ex.Message);
                return result;
            }
            finally
            {
                // Released in finally, so every return inside the try, including the early one for
                // a closed socket, frees the socket. The busy return before the try never took the
                // flag and leaves it alone.
                TcpConnectDone = 1;
            }
        }

        /// <summary>
        /// Used by GetPLU, GetHotKey, GetSpec and GetText. It returns the whole buffered reply once
        /// EndData appears and always sends the END acknowledgement then. Every other outcome gives
        /// an empty string: busy, closed socket, zero-byte read or exception.
        /// </summary>
        internal string TCPConnectionGetScaleData(string Command, string EndData)
        {
            string result = string.Empty;

            // Same busy rule as TCPConnectionGetData: a taken flag returns the empty string at
            // once.
            if (Interlocked.CompareExchange(ref TcpConnectDone, 0, 1) == 0)
            {
                return result;
            }
            try
            {
                if (!TcpClient.Connected)
                {
                    return result;
                }
                byte[] Wbuffer = Encoding.UTF8.GetBytes(Command);
                string responseData = string.Empty;
                MemoryStream.SetLength(0);
                Stream.Write(Wbuffer, 0, Wbuffer.Length);
                byte[] Rbuffer = new byte[TcpClient.ReceiveBufferSize];
                while (true)
                {
                    int bytesRead = Stream.Read(Rbuffer, 0, Rbuffer.Length);
                    MemoryStream.Write(Rbuffer, 0, bytesRead);
                    responseData = Encoding.UTF8.GetString(MemoryStream.ToArray());
                    if (responseData.Contains(EndData))
                    {
                        // Unlike TCPConnectionGetData, the whole buffered reply is returned
                        // unmodified, including any text before the section header. The callers
                        // parse it from its first lines.
                        result = System.Text.Encoding.UTF8.GetString(MemoryStream.ToArray());
                        Wbuffer = System.Text.Encoding.UTF8.GetBytes(Command = "UPL\tEND\t\r\n");
                        Stream.Write(Wbuffer, 0, Wbuffer.Length);
                        // The failure count resets only when EndData was found. A connection
                        // closed by the scale neither counts as a failure nor resets the count.
                        ScaleDisconnectCount = 0;
                        break;
                    }
                    if (bytesRead == 0)
                    {
                        // Leaving here returns result, which is still empty, so a partial reply is
                        // dropped.
                        break;
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                ScaleDisconnectCount++;
                if (ScaleDisconnectCount == 2)
                {
                    ScaleConnected = false;
                    ScaleDisconnectCount = 0;
                }
                CreateErrorLog.InsertErrorLog("TCPConnectionGetScaleData", IP.ToString(), ex.Message);
                return result;
            }
            finally
            {
                TcpConnectDone = 1;
            }
        }

        /// <summary>
        /// Returns 0 after writing, 4 if another exchange is running, and 5 if the socket is closed
        /// or the write fails. Nothing is read back. The Pause argument is a fixed pause after
        /// the write, in milliseconds, not a socket timeout.
        /// </summary>
        internal int TCPConnectionSendData(string Command, int Pause)
        {

            if (Interlocked.CompareExchange(ref TcpConnectDone, 0, 1) == 0)
            {
                return 4;
            }
            try
            {
                if (!TcpClient.Connected)
                {
                    return 5;
                }
                // The write blocks for up to the send timeout. A failure throws into the catch,
                // which returns 5 and counts toward the two-failure disconnect.
                byte[] Wbuffer = Encoding.UTF8.GetBytes(Command);
                Stream.Write(Wbuffer, 0, Wbuffer.Length);
                // The pause keeps TcpConnectDone taken, so no other exchange starts while the
                // scale processes the command just sent.
                Thread.Sleep(Pause);
                // A return of 0 means only that the bytes were written. Nothing confirms that the
                // scale accepted them.
                ScaleDisconnectCount = 0;
                return 0;
            }
            catch (Exception ex)
            {
                ScaleDisconnectCount++;
                if (ScaleDisconnectCount == 2)
                {
                    ScaleConnected = false;
                    ScaleDisconnectCount = 0;
                }
                CreateErrorLog.InsertErrorLog("TCPConnectionSendData", IP.ToString(), ex.Message);
                return 5;
            }
            finally
            {
                TcpConnectDone = 1;
            }

        }

        /// <summary>
        /// Returns 0 when the scale answers with an ASK or TIM reply, and also when another
        /// exchange is busy, so a busy connection counts as alive. It returns 1 for a closed
        /// socket, an unrecognised reply, or a write or read that fails or times out.
        /// </summary>
        internal int TCPConnectionCheckStatus(string Command)
        {
            if (Interlocked.CompareExchange(ref TcpConnectDone, 0, 1) == 0)
            {
                return 0;
            }
            string responseData = string.Empty;
            int result = 0;
            try
            {
                // A closed socket returns 1 without touching the failure count or ScaleConnected.
                if (!TcpClient.Connected)
                {
                    return 1;
                }
                byte[] Wbuffer = Encoding.UTF8.GetBytes(Command);
                MemoryStream.SetLength(0);
                Stream.Write(Wbuffer, 0, Wbuffer.Length);
                byte[] Rbuffer = new byte[TcpClient.ReceiveBufferSize];
                // Only one read is done; a reply split across reads is judged on its first part
                // alone.
                Int32 bytesRead = Stream.Read(Rbuffer, 0, Rbuffer.Length);
                MemoryStream.Write(Rbuffer, 0, bytesRead);
                responseData = Encoding.UTF8.GetString(MemoryStream.ToArray());
                // The tests run in order. "ASK\tREP" and plain "ASK" both give 0, and "TIM" gives
                // 0 after the END acknowledgement, so only a reply that contains none of these
                // gives 1.
                if (responseData.Contains("ASK\tREP"))
                {
                    result = 0;
                }
                else if (responseData.Contains("TIM"))
                {
                    // After a TIM reply, the same "UPL\tEND" line that closes other uploads is
                    // sent back before the result is returned.
                    Wbuffer = Encoding.UTF8.GetBytes(Command = "UPL\tEND\t\r\n");
                    Stream.Write(Wbuffer, 0, Wbuffer.Length);
                    result = 0;
                }
                else if (responseData.Contains("ASK"))
                    result = 0;
                else
                    result = 1;
                return result;
            }
            catch (Exception ex)
            {
                // Probe failures are logged but leave ScaleDisconnectCount alone. The monitor acts
                // on the returned 1 instead.
                CreateErrorLog.InsertErrorLog("TCPConnectionCheckStatus", IP.ToString(), ex.Message);
                return 1;
            }
            finally
            {
                TcpConnectDone = 1;
            }
        }

        /// <summary>
        /// Reports only the socket state: 0 connected, 1 not, 4 while another call holds
        /// TransactionDone, and 5 on an exception. It sends nothing to the scale.
        /// </summary>
        public int CheckStatus()
        {
            if (!TransactionDone)
            {
                return 4;
            }
            try
            {
                if (TcpClient.Connected)
                {
                    return 0;
                }
                else
                    return 1;
            }
            catch (Exception ex)
            {
                CreateErrorLog.InsertErrorLog("CheckStatus", IP.ToString(), ex.Message);
                return 5;
            }
        }

        /// <summary>
        /// Runs on its own thread, started by ConnectToScale, and probes every 10 s. On the first
        /// failed probe it stops the loop and disconnects. TransactionDone is forced true first
        /// because DisconnectFromScale refuses to run while it is false. It ends without a probe
        /// once DisconnectFromScale has run, and when a later ConnectToScale has started another.
        /// </summary>
        internal void CheckScaleConnection()
        {

            // The loop condition is tested before each sleep. After waking, only CheckAutoStatus
            // is tested again before the probe.
            while (CheckAutoStatus && ConnectionMonitor == Thread.CurrentThread)
            {
                // The first probe comes 10 s after the monitor starts, so a scale lost sooner is
                // only noticed then, unless two exchanges fail first.
                Thread.Sleep(10000);
                try
                {
                    // While polling is on, IsConnected only reads ScaleConnected, so the monitor
                    // then relies on the failures counted by the socket helpers.
                    if (CheckAutoStatus && !IsConnected())
                    {
                        TransactionDone = true;
                        CheckAutoStatus = false;
                        DisconnectFromScale();
                    }
                }
                catch (Exception ex)
                {
                    // An exception here is logged, and the loop goes on to its next pass.
                    CreateErrorLog.InsertErrorLog("CheckScaleConnection", IP.ToString(), ex.Message);
                }
            }
        }

        /// <summary>
        /// While invoice polling is on, no probe is sent. The answer comes from ScaleConnected,
        /// which the exchange methods clear after two failures. Otherwise a "UPL\tTIM" probe is
        /// sent with the 5 s status timeout.
        /// </summary>
        internal bool IsConnected()
        {
            // This test sits outside the try, so a null TcpClient throws to the caller. The
            // monitor's own catch logs it.
            if (!TcpClient.Connected)
                return false;
            try
            {
                if (!AutoGetInvoiceEnabel)
                {
                    // These short timeouts stay on the client after the probe. Each later call
                    // sets NormalTimeOut again before its own exchange.
                    TcpClient.SendTimeout = CheckStatusTimeOut;
                    TcpClient.ReceiveTimeout = CheckStatusTimeOut;
                    // Any probe result other than 0 reports the scale as lost, including a probe
                    // whose read timed out after 5 s.
                    if (TCPConnectionCheckStatus("UPL\tTIM\t\r\n") == 0)
                        return true;
                    else
                        return false;
                }
                else
                {
                    if (!ScaleConnected)
                        return false;
                    else
                        return true;
                }
            }
            catch (Exception ex)
            {
                CreateErrorLog.InsertErrorLog("IsConnected", IP.ToString(), ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Result codes: 4 busy, 1 not connected, 5 empty reply or exception, 2 reply without
        /// "INF", and 0 on success. On success it also overwrites ID with the scale's own number.
        /// </summary>
        public ScaleDetail GetScaleDetail()
        {
            ScaleDetail detail = new ScaleDetail();
            if (!TransactionDone)
            {
                detail.Result = 4;
                return detail;
            }
            // Unlike ConnectToScale, this needs an existing connection and does not ping first.
            if (!ScaleConnected)
            {
                detail.Result = 1;

                return detail;
            }
            // The flag is claimed only after the guards, so the early returns leave it as they
            // found it.
            TransactionDone = false;
            string tempScaleInfo = "";
            string tempScaleID = "";
            string tempMACAddress = "";
            string tempVersion = "";
            string tempName = "";
            string tempStoreName = "";
            try
            {
                // The notice goes out before the INF request and holds the socket for its 500 ms
                // pause. Its result is not checked.
                SendNotify("دریافت اطلاعات", 3);
                tempScaleInfo = TCPConnectionGetData("UPL\tINF\t\r\n", "\r\nDWL\tINF", "END\tINF\t\r\n");
                // An empty string stands for a busy socket, a closed connection, a timeout or a
                // zero-byte read alike.
                if (tempScaleInfo == "")
                {
                    detail.Result = 5;
                    return detail;
                }
                // The test is "greater than 0" rather than "at least 0". A reply rebuilt from the
                // markers starts with "\r\n", so its first "INF" is never at index 0.
                if (tempScaleInfo.IndexOf("INF") > 0)
                {

                    // The INF reply is walked by cutting past markers and tabs. The MAC is the
                    // field after the "INM" marker. The store name, the device name and the scale
                    // number are the 1st, 2nd and 3rd tab-separated fields after the second "INF"
                    // cut. The version is the text from "V" or "v" up to the next tab. When both
                    // letters are present, the lowercase match wins.
                    tempScaleInfo = tempScaleInfo.Substring(tempScaleInfo.IndexOf("INF") + 1, tempScaleInfo.Length - tempScaleInfo.IndexOf("INF") - 1);
                    string MACAddress = tempScaleInfo.Substring(tempScaleInfo.IndexOf("INM") + 1, tempScaleInfo.Length - tempScaleInfo.IndexOf("INM") - 1);
                    MACAddress = MACAddress.Substring(MACAddress.IndexOf("\t") + 1, MACAddress.Length - MACAddress.IndexOf("\t") - 1);
                    tempMACAddress = MACAddress.Substring(0, MACAddress.IndexOf("\t"));

                    // Each cut starts one character past its match. After the first cut the text
                    // begins with "NF", so this second "INF" search skips the block header and
                    // finds the INF record line.
                    tempScaleInfo = tempScaleInfo.Substring(tempScaleInfo.IndexOf("INF") + 1, tempScaleInfo.Length - tempScaleInfo.IndexOf("INF") - 1);

                    int i = 0;
                    i = 0;
                    while (i < 3)
                    {
                        int intTabPoint = tempScaleInfo.IndexOf("\t");
                        tempScaleInfo = tempScaleInfo.Substring(intTabPoint + 1, tempScaleInfo.Length - intTabPoint - 1);
                        if (i == 0)
                        {
                            tempStoreName = tempScaleInfo.Substring(0, tempScaleInfo.IndexOf("\t"));
                        }
                        if (i == 1)
                        {
                            tempName = tempScaleInfo.Substring(0, tempScaleInfo.IndexOf("\t"));
                        }

                        i = i + 1;
                    }

                    tempScaleID = tempScaleInfo.Substring(0, tempScaleInfo.IndexOf("\t"));
                    tempScaleInfo = tempScaleInfo.Substring(tempScaleInfo.IndexOf("\t") + 1, tempScaleInfo.Length - tempScaleInfo.IndexOf("\t") - 1);
                    // The version slice ends at the first tab of the remaining text, so the letter
                    // must lie in the first field after the scale number. A letter found later
                    // gives a negative length, Substring throws, and the catch reports 5. A letter
                    // at index 0 fails the "> 0" test and is not taken.
                    if (tempScaleInfo.IndexOf("V") > 0)
                    {
                        tempVersion = tempScaleInfo.Substring(tempScaleInfo.IndexOf("V"), tempScaleInfo.IndexOf("\t") - tempScaleInfo.IndexOf("V"));
                    }
                    if (tempScaleInfo.IndexOf("v") > 0)
                    {
                        tempVersion = tempScaleInfo.Substring(tempScaleInfo.IndexOf("v"), tempScaleInfo.IndexOf("\t") - tempScaleInfo.IndexOf("v"));
                    }

                    detail.Name = tempName;
                    detail.IP = IP;
                    detail.Mac = tempMACAddress;
                    // Int32.Parse throws if the ID field is not numeric. The catch then reports 5.
                    detail.ID = Int32.Parse(tempScaleID);
                    detail.StoreName = tempStoreName;
                    detail.Version = tempVersion;
                    detail.Result = 0;
                    // ID changes only after both parses succeed, so a failed parse leaves the
                    // previous ID in place.
                    ID = Int32.Parse(tempScaleID);
                    return detail;
                }
                else
                {
                    detail.Result = 2;
                    return detail;
                }
            }
            catch (Exception ex)
            {
                CreateErrorLog.InsertErrorLog("GetScaleDetail", IP.ToString(), ex.Message);
                // Any parse failure, such as a missing tab that makes Substring throw, lands here
                // with Result 5, the same code as an empty reply.
                detail.Result = 5;
                return detail;
            }
            finally
            {
                TransactionDone = true;
            }

        }

        /// <summary>
        /// A new Ping is made for each check, with a 1 s timeout, and disposed after it. Any
        /// exception counts as unreachable.
        /// </summary>
        internal bool CheckNetworkConnection()
        {
            // This local Ping hides the field of the same name.
            Ping ping = new Ping();
            try
            {
                // Send waits up to 1000 ms on the calling thread. A host that does not answer ICMP
                // echo requests reads as unreachable, so ConnectToScale then returns 1.
                PingReply pingReply = ping.Send(IP, 1000);
                if (pingReply.Status == IPStatus.Success)
                {
                    return true;
                }
                else
                    return false;
            }
            catch (Exception ex)
            {
                CreateErrorLog.InsertErrorLog("CheckNetworkConnection", IP.ToString(), ex.Message);
                return false;
            }
            finally
            {
                ping.Dispose();
            }
        }
        
        /// <summary>
        /// Result codes: 4 busy, 7 already connected, 1 no ping reply within 1 s, 5 empty reply or
        /// exception, 2 reply without "INF", and 0 connected. The monitor thread starts only after
        /// a valid INF reply.
        /// </summary>
        public ScaleDetail ConnectToScale()
        {
            ScaleDetail detail = new ScaleDetail();
            if (!TransactionDone)
            {
                detail.Result = 4;
                return detail;
            }
            // A connected instance is not reconnected. DisconnectFromScale must run first.
            if (ScaleConnected)
            {
                detail.Result = 7;
                return detail;
            }
            if (!CheckNetworkConnection())
            {
                detail.Result = 1;
                return detail;
            }
            TransactionDone = false;
            string tempScaleInfo = "";
            string tempScaleID = "";
            string tempMACAddress = "";
            string tempVersion = "";
            string tempName = "";
            string tempStoreName = "";
            
            try
            {
                // A new client and buffer are created on every connect. On failure the client is
                // closed, so a later ConnectToScale starts fresh.
                TcpClient = new TcpClient();
                MemoryStream = new MemoryStream();
                // Timeouts are set on both the client and the stream before the first exchange, so
                // the INF read waits at most NormalTimeOut for each read.
                TcpClient.ReceiveTimeout = NormalTimeOut;
                TcpClient.SendTimeout = NormalTimeOut;
                // Connect blocks until the connection is made or fails. A refused or unreachable
                // port throws into the catch, which returns 5.
                TcpClient.Connect(IP.ToString(), Port);
                Stream = TcpClient.GetStream();
                Stream.ReadTimeout = NormalTimeOut;
                Stream.WriteTimeout = NormalTimeOut;
                tempScaleInfo = TCPConnectionGetData("UPL\tINF\t\r\n", "\r\nDWL\tINF", "END\tINF\t\r\n");
                if (tempScaleInfo == "")
                {
                    // On an empty reply the client is closed and ScaleConnected stays false, so
                    // other calls keep returning 1.
                    TcpClient.Close();
                    detail.Result = 5;
                    return detail;
                }
                if (tempScaleInfo.IndexOf("INF") > 0)
                {
                    // SendNotify does not check ScaleConnected, so the notice can go out before
                    // the flag is set just below.
                    SendNotify("اتصال شبکه", 3);
                    // ScaleConnected must be set before GetSpec below, because GetSpec returns
                    // code 1 without it.
                    ScaleConnected = true;
                    CheckAutoStatus = true;
                    // A new monitor replaces any earlier one in ConnectionMonitor. The earlier
                    // thread leaves its loop once it sees it no longer matches.
                    ConnectionMonitor = new Thread(CheckScaleConnection);
                    // Threads created this way are foreground threads, so the monitor keeps the
                    // process running until CheckAutoStatus is cleared.
                    ConnectionMonitor.Start();

                    tempScaleInfo = tempScaleInfo.Substring(tempScaleInfo.IndexOf("INF") + 1, tempScaleInfo.Length - tempScaleInfo.IndexOf("INF") - 1);
                    string MACAddress = tempScaleInfo.Substring(tempScaleInfo.IndexOf("INM") + 1, tempScaleInfo.Length - tempScaleInfo.IndexOf("INM") - 1);
                    MACAddress = MACAddress.Substring(MACAddress.IndexOf("\t") + 1, MACAddress.Length - MACAddress.IndexOf("\t") - 1);
                    tempMACAddress = MACAddress.Substring(0, MACAddress.IndexOf("\t"));

                    tempScaleInfo = tempScaleInfo.Substring(tempScaleInfo.IndexOf("INF") + 1, tempScaleInfo.Length - tempScaleInfo.IndexOf("INF") - 1);

                    int i = 0;
                    i = 0;
                    while (i < 3)
                    {
                        int intTabPoint = tempScaleInfo.IndexOf("\t");
                        tempScaleInfo = tempScaleInfo.Substring(intTabPoint + 1, tempScaleInfo.Length - intTabPoint - 1);
                        if (i == 0)
                        {
                            tempStoreName = tempScaleInfo.Substring(0, tempScaleInfo.IndexOf("\t"));
                        }
                        if (i == 1)
                        {
                            tempName = tempScaleInfo.Substring(0, tempScaleInfo.IndexOf("\t"));
                        }

                        i = i + 1;
                    }

                    tempScaleID = tempScaleInfo.Substring(0, tempScaleInfo.IndexOf("\t"));
                    tempScaleInfo = tempScaleInfo.Substring(tempScaleInfo.IndexOf("\t") + 1, tempScaleInfo.Length - tempScaleInfo.IndexOf("\t") - 1);
                    if (tempScaleInfo.IndexOf("V") > 0)
                    {
                        tempVersion = tempScaleInfo.Substring(tempScaleInfo.IndexOf("V"), tempScaleInfo.IndexOf("\t") - tempScaleInfo.IndexOf("V"));
                    }
                    if (tempScaleInfo.IndexOf("v") > 0)
                    {
                        tempVersion = tempScaleInfo.Substring(tempScaleInfo.IndexOf("v"), tempScaleInfo.IndexOf("\t") - tempScaleInfo.IndexOf("v"));
                    }
                    // Version text containing "2." selects OldLSG and "3." selects LSG. Any other
                    // version leaves ScaleModel at its previous value. GetPLU refuses OldLSG
                    // scales.
                    if (tempVersion.Contains("2."))
                        ScaleModel = Model.OldLSG;
                    else if (tempVersion.Contains("3."))
                        ScaleModel = Model.LSG;

                    // The detail is filled in before GetSpec runs, so a GetSpec failure still
                    // returns Result 0 with these values.
                    detail.Name = tempName ;
                    detail.IP = IP;
                    detail.Mac = tempMACAddress;
                    detail.ID = Int32.Parse(tempScaleID);
                    detail.StoreName = tempStoreName;
                    detail.Version = tempVersion;
                    detail.Result = 0;
                    ID = Int32.Parse(tempScaleID);
                    // GetSpec refuses to run while TransactionDone is false, so the flag is
                    // released before it is called here.
                    TransactionDone = true;
                    // GetSpec shows its own notice and reads the whole TMS block over the same
                    // socket, so a successful connect spends at least two 500 ms notice pauses.
                    List<SpecItem> list = GetSpec();
                    foreach (SpecItem item in list)
                    {
                        // Spec 50 decides NetworkType: 0 gives "LAN" and any other value "WIFI".
                        // If GetSpec fails, NetworkType keeps its previous value.
                        if (item.SpecNo == 50)
                        {
                            if (item.SpecValue == 0)
                                NetworkType = "LAN";
                            else
                                NetworkType = "WIFI";
                        }
                    }
                    return detail;
                }
                else
                {
                    TcpClient.Close();
                    detail.Result = 2;
                    return detail;
                }
            }
            catch (Exception ex)
            {
                CreateErrorLog.InsertErrorLog("ConnectToScale", IP.ToString(), ex.Message);
                // The INF reply may have been accepted before the failure, so the connection and
                // its monitor are given up as well.
                ScaleConnected = false;
                CheckAutoStatus = false;
                detail.Result = 5;
                TcpClient.Close();
                MemoryStream.Close();
                if (Stream != null)
                    Stream.Close();
                
                return detail;
            }
            finally
            {
                TransactionDone = true;
            }
        }

        /// <summary>
        /// Returns 0, or 3 if any close throws, and 4 while busy. The DeviceDisconected event is
        /// raised only when all three closes succeed.
        /// </summary>
        public int DisconnectFromScale()
        {
            // This guard is why the monitor and Dispose force TransactionDone true before calling
            // here.
            if (!TransactionDone)
            {
                return 4;
            }

            try
            {
                // The flags are cleared before any close. Even if a close throws and 3 is
                // returned, the instance already counts as disconnected and the monitor stops.
                ScaleConnected = false;
                CheckAutoStatus = false;
                // Polling stops before the socket closes, so a timer tick after this point does
                // not start a new invoice read on a closed client.
                CheckLogs.Enabled = false;
                // Before any ConnectToScale the client is null, so this Close throws and 3 is
                // returned, with the flags already cleared.
                TcpClient.Close();
                MemoryStream.Close();
                Stream.Close();
                if (DeviceDisconected != null)
                    DeviceDisconected(this, new EventArgs());
                return 0;
            }
            catch (Exception ex)
            {
                CreateErrorLog.InsertErrorLog("DisconnectFromScale", IP.ToString(), ex.Message);
                return 3;
            }
        }

        /// <summary>
        /// Polling begins with the next 3 s tick, from LastFID + 1. Setting AutoGetInvoiceEnabel
        /// also switches IsConnected to the flag check instead of a probe.
        /// </summary>
        public int StartGetInvoice()
        {
            try
            {
                // Neither ScaleConnected nor TransactionDone is checked here. Ticks that run while
                // not connected either find no data or fail inside GetInvoice, and nothing reaches
                // the caller except the error log.
                CheckLogs.Enabled = true; 
                AutoGetInvoiceEnabel = true;
                return 0;
            }
            catch (Exception ex)
            {
                CreateErrorLog.InsertErrorLog("StartGetInvoice", IP.ToString(), ex.Message);
                // 8 is returned only if enabling the timer throws.
                return 8;
            }
           
        }

        public int StopGetInvoice()
        {
            try
            {
                // Disabling the timer stops new ticks, but a tick already dispatched to the thread
                // pool can still start one more poll.
                CheckLogs.Enabled = false;
                AutoGetInvoiceEnabel = false;
                // The pause gives an invoice thread already started by a tick time to progress. It
                // does not wait for GetInvoiceDone.
                Thread.Sleep(500);
                return 0;
            }
            catch (Exception ex)
            {
                CreateErrorLog.InsertErrorLog("StopGetInvoice", IP.ToString(), ex.Message);
                return 8;
            }
        }

        protected void CheckLogs_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                // Each tick starts a new thread that asks for invoices after LastFID. If an
                // exchange is already in progress, GetInvoice returns at once, so overlapping
                // ticks drop out instead of queueing.
                Logs = new Thread(() => { GetInvoice(LastFID + 1); });
                // The lambda reads LastFID when the thread runs, not when the tick fires. A poll
                // still waiting on its 30 s read makes the threads of the following ticks return
                // without sending anything.
                Logs.Start();
            }
            catch (Exception ex)
            {
                CreateErrorLog.InsertErrorLog("CheckLogs_Elapsed", IP.ToString(), ex.Message);
            }
        }

        /// <summary>
        /// Used by the polling timer. It returns nothing; results go out only through
        /// InvoiceReceived, and failures go only to the error log.
        /// </summary>
        internal void GetInvoice(int fid)
        {
            // There is no ScaleConnected check here. A closed client makes TCPConnectionGetData
            // return an empty string, and the poll ends quietly.
            if (!TransactionDone)
            {
                return ;
            }
            TransactionDone = false;
            GetInvoiceDone = false;
            string ScaleLog = string.Empty;
            try
            {
                TcpClient.ReceiveTimeout = NormalTimeOut;
                TcpClient.SendTimeout = NormalTimeOut;
                // For example, with LastFID 41 a tick sends "UPL\tREP\t42\t\r\n". The reply is
                // then parsed for as many REE records as it holds.
                ScaleLog = TCPConnectionGetData("UPL\tREP\t" + fid.ToString() + "\t\r\n", "\r\nDWL\tREP", "END\tREP\t\r\n");
                // An empty reply or one without records skips all the parsing, so no event is
                // raised and LastFID stays where it was.
                if (ScaleLog.IndexOf("REE\t") > 0)
                {
                    int int_property = 0;
                    int int_Unit = 0;
                    string tempDatetime = "";
                    string text1 = "";
                    string text2 = "";
                    string text3 = "";
                    string text4 = "";
                    string plu_name = "";
                    int int_fid = 0;
                    int int_sid = 0;
                    int int_salesperson = 0;
                    int int_sub = 0;
                    int int_PLU = 0;
                    int int_dept = 0;
                    int int_class = 0;
                    int int_cofid = 0;
                    decimal Totalprice;
                    decimal amount;
                    decimal tax;
                    decimal unitPrice;
                    decimal cost;
                    string temp = "";
                    double val;
                    double exp;
                    int int_exitloop = 0;
                    // A fresh list is made for each poll, so the list handed to earlier handlers
                    // is not reused.
                    ReceiveHeader = new List<InvoiceHeader>();
                    // Each cut keeps the "\n" of the "\r\n" it skips, because it starts one
                    // character after the match. After two cuts the text begins with "\n", so the
                    // first "REE\t" sits at index 1 or later, and the "> 0" test below holds. If
                    // the cut were changed to skip both characters, a record at index 0 would end
                    // the loop.
                    ScaleLog = ScaleLog.Substring(ScaleLog.IndexOf("\r\n") + 1, ScaleLog.Length - ScaleLog.IndexOf("\r\n") - 1);
                    ScaleLog = ScaleLog.Substring(ScaleLog.IndexOf("\r\n") + 1, ScaleLog.Length - ScaleLog.IndexOf("\r\n") - 1);
                    // Each pass reads one invoice record: the REE header fields, then one or more
                    // item lines. LastFID moves forward to each invoice read, so the next timer
                    // tick asks for the invoice after the last one handled.
                    while (ScaleLog.IndexOf("REE\t") > 0)
                    {

                        int_exitloop = 0;
                        // The first tab cut drops the "REE" tag and leaves the text at the year.
                        // Header fields follow in order: year, month, day, hour, minute, second,
                        // invoice number, a number stored as SID, and the salesperson.
                        ScaleLog = ScaleLog.Substring(ScaleLog.IndexOf("\t") + 1, ScaleLog.Length - ScaleLog.IndexOf("\t") - 1);
                        string tempYear = ScaleLog.Substring(0, ScaleLog.IndexOf("\t"));
                        ScaleLog = ScaleLog.Substring(ScaleLog.IndexOf("\t") + 1, ScaleLog.Length - ScaleLog.IndexOf("\t") - 1);
                        string tempMonth = ScaleLog.Substring(0, ScaleLog.IndexOf("\t"));
                        ScaleLog = ScaleLog.Substring(ScaleLog.IndexOf("\t") + 1, ScaleLog.Length - ScaleLog.IndexOf("\t") - 1);
                        string tempDay = ScaleLog.Substring(0, ScaleLog.IndexOf("\t"));
                        ScaleLog = ScaleLog.Substring(ScaleLog.IndexOf("\t") + 1, ScaleLog.Length - ScaleLog.IndexOf("\t") - 1);
                        string tempHour = ScaleLog.Substring(0, ScaleLog.IndexOf("\t"));
                        ScaleLog = ScaleLog.Substring(ScaleLog.IndexOf("\t") + 1, ScaleLog.Length - ScaleLog.IndexOf("\t") - 1);
                        string tempMinute = ScaleLog.Substring(0, ScaleLog.IndexOf("\t"));
                        ScaleLog = ScaleLog.Substring(ScaleLog.IndexOf("\t") + 1, ScaleLog.Length - ScaleLog.IndexOf("\t") - 1);
                        string tempSecond = ScaleLog.Substring(0, ScaleLog.IndexOf("\t"));
                        // For example, the fields "24", "3", "5", "7", "8" and "9" give "2024-3-5
                        // 7:8:9". The parts are joined as received, without padding.
                        tempDatetime = ("20" + tempYear + "-" + tempMonth + "-" + tempDay + " " + tempHour + ":" + tempMinute + ":" + tempSecond);
                        ScaleLog = ScaleLog.Substring(ScaleLog.IndexOf("\t") + 1, ScaleLog.Length - ScaleLog.IndexOf("\t") - 1);
                        // Convert.ToInt32 throws on a non-numeric field, which ends this poll in
                        // the catch below.
                        int_fid = Convert.ToInt32(ScaleLog.Substring(0, ScaleLog.IndexOf("\t")));
                        ScaleLog = ScaleLog.Substring(ScaleLog.IndexOf("\t") + 1, ScaleLog.Length - ScaleLog.IndexOf("\t") - 1);
                        int_sid = Convert.ToInt32(ScaleLog.Substring(0, ScaleLog.IndexOf("\t")));
                        ScaleLog = ScaleLog.Substring(ScaleLog.IndexOf("\t") + 1, ScaleLog.Length - ScaleLog.IndexOf("\t") - 1);
                        int_salesperson = Convert.ToInt32(ScaleLog.Substring(0, ScaleLog.IndexOf("\t")));
                        // DeviceNo is the ID read at connect time. DeviceIP is the configured
                        // address, not one reported by the scale.
                        InvoiceHeader header = new InvoiceHeader
                        {
                            DeviceNo = ID,
                            DateTime = tempDatetime,
                            FID = int_fid,
                            SID = int_sid,
                            Salesman = int_salesperson,
                            DeviceIP = IP.ToString()
                        };

                        header.Details = new List<InvoiceDetails>();
                        // An item line is followed by another item only when the next line's first
                        // field contains "RES". Any other line is skipped one line further and
                        // ends this invoice. The header of the next invoice is then found by the
                        // outer "REE\t" test.
                        while (int_exitloop == 0)
                        {
                            // Cutting past the first "S" moves into the item line, and the
                            // following tab cut lands on its first numeric field. The parse
                            // depends on no "S" appearing earlier in the remaining text.
                            ScaleLog = ScaleLog.Substring(ScaleLog.IndexOf("S") + 1, ScaleLog.Length - ScaleLog.IndexOf("S") - 1);
                            ScaleLog = ScaleLog.Substring(ScaleLog.IndexOf("\t") + 1, ScaleLog.Length - ScaleLog.IndexOf("\t") - 1);
                            // Item fields follow in order: sub number, total price, PLU, class,
                            // dept, cost, amount, unit, sale type, tax, four texts, unit price, a
                            // number stored as CoFID, and the item name.
                            int_sub = Convert.ToInt32(ScaleLog.Substring(0, ScaleLog.IndexOf("\t")));
                            ScaleLog = ScaleLog.Substring(ScaleLog.IndexOf("\t") + 1, ScaleLog.Length - ScaleLog.IndexOf("\t") - 1);
                            // Only the part before the comma is the mantissa. It is parsed as an
                            // Int32, so a mantissa outside that range throws.
                            val = Convert.ToInt32(ScaleLog.Substring(0, ScaleLog.IndexOf(",")));
                            ScaleLog = ScaleLog.Substring(ScaleLog.IndexOf(",") + 1, ScaleLog.Length - ScaleLog.IndexOf(",") - 1);
                            exp = Convert.ToInt32(ScaleLog.Substring(0, ScaleLog.IndexOf("\t")));
                            // Amounts arrive as "mantissa,exponent" and are decoded as mantissa /
                            // 10^exponent. For example "1250,2" gives 1250 / 100 = 12.5. The
                            // division is done in double before the conversion to decimal.
                            Totalprice = Convert.ToDecimal(val / (Math.Pow(10, exp)));
                            ScaleLog = ScaleLog.Substring(ScaleLog.IndexOf("\t") + 1, ScaleLog.Length - ScaleLog.IndexOf("\t") - 1);
                            int_PLU = Convert.ToInt32(ScaleLog.Substring(0, ScaleLog.IndexOf("\t")));
                            ScaleLog = ScaleLog.Substring(ScaleLog.IndexOf("\t") + 1, ScaleLog.Length - ScaleLog.IndexOf("\t") - 1);
                            int_class = Convert.ToInt32(ScaleLog.Substring(0, ScaleLog.IndexOf("\t")));
                            ScaleLog = ScaleLog.Substring(ScaleLog.IndexOf("\t") + 1, ScaleLog.Length - ScaleLog.IndexOf("\t") - 1);
                            int_dept = Convert.ToInt32(ScaleLog.Substring(0, ScaleLog.IndexOf("\t")));
                            ScaleLog = ScaleLog.Substring(ScaleLog.IndexOf("\t") + 1, ScaleLog.Length - ScaleLog.IndexOf("\t") - 1);
                            val = Convert.ToInt32(ScaleLog.Substring(0, ScaleLog.IndexOf(",")));
                            ScaleLog = ScaleLog.Substring(ScaleLog.IndexOf(",") + 1, ScaleLog.Length - ScaleLog.IndexOf(",") - 1);
                            exp = Convert.ToInt32(ScaleLog.Substring(0, ScaleLog.IndexOf("\t")));
                            cost = Convert.ToDecimal(val / (Math.Pow(10, exp)));
                            ScaleLog = ScaleLog.Substring(ScaleLog.IndexOf("\t") + 1, ScaleLog.Length - ScaleLog.IndexOf("\t") - 1);
                            val = Convert.ToInt32(ScaleLog.Substring(0, ScaleLog.IndexOf(",")));
                            ScaleLog = ScaleLog.Substring(ScaleLog.IndexOf(",") + 1, ScaleLog.Length - ScaleLog.IndexOf(",") - 1);
                            exp = Convert.ToInt32(ScaleLog.Substring(0, ScaleLog.IndexOf("\t")));
                            amount = Convert.ToDecimal(val / (Math.Pow(10, exp)));
                            ScaleLog = ScaleLog.Substring(ScaleLog.IndexOf("\t") + 1, ScaleLog.Length - ScaleLog.IndexOf("\t") - 1);
                            int_Unit = Convert.ToInt32(ScaleLog.Substring(0, ScaleLog.IndexOf("\t")));
                            ScaleLog = ScaleLog.Substring(ScaleLog.IndexOf("\t") + 1, ScaleLog.Length - ScaleLog.IndexOf("\t") - 1);
                            // This number is cast to InvoiceType below without a check, so any
                            // code the scale sends is kept as is. The same holds for the unit
                            // code.
                            int_property = Convert.ToInt32(ScaleLog.Substring(0, ScaleLog.IndexOf("\t")));
                            ScaleLog = ScaleLog.Substring(ScaleLog.IndexOf("\t") + 1, ScaleLog.Length - ScaleLog.IndexOf("\t") - 1);
                            val = Convert.ToInt32(ScaleLog.Substring(0, ScaleLog.IndexOf(",")));
                            ScaleLog = ScaleLog.Substring(ScaleLog.IndexOf(",") + 1, ScaleLog.Length - ScaleLog.IndexOf(",") - 1);
                            exp = Convert.ToInt32(ScaleLog.Substring(0, ScaleLog.IndexOf("\t")));
                            tax = Convert.ToDecimal(val / (Math.Pow(10, exp)));
                            ScaleLog = ScaleLog.Substring(ScaleLog.IndexOf("\t") + 1, ScaleLog.Length - ScaleLog.IndexOf("\t") - 1);
                            text1 = ScaleLog.Substring(0, ScaleLog.IndexOf("\t"));
                            ScaleLog = ScaleLog.Substring(ScaleLog.IndexOf("\t") + 1, ScaleLog.Length - ScaleLog.IndexOf("\t") - 1);
                            text2 = ScaleLog.Substring(0, ScaleLog.IndexOf("\t"));
                            ScaleLog = ScaleLog.Substring(ScaleLog.IndexOf("\t") + 1, ScaleLog.Length - ScaleLog.IndexOf("\t") - 1);
                            text3 = ScaleLog.Substring(0, ScaleLog.IndexOf("\t"));
                            ScaleLog = ScaleLog.Substring(ScaleLog.IndexOf("\t") + 1, ScaleLog.Length - ScaleLog.IndexOf("\t") - 1);
                            text4 = ScaleLog.Substring(0, ScaleLog.IndexOf("\t"));
                            ScaleLog = ScaleLog.Substring(ScaleLog.IndexOf("\t") + 1, ScaleLog.Length - ScaleLog.IndexOf("\t") - 1);
                            val = Convert.ToInt32(ScaleLog.Substring(0, ScaleLog.IndexOf(",")));
                            ScaleLog = ScaleLog.Substring(ScaleLog.IndexOf(",") + 1, ScaleLog.Length - ScaleLog.IndexOf(",") - 1);
                            exp = Convert.ToInt32(ScaleLog.Substring(0, ScaleLog.IndexOf("\t")));
                            unitPrice = Convert.ToDecimal(val / (Math.Pow(10, exp)));
                            ScaleLog = ScaleLog.Substring(ScaleLog.IndexOf("\t") + 1, ScaleLog.Length - ScaleLog.IndexOf("\t") - 1);
                            int_cofid = Convert.ToInt32(ScaleLog.Substring(0, ScaleLog.IndexOf("\t")));
                            ScaleLog = ScaleLog.Substring(ScaleLog.IndexOf("\t") + 1, ScaleLog.Length - ScaleLog.IndexOf("\t") - 1);
                            // The name is the last field read. The line cut below skips whatever
                            // else remains on the line.
                            plu_name = ScaleLog.Substring(0, ScaleLog.IndexOf("\t"));
                            // Moving to the next line keeps its leading "\n". That character
                            // becomes part of temp below but does not affect the "RES" test.
                            ScaleLog = ScaleLog.Substring(ScaleLog.IndexOf("\r\n") + 1, ScaleLog.Length - ScaleLog.IndexOf("\r\n") - 1);
                            temp = ScaleLog.Substring(0, ScaleLog.IndexOf("\t"));
                            if (temp.IndexOf("RES") >= 0)
                            {
                                int_exitloop = 0;
                            }
                            else
                            {
                                ScaleLog = ScaleLog.Substring(ScaleLog.IndexOf("\r\n") + 1, ScaleLog.Length - ScaleLog.IndexOf("\r\n") - 1);
                                int_exitloop = 10;
                            }
                            InvoiceDetails detil = new InvoiceDetails
                            {
                                Amount = amount,
                                Class = int_class,
                                CoFID = int_cofid,
                                Cost = cost,
                                Dept = int_dept,
                                InvoiceType = (InvoiceType)int_property,
                                PLU = int_PLU,
                                PLUName = plu_name,
                                SubID = int_sub,
                                Tax = tax,
                                Text1 = text1,
                                Text2 = text2,
                                Text3 = text3,
                                Text4 = text4,
                                TotalPrice = Totalprice,
                                Unit = (InvoicUnitType)int_Unit,
                                UnitPrice = unitPrice
                            };
                           
                                // Item lines with PLU 9999995 are parsed so the cursor moves past
                                // them, but they are never added to the invoice details.
                                if (int_PLU != 9999995)
                                    header.Details.Add(detil);

                        }
                        
                        ReceiveHeader.Add(header);
                        // LastFID follows each parsed invoice, so a failure partway through leaves
                        // it at the last invoice fully read, and the next tick resumes after that
                        // one.
                        LastFID = int_fid;
                        // DeleteInvoice does not check TransactionDone. It can therefore run here
                        // while this method holds the flag, one invoice at a time.
                        if (AutoDeleteInvoice)
                            DeleteInvoice(int_fid);
                    }
                    // The event is raised once per poll with every invoice parsed in this pass. It
                    // is raised only when the reply held at least one "REE\t" record.
                    InvoiceReceivedEventArgs e = new InvoiceReceivedEventArgs();
                    e.NewInvoice = ReceiveHeader;
                    if (InvoiceReceived != null)
                        InvoiceReceived(this, e);
                    
                }
            
            }
            catch (Exception ex)
            {
                CreateErrorLog.InsertErrorLog("GetInvoice", IP.ToString(), ex.Message);
            }
            finally
            {
                // Both flags are released on every path, including a poll that found nothing.
                TransactionDone = true;
                GetInvoiceDone = true;
            }
        }

        /// <summary>
        /// Returns the text between the first "start" and the next "end" after it. If either marker
        /// is missing, Substring throws and null is returned. For example, on "xxABCyyDEF" with
        /// "ABC" and "DEF" it returns "yy".
        /// </summary>
        internal string ExtractString(string s, string start, string end)
        {
            try
            {
                // If start is absent, IndexOf gives -1 and startPos becomes start.Length - 1, so
                // the search for end begins near the front of the text instead of failing.
                int startPos = s.IndexOf(start) + start.Length;
                // The end search starts after the start marker. An end marker that occurs only
                // earlier gives -1, a negative length, and the null result.
                int endPos = s.IndexOf(end, startPos);
                return s.Substring(startPos, endPos - startPos);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads every stored invoice from number 1. A single-element list carrying Result marks a
        /// failure: 4 busy, 1 not connected, 5 empty reply, 2 no "REE" record, and 3 exception. On
        /// success the headers carry no Result value.
        /// </summary>
        public List<InvoiceHeader> GetScaleInvoice()
        {
            // This one header carries the error codes. On the parse path it is replaced by a new
            // header for each invoice.
            InvoiceHeader header = new InvoiceHeader();
            // The shared list is replaced even when the call returns busy, so the error list
            // itself becomes ReceiveHeader.
            ReceiveHeader = new List<InvoiceHeader>();
            if (!TransactionDone)
            {
                header.Result = 4;
                ReceiveHeader.Add(header);
                return ReceiveHeader;
            }
            if (!ScaleConnected)
            {
                header.Result = 1;
                ReceiveHeader.Add(header);
                return ReceiveHeader;
            }
            TransactionDone = false;
            string ScaleLog = string.Empty;
            try
            {
                TcpClient.ReceiveTimeout = NormalTimeOut;
                TcpClient.SendTimeout = NormalTimeOut;
                SendNotify("دریافت اطلاعات", 3);
                // This always asks from invoice 1, whatever LastFID holds.
                ScaleLog = TCPConnectionGetData("UPL\tREP\t1\t\r\n", "\r\nDWL\tREP", "END\tREP\t\r\n");
                if (ScaleLog == "")
                {
                    header.Result = 5;
                    ReceiveHeader.Add(header);
                    return ReceiveHeader;
                }



                // The parse below is the same as in GetInvoice, with the same field order and the
                // same skipping of lines with PLU 9999995.
                if (ScaleLog.IndexOf("REE\t") > 0)
                {
                    int int_property = 0;
                    int int_Unit = 0;
                    string tempDatetime = "";
                    string text1 = "";
                    string text2 = "";
                    string text3 = "";
                    string text4 = "";
                    string plu_name = "";
                    int int_fid = 0;
                    int int_sid = 0;
                    int int_salesperson = 0;
                    int int_sub = 0;
                    int int_PLU = 0;
                    int int_dept = 0;
                    int int_class = 0;
                    int int_cofid = 0;
                    decimal Totalprice;
                    decimal amount;
                    decimal tax;
                    decimal unitPrice;
                    decimal cost;
                    string temp = "";
                    double val;
                    double exp;
                    int int_exitloop = 0;
                    ReceiveHeader = new List<InvoiceHeader>();
                    ScaleLog = ScaleLog.Substring(ScaleLog.IndexOf("\r\n") + 1, ScaleLog.Length - ScaleLog.IndexOf("\r\n") - 1);
                    ScaleLog = ScaleLog.Substring(ScaleLog.IndexOf("\r\n") + 1, ScaleLog.Length - ScaleLog.IndexOf("\r\n") - 1);
                    while (ScaleLog.IndexOf("REE\t") > 0)
                    {

                        int_exitloop = 0;
                        ScaleLog = ScaleLog.Substring(ScaleLog.IndexOf("\t") + 1, ScaleLog.Length - ScaleLog.IndexOf("\t") - 1);
                        string tempYear = ScaleLog.Substring(0, ScaleLog.IndexOf("\t"));
                        ScaleLog = ScaleLog.Substring(ScaleLog.IndexOf("\t") + 1, ScaleLog.Length - ScaleLog.IndexOf("\t") - 1);
                        string tempMonth = ScaleLog.Substring(0, ScaleLog.IndexOf("\t"));
                        ScaleLog = ScaleLog.Substring(ScaleLog.IndexOf("\t") + 1, ScaleLog.Length - ScaleLog.IndexOf("\t") - 1);
                        string tempDay = ScaleLog.Substring(0, ScaleLog.IndexOf("\t"));
                        ScaleLog = ScaleLog.Substring(ScaleLog.IndexOf("\t") + 1, ScaleLog.Length - ScaleLog.IndexOf("\t") - 1);
                        string tempHour = ScaleLog.Substring(0, ScaleLog.IndexOf("\t"));
                        ScaleLog = ScaleLog.Substring(ScaleLog.IndexOf("\t") + 1, ScaleLog.Length - ScaleLog.IndexOf("\t") - 1);
                        string tempMinute = ScaleLog.Substring(0, ScaleLog.IndexOf("\t"));
                        ScaleLog = ScaleLog.Substring(ScaleLog.IndexOf("\t") + 1, ScaleLog.Length - ScaleLog.IndexOf("\t") - 1);
                        string tempSecond = ScaleLog.Substring(0, ScaleLog.IndexOf("\t"));
                        tempDatetime = ("20" + tempYear + "-" + tempMonth + "-" + tempDay + " " + tempHour + ":" + tempMinute + ":" + tempSecond);
                        ScaleLog = ScaleLog.Substring(ScaleLog.IndexOf("\t") + 1, ScaleLog.Length - ScaleLog.IndexOf("\t") - 1);
                        int_fid = Convert.ToInt32(ScaleLog.Substring(0, ScaleLog.IndexOf("\t")));
                        ScaleLog = ScaleLog.Substring(ScaleLog.IndexOf("\t") + 1, ScaleLog.Length - ScaleLog.IndexOf("\t") - 1);
                        int_sid = Convert.ToInt32(ScaleLog.Substring(0, ScaleLog.IndexOf("\t")));
                        ScaleLog = ScaleLog.Substring(ScaleLog.IndexOf("\t") + 1, ScaleLog.Length - ScaleLog.IndexOf("\t") - 1);
                        int_salesperson = Convert.ToInt32(ScaleLog.Substring(0, ScaleLog.IndexOf("\t")));
                        header = new InvoiceHeader
                        {
                            DeviceNo = ID,
                            DateTime = tempDatetime,
                            FID = int_fid,
                            SID = int_sid,
                            Salesman = int_salesperson,
                            DeviceIP = IP.ToString()
                        };

                        header.Details = new List<InvoiceDetails>();
                        while (int_exitloop == 0)
                        {
                            ScaleLog = ScaleLog.Substring(ScaleLog.IndexOf("S") + 1, ScaleLog.Length - ScaleLog.IndexOf("S") - 1);
                            ScaleLog = ScaleLog.Substring(ScaleLog.IndexOf("\t") + 1, ScaleLog.Length - ScaleLog.IndexOf("\t") - 1);
                            int_sub = Convert.ToInt32(ScaleLog.Substring(0, ScaleLog.IndexOf("\t")));
                            ScaleLog = ScaleLog.Substring(ScaleLog.IndexOf("\t") + 1, ScaleLog.Length - ScaleLog.IndexOf("\t") - 1);
                            val = Convert.ToInt32(ScaleLog.Substring(0, ScaleLog.IndexOf(",")));
                            ScaleLog = ScaleLog.Substring(ScaleLog.IndexOf(",") + 1, ScaleLog.Length - ScaleLog.IndexOf(",") - 1);
                            exp = Convert.ToInt32(ScaleLog.Substring(0, ScaleLog.IndexOf("\t")));
                            Totalprice = Convert.ToDecimal(val / (Math.Pow(10, exp)));
                            ScaleLog = ScaleLog.Substring(ScaleLog.IndexOf("\t") + 1, ScaleLog.Length - ScaleLog.IndexOf("\t") - 1);
                            int_PLU = Convert.ToInt32(ScaleLog.Substring(0, ScaleLog.IndexOf("\t")));
                            ScaleLog = ScaleLog.Substring(ScaleLog.IndexOf("\t") + 1, ScaleLog.Length - ScaleLog.IndexOf("\t") - 1);
                            int_class = Convert.ToInt32(ScaleLog.Substring(0, ScaleLog.IndexOf("\t")));
                            ScaleLog = ScaleLog.Substring(ScaleLog.IndexOf("\t") + 1, ScaleLog.Length - ScaleLog.IndexOf("\t") - 1);
                            int_dept = Convert.ToInt32(ScaleLog.Substring(0, ScaleLog.IndexOf("\t")));
                            ScaleLog = ScaleLog.Substring(ScaleLog.IndexOf("\t") + 1, ScaleLog.Length - ScaleLog.IndexOf("\t") - 1);
                            val = Convert.ToInt32(ScaleLog.Substring(0, ScaleLog.IndexOf(",")));
                            ScaleLog = ScaleLog.Substring(ScaleLog.IndexOf(",") + 1, ScaleLog.Length - ScaleLog.IndexOf(",") - 1);
                            exp = Convert.ToInt32(ScaleLog.Substring(0, ScaleLog.IndexOf("\t")));
                            cost = Convert.ToDecimal(val / (Math.Pow(10, exp)));
                            ScaleLog = ScaleLog.Substring(ScaleLog.IndexOf("\t") + 1, ScaleLog.Length - ScaleLog.IndexOf("\t") - 1);
                            val = Convert.ToInt32(ScaleLog.Substring(0, ScaleLog.IndexOf(",")));
                            ScaleLog = ScaleLog.Substring(ScaleLog.IndexOf(",") + 1, ScaleLog.Length - ScaleLog.IndexOf(",") - 1);
                            exp = Convert.ToInt32(ScaleLog.Substring(0, ScaleLog.IndexOf("\t")));
                            amount = Convert.ToDecimal(val / (Math.Pow(10, exp)));
                            ScaleLog = ScaleLog.Substring(ScaleLog.IndexOf("\t") + 1, ScaleLog.Length - ScaleLog.IndexOf("\t") - 1);
                            int_Unit = Convert.ToInt32(ScaleLog.Substring(0, ScaleLog.IndexOf("\t")));
                            ScaleLog = ScaleLog.Substring(ScaleLog.IndexOf("\t") + 1, ScaleLog.Length - ScaleLog.IndexOf("\t") - 1);
                            int_property = Convert.ToInt32(ScaleLog.Substring(0, ScaleLog.IndexOf("\t")));
                            ScaleLog = ScaleLog.Substring(ScaleLog.IndexOf("\t") + 1, ScaleLog.Length - ScaleLog.IndexOf("\t") - 1);
                            val = Convert.ToInt32(ScaleLog.Substring(0, ScaleLog.IndexOf(",")));
                            ScaleLog = ScaleLog.Substring(ScaleLog.IndexOf(",") + 1, ScaleLog.Length - ScaleLog.IndexOf(",") - 1);
                            exp = Convert.ToInt32(ScaleLog.Substring(0, ScaleLog.IndexOf("\t")));
                            tax = Convert.ToDecimal(val / (Math.Pow(10, exp)));
                            ScaleLog = ScaleLog.Substring(ScaleLog.IndexOf("\t") + 1, ScaleLog.Length - ScaleLog.IndexOf("\t") - 1);
                            text1 = ScaleLog.Substring(0, ScaleLog.IndexOf("\t"));
                            ScaleLog = ScaleLog.Substring(ScaleLog.IndexOf("\t") + 1, ScaleLog.Length - ScaleLog.IndexOf("\t") - 1);
                            text2 = ScaleLog.Substring(0, ScaleLog.IndexOf("\t"));
                            ScaleLog = ScaleLog.Substring(ScaleLog.IndexOf("\t") + 1, ScaleLog.Length - ScaleLog.IndexOf("\t") - 1);
                            text3 = ScaleLog.Substring(0, ScaleLog.IndexOf("\t"));
                            ScaleLog = ScaleLog.Substring(ScaleLog.IndexOf("\t") + 1, ScaleLog.Length - ScaleLog.IndexOf("\t") - 1);
                            text4 = ScaleLog.Substring(0, ScaleLog.IndexOf("\t"));
                            ScaleLog = ScaleLog.Substring(ScaleLog.IndexOf("\t") + 1, ScaleLog.Length - ScaleLog.IndexOf("\t") - 1);
                            val = Convert.ToInt32(ScaleLog.Substring(0, ScaleLog.IndexOf(",")));
                            ScaleLog = ScaleLog.Substring(ScaleLog.IndexOf(",") + 1, ScaleLog.Length - ScaleLog.IndexOf(",") - 1);
                            exp = Convert.ToInt32(ScaleLog.Substring(0, ScaleLog.IndexOf("\t")));
                            unitPrice = Convert.ToDecimal(val / (Math.Pow(10, exp)));
                            ScaleLog = ScaleLog.Substring(ScaleLog.IndexOf("\t") + 1, ScaleLog.Length - ScaleLog.IndexOf("\t") - 1);
                            int_cofid = Convert.ToInt32(ScaleLog.Substring(0, ScaleLog.IndexOf("\t")));
                            ScaleLog = ScaleLog.Substring(ScaleLog.IndexOf("\t") + 1, ScaleLog.Length - ScaleLog.IndexOf("\t") - 1);
                            plu_name = ScaleLog.Substring(0, ScaleLog.IndexOf("\t"));
                            ScaleLog = ScaleLog.Substring(ScaleLog.IndexOf("\r\n") + 1, ScaleLog.Length - ScaleLog.IndexOf("\r\n") - 1);
                            temp = ScaleLog.Substring(0, ScaleLog.IndexOf("\t"));
                            if (temp.IndexOf("RES") >= 0)
                            {
                                int_exitloop = 0;
                            }
                            else
                            {
                                ScaleLog = ScaleLog.Substring(ScaleLog.IndexOf("\r\n") + 1, ScaleLog.Length - ScaleLog.IndexOf("\r\n") - 1);

                                int_exitloop = 10;
                            }
                            InvoiceDetails detil = new InvoiceDetails
                            {
                                Amount = amount,
                                Class = int_class,
                                CoFID = int_cofid,
                                Cost = cost,
                                Dept = int_dept,
                                InvoiceType = (InvoiceType)int_property,
                                PLU = int_PLU,
                                PLUName = plu_name,
                                SubID = int_sub,
                                Tax = tax,
                                Text1 = text1,
                                Text2 = text2,
                                Text3 = text3,
                                Text4 = text4,
                                TotalPrice = Totalprice,
                                Unit = (InvoicUnitType)int_Unit,
                                UnitPrice = unitPrice
                            };
                            if (int_PLU != 9999995)
                                header.Details.Add(detil);

                        }

                        // A header is added only after its last item line has been read.
                        ReceiveHeader.Add(header);
                    }
                    // Only the last invoice number read is deleted when AutoDeleteInvoice is set.
                    // Here the deletion happens after the loop, while GetInvoice deletes each
                    // invoice as it goes.
                    LastFID = int_fid;
                    if (AutoDeleteInvoice)
                        DeleteInvoice(LastFID);
                    
                    return ReceiveHeader;
                }
                else
                {
                    header.Result = 2;
                    ReceiveHeader.Add(header);
                    return ReceiveHeader;
                }
            }
            catch (Exception ex)
            {
                // If the failure comes after some invoices were added, the list keeps them and
                // gains the current header object with Result 3, so it can hold more than one
                // element.
                header.Result = 3;
                ReceiveHeader.Add(header);
                CreateErrorLog.InsertErrorLog("GetScaleInvoice", IP.ToString(), ex.Message);
                return ReceiveHeader;
            }
            finally
            {
                TransactionDone = true;
            }
        }

        /// <summary>
        /// Uses "\n" line endings and a 100 ms pause after sending. Returns 1 if not connected,
        /// otherwise the TCPConnectionSendData code. It does not check TransactionDone, so callers
        /// that hold the flag can use it.
        /// </summary>
        public int DeleteInvoice(int FID)
        {
            if (!ScaleConnected)
            {
                return 1;
            }
            try
            {
                TcpClient.ReceiveTimeout = NormalTimeOut;
                TcpClient.SendTimeout = NormalTimeOut;
                // For example, FID 42 gives "CLR\tREP\t42\t\nCLR\tEND\t\n".
                string Command = "CLR\tREP\t" + FID.ToString() + "\t\n" + "CLR\tEND\t\n";
                // Called from a poll, this waits for no flag of its own, but TCPConnectionSendData
                // still returns 4 if another exchange holds the socket at that moment.
                return TCPConnectionSendData(Command, 100);
            }
            catch (Exception ex)
            {
                CreateErrorLog.InsertErrorLog("DeleteInvoice", IP.ToString(), ex.Message);
                return 8;
            }
        }

        /// <summary>
        /// Builds one download block for all non-CLR items and one run of delete pairs for the CLR
        /// items, then sends both with pauses sized to the item counts. Returns 4 busy, 1 not
        /// connected, 6 if building the text throws, 3 if sending throws, and 0 otherwise.
        /// </summary>
        public int SendPLU(List<PluItems> Plus)
        {
            if (!TransactionDone)
            {
                return 4;
            }
            if (!ScaleConnected)
            {
                return 1;
            }
            TransactionDone = false;
            string str = "";
            string strClear = "";
            string strDownload = "";
            string strSendType = "";
            string strTare = "";
            int intTar = 0;
            int int_added = 0;
            int int_clear = 0;
            string nontax = "0";
            double taxPercent;
            try
            {
                foreach (PluItems plu in Plus)
                {
                    // The type is compared by name, so DWL, Auto and UnicodeUpdate items are all
                    // downloaded alike. Only CLR deletes.
                    strSendType = plu.SendType.ToString();
                    // A zero tare skips this block and is sent as plain "0", without an exponent
                    // part.
                    if (plu.Tare != 0)
                    {
                        // Tare is sent as "mantissa,decimals" by removing the decimal point from
                        // its text. For example 0.25 gives "25,2", 1.5 gives "15,1" and 5 gives
                        // "5,0". This assumes a one-digit integer part and "." as the decimal
                        // separator in the current culture.
                        if (plu.Tare.ToString().Length > 1)
                        {
                            intTar = plu.Tare.ToString().Length - 2;
                            if (plu.Tare.ToString().Substring(0, 1) != "0")
                                strTare = plu.Tare.ToString().Substring(0, 1) + plu.Tare.ToString().Substring(2, intTar) + "," + intTar.ToString();
                            else
                                strTare = plu.Tare.ToString().Substring(2, intTar) + "," + intTar.ToString();
                        }
                        else
                            strTare = plu.Tare.ToString() + ",0";

                    }
                    else
                        strTare = plu.Tare.ToString();
                    // The flag field is "1" for any non-zero tax rate and "0" otherwise, and it is
                    // reset for each item.
                    nontax = "0";
                    if (plu.TaxRate != 0)
                    {
                        nontax = "1";
                    }
                    // The tax rate goes out as a percentage, so 0.09 is sent as 9.
                    taxPercent = plu.TaxRate * 100;
                    // Items whose SendType is "CLR" become delete commands. All other items are
                    // added to one DWL PLU block, with fixed protocol fields filled in as zeros.
                    if (strSendType == "CLR")
                    {

                        // Each delete is its own CLR PLU line closed by its own CLR END line. For
                        // example, item 7 gives "CLR\tPLU\t7\t\nCLR\tEND\t\n".
                        strClear = strClear + "CLR\tPLU\t" + plu.PluNo + "\t\n" + "CLR\tEND\t\n";
                        int_clear++;
                    }
                    else
                    {
                        int_added++;
                        // Field order: PLU number, item code, index barcode, unit code, unit price
                        // and cost each with exponent 0, tare, print format, barcode format,
                        // barcode flags, fixed 0 0 0 9, name, seven texts, sale date and sale time
                        // print flags, two zeros, shelf date print flag, four zeros, shelf date, a
                        // long fixed run, the tax flag, the tax percent, four zeros, the PluMode
                        // value, and three zeros. Enum GetHashCode yields the member's numeric
                        // value, so enums go out as numbers. A price of 12500 is sent as
                        // "12500,0".
                        str = str + "PLU\t" + plu.PluNo + "\t" + plu.ItemCode + "\t" + plu.IndexBarcode + "\t"
                                + plu.PluUnit.GetHashCode() + "\t" + plu.UnitPrice
                                + ",0\t" + plu.PluCost + ",0\t" + strTare + "\t" + plu.PrintFormat + "\t" + plu.BarFormat
                                + "\t" + plu.BarFlags + "\t0\t0\t0\t9\t" + plu.PluName + "\t" + plu.Text1 + "\t"
                                + plu.Text2 + "\t" + plu.Text3 + "\t" + plu.Text4 + "\t" + plu.Text5 + "\t"
                                + plu.Text6 + "\t" + plu.Text7 + "\t" + plu.SaleDatePrint.GetHashCode() + "\t"
                                + plu.SaleTimePrint.GetHashCode() + "\t0\t0\t" + plu.ShelfDatePrint.GetHashCode()
                                + "\t0\t0\t0\t0\t" + plu.ShelfDate + "\t0\t0\t0,0\t0,0\t0\t0\t0,0\t0,0\t0,0\t0\t0\t0,0\t0,0\t0,0\t0\t0\t0,0\t0,0\t0,0"
                                + "\t0\t0\t0,0\t0,0\t0,0\t" + nontax + "\t" + taxPercent + "\t0\t0\t0\t0\t" 
                                + plu.PluMode.GetHashCode() + "\t0\t0\t0\t\n";
                    }
                }
                // All downloads go in one DWL PLU block. The deletes are a separate run of CLR
                // pairs, sent after it.
                strDownload = "DWL\tPLU\t\n" + str + "END\tPLU\t\n";
            }
            catch (Exception ex)
            {
                // This first try has no finally, so the flag is released by hand before 6 is
                // returned.
                CreateErrorLog.InsertErrorLog("SendPLU Data", IP.ToString(), ex.Message);
                TransactionDone = true;
                return 6;
            }
            try
            {
                // For example, 40 downloads and 2 deletes give (2000 + 200 + 100) / 1000 + 1 = 3
                // seconds of notice, using integer division.
                TcpClient.ReceiveTimeout = NormalTimeOut;
                TcpClient.SendTimeout = NormalTimeOut;
                // The notice stays on screen until the sends below are done (50 ms per item plus
                // 200 ms), rounded up to whole seconds, so its clear never takes the socket first.
                SendNotify("بروزرسانی کالا", (int_added * 50 + 200 + int_clear * 50) / 1000 + 1);

                // The pause after each block is 50 ms per item, so 40 items hold the connection
                // for 2 s. This gives the scale time to store the items before the next command.
                if (int_added != 0)
                    TCPConnectionSendData(strDownload, int_added * 50);
                // The 200 ms gap between the two blocks is included in the notice time computed
                // above.
                Thread.Sleep(200);
                if (int_clear != 0)
                    TCPConnectionSendData(strClear, int_clear * 50);
                // The send codes above are not checked, so 0 comes back whenever no exception
                // escapes, even if a send returned 4 or 5.
                return 0;
            }
            catch (Exception ex)
            {
                CreateErrorLog.InsertErrorLog("SendPLU", IP.ToString(), ex.Message);
                return 3;
            }
            finally
            {
                TransactionDone = true;
            }
        }
        /// <summary>
        /// Returns 4 busy, 1 not connected, 3 on an exception, and otherwise 0 after about 10.2 s,
        /// whatever the send code was.
        /// </summary>
        public int DeleteAllPlu()
        {
            if (!TransactionDone)
            {
                return 4;
            }
            if (!ScaleConnected)
            {
                return 1;
            }
            TransactionDone = false;
            string str = "";
            // PLU number 0 in a CLR command is what this method sends to remove all items. The 10
            // s sleep keeps TransactionDone false while the scale works through the delete.
            str = "CLR\tPLU\t0\t\n" + "CLR\tEND\t\n";
            try
            {
                TcpClient.ReceiveTimeout = NormalTimeOut;
                TcpClient.SendTimeout = NormalTimeOut;
                TCPConnectionSendData(str, 200);
                Thread.Sleep(10000);
                return 0;
            }
            catch (Exception ex)
            {
                CreateErrorLog.InsertErrorLog("DeleteAllPlu", IP.ToString(), ex.Message);
                return 3;
            }
            finally
            {
                TransactionDone = true;
            }
        }
        /// <summary>
        /// Sends the items the same way as SendPLU, then builds key assignments from each item's
        /// HotKey and sends them with SendHotKey. Keys outside the ranges below are ignored.
        /// </summary>
        public int SendKeys(List<KeyItem> keys, HotKeyType type)
        {
            if (!TransactionDone)
            {
                return 4;
            }
            if (!ScaleConnected)
            {
                return 1;
            }
            TransactionDone = false;
            List<HotKeyItem> listkeys = new List<HotKeyItem>();
            string str = "";
            string strClear = "";
            string strDownload = "";
            string strSendType = "";
            string strTare = "";
            int intTar = 0;
            int int_added = 0;
            int int_clear = 0;
            string nontax = "0";
            double taxPercent;
            try
            {
                foreach (KeyItem key in keys)
                {
                    // A new key entry is made for each item. It is filled and added only when
                    // HotKey falls in one of the page ranges below.
                    HotKeyItem item = new HotKeyItem();
                    // CLR items are deleted, yet their hot key entries are still built and sent
                    // afterwards.
                    strSendType = key.SendType.ToString();
                    if (key.Tare != 0)
                    {
                        if (key.Tare.ToString().Length > 1)
                        {
                            intTar = key.Tare.ToString().Length - 2;
                            if (key.Tare.ToString().Substring(0, 1) != "0")
                                strTare = key.Tare.ToString().Substring(0, 1) + key.Tare.ToString().Substring(2, intTar) + "," + intTar.ToString();
                            else
                                strTare = key.Tare.ToString().Substring(2, intTar) + "," + intTar.ToString();
                        }
                        else
                            strTare = key.Tare.ToString() + ",0";

                    }
                    else
                        strTare = key.Tare.ToString();
                    nontax = "0";
                    if (key.TaxRate != 0)
                    {
                        nontax = "1";
                    }
                    taxPercent = key.TaxRate * 100;
                    if (strSendType == "CLR")
                    {

                        strClear = strClear + "CLR\tPLU\t" + key.PluNo + "\t\n" + "CLR\tEND\t\n";
                        int_clear++;
                    }
                    else
                    {
                        int_added++;
                        // Same record layout as in SendPLU. The two copies must stay in step with
                        // each other and with the field counts that GetPLU skips.
                        str = str + "PLU\t" + key.PluNo + "\t" + key.ItemCode + "\t" + key.IndexBarcode + "\t"
                                       + key.PluUnit.GetHashCode() + "\t" + key.UnitPrice
                                       + ",0\t" + key.PluCost + ",0\t" + strTare + "\t" + key.PrintFormat + "\t" + key.BarFormat
                                       + "\t" + key.BarFlags + "\t0\t0\t0\t9\t" + key.PluName + "\t" + key.Text1 + "\t"
                                       + key.Text2 + "\t" + key.Text3 + "\t" + key.Text4 + "\t" + key.Text5 + "\t"
                                       + key.Text6 + "\t" + key.Text7 + "\t" + key.SaleDatePrint.GetHashCode() + "\t"
                                       + key.SaleTimePrint.GetHashCode() + "\t0\t0\t" + key.ShelfDatePrint.GetHashCode()
                                       + "\t0\t0\t0\t0\t" + key.ShelfDate + "\t0\t0\t0,0\t0,0\t0\t0\t0,0\t0,0\t0,0\t0\t0\t0,0\t0,0\t0,0\t0\t0\t0,0\t0,0\t0,0"
                                       + "\t0\t0\t0,0\t0,0\t0,0\t" + nontax + "\t" + taxPercent + "\t0\t0\t0\t0\t" 
                                       + key.PluMode.GetHashCode() + "\t0\t0\t0\t\n";
                    }
                    if (type == HotKeyType.WithPole)
                    {
                        // With a pole, each page holds 63 keys. For example HotKey 70 becomes page
                        // 1, key 7, and 130 becomes page 2, key 4.
                        if (key.HotKey > 0 && key.HotKey < 64)
                        {
                            // Key numbers stay 1-based within each page: HotKey 1 becomes page 0,
                            // key 1, and 63 becomes page 0, key 63.
                            item.PageNo = 0;
                            item.KeyNo = key.HotKey;
                            item.PluNo = key.PluNo;
                            listkeys.Add(item);
                        }
                        if (key.HotKey > 63 && key.HotKey < 127)
                        {
                            item.PageNo = 1;
                            item.KeyNo = key.HotKey - 63;
                            item.PluNo = key.PluNo;
                            listkeys.Add(item);
                        }
                        if (key.HotKey > 126 && key.HotKey < 190)
                        {
                            item.PageNo = 2;
                            item.KeyNo = key.HotKey - 126;
                            item.PluNo = key.PluNo;
                            listkeys.Add(item);
                        }
                    }
                    if (type == HotKeyType.WithoutPole)
                    {
                        // Without a pole, each page holds 40 keys. For example HotKey 50 becomes
                        // page 1, key 10, and 85 becomes page 2, key 5.
                        if (key.HotKey > 0 && key.HotKey < 41)
                        {

                            // HotKey 40 becomes page 0, key 40. Values of 121 and above, like 0
                            // and below, get no entry.
                            item.PageNo = 0;
                            item.KeyNo = key.HotKey;
                            item.PluNo = key.PluNo;
                            listkeys.Add(item);
                        }
                        if (key.HotKey > 40 && key.HotKey < 81)
                        {
                            item.PageNo = 1;
                            item.KeyNo = key.HotKey - 40;
                            item.PluNo = key.PluNo;
                            listkeys.Add(item);
                        }
                        if (key.HotKey > 80 && key.HotKey < 121)
                        {
                            item.PageNo = 2;
                            item.KeyNo = key.HotKey - 80;
                            item.PluNo = key.PluNo;
                            listkeys.Add(item);
                        }
                    }
                }
                strDownload = "DWL\tPLU\t\n" + str + "END\tPLU\t\n";
            }
            catch (Exception ex)
            {
                // The log entries here reuse the SendPLU names, so failures from both methods look
                // alike in the log.
                CreateErrorLog.InsertErrorLog("SendPLU Data", IP.ToString(), ex.Message);
                TransactionDone = true;
                return 6;
            }

            try
            {
                TcpClient.ReceiveTimeout = NormalTimeOut;
                TcpClient.SendTimeout = NormalTimeOut;
                SendNotify("بروزرسانی کالا", (int_added * 50 + 200 + int_clear * 50) / 1000 + 1);

                if (int_added != 0)
                    TCPConnectionSendData(strDownload, int_added * 50);
                Thread.Sleep(200);
                if (int_clear != 0)
                    TCPConnectionSendData(strClear, int_clear * 50);
                // SendHotKey refuses while TransactionDone is false, so the flag is released first.
                TransactionDone = true;
                // The result of SendHotKey is ignored. With no keys in range, it still sends a DWL
                // SCP block holding only its header and END line.
                SendHotKey(listkeys);

                return 0;
            }
            catch (Exception ex)
            {
                CreateErrorLog.InsertErrorLog("SendPLU", IP.ToString(), ex.Message);
                return 3;
            }
            finally
            {
                TransactionDone = true;
            }

        }
        /// <summary>
        /// Sends all assignments as one DWL SCP block. Its result is 0 even when the write fails,
        /// because the send code is ignored.
        /// </summary>
        public int SendHotKey(List<HotKeyItem> HotKeys)
        {
            string strsend = "";
            if (!TransactionDone)
            {
                return 4;
            }
            if (!ScaleConnected)
            {
                return 1;
            }
            TransactionDone = false;
            try
            {
                // Lines in this block end with "\n" only.
                strsend = "DWL\tSCP\t\n";
                foreach (HotKeyItem key in HotKeys)
                {
                    // For example, page 1, key 7 and PLU 25 give "SCP\t1\t7\t25\t\n".
                    strsend = strsend + "SCP\t"
                             + key.PageNo + "\t" + key.KeyNo
                             + "\t" + key.PluNo + "\t" + "\n";
                }
                strsend = strsend + "END\tSCP\t\n";
            }
            catch (Exception ex)
            {
                CreateErrorLog.InsertErrorLog("SendHotKey Data", IP.ToString(), ex.Message);
                TransactionDone = true;
                return 6;
            }
            try
            {
                // The notice is sent before the key block, and the two use the socket in turn, the
                // notice first with its 500 ms pause.
                SendNotify("بروزرسانی کلید", 3);
                TcpClient.ReceiveTimeout = NormalTimeOut;
                TcpClient.SendTimeout = NormalTimeOut;
                TCPConnectionSendData(strsend, 200);
                return 0;
            }
            catch (Exception ex)
            {
                CreateErrorLog.InsertErrorLog("SendHotKey", IP.ToString(), ex.Message);
                return 3;
            }
            finally
            {
                TransactionDone = true;
            }
        }
        /// <summary>
        /// Forces TransactionDone true so that DisconnectFromScale runs even if an exchange appears
        /// to be in progress.
        /// </summary>
        public void Dispose()
        {
            try
            {
                TransactionDone = true;
                DisconnectFromScale();
                ping.Dispose();
            }
            catch (Exception ex)
            {
                CreateErrorLog.InsertErrorLog("Dispose", IP.ToString(), ex.Message);
            }

        }
        /// <summary>
        /// Each item adds one TMS line. An item with DefaultSpec set replaces the whole command
        /// text, including the header and the lines before it, with GetDefaultSpec output, and
        /// later items are added after that text.
        /// </summary>
        public int SendSpec(List<SpecItem> Specs)
        {
            string strsend = "";
            if (!TransactionDone)
            {
                return 4;
            }
            if (!ScaleConnected)
            {
                return 1;
            }
            TransactionDone = false;
            try
            {
                // For example, specs (0, 2) and (5, 3) give
                // "\r\nDWL\tTMS\t\r\nTMS\t0\t2\t\nTMS\t5\t3\t\nEND\tTMS\t\n". The header ends with
                // "\r\n" and the lines with "\n".
                strsend = "\r\nDWL\tTMS\t\r\n";
                foreach (SpecItem spec in Specs)
                {
                    if(!spec.DefaultSpec)
                    strsend = strsend + "TMS\t" + spec.SpecNo + "\t" + spec.SpecValue + "\t\n";
                    else
                        strsend = spec.GetDefaultSpec();
                }
                // The END line is added after the loop even when GetDefaultSpec output has
                // replaced the text.
                strsend = strsend + "END\tTMS\t\n";
            }
            catch (Exception ex)
            {
                CreateErrorLog.InsertErrorLog("SendSpec Data", IP.ToString(), ex.Message);
                TransactionDone = true;
                return 6;
            }
            try
            {
                TcpClient.ReceiveTimeout = NormalTimeOut;
                TcpClient.SendTimeout = NormalTimeOut;
                SendNotify("دانلود تنظیمات", 3);
                // The 500 ms pause holds the socket while the scale takes in the settings. Callers
                // such as LockScale ignore the code returned here.
                return TCPConnectionSendData(strsend, 500);
            }
            catch (Exception ex)
            {
                CreateErrorLog.InsertErrorLog("SendSpec", IP.ToString(), ex.Message);
                return 3;
            }
            finally
            {
                TransactionDone = true;
            }
        }
        /// <summary>
        /// Returns 4 busy, 1 not connected, 6 if building the text throws, 3 if sending throws, and
        /// otherwise the TCPConnectionSendData code.
        /// </summary>
        public int SendSalesman(SalesmanItem Salesman)
        {
            if (!TransactionDone)
            {
                return 4;
            }
            if (!ScaleConnected)
            {
                return 1;
            }
            TransactionDone = false;
            string strsend = "";
            try
            {
                // The access value comes from GetRightTabel and is sent as a single number in the
                // SAL record.
                int access = new SalesmanItem().GetRightTabel(Salesman);
                // Any SendType other than DWL deletes the salesperson by number instead.
                if (Salesman.SendType == SendType.DWL)
                {
                    // Record order: number, name, password, PriceChangeLow, PriceChangeHigh,
                    // access value, code. The closing "\r\nEND" puts the line end after the last
                    // field's tab.
                    strsend = "\r\nDWL\tSAL\t\r\nSAL\t";
                    strsend = strsend + Salesman.Number + "\t";
                    strsend = strsend + Salesman.Name + "\t";
                    strsend = strsend + Salesman.Password + "\t";
                    strsend = strsend + Salesman.PriceChangeLow + "\t";
                    strsend = strsend + Salesman.PriceChangeHigh + "\t";
                    strsend = strsend + access + "\t";
                    strsend = strsend + Salesman.Code + "\t";
                    strsend = strsend + "\r\nEND\tSAL\t\r\n";
                }
                else
                    strsend = "CLR\tSAL\t" + Salesman.Number + "\t\r\n" + "CLR\tEND\t\r\n";

            }
            catch (Exception ex)
            {
                CreateErrorLog.InsertErrorLog("SendSalesman Data", IP.ToString(), ex.Message);
                TransactionDone = true;
                return 6;
            }
            try
            {
                TcpClient.ReceiveTimeout = NormalTimeOut;
                TcpClient.SendTimeout = NormalTimeOut;
                SendNotify("دانلود فروشنده", 3);
                return TCPConnectionSendData(strsend, 200);
            }
            catch (Exception ex)
            {
                CreateErrorLog.InsertErrorLog("SendSalesman", IP.ToString(), ex.Message);
                return 3;
            }
            finally
            {
                TransactionDone = true;
            }
        }
        public int SendTextSetting(TextSettingItem Text)
        {
            if (!TransactionDone)
            {
                return 4;
            }
            if (!ScaleConnected)
            {
                return 1;
            }
            TransactionDone = false;
            string strsend = "";

            try
            {
                strsend = "\r\nDWL\tTMT\t\r\n";
                // Values are inserted as they are, so a tab inside a text would split it into two
                // fields on the scale.
                strsend = strsend + "TMT\t0\t" + Text.StorName + "\t\r\n";
                strsend = strsend + "TMT\t1\t" + Text.DeviceName + "\t\r\n";

                strsend = strsend + "TMT\t4\t" + Text.Text1 + "\t\r\n";
                strsend = strsend + "TMT\t5\t" + Text.Text2 + "\t\r\n";
                strsend = strsend + "TMT\t6\t" + Text.Text3 + "\t\r\n";
                strsend = strsend + "TMT\t7\t" + Text.Text4 + "\t\r\n";
                strsend = strsend + "TMT\t8\t" + Text.Text5 + "\t\r\n";
                strsend = strsend + "TMT\t9\t" + Text.Text6 + "\t\r\n";
                strsend = strsend + "TMT\t10\t" + Text.Text7 + "\t\r\n";
                // Line 11 has no trailing tab before the line end, unlike lines 0 to 10. Indexes 2
                // and 3 are not sent.
                strsend = strsend + "TMT\t11\t" + Text.Text8 + "\r\n" + "END\tTMT\t\r\n";
            }
            catch (Exception ex)
            {
                CreateErrorLog.InsertErrorLog("SendText Data", IP.ToString(), ex.Message);
                TransactionDone = true;
                return 6;
            }
            try
            {
                TcpClient.ReceiveTimeout = NormalTimeOut;
                TcpClient.SendTimeout = NormalTimeOut;
                SendNotify("دانلود متن ها", 3);
                return TCPConnectionSendData(strsend, 200);
            }
            catch (Exception ex)
            {
                CreateErrorLog.InsertErrorLog("SendText", IP.ToString(), ex.Message);
                return 3;
            }
            finally
            {
                TransactionDone = true;
            }
        }
        /// <summary>
        /// Sends both label layouts, then writes the layout numbers to specs 0 and 5 through
        /// SendSpec. Only Model.LSG uses the LSG encoders; every other model uses the TSG ones. The
        /// returned code is that of the layout download, not of the spec update.
        /// </summary>
        public int SendPrintFormat(Model model, PrintFormat Format1, PrintFormat Format2)
        {
            if (!TransactionDone)
            {
                return 4;
            }
            if (!ScaleConnected)
            {
                return 1;
            }
            TransactionDone = false;
            string strsend = "";
            try
            {
                strsend = "\r\nDWL\tLAB\t\r\n";
                // For example, LSG with Label60x40 gives "LAB\t2\t480\t320" at 8 dots per mm, and
                // TSG gives "LAB\t12\t720\t480" at 12 dots per mm. Each record is followed by
                // "\t\r\n".
                if (model == Model.LSG)
                    strsend = strsend + PrintFormatData.GetPrintFormatLSG(Format1) + "\t\r\n" + PrintFormatData.GetPrintFormatLSG(Format2) + "\t\r\n" + "END\tLAB\t\r\n";
                else
                    strsend = strsend +PrintFormatData.GetPrintFormatTSG(Format1) + "\t\r\n" + PrintFormatData.GetPrintFormatTSG(Format2) + "\t\r\n" + "END\tLAB\t\r\n";
            }
            catch (Exception ex)
            {
                CreateErrorLog.InsertErrorLog("SendPrintFormat Data", IP.ToString(), ex.Message);
                TransactionDone = true;
                return 6;
            }
            try
            {
                TcpClient.ReceiveTimeout = NormalTimeOut;
                TcpClient.SendTimeout = NormalTimeOut;
                SendNotify("دانلود فرمت چاپ", 3);
                int result = TCPConnectionSendData(strsend, 350);
                // SendSpec refuses while TransactionDone is false, so the flag is released before
                // the nested call.
                TransactionDone = true;
                List<SpecItem> list = new List<SpecItem>();
                SpecItem item = new SpecItem();
                // Spec 0 gets the first layout's number and spec 5 the second's. For example,
                // Label60x40 and Label58x60 on LSG give 2 and 3.
                item.SpecNo = 0;
                if (model == Model.LSG)
                    item.SpecValue = PrintFormatData.GetPrintFormatNumberLSG(Format1);
                else
                    item.SpecValue = PrintFormatData.GetPrintFormatNumberTSG(Format1);

                list.Add(item);
                SpecItem item2 = new SpecItem();
                item2.SpecNo = 5;
                if (model == Model.LSG)
                    item2.SpecValue = PrintFormatData.GetPrintFormatNumberLSG(Format2);
                else
                    item2.SpecValue = PrintFormatData.GetPrintFormatNumberTSG(Format2);

                list.Add(item2);
                SendSpec(list);
                return result;
            }
            catch (Exception ex)
            {
                CreateErrorLog.InsertErrorLog("SendPrintFormat", IP.ToString(), ex.Message);
                return 3;
            }
            finally
            {
                TransactionDone = true;
            }
        }
        /// <summary>
        /// Sends both barcode layouts, then specs 1 and 6 with their numbers. Spec 2 depends on
        /// Format1 and spec 7 on Format2. A LannoBex format on either side sets spec 2 to 2 and
        /// then sends the TMT text from SendFlagHyper.
        /// </summary>
        public int SendBarcodeFormat(BarcodeFormat Format1, BarcodeFormat Format2)
        {
            if (!TransactionDone)
            {
                return 4;
            }
            if (!ScaleConnected)
            {
                return 1;
            }
            TransactionDone = false;
            string strsend = "";
            try
            {
                strsend = "\r\nDWL\tBAR\t\r\n";
                // For example, Weight then SumBarcode gives
                // "BAR\t0\tFFCCCCCWWWWWX\t\r\nBAR\t1\tFFCCCCCPPPPPX\t\r\n" before the END line.
                // The tab before each "\r\n" comes from GetBarcadeFormat.
                strsend = strsend + BarcodeFormatData.GetBarcadeFormat(Format1) + "\r\n" + BarcodeFormatData.GetBarcadeFormat(Format2) + "\r\n" + "END\tBAR\t\r\n";
            }
            catch (Exception ex)
            {
                CreateErrorLog.InsertErrorLog("SendBarcodeFormat Data", IP.ToString(), ex.Message);
                TransactionDone = true;
                return 6;
            }
            try
            {
                TcpClient.ReceiveTimeout = NormalTimeOut;
                TcpClient.SendTimeout = NormalTimeOut;
                SendNotify("دانلود فرمت بارکد", 3);
                int result = TCPConnectionSendData(strsend, 200);
                // The flag is released right after the layout write, while the spec list is still
                // being built.
                TransactionDone = true;

                bool isLannoBex = false;
                List<SpecItem> list = new List<SpecItem>();
                SpecItem item = new SpecItem();
                item.SpecNo = 1;
                // Specs 1 and 6 carry the layout numbers, which equal the enum values 0 to 4.
                item.SpecValue = BarcodeFormatData.GetBarcadeFormatNumber(Format1);

                list.Add(item);
                SpecItem item2 = new SpecItem();
                item2.SpecNo = 6;
                item2.SpecValue = BarcodeFormatData.GetBarcadeFormatNumber(Format2);
                list.Add(item2);
                SpecItem item3 = new SpecItem();
                SpecItem item4 = new SpecItem();
                // item3 is one object shared by this and the Format1 checks below. It is added to
                // the list again for each match, so its final SpecValue applies to every entry.
                if (Format1 == BarcodeFormat.LannoBex | Format2 == BarcodeFormat.LannoBex)
                {
                    isLannoBex = true;
                    item3.SpecNo = 2;
                    item3.SpecValue = 2;
                    list.Add(item3);
                }
                // Weight adds no spec 2 entry, so Weight on both sides sends only specs 1 and 6.
                if (Format1 == BarcodeFormat.SumBarcodeHoloo)
                {
                    item3.SpecNo = 2;
                    item3.SpecValue = 0;
                    list.Add(item3);
                }
                if (Format1 == BarcodeFormat.SumBarcodeKyan)
                {
                    item3.SpecNo = 2;
                    item3.SpecValue = 9;
                    list.Add(item3);
                }
                if (Format1 == BarcodeFormat.SumBarcode)
                {
                    item3.SpecNo = 2;
                    item3.SpecValue = 25;
                    list.Add(item3);
                }
                // Spec 7 takes the same values for Format2. LannoBex in Format2 sets spec 2, not
                // spec 7.
                if (Format2 == BarcodeFormat.SumBarcodeHoloo)
                {
                    item4.SpecNo = 7;
                    item4.SpecValue = 0;
                    list.Add(item4);
                }
                if (Format2 == BarcodeFormat.SumBarcodeKyan)
                {
                    item4.SpecNo = 7;
                    item4.SpecValue = 9;
                    list.Add(item4);
                }
                if (Format2 == BarcodeFormat.SumBarcode)
                {
                    item4.SpecNo = 7;
                    item4.SpecValue = 25;
                    list.Add(item4);
                }
                // For example, SumBarcode then LannoBex puts the shared spec 2 entry in the list
                // twice, both reading 25, and SendFlagHyper still runs.
                TransactionDone = true;
                SendSpec(list);
                // SendFlagHyper passes its busy check because SendSpec's finally has set the flag
                // true again.
                if (isLannoBex) SendFlagHyper();
                return result;
            }
            catch (Exception ex)
            {
                CreateErrorLog.InsertErrorLog("SendBarcodeFormat", IP.ToString(), ex.Message);
                return 3;
            }
            finally
            {
                TransactionDone = true;
            }
        }
        /// <summary>
        /// Writes TMT line 4 with the fixed value 23. It is only sent after a LannoBex barcode
        /// format.
        /// </summary>
        internal int SendFlagHyper()
        {
            if (!TransactionDone)
            {
                return 4;
            }
            if (!ScaleConnected)
            {
                return 1;
            }
            TransactionDone = false;


            string strsend = "";
            try
            {
                strsend = "\r\nDWL\tTMT\t\r\n";
                strsend = strsend + "TMT\t4\t23\t\r\n" + "END\tTMT\t\r\n";
            }
            catch (Exception ex)
            {
                CreateErrorLog.InsertErrorLog("SendFlagHyper", IP.ToString(), ex.Message);
                TransactionDone = true;
                return 6;
            }
            try
            {
                TcpClient.ReceiveTimeout = NormalTimeOut;
                TcpClient.SendTimeout = NormalTimeOut;
                return TCPConnectionSendData(strsend, 200);
            }
            catch (Exception ex)
            {
                CreateErrorLog.InsertErrorLog("SendFlagHyper", IP.ToString(), ex.Message);
                return 3;
            }
            finally
            {
                TransactionDone = true;
            }
        }
        /// <summary>
        /// Returns 4 busy, 1 not connected, 6 if formatting throws, 3 if sending throws, and
        /// otherwise the send code.
        /// </summary>
        public int SendDateTime(DateTime time)
        {
            if (!TransactionDone)
            {
                return 4;
            }
            if (!ScaleConnected)
            {
                return 1;
            }
            TransactionDone = false;
            string ShYear = "";
            string ShMonth = "";
            string ShDay = "";
            string ShHour = "";
            string ShMinute = "";
            string ShSecond = "";
            string strsend = "";
            try
            {
                // The year goes out as two digits and the other fields without padding. For
                // example 2024-03-05 07:08:09 is sent as "24\t3\t5\t7\t8\t9".
                ShYear = time.Year.ToString().Substring(2, 2);
                ShMonth = time.Month.ToString();
                ShDay = time.Day.ToString();
                ShHour = time.Hour.ToString();
                ShMinute = time.Minute.ToString();
                ShSecond = time.Second.ToString();
                // The time is used as given. No time zone conversion is done.
                strsend = "\r\nDWL\tTIM\t\r\n" + "TIM\t";
                strsend = strsend + ShYear + "\t";
                strsend = strsend + ShMonth + "\t";
                strsend = strsend + ShDay + "\t";
                strsend = strsend + ShHour + "\t";
                strsend = strsend + ShMinute + "\t";
                strsend = strsend + ShSecond + "\t";
                strsend = strsend + "\r\nEND\tTIM\t\r\n";
            }
            catch (Exception ex)
            {
                CreateErrorLog.InsertErrorLog("SendDateTime Data", IP.ToString(), ex.Message);
                TransactionDone = true;
                return 6;
            }
            try
            {
                TcpClient.ReceiveTimeout = NormalTimeOut;
                TcpClient.SendTimeout = NormalTimeOut;
                SendNotify("دانلود زمان", 3);
                return TCPConnectionSendData(strsend, 100);
            }
            catch (Exception ex)
            {
                CreateErrorLog.InsertErrorLog("SendDateTime", IP.ToString(), ex.Message);
                return 3;
            }
            finally
            {
                TransactionDone = true;
            }
        }
        /// <summary>
        /// Sets spec 40 to the device number and TMT lines 0 and 1 to the store and device names in
        /// one write. Any exception returns 6, including a send failure.
        /// </summary>
        public int SendSetting(Setting setting)
        {
            string strsend = "";
            if (!TransactionDone)
            {
                return 4;
            }
            if (!ScaleConnected)
            {
                return 1;
            }
            TransactionDone = false;
            try
            {
                strsend = "\r\nDWL\tTMS\t\r\n";
                strsend = strsend + "TMS\t40\t" + setting.DeviceNumber + "\t\r\n";
                strsend = strsend + "END\tTMS\t\r\n";
                strsend = strsend + "DWL\tTMT\t\r\nTMT\t0\t" + setting.StoreName + "\t\r\n";
                strsend = strsend + "TMT\t1\t" + setting.DeviceName + "\t\r\n" + "END\tTMT\t\r\n";
                TcpClient.ReceiveTimeout = NormalTimeOut;
                TcpClient.SendTimeout = NormalTimeOut;
                // No notice is shown for this update.
                return TCPConnectionSendData(strsend, 500);
            }
            catch (Exception ex)
            {
                CreateErrorLog.InsertErrorLog("SendSetting", IP.ToString(), ex.Message);
                return 6;
            }
            finally
            {
                TransactionDone = true;
            }
        }
        /// <summary>
        /// A single-element list carrying Result marks a failure: 4 busy, 1 not connected, 11 when
        /// the scale model is OldLSG, 5 empty reply, 2 no "PLU\t" after the first three characters,
        /// and 3 exception. Parsed items carry Result 0.
        /// </summary>
        public List<PluItems> GetPLU()
        {
            List<PluItems> pluList = new List<PluItems>();
            if (!TransactionDone)
            {
                PluItems Pl = new PluItems();
                Pl.Result = 4;
                pluList.Add(Pl);
                return pluList;
            }
            if (!ScaleConnected)
            {
                PluItems Pl = new PluItems();
                Pl.Result = 1;
                pluList.Add(Pl);
                return pluList;
            }
            // The model check comes before the flag is claimed, so an OldLSG scale never receives
            // the upload request.
            if (ScaleModel == Model.OldLSG)
            {
                PluItems Pl = new PluItems();
                Pl.Result = 11;
                pluList.Add(Pl);
                return pluList;
            }
            TransactionDone = false;
            try
            {
                string ScaleInfo = string.Empty;
                TcpClient.ReceiveTimeout = NormalTimeOut;
                TcpClient.SendTimeout = NormalTimeOut;
                SendNotify("دریافت کالا", 3);
                // The whole PLU block comes back in one exchange, and each read inside it may wait
                // up to NormalTimeOut.
                ScaleInfo = TCPConnectionGetScaleData("UPL\tPLU\t\r\n", "END\tPLU\t\r\n");
                if (ScaleInfo == "")
                {
                    PluItems Pl = new PluItems();
                    Pl.Result = 5;
                    pluList.Add(Pl);
                    return pluList;
                }

                // A "PLU\t" at index 0 to 2 does not count, so the reply must carry some text
                // before its first "PLU\t".
                if (ScaleInfo.IndexOf("PLU\t") > 2)
                {
                    double mantissa = 0;
                    double exponent = 0;
                    // The two line cuts move past the block's opening lines, and each keeps the
                    // "\n" of the line break it passes.
                    ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\r\n") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\r\n") - 1);
                    ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\r\n") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\r\n") - 1);
                    // Each pass reads one PLU record field by field. The loop also stops when no
                    // "PLU\t" is left after index 0.
                    while (ScaleInfo.IndexOf("PLU\t") > 0)
                    {
                        PluItems PlItem = new PluItems();
                        // The cut drops the record tag and leaves the text at the PLU number, or
                        // at "PLU" once the END line is reached.
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                        // The END PLU line's second field is "PLU". Reaching it ends the item
                        // list.
                        if (ScaleInfo.Substring(0, ScaleInfo.IndexOf("\t")) == "PLU")
                        {
                            break;
                        }
                        PlItem.PluNo = Convert.ToInt32(ScaleInfo.Substring(0, ScaleInfo.IndexOf("\t")));
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                        // Item code and index barcode are kept as text, so leading zeros survive.
                        PlItem.ItemCode = ScaleInfo.Substring(0, ScaleInfo.IndexOf("\t"));
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                        PlItem.IndexBarcode = ScaleInfo.Substring(0, ScaleInfo.IndexOf("\t"));
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                        // Enum.Parse accepts a digit string and returns that number as the enum
                        // value even though PluUnitType names no members, so unit 2 stays 2.
                        PlItem.PluUnit = (PluUnitType)Enum.Parse(typeof(PluUnitType), ScaleInfo.Substring(0, ScaleInfo.IndexOf("\t")),true);
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                        // Price and cost are decoded as mantissa / 10^exponent and rounded to an
                        // int by Convert.ToInt32. For example "1250,2" gives 12.5, which becomes
                        // 12 under banker's rounding. Tare keeps its fraction.
                        mantissa = Convert.ToInt32(ScaleInfo.Substring(0, ScaleInfo.IndexOf(",")));
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf(",") + 1, ScaleInfo.Length - ScaleInfo.IndexOf(",") - 1);
                        exponent = Convert.ToInt32(ScaleInfo.Substring(0, ScaleInfo.IndexOf("\t")));
                        PlItem.UnitPrice = Convert.ToInt32(mantissa / (Math.Pow(10, exponent)));
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                        mantissa = Convert.ToInt32(ScaleInfo.Substring(0, ScaleInfo.IndexOf(",")));
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf(",") + 1, ScaleInfo.Length - ScaleInfo.IndexOf(",") - 1);
                        exponent = Convert.ToInt32(ScaleInfo.Substring(0, ScaleInfo.IndexOf("\t")));
                        PlItem.PluCost = Convert.ToInt32(mantissa / (Math.Pow(10, exponent)));
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                        mantissa = Convert.ToInt32(ScaleInfo.Substring(0, ScaleInfo.IndexOf(",")));
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf(",") + 1, ScaleInfo.Length - ScaleInfo.IndexOf(",") - 1);
                        exponent = Convert.ToInt32(ScaleInfo.Substring(0, ScaleInfo.IndexOf("\t")));
                        // For example, "25,2" gives 0.25, which matches how SendPLU writes a tare
                        // of 0.25.
                        PlItem.Tare = mantissa / (Math.Pow(10, exponent));
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                        // Print format, barcode format and barcode flags are read as plain
                        // numbers.
                        PlItem.PrintFormat = Convert.ToInt32(ScaleInfo.Substring(0, ScaleInfo.IndexOf("\t")));
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                        PlItem.BarFormat = Convert.ToInt32(ScaleInfo.Substring(0, ScaleInfo.IndexOf("\t")));
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                        PlItem.BarFlags = Convert.ToInt32(ScaleInfo.Substring(0, ScaleInfo.IndexOf("\t")));
                        // The fixed runs of tab cuts skip protocol fields that are not mapped to
                        // PluItems. The field counts must match what SendPLU writes, or every
                        // later field shifts.
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                        // Together with the cut above, these four cuts pass the fixed 0, 0, 0 and
                        // 9 that SendPLU writes before the name.
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                        PlItem.PluName = ScaleInfo.Substring(0, ScaleInfo.IndexOf("\t"));
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                        PlItem.Text1 = ScaleInfo.Substring(0, ScaleInfo.IndexOf("\t"));
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                        PlItem.Text2 = ScaleInfo.Substring(0, ScaleInfo.IndexOf("\t"));
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                        PlItem.Text3 = ScaleInfo.Substring(0, ScaleInfo.IndexOf("\t"));
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                        PlItem.Text4 = ScaleInfo.Substring(0, ScaleInfo.IndexOf("\t"));
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                        PlItem.Text5 = ScaleInfo.Substring(0, ScaleInfo.IndexOf("\t"));
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                        PlItem.Text6 = ScaleInfo.Substring(0, ScaleInfo.IndexOf("\t"));
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                        PlItem.Text7 = ScaleInfo.Substring(0, ScaleInfo.IndexOf("\t"));
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                        // Enum.Parse with a digit: "0" gives NotPrint and "1" gives Print.
                        PlItem.SaleDatePrint = (PrintorNotType)Enum.Parse(typeof(PrintorNotType), ScaleInfo.Substring(0, ScaleInfo.IndexOf("\t")), true);
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                        PlItem.SaleTimePrint = (PrintorNotType)Enum.Parse(typeof(PrintorNotType), ScaleInfo.Substring(0, ScaleInfo.IndexOf("\t")), true);
                        // These three cuts pass the sale time field and the two zeros before the
                        // shelf date print flag.
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                        PlItem.ShelfDatePrint = (PrintorNotType)Enum.Parse(typeof(PrintorNotType), ScaleInfo.Substring(0, ScaleInfo.IndexOf("\t")), true);
                        // These five cuts pass the shelf date print field and four zeros to reach
                        // the shelf date.
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                        PlItem.ShelfDate = Convert.ToInt32(ScaleInfo.Substring(0, ScaleInfo.IndexOf("\t")));
                        // The cuts from here to the tax rate pass the shelf date and the long
                        // fixed run, which holds no mapped fields, including the tax flag.
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                        // TaxRate is read back from field 58 as the raw number sent, for example 9,
                        // not the fraction 0.09 that SendPLU multiplied by 100.
                        PlItem.TaxRate = Convert.ToInt32(ScaleInfo.Substring(0, ScaleInfo.IndexOf("\t")));
                        // These nine cuts pass the tax rate field and the eight after it. Among
                        // them is the PluMode value that SendPLU writes, which is not read back.
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                        // Items are added one at a time. If a later record fails to parse, the
                        // catch returns the items already read followed by one item with Result 3.
                        PlItem.Result = 0;
                        pluList.Add(PlItem);
                    }
                    return pluList;
                }
                else
                {
                    PluItems Pl = new PluItems();
                    Pl.Result = 2;
                    pluList.Add(Pl);
                    return pluList ;
                }
            }
            catch (Exception ex)
            {
                CreateErrorLog.InsertErrorLog("GetPLU", IP.ToString(), ex.Message);
                PluItems Pl = new PluItems();
                Pl.Result = 3;
                pluList.Add(Pl);
                return pluList;
            }
            finally
            {
                TransactionDone = true;
            }
        }
        /// <summary>
        /// Reads the SCP block and returns one entry for each assigned key. Failures are marked by
        /// an entry whose Result is 4 busy, 1 not connected, 5 empty reply, 8 no "SCP\t" past index
        /// 2, or 3 on an exception.
        /// </summary>
        public List<HotKeyItem> GetHotKey()
        {
            List<HotKeyItem> keyList = new List<HotKeyItem>();
            if (!TransactionDone)
            {
                HotKeyItem key = new HotKeyItem();
                key.Result = 4;
                keyList.Add(key);
                return keyList;
            }
            if (!ScaleConnected)
            {
                HotKeyItem key = new HotKeyItem();
                key.Result = 1;
                keyList.Add(key);
                return keyList;
            }
            TransactionDone = false;
            try
            {
                string ScaleInfo = string.Empty;
                TcpClient.ReceiveTimeout = NormalTimeOut;
                TcpClient.SendTimeout = NormalTimeOut;
                SendNotify("دریافت کلید", 3);
                ScaleInfo = TCPConnectionGetScaleData("UPL\tSCP\t\r\n", "END\tSCP\t\r\n");
                if (ScaleInfo == "")
                {
                    HotKeyItem key = new HotKeyItem();
                    key.Result = 5;
                    keyList.Add(key);
                    return keyList;
                }

                if (ScaleInfo.IndexOf("SCP\t") > 2)
                {
                    ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\r\n") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\r\n") - 1);
                    ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\r\n") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\r\n") - 1);
                    while (ScaleInfo.IndexOf("SCP\t") > 0)
                    {
                        HotKeyItem key = new HotKeyItem();
                        // Dropping the record tag leaves page, key and PLU as the next three
                        // fields.
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                        // The END SCP line's second field is "SCP", which ends the list. Keys with
                        // PLU 0 or below are dropped as unassigned.
                        if (ScaleInfo.Substring(0, ScaleInfo.IndexOf("\t")) == "SCP")
                        {
                            break;
                        }
                        // Page and key are kept apart and are not combined back into the single
                        // HotKey number that SendKeys takes.
                        key.PageNo = Convert.ToInt32(ScaleInfo.Substring(0, ScaleInfo.IndexOf("\t")));
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                        key.KeyNo = Convert.ToInt32(ScaleInfo.Substring(0, ScaleInfo.IndexOf("\t")));
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                        key.PluNo = Convert.ToInt32(ScaleInfo.Substring(0, ScaleInfo.IndexOf("\t")));
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                        if (key.PluNo > 0)
                        {
                            key.Result = 0;
                            keyList.Add(key);
                        }
                    }
                    return keyList;
                }
                else
                {
                    HotKeyItem key = new HotKeyItem();
                    // Unlike GetPLU, a reply without the section header gives Result 8 here, not
                    // 2.
                    key.Result = 8;
                    keyList.Add(key);
                    return keyList;
                }
            }
            catch (Exception ex)
            {
                CreateErrorLog.InsertErrorLog("GetHotKey", IP.ToString(), ex.Message);
                HotKeyItem key = new HotKeyItem();
                key.Result = 3;
                keyList.Add(key);
                return keyList;
            }
            finally
            {
                TransactionDone = true;
            }
        }
        /// <summary>
        /// Reads the TMS block into one SpecItem for each setting. Failures are marked by an item
        /// whose Result is 4 busy, 1 not connected, 5 empty reply, 8 no "TMS\t" past index 2, or 3
        /// on an exception. ConnectToScale calls it to learn spec 50.
        /// </summary>
        public List<SpecItem> GetSpec()
        {
            List<SpecItem> specList = new List<SpecItem>();
            if (!TransactionDone)
            {
                SpecItem spec = new SpecItem();
                spec.Result = 4;
                specList.Add(spec);
                return specList;
            }
            if (!ScaleConnected)
            {
                SpecItem spec = new SpecItem();
                spec.Result = 1;
                specList.Add(spec);
                return specList;
            }
            TransactionDone = false;
            try
            {
                string ScaleInfo = string.Empty;
                TcpClient.ReceiveTimeout = NormalTimeOut;
                TcpClient.SendTimeout = NormalTimeOut;
                SendNotify("دریافت تنظیمات", 3);
                ScaleInfo = TCPConnectionGetScaleData("UPL\tTMS\t\r\n", "END\tTMS\t\r\n");
                if (ScaleInfo == "")
                {
                    SpecItem spec = new SpecItem();
                    spec.Result = 5;
                    specList.Add(spec);
                    return specList;
                }

                if (ScaleInfo.IndexOf("TMS\t") > 2)
                {
                    ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\r\n") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\r\n") - 1);
                    ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\r\n") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\r\n") - 1);
                    while (ScaleInfo.IndexOf("TMS\t") > 0)
                    {
                        SpecItem spec = new SpecItem();
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                        // The END TMS line's second field is "TMS", which ends the list.
                        if (ScaleInfo.Substring(0, ScaleInfo.IndexOf("\t")) == "TMS")
                        {
                            break;
                        }
                        spec.SpecNo = Convert.ToInt32(ScaleInfo.Substring(0, ScaleInfo.IndexOf("\t")));
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                        // Values are whole numbers. A non-numeric value throws, and the catch
                        // returns the items read so far plus one item with Result 3.
                        spec.SpecValue = Convert.ToInt32(ScaleInfo.Substring(0, ScaleInfo.IndexOf("\t")));
                        ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                        // The description is looked up locally by spec number and is not read from
                        // the scale.
                        spec.SpecDesc = spec.GetSpecDesc(spec.SpecNo);
                        spec.Result = 0;
                        specList.Add(spec);
                    }
                    return specList;
                }
                else
                {
                    SpecItem spec = new SpecItem();
                    spec.Result = 8;
                    specList.Add(spec);
                    return specList;
                }
            }
            catch (Exception ex)
            {
                CreateErrorLog.InsertErrorLog("GetSpec", IP.ToString(), ex.Message);
                SpecItem spec = new SpecItem();
                spec.Result = 3;
                specList.Add(spec);
                return specList;
            }
            finally
            {
                TransactionDone = true;
            }
        }
        /// <summary>
        /// Reads the TMT block into one TextSettingItem. Result is 4 busy, 1 not connected, 5 empty
        /// reply, 8 no "TMT\t" past index 2, 3 on an exception, and 0 once all ten texts are read.
        /// </summary>
        public TextSettingItem GetText()
        {
            TextSettingItem text = new TextSettingItem();
            if (!TransactionDone)
            {
                text.Result = 4;
                return text;
            }
            if (!ScaleConnected)
            {
                text.Result = 1;
                return text;
            }
            TransactionDone = false;
            try
            {
                string ScaleInfo = string.Empty;
                TcpClient.ReceiveTimeout = NormalTimeOut;
                TcpClient.SendTimeout = NormalTimeOut;
                SendNotify("دریافت متن ها", 3);
                ScaleInfo = TCPConnectionGetScaleData("UPL\tTMT\t\r\n", "END\tTMT\t\r\n");
                if (ScaleInfo == "")
                {
                    text.Result = 5;
                    return text;
                }

                // The TMT reply is read positionally: line 0 store name, line 1 device name, lines
                // 2 and 3 skipped, and lines 4 to 11 as Text1 to Text8. A missing line shifts
                // every later field.
                if (ScaleInfo.IndexOf("TMT\t") > 2)
                {
                    ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\r\n") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\r\n") - 1);
                    ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\r\n") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\r\n") - 1);
                    // Two tab cuts pass the "TMT" tag and the line index, so the value starts the
                    // remaining text. A value containing a tab is cut short at that tab.
                    ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                    ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                    text.StorName = ScaleInfo.Substring(0, ScaleInfo.IndexOf("\t"));
                    // Each later group is one line cut and two tab cuts, followed by the value up
                    // to the next tab.
                    ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\r\n") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\r\n") - 1);
                    ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                    ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                    text.DeviceName = ScaleInfo.Substring(0, ScaleInfo.IndexOf("\t"));
                    ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\r\n") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\r\n") - 1);
                    ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                    ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                    ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\r\n") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\r\n") - 1);
                    ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                    ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                    ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\r\n") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\r\n") - 1);
                    ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                    ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                    text.Text1 = ScaleInfo.Substring(0, ScaleInfo.IndexOf("\t"));
                    ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\r\n") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\r\n") - 1);
                    ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                    ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                    text.Text2 = ScaleInfo.Substring(0, ScaleInfo.IndexOf("\t"));
                    ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\r\n") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\r\n") - 1);
                    ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                    ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                    text.Text3 = ScaleInfo.Substring(0, ScaleInfo.IndexOf("\t"));
                    ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\r\n") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\r\n") - 1);
                    ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                    ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                    text.Text4 = ScaleInfo.Substring(0, ScaleInfo.IndexOf("\t"));
                    ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\r\n") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\r\n") - 1);
                    ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                    ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                    text.Text5 = ScaleInfo.Substring(0, ScaleInfo.IndexOf("\t"));
                    ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\r\n") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\r\n") - 1);
                    ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                    ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                    text.Text6 = ScaleInfo.Substring(0, ScaleInfo.IndexOf("\t"));
                    ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\r\n") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\r\n") - 1);
                    ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                    ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                    text.Text7 = ScaleInfo.Substring(0, ScaleInfo.IndexOf("\t"));
                    ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\r\n") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\r\n") - 1);
                    ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                    ScaleInfo = ScaleInfo.Substring(ScaleInfo.IndexOf("\t") + 1, ScaleInfo.Length - ScaleInfo.IndexOf("\t") - 1);
                    text.Text8 = ScaleInfo.Substring(0, ScaleInfo.IndexOf("\t"));
                    text.Result = 0;
                    return text;
                }
                else
                {
                    text.Result = 8;
                    return text;
                }
            }
            catch (Exception ex)
            {
                CreateErrorLog.InsertErrorLog("GetText", IP.ToString(), ex.Message);
                // On an exception, the texts read before the failure stay filled in the returned
                // item.
                text.Result = 3;
                return text;
            }
            finally
            {
                TransactionDone = true;
            }
        }
        /// <summary>
        /// Spec 281 is set to 1 to lock and 0 to unlock, using SendSpec. The result of SendSpec is
        /// ignored, so this returns 0 once the request has been built.
        /// </summary>
        public int LockScale(bool Lock)
        {
            if (!TransactionDone)
            {
                return 4;
            }
            if (!ScaleConnected)
            {
                return 1;
            }
            TransactionDone = false;
            try
            {
                List<SpecItem> list = new List<SpecItem>();
                SpecItem item = new SpecItem();
                // Spec 281 is the setting that SendMessage sets to 8 and unlock resets to 0, so a
                // message timer that ends later also unlocks a locked scale.
                if (Lock)
                {
                    item.SpecNo = 281;
                    item.SpecValue = 1;
                }
                else
                {
                    item.SpecNo = 281;
                    item.SpecValue = 0;
                }
                list.Add(item);
                // The flag is released so the nested SendSpec can run; the finally sets it true
                // again.
                TransactionDone = true;
                SendSpec(list);
                return 0;
            }
            catch (Exception ex)
            {
                CreateErrorLog.InsertErrorLog("LockScale", IP.ToString(), ex.Message);
                return 3;
            }
            finally
            {
                TransactionDone = true;
            }
        }

        /// <summary>
        /// Writes the message to TMT line 4, sets spec 281 to 8, and starts a thread that sets spec
        /// 281 back to 0 after the given number of seconds. The text on line 4 is left in place.
        /// </summary>
        public int SendMessage(string message, int duration)
        {
            if (!TransactionDone)
            {
                return 4;
            }
            if (!ScaleConnected)
            {
                return 1;
            }
            TransactionDone = false;
            try
            {
                List<SpecItem> list = new List<SpecItem>();
                SpecItem item = new SpecItem();
                item.SpecNo = 281;
                item.SpecValue = 8;

                list.Add(item);
                TransactionDone = true;
                SetMessage(message);
                SendSpec(list);
                // The restore runs regardless of later calls. Another SendMessage or LockScale in
                // the meantime is overridden when this timer fires.
                Thread tn = new Thread(() => { unlock(duration); });
                // The restore thread is a foreground thread, so it keeps the process running for
                // the whole duration.
                tn.Start();
                return 0;
            }
            catch (Exception ex)
            {
                CreateErrorLog.InsertErrorLog("SendMessage", IP.ToString(), ex.Message);
                return 3;
            }
            finally
            {
                TransactionDone = true;
            }
        }

        /// <summary>
        /// It sends without checking or taking TransactionDone, and releases the flag when it
        /// finishes. Callers therefore have the flag free before calling it.
        /// </summary>
        internal void SetMessage(string message)
        {
            string strsend = "";
            try
            {
                // For example, "Hello" gives
                // "\r\nDWL\tTMT\t\r\nTMT\t4\tHello\t\r\nEND\tTMT\t\r\n".
                strsend = "\r\nDWL\tTMT\t\r\n" + "TMT\t4\t" + message + "\t\r\n" + "END\tTMT\t\r\n";
            }
            catch (Exception ex)
            {
                CreateErrorLog.InsertErrorLog("SetMessage Data", IP.ToString(), ex.Message);
                TransactionDone = true;
            }
            try
            {
                TcpClient.ReceiveTimeout = NormalTimeOut;
                TcpClient.SendTimeout = NormalTimeOut;
                // The send code is dropped, so with a busy socket the message is not written and
                // nothing reports it.
                TCPConnectionSendData(strsend, 100);
            }
            catch (Exception ex)
            {
                CreateErrorLog.InsertErrorLog("SetMessage", IP.ToString(), ex.Message);
            }
            finally
            {
                TransactionDone = true;
            }
        }

        /// <summary>
        /// It sets TransactionDone true itself before SendSpec, so the restore can take over the
        /// flag even if another call is running.
        /// </summary>
        internal void unlock(int duration)
        {

            try
            {
                // duration is in seconds. A negative value makes Thread.Sleep throw, and the catch
                // logs it without resetting spec 281.
                Thread.Sleep(duration * 1000);
                List<SpecItem> list = new List<SpecItem>();
                SpecItem item = new SpecItem();
                item.SpecNo = 281;
                item.SpecValue = 0;

                list.Add(item);
                TransactionDone = true;
                SendSpec(list);
            }
            catch (Exception ex)
            {
                CreateErrorLog.InsertErrorLog("UnLockScale", IP.ToString(), ex.Message);
            }
        }

        /// <summary>
        /// Shows a notice by setting spec 192 to 9 and TMT line 5 to the text. A background thread
        /// clears it after the given number of seconds. It uses TCPConnectionSendData directly and
        /// ignores TransactionDone, so it can run inside any public call that holds the flag.
        /// </summary>
        internal int SendNotify(string message, int duration)
        {
            string strsend = "";
            try
            {
                strsend = "\r\nDWL\tTMS\t\r\n";

                strsend = strsend + "TMS\t192\t9\t\r\n";
                strsend = strsend + "END\tTMS\t\r\n";
                strsend = strsend + "DWL\tTMT\t\r\nTMT\t5\t" + message + "\t\r\n" + "END\tTMT\t\r\n";
                TcpClient.ReceiveTimeout = NormalTimeOut;
                TcpClient.SendTimeout = NormalTimeOut;
                // The 500 ms pause runs before the caller's own exchange, so every call that shows
                // a notice starts at least half a second later.
                int result = TCPConnectionSendData(strsend, 500);
                // A new clearing thread starts whatever this send returned. For example, a 3 s
                // notice sent at time 0 is cleared from about 3.5 s onward.
                Thread tn = new Thread(() => { unlocknotify(duration); });
                tn.Start();
                return result;
            }
            catch (Exception ex)
            {
                CreateErrorLog.InsertErrorLog("SendNotify", IP.ToString(), ex.Message);
                return 3;
            }
        }

        internal void unlocknotify(int duration)
        {
            string strsend = "";
            // When network info display is on, the notice is followed by the network info screen
            // instead of being cleared.
            if (shownetworkinfo)
            {
                Thread.Sleep(duration * 1000);
                // DisplayNetworkInfo makes one send attempt, with no retry on the busy code.
                DisplayNetworkInfo("IP : " + IP + " Type : " + NetworkType);
            }
            else
            {
                try
                {
                    Thread.Sleep(duration * 1000);
                    strsend = "\r\nDWL\tTMS\t\r\n";
                    strsend = strsend + "TMS\t192\t0\t\r\n";
                    strsend = strsend + "END\tTMS\t\r\n";
                    strsend = strsend + "DWL\tTMT\t\r\nTMT\t5\t" + "" + "\t\r\n" + "END\tTMT\t\r\n";
                    TcpClient.ReceiveTimeout = NormalTimeOut;
                    TcpClient.SendTimeout = NormalTimeOut;
                    int result = TCPConnectionSendData(strsend, 500);
                    // The clear is resent every second while another exchange holds the socket;
                    // a closed or failed connection ends it.
                    while (result == 4)
                    {
                        Thread.Sleep(1000);
                        strsend = "\r\nDWL\tTMS\t\r\n";
                        strsend = strsend + "TMS\t192\t0\t\r\n";
                        strsend = strsend + "END\tTMS\t\r\n";
                        strsend = strsend + "DWL\tTMT\t\r\nTMT\t5\t" + "" + "\t\r\n" + "END\tTMT\t\r\n";
                        TcpClient.ReceiveTimeout = NormalTimeOut;
                        TcpClient.SendTimeout = NormalTimeOut;
                        result = TCPConnectionSendData(strsend, 500);
                    }
                }
                catch (Exception ex)
                {
                    CreateErrorLog.InsertErrorLog("unlocknotify", IP.ToString(), ex.Message);
                }
            }
        }

        /// <summary>
        /// Returns 4 busy, 1 not connected, or 0 once a thread is started. Turning it on shows "IP
        /// : … Type : …" using spec 192 set to 10 and TMT line 6. Turning it off sets spec 192 to 0
        /// and empties line 6. The flag also controls what unlocknotify shows after each notice.
        /// </summary>
        public int ShowNetworkInfo(bool Enable)
        {
            try
            {
                if (!TransactionDone)
                {
                    return 4;
                }
                if (!ScaleConnected)
                {
                    return 1;
                }
                // The flag is held only while the thread is started. The display update itself
                // runs later on that thread, outside the flag.
                TransactionDone = false;
                if (Enable)
                {
                    shownetworkinfo = true;
                    // The message is built when the thread runs, from IP and NetworkType at that
                    // moment. A NetworkType that is still null adds nothing after "Type : ".
                    Thread tn = new Thread(() => { DisplayNetworkInfo("IP : " + IP + " Type : " + NetworkType); });
                    tn.Start();
                }
                else
                {
                    shownetworkinfo = false;
                    Thread tn = new Thread(() => { DisplayDefaultMessage(); });
                    tn.Start();
                }
                TransactionDone = true;
                return 0;
            }
            catch (Exception ex)
            {
                CreateErrorLog.InsertErrorLog("Show Network Info", IP.ToString(), ex.Message);
                return 3;
            }
        }

        internal void DisplayNetworkInfo(string message)
        {
            string strsend = "";
            try
            {

                strsend = "\r\nDWL\tTMS\t\r\n";
                strsend = strsend + "TMS\t192\t10\t\r\n";
                strsend = strsend + "END\tTMS\t\r\n";
                strsend = strsend + "DWL\tTMT\t\r\nTMT\t6\t" + message + "\t\r\n" + "END\tTMT\t\r\n";
                TcpClient.ReceiveTimeout = NormalTimeOut;
                TcpClient.SendTimeout = NormalTimeOut;
                TCPConnectionSendData(strsend, 500);
            }
            catch (Exception ex)
            {
                CreateErrorLog.InsertErrorLog("DisplayNetworkInfo", IP.ToString(), ex.Message);
            }
        }

        internal void DisplayDefaultMessage()
        {
            string strsend = "";
            try
            {
                strsend = "\r\nDWL\tTMS\t\r\n";
                strsend = strsend + "TMS\t192\t0\t\r\n";
                strsend = strsend + "END\tTMS\t\r\n";
                strsend = strsend + "DWL\tTMT\t\r\nTMT\t6\t" + "" + "\t\r\n" + "END\tTMT\t\r\n";
                TcpClient.ReceiveTimeout = NormalTimeOut;
                TcpClient.SendTimeout = NormalTimeOut;
                int result = TCPConnectionSendData(strsend, 500);
                // Like unlocknotify, the reset is retried every second while the socket is busy.
                while (result == 4)
                {
                    Thread.Sleep(1000);
                    strsend = "\r\nDWL\tTMS\t\r\n";
                    strsend = strsend + "TMS\t192\t0\t\r\n";
                    strsend = strsend + "END\tTMS\t\r\n";
                    strsend = strsend + "DWL\tTMT\t\r\nTMT\t6\t" + "" + "\t\r\n" + "END\tTMT\t\r\n";
                    TcpClient.ReceiveTimeout = NormalTimeOut;
                    TcpClient.SendTimeout = NormalTimeOut;
                    result = TCPConnectionSendData(strsend, 500);
                }
            }
            catch (Exception ex)
            {
                CreateErrorLog.InsertErrorLog("DisplayDefaultMessage", IP.ToString(), ex.Message);
            }
        }

        public int SetPaperType(PaperType Paper)
        {
            if (!TransactionDone)
            {
                return 4;
            }
            if (!ScaleConnected)
            {
                return 1;
            }
            TransactionDone = false;
            try
            {
                List<SpecItem> list = new List<SpecItem>();
                SpecItem item1 = new SpecItem();
                SpecItem item2 = new SpecItem();
                // Label paper sets spec 21 to 1 and spec 246 to 0; any other paper type sets the
                // reverse.
                if (Paper == PaperType.Label)
                {
                    item1.SpecNo = 21;
                    item1.SpecValue = 1;
                    item2.SpecNo = 246;
                    item2.SpecValue = 0;

                }
                else
                {
                    item1.SpecNo = 21;
                    item1.SpecValue = 0;
                    item2.SpecNo = 246;
                    item2.SpecValue = 1;
                }
                list.Add(item1);
                list.Add(item2);
                TransactionDone = true;
                SendSpec(list);
                // 0 means the spec list was handed to SendSpec. Its send code is not checked.
                return 0;
            }
            catch (Exception ex)
            {
                CreateErrorLog.InsertErrorLog("SetPaperType", IP.ToString(), ex.Message);
                return 3;
            }
            finally
            {
                TransactionDone = true;
            }
        }

        /// <summary>
        /// The text is sent unchanged after a notice, so it must already be a complete protocol
        /// command. The return is the TCPConnectionSendData code.
        /// </summary>
        public int SendData(string data)
        {
            if (!TransactionDone)
            {
                return 4;
            }
            if (!ScaleConnected)
            {
                return 1;
            }
            TransactionDone = false;
            try
            {
                TcpClient.ReceiveTimeout = NormalTimeOut;
                TcpClient.SendTimeout = NormalTimeOut;
                // The notice goes first with its own 500 ms pause, then the data with another 500
                // ms, so the call takes at least a second.
                SendNotify("ارسال فایل", 3);
                return TCPConnectionSendData(data, 500);
            }
            catch (Exception ex)
            {
                CreateErrorLog.InsertErrorLog("SendData", IP.ToString(), ex.Message);
                return 3;
            }
            finally
            {
                TransactionDone = true;
            }
        }
    }
}
