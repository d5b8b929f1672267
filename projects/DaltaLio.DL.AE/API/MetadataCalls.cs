/*
 * Fetches metadata entries with a GET call on the Metadata object, optionally narrowed by a
 * filter.
 */
using DaltaLio.DL.AE.API.Classes;
using System.Collections.Generic;

namespace DaltaLio.DL.AE.API
{
    public class MetadataCalls
    {
        public static List<Metadata> Select(Connection conn, string filter = null)
        {
            return conn.MakeCall<List<Metadata>>("Metadata", "GET", null, null, filter, null);
        }
    }
}
