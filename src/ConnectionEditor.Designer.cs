namespace WindowsFormsApplication1
{
	partial class ConnectionEditor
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
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(WindowsFormsApplication1.ConnectionEditor));
			this.SelectConnectionComboBox = new System.Windows.Forms.ComboBox();
			this.SelectConnectionLabel = new System.Windows.Forms.Label();
			this.NewConnectionButton = new System.Windows.Forms.Button();
			this.DeleteConnectionButton = new System.Windows.Forms.Button();
			this.IPAddressLabel = new System.Windows.Forms.Label();
			this.IPAddressTextBox = new System.Windows.Forms.TextBox();
			this.PortLabel = new System.Windows.Forms.Label();
			this.PortTextBox = new System.Windows.Forms.TextBox();
			this.OKButton = new System.Windows.Forms.Button();
			this.CancelButton1 = new System.Windows.Forms.Button();
			this.SuspendLayout();
			this.SelectConnectionComboBox.AccessibleDescription = null;
			this.SelectConnectionComboBox.AccessibleName = null;
			resources.ApplyResources(this.SelectConnectionComboBox, "SelectConnectionComboBox");
			this.SelectConnectionComboBox.BackgroundImage = null;
			this.SelectConnectionComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.SelectConnectionComboBox.Font = null;
			this.SelectConnectionComboBox.FormattingEnabled = true;
			this.SelectConnectionComboBox.Name = "SelectConnectionComboBox";
			this.SelectConnectionComboBox.SelectedIndexChanged += new System.EventHandler(this.comboBox1_SelectedIndexChanged);
			this.SelectConnectionLabel.AccessibleDescription = null;
			this.SelectConnectionLabel.AccessibleName = null;
			resources.ApplyResources(this.SelectConnectionLabel, "SelectConnectionLabel");
			this.SelectConnectionLabel.Font = null;
			this.SelectConnectionLabel.Name = "SelectConnectionLabel";
			this.NewConnectionButton.AccessibleDescription = null;
			this.NewConnectionButton.AccessibleName = null;
			resources.ApplyResources(this.NewConnectionButton, "NewConnectionButton");
			this.NewConnectionButton.BackgroundImage = null;
			this.NewConnectionButton.Font = null;
			this.NewConnectionButton.Name = "NewConnectionButton";
			this.NewConnectionButton.UseVisualStyleBackColor = true;
			this.NewConnectionButton.Click += new System.EventHandler(this.button1_Click);
			this.DeleteConnectionButton.AccessibleDescription = null;
			this.DeleteConnectionButton.AccessibleName = null;
			resources.ApplyResources(this.DeleteConnectionButton, "DeleteConnectionButton");
			this.DeleteConnectionButton.BackgroundImage = null;
			this.DeleteConnectionButton.Font = null;
			this.DeleteConnectionButton.Name = "DeleteConnectionButton";
			this.DeleteConnectionButton.UseVisualStyleBackColor = true;
			this.DeleteConnectionButton.Click += new System.EventHandler(this.button2_Click);
			this.IPAddressLabel.AccessibleDescription = null;
			this.IPAddressLabel.AccessibleName = null;
			resources.ApplyResources(this.IPAddressLabel, "IPAddressLabel");
			this.IPAddressLabel.Font = null;
			this.IPAddressLabel.Name = "IPAddressLabel";
			this.IPAddressTextBox.AccessibleDescription = null;
			this.IPAddressTextBox.AccessibleName = null;
			resources.ApplyResources(this.IPAddressTextBox, "IPAddressTextBox");
			this.IPAddressTextBox.BackgroundImage = null;
			this.IPAddressTextBox.Font = null;
			this.IPAddressTextBox.Name = "IPAddressTextBox";
			this.IPAddressTextBox.TextChanged += new System.EventHandler(this.textBox1_TextChanged);
			this.PortLabel.AccessibleDescription = null;
			this.PortLabel.AccessibleName = null;
			resources.ApplyResources(this.PortLabel, "PortLabel");
			this.PortLabel.Font = null;
			this.PortLabel.Name = "PortLabel";
			this.PortTextBox.AccessibleDescription = null;
			this.PortTextBox.AccessibleName = null;
			resources.ApplyResources(this.PortTextBox, "PortTextBox");
			this.PortTextBox.BackgroundImage = null;
			this.PortTextBox.Font = null;
			this.PortTextBox.Name = "PortTextBox";
			this.PortTextBox.TextChanged += new System.EventHandler(this.textBox2_TextChanged);
			this.OKButton.AccessibleDescription = null;
			this.OKButton.AccessibleName = null;
			resources.ApplyResources(this.OKButton, "OKButton");
			this.OKButton.BackgroundImage = null;
			this.OKButton.Font = null;
			this.OKButton.Name = "OKButton";
			this.OKButton.UseVisualStyleBackColor = true;
			this.OKButton.Click += new System.EventHandler(this.button3_Click);
			this.CancelButton1.AccessibleDescription = null;
			this.CancelButton1.AccessibleName = null;
			resources.ApplyResources(this.CancelButton1, "CancelButton1");
			this.CancelButton1.BackgroundImage = null;
			this.CancelButton1.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.CancelButton1.Font = null;
			this.CancelButton1.Name = "CancelButton1";
			this.CancelButton1.UseVisualStyleBackColor = true;
			this.CancelButton1.Click += new System.EventHandler(this.button4_Click);
			this.AcceptButton = this.OKButton;
			this.AccessibleDescription = null;
			this.AccessibleName = null;
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackgroundImage = null;
			this.Controls.Add(this.CancelButton1);
			this.Controls.Add(this.OKButton);
			this.Controls.Add(this.PortTextBox);
			this.Controls.Add(this.PortLabel);
			this.Controls.Add(this.IPAddressTextBox);
			this.Controls.Add(this.IPAddressLabel);
			this.Controls.Add(this.DeleteConnectionButton);
			this.Controls.Add(this.NewConnectionButton);
			this.Controls.Add(this.SelectConnectionLabel);
			this.Controls.Add(this.SelectConnectionComboBox);
			this.Font = null;
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Icon = null;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ConnectionEditor";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		#endregion

		private System.Windows.Forms.ComboBox SelectConnectionComboBox;
		private System.Windows.Forms.Label SelectConnectionLabel;
		private System.Windows.Forms.Button NewConnectionButton;
		private System.Windows.Forms.Button DeleteConnectionButton;
		private System.Windows.Forms.Label IPAddressLabel;
		private System.Windows.Forms.TextBox IPAddressTextBox;
		private System.Windows.Forms.Label PortLabel;
		private System.Windows.Forms.TextBox PortTextBox;
		private System.Windows.Forms.Button OKButton;
		private System.Windows.Forms.Button CancelButton1;
	}
}
