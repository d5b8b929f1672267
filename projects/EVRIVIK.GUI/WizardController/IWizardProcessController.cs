/*
 * Declares what a wizard flow controller supplies for the current panel: notices as it is entered
 * or left, the panel reached by Cancel, Back, Next or Finish, confirmation before finishing or
 * cancelling, and the final cancel or finish actions.
 */
namespace EVRIVIK.GUI.WizardController
{
    /// <summary>
    /// Controls the flow between the panels of a wizard.
    /// </summary>
    public interface IWizardProcessController
    {
        void PanelActivated(WizardWorkAreaPanel panel);
        void PanelActivating(WizardWorkAreaPanel panel);
        void PanelLeft(WizardWorkAreaPanel panel);
        void PanelLeaving(WizardWorkAreaPanel panel);

        WizardWorkAreaPanel GetCancelPanel(WizardWorkAreaPanel panel);
        WizardWorkAreaPanel GetBackPanel(WizardWorkAreaPanel panel);
        WizardWorkAreaPanel GetNextPanel(WizardWorkAreaPanel panel);
        WizardWorkAreaPanel GetFinishPanel(WizardWorkAreaPanel panel);

        bool ConfirmFinish(WizardWorkAreaPanel panel);
        bool ConfirmCancel(WizardWorkAreaPanel panel);

        void ExecuteCancel(WizardWorkAreaPanel panel);
        void ExecuteFinish(WizardWorkAreaPanel panel);
    }
}
