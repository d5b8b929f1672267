/*
 * Provides the settings panel for a native Excel connection: a file path box and a check box for
 * treating the first row as field names. The base class loads the panel from a
 * NativeExcelConnectionInfo through _Initialize, reads it back through _GetConnectionInfo and
 * clears it through Reset. The path box opens the file dialog from its button, a double click or
 * the Return key. Validate runs the base checks first, then classifies the path with NetFile and
 * applies rules that depend on whether the owning provider reads or writes.
 */
using System;
using System.IO;

using System.Windows.Forms;

using EVRIVIK.Common;

using DaltaLio.DL.DataAccess;
using DaltaLio.DL.MSOffice.DataAccess;

namespace DaltaLio.DL.MSOffice.DataConnectUI
{
	public class NativeExcelConnectionUI : DL.DataConnectUI.DAConnectionUI
	{
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.OpenFileDialog dlgOpenFile;
        private DevExpress.XtraEditors.CheckEdit chbFirstRowAsHeader;
        private DevExpress.XtraEditors.LabelControl lblFile;
        private DevExpress.XtraEditors.ButtonEdit txtFilePath;

        public string FilePath
        {
            get	{return txtFilePath.Text.ToEmptyIfBlank();}
            set	{txtFilePath.Text = value;}
        }

        public bool FirstRowAsHeader
        {
            get	{return chbFirstRowAsHeader.Checked;}
            set	{chbFirstRowAsHeader.Checked = value;}
        }

        protected override void _Initialize(DAConnectionInfo daInfo)
        {
            var exlInfo = (NativeExcelConnectionInfo)daInfo;
            this.FilePath = exlInfo.FileName;
            this.FirstRowAsHeader = exlInfo.FirstRowAsHeader;
        }

		protected override DAConnectionInfo _GetConnectionInfo()
		{
			return new NativeExcelConnectionInfo(this.FilePath, this.FirstRowAsHeader);
		}

        public override void Reset()
        {
            base.Reset();

            this.FilePath = "";
            // True matches the check box's designer default, so a reset panel looks like a newly
            // built one.
            this.FirstRowAsHeader = true;
        }

		public NativeExcelConnectionUI()
		{
			InitializeComponent();
		}

		
		private void txtFilePath_ButtonClick(object sender, DevExpress.XtraEditors.Controls.ButtonPressedEventArgs e)
		{
			SelectFile();
        }

		private void txtFilePath_DoubleClick(object sender, System.EventArgs e)
		{
			SelectFile();
		}

		private void txtFilePath_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
            if (e.KeyCode == Keys.Return) SelectFile();
		}

		private void txtFilePath_EditValueChanged(object sender, System.EventArgs e)
		{

		}

		private void cmbDelimList_SelectedIndexChanged(object sender, System.EventArgs e)
		{

		}

        public override bool Validate(ref string strError)
        {
            if (!base.Validate(ref strError))
            {
                // When the base check fails, focus moves to the path box and strError keeps
                // whatever message the base set.
                txtFilePath.Focus();
                return false;
            }

            var nfile = new EVRIVIK.Net.Internet.NetFile(txtFilePath.Text);
            // Paths are first rejected by protocol: Undefined and FTP fail whatever the provider's
            // role.
            if (nfile.Protocol == EVRIVIK.Net.Internet.NetFile.AccessProtocol.Undefined)
            {
                strError = "Unknown or unsupported protocol.";
                return false;
            }
            else if (nfile.Protocol == EVRIVIK.Net.Internet.NetFile.AccessProtocol.FTP)
            {
                strError = "FTP URL is not supported.";
                return false;
            }
            else if (Provider.ProviderCapabilities.IsReader)
            {
                // Web URLs skip the existence check because FileInfo looks only at the file
                // system; a path with any other protocol must name a file that exists now.
                if ((nfile.Protocol != EVRIVIK.Net.Internet.NetFile.AccessProtocol.Web) && !new FileInfo(txtFilePath.Text).Exists)
                {
                    strError = "File does not exist.";
                    return false;
                }
            }
            else if (Provider.ProviderCapabilities.IsWriter)
            {
                if (nfile.Protocol == EVRIVIK.Net.Internet.NetFile.AccessProtocol.Web)
                {
                    strError = "Web URL is not allowed as a target path.";
                    return false;
                }
            }

            return true;
        }

		private void SelectFile()
		{
			var dlg = this.dlgOpenFile;
			var res = dlg.ShowDialog();
			// Only an OK result with a non-empty name replaces the path, so cancelling keeps the
			// current text.
			if (res == DialogResult.OK && dlg.FileName.Length > 0)
				txtFilePath.Text = dlg.FileName;
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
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
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.dlgOpenFile = new System.Windows.Forms.OpenFileDialog();
            this.txtFilePath = new DevExpress.XtraEditors.ButtonEdit();
            this.chbFirstRowAsHeader = new DevExpress.XtraEditors.CheckEdit();
            this.lblFile = new DevExpress.XtraEditors.LabelControl();
            ((System.ComponentModel.ISupportInitialize)(this.txtFilePath.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.chbFirstRowAsHeader.Properties)).BeginInit();
            this.SuspendLayout();
            // 
            // dlgOpenFile
            // 
            this.dlgOpenFile.Filter = "Excel Files (*.xls; *.xlsx; *.xlsm)|*.xls;*.xlsx;*.xlsm;";
            // 
            // txtFilePath
            // 
            this.txtFilePath.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtFilePath.Location = new System.Drawing.Point(88, 10);
            this.txtFilePath.Margin = new System.Windows.Forms.Padding(4);
            this.txtFilePath.Name = "txtFilePath";
            this.txtFilePath.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton()});
            this.txtFilePath.Properties.LookAndFeel.SkinName = "Blue";
            this.txtFilePath.Properties.LookAndFeel.UseDefaultLookAndFeel = false;
            this.txtFilePath.Size = new System.Drawing.Size(441, 22);
            this.txtFilePath.TabIndex = 0;
            this.txtFilePath.ButtonClick += new DevExpress.XtraEditors.Controls.ButtonPressedEventHandler(this.txtFilePath_ButtonClick);
            this.txtFilePath.EditValueChanged += new System.EventHandler(this.txtFilePath_EditValueChanged);
            this.txtFilePath.DoubleClick += new System.EventHandler(this.txtFilePath_DoubleClick);
            this.txtFilePath.KeyDown += new System.Windows.Forms.KeyEventHandler(this.txtFilePath_KeyDown);
            // 
            // chbFirstRowAsHeader
            // 
            this.chbFirstRowAsHeader.EditValue = true;
            this.chbFirstRowAsHeader.Location = new System.Drawing.Point(86, 40);
            this.chbFirstRowAsHeader.Margin = new System.Windows.Forms.Padding(4);
            this.chbFirstRowAsHeader.Name = "chbFirstRowAsHeader";
            this.chbFirstRowAsHeader.Properties.Caption = "First &Row Contains Field Names";
            this.chbFirstRowAsHeader.Properties.LookAndFeel.SkinName = "Blue";
            this.chbFirstRowAsHeader.Properties.LookAndFeel.UseDefaultLookAndFeel = false;
            this.chbFirstRowAsHeader.Size = new System.Drawing.Size(253, 19);
            this.chbFirstRowAsHeader.TabIndex = 4;
            // 
            // lblFile
            // 
            this.lblFile.Location = new System.Drawing.Point(5, 10);
            this.lblFile.Margin = new System.Windows.Forms.Padding(4);
            this.lblFile.Name = "lblFile";
            this.lblFile.Size = new System.Drawing.Size(16, 13);
            this.lblFile.TabIndex = 16;
            this.lblFile.Text = "File";
            // 
            // NativeExcelConnectionUI
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.Controls.Add(this.txtFilePath);
            this.Controls.Add(this.chbFirstRowAsHeader);
            this.Controls.Add(this.lblFile);
            this.Margin = new System.Windows.Forms.Padding(4);
            this.Name = "NativeExcelConnectionUI";
            this.Size = new System.Drawing.Size(529, 72);
            ((System.ComponentModel.ISupportInitialize)(this.txtFilePath.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.chbFirstRowAsHeader.Properties)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
    }
}
