using EVRIVIK.Common;
using System;
using System.IO;
using System.Text;

namespace EVRIVIK.IO
{
  public static class TextIO
  {
    /// <summary>
    /// Passing false means no byte order mark is written when this encoding is used.
    /// </summary>
    public static Encoding DefaultEncoding = new System.Text.UTF8Encoding(false);

    #region byte[] -> string

    /// <summary>
    /// Converts a byte array to string using the UTF8 coding
    /// </summary>
    static public string StringFromBytes(byte[] arrText, int startPos=0, int length=-1) 
    {
      return StringFromBytes(arrText, DefaultEncoding, startPos, length);
    }

    /// <summary>
    /// Converts an array of bytes to a string using the specified encoding
    /// </summary>
    /// <param name="arrText">The array of bytes</param>
    /// <param name="startPos">Start reading buffer at this index</param>
    /// <param name="length">Amount of bytes to convert, could be -1 to read all the array</param>
    /// <returns>Readed string</returns>
    static public string StringFromBytes(byte[] arrText, Encoding enc, int startPos = 0, int length = -1)
    {
      // Null or empty input gives an empty string rather than null.
      if (arrText.IsNullOrEmpty(false)) return "";

      // A length of -1 means from startPos to the end of the array.
      string strText = enc.GetString(arrText, startPos, length == -1 ? arrText.Length - startPos : length);
      //strip the Unicode 'preamble'
      if (strText.Length > 0 && strText[0] == 0xfeff) //Byte order mark
      {
        return strText.Substring(1);
      }
      else
        return strText;
    }


    static public string StringFromBytes(this ArraySegment<byte> arrText, int startPos = 0, int length = -1)
    {
      return StringFromBytes(arrText, DefaultEncoding, startPos, length);
    }

    /// <summary>
    /// Overload for ArraySegment... 
    /// </summary>
    /// <param name="arrText"></param>
    /// <param name="enc"></param>
    /// <param name="startPos"></param>
    /// <param name="length"></param>
    /// <returns></returns>
    static public string StringFromBytes(this ArraySegment<byte> arrText, Encoding enc, int startPos = 0, int length = -1)
    {
      // startPos is relative to the segment; example: offset 10, count 5, startPos 2 reads bytes
      // 12 to 14.
      return StringFromBytes(arrText.Array, enc, arrText.Offset + startPos, length == -1 ? arrText.Count - startPos : length);
    }
    #endregion

    #region string -> byte[]
    /// <summary>
    /// convert string into array of bytes
    /// </summary>
    static public byte[] BytesFromString(string strText, Encoding enc)
    {
      // Empty or null text gives null, not an empty array.
      if (strText.IsNullOrEmpty())
        return null;

      return enc.GetBytes(strText);
    }

    /// <summary>
    /// overload method
    /// </summary>
    static public byte[] BytesFromString(string strText)
    {
      return BytesFromString(strText, DefaultEncoding);
    }
    #endregion

    #region textfile -> string

    /// <summary>
    /// Loads text file into a string (raises exception if file doesnt exist)
    /// </summary>
    static public string FromBinaryFile(string strFileName, Encoding enc)
    {
      byte[] arrText = BinaryIO.ReadFile(strFileName);
      return StringFromBytes(arrText, enc, 0);
    }

    /// <summary>
    /// Null if file doesnt exist
    /// else loads text file into a string
    /// </summary>
    static public string FromBinaryFileSafe(string strFileName, Encoding enc) 
    {
      if (!System.IO.File.Exists(strFileName))
        return null;

      return FromBinaryFile(strFileName, enc);
    }

    /// <summary>
    /// overload method
    /// </summary>
    static public string FromBinaryFile(string strFileName) 
    {
      return FromBinaryFile(strFileName, DefaultEncoding);
    }

    /// <summary>
    /// Null if file doesnt exist
    /// else loads text file into a string
    /// </summary>
    /// <overloads>overload method</overloads> 
    static public string FromBinaryFileSafe(string strFileName)
    {
      if (!System.IO.File.Exists(strFileName))
        return null;

      return FromBinaryFile(strFileName);
    }
    #endregion

    #region string -> textfile

    /// <summary>
    /// write text string to specified file, specifying true for multiline will ensure
    /// adding one newline per line. multiline = false will save the string as is...
    /// </summary>
    static public void ToBinaryFile(string strFileName, string strText, bool bMultiLine, Encoding enc)
    {
      if (bMultiLine) 
      {
        // Splitting on '\n' keeps any '\r', so "a\r\nb" is written as "a\r" + NewLine + "b" +
        // NewLine; a trailing newline also adds one more line end.
        string[] a_strText = strText.Split("\n".ToCharArray());
        StringBuilder builder = new StringBuilder();
        foreach (var s in a_strText)
        {
          builder.Append(s + Environment.NewLine);
        }
        strText = builder.ToString();
      }

      byte[] arrText = BytesFromString(strText, enc);
      BinaryIO.WriteFile(strFileName, arrText, 0, -1);
    }
    
    /// <summary>
    /// overload method
    /// </summary>
    static public void ToBinaryFile(string strFileName, string strText, Encoding enc)
    {
      byte[] arrText = BytesFromString(strText, enc);
      BinaryIO.WriteFile(strFileName, arrText, 0, -1);
    }

    /// <summary>
    /// overload method
    /// </summary> 
    static public void ToBinaryFile(string strFileName, string strText, bool bMultiLine)
    {
      ToBinaryFile(strFileName, strText, bMultiLine, DefaultEncoding);
    }

    /// <summary>
    /// overload method
    /// </summary> 
    static public void ToBinaryFile(string strFileName, string strText)
    {
      ToBinaryFile(strFileName, strText, false);
    }
    #endregion

    #region textfile -> string (sehr zeichenkodierungsunabhaengig)

    /// <summary>
    /// Loads "human" text file into a string, encoding independent
    /// Null if file doesnt exist
    /// </summary>
    static public string FromTextFileSafe(string strFileName) 
    {
      if (!System.IO.File.Exists(strFileName))
        return null;

      return FromTextFile(strFileName);
    }

    /// <summary> 
    /// Loads "human" text file into a string, encoding independent
    /// Will raise exception if file doesnt exist
    /// </summary>
    static public string FromTextFile(string strFileName) 
    {
      // StreamReader detects a byte order mark and falls back to UTF-8 otherwise.
      using (StreamReader stm = new StreamReader(strFileName))
      {
        return stm.ReadToEnd();
      }
    }
    #endregion

    #region string -> textfile (sehr zeichenkodierungsunabhaengig)

    /// <summary>
    /// write text string to specified file using the default encoding (UTF8)
    /// very encoding independent
    /// </summary>
    static public void ToTextFile(string strFileName, string strText)
    {
      ToTextFile(strFileName, strText, DefaultEncoding);
    }
    
    /// <summary>
    /// very encoding independent
    /// </summary>
    static public void ToTextFile(string strFileName, string strText, Encoding enc)
    {
      // The file is overwritten; the byte order mark depends on enc, so DefaultEncoding writes
      // none.
      using (StreamWriter stm = new StreamWriter(strFileName, false, enc))
      {
        stm.Write(strText);
        stm.Flush();
      }
    }
    #endregion

    #region stream -> string

    /// <summary>
    /// overload method (uses UTF8 encoding)
    /// </summary>
    static public string StringFromStream(Stream stream) 
    {
      return StringFromStream(stream, DefaultEncoding);
    }

    /// <summary>
    /// Converts a stream to a string with specified encoding
    /// Reads all the stream
    /// encoding independent
    /// </summary>
    static public string StringFromStream(Stream stream, Encoding enc)
    {
      byte[] arrText = BinaryIO.ReadStream(stream, true, true);
      return StringFromBytes(arrText, enc);
    }
    #endregion

    #region string -> stream
    
    /// <summary>
    /// overload method (uses UTF8 encoding)
    /// </summary>
    static public Stream StreamFromString(string strText)
    {
      return StreamFromString(strText, DefaultEncoding);
    }

    /// <summary>
    /// Converts string to a Stream, using specified encoding
    /// </summary>
    static public Stream StreamFromString(string strText, Encoding enc)
    {
      byte[] arrText = BytesFromString(strText, enc);

      // Empty text gives an empty stream rather than null.
      MemoryStream stream = new MemoryStream();
      if (arrText != null)
        stream.Write(arrText, 0, arrText.Length);
      // The position is reset to the start so the caller can read at once.
      stream.Seek(0, SeekOrigin.Begin);

      return stream;
    }
    #endregion

    #region stream <- string (dest stream)
    
    /// <summary>
    /// Writes string to stream, using default encoding
    /// </summary>
    static public void ToStream(Stream stream, string strText)
    {
      ToStream(stream, strText, DefaultEncoding);
    }
    
    /// <summary>
    /// Writes string to stream, using specified encoding
    /// </summary>
    static public void ToStream(Stream stream, string strText, Encoding enc)
    {
      byte[] arrText = BytesFromString(strText, enc);
      BinaryIO.WriteStream(stream, arrText);
    }

    /// <summary>
    /// Writes string + ending environment eol, using default encoding
    /// </summary>
    static public void WriteLine(Stream stream, string strText) 
    {
      WriteLine(stream, strText, DefaultEncoding);
    }

    /// <summary>
    /// Writes string + ending environment eol, using specified encoding
    /// </summary>
    static public void WriteLine(Stream stream, string strText, Encoding enc)
    {
      // The text and the newline are two separate writes.
      ToStream(stream, strText, enc);
      ToStream(stream, Environment.NewLine, enc);
    }
    #endregion
  }
}
