/*
 * Moves a chest graphic along an elliptical arc, driven by the owner calling Update each frame.
 * Init resets it: it loads the closed and open graphics, scales both to fit a 100x80 box, and sets
 * the angle to -angleRange. Update advances the angle by speed × timeElapsed degrees up to
 * +angleRange. As the angle crosses fixed thresholds it fires OnGlow, swaps in the open clip,
 * fires OnOpen, and finally fires OnComplete.
 */
using UnityEngine;
using System;

using UnityGameEngine.Display;

namespace CrusadersGame.Dialogs.MultiChest
{
	public class ChestFlyAnimation : Drawable
	{
		private float angleRange;
		private float radius;
		private float vertScale;
		private float speed;

		protected float angle;

		public bool InUse;

		public Action<ChestFlyAnimation> OnGlow;
		public Action<ChestFlyAnimation> OnOpen;
		public Action<ChestFlyAnimation> OnComplete;

		protected bool sentGlow;
		protected bool openClipShown;
		protected bool open;
		protected bool setFilter;

		private Drawable holder = new Drawable();

		private Drawable openClip = new Drawable("OpenChestClip");
		protected Drawable graphic = new Drawable();

		public
		ChestFlyAnimation(float angleRange, float radius, float vertScale, float speed)
		{
			addChild(holder);

			this.angleRange = angleRange;
			this.radius = radius;
			this.vertScale = vertScale;
			this.speed = speed;

			openClip.Y = -50;

			addChild(holder);
		}

		public void Init(int graphicID, int openGraphicID)
		{
			while(holder.NumChildren > 0)
			{
				holder.removeChildAt(0);
			}
			graphic.LoadFromGraphicID(graphicID, -1, -1); 
			openClip.LoadFromGraphicID(openGraphicID, -1, -1);

			// Fits the graphic into 100x80 while keeping its aspect ratio. For example, a 200x100
			// graphic gives min(0.5, 0.8) = 0.5. The open clip reuses that scale.
			float scale = Math.Min(100.0f / graphic.Width, 80f / graphic.Height);
			graphic.ScaleX = graphic.ScaleY = scale;
			openClip.ScaleX = openClip.ScaleY = scale;

			holder.addChild(graphic);

			sentGlow = false;
			openClipShown = false;
			open = false;
			setFilter = false;

			// The arc starts at -angleRange and is symmetric about the top point at angle 0.
			angle = -angleRange;

			SetPosition();
		}

		protected void SetPosition()
		{
			holder.X = (float)Math.Sin(angle * Math.PI / 180) * radius;
			// The negative cosine puts angle 0 at the top of the ellipse. For example, with radius
			// 200 and vertScale 0.5, angle -30 gives (-100, -86.6) and angle 0 gives (0, -100).
			holder.Y = (float)(-Math.Cos(angle * Math.PI / 180)) * radius * vertScale;
		}
		
		public void Update(float timeElapsed)
		{
			angle = Math.Min(angleRange, angle + speed * timeElapsed);
			SetPosition();

			// Each one-shot event has its own flag so it fires once per Init. If angleRange is 10
			// or less, the glow fires on the first Update.
			if(!sentGlow && angle > -10)
			{
				if(OnGlow != null)
					OnGlow(this);
				sentGlow = true;
			}
			if(!openClipShown && angle > 0)
			{
				holder.removeChild(graphic);
				holder.addChild(openClip);
				openClipShown = true;
			}
			if(!open && angle > 5)
			{
				open = true;

				if(OnOpen != null)
					OnOpen(this);
			}
			if(!setFilter && angle > 10)
			{
				setFilter = true;
			}
			// No flag guards this, so OnComplete is raised again on every Update after the angle
			// reaches angleRange.
			if(angle >= angleRange)
			{
				if(OnComplete != null)
					OnComplete(this);
			}
		}
	}
}
