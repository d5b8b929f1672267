using System;

namespace DaltaLio
{
    /// <summary>
    /// Starts the program for the ACT! product, whose writer is the default destination.
    /// Without arguments the wizard opens; "DaltaLio.exe profile [row logging level]" runs the
    /// profile unattended.
    /// </summary>
    public static class Launcher
    {
        public const string Product = "ACT";
        public const string DefaultWriter = "DaltaLio.DL.ACT.ACTWriterDataAccessProvider";
        // Seed of the licence file's trigger codes (024 LicenseService sets LFile.TCSeed from it).
        public const int LicenceSeed = 1;

        [STAThread]
        public static void Main(string[] arguments)
        {
            DaltaLio.UI.Program._Main(Product, DefaultWriter, LicenceSeed, arguments);
        }
    }
}
