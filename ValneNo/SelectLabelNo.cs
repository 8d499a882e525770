using System.Windows.Forms;

namespace ValneNo
{
    /// <summary>Asks which label-format slot of an LS6 scale a .tbl file goes to.</summary>
    public partial class SelectLabelNo : Form
    {
        public SelectLabelNo()
        {
            InitializeComponent();
        }
    }
}
