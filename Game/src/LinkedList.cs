/*
 * Implements a doubly linked list whose single, reused enumerator restarts from the first node
 * when the list is modified, instead of throwing. Inserts and removes write a node's private Next,
 * Previous and List through three static delegates. The node type's static constructor fills these
 * delegates in, and each setter skips a null node, so a missing neighbour at either end needs no
 * special case. Each mutation sets the changed flag, which the enumerator reads and clears on its
 * next MoveNext.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Game
{
	/// <summary>
	/// Linked list with Enumerator Reset() (Collection changed is not an error but the enumerator resets)
	/// </summary>
	public class LinkedList<T1> : IEnumerable<T1>
	{
		/// <summary>
		/// The enclosing list cannot reach the nested node type's private setters, so the node
		/// class supplies these delegates; they are shared by all lists of one element type.
		/// </summary>
		static private Action<LinkedListNode<T1>, LinkedListNode<T1>> SetNextImplementation;
		static private Action<LinkedListNode<T1>, LinkedListNode<T1>> SetPreviousImplementation;
		static private Action<LinkedListNode<T1>, LinkedList<T1>> SetListImplementation;

		/// <summary>
		/// Node of LinkedList
		/// </summary>
		public class LinkedListNode<T2>
		{
			public readonly T2 Value;

			public LinkedListNode(T2 value)
			{
				Value = value;
			}

			public LinkedListNode<T2> Next { get; private set; }
			public LinkedListNode<T2> Previous { get; private set; }
			public LinkedList<T1> List { get; private set; }

			/// <summary>
			/// Static so the static constructor can assign them; a null node is skipped, which lets
			/// callers pass First, Last or an absent neighbour without checking.
			/// </summary>
			static private void SetNextNothingness(LinkedListNode<T1> node, LinkedListNode<T1> next) { if (node != null) node.Next = next; }
			static private void SetPreviousNothingness(LinkedListNode<T1> node, LinkedListNode<T1> previous) { if (node != null) node.Previous = previous; }
			static private void SetListNothingness(LinkedListNode<T1> node, LinkedList<T1> list) { if (node != null) node.List = list; }

			/// <summary>
			/// Runs before the first node of this type is created, so any node a list method
			/// receives already has the three delegates set.
			/// </summary>
			static LinkedListNode()
			{
				SetNextImplementation = SetNextNothingness;
				SetPreviousImplementation = SetPreviousNothingness;
				SetListImplementation = SetListNothingness;
			}

			/// <summary>
			/// Fallback used when a delegate is still null: rebinds the Next and Previous setters
			/// to this node's instance methods and leaves the List setter as it was.
			/// </summary>
			public void Init()
			{
				SetNextImplementation = SetNextMethod;
				SetPreviousImplementation = SetPreviousMethod;
			}

			private void SetNextMethod(LinkedListNode<T1> node, LinkedListNode<T1> next) { if (node != null) node.Next = next; }
			private void SetPreviousMethod(LinkedListNode<T1> node, LinkedListNode<T1> previous) { if (node != null) node.Previous = previous; }
			private void SetListMethod(LinkedListNode<T1> node, LinkedList<T1> list) { if (node != null) node.List = list; }
		}

		public int Count { get; private set; }
		public LinkedListNode<T1> First { get; private set; }
		public LinkedListNode<T1> Last { get; private set; }

		private bool changed = false;

		/// <summary>
		/// Typed as the interface, so the struct is boxed once and both GetEnumerator overloads
		/// return this same object; two loops over one list at the same time share one position.
		/// </summary>
		private readonly IEnumerator<T1> enumerator = new Enumerator();

		public LinkedList()
		{
			// Reset copies this static into the enumerator's List while that is still null;
			// clearing it afterwards leaves the static null outside this constructor.
			enumeratorParent = this;
			enumerator.Reset();
			enumeratorParent = null;
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			enumerator.Reset();
			return enumerator;
		}

		public IEnumerator<T1> GetEnumerator()
		{
			enumerator.Reset();
			return enumerator;
		}

		public LinkedListNode<T1> AddFirst(T1 value) { return AddFirst(new LinkedListNode<T1>(value)); }
		public LinkedListNode<T1> AddFirst(LinkedListNode<T1> node)
		{
			// A null node, or one already in this list, is returned as is, with Count and links
			// untouched.
			if (node == null || node.List == this) return node;

			Count++;
			if (SetNextImplementation == null || SetPreviousImplementation == null || SetListImplementation == null) node.Init();
			// On an empty list First is null, so the node gets no Next, the back-link write is
			// skipped, and Last is set below as well.
			SetNextImplementation(node, First);
			SetPreviousImplementation(First, node);
			SetListImplementation(node, this);
			First = node;
			if (Last == null) Last = node;
			changed = true;
			return node;
		}
		public LinkedListNode<T1> AddBefore(LinkedListNode<T1> addBeforeThis, T1 value) { return AddBefore(addBeforeThis, new LinkedListNode<T1>(value)); }
		public LinkedListNode<T1> AddBefore(LinkedListNode<T1> addBeforeThis, LinkedListNode<T1> newNode)
		{
			// The anchor must belong to this list; otherwise nothing changes and newNode is
			// returned unlinked.
			if (addBeforeThis == null || addBeforeThis.List != this || newNode == null || newNode.List == this) return newNode;

			Count++;
			if (SetNextImplementation == null || SetPreviousImplementation == null || SetListImplementation == null) newNode.Init();
			// Order matters: addBeforeThis.Previous is read by the next step before the anchor's
			// own Previous is overwritten. For A<->B, AddBefore(B, N) sets A.Next=N, N.Previous=A,
			// N.Next=B, B.Previous=N; if B is First, A is null and its write is skipped.
			SetNextImplementation(addBeforeThis.Previous, newNode);
			SetPreviousImplementation(newNode, addBeforeThis.Previous);
			SetNextImplementation(newNode, addBeforeThis);
			SetPreviousImplementation(addBeforeThis, newNode);
			SetListImplementation(newNode, this);
			if (First == addBeforeThis) First = newNode;
			changed = true;
			return newNode;
		}
		public LinkedListNode<T1> AddAfter(LinkedListNode<T1> addAfterThis, T1 value) { return AddAfter(addAfterThis, new LinkedListNode<T1>(value)); }
		public LinkedListNode<T1> AddAfter(LinkedListNode<T1> addAfterThis, LinkedListNode<T1> newNode)
		{
			if (addAfterThis == null || addAfterThis.List != this || newNode == null || newNode.List == this) return newNode;

			Count++;
			if (SetNextImplementation == null || SetPreviousImplementation == null || SetListImplementation == null) newNode.Init();
			// Mirror of AddBefore: the anchor's Next is read twice before it is overwritten last;
			// after Last the neighbour is null, that write is skipped, and Last moves.
			SetPreviousImplementation(addAfterThis.Next, newNode);
			SetNextImplementation(newNode, addAfterThis.Next);
			SetPreviousImplementation(newNode, addAfterThis);
			SetNextImplementation(addAfterThis, newNode);
			SetListImplementation(newNode, this);
			if (Last == addAfterThis) Last = newNode;
			changed = true;
			return newNode;
		}
		public LinkedListNode<T1> AddLast(T1 value) { return AddLast(new LinkedListNode<T1>(value)); }
		public LinkedListNode<T1> AddLast(LinkedListNode<T1> node)
		{
			if (node == null || node.List == this) return node;

			Count++;
			if (SetNextImplementation == null || SetPreviousImplementation == null || SetListImplementation == null) node.Init();
			// The old Last becomes the node's predecessor; on an empty list it is null, so First
			// is set as well.
			SetPreviousImplementation(node, Last);
			SetNextImplementation(Last, node);
			SetListImplementation(node, this);
			Last = node;
			if (First == null) First = node;
			changed = true;
			return node;
		}
		public void Remove(LinkedListNode<T1> node)
		{
			// Proceeds only for a node owned by this list that has a neighbour, or that is the
			// single node and equals First.
			if (node == null || node.List != this || Count <= 0 || !(node.Next != null || node.Previous != null || (Count == 1 && node == First))) return;
			Count--;

			// First and Last are moved before unlinking, while node.Next and node.Previous still
			// point at the neighbours.
			if (node == First) First = node.Next;
			if (node == Last) Last = node.Previous;
			if (SetNextImplementation == null || SetPreviousImplementation == null || SetListImplementation == null) node.Init();
			// Bridges the neighbours, so A<->N<->B becomes A<->B; the node is then fully detached,
			// List included, so it can be added again.
			SetNextImplementation(node.Previous, node.Next);
			SetPreviousImplementation(node.Next, node.Previous);
			SetNextImplementation(node, null);
			SetPreviousImplementation(node, null);
			SetListImplementation(node, null);
			changed = true;
		}
		public void RemoveFirst() { Remove(First); }
		public void RemoveLast() { Remove(Last); }
		public void Clear()
		{
			while (Count > 0) RemoveFirst();
			// Set even when the list was already empty, so the next MoveNext restarts from First.
			changed = true;
		}

		public struct Enumerator : IEnumerator<T1>
		{
			private LinkedList<T1> List;
			private bool reset;
			private LinkedListNode<T1> _current;

			/// <summary>
			/// Valid only after MoveNext returned true, since the current node is dereferenced
			/// directly.
			/// </summary>
			object IEnumerator.Current { get { return _current.Value; } }
			public T1 Current { get { return _current.Value; } }

			/// <summary>
			/// Returns false once past Last. After a change, one restart from First happens; for
			/// A,B with the loop at A, AddLast(C) makes the next calls yield A, B, C.
			/// </summary>
			public bool MoveNext()
			{
				if (List != null)
				{
					// After Reset, or when the list has changed, enumeration starts again at First.
					if (reset || List.changed)
					{
						_current = List.First;
						List.changed = false;
					}
					else _current = _current.Next;
					reset = false;
				}

				return _current != null;
			}

			/// <summary>
			/// Only the call from the list constructor can capture the owner; afterwards Reset just
			/// arms a restart at First.
			/// </summary>
			public void Reset()
			{
				if (List == null) if (enumeratorParent != null) List = enumeratorParent;
				reset = true;
			}

			/// <summary>
			/// Nothing to release; the same object is handed out again by GetEnumerator.
			/// </summary>
			public void Dispose() { }
		}

		/// <summary>
		/// Non-null only inside the LinkedList constructor, where it passes the new list to its
		/// enumerator.
		/// </summary>
		static private LinkedList<T1> enumeratorParent = null;
	}
}
