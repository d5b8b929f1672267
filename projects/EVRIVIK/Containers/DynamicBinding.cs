/*
 * Gives one name-based way to read members from many kinds of data: plain objects, typed lists and
 * components, ADO.NET rows, views and tables, string-keyed dictionaries, DynamicObject instances
 * and JSON.NET tokens. DynamicBinding.Get or new Object(...) picks a private ObjectImpl by runtime
 * type in Object.Init. Property reads go from Object.Get to ObjectImpl.GetProperty and then to the
 * impl's _GetProperty, and each result is wrapped again as an Object so reads can chain.
 * MetadataField.Build overloads describe the members of each kind of source; each impl builds this
 * lazily and caches it. Collection picks a CollectionImpl the same way for sequence-like sources,
 * and Traversal parses dot-delimited paths with optional bracketed ranges, walking Objects and
 * fanning out through Collections.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using EVRIVIK.Common;
using EVRIVIK.Reflection;

/*
 * Simple data binding for POCO object in case when the database is the only way
 * to store information and POCO object is not bound to any database in the sense
 * of ORM framework, e.g. NHibernate. Definition of the classes may be changed
 * on a fly but we should still have a convenient way to bind metadata dynamically
 * that is also convenient for tests. 
 * 
 * As TL;DR - Provides a common reflection-like access interface to the properties of any object.
 * 
 * Supported sources: POCO objects, PBag / PBagCollection, ADO.NET rows, row views and tables,
 * string-keyed dictionaries, dynamic objects and JSON.NET tokens.
 * DataTable support allows for DataColumns and DataRelations:
 *          - Multiple DataRelations are represented by showing only the name.
 *          - Multiple DataRelations are represented in TraverseForValue as
 *              Dictionary<string,object>
 *          
 */

namespace EVRIVIK.Containers
{
    /// <summary>
    /// Within this class the name Object means the nested DynamicBinding.Object class, not
    /// System.Object; the lowercase object keyword is used wherever the CLR base type is meant.
    /// </summary>
    public class DynamicBinding
    {
        /*
         * Factory method allowing for non-pointer semantic
         */
        public static Object Get(object obj, object metadataowner = null)
        {
            // An existing wrapper comes back as the same instance rather than being wrapped again,
            // so calling Get twice never adds a layer.
            if(obj is DynamicBinding.Object)
            {
                return (DynamicBinding.Object)obj;
            }
            // A null obj still yields an Object, but one whose Valid is false and whose reads
            // return null. metadataowner is used only by the final POCO branch of Object.Init, and
            // there it must be an ITypedList or null.
            return new Object(obj, metadataowner);
        }

        /*
         * A single metadata field of all supported implementations of DynamicBinding.Object objects
         */
        public class MetadataField
        {
            /// <summary>
            /// Records where a field's description came from. POCOImpl and DataRowImpl switch on
            /// it: POCOProperty, POCOField and, in POCOImpl, PropertyDescriptor fields are read
            /// through the stored member, while other kinds are resolved by each impl's own name
            /// lookup.
            /// </summary>
            public enum Source
            {
                POCOProperty,
                POCOField,
                ADONet,
                PropertyDescriptor,
                Reflection,
                JProperty
            }

            /// <summary>
            /// Describes the public instance members of a type, keyed by member name: readable
            /// properties first, then fields. thisClassOnly adds DeclaredOnly so inherited members
            /// are skipped; Build(DataRow) uses this to take only the members the row's concrete
            /// class declares itself.
            /// </summary>
            public static Dictionary<string, MetadataField> Build(Type tpBasedOn, Object owner, bool thisClassOnly = false)
            {
                BindingFlags bindingFlags = BindingFlags.Instance | BindingFlags.Public; // only public fields
                if (thisClassOnly) bindingFlags |= BindingFlags.DeclaredOnly;

                var dict = new Dictionary<string, MetadataField>();
                PropertyInfo[] properties = tpBasedOn.GetProperties(bindingFlags);
                // Write-only properties are skipped because their values can never be read back.
                foreach (var pi in properties.Where(p => p.CanRead))
                {
                    dict[pi.Name] = new MetadataField(owner, pi);
                }
                FieldInfo[] fieldInfos = tpBasedOn.GetFields(bindingFlags);
                foreach (var fi in fieldInfos)
                {
                    // Fields are added after properties, so a field whose name matches an added
                    // property replaces that entry.
                    dict[fi.Name] = new MetadataField(owner, fi);
                }
                
                return dict;
            }

            public static Dictionary<string, MetadataField> Build(System.ComponentModel.PropertyDescriptorCollection pds, Object owner)
            {
                var dict = new Dictionary<string, MetadataField>();
                foreach(PropertyDescriptor pd in pds)
                {
                    dict[pd.Name] = new MetadataField(owner, pd);
                }
                return dict;
            }

            /// <summary>
            /// Builds column fields, then a field per relation touching the table, then fields
            /// keyed by related table name. Example: table Orders with one relation Customer_Orders
            /// whose parent is Customers gets its columns, a DataRow-typed Customer_Orders field
            /// and a DataRow-typed Customers field. With two relations to Customers, the Customers
            /// key becomes Dictionary&lt;string, object&gt; instead, matching what
            /// DataRowImpl.Traverse returns when several relations match.
            /// </summary>
            public static Dictionary<string,MetadataField> Build(DataTable dt, Object owner)
            {
                var dict = new Dictionary<string, MetadataField>();

                //
                // Columns
                foreach(DataColumn col in dt.Columns)
                {
                    // The column name is the key and DataColumn.DataType the type; a relation or
                    // related table with the same name later overwrites this entry.
                    dict[col.ColumnName] = new MetadataField(owner, col);
                }

                //
                // DataRelations 
                var rawDataRelations = new Dictionary<string, Tuple<int, DataRelation>>();
                var aliasDataRelations = new List<DataRelation>(); // DataRelations with a single hyphened self
                // referencing column
                if(dt.DataSet != null)
                {
                    // Relations are held by the DataSet, so a table outside any DataSet gets
                    // column fields only.
                    foreach (DataRelation dr in dt.DataSet.Relations)
                    {
                        if(dr.ParentTable.TableName == dt.TableName ||
                            dr.ChildTable.TableName == dt.TableName)
                        {
                            aliasDataRelations.Add(dr);
                            string refTbl = "";
                            // refTbl is the table on the other side of the relation, or this table
                            // itself for a self-referencing relation.
                            if (dr.ParentTable.TableName == dr.ChildTable.TableName)
                                refTbl = dt.TableName;
                            else if (dr.ParentTable.TableName == dt.TableName)
                                refTbl = dr.ChildTable.TableName;
                            else
                                refTbl = dr.ParentTable.TableName;
                            // A second relation to the same table increments the count and drops
                            // the stored relation, because that table-name key now maps to several
                            // relations and cannot be typed from one of them.
                            if (rawDataRelations.ContainsKey(refTbl))
                                rawDataRelations[refTbl] = new Tuple<int, DataRelation>(rawDataRelations[refTbl].Item1 + 1, null);
                            else
                                rawDataRelations[refTbl] = new Tuple<int, DataRelation>(1, dr);
                        }
                    }
                    foreach (DataRelation dr in aliasDataRelations) { rawDataRelations.Remove(dr.RelationName); }

                    // Chooses the field type from the relation's direction as seen from this
                    // table: a self-reference gives a parent/children dictionary, being the child
                    // gives a single parent DataRow, and being the parent gives the child rows.
                    Action<DataRelation, string> AddMetadataField = (drt, name) =>
                    {
                        string key = name ?? drt.RelationName;
                        //
                        // later, use the datasets to judge whether the content should be a Dictionary or DataRow
                        // Probably not needed and should be done at run time.
                        //
                        if (drt.ParentTable.TableName == drt.ChildTable.TableName)
                        {
                            dict[key] = new MetadataField(owner, key, typeof(Dictionary<string, object>));
                        }
                        else if (drt.ParentTable.TableName != dt.TableName)
                        {
                            dict[key] = new MetadataField(owner, key, typeof(DataRow));
                        }
                        else 
                        {
                            dict[key] = new MetadataField(owner, key, typeof(IEnumerable<DataRow>));
                        }
                    };

                    // Every relation touching the table is exposed under its own relation name.
                    foreach (DataRelation drt in aliasDataRelations) { AddMetadataField(drt, null); }
                    // A table-name key gets a relation-typed field when exactly one relation leads
                    // to that table, and a dictionary keyed by relation name when there are more.
                    foreach (KeyValuePair<string, Tuple<int, DataRelation>> kv in rawDataRelations)
                    {
                        if (kv.Value.Item1 == 1) { AddMetadataField(kv.Value.Item2, kv.Key); }
                        else { dict[kv.Key] = new MetadataField(owner, kv.Key, typeof(Dictionary<string, object>)); }
                    }

                }
                return dict;
            }

            /// <summary>
            /// Row metadata is the table's columns and relations merged with the public members
            /// declared by the row's concrete class itself.
            /// </summary>
            public static Dictionary<string,MetadataField> Build(DataRow dr, Object owner)
            {
                var dictTableColumns = Build(dr.Table, owner);
                var dictInstanceImplementation = Build(dr.GetType(), owner, true);
                dictTableColumns.Merge(dictInstanceImplementation, false, true, false, true);
                return dictTableColumns;
            }

            /// <summary>
            /// One field per JSON property, each typed by the JProperty constructor below; the key
            /// is taken from the built field so key and Name always agree.
            /// </summary>
            public static Dictionary<string, MetadataField> Build(Newtonsoft.Json.Linq.JObject jo, Object owner)
            {
                var dict = new Dictionary<string, MetadataField>();

                foreach(var prop in jo.Properties())
                {
                    var mdField = new MetadataField(owner, prop);
                    dict[mdField.Name] = mdField;
                }

                return dict;
            }

            /// <summary>
            /// The jp argument is not read: every JProperty is described by the same two fields,
            /// Name and Value.
            /// </summary>
            public static Dictionary<string, MetadataField> Build(Newtonsoft.Json.Linq.JProperty jp, Object owner)
            {
                return Containers.DynamicBinding.MetadataField.BuildJProperty(owner);
            }

            /// <summary>
            /// Shared by Build(JProperty) and JPropertyCollectionImpl; Value is typed as object
            /// because the property's token can be any JSON kind.
            /// </summary>
            public static Dictionary<string, MetadataField> BuildJProperty(Object owner)
            {
                var dict = new Dictionary<string, MetadataField>();
                var mdField = new MetadataField(owner, "Name", typeof(String));
                dict["Name"] = mdField;
                mdField = new MetadataField(owner, "Value", typeof(object));
                dict["Value"] = mdField;
                return dict;
            }

       

            /// <summary>
            /// Used for dictionary entries: the type is the runtime type of the current value, so
            /// an entry holding null is typed object and one holding a string is typed String.
            /// </summary>
            public MetadataField(Object owner, string name, object obj)
            {
                this.Name = name;
                this.OwnerObject = owner;
                this.MetadataSource = Source.Reflection;
                if (obj == null)
                    this.MemberType = typeof(object);
                else
                    this.MemberType = obj.GetType();
            }

            /// <summary>
            /// Used for fields with no reflection member behind them, such as relation fields and
            /// the JProperty Name/Value pair; UnderlyingMetadata stays null.
            /// </summary>
            public MetadataField(Object owner, string name, Type tp)
            {
                this.Name = name;
                this.OwnerObject = owner;
                this.MetadataSource = Source.Reflection;
                this.MemberType = tp;
            }

            /// <summary>
            /// POCOImpl and DataRowImpl read such a field by calling GetValue on the stored
            /// PropertyInfo with the wrapped object as target.
            /// </summary>
            public MetadataField(Object owner, PropertyInfo pi)
            {
                this.OwnerObject = owner;
                this.Name = pi.Name;
                this.MemberType = pi.PropertyType;
                this.MetadataSource = Source.POCOProperty;
                this.UnderlyingMetadata = pi;
            }

            /// <summary>
            /// Same as the PropertyInfo form, for public fields read through FieldInfo.GetValue.
            /// </summary>
            public MetadataField(Object owner, FieldInfo fi)
            {
                this.OwnerObject = owner;
                this.Name = fi.Name;
                this.MemberType = fi.FieldType;
                this.MetadataSource = Source.POCOField;
                this.UnderlyingMetadata = fi;
            }

            /// <summary>
            /// The DataColumn is kept as UnderlyingMetadata, but the row impls read columns by name
            /// rather than through this field.
            /// </summary>
            public MetadataField(Object owner, DataColumn dc)
            {
                this.OwnerObject = owner;
                this.Name = dc.ColumnName;
                this.MemberType = dc.DataType;
                this.MetadataSource = Source.ADONet;
                this.UnderlyingMetadata = dc;
            }

            /// <summary>
            /// Covers typed-list and component descriptors; POCOImpl reads the value through
            /// PropertyDescriptor.GetValue.
            /// </summary>
            public MetadataField(Object owner, PropertyDescriptor pd)
            {
                this.OwnerObject = owner;
                this.Name = pd.Name;
                this.MemberType = pd.PropertyType;
                this.MetadataSource = Source.PropertyDescriptor;
                this.UnderlyingMetadata = pd;
            }

            /// <summary>
            /// MemberType follows the token kind: scalars use JValueAssistant.NodeType, objects map
            /// to Dictionary&lt;string, object&gt; and arrays to List&lt;object&gt;. A null
            /// property or value gives object, and any other token kind leaves MemberType null.
            /// </summary>
            public MetadataField(Object owner, Newtonsoft.Json.Linq.JProperty jp)
            {
                this.OwnerObject = owner;
                this.Name = jp.Name;
                this.MetadataSource = Source.JProperty;
                this.UnderlyingMetadata = jp;

                if (jp == null || jp.Value == null)
                    this.MemberType = typeof(object);
                else if (jp.Value is Newtonsoft.Json.Linq.JValue)
                    this.MemberType = EVRIVIK.IO.JValueAssistant.NodeType(jp.Value as Newtonsoft.Json.Linq.JValue);
                else if (jp.Value is Newtonsoft.Json.Linq.JObject)
                    this.MemberType = typeof(Dictionary<string, object>);
                else if (jp.Value is Newtonsoft.Json.Linq.JArray)
                    this.MemberType = typeof(List<object>);
            }

            /// <summary>
            /// Describes the member's type only; nothing in this class reads it when fetching
            /// values.
            /// </summary>
            public Type MemberType { get; internal set; }
            public string Name { get; internal set; }

            public DynamicBinding.MetadataField.Source MetadataSource { get; internal set; }
            /// <summary>
            /// The PropertyInfo, FieldInfo, DataColumn, PropertyDescriptor or JProperty the field
            /// was built from; null for fields built from a name and type.
            /// </summary>
            public object UnderlyingMetadata { get; internal set; }
            /// <summary>
            /// Null for collection-level metadata and for GetAbstractMetadata, in which case Value
            /// is null and GetValue must be given an item explicitly.
            /// </summary>
            public DynamicBinding.Object OwnerObject { get; internal set; }
            public object Value { get { return GetValue(OwnerObject); } }


            /// <summary>
            /// Reads this field's name from any Object, not only the owner, so owner-less
            /// collection metadata can be applied to each item in turn.
            /// </summary>
            public object GetValue(DynamicBinding.Object obj)
            {
                return obj?.GetValue(Name);
            }

            /// <summary>
            /// Like GetValue but returns the wrapped Object for further chaining; null when obj is
            /// null or the member is missing.
            /// </summary>
            public DynamicBinding.Object Get(DynamicBinding.Object obj)
            {
                return obj?.Get(Name);
            }
        }


        /*
         * The implementation interface defining access object to the DynamicBinding infrastructure.
         */
        private abstract class ObjectImpl
        {
            /// <summary>
            /// Set by Object.Init right after construction; metadata fields the impl builds take
            /// this wrapper as their owner.
            /// </summary>
            internal DynamicBinding.Object m_Owner;
            /// <summary>
            /// Public readable properties of the concrete impl class, such as __Object, __Metadata
            /// and __ImplementationType, taken from the static cache in Object; also set by
            /// Object.Init, so it is null until Init finishes.
            /// </summary>
            internal Dictionary<string, PropertyInfo> m_DirectImplProperties;
            /// <summary>
            /// Filled on first use by _AccessMetadata and reused for the life of the impl.
            /// </summary>
            private Dictionary<string, DynamicBinding.MetadataField> _mdCache;

            /// <summary>
            /// The wrapped source value; each subclass sets it in its constructor.
            /// </summary>
            protected object m_Object;
            public abstract Object.ObjectImplementation __ImplementationType { get; }

            /// <summary>
            /// Returns the raw member value or null; GetProperty does the wrapping.
            /// </summary>
            protected abstract object _GetProperty(string property);
            protected abstract Dictionary<string, MetadataField> _GetMetadata();

            /// <summary>
            /// The impl's own public properties win over the source's members, so reading __Object,
            /// __Metadata or __ImplementationType returns impl data even if the source has a member
            /// of that name. Any exception from either path is swallowed and reported as null, the
            /// same as a missing member or a null value.
            /// </summary>
            public DynamicBinding.Object GetProperty(string property)
            {
                try
                {
                    PropertyInfo pi = null;
                    object o;
                    if (m_DirectImplProperties.TryGetValue(property, out pi))
                    {
                        o = pi.GetValue(this);
                        if (o == null)
                            return null;
                        else
                            return new DynamicBinding.Object(o);
                    }
                    o = _GetProperty(property);
                    if (o == null)
                        return null;
                    return new DynamicBinding.Object(o);
                }
                catch(Exception)
                {
                    return null;
                }
            }

            #region ObjectImpl Properties 
            // we intentionally do not try to avoid re-initializing the __Metadata because
            // it is a mutable collection and we have no control over it here to track changes

            public virtual object __Object { get { return m_Object; } }
            /// <summary>
            /// Combines the cached source metadata with fields for the impl's own direct
            /// properties, sorted by name. Those extra fields are written into the cached
            /// dictionary itself, so they also replace same-named source fields for later lookups
            /// through _AccessMetadata.
            /// </summary>
            public virtual IList<DynamicBinding.MetadataField> __Metadata {
                get
                {
                    var lst = new List<DynamicBinding.MetadataField>();
                    var lstTemp = _AccessMetadata();
                    foreach (var kv in m_DirectImplProperties)
                    {
                        var pi = kv.Value;
                        var mdf = new MetadataField(m_Owner, pi);
                        lstTemp[kv.Key] = mdf;
                    }
                    lst.AddRange(lstTemp.Values.OrderBy(v => v.Name));
                    return lst;
                }
            }

            /// <summary>
            /// Describes the public properties of the abstract ObjectImpl type, with no owner;
            /// CollectionImpl adds these to every collection's metadata.
            /// </summary>
            public static IList<MetadataField> GetAbstractMetadata()
            {
                var lst = new List<DynamicBinding.MetadataField>();
                var lstTemp = new Dictionary<string, DynamicBinding.MetadataField>();
                foreach (var kv in Object.AbstractImplCache.DirectProperties)
                {
                    var pi = kv.Value;
                    var mdf = new MetadataField(null, pi);
                    lstTemp[kv.Key] = mdf;
                }
                lst.AddRange(lstTemp.Values.OrderBy(v => v.Name));
                return lst;                
            }

            /// <summary>
            /// Builds metadata on the first call and returns the same dictionary afterwards, so
            /// later changes to the source, such as new dictionary keys or JSON properties, are not
            /// reflected in metadata.
            /// </summary>
            protected Dictionary<string, MetadataField> _AccessMetadata()
            {
                if (_mdCache == null)
                    _mdCache = _GetMetadata();
                return _mdCache;
            }



            #endregion
        }

        /*
         * POCO - Plain Old C# Object(or maybe Patent Protected CLR Object)..
         */
        private class POCOImpl : ObjectImpl
        {
            /// <summary>
            /// Optional typed list whose item properties describe the object instead of reflection;
            /// supplied for PBag items and for items of a collection that is an ITypedList.
            /// </summary>
            private ITypedList m_MetadataOwner;

            /// <summary>
            /// A non-null metadataOwner that is not an ITypedList throws ArgumentException, so a
            /// PBag's Parent must be an ITypedList or null.
            /// </summary>
            public POCOImpl(object o, object metadataOwner)
            {
                this.m_Object = o;
                if (metadataOwner != null && !(metadataOwner is ITypedList))
                    throw new ArgumentException("Currently we support only ITypedList as a metadata owner");
                this.m_MetadataOwner = metadataOwner as ITypedList;
            }

            public override Object.ObjectImplementation __ImplementationType
            {
                get
                {
                    // A typed-list owner takes priority over IComponent, which takes priority over
                    // plain POCO; _GetMetadata follows the same order.
                    return (m_MetadataOwner != null) ? Object.ObjectImplementation.FromTypedList :
                        ((m_Object is System.ComponentModel.IComponent) ? Object.ObjectImplementation.IComponent :
                        Object.ObjectImplementation.POCO);
                }
            }


            /// <summary>
            /// Exactly one metadata source is used: the typed list's item properties, the
            /// component's TypeDescriptor properties, or reflection over the runtime type's public
            /// instance properties and fields.
            /// </summary>
            protected override Dictionary<string, MetadataField> _GetMetadata()
            {
                var dict = new Dictionary<string, MetadataField>();
                if (m_MetadataOwner != null)
                {
                    // GetItemProperties(null) asks for the properties of the list's items rather
                    // than of a related list.
                    var pds = m_MetadataOwner.GetItemProperties(null);
                    dict.Merge(MetadataField.Build(pds, m_Owner), true, true, false, true);
                }
                else if (m_Object is System.ComponentModel.IComponent)
                {
                    var pds = System.ComponentModel.TypeDescriptor.GetProperties(m_Object as System.ComponentModel.IComponent);
                    dict.Merge(MetadataField.Build(pds, m_Owner), true, true, false, true);
                }
                else
                {
                    var tp = m_Object.GetType();
                    dict.Merge(MetadataField.Build(tp, m_Owner), true, true, false, true);
                }
                return dict;
            }

            /// <summary>
            /// Looks the name up in the cached metadata and reads it with the accessor that built
            /// the field; an unknown name, or a field of another source kind, yields null. An
            /// indexed property would throw inside GetValue, which GetProperty turns into null.
            /// </summary>
            protected override object _GetProperty(string property)
            {
                var lstMetadata = _AccessMetadata();
                MetadataField mdf = null;
                if (lstMetadata.TryGetValue(property, out mdf))
                {
                    switch(mdf.MetadataSource)
                    {
                        case MetadataField.Source.POCOProperty:
                            return (mdf.UnderlyingMetadata as PropertyInfo).GetValue(m_Object);
                        case MetadataField.Source.POCOField:
                            return (mdf.UnderlyingMetadata as FieldInfo).GetValue(m_Object);
                        case MetadataField.Source.PropertyDescriptor:
                            return (mdf.UnderlyingMetadata as PropertyDescriptor).GetValue(m_Object);
                    } // none should be possible but let's do it for future extensibility...
                }

                return null;
            }
        }


        /*
         * System.Data.DataRowView (for Dto Tables ad the like)
         */
        private class DataRowViewImpl : ObjectImpl
        {
            private DataRowView DRV { get { return m_Object as DataRowView; } }

            internal DataRowViewImpl(DataRowView drv)
            {
                m_Object = drv;
            }

            public override Object.ObjectImplementation __ImplementationType { get { return Object.ObjectImplementation.ADONetRowView; } }

            /// <summary>
            /// Columns of the view's table are read through the view with DBNull mapped to null;
            /// any other name is resolved as a relation or related table from the underlying row by
            /// DataRowImpl.Traverse.
            /// </summary>
            protected override object _GetProperty(string property)
            {
                var drv = DRV;
                if (drv.DataView.Table.Columns.Contains(property))
                {
                    object o = drv[property];
                    if (o.Equals(System.DBNull.Value))
                        return null;
                    else
                        return o;
                }
                object val = DataRowImpl.Traverse(drv.Row, property);
                if (val != null) return val;

                return null;
            }

            /// <summary>
            /// Describes the view's table columns and relations; unlike DataRowImpl, members of the
            /// row's own class are not included.
            /// </summary>
            protected override Dictionary<string, MetadataField> _GetMetadata()
            {
                return MetadataField.Build(this.DRV.DataView.Table, m_Owner);
            }
        }

        /*
         * System.Data.DataRow
         */
        private class DataRowImpl : ObjectImpl
        {
            private DataRow DR { get { return m_Object as DataRow; } }

            internal DataRowImpl(DataRow dr)
            {
                m_Object = dr;
            }

            public override Object.ObjectImplementation __ImplementationType { get { return Object.ObjectImplementation.ADONetRow; } }

            /// <summary>
            /// Resolution order is table column, then a member declared by the row's class, then
            /// relation traversal. Example: on an Orders row, Total reads the column, a property
            /// declared on the row's class is read by reflection, and Customers goes to Traverse.
            /// </summary>
            protected override object _GetProperty(string property)
            {
                var dr = DR;
                var dt = dr.Table;
                var mdFields = this._AccessMetadata();

                if(dt.Columns.Contains(property))
                {
                    // IsNull covers DBNull, so callers see null rather than DBNull.Value.
                    if (dr.IsNull(property)) return null;
                    return dr[property];
                }
                DynamicBinding.MetadataField mdField = null;
                // Relation fields carry Source.Reflection, so they skip both cases here and fall
                // through to Traverse.
                if (mdFields.TryGetValue(property, out mdField))
                {
                    switch(mdField.MetadataSource)
                    {
                        case DynamicBinding.MetadataField.Source.POCOProperty:
                            return (mdField.UnderlyingMetadata as System.Reflection.PropertyInfo).GetValue(this.m_Object);
                        case DynamicBinding.MetadataField.Source.POCOField:
                            return (mdField.UnderlyingMetadata as System.Reflection.FieldInfo).GetValue(this.m_Object);
                    }
                }
                var val = Traverse(dr, property);
                if (val != null) return val;

                return null;
            }

            protected override Dictionary<string, MetadataField> _GetMetadata()
            {
                return MetadataField.Build(this.DR, m_Owner);
            }

            /*
             * Traverse from current row
             *
             * NOTE:      ***WARNING***
             * 
             * If you suspect you made a mistake with a null being return from here then check your relations.
             * An intuitive place to create new rows through a relation is the DataSet object that you create via
             * the visual designer. 
             * An obvious mistake that you can make here is when you create a many on the many side. In other words: 
             *  drCustomer.GetParentRow("Customer_Territory") wont work because it is a many-to-many relation and 
             * it is modeled as a many on the many side.
             */
            internal static object Traverse(DataRow drCurrent, string property)
            {
                /*
                 * NOTE We can traverse in a given direction only using this function (starting from the drCurrent)
                 * This function will always resolve for columns
                 */
                var dtCurrent = drCurrent.Table;
                // Direction is judged by table name: as parent the result is the array of child
                // rows, as child the single parent row (possibly null), and a self-referencing
                // relation returns both under __Parent and __Children.
                Func<DataRelation, object> TraverseRelation = drt =>
                {
                    if (drt.ParentTable.TableName == dtCurrent.TableName &&
                        drt.ChildTable.TableName != dtCurrent.TableName)
                    {
                        return drCurrent.GetChildRows(drt);
                    }
                    else if (drt.ChildTable.TableName == dtCurrent.TableName &&
                        drt.ParentTable.TableName != dtCurrent.TableName)
                    {
                        return drCurrent.GetParentRow(drt);
                    }
                    else
                    {
                        return new Dictionary<string, object>()
                        {
                            { "__Parent", drCurrent.GetParentRow(drt) },
                            { "__Children", drCurrent.GetChildRows(drt) }
                        };
                    }
                };

                // code below resolves to hierarchical relation with outside rows
                var ds = dtCurrent.DataSet;
                // Without a DataSet there are no relations to follow, so any name that is not a
                // column resolves to null.
                if (ds == null) return null;
                var relations = ds.Relations;
                var lstRelations = new List<DataRelation>();
                foreach (DataRelation drt in relations)
                {
                    // An exact relation-name match wins; if that relation does not touch the
                    // current table, the ArgumentException thrown here becomes null in
                    // ObjectImpl.GetProperty.
                    if (drt.RelationName == property)
                    {
                        if (drt.ParentTable.TableName != dtCurrent.TableName && drt.ChildTable.TableName != dtCurrent.TableName)
                            throw new ArgumentException("The resolved data relation is not connected to the current table");
                        lstRelations.Add(drt);
                        break; // relation names unique in a given data set
                    }
                }
                // Otherwise the name is taken as a related table name, collecting every relation
                // between that table and the current one.
                if (lstRelations.IsNullOrEmpty())
                {
                    foreach (DataRelation drt in relations)
                    {
                        if (drt.ParentTable.TableName == property || drt.ChildTable.TableName == property)
                        {
                            if (drt.ParentTable.TableName == dtCurrent.TableName || drt.ChildTable.TableName == dtCurrent.TableName)
                            {
                                lstRelations.Add(drt);
                            }
                        }
                    }
                }

                if (lstRelations.IsNullOrEmpty()) return null;
                // Example: an Orders row asked for Customers through one relation gets the
                // customer DataRow; through two relations it gets a dictionary from each relation
                // name to that relation's result.
                if (lstRelations.Count == 1)
                    return TraverseRelation(lstRelations.First());
                else
                {
                    var dict = new Dictionary<string, object>();
                    foreach (var drt in lstRelations) { dict[drt.RelationName] = TraverseRelation(drt); }
                    return dict;
                }
            }
        }

        /*
         * Dictionary<string, ANY>
         */
        private class DictionaryImpl<T> : ObjectImpl
        {
            /// <summary>
            /// Object.Init creates this only for IDictionary&lt;string, string&gt; and
            /// IDictionary&lt;string, object&gt;, and the static constructor caches direct
            /// properties for exactly those two closed types.
            /// </summary>
            private IDictionary<string, T> Container { get { return m_Object as IDictionary<string, T>; } }

            internal DictionaryImpl(object dict)
            {
                m_Object = dict as IDictionary<string, T>;
            }

            public override Object.ObjectImplementation __ImplementationType { get { return Object.ObjectImplementation.IDictionary; } }

            protected override Dictionary<string, MetadataField> _GetMetadata()
            {
                var dict = new Dictionary<string, MetadataField>();
                foreach(var kv in Container)
                {
                    // Each field's type is the runtime type of the entry's value, or object for a
                    // null value.
                    dict[kv.Key] = new MetadataField(m_Owner, kv.Key, kv.Value);
                }
                return dict;
            }

            /// <summary>
            /// TryGetValue leaves default(T) for a missing key, which is null for both string and
            /// object, so a missing key and a null value look the same.
            /// </summary>
            protected override object _GetProperty(string property)
            {
                T val = default(T);
                Container.TryGetValue(property, out val);
                return val;
            }
        }

        /*
         * Newtonsoft JSON.NET implementation (JObject)
         */
        private class JObjectImpl : ObjectImpl
        {
            private Newtonsoft.Json.Linq.JObject JO { get { return m_Object as Newtonsoft.Json.Linq.JObject; } }

            internal JObjectImpl(object jo)
            {
                m_Object = jo;
            }

            public override Object.ObjectImplementation __ImplementationType { get { return Object.ObjectImplementation.JObject; } }

            protected override Dictionary<string, MetadataField> _GetMetadata()
            {
                return MetadataField.Build(JO, m_Owner);
            }

            /// <summary>
            /// Lookup is ordinal, so names are case-sensitive. Nested objects and arrays are
            /// returned as tokens, so they wrap again as a JObject impl or as an enumerable that
            /// Collection turns into a JArrayImpl; scalars are unwrapped to plain CLR values
            /// through JValueAssistant.
            /// </summary>
            protected override object _GetProperty(string property)
            {
                Newtonsoft.Json.Linq.JToken jt = null;
                JO.TryGetValue(property, StringComparison.Ordinal, out jt);
                if (jt == null) return null;
                if (jt is Newtonsoft.Json.Linq.JContainer) return jt;
                return EVRIVIK.IO.JValueAssistant.AssistedValue(jt as Newtonsoft.Json.Linq.JValue).Value; 
            }
        }

        /*
         * JProperty
         */
        private class JPropertyImpl : ObjectImpl
        {
            private Newtonsoft.Json.Linq.JProperty JP { get { return m_Object as Newtonsoft.Json.Linq.JProperty; } }

            internal JPropertyImpl(object jp)
            {
                m_Object = jp;
            }

            public override Object.ObjectImplementation __ImplementationType { get { return Object.ObjectImplementation.JProperty; } }

            protected override Dictionary<string, MetadataField> _GetMetadata()
            {
                return MetadataField.Build(JP, m_Owner);
            }

            /// <summary>
            /// Only Name and Value can be read, matching BuildJProperty; Value unwraps scalars like
            /// JObjectImpl and returns nested containers as tokens, and any other name gives null.
            /// </summary>
            protected override object _GetProperty(string property)
            {
                if (property == "Name") return JP.Name;
                if (property == "Value")
                {
                    Newtonsoft.Json.Linq.JToken jt = JP.Value;
                    if (jt == null) return null;
                    if (jt is Newtonsoft.Json.Linq.JContainer) return jt;
                    var jval = jt as Newtonsoft.Json.Linq.JValue;
                    // A token that is neither a container nor a JValue has no scalar form and
                    // yields null.
                    if (jval == null) return null;
                    return EVRIVIK.IO.JValueAssistant.AssistedValue(jval).Value;
                }
                return null;
            }
        }

        /*
        * Access object to foreign (non .NET) types with dynamic implementation (ExpandoObject or the like)
        */
        private class DynamicObjectImpl : ObjectImpl
        {
            /// <summary>
            /// Carries only the member name into DynamicObject.TryGetMember. Because TryGetMember
            /// is called directly, the fallback runs only if this binder is used through DLR
            /// binding, where it throws NotSupportedException.
            /// </summary>
            public class GetMemberBinderProxy : GetMemberBinder
            {
                public GetMemberBinderProxy(string name, bool ignoreCase)
                    : base(name, ignoreCase)
                {
                }

                public override DynamicMetaObject FallbackGetMember(DynamicMetaObject target, DynamicMetaObject errorSuggestion)
                {
                    throw new NotSupportedException();
                }
            }

            private DynamicObject DO { get { return m_Object as DynamicObject; } }

            public DynamicObjectImpl(DynamicObject dd)
            {
                m_Object = dd;
            }

            public override Object.ObjectImplementation __ImplementationType { get { return Object.ObjectImplementation.DynamicObject; } }

            protected override Dictionary<string, MetadataField> _GetMetadata()
            {
                // since its dynamic this is not supported
                return new Dictionary<string, MetadataField>();
            }

            /// <summary>
            /// Lookup is case-sensitive because ignoreCase is false; a false result from
            /// TryGetMember gives null. ExpandoObject implements IDictionary&lt;string, object&gt;
            /// rather than deriving from DynamicObject, so Init routes it to
            /// DictionaryImpl&lt;object&gt; instead of here.
            /// </summary>
            protected override object _GetProperty(string property)
            {
                object val = null;
                var getMemberProxy = new GetMemberBinderProxy(property, false);
                if (DO.TryGetMember(getMemberProxy, out val))
                    return val;
                else
                    return null;
            }
        }
        /*
         * Main access class that indirects its property all according to the object implementation
         */
        public class Object
        {
            /// <summary>
            /// Reported by Implementation; an invalid Object also reports POCO, so use Valid to
            /// tell the two apart.
            /// </summary>
            public enum ObjectImplementation
            {
                POCO,
                ADONetRow,
                ADONetRowView,
                DynamicObject,
                IDictionary,
                IComponent,
                FromTypedList,
                JObject,
                JProperty
            }

            /// <summary>
            /// Null when constructed from null; public members then return null, false or POCO.
            /// </summary>
            private ObjectImpl m_Impl;


            #region Construction

            /// <summary>
            /// Direct properties of the abstract ObjectImpl type, used for collection-level
            /// metadata.
            /// </summary>
            internal static ImplInfoCache AbstractImplCache { get { return s_ImplInfo[typeof(ObjectImpl).FullName]; } }

            internal class ImplInfoCache
            {
                public Dictionary<string, PropertyInfo> DirectProperties;
            }
            /// <summary>
            /// Keyed by the impl type's full name; filled only in the static constructor and read
            /// on every Init.
            /// </summary>
            static Dictionary<string, ImplInfoCache> s_ImplInfo;
            /*
             * Initializes type structure cache for frequently used ObjectImpl implementations.
             */
            static Object()
            {
                // The open generic DictionaryImpl<T> has a different full name from the closed
                // types Init creates, so generic types are skipped in the loop and the two
                // closings are cached by hand.
                s_ImplInfo = new Dictionary<string, ImplInfoCache>();
                Action<Type> CacheDirectProperties = (t) =>
                {
                    var implInfo = new ImplInfoCache();
                    // Only readable public instance properties are kept, matching what
                    // ObjectImpl.GetProperty can call.
                    implInfo.DirectProperties = t.GetProperties(BindingFlags.Instance | BindingFlags.Public)
                                .Where(p => p.CanRead).ToDictionary(p => p.Name);
                    s_ImplInfo[t.FullName] = implInfo;
                };


                var lst = AssemblyAssistant.CollectAllImplementations(typeof(ObjectImpl),true);
                foreach(var tp in lst)
                {
                    if (tp.IsGenericType) continue;
                    CacheDirectProperties(tp);
                }
                CacheDirectProperties(typeof(DictionaryImpl<string>));
                CacheDirectProperties(typeof(DictionaryImpl<object>));
            }

            /// <summary>
            /// Shares the impl of o rather than copying it, so both wrappers read the same source
            /// and the same metadata cache.
            /// </summary>
            public Object(Object o)
            {
                Init(o);
            }

            public Object(object obj, object metadataOwner = null)
            {
                Init(obj, metadataOwner);
            }

            /// <summary>
            /// The more specific kinds are tested first, so a DataRow, PBag or JSON token never
            /// reaches the dictionary, DynamicObject or POCO branches, and IDictionary&lt;string,
            /// string&gt; is matched before IDictionary&lt;string, object&gt;. Anything unmatched
            /// becomes a POCOImpl with the given metadataOwner.
            /// </summary>
            private void Init(object o, object metadataOwner = null)
            {
                if (o == null) return;
                if(o is Object)
                {
                    // An Object passed as object is unwrapped and its impl shared instead of being
                    // wrapped again.
                    Init(o as Object);
                    return;
                }
                if(o is DataRow)
                {
                    m_Impl = new DataRowImpl(o as DataRow);
                }
                else if(o is DataRowView)
                {
                    m_Impl = new DataRowViewImpl(o as DataRowView);
                }
                else if(o is PBagCollection.PBag)
                {
                    // A PBag is read as a POCO described by its Parent, which POCOImpl requires to
                    // be an ITypedList or null.
                    m_Impl = new POCOImpl(o, (o as PBagCollection.PBag).Parent);
                }
                else if(o is Newtonsoft.Json.Linq.JObject)
                {
                    m_Impl = new JObjectImpl(o as Newtonsoft.Json.Linq.JObject);
                }
                else if (o is Newtonsoft.Json.Linq.JProperty)
                {
                    m_Impl = new JPropertyImpl(o as Newtonsoft.Json.Linq.JProperty);
                }
                else if(o is IDictionary<string,string>)
                {
                    m_Impl = new DictionaryImpl<string>(o);
                }
                else if(o is IDictionary<string,object>)
                {
                    m_Impl = new DictionaryImpl<object>(o);
                }
                else if(o is System.Dynamic.DynamicObject)
                {
                    m_Impl = new DynamicObjectImpl(o as System.Dynamic.DynamicObject);
                }
                else if (o is IComponent)
                {
                    // Components ignore metadataOwner and are described through TypeDescriptor.
                    m_Impl = new POCOImpl(o, null);
                }
                else
                {
                    m_Impl = new POCOImpl(o, metadataOwner);
                }
                // Both fields must be set before any read: GetProperty consults
                // m_DirectImplProperties first, and metadata fields take m_Owner as their owner.
                m_Impl.m_Owner = this;
                // The lookup throws KeyNotFoundException for an impl type the static constructor
                // did not cache.
                m_Impl.m_DirectImplProperties = s_ImplInfo[m_Impl.GetType().FullName].DirectProperties;
            }

            private void Init(Object o)
            {
                // The shared impl's m_Owner keeps pointing at the first wrapper, so owner-bound
                // metadata reads go through that wrapper; both wrap the same impl, so the results
                // agree.
                this.m_Impl = (o != null) ? o.m_Impl : null;
            }

            #endregion Construction

            /*
             * Public interface follows
             */
            public bool Valid { get { return m_Impl != null; } }

            // property metadata collection
            public IList<MetadataField> Metadata
            {
                get { return m_Impl?.__Metadata; }
            }

            /*
            * Returns another object till the traversal ends.
            * Returns null if the target member is not defined or is not available in the impl.
            */
            public Object Get(string property)
            {
                // An invalid Object returns null; an empty name returns this same Object, so an
                // empty path leg leaves the walk where it is.
                if (m_Impl == null) return null;
                if (property.IsNullOrEmpty()) return this;
                return m_Impl.GetProperty(property);
            }

            /*
             * Raw object
             */
            public object RawObject { get { return m_Impl?.__Object; } }

            /*
             * Boxed object that allows for convenient convertion and comparation
             */
            public ValueAssistant AssistedObject { get { return RawObject.AssistedObjectValue(); } }

            /*
             * Getters
             */
            public ObjectImplementation Implementation { get
                {
                    if (m_Impl == null) return ObjectImplementation.POCO; // POCO shouldn't actually throw out.. 
                    return m_Impl.__ImplementationType;
                } }

            /// <summary>
            /// An empty name returns the raw source, a dotted name such as Customers.Name goes to
            /// TraverseForValue, and otherwise the single member is read and unwrapped, giving null
            /// for a missing member or a null value.
            /// </summary>
            public object GetValue(string property)
            {
                if (property.IsNullOrEmpty()) return this.RawObject;
                if (property.Contains('.'))
                {
                    object outdef = TraverseForValue(property);
                    return outdef;
                }
                Object o = Get(property);
                if (o == null)
                    return null;
                else
                    return o.RawObject;
            }
                        /*
             * Traversals and collection extensions
             * 
             * Note that this member functions return new collection accessor each time the method
             * is called. Maintainer of the state of any collection has to be able
             * to detect changes. It is impossible for deep traversals (which consists of many traversal 'legs'):
             * i.e. 'return collection on every leg'. So hence the situation when the caller has to be able to detect any change
             * and can push down a call withing the same collection thread of cotrol (or start a new one) if
             * it load that differs to any load encountered previously (even higher level in stack, up the call chain..)
             */
            /*
                * 'Dot(.) delimited string definition
                */
            public object TraverseForValue(string traversalDef)
            {
                // Each call parses the path and builds a fresh Traversal; a null definition gives
                // null.
                Traversal.Definition def = Traversal.Definition.Parse(traversalDef);
                if (def == null) return null;
                Traversal trav = new Traversal(def);
                return trav.TraverseForValue(this);
            }

            /// <summary>
            /// Keeps only the Objects, dropping the index information from TraverseForCollectionEx.
            /// </summary>
            public IList<Object> TraverseForCollection(string traversalDef)
            {
                var c = TraverseForCollectionEx(traversalDef);
                if (c == null) return null;
                return c.Select(ritem => ritem.Item).ToList();
            }

            /// <summary>
            /// Each item keeps an OriginalIndex: its position from the range on a final collection
            /// leg, or the position of the enclosing collection element when the path ends on a
            /// single value.
            /// </summary>
            public IList<CollectionRange.RangeItem<Object>> TraverseForCollectionEx(string traversalDef)
            {
                Traversal.Definition def = Traversal.Definition.Parse(traversalDef);
                if (def == null) return null;
                Traversal trav = new Traversal(def);
                return trav.TraverseForCollectionEx(this);
            }
        }

        /*
         * Collection
         */
        private abstract class CollectionImpl
        {
            /// <summary>
            /// The source collection; subclasses set it in their constructor, and most of them also
            /// snapshot its items there.
            /// </summary>
            protected object m_Collection;

            private Dictionary<string, DynamicBinding.MetadataField> _mdCache;

            public abstract Object __First { get; }
            public abstract Object __Last { get; }
            public abstract int __Count { get; }
            public abstract IList<Object> __Items { get; }

            protected abstract Dictionary<string, MetadataField> _GetMetadata();

            #region Properties


            public virtual object __Collection { get { return m_Collection; } }
            /// <summary>
            /// Item metadata plus the abstract ObjectImpl properties, sorted by name; as in
            /// ObjectImpl, the extra fields are written into the cached dictionary.
            /// </summary>
            public virtual IList<DynamicBinding.MetadataField> __Metadata
            {
                get
                {
                    var lstTemp = _AccessMetadata();
                    foreach (var mdf in DynamicBinding.ObjectImpl.GetAbstractMetadata())
                    {
                        lstTemp[mdf.Name] = mdf;
                    }
                    return lstTemp.Values.OrderBy(m => m.Name).ToList();
                }
            }

            /// <summary>
            /// Built once per collection impl on first use.
            /// </summary>
            protected Dictionary<string, MetadataField> _AccessMetadata()
            {
                if (_mdCache == null)
                    _mdCache = _GetMetadata();
                return _mdCache;

            }

            #endregion
        }




        /*
         * System.Data.DataView
         */
        private class DataViewImpl : CollectionImpl
        {
            private List<Object> m_Source;
            private DataView DV { get { return m_Collection as DataView; } }

            /// <summary>
            /// Snapshots the view's rows at construction, so later changes to the view or its
            /// filter are not seen by Count, First, Last or Items.
            /// </summary>
            internal DataViewImpl(DataView dv)
            {
                m_Collection = dv;
                m_Source = new List<Object>();
                foreach(DataRowView drv in dv)
                {
                    m_Source.Add(new Object(drv));
                }
            }

            public override int __Count { get { return m_Source.Count; } }

            public override Object __First { get { return m_Source.FirstOrDefault(); } }
            public override Object __Last { get { return m_Source.LastOrDefault(); } }
            public override IList<Object> __Items { get { return m_Source; } }

            protected override Dictionary<string, MetadataField> _GetMetadata()
            {
                // Metadata has no owner; apply it to each item through MetadataField.GetValue.
                return MetadataField.Build(this.DV.Table, null);
            }
        }

        /*
         * System.Data.DataTable
         */
        private class DataTableImpl : CollectionImpl
        {
            private DataTable DT { get { return m_Collection as DataTable; } }

            /// <summary>
            /// Unlike the other collection impls, this one reads the table's live Rows collection
            /// on each access.
            /// </summary>
            internal DataTableImpl(DataTable dt)
            {
                m_Collection = dt;
            }

            public override int __Count { get { return DT.Rows.Count; } }


            /// <summary>
            /// An empty table yields an invalid Object rather than null.
            /// </summary>
            public override Object __First { get { return new Object(DT.Rows.Count > 0 ? DT.Rows[0] : null); } }
            public override Object __Last
            {
                get
                {
                    return new Object(DT.Rows.Count > 0 ? DT.Rows[DT.Rows.Count - 1] : null);
                }
            }
            /// <summary>
            /// Builds a new list of wrappers on every access.
            /// </summary>
            public override IList<Object> __Items { get {
                    return DT.Select().Select(dr => new Object(dr)).ToList();
                } }

            protected override Dictionary<string, MetadataField> _GetMetadata()
            {
                return MetadataField.Build(this.DT, null);
            }
        }

        /*
         * Newtonsoft.JObject
         */
        private class JPropertyCollectionImpl : CollectionImpl
        {
            List<Object> m_Source;
            Newtonsoft.Json.Linq.JObject JO { get { return m_Collection as Newtonsoft.Json.Linq.JObject; } }

            /// <summary>
            /// Exposes a JObject as a sequence of its properties, each wrapped as a JPropertyImpl
            /// with Name and Value.
            /// </summary>
            internal JPropertyCollectionImpl(Newtonsoft.Json.Linq.JObject col)
            {
                m_Collection = col;
                m_Source = new List<Object>();
                foreach(var jp in JO.Properties())
                {
                    m_Source.Add(new Object(jp));
                }
            }

            public override int __Count { get { return m_Source.Count; } }

            public override Object __First { get { return m_Source.FirstOrDefault(); } }
            public override Object __Last { get { return m_Source.LastOrDefault(); } }

            public override IList<Object> __Items { get { return m_Source; } }

            protected override Dictionary<string, MetadataField> _GetMetadata()
            {
                return MetadataField.BuildJProperty(null);
            }
        }

        /*
         * Newtonsoft.JArray
         */
        private class JArrayImpl : CollectionImpl
        {
            List<Object> m_Source;
            Newtonsoft.Json.Linq.JArray JA { get { return m_Collection as Newtonsoft.Json.Linq.JArray; } }

            internal JArrayImpl(Newtonsoft.Json.Linq.JArray col)
            {
                m_Collection = col;
                m_Source = new List<Object>();
                // Scalar children are unwrapped to CLR values before wrapping, so they become POCO
                // Objects, or invalid ones when the unwrapped value is null, while nested objects
                // and arrays stay tokens.
                foreach (var jt in JA.Children())
                {
                    Object o = null;
                    if (jt is Newtonsoft.Json.Linq.JValue)
                        o = new Object(EVRIVIK.IO.JValueAssistant.AssistedValue(jt as Newtonsoft.Json.Linq.JValue).Value);
                    else
                        o = new Object(jt);
                    
                    m_Source.Add(o);
                }
            }

            public override int __Count { get { return m_Source.Count; } }

            public override Object __First { get { return m_Source.FirstOrDefault(); } }
            public override Object __Last { get { return m_Source.LastOrDefault(); } }

            public override IList<Object> __Items { get { return m_Source; } }

            /// <summary>
            /// Metadata is the union of every valid item's metadata, since JSON array items need
            /// not share a shape; an empty array gives no fields.
            /// </summary>
            protected override Dictionary<string, MetadataField> _GetMetadata()
            {
                var dict = new Dictionary<string, MetadataField>();
                if (__Count == 0) return dict;
                foreach (var o in m_Source)
                {
                    if (!o.Valid) continue;
                    dict.Merge(
                        o.Metadata.ToDictionary(mdf => mdf.Name, mdf => mdf), // we are binding to a JSON - allow for duplicates
                        true, true, false, true
                        );
                }
                return dict;
            }
        }


        /*
         * IEnumerable 
         *   - General implementation for all enumerable objects
         */
        private class EnumerableImpl : CollectionImpl
        {
            ITypedList m_TL;
            List<Object> m_Source;

            private IEnumerable E { get { return m_Collection as IEnumerable; } }
            /// <summary>
            /// Snapshots the enumerated items; when the collection is an ITypedList, each item is
            /// wrapped with it as metadata owner, which makes items that reach the POCO branch
            /// FromTypedList objects.
            /// </summary>
            internal EnumerableImpl(IEnumerable col)
            {
                m_Collection = col;
                m_TL = col as ITypedList;
                m_Source = new List<Object>();
                foreach(var o in E)
                {
                    m_Source.Add(new Object(o, m_TL));
                }
            }

            public override int __Count
            {
                get
                {
                    return m_Source.Count;
                }
            }

            public override Object __First
            {
                get
                {
                    return m_Source.FirstOrDefault();
                }
            }

            public override Object __Last
            {
                get
                {
                    return m_Source.LastOrDefault();
                }
            }

            public override IList<Object> __Items { get { return m_Source; } }


            /// <summary>
            /// Tried in order: typed-list item properties, reflection over the single generic
            /// argument unless it is DynamicBinding.Object, then the first item's own metadata
            /// unless that item is a dictionary, whose keys may differ per item; otherwise empty.
            /// Example: a List&lt;Customer&gt; is described by Customer's public members even when
            /// the list is empty.
            /// </summary>
            protected override Dictionary<string, MetadataField> _GetMetadata()
            {
                if(m_TL != null)
                {
                    return MetadataField.Build(m_TL.GetItemProperties(null), null);
                }

                var tp = m_Collection.GetType();
                if (tp.IsGenericType)
                {
                    var tpGeneric = tp.GetGenericArguments().Single();
                    if (!tpGeneric.Equals(typeof(Object)))
                        return MetadataField.Build(tpGeneric, null);
                }
                var first = this.__First;
                if (first != null && first.Valid && first.Implementation != Object.ObjectImplementation.IDictionary)
                    return first.Metadata.ToDictionary(md => md.Name);
                else
                    return new Dictionary<string, MetadataField>();
            }
        }

        /*
         * Collection access class
         */
        public class Collection : IEnumerable<Object>
        {

            /// <summary>
            /// Null when built from null or from an invalid Object; Items, Metadata and
            /// RawCollection then return null.
            /// </summary>
            private CollectionImpl m_Impl;

            /// <summary>
            /// Strings and byte arrays are excluded so they read as single values; DataTable and
            /// IListSource sources are accepted besides IEnumerable ones.
            /// </summary>
            public static bool IsSupportedAsCollection(Object obj)
            {
                // We CHOOSE NOT TO SUPPORT IEnumerable as a CHARACTER TRAVERSAL
                // IN THAT CASE it would go to Enumerable impl!!
                return  obj.IsValid() && !(obj.RawObject is string) && 
                        !(obj.RawObject is byte[]) &&
                        (obj.RawObject is IEnumerable ||
                    obj.RawObject is IListSource ||
                    obj.RawObject is DataTable || 
                    obj.RawObject is Newtonsoft.Json.Linq.JObject); // new Newtonsoft.Json.Linq.JProperty() implements IEnumerable - weird..
            }

            /// <summary>
            /// Dictionaries and JObjects are enumerable yet have named members; traversal treats
            /// them as single objects unless the leg carries a range.
            /// </summary>
            public static bool IsSupportedAsObject(Object obj)
            {
                // Dictionaries and JObject - the specific case of "IEnumerable implementations"
                return obj.Implementation == Object.ObjectImplementation.IDictionary ||
                    obj.Implementation == Object.ObjectImplementation.JObject;
            }
            /*
             * Contructors
             */
            public Collection(Object objContainer)
            {
                Init(objContainer);
            }


            public Collection(object collection)
            {
                Init(collection);
            }

            public Collection(Collection col)
            {
                Init(col);
            }

            private void Init(Collection col)
            {
                if (col == null) return;
                this.m_Impl = col.m_Impl;
            }

            /// <summary>
            /// A null or invalid Object leaves the collection empty; a Collection held inside an
            /// Object has its impl shared.
            /// </summary>
            private void Init(Object obj)
            {
                if (obj == null) return;
                if (!obj.Valid) return;
                // NOTE: Collection AccessObject may contain any underlying 
                // object - but we require an IEnumerable to conform 
                // to the common interface features..
                var rawObject = obj.RawObject;
                if(rawObject is Collection)
                {
                    Init(rawObject as Collection);
                    return;
                }
                Init(rawObject);
            }

            /// <summary>
            /// Dispatch order is Object, Collection, DataView, DataTable, PBagCollection, JArray,
            /// JObject, IListSource, other non-string IEnumerable, and finally any single value
            /// wrapped as a one-element array. Example: new Collection("abc") has one item, the
            /// string, not three characters.
            /// </summary>
            private void Init(object col)
            {
                if (col == null) return;
                if (col is Object)
                {
                    Init(col as Object);
                    return;
                }
                if (col is Collection)
                {
                    Init(col as Collection);
                    return;
                }
                IEnumerable target = null;
                if (col is DataView)
                {
                    m_Impl = new DataViewImpl(col as DataView);
                }
                else if (col is DataTable)
                {
                    if (col is IEnumerable)
                        target =  col as IEnumerable;
                    else
                        m_Impl = new DataTableImpl(col as DataTable);
                }
                else if (col is PBagCollection)
                {
                    // A PBagCollection goes through EnumerableImpl, which uses it as the items'
                    // metadata owner when it is an ITypedList.
                    target = col as IEnumerable;
                }
                else if (col is Newtonsoft.Json.Linq.JArray)
                {
                    m_Impl = new JArrayImpl(col as Newtonsoft.Json.Linq.JArray);
                }
                else if (col is Newtonsoft.Json.Linq.JObject)
                {
                    m_Impl = new JPropertyCollectionImpl(col as Newtonsoft.Json.Linq.JObject);
                }
                else if (col is IListSource)
                {
                    // An IListSource is read through the list returned by GetList.
                    target = (col as IListSource).GetList();
                }
                else if (col is IEnumerable && !(col is string))
                {
                    target = col as IEnumerable;
                }
                else
                {
                    target = new object[] { col };
                }

                // Every branch that sets target rather than m_Impl ends in EnumerableImpl.
                if (m_Impl == null && target != null)
                    m_Impl = new EnumerableImpl(target);
            }


            /// <summary>
            /// When the collection has no impl, Items is null and so is the returned enumerator.
            /// </summary>
            public IEnumerator<Object> GetEnumerator()
            {
                return this.Items?.GetEnumerator();
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return this.Items?.GetEnumerator();
            }

            /*
             * Public interface follows
             */
            public IList<Object> Items { get { return m_Impl?.__Items; } }

            /// <summary>
            /// Owner-less item metadata plus the abstract ObjectImpl properties.
            /// </summary>
            public IEnumerable<MetadataField> Metadata { get { return m_Impl?.__Metadata; } }

                        /*
             * Raw object
             */
            public object RawCollection { get { return m_Impl?.__Collection; } }

        }

        /// <summary>
        /// Walks a parsed dot path over Objects: TraverseForValue follows one branch to a single
        /// value, while TraverseForCollection fans out over every element a collection step
        /// selects.
        /// </summary>
        public class Traversal
        {
            public class Leg
            {
                /// <summary>
                /// Member name for this step; an empty name keeps the current Object, because
                /// Object.Get returns itself for it.
                /// </summary>
                public string Property { get; set; }
                /// <summary>
                /// Optional element selection for a step that resolves to a collection; when null,
                /// value traversal takes the first non-null element and collection traversal
                /// applies a default CollectionRange.
                /// </summary>
                public CollectionRange Range { get; set; }
            }

            public class Definition
            {
                /// <summary>
                /// Each dot-separated segment is trimmed and becomes one leg. When a segment ends
                /// in ']' and contains '[', the bracket text goes to CollectionRange.Parse, and if
                /// that gives a range the property is shortened with Mid to the part before the
                /// bracket; brackets that do not end the segment stay part of the name.
                /// </summary>
                public static DynamicBinding.Traversal.Definition Parse(string traversal)
                {
                    var lstdef = traversal.Split(".");
                    if (lstdef.IsNullOrEmpty())
                        return null;
                    var DEF = new Definition();
                    foreach (var sitm in lstdef)
                    {
                        var segment = sitm.Trim();
                        CollectionRange rng = null;
                        var rngopen = segment.IndexOf('[');
                        var rngclose = segment.IndexOf(']');
                        if (rngopen != -1 && rngclose == segment.Length - 1)
                        {
                            rng = CollectionRange.Parse(segment.Mid(rngopen + 1, rngclose - 1));
                        }
                        if (rng != null)
                            segment = segment.Mid(0, rngopen - 1);
                        Leg leg = new Leg() { Property = segment, Range = rng };
                        DEF.Legs.Add(leg);
                    }
                    return DEF;
                }

                /// <summary>
                /// Returns the legs from startIndex onward, sharing the same Leg instances, or null
                /// when startIndex is past the last leg; used to continue a path from each
                /// collection element.
                /// </summary>
                public DynamicBinding.Traversal.Definition SpawnLegs(int startIndex)
                {
                    if (startIndex > Legs.Count - 1) return null;
                    DynamicBinding.Traversal.Definition spawned = new DynamicBinding.Traversal.Definition();
                    for (int i = startIndex; i < Legs.Count; i++)
                    {
                        spawned.Legs.Add(Legs[i]);
                    }
                    return spawned;
                }

                public List<Leg> Legs { get; set; } = new List<Leg>();
            }


            private Definition m_Def;

            public Traversal(Definition def)
            {
                this.m_Def = def;
            }

            /// <summary>
            /// True when the path has exactly one leg, that is no dot.
            /// </summary>
            public bool DirectProperty { get { return m_Def?.Legs != null ? m_Def.Legs.Count == 1 : false; } }

            /// <summary>
            /// Negative or too-large indexes and a missing definition return null instead of
            /// throwing.
            /// </summary>
            public Leg this[int index] { get
                {
                    if (index < 0) return null;
                    if (m_Def == null) return null;
                    if (m_Def.Legs.IsNullOrEmpty()) return null;
                    if (index >= m_Def.Legs.Count) return null;
                    return m_Def.Legs[index];
                } }


            /*
             * Return a concrete value in the traversal graph
             */
            public object TraverseForValue(Object context)
            {
                // Example: for Customers.Orders.Total from an order row, Customers resolves to the
                // parent DataRow, Orders to a DataRow array whose first non-null row is taken, and
                // Total is read from that row and returned raw.
                if (context == null) return null;
                var current = context;

                for (int i = 0; i < m_Def.Legs.Count; i++)
                {
                    var leg = m_Def.Legs[i];
                    bool isLastLeg = i == m_Def.Legs.Count - 1;

                    // get the next leg
                    var obj = current.Get(leg.Property);

                    if (obj == null) return null; // we had better not try to find something that doesn't exist anyway

                    // check if we need to unbox a collection
                    bool resolvesToCollection = Collection.IsSupportedAsCollection(obj);
                    // Dictionaries and JObjects stay single objects unless this leg has a range,
                    // so a path can read their keys directly.
                    if (resolvesToCollection && Collection.IsSupportedAsObject(obj))
                        resolvesToCollection = leg.Range != null;

                    if (resolvesToCollection)
                    {
                        var col = new Collection(obj);
                        var lst = col.Items;
                        // With a range the first selected non-null item is used; without one, the
                        // first non-null element.
                        if (leg.Range != null)
                            obj = leg.Range.ExecuteEx(lst).Where(itm => itm != null && itm.Item != null).ToList().FirstOrDefault()?.Item;
                        else
                            obj = lst.Where(itm => itm != null).FirstOrDefault();
                    }
                    // An empty collection or an empty selection ends the walk with null.
                    if (obj == null) return null;

                    // Only the last leg returns a non-null result, unwrapped to the raw object.
                    if (isLastLeg)
                        return obj.RawObject;
                    current = obj;
                }

                // Reached only when the definition has no legs.
                return null;
            }


            /*
             * Return a collection of objects on which the traversal
             * resolved to object or collection
             */

            public IList<Object> TraverseForCollection(Object context)
            {
                var c = TraverseForCollectionEx(context);
                if (c == null) return null;
                return c.Select(ritem => ritem.Item).ToList();
            }

            /// <summary>
            /// Starts at sequence 0, so a path that never meets a collection yields one item with
            /// OriginalIndex 0.
            /// </summary>
            public IList<CollectionRange.RangeItem<Object>> TraverseForCollectionEx(Object context)
            {
                var collected = new List<CollectionRange.RangeItem<Object>>();
                _TraverseForCollection(context, 0, collected);
                return collected;
            }

            /// <summary>
            /// Per-element entry point for the fan-out, carrying the element's original index as
            /// the new context sequence.
            /// </summary>
            private IList<CollectionRange.RangeItem<Object>> _TraverseForCollectionEx(Object context, int contextSequence)
            {
                var collected = new List<CollectionRange.RangeItem<Object>>();
                _TraverseForCollection(context, contextSequence, collected);
                return collected;
            }

            /// <summary>
            /// Walks the legs like TraverseForValue but keeps every element a collection step
            /// selects: on the last leg they are added directly, otherwise the remaining legs run
            /// for each element through a spawned Traversal and those results are appended.
            /// </summary>
            private void _TraverseForCollection(Object context, int contextSequence, List<CollectionRange.RangeItem<Object>> lstToCollect)
            {
                if (context == null) return;

                var current = context;

                for (int i = 0; i < m_Def.Legs.Count; i++)
                {
                    var leg = m_Def.Legs[i];
                    bool isLastLeg = i == m_Def.Legs.Count - 1;

                    // get the next leg
                    var obj = current.Get(leg.Property);

                    // A missing member ends only this branch; results already collected by other
                    // branches stay in the list.
                    if (obj == null) return; // we had better not try to find something that doesn't exist anyway

                    // check if we need to unbox a collection
                    bool resolvesToCollection = Collection.IsSupportedAsCollection(obj);
                    if (resolvesToCollection && Collection.IsSupportedAsObject(obj))
                        resolvesToCollection = leg.Range != null;

                    if (resolvesToCollection)
                    {
                        var col = new Collection(obj);
                        var lst = col.Items;
                        // Without a range a default CollectionRange is applied, so every
                        // collection step selects through ExecuteEx; items that are null or wrap
                        // null are dropped.
                        var c = leg.Range ?? new CollectionRange();
                        var lstResult = c.ExecuteEx(lst).Where(item => item != null && item.Item != null).ToList();
                        if (isLastLeg)
                        {
                            lstToCollect.AddRange(lstResult);
                        }
                        else
                        {
                            var subT = new Traversal(m_Def.SpawnLegs(i + 1));
                            foreach (var item in lstResult)
                            {
                                // Each element's OriginalIndex becomes the sequence recorded for
                                // single values found beneath it. Example: Orders.Total over three
                                // orders gives three items with OriginalIndex 0, 1 and 2 when the
                                // range keeps all three.
                                var result = subT._TraverseForCollectionEx(item.Item, item.OriginalIndex);
                                lstToCollect.AddRange(result);
                            }
                        }
                    }
                    else
                    {
                        if (isLastLeg)
                        {
                            // A single value on the last leg takes the context sequence as its
                            // index rather than a position of its own.
                            lstToCollect.Add(new CollectionRange.RangeItem<Object>()
                            {
                                Item = obj,
                                OriginalIndex = contextSequence
                            });
                        }
                        else
                        {
                            // A step that is not a collection moves the walk on to the member's
                            // Object.
                            current = obj; // continue
                        }
                    }

                }
            }
        }
    }
}
