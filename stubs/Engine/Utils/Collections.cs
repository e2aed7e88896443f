// Stand-in for the engine's collection helpers ReadOnlyICollection, ArrayAllocator and Pair
// (Engine.Utils): the engine is the host program and is not rebuilt.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Engine.Utils
{
	/// <summary>A read-only view of a live collection.</summary>
	public class ReadOnlyICollection<T> : ICollection<T>
	{
		ICollection<T> items;

		public ReadOnlyICollection( ICollection<T> items ) { this.items = items; }

		public int Count { get { return items.Count; } }
		public bool IsReadOnly { get { return true; } }
		public bool Contains( T item ) { return items.Contains( item ); }
		public void CopyTo( T[] array, int arrayIndex ) { items.CopyTo( array, arrayIndex ); }
		public IEnumerator<T> GetEnumerator() { return items.GetEnumerator(); }
		IEnumerator IEnumerable.GetEnumerator() { return items.GetEnumerator(); }
		public void Add( T item ) { throw new NotSupportedException(); }
		public bool Remove( T item ) { throw new NotSupportedException(); }
		public void Clear() { throw new NotSupportedException(); }
	}

	/// <summary>
	/// Keeps arrays exactly as long as their elements: each change replaces the array passed by ref.
	/// The engine's allocator reuses arrays (its constructor's tuning values); this one does not.
	/// </summary>
	public class ArrayAllocator<T>
	{
		public readonly T[] ZeroArray = new T[ 0 ];

		public ArrayAllocator( int maxCachedLength, bool threadSafe, int cachedArraysPerLength ) { }

		public void AddElement( ref T[] array, T element ) { InsertElement( ref array, array.Length, element ); }

		public void InsertElement( ref T[] array, int index, T element )
		{
			T[] result = new T[ array.Length + 1 ];
			Array.Copy( array, 0, result, 0, index );
			result[ index ] = element;
			Array.Copy( array, index, result, index + 1, array.Length - index );
			array = result;
		}

		public void RemoveElementAt( ref T[] array, int index )
		{
			T[] result = array.Length == 1 ? ZeroArray : new T[ array.Length - 1 ];
			Array.Copy( array, 0, result, 0, index );
			Array.Copy( array, index + 1, result, index, array.Length - index - 1 );
			array = result;
		}

		public void RemoteAllElements( ref T[] array ) { array = ZeroArray; }
	}

	public struct Pair<T1, T2>
	{
		public T1 First;
		public T2 Second;

		public Pair( T1 first, T2 second ) { First = first; Second = second; }
	}
}
