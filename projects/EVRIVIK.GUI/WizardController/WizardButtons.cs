namespace EVRIVIK.GUI.WizardController
{
    /// <summary>
    /// The buttons of a wizard dialog.
    /// </summary>
    public enum WizardButtons : int
    {
        /// <summary>
        /// The values number the wizard buttons from 0 to 3.
        /// </summary>
        Cancel = 0,
        Back = 1,
        Next = 2,
        Finish = 3,
    }
}
