using EVRIVIK.IO;

namespace EVRIVIK.Common
{
    public static partial class ObjectExtenders
    {
        /// <summary>
        /// Serializes the object with the default JSON options.
        /// </summary>
        public static string ToJSON(this object obj)
        {
            return JSON.Serialize(obj);
        }
    }
}
