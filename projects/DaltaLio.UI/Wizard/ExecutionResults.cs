/*
 * Shows the outcome of the last merge run as the final wizard page. Each time the page is
 * activated, the lower browser opens the report file held in MainForm.LastExecutionReport. The
 * upper browser shows the current profile's XML after it is rendered through an XSL stylesheet.
 * The execution page generates that report before it jumps here. Both views are therefore only
 * valid after a run has finished.
 */
using EVRIVIK.GUI.DevExpressEx;

using System.Windows.Forms;

using EVRIVIK.GUI;
using EVRIVIK.GUI.WizardController;

namespace DaltaLio.UI.Wizard {
  public class ExecutionResults : BaseWizardPanel {
    /// <summary> 
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.Container components = null;

    public ExecutionResults() {
      // This call is required by the Windows.Forms Designer.
      InitializeComponent();
    }

    /// <summary>
    /// Relabels Cancel and Back for this last page. Next is hidden by setting Applicable to false,
    /// even though it is set to enabled.
    /// </summary>
    public override void Configure(IWizardButton buttonCfg, WizardButtons button) {
      base.Configure(buttonCfg, button);
      switch (button) {
        case WizardButtons.Cancel:
          buttonCfg.Applicable = true;
          buttonCfg.Enabled = true;
          buttonCfg.Caption = "Start Over";
          break;
        case WizardButtons.Back:
          buttonCfg.Applicable = true;
          buttonCfg.Enabled = true;
          buttonCfg.Caption = "Another Run";
          break;
        case WizardButtons.Next:
          buttonCfg.Applicable = false;
          buttonCfg.Enabled = true;
          break;
        case WizardButtons.Finish:
          buttonCfg.Applicable = true;
          buttonCfg.Enabled = true;
          break;
      }
    }

    public override string ReadCaption(int currentStep) {
      return "Review Merge Results";
    }

    #region Event Handlers
    public override void Activate() {
      base.Activate();
      // Navigates by file name, so the report must already be written to disk; a null
      // LastExecutionReport would throw here.
      wbResultsReport.Navigate(MainForm.LastExecutionReport.ReportFileName);
      // The settings view is built from an in-memory XML string and assigned as document text, not
      // loaded from a file.
      wbCurrentSettings.DocumentText = DaltaLio.Engine.Logging.XSLReports.BuildReport(MainForm.CurrentProfile.XML, "ProfileSettings.xsl");
      // Panel1 is the fixed top pane, since Horizontal is false. It gets 40% of the current
      // height, e.g. 562 * 0.4 = 224.8, which is truncated to 224.
      splitContainerControl1.SplitterPosition = (int)(splitContainerControl1.Size.Height * 0.4);
    }
    #endregion
    
    /// <summary>
    /// Accepts every button click, so the wizard controller's own navigation always proceeds.
    /// </summary>
    public override bool AfterButtonClick(WizardButtons button) {
      return true;
    }


    #region Component Designer generated code
    /// <summary> 
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose( bool disposing ) {
      if (disposing && components != null) {
        components.Dispose();
      }
      base.Dispose( disposing );
    }

    /// <summary> 
    /// Required method for Designer support - do not modify 
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent() {
      this.panelControl1 = new DevExpress.XtraEditors.PanelControl();
      this.splitContainerControl1 = new DevExpress.XtraEditors.SplitContainerControl();
      this.wbResultsReport = new System.Windows.Forms.WebBrowser();
      this.wbCurrentSettings = new System.Windows.Forms.WebBrowser();
      ((System.ComponentModel.ISupportInitialize)(this.panelControl1)).BeginInit();
      this.panelControl1.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.splitContainerControl1)).BeginInit();
      this.splitContainerControl1.SuspendLayout();
      this.SuspendLayout();
      // 
      // panelControl1
      // 
      this.panelControl1.Controls.Add(this.splitContainerControl1);
      this.panelControl1.Dock = System.Windows.Forms.DockStyle.Fill;
      this.panelControl1.Location = new System.Drawing.Point(0, 0);
      this.panelControl1.Margin = new System.Windows.Forms.Padding(4);
      this.panelControl1.Name = "panelControl1";
      this.panelControl1.Size = new System.Drawing.Size(753, 566);
      this.panelControl1.TabIndex = 0;
      // 
      // splitContainerControl1
      // 
      this.splitContainerControl1.Dock = System.Windows.Forms.DockStyle.Fill;
      this.splitContainerControl1.FixedPanel = DevExpress.XtraEditors.SplitFixedPanel.Panel1;
      this.splitContainerControl1.Horizontal = false;
      this.splitContainerControl1.Location = new System.Drawing.Point(2, 2);
      this.splitContainerControl1.Name = "splitContainerControl1";
      this.splitContainerControl1.Panel1.Controls.Add(this.wbCurrentSettings);
      this.splitContainerControl1.Panel1.MinSize = 150;
      this.splitContainerControl1.Panel1.Text = "Panel1";
      this.splitContainerControl1.Panel2.Controls.Add(this.wbResultsReport);
      this.splitContainerControl1.Panel2.MinSize = 250;
      this.splitContainerControl1.Panel2.Text = "Panel2";
      this.splitContainerControl1.Size = new System.Drawing.Size(749, 562);
      this.splitContainerControl1.SplitterPosition = 264;
      this.splitContainerControl1.TabIndex = 1;
      this.splitContainerControl1.Text = "splitContainerControl1";
      // 
      // wbResultsReport
      // 
      this.wbResultsReport.Dock = System.Windows.Forms.DockStyle.Fill;
      this.wbResultsReport.Location = new System.Drawing.Point(0, 0);
      this.wbResultsReport.Margin = new System.Windows.Forms.Padding(4);
      this.wbResultsReport.MinimumSize = new System.Drawing.Size(27, 25);
      this.wbResultsReport.Name = "wbResultsReport";
      this.wbResultsReport.Size = new System.Drawing.Size(749, 293);
      this.wbResultsReport.TabIndex = 0;
      // 
      // wbCurrentSettings
      // 
      this.wbCurrentSettings.Dock = System.Windows.Forms.DockStyle.Fill;
      this.wbCurrentSettings.Location = new System.Drawing.Point(0, 0);
      this.wbCurrentSettings.Margin = new System.Windows.Forms.Padding(4);
      this.wbCurrentSettings.MinimumSize = new System.Drawing.Size(27, 25);
      this.wbCurrentSettings.Name = "wbCurrentSettings";
      this.wbCurrentSettings.Size = new System.Drawing.Size(749, 264);
      this.wbCurrentSettings.TabIndex = 0;
      // 
      // ExecutionResults
      // 
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
      this.Controls.Add(this.panelControl1);
      this.Margin = new System.Windows.Forms.Padding(4);
      this.Name = "ExecutionResults";
      this.Size = new System.Drawing.Size(753, 566);
      ((System.ComponentModel.ISupportInitialize)(this.panelControl1)).EndInit();
      this.panelControl1.ResumeLayout(false);
      ((System.ComponentModel.ISupportInitialize)(this.splitContainerControl1)).EndInit();
      this.splitContainerControl1.ResumeLayout(false);
      this.ResumeLayout(false);

    }
    #endregion

    private System.Windows.Forms.WebBrowser wbResultsReport;
    private System.Windows.Forms.WebBrowser wbCurrentSettings;
    private DevExpress.XtraEditors.PanelControl panelControl1;
    private DevExpress.XtraEditors.SplitContainerControl splitContainerControl1;
  }
}
