/*
 * While the effect is active, each attack the owner starts also makes the companion in the owner's
 * slot attack with the stored attack definition, if that companion exists, has a graphic and is
 * not already attacking. Init must run before AddEffect subscribes to the owner.
 */
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;

namespace CrusadersGame.Effects
{
	public class GuenhwyvarStalkingHandler : ActiveEffectKeyHandler
	{
		Hero owner;
		AttackDef attackDef;
		
		public void Init(Hero owner, AttackDef attackDef)
		{
			this.owner = owner;
			this.attackDef = attackDef;
		}
		
		protected override void AddEffect()
		{
			this.owner.OnAttackStarted += AttackStarted;
		}
		
		protected override void RemoveEffect()
		{
			this.owner.OnAttackStarted -= AttackStarted;
		}
		
		private void AttackStarted(HeroAttackInstance instance)
		{
			if( owner.Slot!=null && owner.Slot.Companion!=null && owner.Slot.Companion.HasGraphic && !owner.Slot.Companion.IsAttacking)
				owner.Slot.Companion.Attack(owner, attackDef, false);
		}
	}
}
