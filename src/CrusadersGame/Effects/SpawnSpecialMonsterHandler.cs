/*
 * Spawns a special monster once a condition given as a comma-separated string is met. The only
 * condition handled is "monsters_killed", whose parameters are a monster id to count and a kill
 * total. While the effect is applied, kills of that monster count down. At zero, a spawner is
 * added to the area's standard waves, and it produces the special monster whenever none with its
 * id is active. Killing the special monster restores the countdown and removes the spawner.
 * Removing the effect unsubscribes from kills and removes the spawner.
 */
using UnityEngine;
using System.Linq;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;

namespace CrusadersGame.Effects
{
    public class SpawnSpecialMonsterHandler : ActiveEffectKeyHandler
    {
        private int spawnMonsterId;
        private string condition;
        private string[] conditionParams;

        private int monstersKilledId;
        private int count;
        private bool spawnerAdded;

        /// <summary>
        /// Example: "monsters_killed,12,50" gives the condition "monsters_killed" and the
        /// parameters ["12","50"]. Any other condition leaves the handler inert, because every
        /// switch handles only "monsters_killed".
        /// </summary>
        public void Init(int spawnMonsterId, string conditionString)
        {
            this.spawnMonsterId = spawnMonsterId;
            string[] split = conditionString.Split(',');
            condition = split[0];
            conditionParams = split.Skip(1).ToArray();
            count = 0;
        }

        /// <summary>
        /// The parameters are parsed on every apply, so each application restores the full kill
        /// count.
        /// </summary>
        protected override void AddEffect()
        {
            switch (condition)
            {
                case "monsters_killed":
                    {
                        monstersKilledId = int.Parse(conditionParams[0]);
                        count = int.Parse(conditionParams[1]);

                        controller.ActiveCampaignData.EventDispatcher.MonsterKilled += MonsterKilled;

                        break;
                    }
            }
        }

        protected override void RemoveEffect()
        {
            switch (condition)
            {
                case "monsters_killed":
                    {
                        controller.ActiveCampaignData.EventDispatcher.MonsterKilled -= MonsterKilled;
                        break;
                    }
            }

            StopSpawner();
        }

        private void ResetCondition()
        {
            switch (condition)
            {
                case "monsters_killed":
                    {
                        count = int.Parse(conditionParams[1]);
                        break;
                    }
            }

            StopSpawner();
        }

        /// <summary>
        /// A kill of the special monster is checked first, so it resets the countdown even if its
        /// id also equals the counted id.
        /// </summary>
        private void MonsterKilled(ActiveCampaignData acd, MonsterDef def)
        {
            if (def.ID == spawnMonsterId)
            {
                ResetCondition();
            }
            else if (condition == "monsters_killed" && def.ID == monstersKilledId && count > 0)
            {
                count--;

                if (count == 0)
                {
                    StartSpawner();
                }
            }
        }

        /// <summary>
        /// spawnerAdded keeps the same delegate from being added to the waves twice, and lets
        /// StopSpawner remove it only once.
        /// </summary>
        private void StartSpawner()
        {
            if (!spawnerAdded)
            {
                spawnerAdded = true;
                controller.Area.StandardMonsterWaves.AddMonsterSpawner(SpawnSpecialMonster);
            }
        }

        private void StopSpawner()
        {
            if (spawnerAdded)
            {
                spawnerAdded = false;
                controller.Area.StandardMonsterWaves.RemoveMonsterSpawner(SpawnSpecialMonster);
            }
        }

        /// <summary>
        /// Returns null while a monster with spawnMonsterId is still active, so a new def is
        /// created only when none is present.
        /// </summary>
        private MonsterDef SpawnSpecialMonster(AreaLevel areaLevel)
        {
            if (!controller.Area.IsMonsterWithIDActive(spawnMonsterId))
            {
                return areaLevel.CreateMonsterDef(spawnMonsterId);
            }

            return null;
        }
    }
}
