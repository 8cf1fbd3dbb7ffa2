/*
 * Defines an arrow projectile that sets its own speed, blur line and graphic ID and otherwise
 * leaves flight to the base Projectile.
 */
using System;
using UnityGameEngine;
using UnityGameEngine.Display;
using UnityEngine;
using UnityGameEngine.Utilities;
using CrusadersGame.Defs;
using CrusadersGame.GameUtils;
using CrusadersGame.Effects;

namespace CrusadersGame.GameScreen
{
	public class SailorArrow : Projectile
	{
		public SailorArrow() : base()
		{
			Speed = 2533;
			BlurLine = true;
			GraphicID = 225;
		}

		/// <summary>
		/// Adds nothing to the base behaviour.
		/// </summary>
		public override void Go(CrusadersGameController controller, Target target, Drawable parentClip, Action onDone)
		{
			base.Go(controller, target, parentClip, onDone);
		}
	}
}
