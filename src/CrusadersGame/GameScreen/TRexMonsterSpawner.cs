/*
 * Spawns monsters out of a host monster, timed to the host's "attack" animation. A SpawnMonster
 * request either starts a new attack animation and waits, joins an animation already playing, or
 * spawns at once. Update flushes the waiting requests when the animation reaches spawnTime.
 * SpawnMonsterInternal places each monster at the host, then walks it to a random row while tweens
 * grow it from half size and ease its graphic offset to zero. The spawner removes itself from the
 * area when the host is killed and deactivated.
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
    public class TRexMonsterSpawner : MonsterSpawner
    {
        /// <summary>
        /// Seconds into the attack animation at which queued monsters are released; SpawnMonster
        /// also uses it to choose between queueing and spawning at once.
        /// </summary>
        public static readonly float spawnTime = 0.5f;

        private Monster monsterSource;
        /// <summary>
        /// The same monster as monsterSource, held as a Drawable; its X and Y anchor every spawn.
        /// </summary>
        private Drawable source;
        /// <summary>
        /// Read from the constructor data and 0 when the key is absent; offsetX shifts the spawn
        /// point sideways, while offsetY is only the starting graphic offset that eases to 0 during
        /// the walk-in.
        /// </summary>
        private float offsetX;
        private float offsetY;
        /// <summary>
        /// Seconds since the last attack animation started; it advances only while not paused.
        /// </summary>
        private float timeSinceAttackAnimation;
        /// <summary>
        /// Spawn requests waiting for the current attack animation to reach spawnTime.
        /// </summary>
        List<MonsterSpawnInfo> queuedMonsters = new List<MonsterSpawnInfo>();
        TweenGroup spawnAnimationTweens = new TweenGroup();

        public TRexMonsterSpawner(Monster monsterSource, Dictionary<string, object> data)
        {
            source = monsterSource;
            this.monsterSource = monsterSource;
            monsterSource.OnKilled += SourceKilled;

            monsterSource.ZOffset = -100f;

            if (data.ContainsKey("offset_x"))
            {
                offsetX = (float)SafeRead.Double(data, "offset_x");
            }

            if (data.ContainsKey("offset_y"))
            {
                offsetY = (float)SafeRead.Double(data, "offset_y");
            }
        }

        /// <summary>
        /// Kills that do not deactivate the host are ignored; otherwise the spawner unhooks itself
        /// and leaves the area, so no further spawns come from it.
        /// </summary>
        private void SourceKilled(Monster monster, Monster.LastHitInfo killingBlow, bool shouldDeactivate)
        {
            if (shouldDeactivate)
            {
                monster.OnKilled -= SourceKilled;
                area.RemoveMonsterSpawner(this);
            }
        }

        protected override void ActivateInternal()
        {
            // Starting far above 2 seconds makes the first SpawnMonster call play the attack
            // animation instead of spawning at once.
            timeSinceAttackAnimation = 9999999f;
            EnterFrameManager.Instance.Add(this, Update, false);
        }

        private void Update(float timeElapsed)
        {
            if (!Paused)
            {
                float lastTimeSinceAttackAnimation = timeSinceAttackAnimation;

                timeSinceAttackAnimation += timeElapsed;

                // This fires only on the frame the timer crosses spawnTime: 0.45 + 0.1 = 0.55
                // releases the queue, and the next frame starts at 0.55, so it does not fire
                // again.
                if (lastTimeSinceAttackAnimation < spawnTime && timeSinceAttackAnimation >= spawnTime)
                {
                    foreach (MonsterSpawnInfo monsterSpawnInfo in queuedMonsters)
                    {
                        SpawnMonsterInternal(monsterSpawnInfo.MonsterGenerator, monsterSpawnInfo.MonsterDef, monsterSpawnInfo.Callback);
                    }
                    // The queue is cleared only after the loop, since changing a list inside its
                    // foreach throws.
                    queuedMonsters.Clear();
                }
            }
        }

        protected override void DeactivateInternal()
        {
            // Stops the per-frame Update and drops any spawn tweens still running.
            EnterFrameManager.Instance.Remove(this);
            spawnAnimationTweens.Clear();
        }

        protected override void PauseInternal()
        {
        }

        protected override void ResumeInternal()
        {
        }

        protected override void MonsterDeactivatedInternal(Monster monster)
        {
        }


        /// <summary>
        /// Above 2 s the attack animation restarts and the request is queued, below spawnTime the
        /// request joins the animation already playing, and between the two it spawns now. For
        /// example, at 1.0 s the monster appears at once, while at 2.5 s it waits 0.5 s for the new
        /// animation. Requests made while the host is stunned are dropped, not queued.
        /// </summary>
        protected override void SpawnMonster(MonsterGenerator monsterGenerator, MonsterDef monsterDef, Action<Monster> onSpawned)
        {
            if (monsterSource.Stunned)
            {
                return;
            }

            if (timeSinceAttackAnimation > 2f)
            {
                timeSinceAttackAnimation = 0f;
                monsterSource.SetAnimation("attack");
                queuedMonsters.Add(new MonsterSpawnInfo() { MonsterDef = monsterDef, MonsterGenerator = monsterGenerator, Callback = onSpawned });
            }
            else if (timeSinceAttackAnimation < spawnTime)
            {
                queuedMonsters.Add(new MonsterSpawnInfo() { MonsterGenerator = monsterGenerator, MonsterDef = monsterDef, Callback = onSpawned });
            }
            else
            {
                SpawnMonsterInternal(monsterGenerator, monsterDef, onSpawned);
            }
        }

        private void SpawnMonsterInternal(MonsterGenerator monsterGenerator, MonsterDef monsterDef, Action<Monster> onSpawned)
        {
            Vector2 spawnPos = new Vector2(source.X + offsetX, source.Y);
            Monster monster = area.ActivateMonster(monsterDef, monsterGenerator, (int)spawnPos.x, (int)spawnPos.y, false);
            if (monster != null)
            {
                // The target row is picked at random within the area's spawn band.
                int walkToY = gameController.PlayAreaRect.GetRandomSpawnY(areaLevel.AreaDef.SpawnAreaStart, areaLevel.AreaDef.SpawnAreaEnd);
                monster.SetSpawn(null, walkToY);

                // The walk ends 70 to 120 units left of the spawn point, since 70 plus
                // RandomDouble() times 50 falls in that range.
                Vector2 walkTo = new Vector2(source.X + offsetX - (float)(70 + Utils.RandomDouble() * 50), walkToY);
                const float transitionSpeed = 500;

                monster.WalkTo((int)walkTo.x, (int)walkTo.y, TransitionWalkComplete, transitionSpeed, "idle");
                // The monster starts at half size, and the next tween grows it to full size over
                // 0.3.
                monster.AdditionalMonsterScale = 0.5f;

                spawnAnimationTweens.AddNew((float val) =>
                {
                    monster.AdditionalMonsterScale = val;
                }
                , null, SimpleTween.EaseLinear, 0.5f, 1f, 0.3f);

                // This duration matches the walk at transitionSpeed, so the graphic reaches offset
                // 0 as the walk ends; a 250-unit walk gives 0.5.
                float walkToLength = (walkTo - spawnPos).magnitude;
                float walkedTime = walkToLength / transitionSpeed;
                spawnAnimationTweens.AddNew((float val) =>
                {
                    monster.UpdateMonsterGraphicOffset(0f, val);
                }
                , null, SimpleTween.QuadEaseIn, offsetY, 0f, walkedTime).ForceUpdateCall();

                AddMonster(monster, onSpawned);
            }
        }

        private void TransitionWalkComplete(Monster monster)
        {
            monster.DoneTransitioning();
        }

        /// <summary>
        /// Holds the arguments of one deferred spawn request, which Update replays.
        /// </summary>
        private struct MonsterSpawnInfo
        {
            public MonsterDef MonsterDef;
            public MonsterGenerator MonsterGenerator;
            public Action<Monster> Callback;
        }
    }
}
