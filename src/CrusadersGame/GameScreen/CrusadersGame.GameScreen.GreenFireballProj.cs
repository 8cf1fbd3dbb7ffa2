/*
 * Fires a green fireball that grows as it travels. Once the move tween's value passes 0.5, a
 * second flame sprite is overlaid, and that sprite is removed on arrival. Go sets the impact
 * graphic name and builds the projectile sprite only once.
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
	public class GreenFireball : Projectile
	{
		private Drawable enlargedFlame = new Drawable(2655);
		private ParticleSystem smokeTrail = new ParticleSystem();
		
		public GreenFireball ()
		{
			Speed = 1200;
		}
		
		public override void Go(CrusadersGameController controller, Target target, Drawable parentClip, Action onDone)
		{
			base.Go(controller, target, parentClip, onDone);
			
			ImpactGraphicName = "Effect_GreenFireballHit";
			
			if (projectileGraphic == null)
			{
				projectileGraphic = new Drawable("Effect_GreenFireball_projectile");
				addChild(projectileGraphic);
				projectileGraphic.gotoAndPlay(0, Drawable.PlayMode.Forwards);
			}

			// Reset so the halfway check in UpdateMove fires once per shot.
			prevVal = 0;
		}

		private float prevVal;

		protected override void UpdateMove (float val)
		{
			base.UpdateMove (val);

			// Scale is 1 + val, so val 0.5 gives 1.5 on both sprites.
			float maxScale = 1f + val;

			projectileGraphic.ScaleY = maxScale;
			projectileGraphic.ScaleX = maxScale;

			enlargedFlame.ScaleY = maxScale;
			enlargedFlame.ScaleX = maxScale;

			// Triggers only on the frame where val steps across 0.5.
			if (prevVal < 0.5 && val > 0.5)
			{
				enlargedFlame.gotoAndPlay(0, Drawable.PlayMode.Forwards);
				addChild(enlargedFlame);
			}
			prevVal = val;
		}

		protected override void MoveComplete()
		{
			removeChild(enlargedFlame);
			
			base.MoveComplete();
		}
		
		protected override void AddTrail()
		{
		}
	}
}
