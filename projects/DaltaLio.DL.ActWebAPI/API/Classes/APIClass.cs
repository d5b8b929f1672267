using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using DaltaLio.DL.DataAccess;

namespace DaltaLio.DL.ActWebAPI.API.Classes
{
  /// <summary>
  /// Marks the classes that mirror the service's JSON objects.
  /// </summary>
  public interface IAPIClass
  {
  }

  /// <summary>
  /// An entry linked to contacts (history, notes); SubentityCalls flattens the links into columns.
  /// </summary>
  public interface ISubentity
  {
    List<InteractionContact> Contacts { get; set; }
  }

  /// <summary>
  /// E: an entity with its own table; R: a type held by entities, flattened into their columns;
  /// S: a service-level type.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class)]
  public class APIClassCategoryAttribute : Attribute
  {
    public string Category { get; private set; }

    public APIClassCategoryAttribute(string category)
    {
      Category = category;
    }
  }

  /// <summary>
  /// A property with this attribute becomes a column; ReadOnly ones are never sent, and those
  /// excluded from import cannot be mapped when writing.
  /// </summary>
  [AttributeUsage(AttributeTargets.Property)]
  public class FieldDescriptorAttribute : Attribute
  {
    public bool ReadOnly { get; set; }
    public bool ExcludeFromImport { get; set; }
    public bool Required { get; set; }
  }

  /// <summary>
  /// Turns API classes into table schemas and rows, and rows back into API classes. A nested
  /// category R property gives one column per field, named "Property_Field"; a dictionary gives
  /// one column per key, named the same way; lists and service types give none.
  /// </summary>
  public static class APIClass
  {
    const string Separator = "_";

    static IEnumerable<KeyValuePair<PropertyInfo, FieldDescriptorAttribute>> Fields(Type tp)
    {
      foreach (var pi in tp.GetProperties())
      {
        var fd = (FieldDescriptorAttribute)Attribute.GetCustomAttribute(pi, typeof(FieldDescriptorAttribute));
        if (fd != null)
          yield return new KeyValuePair<PropertyInfo, FieldDescriptorAttribute>(pi, fd);
      }
    }

    static bool IsNested(Type tp)
    {
      var cat = (APIClassCategoryAttribute)Attribute.GetCustomAttribute(tp, typeof(APIClassCategoryAttribute));
      return cat != null && cat.Category == "R";
    }

    static Type ValueType(Type tp)
    {
      tp = Nullable.GetUnderlyingType(tp) ?? tp;
      return tp.IsPrimitive || tp.IsEnum || tp == typeof(string) || tp == typeof(DateTime) || tp == typeof(decimal) || tp == typeof(Guid) ? tp : null;
    }

    // The key column ("Id", unique in the schema) is always carried, so that updates and deletes
    // know their record.
    static bool Wanted(DataColumn dc, List<string> columns)
    {
      return columns == null || columns.Contains(dc.ColumnName) || dc.Unique;
    }

    public static DataTable Schema(Type tp, bool read, DataSet ds)
    {
      var dt = Schema(tp, read, (DataTable)null);
      ds.Tables.Add(dt);
      return dt;
    }

    public static DataTable Schema(Type tp, bool read, DataTable dt)
    {
      dt = dt ?? new DataTable(tp.Name);
      AddColumns(dt, tp, "", read);
      return dt;
    }

    static void AddColumns(DataTable dt, Type tp, string prefix, bool read)
    {
      foreach (var f in Fields(tp))
      {
        var name = prefix + f.Key.Name;
        var vtp = ValueType(f.Key.PropertyType);
        if (IsNested(f.Key.PropertyType))
          AddColumns(dt, f.Key.PropertyType, name + Separator, read);
        if (vtp == null)
          continue;
        var dc = dt.Columns.Add(name, vtp);
        var prop = dc.AccessColumnProperties();
        prop.IsReadOnly = f.Value.ReadOnly;
        if (!read && f.Value.Required)
          DASchema.MarkAsRequired(dc);
        prop.ExcludeFromMapping = !read && (f.Value.ReadOnly || f.Value.ExcludeFromImport);
      }
    }

    /// <summary>
    /// One column per metadata entry of a dictionary property; "customFields/Name" gives the
    /// column "CustomFields_Name".
    /// </summary>
    public static void HandleMetadata(DataTable dt, List<Metadata> metadata, string property, bool read)
    {
      foreach (var md in metadata)
      {
        var dc = dt.Columns.Add(property + Separator + md.Name.Substring(md.Name.IndexOf('/') + 1));
        dc.Caption = md.DisplayName;
      }
    }

    /// <summary>
    /// A null row is created and added to the table.
    /// </summary>
    public static void FillRow(object entity, ref DataRow dr, DataTable dt, List<string> columns)
    {
      var add = dr == null;
      if (add)
        dr = dt.NewRow();
      FillRow(entity, dr, "", columns);
      if (add)
        dt.Rows.Add(dr);
    }

    static void FillRow(object obj, DataRow dr, string prefix, List<string> columns)
    {
      if (obj == null)
        return;
      foreach (var f in Fields(obj.GetType()))
      {
        var name = prefix + f.Key.Name;
        var value = f.Key.GetValue(obj, null);
        if (IsNested(f.Key.PropertyType))
          FillRow(value, dr, name + Separator, columns);
        else if (value is IDictionary)
        {
          foreach (DictionaryEntry de in (IDictionary)value)
            SetColumn(dr, name + Separator + de.Key, de.Value == null ? null : Convert.ToString(de.Value, System.Globalization.CultureInfo.InvariantCulture), columns);
        }
        else
          SetColumn(dr, name, value, columns);
      }
    }

    static void SetColumn(DataRow dr, string name, object value, List<string> columns)
    {
      var dc = dr.Table.Columns[name];
      if (dc != null && Wanted(dc, columns))
        dr[dc] = value ?? DBNull.Value;
    }

    /// <summary>
    /// A null entity is created; read-only properties and blank columns are left unset.
    /// </summary>
    public static void FillClass(DataRow dr, ref object entity, Type tp, List<string> columns)
    {
      entity = entity ?? Activator.CreateInstance(tp);
      FillClass(dr, entity, "", columns);
    }

    static bool FillClass(DataRow dr, object obj, string prefix, List<string> columns)
    {
      var filled = false;
      foreach (var f in Fields(obj.GetType()).Where(f => !f.Value.ReadOnly))
      {
        var pi = f.Key;
        var name = prefix + pi.Name;
        object value = null;
        if (IsNested(pi.PropertyType))
        {
          value = Activator.CreateInstance(pi.PropertyType);
          if (!FillClass(dr, value, name + Separator, columns))
            value = null;
        }
        else if (typeof(IDictionary).IsAssignableFrom(pi.PropertyType))
        {
          var dict = (IDictionary)Activator.CreateInstance(pi.PropertyType);
          foreach (DataColumn dc in dr.Table.Columns)
            if (dc.ColumnName.StartsWith(name + Separator) && Wanted(dc, columns) && !dr.IsNull(dc))
              dict[dc.ColumnName.Substring(name.Length + Separator.Length)] = dr[dc];
          value = dict.Count > 0 ? dict : null;
        }
        else if (ValueType(pi.PropertyType) != null)
        {
          var dc = dr.Table.Columns[name];
          if (dc != null && Wanted(dc, columns) && !dr.IsNull(dc))
            value = dr[dc];
        }
        if (value != null)
        {
          pi.SetValue(obj, value, null);
          filled = true;
        }
      }
      return filled;
    }
  }
}
