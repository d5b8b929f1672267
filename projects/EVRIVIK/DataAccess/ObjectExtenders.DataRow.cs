/*
 * Extension methods for DataRow and DataTable. They write a value into a cell, handling blanks,
 * null chars and string length, and unwrap row-like objects. They fill a row from a dictionary
 * into its columns or typed-row properties, and they return Modified rows to Unchanged when no
 * value really changed. All SetDataValue overloads lead into the DataColumn version, which takes
 * the blank-string rule from DefaultTreatBlankStringAsNull unless a flag is passed. The
 * ValdateModified overloads choose columns with _ScopeOfValidation and compare Current with
 * Original through _CheckEquality. They call AcceptChanges only when every chosen column matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using EVRIVIK.Common;

namespace EVRIVIK.DataAccess
{
  public static class DataRowExtenders
  {
    /// <summary>
    /// Process-wide default used by the SetDataValue overloads that take no explicit flag; changing
    /// it affects every such caller.
    /// </summary>
    public static bool DefaultTreatBlankStringAsNull = true;

    public static bool SetDataValue(this System.Data.DataRow dr, string columnName, object sourceValue)
    {
      return SetDataValue(dr, columnName, sourceValue, DefaultTreatBlankStringAsNull);
    }

    public static bool SetDataValue(this System.Data.DataRow dr, string columnName, object sourceValue, bool bTreatBlankStringAsNull)
    {
      return SetDataValue(dr, dr.Table.Columns[columnName], sourceValue, bTreatBlankStringAsNull);
    }

    public static bool SetDataValue(this System.Data.DataRow dr, int ordinal, object sourceValue)
    {
      return SetDataValue(dr, ordinal, sourceValue, DefaultTreatBlankStringAsNull);
    }

    public static bool SetDataValue(this System.Data.DataRow dr, int ordinal, object sourceValue, bool bTreatBlankStringAsNull)
    {
      return SetDataValue(dr, dr.Table.Columns[ordinal], sourceValue, bTreatBlankStringAsNull);
    }

    public static bool SetDataValue(this System.Data.DataRow dr, System.Data.DataColumn dc, object sourceValue)
    {
      return SetDataValue(dr, dc, sourceValue, DefaultTreatBlankStringAsNull);
    }

    /// <summary>
    /// Returns the result of comparing the cell, read back after the write, with the wrapped source
    /// value.
    /// </summary>
    public static bool SetDataValue(this System.Data.DataRow dr, System.Data.DataColumn dc, object sourceValue, bool bTreatBlankStringAsNull)
    {
      ObjectValue ov = new ObjectValue(sourceValue);
      // A '\0' char written into a char column is stored as DBNull.
      if (dc.DataType.Equals(typeof(char)) && sourceValue is char && (char)sourceValue==0)
      {
        dr[dc] = DBNull.Value;
      }
      else
      if (ov.IsBlank)
      {
        // Blank values become DBNull, except in string columns, which get "" when the column
        // disallows DBNull or the blank-as-null flag is off.
        if (dc.DataType.Equals(typeof(string))) 
          if (!dc.AllowDBNull)
            dr[dc] = "";
          else if (!bTreatBlankStringAsNull)
            dr[dc] = "";
          else
            dr[dc] = DBNull.Value;
        else
          dr[dc] = DBNull.Value;
      }
      else
      {
        // Strings are cut to the column's MaxLength when it is positive; otherwise the value is
        // stored as is.
        if (dc.DataType.Equals(typeof(string)) && dc.MaxLength > 0)
        {
          dr[dc] = ov.TextValue.SafeSubstring(0, dc.MaxLength);
        }
        else
        {
          dr[dc] = ov.Value;
        }
      }
      ValueAssistant tmp = dr.AssistedDataRow()[dc];
      return tmp.Equals(ov);
    }

    /// <summary>
    /// Accepts a DataRow, a DataRowView or a DataRowAssistant and returns the underlying row; null
    /// gives null, and any other object throws ArgumentException.
    /// </summary>
    public static System.Data.DataRow DataRow(this object objRow)
    {
      if (objRow == null)
        return null;

      if (objRow is System.Data.DataRow)
        return objRow as System.Data.DataRow;

      if (objRow is System.Data.DataRowView)
        return (objRow as System.Data.DataRowView).Row;

      if (objRow is DataRowAssistant)
        return (objRow as DataRowAssistant).Row;

      throw new ArgumentException("Object is not DataRow or DataRowView or DataRowAssistant");
    }

    /// <summary>
    /// Casting through object lets callers ask for a typed row subclass; a row that is not a T
    /// fails the cast.
    /// </summary>
    public static T DataRow<T>(this object objRow)
    {
      return (T)(object)(DataRow(objRow));
    }

    public static bool IsDataRow(this object objRow)
    {
      if (objRow == null)
        return false;

      return	(objRow is System.Data.DataRow) || (objRow is System.Data.DataRowView) || (objRow is DataRowAssistant);
    }

    //----------------------------------------------------------------------------------------------
    public static System.Collections.Generic.Dictionary<string, object> ToDictionary(this System.Data.DataRow dr, bool bIncludeNull = false)
    {
      return EVRIVIK.DataAccess.DataSetAssistant.ConvertDataRowToDictinary(dr, bIncludeNull);
    }

    public static System.Data.DataRow ToDataRow(this object objSource, System.Data.DataSet ds, List<string> lstColumns = null, bool bUseToString = true)
    {
      return EVRIVIK.DataAccess.DataSetAssistant.ConvertObjectToDataRow(objSource, ds, lstColumns, bUseToString);
    }

    public static System.Data.DataRow ToDataRow(this object objSource, System.Data.DataTable dt, System.Data.DataSet ds, List<string> lstColumns = null, bool bUseToString = true)
    {
      return EVRIVIK.DataAccess.DataSetAssistant.ConvertObjectToDataRow(objSource, dt, ds, lstColumns, bUseToString);
    }

    /// <summary>
    /// Builds a detached row from the dictionary, then appends it to the table.
    /// </summary>
    public static void ImportDataRow(this System.Data.DataTable dt, System.Collections.Generic.Dictionary<string, object> dict, bool createColumns = false)
    {
      System.Data.DataRow dr = dt.NewRow();
      dr.FillDataRow(dict, createColumns);
      dt.Rows.Add(dr);
    }

    /// <summary>
    /// Entries with null values are skipped. A key that names a column writes that column,
    /// converted to its DataType. A key that names only a public property declared on the row's own
    /// runtime type sets that property. Any other key is ignored, unless createColumns adds a
    /// column typed after the value's runtime type.
    /// </summary>
    public static void FillDataRow(this System.Data.DataRow dr, System.Collections.Generic.Dictionary<string, object> dict, bool createColumns = false)
    {
      if (dict == null)
        return;
      if (dr == null)
        return;

      System.Reflection.PropertyInfo[] props = null;

      // Properties are gathered only for DataRow subclasses, and only those declared on that
      // runtime type, so members of DataRow itself are never set.
      if (!dr.GetType().Equals(typeof(DataRow)))
      {
        props = dr.GetType().GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.DeclaredOnly);
      }

      Dictionary<string, System.Reflection.PropertyInfo> dictProps = new Dictionary<string, System.Reflection.PropertyInfo>();
      if (props != null)
      {
        foreach (System.Reflection.PropertyInfo pi in props)
          dictProps[pi.Name] = pi;
      }

      System.Data.DataTable dt = dr.Table;
      foreach (KeyValuePair<string, object> de in dict)
      {
        if (de.Value == null)
          continue; //NULLs not allowed

        if (!dt.Columns.Contains(de.Key) && !dictProps.ContainsKey(de.Key))
        {
          if (!createColumns)
            continue;

          dt.Columns.Add(de.Key, de.Value.GetType());
        }

        // A column takes precedence over a property of the same name.
        if (dt.Columns.Contains(de.Key))
        {
          System.Data.DataColumn col = dt.Columns[de.Key];
          dr[col] = _ConvertTo(col.DataType, de);
        }
        else if (dictProps.ContainsKey(de.Key))
        {
          //otherwise overweite property of the DataRow instance
          System.Reflection.PropertyInfo pi = dictProps[de.Key];
          bool bAssign = true;

          if (!pi.CanWrite)
            bAssign = false;

          if (bAssign)
          {
            //while property name begins with real existing column name then this could be considered as field ... and this needs special handling
            foreach (System.Data.DataColumn col in dt.Columns)
            {
              // A property whose name contains any column name is left alone; with a column
              // "Name", a property "CustomerName" would not be set.
              if (pi.Name.Contains(col.ColumnName))
              {
                bAssign = false;
                break;
              }
            }
          }

          if (bAssign)
          {
            object oValue = _ConvertTo(pi.PropertyType, de);
            pi.SetValue(dr, oValue, null);
          }
        }
      }
    }

    /// <summary>
    /// Values already of the target runtime type pass through unchanged; others go through
    /// ObjectValue.ToType. de.Value is non-null here because FillDataRow skips null entries.
    /// </summary>
    private static object _ConvertTo(Type tpTgt, KeyValuePair<string, object> de)
    {
      //if target type is the same as source type, then no conversion
      if (tpTgt.Equals(de.Value.GetType()))
        return de.Value;

      return de.Value.AssistedObjectValue().ToType(tpTgt);
    }

    //----------------------------------
    public static void ValdateModified(this System.Data.DataRow dr, bool allColumns)
    {
      // true gives the names of every column and false gives null; the two lead to different column scopes.
      ValdateModified(dr, allColumns && dr != null ? dr.Table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList() : null);
    }

    /// <summary>
    /// Only a row in the Modified state is examined. If every chosen column's Current value equals
    /// its Original, the row is accepted and becomes Unchanged; otherwise it is left as it is.
    /// </summary>
    public static void ValdateModified(this System.Data.DataRow dr, System.Collections.Generic.List<string> columns = null)
    {
      if (dr == null)
        return;

      if (dr.RowState != DataRowState.Modified)
        return;

      _ValidateModified(dr, _ScopeOfValidation(dr.Table, columns));
    }

    public static void ValdateModified(this System.Data.DataTable dt, bool allColumns)
    {
      ValdateModified(dt, allColumns && dt != null ? dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList() : null);
    }

    public static void ValdateModified(this System.Data.DataTable dt, System.Collections.Generic.List<string> columns = null)
    {
      if (dt == null)
        return;

      List<DataColumn> lColumns = null;
      foreach (System.Data.DataRow dr in dt.Rows)
      {
        if (dr.RowState != DataRowState.Modified)
          continue;

        // The column scope is built once, at the first Modified row, and reused; a table with no
        // Modified rows never builds it.
        if (lColumns == null)
          lColumns = _ScopeOfValidation(dt, columns);

        _ValidateModified(dr, lColumns);
      }
    }

    /// <summary>
    /// A null list means the default scope. For a table whose base type name begins with
    /// TypedTableBase, it takes the values of its DataColumn-typed public properties; for any other
    /// table, it takes every column. Named columns are looked up by name.
    /// </summary>
    private static List<DataColumn> _ScopeOfValidation(DataTable dt, List<string> columns)
    {
      List<DataColumn> lColumns = new List<DataColumn>();

      if (columns == null)
      {
        //when list of columns are not provided, then it into account only the real ones (when DataRow is typed), because the custom ones having Modified status shouldn't be considered
        columns = new List<string>();
        Type tp = dt.GetType();
        if (tp.BaseType.Name.StartsWith("TypedTableBase"))
        {
          System.Reflection.PropertyInfo[] props = tp.GetProperties();
          foreach (System.Reflection.PropertyInfo pi in props)
          {
            if (pi.PropertyType.Equals(typeof(DataColumn)))
              lColumns.Add(pi.GetValue(dt, null) as DataColumn);
          }
        }
        else
        {
          //when DataRow is not typed, then just take all columns, because we don't have any idea what they could mean
          foreach(DataColumn col in dt.Columns)
          {
            lColumns.Add(col);
          }
        }
      }
      else
      {
        foreach (string cn in columns)
        {
          lColumns.Add(dt.Columns[cn]);
        }
      }

      return lColumns;
    }

    /// <summary>
    /// Returns at the first differing column, so AcceptChanges runs only when all chosen columns
    /// match; AcceptChanges also makes the Current values the new Original.
    /// </summary>
    private static void _ValidateModified(System.Data.DataRow dr, List<DataColumn> columns)
    {
      foreach (DataColumn col in columns)
      {
        object oCurrent = dr[col, DataRowVersion.Current];
        object oOriginal = dr[col, DataRowVersion.Original];
        if (!_CheckEquality(oCurrent, oOriginal))
          return;
      }

      dr.AcceptChanges();
    }
    
    /// <summary>
    /// Null equals only null and DBNull equals only DBNull. Values of different runtime types are
    /// unequal (Int32 1 against Int64 1). Byte arrays are compared with ByteArray.EqualSimple, and
    /// other values by hash code and then Equals.
    /// </summary>
    internal static bool _CheckEquality(object oCurrent, object oOriginal)
    {
      if (oCurrent == null && oOriginal == null)
        return true;

      if (oCurrent == null || oOriginal == null)
        return false;

      if ((oCurrent is System.DBNull || oCurrent.Equals(System.DBNull.Value)) && (oOriginal is System.DBNull || oOriginal.Equals(System.DBNull.Value)))
        return true;

      if ((oCurrent is System.DBNull || oCurrent.Equals(System.DBNull.Value)) || (oOriginal is System.DBNull || oOriginal.Equals(System.DBNull.Value)))
        return false;

      //from this point on, both current and orginal could be casts to non-nullable classes. Now just validate their normal equality techniques
      if (!oCurrent.GetType().Equals(oOriginal.GetType()))
        return false;

      if (oCurrent is byte[])
      {
        return ByteArray.EqualSimple((byte[])oCurrent, (byte[])oOriginal, -1);
      }

      // Unequal hash codes end the comparison early; Equals decides when the hash codes agree.
      if (oCurrent.GetHashCode() != oOriginal.GetHashCode())
        return false;

      return oCurrent.Equals(oOriginal);
    }
  }
}
