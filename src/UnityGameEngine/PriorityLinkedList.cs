/*
 * Builds a queue of items out of per-priority linked lists. Each PriorityLinkedList carries one
 * int priority, and PriorityLinkedListQueue keeps these lists in the inherited heap with the
 * highest priority on top. Push, Pop, Peek and the Remove methods find a priority's list by linear
 * scan, using the current highest priority when none is given. A list is deleted from the heap
 * once it becomes empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace UnityGameEngine
{
	public class PriorityLinkedList<T> : LinkedList<T>, IComparable<PriorityLinkedList<T>>
	{
		int priority = 0;

		public PriorityLinkedList(int priority = 0)
		{
			this.priority = priority;
		}

		public int Priority
		{
			get
			{
				return priority;
			}
		}

		/// <summary>
		/// Returns other minus this, which inverts the order so that the heap, which keeps the
		/// smallest value on top, holds the highest priority there. For priorities 5 and 2, the 5
		/// list compares as 2 - 5 = -3, so it comes first.
		/// </summary>
		public int CompareTo(PriorityLinkedList<T> other)
		{
			return other.priority - priority;
		}

		public int CompareTo(int priority)
		{
			return priority - this.priority;
		}
	}

	public class PriorityLinkedListQueue<T> : PriorityQueue<PriorityLinkedList<T>>
	{

		public PriorityLinkedListQueue()
		{
		}

		/// <summary>
		/// This calls base.Peek explicitly because a plain Peek() here would bind to this class's
		/// Peek(int?) and recurse. An empty queue reports priority 0.
		/// </summary>
		int GetHighestPriority()
		{
			PriorityLinkedList<T> highest = base.Peek();

			if (highest == null)
				return 0;

			return highest.Priority;
		}

		int FindPriorityLinkedListIndex(int priority)
		{
			for (int i = 0; i < base.Count; i++)
			{
				if (priority == data[i].Priority)
				{
					return i;
				}
			}

			return -1;
		}

		PriorityLinkedList<T> FindPriorityLinkedList(int priority)
		{
			int index = FindPriorityLinkedListIndex(priority);

			if (index == -1)
				return null;

			return data[index];
		}

		public void Push(T item, int? priority = null)
		{
			int highest = priority ?? GetHighestPriority();

			PriorityLinkedList<T> PriorityLinkedList = FindPriorityLinkedList(highest);
			if (PriorityLinkedList == null)
			{
				PriorityLinkedList = new PriorityLinkedList<T>(highest);
				Enqueue(PriorityLinkedList);
			}

			// Using AddFirst here, while Pop reads First, makes items of the same priority come
			// back newest first.
			PriorityLinkedList.AddFirst(item);
		}

		public T Pop(int? priority = null)
		{
			int highest = priority ?? GetHighestPriority();

			int index = FindPriorityLinkedListIndex(highest);

			if (index == -1)
				return default(T);

			PriorityLinkedList<T> PriorityLinkedList = data[index];

			T first = PriorityLinkedList.First();

			PriorityLinkedList.RemoveFirst();
			if (PriorityLinkedList.Count() == 0)
			{
				DeleteAt(index);
			}

			return first;
		}

		public T Peek(int? priority = null)
		{
			int highest = priority ?? GetHighestPriority();

			PriorityLinkedList<T> PriorityLinkedList = FindPriorityLinkedList(highest);

			if (PriorityLinkedList == null)
				return default(T);

			return PriorityLinkedList.First();
		}

		public bool Remove(T item, int? priority = null)
		{
			int highest = priority ?? GetHighestPriority();

			int index = FindPriorityLinkedListIndex(highest);

			if (index == -1)
				return false;

			PriorityLinkedList<T> PriorityLinkedList = data[index];

			bool removed = PriorityLinkedList.Remove(item);

			if (PriorityLinkedList.Count() == 0)
			{
				DeleteAt(index);
			}

			return removed;
		}

		public void RemoveAll(T item, int? priority = null)
		{
			int highest = priority ?? GetHighestPriority();

			int index = FindPriorityLinkedListIndex(highest);

			if (index == -1)
				return;

			PriorityLinkedList<T> PriorityLinkedList = data[index];

			while (PriorityLinkedList.Remove(item)) { }

			if (PriorityLinkedList.Count() == 0)
			{
				DeleteAt(index);
			}
		}


		public void RemoveAllAny(T item)
		{
			for (int i = 0; i < base.Count; i++)
			{
				PriorityLinkedList<T> PriorityLinkedList = data[i];

				while (PriorityLinkedList.Remove(item)) { }

				if (PriorityLinkedList.Count() == 0)
				{
					DeleteAt(i);
					// DeleteAt moves another list into slot i, so i is stepped back to check that
					// slot again.
					i--;
				}
			}
		}

		public void Clear()
		{
			while (base.Count > 0)
				Dequeue().Clear();
		}

		/// <summary>
		/// This hides the inherited Count: it sums the items in all lists, while base.Count inside
		/// this class counts the lists themselves.
		/// </summary>
		public int Count
		{
			get
			{
				int count = 0;
				foreach (PriorityLinkedList<T> l in data)
				{
					count += l.Count();
				}
				return count;
			}
		}


	}
}
