using System;
using System.Windows.Forms;

namespace ValneNo
{
    /// <summary>
    /// Asks for one value: a product-grid filter or a format applied to all products. MainForm sets
    /// the caption, FilterName, txtFilter.MaxLength and IsNumber.
    /// </summary>
    public partial class ItemFilter : Form
    {
        /// <summary>Only digits are accepted.</summary>
        public bool IsNumber;

        public ItemFilter()
        {
            InitializeComponent();
        }

        private void txtFilter_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (IsNumber && !char.IsDigit(e.KeyChar) && !char.IsControl(e.KeyChar))
                e.Handled = true;
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.OK;
        }
    }
}
