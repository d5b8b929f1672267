using static DaltaLio.DL.DataAccessProvider;
using DaltaLio.Support;

using EVRIVIK.Common;


namespace DaltaLio.DL.ACT
{
  public class ACTReaderDataAccessProvider : ACTDataAccessProvider
  {
    protected override Capabilities _InitCapabilities()
    {
      LicenseInfo license = License.Current;

      // Trial and evaluation licenses can always read, whatever product they are for.
      bool isReader = license.Mode.In(LicenseMode.Trial, LicenseMode.Evaluation);
      if (!isReader)
      {
        // Other licenses read only from a tier that depends on the product: Basic for "ACT",
        // Pro otherwise.
        if (license.LicenseProductID == "ACT")
          isReader = (License.Current.Mode >= LicenseMode.Basic);
        else
          isReader = (License.Current.Mode >= LicenseMode.Pro);
      }
      // Writing and multi-table access are never granted, whatever the license.
      return new Capabilities() { IsReader = isReader, IsWriter = false, IsMultiTable = false };
    }
  }
}
