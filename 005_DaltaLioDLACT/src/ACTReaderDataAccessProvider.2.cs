/*
 * Builds the capacities of an ACT provider that never writes or handles multiple tables, and can
 * read only under certain license modes.
 */
using DaltaLio.DL.DataAccessProvider;
using DaltaLio.Support;

namespace DaltaLio.DL.ACT
{
    public class ACTReaderDataAccessProvider : ACTDataAccessProvider
    {

        protected override Capacity _InitCapacities()
        {
            Capacity c = new DataAccessProvider.Capacity();
            // Reading needs Runtime mode or any mode whose enum value is at least FreemiumFiveK,
            // so the enum's ordering decides the second test.
            c.IsReader = License.Instance.Mode == License.LicenseMode.Runtime || License.Instance.Mode >= License.LicenseMode.FreemiumFiveK;
            c.IsWriter = false;
            c.IsMultiTable = false;
            return c;
        }

    }
}
