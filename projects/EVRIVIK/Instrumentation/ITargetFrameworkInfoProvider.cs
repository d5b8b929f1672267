/*
 * Internal contract whose single method, Create, returns a TargetFrameworkInfo object.
 */
namespace EVRIVIK.Instrumentation {
    using System.Net.NetworkInformation;


    using EVRIVIK.Configuration;
    using EVRIVIK.Logging;
    using EVRIVIK.Logging.Output;

    internal interface ITargetFrameworkInfoProvider {
        TargetFrameworkInfo Create();
    }

}
