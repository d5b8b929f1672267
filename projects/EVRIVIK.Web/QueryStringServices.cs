/*
 * Extension helpers that join, append and merge query strings. Most of the merges split a link
 * into its path and query, let an action edit the parsed NameValueCollection, then put the link
 * back together.
 */
using System;
using System.Linq;
using EVRIVIK.Common;
using System.Web.Routing;
using System.Collections.Specialized;

namespace EVRIVIK.Web 
{
	public static class QueryStringServices
	{

		public static string CombineQueryString(this string qs, string qsExtra)
		{
			var nvch = new NameValueCollectionAssistant(qs);
			nvch = MergeQueryString(nvch, qsExtra);
			return nvch.CollectionAsText;
		}

		public static NameValueCollectionAssistant MergeQueryString(this NameValueCollectionAssistant qs, string qsExtra)
		{
			return qs.Merge(new NameValueCollectionAssistant(qsExtra), false);
		}

		public static string AppendUrlSuffix(this string link, string suffix)
		{
			if (suffix.IsNullOrEmpty())
				return link;

			// Example: "a?x=1" with suffix "y=2" becomes "a?x=1&y=2", and "a" becomes "a?y=2".
			return link + (link.Contains('?') ? "&" : "?") + suffix;
		}

		public static string MergeQueryString(this string link, Action<NameValueCollection> mergeAction)
		{
			var strQS = "";
			var strPath = "";
			// Everything after the first '?' is parsed as the query; with no '?' the whole link is
			// the path.
			if (link.Contains('?'))
			{
				var iQSBegins = link.IndexOf('?');
				strQS = link.SafeSubstring(iQSBegins + 1);
				strPath = link.SafeSubstring(0, iQSBegins);
			}
			else
			{
				strPath = link;
			}
			var qs = new NameValueCollectionAssistant(strQS);
			var nvc = qs.Collection;
			mergeAction(nvc);
			// Converts the edited collection back into a NameValueCollectionAssistant so it can be
			// turned into text again; an empty result drops the '?'.
			qs = (NameValueCollectionAssistant)nvc;
			string strNewQS = qs.CollectionAsText;
			if (strNewQS.IsNullOrEmpty())
				return strPath;

			return strPath + "?" + strNewQS;
		}


		public static string MergeQueryString(this string link, string qsExtra, bool overrideExisting = false)
		{
			return link.MergeQueryString(new NameValueCollectionAssistant(qsExtra), overrideExisting);
		}

		public static string MergeQueryString(this string link, NameValueCollectionAssistant qsExtra, bool overrideExisting = false)
		{
			return link.MergeQueryString(nvc =>
				{
					var curr = (NameValueCollectionAssistant)nvc;
					var nvc2 = qsExtra.Collection;
					foreach (var key in nvc2.Keys) {
						var k = (string)key;
						// Existing non-blank values are kept unless overrideExisting is set, so by
						// default the extra values only fill gaps.
						if (curr[k].IsBlank || overrideExisting)
						{
							nvc[k] = nvc2[k];
						}
					}
				});
		}

		public static string MergeQueryString(this string link, object routeValues, bool overrideExisting = false)
		{
			return link.MergeQueryString(new RouteValueDictionary(routeValues), overrideExisting);
		}

		public static string MergeQueryString(this string link, RouteValueDictionary routeValues, bool overrideExisting = false)
		{
			return link.MergeQueryString(nvc =>
				{
					var curr = (NameValueCollectionAssistant)nvc;
					foreach (var key in routeValues.Keys) {
						var k = (string)key;
						// Route values that are null are skipped; the rest are added as their
						// ToString text.
						if (routeValues[k] != null)
						{
							if (curr[k].IsBlank || overrideExisting)
							{
								nvc[k] = routeValues[k].ToString();
							}
						}
					}
				});
		}
	}
}
