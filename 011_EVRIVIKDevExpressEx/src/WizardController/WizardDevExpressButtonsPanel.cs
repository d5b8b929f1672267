/*
 * Wizard buttons panel that overrides CreateButton so that the buttons it creates are DevExpress
 * SimpleButton controls, while all other layout and behaviour come from the inherited
 * WizardButtonsPanel.
 */
using System.Windows.Forms;
using System.Drawing;

namespace EVRIVIK.DevExpressEx.WizardController
{
    public class WizardDevExpressButtonsPanel : EVRIVIK.GUI.WizardController.WizardButtonsPanel
    {
        #region component designer variables
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        #endregion

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        }

        public WizardDevExpressButtonsPanel()
            : base()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Returns a new, unconfigured SimpleButton on each call.
        /// </summary>
        public override Control CreateButton()
        {
            return new DevExpress.XtraEditors.SimpleButton();
        }

    }
}
