/*
 * Configures a fast projectile with a blurred line and fixed graphic and impact IDs; Go and
 * MoveComplete defer entirely to Projectile.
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
	public class Flurry : Projectile
	{
		public Flurry ()
		{
			Speed = 2200;
			
			BlurLine = true;
			GraphicID = 756;
			ImpactGraphicID = 755;
		}

		public override void Go(CrusadersGameController controller, Target target, Drawable parentClip, Action onDone)
		{
			base.Go(controller, target, parentClip, onDone);
		}
		
		protected override void MoveComplete()
		{
			base.MoveComplete();
		}
		
		/// <summary>
		/// Empty, so no particle trail is built for this projectile.
		/// </summary>
		protected override void AddTrail()
		{
		}
	}
}
