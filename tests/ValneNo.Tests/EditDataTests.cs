/*
 * Drives MainForm's edit screens through the shared AppFixture and checks both the grids and the
 * database. The helpers commit text into grid cells through the cell editor and invoke button
 * handlers by reflection. They then wait for the worker's log line or message box, and open a
 * column filter with a right click on a header, which a queued ItemFilter answer fills in. All
 * tests share one form and database, so saved prices, barcodes, groups and stores carry over from
 * test to test. For that reason the tests read current prices instead of assuming them. Several
 * tests clear the filters and settings they change.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MiniExcelLibs;
using Xunit;

namespace ValneNo.Tests
{
    /// <summary>Saving and editing products, keys, groups and stores; grid filters.</summary>
    public class EditDataTests : IClassFixture<AppFixture>
    {
        readonly AppFixture app;

        public EditDataTests(AppFixture app)
        {
            this.app = app;
        }

        /// <summary>Types into a grid cell as a person would; row -1 is the grid's new row.</summary>
        void Type(string grid, int row, string column, string text)
        {
            app.Ui(() =>
            {
                DataGridView g = app.Field<DataGridView>(grid);
                // Making the cell current first lets BeginEdit open an editor on it; a negative
                // row targets the new row, so typing there adds a row.
                g.CurrentCell = g.Rows[row < 0 ? g.NewRowIndex : row].Cells[column];
                g.BeginEdit(true);
                g.EditingControl.Text = text;
                // EndEdit commits the editor's text, so the grid parses and stores it just as it
                // would a typed value.
                g.EndEdit();
                // Clearing the current cell ends any edit before the next action.
                g.CurrentCell = null;
            });
        }

        int Row(string grid, string column, string value)
        {
            // -1 when no row holds that value.
            return Array.IndexOf(app.Column(grid, column), value);
        }

        /// <summary>Clicks the button and returns the log line (with this action) its worker writes.</summary>
        string Click(string handler, string action)
        {
            // Lines are counted first, so only lines written after the click can match.
            int before = app.Logs().Length;
            app.Call(handler, null, EventArgs.Empty);
            // On timeout, the failure message lists every log line.
            Assert.True(app.WaitFor(() => app.Logs().Skip(before).Any(l => l.Contains(action))), string.Join("\n", app.Logs()));
            return app.Logs().Skip(before).Last(l => l.Contains(action));
        }

        /// <summary>Clicks the button and waits for the message box its worker shows.</summary>
        string ClickMistake(string handler)
        {
            // The setter is private, so it is cleared through reflection; from then on, null means
            // no box has been answered yet.
            typeof(AppFixture).GetProperty("MessageBoxText").SetValue(app, null);
            app.AnswerMessageBox();
            app.Call(handler, null, EventArgs.Empty);
            string text = null;
            // Waits for the text and for MainForm to be the only open form, so the box is gone
            // before the test goes on.
            Assert.True(app.WaitFor(() => (text = app.MessageBoxText) != null && app.Ui(() => Application.OpenForms.Count) == 1));
            return text;
        }

        void RightClickHeader(string grid, int column, string value)
        {
            // The answer is queued before the click, so the timer fills the filter dialog once it
            // opens.
            app.Answer<ItemFilter>(d => d.txtFilter.Text = value);
            // Row -1 marks a header cell, and the right button is what opens the filter here.
            app.Call(grid + "_ColumnHeaderMouseClick", app.Field<DataGridView>(grid),
                new DataGridViewCellMouseEventArgs(column, -1, 5, 5, new MouseEventArgs(MouseButtons.Right, 1, 5, 5, 0)));
        }

        DataTable PriceLog(int newPrice)
        {
            // Finds price-log rows by their new price, which each test makes unique.
            return app.Query("select PluNo, IndexBarcode, LastPrice, NewPrice, [User] from DORBEVIK_PriceLog where NewPrice = @p0", newPrice);
        }

        [Fact]
        public void SaveProducts_LogsChangedPricesOnly_ExportsThem_RefusesEmptyName()
        {
            // Export also writes a spreadsheet into the PriceLog folder; the test turns it off
            // again at its end.
            ValneNoetting.Default.AutoExportPriceLog = true;
            ValneNoetting.Default.Save();
            // The row is found by its PluNo cell, so the grid's order does not matter.
            int row = Row("ItemGridView", "PluNo", "7");
            int old = int.Parse(app.Column("ItemGridView", "UnitPrice")[row]);
            Type("ItemGridView", row, "UnitPrice", (old + 1000).ToString());
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PriceLog");
            // Files already present are recorded so the new export can be told apart from them.
            string[] files = Directory.Exists(folder) ? Directory.GetFiles(folder) : new string[0];
            Assert.EndsWith("ذخیره تمام کالاها | موفق", Click("btnSavelPlu_Click", "ذخیره تمام کالاها"));
            Assert.Equal(old + 1000, app.Scalar("select UnitPrice from DORBEVIK_Item where PluNo = 7"));
            // The log row holds the old and new price and the default user.
            Assert.Equal(new object[] { 7, app.Column("ItemGridView", "IndexBarcode")[row], old, old + 1000, "Admin" }, PriceLog(old + 1000).Rows[0].ItemArray);
            // The export may land after the log line, so the test waits for the file.
            Assert.True(app.WaitFor(() => Directory.GetFiles(folder).Length > files.Length));
            string file = Directory.GetFiles(folder).Except(files).Single();
            var cells = MiniExcel.Query(file).Cast<IDictionary<string, object>>().Select(r => string.Join("|", r.Values)).ToArray();
            // cells[0] is the sheet's first row, so the product's line is checked at cells[1].
            Assert.StartsWith("7|", cells[1]);
            Assert.Contains("|" + old + "|" + (old + 1000) + "|Admin|", cells[1]);
            File.Delete(file);

            // Unchanged prices are saved without a price-log line.
            int logs = app.Query("select * from DORBEVIK_PriceLog").Rows.Count;
            Assert.EndsWith("موفق", Click("btnSavelPlu_Click", "ذخیره تمام کالاها"));
            // The second save of unchanged prices leaves the row count as it was.
            Assert.Equal(logs, app.Query("select * from DORBEVIK_PriceLog").Rows.Count);

            // An empty product name stops the save before anything is written.
            string name = app.Column("ItemGridView", "PluName")[row];
            Type("ItemGridView", row, "UnitPrice", (old + 5000).ToString());
            // The price changed first, so a save that went ahead would show both a new price and a
            // log row, and the two checks below see neither.
            Type("ItemGridView", row, "PluName", "");
            // The message lists each empty field, followed by a comma.
            Assert.Contains("نام کالا, ", ClickMistake("btnSavelPlu_Click"));
            Assert.Equal(old + 1000, app.Scalar("select UnitPrice from DORBEVIK_Item where PluNo = 7"));
            Assert.Empty(PriceLog(old + 5000).Rows);
            // Restores the name and the saved price, so the grid matches the database for later
            // tests.
            Type("ItemGridView", row, "PluName", name);
            Type("ItemGridView", row, "UnitPrice", (old + 1000).ToString());
            ValneNoetting.Default.AutoExportPriceLog = false;
            ValneNoetting.Default.Save();
        }

        [Fact]
        public void LannoBexMode_MatchesOldPriceByBarcode()
        {
            int row = Row("ItemGridView", "PluNo", "7");
            // The barcode is saved first, so a lookup by barcode finds a stored old price.
            Type("ItemGridView", row, "IndexBarcode", "2000007");
            Assert.EndsWith("موفق", Click("btnSavelPlu_Click", "ذخیره تمام کالاها"));
            int old = int.Parse(app.Column("ItemGridView", "UnitPrice")[row]);
            // Turned off in finally, so a failure here cannot leave the mode on for other tests.
            ValneNoetting.Default.LannoBexMode = true;
            ValneNoetting.Default.Save();
            try
            {
                Type("ItemGridView", row, "UnitPrice", (old + 2000).ToString());
                Assert.EndsWith("موفق", Click("btnSavelPlu_Click", "ذخیره تمام کالاها"));
            }
            finally
            {
                ValneNoetting.Default.LannoBexMode = false;
                ValneNoetting.Default.Save();
            }
            // Both the product and the price-log row are matched through barcode 2000007, and
            // LastPrice is the price stored before the change.
            Assert.Equal(old + 2000, app.Scalar("select UnitPrice from DORBEVIK_Item where IndexBarcode = '2000007'"));
            Assert.Equal(new object[] { 7, "2000007", old, old + 2000, "Admin" }, PriceLog(old + 2000).Rows[0].ItemArray);
        }

        [Fact]
        public void SaveGroupsAndStores_EmptyCodeIsRefused()
        {
            // A group typed into the new row without a code.
            Type("ItemClassGridView", -1, "ClassName", "بی شماره");
            Assert.Contains("شماره گروه", ClickMistake("btnSaveGroup_Click"));
            // The failure log line follows the message box.
            Assert.True(app.WaitFor(() => app.LastLog().EndsWith("بروز خطا در ذخیره سازی گروه ها | ناموفق")));
            Type("ItemClassGridView", Row("ItemClassGridView", "ClassName", "بی شماره"), "ClassCode", "5");
            Assert.EndsWith("ذخیره تمام گروه ها | موفق", Click("btnSaveGroup_Click", "ذخیره تمام گروه ها"));
            // Descriptions, never typed, is stored as an empty string.
            Assert.Equal(new object[] { "بی شماره", "" }, app.Query("select ItemClassName, Descriptions from DORBEVIK_ItemClass where ItemClassCode = '5'").Rows[0].ItemArray);

            // A row without a code stops the save: the stores before it are not saved either.
            Type("StoreGridView", -1, "StoreCode", "12");
            // A second new row that has a name but no code; store 12 was typed as a code alone.
            Type("StoreGridView", -1, "StoreName", "شعبه دو");
            Assert.Contains("شماره شعبه", ClickMistake("btnSaveStore_Click"));
            Assert.True(app.WaitFor(() => app.LastLog().EndsWith("شعبه ای برای ذخیره وجود ندارد | ناموفق")));
            Assert.Empty(app.Query("select * from DORBEVIK_Store where StoreCode = '12'").Rows);
            Type("StoreGridView", Row("StoreGridView", "StoreName", "شعبه دو"), "StoreCode", "13");
            Assert.EndsWith("ذخیره تمام شعب | موفق", Click("btnSaveStore_Click", "ذخیره تمام شعب"));
            // Store 12 was typed with a code only, so it is saved with an empty name.
            Assert.Equal("", app.Scalar("select StoreName from DORBEVIK_Store where StoreCode = '12'"));
            Assert.Equal("شعبه دو", app.Scalar("select StoreName from DORBEVIK_Store where StoreCode = '13'"));
        }

        [Fact]
        public void ProductHeaders_FilterOrSetFormatsOfAll()
        {
            RightClickHeader("ItemGridView", 5, "سیب");
            // Header 5 filters PluName with a LIKE pattern.
            Assert.Equal("PluName LIKE '%سیب%'", app.Field<BindingSource>("dorbeVik_ViewPluBindingSource").Filter);
            Assert.All(app.Column("ItemGridView", "PluName"), n => Assert.Contains("سیب", n));
            // A name with an apostrophe is matched as typed.
            RightClickHeader("ItemGridView", 5, "سیب'");
            Assert.Empty(app.Column("ItemGridView", "PluName"));
            RightClickHeader("ItemGridView", 2, "7");
            // Header 2 matches PluNo exactly, and the count label follows the filtered rows.
            Assert.Equal(new[] { "7" }, app.Column("ItemGridView", "PluNo"));
            Assert.Equal("تعداد کالا: 1", app.Ui(() => app.Field<Label>("LabelPLUCount").Text));
            // Headers 8, 9 and 10 do not filter. They set PrintFormat, BarFormat and BarFlags on
            // every product, which shows as a single distinct row.
            RightClickHeader("ItemGridView", 8, "5");
            RightClickHeader("ItemGridView", 9, "12");
            RightClickHeader("ItemGridView", 10, "2");
            Assert.Equal(new object[] { 5, 12, 2 }, app.Query("select distinct PrintFormat, BarFormat, BarFlags from DORBEVIK_Item").Rows.Cast<DataRow>().Single().ItemArray);
            Assert.Equal(new[] { "5" }, app.Column("ItemGridView", "PrintFormat").Distinct());
            // Clears the filter so later tests see every product.
            app.Ui(() => app.Field<BindingSource>("dorbeVik_ViewPluBindingSource").Filter = "");
        }

        [Fact]
        public void KeyPageProductHeaders_Filter()
        {
            // Header 1 of the key page's product grid filters by PLU number.
            RightClickHeader("KeyItemGridView", 1, "7");
            Assert.Equal(new[] { "7" }, app.Column("KeyItemGridView", "KeyItemPluNo"));
            // A name with an apostrophe matches no product.
            RightClickHeader("KeyItemGridView", 3, "نا'موجود");
            Assert.Empty(app.Column("KeyItemGridView", "KeyItemPluNo"));
            // Clearing this binding source also undoes the key page filters set above.
            app.Ui(() => app.Field<BindingSource>("dorbeVik_ViewPluBindingSource").Filter = "");
        }

        [Fact]
        public void KeyPageAndGroup_FilterKeys()
        {
            // Tab 2 holds the key pages; choosing group "0" and then the second key tab puts both
            // into the key filter.
            app.Ui(() => app.Field<TabControl>("MainTabControl").SelectedIndex = 2);
            app.Ui(() => app.Field<ComboBox>("GroupList").SelectedItem = "0");
            app.Ui(() => app.Field<TabControl>("KeyTabControl").SelectedIndex = 1);
            Assert.Equal("PageNo = '1' and ItemClassCode = '0'", app.Field<BindingSource>("dorbeVik_ViewKeyBindingSource").Filter);
            // KeyPageNumber is one more than the tab index, while PageNo in the filter equals it.
            Assert.Equal(2, app.Field<int>("KeyPageNumber"));
            // The list's first entry removes the group condition from the filter.
            app.Ui(() => app.Field<ComboBox>("GroupList").SelectedIndex = 0);
            app.Ui(() => app.Field<TabControl>("KeyTabControl").SelectedIndex = 0);
            Assert.Equal("PageNo = '0'", app.Field<BindingSource>("dorbeVik_ViewKeyBindingSource").Filter);
            Assert.Equal(1, app.Field<int>("KeyPageNumber"));
        }

        [Fact]
        public void EditAndAddProduct()
        {
            // The edit dialog works on the selected row.
            app.Ui(() => app.Field<DataGridView>("ItemGridView").Rows[Row("ItemGridView", "PluNo", "7")].Selected = true);
            int old = (int)app.Scalar("select UnitPrice from DORBEVIK_Item where PluNo = 7");
            // Queued before the click: the price goes up by 3000, the disable box is checked, and
            // the unit list's index 1 is chosen, stored as DeleteFlag 1 and PluUnit 2.
            app.Answer<EditPLU>(d => { d.UnitPrice.Value = old + 3000; d.PluDisable.Checked = true; d.ComboBoxUnit.SelectedIndex = 1; });
            app.Call("btnEditPlu_Click", null, EventArgs.Empty);
            // No wait is needed: the log line is already there when Call returns.
            Assert.EndsWith("ذخیره کالا | موفق", app.LastLog());
            Assert.Equal(new object[] { old + 3000, 1, 2 }, app.Query("select UnitPrice, DeleteFlag, PluUnit from DORBEVIK_Item where PluNo = 7").Rows[0].ItemArray);
            // LastPrice is the price read before the edit.
            Assert.Equal(old, PriceLog(old + 3000).Rows[0]["LastPrice"]);
            app.Answer<EditPLU>(d =>
            {
                d.PluNo.Value = 8;
                d.PluName.Text = "موز";
                d.IndexBarcode.Text = "2000008";
                d.UnitPrice.Value = 90000;
                d.ComboBoxGroup.SelectedItem = "0";
            });
            app.Call("btnAddPLu_Click", null, EventArgs.Empty);
            Assert.EndsWith("ذخیره کالا | موفق", app.LastLog());
            // The new product had no unit chosen and is stored with PluUnit 3 and DeleteFlag 0.
            Assert.Equal(new object[] { "موز", 90000, 3, 0 }, app.Query("select PluName, UnitPrice, PluUnit, DeleteFlag from DORBEVIK_Item where PluNo = 8").Rows[0].ItemArray);
            // The grid already shows the new product after the save.
            Assert.Contains("موز", app.Column("ItemGridView", "PluName"));
        }
    }
}
