/*
 * Fills {expr} placeholders in a template from one or more source objects, and adds helpers for
 * default values, suffix stripping and hash combining. All FormatUsingObject overloads forward to
 * the four-argument one. It scans the template, peels trailing replacer names such as :U or :H off
 * each placeholder, evaluates the rest against the sources in turn, and encodes the first result
 * that succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

using System.Web.UI;
using System.Xml.XPath;

using EVRIVIK;
using EVRIVIK.IO;

namespace EVRIVIK.Common
{
    public static class StandardTypes35
    {
        public static string Eval<T>(T obj, string expr)
        {
            // A null reference, or a value type's default such as 0, yields null at once.
            if (Equals(obj, default(T)))
                return null;

            var idx = (expr ?? string.Empty).IndexOf(':');

            var fmt = string.Empty;
            // The format keeps its colon, so "Price:C2" becomes expression "Price" and format
            // "{0:C2}".
            if (idx >= 0)
            {
                fmt = expr.Substring(idx);
                expr = expr.Substring(0, idx);
            }
            try
            {
                return DataBinder.Eval(obj, (expr??""), "{0" + fmt + "}");
            }
            catch
            {
                // When DataBinder fails, a dictionary source is tried by key; a missing key, or a
                // source that is not a dictionary, rethrows the original error.
                var dict = obj as System.Collections.IDictionary;
                if (dict != null)
                {
                    if (dict.Contains((expr ?? "")))
                        return string.Format("{0" + fmt + "}", dict[(expr ?? "")]);

                    throw;
                }
                throw;
            }
        }

        public static string FormatUsingObject(this string formatStr, params object[] sources)
        {
            return FormatUsingObject<object>(formatStr, null, null, sources);
        }

        public static string FormatUsingObject<T>(this string formatStr, params T[] sources)
        {
            return FormatUsingObject<T>(formatStr, null, null, sources);

        }
        public static string FormatUsingObject<T>(this string formatStr, Func<T, string, string> eval, params T[] sources)
        {
            return FormatUsingObject<T>(formatStr, eval, null, sources);

        }
        public readonly static Dictionary<string, Func<string, string>> DefaultFormatReplacers = new Dictionary<string, Func<string, string>>()
        {
            {"U", StringExtenders.UrlEncodeData}, 
            {"H", HttpUtility.HtmlEncode},
        };

        
        public static string FormatUsingObject<T>(this string formatStr, Func<T, string, string> eval, IDictionary<string,Func<string,string>> replacers, params T[] sources)
        {
            if (string.IsNullOrEmpty(formatStr))
                return string.Empty;

            if (formatStr.IndexOf('{') < 0)
                return formatStr;

            if (eval == null)
                eval = Eval<T>;

            // Supplied keys are upper-cased (null becomes "") to match the upper-cased suffix
            // lookup, so ":h" finds "H"; keys that differ only by case make ToDictionary throw.
            replacers = replacers == null ? DefaultFormatReplacers : replacers.ToDictionary(x => (x.Key ?? "").ToUpperInvariant(), x => x.Value);

            string retVal = string.Empty;

            // The loop stops one short of the end so it can always peek at i+1; the padding space
            // lets it still reach the last real character.
            formatStr += " ";

            bool inspection = false;
            string text = string.Empty;
          
            var srcs = sources;
            
            // With no sources, one default element is used instead; for reference types it is null
            // and skipped, so every placeholder yields nothing.
            if(sources == null || sources.Length == 0)
                srcs = new T[1];
            
            for (int i = 0; i < formatStr.Length - 1; i++)
            {
                if (!inspection)
                {
                    // A doubled "{{" emits one brace and skips the second; a placeholder still
                    // open when the template ends is dropped.
                    if (formatStr[i] == '{')
                    {
                        if (formatStr[i + 1] != '{')
                            inspection = true;
                        else
                        {
                            retVal += formatStr[i];
                            i++;
                        }
                    }
                    else
                    {
                        retVal += formatStr[i];
                    }
                }
                else
                {
                    if (formatStr[i] == '}')
                    {
                        var funcs = new Stack<Func<string,string>>();
                        // The stack pops the last segment first, so replacer names are stripped
                        // right to left until a segment that is not one, which is pushed back.
                        var split = new Stack<string>(text.Split(new[] { ':'}));
                        if (split.Count > 1)
                        {
                            while (split.Count > 1)
                            {
                                var word = split.Pop();
                                var upper = word.ToUpperInvariant();
                                if (replacers.ContainsKey(upper))
                                    funcs.Push(replacers[upper]);
                                else
                                {
                                    split.Push(word);
                                    break;
                                }

                            }
                            text = string.Join(":", split.ToArray());
                        }

                        // Null sources are skipped and an exception moves on to the next source;
                        // the first success is appended, and if none succeeds the placeholder adds
                        // no text.
                        foreach (var source in srcs)
                        {
                            try
                            {
                                if (source == null)
                                    continue;

                                var res = eval(source, text);

                                // funcs enumerates from its top, so replacers run in template
                                // order: "Name:U:H" URL-encodes first, then HTML-encodes that
                                // result.
                                res = funcs.Aggregate(res, (current, func) => func(current));

                                retVal += res;

                                break;
                            }
                            catch
                            {
                                // ignore any error here.
                            }
                        }

                        text = string.Empty;
                        inspection = false;


                    }
                    else
                    {
                        text += formatStr[i];
                    }
                }
            }

            return retVal;
        }

        public static object GetDefault(this Type type)
        {
            return type.IsValueType ? Activator.CreateInstance(type) : null;
        }


        public static string ClearSuffix(this string elementName, params string[] clarr)
        {
            if (elementName != null && clarr != null && clarr.Length != 0)
            {
                bool cleared = true;
                // Passes repeat until one removes nothing, and later suffixes in a pass see
                // earlier removals: "OrderItemType" with "Type" and "Item" becomes "OrderItem",
                // then "Order".
                while (cleared)
                {
                    cleared = false;
                    foreach (var cl in from s in clarr where !s.IsNullOrEmpty() && elementName.EndsWith(s) select s)
                    {
                        elementName = elementName.Substring(0, elementName.Length - cl.Length);
                        cleared = true;
                    }
                }
            }
            return elementName;
        }
     

        public static int CombineHashCodes(this object ths, params object[] objs)
        {
            // Null values count as 0; for a null ths and objs 1 and 2, the hash runs 17, then
            // 17*23+1 = 392, then 392*23+2 = 9018.
            var hash = 17 + (ths != null ? ths.GetHashCode() : 0);

            if (objs!=null)
                hash = objs.Aggregate(hash
                                       , (current, t) =>
                                             current*23 + (t != null ? t.GetHashCode() : 0));

            return hash;
        }
    }
}
