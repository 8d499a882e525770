using System;
using System.Data;
using System.Windows.Forms;

namespace ValneNo
{
    /// <summary>Edits one scale row; MainForm saves it and switches the automatic sales download.</summary>
    public partial class ChangeScale : Form
    {
        /// <summary>The row's group, preselected in ComboGroup.</summary>
        public string ScaleGroup;
        /// <summary>The row's store code; not edited here.</summary>
        public string ScaleStore;

        public ChangeScale()
        {
            InitializeComponent();
        }

        private void ChangeScale_Load(object sender, EventArgs e)
        {
            FillGroups(ComboGroup, ScaleGroup);
        }

        /// <summary>
        /// Lists the group codes of DORBEVIK_ItemClass and selects the given one (kept in the list
        /// even when the database cannot be read).
        /// </summary>
        internal static void FillGroups(ComboBox combo, string selected)
        {
            try
            {
                DataTable groups = new DataTable();
                DorbevikScaleDataSetTableAdapters.Query.Fill(groups, "SELECT ItemClassCode FROM DORBEVIK_ItemClass ORDER BY ItemClassCode");
                foreach (DataRow row in groups.Rows)
                    combo.Items.Add(row[0].ToString());
            }
            catch (Exception ex)
            {
                CreateError.InsertErrorLog("FillGroups", ex.Message);
            }
            if (!string.IsNullOrEmpty(selected) && !combo.Items.Contains(selected))
                combo.Items.Add(selected);
            combo.SelectedItem = selected;
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.OK;
        }
    }
}
