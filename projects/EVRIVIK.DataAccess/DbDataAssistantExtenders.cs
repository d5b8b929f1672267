/*
 * Extension methods that wrap a DbParameter, DbParameterCollection or DbDataReader in its
 * assistant type, each through that type's implicit conversion.
 */
using System.Data.Common;
using EVRIVIK.Logging;

using EVRIVIK.Common;
using EVRIVIK.Instrumentation;

namespace EVRIVIK.DataAccess
{
  public static class DbDataAssistantExtenders
  {
    #region Support of the new assistant based infrastructure

    public static DbParameterValue AssistedParameterValue(this DbParameter par)
    {
      return par;
    }

    public static DbParameterCollectionAssistant AssistedParameterCollection(this DbParameterCollection col)
    {
      return col;
    }

    public static DbDataReaderAssistant AssistedDataReader(this DbDataReader rdr)
    {
      return rdr;
    }

    #endregion
	}
}
