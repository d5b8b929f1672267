namespace EVRIVIK.GUI.WizardController
{
    /// <summary>
    /// A button of the wizard dialog.
    /// </summary>
    public interface IWizardButton
    {
        /// <summary>
        /// Whether the button belongs to the current panel at all, separate from Enabled.
        /// </summary>
        bool Applicable
        {
            get;
            set;
        }

        bool Enabled
        {
            get;
            set;
        }

        string Caption
        {
            get;
            set;
        }

        /// <summary>
        /// Runs the button's action.
        /// </summary>
        void Execute();
    }
}
