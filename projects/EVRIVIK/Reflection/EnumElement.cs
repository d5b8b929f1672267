/*
 * Wraps each field of an enum type in an EnumElement that carries its value, name, display text,
 * description, sort key, character form and tags, all read through reflection from the type's and
 * the fields' attributes. ConstructList builds these elements once per type under a shared lock,
 * sorts them and caches the list by the type's full name. While building, it also records the
 * type's default value and display name. The other static helpers (maps, lookups, DataTable, Dump,
 * DefaultEnumValue, EnumName) start from that cached list, which is why they call ConstructList
 * before reading the other caches. Conversions wrap the input in a Lookup, test it against each
 * element's string, character and numeric forms, and take the first element in sort order that
 * matches, falling back to DefaultEnumValue.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Reflection;
using System.Text;
using System.Collections.Specialized;
using EVRIVIK.Common;

namespace EVRIVIK.Reflection
{
	/// <summary>
	/// One instance stands for one non-excluded, non-alias enum field; ConstructList fills the
	/// fields directly and caches the instances, so every caller of the list shares the same
	/// objects.
	/// </summary>
	public class EnumElement : IComparable, IConvertible, ICloneable
	{	
		/// <summary>
		/// Parsed form of the key=value string tags; it is built on the first read of Properties
		/// and kept afterwards.
		/// </summary>
		private NameValueCollectionAssistant m_Properties = null;

		#region Attributes

		/// <summary>
		/// Gives a field the text DisplayName returns; an empty text makes ConstructList store the
		/// humanised field name instead.
		/// </summary>
		[AttributeUsage(AttributeTargets.Field)]
		public class DisplayNameAttribute : TextAttribute
		{
			public DisplayNameAttribute() : this("")
			{
			}
			public DisplayNameAttribute(string text) : base(text)
			{
			}
		}

		/// <summary>
		/// Text copied into Description when the list is built.
		/// </summary>
		[AttributeUsage(AttributeTargets.Field)]
		public class DescriptionAttribute : TextAttribute
		{
			public DescriptionAttribute( string text ) : base( text )
			{
			}
		}

		/// <summary>
		/// On an enum type, makes ToString of its elements return DisplayName instead of the raw
		/// value text, which also changes what string lookups and string Equals compare against.
		/// </summary>
		[AttributeUsage(AttributeTargets.Enum)]
		public class UseDisplayNameAttribute : BooleanAttribute
		{
			public UseDisplayNameAttribute() : base(true)
			{
			}
			public UseDisplayNameAttribute(bool flag) : base(flag)
			{
			}
		}

		/// <summary>
		/// When present on an enum type, its flag alone decides HasCharValue for every element,
		/// instead of testing whether each number fits a char.
		/// </summary>
		[AttributeUsage(AttributeTargets.Enum)]
		public class UseCharacterValuesAttribute : BooleanAttribute
		{
			public UseCharacterValuesAttribute() : base(true)
			{
			}
			public UseCharacterValuesAttribute(bool flag) : base(flag)
			{
			}
		}

		/// <summary>
		/// Name EnumName returns for the type; an empty text is not stored, so the CLR type name is
		/// used.
		/// </summary>
		[AttributeUsage(AttributeTargets.Enum)]
		public class EnumDisplayNameAttribute : TextAttribute
		{
			public EnumDisplayNameAttribute( string text ) : base(text)
			{
			}
		}

		/// <summary>
		/// A field carrying this with a true flag gets no element, so maps, lookups and
		/// ToEnumElement do not see it.
		/// </summary>
		[AttributeUsage(AttributeTargets.Field)]
		public class ExcludeFieldAttribute : BooleanAttribute
		{
			public ExcludeFieldAttribute() : base(true)
			{
			}
			public ExcludeFieldAttribute(bool flag) : base(flag)
			{
			}
		}

		/// <summary>
		/// Chooses how ConstructList fills each element's sort key; without it Native, the position
		/// in the values list, is used.
		/// </summary>
		[AttributeUsage(AttributeTargets.Enum)]
		public class SortOptionsAttribute : Attribute
		{
			private SortOrderOption _option;
			public SortOptionsAttribute(SortOrderOption option) 
			{ 
				_option = option;
			}
			public SortOrderOption SortOption
			{
				get { return _option; }
			}
		}
	
		/// <summary>
		/// Explicit sort key for one field; it replaces the key chosen by SortOptions, but under
		/// Alphabet CompareTo orders by name and ignores it.
		/// </summary>
		[AttributeUsage(AttributeTargets.Field)]
		public class SortOrderAttribute : Attribute
		{
			/// <summary>
			/// -1 is also what SortOrder reads as unset, falling back to NumericValue, so an
			/// explicit order of -1 behaves there as none.
			/// </summary>
			private int _sortOrder = -1;
			public SortOrderAttribute(int sortOrder) 
			{
				_sortOrder = sortOrder;
			}

			public int Order
			{
				get { return _sortOrder; }
			}
		}

		/// <summary>
		/// Value DefaultEnumValue returns after a failed lookup; it may be of the enum type itself,
		/// another enum matched by its number, or any value whose text matches an element.
		/// </summary>
		[AttributeUsage(AttributeTargets.Enum)]
		public class DefaultValueAttribute : Attribute
		{
			private object m_DefaultValue;
			public DefaultValueAttribute(object value)
			{
				m_DefaultValue = value;
			}
			public object Value
			{ get {return m_DefaultValue;}}
		}

		/// <summary>
		/// Several tags may sit on one field; they are kept in the order GetCustomAttributes
		/// returns them, and Tag returns only the first.
		/// </summary>
		[AttributeUsage(AttributeTargets.Field, AllowMultiple=true)]
		public class TagAttribute : Attribute
		{
			protected object _tag;
			public TagAttribute(object tag) 
			{ 
				_tag = tag;
			}
			/// <summary>
			/// Stores "key=value", which Properties later splits at the first '='. Example:
			/// ("Code", "A=1") stores "Code=A=1", giving key Code and value A=1.
			/// </summary>
			public TagAttribute(string key, string value)
			{
				_tag = string.Format("{0}={1}", key, value);
			}
			public object Value
			{
				get { return _tag; }
			}
		}

		[AttributeUsage(AttributeTargets.Field, AllowMultiple=true)]
		public class PropertyAttribute : TagAttribute
		{
			/// <summary>
			/// A null value is stored as an empty string, so ("Code", null) becomes the tag
			/// "Code=".
			/// </summary>
			public PropertyAttribute(string strKey, object objValue) : 
				base(strKey, ((objValue == null) ? "" : objValue.ToString()))
			{
			}
		}
		#endregion

		#region Fields
		
		//
		// Class

			private Type   _type             = null;

		//
		// Enum Field

			private object _fieldValue       = -1;
			private string _fieldName        = "";
			/// <summary>
			/// Mirror of the type's UseCharacterValues attribute: defined means the attribute is
			/// present, enabled is its flag.
			/// </summary>
			private bool   _charFlagIsDefined= false;
			private bool   _charFlagIsEnabled= false;
			/// <summary>
			/// -1 means no override, so NumericValue converts Value instead.
			/// </summary>
			private int    _numValue         = -1;
			/// <summary>
			/// Reflection field behind this element; ConstructList reads its attributes through it.
			/// </summary>
			private FieldInfo _fi			 = null;

		//
		// Look Up

		public class Lookup
		{
			/// <summary>
			/// A lookup can test several forms at once. Example: Lookup("5") sets char '5' because
			/// it is one character and number 5 because it parses, so it matches an element valued
			/// 53 or one valued 5.
			/// </summary>
			private int  _numericLookup = -1;
			private string _stringLookup  = null;
			private char   _chLookup      = '\0';
			private bool   _useString     = false;
			private bool   _ignoreStringCase = false;
			private bool   _useNumeric    = false;
			private bool   _useChar       = false;

			/// <summary>
			/// A char lookup is numeric only: 'A' searches for value 65, and _useChar stays false.
			/// </summary>
			public Lookup(char   lookupValue) { _Init(lookupValue);     }
			public Lookup(int    lookupValue) { _Init(lookupValue);     }
			public Lookup(string lookupValue) { _Init(lookupValue,false);  }
			public Lookup(string lookupValue, bool bIgnoreCase) { _Init(lookupValue, bIgnoreCase);  }
			/// <summary>
			/// Null leaves every flag false, so the lookup matches no element and conversions fall
			/// back to the default. Integral types pass through Convert.ToInt32, which throws
			/// OverflowException outside the int range; unknown types are matched by their ToString
			/// text.
			/// </summary>
			public Lookup(object lookupValue) 
			{
				if (null == lookupValue)      return;

				if      (lookupValue is char) _Init((char)lookupValue);
				else if (lookupValue is long || lookupValue is int || 
							lookupValue is ushort || lookupValue is short || 
							lookupValue is byte || lookupValue is ulong || 
							lookupValue is uint || lookupValue is sbyte) 
					_Init(Convert.ToInt32(lookupValue));      
				else if (lookupValue is string) _Init((string)lookupValue, false);
				else if (lookupValue.GetType().IsEnum) _Init(lookupValue);
				else _Init(lookupValue.ToString(), false);
			}
			private void _Init(char lookupValue)
			{
				_numericLookup = _chLookup = lookupValue;
				_useNumeric = true;
			}
			private void _Init(int lookupValue) 
			{
				_numericLookup = lookupValue;
				_useNumeric = true;
			}
			/// <summary>
			/// Null or empty leaves the lookup inert. A numeric string is matched by number (and by
			/// char if one character long) and never as text, so "007" finds value 7. Otherwise the
			/// text is compared, upper-cased first when case is ignored.
			/// </summary>
			private void _Init(string lookupValue, bool bIgnoreCase) 
			{ 
				if (string.IsNullOrEmpty(lookupValue)) return;
				if (lookupValue.Length == 1) 
				{ 
					_chLookup = lookupValue[0];
					_useChar = true;
				}
				if (int.TryParse(lookupValue, out _numericLookup))
				{
					_useNumeric = true;
				}
				else 
				{
					_ignoreStringCase = bIgnoreCase;
					_stringLookup = (bIgnoreCase) ? lookupValue.ToUpper() : lookupValue;
					_useString = true;
				}
			}
			/// <summary>
			/// (int) unboxes, which only works when the enum's underlying type is int. The char
			/// form is added only when Convert.ToChar accepts the value; otherwise the exception is
			/// swallowed and only number and name are used.
			/// </summary>
			private void _Init(object objEnum) 
			{
				if (!objEnum.GetType().IsEnum) throw new InvalidOperationException();
				_numericLookup = (int)objEnum;
				_stringLookup  = objEnum.ToString();
				_useNumeric = true;
				_useString = true;
				try 
				{
					_chLookup = Convert.ToChar(objEnum);
					_useChar = true;
				}
				catch
				{
				}
			}
			/// <summary>
			/// Hashes the string form when there is one, else the number.
			/// </summary>
			public override int GetHashCode()
			{
				return ((null != _stringLookup) ? _stringLookup.GetHashCode() : _numericLookup.GetHashCode());
			}
			/// <summary>
			/// Against an element, a string lookup matches the raw value text, ToString (possibly
			/// the display name) or the humanised field name; a char lookup matches the element's
			/// char when it has one; a numeric lookup matches NumericValue. Example: "red" with
			/// case ignored becomes "RED" and matches a field named Red.
			/// </summary>
			public override bool Equals(object obj)
			{
				if (null == obj)        return false;

				if (base.Equals(obj))	return true;

				EnumElement   ee = obj as EnumElement;
				EnumElement.Lookup lu = obj as EnumElement.Lookup;
				// An enum value is first turned into its cached element; a value with no element
				// makes ToEnumElement throw ArgumentOutOfRangeException.
				if (obj.GetType().IsEnum) ee = ToEnumElement(obj);
				
				if (null != ee)
				{
					return (
							(_useString  && 
							 (_stringLookup == ((_ignoreStringCase) ? ee.Value.ToString().ToUpper()     : ee.Value.ToString())    || 
							  _stringLookup == ((_ignoreStringCase) ? ee.ToString().ToUpper()            : ee.ToString())          ||
							  _stringLookup == ((_ignoreStringCase) ? ee._fieldNameHuman.ToUpper() : ee._fieldNameHuman )
							 )
							) 
							|| (_useChar && ee.HasCharValue && _chLookup == ee.CharValue)
							|| (_useNumeric && _numericLookup == ee.NumericValue)
 					       );
				}
				else if (null != lu)
				{
					// Between two lookups a form counts only when both sides use it; case is not
					// folded again, so an ignore-case lookup matches only another whose stored
					// text is already identical.
					return (
							(_useString  && (true == lu._useString) && _stringLookup == lu._stringLookup)
							|| (_useChar     && (true == lu._useChar) && _chLookup == lu._chLookup)
							|| (_useNumeric  && (true == lu._useNumeric) && _numericLookup == lu._numericLookup)
							);
				}
				// Other objects compare by hash code, so a string equal to _stringLookup, or an
				// int equal to the number of a lookup without text, counts as equal.
				return (GetHashCode() == obj.GetHashCode());
			}
		}

		/// <summary>
		/// Native keys an element by its position in the values list, Numeric by its value,
		/// Declaration by its field's index from GetFields; Alphabet leaves the key at -1 and makes
		/// CompareTo order by field name.
		/// </summary>
		public enum SortOrderOption
		{
			Native=0,
			Numeric,
			Declaration,
			Alphabet
		}
		
		//
		// Enum Member

			private bool         _returnDisplayName = false;
			private string       _displayName       = "";
			private string       _description       = "";
			/// <summary>
			/// Field name passed through ToHuman; DisplayName falls back to it and string lookups
			/// also match it.
			/// </summary>
			private string       _fieldNameHuman    = "";
			private SortOrderOption _sortOptions    = SortOrderOption.Native;
			/// <summary>
			/// CompareTo compares this raw key, while the public SortOrder replaces -1 with
			/// NumericValue.
			/// </summary>
			private int          _sortOrder			= -1;
			/// <summary>
			/// Each element owns its list, and Tags hands out that same list, not a copy.
			/// </summary>
			private List<object> _tags              = new List<object>();

			public Type   Type    { get { return _type;   } internal set { _type = value; } }
			public System.Reflection.FieldInfo FieldInfo { get { return _fi;   } internal set { _fi = value; } }
			public string Name    { get { return _fieldName;    } internal set { _fieldName = value; } }
			public object Value   { get { return _fieldValue;   } internal set { _fieldValue = value; } }

			/// <summary>
			/// An unboxing cast, so T must be a type the boxed enum value can be cast to, normally
			/// the enum type itself.
			/// </summary>
			public T GetEnumValue<T>()
			{
				return (T)Value;
			}

			/// <summary>
			/// Convert.ToInt32 throws OverflowException for values outside int, such as a ulong
			/// enum above int.MaxValue.
			/// </summary>
			public int NumericValue {
				get 
				{
					return ((_numValue == -1) ? Convert.ToInt32(Value) : _numValue);
				}
				internal set
				{
					_numValue = value;
				}
			}
		
			/// <summary>
			/// The type-level flag decides when present; otherwise the element has a char form
			/// whenever its number fits a char. Example: 65 gives true ('A'), while -1 or 70000
			/// make Convert.ToChar throw and give false.
			/// </summary>
			public bool HasCharValue
			{
				get 
				{
					if (_charFlagIsDefined && !_charFlagIsEnabled) 
						return false;
					else if (_charFlagIsDefined && _charFlagIsEnabled)
						return true;
					try 
					{
						char ch = Convert.ToChar(NumericValue);
						return true;
					}
					catch 
					{
						return false;
					}
				}
			}
			
			/// <summary>
			/// Any failure, including a number out of char range when the type flag forces
			/// HasCharValue to true, is reported as InvalidOperationException.
			/// </summary>
			public char CharValue
			{
				get 
				{
					try 
					{
						if (HasCharValue)
							return Convert.ToChar(NumericValue);
						throw new Exception();
					}
					catch 
					{
						throw new InvalidOperationException("The enum field cannot be represented as character");
					}
				}
			}

			/// <summary>
			/// Empty string when there is no char form, instead of throwing.
			/// </summary>
			public string CharString
			{
				get 
				{
					try 
					{
						char ch = CharValue;
						return ch.ToString();
					}
					catch 
					{
						return "";
					}
				}
			}

			/// <summary>
			/// Throws as CharValue does when the element has no char form.
			/// </summary>
			public static implicit operator char(EnumElement ee)
			{
				return ee.CharValue;
			}
			
			public static implicit operator int(EnumElement ee)
			{
				return ee.NumericValue;
			}
			
			public static implicit operator string(EnumElement ee)
			{
				return ee.ToString();
			}

			/// <summary>
			/// Goes through the cached map, so a value with no element throws
			/// ArgumentOutOfRangeException.
			/// </summary>
			public static implicit operator EnumElement(System.Enum e)
			{
				return ToEnumElement(e);
			}
	
			/// <summary>
			/// Without UseDisplayName this is the boxed enum's own text, normally the field name.
			/// </summary>
			public override string ToString()
			{
				if (_returnDisplayName)
				{
					return DisplayName;
				}
				return _fieldValue.ToString();
			}
			
			/// <summary>
			/// An empty display name falls back to the humanised field name. The setter writes the
			/// shared cached element, so later ConstructList callers see the change.
			/// </summary>
			public string DisplayName
			{
				get 
				{ 
					if (((string)_displayName).IsNullOrEmpty()) 
						return _fieldNameHuman;
					else
						return _displayName;        
				}
				set
				{
					_displayName = value;
				}
			}
			
			public string Description
			{
				get { return _description; }
			}

		public string HumanFieldName
		{
			get { return _fieldNameHuman;}
		}

			public int SortOrder
			{
				get
				{ 
					return ((_sortOrder == -1) ? NumericValue : _sortOrder);
				}
			}

			/// <summary>
			/// The value as an int, so it equals the hash of a boxed int with the same number,
			/// which the hash fallbacks in both Equals methods rely on.
			/// </summary>
			public override int GetHashCode()
			{
				return Convert.ToInt32(Value);
			}
			
			/// <summary>
			/// A same-type enum value is first replaced by its element. Two elements of one type
			/// compare by field name under Alphabet, else by raw sort keys. Anything else compares
			/// the stored value with the argument converted to int; if that throws, an IComparable
			/// argument compares itself and the sign is flipped, and other arguments throw
			/// InvalidOperationException.
			/// </summary>
			public int CompareTo(object obj)
			{
				if (obj.GetType().IsEnum)
				{
					if (obj.GetType().Equals(_type)) 
						obj = ToEnumElement(obj);
				}
				if (obj is EnumElement)
				{
					EnumElement ee = (EnumElement)obj;
					if (ee._type.Equals(_type))
					{
						if (_sortOptions == SortOrderOption.Alphabet)
						{
							return _fieldName.CompareTo(ee._fieldName);
						}
						else 
						{
							return _sortOrder.CompareTo(ee._sortOrder);
						}
					}
				}
				IComparable comp = (IComparable)_fieldValue;
				int compInt = 0;

				//
				// The following form of comparison works for 
				// everything except uints

				try 
				{
					compInt = Convert.ToInt32(obj);
					return comp.CompareTo(compInt);
				}
				catch(Exception)
				{
					IComparable compNonSys = obj as IComparable;
					if (compNonSys != null)
						return compNonSys.CompareTo(comp) * -1;
					throw new InvalidOperationException();
				}
			}
			
			/// <summary>
			/// Lookups are handed the comparison so element.Equals(lookup) agrees with
			/// lookup.Equals(element). Strings compare with ToString, so under UseDisplayName they
			/// must equal the display name. Other values compare as int, and when conversion
			/// throws, hash codes decide.
			/// </summary>
			public override bool Equals(object obj)
			{
				if (null == obj)        return false;
				
				if (base.Equals(obj))	return true;

				if (obj is EnumElement.Lookup)
					return obj.Equals(this); // Symmetry of equality!

				if (obj is string)
				{
					return (obj.ToString() == ToString());
				}
				try 
				{
					return (Convert.ToInt32(_fieldValue) == Convert.ToInt32(obj));
				}
				catch(Exception)
				{
					return(GetHashCode() == obj.GetHashCode());
				}
			}
		
		/// <summary>
		/// First tag only, or null; ToEnumByTag and ConstructDataTable read just this one.
		/// </summary>
		public object Tag
		{
			get 
			{
				if (_tags.Count == 0) return null;
				return _tags[0];
			}
		}

		public List<object> Tags
		{
			get 
			{
				return _tags;
			}
		}

		/// <summary>
		/// Built once under the shared lock from string tags containing '=', split at the first
		/// '='; other tags are skipped and a repeated key keeps the last value. Example: tags
		/// "Code=R" then "Code=X" give Code = X.
		/// </summary>
		public NameValueCollectionAssistant Properties
		{
			get 
			{
				lock (s_LockEE)
				{
					if (m_Properties == null)
					{
						NameValueCollection nvc = new NameValueCollection();
						foreach (object objTag in _tags)
						{
							if (null != objTag && objTag is string && objTag.ToString().Length > 0)
							{
								string val = objTag as string, key;
								if (val.Contains("="))
								{
									int nEq = val.IndexOf('=');
									key = val.SafeSubstring(0, nEq);
									val = val.SafeSubstring(nEq+1);
									nvc[key] = val;
								}
							}
						}
						m_Properties = (NameValueCollectionAssistant)nvc;
					}
					return m_Properties;
				}
			}
		}
		


		#endregion

		#region Getting the Enum Collections

		/// <summary>
		/// Single lock object for ConstructList and Properties.
		/// </summary>
		static string s_LockEE = "EnumElementMasterLock";
		/// <summary>
		/// Caches keyed by the enum type's full name: element list, DefaultValue attribute value
		/// and EnumDisplayName text; entries are only added, never removed.
		/// </summary>
		private static Dictionary<string, List<EnumElement>>     s_mapEnumLists = new Dictionary<string, List<EnumElement>>();
		private static Dictionary<string, object>                s_mapDefaults  = new Dictionary<string,object>();
		private static Dictionary<string, string>                s_mapEnumNames = new Dictionary<string, string>();
		/// <summary>
		/// After the first call the cached list is returned, so all callers share one list and its
		/// elements. A build reads the type attributes, makes one element per distinct value,
		/// applies field attributes, drops excluded fields and sorts.
		/// </summary>
		public static List<EnumElement> ConstructList(Type typeEnum)
		{
			lock(s_LockEE)
			{
				if (s_mapEnumLists.ContainsKey(typeEnum.FullName))
					return s_mapEnumLists[typeEnum.FullName];

				List<EnumElement> items = new List<EnumElement>();
			
				// Names and values are paired by index, so both calls must return them in the same
				// order.
				string[] strNames = Enumeration.GetNames(typeEnum);
				Array arrValues   = Enumeration.GetValues(typeEnum);

				// Copying into object[] boxes each value as the enum type, so boxed values can key
				// mapValueToName and later maps.
				object[] objValues = new object[arrValues.Length];
				Array.Copy(arrValues, objValues, arrValues.Length);


				// The GetFields index gives the Declaration key and is kept apart from the
				// values-list index i used for Native.
				FieldInfo[] arrFieldInfo = typeEnum.GetFields(BindingFlags.Static|BindingFlags.Public);
				Dictionary<string, FieldInfo> mapFieldInfo = new Dictionary<string, FieldInfo>();
				Dictionary<string, int> mapDeclOrder = new Dictionary<string, int>();
				for (int i=0;i<arrFieldInfo.Length;i++)
				{
					FieldInfo fi1 = arrFieldInfo[i];
					mapDeclOrder[fi1.Name] = i;
					mapFieldInfo[fi1.Name] = fi1;
				}

				bool bReturnDisplayName = false; //ForDisplay
				object objAttr = Attribute.GetCustomAttribute(typeEnum,typeof(UseDisplayNameAttribute));
				if (null != objAttr)
				{
					UseDisplayNameAttribute attr = (UseDisplayNameAttribute)objAttr;
					bReturnDisplayName = attr.Flag;
				}
				SortOrderOption sortOption = SortOrderOption.Native;
				object objSortOptions = Attribute.GetCustomAttribute(typeEnum, typeof(SortOptionsAttribute));
				if (null != objSortOptions)
				{
					SortOptionsAttribute attr = (SortOptionsAttribute)objSortOptions;
					sortOption = attr.SortOption;
				}
				//Default value
				object objDefaultValue = Attribute.GetCustomAttribute(typeEnum, typeof(DefaultValueAttribute));
				if (null != objDefaultValue)
				{
					object value = (objDefaultValue as DefaultValueAttribute).Value;
					if (null != value)
					{
						// A default is stored only once per type and never when null, leaving
						// DefaultEnumValue to its later fallbacks.
						if (!s_mapDefaults.ContainsKey(typeEnum.FullName))
							s_mapDefaults.Add(typeEnum.FullName, value);
					}
				}

				//Enum Display Name
				object objEnumDisplayName = Attribute.GetCustomAttribute( typeEnum, typeof(EnumDisplayNameAttribute));
				if(null != objEnumDisplayName)
				{
					EnumDisplayNameAttribute edna = objEnumDisplayName as EnumDisplayNameAttribute;
					// Empty texts are not stored, so EnumName then returns the CLR type name.
					if ((null != edna) && (!string.IsNullOrEmpty(edna.Text)))
						s_mapEnumNames.Add(typeEnum.FullName, edna.Text);
				}

				bool charFlagExplicitySet = false;
				bool charFlagValue = false;
				object objUseCharacterValues = Attribute.GetCustomAttribute(typeEnum, typeof(UseCharacterValuesAttribute));
				if (null != objUseCharacterValues)
				{
					charFlagExplicitySet = true;
					UseCharacterValuesAttribute uc = objUseCharacterValues as UseCharacterValuesAttribute;
					charFlagValue = uc.Flag;
				}

				// Keyed by boxed value, so for aliases A = 1 and B = 1 only the name met first
				// becomes an element; the other still finds that element through maps because both
				// box to equal values.
				Dictionary<object, string> mapValueToName = new Dictionary<object,string>();
				for (int i=0; i<objValues.Length; i++)
				{
					if (mapValueToName.ContainsKey(objValues[i]))
						continue;
					mapValueToName.Add(objValues[i], strNames[i]);

					EnumElement ee         = new EnumElement();
					ee._fieldName= strNames[i];
					ee._fieldValue         = objValues[i];
					ee._type				= typeEnum;
					ee._fi = mapFieldInfo[ee._fieldName];
					ee._fieldNameHuman		= ee._fieldName.ToHuman();
					ee._sortOptions        = sortOption;
					// Fills the key from the chosen option; Numeric unboxes with (int) and so
					// needs an int-based enum.
					switch(sortOption)
					{
					case SortOrderOption.Alphabet:
						break;
					case SortOrderOption.Native:
						{
							ee._sortOrder = i;
							break;
						}
					case SortOrderOption.Numeric:
						{
							ee._sortOrder = (int)ee._fieldValue;
							break;
						}
					case SortOrderOption.Declaration:
						{
							ee._sortOrder = mapDeclOrder[ee._fieldName];
							break;
						}
					}
					ee._returnDisplayName  = bReturnDisplayName;
					ee._charFlagIsDefined  = charFlagExplicitySet;
					ee._charFlagIsEnabled  = charFlagValue;
					// A SortOrder attribute here overrides the key from the switch. A true
					// ExcludeField drops the element at once and stops reading its remaining
					// attributes.
					foreach (Attribute attr in Attribute.GetCustomAttributes(ee._fi))
					{
						if (attr is DisplayNameAttribute)
						{
							ee._displayName = ((DisplayNameAttribute)attr).Text;
							if (StringExtenders.IsNullOrEmpty(ee._displayName))
								ee._displayName = ee._fieldNameHuman;
						}
						if (attr is DescriptionAttribute)
							ee._description = ((DescriptionAttribute)attr).Text;
						if (attr is SortOrderAttribute)
						{
							SortOrderAttribute soa = (SortOrderAttribute)attr;
							ee._sortOrder = soa.Order;
						}
						// PropertyAttribute derives from TagAttribute, so both land in the same
						// tag list.
						if (attr is TagAttribute || attr is PropertyAttribute)
						{
							TagAttribute tag = (TagAttribute)attr;
							ee._tags.Add(tag.Value);
						}
						if (attr is ExcludeFieldAttribute)
						{
							ExcludeFieldAttribute efa = (ExcludeFieldAttribute)attr;
							if (efa.Flag)
							{
								ee = null;
								break;
							}
						}
					}
					if (null != ee)	items.Add(ee);
				}

				// Sorts with CompareTo. Example under Numeric: Low = 5 and High = 1 get keys 5 and
				// 1, so High comes first.
				items.Sort();
				// Inside the lock a cached type returns earlier, so this stores the list on the
				// first build.
				if (!s_mapEnumLists.ContainsKey(typeEnum.FullName))
					s_mapEnumLists.Add(typeEnum.FullName, items);
				return items;
			}
		}
		
		public static List<EnumElement> ConstructList<T>()
		{
			return ConstructList(typeof(T));
		}

		/// <summary>
		/// Values in the sorted order of the cached list, without excluded fields or aliases.
		/// </summary>
		public static List<T> GetList<T>()
		{
			List<T> result = new List<T>();
			foreach (EnumElement ee in ConstructList<T>())
			{
				result.Add(ee.GetEnumValue<T>());
			}
			return result;
		}

		/// <summary>
		/// A new dictionary on each call, keyed by boxed value, whose entries are the shared cached
		/// elements.
		/// </summary>
		public static Dictionary<object, EnumElement> ConstructMap(Type typeEnum)
		{
			List<EnumElement> list = ConstructList(typeEnum);
			Dictionary<object, EnumElement> map = new Dictionary<object, EnumElement>();
			foreach (EnumElement ee in list)
			{
				if (map.ContainsKey(ee.Value))
					continue;
				map.Add(ee.Value, ee);
			}
			return map;
		}

		/// <summary>
		/// Keys are cast with (T), so T must be the enum type the values were boxed as.
		/// </summary>
		public static Dictionary<T, EnumElement> ConstructMap<T>()
		{
			Dictionary<object, EnumElement> query = ConstructMap(typeof(T));
			Dictionary<T, EnumElement> result = new Dictionary<T, EnumElement>();
			foreach(KeyValuePair<object, EnumElement> pair in query)
			{
				if (result.ContainsKey((T)pair.Key))
					continue;
				result.Add((T)pair.Key, pair.Value);
			}
			return result;
		}
		#endregion

		#region Database and Dump

		/// <summary>
		/// One row per cached element in sorted order. ElementChar stays DBNull when there is no
		/// char form or CharValue throws, and ElementTag holds only the first tag's text.
		/// </summary>
		public static System.Data.DataTable ConstructDataTable(System.Type typeEnum)
		{
			List<EnumElement> list = ConstructList(typeEnum);
			string strName = EnumName(typeEnum);
			System.Data.DataTable dt = new System.Data.DataTable();
			dt.Columns.Add("SystemType");
			dt.Columns.Add("Name");
			dt.Columns.Add("Element");
			dt.Columns.Add("ElementNumeric", typeof(Int32));
			dt.Columns.Add("ElementChar", typeof(char));
			dt.Columns.Add("ElementDisplay");
			dt.Columns.Add("ElementTag");

			foreach (EnumElement ee in list)
			{
				DataRow dr = dt.NewRow();
				dr["SystemType"] = typeEnum.FullName;
				dr["Name"] = strName;
				dr["Element"] = ee.Value.ToString();
				dr["ElementNumeric"] = ee.NumericValue;
				if (ee.HasCharValue)
				{
					try
					{
						dr["ElementChar"] = ee.CharValue;
					}
					catch
					{}
				}
				dr["ElementDisplay"] = ee.DisplayName;
				if (ee.Tag != null)
					dr["ElementTag"] = ee.Tag.ToString();
				dt.Rows.Add(dr);
			}
			return dt;
		}
	    
		/// <summary>
		/// Writes a header "Name (Full.Type.Name)", then one tab-indented line per element, such as
		/// "Letter = A (65)" with a char form or "Letter = 65" without, then a blank line.
		/// </summary>
		public static string Dump(Type typeEnum)
		{
			List<EnumElement> list = ConstructList(typeEnum);
			string strName = EnumName(typeEnum);
			StringBuilder sb = new StringBuilder();
			sb.Append(strName).Append(" (").Append(typeEnum.FullName).AppendLine(")");
			
			foreach (EnumElement ee in list)
			{
				sb.Append("\t");
				sb.Append(ee.Value.ToString()).Append(" = ");
				if (ee.HasCharValue)
				{
					try 
					{ 
						sb.Append(ee.CharValue); 
					}
					catch 
					{
					}
					sb.Append(" (").Append(ee.NumericValue).Append(")");
				}
				else 
				{
					sb.Append(ee.NumericValue);
				}
				sb.AppendLine();
			}
			sb.AppendLine();
			return sb.ToString();
		}
		
		#endregion

		#region Match action and Conversion methods
		
		/// <summary>
		/// On failure nMatchValue stays -1 and the default value ToEnum produced is not passed on;
		/// (int) unboxes, so this needs an int-based enum.
		/// </summary>
		public static bool Match(Type typeEnum, string strMatch, out int nMatchValue)
		{
			nMatchValue = -1;
			object objEnum;
			bool success = ToEnum(typeEnum, strMatch, out objEnum);
			if (!success)
				return false;
			nMatchValue = (int)objEnum;
			return true;
		}

		/// <summary>
		/// Looks the value up in a freshly built map; a value with no element, such as an excluded
		/// field or an unnamed number, throws ArgumentOutOfRangeException.
		/// </summary>
		public static EnumElement ToEnumElement(object enumValue)
		{
			if (enumValue is EnumElement)
				return (enumValue as EnumElement);

			Dictionary<System.Object, EnumElement> map = ConstructMap(enumValue.GetType());
			EnumElement result;
			if (!map.TryGetValue(enumValue, out result))
				throw new ArgumentOutOfRangeException(enumValue.ToString(), "Enum value is either duplicate or excluded.");
			return result;
		}
		
		/// <summary>
		/// Accepts an element or an enum value; anything else throws InvalidOperationException, and
		/// an element without a char form makes CharValue throw.
		/// </summary>
		public static char ToChar(object enumValue)
		{
			EnumElement ee = null;
			if (enumValue is EnumElement)
				ee = (EnumElement)enumValue;
			else if (enumValue.GetType().IsEnum)
				ee = EnumElement.ToEnumElement(enumValue);
			if (ee == null)
				throw new InvalidOperationException("The input is not an enumeration");
			return ee.CharValue;
		}

		/// <summary>
		/// Any failure gives an empty string instead of an exception.
		/// </summary>
		public static string ToCharString(object enumValue)
		{
			try 
			{
				char ch = ToChar(enumValue);
				return ch.ToString();
			}
			catch 
			{
				return "";
			}
		}

		/// <summary>
		/// Linear scan of the sorted cached list; the first element the lookup equals wins.
		/// Example: Lookup("5") tests char '5' and number 5 together, so with Five = 5 and Digit =
		/// 53 whichever sorts first is returned.
		/// </summary>
		static bool _ToEnum(Type typeEnum, EnumElement.Lookup lu, out object fieldValue)
		{
			List<EnumElement> enumFieldList = ConstructList(typeEnum);
		    int nMatchIdx = -1;
			//
			// First, try the simple straight forward values that exist
			
			for(int i=0; i < enumFieldList.Count; i++) 
			{
				EnumElement ee = enumFieldList[i];
				if (lu.Equals(ee))
				{
					nMatchIdx = i;
					break;
				}

			}
			if (nMatchIdx == -1) 
			{
				fieldValue = null;
				return false;
			}
			EnumElement enum_obj = (EnumElement)enumFieldList[nMatchIdx];
			fieldValue = enum_obj.Value;
			return true;
		}
		/// <summary>
		/// On a miss the out value still receives the type's default, and false marks it as a
		/// fallback.
		/// </summary>
		private static bool ToEnum(Type typeEnum, EnumElement.Lookup lu, out object fieldValue)
		{
			bool success = _ToEnum(typeEnum, lu, out fieldValue);
			if (success) 
			{
				return true;
			}
			fieldValue = DefaultEnumValue(typeEnum);
			return false;
		}
		
		/// <summary>
		/// Matched by character code, so 'A' finds the element valued 65.
		/// </summary>
		public static bool ToEnum(Type typeEnum, char match, out object fieldValue)
		{
			return ToEnum(typeEnum, new EnumElement.Lookup(match), out fieldValue);
		}

		public static bool ToEnum(Type typeEnum, int nValue, out object fieldValue)
		{
			return ToEnum(typeEnum, new EnumElement.Lookup(nValue), out fieldValue);
		}
		
		public static bool ToEnum(Type typeEnum, string match, out object fieldValue)
		{
			return ToEnum(typeEnum, new EnumElement.Lookup(match), out fieldValue);
		}

		public static bool ToEnum(Type typeEnum, string match, bool bIgnoreCase, out object fieldValue)
		{
			return ToEnum(typeEnum, new EnumElement.Lookup(match, bIgnoreCase), out fieldValue);
		}

		/// <summary>
		/// Dispatches on the runtime type of match as the Lookup object constructor does; an enum
		/// of another type is matched by its number and its name.
		/// </summary>
		public static bool ToEnum(Type typeEnum, object match, out object fieldValue)
		{
			return ToEnum(typeEnum, new EnumElement.Lookup(match), out fieldValue);
		}

		/// <summary>
		/// (T) unboxes the result; when the type has no elements the default is null, and this cast
		/// then throws for an enum T.
		/// </summary>
		public static bool ToEnum<T>(EnumElement.Lookup lu, out T fieldValue)
		{
			object objOut;
			bool success = ToEnum(typeof(T), lu, out objOut);
			fieldValue = (T)objOut;
			return success;
		}

		public static bool ToEnum<T>(char match, out T fieldValue)
		{
			object objOut;
			bool success = ToEnum(typeof(T), match, out objOut);
			fieldValue = (T)objOut;
			return success;
		}
		
		public static bool ToEnum<T>(int nValue, out T fieldValue)
		{
			object objOut;
			bool success = ToEnum(typeof(T), nValue, out objOut);
			fieldValue = (T)objOut;
			return success;
		}

		/// <summary>
		/// Case-sensitive text matching.
		/// </summary>
		public static bool ToEnum<T>(string match, out T fieldValue)
		{
			return ToEnum<T>(match, false, out fieldValue);
		}

		public static bool ToEnum<T>(string match, bool bIgnoreCase, out T fieldValue)
		{
			object objOut;
			bool success = ToEnum(typeof(T), match, bIgnoreCase, out objOut);
			fieldValue = (T)objOut;
			return success;
		}

		public static bool ToEnum<T>(object match, out T fieldValue)
		{
			object objOut;
			bool success = ToEnum(typeof(T), match, out objOut);
			fieldValue = (T)objOut;
			return success;
		}

		/// <summary>
		/// Drops the success flag, so a miss cannot be told from a match that equals the default
		/// value.
		/// </summary>
		public static object ToEnum(Type typeEnum, EnumElement.Lookup lu)
		{
			object retVal;
			ToEnum(typeEnum, lu, out retVal);
			return retVal;
		}
		
		/// <summary>
		/// Same as the int overload: the character's code is searched.
		/// </summary>
		public static object ToEnum(Type typeEnum, char chValue)
		{
			return ToEnum(typeEnum, (int)chValue);
		}

		public static object ToEnum(Type typeEnum, int nValue)
		{
			return ToEnum(typeEnum, new EnumElement.Lookup(nValue));
		}
		
		public static object ToEnum(Type typeEnum, string match)
		{
			return ToEnum(typeEnum, new EnumElement.Lookup(match));
		}

		public static object ToEnum(Type typeEnum, string match, bool bIgnoreCase)
		{
			return ToEnum(typeEnum, new EnumElement.Lookup(match, bIgnoreCase));
		}

		public static object ToEnum(Type typeEnum, object match)
		{
			return ToEnum(typeEnum, new EnumElement.Lookup(match));
		}

		public static T ToEnum<T>(EnumElement.Lookup lu)
		{
			return (T)ToEnum(typeof(T), lu);
		}

		public static T ToEnum<T>(char chValue)
		{
			return (T)ToEnum(typeof(T), chValue);
		}
		
		public static T ToEnum<T>(int nValue)
		{
			return (T)ToEnum(typeof(T), nValue);
		}
		
		public static T ToEnum<T>(string match)
		{
			return (T)ToEnum(typeof(T), match);
		}

		public static T ToEnum<T>(string match, bool bIgnoreCase)
		{
			return (T)ToEnum(typeof(T), match, bIgnoreCase);
		}

		public static T ToEnum<T>(object match)
		{
			return (T)ToEnum(typeof(T), match);
		}

		/// <summary>
		/// Tries in order: the DefaultValue attribute's value if it is of this enum type; otherwise
		/// its text, or for another enum its number, matched in this type; then the element valued
		/// 0; then the first element in sort order; null for an empty list. Example:
		/// [DefaultValue(3)] is matched as "3", hence by number 3.
		/// </summary>
		public static object DefaultEnumValue(Type typeEnum)
		{
			//
			// Ensure that the enumeration type is registered

			ConstructList(typeEnum);

			object fieldValue = null;
			if (s_mapDefaults.ContainsKey(typeEnum.FullName))
			{
				object objValue = s_mapDefaults[typeEnum.FullName];
				if (null != objValue)
				{
					if (objValue.GetType().Equals(typeEnum))
					{
						return objValue;
					}
					else
					{
						// (int) unboxes, so a default from another enum must be int-based; its
						// number is then searched as text.
						if (objValue.GetType().IsEnum)
							objValue = (int)objValue;
						if (ToEnum(typeEnum, objValue.ToString(), out fieldValue))
						{
							return fieldValue;
						}
					}
				}
			}

			// _ToEnum returns false on a miss instead of re-entering DefaultEnumValue, which
			// ToEnum would do.
			if (_ToEnum(typeEnum, new EnumElement.Lookup(0), out fieldValue))
			{
				return fieldValue;
			}
			else 
			{
				List<EnumElement> enumFieldList = ConstructList(typeEnum);
				if (null == enumFieldList || enumFieldList.Count == 0)
					return null;
				return enumFieldList[0].Value;
			}
		}

		public static T DefaultEnumValue<T>()
		{
			return (T)DefaultEnumValue(typeof(T));
		}

		/// <summary>
		/// Building the list first fills the display-name cache; without an EnumDisplayName text
		/// the type's short name is returned.
		/// </summary>
		public static string EnumName(System.Type tpEnum)
		{
			ConstructList(tpEnum);
			if (s_mapEnumNames.ContainsKey(tpEnum.FullName))
				return s_mapEnumNames[tpEnum.FullName];
			return tpEnum.Name;
		}

		public static string EnumName<T>()
		{
			return EnumName(typeof(T));
		}

		/// <summary>
		/// Compares only each element's first tag using Equals, so an int tag does not match a long
		/// argument with the same number; no match returns the default value, not null.
		/// </summary>
		public static object ToEnumByTag(System.Type typeEnum, object tagValue)
		{
			List<EnumElement> query = ConstructList(typeEnum);
			foreach (EnumElement ee in query)
			{
				object objTag = ee.Tag;
				if (null != objTag)
				{
					if (objTag.Equals(tagValue)) return ee.Value;
				}
			}
			//If not found retrieve the one with default status

			return EnumElement.DefaultEnumValue(typeEnum);
		}

		public static T ToEnumByTag<T>(object tagValue)
		{
			return (T)ToEnumByTag(typeof(T), tagValue);
		}

		public static object ToEnumByProperty(System.Type typeEnum, string prop, string searchValue)
		{
			List<EnumElement> query = ConstructList(typeEnum);
			foreach (EnumElement ee in query)
			{
				string elementValue;

				//
				// There could be multiple properties in a EnumElement
				// Hence return the first value found

				elementValue = (string)(ValueAssistant)ee.Properties[prop];
				// Ordinal, case-sensitive string comparison; the first element in sort order whose
				// value matches is returned.
				if (elementValue == searchValue) return ee.Value;
			}

			return EnumElement.DefaultEnumValue(typeEnum);
		}

		public static T ToEnumByProperty<T>(string prop, string searchValue)
		{
			return (T)ToEnumByProperty(typeof(T), prop, searchValue);
		}
		
		/// <summary>
		/// Both values become their cached elements, so the result follows the type's sort rule
		/// rather than raw numbers. Example: under Numeric, a field valued 9 with [SortOrder(0)]
		/// compares below one valued 1.
		/// </summary>
		public static int Compare<TEnum>(TEnum left, TEnum right)
		{
			return EnumElement.ToEnumElement( (object)left ).CompareTo(EnumElement.ToEnumElement( (object)right ));
		}

		/// <summary>
		/// On a tie right is returned; Max below does the same.
		/// </summary>
		public static TEnum Min<TEnum>(TEnum left, TEnum right)
		{
			int compare = Compare(left, right);
			if (compare < 0)
				return left;
			return right;
		}

		public static TEnum Max<TEnum>(TEnum left, TEnum right)
		{
			int compare = Compare(left, right);
			if (compare > 0)
				return left;
			return right;
		}
		
		#endregion
		
		#region Implements ICloneable
		object ICloneable.Clone()
		{
			return Clone();
		}

		/// <summary>
		/// Copies type, name, value, display name, description, display flag and sort data, plus
		/// the tags into a new list that shares the tag objects; the field info, humanised name,
		/// char flags and numeric override keep their initial values.
		/// </summary>
		public EnumElement Clone()
		{
			EnumElement ee = new EnumElement();
			ee._type         = this._type;
			ee._fieldName    = this._fieldName;
			ee._fieldValue   = this._fieldValue;
			ee._displayName  = this._displayName;
			ee._description  = this._description;
			ee._returnDisplayName = this._returnDisplayName;
			ee._sortOptions  = this._sortOptions;
			ee._sortOrder    = this._sortOrder;

			foreach(object obj in this._tags)
				ee._tags.Add(obj);

			return ee;
		}
		#endregion
		
		#region Implements IConvertible
		/// <summary>
		/// Integral conversions go through Convert on the stored value and throw OverflowException
		/// when it does not fit; double, single, decimal, boolean and date conversions always throw
		/// InvalidCastException.
		/// </summary>
		public ulong ToUInt64(IFormatProvider provider)
		{
			return Convert.ToUInt64(this._fieldValue);
		}

		public sbyte ToSByte(IFormatProvider provider)
		{
			return Convert.ToSByte(this._fieldValue);
		}

		public double ToDouble(IFormatProvider provider)
		{
			throw (new InvalidCastException());
		}

		public DateTime ToDateTime(IFormatProvider provider)
		{
			throw(new InvalidCastException());
		}

		public float ToSingle(IFormatProvider provider)
		{
			throw(new InvalidCastException());
		}

		public bool ToBoolean(IFormatProvider provider)
		{
			throw(new InvalidCastException());
		}

		public int ToInt32(IFormatProvider provider)
		{
			return Convert.ToInt32(this._fieldValue);
		}

		public ushort ToUInt16(IFormatProvider provider)
		{
			return Convert.ToUInt16(this._fieldValue);
		}

		public short ToInt16(IFormatProvider provider)
		{
			return Convert.ToInt16(this._fieldValue);
		}

		string IConvertible.ToString(IFormatProvider provider)
		{
			return this._fieldValue.ToString();
		}

		public byte ToByte(IFormatProvider provider)
		{
			return Convert.ToByte(this._fieldValue);
		}

		public char ToChar(IFormatProvider provider)
		{
			return Convert.ToChar(this._fieldValue);
		}

		public long ToInt64(IFormatProvider provider)
		{
			return Convert.ToInt64(this._fieldValue);
		}

		/// <summary>
		/// Reports the boxed enum's type code, which for an enum is that of its underlying integral
		/// type.
		/// </summary>
		public TypeCode GetTypeCode()
		{
			IConvertible conv = (IConvertible)this._fieldValue;
			return conv.GetTypeCode();
		}

		public decimal ToDecimal(IFormatProvider provider)
		{
			throw(new InvalidCastException());
		}

		/// <summary>
		/// Only two targets, compared by full type name: Lookup, built from the value as an int,
		/// and EnumElement, which returns a clone; any other type throws NotSupportedException.
		/// </summary>
		public object ToType(Type conversionType, IFormatProvider provider)
		{
			if (conversionType.FullName == typeof(EnumElement.Lookup).FullName)
			{
				//return Lookup
				return new EnumElement.Lookup(Convert.ToInt32(this.Value));
			}
			else if (conversionType.FullName == this.GetType().FullName)
			{
				return this.Clone();
			}
			else
				throw new NotSupportedException();
		}

		public uint ToUInt32(IFormatProvider provider)
		{
			return Convert.ToUInt32(this._fieldValue);
		}
		#endregion
	}
}
