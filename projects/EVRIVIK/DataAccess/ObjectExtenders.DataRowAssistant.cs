using EVRIVIK.Common;
using System.Data;

namespace EVRIVIK.DataAccess
{
  //This DataRowVues assists the DataRow (Original or Edited) with intelligent capabilities, such as casting columns to system types 
  public static class DataRowAssistantExtenders
  {
    /// <summary>
    /// Both are plain casts that rely on conversion operators defined on DataRowAssistant.
    /// </summary>
    public static DataRowAssistant AssistedDataRow(this System.Data.DataRow dr)
    {
      return (DataRowAssistant)dr;
    }

    public static DataRowAssistant AssistedDataRow(this System.Data.DataRowView drv)
    {
      return (DataRowAssistant)drv;
    }
  }
}
