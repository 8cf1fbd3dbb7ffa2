using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityGameEngine
{
	/// <summary>
	/// Binary min-heap stored flat in a list, ordered by CompareTo. data[0] is always the smallest.
	/// </summary>
	public class PriorityQueue<T> where T : IComparable<T>
	{
		protected List<T> data;

		public PriorityQueue()
		{
			data = new List<T>();
		}

		public int Count
		{
			get
			{
				return data.Count;
			}
		}

		public void Enqueue(T item)
		{
			data.Add(item);
			// Move our entry up the heap if it has a higher priority
			// than one of its parents.
			HeapUp(this.Count - 1);
		}

		public T Dequeue()
		{
			// An empty queue gives default(T), so for reference types an empty queue looks like a
			// null entry.
			if (this.Count == 0)
				return default(T);

			// Take the 0th element as this has the lowest priority value (0 is the higher priority).
			T removed = data[0];
			// The last element fills the removed slot and sinks back into place. With one element
			// it overwrites itself before removal.
			data[0] = data[this.Count - 1];
			data.RemoveAt(this.Count - 1);

			HeapDown(0);
			return removed;
		}

		public T Peek()
		{
			if (this.Count == 0)
				return default(T);

			return data[0];
		}

		public void DeleteAt(int index)
		{
			if(this.Count == 0)
				return;

			// Out-of-range indices are ignored silently.
			if (index < 0 || index >= this.Count)
				return;

			data[index] = data[this.Count - 1];
			data.RemoveAt(this.Count - 1);

			HeapDown(index);
			if (index < this.Count)
				HeapUp(index);
		}

		void HeapUp(int childIndex)
		{
			while (childIndex > 0)
			{
				// Parent for any index, K, is located at index (K-1)/2
				int parentIndex = (childIndex - 1) / 2;
				// Equal priorities stop here, so ties are never swapped.
				if (data[childIndex].CompareTo(data[parentIndex]) >= 0)
				{
					// Child has lower priority value, so has a higher "priority" than the parent. 
					// The ordering is therefore correct, and we can break.
					break;
				}
				T tmp = data[childIndex];
				data[childIndex] = data[parentIndex];
				data[parentIndex] = tmp;
				childIndex = parentIndex;
			}
		}

		void HeapDown(int parentIndex)
		{
			while (true)
			{
				// Left child for any index, K, is located at index (2*K)+1
				int left = (2 * parentIndex) + 1;
				// Right child for any index, K, is located at index (2*K)+2
				int right = left + 1;

				if (left > this.Count - 1)
					break;

				// Assume the left index has a higher priority (lower value)
				int highestPri = left;

				//, then compare with the right index. If the right index has a higher
				// priority, then use that.
				if (right <= this.Count - 1)
				{
					if (data[right].CompareTo(data[left]) < 0)
						highestPri = right;
				}

				// Then compare with the current value, if the parent has the higher priority, we can break.
				if (data[parentIndex].CompareTo(data[highestPri]) <=  0)
				{
					break;
				}

				// Swap our parent with the child.
				T tmp = data[parentIndex];
				data[parentIndex] = data[highestPri];
				data[highestPri] = tmp;
				parentIndex = highestPri;
			}
		}
	}
}
