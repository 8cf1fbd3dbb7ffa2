/*
 * Runs one player ability. Init stores the controller and def and reads the buffed duration, so it
 * must run before ExecuteAbility. ExecuteAbility applies the main effect for the active hero.
 * Instant abilities then end at once. Timed ones register Update with the frame manager and apply
 * any extra effect strings. Update counts down and calls Done, which unregisters, unapplies every
 * effect and raises OnDone.
 */
using CrusadersGame.Actions;
using CrusadersGame.Defs;
using CrusadersGame.Effects;
using CrusadersGame.GameScreen;
using CrusadersGame.GameUtils;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
 
namespace CrusadersGame.Abilities
{
	public class Ability : IEffectSource, ICrusadersObject
	{
		protected AbilityDef def;
		private List<Effect> additionalEffects = new List<Effect>();
		protected bool hasTimer;
		protected int duration;
		private Effect abilityEffect;
		protected CrusadersGameController controller;
		protected ActiveCampaignData activeCampaignData;
		public Action<Ability> OnDone;
		private double durationLeft;

		public Ability()
		{
		}

		public AbilityDef Def
		{
			get
			{
				return def;
			}
		}

		public void Init(CrusadersGameController controller, AbilityDef def)
		{
			this.controller = controller;
			activeCampaignData = controller.ActiveCampaignData;
			this.def = def;
			// The stored duration is the buffed value from the ability handler, not the raw def
			// value.
			duration = activeCampaignData.UserData.AbilityHandler.GetBuffedDurationTime(def);
			// Only non-instant abilities get a countdown and extra effects.
			hasTimer = !def.IsInstant;
		}

		public void ExecuteAbility()
		{
			Hero a = activeCampaignData.UserData.AbilityHandler.GetActiveHeroForAbility(def.ID);
			abilityEffect = new Effect(controller, this, def.EffectDef, a);
			abilityEffect.Name = def.Name;
			abilityEffect.Owner = a;
			// The handler's current bonus for this ability scales the main effect.
			abilityEffect.SetStaticBonusMult(activeCampaignData.UserData.AbilityHandler.GetCurrentBonus(def.ID));
			abilityEffect.CheckRequirementsAndApply();
			if (hasTimer)
			{
				durationLeft = duration;
				// Registration is keyed by this instance, which is why Done can remove it with
				// only this.
				EnterFrameManager.Instance.Add(this, Update);
				AddAdditionalEffects();
			}
			else
			{
				Done();
			}
		}

		private void AddAdditionalEffects()
		{
			List<string> additionalEffectStrings = activeCampaignData.UserData.AbilityHandler.GetAdditionalEffectStrings(controller, def);

			foreach (string effectString in additionalEffectStrings)
			{
				Effect effect = new Effect(controller, this, EffectDef.GetEffectDefFromString(effectString), activeCampaignData);
				effect.Name = def.Name;
				// Extra effects are owned by the same hero as the main effect, so abilityEffect
				// must already exist here.
				effect.Owner = abilityEffect.Owner;
				effect.CheckRequirementsAndApply();
				additionalEffects.Add(effect);
			}
		}

		private void Done()
		{
			// Instant abilities were never registered, so they skip removal.
			if (hasTimer)
				EnterFrameManager.Instance.Remove(this);

			abilityEffect.UnApply();

			foreach (Effect additionalEffect in additionalEffects)
			{
				additionalEffect.UnApply();
			}
			// Clearing keeps a later run from unapplying these effects a second time.
			additionalEffects.Clear();
			if (OnDone != null)
				OnDone(this);
		}

		public void Update(float timeElapsed)
		{
			// After Done, durationLeft is at or below zero, so any further frames are ignored. For
			// example, a 10-second duration with 0.5-second frames ends on the twentieth frame.
			if (durationLeft > 0)
			{
				durationLeft -= timeElapsed;
				if (durationLeft <= 0)
					Done();
			}
		}
	}
}
