/*
 * Loads an XML description of fixed-length record layouts and keeps it as a dictionary of record
 * definitions keyed by their type string. Each constructor gets an XmlDocument from a path, from
 * XML text or directly, and passes it to the abstract LoadImplementation. There a derived class
 * builds BRecord and BField objects and registers records through AddType. The static attribute
 * readers turn XML attributes into strings, chars, ints and bools, and throw MetaDataException
 * when a required value is missing or cannot be parsed. BRecord owns its fields and rejects
 * duplicate names and overlapping position ranges, while each BField checks that its inclusive
 * from..to span matches its length and fits inside its record.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using EVRIVIK.Containers;

namespace EVRIVIK.IO.FixedLength
{
    public abstract class BaseMetaData
    {
        /// <summary>
        /// Keyed by record type with the default case-sensitive ordinal string comparison; AddType
        /// is the only shown method that adds to it.
        /// </summary>
        protected Dictionary<string, BRecord> m_types = new Dictionary<string, BRecord>();

        /// <summary>
        /// Called from the base constructors, so an override runs before any derived constructor
        /// body; it can rely on derived field initializers but not on state set in a derived
        /// constructor.
        /// </summary>
        protected abstract void LoadImplementation(XmlDocument docMetaData);

        protected BaseMetaData(string strMetaDataFile)
        {
            LoadFromFile(strMetaDataFile);
        }

        /// <summary>
        /// The bool parameter only separates this overload from the path constructor; its value is
        /// not read, and the string is always parsed as XML text.
        /// </summary>
        protected BaseMetaData(string strMetaDataText, bool file)
        {
            LoadFromText(strMetaDataText);
        }

        protected BaseMetaData(XmlDocument doc)
        {
            LoadImplementation(doc);
        }

        /// <summary>
        /// Relative paths are resolved against the application base directory rather than the
        /// process working directory, so a relative name finds the same file wherever the process
        /// was started from.
        /// </summary>
        private void LoadFromFile(string strMetaDataFile)
        {
            // check if current file name can be fully qualified
            if (!System.IO.Path.IsPathRooted(strMetaDataFile))
                strMetaDataFile = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, strMetaDataFile);

            if (!System.IO.File.Exists(strMetaDataFile))
                throw new MetaDataException("Missing meta data file") { AdditionalDetails = strMetaDataFile };

            XmlDocument doc = new XmlDocument();

            try
            {
                doc.Load(strMetaDataFile);
                // This MetaDataException is not an XmlException, so it passes through the catch
                // below unchanged instead of being wrapped a second time.
                if (doc.OuterXml.Length == 0)
                    throw new MetaDataException("Corrupted meta data file.") { AdditionalDetails = strMetaDataFile };
            }
            catch (XmlException x)
            {
                // Only XML parse errors are wrapped here; I/O errors raised by Load propagate as
                // they are.
                throw new MetaDataException("Corrupted meta data file.", x);
            }

            LoadImplementation(doc);
        }

        private void LoadFromText(string strMetaDataText)
        {
            XmlDocument doc = new XmlDocument();

            try
            {
                // A parse failure of the text becomes MetaDataException with the XmlException as
                // its inner exception, matching the file path.
                doc.LoadXml(strMetaDataText);
                if (doc.OuterXml.Length == 0)
                    throw new MetaDataException("Corrupted meta data text.") { AdditionalDetails = strMetaDataText };
            }
            catch (XmlException x)
            {
                throw new MetaDataException("Corrupted meta data text.", x);
            }

            LoadImplementation(doc);
        }

        /// <summary>
        /// Never leaves strMember null: an absent optional attribute gives an empty string, and a
        /// present attribute gives its value, which may itself be empty. A missing required
        /// attribute throws with the node's inner XML as details. The typed readers below treat the
        /// empty string as not supplied.
        /// </summary>
        internal static void StringAttribute(XmlNode node, string strAttribute, bool bRequired, out string strMember)
        {
            XmlAttribute attrib = node.Attributes[strAttribute];

            if (attrib == null)
            {
                if (bRequired)
                    throw new MetaDataException("Required attribute is missing: " + strAttribute) { AdditionalDetails = node.InnerXml };
                else
                {
                    strMember = "";
                    return;
                }
            }

            strMember = attrib.Value;
        }

        /// <summary>
        /// Starts from chDefault and keeps it when the attribute is absent or empty; otherwise only
        /// the first character is used, so "xyz" yields 'x'.
        /// </summary>
        internal static void CharAttribute(XmlNode node, string strAttribute, bool bRequired, char chDefault, out char chMember)
        {
            chMember = chDefault;
            string strAttrib;

            StringAttribute(node, strAttribute, bRequired, out strAttrib);

            if (strAttrib.Length > 0)
                chMember = strAttrib[0];
        }

        internal static void IntAttribute(XmlNode node, string strAttribute, bool bRequired, out int nMember)
        {
            // -1 is the value left when an optional attribute is absent or empty.
            nMember = -1;
            string strAttrib;

            StringAttribute(node, strAttribute, bRequired, out strAttrib);

            // A required attribute that is present but empty passes StringAttribute without error,
            // so the else branch rejects it here.
            if (strAttrib.Length > 0)
            {
                try
                {
                    // Convert.ToInt32 throws for text such as "abc" or for values beyond the int
                    // range such as "3000000000"; either case becomes MetaDataException naming the
                    // attribute.
                    nMember = Convert.ToInt32(strAttrib);
                }
                catch (Exception x)
                {
                    throw new MetaDataException("Unsupported value for " + strAttribute, x) { AdditionalDetails = node.InnerXml };
                }
            }
            else if (bRequired)
                throw new MetaDataException("Required attribute is missing: " + strAttribute) { AdditionalDetails = node.InnerXml };
        }

        internal static void BoolAttribute(XmlNode node, string strAttribute, bool bRequired, out bool bMember)
        {
            bMember = false;
            string strAttrib;

            StringAttribute(node, strAttribute, bRequired, out strAttrib);

            if (strAttrib.Length > 0)
            {
                try
                {
                    // Convert.ToBoolean accepts only "true" or "false", ignoring case and
                    // surrounding whitespace; "1" or "yes" are rejected with MetaDataException.
                    bMember = Convert.ToBoolean(strAttrib);
                }
                catch (Exception x)
                {
                    throw new MetaDataException("Unsupported value for " + strAttribute, x) { AdditionalDetails = node.InnerXml };
                }
            }
            else if (bRequired)
                throw new MetaDataException("Required attribute is missing: " + strAttribute) { AdditionalDetails = node.InnerXml };
        }

        /// <summary>
        /// Returns the largest record length, or -1 when no record types are loaded; with records
        /// of length 80 and 120 it returns 120.
        /// </summary>
        public int GetMaxLength()
        {
            int nLength = -1;

            foreach (BRecord rec in m_types.Values)
                nLength = (nLength < rec.Length) ? rec.Length : nLength;

            return nLength;
        }

        /// <summary>
        /// The duplicate check comes before Add so the caller gets MetaDataException with the type
        /// as details instead of the dictionary's ArgumentException.
        /// </summary>
        protected void AddType(BRecord rec)
        {
            if (m_types.ContainsKey(rec.Type))
                throw new MetaDataException("Duplicate record type") { AdditionalDetails = rec.Type };

            m_types.Add(rec.Type, rec);
        }

        #region Public Interface
        /// <summary>
        /// Builds a new list on each call, so callers can change the list without changing which
        /// records are registered.
        /// </summary>
        public List<BRecord> Types
        {
            get
            {
                List<BRecord> l = new List<BRecord>();
                l.AddRange(m_types.Values);

                return l;
            }
        }

        /// <summary>
        /// Returns null for an unknown type instead of throwing, so callers must check the result.
        /// </summary>
        public BRecord this[string strType]
        {
            get
            {
                BRecord rec = null;
                m_types.TryGetValue(strType, out rec);
                return rec;
            }
        }
        #endregion

        #region Helper Structs
        /// <summary>
        /// One record layout: a type key, a total length, and named fields that cover inclusive
        /// character ranges inside that length.
        /// </summary>
        public class BRecord
        {
            public string Type;
            public int Length;

            /// <summary>
            /// Keyed by field name; AddField is the only shown code that adds to it.
            /// </summary>
            protected ListDictionary<string, BField> m_Fields = new ListDictionary<string, BField>();

            /// <summary>
            /// Both attributes are required, so Type and Length are set from the node or the
            /// constructor throws.
            /// </summary>
            internal BRecord(XmlNode node)
            {
                StringAttribute(node, "type", true, out Type);
                IntAttribute(node, "length", true, out Length);
            }

            /// <summary>
            /// Copies only Type and Length; the new record starts with no fields.
            /// </summary>
            internal BRecord(BRecord rec)
            {
                Type = rec.Type;
                Length = rec.Length;
            }

            /// <summary>
            /// Returns a field by its unique name
            /// </summary>
            public BField this[string strFieldName]
            {
                get
                {
                    BField rec = null;
                    m_Fields.TryGetValue(strFieldName, out rec);
                    return rec;
                }
            }

            /// <summary>
            /// Returns an un-ordered read-only list of fields in the record
            /// </summary>
            public List<BField> Columns
            {
                get
                {
                    // A fresh copy on each call; GetColumnByPosition iterates this copy, so each
                    // lookup allocates a new list.
                    List<BField> l = new List<BField>();
                    l.AddRange(m_Fields.ValuesAsAdded);
                    return l;
                }
            }

            /// <summary>
            /// Rejects a field whose name already exists or whose range shares any position with an
            /// existing field; with 1..10 registered, 10..12 is rejected and 11..12 is accepted.
            /// </summary>
            internal void AddField(BField fld)
            {
                if (m_Fields.ContainsKey(fld.Name))
                    throw new MetaDataException("Duplicate field name") { AdditionalDetails = fld.Identity };
                if (GetColumnByPosition(fld) != null)
                    throw new MetaDataException("Overlapping fields found!") { AdditionalDetails = fld.Identity };

                m_Fields.Add(fld.Name, fld);
            }

            /// <summary>
            /// Identifies first field that has the postition within its start and end
            /// </summary>
            /// <param name="nPos"></param>
            /// <returns></returns>
            public BField GetColumnByPosition(int nPos)
            {
                foreach (BField f in Columns)
                {
                    // Both bounds are inclusive, so for a field 5..9 the positions 5 and 9 both
                    // match.
                    if ((nPos >= f.StartPos) && (nPos <= f.EndPos))
                        return f;
                }

                return null;
            }

            /// <summary>
            /// Identifies first field that has external positions outside of field's start and end - but internal will overlap
            /// </summary>
            /// <param name="nStartPos"></param>
            /// <param name="nEndPos"></param>
            /// <returns></returns>
            public BField GetColumnByPosition(int nStartPos, int nEndPos)
            {
                foreach (BField f in Columns)
                {
                    // A match means an existing field shares any position with [nStartPos,
                    // nEndPos], including an existing field that fully encloses the range, such
                    // as 1..10 against 3..5.
                    if (f.StartPos <= nEndPos && f.EndPos >= nStartPos)
                        return f;
                }

                return null;
            }

            public BField GetColumnByPosition(BField fld)
            {
                return GetColumnByPosition(fld.StartPos, fld.EndPos);
            }
        }

        /// <summary>
        /// One named span of a record; its positions and length are read from XML or copied from
        /// another field, and after that they are exposed only through read-only properties.
        /// </summary>
        public class BField
        {
            protected BRecord m_parent;

            public string Name = "";
            public string Description = "";

            /// <summary>
            /// All three start at -1 and are overwritten by the constructors; the XML constructor
            /// reads them as required attributes, so a field built from XML holds parsed values.
            /// </summary>
            protected int m_Length = -1;
            protected int m_StartPos = -1;
            protected int m_EndPos = -1;

            internal BField(BRecord rec, XmlNode node)
            {
                m_parent = rec;

                StringAttribute(node, "name", true, out Name);
                StringAttribute(node, "description", false, out Description);

                IntAttribute(node, "from", true, out m_StartPos);
                IntAttribute(node, "to", true, out m_EndPos);
                IntAttribute(node, "len", true, out m_Length);

                string strError;

                // When the name attribute is present but empty, Identity would carry no name, so
                // the raw inner XML is reported instead.
                if (!IsValid(out strError))
                    throw new MetaDataException(strError) { AdditionalDetails = (Name.Length > 0) ? Identity : node.InnerXml };
            }

            /// <summary>
            /// IsValid is not called here, so the copied span is not checked against rec's length.
            /// </summary>
            internal BField(BRecord rec, BField fld)
            {
                m_parent = rec;
                Name = fld.Name;
                Description = fld.Description;
                m_Length = fld.m_Length;
                m_StartPos = fld.m_StartPos;
                m_EndPos = fld.m_EndPos;
            }

            /// <summary>
            /// Checks run in order and the first failure is reported. Positions are inclusive, so
            /// from 5 and to 9 need len 5 (9 - 5 + 1).
            /// </summary>
            private bool IsValid(out string errorReason)
            {
                errorReason = "";

                if (Name.Length == 0)
                {
                    errorReason = "Name is required attribute but missing";
                    return false;
                }

                if ((m_EndPos - m_StartPos + 1) != m_Length)
                {
                    errorReason = "Field positions do not balance";
                    return false;
                }

                if (m_StartPos < 0 || m_EndPos < 0 || m_Length < 0)
                {
                    errorReason = "Any position cannot be negative";
                    return false;
                }

                if (m_EndPos < m_StartPos)
                {
                    errorReason = "End position cannot be before beginning position";
                    return false;
                }

                if (m_Length == 0)
                {
                    errorReason = "Length cannot be 0";
                    return false;
                }

                // With a parent, the end position may equal the record length but not exceed it:
                // in an 80-character record, to=80 passes and to=81 fails.
                if (m_parent != null)
                {
                    if (m_EndPos > m_parent.Length)
                    {
                        errorReason = "Field's end position is outside of record's length";
                        return false;
                    }
                }

                return true;
            }

            #region Public Interface
            /// <summary>
            /// Returns a record that the field belongs to
            /// </summary>
            public BRecord Record
            {
                get { return m_parent; }
            }

            /// <summary>
            /// Use this to get a field from our own record
            /// </summary>
            /// <param name="fieldName"></param>
            /// <returns></returns>
            public BField GetField(string fieldName)
            {
                if (m_parent == null)
                    return null;
                // Looks the name up among the sibling fields of the same record and returns null
                // when it is not found.
                return m_parent[fieldName];
            }

            public int Length
            {
                get { return m_Length; }
            }

            public int StartPos
            {
                get { return m_StartPos; }
            }

            public int EndPos
            {
                get { return m_EndPos; }
            }

            /// <summary>
            /// Used in error details: "Record: T; Field: N", or only "Field: N" when the field has
            /// no record.
            /// </summary>
            public string Identity
            {
                get
                {
                    string strIdentity = "";

                    if (m_parent != null)
                        strIdentity += "Record: " + m_parent.Type + "; ";

                    strIdentity += "Field: " + Name;

                    return strIdentity;
                }
            }
            #endregion
        }

        #endregion
    }
}
