/*
 * A modal dialog for entering or editing a name. SetName pre-fills the text box, GetName reads it
 * back after the dialog closes, and the buttons set the DialogResult that ends the dialog.
 */
using System;
using System.Windows.Forms;

namespace WindowsFormsApplication1
{
    public partial class NewServer : Form
    {
        public NewServer()
        {
            InitializeComponent();
        }

        public string GetName()
        {
            return NameTextBox.Text;
        }

        public void SetName(string text)
        {
            NameTextBox.Text = text;
        }

        private void button3_Click(object sender, EventArgs e)
        {
            // Setting DialogResult on a modal form closes it and returns OK to the caller of
            // ShowDialog.
            DialogResult = System.Windows.Forms.DialogResult.OK;
        }

        private void button4_Click(object sender, EventArgs e)
        {
            DialogResult = System.Windows.Forms.DialogResult.Cancel;
        }
    }
}
