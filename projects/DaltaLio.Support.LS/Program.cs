using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading;
using EVRIVIK.Instrumentation;

namespace DaltaLio.Support.LS
{
    /// <summary>
    /// Hosts the one LicenseService instance for a product, with IContext and IActivation on the
    /// pipes that LSInterface names for it.
    /// </summary>
    public class LicenseServiceHost : ServiceHostControllerImpl
    {
        public static string Product;

        protected override void _AddServices(List<ServiceHost> services)
        {
            ServiceHost host = new ServiceHost(new LicenseService());
            host.AddServiceEndpoint(typeof(IContext), new NetNamedPipeBinding(), LSInterface.PipeName(Product, "Context"));
            host.AddServiceEndpoint(typeof(IActivation), new NetNamedPipeBinding(), LSInterface.PipeName(Product, "Activation"));
            services.Add(host);
        }
    }

    /// <summary>
    /// The licence service's host program: DaltaLio.Support.LS.exe product. It serves until the
    /// product's "Stop" event (LSInterface.EventName) is set or the process is ended.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("Usage: DaltaLio.Support.LS.exe <product>");
                return 2;
            }
            Instrumentation.Begin();
            LicenseServiceHost.Product = args[0];
            using (var stop = new EventWaitHandle(false, EventResetMode.ManualReset, LSInterface.EventName(args[0], "Stop")))
            using (LicenseServiceHost controller = ServiceHostController<LicenseServiceHost>.Instance)
            {
                controller.Start();
                Console.WriteLine("Licence service for {0} on {1}", args[0], LSInterface.PipeName(args[0], "Context"));
                stop.WaitOne();
            }
            Instrumentation.Finish();
            return 0;
        }
    }
}
