/*
 * Stuns each monster that the given hero's landed attacks hit, for a set time and with an optional
 * graphic. Init must run before the effect is added, because AddEffect hooks the hero's
 * attack-landed event and RemoveEffect unhooks it.
 */
using CrusadersGame.GameScreen;
using static CrusadersGame.GameScreen.Target;

namespace CrusadersGame.Effects
{
	public class AttackStunHandler : ActiveEffectKeyHandler	
	{
		private Hero source;
		private double stunTime;
		private int? stunGraphic;

		public AttackStunHandler()
		{
		}

		public void Init(Hero source, double stunTime, int? stunGraphic)
		{
			this.source = source;
			this.stunTime = stunTime;
			this.stunGraphic = stunGraphic;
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
			// Skips targets with no real monster and monsters whose health the hit already brought
			// to zero.
			if (target.HasRealMonster && target.TargetMonster.Health > 0)
			{
				target.TargetMonster.Stun((float)stunTime, stunGraphic);
			}
		}
	}
}
