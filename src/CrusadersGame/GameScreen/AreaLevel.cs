/*
 * Turns an area definition and a level number into the values a running level uses: monster health
 * and gold, the quest goal and progress text, spawn timing, and finished monster definitions. The
 * constructor stores the campaign's current rules, so health and gold are fixed for each instance,
 * while speed and damage are worked out from Level whenever a monster def is built. Every
 * CreateMonsterDef overload ends in the one that takes a MonsterDef, which copies the input,
 * merges extra properties, then fills in scaled stats. The quest and its loot share QuestAmount,
 * which ResetQuest and SetQuestComplete set to their start and end states.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.Defs;
using CrusadersGame.GameChanges;
using UnityEngine;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen
{
    public class AreaLevel
    {
        int areaIndex;
        AreaDef areaDef;
        int level;
        public string QuestProgressDesc = string.Empty;
        public string QuestDesc = string.Empty;
        public int QuestAmount;
        public int QuestRemaining = 5;
        public string DisplayName = string.Empty;
        public double SpawnTime = 2;
        public double Health;
        public double MonsterGold;
        public int QuestKillGoal = 1;
        public int LootInterval = 1;
        /// <summary>
        /// Counters for SpawnNextQuestLoot: how many calls since the last reset, and how many quest
        /// items have been handed out.
        /// </summary>
        int lootRequested;
        int lootSpawned;
        ActiveCampaignData activeCampaign;
        GameRules currentRules;

        public static readonly double MONSTER_DAMAGE_PER_LEVEL = 1.0;

        public AreaLevel(ActiveCampaignData activeCampaign, AreaDef areaDef, int areaIndex, int level)
        {
            this.activeCampaign = activeCampaign;
            // This reference is stored, but some methods read activeCampaign.CurrentRules again
            // instead, so the two differ if the campaign's rules object is replaced.
            currentRules = activeCampaign.CurrentRules;
            this.areaDef = areaDef;
            this.areaIndex = areaIndex;
            this.level = level;
            areaDef.SetLevelSpecificProperties(level);
            SpawnTime = AreaDef.BaseSpawnTime;
            DisplayName = areaDef.Name + " - Level " + Level;
            // Health and gold use the rules' level offsets, so a health offset of 2 on level 10
            // reads the health of level 12.
            Health = ComputeHealth(currentRules.MonsterLevelOffsets.Health);
            MonsterGold = ComputeGold(currentRules.MonsterLevelOffsets.Gold);
            QuestDef questDef = areaDef.QuestDef;
            // The progress text is the boss or item name plus a verb, taken from the quest's
            // "quest_verb" property if set, else a default for each type; other quest types keep
            // the empty string.
            switch (questDef.QuestType)
            {
                case QuestDef.QuestTypes.Boss:
                    QuestProgressDesc = "Boss " + (questDef.Properties.ContainsKey("quest_verb") ? SafeRead.GetString(questDef.Properties, "quest_verb") : "Defeated");
                    break;
                case QuestDef.QuestTypes.Collect:
                case QuestDef.QuestTypes.CollectFromMonster:
                    QuestProgressDesc = questDef.QuestItemName + " " + (questDef.Properties.ContainsKey("quest_verb") ? SafeRead.GetString(questDef.Properties, "quest_verb") : "Collected");
                    break;
                case QuestDef.QuestTypes.Kill:
                case QuestDef.QuestTypes.KillStaticMonsters:
                    QuestProgressDesc = questDef.QuestItemName + " " + (questDef.Properties.ContainsKey("quest_verb") ? SafeRead.GetString(questDef.Properties, "quest_verb") : "Killed");
                    break;
            }
            // The goal is scaled by the rules and truncated, so 1.5 × 5 = 7.5 gives 7; "AMOUNT" in
            // the description is then replaced by that number.
            QuestAmount = (int)(activeCampaign.CurrentRules.QuestRequirementMultiplier * questDef.GoalAmount);
            QuestDesc = questDef.Description.Replace("AMOUNT", string.Empty + QuestAmount);
            QuestKillGoal = currentRules.QuestKillGoal;
            // Spreads quest items over kills: a kill goal of 25 with 10 items gives 2.5, rounded
            // up to 3, so every third loot request can drop an item.
            LootInterval = (int)Math.Ceiling((float)QuestKillGoal / QuestAmount);

            // Levels below the campaign's highest unlocked level start finished; the frontier
            // level starts with a full quest and fires no event.
            if (activeCampaign.HighestAvailableAreaLevel > Level)
                SetQuestComplete();
            else
                ResetQuest(false);
        }

        public AreaDef AreaDef { get { return areaDef; } }
        public int Level { get { return level; } }
        /// <summary>
        /// Every fifth level (5, 10, 15...) is a boss level, both here and in IsBossLevel.
        /// </summary>
        public bool IsBossArea { get { return Level % 5 == 0; } }

        public static bool IsBossLevel(int level)
        {
            return level % 5 == 0;
        }

        /// <summary>
        /// A fixed regular spawn time in the rules passed in takes priority over the area's base
        /// spawn time; with no rules passed, the area value is used.
        /// </summary>
        public double GetSpawnTime(GameRules currentRules = null)
        {
            if (currentRules != null && currentRules.RegularMonsterSpawnTime != null)
                return currentRules.RegularMonsterSpawnTime.Value;
            return SpawnTime;
        }

        /// <summary>
        /// Restores the full quest and zeroes both loot counters; a quest-updated event fires
        /// unless sendEvent is false.
        /// </summary>
        public void ResetQuest(bool sendEvent = true)
        {
            lootRequested = 0;
            lootSpawned = 0;
            QuestRemaining = QuestAmount;
            if (sendEvent)
                activeCampaign.EventDispatcher.FireAreaQuestUpdated(this);
        }

        /// <summary>
        /// Also marks all quest loot as spawned, so SpawnNextQuestLoot returns 0 until ResetQuest
        /// runs.
        /// </summary>
        public void SetQuestComplete()
        {
            QuestRemaining = 0;
            lootSpawned = QuestAmount;
        }

        public int GetAverageNumberOfMonstersPerWave(GameRules currentRules = null)
        {
            // Rules with a fixed spawn time count one monster per wave.
            if (currentRules != null && currentRules.RegularMonsterSpawnTime != null)
                return 1;
            // Otherwise the count is 4 for areas with boss waves and 2 for others, times the enemy
            // multiplier of the rules passed in or the stored ones, then truncated: 2 × 1.5 gives
            // 3.
            double monsterCount = areaDef.HasBossWaves ? 4 : 2;
            monsterCount *= (currentRules ?? this.currentRules).EnemyMultiplier;
            return (int)monsterCount;
        }

        public double GetMonsterAverageTimeUntilAttack()
        {
            // The distance left from the play-area width after the transition and attack margins,
            // divided by the average speed of this area's monsters.
            double distanceToCover = GamePlayAreaRect.DEFAULT_PLAY_AREA_WIDTH - Monster.MONSTER_TRANSITION_THRESHOLD - Monster.ATTACK_THRESHOLD - Monster.ATTACK_DISTANCE;
            return distanceToCover / GetAverageMonsterSpeed();
        }

        /// <summary>
        /// Builds a def at another level by swapping the level field and then restoring it; -1
        /// means the current level. Health and MonsterGold come from the constructor and stay the
        /// same, while Level, IsBossArea, speed and damage follow the swap.
        /// </summary>
        public MonsterDef AdminTestCreateMonsterDef(MonsterDef input, int spawnLevel = -1)
        {
            if (spawnLevel == -1)
                return CreateMonsterDef(input);
            int backUpLevel = level;
            this.level = spawnLevel;
            MonsterDef ret = CreateMonsterDef(input);
            this.level = backUpLevel;
            return ret;
        }

        public MonsterDef CreateMonsterDef(int mID)
        {
            return CreateMonsterDef(mID, false);
        }

        public MonsterDef CreateMonsterDef(int mID, bool isBoss)
        {
            return CreateMonsterDef(mID, null, isBoss);
        }

        public MonsterDef CreateMonsterDef(int mID, Dictionary<string, object> copyProperties)
        {
            return CreateMonsterDef(mID, copyProperties, false);
        }

        public MonsterDef CreateMonsterDef(int mID, Dictionary<string, object> copyProperties, bool isBoss)
        {
            MonsterDef inputDef = CrusadersGameDataSet.Instance.GetMonsterDefByID(mID);

            return CreateMonsterDef(inputDef, copyProperties, isBoss);
        }

        public MonsterDef CreateMonsterDef(MonsterDef input)
        {
            return CreateMonsterDef(input, false);
        }

        public MonsterDef CreateMonsterDef(MonsterDef input, bool isBoss)
        {
            return CreateMonsterDef(input, null, isBoss);
        }

        /// <summary>
        /// Returns null for null input. Properties are merged into the copy in a fixed order: the
        /// caller's copyProperties, then the rules' regular or boss set, then tag sets, then the
        /// area's set for this monster ID.
        /// </summary>
        public MonsterDef CreateMonsterDef(MonsterDef input, Dictionary<string, object> copyProperties, bool isBoss = false)
        {
            if (input == null)
                return null;

            // All changes below go to the result of input.Copy(), not to input.
            MonsterDef ret = input.Copy();
            bool addedPropertiesThatNeedReprocessing = false;
            if (copyProperties != null)
            {
                ret.StartModifyProperties();
                ret.Properties.AddRange(copyProperties);
                addedPropertiesThatNeedReprocessing = true;
            }

            // isBoss can only turn boss status on, and it is set before the checks below so that
            // it picks between the regular and boss property sets.
            if (isBoss)
                ret.Boss = true;

            // A monster gets one of these two sets, never both.
            if (!ret.Boss && currentRules.AddedMonsterProperties != null)
            {
                ret.StartModifyProperties();
                ret.Properties.AddRange(currentRules.AddedMonsterProperties);
                addedPropertiesThatNeedReprocessing = true;
            }

            if (ret.Boss && currentRules.AddedBossMonsterProperties != null)
            {
                ret.StartModifyProperties();
                ret.Properties.AddRange(currentRules.AddedBossMonsterProperties);
                addedPropertiesThatNeedReprocessing = true;
            }

            // Tag sets are skipped for bosses, and on boss levels, unless the rules allow each
            // case; tags are read from input, not from the copy.
            if (currentRules.AddedMonsterPropertiesByTag != null)
            {
                if(!ret.Boss || currentRules.AddMonsterPropertiesByTagToBoss)
                {
                    if (!IsBossArea || currentRules.AddMonsterPropertiesByTagOnBossLevels)
                    {
                        foreach (var tag in input.Tags)
                        {
                            if (currentRules.AddedMonsterPropertiesByTag.ContainsKey(tag))
                            {
                                ret.StartModifyProperties();
                                ret.Properties.AddRange((Dictionary<string, object>)currentRules.AddedMonsterPropertiesByTag[tag]);
                                addedPropertiesThatNeedReprocessing = true;
                            }
                        }
                    }
                }
            }

            if (areaDef.AreaMonsterProperties != null && areaDef.AreaMonsterProperties.ContainsKey(ret.ID))
            {
                ret.StartModifyProperties();
                ret.Properties.AddRange(areaDef.AreaMonsterProperties[ret.ID]);
                addedPropertiesThatNeedReprocessing = true;
            }
            
            // ProcessProperties runs once, after all merges, and only if something was merged.
            if(addedPropertiesThatNeedReprocessing)
                ret.ProcessProperties();

            ret.Level = Level;
            MonsterDef.HealthRange range = ret.DefaultHealthRange;
            // For example, area health 1000, a def multiplier of 2 and a rules multiplier of 1.5
            // give 3000; a fixed OverrideHealth replaces the result. The range is read, changed
            // and assigned back.
            range.MaxHealth = Health * (ret.OverrideHealthMultiplier ?? ret.HealthMultiplier) * currentRules.MonsterHealthMultiplier;
            if (ret.OverrideHealth != null)
                range.MaxHealth = ret.OverrideHealth.Value;
            ret.DefaultHealthRange = range;
            ret.Gold = MonsterGold * ret.GoldMultiplier * ret.AdditionalGoldMultiplier;

            GameRules.MonsterBaseStatsData statsData = activeCampaign.CurrentRules.MonsterBaseStats;

            // Speed grows from the base with each level: a base of 10 with rate 1.01 gives 10 at
            // level 1 and 10 × 1.0201 = 10.201 at level 3; a curve, when set, replaces this
            // formula.
            double speedBaseVal = statsData.BaseSpeed * Math.Pow(statsData.SpeedGrowthRate, Level - 1);
            if (statsData.SpeedGrowthRateCurve != null)
                speedBaseVal = statsData.GetCurveValue(statsData.SpeedGrowthRateCurve, Level, statsData.BaseSpeed);
            ret.Speed = speedBaseVal * ret.SpeedMultiplier * activeCampaign.CurrentRules.MonsterMoveSpeedMultiplier * ret.AdditionalSpeedMultiplier;

            ret.AttackDPS = ComputeMonsterAttackDPS(ret, currentRules.MonsterLevelOffsets.Damage);
            return ret;
        }

        /// <summary>
        /// Passing gold sets the reward directly; -1 means use the computed gold instead.
        /// </summary>
        public MonsterDef CreateTreasureMonster(double gold = -1)
        {
            // Monster 99 is used unless the rules give a list of override IDs, in which case a
            // random one is picked.
            int defID = 99;
            if (activeCampaign.CurrentRules.OverrideTreasureMonsterIDs != null)
                defID = activeCampaign.CurrentRules.OverrideTreasureMonsterIDs.GetRandomElement();

            MonsterDef ret = CrusadersGameDataSet.Instance.GetMonsterDefByID(defID).Copy();
            bool addedPropertiesThatNeedReprocessing = false;
            
            if (currentRules.AddedMonsterProperties != null)
            {
                // Unlike CreateMonsterDef, the regular rule set can reach a boss here when
                // AddMonsterPropertiesToBoss is set, no boss-only set is added, and tags are read
                // from the copy.
                if (!ret.Boss || currentRules.AddMonsterPropertiesToBoss)
                {
                    ret.StartModifyProperties();
                    ret.Properties.AddRange(currentRules.AddedMonsterProperties);
                    addedPropertiesThatNeedReprocessing = true;
                }
            }
            if (currentRules.AddedMonsterPropertiesByTag != null)
            {
                if (!ret.Boss || currentRules.AddMonsterPropertiesByTagToBoss)
                {
                    if (!IsBossArea || currentRules.AddMonsterPropertiesByTagOnBossLevels)
                    {
                        foreach (var tag in ret.Tags)
                        {
                            if (currentRules.AddedMonsterPropertiesByTag.ContainsKey(tag))
                            {
                                ret.StartModifyProperties();
                                ret.Properties.AddRange((Dictionary<string, object>)currentRules.AddedMonsterPropertiesByTag[tag]);
                                addedPropertiesThatNeedReprocessing = true;
                            }
                        }
                    }
                }
            }
            if (areaDef.AreaMonsterProperties != null && areaDef.AreaMonsterProperties.ContainsKey(ret.ID))
            {
                ret.StartModifyProperties();
                ret.Properties.AddRange(areaDef.AreaMonsterProperties[ret.ID]);
                addedPropertiesThatNeedReprocessing = true;
            }
            if (addedPropertiesThatNeedReprocessing)
                ret.ProcessProperties();

            ret.Level = Level;
            MonsterDef.HealthRange range = ret.DefaultHealthRange;
            // No rules health multiplier is applied here, and speed is the def's own speed times
            // the move multiplier, with no growth per level.
            range.MaxHealth = Health * (ret.OverrideHealthMultiplier ?? ret.HealthMultiplier);
            if(ret.OverrideHealth != null)
                range.MaxHealth = ret.OverrideHealth.Value;
            ret.DefaultHealthRange = range;
            ret.AttackDPS = ComputeMonsterAttackDPS(ret, currentRules.MonsterLevelOffsets.Damage);
            ret.TreasureMonster = true;
            ret.Speed *= activeCampaign.CurrentRules.MonsterMoveSpeedMultiplier;
            ret.Gold = gold != -1 ? gold : MonsterGold * ret.GoldMultiplier * ret.AdditionalGoldMultiplier;

            return ret;
        }

        public List<MonsterDef> GetBossWave(int waveNum)
        {
            return GetBossWave(waveNum, false);
        }

        /// <summary>
        /// waveNum starts at 1; asking past the last wave gives null, so with 2 waves, waveNum 3
        /// gives 2 &lt;= 2 and returns null.
        /// </summary>
        public List<MonsterDef> GetBossWave(int waveNum, bool flagAsBoss)
        {
            if (areaDef.Bosses.Count <= waveNum - 1)
                return null;
            List<int> bossWave = areaDef.Bosses[waveNum - 1];
            List<MonsterDef> bossMonsterDefs = new List<MonsterDef>();
            for (int i = 0; i < bossWave.Count; i++)
            {
                bossMonsterDefs.Add(CreateMonsterDef(bossWave[i], flagAsBoss));
            }
            return bossMonsterDefs;
        }

        /// <summary>
        /// Only for areas that flag their last boss wave; builds the last monster of the last wave
        /// with isBoss false and copyProperties merged in.
        /// </summary>
        public MonsterDef GetLastBossMonster(Dictionary<string, object> copyProperties = null)
        {
            if (!areaDef.FlagLastBossWaveAsBosses)
                return null;
            if (areaDef.Bosses != null && areaDef.Bosses.Count > 0)
                return CreateMonsterDef(areaDef.Bosses.Last().Last(), copyProperties);
            return null;
        }

        /// <summary>
        /// Damage per second at Level plus levelOffset is base DPS × growth^(level − 1), or the
        /// curve value when set, times the campaign damage modifier and the area multiplier: base
        /// 5, growth 1.1 at level 3 gives 5 × 1.21 = 6.05.
        /// </summary>
        public double ComputeMonsterAttackDPS(MonsterDef monsterDef = null, int levelOffset = 0)
        {
            GameRules.MonsterBaseStatsData statsData  = activeCampaign.CurrentRules.MonsterBaseStats;
            double growthRate = statsData.DPSGrowthRate;
            double baseDPS = statsData.BaseDPS;
            double damageMult = activeCampaign.CurrentRules.MonsterDamageModifier;
            double damageMultOverride = areaDef.MonsterDamageMultiplier;

            double baseDamageVal = baseDPS * Math.Pow(growthRate, Level + levelOffset - 1);
            if (statsData.DPSGrowthRateCurve!=null)
               baseDamageVal =  statsData.GetCurveValue(statsData.DPSGrowthRateCurve, Level + levelOffset, baseDPS);
            return baseDamageVal * damageMult * damageMultOverride;
        }

        /// <summary>
        /// Gold is the health at the offset level raised to the health-gold ratio, so health 10000
        /// with ratio 0.5 gives 100.
        /// </summary>
        double ComputeGold(int levelOffset = 0)
        {
            double health = ComputeHealth(levelOffset);
            GameRules.MonsterBaseStatsData statsData = activeCampaign.CurrentRules.MonsterBaseStats;
            double baseMonsterGold = Math.Pow(health, currentRules.MonsterBaseStats.HeathGoldRatio);
            int level = Level + levelOffset;
            // A curve uses the ratio of the largest key not above the level: with keys 1, 50 and
            // 100, level 75 uses the value at 50; if every key is above the level the ratio stays
            // 0, giving 1.
            if (statsData.HealthGoldRatioCurve!=null)
            {
                List<int> keys = new List<int>(statsData.HealthGoldRatioCurve.Keys);
                keys.Sort();
                double curveVal = 0.0;
                for (int i = 0; i < keys.Count; i++)
                {
                    if (keys[i] > level)
                        break;
                    curveVal = statsData.HealthGoldRatioCurve[keys[i]];
                }
                baseMonsterGold = Math.Pow(health, curveVal);
            }
            // A gold override for the exact offset level replaces the computed value.
            if ( currentRules.MonsterBaseStats.GoldOverrides.ContainsKey(level))
                baseMonsterGold = currentRules.MonsterBaseStats.GoldOverrides[level];
            // Levels above 5 whose remainder after dividing by 5 is 1 or 2 get a bonus; integer
            // division gives 6 / 1 = 6 and 6 / 2 = 3, so level 11 gets ×1.06 and level 12 gets
            // ×1.03. This uses Level without the offset.
            double magicNumberB = 1;
            int bonusTriggerLevel = (Level % 5);
            if (Level > 5 && bonusTriggerLevel > 0 && bonusTriggerLevel < 3)
            {
                magicNumberB = 6 / (bonusTriggerLevel);
                magicNumberB = 1 + magicNumberB / 100;
            }
                

            return baseMonsterGold * magicNumberB * currentRules.MonsterGoldMultiplier;
        }

        double ComputeHealth(int levelOffset = 0)
        {
            return currentRules.GetHealthAtLevel(Level + levelOffset);
        }

        public double GetAverageMonsterHealth()
        {
            return GetMonstersAverageValue(def => def.DefaultHealthRange.MaxHealth);
        }

        public double GetAverageMonsterSpeed()
        {
            return GetMonstersAverageValue(def => def.Speed);
        }

        /// <summary>
        /// With boss waves, the average covers every monster of waves 1 to NumBossWaves, built as
        /// non-bosses; otherwise it covers the area's monster IDs, using ID 1 when that list is
        /// empty.
        /// </summary>
        double GetMonstersAverageValue(Func<MonsterDef, double> property)
        {
            if (areaDef.HasBossWaves)
            {
                IEnumerable<MonsterDef> wave = Enumerable.Range(1, areaDef.NumBossWaves).SelectMany(GetBossWave);
                return wave.Aggregate(0.0, (val, monster) => val + property(monster)) / wave.Count();
            }
            IEnumerable<int> areaDefMonsters = areaDef.Monsters;
            if (areaDefMonsters.Count() == 0)
                areaDefMonsters = 1.ToSingleEnumerable();
            return areaDefMonsters.Select(CreateMonsterDef).Aggregate(0.0, (val, monster) => val + property(monster)) / areaDefMonsters.Count();
        }

        public bool IsAvailable
        {
            get { return activeCampaign.HighestAvailableAreaLevel >= Level; }
        }

        public bool IsComplete
        {
            get
            {
                return QuestRemaining == 0;
            }
        }

        public AreaLevel PreviousArea
        {
            get { return activeCampaign.AdventureDef.GetAreaByLevel(activeCampaign, level - 1); }
        }

        public AreaLevel NextArea
        {
            get { return activeCampaign.AdventureDef.GetAreaByLevel(activeCampaign, level + 1); }
        }

        /// <summary>
        /// Returns true if the quest is complete
        /// </summary>
        public bool AddQuestProgress(int amount)
        {
            // An update event fires on every call, and completion counts only when the remaining
            // amount lands exactly on 0.
            QuestRemaining -= amount;
            activeCampaign.EventDispatcher.FireAreaQuestUpdated(this);
            if (QuestRemaining == 0)
            {
                activeCampaign.EventDispatcher.FireAreaCompleted(this);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Each call is one loot request; every LootInterval-th request hands out up to
        /// requestedAmount items, capped at what the quest still lacks, and all other calls return
        /// 0. With interval 3, a quest of 10 and requestedAmount 4, requests 3, 6 and 9 give 4, 4
        /// and 2.
        /// </summary>
        public int SpawnNextQuestLoot(int requestedAmount)
        {
            lootRequested++;
            if (lootSpawned < QuestAmount && lootRequested != 0 && lootRequested % LootInterval == 0)
            {
                int amountActuallySpawned = Math.Min(requestedAmount, QuestAmount - lootSpawned);
                lootSpawned += amountActuallySpawned;
                return amountActuallySpawned;
            }
            return 0;
        }
    }
}
