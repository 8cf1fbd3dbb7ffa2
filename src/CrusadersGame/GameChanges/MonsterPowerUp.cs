/*
 * Gradually strengthens matching monsters while they are active. Each configured power-up raises
 * an effect on the monster by a fixed amount every interval, optionally up to a cap.
 * MonsterSpawned picks the power-ups a monster qualifies for and creates value, effect and timer
 * entries keyed by power-up index. Update counts the timers down each frame while game timers run
 * and calls DoPowerUp. Deactivation or RemoveEffects unapplies the effects and drops the entries.
 * The three dictionaries share the same monster keys and power-up indexes.
 */
using CrusadersGame.Defs;
using CrusadersGame.Effects;
using CrusadersGame.GameScreen;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameChanges
{
    public class MonsterPowerUp : IManualActiveGameChange
    {
        private CrusadersGameController controller;
        /// <summary>
        /// A power-up's position in this list is the int key used in the three per-monster
        /// dictionaries below, so the order must stay fixed.
        /// </summary>
        private List<PowerUp> powerUps = new List<PowerUp>();

        /// <summary>
        /// Per monster and per power-up index: the accumulated amount, the applied effect, and the
        /// seconds left until the next increase.
        /// </summary>
        private Dictionary<Monster, Dictionary<int, double>> monsterPowerupValues = new Dictionary<Monster, Dictionary<int, double>>();
        private Dictionary<Monster, Dictionary<int, Effect>> monsterPowerupEffects = new Dictionary<Monster, Dictionary<int, Effect>>();
        private Dictionary<Monster, Dictionary<int, float>> monsterPowerupTimers = new Dictionary<Monster, Dictionary<int, float>>();

        public MonsterPowerUp(Dictionary<String, object> details)
        {
            if (details.ContainsKey("effects")) {
                powerUps.AddRange(SafeRead.ListDictStrObj(details, "effects").Select(d =>
                {
                    return new PowerUp(d);
                }));
            }
        }

        /// <summary>
        /// Parsed form of one "effects" entry. The power-up settings are read first and removed, so
        /// the remaining keys describe only the effect definition.
        /// </summary>
        struct PowerUp {
            public EffectDef EffectDef;
            public float Interval;
            public double Amount;
            public double? Max;
            public List<int> MonsterIds;
            public string Tags;

            public PowerUp(Dictionary<String, object> details) {
                // Interval defaults to one second. A null Max means no cap, and null MonsterIds or
                // Tags mean no filter on that criterion.
                Interval = details.ContainsKey("seconds") ? (float)SafeRead.Double(details, "seconds") : 1f;
                Amount = SafeRead.Double(details, "amount");
                Max = details.ContainsKey("max") ? SafeRead.Double(details, "max") : (double?)null;
                MonsterIds = details.ContainsKey("monster_ids") ? SafeRead.ListInt(details, "monster_ids") : null;
                Tags = details.ContainsKey("monster_tags") ? SafeRead.GetString(details, "monster_tags") : null;
                // These removals change the passed dictionary itself, leaving only effect keys for
                // GetEffectDefFromJSONObject.
                details.Remove("seconds");
                details.Remove("amount");
                details.Remove("max");
                details.Remove("monster_ids");
                details.Remove("monster_tags");

                EffectDef = EffectDef.GetEffectDefFromJSONObject(details);
            }
        }

        public void ApplyEffects(CrusadersGameController controller)
        {
            this.controller = controller;
            controller.ActiveCampaignData.EventDispatcher.MonsterSpawned += MonsterSpawned;
            // Registers Update for per-frame calls; RemoveEffects unregisters it using this same
            // owner object.
            EnterFrameManager.Instance.Add(this, Update);
        }

        private void Update(float timeElapsed)
        {
            // Timers hold still while the game's timers are paused.
            if(controller.ShouldGameTimersRun())
            {
                foreach (Monster m in monsterPowerupTimers.Keys)
                {
                    Dictionary<int, float> monsterTimers = monsterPowerupTimers[m];
                    for(int i = 0; i < powerUps.Count; i++)
                    {
                        if(monsterTimers.ContainsKey(i))
                        {
                            float time = monsterTimers[i];
                            time -= timeElapsed;
                            // Adding the interval instead of resetting keeps the overshoot. With
                            // interval 2, timer 0.3 and frame 0.5, the timer reaches -0.2, so the
                            // next increase comes after 1.8 seconds. At most one increase happens
                            // per frame, and a backlog from a long frame drains over later frames.
                            if (time <= 0)
                            {
                                time += powerUps[i].Interval;
                                DoPowerUp(m, i);
                            }
                            // Written back because changing the local float does not update the
                            // dictionary entry.
                            monsterTimers[i] = time;
                        }   
                    }
                }
            }
        }

        private void MonsterSpawned(ActiveCampaignData campaignData, Monster monster)
        {
            // A monster already tracked is ignored, so repeated spawn events don't duplicate its
            // effects.
            if(monsterPowerupValues.ContainsKey(monster) == false)
            {
                Dictionary<int, double> thisMonsterPowerupValues = null;
                Dictionary<int, Effect> thisMonsterEffects = null;
                Dictionary<int, float> thisMonsterTimers = null;
            
                for (int i = 0; i < powerUps.Count; i++)
                {
                    // Both filters must pass when set: the ID list and the tag expression are each
                    // checked only if configured.
                    if(powerUps[i].MonsterIds != null)
                    {
                        if(powerUps[i].MonsterIds.Contains(monster.MonsterDef.ID) == false)
                        {
                            continue;
                        }
                    }

                    if (powerUps[i].Tags != null)
                    {
                        if (monster.MonsterDef.ParseTagExpression(powerUps[i].Tags) == false)
                        {
                            continue;
                        }
                    }



                    // The per-monster dictionaries are created lazily, so a monster that matches
                    // no power-up gets no entries and Update never visits it.
                    if (thisMonsterPowerupValues == null)
                    {
                        thisMonsterPowerupValues = new Dictionary<int, double>();
                        monsterPowerupValues.Add(monster, thisMonsterPowerupValues);
                    }

                    if (thisMonsterEffects == null)
                    {
                        thisMonsterEffects = new Dictionary<int, Effect>();
                        monsterPowerupEffects.Add(monster, thisMonsterEffects);
                    }


                    if (thisMonsterTimers == null)
                    {
                        thisMonsterTimers = new Dictionary<int, float>();
                        monsterPowerupTimers.Add(monster, thisMonsterTimers);
                    }


                    thisMonsterPowerupValues.Add(i, 0);
                    thisMonsterTimers.Add(i, powerUps[i].Interval);

                    // Each effect starts at amount zero and grows only through DoPowerUp. Its
                    // source is named after the current objective.
                    Effect e = new Effect(controller, new SimpleEffectSource(controller.ActiveCampaignData.CurrentObjective.Name), powerUps[i].EffectDef, monster);
                    e.BaseEffectKey.SetEffectAmount(0, true);
                    e.CheckRequirementsAndApply();
                
                    thisMonsterEffects.Add(i, e);
                }

                // The deactivate handler is attached for every newly seen monster, whether or not
                // any power-up matched.
                monster.OnDeactivate += MonsterDeactivated;
                controller.ActiveCampaignData.DisplayValuesUpdated(ActiveCampaignData.AnimateDPSMode.Default);
            }
        }

        private void DoPowerUp(Monster monster, int index)
        {
            // Does nothing unless the monster still has both a value and an effect for this index.
            if(monsterPowerupValues.ContainsKey(monster) && monsterPowerupEffects.ContainsKey(monster) && monsterPowerupValues[monster].ContainsKey(index) && monsterPowerupEffects[monster].ContainsKey(index))
            {
                // Example: amount 5 with max 12 gives totals of 5, 10, 12, 12 and so on. The
                // effect amount is set to the running total each time, not increased by it.
                monsterPowerupValues[monster][index] += powerUps[index].Amount;
                if(powerUps[index].Max != null)
                {
                    monsterPowerupValues[monster][index] = Math.Min(monsterPowerupValues[monster][index], powerUps[index].Max.Value);
                }
                monsterPowerupEffects[monster][index].BaseEffectKey.SetEffectAmount(monsterPowerupValues[monster][index], true);
                controller.ActiveCampaignData.DisplayValuesUpdated(ActiveCampaignData.AnimateDPSMode.Default);
            }
        }

        /// <summary>
        /// This one-argument overload is the form subscribed to OnDeactivate.
        /// </summary>
        private void MonsterDeactivated(Monster m) {
            MonsterDeactivated(m, true);
        }

        private void MonsterDeactivated(Monster m, bool removeFromLists)
        {
            // Unsubscribes, unapplies each of the monster's effects, and drops its entries from
            // all three dictionaries before refreshing displayed values.
            m.OnDeactivate -= MonsterDeactivated;
            monsterPowerupValues.Remove(m);
        
            if(monsterPowerupEffects.ContainsKey(m))
            {
                foreach (Effect e in monsterPowerupEffects[m].Values)
                {
                    e.UnApply();
                }
            }

            monsterPowerupEffects.Remove(m);
            monsterPowerupTimers.Remove(m);
            controller.ActiveCampaignData.DisplayValuesUpdated(ActiveCampaignData.AnimateDPSMode.Default);
        }

        public void RemoveEffects()
        {
            controller.ActiveCampaignData.EventDispatcher.MonsterSpawned -= MonsterSpawned;
            // Iterates a copy of the keys because MonsterDeactivated removes entries from the
            // dictionary being walked.
            foreach (Monster e in monsterPowerupEffects.Keys.ToList()) {
                MonsterDeactivated(e, false);
            }

            monsterPowerupValues.Clear();
            monsterPowerupEffects.Clear();
            EnterFrameManager.Instance.Remove(this);
        }

        /// <summary>
        /// Area changes leave power-up state untouched.
        /// </summary>
        public void HandleAreaChanged(int areaLevel)
        {
            
        }
    }
}
