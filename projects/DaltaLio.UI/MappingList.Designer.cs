using DevExpress.XtraEditors;

namespace DaltaLio.UI
{
    partial class MappingList
    {
        /// <summary>
        /// Variabile di progettazione necessaria.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Liberare le risorse in uso.
        /// </summary>
        /// <param name="disposing">ha valore true se le risorse gestite devono essere eliminate, false in caso contrario.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Codice generato da Progettazione Windows Form

        /// <summary>
        /// Metodo necessario per il supporto della finestra di progettazione. Non modificare
        /// il contenuto del metodo con l'editor di codice.
        /// </summary>
        private void InitializeComponent()
        {
            this.cmdCancel = new SimpleButton();
            this.cmbOK = new SimpleButton();
            this.lstMappings = new ProfileMappingList();
            this.SuspendLayout();

            #region cmdCancel
            this.cmdCancel.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this.cmdCancel.Location = new System.Drawing.Point(789, 638);
            this.cmdCancel.LookAndFeel.SkinName = "Blue";
            this.cmdCancel.LookAndFeel.UseDefaultLookAndFeel = false;
            this.cmdCancel.Margin = new System.Windows.Forms.Padding(4);
            this.cmdCancel.Name = "cmdCancel";
            this.cmdCancel.Size = new System.Drawing.Size(128, 28);
            this.cmdCancel.TabIndex = 7;
            this.cmdCancel.Text = @"&Cancel";
            this.cmdCancel.Click += new System.EventHandler(this.cmdCancel_Click);
            #endregion
            #region cmbOK
            this.cmbOK.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this.cmbOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.cmbOK.Location = new System.Drawing.Point(650, 638);
            this.cmbOK.LookAndFeel.SkinName = "Blue";
            this.cmbOK.LookAndFeel.UseDefaultLookAndFeel = false;
            this.cmbOK.Margin = new System.Windows.Forms.Padding(4);
            this.cmbOK.Name = "cmbOK";
            this.cmbOK.Size = new System.Drawing.Size(128, 28);
            this.cmbOK.TabIndex = 6;
            this.cmbOK.Text = @"&OK";
            this.cmbOK.Click += new System.EventHandler(this.cmbOK_Click);
            #endregion
            #region lstMappings
            this.lstMappings.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.lstMappings.Location = new System.Drawing.Point(14, 14);
            this.lstMappings.Margin = new System.Windows.Forms.Padding(5);
            this.lstMappings.Name = "lstMappings";
            this.lstMappings.Purpose = ProfileMappingList.ListType.Profile;
            this.lstMappings.RowSelected = false;
            this.lstMappings.Size = new System.Drawing.Size(897, 607);
            this.lstMappings.TabIndex = 8;
            this.lstMappings.RowSelectionChanged += new ProfileMappingList.RowSelectionEventHandler(this.lstMappings_RowSelectionChanged);
            #endregion
            #region MappingList
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.BackColor = System.Drawing.Color.LightSteelBlue;
            this.ClientSize = new System.Drawing.Size(925, 671);
            this.Controls.Add(this.lstMappings);
            this.Controls.Add(this.cmdCancel);
            this.Controls.Add(this.cmbOK);
            this.Margin = new System.Windows.Forms.Padding(4);
            this.MinimizeBox = false;
            this.Name = "MappingList";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = @"MAPPING LIST";
            this.ResumeLayout(false);
            #endregion

        }
        #endregion

        private SimpleButton cmdCancel;
        private SimpleButton cmbOK;
        private ProfileMappingList lstMappings;
    }
}
