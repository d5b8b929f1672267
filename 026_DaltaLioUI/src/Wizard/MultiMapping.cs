using System.Windows.Forms;
using EVRIVIK.GUI.WizardController;

namespace DaltaLio.UI.Wizard
{
    public partial class MultiMapping : WizardWorkAreaPanel
    {
        /// <summary>
        /// Hosts the table list and column mapping panels side by side.
        /// </summary>
        public MultiMapping()
        {
            // Creates both child panels; the wizard page has no other setup.
            InitializeComponent();
        }
    }
}
