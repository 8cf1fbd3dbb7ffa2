/*
 * Watches one formation slot and gives temporary HP to whichever hero occupies it. The amount is
 * the base HP multiplied by the effect's bonus multiplier. When the hero is damaged but alive, and
 * the effect's owner is absent or alive, it activates the temporary HP and checks again after
 * cooldown seconds; otherwise it waits on the hero's HealthChanged. A change of occupant drops the
 * old hero's timer and subscription.
 */
using UnityEngine;
using CrusadersGame.GameScreen;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Effects
{
    public class TemporaryHPEffectHandler : ActiveEffectKeyHandler
    {
        private Effect effect;
        private FormationSlot targetSlot;
        private Hero target;

        private SimpleTimer timer = new SimpleTimer();

        private double cooldown;
        private double baseHP;
        private double hp;

        public void Init(Effect effect, FormationSlot targetSlot, double baseHP, double cooldown)
        {
            this.effect = effect;
            target = null;
            this.targetSlot = targetSlot;
            this.cooldown = cooldown;
            this.baseHP = baseHP;
            // Example: base HP 100 with a bonus multiplier of 1.5 gives 150; BonusChanged
            // recomputes this when bonuses change.
            hp = baseHP * effect.BonusMult;
        }

        protected override void AddEffect()
        {
            effect.OnBonusesChanged += BonusChanged;
            targetSlot.OnSlotHeroChange += CheckSlot;
            // Checked once directly so a slot that is already occupied is handled without waiting
            // for a change.
            CheckSlot(targetSlot);
        }

        protected override void RemoveEffect()
        {
            effect.OnBonusesChanged -= BonusChanged;
            ClearHero();
            targetSlot.OnSlotHeroChange -= CheckSlot;
        }

        private void BonusChanged()
        {
            hp = baseHP * effect.BonusMult;
        }

        private void CheckSlot(FormationSlot slot)
        {
            // Compares references, so an event that leaves the same hero in the slot does nothing.
            if (slot.GetHero() != target)
            {
                ClearHero();
                target = slot.GetHero();

                if (target != null)
                {
                    CheckTargetHealth();
                }
            }
        }

        private void CheckTargetHealth()
        {
            // Stops any pending recheck so only one timer runs per target.
            timer.Stop();

			if (target.Health < target.MaxHealth && target.Health > 0 && (effect.Owner == null || effect.Owner.Alive)) 
			{
				target.ActivateTemporaryHP(hp, effect);
				timer.Start((float)cooldown, CheckTargetHealth, false);
			}
			else 
			{
            	// Waits for a health change rather than polling while the hero is full, dead, or
            	// the owner is dead.
            	target.HealthChanged += TargetHealthChanged;
			}
        }

        /// <summary>
        /// Only a negative reported value triggers the recheck. It unsubscribes first, so the else
        /// branch of CheckTargetHealth does not leave a duplicate subscription.
        /// </summary>
        private void TargetHealthChanged(Hero hero, double h)
        {
            if (h < 0)
            {
                target.HealthChanged -= TargetHealthChanged;
                CheckTargetHealth();
            }
        }

        private void ClearHero()
        {
            timer.Stop();

            if (target != null)
            {
                target.HealthChanged -= TargetHealthChanged;
                target = null;
            }
        }
    }
}
