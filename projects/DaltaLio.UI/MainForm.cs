using System.Windows.Forms;

using EVRIVIK.GUI.WizardController;
using EVRIVIK.GUI.DevExpressEx.WizardController;

using DaltaLio.Engine.Documents;
using DaltaLio.Engine.Logging;
using DaltaLio.Engine.Merge;
using DaltaLio.UI.Wizard;

namespace DaltaLio.UI
{
    /// <summary>
    /// The wizard window. It hosts the pages in the wizard controller and decides the flow between
    /// them: Next and Back follow the page order, Finish on the profile list merges the loaded
    /// profile at once, and Close ends the program.
    /// </summary>
    public class MainForm : Form, IWizardProcessController
    {
        private readonly WizardUIController m_Wizard = new WizardUIController();
        private readonly SelectProfile m_SelectProfile = new SelectProfile();
        private readonly SelectConnections m_SelectConnections = new SelectConnections();
        private readonly MultiMapping m_MultiMapping = new MultiMapping();
        private readonly ExecutionSteps m_ExecutionSteps = new ExecutionSteps();
        private readonly ExecutionResults m_ExecutionResults = new ExecutionResults();
        private readonly WizardWorkAreaPanel[] m_Pages;
        private bool m_bMapped;

        public MainForm()
        {
            m_Pages = new WizardWorkAreaPanel[] { m_SelectProfile, m_SelectConnections, m_MultiMapping, m_ExecutionSteps, m_ExecutionResults };
            Text = "DaltaLio";
            ClientSize = new System.Drawing.Size(984, 600);
            StartPosition = FormStartPosition.CenterScreen;
            m_Wizard.Dock = DockStyle.Fill;
            m_Wizard.ButtonsPanel = new WizardDevExpressButtonsPanel() { ButtonsSkin = "Blue" };
            Controls.Add(m_Wizard);
            Controls.Add(new PictureBox() { Dock = DockStyle.Left, Width = 200, SizeMode = PictureBoxSizeMode.StretchImage, Image = Properties.Resources.DALTALIO_Left_PANEL });
        }

        /// <summary>
        /// UniqueName of the provider that the destination list preselects.
        /// </summary>
        public string DefaultWriteProvider { get; set; }

        public ProfileDocument CurrentProfile { get; set; }

        public ExecutionReport LastExecutionReport { get; set; }

        /// <summary>
        /// A full run of the current profile, logging every row, as the unattended run does.
        /// </summary>
        public MergeContext ExecutionContext
        {
            get { return new MergeContext(RunType.FullRun, -1, 0, CurrentProfile, RowProcessingLoggingContext.Level.Full); }
        }

        protected override void OnLoad(System.EventArgs e)
        {
            base.OnLoad(e);
            m_Wizard.Start(this, null, m_Pages);
        }

        public void JumpToExecutionResults()
        {
            m_Wizard.ActivatePanel(m_ExecutionResults);
        }

        /// <summary>
        /// Stores the run time of the profile and its mappings; after the mapping page both files
        /// are saved whole, with what the run used, while a Merge from the profile list keeps them.
        /// </summary>
        public void SaveSession()
        {
            ProfileFactory.Instance.SaveSession(CurrentProfile);
            if (m_bMapped)
            {
                ProfileFactory.Instance.SaveProfile(CurrentProfile);
                ProfileFactory.Instance.SaveMappings(CurrentProfile.Mappings);
            }
        }

        /// <summary>
        /// Drops the current profile, closing its connections, and the last report.
        /// </summary>
        public void Reset()
        {
            if (CurrentProfile != null)
                CurrentProfile.Reset();
            CurrentProfile = null;
            LastExecutionReport = null;
        }

        #region IWizardProcessController
        private WizardWorkAreaPanel Step(WizardWorkAreaPanel panel, int offset)
        {
            int index = System.Array.IndexOf(m_Pages, panel) + offset;
            return index >= 0 && index < m_Pages.Length ? m_Pages[index] : null;
        }

        public WizardWorkAreaPanel GetNextPanel(WizardWorkAreaPanel panel) { return Step(panel, 1); }
        public WizardWorkAreaPanel GetBackPanel(WizardWorkAreaPanel panel) { return Step(panel, -1); }

        public WizardWorkAreaPanel GetFinishPanel(WizardWorkAreaPanel panel)
        {
            // Merge on the profile list runs the loaded profile; Results shows the report.
            if (panel == m_SelectProfile) return m_ExecutionSteps;
            if (panel == m_ExecutionSteps) return m_ExecutionResults;
            return null;
        }

        public WizardWorkAreaPanel GetCancelPanel(WizardWorkAreaPanel panel)
        {
            // Start Over on the results page; everywhere else Cancel closes the window.
            return panel == m_ExecutionResults ? m_SelectProfile : null;
        }

        public void ExecuteCancel(WizardWorkAreaPanel panel)
        {
            if (panel != m_ExecutionResults) Close();
        }

        public void ExecuteFinish(WizardWorkAreaPanel panel)
        {
            if (panel == m_ExecutionResults) Close();
        }

        public bool ConfirmFinish(WizardWorkAreaPanel panel) { return true; }
        public bool ConfirmCancel(WizardWorkAreaPanel panel) { return true; }
        public void PanelActivated(WizardWorkAreaPanel panel)
        {
            // The profile list starts a pass, and the mapping page may change what the run uses.
            if (panel == m_SelectProfile || panel == m_MultiMapping) m_bMapped = panel == m_MultiMapping;
        }
        public void PanelActivating(WizardWorkAreaPanel panel) { }
        public void PanelLeft(WizardWorkAreaPanel panel) { }
        public void PanelLeaving(WizardWorkAreaPanel panel) { }
        #endregion
    }
}
