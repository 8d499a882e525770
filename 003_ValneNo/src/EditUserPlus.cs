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
            if (txtUserName.Text.Trim() == "")
            {
                MessageBox.Show("نام کاربری نمی تواند خالی باشد", "خطا", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, MessageBoxOptions.RtlReading);
                return;
            }
            DialogResult = DialogResult.OK;
        }
    }
}
