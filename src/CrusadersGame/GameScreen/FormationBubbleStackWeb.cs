/*
 * Arranges indicators in a grid of columns three high, filling each column upward before starting
 * a new column further left. Indices follow arrival order and are shifted down on removal, after
 * which every bubble slides to its new cell.
 */
namespace CrusadersGame.GameScreen
{
	using System;
	using CrusadersGame.FormationEffectIndicators;
	using System.Collections.Generic;

	public class FormationBubbleStackWeb : FormationBubbleStack
	{
		private static readonly double InitialAngle = 12.0 / 180.0 * Math.PI;
		private static readonly double BubbleRadius = 80.0;


		HashSet<FormationSlotEffectIndicator> bubbles = new HashSet<FormationSlotEffectIndicator>();

		public FormationBubbleStackWeb()
		{
		}

		public override void AddBubble(FormationSlotEffectIndicator bubble)
		{
			if (!bubbles.Contains(bubble))
			{
				bubble.BubbleIndex = bubbles.Count;

				bubbles.Add(bubble);


				addChild(bubble);
				// The bubble starts at the previous index's cell and slides into its own.
				bubble.X = BubblePosX(bubble.BubbleIndex - 1);
				bubble.Y = BubblePosY(bubble.BubbleIndex - 1);
				bubble.MoveTo(BubblePosX(bubble.BubbleIndex), BubblePosY(bubble.BubbleIndex));

			}
		}

		public override void RemoveBubble(FormationSlotEffectIndicator bubble)
		{
			if (bubbles.Contains(bubble))
			{
				bubbles.Remove(bubble);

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
			bubbles.Clear();
		}

		private void LayoutBubbles()
		{
			foreach (FormationSlotEffectIndicator b in bubbles)
			{
				b.MoveTo(BubblePosX(b.BubbleIndex), BubblePosY(b.BubbleIndex));
			}
		}

		private double BubbleAngle(int index)
		{
			return index * 10.0 / 180.0 * Math.PI + InitialAngle;
		}

		private float BubblePosX(int index)
		{
			int gridIndex = (int)Math.Floor(index / 3.0);
			var j = index % 3;



			// Column = index / 3, stepping 22 px left from -65. Index 4 gives column 1, so X =
			// -87.
			return -65 - 22 * gridIndex;
		}


		private float BubblePosY(int index)
		{
			int gridIndex = (int)Math.Floor(index / 3.0);
			var j = index % 3;

			// Row = index % 3, stepping 22 px up. Index 4 gives row 1, so Y = -22.
			return j * (-22);
		}
	}
}
