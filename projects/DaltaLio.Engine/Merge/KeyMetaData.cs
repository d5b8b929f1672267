/*
 * Describes and holds merge keys. KeyInfo ties one key field to its source and target column
 * indexes and a normalizer. MergeKeyMetaData keeps those by field name. MergeKey holds one row's
 * key values in the same field order. MergeKey ordering and equality both go through
 * ComparableBySerialization, and ToDisplayString pairs values with field names by enumeration
 * position.
 */
using System;
using System.Collections.Generic;
using DaltaLio.Engine.Rules;

using EVRIVIK.Reflection;

namespace DaltaLio.Engine.Merge
{
    public class KeyInfo
    {
        public INormalizeKey m_Normalizator = null;

        /// <summary>
        /// -1 means no column index has been assigned.
        /// </summary>
        public int m_SourceIndex = -1;
        public int m_TargetIndex = -1;

        public KeyInfo()
        {
        }

        public KeyInfo(int sourceIndex, int targetIndex, INormalizeKey normalizator)
        {
            this.m_SourceIndex = sourceIndex;
            this.m_TargetIndex = targetIndex;
            this.m_Normalizator = normalizator;
        }
    }

    public class MergeKeyMetaData
    {
        public Dictionary<string, KeyInfo> m_FieldList = new Dictionary<string,KeyInfo>();

        public MergeKeyMetaData()
        {
            Init();
        }

        public void Init()
        {
            m_FieldList.Clear();
        }

        /// <summary>
        /// Linear scan that gives the field's position in the dictionary's key enumeration, the
        /// same order ToDisplayString uses. With keys Name then Code, Code gives 1 and an unknown
        /// name gives -1.
        /// </summary>
        public int IndexOf(string fieldName)
        {
            int i = 0;
            foreach (string key in m_FieldList.Keys)
            {
                if (fieldName == key)
                {
                    return i;
                }

                i++;
            }

            return -1;

        }
    }

    public class MergeKey : IComparable<MergeKey>, IEquatable<MergeKey>
    {
        private object[] m_Key = null;

        public MergeKey(int nCount)
        {
            m_Key = new object[nCount];
        }

        public object[] Key
        {
            get
            {
                return m_Key;
            }
        }

        public int CompareTo(object[] other)
        {
            return ComparableBySerialization.Compare(this.m_Key, other);
        }

        public int CompareTo(MergeKey other)
        {
            return ComparableBySerialization.Compare(this.m_Key, other.Key);
        }

        /// <summary>
        /// Pairs the i-th enumerated field with m_Key[i]. Fields Name and Code with values Smith
        /// and 7 give 'Name: Smith; Code: 7; ', including the trailing separator.
        /// </summary>
        public string ToDisplayString(MergeKeyMetaData keyMetaData)
        {
            string sMessage = "";
            int i = 0;
            foreach (string field in keyMetaData.m_FieldList.Keys)
            {
                sMessage = sMessage + field + ": " + m_Key[i].ToString() + "; ";
                i++;
            }
            return sMessage;
        }


        #region IEquatable<MergeKey> Members

        /// <summary>
        /// A null other or a different key length counts as unequal. Otherwise equality means a
        /// zero result from the same comparison CompareTo uses.
        /// </summary>
        public bool Equals(MergeKey other)
        {
            if (other == null)
            {
                return false;
            }
            
            if (this.m_Key.Length != other.Key.Length)
            {
                return false;
            }
            
            return (0 == ComparableBySerialization.Compare(this.m_Key, other.m_Key));
        }

        /// <summary>
        /// Joins each value's hash code behind an underscore and hashes the resulting string.
        /// Integer values 5 and 7 give '_5_7' before the final hash.
        /// </summary>
        public override int GetHashCode()
        {
            string sMessage = "";
            foreach (object i in this.m_Key)
            {
                sMessage = sMessage + "_" + i.GetHashCode().ToString();
            }

            return sMessage.GetHashCode();
        }

        #endregion
    }
}
