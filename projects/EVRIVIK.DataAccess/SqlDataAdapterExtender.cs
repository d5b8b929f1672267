using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Collections.Generic;
using EVRIVIK.Common;
using EVRIVIK.Security.Crypt;

namespace EVRIVIK.DataAccess
{
	/// <summary>
	/// Extension methods for SqlDataAdapter.
	/// </summary>
	public static class SqlDataAdapterExtender
	{
		#region FillWithoutConstraints
		/// <summary>
		/// This method SmartFill is to make sure that Constraints are not triggered, which in some cases is not convenient at all.
		/// </summary>
		/// <param name="da"></param>
		/// <param name="dt"></param>
		/// <returns></returns>
		public static int FillWithoutConstraints(this SqlDataAdapter da, DataTable dt)
		{
			// Only column names and data types are copied from the schema; keys, unique flags and
			// nullability are left off, so Fill cannot raise constraint errors on the target.
			DataTable schema = new DataTable();
			da.FillSchema(schema, SchemaType.Source);
			foreach (DataColumn dc in schema.Columns) {
				// Columns already present in dt with the same name make Add throw, so dt is
				// expected to have no columns on entry.
				dt.Columns.Add(dc.ColumnName, dc.DataType);
			}
			return da.Fill(dt);
		}
		/// <summary>
		/// Create a new DataTable and fill it using extension method FillWithoutConstraints(DataTable dt).
		/// </summary>
		/// <param name="da">SqlDataAdpater object to be filled</param>
		/// <param name="tableName">Table name for the filled DataTable object</param>
		/// <returns>Filled DataTable Object</returns>
		public static DataTable FillWithoutConstraints(this SqlDataAdapter da, string tableName)
		{
			DataTable dt = new DataTable(tableName);
			// The row count returned by the inner overload is discarded; callers get only the
			// table.
			FillWithoutConstraints(da, dt);
			return dt;
		}
		#endregion

		#region AttachConnection
		/// <summary>
		/// Attach conn to da.SelectCommand, da.InsertCommand, da.UpdateCommand and da.DeleteCommand if they are not null on invocation.
		/// </summary>
		/// <param name="da"></param>
		/// <param name="conn">connection to be attached to the commands</param>
		public static void AttachConnection(this SqlDataAdapter da, SqlConnectionAssistant conn)
		{
			// Only commands that are not null are meant to receive the connection; the work is
			// done by the assistant, not here.
			conn.AttachToCommand(da);
		}
		#endregion

		#region SmartFill
		private static DataTable _HandleFillSchema(SqlDataAdapter da, DataTable dtSrc)
		{
			DataTable newDT = DbAdapterExternder.HandleFillSchema(da, dtSrc);
			// Table defaults are looked up only for text commands, since a stored procedure gives
			// no table to read defaults from.
			if (da.SelectCommand.CommandType != CommandType.StoredProcedure) {
				// da.SelectCommand.CommandText must be a single table (possibly with join).
				var defaults = SqlDataPersistenceAssistant.TableDefaults(da.SelectCommand);
				// A null result means no defaults were found and the table is returned as filled
				// by the schema step.
				if (defaults != null) { // Apply defaults found
					SqlDataPersistenceAssistant.ApplyTableDefaults(defaults, newDT);
				}
			}
			return newDT;
		}

		// Use static to keep column info as it does not change even if datarow added/changed/removed, only needs to fetch data from database when connection string changed
		private static SqlConnectionAssistant.DbConnecionBaseCache<DataTable> s_DtDbSchema = new SqlConnectionAssistant.DbConnecionBaseCache<DataTable>();
		/// <summary>
		/// Similar DbDataAdapter.SmartFill by ADO.NET developer to make sure dt is filled with table schema (column info) even in case of no row found.
		/// </summary>
		/// <param name="da"></param>
		/// <param name="dtFillTgt">If null will first create a DataTable by the same logic as FillSchemaEx() which also add column info when filling rows.</param>
		/// <param name="forceFillSchema">If true, filling schema is applied no matter whether target data table has rows or not. The default
		/// behavior by Microsoft is applying FillSchema only when no row found.</param>
		/// <returns></returns>
		public static DataTable SmartFill(this SqlDataAdapter da, DataTable dtFillTgt = null, bool forceFillSchema = false)
		{
			bool fillTargetIsEmpty = false;
			if (dtFillTgt == null)
			{
				// A table built here already carries the schema, so the later FillSchemaEx step is
				// skipped for it.
				dtFillTgt = da.GetSchemaEx();
				fillTargetIsEmpty = true;
			}
			da.Fill(dtFillTgt);
			// Wherein previous Microsoft ADO.NET developer logic (i.e. SmartFill) does not fill schema in case target dt has rows,
			// it should be fine to further fill schema when target dt has no row (otherwise there will be no column info.)
			if (!fillTargetIsEmpty && (dtFillTgt.Rows.Count == 0 || forceFillSchema))
			{
				return da.FillSchemaEx(dtFillTgt);
			}
			return dtFillTgt;
		}
		#endregion

		#region FillSchemaEx
		// Note that it is a database function (not affected by da.SelectCommand alteration) and therefore cannot be a worker method for other functions.
		/// <summary>
		/// Fill schema only. This method is can be used in the case where SelectCommand has no rows, leaving target datatable blank. If so, GetSchema() will return an empty DataTable object.
		/// This issue came from .NET where DbDataAdapter.GetSchema() tries to read columns through data row.
		/// If there is no row in Source, GetSchema() fails which this method is workaround.
		/// </summary>
		/// <param name="da">DataAdapter</param>
		/// <returns>filled DataTable instance.</returns>
		public static DataTable FillSchemaEx(this SqlDataAdapter da, DataTable dtSrc = null)
		{
			// A null or row-less table goes through the cached path; only a table with rows is
			// handed to the schema handler directly.
			if (dtSrc == null || dtSrc.Rows.Count == 0) {
				return da.GetSchemaEx();
			}
			return _HandleFillSchema(da, dtSrc);
		}
		/// <summary>
		/// Executes a FillSchema operation on the argument SqlDataAdapter.
		/// When the SchemaType argument is SchemaType.Source, the seed and step of the first AutoIncrement column are set to -1,
		/// and, unless the SelectCommand is a StoredProcedure, the table-wise defaults are queried and applied to the table being handled.
		/// Table defaults may contain defaults for columns not in the query.
		/// </summary>
		/// <param name="da"></param>
		/// <param name="dt"></param>
		/// <param name="st"></param>
		public static void FillSchemaEx(this SqlDataAdapter da, DataTable dt, SchemaType st)
		{
			da.FillSchema(dt, st);
			if (st == SchemaType.Source)
			{
				foreach (DataColumn c in dt.Columns)
				{
					if (c.AutoIncrement)
					{
						// Negative seed and step keep client-side keys for new rows from clashing
						// with positive keys already stored in the database.
						c.AutoIncrementSeed = -1;
						c.AutoIncrementStep = -1;
						// Only the first AutoIncrement column is changed; any later ones keep the
						// schema's seed and step.
						break;
					}
				}
				// Table defaults are queried from the select command, which is skipped for stored
				// procedures, whose text is a procedure name rather than a query.
				if (da.SelectCommand.CommandType != CommandType.StoredProcedure)
				{
					var defaultValues = SqlDataPersistenceAssistant.TableDefaults(da.SelectCommand);
					// A null result means no defaults were obtained, and the table is left with
					// the schema as filled.
					if( defaultValues != null )
						SqlDataPersistenceAssistant.ApplyTableDefaults(defaultValues, dt, false, true);
				}
			}
		}
		/// <summary>
		/// Get schemay of select command of data adapter.
		/// </summary>
		/// <param name="da"></param>
		/// <returns>An empty DataTable Object with schema information.</returns>
		public static DataTable GetSchemaEx(this SqlDataAdapter da)
		{
			SqlDataPersistenceAssistant.TableReference tbref = null;
			try {
				tbref = new SqlDataPersistenceAssistant.TableReference(da.SelectCommand);
			} catch { } // non-fatal
			// Joins and unparsed commands cannot be reduced to one table name, so they skip the
			// cache and read the schema from the original command.
			if (tbref == null || !tbref.IsValid || tbref.JoinDetected) // Use the fail-safe method, which may retrieve row data from the table though.
			{
				return _HandleFillSchema(da, null);
			}
			return s_DtDbSchema.Get(da.SelectCommand, tbref.FullTableName, conn => {
				// The where 1=2 predicate returns no rows, so only column layout is read from the
				// server.
				string selectSQL = "select * from " + tbref.FullTableName + " where 1=2;";
				using (SqlCommand cmd = SqlConnectionAssistant.CloneCommand(da.SelectCommand, selectSQL)) {
					using (SqlDataAdapter da2 = new SqlDataAdapter(cmd)) {
						// The cloned command keeps the connection and settings of the original
						// select while replacing only its text.
						return _HandleFillSchema(da2, null);
					}
				}
			}).Clone();
		}
		#endregion

		#region Fill w/ defaults
		#region Single table related
		/// <summary>
		/// da might contain join causing column ambiguous. Please use this method only when da is single table or join.
		/// </summary>
		/// <param name="dt"></param>
		/// <param name="da">da must be a non-query command containing single table name or a join clause.</param>
		public static void ApplyDefaults(this DataTable dt, SqlConnectionAssistant ca, string tableExpression)
		{
			// The table expression is parsed as given; with a join, column names may be ambiguous.
			SqlDataPersistenceAssistant.ApplyTableDefaults(ca, new SqlDataPersistenceAssistant.TableReference(tableExpression), dt);
		}
		#endregion

		public static void ApplyDefaults(this DataTable dt, Dictionary<string, object> defaultValues)
		{
			SqlDataPersistenceAssistant.ApplyTableDefaults(defaultValues, dt, true);
		}
		public static void ApplyDefaults(this DataRow dr, Dictionary<string, object> defaultValues)
		{
			SqlDataPersistenceAssistant.ApplyTableDefaults(defaultValues, dr);
		}
		#endregion

		#region Fill With Decryption
		#region DecryptionEnabledFillProcessor : DbAdapterExternder.FillContext
		public class BaseFillContext : DbAdapterExternder.BaseFillContext
		{
			public BaseFillContext(DbAdapterExternder.PreDataLoadRowHandler handler) : base(handler) {}
			public BaseFillContext(DSDBSchema dbSchema, DbAdapterExternder.PreDataLoadRowHandler handler) : base(dbSchema, handler) {}
			protected override void _BeginFill(DbDataAdapter da)
			{
				base._BeginFill(da);
				// A schema passed to the constructor is kept; otherwise it is loaded once from the
				// select command's connection, which must be a SqlDataAdapter.
				if (m_dbSchema == null) {
					var sqlDa = da as SqlDataAdapter;
					m_dbSchema = SqlDataPersistenceAssistant.LoadDBSchema(sqlDa.SelectCommand.Connection);
				}
			}
			protected override void _BeginDataTable(DataTable dt, DataTable dtSchemaFromReader)
			{
				base._BeginDataTable(dt, dtSchemaFromReader);
				// The target table is linked to the database schema so later steps can tell which
				// columns are encrypted.
				SqlDataPersistenceAssistant.LinkToDBSchema(m_dbSchema, dtSchemaFromReader, dt);
			}
		}
		public class DecryptionEnabledFillProcessor : BaseFillContext
		{
			EncryptionImplementation m_Impl;
			/// <summary>
			/// EncryptionImplementation is loaded from master encryption key first and then LoadServerSideEncryptionImplementation() invoked.
			/// </summary>
			/// <param name="cmd"></param>
			/// <returns></returns>
			public static DecryptionEnabledFillProcessor Init(SqlCommand cmd) { return Init(cmd.Connection); }
			/// <summary>
			/// EncryptionImplementation is loaded from master encryption key first and then LoadServerSideEncryptionImplementation() invoked.
			/// </summary>
			/// <param name="conn"></param>
			/// <returns></returns>
			public static DecryptionEnabledFillProcessor Init(SqlConnectionAssistant conn) { return Init(conn.Connection); }
			/// <summary>
			/// EncryptionImplementation is loaded from master encryption key first and then LoadServerSideEncryptionImplementation() invoked.
			/// </summary>
			/// <param name="conn"></param>
			/// <returns></returns>
			public static DecryptionEnabledFillProcessor Init(SqlConnection conn)
			{
				EncryptionImplementation impl = SqlDataPersistenceAssistant.LoadEncryption(conn);
				// Null means no encryption is configured for this connection; FillWithDecryption
				// then falls back to a plain Fill.
				if (impl == null) return null;
				return new DecryptionEnabledFillProcessor(SqlDataPersistenceAssistant.LoadDBSchema(conn), impl);
			}
			Dictionary<string, SqlDataPersistenceAssistant.EncryptionAdapter> m_EAs = new Dictionary<string,SqlDataPersistenceAssistant.EncryptionAdapter>();
			Dictionary<string, List<string>> m_EncryptedColumnNames = new Dictionary<string,List<string>>();
			public DecryptionEnabledFillProcessor(EncryptionImplementation impl) : base(null) { m_Impl = impl; }
			public DecryptionEnabledFillProcessor(DSDBSchema dbSchema, EncryptionImplementation impl) : base(dbSchema, null) { m_Impl = impl; }
			/// <summary>
			/// Declare particular columns to be decrypted during load process.
			/// </summary>
			/// <param name="tableName">Table name must appear in the command text of SELECT SQL placing FROM clause.</param>
			/// <param name="columns"></param>
			public void ConfigureColumnsForEncryption(string tableName, List<string> columns)
			{
				// An entry here replaces automatic detection for that table; an empty list turns
				// decryption off for it.
				m_EncryptedColumnNames[tableName] = columns;
			}
			/// <summary>
			/// Specifically skip a particular table by overriding encryption configuration manually specified.
			/// In case automatic encryption configuration enabled by implementation instance specified in constructor,
			/// configuration for some tables may be useless overhead, which can be skipped by this method.
			/// </summary>
			/// <param name="tableName"></param>
			public void SkipTableFromDecryption(string tableName)
			{
				m_EncryptedColumnNames[tableName] = new List<string>();
			}
			Dictionary<string, List<string>> m_TextColumnNames = new Dictionary<string,List<string>>();
			/// <summary>
			/// If all columns of type varbinary are not encrypted, that results in all source column data type of varbinary(max) believed to be encrypted type. 
			/// This method treat those column as char/nchar/varchar/nvarchar(max).
			/// </summary>
			/// <param name="tableName"></param>
			/// <param name="columns"></param>
			public void EnsureColumnsAreText(string tableName, List<string> columns)
			{
				// Listed columns are forced to string only while the table has no rows, since
				// DataType cannot be changed once data is present.
				m_TextColumnNames[tableName] = columns;
			}
			// To avoid source schema of varbinary(max) columns assumed to be encrypted (declared of type varbinary(max) at DB also).
			private bool m_TreatNonBinaryColumnsPersistedAsVarbinaryAsEncrypted = true;
			public void ConfigureNonBinaryColumnsPersistedAsVarbinaryAsEncrypted(bool flag = true)
			{
				m_TreatNonBinaryColumnsPersistedAsVarbinaryAsEncrypted = flag;
			}
			protected override void _BeginDataTable(DataTable dt, DataTable dtSchemaFromReader)
			{
				base._BeginDataTable(dt, dtSchemaFromReader);
				SqlDataPersistenceAssistant.EncryptionAdapter ea = null;
				bool doit = m_Impl != null;
				if (doit) { // override config setting
					// Column types can change only before rows are loaded, so type fixes are
					// applied only on the first, empty fill.
					if (dt.Rows.Count == 0) { // to support GetSchemaEx
						foreach (DataColumn dc in dt.Columns) {
							if (SqlDataPersistenceAssistant.IsMarkedAsEncrypted(dc)) {
								// Encrypted columns are stored as binary; the column is switched
								// to the type the application expects after decryption.
								dc.DataType = SqlDataPersistenceAssistant.GetDSDBSchemaColumn(dc).ApplicationDataType;
							}
						}
						List<string> textColumns;
						if (m_TextColumnNames.TryGetValue(dt.TableName, out textColumns) && textColumns.IsNotEmpty()) {
							foreach (string col in textColumns) {
								if (dt.Columns.Contains(col)) {
									DataColumn dc = dt.Columns[col];
									if (!dc.DataType.Equals(typeof(string))) {
										dc.DataType = typeof(string);
									}
								}
							}
						}
					}
					if (m_TreatNonBinaryColumnsPersistedAsVarbinaryAsEncrypted) {
						// Since all target columns types of varbinary(max) becomes byte[], source column must be re-checked
						// if it's not byte[] but encrypted (as being nvarchar though).
						foreach (DataRow dr in dtSchemaFromReader.Rows) {
							string colname = dr[SchemaTableColumn.ColumnName].ToString();
							if (dt.Columns.Contains(colname)) {
								var dstype = (Type)dr[SchemaTableColumn.DataType];
								var dc = dt.Columns[colname];
								// A column expected to be non-binary whose source arrives as
								// byte[] is taken to be encrypted; with the flag off such columns
								// load as they are.
								if (!dc.DataType.Equals(typeof(byte[])) && dstype.Equals(typeof(byte[]))) {
									SqlDataPersistenceAssistant.MarkColmnAsEncrypted(dc, dstype);
								}
							}
						}
					}
					// With NullEncryption, the column length from the database would cut off
					// values, so MaxLength -1 removes the limit.
					if (dt.Rows.Count == 0 && m_Impl is EVRIVIK.Security.Crypt.Symmetric.NullEncryption) {
						foreach (DataColumn dc in dt.Columns) {
							if (SqlDataPersistenceAssistant.IsMarkedAsEncrypted(dc)) {
								dc.MaxLength = -1; // To avoid truncation
							}
						}
					}
					List<string> colNames = null;
					m_EncryptedColumnNames.TryGetValue(dt.TableName, out colNames);
					// An explicit list, even an empty one, takes precedence over detection from
					// the marked columns.
					if (colNames != null) {
						doit = colNames.Count > 0;
					}
					else doit = SqlDataPersistenceAssistant.HasEncryptedColumns(dt);
					if (doit) {
						ea = new SqlDataPersistenceAssistant.EncryptionAdapter() { Impl = m_Impl };
						if (colNames != null) {
							ea.Build(dt, colNames, dtSchemaFromReader);
						}
						else {
							ea.Build(dt);
						}
					}
				}
				// A null entry is stored too, so the row handler's lookup by table name finds a
				// key for every table begun.
				m_EAs[dt.TableName] = ea;
			}
			protected override void _EndDataTable(DataTable dt)
			{
				// The adapter is dropped per table so a later fill of the same table name builds a
				// fresh one.
				m_EAs.Remove(dt.TableName);
				base._EndDataTable(dt);
			}
			protected override void _HandlerMethod(DbAdapterExternder.LoadDataRowPreprocessingArgs e)
			{
				// Depends on _BeginDataTable having run for this table; a missing name throws
				// KeyNotFoundException.
				SqlDataPersistenceAssistant.EncryptionAdapter ea = m_EAs[e.Table.TableName];
				if (ea != null) {
					ea.HandleDecryptionBeforeLoadRow(e.Values);
				}
			}
		}
		public delegate void ConfigureDecryptionEnabledFillProcessor(DecryptionEnabledFillProcessor processor);
		#endregion

		public static void FillWithDecryption(this SqlDataAdapter da, DataSet ds, ConfigureDecryptionEnabledFillProcessor handler = null)
		{
			var processor = DecryptionEnabledFillProcessor.Init(da.SelectCommand);
			if (processor == null) { // decryption not required
				da.Fill(ds);
				return;
			}
			if (handler != null) {
				// The handler runs before the fill so configuration such as skipped tables or text
				// columns takes effect for the first table.
				handler(processor);
			}
			da.FillWithPreLoad(ds, processor);
		}
		public static void FillWithDecryption(this SqlDataAdapter da, DataTable dt, ConfigureDecryptionEnabledFillProcessor handler = null)
		{
			var processor = DecryptionEnabledFillProcessor.Init(da.SelectCommand);
			if (processor == null) { // decryption not required
				da.Fill(dt);
				return;
			}
			if (handler != null) {
				handler(processor);
			}
			da.FillWithPreLoad(dt, processor);
		}
		public static void FillWithDecryption(this SqlDataAdapter da, DataSet ds, EncryptionImplementation impl, ConfigureDecryptionEnabledFillProcessor handler = null)
		{
			// An explicit implementation skips the lookup from the connection and loads the schema
			// lazily in _BeginFill.
			var processor = new DecryptionEnabledFillProcessor(impl);
			if (handler != null) {
				handler(processor);
			}
			da.FillWithPreLoad(ds, processor);
		}
		public static void FillWithDecryption(this SqlDataAdapter da, DataTable dt, EncryptionImplementation impl, ConfigureDecryptionEnabledFillProcessor handler = null)
		{
			var processor = new DecryptionEnabledFillProcessor(impl);
			if (handler != null) {
				handler(processor);
			}
			da.FillWithPreLoad(dt, processor);
		}
		public static void FillWithDecryption(this SqlDataAdapter da, DataSet ds, DecryptionEnabledFillProcessor processor)
		{
			da.FillWithPreLoad(ds, processor);
		}
		public static void FillWithDecryption(this SqlDataAdapter da, DataTable dt, DecryptionEnabledFillProcessor processor)
		{
			da.FillWithPreLoad(dt, processor);
		}
		#endregion

	} //class SqlDataAdapterExtender

}
