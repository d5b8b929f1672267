using System;
using System.Collections.Generic;
using EVRIVIK.Instrumentation;
using EVRIVIK.Common;
using EVRIVIK.Configuration;
using EVRIVIK.Reflection;
using System.Reflection;
using System.ComponentModel;

namespace EVRIVIK.DataAccess
{
   /// <summary>Represents a Connection Provider for accessing a data store</summary>
   /// <remarks>DataAccessObject instances are created via Connect static methods on the data-access implementation or facade.</remarks>
   public abstract class DataAccessObject:IDisposable
   {
      #region Factory

      /// <summary>
      /// One instance is cached per CacheKey, that is per DAO type name plus normalized routing
      /// code. All access goes through ProtectCache.
      /// </summary>
      private static readonly Dictionary<CacheKey, DataAccessObject> s_DataAccessObjects =
                     new Dictionary<CacheKey, DataAccessObject>();

      /// <summary>Marks the associated connection provider factory to the DataAccessObject-based class</summary>
      public class ConnectionProviderFactoryAttribute : Attribute
      {
         private Type m_tpFactory;

         /// <summary>Ctor</summary>
         /// <param name="tp">Class type describing a class implementing IConnectionProviderFactory</param>
         public ConnectionProviderFactoryAttribute(Type tp)
         {
            m_tpFactory = tp;
         }

         /// <summary>The full name of the class type describing a class implementing IConnectionProviderFactory</summary>
         public Type FactoryType {get{return m_tpFactory;}}

         /// <summary>Produces an instance of the associated Connection Provider Factory based on the Factory type</summary>
         /// <returns>Instance of IConnectionProviderFactory or null if the factory object could not be created</returns>
         public IConnectionProviderFactory Resolve()
         {
            // This requires a public parameterless constructor on the factory type. If the type
            // has none, GetConstructor returns null and the Invoke call throws. A type that does
            // not implement IConnectionProviderFactory yields null.
            return m_tpFactory.GetConstructor(new Type[0]).Invoke(new object[0]) as IConnectionProviderFactory;
         }
      }

      /// <summary>Defines methods implemented by a factory of connection providers to data access objects</summary>
      public interface IConnectionProviderFactory
      {
         /// <summary>Produces a connection provider instance for a data access object class type using an optional routing code</summary>
         /// <param name="tp">The class type for which a connection is to be made</param>
         /// <param name="routingCode">An optional object used to select the connection provider</param>
         /// <returns>Instance of ConnectionProvider or null if none can be resolved</returns>
         ConnectionProvider Resolve(Type tp, object routingCode=null);
      }

      /// <summary>Caches the connection factory implementation based on an attribute marking</summary>
      private static IConnectionProviderFactory ResolveFactory(Type tp)
      {
         // A type with no ConnectionProviderFactoryAttribute gets null here, and ResolveViaFactory
         // reports that as an exception.
         var attr = tp.GetAttribute<ConnectionProviderFactoryAttribute>();
         if (attr==null)
            return null;
         return attr.Resolve();
      }

      /// <summary>Standard Singleton support - similar to Inner Class support</summary>
      protected internal static DataAccessObject GetInstance(Type tp)
      {
         return ResolveViaFactory(tp, null);
      }

      /// <summary>Standard Singleton support - similar to Inner Class support</summary>
      protected internal static T GetInstance<T>() where T:DataAccessObject
      {
         return (T)GetInstance(typeof(T));
      }

      /// <summary>Dynamic Routing Singleton support</summary>
      protected internal static DataAccessRouter GetDynamicInstance(Type tp)
      {
         return new DataAccessRouter(tp);
      }

      /// <summary>Dynamic Routing Singleton support</summary>
      protected internal static GenericDataAccessRouter<T> GetDynamicInstance<T>() where T:DataAccessObject
      {
         return new GenericDataAccessRouter<T>();
      }

      internal CacheKey m_CacheKey;

      /// <summary>Constructs a cache key with given DAO and routing code object values</summary>
      private static CacheKey DataAccessObjectKey(Type tp, object routingCode=null)
      {
         // Routing codes are reduced to strings where possible, so that two equal sources map to
         // the same cached instance. For example, a DAO of type A.B whose key holds the routing
         // code "x" becomes "A.B+x". Any other object is kept as it is and compared with its own
         // Equals.
         if (routingCode!=null)
            if (routingCode is ConnectionProvider)
               routingCode = (routingCode as ConnectionProvider).ConnectionString;
            else if (routingCode is ConfigurationNode)
               routingCode = (routingCode as ConfigurationXMLElement).Element.OuterXml;
            else if (routingCode is DataAccessObject)
            {
               var dao = routingCode as DataAccessObject;
               var rokey = dao.GetType().FullName;
               var cachekey = dao.m_CacheKey;
               // An instance built on demand without a cache code has a null key, so only its type
               // name is used.
               if (cachekey!=null && cachekey.RoutingCode!=null)
                  rokey += "+" + cachekey.RoutingCode.ToString();
               routingCode = rokey;
            }
            else if (routingCode is Type)
               routingCode = (routingCode as Type).FullName;
         // The original routingCode is still passed to the factory. Only the key uses the
         // normalized form.
         return new CacheKey{FullName = tp.FullName, RoutingCode = routingCode};
      }


      /// <summary>Protect the cache and initialize the protector</summary>
      internal static MonitorLock ProtectCache()
      {
         // Every static cache operation locks on the dictionary itself, so lookup, build and
         // insert run as one atomic step.
         return new MonitorLock(s_DataAccessObjects);
      }


      /// <summary>Use a singleton factory to resolve DataAccessObjects</summary>
      private static DataAccessObject ResolveViaFactory(Type tp, object routingCode)
      {
         using (ProtectCache())
         {
            var cachekey = DataAccessObjectKey(tp, routingCode);
            DataAccessObject instance = null;
            // The lookup happens under the same lock as the build, so concurrent callers never
            // construct two instances for one key.
            if (s_DataAccessObjects.TryGetValue(cachekey, out instance))
               return instance;

            IConnectionProviderFactory factory = ResolveFactory(tp);
            if (factory==null)
            {
               var exc = new InstrumentedException("Connection provider factory cannot be resolved for the data access object");
               exc.AddAdditionalDetailsEntry("Object", tp.FullName);
               throw exc;
            }
            var provider = factory.Resolve(tp, routingCode);
            if (provider == null)
            {
               var exc = new InstrumentedException("Cannot resolve database connection information");
               exc.AddAdditionalDetailsEntry("Object", tp.FullName);
               if (routingCode!=null)
                  exc.AddAdditionalDetailsEntry("Routing Code", routingCode.ToString());
               throw exc;
            }
            // DAO types need a public parameterless constructor.
            instance = tp.GetConstructor(new Type[0]).Invoke(new object[0]) as DataAccessObject;
            // The provider must be set before TestConnection and
            // CacheDataEncryptionImplementation, because both depend on m_Provider.
            instance.SetProvider(provider, cachekey);


            // Allow implementation specific ADO.NET object level tests (which may use transactionality)
            if (instance.TestConnectionOnInit && !instance.TestConnection())
            {
               // Dispose runs before the instance is ever added to the cache. UnloadConnection
               // therefore finds nothing under the key and only the provider is released.
               instance.Dispose();
               instance = null;
               var exc = new InstrumentedException("Cannot connect using connection information");
               exc.AddAdditionalDetailsEntry("Object", tp.FullName);
               if (routingCode!=null)
                  exc.AddAdditionalDetailsEntry("Routing Code", routingCode.ToString());
               // Only the masked connection string goes into the exception details.
               exc.AddAdditionalDetailsEntry("Connection String", provider.MaskedConnectionString);
               throw exc;
            }

            // Encryption setup runs only after a successful test, and before the instance becomes
            // visible in the cache.
            instance.CacheDataEncryptionImplementation();
            s_DataAccessObjects.Add(cachekey, instance);
            return instance;
         }
      }


      /// <summary>Builds DataAccessObject instances on Demand</summary>
      protected static DataAccessObject BuildOnDemand(Type tp, ConnectionProvider provider, object cacheCode)
      {
         using (ProtectCache())
         {
            DataAccessObject instance = null;
            // When cacheCode is null, the instance is not cached. Every call then builds and tests
            // a new one.
            var cachekey = cacheCode!=null ? DataAccessObjectKey(tp, cacheCode) : null;
            if (cachekey!=null)
               if (s_DataAccessObjects.TryGetValue(cachekey, out instance))
                  return instance;
            instance = tp.GetConstructor(new Type[0]).Invoke(new object[0]) as DataAccessObject;
            instance.SetProvider(provider, cachekey);

            // Unlike ResolveViaFactory, this path always tests the connection and ignores
            // TestConnectionOnInit.
            if (!instance.TestConnection())
            {
               instance.Dispose();
               instance = null;
               var exc = new InstrumentedException("Cannot connect using connection information");
               exc.AddAdditionalDetailsEntry("Object", tp.FullName);
               if (cacheCode!=null)
                  exc.AddAdditionalDetailsEntry("Cache Key", cacheCode.ToString());
               exc.AddAdditionalDetailsEntry("Connection String", provider.MaskedConnectionString);
               throw exc;
            }


            instance.CacheDataEncryptionImplementation();
            if (cachekey!=null)
               s_DataAccessObjects.Add(cachekey, instance);

            return instance;
         }
      }



      /// <summary>Retrieves an instance</summary>
      protected static DataAccessObject Get(Type tp, object cacheCode)
      {
         using (ProtectCache())
         {
            DataAccessObject ret = null;
            var cachekey = DataAccessObjectKey(tp, cacheCode);
            // Returns null when nothing is cached. It never builds an instance.
            s_DataAccessObjects.TryGetValue(cachekey, out ret);
            return ret;
         }
      }

      /// <summary>Unloads an instance</summary>
      private static void UnloadObject(Type tp, object cacheCode)
      {
         UnloadObject(DataAccessObjectKey(tp, cacheCode));
      }

      /// <summary>Unloads an instance</summary>
      private static void UnloadObject(CacheKey cacheKey)
      {
         if (cacheKey==null)
            return;
         using (ProtectCache())
         {
            DataAccessObject ret = null;
            s_DataAccessObjects.TryGetValue(cacheKey, out ret);
            // The entry is removed before Dispose runs. Dispose calls back into UnloadObject,
            // which then finds nothing, and the lock re-enters on the same thread.
            s_DataAccessObjects.Remove(cacheKey);
            if (ret!=null)
               ret.Dispose();
         }
      }

      /// <summary>Unloads all connections</summary>
      public static void UnloadAll()
      {
         using (ProtectCache())
         {
            // The values are copied and the dictionary is cleared first. Each Dispose then calls
            // UnloadObject, which would otherwise modify the dictionary during enumeration.
            var ar = new List<DataAccessObject>(s_DataAccessObjects.Values);
            s_DataAccessObjects.Clear();
            foreach (var dao in ar)
               if (dao!=null)
                  dao.Dispose();
         }

      }

      /// <summary>
      /// This attribute either names a configuration node and category directly, or links to
      /// another type whose attribute is used in its place.
      /// </summary>
      public class ConfigurationNodeNameAttribute:Attribute
      {
         private readonly Type m_LinkedTo;
         private readonly string m_Node;
         private readonly string m_Category;
         public ConfigurationNodeNameAttribute(Type tpLinkedTo)
         {
            m_LinkedTo = tpLinkedTo;
         }

         public ConfigurationNodeNameAttribute(string strNode, string strCategory="")
         {
            m_Node = strNode;
            m_Category = strCategory;
         }

         public string NodeName {get{return m_Node;} }
         public string Category {get{return m_Category;} }

         /// <summary>Computes the 'effective' attribute coinciding with where linkage leads to</summary>
         /// <returns>The nearest effective attribute, or null</returns>
         public ConfigurationNodeNameAttribute GetEffectiveAttribute()
         {
            // A fresh visited list is passed on every call, so link cycles are detected per
            // lookup.
            return _GetEffectiveAttribute(new List<string>());
         }

         /// <summary>Produces the route (ref default connection object) string from attribute</summary>
         public string RoutingCode
         {
            get
            {
               // NodeName and Category are read from the effective attribute.
               // The result is empty when there is no effective attribute.
               var effective = GetEffectiveAttribute();
               if (effective==null) return "";
               var ouputNode = effective.NodeName;
               if (effective.Category.IsNotEmpty())
                  ouputNode = "CAT:" + effective.Category + "|PATH:" + ouputNode;
               return ouputNode;
            }
         }

         private ConfigurationNodeNameAttribute _GetEffectiveAttribute(List<string> visitedTypes)
         {
            if (m_LinkedTo==null) return this;
            var oAttr = m_LinkedTo.GetAttribute<ConfigurationNodeNameAttribute>();
            if (oAttr==null) return null;
            // A type that is already visited means a cycle, and a cycle resolves to null instead
            // of recursing forever.
            if (m_LinkedTo.FullName.In(visitedTypes)) return null;
            visitedTypes.Add(m_LinkedTo.FullName);
            return oAttr._GetEffectiveAttribute(visitedTypes);
         }
      }

      /// <summary>Resolves a connection information object based on code and attribute markings</summary>
      protected static object DefaultConnectionInfoObject(Type tp, object routingCode, object inCfgFile = null)
      {
         // Returns a ConfigurationNode when configuration resolves one. Otherwise it returns the
         // name of an existing connectionStrings entry, or null.
         string rCode = routingCode==null ? "" : routingCode.ToString();

         string sCfgFilePath = "";
         string sCfgCategory ="";
         bool bUseDefaultPath = true;

         if (rCode.IsNotEmpty())
            using (var oRX = new RegexAssistant(@"^((CAT\:)?(?<Category>[\w_]*)\|)?((PATH\:)?(?<Path>[\w_\/\.]*))$"))
            {
               var values = oRX.Match(rCode, "Category", "Path").AssistedDictionary();
               sCfgCategory = values["Category"];
               sCfgFilePath = values["Path"];
               // A leading "//" marks the path as absolute. The node named after the type is then
               // skipped.
               if (sCfgFilePath.IsNotEmpty() && sCfgFilePath.StartsWith("//"))
               {
                  sCfgFilePath = sCfgFilePath.SafeSubstring(2);
                  bUseDefaultPath = false;
               }
            }

         string sNodeName = "";
         string sCatTakenFromAttr = "";

         if (tp!=null)
         {
            var attr = tp.GetAttribute<ConfigurationNodeNameAttribute>();
            if (attr!=null)
               attr = attr.GetEffectiveAttribute();
            if (attr==null)
            {
               sNodeName = tp.Name;
               // A type with no effective attribute, given an explicit path, uses only that path
               // and not its own type name.
               if (sCfgFilePath.IsNotEmpty())
                  bUseDefaultPath = false;

            }
            else
            {
               sNodeName = attr.NodeName;
               sCatTakenFromAttr = attr.Category;
            }
         }

         // The category comes first from the routing code, then from the attribute, and falls back
         // to "Database".
         string sCat = (new[] { sCfgCategory, sCatTakenFromAttr, "Database" }).Coalesce();
         var category = ConfigurationFactory.TrackCategory(sCat, inCfgFile);
         if (category!=null)
         {
            ConfigurationNode node = null;
            if (bUseDefaultPath && sNodeName.IsNotEmpty())
               if (category.GroupExists(sNodeName)) //node - acccording to category
                  node = category.GetGroup(sNodeName);

            if (sCfgFilePath.IsNotEmpty())//might use relative path subnode
            {
               // Dots become group separators. For example, "a.b" is looked up as "a/b", relative
               // to the type's node if one was found, otherwise relative to the category.
               var rp = sCfgFilePath.Replace(".", "/");
               var relNodeObj = (node ?? category);
               if (relNodeObj.GroupExists(rp)) //node - acccording to category
                  node = relNodeObj.GetGroup(rp);
            }

            if (node!=null)
               return node; //resolved by configuration object
         }
         // The fallback is a connectionStrings name joined with dots. For example, category
         // "Sales", node "Orders" and path "x/y" give "Sales.Orders.x_y". The "Database" default
         // is not used here.
         var pathID = sCfgFilePath.Replace("/", "_"); //specify path info...
         string sPath = "";
         sCat = (new[] { sCfgCategory, sCatTakenFromAttr }).Coalesce();
         if (sCat.IsNotEmpty())
            sPath = sCat;
         if (bUseDefaultPath && sNodeName.IsNotEmpty())
         {
            if (sPath.IsNotEmpty())
               sPath += ".";
            sPath += sNodeName;
         }

         if (pathID.IsNotEmpty())
         {
            if (sPath.IsNotEmpty())
               sPath += ".";
            sPath += pathID;
         }

         if (sPath.IsNullOrEmpty())
            return null;

         // A name that is not present in connectionStrings yields null, never an unchecked name.
         if (System.Configuration.ConfigurationManager.ConnectionStrings[sPath]==null)
            return null;
         return sPath;
      }

      /// <summary>Sets the connection provider for this instance</summary>
      private void SetProvider(ConnectionProvider provider, CacheKey cacheKey)
      {
         m_CacheKey = cacheKey;
         m_Provider = provider;
         // PostInit runs with both the key and the provider already assigned.
         PostInit();
      }
      #endregion Factory



      /// <summary>Override to implement customizations to connection provider</summary>
      protected virtual void PostInit()
      {
         if (m_Provider !=null)
         {
            ConnectionProvider.AdjustmentHandler hdlr = CustomDecryptionImplementation;
            if (hdlr!=null)
               m_Provider.AdjustValues(null, hdlr);
         }
      }

      /// <summary>Use this setting to set the decryption implementation handler prior to connecting to a database or in PostInit override</summary>
      protected virtual ConnectionProvider.AdjustmentHandler CustomDecryptionImplementation {get{return null;}}

      /// <summary>Impl specific test that validates that connection setup is successful</summary>
      protected abstract void _TestConnection();

      /// <summary>Used by Implementer to allow for a transactional test</summary>
      /// <returns>True if connected properly; false if connection has issues</returns>
      public bool TestConnection()
      {
         try
         {
            // Any exception means failure. The details are discarded.
            _TestConnection();
            return true;
         }
         catch (Exception)
         {
            return false;
         }
      }


      /// <summary>Override to prep data encryption objects for handling recognized encrypted values</summary>
      protected virtual void CacheDataEncryptionImplementation()
      {}

      /// <summary>Override to return false to skip the test that normally occurs when a DataAccessObject is constructed - used by DAOs that have non-standard connection initialization behaviors</summary>
      protected virtual bool TestConnectionOnInit {get{return true;}}

      /// <summary>Unloads a DAO connection from the static collection of DAOs</summary>
      public void UnloadConnection()
      {
         UnloadObject(m_CacheKey);
      }

      /// <summary>Provides a 'unique' identifier for the underlying connection provider</summary>
      public string Code {get{return m_Provider.ConnectionCode;}}

      /// <summary>Provides the underlying connection's connection string</summary>
      public string ConnectionString {get{return m_Provider.ConnectionString;}}

      protected ConnectionProvider m_Provider;


      private bool _isDisposing=false;
      /// <summary>Release all finalizable resources</summary>
      public virtual void Dispose()
      {
         // This guard stops re-entry while disposing is in progress. It is reset at the end, so a
         // second Dispose call runs again, but by then the provider is already null.
         if (_isDisposing)
            return;
         _isDisposing = true;
         // Disposing also removes this instance from the shared cache, so later lookups build a
         // new one.
         if (m_CacheKey!=null)
            UnloadConnection();

         if (m_Provider!=null)
         {
            m_Provider.Dispose();
            m_Provider = null;
         }
         _isDisposing = false;
         GC.SuppressFinalize(this);
      }

      /// <summary>Reads a resource as text and returns it to the caller</summary>
      /// <param name="queryPath">A relative path (from the assembly underwhich the DAO is resident</param>
      public virtual string LoadFromResource(string queryPath)
      {

         return ResourceStream.ReadResource(GetType(), queryPath);
      }

      /// <summary>Key identifying a cached DataAccessObject instance</summary>
      internal class CacheKey:IEquatable<CacheKey>
      {
         public string FullName{get;set;}
         public object RoutingCode{get;set;}
         public bool Equals(CacheKey other)
         {
            // Equality assumes other is non-null. Routing codes are compared with their own
            // Equals, which for normalized keys is string equality.
            if (FullName!=other.FullName) return false;
            if (RoutingCode==null && other.RoutingCode==null) return true;
            if (RoutingCode!=null && other.RoutingCode==null) return false;
            if (RoutingCode==null && other.RoutingCode!=null) return false;
            if (!RoutingCode.Equals(other.RoutingCode))
               return false;
            return true;
         }

         /// <summary>Combines the hash codes of the type name and the routing code</summary>
         public override int GetHashCode()
         {
            if (RoutingCode == null)
               return FullName.GetHashCode();
            // Equal keys produce equal hashes, because both parts come from the same fields that
            // Equals compares.
            return FullName.GetHashCode() ^ RoutingCode.GetHashCode();
         }
      }

      /// <summary>Used by dynamic router</summary>
      public class DataAccessRouter
      {
         private Type m_DataAccessObjectType;
         internal DataAccessRouter(Type tp)
         {
            m_DataAccessObjectType = tp;
         }

         /// <summary>Provides the 'router' - the instance of the DAO with the specific routing code</summary>
         /// <param name="routingCode">An appropriate routing code object supported by the managing connection factory</param>
         /// <returns>An instance of the DAO that will provide connection behaviors with respect to the routing code</returns>
         public DataAccessObject this[object routingCode] {get{return ResolveViaFactory(m_DataAccessObjectType, routingCode);}}
      }

      /// <summary>Provides a generic version of Dynamic Routing</summary>
      /// <typeparam name="T">Any specific DAO class</typeparam>
      public class GenericDataAccessRouter<T>:DataAccessRouter where T:DataAccessObject
      {
         /// <summary>Ctor</summary>
         public GenericDataAccessRouter():base(typeof(T))
         {}
         /// <summary>Provides the instance of the specific DAO routed by the provided RoutingCode</summary>
         /// <param name="routingCode">An appropriate routing code object supported by the underlying factory object</param>
         /// <returns>T instance</returns>
         public new T this[object routingCode] {get{return (T)base[routingCode];}}
      }


      /// <summary>Bundles query text and query infrastructure</summary>
      public class Query
      {
         /// <summary>Ctor</summary>
         public Query()
         {}

         /// <summary>Indictor attribute for parameter properties in DataMapping classes</summary>
         public class ParamAttribute:TextAttribute
         {
            /// <summary>Ctor - uses property name as default name</summary>
            public ParamAttribute()
            {}

            /// <summary>Ctor</summary>
            /// <param name="text">The name of the parameter; may include qualification like "@"</param>
            public ParamAttribute(string text):base(text)
            {}
         }

         /// <summary>Indictor attribute for parameter properties in DataMapping classes</summary>
         public class IntNullParamAttribute:IntAttribute
         {
            /// <summary>Ctor</summary>
            /// <param name="value">An integer value to be treated as null (Will be passed to query as DBNull.Value)</param>
            public IntNullParamAttribute(int value):base(value)
            {}
         }

         /// <summary>
         /// int.MinValue is passed as the value that is treated as null.
         /// </summary>
         public class IntParamAttribute:IntNullParamAttribute
         {
            public IntParamAttribute():base(int.MinValue)
            {}
         }

         /// <summary>Marks a boolean parameter to indicate empty string should not be written as null</summary>
         public class BlankAsNull:BooleanAttribute
         {
            /// <summary>Default value for BlankAsNull markers</summary>
            public const bool Default = true;
            /// <summary>Ctor - sets default to BlankAsNull.Default</summary>
            public BlankAsNull():base(BlankAsNull.Default)
            {}
            /// <summary>Ctor</summary>
            /// <param name="b">Assign if attribute is honoured by implementing parameterizer</param>
            public BlankAsNull(bool b):base(b)
            {}
         }
      }


   }
}
