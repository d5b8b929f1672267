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

        public CrmServerFixture()
        {
            // The port is the one that the AE base URL setting names (app.config), so that AE finds it too.
            // Read as 018 reads it: Mono empties ConfigurationManager.AppSettings here once HttpUtility has run.
            int port = new Uri(ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).AppSettings.Settings[AEBaseURLKey].Value).Port;
            Url = "http://127.0.0.1:" + port;

            var started = new ManualResetEventSlim();
            m_Server = new Process
            {
                StartInfo = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CrmServer.exe") + "\" " + port)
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
