/*
 * Moves and copies ADO.NET data between DataSets, DataTables, rows, XML, plain objects and
 * dictionaries, and runs SQL text against OleDb and SQL Server connections. Table transfers detach
 * a table from its source DataSet, first removing its relations and key constraints, and re-create
 * only self-referencing relations in the target. Row transfers import rows into schema clones. The
 * XML helpers either write a simple row-per-element document or round-trip through DataSet.ReadXml
 * and WriteXml with inline schema, which is also how DataSets are cloned. A nested ValueTraversal
 * class parses dotted expressions into relation hops and walks parent and child rows to reach a
 * column value, while the remaining helpers build filter expressions, compare schemas by position
 * and find relations by table names.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Reflection;
using System.Text;
using System.Xml;
using EVRIVIK.Instrumentation;
using System;
using System.Data.SqlClient;
using System.Collections;
using System.IO;
using EVRIVIK.Common;

namespace EVRIVIK.DataAccess
{
    public class DataSetAssistant
    {
        #region Transfer Methods

        /// <summary>
        /// Captures a self-referencing relation before it is removed from the source DataSet, so
        /// TransferDataTable can rebuild it in the target with the same name, columns and
        /// constraint choice.
        /// </summary>
        private struct RelationDef
        {
            public string Name;
            public DataColumn[] ParentCols;
            public DataColumn[] ChildCols;
            /// <summary>
            /// True when the source relation had a child key constraint, so the rebuilt relation
            /// creates constraints only if the original did.
            /// </summary>
            public bool Constrainted;
        }

        /// <summary>
        /// The tables are copied to a separate list first because each TransferDataTable call
        /// removes its table from ds.Tables, and changing a collection while enumerating it would
        /// throw. The returned target is passed into every call, so a null dsTarget becomes one new
        /// DataSet that receives all the tables.
        /// </summary>
        public static DataSet TransferDataTables(DataSet ds, DataSet dsTarget)
        {
            ArrayList lstAllTablesTgt = new ArrayList();
            foreach (System.Data.DataTable leg in ds.Tables)
            {
                lstAllTablesTgt.Add(leg);
            }

            foreach (DataTable dt in lstAllTablesTgt)
            {
                dsTarget = TransferDataTable(dt, dsTarget);
            }

            return dsTarget;
        }

        /// <summary>
        /// A DataTable can belong to only one DataSet, so the table is detached: every relation
        /// touching it is removed together with its key constraints, and then the table itself is
        /// removed. Only relations whose parent and child are this same table are recorded in defs
        /// and rebuilt in the target. Relations to other tables are dropped from the source and not
        /// re-created. A table with no DataSet goes straight to the target. The table object itself
        /// moves, rows included, without copying.
        /// </summary>
        public static DataSet TransferDataTable(DataTable dt, DataSet dsTarget)
        {
            var defs = new ArrayList();
            var ds = dt.DataSet;
            if (ds != null)
            {
                ArrayList rels = new ArrayList();
                foreach (DataRelation rel in ds.Relations)
                {
                    // Matching is by table name, so a relation qualifies when the table is either
                    // its parent or its child.
                    if (rel.ChildTable.TableName == dt.TableName || rel.ParentTable.TableName == dt.TableName)
                    {
                        rels.Add(rel);
                    }
                }

                foreach (DataRelation rel in rels)
                {
                    DataTable dtChild = rel.ChildTable;
                    DataTable dtParent = rel.ParentTable;
                    var constraints = new ArrayList();
                    // Both key constraints are gathered so they can be removed along with the
                    // relation, because a table still tied to other tables by relations or foreign
                    // keys cannot be removed from its DataSet.
                    if (rel.ChildKeyConstraint != null)
                    {
                        constraints.Add(rel.ChildKeyConstraint);
                    }

                    if (rel.ParentKeyConstraint != null)
                    {
                        constraints.Add(rel.ParentKeyConstraint);
                    }

                    // A self-referencing relation uses only dt's own columns, which stay valid
                    // once dt moves, so it can be rebuilt in the target.
                    if (dtParent.TableName == dtChild.TableName)
                    {
                        var def = new RelationDef
                        {
                            Name = rel.RelationName,
                            ParentCols = rel.ParentColumns,
                            ChildCols = rel.ChildColumns,
                            Constrainted = rel.ChildKeyConstraint != null
                        };
                        defs.Add(def);
                    }

                    foreach (Constraint constraint in constraints)
                    {
                        // A unique constraint that another relation still needs, or that an
                        // earlier relation already removed, stays.
                        if (constraint.Table.Constraints.IndexOf(constraint) >= 0 && constraint.Table.Constraints.CanRemove(constraint))
                            constraint.Table.Constraints.Remove(constraint);
                    }

                    // The relation is removed after its constraints, so ds.Tables.Remove below
                    // finds no relation still tied to dt.
                    ds.Relations.Remove(rel);
                }

                ds.Tables.Remove(dt);
            }

            if (dsTarget == null)
            {
                dsTarget = new DataSet();
            }

            // Adding throws if dsTarget already holds a table with this name.
            dsTarget.Tables.Add(dt);
            foreach (RelationDef def in defs)
            {
                // Passing Constrainted as the bool makes the new relation create its foreign key
                // constraint, and the parent-side unique constraint, only when the original had
                // one.
                var rel = new System.Data.DataRelation(def.Name,
                    def.ParentCols, def.ChildCols, def.Constrainted);
                dsTarget.Relations.Add(rel);
            }

            return dsTarget;
        }

        /// <summary>
        /// Each row goes to a target table with the same name as its source table. That table is
        /// created on first encounter as a schema-only Clone, so rows from different tables land in
        /// separate target tables and later rows from the same table share one. ImportRow copies
        /// the values together with the row state. An empty array returns the target unchanged, or
        /// a new empty DataSet when none was given.
        /// </summary>
        public static DataSet TransferRows(DataRow[] rows, DataSet dsTarget)
        {
            if (dsTarget == null)
            {
                dsTarget = new DataSet();
            }
            
            foreach (DataRow dr in rows)
            {
                DataTable dtTgt = null;
                // Lookup is by name only, so an existing target table with this name is reused
                // with whatever schema it already has.
                if (!dsTarget.Tables.Contains(dr.Table.TableName))
                {
                    dtTgt = dr.Table.Clone();
                    dtTgt.TableName = dr.Table.TableName;
                    dsTarget.Tables.Add(dtTgt);
                }
                else
                {
                    dtTgt = dsTarget.Tables[dr.Table.TableName];
                }

                dtTgt.ImportRow(dr);
            }

            return dsTarget;
        }

        /// <summary>
        /// With a null target, the row's own table is cloned, so the schemas match and ImportRow is
        /// used. Otherwise SchemaIsSame decides. Identical column names and types by position allow
        /// ImportRow, which keeps the row state. Any difference falls back to copying values by
        /// column name into a new row, added with state Added, which leaves target-only columns at
        /// their defaults. Callers must use the returned table, since it may be newly created.
        /// </summary>
        public static DataTable TransferRow(DataRow drSrc, DataTable dtTarget)
        {
            if (dtTarget == null)
            {
                dtTarget = drSrc.Table.Clone();
            }

            if (SchemaIsSame(dtTarget, drSrc.Table))
            {
                dtTarget.ImportRow(drSrc);
            }
            else
            {
                DataRow drTgt = dtTarget.NewRow();
                foreach (DataColumn dc in drSrc.Table.Columns)
                {
                    // Source columns missing from the target are ignored, and the assignment still
                    // throws if a value cannot be stored in the target column's type.
                    if (!dtTarget.Columns.Contains(dc.ColumnName)) continue;
                    drTgt[dc.ColumnName] = drSrc[dc];
                }

                dtTarget.Rows.Add(drTgt);
            }

            return dtTarget;
        }

        /// <summary>
        /// Shortcut that applies no include or exclude lists.
        /// </summary>
        public static void CopyRow(DataRow drTgt, DataRow drSrc,
                                   bool skipNullValues = true, bool useSrcSchema = true, bool skipAutoIncrement = true)
        {
            CopyRow(drTgt, drSrc, null, null, skipNullValues, useSrcSchema, skipAutoIncrement);
        }

        /// <summary>
        /// Copies values from drSrc into drTgt in place, matching columns by name. The iterated
        /// schema is the source table when useSrcSchema is true and the target table otherwise, but
        /// either way a column is copied only if the target has it. Checks run in order: present in
        /// target, include list, exclude list, read-only target column, auto-increment, then null
        /// source value. The first failing check skips the column. With skipNullValues, the target
        /// keeps its old value wherever the source value is null.
        /// </summary>
        public static void CopyRow(DataRow drTgt, DataRow drSrc,
                                   IEnumerable<string> columnsToInclude, IEnumerable<string> columnsToExclude,
                                   bool skipNullValues = true, bool useSrcSchema = true, bool skipAutoIncrement = true)
        {
            DataTable dtCopySchema = useSrcSchema ? drSrc.Table : drTgt.Table;
            DataTable dtTgtSchema = drTgt.Table;
            DataColumn dcTgt;
            foreach (DataColumn dc in dtCopySchema.Columns)
            {
                if (!dtTgtSchema.Columns.Contains(dc.ColumnName)) continue;
                if (columnsToInclude.IsNotEmpty() && dc.ColumnName.NotIn(columnsToInclude)) continue;
                if (columnsToExclude.IsNotEmpty() && dc.ColumnName.In(columnsToExclude)) continue;
                dcTgt = dtTgtSchema.Columns[dc.ColumnName];
                if (dcTgt.ReadOnly) continue;
                // Auto-increment target columns are skipped when skipAutoIncrement is true.
                if (skipAutoIncrement && dcTgt.AutoIncrement) continue;
                if (skipNullValues && drSrc.IsNull(dc.ColumnName)) continue;
                drTgt[dcTgt] = drSrc[dc.ColumnName];
            }
        }

        #endregion

        #region Script execution methods

        /// <summary>
        /// Runs the text as one non-query command on a connection that must already be open. The
        /// transaction is attached only when one is given, and the command is disposed afterwards.
        /// </summary>
        public static void ExecuteScript(string script, OleDbConnection con, OleDbTransaction trans)
        {
            using (var cmd = new OleDbCommand(script, con))
            {
                if (trans != null) cmd.Transaction = trans;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Passes a null transaction, so the command runs without one.
        /// </summary>
        public static void ExecuteScript(string script, OleDbConnection con)
        {
            ExecuteScript(script, con, null);
        }

        /// <summary>
        /// SQL Server counterpart of the OleDb overload, with the same transaction handling.
        /// </summary>
        public static void ExecuteScript(string script, SqlConnection con, SqlTransaction trans)
        {
            using (var cmd = new SqlCommand(script, con))
            {
                if (trans != null) cmd.Transaction = trans;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Passes a null transaction, so the SqlCommand runs without one.
        /// </summary>
        public static void ExecuteScript(string script, SqlConnection con)
        {
            ExecuteScript(script, con, null);
        }

        /// <summary>
        /// Runs a script through SQL Server Management Objects, loaded at run time by reflection so
        /// the project needs no compile-time reference to them. The SqlConnection is wrapped in a
        /// ServerConnection, a Server is built on it, and the string goes to the connection
        /// context's ExecuteNonQuery(string), which, unlike SqlCommand, accepts scripts split into
        /// batches by GO lines. Assembly.Load throws if the named assemblies cannot be found.
        /// </summary>
        public static void ExecuteBatch(string batch, SqlConnection con)
        {
            var connectioninfoassembly =
                Assembly.Load(
                    "Microsoft.SqlServer.ConnectionInfo, Version=9.0.242.0, Culture=neutral, PublicKeyToken=89845DCD8080CC91");
            var smoasm = Assembly.Load("Microsoft.SqlServer.Smo, Version=9.0.242.0, Culture=neutral, PublicKeyToken=89845DCD8080CC91");

            var servconntype =
                connectioninfoassembly.GetType("Microsoft.SqlServer.Management.Common.ServerConnection");
            // The constructor is looked up by the runtime type of con, so a matching
            // single-argument constructor must exist or GetConstructor returns null.
            var conInstance = servconntype.GetConstructor(new Type[] { con.GetType() }).Invoke(new object[] { con });
            var servertype = smoasm.GetType("Microsoft.SqlServer.Management.Smo.Server");
            var servInstance = servertype.GetConstructor(new Type[] { conInstance.GetType() }).Invoke(new object[] { conInstance });
            var connContext =
                servertype.GetProperty("ConnectionContext").GetValue(servInstance, null);
            connContext.GetType().GetMethod("ExecuteNonQuery", new Type[] { batch.GetType() })
                .Invoke(connContext, new object[] { batch });
        }
        #endregion

        #region XML Methods
        /// <summary>
        /// Creates an XML document with one element per table row and one child element per column
        /// </summary>
        public static XmlDocument CreateDataSetXML(DataSet ds, string rootElement = "")
        {
            // The root name comes from an explicit rootElement first, then the DataSet name, then
            // "DataSet". For example, DataSetName "Orders" with rootElement "Export" gives
            // <Export/>. The name is concatenated into markup, so it must be a valid XML element
            // name or LoadXml throws.
            string strRoot = ds.DataSetName;
            if (strRoot.IsNullOrEmpty()) strRoot = "DataSet";
            if (rootElement.IsNotEmpty()) strRoot = rootElement;
            XmlDocument x = new XmlDocument();
            x.LoadXml("<" + strRoot + "/>");
            // Rows of every table are appended directly under the root in table order, with no
            // per-table wrapper, so elements of different tables sit side by side.
            foreach (DataTable dt in ds.Tables)
            {
                _WriteDataTableToXml(x, dt);
            }

            return x;
        }

        /// <summary>
        /// Here rootElement applies only when the table is not in a DataSet. A table inside a
        /// DataSet always gets the DataSet name, or "DataSet" if that name is empty. For example,
        /// rootElement "Export" for a table in DataSet "Orders" yields &lt;Orders/&gt;, while a
        /// standalone table with no rootElement yields &lt;xml/&gt;.
        /// </summary>
        public static XmlDocument CreateDataTableXML(DataTable dt, string rootElement = "")
        {
            string strRoot = rootElement.IsNullOrEmpty() ? "xml" : rootElement;
            DataSet ds = dt.DataSet;
            if (ds != null)
            {
                strRoot = ds.DataSetName.Length > 0 ? ds.DataSetName : "DataSet";
            }

            XmlDocument x = new XmlDocument();
            x.LoadXml("<" + strRoot + "/>");
            _WriteDataTableToXml(x, dt);
            return x;
        }



        /// <summary>
        /// Appends one element per row, named after the table, with one child per column named from
        /// the column name passed through CleanPunctuation. Every column gets an element even when
        /// its value is blank, in which case the text is empty. DateTime columns pick between
        /// DisplayedAsXMLDate and DisplayedAsDate according to HasTime, and all other types use
        /// TextValue.
        /// </summary>
        private static void _WriteDataTableToXml(XmlDocument x, DataTable dt)
        {
            foreach (DataRow dr in dt.Rows)
            {
                XmlElement xeRow = x.CreateElement(dt.TableName);
                x.DocumentElement.AppendChild(xeRow);
                foreach (DataColumn dc in dt.Columns)
                {
                    string strFieldName = dc.ColumnName;
                    strFieldName = strFieldName.CleanPunctuation();
                    XmlElement xeField = x.CreateElement(strFieldName);
                    string strValue = "";
                    // Values are read through the row's ValueCollectionAssistant, indexed by
                    // column, rather than from dr[dc] directly.
                    ValueAssistant vu = ((ValueCollectionAssistant)dr.AssistedDataRow())[dc];
                    if (vu.IsNotBlank)
                    {
                        if (dc.DataType.Equals(typeof(DateTime)))
                        {
                            strValue = vu.HasTime ? vu.DisplayedAsXMLDate() : vu.DisplayedAsDate;
                        }
                        else
                        {
                            strValue = vu.TextValue;
                        }
                    }

                    xeField.InnerText = strValue;
                    xeRow.AppendChild(xeField);
                }
            }
        }

        #region Reading methods

        /// <summary>
        /// Null input returns null. The XmlDocument and XmlNode overloads pass down the OuterXml of
        /// the document element, so every path ends in the string overloads.
        /// </summary>
        public static DataSet ReadDataSetFromXml(XmlDocument xmlDoc)
        {
            if (xmlDoc == null) return null;
            return ReadDataSetFromXml(xmlDoc.DocumentElement);
        }

        public static T ReadDataSetFromXml<T>(XmlDocument xmlDoc) where T : DataSet, new()
        {
            if (xmlDoc == null) return null;
            return ReadDataSetFromXml<T>(xmlDoc.DocumentElement);
        }

        public static DataSet ReadDataSetFromXml(XmlNode xmlElt)
        {
            if (xmlElt == null) return null;
            return ReadDataSetFromXml(xmlElt.OuterXml);
        }

        public static T ReadDataSetFromXml<T>(XmlNode xmlElt) where T : DataSet, new()
        {
            if (xmlElt == null) return null;
            return ReadDataSetFromXml<T>(xmlElt.OuterXml);
        }

        public static DataSet ReadDataSetFromXml(string strXml)
        {
            // Null or empty text returns null instead of an empty DataSet.
            if (String.IsNullOrEmpty(strXml)) return null;
            return ReadDataSetFromXml<DataSet>(strXml);
        }

        /// <summary>
        /// Parses the string as an element fragment with no XmlResolver, so external DTDs and
        /// entities are not fetched, and reads it into a new T with ReadXml. AcceptChanges then
        /// marks every loaded row Unchanged rather than Added.
        /// </summary>
        public static T ReadDataSetFromXml<T>(string strXml) where T : DataSet, new()
        {
            XmlTextReader xtr = new System.Xml.XmlTextReader(strXml, XmlNodeType.Element, null);
            xtr.XmlResolver = null;
            T ds = new T();
            ds.ReadXml(xtr);
            ds.AcceptChanges();
            return ds;
        }

        public static DataTable ReadDataTableFromXml(XmlDocument xmlDoc)
        {
            if (xmlDoc == null) return null;
            return ReadDataTableFromXml(xmlDoc.DocumentElement);
        }

        public static T ReadDataTableFromXml<T>(XmlDocument xmlDoc) where T : DataTable, new()
        {
            if (xmlDoc == null) return null;
            return ReadDataTableFromXml<T>(xmlDoc.DocumentElement);
        }

        public static DataTable ReadDataTableFromXml(XmlNode xmlElt)
        {
            if (xmlElt == null) return null;
            return ReadDataTableFromXml(xmlElt.OuterXml);
        }

        public static T ReadDataTableFromXml<T>(XmlNode xmlElt) where T : DataTable, new()
        {
            if (xmlElt == null) return null;
            return ReadDataTableFromXml<T>(xmlElt.OuterXml);
        }

        /// <summary>
        /// Reads the text as a whole DataSet and returns its first table, so any later tables are
        /// discarded, and text that yields no table makes Tables[0] throw.
        /// </summary>
        public static DataTable ReadDataTableFromXml(string strXml)
        {
            if (String.IsNullOrEmpty(strXml)) return null;
            return ReadDataSetFromXml(strXml).Tables[0];
        }

        /// <summary>
        /// A plain DataTable cannot infer a schema, and its ReadXml throws on XML without an inline
        /// schema, so that case is routed through the DataSet-based overload above. Derived table
        /// types read directly into a new instance and then AcceptChanges.
        /// </summary>
        public static T ReadDataTableFromXml<T>(string strXml) where T : DataTable, new()
        {
            if (typeof (T).Equals(typeof (DataTable)))
            {
                return (T)(object)ReadDataTableFromXml(strXml);
            }

            XmlTextReader xtr = new System.Xml.XmlTextReader(strXml, XmlNodeType.Element, null);
            xtr.XmlResolver = null;
            var dt = new T();
            dt.ReadXml(xtr);
            dt.AcceptChanges();
            return dt;
        }
        #endregion

        #region String export methods

        /// <summary>
        /// Writes the DataSet with its schema inline, so ReadDataSetFromXml can rebuild column
        /// types and relations instead of inferring them. A closed StringWriter keeps its buffer,
        /// so ToString after Close still returns the text.
        /// </summary>
        public static string DataSetToXMLString(DataSet ds)
        {
            using (var stringWriter = new StringWriter())
            {
                ds.WriteXml(stringWriter, XmlWriteMode.WriteSchema);
                stringWriter.Flush();
                stringWriter.Close();
                return stringWriter.ToString();
            }
        }



        /// <summary>
        /// Table version of DataSetToXMLString, producing XML with inline schema that the reading
        /// methods can load back.
        /// </summary>
        public static string DataTableToXMLString(DataTable dt)
        {
            using (var stringWriter = new StringWriter())
            {
                dt.WriteXml(stringWriter, XmlWriteMode.WriteSchema);
                stringWriter.Flush();
                stringWriter.Close();
                return stringWriter.ToString();
            }
        }
        #endregion

        #region Cloning
        /// <summary>
        /// Makes a deep copy by serialising with schema and reading the result back. Because
        /// reading ends with AcceptChanges, every row in the clone is Unchanged, and the source row
        /// states and original values are lost.
        /// </summary>
        public static DataSet CloneDataSet(DataSet ds)
        {
            return ReadDataSetFromXml(DataSetToXMLString(ds));
        }

        /// <summary>
        /// Typed form: the clone is a new T filled from the same XML.
        /// </summary>
        public static T CloneDataSet<T>(T ds) where T : DataSet, new()
        {
            return ReadDataSetFromXml<T>(DataSetToXMLString(ds));
        }
        #endregion

        #endregion

        #region Conversion Methods

        /// <summary>
        /// Looks only at the first table, so a DataSet whose first table is empty counts as empty
        /// even if later tables have rows.
        /// </summary>
        public static bool IsEmpty(DataSet ds)
        {
            if (ds == null || ds.Tables.Count == 0) return true;
            return IsEmpty(ds.Tables[0]);
        }

        /// <summary>
        /// A missing table counts as empty, the same as a null DataSet.
        /// </summary>
        public static bool IsEmpty(DataSet ds, string strTableName)
        {
            if (ds == null || !ds.Tables.Contains(strTableName)) return true;
            return IsEmpty(ds.Tables[strTableName]);
        }

        /// <summary>
        /// An index at or past the table count counts as empty.
        /// </summary>
        public static bool IsEmpty(DataSet ds, int nTable)
        {
            if (ds == null || ds.Tables.Count <= nTable) return true;
            return IsEmpty(ds.Tables[nTable]);
        }

        public static bool IsEmpty(DataTable dt)
        {
            return (dt == null || dt.Rows.Count == 0);
        }

        /// <summary>
        /// Column name for the extra string column that holds objSource.ToString(). It contains a
        /// space, so it cannot clash with a C# member name.
        /// </summary>
        public const string ConvertObjectToDataRow_ToStringColumn = "To String";

        /// <summary>
        /// Builds a new DataSet and table for this single object, including the ToString column.
        /// </summary>
        public static System.Data.DataRow ConvertObjectToDataRow(object objSource)
        {
            return ConvertObjectToDataRow(objSource, null, null, null, true);
        }
        /// <summary>
        /// Fills a row in the caller's table, taking its columns as they are.
        /// </summary>
        public static System.Data.DataRow ConvertObjectToDataRow(object objSource, System.Data.DataTable dt)
        {
            return ConvertObjectToDataRow(objSource, dt, null, null, true);
        }
        /// <summary>
        /// Looks the table up in ds by the object's type name, so an Order instance uses table
        /// "Order" and repeated calls with the same DataSet append rows to one table per type. When
        /// the table is not found, the indexer gives null and the main overload creates it.
        /// </summary>
        public static System.Data.DataRow ConvertObjectToDataRow(object objSource,
            DataSet ds, List<string> lstColumns = null, bool bUseToString = true)
        {
            DataTable dt = null;
            if (ds != null) dt = ds.Tables[objSource.GetType().Name];
            return ConvertObjectToDataRow(objSource, dt, ds, lstColumns, bUseToString);
        }
        /// <summary>
        /// When no table is given, one is built from the type's public readable properties and then
        /// its public fields, with Nullable&lt;T&gt; unwrapped to T because DataColumn does not
        /// accept nullable types. The row is then filled from every member whose name is a column,
        /// with null stored as DBNull, added to the table and returned.
        /// </summary>
        public static System.Data.DataRow ConvertObjectToDataRow(object objSource,
            System.Data.DataTable dt, DataSet ds, List<string> lstColumns = null, bool bUseToString = true)
        {
            Type objType = objSource.GetType();
            PropertyInfo[] pis = objType.GetProperties();
            FieldInfo[] fis = objType.GetFields();
            // Passing a column list always drops the ToString column, whatever bUseToString says.
            if (lstColumns != null) bUseToString = false;
            if (ds == null) ds = new DataSet();
            if (dt == null)
            {
                dt = new System.Data.DataTable();
                dt.TableName = objType.Name;
                foreach (PropertyInfo pi in pis)
                {
                    if (!pi.CanRead) continue;
                    if (lstColumns != null && !lstColumns.Contains(pi.Name)) continue;
                    dt.Columns.Add(pi.Name, Nullable.GetUnderlyingType(pi.PropertyType) ?? pi.PropertyType);
                }

                foreach (FieldInfo fi in fis)
                {
                    if (lstColumns != null && !lstColumns.Contains(fi.Name)) continue;
                    dt.Columns.Add(fi.Name, Nullable.GetUnderlyingType(fi.FieldType) ?? fi.FieldType);
                }

                if (bUseToString)
                {
                    dt.Columns.Add(ConvertObjectToDataRow_ToStringColumn, typeof(string));
                }
            }

            if (!ds.Tables.Contains(dt.TableName)) ds.Tables.Add(dt);
            System.Data.DataRow dr = dt.NewRow();
            foreach (PropertyInfo pi in pis)
            {
                if (dt.Columns.Contains(pi.Name))
                {
                    dr[pi.Name] = pi.GetValue(objSource, null) ?? DBNull.Value;
                }
            }

            foreach (FieldInfo fi in fis)
            {
                if (dt.Columns.Contains(fi.Name))
                {
                    dr[fi.Name] = fi.GetValue(objSource) ?? DBNull.Value;
                }
            }

            if (bUseToString)
            {
                dr[ConvertObjectToDataRow_ToStringColumn] = objSource.ToString();
            }

            dt.Rows.Add(dr);
            return dr;
        }


        /// <summary>
        /// One shared DataSet collects all the objects. Each object goes to the table named after
        /// its runtime type, whose columns are built when the first object of that type is
        /// converted. For example, three Order objects and one Customer give a table "Order" with 3
        /// rows and a table "Customer" with 1. An empty array returns an empty DataSet.
        /// </summary>
        public static DataSet ConvertCollectionToDataSet(object[] data, List<string> lstColumns = null, bool bUseToString = true)
        {
            DataSet ds = new DataSet();

            foreach (object obj in data)
            {
                ConvertObjectToDataRow(obj, ds, lstColumns, bUseToString);
            }

            return ds;
        }


        /// <summary>
        /// Copies the collection into an array in enumeration order and delegates, which relies on
        /// col.Count matching the number of enumerated items.
        /// </summary>
        public static DataSet ConvertCollectionToDataSet(ICollection col, List<string> lstColumns = null, bool bUseToString = true)
        {
            object[] data = new object[col.Count];
            int i = 0;
            foreach (object data1 in col)
            {
                data[i] = data1;
                i++;
            }

            return ConvertCollectionToDataSet(data, lstColumns, bUseToString);

        }

        /// <summary>
        /// Adds one entry per column, in column order, keyed by column name. With bIncludeNull
        /// false, null columns are left out, and when they are included they map to null rather
        /// than DBNull.
        /// </summary>
        [Obsolete("Use ConvertDataRowToDictinary method")]
        public static Hashtable ConvertDataRowToHashtable(System.Data.DataRow dr, bool bIncludeNull)
        {
            var ht = new Hashtable();
            foreach (DataColumn dc in dr.Table.Columns)
            {
                if (bIncludeNull || !dr.IsNull(dc))
                {
                    ht.Add(dc.ColumnName, dr.IsNull(dc) ? null : dr[dc]);
                }
            }

            return ht;
        }

        /// <summary>
        /// Typed form of the Hashtable conversion. Column names are unique within a table, so Add
        /// never meets a duplicate key.
        /// </summary>
        public static Dictionary<string, object> ConvertDataRowToDictinary(System.Data.DataRow dr, bool bIncludeNull = false)
        {
            var dictionary = new Dictionary<string, object>();
            foreach (DataColumn dc in dr.Table.Columns)
            {
                if (bIncludeNull || !dr.IsNull(dc))
                {
                    dictionary.Add(dc.ColumnName, dr.IsNull(dc) ? null : dr[dc]);
                }
            }

            return dictionary;
        }
        #endregion

        #region DataSet Relationships

        /// <summary>
        /// Returns null when the DataSet is null or lacks the parent table, and otherwise delegates
        /// by child table name.
        /// </summary>
        public static System.Data.DataRelation TraverseDataSet(DataSet ds, string tableParent, string tableChild)
        {
            if (ds == null) return null;
            if (!ds.Tables.Contains(tableParent)) return null;
            return TraverseDataSet(ds.Tables[tableParent], tableChild);
        }


        /// <summary>
        /// The parent must belong to a DataSet that also holds a table with the child name, or the
        /// result is null.
        /// </summary>
        public static System.Data.DataRelation TraverseDataSet(DataTable dtParent, string tableChild)
        {
            var ds = dtParent.DataSet;
            if (ds == null) return null;
            if (!ds.Tables.Contains(tableChild)) return null;
            var dtChild = ds.Tables[tableChild];
            return TraverseDataSet(dtParent, dtChild);
        }

        /// <summary>
        /// Returns the first relation, in the DataSet's relation order, whose parent and child
        /// table names match. It returns null when the two tables sit in different DataSets or no
        /// such relation exists. When several relations link the same pair, only the first is
        /// found.
        /// </summary>
        public static System.Data.DataRelation TraverseDataSet(DataTable dtParent, DataTable dtChild)
        {
            var dsParent = dtParent.DataSet;
            var dsChild = dtChild.DataSet;
            if (!dsParent.Equals(dsChild)) return null;
            foreach (DataRelation rel in dsParent.Relations)
            {
                if (rel.ParentTable.TableName == dtParent.TableName
                    && rel.ChildTable.TableName == dtChild.TableName)
                {
                    return rel;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns null when no relation links the row's table to tableName, and otherwise the
        /// child rows, which may be an empty array, so callers can tell "no relation" from "no
        /// children".
        /// </summary>
        public static System.Data.DataRow[] TraverseDataSet(System.Data.DataRow drSrc, string tableName)
        {
            var rel = TraverseDataSet(drSrc.Table, tableName);
            if (rel == null) return null;
            return drSrc.GetChildRows(rel);
        }

        public static System.Data.DataRelation BuildRelation(DataSet ds, DataColumn dcParent, DataColumn dcChild)
        {
            return BuildRelation(ds, new DataColumn[] { dcParent }, new DataColumn[] { dcChild });
        }

        /// <summary>
        /// The relation name is the parent table name followed by the child table name, so "Orders"
        /// and "Lines" give "OrdersLines". A second relation between the same two tables therefore
        /// gets a duplicate name, and Add throws. This Add overload also creates the matching
        /// unique and foreign key constraints.
        /// </summary>
        public static System.Data.DataRelation BuildRelation(DataSet ds, DataColumn[] dcParents, DataColumn[] dcChilds)
        {
            string name = dcParents[0].Table.TableName + dcChilds[0].Table.TableName;
            return ds.Relations.Add(name, dcParents, dcChilds);
        }
        #endregion

        #region ValueTraversal
        /// <summary>
        /// Parses the expression once, so the returned object can be reused across rows, and its
        /// legs keep the relations they find.
        /// </summary>
        public static ValueTraversal GetValueTraversal(string strTraversalExpression)
        {
            ValueTraversal vt = new ValueTraversal();
            vt.Init(strTraversalExpression);
            return vt;
        }

        /// <summary>
        /// Parses the expression anew on every call, so each lookup starts with an empty relation
        /// cache, whereas holding the result of GetValueTraversal keeps that cache between rows.
        /// </summary>
        public static object TraverseValue(System.Data.DataRow drSource, string strExpression)
        {
            return GetValueTraversal(strExpression).ResolveValue(drSource);
        }

        /// <summary>
        /// Holds a parsed expression: an ordered list of legs, where every leg but the last is a
        /// hop to another row and the last carries the column name.
        /// </summary>
        public class ValueTraversal
        {
            /// <summary>
            /// Internal constructor: outside this assembly, instances come only from
            /// GetValueTraversal, which calls Init.
            /// </summary>
            internal ValueTraversal() { }

            private List<Leg> m_Legs = new List<Leg>();
            private string m_Traversal = "";
            /// <summary>
            /// Stores the expression as given, strips an optional "row." prefix and splits the rest
            /// on dots. Every segment but the last becomes a relation leg. A plain name is a hop to
            /// the parent row, and a name followed by a bracket sets Index from the text after it,
            /// making a hop to a child row. The last segment is the column. For example,
            /// "row.Customer.Amount" yields a parent leg Customer and column Amount, while "Amount"
            /// alone yields a single leg that is only a column.
            /// </summary>
            public void Init(string strTraversal)
            {
                m_Traversal = strTraversal;
                if (strTraversal.StartsWith("row."))
                {
                    strTraversal = strTraversal.SafeSubstring("row.".Length);
                }

                m_Legs = new List<Leg>();
                var arrLegs = strTraversal.Split(".".ToCharArray());
                foreach (var strLeg in arrLegs)
                {
                    Leg leg = new Leg();
                    m_Legs.Add(leg);
                    leg.RawSyntax = strLeg;
                    // m_Legs.Count already includes this leg, so the condition is false only for
                    // the final segment.
                    if (m_Legs.Count < arrLegs.Length)
                    {
                        var nPos = strLeg.IndexOf('[');
                        if (nPos == -1)
                        {
                            leg.RelationName = strLeg;
                        }
                        else
                        {
                            leg.RelationName = strLeg.SafeSubstring(0, nPos);
                            leg.Index = (int)(ValueAssistant)strLeg.Mid(nPos + 1, strLeg.Length - 2).AssistedStringValue();
                        }
                    }
                    else
                    {
                        leg.Column = strLeg;
                    }
                }
            }

            /// <summary>
            /// Returns null when there is no column name, when any hop finds no row, or when the
            /// final row's table lacks the column. Otherwise it returns the stored value, which can
            /// be DBNull. The final leg holds only the column, so the loop stops one leg short.
            /// </summary>
            public object ResolveValue(DataRow drSource)
            {
                if (Column.IsNullOrEmpty()) return null;

                DataRow dr = drSource;
                for (int i = 0; i < m_Legs.Count - 1; i++)
                {
                    dr = m_Legs[i].Resolve(dr);
                    if (dr == null) return null;
                }

                if (!dr.Table.Columns.Contains(Column)) return null;
                return dr[Column];
            }
            /// <summary>
            /// One segment of the expression: either a relation hop (RelationName, plus Index for
            /// child hops) or, for the last segment, the Column.
            /// </summary>
            private class Leg
            {
                public string RawSyntax = "";
                public string Column = "";

                public string RelationName = "";
                public int Index = -1;

                public enum RelationDirectionType
                {
                    Parent,
                    Child
                }

                /// <summary>
                /// Direction follows from Index alone. The default of -1 means the leg climbs to
                /// the parent row, and any other value selects a child row.
                /// </summary>
                public RelationDirectionType RelationDirection
                {
                    get
                    {
                        return Index != -1
                                   ? RelationDirectionType.Child
                                   : RelationDirectionType.Parent;
                    }
                }

                private DataRelation m_Relation;
                /// <summary>
                /// Finds the relation once and caches it, looking again only when the source row
                /// comes from a different DataSet. An exact relation name is tried first and kept
                /// only if this table sits on the leg's source side. Otherwise the first relation
                /// leading from this table to a table named RelationName is used. Parent legs
                /// return GetParentRow, which can be null, and child legs return the child at
                /// Index, or null when it is out of range.
                /// </summary>
                public DataRow Resolve(DataRow drSource)
                {
                    if (RelationName.IsNullOrEmpty()) return null;
                    if (m_Relation == null || !m_Relation.DataSet.Equals(drSource.Table.DataSet))
                    {
                        m_Relation = null;
                        var dt = drSource.Table;
                        var ds = dt.DataSet;
                        if (ds != null)
                        {
                            if (ds.Relations.Contains(RelationName))
                            {
                                m_Relation = ds.Relations[RelationName];
                                if (!ValidateDataRelation(m_Relation, dt))
                                {
                                    m_Relation = null;
                                }
                            }
                            else
                            {
                                foreach (DataRelation rel in ds.Relations)
                                {
                                    if (ValidateDataRelation(rel, dt, RelationName))
                                    {
                                        m_Relation = rel;
                                        break;
                                    }
                                }
                            }
                        }
                    } 

                    if (m_Relation == null) return null;
                    if (RelationDirection == RelationDirectionType.Parent)
                    {
                        return drSource.GetParentRow(m_Relation);
                    }

                    DataRow[] drc = drSource.GetChildRows(m_Relation);
                    if (drc.Length == 0 || Index < 0 || drc.Length <= Index) return null;
                    return drc[Index];
                }

                /// <summary>
                /// For a parent leg, the source table must be the relation's child and the
                /// destination its parent, and for a child leg it is the reverse. Tables are
                /// compared by name, and an empty strDestinationTable skips the destination check.
                /// </summary>
                private bool ValidateDataRelation(DataRelation rel, DataTable dtSource, string strDestinationTable = "")
                {
                    DataTable dtSource1 = null;
                    DataTable dtDest = null;
                    if (RelationDirection == RelationDirectionType.Parent)
                    {
                        dtSource1 = rel.ChildTable;
                        dtDest = rel.ParentTable;
                    }
                    else
                    {
                        dtSource1 = rel.ParentTable;
                        dtDest = rel.ChildTable;
                    }

                    if (dtSource1.TableName != dtSource.TableName) return false;
                    if (strDestinationTable.IsNotEmpty() && dtDest.TableName != strDestinationTable) return false;
                    return true;
                }
            }
            public string Expression
            {
                get { return m_Traversal; }
            }

            /// <summary>
            /// True for an expression with no dots, that is, a bare column with no hops.
            /// </summary>
            public bool IsColumn
            {
                get { return m_Legs.Count <= 1; }
            }

            /// <summary>
            /// Empty when nothing was parsed, and otherwise the final segment.
            /// </summary>
            public string Column
            {
                get
                {
                    if (m_Legs.Count == 0) return "";
                    return m_Legs[m_Legs.Count - 1].Column;
                }
            }
        }
        #endregion


        #region Comparison
        /// <summary>
        /// The same instance is trivially equal. Otherwise both tables need the same column count
        /// and, position by position, the same column name (compared case-sensitively) and the same
        /// data type full name. Order matters: (Id Int32, Name String) against (Name String, Id
        /// Int32) is not the same. Constraints, keys and table names are not compared.
        /// </summary>
        public static bool SchemaIsSame(DataTable dtLeft, DataTable dtRight)
        {
            if (dtLeft.Equals(dtRight)) return true;
            if (dtLeft.Columns.Count != dtRight.Columns.Count) return false;
            for (int i = 0; i < dtLeft.Columns.Count; i++)
            {
                var dcLeft = dtLeft.Columns[i];
                var dcRight = dtRight.Columns[i];
                if (dcLeft.ColumnName != dcRight.ColumnName || dcLeft.DataType.FullName != dcRight.DataType.FullName)
                    return false;
            }

            return true;
        }
        #endregion

        #region Dump methods
        /// <summary>
        /// Appends the table's XML to the caller's builder, keeping its existing text, with inline
        /// schema only when bDumpSchema is true.
        /// </summary>
        public static void Dump(DataTable dt, bool bDumpSchema, StringBuilder sbTgt)
        {
            using (var stringWriter = new StringWriter())
            {
                dt.WriteXml(stringWriter, bDumpSchema ? XmlWriteMode.WriteSchema : XmlWriteMode.IgnoreSchema);
                sbTgt.Append(stringWriter.GetStringBuilder().ToString());
            }
        }
        #endregion

        #region Misc methods
        /// <summary>
        /// Builds a DataTable.Select filter "[column]=value", with the value wrapped in the quote
        /// character that GenericDataPersistenceAssistant.QuoteCharacter returns for the column's
        /// type. When that quote is a single quote, embedded single quotes are doubled, so O'Brien
        /// on such a Name column becomes [Name]='O''Brien'. A null lookup value formats as empty
        /// text between the quotes. An unknown column throws InstrumentedException naming the table
        /// and column.
        /// </summary>
        public static string SelectStatementByColumn(DataTable dt, string strColumn, string strLookupValue)
        {
            DataColumn dcLookupColumn = dt.Columns[strColumn];
            if (dcLookupColumn == null) throw new InstrumentedException("Invalid column", String.Format("Table:{0}. Column:{1}.", dt.TableName, strColumn));
            string strQuote = Convert.ToString(GenericDataPersistenceAssistant.QuoteCharacter(dcLookupColumn.DataType));
            string strValue = strLookupValue == null ? null : (strQuote == "'" ? strLookupValue.Replace("'", "''") : strLookupValue);
            return String.Format("[{0}]={1}{2}{1}", strColumn, strQuote, strValue);
        }

        /// <summary>
        /// Runs the filter through DataTable.Select, which gives an empty array when nothing
        /// matches.
        /// </summary>
        public static DataRow[] SelectByColumn(DataTable dt, string strColumn, string strLookupValue)
        {
            string strExpr = SelectStatementByColumn(dt, strColumn, strLookupValue);
            return dt.Select(strExpr);
        }

        /// <summary>
        /// Returns the first match or null, ignoring any further matches.
        /// </summary>
        public static DataRow LookupByColumn(DataTable dt, string strColumn, string strLookupValue)
        {
            var drc = SelectByColumn(dt, strColumn, strLookupValue);
            if (drc.Length == 0) return null;
            return drc[0];
        }
        #endregion

    }
}
