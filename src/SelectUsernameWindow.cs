/*
 * Modal dialog that offers a list of names in a drop-down and returns the chosen one after OK.
 */
using System;
using System.Windows.Forms;

namespace WindowsFormsApplication1
{
    public partial class SelectUsernameWindow : Form
    {
        public SelectUsernameWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Needs a selection: SelectedItem is null until SetComboBoxValues has run.
        /// </summary>
        public string GetComboBoxValue()
        {
            return SelectUsernameComboBox.SelectedItem.ToString();
        }

        public void SetComboBoxValues(string[] values)
        {
            // Keeps only the folder's own name, not the path before it.
            for (int i = 0; i < values.Length; i++)
                SelectUsernameComboBox.Items.Add(System.IO.Path.GetFileName(values[i]));
            // values must hold at least one entry, because index 0 is selected at once.
            SelectUsernameComboBox.SelectedIndex = 0;
        }

        private void button1_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.OK;
        }

        private void button2_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
        }
    }
}
