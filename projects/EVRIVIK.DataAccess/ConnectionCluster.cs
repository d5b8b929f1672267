/*
 * Chooses a working connection from a list of interchangeable providers. Providers come either
 * from a list, where the subclass's VerifyProviderType checks each one, or from configuration
 * entries built by ConstructProvider. The Connect overloads wrap the request in a Predicate and
 * try the providers in order, returning the first assistant produced by the subclass's Connect
 * override. A busy provider is skipped, and a failing one is traced and counted as down. Rounds
 * repeat every 50 ms until one provider succeeds or all are down.
 */
using System;
using System.Collections.Generic;
using EVRIVIK.DataAccess;
using System.Threading;
using EVRIVIK.Instrumentation;
using EVRIVIK.Configuration;
using System.Data;

namespace EVRIVIK.DataAccess
{
    public class ConnectionClusterException : InstrumentedException
    {
        public ConnectionClusterException(string message) : base(message) { }
        public ConnectionClusterException(string message, Exception inner) : base(message, inner) { }
        public ConnectionClusterException(string message, string additionalDetails) : base(message, additionalDetails) { }
        public ConnectionClusterException(string message, string additionalDetails, Exception inner) : base(message, additionalDetails, inner) { }
    }

    /// <summary>
    /// Signals that a provider is busy: Connect(Predicate) catches it and moves on without counting
    /// that provider as down.
    /// </summary>
    class ClusterNodeBusyException : InstrumentedException
    {
        public ClusterNodeBusyException() : base("") { }
    }

    public abstract class ConnectionCluster
    {
        /// <summary>
        /// Carries the caller's transaction needs to the Connect override; both flags default to
        /// false and the level to Unspecified.
        /// </summary>
        protected class Predicate
        {
            public bool TransactionRequired = false;
            public bool IsolationLevelRequired = false;
            public IsolationLevel IsolationLevel = IsolationLevel.Unspecified;
        }

        #region Overrides
        protected abstract bool VerifyProviderType(ConnectionProvider provider);
        protected abstract ConnectionProvider ConstructProvider(ConfigurationNode cfgProvieder);
        protected abstract ConnectionAssistant Connect(ConnectionProvider prov, Predicate pred);
        #endregion

        private List<ConnectionProvider> m_Providers = new List<ConnectionProvider>();

        /// <summary>
        /// Throws on the first provider whose type VerifyProviderType rejects, putting both type
        /// names in the details.
        /// </summary>
        public ConnectionCluster(List<ConnectionProvider> providers)
        {
            foreach (ConnectionProvider prov in providers)
            {
                if (VerifyProviderType(prov) == false)
                    throw new ConnectionClusterException("Provider is not compatible with cluster.")
                    {
                        AdditionalDetails = String.Format("Cluster type: {0}.  Provider type: {1}.", this.GetType().FullName, prov.GetType().FullName)
                    };
                m_Providers.Add(prov);
            }
        }

        /// <summary>
        /// This is convenience constructor that allows connection clusters
        /// to be constructed via the configuration section.
        /// </summary>
        /// <param name="cfgCluster"></param>
        public ConnectionCluster(ConfigurationNode cfgCluster)
        {
            // Providers built from configuration do not go through VerifyProviderType.
            foreach (ConfigurationNode cfgProv in cfgCluster.GetList("Connections", "Connection"))
            {
                ConnectionProvider prov = ConstructProvider(cfgProv);
                prov.m_ConnectionSemaphoreTimeout = 0; // This provider use ssemaphore-less connections
                m_Providers.Add(prov);
            }
        }

        protected ConnectionAssistant Connect()
        {
            return Connect(new Predicate());
        }

        protected ConnectionAssistant Connect(bool bTransaction)
        {
            return Connect(new Predicate() { TransactionRequired = bTransaction });
        }

        protected ConnectionAssistant Connect(IsolationLevel iso)
        {
            return Connect(new Predicate() { IsolationLevelRequired = true, IsolationLevel = iso });
        }

        private ConnectionAssistant Connect(Predicate pred)
        {
            List<ConnectionProvider> lstProvidersDown;
            while (true)
            {
                // The down list is rebuilt at the start of each round, so a provider that failed
                // is tried again in the next round.
                lstProvidersDown = new List<ConnectionProvider>();
                foreach (ConnectionProvider prov in m_Providers)
                {
                    if (lstProvidersDown.Contains(prov))
                        continue;
                    try
                    {
                        return Connect(prov, pred);
                    }
                    catch (ClusterNodeBusyException)
                    {
                        continue;
                    }
                    catch (Exception e)
                    {
                        lstProvidersDown.Add(prov);
                        ExceptionInstrumentation.Trace(new InstrumentedException("Provider is down.", e)
                        {
                            AdditionalDetails = prov.ConnectionString
                        }, ExceptionInstrumentation.TraceDetails.Full);
                    }
                }
                // With no providers, the first round ends with both counts at 0, so this throws at
                // once. With providers A, B and C, where A is busy and B and C fail, only two are
                // down, so the loop sleeps and starts again from A. While any provider keeps
                // reporting busy, there is no limit on the number of rounds.
                if (lstProvidersDown.Count == m_Providers.Count)
                    throw new ConnectionClusterException("All providers are out of service.");
                Thread.Sleep(50);
            }
        }
    }
}
