/*
 * Chooses how key values are normalized before matching. GetNormalizationType maps a column's
 * business usage to a NormalizationType, and GetNormalizator turns that type into an INormalizeKey
 * object.
 */
using System;

using SD = System.Diagnostics;
using DaltaLio.DL.DataAccess;
using static DaltaLio.DL.DataAccess.DASchema;

namespace DaltaLio.Engine.Merge
{
    public class NormalizeKeyFactory
    {
        /// <summary>
        /// Usages other than SSN, Account, Phone and Address give NoNormalization. String is never
        /// returned from here.
        /// </summary>
        public static NormalizationType GetNormalizationType(ColumnBusinessUsage usage)
        {
            switch (usage)
            {
                case ColumnBusinessUsage.SSN:
                    return NormalizationType.SSN;
                case ColumnBusinessUsage.Account:
                    return NormalizationType.Account;
                case ColumnBusinessUsage.Phone:
                    return NormalizationType.Phone;
                case ColumnBusinessUsage.Address:
                    return NormalizationType.Address;
                default:
                    return NormalizationType.NoNormalization;
            }
        }

        /// <summary>
        /// Only NoNormalization, Phone and String have cases. SSN, Account, Address and any other
        /// type fall through to a NoNormalization instance. Every call creates a new instance.
        /// </summary>
        public static INormalizeKey GetNormalizator(NormalizationType normalizationType)
        {
            switch (normalizationType)
            {
                case NormalizationType.NoNormalization:
                    return new NoNormalization();
                case NormalizationType.Phone:
                    return new PhoneNormalization();
                case NormalizationType.String:
                    return new StringNormalization();

            }

            // default
            return new NoNormalization();
        }
    }

    public class NoNormalization : INormalizeKey
    {
        #region INormalize Members

        public object Normalize(object inValue)
        {
            return inValue;
        }

        #endregion
    }

    /// <summary>
    /// Returns its input unchanged, the same as NoNormalization.
    /// </summary>
    public class PhoneNormalization : INormalizeKey
    {
        #region INormalize Members

        public object Normalize(object inValue)
        {
            return inValue;
        }

        #endregion
    }

    public class StringNormalization : INormalizeKey
    {
        #region INormalize Members

        /// <summary>
        /// Null passes through. Otherwise the text is uppercased with the current culture, trimmed,
        /// stripped of the toDelete marks, and space runs are collapsed: 'a . b' becomes 'A . B',
        /// then 'A  B', then 'A B'. Trimming comes before deletion, so 'abc .' ends as 'ABC ' with
        /// a trailing space.
        /// </summary>
        public object Normalize(object inValue)
        {
            if (inValue == null)
                return inValue;

            // do simple string normalization
            string value = inValue.ToString().ToUpper().Trim();

            // delete all unnecessary punktuation
            foreach (string key in toDelete)
            {
                value = value.Replace(key, "");
            }

            // squeze all double spaces up to single space

            while (-1 != value.IndexOf("  "))
            {
                value = value.Replace("  ", " ");
            }


            return value;
        }

        static string[] toDelete = new string[] {
            ".",
            ",",
            "!",
            "?"
        };

        #endregion
    }
}
