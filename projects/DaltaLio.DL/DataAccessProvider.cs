/*
 * Defines the base that every data provider derives from. Subclasses supply capabilities, a
 * connection UI, connection info and connections through the protected abstract hooks, and the
 * public Get methods call those hooks and set the returned object's Provider to this instance.
 * Capabilities and the transformation factory are each built on first request and then cached for
 * the provider's lifetime. CanRun wraps the overridable _CanRun check, logging a refusal and
 * treating any exception as false.
 */
using DaltaLio.DL.DataAccess;
using DaltaLio.DL.DataConnectUI;
using static DaltaLio.Support.Instrumentation;

namespace DaltaLio.DL
{
	public abstract class DataAccessProvider
	{
		public class Capabilities
		{
			public bool IsReader;

			public bool IsWriter;

			public bool IsMultiTable;

			public bool IsSchemaLess;

			public bool CanHandleRowCounts;
		}

		private Capabilities m_Capabilities;

		private TransformationFactory m_TrfFactory;

		public virtual string UniqueName => GetType().FullName;

		public virtual string DatasetName => UniqueName;

		public Capabilities ProviderCapabilities
		{
			get
			{
				if (m_Capabilities == null)
				{
					m_Capabilities = _InitCapabilities();
				}
				return m_Capabilities;
			}
		}

		public abstract string DisplayName
		{
			get;
		}

		protected virtual bool _CanRun => true;

		public bool CanRun
		{
			get
			{
				try
				{
					bool result = _CanRun;
					if (!result)
					{
						Trace.Write("Provider", "Provider cannot be executed on this machine", GetType().FullName);
					}
					return result;
				}
				catch
				{
					return false;
				}
			}
		}

		/// <summary>
		/// The factory compares this value when two providers share a UniqueName, and a higher
		/// value replaces the provider already registered.
		/// </summary>
		public virtual int OverridePriority => 1;

		/// <summary>
		/// Empty by default; the factory gathers these folders from all registered providers to
		/// resolve assemblies.
		/// </summary>
		protected internal virtual string[] ProviderDLLFolders => new string[0];

		protected abstract Capabilities _InitCapabilities();

		protected abstract DAConnectionUI _GetConnectionUI();

		protected abstract DAConnectionInfo _GetConnectionInfo(string strConnectionString);

		protected abstract DAConnection _GetConnection(DAConnectionInfo daInfo);

		public DAConnectionUI GetConnectionUI()
		{
			DAConnectionUI dAConnectionUI = _GetConnectionUI();
			dAConnectionUI.Provider = this;
			return dAConnectionUI;
		}

		public DAConnectionInfo GetConnectionInfo()
		{
			return GetConnectionInfo("");
		}

		public DAConnectionInfo GetConnectionInfo(string strConnectionString)
		{
			DAConnectionInfo dAConnectionInfo = _GetConnectionInfo(strConnectionString);
			dAConnectionInfo.Provider = this;
			return dAConnectionInfo;
		}

		/// <summary>
		/// Goes through GetConnectionInfo, so the info handed to _GetConnection already has its
		/// Provider set.
		/// </summary>
		public DAConnection GetConnection(string strConnectionString)
		{
			DAConnection dAConnection = _GetConnection(GetConnectionInfo(strConnectionString));
			dAConnection.Provider = this;
			return dAConnection;
		}

		public DAConnection GetConnection(DAConnectionInfo connInfo)
		{
			DAConnection dAConnection = _GetConnection(connInfo);
			dAConnection.Provider = this;
			return dAConnection;
		}

		public TransformationFactory GetTransformations()
		{
			if (m_TrfFactory == null)
			{
				m_TrfFactory = _GetTransformations();
			}
			return m_TrfFactory;
		}

		protected virtual TransformationFactory _GetTransformations()
		{
			return new TransformationFactory();
		}
	}
}
