using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityGameEngine.Utilities
{
	public partial class AVLNode<T> : IEnumerable<AVLNode<T>>
	{
		/// <summary>
		/// Negative Compare results go left, positive right, and zero joins the equal node's
		/// duplicate list. The comparison has to give the same answer for a pair while both values
		/// are in the tree.
		/// </summary>
		public abstract class AVLTree : IEnumerable<AVLNode<T>>
		{
			#region Helper structures and functions
			// access the next/previous child side
			private enum Child { Left, Right }
			#endregion

			// root node
			private AVLNode<T> root;

			#region Tree access
			// Compare differences between these
			public abstract int Compare(T a, T b);

			/// <summary>
			/// Insert refuses a node only while its tree is Active. Setting this false lets its
			/// nodes go into another tree without being removed here first.
			/// </summary>
			public bool Active = true;

			// default constructor for an empty tree
			protected AVLTree() { }

			// get root element
			public AVLNode<T> Root { get { return root; } }

			// insert a new value into the tree
			public void Insert(AVLNode<T> node)
			{
				// remove this node if it was previously inserted in the same tree
				if (node.Tree == this)
					Remove(node);

				// check node validy
				if (node.Tree != null && node.Tree.Active)
					throw new Exception("This node is already in another tree!");
				// The Tree checks must run before Clear wipes Tree. A node already in this tree
				// was removed above, so it is never linked twice. Clear drops stale links, height
				// and count.
				node.Clear();
				node.Tree = this;

				// empty tree?
				if (root == null)
					root = node;
				else
					Insert(root, node);
			}

			// insert the node into the tree
			private void Insert(AVLNode<T> search, AVLNode<T> insert)
			{
				// compare the two items
				int compare = Compare(insert.Value, search.Value);
				// An equal value stops the descent and joins the list of the head found here. The
				// tree shape is unchanged, so no rebalancing follows.
				if (compare == 0)
				{
					// add at the end of the chain
					insert.firstItem = search;
					// Only heads are reached by the descent, so search is the right firstItem.
					// Appending at the tail keeps equal values in insertion order.
					var last = search;
					while (last.nextItem != null)
						last = last.nextItem;
					last.nextItem = insert;

					// change count stuff
					last.firstItem.Count++;
					UpdateCountsUpTree(last.firstItem.Parent);
				}
				else if (compare > 0)
				{
					// right side insert
					if (search.right == null)
					{
						search.SetRight(insert);
						// Heights and counts must be current from the parent upward before
						// balancing, because rotations rebuild them from the children's cached
						// values.
						UpdatePropertiesUpTree(search);
						BalanceForInsert(insert);
					}
					else
					{
						// Recursion depth follows the tree height, which the balance keeps
						// logarithmic.
						Insert(search.right, insert);
					}
				}
				else
				{
					// left side insert
					if (search.left == null)
					{
						search.SetLeft(insert);
						UpdatePropertiesUpTree(search);
						BalanceForInsert(insert);
					}
					else
					{
						Insert(search.left, insert);
					}
				}

			}

			/// <summary>
			/// node's subtree just grew by one level. Inserting 1, 2, 3 leaves 1 at +1 with 2
			/// leaning right, so SimpleRotateLeft(1) puts 2 over 1 and 3.
			/// </summary>
			private void BalanceForInsert(AVLNode<T> node)
			{
				var parent = node.Parent;
				if (parent == null) return;

				if (parent.right == node)
				{
					// Parent already leaned to the side that grew. One rotation restores the
					// balance and the old height, so the walk ends; a double rotation is used when
					// the grown child leans inward.
					if (parent.Balance > 0)
					{
						// we need to rebalance
						if (node.Balance < 0)
						{
							// The insert is in the left subtree of
							// the parent's right child. We need to
							// do a double rotation.
							DoubleRotateLeft(parent);
						}
						else
						{
							// The insert is in the right subtree
							SimpleRotateLeft(parent);
						}
					}
					else if (parent.Balance < 0)
					{
						// the subtree fixed itself
						parent.Balance = 0;
					}
					else
					{
						// the subtree grew - move on upwards
						parent.Balance = +1;
						// Parent was balanced, so its height grew too and the check moves up.
						BalanceForInsert(parent);
					}
				}
				else
				{
					// think symmetric :-)
					if (parent.Balance < 0)
					{
						if (node.Balance > 0)
						{
							DoubleRotateRight(parent);
						}
						else
						{
							SimpleRotateRight(parent);
						}
					}
					else if (parent.Balance > 0)
					{
						parent.Balance = 0;
					}
					else
					{
						parent.Balance = -1;
						BalanceForInsert(parent);
					}
				}
			}

			// remove a tree node from the tree
			public void Remove(AVLNode<T> node)
			{
				// check that the node is part of this very tree
				if (node.Tree != this)
					return;

				// remove the node from the duplicate list if it is duplicate
				if (node.firstItem != node)
				{
					// A duplicate that isn't the head only needs unlinking; tree links and
					// balances stay as they are.
					var first = node.firstItem;
					while (first.nextItem != node)
						first = first.nextItem;
					first.nextItem = node.nextItem;

					// change count stuff
					node.firstItem.Count--;
					UpdateCountsUpTree(node.firstItem.Parent);

					node.Clear();
					return;
				}

				// remove this node from the duplicate list - if is has duplicates
				if (node.nextItem != null)
				{
					// The next duplicate takes the head's position, links, balance, height and
					// count, so the shape is unchanged. Remaining members are then repointed to
					// it.
					this.ReplaceNode(node, node.nextItem);
					var first = node.nextItem;
					while (first != null)
					{
						first.firstItem = node.nextItem;
						first = first.nextItem;
					}

					// change count stuff
					node.nextItem.Count--;
					UpdateCountsUpTree(node.nextItem.Parent);

					node.Clear();
					return;
				}

				// Search tree behaves like a binary search tree: we remove
				// the node by swapping places with the successor and deleting
				// the node at the new location.
				//
				// There are special cases:
				//   - no child (then delete this node)
				//   - only one child (then move that child up here)
				AVLNode<T> parent = null;
				Child? wasChild = null;
				if (node.left == null && node.right == null)
				{
					// Removing the only node empties the tree.
					if (node.Parent == null)
					{
						this.root = null;
					}
					else
					{
						parent = node.Parent;
						wasChild = SetNewChild(parent, null, node);
						UpdatePropertiesUpTree(parent);
					}
				}
				else if (node.left == null)
				{
					// For the root, SetNewChild makes the child root and returns null, so no
					// rebalancing runs; a balanced root with one child only has a leaf there.
					parent = node.Parent;
					wasChild = SetNewChild(parent, node.right, node);
					UpdatePropertiesUpTree(parent);
				}
				else if (node.right == null)
				{
					parent = node.Parent;
					wasChild = SetNewChild(parent, node.left, node);
					UpdatePropertiesUpTree(parent);
				}
				else
				{
					// The leftmost node of the right subtree has no left child and is the next
					// value, so it can take node's place without breaking the order.
					AVLNode<T> successor = node.right;
					while (successor.left != null)
						successor = successor.left;

					// The successor is node's own right child: it keeps its right subtree, takes
					// node's left one, and rebalancing starts at it with its right side shortened.
					if (successor.Parent == node)
					{
						// Fetch old parent
						SetNewChild(node.Parent, successor, node);

						// connect left child
						successor.SetLeft(node.left);
						parent = successor;
						wasChild = Child.Right;
					}
					else
					{
						// Take replacement out of the structure
						parent = successor.Parent;
						wasChild = parent.right == successor ? Child.Right : Child.Left;
						// Apart from the case above, the leftmost node is always a left child, so
						// its right subtree takes its place there.
						successor.Parent.SetLeft(successor.right);

						// Extract node and place successor
						this.SetNewChild(node.Parent, successor, node);

						// Copy attributes
						successor.SetLeft(node.left);
						successor.SetRight(node.right);
					}

					// Fetch balance
					successor.Balance = node.Balance;
					// The successor inherits node's balance because it takes node's exact shape;
					// BalanceForRemoval accounts for the lost level. Refresh runs bottom-up: the
					// old parent's path, then the successor, then above.
					UpdatePropertiesUpTree(parent, successor.right);
					UpdatePropertiesUpTree(successor, successor);
					UpdatePropertiesUpTree(successor.Parent);
				}

				// clear the removed node
				node.Clear();

				// iterate down to rebalance the tree
				if (parent != null && wasChild.HasValue)
					BalanceForRemoval(parent, wasChild.Value);
			}

			// calculate the balance
			private void BalanceForRemoval(AVLNode<T> parent, Child wasChild)
			{
				// The wasChild side of parent just got one level shorter.
				if (parent == null) return;

				AVLNode<T> newRoot = null;
				int level = 0;

				if (wasChild == Child.Left)
				{
					// node was left child
					if (parent.Balance > 0)
					{
						// parent is right heavy
						var newRight = parent.right;
						// The sibling's balance is saved before rotating. If it was 0, the rotated
						// subtree keeps its height and the walk stops; otherwise it shrank and the
						// walk continues above the new subtree root.
						level = newRight.Balance;
						if (newRight.Balance < 0)
						{
							newRoot = DoubleRotateLeft(parent);
						}
						else
						{
							newRoot = SimpleRotateLeft(parent);
						}
					}
					else
					{
						if (parent.Balance == 0)
						{
							// Parent was balanced: it now leans away from the shortened side but
							// keeps its height, so nothing above changes.
							parent.Balance = 1;
						}
						else
						{
							// Parent leaned toward the shortened side. It is now balanced but one
							// level shorter, so its own parent is checked next.
							parent.Balance = 0;

							// make parent of this item iterate down
							if (parent.Parent != null)
								BalanceForRemoval(parent.Parent, parent.Parent.left == parent ? Child.Left : Child.Right);
						}
						return;
					}
				}
				else
				{
					// node was right child
					if (parent.Balance < 0)
					{
						// parent is left heavy
						var newLeft = parent.left;
						level = newLeft.Balance;
						if (newLeft.Balance > 0)
						{
							newRoot = DoubleRotateRight(parent);
						}
						else
						{
							newRoot = SimpleRotateRight(parent);
						}
					}
					else
					{
						if (parent.Balance == 0)
						{
							parent.Balance = -1;
						}
						else
						{
							parent.Balance = 0;

							// make parent of this item iterate down
							if (parent.Parent != null)
								BalanceForRemoval(parent.Parent, parent.Parent.left == parent ? Child.Left : Child.Right);
						}
						return;
					}
				}

				if (newRoot != null && level != 0)
				{
					if (newRoot.Parent != null)
						BalanceForRemoval(newRoot.Parent, newRoot.Parent.left == newRoot ? Child.Left : Child.Right);
				}
			}

			#endregion

			#region Tree structure functions
			// update the tree properties when a change in a node is applied
			private void UpdatePropertiesUpTree(AVLNode<T> node, AVLNode<T> upTo = null)
			{
				// Heights and counts are refreshed in separate walks, since each walk stops where
				// its own value is unchanged.
				UpdateHeightsUpTree(node, upTo);
				UpdateCountsUpTree(node, upTo);
			}

			// update the heights
			private void UpdateHeightsUpTree(AVLNode<T> node, AVLNode<T> upTo = null)
			{
				if (node == null) return;
				int prevHeight = node.Height;
				UpdateNodeHeight(node);
				// The walk stops after upTo, at the root, or once a height is unchanged, since
				// ancestors depend only on their children's heights.
				if (node.Parent != null && node != upTo && node.Height != prevHeight)
					UpdateHeightsUpTree(node.Parent, upTo);
			}

			// update properties of a single node
			private void UpdateNodeProperties(AVLNode<T> node)
			{
				UpdateNodeHeight(node);
				UpdateNodeCount(node);
			}

			// update the node height
			private void UpdateNodeHeight(AVLNode<T> node)
			{
				if (node == null) return;
				// O(1) from cached values; a missing child counts 0, so a leaf is 1.
				int leftH = node.left == null ? 0 : node.left.Height;
				int rightH = node.right == null ? 0 : node.right.Height;
				node.Height = 1 + Math.Max(leftH, rightH);
			}

			// update the amounts up the tree
			private void UpdateCountsUpTree(AVLNode<T> node, AVLNode<T> upTo = null)
			{
				if (node == null) return;
				int prevCount = node.Count;
				UpdateNodeCount(node);
				if (node.Parent != null && node != upTo && node.Count != prevCount)
					UpdateCountsUpTree(node.Parent, upTo);
			}

			// update the node count
			private void UpdateNodeCount(AVLNode<T> node)
			{
				if (node == null) return;
				// A list of 2, a left count of 3 and no right child give 5.
				node.Count = node.GetDuplicateListCount()
					+ (node.left == null ? 0 : node.left.Count)
					+ (node.right == null ? 0 : node.right.Count);
			}

			// Puts newChild in the place of toBeReplaced below parent.
			// If parent is null, newChild becomes the new root.
			// Returns the child side newChild was put into, or null for the root
			private Child? SetNewChild(AVLNode<T> parent, AVLNode<T> newChild, AVLNode<T> toBeReplaced)
			{
				// When parent is null, newChild becomes the root and must not be null.
				Child? res = null;

				// check if this is the root node - in which case we just swap AVLTree.Root
				if (parent == null)
				{
					this.root = newChild;
					newChild.Parent = null;
				}
				else if (parent.right == toBeReplaced)
				{
					parent.SetRight(newChild);
					res = Child.Right;
				}
				else
				{
					parent.SetLeft(newChild);
					res = Child.Left;
				}

				// return what happened
				return res;
			}
			#endregion

			#region Tree manipulation functions for balancing
			// Puts newNode in the place of oldNode, taking over its children and properties
			private void ReplaceNode(AVLNode<T> oldNode, AVLNode<T> newNode)
			{
				// The shape is unchanged, so balance, height and count are copied; the caller
				// fixes firstItem and the count.
				if (oldNode.Parent != null)
				{
					this.SetNewChild(oldNode.Parent, newNode, oldNode);
				}
				else
				{
					this.root = newNode;
				}
				newNode.SetLeft(oldNode.left);
				newNode.SetRight(oldNode.right);
				newNode.Balance = oldNode.Balance;
				newNode.Height = oldNode.Height;
				newNode.Count = oldNode.Count;
			}

			/// <summary>
			/// Simple/single rotation left.
			///    Z              Y
			///     \            / \
			///      Y          Z   X
			///       \    -->
			///        X        
			/// </summary>
			private AVLNode<T> SimpleRotateLeft(AVLNode<T> node)
			{
				// The right child y becomes the subtree root and its left subtree moves under
				// node. node is refreshed before y because y's values are built from node's.
				var z = node.left;
				var y = node.right;
				var parent = node.Parent;
				var x = node.right.left;

				// Z.right := X
				node.SetRight(x);
				UpdateNodeProperties(node);

				// Y.left := Z
				y.SetLeft(node);
				UpdateNodeProperties(y);

				// Update parent
				SetNewChild(parent, y, node);
				// A null parent means node was the root; SetNewChild moved the root instead.
				UpdatePropertiesUpTree(parent);

				// Rebalance node and right node
				if (y.Balance == 0)
				{
					// Can occur during delete
					node.Balance = 1;
					// y is balanced only during removal; then the subtree keeps its height and the
					// two nodes lean toward each other.
					y.Balance = -1;
				}
				else
				{
					node.Balance = 0;
					y.Balance = 0;
				}

				return y;
			}

			private AVLNode<T> SimpleRotateRight(AVLNode<T> node)
			{
				var temp = node.left;
				var temp2 = node.right;
				var parent = node.Parent;
				var temp3 = node.left.right;

				// X.left := temp3
				node.SetLeft(temp3);
				// Mirror of SimpleRotateLeft: the left child becomes the subtree root.
				UpdateNodeProperties(node);

				// temp.right := X
				temp.SetRight(node);
				UpdateNodeProperties(temp);

				// Update parent
				SetNewChild(parent, temp, node);
				UpdatePropertiesUpTree(parent);

				// Rebalance node and temp node
				if (temp.Balance == 0)
				{
					// Can occur during delete
					node.Balance = -1;
					temp.Balance = 1;
				}
				else
				{
					node.Balance = 0;
					temp.Balance = 0;
				}

				return temp;
			}

			/// <summary>
			/// Double rotation left.
			///    Z                Y
			///     \              / \ 
			///      X    -->     Z   X
			///     /
			///    Y
			/// </summary>
			private AVLNode<T> DoubleRotateLeft(AVLNode<T> node)
			{
				var x = node.right;
				var z = node.left;
				var parent = node.Parent;
				var y = node.right.left;
				// The inner grandchild y becomes the subtree root. Its left subtree goes under
				// node and its right subtree under x; y is refreshed after both.
				var A = y.left;
				var B = y.right;

				// X.left := Y.right
				x.SetLeft(B);
				UpdateNodeProperties(x);

				// Y.right := X
				y.SetRight(x);

				// Z.right := Y.left
				node.SetRight(A);
				UpdateNodeProperties(node);

				// Y.left := Z
				y.SetLeft(node);
				UpdateNodeProperties(y);

				SetNewChild(parent, y, node);
				UpdatePropertiesUpTree(parent);

				// update balances
				if (y.Balance > 0)
				{
					// y leaned right, so x gets the taller B and is balanced, while node gets the
					// shorter A and leans left.
					node.Balance = -1;
					x.Balance = 0;
				}
				else if (y.Balance == 0)
				{
					node.Balance = 0;
					x.Balance = 0;
				}
				else // Y.Balance < 0
				{
					node.Balance = 0;
					x.Balance = 1;
				}
				y.Balance = 0;

				return y;
			}

			/// <summary>
			/// Double rotation right.
			///    Z            Y 
			///   /            / \  
			///  X     -->    X   Z
			///   \ 
			///    Y
			/// </summary>
			private AVLNode<T> DoubleRotateRight(AVLNode<T> node)
			{
				var x = node.right;
				var z = node.left;
				var parent = node.Parent;
				var y = node.left.right;
				var B = y.left;
				var C = y.right;

				// X.right := Y.left
				z.SetRight(B);
				UpdateNodeProperties(z);

				// Y.left := X
				y.SetLeft(z);

				// Z.left := Y.right
				node.SetLeft(C);
				UpdateNodeProperties(node);

				// Y.right := Z
				y.SetRight(node);
				UpdateNodeProperties(y);

				// Assign the new node to the parent
				SetNewChild(parent, y, node);
				UpdatePropertiesUpTree(parent);

				// update balances
				if (y.Balance < 0)
				{
					// y leaned left, so node gets the shorter C and leans right, while z gets the
					// taller B and is balanced.
					node.Balance = 1;
					z.Balance = 0;
				}
				else if (y.Balance == 0)
				{
					node.Balance = 0;
					z.Balance = 0;
				}
				else // y.Balance > 0
				{
					node.Balance = 0;
					z.Balance = -1;
				}
				y.Balance = 0;

				return y;
			}
			#endregion

			#region Tree iteration
			// get minimum element of the tree
			public AVLNode<T> GetMinimumElement()
			{
				return root == null ? null : root.GetMinimumElement();
			}

			public AVLNode<T> GetMaximumElement()
			{
				return root == null ? null : root.GetMaximumElement();
			}

			public string GetDebugString()
			{
				return root == null ? string.Empty : root.GetDebugString();
			}

			public IEnumerator<AVLNode<T>> GetEnumerator()
			{
				return root == null ? EmptyNode() : root.GetEnumerator();
			}

			System.Collections.IEnumerator IEnumerable.GetEnumerator()
			{
				return root == null ? EmptyNode() : root.GetEnumerator();
			}

			private IEnumerator<AVLNode<T>> EmptyNode()
			{
				yield break;
			}

			/// <summary>
			/// Shared walks for an empty tree; with a null root they yield nothing.
			/// </summary>
			private static AVLNodesDepthFirstCollection EmptyNodesNoDuplicates = new AVLNodesDepthFirstCollection(null, false);
			private static AVLNodesBreadthFirstCollection EmptyNodesBreadthFirst = new AVLNodesBreadthFirstCollection(null, true);
			private static AVLNodesBreadthFirstCollection EmptyNodesBreadthFirstNoDuplicates = new AVLNodesBreadthFirstCollection(null, false);
			private static AVLValuesDepthFirstCollection EmptyValues = new AVLValuesDepthFirstCollection(null, true);
			private static AVLValuesDepthFirstCollection EmptyValuesNoDuplicates = new AVLValuesDepthFirstCollection(null, false);
			private static AVLValuesBreadthFirstCollection EmptyValuesBreadthFirst = new AVLValuesBreadthFirstCollection(null, true);
			private static AVLValuesBreadthFirstCollection EmptyValuesBreadthFirstNoDuplicates = new AVLValuesBreadthFirstCollection(null, false);

			// walks of the whole tree, or empty collections for an empty tree
			public AVLNodesDepthFirstCollection NodesNoDuplicates { get { return root == null ? EmptyNodesNoDuplicates : root.nodesDepthFirstNoDuplicates; } }
			/// <summary>
			/// The collection is bound to the node that is root when fetched. Rotations can make
			/// another node root, so fetch it again after inserts or removals.
			/// </summary>
			public AVLNodesBreadthFirstCollection NodesBreadthFirst { get { return root == null ? EmptyNodesBreadthFirst : root.nodesBreadthFirst; } }
			public AVLNodesBreadthFirstCollection NodesBreadthFirstNoDuplicates { get { return root == null ? EmptyNodesBreadthFirstNoDuplicates : root.nodesBreadthFirstNoDuplicates; } }
			public AVLValuesDepthFirstCollection Values { get { return root == null ? EmptyValues : root.valuesDepthFirst; } }
			public AVLValuesDepthFirstCollection ValuesNoDuplicates { get { return root == null ? EmptyValuesNoDuplicates : root.valuesDepthFirstNoDuplicates; } }
			public AVLValuesBreadthFirstCollection ValuesBreadthFirst { get { return root == null ? EmptyValuesBreadthFirst : root.valuesBreadthFirst; } }
			public AVLValuesBreadthFirstCollection ValuesBreadthFirstNoDuplicates { get { return root == null ? EmptyValuesBreadthFirstNoDuplicates : root.valuesBreadthFirstNoDuplicates; } }
			#endregion

			#region More information queries
			/// <summary>
			/// The root's cached count, which includes duplicates.
			/// </summary>
			public int Count { get { return root == null ? 0 : root.Count; } }

			// clear function that detaches all nodes from this tree
			public void Clear(bool clearNodes = true)
			{
				if (root != null)
				{
					// With clearNodes false the nodes keep their Tree reference, so while this
					// tree is Active, inserting them elsewhere throws.
					if (clearNodes)
						ClearNode(root);
					root = null;
				}
			}

			// recursive function to clear the node
			private void ClearNode(AVLNode<T> node)
			{
				// Only Tree is reset; the links stay, and Insert wipes them through Clear.
				node.Tree = null;
				for (var dup = node.nextItem; dup != null; dup = dup.nextItem)
					dup.Tree = null;
				if (node.Left != null) ClearNode(node.Left);
				if (node.Right != null) ClearNode(node.Right);
			}
			#endregion
		}
	}

	#region Tree implementations
	public class AVLTreeComparison<T> : AVLNode<T>.AVLTree
	{
		private Comparison<T> comparison;
		public AVLTreeComparison(Comparison<T> comparison)
		{
			this.comparison = comparison;
		}

		/// <summary>
		/// A zero result puts b's node and a's node in one duplicate list.
		/// </summary>
		public override int Compare(T a, T b) { return comparison(a, b); }
	}
	#endregion
}
