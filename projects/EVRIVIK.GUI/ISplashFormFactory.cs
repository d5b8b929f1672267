using System.Windows.Forms;

namespace EVRIVIK.GUI
{
    // Interface to be implemented by a wizard type
    // factory to provide correct completion confirmation
    // form.
    public interface ISplashFormFactory
    {
        /// <summary>
        /// Returns the form shown to confirm that the wizard completed.
        /// </summary>
        Form createForm();
    }
}
