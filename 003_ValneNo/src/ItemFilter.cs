using System;
using System.Linq;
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
            // The value goes into a quoted filter expression, so a quote is refused.
            string value = txtFilter.Text;
            if (value == "" || value.Contains("'") || IsNumber && !value.All(char.IsDigit))
            {
                MessageBox.Show("مقدار وارد شده معتبر نیست", "خطا", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, MessageBoxOptions.RtlReading);
                return;
            }
            DialogResult = DialogResult.OK;
        }
    }
}
