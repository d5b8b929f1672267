/*
 * Adapts SqlClient parameters and data readers to the ValueAssistant and ValueCollectionAssistant
 * model, so that a single value, or a value looked up by key, is resolved through ObjectValue. The
 * collection assistants build the single-value wrappers by reflection, choosing the constructor
 * from the key's runtime type. The extension methods and implicit conversions wrap a raw SqlClient
 * object in a new assistant on every call. Parameter values are read when resolved, while reader
 * values are captured when the wrapper is built.
 */
using System;
using System.Data.SqlClient;

using EVRIVIK.Common;

namespace EVRIVIK.DataAccess
{
    [Serializable]
    public class SqlParameterValue : ValueAssistant
    {
        private SqlParameter m_prm;

        static public SqlParameterValue Get(SqlParameterCollection col, int iPrm)
        {
            return new SqlParameterValue(col, iPrm);
        }

        static public SqlParameterValue Get(SqlParameterCollection col, string sPrm)
        {
            return new SqlParameterValue(col, sPrm);
        }

        static public SqlParameterValue Get(SqlParameter prm)
        {
            return new SqlParameterValue(prm);
        }

        public static implicit operator SqlParameterValue(SqlParameter prm)
        {
            return new SqlParameterValue(prm);
        }

        public SqlParameter Parameter
        {
            get { return m_prm; }
        }

        public SqlParameterValue(SqlParameterCollection col, int iPrm)
            : this(col[iPrm])
        {
        }

        public SqlParameterValue(SqlParameterCollection col, string sPrm)
            : this(col[sPrm])
        {
        }

        public SqlParameterValue(SqlParameter prm)
        {
            m_prm = prm;
        }

        protected override void Resolve(out object val, out bool isNull, out bool isBlank)
        {
            // Value is read at resolve time, so an output parameter shows what execution set. A
            // null parameter resolves like a null object.
            if (m_prm == null)
            {
                ObjectValue.Resolve((object)null, out val, out isNull, out isBlank);
            }
            else
            {
                ObjectValue.Resolve(m_prm.Value, out val, out isNull, out isBlank);
            }
        }
    }

    [Serializable]
    public class SqlParameterCollectionAssistant : ValueCollectionAssistant
    {
        private SqlParameterCollection m_col;

        public SqlParameterCollectionAssistant(SqlParameterCollection col)
        {
            m_col = col;
        }

        private SqlParameterCollection Parameters
        {
            get { return m_col; }
        }

        public static implicit operator SqlParameterCollectionAssistant(SqlParameterCollection col)
        {
            return new SqlParameterCollectionAssistant(col);
        }

        protected override ValueAssistant Resolve(Object key)
        {
            // An int key picks the (collection, int) constructor and a string key the (collection,
            // string) one. Any other key type finds no constructor, so the Invoke call on the null
            // result throws, as does a null key.
            return (SqlParameterValue)typeof(SqlParameterValue).GetConstructor(new Type[] { m_col.GetType(), key.GetType() }).Invoke(new object[] { m_col, key });
        }
    }

    [Serializable]
    public class SqlDataReaderValue : ObjectValue
    {
        static public SqlDataReaderValue Get(SqlDataReader rdr, int iCol)
        {
            return new SqlDataReaderValue(rdr, iCol);
        }

        static public SqlDataReaderValue Get(SqlDataReader rdr, string sCol)
        {
            return new SqlDataReaderValue(rdr, sCol);
        }

        /// <summary>
        /// Copies the value from the reader's current row at construction, so the wrapper keeps it
        /// after the reader moves on.
        /// </summary>
        public SqlDataReaderValue(SqlDataReader rdr, int iCol)
            : base(rdr[iCol])
        {
        }

        public SqlDataReaderValue(SqlDataReader rdr, string sCol)
            : base(rdr[sCol])
        {
        }

        public SqlDataReaderValue(Object val)
            : base(val)
        {
        }
    }       

    [Serializable]
    public class SqlDataReaderAssistant : ValueCollectionAssistantCacheable
    {
        private SqlDataReader m_rdr;

        static public SqlDataReaderAssistant Get(SqlDataReader rdr)
        {
            return new SqlDataReaderAssistant(rdr);
        }

        public SqlDataReaderAssistant(SqlDataReader rdr)
        {
            m_rdr = rdr;
        }

        public SqlDataReader Reader
        {
            get { return m_rdr; }
        }

        public bool Read()
        {
            if (m_rdr != null)
            {
                // ResetCache runs before every advance, since cached values belong to the row
                // being left; a null reader reports no rows.
                ResetCache();
                return m_rdr.Read();
            }
            else
            {
                return false;
            }
        }

        public static implicit operator SqlDataReaderAssistant(SqlDataReader rdr)
        {
            return new SqlDataReaderAssistant(rdr);
        }

        protected override ValueAssistant Resolve(Object key)
        {
            // Same reflective lookup as the parameter assistant: an int key selects the column by
            // ordinal, a string key by name, and the one-argument constructor is never chosen
            // here.
            return (SqlDataReaderValue)typeof(SqlDataReaderValue).GetConstructor(new Type[] { m_rdr.GetType(), key.GetType() }).Invoke(new object[] { m_rdr, key });
        }
    }

    static public class SqlDataAssistantExtenders
    {
        /// <summary>
        /// Each call goes through the implicit conversion and returns a new wrapper.
        /// </summary>
        static public SqlParameterValue AssistedParameterValue(this SqlParameter par)
        {
            return par;
        }

        static public SqlParameterCollectionAssistant AssistedParameterCollection(this SqlParameterCollection col)
        {
            return col;
        }

        static public SqlDataReaderAssistant AssistedDataReader(this SqlDataReader rdr)
        {
            return rdr;
        }

    }

}
