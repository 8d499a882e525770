/*
 * xUnit tests that drive a ScaleConnector against fake scales over loopback TCP and check the
 * numeric result codes and events it returns. Two tests use a ScaleFixture, and each binds its own
 * address and port. FaultyScales starts misbehaving scales with the local Scale helper, which
 * answers from a background thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace CyveVel.Tests
{
    public class ConnectTests
    {
        [Fact]
        public void ConnectStatusDetailsDisconnect()
        {
            using (ScaleFixture fx = new ScaleFixture("127.0.0.21", 5021, false))
            {
                ScaleConnector scale = fx.Scale;
                // Before connecting, guarded calls answer 1 and the status check 5 (no socket yet).
                Assert.Equal(1, scale.GetPLU()[0].Result);
                Assert.Equal(1, scale.SendData("x"));
                Assert.Equal(5, scale.CheckStatus());
                // No fixture listens on port 5999, so this connector's connect attempt is expected
                // to fail with 5.
                Assert.Equal(5, new ScaleConnector("127.0.0.21", 5999, 0, false, false).ConnectToScale().Result);

                ScaleDetail detail = scale.ConnectToScale();
                Assert.Equal(0, detail.Result);
                Assert.Equal("فروشگاه نمونه", detail.StoreName);
                Assert.Equal("ترازو یک", detail.Name);
                Assert.Equal(1, detail.ID);
                Assert.Equal("V3.01", detail.Version);
                Assert.Equal("00:1A:2B:3C:4D:02", detail.Mac);
                Assert.Equal("LAN", scale.NetworkType);
                // Connecting a connector that is already connected is expected to answer 7 rather
                // than 0.
                Assert.Equal(7, scale.ConnectToScale().Result);

                Assert.Equal(0, fx.Do(s => s.CheckStatus()));
                ScaleDetail again = fx.Do(s => s.GetScaleDetail());
                Assert.Equal(0, again.Result);
                Assert.Equal(detail.Name, again.Name);

                int events = 0;
                // Counts every DeviceDisconected raise, so the test can check that each disconnect
                // fires exactly once.
                scale.DeviceDisconected += (o, e) => events++;
                Assert.Equal(0, fx.Do(s => s.DisconnectFromScale()));
                Assert.Equal(1, events);
                // Once disconnected, detail requests fall back to 1, as they did before the first
                // connect.
                Assert.Equal(1, scale.GetScaleDetail().Result);
                // After a reconnect and a second disconnect no earlier monitor disconnects again.
                Assert.Equal(0, scale.ConnectToScale().Result);
                Assert.Equal(0, fx.Do(s => s.DisconnectFromScale()));
                // The 11-second wait gives any monitor left from the first connection time to
                // fire; the count must then be 2, one per explicit disconnect.
                Thread.Sleep(11000);
                Assert.Equal(2, events);
            }
        }

        /// <summary>
        /// A scale that answers "UPL\t<section>" with reply(section) (null: nothing) and closes its
        /// side after a reply without END. closed is set when the connector closes the connection.
        /// </summary>
        static TcpListener Scale(int port, Func<string, string> reply, ManualResetEvent closed)
        {
            TcpListener listener = new TcpListener(IPAddress.Parse("127.0.0.25"), port);
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    // Serves one client at a time until Stop makes AcceptTcpClient throw, which
                    // the catch below absorbs.
                    while (true)
                        using (TcpClient client = listener.AcceptTcpClient())
                        {
                            StreamReader reader = new StreamReader(client.GetStream());
                            for (string line; (line = reader.ReadLine()) != null; )
                            {
                                // Only lines starting with UPL get an answer, keyed by the second
                                // tab field: "UPL\tINF" calls reply("INF").
                                string text = line.StartsWith("UPL") ? reply(line.Split('\t')[1]) : null;
                                if (text == null)
                                    continue;
                                byte[] bytes = Encoding.UTF8.GetBytes(text);
                                client.GetStream().Write(bytes, 0, bytes.Length);
                                // A reply without an END record half-closes the socket, so the
                                // connector sees end of stream in the middle of a reply.
                                if (!text.Contains("END"))
                                    client.Client.Shutdown(SocketShutdown.Send);
                            }
                            // ReadLine returned null, meaning the connector closed its side.
                            closed.Set();
                        }
                }
                catch (Exception)
                {
                    // listener stopped
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        [Fact]
        public void FaultyScales()
        {
            // inf ends just before the scale number field and tail completes the record. Putting
            // nothing, "X" or "1" between them gives a cut, a non-numeric or a valid reply.
            string inf = "\r\nDWL\tINF\t\r\nINF\tS\tN\t", tail = "\tV3.01\t\r\nINM\tM\t\r\nEND\tINF\t\r\n";
            ManualResetEvent closed = new ManualResetEvent(false);
            // A reply cut off by the scale closing: connecting ends with 5 and closes the connection.
            TcpListener cut = Scale(5025, x => x == "INF" ? inf : null, closed);
            Task<ScaleDetail> connect = Task.Run(() => new ScaleConnector("127.0.0.25", 5025, 0, false, false).ConnectToScale());
            // The 5-second wait keeps the test from blocking if the connector never gives up on
            // the partial reply.
            Assert.True(connect.Wait(5000));
            Assert.Equal(5, connect.Result.Result);
            Assert.True(closed.WaitOne(5000));
            cut.Stop();

            // A scale number that is not a number: connecting fails, and can be tried again.
            TcpListener bad = Scale(5026, x => x == "INF" ? inf + "X" + tail : null, closed);
            ScaleConnector scale = new ScaleConnector("127.0.0.25", 5026, 0, false, false);
            Assert.Equal(5, scale.ConnectToScale().Result);
            // A second attempt also gives 5, not 7, so the failed attempt left no connection
            // behind.
            Assert.Equal(5, scale.ConnectToScale().Result);
            bad.Stop();

            // A scale that stops answering the status probe is disconnected by the monitor.
            TcpListener hung = Scale(5027, x => x == "INF" ? inf + "1" + tail : x == "TMS" ? "\r\nDWL\tTMS\t\r\nTMS\t50\t0\t\r\nEND\tTMS\t\r\n" : null, closed);
            scale = new ScaleConnector("127.0.0.25", 5027, 0, false, false);
            ManualResetEvent lost = new ManualResetEvent(false);
            scale.DeviceDisconected += (o, e) => lost.Set();
            Assert.Equal(0, scale.ConnectToScale().Result);
            // Allows up to 25 seconds for the monitor to raise DeviceDisconected.
            Assert.True(lost.WaitOne(25000));
            hung.Stop();
        }

        [Fact]
        public void SalesPollingDownloadDelete()
        {
            using (ScaleFixture fx = new ScaleFixture("127.0.0.22", 5022, true))
            {
                List<InvoiceHeader> got = null;
                ManualResetEvent received = new ManualResetEvent(false);
                // Keeps the polled list and signals the waiting test thread.
                fx.Scale.InvoiceReceived += (o, e) => { got = e.NewInvoice; received.Set(); };
                Assert.Equal(0, fx.Do(s => s.StartGetInvoice()));
                Assert.True(received.WaitOne(10000));
                // Polling stops before the asserts so no later raise replaces got.
                fx.Scale.StopGetInvoice();
                Assert.Equal(new[] { 1, 2 }, got.Select(h => h.FID));
                InvoiceHeader first = got[0];
                // The date is expected without zero padding in month or day.
                Assert.Equal("2024-3-5 10:15:30", first.DateTime);
                Assert.Equal(1, first.DeviceNo);
                Assert.Equal("127.0.0.22", first.DeviceIP);
                InvoiceDetails apple = first.Details.Single();
                Assert.Equal("سیب", apple.PLUName);
                Assert.Equal(1.25m, apple.Amount);
                Assert.Equal(150000m, apple.TotalPrice);
                // The worked numbers agree: 1.25 × 120000 = 150000, the total above.
                Assert.Equal(120000m, apple.UnitPrice);
                Assert.Equal(4050m, got[1].Details[1].Tax);

                List<InvoiceHeader> all = fx.Do(s => s.GetScaleInvoice());
                Assert.Equal(new[] { 1, 2 }, all.Select(h => h.FID));
                Assert.All(all, h => Assert.Equal(0, h.Result));
                // Deleting invoice 1 leaves only FID 2 on the next download.
                Assert.Equal(0, fx.Scale.DeleteInvoice(1));
                Assert.Equal(new[] { 2 }, fx.Do(s => s.GetScaleInvoice()).Select(h => h.FID));
                Assert.Equal(0, fx.Scale.DeleteInvoice(2));
                // With no sales the reply holds no REE record, reported as 2.
                Assert.Equal(2, fx.Do(s => s.GetScaleInvoice()).Single().Result);
            }
        }
    }
}
