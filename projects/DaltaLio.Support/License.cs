using System;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using DaltaLio.Support.LS;

[assembly: InternalsVisibleTo("DaltaLio.Tests")]

namespace DaltaLio.Support
{
    /// <summary>
    /// Client of the licence service (DaltaLio.Support.LS). OpenLicense asks the service on the
    /// pipes that LSInterface names for the product; Current keeps its answer for the program.
    /// </summary>
    public static class License
    {
        public static LicenseInfo Current { get; internal set; }

        /// <summary>
        /// Connects the service to the product's licence file, opens it and reads back the licence.
        /// True when a licence holds (any mode above Unlicensed); issues gets the service's
        /// messages, which may be set either way.
        /// </summary>
        public static bool OpenLicense(string product, string defaultWriter, int seed, out string issues)
        {
            Current = new LicenseInfo { ProductID = product, Seed = seed, Mode = LicenseMode.Unlicensed };
            var context = new ChannelFactory<IContext>(new NetNamedPipeBinding(), LSInterface.PipeName(product, "Context"));
            var activation = new ChannelFactory<IActivation>(new NetNamedPipeBinding(), LSInterface.PipeName(product, "Activation"));
            try
            {
                ConnectReturn connected = context.CreateChannel().Connect(Current, "");
                if (!connected.Success)
                {
                    issues = connected.ErrorMessage;
                    return false;
                }
                issues = activation.CreateChannel().Open().ErrorMessage;
                Current = context.CreateChannel().GetLicenseInfo();
                return Current.Mode > LicenseMode.Unlicensed;
            }
            catch (Exception ex)
            {
                Instrumentation.Exception(ex, "");
                issues = "The licence service cannot be reached: " + ex.Message;
                return false;
            }
            finally
            {
                context.Abort();
                activation.Abort();
            }
        }

        /// <summary>
        /// Writes the licence that the program runs under to the trace channel.
        /// </summary>
        public static void Diagnostics()
        {
            Instrumentation.Trace.Write("Licensing", "License", string.Format("Product {0}, licence {1} {2} ({3}), mode {4}, subscription {5}",
                Current.ProductID, Current.LicenseProductID, Current.LicenseProduct, Current.LicenseID, Current.LicenseNotice, Current.SubscriptionMode));
        }
    }
}
