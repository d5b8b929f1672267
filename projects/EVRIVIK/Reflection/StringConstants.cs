/*
 * Turns the public const fields of a type into a cached, indexed list of name/value entries, so a
 * class of constants can be used like an enumeration. MetaData<T> hands out one shared
 * Collection<T> per type. That collection builds its list on first use and a name-to-value
 * dictionary from that list, and every lookup reads through the list.
 */
using System.Collections.Generic;
using System.Reflection;
namespace EVRIVIK.Reflection
{
    public static class StringConstants
    {
        /// <summary>
        /// Keyed by the type's full name, so all callers asking for the same T share one collection
        /// and its caches.
        /// </summary>
        private static Dictionary<string, object> s_MetaData = new Dictionary<string, object>();

        public static Collection<T> MetaData<T>()
        {
            lock (s_MetaData)
            {
                // The collection is created lazily inside the lock, so two threads cannot both add
                // the same key.
                if (!s_MetaData.ContainsKey(typeof(T).FullName))
                {
                    s_MetaData.Add(typeof(T).FullName, new Collection<T>());
                }
                return ((Collection<T>)(s_MetaData[typeof(T).FullName]));
            }
        }

        public static List<EnumElement> ConstructList<T>()
        {
            return MetaData<T>().List();
        }


        public class Collection<T>
        {
            private object m_Lock = new object();

            private List<EnumElement> _list;

            /// <summary>
            /// The list is built once under m_Lock, and the same list instance is returned on every
            /// later call.
            /// </summary>
            public List<EnumElement> List()
            {
                lock (m_Lock)
                {
                    if (_list == null)
                    {
                        _list = new List<EnumElement>();
                        // GetFields without binding flags yields public fields, and only the
                        // IsLiteral (const) ones are kept; readonly and ordinary fields are
                        // skipped.
                        FieldInfo[] fields = typeof(T).GetFields();
                        int i = 0;
                        foreach (FieldInfo field in fields)
                        {
                            if (field.IsLiteral)
                            {
                                EnumElement enumEle = new EnumElement();
                                // Only literals are counted: for const A, then a plain field, then
                                // const B, A gets 0 and B gets 1, matching their list positions.
                                enumEle.NumericValue = i;
                                enumEle.Name = field.Name;
                                // For a const field GetValue ignores the instance argument, so
                                // passing this works; the constant's ToString text is stored.
                                enumEle.Value = field.GetValue(this).ToString();
                                _list.Add(enumEle);
                                i++;
                            }
                        }
                    }
                    return _list;
                }
            }

            private Dictionary<string, string> _dictionary;
            public Dictionary<string, string> CollectionAsDictionary()
            {
                // List() takes m_Lock again on the same thread, which is allowed because lock is
                // reentrant.
                lock (m_Lock)
                {
                    if (_dictionary == null)
                    {
                        _dictionary = new Dictionary<string, string>();
                        foreach (EnumElement e in List())
                            _dictionary.Add(e.Name, e.Value.ToString());
                    }
                    return _dictionary;
                }
            }

            public List<string> Constants()
            {
                List<string> constants = new List<string>();
                foreach (EnumElement e in List())
                {
                    constants.Add(e.Name);
                }
                return constants;
            }

            /// <summary>
            /// An unknown name gives an empty string rather than an exception.
            /// </summary>
            public string this[string constant]
            {
                get
                {
                    Dictionary<string, string> dict = CollectionAsDictionary();
                    if (dict.ContainsKey(constant))
                        return dict[constant];
                    else
                        return "";
                }
            }

            /// <summary>
            /// The index is the list position, equal to NumericValue; an out-of-range index throws
            /// from the list indexer.
            /// </summary>
            public string GetConstant(int index)
            {
                return List()[index].Name;
            }

            /// <summary>
            /// Does a linear, case-sensitive search by name and returns -1 when no constant
            /// matches.
            /// </summary>
            public int GetIndexOfConstant(string constant)
            {
                List<EnumElement> list = this.List();
                for (int i = 0; i < list.Count; i++)
                {
                    if (list[i].Name == constant) return i;
                }
                return -1;
            }

            public static Collection<T> MetaData { get { return StringConstants.MetaData<T>(); } }
        }

    }
}
