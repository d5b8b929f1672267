/*
 * Base for connection helpers. Each instance copies a process-wide default command timeout when it
 * is constructed, and carries a dry-run flag and connection strings. Dispose returns the
 * connection to the parent provider once. A static helper builds a concrete helper by reflection,
 * choosing a constructor from the runtime types of the given arguments.
 */
using System;
using System.Reflection;

namespace EVRIVIK.DataAccess
{
	public abstract class ConnectionAssistant : IDisposable
	{
		internal ConnectionProvider m_Parent;
		private static int s_CommandTimeout;
		protected int m_CommandTimeout;
		protected string m_ConnectionString = "";
		protected string m_SecureConnectionString = "";
		protected bool m_DryRun;

		protected ConnectionAssistant()
		{
			// Later changes to DefaultCommandTimeout leave instances that already exist unchanged.
			m_CommandTimeout = s_CommandTimeout;
		}

		public static int DefaultCommandTimeout
		{
			get { return s_CommandTimeout; }
			set { s_CommandTimeout = value; }
		}

		public int CommandTimeout
		{
			get { return m_CommandTimeout; }
			set { m_CommandTimeout = value; }
		}

		public bool DryRun
		{
			get { return m_DryRun; }
			set { m_DryRun = value; }
		}

		public string ConnectionString
		{
			get { return m_ConnectionString; }
		}
		public string SecureConnectionString
		{
			get { return m_SecureConnectionString; }
			set { m_SecureConnectionString = value; }
		}


		public virtual void Dispose()
		{
			// Clearing m_Parent makes a repeated Dispose skip the release.
			if (m_Parent != null)
			{
				m_Parent.ReleaseConnection();
				m_Parent = null;
			}
		}

		public abstract string ConnectionStringFromConnection
		{
			get;
		}

		public static ConnectionAssistant _ConstructAssistant(Type tpAssistant, params object[] pars)
		{
			// The method returns null instead of throwing when there are no arguments, when any
			// argument is null (so its type can't be read), or when no public constructor fits.
			// For example, a single string argument looks up a constructor taking a string.
			if ((pars == null) || (pars.Length == 0)) return null;
			Type[] _pars = new Type[pars.Length];
			for (int ndx = 0; ndx < _pars.Length; ndx++)
			{
				object par = pars[ndx];
				if (par == null) return null;
				_pars[ndx] = par.GetType();
			}
			ConstructorInfo constructorInfo = tpAssistant.GetConstructor(_pars);
			if (constructorInfo == null) return null;
			// The "as" cast yields null if the constructed object isn't a ConnectionAssistant.
			return constructorInfo.Invoke(pars) as ConnectionAssistant;
		}

	}//class
}//namespace
