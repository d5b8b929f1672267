/*
 * Holds a provider unique name and a connection string, both starting empty, and compares two such
 * pairs field by field.
 */
namespace DaltaLio.DL
{
	public class DataAccessInfo
	{
		private string m_strConnectionString = string.Empty;

		private string m_strProviderName = string.Empty;

		public string ConnectionString
		{
			get
			{
				return m_strConnectionString;
			}
			set
			{
				m_strConnectionString = value;
			}
		}

		public string ProviderName
		{
			get
			{
				return m_strProviderName;
			}
			set
			{
				m_strProviderName = value;
			}
		}

		public DataAccessInfo()
		{
		}

		public DataAccessInfo(string strConnectionString, string strProviderName)
		{
			ConnectionString = strConnectionString;
			ProviderName = strProviderName;
		}

		/// <summary>
		/// Checks the provider first and stops at the first difference, so when both fields differ
		/// only bDifferentProvider is set. Returns true only when both strings are ordinally equal.
		/// Both arguments are read directly, so neither may be null.
		/// </summary>
		public static bool Compare(DataAccessInfo left, DataAccessInfo right, out bool bDifferentProvider, out bool bDifferentConnectionString)
		{
			bDifferentProvider = false;
			bDifferentConnectionString = false;
			if (left.m_strProviderName != right.m_strProviderName)
			{
				bDifferentProvider = true;
				return false;
			}
			if (left.m_strConnectionString != right.m_strConnectionString)
			{
				bDifferentConnectionString = true;
				return false;
			}
			return true;
		}
	}
}
