/*
 * Works like the linked-list queue but keeps one Stack per priority. PriorityStackQueue holds one
 * PriorityStack per priority value in the inherited heap and pushes onto the stack for the given
 * or current highest priority. A stack is deleted from the heap as soon as popping empties it, so
 * Pop and Peek never see an empty stack.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityGameEngine;

namespace UnityGameEngine
{
	public class PriorityStack<T> : Stack<T>, IComparable<PriorityStack<T>>
	{
		int priority = 0;

		/// <summary>
		/// Push never relies on this default of 1 because it always passes a priority; when the
		/// queue is empty, the fallback priority is 0.
		/// </summary>
		public PriorityStack(int priority =1)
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

		public int CompareTo(PriorityStack<T> other)
		{
			return other.priority - priority;
		}
	}
	public class PriorityStackQueue<T> : PriorityQueue<PriorityStack<T>>
	{

		public PriorityStackQueue()
		{
		}

		int GetHighestPriority()
		{
			PriorityStack<T> highest = base.Peek();

			if (highest == null)
				return 0;

			return highest.Priority;
		}

		int FindPriorityStackIndex(int priority)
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

		PriorityStack<T> FindPriorityStack(int priority)
		{
			int index = FindPriorityStackIndex(priority);

			if (index == -1)
				return null;

			return data[index];
		}

		public void Push(T item, int? priority = null)
		{
			// With no priority given, the item joins the top stack, or a new stack at priority 0
			// when the queue is empty.
			int highest = priority ?? GetHighestPriority();

			PriorityStack<T> priorityStack = FindPriorityStack(highest);
			if (priorityStack == null)
			{
				priorityStack = new PriorityStack<T>(highest);
				Enqueue(priorityStack);
			}

			priorityStack.Push(item);
		}

		public T Pop(int? priority = null)
		{
			int highest = priority ?? GetHighestPriority();

			int index = FindPriorityStackIndex(highest);

			if (index == -1)
				return default(T);

			PriorityStack<T> priorityStack = data[index];

			T first = priorityStack.Pop();

			if (priorityStack.Count() == 0)
			{
				DeleteAt(index);
			}

			return first;
		}

		public T Peek(int? priority = null)
		{
			int highest = priority ?? GetHighestPriority();

			PriorityStack<T> priorityStack = FindPriorityStack(highest);

			if (priorityStack == null)
				return default(T);

			return priorityStack.Peek();
		}

		public void Clear()
		{
			while (base.Count > 0)
				Dequeue().Clear();
		}

		/// <summary>
		/// Counts items across all stacks; base.Count is the number of stacks.
		/// </summary>
		public int Count
		{
			get
			{
				int count = 0;
				foreach (PriorityStack<T> l in data)
				{
					count += l.Count();
				}
				return count;
			}
		}
	}
}
