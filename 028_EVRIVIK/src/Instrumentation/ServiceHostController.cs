using System;
using System.Collections.Generic;
using System.ServiceModel;
using EVRIVIK.Logging;

namespace EVRIVIK.Instrumentation
{
	/// <summary>
	/// This class is a singleton container of the template Impl type passed
	/// to it.
	/// </summary>
	/// <typeparam name="Impl"></typeparam>
	public class ServiceHostController< Impl > where Impl : new()
	{
		private static Impl s_Impl;

		/// <summary>
		/// The static constructor builds exactly one Impl per closed generic type, before Instance
		/// is first read.
		/// </summary>
		static ServiceHostController()
		{
			s_Impl = new Impl();
		}

		public static Impl Instance
		{
			get
			{
				return s_Impl;
			}    
		}
	}

	/// <summary>
	/// Base class for hosting a set of WCF services; derived classes supply
	/// the service hosts through _AddServices.
	/// </summary>
	public abstract class ServiceHostControllerImpl : IDisposable
	{
		private List<ServiceHost> m_Services = new List<ServiceHost>();

		/// <summary>
		/// Adds the service hosts to be opened by Start.
		/// </summary>
		/// <param name="services"></param>
        protected abstract void _AddServices(List<ServiceHost> services);

		/// <summary>
		/// The main external interface to start up the class instance.
		/// </summary>
		public void Start()
		{
			// Close any running services first, so we will have
			// no duplicates.
			Stop();
			
            try
            {
                LoggingChannel diagnostics = Diagnostics;
                if (null != diagnostics)
                {
                    diagnostics.Write(LoggingLevel.INFORMATION, LoggingCategory,
                        "Starting WCF Services");
                }
                // The subclass appends to the live list; Stop has just cleared it, so only hosts
                // added here are opened. A host added again without being recreated will fail to
                // reopen once closed.
                _AddServices(m_Services);
                if (m_Services != null && m_Services.Count > 0)
                {
                    foreach (ServiceHost service in m_Services)
                    {
                        // An exception here skips the remaining hosts, but hosts already opened
                        // stay in the list, so the next Stop or Start still closes them.
                        service.Open();
                    }
                }
            }
            catch (Exception e)
            {
                ExceptionInstrumentation.Trace(e);
            }

 		}

        /// <summary>
        /// provided by the impl class to maintain consistent handles onto the
        /// channel being used.
        /// </summary>
        protected virtual LoggingChannel Diagnostics
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// The logging category used when writing to the diagnostics channel.
        /// </summary>
        protected virtual string LoggingCategory
        {
            get
            {
                return "";
            }
        }
		/// <summary>
		/// Closes all service hosts and clears the list of services.
		/// </summary>
		public void Stop( )
		{
			// Nothing was opened, or Dispose has already nulled the list, so there is nothing to
			// close and nothing is logged.
			if (m_Services == null || m_Services.Count == 0)
			{
				return;
			}
			
            try
            {
                LoggingChannel diagnostics = Diagnostics;
                if (null != diagnostics)
                {
                    diagnostics.Write(LoggingLevel.INFORMATION, LoggingCategory,
                        "Stopping WCF Services");
                }
                foreach (ServiceHost service in m_Services)
                {
                    // try close down all the service hosts.
                    try
                    {
                        // Each close is guarded on its own so one failing host does not leave the
                        // rest open; the host's name goes into the trace.
                        service.Close();
                    }
                    catch (Exception e)
                    {
                        ExceptionInstrumentation.Trace(e, service.Description.Name);
                    }
                }
				// Bring us back to square one.
				m_Services.Clear();
			}
			catch ( Exception e )
			{
				ExceptionInstrumentation.Trace( e );
			}
		}

		#region IDisposable Members

		public void Dispose()
		{
			Stop();
			// Stop returns early on an empty list, so the null check is what keeps a second
			// Dispose from failing.
			if (this.m_Services != null)
			{
				this.m_Services.Clear();
				this.m_Services = null;
			}
		}

		#endregion
	}
}
