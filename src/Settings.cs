/*
 * Modal dialog for editing the combat tab name, port, maximum player count, pet names and blocked
 * users held in CombatAnalysis, Players and IO. Every ShowDialog call and every close reloads the
 * controls from those stored values through ResetValues, so edits that were not accepted do not
 * carry over to the next opening. The add, remove and clear buttons change only the list boxes.
 * Nothing is written back until OK runs AttemptToUpdateValues, which validates every field before
 * storing any value, then sends each pet name over the network and saves the ini file.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace WindowsFormsApplication1 {
    public class Settings : Form {
        #region Private
        /// <summary>Required designer variable.</summary>
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Button OKButton;
        private System.Windows.Forms.Button CancelButton1;
        private System.Windows.Forms.Label CombatTabNameLabel;
        private System.Windows.Forms.TextBox CombatTabName;
        private System.Windows.Forms.Label CharacterSettingsLabel;
        private System.Windows.Forms.Label AccountSettingsLabel;
        private System.Windows.Forms.Label PetsListLabel;
        private System.Windows.Forms.ListBox PetsListBox;
        private System.Windows.Forms.Label BlockedListLabel;
        private System.Windows.Forms.ListBox BlockedPlayersListBox;
        private System.Windows.Forms.Label MaxPlayersLabel;
        private System.Windows.Forms.TextBox MaxPlayers;
        private System.Windows.Forms.Button ClearBlockButton;
        private System.Windows.Forms.Button RemoveBlockButton;
        private System.Windows.Forms.Button AddBlockButton;
        private System.Windows.Forms.Button ClearPetsButton;
        private System.Windows.Forms.Button RemovePetButton;
        private System.Windows.Forms.Button AddPetButton;
        private System.Windows.Forms.TextBox Port;
        private System.Windows.Forms.Label PortLabel;
        private System.Windows.Forms.Label CharacterSettingsBorder;
        private System.Windows.Forms.Label AccountSettingsBorder;
        #endregion

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Layout, text and sizes come from the form's resources through ApplyResources, keyed by
        /// each control's name, so renaming a control also means renaming its resource keys.
        /// </summary>
        private void InitializeComponent() {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Settings));
            this.OKButton = new System.Windows.Forms.Button();
            this.CancelButton1 = new System.Windows.Forms.Button();
            this.CombatTabNameLabel = new System.Windows.Forms.Label();
            this.CombatTabName = new System.Windows.Forms.TextBox();
            this.CharacterSettingsLabel = new System.Windows.Forms.Label();
            this.AccountSettingsLabel = new System.Windows.Forms.Label();
            this.PetsListLabel = new System.Windows.Forms.Label();
            this.PetsListBox = new System.Windows.Forms.ListBox();
            this.BlockedListLabel = new System.Windows.Forms.Label();
            this.BlockedPlayersListBox = new System.Windows.Forms.ListBox();
            this.MaxPlayersLabel = new System.Windows.Forms.Label();
            this.MaxPlayers = new System.Windows.Forms.TextBox();
            this.ClearBlockButton = new System.Windows.Forms.Button();
            this.RemoveBlockButton = new System.Windows.Forms.Button();
            this.AddBlockButton = new System.Windows.Forms.Button();
            this.ClearPetsButton = new System.Windows.Forms.Button();
            this.RemovePetButton = new System.Windows.Forms.Button();
            this.AddPetButton = new System.Windows.Forms.Button();
            this.Port = new System.Windows.Forms.TextBox();
            this.PortLabel = new System.Windows.Forms.Label();
            this.CharacterSettingsBorder = new System.Windows.Forms.Label();
            this.AccountSettingsBorder = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // OKButton
            // 
            this.OKButton.AccessibleDescription = null;
            this.OKButton.AccessibleName = null;
            resources.ApplyResources(this.OKButton, "OKButton");
            this.OKButton.BackgroundImage = null;
            this.OKButton.Font = null;
            this.OKButton.Name = "OKButton";
            this.OKButton.UseVisualStyleBackColor = true;
            this.OKButton.Click += new System.EventHandler(this.button1_Click);
            // 
            // CancelButton1
            // 
            this.CancelButton1.AccessibleDescription = null;
            this.CancelButton1.AccessibleName = null;
            resources.ApplyResources(this.CancelButton1, "CancelButton1");
            this.CancelButton1.BackgroundImage = null;
            this.CancelButton1.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.CancelButton1.Font = null;
            this.CancelButton1.Name = "CancelButton1";
            this.CancelButton1.UseVisualStyleBackColor = true;
            this.CancelButton1.Click += new System.EventHandler(this.button2_Click);
            // 
            // CombatTabNameLabel
            // 
            this.CombatTabNameLabel.AccessibleDescription = null;
            this.CombatTabNameLabel.AccessibleName = null;
            resources.ApplyResources(this.CombatTabNameLabel, "CombatTabNameLabel");
            this.CombatTabNameLabel.Font = null;
            this.CombatTabNameLabel.Name = "CombatTabNameLabel";
            // 
            // CombatTabName
            // 
            this.CombatTabName.AccessibleDescription = null;
            this.CombatTabName.AccessibleName = null;
            resources.ApplyResources(this.CombatTabName, "CombatTabName");
            this.CombatTabName.BackgroundImage = null;
            this.CombatTabName.Font = null;
            this.CombatTabName.Name = "CombatTabName";
            // 
            // CharacterSettingsLabel
            // 
            this.CharacterSettingsLabel.AccessibleDescription = null;
            this.CharacterSettingsLabel.AccessibleName = null;
            resources.ApplyResources(this.CharacterSettingsLabel, "CharacterSettingsLabel");
            this.CharacterSettingsLabel.ForeColor = System.Drawing.SystemColors.ControlText;
            this.CharacterSettingsLabel.Name = "CharacterSettingsLabel";
            // 
            // AccountSettingsLabel
            // 
            this.AccountSettingsLabel.AccessibleDescription = null;
            this.AccountSettingsLabel.AccessibleName = null;
            resources.ApplyResources(this.AccountSettingsLabel, "AccountSettingsLabel");
            this.AccountSettingsLabel.ForeColor = System.Drawing.SystemColors.ControlText;
            this.AccountSettingsLabel.Name = "AccountSettingsLabel";
            // 
            // PetsListLabel
            // 
            this.PetsListLabel.AccessibleDescription = null;
            this.PetsListLabel.AccessibleName = null;
            resources.ApplyResources(this.PetsListLabel, "PetsListLabel");
            this.PetsListLabel.Font = null;
            this.PetsListLabel.Name = "PetsListLabel";
            // 
            // PetsListBox
            // 
            this.PetsListBox.AccessibleDescription = null;
            this.PetsListBox.AccessibleName = null;
            resources.ApplyResources(this.PetsListBox, "PetsListBox");
            this.PetsListBox.BackgroundImage = null;
            this.PetsListBox.Font = null;
            this.PetsListBox.FormattingEnabled = true;
            this.PetsListBox.Name = "PetsListBox";
            // 
            // BlockedListLabel
            // 
            this.BlockedListLabel.AccessibleDescription = null;
            this.BlockedListLabel.AccessibleName = null;
            resources.ApplyResources(this.BlockedListLabel, "BlockedListLabel");
            this.BlockedListLabel.Font = null;
            this.BlockedListLabel.Name = "BlockedListLabel";
            // 
            // BlockedPlayersListBox
            // 
            this.BlockedPlayersListBox.AccessibleDescription = null;
            this.BlockedPlayersListBox.AccessibleName = null;
            resources.ApplyResources(this.BlockedPlayersListBox, "BlockedPlayersListBox");
            this.BlockedPlayersListBox.BackgroundImage = null;
            this.BlockedPlayersListBox.Font = null;
            this.BlockedPlayersListBox.FormattingEnabled = true;
            this.BlockedPlayersListBox.Name = "BlockedPlayersListBox";
            // 
            // MaxPlayersLabel
            // 
            this.MaxPlayersLabel.AccessibleDescription = null;
            this.MaxPlayersLabel.AccessibleName = null;
            resources.ApplyResources(this.MaxPlayersLabel, "MaxPlayersLabel");
            this.MaxPlayersLabel.Font = null;
            this.MaxPlayersLabel.Name = "MaxPlayersLabel";
            // 
            // MaxPlayers
            // 
            this.MaxPlayers.AccessibleDescription = null;
            this.MaxPlayers.AccessibleName = null;
            resources.ApplyResources(this.MaxPlayers, "MaxPlayers");
            this.MaxPlayers.BackgroundImage = null;
            this.MaxPlayers.Font = null;
            this.MaxPlayers.Name = "MaxPlayers";
            // 
            // ClearBlockButton
            // 
            this.ClearBlockButton.AccessibleDescription = null;
            this.ClearBlockButton.AccessibleName = null;
            resources.ApplyResources(this.ClearBlockButton, "ClearBlockButton");
            this.ClearBlockButton.BackgroundImage = null;
            this.ClearBlockButton.Font = null;
            this.ClearBlockButton.Name = "ClearBlockButton";
            this.ClearBlockButton.UseVisualStyleBackColor = true;
            this.ClearBlockButton.Click += new System.EventHandler(this.ClearBlockButton_Click);
            // 
            // RemoveBlockButton
            // 
            this.RemoveBlockButton.AccessibleDescription = null;
            this.RemoveBlockButton.AccessibleName = null;
            resources.ApplyResources(this.RemoveBlockButton, "RemoveBlockButton");
            this.RemoveBlockButton.BackgroundImage = null;
            this.RemoveBlockButton.Font = null;
            this.RemoveBlockButton.Name = "RemoveBlockButton";
            this.RemoveBlockButton.UseVisualStyleBackColor = true;
            this.RemoveBlockButton.Click += new System.EventHandler(this.RemoveBlockButton_Click);
            // 
            // AddBlockButton
            // 
            this.AddBlockButton.AccessibleDescription = null;
            this.AddBlockButton.AccessibleName = null;
            resources.ApplyResources(this.AddBlockButton, "AddBlockButton");
            this.AddBlockButton.BackgroundImage = null;
            this.AddBlockButton.Font = null;
            this.AddBlockButton.Name = "AddBlockButton";
            this.AddBlockButton.UseVisualStyleBackColor = true;
            this.AddBlockButton.Click += new System.EventHandler(this.AddBlockButton_Click);
            // 
            // ClearPetsButton
            // 
            this.ClearPetsButton.AccessibleDescription = null;
            this.ClearPetsButton.AccessibleName = null;
            resources.ApplyResources(this.ClearPetsButton, "ClearPetsButton");
            this.ClearPetsButton.BackgroundImage = null;
            this.ClearPetsButton.Font = null;
            this.ClearPetsButton.Name = "ClearPetsButton";
            this.ClearPetsButton.UseVisualStyleBackColor = true;
            this.ClearPetsButton.Click += new System.EventHandler(this.ClearPetsButton_Click);
            // 
            // RemovePetButton
            // 
            this.RemovePetButton.AccessibleDescription = null;
            this.RemovePetButton.AccessibleName = null;
            resources.ApplyResources(this.RemovePetButton, "RemovePetButton");
            this.RemovePetButton.BackgroundImage = null;
            this.RemovePetButton.Font = null;
            this.RemovePetButton.Name = "RemovePetButton";
            this.RemovePetButton.UseVisualStyleBackColor = true;
            this.RemovePetButton.Click += new System.EventHandler(this.RemovePetButton_Click);
            // 
            // AddPetButton
            // 
            this.AddPetButton.AccessibleDescription = null;
            this.AddPetButton.AccessibleName = null;
            resources.ApplyResources(this.AddPetButton, "AddPetButton");
            this.AddPetButton.BackgroundImage = null;
            this.AddPetButton.Font = null;
            this.AddPetButton.Name = "AddPetButton";
            this.AddPetButton.UseVisualStyleBackColor = true;
            this.AddPetButton.Click += new System.EventHandler(this.AddPetButton_Click);
            // 
            // Port
            // 
            this.Port.AccessibleDescription = null;
            this.Port.AccessibleName = null;
            resources.ApplyResources(this.Port, "Port");
            this.Port.BackgroundImage = null;
            this.Port.Font = null;
            this.Port.Name = "Port";
            // 
            // PortLabel
            // 
            this.PortLabel.AccessibleDescription = null;
            this.PortLabel.AccessibleName = null;
            resources.ApplyResources(this.PortLabel, "PortLabel");
            this.PortLabel.Font = null;
            this.PortLabel.Name = "PortLabel";
            // 
            // CharacterSettingsBorder
            // 
            this.CharacterSettingsBorder.AccessibleDescription = null;
            this.CharacterSettingsBorder.AccessibleName = null;
            resources.ApplyResources(this.CharacterSettingsBorder, "CharacterSettingsBorder");
            this.CharacterSettingsBorder.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.CharacterSettingsBorder.Font = null;
            this.CharacterSettingsBorder.Name = "CharacterSettingsBorder";
            // 
            // AccountSettingsBorder
            // 
            this.AccountSettingsBorder.AccessibleDescription = null;
            this.AccountSettingsBorder.AccessibleName = null;
            resources.ApplyResources(this.AccountSettingsBorder, "AccountSettingsBorder");
            this.AccountSettingsBorder.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.AccountSettingsBorder.Font = null;
            this.AccountSettingsBorder.Name = "AccountSettingsBorder";
            // 
            // Settings
            // 
            this.AcceptButton = this.OKButton;
            this.AccessibleDescription = null;
            this.AccessibleName = null;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackgroundImage = null;
            this.Controls.Add(this.Port);
            this.Controls.Add(this.PortLabel);
            this.Controls.Add(this.ClearPetsButton);
            this.Controls.Add(this.RemovePetButton);
            this.Controls.Add(this.AddPetButton);
            this.Controls.Add(this.ClearBlockButton);
            this.Controls.Add(this.RemoveBlockButton);
            this.Controls.Add(this.AddBlockButton);
            this.Controls.Add(this.MaxPlayers);
            this.Controls.Add(this.MaxPlayersLabel);
            this.Controls.Add(this.BlockedPlayersListBox);
            this.Controls.Add(this.BlockedListLabel);
            this.Controls.Add(this.PetsListBox);
            this.Controls.Add(this.PetsListLabel);
            this.Controls.Add(this.AccountSettingsLabel);
            this.Controls.Add(this.CharacterSettingsLabel);
            this.Controls.Add(this.CombatTabName);
            this.Controls.Add(this.CombatTabNameLabel);
            this.Controls.Add(this.CancelButton1);
            this.Controls.Add(this.OKButton);
            this.Controls.Add(this.CharacterSettingsBorder);
            this.Controls.Add(this.AccountSettingsBorder);
            this.Font = null;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = null;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Settings";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        public Settings() {
            InitializeComponent();
			// The closing handler reloads stored values on every close, whichever way the dialog
			// is dismissed.
			FormClosing += new FormClosingEventHandler(WindowClosing);
        }

        /// <summary>
        /// This hides Form.ShowDialog with new, so only calls made through a Settings-typed
        /// reference run ResetValues first; a call through a Form reference skips the reload.
        /// </summary>
        new public DialogResult ShowDialog() {
            ResetValues();
            return base.ShowDialog();
        }

        new public DialogResult ShowDialog(IWin32Window window) {
			ResetValues();
            return base.ShowDialog(window);
        }

        public void UpdatePetsList(String nameAdded, String nameRemoved) {

        }

        //Adds the pet to the list, keeping at most the 5 entries that the character's pet slots hold.
        private void AddPetButton_Click(object sender, EventArgs e) {                     
            // The using block disposes the NewPet dialog whether or not a name was entered.
            using (NewPet newPet = new NewPet()) {
                if (newPet.ShowDialog() == DialogResult.OK) {
                    String enteredName = newPet.GetName();
                    // An empty name is ignored and nothing is added or trimmed.
                    if ("".Equals(enteredName)) {
                        return;
                    }
                    // A name already in the list is not added again, so the list never holds
                    // duplicates from this button.
                    if (!PetsListBox.Items.Contains(enteredName)) {
                        PetsListBox.Items.Add(enteredName);
                    }
                
                    // Each click adds at most one name, so removing index 0 drops the earliest entry
                    // and keeps the list at 5.
                    if (PetsListBox.Items.Count > 5) {
                        PetsListBox.Items.RemoveAt(0);
                    }                 
                }
            }

            return;
        }

        private void RemovePetButton_Click(object sender, EventArgs e) {
            // SelectedIndex is -1 when nothing is selected, so clicking with no selection does
            // nothing.
            if (PetsListBox.SelectedIndex != -1) {
                PetsListBox.Items.RemoveAt(PetsListBox.SelectedIndex);
            }
        }

        private void ClearPetsButton_Click(object sender, EventArgs e) {
            PetsListBox.Items.Clear();
        }

        private void AddBlockButton_Click(object sender, EventArgs e) {
            using (NewBlocked newBlocked = new NewBlocked()) {
                if (newBlocked.ShowDialog() == DialogResult.OK) {
                    // The duplicate check below relies on how BlockedUser compares for equality,
                    // because ListBox.Items.Contains uses Equals.
                    CombatAnalysis.BlockedUser nb = new CombatAnalysis.BlockedUser(newBlocked.GetName(), newBlocked.GetIP());
                    if (!BlockedPlayersListBox.Items.Contains(nb)) {
                        BlockedPlayersListBox.Items.Add(nb);
                    }
                }
            }
        }

        private void RemoveBlockButton_Click(object sender, EventArgs e) {
            if (BlockedPlayersListBox.SelectedIndex != -1) {
                BlockedPlayersListBox.Items.RemoveAt(BlockedPlayersListBox.SelectedIndex);
            }
        }

        private void ClearBlockButton_Click(object sender, EventArgs e) {
            BlockedPlayersListBox.Items.Clear();
        }

        /// <summary>
        /// OKButton has no DialogResult of its own, so the dialog stays open until validation
        /// passes and DialogResult is set below; pressing Enter also lands here because OKButton is
        /// the AcceptButton.
        /// </summary>
        private void button1_Click(object sender, EventArgs e) {
            if (!AttemptToUpdateValues()) {
                return;
            }

            this.DialogResult = System.Windows.Forms.DialogResult.OK;
        }

        private void button2_Click(object sender, EventArgs e) {
            // Discards any edits in the controls before the dialog closes as Cancel.
            ResetValues();
            this.DialogResult = DialogResult.Cancel;
        }

        private void WindowClosing(object sender, System.ComponentModel.CancelEventArgs e) {
            // After OK this runs once the stored values already hold the accepted entries, so the
            // reload shows what was saved.
            ResetValues();
        }

        /// <summary>
        /// Each list box is cleared before AddRange, so calling this repeatedly never doubles its
        /// entries.
        /// </summary>
        private void ResetValues() {
            CombatTabName.Text = CombatAnalysis.combatTabName;
            PetsListBox.Items.Clear();
            // The pet list is filled from the keys of the current player's name-to-id map.
            PetsListBox.Items.AddRange(Players.player.petNamesToIds.Keys.ToArray());
            Port.Text = CombatAnalysis.internalPort.ToString();
            MaxPlayers.Text = CombatAnalysis.maxPlayers.ToString();
            BlockedPlayersListBox.Items.Clear();
            BlockedPlayersListBox.Items.AddRange(CombatAnalysis.blockedUsers.ToArray());
        }

        /// <summary>
        /// Returns false as soon as one field fails, having shown a message and changed nothing;
        /// only when all three fields pass are the stored values replaced and saved.
        /// </summary>
        private bool AttemptToUpdateValues() {
            //Validate all textboxes first, then do the saveini.

            // Validate Combat Tab Name
            if (Regex.Match(CombatTabName.Text.Trim(), "[^\\w]").Success) {
                MessageBox.Show(this, 
                    "Invalid Combat Tab Name entered. May only include alphanumeric characters and underscores.",
                    "Invalid Input",
                    MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                return false;
            }

            // Validate Max No. Players exists and is in range
            int maxPlayers;
            try {
                // Commas are stripped first, so "1,024" reads as 1024; empty text raises
                // FormatException and values beyond int range raise OverflowException.
                maxPlayers = Convert.ToInt32(MaxPlayers.Text.Trim().Replace(",", ""));
                // Throwing FormatException sends out-of-range numbers such as 1 or 25 to the same
                // message as unparsable text.
                if (maxPlayers < 2 || maxPlayers > 24) throw new FormatException();
            } catch (Exception e) when (e is FormatException || e is OverflowException) {
                MessageBox.Show(this, 
                    "Invalid Max No Players entered. Must enter a value between 2 and 24.",
                    "Invalid Input",
                    MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                return false;
            }

            // Validate Port entered exists and is in range
            int port;
            try {
                port = Convert.ToInt32(Port.Text.Trim().Replace(",", ""));
                if (port < 1 || port > 65535) throw new FormatException();

                // If value is below 1024, confirm reservation warning
                if (port < 1024 && MessageBox.Show(this,
                    "Ports below 1024 are usually reserved for special use. Are you sure you want to use port " + port + "?",
                    "Privileged Port No",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1) != System.Windows.Forms.DialogResult.Yes) {
                    return false;
                }
            } catch (Exception e) when (e is FormatException || e is OverflowException) {
                MessageBox.Show(this,
                    "Invalid Port No entered. Must enter a value between 0 and 65,535.",
                    "Invalid Input",
                    MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                return false;
            }

            // The text has already passed validation above, so parsing it again gives the same
            // numbers that were checked.
            CombatAnalysis.internalPort = Convert.ToInt32(Port.Text.Trim().Replace(",", ""));
            CombatAnalysis.maxPlayers = Convert.ToInt32(MaxPlayers.Text.Trim().Replace(",", ""));
            // The stored blocked list is replaced entirely, in list box order.
            CombatAnalysis.blockedUsers.Clear();
            for (int i = 0; i < BlockedPlayersListBox.Items.Count; i++) {
                CombatAnalysis.blockedUsers.Add((CombatAnalysis.BlockedUser)BlockedPlayersListBox.Items[i]);
            }
            IO.UpdateCombatTabName(CombatTabName.Text.Trim());
            var newPets = new List<String>();
            for (int i = 0; i < PetsListBox.Items.Count; i++) {
                newPets.Add(PetsListBox.Items[i].ToString());
            }
            // The pet names are passed in list box order.
            Players.instance.SetUserPets(newPets, false);
            // Each pet name is sent with the id found for it in the current player's name-to-id
            // map.
            for (int i = 0; i < newPets.Count; i++) {
                Networking.Send(NetworkMessages.Type.PetName, 
                    new NetworkMessages.StringIdMessage(newPets[i], Players.player.petNamesToIds[newPets[i]]));
            }

            // Saving comes last, after every in-memory value has been updated.
            CombatAnalysis.SaveIni();

            return true;
        }
    }
}
