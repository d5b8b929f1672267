using System;

namespace System.Runtime.CompilerServices
{
	/// <summary>
	/// Enables extension methods when building without System.Core
	/// </summary>
	public class ExtensionAttribute : Attribute
	{
		/// <summary>
		/// The compiler recognizes this attribute by its full name, which is why it sits in
		/// System.Runtime.CompilerServices.
		/// </summary>
		public ExtensionAttribute()
		{
		}
	} // EOC
} // EON
