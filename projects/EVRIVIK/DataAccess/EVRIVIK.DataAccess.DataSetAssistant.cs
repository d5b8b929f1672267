namespace EVRIVIK.DataAccess
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Data;
    using System.IO;
    using System.Reflection;
    using System.Text;
    using System.Xml;
    using EVRIVIK.Common;
    using EVRIVIK.Instrumentation;

    public class DataSetAssistant
    {
        public const string ConvertObjectToDataRow_ToStringColumn = "To String";
        
        #region Transfer Data Tables, Rows, and Databases
        
        public static DataSet TransferDataTables(DataSet ds, DataSet dsTarget)
        {
            if ((ds == null))
            {
                // A null source returns null rather than dsTarget, even when a target was passed
                // in.
                return null;
            }
            
            // The tables are copied into a separate list first. Each transfer removes a table from
            // ds.Tables, and doing that while enumerating the live collection would fail.
            ArrayList tables = new ArrayList();
            foreach (DataTable table in ds.Tables)
            {
                tables.Add(table);
            }
            
            foreach (DataTable table in tables)
            {
                // The returned set is fed back in, so when dsTarget is null the first transfer
                // creates the target and every later table joins it.
                dsTarget = TransferDataTable(table, dsTarget);
            }
            return dsTarget;
        }
        
        public static DataSet TransferDataTable(DataTable dt, DataSet dsTarget)
        {
            if ((dt == null))
            {
                return null;
            }
            
            ArrayList alDeferredRelations = new ArrayList();
            DataSet dsSource = dt.DataSet;
            // B0105 - Check if the table being transfered has a relation in the source data set and if so 
            //         remove the relation, save it into a deferred relation array and remove the relation.
            
            if ((dsSource != null))
            {
                // Relations are collected first and removed in a second loop, because removing
                // from dsSource.Relations while enumerating it would break the enumeration.
                ArrayList alitoCleanup = new ArrayList();
                foreach (DataRelation rel in dsSource.Relations)
                {
                    // Tables are matched by name, so a relation is caught whether this table is
                    // its parent or its child side.
                    if (((rel.ChildTable.TableName == dt.TableName) 
                                || (rel.ParentTable.TableName == dt.TableName)))
                    {
                        alitoCleanup.Add(rel);
                    }
                }
                
                foreach (DataRelation rel in alitoCleanup)
                {
                    DataTable Childtab = rel.ChildTable;
                    DataTable Parenttab = rel.ParentTable;
                    ArrayList constraints = new ArrayList();
                    if ((rel.ChildKeyConstraint != null))
                    {
                        constraints.Add(rel.ChildKeyConstraint);
                    }
                    if ((rel.ParentKeyConstraint != null))
                    {
                        constraints.Add(rel.ParentKeyConstraint);
                    }
                    
                    // Only self-referencing relations are saved for restoring. A relation to
                    // another table cannot be rebuilt in the target, because that other table
                    // stays behind in the source set.
                    if ((Parenttab.TableName == Childtab.TableName))
                    {
                        // Save the relation
                        RelationDef rd;
                        rd = new RelationDef();
                        rd.Name = rel.RelationName;
                        rd.ParentCols = rel.ParentColumns;
                        rd.ChildCols = rel.ChildColumns;
                        // The relation is rebuilt with constraints only if it had a foreign key
                        // constraint on the child side. A unique constraint on the parent side is
                        // recreated only as a side effect of that.
                        rd.Constrainted = (rel.ChildKeyConstraint != null);
                        alDeferredRelations.Add(rd);
                    }
                    
                    // Just because the table is not referenced in the DataRelation does not mean that there
                    // is no constraint - remove the constraints too
                    foreach (Constraint constr in constraints)
                    {
                        // Constraints are dropped before the relation and the table. The DataSet
                        // refuses to remove a table that is still referenced by a relation or a
                        // foreign key constraint. A unique constraint that another relation still
                        // needs, or that an earlier relation already removed, stays.
                        if (constr.Table.Constraints.IndexOf(constr) >= 0 && constr.Table.Constraints.CanRemove(constr))
                            constr.Table.Constraints.Remove(constr);
                    }
                    
                    // Remove the relation
                    dsSource.Relations.Remove(rel);
                }
                
                // Remove the table from the source dataset
                dsSource.Tables.Remove(dt);
            }
            
            // If the target dataset doesn't exist then create it
            if ((dsTarget == null))
            {
                dsTarget = new DataSet();
            }
            
            // DataTableCollection.Add throws if the table still belongs to another DataSet, so the
            // detaching above must finish first. The table object itself moves; nothing is copied.
            dsTarget.Tables.Add(dt);
            
            // Restore all the data relations that were destroyed
            foreach (RelationDef rd in  alDeferredRelations)
            {
                // The saved column arrays belong to the moved table, which is now in dsTarget, so
                // the rebuilt relation links columns of that same table.
                DataRelation rel = new DataRelation(rd.Name, rd.ParentCols, rd.ChildCols, rd.Constrainted);
                dsTarget.Relations.Add(rel);
            }
            
            return dsTarget;
        }
        
        public static DataSet TransferRows(DataRow[] rows, DataSet dsTarget)
        {
            if ((rows == null))
            {
                return null;
            }
            
            if ((dsTarget == null))
            {
                dsTarget = new DataSet();
            }
            
            // Caches, per table name, whether the target table has the same schema as the source,
            // so SchemaIsSame runs at most once per table for the whole batch. The first source
            // row seen for a table name decides for every later row with that name.
            Dictionary<String, bool> tableCache = new Dictionary<string, bool>();
            
            foreach (DataRow dr in rows)
            {
                DataTable dt = null;
                if (!dsTarget.Tables.Contains(dr.Table.TableName))
                {
                    // Clone copies only the schema and no rows. TableName is set explicitly so the
                    // cache and later Contains lookups use the source name.
                    dt = dr.Table.Clone();
                    dt.TableName = dr.Table.TableName;
                    dsTarget.Tables.Add(dt);
                    
                    // The new table that we just created has the same schema as the source, therefore new schema check not needed
                    // - we pass this information to the subsequent call.
                    tableCache[dt.TableName] = true;
                }
                else
                {
                    dt = dsTarget.Tables[dr.Table.TableName];
                    if (!tableCache.ContainsKey(dt.TableName))
                    {
                        // No caching indicates the schema for this table has not been cached - verify if the target and the source have the same schema
                        tableCache[dt.TableName] = SchemaIsSame(dt, dr.Table);
                    }
                }
                
                // checkSchema is false because the cached value is passed as the answer.
                TransferRow(dr, dt, false, tableCache[dt.TableName]);
            }
            
            return dsTarget;
        }
        
        /// <summary>
        /// With matching schemas the row is imported, keeping its RowState and original values.
        /// Otherwise a new Added row is built from the columns both tables share, and source
        /// columns missing in the target are dropped.
        /// </summary>
        public static DataTable TransferRow(DataRow drSrc, DataTable dtTarget, bool checkSchema = true, bool schemaIsSame = false)
        {
            
            // A062 - performance optimization
            // 
            // Keep track of the bitmasks for the source - it has the same structure as the target.
            // Copy over only those records that exist in both the source and a target.
            // 
            // If the source does not exist in the target then the record becomes a readonly record
        
            if ((drSrc == null))
            {
                return null;
            }
            
            if ((dtTarget == null))
            {
                // The clone is returned to the caller and is not attached to any DataSet.
                dtTarget = drSrc.Table.Clone();
                
                // No checks for schema (it will be identical)
                checkSchema = false;
                schemaIsSame = true;
            }
            
            bool boolSchemaIsSame = false;

            if ((checkSchema))
            {
                boolSchemaIsSame = SchemaIsSame(dtTarget, drSrc.Table);
            }
            else
            {
                boolSchemaIsSame = schemaIsSame;
            }
            
            // A062 - only go through the row by row check if the schema are the same
            if (boolSchemaIsSame)
            {
                // ImportRow keeps the source row's state and versions. A Detached source row is
                // not added.
                dtTarget.ImportRow(drSrc);
            }
            else
            {
                // Target columns absent from the source keep their defaults. Type conversion
                // happens on assignment, so a value that does not fit the target column's type
                // throws here.
                DataRow drNew = dtTarget.NewRow();
                foreach (DataColumn dc in drSrc.Table.Columns)
                {
                    if (dtTarget.Columns.Contains(dc.ColumnName))
                    {
                        drNew[dc.ColumnName] = drSrc[dc];
                    }
                }
                // Rows.Add enforces the target's constraints, so a duplicate key or a null in a
                // non-null column throws at this point.
                dtTarget.Rows.Add(drNew);
            }
            
            return dtTarget;
        }
        
        //'Transfer an entire DataTable and create a new table with newRowState set to row states of choice
        public static DataTable TransferRows(DataView vw, DataTable dtTarget, DataRowState newRowState = DataRowState.Unchanged)
        {
            if ((vw == null))
            {
                return null;
            }
            
            if ((dtTarget == null))
            {
                dtTarget = vw.Table.Clone();
            }
            
            foreach (DataRowView drv in vw)
            {
                TransferRow(drv, dtTarget);
            }
            
            if (newRowState == DataRowState.Unchanged)
            {
                // AcceptChanges turns every Added row of the target into Unchanged, and this
                // covers any older pending changes in the table too.
                dtTarget.AcceptChanges();
            }
            else if (newRowState == DataRowState.Added)
            {
                // we already did that by default - no changes were accepted
            }
            else if (newRowState == DataRowState.Detached)
            {
                throw new InvalidOperationException("You are not allowed creating new table of only detached records");
            }
            else if (newRowState == DataRowState.Deleted)
            {
                // accept the added rows, then mark all rows as deleted
                // Simplest approach: copy over into List<DataRow>, then cycle the list an mark rows as deleted
                List<DataRow> lstDR = new List<DataRow>();
                foreach (DataRow dr in dtTarget.Rows)
                {
                    lstDR.Add(dr);
                }

                foreach (DataRow dr in lstDR)
                {
                    if (dr.RowState == DataRowState.Added)
                        dr.AcceptChanges();
                    dr.Delete();
                }
                
            }
            else if (newRowState == DataRowState.Modified)
            {
                foreach (DataRow dr in dtTarget.Rows)
                {
                    if (dr.RowState == DataRowState.Added)
                        dr.AcceptChanges();
                    dr.SetModified();
                }
            }
            
            return dtTarget;
        }
        
        //' Transfer an entire row from a DataRowView
        public static DataTable TransferRow(DataRowView drvSrc, DataTable dtTarget)
        {
            if ((drvSrc == null))
            {
                return null;
            }
            
            DataTable dtSrc = drvSrc.DataView.Table;
            if ((dtTarget == null))
            {
                dtTarget = dtSrc.Clone();
            }
            
            DataRow drNew = dtTarget.NewRow();
            foreach (DataColumn dc in dtSrc.Columns)
            {
                if (dtTarget.Columns.Contains(dc.ColumnName))
                {
                    drNew[dc.ColumnName] = drvSrc[dc.ColumnName];
                }
            }
            dtTarget.Rows.Add(drNew);
            return dtTarget;
        }
        #endregion
        #region Different ways to Clone Data Set, Data Table and their derivatives

        #region Clone By Schema and then Import Rows
        
        /// <summary>
        /// The target must already hold the same columns in the same order. ImportRow keeps each
        /// row's state and original values.
        /// </summary>
        private static void CopyExactTable(DataTable dtSrc, DataTable dtTgt)
        {
            // assumption - dtTgt has the same exact structure. Copy over DataRows
            
            foreach (DataRow dr in dtSrc.Rows)
            {
                dtTgt.ImportRow(dr);
            }
        }
        
        // Clone the data set by copying over the same table structure
        public static DataSet CloneDataSet(DataSet dsSource)
        {
            DataSet dsTgt = dsSource.Clone();
            
            // suppress all relations and constraints - we will copy //
            bool isEnforcingConstraints = dsTgt.EnforceConstraints;
            // Checks are switched off so tables can be filled in any order, with child rows
            // arriving before their parents. Turning them back on below validates all the data at
            // once and throws a ConstraintException if the copy breaks a relation.
            dsTgt.EnforceConstraints = false;
            
            foreach (DataTable dt in dsSource.Tables)
            {
                DataTable dtTarget = dsTgt.Tables[dt.TableName]; // dtTarget is guaranteed to exist - same schema as the Src

                // Now - use the cached methods to copy tables and rows over //
                CopyExactTable(dt, dtTarget);
            }
            
            dsTgt.EnforceConstraints = isEnforcingConstraints;
            return dsTgt;
        }
        
        /// <summary>
        /// The cast works for typed DataSets because DataSet.Clone creates an instance of the
        /// runtime type.
        /// </summary>
        public static T CloneDataSet<T>(T dsSource) where T : DataSet
        {
            return (T)CloneDataSet(dsSource as DataSet);
        }
        
        public static DataTable CloneTable(DataTable dtSource)
        {
            if ((dtSource == null))
            {
                return null;
            }
            
            // Clone copies only the schema, and the rows are then imported with their states kept.
            // The result is not attached to any DataSet.
            DataTable dtTgt = dtSource.Clone();
            
            CopyExactTable(dtSource, dtTgt);

            return dtTgt;
        }
        
        public static T CloneTable<T>(T dtSource) where T : DataTable
        {
            return (T)CloneTable(dtSource);
        }
        #endregion
        
        #region Clone Rows
        public static void CopyRow(DataRow drTgt, DataRow drSrc, bool skipNullValues = true, bool useSrcSchema = true, bool skipAutoIncrement = true)
        {
            CopyRow(drTgt, drSrc, null, null, skipNullValues, useSrcSchema, skipAutoIncrement);
        }
        
        /// <summary>
        /// An empty or null include list means every column is included, and the exclude list is
        /// always applied after the include list. Columns are matched by name, with the column list
        /// taken from the source table when useSrcSchema is true and from the target table
        /// otherwise.
        /// </summary>
        public static void CopyRow(DataRow drTgt, DataRow drSrc, IEnumerable<String> columnsToInclude, IEnumerable<String> columnsToExclude, bool skipNullValues = true, bool useSrcSchema = true, bool skipAutoIncrement = true)
        {
            DataTable dtSrc, dtTgt;
            dtSrc = useSrcSchema ? drSrc.Table : drTgt.Table;
            dtTgt = drTgt.Table;
            
            foreach (DataColumn dc in dtSrc.Columns)
            {
                // Column does not exist in the target
                if (!dtTgt.Columns.Contains(dc.ColumnName))
                {
                    continue;
                }
                
                // If there are columns to include and this column is not part of the list - continue
                if ((columnsToInclude.IsNotEmpty()))
                {
                    if (dc.ColumnName.NotIn(columnsToInclude))
                    {
                        continue;
                    }
                }
                
                if (columnsToExclude.IsNotEmpty())
                {
                    if (dc.ColumnName.In(columnsToExclude))
                    {
                        continue;
                    }
                }
                
                // Go to the column with the same name in the target
                DataColumn dcTgt = dtTgt.Columns[dc.ColumnName];
                
                // Cannot write to read only column
                if (dcTgt.ReadOnly)
                {
                    continue;
                }
                
                if ((skipAutoIncrement && dcTgt.AutoIncrement))
                {
                    continue;
                }
                
                // With skipNullValues true, a DBNull in the source leaves the target value as it
                // was instead of clearing it.
                if (!skipNullValues || !drSrc.IsNull(dc.ColumnName))
                {
                    drTgt[dcTgt] = drSrc[dc.ColumnName];
                }
            }
        }
        #endregion
        #endregion
        #region Read and Write Simple Data Sets and Data Tables to XML

        #region Data Set from/to XML
        /// <summary>
        /// An explicit rootElement wins over the set name, and "DataSet" is used when both are
        /// empty. The name is pasted into markup, so it must be a valid XML element name or LoadXml
        /// throws.
        /// </summary>
        public static XmlDocument CreateDataSetXML(DataSet ds, string rootElement = "")
        {
            // Write to StringWriter
            // Create root element
            string strRootElement = ds.DataSetName;
            
            if (string.IsNullOrEmpty(strRootElement))
            {
                strRootElement = "DataSet";
            }
            
            if (rootElement.IsNotEmpty())
            {
                strRootElement = rootElement;
            }
            
            XmlDocument x = new XmlDocument();
            x.LoadXml("<" + strRootElement + "/>");
            foreach (DataTable dt in ds.Tables)
            {
                _WriteDataTableToXml(x, dt);
            }
            return x;
        }
        
        /// <summary>
        /// If the table belongs to a DataSet, the set's name, or "DataSet" when that name is empty,
        /// replaces any rootElement passed in. The given root only takes effect for a table without
        /// a DataSet.
        /// </summary>
        public static XmlDocument CreateDataTableXML(DataTable dt, string rootElement = "")
        {
            // If not defined otherwise create root element
            
            string strRootElement = (string.IsNullOrEmpty(rootElement) ? "xml" : rootElement);
            
            // Override the root name with the data set name if data set is still defined
            DataSet ds = dt.DataSet;
            if ((ds != null))
            {
                strRootElement = (ds.DataSetName.Length > 0 ? ds.DataSetName : "DataSet");
            }
            
            XmlDocument x = new XmlDocument();
            x.LoadXml("<" + strRootElement + "/>");
            _WriteDataTableToXml(x, dt);
            return x;
        }

        // Write each row of the table as an element under the document root, one child element per column
        private static void _WriteDataTableToXml(XmlDocument x, DataTable dt)
        {
            foreach (DataRow dr in dt.Rows)
            {
                // Each row is an element named after the table, cleaned of punctuation like the
                // column names below.
                XmlElement eltRow = x.CreateElement(dt.TableName.CleanPunctuation());
                x.DocumentElement.AppendChild(eltRow);
                foreach (DataColumn dc in dt.Columns)
                {
                    string strName = dc.ColumnName;
                    // Column names are cleaned of punctuation so they can be used as element
                    // names. Two columns that differ only in punctuation end up with the same
                    // element name.
                    strName = strName.CleanPunctuation();
                    XmlElement eltColumn = x.CreateElement(strName);
                    string strValue = "";
                    ValueAssistant val = DataRowAssistantExtenders.AssistedDataRow(dr)[dc];
                    if (val.IsNotBlank)
                    {
                        // DateTime values with a time part use the XML date form. Values without
                        // one use the displayed date form. Blank values are written as empty
                        // elements, so null and empty text cannot be told apart when read back.
                        if (dc.DataType.Equals(typeof(DateTime)))
                        {
                            if (val.HasTime)
                            {
                                strValue = val.DisplayedAsXMLDate();
                            }
                            else
                            {
                                strValue = val.DisplayedAsDate;
                            }
                        }
                        else
                        {
                            strValue = val.TextValue;
                        }
                    }
                    eltColumn.InnerText = strValue;
                    eltRow.AppendChild(eltColumn);
                }
            }
        }

        public static DataSet ReadDataSetFromXml(XmlDocument xmlDoc)
        {
            if (xmlDoc == null)
            {
                return null;
            }

            return ReadDataSetFromXml(xmlDoc.DocumentElement);
        }

        public static T ReadDataSetFromXml<T>(XmlDocument xmlDoc) where T : DataSet, new()
        {
            if (xmlDoc == null)
            {
                return null;
            }

            return (T)ReadDataSetFromXml<T>(xmlDoc.DocumentElement);
        }

        public static DataSet ReadDataSetFromXml(XmlNode xmlElt)
        {
            if ((xmlElt == null))
            {
                return null;
            }

            return ReadDataSetFromXml(xmlElt.OuterXml);
        }

        public static T ReadDataSetFromXml<T>(XmlNode xmlElt) where T : DataSet, new()
        {
            if ((xmlElt == null))
            {
                return null;
            }

            return ReadDataSetFromXml<T>(xmlElt.OuterXml);
        }

        public static DataSet ReadDataSetFromXml(string strXml)
        {
            if (string.IsNullOrEmpty(strXml))
            {
                return null;
            }

            return ReadDataSetFromXml<DataSet>(strXml);
        }

        public static T ReadDataSetFromXml<T>(string strXml) where T : DataSet, new()
        {
            // The string is parsed as an element fragment rather than a full document. With the
            // resolver set to null, no external DTDs or entities are fetched while reading.
            XmlTextReader xtr = new XmlTextReader(strXml, XmlNodeType.Element, null);
            xtr.XmlResolver = null;
            DataSet ds = new T();
            ds.ReadXml(xtr);
            // Loaded rows become Unchanged, so the result has no pending changes.
            ds.AcceptChanges();
            
            return (T)ds;
        }

        #endregion
        #region Data Table from/to XML
        public static DataTable ReadDataTableFromXml(XmlDocument xmlDoc)
        {
            if (xmlDoc == null)
            {
                return null;
            }

            return ReadDataTableFromXml(xmlDoc.DocumentElement);
        }

        public static T ReadDataTableFromXml<T>(XmlDocument xmlDoc) where T : DataTable, new()
        {
            if (xmlDoc == null)
            {
                return null;
            }
            return (T)ReadDataTableFromXml<T>(xmlDoc.DocumentElement);
        }

        public static DataTable ReadDataTableFromXml(XmlNode xmlElt)
        {
            if ((xmlElt == null))
            {
                return null;
            }
            return ReadDataTableFromXml(xmlElt.OuterXml);
        }

        public static T ReadDataTableFromXml<T>(XmlNode xmlElt) where T : DataTable, new()
        {
            if ((xmlElt == null))
            {
                return null;
            }
            return (T)ReadDataTableFromXml<T>(xmlElt.OuterXml);
        }

        public static DataTable ReadDataTableFromXml(string strXml)
        {
            if (string.IsNullOrEmpty(strXml))
            {
                return null;
            }

            DataSet ds = ReadDataSetFromXml(strXml);
            // Only the first table is returned, and a document that yields no table makes this
            // index throw.
            return ds.Tables[0];
        }

        public static T ReadDataTableFromXml<T>(string strXml) where T : DataTable, new()
        {
            // A plain DataTable cannot infer a schema in ReadXml, so that case is routed through a
            // DataSet, which can.
            if (typeof(T).Equals(typeof(DataTable)))
            {
                return (T)ReadDataTableFromXml(strXml);
            }

            // A typed table already carries its schema, so it can read the XML directly.
            DataTable dt = new T();
            XmlTextReader xtr = new XmlTextReader(strXml, XmlNodeType.Element, null);
            xtr.XmlResolver = null;
            dt.ReadXml(xtr);
            dt.AcceptChanges();
            
            return (T)dt;
        }

        #endregion
        //'Clone the Data Set by creating the XML imprint
        
        public static string DataSetToXMLString(DataSet ds, bool writeSchema = true)
        {
            using (var sw = new StringWriter())
            {
                // The schema is written by default so that reading the text back gives the same
                // column types. CloneDataSetWithXML depends on that.
                ds.WriteXml(sw, writeSchema ? XmlWriteMode.WriteSchema : XmlWriteMode.IgnoreSchema);
                
                sw.Flush();
                sw.Close();
                return sw.ToString();
            }
        }
        
        public static string DataTableToXMLString(DataTable dt, bool writeSchema = true)
        {
            using (var sw = new StringWriter())
            {
                dt.WriteXml(sw, writeSchema ? XmlWriteMode.WriteSchema : XmlWriteMode.IgnoreSchema);
                
                sw.Flush();
                sw.Close();
                return sw.ToString();
            }
        }
        
        /// <summary>
        /// This round trip goes through the XML text, so the copied rows come back Unchanged, and
        /// row versions and pending deletes are lost.
        /// </summary>
        public static DataSet CloneDataSetWithXML(DataSet ds)
        {
            string xmlData = DataSetToXMLString(ds);
            return ReadDataSetFromXml(xmlData);
        }
        
        public static T CloneDataSetWithXML<T>(T ds) where T : DataSet, new()
        {
            string xmlData = DataSetToXMLString(ds);
            return ReadDataSetFromXml<T>(xmlData);
        }
        #endregion
        #region Check Emptyness of the Data Set and Data Table
        // Some simple emptyness checks
        public static bool IsEmpty(System.Data.DataSet ds)
        {
            // Only the first table is checked, so a set whose first table is empty counts as empty
            // even when later tables hold rows.
            if ((ds == null) || ds.Tables.Count == 0)
                return true;
            
            return IsEmpty(ds.Tables[0]);
        }
        
        public static bool IsEmpty(System.Data.DataSet ds, string strTableName)
        {
            if ((ds == null) || (!ds.Tables.Contains(strTableName)))
                return true;
            
            return IsEmpty(ds.Tables[strTableName]);
        }
        
        public static bool IsEmpty(System.Data.DataSet ds, int nTable)
        {
            // An index at or past the table count counts as empty instead of throwing.
            if ((ds == null) || (!(ds.Tables.Count > nTable)))
                return true;
            
            return IsEmpty(ds.Tables[nTable]);
        }
        
        public static bool IsEmpty(System.Data.DataTable dt)
        {
            return (dt == null) || (dt.Rows.Count == 0);
        }
        #endregion
        #region Read object and put it into Row, Table or DataSet
        
        // Convert simple object into one row of a simple data table
        // If dr is not null then will replace the contents
        // if Column Names are null, then will construct them from the object's properties and fields
        // Column Names can exist but not intersect with object's members, in which case no
        // values for those columns will populate, while columns that only exist in the object
        // but not in the list of defined columns - will be ignored
        // If columns are defined none of the To String info will be populated
        public static DataRow ConvertObjectToDataRow(object objSource)
        {
            return ConvertObjectToDataRow(objSource, null, null, null, true);
        }
        
        public static DataRow ConvertObjectToDataRow(object objSource, DataTable dt)
        {
            return ConvertObjectToDataRow(objSource, dt, null, null, true);
        }
        
        // Convert simple object into one row of a simple data table, and append it to the end of data set
        public static DataRow ConvertObjectToDataRow(object objSource, DataSet ds, List<string> lstColumns = null, bool bUseToString = true)
        {
            DataTable dt = null;
            // The table is looked up by the object's type name. DataTableCollection returns null
            // for an unknown name, and a new table is then built below.
            if (ds != null)
                dt = ds.Tables[objSource.GetType().Name];
            
            return ConvertObjectToDataRow(objSource, dt, ds, lstColumns, bUseToString);
        }
        
        public static DataRow ConvertObjectToDataRow(object objSource, DataTable dt, DataSet ds, List<string> lstColumns = null, bool bUseToString = true)
        {
            Type type = objSource.GetType();
            
            PropertyInfo[] lstProperties = type.GetProperties();
            FieldInfo[] lstFields = type.GetFields();
            
            // With a column list given, the "To String" column is never added or filled.
            if ((lstColumns != null))
                bUseToString = false;
            
            if (ds == null)
                ds = new DataSet();
            
            DataRow dr;
            // The schema comes from the first object of a type. Later objects of the same type
            // reuse that table, and their members with no matching column are ignored.
            if (dt == null)
            {
                dt = new DataTable();
                dt.TableName = type.Name;
                foreach (PropertyInfo pi in lstProperties)
                {
                    if (pi.CanRead)
                    {
                        // Column types follow the member types. Only readable properties become
                        // columns, while every public field does.
                        if (lstColumns == null || lstColumns.Contains(pi.Name))
                            dt.Columns.Add(pi.Name, Nullable.GetUnderlyingType(pi.PropertyType) ?? pi.PropertyType);
                    }
                }
                foreach (FieldInfo fi in lstFields)
                {
                    if (lstColumns == null || lstColumns.Contains(fi.Name))
                        dt.Columns.Add(fi.Name, Nullable.GetUnderlyingType(fi.FieldType) ?? fi.FieldType);
                }
                if (bUseToString)
                    dt.Columns.Add(ConvertObjectToDataRow_ToStringColumn, typeof(string));
            }
            if (!ds.Tables.Contains(dt.TableName))
                ds.Tables.Add(dt);
            
            dr = dt.NewRow();
            foreach (PropertyInfo pi in lstProperties)
            {
                if (dt.Columns.Contains(pi.Name))
                    dr[pi.Name] = pi.GetValue(objSource, null) ?? DBNull.Value;
            }
            foreach (FieldInfo fi in lstFields)
            {
                if (dt.Columns.Contains(fi.Name))
                    dr[fi.Name] = fi.GetValue(objSource) ?? DBNull.Value;
            }
            if (bUseToString)
                dr[ConvertObjectToDataRow_ToStringColumn] = objSource.ToString();
            
            // The row is added to the table before it is returned, so it is never Detached.
            dt.Rows.Add(dr);
            return dr;
        }
        
        // Convert any enumerable to a dataset
        //  Assumption: the first object in the collection defines the structure of the collection's member object's data set
        //              Other items in the collection will be parsed to deduct that object's structure - they will be tossed out
        //              if they do not conform to the schema of the first element exactly
        public static DataSet ConvertCollectionToDataSet(object[] data, List<string> lstColumns = null, bool bUseToString = true)
        {
            DataSet ds = new DataSet();
            foreach (object o in data)
            {
                // This will reuse the existing column schema if object the subsequent object in the collection is of the same type
                ConvertObjectToDataRow(o, ds, lstColumns, bUseToString);
            }
            return ds;
        }
        
        /// <summary>
        /// Convert any ICollection to dataset
        /// </summary>
        /// <param name="col"></param>
        /// <param name="lstColumns"></param>
        /// <param name="bUseToString"></param>
        /// <returns></returns>
        /// <remarks>
        /// Assumption: the first object in the collection defines the structure of the collection's member object's data set
        ///             Other items in the collection will be parsed to deduct that object's structure - they will be tossed out
        ///             if they do not conform to the schema of the first element exactly
        /// </remarks>
        public static DataSet ConvertCollectionToDataSet(ICollection col, List<string> lstColumns = null, bool bUseToString = true)
        {
            // The items are copied into an array sized by Count. A collection that changes during
            // enumeration throws from its enumerator.
            object[] objs = new object[col.Count];
            int n = 0;
            foreach (object o in col)
            {
                objs[n] = o;
                n += 1;
            }
            return ConvertCollectionToDataSet(objs, lstColumns, bUseToString);
        }
        
        // Convert DataRow to Hashtable
        // Use only in conjunction with Try/Catch
        // bIncludeNull indicates whether the hash table should include nulls in processing
        [Obsolete("Use ConvertDataRowToDictinary method")]
        public static Hashtable ConvertDataRowToHashtable(DataRow dr, bool bIncludeNull)
        {
            // Watch out for nulls - should not populate a null when we should not
            Hashtable hst = new Hashtable();
            foreach (DataColumn dc in dr.Table.Columns)
            {
                if (bIncludeNull || !dr.IsNull(dc))
                {
                    // Hashtable.Add throws on a duplicate key, but column names in a table are
                    // unique.
                    hst.Add(dc.ColumnName, dr.IsNull(dc) ? null : dr[dc]);
                }
            }
            return hst;
        }

        public static Dictionary<string, object> ConvertDataRowToDictinary(DataRow dr,
                                                                           bool bIncludeNull = false)
        {
            // Watch out for nulls - should not populate a null when we should not
            Dictionary<string, object> hst = new Dictionary<string, object>();
            foreach (DataColumn dc in dr.Table.Columns)
            {
                if (bIncludeNull || !dr.IsNull(dc))
                {
                    hst.Add(dc.ColumnName, dr.IsNull(dc) ? null : dr[dc]);
                }
            }

            // If this is a strongly typed row - look for additional properties,
            if (!dr.GetType().Equals(typeof (DataRow)))
            {
                // Force script members added at the level of the strongly typed volume and skip inherited ones
                PropertyInfo[] pis =
                    dr.GetType()
                      .GetProperties(BindingFlags.Instance|BindingFlags.Public|BindingFlags.DeclaredOnly);
                foreach (PropertyInfo pi in pis)
                {
                    if (!pi.CanRead)
                        continue;

                    // Hashtable already has this column
                    if (dr.Table.Columns.Contains(pi.Name))
                        continue;

                    // If value is not a simple type - skip
                    if (!pi.PropertyType.IsValueType && !pi.PropertyType.Equals(typeof (string)) &&
                        !pi.PropertyType.Equals(typeof (byte[])))
                        continue;

                    // Check if the value is not already added
                    if (hst.ContainsKey(pi.Name))
                        continue;

                    object val = null;
                    try
                    {
                        // Typed row getters throw on DBNull and other errors, and those errors are
                        // swallowed. The entry is then treated as null and is kept only when nulls
                        // are included.
                        val = pi.GetValue(dr, null);
                    }
                    catch
                    {
                    }

                    if (bIncludeNull || val != null)
                        hst.Add(pi.Name, val);
                }
            }
            return hst;
        }
        #endregion
        #region Data Relations Traversal

        public static DataRelation TraverseDataSet(DataSet ds, string tableParent, string tableChild)
        {
            if ((ds == null))
            {
                return null;
            }
            
            if (!ds.Tables.Contains(tableParent))
            {
                return null;
            }
            
            return TraverseDataSet(ds.Tables[tableParent], tableChild);
        }
        
        public static DataRelation TraverseDataSet(DataTable dtParent, string tableChild)
        {
            DataSet ds = dtParent.DataSet;
            if ((ds == null))
            {
                return null;
            }
            
            if (!ds.Tables.Contains(tableChild))
            {
                return null;
            }
            
            DataTable dtChild = ds.Tables[tableChild];
            return TraverseDataSet(dtParent, dtChild);
        }

        public static DataRelation TraverseDataSet(DataTable dtParent, DataTable dtChild)
        {
            DataSet ds = dtParent.DataSet;
            
            DataSet ds2 = dtChild.DataSet;
            
            // There is no hierarchical relationship between those two tables
            if (!ds.Equals(ds2))
            {
                return null;
            }
            
            // The first relation from parent to child, matched by table name, is returned even
            // when several exist.
            foreach (DataRelation rel in ds.Relations)
            {
                if (rel.ParentTable.TableName == dtParent.TableName)
                {
                    if (rel.ChildTable.TableName == dtChild.TableName)
                    {
                        return rel;
                    }
                }
            }
            
            return null;
        }

        public static DataRow[] TraverseDataSet(DataRow drSrc, string tableName)
        {
            DataRelation rel = TraverseDataSet(drSrc.Table, tableName);
            if ((rel == null))
            {
                // Null means no relation was found. An empty array means a relation was found but
                // the row has no children.
                return null;
            }
            
            return drSrc.GetChildRows(rel);
        }
        
        public static DataRelation BuildRelation(DataSet ds, DataColumn dcParent, DataColumn dcChild)
        {
            return BuildRelation(ds, new DataColumn[] {dcParent}, new DataColumn[] {dcChild});
        }
        
        public static DataRelation BuildRelation(DataSet ds, DataColumn[] dcParents, DataColumn[] dcChilds)
        {
            // The relation name is the parent table name followed by the child table name, so
            // building a second relation between the same two tables fails on the duplicate name.
            string strRelationName = dcParents[0].Table.TableName + dcChilds[0].Table.TableName;
            return ds.Relations.Add(strRelationName, dcParents, dcChilds);
        }


        public class ValueTraversal
        {
            // Could compile and cache subsequently resolved relations, since they do not change as the
            // values in data change
            private List<Leg> m_Legs = new List<Leg>();
            private string m_Traversal = "";

            internal ValueTraversal()
            {
            }


            /// <summary>
            /// Every segment except the last is a relation leg, and the last is a column. A leg
            /// with "[n]" follows a child relation and takes the n-th child row, while a leg
            /// without it follows the parent relation. For "row.Table.Parent.Value", the legs are
            /// Table and Parent and the column is Value.
            /// </summary>
            public void Init(string strTraversal)
            {
                // syntax of the traversal 
                // Each name is a link between the current data set and the data set specified by the data relation
                // name. Parsing result is the final data value
                //
                // Examples:
                //      row.Table.Parent.Value
                //      row.Table.Parent["Info"].Header.Title
                //
                
                // As a hack accommodate clients that use "row." syntax to indicate that value of the argument depends on the relation of the row
                m_Traversal = strTraversal;
                // The original text, prefix included, is kept for Expression. Only the parsed copy
                // loses "row.".
                if (strTraversal.StartsWith("row."))
                    strTraversal = strTraversal.SafeSubstring("row.".Length);
                
                m_Legs = new List<Leg>();
                string[] legs = strTraversal.Split(".".ToCharArray());
                foreach (string l in legs)
                {
                    Leg leg = new Leg();
                    m_Legs.Add(leg);
                    leg.RawSyntax = l;
                    // The count is checked after the leg is added, so this test picks out every
                    // segment but the last one.
                    if (m_Legs.Count < legs.Length)
                    {
                        int n = l.IndexOf('[');
                        if (n == -1)
                        {
                            leg.RelationName = l;
                        }
                        else
                        {
                            leg.RelationName = l.SafeSubstring(0, n);
                            leg.Index = (int)(ValueAssistant)l.Mid(n + 1, l.Length - 2).AssistedStringValue();
                        }
                    }
                    else
                    {
                        leg.Column = l;
                    }
                }
            }
            
            public object ResolveValue(DataRow drSource)
            {
                // An empty last segment, as in an empty expression or one ending in ".", resolves
                // to null.
                if (Column.IsNullOrEmpty())
                {
                    return null;
                }
                
                DataRow dr = drSource;
                // Every leg except the last is followed as a relation. Any missing link ends the
                // walk with null instead of throwing.
                for (int z = 0; z <= m_Legs.Count - 2; z++)
                {
                    dr = m_Legs[z].Resolve(dr);
                    if (dr == null)
                        return null;
                }

                // A missing column gives null rather than an exception.
                if (!dr.Table.Columns.Contains(Column))
                    return null;

                return dr[Column];
            }
            
            public string Expression
            {
                get { return m_Traversal; }
            }
            
            // Is this just a column or the traversal leads us to a different row?
            public bool IsColumn
            {
                // True for a single segment, which is a plain column of the source row.
                get { return m_Legs.Count <= 1; }
            }

            // The column named by the last leg of the traversal
            public string Column
            {
                get { return m_Legs.Count == 0 ? "" : m_Legs[m_Legs.Count - 1].Column; }
            }

            private class Leg
            {
                public enum RelationDirectionType
                {
                    Parent = 0,
                    Child = 1
                }

                public string RawSyntax = "";
                public string Column = "";
                public string RelationName = "";
                public int Index = -1;
                private DataRelation m_Relation;

                public Leg()
                {
                }

                public RelationDirectionType RelationDirection
                {
                    // An index marks a child leg, and the default of -1 marks a parent leg.
                    get { return Index == -1 ? RelationDirectionType.Parent : RelationDirectionType.Child; }
                }

                public DataRow Resolve(DataRow drSource)
                {
                    if (RelationName.IsNullOrEmpty()) return null;

                    // The resolved relation is cached per leg and looked up again only when a row
                    // comes from a different DataSet. This lets one traversal serve rows of
                    // several sets.
                    if (m_Relation == null || !m_Relation.DataSet.Equals(drSource.Table.DataSet))
                    {
                        m_Relation = null;
                        // Need to find the relation - first trying exact name - then iterating through parent and child relations
                        DataTable tab = drSource.Table;
                        DataSet ds = tab.DataSet;
                        if (ds != null)
                        {
                            // Try the exact name first.
                            if (ds.Relations.Contains(RelationName))
                            {
                                m_Relation = ds.Relations[RelationName];

                                if (!ValidateDataRelation(m_Relation, tab))
                                    m_Relation = null;
                            }
                            else
                            {
                                // Couldn't find the relation by the explicit name - iterate all relations
                                foreach (DataRelation rel in ds.Relations)
                                {
                                    if (this.ValidateDataRelation(rel, tab, RelationName))
                                    {
                                        m_Relation = rel;
                                        break;
                                    }
                                }
                            }
                        }
                    }

                    if ((m_Relation == null)) return null;

                    if (RelationDirection == RelationDirectionType.Parent)
                    {
                        return drSource.GetParentRow(m_Relation);
                    }
                    else
                    {
                        DataRow[] drs = drSource.GetChildRows(m_Relation);
                        // A child index past the number of children gives null instead of
                        // throwing.
                        if (drs.Length == 0 || drs.Length <= Index)
                            return null;

                        return drs[Index];
                    }
                }

                private bool ValidateDataRelation(DataRelation rel, DataTable dtSource,
                                                  string strDestinationTable = "")
                {
                    // from source to destination
                    DataTable dtDestination = null;
                    DataTable dtRelationSource = null;
                    DataColumn[] dtSourceCols = null;

                    // For a parent leg the walk starts at the relation's child side, and for a
                    // child leg it starts at the parent side. Tables are compared by name only.
                    if (RelationDirection == RelationDirectionType.Parent)
                    {
                        dtRelationSource = rel.ChildTable;
                        dtSourceCols = rel.ChildColumns;

                        dtDestination = rel.ParentTable;
                    }
                    else
                    {
                        dtRelationSource = rel.ParentTable;
                        dtSourceCols = rel.ParentColumns;

                        dtDestination = rel.ChildTable;
                    }

                    if (dtRelationSource.TableName != dtSource.TableName)
                        return false;

                    if (strDestinationTable.IsNotEmpty())
                    {
                        if (dtDestination.TableName != strDestinationTable)
                            return false;
                    }

                    return true;
                }
            }
        }
        
        // Save and restore parent-child constraints
        private struct RelationDef
        {
            public string Name;
            public DataColumn[] ParentCols;
            public DataColumn[] ChildCols;
            public bool Constrainted;
        }


        public static ValueTraversal GetValueTraversal(string strTraversalExpression)
        {
            ValueTraversal vt = new ValueTraversal();
            vt.Init(strTraversalExpression);

            return vt;
        }

        /// <summary>
        /// The expression is parsed again on every call. Callers resolving the same expression over
        /// many rows can keep the object from GetValueTraversal, which also keeps its cached
        /// relations.
        /// </summary>
        public static object TraverseValue(DataRow drSource, string strExpression)
        {
            ValueTraversal vt = GetValueTraversal(strExpression);
            return vt.ResolveValue(drSource);
        }

        #endregion
        #region DataTable Schema Check
        
        /// <summary>
        /// Columns must match one for one in order, by name and by type full name. Constraints,
        /// keys, nullability and other column settings are not compared, so two tables can count as
        /// the same and still reject each other's rows.
        /// </summary>
        public static bool SchemaIsSame(DataTable dtLeft, DataTable dtRight)
        {
            // Quick
            if ((dtLeft.Equals(dtRight)))
            {
                return true;
            }
            
            // Simple
            if (dtLeft.Columns.Count != dtRight.Columns.Count)
            {
                return false;
            }
            
            // Tedious - only look at a very select comparison item: Type
            for (int i = 0; i < dtLeft.Columns.Count; i++)
            {
                DataColumn dcLeft = dtLeft.Columns[i];
                DataColumn dcRight = dtRight.Columns[i];
                if ((dcLeft.ColumnName != dcRight.ColumnName) 
                            || (dcLeft.DataType.FullName != dcRight.DataType.FullName))
                {
                    return false;
                }
            }
            
            return true;
        }
        #endregion

        #region Miscelaneous DataSet/DataTable utilities
        public static void Dump(DataTable dt, bool bDumpSchema, StringBuilder sbTgt)
        {
            using (var sw = new StringWriter())
            {
                dt.WriteXml(sw, bDumpSchema ? XmlWriteMode.WriteSchema : XmlWriteMode.IgnoreSchema);
                sbTgt.Append(sw.GetStringBuilder().ToString());
            }
        }
        
        /// <summary>
        /// Only string columns are measured. A string column whose values are all null still
        /// reports 0.
        /// </summary>
        public static Dictionary<string, int> MaxDataLengthPerColumn(DataTable dt)
        {
            Dictionary<string, int> dicResult = new Dictionary<string, int>();
            foreach (DataColumn dc in dt.Columns)
            {
                if (dc.DataType.Equals(typeof(string)))
                {
                    dicResult[dc.ColumnName] = 0;
                }
            }

            foreach (DataRow dr in dt.Rows)
            {
                foreach (DataColumn dc in dt.Columns)
                {
                    if (dicResult.ContainsKey(dc.ColumnName))
                    {
                        object val = dr[dc];
                        if (val.IsNotNullValue())
                        {
                            int len = val.ToString().Length;
                            int maxlen = dicResult[dc.ColumnName];
                            if (len > maxlen)
                                dicResult[dc.ColumnName] = len;
                        }
                    }
                }
            }

            return dicResult;
        }
        #endregion

        #region Data Selection and Data Row Lookups
        
        /// <summary>
        /// For a string column Name and the value O'Neil, the result is [Name]='O''Neil'. For an
        /// Int32 column Id and the value 5, it is [Id]=5 with no quotes, so the value must already
        /// be a valid literal for that type. Only text, Guid, DateTime and TimeSpan columns get
        /// quotes.
        /// </summary>
        public static string SelectStatementByColumn(DataTable dt, string strColumn, string strLookupValue)
        {
            DataColumn dc = dt.Columns[strColumn];
            if ((dc == null))
            {
                // An unknown column throws instead of returning an empty filter.
                throw new InstrumentedException("Invalid column", $"Table:{dt.TableName}. Column:{strColumn}.");
            }

            string strColumnType = dc.DataType.FullName;
            string strQuote = "";
            switch (strColumnType)
            {
                case "System.String":
                case "System.Guid":
                case "System.DateTime":
                case "System.TimeSpan":
                    strQuote = "'";
                    break;
            }

            // Quoted values must have embedded quotes doubled
            if (strQuote.Length > 0 && strLookupValue != null)
            {
                strLookupValue = strLookupValue.Replace("'", "''");
            }
            
            return String.Format("[{0}]={1}{2}{1}", 
                                 strColumn, strQuote, strLookupValue);
        }
        
        public static DataRow[] SelectByColumn(DataTable dt, string strColumn, string strLookupValue)
        {
            string strSelect = SelectStatementByColumn(dt, strColumn, strLookupValue);
            return dt.Select(strSelect);
        }
        
        public static DataRow LookupByColumn(DataTable dt, string strColumn, string strLookupValue)
        {
            DataRow[] drs = SelectByColumn(dt, strColumn, strLookupValue);
            
            if (drs.Length == 0)
            {
                return null;
            }
            
            // When several rows match, the first row in Select's order is returned.
            return drs[0];
        }
        #endregion
    }
}
