using EVRIVIK.Common;
using System;
using System.IO;

namespace EVRIVIK.IO
{
  /// <summary>
  /// Reads and writes byte arrays from and to files and streams
  /// </summary>
  public static class BinaryIO
  {
    /// <summary>
    /// Loads a whole file (raises exception if file doesnt exist)
    /// </summary>
    static public byte[] ReadFile(string strFileName)
    {
      return File.ReadAllBytes(strFileName);
    }

    static public MemoryStream ReadFileToStream(string strFileName)
    {
      return new MemoryStream(ReadFile(strFileName));
    }

    /// <summary>
    /// Writes length bytes of data from start (length -1: to the end of the array), replacing the file; null data leaves it empty
    /// </summary>
    static public void WriteFile(string strFileName, byte[] data, int start = 0, int length = -1)
    {
      using (FileStream fs = new FileStream(strFileName, FileMode.Create, FileAccess.Write))
      {
        if (data != null) WriteStream(fs, data, start, length);
      }
    }

    static public void CopyFile(string strSrcFile, string strDstFile, bool bOverwrite = false)
    {
      File.Copy(strSrcFile, strDstFile, bOverwrite);
    }

    static public bool IsNullOrEmpty(Stream stream)
    {
      return StreamExtender.IsNullOrEmpty(stream);
    }

    /// <summary>
    /// Reads the stream to its end (readAll) or what one read gives, from the start of the stream unless fromCurrentPosition
    /// </summary>
    static public byte[] ReadStream(Stream inStream, bool readAll = true, bool fromCurrentPosition = false)
    {
      if (!fromCurrentPosition && inStream.CanSeek) inStream.Seek(0, SeekOrigin.Begin);
      using (MemoryStream ms = new MemoryStream())
      {
        byte[] buffer = new byte[64 * 1024];
        int len;
        while ((len = inStream.Read(buffer, 0, buffer.Length)) > 0)
        {
          ms.Write(buffer, 0, len);
          if (!readAll) break;
        }
        return ms.ToArray();
      }
    }

    static public void WriteStream(Stream outStream, byte[] data, int start = 0, int length = -1)
    {
      outStream.Write(data, start, length == -1 ? data.Length - start : length);
    }

    /// <summary>
    /// A stream over length bytes of data from start (length -1: to the end of the array), without copying them
    /// </summary>
    static public MemoryStream BuildStream(byte[] data, int start = 0, int length = -1)
    {
      return BuildStream(data, false, start, length);
    }

    static public MemoryStream BuildStream(byte[] data, bool bWritable, int start, int length)
    {
      return new MemoryStream(data, start, length == -1 ? data.Length - start : length, bWritable);
    }
  }
}
