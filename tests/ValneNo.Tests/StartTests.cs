using System.Linq;
using Xunit;

namespace ValneNo.Tests
{
    /// <summary>
    /// P1: the program's real start against the stand-ins (the SQL Server stand-in, started outside
    /// the test on 127.0.0.1:1433, and the three scale families); AppFixture does both starts.
    /// </summary>
    public class StartTests : IClassFixture<AppFixture>
    {
        readonly AppFixture app;

        public StartTests(AppFixture app)
        {
            this.app = app;
        }

        [Fact]
        public void Start_CreatesSchema_ShowsScalesOnline_FillsProducts()
        {
            // The first start made the schema the scale rows were stored in; the second shows them online.
            Assert.Equal(new[] { app.LsgIp, app.Ls6Ip, app.PlusIp }, app.Column("ScaleGridView", "IP"));
            Assert.Equal(new[] { "آنلاین", "آنلاین", "آنلاین" }, app.Column("ScaleGridView", "Status"));
            Assert.Equal(new[] { "سیب" }, app.Column("ItemGridView", "PluName"));
            Assert.Equal(3, app.Logs().Count(l => l.EndsWith("اتصال به ترازو | موفق")));
        }
    }
}
