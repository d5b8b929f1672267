using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

using Newtonsoft.Json.Linq;

using EVRIVIK.Common;

using DaltaLio.DL.DataAccess;
using DaltaLio.DL.Zoho.Engine.API;
using SchemaPurpose = DaltaLio.DL.Zoho.Engine.ZohoAPIEngine.SchemaPurpose;

namespace DaltaLio.DL.Zoho.Engine
	{
	//-one CRM module with its fields: builds its table, reads its records into the table and writes the table's changes back
	public class ModuleProxy
		{
		//-kept in the table's extended properties, so the engine finds the module of a table
		public class APITableProperties
			{
			public ModuleProxy APIModule;
			}

		//-field types with no single value for a column
		private static readonly string[] NoColumnTypes = { "subform", "multiselectlookup", "fileupload", "imageupload", "profileimage" };

		public Metadata.Module Module { get; set; }
		public Dictionary<string, Metadata.Field> Fields { get; set; }
		public ZohoAPIEngine Parent { get; set; }

		//-drops the fields that no column can hold; the record id, which the fields list leaves out, becomes a read-only field
		public void ProcessSpecialFields()
			{
			foreach( string name in Fields.Values.Where(f => NoColumnTypes.Contains(f.data_type)).Select(f => f.api_name).ToList() )
				Fields.Remove(name);
			Fields[Metadata.IdFieldName] = new Metadata.Field { api_name = Metadata.IdFieldName, field_label = "Record Id", data_type = "text", read_only = true };
			}

		public void CreateSchema(SchemaPurpose dir, DataSet ds)
			{
			DataTable dt = ds.Tables.Add(Module.api_name);
			DASchema.AccessTableProperties(dt).AdditionalData = new APITableProperties { APIModule = this };

			string nameField = Metadata.NameFieldName(Module);
			foreach( Metadata.Field f in Fields.Values )
				{
				//-a lookup table holds the id and the name of each record only
				if( dir == SchemaPurpose.Lookup && f.api_name != Metadata.IdFieldName && f.api_name != nameField )
					continue;

				DataColumn dc = dt.Columns.Add(f.api_name, ColumnType(f.data_type));
				dc.Caption = f.field_label;
				DASchema.ColumnProperties cp = DASchema.AccessColumnProperties(dc);
				cp.IsReadOnly = f.read_only;
				cp.ExcludeFromMapping = f.read_only && dir == SchemaPurpose.Import;
				cp.IsNullAllowed = !f.required;
				cp.Usage = Usage(f.data_type);
				if( dc.DataType == typeof(string) && f.length > 0 )
					cp.FieldSize = f.length;
				if( f.pick_list_values.IsNotEmpty() )
					cp.PossibleValues = f.pick_list_values.Select(v => v.actual_value).ToList();
				if( f.required && dir == SchemaPurpose.Import )
					DASchema.MarkAsRequired(dc);
				}
			}

		public void Read(SchemaPurpose dir, DataTable dt, LookupProxy lkp, int recordsToReturn, int recordsToSkip)
			{
			List<string> fieldsToLoad = dt.Columns.Cast<DataColumn>().Select(dc => dc.ColumnName).Where(n => n != Metadata.IdFieldName && Fields.ContainsKey(n)).ToList();
			foreach( Records.Record rec in Records.GetData(Parent.Connect(), Module, Fields, fieldsToLoad, recordsToReturn, recordsToSkip) )
				{
				DataRow dr = dt.NewRow();
				foreach( DataColumn dc in dt.Columns )
					{
					object value;
					if( rec.Data.TryGetValue(dc.ColumnName, out value) )
						dr[dc] = ColumnValue(rec, dc, value);
					}
				dt.Rows.Add(dr);
				}
			}

		//-added rows are inserted, modified rows updated by their id, deleted rows deleted by it
		public void Write(SchemaPurpose dir, DataTable dt, LookupProxy lkp, Action<int> updateNotification)
			{
			List<Records.Record> inserts = new List<Records.Record>();
			List<Records.Record> updates = new List<Records.Record>();
			List<string> deletes = new List<string>();
			foreach( DataRow dr in dt.Rows )
				{
				if( dr.RowState == DataRowState.Deleted )
					deletes.Add(dr[Metadata.IdFieldName, DataRowVersion.Original].ToString());
				else if( dr.RowState == DataRowState.Added || dr.RowState == DataRowState.Modified )
					(dr.RowState == DataRowState.Added ? inserts : updates).Add(new Records.Record(Fields, RecordData(dr, lkp)));
				}

			API.Connection conn = Parent.Connect();
			Records.InsertData(conn, Module, inserts, updateNotification);
			Records.UpdateData(conn, Module, updates, updateNotification);
			Records.DeleteData(conn, Module, deletes, updateNotification);
			}

		//-the row's values as the API takes them: the id only to update, no read-only fields, lookups by id
		private Dictionary<string, object> RecordData(DataRow dr, LookupProxy lkp)
			{
			Dictionary<string, object> data = new Dictionary<string, object>();
			if( dr.RowState == DataRowState.Modified )
				data[Metadata.IdFieldName] = dr[Metadata.IdFieldName];

			foreach( DataColumn dc in dr.Table.Columns )
				{
				Metadata.Field f;
				if( dr.IsNull(dc) || !Fields.TryGetValue(dc.ColumnName, out f) || f.read_only )
					continue;

				object value = dr[dc];
				if( f.data_type == "lookup" || f.data_type == "ownerlookup" )
					value = lkp.Find(f, value.ToString());
				else if( f.data_type == "date" )
					value = ((DateTime) value).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
				else if( f.data_type == "datetime" )
					value = ((DateTime) value).ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture);
				else if( f.data_type == "multiselectpicklist" )
					value = value.ToString().Split(';');

				if( value != null )
					data[f.api_name] = value;
				}
			return data;
			}

		//-lookups give their name, lists their items joined with ';'
		private static object ColumnValue(Records.Record rec, DataColumn dc, object value)
			{
			if( value is JObject )
				value = rec.AsLookupValue(value).name;
			else if( value is JArray )
				value = string.Join(";", ((JArray) value).Select(t => t.Type == JTokenType.Object ? t["name"] : t));

			if( value == null || "".Equals(value) )
				return DBNull.Value;
			return Convert.ChangeType(value, dc.DataType, CultureInfo.InvariantCulture);
			}

		private static Type ColumnType(string dataType)
			{
			switch( dataType )
				{
				case "boolean":		return typeof(bool);
				case "integer":		return typeof(int);
				case "bigint":		return typeof(long);
				case "double":
				case "decimal":
				case "currency":
				case "percent":		return typeof(decimal);
				case "date":
				case "datetime":	return typeof(DateTime);
				}
			return typeof(string);
			}

		private static DASchema.ColumnBusinessUsage Usage(string dataType)
			{
			switch( dataType )
				{
				case "email":		return DASchema.ColumnBusinessUsage.Email;
				case "phone":		return DASchema.ColumnBusinessUsage.Phone;
				case "website":		return DASchema.ColumnBusinessUsage.URL;
				case "currency":	return DASchema.ColumnBusinessUsage.Currency;
				case "textarea":	return DASchema.ColumnBusinessUsage.Memo;
				case "date":		return DASchema.ColumnBusinessUsage.Date;
				case "datetime":	return DASchema.ColumnBusinessUsage.DateTime;
				}
			return DASchema.ColumnBusinessUsage.General;
			}
		}
	}
