namespace WindowsFormsApplication1
{
	partial class SelectUsernameWindow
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
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(WindowsFormsApplication1.SelectUsernameWindow));
			this.OKButton = new System.Windows.Forms.Button();
			this.ExitButton = new System.Windows.Forms.Button();
			this.SelectUsernameLabel = new System.Windows.Forms.Label();
			this.SelectUsernameComboBox = new System.Windows.Forms.ComboBox();
			this.SuspendLayout();
			this.OKButton.AccessibleDescription = null;
			this.OKButton.AccessibleName = null;
			resources.ApplyResources(this.OKButton, "OKButton");
			this.OKButton.BackgroundImage = null;
			this.OKButton.Font = null;
			this.OKButton.Name = "OKButton";
			this.OKButton.UseVisualStyleBackColor = true;
			this.OKButton.Click += new System.EventHandler(this.button1_Click);
			this.ExitButton.AccessibleDescription = null;
			this.ExitButton.AccessibleName = null;
			resources.ApplyResources(this.ExitButton, "ExitButton");
			this.ExitButton.BackgroundImage = null;
			this.ExitButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.ExitButton.Font = null;
			this.ExitButton.Name = "ExitButton";
			this.ExitButton.UseVisualStyleBackColor = true;
			this.ExitButton.Click += new System.EventHandler(this.button2_Click);
			this.SelectUsernameLabel.AccessibleDescription = null;
			this.SelectUsernameLabel.AccessibleName = null;
			resources.ApplyResources(this.SelectUsernameLabel, "SelectUsernameLabel");
			this.SelectUsernameLabel.Font = null;
			this.SelectUsernameLabel.Name = "SelectUsernameLabel";
			this.SelectUsernameComboBox.AccessibleDescription = null;
			this.SelectUsernameComboBox.AccessibleName = null;
			resources.ApplyResources(this.SelectUsernameComboBox, "SelectUsernameComboBox");
			this.SelectUsernameComboBox.BackgroundImage = null;
			this.SelectUsernameComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.SelectUsernameComboBox.Font = null;
			this.SelectUsernameComboBox.FormattingEnabled = true;
			this.SelectUsernameComboBox.Name = "SelectUsernameComboBox";
			this.AcceptButton = this.OKButton;
			this.AccessibleDescription = null;
			this.AccessibleName = null;
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackgroundImage = null;
			this.CancelButton = this.ExitButton;
			this.Controls.Add(this.SelectUsernameComboBox);
			this.Controls.Add(this.SelectUsernameLabel);
			this.Controls.Add(this.ExitButton);
			this.Controls.Add(this.OKButton);
			this.Font = null;
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Icon = null;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "SelectUsernameWindow";
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		#endregion

        private System.Windows.Forms.Button OKButton;
        private System.Windows.Forms.Button ExitButton;
        private System.Windows.Forms.Label SelectUsernameLabel;
        private System.Windows.Forms.ComboBox SelectUsernameComboBox;
	}
}
