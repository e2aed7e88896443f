using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Game
{
	public static class ReadOnlyCollectionExtensions
	{
		/// <summary>
		/// The items that match, in their order.
		/// </summary>
		public static ReadOnlyCollection<T> ToReadOnlyCollection<T>( this IEnumerable<T> items, Func<T, bool> match )
		{
			var ret = new List<T>();
			foreach ( var item in items )
				if ( match( item ) )
					ret.Add( item );
			return ret.AsReadOnly();
		}
	}
}
