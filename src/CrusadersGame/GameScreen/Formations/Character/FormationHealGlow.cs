/*
 * Adds a tint effect to every hero graphic in the formation and drives them all from one tween. Go
 * attaches the effects and starts the tween. UpdateGlow sets the tint each frame, and Done
 * detaches the effects and empties the table so the next Go starts fresh.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Display.LiveEffects;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen.Formations.Character
{
	/// <summary>
	/// A green glow that swells and fades on every hero in the formation over 0.6 s, then is taken
	/// off again.
	/// </summary>
	public class FormationHealGlow
	{
		private static readonly Color glowColor = new Color(0.5f, 1f, 0.5f, 1f);
		private CrusadersGameController controller;
		/// <summary>
		/// The table is keyed by hero graphic, so a Go while a glow is still running reuses that
		/// hero's effect instead of adding a second.
		/// </summary>
		private Dictionary<Drawable, BasicTintEffect> glows = new Dictionary<Drawable, BasicTintEffect>();
		private SimpleTween tween = new SimpleTween();

		public FormationHealGlow(CrusadersGameController controller)
		{
			this.controller = controller;
		}

		public void Go()
		{
			foreach (FormationSlot slot in controller.Formation.Slots)
			{
				// Slots without a hero are skipped.
				if (slot.HasHero && !glows.ContainsKey(slot.HeroGraphic.HeroGraphic))
				{
					BasicTintEffect glow = new BasicTintEffect();
					slot.HeroGraphic.HeroGraphic.AddLiveEffect(glow);
					glows.Add(slot.HeroGraphic.HeroGraphic, glow);
				}
			}
			// The tween runs t from 0 to π over 0.6 s. Sin(t) rises from 0 to 1 at 0.3 s and falls
			// back to 0, so the glow swells and fades in one pass.
			tween.Init(UpdateGlow, SimpleTween.EaseLinear, 0, Mathf.PI, 0.6f);
			tween.OnFinish = Done;
		}

		private void UpdateGlow(float t)
		{
			float strength = Mathf.Sin(t);
			foreach (BasicTintEffect glow in glows.Values)
			{
				// At strength 1 the tint is the full green glow and value rises by 0.3. At
				// strength 0 the tint is white with no extra value, so the hero looks as it does
				// without the effect.
				glow.Tint = Color.Lerp(Color.white, glowColor, strength);
				glow.HSVPostAddProperty.Value = new Vector3(0, 0, strength * 0.3f);
			}
		}

		private void Done()
		{
			foreach (var pair in glows)
			{
				pair.Key.RemoveLiveEffect(pair.Value);
			}
			glows.Clear();
		}
	}
}
