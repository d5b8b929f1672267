/*
 * Design-time type converters let the property grid edit NameValue-derived values such as
 * DataTableName and DataSetType as strings picked from a drop-down. The shared base builds values
 * from strings through each subclass's FromString and turns values back into their Name. It also
 * produces an InstanceDescriptor that calls the edited type's single-string constructor, so the
 * designer can serialize the value as code. The subclasses differ only in where their lists come
 * from: type discovery for data set types, and the edited DataSetDataSource's tables for table
 * names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Reflection;
using System.Data;
using System.ComponentModel.Design.Serialization;


namespace EVRIVIK.Web.DataSetDataSource
{
    /// <summary>
    /// The attached converter makes this value edited as a table name picked from the tables of the
    /// DataSetDataSource being edited.
    /// </summary>
    [Serializable]
    [TypeConverter(typeof(DataTableNameTypeConverter))]
    public class DataTableName : NameValue
    {
        public DataTableName(string tableName): base(tableName)
        {
        }
    }

    internal abstract class NameValueTypeConverter : TypeConverter
    {
        /// <summary>
        /// The type whose string constructor the InstanceDescriptor targets; each subclass
        /// constructor sets it once.
        /// </summary>
        private Type m_tpEdited;

        /// <summary>
        /// Builds the concrete NameValue for a string typed or picked in the designer; ConvertFrom
        /// calls it for every string input.
        /// </summary>
        protected abstract NameValue FromString(string strValue);

        protected NameValueTypeConverter(Type tpEditor)
        {
            m_tpEdited = tpEditor;
        }

        public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
        {
            return true;
        }

        /// <summary>
        /// Returning true makes the list exclusive, so the property grid offers a pick list rather
        /// than free text.
        /// </summary>
        public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
        {
            return true;
        }

        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            if(sourceType == typeof(string))
            {
                return true;
            }

            return base.CanConvertFrom(context, sourceType);
        }

        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            if(destinationType == typeof(string))
            {
                return true;
            }

            // InstanceDescriptor is accepted so designer serialization can emit constructor code
            // for the value.
            if(destinationType == typeof(InstanceDescriptor))
            {
                return true;
            }

            return base.CanConvertTo(context, destinationType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
        {
            string strValue = value as string;
            if(strValue != null)
            {
                return FromString(strValue);
            }

            return base.ConvertFrom(context, culture, value);
        }

        public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destType)
        {
            NameValue nv = value as NameValue;

            if(destType == typeof(InstanceDescriptor))
            {
                // A plain string value is accepted here too and is used directly as the name.
                string strName = (nv != null ? nv.Name : (string)value);

                // We use InstanceDescriptor to generate initialization code for when a design time control's property value 
                // is another control type (such as a DataGrid component)

                System.Reflection.ConstructorInfo ci = m_tpEdited.GetConstructor(new Type[] { typeof(System.String) });
                // Example: a DataTableName named Orders becomes a call to the
                // DataTableName(string) constructor with "Orders".
                return new InstanceDescriptor(ci, new object[] { strName });
            }

            if(destType == typeof(string))
            {
                if(value is string)
                {
                    return value;
                }

                if(nv != null)
                {
                    return nv.Name;
                }
            }

            // A string request for a value that is neither a string nor a NameValue falls through
            // to the base converter.
            return base.ConvertTo(context, culture, value, destType);
        }
    }


    internal class DataSetTypeTypeConverter : NameValueTypeConverter
    {
        public DataSetTypeTypeConverter(): base(typeof(DataSetType))
        {
        }

        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            if(context != null)
            {
                // Type discovery is a designer service, so without one in the context the list
                // comes back empty.
                System.ComponentModel.Design.ITypeDiscoveryService tds = (System.ComponentModel.Design.ITypeDiscoveryService)context.GetService(typeof(System.ComponentModel.Design.ITypeDiscoveryService));
                if(tds != null)
                {
                    // Util.GetTypes chooses the candidate types; only their full names go into the
                    // list.
                    List<Type> ld = Util.GetTypes(tds);

                    List<String> lst = new List<string>();
                    foreach(Type t in ld)
                    {
                        lst.Add(t.FullName);
                    }

                    return new StandardValuesCollection(lst.ToArray());
                }
            }


            return new StandardValuesCollection(new string[] { });
        }

        protected override NameValue FromString(string strValue)
        {
            return new DataSetType(strValue);
        }
    }


    internal class DataTableNameTypeConverter : NameValueTypeConverter
    {
        public DataTableNameTypeConverter(): base(typeof(DataTableName))
        {
        }

        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            if(context != null)
            {
                DataSetDataSource dds = context.Instance as DataSetDataSource;
                if(dds != null)
                {
                    List<String> lst = new List<string>();
                    // A single space is listed first, giving the designer a blank choice ahead of
                    // the table names.
                    lst.Add(" ");

                    // Table names are read live from the component being edited, so the list
                    // follows its current DataSet.
                    DataSet ds = dds.DataSet;
                    foreach(DataTable dt in ds.Tables)
                    {
                        lst.Add(dt.TableName);
                    }

                    return new StandardValuesCollection(lst.ToArray());
                }
            }

            return new StandardValuesCollection(new string[] { });
        }

        protected override NameValue FromString(string strValue)
        {
            return new DataTableName(strValue);
        }
    }

}
