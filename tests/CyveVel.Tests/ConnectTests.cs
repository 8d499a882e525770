using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;

namespace CyveVel.Tests
{
    public class ConnectTests
    {
        [Fact]
        public void C1_ConnectStatusDetailsDisconnect()
        {
            using (ScaleFixture fx = new ScaleFixture("127.0.0.21", 5021, false))
            {
                ScaleConnector scale = fx.Scale;
                // Before connecting, guarded calls answer 1 and the status check 5 (no socket yet).
                Assert.Equal(1, scale.GetPLU()[0].Result);
                Assert.Equal(1, scale.SendData("x"));
                Assert.Equal(5, scale.CheckStatus());
                Assert.Equal(5, new ScaleConnector("127.0.0.21", 5999, 0, false, false).ConnectToScale().Result);

                ScaleDetail detail = scale.ConnectToScale();
                Assert.Equal(0, detail.Result);
                Assert.Equal("فروشگاه نمونه", detail.StoreName);
                Assert.Equal("ترازو یک", detail.Name);
                Assert.Equal(1, detail.ID);
                Assert.Equal("V3.01", detail.Version);
                Assert.Equal("00:1A:2B:3C:4D:02", detail.Mac);
                Assert.Equal("LAN", scale.NetworkType);
                Assert.Equal(7, scale.ConnectToScale().Result);

                Assert.Equal(0, fx.Do(s => s.CheckStatus()));
                ScaleDetail again = fx.Do(s => s.GetScaleDetail());
                Assert.Equal(0, again.Result);
                Assert.Equal(detail.Name, again.Name);

                int events = 0;
                scale.DeviceDisconected += (o, e) => events++;
                Assert.Equal(0, fx.Do(s => s.DisconnectFromScale()));
                Assert.Equal(1, events);
                Assert.Equal(1, scale.GetScaleDetail().Result);
            }
        }

        [Fact]
        public void C2_SalesPollingDownloadDelete()
        {
            using (ScaleFixture fx = new ScaleFixture("127.0.0.22", 5022, true))
            {
                List<InvoiceHeader> got = null;
                ManualResetEvent received = new ManualResetEvent(false);
                fx.Scale.InvoiceReceived += (o, e) => { got = e.NewInvoice; received.Set(); };
                Assert.Equal(0, fx.Do(s => s.StartGetInvoice()));
                Assert.True(received.WaitOne(10000));
                fx.Scale.StopGetInvoice();
                Assert.Equal(new[] { 1, 2 }, got.Select(h => h.FID));
                InvoiceHeader first = got[0];
                Assert.Equal("2024-3-5 10:15:30", first.DateTime);
                Assert.Equal(1, first.DeviceNo);
                Assert.Equal("127.0.0.22", first.DeviceIP);
                InvoiceDetails apple = first.Details.Single();
                Assert.Equal("سیب", apple.PLUName);
                Assert.Equal(1.25m, apple.Amount);
                Assert.Equal(150000m, apple.TotalPrice);
                Assert.Equal(120000m, apple.UnitPrice);
                Assert.Equal(4050m, got[1].Details[1].Tax);

                List<InvoiceHeader> all = fx.Do(s => s.GetScaleInvoice());
                Assert.Equal(new[] { 1, 2 }, all.Select(h => h.FID));
                Assert.All(all, h => Assert.Equal(0, h.Result));
                Assert.Equal(0, fx.Scale.DeleteInvoice(1));
                Assert.Equal(new[] { 2 }, fx.Do(s => s.GetScaleInvoice()).Select(h => h.FID));
                Assert.Equal(0, fx.Scale.DeleteInvoice(2));
                // With no sales the reply holds no REE record, reported as 2.
                Assert.Equal(2, fx.Do(s => s.GetScaleInvoice()).Single().Result);
            }
        }
    }
}
