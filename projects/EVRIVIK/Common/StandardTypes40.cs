using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Net.Sockets;
using System.Security.Cryptography;

using EVRIVIK.Common;
using NodaTime.TimeZones;
using EVRIVIK.Reflection;
using EVRIVIK.IO;

namespace EVRIVIK.Common
{
	/// <summary>
	/// Standard C# types (and others) extenders are finished here. Beware, this is for framework 4.0 only.
	/// </summary>
	public static class StandardTypes40
	{
		#region - - - - - - - - - - - - - - - - - - - IEnumerable<T>.Concatenate - - - - - - - - - - - - - - - - - - -

		/// <summary>
		/// Will list all items in a collection.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="collection"></param>
		/// <param name="separator">Will appear in between elemenets in the result string.</param>
		/// <returns></returns>
		public static string Concatenate<T>(this IEnumerable<T> collection, string separator)
		{
			// String.Join calls ToString on each element, and null elements come out as empty
			// strings.
			return String.Join(separator, collection);
		}

		#endregion - - - - - - - - - - - - - - - - - - - IEnumerable<T>.Concatenate - - - - - - - - - - - - - - - - - - -

		#region - - - - - - - - - - - - - - - - - - -   AsExpandoObject - - - - - - - - - - - - - - - - - - -

		public static dynamic AsExpandoObject(this NameValueCollectionAssistant input)
		{
			return input.AsDictionary.AsExpandoObject();
		}
		public static dynamic AsExpandoObject(this Dictionary<string, string> input)
		{
			ExpandoObject retVal = new ExpandoObject();
			IDictionary<string, object> dyn = retVal; 

			// Values are stored as strings. A duplicate key, which can only happen here if the
			// comparer ignores case, makes Add throw.
			foreach (var pair in input)
				dyn.Add(pair.Key, pair.Value);

			return retVal;
		}
        /// <summary>
        /// Expando members are looked up by exact, case-sensitive name, whatever comparer the
        /// source dictionary used.
        /// </summary>
        public static dynamic AsExpandoObject(this IDictionary<string, object> input)
        {
            ExpandoObject retVal = new ExpandoObject();
            IDictionary<string, object> dyn = retVal;

            foreach (var pair in input)
                dyn.Add(pair);

            return retVal;
        }

        #endregion - - - - - - - - - - - - - - - - - - -    AsExpandoObject   - - - - - - - - - - - - - - - - - - -
    }
}
