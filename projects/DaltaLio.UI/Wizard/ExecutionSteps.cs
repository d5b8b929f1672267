/*
 * Runs one merge and shows its progress. Activate builds a fresh execution report and engine
 * controller, loads the controller's task into the progress control, subscribes to completion and
 * starts the run. The completion handler marshals itself onto the UI thread, releases the
 * controller and enables buttons according to the result. On success or partial success it saves
 * the session, generates the report and jumps to the results page. While m_Controller is non-null,
 * a Cancel click asks for confirmation and requests cancellation instead of leaving the page.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

using EVRIVIK.GUI;
using EVRIVIK.GUI.WizardController;
using EVRIVIK.Progress;

namespace DaltaLio.UI.Wizard {
  public class ExecutionSteps : BaseWizardPanel {
    /// <summary>
    /// Set in Activate and cleared in the completion handler. AfterButtonClick uses its null state
    /// to tell whether a run is still in progress.
    /// </summary>
    private Engine.Merge.EngineController        m_Controller;
    /// <summary> 
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.Container components = null;

    public ExecutionSteps() {
      // This call is required by the Windows.Forms Designer.
      InitializeComponent();
    }

    /// <summary>
    /// During a run only Cancel is enabled. The completion handler later enables Back and Finish
    /// depending on the result.
    /// </summary>
    public override void Configure(IWizardButton buttonCfg, WizardButtons button) {
      base.Configure(buttonCfg, button);
      switch (button) {
        case WizardButtons.Cancel:
          buttonCfg.Applicable = true;
          buttonCfg.Enabled = true;
          break;
        case WizardButtons.Back:
          buttonCfg.Applicable = true;
          buttonCfg.Enabled = false;
          break;
        case WizardButtons.Next:
          buttonCfg.Applicable = false;
          buttonCfg.Enabled = false;
          break;
        case WizardButtons.Finish:
          buttonCfg.Applicable = true;
          buttonCfg.Enabled = false;
          buttonCfg.Caption = "Results";
          break;
      }
    }

    public override string ReadCaption(int currentStep) {
      return "Merging ...";
    }
    
    #region Event Handlers
    public override void Activate() {
      base.Activate();
      prgExecution.SetProgressControlSkin((string)null);
      // A new report per activation, so every run gets its own report. The results page later
      // reads this report.
      MainForm.LastExecutionReport = new Engine.Logging.ExecutionReport(MainForm.CurrentProfile);
      m_Controller = new Engine.Merge.EngineController();
    
      List<ExecutionTask> newTask = new List<ExecutionTask>();
      // The progress control receives a list holding only the task returned by Init for the
      // current execution context.
      newTask.Add(m_Controller.Init(MainForm.ExecutionContext));
      prgExecution.LoadTasks(newTask); 
    
      // The handler is attached before RunUI starts the run, so a completion raised during the run
      // reaches this page.
      m_Controller.EngineExecutionCompleteEvent += new Notify(m_Controller_ExecutionCompleteEvent);
      // The report is started just before the run and finished in the completion handler.
      MainForm.LastExecutionReport.Start();
      m_Controller.RunUI(MainForm.LastExecutionReport);
    }

    private void m_Controller_ExecutionCompleteEvent() {
      // The event may arrive on another thread. BeginInvoke queues this same method on the UI
      // thread and returns, so the rest only runs there.
      if (InvokeRequired) {
        BeginInvoke(new Notify(m_Controller_ExecutionCompleteEvent));
        return;
      }
      // The result is read before the controller is disposed and dropped.
      RunResult result = m_Controller.ExecutionResult;
      m_Controller.Dispose();
      m_Controller = null;
      MainForm.LastExecutionReport.Finish();
      EnableButton(WizardButtons.Cancel, true);
      // With m_Controller now null, a later Cancel click skips the confirmation and goes to base
      // handling.
      SetButtonCaption(WizardButtons.Cancel, "Close");
      // A null result, or any result type not listed, leaves only Cancel enabled.
      if (result != null) {
        switch (result.Type) {
          case RunResultType.Success:
            EnableButton(WizardButtons.Back, true);
            EnableButton(WizardButtons.Finish, true);
            // Success and PartialSuccessful take the same path: save, generate the report, show
            // results.
            FinalizeExecution();
            MainForm.JumpToExecutionResults();
            break;
          case RunResultType.PartialSuccessful:
            EnableButton(WizardButtons.Back, true);
            EnableButton(WizardButtons.Finish, true);
            FinalizeExecution();
            MainForm.JumpToExecutionResults();
            break;
          // A canceled run generates no report; only Back is re-enabled so settings can be
          // reviewed.
          case RunResultType.Canceled: {
            EVRIVIK.GUI.DevExpressEx.MessageBoxEx.Show(MainForm, "Merge has been canceled.\nPlease return to review your merge settings.", MessageBoxIcon.Information);
            EnableButton(WizardButtons.Back, true);
            break;
          }
        }
      }
    }

    #endregion
    
    public override bool AfterButtonClick(WizardButtons button) {
      // Both answers return false, which keeps the wizard on this page. After Yes, the page waits
      // for the completion event.
      if (m_Controller != null && button == WizardButtons.Cancel) {
        // This produces a canceling confirmation window,
        // and if the answer is "Yes", it proceeds with canceling.
        EVRIVIK.GUI.MessageBoxServices.Question.Confirmation areyousure = new EVRIVIK.GUI.MessageBoxServices.Question.Confirmation();
        areyousure.AddAreYouSureStatement("cancel the execution");
        areyousure.AddMainStatement("Once it is canceled you will be able to return to previous screen\nto review and change your current settings.");
        areyousure.YesInstruction = "the merge execution will be stopped";
        areyousure.NoInstruction = "the merge execution will continue";
        if (EVRIVIK.GUI.DevExpressEx.MessageBoxEx.Show(MainForm, areyousure.ToString(),
          "Cancelation confirmation", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) 
        {
          // Disabling Cancel stops repeated cancel requests. The completion handler re-enables it.
          EnableButton(WizardButtons.Cancel, false);
          m_Controller.Cancel();
        }
        return false;
      }
      if (!base.AfterButtonClick(button))
        return false;
      // Finish runs FinalizeExecution again before leaving the page.
      if (button == WizardButtons.Finish) {
        FinalizeExecution();
      }
      return true;
    }

    /// <summary>
    /// Saves the session, then under a wait cursor finishes the report and writes the report file
    /// that the results page navigates to.
    /// </summary>
    private void FinalizeExecution() {
      MainForm.SaveSession();
      using (new WaitCursor(this)) {
        MainForm.LastExecutionReport.Finish();
        MainForm.LastExecutionReport.GenerateReport();
      }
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
          this.prgExecution = new EVRIVIK.GUI.DevExpressEx.ProgressControl.ExecutionProgress();
          this.SuspendLayout();
          // 
          // prgExecution
          // 
          this.prgExecution.Dock = System.Windows.Forms.DockStyle.Fill;
          this.prgExecution.Location = new System.Drawing.Point(0, 0);
          this.prgExecution.Margin = new System.Windows.Forms.Padding(5, 5, 5, 5);
          this.prgExecution.Name = "prgExecution";
          this.prgExecution.ProgressBackground = System.Drawing.Color.Navy;
          this.prgExecution.ProgressForeground = System.Drawing.Color.Yellow;
          this.prgExecution.Size = new System.Drawing.Size(572, 378);
          this.prgExecution.TabIndex = 0;
          // 
          // ExecutionSteps
          // 
          this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
          this.Controls.Add(this.prgExecution);
          this.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
          this.Name = "ExecutionSteps";
          this.Size = new System.Drawing.Size(572, 378);
          this.ResumeLayout(false);

    }
    #endregion
    private EVRIVIK.GUI.DevExpressEx.ProgressControl.ExecutionProgress prgExecution;
  }
}
