/*
 * Draws a trail of sparkles that walks clockwise around the edge of a rectangle, reusing a fixed
 * pool of 45 additive sprites. Start hooks Update into the per-frame manager. On each frame every
 * sprite spins and fades, and every 0.05 seconds the next sprite in turn is reset at the walker's
 * position, which then advances 8 pixels.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Display;

namespace CrusadersGame.GameScreen.VisualEffects
{
	public class BoxSparkle : Drawable
	{
		List<Drawable> particles = new List<Drawable>();
		Rect box;

		int dx = 1, dy;
		System.Random r = new System.Random();
		int px;
		int py;
		int pi;

		public bool Active;

		float timeToNext;

		public BoxSparkle(String graphicName, Rect box)
		{
			this.box = box;
			for (int i = 0; i < 45; ++i)
			{
				particles.Add(new Drawable(graphicName));
				particles[i].GetSprite().Additive = true;
			}
		}

		public void SetRect(Rect box)
		{
			this.box = box;
		}


		#region Methods

		public void Start()
		{
			EnterFrameManager.Instance.Add(this, Update);
			Active = true;
		}

		public void Stop()
		{
			if (!Active)
				return;
			EnterFrameManager.Instance.Remove(this);
			Active = false;
		}

		public void Update(float timeElapsed)
		{
			for (int i = 0; i < 45; ++i)
			{
				particles[i].Rotation += 1;

				// Alpha and scale drop by 0.2 per second, so a freshly placed sprite fades out
				// over about five seconds. Rotation grows by one per frame rather than by elapsed
				// time.
				particles[i].Alpha -= 0.2f * timeElapsed;
				particles[i].ScaleX -= 0.2f * timeElapsed;
				particles[i].ScaleY = particles[i].ScaleX;
			}

			// timeToNext starts at 0, so the first update places a sprite at once.
			timeToNext -= timeElapsed;
			if (timeToNext < 0)
				timeToNext = 0.05f;
			else
				return;

			var p = particles[pi];
			p.Alpha = 1f;

			++pi;
			if (pi == particles.Count)
				pi = 0;

			// Removing and re-adding the sprite puts it on top of the others.
			p.rotation += (float) r.NextDouble()*180f;
			removeChild(p);
			addChild(p);
			p.X = px;
			p.Y = py;
			p.ScaleX = 1f;
			p.ScaleY = p.ScaleX;

			px += dx*8;
			py += dy*8;

			// The walker starts at (0,0) heading right. At each corner the position is clamped and
			// the direction turns right, down, left, then up. With a width of 100, px goes from 96
			// to 104, is clamped to 100, and the walker heads down.
			if(px > box.width)
			{
				dx = 0;
				dy = 1;
				px = (int) box.width;
			}
			if(py > box.height)
			{
				dy = 0;
				dx = -1;
				py = (int) box.height;
			}

			if(px < 0)
			{
				dy = -1;
				dx = 0;
				px = 0;
			}
			if(py < 0)
			{
				dy = 0;
				dx = 1;
				py = 0;
			}

		}
	}
	#endregion
}
