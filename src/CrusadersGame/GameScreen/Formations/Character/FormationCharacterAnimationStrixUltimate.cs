/*
 * Runs a hero's ultimate transformation. First, strix_ultimate effects already active on the hero
 * are ended. If any has an active handler, Start waits for that handler's return event before
 * going on. It then plays the ultimate animation, switches the hero's graphic override to a
 * randomly chosen variant's graphic, and plays the animation again on the slot graphic. Finally it
 * applies a new strix_ultimate effect whose handler signals when to Complete. strixUlt guards so
 * that the effect is applied at most once per Start, and Deactivate applies it if the animation is
 * cut short.
 */
using System;
using System.Collections.Generic;
using CrusadersGame.Defs;
using CrusadersGame.Effects;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen.Formations.Character
{
	public class FormationCharacterAnimationStrixUltimate : FormationCharacterAnimation
	{
		/// <summary>
		/// True while Start is waiting on a previous handler's OnReturnedFromUltimate before
		/// continuing.
		/// </summary>
		public bool WaitingForCompletion;
		
		private int? oldCharacterOverride;
		private StrixUltimateHandler.RandomUltimateVariant option;
		private Hero hero;
		private CrusadersGameController controller;
		private Effect strixUlt;

		private HashSet<EffectKey> tmpOldStrixEffects = new HashSet<EffectKey>();

		
		public FormationCharacterAnimationStrixUltimate(FormationCharacter parentCharacter) : base(parentCharacter)
		{
		}

		public void Start(CrusadersGameController controller, Action<bool> doneCallback)
		{
			this.controller = controller;
			this.doneCallback = doneCallback;
			option = StrixUltimateHandler.GetRandomVariant();

			hero = character.ParentSlot.GetHero();
			oldCharacterOverride = hero.OverrideHeroGraphic;

			strixUlt = null;
			WaitingForCompletion = false;
			base.Start();

			tmpOldStrixEffects.Clear();
			// Takes a snapshot of the keys, so the loop walks a fixed set while effects are
			// finished or unapplied.
			tmpOldStrixEffects.AddRange(hero.EffectKeys.GetEffectsByKey("strix_ultimate", EffectKeyCollection.ParentMode.DontIncludeParents));
			foreach (var key in tmpOldStrixEffects)
			{
				if (!key.IsEffectKeyAdded) continue;

				var strixHandler = key.ParentEffectKeyHandler.GetActiveEffectKeyHandler<StrixUltimateHandler>(controller, false);
				if (strixHandler != null)
				{
					// Only the first active handler is subscribed, but every handler is told to
					// finish.
					if (!WaitingForCompletion)
					{
						WaitingForCompletion = true;
						strixHandler.OnReturnedFromUltimate += ContinueStart;
					}

					strixHandler.FinishAttack();
				}
				else
				{
					// Keys without an active handler are removed directly.
					key.ParentEffect.UnApply();
				}
			}

			tmpOldStrixEffects.Clear();

			if (!WaitingForCompletion)
			{
				ContinueStart();
			}
		}

		private void ContinueStart()
		{
			PlayWithCallback.Play(character.HeroGraphic, hero.Def.AnimationFrames.Ultimate, CompleteTransitionStart, Drawable.PlayMode.Forwards);
		}

		private void CompleteTransitionStart(bool animationFinished)
		{
			// change graphic, get ready for the poof
			expectingHeroGraphicChange = true;
			hero.SetOverrideHeroGraphic(option.AlternateCharacterGraphic);
			expectingHeroGraphicChange = false;

			if (hero.Slot != null)
			{
				PlayWithCallback.Play(hero.Slot.HeroGraphic.HeroGraphic, hero.Def.AnimationFrames.Ultimate, CompleteTransitionEnd, Drawable.PlayMode.Forwards);
			}
			else
			{
				// apply the effect if we're not in a slot, otherwise we'll let the anim signal when to apply it
				DoEffect(Complete); 
			}

		}
		
		private void CompleteTransitionEnd(bool animationFinished)
		{
			DoEffect(Complete);
		}
		
		private void DoEffect(Action effectAnimationFinished)
		{
			// Once the effect exists, further calls only run the callback, so Deactivate after a
			// normal finish applies nothing new.
			if (strixUlt != null)
			{
				if (effectAnimationFinished != null)
					effectAnimationFinished();
				return;
				
			}
			// The effect definition carries the chosen variant's index.
			EffectDef def = EffectDef.GetEffectDefFromString("strix_ultimate", new Dictionary<string, object>() {{"index", option.Index}});
			strixUlt = new Effect(controller, hero, def, hero) { Owner = hero };
			strixUlt.CheckRequirementsAndApply();

			var handler = strixUlt.BaseEffectKey.GetActiveEffectKeyHandler<StrixUltimateHandler>(controller, false);
				
			if (handler == null)
			{
				// effect wasn't added yet? Try going back out anyways after we put in the wizard graphic
				if (effectAnimationFinished != null) 
					effectAnimationFinished();
				return;
			}

			handler.AddAnimationCallback(effectAnimationFinished);
		}

		protected override void Deactivate(bool finished)
		{
			// A null callback applies the effect if it was not applied yet, without asking for
			// completion.
			DoEffect(null);
			base.Deactivate(finished);
		}

	}
}
