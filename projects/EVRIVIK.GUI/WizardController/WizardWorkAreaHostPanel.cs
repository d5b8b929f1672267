using System.Windows.Forms;


namespace EVRIVIK.GUI.WizardController
{
	/// <summary>
	/// Adds nothing beyond a designer container. It is a base type for the area that hosts wizard
	/// work panels.
	/// </summary>
	public class WizardWorkAreaHostPanel : System.Windows.Forms.UserControl
	{
		private System.ComponentModel.Container components = null;
		public WizardWorkAreaHostPanel()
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
	}
}
