using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace DaltaLio.Tests.Web
{
    /// <summary>
    /// Starts the stand-in CrmServer (bin/CrmServer.exe) on the loopback port that the AE base URL
    /// setting (DaltaLio.DL.AE.BaseURL in app.config) names; the Act! Web API gets its URL.
    /// </summary>
    public class CrmServerFixture : IDisposable
    {
        public const string AEBaseURLKey = "DaltaLio.DL.AE.BaseURL";
        public readonly string Url;
        private readonly Process m_Server;

        // The port is the one that the AE base URL setting names (app.config), so that AE finds it too.
        // Read as 018 reads it: Mono empties ConfigurationManager.AppSettings here once HttpUtility has run.
        public CrmServerFixture()
            : this(new Uri(ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).AppSettings.Settings[AEBaseURLKey].Value).Port)
        {
        }

        /// <summary>Starts it on the port, its access tokens lapsing after tokenSeconds (internal: xunit takes a fixture with one public constructor).</summary>
        internal CrmServerFixture(int port, int tokenSeconds = 3600)
        {
            Url = "http://127.0.0.1:" + port;

            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CrmServer.exe");
            string args = port + " " + tokenSeconds;
            bool mono = Type.GetType("Mono.Runtime") != null;
            var started = new ManualResetEventSlim();
            m_Server = new Process
            {
                StartInfo = new ProcessStartInfo(mono ? "mono" : exe, mono ? "\"" + exe + "\" " + args : args)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                }
            };
            m_Server.OutputDataReceived += (s, e) => { if (e.Data != null) started.Set(); };
            m_Server.Start();
            m_Server.BeginOutputReadLine();
            if (!started.Wait(TimeSpan.FromSeconds(30)))
                throw new TimeoutException("CrmServer did not start");
        }

        public void Dispose()
        {
            m_Server.Kill();
            m_Server.WaitForExit();
            m_Server.Dispose();
        }
    }
}
