/*
 * Copies the duplicatable, non-debuff formation abilities of whichever hero occupies a target
 * slot. The copies are new effects from the given source, and their strength is scaled by amount
 * as a percentage. Once added, the handler listens for slot hero changes and for campaign-wide
 * ability activation changes, then sets up for the current hero. Each hero change removes all
 * copies before building new ones for the new hero. Each copy is switched on or off to follow the
 * active state of the ability it mirrors.
 */
using System.Collections.Generic;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Effects
{

	public class DuplicateFormationAbilities : ActiveEffectKeyHandler
	{
		private Hero source;
		private FormationSlot target;
		private double amount;
		private Hero targetHero;
		private IEffectSource effectSource;

		/// <summary>
		/// Keys are the target hero's abilities and values are their copies. A key being present
		/// means a copy exists, and every handler lookup relies on that.
		/// </summary>
		private Dictionary<Effect, Effect> mapTargetToSourceAbilities = new Dictionary<Effect, Effect>();

		public DuplicateFormationAbilities()
		{
		}

		public void Init(IEffectSource effectSource, Hero source, FormationSlot target, double amount)
		{
			this.effectSource = effectSource;
			this.source = source;
			this.target = target;
			this.amount = amount;
			this.targetHero = null;
		}
		
		protected override void AddEffect()
		{
			controller.ActiveCampaignData.EventDispatcher.FormationAbilityActivated += AbilityActiveChanged;
			controller.ActiveCampaignData.EventDispatcher.FormationAbilityDeactivated += AbilityActiveChanged;
			target.OnSlotHeroChange += HeroChanged;
			// Sets up for the hero already in the slot, because the change event only covers later
			// changes.
			HeroChanged();
		}

		protected override void RemoveEffect()
		{
			controller.ActiveCampaignData.EventDispatcher.FormationAbilityActivated -= AbilityActiveChanged;
			controller.ActiveCampaignData.EventDispatcher.FormationAbilityDeactivated -= AbilityActiveChanged;
			target.OnSlotHeroChange -= HeroChanged;
			CleanupForHero();
		}

		private void HeroChanged(FormationSlot notUsed = null)
		{
			// Cleanup must run while targetHero still refers to the old hero, so that hero's
			// handlers and copies are removed.
			CleanupForHero();
			targetHero = target.GetHero();
			SetupForHero();
		}

		private void SetupForHero()
		{
			if (targetHero != null)
			{
				foreach (Effect ability in targetHero.ActiveFormationAbilities)
				{
					if (ability.Def.IsDuplicatable && ability.Def.BuffType 
						!= EffectDef.EffectBuffType.Debuff && !ability.BlockedFromDuplication)
					{
						AddAbility(ability);
					}
				}
				targetHero.OnFormationAbilityAdded += AddAbility;
				targetHero.OnFormationAbilityRemoved += RemoveAbility;
				controller.ActiveCampaignData.EventDispatcher.FireNewHeroUnderDuplicateFormationAbilities(effectSource, targetHero);
			}
		}
		
		private void CleanupForHero()
		{
			if (targetHero != null)
			{
				foreach (Effect elem in mapTargetToSourceAbilities.Values)
				{
					DeactivateAbility(elem);
				}
				mapTargetToSourceAbilities.Clear();
				targetHero.OnFormationAbilityAdded -= AddAbility;
				targetHero.OnFormationAbilityRemoved -= RemoveAbility;
			}
		}

		private void AddAbility(Effect ability)
		{
			// This method is also reached from the hero's ability-added event, so it rechecks the
			// duplication rules. The ContainsKey test prevents a second copy, and abilities owned
			// by the source hero are never copied.
			if (!mapTargetToSourceAbilities.ContainsKey(ability) && (object)ability.Owner != (object)source
				&& ability.Def.IsDuplicatable && ability.Def.BuffType != EffectDef.EffectBuffType.Debuff
				&& !ability.BlockedFromDuplication)
			{
				Effect duplicate = new Effect(controller, effectSource, ability.Def, targetHero);
				duplicate.Name = ability.Name;
				// amount is a percentage: an amount of 50 gives a base amount of 0.5.
				duplicate.BaseAmountForTargets = amount / 100d;
				duplicate.OverrideRequirementChecks = true;
				duplicate.Owner = targetHero;
				mapTargetToSourceAbilities.Add(ability, duplicate);
				CheckAbilityActive(ability);
			}
		}

		private void RemoveAbility(Effect ability)
		{
			if (mapTargetToSourceAbilities.ContainsKey(ability))
			{
				DeactivateAbility(mapTargetToSourceAbilities[ability]);
				mapTargetToSourceAbilities.Remove(ability);
			}
		}

		/// <summary>
		/// These events fire for abilities across the campaign, and only mapped abilities are acted
		/// on.
		/// </summary>
		private void AbilityActiveChanged(ActiveCampaignData act, Effect ability)
		{
			if (mapTargetToSourceAbilities.ContainsKey(ability))
			{
				CheckAbilityActive(ability);
			}
		}
		
		private void CheckAbilityActive(Effect ability)
		{
			if (mapTargetToSourceAbilities.ContainsKey(ability))
			{
				if (ability.EffectActive)
				{
					ActivateAbility(mapTargetToSourceAbilities[ability]);
				}
				else
				{
					DeactivateAbility(mapTargetToSourceAbilities[ability]);
				}
			}
		}

		private void ActivateAbility(Effect dup)
		{
			if (!dup.EffectActive)
			{
				dup.CheckRequirementsAndApply();
			}
		}

		private void DeactivateAbility(Effect dup)
		{
			if (dup.EffectActive)
			{
				dup.UnApply();
			}
		}

	}
}
