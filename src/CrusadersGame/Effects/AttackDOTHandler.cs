/*
 * While active, turns every landed attack of one hero on a living real monster into a
 * damage-over-time effect on that monster, scaled from the damage dealt. AddEffect subscribes to
 * the hero's OnAttackLanded and RemoveEffect unsubscribes. UpdateEffectAmount replaces the
 * percentage used by later hits.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using static CrusadersGame.GameScreen.Target;

namespace CrusadersGame.Effects
{
	public class AttackDOTHandler : ActiveEffectKeyHandler
	{
		private Hero source;
		private double time;
		private double percentAmount;
		private int? graphicId;
		
		public void Init(Hero source, double time, double percentAmount, int? graphicId)
		{
			this.source = source;
			this.time = time;
			this.percentAmount = percentAmount;
			this.graphicId = graphicId;
		}
		
		public override void UpdateEffectAmount (double amount)
		{
			percentAmount = amount;
		}
		
		protected override void AddEffect()
		{
			source.OnAttackLanded += AttackLanded;
		}
		
		protected override void RemoveEffect()
		{
			source.OnAttackLanded -= AttackLanded;
		}
		
		private void AttackLanded(HeroAttackInstance attack, MonsterTarget target, DamageResult result, double damageAmount)
		{
			if(target.HasRealMonster && target.TargetMonster.Health > 0D)
			{
				Dictionary<string, object> details = null;
				if(graphicId.HasValue)
				{
					details = new Dictionary<string, object> { { "active_graphic_id", graphicId.Value } };
				}
				
				// The value in the definition is percentAmount/time/100 times the hit damage: 50
				// percent over a time of 5 with 1000 damage gives 100, so the value times time
				// equals 50 percent of the hit. InvariantCulture writes the decimal separator as a
				// period.
				Effect effect = new Effect(controller, attack.Source, EffectDef.GetEffectDefFromString("damage_over_time," + (percentAmount/time/100D*damageAmount).ToString(System.Globalization.CultureInfo.InvariantCulture), details), target.TargetMonster);
				effect.Owner = source;
				effect.SetEffectTime((float)time);
				effect.SetEffectTimeStack(EffectKeyDef.EffectKeyTimeStacking.None);
				effect.RequiresActiveOwner = false;
				effect.RemoveOnFinish();
				effect.CheckRequirementsAndApply();
			}
		}
	}
}
