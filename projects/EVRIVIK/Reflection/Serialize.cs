using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Reflection;
using System.Xml;
using System.Data;
using System.Collections;

using EVRIVIK.Instrumentation;
using EVRIVIK.Configuration;
using EVRIVIK.Common;
using EVRIVIK.Containers;

namespace EVRIVIK.Reflection
{
    public static class Serialize
    {
        /// <summary>
        /// Convert from a Value Assistant to a value for the specified type
        /// </summary>
        /// <param name="tp"></param>
        /// <param name="va"></param>
        /// <returns></returns>
        public static object ValueFromValueAssistant(
            Type tp,
            ValueAssistant va)
        {
            if (tp.IsEnum)
                return va.ToEnum(tp);
            else
                return va.ToType(tp);
        }
        /// <summary>
        /// Convert from text to a value for the specified type
        /// </summary>
        /// <param name="tp"></param>
        /// <param name="text"></param>
        /// <returns></returns>
        public static object ValueFromText(
            Type tp,
            string text)
        {
            StringValue sv = text.AssistedStringValue();
            return ValueFromValueAssistant(tp, sv);
        }
        /// <summary>
        /// Given a type, coerce the given value to that type
        /// </summary>
        /// <param name="tpTarget"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        private static object HandleValueType(Type tpTarget, object value)
        {
            // A null value is passed through unchanged; setting it on a non-nullable value type
            // field or property will fail in SetValue, outside this conversion.
            if (value == null)
                return null;
            else if (tpTarget.IsInstanceOfType(value))
                return value;
            else if (tpTarget.IsEnum || tpTarget.IsValueType || tpTarget.IsPrimitive || tpTarget.Equals(typeof(string)))
            {
                ValueAssistant va = value.AssistedObjectValue();
                return ValueFromValueAssistant(tpTarget, va);
            }
            else
            {
                InvalidCastException e = new InvalidCastException("Cannot convert input value to a target type");
                InstrumentedException ee = new InstrumentedException(e.Message, e);
                ee.AddAdditionalDetailsEntry("Incoming value", value.ToString());
                ee.AddAdditionalDetailsEntry("Incoming type", value.GetType().FullName);
                ee.AddAdditionalDetailsEntry("Target type", tpTarget.FullName);

                throw ee;
            }
        }
        /// <summary>
        /// Set the specified property on the object.
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="strProperty"></param>
        /// <param name="value"></param>
        public static void SetPropertyValue(object obj, string strProperty, object value)
        {
            if (obj == null)
                return;

            Type tp = obj.GetType();
            PropertyInfo pi = tp.GetProperty(strProperty, BindingFlags.Public | BindingFlags.Instance);
            if (pi != null)
            {
                Type valueType = pi.PropertyType;
                try
                {
                    // Conversion errors are wrapped with the object, member and type details; a
                    // missing property is silently ignored instead.
                    value = HandleValueType(valueType, value);
                }
                catch (Exception e)
                {
                    InstrumentedException ee = new InstrumentedException("Cannot set property value", e);
                    ee.AddAdditionalDetailsEntry("Object type", obj.GetType().FullName);
                    ee.AddAdditionalDetailsEntry("Property", strProperty);
                    ee.AddAdditionalDetailsEntry("Property type", valueType.FullName);
                    // value is still the original incoming value here, because the assignment
                    // above did not complete.
                    ee.AddAdditionalDetailsEntry("Incoming value", value != null ? value.ToString() : "NULL");

                    throw ee;
                }

                pi.SetValue(obj, value, null);
            }
        }
        /// <summary>
        /// Set the specified field on the object.
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="strField"></param>
        /// <param name="value"></param>
        public static void SetFieldValue(object obj, string strField, object value)
        {
            if (obj == null)
                return;

            Type tp = obj.GetType();
            // Unlike SetPropertyValue, this also finds non-public fields.
            FieldInfo fi = tp.GetField(strField, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            if (fi != null)
            {
                Type valueType = fi.FieldType;
                try
                {
                    value = HandleValueType(valueType, value);
                }
                catch (Exception e)
                {
                    InstrumentedException ee = new InstrumentedException("Cannot set property value", e);
                    ee.AddAdditionalDetailsEntry("Object type", obj.GetType().FullName);
                    ee.AddAdditionalDetailsEntry("Field", strField);
                    ee.AddAdditionalDetailsEntry("Field type", valueType.FullName);
                    ee.AddAdditionalDetailsEntry("Incoming value", value != null ? value.ToString() : "NULL");

                    throw ee;
                }
                fi.SetValue(obj, value);
            }
        }
        /// <summary>
        /// Get the property or field value
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="mi"></param>
        /// <returns></returns>
        public static object GetObjectValue(object obj, MemberInfo mi)
        {
            if (obj == null)
                return null;

            PropertyInfo pi = mi as PropertyInfo;
            if (pi != null)
                return pi.GetValue(obj, null);

            FieldInfo fi = mi as FieldInfo;
            if (fi != null)
                return fi.GetValue(obj);

            return null;
        }
        /// <summary>
        /// Get the property or field value
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="accessor"></param>
        /// <returns></returns>
        public static object GetObjectValue(object obj, string accessor)
        {
            if (obj == null)
                return null;

            Type tp = obj.GetType();
            // Default binding finds only public members, and an ambiguous name throws from
            // GetProperty.
            PropertyInfo pi = tp.GetProperty(accessor);
            if (pi != null)
                return pi.GetValue(obj, null);

            FieldInfo fi = tp.GetField(accessor);
            if (fi != null)
                return fi.GetValue(obj);

            return null;
        }
        /// <summary>
        /// _From is a helper routine that converts a struct of ValueAssistant values to an object of boxed
        /// object values that can be used as input to one of the other type specific routines.
        /// </summary>
        /// <param name="src"></param>
        /// <returns></returns>
        private static Dictionary<string, object> _From(IDictionary<string, ValueAssistant> src)
        {
            Dictionary<string, object> dst = new Dictionary<string, object>();
            foreach (KeyValuePair<string, ValueAssistant> kvp in src)
            {
                // Each ValueAssistant is stored as is; HandleValueType or AssistedObjectValue
                // converts it later to the member's type.
                dst[kvp.Key] = kvp.Value;
            }
            return dst;
        }
        /// <summary>
        /// Convert from a list of name->object pairs, to a list of object that are suitable
        /// as function call parameters.
        /// </summary>
        /// <param name="mb"></param>
        /// <param name="mapParams"></param>
        /// <param name="useMissing">
        /// If this value is true, when the specification of a parameter is not provided, 
        /// Type.Missing is substituted where the parameter would have been.
        /// </param>
        /// <returns></returns>
        public static object[] MethodCallParameters(
            MethodBase mb,
            Dictionary<string, ValueAssistant> mapParams,
            bool useMissing = false)
        {
            return MethodCallParameters(mb, _From(mapParams), useMissing);
        }
        /// <summary>
        /// Convert from a list of name->object pairs, to a list of object that are suitable
        /// as function call parameters.
        /// </summary>
        /// <param name="mb"></param>
        /// <param name="mapParams"></param>
        /// <param name="useMissing">
        /// If this value is true, when the specification of a parameter is not provided, 
        /// Type.Missing is substituted where the parameter would have been.
        /// </param>
        /// <returns></returns>
        public static object[] MethodCallParameters(
            MethodBase mb,
            Dictionary<string, object> mapParams,
            bool useMissing = false)
        {
            ParameterInfo[] parms = mb.GetParameters();

            object[] ps = new object[parms.Length];

            for (int i = 0; i < ps.Length; i++)
            {
                string strPName = parms[i].Name;
                object entry = null;
                if (mapParams.TryGetValue(strPName, out entry))
                {
                    // Parameter names are matched with the dictionary's own key comparer,
                    // case-sensitive for a default Dictionary.
                    ps[i] = ValueFromValueAssistant(parms[i].ParameterType, entry.AssistedObjectValue());
                }
                else
                {
                    if (useMissing)
                        ps[i] = Type.Missing;
                    else
                        ps[i] = ValueFromValueAssistant(parms[i].ParameterType, new NullValue());
                }
            }

            return ps;
        }
        /// <summary>
        /// Convert from a URI of name=value pairs, to a list of object that are suitable
        /// as function call parameters.
        /// </summary>
        /// <param name="mb"></param>
        /// <param name="mapParams"></param>
        /// <param name="useMissing">
        /// If this value is true, when the specification of a parameter is not provided, 
        /// Type.Missing is substituted where the parameter would have been.
        /// </param>
        /// <returns></returns>
        public static object[] MethodCallParameters(
            MethodBase mb,
            NameValueCollection mapParams,
            bool useMissing = false)
        {
            // AllKeys is looked up with Array.IndexOf, which compares case-sensitively even though
            // the collection's indexer does not.
            string[] keys = mapParams.AllKeys;

            ParameterInfo[] parms = mb.GetParameters();

            object[] ps = new object[parms.Length];

            for (int i = 0; i < ps.Length; i++)
            {
                string strPName = parms[i].Name;
                // A parameter absent from the map still goes through ValueFromText with a null
                // string unless useMissing is set; only absent names get Type.Missing when it is.
                if (Array.IndexOf(keys, strPName) != -1 || !useMissing)
                {
                    string strValue = mapParams[strPName];
                    ps[i] = ValueFromText(parms[i].ParameterType, strValue);
                }
                else
                    ps[i] = Type.Missing;
            }

            return ps;
        }
        public static object Invoke(
            Type tp,
            object obj,
            string memberName,
            ListDictionary<string, ValueAssistant> parameters
            )
        {
            // With only an object the runtime type is used; with only a type just static methods
            // are searched.
            if (tp == null && obj != null) tp = obj.GetType();
            if (tp == null) throw new InvalidOperationException("Unknown type");

            parameters = parameters ?? new ListDictionary<string, ValueAssistant>();

            // First attempt a property/field get operation
            if (obj != null)
            {
                PropertyInfo pinfo = tp.GetProperty(memberName, BindingFlags.Public | BindingFlags.Instance);
                if (pinfo != null)
                {
                    return pinfo.GetValue(obj, null);
                }

                FieldInfo finfo = tp.GetField(memberName, BindingFlags.Public | BindingFlags.Instance);
                if (finfo != null)
                    return finfo.GetValue(obj);
            }

            // find a likely suspect
            List<MethodInfo> targets = new List<MethodInfo>();
            BindingFlags flags = BindingFlags.Public;
            // An instance call sees only instance methods and a static call only static ones,
            // never both.
            if (obj == null) flags |= BindingFlags.Static;
            else flags |= BindingFlags.Instance;

            foreach (MethodInfo mi in tp.GetMethods(flags))
            {
                if (mi.Name == memberName)
                    targets.Add(mi);
            }

            if (targets.IsNullOrEmpty())
                throw new InvalidOperationException("Unknown method or method is not public (instance or static)");

            MethodInfo target = null;

            if (targets.Count == 1)
                target = targets[0];
            else
            {
                // Not one specific match that we know of, what do we have?
                List<MethodInfo> stilltargets = new List<MethodInfo>();
                foreach (MethodInfo mi in targets)
                {
                    // Overloads with fewer parameters than supplied entries are dropped; if more
                    // than one overload still remains, the call is rejected as ambiguous rather
                    // than picking one.
                    if (mi.GetParameters().Length >= parameters.Count)
                        stilltargets.Add(mi);
                }

                targets = stilltargets;
                if (targets.Count == 1)
                    target = targets[0];
            }

            if (target == null)
                throw new InvalidOperationException("Ambiguous method call");

            ParameterInfo[] parms = target.GetParameters();

            // Mark an unconsumed copy of the parameters
            Dictionary<string, bool> unusedTargetParams = new Dictionary<string, bool>();
            foreach (ParameterInfo pi in parms)
            {
                unusedTargetParams.Add(pi.Name, false);
            }

            Dictionary<string, bool> unusedOriginalParams = new Dictionary<string, bool>();
            // Add throws on duplicate keys, so the incoming parameter list must not repeat a name.
            foreach (KeyValuePair<string, ValueAssistant> kvp in parameters)
            {
                unusedOriginalParams.Add(kvp.Key, false);
            }

            // Every slot starts as Type.Missing so that parameters matched neither by name nor by
            // position fall back to their declared defaults when invoked.
            object[] ps = new object[parms.Length];
            for (int i = 0; i < ps.Length; i++)
            {
                ps[i] = Type.Missing;
            }

            // First fill in all the names we definitely know
            for (int i = 0; i < ps.Length; i++)
            {
                string strPName = parms[i].Name;
                if (parameters.ContainsKey(strPName))
                {
                    ps[i] = ValueFromValueAssistant(parms[i].ParameterType, parameters[strPName]);
                    unusedTargetParams[strPName] = true;
                    unusedOriginalParams[strPName] = true;
                }
            }

            // Now pass by position for as many as possible
            for (int i = 0; i < ps.Length && i < parameters.Count; i++)
            {
                string paramName = parms[i].Name;

                // skip parameters we've already filled from above
                if (unusedTargetParams[paramName])
                    continue;

                // GetKeyAt(i) uses the same index as the target parameter, so an entry is only
                // bound positionally to the parameter at its own position.
                string origName = parameters.GetKeyAt(i);
                // skip elements coming in that we already used
                if (unusedOriginalParams[origName])
                    continue;

                ps[i] = ValueFromValueAssistant(parms[i].ParameterType, parameters.GetValueAt(i));
                unusedTargetParams[paramName] = true;
                unusedOriginalParams[origName] = true;
            }

            object retval = null;
            object filter = target.Invoke(obj, ps);

            // ReturnType is never null for a MethodInfo, so this always returns the invoke result;
            // a void method yields null from Invoke anyway.
            if (target.ReturnType != null)
                retval = filter;

            return retval;
        }
        /// <summary>
        /// Given a type derive are list of properties and fields that are considered to be serializable, i.e. they are
        /// either enums, value types, primitive values or strings
        /// </summary>
        /// <param name="tp"></param>
        /// <returns></returns>
        private static SerializationScope ScopeForSerialization(Type tp, bool forReading, bool publicOnly)
        {
            SerializationScope ss = new SerializationScope();

            BindingFlags fl = BindingFlags.Instance | BindingFlags.Public;
            if (!publicOnly)
                fl |= BindingFlags.NonPublic;

            // The same flags select properties and fields, so publicOnly=false also pulls in
            // private fields.
            PropertyInfo[] pi = tp.GetProperties(fl);
            foreach (PropertyInfo p in pi)
            {
                // Reading needs a getter and writing needs a setter, so read-only properties
                // appear in MapFromObject but are ignored when filling an object.
                if (forReading && !p.CanRead)
                    continue;
                if (!forReading && !p.CanWrite)
                    continue;

                // We want to capture everything that derives from ValueType or which 
                // is a string.
                Type t = p.PropertyType;
                // Only enums, value types and strings are in scope; reference-type members other
                // than string are never copied, mapped or written to XML.
                if (t.IsEnum || t.IsValueType || t.IsPrimitive || t.Equals(typeof(string)))
                {
                    ss.Properties.Add(p);
                }
            }

            // Fields named "_X" or "m_X" for an included property X are treated as its backing
            // store and skipped, so a value is not read or written twice under two names.
            List<string> backingFields = new List<string>();
            foreach (PropertyInfo p in ss.Properties)
            {
                backingFields.Add("_" + p.Name);
                backingFields.Add("m_" + p.Name);
            }

            FieldInfo[] fi = tp.GetFields(fl);
            foreach (FieldInfo f in fi)
            {
                if (f.Name.In(backingFields))
                    continue;

                // We want to capture everything that derives from ValueType or which 
                // is a string.
                Type t=f.FieldType;
                if (t.IsEnum || t.IsValueType || t.IsPrimitive || t.Equals(typeof(string)))
                {
                    ss.Fields.Add(f);
                }
            }

            return ss;
        }
        /// <summary>
        /// Initialize an object's properties and fields from an incoming namevalue collect (as would
        /// be found in a URI, or in Request.Form.AllKeys), ONLY PUBLIC
        /// </summary>
        /// <param name="objInstance"></param>
        /// <param name="mapParams"></param>
        public static void StructFromMap(object objInstance, NameValueCollection mapParams)
        {
            ObjectFromMap(objInstance, mapParams, true);
        }

        /// <summary>
        /// Initialize an object's properties and fields from an incoming namevalue collect (as would
        /// be found in a URI, or in Request.Form.AllKeys)
        /// </summary>
        /// <param name="objInstance"></param>
        /// <param name="mapParams"></param>
        public static void ObjectFromMap(object objInstance, NameValueCollection mapParams)
        {
            ObjectFromMap(objInstance, mapParams, false);
        }

        /// <summary>
        /// Initialize an object's properties and fields from an incoming namevalue collect (as would
        /// be found in a URI, or in Request.Form.AllKeys), optionally PUBLIC ONLY
        /// </summary>
        /// <param name="objInstance"></param>
        /// <param name="mapParams"></param>
        public static void ObjectFromMap(object objInstance, NameValueCollection mapParams, bool bPublicOnly)
        {
            if (objInstance == null)
                return;

            if (mapParams == null)
                return;

            Type tp = objInstance.GetType();

            // forReading=false limits the scope to writable properties.
            SerializationScope ss = ScopeForSerialization(tp, false, bPublicOnly);

            // Set from the incoming fields
            foreach (FieldInfo fi in ss.Fields)
            {
                // Missing keys give null and leave the member untouched; an empty string is still
                // converted.
                string param = mapParams[fi.Name];
                // Fields are set before properties, so a property setter that also writes a field
                // overrides the field value.
                if (param != null)
                {
                    object obj = ValueFromText(fi.FieldType, param);
                    fi.SetValue(objInstance, obj);
                }
            }

            // Set from the incoming properties
            foreach (PropertyInfo propi in ss.Properties)
            {
                string param = mapParams[propi.Name];
                if (param != null)
                {
                    object obj = ValueFromText(propi.PropertyType, param);
                    propi.SetValue(objInstance, obj, null);
                }
            }
        }

        /// <summary>
        /// Initialize an object's properties and fields from an incoming dictionary,
        /// including coercion of value types.
        /// </summary>
        /// <param name="objInstance"></param>
        /// <param name="mapInput"></param>
        public static void StructFromMap(object objInstance, Dictionary<string, ValueAssistant> mapInput)
        {
            ObjectFromMap(objInstance, _From(mapInput), true);
        }

        /// <summary>
        /// Initialize an object's properties and fields from an incoming dictionary,
        /// including coercion of value types.
        /// </summary>
        /// <param name="objInstance"></param>
        /// <param name="mapInput"></param>
        public static void ObjectFromMap(object objInstance, Dictionary<string, ValueAssistant> mapInput)
        {
            ObjectFromMap(objInstance, _From(mapInput), false);
        }

        /// <summary>
        /// Initialize an object's properties and fields from an incoming dictionary,
        /// including coercion of value types.
        /// </summary>
        /// <param name="objInstance"></param>
        /// <param name="mapInput"></param>
        public static void ObjectFromMap(object objInstance, Dictionary<string, ValueAssistant> mapInput, bool bPublicOnly)
        {
            ObjectFromMap(objInstance, _From(mapInput), bPublicOnly);
        }

        /// <summary>
        /// Initialize an object's properties and fields from an incoming dictionary,
        /// including coercion of value types.
        /// </summary>
        /// <param name="objInstance"></param>
        /// <param name="mapInput"></param>
        public static void StructFromMap(object objInstance, Dictionary<string, object> mapInput)
        {
            ObjectFromMap(objInstance, mapInput, true);
        }

        /// <summary>
        /// Initialize an object's properties and fields from an incoming dictionary,
        /// including coercion of value types.
        /// </summary>
        /// <param name="objInstance"></param>
        /// <param name="mapInput"></param>
        public static void ObjectFromMap(object objInstance, Dictionary<string, object> mapInput)
        {
            ObjectFromMap(objInstance, mapInput, false);
        }

        /// <summary>
        /// Initialize an object's properties and fields from an incoming dictionary,
        /// including coercion of value types.
        /// </summary>
        /// <param name="objInstance"></param>
        /// <param name="mapInput"></param>
        public static void ObjectFromMap(object objInstance, Dictionary<string, object> mapInput, bool bPublicOnly)
        {
            if (objInstance == null)
                return;

            if (mapInput == null)
                return;

            Type tp = objInstance.GetType();

            SerializationScope ss = ScopeForSerialization(tp, false, bPublicOnly);

            // Set from the incoming fields
            foreach (FieldInfo fi in ss.Fields)
            {
                object obj = null;
                mapInput.TryGetValue(fi.Name, out obj);
                // A null entry is treated like an absent one, so a map cannot clear a member to
                // null.
                if (obj != null)
                {
                    object o = HandleValueType(fi.FieldType, obj);
                    fi.SetValue(objInstance, o);
                }
            }

            // Set from the incoming properties
            foreach (PropertyInfo propi in ss.Properties)
            {
                object obj = null;
                mapInput.TryGetValue(propi.Name, out obj);
                if (obj != null)
                {
                    object o = HandleValueType(propi.PropertyType, obj);
                    propi.SetValue(objInstance, o, null);
                }
            }
        }

        /// <summary>
        /// Initialize an object's properties and fields from an incoming ValueCollectionAssistant, and a mapping
        /// of member names to collection keys
        /// </summary>
        /// <param name="objInstance"></param>
        /// <param name="vac"></param>
        /// <param name="mapProperty"></param>
        public static void StructFromMap(object objInstance, ValueCollectionAssistant vac, Dictionary<string, object> mapProperty)
        {
            ObjectFromMap(objInstance, vac, mapProperty, true);
        }

        /// <summary>
        /// Initialize an object's properties and fields from an incoming ValueCollectionAssistant, and a mapping
        /// of member names to collection keys
        /// </summary>
        /// <param name="objInstance"></param>
        /// <param name="vac"></param>
        /// <param name="mapProperty"></param>
        public static void ObjectFromMap(object objInstance, ValueCollectionAssistant vac, Dictionary<string, object> mapProperty)
        {
            ObjectFromMap(objInstance, vac, mapProperty, false);
        }

        /// <summary>
        /// Initialize an object's properties and fields from an incoming ValueCollectionAssistant, and a mapping
        /// of member names to collection keys
        /// </summary>
        /// <param name="objInstance"></param>
        /// <param name="vac"></param>
        /// <param name="mapProperty"></param>
        public static void ObjectFromMap(object objInstance, ValueCollectionAssistant vac, Dictionary<string, object> mapProperty, bool bPublicOnly)
        {
            Dictionary<string, object> mapStuff = new Dictionary<string, object>();
            foreach (KeyValuePair<string, object> kvp in mapProperty)
            {
                // Add throws on duplicate member names; mapProperty values are keys into the
                // collection, not values.
                mapStuff.Add(kvp.Key, vac[kvp.Value]);
            }
            ObjectFromMap(objInstance, mapStuff, bPublicOnly);
        }

        /// <summary>
        /// Build a dictionary of name->object pairs from an object instance, ONLY PUBLIC
        /// </summary>
        /// <param name="objInstance"></param>
        /// <returns></returns>
        public static Dictionary<string, object> MapFromStruct(object objInstance)
        {
            return MapFromObject(objInstance, true);
        }

        /// <summary>
        /// Build a dictionary of name->object pairs from an object instance
        /// </summary>
        /// <param name="objInstance"></param>
        /// <returns></returns>
        public static Dictionary<string, object> MapFromObject(object objInstance)
        {
            return MapFromObject(objInstance, false);
        }

        /// <summary>
        /// Build a dictionary of name->object pairs from an object instance
        /// </summary>
        /// <param name="objInstance"></param>
        /// <returns></returns>
        public static Dictionary<string, object> MapFromObject(object objInstance, bool bPublicOnly)
        {
            if (objInstance == null)
                return null;

            Type tp = objInstance.GetType();

            // forReading=true includes read-only properties but excludes write-only ones.
            SerializationScope ss = ScopeForSerialization(tp, true, bPublicOnly);

            Dictionary<string, object> mapInput = new Dictionary<string, object>();

            foreach (FieldInfo fi in ss.Fields)
            {
                // Properties are written after fields, so a property whose name matches a field
                // replaces that entry.
                mapInput[fi.Name] = fi.GetValue(objInstance);
            }
            foreach (PropertyInfo propi in ss.Properties)
            {
                mapInput[propi.Name] = propi.GetValue(objInstance, null);
            }

            return mapInput;
        }
        /// <summary>
        /// Initialize all the properties and fields of one struct with those of another, ONLY PUBLIC.
        /// </summary>
        /// <param name="objTo"></param>
        /// <param name="objFrom"></param>
        public static void StructToStruct(object objTo, object objFrom)
        {
            // Only members that are readable on the source and writable on the target by the same
            // name are copied; types may differ if the value converts.
            Dictionary<string, object> mapStuff = MapFromStruct(objFrom);
            StructFromMap(objTo, mapStuff);
        }
        /// <summary>
        /// Initialize all the properties and fields of one object with those of another
        /// </summary>
        /// <param name="objTo"></param>
        /// <param name="objFrom"></param>
        public static void ObjectToObject(object objTo, object objFrom)
        {
            Dictionary<string, object> mapStuff = MapFromObject(objFrom);
            ObjectFromMap(objTo, mapStuff);
        }

        public enum XmlSerializationStyle
        {
            Attribute,
            ChildElement
        }

        #region -- XmlFromStruct --
        /// <summary>
        /// Build an XML document holding a list of structs
        /// </summary>
        /// <param name="items"></param>
        /// <param name="style"></param>
        /// <param name="bPublicOnly"></param>
        /// <returns></returns>
        public static XmlDocument XmlFromList(
            IEnumerable items,
            XmlSerializationStyle style = XmlSerializationStyle.Attribute,
            bool bPublicOnly = true)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<list />");

            foreach (object o in items)
            {
                XmlFromObject(o, doc.DocumentElement, style, bPublicOnly);
            }

            return doc;
        }
        /// <summary>
        /// Build an XML representation of an list of structs
        /// </summary>
        /// <param name="items"></param>
        /// <param name="style"></param>
        /// <param name="bPublicOnly"></param>
        /// <returns></returns>
        public static string XmlFromList(
            IEnumerable items,
            XmlSerializationStyle style,
            bool bPublicOnly,
            bool indented)
        {
            XmlDocument doc = XmlFromList(items, style, bPublicOnly);

            if (indented)
                return doc.IndentedOuterXml();
            else
                return doc.OuterXml;
        }
        /// <summary>
        /// Build an XML representation of an object instance
        /// </summary>
        /// <param name="objInstance"></param>
        /// <returns></returns>
        public static string XmlFromObject(
            object objInstance,
            XmlSerializationStyle style, 
            bool bPublicOnly,
            bool indented)
        {
            XmlDocument doc = XmlFromObject(objInstance, style, bPublicOnly);

            if (indented)
                return doc.IndentedOuterXml();
            else
                return doc.OuterXml;
        }
        /// <summary>
        /// Build an XML document from all the public properties and fields of an instance.
        /// </summary>
        /// <param name="objInstance"></param>
        /// <param name="style"></param>
        public static XmlDocument XmlFromStruct(
            object objInstance,
            XmlSerializationStyle style = XmlSerializationStyle.Attribute)
        {
            return XmlFromObject(objInstance, style, true);
        }
        /// <summary>
        /// Build an XML document from all the properties and fields of an instance.
        /// </summary>
        /// <param name="objInstance"></param>
        /// <param name="style"></param>
        public static XmlDocument XmlFromObject(
            object objInstance,
            XmlSerializationStyle style = XmlSerializationStyle.Attribute)
        {
            return XmlFromObject(objInstance, style, false);
        }
        /// <summary>
        /// Build an XML representation of an object instance
        /// </summary>
        /// <param name="objInstance"></param>
        /// <returns></returns>
        public static XmlDocument XmlFromObject(
            object objInstance,
            XmlSerializationStyle style, 
            bool bPublicOnly)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<object />");

            XmlFromObject(objInstance, doc.DocumentElement, style, bPublicOnly);

            return doc;
        }
        /// <summary>
        /// Add all the properties and fields of an instance as XML to the
        /// referenced parent element.
        /// </summary>
        /// <param name="objInstance"></param>
        /// <param name="eltParent"></param>
        public static XmlElement XmlFromStruct(
            object objInstance,
            XmlElement eltParent,
            XmlSerializationStyle style = XmlSerializationStyle.Attribute)
        {
            return XmlFromObject(objInstance, eltParent, style, true);
        }
        /// <summary>
        /// Add all the properties and fields of an instance as XML to the
        /// referenced parent element.
        /// </summary>
        /// <param name="objInstance"></param>
        /// <param name="eltParent"></param>
        public static XmlElement XmlFromObject(
            object objInstance,
            XmlElement eltParent,
            XmlSerializationStyle style = XmlSerializationStyle.Attribute)
        {
            return XmlFromObject(objInstance, eltParent, style, false);
        }
        /// <summary>
        /// Add all the properties and fields of an instance as XML to the
        /// referenced parent element.
        /// </summary>
        /// <param name="objInstance"></param>
        /// <param name="eltParent"></param>
        public static XmlElement XmlFromObject(
            object objInstance,
            XmlElement eltParent,
            XmlSerializationStyle style,
            bool bPublicOnly)
        {
            // The element is named after the runtime type's short name, so generic or nested type
            // names may not form valid XML names.
            string strName = objInstance.GetType().Name;

            XmlElement eltObject = eltParent.OwnerDocument.CreateElement(strName);
            eltParent.AppendChild(eltObject);

            Dictionary<string, object> mapProperty = MapFromObject(objInstance, bPublicOnly);
            foreach (KeyValuePair<string, object> kvp in mapProperty)
            {
                // Null members are omitted, so reading the XML back leaves those members unchanged
                // rather than null.
                if (kvp.Value == null)
                    continue;

                if (style == XmlSerializationStyle.Attribute)
                {
                    // Values are written with ToString, which uses the current culture for numbers
                    // and dates; reading back must parse them the same way.
                    eltObject.SetAttribute(kvp.Key, kvp.Value.ToString());
                }
                else
                {
                    XmlElement eltProperty = eltObject.OwnerDocument.CreateElement(kvp.Key);
                    eltProperty.InnerText = kvp.Value.ToString();
                    eltObject.AppendChild(eltProperty);
                }
            }

            return eltObject;
        }
        #endregion

        #region -- XmlToStruct --
        /// <summary>
        /// Initialize an object instance from an incoming XML string, defaulting the document element as the root for
        /// properties/fields
        /// </summary>
        /// <param name="objInstance"></param>
        /// <param name="xml"></param>
        /// <param name="style"></param>
        public static void StructFromXml(object objInstance, string xml, XmlSerializationStyle style = XmlSerializationStyle.Attribute)
        {
            ObjectFromXml(objInstance, xml, style, true);
        }
        /// <summary>
        /// Initialize an object instance from an incoming XML string, defaulting the document element as the root for
        /// properties/fields
        /// </summary>
        /// <param name="objInstance"></param>
        /// <param name="xml"></param>
        /// <param name="style"></param>
        public static void ObjectFromXml(object objInstance, string xml, XmlSerializationStyle style = XmlSerializationStyle.Attribute)
        {
            // This overload passes bPublicOnly=true, so it behaves like StructFromXml despite its
            // name.
            ObjectFromXml(objInstance, xml, style, true);
        }
        /// <summary>
        /// Initialize an object instance from an incoming XML string, defaulting the document element as the root for
        /// properties/fields
        /// </summary>
        /// <param name="objInstance"></param>
        /// <param name="xml"></param>
        /// <param name="style"></param>
        public static void ObjectFromXml(object objInstance, string xml, XmlSerializationStyle style, bool bPublicOnly)
        {
            XmlDocument doc = new XmlDocument();
            // No resolver is set, so external entities and DTDs referenced by the input are not
            // fetched.
            doc.XmlResolver = null;
            doc.LoadXml(xml);

            ObjectFromXml(objInstance, doc, style, bPublicOnly);
        }
        /// <summary>
        /// Initialize an object instance from an incoming XML document, defaulting the document element as the root for
        /// properties/fields
        /// </summary>
        /// <param name="objInstance"></param>
        /// <param name="xml"></param>
        /// <param name="style"></param>
        public static void StructFromXml(object objInstance, XmlDocument xml, XmlSerializationStyle style = XmlSerializationStyle.Attribute)
        {
            ObjectFromXml(objInstance, xml, style, true);
        }
        /// <summary>
        /// Initialize an object instance from an incoming XML document, defaulting the document element as the root for
        /// properties/fields
        /// </summary>
        /// <param name="objInstance"></param>
        /// <param name="xml"></param>
        /// <param name="style"></param>
        public static void ObjectFromXml(object objInstance, XmlDocument xml, XmlSerializationStyle style = XmlSerializationStyle.Attribute)
        {
            ObjectFromXml(objInstance, xml, style, false);
        }
        /// <summary>
        /// Initialize an object instance from an incoming XML document, defaulting the document element as the root for
        /// properties/fields
        /// </summary>
        /// <param name="objInstance"></param>
        /// <param name="xml"></param>
        /// <param name="style"></param>
        public static void ObjectFromXml(object objInstance, XmlDocument xml, XmlSerializationStyle style, bool bPublicOnly)
        {
            string strObj = objInstance.GetType().Name;

            XmlElement elt = null;
            // The document element is used if it is named after the type; otherwise the first
            // descendant with that name anywhere in the document, and nothing is set if none
            // exists.
            if (xml.DocumentElement.LocalName == strObj)
            {
                elt = xml.DocumentElement;
            }
            else
            {
                // The type name goes straight into the XPath, so it must be a valid XML name.
                string strXPath = String.Format("//{0}", strObj);
                elt = xml.SelectSingleNode(strXPath) as XmlElement;
                if (elt == null)
                    return;
            }

            ObjectFromXml(objInstance, elt, style, bPublicOnly);
        }
        /// <summary>
        /// Initialize an object from an XML representation of that object
        /// </summary>
        /// <param name="objInstance"></param>
        /// <param name="elt"></param>
        /// <param name="style"></param>
        public static void StructFromXml(object objInstance, XmlElement elt, XmlSerializationStyle style = XmlSerializationStyle.Attribute)
        {
            ObjectFromXml(objInstance, elt, style, true);
        }
        /// <summary>
        /// Initialize an object from an XML representation of that object
        /// </summary>
        /// <param name="objInstance"></param>
        /// <param name="elt"></param>
        /// <param name="style"></param>
        public static void ObjectFromXml(object objInstance, XmlElement elt, XmlSerializationStyle style = XmlSerializationStyle.Attribute)
        {
            ObjectFromXml(objInstance, elt, style, false);
        }
        /// <summary>
        /// Initialize an object from an XML representation of that object
        /// </summary>
        /// <param name="objInstance"></param>
        /// <param name="elt"></param>
        /// <param name="style"></param>
        public static void ObjectFromXml(object objInstance, XmlElement elt, XmlSerializationStyle style, bool bPublicOnly)
        {
            NameValueCollection nvc = new NameValueCollection();

            if (style == XmlSerializationStyle.Attribute)
            {
                foreach (XmlAttribute attr in elt.Attributes)
                {
                    // Attributes are keyed by qualified name, so prefixed attributes will not
                    // match member names.
                    nvc[attr.Name] = attr.Value;
                }
            }
            else
            {
                XmlNodeList nl = elt.SelectNodes("./*");
                // Only direct child elements are read; a repeated child name keeps the last value.
                foreach (XmlElement e in nl)
                {
                    nvc[e.LocalName] = e.InnerText;
                }
            }

            ObjectFromMap(objInstance, nvc, bPublicOnly);
        }

        /// <summary>
        /// Create an object instance from an incoming XML string, defaulting the document element as the root for
        /// properties/fields
        /// </summary>
        /// <param name="tpObject"></param>
        /// <param name="xml"></param>
        /// <param name="style"></param>
        public static object StructFromXml(Type tpObject, string xml, XmlSerializationStyle style = XmlSerializationStyle.Attribute)
        {
            return ObjectFromXml(tpObject, xml, style, true);
        }
        /// <summary>
        /// Create an object instance from an incoming XML string, defaulting the document element as the root for
        /// properties/fields
        /// </summary>
        /// <param name="tpObject"></param>
        /// <param name="xml"></param>
        /// <param name="style"></param>
        public static object ObjectFromXml(Type tpObject, string xml, XmlSerializationStyle style = XmlSerializationStyle.Attribute)
        {
            // This overload also passes bPublicOnly=true, unlike its XmlDocument counterpart.
            return ObjectFromXml(tpObject, xml, style, true);
        }
        /// <summary>
        /// Create an object instance from an incoming XML string, defaulting the document element as the root for
        /// properties/fields
        /// </summary>
        /// <param name="tpObject"></param>
        /// <param name="xml"></param>
        /// <param name="style"></param>
        public static object ObjectFromXml(Type tpObject, string xml, XmlSerializationStyle style, bool bPublicOnly)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(xml);

            return ObjectFromXml(tpObject, doc, style, bPublicOnly);
        }
        /// <summary>
        /// Create an object instance from an incoming XML document, defaulting the document element as the root for
        /// properties/fields
        /// </summary>
        /// <param name="tpObject"></param>
        /// <param name="xml"></param>
        /// <param name="style"></param>
        public static object StructFromXml(Type tpObject, XmlDocument xml, XmlSerializationStyle style = XmlSerializationStyle.Attribute)
        {
            return ObjectFromXml(tpObject, xml, style, true);
        }
        /// <summary>
        /// Create an object instance from an incoming XML document, defaulting the document element as the root for
        /// properties/fields
        /// </summary>
        /// <param name="tpObject"></param>
        /// <param name="xml"></param>
        /// <param name="style"></param>
        public static object ObjectFromXml(Type tpObject, XmlDocument xml, XmlSerializationStyle style = XmlSerializationStyle.Attribute)
        {
            return ObjectFromXml(tpObject, xml, style, false);
        }
        /// <summary>
        /// Create an object instance from an incoming XML document, defaulting the document element as the root for
        /// properties/fields
        /// </summary>
        /// <param name="tpObject"></param>
        /// <param name="xml"></param>
        /// <param name="style"></param>
        public static object ObjectFromXml(Type tpObject, XmlDocument xml, XmlSerializationStyle style, bool bPublicOnly)
        {
            string strObj = tpObject.Name;

            XmlElement elt = null;
            if (xml.DocumentElement.LocalName == strObj)
            {
                elt = xml.DocumentElement;
            }
            else
            {
                string strXPath = String.Format("//{0}", strObj);
                elt = xml.SelectSingleNode(strXPath) as XmlElement;
                // Returns null when no matching element exists; the generic wrapper then casts
                // null, which throws for value-type T.
                if (elt == null)
                    return null;
            }

            // Requires a public parameterless constructor, or a value type.
            object objInstance = Activator.CreateInstance(tpObject);
            ObjectFromXml(objInstance, elt, style, bPublicOnly);
            return objInstance;
        }
        /// <summary>
        /// Create an object instance from an incoming XML string, defaulting the document element as the root for
        /// properties/fields
        /// </summary>
        /// <param name="xml"></param>
        /// <param name="style"></param>
        public static T StructFromXml<T>(string xml, XmlSerializationStyle style = XmlSerializationStyle.Attribute)
        {
            return ObjectFromXml<T>(xml, style, true);
        }
        /// <summary>
        /// Create an object instance from an incoming XML string, defaulting the document element as the root for
        /// properties/fields
        /// </summary>
        /// <param name="xml"></param>
        /// <param name="style"></param>
        public static T ObjectFromXml<T>(string xml, XmlSerializationStyle style = XmlSerializationStyle.Attribute)
        {
            // Passes bPublicOnly=true, unlike the XmlDocument overload which passes false.
            return ObjectFromXml<T>(xml, style, true);
        }
        /// <summary>
        /// Create an object instance from an incoming XML string, defaulting the document element as the root for
        /// properties/fields
        /// </summary>
        /// <param name="xml"></param>
        /// <param name="style"></param>
        public static T ObjectFromXml<T>(string xml, XmlSerializationStyle style, bool bPublicOnly)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(xml);

            return ObjectFromXml<T>(doc, style, bPublicOnly);
        }
        /// <summary>
        /// Create an object instance from an incoming XML document, defaulting the document element as the root for
        /// properties/fields
        /// </summary>
        /// <param name="xml"></param>
        /// <param name="style"></param>
        public static T StructFromXml<T>(XmlDocument xml, XmlSerializationStyle style = XmlSerializationStyle.Attribute)
        {
            return ObjectFromXml<T>(xml, style, true);
        }

        /// <summary>
        /// Create an object instance from an incoming XML document, defaulting the document element as the root for
        /// properties/fields
        /// </summary>
        /// <param name="xml"></param>
        /// <param name="style"></param>
        public static T ObjectFromXml<T>(XmlDocument xml, XmlSerializationStyle style = XmlSerializationStyle.Attribute)
        {
            return ObjectFromXml<T>(xml, style, false);
        }

        /// <summary>
        /// Create an object instance from an incoming XML document, defaulting the document element as the root for
        /// properties/fields
        /// </summary>
        /// <param name="xml"></param>
        /// <param name="style"></param>
        public static T ObjectFromXml<T>(XmlDocument xml, XmlSerializationStyle style, bool bPublicOnly)
        {
            return (T)ObjectFromXml(typeof(T), xml, style, bPublicOnly);
        }
        #endregion
        /// <summary>
        /// Load an object from a section in an inifile reference
        /// </summary>
        /// <param name="objInstance"></param>
        /// <param name="cfg"></param>
        public static void ObjectFromSection(object objInstance, IniFile.Section cfg)
        {
            ObjectFromMap(objInstance, cfg.PropertyBag);
        }
        /// <summary>
        /// Load an object from a configuration node
        /// </summary>
        /// <param name="objInstance"></param>
        /// <param name="cfg"></param>
        public static void ObjectFromNode(object objInstance, ConfigurationNode cfg, bool bFlatOnly)
        {
            // Flat values are set first so nested groups and lists below can overwrite any
            // same-named member.
            ObjectFromMap(objInstance, cfg.PropertyBag);

            // Handle ConfigurationNode members
            if (!bFlatOnly)
            {
                ObjectReferenceMembers(objInstance, cfg);
                ArrayMembers(objInstance, cfg);
            }
        }
        private static void ObjectReferenceMembers(object objInstance, ConfigurationNode cfg)
        {
            Type tp = objInstance.GetType();
            // Only public fields are considered; properties are not filled from groups.
            FieldInfo[] fields = tp.GetFields();
            foreach (FieldInfo fi in fields)
            {
                if (fi.IsStatic)
                    continue;

                Type ft = fi.FieldType;
                // Strings and arrays are classes too, so a group named like such a field is walked
                // as well.
                if (ft.IsClass)
                {
                    if (!cfg.GroupExists(fi.Name))
                        continue;

                    ConfigurationNode cfgSub = cfg.GetGroup(fi.Name);

                    object obj = fi.GetValue(objInstance);
                    if (obj != null)
                    {
                        // An existing instance is filled in place and kept; a new one is only
                        // built when the field is null.
                        ObjectFromNode(obj, cfgSub, false);
                    }
                    else
                    {
                        obj = ObjectReference(ft, cfgSub);
                    }
                    if (obj != null)
                    {
                        fi.SetValue(objInstance, obj);
                    }
                }
            }
        }
        private static void ArrayMembers(object objInstance, ConfigurationNode cfg)
        {
            Type tp = objInstance.GetType();
            FieldInfo[] fields = tp.GetFields();
            foreach (FieldInfo fi in fields)
            {
                if (fi.IsStatic)
                    continue;

                Type ft = fi.FieldType;
                if (ft.IsArray)
                {
                    if (!cfg.ListExists(fi.Name))
                        continue;

                    Array newArray = null;
                    Type tpElementType = ft.GetElementType();
                    // Element types that are neither classes nor primitives, such as enums or
                    // decimal, get a null array assigned.
                    if (tpElementType.IsClass && tpElementType != typeof(string))
                    {
                        ConfigurationNode[] cfgList = cfg.GetList(fi.Name, tpElementType.Name);
                        newArray = Array.CreateInstance(tpElementType, cfgList.Length);

                        for (int i = 0; i < cfgList.Length; i++)
                        {
                            newArray.SetValue(ObjectReference(tpElementType, cfgList[i]), i);
                        }
                    }
                    else if (tpElementType.IsPrimitive || tpElementType == typeof(string))
                    {
                        StringValue[] cfgList = cfg.GetList(fi.Name);
                        newArray = Array.CreateInstance(tpElementType, cfgList.Length);

                        for (int i = 0; i < cfgList.Length; i++)
                        {
                            // Each entry is cast through ValueAssistant to string before being
                            // converted to the element type.
                            newArray.SetValue(ValueFromText(tpElementType, (string)(ValueAssistant)cfgList[i]), i);
                        }
                    }
                    fi.SetValue(objInstance, newArray);
                }
            }
        }
        private static object ObjectReference(Type tpReference, ConfigurationNode cfgObj)
        {
            object obj;
            try
            {
                // Only a public parameterless constructor is accepted; without one the member
                // stays unset.
                ConstructorInfo ci = tpReference.GetConstructor(new Type[] { });
                if (ci == null)
                    return null;

                obj = ci.Invoke(new object[] { });
                ObjectFromNode(obj, cfgObj, false);
                return obj;
            }
            catch { }

            return null;
        }
        /// <summary>
        /// Internal class that is list of properties and fields that we can write/read.
        /// The needed criteria to be on that basis is evaluated externally.
        /// </summary>
        class SerializationScope
        {
            public List<FieldInfo> Fields = new List<FieldInfo>();
            public List<PropertyInfo> Properties = new List<PropertyInfo>();
        }
    }

}
