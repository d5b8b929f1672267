/*
 * Converts between .dbf files and ADO.NET DataTables in both directions. Reading opens a
 * DBFFile.Reader and builds a DataTable whose columns come from the file's field headers. It then
 * fills rows in one of two ways: by pulling records with ReadRecord, or by hooking ReadNewRow to
 * the reader's OnNewRecord event with a FillContext passed as operation state. FillContext and
 * Write share the same three ways of matching record fields to table columns: by position, through
 * an index map, or by name. Writing builds a DBFFile from the table's columns, opens a writer for
 * a full write or an append, and emits one record per row.
 */
using System;
using System.Data;
using System.Xml.XPath;

using EVRIVIK.DataAccess;
using EVRIVIK.Common;

namespace EVRIVIK.IO.DBF
{
    public class DBFAccess
    {
        /// <summary>
        /// Works in place and returns the same table; a null or row-less table comes back
        /// unchanged. Only string-typed columns are touched, and a DBNull cell becomes an empty
        /// string because DBNull's ToString yields an empty string.
        /// </summary>
        private static DataTable TrimDataTableContents(DataTable dataTable)
        {
            if (dataTable == null || dataTable.Rows.Count == 0)
                return dataTable;
            foreach (DataRow dr in dataTable.Rows)
            {
                foreach (DataColumn column in dataTable.Columns)
                {
                    if (column.DataType != typeof(string))
                        continue;
                    object o = dr[column];
                    
                    dr[column] = o == null ? (object)(string.Empty) : dr[column].ToString().Trim();
                }
            }
            return dataTable;
        }
        #region read/write
        /// <summary>
        /// The reader is disposed only after the table is fully built and trimmed, so the whole
        /// file is read while it is open.
        /// </summary>
        public static DataTable Read(string strDBFFile)
        {
            using (DBFFile.Reader l_reader = AccessFile(strDBFFile))
            {
                return TrimDataTableContents ( Read(l_reader));
            }
        }
        /// <summary>
        /// Which records the two bounds select is decided by the reader's Read(first, last), which
        /// does the actual reading.
        /// </summary>
        public static DataTable Read(string strDBFFile, int nFirstRecord, int nLastRecord)
        {
            using (DBFFile.Reader l_reader = AccessFile(strDBFFile))
            {
                return TrimDataTableContents(Read(l_reader, nFirstRecord, nLastRecord));
            }
        }

        /// <summary>
        /// The table's columns are created from the same field headers the records come from, so
        /// the new table and the file have matching layouts.
        /// </summary>
        public static DataTable Read(DBFFile.Reader dbf)
        {
            DataTable dt = ReadSchema(dbf);
            Fill(dbf, dt);
            return dt;
        }
        public static DataTable Read(DBFFile.Reader dbf, int nFirstRecord, int nLastRecord)
        {
            DataTable dt = ReadSchema(dbf);
            Fill(dbf, dt, nFirstRecord,nLastRecord);
            return dt;
        }
        /// <summary>
        /// Reads only nNumRecords records, through the event-driven Fill path.
        /// </summary>
        public static DataTable Read(DBFFile.Reader dbf, int nNumRecords)
        {
            DataTable dt = ReadSchema(dbf);
            Fill(dbf, dt, nNumRecords);
            return dt;
        }
        /// <summary>
        /// The caller's table may have its own layout; FillContext works out how file fields map
        /// onto its columns.
        /// </summary>
        public static void Fill(string strDBFFile, DataTable dt)
        {
            using (DBFFile.Reader l_reader = AccessFile(strDBFFile))
            {
                Fill(l_reader, dt);
            }
        }
        public static void Fill(string strDBFFile, DataTable dt, int nFirstRecord, int nLastRecord)
        {
            using (DBFFile.Reader l_reader = AccessFile(strDBFFile))
            {
                Fill(l_reader, dt, nFirstRecord, nLastRecord);
            }
        }

        /// <summary>
        /// Rewinds to record 0 so that the fill starts at the first record even if the reader has
        /// already been advanced, then pulls records until ReadRecord returns null.
        /// </summary>
        public static void Fill(DBFFile.Reader dbf, DataTable dt)
        {
            FillContext l_ctx = new FillContext(dbf.Owner, dt);
            DBFFile.Record rec = null;
            dbf.CurrentRecord = 0; // because we can call this method after first xxx records
            while ((rec = dbf.ReadRecord()) != null)
            {
                AddRow(rec, l_ctx);
            }
        }
        public static void Fill(DBFFile.Reader dbf, DataTable dt, int nNumRecords)
        {
            FillContext l_ctx = new FillContext(dbf.Owner, dt);
            // The handler is attached only for this one Read and detached afterwards, so later
            // reads on the same reader don't keep adding rows to this table.
            dbf.OnNewRecord += new DBFFile.NewRecord(ReadNewRow);
            dbf.Read(nNumRecords, l_ctx);
            dbf.OnNewRecord -= new DBFFile.NewRecord(ReadNewRow);
        }
        public static void Fill(DBFFile.Reader dbf, DataTable dt,int nFirstRecord, int nLastRecord)
        {
            FillContext l_ctx = new FillContext(dbf.Owner, dt);
            dbf.OnNewRecord += new DBFFile.NewRecord(ReadNewRow);
            dbf.Read(nFirstRecord, nLastRecord, l_ctx);
            dbf.OnNewRecord -= new DBFFile.NewRecord(ReadNewRow);
        }
        /// <summary>
        /// Carries the target table plus the mapping rule AddRow uses: with UseIndex, column i
        /// takes field i; otherwise DBFFields[i] gives the field index for column i, or -1 for
        /// none; if DBFFields is null as well, columns are matched to fields by name.
        /// </summary>
        public class FillContext
        {
            public DataTable TgtTable;
            public FillContext(DataTable dt)
            {
                TgtTable = dt;
                UseIndex = true;
            }
            /// <summary>
            /// Builds its own target table from the file's headers, so positional copying applies.
            /// </summary>
            public FillContext(DBFFile dbf)
            {
                TgtTable = ReadSchema(dbf);
                UseIndex = true;
            }
            /// <summary>
            /// AddRow indexes fields by table column position, so the array needs at least one
            /// entry per table column.
            /// </summary>
            public FillContext(DataTable dt, int[] fields)
            {
                TgtTable = dt;
                UseIndex = false;
                DBFFields = fields;
            }
            /// <summary>
            /// Compares the target table with a table built from the source file. For example,
            /// table columns (NAME, ID) against file fields (ID, NAME, AGE) differ, which gives the
            /// map [1, 0].
            /// </summary>
            public FillContext(DBFFile dbfSrc, DataTable dtDst)
            {
                TgtTable = dtDst;
                UseIndex = DataSetAssistant.SchemaIsSame(dtDst, ReadSchema(dbfSrc));
                if (!UseIndex)
                {
                    DBFFields = MapSchemaDBF2DataTable(dbfSrc, dtDst);
                }
            }

            public bool UseIndex;
            public int[] DBFFields;
        }


        /// <summary>
        /// Builds one new row and adds it to the target table. Null field values are skipped, so
        /// those cells keep the column default. The positional branch needs the record to have at
        /// least as many fields as the table has columns.
        /// </summary>
        public static void AddRow(DBFFile.Record rec, FillContext ctx)
        {
            DataTable dt = ctx.TgtTable;
            DataRow dr = dt.NewRow();
            if (ctx.UseIndex)
            {
                for (int i = 0; i < dt.Columns.Count; i++)
                {
                    ValueAssistant v = rec[i];
                    if (!v.IsNull)
                        dr[i] = v.Value;
                }
            }
            else if (ctx.DBFFields != null)
            {
                for (int i = 0; i < dt.Columns.Count; i++)
                {
                    // -1 marks a column with no same-named field; that cell keeps its default.
                    if (ctx.DBFFields[i] != -1)
                    {
                        ValueAssistant v = rec[ctx.DBFFields[i]];
                        if (!v.IsNull)
                            dr[i] = v.Value;
                    }
                }
            }
            else
            {
                // Reached only when UseIndex is false and DBFFields is null, for example when
                // FillContext(DataTable, int[]) is given a null array.
                foreach (DataColumn dc in dt.Columns)
                {
                    if (rec.Owner.ContainsField(dc.ColumnName))
                    {
                        ValueAssistant v = rec[dc.ColumnName];
                        if (!v.IsNull)
                            dr[dc] = v.Value;
                    }
                }
            }
            dt.Rows.Add(dr);
        }
        /// <summary>
        /// Adapts AddRow to the DBFFile.NewRecord signature by casting the operation state back to
        /// the FillContext that Fill passed to Read.
        /// </summary>
        static void ReadNewRow(DBFFile.Record rec, object operationState)
        {
            AddRow(rec, (FillContext)operationState);
        }

        #region read schema
        public static DataTable ReadSchema(string strDBFFile)
        {
            using (DBFFile.Reader l_reader = AccessFile(strDBFFile))
            {
                return ReadSchema(l_reader);
            }
        }
        public static DataTable ReadSchema(DBFFile.Reader dbf)
        {
            return ReadSchema(dbf.Owner);
        }
        /// <summary>
        /// Adds one column per field header in field order, so each column's ordinal equals its
        /// field index.
        /// </summary>
        public static DataTable ReadSchema(DBFFile dbf)
        {
            DataTable dt = new DataTable();
            foreach (DBFFile.FieldHeader fh in dbf.Fields)
            {
                dt.Columns.Add(fh.ToDataColumn());
            }
            return dt;
        }
        #endregion
        /// <summary>
        /// Returns one entry per table column, holding the index of the same-named file field, or
        /// -1 when there is none. AddRow, FillContext and Write all use this layout.
        /// </summary>
        public static int[] MapSchemaDBF2DataTable(DBFFile dbf, DataTable dt)
        {
            int[] map = new int[dt.Columns.Count];
            for (int j = 0; j < dt.Columns.Count; j++)
            {
                if (dbf.ContainsField(dt.Columns[j].ColumnName))
                    map[j] = dbf.GetFieldIndex(dt.Columns[j].ColumnName);
                else
                    map[j] = -1;
            }
            return map;
        }
        /// <summary>
        /// Works the other way round: one entry per file field, holding the ordinal of the
        /// same-named column. Fields that have no matching column keep the array default of 0.
        /// </summary>
        public static int[] MapSchemaDataTable2DBF(DBFFile dbf, DataTable dt)
        {
            int[] map = new int[dbf.Fields.Count];
            for (int i = 0; i < dbf.Fields.Count; i++)
            {
                DBFFile.FieldHeader fh = dbf.Fields[i];
                if (dt.Columns.Contains(fh.FieldName))
                    map[i] = dt.Columns[fh.FieldName].Ordinal;
            }
            return map;
        }
        #region create new .dbf file
        public static DBFFile.Reader AccessFile(string strDBFFile)
        {
            DBFFile l_dbf = new DBFFile();
            return l_dbf.PrepareRead(strDBFFile);
        }
        /// <summary>
        /// Passes FixNewHeader as the header hook, so the header's signature is rewritten before
        /// records are read.
        /// </summary>
        public static DBFFile.Reader AccessFileEx(string strDBFFile)
        {
            DBFFile l_dbf = new DBFFile();
            return l_dbf.PrepareRead(strDBFFile, null, new DBFFile.ProcessHeader(FixNewHeader));
        }
        /// <summary>
        /// The first listed group of signature values becomes 0x03 and the second group becomes
        /// 0x83; any other value is left as it is.
        /// </summary>
        static void FixNewHeader(DBFFile.FileHeader header)
        {
            switch (header.Signature)
            {
                case 0x02:
                case 0x03:
                case 0x30:
                case 0x31:
                case 0x43:
                case 0x63:
                    header.Signature = 0x03;
                    break;
                case 0x83:
                case 0x8b:
                case 0xcb:
                case 0xf5:
                case 0xfb:
                    header.Signature = 0x83;
                    break;
            }
        }
        #endregion

        #region Write .dbf file
        /// <summary>
        /// Create and save new .dbf file based on data set schema & content
        /// (final case in this flow)
        /// </summary>
        /// <param name="strDBFFile">Target file specification</param>
        /// <param name="dt">Source DataTable</param>
        public static void Write(string strDBFFile, DataTable dt)
        {
            using (DBFFile.Writer l_dbf = PrepareWrite(strDBFFile, dt))
            {
                Write(l_dbf, dt);
            }
        }
        /// <summary>
        /// The file header is built from the table's columns, exactly as in Write, but the writer
        /// is opened for appending.
        /// </summary>
        public static void Append(string strDBFFile, DataTable dt)
        {
            using (DBFFile.Writer l_dbf = PrepareAppend(strDBFFile, dt))
            {
                Write(l_dbf, dt);
            }
        }
        /// <summary>
        /// Copies by position when the table's layout matches the writer's file; otherwise it
        /// copies through a name map, where a column with no matching field (-1) is dropped.
        /// </summary>
        public static void Write(DBFFile.Writer dbf, DataTable dt)
        {
            bool l_bSameSchema = DataSetAssistant.SchemaIsSame(dt, ReadSchema(dbf.Owner));
            int[] map = null;
            if (!l_bSameSchema)
            {
                map = MapSchemaDBF2DataTable(dbf.Owner, dt);
            }
            foreach (DataRow dr in dt.Rows)
            {                
                // Assigned straight from the DataRow, which relies on a conversion from DataRow
                // defined on DataRowAssistant.
                DataRowAssistant dra = dr;
                // Each row yields exactly one record: BeginRecord creates it, the loops below fill
                // it, and WriteRecord emits it.
                DBFFile.Record l_rec = dbf.BeginRecord();
                if (l_bSameSchema)
                {
                    for (int j = 0; j < dt.Columns.Count; j++)
                    {
                        l_rec[j] = dra[j];
                    }
                }
                else
                {
                    if (map != null)
                    {
                        for (int j = 0; j < dt.Columns.Count; j++)
                        {
                            if(map[j]!=-1)
                                l_rec[map[j]] = dra[j];
                        }
                    }
                    else
                    {
                        foreach (DataColumn dc in dt.Columns)
                        {
                            if (dbf.Owner.ContainsField(dc.ColumnName))
                            {
                                l_rec[dc.ColumnName] = dra[dc];
                            }
                        }
                    }
                }

                dbf.WriteRecord(l_rec);
            }
        }

        /// <summary>
        /// Every field must be added before FinishHeader, so the header is finished only after the
        /// loop has added all columns.
        /// </summary>
        public static DBFFile PrepareFile(DataTable dt)
        {
            DBFFile l_dbf = new DBFFile();
            foreach (DataColumn dc in dt.Columns)
            {
                DBFFile.FieldHeader fh = new DBFFile.FieldHeader();
                fh.FromDataColumn(dc);
                l_dbf.AddField(fh);
            }
            l_dbf.FinishHeader();
            return l_dbf;
        }
        public static DBFFile.Writer PrepareWrite(string strDBFFile, DataTable dt)
        {
            DBFFile dbf = PrepareFile(dt);
            // PrepareFullWrite and PrepareAppend differ only in how the target file is opened;
            // both use the header built from the table.
            return dbf.PrepareFullWrite(strDBFFile);
        }
        public static DBFFile.Writer PrepareAppend(string strDBFFile, DataTable dt)
        {
            DBFFile dbf = PrepareFile(dt);
            return dbf.PrepareAppend(strDBFFile);
        }
        #endregion
        #endregion

    }
}
