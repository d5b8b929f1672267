/*
 * DataRowsRange turns a short text spec into one of six row-selection kinds and applies it to an
 * array of DataRows. ParseRange tries the patterns in a fixed order ("a-b", "a/b", a comma list,
 * ODD, EVEN) and treats any other text as a DataTable filter expression. Reconstruct turns the
 * stored state back into that text form. Process works out an array of zero-based indexes, returns
 * it through its out parameter, and returns the matching rows in that order. For Proportions, each
 * Process call overwrites m_From and m_To, so the instance's state changes when it is used.
 */
using System;
using System.Text.RegularExpressions;
using System.Data;

namespace EVRIVIK.DataAccess
{
    [Serializable]
    public class DataRowsRange
    {
        [Serializable]
        public class DataRowsRangeException : EVRIVIK.Instrumentation.InstrumentedException
        {
            protected DataRowsRangeException(System.Runtime.Serialization.SerializationInfo si, System.Runtime.Serialization.StreamingContext sc) : base(si, sc) {   }
            public DataRowsRangeException(string message) : base(message) { }
            public DataRowsRangeException(string message, Exception inner) : base(message, inner) { }
        }

        public enum Type { RowRange, Proportions, RowsList, OddRows, EvenRows, Filter };

        Type m_type;
        /// <summary>
        /// For RowRange these are given inclusive zero-based bounds; for Proportions Process
        /// derives them from the section fields.
        /// </summary>
        int m_From = 0;
        int m_To = 0;
        int m_SectionIndex = 0;
        int m_SectionDenominator = 0;
        int[] m_Rows = new int[0];
        string m_Filter = "";

        /// <summary>
        /// Only RowRange (n1..n2) and Proportions (section n1 of n2) are accepted; any other kind
        /// throws with the arguments in AdditionalDetails.
        /// </summary>
        public DataRowsRange(int n1, int n2, Type tp)
        {
            switch (tp)
            {
                case Type.RowRange:                    
                    m_From = n1;
                    m_To = n2;
                    break;
                case Type.Proportions:
                    m_SectionIndex = n1;
                    m_SectionDenominator = n2;
                    break;
                default:
                    DataRowsRangeException ex = new DataRowsRangeException("Invalid range initialization");
                    ex.AdditionalDetails = "Type: " + tp.ToString() + "; n1=" + n1.ToString() + "; n2=" + n2.ToString();
                    throw ex;
            }
            m_type = tp;
        }

        /// <summary>
        /// The caller's array is kept by reference, and Process hands that same array back as its
        /// rows output.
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

        public DataRowsRange(Type tp)
        {
            if (tp != Type.OddRows && tp != Type.EvenRows)
            {
                DataRowsRangeException ex = new DataRowsRangeException("Invalid range initialization");
                ex.AdditionalDetails = "Type: " + tp.ToString() + "; expected OddRows or EvenRows";
                throw ex;
            }
            m_type = tp;
        }

        /// <summary>
        /// Null or empty text yields null rather than a range. The order of the tests matters:
        /// "3-5" is taken as a range before the list pattern is tried. A lone number such as "7"
        /// has no comma, so it falls through to the filter case. ODD and EVEN must be upper case
        /// because no IgnoreCase option is set. Digit runs too large for Int32 make Convert.ToInt32
        /// throw OverflowException.
        /// </summary>
        public static DataRowsRange ParseRange(string range)
        {
            if (range == null || range.Length == 0)
                return null;

            string RowsRangeExpression  = @"^\s*(?<n1>\d+)\s*-\s*(?<n2>\d+)\s*$";
            string ProportionExpression = @"^\s*(?<n1>\d+)\s*/\s*(?<n2>\d+)\s*$";
            // The repeated group adds one capture of "n" for each number, so "2, 5,9" yields
            // captures 2, 5 and 9 in that order.
            string IdListExpression     = @"^\s*((?<n>\d+)(,)\s*)+(?<n>\d+)\s*$";
            string OddExpression        = @"^\s*(ODD)\s*$";
            string EvenExpression       = @"^\s*(EVEN)\s*$";

            Regex rrx = new Regex(RowsRangeExpression, RegexOptions.Singleline);
            MatchCollection mtx = rrx.Matches(range);
            if (mtx.Count > 0)
            {
                Match mt = mtx[0];
                string sn1 = mt.Groups["n1"].Captures[0].Value;
                string sn2 = mt.Groups["n2"].Captures[0].Value;
                return new DataRowsRange(Convert.ToInt32(sn1), Convert.ToInt32(sn2), Type.RowRange);
            }

            Regex pr = new Regex(ProportionExpression, RegexOptions.Singleline);
            mtx = pr.Matches(range);
            if (mtx.Count > 0)
            {
                Match mt = mtx[0];
                string sn1 = mt.Groups["n1"].Captures[0].Value;
                string sn2 = mt.Groups["n2"].Captures[0].Value;
                return new DataRowsRange(Convert.ToInt32(sn1), Convert.ToInt32(sn2), Type.Proportions);
            }

            Regex ix = new Regex(IdListExpression, RegexOptions.Singleline);
            mtx = ix.Matches(range);
            if (mtx.Count > 0)
            {                
                Group g = mtx[0].Groups["n"];
                int[] nn = new int[g.Captures.Count];
                int n = 0;
                foreach(Capture c in g.Captures)
                {
                    nn[n] = Convert.ToInt32(c.Value);
                    n++;
                }
                return new DataRowsRange(nn);
            }

            Regex ox = new Regex(OddExpression, RegexOptions.Singleline);
            if (ox.Matches(range).Count > 0)
            {
                return new DataRowsRange(Type.OddRows);
            }

            Regex ex = new Regex(EvenExpression, RegexOptions.Singleline);
            if (ex.Matches(range).Count > 0)
            {
                return new DataRowsRange(Type.EvenRows);
            }

            return new DataRowsRange(range);
        }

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
                    string[] s = new string[m_Rows.Length];
                    for (int nr = 0; nr < s.Length; nr++)
                        s[nr] = m_Rows[nr].ToString();
                    return string.Join(",", s);
                case Type.Filter:
                    return m_Filter;
                default:
                    return "";
            }
        }

        /// <summary>
        /// Null input gives an empty array and empty input is returned as it is; in both cases rows
        /// stays null. An entry in the index array may appear more than once, and its row is then
        /// repeated in the output.
        /// </summary>
        public DataRow[] Process(DataRow[] drs, out int[] rows)
        {
            rows = null;
            if (drs == null)
                return new DataRow[0];
            if (drs.Length == 0)
                return drs;
            if (m_type == Type.Proportions)
            {
                // The exception is built before the checks and thrown only if a check set its
                // details. A later failing check replaces the text set by an earlier one.
                DataRowsRangeException ex = new DataRowsRangeException("Invalid proportion");
                if (m_SectionDenominator == 0)
                    ex.AdditionalDetails = "Denominator is not configured.";
                if (m_SectionIndex >= m_SectionDenominator)
                    ex.AdditionalDetails = string.Format("Outside of range: index exceeds number of sections - index={0};denominator={1}",m_SectionIndex, m_SectionDenominator);
                if(ex.AdditionalDetails.Length > 0)
                    throw ex;

                // The rows are split into near-equal sections, and the first (Length %
                // denominator) sections each take one extra row. Example with 10 rows and 3
                // sections: nLength=3 and nRemainder=1, so index 0 gives 0..3, index 1 gives 4..6
                // and index 2 gives 7..9.
                int nLength = drs.Length / m_SectionDenominator;
                int nRemainder = drs.Length % m_SectionDenominator;
                m_From = m_SectionIndex * nLength + (m_SectionIndex >= nRemainder ? nRemainder : m_SectionIndex);
                // With fewer rows than sections, a late section gets nn=0, so m_To ends up below
                // m_From and the range check below throws.
                int nn = nLength + (m_SectionIndex < nRemainder ? 1 : 0);
                m_To =  m_From + nn - 1;
            }
            if (m_type == Type.Proportions || m_type == Type.RowRange)
            {
                DataRowsRangeException ex = new DataRowsRangeException("Invalid range");
                if (m_To < m_From)
                    ex.AdditionalDetails = string.Format("Ending row is left from starting row - from={0};to={1}", m_From, m_To);
                // The bounds are inclusive, so both must be below drs.Length.
                if (m_From >= drs.Length || m_To >= drs.Length)
                    ex.AdditionalDetails = string.Format("Range is outside of rows array - from={0};to={1};length={2}", m_From, m_To, drs.Length);
                if(m_From < 0 || m_To < 0)
                    ex.AdditionalDetails = string.Format("Reference outside of rows array - from={0};to={1}", m_From, m_To);
                if (ex.AdditionalDetails.Length > 0)
                    throw ex;

                rows = new int[m_To - m_From + 1];
                for (int n = m_From, n0 = 0; n <= m_To; n++, n0++)
                    rows[n0] = n;
            }
            if (m_type == Type.OddRows)
            {
                // ODD means the first, third and so on rows, which are the even zero-based
                // indexes. For 5 rows this gives 3 entries: 0, 2 and 4.
                rows = new int[drs.Length / 2 + (drs.Length % 2 == 0 ? 0 : 1)];
                for (int n=0, n0=0; n< drs.Length; n += 2, n0++)
                    rows[n0] = n;
            }
            if (m_type == Type.EvenRows)
            {
                // For 5 rows this gives 2 entries: 1 and 3.
                rows = new int[drs.Length / 2];
                for (int n = 1, n0 =0; n < drs.Length; n += 2, n0++)
                    rows[n0] = n;
            }
            if (m_type == Type.RowsList)
            {
                // The list entries are not checked here; an entry outside drs makes the copy loop
                // below throw IndexOutOfRangeException.
                rows = m_Rows;
            }
            if (m_type == Type.Filter)
            {
                // An empty filter returns the input unchanged and leaves rows null.
                if (m_Filter.Length == 0)
                    return drs;
                DataSet dsTemp = DataSetAssistant.TransferRows( drs, null );
                DataRow[] x;
                try
                {
                    x = dsTemp.Tables[0].Select(m_Filter);
                }
                catch (Exception ex)
                {
                    // Any failure from Select, such as a syntax error or an unknown column, is
                    // wrapped with the filter text attached.
                    throw new DataRowsRangeException("Failed to execute the filter expression", ex) { AdditionalDetails = "Filter: "+m_Filter };
                }
                rows = new int[x.Length];
                int n = 0;
                foreach (DataRow dr in x)
                {
                    // The selected row's position in the temporary table's Rows is used as an
                    // index into drs in the copy loop below.
                    int nRow = dr.Table.Rows.IndexOf(dr);
                    rows[n] = nRow;
                    n++;
                }
            }

            // Every type that reaches this point has set rows, so only an empty selection takes
            // the empty-array path.
            if (rows.Length != 0)
            {
                DataRow[] drOut = new DataRow[rows.Length];
                int n0 = 0;
                foreach (int n in rows)
                {
                    drOut[n0] = drs[n];
                    n0++;
                }
                return drOut;
            }
            return new DataRow[0];
        }

    }
}
