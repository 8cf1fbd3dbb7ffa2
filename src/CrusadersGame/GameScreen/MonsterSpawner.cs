/*
 * Abstract base for spawn strategies. It keeps a pause counter, an active flag, the pending
 * delayed-spawn timers and the set of monsters it spawned; subclasses supply the Internal hooks
 * and the actual spawning. Setup must run first, because it stores the controller and its Area. A
 * delayed spawn borrows a timer from a static pool, and the private overload returns that timer
 * before calling the abstract SpawnMonster. Subclasses register each new monster through
 * AddMonster, which subscribes to its deactivation. Deactivate cancels pending timers and forgets
 * the spawned monsters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen
{
    public abstract class MonsterSpawner
    {
        protected CrusadersGameController gameController;
        protected Area                    area;
        protected AreaLevel               areaLevel;

        /// <summary>
        /// Pauses nest: Pause, Pause, Resume leaves the spawner paused, and the second Resume calls
        /// ResumeInternal. A Resume at zero is ignored, so the count never goes negative.
        /// </summary>
        private int pauseCount;

        public void Setup(CrusadersGameController gameController)
        {
            this.gameController = gameController;
            area                = gameController.Area;
        }

        public void SetGeneralData(Dictionary <string, object> data) { }

        public void SetAreaLevel(AreaLevel areaLevel)
        {
            this.areaLevel = areaLevel;
        }

        public bool Paused => pauseCount > 0;

        public void Pause()
        {
            pauseCount++;
            if (pauseCount == 1)
            {
                PauseInternal();
            }
        }

        public void Resume()
        {
            if (pauseCount > 0)
            {
                pauseCount--;
                if (pauseCount == 0)
                {
                    ResumeInternal();
                }
            }
        }

        public bool Active { get; private set; }

        protected abstract void PauseInternal();
        protected abstract void ResumeInternal();

        /// <summary>
        /// Activate and Deactivate each return early when already in the requested state, so their
        /// Internal hooks never run twice in a row.
        /// </summary>
        public void Activate()
        {
            if (Active)
            {
                return;
            }
            Active = true;
            ActivateInternal();
        }

        protected abstract void ActivateInternal();

        public void Deactivate()
        {
            if (!Active)
            {
                return;
            }
            Active = false;
            // OnFinish is cleared before the timer goes back to the shared pool, so a reused timer
            // cannot fire this spawner's old closure.
            foreach (SimpleTimer activeTimer in activeTimers)
            {
                activeTimer.Stop();
                activeTimer.OnFinish = null;
                timerPool.ReturnObject(activeTimer);
            }
            activeTimers.Clear();
            // Cleared monsters do not reach MonsterDeactivatedInternal; they remain subscribed,
            // but MonsterDeactivated ignores them because they are no longer in the set.
            spawnedMonsters.Clear();
            DeactivateInternal();
        }

        protected abstract void DeactivateInternal();

        protected abstract void MonsterDeactivatedInternal(Monster monster);

        /// <summary>
        /// Tracks pending delayed spawns so Deactivate can stop them and return them to the pool.
        /// </summary>
        HashSet <SimpleTimer> activeTimers = new HashSet <SimpleTimer> ();

        public void SpawnMonster(MonsterGenerator     monsterGenerator,
                                 Defs.MonsterDef      monsterDef,
                                 double               delay = 0,
                                 Action <Monster>     onSpawned = null)
        {
            // A delay of zero or less spawns at once, without borrowing a timer.
            if (delay > 0)
            {
                var timer = timerPool.GetNextObject();
                activeTimers.Add(timer);
                timer.Start((float)delay,
                            () =>
                            {
                                // The closure captures the timer, so the callback can release the
                                // same instance it came from.
                                SpawnMonster(
                                    monsterGenerator,
                                    timer,
                                    monsterDef,
                                    onSpawned);
                            });
            }
            else
            {
                SpawnMonster(
                    monsterGenerator,
                    null,
                    monsterDef,
                    onSpawned);
            }
        }

        private void SpawnMonster(MonsterGenerator         monsterGenerator,
                                  SimpleTimer              timer,
                                  Defs.MonsterDef          monsterDef,
                                  Action <Monster>         onSpawned)
        {
            if (timer != null)
            {
                timer.OnFinish = null;
                activeTimers.Remove(timer);
                timerPool.ReturnObject(timer);
            }
            SpawnMonster(monsterGenerator,
                         monsterDef,
                         onSpawned);
        }

        protected abstract void SpawnMonster(MonsterGenerator monsterGenerator,
                                             Defs.MonsterDef  monsterDef,
                                             Action <Monster> onSpawned);

        private HashSet <Monster> spawnedMonsters = new HashSet <Monster> ();

        public IEnumerable <Monster> SpawnedMonsters => spawnedMonsters;

        /// <summary>
        /// onSpawned runs before the monster is added to the set and before the deactivation
        /// handler is attached.
        /// </summary>
        protected void AddMonster(Monster          monster,
                                  Action <Monster> onSpawned)
        {
            if (onSpawned != null)
            {
                onSpawned(monster);
            }
            spawnedMonsters.Add(monster);
            monster.OnDeactivate += MonsterDeactivated;
        }

        /// <summary>
        /// Static, so every spawner instance shares one timer pool.
        /// </summary>
        private static ObjectPool <SimpleTimer> timerPool = new ObjectPool <SimpleTimer> ();

        private void MonsterDeactivated(Monster monster)
        {
            // Only monsters this spawner still tracks are handled, so a repeated or foreign
            // deactivation never reaches MonsterDeactivatedInternal.
            if (spawnedMonsters.Contains(monster))
            {
                spawnedMonsters.Remove(monster);
                MonsterDeactivatedInternal(monster);
            }
        }
    }
}
