/*
 * Gives OLE DB parameters and data reader columns the same value-resolving wrappers from
 * EVRIVIK.Common. Each wrapper reports a value together with null and blank flags. Parameter
 * wrappers keep a reference and read Value only when resolved. Reader column wrappers copy the
 * cell at construction. The collection and reader assistants build these per-key objects through
 * reflection, and the reader assistant clears its cache on each Read. The extension methods are
 * shorthand for the implicit conversions.
 */
using System;
using System.Data.OleDb;

namespace EVRIVIK.DataAccess
{
	[Serializable]
	public class OleDbParameterValue : EVRIVIK.Common.ValueAssistant
	{
		/// <summary>
		/// The wrapped parameter. It is null when the wrapper was built from null.
		/// </summary>
		private OleDbParameter		m_prm ;

		public static OleDbParameterValue Get(OleDbParameterCollection col, int iPrm)
		{
			return new OleDbParameterValue(col, iPrm) ;
		}

		public static OleDbParameterValue Get(OleDbParameterCollection col, string sPrm)
		{
			return new OleDbParameterValue(col, sPrm) ;
		}

		public static OleDbParameterValue Get(OleDbParameter prm)
		{
			return new OleDbParameterValue(prm) ;
		}

		public static implicit operator OleDbParameterValue(OleDbParameter prm)
		{
			return new OleDbParameterValue(prm) ;
		}

		public OleDbParameter	Parameter { get { return m_prm ; } }

		public OleDbParameterValue(OleDbParameterCollection col, int iPrm) : this(col[iPrm])
		{
		}

		/// <summary>
		/// A name not present in the collection fails in the collection's indexer, so no wrapper is
		/// created.
		/// </summary>
		public OleDbParameterValue(OleDbParameterCollection col, string sPrm) : this(col[sPrm])
		{
		}

		public OleDbParameterValue(OleDbParameter prm)
		{
			m_prm = prm ;
		}

		/// <summary>
		/// Both branches go through ObjectValue.Resolve, so a missing parameter and a parameter
		/// holding null produce identical flags. Reading Value at this point means later
		/// assignments to the parameter are reflected.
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
	public class OleDbParameterCollectionAssistant : EVRIVIK.Common.ValueCollectionAssistant
	{
		private	OleDbParameterCollection	m_col ;
		public OleDbParameterCollectionAssistant(OleDbParameterCollection col)
		{
			m_col = col ;
		}

		private OleDbParameterCollection	Parameters	{ get { return m_col ; } }

		public static implicit operator OleDbParameterCollectionAssistant(OleDbParameterCollection col)
		{
			return new OleDbParameterCollectionAssistant(col) ;
		}

		protected override EVRIVIK.Common.ValueAssistant Resolve(object key) 
		{
			// The key's runtime type chooses the constructor: an int key like 0 matches the index
			// overload, and a string key matches the name overload. Keys of other types match
			// neither overload.
			return (OleDbParameterValue)typeof(OleDbParameterValue).GetConstructor(new Type[] { m_col.GetType(), key.GetType() }).Invoke(new object[] { m_col, key }) ;
		}
	}

	[Serializable]
	public class OleDbDataReaderValue : EVRIVIK.Common.ObjectValue
	{
		public static OleDbDataReaderValue Get(OleDbDataReader rdr, int iCol)
		{
			return new OleDbDataReaderValue(rdr, iCol) ;
		}

		public static OleDbDataReaderValue Get(OleDbDataReader rdr, string sCol)
		{
			return new OleDbDataReaderValue(rdr, sCol) ;
		}

		/// <summary>
		/// Copies the cell from the reader's current row into the base value at construction, so
		/// the value does not change when the reader advances.
		/// </summary>
		public OleDbDataReaderValue(OleDbDataReader rdr, int iCol) : base(rdr[iCol])
		{
		}

		public OleDbDataReaderValue(OleDbDataReader rdr, string sCol) : base(rdr[sCol])
		{
		}

		public OleDbDataReaderValue(object val) : base(val)
		{
		}
	}

	[Serializable]
	public class OleDbDataReaderAssistant : EVRIVIK.Common.ValueCollectionAssistantCacheable
	{
		/// <summary>
		/// The reader being walked. It can be null, which Read treats as having no rows.
		/// </summary>
		private OleDbDataReader m_rdr ;

		public static OleDbDataReaderAssistant Get(OleDbDataReader rdr)
		{
			return new OleDbDataReaderAssistant(rdr) ;
		}

		public OleDbDataReaderAssistant(OleDbDataReader rdr)
		{
			m_rdr = rdr ;
		}

		public OleDbDataReader Reader { get { return m_rdr ; } }

		/// <summary>
		/// Cached value objects hold the cells of one row, so they are reset before moving to the
		/// next row. A null reader yields false immediately.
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

		public static implicit operator OleDbDataReaderAssistant(OleDbDataReader rdr)
		{
			return new OleDbDataReaderAssistant(rdr) ;
		}

		protected override EVRIVIK.Common.ValueAssistant Resolve(object key) 
		{
			// Builds a fresh OleDbDataReaderValue from the current row for the given column index
			// or name.
			return (OleDbDataReaderValue)typeof(OleDbDataReaderValue).GetConstructor(new Type[] { m_rdr.GetType(), key.GetType() }).Invoke(new object[] { m_rdr, key }) ;
		}
	}

	public static class OleDbDataAssistantExtenders
	{
		public static OleDbParameterValue AssistedParameterValue(this OleDbParameter par)
		{
			return (OleDbParameterValue)par ;
		}

		public static OleDbParameterCollectionAssistant AssistedParameterCollection(this OleDbParameterCollection col)
		{
			return (OleDbParameterCollectionAssistant)col ;
		}

		/// <summary>
		/// Uses the implicit conversion, so every call returns a new assistant with its own empty
		/// cache.
		/// </summary>
		public static OleDbDataReaderAssistant AssistedDataReader(this OleDbDataReader rdr)
		{
			return (OleDbDataReaderAssistant)rdr ;
		}
	}
}
