/*
 * Adapts the Zoho API engine to the generic DAConnection contract. The constructor builds the
 * engine from the connection info's credentials, opening connects and then initialises it, and
 * schema reads, table reads and table writes are passed straight to the engine. IsReader picks the
 * export schema purpose for a reading connection and the import purpose otherwise, for both schema
 * creation and reading.
 */
using DaltaLio.DL.DataAccess;
using DaltaLio.DL.Zoho.Engine;
using System.Collections.Generic;
using System.Data;

namespace DaltaLio.DL.Zoho.DataAccess
{
   public class ZohoConnection : DAConnection
   {
      #region Data Members
      string m_AuthToken;
      Engine.API.Credentials m_Creds;
      ZohoAPIEngine m_Zoho;
      #endregion
      #region Constructors and Destructor
      public ZohoConnection(DAConnectionInfo daConnectionInfo)
         : base(daConnectionInfo)
      {
         // The cast requires ConnectionInfo to be a ZohoConnectionInfo; any other type throws
         // InvalidCastException here.
         var info = (ZohoConnectionInfo)ConnectionInfo;
         m_Zoho = new ZohoAPIEngine(info.Credentials);
         m_Creds = m_Zoho.Creds;
      }
      #endregion
      #region Overrrides
      protected override bool _Open()
      {
         // _Close has an empty body, so this call releases nothing before reconnecting.
         _Close();
         m_Zoho.Connect();
         // Init runs only after a successful connect; a failed connect returns false without
         // initialising.
         if (!m_Zoho.IsConnected) return false;
         m_Zoho.Init();
         return true;
      }
      protected override void _Close()
      {
      }
      protected override DataSet _ReadSchema()
      {
         return m_Zoho.CreateSchema(IsReader ? ZohoAPIEngine.SchemaPurpose.Export : ZohoAPIEngine.SchemaPurpose.Import);
      }
      protected override List<DataTable> _OrderOfTables(DataSet dsSchema)
      {
         List<DataTable> result = new List<DataTable>();
         // Tables keep the order they have in the schema DataSet, with no dependency sorting.
         foreach (DataTable dt in dsSchema.Tables)
            result.Add(dt);
         return result;
      }
      protected override void _ReadTable(DataTable dt, List<string> columns)
      {
         // Without reading options, -1 is passed for both the preview count and the rows to skip;
         // the columns list is not used.
         m_Zoho.Read(dt, IsReader ? ZohoAPIEngine.SchemaPurpose.Export : ZohoAPIEngine.SchemaPurpose.Import, m_ReadingOptions?.PreviewCount ?? -1, m_ReadingOptions?.RowsToSkip ?? -1);
      }
      protected override void _WriteTable(DataTable dt, List<string> columns)
      {
         // Write progress is reported through the base class's UpdateWritingProgress callback.
         m_Zoho.Write(dt, UpdateWritingProgress);
      }
      #endregion
   }
}
