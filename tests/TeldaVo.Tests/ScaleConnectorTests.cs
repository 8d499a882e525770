/*
 * Tests ScaleConnector against a device file rather than a scale. The constructor writes
 * pipe-separated lines into a file named after the model, address and port, in a temporary folder.
 * It then points SCALE_DEVICES at that folder, so a connector built for that address reads its
 * products, keys, parameters, texts and sales from those lines. xUnit builds the class anew for
 * each test, so every test gets its own folder, and Dispose deletes it. Each read reports a
 * numeric result code, where 0 means success.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using TeldaVo;
using Xunit;

public class ScaleConnectorTests : IDisposable
{
    /// <summary>
    /// A unique folder name, so one test's files never meet another's.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "ls6-" + Guid.NewGuid().ToString("N"));
    readonly string file;

    public ScaleConnectorTests()
    {
        Directory.CreateDirectory(dir);
        file = Path.Combine(dir, "LS6_127.0.0.9_5009.txt");
        File.WriteAllLines(file, new[]
        {
            "# test scale",
            "PLU|7|2007|سیب|55000|4|0.02|3",
            "PLU|8|2008|نان|9000|10|0|1",
            "KEY|1|5|7",
            "PARAM|10|3",
            "TEXT|HEAD|سلام",
            "TEXT|LCD|خوش آمدید",
            "SALE|1|2026-12-13 09:15:00|7|1.25|55000|68750|0|2|4|0|1",
            "SALE|2|2026-12-13 09:16:00|0|1|9000|9000|500|2|10|0|1",
        });
        // Set after the file is written; ScaleConnector finds the folder through this process-wide
        // variable.
        Environment.SetEnvironmentVariable("SCALE_DEVICES", dir);
    }

    public void Dispose()
    {
        Directory.Delete(dir, true);
    }

    ScaleConnector Scale()
    {
        return new ScaleConnector("127.0.0.9");
    }

    [Fact]
    public void ConnectsOnlyToAScaleWithAFile()
    {
        Assert.True(Scale().Connected);
        var none = new ScaleConnector("127.0.0.99");
        Assert.False(none.Connected);
        // A connector with no file still answers, with code 3, as a single PLU item and in the
        // text setting.
        Assert.Equal(3, none.GetPLU().Single().Result);
        Assert.Equal(3, none.GetTextSetting().Result);
    }

    [Fact]
    public void ReadsProducts()
    {
        var plu = Scale().GetPLU();
        Assert.Equal(new[] { 7, 8 }, plu.Select(p => p.PluNo));
        Assert.Equal("سیب", plu[0].PluName);
        Assert.Equal(55000, plu[0].UnitPrice);
        Assert.Equal(PluUnitType.PCS, plu[1].PluUnit);
        // The seventh field of a PLU line is the tare, 0.02 for product 7.
        Assert.Equal(0.02, plu[0].Tare);
        Assert.True(plu.All(p => p.Result == 0));
    }

    [Fact]
    public void ProductErrorsComeAsOneResultItem()
    {
        File.WriteAllLines(file, new[] { "KEY|1|5|7" });
        // A file with no PLU lines gives one item with code 7. A PLU line whose number is not
        // numeric gives code 267.
        Assert.Equal(7, Scale().GetPLU().Single().Result);
        File.WriteAllLines(file, new[] { "PLU|x|1|a|1|4|0|1" });
        Assert.Equal(267, Scale().GetPLU().Single().Result);
    }

    [Fact]
    public void ReadsHotKeys()
    {
        var key = Scale().GetHotKey().Single();
        // KEY|1|5|7 reads as page 1, key 5, PLU 7.
        Assert.Equal(new[] { 0, 1, 5, 7 }, new[] { key.Result, key.PageNo, key.KeyNo, key.PluNo });
    }

    [Fact]
    public void ReadsSettingsAndTexts()
    {
        var set = Scale().GetSetting().Single();
        // PARAM|10|3 maps to DotCount with value 3.
        Assert.Equal(ParameterType.DotCount, set.Type);
        Assert.Equal(3, set.Value);
        var text = Scale().GetTextSetting();
        Assert.Equal(0, text.Result);
        Assert.Equal("سلام", text.HeadText);
        // The file has no TAIL text line, so TailText stays null.
        Assert.Null(text.TailText);
        Assert.Equal("خوش آمدید", text.LCDText);
    }

    [Fact]
    public void ReadsSaleRecordsOnce()
    {
        var scale = Scale();
        var sales = scale.GetSaleRecord();
        Assert.Equal(2, sales.Count);
        Assert.Equal(new DateTime(2026, 12, 13, 9, 15, 0), sales[0].SaleTime);
        // Fields after the receipt and time are PLU, amount, unit price, total and discount. For
        // example, 1.25 × 55000 = 68750.
        Assert.Equal(1.25m, sales[0].Amount);
        Assert.Equal(68750m, sales[0].TotalPrice);
        Assert.Equal(500m, sales[1].DiscountAmt);
        Assert.Equal("127.0.0.9", sales[1].IP);
        // A second read finds nothing new and returns one item with code 6, so each sale is handed
        // out once.
        Assert.Equal(6, scale.GetSaleRecord().Single().Result);
    }

    [Fact]
    public void PollingRaisesSaleRecordReceivedForANewSale()
    {
        var scale = Scale();
        scale.GetSaleRecord();
        var got = new ManualResetEventSlim();
        scale.SaleRecordReceived += (s, e) => got.Set();
        Assert.Equal(0, scale.StartGetInvoice());
        // No new SALE line exists yet, so polling stays silent for 3.5 seconds.
        Assert.False(got.Wait(3500));
        File.AppendAllLines(file, new[] { "SALE|3|2026-12-13 10:00:00|8|2|9000|18000|0|1|10|0|1" });
        // Appending a third SALE line must raise the event within 5 seconds.
        Assert.True(got.Wait(5000));
        scale.StopGetInvoice();
        // The event did not consume the record, because a later read still returns receipt 3.
        Assert.Equal(3, scale.GetSaleRecord().Single().ReceiptNo);
    }

    [Fact]
    public void SendsLabelFormat()
    {
        string tbl = Path.Combine(dir, "label.tbl");
        File.WriteAllBytes(tbl, new byte[] { 1, 2, 3 });
        var scale = Scale();
        Assert.Equal(0, scale.SendLabelFormat(tbl, 2));
        // The label file's bytes follow LABEL and the format number in Base64: bytes 1, 2, 3
        // encode as AQID.
        Assert.Contains("LABEL|2|AQID", File.ReadAllLines(file));
        // A missing label file gives code 264.
        Assert.Equal(264, scale.SendLabelFormat(Path.Combine(dir, "none.tbl"), 2));
    }
}
