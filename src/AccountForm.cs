/*
 * A modal dialog for editing a user name and password. The caller sets m_tUserName and m_tPassword
 * before showing it. On Load the form swaps the designer captions for localized strings and fills
 * the text boxes from those fields. OK copies the edited text back into the fields. Cancel leaves
 * both fields as they were.
 */
using System;
using System.Windows.Forms;

namespace CaldaRa
{
	public class AccountForm : System.Windows.Forms.Form
	{
		private System.ComponentModel.IContainer components;
		private MainMenu AccountMenu;
		private MenuItem OkMenuItem;
		private MenuItem CancelMenuItem;
		private Label UserNameLabel;
		private TextBox UserNameTextBox;
		private Label PasswordLabel;
		private TextBox PasswordTextBox;

		/// <summary>
		/// The caller reads these after the dialog returns. They change only when OK is chosen.
		/// </summary>
		public string m_tUserName = "";
		public string m_tPassword = "";

		#region Windows Forms Designer generated code

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.AccountMenu = new System.Windows.Forms.MainMenu();
			this.OkMenuItem = new System.Windows.Forms.MenuItem();
			this.CancelMenuItem = new System.Windows.Forms.MenuItem();
			this.UserNameLabel = new System.Windows.Forms.Label();
			this.UserNameTextBox = new System.Windows.Forms.TextBox();
			this.PasswordLabel = new System.Windows.Forms.Label();
			this.PasswordTextBox = new System.Windows.Forms.TextBox();
			this.SuspendLayout();
			// 
			// AccountMenu
			// 
			this.AccountMenu.MenuItems.Add(this.OkMenuItem);
			this.AccountMenu.MenuItems.Add(this.CancelMenuItem);
			// 
			// OkMenuItem
			// 
			this.OkMenuItem.Text = "OK";
			this.OkMenuItem.Click += new System.EventHandler(this.OkMenuItem_Click);
			// 
			// CancelMenuItem
			// 
			this.CancelMenuItem.Text = "Cancel";
			this.CancelMenuItem.Click += new System.EventHandler(this.CancelMenuItem_Click);
			// 
			// UserNameLabel
			// 
			this.UserNameLabel.Location = new System.Drawing.Point(8, 8);
			this.UserNameLabel.Name = "UserNameLabel";
			this.UserNameLabel.Size = new System.Drawing.Size(224, 20);
			this.UserNameLabel.Text = "User name:";
			// 
			// UserNameTextBox
			// 
			this.UserNameTextBox.Location = new System.Drawing.Point(8, 30);
			this.UserNameTextBox.Name = "UserNameTextBox";
			this.UserNameTextBox.Size = new System.Drawing.Size(224, 21);
			this.UserNameTextBox.TabIndex = 0;
			// 
			// PasswordLabel
			// 
			this.PasswordLabel.Location = new System.Drawing.Point(8, 60);
			this.PasswordLabel.Name = "PasswordLabel";
			this.PasswordLabel.Size = new System.Drawing.Size(224, 20);
			this.PasswordLabel.Text = "Password:";
			// 
			// PasswordTextBox
			// 
			this.PasswordTextBox.Location = new System.Drawing.Point(8, 82);
			this.PasswordTextBox.Name = "PasswordTextBox";
			this.PasswordTextBox.PasswordChar = '*';
			this.PasswordTextBox.Size = new System.Drawing.Size(224, 21);
			this.PasswordTextBox.TabIndex = 1;
			// 
			// AccountForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.ClientSize = new System.Drawing.Size(240, 268);
			this.Controls.Add(this.PasswordTextBox);
			this.Controls.Add(this.PasswordLabel);
			this.Controls.Add(this.UserNameTextBox);
			this.Controls.Add(this.UserNameLabel);
			this.Menu = this.AccountMenu;
			this.Name = "AccountForm";
			this.Text = "mellazo Account";
			this.Load += new System.EventHandler(this.AccountForm_Load);
			this.ResumeLayout(false);
		}

		#endregion

		public AccountForm()
		{
			InitializeComponent();
		}

		private void AccountForm_Load(object sender, System.EventArgs e)
		{
			Text = CaldaRa.Properties.Text.STR_mellazoAccountView_1;
			UserNameLabel.Text = CaldaRa.Properties.Text.STR_mellazoAccountView_3;
			PasswordLabel.Text = CaldaRa.Properties.Text.STR_mellazoAccountView_4;
			OkMenuItem.Text = CaldaRa.Properties.Text.STR_mellazoMenuOk;
			CancelMenuItem.Text = CaldaRa.Properties.Text.STR_mellazoMenuCancel;

			UserNameTextBox.Text = m_tUserName;
			PasswordTextBox.Text = m_tPassword;
		}

		private void OkMenuItem_Click(object sender, System.EventArgs e)
		{
			m_tUserName = UserNameTextBox.Text;
			m_tPassword = PasswordTextBox.Text;
			// Setting DialogResult on a form shown modally closes it, so the handler needs no
			// explicit Close.
			DialogResult = DialogResult.OK;
		}

		private void CancelMenuItem_Click(object sender, System.EventArgs e)
		{
			DialogResult = DialogResult.Cancel;
		}
	}
}
