/*
 * Lets the user edit a set of named server connections, each an IP address and a port, in a modal
 * dialog. Each ShowDialog call first rebuilds a private working copy from
 * CombatAnalysis.connectionList and fills the alphabetically sorted combo box. Selecting a name
 * loads its values into the two text boxes, and typing writes them straight back into that copy.
 * Nothing reaches CombatAnalysis until OK, where every entry must parse as an IP endpoint before
 * the whole copy is handed to SetConnectionInfo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Net;

namespace WindowsFormsApplication1
{
    /// <summary>
    /// This is a class that edits connection information about all of the possible connections to remote servers that the user
    /// has or will have.
    /// </summary>
    public partial class ConnectionEditor : Form
    {
        /// <summary>
        /// Working copy keyed by connection name. ResetValues fills it with new ConnectionInfo
        /// objects, so edits here leave the originals alone until they are saved.
        /// </summary>
        private Dictionary<string, CombatAnalysis.ConnectionInfo> connections = new Dictionary<string, CombatAnalysis.ConnectionInfo>();
        
        public ConnectionEditor()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Hides rather than overrides Form.ShowDialog, so ResetValues runs only when the call is
        /// made through a ConnectionEditor reference. The same holds for the overload below.
        /// </summary>
        public new DialogResult ShowDialog()
        {
            ResetValues();
            return base.ShowDialog();
        }

        public new DialogResult ShowDialog(IWin32Window window)
        {
            ResetValues();
            return base.ShowDialog(window);
        }

        private void button3_Click(object sender, EventArgs e)
        {
            // When validation fails, DialogResult is left unset, so the dialog stays open.
            if (!AttemptToUpdateValues())
                return;
            DialogResult = DialogResult.OK;
        }

        private void button4_Click(object sender, EventArgs e)
        {
            // The edits are not undone here; the working copy simply gets rebuilt on the next
            // ShowDialog.
            DialogResult = DialogResult.Cancel;
        }

        /// <summary>
        /// Adds a new connection and sorts it alphabetically.
        /// </summary>
        /// <param name="name">The name of the connection.</param>
        private void AddConnection(string name)
        {
            // Callers must pass a name that is not yet a key, because Dictionary.Add throws on a
            // duplicate. The new entry starts with an empty address and port.
            connections.Add(name, new CombatAnalysis.ConnectionInfo("", ""));
            // Finds the first item that sorts after name. For example, inserting "beta" into
            // [alpha, gamma] stops at index 1.
            int index = 0;
            while (index < SelectConnectionComboBox.Items.Count)
            {
                if (name.CompareTo(SelectConnectionComboBox.Items[index]) < 0)
                    break;
                index++;
            }
            // Appends a blank slot, shifts the items from index onward one place right, then
            // writes name into the gap. For example, [alpha, gamma, ""] becomes [alpha, gamma,
            // gamma] and then [alpha, beta, gamma].
            SelectConnectionComboBox.Items.Add("");
            for (int i = SelectConnectionComboBox.Items.Count - 1; i > index; i--)
            {
                SelectConnectionComboBox.Items[i] = SelectConnectionComboBox.Items[i - 1];
            }
            SelectConnectionComboBox.Items[index] = name;
            SelectConnectionComboBox.Enabled = true;
            IPAddressTextBox.Enabled = true;
            PortTextBox.Enabled = true;
            // Selecting the new item raises SelectedIndexChanged, which loads its empty values
            // into the text boxes.
            SelectConnectionComboBox.SelectedIndex = index;
        }

        /// <summary>
        /// Removes a connection.
        /// </summary>
        /// <param name="name">The name of the connection.</param>
        public void RemoveConnection(string name)
        {
            connections.Remove(name);
            // Read before removal so the selection can stay at the same position. Removing index 2
            // of 3 leaves 2 items, so the selection moves back to index 1; removing index 0 keeps
            // index 0.
            int index = SelectConnectionComboBox.SelectedIndex;
            SelectConnectionComboBox.Items.Remove(name);
            if (SelectConnectionComboBox.Items.Count == 0)
            {
                SelectConnectionComboBox.Enabled = false;
                IPAddressTextBox.Enabled = false;
                PortTextBox.Enabled = false;
                UpdateText(null);
            }
            else
                SelectConnectionComboBox.SelectedIndex = SelectConnectionComboBox.Items.Count - 1 >= index ? index : index - 1;
        }

        private void UpdateText(CombatAnalysis.ConnectionInfo info)
        {
            // A null info, used when nothing is selected, clears both boxes. Setting Text raises
            // the TextChanged handlers, which either write the same values back to the selected
            // entry or return when nothing is selected.
            IPAddressTextBox.Text = info == null ? "" : info.ip;
            PortTextBox.Text = info == null ? "" : info.port;
        }

        private void textBox1_TextChanged(object sender, EventArgs e)
        {
            // With nothing selected, such as after the last connection is removed, there is no key
            // to write to.
            if (SelectConnectionComboBox.SelectedItem == null)
                return;
            connections[SelectConnectionComboBox.SelectedItem.ToString()].ip = IPAddressTextBox.Text;
        }

        private void textBox2_TextChanged(object sender, EventArgs e)
        {
            if (SelectConnectionComboBox.SelectedItem == null)
                return;
            connections[SelectConnectionComboBox.SelectedItem.ToString()].port = PortTextBox.Text;
        }

        private void ResetValues()
        {
            connections.Clear();
            Dictionary<string, CombatAnalysis.ConnectionInfo>.Enumerator e = CombatAnalysis.connectionList.GetEnumerator();
            while (e.MoveNext())
                connections.Add(e.Current.Key, new CombatAnalysis.ConnectionInfo(
                    e.Current.Value.ip, e.Current.Value.port));
            // Dictionary order is not sorted, so the keys are sorted here to match the order that
            // AddConnection keeps.
            List<string> keys = connections.Keys.ToList();
            keys.Sort();
            SelectConnectionComboBox.Items.Clear();
            for (int i = 0; i < keys.Count; i++) SelectConnectionComboBox.Items.Add(keys[i]);
            // Mirrors the selected position of the main window's connection combo box.
            SelectConnectionComboBox.SelectedIndex = CombatAnalysis.instance.ConnectionComboBox.SelectedIndex;
            if (keys.Count > 0)
            {
                SelectConnectionComboBox.Enabled = true;
                IPAddressTextBox.Enabled = true;
                PortTextBox.Enabled = true;
            }
            else
            {
                SelectConnectionComboBox.Enabled = false;
                IPAddressTextBox.Enabled = false;
                PortTextBox.Enabled = false;
                IPAddressTextBox.Text = "";
                PortTextBox.Text = "";
            }
        }

        /// <summary>
        /// Attempts to save all current values to the editor.
        /// </summary>
        /// <returns>True if all values were valid and saved, false otherwise.</returns>
        private bool AttemptToUpdateValues()
        {
            // Checks every entry before anything is saved. IPAddress.Parse rejects a malformed
            // address, Convert.ToInt32 rejects a non-numeric or empty port, and IPEndPoint rejects
            // a port outside 0 to 65535. The first failure names its connection and returns false.
            Dictionary<string, CombatAnalysis.ConnectionInfo>.Enumerator e = connections.GetEnumerator();
            while (e.MoveNext())
            {
                try
                {
                    KeyValuePair<string, CombatAnalysis.ConnectionInfo> connection = e.Current;
                    IPEndPoint p = new IPEndPoint(IPAddress.Parse(connection.Value.ip), Convert.ToInt32(e.Current.Value.port));
                }
                catch (Exception)
                {
                    MessageBox.Show(this, "Invalid IP Address or Port No entered for \"" + e.Current.Key + "\".",
                        "Invalid Input", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                    return false;
                }
            }
            // Hands over the whole working copy together with the selected name, or null when the
            // list is empty.
            CombatAnalysis.instance.SetConnectionInfo(connections,
                SelectConnectionComboBox.SelectedItem == null ? null : SelectConnectionComboBox.SelectedItem.ToString(), true);
            return true;
        }

        private void button1_Click(object sender, EventArgs e)
        {
            NewServer newServer = new NewServer();
            // A name already in the list is not added again.
            if (newServer.ShowDialog() == DialogResult.OK && !connections.ContainsKey(newServer.GetName()))
                AddConnection(newServer.GetName());
        }

        private void button2_Click(object sender, EventArgs e)
        {
            if (SelectConnectionComboBox.SelectedItem == null)
                return;
            // Passes the selected item, which is the position RemoveConnection reads back from
            // SelectedIndex.
            RemoveConnection(SelectConnectionComboBox.SelectedItem.ToString());
        }

        private void comboBox1_SelectedIndexChanged(object sender, EventArgs e)
        {
            // A null selection clears the fields. Otherwise the name is looked up in the working
            // copy, which AddConnection and ResetValues keep in step with the items.
            UpdateText(SelectConnectionComboBox.SelectedItem == null ? null :
                connections[SelectConnectionComboBox.SelectedItem.ToString()]);
        }
    }
}
