using System;
using System.Collections.Generic;

namespace DaltaLio.DL.Zoho.Engine.API
	{
	public static class Extenders
		{
		//-no throw on a null list or on repeated keys: the last item with a key wins, null keys are skipped
		public static Dictionary<TKey, T> ToSafeDictionary<T, TKey>(this IEnumerable<T> items, Func<T, TKey> keySelector)
			{
			Dictionary<TKey, T> result = new Dictionary<TKey, T>();
			if( items != null )
				foreach( T item in items )
					{
					TKey key = keySelector(item);
					if( key != null )
						result[key] = item;
					}
			return result;
			}
		}
	}
