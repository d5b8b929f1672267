using System;
using System.Collections.Specialized;
using System.Collections.Generic;
using EVRIVIK.Configuration;
using EVRIVIK.Instrumentation;
using EVRIVIK.Common;

namespace EVRIVIK.DataAccess
{
   /// <summary>A generic variant of DataAccessObject</summary>
   /// <typeparam name="TDAOBase">The class type of the derived DataAccessObject</typeparam>
   /// <typeparam name="TConnectionProvider">The class type of the derived ConnectionProvider</typeparam>
   /// <typeparam name="TConnectionAssistant">A class describing a ConnectionAssistant</typeparam>
   /// <typeparam name="TDbConnection">The class type describing a specific Connection object</typeparam>
   /// <typeparam name="TDbTransaction">The class type describing a specific Transaction object</typeparam>
   /// <typeparam name="TDbCommand">The class type describing a specific Command object</typeparam>
   public abstract class DataAccessObject<TDAOBase, TConnectionProvider, TConnectionAssistant, TDbConnection, TDbTransaction, TDbCommand>:DataAccessObject
      where TDAOBase:DataAccessObject<TDAOBase, TConnectionProvider, TConnectionAssistant, TDbConnection, TDbTransaction, TDbCommand>
      where TDbConnection:System.Data.Common.DbConnection
      where TDbTransaction:System.Data.Common.DbTransaction
      where TDbCommand:System.Data.Common.DbCommand
      where TConnectionAssistant:ConnectionAssistant<TConnectionProvider, TConnectionAssistant, TDbConnection, TDbTransaction, TDbCommand>
      where TConnectionProvider:ConnectionProvider<TConnectionProvider, TConnectionAssistant, TDbConnection, TDbTransaction, TDbCommand>
   {
      #region Factory
      /// <summary>A ConnectionProviderFactory for database connvection objects</summary>
      public class DefaultConnectionProviderFactory:DataAccessObject.IConnectionProviderFactory
      {
         /// <summary>Produces a connection provider instance based on passed object information</summary>
         /// <param name="tpDataAccessImpl">The type of the DataAccessObject</param>
         /// <param name="connectionSource">Optional connection information</param>
         /// <returns>Instance of ConnectionProvider or null if none can be resolved</returns>
         public virtual ConnectionProvider Resolve(Type tpDataAccessImpl, object connectionSource=null)
         {
            // Delegates to the static DefaultResolve of this generic base, so derived DAO families
            // share one resolution path.
            return DataAccessObject<TDAOBase, TConnectionProvider, TConnectionAssistant, TDbConnection, TDbTransaction, TDbCommand>.DefaultResolve(tpDataAccessImpl, connectionSource);
         }
      }

         /// <summary>Static method provides default behavior for resolving connecting objects from other objects</summary>
      internal static TConnectionProvider DefaultResolve(Type tpDataAccessImpl, object connectionSource=null)
      {
         // This branch checks for TConnectionProvider and casts to TConnectionProvider.
         if (connectionSource != null && connectionSource is TConnectionProvider)
            return _ConstructProvider(connectionSource as TConnectionProvider);
         if (connectionSource != null && connectionSource is ConfigurationNode)
            return _ConstructProvider(connectionSource as ConfigurationNode);
         if (connectionSource != null && connectionSource is NameValueCollection)
            return _ConstructProvider(connectionSource as NameValueCollection);
         if (connectionSource != null && connectionSource is Dictionary<string,string>)
            return _ConstructProvider(connectionSource as Dictionary<string,string>);

         // Another DAO's provider is reused to build a new provider.
         if (connectionSource != null && connectionSource is SqlDataAccessObject)
            return _ConstructProvider((connectionSource as SqlDataAccessObject).Provider);

         if (connectionSource != null && connectionSource is Type)
         {
            var attribute = (connectionSource as Type).GetAttribute<ConfigurationNodeNameAttribute>();
            // A type without ConfigurationNodeNameAttribute yields the default (null), and the
            // caller turns that into an exception.
            if (attribute==null)
               return default(TConnectionProvider);
            attribute = attribute.GetEffectiveAttribute();
            // A null effective attribute, caused by a broken or cyclic link, would fail here.
            return ResolveConnectionStringReference(tpDataAccessImpl, attribute.RoutingCode);
         }

         // A null source still resolves from the DAO type's own attribute or name through
         // DefaultConnectionInfoObject.
         if (connectionSource==null || connectionSource is string)
            return ResolveConnectionStringReference(tpDataAccessImpl, connectionSource);
 
         return default(TConnectionProvider);
      }

      /// <summary>Static method used to resolve connection strings and configurations</summary>
      /// <param name="tpDataAccessImpl">The class type implementing DataAccessObject</param>
      /// <param name="connectionStringRef">A connection string of a connection object</param>
      /// <param name="inCfgFile">An optional relative or fully qualified path to a configuration file</param>
      internal static TConnectionProvider ResolveConnectionStringReference(Type tpDataAccessImpl, object connectionStringRef, object inCfgFile=null)
      {
         var s = DataAccessObject.DefaultConnectionInfoObject(tpDataAccessImpl, connectionStringRef, inCfgFile);

         if (s!=null)
         {
            if (s is string)
               return ConnectionProvider<TConnectionProvider, TConnectionAssistant, TDbConnection, TDbTransaction, TDbCommand>.FromConfiguration(s.ToString());
            return _ConstructProvider(s as ConfigurationNode);
         }
         // When configuration finds nothing, the reference itself is treated as a literal
         // connection string.
         if (connectionStringRef!=null)
            return _ConstructProvider(connectionStringRef.ToString());


         return default(TConnectionProvider);
      }

      #endregion Factory


      /// <summary>The generic provider instance</summary>
      protected TConnectionProvider Provider
      {get{return (TConnectionProvider)m_Provider;}}

      /// <summary>Produces a provider instance using supplied object</summary>
      protected static TConnectionProvider _ConstructProvider(object obj)
      {
         return ConnectionProvider<TConnectionProvider, TConnectionAssistant, TDbConnection, TDbTransaction, TDbCommand>._ConstructProvider(obj);
      }

      /// <summary>
      /// The returned instance is cached only when cacheCode is non-null.
      /// </summary>
      private static TDAOBase _Connect(Type tp, TConnectionProvider prov, object cacheCode=null)
      {
         return (TDAOBase)DataAccessObject.BuildOnDemand(tp, prov, cacheCode);
      }


      /// <summary>Extends Connect by providing a reconnection mechanism</summary>
      /// <param name="tp">Type of class that descends from DataAccessObject<></param>
      /// <param name="cacheCode">Object to hash and lookup instance</param>
      protected internal static TDAOBase Reconnect(Type tp, object cacheCode)
      {
         // Only the cache is checked. When no instance exists, the result is null and nothing is
         // connected.
         var dao = DataAccessObject.Get(tp, cacheCode);
         if (dao==null)
            return default(TDAOBase);
         return (TDAOBase)dao;
      }

      /// <summary>Can be used to release the connection pool</summary>
      public void ClearPool()
      {
         Provider.ClearPool();
      }

      /// <summary>Static method to establish a connection object bases on a connection string</summary>
      protected internal static TDAOBase Connect(Type tp, string connectionString, object cacheCode=null)
      {
         return _Connect(tp, _ConstructProvider(connectionString), cacheCode);
      }

      /// <summary>Static method to establish a connection object bases on a configuration node contining a connection string</summary>
      protected internal static TDAOBase Connect(Type tp, ConfigurationNode cfg, object cacheCode=null)
      {
         return _Connect(tp, _ConstructProvider(cfg), cacheCode);
      }

      /// <summary>Static method to establish a connection object bases on a configuration node contining a connection string</summary>
      protected internal static TDAOBase Connect(Type tp, NameValueCollection nvc, object cacheCode=null)
      {
         return _Connect(tp, _ConstructProvider(nvc), cacheCode);
      }

      /// <summary>Static method to establish a connection object bases on a configuration node contining a connection string</summary>
      protected internal static TDAOBase Connect(Type tp, Dictionary<string,string> props, object cacheCode=null)
      {
         return _Connect(tp, _ConstructProvider(props), cacheCode);
      }

      /// <summary>Static method to establish a connection object bases on a database connection provider</summary>
      protected internal static TDAOBase Connect(Type tp, TConnectionProvider prov, object cacheCode=null)
      {
         return _Connect(tp, _ConstructProvider(prov), cacheCode);
      }

      /// <summary>Associates another implementation with existing connection</summary>
      /// <param name="tpFacade">Type implementing a DataAccessObject subclass</param>
      /// <returns>Instance providing access via new implementation</returns>
      protected TDAOBase ConnectToFacade(Type tpFacade)
      {
         // The facade shares this instance's provider and routing code. When this instance has no
         // routing code, its hash code keys the facade instead, so each source instance gets its
         // own cached facade.
         return Connect(tpFacade, Provider, m_CacheKey?.RoutingCode ?? GetHashCode());
      }

      /// <summary>Associates another implementation with existing connection</summary>
      protected TFacade ConnectToFacade<TFacade>() where TFacade:TDAOBase
      {
         return (TFacade)ConnectToFacade(typeof(TFacade));
      }


      /// <summary>Associates another implementation with existing connection</summary>
      /// <param name="sourceFacade">Instance providing access via original implementation</param>
      /// <param name="tpMe">Type implementing a new DataAccessObject subclass</param>
      protected static TDAOBase ConnectFromFacade(TDAOBase sourceFacade, Type tpMe)
      {
         return sourceFacade.ConnectToFacade(tpMe);
      }


      /// <summary>Establishes a new connection assistant object for standard SELECT statements and DataMapping</summary>
      protected virtual TConnectionAssistant ConnectForReading(bool bUseTransaction=false)
      {
         return _Connect(bUseTransaction, false);
      }

      /// <summary>Establishes a new connection assistant object for UPDATE, INSERT and related operations</summary>
      protected virtual TConnectionAssistant ConnectForWriting(bool bUseTransaction=true)
      {
         // Both reading and writing open through the same path, and only the transaction default
         // differs.
         return _Connect(bUseTransaction, false);
      }


      /// <summary>Establishes a new connection assistant object using a specific isolation level</summary>
      protected virtual TConnectionAssistant ConnectWithIsolation(System.Data.IsolationLevel level)
      {
         return _Connect(level, false);
      }

      /// <summary>Establishes a new connection assistant object for standard SELECT statements and DataMapping</summary>
      protected virtual TConnectionAssistant ResilientConnectForReading(bool bUseTransaction=false)
      {
         return _Connect(bUseTransaction, true);
      }


      /// <summary>Establishes a new connection assistant object for UPDATE, INSERT and related operations</summary>
      protected virtual TConnectionAssistant ResilientConnectForWriting(bool bUseTransaciton=true)
      {
         return _Connect(bUseTransaciton, true);
      }

      /// <summary>Establishes a new connection assistant object using a specific isolation level</summary>
      protected virtual TConnectionAssistant ResilientConnectWithIsolation(System.Data.IsolationLevel level)
      {
         return _Connect(level, true);
      }


      /// <summary>Establishes a new connection assistant object</summary>
      protected virtual TConnectionAssistant _Connect(bool bUseTransaction, bool bResilient)
      {
         if (bResilient)
            return Provider.ResilientConnect(bUseTransaction);
         return Provider.Connect(bUseTransaction);
      }

      /// <summary>Establishes a new connection assistant object using a specific isolation level</summary>
      protected virtual TConnectionAssistant _Connect(System.Data.IsolationLevel level, bool bResilient)
      {
         if (bResilient)
            return Provider.ResilientConnect(level);
         return Provider.Connect(level);
      }

      protected override void _TestConnection()
      {
         // The test only opens and closes a resilient reading connection. Any exception from that
         // makes TestConnection return false.
         using (var cx = ResilientConnectForReading()){}
      }
   }
}
