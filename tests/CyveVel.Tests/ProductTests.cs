/*
 * Checks the scale connector's product and hot-key calls against the simulated scale of the
 * ProductScale fixture. Most calls go through fx.Do, which waits for the previous call's notices
 * to clear and retries a busy reply of 4. Results are checked two ways: by reading back through
 * the connector, and by looking up the simulator's memory file with fx.Record.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;

namespace CyveVel.Tests
{
    public class ProductTests : IClassFixture<ProductScale>
    {
        /// <summary>
        /// One fixture, with one simulated scale and connector, serves every test of the class, so
        /// the scale's product memory carries over between tests.
        /// </summary>
        readonly ProductScale fx;

        public ProductTests(ProductScale fx)
        {
            this.fx = fx;
        }

        /// <summary>
        /// Every field is derived from the number so a read back can be matched. For item 10 that
        /// gives code C10, barcode 10, price 10000 and cost 9000.
        /// </summary>
        static KeyItem Item(int no, double tare, double tax)
        {
            return new KeyItem
            {
                PluNo = no, ItemCode = "C" + no, IndexBarcode = no.ToString(), PluUnit = (PluUnitType)1, UnitPrice = 1000 * no,
                PluCost = 900 * no, Tare = tare, PrintFormat = 1, BarFormat = 2, BarFlags = 21, PluName = "کالا " + no, Text1 = "t" + no,
                SaleDatePrint = PrintorNotType.Print, ShelfDate = 5, TaxRate = tax, PluMode = PluMode.Tare
            };
        }

        [Fact]
        public void SendReadDeleteProducts()
        {
            // The CLR entry for number 3 travels in the same send as the two downloads. The read
            // back below expects no product 3.
            List<PluItems> items = new List<PluItems> { Item(10, 0.25, 0.09), Item(11, 0, 0), new PluItems { PluNo = 3, SendType = SendType.CLR } };
            Assert.Equal(0, fx.Do(s => s.SendPLU(items)));
            List<PluItems> read = fx.Do(s => s.GetPLU());
            Assert.All(read, p => Assert.Equal(0, p.Result));
            Assert.DoesNotContain(read, p => p.PluNo == 3);
            PluItems product10 = read.Single(p => p.PluNo == 10);
            Assert.Equal(new object[] { "C10", "10", 10000, 9000, 0.25, 1, 2, 21, "کالا 10", "t10", "", PrintorNotType.Print, 5 },
                new object[] { product10.ItemCode, product10.IndexBarcode, product10.UnitPrice, product10.PluCost, product10.Tare, product10.PrintFormat, product10.BarFormat,
                    product10.BarFlags, product10.PluName, product10.Text1, product10.Text2, product10.SaleDatePrint, product10.ShelfDate });
            // The tax comes back as the percentage sent; the untaxed item after it keeps nontax flag 0 (field 57).
            Assert.Equal(9, product10.TaxRate);
            Assert.Equal(0, read.Single(p => p.PluNo == 11).TaxRate);
            Assert.Equal("0", fx.Record("PLU", "11").Split('\t')[57]);

            // After deleting all products, GetPLU must return an empty list.
            Assert.Equal(0, fx.Do(s => s.DeleteAllPlu()));
            Assert.Empty(fx.Do(s => s.GetPLU()));
        }

        [Fact]
        public void SendKeysAndHotKeys()
        {
            List<KeyItem> keys = Enumerable.Range(20, 10).Select(n => Item(n, 0, 0)).ToList();
            // Items 20 to 28 get keys 1 to 9 and item 29 gets key 70. The read back below expects
            // key 1 as page 0, key 1, and key 70 as page 1, key 7.
            keys.ForEach(k => k.HotKey = k.PluNo == 29 ? 70 : k.PluNo - 19);
            Assert.Equal(0, fx.Do(s => s.SendKeys(keys, HotKeyType.WithPole)));
            List<HotKeyItem> read = fx.Do(s => s.GetHotKey());
            // Product 29 must be stored too, not only its key.
            Assert.NotNull(fx.Record("PLU", "29"));
            Assert.Contains(read, k => k.PageNo == 0 && k.KeyNo == 1 && k.PluNo == 20);
            Assert.Contains(read, k => k.PageNo == 1 && k.KeyNo == 7 && k.PluNo == 29);

            Assert.Equal(0, fx.Do(s => s.SendHotKey(new List<HotKeyItem> { new HotKeyItem { PageNo = 2, KeyNo = 4, PluNo = 1 } })));
            Assert.Contains(fx.Do(s => s.GetHotKey()), k => k.PageNo == 2 && k.KeyNo == 4 && k.PluNo == 1);
        }

        [Fact]
        public void CallsWhileBusyReturn4()
        {
            // Forty products give a send long enough for the calls below to land while it is still
            // running.
            List<PluItems> many = Enumerable.Range(100, 40).Select(n => (PluItems)Item(n, 0, 0)).ToList();
            int sent = -1;
            // This test calls the connector directly, skipping Do and its retry on 4, so it waits
            // here for earlier notices to clear.
            Thread.Sleep(4000);
            // The send runs on its own thread, and the main thread probes the same connector one
            // second later.
            Thread send = new Thread(() => sent = fx.Scale.SendPLU(many));
            send.Start();
            Thread.Sleep(1000);
            // While the send holds the connector, the status check, the read and the raw send each
            // get 4. GetPLU reports it in the Result of its first item.
            Assert.Equal(4, fx.Scale.CheckStatus());
            Assert.Equal(4, fx.Scale.GetPLU()[0].Result);
            Assert.Equal(4, fx.Scale.SendData("x"));
            send.Join();
            Assert.Equal(0, sent);
            // Product 139, the last of the forty, must have arrived, so the refused calls did not
            // break the send.
            Assert.NotNull(fx.Record("PLU", "139"));
        }
    }
}
