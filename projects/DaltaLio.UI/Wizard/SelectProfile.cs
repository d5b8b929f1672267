/*
 * Opens the wizard by letting the user pick a saved profile or start a new one. Activate resets
 * the main form if a profile is already loaded, reloads the profile list and ties Finish
 * enablement to whether a row is selected. Trial and Basic license modes hide the list. On Next or
 * Finish, the selected file is loaded into MainForm.CurrentProfile, or a new empty ProfileDocument
 * is used when nothing is selected. Finish also validates the loaded profile's XML and stays on
 * the page if validation fails.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using EVRIVIK.GUI;
using EVRIVIK.GUI.DevExpressEx;
using EVRIVIK.GUI.DevExpressEx.Validation;
using EVRIVIK.GUI.WizardController;

using DaltaLio.Engine.Documents;
using DaltaLio.Support;

namespace DaltaLio.UI.Wizard {
  public class SelectProfile : BaseWizardPanel {    
    private const string NEW_PROFILE_NAME = "<New Profile>";
    /// <summary>
    /// Written only through ProfileChecked, so the Finish button always follows it.
    /// </summary>
    private bool m_bProfileChecked = false;

    /// <summary> 
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.Container components = null;
    private DevExpress.XtraEditors.LabelControl lblTitle;
    private System.Windows.Forms.ImageList imgList;
    private DevExpress.XtraEditors.GroupControl grpProfiles;
    private DevExpress.XtraEditors.GroupControl groupControl2;
    private DevExpress.XtraEditors.LabelControl lblWelcome;
    private DevExpress.XtraEditors.LabelControl lblStartProfile;
    private DevExpress.XtraEditors.LabelControl lblStartNext;
    private DaltaLio.UI.ProfileMappingList lstProfiles;

    public SelectProfile() {
      // This call is required by the Windows.Forms Designer.
      InitializeComponent();
    }

    #region Event Handlers
    public override void Activate() {
      base.Activate();

      if (MainForm.CurrentProfile != null) {
        // Coming back to this page with a profile still loaded clears the main form before the
        // list is reloaded.
        MainForm.Reset();
      }
      lstProfiles.LoadData(ProfileMappingList.ListType.Profile);

      // Assigning through the property also enables or disables Finish to match the selection
      // after the reload.
      ProfileChecked = lstProfiles.RowSelected;

      LicenseMode licenseMode = License.Current.Mode;

      // In Trial and Basic modes the saved profiles are hidden, so only a new merge can be started.
      if(licenseMode == LicenseMode.Trial || licenseMode == LicenseMode.Basic) {
        grpProfiles.Visible = false;
        lblStartProfile.Visible = false;
      }
    }

    public override string ReadCaption(int currentStep) {
      return "Welcome to OAK!Merge";
    }

    /// <summary>
    /// The setter pushes each value into Finish. It is fed by Activate and by the list's
    /// row-selection event.
    /// </summary>
    private bool ProfileChecked {
      get { return m_bProfileChecked; }
      set {
        m_bProfileChecked = value; 
        EnableButton(WizardButtons.Finish, value);
      }
    }
    
    protected override void OnClick( EventArgs e ) {      
      base.OnClick (e); 
    }
    #endregion

    public override void Configure(IWizardButton buttonCfg, WizardButtons button) {
      base.Configure(buttonCfg, button);
      switch (button) {
        case WizardButtons.Cancel:
          buttonCfg.Applicable = true;
          buttonCfg.Enabled = true;
          buttonCfg.Caption = "Close";
          break;
        case WizardButtons.Back:
          buttonCfg.Applicable = false;
          buttonCfg.Enabled = false;
          break;
        case WizardButtons.Next:
          buttonCfg.Applicable = true;
          buttonCfg.Enabled = true;
          break;
        case WizardButtons.Finish:
          // Finish is shown as "Merge" and starts enabled. ProfileChecked then tracks its enabled
          // state.
          buttonCfg.Caption = "Merge";
          buttonCfg.Applicable = true;
          buttonCfg.Enabled = true;
          break;
      }
    }

    public override bool AfterButtonClick(WizardButtons button) {
      if (!base.AfterButtonClick(button))
        return false;
      // Next and Finish both load a profile; other buttons only need the base check to pass.
      if (button == WizardButtons.Next || button == WizardButtons.Finish) {
        if (!ValidateStep())
          return false;
        // Code for Loading Profile Goes Here
        string fileName = lstProfiles.FileName;
        if (ProfileChecked) {
          Engine.Documents.LoadResult result = null;
          using (WaitCursor wait = new WaitCursor(MainForm)) {
            result = ProfileFactory.Instance.LoadProfile(fileName);
            // The profile is assigned before validation, so CurrentProfile keeps the loaded
            // profile even when validation fails.
            MainForm.CurrentProfile = result.Profile;
            wait.Reset();
            // Validation applies only to Finish; when it fails, Finish is disabled and the click
            // returns false.
            if (button == WizardButtons.Finish && !Validation.Validate(result.ValidateXML)) {
              EnableButton(WizardButtons.Finish, false);
              return false;
            }
          }
        } else {
          // With no row selected, either button starts from a new empty profile document.
          MainForm.CurrentProfile = new DaltaLio.Engine.Documents.ProfileDocument();
        }
      }
      return true;
    }


    /// <summary>
    /// Returns true in every case, so this check never blocks the step.
    /// </summary>
    private bool ValidateStep() {
      return true;
    }

    private void SelectProfile_Load(object sender, EventArgs e) {
    }

    /// <summary>
    /// Keeps ProfileChecked, and therefore Finish, in step with the list's selection.
    /// </summary>
    private void lstProfiles_RowSelectionChanged(object sender, LineEventArgs e) {
      ProfileChecked = e.RowSelected;
    }

    #region Component Designer generated code
    /// <summary> 
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose( bool disposing ) {
      if( disposing ) {
        if (components != null) 
          components.Dispose();
      }
      base.Dispose( disposing );
    }

    /// <summary> 
    /// Required method for Designer support - do not modify 
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent() {
          this.components = new System.ComponentModel.Container();
          System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SelectProfile));
          this.lblTitle = new DevExpress.XtraEditors.LabelControl();
          this.imgList = new System.Windows.Forms.ImageList(this.components);
          this.grpProfiles = new DevExpress.XtraEditors.GroupControl();
          this.lstProfiles = new DaltaLio.UI.ProfileMappingList();
          this.groupControl2 = new DevExpress.XtraEditors.GroupControl();
          this.lblStartProfile = new DevExpress.XtraEditors.LabelControl();
          this.lblStartNext = new DevExpress.XtraEditors.LabelControl();
          this.lblWelcome = new DevExpress.XtraEditors.LabelControl();
          ((System.ComponentModel.ISupportInitialize)(this.grpProfiles)).BeginInit();
          this.grpProfiles.SuspendLayout();
          ((System.ComponentModel.ISupportInitialize)(this.groupControl2)).BeginInit();
          this.groupControl2.SuspendLayout();
          this.SuspendLayout();
          // 
          // lblTitle
          // 
          this.lblTitle.Appearance.BackColor = System.Drawing.Color.Transparent;
          this.lblTitle.Appearance.Options.UseBackColor = true;
          this.lblTitle.Location = new System.Drawing.Point(16, 33);
          this.lblTitle.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
          this.lblTitle.Name = "lblTitle";
          this.lblTitle.Size = new System.Drawing.Size(529, 16);
          this.lblTitle.TabIndex = 3;
          this.lblTitle.Text = "Select existing merge configuration (profile).  If nothing is selected the new me" +
              "rge will start.";
          // 
          // imgList
          // 
          this.imgList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imgList.ImageStream")));
          this.imgList.TransparentColor = System.Drawing.Color.Transparent;
          this.imgList.Images.SetKeyName(0, "Access.jpg");
          this.imgList.Images.SetKeyName(1, "CSV.jpg");
          this.imgList.Images.SetKeyName(2, "Excel.jpg");
          // 
          // grpProfiles
          // 
          this.grpProfiles.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right));
          this.grpProfiles.Appearance.BackColor = System.Drawing.SystemColors.Control;
          this.grpProfiles.Appearance.BackColor2 = System.Drawing.SystemColors.Control;
          this.grpProfiles.Appearance.Options.UseBackColor = true;
          this.grpProfiles.AppearanceCaption.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold);
          this.grpProfiles.AppearanceCaption.Options.UseFont = true;
          this.grpProfiles.Controls.Add(this.lstProfiles);
          this.grpProfiles.Controls.Add(this.lblTitle);
          this.grpProfiles.Location = new System.Drawing.Point(0, 118);
          this.grpProfiles.LookAndFeel.SkinName = "Blue";
          this.grpProfiles.LookAndFeel.UseDefaultLookAndFeel = false;
          this.grpProfiles.Margin = new System.Windows.Forms.Padding(4);
          this.grpProfiles.Name = "grpProfiles";
          this.grpProfiles.Size = new System.Drawing.Size(779, 374);
          this.grpProfiles.TabIndex = 5;
          this.grpProfiles.Text = "SELECT EXISTING MERGE CONFIGURATION";
          // 
          // lstProfiles
          // 
          this.lstProfiles.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
          this.lstProfiles.Location = new System.Drawing.Point(11, 59);
          this.lstProfiles.Margin = new System.Windows.Forms.Padding(5);
          this.lstProfiles.Name = "lstProfiles";
          this.lstProfiles.Purpose = DaltaLio.UI.ProfileMappingList.ListType.Profile;
          this.lstProfiles.RowSelected = false;
          this.lstProfiles.Size = new System.Drawing.Size(761, 305);
          this.lstProfiles.TabIndex = 4;
          this.lstProfiles.RowSelectionChanged += new DaltaLio.UI.ProfileMappingList.RowSelectionEventHandler(this.lstProfiles_RowSelectionChanged);
          // 
          // groupControl2
          // 
          this.groupControl2.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
          this.groupControl2.Appearance.BackColor = System.Drawing.SystemColors.Control;
          this.groupControl2.Appearance.BackColor2 = System.Drawing.SystemColors.Control;
          this.groupControl2.Appearance.Options.UseBackColor = true;
          this.groupControl2.AppearanceCaption.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold);
          this.groupControl2.AppearanceCaption.Options.UseFont = true;
          this.groupControl2.Controls.Add(this.lblStartProfile);
          this.groupControl2.Controls.Add(this.lblStartNext);
          this.groupControl2.Controls.Add(this.lblWelcome);
          this.groupControl2.Location = new System.Drawing.Point(0, 0);
          this.groupControl2.LookAndFeel.SkinName = "Blue";
          this.groupControl2.LookAndFeel.UseDefaultLookAndFeel = false;
          this.groupControl2.Margin = new System.Windows.Forms.Padding(4);
          this.groupControl2.Name = "groupControl2";
          this.groupControl2.Size = new System.Drawing.Size(779, 118);
          this.groupControl2.TabIndex = 6;
          this.groupControl2.Text = "NEW MERGE";
          // 
          // lblStartProfile
          // 
          this.lblStartProfile.Appearance.BackColor = System.Drawing.Color.Transparent;
          this.lblStartProfile.Appearance.Font = new System.Drawing.Font("Tahoma", 10F);
          this.lblStartProfile.Appearance.Options.UseBackColor = true;
          this.lblStartProfile.Appearance.Options.UseFont = true;
          this.lblStartProfile.Location = new System.Drawing.Point(11, 89);
          this.lblStartProfile.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
          this.lblStartProfile.Name = "lblStartProfile";
          this.lblStartProfile.Size = new System.Drawing.Size(516, 21);
          this.lblStartProfile.TabIndex = 6;
          this.lblStartProfile.Text = "or you can select the existing merge configuration in the panel below.";
          // 
          // lblStartNext
          // 
          this.lblStartNext.Appearance.BackColor = System.Drawing.Color.Transparent;
          this.lblStartNext.Appearance.Font = new System.Drawing.Font("Tahoma", 10F);
          this.lblStartNext.Appearance.Options.UseBackColor = true;
          this.lblStartNext.Appearance.Options.UseFont = true;
          this.lblStartNext.Location = new System.Drawing.Point(11, 69);
          this.lblStartNext.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
          this.lblStartNext.Name = "lblStartNext";
          this.lblStartNext.Size = new System.Drawing.Size(393, 21);
          this.lblStartNext.TabIndex = 5;
          this.lblStartNext.Text = "You can start a new import (merge) by clicking Next ";
          // 
          // lblWelcome
          // 
          this.lblWelcome.Appearance.BackColor = System.Drawing.Color.Transparent;
          this.lblWelcome.Appearance.Font = new System.Drawing.Font("Tahoma", 10F);
          this.lblWelcome.Appearance.Options.UseBackColor = true;
          this.lblWelcome.Appearance.Options.UseFont = true;
          this.lblWelcome.Location = new System.Drawing.Point(11, 39);
          this.lblWelcome.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
          this.lblWelcome.Name = "lblWelcome";
          this.lblWelcome.Size = new System.Drawing.Size(630, 21);
          this.lblWelcome.TabIndex = 4;
          this.lblWelcome.Text = "Welcome to OAK!Merge - the data import tool for your Contact Management system.";
          // 
          // SelectProfile
          // 
          this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
          this.Controls.Add(this.groupControl2);
          this.Controls.Add(this.grpProfiles);
          this.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
          this.Name = "SelectProfile";
          this.Size = new System.Drawing.Size(784, 496);
          this.Load += new System.EventHandler(this.SelectProfile_Load);
          ((System.ComponentModel.ISupportInitialize)(this.grpProfiles)).EndInit();
          this.grpProfiles.ResumeLayout(false);
          this.grpProfiles.PerformLayout();
          ((System.ComponentModel.ISupportInitialize)(this.groupControl2)).EndInit();
          this.groupControl2.ResumeLayout(false);
          this.groupControl2.PerformLayout();
          this.ResumeLayout(false);

    }
    #endregion
  }
}
