using DaltaLio.Support;

namespace DaltaLio.DL.ACT
{
  /// <summary>
  /// An ACT!(tm) Data Access Provider (reader) class.  Indicates what ACT!(tm)
  /// has the ability to do.
  /// </summary>
  public class ACTReaderDataAccessProvider : ACTDataAccessProvider
  {
    protected override Capabilities _InitCapabilities ()
    {
      Capabilities obj = new Capabilities ();
      // Reading needs the ACT7 mode or any mode ordered at or above OAKPress; modes below OAKPress
      // other than ACT7 cannot read.
      obj.IsReader = License.Instance.Mode == License.LicenseMode.ACT7
        || License.Instance.Mode >= License.LicenseMode.OAKPress;
      // This reader never writes or spans tables, whatever the licence.
      obj.IsWriter = false;
      obj.IsMultiTable = false;
      return obj;
    }
    
  }
}
