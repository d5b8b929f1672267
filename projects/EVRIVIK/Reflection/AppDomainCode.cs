using System;
using System.Reflection;
using System.IO;

namespace EVRIVIK.Reflection
{
    /// <summary>
    ///     A proxy class for launching an application domain winthin an exe.
    ///     The stub exe simply loads the DLL and creates a instance of this derived class.
    ///     Then it simply calls the Run method and passes into it the name of the class to
    ///     load within the whole domain. The class has a Start method
    ///     and you have full control of the domain - which you need
    /// </summary>
    public abstract class AppDomainCode
    {
        /// <summary>
        ///     Implement this method to perform the app domain work.
        /// </summary>
        /// <param name="objectToFill"></param>
        protected abstract void MainThread(CrossDomainState objectToFill);

        /// <summary>
        ///     The real start for the application domain - this will catch any exceptions
        ///     and prevent the app domain from collapsing... It is expected that all
        ///     exceptions within the MainThread will be taken care of there, but what
        ///     of those we missed - this is our last chance.
        /// </summary>
        /// <param name="objectToFill"></param>
        internal void Start(CrossDomainState objectToFill)
        {
            // Any exception from MainThread goes to OnUnhandledException and is not rethrown, so
            // Run returns normally.
            try
            {
                MainThread(objectToFill);
            }
            catch(Exception exc)
            {
                OnUnhandledException(exc);
            }
        }

        /// <summary>
        /// Called inside the created domain when that domain unloads.
        /// </summary>
        public virtual void OnStop()
        {
        }

        /// <summary>
        ///     Override to get the exception object for any exception that happens outside of
        ///     the core code already protected there
        /// </summary>
        /// <param name="ex"></param>
        protected virtual void OnUnhandledException(Exception ex)
        {
        }


        /// <summary>
        /// T is constructed inside the new domain through its parameterless constructor. The call
        /// blocks until MainThread returns.
        /// </summary>
        public static void Run<T>(CrossDomainState objectToFill = null) where T : AppDomainCode, new()
        {
            Expander<T>.Run(objectToFill);
        }

        public static void Run<T>(string domainName, CrossDomainState objectToFill = null) where T : AppDomainCode, new()
        {
            Expander<T>.Run(domainName, objectToFill);
        }

        /// <summary>
        /// Derived from MarshalByRefObject, so the new domain works on the caller's own object
        /// through a proxy. What MainThread fills in is visible to the caller once Run returns.
        /// </summary>
        public abstract class CrossDomainState : MarshalByRefObject
        {
            protected CrossDomainState()
            {
            }
        }

        public class BaseRequest : CrossDomainState
        {
        }

        public class BaseResult : CrossDomainState
        {
        }


        public abstract class CrossDomainStateInOut<TReq, TRes> : CrossDomainState
            where TReq : BaseRequest, new()
            where TRes : BaseResult, new()
        {
            /// <summary>
            /// Req and Res are created up front and are never null.
            /// </summary>
            public CrossDomainStateInOut()
            {
                Req = new TReq();
                Res = new TRes();
            }

            public TReq Req { get; private set; }
            public TRes Res { get; private set; }
        }

        public abstract class CrossDomainStateIn<TReq> : CrossDomainStateInOut<TReq, BaseResult>
            where TReq : BaseRequest, new()
        {
        }

        public abstract class CrossDomainStateOut<TRes> : CrossDomainStateInOut<BaseRequest, TRes>
            where TRes : BaseResult, new()
        {
        }

        internal class Expander<T>  where T : AppDomainCode, new()
        {
            /// <summary>
            ///  Run an app domain with a unique ID that represents the GUID
            /// </summary>
            /// <param name="objectToFill"></param>
            internal static void Run(CrossDomainState objectToFill = null)
            {
                // A fresh GUID name for each call, so repeated runs never share a domain name.
                Run(Guid.NewGuid().ToString(), objectToFill);
            }

            /// <summary>
            ///     Run an app domain by name
            /// </summary>
            /// <param name="domainName"></param>
            /// <param name="objectToFill">Provide any additional cross domain data that you may want in your code</param>
            internal static void Run(string domainName, CrossDomainState objectToFill = null)
            {
                // setup the app domain attributes

                var domainSetup = new AppDomainSetup();

                // the new app domain is based in the folder of this assembly
                var path = new Uri(typeof(DomainProxy).Assembly.CodeBase).LocalPath;
                // The new domain probes assemblies from the folder holding this assembly.
                domainSetup.ApplicationBase = Path.GetDirectoryName(path);


                // create an app domain
                var evidence = AppDomain.CurrentDomain.Evidence;

                // Use the evidence of the current domain when creating the 
                // appDomain instance into which to load assemblies.
                AppDomain currentDomain = AppDomain.CreateDomain(domainName, evidence, domainSetup);

                // Determine the full type name for our proxy class
                string domainProxyType = typeof(DomainProxy).FullName;

                // Determine the name of the assembly into which to load our proxy class. 
                var assemblyName = typeof(DomainProxy).Assembly.FullName;

                try
                {
                    // Create the proxy object in our secondary app domain 
                    DomainProxy proxy = (DomainProxy)currentDomain.CreateInstanceAndUnwrap(assemblyName, domainProxyType);

                    // the proxy creates the code class inside the new app domain and runs it
                    proxy.Launch(objectToFill);
                }
                finally
                {
                    AppDomain.Unload(currentDomain);
                }
            }

            private class DomainProxy : MarshalByRefObject
            {
                private T m_domainHook;

                public void Launch(CrossDomainState objectToFill)
                {
                    // This runs inside the new domain, because the proxy was created there, so T
                    // lives in that domain too.
                    m_domainHook = new T();

                    // bind the unload so we can clean up - just in case - of course the host domain can be taken down forcefully and
                    // then we are looking at a C# brute-force unload - whether we like it or not!
                    AppDomain.CurrentDomain.DomainUnload += OnDomainUnload;
                    m_domainHook.Start(objectToFill);
                }

                private void OnDomainUnload(object sender, EventArgs e)
                {
                    m_domainHook.OnStop();
                    // Detaches after OnStop so the handler runs at most once.
                    AppDomain.CurrentDomain.DomainUnload -= OnDomainUnload;
                }
            }
        }
    }

    public abstract class AppDomainCode<T>  : AppDomainCode where T : AppDomainCode, new()
    {
        public static void Run(CrossDomainState objectToFill = null)
        {
            Expander<T>.Run(objectToFill);
        }

        public static void Run(string domainName, CrossDomainState objectToFill = null)
        {
            Expander<T>.Run(domainName, objectToFill);
        }
    }


}
