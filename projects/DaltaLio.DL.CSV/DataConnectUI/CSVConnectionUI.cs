/*
 * A WinForms control, built from DevExpress editors, lets the user edit the settings of a CSV
 * connection: file path, delimiter, first-row-as-header flag and text encoding. The constructor
 * fills the delimiter and encoding lists first, since the Delimeter and Encoding properties only
 * read and select entries from those lists. _Initialize copies a CSVConnectionInfo into the
 * editors through these properties, and _GetConnectionInfo reads them back into a new
 * CSVConnectionInfo. Validate and SelectFile both branch on whether the provider reads or writes,
 * choosing the open or save dialog and which path checks apply.
 */
namespace DaltaLio.DL.CSV.DataConnectUI
{
	using System;
	using System.Windows.Forms;

	using EVRIVIK.Common;
	using EVRIVIK.Reflection;

	using DaltaLio.DL.DataAccess;
	using DaltaLio.DL.CSV.DataAccess;

    public class CSVConnectionUI : DaltaLio.DL.DataConnectUI.DAConnectionUI
	{
		public string FilePath
		{
			get
			{
				// ToEmptyIfBlank is applied to the editor text, so callers such as Validate and
				// _GetConnectionInfo read the normalized value rather than the raw text.
				return this.txtFilePath.Text.ToEmptyIfBlank();
			}
			set
			{
				this.txtFilePath.Text = value;
			}
		}

		public char Delimeter 
		{
			get 
			{
				// The selected item is the enum name that the constructor added, so parsing it
				// back gives the enum value. For example, "Tab" maps to '\t'. Any other value
				// falls to the default branch and yields '\0'.
				switch ((CSVConnectionInfo.DelimiterCharacter)EnumElement.ToEnum(typeof(CSVConnectionInfo.DelimiterCharacter), cmbDelimList.SelectedItem.ToString())) 
				{
					case CSVConnectionInfo.DelimiterCharacter.Comma:
						return ',';
					case CSVConnectionInfo.DelimiterCharacter.Tab:
						return '\t';
					case CSVConnectionInfo.DelimiterCharacter.Pipe:
						return '|';
					case CSVConnectionInfo.DelimiterCharacter.Semicolon:
						return ';';
					default:
						return '\0';
				}
			}

			set 
			{ 
				// Only the four known characters change the selection. Any other character leaves
				// the current item as it is, which right after construction is Comma.
				if (value == ',') 
					this.cmbDelimList.Text = CSVConnectionInfo.DelimiterCharacter.Comma.ToString();
				else if (value == '\t') 
					this.cmbDelimList.Text = CSVConnectionInfo.DelimiterCharacter.Tab.ToString();
				else if (value == ';')
					this.cmbDelimList.Text = CSVConnectionInfo.DelimiterCharacter.Semicolon.ToString();
				else if (value == '|')
					this.cmbDelimList.Text = CSVConnectionInfo.DelimiterCharacter.Pipe.ToString();
			}
		}

		public bool FirstRowAsHeader
		{
			get 
			{
				return this.chbFirstRowAsHeader.Checked;
			}
			set
			{
				this.chbFirstRowAsHeader.Checked = value;
			}
		}

		public string Encoding 
		{
			get 
			{
				return cmbEncoding.SelectedItem.ToString();
			}
			set 
			{
				cmbEncoding.SelectedItem = value;
			}
		}

		protected override void _Initialize(DAConnectionInfo daInfo)
		{
			// The cast needs the base class to pass a CSVConnectionInfo. Any other
			// DAConnectionInfo type throws InvalidCastException here.
			CSVConnectionInfo info = (CSVConnectionInfo)daInfo;

			this.FilePath			= info.FileName;
			this.Delimeter			= info.Delimiter;
			this.FirstRowAsHeader	= info.FirstRowAsHeader;
			this.Encoding	        = info.EncodingSelection;
		}

		protected override DAConnectionInfo _GetConnectionInfo()
		{
			return new CSVConnectionInfo(
				this.FilePath,
				this.FirstRowAsHeader,
				this.Delimeter,
				this.Encoding
				);
		}

		/// <summary>
		/// Only the path, header flag and encoding are reset here. The delimiter keeps whatever
		/// item is currently selected.
		/// </summary>
		public override void Reset()
		{
			base.Reset();

			this.FilePath			= "";
			this.FirstRowAsHeader	= true;
			// The empty string matches the blank first entry that the constructor puts in the
			// encoding list.
			this.Encoding	        = "";
		}

		public CSVConnectionUI()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();

			// The delimiter items are the enum names as text, which is exactly what the Delimeter
			// getter parses and the setter assigns.
			this.cmbDelimList.Properties.Items.Clear();
			this.cmbDelimList.Properties.Items.Add(CSVConnectionInfo.DelimiterCharacter.Comma.ToString());
			this.cmbDelimList.Properties.Items.Add(CSVConnectionInfo.DelimiterCharacter.Tab.ToString());
			this.cmbDelimList.Properties.Items.Add(CSVConnectionInfo.DelimiterCharacter.Pipe.ToString());
			this.cmbDelimList.Properties.Items.Add(CSVConnectionInfo.DelimiterCharacter.Semicolon.ToString());

			// Selecting Comma up front means the Delimeter getter has an item to read before any
			// connection info is loaded.
			this.cmbDelimList.SelectedIndex = 0;

			System.Collections.Generic.Dictionary<string, System.Text.Encoding> availableEncodings = CSVConnectionInfo.AvailableEncodings;
			
			this.cmbEncoding.Properties.Items.Clear();
			// A blank first entry is added ahead of the named encodings and selected by default.
			// It is the value that Reset restores.
			this.cmbEncoding.Properties.Items.Add(""); 

			foreach (string encoding in availableEncodings.Keys) 
			{
				this.cmbEncoding.Properties.Items.Add(encoding);
			}

			this.cmbEncoding.SelectedIndex = 0;
		}

        #region Event Handlers

        private void txtFilePath_ButtonClick(object sender, DevExpress.XtraEditors.Controls.ButtonPressedEventArgs e)
		{
			this.SelectFile();
		}

        private void txtFilePath_DoubleClick(object sender, System.EventArgs e)
		{
			this.SelectFile();
		
		}

		private void txtFilePath_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			if(e.KeyCode == Keys.Return)
				this.SelectFile();		
		}

		private void txtFilePath_EditValueChanged(object sender, System.EventArgs e)
		{
		
		}

		private void cmbDelimList_SelectedIndexChanged(object sender, System.EventArgs e)
		{
		
		}

        #endregion

        public override bool Validate(ref string strError)
        {
            // When the base check fails, focus moves to the path box so the user can correct it.
            // The base class sets strError.
            if (!base.Validate(ref strError))
            {
                this.txtFilePath.Focus();
                return false;
            }
            
            // NetFile classifies the path by protocol. Undefined and FTP paths are rejected for
            // every provider.
            EVRIVIK.Net.Internet.NetFile netFile = new EVRIVIK.Net.Internet.NetFile(FilePath);

            if (netFile.Protocol == EVRIVIK.Net.Internet.NetFile.AccessProtocol.Undefined)
            {
                strError = "Unknown or unsupported protocol.";
                return false;
            }
            else if (netFile.Protocol == EVRIVIK.Net.Internet.NetFile.AccessProtocol.FTP)
            {
                strError = "FTP URL is not supported.";
                return false;
            }

            // The reader case is tested first, so a provider that both reads and writes is
            // validated as a reader. Web URLs skip the existence check, while any other path must
            // exist as a local file.
            if (this.Provider.ProviderCapabilities.IsReader)
            {
                if (netFile.Protocol != EVRIVIK.Net.Internet.NetFile.AccessProtocol.Web) 
                {
                    System.IO.FileInfo fileInfo = new System.IO.FileInfo (this.FilePath);

                    if (!fileInfo.Exists)
                    {
                        strError = "File does not exist.";
                        return false;
                    }
                }
            }
            else if (this.Provider.ProviderCapabilities.IsWriter)
            {
                // For writers the path is a target, so it need not exist yet, but it cannot be a
                // Web URL.
                if (netFile.Protocol == EVRIVIK.Net.Internet.NetFile.AccessProtocol.Web)
                {
                    strError = "Web URL is not allowed as a target path.";
                    return false;
                }
            }

            return true;
        }

        private void SelectFile()
		{
			FileDialog dlgFile = null;
			
            // Providers that cannot read are given the save dialog, which defaults to the csv
            // extension. Readers get the open dialog.
            if (!this.Provider.ProviderCapabilities.IsReader)
            {
                dlgFile = this.dlgSaveFile;
            }
            else
            {
                dlgFile = this.dlgOpenFile;
            }

			// The path box changes only when the user confirms with OK and a file name was
			// actually chosen.
			if (dlgFile.ShowDialog() == DialogResult.OK  && dlgFile.FileName.Length > 0)
			{
				this.txtFilePath.Text = dlgFile.FileName;
			}
		}

		#region Component Designer generated code
		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.OpenFileDialog dlgOpenFile;
        private DevExpress.XtraEditors.CheckEdit chbFirstRowAsHeader;
        /// <summary>
        /// Created hidden with a one-character limit. No code shown here reads or writes it.
        /// </summary>
        private DevExpress.XtraEditors.TextEdit txtChar;
        private DevExpress.XtraEditors.LabelControl labelControl1;
        private DevExpress.XtraEditors.LabelControl lblFile;
        /// <summary>
        /// Text editing is disabled in the designer, so the delimiter can only be one of the listed
        /// enum names.
        /// </summary>
        private DevExpress.XtraEditors.ComboBoxEdit cmbDelimList;
        private DevExpress.XtraEditors.ButtonEdit txtFilePath;
        private System.Windows.Forms.SaveFileDialog dlgSaveFile;
        private DevExpress.XtraEditors.LabelControl labelControl2;
        private DevExpress.XtraEditors.ComboBoxEdit cmbEncoding;
		#endregion

        #region Component Designer generated code
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
		{
            this.dlgOpenFile = new System.Windows.Forms.OpenFileDialog();
            this.chbFirstRowAsHeader = new DevExpress.XtraEditors.CheckEdit();
            this.txtChar = new DevExpress.XtraEditors.TextEdit();
            this.labelControl1 = new DevExpress.XtraEditors.LabelControl();
            this.lblFile = new DevExpress.XtraEditors.LabelControl();
            this.cmbDelimList = new DevExpress.XtraEditors.ComboBoxEdit();
            this.txtFilePath = new DevExpress.XtraEditors.ButtonEdit();
            this.dlgSaveFile = new System.Windows.Forms.SaveFileDialog();
            this.labelControl2 = new DevExpress.XtraEditors.LabelControl();
            this.cmbEncoding = new DevExpress.XtraEditors.ComboBoxEdit();
            ((System.ComponentModel.ISupportInitialize)(this.chbFirstRowAsHeader.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtChar.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.cmbDelimList.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtFilePath.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.cmbEncoding.Properties)).BeginInit();
            this.SuspendLayout();
            // 
            // dlgOpenFile
            // 
            this.dlgOpenFile.Filter = "CSV File|*.csv|Text File|*.txt|All Files|*.*";
            // 
            // chbFirstRowAsHeader
            // 
            this.chbFirstRowAsHeader.EditValue = true;
            this.chbFirstRowAsHeader.Location = new System.Drawing.Point(88, 69);
            this.chbFirstRowAsHeader.Margin = new System.Windows.Forms.Padding(4);
            this.chbFirstRowAsHeader.Name = "chbFirstRowAsHeader";
            this.chbFirstRowAsHeader.Properties.Caption = "First &Row Contains Field Names";
            this.chbFirstRowAsHeader.Properties.LookAndFeel.SkinName = "Blue";
            this.chbFirstRowAsHeader.Properties.LookAndFeel.UseDefaultLookAndFeel = false;
            this.chbFirstRowAsHeader.Size = new System.Drawing.Size(253, 19);
            this.chbFirstRowAsHeader.TabIndex = 4;
            // 
            // txtChar
            // 
            this.txtChar.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.txtChar.Location = new System.Drawing.Point(446, 69);
            this.txtChar.Margin = new System.Windows.Forms.Padding(4);
            this.txtChar.Name = "txtChar";
            this.txtChar.Properties.LookAndFeel.SkinName = "Blue";
            this.txtChar.Properties.LookAndFeel.UseDefaultLookAndFeel = false;
            this.txtChar.Properties.MaxLength = 1;
            this.txtChar.Size = new System.Drawing.Size(32, 22);
            this.txtChar.TabIndex = 3;
            this.txtChar.Visible = false;
            // 
            // labelControl1
            // 
            this.labelControl1.Location = new System.Drawing.Point(5, 43);
            this.labelControl1.Margin = new System.Windows.Forms.Padding(4);
            this.labelControl1.Name = "labelControl1";
            this.labelControl1.Size = new System.Drawing.Size(41, 13);
            this.labelControl1.TabIndex = 17;
            this.labelControl1.Text = "Delimiter";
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
            // cmbDelimList
            // 
            this.cmbDelimList.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.cmbDelimList.Location = new System.Drawing.Point(88, 39);
            this.cmbDelimList.Margin = new System.Windows.Forms.Padding(4);
            this.cmbDelimList.Name = "cmbDelimList";
            this.cmbDelimList.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.cmbDelimList.Properties.LookAndFeel.SkinName = "Blue";
            this.cmbDelimList.Properties.LookAndFeel.UseDefaultLookAndFeel = false;
            this.cmbDelimList.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            this.cmbDelimList.Size = new System.Drawing.Size(441, 22);
            this.cmbDelimList.TabIndex = 2;
            this.cmbDelimList.SelectedIndexChanged += new System.EventHandler(this.cmbDelimList_SelectedIndexChanged);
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
            // dlgSaveFile
            // 
            this.dlgSaveFile.DefaultExt = "csv";
            this.dlgSaveFile.Filter = "CSV File|*.csv|Text File|*.txt|All Files|*.*";
            this.dlgSaveFile.SupportMultiDottedExtensions = true;
            // 
            // labelControl2
            // 
            this.labelControl2.Location = new System.Drawing.Point(5, 96);
            this.labelControl2.Margin = new System.Windows.Forms.Padding(4);
            this.labelControl2.Name = "labelControl2";
            this.labelControl2.Size = new System.Drawing.Size(43, 13);
            this.labelControl2.TabIndex = 18;
            this.labelControl2.Text = "Encoding";
            // 
            // cmbEncoding
            // 
            this.cmbEncoding.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.cmbEncoding.Location = new System.Drawing.Point(88, 93);
            this.cmbEncoding.Margin = new System.Windows.Forms.Padding(4);
            this.cmbEncoding.Name = "cmbEncoding";
            this.cmbEncoding.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.cmbEncoding.Properties.LookAndFeel.SkinName = "Blue";
            this.cmbEncoding.Properties.LookAndFeel.UseDefaultLookAndFeel = false;
            this.cmbEncoding.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            this.cmbEncoding.Size = new System.Drawing.Size(441, 20);
            this.cmbEncoding.TabIndex = 19;
            // 
            // CSVConnectionUI
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.Controls.Add(this.cmbEncoding);
            this.Controls.Add(this.labelControl2);
            this.Controls.Add(this.txtFilePath);
            this.Controls.Add(this.cmbDelimList);
            this.Controls.Add(this.chbFirstRowAsHeader);
            this.Controls.Add(this.txtChar);
            this.Controls.Add(this.labelControl1);
            this.Controls.Add(this.lblFile);
            this.Margin = new System.Windows.Forms.Padding(4);
            this.Name = "CSVConnectionUI";
            this.Size = new System.Drawing.Size(529, 124);
            ((System.ComponentModel.ISupportInitialize)(this.chbFirstRowAsHeader.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtChar.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.cmbDelimList.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtFilePath.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.cmbEncoding.Properties)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

		}
		#endregion
	}
}
