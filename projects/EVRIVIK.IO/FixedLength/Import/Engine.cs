/*
 * Parses fixed-width text lines into DataRows, using a MetaData description of record types and
 * their fields. One of the Init methods must run first: it loads the metadata, creates a
 * LoadContext for each record type, and registers custom field processors found in the engine's
 * own assembly. ReadDataSet handles files that mix record types: it identifies each line's type
 * from the row-type descriptor field and fills child rows with the last key value stored for their
 * parent type. ReadDataTable and ReadThrough read lines of a type known in advance. Rows are
 * reported through OnRowImported or a supplied handler, and either one can stop the reading.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Data;
using System.Xml;
using System.Runtime.CompilerServices;
using System.Reflection;
using System.Diagnostics;
using EVRIVIK.Common;

using EVRIVIK.DataAccess;
namespace EVRIVIK.IO.FixedLength.Import
{
    /// <summary>
    /// An instance holds the loaded metadata, the per-type key values from the last lines read, and
    /// the registered processors, so its state carries over from one read to the next.
    /// </summary>
    public class Engine
    {///Import Engine is a class to process a text file
     ///which contains data in fixed width fields
        public class RowImportedEventArg
        {
            /// <summary>
            /// Only ReadThrough sets Type. Handlers set Stop to end the read after the current row.
            /// </summary>
            public string Type;
            public int RowNo;
            public bool Stop;
            public DataRow DR;
            /// <summary>
            /// Each conversion creates a fresh argument with Stop false, so handlers can be handed
            /// a DataRow directly.
            /// </summary>
            public static implicit operator RowImportedEventArg(DataRow dr)
            {
                return new RowImportedEventArg() { DR = dr };
            }
        }
        public delegate void OnRowImportedHandler(RowImportedEventArg dr);
        /// <summary>
        /// /This event may be handled by the external application code to post-process
        /// the loaded data row - usually in order to export the data row(s) into 
        /// some DBMS table. Note that the table schema may be different from the schema of 
        /// the loaded dataset.
        /// </summary>
        public event OnRowImportedHandler OnRowImported;
        /// <summary>
        /// Also - there may be custom processing needed to parse the individual fields.
        /// This event is generated when such field is encountered, thus allowing
        /// the external handling of this situation.
        /// </summary>
        /// 
        public delegate object OnReadDataHandler(string strInputLine,MetaData.Field column, out bool bHandled);
        /// <summary>
        /// A handler that sets bHandled to true supplies the field value as is, which bypasses the
        /// length check, the processors and the type conversion in ReadField.
        /// </summary>
        public event OnReadDataHandler OnDataRead;
        #region top-level entry : read text file, convert it to DataTable
        public DataSet ReadDataSet(TextReader rdr)
        {
            DataSet l_ds = m_metadata.CreateDataSet();
            string strText;
            DataRow drPrevLoadedRecord = null; // we may load 2+ record types, but we only care for the last of every type
            int l_nRowNo = 0;
            while ((strText = rdr.ReadLine()) != null)
            {
                l_nRowNo++;
                MetaData.Record m = TestRowType(strText);
                // The line length must equal the record length exactly; otherwise the exception
                // carries the line number, the type and the actual length.
                if (strText.Length != m.Length)
                {
                    FLImportException e = new FLImportException("Loaded string does not correspond to the record specification");
                    e.AddAdditionalDetailsEntry("Record #", l_nRowNo.ToString());
                    e.AddAdditionalDetailsEntry("Record type", m.Type);
                    e.AddAdditionalDetailsEntry("Loaded length", strText.Length.ToString());
                    throw e;
                }
                DataTable drTgt = l_ds.Tables[m.DataSetTable];
                bool l_bIsNew = true;
                if (drPrevLoadedRecord != null)
                {
                    // The check compares table names, so different record types that map to the
                    // same table also merge into one row.
                    if (drPrevLoadedRecord.Table.TableName == m.DataSetTable)
                        l_bIsNew = false;
                    else if (OnRowImported != null)
                    {
                        RowImportedEventArg l_e = drPrevLoadedRecord;
                        l_e.RowNo = l_nRowNo;
                        OnRowImported(l_e);
                        // After Stop the current line is not read and the final handler call below
                        // is skipped, since the reported row has already been handed over.
                        if (l_e.Stop) { drPrevLoadedRecord = null; break; } // if Stop, caller is not interested in further rows
                    }
                }

                DataRow dr = l_bIsNew ? drTgt.NewRow() : drPrevLoadedRecord;
                ReadRow(strText, m, dr);
                if (l_bIsNew) drTgt.Rows.Add(dr);
                drPrevLoadedRecord = dr;
            }
            // Skipped for an empty file, and after a Stop, which clears drPrevLoadedRecord.
            if (OnRowImported != null && drPrevLoadedRecord != null)
            {             
                RowImportedEventArg l_e = drPrevLoadedRecord;
                l_e.RowNo = l_nRowNo;
                OnRowImported(l_e); // handle last record - no previous
            }
            return l_ds;
        }
        public DataSet ReadDataSet(TextReader rdr, string type, int nMaxRowsToRead=-1)
        {
            DataTable dt = ReadDataTable(rdr, type, nMaxRowsToRead);
            DataSet ds = new DataSet()
            {
                Tables = { dt }
            };
            return ds;
        }
        /// <summary>
        /// Every line must be of the given type. nMaxRowsToRead of -1 means no limit, and the limit
        /// is checked only after the handler has run. RowNo equals the row count, which is also the
        /// line number. A Stop keeps the current row in the table.
        /// </summary>
        public DataTable ReadDataTable(TextReader rdr, string type, int nMaxRowsToRead=-1)
        {
            MetaData.Record m = (MetaData.Record)(m_metadata[type]);
            DataTable dt = m.CreateDataTable(null);
            string strText;
            while ((strText = rdr.ReadLine())!=null)
            {
                if (strText.Length != m.Length)
                {
                    FLImportException e = new FLImportException("Loaded string does not correspond to the record specification");
                    e.AddAdditionalDetailsEntry("Record #", (dt.Rows.Count+1).ToString());
                    e.AddAdditionalDetailsEntry("Record type", type);
                    e.AddAdditionalDetailsEntry("Loaded length", strText.Length.ToString());
                    throw e;
                }
                DataRow dr = dt.NewRow();
                ReadRow(strText, m, dr);
                dt.Rows.Add(dr);
                if (OnRowImported != null)
                {
                    RowImportedEventArg l_e = dr;
                    l_e.RowNo = dt.Rows.Count;
                    OnRowImported(l_e);
                    if (l_e.Stop)  break; // if Stop, caller is not interested in further rows
                }

                if (nMaxRowsToRead != -1 && dt.Rows.Count >= nMaxRowsToRead) break;
            }
            return dt;
        }
        public int ReadThrough(TextReader rdr, string type, OnRowImportedHandler rowHandler = null)
        {
            return ReadThrough(rdr, new string[] { type }, rowHandler);
        }
        /// <summary>
        /// The type is chosen from the first line only: the listed types are tried in order, and
        /// the first one whose length matches wins. If none matches, m stays at the last type
        /// tried, and the length check throws with the joined type list as the reported type.
        /// </summary>
        public int ReadThrough(TextReader rdr, string[] types, OnRowImportedHandler rowHandler=null)
        {
            // A passed rowHandler takes precedence over the OnRowImported event.
            if (rowHandler == null && OnRowImported == null)
                throw new InvalidOperationException("Row handler is required for this operation");
            MetaData.Record m = null;
            DataTable dt = null;
            string strText;
            int ln = 0;
            string xType = string.Join(", ", types);
            while ((strText = rdr.ReadLine()) != null)
            {
                ln++;
                if (ln == 1)
                {
                    foreach (string xtype in types)
                    {
                        m = (MetaData.Record)(m_metadata[xtype]);
                        if (strText.Length == m.Length)
                        {
                            xType = xtype;
                            dt = m.CreateDataTable(null);
                            break;
                        }
                    }
                }

                if (strText.Length != m.Length)
                {
                    FLImportException e = new FLImportException("Loaded string does not correspond to the record specification");
                    e.AddAdditionalDetailsEntry("Record #", ln.ToString());
                    e.AddAdditionalDetailsEntry("Record type", xType);
                    e.AddAdditionalDetailsEntry("Loaded length", strText.Length.ToString());
                    throw e;
                }
                DataRow dr = dt.NewRow();
                ReadRow(strText, m, dr);
                dt.Rows.Add(dr);
                RowImportedEventArg l_e = dr;
                l_e.RowNo = ln;
                l_e.Type = xType;
                if (rowHandler != null)
                {
                    rowHandler(l_e);
                }
                else
                {
                    OnRowImported(l_e);
                }
                if (l_e.Stop) break; // if Stop, caller is not interested in further rows

                // The row is removed right after the handler returns, so memory use does not grow
                // with the file. Handlers must copy any values they need before returning. The
                // return value counts every line read, including the one on which Stop was set.
                dr.Delete(); dt.AcceptChanges(); // free mem- throw away all loaded rows
            }
            return ln;
        }
        #endregion
        /// <summary>
        /// The returned row belongs to a throwaway table with the type's schema. Reading it still
        /// updates that type's stored key values, through ReadRow.
        /// </summary>
        public DataRow ReadDataRow(string strRow, string type)
        {
            MetaData.Record m = (MetaData.Record)(m_metadata[type]);
            DataTable dt = m.CreateDataTable(null);
            DataRow dr = dt.NewRow();
            ReadRow(strRow, m, dr);
            dt.Rows.Add(dr);
            return dr;
        }

        /// <summary>
        /// Unlike ReadRow, this reads a single field and leaves the stored key values untouched.
        /// </summary>
        public object ReadDataField(string strRow, string type, string field)
        {
            MetaData.Field fld = (MetaData.Field)(((MetaData.Record)m_metadata[type])[field]);
            return ReadField(strRow, fld);
        }
        public DataTable CreateDataTable(string type)
        {
            MetaData.Record m = (MetaData.Record)(m_metadata[type]);
            return m.CreateDataTable(null);
        }
        /// <summary>
        /// The target row's table must contain every DataSetColumn that the type's fields name.
        /// </summary>
        public void PopulateDataRow(string strRow, string type, DataRow dr)
        {
            ReadRow(strRow, type, dr);
        }
        public DataRow AppendDataRow(string strRow, string type, DataTable dt)
        {
            DataRow dr = dt.NewRow();
            PopulateDataRow(strRow, type, dr);
            dt.Rows.Add(dr);
            return dr;
        }
        /// <summary>
        /// Uses the descriptor field's text from the line as the metadata key for the record type;
        /// an unknown type throws.
        /// </summary>
        private MetaData.Record TestRowType(string strRow)
        {
            MetaData.Field fldRowTypeTest = m_metadata.RowTypeDescriptor;
            if (fldRowTypeTest == null)
                throw new FLImportException("Row descriptor is not specified.");
            string strType = ReadField(strRow, fldRowTypeTest).ToString();
            BaseMetaData.BRecord m = m_metadata[strType];
            if (m == null)
                throw new FLImportException("Row type is referred but not defined in meta data") { AdditionalDetails = strType };
            return (MetaData.Record)m;
        }

        private void ReadRow(string strRow, string srcType, DataRow drTgt)
        {
            // find corresponding Record object in meta data
            MetaData.Record mr = (MetaData.Record)m_metadata[srcType];
            ReadRow(strRow, mr, drTgt);
        }
        /// <summary>
        /// Order matters here. Every field is read first; then a child row takes its parent key
        /// from the parent type's stored values; then this row's own key values are stored for
        /// later children. A child line that comes before any parent line therefore gets the
        /// initial empty string. Any failure, including an FLImportException thrown by ReadField,
        /// is wrapped with the original exception as the inner one.
        /// </summary>
        private void ReadRow(string srcRow, MetaData.Record rec, DataRow drTgt)
        {
            try
            {
                foreach (MetaData.Field fld in rec.Columns)
                {
                    drTgt[fld.DataSetColumn] = ReadField(srcRow, fld);
                }

                if (rec.ParentType.Length > 0)
                {
                    // Takes the parent key from the stored load context, whose values begin as
                    // empty strings set up by _Init; the column may be the child's own field or the
                    // foreign key column added for it.
                    drTgt[rec.ParentKeyField.DataSetColumn] = ReadLoadedValue(rec.ParentType, rec.ParentKeyFieldName);
                }

                foreach (string key in rec.KeyFields)
                {
                    UpdateLoadedValue(rec.Type, key, drTgt[((MetaData.Field)rec[key]).DataSetColumn].ToString());
                }
            }
            catch (Exception ex)
            {
                throw new FLImportException("Data row does not correspond to record schema.", ex)
                {
                    AdditionalDetails = ""
                };
            }
        }

        /// <summary>
        /// Tries sources in order: the OnDataRead handler, then a processor registered under
        /// CallBackFunctionName, then plain substring parsing. If no processor is registered under
        /// that name, the field falls through to plain parsing. StartPos is 1-based: StartPos 5 and
        /// Length 3 give Substring(4, 3), which is characters 5 to 7.
        /// </summary>
        private object ReadField(string strRow, MetaData.Field fld)
        {
            if (OnDataRead != null)
            {
                bool bHandled;
                object l_val = OnDataRead(strRow, fld, out bHandled);
                if (bHandled)
                    return l_val;
            }

            if (fld.EndPos > strRow.Length)
                throw new FLImportException("Row does not correspond to the metadata.") { AdditionalDetails = strRow };

            object ret;
            if (fld.CallBackFunctionName.IsNotEmpty())
            {
                ICustomImportProcessor proc = null;
                m_Processors.TryGetValue(fld.CallBackFunctionName, out proc);
                if (proc != null)
                {
                    ret = proc.ReadData(strRow, fld);
                    return ret;
                }
            }

            string rawField = strRow.Substring(fld.StartPos - 1, fld.Length);
            if (fld.DataType.Equals(typeof(string)))
            {
                ret = rawField;
                if (fld.Trim) ret = rawField.Trim();
            }
            else
            {
                // Non-string fields have their raw text, untrimmed, converted to the field's
                // DataType.
                ret = rawField.AssistedStringValue().ToType(fld.DataType);
            }
            return ret;
        }
        /// <summary>
        /// Holds the last value read for each key field of one record type. Only keys declared when
        /// it is built are stored: reading an unknown name returns null, and setting one is
        /// ignored.
        /// </summary>
        private class LoadContext
        {
            private Dictionary<string, string> m_keyValues = new Dictionary<string, string>();
            public LoadContext(MetaData.Record rec)
            {
                foreach (string key in rec.KeyFields)
                {
                    m_keyValues.Add(key, "");
                }
            }
            public string this[string strFieldName]
            {
                get
                {
                    if (m_keyValues.ContainsKey(strFieldName))
                    {
                        return m_keyValues[strFieldName];
                    }
                    return null;
                }
                set
                {
                    if (m_keyValues.ContainsKey(strFieldName))
                    {
                        m_keyValues[strFieldName] = value;
                    }
                }
            }
        }
        /// <summary>
        /// Keyed by record type and filled by _Init. Looking up a type that is not in the
        /// dictionary throws KeyNotFoundException.
        /// </summary>
        private Dictionary<string, LoadContext> m_loadContexts = new Dictionary<string, LoadContext>();
        private LoadContext GetContext(string type)
        {
            return m_loadContexts[type];
        }
        private string ReadLoadedValue(string type, string field)
        {
            return GetContext(type)[field];
        }
        private void UpdateLoadedValue(string type, string field, string val)
        {
            GetContext(type)[field] = val;
        }
        private MetaData m_metadata;
        /// <summary>
        /// Each instance can be initialised only once, because _Init adds every type with
        /// Dictionary.Add, which throws on a key that is already present.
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
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void _Init()
        {
            foreach (MetaData.Record rec in m_metadata.Types)
            {
                m_loadContexts.Add(rec.Type, new LoadContext(rec) );
            }
            AddCallbacks();
        }
        /// <summary>
        /// Treats each line as the record length plus two characters and takes row as zero-based. A
        /// header line counts as one more line of the same length. For example, with length 100,
        /// row 3 and a header, the result is 102 × 4 = 408.
        /// </summary>
        public int RowBeginPosition(string type, int row, bool bHasHeader)
        {
            return (((MetaData.Record)m_metadata[type]).Length + 2) * (row + (bHasHeader ? 1 : 0));
        }
        #region Callback processing
        /// <summary>
        /// Keyed by the processor's full type name. ReadField looks processors up by
        /// CallBackFunctionName, so that name must equal the full type name.
        /// </summary>
        private Dictionary<string, ICustomImportProcessor> m_Processors = new Dictionary<string, ICustomImportProcessor>();
        public interface ICustomImportProcessor
        {
            object ReadData(string strRow, MetaData.Field field);
        }

        /// <summary>
        /// When two processors share a type name, the first one registered is kept and later ones
        /// are ignored.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddCallback(ICustomImportProcessor processor)
        {
            string f = processor.GetType().FullName;
            if (!m_Processors.ContainsKey(f))
                m_Processors.Add(f, processor);

        }
        /// <summary>
        /// GetInterfaces also returns interfaces inherited from base types. Only types with a
        /// public parameterless constructor are created, and a failure to construct one is traced
        /// and skipped.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddCallbacks(Assembly asm)
        {
            // find all types in asm that implement ICustomImportProcessor
            Type[] types = asm.GetTypes();
            foreach (Type t in types)
            {
                bool bhasInterface = false;
                Type[] interfaces = t.GetInterfaces();
                foreach (Type inter in interfaces)
                {
                    if (inter.Equals(typeof(ICustomImportProcessor)))
                    {
                        bhasInterface = true;
                        break;
                    }
                }
                if (bhasInterface)
                {
                    // create the callback handler and add it to the local collection
                    ConstructorInfo ci = t.GetConstructor(new Type[] { });
                    if (ci != null)
                    {
                        object instance = null;
                        try
                        {
                            instance = ci.Invoke(new object[] { });
                            if (instance != null)
                            {
                                AddCallback((ICustomImportProcessor)instance);
                            }
                        }
                        catch (Exception ex)
                        {
                            Trace.WriteLine("EVRIVIK.IO.FixedLength.Import - cannot create a callback:\n" + ex.ToString());
                        }
                    }
                }
            }

        }
        /// <summary>
        /// NoInlining keeps this method's own stack frame, so GetCallingAssembly returns the
        /// assembly of its direct caller. When called from _Init, that is the engine's own
        /// assembly; an outside caller has its own assembly scanned.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddCallbacks()
        {
            AddCallbacks(Assembly.GetCallingAssembly());
        }
        #endregion

    }
}
