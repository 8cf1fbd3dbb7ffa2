/*
 * Builds a tree of display nodes, each owning a Unity GameObject with a SimpleSprite component,
 * and keeps that tree's position, scale, depth, colour, masking, animation and live effects
 * mirrored onto the Unity objects. Children are held in an AVL tree ordered either by insertion
 * index or by Z then AdditionalSort. Once per frame DoDrawableUpdate runs SortUpdate on the single
 * Root to hand out descending global order numbers, then DrawableUpdateInternal walks the tree to
 * advance animations, push state onto sprites and run live effects children-first. Graphics arrive
 * through GraphicDef change callbacks that rebuild sprite sequences or skeletal animation. Static
 * state shared by all instances includes the root, the per-frame live effect list, the queued
 * frame events run by DoQueuedFrameEvents, and FrameCounter.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityGameEngine.Core;
using UnityGameEngine.Utilities;
using UnityGameEngine.Display.AnimationSets;
using UnityGameEngine.Display.DrawableProperties;
using UnityGameEngine.Display.LiveEffects;

namespace UnityGameEngine.Display
{
	/// <summary>
	/// Each instance creates its own GameObject in the constructor and keeps it until Destroy; a
	/// node's GameObject is active only while it is both Visible and attached under Root.
	/// </summary>
	public class Drawable : IAnimationActor
	{
		/// <summary>
		/// Text alignments for SetText.
		/// </summary>
		public const string AlignLeft = "left", AlignCenter = "center";

		/// <summary>Mask layers for SetMask (see MaskLayers.cs).</summary>
		public enum MaskType { ProgressBar = 23, ProgressBarOutline = 24 }

		/// <summary>
		/// Index orders children by the childIndex assigned on insertion; Z orders them by Z and
		/// then AdditionalSort, and in that mode the index-based child methods do nothing or return
		/// -1.
		/// </summary>
		public enum SortMode
		{
			Index,
			Z
		}

		public System.Object UserData = null;

		private static Drawable root  = null;
		public static Drawable Root { get { return root; } }
		/// <summary>
		/// Can succeed only once; the second call throws. Marking the root attached is what lets
		/// every GameObject beneath it become active, because attachment only ever flows down from
		/// here through UpdateChildRelationship and SetAttachedToRoot.
		/// </summary>
		public static void SetRoot(Drawable root)
		{
			if(Drawable.root == null)
			{
				Drawable.root = root;
				root.SetAttachedToRoot(true);
			}
			else
				throw new Exception("Attempting to set Drawable.Root twice!");
		}

		/// <summary>
		/// Count of live GameObjects per name, kept by SetGameObjectName: the old name is
		/// decremented and the new one incremented, and entries are never removed.
		/// </summary>
		public static Dictionary<string, int> DrawableCountsByName = new Dictionary<string, int>();

		/// <summary>
		/// Shared scratch list for SortChildren, emptied at the end of each sort so it holds
		/// nothing between calls.
		/// </summary>
		private static List<Drawable> tmpSortingList = new List<Drawable>();

		#region Graphics

		// utility play modes for enabling animation
		public enum PlayMode
		{
			Forwards,
			Backwards
		}

		//rect presets for nine slice
		public static readonly Rect DefaultNineRect = new Rect(0.4f, 0.4f, 0.6f, 0.6f);
		public static readonly Rect CenterNineRect = new Rect(0.5f, 0.5f, 0.501f, 0.501f);
		public static readonly Rect CenterBottomNineRect = new Rect(0.5f, 0.75f, 0.501f, 0.751f);

		public GraphicDef Graphic { get { return graphicDef; } }
		
		public event Action<Drawable> OnGraphicChanged;
		public event Action<Drawable> OnGraphicFailed;
		public event Action<Drawable> OnGraphicLoaded;
		public event Action<Drawable> OnGraphicReady;

		public bool Loaded { get { return graphicDef != null && graphicDef.LoadStatus == GraphicDef.LoadState.Loaded; } }

		private bool objectActive = true;

		private GraphicDef graphicDef = null;
		/// <summary>
		/// Records whether the current def was already loaded, so GraphicDefChanged swaps to a
		/// resized def only on the first transition to Loaded.
		/// </summary>
		private bool graphicWasLoaded = false;

		private string graphicName = string.Empty;
		public string GraphicName { get { return graphicName; } }

		/// <summary>
		/// -1 in both fields means no specific size was requested; a sized def is only asked for
		/// when both are set.
		/// </summary>
		private int requestedWidth = -1;
		private int requestedHeight = -1;

		/// <summary>
		/// Piece defs whose load was started by ReplaceAvatarPieces; it is cleared whenever the
		/// graphic def changes, so a load that finishes for the old graphic is ignored by
		/// AvatarReplacementPiecesLoaded.
		/// </summary>
		private HashSet<GraphicDef> loadingAvatarReplacementPieces;

		#endregion

		#region Colore Properties

		private DrawableProperties.Tint tintProperty;

		/// <summary>
		/// When true, the alpha is applied through flattenedAlphaEffect as a live effect over the
		/// whole subtree instead of through alphaProperty.
		/// </summary>
		private bool flattenedAlpha = false;
		private LiveEffects.BasicTintEffect flattenedAlphaEffect;
		private DrawableProperties.Alpha alphaProperty;
		private DrawableProperties.Additive additiveProperty;
		private DrawableProperties.Greyscale greyscaleProperty;

		private DrawableProperties.Masked maskedProperty;
		private DrawableProperties.Mask maskProperty;
		private DrawableProperties.UnityLayer layerProperty;

		#endregion

		#region Live Effect Properties

		/// <summary>
		/// Nearest ancestor whose live effect set is non-empty; the parent writes it after the
		/// child's own update, so during that update it still holds last frame's value.
		/// </summary>
		private Drawable parentWithLiveEffects = null;
		private LiveEffectSet liveEffectSet = null;

		#endregion

		#region Transformation Properties

		/// <summary>
		/// The setters truncate toward zero through the int cast, so 3.7 becomes 3 and -2.5 becomes
		/// -2; the dirty test compares against the unrounded value. SetXYUnrounded keeps fractions.
		/// </summary>
		private float x = 0; public float X { get { return x; } set { if( x != value ) DirtyTransform = true; x = (int)value; } }
		private float y = 0; public float Y { get { return y; } set { if( y != value ) DirtyTransform = true; y = (int)value; } }
		public void SetXYUnrounded(float x, float y) { DirtyTransform = true; this.x = x; this.y = y; }

		/// <summary>
		/// With a skeletal animation, a negative ScaleX is shown by flipping the skeleton
		/// (skelAnim.FlipX) while the transform scale is made positive again in MatchPosition and
		/// MatchPositionWithDepth.
		/// </summary>
		private bool useSkeletalScaleXFakeFlip = false; public bool UseSkeletalScaleXFakeFlip
		{
			get { return useSkeletalScaleXFakeFlip; }
			set
			{
				if(useSkeletalScaleXFakeFlip != value)
				{
					useSkeletalScaleXFakeFlip = value;
					if(HasSkelAnim)
					{
						skelAnim.FlipX = sX < 0;
						DirtyTransform = true;
					}
				}
			}
		}

		/// <summary>
		/// The flip state of the skeleton is recomputed on every set, even when the value is
		/// unchanged.
		/// </summary>
		public float sX = 1; public float ScaleX
		{
			get { return sX; }
			set
			{
				if(sX != value) { DirtyTransform = true; }
				sX = value;
				if(HasSkelAnim)
				{
					skelAnim.FlipX = sX < 0 && useSkeletalScaleXFakeFlip;
				}
			}
		}

		public float sY = 1; public float ScaleY { get { return sY; } set { if(sY != value) { DirtyTransform = true; } sY = value; } }

		public float rotation = 0; public float Rotation { get { return rotation; } set { if(rotation != value) { DirtyTransform = true; } rotation = value; } }

		#endregion

		#region Z Advanced Sorting Properties

		// AdditionalSort allows to offset an item in depth within the same Z-group.
		// main accessor variables
		private SortMode containerSortMode = SortMode.Index;
		/// <summary>
		/// DrawableAVLTree.Compare reads this mode, so the tree must be rebuilt after a change.
		/// Switching to Index numbers the children in their previous order: three children at Z 5,
		/// 1 and 3 come out in Z order and become indexes 0, 1 and 2. Delayed Z updates only apply
		/// to Z mode, so they are switched off.
		/// </summary>
		public SortMode ContainerSortMode
		{
			get { return containerSortMode; }
			set
			{
				if (containerSortMode != value)
				{
					containerSortMode = value;
					var childList = new List<Drawable>(children.Values);
					children.Clear(true);
					int index = 0;
					foreach (var d in childList)
					{
						if (containerSortMode == SortMode.Index)
							d.childIndex = index++;
						children.Insert(d.avlNode);
					}
					delayedZUpdateContainer = false;
				}
			}
		}
		/// <summary>
		/// Tie-breaker between children with equal Z. If the parent delays Z updates the value is
		/// staged in updateAdditionalSort and the getter keeps returning the old value until the
		/// parent's next SortUpdate; otherwise a Z-mode parent re-inserts the child at once.
		/// </summary>
		public float AdditionalSort { get { return additionalSort; }
			set
			{
				if(additionalSort != value)
				{
					if(parent != null && parent.delayedZUpdateContainer)
						updateAdditionalSort = value;
					else
					{
						additionalSort = value;
						if(parent != null && parent.containerSortMode == SortMode.Z)
							parent.ChildZChanged(this);
					}
				}
			}
		}
		private float additionalSort;
		/// <summary>
		/// Staged value applied by InsertDelayedZ when the parent rebuilds its tree.
		/// </summary>
		private float updateAdditionalSort = 0;

		// Z sets a Drawable in a specific position in the depth stack.
		// main accessor variables
		private float z = 0;
		/// <summary>
		/// Staged Z, same rule as updateAdditionalSort.
		/// </summary>
		private float updateZ = 0;

		/// <summary>
		/// Same staging rule as AdditionalSort: delayed parents hold the new value in updateZ,
		/// others re-sort the child immediately; Index-mode parents ignore Z for ordering.
		/// </summary>
		public float Z
		{
			get { return z; }
			set
			{
				if( z != value )
				{
					if(parent != null && parent.delayedZUpdateContainer)
						updateZ = value;
					else
					{
						z = value;
						if(parent != null && parent.containerSortMode == SortMode.Z)
							parent.ChildZChanged(this);
					}
				}
			}
		}

		// Delayed Z can be enabled so that Z depth children can be altered dynamically without corrupting the tree structure...
		private AVLNode<Drawable>.AVLTree delayedZTree = null;
		/// <summary>
		/// Lets children change Z while the container's tree is being walked. The live tree is left
		/// alone and SortUpdate rebuilds it from the staged values at the start of the next sort.
		/// </summary>
		private bool delayedZUpdateContainer = false;
		/// <summary>
		/// Can only be switched on in Z mode. Enabling creates a spare tree and gives each child a
		/// second node, snapshotting its current Z and AdditionalSort as staged values; children
		/// added later get the same in addChildUnsafe.
		/// </summary>
		public bool DelayedZUpdateContainer
		{
			get { return delayedZUpdateContainer; }
			set
			{
				if(delayedZUpdateContainer != value)
				{
					if(containerSortMode == SortMode.Z)
					{
						delayedZUpdateContainer = value;
						if(value)
						{
							SetNeedsGlobalOrderUpdate();
							if(delayedZTree == null)
							{
								delayedZTree = new DrawableAVLTree(this);
								delayedZTree.Active = false;
							}
							for(var node = children.GetMinimumElement(); node != null; node = node.GetNext())
							{
								if(node.Value.delayedZNode == null)
								{
									node.Value.delayedZNode = new AVLNode<Drawable>(node.Value);
									node.Value.updateZ = node.Value.z;
									node.Value.updateAdditionalSort = node.Value.additionalSort;
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Re-inserts the child so its position in the tree follows its new Z, and flags a re-sort
		/// of global orders.
		/// </summary>
		private void ChildZChanged(Drawable child)
		{
			if(containerSortMode == SortMode.Z)
			{
				children.Insert(child.avlNode);
				SetNeedsGlobalOrderUpdate();
			}
		}

		/// <summary>
		/// Only has an effect when ContainerSortMode == SortMode.Index. Reassigns the child indexes in the sorted order.
		/// </summary>
		public void SortChildren(Comparison<Drawable> comparison)
		{
			if(containerSortMode != SortMode.Index)
				return;
			tmpSortingList.AddRange(children.Values);
			tmpSortingList.Sort(comparison);
			children.Clear(true);
			for(int i = 0; i < tmpSortingList.Count; i++)
			{
				tmpSortingList[i].childIndex = i;
				children.Insert(tmpSortingList[i].avlNode);
			}
			tmpSortingList.Clear();
			SetNeedsGlobalOrderUpdate();
		}

		#endregion

		#region Size Properties

		/// <summary>
		/// Width and Height read the bounds of this node together with all visible children, times
		/// its own scale, while the setters size only the sprite, so a value read back can differ
		/// from the one set.
		/// </summary>
		public float Width { get { return GetBounds().width * ScaleX; } set { sprite.SetWidth(value); DirtyFrame = true; } }
		public float Height { get { return GetBounds().height * ScaleY; } set { sprite.SetHeight(value); DirtyFrame = true; } }
		public Rect NineRect { get { return sprite.NineRect; } set { sprite.NineRect = value; } }
		public virtual float TextAreaWidth { get { return sprite.TextAreaWidth; } set { sprite.TextAreaWidth = value; } }
		public virtual float TextAreaHeight { get { return sprite.TextAreaHeight; } set { sprite.TextAreaHeight = value; } }
		public virtual float TextWidth { get { return sprite.TextDimensions.x * ScaleX; } }
		public virtual float TextHeight { get { return sprite.TextDimensions.y * ScaleY; } }

		public Rect GetBounds()
		{
			return GetInternalBounds(false);
		}

		public Rect GetBoundsInParent()
		{
			return GetInternalBounds(true);
		}

		public Rect GetScaledBounds()
		{
			return Utils.ScaleRect(GetInternalBounds(false), ScaleX, ScaleY);
		}

		/// <summary>
		/// Syncs transform and frame first so sizes are current. Bounds come from Unity space with
		/// y up and are flipped back to y down: an internal rect spanning y -50 to 0 returns y 0
		/// with height 50.
		/// </summary>
		private Rect GetInternalBounds(bool withThisTransform)
		{
			MatchPosition();

			MatchFrame();
			Matrix4x4 m = withThisTransform ? Utils.MatrixFromLocalTransform(sprite.transform) : Matrix4x4.identity;
			Rect r = ChildBoundsRect(m);
			return new Rect(r.x, -r.yMax, r.width, r.height);
		}

		/// <summary>
		/// Recursive bounds in the space given by m: each visible child's local matrix is
		/// multiplied on, so hidden subtrees add nothing. A skeletal animation supplies its own
		/// bounds instead of the sprite's.
		/// </summary>
		public Rect ChildBoundsRect(Matrix4x4 m)
		{
			Rect r = new Rect();
			if(HasSkelAnim)
				r = Utils.MergeRect(r, skelAnim.ChildBoundsRect(m));
			else if(sprite.HasSize)
				r = Utils.MergeRect(r, Utils.TransformRect(sprite.InternalCoordsSize, m));
				
			for(var node = children.GetMinimumElement(); node != null; node = node.GetNext())
			{
				var d = node.Value;
				if(d.Visible)
				{
					d.MatchPosition();
					d.MatchFrame();
					Matrix4x4 cm = m * Utils.MatrixFromLocalTransform(d.GetSprite().transform);
					r = Utils.MergeRect(r, d.ChildBoundsRect(cm));
				}
			}
			return r;
		}

		#endregion

		#region Visibility Properties

		/// <summary>
		/// Setting this re-evaluates GameObject activity, which also depends on attachment to Root.
		/// </summary>
		private bool visible = true; public bool Visible { get { return visible; } set { visible = value; UpdateGameObjectActive(); } }

		#endregion

		#region Mouse Properties

		private bool mouseEnabled = true; public bool MouseEnabled
		{
			get { return mouseEnabled; }
			set { mouseEnabled = value; }
		}

		private bool mouseChildren = true; public bool MouseChildren
		{
			get { return mouseChildren; }
			set { mouseChildren = value; }
		}

		private bool mouseWheel = false; public bool MouseWheel
		{
			get { return mouseWheel; }
			set { mouseWheel = value; }
		}

		/// <summary>
		/// When false, SetAllChildRollListeners neither hooks this drawable nor descends into its
		/// subtree.
		/// </summary>
		public bool AllowRollOverPassthrough = true;

		private Vector2[] additionalMousePoly;
		/// <summary>
		/// A global order update is requested only when the value switches between null and
		/// non-null.
		/// </summary>
		public Vector2[] AdditionalMousePoly
		{
			get { return additionalMousePoly; }
			set
			{
				bool wasNull = additionalMousePoly == null;
				additionalMousePoly = value;
				bool isNull = value == null;
				if(wasNull != isNull)
					SetNeedsGlobalOrderUpdate();
			}
		}

		private Rect? additionalMouseRect;
		/// <summary>
		/// The two flags actually hold "had a value" and "has a value"; they differ only when the
		/// value switches between null and non-null. A non-null rect also makes SortUpdate reserve
		/// an order slot even with the renderer off.
		/// </summary>
		public Rect? AdditionalMouseRect
		{
			get { return additionalMouseRect; }
			set
			{
				bool wasNull = additionalMouseRect != null;
				additionalMouseRect = value;
				bool isNull = value != null;
				if(wasNull != isNull)
					SetNeedsGlobalOrderUpdate();
			}
		}

		/// <summary>
		/// The dispatcher is created on first access.
		/// </summary>
		public virtual DrawableEventDispatcher Events
		{
			get
			{
				if(e == null)
					e = new DrawableEventDispatcher(this);
				return e;
			}
		}

		private DrawableEventDispatcher e;
		
		private bool hasMouseRollListeners = false;

		/// <summary>
		/// Turns mouse enter and exit on any node in the subtree into a single roll over and roll
		/// out on this drawable. Children added later are hooked in addChildUnsafe and removed ones
		/// unhooked.
		/// </summary>
		public void SetHasMouseRollListeners(bool hasListeners)
		{
			if(hasListeners != hasMouseRollListeners)
			{
				hasMouseRollListeners = hasListeners;
				SetAllChildRollListeners(this, hasListeners);
			}
		}

		private void SetAllChildRollListeners(Drawable d, bool add)
		{
			if(d.AllowRollOverPassthrough)
			{
				if(add)
				{
					d.Events.MouseEnter += RollOver;
					d.Events.MouseExit += RollOut;
				}
				else
				{
					d.Events.MouseEnter -= RollOver;
					d.Events.MouseExit -= RollOut;
				}
				for(var node = d.children.GetMinimumElement(); node != null; node = node.GetNext())
				{
					var c = node.Value;
					SetAllChildRollListeners(c, add);
				}
			}
		}

		private Drawable rolledDrawable;
		private bool rolledOver = false;

		/// <summary>
		/// Only the first enter fires roll over; rolledDrawable follows the latest node entered.
		/// Entering A fires, entering B only records B, exiting A is ignored, and exiting B fires
		/// roll out.
		/// </summary>
		private void RollOver(Drawable d)
		{
			rolledDrawable = d;
			if(!rolledOver)
			{
				rolledOver = true;
				Events.FireMouseRollOver();
			}
		}

		private void RollOut(Drawable d)
		{
			if(rolledOver && rolledDrawable == d)
			{
				rolledDrawable = null;
				rolledOver = false;
				Events.FireMouseRollOut();
			}
		}

		/// <summary>
		/// Children are tested from the maximum tree element downward, so the last one in sort
		/// order wins and a hit child beats this node. mouseChildren false skips the subtree;
		/// mouseEnabled false leaves this node unhittable while its children still can be. x and y
		/// are in the space InverseTransformPoint expects.
		/// </summary>
		public Drawable GetTopDrawableUnderCoord(int x, int y)
		{
			if(!visible)
				return null;

			if(mouseChildren)
			{
				for(var node = children.GetMaximumElement(); node != null; node = node.GetPrev())
				{
					Drawable br = node.Value.GetTopDrawableUnderCoord(x, y);
					if(br != null)
						return br;
				}
			}

			if(mouseEnabled)
			{
				if(HasSkelAnim)
				{
					// A hit on any skeletal piece reports this drawable, not the piece.
					Drawable br = skelAnim.GetTopDrawableUnderCoord(x, y);
					if(br != null)
						return this;
				}

				MatchFrame();
				MatchPosition();
				// Local coordinates are truncated to ints before every test below.
				Vector3 p = sprite.transform.InverseTransformPoint(x, y, 0);
				int localX = (int)p.x;
				int localY = (int)p.y;

				// Text sprites never hit through their sprite rect; they need AdditionalMouseRect
				// or a polygon.
				if(sprite.IsRendererEnabled && !sprite.IsText)
				{
					if(sprite.InternalCoordsSize.Contains(new Vector2(localX, localY)))
						return this;
				}

				if(AdditionalMouseRect != null)
				{
					// The rect is given y-down and is flipped into the sprite's y-up space: (0,
					// 10, 20, 30) becomes (0, -40, 20, 30).
					Rect _ = (Rect)AdditionalMouseRect;
					var aSprite = new Rect(_.x, -_.yMax, _.width, _.height);
					if(aSprite.Contains(new Vector2(localX, localY)))
						return this;
				}

				// The polygon points are compared with localY without flipping, so they are in the
				// sprite's y-up space, unlike the rect.
				if(additionalMousePoly != null && additionalMousePoly.Length > 2)
				{
					// ray casting algorithm
					int windingNumber = 0;
					for(int i = 0; i < additionalMousePoly.Length; i++)
					{
						int i2 = (i + 1) % additionalMousePoly.Length;
						Vector2 p1 = additionalMousePoly[i];
						Vector2 p2 = additionalMousePoly[i2];
						if(Math.Abs(p1.y - p2.y) <= 1e-06f)
							continue;
						if((p1.y < localY && p2.y > localY) || (p1.y > localY && p2.y < localY))
						{
							if(p1.x > localX || p2.x > localX)
							{
								float scale = (localY - p1.y) / (p2.y - p1.y);
								Vector2 crossing = p1 + (p2 - p1) * scale;
								if (crossing.x - localX > 0)
									windingNumber++;
							}
						}
					}

					if(windingNumber % 2 == 1)
					{
						return this;
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Same walk as GetTopDrawableUnderCoord, but gated by mouseWheel instead of mouseEnabled,
		/// and without the skeletal hit test.
		/// </summary>
		public Drawable GetTopScrollWheelDrawableUnderCoord(int x, int y)
		{
			if(!visible)
				return null;

			if(mouseChildren)
			{
				for(var node = children.GetMaximumElement(); node != null; node = node.GetPrev())
				{
					Drawable br = node.Value.GetTopScrollWheelDrawableUnderCoord(x, y);
					if(br != null)
						return br;
				}
			}

			if(mouseWheel)
			{
				MatchFrame();
				MatchPosition();
				Vector3 p = sprite.transform.InverseTransformPoint(x, y, 0);
				int localX = (int)p.x;
				int localY = (int)p.y;

				if(sprite.IsRendererEnabled && !sprite.IsText)
				{
					if(sprite.InternalCoordsSize.Contains(new Vector2(localX, localY)))
						return this;
				}

				if(AdditionalMouseRect != null)
				{
					Rect _ = (Rect)AdditionalMouseRect;
					var aSprite = new Rect(_.x, -_.yMax, _.width, _.height);
					if(aSprite.Contains(new Vector2(localX, localY)))
						return this;
				}

				if(additionalMousePoly != null && additionalMousePoly.Length > 2)
				{
					// ray casting algorithm
					int windingNumber = 0;
					for(int i = 0; i < additionalMousePoly.Length; i++)
					{
						int i2 = (i + 1) % additionalMousePoly.Length;
						Vector2 p1 = additionalMousePoly[i];
						Vector2 p2 = additionalMousePoly[i2];
						if(Math.Abs(p1.y - p2.y) <= 1e-06f)
							continue;
						if((p1.y < localY && p2.y > localY) || (p1.y > localY && p2.y < localY))
						{
							if(p1.x > localX || p2.x > localX)
							{
								float scale = (localY - p1.y) / (p2.y - p1.y);
								Vector2 crossing = p1 + (p2 - p1) * scale;
								if (crossing.x - localX > 0)
									windingNumber++;
							}
						}
					}

					if(windingNumber % 2 == 1)
					{
						return this;
					}
				}
			}

			return null;
		}

		#endregion

		#region Gamepad Properties

		protected bool isGamepadTraversible = false;
		public bool IsGamepadTraversible { get { return isGamepadTraversible; } set { isGamepadTraversible = value; } }

		#endregion

		#region Display Heirarchy Properties

		private bool attachedToRoot = false;
		public bool AttachedToRoot { get { return attachedToRoot; } }

		protected Drawable parent = null; public bool HasParent { get { return Parent != null; } }
		/// <summary>
		/// Assigning null detaches from the current parent; assigning the current parent changes
		/// nothing, because addChild skips a child it already holds.
		/// </summary>
		public Drawable Parent
		{
			get { return parent; }
			set
			{
				if(value != parent && parent != null)
					parent.removeChild(this);
				if(value != null) value.addChild(this);
			}
		}

		//use this for efficiently assigning/retrieving children via child_order
		private AVLNode<Drawable> avlNode;
		/// <summary>
		/// Second node, used only while the parent delays Z updates; InsertDelayedZ swaps it with
		/// avlNode on every rebuild.
		/// </summary>
		private AVLNode<Drawable> delayedZNode;
		private int childIndex; // only used in index sort mode
		private AVLNode<Drawable>.AVLTree children;
		public IEnumerable<Drawable> GetAllChildren() { return children.Values; }
		public int ChildTreeHeight { get { return children.Root.GetHeight(); } }

		/// <summary>
		/// For debug purposes only - verifies the tree structure
		/// </summary>
		public bool Verify()
		{
			bool result = true;
			if(children.Root != null)
				result = result && children.Root.IsVerified();
			if(containerSortMode == SortMode.Index)
				result = result && VerifyChildIndices();
			return result;
		}

		/// <summary>
		/// Binary search by GetIndex, going left when the node's index is too large; an index out
		/// of range returns null.
		/// </summary>
		public Drawable getChildAt(int index)
		{
			AVLNode<Drawable> node = children.Root;
			while(node != null)
			{
				int nodeIndex = node.GetIndex();
				if(nodeIndex == index)
					return node.Value;
				if(nodeIndex > index)
					node = node.Left;
				else
					node = node.Right;
			}
			return null;
		}

		/// <summary>
		/// Returns -1 in Z mode, where indexes are not kept.
		/// </summary>
		public int getChildIndex(Drawable child)
		{
			if(containerSortMode == SortMode.Z)
				return -1;
			return child.childIndex;
		}

		/// <summary>
		/// Implemented as remove then add, so the child passes through ClearChildRelationship and
		/// UpdateChildRelationship and may fire Deactivated and then Activated. The index counts
		/// among the remaining children: moving A of A,B,C to 2 gives B,C,A.
		/// </summary>
		public void setChildIndex(Drawable child, int index)
		{
			if(child == null)
				return;
			if(containerSortMode == SortMode.Z)
				return;
			removeChild(child);
			addChildAt(child, index);
		}

		public virtual void addChild(Drawable child)
		{
			if(child != null && child.parent != this)
				addChildUnsafe(child);
		}

		/// <summary>
		/// In Z mode the call does nothing at all, so the child is not added.
		/// </summary>
		public virtual void addChildAt(Drawable child, int index)
		{
			if(containerSortMode == SortMode.Z)
				return;
			if(child != null)
			{
				if(child.parent != this)
					addChildUnsafe(child, index);
				else
					setChildIndex(child, index);
			}
		}

		/// <summary>
		/// Index -1 appends, and other values are clamped to 0..Count. Existing indexes at or above
		/// the slot shift up first: with children 0,1,2, inserting at 1 turns 1,2 into 2,3 and the
		/// new child takes 1. Any baked temporary frame is dropped because the content changes.
		/// </summary>
		private void addChildUnsafe(Drawable child, int index = -1)
		{
			sprite.RemoveTemporaryFrame();
			if(child.parent != null)
				child.parent.removeChild(child);

			if(containerSortMode == SortMode.Index)
			{
				if(index == -1)
					index = children.Count;
				if(index < 0)
					index = 0;
				if(index > children.Count)
					index = children.Count;

				// The tree is ordered by childIndex, so below a node under the threshold its whole
				// left side is also under it; the recursion only visits the left side of nodes
				// that were shifted.
				ChangeIndexIfEqualOrGreater(children.Root, index, 1);

				child.childIndex = index;
			}

			// A delayed container needs the child's second node and staged values before its next
			// rebuild.
			if(delayedZUpdateContainer && child.delayedZNode == null)
			{
				child.delayedZNode = new AVLNode<Drawable>(child);
				child.updateZ = child.z;
				child.updateAdditionalSort = child.additionalSort;
			}

			children.Insert(child.avlNode);
			if(hasMouseRollListeners)
				SetAllChildRollListeners(child, true);
			UpdateChildRelationship(child);
		}

		/// <summary>
		/// For debug purposes only - verifies the childIndex
		/// </summary>
		private bool VerifyChildIndices()
		{
			int i = 0;
			foreach(var d in children.Values)
			{
				if(d.childIndex != i++)
					return false;
			}
			return true;
		}

		private void ChangeIndexIfEqualOrGreater(AVLNode<Drawable> node, int index, int change)
		{
			if(node == null)
				return;
			if(node.Value.childIndex >= index)
			{
				node.Value.childIndex += change;
				if(node.Left != null)
					ChangeIndexIfEqualOrGreater(node.Left, index, change);
			}
			if(node.Right != null)
				ChangeIndexIfEqualOrGreater(node.Right, index, change);
		}

		/// <summary>
		/// Attaches only if this node is attached and not showing a baked temporary frame, so
		/// children of a baked drawable stay inactive. The GameObject is reparented, inherited
		/// colour, mask and layer properties are recomputed from this parent, the transform is
		/// dirtied so its depth is redone, and a paused parent pauses the child.
		/// </summary>
		public void UpdateChildRelationship(Drawable child)
		{
			child.parent = this;
			child.SetAttachedToRoot(attachedToRoot && !sprite.HasTempFrame);
			child.sprite.gameObject.transform.parent = sprite.gameObject.transform;
			child.additiveProperty.RedoSubtree(this);
			child.greyscaleProperty.RedoSubtree(this);
			child.alphaProperty.RedoSubtree(this);
			child.tintProperty.RedoSubtree(this);
			child.maskedProperty.RedoSubtree(this);
			child.maskProperty.RedoSubtree(this);
			child.layerProperty.RedoSubtree(this);
			child.DirtyTransform = true;
			if(animPaused)
				child.PauseAnimation();
			SetNeedsGlobalOrderUpdate();
		}

		/// <summary>
		/// Shifts indexes above the removed slot down by one; the index is used as given by
		/// getChildAt.
		/// </summary>
		public virtual void removeChildAt(int index)
		{
			sprite.RemoveTemporaryFrame();
			Drawable child = getChildAt(index);
			if(child != null)
			{
				children.Remove(child.avlNode);
				if(children.Count > 0)
					ChangeIndexIfEqualOrGreater(children.Root, index + 1, -1);
				if(hasMouseRollListeners)
					SetAllChildRollListeners(child, false);
				ClearChildRelationship(child);
			}
		}

		/// <summary>
		/// In Index mode the gap is closed: removing index 1 from 0..3 moves 2 and 3 to 1 and 2.
		/// The removed child's own childIndex is left as it was and is reassigned if it is added
		/// again.
		/// </summary>
		public virtual void removeChild(Drawable child)
		{
			if(child != null && child.parent == this)
			{
				sprite.RemoveTemporaryFrame();
				if(containerSortMode == SortMode.Index)
				{
					children.Remove(child.avlNode);
					if(children.Count > 0)
						ChangeIndexIfEqualOrGreater(children.Root, child.childIndex + 1, -1);
				}
				else
					children.Remove(child.avlNode);
				if(hasMouseRollListeners)
					SetAllChildRollListeners(child, false);
				ClearChildRelationship(child);
			}
		}

		public bool RemoveFromParent()
		{
			if(Parent != null)
			{
				Parent.removeChild(this);
				return true;
			}
			return false;
		}

		/// <summary>
		/// The child resumes animation whatever its own pause state was, and its GameObject stays
		/// under this one's transform; only the logical link is cleared.
		/// </summary>
		public void ClearChildRelationship(Drawable child)
		{
			SetNeedsGlobalOrderUpdate();
			child.SetAttachedToRoot(false);
			child.ResumeAnimation();
			child.parent = null;
		}

		/// <summary>
		/// Pushes attachment down through children and skeletal pieces; a baked temporary frame on
		/// this node keeps everything beneath it detached.
		/// </summary>
		private void SetAttachedToRoot(bool attachedToRoot)
		{
			this.attachedToRoot = attachedToRoot;
			UpdateGameObjectActive();
			for(var node = children.GetMinimumElement(); node != null; node = node.GetNext())
			{
				var d = node.Value;
				d.SetAttachedToRoot(attachedToRoot && !sprite.HasTempFrame);
			}
			if(HasSkelAnim)
			{
				foreach(var d in skelAnim.Pieces)
				{
					d.SetAttachedToRoot(attachedToRoot && !sprite.HasTempFrame);
				}
			}
		}

		public bool contains(Drawable child)
		{
			return child.parent == this;
		}

		public int NumChildren { get { return children.Count; } }

		/// <summary>
		/// Relationships are cleared while walking and the tree is emptied afterwards; childIndex
		/// values are not reset.
		/// </summary>
		public void RemoveAllChildren()
		{
			sprite.RemoveTemporaryFrame();
			for(var node = children.GetMinimumElement(); node != null; node = node.GetNext())
			{
				var d = node.Value;
				if(hasMouseRollListeners)
					SetAllChildRollListeners(d, false);
				ClearChildRelationship(d);
			}
			children.Clear(true);
		}

		/// <summary>
		/// Global coordinates are y-down from the top of the screen; with ScreenHeight 768, global
		/// y 100 becomes Unity y 668 before the inverse transform, and the local y is negated back.
		/// All ancestor transforms are refreshed first.
		/// </summary>
		public VectorD GlobalToLocal(VectorD g)
		{
			MatchPositionWithParent();
			return GlobalToLocalInternal(g);
		}

		private VectorD GlobalToLocalInternal(VectorD g)
		{
			Vector3 p = GetSprite().transform.InverseTransformPoint(new Vector3((float)g.x, (float)(EngineSettings.ScreenHeight - g.y), 0));
			return new VectorD(p.x, -p.y);
		}

		public VectorD LocalToGlobal(VectorD l)
		{
			MatchPositionWithParent();
			return LocalToGlobalInternal(l);
		}

		private VectorD LocalToGlobalInternal(VectorD l)
		{
			Vector3 p = GetSprite().transform.TransformPoint(new Vector3((float)l.x, (float)(-l.y), 0));
			return new VectorD(p.x, EngineSettings.ScreenHeight - p.y);
		}

		public int ScreenX { get { return (int)LocalToGlobal(new VectorD(0,0)).x; } }
		public int ScreenY { get { return (int)LocalToGlobal(new VectorD(0,0)).y; } }
		public Rect ScreenRect { get { return ScreenBounds; } }
		public Rect ScreenBounds { get { return LocalRectToGlobal(GetBounds(), RectCoordsInput.Normal, RectCoordsOutput.Normal); } }
		public enum RectCoordsInput
		{
			Normal,
			InternalFlipped
		}
		public enum RectCoordsOutput
		{
			Normal,
			MouseCoords
		}
		/// <summary>
		/// Transforms all four corners and takes their axis-aligned box, so a rotated rect comes
		/// back larger. InternalFlipped negates y for rects already in y-up local space.
		/// MouseCoords measures y from the bottom: with ScreenHeight 768, a box spanning y 100 to
		/// 150 gives y 100 in Normal and 618 in MouseCoords.
		/// </summary>
		public Rect LocalRectToGlobal(Rect r, RectCoordsInput inputCoords = RectCoordsInput.Normal, RectCoordsOutput outputCoords = RectCoordsOutput.Normal)
		{
			MatchPositionWithParent();
			return LocalRectToGlobalInternal(r, inputCoords, outputCoords);
		}

		private Rect LocalRectToGlobalInternal(Rect r, RectCoordsInput inputCoords = RectCoordsInput.Normal, RectCoordsOutput outputCoords = RectCoordsOutput.Normal)
		{
			float flipY = inputCoords == RectCoordsInput.Normal ? 1 : -1;
			var topLeft = LocalToGlobalInternal(new VectorD(r.xMin, (r.yMin * flipY)));
			var topRight = LocalToGlobalInternal(new VectorD(r.xMax, (r.yMin * flipY)));
			var bottomLeft = LocalToGlobalInternal(new VectorD(r.xMin, (r.yMax * flipY)));
			var bottomRight = LocalToGlobalInternal(new VectorD(r.xMax, (r.yMax * flipY)));
			var tl = new VectorD(Math.Min(topLeft.x, Math.Min(topRight.x, Math.Min(bottomLeft.x, bottomRight.x))), Math.Min(topLeft.y, Math.Min(topRight.y, Math.Min(bottomLeft.y, bottomRight.y))));
			var br = new VectorD(Math.Max(topLeft.x, Math.Max(topRight.x, Math.Max(bottomLeft.x, bottomRight.x))), Math.Max(topLeft.y, Math.Max(topRight.y, Math.Max(bottomLeft.y, bottomRight.y))));
			float screenRectX = (float)tl.x;
			float screenRectY = (float)(outputCoords == RectCoordsOutput.Normal ? tl.y : EngineSettings.ScreenHeight - br.y);
			float screenRectWidth = (float)(br.x - tl.x);
			float screenRectHeight = (float)(br.y - tl.y);
			return new Rect(screenRectX, screenRectY, screenRectWidth, screenRectHeight);
		}

		#endregion

		#region Animation Properties

		protected bool playing = false;
		protected SimpleSprite sprite = null;
		private AnimationSets.AnimationAvatar animationAvatar;
		protected SkeletalAnimationController skelAnim = null;
		/// <summary>
		/// cvj is the current frame index within the sequence.
		/// </summary>
		protected int cvj = 1; //current video frame
		protected int sequenceFrames = 1;
		protected string sequenceName = null;
		protected int sequence = 0;
		private PlayMode playMode;
		protected float framerate = 30f;
		protected float frameTime = 1.0f / 30.0f;
		/// <summary>
		/// Requested index kept before clamping, so GraphicDefChanged can apply it again once a
		/// graphic with more sequences loads.
		/// </summary>
		protected int lastAttemptedSequence = 0;
		/// <summary>
		/// The latest named-sequence request waiting for an avatar animation to load;
		/// FixAvatarAnimation completes a load only if its request is still this exact object.
		/// </summary>
		private UnloadedAvatarAnimationRequest lastAvatarRequest = null;
		public Action<string, bool> OnNewAnimationLoaded = null;
		private class UnloadedAvatarAnimationRequest
		{
			public string Name;
			public int Frame;
			public bool Playing = false;
		}
		private string lastAttemptedSequenceName = null;

		protected bool animPaused = false;

		protected float timeToUse = 0;
		private bool stopAtEnd = false;
		public bool StopAtEndExpected = false;
		public Action<Drawable> AnimationCompleted; // called when StopAtEnd is true and the sequence reaches its end

		// dictionary list of functions per frame on a specific sequence
		public Dictionary<int, Dictionary<int, Action<Drawable>>> FrameEvents;
		public void ClearFrameEvents()
		{
			FrameEvents = null;
		}
		/// <summary>
		/// With add, the action is combined with any delegate already on that frame; without it, it
		/// replaces that delegate.
		/// </summary>
		public void SetFrameEvent(int seq, int frame, Action<Drawable> action, bool add = false)
		{
			if (FrameEvents == null)
				FrameEvents = new Dictionary<int, Dictionary<int, Action<Drawable>>>();
			if (!FrameEvents.ContainsKey(seq))
				FrameEvents.Add(seq, new Dictionary<int, Action<Drawable>>());
			if (!FrameEvents[seq].ContainsKey(frame))
				FrameEvents[seq].Add(frame, action);
			else if (add)
				FrameEvents[seq][frame] += action;
			else
				FrameEvents[seq][frame] = action;
		}

		/// <summary>
		/// Removing the last action leaves the key holding a null delegate, which UpdateAnimation
		/// skips.
		/// </summary>
		public void RemoveFrameEvent(int seq, int frame, Action<Drawable> action)
		{
			if (FrameEvents != null && FrameEvents.ContainsKey(seq) && FrameEvents[seq].ContainsKey(frame))
				FrameEvents[seq][frame] -= action;
		}

		/// <summary>
		/// Callbacks gathered during UpdateAnimation and run later by DoQueuedFrameEvents, so
		/// handlers never run in the middle of the tree walk.
		/// </summary>
		private static List<Action> QueuedFrameEvents = new List<Action>();
		#endregion

		#region Z Order Values to Achieve Correct Sorting

		/// <summary>
		/// Count of global order numbers this subtree consumes. It grows in SortUpdate and drops
		/// back to 0 only through the timer in DrawableUpdateInternal.
		/// </summary>
		protected int globalOrderRangeReserved = 0; public int GlobalOrderRangeReserved { get { return globalOrderRangeReserved; } }
		public static float ZRange = 100.0f;
		/// <summary>
		/// Root starts sorting at this value; GetLocalZValue maps order differences through
		/// MaxOrderRange onto ZRange.
		/// </summary>
		public readonly static int MaxOrderRange = 131072;
		private bool hasExtraGlobalSortRange = false;
		private float timeWithExtraGlobalSortRange = 0f;
		protected int globalOrder = 0;
		private bool skelAnimNeedsGlobalOrderUpdate = false;
		protected bool anyChildNeedsGlobalOrderUpdate = false;
		protected int currentGlobalOrder = 0;

		private bool needsGlobalOrderUpdate = true;

		public void SetGlobalOrder(int globalOrder)
		{
			this.globalOrder = globalOrder;
		}

		/// <summary>
		/// Flags this node and marks the ancestor chain through AnyChildNeedsGlobalOrderUpdate,
		/// which stops climbing at the first ancestor already flagged.
		/// </summary>
		public void SetNeedsGlobalOrderUpdate()
		{
			needsGlobalOrderUpdate = true;
			if(HasParent)
				parent.AnyChildNeedsGlobalOrderUpdate = true;
		}

		private void SkelAnimNumPiecesChanged()
		{
			skelAnimNeedsGlobalOrderUpdate = true;
			SetNeedsGlobalOrderUpdate();
		}
		/// <summary>
		/// Unlike SkelAnimNumPiecesChanged, this does not set needsGlobalOrderUpdate on this node,
		/// so only the skeletal pieces are renumbered and the children keep their numbers.
		/// </summary>
		private void SkelAnimSortNeeded()
		{
			skelAnimNeedsGlobalOrderUpdate = true;

			if(HasParent)
				parent.AnyChildNeedsGlobalOrderUpdate = true;
		}

		public bool AnyChildNeedsGlobalOrderUpdate
		{
			get { return anyChildNeedsGlobalOrderUpdate; }
			set
			{
				if(anyChildNeedsGlobalOrderUpdate != value)
				{
					anyChildNeedsGlobalOrderUpdate = value;
					if(anyChildNeedsGlobalOrderUpdate)
					{
						if(HasParent)
							parent.AnyChildNeedsGlobalOrderUpdate = true;
					}
				}
			}
		}

		/// <summary>
		/// Returns true if the origin range reserved of this item has been changed (means we need to respace items around).
		/// </summary>
		public bool SortUpdate(int globalOrderStart)
		{
			// Delayed containers rebuild here: the live tree is swapped with the spare, and the
			// old tree's nodes are re-inserted through InsertDelayedZ, which applies each child's
			// staged Z and AdditionalSort.
			if(delayedZUpdateContainer && children.Count > 0)
			{
				delayedZTree.Clear(false);
				var temp = delayedZTree;
				delayedZTree = children;
				children = temp;
				delayedZTree.Active = false;
				children.Active = true; // just in case
				var root = delayedZTree.Root;
				delayedZTree.Clear(false);
				InsertDelayedZ(root);
			}

			bool originChanged = false;

			currentGlobalOrder = globalOrderStart;

			SetGlobalOrder(currentGlobalOrder);
			if(sprite.IsRendererEnabled || AdditionalMouseRect != null)
				currentGlobalOrder--;

			// skel anim and children have the same sorting order
			if(HasSkelAnim)
			{
				if(skelAnimNeedsGlobalOrderUpdate || needsGlobalOrderUpdate)
					skelAnim.AssignGlobalOrderValues(currentGlobalOrder);
				currentGlobalOrder -= skelAnim.RequiredGlobalOrderRange;
			}

			// With no flags set, the children keep their previous numbers and this pass does not
			// count their ranges.
			if(anyChildNeedsGlobalOrderUpdate || needsGlobalOrderUpdate)
			{
				// loop children
				LoopChildrenForGlobalOrderAssignment();
				
				if(currentGlobalOrder < globalOrderStart - globalOrderRangeReserved)
				{
					// current global order is more than we reserved
					int diff = (globalOrderStart) - currentGlobalOrder;
					if(globalOrderRangeReserved < 20)
						globalOrderRangeReserved += diff + 2;
					else if(globalOrderRangeReserved < 100)
						globalOrderRangeReserved += 10 * (int)Math.Ceiling(diff / 10.0);
					else if(globalOrderRangeReserved < 500)
						globalOrderRangeReserved += 50 * (int)Math.Ceiling(diff / 50.0);
					else
						globalOrderRangeReserved += 100 * (int)Math.Ceiling(diff / 100.0);
					
					originChanged = true;
				}
				else
				{
					// Turning the extra-range flag on restarts its timer; DrawableUpdateInternal
					// drops the reservation to 0 after 5 seconds when above 100, or 20 seconds
					// otherwise.
					bool extraOrderRangeDesired = globalOrderRangeReserved > 10 && (currentGlobalOrder - globalOrderStart) < globalOrderStart - globalOrderRangeReserved * 0.6f;
					if(extraOrderRangeDesired != hasExtraGlobalSortRange)
					{
						hasExtraGlobalSortRange = extraOrderRangeDesired;
						if(hasExtraGlobalSortRange)
							timeWithExtraGlobalSortRange = 0;
					}
				}
			}

			needsGlobalOrderUpdate = false;
			skelAnimNeedsGlobalOrderUpdate = false;
			anyChildNeedsGlobalOrderUpdate = false;
			
			return originChanged;
		}

		// you can override this for custom super-speedy sorting if you want
		// but also see UpdateChildZAssignmentAndCurrentOrder below to increment the child order
		protected virtual void LoopChildrenForGlobalOrderAssignment()
		{
			for(var node = children.GetMinimumElement(); node != null; node = node.GetNext())
			{
				UpdateChildZAssignmentAndCurrentOrder(node.Value);
			}
		}

		protected void UpdateChildZAssignmentAndCurrentOrder(Drawable child)
		{
			UpdateChildZAssignment(child);
			currentGlobalOrder -= child.GlobalOrderRangeReserved;
		}

		/// <summary>
		/// A parent needing an update forces the child to renumber; a child whose reserved range
		/// changed sets this node's flag, which also forces the children after it.
		/// </summary>
		protected void UpdateChildZAssignment(Drawable child)
		{
			if(needsGlobalOrderUpdate)
				child.needsGlobalOrderUpdate = true;
			if(child.SortUpdate(currentGlobalOrder))
				needsGlobalOrderUpdate = true;
		}

		#endregion

		#region User Data

		private static List<LiveEffect> globalLiveEffectList = new List<LiveEffect>();
		private static LiveEffect grabBakedTextureEffect = new LiveEffect();

		public BakeHandler bakeHandler;

		/// <summary>
		/// Depth relative to the parent: parent at 131072 and child at 131071 gives -1/131072 ×
		/// 100, about -0.00076. The root has no parent and uses its full order, 131072, which maps
		/// to 100.
		/// </summary>
		public float GetLocalZValue()
		{
			long z = globalOrder;
			if(HasParent)
				z = globalOrder - parent.globalOrder;
			return (float)z / (float)MaxOrderRange * ZRange;
		}

		#endregion

		#region Update Code
		
		public static ulong FrameCounter = 0;
		private static bool InUpdateLoop = false;

		/// <summary>
		/// Sorting runs before updating so transforms use this frame's depths. When paused, neither
		/// runs but LiveEffectHandler still gets PostUpdate, and FrameCounter only counts unpaused
		/// frames with a root. InUpdateLoop blocks BakeLiveEffects meanwhile.
		/// </summary>
		public static void DoDrawableUpdate(float timeElapsed, bool paused)
		{
			InUpdateLoop = true;
			globalLiveEffectList.Clear();
			if(Root != null && !paused)
			{
				Root.SortUpdate(MaxOrderRange);
				Root.DrawableUpdateInternal(timeElapsed);
			}	
			LiveEffectHandler.Instance.PostUpdate(timeElapsed);
			if(Root != null && !paused)
				FrameCounter++;
			InUpdateLoop = false;
		}

		/// <summary>
		/// Count is re-read each pass, so events queued by a running callback also run in this
		/// call; the list is cleared only at the end.
		/// </summary>
		public static void DoQueuedFrameEvents()
		{
			for (int i = 0; i < QueuedFrameEvents.Count; i++)
				QueuedFrameEvents[i]();
			QueuedFrameEvents.Clear();
		}

		/// <summary>
		/// A zero-time update: no frame advances, but transforms, colours, masks and live effects
		/// are pushed through the subtree.
		/// </summary>
		public void UpdateTransformsForCache()
		{
			DrawableUpdateInternal(0f);
		}

		/// <summary>
		/// Post-order walk: children update first and add their effects to globalLiveEffectList.
		/// Those whose target's nearest effect ancestor is this node are marked as inner layers for
		/// this node's own effects, which run last. The next node is taken before each child
		/// updates, so the walk does not need the child's node afterwards.
		/// </summary>
		public void DrawableUpdateInternal(float timeElapsed)
		{
			if(hasExtraGlobalSortRange)
			{
				timeWithExtraGlobalSortRange += timeElapsed;
				if((timeWithExtraGlobalSortRange > 5 && globalOrderRangeReserved > 100) || (timeWithExtraGlobalSortRange > 20 && globalOrderRangeReserved <= 100))
				{
					hasExtraGlobalSortRange = false;
					globalOrderRangeReserved = 0;
					SetNeedsGlobalOrderUpdate();
				}
			}

			if(liveEffectSet != null)
				liveEffectSet.UpdateActive();

			UpdateAnimation(timeElapsed);

			Drawable parentLiveEffect = parentWithLiveEffects;
			if(liveEffectSet != null && liveEffectSet.Count > 0)
				parentLiveEffect = this;

			int liveEffectStartSize = globalLiveEffectList.Count;
			// recursively update live effects for children first

			var node = children.GetMinimumElement();
			while(node != null)
			{
				var d = node.Value;
				node = node.GetNext();
				d.DrawableUpdateInternal(timeElapsed);
				d.parentWithLiveEffects = parentLiveEffect;
			}

			// Only entries added by this subtree, from liveEffectStartSize on, are considered.
			for(int i = liveEffectStartSize; i < globalLiveEffectList.Count; i++)
			{
				if(globalLiveEffectList[i].Target.parentWithLiveEffects == this)
					globalLiveEffectList[i].SetAsInnerLayer();
				else
					globalLiveEffectList[i].ClearInnerLayer();
			}

			// now we're popping back up the recursion
			// apply our own live effect infront of our children
			if(liveEffectSet != null && !sprite.HasTempFrame)
				liveEffectSet.Update(liveEffectStartSize, timeElapsed);
			// clear remaining child inner effects
			for(int i = Math.Max(liveEffectStartSize, globalLiveEffectList.Count - 2); i < globalLiveEffectList.Count; i++)
				globalLiveEffectList[i].ClearInnerLayer();

			// make sure any newly generated children will be sorted...
			if(delayedZUpdateContainer)
				SetNeedsGlobalOrderUpdate();
		}

		/// <summary>
		/// Renders this subtree with its live effects into a texture and shows it as the sprite's
		/// temporary frame. Masking is lifted for the bake and restored afterwards; permanent also
		/// removes all children and strips the effects. Pooled textures go back to the live effect
		/// pool when the frame is dropped, and others are destroyed.
		/// </summary>
		public void BakeLiveEffects(bool permanent = false, bool? clipToScreen = false)
		{
			// not safe!
			if(InUpdateLoop)
				return;

			bool wasMasked = IsMasked;
			Masked backupMask = null;
			if(wasMasked)
			{
				backupMask = new Masked(this);
				backupMask.Value = maskedProperty.Value;
				ClearMasked();
				MatchMask();
			}
			
			BakeInfo bakeInfo = GetBakedTextureInternal(clipToScreen, permanent);
			stop();

			if(permanent)
				RemoveAllChildren();

			Action<Texture> destroyMethod = DestroyTexture;
			if(bakeInfo.OutputTexture.Source == LiveEffectTexSource.Pooled)
				destroyMethod = ReturnToLiveEffectPool;
			// Scene graphics are cleared so only the baked image remains on this sprite.
			if(graphicDef != null && graphicDef.Type == GraphicDef.ExportType.Scene)
				ClearSprite();

			if(wasMasked)
			{
				maskedProperty.Value = backupMask.Value;
				maskedProperty.PropertyChanged = true;
				MatchMask();
			}
			
			sprite.SetTemporaryFrame(
				bakeInfo.ScreenRect,
				sprite.transform.worldToLocalMatrix,
				bakeInfo.OutputTexture.Texture,
				new Rect(0, 0, 1, 1),
				destroyMethod
			);
		}
		private void ReturnToLiveEffectPool(Texture texture)
		{
			if(texture is RenderTexture)
				LiveEffectHandler.Instance.ReturnTexture((RenderTexture)texture);
			else
				DestroyTexture(texture);
		}
		private void DestroyTexture(Texture texture)
		{
			UnityEngine.Object.Destroy(texture);
		}
		
		public struct BakeInfo
		{
			public LiveEffectTexture OutputTexture;
			public Rect ScreenRect;
			public Rect RealUVs;
		}
		public BakeInfo GetBakedTexture()
		{
			return GetBakedTextureInternal(false, false);
		}

		/// <summary>
		/// A detached drawable is baked by adding its top ancestor under root for the duration,
		/// then removing it again. If there are no effects, the shared grabBakedTextureEffect is
		/// added so a texture is produced; adding it moves it off any previous target. Order,
		/// layers and sprite state are refreshed first, and parentWithLiveEffects is cleared so
		/// this node bakes as the top.
		/// </summary>
		private BakeInfo GetBakedTextureInternal(bool? clipToScreen, bool permanent)
		{
			sprite.RemoveTemporaryFrame();
			bool inRoot = attachedToRoot;
			Drawable global = null;
			if(!attachedToRoot)
			{
				global = this;
				while(global.HasParent)
					global = global.parent;
				root.addChild(global);
			}

			if(liveEffectSet == null || liveEffectSet.Count == 0)
				AddLiveEffect(grabBakedTextureEffect);
			SortUpdate(globalOrder);
			liveEffectSet.UpdateActiveForBakeRecursive();
			MatchToSpriteRecursive();
			parentWithLiveEffects = null;

			globalLiveEffectList.Clear();
			BakeInfo bakeInfo = BakeLiveEffectsInternal(true, clipToScreen, permanent);
			
			RemoveLiveEffect(grabBakedTextureEffect);

			if(!inRoot)
				global.RemoveFromParent();
			SetNeedsGlobalOrderUpdate();
			
			return bakeInfo;
		}
		/// <summary>
		/// Same post-order as DrawableUpdateInternal. The returned info comes from this node's set
		/// when it has effects, otherwise from the last child walked; asRoot is true only for the
		/// top call.
		/// </summary>
		private BakeInfo BakeLiveEffectsInternal(bool asRoot, bool? clipToScreen, bool permanent)
		{
			BakeInfo bakeInfo = new BakeInfo();
			bakeInfo.OutputTexture = null;

			Drawable parentLiveEffect = parentWithLiveEffects;
			if(liveEffectSet != null && liveEffectSet.Count > 0)
				parentLiveEffect = this;

			int liveEffectStartSize = globalLiveEffectList.Count;
			// recursively update live effects for children first
			var node = children.GetMinimumElement();
			while(node != null)
			{
				var d = node.Value;
				node = node.GetNext();
				bakeInfo = d.BakeLiveEffectsInternal(false, clipToScreen, permanent);
				d.parentWithLiveEffects = parentLiveEffect;
			}

			for(int i = liveEffectStartSize; i < globalLiveEffectList.Count; i++)
			{
				if(globalLiveEffectList[i].Target.parentWithLiveEffects == this)
					globalLiveEffectList[i].SetAsInnerLayer();
				else
					globalLiveEffectList[i].ClearInnerLayer();
			}

			// now we're popping back up the recursion
			// apply our own live effect infront of our children
			if(liveEffectSet != null && liveEffectSet.Count > 0)
				bakeInfo = liveEffectSet.Bake(liveEffectStartSize, asRoot, clipToScreen, permanent);

			return bakeInfo;
		}
		

		public void AddUIBakeHandler(bool showLog = false)
		{
			bakeHandler = new BakeHandler(this, showLog);
		}

		public void AllowUIBake(bool bakeAllowed)
		{
			if(bakeHandler != null)
				bakeHandler.AllowBake(bakeAllowed);
		}

		/// <summary>
		/// Walks up to the nearest ancestor with a bake handler and changes its count; with none,
		/// nothing changes.
		/// </summary>
		public void IncrementUnbakeableComponents()
		{
			if(bakeHandler != null)
				bakeHandler.ChangeUnbakeableChildren(1);
			else if(parent != null)
				parent.IncrementUnbakeableComponents();
		}

		public void DecrementUnbakeableComponents()
		{
			if(bakeHandler != null)
				bakeHandler.ChangeUnbakeableChildren(-1);
			else if(parent != null)
				parent.DecrementUnbakeableComponents();
		}

		/// <summary>
		/// This node skips the sort-range timer and live effects, but each child still gets a full
		/// DrawableUpdateInternal.
		/// </summary>
		public void SimpleDrawableUpdate(float timeElapsed)
		{
			UpdateAnimation(timeElapsed);

			var node = children.GetMinimumElement();
			while(node != null)
			{
				var d = node.Value;
				node = node.GetNext();
				d.DrawableUpdateInternal(timeElapsed);
			}

			if(delayedZUpdateContainer)
				SetNeedsGlobalOrderUpdate();
		}

		public void ManualAnimationUpdate()
		{
			DirtyTransform = true;
			UpdateAnimation(0);
		}

		// used in Update -> so we can handle partial update ticks as well...
		private void UpdateAnimation(float timeElapsed)
		{
			if(playing && !animPaused)
			{
				// horizontal scroll animation
				if(sequenceFrames > 1)
				{
					timeToUse += timeElapsed;
					bool enterFrameTest = timeToUse > frameTime;
					while(enterFrameTest)
					{
						timeToUse -= frameTime;

						enterFrameTest = timeToUse > frameTime;

						SetFrame(playMode == PlayMode.Forwards ? cvj + 1 : cvj - 1);

						bool preventContinue = false;

						if (FrameEvents != null && FrameEvents.ContainsKey(sequence) && FrameEvents[sequence].ContainsKey(cvj) && FrameEvents[sequence][cvj] != null)
						{
							Action<Drawable> frameEvent = FrameEvents[sequence][cvj];
							// The delegate is read when queued, so later changes to FrameEvents do
							// not affect it.
							QueuedFrameEvents.Add(() => frameEvent?.Invoke(this));
							preventContinue = true;
						}

						// At the last frame going forwards, or frame 0 going backwards, playback
						// stops and the leftover time is cut to less than one frame;
						// AnimationCompleted is queued rather than called.
						if (StopAtEnd)
						{
							if ((playMode == PlayMode.Forwards && cvj == TotalFrames - 1) || (playMode == PlayMode.Backwards && cvj == 0))
							{
								stop();
								timeToUse -= (float)Math.Floor(timeToUse / frameTime) * frameTime;
								if(AnimationCompleted != null)
								{
									QueuedFrameEvents.Add(() => AnimationCompleted(this));
									preventContinue = true;
								}
							}
						}

						if (preventContinue)
							break;
					}
				}

                // The skeleton gets the full elapsed time even if the frame loop broke early.
                if (HasSkelAnim && skelAnim.UsingAnimation)
                    skelAnim.UpdateAnimatedPieces(timeElapsed);
            }

			// Runs even when not playing, so property changes still reach the sprite.
			MatchToSprite();
		}

		/// <summary>
		/// Each child's staged values become live, its spare node becomes its active node and is
		/// inserted, and the old node is reset as the new spare.
		/// </summary>
		private void InsertDelayedZ(AVLNode<Drawable> root)
		{
			Drawable d = root.Value;
			d.z = d.updateZ;
			d.additionalSort = d.updateAdditionalSort;
			d.avlNode = d.delayedZNode;
			d.delayedZNode = root;
			d.delayedZNode.ResetTree();
			children.Insert(d.avlNode);
			if(root.Left != null)
				InsertDelayedZ(root.Left);
			if(root.Right != null)
				InsertDelayedZ(root.Right);
		}

		#region Live Effect Properties

		//use this in your drawables to auto match everything from the SimpleSprite owned
		public void MatchToSprite(bool inSkelAnim = false)
		{
			MatchPositionWithDepth(inSkelAnim);
			MatchFrame();
			MatchColor();
			MatchMask();
		}

		public void MatchToSpriteRecursive()
		{
			MatchToSprite();
			for(var node = children.GetMinimumElement(); node != null; node = node.GetNext())
			{
				var c = node.Value;
				c.MatchToSpriteRecursive();
			}
		}

		public bool ParentHasLiveEffects { get { return parentWithLiveEffects != null; } }

		public int LiveEffectCachedLayer { get { return liveEffectSet == null ? 0 : liveEffectSet.CachedLayer; } }

		public IEnumerable<LiveEffect> AllLiveEffects
		{
			get
			{
				if(liveEffectSet == null)
					return Enumerable.Empty<LiveEffect>();
				return liveEffectSet.LiveEffects;
			}
		}
		public void AddLiveEffect(LiveEffect effect, int index)
		{
			if(liveEffectSet == null)
				liveEffectSet = new LiveEffectSet(this);
			liveEffectSet.AddLiveEffect(effect, index);
		}

		public void AddLiveEffect(LiveEffect effect)
		{
			if(liveEffectSet == null)
				liveEffectSet = new LiveEffectSet(this);
			liveEffectSet.AddLiveEffect(effect);
		}

		public void RemoveLiveEffect(LiveEffect effect)
		{
			if(liveEffectSet != null)
				liveEffectSet.RemoveLiveEffect(effect);
		}

		public int NumLiveEffects { get { return liveEffectSet == null ? 0 : liveEffectSet.Count; } }

		public ulong LastLiveEffectUpdateFrame { get { return (ulong)(liveEffectSet == null ? 0 : liveEffectSet.LastUpdateFrame); } }

		/// <summary>
		/// Holds the ordered effects for one owner. Active means registered with LiveEffectHandler
		/// with the owner's layer swapped for a handler LayerSet; Deactivate undoes both.
		/// </summary>
		public class LiveEffectSet
		{
			private Drawable owner;
			private List<LiveEffect> liveEffects = new List<LiveEffect>();
			public IEnumerable<LiveEffect> LiveEffects { get { return liveEffects; } }
			public int Count { get { return liveEffects.Count; } }
			public Drawable Owner { get { return owner; } }
			public bool Active { get; private set; }
			public ulong LastUpdateFrame { get { return lastUpdateFrame; } }
			private ulong lastUpdateFrame = 0;
			private bool hasCachedProperties;
			private LiveEffects.LayerSet layerSet;
			private int? cachedLayer = null;

			public LiveEffectSet(Drawable owner)
			{
				Active = false;
				this.owner = owner;
			}
			
			public void AddLiveEffect(LiveEffect effect)
			{
				AddLiveEffect(effect, liveEffects.Count);
			}

			/// <summary>
			/// Duplicates are ignored; an effect attached elsewhere is detached from that drawable
			/// first, and any baked frame on the owner is dropped.
			/// </summary>
			public void AddLiveEffect(LiveEffect effect, int index)
			{
				if(!liveEffects.Contains(effect))
				{
					owner.sprite.RemoveTemporaryFrame();
					if(effect.Target != null)
						effect.Target.RemoveLiveEffect(effect);
					effect.SetTarget(owner);
					liveEffects.Insert(index, effect);
				}
			}

			/// <summary>
			/// Removing the last effect deactivates the set, which restores the owner's layer.
			/// </summary>
			public void RemoveLiveEffect(LiveEffect effect)
			{
				if(liveEffects.Contains(effect))
				{
					owner.sprite.RemoveTemporaryFrame();
					liveEffects.Remove(effect);
					effect.Stop();
					effect.ClearTarget();
					if(liveEffects.Count == 0)
						Deactivate();
				}
			}

			public int CachedLayer { get { return layerSet == null ? 0 : layerSet.Layer; } }

			/// <summary>
			/// Saves the owner's manually set layer, or null if it was not set, and gives the owner
			/// the handler's layer. It pairs with RestoreCachedProperties; a call out of turn logs
			/// an error and changes nothing.
			/// </summary>
			public void CacheOwnerProperties(string debug)
			{
				if(hasCachedProperties)
					Debug.LogError("TRYING TO DOUBLE CACHE OWNER PROPERTIES");
				else
				{
					hasCachedProperties = true;
					cachedLayer = owner.layerProperty.ManuallySet ? (int?)owner.layerProperty.Value : null;
					layerSet = LiveEffectHandler.Instance.GetNewLayerSet(this, debug);
					owner.Layer = layerSet.Layer;
				}
			}

			public void RestoreCachedProperties()
			{
				if(!hasCachedProperties)
					Debug.LogError("TRYING TO RESTORE NON-EXISTANT CACHED OWNER PROPERTIES");
				else
				{
					hasCachedProperties = false;
					if(cachedLayer != null)
						owner.Layer = (int)cachedLayer;
					else
						owner.layerProperty.Clear();
					if(layerSet != null)
						LiveEffectHandler.Instance.ReturnLayerSet(layerSet);
					layerSet = null;
				}
			}

			/// <summary>
			/// Inactive sets cache their layer for the bake and Bake restores it. Recursion only
			/// passes through direct children that have a set, so deeper ones beneath a child
			/// without a set are skipped.
			/// </summary>
			public void UpdateActiveForBakeRecursive()
			{
				if(!Active)
					CacheOwnerProperties("UpdateActiveForBakeRecursive()");
				for(var node = owner.children.GetMinimumElement(); node != null; node = node.GetNext())
				{
					if(node.Value.liveEffectSet != null)
						node.Value.liveEffectSet.UpdateActiveForBakeRecursive();
				}
			}

			/// <summary>
			/// Effect i gets first/last flags; before effect 1 the subtree's effects stop being
			/// inner layers, and before each later one, effect i-2 is cleared, so each effect sees
			/// only its predecessor. The texture of the last effect is returned. It is only reached
			/// when the set has effects, so the last effect exists.
			/// </summary>
			public BakeInfo Bake(int globalLiveEffectRangeStart, bool isBakeRoot, bool? clipToScreen, bool permanent)
			{
				int globalLiveEffectEndRange = globalLiveEffectList.Count;
				LiveEffectTexture texture = null;
				for(int i = 0; i < liveEffects.Count; i++)
				{
					if(i == 1)
					{
						for(int j = globalLiveEffectRangeStart; j < globalLiveEffectEndRange; j++)
							globalLiveEffectList[j].ClearInnerLayer();
					}
					else if(i > 1)
						liveEffects[i - 2].ClearInnerLayer();

					texture = liveEffects[i].UpdateAsBake(i == 0, i == liveEffects.Count - 1, isBakeRoot, clipToScreen);
					globalLiveEffectList.Add(liveEffects[i]);
				}
				LiveEffect lastEffect = liveEffects[liveEffects.Count - 1];

				if(!Active)
					RestoreCachedProperties();

				if(permanent)
				{
					foreach(var e in liveEffects)
					{
						e.Stop();
						e.ClearTarget();
					}
					liveEffects.Clear();
					Deactivate();
				}

				Rect screenRect = lastEffect.UnitySpaceCameraRect;
				Rect r = owner.ScreenBounds;
				r = new Rect(r.xMin, EngineSettings.ScreenHeight - r.yMax, r.width, r.height);

				// RealUVs place the owner's y-up screen bounds inside the last effect's camera
				// rect: a camera rect (0, 0, 200, 100) and owner rect (50, 25, 100, 50) give
				// (0.25, 0.25, 0.5, 0.5).
				BakeInfo bakeInfo = new BakeInfo()
				{
					OutputTexture = texture,
					ScreenRect = screenRect,
					RealUVs = new Rect((r.xMin - screenRect.xMin) / screenRect.width, (r.yMin - screenRect.yMin) / screenRect.height, r.width / screenRect.width, r.height / screenRect.height),
				};
				return bakeInfo;
			}

			public void UpdateActive()
			{
				if(!Active && liveEffects.Count > 0)
				{
					Active = true;
					CacheOwnerProperties("UpdateActive()");
					LiveEffectHandler.Instance.AddLiveEffectSet(this);
				}
			}

			/// <summary>
			/// Uses the same inner-layer chaining as Bake and stamps the frame, which
			/// CheckShouldBecomeInactive compares against FrameCounter.
			/// </summary>
			public void Update(int globalLiveEffectRangeStart, float timeElapsed)
			{
				int globalLiveEffectEndRange = globalLiveEffectList.Count;
				for(int i = 0; i < liveEffects.Count; i++)
				{
					if(i == 1)
					{
						for(int j = globalLiveEffectRangeStart; j < globalLiveEffectEndRange; j++)
							globalLiveEffectList[j].ClearInnerLayer();
					}
					else if(i > 1)
						liveEffects[i - 2].ClearInnerLayer();
					var li = liveEffects[i];
					li.Update(timeElapsed, i == 0, i == liveEffects.Count - 1);
					globalLiveEffectList.Add(li);
				}
				lastUpdateFrame = Drawable.FrameCounter;
			}

			public void SetReplacementObjectStates()
			{
				if(owner.HasTempFrame)
					return;
				foreach(LiveEffect li in liveEffects)
					li.UpdateReplacementActiveState();
			}

			/// <summary>
			/// True for an active set skipped this frame, for example one whose owner was not
			/// reached by the update, unless the owner is showing a baked frame.
			/// </summary>
			public bool CheckShouldBecomeInactive()
			{
				return Active && lastUpdateFrame != FrameCounter && !owner.sprite.HasTempFrame;
			}

			public void Deactivate()
			{
				if(Active)
				{
					Active = false;
					foreach(LiveEffect li in liveEffects)
						li.Stop();
					LiveEffectHandler.Instance.RemoveLiveEffectSet(this);
					RestoreCachedProperties();
				}
			}

			/// <summary>
			/// TempDisable and TempEnable bracket a baked frame on the owner, releasing and then
			/// re-taking the handler layer.
			/// </summary>
			public void TempDisable()
			{
				RestoreCachedProperties();
				for(int i = 0; i < liveEffects.Count; i++)
					liveEffects[i].Disable();
			}

			public void TempEnable()
			{
				CacheOwnerProperties("TempEnable");
				for(int i = 0; i < liveEffects.Count; i++)
					liveEffects[i].Enable();
			}
		}

		/// <summary>
		/// Pushes mask state to the sprite only when either property changed, and notifies mask
		/// listeners when this node is a mask.
		/// </summary>
		public void MatchMask()
		{
			if(maskProperty.PropertyChanged || maskedProperty.PropertyChanged)
			{
				sprite.UpdateMasking(maskProperty.RealValue.First, maskProperty.RealValue.Second, maskedProperty.RealValue);
				maskProperty.PropertyChanged = false;
				maskedProperty.PropertyChanged = false;
				if(maskProperty.RealValue.First && maskProperty.OnIsMaskChanged != null)
					maskProperty.CallMaskChanged();
			}
		}

		#endregion

		#endregion

		#region Drawable AVL Tree

		/// <summary>
		/// Child order for one container. It reads the container's current mode, which is why
		/// ContainerSortMode rebuilds the tree.
		/// </summary>
		private class DrawableAVLTree : AVLNode<Drawable>.AVLTree
		{
			private Drawable root;
			public DrawableAVLTree(Drawable root)
			{
				this.root = root;
			}

			/// <summary>
			/// Equal Z and AdditionalSort compare as 0; the constructor seeds additionalSort with a
			/// random value, so ties between default children are unlikely.
			/// </summary>
			public override int Compare(Drawable a, Drawable b)
			{
				// this1 >= this2: 1
				// this1 < this2: -1
				if (root.containerSortMode == SortMode.Index)
					return a.childIndex - b.childIndex;

				if(a.Z > b.Z)
					return 1;
				if(a.Z < b.Z)
					return -1;

				if(a.additionalSort > b.additionalSort)
					return 1;
				if(a.additionalSort < b.additionalSort)
					return -1;

				return 0;
			}
		}

		#endregion

		/// <summary>
		/// The new GameObject starts active while objectActive is true, so UpdateGameObjectActive
		/// here deactivates it and fires Deactivated until the node is attached.
		/// </summary>
		public void CreateSprite()
		{
			GameObject g = new GameObject("SimpleSprite");
			sprite = g.AddComponent<SimpleSprite>();
			sprite.OnTemporaryFrameChanged += TemporaryFrameChanged;
			sprite.GameObj = g;
			UpdateGameObjectActive();
		}

		/// <summary>
		/// Keeps DrawableCountsByName in step with renames.
		/// </summary>
		public void SetGameObjectName(string name)
		{
			if(sprite.gameObject.name != name)
			{
				if(DrawableCountsByName.ContainsKey(sprite.gameObject.name))
					DrawableCountsByName[sprite.gameObject.name]--;
				sprite.gameObject.name = name;
				if(!DrawableCountsByName.ContainsKey(name))
					DrawableCountsByName[name] = 0;
				DrawableCountsByName[name]++;
			}
		}

		public string GetGameObjectName()
		{
			return sprite.gameObject.name;
		}

		/// <summary>
		/// Active means attached under Root and Visible; Activated or Deactivated fires only on a
		/// change.
		/// </summary>
		public void UpdateGameObjectActive()
		{
			bool newActive = attachedToRoot && visible;
			if(newActive != objectActive)
			{
				objectActive = newActive;
				sprite.GameObj.SetActive(objectActive);
				if(newActive)
					Events.FireActivated();
				else
					Events.FireDeactivated();
			}
		}

		/// <summary>
		/// While a baked frame is shown, the children are detached so their GameObjects switch off,
		/// and the effects are suspended.
		/// </summary>
		private void TemporaryFrameChanged(bool hasTempFrame)
		{
			for(var node = children.GetMinimumElement(); node != null; node = node.GetNext())
			{
				var d = node.Value;
				d.SetAttachedToRoot(!hasTempFrame);
			}
			if(liveEffectSet != null && liveEffectSet.Count > 0)
			{
				if(hasTempFrame)
					liveEffectSet.TempDisable();
				else
					liveEffectSet.TempEnable();
			}
		}

		public bool HasTempFrame { get { return sprite.HasTempFrame; } }

		public void RemoveBakedFrame()
		{
			if(sprite.HasTempFrame)
				sprite.RemoveTemporaryFrame();
		}

		/// <summary>
		/// Properties are created before the sprite because later calls read them; the random
		/// AdditionalSort spreads siblings with equal Z.
		/// </summary>
		public Drawable()
		{
			alphaProperty = new Alpha(this);
			tintProperty = new Tint(this);
			maskedProperty = new Masked(this);
			maskProperty = new Mask(this);
			additiveProperty = new Additive(this);
			greyscaleProperty = new Greyscale(this);
			layerProperty = new UnityLayer(this);
			CreateSprite();

			// sets the name of the base object
			SetGameObjectName(GetType().Name);
			avlNode = new AVLNode<Drawable>(this);
			children = new DrawableAVLTree(this);
			additionalSort = (float)Utils.RandomDouble();
		}

		public Drawable(GraphicDef graphicDef)
			: this()
		{
			SetGraphicDef(graphicDef);
		}

		public Drawable(int graphicId)
			: this(GraphicFactory.Instance.GetGraphicDefByID(graphicId)) {}

		public Drawable(string graphicName)
			: this(GraphicFactory.Instance.GetGraphicDefByName(graphicName)) {}

		#region Animation

		public bool isPlaying()
		{
			return playing;
		}

		/// <summary>
		/// A pending avatar load is told the new playing state so it resumes consistently when it
		/// finishes.
		/// </summary>
		public void play(PlayMode playMode = PlayMode.Forwards)
		{
			this.playMode = playMode;
			playing = true;
			if(lastAvatarRequest != null)
				lastAvatarRequest.Playing = true;
		}

		public void stop()
		{
			playing = false;
			if(lastAvatarRequest != null)
				lastAvatarRequest.Playing = false;
		}

		public void gotoAndPlay(int frame = 0, PlayMode playMode = PlayMode.Forwards)
		{
			SetFrame(frame);
			play(playMode);
		}

		public void gotoAndStop(int frame)
		{
			SetFrame(frame);
			stop();
		}

		public bool HasSkelAnim { get { return skelAnim != null && skelAnim.Active; } }

		public int CurrentFrame
		{
			get { return cvj; }
		}

		public int TotalFrames
		{
			get { return sequenceFrames; }
		}

		public int GetSequence()
		{
			return sequence;
		}

		public enum SetNamedSequenceResult
		{
			Success,
			Loading,
			Failed,
			NoSkelAnim,
		}

		public string GetSequenceName() { return sequenceName; }

		/// <summary>
		/// Negative indexes clamp to 0 and a repeat is ignored unless forced. The request is
		/// recorded before clamping to NumSequences: asking for 5 while only 1 exists plays 0, and
		/// when the graphic loads GraphicDefChanged applies 5. Negative frames count from the end:
		/// -1 with 10 frames becomes 9.
		/// </summary>
		public void SetSequence(int s, int frame = 0, bool force = false)
		{
			s = Math.Max(0, s);
			if(!sprite)
				return;

			if(s != lastAttemptedSequence || force)
			{
				lastAvatarRequest = null;
				lastAttemptedSequence = s;
				lastAttemptedSequenceName = null;
				s = Math.Min(NumSequences() - 1, s);

				sequence = s;
				sequenceName = null;
				if(HasSkelAnim)
					skelAnim.InitSequence(s, frame);
				sequenceFrames = GetSequenceLength(s);

				if(frame < 0)
					frame += sequenceFrames;
				cvj = Math.Max(0, Math.Min(sequenceFrames - 1, frame));

				DirtyFrame = true;
				SetFrame(cvj);
			}
		}

		/// <summary>
		/// Only works for skeletal animation. If the sequence is not ready but the avatar has it, a
		/// load is started and Loading returned, and FixAvatarAnimation applies it later. Any
		/// failure stops playback until then.
		/// </summary>
		public SetNamedSequenceResult SetSequence(string s, int frame = 0, bool force = false)
		{
			if(!sprite)
				return SetNamedSequenceResult.NoSkelAnim;
			if(!HasSkelAnim)
				return SetNamedSequenceResult.NoSkelAnim;
			SetNamedSequenceResult ret = SetNamedSequenceResult.Success;

			if(s != lastAttemptedSequenceName || force)
			{
				lastAvatarRequest = null;
				lastAttemptedSequence = -1;
				lastAttemptedSequenceName = s;

				sequence = -1;
				sequenceName = s;
				bool initSuccess = false;
				
				initSuccess = skelAnim.InitSequence(s, frame);
				
				if(!initSuccess)
				{
					ret = SetNamedSequenceResult.Failed;
					if(animationAvatar != null && animationAvatar.HasAnimation(s))
					{
						var req = new UnloadedAvatarAnimationRequest()
						{
							Name = s,
							Frame = frame,
							Playing = playing
						};
						
						lastAvatarRequest = req;
						if(animationAvatar.GetAnimation(s, seq => FixAvatarAnimation(seq, req)))
							ret = SetNamedSequenceResult.Loading;
						else
							ret = SetNamedSequenceResult.Failed;
						
					}
				}

				if(initSuccess)
				{
					sequenceFrames = GetSequenceLength(s);
					if(frame < 0)
						frame += sequenceFrames;
					cvj = Math.Max(0, Math.Min(sequenceFrames - 1, frame));

					DirtyFrame = true;
					SetFrame(cvj);
				}
				else
					playing = false;
			}
			
			return ret;
		}
		
		/// <summary>
		/// Applies only if the request is still the latest; request objects are compared by
		/// reference. OnNewAnimationLoaded fires for any non-null load and reports whether it was
		/// applied.
		/// </summary>
		private void FixAvatarAnimation(SkeletalAnimationSequenceData seq, UnloadedAvatarAnimationRequest request)
		{
			bool replacedSuccessfully = false;
			if(seq != null)
			{
				if(lastAvatarRequest != null && request.Equals(lastAvatarRequest))
				{
					playing = lastAvatarRequest.Playing;
					SetSequence(request.Name, request.Frame, true);
					lastAvatarRequest = null;
					replacedSuccessfully = true;
				}

				if(OnNewAnimationLoaded != null)
					OnNewAnimationLoaded(request.Name, replacedSuccessfully);
			}
		}

		/// <summary>
		/// The index is clamped into range before lookup.
		/// </summary>
		public int GetSequenceLength(int s)
		{
			s = Math.Max(0, Math.Min(NumSequences() - 1, s));
			if(HasSkelAnim)
				return skelAnim.GetSequenceLength(s);
			if(sprite == null)
				return 0;
			else
				return sprite.GetSequenceLength(s);

		}

		public int GetSequenceLength(string name)
		{
			if(HasSkelAnim)
				return skelAnim.GetSequenceLength(name);
			else
				return 0;
		}

		/// <summary>
		/// Returns 1 when nothing is loaded, so a requested index clamps to 0.
		/// </summary>
		public int NumSequences()
		{
			if(HasSkelAnim)
				return skelAnim.NumSequences;
			if(!sprite || !sprite.Loaded)
				return 1;

			return sprite.NumSequences();
		}

        /// <summary>
        /// Wraps by one sequence length: with 10 frames, 10 becomes 0 and -1 becomes 9. An empty
        /// sequence pins the frame to 0.
        /// </summary>
        protected void SetFrame(int f, bool finalUpdate = true)
        {
            if (sequenceFrames == 0)
            {
                cvj = 0;
                return;
            }

            // deal with wrap around on indexing
            f = (f + sequenceFrames) % sequenceFrames;

            cvj = f;

            DirtyFrame = true;
        }

		/// <summary>
		/// Recursive; children added later inherit the pause in UpdateChildRelationship.
		/// </summary>
		public void PauseAnimation()
		{
			animPaused = true;
			foreach(var d in children.Values)
				d.PauseAnimation();
		}

		public bool IsAnimPaused() { return animPaused; }

		public void ResumeAnimation()
		{
			animPaused = false;
			foreach(var d in children.Values)
				d.ResumeAnimation();
		}

		/// <summary>
		/// Resets the accumulated time so the new rate starts from a clean frame boundary.
		/// </summary>
		public void SetFramerate(float targetFPS = 30.0f)
		{
			framerate = targetFPS;
			timeToUse = 0.0f;
			frameTime = 1.0f / targetFPS;
		}

		public bool StopAtEnd
		{
			get { return stopAtEnd; }
			set
			{
				stopAtEnd = value;
			}
		}

		#endregion

		#region Graphics

		/// <summary>
		/// A sized def is requested only when both width and height are given.
		/// </summary>
		public void LoadFromGraphicName(string name, int width = -1, int height = -1)
		{
			graphicName = name;
			GraphicDef def;
			if(width != -1 && height != -1)
				def = GraphicFactory.Instance.GetSizedGraphicDefByName(name, width, height);
			else
				def = GraphicFactory.Instance.GetGraphicDefByName(name);
			SetGraphicDef(def, width, height);
		}

		public void LoadFromGraphicID(int graphic_id, int width = -1, int height = -1)
		{
			GraphicDef def;
			if(width != -1 && height != -1)
				def = GraphicFactory.Instance.GetSizedGraphicDefByID(graphic_id, width, height);
			else
				def = GraphicFactory.Instance.GetGraphicDefByID(graphic_id);
			SetGraphicDef(def, width, height);
		}

		public void SetGraphicDef(GraphicDef graphicDef)
		{
			SetGraphicDef(graphicDef, -1, -1);
		}

		/// <summary>
		/// The same def only re-fires OnGraphicReady when loaded. Otherwise the ref count and
		/// OnChange hook move to the new def, GraphicDefChanged runs once with its current state,
		/// and a def not yet loading is started.
		/// </summary>
		public void SetGraphicDef(GraphicDef graphicDef, int requestedWidth, int requestedHeight)
		{
			this.requestedWidth = requestedWidth;
			this.requestedHeight = requestedHeight;
			if (this.graphicDef == graphicDef)
			{
				// just in case our graphicDef is already loaded, we should become ready
				if(OnGraphicReady != null && graphicDef != null && graphicDef.LoadStatus == GraphicDef.LoadState.Loaded)
					OnGraphicReady(this);
				return;
			}
			if(this.graphicDef != null)
			{
				this.graphicDef.OnChange -= GraphicDefChanged;
				this.graphicDef.DrawableRefCount--;
			}
			this.graphicDef = graphicDef;
			graphicName = graphicDef == null ? string.Empty : graphicDef.Name;
			if (loadingAvatarReplacementPieces != null)
				loadingAvatarReplacementPieces.Clear();

			if(graphicDef != null)
			{
				graphicDef.OnChange += GraphicDefChanged;
				graphicDef.DrawableRefCount++;
				graphicWasLoaded = graphicDef.LoadStatus == GraphicDef.LoadState.Loaded;
				GraphicDefChanged(graphicDef);
				if(graphicDef.LoadStatus == GraphicDef.LoadState.None)
					GraphicFactory.Instance.LoadGraphicDef(graphicDef);
			}
			else
			{
				GraphicDefChanged(null);
				graphicWasLoaded = false;
			}
		}

		/// <summary>
		/// Clears all frame data and rebuilds it for the def's kind: a skeletal clip, avatar pieces
		/// with an animation avatar, or plain sprite sequences, reapplying the last requested
		/// sequence. Scene elements become child Drawables. A failed sized load retries at default
		/// size; otherwise OnGraphicFailed fires.
		/// </summary>
		protected void GraphicDefChanged(GraphicDef def)
		{
			sprite.RemoveTemporaryFrame();
			sprite.ClearSequences();
			if(HasSkelAnim)
				skelAnim.Clear();
			if(def != null)
			{
				graphicName = def.Name;
				
				if(def.LoadStatus == GraphicDef.LoadState.Loaded)
				{
					// graphicWasLoaded was set by SetGraphicDef, so a def already loaded when
					// assigned is never swapped for a resized one.
					if(!graphicWasLoaded && requestedWidth != -1 && requestedHeight != -1)
					{
						GraphicDef resized = GraphicFactory.Instance.GetSizedGraphicDefByID(graphicDef.ID, requestedWidth, requestedHeight);
						SetGraphicDef(resized);
					}
					graphicWasLoaded = def.LoadStatus == GraphicDef.LoadState.Loaded;
					if(def.SkelAnim != null)
					{
						LoadSkeletalAnimation(def.SkelAnim, lastAttemptedSequence);
					}
					else if(def.AnimationSetPieces != null && def.AvatarName != null)
					{
						EnsureSkeletalAnimationController();
						animationAvatar = GraphicFactory.Instance.GetAnimationAvatar(def.AvatarName, false);
						skelAnim.Init(animationAvatar.ClipData);
						skelAnim.FlipX = sX < 0 && useSkeletalScaleXFakeFlip;
						SetSequence(lastAttemptedSequenceName == null ? animationAvatar.GetDefaultAnimationName() : lastAttemptedSequenceName, 0, true);
					}
					else
					{
						sprite.SetSequences(def.Sequences);
						sprite.SetSequence(0, 0);
						SetSequence(lastAttemptedSequence, 0, true);
					}
					if(def.SceneElements != null)
					{
						for(int i = 0; i < def.SceneElements.Count; ++i)
						{
							var drawable = new Drawable(def.SceneElements[i].GraphicName);
							drawable.X = def.SceneElements[i].X;
							drawable.Y = def.SceneElements[i].Y;
							drawable.ScaleX = def.SceneElements[i].ScaleX;
							drawable.ScaleY = def.SceneElements[i].ScaleY;
							drawable.Rotation = def.SceneElements[i].Rotation;
							drawable.name = def.SceneElements[i].Name;
							addChild(drawable);

							if(def.SceneElements[i].Type == GraphicDef.ExportType.SkelAnim)
							{
								drawable.SetSequence(0, 0, false);
								drawable.gotoAndPlay(0);
							}
						}
					}

					SetGameObjectName(def.Name);
					SetNeedsGlobalOrderUpdate();
				}
				if(def.LoadStatus == GraphicDef.LoadState.Failed)
				{
					// failed to load the graphic.
					Debug.LogError("Graphic Failed to Load: " + def.Name + "(" + def.ID + ") " + (def.Size.Default ? "Default Size at " : "Sized ") + def.Size.Width + "x" + def.Size.Height+"   (Requested: "+requestedWidth+"x"+requestedHeight+")");
					if(requestedWidth != -1 && requestedHeight != -1)
					{
						GraphicDef resized = GraphicFactory.Instance.GetSizedGraphicDefByID(graphicDef.ID, -1, -1);
						SetGraphicDef(resized);
					}
					else
					{
						if(OnGraphicFailed != null)
							OnGraphicFailed(this);
					}
				}
			}
			else
			{
				sprite.ClearCustomSize();
			}
			
			if(OnGraphicChanged != null)
				OnGraphicChanged(this);
			if(graphicDef != null && graphicDef.LoadStatus == GraphicDef.LoadState.Loaded)
			{
				if(OnGraphicLoaded != null)
					OnGraphicLoaded(this);
				if(OnGraphicReady != null)
					OnGraphicReady(this);
			}
		}

		/// <summary>
		/// Detaches the def like SetGraphicDef(null) but also drops the requested size and custom
		/// size, firing only OnGraphicChanged.
		/// </summary>
		public void ClearSprite()
		{
			requestedWidth = -1;
			requestedHeight = -1;
			sprite.RemoveTemporaryFrame();
			sprite.ClearSequences();
			if(HasSkelAnim)
				skelAnim.Clear();
			sprite.ClearCustomSize();
			graphicWasLoaded = false;
			if(graphicDef != null)
			{
				graphicDef.OnChange -= GraphicDefChanged;
				graphicDef.DrawableRefCount--;
			}
			graphicDef = null;
			graphicName = string.Empty;
			if(OnGraphicChanged != null)
				OnGraphicChanged(this);
		}

		public void ResetNineSliceSize()
		{
			if(sprite != null && sprite.useNine)
				sprite.UpdateCustomSize();
		}

		#region SkelAnim

		/// <summary>
		/// Builds or reuses the controller, loads the clip, reapplies the flip and forces the
		/// sequence.
		/// </summary>
		public void LoadSkeletalAnimation(SkeletalAnimationClipData data, int seq)
		{
			EnsureSkeletalAnimationController();
			skelAnim.Init(data);
			skelAnim.FlipX = sX < 0 && useSkeletalScaleXFakeFlip;
			SetSequence(seq, 0, true);
		}

		/// <summary>
		/// The callbacks route skeletal piece changes into the global order flags.
		/// </summary>
		private void EnsureSkeletalAnimationController()
		{
			if(skelAnim == null)
			{
				skelAnim = new SkeletalAnimationController(this);
				skelAnim.OnNumPiecesChanged = SkelAnimNumPiecesChanged;
				skelAnim.OnSortUpdateNeeded = SkelAnimSortNeeded;
				skelAnim.FlipX = sX < 0 && useSkeletalScaleXFakeFlip;
			}
		}

		/// <summary>
		/// Only swaps pieces when both the current graphic and the new one are AnimationPieces. An
		/// unloaded def is loaded asynchronously; the handler is removed before being added so it
		/// is never attached twice.
		/// </summary>
		public void ReplaceAvatarPieces(GraphicDef newPieces)
		{
			if(graphicDef != null && graphicDef.AssetType == GraphicDef.ExportType.AnimationPieces && newPieces.AssetType == GraphicDef.ExportType.AnimationPieces)
			{
				if(newPieces.LoadStatus == GraphicDef.LoadState.Loaded)
					ReplaceAvatarPieces(newPieces.AnimationSetPieces);
				else
				{
					if(loadingAvatarReplacementPieces == null)
						loadingAvatarReplacementPieces = new HashSet<GraphicDef>();
					loadingAvatarReplacementPieces.Add(newPieces);
					newPieces.OnLoaded -= AvatarReplacementPiecesLoaded;
					newPieces.OnLoaded += AvatarReplacementPiecesLoaded;
					GraphicFactory.Instance.LoadFromDef<AnimationSets.AnimationPiecesLoader>(newPieces);
				}
			}
		}

		/// <summary>
		/// Pieces loaded for a graphic that has since changed are no longer in the set and are
		/// ignored.
		/// </summary>
		private void AvatarReplacementPiecesLoaded(GraphicDef newPieces)
		{
			newPieces.OnLoaded -= AvatarReplacementPiecesLoaded;
			if(loadingAvatarReplacementPieces != null && loadingAvatarReplacementPieces.Contains(newPieces))
			{
				loadingAvatarReplacementPieces.Remove(newPieces);
				if(newPieces.AnimationSetPieces != null)
					ReplaceAvatarPieces(newPieces.AnimationSetPieces);
			}
		}

		public void ReplaceAvatarPiece(string pieceName, PieceBitmapInfo piece)
		{
			if(HasSkelAnim)
				skelAnim.ReplaceIndexedPiece(pieceName, piece);
		}

		public void ReplaceAvatarPieces(IEnumerable<KeyValuePair<string, PieceBitmapInfo>> pieces, bool clearReplacementsFirst = false)
		{
			if(HasSkelAnim)
			{
				if(clearReplacementsFirst)
					skelAnim.SetIndexedPieces(pieces);
				else
					skelAnim.ReplaceIndexedPieces(pieces);
			}
		}

		public void RestoreAllAvatarPieces()
		{
			if(HasSkelAnim)
				skelAnim.RemoveReplacedPieces();
		}

		public void RestoreAvatarPiecesFrom(GraphicDef replacedPieces)
		{
			if(HasSkelAnim && graphicDef != null && graphicDef.AnimationSetPieces != null && replacedPieces.AnimationSetPieces != null)
				skelAnim.RemoveReplacedPieces(replacedPieces.AnimationSetPieces.Keys);
		}

		public void RestoreAvatarPiecesFrom(IEnumerable<string> keys)
		{
			skelAnim.RemoveReplacedPieces(keys);
		}

		#endregion

		private string lastSetText = string.Empty;
		private string lastSetFont = string.Empty;
		private string lastAlign = string.Empty;
		private float lastTextSpacing = 1;

		public Tint GetTintProperty()
		{
			return tintProperty;
		}

		public Color Tint
		{
			get { return tintProperty.Value; }
			set { tintProperty.Value = value; }
		}

		public void SetTint(byte r, byte g, byte b)
		{
			tintProperty.Value = new Color(r / 255.0f, g / 255.0f, b / 255.0f);
		}

		public void SetTint(Color tint)
		{
			tintProperty.Value = tint;
		}

		/// <summary>
		/// Moves the alpha value into a tint live effect that applies it to the subtree as one
		/// image, instead of to each sprite. The effect is added only when alpha is below 1, and
		/// turning the mode off returns the value to alphaProperty.
		/// </summary>
		public bool FlattenedAlpha
		{
			get { return flattenedAlpha; }
			set
			{
				if(flattenedAlpha != value)
				{
					flattenedAlpha = value;
					if(flattenedAlpha)
					{
						if(flattenedAlphaEffect == null)
							flattenedAlphaEffect = new BasicTintEffect();

						flattenedAlphaEffect.Tint.a = alphaProperty.Value;
						alphaProperty.Clear();
						if(flattenedAlphaEffect.Tint.a < 1)
							AddLiveEffect(flattenedAlphaEffect, 0);
					}
					else
					{
						RemoveLiveEffect(flattenedAlphaEffect);
						alphaProperty.Value = flattenedAlphaEffect.Tint.a;
					}
				}
			}
		}

		public Alpha GetAlphaProperty()
		{
			return alphaProperty;
		}

		/// <summary>
		/// In flattened mode the effect is added when alpha drops below 1 and removed at 1 or
		/// above; AddLiveEffect ignores it if it is already present.
		/// </summary>
		public float Alpha
		{
			get { return flattenedAlpha ? flattenedAlphaEffect.Tint.a : alphaProperty.Value; }
			set
			{
				if(flattenedAlpha)
				{
					flattenedAlphaEffect.Tint.a = value;
					if(value < 1)
						AddLiveEffect(flattenedAlphaEffect);
					else
						RemoveLiveEffect(flattenedAlphaEffect);
				}
				else
				{
					alphaProperty.Value = value;
				}
			}
		}

		public Additive GetAdditiveProperty()
		{
			return additiveProperty;
		}
		
		public bool Additive
		{
			get { return additiveProperty.Value; }
			set { additiveProperty.Value = value; }
		}

		public Greyscale GetGreyscaleProperty()
		{
			return greyscaleProperty;
		}
		
		public bool Greyscale
		{
			get { return greyscaleProperty.Value; }
			set { greyscaleProperty.Value = value; }
		}

		public Masked GetMaskedProperty()
		{
			return maskedProperty;
		}

		public Mask GetMaskProperty()
		{
			return maskProperty;
		}

		public void SetMasked(int layer, Masked.MaskLevel level = Masked.MaskLevel.OuterMask, Masked.MaskType type = Masked.MaskType.Mask)
		{
			maskedProperty.Value = new Masked.MaskedInfo()
			{
				Masked = true,
				Layer = layer,
				Level = level,
				MaskClip = null,
				Type = type
			};
		}

		public void SetMaskedBy(Drawable mask, Masked.MaskType type = Masked.MaskType.Mask)
		{
			maskedProperty.Value = Masked.GetInfoMaskedBy(mask, type);
		}

		public void ClearMasked()
		{
			maskedProperty.Clear();
		}

		public void SetMask(int layer)
		{
			maskProperty.Value = new Pair<bool, int>(true, layer);
		}

		public void ClearMask()
		{
			maskProperty.Clear();
		}

		public bool IsMask { get { return maskProperty.RealValue.First; } }
		public bool IsMasked { get { return maskedProperty.RealValue.Masked; } }

		public UnityLayer GetLayerProperty()
		{
			return layerProperty;
		}

		public int Layer
		{
			get { return layerProperty.Value; }
			set { layerProperty.Value = value; }
		}

		public string name = string.Empty;

		public string Name
		{
			get{ return name; }
			set{ name = value; }
		}

		/// <summary>
		/// These name searches check direct children only, in tree order.
		/// </summary>
		public List<Drawable> childrenByName(string name)
		{
			List<Drawable> drops = new List<Drawable>();
			foreach(Drawable d in children.Values)
			{
				if(d.name == name)
					drops.Add(d);
			}
			return drops;
		}

		public List<Drawable> childrenByPartialName(string nameMatch)
		{
			List<Drawable> drops = new List<Drawable>();
			foreach(Drawable d in children.Values)
			{
				if(d.name.IndexOf(nameMatch) != -1)
					drops.Add(d);
			}
			return drops;
		}

		public Drawable childByName(string name)
		{
			foreach(Drawable d in children.Values)
			{
				if(d.name == name)
					return d;
			}
			return null;
		}

		public SimpleSprite GetSprite() { return sprite; }

		public AnimationSets.AnimationAvatar AnimationAvatar { get { return animationAvatar; } }
		public SkeletalAnimationController GetSkelAnim() { return skelAnim; }

        #endregion

		#region Text

		/// <summary>
		/// The GameObject is renamed with the first 25 characters of the text; extra text layers
		/// made by the sprite are added as children.
		/// </summary>
		public virtual void SetText(string text, string font = "Verdana12", string align="left", float spacing = 1)
		{
			SetGameObjectName("Text - " + text.Substring(0, Math.Min(25, text.Length)));
			lastSetText = text;
			lastSetFont = font;
			lastAlign = align;
			lastTextSpacing = spacing;
			sprite.SetText(text, font, align, spacing);
			foreach(var t in sprite.AdditionalTextLayers)
			{
				addChild(t);
			}
		}

		public int NumTextLines { get { return sprite.NumTextLines; } }

		/// <summary>
		/// Stores text settings and lets ScaleTextToFit pick the font.
		/// </summary>
		public void SetText(string text, float height, string[] fontChoices, string align="left", float spacing = 1)
		{
			lastSetText = text;
			lastAlign = align;
			lastTextSpacing = spacing;
			ScaleTextToFit(this, height, fontChoices);
		}

		/// <summary>
		/// GetHighlightString returns the text with its markup removed and the character ranges to
		/// colour; the list overload uses one colour per range, in order.
		/// </summary>
		public void SetTextWithHighlightFormating(string text, Color highlightColor, string font = "Verdana12", string align = "left", float spacing = 1)
		{
			sprite.ClearOverrideColors();
			
			Pair<string, List<Pair<int, int>>> highlightString = Utils.GetHighlightString(text);
			var strippedText = highlightString.First;
			var changeColors = highlightString.Second;
			
			SetText(strippedText, font, align, spacing);
			foreach(var p in changeColors)
				sprite.ChangeTextRangeColor(p.First,p.Second,highlightColor);
			sprite.UpdateVertexColors();
		}

		public void SetTextWithHighlightFormating(string text, List<Color> highlightColor, string font = "Verdana12", string align = "left", float spacing = 1)
		{
			sprite.ClearOverrideColors();

			Pair<string, List<Pair<int, int>>> highlightString = Utils.GetHighlightString(text);
			var strippedText = highlightString.First;
			var changeColors = highlightString.Second;

			SetText(strippedText, font, align, spacing);
			int index = 0;
			foreach(var p in changeColors)
				sprite.ChangeTextRangeColor(p.First, p.Second, highlightColor[index++]);
			sprite.UpdateVertexColors();
		}

		public virtual string GetText()
		{
			return lastSetText;
		}

		public virtual string GetFont()
		{
			return lastSetFont;
		}

		public virtual string GetAlignment()
		{
			return lastAlign;
		}

		public virtual float GetLineSpacing()
		{
			return lastTextSpacing;
		}

		public virtual void ScaleTextToFit(float height, params string[] fontChoices)
		{
			ScaleTextToFit(this, height, fontChoices);
		}
		/// <summary>
		/// Resets scale and tries the first font. While too tall, line spacing is stepped down by
		/// 0.025 to about 0.875, and then the next font is tried at spacing 1. With all fonts used
		/// up it scales uniformly: target 20 and height 25 give scale 0.8, and TextAreaWidth 200
		/// becomes 250 so wrapping stays the same. The inner SetText calls update lastTextSpacing.
		/// </summary>
		public void ScaleTextToFit(Drawable text, float height, params string[] fontChoices)
		{
			if(fontChoices.Length == 0)
				return;

			int chosenFont = 0;
			text.ScaleX = text.ScaleY = 1;
			text.SetText(text.lastSetText, fontChoices[0], text.lastAlign, text.lastTextSpacing);
			while(text.TextHeight > height)
			{
				float x = 1;
				while(x > 0.875)
				{
					x -= 0.025f;
					text.SetText(text.lastSetText, fontChoices[chosenFont], text.lastAlign, x);
					if(text.TextHeight <= height)
						break;
				}
				if(text.TextHeight <= height)
					break;
				if((++chosenFont) == fontChoices.Length)
					break;
				text.SetText(text.lastSetText, fontChoices[chosenFont], text.lastAlign, 1);
			}
			if(chosenFont == fontChoices.Length && text.TextHeight > height)
			{
				text.ScaleX = text.ScaleY = height / text.TextHeight;
				text.TextAreaWidth /= text.ScaleX;
				text.SetText(text.lastSetText, fontChoices[fontChoices.Length - 1], text.lastAlign, text.lastTextSpacing);
				Debug.LogWarning("Scaling text drawable! -> \""+text.GetGameObjectName()+"\". You should provide additional font options or adjust the target height!");
			}
		}

		public void RecenterText()
		{
			SetText(GetText(), GetFont(), "center", 1);
		}

		public void ReSetText()
		{
			SetText(GetText(), GetFont(), GetAlignment(), GetLineSpacing());
		}

		#endregion

		/// <summary>
		/// Set when the frame or sequence changes; MatchFrame applies it and clears it.
		/// </summary>
		public bool DirtyFrame = true;

		/// <summary>
		/// Set by transform setters and reparenting; MatchPosition skips its work while it is
		/// false.
		/// </summary>
		public bool DirtyTransform = true;

		/// <summary>
		/// Releases the skeleton, the graphic ref count and the bake handler, then destroys the
		/// GameObject; the instance cannot be used after this.
		/// </summary>
		public void Destroy()
		{
			if(HasSkelAnim)
				skelAnim.Clear();
			skelAnim = null;
			
			OnGraphicChanged = null;
			SetGraphicDef(null);
			if(bakeHandler != null)
				bakeHandler.Release();
			
			sprite.DestroyGameObject();
			UnityEngine.Object.Destroy(sprite);
			sprite = null;
		}

	#region Set Positions

		/// <summary>
		/// Always writes the transform. y is negated for Unity's y-up space and NaN-like scales
		/// reset to 1. A negative x scale is undone for a fake-flipped skeleton on this node and
		/// again for a fake-flipped skeletal parent, unless called from within skeletal animation.
		/// </summary>
		private void MatchPositionWithDepth(bool inSkelAnim)
		{
			Transform t = sprite.gameObject.transform;
			Vector3 p = new Vector3(x, -y, GetLocalZValue());
			t.localPosition = p;
			sX = !Utils.IsNumberInvalid(sX) ? sX : 1;
			sY = !Utils.IsNumberInvalid(sY) ? sY : 1;
			float setX = sX;
			if(useSkeletalScaleXFakeFlip && HasSkelAnim && sX < 0 && !inSkelAnim)
				setX = -setX;
			if(parent != null && parent.useSkeletalScaleXFakeFlip && parent.HasSkelAnim && parent.sX < 0 && !inSkelAnim)
				setX = -setX;
			Vector3 s = new Vector3(setX, sY, 1);
			t.localScale = s;
			t.localRotation = Quaternion.Euler(0, 0, rotation);
			DirtyTransform = false;
		}

		/// <summary>
		/// Lazy version used by bounds and hit tests; it applies only this node's flip
		/// compensation, not the parent's.
		/// </summary>
		private void MatchPosition()
		{
			if(!DirtyTransform)
				return;

			Transform t = sprite.gameObject.transform;
			Vector3 p = t.localPosition;
			p.x = x;
			p.y = -y;
			p.z = GetLocalZValue();
			t.localPosition = p;
			sX = !Utils.IsNumberInvalid(sX) ? sX : 1;
			sY = !Utils.IsNumberInvalid(sY) ? sY : 1;
			float setX = sX;
			if(useSkeletalScaleXFakeFlip && HasSkelAnim && sX < 0)
				setX = -sX;
			Vector3 s = new Vector3(setX, sY, 1);
			t.localScale = s;

			t.localRotation = Quaternion.Euler(0, 0, rotation);
			DirtyTransform = false;
		}
		
		/// <summary>
		/// Refreshes from the root down so ancestor transforms are current before converting
		/// coordinates.
		/// </summary>
		private void MatchPositionWithParent()
		{
			if(Parent != null)
				Parent.MatchPositionWithParent();
			MatchPosition();
		}

		/// <summary>
		/// Plain sprites have their sequence reset together with the frame each time the frame is
		/// dirty.
		/// </summary>
		private void MatchFrame()
		{
			if(DirtyFrame)
			{
				if(HasSkelAnim)
				{
					skelAnim.SetFrame(cvj);
				}
				else
				{
					sprite.SetSequence(sequence, 0);
					sprite.SetFrame(cvj);
				}
                DirtyFrame = false;
			}
		}

		/// <summary>
		/// Each property reaches the sprite only when flagged changed; tint and alpha are sent
		/// together.
		/// </summary>
		private void MatchColor()
		{
			if(tintProperty.PropertyChanged || alphaProperty.PropertyChanged)
			{
				sprite.UpdateTintAndAlpha(tintProperty.RealValue, alphaProperty.RealValue);
				tintProperty.PropertyChanged = false;
				alphaProperty.PropertyChanged = false;
			}
			if(additiveProperty.PropertyChanged)
			{
				sprite.Additive = additiveProperty.RealValue;
				additiveProperty.PropertyChanged = false;
			}
			if(greyscaleProperty.PropertyChanged)
			{
				sprite.Greyscale = greyscaleProperty.RealValue;
				greyscaleProperty.PropertyChanged = false;
			}
		}
		#endregion

		#region Custom Mesh

		/// <summary>
		/// Protocol: StartCustomMesh sizes the buffers, Vertex and Triangle fill them in order, and
		/// DoneCustomMesh commits only when every vertex and index slot is filled; a second
		/// StartCustomMesh before that is ignored.
		/// </summary>
		public void StartCustomMesh(int numVerts, int numTris)
		{
			if(customMeshMode)
				return;
			customMeshMode = true;
			sprite.SizeForCustomMesh(numVerts, numTris, out customVertices, out customUVs, out customColors, out customIndices);
			nextTIndex = 0;
			nextVIndex = 0;
		}

		public bool DoneCustomMesh()
		{
			if(customMeshMode)
			{
				if(nextVIndex != customVertices.Length)
					return false;
				if(nextTIndex != customIndices.Length)
				{
					return false;	
				}
				sprite.UpdateVertexColors();
				sprite.RefreshMesh();
				customMeshMode = false;
				return true;
			}
			return false;
		}

		public bool Vertex(float x, float y)
		{
			return Vertex(x, y, Color.white);
		}

		public bool Vertex(Vector2 v)
		{
			return Vertex(v.x, v.y, Color.white);
		}

		public bool Vertex(float x, float y, Color color)
		{
			if(!customMeshMode || nextVIndex >= customVertices.Length)
				return false;

			customVertices[nextVIndex] = new Vector3(x, y, 0);
			customUVs[nextVIndex] = new Vector2(0, 0);
			customColors[nextVIndex] = new Color(color.r, color.g, color.b, color.a);
			nextVIndex++;
			return true;
		}

		/// <summary>
		/// Reads vertex positions, so its vertices must be added first. Counter-clockwise triangles
		/// (positive cross z) have their first two indices swapped: (0,0),(1,0),(0,1) gives cross z
		/// 1 and is stored as v2, v1, v3.
		/// </summary>
		public bool Triangle(int v1, int v2, int v3)
		{
			if(!customMeshMode || nextTIndex >= customIndices.Length)
				return false;
			if(Vector3.Cross(customVertices[v2] - customVertices[v1], customVertices[v3] - customVertices[v1]).z > 0)
			{
				int temp = v1;
				v1 = v2;
				v2 = temp;
			}
			customIndices[nextTIndex] = v1;
			customIndices[nextTIndex + 1] = v2;
			customIndices[nextTIndex + 2] = v3;
			nextTIndex += 3;
			return true;
		}

		private Vector3[] customVertices;
		private Vector2[] customUVs;
		private Color[] customColors;
		private int[] customIndices;
		private bool customMeshMode = false;
		private int nextVIndex;
		private int nextTIndex;

		#endregion
	}
}
