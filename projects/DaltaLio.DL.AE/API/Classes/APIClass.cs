using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using DaltaLio.DL.DataAccess;

namespace DaltaLio.DL.AE.API.Classes
{
    /// <summary>
    /// Marks the classes that mirror the service's JSON objects.
    /// </summary>
    public interface IAPIClass
    {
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
    /// A property with this attribute becomes a column. MaxLength above 0 is the column's field
    /// size; columns excluded from import are read-only for the mapping.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class FieldDescriptorAttribute : Attribute
    {
        public int MaxLength { get; set; } = -1;
        public bool Required { get; set; }
        public bool ExcludeFromImport { get; set; }
    }

    /// <summary>
    /// Turns API classes into table schemas and rows, and rows back into API classes. A nested
    /// category R property gives one column per field, named "Property_Field"; lists give none.
    /// </summary>
    public static class APIClass
    {
        private const string Separator = "_";

        private static IEnumerable<KeyValuePair<PropertyInfo, FieldDescriptorAttribute>> Fields(Type tp)
        {
            foreach (PropertyInfo pi in tp.GetProperties())
            {
                FieldDescriptorAttribute fd = (FieldDescriptorAttribute)Attribute.GetCustomAttribute(pi, typeof(FieldDescriptorAttribute));
                if (fd != null)
                    yield return new KeyValuePair<PropertyInfo, FieldDescriptorAttribute>(pi, fd);
            }
        }

        private static bool IsNested(Type tp)
        {
            APIClassCategoryAttribute cat = (APIClassCategoryAttribute)Attribute.GetCustomAttribute(tp, typeof(APIClassCategoryAttribute));
            return cat != null && cat.Category == "R";
        }

        private static Type ValueType(Type tp)
        {
            tp = Nullable.GetUnderlyingType(tp) ?? tp;
            return (tp.IsPrimitive || tp.IsEnum || tp == typeof(string) || tp == typeof(DateTime) || tp == typeof(decimal) || tp == typeof(Guid)) ? tp : null;
        }

        // The key column ("Id", unique in the schema) is always carried, so that updates and
        // deletes know their record.
        private static bool Wanted(DataColumn dc, List<string> columns)
        {
            return columns == null || columns.Contains(dc.ColumnName) || dc.Unique;
        }

        public static DataTable Schema(Type tp, DataSet ds)
        {
            DataTable dt = Schema(tp, (DataTable)null);
            ds.Tables.Add(dt);
            return dt;
        }

        public static DataTable Schema(Type tp, DataTable dt = null)
        {
            if (dt == null)
                dt = new DataTable(tp.Name);
            AddColumns(dt, tp, "");
            return dt;
        }

        private static void AddColumns(DataTable dt, Type tp, string prefix)
        {
            foreach (KeyValuePair<PropertyInfo, FieldDescriptorAttribute> f in Fields(tp))
            {
                string name = prefix + f.Key.Name;
                Type vtp = ValueType(f.Key.PropertyType);
                if (IsNested(f.Key.PropertyType))
                    AddColumns(dt, f.Key.PropertyType, name + Separator);
                if (vtp == null)
                    continue;

                DataColumn dc = dt.Columns.Add(name, vtp);
                DASchema.ColumnProperties prop = DASchema.AccessColumnProperties(dc);
                if (f.Value.Required)
                    DASchema.MarkAsRequired(dc);
                prop.IsReadOnly = f.Value.ExcludeFromImport;
                if (f.Value.MaxLength > 0)
                    prop.FieldSize = f.Value.MaxLength;
            }
        }

        /// <summary>
        /// A null row is created and added to the table.
        /// </summary>
        public static void FillRow(object entity, ref DataRow dr, DataTable dt, List<string> columns)
        {
            bool add = (dr == null);
            if (add)
                dr = dt.NewRow();
            FillRow(entity, dr, "", columns);
            if (add)
                dt.Rows.Add(dr);
        }

        private static void FillRow(object obj, DataRow dr, string prefix, List<string> columns)
        {
            if (obj == null)
                return;
            foreach (KeyValuePair<PropertyInfo, FieldDescriptorAttribute> f in Fields(obj.GetType()))
            {
                string name = prefix + f.Key.Name;
                object value = f.Key.GetValue(obj, null);
                DataColumn dc = dr.Table.Columns[name];
                if (IsNested(f.Key.PropertyType))
                    FillRow(value, dr, name + Separator, columns);
                else if (dc != null && Wanted(dc, columns))
                    dr[dc] = value ?? DBNull.Value;
            }
        }

        /// <summary>
        /// A null entity is created; properties excluded from import and blank columns are left
        /// unset.
        /// </summary>
        public static void FillClass(DataRow dr, ref object entity, Type tp, List<string> columns)
        {
            if (entity == null)
                entity = Activator.CreateInstance(tp);
            FillClass(dr, entity, "", columns);
        }

        private static bool FillClass(DataRow dr, object obj, string prefix, List<string> columns)
        {
            bool filled = false;
            foreach (KeyValuePair<PropertyInfo, FieldDescriptorAttribute> f in Fields(obj.GetType()))
            {
                PropertyInfo pi = f.Key;
                string name = prefix + pi.Name;
                object value = null;
                DataColumn dc = dr.Table.Columns[name];
                if (f.Value.ExcludeFromImport)
                    continue;
                if (IsNested(pi.PropertyType))
                {
                    value = Activator.CreateInstance(pi.PropertyType);
                    if (!FillClass(dr, value, name + Separator, columns))
                        value = null;
                }
                else if (dc != null && ValueType(pi.PropertyType) != null && Wanted(dc, columns) && !dr.IsNull(dc))
                    value = dr[dc];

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
