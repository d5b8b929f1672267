/*
 * Stores an object in a SerializableBlob as JSON text and reads it back. Header values are set
 * from lambda expressions, which GetNameAndValue turns into a key and a value. Each setter returns
 * the blob so calls can be chained.
 */
using Newtonsoft.Json.Linq;
using EVRIVIK.Common;
using EVRIVIK.IO;
using System;
using System.Linq.Expressions;

namespace EVRIVIK.IO {
    public static class SerializedBlobExtenders35 {
        public static SerializableBlob SetObject(this SerializableBlob self, object value){
            self.SetText( value.ToJSON());
            return self;
        }

        /// <summary>
        /// A null blob gives default(T); the text is read with default options, so empty text also
        /// gives default(T).
        /// </summary>
        public static T GetObject<T>(this SerializableBlob src) {
            if (src == null) {
                return default(T);
            }

            return JSON.Deserialize<T>(src.GetText());
        }

        public static SerializableBlob SetHeaderValue<TParam>(this SerializableBlob self, Expression<Func<TParam>> paramExpression) {
            var info = ExpressionAssistant.GetNameAndValue(paramExpression);
            self.SetHeaderValue(info.Key, info.Value);
            return self;
        }

        public static SerializableBlob SetTextHeaderValue(this SerializableBlob self, Expression<Func<String>> paramExpression) {
            var info = ExpressionAssistant.GetNameAndValue(paramExpression);
            self.SetTextHeaderValue(info.Key, info.Value);
            return self;
        }

        
    }
}
