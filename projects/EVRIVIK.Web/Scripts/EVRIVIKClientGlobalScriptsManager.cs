/*
 * A markup control whose attributes choose which EVRIVIKClientGlobal client features are switched
 * on for the page.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace EVRIVIK.Web.Scripts
{
	[
	ToolboxData("<{0}:EVRIVIKClientGlobalScriptsManager runat=server></{0}:EVRIVIKClientGlobalScriptsManager>")
	]
	public class EVRIVIKClientGlobalScriptsManager : WebControl
	{
		[PersistenceMode(PersistenceMode.Attribute)]
		public bool EnableGlobals {
			get { return m_bEnableGlobals; }
			set { m_bEnableGlobals = value; }
		}

		[PersistenceMode(PersistenceMode.Attribute)]
		public bool EnableMutex {
			get { return m_bEnableMutex; }
			set { m_bEnableMutex = value; }
		}

		[PersistenceMode(PersistenceMode.Attribute)]
		public bool EnableJSTrace {
			get { return m_bEnableJSTrace; }
			set { m_bEnableJSTrace = value; }
		}

		[PersistenceMode(PersistenceMode.Attribute)]
		public bool EnableDateFunctions {
			get { return m_bEnableDateFunctions; }
			set { m_bEnableDateFunctions = value; }
		}

		private bool m_bEnableGlobals = false;
		private bool m_bEnableMutex = false;
		private bool m_bEnableJSTrace = false;
		private bool m_bEnableDateFunctions = false;

		/// <summary>
		/// The flags are read during Init, so they take effect only when set as markup attributes
		/// or before this point in the lifecycle.
		/// </summary>
		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);
			if(m_bEnableGlobals)
				EVRIVIKClientGlobal.EnableEVRIVIKGlobals(Page);
			if(m_bEnableMutex)
				EVRIVIKClientGlobal.EnableMutex(Page);
			if(m_bEnableJSTrace)
				EVRIVIKClientGlobal.EnableJSTrace(Page);
			if(m_bEnableDateFunctions)
				EVRIVIKClientGlobal.EnableDateFunctions(Page);
		}

		/// <summary>
		/// Renders nothing, because the control's only work is the registration done in OnInit.
		/// </summary>
		protected override void Render(HtmlTextWriter writer)
		{
		}

	}
}
