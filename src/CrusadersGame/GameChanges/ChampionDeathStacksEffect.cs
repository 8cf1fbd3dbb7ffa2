/*
 * Gives each champion an effect that grows with every time that champion dies in the current
 * adventure. ApplyEffects loads saved death counts from the adventure-specific data, builds or
 * updates one Effect per hero with deaths, and subscribes to HeroKilled. Each kill increments the
 * hero's count, recomputes that hero's amount and writes all counts back, marking user data dirty.
 * RemoveEffects unsubscribes and unapplies every stored effect.
 */
using System;
using System.Collections.Generic;
using UnityGameEngine.Utilities;
using CrusadersGame.Defs;
using CrusadersGame.Effects;
using CrusadersGame.GameScreen;

namespace CrusadersGame.GameChanges {
	public class ChampionDeathStacksEffect : IActiveGameChange {


		private enum GrowthType {
			Add,
			Mult,
		}

		private CrusadersGameController controller;
		
		private double growthAmount;
		private GrowthType growth;

		private Dictionary<Hero, int> numDeaths = new Dictionary<Hero, int>();
		private Dictionary<Hero, Effect> stackEffects = new Dictionary<Hero, Effect>();

		private Dictionary<string, object> details;

		private EffectDef effectDef;
		private string description;
		private Dictionary<string, object> descriptionData;
		private string name;

		/// <summary>
		/// The "effect" entry is either an effect name string or a details dictionary, and it is
		/// passed to GetEffectDefFromString in the matching form.
		/// </summary>
		public ChampionDeathStacksEffect(Dictionary<string, object> details) :
				base() {
			
			Dictionary<string, object> effectDetails = null;
			string effectName = null;
			if(details["effect"] is string) {
				effectName = (string)details["effect"];
			} else {
				effectDetails = SafeRead.DictStrObj(details, "effect");
			}
			effectDef = EffectDef.GetEffectDefFromString(effectName, effectDetails);
			// Defs that are not data-backed are set up here as formation debuffs that always use
			// the outgoing description.
			if(!effectDef.IsDataBackedEffectDef) {
				effectDef.IsFormationAbility = true;
				effectDef.BuffType = EffectDef.EffectBuffType.Debuff;
				effectDef.UseOutgoingDescriptionAlways = true;
			}

			name = SafeRead.GetString(details, "name");
			growthAmount = SafeRead.Double(details, "growth_amount");
			string growthString = SafeRead.GetString(details, "growth");
			// Any growth value other than "add", including a missing one, uses multiplicative
			// growth.
			switch(growthString) {
				case "add":
					growth = GrowthType.Add;
					break;
				case "mult":
				default:
					growth = GrowthType.Mult;
					break;
			}
			description = SafeRead.GetString(details, "description");
			descriptionData = new Dictionary<string, object>() {
				{ "growth_amount", growthAmount }
			};

			this.details = details;
		}

		/// <summary>
		/// Keeps the controller for later use by UpdateHeroEffect, HeroKilled and RemoveEffects, so
		/// this must be called before them.
		/// </summary>
		public void ApplyEffects(CrusadersGameController controller) {
			this.controller = controller;

			numDeaths.Clear();
			if(controller.UserData.ObjectiveHandler.AdventureSpecificData.ContainsKey("champion_deaths")) {
				Dictionary<int, int> savedDeaths = SafeRead.DictIntInt(controller.UserData.ObjectiveHandler.AdventureSpecificData, "champion_deaths");
				// Saved IDs whose hero cannot be found are dropped.
				foreach(int heroID in savedDeaths.Keys) {
					Hero hero = controller.UserData.HeroHandler.GetHeroByID(heroID);
					if(hero != null) {
						numDeaths[hero] = savedDeaths[heroID];
					}
				}
			}

			foreach(Hero hero in numDeaths.Keys) {
				UpdateHeroEffect(hero);
			}

			controller.ActiveCampaignData.EventDispatcher.HeroKilled += HeroKilled;
		}

		private void UpdateHeroEffect(Hero hero) {
			// Heroes with no recorded deaths get no effect.
			if(numDeaths.ContainsKey(hero) && numDeaths[hero] > 0) {
				Effect effect = null;

				// Each hero's effect is created and applied once; later deaths only change its
				// amount.
				if(stackEffects.ContainsKey(hero)) {
					effect = stackEffects[hero];
				} else {
					effect = new Effect(controller, new SimpleEffectSource(controller.ActiveCampaignData.AdventureDef.Name), effectDef, hero);
					effect.CustomDescription = description;
					effect.CustomDescriptionData = descriptionData;
					effect.Name = name;
					effect.CheckRequirementsAndApply();

					stackEffects[hero] = effect;
				}

				// With growth_amount 10 and 3 deaths: Add gives 30, Mult with a negative base
				// gives (1 - 0.9^3) * 100 = 27.1, and Mult otherwise gives (1.1^3 - 1) * 100 =
				// 33.1.
				double totalAmount = 0;
				switch(growth) {
					case GrowthType.Add:
						totalAmount = growthAmount * numDeaths[hero];
						break;
					case GrowthType.Mult:
						if(effectDef.BaseEffectKeyParams.Def.Negative) {
							totalAmount = (1 - Math.Pow(1 - growthAmount / 100, numDeaths[hero])) * 100;
						} else {
							totalAmount = (Math.Pow(1 + growthAmount / 100, numDeaths[hero]) - 1) * 100;
						}
						break;
				}
				// The amount is set to the total for all deaths, not added to the previous amount.
				effect.BaseEffectKey.SetEffectAmount(totalAmount, true);
				effect.CustomDescriptionData["total"] = totalAmount;
			}
		}

		public void RemoveEffects() {
			controller.ActiveCampaignData.EventDispatcher.HeroKilled -= HeroKilled;

			foreach(Effect effect in stackEffects.Values) {
				effect.UnApply();
			}
			stackEffects.Clear();
		}

		private void HeroKilled(ActiveCampaignData e, Hero hero) {
			if(!numDeaths.ContainsKey(hero)) {
				numDeaths.Add(hero, 0);
			}
			numDeaths[hero]++;
			UpdateHeroEffect(hero);

			Dictionary<string, object> saveDeaths = new Dictionary<string, object>();
			foreach(Hero d in numDeaths.Keys) {
				// Keys are stored as hero def IDs in string form; ApplyEffects reads them back as
				// an int-to-int map.
				saveDeaths[d.Def.ID + ""] = numDeaths[d];
			}
			controller.UserData.ObjectiveHandler.AdventureSpecificData["champion_deaths"] = saveDeaths;
			controller.UserData.isDirty = true;
		}
	}
}
