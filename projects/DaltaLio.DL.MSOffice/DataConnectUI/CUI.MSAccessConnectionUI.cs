/*
 * Provides the settings panel for an Access database connection: a file path box with a browse
 * button, plus user id and password boxes. The hosting provider passes a description and an
 * extension, which become the file dialog's filter. The base class drives the panel through
 * _Initialize, which copies a stored MSAccessConnectionInfo into the three boxes. It reads the
 * panel back through _GetConnectionInfo, which builds a new info object from their current text.
 * Clicking the path button or double-clicking the path box opens the dialog and copies the chosen
 * file into the path box.
 */
using System;
using System.IO;

using System.Windows.Forms;

using EVRIVIK.Common;

using DaltaLio.DL.DataAccess;
using DaltaLio.DL.MSOffice.DataAccess;

namespace DaltaLio.DL.MSOffice.DataConnectUI
{
	public class MSAccessConnectionUI : DL.DataConnectUI.DAConnectionUI
	{
        private System.ComponentModel.IContainer components;
        private DevExpress.XtraEditors.ButtonEdit txtFilePath;
        private System.Windows.Forms.OpenFileDialog dlgFile;
		private DevExpress.XtraEditors.LabelControl labelControl2;
		private DevExpress.XtraEditors.TextEdit txtPWD;
		private DevExpress.XtraEditors.LabelControl labelControl1;
		private DevExpress.XtraEditors.TextEdit txtUID;
		private DevExpress.XtraEditors.LabelControl lblFile;

		public MSAccessConnectionUI(string desc, string ext)
		{
			InitializeComponent();
			// Must run after InitializeComponent, which creates dlgFile and assigns its designer
			// filter; this call replaces that filter with the single extension the caller gave.
			this.SetFilter(desc, ext);
		}
		
		public string FilePath
		{
            get {return txtFilePath.Text.ToEmptyIfBlank();}
            set {txtFilePath.Text = value;}
        }
		
		public string User
		{
            get {return txtUID.Text.ToEmptyIfBlank();}
            set {txtUID.Text = value;}
        }

		public string Password
		{
			get {return txtPWD.Text.ToEmptyIfBlank();}
			set {txtPWD.Text = value;}
		}

		public class AccessVersion
		{		
			public AccessVersion(string val, string desc, string ext)
			{
				this.Value = val;
				this.DisplayText = desc;
				this.Extension = ext;
			}
			
			public string Value {get; set;}
			
			public string DisplayText {get; set;}
			
			public string Extension {get; set;}
		}
		
		private void SetFilter(string desc, string ext)
		{
			var dlg = this.dlgFile;
			// For example, desc "MS Access 2000-2003 Database (mdb)" and ext "mdb" give "MS Access
			// 2000-2003 Database (mdb) (*.mdb)|*.mdb".
			dlg.Filter = string.Format("{0} (*.{1})|*.{1}", desc, ext);
		}
		
		protected override void _Initialize(DAConnectionInfo daInfo)
		{
			// The cast throws InvalidCastException if the base passes any other connection info
			// type.
			var accInfo = (MSAccessConnectionInfo)daInfo;
			this.FilePath = accInfo.FileName;
			this.User = accInfo.User;
			this.Password = accInfo.Password;
		}

		protected override DAConnectionInfo _GetConnectionInfo()
		{
			return new MSAccessConnectionInfo(this.FilePath, this.User, this.Password);
		}

		private void SelectFile()
		{
			var dlg = this.dlgFile;
			dlg.ShowDialog();
			// An empty FileName leaves the path box as it was.
			if (dlg.FileName.Length > 0)
				txtFilePath.Text = dlg.FileName;
		}
		
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if( components != null )
					components.Dispose();
			}
			base.Dispose( disposing );
		}

        #region Component Designer generated code

        private void InitializeComponent()
        {
			DevExpress.Utils.SerializableAppearanceObject serializableAppearanceObject1 = new DevExpress.Utils.SerializableAppearanceObject();
			this.txtFilePath = new DevExpress.XtraEditors.ButtonEdit();
			this.dlgFile = new System.Windows.Forms.OpenFileDialog();
			this.labelControl2 = new DevExpress.XtraEditors.LabelControl();
			this.txtPWD = new DevExpress.XtraEditors.TextEdit();
			this.labelControl1 = new DevExpress.XtraEditors.LabelControl();
			this.txtUID = new DevExpress.XtraEditors.TextEdit();
			this.lblFile = new DevExpress.XtraEditors.LabelControl();
			((System.ComponentModel.ISupportInitialize)(this.txtFilePath.Properties)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.txtPWD.Properties)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.txtUID.Properties)).BeginInit();
			this.SuspendLayout();
			// 
			// txtFilePath
			// 
			this.txtFilePath.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
			this.txtFilePath.Location = new System.Drawing.Point(88, 14);
			this.txtFilePath.Margin = new System.Windows.Forms.Padding(4);
			this.txtFilePath.Name = "txtFilePath";
			this.txtFilePath.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo, "", -1, true, true, false, DevExpress.XtraEditors.ImageLocation.MiddleCenter, null, new DevExpress.Utils.KeyShortcut(System.Windows.Forms.Keys.Insert), serializableAppearanceObject1, "", null, null, false)});
			this.txtFilePath.Properties.LookAndFeel.SkinName = "Blue";
			this.txtFilePath.Properties.LookAndFeel.UseDefaultLookAndFeel = false;
			this.txtFilePath.Size = new System.Drawing.Size(458, 22);
			this.txtFilePath.TabIndex = 1;
			this.txtFilePath.ButtonClick += new DevExpress.XtraEditors.Controls.ButtonPressedEventHandler(this.txtFilePath_ButtonClick);
			this.txtFilePath.EditValueChanged += new System.EventHandler(this.txtFilePath_EditValueChanged);
			this.txtFilePath.DoubleClick += new System.EventHandler(this.txtFilePath_DoubleClick);
			// 
			// dlgFile
			// 
			this.dlgFile.Filter = "MS Access Database (*.mdb; *.accdb)|*.mdb;*.accdb";
			this.dlgFile.Tag = "MS Access Database|*.MDB;*.ACCDB";
			// 
			// labelControl2
			// 
			this.labelControl2.Location = new System.Drawing.Point(7, 74);
			this.labelControl2.Margin = new System.Windows.Forms.Padding(4);
			this.labelControl2.Name = "labelControl2";
			this.labelControl2.Size = new System.Drawing.Size(55, 16);
			this.labelControl2.TabIndex = 25;
			this.labelControl2.Text = "Password";
			// 
			// txtPWD
			// 
			this.txtPWD.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
			this.txtPWD.Location = new System.Drawing.Point(88, 70);
			this.txtPWD.Margin = new System.Windows.Forms.Padding(4);
			this.txtPWD.Name = "txtPWD";
			this.txtPWD.Properties.LookAndFeel.SkinName = "Blue";
			this.txtPWD.Properties.LookAndFeel.UseDefaultLookAndFeel = false;
			this.txtPWD.Properties.PasswordChar = '*';
			this.txtPWD.Size = new System.Drawing.Size(458, 22);
			this.txtPWD.TabIndex = 3;
			// 
			// labelControl1
			// 
			this.labelControl1.Location = new System.Drawing.Point(7, 45);
			this.labelControl1.Margin = new System.Windows.Forms.Padding(4);
			this.labelControl1.Name = "labelControl1";
			this.labelControl1.Size = new System.Drawing.Size(41, 16);
			this.labelControl1.TabIndex = 23;
			this.labelControl1.Text = "User Id";
			// 
			// txtUID
			// 
			this.txtUID.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
			this.txtUID.Location = new System.Drawing.Point(88, 42);
			this.txtUID.Margin = new System.Windows.Forms.Padding(4);
			this.txtUID.Name = "txtUID";
			this.txtUID.Properties.LookAndFeel.SkinName = "Blue";
			this.txtUID.Properties.LookAndFeel.UseDefaultLookAndFeel = false;
			this.txtUID.Size = new System.Drawing.Size(458, 22);
			this.txtUID.TabIndex = 2;
			// 
			// lblFile
			// 
			this.lblFile.Location = new System.Drawing.Point(7, 17);
			this.lblFile.Margin = new System.Windows.Forms.Padding(4);
			this.lblFile.Name = "lblFile";
			this.lblFile.Size = new System.Drawing.Size(20, 16);
			this.lblFile.TabIndex = 21;
			this.lblFile.Text = "File";
			// 
			// MSAccessConnectionUI
			// 
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
			this.Controls.Add(this.txtFilePath);
			this.Controls.Add(this.labelControl2);
			this.Controls.Add(this.txtPWD);
			this.Controls.Add(this.labelControl1);
			this.Controls.Add(this.txtUID);
			this.Controls.Add(this.lblFile);
			this.Margin = new System.Windows.Forms.Padding(4);
			this.Name = "MSAccessConnectionUI";
			this.Size = new System.Drawing.Size(550, 107);
			((System.ComponentModel.ISupportInitialize)(this.txtFilePath.Properties)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.txtPWD.Properties)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.txtUID.Properties)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();
		}
        #endregion

        private void txtFilePath_ButtonClick(object sender, DevExpress.XtraEditors.Controls.ButtonPressedEventArgs e)
        {
            this.SelectFile();
        }

		private void txtFilePath_DoubleClick(object sender, System.EventArgs e)
		{
			SelectFile();
        }

		private void txtFilePath_EditValueChanged(object sender, System.EventArgs e) {

		}
    }
}
