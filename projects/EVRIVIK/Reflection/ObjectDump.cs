namespace EVRIVIK.Reflection
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Text;
    using System.Collections;
    using EVRIVIK.Common;
    using EVRIVIK.DataAccess;

    #region ========== EVRIVIK.Reflection.ObjectDump -- Begin ==========
    /// <summary>
    /// Provides static methods for outputting the contents of an object in a formatted way suitable for debugging.
    /// Includes field values and property values using reflection techniques.
    /// <para>
    /// </para>
    /// The main entry points are the DumpXXX() methods, and they differ in how they handle nested objects.  Below is a summary, and
    /// follow on in the sections below will go into more detail on each of these.
    /// <list type="">
    /// <item>
    /// <term>DumpImmediate</term>
    /// <description>For a particular object, dumps field names and values, as well as property names and values, but doesn't recurse into nested objects.</description>
    /// </item>
    /// <item>
    /// <term>Dump</term>
    /// <description>For a particular object, dumps field names and values, as well as property names and values, and does recurse down into nested objects.</description>
    /// </item>
    /// <item>
    /// <term>DumpDeep</term>
    /// <description>Will output the same as the &quot;plain&quot; dump, except that the recursion is limited to <see cref="DumpLevel_Default"/> levels, or goes down without limit when requested.
    /// High level objects may refer to low-level objects, so recursing too far takes quite a while time. This method is useful for odd cases only</description>
    /// </item>
    /// </list>
    /// <para>
    /// </para>
    /// Note #1: Members which throw exceptions when attempting to fetch the values will not cause printing to break.
    /// <para>
    /// </para>
    /// Note #2: Members to be printed may be specified by either the "included" or "excluded" attributes. If there are included members, then only those members will be printed.
    /// Excluded members are never printed. It is recommended that an attribute be used only on a case where the object will actually be printed.
    /// <para>
    /// </para>
    /// Note #3: Attributes allow you to specify field and property names without using reflection on the actual type to get to the actual fields. This is important because the field names may
    /// need to be translated from metadata before they are available in application code.
    /// <para>
    /// </para>
    /// Note #4: If an object implements IIncludedMembers or IExcludedMembers and returns members, the corresponding attribute is not consulted.
    /// <para>
    /// </para>
    /// Note #5: Circular references are detected only along a chain of plain members; those reached through arrays and collections are not detected and may lead to a crash.
    /// Avoid this class usage if the object has such a self-reference.
    /// <para>
    /// </para>
    /// Note #6: Objects which should not be inspected may implement ICustomImplementation, in which case the object handles its own printing.
    /// </summary>
    public class ObjectDump
    {
        /// <summary>
        /// The constant use for indenting the dumped infoirmation.
        /// By convention, this is two space characters, but it may be any string.
        /// </summary>
        public const string DumpIndent = "  ";

        /// <summary>
        /// The default level for recursively descending into objects being examined.
        /// </summary>
        public const int DumpLevel_Default = 10;

        /// <summary>
        /// "Dump" level for printing only the first-level members.
        /// </summary>
        public const int DumpLevel_Immediate = 0;

        /// <summary>
        /// The maximum level for recursively descending into objects being examined.
        /// Do not use this value unless you are sure that the structure being examined is finite and reasonably flat.
        /// It has been observed that some structures cause infinite recursion, should you fall into that trap.
        /// </summary>
        public const int DumpLevel_Infinite = -1;

        /// <summary>
        /// "Dump" level for recursing only into members of class and interface types, without a level limit.
        /// Members whose evaluation throws an exception are skipped.
        /// </summary>
        public const int DumpLevel_ClassesAndInterfaces = -2;

        /// <summary>
        /// See the class description for more info.
        /// </summary>
        public static string Dump(object obj)
        {
            // Plain Dump uses the ClassesAndInterfaces mode: no depth limit, recursion into
            // reference types only, and failing getters skipped.
            return Dump(obj, "");
        }

        /// <summary>
        /// See the class description for more info.
        /// </summary>
        public static void Dump(StringBuilder sb, object obj)
        {
            Dump(sb, obj, "");
        }

        /// <summary>
        /// See the class description for more info.
        /// </summary>
        public static string Dump(object obj, string strInitialShift)
        {
            return DumpDeep(obj, DumpLevel_ClassesAndInterfaces, strInitialShift);
        }

        /// <summary>
        /// See the class description for more info.
        /// </summary>
        public static void Dump(StringBuilder sb, object obj, string strInitialShift)
        {
            DumpDeep(sb, obj, DumpLevel_ClassesAndInterfaces, strInitialShift);
        }

        /// <summary>
        /// See the class description for more info.
        /// </summary>
        public static string DumpImmediate(object obj)
        {
            return DumpImmediate(obj, "");
        }

        /// <summary>
        /// See the class description for more info.
        /// </summary>
        public static void DumpImmediate(StringBuilder sb, object obj)
        {
            DumpImmediate(sb, obj, "");
        }

        /// <summary>
        /// See the class description for more info.
        /// </summary>
        public static string DumpImmediate(object obj, string strInitialShift)
        {
            // DumpLevel_Immediate is 0, so members are listed but none of them is expanded.
            return DumpDeep(obj, DumpLevel_Immediate, strInitialShift);
        }

        /// <summary>
        /// See the class description for more info.
        /// </summary>
        public static void DumpImmediate(StringBuilder sb, object obj, string strInitialShift)
        {
            DumpDeep(sb, obj, DumpLevel_Immediate, strInitialShift);
        }

        /// <summary>
        /// See the class description for more info.
        /// </summary>
        public static string DumpDeep(object obj)
        {
            // The depth is limited to DumpLevel_Default (10) levels.
            return DumpDeep(obj, DumpLevel_Default);
        }

        /// <summary>
        /// <see cref="DumpDeep(object)"/>
        /// </summary>
        public static void DumpDeep(StringBuilder sb, object obj)
        {
            DumpDeep(sb, obj, DumpLevel_Default);
        }


        /// <summary>
        /// See the class description for more info.
        /// </summary>
        public static string DumpDeep(object obj, bool full)
        {
            // When full is true the limit is DumpLevel_Infinite, which turns the depth check off.
            // Only the ancestor check then stops cycles.
            return DumpDeep(obj, full ? DumpLevel_Infinite : DumpLevel_Default);
        }

        /// <summary>
        /// See the class description for more info.
        /// </summary>
        public static void DumpDeep(StringBuilder sb, object obj, bool full)
        {
            DumpDeep(sb, obj, full ? DumpLevel_Infinite : DumpLevel_Default);
        }

        /// <summary>
        /// <see cref="DumpDeep(object)"/>
        /// </summary>
        public static string DumpDeep(object obj, string strInitialShift)
        {
            return DumpDeep(obj, DumpLevel_Default, strInitialShift);
        }

        /// <summary>
        /// See the class description for more info.
        /// </summary>
        public static void DumpDeep(StringBuilder sb, object obj, string strInitialShift)
        {
            DumpDeep(sb, obj, DumpLevel_Default, strInitialShift);
        }


        /// <summary>
        /// See the class description for more info.
        /// </summary>
        public static string DumpDeep(object obj, bool full, string strInitialShift)
        {
            return DumpDeep(obj, full ? DumpLevel_Infinite : DumpLevel_Default, strInitialShift);
        }

        /// <summary>
        /// See the class description for more info.
        /// </summary>
        public static void DumpDeep(StringBuilder sb, object obj, bool full, string strInitialShift)
        {
            DumpDeep(sb, obj, full ? DumpLevel_Infinite : DumpLevel_Default, strInitialShift);
        }


        /// <summary>
        /// See the class description for more info.
        /// </summary>
        public static string DumpDeep(object obj, int maxLevel)
        {
            return DumpDeep(obj, maxLevel, "");
        }

        /// <summary>
        /// See the class description for more info.
        /// </summary>
        public static void DumpDeep(StringBuilder sb, object obj, int maxLevel)
        {
            DumpDeep(sb, obj, maxLevel, "");
        }


        /// <summary>
        /// Dumps an object's field and property values to a string.
        /// See the class description for more info.
        /// </summary>
        /// <param name="obj">Anything</param>
        /// <param name="maxLevel">The maximum level for recursively descending into objects being examined. See <see cref="DumpLevel_Default"/>, <see cref="DumpLevel_Immediate"/>, <see cref="DumpLevel_Infinite"/> for the preferred special values</param>
        /// <param name="strInitialShift">A initial shift to use for each string being printed</param>
        /// <returns>The output text</returns>
        public static string DumpDeep(object obj, int maxLevel, string strInitialShift)
        {
            // This is a convenience wrapper that dumps into a new builder and returns its text.
            StringBuilder sb = new StringBuilder();
            DumpDeep(sb, obj, maxLevel, strInitialShift);
            return sb.ToString();
        }

        public static void DumpDeep(StringBuilder sb, object obj, int maxLevel, string strInitialShift)
        {
            Stack<object> st = new Stack<object>();
            st.Push(obj);
            // The root object is pushed before dumping so that a member pointing straight back to
            // it is found by the ancestor check and is not expanded a second time.
            Dump(sb, obj, strInitialShift, 0, maxLevel, st);
            // Popping the root keeps the stack balanced, although this stack is not used again.
            st.Pop();
        }

        private static void Dump(StringBuilder sb, object obj, string strInitialShift, int level, int maxLevel, Stack<Object> st)
        {
            // A null root writes nothing at all. Null members are printed as NULL in DumpValueImpl
            // instead.
            if (obj == null)
                return;

            // A custom dumper takes over completely. Include and exclude lists, the ancestor stack
            // and the depth limits are not applied to it.
            ICustomImplementation icustom = obj as ICustomImplementation;
            if (icustom != null)
            {
                icustom.CustomDump(sb, strInitialShift, level);
                return;
            }

            string[] aryIncluded = new string[] { };
            string[] aryExcluded = new string[] { };

            IIncludedMembers iIncluded = obj as IIncludedMembers;
            if (iIncluded != null)
            {
                aryIncluded = iIncluded.DumpIncludedMembers;
            }

            IExcludedMembers iExcluded = obj as IExcludedMembers;
            if (iExcluded != null)
            {
                aryExcluded = iExcluded.DumpExcludedMembers;
            }

            Type tp = obj.GetType();

            // The attribute is read only when the interface gave nothing, whether null or empty.
            // The result is dereferenced directly, so GetAttributeOrDefault must return an
            // instance even when the type has no attribute.
            if (aryIncluded.IsNullOrEmpty())
            {
                IncludedMembersAttribute includeMembers = tp.GetAttributeOrDefault<IncludedMembersAttribute>();
                aryIncluded = includeMembers.Array;
            }

            // Same rule as for included members: the interface list wins whenever it is not empty.
            if (aryExcluded.IsNullOrEmpty())
            {
                ExcludedMembersAttribute excludedMembers = tp.GetAttributeOrDefault<ExcludedMembersAttribute>();
                aryExcluded = excludedMembers.Array;
            }

            // GetFields() with no flags returns public instance and static fields. The IsPublic
            // and !IsStatic check below leaves only instance fields.
            FieldInfo[] fields = tp.GetFields();
            PropertyInfo[] props = tp.GetProperties(BindingFlags.Instance | BindingFlags.Public);

            List<MemberInfo> lstInfo = new List<MemberInfo>();
            foreach (FieldInfo fi in fields)
            {
                if (fi.IsPublic && !fi.IsStatic)
                {
                    // The exclusion check runs first, so a name in both lists is never printed.
                    if (aryExcluded.IsNotEmpty())
                    {
                        if (Array.IndexOf(aryExcluded, fi.Name) >= 0)
                            continue;
                    }

                    // A non-empty include list works as a whitelist. Any name missing from it is
                    // skipped.
                    if (aryIncluded.IsNotEmpty())
                    {
                        if (Array.IndexOf(aryIncluded, fi.Name) == -1)
                            continue;
                    }

                    lstInfo.Add(fi);
                }
            }

            foreach (PropertyInfo pi in props)
            {
                // Write-only properties are skipped. Indexed properties pass this check, and
                // GetValue without index arguments throws for them, which is caught below.
                if (pi.CanRead)
                {
                    if (aryExcluded.IsNotEmpty())
                    {
                        if (Array.IndexOf(aryExcluded, pi.Name) >= 0)
                            continue;
                    }
                    if (aryIncluded.IsNotEmpty())
                    {
                        if (Array.IndexOf(aryIncluded, pi.Name) == -1)
                            continue;
                    }

                    lstInfo.Add(pi);
                }
            }

            List<MemberToDump> lstMbrs = new List<MemberToDump>();
            int alignmentPadding = 0;

            foreach (MemberInfo info in lstInfo)
            {
                Type tpThis = null;
                object val = null;
                bool exceptionFlag = false;

                if (info is PropertyInfo)
                {
                    tpThis = (info as PropertyInfo).PropertyType;
                    try
                    {
                        val = (info as PropertyInfo).GetValue(obj, null);
                    }
                    catch (Exception)
                    {
                        exceptionFlag = true;
                        // The placeholder is a string, so it is printed as a quoted one-line
                        // value. Its declared type is still the property type, so the type check
                        // below works on that type, not on string.
                        val = "[Exception while evaluating field or property]";
                    }
                }
                else if (info is FieldInfo)
                {
                    tpThis = (info as FieldInfo).FieldType;
                    // Field reads are not wrapped in try/catch. An exception here ends the whole
                    // dump.
                    val = (info as FieldInfo).GetValue(obj);
                }

                // Only the ClassesAndInterfaces mode drops members whose getter threw. The other
                // modes keep them and print the placeholder text in quotes as a string value.
                if (exceptionFlag && maxLevel == DumpLevel_ClassesAndInterfaces)
                    continue;

                MemberToDump mi = new MemberToDump { MemberName = info.Name, MemberType = tpThis, MemberValue = val };
                lstMbrs.Add(mi);

                // Padding is the longest "Name (Type)" prefix among the kept members, so all "="
                // signs at this level line up in one column.
                alignmentPadding = Math.Max(alignmentPadding, mi.Prefix.Length);
            }

            foreach (MemberToDump mbr in lstMbrs)
            {
                DumpValueImpl(sb, mbr, strInitialShift, level, maxLevel, alignmentPadding, st);
            }
        }

        /// <summary>
        /// The member name, declared or actual type and value are gathered first. This lets the
        /// widest prefix be found before any line is written.
        /// </summary>
        private class MemberToDump
        {
            public string MemberName;
            public Type MemberType;
            public object MemberValue;

            public string Prefix { get { return ObjectDump.GetMemberPrefix(MemberName, MemberType); } }
        }

        private static string GetMemberPrefix(string strMbrName, Type propType)
        {
            // Example: member Name of type string gives "Name (System.String)".
            return String.Format("{0} ({1})", strMbrName, propType.ToString());
        }

        public static string GetIndent(string strInitialShift, int level)
        {
            // Each level adds one DumpIndent after the caller's shift. For a shift of ">" at level
            // 2 the result is ">" followed by four spaces.
            string strPerLevelIndent = ObjectDump.DumpIndent;
            string strIndent = strInitialShift;
            for (int i = 0; i < level; i++)
                strIndent += strPerLevelIndent;
            return strIndent;
        }

        private static void DumpValueImpl(StringBuilder sb, MemberToDump mbr, string strInitialShift, int level, int maxLevel, int alignmentPadding, Stack<Object> st)
        {
            string strIndent = GetIndent(strInitialShift, level);
            bool multiLineValue = true;
            bool surroundValueWithChar = false;
            string strCharForSurrounding = "";

            string strPrefix = mbr.Prefix;
            // Only shorter prefixes are padded. A padding of 0 leaves the prefix as it is.
            if (alignmentPadding > 0 && strPrefix.Length < alignmentPadding)
                strPrefix = strPrefix.PadRight(alignmentPadding);
            sb.Append(strIndent).Append(strPrefix).Append(" = ");

            Type tp = mbr.MemberType;
            // Nullable<T> is unwrapped to T so that, for example, an int? field is formatted like
            // an int. A null value has already printed NULL by this point.
            if (tp.Name == "Nullable`1")
            {
                tp = Nullable.GetUnderlyingType(tp);
            }
            object val = mbr.MemberValue;
            if (val == null)
            {
                sb.AppendLine("NULL");
                return;
            }

            // Deep-dive into array elements

            if (tp.IsArray)
            {
                Type elemType = tp.GetElementType();
                MethodInfo mi = tp.GetMethod("GetValue", new Type[] { typeof(int) });
                PropertyInfo pi = tp.GetProperty("Length");
                int length = (int)pi.GetValue(val, null);

                sb.Append(Environment.NewLine);
                sb.Append(strIndent).Append("{").Append(Environment.NewLine);
                sb.Append(strIndent).Append(DumpIndent).Append("Length (System.Int32) = ").Append(length).AppendLine();

                if (tp.Equals(typeof(byte[])))
                {
                    byte[] aryBytes = (byte[])val;
                    string strHex = EVRIVIK.Common.ByteArray.ToHex(aryBytes, false, false);
                    // Long hex is cut to 198 characters plus "...", so the printed value is at
                    // most 201 characters. A 100-byte array already gives 200 hex characters and
                    // is kept whole.
                    if (strHex.Length > 200)
                    {
                        strHex = strHex.Left(198) + "...";
                    }
                    sb.Append(strIndent).Append(DumpIndent).Append("Bytes (hex) = ").Append(strHex).AppendLine();
                }
                else
                {
                    List<MemberToDump> lstMbrs = new List<MemberToDump>();
                    int alignmentPadding2 = 0;

                    for (int i = 0; i < length; i++)
                    {
                        object aryItem = mi.Invoke(val, new object[] { i });
                        MemberToDump mbrItem = new MemberToDump
                                                   {
                                                       MemberName = "Item " + i.ToString().PadLeft((length - 1).ToString().Length),
                                                       MemberType = (aryItem != null ? aryItem.GetType() : elemType),
                                                       MemberValue = aryItem,
                                                   };
                        lstMbrs.Add(mbrItem);
                        // The widest "Item n (type)" prefix among the items sets the padding, so
                        // all their "=" signs line up.
                        alignmentPadding2 = Math.Max(alignmentPadding2, mbrItem.Prefix.Length);
                    }

                    foreach (MemberToDump mbrItem in lstMbrs)
                    {
                        // Level and maxLevel are both raised by one when maxLevel is positive, so
                        // the depth still allowed stays the same and an array does not use up a
                        // level. Example: level 2 with maxLevel 10 becomes level 3 with maxLevel
                        // 11, which still leaves 8 levels. The special negative limits are passed
                        // on unchanged.
                        DumpValueImpl(sb, mbrItem, strIndent, level + 1, maxLevel > 0 ? maxLevel + 1 : maxLevel, alignmentPadding2, null);
                    }
                }

                sb.Append(strIndent).Append("}").Append(Environment.NewLine);
            }
            else if (val is ICollection)
            {
                ICollection collection = (ICollection)val;
                int count = collection.Count;
                // GetElementType returns null for non-array types such as List<T>. The element
                // type is only used for null items, which then show as System.Object.
                Type elemType = tp.GetElementType();
                if (elemType == null)
                    elemType = typeof(object);

                sb.Append(Environment.NewLine);
                sb.Append(strIndent).Append("{").Append(Environment.NewLine);
                sb.Append(strIndent).Append(DumpIndent).Append("Count (System.Int32) = ").Append(count).AppendLine();

                List<MemberToDump> lstMbrs = new List<MemberToDump>();
                int alignmentPadding2 = 0;
                int i = 0;
                foreach (object aryItem in collection)
                {
                    MemberToDump mbrItem = new MemberToDump
                                               {
                                                   MemberName = "Item " + i.ToString().PadLeft((count - 1).ToString().Length),
                                                   MemberType = (aryItem != null ? aryItem.GetType() : elemType),
                                                   MemberValue = aryItem,
                                               };
                    lstMbrs.Add(mbrItem);
                    alignmentPadding2 = Math.Max(alignmentPadding2, mbrItem.Prefix.Length);
                    i++;
                }

                foreach (MemberToDump mbrItem in lstMbrs)
                {
                    // This is the same rule as for arrays: the remaining depth is kept unchanged
                    // and the ancestor stack is not passed on.
                    DumpValueImpl(sb, mbrItem, strIndent, level + 1, maxLevel > 0 ? maxLevel + 1 : maxLevel, alignmentPadding2, null);
                }

                sb.Append(strIndent).Append("}").Append(Environment.NewLine);
            }
            else
            {
                // DataRow is dumped by its columns only; DataTable, DataSet and DataView are not recursed into
                // because they contain links to each other and that leads to stack-overflow while recursive DumpDeep.

                if (tp.Equals(typeof(string)))
                {
                    multiLineValue = false;
                    surroundValueWithChar = true;
                    strCharForSurrounding = "'";
                }
                else if (tp.IsEnum)
                {
                    multiLineValue = false;
                }
                else if (tp.Equals(typeof(DateTime)))
                {
                    // DateTime keeps multiLineValue set. Under a numeric limit it is therefore
                    // also expanded into its own properties when the level allows. In
                    // ClassesAndInterfaces mode it stays on one line because it is a struct.
                    surroundValueWithChar = true;
                    strCharForSurrounding = "'";
                }
                else if (tp.IsPrimitive || tp.Equals(typeof(decimal)))
                { // primitives and decimal
                    multiLineValue = false;
                    // strCharForSurrounding stays empty here, so primitives and decimals are
                    // printed bare, without quotes.
                    surroundValueWithChar = true;
                }
                else if (tp.Equals(typeof(Type)))
                {
                    surroundValueWithChar = true;
                    multiLineValue = false;
                }
                else if (tp.Equals(typeof(Guid)))
                {
                    surroundValueWithChar = true;
                    multiLineValue = false;
                }
                else if (val.IsDataRow())
                {
                    System.Data.DataRow dr = val.DataRow();

                    sb.Append(Environment.NewLine);
                    sb.Append(strIndent).Append("{").Append(Environment.NewLine);

                    List<MemberToDump> lstMbrs = new List<MemberToDump>();
                    // Starting at -1 is harmless because every prefix is at least as long as "
                    // ()", so the maximum always ends up positive.
                    int alignmentPadding2 = -1;
                    foreach (System.Data.DataColumn dc in dr.Table.Columns)
                    {
                        MemberToDump mbrItem = new MemberToDump
                                                   {
                                                       MemberName = dc.ColumnName,
                                                       MemberType = dc.DataType,
                                                       MemberValue = (dr.IsNull(dc) ? null : dr[dc]),
                                                   };
                        alignmentPadding2 = Math.Max(alignmentPadding2, mbrItem.Prefix.Length);
                        lstMbrs.Add(mbrItem);
                    }

                    foreach (MemberToDump mbrItem in lstMbrs)
                    {
                        // Column lines take their indent from the initial shift plus level + 1,
                        // not from this member's indent string.
                        DumpValueImpl(sb, mbrItem, strInitialShift, level + 1, maxLevel, alignmentPadding2, st);
                    }

                    sb.Append(strIndent).Append("}").Append(Environment.NewLine);
                    // Cleared so that the generic expansion below does not dump the row again. The
                    // else branch then adds only the line break after the closing brace.
                    multiLineValue = false;
                }
                else if (val is System.Data.DataTable || val is System.Data.DataSet || val is System.Data.DataView)
                {
                    // Tables, sets and views are printed only through ToString. Recursing into
                    // them would follow their links to each other.
                    multiLineValue = false;
                    surroundValueWithChar = true;
                }

                // Another decisions to make: to dump the references down or not

                if (multiLineValue)
                {
                    // In ClassesAndInterfaces mode depth is unlimited: every class or interface
                    // typed value is expanded and every struct stays on one line. In the other
                    // modes expansion stops once level reaches maxLevel. With DumpLevel_Immediate
                    // (0) even the first level is never expanded, and with DumpLevel_Infinite
                    // there is no stop.
                    if (maxLevel == DumpLevel_ClassesAndInterfaces)
                    {
                        if (!tp.IsClass && !tp.IsInterface)
                            multiLineValue = false;
                    }
                    else
                    {
                        if (maxLevel != DumpLevel_Infinite && level >= maxLevel)
                            multiLineValue = false;
                    }
                }

        // Output proper

        if (surroundValueWithChar)
        {
            // val cannot be null at this point because null values returned early, so the NULL
            // branch is not reached from here.
            sb.Append(val != null ? (strCharForSurrounding + val.ToString() + strCharForSurrounding) : "NULL");
        }

        if (multiLineValue)
        {
            sb.Append(Environment.NewLine);
            sb.Append(strIndent).Append("{").Append(Environment.NewLine);
            // Array, collection and item members arrive here with a null stack, so the check
            // starts a fresh stack from this point on. Objects above the array are not in it.
            if(st == null) st = new Stack<object>();
            // The check runs against the objects currently being expanded on the path from the
            // root. A value already on that path prints empty braces instead of recursing again.
            // Contains compares with Equals, so an object whose Equals matches an ancestor is also
            // skipped.
            if (!st.Contains(val))
            {
                st.Push(val);
                Dump(sb, val, strInitialShift, level + 1, maxLevel, st);
                st.Pop();
            }

            sb.Append(strIndent).Append("}").Append(Environment.NewLine);
        }
        else
        {
            if (tp.Equals(typeof(string)))
            {
                if (val != null)
                {
                    // Strings also get their length appended, so leading or trailing spaces and
                    // empty strings can be told apart.
                    sb.Append(" { ").Append("Length (System.Int32) = ").Append(val.ToString().Length).Append(" }");
                }
            }
            else if (tp.IsEnum)
            {
                // Convert.ToInt32 throws OverflowException for an enum whose underlying value lies
                // outside the Int32 range.
                sb.Append(val.ToString()).Append(" (value=").Append(Convert.ToInt32(val)).Append(")");
            }
            sb.Append(Environment.NewLine);
        }
            }
        }

        #region ================= IncludedMembersAttribute -- Begin ==================

        /// <summary>
        /// Attribute which specifies to <code>ObjectDump.DumpXXX()</code> which members to print. Whether output is full or brief doesn't matter - if there are members in this
        /// attribute then only they get printed, less any members listed in <code>ExcludedMembersAttribute</code>; otherwise everything except the members listed in <code>ExcludedMembersAttribute</code> gets printed.
        /// <para>
        /// NOTE that you can not put just "IncludedMembers(...)" in front of the class declaration as like as "[Serializable]".
        /// Instead you should to write "[IncludedMembers(...)]". The same for the ExcludedMembers also.
        /// </para>
        /// </summary>
        [AttributeUsage(AttributeTargets.All)]
        public class IncludedMembersAttribute : TextArrayAttribute
        {
            public IncludedMembersAttribute()
                : base()
            {
            }

            public IncludedMembersAttribute(string text)
                : base(text)
            {
            }
        }

        #endregion ================= IncludedMembersAttribute -- End ==================

        #region ================= ExcludedMembersAttribute -- Begin ==================

        /// <summary>
        /// Attribute which specifies to <code>ObjectDump.DumpXXX()</code> which members *NOT* to print.
        /// <para>
        /// NOTE that you can not put just "ExcludedMembers(...)" in front of the class declaration as like as "[Serializable]".
        /// Instead you should to write "[ExcludedMembers(...)]". The same for the IncludedMembers also.
        /// </para>
        /// </summary>
        [AttributeUsage(AttributeTargets.All)]
        public class ExcludedMembersAttribute : TextArrayAttribute
        {
            public ExcludedMembersAttribute()
                : base()
            {
            }

            public ExcludedMembersAttribute(string text)
                : base(text)
            {
            }
        }

        #endregion ================= ExcludedMembersAttribute -- End ==================

        /// <summary>
        /// Interface for objects that handle their own DumpXXX() output.  The Dump methods will call this method for objects implementing this interface, either explicitly or inherited.
        /// </summary>
        public interface ICustomImplementation
        {
            /// <summary>
            /// DumpXXX() will call this method for objects which implement this interface.
            /// </summary>
            void CustomDump(StringBuilder sb, string strInitialShift, int level);
        }

        /// <summary>
        /// Interface for objects that specify &quot;retained&quot; members via an interface method instead of an attribute.
        /// <para>If the interface returns members, the IncludedMembers attribute is not consulted.</para>
        /// </summary>
        public interface IIncludedMembers
        {
            /// <summary>
            /// DumpXXX() will call this method for objects which implement this interface to find out which members to print.
            /// </summary>
            string[] DumpIncludedMembers { get; }
        }

        /// <summary>
        /// Interface for objects that specify &quot;excluded&quot; members via an interface method instead of an attribute.
        /// <para>If the interface returns members, the ExcludedMembers attribute is not consulted.</para>
        /// </summary>
        public interface IExcludedMembers
        {
            /// <summary>
            /// DumpXXX() will call this method for objects which implement this interface to find out which members not to print.
            /// </summary>
            string[] DumpExcludedMembers { get; }
        }
    }

    #endregion ========== EVRIVIK.Reflection.ObjectDump -- End ==========

    #region ========== EVRIVIK.Reflection.ConstantsAccessor -- Begin ==========

    /// <summary>
    /// Provides access to constant values and field names as symmetric collections - arrays, dictionaries, lists etc.
    /// </summary>
    public static class ConstantsAccessor
    {
        /// <summary>
        /// Constructs a dictionary of metadata singltons using using <code>TDeclaringType</code> class as a key.  The only instance of this class is created here and returned.
        /// </summary>
        /// <typeparam name="TDeclaringType"><see cref="System.Type"/> of the class where constants are declared.</typeparam>
        /// <typeparam name="TValue">Type of the constants</typeparam>
        public static Collection<TDeclaringType, TValue> MetaData<TDeclaringType, TValue>()
        {
            // The whole lookup-or-create runs under one lock, so two threads asking for the same
            // type get the same Collection.
            lock (s_MetaData)
            {
                // The cache key is the declaring type's full name only. Only one TValue can be
                // used per declaring type, because a second TValue would get the Collection cached
                // for the first and the cast below would throw InvalidCastException.
                if (!s_MetaData.ContainsKey(typeof (TDeclaringType).FullName))
                {
                    s_MetaData.Add(typeof (TDeclaringType).FullName, new Collection<TDeclaringType, TValue>());
                }
                return (Collection<TDeclaringType, TValue>) s_MetaData[typeof (TDeclaringType).FullName];
            }
        }

        /// <summary>
        /// Since the metadata singltons dictionary is globally static, it doesn't matter which instance of the <code>Collection</code> is used to create a list of <code>EnumElement</code> elements.
        /// </summary>
        /// <typeparam name="TDeclaringType"><see cref="System.Type"/> of the class where constants are declared.</typeparam>
        /// <typeparam name="TValue">Type of the constants</typeparam>
        public static List<EnumElement> ConstructList<TDeclaringType, TValue>()
        {
            return MetaData<TDeclaringType, TValue>().List();
        }
        private static Dictionary<string, object> s_MetaData = new Dictionary<string, object>();

        /// <summary>
        /// Stores information about names and constants. After constructing, they are bised to be symmetric - collections consist the same elements in the same order.
        /// Note that the only instance of this class must stay alive all the time since it leaves all the operations allocated.
        /// There is a static <code>ConstantsAccessor.MetaData</code> for this.
        /// </summary>
        /// <typeparam name="TDeclaringType"><see cref="System.Type"/> of the class where constants are declared.</typeparam>
        /// <typeparam name="TValue">Type of the constants</typeparam>
        public class Collection<TDeclaringType, TValue>
        {
            private List<EnumElement> _list;
            private Dictionary<string, TValue> _dictionary;
            private Dictionary<string, int> _indexesOfConstants;
            private Dictionary<TValue, int> _indexesOfValue;

            private void Init()
            {
                // The lock is per instance. This is enough because MetaData hands out one shared
                // instance per declaring type.
                lock (m_Lock)
                {
                    if (_list == null)
                    {
                        _list = new List<EnumElement>();
                        _indexesOfConstants = new Dictionary<string, int>();
                        _indexesOfValue = new Dictionary<TValue, int>();

                        // Only fields declared on TDeclaringType itself are read, because
                        // FlattenHierarchy is not set. Their order is the order returned by
                        // reflection.
                        FieldInfo[] flds = typeof (TDeclaringType).GetFields(BindingFlags.Static | BindingFlags.Public);
                        int i = 0;
                        foreach (FieldInfo fi in flds)
                        {
                            // Only const fields whose type is exactly TValue are kept. Static
                            // readonly fields and constants of other types are ignored and do not
                            // take up an index.
                            if (!fi.IsLiteral || !fi.FieldType.Equals(typeof(TValue)))
                            {
                                continue; // Not a constant of required type.
                            }

                            EnumElement e = new EnumElement();
                            e.Type = typeof (TDeclaringType);
                            // NumericValue is the position among the kept constants, not the
                            // constant's own value. The first matching constant gets 0.
                            e.NumericValue = i;
                            e.Name = fi.Name;
                            e.Value = (TValue) fi.GetRawConstantValue();
                            _list.Add(e);
                            _indexesOfConstants[fi.Name] = i;
                            // When several constants share a value, the value index points to the
                            // first of them. Later duplicates can be reached by name but not by
                            // value.
                            if (!_indexesOfValue.ContainsKey((TValue) e.Value)) _indexesOfValue[(TValue) e.Value] = i;
                            i++;
                        }
                    }
                    // The dictionary is built from _list, so it holds exactly the same names and
                    // values.
                    if (_dictionary == null)
                    {
                        _dictionary = new Dictionary<string, TValue>();
                        foreach (EnumElement e in _list) _dictionary.Add(e.Name, (TValue)e.Value);
                    }
                }
            }

            /// <summary>
            /// Provides references to all the elements of the collections.
            /// </summary>
            public List<EnumElement> List()
            {
                Init();
                // The live internal list is returned, not a copy, so changes made by a caller are
                // seen by every later caller.
                return _list;
            }

            /// <summary>
            /// Provides references to all the elements of the collections as an instance of <code>System.CollectionsGeneric.Dictionary</code>.
            /// As any dictionary it does not preserve order - use lists where ordering is significant.
            /// However this affects only initial creation, not the instances returned once more. There is no way to construct the same dictionary with the order of items unchanged, to my best knowledge.
            /// </summary>
            public Dictionary<string, TValue> CollectionAsDictionary()
            {
                Init();
                return _dictionary;
            }

            /// <summary>
            /// Returns the value for given name.
            /// </summary>
            /// <param name="constant"></param>
            public TValue this[string constant]
            {
                get
                {
                    Init();
                    TValue value = default(TValue);
                    // An unknown name returns default(TValue) rather than throwing, so it cannot
                    // be told apart from a constant whose value is the default.
                    _dictionary.TryGetValue(constant, out value);
                    return value;
                }
            }

            /// <summary>
            /// Provides a list of all constants in order.
            /// </summary>
            public List<string> Constants()
            {
                Init();
                List<string> lstRes = new List<string>();
                foreach (EnumElement e in _list)
                {
                    lstRes.Add(e.Name);
                }

                return lstRes;
            }

            /// <summary>
            /// Provides a list of all values in order.
            /// </summary>
            public List<TValue> Values()
            {
                Init();
                List<TValue> lstRes = new List<TValue>();
                foreach (EnumElement e in _list)
                {
                    lstRes.Add((TValue) e.Value);
                }

                return lstRes;
            }

            /// <summary>
            /// Provides a list of all distinct constants in no particular order.
            /// <para>If some constants have the same values, only the first of them will be available.</para>
            /// </summary>
            public List<TValue> DistinctValues()
            {
                Init();
                List<TValue> lst = new List<TValue>();
                // Dictionary key order is not guaranteed, which is why these values come in no
                // particular order.
                lst.AddRange(_indexesOfValue.Keys);
                return lst;
            }

            /// <summary>
            /// Returns the 0-based index for the given constant
            /// <para>Returns -1 if there is no such constant.</para>
            /// </summary>
            public int GetIndexOfConstant(string constant)
            {
                Init();
                int res = -1;
                // TryGetValue sets res to 0 when it fails, so res is set back to -1 to signal a
                // missing name.
                if (!_indexesOfConstants.TryGetValue(constant, out res))
                    res = -1;
                return res;
            }

            /// <summary>
            /// Returns name for the given index
            /// </summary>
            public string GetConstant(int index)
            {
                Init();
                // An index outside 0..count-1 throws ArgumentOutOfRangeException.
                return _list[index].Name;
            }

            /// <summary>
            /// Returns the 0-based index for the given value
            /// <para>Returns -1 if there is no such value.</para>
            /// </summary>
            public int GetIndexOfValue(TValue value)
            {
                Init();
                int res = -1;
                // Values are compared with the default equality comparer for TValue.
                if (!_indexesOfValue.TryGetValue(value, out res))
                    res = -1;
                return res;
            }

            /// <summary>
            /// Returns value for the given index
            /// </summary>
            public TValue GetValue(int index)
            {
                Init();
                // Same range rule as GetConstant.
                return (TValue)_list[index].Value;
            }

            /// <summary>
            /// This lets callers reach the shared instance without going through ConstantsAccessor
            /// by name.
            /// </summary>
            public static ConstantsAccessor.Collection<TDeclaringType, TValue> MetaData
            {
                get { return ConstantsAccessor.MetaData<TDeclaringType, TValue>(); }
            }

            private object m_Lock = new object();
        }
    }

    #endregion ========== EVRIVIK.Reflection.ConstantsAccessor -- End ==========

    #region ========== EVRIVIK.Reflection.ResourceStream -- Begin ==========

    /// <summary>
    /// This routine provides functionality to access the embeded resources using stream operations.  
    /// Routine supports the manner of specifying the namespace-based resource name or as the resource name as being set.
    /// </summary>
    public class ResourceStream
    {
        private static Dictionary<String, String[]> s_dictResourceNames = new Dictionary<String, String[]>();
        private static Dictionary<String, List<System.Web.UI.WebResourceAttribute>> s_dictWebResources = new Dictionary<String, List<System.Web.UI.WebResourceAttribute>>();

        /// <summary>
        /// Generates a resource name based on the namespace of a class with a given path inside the namaspace.
        /// </summary>
        public static String NamespaceBasedResourceName(Object obj, String path)
        {
            return ResourceStream.NamespaceBasedResourceName(obj.GetType(), path);
        }


        /// <summary>
        /// Generates a resource name based on the namespace of a class with a given path inside the namaspace.
        /// </summary>
        public static String NamespaceBasedResourceName(System.Type tp, String path)
        {
            // Example: a type in namespace A.B with path "x.txt" gives "A.B.x.txt". Resource names
            // are case-sensitive.
            return tp.Namespace + "." + path;
        }

        /// <summary>
        /// Reads the embeded resource content as a text string using the given assembly name and resource name.
        /// </summary>
        public static String ReadResource(String strAssembly, String path)
        {
            // LoadFrom treats the string as a file path, not as an assembly display name.
            return Reflection.ResourceStream.ReadResource(System.Reflection.Assembly.LoadFrom(strAssembly), path);
        }

        /// <summary>
        /// Reads the embeded resource content as a text string using the given object and resource name.
        /// </summary>
        public static String ReadResource(Object obj, String path)
        {
            return Reflection.ResourceStream.ReadResource(obj.GetType(), path);
        }

        /// <summary>
        /// Reads the embeded resource content as a text string using the given class name and resource name.
        /// </summary>
        public static String ReadResource(System.Type tp, String path)
        {
            return Reflection.ResourceStream.ReadResource(tp.Assembly, NamespaceBasedResourceName(tp, path));
        }

        /// <summary>
        /// Reads the embeded resource content as a text string using the given resource name.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static String ReadResource(String strResName)
        {
            // NoInlining keeps this method as its own stack frame, so GetCallingAssembly returns
            // the caller's assembly and not this library.
            return Reflection.ResourceStream.ReadResource(System.Reflection.Assembly.GetCallingAssembly(), strResName);
        }

        /// <summary>
        /// Reads the embeded resource content as a text string using the given assembly and resource name.
        /// </summary>
        public static String ReadResource(System.Reflection.Assembly asm, String strResName)
        {
            System.IO.Stream strm = ReadResourceStream(asm, strResName);
            // A missing resource reads as an empty string, so a missing resource and an empty one
            // look the same.
            if (strm == null)
                return "";

            return EVRIVIK.IO.TextIO.StringFromStream(strm);
        }

        /// <summary>
        /// Reads the embeded resource content as a stream, in the form of a <code>System.IO.Stream</code>, using the given assemble name and resource name.
        /// </summary>
        public static System.IO.Stream ReadResourceStream(String strAssembly, String path)
        {
            return ResourceStream.ReadResourceStream(System.Reflection.Assembly.LoadFrom(strAssembly), path);
        }

        /// <summary>
        /// Reads the embeded resource content as a stream, in the form of a <code>System.IO.Stream</code>, using the given object name and resource name.
        /// </summary>
        public static System.IO.Stream ReadResourceStream(Object obj, String path)
        {
            return ResourceStream.ReadResourceStream(obj.GetType(), path);
        }

        /// <summary>
        /// Reads the embeded resource content as a stream, in the form of a <code>System.IO.Stream</code>, using the given class name and resource name.
        /// </summary>
        public static System.IO.Stream ReadResourceStream(System.Type tp, String path)
        {
            return ResourceStream.ReadResourceStream(tp.Assembly, NamespaceBasedResourceName(tp, path));
        }

        /// <summary>
        /// Reads the embeded resource content as a stream, in the form of a <code>System.IO.Stream</code>, using the given resource name.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static System.IO.Stream ReadResourceStream(String strResName)
        {
            // NoInlining is needed for the same reason, so that GetCallingAssembly returns the
            // caller's assembly.
            return ResourceStream.ReadResourceStream(System.Reflection.Assembly.GetCallingAssembly(), strResName);
        }

        /// <summary>
        /// Reads the embeded resource content as a stream, in the form of a <code>System.IO.Stream</code>, using the given assembly name and resource name.
        /// </summary>
        public static System.IO.Stream ReadResourceStream(System.Reflection.Assembly asm, String strResName)
        {
            try
            {
                // GetManifestResourceStream returns null when there is no resource by that name.
                // Exceptions such as a null name are also turned into null here.
                return asm.GetManifestResourceStream(strResName);
            }
            catch
            {
                return null;
            }
        }




        /// <summary>
        /// Reads all embeded resource names as a <code>String[]</code> using the given object name.
        /// </summary>
        public static String[] ReadListOfResources(System.Type tp)
        {
            return ResourceStream.ReadListOfResources(tp.Assembly);
        }

        /// <summary>
        /// Reads all embeded resource names as a <code>String[]</code> using the latest assemble on the stack.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static String[] ReadListOfResources()
        {
            // NoInlining is needed for the same reason, so that GetCallingAssembly returns the
            // caller's assembly.
            return ResourceStream.ReadListOfResources(System.Reflection.Assembly.GetCallingAssembly());
        }

        /// <summary>
        /// Reads all embeded resource names as a <code>String[]</code> using the given assemble.
        /// </summary>
        public static String[] ReadListOfResources(System.Reflection.Assembly asm)
        {
            lock (s_dictResourceNames)
            {
                String[] res = null;
                // The list is cached per assembly full name for the life of the process. The same
                // array is handed to every caller.
                if (!s_dictResourceNames.TryGetValue(asm.FullName, out res))
                {
                    res = asm.GetManifestResourceNames();
                    s_dictResourceNames.Add(asm.FullName, res);
                }

                return res;
            }
        }

        /// <summary>
        /// Returns <code>true</code> if the embedded resource with namespace-based name is found in the assembly
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="path"></param>
        /// <returns></returns>
        public static bool HasResource(Object obj, String path)
        {
            if (obj == null) return false;
            return HasResource(obj.GetType(), path);
        }

        /// <summary>
        /// Returns <code>true</code> if the embedded resource with namespace-based name is found in the assembly
        /// </summary>
        /// <param name="tp"></param>
        /// <param name="path"></param>
        /// <returns></returns>
        public static bool HasResource(System.Type tp, String path)
        {
            // The match is exact and case-sensitive against the full namespace-based name.
            return Array.IndexOf(ResourceStream.ReadListOfResources(tp.Assembly), NamespaceBasedResourceName(tp, path)) != -1;
        }

        /// <summary>
        /// Returns <code>true</code> if the embedded resource is found in the current assembly
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool HasResource(String neededResource)
        {
            // NoInlining is needed for the same reason, so that GetCallingAssembly returns the
            // caller's assembly.
            return Array.IndexOf(ResourceStream.ReadListOfResources(System.Reflection.Assembly.GetCallingAssembly()), neededResource) != -1;
        }


        /// <summary>
        /// Returns <code>true</code> if the embedded resource is found in the assembly
        /// </summary>
        public bool HasResource(System.Reflection.Assembly asm, String neededResource)
        {
            return Array.IndexOf(ResourceStream.ReadListOfResources(asm), neededResource) != -1;
        }


        // web resource stuff


        /// <summary>
        /// Returns the ArrayList of all web resource attributes found into the object class' assembly.
        /// <para>Available content types are (but not limited to) :
        /// <list type="bullet"><item>text/css</item>
        /// <item>text/javascript</item>
        /// <item>image/gif</item>
        /// <item>image/jpeg</item>
        /// <item>image/png</item>
        /// <item>image/x-icon</item>
        /// <item>image/bmp</item></list>
        /// </para>
        /// </summary
        public static List<System.Web.UI.WebResourceAttribute> GetWebResources(Object obj, String contentType = "")
        {
            if (obj == null)
                return new List<System.Web.UI.WebResourceAttribute>();
            return GetWebResources(obj.GetType(), contentType);
        }

        /// <summary>
        /// Returns the ArrayList of all web resource attributes found into the class' assembly.
        /// <para>Available content types are (but not limited to) :
        /// <list type="bullet"><item>text/css</item>
        /// <item>text/javascript</item>
        /// <item>image/gif</item>
        /// <item>image/jpeg</item>
        /// <item>image/png</item>
        /// <item>image/x-icon</item>
        /// <item>image/bmp</item></list>
        /// </para>
        /// </summary>
        public static List<System.Web.UI.WebResourceAttribute> GetWebResources(System.Type tp, String contentType = "")
        {
            return GetWebResources(tp.Assembly, contentType);
        }

        /// <summary>
        /// Returns the ArrayList of all web resource attributes found into the current assembly.
        /// <para>Available content types are (but not limited to) :
        /// <list type="bullet"><item>text/css</item>
        /// <item>text/javascript</item>
        /// <item>image/gif</item>
        /// <item>image/jpeg</item>
        /// <item>image/png</item>
        /// <item>image/x-icon</item>
        /// <item>image/bmp</item></list>
        /// </para>
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static List<System.Web.UI.WebResourceAttribute> GetWebResources(String contentType = "")
        {
            // NoInlining is needed for the same reason, so that GetCallingAssembly returns the
            // caller's assembly.
            return GetWebResources(System.Reflection.Assembly.GetCallingAssembly(), contentType);
        }

        /// <summary>
        /// Returns the ArrayList of all web resource attributes found into the assembly.
        /// <para>Available content types are (but not limited to) :
        /// <list type="bullet"><item>text/css</item>
        /// <item>text/javascript</item>
        /// <item>image/gif</item>
        /// <item>image/jpeg</item>
        /// <item>image/png</item>
        /// <item>image/x-icon</item>
        /// <item>image/bmp</item>
        /// </para>
        /// </summary>
        public static List<System.Web.UI.WebResourceAttribute> GetWebResources(System.Reflection.Assembly asm, String contentType = "")
        {
            List<System.Web.UI.WebResourceAttribute> lst = _GetWebResources(asm);
            // With no content type, the cached list itself is returned. Changing it changes the
            // cache for every later call.
            if (contentType.IsNullOrEmpty()) return lst;
            List<System.Web.UI.WebResourceAttribute> lstFiltered = new List<System.Web.UI.WebResourceAttribute>();
            foreach (System.Web.UI.WebResourceAttribute attr in lst)
            {
                // Content types are compared exactly, so "text/CSS" does not match "text/css".
                if (attr.ContentType == contentType)
                    lstFiltered.Add(attr);
            }
            return lstFiltered;
        }

        private static List<System.Web.UI.WebResourceAttribute> _GetWebResources(System.Reflection.Assembly asm)
        {
            lock (s_dictWebResources)
            {
                List<System.Web.UI.WebResourceAttribute> lst = null;
                if (!s_dictWebResources.TryGetValue(asm.FullName, out lst))
                {
                    lst = new List<System.Web.UI.WebResourceAttribute>();
                    // WebResourceAttribute is declared at assembly level. The cache key is the
                    // assembly full name, so the list is built only once per assembly.
                    object[] attrs = asm.GetCustomAttributes(typeof(System.Web.UI.WebResourceAttribute), true);
                    foreach (object attr in attrs)
                    {
                        lst.Add(attr as System.Web.UI.WebResourceAttribute);
                    }
                    s_dictWebResources.Add(asm.FullName, lst);
                }

                return lst;
            }
        }
        /// <summary>
        /// Returns <code>true</code> if the embedded resource is found in the assembly.
        /// <para>Available content types are (but not limited to) :
        /// <list type="bullet"><item>text/css</item>
        /// <item>text/javascript</item>
        /// <item>image/gif</item>
        /// <item>image/jpeg</item>
        /// <item>image/png</item>
        /// <item>image/x-icon</item>
        /// <item>image/bmp</item>
        /// </para>
        /// </summary
        public static bool HasResource(System.Reflection.Assembly asm, System.Web.UI.WebResourceAttribute attr)
        {
            // This checks only that the declared name exists as an embedded resource. The
            // attribute's content type is not checked.
            return Array.IndexOf(ResourceStream.ReadListOfResources(asm), attr.WebResource) != -1;
        }

        /// <summary>
        /// Returns <code>true</code> if the web resource with namespace-based name is found in the assembly.
        /// <para>Available content types are (but not limited to) :
        /// <list type="bullet"><item>text/css</item>
        /// <item>text/javascript</item>
        /// <item>image/gif</item>
        /// <item>image/jpeg</item>
        /// <item>image/png</item>
        /// <item>image/x-icon</item>
        /// <item>image/bmp</item>
        /// </para>
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="path"></param>
        /// <param name="contentType"></param>
        /// <returns></returns>
        public static bool HasNeededWebResource(Object obj, String path, String contentType = "")
        {
            if (obj == null) return false;
            return HasNeededWebResource(obj.GetType(), path, contentType);
        }

        /// <summary>
        /// Returns <code>true</code> if the web resource with namespace-based name is found in the assembly.
        /// <para>Available content types are (but not limited to) :
        /// <list type="bullet"><item>text/css</item>
        /// <item>text/javascript</item>
        /// <item>image/gif</item>
        /// <item>image/jpeg</item>
        /// <item>image/png</item>
        /// <item>image/x-icon</item>
        /// <item>image/bmp</item>
        /// </para>
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="path"></param>
        /// <param name="contentType"></param>
        /// <returns></returns>
        public static bool HasNeededWebResource(System.Type tp, String path, String contentType = "")
        {
            return HasNeededWebResource(tp.Assembly, NamespaceBasedResourceName(tp, path), contentType);
        }

        /// <summary>
        /// Returns <code>true</code> if the web resource is found in the current assembly.
        /// <para>Available content types are (but not limited to) :
        /// <list type="bullet"><item>text/css</item>
        /// <item>text/javascript</item>
        /// <item>image/gif</item>
        /// <item>image/jpeg</item>
        /// <item>image/png</item>
        /// <item>image/x-icon</item>
        /// <item>image/bmp</item>
        /// </para>
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool HasNeededWebResource(String neededResource, String contentType = "")
        {
            // NoInlining is needed for the same reason, so that GetCallingAssembly returns the
            // caller's assembly.
            return HasNeededWebResource(System.Reflection.Assembly.GetCallingAssembly(), neededResource, contentType);
        }

        /// <summary>
        /// Returns <code>true</code> if the web resource is found in the assembly.
        /// <para>Available content types are (but not limited to) :
        /// <list type="bullet"><item>text/css</item>
        /// <item>text/javascript</item>
        /// <item>image/gif</item>
        /// <item>image/jpeg</item>
        /// <item>image/png</item>
        /// <item>image/x-icon</item>
        /// <item>image/bmp</item>
        /// </para>
        /// </summary>
        public static bool HasNeededWebResource(System.Reflection.Assembly asm, String neededResource, String contentType = "")
        {
            List<System.Web.UI.WebResourceAttribute> lst = GetWebResources(asm, contentType);
            foreach (System.Web.UI.WebResourceAttribute attr in lst)
            {
                // A resource is found only when it is both declared with WebResource and, if
                // given, matches the content type. The embedded stream itself is not checked.
                if (attr.WebResource == neededResource) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the needed web resource found in the object class' assembly. If nothing is found null result is return.
        /// <para>Available content types are (but not limited to) :
        /// <list type="bullet"><item>text/css</item>
        /// <item>text/javascript</item>
        /// <item>image/gif</item>
        /// <item>image/jpeg</item>
        /// <item>image/png</item>
        /// <item>image/x-icon</item>
        /// <item>image/bmp</item>
        /// </para>
        /// </summary
        public static System.Web.UI.WebResourceAttribute GetWebResource(Object obj, String path, String contentType = "")
        {
            if (obj == null) return null;
            return GetNeededWebResource(obj.GetType(), path, contentType);
        }

        /// <summary>
        /// Returns the needed web resource found in the object class' assembly. If nothing is found null result is return.
        /// <para>Available content types are (but not limited to) :
        /// <list type="bullet"><item>text/css</item>
        /// <item>text/javascript</item>
        /// <item>image/gif</item>
        /// <item>image/jpeg</item>
        /// <item>image/png</item>
        /// <item>image/x-icon</item>
        /// <item>image/bmp</item></list>
        /// </para>
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="path"></param>
        /// <param name="contentType"></param>
        /// <returns></returns>
        public static System.Web.UI.WebResourceAttribute GetNeededWebResource(System.Type tp, String path, String contentType = "")
        {
            return GetNeededWebResource(tp.Assembly, NamespaceBasedResourceName(tp, path), contentType);
        }

        /// <summary>
        /// Returns the needed web resource found into the current assembly. If nothing is found - null result is return.
        /// <para>Available content types are (but not limited to) :
        /// <list type="bullet"><item>text/css</item>
        /// <item>text/javascript</item>
        /// <item>image/gif</item>
        /// <item>image/jpeg</item>
        /// <item>image/png</item>
        /// <item>image/x-icon</item>
        /// <item>image/bmp</item></list>
        /// </para>
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static System.Web.UI.WebResourceAttribute GetNeededWebResource(String neededResource, String contentType = "")
        {
            // NoInlining is needed for the same reason, so that GetCallingAssembly returns the
            // caller's assembly.
            return GetNeededWebResource(System.Reflection.Assembly.GetCallingAssembly(), neededResource, contentType);
        }

        /// <summary>
        /// Returns the needed web resource found in the assembly. If nothing is found - null result is return.
        /// <para>Available content types are (but not limited to) :
        /// <list type="bullet"><item>text/css</item>
        /// <item>text/javascript</item>
        /// <item>image/gif</item>
        /// <item>image/jpeg</item>
        /// <item>image/png</item>
        /// <item>image/x-icon</item>
        /// <item>image/bmp</item></list>
        /// </para>
        /// </summary>
        public static System.Web.UI.WebResourceAttribute GetNeededWebResource(System.Reflection.Assembly asm, String neededResource, String contentType = "")
        {
            List<System.Web.UI.WebResourceAttribute> lst = GetWebResources(asm, contentType);
            foreach (System.Web.UI.WebResourceAttribute attr in lst)
            {
                // The first declared attribute whose name matches is returned.
                if (attr.WebResource == neededResource) return attr;
            }
            return null;
        }
    }

    #endregion ========== EVRIVIK.Reflection.ResourceStream -- End ==========
}
