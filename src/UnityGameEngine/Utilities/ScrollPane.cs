/*
 * Lays out Drawables in a grid of cols columns inside itemClip and scrolls them vertically,
 * keeping only the rows near the visible window attached. currentScrollAmount holds the offset,
 * destinationScrollAmount a target and vel the momentum. Update either eases the offset toward the
 * target or applies momentum with braking. It then moves itemClip, recomputes ScrollPercent,
 * refreshes the attached rows and calls ThrowOnScroll. SetScrollPercent and
 * EnsureScrollPositionValid set the offset directly and raise needsUpdate, so the next Update
 * redraws.
 */
using System;
using System.Collections.Generic;

namespace UnityGameEngine.Utilities
{
	using UnityEngine;
	using UnityGameEngine.Display;
	using UnityGameEngine.Core;
	
	public class ScrollPane : ScrollPaneBase
	{
		protected Drawable itemClip = new Drawable();
		
		protected List<Drawable> scrollItems = new List<Drawable>();
		
		protected int linesToShow;
		
		protected int cols;
		
		protected int itemWidth;
		
		protected int itemHeight;
		
		protected int currentScrollLine;
		
		protected int maxScrollLine;
		
		protected float currentScrollAmount;
		
		protected int destinationScrollAmount;
		
		protected int visibleHeight;
		
		public bool RefreshPositions;
		
		private float decelleration = 100;
		
		bool needsUpdate = false;
		
		private float vel = 0;

        public ScrollPane() : base()
        {

        }

		/// <summary>
		/// Only this constructor attaches itemClip and registers Update with EnterFrameManager; the
		/// parameterless constructor and Init do neither.
		/// </summary>
		public ScrollPane(int itemWidth, int itemHeight, int cols, int linesToShow)
		{
			this.linesToShow = linesToShow;
			this.cols = cols;
			this.itemWidth = itemWidth;
			this.itemHeight = itemHeight;
			addChild(itemClip);
			
			ScrollAreaHeight = itemHeight * linesToShow;
			ScrollAreaWidth = itemWidth * cols;
			EnterFrameManager.Instance.Add(this, Update);
		}
		
		/// <summary>
		/// Total scrollable distance: the rows beyond those shown, times the row height. It is 0
		/// when every row fits.
		/// </summary>
		public override int GetScrollHeight()
		{
            return maxScrollLine * itemHeight;
		}
		
		public void Init(int itemWidth, int itemHeight, int cols, int linesToShow)
		{
			this.linesToShow = linesToShow;
			this.cols = cols;
			this.itemWidth = itemWidth;
			this.itemHeight = itemHeight;
			
			UpdateVisible();
		}
		
		public virtual void ClearPane()
		{
			for (int i=0; i<scrollItems.Count; i++)
			{
				itemClip.removeChild(scrollItems[i]);
			}
			scrollItems.Clear();
		}
		
		public virtual void AddItem(Drawable item)
		{
			// Example: with 3 columns, item index 7 goes to row 2, column 1, at (itemWidth, 2 *
			// itemHeight). Eight items make 3 rows, so with 2 lines shown maxScrollLine becomes 1.
			int index = scrollItems.Count;
			
			// row 0 =  0 /  cols
			// row 1 =  (0 + cols) / cols
			// row 2 =  (0 + cols + cols) / cols
			int row = index / cols;
			
			int column = index - cols * row;
			
			int x = column * itemWidth;
			int y = row * itemHeight;
			
			item.X = x;
			item.Y = y;
			
			scrollItems.Add(item);
			
			maxScrollLine = Math.Max(0, (int)Math.Ceiling((float)scrollItems.Count / (float)cols) - linesToShow);
			
			// An item is attached at once only if its index falls inside the current window, both
			// bounds inclusive; the others wait for UpdateVisible.
			if (index >= (currentScrollLine) * cols &&
			    index <= (currentScrollLine + linesToShow) * cols)
			{
				itemClip.addChild(item);
			}
		}
		
		public override void ScrollUp()
		{
			AddScrollVelocity(-100f);
		}
		
		public override void ScrollDown()
		{
			AddScrollVelocity(100f);
		}
		
		public void SetLinesToShowByHeight(int height)
		{
            // The exact height is kept in visibleHeight so UpdateVisible can attach an extra row
            // when one is partly shown. For example, height 130 with 50-pixel items gives 2 lines.
            visibleHeight = height;
			SetLinesToShow((int)Math.Floor((float)height / (float)itemHeight));
		}
		
		public void SetLinesToShow(int linesToShow)
		{
			this.linesToShow = linesToShow;
			RefreshPositions = true;
			
			UpdateVisible();
		}
        
        public virtual void UpdateVisible()
		{
			// tileShim is how many pixels the top row is scrolled past its top edge. Items from
			// clipStart through clipEnd inclusive stay attached, and every other item is detached.
			int visibleLine = (int)Math.Floor(currentScrollAmount / itemHeight);
            int tileShim = (int)currentScrollAmount - visibleLine * itemHeight;

			int clipStart = visibleLine * cols;
			int clipEnd = (visibleLine + linesToShow) * cols;

            // Example: itemHeight 50, scroll 120 and visibleHeight 130 give row 2 with a 20-pixel
            // shim. 130 + 20 exceeds 2 * 50, so one more row is attached.
            if (Math.Max(visibleHeight, linesToShow * itemHeight) + tileShim > linesToShow * itemHeight)
            {
                clipEnd = (visibleLine + linesToShow + 1) * cols;
            }

            for (int i=0; i<scrollItems.Count; i++)
			{
				if (i >= clipStart && i <= clipEnd)
					itemClip.addChild(scrollItems[i]);
				else
				{
					itemClip.removeChild(scrollItems[i]);
				}
			}
		}
		
		public override void SetScrollPercent(float p)
		{
			// Current and destination are set alike, so this jumps with no easing. The percent is
			// not clamped, so values past 0 or 1 from an overshooting drag move the content past
			// its ends.
			destinationScrollAmount = (int)(maxScrollLine * itemHeight * p);
			currentScrollAmount = destinationScrollAmount;
			currentScrollLine = (int)(maxScrollLine * p);
			
			ScrollPercent = p;
			
			needsUpdate = true;
		}
		
		public override void SetScrollVelocity(float vel)
		{
			this.vel = vel;
		}
		
		public override void AddScrollVelocity(float vel)
		{
			this.vel += vel;
			if (this.vel < -1600)
			{
				this.vel = -1600;
			}
			if (this.vel > 1600)
			{
				this.vel = 1600;
			}

			// The braking direction follows the sign of the total velocity, and Update only
			// brakes while vel has that same sign. Example: 1600 stops after about 2.7 s at 600
			// per second squared.
			if (this.vel > 0) decelleration = 600f;
			if (this.vel < 0) decelleration = -600f;
            Debug.Log(vel);
        }

		public override void EnsureScrollPositionValid()
		{
            // Clamps the target into 0..GetScrollHeight(), snaps the current offset to it and
            // recomputes the percent. needsUpdate makes the next Update move itemClip and call
            // ThrowOnScroll.
            float totalScroll = GetScrollHeight();

            float ensuredScroll = Math.Max(0, Math.Min(totalScroll, destinationScrollAmount));
            destinationScrollAmount = (int)ensuredScroll;
            currentScrollAmount = destinationScrollAmount;
            needsUpdate = true;
            ScrollPercent = ensuredScroll / totalScroll;

            // test for NAN
            if (ScrollPercent == float.NaN)
            {
                Debug.Log("Scroll Percent NAN");
            }

            if (ensuredScroll == 0)
            {
                // divide by zero safeguard
                ScrollPercent = 0;
            }
        }

		public void Update(float timeElapsed)
		{
			// The easing branch runs after a direct jump, or when there is no momentum and the
			// offset lags its target. It moves 200 times timeElapsed per call, for example 3.2
			// pixels for 0.016, and stops exactly on the target.
			if ((vel == 0 && currentScrollAmount != destinationScrollAmount) || needsUpdate)
			{
				if (currentScrollAmount > destinationScrollAmount)
				{
					currentScrollAmount -= timeElapsed * 200f;
					if (currentScrollAmount < destinationScrollAmount)
					{
						currentScrollAmount = destinationScrollAmount;
					}
				}
				
				if (currentScrollAmount < destinationScrollAmount)
				{
					currentScrollAmount += timeElapsed * 200f;
					if (currentScrollAmount > destinationScrollAmount)
					{
						currentScrollAmount = destinationScrollAmount;
					}
				}
				if (currentScrollAmount > 0)
				{
					ScrollPercent = currentScrollAmount / (maxScrollLine * itemHeight);
				}
				else
				{
					ScrollPercent = 0;
				}

                // test for NAN
                if (ScrollPercent == float.NaN)
                {
                    Debug.Log("Scroll Percent NAN");
                }

                itemClip.Y = - (int)currentScrollAmount;
				UpdateVisible();
                ThrowOnScroll();
                needsUpdate = false;
			}
			else if (vel != 0)
			{
				// Brakes only while vel still points the way decelleration was chosen, and never
				// past zero.
				if (decelleration > 0 && vel > 0)
				{
					vel -= decelleration * timeElapsed;
					if (vel < 0) vel = 0;
				}
				else if (decelleration < 0 && vel < 0)
				{
					vel -= decelleration * timeElapsed;
					if (vel > 0) vel = 0;
				}
				
				currentScrollAmount += vel * timeElapsed;
				// Momentum ends when the offset reaches either end of the range.
				if (currentScrollAmount <= 0)
				{
					currentScrollAmount = 0;
					vel = 0;
				}
				else if (currentScrollAmount > maxScrollLine * itemHeight)
				{
					currentScrollAmount = maxScrollLine * itemHeight;
					vel = 0;
				}
				
				// The target follows the offset, so once vel reaches 0 the easing branch has
				// nothing left to move.
				destinationScrollAmount = (int)currentScrollAmount;

				if (currentScrollAmount > 0)
				{
					ScrollPercent = currentScrollAmount / (maxScrollLine * itemHeight);
				}
				else
				{
					ScrollPercent = 0;
				}

                // test for NAN
                if (ScrollPercent == float.NaN)
                {
                    Debug.Log("Scroll Percent NAN");
                }
                itemClip.Y = -(int)currentScrollAmount;
                UpdateVisible();
                ThrowOnScroll();
            }
		}
	}
}
