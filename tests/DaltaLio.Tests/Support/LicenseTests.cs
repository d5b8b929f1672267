using System;
using System.Diagnostics;
using System.IO;
using DaltaLio.Support;
using DaltaLio.Support.LS;
using Xunit;

namespace DaltaLio.Tests.Support
{
    public class LicenseTests : IDisposable
    {
        private readonly string m_Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose()
        {
            Directory.Delete(m_Folder, true);
        }

        /// <summary>
        /// The start as the program makes it: the host program (DaltaLio.Support.LS.exe, as the README
        /// starts it) serves the licence service for the product, and OpenLicense asks it. On the
        /// refusing stand-ins (and under Mono, whose pipe channel fails) no licence holds, and issues
        /// says why. The host runs in its own process: in the runner's AppDomain Mono's pipe listener
        /// keeps threads waiting for a connection after Stop, and unloading the domain over them can
        /// abort the runtime.
        /// </summary>
        [Fact]
        public void OpenLicense_ServiceOnStandIns_RefusesWithReason()
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DaltaLio.Support.LS.exe");
            bool mono = Type.GetType("Mono.Runtime") != null;
            var start = new ProcessStartInfo(mono ? "mono" : exe, mono ? "\"" + exe + "\" ACT" : "ACT") { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process host = Process.Start(start))
            {
                try
                {
                    Assert.StartsWith("Licence service for ACT", host.StandardOutput.ReadLine());
                    string issues;
                    Assert.False(License.OpenLicense("ACT", "", 0, out issues));
                    Assert.NotEmpty(issues);
                    Assert.Equal(LicenseMode.Unlicensed, License.Current.Mode);
                }
                finally
                {
                    host.Kill();
                    host.WaitForExit();
                }
            }
        }

        [Fact]
        public void Connect_NoLicenseFile_Fails()
        {
            ConnectReturn result = new LicenseService().Connect(new LicenseInfo { ProductID = "ACT" }, m_Folder);

            Assert.False(result.Success);
            Assert.Equal("License file is not found", result.ErrorMessage);
        }

        /// <summary>
        /// A .LIC file under the OEM name is copied to the .LF name and opened; the stand-in library
        /// opens no file, so the licence counts as corrupted.
        /// </summary>
        [Fact]
        public void Connect_LicFile_IsCopiedAndRefused()
        {
            File.WriteAllText(Path.Combine(m_Folder, "OM.ACT.OEM.LIC"), "licence");

            ConnectReturn result = new LicenseService().Connect(new LicenseInfo { ProductID = "ACT" }, m_Folder);

            Assert.True(File.Exists(Path.Combine(m_Folder, "OM.ACT.OEM.LF")));
            Assert.False(result.Success);
            Assert.Equal("License file is corrupted.", result.ErrorMessage);
        }

        [Theory]
        [InlineData(LicenseMode.Trial, false, true)]
        [InlineData(LicenseMode.Evaluation, false, true)]
        [InlineData(LicenseMode.Pro, true, true)]
        [InlineData(LicenseMode.Pro, false, false)]
        public void LicenseNotice_ShowsExpiryForTrialEvaluationAndSubscription(LicenseMode mode, bool subscription, bool showsExpiry)
        {
            DateTime expiration = new DateTime(2030, 1, 31);
            LicenseInfo info = new LicenseInfo { Mode = mode, SubscriptionMode = subscription, Expiration = expiration };

            string expected = mode.ToString() + (showsExpiry ? string.Format(" (expires on {0})", expiration.ToShortDateString()) : "");
            Assert.Equal(expected, info.LicenseNotice);
        }

        [Theory]
        [InlineData(LicenseMode.Evaluation, "1234", "1234 pwd")]
        [InlineData(LicenseMode.Trial, "1234", "")]
        [InlineData(LicenseMode.Unlicensed, "1234", "")]
        [InlineData(LicenseMode.Pro, "0", "")]
        [InlineData(LicenseMode.Pro, "", "")]
        public void RegistrationNotice_ShowsIdOnlyForRegisteredModes(LicenseMode mode, string id, string expected)
        {
            LicenseInfo info = new LicenseInfo { Mode = mode, LicenseID = id, LicensePassword = "pwd" };

            Assert.Equal(expected, info.RegistrationNotice);
        }

        [Theory]
        [InlineData(LicenseMode.Trial, true)]
        [InlineData(LicenseMode.Evaluation, true)]
        [InlineData(LicenseMode.Pro, false)]
        public void EvaluationMode_OnlyTrialAndEvaluation(LicenseMode mode, bool expected)
        {
            Assert.Equal(expected, new LicenseInfo { Mode = mode }.EvaluationMode);
        }
    }
}
