using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityGameEngine.Utilities
{
    public partial class AVLNode<T> : IEnumerable<AVLNode<T>>
	{
		/// <summary>
		/// Read only because the node's place in its tree was chosen by comparing this value.
		/// </summary>
		public readonly T Value;

		private AVLNode<T> left;
		private AVLNode<T> right;
		/// <summary>
		/// Only list heads are linked into the tree; duplicates keep Parent, left and right null
		/// and reach the tree through firstItem.
		/// </summary>
		private AVLNode<T> Parent;	// the real (non duplicate) parent
		/// <summary>
		/// Right subtree height minus left subtree height; Verify requires it to stay within -1..1.
		/// </summary>
		private int Balance;
		private AVLTree Tree;
		private int Height;
		private int Count;

		public AVLNode(T value)
		{
			Value = value;
			nodesDepthFirstNoDuplicates = new AVLNodesDepthFirstCollection(this, false);
			nodesBreadthFirst = new AVLNodesBreadthFirstCollection(this, true);
			nodesBreadthFirstNoDuplicates = new AVLNodesBreadthFirstCollection(this, false);
			valuesDepthFirst = new AVLValuesDepthFirstCollection(this, true);
			valuesDepthFirstNoDuplicates = new AVLValuesDepthFirstCollection(this, false);
			valuesBreadthFirst = new AVLValuesBreadthFirstCollection(this, true);
			valuesBreadthFirstNoDuplicates = new AVLValuesBreadthFirstCollection(this, false);
			// Clear runs last, so a new node starts detached, as a one-node tree whose duplicate
			// list holds only itself.
			Clear();
		}

		// clear all fields
		private void Clear()
		{
			left = null;
			right = null;
			Parent = null;
			Balance = 0;
			Tree = null;

			// A detached node is a leaf: height 1, count 1, so parents can rebuild their cached
			// values from it.
			Height = 1;
			Count = 1;

			// Every node heads its own list until Insert makes it a duplicate of an equal node.
			firstItem = this;
			nextItem = null;
		}

		// how many items do we have in the duplicate list?
		// this is the number of nodes from the first duplicate item to the last one
		public int GetDuplicateListCount()
		{
			// Starting at firstItem gives the same result for every member of a list, never below
			// 1. A head with two duplicates gives 3.
			var node = firstItem;
			int count = 1;
			while (node.nextItem != null)
			{
				count++;
				node = node.nextItem;
			}
			return count;
		}

		#region Parent/Child handling

		public AVLNode<T> Left
		{
			get { return left; }
			// we don't allow setting this directly, as this would be an invalid state
		}

		// private version of SetLeft that also sets the new parent relationship
		private void SetLeft(AVLNode<T> value)
		{
			left = value;
			if (value != null) value.Parent = this;
		}

		// see above
		public AVLNode<T> Right
		{
			get { return right; }
		}
		public void SetRight(AVLNode<T> value)
		{
			right = value;
			if (value != null) value.Parent = this;
		}

		// drops the reference to an inactive tree to improve later GC
		public void ResetTree()
		{
			// A node still in an active tree keeps its reference, and Insert into another tree
			// keeps refusing it.
			if (Tree != null && !Tree.Active)
			{
				// reset GC reference
				Tree = null;
			}
		}


		// get maximum height of this subtree
		public int GetHeight()
		{
			// Recomputed from scratch in O(n), unlike the cached Height; Verify compares the two.
			return Math.Max(
				(left == null) ? 0 : left.GetHeight(),
				(right == null) ? 0 : right.GetHeight()
			) + 1;
		}
        #endregion

        #region Count stuff
        // how many nodes are in the children
        public int GetCount()
		{
			// Recursive O(n) count including duplicates; Verify checks the cached Count against
			// it.
			return GetDuplicateListCount() + (left == null ? 0 : left.GetCount()) + (right == null ? 0 : right.GetCount());
		}
		#endregion

		#region Debugging support functions
		// check if this tree is ordered correctly and did not destroy the AVL balance condition
		// a call to this function is extremely expensive!
		// It is only here for debugging purposes
		public void Verify()
		{
			int balance = (right == null ? 0 : right.GetHeight())
				- (left == null ? 0 : left.GetHeight());
			if (balance != Balance) throw new Exception("Balance is wrong");
			if (Balance > 1 || Balance < -1) throw new Exception("Balance invariant failed");
			if (Height != GetHeight()) throw new Exception("Local Height failed");
			if (Count != GetCount()) throw new Exception("Local Count failed");
			// Left values must compare lower and right values must not compare lower; equal values
			// belong in the duplicate list instead.
			if (left != null && Tree.Compare(left.Value, Value) >= 0) throw new Exception("Left invariant failed");
			if (right != null && Tree.Compare(right.Value, Value) < 0) throw new Exception("Right invariant failed");
			if (left != null && left.Parent != this) throw new Exception("Left Parent invariant failed");
			if (right != null && right.Parent != this) throw new Exception("Right Parent invariant failed");
			if (this == Tree.Root)
			{
				// verify indices on all elements - we will only do this once on the root node
				List<AVLNode<T>> list = new List<AVLNode<T>>(this);
				// The in-order walk from the root includes duplicates, so each node's list
				// position must equal its GetIndex.
				for (int i = 0; i < list.Count; i++)
					if (list[i].GetIndex() != i) throw new Exception("Local Index failed");
			}
			if (left != null) left.Verify();
			if (right != null) right.Verify();
		}

		public bool IsVerified()
		{
			// Tree.Root is read without a null check, so a node that isn't in a tree throws and
			// this returns false.
			try
			{
				Verify();
			}
			catch (Exception)
			{
				return false;
			}
			return true;
		}

		// returns the n-th index of this item (0-based)
		public int GetIndex()
		{
			// Example: the root heads a list of 2 and has a left count of 3, and this node is the
			// root's right child with a left count of 1. The index is 1 + 2 + 3 = 6.
			int index = 0;

			// add up all duplicate nodes on the left side
			var node = firstItem;
			// Position within the duplicate list; the head is 0.
			while (node != this)
			{
				index++;
				node = node.nextItem;
			}

			// count all left nodes from the common sub-parent of all duplicates (firstItem)
			node = firstItem;
			// Only the head has tree links, so counting and climbing start from firstItem.
			if (node.left != null) index += node.left.Count;
			while (node != null)
			{
				// An ancestor reached from its right side comes before this node, together with
				// its whole list and its left subtree.
				if (node.Parent != null && node.Parent.right == node)
				{
					index += node.Parent.GetDuplicateListCount();
					index += (node.Parent.left == null) ? 0 : node.Parent.left.Count;
				}

				node = node.Parent;
			}

			return index;
		}
        #endregion

        #region Table walking
		/// <summary>
		/// Points to the list head on every member, the head included.
		/// </summary>
		private AVLNode<T> firstItem;	// first item in list of duplicate (in case this is a duplicate)
		/// <summary>
		/// Duplicates are kept in insertion order; null on the last one.
		/// </summary>
		private AVLNode<T> nextItem;		// next item in the duplicate list

		// get next element (in order of values)
		// if we know the index of this element, it's better to use the faster GetElementAtIndex(index+1) function
		public AVLNode<T> GetNext()
		{
			return GetNext(true);
		}
		/// <summary>
		/// With withDuplicates false, the rest of this node's list is skipped.
		/// </summary>
		private AVLNode<T> GetNext(bool withDuplicates)
        {
			// does this item have a next item in the duplicate list?
			if (nextItem != null && withDuplicates)
				return nextItem;

			// does this item have a right child node?
			if (firstItem.right != null)
			{
				// get smallest element right to this node
				var right = firstItem.right;
				// Tree links live on the head. The leftmost node found is a head, and a head
				// precedes its duplicates.
				while (right.left != null)
					right = right.left;
				return right;
			}

			// does this node have any parent?
			var node = firstItem;
			// Leaving a right subtree means its values are done; the first ancestor entered from
			// the left comes next. Null after the last node.
			while (node.Parent != null)
			{
				// is this node a right node? then move up
				// if it's a left node, return the parent
				if (node.Parent.right == node)
					node = node.Parent;
				else
					return node.Parent;
			}

			return null;
		}

		// get the previous node (in order of values)
		// if we know the index of this element, it's better to use the faster GetElementAtIndex(index-1) function
		public AVLNode<T> GetPrev()
		{
			return GetPrev(true);
		}
		private AVLNode<T> GetPrev(bool withDuplicates)
        {
			// if this node is a duplicate, return the previous node in the duplicate list
			if (this != firstItem && withDuplicates)
			{
				var node = firstItem;
				// The list is singly linked, so finding the predecessor scans from the head.
				while (node.nextItem != this)
					node = node.nextItem;
				return node;
			}

			// return the maximum of the left sub tree
			if (firstItem.left != null)
			{
				// get the maximum element of the left sub tree
				var left = firstItem.left;
				// Duplicates follow their head, so the predecessor from a lower subtree is the
				// last duplicate of that subtree's maximum.
				while (left.right != null)
					left = left.right;

				// fetch the last duplicate in the list
				while (left.nextItem != null)
					left = left.nextItem;

				return left;
			}

			// does this node have any parent?
			var node2 = firstItem;
			while (node2.Parent != null)
			{
				// is this node a left node? then move up
				// if it's a right node, return the parent
				if (node2.Parent.left == node2)
					node2 = node2.Parent;
				else
				{
					// return the parent
					node2 = node2.Parent;

					// fetch the last duplicate in the list
					while (node2.nextItem != null)
						node2 = node2.nextItem;

					return node2;
				}
			}

			return null;
		}
        #endregion

        #region Enumeration items for foreach statement

        // get minimum value
        public AVLNode<T> GetMinimumElement()
		{
			var node = this;
			while (node.left != null)
				node = node.left;
			return node;
		}

		// get maximum value
		public AVLNode<T> GetMaximumElement()
		{
			var node = this;
			while (node.right != null)
				node = node.right;

			// fetch the last duplicate in the list
			while (node.nextItem != null)
				node = node.nextItem;

			return node;
		}

		// enumerates all nodes of this subtree in order, including duplicates
		public IEnumerator<AVLNode<T>> GetEnumerator()
		{
			// GetNext climbs through Parent, so from a node other than the root the walk continues
			// past this subtree to the last node of the whole tree.
			var node = GetMinimumElement();
			while (node != null)
			{
				yield return node;
				node = node.GetNext();
			}
		}

		System.Collections.IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
                
        // this class represents a collection walking the subtree of a root node
        public abstract class AVLCollection<R> : IEnumerable<R>
        {
            /// <summary>
            /// Only the start node and the flag are held. Each GetEnumerator starts a new walk over
            /// the current links, and a null root yields nothing.
            /// </summary>
            protected AVLNode<T> root;
            protected bool withDuplicates;

            public abstract IEnumerator<R> GetEnumerator();

            public AVLCollection(AVLNode<T> root, bool withDuplicates)
            {
                this.root = root;
                this.withDuplicates = withDuplicates;
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }
        }

        // a collection of values
        public abstract class AVLValuesCollection : AVLCollection<T>
        {
            public AVLValuesCollection(AVLNode<T> root, bool withDuplicates) : base(root, withDuplicates) { }

            public static IEnumerator<T> Empty()
            {
				yield break;
            }
        }

        // a collection of nodes
        public abstract class AVLNodesCollection : AVLCollection<AVLNode<T>>
        {
			public AVLNodesCollection(AVLNode<T> root, bool withDuplicates) : base(root, withDuplicates) { }

			public static IEnumerator<T> Empty()
            {
				yield break;
			}
        }

        // a collection of depth first values
        public class AVLValuesDepthFirstCollection : AVLValuesCollection
        {
            public AVLValuesDepthFirstCollection(AVLNode<T> root, bool withDuplicates) : base(root, withDuplicates) { }

			public override IEnumerator<T> GetEnumerator()
			{
				if (root == null)
					yield break;

				// As with the node's own enumerator, GetNext carries the walk past this subtree's
				// end.
				var node = root.GetMinimumElement();
				while (node != null)
				{
					yield return node.Value;
					node = node.GetNext(withDuplicates);
				}
			}
		}

		// a collection of depth first nodes
		public class AVLNodesDepthFirstCollection : AVLNodesCollection
		{
			public AVLNodesDepthFirstCollection(AVLNode<T> root, bool withDuplicates) : base(root, withDuplicates) { }

			public override IEnumerator<AVLNode<T>> GetEnumerator()
			{
				if (root == null)
					yield break;

				var node = root.GetMinimumElement();
				while (node != null)
				{
					yield return node;
					node = node.GetNext(withDuplicates);
				}
			}
		}


		// a collection of breadth first values
		public class AVLValuesBreadthFirstCollection : AVLValuesCollection
		{
			public AVLValuesBreadthFirstCollection(AVLNode<T> root, bool withDuplicates) : base(root, withDuplicates) { }

			public override IEnumerator<T> GetEnumerator()
			{
				if (root == null)
					yield break;

				// Null children are queued too and produce nothing when dequeued.
				var queue = new Queue<AVLNode<T>>();
				queue.Enqueue(root);
				while (queue.Count > 0)
				{
					var next = queue.Dequeue();
					if (next != null)
					{
						queue.Enqueue(next.left);
						queue.Enqueue(next.right);
					}

					// A head's duplicates are yielded right after it; without duplicates only the
					// head is.
					while (next != null)
					{
						yield return next.Value;
						next = withDuplicates ? next.nextItem : null;
					}
				}
			}
		}

		// a collection of breadth first nodes
		public class AVLNodesBreadthFirstCollection : AVLNodesCollection
		{
			public AVLNodesBreadthFirstCollection(AVLNode<T> root, bool withDuplicates) : base(root, withDuplicates) { }

			public override IEnumerator<AVLNode<T>> GetEnumerator()
			{
				if (root == null)
					yield break;

				var queue = new Queue<AVLNode<T>>();
				queue.Enqueue(root);
				while (queue.Count > 0)
				{
					var next = queue.Dequeue();
					if (next != null)
					{
						queue.Enqueue(next.left);
						queue.Enqueue(next.right);
					}

					while (next != null)
					{
						yield return next;
						next = withDuplicates ? next.nextItem : null;
					}
				}
			}
		}

		// precalculated item walks
		private AVLNodesDepthFirstCollection nodesDepthFirstNoDuplicates;
		/// <summary>
		/// Each walk is built once per node and refers only to that node, so the properties hand
		/// out the same instance every time.
		/// </summary>
		private AVLNodesBreadthFirstCollection nodesBreadthFirst;
		private AVLNodesBreadthFirstCollection nodesBreadthFirstNoDuplicates;
		private AVLValuesDepthFirstCollection valuesDepthFirst;
		private AVLValuesDepthFirstCollection valuesDepthFirstNoDuplicates;
		private AVLValuesBreadthFirstCollection valuesBreadthFirst;
		private AVLValuesBreadthFirstCollection valuesBreadthFirstNoDuplicates;

		public AVLNodesDepthFirstCollection NodesNoDuplicates { get { return nodesDepthFirstNoDuplicates; } }
		public AVLNodesBreadthFirstCollection NodesBreadthFirst { get { return nodesBreadthFirst; } }
		public AVLNodesBreadthFirstCollection NodesBreadthFirstNoDuplicates{ get{ return nodesBreadthFirstNoDuplicates; } }
		public AVLValuesDepthFirstCollection Values { get { return valuesDepthFirst; } }
		public AVLValuesDepthFirstCollection ValuesNoDuplicates { get { return valuesDepthFirstNoDuplicates; } }
		public AVLValuesBreadthFirstCollection ValuesBreadthFirst { get { return valuesBreadthFirst; } }
		public AVLValuesBreadthFirstCollection ValuesBreadthFirstNoDuplicates { get { return valuesBreadthFirstNoDuplicates; } }

		#endregion

		#region Debug strings
		public string GetDebugString()
        {
			// Heads appear level by level, each comma-joined with its duplicates, for example "5,5
			// 3 8".
			return string.Join(" ", NodesBreadthFirstNoDuplicates.Select(node =>
			{
				if (node == null) return "null";

				string o = string.Empty;
				string str = string.Empty;
				while (node != null)
				{
					str += o + node.Value;
					node = node.nextItem;
					o = ",";
				}
				return str;
			}).ToArray());
        }
        #endregion
    }
}
