/*
 * Applies percent-of-max-health damage to one formation slot, or to every slot when none is given.
 * Each execution deals MaxHealth times the percent, after passing it through an optional modifier.
 * When canKill is false, the damage is capped so the hero keeps at least 1 health.
 */
using UnityEngine;
using CrusadersGame.GameScreen;
using System;
using CrusadersGame.Defs;

namespace CrusadersGame.Effects
{
    public class SlotDOTHandler : EffectKeyTimedAction
    {
        bool canKill;
        double percent;
        FormationSlot slot;
        Func<double, double> percentModifier;

        public SlotDOTHandler(bool canKill, double percent, FormationSlot slot = null, Func<double,double> percentModifier =null)
        {
            // The handler is active as soon as it is constructed.
            Active = true;
            this.canKill = canKill;
            this.percent = percent;
            this.slot = slot;
            this.percentModifier = percentModifier;
        }

        public override bool Execute(CrusadersGameController controller)
        {
            if (slot != null)
            {
                // A single slot passes its result straight back. The all-slots path ignores the
                // per-slot results and returns true.
                return ExecuteForSlot(slot);
            }
            else
            {
                foreach (var s in controller.Formation.Slots)
                {
                    ExecuteForSlot(s);
                }
            }
            return true;
        }

        private bool ExecuteForSlot(FormationSlot slot)
        {
            // Empty slots and heroes with zero maximum health are skipped.
            if (slot.HasHero && slot.GetHero().MaxHealth != 0)
            {
                var newPercent = percent;
                if(percentModifier != null)
                {
                    newPercent = percentModifier(newPercent);
                }
                var value = slot.GetHero().MaxHealth * newPercent;
                if (!canKill)
                    value = Math.Min(value, slot.GetHero().Health - 1);
                slot.DamageHero(value, true,null, Hero.HeroDamageType.Other);
            }
            return true;
        }

        /// <summary>
        /// The percent is fixed at construction, so changes to the effect amount are ignored.
        /// </summary>
        public override void AmountChanged(double amount)
        {
        }
    }
}
