namespace EVRIVIK.GUI.WizardController
{
    /// <summary>
    /// Provides the state shared by the panels of a wizard.
    /// </summary>
    public interface IWizardProcessStateProvider
    {
        /// <summary>
        /// State object shared by all panels of one wizard run.
        /// </summary>
        object WizardState
        {
            get;
        }
    }
}
