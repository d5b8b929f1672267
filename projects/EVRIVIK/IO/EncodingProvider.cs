using System.Text;

namespace EVRIVIK.IO
{
  /// <summary>
  /// Maps between TextEncoding names and Encoding objects
  /// </summary>
  public static class EncodingProvider
  {
    static public TextEncoding DescribeEncoding(Encoding enc)
    {
      if (enc is UTF8Encoding) return enc.GetPreamble().Length > 0 ? TextEncoding.UTF8WithBOM : TextEncoding.UTF8;
      if (enc is UnicodeEncoding) return TextEncoding.Unicode;
      if (enc is UTF32Encoding) return TextEncoding.UTF32;
      if (enc is UTF7Encoding) return TextEncoding.UTF7;
      return TextEncoding.ASCII;
    }

    static public Encoding GetEncoding(TextEncoding enc)
    {
      switch (enc)
      {
        case TextEncoding.UTF7: return new UTF7Encoding();
        case TextEncoding.UTF8: return new UTF8Encoding(false);
        case TextEncoding.UTF8WithBOM: return new UTF8Encoding(true);
        case TextEncoding.Unicode: return Encoding.Unicode;
        case TextEncoding.UTF32: return Encoding.UTF32;
        default: return Encoding.ASCII;
      }
    }
  }
}
