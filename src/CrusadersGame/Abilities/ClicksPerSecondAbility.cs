/*
 * Auto-clicks the area on a repeating timer. The rounded effect amount is clicks per second, so an
 * amount of 4 fires every 0.25 seconds. Finished stops the timer.
 */
using CrusadersGame.GameScreen;
using System;
using CrusadersGame.Effects;
using CrusadersGame.Actions;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Abilities
{
	public class ClicksPerSecondAbility : EffectAction
	{
		private SimpleTimer timer;

		public ClicksPerSecondAbility()
		{
		}
		
		protected override void ExecuteInternal()
		{
			int cps = (int)Math.Round(baseEffectKey.GetSampleEffectAmount());

			timer = new SimpleTimer(1f / cps, Click, true);
		}

		protected void Click()
		{
			controller.Area.DoAutoClick();
		}

		public override void Finished()
		{
			timer.Stop();
		}
	}
}
