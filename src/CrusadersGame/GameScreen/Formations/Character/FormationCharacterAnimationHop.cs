/*
 * Makes a character hop in place in a loop. After a random delay, a looping tween lifts the hero
 * graphic upward. Start returns early while a hop is pending or running, and Deactivate stops both
 * the timer and the tween and puts the graphic back at Y 0.
 */
using System;
using UnityGameEngine.Utilities;
using UnityEngine;

namespace CrusadersGame.GameScreen.Formations.Character
{
	public class FormationCharacterAnimationHop : FormationCharacterAnimation
	{
		SimpleTimer startHopTimer = new SimpleTimer();

		SimpleTween hopTween = new SimpleTween();

		public FormationCharacterAnimationHop(FormationCharacter parentChar) : base(parentChar)
		{

		}

		public override void Start()
		{
			base.Start();
			// A second Start while the timer or the tween is active leaves the running hop alone.
			if (hopTween.Active || startHopTimer.Active)
				return;

			startHopTimer.Stop();
			hopTween.Stop();
			character.HeroGraphic.Y = 0;
			if (character.HeroGraphic.GetSequence() != 0)
			{
				character.HeroGraphic.SetSequence(0, 0, false);
			}
			character.HeroGraphic.gotoAndStop(0);

			// The delay is random between 0 and 0.6, so characters started together hop out of
			// step.
			startHopTimer.Start((float)Utils.RandomDouble() * 0.6f, StartHop, false);
		}

		private void StartHop()
		{
			startHopTimer.Stop();
			hopTween.Init(UpdateHop, HopTween, 0, 25, 1, false);
			hopTween.Loop = true;
		}

		/// <summary>
		/// Each cycle of length d holds a full hop to height c in the first quarter, then a lower
		/// 0.7c hop up to 0.42, then rests at b. With b 0, c 25 and d 1, t 0.125 gives sin(π/2)·25
		/// = 25.
		/// </summary>
		private static float HopTween(float t, float b, float c, float d)
		{
			float jumpStart = 0.25f;
			float jumpEnd = 0.42f;
			t /= d;
			if (t < jumpStart)
			{
				t /= jumpStart;
				return (float)Math.Sin(t * Math.PI) * c + b;
			}
			else if (t < jumpEnd)
			{
				t = (t - jumpStart) / (jumpEnd - jumpStart);
				return (float)Math.Sin(t * Math.PI) * c * 0.7f + b;
			}
			else
			{
				t = (t - jumpEnd) / (1 - jumpEnd);
				return b;
			}
		}

		private void UpdateHop(float v)
		{
			// Negated so that a larger tween value moves the graphic up, toward smaller Y.
			character.HeroGraphic.Y = -v;
		}

		protected override void Deactivate(bool finished)
		{
			startHopTimer.Stop();
			hopTween.Stop();
			character.HeroGraphic.Y = 0;
			base.Deactivate(finished);
		}

		public override void Pause()
		{
			base.Pause();
			startHopTimer.Pause();
			hopTween.Pause();
		}

		public override void Resume()
		{
			base.Resume();
			startHopTimer.Resume();
			hopTween.Resume();
		}
	}
}
