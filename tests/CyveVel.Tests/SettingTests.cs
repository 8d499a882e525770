/*
 * Checks the connector's setting calls against the SettingScale fixture's simulated scale:
 * parameters, salesmen, texts, label and barcode layouts, clock, device data, display lock and
 * messages, network info, paper and raw data. Each call runs through fx.Do. Most effects are
 * checked with fx.Has, which polls the simulator's memory file for up to five seconds for an exact
 * tab-separated record, because a write can land after the call returns. Parameters appear as TMS
 * records and texts as TMT records, each with a number and then a value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace CyveVel.Tests
{
    public class SettingTests : IClassFixture<SettingScale>
    {
        /// <summary>
        /// Shared by every test of the class, so settings written by one test stay in the scale for
        /// the next.
        /// </summary>
        readonly SettingScale fx;

        public SettingTests(SettingScale fx)
        {
            this.fx = fx;
        }

        [Fact]
        public void SendReadParameters()
        {
            // Parameter 0 is set to 3 and parameter 300 to 7 in a single send.
            Assert.Equal(0, fx.Do(s => s.SendSpec(new List<SpecItem> { new SpecItem { SpecNo = 0, SpecValue = 3 }, new SpecItem { SpecNo = 300, SpecValue = 7 } })));
            List<SpecItem> specs = fx.Do(s => s.GetSpec());
            Assert.Equal(3, specs.Single(x => x.SpecNo == 0).SpecValue);
            // The sent item left SpecDesc unset, so this description must come from the read.
            Assert.Equal("فرمت چاپ ۱", specs.Single(x => x.SpecNo == 0).SpecDesc);
            Assert.Equal(7, specs.Single(x => x.SpecNo == 300).SpecValue);
            // A DefaultSpec item sends the factory values.
            Assert.Equal(0, fx.Do(s => s.SendSpec(new List<SpecItem> { new SpecItem { DefaultSpec = true } })));
            // After the factory values are sent, parameter 0 holds 0 again in place of the 3 sent
            // above.
            Assert.True(fx.Has("TMS\t0\t0"));
        }

        [Fact]
        public void SendAndDeleteSalesman()
        {
            SalesmanItem ali = new SalesmanItem { SendType = SendType.DWL, Number = 3, Name = "علی", Password = "123", PriceChangeHigh = 10, Code = "77" };
            Assert.Equal(0, fx.Do(s => s.SendSalesman(ali)));
            // The stored record holds number, name, password, a 0, the price change limit 10, a 1
            // and the code, in that order.
            Assert.True(fx.Has("SAL\t3\tعلی\t123\t0\t10\t1\t77"));
            // The same item, resent with CLR, removes the record. Has with false waits for the
            // record to disappear.
            ali.SendType = SendType.CLR;
            Assert.Equal(0, fx.Do(s => s.SendSalesman(ali)));
            Assert.True(fx.Has("SAL\t3\tعلی\t123\t0\t10\t1\t77", false));
        }

        [Fact]
        public void SendReadTexts()
        {
            TextSettingItem text = new TextSettingItem { StorName = "فروشگاه", DeviceName = "ترازو", Text1 = "متن یک", Text8 = "متن هشت" };
            Assert.Equal(0, fx.Do(s => s.SendTextSetting(text)));
            TextSettingItem read = fx.Do(s => s.GetText());
            Assert.Equal(new[] { "فروشگاه", "ترازو", "متن یک", "متن هشت" }, new[] { read.StorName, read.DeviceName, read.Text1, read.Text8 });
        }

        [Fact]
        public void LabelAndBarcodeLayouts()
        {
            Assert.Equal(0, fx.Do(s => s.SendPrintFormat(Model.LSG, PrintFormat.Label40x30, PrintFormat.Label60x40)));
            // Each chosen label gets a LAB record: 320 and 240 for the first, 480 and 320 for the
            // second. Parameters 0 and 5 are set to 1 and 2.
            Assert.True(new[] { "LAB\t1\t320\t240", "LAB\t2\t480\t320", "TMS\t0\t1", "TMS\t5\t2" }.All(l => fx.Has(l)));
            Assert.Equal(0, fx.Do(s => s.SendBarcodeFormat(BarcodeFormat.SumBarcode, BarcodeFormat.LannoBex)));
            // The two layouts are written as BAR 1 and BAR 4. The same call also sets parameters
            // 1, 6 and 2 and text 4.
            Assert.True(new[] { "BAR\t1\tFFCCCCCPPPPPX", "BAR\t4\tFFCCCCCWWWWWX", "TMS\t1\t1", "TMS\t6\t4", "TMS\t2\t25", "TMT\t4\t23" }.All(l => fx.Has(l)));
        }

        [Fact]
        public void ClockAndDeviceSettings()
        {
            Assert.Equal(0, fx.Do(s => s.SendDateTime(new DateTime(2024, 3, 5, 7, 8, 9))));
            // The year is stored as its last two digits, followed by month, day, hour, minute and
            // second.
            Assert.True(fx.Has("TIM\t24\t3\t5\t7\t8\t9"));
            Assert.Equal(0, fx.Do(s => s.SendSetting(new Setting { DeviceNumber = 7, StoreName = "فروشگاه دو", DeviceName = "ترازو هفت" })));
            // The device number goes into parameter 40, and the store and device names into texts
            // 0 and 1.
            Assert.True(new[] { "TMS\t40\t7", "TMT\t0\tفروشگاه دو", "TMT\t1\tترازو هفت" }.All(l => fx.Has(l)));
        }

        [Fact]
        public void DisplayAndPaper()
        {
            Assert.Equal(0, fx.Do(s => s.LockScale(true)));
            // Locking sets parameter 281 to 1.
            Assert.True(fx.Has("TMS\t281\t1"));
            // The message shows for 1 s, then the scale is unlocked again.
            Assert.Equal(0, fx.Do(s => s.SendMessage("سلام", 1)));
            // The message is written to text 4. Once its second has passed, parameter 281 is back
            // at 0.
            Assert.True(fx.Has("TMT\t4\tسلام") && fx.Has("TMS\t281\t0"));
            Assert.Equal(0, fx.Do(s => s.ShowNetworkInfo(true)));
            // Parameter 192 becomes 10, and text 6 gets a line with the scale's own address and
            // link type.
            Assert.True(fx.Has("TMS\t192\t10") && fx.Has("TMT\t6\tIP : 127.0.0.24 Type : LAN"));
            Assert.Equal(0, fx.Do(s => s.ShowNetworkInfo(false)));
            // Hiding the info sets 192 to 0 and empties text 6.
            Assert.True(fx.Has("TMS\t192\t0") && fx.Has("TMT\t6\t"));
            Assert.Equal(0, fx.Do(s => s.SetPaperType(PaperType.Continuous)));
            // Continuous paper sets parameter 21 to 0 and parameter 246 to 1.
            Assert.True(fx.Has("TMS\t21\t0") && fx.Has("TMS\t246\t1"));
        }

        [Fact]
        public void RawData()
        {
            // The raw string is a complete block: a DWL header for TMT, one record for text 9 and
            // an END line, each line ending in CR LF.
            Assert.Equal(0, fx.Do(s => s.SendData("\r\nDWL\tTMT\t\r\nTMT\t9\tخام\t\r\nEND\tTMT\t\r\n")));
            // Text 9 written by the raw block is read back by GetText as Text6.
            Assert.Equal("خام", fx.Do(s => s.GetText()).Text6);
        }
    }
}
