/*
 * Writes values into DataRow columns after normalising them through ObjectValue, and turns
 * DataRow-like objects back into a DataRow. Every SetDataValue overload ends in the DataColumn
 * form, resolving names or ordinals from the row's table and passing DefaultTreatBlankStringAsNull
 * when no flag is given.
 */
using System;
using System.Data;

namespace EVRIVIK.DataAccess {
	using EVRIVIK.Common;

	public static class DataRowExtenders {
		// set the value using the source value, treating empty strings as NULL
		public static bool DefaultTreatBlankStringAsNull = true;
		public static bool SetDataValue(this DataRow dr, string columnName, object sourceValue) { return SetDataValue(dr, columnName, sourceValue, DefaultTreatBlankStringAsNull); }
		public static bool SetDataValue(this DataRow dr, string columnName, object sourceValue, bool bTreatBlankStringAsNull) { return SetDataValue(dr, dr.Table.Columns[columnName], sourceValue, bTreatBlankStringAsNull); }
		public static bool SetDataValue(this DataRow dr, int ordinal, object sourceValue) { return SetDataValue(dr, ordinal, sourceValue, DefaultTreatBlankStringAsNull); }
		public static bool SetDataValue(this DataRow dr, int ordinal, object sourceValue, bool bTreatBlankStringAsNull) { return SetDataValue(dr, dr.Table.Columns[ordinal], sourceValue, bTreatBlankStringAsNull); }
		public static bool SetDataValue(this DataRow dr, DataColumn dc, object sourceValue) { return SetDataValue(dr, dc, sourceValue, DefaultTreatBlankStringAsNull); }
		public static bool SetDataValue(this DataRow dr, DataColumn dc, object sourceValue, bool bTreatBlankStringAsNull) { 
			var v = new ObjectValue(sourceValue);	// apply standard preparation...
			// A '\0' in a char column becomes DBNull; a blank value becomes DBNull in a non-string
			// column, "" in a non-nullable string column, and DBNull in a nullable one unless the
			// flag is false; with MaxLength 5, "abcdefgh" is stored as "abcde".
			if(dc.DataType.Equals(typeof(char)) && sourceValue is char && (char) (sourceValue) == '\0') { dr[dc] = DBNull.Value; }
			else if (v.IsBlank) {
				if (dc.DataType.Equals(typeof(string))) {
					if (!dc.AllowDBNull) { dr[dc] = ""; }
					else { 
						 dr[dc] = (!bTreatBlankStringAsNull) ? (object) "" : DBNull.Value; 
					}
				}
				else { dr[dc] =  DBNull.Value; }
			}
			else if(dc.DataType.Equals(typeof(string)) && dc.MaxLength > 0) { dr[dc] = v.TextValue.SafeSubstring(0, dc.MaxLength); }
			else { dr[dc] = v.Value; }
			// Reports whether the value read back through DataRowValue equals the prepared source
			// value.
			return ((DataRowValue) dr.AssistedDataRow()[dc]).Equals(v); 
		}

		/// <summary>
		/// A null input gives null, and any type other than the three row types throws
		/// ArgumentException.
		/// </summary>
		public static DataRow DataRow(this object objRow) {
			if (objRow == null) { return null; }
			else if (objRow is DataRowView) { return (objRow as DataRowView).Row; }
			else if (objRow is DataRowAssistant) { return (objRow as DataRowAssistant).Row; }
			else if (objRow is DataRow) { return (objRow as DataRow) ; }
			else { throw new ArgumentException("Object is not DataRow or DataRowView or DataRowAssistant"); }
		}
		public static T DataRow<T>(this object objRow) { return (T) (object) objRow.DataRow(); }
	}
}
