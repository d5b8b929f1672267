/*
 * Loads query results into a DataSet or DataTable through a DbDataReader, and formats commands as
 * text for logs. FillWithPreLoad suspends constraint checking and runs the select command with
 * KeyInfo. It then sends each result set to _FillDataTable, which maps reader columns to table
 * columns and calls the FillContext hooks: BeginDataTable, then Preload for each row, then
 * EndDataTable. BaseFillContext uses BeginDataTable to rewrite reader schema rows that name a
 * configured temporary table so they name the real schema, table and column. The logging half
 * renders parameter values, builds a substituted statement and a full command dump.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Collections.Generic;
using System.Text;
using EVRIVIK.Logging;

using EVRIVIK.Common;

namespace EVRIVIK.DataAccess
{
  /// <summary>
  /// Ensures that a data table has a schema to reflect connection to the database
  /// </summary>
  public static class DbAdapterExternder
  {
    /// <summary>
    /// Receives each row's values before the row is loaded, so a handler can change the Values
    /// array in place.
    /// </summary>
    public delegate void PreDataLoadRowHandler(LoadDataRowPreprocessingArgs e);

    /// <summary>
    /// Created once per row, and Values is the same array then passed to LoadDataRow. Its length
    /// equals the table's column count, and it is indexed by table column ordinal.
    /// </summary>
    public class LoadDataRowPreprocessingArgs
    {
      public DataTable Table { get; set; }

      public Object[] Values { get; set; }

      public Object Context { get; set; }
    }

    /// <summary>
    /// PODS are free to wrap the context (see a <see 
    /// cref="BaseFillContext"/> implementation).
    /// </summary>
    public class FillContext
    {
      public FillContext(PreDataLoadRowHandler handler)
        : this(null, handler)
      {
      }

      public FillContext(Object callerContext, PreDataLoadRowHandler handler)
      {
        m_CallerContext = callerContext;

        // With no handler given, rows go to _HandlerMethod. On a plain FillContext that throws for
        // the first row, so a null handler needs a subclass that overrides _HandlerMethod.
        m_Handler = handler ?? new PreDataLoadRowHandler(HandlerMethod);
      }

      internal Object Context { get { return m_CallerContext; } }

      internal void BeginFill(DbDataAdapter da) { _BeginFill(da); }

      protected virtual void _BeginFill(DbDataAdapter da) 
      { 
      }

      internal void BeginDataTable(DataTable dt, DataTable dtSchemaFromReader) 
      { 
        _BeginDataTable(dt, dtSchemaFromReader); 
      }

      internal void EndDataTable(DataTable dt) { _EndDataTable(dt); }

      protected virtual void _BeginDataTable(DataTable dt, DataTable dtSchemaFromReader) { }

      protected virtual void _EndDataTable(DataTable dt) { }

      /// <summary>
      /// Called once per row by _FillDataTable, after the values are copied from the reader and
      /// before LoadDataRow.
      /// </summary>
      internal void Preload(LoadDataRowPreprocessingArgs e)
      {
        m_Handler(e);
      }

      private void HandlerMethod(LoadDataRowPreprocessingArgs e)
      {
        _HandlerMethod(e);
      }

      protected virtual void _HandlerMethod(LoadDataRowPreprocessingArgs e)
      {
        throw new NotImplementedException("Caller context does nothing on its own");
      }

      private Object m_CallerContext;
      private PreDataLoadRowHandler m_Handler;
    }

    /// <summary>
    /// Attaches the sql schema-only metadata to existing modeling information
    /// for a model object.
    /// </summary>
    public class BaseFillContext
      :
      FillContext
    {
      public BaseFillContext(PreDataLoadRowHandler handler)
        : base(null, handler)
      {
      }

      /// <summary>
      /// Describes how one temporary table maps to a real one. Each column entry keeps its own
      /// table and schema only when they differ from the table-level ones; otherwise they are left
      /// empty.
      /// </summary>
      protected class TempTableMapping
      {
        public class ColumnMapping
        {
          public string DbSchema { get; set; }
          public string DbTable { get; set; }
          public string DbColumn { get; set; }
        }
        
        public string DbSchema { get; set; }
        public string DbTable { get; set; }

        public Dictionary<string, ColumnMapping> Table2DbColumn = new Dictionary<string, ColumnMapping>();
      }

      /// <summary>
      /// Stays null when the handler-only constructor is used, and is passed as it is to
      /// LinkToDBSchema.
      /// </summary>
      protected DSDBSchema m_dbSchema;
      protected Dictionary<string, TempTableMapping> m_TempTable2DbMapping = new Dictionary<string, TempTableMapping>();

      public BaseFillContext(DSDBSchema dbSchema, PreDataLoadRowHandler handler)
        : base(null, handler)
      {
        m_dbSchema = dbSchema;
      }

      /// <summary>
      /// Creates the mapping entry if needed and overwrites the table-level target. Repeated calls
      /// keep only the last schema and table.
      /// </summary>
      public void ConfigureTempTable(string tempTable, string dbSchema, string dbTable)
      {
        TempTableMapping tm = null;
        if (!m_TempTable2DbMapping.TryGetValue(tempTable, out tm))
        {
          tm = new TempTableMapping();
          m_TempTable2DbMapping.Add(tempTable, tm);
        }
        tm.DbSchema = dbSchema;
        tm.DbTable = dbTable;
      }

      public void ConfigureTempTableColumn(string tempTable, string column, string dbSchema, string dbTable, string dbColumn)
      {
        TempTableMapping tm = null;
        if (!m_TempTable2DbMapping.TryGetValue(tempTable, out tm))
        {
          tm = new TempTableMapping();
          m_TempTable2DbMapping.Add(tempTable, tm);
        }
        // The comparison uses the table-level values stored at call time, so ConfigureTempTable
        // should come first. For example, with "#t" already mapped to dbo.Orders, a column mapped
        // to dbo, Orders, OrderId stores "" for both table and schema and follows the table-level
        // mapping. If the column were configured before the table, those values would be null and
        // the column would keep its own table and schema.
        var tcm = new TempTableMapping.ColumnMapping
        {
          DbColumn = dbColumn,
          DbTable = dbTable != tm.DbTable ? dbTable : "",
          DbSchema = dbSchema != tm.DbSchema ? dbSchema : ""
        };
        tm.Table2DbColumn[column] = tcm;
      }

      protected override void _BeginFill(DbDataAdapter da)
      {
        base._BeginFill(da);
      }

      protected override void _BeginDataTable(DataTable dt, DataTable dtSchemaFromReader)
      {
        base._BeginDataTable(dt, dtSchemaFromReader);

        // The reader's schema table has read-only columns, so they are unlocked for the rewrite
        // and locked again afterwards.
        dtSchemaFromReader.Columns[SchemaTableColumn.BaseSchemaName].ReadOnly = false;
        dtSchemaFromReader.Columns[SchemaTableColumn.BaseTableName].ReadOnly = false;
        dtSchemaFromReader.Columns[SchemaTableColumn.BaseColumnName].ReadOnly = false;

        // Remap columns that are temporary table columns to the real thing
        foreach (DataRow col in dtSchemaFromReader.Rows)
        {
          var dbSchema = col[SchemaTableColumn.BaseSchemaName].ToString();
          var dbTable = col[SchemaTableColumn.BaseTableName].ToString(); 
          var dbColumn = col[SchemaTableColumn.BaseColumnName].ToString();

          TempTableMapping tm = null;
          // The lookup is keyed by the BaseTableName the reader reports. A temp-table column with
          // no column mapping keeps its name but takes the table-level schema and table.
          if (m_TempTable2DbMapping.TryGetValue(dbTable, out tm))
          {
            dbSchema = tm.DbSchema;
            dbTable = tm.DbTable;
            TempTableMapping.ColumnMapping tcm = null;
            tm.Table2DbColumn.TryGetValue(dbColumn, out tcm);
            if (tcm != null)
            {
              dbColumn = tcm.DbColumn;
              if ( tcm.DbTable.IsNotEmpty() )
                dbTable = tcm.DbTable;
              if ( tcm.DbSchema.IsNotEmpty() )
                dbSchema = tcm.DbSchema;
            }
            col[SchemaTableColumn.BaseSchemaName] = dbSchema;
            col[SchemaTableColumn.BaseTableName] = dbTable;
            col[SchemaTableColumn.BaseColumnName] = dbColumn;
          }
        }

        dtSchemaFromReader.Columns[SchemaTableColumn.BaseSchemaName].ReadOnly = true;
        dtSchemaFromReader.Columns[SchemaTableColumn.BaseTableName].ReadOnly = true;
        dtSchemaFromReader.Columns[SchemaTableColumn.BaseColumnName].ReadOnly = true;

        // Then project it onto the actual table
        SqlDataPersistenceAssistant.LinkToDBSchema(m_dbSchema, dtSchemaFromReader, dt);
      }
    }

    #region Schema - table/column/identity linkage

    /// <summary>
    /// Both handler overloads wrap the handler in a plain FillContext with no caller context.
    /// </summary>
    public static void FillWithPreLoad(this DbDataAdapter da, DataSet ds, PreDataLoadRowHandler handler)
    {
      da.FillWithPreLoad(ds, new FillContext(handler));
    }

    public static void FillWithPreLoad(this DbDataAdapter da, DataTable dt, PreDataLoadRowHandler handler)
    {
      da.FillWithPreLoad(dt, new FillContext(handler));
    }

    /// <summary>
    /// BeginFill runs once per call, before the reader is opened.
    /// </summary>
    public static void FillWithPreLoad(this DbDataAdapter da, DataSet ds, FillContext fillContext)
    {
      fillContext.BeginFill(da);

      // Holds the original setting so it can be put back in the finally block.
      bool enforce = false;

      try
      {
        enforce = ds.EnforceConstraints;

        ds.EnforceConstraints = false;

        using (var rdr = da.SelectCommand.ExecuteReader(CommandBehavior.KeyInfo))
        {
          int i = 0;

          DataTableMappingCollection mappings = da.TableMappings;

          do
          {
            // Find the table or create one...
            if (i >= mappings.Count)
              break;

            // GetDataTableBySchemaAction finds the mapped table in the DataSet or creates one.
            // When it returns null, i is not advanced, so the next result set is tried against the
            // same mapping.
            DataTable dt = mappings[i].GetDataTableBySchemaAction(ds, MissingSchemaAction.Add);
            if (dt != null)
            {
              // Before we go any further and actually load data into the 
              // table, we should register (Add) the DataTable with the data
              // set for loading purposes... but only if it isn't already used
              // elsewhere

              if (dt.DataSet == null)
                ds.Tables.Add(dt);

              _FillDataTable(dt, rdr, fillContext);

              // Result sets beyond the number of table mappings end the loop and are not loaded.
              i++;
            }
          }
          while (rdr.NextResult());
        }
      }
      finally
      {
        try
        {
          if (enforce)
            ds.EnforceConstraints = enforce;
          // Rows loaded with LoadDataRow(values, false) are left Added or Modified, and
          // AcceptChanges marks them Unchanged. If re-enabling constraints or accepting fails, the
          // changes are rolled back and the error is rethrown.
          ds.AcceptChanges();
        }
        catch
        {
          ds.RejectChanges();

          throw;
        }
      }
    }

    /// <summary>
    /// Same steps for a single table. Constraints are touched only when the table belongs to a
    /// DataSet, and changes are accepted on the table alone.
    /// </summary>
    public static void FillWithPreLoad(this DbDataAdapter da, DataTable dt, FillContext fillContext)
    {
      fillContext.BeginFill(da);

      bool enforce = false;

      DataSet ds = dt.DataSet;

      try
      {
        if (ds != null)
        {
          enforce = ds.EnforceConstraints;

          ds.EnforceConstraints = false;
        }

        using (var rdr = da.SelectCommand.ExecuteReader(CommandBehavior.KeyInfo))
        {
          _FillDataTable(dt, rdr, fillContext);
        }
      }
      finally
      {
        try
        {
          if (ds != null)
            if (enforce)
              ds.EnforceConstraints = enforce;
          dt.AcceptChanges();
        }
        catch
        {
          dt.RejectChanges();

          throw;
        }
      }
    }

    /// <summary>
    /// Matches reader columns to table columns by name and then streams the rows in.
    /// </summary>
    private static void _FillDataTable(DataTable dt, DbDataReader rdr, FillContext fillContext)
    {
      var rdrSchemaRow = rdr.GetSchemaTable();

      var table2Rdr = new Dictionary<int, int>();
      var rdr2Table = new Dictionary<int, int>();

      foreach (DataRow rdrCol in rdrSchemaRow.Rows)
      {
        var col = rdrCol.AssistedDataRow();

        bool isHidden = false;
        // KeyInfo can add hidden key columns to the result; those are skipped.
        if (rdrSchemaRow.Columns.Contains("IsHidden"))
          isHidden = (bool)col["IsHidden"];

        if (!isHidden)
        {
          var colIndex = (int)col[SchemaTableColumn.ColumnOrdinal];
          var colName = (string)col[SchemaTableColumn.ColumnName];
          DataColumn dtCol = null;

          // An existing column with the same name is reused. Otherwise a column of the reader's
          // data type is appended.
          if (dt.Columns.Contains(colName))
          {
            dtCol = dt.Columns[colName];
          }
          else
          {
            dtCol = new DataColumn();
            dtCol.ColumnName = colName;
            dtCol.DataType = (System.Type)rdrCol[SchemaTableColumn.DataType];
            dt.Columns.Add(dtCol);
          }

          var tblIndex = dtCol.Ordinal;

          // Map the DataReader column index to the column index in the DataTable
          table2Rdr[tblIndex] = colIndex;
          // For example, if the reader returns Id(0), Name(1) and the table already has Name at
          // ordinal 0, Id is added at ordinal 1. That gives table2Rdr {0→1, 1→0}.
          rdr2Table[colIndex] = tblIndex;
        }
      }

      try
      {
        fillContext.BeginDataTable(dt, rdrSchemaRow);

        dt.BeginLoadData();

        // Loop over the rows,... inner loop follow
        while (rdr.Read())
        {
          // Build the row

          var values = new object[dt.Columns.Count];

          // Table columns with no reader counterpart stay null in values.
          foreach (var vp in table2Rdr)
          {
            // Assign value from the DataReader to the
            // value array of the table column
            values[vp.Key] = rdr[vp.Value];
          }

          // Let the fill context preprocess the row values
          // before they are loaded into the DataTable.

          fillContext.Preload(new LoadDataRowPreprocessingArgs { Table = dt, Values = values, Context = fillContext.Context });

          // Now actually load the row...

          dt.LoadDataRow(values, false);
        }
      }
      finally
      {
        // Runs even when reading fails. EndLoadData restores the notifications and constraint
        // checks that BeginLoadData suspended, and EndDataTable always follows it.
        dt.EndLoadData();
        fillContext.EndDataTable(dt);
      }
    }

    /// <summary>
    /// Fills the schema only. For the first auto-increment column found, new rows are numbered -1,
    /// -2, -3 and so on; later auto-increment columns keep their seed and step.
    /// </summary>
    public static DataTable HandleFillSchema(this DbDataAdapter da, DataTable dt)
    {
      if (dt == null)
        dt = new DataTable();

      da.FillSchema(dt, SchemaType.Source);

      foreach (DataColumn column in dt.Columns)
        if (column.AutoIncrement)
        {
          column.AutoIncrementSeed = -1;
          column.AutoIncrementStep = -1;
          break;
        }

      return dt;
    }

    /// <summary>
    /// An error spews, the command text should be written.
    /// </summary>
    public static string ConstructEquivalentStatement(this DbCommand cmd)
    {
      string txt = cmd.CommandText;

      foreach (DbParameter prm in cmd.Parameters)
      {
        var val = ParamValue(prm);

        // Each parameter name in the text is replaced by its quoted display value from ParamValue.
        txt = txt.Replace(prm.ParameterName, val);
      }

      return txt;
    }
    #endregion

    #region Logging

    /// <summary>
    /// Null values render as NULL, and lists render as their item count. Booleans use
    /// DisplayedAsBoolean10. Any other value is wrapped in the quote character chosen for its
    /// DbType.
    /// </summary>
    public static string ParamValue(this DbParameter parm)
    {
      var quote = GenericDataPersistenceAssistant.QuoteCharacter(parm.DbType);

      var prmVal = new EVRIVIK.Common.ObjectValue(parm.Value);

      if (prmVal.IsNull)
        return ("NULL");

      if (parm.Value is System.Collections.IList)
        return string.Format("{0} items", (parm.Value as System.Collections.IList).Count);

      var val = prmVal.DisplayedAsString;
      if (parm.DbType == System.Data.DbType.Boolean)
        val = prmVal.DisplayedAsBoolean10;

      return quote + val + quote;
    }

    /// <summary>
    /// An error spews, the command text should be written.
    /// </summary>
    public static string Dump(this DbCommand cmd)
    {
      StringBuilder sb = new StringBuilder();

      sb.AppendLine(cmd.CommandText);

      sb.AppendLine();
      sb.AppendLine("--\n-- This is the end of the command statement\n--");
      sb.AppendLine();

      sb.AppendLine("Parameters:");

      // Output and ReturnValue parameters are left out, since they carry no value sent to the
      // server.
      if (cmd.Parameters.Count == 0)
        sb.Append('\t').AppendLine("none");
      else
        foreach (DbParameter parm in cmd.Parameters)
          if (parm.Direction != ParameterDirection.Output && parm.Direction != ParameterDirection.ReturnValue)
            sb.Append('\t').Append(parm.ParameterName).Append('=').AppendLine(ParamValue(parm));

      sb.AppendLine();

      var conn = cmd.Connection;

      if (conn != null)
      {
        sb.AppendLine("Connection:").
            Append('\t').AppendLine(MaskedConnectionString(conn.ConnectionString)).
            Append('\t').Append("State:").AppendLine(conn.State.ToString());

        if (cmd.Transaction != null)
          sb.Append('\t').AppendLine("in transaction");
      }

      sb.AppendLine();

      sb.AppendLine("Miscellaneous:");

      sb.
          Append('\t').Append("CommandType:").AppendLine(cmd.CommandType.ToString()).
          Append('\t').Append("CommandTimeout:").AppendLine(cmd.CommandTimeout.ToString());

      if (conn != null)
        sb.Append('\t').Append("ConnectionTimeout:").AppendLine(conn.ConnectionTimeout.ToString());

      return sb.ToString();
    }

    /// <summary>
    /// Replaces the Password or Pwd value with asterisks. A string the builder cannot parse yields
    /// a placeholder instead of the raw text.
    /// </summary>
    private static string MaskedConnectionString(string connectionString)
    {
      try
      {
        var csb = new DbConnectionStringBuilder { ConnectionString = connectionString };
        foreach (var key in new[] { "Password", "Pwd" })
          if (csb.ContainsKey(key))
            csb[key] = "*****";
        return csb.ToString();
      }
      catch (ArgumentException)
      {
        return "(connection string not shown)";
      }
    }

    public static void AppendDbCommand(this LoggingChannel.Buffer buf, DbCommand cmd)
    {
      buf.Builder.AppendLine(cmd.Dump());
    }
    #endregion
  }
}
