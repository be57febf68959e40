namespace WindowsFormsApplication1
{
    partial class CombatAnalysis
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.ConnectionLabel = new System.Windows.Forms.Label();
            this.ConnectionComboBox = new System.Windows.Forms.ComboBox();
            this.ConnectionsButton = new System.Windows.Forms.Button();
            this.IPAddressLabel = new System.Windows.Forms.Label();
            this.IPAddressTextBox = new System.Windows.Forms.TextBox();
            this.PortLabel = new System.Windows.Forms.Label();
            this.PortTextBox = new System.Windows.Forms.TextBox();
            this.HostButton = new System.Windows.Forms.Button();
            this.ConnectButton = new System.Windows.Forms.Button();
            this.DisconnectButton = new System.Windows.Forms.Button();
            this.SettingsButton = new System.Windows.Forms.Button();
            this.PlayersLabel = new System.Windows.Forms.Label();
            this.PlayersListBox = new System.Windows.Forms.ListBox();
            this.ConnectionStatusLabel = new System.Windows.Forms.Label();
            this.ParseStatusLabel = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // ConnectionLabel
            // 
            this.ConnectionLabel.AutoSize = true;
            this.ConnectionLabel.Location = new System.Drawing.Point(12, 15);
            this.ConnectionLabel.Name = "ConnectionLabel";
            this.ConnectionLabel.TabIndex = 0;
            this.ConnectionLabel.Text = "Connection:";
            // 
            // ConnectionComboBox
            // 
            this.ConnectionComboBox.Location = new System.Drawing.Point(90, 12);
            this.ConnectionComboBox.Name = "ConnectionComboBox";
            this.ConnectionComboBox.Size = new System.Drawing.Size(170, 21);
            this.ConnectionComboBox.TabIndex = 1;
            this.ConnectionComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.ConnectionComboBox.SelectedIndexChanged += new System.EventHandler(this.ConnectionComboBox_SelectedIndexChanged);
            // 
            // ConnectionsButton
            // 
            this.ConnectionsButton.Location = new System.Drawing.Point(268, 10);
            this.ConnectionsButton.Name = "ConnectionsButton";
            this.ConnectionsButton.Size = new System.Drawing.Size(100, 25);
            this.ConnectionsButton.TabIndex = 2;
            this.ConnectionsButton.Text = "Connections...";
            this.ConnectionsButton.UseVisualStyleBackColor = true;
            this.ConnectionsButton.Click += new System.EventHandler(this.ConnectionsButton_Click);
            // 
            // IPAddressLabel
            // 
            this.IPAddressLabel.AutoSize = true;
            this.IPAddressLabel.Location = new System.Drawing.Point(12, 45);
            this.IPAddressLabel.Name = "IPAddressLabel";
            this.IPAddressLabel.TabIndex = 3;
            this.IPAddressLabel.Text = "IP Address:";
            // 
            // IPAddressTextBox
            // 
            this.IPAddressTextBox.Location = new System.Drawing.Point(90, 42);
            this.IPAddressTextBox.Name = "IPAddressTextBox";
            this.IPAddressTextBox.Size = new System.Drawing.Size(170, 20);
            this.IPAddressTextBox.TabIndex = 4;
            // 
            // PortLabel
            // 
            this.PortLabel.AutoSize = true;
            this.PortLabel.Location = new System.Drawing.Point(12, 75);
            this.PortLabel.Name = "PortLabel";
            this.PortLabel.TabIndex = 5;
            this.PortLabel.Text = "Port:";
            // 
            // PortTextBox
            // 
            this.PortTextBox.Location = new System.Drawing.Point(90, 72);
            this.PortTextBox.Name = "PortTextBox";
            this.PortTextBox.Size = new System.Drawing.Size(70, 20);
            this.PortTextBox.TabIndex = 6;
            // 
            // HostButton
            // 
            this.HostButton.Location = new System.Drawing.Point(12, 105);
            this.HostButton.Name = "HostButton";
            this.HostButton.Size = new System.Drawing.Size(80, 25);
            this.HostButton.TabIndex = 7;
            this.HostButton.Text = "Host";
            this.HostButton.UseVisualStyleBackColor = true;
            this.HostButton.Click += new System.EventHandler(this.HostButton_Click);
            // 
            // ConnectButton
            // 
            this.ConnectButton.Location = new System.Drawing.Point(98, 105);
            this.ConnectButton.Name = "ConnectButton";
            this.ConnectButton.Size = new System.Drawing.Size(80, 25);
            this.ConnectButton.TabIndex = 8;
            this.ConnectButton.Text = "Connect";
            this.ConnectButton.UseVisualStyleBackColor = true;
            this.ConnectButton.Click += new System.EventHandler(this.ConnectButton_Click);
            // 
            // DisconnectButton
            // 
            this.DisconnectButton.Location = new System.Drawing.Point(184, 105);
            this.DisconnectButton.Name = "DisconnectButton";
            this.DisconnectButton.Size = new System.Drawing.Size(90, 25);
            this.DisconnectButton.TabIndex = 9;
            this.DisconnectButton.Text = "Disconnect";
            this.DisconnectButton.UseVisualStyleBackColor = true;
            this.DisconnectButton.Enabled = false;
            this.DisconnectButton.Click += new System.EventHandler(this.DisconnectButton_Click);
            // 
            // SettingsButton
            // 
            this.SettingsButton.Location = new System.Drawing.Point(288, 105);
            this.SettingsButton.Name = "SettingsButton";
            this.SettingsButton.Size = new System.Drawing.Size(80, 25);
            this.SettingsButton.TabIndex = 10;
            this.SettingsButton.Text = "Settings...";
            this.SettingsButton.UseVisualStyleBackColor = true;
            this.SettingsButton.Click += new System.EventHandler(this.SettingsButton_Click);
            // 
            // PlayersLabel
            // 
            this.PlayersLabel.AutoSize = true;
            this.PlayersLabel.Location = new System.Drawing.Point(12, 140);
            this.PlayersLabel.Name = "PlayersLabel";
            this.PlayersLabel.TabIndex = 11;
            this.PlayersLabel.Text = "Players:";
            // 
            // PlayersListBox
            // 
            this.PlayersListBox.Location = new System.Drawing.Point(12, 158);
            this.PlayersListBox.Name = "PlayersListBox";
            this.PlayersListBox.Size = new System.Drawing.Size(356, 121);
            this.PlayersListBox.TabIndex = 12;
            // 
            // ConnectionStatusLabel
            // 
            this.ConnectionStatusLabel.AutoSize = true;
            this.ConnectionStatusLabel.Location = new System.Drawing.Point(12, 288);
            this.ConnectionStatusLabel.Name = "ConnectionStatusLabel";
            this.ConnectionStatusLabel.TabIndex = 13;
            this.ConnectionStatusLabel.Text = "Not Connected";
            // 
            // ParseStatusLabel
            // 
            this.ParseStatusLabel.AutoSize = true;
            this.ParseStatusLabel.Location = new System.Drawing.Point(12, 308);
            this.ParseStatusLabel.Name = "ParseStatusLabel";
            this.ParseStatusLabel.TabIndex = 14;
            this.ParseStatusLabel.Text = "No Logs Found";
            // 
            // CombatAnalysis
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(380, 330);
            this.Controls.Add(this.ParseStatusLabel);
            this.Controls.Add(this.ConnectionStatusLabel);
            this.Controls.Add(this.PlayersListBox);
            this.Controls.Add(this.PlayersLabel);
            this.Controls.Add(this.SettingsButton);
            this.Controls.Add(this.DisconnectButton);
            this.Controls.Add(this.ConnectButton);
            this.Controls.Add(this.HostButton);
            this.Controls.Add(this.PortTextBox);
            this.Controls.Add(this.PortLabel);
            this.Controls.Add(this.IPAddressTextBox);
            this.Controls.Add(this.IPAddressLabel);
            this.Controls.Add(this.ConnectionsButton);
            this.Controls.Add(this.ConnectionComboBox);
            this.Controls.Add(this.ConnectionLabel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "CombatAnalysis";
            this.Text = "Combat Analysis";
            this.Load += new System.EventHandler(this.CombatAnalysis_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label ConnectionLabel;
        public System.Windows.Forms.ComboBox ConnectionComboBox;
        private System.Windows.Forms.Button ConnectionsButton;
        private System.Windows.Forms.Label IPAddressLabel;
        public System.Windows.Forms.TextBox IPAddressTextBox;
        private System.Windows.Forms.Label PortLabel;
        public System.Windows.Forms.TextBox PortTextBox;
        private System.Windows.Forms.Button HostButton;
        private System.Windows.Forms.Button ConnectButton;
        private System.Windows.Forms.Button DisconnectButton;
        private System.Windows.Forms.Button SettingsButton;
        private System.Windows.Forms.Label PlayersLabel;
        private System.Windows.Forms.ListBox PlayersListBox;
        private System.Windows.Forms.Label ConnectionStatusLabel;
        private System.Windows.Forms.Label ParseStatusLabel;
    }
}
