using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using EVRIVIK.Common;
using EVRIVIK.Reflection;
using System;
using System.Collections.Generic;


namespace EVRIVIK.IO {

    public static class JSONExtenders {
        public static T DeepClone<T>(this T source) {
            return JSON.Clone(source);
        }
    }

    /// <summary>
    /// Keeps the JValue so its token type can override the type inferred from the raw value.
    /// </summary>
    public class AssistedJValue : ObjectValue {

        private JValue m_JV;

        public static AssistedJValue Get(JValue jv) {
            return new AssistedJValue(jv);
        }

        public AssistedJValue(JValue jv) : base(jv?.Value) {
            this.m_JV = jv;
        }

        protected override void PostResolve() {
            base.PostResolve();

            var tp = JValueAssistant.NodeType(this.m_JV);

            // Keeps the base type when the node type is missing or plain object.
            if (tp != null && false == tp.Equals(typeof(object))) {
                SetType(tp);
            }
        }


    }

    public static class JValueAssistant {

        public static ValueAssistant AssistedValue(this JValue jv) {
            return AssistedJValue.Get(jv);
        }

        /// <summary>
        /// Integer maps to Int32 even for larger values, and any unlisted token type, including
        /// Null, maps to String.
        /// </summary>
        public static Type NodeType(JValue jv) {
            var criterias = new Dictionary<JTokenType, Type>();

            criterias.Add(JTokenType.Guid, typeof(Guid));
            criterias.Add(JTokenType.Boolean, typeof(Boolean));
            criterias.Add(JTokenType.Bytes, typeof(byte[]));
            criterias.Add(JTokenType.Date, typeof(DateTime));
            criterias.Add(JTokenType.TimeSpan, typeof(TimeSpan));
            criterias.Add(JTokenType.Integer, typeof(Int32));
            criterias.Add(JTokenType.Float, typeof(Double));

            var mtyp = (Type)null;

            criterias.TryGetValue(jv.Type, out mtyp);


            if (mtyp == null) {
                mtyp = typeof(String);
            }

            return mtyp;
        }
    }

    /// <summary>
    /// Using in conjunction with Newtonsoft JSON, will allow converting a 
    /// lone value in JSON into a List of those values.
    /// 
    /// This is useful when importing JSON that contained a collection of 
    /// 1 thing, that, in XML, would be serialized as a single node. 
    /// 
    /// In XML: 
    /// -------------------
    /// <elementName>Hello World</elementName>
    /// 
    /// In JSON:
    /// --------------------
    /// "elementName":"Hello World" -- can break when system expects "elementName":[ "Hello World" ]
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class SingleValueToListConverter<T> : JsonConverter {
        public override bool CanConvert(Type objectType) {
            throw new NotImplementedException();
        }

        public override bool CanWrite => false;

        public override bool CanRead => true;

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) {
            throw new NotImplementedException();
        }

        /// <summary>
        /// One object or lone primitive value becomes a one-item list and an array reads as a list;
        /// any other token gives null.
        /// </summary>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) {

            if (reader.TokenType == JsonToken.StartObject) {
                return new List<T> {
                    serializer.Deserialize<T>(reader)
                };
            } else if (reader.TokenType == JsonToken.StartArray) {
                return serializer.Deserialize<List<T>>(reader);
            } else if (reader.TokenType == JsonToken.String || reader.TokenType == JsonToken.Integer
                || reader.TokenType == JsonToken.Float || reader.TokenType == JsonToken.Boolean
                || reader.TokenType == JsonToken.Date) {
                return new List<T> {
                    serializer.Deserialize<T>(reader)
                };
            }

            return null;
        }
    }

    /* 
     * Writes the enum as a one-character string and reads it back from the
     * first character of that string.
    */
    public class CharEnumConverter<T> : JsonConverter<T> {

        public override void WriteJson(JsonWriter writer, T value, JsonSerializer serializer) {
            var chr = value.ToChar();
            writer.WriteValue(chr.ToString());
        }

        public override T ReadJson(JsonReader reader, Type objectType, T existingValue, bool hasExistingValue, JsonSerializer serializer) {
            // Only the first character is read, so an empty string throws.
            return ((string)reader.Value)[0].ToEnum<T>();
        }
    }

}
