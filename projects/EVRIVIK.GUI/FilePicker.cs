using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using EVRIVIK.Common;

namespace EVRIVIK.GUI
{
    /// <summary>
    /// This user control is a text box which allows user to pick file name using
    /// standard OpenFileDialog or SaveFileDialog. It uses the most important properties
    /// of these dialogs that can be combined in several useful modes.
    /// </summary>
    public class FilePicker : UserControl
    {
        /// <summary>
        /// Undefined is treated as Open when the button is clicked. Reading OpenFile or SaveFile in
        /// this mode fixes the mode for good.
        /// </summary>
        public enum Mode
        {
            Undefined = 0,
            /// <summary>
            /// File Open mode
            /// </summary>
            Open,
            /// <summary>
            /// FIle save mode
            /// </summary>
            Save,
            /// <summary>
            /// Directory select mode,
            /// </summary>
            Folder,
        }
        //****** Define custom eventhandlers ******/
        public event EventHandler FileNameChanged;

        private FolderBrowserDialog fldSelect;
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.TextBox txtFile;
        private System.Windows.Forms.Button cmdFile;
        private System.Windows.Forms.OpenFileDialog dlgOpen;
        private System.Windows.Forms.SaveFileDialog dlgSave;

        //****** Define local variables ******/
        private string  m_Title = "";
        private bool    m_UseFileExtensionInFilter = true;
        private bool    m_AllowAllFiles = true;
        /// <summary>
        /// Never null after FileExtension is set, because Split always returns an array; it is
        /// empty when no extension is given.
        /// </summary>
        private string[]    fileExtensions = new string[0];
        private Mode    m_Mode = Mode.Undefined;
        //******* Set defaults of wrapped FileDialog objects ******/
        public FilePicker()
        {
            InitializeComponent();
            // we forbid multiselect in wrapped open dialog
            dlgOpen.Multiselect = false;
        }

        #region Initialization
        /// <summary>
        /// Disposes this custom file picker control
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates and lays out the child controls and dialogs
        /// </summary>
        private void InitializeComponent()
        {
            this.txtFile = new System.Windows.Forms.TextBox();
            this.cmdFile = new System.Windows.Forms.Button();
            this.dlgOpen = new System.Windows.Forms.OpenFileDialog();
            this.dlgSave = new System.Windows.Forms.SaveFileDialog();
            this.fldSelect = new System.Windows.Forms.FolderBrowserDialog();
            this.SuspendLayout();
            // 
            // txtFile
            // 
            this.txtFile.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtFile.Location = new System.Drawing.Point(0, 0);
            this.txtFile.Name = "txtFile";
            this.txtFile.Size = new System.Drawing.Size(280, 20);
            this.txtFile.TabIndex = 0;
            this.txtFile.TextChanged += new System.EventHandler(this.txtFile_TextChanged);
            // 
            // cmdFile
            // 
            this.cmdFile.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.cmdFile.Location = new System.Drawing.Point(281, 0);
            this.cmdFile.Name = "cmdFile";
            this.cmdFile.Size = new System.Drawing.Size(24, 20);
            this.cmdFile.TabIndex = 1;
            this.cmdFile.Text = "...";
            this.cmdFile.Click += new System.EventHandler(this.cmdFile_Click);
            // 
            // dlgSave
            // 
            this.dlgSave.FileOk += new System.ComponentModel.CancelEventHandler(this.dlgSave_FileOk);
            // 
            // FilePicker
            // 
            this.Controls.Add(this.cmdFile);
            this.Controls.Add(this.txtFile);
            this.Name = "FilePicker";
            this.Size = new System.Drawing.Size(306, 20);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        #region PublicProperties
        /// <summary>
        /// A property that sets the dialog that pops up when the button is clicked. 
        /// If not set, Undefined (actually - Open) is chosen by default. If this property
        /// is set after the prompt does pop up the exception will not be thrown, but the dialog (OpenFileDialog)
        /// will be replaced after the next click.
        /// </summary>
        public Mode    FileMode
        {
            get
            {
                return m_Mode;
            }
            set
            {
                m_Mode = value;
            }
        }

        /// <summary>
        /// Reading this in Undefined mode switches the picker to Open permanently. In Save or
        /// Folder mode it returns null.
        /// </summary>
        public OpenFileDialog    OpenFile
        {
            get
            {
                // this will happen only if "design time mode"
                if (m_Mode == Mode.Undefined)
                    m_Mode = Mode.Open;
                // It is not possible to obtain reference to open file dialog if in save mode
                if (m_Mode != Mode.Open)
                    return null;
                else
                    return dlgOpen;
            }
        }
        /// <summary>
        /// Same side effect: the first read in Undefined mode switches to Save, after which
        /// OpenFile returns null.
        /// </summary>
        public SaveFileDialog   SaveFile
        {
            get
            {
                // this will happen only if "design time mode"
                if (m_Mode == Mode.Undefined)
                    m_Mode = Mode.Save;
                // It is not possible to obtain reference to Save file dialog if in open mode
                if (m_Mode == Mode.Save)
                    return dlgSave;
                else
                    return null;
            }
        }

        /// <summary>
        /// Only the two file dialogs take the title; the folder dialog is left as it is.
        /// </summary>
        public  String  Title
        {
            get
            {
                return m_Title;
            }
            set
            {
                m_Title = value;
                // set assotiated dialogs:
                dlgOpen.Title = value;
                dlgSave.Title = value;
            }
        }

        public  string  FileName
        {
            get
            {
                return txtFile.Text.ToEmptyIfBlank();
            }
            set
            {
                txtFile.Text = value;
            }
        }

        public  bool    ReadOnly
        {
            get
            {
                return txtFile.ReadOnly;
            }
            set
            {
                txtFile.ReadOnly = value;
            }
        }
        /// <value>
        /// This property holds the initial directory of the file-choose dialog. Note
        /// that we exchoose this property with the state of the text box itself in the
        /// Folder mode (where no file choose happens -- so the functionality is left for us 
        /// and has no need to be divided in upper processing level.
        /// </value>
        public string   InitialPath
        {
            get
            {
                // In Folder mode the path lives in the text box, so setting it replaces the
                // displayed folder.
                if (m_Mode == Mode.Folder)
                {
                    return txtFile.Text.ToEmptyIfBlank();
                }
                else
                {
                    // Undefined reads from the open dialog because a click would use Open.
                    return m_Mode == Mode.Undefined || m_Mode == Mode.Open ? 
                                dlgOpen.InitialDirectory : 
                                dlgSave.InitialDirectory;
                       
                }
            }
            set
            {
                if (m_Mode == Mode.Folder)
                {
                    txtFile.Text = value;
                }
                else
                {
                    // Both dialogs are set so the path survives a later switch between Open and
                    // Save.
                    dlgOpen.InitialDirectory = value;
                    dlgSave.InitialDirectory = value;
                }
            }

        }
        public  string  FileExtension
        {
            get
            {
                return (fileExtensions ?? new string[0]).Join(" ");
            }
            set
            {
                // Separators are comma, semicolon, space and tab. "txt; csv" gives {"txt","csv"}
                // and makes "txt" the default extension of both dialogs.
                fileExtensions = (value ?? "").Split(new char[] {',',';',' ','\t'},StringSplitOptions.RemoveEmptyEntries);
                string defExtension = fileExtensions.Length > 0 ? fileExtensions[0] : "";
                dlgOpen.DefaultExt = defExtension;
                dlgSave.DefaultExt = defExtension;
            }
        }

        /// <summary>
        /// This property is used to contol whether to use the value set by FileExtension
        /// property when forming the filter used for file open.
        /// </summary>
        public  bool    UseFileExtensionInFilter
        {
            get
            {
                return m_UseFileExtensionInFilter;
            }
            set
            {
                m_UseFileExtensionInFilter = value;
            }
        }
        /// <summary>
        /// This property specifies whether the user has an opportunity to select
        /// all Files. If this is not the case only the files with extension
        /// specified by FileExtension property can be selected.
        /// </summary>
        public bool AllowAllFiles
        {
            get
            {
                return m_AllowAllFiles;
            }
            set
            {
                m_AllowAllFiles = value;
            }
        }

        #endregion

        #region EventHandling

        /// <summary>
        /// Is invoked when the user clicks on the "..." button. The dialog depends on the mode
        /// specified (if the mode property was not set the undefined mode is interpreted as 
        /// open-file mode. Other limitations:
        /// <list type="bullet">
        /// <item>Mode.Open -- we do not allow file creation. Looks reasonable...</item>
        /// <item>Mode.Save -- we ensure that existing file and non-existing file versions both are usable.
        /// </item>
        /// <item>Mode.Folder -- we use the same old FolderBrowseDialog
        /// </item>
        /// </list>
        /// </summary>
        private	void	cmdFile_Click(object sender, EventArgs e)
        {
            // this will happen only if "design time mode"
            if (m_Mode == Mode.Undefined)
                m_Mode = Mode.Open;
            
            // Here we separately investigate situation when folder is chosen
            // since the interface of the FolderBrowser dialog is intuitive
            if (m_Mode == Mode.Folder)
            {
                // The current text is offered as the starting folder; the text changes only when
                // the dialog is confirmed.
                fldSelect.SelectedPath = txtFile.Text;
                if (fldSelect.ShowDialog() == DialogResult.OK)
                    txtFile.Text = fldSelect.SelectedPath;
            }
            else
            {
                // get the current dialog
                FileDialog	dlg = m_Mode == Mode.Open ? dlgOpen as FileDialog : dlgSave as FileDialog;

                // Here we extend the interface by islating the folder from the file
                if (txtFile.Text.Length > 0)
                {
                    // For "C:\data\a.txt" this gives "C:\data" and "a.txt", which override
                    // InitialPath for this dialog. Characters that are invalid in paths make these
                    // calls throw ArgumentException.
                    try
                    {
                        string  strDir = System.IO.Path.GetDirectoryName(txtFile.Text);
                        string  strFile= System.IO.Path.GetFileName(txtFile.Text);

                        dlg.InitialDirectory = strDir;
                        dlg.FileName = strFile;
                    }
                    catch (ArgumentException)
                    {
                        // the text is not a valid path, so the dialog opens without it
                    }
                }
                // this array will hold the filters
                List<string> filters = new List<string>();
                // The extension filter needs DefaultExt, which FileExtension sets only when at
                // least one extension was given. With both filters off, the dialog keeps whatever
                // Filter it had before.
                if (StringExtenders.IsNotEmpty(dlg.DefaultExt) && m_UseFileExtensionInFilter)
                    filters.Add(string.Format("{0} Files|*.{1}", fileExtensions.Join(", "), fileExtensions.Join("; *.")));
                // But we can also allow it that you cannot choose all files.
                if (m_AllowAllFiles)
                    filters.Add("All Files|*.*");
                // Now we join the filters assotiated with the items
                if (filters.Count > 0)
                    dlg.Filter = filters.Join("|");
                // now execute the dialog
                if (dlg.ShowDialog() == DialogResult.OK)
                    txtFile.Text = dlg.FileName;
            }
        }
        /// <summary>
        /// This method is required to just receive the change events
        /// </summary>
        private	void	txtFile_TextChanged(object sender, EventArgs e)
        {
            // The sender is the inner text box, not the picker. The event also fires when
            // FileName, or InitialPath in Folder mode, is set in code.
            if (FileNameChanged != null)
            {
                FileNameChanged(sender, e);
            }

        }

        /// <summary>
        /// This method is called when the file has been confirmed in the save dialog.
        /// </summary>
        private void dlgSave_FileOk(object sender, CancelEventArgs e)
        {

        }
        #endregion
    }
}
