/*
 * Draws a scroll control for a ScrollPaneBase and keeps the two in step in both directions.
 * Scroller drags, wheel input, flicks and the arrow buttons push positions or velocities into the
 * pane, and the pane's OnScroll event moves the scroller back whenever no drag is running.
 * SetScrollPane must come before Init, because Init calls SetHeight, which reads
 * pane.ScrollPercent. A mouse-down on the scroller registers Update with EnterFrameManager, and
 * Update removes itself when the button is released. When showWhenStill is false, the scroller
 * fades in on input and fades out again afterwards.
 */
using UnityEngine;

namespace UnityGameEngine.Utilities
{
	using UnityGameEngine.Display;
	using UnityGameEngine.Core;
	
	public class ScrollBar : Drawable
	{
		protected DrawableButton upArrow;
		protected DrawableButton downArrow;
		protected Drawable scrollBar;
		protected Drawable scroller;
		protected Drawable scrollerIcon;
		
		/// <summary>
		/// Track limits for the scroller's Y, set by SetHeight. Their difference is the range used
		/// to turn scroller movement into a scroll percent.
		/// </summary>
		private int minScrollPos;
		
		protected ScrollPaneBase pane;

		public bool AllowScroll = true;
		
		private bool downArrowRotated;
		private bool dragging;
		
		private bool stopDragging;
		
		private int dragStartY;
		private int dragStartMouseY;
		
		private int dragStartX;
		private int dragStartMouseX;
		
		private int maxScrollPos = 400;
		
		private bool touchDragging;
		
		private float scrollWidthScale = 1.0f;
		
		private int arrowHeight = 18;
		private int arrowWidth = 18;
		
		private bool showWhenStill = true;
		private bool showingScroller = true;
		
		private SimpleTween fadeTween = new SimpleTween();
		private SimpleTimer fadeTimer = new SimpleTimer();
		
        /// <summary>
        /// Set while a drag goes past either end of the track. While it is true, flicks are
        /// ignored, and releasing the drag sends the pane back to 0 or 1.
        /// </summary>
        private bool scrolledPassedEnds;
		
		public ScrollBar()
		{
			upArrow = new DrawableButton(string.Empty, string.Empty);
			downArrow = new DrawableButton(string.Empty, string.Empty);
			scrollBar = new Drawable();
			scroller = new Drawable();
			scrollerIcon = new Drawable();
			scrollerIcon.MouseEnabled = false;
			
			scrollBar.NineRect = Drawable.DefaultNineRect;
			scroller.NineRect = Drawable.DefaultNineRect;
			
			upArrow.OnClick += new ButtonCallback(ScrollUp);
			downArrow.OnClick += new ButtonCallback(ScrollDown);
			
			scroller.Events.MouseDown += new DrawableEventDispatcher.EventHandler(BeginDragScroll);
			scroller.Events.MouseFlick += Flicked;
		}

        public float ScrollerWidth
        {
            get
            {
                return scroller.Width;
            }
        }
        public void SetScrollPane(ScrollPaneBase pane)
        {
            this.pane = pane;
            pane.OnScroll += ScrollPaneScrolled;
        }
		
		public void Init(string arrowGraphic = "ScrollButtonUp", string scrollbarGraphic = "ScrollBG", string scrollerGraphic = "InventoryScroller", bool scrollerOnly = false, int height = 450, string iconOnScroller = null, bool showWhenStill = true)
		{
			// The arrow graphic is measured before SetScrollerOnly and SetHeight run, since both
			// lay out using arrowHeight and arrowWidth.
			upArrow.Init(arrowGraphic, string.Empty, "Tiamat14");
			arrowHeight = (int)upArrow.Height;
			arrowWidth = (int)upArrow.Width;
			downArrow.Init(arrowGraphic, string.Empty, "Tiamat14");
			// The down arrow reuses the up-arrow graphic, flipped by ScaleY -1. downArrowRotated
			// tells SetHeight to place it at the full height rather than at height minus the arrow
			// height.
			downArrowRotated = true;
            downArrow.ScaleY = -1f;
			
			scrollBar.LoadFromGraphicName(scrollbarGraphic);
			
			scroller.LoadFromGraphicName(scrollerGraphic);
			
			SetScrollerIcon(iconOnScroller);
			
			SetScrollerOnly(scrollerOnly);

            addChild(scroller);

            SetHeight(height);
			
			this.showWhenStill = showWhenStill;
			if (!this.showWhenStill)
			{
				showingScroller = false;
				scroller.Alpha = 0.0f;
			}
		}
		
		/// <summary>
		/// Scroller-only mode drops the track and both arrows and sets arrowHeight to 0, so a later
		/// SetHeight lets the track span the whole height.
		/// </summary>
		public void SetScrollerOnly(bool scrollerOnly)
		{
			if (!scrollerOnly)
			{
				addChild(scrollBar);
				addChild(downArrow);
				addChild(upArrow);
				arrowHeight = (int)upArrow.Height;
			}
			else
			{
				removeChild(scrollBar);
				removeChild(downArrow);
				removeChild(upArrow);
				arrowHeight = 0;
			}
		}

        public void RemoveScrollBackground()
        {
            scrollBar.RemoveFromParent();
        }

        public void SetScrollerIcon(string name)
        {
            if (name != null)
            {
                scroller.addChild(scrollerIcon);
                scrollerIcon.LoadFromGraphicName(name);

                scrollerIcon.X = (scroller.Width - scrollerIcon.Width) / 2;
                scrollerIcon.Y = (scroller.Height - scrollerIcon.Height) / 2;
            }
            else
            {
                scrollerIcon.RemoveFromParent();
            }
        }

        public void SetScrollWidthScale(float scale)
		{
			scrollWidthScale = scale;
		}
		
		/// <summary>
		/// Example with height 450, 18-pixel arrows, no spacing and scale 1: the track sits at Y 18
		/// and is 414 high. The scroller is max(41.4, 22) = 41.4 high, minScrollPos is 18 and
		/// maxScrollPos is 432 - 41 = 391. At ScrollPercent 0.5 the scroller lands at 18 + 186 =
		/// 204.
		/// </summary>
		public void SetHeight(int height, int scrollBarWidth = 0, int buttonYSpacing = 0)
		{
			if (downArrowRotated)
				downArrow.Y = height;
			else
				downArrow.Y = height - arrowHeight;
			scrollBar.Y = arrowHeight + buttonYSpacing;
			scrollBar.Height = height - 2 * (arrowHeight + buttonYSpacing);
			scrollBar.Width = scrollBarWidth == 0 ? arrowWidth * scrollWidthScale : scrollBarWidth;
			scrollBar.X = (upArrow.Width / 2) - (scrollBar.Width / 2);
			
            int minScrollerHeight = 22;
            scroller.Height = Mathf.Max(scrollBar.Height * 0.1f, minScrollerHeight);
			scroller.Width = scrollBarWidth == 0 ? arrowWidth * scrollWidthScale : scrollBarWidth;
			// With no arrows attached, the scroller is left-aligned instead of centred on the
			// arrow width.
			scroller.X = upArrow.HasParent ? (upArrow.Width / 2) - (scroller.Width / 2) : 0;
			
			minScrollPos = (int)scrollBar.Y;
			maxScrollPos = (int)(scrollBar.Height + scrollBar.Y) - (int)scroller.Height;
			
			scroller.Y = minScrollPos + (int)((maxScrollPos - minScrollPos) * pane.ScrollPercent);

            scrollerIcon.X = (scroller.Width - scrollerIcon.Width) / 2;
            scrollerIcon.Y = (scroller.Height - scrollerIcon.Height) / 2;
        }
		
		/// <summary>
		/// Turns a flick on the scroller into pane velocity, scaled by dragFactor so that reverse
		/// and touch drags push the other way. Horizontal panes use the x component and vertical
		/// ones use the negated y component.
		/// </summary>
		public void Flicked(Drawable d, Vector2 v)
		{
			if (!AllowScroll) return;
			if (scrolledPassedEnds) return;

            if (pane.Horz)
            {
                pane.AddScrollVelocity(v.x * dragFactor * 100);
            }
            else
            {
			    pane.AddScrollVelocity(-v.y * dragFactor * 100);
            }
		}
		
		/// <summary>
		/// Example: with a scroll height of 1000, perWheelPercent is 66 / 10 / 100 = 0.066. A
		/// velocity of 1 then subtracts 0.66 from the percent, a jump of 660 pixels, before the
		/// result is clamped to 0..1.
		/// </summary>
		public void MouseWheel(float velocity)
		{
			if (!AllowScroll) return;

            float totalScroll = pane.GetScrollHeight();
            float scrollFactor = totalScroll / 100;
            float movementAmount = 66;
            float perWheelPercent = (movementAmount / scrollFactor) / 100;
            float currentScrollPercent = pane.ScrollPercent;
            float newScrollPercent = currentScrollPercent + -velocity * perWheelPercent * 10f;
            newScrollPercent = Mathf.Max(0f, Mathf.Min(1f, newScrollPercent));
            pane.SetScrollPercent(newScrollPercent);

            if (!showWhenStill)
			{
				ShowScroller();
			}
		}

        public void ScrollLeft()
        {
            pane.ScrollLeft();
        }
        public void ScrollRight()
        {
            pane.ScrollRight();
        }
        public void ScrollUp()
        {
            pane.ScrollUp();
        }
        public void ScrollDown()
        {
            pane.ScrollDown();
        }

        public bool StopDragging
        {
            get { return stopDragging; }
            set { stopDragging = value; }
        }
		
		/// <summary>
		/// Records the mouse and scroller positions as the drag origin, stops pane momentum so it
		/// does not fight the drag, and resets to a plain drag. BeginTouchScroll and
		/// BeginDragScrollReverse call this first and then change dragFactor.
		/// </summary>
		public void BeginDragScroll(Drawable d)
		{
			if (!AllowScroll) return;
			dragStartMouseY = (int)MouseUpdater.MousePos.y;
			dragStartY = (int)scroller.Y;
			
			
			dragStartMouseX = (int)MouseUpdater.MousePos.x;
			dragStartX = (int)scroller.X;
			
			dragging = true;
			EnterFrameManager.Instance.Add(this, Update);

            pane.SetScrollVelocity(0);
			dragFactor = 1;
			touchDragging = false;
		}
		
		/// <summary>
		/// Inverts the drag direction and makes Update scale pointer travel by track range over
		/// scroll height. Example: with a 373-pixel range and a scroll height of 746, moving 100
		/// pixels shifts the scroller 50, and 50 / 373 of 746 moves the content 100, matching the
		/// pointer.
		/// </summary>
		public void BeginTouchScroll(Drawable d)
		{
			if (!AllowScroll) return;
			BeginDragScroll(d);
			dragFactor = -1;
			touchDragging = true;
		}
		
		public void BeginDragScrollReverse(Drawable d)
		{
			if (!AllowScroll) return;
			BeginDragScroll(d);
			dragFactor = -1;
		}
		
		private float dragFactor = 1f;
        /// <summary>
        /// While the button is held, pointer travel since the drag began sets both the scroller
        /// position and the pane percent. On release, the drag ends, the pane is brought back into
        /// range and Update unregisters itself.
        /// </summary>
        public void Update(float timeElapsed)
        {
			if (!AllowScroll) return;

            if (dragging)
            {
                if (Input.GetMouseButton(0) && !stopDragging)
                {
                    int diff = (int)((MouseUpdater.MousePos.y - dragStartMouseY) * dragFactor);
                    if (pane.Horz)
                    {
                        diff = (int)((MouseUpdater.MousePos.x - dragStartMouseX) * dragFactor);
                    }

                    var scrollRange = maxScrollPos - minScrollPos;
                    // The percent below divides by the range, so a track with no range ends the
                    // drag at once.
                    if (scrollRange == 0)
                    {
                        dragging = false;
                        stopDragging = false;
                        pane.EnsureScrollPositionValid();
                        EnterFrameManager.Instance.Remove(this);
                        return;
                    }
                    if (touchDragging)
                    {
                        float totalScroll = pane.GetScrollHeight();
                        diff = (int)Mathf.Round(diff * (scrollRange / totalScroll));
                    }

                        // The scroller itself is clamped to the track, but dragScrollPos below
                        // keeps the unclamped offset so the pane can be pulled a little past its
                        // ends.
                        scroller.Y = dragStartY + diff;
                    if (scroller.Y < minScrollPos)
                    {
                        scroller.Y = minScrollPos;
                    }
                    if (scroller.Y > maxScrollPos)
                    {
                        scroller.Y = maxScrollPos;
                    }

                    scrollerIcon.X = (scroller.Width - scrollerIcon.Width) / 2;
                    scrollerIcon.Y = (scroller.Height - scrollerIcon.Height) / 2;

                    float dragScrollPos = (dragStartY + diff - minScrollPos);

                    scrolledPassedEnds = false;
                    if (dragScrollPos < 0 || dragScrollPos > scrollRange)
                    {
                        scrolledPassedEnds = true;

                        // Overshoot is compressed logarithmically. 45 pixels past an end gives (1
                        // + log10(50 / 50)) * 3 = 3 pixels on a vertical pane and 20 on a
                        // horizontal one, so pulling further gains less and less.
                        float phantomScrollAmount = (dragScrollPos > scrollRange ? dragScrollPos - scrollRange : Mathf.Abs(dragScrollPos));

                        if (pane.Horz)
                        {
                            phantomScrollAmount = (1 + Mathf.Log10((5 + phantomScrollAmount) / 50f)) * 20;
                        }
                        else
                        {
                            phantomScrollAmount = (1 + Mathf.Log10((5 + phantomScrollAmount) / 50f)) * 3;
                        }
						dragScrollPos = dragScrollPos > scrollRange ? scrollRange + phantomScrollAmount : -phantomScrollAmount;
                    }
                    // Percents below 0 or above 1 reach the pane only while overshooting, and the
                    // release branch reads them to choose which end to return to. A drag with zero
                    // travel leaves the pane unchanged.
                    float scrollPct = dragScrollPos / scrollRange;
					if (diff != 0)
	                    pane.SetScrollPercent(scrollPct);

					if (!showWhenStill)
					{
						ShowScroller();
					}
				}
                else
                {
                    dragging = false;
                    if (scrolledPassedEnds)
                    {
                        if (pane.ScrollPercent < 0)
                        {
                            pane.ScrollToPercent(0, false);
                        }
                        if (pane.ScrollPercent > 1)
                        {
                            pane.ScrollToPercent(1, false);
                        }
                    }
                    else
                    {
                        pane.EnsureScrollPositionValid();
                    }
                    stopDragging = false;
                    EnterFrameManager.Instance.Remove(this);
                }
            }
        }
		
		/// <summary>
		/// Ignored while dragging, since Update places the scroller itself then. The percent is
		/// clamped so an overshooting pane cannot push the scroller off the track.
		/// </summary>
		public void ScrollPaneScrolled(ScrollPaneBase s)
		{
			if (!dragging)
			{
				float percent = Mathf.Clamp(pane.ScrollPercent, 0, 1);
				scroller.Y = minScrollPos + (int)((maxScrollPos - minScrollPos) * percent);
	
                scrollerIcon.X = (scroller.Width - scrollerIcon.Width) / 2;
                scrollerIcon.Y = (scroller.Height - scrollerIcon.Height) / 2;
            }
		}
		
		/// <summary>
		/// If the scroller is hidden, it fades in over 0.15. Every call also starts fadeTimer with
		/// 1, and the timer's callback fades the scroller out over 0.15 and marks it hidden.
		/// </summary>
		private void ShowScroller()
		{
			if (!showingScroller)
			{
				fadeTween.Init((a) =>
				{
					scroller.Alpha = a;
				}, SimpleTween.EaseLinear, scroller.Alpha, 1, 0.15f);
				showingScroller = true;
			}
			fadeTimer.Start(1, () =>
			{
				fadeTween.Init((a) =>
				{
					scroller.Alpha = a;
				}, SimpleTween.EaseLinear, scroller.Alpha, 0, 0.15f);
				showingScroller = false;
			});
		}
	}
}
