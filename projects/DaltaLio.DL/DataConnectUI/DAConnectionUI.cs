using System;
using System.Windows.Forms;

namespace DaltaLio.DL.DataConnectUI
{
	/// <summary>
	/// Base for provider-specific connection editors. A subclass must override _Initialize and
	/// _GetConnectionInfo; the base versions throw outside design mode.
	/// </summary>
	public class DAConnectionUI : System.Windows.Forms.UserControl
	{
		private DataAccessProvider m_Provider;
		private System.ComponentModel.IContainer components = null;

		public DAConnectionUI()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
		}

		public DataAccessProvider Provider
		{
			get
			{
				return m_Provider;
			}
			internal set
			{
				m_Provider = value; 
			}
		}

		public void Initialize(DataAccess.DAConnectionInfo daInfo)
		{
			_Initialize(daInfo);
		}

		protected virtual void _Initialize(DataAccess.DAConnectionInfo daInfo)
		{
			// The designer creates the base class itself, so the throw is skipped there.
			if (!DesignMode)
			{
				throw(new NotImplementedException("Method needs to be overriden"));
			}
		}
		
		public DataAccess.DAConnectionInfo GetConnectionInfo()
		{
			DataAccess.DAConnectionInfo conInfo = _GetConnectionInfo();
			// Set after the subclass builds the info, so this control's provider replaces any
			// provider the subclass put there.
			conInfo.Provider = m_Provider;
			return conInfo;
		}

		public virtual void ApplyDefaults()
		{
		}

		public virtual void Reset()
		{
		}

		protected virtual DataAccess.DAConnectionInfo _GetConnectionInfo()
		{
			if (!DesignMode)
			{
				throw(new NotImplementedException("Method needs to be overriden"));
			}
			return null;
		}
		public DaltaLio.DL.DataAccessInfo GetDataAccessInfo()
		{
			return GetConnectionInfo().DataAccessInfo;
		}

		public string ConnectionString
		{
			get
			{
				if (DesignMode)
				{
					return "";
				}
				return GetConnectionInfo().ConnectionString;
			}
			set
			{
				if (DesignMode)
				{
					return;
				}
				// An empty string is ignored and leaves the current field values unchanged.
				if (value.Length == 0)
				{
					return;
				}
				// Provider must already be set, since it turns the string into connection info.
				Initialize(m_Provider.GetConnectionInfo(value));
			}
		}

		/// <summary>
		/// This function validates that the datacontrol(for instance a DBConnectionUI)
		/// has all fields filled out, and have a correct value, for making a valid db connection string
		/// </summary>
		/// <param name="strError">The error message, if an error occured</param>
		/// <returns>returns true if all fields has a valid value, otherwise it return false</returns>
		public virtual bool Validate(ref string strError)
		{
			DataAccess.DAConnectionInfo conInfo = GetConnectionInfo();
			if (conInfo!=null)
			{
				if (!conInfo.Validate(ref strError))
				{
					return false;
				}
				return true;
			}
			strError = "No connection information is available";
			return false;	
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.SuspendLayout();
			// 
			// DAConnectionUI
			// 
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
			this.Name = "DAConnectionUI";
			this.ResumeLayout(false);
		}

	}
}
