/*
 * Matches Flurry in speed and impact graphic but draws no blur line and uses another graphic.
 * Movement and finishing come from Projectile, and no trail is added.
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
	public class HolyWeapon : Projectile
	{
		public HolyWeapon ()
		{
			Speed = 2200;
			
			BlurLine = false;
			GraphicID = 1984;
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
		
		protected override void AddTrail()
		{
		}
	}
}
