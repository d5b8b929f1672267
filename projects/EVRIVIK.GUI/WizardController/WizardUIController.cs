using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace EVRIVIK.GUI.WizardController
{
	/// <summary>
	/// The wizard host: a caption on top, the area showing the current panel and the button strip
	/// below. Start creates one button per WizardButtons value through the strip's CreateButton.
	/// Each panel shown is configured for every button, activated and post-activated. A click asks
	/// the panel first (AfterButtonClick), then the process controller for the panel to move to.
	/// </summary>
	public class WizardUIController : System.Windows.Forms.UserControl, IWizardProcessStateProvider
	{
		private readonly Label m_Caption = new Label();
		private readonly WizardWorkAreaHostPanel m_Area = new WizardWorkAreaHostPanel();
		private WizardButtonsPanel m_ButtonsPanel = new WizardButtonsPanel();
		private readonly SortedDictionary<WizardButtons, WizardButton> m_Buttons = new SortedDictionary<WizardButtons, WizardButton>();
		private IWizardProcessController m_Process = null;
		private object m_State = null;
		private WizardWorkAreaPanel m_Current = null;
		private int m_Step = 0;

		public WizardUIController()
		{
			m_Caption.Dock = DockStyle.Top;
			m_Caption.Height = 32;
			m_Caption.TextAlign = ContentAlignment.MiddleLeft;
			m_Caption.Font = new Font(Font.FontFamily, 12F, FontStyle.Bold);
			m_Area.Dock = DockStyle.Fill;
			m_ButtonsPanel.Dock = DockStyle.Bottom;
			m_ButtonsPanel.Height = 40;
			// The fill area is added first, so it is docked last, between caption and buttons.
			Controls.Add(m_Area);
			Controls.Add(m_Caption);
			Controls.Add(m_ButtonsPanel);
		}

		/// <summary>
		/// State object shared by all panels of one wizard run, as given to Start.
		/// </summary>
		public object WizardState
		{
			get
			{
				return m_State;
			}
		}

		/// <summary>
		/// The strip that creates the buttons; replace it before Start to use other buttons.
		/// </summary>
		public WizardButtonsPanel ButtonsPanel
		{
			get
			{
				return m_ButtonsPanel;
			}
			set
			{
				Controls.Remove(m_ButtonsPanel);
				m_ButtonsPanel = value;
				m_ButtonsPanel.Dock = DockStyle.Bottom;
				m_ButtonsPanel.Height = 40;
				Controls.Add(m_ButtonsPanel);
			}
		}

		public WizardWorkAreaPanel CurrentPanel
		{
			get
			{
				return m_Current;
			}
		}

		/// <summary>
		/// Creates the buttons, initializes every panel with this wizard and the process
		/// controller, calls FinalActivate on each and shows the first one.
		/// </summary>
		public void Start(IWizardProcessController process, object state, params WizardWorkAreaPanel[] panels)
		{
			m_Process = process;
			m_State = state;
			// Left to right: Back, Next, Finish, Cancel, right-aligned in the strip.
			WizardButtons[] order = { WizardButtons.Back, WizardButtons.Next, WizardButtons.Finish, WizardButtons.Cancel };
			for (int i = 0; i < order.Length; i++)
			{
				Control ctl = m_ButtonsPanel.CreateButton();
				ctl.Size = new Size(88, 26);
				ctl.Location = new Point(m_ButtonsPanel.ClientSize.Width - (order.Length - i) * 94, 7);
				ctl.Anchor = AnchorStyles.Top | AnchorStyles.Right;
				m_ButtonsPanel.Controls.Add(ctl);
				m_Buttons.Add(order[i], new WizardButton(this, order[i], ctl));
			}
			foreach (WizardWorkAreaPanel panel in panels)
			{
				panel.Initialize(this, process);
			}
			foreach (WizardWorkAreaPanel panel in panels)
			{
				panel.FinalActivate();
			}
			ActivatePanel(panels[0]);
		}

		/// <summary>
		/// Leaves the current panel and shows the given one. The process controller is told before
		/// (Leaving, Activating) and after (Left, Activated) the change.
		/// </summary>
		public void ActivatePanel(WizardWorkAreaPanel panel)
		{
			WizardWorkAreaPanel old = m_Current;
			if (old != null)
			{
				m_Process.PanelLeaving(old);
				old.Leaving();
			}
			m_Process.PanelActivating(panel);
			foreach (KeyValuePair<WizardButtons, WizardButton> button in m_Buttons)
			{
				panel.Configure(button.Value, button.Key);
			}
			panel.Dock = DockStyle.Fill;
			m_Area.Controls.Add(panel);
			m_Current = panel;
			if (old != null)
			{
				m_Area.Controls.Remove(old);
				m_Process.PanelLeft(old);
			}
			m_Step = panel.ReadCurrentStepIndex(m_Step);
			m_Caption.Text = panel.ReadCaption(m_Step);
			panel.Activate();
			m_Process.PanelActivated(panel);
			panel._PostActivateImpl();
		}

		private void ButtonClicked(WizardButtons button)
		{
			WizardWorkAreaPanel panel = m_Current;
			if (panel == null || !panel.AfterButtonClick(button))
			{
				return;
			}
			WizardWorkAreaPanel next = null;
			int step = m_Step;
			switch (button)
			{
				case WizardButtons.Back:
					next = m_Process.GetBackPanel(panel) ?? panel.PreviousPanel;
					step--;
					break;
				case WizardButtons.Next:
					next = m_Process.GetNextPanel(panel);
					if (next != null)
					{
						next.PreviousPanel = panel;
					}
					step++;
					break;
				case WizardButtons.Finish:
					m_Process.ExecuteFinish(panel);
					next = m_Process.GetFinishPanel(panel);
					break;
				case WizardButtons.Cancel:
					m_Process.ExecuteCancel(panel);
					next = m_Process.GetCancelPanel(panel);
					break;
			}
			if (next != null && next != panel)
			{
				m_Step = step;
				ActivatePanel(next);
			}
		}

		/// <summary>
		/// One button of the strip as the panels see it.
		/// </summary>
		private class WizardButton : IWizardButton
		{
			private readonly WizardUIController m_Wizard;
			private readonly WizardButtons m_Button;
			private readonly Control m_Control;

			public WizardButton(WizardUIController wizard, WizardButtons button, Control control)
			{
				m_Wizard = wizard;
				m_Button = button;
				m_Control = control;
				m_Control.Click += delegate { Execute(); };
			}

			/// <summary>
			/// Kept apart from Control.Visible, which reads false while the form is hidden.
			/// </summary>
			private bool m_Applicable = true;
			public bool Applicable
			{
				get
				{
					return m_Applicable;
				}
				set
				{
					m_Applicable = value;
					m_Control.Visible = value;
				}
			}

			public bool Enabled
			{
				get
				{
					return m_Control.Enabled;
				}
				set
				{
					m_Control.Enabled = value;
				}
			}

			public string Caption
			{
				get
				{
					return m_Control.Text;
				}
				set
				{
					m_Control.Text = value;
				}
			}

			public void Execute()
			{
				m_Wizard.ButtonClicked(m_Button);
			}
		}
	}
}
