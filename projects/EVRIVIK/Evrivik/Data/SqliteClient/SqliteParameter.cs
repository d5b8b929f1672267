/*
 * SqliteParameter keeps its settings in plain fields behind properties. SqliteParameterCollection
 * stores parameters in CollectionBase's InnerList and adds lookups by name. SqliteCommand walks
 * the collection in list order and binds each entry by position, reading only DbType, Value and
 * Size; the other settings are kept for the ADO.NET interfaces. Name lookups compare with ==, so
 * they are exact and case-sensitive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using System.Data;

/*
* This class provides support for IDbDataParameters
*/
namespace Evrivik.Data.SqliteClient
{
    using System.Data;

    public class SqliteParameter : IDbDataParameter
    {
        string _name = "", _column = "";
        /// <summary>
        /// Defaults to Object, which the command's binding rejects; DbType must be Binary before
        /// execution.
        /// </summary>
        DbType _type = DbType.Object;
        DataRowVersion _version = DataRowVersion.Default;
        ParameterDirection _direction = ParameterDirection.Input;

        object _obj;
        /// <summary>
        /// Passed to SQLite as the blob's byte count; constructors that take no size leave it at 0.
        /// </summary>
        int _size;
        byte _precision, _scale;
        /// <summary>
        /// Only the full constructor sets this, because IsNullable has no setter.
        /// </summary>
        bool _isNullable;

        public SqliteParameter()
        {
        }

        /// <summary>
        /// Leaves DbType at Object and Size at 0, so both must be set before the command can bind
        /// this parameter.
        /// </summary>
        public SqliteParameter(string parameterName, object value)
        {
            _name = parameterName;
            _obj = value;
        }

        public SqliteParameter(string parameterName, DbType type)
        {
            _name = parameterName;
            _type = type;
        }

        public SqliteParameter(string parameterName, DbType type, int size)
        {
            _name = parameterName;
            _type = type;
            _size = size;
        }

        public SqliteParameter(string parameterName, DbType type, int size, string sourceColumn)
        {
            _name = parameterName;
            _type = type;
            _size = size;
            _column = sourceColumn;
        }

        /// <summary>
        /// Sets every field at once and is the only way to make IsNullable true.
        /// </summary>
        public SqliteParameter(
            string parameterName,
            DbType type,
            int size,
            ParameterDirection direction,
            bool isNullable,
            byte precision,
            byte scale,
            string sourceColumn,
            DataRowVersion sourceVersion,
            object value
        )
        {
            _name = parameterName;
            _type = type;
            _size = size;
            _direction = direction;
            _isNullable = isNullable;
            _precision = precision;
            _scale = scale;
            _column = sourceColumn;
            _version = sourceVersion;
            _obj = value;
        }

        #region IDbDataParameter Members

        public byte Precision
        {
            get
            {
                return _precision;
            }
            set
            {
                _precision = value;
            }
        }

        public byte Scale
        {
            get
            {
                return _scale;
            }
            set
            {
                _scale = value;
            }
        }

        public int Size
        {
            get
            {
                return _size;
            }
            set
            {
                _size = value;
            }
        }

        #endregion

        #region IDataParameter Members

        public ParameterDirection Direction
        {
            get
            {
                return _direction;
            }
            set
            {
                _direction = value;
            }
        }

        public DbType DbType
        {
            get
            {
                return _type;
            }
            set
            {
                _type = value;
            }
        }

        /// <summary>
        /// For binding, the value must be a byte[]; other objects fail the cast in the command.
        /// </summary>
        public object Value
        {
            get
            {
                return _obj;
            }
            set
            {
                _obj = value;
            }
        }

        public bool IsNullable
        {
            get
            {
                return _isNullable;
            }
        }

        public DataRowVersion SourceVersion
        {
            get
            {
                return _version;
            }
            set
            {
                _version = value;
            }
        }

        #endregion

        #region IDataParameter Members

        /// <summary>
        /// Used only by the collection's name lookups; binding goes by position.
        /// </summary>
        public string ParameterName
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
            }
        }

        public string SourceColumn
        {
            get
            {
                return _column;
            }
            set
            {
                _column = value;
            }
        }

        #endregion
    }


    /// <summary>
    /// Entries are cast to SqliteParameter during lookups and during the command's binding, so all
    /// must be of that type even though Add accepts any object.
    /// </summary>
    public class SqliteParameterCollection : System.Collections.CollectionBase, IDataParameterCollection
    {
        /// <summary>
        /// The getter returns the first parameter with that name, or null. The setter replaces
        /// every entry with that name and adds nothing when none matches.
        /// </summary>
        public object this[string parameterName]
        {
            get
            {
                foreach (SqliteParameter param in this.InnerList)
                {
                    if (param.ParameterName == parameterName)
                        return param;
                }
                return null;
            }
            set
            {
                for (int ff = 0; ff < InnerList.Count; ff++)
                {
                    if (((SqliteParameter)InnerList[ff]).ParameterName == parameterName)
                        InnerList[ff] = (SqliteParameter)value;
                }
            }
        }

        /// <summary>
        /// Removes only the first match; later entries with the same name stay.
        /// </summary>
        public void RemoveAt(string parameterName)
        {
            for (int ff = 0; ff < InnerList.Count; ff++)
            {
                if (((SqliteParameter)InnerList[ff]).ParameterName == parameterName)
                {
                    InnerList.RemoveAt(ff);
                    break;
                }
            }
        }

        public bool Contains(string parameterName)
        {
            for (int ff = 0; ff < InnerList.Count; ff++)
            {
                if (((SqliteParameter)InnerList[ff]).ParameterName == parameterName)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the first matching position, or -1.
        /// </summary>
        public int IndexOf(string parameterName)
        {
            for (int ff = 0; ff < InnerList.Count; ff++)
            {
                if (((SqliteParameter)InnerList[ff]).ParameterName == parameterName)
                    return ff;
            }
            return -1;
        }

        public bool IsReadOnly
        {
            get
            {
                return InnerList.IsReadOnly;
            }
        }

        /// <summary>
        /// Explicit IList members work on InnerList directly and do not check the element type.
        /// </summary>
        object System.Collections.IList.this[int index]
        {
            get
            {
                return InnerList[index];
            }
            set
            {
                InnerList[index] = value;
            }
        }

        void System.Collections.IList.RemoveAt(int index)
        {
            InnerList.RemoveAt(index);
        }

        /// <summary>
        /// Inserting shifts later parameters, so each binds one SQLite position further on.
        /// </summary>
        public void Insert(int index, object value)
        {
            InnerList.Insert(index, value);
        }

        public void Remove(object value)
        {
            InnerList.Remove(value);
        }

        bool System.Collections.IList.Contains(object value)
        {
            return InnerList.Contains(value);
        }

        int System.Collections.IList.IndexOf(object value)
        {
            return InnerList.IndexOf(value);
        }

        /// <summary>
        /// Returns the new index; the SQLite position it binds to is that index plus one, so index
        /// 0 fills position 1.
        /// </summary>
        public int Add(object value)
        {
            return InnerList.Add(value);
        }

        public bool IsFixedSize
        {
            get
            {
                return InnerList.IsFixedSize;
            }
        }

        public bool IsSynchronized
        {
            get
            {
                return InnerList.IsSynchronized;
            }
        }

        public void CopyTo(Array array, int index)
        {
            InnerList.CopyTo(array, index);
        }

        public object SyncRoot
        {
            get
            {
                return InnerList.SyncRoot;
            }
        }
    }


}
