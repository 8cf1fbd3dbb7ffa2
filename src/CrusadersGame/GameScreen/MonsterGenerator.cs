/*
 * Spawns monsters through randomly chosen registered spawners and tracks which spawned monsters
 * are still alive. Each spawn counts as waiting under its monster ID until the spawner's callback
 * delivers the monster. The monster is then tracked until its deactivate event removes it. Pausing
 * is counted, so nested pairs reach PauseInternal only on the first Pause and ResumeInternal only
 * on the matching last Resume. Activate and Deactivate ignore repeated calls.
 */
using System;
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using CrusadersGame;
using CrusadersGame.Defs;
using UnityGameEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen
{
    public abstract class MonsterGenerator
    {
        protected CrusadersGameController gameController;
        protected Area area;
        protected AreaLevel areaLevel;
        List<MonsterSpawner> spawners = new List<MonsterSpawner>();
        HashSet<Monster> aliveSpawnedMonsters = new HashSet<Monster>();
        int pauseCount;

        Dictionary<int, int> waitingSpawnsByMonsterId = new Dictionary<int, int>();

        Dictionary<string, object> additionalProperties;
        public bool DefaultNonBlockingMonsters;

        protected MonsterGenerator() { }

        public void Setup(CrusadersGameController gameController)
        {
            this.gameController = gameController;
            area = gameController.Area;
        }

        public void SetAreaLevel(AreaLevel areaLevel)
        {
            this.areaLevel = areaLevel;
        }

        public bool Paused
        {
            get
            {
                return pauseCount > 0;
            }
        }

        public void Pause()
        {
            // For example, Pause, Pause, Resume leaves the count at 1, so the generator stays
            // paused.
            pauseCount++;
            if (pauseCount == 1)
                PauseInternal();
        }

        public void Resume()
        {
            // Resume calls without a matching Pause are ignored, so the count never goes below
            // zero.
            if (pauseCount > 0)
            {
                pauseCount--;
                if (pauseCount == 0)
                    ResumeInternal();
            }
        }

        protected virtual void PauseInternal() { }
        protected virtual void ResumeInternal() { }

        public bool Active { get; private set; }

        public void Activate()
        {
            if (Active)
                return;
            Active = true;

            ActivateInternal();
        }

        public void Deactivate()
        {
            if (!Active)
                return;
            Active = false;

            // Monsters dropped here stay subscribed, but MonsterDeactivated then finds them
            // missing and skips MonsterDeactivatedInternal.
            aliveSpawnedMonsters.Clear();

            DeactivateInternal();
        }

        protected abstract void ActivateInternal();
        protected abstract void DeactivateInternal();

        public IEnumerable<MonsterSpawner> Spawners
        {
            get
            {
                return spawners;
            }
        }

        public void AddSpawner(MonsterSpawner spawner)
        {
            if (spawners.Contains(spawner))
                return;

            spawners.Add(spawner);
        }

        public void RemoveSpawner(MonsterSpawner spawner)
        {
            if (!spawners.Contains(spawner))
                return;

            spawners.Remove(spawner);
        }

        public IEnumerable<Monster> AliveSpawnedMonsters
        {
            get
            {
                return aliveSpawnedMonsters;
            }
        }

        public void SetGeneralData(Dictionary<string, object> data)
        {
            // Only the "properties" entry is read; without it, earlier properties are kept.
            if (data.ContainsKey("properties"))
                additionalProperties = data.DictStrObj("properties");
        }

        public int CountWaitingByMonsterId(int monsterId)
        {
            // Returns 0 for IDs with no pending spawn.
            return waitingSpawnsByMonsterId.GetValueOrDefault(monsterId, 0);
        }

        protected void SpawnMonster(MonsterDef monsterDef, double delay = 0)
        {
            if (monsterDef == null)
                return;
            // The passed definition itself is modified, so this setting and the added properties
            // below stay on that object. With no spawners, nothing is counted as waiting.
            if (DefaultNonBlockingMonsters)
                monsterDef.BlocksSpawns = false;
            if (spawners.Count == 0)
                return;

            if (!waitingSpawnsByMonsterId.ContainsKey(monsterDef.ID))
                waitingSpawnsByMonsterId.Add(monsterDef.ID, 0);
            waitingSpawnsByMonsterId[monsterDef.ID]++;

            if (additionalProperties != null)
            {
                monsterDef.StartModifyProperties();
                monsterDef.Properties.AddRange(additionalProperties);
                monsterDef.ProcessProperties();
            }

            var spawner = spawners[(int)Math.Floor(Utils.RandomDouble() * spawners.Count)];
            spawner.SpawnMonster(this, monsterDef, delay, MonsterSpawned);
        }

        void MonsterSpawned(Monster monster)
        {
            // An entry is removed when its count reaches zero, so the dictionary only holds IDs
            // with pending spawns.
            if (waitingSpawnsByMonsterId.ContainsKey(monster.MonsterDef.ID))
            {
                waitingSpawnsByMonsterId[monster.MonsterDef.ID]--;
                if (waitingSpawnsByMonsterId[monster.MonsterDef.ID] <= 0)
                    waitingSpawnsByMonsterId.Remove(monster.MonsterDef.ID);
            }
            monster.OnDeactivate += MonsterDeactivated;
            aliveSpawnedMonsters.Add(monster);
        }

        public void AddChainedMonster(Monster fromMonster, Monster newMonster)
        {
            // A chained monster is tracked only if the monster it came from is tracked by this
            // generator.
            if (aliveSpawnedMonsters.Contains(fromMonster))
            {
                newMonster.OnDeactivate += MonsterDeactivated;
                aliveSpawnedMonsters.Add(newMonster);
            }
        }

        void MonsterDeactivated(Monster monster)
        {
            if (aliveSpawnedMonsters.Contains(monster))
            {
                aliveSpawnedMonsters.Remove(monster);
                MonsterDeactivatedInternal(monster);
            }
        }

        protected virtual void MonsterDeactivatedInternal(Monster monster) { }

        public virtual void CheckForNewSpawns() { }

        public void Clear()
        {
            // Only the spawners are cleared; alive monsters and waiting counts are kept.
            spawners.Clear();
        }
    }
}
