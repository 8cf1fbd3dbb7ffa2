/*
 * Scrolls a list of RecycledScrollItem entries laid out in a grid along one axis (vertical, or
 * horizontal when Horz is set), keeping only the items that overlap the viewport attached to
 * itemClip and detaching the rest. The scroll position is a pixel offset applied by moving
 * itemClip the opposite way; layout methods set item X/Y and then call UpdateVisible so attachment
 * matches the new positions. Both constructors register Update with EnterFrameManager, and each
 * frame Update either glides the offset toward destinationScrollAmount, applies momentum from vel
 * with deceleration, or, after momentum has run past an end, glides back via ScrollToPercent.
 */
#pragma warning disable CS0108 // Member hides inherited member; missing new keyword
#pragma warning disable CS0108 // Member hides inherited member; missing new keyword

using System;
using System.Collections.Generic;
using UnityEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Display;

namespace UnityGameEngine.Utilities {
	
	public class ScrollPaneVHRecycling<TData, TClip> : ScrollPaneBase where TClip : UnityGameEngine.Display.Drawable {
		
		/// <summary>
		/// Items per row when vertical, or per column when Horz, before wrapping;
		/// UpdateItemPositions treats 0 like one item per line.
		/// </summary>
		private int numColumns = 1;
		
		/// <summary>
		/// Viewport length along the scroll axis, height when vertical and width when Horz; the
		/// parameterless constructor leaves it 0 until Init sets it.
		/// </summary>
		protected int visibleHeight;
		/// <summary>
		/// A float so glides and momentum can move by fractions of a pixel per frame.
		/// </summary>
		protected float currentScrollAmount;
		protected int destinationScrollAmount;

		protected Drawable itemClip = new Drawable();

		protected List<RecycledScrollItem<TData, TClip>> scrollItems = new List<RecycledScrollItem<TData, TClip>>();

		/// <summary>
		/// Entry k holds the layout position of item k, so after a rebuild it has one more entry
		/// than there are items, and the last entry is the next free slot.
		/// </summary>
		public List<Vector2> scrollPositionsByIndex = new List<Vector2>();
		
		/// <summary>
		/// While set, glides move at scrollAmount pixels per second instead of 200, and it clears
		/// on reaching the destination; needsUpdate forces one glide pass in Update.
		/// </summary>
		private bool isScrollToPercent;
		private float scrollAmount;
		private bool needsUpdate;

		private const float baseDecelleration = 800f; //Pixel per second
		private const float max_velocity = 2000f;

		private float vel;
		private bool velocityScrolledPastEnd;
		private float decelleration = baseDecelleration;

		public ScrollPaneVHRecycling() {
			itemClip.IsGamepadTraversible = true;
			
			addChild(itemClip);

			//Note: This class needs to remove itself from update
			//		Basically when it is no longer of use
			EnterFrameManager.Instance.Add(this, new EnterFrameUpdate(Update), true);
		}

		public ScrollPaneVHRecycling(int visibleHeight, int numColumns = 1, bool horz = false) {
			
			Horz = horz;
			this.numColumns = numColumns;
			
			this.visibleHeight = visibleHeight;

			ScrollAreaHeight = visibleHeight;

			itemClip.IsGamepadTraversible = true;

			addChild(itemClip);

			//Note: This class needs to remove itself from update
			//		Basically when it is no longer of use
			EnterFrameManager.Instance.Add(this, new EnterFrameUpdate(Update), true);
		}

		public int VisibleHeight {
			get {
				return visibleHeight;
			}
		}

		public List<RecycledScrollItem<TData, TClip>> Items {
			get { return scrollItems; }
		}

		/// <summary>
		/// Measured from the last item's far edge, e.g. last item Y 900, Height 100 and
		/// visibleHeight 400 give 600; it is 0 with no items or with content shorter than the
		/// viewport.
		/// </summary>
		public override int GetScrollHeight() {
			if (scrollItems.Count == 0) return 0;

			RecycledScrollItem<TData, TClip> lastItem = scrollItems[scrollItems.Count - 1];

			if (Horz) {
				return Math.Max(0, (int) (lastItem.X + lastItem.Width - visibleHeight));
			} else {
				return Math.Max(0, (int) (lastItem.Y + lastItem.Height - visibleHeight));
			}
		}
		
		public void Init(int visibleHeight, int numColumns = 1, bool horz = false) {
			Horz = horz;
			this.numColumns = numColumns;
			
			this.visibleHeight = visibleHeight;

			ScrollAreaHeight = visibleHeight;
			UpdateVisible();
		}

		

		public virtual void ClearPane() {
			for (int i = scrollItems.Count - 1; i >= 0; --i) {
				scrollItems[i].Remove();
			}

			scrollItems.Clear();
		}

		/// <summary>
		/// Rebuilds the slot list by summing item sizes, the position appended after item i being
		/// where item i + 1 goes: vertical with numColumns 2 and items 100 wide, 50 tall gives
		/// (100, 0) after item 0, then a wrap to (0, 50) after item 1.
		/// </summary>
		public Vector2 CalculateNextAvailablePosition(bool force = false) {
			if (scrollPositionsByIndex.Count + 1 == scrollItems.Count && !force) {
				return scrollPositionsByIndex[scrollPositionsByIndex.Count - 1];
			}
			
			scrollPositionsByIndex.Clear();
			int currentHeight = 0;
			int currentWidth = 0;

			scrollPositionsByIndex.Add(new Vector2(0, 0));

			if (Horz) {
				for (int i = 0; i < scrollItems.Count; ++i) {
					currentHeight += (int) scrollItems[i].Height;

					if ((i + 1) % numColumns == 0) {
						currentWidth += (int) scrollItems[i].Width;
						currentHeight = 0;
					}
					
					scrollPositionsByIndex.Add(new Vector2(currentWidth, currentHeight));
				}
			} else {
				for (int i = 0; i < scrollItems.Count; ++i) {
					currentWidth += (int) scrollItems[i].Width;

					if ((i + 1) % numColumns == 0) {
						currentHeight += (int) scrollItems[i].Height;
						currentWidth = 0;
					}
					scrollPositionsByIndex.Add(new Vector2(currentWidth, currentHeight));
				}
			}

			return scrollPositionsByIndex[scrollPositionsByIndex.Count - 1];
		}

		public virtual void AddItem(RecycledScrollItem<TData, TClip> item) {
			Vector2 position = CalculateNextAvailablePosition();
			item.Y = position.y;
			item.X = position.x;

			scrollItems.Add(item);

			UpdateVisible();
		}

		public float CurrentScrollAmount {
			get {
				return currentScrollAmount;
			}
		}

		/// <summary>
		/// Each scroll call adds an impulse in pixels per second that Update then decays;
		/// horizontal impulses are five times larger.
		/// </summary>
		public override void ScrollUp() {
			AddScrollVelocity(-100);
		}

		public override void ScrollDown() {
			AddScrollVelocity(100);
		}

		public override void ScrollLeft() {
			AddScrollVelocity(-500);
		}

		public override void ScrollRight() {
			AddScrollVelocity(500);
		}


		/// <summary>
		/// Lays out every item again with padding; headers only affect the vertical layout, where
		/// each header index gets a row of its own. With numColumns 3 and headers {2}, items 0 and
		/// 1 share a row, item 1's height closes that row before header 2 is placed at x 0, and
		/// item 3 starts a fresh row.
		/// </summary>
		public void UpdateItemPositions(int horzPadding = 0, int vertPadding = 0, HashSet<int> headers = null) {
			int currentHeight = 0;
			int currentWidth = 0;

			if (Horz) {
				for (int i = 0; i < scrollItems.Count; ++i) {
					scrollItems[i].Y = currentHeight;
					scrollItems[i].X = currentWidth;

					currentHeight += (int) scrollItems[i].Height + vertPadding;

					if ((i + 1) % numColumns == 0 || numColumns == 0) {
						currentWidth += (int) scrollItems[i].Width + horzPadding;
						currentHeight = 0;
					}
				}
			} else {

				int itemsInRow = 0;

				for (int i = 0; i < scrollItems.Count; ++i) {
					itemsInRow++;

					bool isHeader = headers != null && headers.Contains(i);

					if (isHeader) {
						//Make sure to overlap the leftover empty space
						if (currentWidth != 0) {
							if (i > 0) {
								currentHeight += (int) scrollItems[i - 1].Height + vertPadding;
							} else {
								currentHeight += (int) scrollItems[i - 1].Height * 2 + vertPadding;
							}
						}

						currentWidth = 0;
					}

					scrollItems[i].Y = currentHeight;
					scrollItems[i].X = currentWidth;

					currentWidth += (int) scrollItems[i].Width + horzPadding;

					if (itemsInRow % numColumns == 0 ||
						numColumns == 0 ||
						isHeader) {
						currentHeight += (int) scrollItems[i].Height + vertPadding;
						currentWidth = 0;
						itemsInRow = 0;
					}
				}
			}

			// needsUpdate makes the next Update reapply the clip offset and ScrollPercent for the
			// new layout.
			UpdateVisible();
			needsUpdate = true;
		}

		/// <summary>
		/// Attaches items overlapping the open window from currentScrollAmount to
		/// currentScrollAmount + visibleHeight and detaches the rest. With offset 300 and
		/// visibleHeight 400 the window is 300 to 700, so an item at Y 250 with Height 60 is
		/// attached and one starting at Y 700 is not.
		/// </summary>
		public virtual void UpdateVisible() {
			for (int i = 0; i < scrollItems.Count; ++i) {
				int itemHeight = (int) scrollItems[i].Height;
				int itemY = (int) scrollItems[i].Y;
				int itemBottom = itemY + itemHeight;

				int bufferAroundEdges = 0;
				int topOfScreen = (int) (currentScrollAmount + visibleHeight + bufferAroundEdges);
				int bottomOfScreen = (int) (currentScrollAmount - bufferAroundEdges);

				int itemWidth = (int) scrollItems[i].Width;
				int itemX = (int) scrollItems[i].X;
				int itemRight = itemX + itemWidth;

				if (Horz && itemRight > bottomOfScreen && itemX < topOfScreen) {
					// The parent check skips re-adding an item that is already attached.
					if (scrollItems[i].GetDrawable().Parent != itemClip) {
						scrollItems[i].AddTo(itemClip);
					}
				} else if (!Horz && itemBottom > bottomOfScreen && itemY < topOfScreen) {
					if (scrollItems[i].GetDrawable().Parent != itemClip) {
						scrollItems[i].AddTo(itemClip);
					}
				} else {
					scrollItems[i].Remove();
				}
			}
		}

		/// <summary>
		/// The step is one item as a fraction of the scrollable range, sized from the first item
		/// only: 10 items 100 tall with visibleHeight 350 give ceil(3.5) = 4 visible and a step of
		/// 1/6.
		/// </summary>
		public void ScrollDownOneItem() {
			if (Items.Count == 0)
				return;

			float totalVisibleItems = (float) (Math.Ceiling(visibleHeight / (Horz ? Items[0].Width : Items[0].Height)));

			if (Items.Count == totalVisibleItems) {
				ScrollToPercent(1f, false);
				return;
			}

			ScrollToPercent(ScrollPercent + 1f / (Items.Count - totalVisibleItems), false);
		}

		public void ScrollUpOneItem() {
			if (Items.Count == 0)
				return;

			float totalVisibleItems = (float) (Math.Ceiling(visibleHeight / (Horz ? Items[0].Width : Items[0].Height)));

			if (Items.Count == totalVisibleItems) {
				ScrollToPercent(0f, false);
				return;
			}

			ScrollToPercent(ScrollPercent - 1f / (Items.Count - totalVisibleItems), false);
		}

		/// <summary>
		/// Instant applies the offset, visibility and scroll event now; otherwise Update glides
		/// there, while ScrollPercent is set to p at once. The pixel destination is clamped to 0 to
		/// the scroll height.
		/// </summary>
		public override void ScrollToPercent(float p, bool instant = false) {
			float scrollHeight = GetScrollHeight();

			destinationScrollAmount = (int) (scrollHeight * p);

			if (destinationScrollAmount > scrollHeight)
				destinationScrollAmount = (int) scrollHeight;

			if (destinationScrollAmount < 0)
				destinationScrollAmount = 0;

			if (instant) {
				currentScrollAmount = destinationScrollAmount;
				ScrollPercent = scrollHeight == 0 ? 0 : currentScrollAmount / scrollHeight;

				if (Horz)
					itemClip.X = -(int) currentScrollAmount;
				else
					itemClip.Y = -(int) currentScrollAmount;

				UpdateVisible();
				ThrowOnScroll();
				needsUpdate = false;
			} else {
				isScrollToPercent = true;
				// Speed is five times the distance per second, so any glide takes about 0.2
				// seconds: 300 pixels away moves at 1500 pixels per second.
				scrollAmount = Math.Abs(destinationScrollAmount - currentScrollAmount) * 5;
				needsUpdate = true;
				ScrollPercent = p;
			}
		}

		/// <summary>
		/// Moves the least needed to show the item whole, or not at all if it already is: scroll
		/// height 600, visibleHeight 400 and an item at Y 500 with Height 100 give lowest 200/600,
		/// so from 0 the pane jumps to 200.
		/// </summary>
		public void ScrollToItemIndex(int index) {
			if (Items.Count == 0)
				return;

			index = Math.Max(0, Math.Min(Items.Count - 1, index));

			float startY = Horz ? Items[index].X : Items[index].Y;
			float endY = startY + (Horz ? Items[index].Width : Items[index].Height);

			int scrollHeight = GetScrollHeight();

			float highest = Math.Min(scrollHeight, startY) / scrollHeight;
			float lowest = Math.Max(0, endY - VisibleHeight) / scrollHeight;

			if (ScrollPercent > highest) {
				ScrollToPercent(highest, true);
			} else if (ScrollPercent < lowest) {
				ScrollToPercent(lowest, true);
			}
		}

		/// <summary>
		/// Sets the offset without clamping and leaves the clip offset and visibility to the next
		/// Update.
		/// </summary>
		public override void SetScrollPercent(float p) {
			float scrollHeight = GetScrollHeight();
			destinationScrollAmount = (int) (scrollHeight * p);
			currentScrollAmount = destinationScrollAmount;

			needsUpdate = true;

			ScrollPercent = p;
		}

		/// <summary>
		/// Skipped during momentum, so an overscroll can finish before being pulled back into the
		/// range 0 to the scroll height.
		/// </summary>
		public override void EnsureScrollPositionValid() {
			if (vel != 0) return;

			float scrollHeight = GetScrollHeight();

			float validPos = Math.Max(0, Math.Min(scrollHeight, currentScrollAmount));

			destinationScrollAmount = (int) validPos;
			currentScrollAmount = destinationScrollAmount;
			needsUpdate = true;

			ScrollPercent = validPos / scrollHeight;
			if (validPos == 0)
				ScrollPercent = 0;
		}

		public override void SetScrollVelocity(float vel) {
			this.vel = vel;
		}

		public override void AddScrollVelocity(float vel) {
			this.vel += vel;

			if (this.vel < -max_velocity) {
				this.vel = -max_velocity;
			}

			if (this.vel > max_velocity) {
				this.vel = max_velocity;
			}

			if (this.vel > 0) {
				//Decelleration is top speed of current downward velocity
				decelleration = Math.Abs(baseDecelleration);
			}

			if (this.vel < 0) {
				//Decelleration is top speed of current upward velocity
				decelleration = -Math.Abs(baseDecelleration);
			}

			Debug.Log($"Added Scroll Velocity {this.vel} decelleration {decelleration}");
		}

		/// <summary>
		/// Runs one of three modes per frame in priority order: glide toward the destination,
		/// momentum, or a single spring-back after momentum ran past an end.
		/// </summary>
		public void Update(float timeElapsed) {
			float scrollHeight = GetScrollHeight();

			if ((vel == 0 && currentScrollAmount != destinationScrollAmount) || needsUpdate) {
				if (currentScrollAmount > destinationScrollAmount) {
					// The default glide is 200 pixels per second, e.g. 3.2 pixels at 0.016
					// seconds; an overshoot snaps to the destination and ends the ScrollToPercent
					// speed.
					currentScrollAmount -= timeElapsed * (isScrollToPercent ? scrollAmount : 200f);

					if (currentScrollAmount < destinationScrollAmount) {
						isScrollToPercent = false;
						currentScrollAmount = destinationScrollAmount;
					}
				}

				if (currentScrollAmount < destinationScrollAmount) {
					currentScrollAmount += timeElapsed * (isScrollToPercent ? scrollAmount : 200f);

					if (currentScrollAmount > destinationScrollAmount) {
						isScrollToPercent = false;
						currentScrollAmount = destinationScrollAmount;
					}
				}

				ScrollPercent = currentScrollAmount / scrollHeight;
				if (currentScrollAmount == 0)
					ScrollPercent = 0;

				if (Horz)
					itemClip.X = -(int) currentScrollAmount;
				else
					itemClip.Y = -(int) currentScrollAmount;

				UpdateVisible();
				ThrowOnScroll();
				needsUpdate = false;
			} else if (vel != 0) {
				if (decelleration > 0 && vel > 0) {
					vel -= decelleration * timeElapsed;

					if (vel < 0) {
						vel = 0;
					}
				} else if (decelleration < 0 && vel < 0) {
					vel -= (decelleration) * timeElapsed;

					if (vel > 0) {
						vel = 0;
					}
				}

				currentScrollAmount += vel * timeElapsed;

				if (currentScrollAmount <= 0 || currentScrollAmount > scrollHeight) {
					decelleration *= Math.Abs(decelleration);
					velocityScrolledPastEnd = true;
				}

				// Truncating when momentum stops makes the offset equal the whole-pixel
				// destination set below, so the next frame skips the glide and reaches the
				// spring-back branch.
				if (vel == 0)
					currentScrollAmount = (int) currentScrollAmount;

				destinationScrollAmount = (int) currentScrollAmount;
				ScrollPercent = currentScrollAmount / scrollHeight;
				if (currentScrollAmount == 0)
					ScrollPercent = 0;

				if (Horz)
					itemClip.X = -(int) currentScrollAmount;
				else
					itemClip.Y = -(int) currentScrollAmount;

				UpdateVisible();
				ThrowOnScroll();
			} else if (velocityScrolledPastEnd) {
				velocityScrolledPastEnd = false;

				if (currentScrollAmount < 0)
					ScrollToPercent(0, false);

				if (currentScrollAmount > scrollHeight)
					ScrollToPercent(1, false);
			}
		}
	}
}
