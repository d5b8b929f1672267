using System;
using System.ComponentModel;

namespace Evrivik.Windows.Forms
{
	/// <summary>
	/// Base class for wizard pages. Override the On methods or handle the events to take part in
	/// page changes.
	/// </summary>
	public class WizardPage : System.Windows.Forms.UserControl
	{
		public event WizardPageActivatingEventHandler Activating;
		public event EventHandler Activated;
		public event CancelEventHandler Closing;
		public event EventHandler Closed;

		private Wizard _wizard = null;
		public Wizard Wizard { get { return _wizard; } }

		public WizardPage()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			// 
			// WizardPage
			// 
			this.Name = "WizardPage";
			this.Size = new System.Drawing.Size(296, 208);
		}
		#endregion

		protected virtual void OnActivating(WizardPageActivatingEventArgs e) {}
		protected virtual void OnActivated(EventArgs e) {}
		protected virtual void OnClosing(CancelEventArgs e) {}
		protected virtual void OnClosed(EventArgs e) {}

		/// <summary>
		/// Called by Wizard.AddPage so the page can reach its host.
		/// </summary>
		internal void SetWizard(Wizard wizard)
		{
			_wizard = wizard;
		}
		/// <summary>
		/// The virtual hook runs before subscribers, so handlers see any change an override made to
		/// e.
		/// </summary>
		internal void TriggerActivating(WizardPageActivatingEventArgs e)
		{
			OnActivating(e);
			if (Activating != null) Activating(this, e);
		}
		internal void TriggerActivated()
		{
			EventArgs e = new EventArgs();
			OnActivated(e);
			if (Activated != null) Activated(this, e);
		}
		/// <summary>
		/// Setting e.Cancel in either the override or a handler keeps the wizard on this page.
		/// </summary>
		internal void TriggerClosing(CancelEventArgs e)
		{
			OnClosing(e);
			if (Closing != null) Closing(this, e);
		}
		internal void TriggerClosed()
		{
			EventArgs e = new EventArgs();
			OnClosed(e);
			if (Closed != null) Closed(this, e);
		}
	}
}
