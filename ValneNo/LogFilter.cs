using System;
using System.Globalization;
using System.Windows.Forms;

namespace ValneNo
{
    /// <summary>
    /// Filter for the sales log: a scale and a product (entry 0 "همه" of each list means all, and
    /// MainForm adds the values after it) and a date range.
    /// </summary>
    public partial class LogFilter : Form
    {
        public LogFilter()
        {
            InitializeComponent();
        }

        /// <summary>First day, as yyyy-MM-dd (the data set reads filter dates in the invariant culture).</summary>
        public string BeginDate
        {
            get { return dtBegin.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }
        }

        /// <summary>Last day, as yyyy-MM-dd.</summary>
        public string EndDate
        {
            get { return dtEnd.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.OK;
        }
    }
}
