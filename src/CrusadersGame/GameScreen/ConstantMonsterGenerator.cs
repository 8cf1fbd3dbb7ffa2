/*
 * Spawns monsters on a repeating randomized timer while its area is active, configured from a
 * details dictionary. Activation registers a per-frame Update that counts the timer down. When the
 * timer runs out, Update spawns a random monster from the configured ids and draws a new interval.
 * Deactivation unregisters the Update.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
using CrusadersGame.Defs;


namespace CrusadersGame.GameScreen
{
    public class ConstantMonsterGenerator : MonsterGenerator
    {
        private float baseTime;
        private float randomAmount;
        private bool staticMonsters;
        private List<Int32> monsterIds = new List<int>();
        private bool stopOnBGStop = true;
        private bool allowStun = true;
        /// <summary>
        /// monster_id and monster_ids are both added when present. static turns stunning off, but
        /// allow_stun is read afterwards and overrides it when given.
        /// </summary>
        public ConstantMonsterGenerator(Dictionary<string, System.Object> details)
        {
            this.baseTime = (float)SafeRead.Double(details, "base_time");
            this.randomAmount = details.ContainsKey("random") ? (float)SafeRead.Double(details, "random") : 0f;
            if (details.ContainsKey("monster_id"))
            {
                this.monsterIds.Add(SafeRead.Int(details, "monster_id"));
            }

            if (details.ContainsKey("monster_ids"))
            {
                this.monsterIds.AddRange(SafeRead.ListInt(details, "monster_ids"));
            }

            if (details.ContainsKey("static"))
            {
                this.staticMonsters = SafeRead.Bool(details, "static");

                if (this.staticMonsters)
                {
                    this.allowStun = false;
                }
            }

            if (details.ContainsKey("stop_on_bg_stop"))
            {
                this.stopOnBGStop = SafeRead.Bool(details, "stop_on_bg_stop");
            }

            if (details.ContainsKey("allow_stun"))
            {
                this.allowStun = SafeRead.Bool(details, "allow_stun");
            }
        }

        /// <summary>
        /// Stays -1 until ActivateInternal sets a short first delay of 0.3 s.
        /// </summary>
        private float nextSpawnTime = -1;
        protected override void ActivateInternal()
        {
            this.nextSpawnTime = .3f;
            EnterFrameManager.Instance.Add(this, this.Update);
        }

        private void SetSpawnTimer()
        {
            // Draws an interval within randomAmount/2 of baseTime; e.g. base 5 and random 2 give
            // about 4 to 6 seconds.
            this.nextSpawnTime = baseTime - randomAmount * .5f + (float)Utils.RandomDouble() * randomAmount;
        }

        private void SpawnNewMonster()
        {
            if (monsterIds.Count > 0)
            {
                // The floor of a random fraction times the count picks an index into the list.
                int monsterId = monsterIds[(int)Math.Floor(Utils.RandomDouble() * monsterIds.Count)];
                MonsterDef monsterDef = this.areaLevel.CreateMonsterDef(monsterId);
                if (staticMonsters)
                {
                    monsterDef.StaticMonster = true;
                }
                monsterDef.AllowStun = this.allowStun;
                this.SpawnMonster(monsterDef);
            }

            // The timer is reset even when no ids are configured, so the generator keeps cycling
            // without spawning.
            this.SetSpawnTimer();
        }

        private void Update(float timeElapsed)
        {
            if (Paused)
                return;

            if (!area.Active)
            {
                return;
            }

            // With stop_on_bg_stop on, which is the default, both spawning and the countdown pause
            // while the background is stopped or paused.
            if (stopOnBGStop)
            {
                if (area.ScrollSpeed <= 0 || area.ScrollingBackground.Paused)
                {
                    return;
                }
            }


            if (nextSpawnTime > 0)
            {
                nextSpawnTime -= timeElapsed;
            }

            // If the new interval is zero or less, e.g. base_time 0 with no random, a monster
            // spawns every frame.
            if (nextSpawnTime <= 0)
            {
                SpawnNewMonster();
            }
        }

        protected override void DeactivateInternal()
        {
            EnterFrameManager.Instance.Remove(this);
        }
    }
}
