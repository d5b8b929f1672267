/*
 * Extension helpers that split a link at its first '?' into a base URL and a query string, and
 * rebuild or merge query strings through NameValueCollectionAssistant. Each string-returning
 * MergeQueryString overload on a link ends in the Action overload, which parses the query, lets
 * the action edit the collection, then reattaches the rebuilt text.
 */
using System;
using System.Linq;
using System.Web;
using System.Collections.Specialized;

using EVRIVIK.Common;

namespace EVRIVIK.Net.Internet
{
    public static class QueryStringServices
    {
        /// <summary>
        /// Splits only at the first '?': "a?b=1?c" gives rawUrl "a" and query text "b=1?c". Without
        /// a '?', the whole link becomes rawUrl and the query is parsed from an empty string.
        /// </summary>
        public static void ExtractQS(this string link, out string rawUrl, out NameValueCollectionAssistant qs)
        {
            string r = "";
            string q = "";
            if (link.Contains('?'))
            {
                int i = link.IndexOf('?');
                q = link.SafeSubstring(i + 1);
                r = link.SafeSubstring(0, i);
            }
            else
            {
                r = link;
            }
            rawUrl = r;
            qs = new NameValueCollectionAssistant(q);
        }

        public static string CombineQueryString(this string qs, string qsExtra)
        {
            return MergeQueryString(new NameValueCollectionAssistant(qs), qsExtra).CollectionAsText;
        }

        public static NameValueCollectionAssistant MergeQueryString(this NameValueCollectionAssistant qs, string qsExtra)
        {
            // Passes false as the second argument to Merge, the same place the link overloads pass
            // overrideExisting, which they default to false.
            return qs.Merge(new NameValueCollectionAssistant(qsExtra), false);
        }

        /// <summary>
        /// Does not look for a trailing '?' or '&amp;': "p?x=1" with "y=2" gives "p?x=1&amp;y=2",
        /// and "p?" gives "p?&amp;y=2".
        /// </summary>
        public static string AppendUrlSuffix(this string link, string suffix)
        {
            if (suffix.IsNullOrEmpty())
            {
                return link;
            }
            else
            {
                return link + (link.Contains('?') ? "&" : "?") + suffix;
            }
        }

        public static string MergeQueryString(this string link, Action<NameValueCollection> mergeAction)
        {
            string r = "";
            string q = "";
            if (link.Contains('?'))
            {
                int i = link.IndexOf('?');
                q = link.SafeSubstring(i + 1);
                r = link.SafeSubstring(0, i);
            }
            else
            {
                r = link;
            }
            var qs = new NameValueCollectionAssistant(q).Collection;
            mergeAction(qs);
            string rq = ((NameValueCollectionAssistant)qs).CollectionAsText;
            // When the rebuilt query text is empty, the base URL is returned with no '?' after it.
            if (rq.IsNullOrEmpty())
            {
                return r;
            }
            else
            {
                return r + "?" + rq;
            }
        }

        public static string MergeQueryString(this string link, string qsExtra, bool overrideExisting = false)
        {
            return MergeQueryString(link, new NameValueCollectionAssistant(qsExtra), overrideExisting);
        }

        public static string MergeQueryString(this string link, NameValueCollectionAssistant qsExtra, bool overrideExisting = false)
        {
            // overrideExisting goes straight to Merge, which combines qsExtra's collection with
            // the query parsed from link.
            return link.MergeQueryString((nvc) => { NameValueCollectionAssistant qs = (NameValueCollectionAssistant)nvc; var q = qsExtra.Collection; qs.Merge(q, overrideExisting); });
        }
    }
}
