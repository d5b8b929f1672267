using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace EVRIVIK.Reflection
{
    /// <summary>
    /// Orders values by their binary-serialized form: values of the same type and content compare
    /// equal (0); others get a stable, arbitrary order.
    /// </summary>
    public static class ComparableBySerialization
    {
        public static int Compare(object x, object y)
        {
            byte[] bx = Serialize(x);
            byte[] by = Serialize(y);
            for (int i = 0; i < bx.Length && i < by.Length; i++)
            {
                if (bx[i] != by[i])
                    return bx[i].CompareTo(by[i]);
            }
            return bx.Length.CompareTo(by.Length);
        }

        private static byte[] Serialize(object value)
        {
            if (value == null)
                return new byte[0];
            using (MemoryStream stream = new MemoryStream())
            {
                new BinaryFormatter().Serialize(stream, value);
                return stream.ToArray();
            }
        }
    }
}
