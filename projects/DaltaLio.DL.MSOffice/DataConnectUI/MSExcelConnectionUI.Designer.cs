namespace DaltaLio.DL.MSOffice.DataConnectUI
{
    partial class MSExcelConnectionUI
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

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.dlgFile = new System.Windows.Forms.OpenFileDialog();
            this.txtFilePath = new DevExpress.XtraEditors.ButtonEdit();
            this.chbFirstRowAsHeader = new DevExpress.XtraEditors.CheckEdit();
            this.lblFile = new DevExpress.XtraEditors.LabelControl();
            ((System.ComponentModel.ISupportInitialize)(this.txtFilePath.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.chbFirstRowAsHeader.Properties)).BeginInit();
            this.SuspendLayout();
            // 
            // dlgFile
            // 
            this.dlgFile.Filter = "MS Excel 2000 - 2003|*.xls";
            this.dlgFile.Tag = "MS Excel|*.xls;*.xlsx";
            // 
            // txtFilePath
            // 
            this.txtFilePath.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtFilePath.Location = new System.Drawing.Point(88, 14);
            this.txtFilePath.Margin = new System.Windows.Forms.Padding(4);
            this.txtFilePath.Name = "txtFilePath";
            this.txtFilePath.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton()});
            this.txtFilePath.Properties.LookAndFeel.SkinName = "Blue";
            this.txtFilePath.Properties.LookAndFeel.UseDefaultLookAndFeel = false;
            this.txtFilePath.Size = new System.Drawing.Size(429, 22);
            this.txtFilePath.TabIndex = 18;
            this.txtFilePath.ButtonClick += new DevExpress.XtraEditors.Controls.ButtonPressedEventHandler(this.txtFilePath_ButtonClick);
            this.txtFilePath.DoubleClick += new System.EventHandler(this.txtFilePath_DoubleClick);
            // 
            // chbFirstRowAsHeader
            // 
            this.chbFirstRowAsHeader.EditValue = true;
            this.chbFirstRowAsHeader.Location = new System.Drawing.Point(88, 49);
            this.chbFirstRowAsHeader.Margin = new System.Windows.Forms.Padding(4);
            this.chbFirstRowAsHeader.Name = "chbFirstRowAsHeader";
            this.chbFirstRowAsHeader.Properties.Caption = "First &Row Contains Field Names";
            this.chbFirstRowAsHeader.Properties.LookAndFeel.SkinName = "Blue";
            this.chbFirstRowAsHeader.Properties.LookAndFeel.UseDefaultLookAndFeel = false;
            this.chbFirstRowAsHeader.Size = new System.Drawing.Size(395, 21);
            this.chbFirstRowAsHeader.TabIndex = 21;
            // 
            // lblFile
            // 
            this.lblFile.Location = new System.Drawing.Point(5, 14);
            this.lblFile.Margin = new System.Windows.Forms.Padding(4);
            this.lblFile.Name = "lblFile";
            this.lblFile.Size = new System.Drawing.Size(20, 16);
            this.lblFile.TabIndex = 22;
            this.lblFile.Text = "File";
            // 
            // MSExcelConnectionUI
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.Controls.Add(this.txtFilePath);
            this.Controls.Add(this.chbFirstRowAsHeader);
            this.Controls.Add(this.lblFile);
            this.Margin = new System.Windows.Forms.Padding(4);
            this.Name = "MSExcelConnectionUI";
            this.Size = new System.Drawing.Size(517, 85);
            ((System.ComponentModel.ISupportInitialize)(this.txtFilePath.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.chbFirstRowAsHeader.Properties)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.OpenFileDialog dlgFile;
        private DevExpress.XtraEditors.ButtonEdit txtFilePath;
        private DevExpress.XtraEditors.CheckEdit chbFirstRowAsHeader;
        private DevExpress.XtraEditors.LabelControl lblFile;

    }
}
