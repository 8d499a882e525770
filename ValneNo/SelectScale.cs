using System;
using System.Windows.Forms;

namespace ValneNo
{
    /// <summary>Picks one of the online scales MainForm lists in ComboScales.</summary>
    public partial class SelectScale : Form
    {
        /// <summary>Set by the hot-key download when an online scale of another model than LSG/TSG exists.</summary>
        public bool NotForLS6;
        public bool NotForPlus;

        public SelectScale()
        {
            InitializeComponent();
        }

        private void SelectScale_Load(object sender, EventArgs e)
        {
            if (ComboScales.Items.Count > 0)
                ComboScales.SelectedIndex = 0;
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.OK;
        }
    }
}
