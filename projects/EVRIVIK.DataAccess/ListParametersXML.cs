using EVRIVIK.Common;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;
using System.Xml;

namespace EVRIVIK.DataAccess
{
    /// <summary>
    /// Deals with List parameters stored as XML
    /// </summary>
    public static class ListParametersXML
    {
        #region Extendors

        /// <summary>
        /// Adds the with list XML.
        /// </summary>
        /// <param name="parameters">Extended collection.</param>
        /// <param name="paramName">Name of the param.</param>
        /// <param name="list">The list.</param>
        /// <param name="elementName">Name of the element for the list items, if applicable.</param>
        /// <param name="attributeName">Name of the attribute for the value items, if applicable.</param>
        /// <returns></returns>
        public static SqlParameter AddWithListXML(this SqlParameterCollection parameters, string paramName, List<int> list, string elementName, string attributeName)
        {
            SqlParameter param = CreateWithListXML(paramName, list, elementName, attributeName);
            return parameters.Add(param);
        }

        /// <summary>
        /// Adds the with list XML.
        /// </summary>
        /// <param name="parameters">Extended collection.</param>
        /// <param name="paramName">Name of the param.</param>
        /// <param name="list">The list.</param>
        /// <param name="elementName">Name of the element for the list items, if applicable.</param>
        /// <param name="attributeName">Name of the attribute for the value items, if applicable.</param>
        /// <returns></returns>
        public static SqlParameter AddWithListXML(this SqlParameterCollection parameters, string paramName, List<string> list, string elementName, string attributeName)
        {
            SqlParameter param = CreateWithListXML(paramName, list, elementName, attributeName);
            return parameters.Add(param);
        }

        /// <summary>
        /// Adds the with collection XML.
        /// </summary>
        /// <typeparam name="T">Type of the item in the list</typeparam>
        /// <param name="parameters">Extended collection.</param>
        /// <param name="paramName">Name of the param.</param>
        /// <param name="list">The list.</param>
        /// <param name="elementName">Name of the element for the list items, if applicable.</param>
        /// <param name="attributeName">Name of the attribute for the value items, if applicable.</param>
        /// <returns></returns>
        public static SqlParameter AddWithCollectionXML<T>(this SqlParameterCollection parameters, string paramName, List<T> list, string elementName = "", string attributeName = "")
        {
            SqlParameter param = CreateWithCollectionXML(paramName, list, elementName, attributeName);
            return parameters.Add(param);
        }

        /// <summary>
        /// True when the text can be used as an XML element name as it stands.
        /// </summary>
        internal static bool VerifyXmlName(this string name)
        {
            try { XmlConvert.VerifyName(name); return true; }
            catch { return false; }
        }

        #endregion
        #region List<int>

        /// <summary>
        /// Creates the with list XML.
        /// </summary>
        /// <param name="paramName">Name of the param.</param>
        /// <param name="list">The list.</param>
        /// <param name="elementName">Name of the element for the list items, if applicable.</param>
        /// <param name="attributeName">Name of the attribute for the value items, if applicable.</param>
        /// <returns></returns>
        public static SqlParameter CreateWithListXML(string paramName, List<int> list, string elementName, string attributeName)
        {
            return _CreateWithListXML(paramName, list, elementName, attributeName);
        }

        #endregion

        #region List<string>

        /// <summary>
        /// Creates the with list XML.
        /// </summary>
        /// <param name="paramName">Name of the param.</param>
        /// <param name="list">The list.</param>
        /// <param name="elementName">Name of the element for the list items, if applicable.</param>
        /// <param name="attributeName">Name of the attribute for the value items, if applicable.</param>
        /// <returns></returns>
        public static SqlParameter CreateWithListXML(string paramName, List<string> list, string elementName, string attributeName)
        {
            return _CreateWithListXML(paramName, list, elementName, attributeName);
        }

        #endregion

        #region List<T>
        /// <summary>
        /// Creates the with collection XML.
        /// </summary>
        /// <typeparam name="T">Type of the item in the list</typeparam>
        /// <param name="paramName">Name of the param.</param>
        /// <param name="list">The list.</param>
        /// <param name="elementName">Name of the element for the list items, if applicable.</param>
        /// <param name="attributeName">Name of the attribute for the value items, if applicable.</param>
        /// <returns></returns>
        public static SqlParameter CreateWithCollectionXML<T>(string paramName, List<T> list, string elementName = "", string attributeName = "")
        {
            return _CreateWithListXML(paramName, list, elementName, attributeName);
        }
        #endregion
        #region implementation
        /// <summary>
        /// Shared by every list overload: a null list becomes a SQL NULL parameter, while an empty
        /// list becomes an empty "&lt;list/&gt;" document, so the procedure can tell "no filter"
        /// apart from "filter with no values".
        /// </summary>
        private static SqlParameter _CreateWithListXML<T>(string paramName, List<T> list, string elementName, string attributeName)
        {
            XmlDocument xdoc = FromList(list, elementName, attributeName);

            var param = new SqlParameter(paramName, SqlDbType.Xml);

            // Only a null source list gives a null document here; every other input, including an
            // empty list, is sent as the XML text of the document.
            if (xdoc == null)
                param.Value = DBNull.Value;
            else
                param.Value = xdoc.OuterXml;

            return param;
        }

        /// <summary>
        /// Returns null only for a null list. Strings and value types go to the flat item/value
        /// form; any other type is written as one element per item with one attribute per public
        /// property.
        /// </summary>
        private static XmlDocument FromList<T>(List<T> list, string elementName, string attributeName)
        {
            if (list == null)
                return null;

            // The item type is read from the list's generic argument rather than from the items,
            // so it is known even for an empty list and a List<object> is treated as a class type.
            var itemType = list.GetType().GetGenericArguments()[0];

            XmlDocument xdoc = null;
            // String is checked on its own because it is a reference type but must be written as a
            // single value, not through its properties.
            if (itemType == typeof(String) || itemType.IsValueType)
            {
                xdoc = FromValueList(list, elementName, attributeName);
            }
            else
            {
                xdoc = new XmlDocument();
                xdoc.LoadXml("<list/>");

                PropertyInfo[] pis = itemType.GetProperties();
                foreach (var item in list)
                {
                    // With no element name given, the element takes the item type's name, e.g. a
                    // List<Order> yields <list><Order .../></list>.
                    var xel = xdoc.CreateElement(elementName.IsNotEmpty() ? elementName : itemType.Name);
                    foreach (var pi in pis)
                    {
                        // A null property value gives a null attribute value, which SetAttribute
                        // stores as an empty attribute rather than leaving it out.
                        string attrVal = pi.GetValue(item, null)?.ToString();
                        xel.SetAttribute(pi.Name, attrVal);
                        // AppendChild is called once per property, but the same element is being
                        // moved to the same parent, so each item still appears only once. An item
                        // type with no public properties adds no element at all.
                        xdoc.DocumentElement.AppendChild(xel);
                    }
                }
            }

            return xdoc;
        }

        /// <summary>
        /// Defaults are "item" and "value", so a list [3, 5] becomes &lt;list&gt;&lt;item
        /// value="3"/&gt;&lt;item value="5"/&gt;&lt;/list&gt;.
        /// </summary>
        private static XmlDocument FromValueList<T>(List<T> list, string elementName, string attributeName)
        {
            if (list == null)
                return null;

            if (elementName.IsNullOrEmpty())
                elementName = "item";
            if (attributeName.IsNullOrEmpty())
                attributeName = "value";

            var xdoc = new XmlDocument();
            xdoc.LoadXml("<list/>");

            foreach (var item in list)
            {
                var xel = xdoc.CreateElement(elementName);
                xel.SetAttribute(attributeName, item.ToSafeString());
                xdoc.DocumentElement.AppendChild(xel);
            }

            return xdoc;
        }
        #endregion

        #region DataTable and DataView

        /// <summary>
        /// Adds the with data table XML.
        /// </summary>
        /// <param name="parameters">Extended collection</param>
        /// <param name="paramName">Name of the param.</param>
        /// <param name="dt">The data table.</param>
        /// <returns></returns>
        public static SqlParameter AddWithDataTableXML(this SqlParameterCollection parameters, string paramName, DataTable dt)
        {
            SqlParameter param = CreateWithDataTableXML(paramName, dt);
            return parameters.Add(param);
        }

        /// <summary>
        /// Adds the with data view XML.
        /// </summary>
        /// <param name="parameters">Extended collection</param>
        /// <param name="paramName">Name of the param.</param>
        /// <param name="dv">The data view.</param>
        /// <returns></returns>
        public static SqlParameter AddWithDataViewXML(this SqlParameterCollection parameters, string paramName, DataView dv)
        {
            SqlParameter param = CreateWithDataViewXML(paramName, dv);
            return parameters.Add(param);
        }


        /// <summary>
        /// Creates the with data table XML.
        /// </summary>
        /// <param name="paramName">Name of the param.</param>
        /// <param name="dt">The data table.</param>
        /// <returns></returns>
        public static SqlParameter CreateWithDataTableXML(string paramName, DataTable dt)
        {
            XmlDocument xdoc = FromDataTable(dt);

            var param = new SqlParameter(paramName, SqlDbType.Xml);

            if (xdoc == null)
                param.Value = DBNull.Value;
            else
                param.Value = xdoc.OuterXml;

            return param;
        }

        /// <summary>
        /// Creates the with data view XML.
        /// </summary>
        /// <param name="paramName">Name of the param.</param>
        /// <param name="dv">The dv.</param>
        /// <returns></returns>
        public static SqlParameter CreateWithDataViewXML(string paramName, DataView dv)
        {
            XmlDocument xdoc = FromDataView(dv);

            var param = new SqlParameter(paramName, SqlDbType.Xml);

            if (xdoc == null)
                param.Value = DBNull.Value;
            else
                param.Value = xdoc.OuterXml;

            return param;
        }

        #endregion
        #region implementations

        /// <summary>
        /// The rows come from the table's DefaultView, so any RowFilter or Sort set on that view
        /// also limits and orders the rows that are sent.
        /// </summary>
        private static XmlDocument FromDataTable(DataTable dt)
        {
            if (dt == null)
                return null;

            return FromDataView(dt.DefaultView);
        }

        /// <summary>
        /// Builds one element per visible row under &lt;list&gt;. The element is named after the
        /// table, or "table" if that name is not a valid XML name.
        /// </summary>
        private static XmlDocument FromDataView(DataView dv)
        {
            if (dv == null)
                return null;

            string tableName = dv.Table.TableName;
            if (!tableName.VerifyXmlName())
                tableName = "table";

            // Column names that are not valid XML names are replaced by their 1-based position,
            // e.g. the third column "Unit Price" becomes "Column3". Add throws if two columns
            // share a name.
            var columnNameMap = new Dictionary<string, string>();
            for (int i = 0; i < dv.Table.Columns.Count; i++)
            {
                DataColumn dc = dv.Table.Columns[i];
                string colName = dc.ColumnName;
                if (!colName.VerifyXmlName())
                {
                    colName = String.Format("Column{0}", i + 1);
                }
                columnNameMap.Add(dc.ColumnName, colName);
            }

            var xdoc = new XmlDocument();
            xdoc.LoadXml("<list/>");
            foreach (DataRowView dr in dv)
            {
                var xel = xdoc.CreateElement(tableName);
                foreach (DataColumn dc in dv.Table.Columns)
                {
                    // Null cells are left out rather than written as empty attributes, so the
                    // receiving side can tell a null from an empty string.
                    if (!dr.Row.IsNull(dc))
                    {
                        string attrName = columnNameMap[dc.ColumnName];
                        xel.SetAttribute(attrName, dr[dc.ColumnName].ToString());
                    }
                }

                xdoc.DocumentElement.AppendChild(xel);
            }

            return xdoc;
        }
        #endregion
    }
}
