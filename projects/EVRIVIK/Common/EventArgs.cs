/*
 * Generic event arguments with one read-write value, default(T) when none is passed.
 */
namespace EVRIVIK.Common
{
	using System;

	public class EventArgs<T> : EventArgs
	{ 
        public EventArgs(T value)
        {
            Value = value;
        }
        public EventArgs() : this(default(T)) {}
		public T Value
		{ 
			get;set;
		}
	}
}
