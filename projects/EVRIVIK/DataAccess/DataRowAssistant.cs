/*
 * Wraps DataRow and DataRowView objects so that single cells and whole rows can be read through
 * the Common value-assistant types. DataRowValue points at one cell, given as a column ordinal,
 * name or DataColumn, and reads it in its Resolve override. DataRowAssistant stands for a whole
 * row. Its Resolve picks a DataRowValue constructor by reflection from the runtime types of the
 * source and the key. Its indexer turns an unknown column into a DataRowAssistantException.
 * Coalesce returns the first non-blank value among several columns. Through ICustomTypeDescriptor,
 * each table column shows up as a read-only property, so property-based consumers can read the row
 * like an object.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using System.ComponentModel;

namespace EVRIVIK.DataAccess
{
    /// <summary>
    /// A single cell, made of a row source and a column. The cell value is not stored; Resolve
    /// reads it from the row each time it runs.
    /// </summary>
    [Serializable]
    public class DataRowValue : Common.ValueAssistant, ICloneable
    {
        public static DataRowValue Get(DataRow dr, int iCol)
        {
            return new DataRowValue(dr, iCol);
        }

        public static DataRowValue Get(DataRow dr, string strCol)
        {
            return new DataRowValue(dr, strCol);
        }

        public static DataRowValue Get(DataRow dr, DataColumn dc)
        {
            return new DataRowValue(dr, dc);
        }

        /// <summary>
        /// Each constructor sets only one of these two sources. Resolve and Row use m_drv when it
        /// is set and fall back to m_dr.
        /// </summary>
        private DataRowView m_drv;
        private DataRow m_dr;

        private DataColumn m_dc;

        /// <summary>
        /// Columns[int] throws for an ordinal that is out of range. Columns[string] returns null
        /// for an unknown name, which leaves m_dc null. Resolve then treats the cell as null, and
        /// the DataRowAssistant indexer reports it as an invalid column.
        /// </summary>
        public DataRowValue(DataRow dr, int iCol) : this(dr, dr.Table.Columns[iCol]) { }

        public DataRowValue(DataRow dr, string strCol) : this(dr, dr.Table.Columns[strCol]) { }

        public DataRowValue(DataRow dr, DataColumn dc)
        {
            m_dr = dr;
            m_dc = dc;
        }

        /// <summary>
        /// Columns are looked up on the view row's underlying table, so a name or ordinal refers to
        /// table columns, not to anything the view adds.
        /// </summary>
        public DataRowValue(DataRowView drv, int iCol) : this(drv, drv.Row.Table.Columns[iCol]) { }

        public DataRowValue(DataRowView drv, string strCol) : this(drv, drv.Row.Table.Columns[strCol]) { }

        public DataRowValue(DataRowView drv, DataColumn dc)
        {
            m_drv = drv;
            m_dc = dc;
        }


        /// <summary>
        /// A missing source or column resolves exactly like a null object, so callers see a null
        /// value rather than an exception. A view source is indexed by ordinal and a plain row by
        /// DataColumn; each indexer returns the row version its own type selects by default.
        /// </summary>
        protected override void Resolve(out object val, out bool isNull, out bool isBlank)
        {
            bool bInvalid = (m_drv == null && m_dr == null) || m_dc == null;

            if (bInvalid)
            {
                Common.ObjectValue.Resolve(null, out val, out isNull, out isBlank);
            }
            else
            {
                object obj = m_drv != null ? m_drv[m_dc.Ordinal] : m_dr[m_dc];

                Common.ObjectValue.Resolve(obj, out val, out isNull, out isBlank);
            }
        }

        /// <summary>
        /// Always gives the underlying DataRow, whichever source this cell was built from.
        /// </summary>
        public DataRow Row
        {
            get
            {
                if (m_drv != null) return m_drv.Row;
                else return m_dr;
            }
        }

        public DataColumn Column
        {
            get
            {
                return m_dc;
            }
        }

        /// <summary>
        /// The clone shares the same row object and column. It is a second pointer to the same
        /// cell, not a copy of its data.
        /// </summary>
        public DataRowValue Clone()
        {
            if (m_drv != null) return new DataRowValue(m_drv, m_dc);
            else return new DataRowValue(m_dr, m_dc);
        }

        object ICloneable.Clone()
        {
            if (m_drv != null) return new DataRowValue(m_drv, m_dc);
            else return new DataRowValue(m_dr, m_dc);
        }
    }


    /// <summary>
    /// Wraps one row so that columns can be read by ordinal, name or DataColumn, each read
    /// returning a DataRowValue.
    /// </summary>
    [Serializable]
    public class DataRowAssistant : Common.ValueCollectionAssistantCacheable, ICustomTypeDescriptor
    {
        public static DataRowAssistant Get(DataRow dr)
        {
            return new DataRowAssistant(dr);
        }

        public static DataRowAssistant Get(DataRowView drv)
        {
            return new DataRowAssistant(drv);
        }

        /// <summary>
        /// Only one of these is set. Every member that needs the row checks m_drv first.
        /// </summary>
        private DataRowView m_drv;
        private DataRow m_dr;

        public DataRowAssistant(DataRow dr)
        {
            m_dr = dr;
        }

        public DataRowAssistant(DataRowView drv)
        {
            m_drv = drv;
        }

        /// <summary>
        /// These implicit conversions let a DataRow or DataRowView be passed wherever a
        /// DataRowAssistant is expected. GenerateArray relies on them.
        /// </summary>
        public static implicit operator DataRowAssistant(DataRow dr)
        {
            return new DataRowAssistant(dr);
        }

        public static implicit operator DataRowAssistant(DataRowView drv)
        {
            return new DataRowAssistant(drv);
        }

        /// <summary>
        /// The constructor is chosen from the runtime types of the source and the key. For example,
        /// a DataRowView with the key "Amount" picks DataRowValue(DataRowView, string), and a
        /// DataRow with key 3 picks DataRowValue(DataRow, int).
        /// </summary>
        protected override Common.ValueAssistant Resolve(object key)
        {
            ConstructorInfo cons = null;

            object objSource = m_drv == null ? (object)m_dr : (object)m_drv;

            cons = typeof(DataRowValue).GetConstructor(new Type[] { objSource.GetType(), key.GetType() });

            return (DataRowValue)cons.Invoke(new object[] { objSource, key });
        }

        /// <summary>
        /// A cell counts as missing when the base indexer gives a NullValue or a DataRowValue whose
        /// Column is null, which is what an unknown name produces. The exception details then say
        /// why. For a missing key 7 they read "Column with ordinal 7", and for a missing "Amount"
        /// they read "Column with name Amount".
        /// </summary>
        public override Common.ValueAssistant this[object key]
        {
            get
            {
                if (!IsValid) throw new DataRowAssistantException("DataRow/DataRowView is NULL");

                Common.ValueAssistant val = base[key];

                if (val is Common.NullValue || ((DataRowValue)val).Column == null)
                {
                    string strExDetails = "";
                    if (key == null)
                    {
                        strExDetails = "Column name is not supplied: null";
                    }
                    else
                    {
                        Common.ObjectValue oaKey = Common.ObjectValue.Get(key);

                        if (oaKey.IsBlank)
                        {
                            strExDetails = "Column name is not supplied: blank";
                        }
                        else if (oaKey.IsInt)
                        {
                            strExDetails = string.Format("Column with ordinal {0}", oaKey.IntValue);
                        }
                        else
                        {
                            strExDetails = string.Format("Column with name {0}", oaKey.TextValue);
                        }
                    }

                    throw new DataRowAssistantException("Invalid column", strExDetails);
                }

                return val;
            }
        }

        /// <summary>
        /// False only when the assistant was built from a null row or view. The indexer and
        /// Coalesce throw in that case.
        /// </summary>
        public bool IsValid
        {
            get
            {
                return m_drv != null || m_dr != null;
            }
        }


        [Serializable]
        public class DataRowAssistantException : EVRIVIK.Instrumentation.InstrumentedException
        {
            protected DataRowAssistantException(System.Runtime.Serialization.SerializationInfo si, System.Runtime.Serialization.StreamingContext sc) : base(si, sc) { }
            public DataRowAssistantException(string message) : base(message) { }
            public DataRowAssistantException(string message, string additionalDetails) : base(message, additionalDetails) { }
            public DataRowAssistantException(string message, Exception inner) : base(message, inner) { }
            public DataRowAssistantException(string message, string additionalDetails, Exception inner) : base(message, additionalDetails, inner) { }
        }

        /// <summary>
        /// With this overload, a bad column name throws out of Coalesce.
        /// </summary>
        public EVRIVIK.Common.ValueAssistant Coalesce(params string[] columns) { return Coalesce(new List<string>(columns), true); }

        public EVRIVIK.Common.ValueAssistant Coalesce(bool bThrowOnBadColumn, params string[] columns) { return Coalesce(new List<string>(columns), bThrowOnBadColumn); }

        /// <summary>
        /// Columns are tried in the given order, and the first value that is not blank is returned.
        /// For example, with ("Nick", "Name") where Nick is blank and Name is "Ann", the result is
        /// Name's value. If none qualifies, the result is a new NullValue.
        /// </summary>
        public EVRIVIK.Common.ValueAssistant Coalesce(IEnumerable<string> columns, bool bThrowOnBadColumn = true)
        {
            if (!IsValid) throw new DataRowAssistantException("DataRow/DataRowView is NULL");

            foreach (string strColumnName in columns)
            {
                try
                {
                    EVRIVIK.Common.ValueAssistant val = this[strColumnName];

                    if (!val.IsBlank) return val;
                }
                catch
                {
                    // The catch takes every exception from the indexer, not just unknown columns.
                    // When bThrowOnBadColumn is false, any failing column is skipped and the next
                    // one is tried.
                    if (bThrowOnBadColumn) throw;
                }
            }

            return new EVRIVIK.Common.NullValue();
        }

        public DataRow Row
        {
            get
            {
                if (m_drv != null) return m_drv.Row;
                else return m_dr;
            }
        }

        public DataRowView RowView
        {
            get
            {
                return m_drv;
            }
        }

        /// <summary>
        /// For a view source, the view's table is preferred. If the row view has no DataView, the
        /// row's own table is used instead. The result is null only when there is no source.
        /// </summary>
        public DataTable Table
        {
            get
            {
                if (m_drv != null)
                {
                    if (m_drv.DataView != null) return m_drv.DataView.Table;
                    else return m_drv.Row.Table;
                }
                else
                {
                    if (m_dr == null) return null;
                    else return m_dr.Table;
                }
            }
        }

        /// <summary>
        /// Without an explicit view, the table's DefaultView is returned, so callers always get
        /// some view for a valid row.
        /// </summary>
        public DataView View
        {
            get
            {
                if (m_drv != null)
                {
                    if (m_drv.DataView != null) return m_drv.DataView;
                    else return m_drv.Row.Table.DefaultView;
                }
                else
                {
                    if (m_dr == null) return null;
                    else return m_dr.Table.DefaultView;
                }
            }
        }

        /// <summary>
        /// Row must be non-null here, because Row.Table is dereferenced directly.
        /// </summary>
        public bool ContainsColumn(string strColumnName)
        {
            return Row.Table.Columns.Contains(strColumnName);
        }


        #region iCustomTypeDescriptor Members
        /// <summary>
        /// The descriptor members give empty or null defaults. Only GetProperties and
        /// GetPropertyOwner carry content.
        /// </summary>
        string ICustomTypeDescriptor.GetClassName()
        {
            return "";
        }

        string ICustomTypeDescriptor.GetComponentName()
        {
            return null;
        }

        TypeConverter ICustomTypeDescriptor.GetConverter()
        {
            return null;
        }

        EventDescriptor ICustomTypeDescriptor.GetDefaultEvent()
        {
            return null;
        }

        PropertyDescriptor ICustomTypeDescriptor.GetDefaultProperty()
        {
            return null;
        }

        object ICustomTypeDescriptor.GetEditor(Type editorBaseType)
        {
            return null;
        }

        EventDescriptorCollection ICustomTypeDescriptor.GetEvents()
        {
            return new EventDescriptorCollection(null);
        }

        EventDescriptorCollection ICustomTypeDescriptor.GetEvents(Attribute[] attributes)
        {
            return new EventDescriptorCollection(null);
        }

        AttributeCollection ICustomTypeDescriptor.GetAttributes()
        {
            return AttributeCollection.Empty;
        }

        /// <summary>
        /// Returning this makes each property descriptor receive the assistant as its component.
        /// DataColumnPropertyDescriptor.GetValue casts it back.
        /// </summary>
        object ICustomTypeDescriptor.GetPropertyOwner(PropertyDescriptor pd)
        {
            return this;
        }

        /// <summary>
        /// The attribute filter is ignored, and every column is returned.
        /// </summary>
        PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties(Attribute[] attributes)
        {
            PropertyDescriptorCollection coll = ((ICustomTypeDescriptor)this).GetProperties();
            return coll;
        }

        /// <summary>
        /// Builds one read-only descriptor per column of Table, named after ColumnName. Because it
        /// reads Table, it needs a valid row source.
        /// </summary>
        PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties()
        {
            DataTable dt = this.Table;

            List<DataColumnPropertyDescriptor> props = new List<DataColumnPropertyDescriptor>();

            foreach (DataColumn dc in dt.Columns)
            {
                props.Add(new DataColumnPropertyDescriptor(dc, null));
            }

            PropertyDescriptor[] array = props.ToArray();

            return new PropertyDescriptorCollection(array);
        }

        /// <summary>
        /// Exposes one DataColumn as a property of a DataRowAssistant.
        /// </summary>
        private class DataColumnPropertyDescriptor : PropertyDescriptor
        {
            private DataColumn m_DC;

            internal DataColumnPropertyDescriptor(System.Data.DataColumn dc, System.Attribute[] attrs)
                : base(dc.ColumnName, attrs)
            {
                m_DC = dc;
            }

            public override bool CanResetValue(object component)
            {
                return false;
            }

            public override Type ComponentType
            {
                get { return typeof(DataRowAssistant); }
            }

            public override object GetValue(object component)
            {
                // Indexes by the DataColumn itself, so Resolve builds the (source, DataColumn)
                // DataRowValue. The value is then converted to the column's DataType.
                return ((DataRowAssistant)component)[m_DC].ToType(PropertyType);
            }

            /// <summary>
            /// Read-only, to match SetValue and ResetValue, which both throw.
            /// </summary>
            public override bool IsReadOnly
            {
                get { return true; }
            }

            public override Type PropertyType
            {
                get { return m_DC.DataType; }
            }

            public override void ResetValue(object component)
            {
                throw new NotImplementedException();
            }

            public override void SetValue(object component, object value)
            {
                throw new NotImplementedException();
            }

            public override bool ShouldSerializeValue(object component)
            {
                return true;
            }

        }
        #endregion


        /// <summary>
        /// Each row is wrapped through the implicit conversion, giving one assistant per row in the
        /// same order.
        /// </summary>
        public static DataRowAssistant[] GenerateArray(DataRow[] drs)
        {
            DataRowAssistant[] arr = new DataRowAssistant[drs.Length];

            for (int i = 0; i < arr.Length; i++)
            {
                arr[i] = (DataRowAssistant)drs[i];
            }

            return arr;
        }
    }
}
