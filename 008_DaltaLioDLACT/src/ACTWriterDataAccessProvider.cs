/*
 * Reports what the ACT writer provider may do, granting write permission from the current
 * license's mode and product.
 */
using EVRIVIK.Common;
using DaltaLio.DL.ACT;
namespace DaltaLio.DL.ACT
{
    public class ACTWriterDataAccessProvider : ACTDataAccessProvider
    {
        protected override DataAccessProvider.Capabilities _InitCapabilities()
        {
            var lic = DaltaLio.Support.License.Instance;
            bool isWriter = lic.Mode.In(DaltaLio.Support.License.LicenseMode.ACTWriteOnly, DaltaLio.Support.License.LicenseMode.Admin);
            if (!isWriter)
            {
                // Other modes qualify by threshold, compared by enum order: ACT product licenses
                // need at least ACTRead, others at least ReadFull.
                if (lic.LicenseProductID == "ACT")
                {
                    isWriter = (lic.Mode >= DaltaLio.Support.License.LicenseMode.ACTRead);
                }
                else
                {
                    isWriter = (lic.Mode >= DaltaLio.Support.License.LicenseMode.ReadFull);
                }
            }
            // This provider never reads or spans multiple tables.
            return new DataAccessProvider.Capabilities() { IsReader = false, IsWriter = isWriter, IsMultiTable = false };
        }
    }
}
