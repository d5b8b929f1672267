using System;
using System.Collections.Generic;
using System.ServiceModel;

using EVRIVIK.Logging;

namespace EVRIVIK.Instrumentation
{
    /// <summary>
    /// Provides common machinery to help WinService stop a start WCF services
    /// </summary>
    public class ServiceHostController<Impl>
        where Impl: ServiceHostControllerImpl, new()

    {
        /// <summary>
        /// Implementation of the singleton
        /// </summary>
        static Impl s_Impl;

        /// <summary>
        /// Creates the singleton instance of the ServiceHostController
        /// </summary>
        static ServiceHostController()
        {
            // A static constructor runs once for each closed generic type, so every Impl type gets
            // its own single instance.
            s_Impl = new Impl();
        }

        /// <summary>
        /// Provides access to singleton instance of the ServiceHostController
        /// </summary>
        public static Impl Instance
        {
            get { return s_Impl; }
        }
    }

    /// <summary>
    /// Works with WinService and ServiceHostController to make it 
    /// easier to create and close a set of WCF services
    /// </summary>
    public abstract class ServiceHostControllerImpl : IDisposable
    {
        /// <summary>
        /// Provides implmementation specific means to add services
        /// to the collection held by the Controller
        /// </summary>
        /// <param name="services">collection of managed ServiceHost objects</param>
        protected abstract void _AddServices(List<ServiceHost> services);

        /// <summary>
        /// Collection of managed ServiceHost objects
        /// </summary>
        List<ServiceHost> m_Services = new List<ServiceHost>();

        /// <summary>
        /// Ctor
        /// </summary>
        public ServiceHostControllerImpl()
        {
        }

        /// <summary>
        /// When false, method Start catches the exceptions thrown by a ServiceHost during
        /// the Open call and does not rethrow them
        /// </summary>
        public static bool Rethrow = true;

        /// <summary>
        /// Adds the desired ServiceHost services, starts and opens them
        /// </summary>
		/// <returns>true if no exceptions are thrown in the process of staring and opening the services</returns>
        public bool Start()
        {
            //Prepare to re-open if already opened
            Stop();

            // The Stop call above empties the list first, so a repeated Start never adds or
            // reopens the same hosts twice.
            try
            {
                LoggingChannel diag = Diagnostics;
                if (diag != null) diag.Write(LoggingLevel.InformationLevel3, LoggingCategory, "Starting WCF Services", "");

                //Polymorphically add to list of services
                _AddServices(m_Services);

                //open all the services added
                if (m_Services != null && m_Services.Count > 0)
                {
                    // Hosts open in the order _AddServices added them. The first Open that throws
                    // leaves the rest unopened.
                    foreach (ServiceHost svc in m_Services)
                    {
                        svc.Open();
                    }
                }

                return true; //All is well
            }
            catch (Exception ex)
            {
                ExceptionInstrumentation.Trace(ex, ExceptionInstrumentation.TraceDetails.Full);

                // Rethrow is static on the base class, so one setting applies to every controller.
                // When it is false, the failure is only traced and Start reports it by returning
                // false.
                if (Rethrow) throw;

                // Hosts added before the failure stay in the list, including those already opened,
                // so a later Stop or Dispose still closes them.
                return false; //Starting services failed
            }
        }

        /// <summary>
        /// Retrieves the Diagnostics for trace
        /// </summary>
        protected virtual LoggingChannel Diagnostics
        {
            // Returning null turns off progress logging. Subclasses override this to enable it.
            get { return null; }
        }

        /// <summary>
        /// Retrieves the Logging category for trace
        /// </summary>
		protected virtual string LoggingCategory
        {
            get { return ""; }
        }
        /// <summary>
        /// Close all services added by Start(), remove from list;
        /// protects with try-catch
        /// </summary>
        public void Stop()
        {
            // This returns early when nothing was started, or after Dispose has set the list to
            // null.
            if (m_Services == null || m_Services.Count == 0) return;

            try
            {
                LoggingChannel diag = Diagnostics;
                if (diag != null) diag.Write(LoggingLevel.InformationLevel3, LoggingCategory, "Stopping WCF Services", "");

                foreach (ServiceHost svc in m_Services)
                {
                    try
                    {
                        svc.Close();
                    }
                    catch (Exception ex)
                    {
                        // Each Close has its own catch, so one failing host does not keep the
                        // others from closing.
                        ExceptionInstrumentation.Trace(ex, svc.Description.Name, ExceptionInstrumentation.TraceDetails.Full);
                    }

                }
                // A closed ServiceHost cannot be opened again, so the list is emptied and the next
                // Start adds fresh hosts.
                m_Services.Clear();

            }
            catch (Exception ex)
            {
                ExceptionInstrumentation.Trace(ex, ExceptionInstrumentation.TraceDetails.Full);
            }

        }

        /// <summary>
        /// IDisposable;
        /// Stops services, if still running
        /// </summary>
        public void Dispose()
        {
            Stop();

            if (m_Services != null)
            {
                m_Services.Clear();
                // Once this is null, Stop always returns early, so calling Dispose more than once
                // is harmless.
                m_Services = null;
            }

        }

    }

}
