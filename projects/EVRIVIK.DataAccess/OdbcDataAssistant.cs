/*
 * Wraps ODBC parameters and data reader columns in the shared EVRIVIK.Common value helpers, so
 * that a parameter's value or a column of the current row resolves to a value plus null and blank
 * flags. The collection assistants turn an int or string key into a per-item value object by
 * reflection. Extension methods wrap each ADO.NET object in one call. Parameter values are read
 * from the parameter when resolved. Reader values are copied from the current row when
 * constructed.
 */
using System;
using System.Data.Odbc;

namespace EVRIVIK.DataAccess
{
	[Serializable]
	public class OdbcParameterValue : EVRIVIK.Common.ValueAssistant
	{
		/// <summary>
		/// The wrapped parameter, which may be null.
		/// </summary>
		private OdbcParameter		m_prm ;

		public static OdbcParameterValue Get(OdbcParameterCollection col, int iPrm)
		{
			return new OdbcParameterValue(col, iPrm) ;
		}

		public static OdbcParameterValue Get(OdbcParameterCollection col, string sPrm)
		{
			return new OdbcParameterValue(col, sPrm) ;
		}

		public static OdbcParameterValue Get(OdbcParameter prm)
		{
			return new OdbcParameterValue(prm) ;
		}

		public static implicit operator OdbcParameterValue(OdbcParameter prm)
		{
			return new OdbcParameterValue(prm) ;
		}

		public OdbcParameter	Parameter { get { return m_prm ; } }

		/// <summary>
		/// An index outside the collection, or an unknown name, fails here in the collection's
		/// indexer, before this object exists.
		/// </summary>
		public OdbcParameterValue(OdbcParameterCollection col, int iPrm) : this(col[iPrm])
		{
		}

		public OdbcParameterValue(OdbcParameterCollection col, string sPrm) : this(col[sPrm])
		{
		}

		public OdbcParameterValue(OdbcParameter prm)
		{
			m_prm = prm ;
		}

		/// <summary>
		/// A null parameter resolves the same way as a null value, giving the null flag instead of
		/// an exception. The Value is read here, not in the constructor, so a value set on the
		/// parameter after wrapping is still seen.
		/// </summary>
		protected override void Resolve(out object val, out bool isNull, out bool isBlank)
		{
			if (m_prm == null)
			{
				EVRIVIK.Common.ObjectValue.Resolve(null, out val, out isNull, out isBlank) ;
				return ;
			}
			EVRIVIK.Common.ObjectValue.Resolve(m_prm.Value, out val, out isNull, out isBlank) ;
		}
	}

	[Serializable]
	public class OdbcParameterCollectionAssistant : EVRIVIK.Common.ValueCollectionAssistant
	{
		private	OdbcParameterCollection	m_col ;
		public OdbcParameterCollectionAssistant(OdbcParameterCollection col)
		{
			m_col = col ;
		}

		private OdbcParameterCollection	Parameters	{ get { return m_col ; } }

		public static implicit operator OdbcParameterCollectionAssistant(OdbcParameterCollection col)
		{
			return new OdbcParameterCollectionAssistant(col) ;
		}

		/// <summary>
		/// Picks the constructor whose parameter types are the collection's type and the key's
		/// runtime type. A boxed int such as 3 selects the index constructor, and a string selects
		/// the name constructor. Keys of any other type match neither constructor.
		/// </summary>
		protected override EVRIVIK.Common.ValueAssistant Resolve(object key) 
		{
			return (OdbcParameterValue)typeof(OdbcParameterValue).GetConstructor(new Type[] { m_col.GetType(), key.GetType() }).Invoke(new object[] { m_col, key }) ;
		}
	}

	[Serializable]
	public class OdbcDataReaderValue : EVRIVIK.Common.ObjectValue
	{
		public static OdbcDataReaderValue Get(OdbcDataReader rdr, int iCol)
		{
			return new OdbcDataReaderValue(rdr, iCol) ;
		}

		public static OdbcDataReaderValue Get(OdbcDataReader rdr, string sCol)
		{
			return new OdbcDataReaderValue(rdr, sCol) ;
		}

		/// <summary>
		/// The column is read from the current row straight away and stored in the base value, so
		/// this object keeps that value after the reader moves on.
		/// </summary>
		public OdbcDataReaderValue(OdbcDataReader rdr, int iCol) : base(rdr[iCol])
		{
		}

		public OdbcDataReaderValue(OdbcDataReader rdr, string sCol) : base(rdr[sCol])
		{
		}

		public OdbcDataReaderValue(object val) : base(val)
		{
		}
	}

	[Serializable]
	public class OdbcDataReaderAssistant : EVRIVIK.Common.ValueCollectionAssistantCacheable
	{
		private OdbcDataReader m_rdr ;

		public static OdbcDataReaderAssistant Get(OdbcDataReader rdr)
		{
			return new OdbcDataReaderAssistant(rdr) ;
		}

		public OdbcDataReaderAssistant(OdbcDataReader rdr)
		{
			m_rdr = rdr ;
		}

		public OdbcDataReader Reader { get { return m_rdr ; } }

		/// <summary>
		/// Clears the cached column values before advancing, so values from the previous row are
		/// not returned for the new one. With no reader it returns false, which ends a read loop at
		/// once.
		/// </summary>
		public bool Read()
		{
			if (m_rdr != null)
			{
				ResetCache() ;
				return m_rdr.Read() ;
			}
			return false ;
		}

		public static implicit operator OdbcDataReaderAssistant(OdbcDataReader rdr)
		{
			return new OdbcDataReaderAssistant(rdr) ;
		}

		protected override EVRIVIK.Common.ValueAssistant Resolve(object key) 
		{
			return (OdbcDataReaderValue)typeof(OdbcDataReaderValue).GetConstructor(new Type[] { m_rdr.GetType(), key.GetType() }).Invoke(new object[] { m_rdr, key }) ;
		}
	}

	public static class OdbcDataAssistantExtenders
	{
		/// <summary>
		/// The cast runs the implicit operator, so each call builds a new wrapper rather than
		/// reusing one.
		/// </summary>
		public static OdbcParameterValue AssistedParameterValue(this OdbcParameter par)
		{
			return (OdbcParameterValue)par ;
		}

		public static OdbcParameterCollectionAssistant AssistedParameterCollection(this OdbcParameterCollection col)
		{
			return (OdbcParameterCollectionAssistant)col ;
		}

		public static OdbcDataReaderAssistant AssistedDataReader(this OdbcDataReader rdr)
		{
			return (OdbcDataReaderAssistant)rdr ;
		}
	}
}
