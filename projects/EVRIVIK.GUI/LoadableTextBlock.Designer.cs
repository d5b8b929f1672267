using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using EVRIVIK.Common;

namespace EVRIVIK.GUI
{
    /// <summary>
    /// This object encapsulates the block of text which can be loaded from file and saved to it.
    /// The object is encapsulated as a user control, so it can be embedded to applications and 
    /// to the GUI.
    /// </summary>
    public class LoadableTextBlock : UserControl
    {
        private System.Windows.Forms.Panel panCustom;
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.TextBox txtBlock;
        private System.Windows.Forms.Label lblCaption;
        private System.Windows.Forms.Button cmdLoad;
        private System.Windows.Forms.Button cmdSave;
        private System.Windows.Forms.OpenFileDialog dlgOpen;
        private System.Windows.Forms.SaveFileDialog dlgSave;
        private string m_strFileExtension = "";
        private string m_strInitialPath = "";
        private string m_strInitialFile = "";

        /// <summary>
        /// Initializes the loadable text object and takes care of some default settings
        /// </summary>
        public LoadableTextBlock()
        {
            InitializeComponent();
            // The order of these two does not matter
            dlgOpen.SupportMultiDottedExtensions = true; // Multiple Dotted support has been requested
            dlgOpen.Multiselect = false;
            dlgOpen.CheckFileExists = true; // when we open we want to have our file intechanged
            dlgSave.AddExtension = true;    // in the save dialog we add extensions, need it.
        }
        /// <summary>
        /// Disposes the object
        /// </summary>
        /// <param name="disposing">If true then disposes</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// Initializes all controls and predefined settings.
        /// </summary>
        private void InitializeComponent()
        {
            this.txtBlock = new TextBox();
            this.lblCaption = new Label();
            this.cmdLoad = new Button();
            this.cmdSave = new Button();
            this.dlgOpen = new OpenFileDialog();
            this.dlgSave = new SaveFileDialog();
            this.panCustom = new Panel();
            this.SuspendLayout();
            // 
            // txtBlock
            // 
            this.txtBlock.AcceptsReturn = true;
            this.txtBlock.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom) 
            | AnchorStyles.Left) 
            | AnchorStyles.Right)));
            this.txtBlock.Location = new Point(0, 16);
            this.txtBlock.Multiline = true;
            this.txtBlock.Name = "txtBlock";
            this.txtBlock.ScrollBars = ScrollBars.Both;
            this.txtBlock.Size = new Size(362, 271);
            this.txtBlock.TabIndex = 0;
            this.txtBlock.TextChanged += new EventHandler(this.txtBlock_TextChanged);
            // 
            // lblCaption
            // 
            this.lblCaption.AutoSize = true;
            this.lblCaption.Location = new Point(0, 0);
            this.lblCaption.Name = "lblCaption";
            this.lblCaption.Size = new Size(0, 17);
            this.lblCaption.TabIndex = 1;
            // 
            // cmdLoad
            // 
            this.cmdLoad.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
            this.cmdLoad.Location = new Point(367, 16);
            this.cmdLoad.Name = "cmdLoad";
            this.cmdLoad.Size = new Size(66, 26);
            this.cmdLoad.TabIndex = 2;
            this.cmdLoad.Text = "Load";
            this.cmdLoad.Click += new EventHandler(this.cmdLoad_Click);
            // 
            // cmdSave
            // 
            this.cmdSave.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
            this.cmdSave.Location = new Point(368, 48);
            this.cmdSave.Name = "cmdSave";
            this.cmdSave.Size = new Size(66, 23);
            this.cmdSave.TabIndex = 3;
            this.cmdSave.Text = "Save";
            this.cmdSave.Click += new EventHandler(this.cmdSave_Click);
            // 
            // panCustom
            // 
            this.panCustom.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Bottom) 
            | AnchorStyles.Right)));
            this.panCustom.Location = new Point(369, 77);
            this.panCustom.Name = "panCustom";
            this.panCustom.Size = new Size(63, 210);
            this.panCustom.TabIndex = 4;
            // 
            // LoadableTextBlock
            // 
            this.Controls.Add(this.panCustom);
            this.Controls.Add(this.cmdSave);
            this.Controls.Add(this.cmdLoad);
            this.Controls.Add(this.lblCaption);
            this.Controls.Add(this.txtBlock);
            this.Name = "LoadableTextBlock";
            this.Size = new Size(435, 290);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #region Basic Properties Interface

        /// <summary>
        /// Value of this property is the initial path of the text file 
        /// stored in the containing block.
        /// </summary>
        [Category("Exposed Interface")]
        public string   InitialPath
        {
            get
            {
                return m_strInitialPath;
            }
            set
            {
                // if we can write here it must be a typical user-request
                dlgOpen.InitialDirectory = value;
                dlgSave.InitialDirectory = value;
                m_strInitialPath = value;
            }
        }

        /// <summary>
        /// This property specifies the name of the file in which the text is stored
        /// initially. Feel this property should not be required very often.
        /// </summary>
        [Category("Exposed Interface")]
        public string   InitialFileName
        {
            get
            {
                return m_strInitialFile;
            }
            set
            {
                dlgOpen.FileName = value;
                dlgSave.FileName = value;
                m_strInitialFile = value;
            }
        }

        /// <summary>
        /// The updated value of this property should specify the extension of the 
        /// file that this object is going to open and to save
        /// </summary>
        [Category("Exposed Interface")]
        public string   FileExtension
        {
            get
            {
                return m_strFileExtension;
            }
            set
            {
                string strFilter = String.Format("{0}|*.{0}|All Files|*.*", value);
                dlgSave.DefaultExt = value;
                dlgOpen.Filter = strFilter;
                dlgSave.Filter = strFilter;
                m_strFileExtension = value;
            }
        }
        [Category("Exposed Interface")]
        public string   Caption
        {
            get
            {
                return lblCaption.Text;
            }
            set
            {
                // make the update of the dialogs titles here
                dlgOpen.Title = String.Format("Load {0}", value);
                dlgSave.Title = String.Format("Save {0}", value);
                // update the text itself.
                lblCaption.Text = value;
            }
        }
        
        [Category("Exposed Interface")]
        public string   Value
        {
            get
            {
                return txtBlock.Text.ToEmptyIfBlank();
            }
            set
            {
                txtBlock.Text = value;
            }
        }

        // here it is necessary to declare another interface because we truly want to understand
        // that parameter that do not neccesarily have explicit support from us can still be customized

        [Category("Exposed Interface")]
        public System.Windows.Forms.TextBox TextBox
        {
            get
            {
                return txtBlock;
            }
        }

        [Category("Exposed Interface")]
        public System.Windows.Forms.Panel CustomControlsContainer
        {
            get
            {
                return panCustom;
            }
        }
        #endregion

        #region Extended Interface
        [Category("Exposed Interface")]
        public bool IsLoadable
        {
            get
            {
                return cmdLoad.Enabled;
            }
            set
            {
                cmdLoad.Enabled = value;
            }
        }
        [Category("Exposed Interface")]
        public bool IsSaveable
        {
            get
            {
                return cmdSave.Enabled;
            }
            set
            {
                cmdSave.Enabled = value;
            }
        }
        #endregion

        #region EventHandling
        /// <summary>
        /// Raised when the text of the block changes.
        /// </summary>
        public event EventHandler ValueChanged;
        /// <summary>
        /// Raised after the text has been loaded from a file.
        /// </summary>
        public event EventHandler ValueLoaded;

        private void cmdLoad_Click(object sender, EventArgs e)
        {
            if (dlgOpen.ShowDialog() == DialogResult.OK)
            {
                txtBlock.Text = EVRIVIK.IO.TextIO.FromTextFile(dlgOpen.FileName);
                // Do no forget to raise the event that all subscribers utilise
                if (ValueLoaded != null)
                    ValueLoaded(this, e);
            }
        }
        private void cmdSave_Click(object sender, EventArgs e)
        {
            if (dlgSave.ShowDialog() == DialogResult.OK)
            {
                EVRIVIK.IO.TextIO.ToTextFile(dlgSave.FileName,txtBlock.Text);
            }
        }
        private void txtBlock_TextChanged(object sender, EventArgs e)
        {
            if (ValueChanged != null)
                ValueChanged(sender, e);
        }
        #endregion
    }
}
