/*
 * Enumerates text encoding choices; UTF8WithBOM is a separate member from UTF8.
 */
namespace EVRIVIK.IO {

    public enum TextEncoding {
        ASCII,
        UTF7,
        UTF8,
        UTF8WithBOM,
        Unicode,
        UTF32
    }
}
