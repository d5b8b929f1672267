/*
 * Wraps Json.NET serialization and deserialization behind option objects, with custom DateTime
 * handling and per-property skip rules. Serialize builds fresh JsonSerializerSettings from
 * SerializeOptions: a date write converter, a CascadeContractResolver whose rules run as each
 * property contract is created, null, loop and reference handling, and formatting, with the
 * caller's SettingsHandler applied last. Deserialize builds settings from DeserializeOptions and
 * adds a read converter that keeps the existing value for blank or minimum dates. The outer static
 * methods only turn callbacks or nulls into option objects and forward to JsonNetSerializer.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using EVRIVIK.Common;
using EVRIVIK.Reflection;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;

namespace EVRIVIK.IO {
    public class JSON {

        #region Misc

        #region class SerializeOptions : JsonNetSerializer.SerializeOptions
        /// <summary>
        /// The outer option types derive from the inner ones, so values built through the public
        /// API pass straight to JsonNetSerializer without conversion.
        /// </summary>
        public class SerializeOptions : JsonNetSerializer.SerializeOptions { }
        #endregion

        #region class DeserializeOptions : JsonNetSerializer.DeserializeOptions
        public class DeserializeOptions : JsonNetSerializer.DeserializeOptions { }
        #endregion

        #region class JsonNetSerializer
        public partial class JsonNetSerializer {

            #region Serialize
            public static string Serialize(object obj, bool handleNullDates, bool ignoreNullValues, Action<JsonSerializerSettings> settingsHandler = null, Action<CascadeContractResolver> extraResolvers = null) {
                return Serialize(obj, new SerializeOptions() {
                    HandleNullDates = handleNullDates,
                    IgnoreNullValues = ignoreNullValues,
                    SettingsHandler = settingsHandler,
                    ExtraContractResolverRules = extraResolvers
                });
            }

            /// <summary>
            /// A null options argument means the defaults: minimum dates written as null, null
            /// values and minimum-date DateTime properties left out, indented output, and reference
            /// loops ignored.
            /// </summary>
            public static string Serialize(object obj, SerializeOptions options = null) {
                options = options ?? new SerializeOptions();

                var settings = new JsonSerializerSettings();

                var customContractResolver = options.CustomContractResolver;
                var resolver = (CascadeContractResolver)null;

                // When CustomContractResolver is set, resolver stays null, so the skip-null-date
                // rule is not added and ExtraContractResolverRules receives null instead of a
                // resolver.
                if (customContractResolver == null) {
                    resolver = new CascadeContractResolver();
                    customContractResolver = resolver;
                }

                settings.Converters.Add(
                    new DateTimeWriteConverter() {
                        HandleMinValue = options.HandleNullDates,
                        DateTimeFormatString = options.DateTimeFormatString
                    }
                );


                // With this on, a DateTime property equal to DateTime.MinValue is omitted entirely
                // rather than written as null, because the ShouldSerialize predicate is checked
                // before any value is written.
                if (options.IgnoreNullValues) {
                    CascadeContractResolver.HandleSkipNullDate(resolver);
                    settings.NullValueHandling = NullValueHandling.Ignore;
                }


                settings.ContractResolver = customContractResolver;

                settings.ReferenceLoopHandling = options.ReferenceLoopHandling;
                settings.PreserveReferencesHandling = options.PreserveReferencesHandling;

                settings.Formatting = options.Indented ?
                    Newtonsoft.Json.Formatting.Indented : Newtonsoft.Json.Formatting.None;


                // Extra rules are added after the skip-null-date rule, and a rule under the same
                // code replaces it; the new resolver builds contracts only during SerializeObject,
                // so rules added here still apply.
                if (options.ExtraContractResolverRules != null) {
                    options.ExtraContractResolverRules(resolver);
                }


                #region Call SettingsHandler

                // SettingsHandler runs last, so it can override any setting chosen above,
                // including the contract resolver and the converters.
                if (options.SettingsHandler != null)
                    options.SettingsHandler(settings);

                #endregion

                return JsonConvert.SerializeObject(obj, settings);
            }
            #endregion

            #region Deserialize

            public static T Deserialize<T>(string json, bool ignoreNullValues) {
                return Deserialize<T>(json, new DeserializeOptions() {
                    IgnoreNullValues = ignoreNullValues
                });
            }

            /// <summary>
            /// Returns default(T) for null or empty text without calling Json.NET.
            /// </summary>
            public static T Deserialize<T>(string json, DeserializeOptions options = null) {
                if (json.IsNullOrEmpty()) {
                    return default(T);
                }

                var result = Deserialize(json, typeof(T), options);

                // A null result, such as from the JSON literal null, becomes default(T), so a
                // value-type T yields its default instead of failing on the unboxing cast.
                if (result == null) {
                    return default(T);
                }

                return (T)result;
            }
            #endregion

            #region Untyped Deserialize

            public static object Deserialize(string json, Type tp, bool ignoreNullValues) {
                return Deserialize(json, tp, new DeserializeOptions() {
                    IgnoreNullValues = ignoreNullValues
                });
            }

            /// <summary>
            /// A new settings object is built on each call, so options never carry over between
            /// calls.
            /// </summary>
            public static object Deserialize(string json, Type tp, DeserializeOptions options = null) {
                options = options ?? new DeserializeOptions();

                var settings = new JsonSerializerSettings();


                // Unless standard parsing is requested, every DateTime target is read through
                // DateTimeReadConverter.
                if (options.UseStandardDateTimeParsing == false) {
                    settings.Converters.Add(new DateTimeReadConverter());
                }


                // With Ignore, JSON nulls are not assigned, so members keep whatever value the
                // target object was created with.
                settings.NullValueHandling = options.IgnoreNullValues ?
                    NullValueHandling.Ignore : NullValueHandling.Include;


                #region Call SettingsHandler

                if (options.SettingsHandler != null)
                    options.SettingsHandler(settings);

                #endregion

                return JsonConvert.DeserializeObject(json, tp, settings);
            }
            #endregion
        }
        #endregion

        #region class JsonNetSerializer internal 
        public partial class JsonNetSerializer {

            #region class SerializeOptions
            public class SerializeOptions {

                /// <summary>
                /// HandleNullDates, IgnoreNullValues and Indented default to true, and
                /// ReferenceLoopHandling defaults to Ignore, so a self-referencing graph is written
                /// without throwing.
                /// </summary>
                public bool HandleNullDates { get; set; } = true;
                public bool IgnoreNullValues { get; set; } = true;
                public bool Indented { get; set; } = true;
                public string DateTimeFormatString { get; set; }
                public ReferenceLoopHandling ReferenceLoopHandling { get; set; } = ReferenceLoopHandling.Ignore;
                public PreserveReferencesHandling PreserveReferencesHandling { get; set; }
                public Action<JsonSerializerSettings> SettingsHandler { get; set; }
                public Action<CascadeContractResolver> ExtraContractResolverRules { get; set; }
                public IContractResolver CustomContractResolver { get; set; }

            };
            #endregion

            #region internal class DateTimeWriteConverter
            internal class DateTimeWriteConverter : JsonConverter {
                public bool HandleMinValue { get; set; }
                public string DateTimeFormatString { get; set; }

                /// <summary>
                /// IsSet gates CanConvert: with HandleMinValue false and no format string, the
                /// converter claims nothing and Json.NET writes dates its own way.
                /// </summary>
                bool IsSet => HandleMinValue || DateTimeFormatString.IsNotEmpty();

                public override bool CanConvert(Type objectType) {
                    return objectType == typeof(DateTime) && IsSet;
                }

                public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) {
                    var dt = (DateTime)value;

                    // The minimum-value check comes first, so with HandleMinValue true,
                    // DateTime.MinValue becomes null even when a format is set; other dates with a
                    // format are written as the formatted string rather than as a JSON date.
                    if (dt == DateTime.MinValue && HandleMinValue) {
                        writer.WriteNull();
                    } else if (DateTimeFormatString.IsNullOrEmpty()) {
                        writer.WriteValue(dt);
                    } else {
                        writer.WriteValue(dt.ToString(DateTimeFormatString));
                    }
                }

                /// <summary>
                /// CanRead false keeps Json.NET from calling ReadJson, which only throws.
                /// </summary>
                public override bool CanRead => false;

                public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) {
                    throw new NotImplementedException();
                }
            }
            #endregion

            #region class PropertyPredicate
            /// <summary>
            /// Binds a predicate to the property it was registered for, so the handler receives
            /// both that property and the object being written.
            /// </summary>
            internal class PropertyPredicate {
                JsonProperty m_Property;
                Func<JsonProperty, object, bool> m_Handler;

                public PropertyPredicate(JsonProperty property, Func<JsonProperty, object, bool> handler) {
                    m_Property = property;
                    m_Handler = handler;
                }

                public bool Execute(object instance) {
                    return m_Handler(m_Property, instance);
                }
            }
            #endregion

            #region class CascadeContractResolver
            /// <summary>
            /// Contract resolver with two kinds of rules. Property handlers, keyed by rule code,
            /// run on each JsonProperty as it is created. Should-serialize predicates, keyed by
            /// declaring type and property name, decide at write time whether a property is
            /// emitted.
            /// </summary>
            public class CascadeContractResolver : DefaultContractResolver {

                Dictionary<string, Action<JsonProperty>> m_PropHandlers = new Dictionary<string, Action<JsonProperty>>();

                protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization) {
                    var originalValue = base.CreateProperty(member, memberSerialization);

                    // Keeps a ShouldSerialize set by the base resolver (a ShouldSerializeXxx method).
                    var baseShouldSerialize = originalValue.ShouldSerialize;
                    // A property is written only if the base ShouldSerialize and every registered
                    // predicate pass; the old delegate is captured before replacement so the
                    // lambda does not call itself.
                    originalValue.ShouldSerialize = instance =>
                        (baseShouldSerialize == null || baseShouldSerialize(instance)) && this.ShouldSerializeImplementation(originalValue, instance);

                    // Handlers run after the wrap and may register predicates for this same
                    // property; predicates are looked up at write time, so these still take
                    // effect.
                    foreach (var val in m_PropHandlers.Values) {
                        val(originalValue);
                    }

                    return originalValue;
                }

                Dictionary<string, List<PropertyPredicate>> m_ShouldSerializePredicates = new Dictionary<string, List<PropertyPredicate>>();

                bool ShouldSerializeImplementation(JsonProperty p, object instance) {
                    List<PropertyPredicate> predicate = null;


                    // Predicates combine with AND, and the first false ends the loop; a property
                    // with no entry is always written.
                    if (m_ShouldSerializePredicates.TryGetValue(this.FullPropertyName(p), out predicate)) {
                        foreach (var pred in predicate) {
                            if (pred.Execute(instance) == false) {
                                return false;
                            }
                        }
                    }
                    return true;
                }

                string FullPropertyName(JsonProperty property) {
                    var sb = new StringBuilder();

                    // The key is the declaring type's full name plus the JSON property name, as in
                    // My.Sales.Order.Created; registration and lookup both use this method, so
                    // they agree even when an attribute renames the property.
                    sb.Append(property.DeclaringType.FullName).Append(".").Append(property.PropertyName);

                    return sb.ToString();
                }

                /// <summary>
                /// Indexer assignment means a second rule with the same code replaces the first
                /// instead of running alongside it.
                /// </summary>
                public void AddReplacePropertyRule(string handlerCode, Action<JsonProperty> propertyHandler) {
                    m_PropHandlers[handlerCode] = propertyHandler;
                }


                public void AddReplacePropertyRule(string handlerCode, Predicate<JsonProperty> propertySelector, Action<JsonProperty> propertyHandler) {
                    AddReplacePropertyRule(handlerCode, p => {
                        if (propertySelector(p)) {
                            propertyHandler(p);
                        }
                    });
                }


                /// <summary>
                /// Registers a property handler that adds the predicate to each property the
                /// selector matches as its contract is created; the code names the handler, so
                /// reusing a code replaces the earlier rule.
                /// </summary>
                public void AddShouldSerializePredicate(string ruleCode, Predicate<JsonProperty> propertySelector, Func<JsonProperty, object, bool> predicateHandler) {
                    AddReplacePropertyRule(
                        ruleCode, propertySelector,
                        p => AddShouldSerializePredicate(p, predicateHandler)
                    );
                }

                /// <summary>
                /// Appends to the property's list rather than replacing it, so all predicates
                /// registered on one property must pass.
                /// </summary>
                public void AddShouldSerializePredicate(JsonProperty property, Func<JsonProperty, object, bool> predicateHandler) {
                    var key = FullPropertyName(property);
                    var predicate = new PropertyPredicate(property, predicateHandler);
                    List<PropertyPredicate> predicates = null;


                    if (!m_ShouldSerializePredicates.TryGetValue(key, out predicates)) {
                        predicates = new List<PropertyPredicate>();
                        m_ShouldSerializePredicates[key] = predicates;
                    }

                    predicates.Add(predicate);
                }


                /// <summary>
                /// A null resolver, as when a custom resolver is supplied, makes this a no-op
                /// through the null-conditional call.
                /// </summary>
                public static void HandleSkipNullDate(CascadeContractResolver resolver) {
                    resolver?.AddShouldSerializePredicate(
                        "SerializeDateTime", p => p.PropertyType.Equals(typeof(DateTime)), (prop, instance) => {
                            var value = EVRIVIK.Reflection.Serialize.GetObjectValue(instance, prop.PropertyName);

                            return value != null && (DateTime)value != DateTime.MinValue;
                        });
                }


            }
            #endregion

            #region internal class DateTimeReadConverter
            /// <summary>
            /// Used only for reading: Serialize never adds this converter, and Deserialize adds it
            /// unless UseStandardDateTimeParsing is set.
            /// </summary>
            internal class DateTimeReadConverter : JsonConverter {
                public override bool CanConvert(Type objectType) {
                    if (objectType == typeof(DateTime)) {
                        return true;
                    }

                    return false;
                }

                public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) {
                    throw new NotImplementedException(); // Not used since it has WriteConverter
                }

                public override bool CanRead => true;

                public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) {

                    // Blank values and values that come out as DateTime.MinValue both return
                    // existingValue, so the target keeps its current date instead of taking a
                    // blank or minimum one.
                    var valueHolder = reader.Value.AssistedObjectValue();

                    if (valueHolder.IsBlank)
                        return existingValue;

                    var dt = valueHolder.DateTimeValue;

                    if (dt == DateTime.MinValue) {
                        return existingValue;
                    }

                    return dt;
                }
            }
            #endregion

            #region class DeserializeOptions
            public class DeserializeOptions {
                public bool IgnoreNullValues { get; set; } = true;
                /// <summary>
                /// Custom date reading is on by default; set this to true to let Json.NET parse
                /// dates itself.
                /// </summary>
                public bool UseStandardDateTimeParsing { get; set; } = false;
                public Action<JsonSerializerSettings> SettingsHandler { get; set; }

            }
            #endregion

        }
        #endregion
        #endregion

        #region Serialize

        /// <summary>
        /// A null callback leaves options null, which the next overload turns into defaults;
        /// otherwise the callback edits a fresh default options object.
        /// </summary>
        public static string Serialize(object obj, Action<SerializeOptions> optionsHandler) {
            SerializeOptions options = null;

            if (optionsHandler != null) {
                options = new SerializeOptions();
                optionsHandler(options);
            }

            return Serialize(obj, options);
        }

        public static string Serialize(object obj, SerializeOptions options = null) {

            return JsonNetSerializer.Serialize(
                obj,
                (JsonNetSerializer.SerializeOptions)(options == null ? new SerializeOptions() : options)
            );
        }

        public static string Serialize(object obj, Action<JsonSerializerSettings> handler) {
            var options = new SerializeOptions() {
                SettingsHandler = handler
            };
            return Serialize(obj, options);
        }
        #endregion

        #region Deserialize
        public static T Deserialize<T>(string json, Action<DeserializeOptions> optionsHandler) {
            DeserializeOptions options = null;

            if (optionsHandler != null) {
                options = new DeserializeOptions();
                optionsHandler(options);
            }

            return Deserialize<T>(json, options);
        }


        public static T Deserialize<T>(string json, DeserializeOptions options = null) {
            return JsonNetSerializer.Deserialize<T>(json, options);
        }


        /// <summary>
        /// Returns object rather than T, though the value comes from the typed
        /// Deserialize&lt;T&gt;.
        /// </summary>
        public static object Deserialize<T>(string json, Action<JsonSerializerSettings> settingsHandler) {
            return Deserialize<T>(json, new DeserializeOptions() {
                SettingsHandler = settingsHandler
            });
        }

        public static object Deserialize(string json, Type tp, Action<DeserializeOptions> optionsHandler) {
            DeserializeOptions options = null;

            if (optionsHandler != null) {
                options = new DeserializeOptions();
                optionsHandler(options);
            }

            return Deserialize(json, tp, options);
        }


        public static object Deserialize(string json, Type tp, DeserializeOptions options = null) {
            return JsonNetSerializer.Deserialize(json, tp, options);
        }

        public static object Deserialize(string json, Type tp, Action<JsonSerializerSettings> settingsHandler) {
            return Deserialize(json, tp, new DeserializeOptions() {
                SettingsHandler = settingsHandler
            });
        }

        /// <summary>
        /// Uses plain Json.NET with no settings or converters, so structured text comes back as
        /// JObject or JArray rather than as a typed object.
        /// </summary>
        public static object Deserialize(string json) {
            return JsonConvert.DeserializeObject(json);
        }
        #endregion

        #region Clone

        /// <summary>
        /// Deep copy by round trip with default options, so the copy holds only what JSON carries.
        /// Null values and minimum dates are dropped on write and keep the new object's defaults on
        /// read, and looping references are cut.
        /// </summary>
        public static T Clone<T>(T source) {
            return Deserialize<T>(Serialize(source), (DeserializeOptions)null);
        }

        #endregion
    }

}
