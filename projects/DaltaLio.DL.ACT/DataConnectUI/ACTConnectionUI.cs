using System;
using System.Windows.Forms;
using EVRIVIK.Common;
using DaltaLio.DL.DataAccess;
using DaltaLio.DL.DataConnectUI;
using DaltaLio.DL.ACT.DataAccess;

namespace DaltaLio.DL.ACT.DataConnectUI
{
	/// <summary>
	/// Connection editor of the ACT! providers: the database (.pad), user, password and group of
	/// an ActConnectionInfo.
	/// </summary>
	public class ACTConnectionUI : DAConnectionUI
	{
		public ACTConnectionUI()
		{
			InitializeComponent();
		}

		public string Database
		{
			get { return txtDatabase.Text.ToEmptyIfBlank(); }
			set { txtDatabase.Text = value; }
		}

		public string UserId
		{
			get { return txtUser.Text; }
			set { txtUser.Text = value; }
		}

		public string Password
		{
			get { return txtPassword.Text; }
			set { txtPassword.Text = value; }
		}

		public string Group
		{
			get { return txtGroup.Text.ToEmptyIfBlank(); }
			set { txtGroup.Text = value; }
		}

		protected override void _Initialize(DAConnectionInfo daInfo)
		{
			ActConnectionInfo info = (ActConnectionInfo)daInfo;

			Database = info.Database;
			UserId = info.UserId;
			Password = info.Password;
			Group = info.Group;
		}

		protected override DAConnectionInfo _GetConnectionInfo()
		{
			return new ActConnectionInfo(Database, UserId, Password, Group);
		}

		/// <summary>
		/// An empty database field takes the database that ACT! opened last.
		/// </summary>
		public override void ApplyDefaults()
		{
			base.ApplyDefaults();

			if (Database.Length == 0)
				Database = ACTConnection.GetLastUsedDatabase();
		}

		public override void Reset()
		{
			base.Reset();

			Database = "";
			UserId = "";
			Password = "";
			Group = "";
		}

		private void txtDatabase_ButtonClick(object sender, DevExpress.XtraEditors.Controls.ButtonPressedEventArgs e)
		{
			// A cancelled dialog or an empty name leaves the current database unchanged.
			if (dlgOpenFile.ShowDialog() == DialogResult.OK && dlgOpenFile.FileName.Length > 0)
				Database = dlgOpenFile.FileName;
		}

		#region Component Designer generated code
		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.OpenFileDialog dlgOpenFile;
		private DevExpress.XtraEditors.LabelControl lblDatabase;
		private DevExpress.XtraEditors.LabelControl lblUser;
		private DevExpress.XtraEditors.LabelControl lblPassword;
		private DevExpress.XtraEditors.LabelControl lblGroup;
		private DevExpress.XtraEditors.ButtonEdit txtDatabase;
		private DevExpress.XtraEditors.TextEdit txtUser;
		private DevExpress.XtraEditors.TextEdit txtPassword;
		private DevExpress.XtraEditors.TextEdit txtGroup;

		private void InitializeComponent()
		{
			this.dlgOpenFile = new System.Windows.Forms.OpenFileDialog();
			this.lblDatabase = new DevExpress.XtraEditors.LabelControl();
			this.lblUser = new DevExpress.XtraEditors.LabelControl();
			this.lblPassword = new DevExpress.XtraEditors.LabelControl();
			this.lblGroup = new DevExpress.XtraEditors.LabelControl();
			this.txtDatabase = new DevExpress.XtraEditors.ButtonEdit();
			this.txtUser = new DevExpress.XtraEditors.TextEdit();
			this.txtPassword = new DevExpress.XtraEditors.TextEdit();
			this.txtGroup = new DevExpress.XtraEditors.TextEdit();
			((System.ComponentModel.ISupportInitialize)(this.txtDatabase.Properties)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.txtUser.Properties)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.txtPassword.Properties)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.txtGroup.Properties)).BeginInit();
			this.SuspendLayout();
			// 
			// dlgOpenFile
			// 
			this.dlgOpenFile.DefaultExt = ActConnectionInfo.ValidExt;
			this.dlgOpenFile.Filter = "ACT! Database|*." + ActConnectionInfo.ValidExt;
			// 
			// lblDatabase
			// 
			this.lblDatabase.Location = new System.Drawing.Point(5, 10);
			this.lblDatabase.Name = "lblDatabase";
			this.lblDatabase.Text = "Database";
			// 
			// lblUser
			// 
			this.lblUser.Location = new System.Drawing.Point(5, 40);
			this.lblUser.Name = "lblUser";
			this.lblUser.Text = "User";
			// 
			// lblPassword
			// 
			this.lblPassword.Location = new System.Drawing.Point(5, 70);
			this.lblPassword.Name = "lblPassword";
			this.lblPassword.Text = "Password";
			// 
			// lblGroup
			// 
			this.lblGroup.Location = new System.Drawing.Point(5, 100);
			this.lblGroup.Name = "lblGroup";
			this.lblGroup.Text = "Group";
			// 
			// txtDatabase
			// 
			this.txtDatabase.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
			| System.Windows.Forms.AnchorStyles.Right)));
			this.txtDatabase.Location = new System.Drawing.Point(88, 10);
			this.txtDatabase.Name = "txtDatabase";
			this.txtDatabase.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
			new DevExpress.XtraEditors.Controls.EditorButton()});
			this.txtDatabase.Properties.LookAndFeel.SkinName = "Blue";
			this.txtDatabase.Properties.LookAndFeel.UseDefaultLookAndFeel = false;
			this.txtDatabase.Size = new System.Drawing.Size(437, 22);
			this.txtDatabase.TabIndex = 0;
			this.txtDatabase.ButtonClick += new DevExpress.XtraEditors.Controls.ButtonPressedEventHandler(this.txtDatabase_ButtonClick);
			// 
			// txtUser
			// 
			this.txtUser.Location = new System.Drawing.Point(88, 40);
			this.txtUser.Name = "txtUser";
			this.txtUser.Properties.LookAndFeel.SkinName = "Blue";
			this.txtUser.Properties.LookAndFeel.UseDefaultLookAndFeel = false;
			this.txtUser.Size = new System.Drawing.Size(200, 22);
			this.txtUser.TabIndex = 1;
			// 
			// txtPassword
			// 
			this.txtPassword.Location = new System.Drawing.Point(88, 70);
			this.txtPassword.Name = "txtPassword";
			this.txtPassword.Properties.LookAndFeel.SkinName = "Blue";
			this.txtPassword.Properties.LookAndFeel.UseDefaultLookAndFeel = false;
			this.txtPassword.Properties.PasswordChar = '*';
			this.txtPassword.Size = new System.Drawing.Size(200, 22);
			this.txtPassword.TabIndex = 2;
			// 
			// txtGroup
			// 
			this.txtGroup.Location = new System.Drawing.Point(88, 100);
			this.txtGroup.Name = "txtGroup";
			this.txtGroup.Properties.LookAndFeel.SkinName = "Blue";
			this.txtGroup.Properties.LookAndFeel.UseDefaultLookAndFeel = false;
			this.txtGroup.Size = new System.Drawing.Size(200, 22);
			this.txtGroup.TabIndex = 3;
			// 
			// ACTConnectionUI
			// 
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
			this.Controls.Add(this.txtGroup);
			this.Controls.Add(this.txtPassword);
			this.Controls.Add(this.txtUser);
			this.Controls.Add(this.txtDatabase);
			this.Controls.Add(this.lblGroup);
			this.Controls.Add(this.lblPassword);
			this.Controls.Add(this.lblUser);
			this.Controls.Add(this.lblDatabase);
			this.Name = "ACTConnectionUI";
			this.Size = new System.Drawing.Size(529, 130);
			((System.ComponentModel.ISupportInitialize)(this.txtDatabase.Properties)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.txtUser.Properties)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.txtPassword.Properties)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.txtGroup.Properties)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion
	}
}
