using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;

namespace EVRIVIK.GUI.WizardController
{
	/// <summary>
	/// Base for one wizard page. Initialize must run before WizardState, AfterButtonClick or any
	/// button method is used.
	/// </summary>
	public class WizardWorkAreaPanel : System.Windows.Forms.UserControl
	{
		protected WizardUIController m_Wizard = null;
		protected IWizardProcessController m_Process = null;
		private   Hashtable m_mapButtons = new Hashtable();
		private System.ComponentModel.Container components = null;

		public WizardWorkAreaPanel()
		{
			InitializeComponent();
		}

		// To be called by wizard to initialize internal wizard handlers
		public void Initialize(WizardUIController wz, IWizardProcessController wpc)
		{
			m_Wizard = wz;
			m_Process = wpc;
		}

		// Read-only, access to wizard state
		protected object WizardState
		{
			get
			{
				// Throws if Initialize has not set the controller.
				return m_Wizard.WizardState;
			}
		}

		public virtual string ReadCaption(int currentStep)
		{
			return "";
		}

		public virtual int  ReadCurrentStepIndex(int currentStepFromWizard)
		{
			return currentStepFromWizard;
		}

		private WizardWorkAreaPanel m_PreviousPanel = null;
		public WizardWorkAreaPanel PreviousPanel
		{
			get
			{
				return m_PreviousPanel;
			}
			set
			{
				m_PreviousPanel = value;
			}
		}

		public virtual void Configure(IWizardButton buttonCfg, WizardButtons button)
		{
			// The first configuration registered for a button is kept. Later calls only reset that
			// button to hidden, disabled and captioned with its enum name.
			if (!m_mapButtons.ContainsKey(button))
			{
				m_mapButtons.Add(button, buttonCfg);
			}
			buttonCfg.Applicable = false;
			buttonCfg.Enabled = false;
			buttonCfg.Caption = button.ToString();
		}

		public virtual bool AfterButtonClick(WizardButtons button)
		{
			// Cancel and Finish need confirmation from the process controller. Returning false
			// stops the click from taking effect.
			if (button == WizardButtons.Cancel)
			{
				if (!m_Process.ConfirmCancel(this))
				{
					return false;
				}
			}
			if (button == WizardButtons.Finish)
			{
				if (!m_Process.ConfirmFinish(this))
				{
					return false;
				}
			}
			return true;
		}

    public virtual void Activate()
    {
    }

    public virtual void Leaving()
    {
    }

    /// <summary>
    /// Called after the wizard has been completely set up
    /// </summary>
    public virtual void FinalActivate()
    {
    }

    /// <summary>
    /// Called after Activate and couple of peekaboo
    /// </summary>
    public virtual void PostActivate()
    {
    }


    /// <summary>
    /// DoEvents lets pending control events finish first. BeginInvoke then queues PostActivate
    /// until after the current activation returns. Reading Handle creates the window handle if
    /// needed.
    /// </summary>
    internal void _PostActivateImpl()
    {
      // allow for beckoning events of the controls to finish their stuff
      Application.DoEvents();
      // queue sending post-activate message to the control so that when we return
      //   from activate, the panel is set up and visible.
      if (this.Handle != System.IntPtr.Zero)
      {
        BeginInvoke(new EventHandler(this._PostActivateImpl));
      }
    }

    private void _PostActivateImpl(object sender, EventArgs e)
    {
      PostActivate();
    }

		/// <summary>
		/// The button must have been configured first. An unknown button gives null, and the cast
		/// call throws.
		/// </summary>
		public virtual void EnableButton(WizardButtons button, bool bEnable)
		{
			((IWizardButton)m_mapButtons[button]).Enabled = bEnable;
		}
		public virtual void SetButtonCaption(WizardButtons button, string strText)
		{
			((IWizardButton)m_mapButtons[button]).Caption = strText;
		}
		public virtual bool IsButtonEnabled(WizardButtons button)
		{
			return ((IWizardButton)m_mapButtons[button]).Enabled ;
		}

		public virtual void ClickButton(WizardButtons button)
		{
			((IWizardButton)m_mapButtons[button]).Execute();
		}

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
			this.SuspendLayout();
			// 
			// WizardWorkAreaPanel
			// 
			this.Name = "WizardPanel";
			this.Size = new System.Drawing.Size(293, 125);
			this.ResumeLayout(false);
		}
		#endregion


	}
}
