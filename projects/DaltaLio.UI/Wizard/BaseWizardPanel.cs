/*
 * Serves as the base wizard page, whose MainForm casts the form found through FindForm.
 */
#region Using directives

using System.Windows.Forms;
using EVRIVIK.GUI.WizardController;

#endregion

namespace DaltaLio.UI.Wizard
{
    public class BaseWizardPanel : WizardWorkAreaPanel
    {
        public MainForm MainForm => (MainForm)FindForm();

        private void InitializeComponent()
        {
            this.SuspendLayout();

            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.Name = "BaseWizardPanel";

            this.ResumeLayout(false);
        }
    }
}
