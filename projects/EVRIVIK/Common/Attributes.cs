/*
 * Simple attribute classes that each carry one value (text, integer, date, boolean, text list or
 * type) on any target. The AttributeExtenders methods read them back.
 */
namespace EVRIVIK.Common
{
	using System;
	using EVRIVIK.Common;

	[AttributeUsage(AttributeTargets.All)]
	public class TextAttribute : Attribute
	{
		private string m_Text;
		public TextAttribute()
		{
		}
		public TextAttribute(string text)
		{
			m_Text = text;
		}
		public string Text 
		{ 
			get { return m_Text; }
			set { m_Text = value; }
		}
	}

	[AttributeUsage(AttributeTargets.All)]
	public class IntAttribute : Attribute
	{
		private int m_Value;
		public IntAttribute()
		{
		}
		public IntAttribute(int value)
		{
			m_Value = value;
		}
		public int Value
		{ 
			get { return m_Value; }
			set { m_Value = value; }
		}
	}
	[AttributeUsage(AttributeTargets.All)]
	public class DateTimeAttribute : Attribute
	{ 
		/// <summary>
		/// The date is kept as text and only parsed, through the ValueAssistant conversion, each
		/// time Value is read.
		/// </summary>
		private string m_DateValue;
		public DateTimeAttribute()
		{ 
			DateTime date= DateTime.MinValue;
			m_DateValue = date.ToString();
		}
		public DateTimeAttribute(string value)
		{
			DateTime date= DateTime.MinValue;
			m_DateValue = date.ToString();
			m_DateValue = value;
		}
		public DateTime Value
		{ 
			get 
			{ 
				return (DateTime) (ValueAssistant) m_DateValue.AssistedStringValue();
			}
			set { m_DateValue = value.ToString(); }
		}
		public bool HasValue
		{ 
			// Reading HasValue goes through Value, so the stored text is parsed again on every
			// call.
			get { return Value.IsNotNullValue(); }
		}
	}

	[AttributeUsage(AttributeTargets.All)]
	public class BooleanAttribute : Attribute
	{
		private bool m_Flag;
		public BooleanAttribute()
		{
		}
		public BooleanAttribute(bool bFlag)
		{
			m_Flag = bFlag;
		}
        /// <summary>
        /// Attribute arguments must be constants, so the string and object overloads convert their
        /// argument to a boolean through AssistedStringValue or AssistedObjectValue and then pass
        /// it to the bool constructor.
        /// </summary>
        public BooleanAttribute(string flag):this(flag.AssistedStringValue().BoolValue)
		{
		}
        public BooleanAttribute(object flag)
            : this(flag.AssistedObjectValue().BoolValue)
        {
        }
		public bool Flag 
		{ 
			get { return m_Flag; }
			set { m_Flag = value; }
		}
	}
	[AttributeUsage(AttributeTargets.All)]
	public class TextArrayAttribute : TextAttribute
	{
		public TextArrayAttribute(){}
		public TextArrayAttribute(string text):base(text){}
		public string[] Array
		{
			get 
			{ 
				// Null or empty Text gives an empty array rather than null.
				if ( Text.IsNullOrEmpty() ) return new string[0];
				return Text.Split(",|; "); 
			}
		}
	}
	[AttributeUsage(AttributeTargets.All)]
	public class TypeAttribute : Attribute
	{
		private Type m_Type;
		public TypeAttribute()
		{
		}
		public TypeAttribute(Type type)
		{
			m_Type = type;
		}
		public Type Type 
		{ 
			get { return m_Type; }
			set { m_Type = value; }
		}
	}
}
