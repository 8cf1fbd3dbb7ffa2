/*
 * Strikes from above instead of flying. Go places the bolt at the target's x estimated a third of
 * a second ahead, 130 units above its Y, and plays the bolt animation. A frame event calls
 * DamageFrame, which passes the full damage fraction and adds a hit effect; the animation's end
 * calls Finished.
 */
using System;
using UnityGameEngine.Core;
using UnityGameEngine.Utilities;
using UnityGameEngine.Display;
using static CrusadersGame.Game;
using CrusadersGame.GameScreen.VisualEffects;
using UnityEngine;

namespace CrusadersGame.GameScreen
{
	public class GuidingBolt : Projectile
	{
		public GuidingBolt ()
		{
			Speed = 2000;
			GraphicID = 438;
		}
		
		public override void Go(CrusadersGameController controller, Target target, Drawable parentClip, Action onDone)
		{
			this.parentClip = parentClip;
			this.controller = controller;
			this.OnDone = onDone;
			this.target = target;

			startPos = new Vector2(X, Y);
			targetPos = new Vector2(target.X, target.Y + targetOffsetY);
			
			X = target.EstimatePositionIn (0.33333334f).x;
			Y = target.Y - 130;

			// Holding on the last frame lets AnimationCompleted fire and end the projectile.
			projectileGraphic.StopAtEnd = true;
			projectileGraphic.AnimationCompleted = delegate(Drawable d)
			{
				Completed();	
			};
			projectileGraphic.gotoAndPlay(0, Drawable.PlayMode.Forwards);
			projectileGraphic.SetFrameEvent(0, 6, DamageFrame);
			
			parentClip.addChild(this);
		}

		protected void DamageFrame(Drawable d)
		{
			if (DamageCallback != null)
			{
				DamageCallback(target, 1f, this);
			}
			
			target.AddHitEffect();
		}

		protected void Completed()
		{
			Finished();
		}
	}
}
