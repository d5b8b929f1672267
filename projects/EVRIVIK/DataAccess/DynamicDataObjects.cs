using System.Data;
using System.Dynamic;
using System.Collections.Generic;

namespace EVRIVIK.DataAccess
{
    /// <summary>
    /// Class that represents a dynamic row with dynamic access to values.
    /// </summary>
    public class DynamicDataRow : DynamicObject
    {
        private DataRow m_Row = null;
        private bool m_RO = false;
        private Dictionary<string,DataColumn> m_ColumnNameToIndex = new Dictionary<string, DataColumn>();
        /// <summary>
        /// Create a new dynamic row.  
        /// A new alternative name is added for each column in the parent table
        /// an column name with spaces, replacing spaces with underscores.
        /// This class is designed to make use of ADO.Net's flexible member names to make
        /// syntax a bit less unwieldly.
        /// </summary>
        /// <param name="dr">The source row.</param>
        /// <param name="readOnly">Whether or not the row is read only</param>
        public DynamicDataRow(DataRow dr,bool readOnly =false)
        {
            m_Row = dr;
            m_RO = readOnly;
            foreach (DataColumn dc in dr.Table.Columns)
            {
                // Aliases are built once here, so columns added to the table later get no
                // underscore alias. Every column gets an entry, even without spaces. If two names
                // map to the same alias, such as "a b" and "a_b", the column enumerated last wins.
                m_ColumnNameToIndex[dc.ColumnName.Replace(" ", "_")] = dc;
            }
        }
        
        /// <summary>
        /// The underlying row.
        /// </summary>
        public DataRow Row { get { return m_Row; } }

        /// <summary>
        /// Get/Set a value by column index or name.  If the input index is not found
        /// by column or table name, look for a column with the same name with any spaces replaced
        /// with underscores.
        /// </summary>
        /// <param name="key">Column name or alias or index.</param>
        /// <exception cref="System.ApplicationException">Throws when the given column cannot be resolved.</exception>
        /// <returns>The object</returns>
        public object this[object key] {
            get
            {
                // Only a boxed int counts as an index. Any other key, such as a long or an enum,
                // is resolved by its ToString text as a name. A null key fails before resolution,
                // with a NullReferenceException rather than the ApplicationException.
                DataColumn dc = key is int ? _Resolve((int)key) : _Resolve(key.ToString());
                if (null == dc) throw new System.ApplicationException("Cannot resolve column");
                // DBNull is reported as plain null, so callers only need a single null test.
                if (m_Row.IsNull(dc)) return null;
                return m_Row[dc];
            }
            set
            {
                if (m_RO) throw new System.ApplicationException("Cannot set value to read-only collection"); 
                DataColumn dc = key is int ? _Resolve((int)key) : _Resolve(key.ToString());
                if (null == dc) throw new System.ApplicationException("Cannot resolve column");
                // This mirrors the getter: null is stored as DBNull, so a null round-trips through
                // the row.
                m_Row[dc] = value != null ? value : System.DBNull.Value;
            }
        }

        private DataColumn _Resolve(int column)
        {
            // An out-of-range index yields null, which the indexer turns into "Cannot resolve
            // column".
            if (column < 0 || column > m_Row.Table.Columns.Count - 1) return null;
            return m_Row.Table.Columns[column];
        }

        private DataColumn _Resolve(string name)
        {
            // The exact column name is tried first, so a real column whose name contains
            // underscores beats an alias. The table lookup here is case-insensitive, but the alias
            // dictionary is case-sensitive.
            if (m_Row.Table.Columns.Contains(name)) return m_Row.Table.Columns[name];
            DataColumn dc = null;
            m_ColumnNameToIndex.TryGetValue(name, out dc);
            return dc;
        }

        /// <summary>
        /// Required override.  Calls this[binder.Name]
        /// </summary>
        /// <param name="binder">The member binder.</param>
        /// <param name="result">The output result.</param>
        /// <returns>Whether or not the get was successful.</returns>
        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            result = null;
            try
            {
                result = this[binder.Name];
                return true;
            }
            catch
            {
                return false;
            }
        }


        /// <summary>
        /// Required override.  Calls this[binder.name] = value.
        /// </summary>
        /// <param name="binder">The member binder.</param>
        /// <param name="value">The value to set.  If null, sets to DBNull.Value</param>
        /// <returns>Whether or not the set was successful.</returns>
        public override bool TrySetMember(SetMemberBinder binder, object value)
        {
            try
            {
                this[binder.Name] = value;
                return true;
            } catch
            {
                // A read-only row, an unknown column or a type the column rejects all end up here
                // as false.
                return false;
            }
        }
    }

    /// <summary>
    /// Class to allow dynamic access to rows from a DataRowAssistant
    /// </summary>
    public class DynamicDataRowAssistant : DynamicDataRow
    {
        private DataRowAssistant m_DRA;
        /// <summary>
        /// Construct a new dynamic row assistant from a data row.  Defaults to read-only mode.
        /// </summary>
        /// <param name="dr">The data row.</param>
        /// <param name="readOnly">read-only indication.</param>
        public DynamicDataRowAssistant(DataRow dr, bool readOnly=true):this(dr.AssistedDataRow(), readOnly) { }
        
        private Dictionary<string, DataColumn> m_ColumnNameToIndex = new Dictionary<string, DataColumn>();
        /// <summary>
        /// Construct a new dynamic row assistant from another row assistant.
        /// </summary>
        /// <param name="dra">The given row assistant.</param>
        /// <param name="readOnly">read-only indication.</param>
        public DynamicDataRowAssistant(DataRowAssistant dra, bool readOnly=true):base(dra.Row, readOnly)
        {
            // The assistant is kept so that every successful write can reset its cache.
            m_DRA = dra;
        }

        /// <summary>
        /// Underlying row assistant
        /// </summary>
        public DataRowAssistant DRA { get { return m_DRA; } }

        
        /// <summary>
        /// Get value from the underlying row, resetting the DataRowAssistant cache if the value is set
        /// </summary>
        /// See <seealso cref="DynamicDataRow.this[object]"/>
        public new object this[object key] {
            // This indexer hides the base one rather than overriding it. A write made through a
            // DynamicDataRow-typed reference goes to the base indexer and skips the cache reset.
            get { return base[key]; }
            set 
            {
                base[key] = value;
                // The reset only follows a successful write. If base[key] throws, the cache is
                // left untouched.
                m_DRA.ResetCache();
            }
        }

        /// <summary>
        /// Set a member value, resetting the DataRowAssistant cache.
        /// </summary>
        /// <param name="binder">The member binder.</param>
        /// <param name="value">The value to set</param>
        /// <returns>Whether or not the set was successful.</returns>
        public override bool TrySetMember(SetMemberBinder binder, object value)
        {
            // The base TrySetMember writes through the base indexer, not the hiding one above, so
            // the cache must be reset here as well.
            if(base.TrySetMember(binder,value))
            {
                m_DRA.ResetCache();
                return true;
            }
            return false;
        }
        
    }

    /// <summary>
    /// Extension methods giving access to dynamic adapters for various
    /// objects in EVRIVIK.DataAccess
    /// </summary>
    public static class DynamicDataObjects
    {
        /// <summary>
        /// Create a dynamic adapter for a data row.
        /// </summary>
        /// <param name="dr">The data row to wrap.</param>
        /// <param name="readOnly">Whether or not this dynamic row is read only.</param>
        /// <returns>The new dynamic adapter.</returns>
        public static DynamicDataRow DynamicRow(this DataRow dr, bool readOnly = false)
        {
            return new DynamicDataRow(dr, readOnly);
        }

        /// <summary>
        /// Create a dynamic adapter for a data row assistant.
        /// </summary>
        /// <param name="dra">The data row assistant.</param>
        /// <param name="readOnly">Whether or not this dynamic row is read only.</param>
        /// <returns>The new dynamic adapter.</returns>
        public static DynamicDataRow DynamicRow(this DataRowAssistant dra, bool readOnly = false)
        {
            // This returns a plain DynamicDataRow. Writes through it change dra.Row without
            // resetting the assistant's cache, unlike DynamicAssistedRow.
            return new DynamicDataRow(dra.Row, readOnly);
        }

        /// <summary>
        /// Create a dynamic adapter for a data row.  This will return a 
        /// <see cref="DynamicDataRowAssistant"/> object which allows for resetting
        /// of a cache of column names to column numbers on set.
        /// </summary>
        /// <param name="dr">The source data row.</param>
        /// <param name="readOnly">Whether or not this dynamic object is read only.</param>
        /// <returns>The generated dynamic object.</returns>
        public static DynamicDataRowAssistant DynamicAssistedRow(this DataRow dr, bool readOnly = true)
        {
            // Assisted rows default to read-only, while DynamicRow defaults to writable.
            return new DynamicDataRowAssistant(dr, readOnly);
        }

        /// <summary>
        /// Create a dynamic adapter for a data row assistant.  This will return a 
        /// <see cref="DynamicDataRowAssistant"/> object which allows for resetting
        /// of a cache of column names to column numbers on set.
        /// </summary>
        /// <param name="dra">The source data row assistant.</param>
        /// <param name="readOnly">Whether or not this dynamic object is read only.</param>
        /// <returns>The generated dynamic object.</returns>
        public static DynamicDataRowAssistant DynamicAssistedRow(this DataRowAssistant dra, bool readOnly = true)
        {
            return new DynamicDataRowAssistant(dra, readOnly);
        }

        /// <summary>
        /// Wrapper for <see cref="EVRIVIK.Containers.DynamicExtenders.DynamicValueCollectionAssistant(EVRIVIK.Common.ValueCollectionAssistant)"/>
        /// </summary>
        /// <param name="dra">The data row assistant.</param>
        /// <returns>An object for dynamically accessing values.</returns>
        public static EVRIVIK.Containers.DynamicValueCollectionAssistant DynamicDataRowAssistant(this DataRowAssistant dra)
        {
            return EVRIVIK.Containers.DynamicExtenders.DynamicValueCollectionAssistant(dra);
        }
        


    }
}
