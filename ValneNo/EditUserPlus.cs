using System;
using System.Windows.Forms;

namespace ValneNo
{
    /// <summary>A PLUS scale user: name, password, enabled and access rights, filled from the scale's reply.</summary>
    public partial class EditUserPlus : Form
    {
        public EditUserPlus()
        {
            InitializeComponent();
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.OK;
        }
    }
}
