using System;
using System.Xml;
using EVRIVIK.Common;

namespace EVRIVIK.IO.FixedLength.Export {
	/// <summary>
	/// FlatFile.Exporter object meta data
	/// 
	/// Description:
	/// Meta data encapsulates all the exporter configuration 
	/// information: class name, input source name, input source type, 
	/// structure of the exported file (record/field definitions) etc.
	/// </summary>
	public class MetaData : BaseMetaData {
		internal MetaData( string strConfigFile ) : base( strConfigFile ) {}
		internal MetaData( string strMetaDataText, bool file ) : base( strMetaDataText, file ) {}
		internal MetaData( XmlDocument docMD ) : base( docMD ) {}

		protected override void LoadImplementation( XmlDocument doc ) {
			// XPath returns nodes in document order, so each field is attached to the most
			// recently seen record element.
			XmlNodeList nodes = doc.SelectNodes( "//*[@name or @type]" );
			if ( nodes != null ) {
				Record curRecord = null;
				foreach ( XmlNode node in nodes ) {
					// The name comparison is case-sensitive; other elements that carry a name or
					// type attribute are skipped.
					if ( string.Compare(node.Name, "record", false) == 0 ) {
						curRecord = new Record( node );
						AddType( curRecord );
					}
					if ( string.Compare(node.Name, "field", false) == 0 ) {
						// A field that appears before any record has no owner and is rejected.
						if ( curRecord == null ) {
							throw new MetaDataException( "Field element outside of record element" ) { AdditionalDetails = node.OuterXml };
						}
						Field f = new Field( curRecord, node );
						curRecord.AddField( f );
					}
				}
			}
		}

		/// <summary>
		/// MetaData nested class for "record" element
		/// </summary>
		public class Record : BaseMetaData.BRecord {
			internal Record( XmlNode node ) : base( node ) {}
		}

		/// <summary>
		/// MetaData nested class for "field" element
		/// </summary>
		public class Field : BaseMetaData.BField {
			public enum RuleType {
				Constant,
				Column,
				Custom
			}
			/// <summary>
			/// Defines all possible column content alignment options.
			/// </summary>
			public enum Alignment {
				Left,
				Right,
				Center,
				Justify
			}

			/// <summary>
			/// Defines column content alignment rule that will be applied
			/// when field value is exported.
			/// </summary>
			private Alignment m_Alignment;
			/// <summary>
			/// Stores name of the column in the Root (input) DataSet object
			/// from which the value for the field will be taken.
			/// </summary>
			private string m_Column = "";
			/// <summary>
			/// Constant value that will be exported as this field value.
			/// </summary>
			private string m_Const = "";
			/// <summary>
			/// Custom callback method name.
			/// </summary>
			private string m_CallBackName = "";
			/// <summary>
			/// Custom callback method arguments.
			/// </summary>
			private string m_CallBackParams = "";
			/// <summary>
			/// Char that is used to pad the field value to the fixed field length.
			/// </summary>
			private char m_PaddingChar = ' ';

			internal Field( Record rec, XmlNode node ) : base( rec, node ) {
				StringAttribute( node, "const", false, out m_Const );
				StringAttribute( node, "column", false, out m_Column );
				StringAttribute( node, "call_back_function", false, out m_CallBackName );
				StringAttribute( node, "call_back_params", false, out m_CallBackParams );
				// Const and column may both be set only when a callback is named, because the
				// callback then takes precedence in Type.
				if( m_CallBackName.Length == 0 && m_Const.Length > 0 && m_Column.Length > 0 ) {
					throw new MetaDataException( "Const and Column rules cannot coexist" ) { AdditionalDetails = Identity };
				}
				// Keeps the space default when padding_char is absent.
				CharAttribute( node, "padding_char", false, m_PaddingChar, out m_PaddingChar );
				string alignment = "";
				StringAttribute( node, "alignment", false, out alignment ); 
				// Matching ignores case. An absent or empty attribute leaves Left, the enum's zero
				// value; justify and any other text are rejected.
				switch( alignment.ToUpper() ) {
					case "LEFT":	m_Alignment = Alignment.Left;	break;
					case "RIGHT":	m_Alignment = Alignment.Right;	break;
					case "CENTER":	m_Alignment = Alignment.Center;	break;
					case "JUSTIFY":	m_Alignment = Alignment.Justify; 
						throw new MetaDataException( "Unsupported feature: field.alignment.justify" ) { AdditionalDetails = Identity };
					default:
						if( alignment.Length > 0 ) {
							throw new MetaDataException( "Unsupported value: field.alignment: " + alignment ) { AdditionalDetails = Identity };
						}
						break;
				}
			}
			/// <summary>
			/// Returns rule type for this field object.
			/// </summary>
			public RuleType Type {
				get {
					// Precedence is callback, then column, then constant. A field with none of the
					// three attributes counts as Constant.
					if( m_CallBackName.Length > 0 ) {
						return RuleType.Custom;
					}
					if( m_Column.Length > 0 ) {
						return RuleType.Column;
					}
					return RuleType.Constant;
				}
			}
			/// <summary>
			/// Returns name of the column in the Root (input) DataSet object
			/// from which the value for the field will be taken.
			/// </summary>
			public string DataSetColumnName {
				get {
					// A constant field maps to no column. A field with neither column nor const
					// falls back to its own name, so name="Amount" with no other attributes gives
					// "Amount" even though Type reports Constant.
					if (m_Column.IsNotEmpty()) {
						return m_Column;
					}
					else if (m_Const.IsNotEmpty()) {
						return "";
					}
					else {
						return Name;
					}
				}
			}
			/// <summary>
			/// Column name from the input dataset / export data rules.
			/// </summary>
			public string ColumnName {
				get { return m_Column; }
			}
			/// <summary>
			/// Constant value that will be exported to the fixed length file.
			/// </summary>
			public string Const {
				get { return m_Const; }
			}
			/// <summary>
			/// Returns custom callback method name.
			/// </summary>
			public string CallBackFunctionName {
				get { return m_CallBackName; }
			}
			/// <summary>
			/// Returns custom callback method arguments.
			/// </summary>
			public string CallBackParams {
				get { return m_CallBackParams; }
			}
			/// <summary>
			/// Returns char that is used to pad the field value to the fixed field length.
			/// </summary>
			public char PaddingChar {
				get { return m_PaddingChar; }
			}
			/// <summary>
			/// Returns column content alignment rule that will be applied
			/// when field value is exported.
			/// </summary>
			public Alignment ExportAlignment {
				get { return m_Alignment; }
			}
		}
	}
}
