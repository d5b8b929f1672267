using System.ComponentModel;
using System.Windows.Forms;

namespace EVRIVIK.GUI.WizardController
{
	/// <summary>
	/// Base for the wizard button strip. Subclasses change the kind of control used for each button
	/// through CreateButton.
	/// </summary>
	public class WizardButtonsPanel : System.Windows.Forms.UserControl
	{
		private System.ComponentModel.Container components = null;
		public WizardButtonsPanel()
		{
			// This call is required by the Windows Form Designer.
			InitializeComponent();
		}
		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
		}
		#endregion

    /// <summary>
    /// Factory hook. Override it to supply another control type; the default is a plain Button.
    /// </summary>
    public virtual Control CreateButton()
    {
      return new Button();
    }

  }
}
