/*
 * Heals or damages the hero in one slot on behalf of an effect, by a percent of max health or by
 * an absolute value. Execute skips escorts, heroes with zero maximum health, and calls where
 * applyHealCheck returns false. It stops altogether, returning false, when the hero owning the
 * effect has died. Heals can be turned into temporary HP by next_heal_is_bonus_health keys on the
 * effect. StaticPostAllTimerExecutions removes those keys once all timers have run.
 */
using UnityEngine;
using System;
using CrusadersGame.GameScreen;
using System.Linq;
using System.Collections.Generic;
using CrusadersGame.GameUtils;
using UnityGameEngine.Core;

namespace CrusadersGame.Effects
{
    public class SlotHealOrDamageHandler : EffectKeyTimedAction
    {
        /// <summary>
        /// Holds a fraction of max health in Percent mode and a health amount in Absolute mode.
        /// </summary>
        public double Value { get; set; }
        public enum Mode { Heal, Damage }
        public enum ValueModeType { Percent, Absolute }
        public ValueModeType ValueMode { get; set; }
        Mode mode;
        FormationSlot slot;
        Func<double,double> valueModifier;
        Func<bool> applyHealCheck;
        Effect fromEffect;
        Hero fromHero;
        /// <summary>
        /// A reused buffer, so the keys to remove are collected before any removal starts.
        /// </summary>
        List<EffectKey> tmpRemoveKeys = new List<EffectKey>();
        bool unBlockable;

        public SlotHealOrDamageHandler(Mode mode, Effect fromEffect, double value, ValueModeType valueMode, FormationSlot slot, Func<double, double> valueModifier =null, Func<bool> applyHealCheck = null, bool unBlockable = false)
        {
            Priority = 99;
            Active = true;
            this.mode = mode;
            this.fromEffect = fromEffect;
            Value = value;
            ValueMode = valueMode;
            this.slot = slot;
            this.valueModifier = valueModifier;
            this.applyHealCheck = applyHealCheck;
            // Null when the effect's source does not resolve to a Hero, in which case the alive
            // check and heal events are skipped.
            fromHero = (fromEffect.Source as ICrusadersObject).GetThisAs<Hero>();
            this.unBlockable = unBlockable;
        }

        public override bool Execute(CrusadersGameController controller)
        {
            if (fromHero != null && !fromHero.Alive)
                return false;
            if (slot.HasHero && !slot.GetHero().IsEscort && slot.GetHero().MaxHealth != 0)
            {
                // applyHealCheck gates damage as well as heals.
                if ((applyHealCheck == null || applyHealCheck()))
                {
                    var newValue = Value;
                    if (valueModifier != null)
                        newValue = valueModifier(newValue);
                    double valueToAdjust = 0;
                    // For example, Percent mode with Value 0.2 on a 500-max-health hero gives 100;
                    // Absolute mode uses the value as it is.
                    if (ValueMode == ValueModeType.Percent)
                        valueToAdjust = slot.GetHero().MaxHealth * newValue;
                    if (ValueMode == ValueModeType.Absolute)
                        valueToAdjust = newValue;
                    var previousHealth = slot.GetHero().Health;
                    if (mode == Mode.Heal)
                    {
                        bool shouldHeal = true;
                        // While such a key is present, the whole amount becomes temporary HP and
                        // normal healing is skipped.
                        if (fromEffect.EffectBonuses != null && fromEffect.EffectBonuses.GetEffectsByKey("next_heal_is_bonus_health", EffectKeyCollection.ParentMode.IncludeParents, new EffectKeyQueryParams(controller,false,true,true,false,true)).Any())
                        {
                            shouldHeal = false;
                            slot.GetHero().ActivateTemporaryHP(valueToAdjust,fromEffect);
                        }
                        if (shouldHeal)
                        {
                            var wouldBeHealed = 0d;
                            // An unblockable heal changes health directly, and the requested
                            // amount is reported as healed. Otherwise the amount HealHero returns
                            // is used.
                            if (unBlockable)
                            {
                                slot.GetHero().ChangeHealthBy(valueToAdjust, false);
                                wouldBeHealed = valueToAdjust;
                            }
                            else
                            {
                                wouldBeHealed = slot.HealHero(valueToAdjust, fromEffect);
                            }

                            // The real gain is measured from health before and after, never below
                            // zero.
                            var actual = Math.Max(0,slot.GetHero().Health - previousHealth);
                            if (fromHero != null)
                            {
                                // The requested, would-be and real amounts are reported separately
                                // to the event dispatcher and to the healing hero.
                                controller.ActiveCampaignData.EventDispatcher.FireHealApplied(fromHero, valueToAdjust, actual);
                                fromHero.PerformedHeal(slot.GetHero(), valueToAdjust, wouldBeHealed, Math.Max(0, actual));
                            }
                        }
                    }
                    else
                    {
                        // An unblockable hit lowers health directly. Otherwise it goes through
                        // DamageHero with the effect's source attached.
                        if (unBlockable)
                        {
                            slot.GetHero().ChangeHealthBy(-valueToAdjust, false);
                        }
                        else
                        {
                            slot.DamageHero(valueToAdjust, true, fromEffect.Source, Hero.HeroDamageType.Other);
                        }
                    }
                }
            }
            return true;
        }

        public override void AmountChanged(double amount)
        {
            // Amounts arrive in percent, so 20 becomes 0.2 in Percent mode.
            if(ValueMode == ValueModeType.Percent)
                Value = amount / 100d;
            if(ValueMode == ValueModeType.Absolute)
                Value = amount;
        }

        /// <summary>
        /// The keys are removed only after every timer has run, so all heals from this effect in
        /// the same pass see the key, not just the first one.
        /// </summary>
        public override void StaticPostAllTimerExecutions(CrusadersGameController controller)
        {
            if (fromEffect.EffectBonuses != null)
            {
                tmpRemoveKeys.AddRange(fromEffect.EffectBonuses.GetEffectsByKey("next_heal_is_bonus_health", EffectKeyCollection.ParentMode.IncludeParents, new EffectKeyQueryParams(controller, false, true, true, false, true)));
                foreach (var key in tmpRemoveKeys)
                {
                    controller.ActiveCampaignData.RemoveEffectKey(key);
                }
                tmpRemoveKeys.Clear();
            }
        }
    }
}
