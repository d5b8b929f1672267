using System;
using System.Collections.Generic;
using System.Text;
using EVRIVIK.Common;

namespace EVRIVIK.IO
{
    /// <summary>
    /// A block of bytes with named header values; text is kept as UTF-8.
    /// </summary>
    public class SerializableBlob
    {
        public ArraySegment<byte> Buffer { get; set; }

        public Dictionary<string, string> Headers { get; } = new Dictionary<string, string>();

        public SerializableBlob SetText(string text)
        {
            Buffer = new ArraySegment<byte>(Encoding.UTF8.GetBytes(text ?? ""));
            return this;
        }

        /// <summary>
        /// Null when no buffer was set.
        /// </summary>
        public string GetText()
        {
            return Buffer.Array == null ? null : Encoding.UTF8.GetString(Buffer.Array, Buffer.Offset, Buffer.Count);
        }

        /// <summary>
        /// Stores the value as JSON; SetTextHeaderValue stores text as it is.
        /// </summary>
        public SerializableBlob SetHeaderValue(string name, object value)
        {
            Headers[name] = value.ToJSON();
            return this;
        }

        public SerializableBlob SetTextHeaderValue(string name, string value)
        {
            Headers[name] = value;
            return this;
        }
    }
}
