/*
 * Turns rows of a DataTable into fixed-length text lines laid out by the record definitions of a
 * MetaData object. One of the Init methods must run first: it loads the metadata and, by
 * reflection, registers the custom processors in the library's own assembly that have a public
 * parameterless constructor. ExportRow builds a RenderAdapter whose buffer starts as spaces of the
 * record's length. It then writes each field through the default Render, or, for fields with a
 * custom rule, through the processor whose full type name equals the field's callback name. Export
 * writes an optional header line and then one line per row, each optionally preceded by a numbered
 * ruler line from GenerateDebugRow.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Data;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml;
using EVRIVIK.Common;
using EVRIVIK.DataAccess;

namespace EVRIVIK.IO.FixedLength.Export
{
    public class Engine
    {
        #region Private Data
        /// <summary>
        /// Null until an Init method runs; ExportRow, GenerateDebugRow and HeaderRow check it and
        /// throw MetaDataException otherwise.
        /// </summary>
        private MetaData m_metadata;
        #endregion

        #region Initialization

        /// <summary>
        /// NoInlining on these methods keeps each frame on the call stack for
        /// Assembly.GetCallingAssembly in AddCallbacks(), which could report a different assembly
        /// if the JIT inlined a frame away.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Init(string strMetaDataFileName)
        {
            m_metadata = new MetaData(strMetaDataFileName);
            _Init();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Init(XmlDocument docMD)
        {
            m_metadata = new MetaData(docMD);
            _Init();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InitFromText(string strMetaDataText)
        {
            m_metadata = new MetaData(strMetaDataText, false);
            _Init();
        }

        /// <summary>
        /// Scans the assembly that contains this engine, because AddCallbacks() is called from
        /// here; processors in other assemblies need AddCallbacks(asm) or AddCallback.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void _Init()
        {
            AddCallbacks();
        }
        #endregion

        #region Processor collection
        /// <summary>
        /// Keyed by the processor's full type name, which a field's CallBackFunctionName must match
        /// exactly, for example "EVRIVIK.IO.FixedLength.Export.ToUpper".
        /// </summary>
        Dictionary<string, ICustomExportProcessor> m_Processors = new Dictionary<string, ICustomExportProcessor>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddCallback(ICustomExportProcessor processor)
        {
            string strName = processor.GetType().FullName;

            // The first instance registered under a type name is kept and later ones of the same
            // type are ignored, so repeated Init calls do not throw.
            if (!m_Processors.ContainsKey(strName))
                m_Processors.Add(strName, processor);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddCallbacks(Assembly asm)
        {
            foreach (Type t in asm.GetTypes())
            {
                // is it an interface of the type we are lookign for?
                bool isICustomProcessor = false;
                // GetInterfaces also returns interfaces inherited from base classes, so subclasses
                // of a processor qualify as well.
                foreach (Type iFace in t.GetInterfaces())
                {
                    if (iFace.Equals(typeof(ICustomExportProcessor)))
                    {
                        isICustomProcessor = true;
                        break;
                    }
                }

                if (isICustomProcessor)
                {
                    // if it is - create an instance of the object and save it away...
                    ConstructorInfo ci = t.GetConstructor(new Type[0]);
                    if (ci != null)
                    {
                        object o = null;

                        // A constructor that throws does not stop the scan; the failure is only
                        // written to Trace and that type is left unregistered.
                        try
                        {
                            o = ci.Invoke(new object[0]);

                            if (o != null)
                                AddCallback((ICustomExportProcessor)o);
                        }
                        catch (System.Exception e)
                        {
                            System.Diagnostics.Trace.WriteLine("EVRIVIK.IO.FixedLength.Export - cannot create a callback:\n" + e.ToString());
                        }
                    }
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddCallbacks()
        {
            // Registers processors from the assembly that called this method; NoInlining keeps
            // this frame so that the caller is the one reported.
            AddCallbacks(Assembly.GetCallingAssembly());
        }
        #endregion

        #region Export Methods
        /// <summary>
        /// Holds the output line for one record while fields are written into it. Each write
        /// overwrites characters in place at 1-based positions, so any position no field writes
        /// stays a space.
        /// </summary>
        public class RenderAdapter
        {
            MetaData.Record m_Record = null;

            StringBuilder m_Target = new StringBuilder();

            internal RenderAdapter(MetaData.Record rec)
            {
                m_Record = rec;

                Init(rec.Length);
            }

            private void Init(int nRecordLength)
            {
                // Makes the buffer exactly the record length; later writes replace characters and
                // never change the length, so a write past the end throws from the StringBuilder
                // indexer.
                m_Target.Append(new string(' ', nRecordLength));
            }

            /// <summary>
            /// Provide a record whose field we should be rendering
            /// </summary>
            public MetaData.Record Record
            {
                get { return m_Record; }
            }

            /// <summary>
            /// Use this to get a field from our own record
            /// </summary>
            /// <param name="fieldName"></param>
            /// <returns></returns>
            public MetaData.Field GetField(string fieldName)
            {
                if (m_Record == null)
                    return null;
                return (MetaData.Field)m_Record[fieldName];
            }

            public string RenderedRow
            {
                get
                {
                    return m_Target.ToString();
                }
            }


            /// <summary>
            /// Generic method to get data value from DataRow as described by the MetaData Column
            /// </summary>
            /// <param name="dr"></param>
            /// <param name="column"></param>
            /// <returns></returns>
            public static ValueAssistant DataToExport(DataRow dr, MetaData.Field column)
            {
                try
                {
                    // A non-empty DataSetColumnName reads that column from the row; otherwise the
                    // field's Const value is used, so a field without a source column renders a
                    // fixed literal.
                    return (column.DataSetColumnName.Length > 0) ?
                        ((ValueCollectionAssistant)DataRowAssistant.Get(dr))[(object)column.DataSetColumnName] :
                        StringValue.Get(column.Const);
                }
                catch (Exception x)
                {
                    // Any exception from the lookup is rethrown as FLExportException with the
                    // original as its inner exception.
                    throw new FLExportException("Data source is missing.", x);
                }
            }

            /// <summary>
            /// Renders the column value from this data row. Uses Value Assistant for data mapping.
            /// <seealso cref="ValueAssistant"/>
            /// </summary>
            /// <param name="dr"></param>
            /// <param name="column"></param>
            /// <returns></returns>
            public string Render(DataRow dr, MetaData.Field column)
            {
                // Checks that the field belongs to this adapter's record before reading data, then
                // renders with the field's own padding character and alignment.
                ValidateField(column);
                return Render(((string)DataToExport(dr, column)), column);
            }

            /// <summary>
            /// Renders the column value for this data row (where other column value comes from). Uses Value Assistant for data mapping.
            /// <seelso cref="ValueAssistant"/>
            /// </summary>
            /// <param name="dr"></param>
            /// <param name="colDataSource"></param>
            /// <param name="colRenderDestination"></param>
            /// <returns></returns>
            public string Render(DataRow dr, MetaData.Field colDataSource, MetaData.Field colRenderDestination)
            {
                // Reads the value through one field's source and writes it at another field's
                // position; both fields must belong to this record.
                ValidateField(colDataSource);
                ValidateField(colRenderDestination);
                return Render(((string)DataToExport(dr, colDataSource)), colRenderDestination);
            }

            /// <summary>
            /// Renders a data column with no translation surgery. Will simply truncate the render value if too long.
            /// </summary>
            /// <param name="strData"></param>
            /// <param name="column"></param>
            /// <returns></returns>
            public string Render(string strData, MetaData.Field column)
            {
                ValidateField(column);
                return Render(strData, column.StartPos, column.Length, column.PaddingChar, column.ExportAlignment);
            }

            /// <summary>
            /// Renders the data from the position to the end of data
            /// </summary>
            /// <param name="strData"></param>
            /// <param name="nStartPos"></param>
            /// <returns></returns>
            public string Render(string strData, int nStartPos)
            {
                // Uses the data's own length as the width, so the whole string is written from
                // nStartPos on, as GenerateDebugRow does for its markers.
                return Render(strData, nStartPos, strData.Length);
            }

            /// <summary>
            /// Renders the data starting at nStartPos (1-based) for nLength chars
            /// </summary>
            /// <param name="strData"></param>
            /// <param name="nStartPos"></param>
            /// <param name="nLength"></param>
            /// <returns></returns>
            public string Render(string strData, int nStartPos, int nLength)
            {
                return Render(strData, nStartPos, nLength, ' ', MetaData.Field.Alignment.Left);
            }

            /// <summary>
            /// Renders the data starting at nStartPos (1-based) for nLength chars and with padding charater and alignment
            /// </summary>
            /// <param name="strData"></param>
            /// <param name="nStartPos"></param>
            /// <param name="nLength"></param>
            /// <returns></returns>
            public string Render(string strData, int nStartPos, int nLength, char chPaddingChar, MetaData.Field.Alignment alignment)
            {
                // Padding is skipped for left alignment with spaces, because the buffer already
                // holds spaces after the written text and the result is the same.
                if (alignment != MetaData.Field.Alignment.Left || chPaddingChar != ' ')
                {
                    // Only shorter values are padded; longer ones keep their full text and are cut
                    // by the write loop below.
                    if (strData.Length < nLength)
                    {
                        #region Do padding appropriately based on where to be aligned to
                        if (alignment == MetaData.Field.Alignment.Left)
                            strData = strData.PadRight(nLength, chPaddingChar);
                        else if (alignment == MetaData.Field.Alignment.Right)
                            strData = strData.PadLeft(nLength, chPaddingChar);
                        else if (alignment == MetaData.Field.Alignment.Center)
                        {
                            // For centering, the extra padding goes to the left when the gap is
                            // odd: "abc" in 6 with '-' gives diff 3, ceil 1, floor 2, so PadRight
                            // to 4 and then PadLeft to 6 yield "--abc-".
                            int diff = nLength - strData.Length;
                            int ceil = diff / 2;
                            int floor = diff - ceil;

                            strData = strData.PadRight(strData.Length + ceil, chPaddingChar).PadLeft(strData.Length + ceil + floor, chPaddingChar);
                        }
                        #endregion
                    }
                }

                #region Render out the value
                // Start 1 writes to buffer index 0. At most nLength characters are written, so
                // "ABCDEFG" in a 5-wide field at position 3 fills positions 3..7 with "ABCDE".
                int p = nStartPos; // position of insertion (for 1 start index)
                for (int nPos = 0; nPos < strData.Length && nPos < nLength; nPos++)
                    m_Target[p++ - 1] = strData[nPos];
                #endregion

                // Returns the padded text before the length cut, which can be longer than what
                // went into the buffer.
                return strData;
            }

            /// <summary>
            /// Renders a data column with translation to external representaion (padding)
            /// </summary>
            /// <param name="strData"></param>
            /// <param name="chPaddingChar"></param>
            /// <param name="alignment"></param>
            /// <returns></returns>
            public string Render(DataRow dr, MetaData.Field column, char chPaddingChar, MetaData.Field.Alignment alignment)
            {
                ValidateField(column);
                return Render(((string)DataToExport(dr, column)), column, chPaddingChar, alignment);
            }

            /// <summary>
            /// Renders a data value into a character position
            /// </summary>
            /// <param name="strData"></param>
            /// <param name="nCharPosition"></param>
            public string Render(string strData, MetaData.Field column, char chPaddingChar, MetaData.Field.Alignment alignment)
            {
                ValidateField(column);
                return Render(strData, column.StartPos, column.Length, chPaddingChar, alignment);
            }

            /// <summary>
            /// Without a record there is nothing to compare, so the check is skipped; otherwise a
            /// field from another record is refused, because its positions describe a different
            /// layout.
            /// </summary>
            private void ValidateField(MetaData.Field column)
            {
                if (m_Record == null)
                    return;

                if (!column.Record.Equals(m_Record))
                {
                    MetaDataException mdx = new MetaDataException("Rendering of columns from different records is not allowed.");
                    mdx.AdditionalDetails = "Record: <" + m_Record.Type + "> Field: <" + column.Identity + ">";
                    throw mdx;
                }
            }

        }

        public string ExportRow(DataRow dr, string strRecType, bool bDebug = false)
        {
            if (m_metadata == null)
                throw new MetaDataException("Meta data not initialized");

            MetaData.Record rec = (MetaData.Record)m_metadata[strRecType];
            RenderAdapter ra = new RenderAdapter(rec);

            // A custom rule needs a processor registered under exactly the callback name; if none
            // is found, CallbackException is thrown and the default rendering is not used.
            foreach (MetaData.Field column in rec.Columns)
            {
                if (column.Type == MetaData.Field.RuleType.Custom)
                {
                    string strCallBack = column.CallBackFunctionName;
                    ICustomExportProcessor proc = null;

                    m_Processors.TryGetValue(strCallBack, out proc);

                    if (proc == null)
                        throw new CallbackException("Callback is missing: " + strCallBack);

                    proc.TransformData(dr, ra, column);
                }
                else
                    ra.Render(dr, column);
            }

            // In debug mode a '<' marks the end of the line so trailing spaces can be seen.
            return bDebug ? (ra.RenderedRow + "<") : ra.RenderedRow;
        }

        public string GenerateDebugRow(string strRecType)
        {
            if (m_metadata == null)
                throw new MetaDataException("Meta data not initialized");

            MetaData.Record rec = (MetaData.Record)m_metadata[strRecType];
            RenderAdapter ra = new RenderAdapter(rec);

            // The '-' padding fills all rec.Length positions, giving a dash baseline that the
            // markers below overwrite.
            ra.Render("-", 1, rec.Length, '-', MetaData.Field.Alignment.Left);

            // Marks every fifth position with '|'.
            for (int i = 5; i <= rec.Length; i += 5)
                ra.Render("|", i);

            // Writes each multiple of ten so that its last digit sits on that position,
            // overwriting the '|' there; a 20-character record gives "----|---10----|---20".
            for (int i = 10; i <= rec.Length; i += 10)
            {
                string strPos = i.ToString();
                int nStartPos = (i - strPos.Length + 1);
                ra.Render(strPos, nStartPos);
            }
            return ra.RenderedRow + "<";
        }

        public string HeaderRow(string strRecType, bool bDebug = false)
        {
            if (m_metadata == null)
                throw new MetaDataException("Meta data not initialized");

            MetaData.Record rec = (MetaData.Record)m_metadata[strRecType];
            RenderAdapter ra = new RenderAdapter(rec);

            // Each field's name is written at the field's position with its padding and alignment
            // and cut to its length, so long names appear truncated.
            foreach (MetaData.Field field in rec.Columns)
                ra.Render(field.Name, field);

            return bDebug ? (ra.RenderedRow + "<") : ra.RenderedRow;
        }

        public void Export(DataTable dt, string strRecType, TextWriter tw, bool bHeader = false, bool bDebug = false)
        {
            // The header is written once before all rows, even when the table is empty; with
            // bDebug a ruler line comes before every data row and each line ends with '<'.
            if (bHeader)
                tw.WriteLine(HeaderRow(strRecType, bDebug));

            foreach (DataRow dr in dt.Rows)
            {
                if (bDebug)
                    tw.WriteLine(GenerateDebugRow(strRecType));

                tw.WriteLine(ExportRow(dr, strRecType, bDebug));
            }
        }
        #endregion
    }
}
