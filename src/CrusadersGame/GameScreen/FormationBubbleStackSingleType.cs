/*
 * Shows the indicators of one buff type as a vertical column of at most four slots, growing up or
 * down from the origin. Each indicator's BubbleIndex is its arrival order, and indices are shifted
 * down on removal so they stay without gaps. Once a fifth indicator arrives, an overflow icon
 * takes the fourth slot and only indices 0–2 stay attached. Removal runs layout again, so hidden
 * indicators reappear as space frees up.
 */
namespace CrusadersGame.GameScreen
{
	using System;
	using UnityGameEngine.Display;
	using System.Collections.Generic;
	using CrusadersGame.Defs;
	using CrusadersGame.FormationEffectIndicators;

	public class FormationBubbleStackSingleType : FormationBubbleStack
	{
		public enum StackLayout
		{
			GrowsUp,
			GrowsDown
		}
		public static readonly int MaxBubbles = 4;
		private Drawable moreIcon;
		private EffectDef.EffectBuffType buffType;
		private StackLayout layout;

		private HashSet<FormationSlotEffectIndicator> bubbles = new HashSet<FormationSlotEffectIndicator>();

		public FormationBubbleStackSingleType(EffectDef.EffectBuffType buffType, StackLayout layout)
		{
			this.buffType = buffType;
			this.layout = layout;

			if (buffType == EffectDef.EffectBuffType.Buff)
				moreIcon = new Drawable("UIPhone_BuffGreen_");
			else
				moreIcon = new Drawable("UIPhone_BuffRed_");
		}

		public EffectDef.EffectBuffType BuffType
		{
			get { return buffType; }
		}

		public int DisplayHeight
		{
			get
			{
				// Height in pixels of the visible column: 10 for each shown slot, plus 7 when the
				// stack is not empty. For example, 6 bubbles give 10*4+7 = 47, and 0 bubbles give
				// 0.
				return (int)(10 * Math.Min(bubbles.Count, MaxBubbles) + (bubbles.Count > 0 ? 7 : 0));
			}
		}

		public override void AddBubble(FormationSlotEffectIndicator bubble)
		{
			if (!bubbles.Contains(bubble))
			{
				bubble.BubbleIndex = bubbles.Count;

				bubbles.Add(bubble);

				if (ShouldShowBubble(bubble))
				{
					addChild(bubble);
					// A new bubble starts one slot back and slides into its own slot. For the
					// first bubble that is index -1, where p = -3.
					bubble.X = BubblePosX(bubble.BubbleIndex - 1);
					bubble.Y = BubblePosY(bubble.BubbleIndex - 1);
					bubble.MoveTo(BubblePosX(bubble.BubbleIndex), BubblePosY(bubble.BubbleIndex));
				}
				else if (bubbles.Count == MaxBubbles + 1)
				{
					// Only the fifth arrival reaches this branch: the overflow icon takes the
					// fourth slot, and the bubble at index 3 is detached.
					addChild(moreIcon);
					moreIcon.X = BubblePosX(MaxBubbles - 1) + 2;
					moreIcon.Y = BubblePosY(MaxBubbles - 1) - 1;

					foreach (FormationSlotEffectIndicator b in bubbles)
					{
						if (!ShouldShowBubble(b))
						{
							b.RemoveFromParent();
						}
					}
				}
			}
		}

		public override void RemoveBubble(FormationSlotEffectIndicator bubble)
		{
			if (bubbles.Contains(bubble))
			{
				bubbles.Remove(bubble);

				// Dropping back to four means every bubble fits again, so the overflow icon is
				// taken away.
				if (bubbles.Count == MaxBubbles)
				{
					moreIcon.RemoveFromParent();
				}

				foreach (FormationSlotEffectIndicator b in bubbles)
				{
					if (b.BubbleIndex > bubble.BubbleIndex)
						b.BubbleIndex--;
				}

				LayoutBubbles();

				bubble.RemoveFromParent();
			}
		}

		public override void Clear()
		{
			foreach (FormationSlotEffectIndicator b in bubbles)
			{
				b.RemoveFromParent();
			}
			moreIcon.RemoveFromParent();

			bubbles.Clear();
		}

		private void LayoutBubbles()
		{
			foreach (FormationSlotEffectIndicator b in bubbles)
			{
				if (ShouldShowBubble(b))
				{
					addChild(b);
					b.MoveTo(BubblePosX(b.BubbleIndex), BubblePosY(b.BubbleIndex));
				}
			}
		}

		private bool ShouldShowBubble(FormationSlotEffectIndicator bubble)
		{
			// With up to four bubbles, all of them show. Beyond four, only indices 0–2 show, and
			// the fourth slot is left to the overflow icon.
			return (bubbles.Count <= MaxBubbles && bubble.BubbleIndex < MaxBubbles)
				|| (bubble.BubbleIndex < (MaxBubbles - 1));
		}

		private float BubblePosX(int index)
		{
			return -10;
		}


		private float BubblePosY(int index)
		{
			var p = index * 10 + 7;
			return layout == StackLayout.GrowsDown ? p : -p;
		}
	}
}
