/*
 * Describes a subset of a DataRow array and selects it. A subset can be an inclusive index range,
 * the k-th of n near-equal sections, an explicit index list, alternate positions, or a DataTable
 * filter expression. ParseRange builds an instance from text by trying fixed patterns in order and
 * falling back to a filter. Reconstruct turns an instance back into text. Process applies it to an
 * array, returns the selected rows, and also gives their zero-based positions through its out
 * parameter. For a proportion, Process writes the computed bounds into m_From and m_To, so a call
 * changes the instance.
 */
using System;
using System.Text.RegularExpressions;
using System.Data;

namespace EVRIVIK.DataAccess
{
    [Serializable]
    public class DataRowsRange
    {
        /// <summary>
        /// Chooses which of the fields below Process and Reconstruct read.
        /// </summary>
        public enum Type { RowRange, Proportions, RowsList, OddRows, EvenRows, Filter };

        [Serializable]
        public class DataRowsRangeException : EVRIVIK.Instrumentation.InstrumentedException
        {
            protected DataRowsRangeException(System.Runtime.Serialization.SerializationInfo si, System.Runtime.Serialization.StreamingContext sc) : base(si, sc) { }
            public DataRowsRangeException(string message) : base(message) { }
            public DataRowsRangeException(string message, Exception inner) : base(message, inner) { }
        }

        private Type m_type;

        /// <summary>
        /// m_From and m_To are inclusive zero-based indices. Process overwrites them for
        /// Proportions.
        /// </summary>
        private int m_From = 0;
        private int m_To = 0;

        /// <summary>
        /// Section m_SectionIndex, counted from zero, out of m_SectionDenominator sections.
        /// </summary>
        private int m_SectionIndex = 0;
        private int m_SectionDenominator = 0;

        private int[] m_Rows = new int[] { };

        private string m_Filter = "";

        /// <summary>
        /// n1 and n2 mean from/to for RowRange and index/denominator for Proportions. Any other
        /// type throws, with the arguments in the details.
        /// </summary>
        public DataRowsRange(int n1, int n2, Type tp)
        {
            if (tp == Type.RowRange)
            {
                m_From = n1;
                m_To = n2;
            }
            else if (tp == Type.Proportions)
            {
                m_SectionIndex = n1;
                m_SectionDenominator = n2;
            }
            else
            {
                DataRowsRangeException ex = new DataRowsRangeException("Invalid range initialization");
                ex.AdditionalDetails = string.Format("Type: {0}; n1={1}; n2={2}", tp, n1, n2);
                throw ex;
            }

            m_type = tp;
        }


        /// <summary>
        /// The array is kept by reference, not copied. Process later returns this same array
        /// through its out parameter.
        /// </summary>
        public DataRowsRange(int[] rows)
        {
            m_Rows = rows;

            m_type = Type.RowsList;
        }


        public DataRowsRange(string filter)
        {
            m_Filter = filter;

            m_type = Type.Filter;
        }

        /// <summary>
        /// This constructor accepts only OddRows and EvenRows, which need no parameters.
        /// </summary>
        public DataRowsRange(Type tp)
        {
            if (tp != Type.OddRows && tp != Type.EvenRows)
            {
                DataRowsRangeException ex = new DataRowsRangeException("Invalid range initialization");
                ex.AdditionalDetails = string.Format("Type: {0}; expected OddRows or EvenRows", tp);
                throw ex;
            }

            m_type = tp;
        }

        /// <summary>
        /// Null or empty text gives null, not an instance. Patterns are tried in the order range,
        /// proportion, list, ODD, EVEN. A single number such as "5" matches none of them and
        /// becomes a filter. Matching is case-sensitive, so "odd" also becomes a filter. A number
        /// too large for Int32 makes Convert.ToInt32 throw.
        /// </summary>
        public static DataRowsRange ParseRange(string range)
        {
            if (range == null || range.Length == 0) return null;

            //These declarations are for matching string format:

            //Row numbers range, e.g. 20-200
            string strp1 = @"^\s*(?<n1>\d+)\s*-\s*(?<n2>\d+)\s*$";

            //Proportion, e.g. 1/3
            string strp2 = @"^\s*(?<n1>\d+)\s*/\s*(?<n2>\d+)\s*$";

            //Specific digits, e.g. 1, 2, 3
            string strp3 = @"^\s*((?<n>\d+)(,)\s*)+(?<n>\d+)\s*$";

            //Specific well-known tag for odd rows
            string strp4 = @"^\s*(ODD)\s*$";

            //Specific well-known tag for even rows
            string strp5 = @"^\s*(EVEN)\s*$";


            Regex rex1 = new Regex(strp1, RegexOptions.Singleline);

            MatchCollection mc = rex1.Matches(range);

            if (mc.Count > 0)
            {
                Match mt = mc[0];

                // Each named group occurs once in these patterns, so the first capture is the
                // whole number.
                string n1 = mt.Groups["n1"].Captures[0].Value;
                string n2 = mt.Groups["n2"].Captures[0].Value;

                return new DataRowsRange(Convert.ToInt32(n1), Convert.ToInt32(n2), Type.RowRange);
            }

            rex1 = new Regex(strp2, RegexOptions.Singleline);

            mc = rex1.Matches(range);

            if (mc.Count > 0)
            {
                Match mt = mc[0];

                string n1 = mt.Groups["n1"].Captures[0].Value;
                string n2 = mt.Groups["n2"].Captures[0].Value;

                return new DataRowsRange(Convert.ToInt32(n1), Convert.ToInt32(n2), Type.Proportions);
            }



            rex1 = new Regex(strp3, RegexOptions.Singleline);

            mc = rex1.Matches(range);

            if (mc.Count > 0)
            {
                Match mt = mc[0];

                // Group "n" captures once per number, in order. For example, "4, 7,9" gives the
                // rows [4, 7, 9].
                Group g1 = mt.Groups["n"];

                int[] rows = new int[g1.Captures.Count];

                int i = 0;
                foreach (Capture cp in g1.Captures)
                {
                    rows[i] = Convert.ToInt32(cp.Value);

                    i++;
                }

                return new DataRowsRange(rows);
            }


            rex1 = new Regex(strp4, RegexOptions.Singleline);

            mc = rex1.Matches(range);

            if (mc.Count > 0)
            {
                return new DataRowsRange(DataRowsRange.Type.OddRows);
            }


            rex1 = new Regex(strp5, RegexOptions.Singleline);

            mc = rex1.Matches(range);

            if (mc.Count > 0)
            {
                return new DataRowsRange(DataRowsRange.Type.EvenRows);
            }


            // Anything else is taken as a filter expression. It is not checked until Process runs
            // it.
            return new DataRowsRange(range);
        }

        /// <summary>
        /// Turns the instance back into text that ParseRange accepts. Lists are joined without
        /// spaces, so "1, 2, 3" comes back as "1,2,3".
        /// </summary>
        public string Reconstruct()
        {
            switch (m_type)
            {
                case Type.EvenRows:
                    return "EVEN";

                case Type.OddRows:
                    return "ODD";

                case Type.RowRange:
                    return string.Format("{0}-{1}", m_From, m_To);

                case Type.Proportions:
                    return string.Format("{0}/{1}", m_SectionIndex, m_SectionDenominator);

                case Type.RowsList:
                    string[] rowsStr = new string[m_Rows.Length];
                    for (int i = 0; i < rowsStr.Length; i++) rowsStr[i] = m_Rows[i].ToString();

                    return string.Join(",", rowsStr);

                case Type.Filter:
                    return m_Filter;

                default:
                    return "";
            }
        }
        public DataRow[] Process(DataRow[] drs, out int[] rows)
        {
            rows = null;

            // For null input, rows stays null and an empty array is returned. For empty input, the
            // same array is returned.
            if (drs == null) return new DataRow[] { };

            if (drs.Length == 0) return drs;

            // The remainder goes one extra row at a time to the first sections. For example, with
            // 10 rows and denominator 3: drsPerSection is 3 and remainders is 1. Section 0 covers
            // 0–3, section 1 covers 4–6 and section 2 covers 7–9.
            if (m_type == Type.Proportions)
            {
                DataRowsRangeException ex = new DataRowsRangeException("Invalid proportion");

                if (m_SectionDenominator == 0) ex.AdditionalDetails = "Denominator is not configured.";

                if (m_SectionIndex >= m_SectionDenominator) ex.AdditionalDetails = string.Format("Outside of range: index exceeds number of sections - index={0};denominator={1}", m_SectionIndex, m_SectionDenominator);

                if (ex.AdditionalDetails.Length > 0) throw ex;

                int drsPerSection = drs.Length / m_SectionDenominator;
                int remainders = drs.Length % m_SectionDenominator;

                m_From = (m_SectionIndex * drsPerSection) + (m_SectionIndex >= remainders ? remainders : m_SectionIndex);

                int nRowsToHandle = drsPerSection + (m_SectionIndex < remainders ? 1 : 0);

                m_To = m_From + nRowsToHandle - 1;
            }


            // Each failing check overwrites the details, so only the last failing one is reported.
            // A valid 2-4 gives rows [2, 3, 4].
            if (m_type == Type.Proportions || m_type == Type.RowRange)
            {
                DataRowsRangeException ex = new DataRowsRangeException("Invalid range");

                if (m_To < m_From) ex.AdditionalDetails = string.Format("Ending row is left from starting row - from={0};to={1}", m_From, m_To);

                if (m_From > drs.Length - 1 || m_To > drs.Length - 1) ex.AdditionalDetails = string.Format("Range is outside of rows array - from={0};to={1};length={2}", m_From, m_To, drs.Length);

                if (m_From < 0 || m_To < 0) ex.AdditionalDetails = string.Format("Reference outside of rows array - from={0};to={1}", m_From, m_To);

                if (ex.AdditionalDetails.Length > 0) throw ex;

                rows = new int[m_To - m_From + 1];

                for (int i = m_From, j = 0; i <= m_To; i++, j++) rows[j] = i;
            }


            // Positions are zero-based. "ODD" takes indices 0, 2, 4…, which are the first, third
            // and later rows. With 5 rows this gives [0, 2, 4], which is ceil(5/2) entries.
            if (m_type == Type.OddRows)
            {
                rows = new int[drs.Length / 2 + (drs.Length % 2 == 0 ? 0 : 1)];

                for (int i = 0, j = 0; i < drs.Length; i += 2, j++) rows[j] = i;
            }

            // Takes indices 1, 3, … With 5 rows this gives [1, 3], which is floor(5/2) entries.
            if (m_type == Type.EvenRows)
            {
                rows = new int[drs.Length / 2];

                for (int i = 1, j = 0; i < drs.Length; i += 2, j++) rows[j] = i;
            }

            // List indices are not range-checked here. An index past the array makes the drs[r]
            // lookup below throw.
            if (m_type == Type.RowsList)
            {
                rows = m_Rows;
            }

            // An empty filter returns the input unchanged and leaves rows null. Otherwise the rows
            // are copied into a new DataSet so that Select can run. Each match's index in the
            // copied table is then used as its index into drs, so this depends on the copy keeping
            // the input order.
            if (m_type == Type.Filter)
            {
                if (m_Filter.Length == 0) return drs;

                DataSet ds = DataSetAssistant.TransferRows(drs, null);

                DataRow[] drsSel;

                try
                {
                    drsSel = ds.Tables[0].Select(m_Filter);
                }
                catch (Exception ex)
                {
                    // Errors in the filter expression are wrapped with the filter text, so the
                    // caller can see which expression failed.
                    DataRowsRangeException newex = new DataRowsRangeException("Failed to execute the filter expression", ex);
                    newex.AdditionalDetails = "Filter: " + m_Filter;
                    throw newex;
                }

                rows = new int[drsSel.Length];

                int i = 0;
                foreach (DataRow dr in drsSel)
                {
                    int j = dr.Table.Rows.IndexOf(dr);

                    rows[i] = j;

                    i++;
                }
            }


            // Output follows the order of rows, so a list with repeated or unsorted indices gives
            // repeated or reordered rows.
            if (rows.Length > 0)
            {
                DataRow[] ret = new DataRow[rows.Length];

                int i = 0;
                foreach (int r in rows)
                {
                    ret[i] = drs[r];

                    i++;
                }

                return ret;
            }
            else
            {
                return new DataRow[] { };
            }
        }
    }
}
