/*
 * Supplies a wizard buttons panel whose CreateButton returns DevExpress SimpleButtons. Each new
 * button takes the ButtonsSkin name, or the skin discovered from the parent form when that is
 * empty. If neither yields a name, the button keeps the default look and feel.
 */
using System.ComponentModel;
using System.Windows.Forms;
using DevExpress.LookAndFeel;
using DevExpress.Skins;
using DevExpress.XtraEditors;
using EVRIVIK;
using EVRIVIK.Common;
using EVRIVIK.GUI.WizardController;


namespace EVRIVIK.GUI.DevExpressEx.WizardController {
    /// <summary>
    /// The panel containing wizard buttons.
    /// </summary>
    public class WizardDevExpressButtonsPanel: EVRIVIK.GUI.WizardController.WizardButtonsPanel {

        IContainer components;

        #region Construction & Destruction

        public WizardDevExpressButtonsPanel() {
            InitializeComponent();
        }
        #endregion

        #region Protected Methods

        /// <inheritdoc/>
        public string ButtonsSkin {
            // Read on every CreateButton call, so a change affects only buttons created
            // afterwards.
            get;
            set;
        }

        /// <inheritdoc/>
        public override Control CreateButton() {
			SimpleButton b = new SimpleButton();
			string buttonsSkin = ButtonsSkin;
			if( buttonsSkin.IsNullOrEmpty() ) {
                buttonsSkin = DevExpressEx.Skin.DiscoverSkin( base.ParentForm );
			}

			if( buttonsSkin.IsNotEmpty() ) {
				// Turning off the default look and feel and the XP theme lets the named skin apply
				// to this button alone.
				b.LookAndFeel.UseDefaultLookAndFeel = false;
				b.LookAndFeel.UseWindowsXPTheme = false;
				b.LookAndFeel.Style = LookAndFeelStyle.Skin;
				b.LookAndFeel.SkinName = buttonsSkin;
			}

            return b;
        }
        #endregion

        #region Private Methods

        /// <inheritdoc/>
        protected override void Dispose( bool disposing ) {
            if( disposing && components != null ) {
                components.Dispose();
            }

            base.Dispose( disposing );
        }

        void InitializeComponent() {
            this.components = new Container();
            this.AutoScaleMode = AutoScaleMode.Font;
        }
        #endregion

    }
}
