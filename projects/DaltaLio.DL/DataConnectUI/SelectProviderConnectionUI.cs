/*
 * Lets the user pick a data access provider from a combo box and hosts that provider's connection
 * editor in a panel. CurrentProviderType decides whether LoadProviderList fills the combo from the
 * factory's source or target providers, and it also sets the group caption. Changing the combo
 * selection runs SwitchProvider, which disposes the hosted DAConnectionUI, docks the one the
 * chosen provider supplies, and then raises OnSwitchProvider. Reset and the Init overloads reload
 * the list and drive the selection. The connection queries and HasChanged all delegate to the
 * single hosted editor, returning null, empty or false when the panel is empty.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using EVRIVIK.Common;

namespace DaltaLio.DL.DataConnectUI
{
	public class SelectProviderConnectionUI : System.Windows.Forms.UserControl
	{
		private string m_strProviderType = string.Empty;
		/// <summary>
		/// Filled by LoadProviderList and stays null until a provider type of "R" or "W" has been
		/// loaded; its order matches the combo items.
		/// </summary>
		private List<DataAccessProvider> m_Providers;

		private System.ComponentModel.IContainer components = null;
		private DevExpress.XtraEditors.GroupControl grpConInfo;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Panel panProviderConnection;
		private DevExpress.XtraEditors.ComboBoxEdit cmbProvider;

		public class ProviderType
		{
			public const string IsReader = "R";
			public const string IsWriter = "W";
		}

		public SelectProviderConnectionUI()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
		}

		#region Load Provider List

		private void LoadProviderList()
		{
			string strProviderType = CurrentProviderType;
			switch (strProviderType)
			{
				case ProviderType.IsReader:
					m_Providers = DataProviderFactory.Instance.GetSourceProviders();
					break;
				case ProviderType.IsWriter:
					m_Providers = DataProviderFactory.Instance.GetTargetProviders();
					break;
			}
			// A provider type other than "R" or "W" leaves m_Providers unchanged, so on first use
			// it is null and the combo keeps its old items.
			if (m_Providers == null)
			{
				return;
			}

			cmbProvider.EditValue = null;

			cmbProvider.SelectedIndex = -1;
			cmbProvider.Properties.Items.Clear();

			foreach (DaltaLio.DL.DataAccessProvider dbProvider in m_Providers)
			{
				cmbProvider.Properties.Items.Add(dbProvider.DisplayName);
			}

			// With exactly one provider it is preselected and the drop-down button is hidden, so
			// the choice cannot be changed; with zero or several providers the user has to pick.
			if (cmbProvider.Properties.Items.Count == 1)
			{
				cmbProvider.SelectedIndex = 0;
				cmbProvider.Properties.ReadOnly = true;
				cmbProvider.Properties.Buttons[0].Visible = false;
			}
			else
			{
				cmbProvider.Properties.ReadOnly = false;
				cmbProvider.Properties.Buttons[0].Visible = true;
			}
		} 
		#endregion Load Provider List
		#region Public Properties

		/// <summary>
		/// Reloads the list, then keeps the hosted editor (reset and given its defaults) only when
		/// at most one provider is listed. With several providers the editor is disposed, and the
		/// selection is cleared or set to strDefaultProvider.
		/// </summary>
		public void Reset(string strDefaultProvider = "")
		{
			LoadProviderList();
			if (panProviderConnection.Controls.Count > 0)
			{
				DAConnectionUI daConUI = (DAConnectionUI)panProviderConnection.Controls[0];
				daConUI.Reset();
				if (m_Providers.Count > 1)
				{
					panProviderConnection.Controls.Clear();
					daConUI.Dispose();
				}
				else
				{
					daConUI.ApplyDefaults();
				}
			}
			if (m_Providers.Count > 1)
			{
				if (strDefaultProvider.IsNullOrEmpty())
				{
					cmbProvider.EditValue = "";
				}
				else
				{
					// Matching is by display name. An unknown name leaves the combo cleared; after
					// a match, the hosted editor, if one now exists, gets its defaults.
					DataAccessProvider daProvider = m_Providers.Find(p => p.DisplayName == strDefaultProvider);
					if (daProvider != null)
					{
						cmbProvider.EditValue = daProvider.DisplayName;
						if (panProviderConnection.Controls.Count > 0)
						{
							DAConnectionUI daConUI = (DAConnectionUI)panProviderConnection.Controls[0];
							daConUI.ApplyDefaults();
						}
					}
				}
			}
		}

		public string CurrentProviderType
		{
			get 
			{ 
				return m_strProviderType; 
			}
			set
			{
				m_strProviderType = value;
				switch (m_strProviderType)
				{
					case ProviderType.IsReader:
						grpConInfo.Text = "IMPORT SOURCE";
						break;
					case ProviderType.IsWriter:
						grpConInfo.Text = "MERGE DESTINATION";
						break;
					default:
						break;
				}
			}
		}

		public string ConnectionString
		{
			get
			{
				if (panProviderConnection.Controls.Count == 0)
				{
					return "";
				}
				DAConnectionUI daCon = (DAConnectionUI)panProviderConnection.Controls[0];
				return daCon.ConnectionString;
			}
		}
		public DataAccessProvider DAProvider
		{
			get
			{
				// The provider is found by the displayed text, so with duplicate display names the
				// first provider in m_Providers wins.
				if (cmbProvider.SelectedIndex == -1)
				{
					return null;
				}
				foreach (DataAccessProvider provider in m_Providers)
				{
					if (cmbProvider.EditValue.ToString() ==  provider.DisplayName)
					{
						return provider;
					}
				}
				return null;
			}
		}
		#endregion //Public Properties
		#region Initialize the control

		/// <summary>
		/// Resolves daInfo to a connection through the factory; when none is returned, the control
		/// is left as it was.
		/// </summary>
		public void Init(DaltaLio.DL.DataAccessInfo daInfo)
		{
			DataAccess.DAConnection daCon = DataProviderFactory.Instance.GetConnection(daInfo);
			if (daCon != null)
			{
				Init(daCon);
			}
		}
		public void Init(DataAccess.DAConnection daConn)
		{
			Init(daConn.Provider, daConn.ConnectionInfo);
		}

		public void Init(DataAccessProvider provider, DataAccess.DAConnectionInfo daInfo)
		{
			// First init the Db Providers
			LoadProviderList();
			// Selecting the provider name is what leads to a hosted editor through the selection
			// handler. The panel is checked afterwards because daInfo can only be applied if an
			// editor now exists.
			cmbProvider.EditValue = provider.DisplayName;
			if (panProviderConnection.Controls.Count > 0)
			{
				DAConnectionUI daUI = (DAConnectionUI)panProviderConnection.Controls[0];
				daUI.Initialize(daInfo);
			}
		}

		#endregion //Initialize the control
		#region Switch Provider

		public event System.EventHandler OnSwitchProvider;

		private void SwitchProvider()
		{
			// First delete the exiting one
			if (panProviderConnection.Controls.Count > 0)
			{
				// The control is removed before it is disposed so the panel never holds a disposed
				// child; Clear alone does not dispose it.
				System.Windows.Forms.Control ctrl = panProviderConnection.Controls[0];
				panProviderConnection.Controls.Clear();
				ctrl.Dispose();
			}

			DataAccessProvider dbProvider = DAProvider;
			if (dbProvider != null)
			{
				// The previous editor is already disposed, so values entered there are not carried
				// over to this one.
				DAConnectionUI daConUI = dbProvider.GetConnectionUI();
				panProviderConnection.Controls.Add(daConUI);
				daConUI.Dock = DockStyle.Fill;
			}
		}

		#endregion //Switch Provider
		#region Connection Functions

		/// <summary>
		/// Validates that the DAConnection has all the additional information needed to be valid
		/// </summary>
		public bool Validate(ref string strError)
		{
			if (panProviderConnection.Controls.Count == 0)
			{
				strError = "Data provider is not selected.\nIf there are no providers available to select\nyou cannot continue running this application.";
				return false;
			}
			DAConnectionUI daConUI = (DAConnectionUI)panProviderConnection.Controls[0];
			return daConUI.Validate(ref strError);
		}

		public DataAccess.DAConnectionInfo GetConnectionInfo()
		{
			if (panProviderConnection.Controls.Count == 0)
			{
				return null;
			}
			DAConnectionUI daConUI = (DAConnectionUI)panProviderConnection.Controls[0];
			return daConUI.GetConnectionInfo();
		}

		public DataAccessInfo GetDataAccessInfo()
		{
			if (panProviderConnection.Controls.Count == 0)
			{
				return null;
			}
			DAConnectionUI daConUI = (DAConnectionUI)panProviderConnection.Controls[0];
			return daConUI.GetDataAccessInfo();
		}

		public DataAccess.DAConnection GetConnection()
		{
			DataAccessInfo daInfo = GetDataAccessInfo();
			if (daInfo == null)
			{
				return null;
			}
			return DataProviderFactory.Instance.GetConnection(daInfo);
		}

		public bool HasChanged(DataAccess.DAConnectionInfo daInfo, out bool bProviderChanged, out bool bConnectionStringChanged)
		{
			bProviderChanged = false;
			bConnectionStringChanged = false;
			DataAccess.DAConnectionInfo curDaInfo = GetConnectionInfo();
			if (curDaInfo == null)
			{
				// With no editor, both flags stay false and the result is true only when daInfo is
				// not null.
				return daInfo != null;
			}
			// True means the current settings differ from daInfo; the two out flags carry whatever
			// Compare reports for the provider and the connection string.
			return !DataAccess.DAConnectionInfo.Compare(curDaInfo, daInfo, out bProviderChanged, out bConnectionStringChanged);
		}

		public bool HasChanged(DataAccessInfo daInfo, out bool bProviderChanged, out bool bConnectionStringChanged)
		{
			bProviderChanged = false;
			bConnectionStringChanged = false;
			DataAccessInfo curDaInfo = GetDataAccessInfo();
			if (curDaInfo == null)
			{
				// With no editor, both flags stay false and the result is true only when daInfo is
				// not null.
				return daInfo != null;
			}
			return !DataAccessInfo.Compare(curDaInfo, daInfo, out bProviderChanged, out bConnectionStringChanged);
		}

		#endregion //Connection Functions

		private void cmbProvider_SelectedIndexChanged(object sender, EventArgs e)
		{
			SwitchProvider();
			// The editor is swapped before the event is raised, so handlers already see the new
			// provider's editor; the event args passed are null.
			if (OnSwitchProvider != null)
			{
				OnSwitchProvider(this, null);
			}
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
			this.grpConInfo = new DevExpress.XtraEditors.GroupControl();
			this.cmbProvider = new DevExpress.XtraEditors.ComboBoxEdit();
			this.panProviderConnection = new System.Windows.Forms.Panel();
			this.label1 = new System.Windows.Forms.Label();
			((System.ComponentModel.ISupportInitialize)(this.grpConInfo)).BeginInit();
			this.grpConInfo.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.cmbProvider.Properties)).BeginInit();
			this.SuspendLayout();
			// 
			// grpConInfo
			// 
			this.grpConInfo.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
			| System.Windows.Forms.AnchorStyles.Left) 
			| System.Windows.Forms.AnchorStyles.Right)));
			this.grpConInfo.AppearanceCaption.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold);
			this.grpConInfo.AppearanceCaption.Options.UseFont = true;
			this.grpConInfo.Controls.Add(this.cmbProvider);
			this.grpConInfo.Controls.Add(this.panProviderConnection);
			this.grpConInfo.Controls.Add(this.label1);
			this.grpConInfo.Location = new System.Drawing.Point(0, 0);
			this.grpConInfo.LookAndFeel.SkinName = "Blue";
			this.grpConInfo.LookAndFeel.UseDefaultLookAndFeel = false;
			this.grpConInfo.Margin = new System.Windows.Forms.Padding(4);
			this.grpConInfo.Name = "grpConInfo";
			this.grpConInfo.Size = new System.Drawing.Size(555, 202);
			this.grpConInfo.TabIndex = 0;
			// 
			// cmbProvider
			// 
			this.cmbProvider.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
			| System.Windows.Forms.AnchorStyles.Right)));
			this.cmbProvider.Location = new System.Drawing.Point(99, 30);
			this.cmbProvider.Margin = new System.Windows.Forms.Padding(4);
			this.cmbProvider.Name = "cmbProvider";
			this.cmbProvider.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
			new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
			this.cmbProvider.Properties.DropDownRows = 12;
			this.cmbProvider.Properties.LookAndFeel.SkinName = "Blue";
			this.cmbProvider.Properties.LookAndFeel.UseDefaultLookAndFeel = false;
			this.cmbProvider.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.HideTextEditor;
			this.cmbProvider.Size = new System.Drawing.Size(445, 20);
			this.cmbProvider.TabIndex = 8;
			this.cmbProvider.SelectedIndexChanged += new System.EventHandler(this.cmbProvider_SelectedIndexChanged);
			// 
			// panProviderConnection
			// 
			this.panProviderConnection.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
			| System.Windows.Forms.AnchorStyles.Right)));
			this.panProviderConnection.Location = new System.Drawing.Point(11, 59);
			this.panProviderConnection.Margin = new System.Windows.Forms.Padding(4);
			this.panProviderConnection.Name = "panProviderConnection";
			this.panProviderConnection.Size = new System.Drawing.Size(533, 137);
			this.panProviderConnection.TabIndex = 7;
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(8, 30);
			this.label1.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(31, 13);
			this.label1.TabIndex = 6;
			this.label1.Text = "Type";
			// 
			// SelectProviderConnectionUI
			// 
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
			this.Controls.Add(this.grpConInfo);
			this.Margin = new System.Windows.Forms.Padding(4);
			this.Name = "SelectProviderConnectionUI";
			this.Size = new System.Drawing.Size(559, 201);
			((System.ComponentModel.ISupportInitialize)(this.grpConInfo)).EndInit();
			this.grpConInfo.ResumeLayout(false);
			this.grpConInfo.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.cmbProvider.Properties)).EndInit();
			this.ResumeLayout(false);
		}
	}
}
