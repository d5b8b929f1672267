using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security;
using System.Xml;
using EVRIVIK.Common;

namespace EVRIVIK.IO.FixedLength.Import
{
    [System.Serializable]
    public class FLImportException : EVRIVIK.Instrumentation.InstrumentedException
    {

        public FLImportException(string strMsg) :
            base(strMsg)
        {
        }

        protected FLImportException(System.Runtime.Serialization.SerializationInfo si, System.Runtime.Serialization.StreamingContext sc) :
            base(si, sc)
        {
        }

        public FLImportException(string strMsg, Exception inner) :
            base(strMsg, inner)
        {
        }
    }

    public class MetaData : BaseMetaData
    {

        #region Field class definition
        public class Field : BField
        {
            /// <summary>
            /// Function for post processing field returned by symbolic call back into back.
            /// For example for GSCAN latitude and longitude have "-" item which should be fired out.
            /// Definition: string [name](string as parameter);
            /// </summary>
            private string m_CallBackName = "";

            /// <summary>
            /// Parameters are comma delimited
            /// semi colon should be used to separate values within particular
            /// lexeme. Function should be able to parse comma/semicolon delimited
            /// paramter string; Result is comma delimited return string.
            /// </summary>
            private string m_CallBackParams = "";

            public bool Trim = false;

            public string Column = "";

            /// <summary>
            /// Specify data type for the given field.
            /// Default is string
            /// </summary>
            public string m_DataType = "System.String";


            internal Field(Record rec, XmlNode node)
                : base(rec, node)
            {

                StringAttribute(node, "column", false, out Column);
                BoolAttribute(node, "trim", false, out Trim);

                StringAttribute(node, "type", false, out m_DataType);

                StringAttribute(node, "call_back_function", false, out m_CallBackName);
                StringAttribute(node, "call_back_params", false, out m_CallBackParams);

                // A missing or empty "type" attribute leaves the field typed as string.
                if (m_DataType.IsNullOrEmpty())
                {
                    m_DataType = "System.String";
                }
            }

            public string DataSetColumn
            {
                get
                {
                    // An empty "column" attribute maps the field to a column named after the field
                    // itself.
                    return (Column.Length <= 0) ? Name : Column;
                }
            }



            /// <summary>
            /// This is the return data type that the row will have after proper conversion.
            /// Since the row data is sent in as a string, we'll do the proper conversion before
            /// assigning to column.
            /// </summary>
            public System.Type DataType
            {
                get
                {
                    // Type.GetType returns null when the name cannot be resolved, so a type
                    // outside mscorlib needs an assembly-qualified name in the "type" attribute.
                    return System.Type.GetType(m_DataType);
                }

            }

            public string CallBackFunctionName
            {
                get
                {
                    return m_CallBackName;
                }
            }

            public string CallBackParams
            {
                get
                {
                    return m_CallBackParams;
                }
            }
        } 
        #endregion

        #region Record class definition
       /// <summary>
       /// One record type of the fixed-width file, mapped to one table, optionally linked to a
       /// single parent record type by a key field.
       /// </summary>
       public class Record : BRecord
        {
            private string m_TableName = "";  // may be blank


            private string m_ParentKeyFieldName = "";


            Record m_ParentRecord = null;

            /// <summary>
            /// Point back to parent type - necessary for relationship.
            /// We can't have multiple parents in the same set.
            /// </summary>
            private string m_ParentType = "";

            

            bool m_ParentKeyFieldExists = false;


            private List<string> m_keyFields = new List<string>();
            



            internal Record(XmlNode node) :
                base(node)
            {
                StringAttribute(node, "table_name", false, out m_TableName);
                StringAttribute(node, "key_field_name", false, out m_ParentKeyFieldName);

                StringAttribute(node, "parent_type", false, out m_ParentType);
                // A parent link needs a key field name to build the relation, so "parent_type"
                // without "key_field_name" is rejected at load.
                if (m_ParentType.Length > 0 && m_ParentKeyFieldName.Length == 0)
                {
                    throw new MetaDataException("Relationships are not defined: missing key field name")
                    {
                        AdditionalDetails = this.Type
                    };
                }

            }


            internal string DataSetTable
            {
                get
                {
                    return m_TableName.IsNotEmpty() ? m_TableName : Type;
                }
            }

            public string ParentKeyFieldName
            {
                get
                {
                    return m_ParentKeyFieldName;
                }
            }


            public string ParentType
            {
                get
                {
                    return m_ParentType;
                }
            }



            public bool ParentKeyFieldExists
            {
                get
                {
                    return m_ParentKeyFieldExists;
                }

            }

            public Record ParentRecord
            {
                get
                {
                    return m_ParentRecord;
                }
            }

            public Field ParentKeyField
            {
                get
                {
                    if (m_ParentRecord == null)
                        return null;
                    return (Field)m_ParentRecord[m_ParentKeyFieldName];
                }
            }

            internal void AddKeyField(string strFieldName)
            {
                // This is called on the parent record, so the key must be one of the parent's own
                // fields.
                if(!m_Fields.ContainsKey(strFieldName))
                {
                    throw new MetaDataException("Key attribute is not found in the parent record.") {
                        AdditionalDetails = "Record: " + this.Type + "; Key field: " + strFieldName
                    };
                }
                // Several child types may name the same parent key; it is kept once.
                if (!m_keyFields.Contains(strFieldName))
                {
                    m_keyFields.Add(strFieldName);
                }

            }

            /// <summary>
            /// A collection of fields that define a key.
            /// </summary>
            public List<string> KeyFields {
                get
                {
                    return m_keyFields;
                }
            
            }

            public void LinkParent(MetaData md)
            {

                if (ParentType.Length > 0)
                {
                    m_ParentRecord = (Record)md[ParentType];
                    Field fld = ParentKeyField;

                    // Matching is by data set column, not field name, so a child field mapped onto
                    // the parent key's column counts as the foreign key and no extra column is
                    // added.
                    foreach (Field f in m_Fields.Values)
                    {
                        if (f.DataSetColumn == fld.DataSetColumn)
                        {
                            m_ParentKeyFieldExists = true;
                            return;
                        }
                    }
                }
            }


            /// <summary>
            /// With a data set, reuses or adds the table there; without one, returns a detached
            /// table.
            /// </summary>
            public DataTable CreateDataTable(DataSet dsParent = null)
            {
                DataTable dt = null;

                // Records whose table names resolve to the same table share one DataTable, so
                // their column names must not overlap or the check below throws.
                if (dsParent != null && dsParent.Tables.Contains(DataSetTable))
                {
                    dt = dsParent.Tables[DataSetTable];

                }
                else
                {
                    dt = new DataTable(DataSetTable);
                }

                foreach (Field f in Columns)
                {
                    // check for duplicte columns
                    if (dt.Columns.Contains(f.DataSetColumn))
                    {
                        throw new MetaDataException("Non unique data set column name") { 
                            AdditionalDetails = f.Identity 
                        };
                    }
                    
                    dt.Columns.Add(new DataColumn(f.DataSetColumn, f.DataType));
                }

                // add foreign key field if it does not exist
                // column name is just the name of the parent key field name
                if (ParentKeyFieldName.Length > 0 && !ParentKeyFieldExists)
                {
                    // The added foreign key column takes the parent key's data type and is named
                    // after the parent key's data set column.
                    dt.Columns.Add(new DataColumn(ParentKeyField.DataSetColumn, ParentKeyField.DataType));
                }

                // Only a newly created table is attached; a reused one already belongs to the data
                // set.
                if (dsParent != null && !dsParent.Tables.Contains(DataSetTable))
                {
                    dsParent.Tables.Add(dt);
                }


                return dt;
            }


            public DataSet CreateDataSet()
            {
                DataTable dt = CreateDataTable();
                // Holds only this record's table, with no relations.
                return new DataSet { Tables = { dt } };
            }

        } 
        #endregion



        /// <summary>
        /// Stays null when the layout has no RowTypeDescriptor field.
        /// </summary>
        private Field m_type;



        internal MetaData(string strConfigFile) :
            base(strConfigFile)
        {

        }

        internal MetaData(string strMetaDataText, bool file) :
            base(strMetaDataText, file)
        {
            
        }

        internal MetaData(XmlDocument docMD) :
            base(docMD)
        {

        }

        /// <summary>
        /// XML Structure:
        /// - field
        /// - name: RowTypeDescriptor
        /// - values: MEter type value
        /// - other types as well
        /// </summary>
        public Field RowTypeDescriptor
        {
            get
            {
                return m_type;
            }
        }



        protected override void LoadImplementation(XmlDocument doc)
        {
            XmlElement xeRoot = (XmlElement)doc.SelectSingleNode("//records");

            // The row type descriptor belongs to no record, so it is built with a null record.
            XmlElement desc = (XmlElement)doc.SelectSingleNode("//records/field[name='RowTypeDescriptor']");
            if (desc != null)
            {
                m_type = new Field(null, desc);
            }

            // read records
            foreach (XmlNode nodeRecord in xeRoot.SelectNodes("record"))
            {
                Record record = new Record(nodeRecord);
                AddType(record);


                // locate fields
                foreach (XmlNode nodeField in nodeRecord.SelectNodes("field"))
                {
                    Field field = new Field(record, nodeField);
                    record.AddField(field);
                }

                // A record with no fields is rejected, since it would produce an empty table.
                if (record.Columns.Count == 0)
                {
                    throw new MetaDataException("Record does not have fields") { AdditionalDetails = record.Type };
                }
            }

            // Linking runs only after every record is loaded, so a parent may appear after its
            // child in the XML.
            foreach (Record record in m_types.Values)
            {
                if (record.ParentKeyFieldName.Length > 0)
                {

                    // key should be defined by the file spec. 
                    Record parent = (Record)m_types[record.ParentType];
                    // The key is registered on the parent before linking, which fails here if the
                    // parent lacks that field.
                    parent.AddKeyField(record.ParentKeyFieldName);
                    
                    // set up linkage
                    record.LinkParent(this);
                    
                }
            }

            // Tables are built and discarded only to surface duplicate columns and bad data types
            // while loading, not on first import.
            foreach (Record record in m_types.Values)
            {
                record.CreateDataTable();
            }
        }



        /// <summary>
        /// We'll populate the target data set with the data set tables, and
        /// show the appropriate relations between the tables.
        /// This is all in one shot.
        /// </summary>
        public DataSet CreateDataSet()
        {
            DataSet dsInstance = new DataSet();

            // All tables must exist before any relation is added, because a relation needs columns
            // from both tables.
            foreach (Record record in m_types.Values)
            {
                record.CreateDataTable(dsInstance);
            }

            foreach (Record record in m_types.Values)
            {
                if (record.ParentType.Length > 0)
                {
                    Record rec = (Record)m_types[record.ParentType];
                    DataTable dtParent = dsInstance.Tables[rec.DataSetTable];

                    DataColumn dcFK = dsInstance.Tables[record.DataSetTable].Columns[((Field)rec[record.ParentKeyFieldName]).DataSetColumn];

                    Field parentKeyField = (Field)rec[record.ParentKeyFieldName];
                    DataColumn dcPK = dtParent.Columns[parentKeyField.DataSetColumn];

                    // Relation names join parent and child types, so parent "H" with child "D"
                    // gives "H_D".
                    string strName = string.Format("{0}_{1}", record.ParentType, record.Type);
                    // This overload also creates constraints, so parent key values must be unique
                    // and each child key must match a parent row.
                    dsInstance.Relations.Add(strName, dcPK, dcFK);

                }

            }
            return dsInstance;
        }

    }


}
