/*
 * A modal dialog that collects a name and an IP address. Its OK handler accepts the input only
 * when the IP text parses, and the caller then reads both values through GetName and GetIP.
 */
using System;
using System.Net;
using System.Windows.Forms;

namespace WindowsFormsApplication1
{
    public partial class NewBlocked : Form
    {
        public NewBlocked()
        {
            InitializeComponent();
        }

        public string GetName()
        {
            return NameTextBox.Text;
        }
        public string GetIP()
        {
            return IPTextBox.Text;
        }

        private void OKButton_Click(object sender, EventArgs e)
        {
            try
            {
                // Used only for validation, and the parsed result is discarded. A parse failure
                // shows an error and returns without setting DialogResult, so the dialog stays
                // open for another try; the name is not checked.
                IPAddress.Parse(IPTextBox.Text);
            }
            catch(FormatException)
            {
                MessageBox.Show("Invalid IP Address entered.", "Invalid Input", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            DialogResult = DialogResult.OK;
        }

        private void CancelButton_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
        }
    }
}
