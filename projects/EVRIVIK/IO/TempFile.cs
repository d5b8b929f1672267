using System;
using System.IO;

namespace EVRIVIK.IO
{
  /// <summary>
  /// A file in the temporary folder, deleted on Dispose
  /// </summary>
  public class TempFile : IDisposable
  {
    public string FileName { get; private set; }

    public TempFile(string strPrefix)
    {
      FileName = Path.Combine(Path.GetTempPath(), strPrefix + Guid.NewGuid().ToString("N") + ".tmp");
    }

    public void Write(byte[] data)
    {
      BinaryIO.WriteFile(FileName, data);
    }

    public void Dispose()
    {
      if (File.Exists(FileName)) File.Delete(FileName);
    }
  }
}
