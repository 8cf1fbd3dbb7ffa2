/*
 * Holds two game actions. ActivateUltimateAction makes the source hero's ultimate ready only when
 * the hero exists and is not benched, and reports whether it did.
 * AddMonsterCritChanceFromSourceHandler turns each of the hero's crit-chance effect keys into a
 * timed crit effect on the target monster.
 */
using CrusadersGame.Defs;
using CrusadersGame.Effects;
using CrusadersGame.GameScreen;
using System;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Actions
{
	public class ActivateUltimateAction : GameAction
	{
		private Hero source;

		public ActivateUltimateAction(Hero source)
		{
			this.source = source;
		}

		public bool Execute(CrusadersGameController controller)
		{
			if (source != null && !source.Benched)
			{
				source.SetUltimateAttackReady();
				return true;
			}

			return false;
		}
	}
	
	public class AddMonsterCritChanceFromSourceHandler : GameAction
	{
		private Hero sourceHero;
		private Monster targetMonster;
		private int? graphicId;
		private double time;

		public AddMonsterCritChanceFromSourceHandler(Hero sourceHero, Monster targetMonster, double time, int? graphicId = null)
		{
			this.sourceHero = sourceHero;
			this.targetMonster = targetMonster;
			this.graphicId = graphicId;
			this.time = time;
		}
		
		public bool Execute(CrusadersGameController controller)
		{
			EffectKeyQueryParams chanceKey = new EffectKeyQueryParams(controller, false, true, true, false, true);
			// Keys are gathered from the hero and its parents, and each one yields its own effect
			// on the monster.
			var effectsGivingMonsterCrit = sourceHero.EffectKeys.GetEffectsByKey("attack_crit_chance", EffectKeyCollection.ParentMode.IncludeParents, chanceKey);

			foreach (EffectKey ek in effectsGivingMonsterCrit)
			{
				double chance = SafeRead.Double(ek.Data, "chance");					
				// The key's base chance is the starting value and is scaled multiplicatively by
				// any buff_crit_chance bonuses on its parent effect.
				chance = ek.ParentEffect.EffectBonuses.GetEffectKeyValue("buff_crit_chance", null, chance, EffectKeyCombineMode.Multiplicative, chanceKey);

				double damageMult = ek.GetDefaultComputedAmount();

				var critParams = new System.Collections.Generic.Dictionary<string, object>();
				// Graphic settings are added only when an id was given, and they come with a fixed
				// vertical offset.
				if (graphicId.HasValue)
				{
					critParams["active_graphic_id"] = graphicId.Value;
					critParams["active_graphic_y"] = -40;
				}
				// for_time carries the duration passed to the constructor.
				critParams["for_time"] = time;
				
				// Damage then chance go into the string, formatted with the invariant culture.
				EffectDef ed = EffectDef.GetEffectDefFromString("monster_crit_hit_chance," + damageMult.ToString(System.Globalization.CultureInfo.InvariantCulture) + "," + chance.ToString(System.Globalization.CultureInfo.InvariantCulture), critParams);

				Effect critEffect = new Effect(controller, sourceHero, ed, targetMonster);
				critEffect.Owner = sourceHero;
				// The effect is marked to be removed once it finishes.
				critEffect.RemoveOnFinish();
				critEffect.CheckRequirementsAndApply();
			}

			// Returns true even when the hero has no matching keys.
			return true;
		}
	}
}
