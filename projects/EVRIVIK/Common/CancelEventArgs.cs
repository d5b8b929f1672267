/*
 * Event arguments that carry a value of type T and a Cancel flag handlers can set. Cancel is false
 * unless a constructor is given true.
 */
namespace EVRIVIK.Common
{
	using System;
	public class CancelEventArgs<T> : EventArgs<T>
	{
        public CancelEventArgs(T value) : this(false, value) {}
        public CancelEventArgs() : this(false) {}
        public CancelEventArgs(bool cancel) 
		{
			Cancel = cancel;
		}
        public CancelEventArgs(bool cancel, T value)
            : base(value)
		{
			Cancel = cancel;
		}
		public bool Cancel
		{
			get;
			set;
		}
	}
}
