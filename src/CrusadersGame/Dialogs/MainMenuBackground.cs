/*
 * Builds a tall decorative panel for the main menu by stacking copies of one chunk graphic in left
 * and right columns, mirrored so that each pair faces inward. The chunks alternate between upright
 * and vertically flipped. A black fill then covers the gap between the two columns. Chunks are
 * kept in a list and reused by index across calls to Layout.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

using UnityGameEngine.Display;

namespace CrusadersGame.Dialogs
{
	public class MainMenuBackground : Drawable
	{
		protected List<Drawable> backgroundChunks = new List<Drawable>();
		protected Drawable middleFill = new Drawable();
		
		protected float alpha = 0.70f;

		public MainMenuBackground()
		{
			addChild(middleFill);
		}

		public void Layout(int width, int height)
		{
			// Every chunk is detached first, and only the ones the loop reaches are re-added, so
			// extra chunks from a taller earlier layout stay in the list but off screen.
			backgroundChunks.ForEach((Drawable bg) => { bg.RemoveFromParent(); });

			int size = 0;
			// The loop runs until the stack reaches height + 35 and stops only on an even index,
			// so chunks always come in left/right pairs. There are at least two. For example, with
			// height 100 and chunk height 60, size goes 60, then 120, then 180, and the loop stops
			// at i = 6 after six chunks.
			for (int i = 0; size < height + 35 || i % 2 != 0; i++)
			{
				if(backgroundChunks.Count <= i)
				{
					backgroundChunks.Add(new Drawable("MainMenuBackgroundChunk"));
				}
				addChild(backgroundChunks[i]);

				if (i % 4 == 0)
				{
					backgroundChunks[i].ScaleX = 1;
					backgroundChunks[i].ScaleY = 1;
					
					backgroundChunks[i].X = 0;
					backgroundChunks[i].Y = size;
				}
				else if (i % 4 == 1)
				{
					backgroundChunks[i].ScaleX = -1;
					backgroundChunks[i].ScaleY = 1;

					backgroundChunks[i].X = width;
					backgroundChunks[i].Y = size - 30;
					// Abs keeps the step positive even if Height comes back negative for a flipped
					// chunk.
					size += (int)Math.Abs(backgroundChunks[i].Height);
				}
				else if(i % 4 == 2)
				{
					backgroundChunks[i].ScaleX = 1;
					backgroundChunks[i].ScaleY = -1;

					backgroundChunks[i].X = 0;
					backgroundChunks[i].Y = size + Mathf.Abs(backgroundChunks[i].Height);
				}
				else if (i % 4 == 3)
				{
					backgroundChunks[i].ScaleX = -1;
					backgroundChunks[i].ScaleY = -1;

					backgroundChunks[i].X = width;
					backgroundChunks[i].Y = size + Mathf.Abs(backgroundChunks[i].Height) - 30;
					size += (int)Math.Abs(backgroundChunks[i].Height);
				}
			}

			float alpha = 0.7f;
			backgroundChunks.ForEach((Drawable bg) => { bg.Alpha = alpha; });
			middleFill.Alpha = alpha;
			// The fill is re-added after the chunks so that it is the last child.
			middleFill.RemoveFromParent();
			addChild(middleFill);

			// The fill spans the space between the two columns. It starts at the higher of the
			// first two chunks, which is the right chunk at -30, and is as tall as the stack.
			middleFill.GetSprite().SetAsBox((int)(width - backgroundChunks[0].Width * 2), size, Color.black, Color.black);
			middleFill.X = backgroundChunks[0].X + backgroundChunks[0].Width;
			middleFill.Y = Math.Min(backgroundChunks[0].Y, backgroundChunks[1].Y);
		}
	}
}
