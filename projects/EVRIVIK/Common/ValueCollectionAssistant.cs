/*
 * Maps keys to ValueAssistant objects, which subclasses produce in Resolve. A NullValue stands in
 * when Resolve throws or returns null. SupportCaching decides whether the indexer stores results.
 * The subclasses either toggle caching at runtime, with the Cacheable variant starting on, or
 * always cache.
 */
using System.Collections.Generic;
using EVRIVIK.Reflection;

namespace EVRIVIK.Common
{
public abstract class ValueCollectionAssistant
{
    protected abstract ValueAssistant Resolve(object key);

    readonly Dictionary<object, ValueAssistant> m_mapValues =
        new Dictionary<object, ValueAssistant>();

    public virtual ValueAssistant this[object key]
    {
        get
        {
            // Stored entries are served even while caching reports off; only ResetCache removes
            // them.
            if (m_mapValues.ContainsKey(key))
                return m_mapValues[key];

            ValueAssistant v = null;

            try
            {
                v = Resolve(key);
            }
            catch { }

            if (v == null)
                v = new NullValue();

            // Failed keys are cached as their NullValue, so they stay unresolved until ResetCache.
            if (SupportCaching)
                m_mapValues.Add(key, v);

            return v;
        }
    }

    protected virtual bool SupportCaching
    {
        get { return false; }
    }

    public void ResetCache()
    {
        m_mapValues.Clear();
    }    

    public void FillStruct(object obj, Dictionary<string, object> propertyToKey)
    {
        Serialize.StructFromMap(obj, this, propertyToKey);
    }

    public void FillObject(object obj, Dictionary<string, object> propertyToKey)
    {
        Serialize.ObjectFromMap(obj, this, propertyToKey);
    }

}

public abstract class ValueCollectionAssistantWithCacheControl :
    ValueCollectionAssistant
{
    bool m_SupportCaching;
    public virtual bool CacheValues
    {
        get { return m_SupportCaching; }
        set 
        { 
            m_SupportCaching = value; 
            // Turning caching off clears the stored entries, so stale values are not served.
            if(!value)
                ResetCache(); 
        }
    }

    protected override bool SupportCaching
    {
        get
        {
            return m_SupportCaching;
        }
    }
}

public abstract class ValueCollectionAssistantCacheable :
    ValueCollectionAssistantWithCacheControl
{
    public ValueCollectionAssistantCacheable()
    {
        CacheValues = true;
    }
}

public abstract class ValueCollectionAssistantCached :
    ValueCollectionAssistant
{
    protected override bool SupportCaching
    {
        get { return true; }
    }
}

}
