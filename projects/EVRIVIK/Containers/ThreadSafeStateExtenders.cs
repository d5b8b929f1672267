/*
 * Get-or-create helpers for ThreadSafeState. Under the container's lock, a key's value is read and
 * then either handed to a callback when present or produced by a factory and stored. This makes
 * the check and the insert one step for other code using the same lock.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace EVRIVIK.Containers
{
	public static class ThreadSafeStateExtenders
	{
		public static TValue Accumulate<TKey, TValue>(this ThreadSafeState<TKey, TValue> container, TKey key, Func<TValue> createObjectHandler = null)
		{
			return container.ProtectedAccess(key, null, createObjectHandler);
		}

		public static TValue ProtectedAccess<TKey, TValue>(this ThreadSafeState<TKey, TValue> container, TKey key, Action<TValue> protectedCodeIfFound, Func<TValue> protectedCodeIfNotFound)
		{
			if (container == null)
				return default(TValue);
			using (container.LockContainer())
			{
				var value = container[key];
				if (value != null)
				{
					if (protectedCodeIfFound != null)
						protectedCodeIfFound(value);
				}
				else
				{ // not found
					if (protectedCodeIfNotFound != null)
					{
						value = protectedCodeIfNotFound();
						// A null factory result is returned but not stored, so the next call for
						// that key runs the factory again.
						if (value != null)
						{
							container[key] = value;
						}
					}
				}
				return value;
			}
		}
	}
}
