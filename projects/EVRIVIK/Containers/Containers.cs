/*
 * Turns DataTables, DataViews, row arrays and object collections into lists of dictionary-backed
 * records that can be data-bound through ITypedList. A constructor first derives the column schema
 * into m_BoundColumns: from DataColumns, from another typed list, or by reflecting the items'
 * shared base type. Fill then copies each source item into a new PBag before AddRecord attaches
 * it. Read-only columns can be written only until a bag is attached. BindingCollection adds a
 * display-column set, editable-column control and a key-to-records index.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Data.SqlClient;

using EVRIVIK.Common;
using EVRIVIK.DataAccess;




namespace EVRIVIK.Containers
	{
	/// <summary>
	/// GetItemProperties reports m_BoundColumns as the item schema, so binding controls see each
	/// bag's columns instead of the PBag class's own members.
	/// </summary>
	public class PBagCollection : List<PBagCollection.PBag>, ITypedList
		{
		#region // Constructors

		#region // Parent constructors

		/// <summary>
		/// The single row's table supplies the schema through its DefaultView, but only that row is
		/// copied.
		/// </summary>
		public PBagCollection(DataRow row)
			{
			Init(row.Table.DefaultView, new DataRow[] { row });
			}


		public PBagCollection(DataTable dt, DataRow [] rows)
			{
			Init(dt.DefaultView, rows);
			}


		public PBagCollection(DataRow [] rows)
			{
			// Rows are required because the schema is taken from the first row's table.
			if (rows.IsNullOrEmpty()) throw new System.ArgumentException("The rows array cannot be empty");

			Init(rows [0].Table.DefaultView,rows);
			}


		public PBagCollection(DataTable table) : this(table.DefaultView)
			{
			
			}


		public PBagCollection(DataView view)
			{
			Init(view,null);
			}


		public PBagCollection(ICollection collection)
			{
			Init(collection);
			}


		/// <summary>
		/// Builds an empty collection with a caller-supplied schema; records are added later
		/// through NewRecord and AddRecord.
		/// </summary>
		public PBagCollection(List<PBagPropertyDescriptor> definition)
			{
			m_BoundColumns = new PropertyDescriptorCollection(definition.ToArray());
			}


		public PBagCollection()
			{
			m_BoundColumns = new PropertyDescriptorCollection(new PropertyDescriptor[0]);
			}

		#endregion
		#region // Helper types


		/// <summary>
		/// Returns the type chain from the object's runtime type up to, but excluding, object, most
		/// derived first; a B deriving from A gives [B, A].
		/// </summary>
		List<Type> GetTypes(Object obj)
			{
			List<Type> types = new List<Type>();
			Type tp = obj.GetType();

			do 	{
				types.Add(tp);
				tp = tp.BaseType;
				} 
			while (!tp.Equals(typeof(object)));

			return types;
			}


		/// <summary>
		/// Creates one read-only descriptor per DataColumn, in table order. It uses the column's
		/// Caption, which DataColumn reports as the column name when no caption is set, and its
		/// DataType; the optional delegate can replace that type per column.
		/// </summary>
		public static List<PBagPropertyDescriptor> FromDataTable(DataView dv, AdjustPropertyDescriptor delegateAdjust = null)
			{
			DataTable dt = dv.Table;
			List<PBagPropertyDescriptor> propsDef = new List<PBagPropertyDescriptor>();

			for (int i = 0; i < dt.Columns.Count; i++)
				{
				DataColumn column = dt.Columns[i];
				string name = column.ColumnName;
				string caption = column.Caption;
				Type tp = column.DataType;

				if (delegateAdjust != null) tp = delegateAdjust(name, tp);

				propsDef.Add(new PBagPropertyDescriptor(name, caption, tp, true));
				}
			
			return propsDef;
			}


		public delegate Type AdjustPropertyDescriptor(string name, Type tpCurrentType);


		void Init(ICollection collection)
			{
			// A typed list already describes its items, so its descriptors are copied with their
			// names, display names, types and read-only flags kept.
			if (collection is ITypedList)
				{
				ITypedList typed = (ITypedList) collection;
				PropertyDescriptorCollection props = typed.GetItemProperties(null);
				
				PBagPropertyDescriptor [] list;
				list = new PBagPropertyDescriptor[props.Count];

				int index = 0;
				foreach (PropertyDescriptor prop in props)
					{
					PBagPropertyDescriptor next;
					next = new PBagPropertyDescriptor(prop.Name,prop.DisplayName,prop.PropertyType,prop.IsReadOnly);
					list[index] = next;
					index++;
					}

				m_BoundColumns = new PropertyDescriptorCollection(list);
				Fill(collection);
				}

			else
				{
				Type tp = collection.GetType();
				Type tpItem = null;


				if (tp.IsGenericType && tp.GetGenericTypeDefinition() == typeof(ICollection<>))
					{
					tpItem = tp.GetGenericArguments()[0];
					}

				else
					{
					// Finds the most derived type shared by the non-null items: each item's chain
					// is cut back to the first type it has in common with the running chain.
					// Example: items of type B : A and then C : A give [B, A] first; for C the
					// loop skips C, finds A at index 1, and the running chain becomes [A], so A is
					// the item type.
					List<Type> tpCurrent = null;
					foreach (Object obj in collection)
						{
						if (obj == null) continue;

						List<Type> tpObj = GetTypes(obj);
						if (tpCurrent == null)
							{
							tpCurrent = tpObj;
							}

						else
							{
							for (int i = 0; i < tpObj.Count; i++)
								{
								Type tpIter = tpObj[i];

								if (tpCurrent.Contains(tpIter))
									{
									tpObj.RemoveRange(0,i);
									tpCurrent = tpObj;
									break;
									}
								}
							}
						}

					if (tpCurrent.IsNotEmpty()) tpItem = tpCurrent[0];
					}

				if (tpItem == null) 
					{
					throw new System.ArgumentException("The item type of collection was not recognized - collection either empty or contains different types"); 
					}

				// Only public properties with a getter and no index parameters become columns;
				// their descriptors keep the property name as display name and stay read-only.
				PropertyInfo [] propInfo = Array.FindAll(tpItem.GetProperties(), p => p.GetGetMethod() != null && p.GetIndexParameters().Length == 0);

				int index = 0;
				PBagPropertyDescriptor[] list;
				list = new PBagPropertyDescriptor[propInfo.Length];

				foreach(PropertyInfo next in propInfo)
					{
					PBagPropertyDescriptor pd = new PBagPropertyDescriptor(next.Name);
					pd.SetType(next.PropertyType);
					list[index] = pd;
					index++;
					}

				m_BoundColumns = new PropertyDescriptorCollection(list);
				Fill(collection);
				}

			}


		/// <summary>
		/// The schema comes from every column of the view's table, and then rows are copied; drs
		/// restricts which rows.
		/// </summary>
		void Init(DataView dv, DataRow [] drs = null)
			{
			PBagPropertyDescriptor[] arrProps = FromDataTable(dv).ToArray();
			m_BoundColumns = new PropertyDescriptorCollection(arrProps);

			Fill(dv,drs);
			}


		public void AddDynamicColumns(List<PBagPropertyDescriptor> definition)
			{
			AddDynamicColumns(definition.ToArray());
			}


		/// <summary>
		/// Appends the new descriptors after the existing ones by rebuilding the collection.
		/// Records already in the list hold no values for the new columns until those values are
		/// set.
		/// </summary>
		public void AddDynamicColumns(PBagPropertyDescriptor[] definition)
			{
			List<PBagPropertyDescriptor> all;
			all = new List<PBagPropertyDescriptor>();

			foreach (PBagPropertyDescriptor next in m_BoundColumns) all.Add(next);
			all.AddRange(definition);

			m_BoundColumns = new PropertyDescriptorCollection(all.ToArray());
			}

		#endregion

		#endregion
		#region // Programming Interface


		public void Fill(DataRow[] rows)
			{
			if (rows.IsNullOrEmpty()) return;

			Fill(rows[0].Table.DefaultView,rows);
			}


		public void Fill(DataTable dt)
			{
			Fill(dt.DefaultView,null);
			}


		public void Fill(DataView dv, DataRow[] drs = null)
			{
			// Without drs, every row the view enumerates is copied, so its filter and sort apply.
			// With drs, the view is not consulted and the given rows are copied in array order.
			if (drs == null)
				{
				foreach (DataRowView next in dv)
					{
					DataRow row = next.Row;
					DataRowAssistant assisted = row.AssistedDataRow();
					PBag rec = this.NewRecord();

					// Each bound column is read from the row by name and stored before AddRecord
					// marks the bag attached, which is what lets read-only columns be written
					// here.
					foreach (PBagPropertyDescriptor prop in m_BoundColumns)
						{
						rec[prop.Name] = assisted[prop.Name];
						}

					this.AddRecord(rec);
					}
				}

			else
				{
				foreach (DataRow row in drs)
					{
					DataRowAssistant assisted = row.AssistedDataRow();
					PBag rec = this.NewRecord();

					foreach (PBagPropertyDescriptor prop in m_BoundColumns)
						{
						rec[prop.Name] = assisted[prop.Name];
						}

					this.AddRecord(rec);
					}
				}
			}


		public void Fill(ICollection collection)
			{
			// For typed lists, each bound column's source descriptor is found by name, ignoring
			// case, and its value is wrapped as a ValueAssistant.
			if (collection is ITypedList)
				{
				ITypedList typed = collection as ITypedList;
				PropertyDescriptorCollection props = typed.GetItemProperties(null);

				foreach (object next in collection)
					{
					PBag rec = this.NewRecord();

					foreach (PBagPropertyDescriptor prop in m_BoundColumns)
						{
						PropertyDescriptor realProp = props.Find(prop.Name,true);
						rec[prop.Name] = realProp.GetValue(next).AssistedObjectValue();
						}

					this.AddRecord(rec);
					}
				}


			else
				{
				foreach (object next in collection)
					{
					PBag rec = this.NewRecord();

					foreach (PBagPropertyDescriptor prop in m_BoundColumns)
						{
						// Untyped items are read by reflection on each item's own runtime type, so
						// items of different derived types resolve the same property name on their
						// own class.
						PropertyInfo pinfo = next.GetType().GetProperty(prop.Name);
						rec[prop.Name] = pinfo.GetValue(next,null).AssistedObjectValue();
						}

					this.AddRecord(rec);
					}
				}
			}

		
		public PBag NewRecord()
			{
			return new PBag(this);
			}


		public void AddRecord(PBag record)
			{
			// From here on, _SetValue refuses writes to this record's read-only columns.
			record.m_Attached = true;
			this.Add(record);
			}


		/// <summary>
		/// Values are taken by position in m_BoundColumns order, so the array needs at least one
		/// entry per bound column.
		/// </summary>
		public void AddRecord(object[] values)
			{
			PBag pbag = NewRecord();
			pbag.Load(values);
			AddRecord(pbag);
			}

        #endregion
        #region TypedList


        /// <summary>
        /// The accessors are ignored; the full bound schema is returned, and the PBag indexer
        /// relies on it for its name checks.
        /// </summary>
        public PropertyDescriptorCollection GetItemProperties(PropertyDescriptor[] listAccessors)
            {
            return m_BoundColumns;
            }


        public string GetListName(PropertyDescriptor[] listAccessors)
            {
            return this.GetType().Name;
            }


        #endregion
        #region // Helper classes

        #region Dynamic Columns


        public class PBagPropertyDescriptor : PropertyDescriptor
			{
			#region // Private Members


			private string m_DisplayName;
			private Type m_ColumnType = typeof(string);
			private bool m_ReadOnly = true;

			#endregion
			#region // Constructors


			public PBagPropertyDescriptor(string name) : this(name,name,null,true)
				{
				}


			public PBagPropertyDescriptor(string name, string displayName, Type tp = null, bool readOnly = true) : base(name,null)
				{
				m_DisplayName = displayName;
				if (m_DisplayName.IsNullOrEmpty()) 
					{
					m_DisplayName = this.Name;
					}

				m_ColumnType = tp ?? typeof(string);
				m_ReadOnly = readOnly;   // provide override option for copies/rebinding of existing collection
				}

			#endregion

			public void SetDisplayName(string caption)
				{
				m_DisplayName = caption;
				}


			public void SetType(Type tp)
				{
				m_ColumnType = tp;
				}


			#region //--- PropertyDescriptor

			public override string DisplayName
				{
				get {return m_DisplayName;}
				}


			public void AllowEdit()
				{
				m_ReadOnly = false;
				}


			/// <summary>
			/// Converts the stored value to the column type; if the conversion throws, the
			/// unconverted value is returned instead.
			/// </summary>
			public override object GetValue(object component)
				{
				PBag pbag = (PBag)component;
				ValueAssistant val = pbag[this.Name];

				try
					{
					return val.ToType(m_ColumnType);
					}

				catch
					{
					return val.Value;
					}
				}


			public override void SetValue(object component, object value)
				{
				PBag pbag = (PBag) component;
				// Routing through _SetValue makes the read-only check against attached records
				// apply to binding writes too.
				pbag._SetValue(this,value.AssistedObjectValue());
				}


			public override void ResetValue(object component)
				{
				throw new InvalidOperationException();
				}


			public override bool CanResetValue(object component)
				{
				return false;
				}


			public override bool ShouldSerializeValue(object component)
				{
				PBag pbag = (PBag) component;
				return pbag[this.Name] != null;
				}


			public override Type PropertyType
				{
				get 
					{
					return m_ColumnType;
					}
				}


			public override bool IsReadOnly
				{
				get 
					{
					return m_ReadOnly;
					}
				}


			public override Type ComponentType
				{
				get 
					{
					return typeof(PBag);
					}
				}

			#endregion
			}

		#endregion

		public class Property
			{
			public string Name
				{ get; set; }

			public string Caption
				{ get; set; }

			public Type Type
				{ get; set; }

			public Object Value
				{ get; set; }
			}


		#region Parcel Bag

		public class PBag
			{
			internal PBag(PBagCollection parent)
				{
				m_Parent = parent;
				m_Data = new Dictionary<string,ValueAssistant>();
				}


			internal bool m_Attached = false;
			PBagCollection m_Parent;

			Dictionary<String,ValueAssistant> m_Data;


			/// <summary>
			/// The name is first checked against the parent schema, ignoring case, so an unknown
			/// name raises ArgumentException. A known column whose value was never stored raises
			/// the dictionary's KeyNotFoundException.
			/// </summary>
			public ValueAssistant this[string property]
				{
				get
					{
					if (m_Data == null) return new NullValue();

					PropertyDescriptor pd = m_Parent.GetItemProperties(null).Find(property,true);
					if (pd == null) throw new System.ArgumentException("Invalid property request:" + property);

					return m_Data[property];
					}

				internal set
					{
					PropertyDescriptor pd = m_Parent.GetItemProperties(null).Find(property,true);
					if (pd == null) throw new System.ArgumentException("Invalid property request:" + property);
					_SetValue(pd,value);
					}
				}


			internal void _SetValue(PropertyDescriptor pd, ValueAssistant value)
				{
				// Read-only columns are writable only while the record is being built, before
				// AddRecord sets m_Attached; calling AllowEdit on a descriptor lifts this after
				// attachment.
				if (m_Attached && pd.IsReadOnly) throw new InvalidOperationException("Property is read-only; it cannot be set after record is added to the collection.");
				m_Data[pd.Name] = value;
				}


			/// <summary>
			/// Builds a new snapshot on each access, with one Property per stored key, so columns
			/// never assigned are absent. Value comes through the descriptor and is therefore
			/// converted to the column type.
			/// </summary>
			public List<Property> AsList
				{
				get 
					{
					List<Property> result = new List<Property>();
					if (m_Data != null)
						{
						foreach (String key in m_Data.Keys)
							{
							PropertyDescriptor pd = m_Parent.GetItemProperties(null).Find(key,true);
							result.Add(new Property {	Name = pd.Name, Value = pd.GetValue(this), Caption = pd.DisplayName, Type = pd.PropertyType });
							}
						}

					return result;
					}
				}


			public PBagCollection Parent
				{ get { return m_Parent; }	}


			public void Load(object[] values)
				{
				int nItem = 0;
				foreach (PBagPropertyDescriptor pbd in m_Parent.m_BoundColumns)
					{
					object value = values[nItem];
					pbd.SetValue(this,value);
					nItem++;
					}
				}
			}

		#endregion
		#endregion
		#region // Properties


		protected PropertyDescriptorCollection m_BoundColumns;

		#endregion
		}


	public static class PBagCollectionExtender
		{
		/// <summary>
		/// Wraps the object in a one-item list so the reflection path derives columns from its
		/// runtime type, then returns that single bag.
		/// </summary>
		public static PBagCollection.PBag ToPBag(this object obj)
			{
			ArrayList list = new ArrayList();
			list.Add(obj);

			PBagCollection pbag = new PBagCollection(list);
			return pbag[0];
			}
		}


	/// <summary>
	/// Each data-backed constructor fills the records in the base constructor first; Init then sets
	/// KeyField, which indexes those records.
	/// </summary>
	public class BindingCollection : PBagCollection
		{
		#region // Constructors


		public BindingCollection(DataTable dt, DataRow [] rows) : base(dt,rows)
			{
			Init(dt);
			}


		public BindingCollection(DataRow [] rows) : base(rows)
			{
			Init(rows[0]);
			}


		public BindingCollection(DataRow row) : base(row)
			{
			Init(row);
			}


		public BindingCollection(DataTable table) : base (table)
			{
			Init(table);
			}


		public BindingCollection(DataView view) : base (view)
			{
			Init(view);
			}


		public BindingCollection(ICollection collection) : base(collection)
			{
			}


		public BindingCollection(List<PBagPropertyDescriptor> definition) : base(definition)
			{
			}


		public BindingCollection()
			{
			}


		void Init(DataRow row)
			{
			Init(row.Table);
			}

			
		void Init(DataView dv)
			{
			Init(dv.Table);
			}


		void Init(DataTable dt)
			{
			// Only the first primary-key column is used, so a composite key is indexed by its
			// first part alone.
			if (dt.PrimaryKey.IsNotEmpty())
				{
				KeyField = dt.PrimaryKey[0].ColumnName;
				}
			}

		#endregion
		#region // Column display control


		/// <summary>
		/// Stays null until a display method runs; while it is null, DisplayColumns falls back to
		/// m_BoundColumns.
		/// </summary>
		PropertyDescriptorCollection m_DisplayColumns;


		/// <summary>
		/// Renames descriptors shared with m_BoundColumns, so the new caption shows wherever the
		/// column appears; unknown keys are skipped.
		/// </summary>
		public void SetupColumnHeaders(Dictionary<string,string> displayNames)
			{
			PropertyDescriptorCollection cols = GetItemProperties(null);
			foreach (KeyValuePair<string,string> next in displayNames)
				{
				PropertyDescriptor prop = cols.Find(next.Key,true);
				if (prop != null) ((PBagPropertyDescriptor)prop).SetDisplayName(next.Value);
				}
			}


		public void SetupDisplayColumns(List<string> columnsToShow)
			{
			PBagPropertyDescriptor [] arrProps = new PBagPropertyDescriptor[columnsToShow.Count];

			int nItem = 0;
			foreach (string nextProp in columnsToShow)
				{
				arrProps[nItem] = (PBagPropertyDescriptor)m_BoundColumns.Find(nextProp,true);
				nItem++;
				}

			m_DisplayColumns = new PropertyDescriptorCollection(arrProps);
			}


		public void ExcludeColumnsFromDisplay(List<string> columnsToExclude)
			{
			// Copies the bound columns on first use so that removal never touches m_BoundColumns.
			InitDisplayColumns();

			// Matches are collected first so the loop does not change the collection it is
			// enumerating.
			List<PropertyDescriptor> removeProps = new List<PropertyDescriptor>();
			foreach (PropertyDescriptor prop in m_DisplayColumns)
				{
				if (prop.Name.In(columnsToExclude)) removeProps.Add(prop);
				}

			foreach (PropertyDescriptor prop in removeProps)
				{
				m_DisplayColumns.Remove(prop);
				}
			}
		
		
		/// <summary>
		/// A null or empty list makes every column editable; otherwise only the listed names,
		/// matched exactly, become editable. Editability is stored on the shared descriptors and is
		/// not reset here.
		/// </summary>
		public void SetupEditableColumns(List<string> columns = null)
			{
			foreach (PBagPropertyDescriptor prop in m_BoundColumns)
				{
				if (columns.IsNotEmpty() && !columns.Contains(prop.Name)) continue;

				prop.AllowEdit();
				}
			}


		public void DisplayOnlyColumnsWithHeaders()
			{
			InitDisplayColumns();

			// Columns are hidden only if at least one column has a caption distinct from its name.
			// Example: columns Id (no caption) and Name captioned Full name; Name differs, so sign
			// becomes true, and Id, whose DisplayName equals its name, is hidden.
			bool sign = false;
			foreach (PBagPropertyDescriptor prop in m_DisplayColumns)
				{
				if (prop.DisplayName != prop.Name) 
					{
					sign = true;
					break;
					}
				}

			if (sign) 
				{
				List<PropertyDescriptor> removeProps = new List<PropertyDescriptor>();

				foreach (PropertyDescriptor prop in m_DisplayColumns)
					{
					if (prop.DisplayName == prop.Name) removeProps.Add(prop);
					}

				foreach (PropertyDescriptor prop in removeProps)
					{
					m_DisplayColumns.Remove(prop);
					}
				}
			}


		void InitDisplayColumns()
			{
			if (m_DisplayColumns != null) return;

			List<PropertyDescriptor> displayList = new List<PropertyDescriptor>();
			foreach (PropertyDescriptor next in m_BoundColumns) displayList.Add(next);

			m_DisplayColumns = new PropertyDescriptorCollection(displayList.ToArray());
			}

		#endregion
		#region // Key Field


		string m_KeyField = null;

		public void SetKeyField(string keyField, bool excludeFromDisplay = false)
			{
			KeyField = keyField;
			if (excludeFromDisplay)
				{
				ExcludeColumnsFromDisplay(new List<string>{keyField});
				}
			}


		public PropertyDescriptorCollection DisplayColumns
			{
			get {return (m_DisplayColumns != null)? m_DisplayColumns : m_BoundColumns;}
			}


		public string KeyField
			{
			get {return m_KeyField;}
			set 
				{
				// The name must match a bound column, ignoring case; otherwise
				// ArgumentOutOfRangeException is thrown and the old key stays in place.
				PropertyDescriptor pd = m_BoundColumns.Find(value,true);
				if (pd == null) throw new ArgumentOutOfRangeException("Unrecognized column");

				m_KeyField = value;
				IndexByKey();
				}
			}

		#endregion
		#region // Key->Id mapping


		/// <summary>
		/// Maps each key value to every record holding it, in collection order, so duplicate keys
		/// are kept.
		/// </summary>
		Dictionary <ValueAssistant,List<PBag>> m_IndexByKey;


		public void IndexByKey()
			{
			// The index is recreated on every call and left empty when no key field is set.
			// Records added after this call are not indexed until it runs again.
			m_IndexByKey = new Dictionary<ValueAssistant,List<PBag>>();

			if (!m_KeyField.IsNotEmpty()) return;

			foreach (PBag bag in this)
				{
				ValueAssistant key = bag[m_KeyField];

				List<PBag> lstBags = null;
				m_IndexByKey.TryGetValue(key,out lstBags);
				if (lstBags == null)
					{
					lstBags = new List<PBag>();
					m_IndexByKey.Add(key,lstBags);
					}

				lstBags.Add(bag);
				}
			}


		/// <summary>
		/// Returns null both before any indexing and when no record has the key; the lookup depends
		/// on how ValueAssistant compares the wrapped key.
		/// </summary>
		public List<PBag> GetRows(Object key)
			{
			if (m_IndexByKey == null) return null;
			List<PBag> lstBags = null;

			m_IndexByKey.TryGetValue(key.AssistedObjectValue(),out lstBags);
			return lstBags;
			}


		public PBag GetRow(Object key)
			{
			List<PBag> lstBags = GetRows(key);
			if (lstBags.IsNullOrEmpty()) return null;
			return lstBags[0];
			}
		

		#endregion
		#region // Helper



		public bool ShowAllColumns
			{
			// True when no display set exists, because DisplayColumns then returns m_BoundColumns
			// itself.
			get {return m_BoundColumns.Count == this.DisplayColumns.Count;}
			}

		#endregion
		}
	}
