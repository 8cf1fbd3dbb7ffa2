/*
 * Runs a companion animation that moves between enemies while the effect is active, and applies
 * the configured effect plus a fixed slow to the monster currently targeted. AddEffect starts the
 * animation only when the hero is not benched and its slot's companion has a graphic. The
 * animation then calls StartAttack and EndAttack for each target. The timer, or the target
 * deactivating, asks the animation to pick a new enemy. RemoveEffect stops the timer and finishes
 * the animation.
 */
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.Formations.Character;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Effects
{
	public class BooAttackHandler : ActiveEffectKeyHandler	
	{
		private EffectDef effectDef;
		private EffectDef slowDef;
		private Hero source;
		private double time;
		private FormationCharacter companion;
		private FormationCharacterAnimationBooAttack anim;
		private SimpleTimer enemyTimer = new SimpleTimer();
		private Monster lastTarget;

		private Effect activeEffect;
		private Effect slowEffect;

		public BooAttackHandler()
		{
		}

		public void Init(string effectString, Hero source, double time)
		{
			effectDef = EffectDef.GetEffectDefFromString(effectString, null);
			slowDef = EffectDef.GetEffectDefFromString("monster_speed_reduce,60", null);
			this.source = source;
			this.time = time;
		}
		
		protected override void AddEffect()
		{
			companion = null;
			if (!source.Benched && source.Slot.Companion != null && source.Slot.Companion.HasGraphic)
			{
				companion = source.Slot.Companion;
				anim = new FormationCharacterAnimationBooAttack(companion);
				companion.SetAnimation(anim);
				anim.Start(StartAttack, EndAttack, null, false);
			}
		}

		private void StartAttack(Monster m)
		{
			// Removes both effects from the previous target before applying new ones, so only one
			// monster carries them at a time.
			if (activeEffect != null)
				activeEffect.UnApply();
			if (slowEffect != null)
				slowEffect.UnApply();
			enemyTimer.Stop();

			activeEffect = new Effect(controller, source, effectDef, m);
			activeEffect.RequiresActiveOwner = false;
			activeEffect.CheckRequirementsAndApply();

			slowEffect = new Effect(controller, source, slowDef, m);
			slowEffect.RequiresActiveOwner = false;
			slowEffect.CheckRequirementsAndApply();
			
			// The companion moves on after time seconds. The timer restarts for each new target.
			enemyTimer.Start((float)time, NextEnemy, false);
			m.OnDeactivate += TargetDeactivated;
			lastTarget = m;
		}

		private void TargetDeactivated(Monster m)
		{
			m.OnDeactivate -= TargetDeactivated;
			NextEnemy();
		}

		private void NextEnemy()
		{
			anim.PickNewEnemy(false);
		}

		private void EndAttack(Monster m, bool cancelled)
		{
			if (activeEffect != null)
				activeEffect.UnApply();
			activeEffect = null;
			if(slowEffect != null)
				slowEffect.UnApply();
			slowEffect = null;
			m.OnDeactivate -= TargetDeactivated;
			// The timer is stopped only when the attack was cancelled.
			if (cancelled)
			{
				enemyTimer.Stop();
			}
		}
		
		protected override void RemoveEffect()
		{
			enemyTimer.Stop();
			if (companion != null)
			{
				anim.Finish();
			}
		}

	}
}
