/*
 * Wraps either a DataRow or a DataRowView and hands out per-column values as DataRowValue objects,
 * looked up by column name, ordinal or DataColumn. When both are held, the view wins, so reads go
 * through it. The indexer turns an unknown column into a DataRowAssistantException whose details
 * name the key, and Coalesce builds on it to return the first non-blank column. Through
 * ICustomTypeDescriptor the wrapper shows each column of its table as a read-only typed property,
 * so binding code can read it like a plain object.
 */
namespace EVRIVIK.DataAccess {
	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.Reflection;
	using System.Runtime.Serialization;
	using System.ComponentModel;
	using EVRIVIK.Common;
	using EVRIVIK.Instrumentation;

	/// <summary>
	/// ValueAssistant for data rows and data row views
	/// </summary>

	[Serializable]
	public class DataRowAssistant : ValueCollectionAssistantCacheable, ICustomTypeDescriptor {
		public static DataRowAssistant Get(DataRow dr) { return new DataRowAssistant(dr); }
		public static DataRowAssistant Get(DataRowView drv) { return new DataRowAssistant(drv); }

		[Serializable]
		public class DataRowAssistantException : InstrumentedException {
			protected DataRowAssistantException(SerializationInfo si, StreamingContext sc) : base(si, sc) { }

			public DataRowAssistantException(string message) : base(message) { }
			public DataRowAssistantException(string message, string additionalDetails) : base(message, additionalDetails) { }
			public DataRowAssistantException(string message, Exception inner) : base(message, inner) { }
			public DataRowAssistantException(string message, string additionalDetails, Exception inner) : base(message, additionalDetails, inner) { }
		}
		public DataRowAssistant(DataRow dr) {
			m_dr = dr;
		}
		public DataRowAssistant(DataRowView drv) {
			m_drv = drv;
		}
		/// <summary>
		/// Each conversion stores the reference it is given; a null row yields a wrapper whose
		/// IsValid is false.
		/// </summary>
		public static implicit operator DataRowAssistant(DataRow dr) { return new DataRowAssistant(dr); }
		public static implicit operator DataRowAssistant(DataRowView drv) { return new DataRowAssistant(drv); }

		/// <summary>
		/// Each constructor sets only one of these two, and members that need a row check the view
		/// first.
		/// </summary>
		DataRow m_dr;
		DataRowView m_drv;

		/// <summary>
		/// The DataRowValue constructor is chosen by reflection from the runtime types of the row
		/// object and the key, so a string key on a DataRow reaches DataRowValue(DataRow, string)
		/// and a DataColumn key on a view reaches DataRowValue(DataRowView, DataColumn).
		/// </summary>
		protected override ValueAssistant Resolve(object key) {
			object row = (m_drv != null) ? (object) m_drv : m_dr;
			ConstructorInfo ci = typeof(DataRowValue).GetConstructor(new Type[] { row.GetType(), key.GetType() });
			return (DataRowValue) ci.Invoke(new object[] { row, key });
		}
		 
		public override ValueAssistant this[object key] {
			get {
				if (!IsValid) { throw new DataRowAssistantException("DataRow/DataRowView is NULL"); }
				ValueAssistant v = base[key];
				// A name lookup that finds no column leaves the value's column null, which is
				// caught here; e.g. a missing key "Amount" gives "Invalid column" with details
				// "Column with name Amount".
				if ((v is NullValue) || ((DataRowValue) v).Colunm == null) {
					string additionalDetails = "";
					if (key == null) { additionalDetails = "Column name is not supplied: null"; }
					else {
						ObjectValue kov = ObjectValue.Get(key);
						if (kov.IsBlank) { additionalDetails = "Column name is not supplied: blank"; }
						else if (kov.IsInt) { additionalDetails = string.Format("Column with ordinal {0}", kov.IntValue); }
						else { additionalDetails = string.Format("Column with name {0}", kov.TextValue); }
					}
					throw new DataRowAssistantException("Invalid column", additionalDetails);
				}
				return v;
			}
		}

		public bool IsValid { get { return m_drv != null || m_dr != null; } }
		public ValueAssistant Coalesce(params string[] columns) { return Coalesce(new List<string>(columns)); }
		public ValueAssistant Coalesce(bool bThrowOnBadColumn, params string[] columns) { return Coalesce(new List<string>(columns), bThrowOnBadColumn); }
		/// <summary>
		/// Columns are tried in order and the first non-blank value is returned; e.g. for ("Nick",
		/// "Name") with Nick blank, Name's value comes back. A failing lookup is rethrown only when
		/// bThrowOnBadColumn is set, otherwise that column is skipped, and a fresh NullValue is
		/// returned when nothing qualifies.
		/// </summary>
		public ValueAssistant Coalesce(IEnumerable<string> columns, bool bThrowOnBadColumn = true) {
			if (!IsValid) { throw new DataRowAssistantException("DataRow/DataRowView is NULL"); }
			foreach (string s in columns) {
				try {
					ValueAssistant v = this[s];
					if (!v.IsBlank) { return v; }
				}
				catch {
					if (bThrowOnBadColumn) { throw; }
				}
			}
			return new NullValue();
		}

		public DataRow Row { get { return (m_drv != null) ? m_drv.Row : m_dr; } }
		public DataRowView RowView { get { return m_drv; } }
		/// <summary>
		/// Table and View fall back to the row's own table and its DefaultView when the view has no
		/// DataView, and are null only when the wrapper holds neither row nor view.
		/// </summary>
		public DataTable Table { get { return (m_drv != null) ? ( m_drv.DataView != null ? m_drv.DataView.Table : m_drv.Row.Table) : (m_dr != null ? m_dr.Table : null ); } }
		public DataView View { get { return (m_drv != null) ? (m_drv.DataView != null ? m_drv.DataView : m_drv.Row.Table.DefaultView) : (m_dr != null ? m_dr.Table.DefaultView : null); } }

		public bool ContainsColumn(string strColumnName) { return Row.Table.Columns.Contains(strColumnName); }

		#region ICustomTypeDescriptor..
		string ICustomTypeDescriptor.GetClassName() { return ""; }
		string ICustomTypeDescriptor.GetComponentName() { return null; }
		TypeConverter ICustomTypeDescriptor.GetConverter() { return null; }
		EventDescriptor ICustomTypeDescriptor.GetDefaultEvent() { return null; }
		PropertyDescriptor ICustomTypeDescriptor.GetDefaultProperty() { return null; }
		object ICustomTypeDescriptor.GetEditor(Type editorBaseType) { return null; }
		EventDescriptorCollection ICustomTypeDescriptor.GetEvents() { return new EventDescriptorCollection(null); }
		EventDescriptorCollection ICustomTypeDescriptor.GetEvents(Attribute[] attributes) { return new EventDescriptorCollection(null); }
		AttributeCollection ICustomTypeDescriptor.GetAttributes() { return AttributeCollection.Empty; }
		object ICustomTypeDescriptor.GetPropertyOwner(PropertyDescriptor pd) { return this; }
		/// <summary>
		/// The attribute filter is ignored; the full column list is returned.
		/// </summary>
		PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties(Attribute[] attributes) {
			PropertyDescriptorCollection pdc = (this as ICustomTypeDescriptor).GetProperties();
			return pdc;
		}
		/// <summary>
		/// One descriptor per column of Table, named after the column and typed by its DataType.
		/// </summary>
		PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties() {
			DataTable dt = this.Table;
			List<DataColumnPropertyDescriptor> lpd = new List<DataColumnPropertyDescriptor>();
			foreach (DataColumn dc in dt.Columns) { lpd.Add(new DataColumnPropertyDescriptor(dc, null)); }
			return new PropertyDescriptorCollection(lpd.ToArray());
		}

		class DataColumnPropertyDescriptor : PropertyDescriptor {
			DataColumn m_DC;

			internal DataColumnPropertyDescriptor(DataColumn dc, Attribute[] attrs) : base(dc.ColumnName, attrs) { m_DC = dc; }

			public override bool CanResetValue(object component) { return false; }

			public override Type ComponentType { get { return typeof(DataRowAssistant); } }

			/// <summary>
			/// Reads through the wrapper's indexer with the DataColumn as key, then converts the
			/// value to the column's DataType.
			/// </summary>
			public override object GetValue(object component) { return ((DataRowAssistant) component)[m_DC].ToType(PropertyType); }

			public override bool IsReadOnly { get { return true; } }

			public override Type PropertyType { get { return m_DC.DataType; } }

			public override void ResetValue(object component) { throw new NotSupportedException(); }

			public override void SetValue(object component, object value) { throw new NotSupportedException(); }

			public override bool ShouldSerializeValue(object component) { return true; }
		}
		#endregion

		/// <summary>
		/// Each element goes through the implicit DataRow conversion, so the array holds new
		/// wrappers in the same order as drs.
		/// </summary>
		public static DataRowAssistant[] GenerateArray(DataRow[] drs) {
			DataRowAssistant[] dra = new DataRowAssistant[drs.Length];
			for (int i = 0; i < dra.Length; i++ ) { dra[i] = drs[i]; }
			return dra;
		}
	}
}
