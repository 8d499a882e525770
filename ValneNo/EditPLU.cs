using System;
using System.Windows.Forms;

namespace ValneNo
{
    /// <summary>Adds (Mode 0) or edits (Mode 1) one product; MainForm reads the fields after OK.</summary>
    public partial class EditPLU : Form
    {
        public int Mode;
        /// <summary>The product's group, preselected in ComboBoxGroup.</summary>
        public string Group;
        /// <summary>The product's unit code (1 based, ComboBoxUnit index + 1); 3 as the database's default.</summary>
        public int Unit = 3;

        public EditPLU()
        {
            InitializeComponent();
        }

        private void EditPLU_Load(object sender, EventArgs e)
        {
            // An edit keeps the product number: it is the key the save and the price log use.
            Text = Mode == 0 ? "افزودن کالا" : "ویرایش کالا";
            PluNo.Enabled = Mode == 0;
            ChangeScale.FillGroups(ComboBoxGroup, Group);
            if (Unit >= 1 && Unit <= ComboBoxUnit.Items.Count)
                ComboBoxUnit.SelectedIndex = Unit - 1;
        }

        // MainForm fills PluDisable and reads PluEnabel: the hidden PluEnabel always holds the opposite.
        private void PluDisable_CheckedChanged(object sender, EventArgs e)
        {
            PluEnabel.Checked = !PluDisable.Checked;
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.OK;
        }
    }
}
