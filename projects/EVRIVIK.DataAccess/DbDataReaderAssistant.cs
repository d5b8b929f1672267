using System.Data.Common;
using System.Linq;
using System.Runtime.CompilerServices;

namespace EVRIVIK.DataAccess
{
  [
  System.Serializable()
  ]
	public class DbDataReaderValue
		:
		EVRIVIK.Common.ObjectValue
	{
    public static DbDataReaderValue Get(DbDataReader rdr, int iCol)
    {
      return new DbDataReaderValue(rdr,iCol);
    }

    public static DbDataReaderValue Get(DbDataReader rdr, string sCol)
    {
      return new DbDataReaderValue(rdr, sCol);
    }

    /// <summary>
    /// The column value is read from the current row once, at construction, so this instance keeps
    /// that value after the reader moves on.
    /// </summary>
    public DbDataReaderValue(DbDataReader rdr, int iCol)
      : 
      base(rdr[iCol])
    {
    }

    public DbDataReaderValue(DbDataReader rdr, string sCol)
      : 
      base(rdr[sCol])
    {
    }

    public DbDataReaderValue(object val)
      :
      base(val)
    {
    }

	}

  /// <summary>
  /// Acts as a collection of <see cref="EVRIVIK.Common.ValueAssistant"/>
  /// objects (responding to a [] request). They provide more than a
  /// simple <see cref="DbDataReader.this[int]"/>, though. The Fields of the 
  /// <see cref="DbDataReader"/> are how the underlying
  /// collection is searched, and wrapped in a 
  /// <see cref="DbDataReaderValue"/> instance.
  /// </summary>
  /// <remarks>
  /// As the second derived class from the base <see 
  /// cref="EVRIVIK.Common.ValueCollectionAssistantCacheable"/>, this class
  /// establishes a model for what 
  /// <see cref="EVRIVIK.Common.ValueCollectionAssistantCacheable"/>
  /// derived "handoffs" might look like.
  /// </remarks>
  [
  System.Serializable()
  ]
  public class DbDataReaderAssistant
    :
    EVRIVIK.Common.ValueCollectionAssistantCacheable
  {
    public static DbDataReaderAssistant Get(DbDataReader rdr)
    {
      return new DbDataReaderAssistant(rdr);
    }

    public DbDataReaderAssistant(DbDataReader rdr)
    {
      m_rdr = rdr;
    }

    /// <summary>
    /// The cache is cleared before moving to the next row, so field values cached from the previous
    /// row are not served again. A null reader reads no rows.
    /// </summary>
    public bool Read()
    {
      if ( m_rdr != null )
      {
        ResetCache();
        return m_rdr.Read();
      }
      return false;
    }

    public DbDataReader Reader
    {
      get
      {
        return m_rdr;
      }
    }

    public static implicit operator DbDataReaderAssistant(DbDataReader rdr)
    {
      return new DbDataReaderAssistant(rdr);
    }

    protected override EVRIVIK.Common.ValueAssistant Resolve(object key)
    {
      // Picks the int or string constructor by the runtime key type. Any other key type finds no
      // constructor.
      return (DbDataReaderValue)typeof(DbDataReaderValue).GetConstructor(new[] { m_rdr.GetType(), key.GetType() }).Invoke(new object[] { m_rdr, key });
    }

    private DbDataReader m_rdr;

  }
}
