/*
 * Checks that saving the hot-key grid writes the edited keys into DORBEVIK_KeyAssignment. It
 * drives the form of the shared AppFixture on its UI thread. Type edits one KeyGridView1 cell, and
 * Save clicks the save handler, waits for its log line and reads the table back. The single test
 * seeds two keys and reloads the grid the way start-up does. It then edits and saves, and checks
 * that an emptied group ends the save with a message.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ValneNo.Tests
{
    public class HotKeySaveTests : IClassFixture<AppFixture>
    {
        readonly AppFixture app;

        public HotKeySaveTests(AppFixture app)
        {
            this.app = app;
        }

        /// <summary>
        /// Selects the cell, opens its editor, sets the text and commits with EndEdit, so the value
        /// reaches the grid as typed input would before any save reads it.
        /// </summary>
        void Type(int row, string column, string text)
        {
            app.Ui(() =>
            {
                DataGridView grid = app.Field<DataGridView>("KeyGridView1");
                grid.CurrentCell = grid.Rows[row].Cells[column];
                grid.BeginEdit(true);
                grid.EditingControl.Text = text;
                grid.EndEdit();
            });
        }

        /// <summary>
        /// Counts log lines before the click so the wait, up to 10000 ms, succeeds only on a new
        /// entry; rows come back as "group|page|key|plu", ordered by key.
        /// </summary>
        string[] Save()
        {
            int before = app.Logs().Length;
            app.Call("btnSaveKeyAssign_Click", null, EventArgs.Empty);
            Assert.True(app.WaitFor(() => app.Logs().Length > before, 10000));
            Assert.Equal("نرم افزار | ذخیره تمام کلیدهای سریع | موفق", app.LastLog());
            return app.Query("select ItemClassCode, PageNo, KeyNo, PluNo from DORBEVIK_KeyAssignment order by KeyNo")
                .Rows.Cast<DataRow>().Select(r => string.Join("|", r.ItemArray)).ToArray();
        }

        [Fact]
        public void SaveHotKeys_EditedKeysStored_StopsAtEmptyField()
        {
            // Keys saved before, shown as the start shows them: filled before the grid offers its new row.
            new PelroZa.PelroZa(app.Cs).InsertSaveHotKeys(new List<CyveVel.HotKeyItem>
            {
                new CyveVel.HotKeyItem { Group = "0", PageNo = 0, KeyNo = 1, PluNo = 7 },
                new CyveVel.HotKeyItem { Group = "0", PageNo = 0, KeyNo = 2, PluNo = 7 }
            }, false);
            app.Ui(() =>
            {
                DataGridView grid = app.Field<DataGridView>("KeyGridView1");
                // New-row is off while Fill runs and is turned back on after, matching the
                // start-up order the test comment describes.
                grid.AllowUserToAddRows = false;
                app.Field<DorbevikScaleDataSetTableAdapters.DORBEVIK_ViewKeyTableAdapter>("dorbeVik_ViewKeyTableAdapter")
                    .Fill(app.Field<DorbevikScaleDataSet>("dorbevikScaleDataSet").DORBEVIK_ViewKey);
                grid.AllowUserToAddRows = true;
                app.Field<TabControl>("MainTabControl").SelectedTab = app.Field<TabPage>("KeysPage");
            });
            // Zips the four columns row by row into "group|plu|key|page"; the first seeded key
            // reads "0|7|1|0".
            Assert.Equal(new[] { "0|7|1|0", "0|7|2|0" }, new[] { "KeyClassCode", "KeyPluNo", "KeyNo", "PageNo" }
                .Select(c => app.Column("KeyGridView1", c)).Aggregate((a, b) => a.Zip(b, (x, y) => x + "|" + y).ToArray()));

            Type(1, "KeyPluNo", "6");
            Type(0, "KeyPluNo", "8");
            // Both edits are stored whatever order they were typed in: key 1 now holds PLU 8 and
            // key 2 holds PLU 6.
            Assert.Equal(new[] { "0|0|1|8", "0|0|2|6" }, Save());

            // A key whose group is emptied stops the save there; the keys before it are saved.
            Type(1, "KeyClassCode", "");
            Type(0, "KeyPluNo", "9");
            // Queues the answer before saving so the message shown for the empty group is closed;
            // key 1 gets 9 and key 2 keeps its earlier 6.
            app.AnswerMessageBox();
            Assert.Equal(new[] { "0|0|1|9", "0|0|2|6" }, Save());
            Assert.Equal("مقادیر زیر نمی توانند خالی باشند\r\nگروه, ", app.MessageBoxText);
        }
    }
}
