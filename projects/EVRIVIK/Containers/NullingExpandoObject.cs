/*
 * Dynamic object whose members live in a string-keyed dictionary. Setting a member adds or
 * overwrites its entry, and reading any member name succeeds. The constructors can seed the
 * dictionary from another dictionary or from an ExpandoObject.
 */
using EVRIVIK.Common;
using System;
using System.Collections.Generic;
using System.Dynamic;

namespace EVRIVIK.Containers
{
	public class NullingExpandoObject : DynamicObject
	{
		private Dictionary<String, Object> m_Dictionary = new Dictionary<String, Object>();

		public NullingExpandoObject()
		{
		}

		public NullingExpandoObject(IDictionary<String, Object> dictionary)
		{
			m_Dictionary.Merge(dictionary, true, true, false, true);
		}

		public NullingExpandoObject(ExpandoObject e)
		{
			m_Dictionary.Merge(e, true, true, false, true);
		}

		public Dictionary<String, Object> Dictionary
		{
			get { return m_Dictionary; }
		}

		public override bool TryGetMember(GetMemberBinder binder, out object result)
		{
			// Never throw exception, just return null
			m_Dictionary.TryGetValue(binder.Name, out result); // no strict typing in dynamic objects
			// Returning true even when no entry exists tells the binder the lookup worked, so a
			// missing member reads as null instead of raising a binder exception.
			return true;
		}

		public override bool TrySetMember(SetMemberBinder binder, Object value)
		{
			m_Dictionary[binder.Name] = value;
			return true;
		}
	}
}
