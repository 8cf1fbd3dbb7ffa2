/*
 * Gives heroes a chance to come back to life when killed, driven by effect keys that carry a
 * "cooldown" value and usually a "chance". AddResurrector and RemoveResurrector group these keys
 * into ResurrectorSets by cooldown value and, inside a set, into one Resurrector per effect source
 * with its target formation slots. Init hooks HeroKilled to the campaign's pre-kill event; on a
 * kill it picks the ready resurrector with the highest chance, rolls, and on success heals the
 * hero, starts that set's cooldown and applies any pushback and monster damage. Cooldowns tick
 * through a frame callback that is registered only while some set is counting down, and the
 * handler's own effect keys scale chance, damage and cooldown length.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using CrusadersGame.Effects;
using CrusadersGame.GameUtils;
using CrusadersGame.GameScreen.VisualEffects;
using UnityGameEngine.Core;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen
{
    public class ResurrectionHandler : IEffectOwner, ICrusadersObject
    {
        /// <summary>
        /// Passed both when adding and when removing the pre-kill listener, so the two calls match.
        /// </summary>
        public static readonly int ResurrectionHandlerPriority = 50;

        // Visual effect holder.
        private ObjectPool<SmokePuff> smokePuffPool = new ObjectPool<SmokePuff>();

        // Key stuff.
        private Dictionary<int, ResurrectorSet> resurrectorsByCooldown = new Dictionary<int, ResurrectorSet>();
        /// <summary>
        /// Buff keys aimed at the handler itself; adding or removing one fires EffectAdded or
        /// EffectRemoved, which rescales every running cooldown.
        /// </summary>
        public EffectKeyCollection EffectKeys { get { return effects; } }
        private EffectKeyCollection effects;

        // To keep track of Updates.
        private int activeTimers;

        // Init data.
        private CrusadersGameController controller;
        private ActiveCampaignData activeCampaign;
        /// <summary>
        /// Guards Init and Clear so the listener is added and removed at most once per cycle.
        /// </summary>
        private bool inited;

        public void Init(CrusadersGameController controller)
        {
            if (inited)
            {
                return;
            }

            inited = true;

            this.controller = controller;
            activeCampaign = controller.ActiveCampaignData;
            activeCampaign.EventDispatcher.AddHeroPreKilledListener(ResurrectionHandlerPriority, HeroKilled);

            // Created only once and kept through Clear, so a later Init reuses it without
            // attaching the event handlers a second time.
            if (effects == null)
            {
                effects = new EffectKeyCollection(activeCampaign, this, null);
                effects.EffectKeyAdded += EffectAdded;
                effects.EffectKeyRemoved += EffectRemoved;
            }
        }

        private void EffectAdded(EffectKeyCollection collection, EffectKey effectKey)
        {
            UpdateCooldownBuffs();
        }
        private void EffectRemoved(EffectKeyCollection collection, EffectKey effectKey)
        {
            UpdateCooldownBuffs();
        }

        /// <summary>
        /// Returns false and stores nothing when the key has no "cooldown". Keys with the same
        /// cooldown value share one set and so one timer; keys from the same Source merge into one
        /// Resurrector whose target slots are combined.
        /// </summary>
        public bool AddResurrector(EffectKey source, IEnumerable<FormationSlot> targets)
        {
            if (source.Data.ContainsKey("cooldown"))
            {
                int cd = SafeRead.Int(source.Data, "cooldown");
                ResurrectorSet resSet;
                if (!resurrectorsByCooldown.ContainsKey(cd))
                {
                    resSet = new ResurrectorSet(cd);
                    resurrectorsByCooldown.Add(cd, resSet);
                }
                else
                {
                    resSet = resurrectorsByCooldown[cd];
                }

                bool foundRes = false;
                Resurrector res = null;
                foreach (Resurrector r in resSet.Resurrectors)
                {
                    if (r.Source == source.Source)
                    {
                        foundRes = true;
                        res = r;
                        break;
                    }
                }

                if (!foundRes)
                {
                    // The first key from a source becomes the representative; chance, pushback and
                    // damage are read only from it.
                    res = new Resurrector(resSet, source);
                    resSet.Resurrectors.Add(res);
                }

                res.Targets.AddRange(targets);
                res.EffectKeys.Add(source);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Takes the key out of the first resurrector in its set that holds it, drops the given
        /// slots, and deletes the resurrector once no keys remain; a key without "cooldown" or with
        /// an unknown cooldown does nothing. The set stays in the dictionary even when empty.
        /// </summary>
        public void RemoveResurrector(EffectKey source, IEnumerable<FormationSlot> targets)
        {
            if (source.Data.ContainsKey("cooldown"))
            {
                int cd = SafeRead.Int(source.Data, "cooldown");
                if (resurrectorsByCooldown.ContainsKey(cd))
                {
                    ResurrectorSet set = resurrectorsByCooldown[cd];
                    foreach (Resurrector res in set.Resurrectors)
                    {
                        if (res.EffectKeys.Contains(source))
                        {
                            res.EffectKeys.Remove(source);
                            res.Targets.RemoveRange(targets);

                            if (res.EffectKeys.Count == 0)
                            {
                                set.Resurrectors.Remove(res);
                            }

                            // Leaving the loop here is also required because the list may have
                            // just been modified, and continuing a foreach over a changed List
                            // throws.
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A resurrector qualifies only if its set's cooldown is exactly 0, its representative key
        /// has "chance", and one of its slots has the hero's SlotID; a benched hero gets an empty
        /// list.
        /// </summary>
        private List<Resurrector> GetPotentialResurrectors(Hero hero)
        {
            List<Resurrector> potentialResurrectors = new List<Resurrector>();
            if (!hero.Benched)
            {
                foreach (ResurrectorSet set in resurrectorsByCooldown.Values)
                {
                    if (set.Cooldown == 0)
                    {
                        foreach (Resurrector res in set.Resurrectors)
                        {
                            if (res.RepresentativeEffectKey.Data.ContainsKey("chance") && res.Targets.Any(slot => slot.SlotID == hero.SlotID))
                            {
                                potentialResurrectors.Add(res);
                            }
                        }
                    }
                }
            }

            return potentialResurrectors;
        }

        private void HeroKilled(ActiveCampaignData e, Hero hero, bool canRevive)
        {
            if (!canRevive)
            {
                return;
            }

            List<Resurrector> potentialResurrectors = GetPotentialResurrectors(hero);
            if (potentialResurrectors.Count > 0)
            {
                // OrderBy sorts ascending, so Last takes the highest chance; among equal chances
                // the last one listed wins.
                Resurrector bestResurrector = potentialResurrectors.OrderBy(res => SafeRead.Double(res.RepresentativeEffectKey.Data, "chance")).Last();
                // Example: chance 25 with a buff of 1.2 gives 0.25 × 1.2 = 0.3, so a roll at or
                // below 0.3 revives.
                double chance = SafeRead.Double(bestResurrector.RepresentativeEffectKey.Data, "chance") / 100 * GetChanceBuff();
                double r = Utils.RandomDouble();
                if (r <= chance)
                {
                    // The whole set goes on cooldown, so every resurrector sharing that cooldown
                    // value is unavailable until it ends.
                    StartCooldown(bestResurrector.Set);
                    hero.RestoreHealth();

                    if (bestResurrector.RepresentativeEffectKey.Data.ContainsKey("pushback"))
                    {
                        controller.Area.PushBackMonsters(SafeRead.Double(bestResurrector.RepresentativeEffectKey.Data, "pushback"), null);
                    }

                    if (bestResurrector.RepresentativeEffectKey.Data.ContainsKey("damage_percent"))
                    {
                        // Example: damage_percent 10 with a damage buff of 1.5 passes 0.15 to
                        // DamageAllMonstersPercent.
                        double percent = SafeRead.Double(bestResurrector.RepresentativeEffectKey.Data, "damage_percent") / 100;

                        percent *= GetDamageBuff();

                        controller.Area.DamageAllMonstersPercent(percent);
                    }

                    if (!hero.Benched)
                    {
                        FormationSlot slot = controller.Formation.Slots[hero.SlotID];
                        SmokePuff puff = smokePuffPool.GetNextObject();
                        puff.Play((int)slot.SlotBasePosition.x, (int)slot.SlotBasePosition.y, null, controller.GameScreen.CharacterLayer);
                    }
                }
            }
        }

        /// <summary>
        /// HeroKilled only picks sets at cooldown 0, so each increment here is matched by one
        /// decrement when UpdateTimers brings that set back to 0. The frame callback is added only
        /// on the change from 0 to 1 active timers.
        /// </summary>
        private void StartCooldown(ResurrectorSet set)
        {
            set.TotalCooldown = set.BaseCooldown;
            // UpdateSetCooldownBuffs then sees a fraction of 1 and sets the cooldown to base ×
            // current reduction; base 60 with a multiplier of 0.75 gives 45.
            set.Cooldown = set.TotalCooldown;
            UpdateSetCooldownBuffs(set);
            activeTimers++;

            if (activeTimers == 1)
            {
                EnterFrameManager.Instance.Add(this, UpdateTimers, false);
            }
        }

        private void UpdateCooldownBuffs()
        {
            foreach (ResurrectorSet set in resurrectorsByCooldown.Values)
            {
                UpdateSetCooldownBuffs(set);
            }
        }

        /// <summary>
        /// Keeps the fraction of time remaining while the total length changes; ready sets are left
        /// alone. Example: base 60, cooldown 30 of 60, multiplier 0.8 gives total 48 and cooldown
        /// 24. The Min means a higher total never adds time: going back to 1 makes the total 60 but
        /// leaves 24.
        /// </summary>
        private void UpdateSetCooldownBuffs(ResurrectorSet set)
        {
            if (set.Cooldown != 0)
            {
                double percent = set.Cooldown / set.TotalCooldown;

                set.TotalCooldown = set.BaseCooldown * GetCooldownBuff();
                set.Cooldown = System.Math.Min(set.Cooldown, set.TotalCooldown * percent);
            }
        }

        private void UpdateTimers(float timeElapsed)
        {
            // While paused, cooldowns freeze but the callback stays registered.
            if (controller.Paused)
            {
                return;
            }

            foreach (ResurrectorSet set in resurrectorsByCooldown.Values)
            {
                if (set.Cooldown <= 0)
                {
                    continue;
                }

                set.Cooldown -= timeElapsed;

                // Overshoot is clamped to exactly 0, which is the ready value
                // GetPotentialResurrectors tests for; 0.3 left minus 0.5 elapsed becomes 0.
                if (set.Cooldown <= 0)
                {
                    set.Cooldown = 0;
                    --activeTimers;
                }
            }

            if (activeTimers == 0)
            {
                EnterFrameManager.Instance.Remove(this);
            }
        }

        // Must call this to clean up correctly.
        public void Clear()
        {
            // Undoes Init by removing the listener and the handler's own buff keys; Init can run
            // again afterwards.
            if (!inited)
            {
                return;
            }

            inited = false;
            activeCampaign.EventDispatcher.RemoveHeroPreKilledListener(ResurrectionHandlerPriority, HeroKilled);
            effects.ClearEffectKeys();
        }

        /// <summary>
        /// Keys combine by multiplication from a default of 1, so with no matching keys each of
        /// these three multipliers is 1 and leaves values unchanged.
        /// </summary>
        public double GetChanceBuff()
        {
            return effects.GetEffectKeyValue("resurrection_chance_none_yet", null, 1, EffectKeyCombineMode.Multiplicative, new EffectKeyQueryParams(controller, false, true, true, false, true, null), null);
        }
        public double GetDamageBuff()
        {
            return effects.GetEffectKeyValue("resurrection_damage_mult", null, 1, EffectKeyCombineMode.Multiplicative, new EffectKeyQueryParams(controller, false, true, true, false, true, null), null);
        }
        public double GetCooldownBuff()
        {
            return effects.GetEffectKeyValue("resurrection_cooldown_reduce", null, 1, EffectKeyCombineMode.Multiplicative, new EffectKeyQueryParams(controller, false, true, true, false, true, null), null);
        }

        /// <summary>
        /// Cooldown 0 means ready; TotalCooldown is the current full length after the reduction
        /// multiplier.
        /// </summary>
        private class ResurrectorSet
        {
            public int BaseCooldown;
            public double TotalCooldown;
            public double Cooldown;
            public List<Resurrector> Resurrectors = new List<Resurrector>();

            public ResurrectorSet(int baseCooldown)
            {
                BaseCooldown = baseCooldown;
                Cooldown = 0;
            }
        }

        /// <summary>
        /// One per effect source within a set; it stays alive while at least one of its keys
        /// remains.
        /// </summary>
        private class Resurrector
        {
            // Representative stuff.
            public ResurrectorSet Set;
            public IEffectSource Source;
            public EffectKey RepresentativeEffectKey;

            // Tracking each unit.
            public HashSet<EffectKey> EffectKeys = new HashSet<EffectKey>();

            // Slots that can be resurrected.
            public HashSet<FormationSlot> Targets = new HashSet<FormationSlot>();

            public Resurrector(ResurrectorSet set, EffectKey representativeEffectKey)
            {
                Set = set;
                Source = representativeEffectKey.Source;
                RepresentativeEffectKey = representativeEffectKey;
            }
        }
    }
}
