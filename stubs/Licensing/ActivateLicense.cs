// Stand-in for the licence-server client (SOLO), written from the call in 024 LicenseService.cs.
// It ALWAYS refuses: every activation fails with an error code and hands out no registration codes.
namespace ConSoft.SOLOServer.Components.ClientServices
{
    public class ActivateLicense
    {
        // The request is refused, whatever licence id, password or product it names.
        public const int ActivationRefused = 5000;

        public ActivateLicense(int licenseID, string password, int productID, int session, int computerID, int option, bool useProxy)
        {
            ResultCode = ActivationRefused;
        }

        public int ResultCode { get; private set; }
        public int RegCode1 { get; private set; }
        public int RegCode2 { get; private set; }
    }
}
