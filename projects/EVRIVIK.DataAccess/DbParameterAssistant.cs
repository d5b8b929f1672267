using System.Data.Common;
using System.Linq;
using System.Runtime.CompilerServices;

namespace EVRIVIK.DataAccess
{
  /// <summary>
  /// Wraps one database parameter as a value assistant, so its current Value can be read through
  /// the shared typed-value conversions.
  /// </summary>
  [
  System.Serializable()
  ]
	public class DbParameterValue
		:
		EVRIVIK.Common.ValueAssistant
	{

    public static DbParameterValue Get(DbParameterCollection col, int iPrm)
    {
      return new DbParameterValue(col, iPrm);
    }

    public static DbParameterValue Get(DbParameterCollection col, string sPrm)
    {
      return new DbParameterValue(col, sPrm);
    }

    public static DbParameterValue Get(DbParameter prm)
    {
      return new DbParameterValue(prm);
    }

    public static implicit operator DbParameterValue(DbParameter prm)
    {
      return new DbParameterValue(prm);
    }
  
    #region Accessors

    public DbParameter Parameter
    {
      get
      {
        return m_prm;
      }
    }

    #endregion

    #region Construction

    /// <summary>
    /// Indexing the collection throws before this instance exists when the index is out of range or
    /// the name is not found.
    /// </summary>
    public DbParameterValue(DbParameterCollection col, int iPrm)
      : this(col[iPrm])
    {
    }

    public DbParameterValue(DbParameterCollection col, string sPrm)
      : this(col[sPrm])
    {
    }

    public DbParameterValue(DbParameter prm)
    {
      m_prm = prm;
    }

    #endregion

    #region Infrastructure

    /// <summary>
    /// The value is read each time this resolves, not captured at construction, so an output
    /// parameter shows its value after execution.
    /// </summary>
    protected override void Resolve(out object val, out bool isNull, out bool isBlank)
    {
      // Must allow a null to pass through, neededd for when an output parm is being read
      EVRIVIK.Common.ObjectValue.Resolve(m_prm?.Value, out val, out isNull, out isBlank);
    }

    #endregion

    #region State

    private DbParameter m_prm;

    #endregion

	}

  /// <summary>
  /// Acts as a collection of <see cref="EVRIVIK.Common.ValueAssistant"/>
  /// objects (responding to a [] request). They provide more than a
  /// simple <see cref="DbParameter.Value"/>, though. The parameters
  /// of the <see cref="DbParameterCollection"/> are how the underlying
  /// collection is searched, and wrapped in a 
  /// <see cref="DbParameterValue"/> instance.
  /// </summary>
  /// <remarks>
  /// As the first derived class from the base <see 
  /// cref="EVRIVIK.Common.ValueCollectionAssistant"/>, this class
  /// establishes a model for what a derived "handoff" might look like.
  /// </remarks>
  [
  System.Serializable()
  ]
  public class DbParameterCollectionAssistant
    :
    EVRIVIK.Common.ValueCollectionAssistant
  {
    #region Construction

    public DbParameterCollectionAssistant(DbParameterCollection col)
    {
      m_col = col;
    }

    #endregion

    #region Accessors

    private DbParameterCollection Parameters
    {
      get
      {
        return m_col;
      }
    }

    #endregion

    #region Conversion

    public static implicit operator DbParameterCollectionAssistant(DbParameterCollection col)
    {
      return new DbParameterCollectionAssistant(col);
    }

    #endregion

    #region Infrastructure

    /// <summary>
    /// Picks the constructor whose parameter types match the runtime key type exactly: an int key
    /// reaches the index overload and a string key the name overload. Any other key type finds no
    /// constructor, and the Invoke call then fails.
    /// </summary>
    protected override EVRIVIK.Common.ValueAssistant Resolve(object key)
    {
      return (DbParameterValue)typeof(DbParameterValue).GetConstructor(new[] { m_col.GetType(), key.GetType() }).Invoke(new object[] { m_col, key });
    }

    #endregion

    #region State

    private DbParameterCollection m_col;

    #endregion

  }
}
