/*
 * Applies one effect definition to randomly chosen active monsters while active, and removes it on
 * deactivation. Init computes the count and uses controller, so Setup must come first. AddEffect
 * creates an Effect for each chosen monster and keeps them in a list, which RemoveEffect unapplies
 * and then clears.
 */
using System.Collections.Generic;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;

namespace CrusadersGame.Effects
{
	public class ApplyEffectToRandomMonsters : ActiveEffectKeyHandler
	{
		private int amount;
		private Dictionary<string, object> effectData;
		private IEffectSource source;
		private IEffectOwner target;
		
		private List<Effect> effects = new List<Effect>();
		
		public void Init(Dictionary<string, object> effectData, int baseAmount, IEffectSource source, IEffectOwner target)
		{
			this.effectData = effectData;
			this.source = source;
			this.target = target;

			// The count is the target's effect key value, queried with baseAmount as the base and
			// additive combining, then rounded to the nearest int.
			amount = (int)System.Math.Round(target.EffectKeys.GetEffectKeyValue("effect_to_random_monsters_add_count", null, baseAmount, EffectKeyCombineMode.Additive, new EffectKeyQueryParams(controller, false, true, true, false, true, null), null));
		}
		
		protected override void AddEffect()
		{
			List<Monster> targets = controller.Area.GetRandomActiveMonsters(amount, false);

			if (targets != null)
			{
				EffectDef effectDef = EffectDef.GetEffectDefFromString(null, effectData);

				foreach (Monster monster in targets)
				{
					Effect effect = new Effect(controller, source, effectDef, monster);
					effect.CheckRequirementsAndApply();
					effects.Add(effect);
				}
			}
		}
		
		protected override void RemoveEffect()
		{
			foreach(Effect e in effects)
			{
				e.UnApply();
			}
			effects.Clear();
		}
	}
}
