/*
 * Holds the rule settings that change a game session. They are built from JSON-style dictionaries:
 * the constructor parses a fixed default formation and then passes every rule defined in the data
 * set through ReadGameChanges, and later calls layer more rules on top. ReadGameChanges dispatches
 * on each rule's "type" string and, for each rule, overwrites one setting, appends to a list or
 * set, or builds a helper object; helpers that need live hooks also go into activeGameChanges,
 * which InitActive, AreaChanged and Clear walk. Area-dependent settings use ChangeByArea, which
 * keeps entries sorted by MinArea and picks, for a given area, the entry with the highest MinArea
 * not above it. Monster health per level is cached in MonsterHealthByLevel from MonsterBaseStats
 * and DifficultyAdjustment, so those must be read before the table is filled or refilled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MiniJSON;
using UnityEngine;
using CrusadersGame.Defs;
using UnityGameEngine.Utilities;
using UnityGameEngine.Display;
using CrusadersGame.GameScreen;

namespace CrusadersGame.GameChanges
{
    /// <summary>
    /// Defaults come from field initializers and stay until a rule of the matching type is read; a
    /// later rule overwrites a scalar setting, while list and set settings accumulate across rules.
    /// </summary>
    public class GameRules
    {
        /// <summary>
        /// Base for any entry that is selected by area. An entry with no MinArea compares as if it
        /// were 99999, so it sorts after every entry with a smaller MinArea.
        /// </summary>
        public class MinAreaChange : IComparable<MinAreaChange>, IComparable
        {
            /// <summary>
            /// Null means the entry has no lower area bound of its own.
            /// </summary>
            public int? MinArea;

            public int CompareTo(MinAreaChange other)
            {
                // Returns the difference of the two bounds, so it is negative when this entry
                // starts earlier. For example, MinArea 5 against a null MinArea gives 5 - 99999 =
                // -99994.
                return (MinArea ?? 99999) - (other.MinArea ?? 99999);
            }

            public int CompareTo(object obj)
            {
                // An object of any other type compares as equal (0) rather than throwing.
                if (obj is MinAreaChange)
                {
                    return CompareTo((MinAreaChange)obj);
                }
                return 0;
            }
        }

        /// <summary>
        /// Sorted list of area-keyed entries plus a cache of the last area seen and the entry
        /// picked for it. Callers pass each new area to SetNewAreaAndCheckForChange or
        /// UpdateAndGetCurrentChange and then read CurrentChange.
        /// </summary>
        public class ChangeByArea<T> : IChangeByArea where T: MinAreaChange
        {
            /// <summary>
            /// AddChange and AddChanges re-sort this list, so it stays ordered by MinArea.
            /// lastIndex is a position in this sorted order.
            /// </summary>
            private List<T> items = new List<T>();
            /// <summary>
            /// Position of the entry picked for lastAreaLevel. It is null before any area is set,
            /// and also when no entry matched.
            /// </summary>
            private int? lastIndex = null;
            /// <summary>
            /// The area from the last call, after loop folding. A repeat of this value skips the
            /// search.
            /// </summary>
            private int? lastAreaLevel = null;

            /// <summary>
            /// Loop bounds read from loop_at and loop_starts_at; SetNewAreaAndCheckForChange uses
            /// them to fold high areas back onto earlier ones.
            /// </summary>
            public class LoopInfo
            {
                public int LoopAt;
                public int LoopStartsAt;
            }

            /// <summary>
            /// Null means areas are looked up unchanged, however high they are.
            /// </summary>
            public LoopInfo Loop = null;

            public T CurrentChange
            {
                get
                {
                    // Null until an area has been set, and also when no entry's MinArea is at or
                    // below that area.
                    return lastIndex == null ? null : items[lastIndex.Value];
                }
            }

            public T UpdateAndGetCurrentChange(int areaLevel)
            {
                // Must run first so that the cached index matches areaLevel. Its true/false result
                // is dropped here.
                SetNewAreaAndCheckForChange(areaLevel);
                return CurrentChange;
            }

            public void ReadLoopAt(Dictionary<string, object> details)
            {
                // Without loop_at, Loop keeps whatever value it already had, so this call never
                // clears an earlier loop setting.
                if(details.ContainsKey("loop_at"))
                {
                    int loopAt = SafeRead.Int(details, "loop_at");
                    // LoopStartsAt falls back to 1 when loop_starts_at is absent.
                    int loopStartsAt = 1;
                    if(details.ContainsKey("loop_starts_at"))
                    {
                        loopStartsAt = SafeRead.Int(details, "loop_starts_at");
                    }
                    this.Loop = new LoopInfo() { LoopAt = loopAt, LoopStartsAt = loopStartsAt };
                }
            }

            /// <summary>
            /// Folds the area when looping is set. Returns true only when the picked entry differs
            /// from the one picked on the previous call; a repeated area returns false at once
            /// without searching.
            /// </summary>
            public bool SetNewAreaAndCheckForChange(int areaLevel)
            {
                // LoopAt must be greater than LoopStartsAt. Equal values make the modulus zero, and
                // the integer remainder then throws DivideByZeroException.
                if(Loop != null && areaLevel >= Loop.LoopAt)
                {
                    // Areas at or past LoopAt are folded back onto earlier areas before lookup.
                    // With LoopAt 888 and the default LoopStartsAt 1, area 888 maps to 887 % 887 +
                    // 1 = 1, and area 1000 maps to 999 % 887 + 1 = 113. With LoopAt 440 and
                    // LoopStartsAt 400, area 440 maps to 400, and area 500 maps to 100 % 40 + 400
                    // = 420.
                    areaLevel = ((areaLevel - Loop.LoopStartsAt) % (Loop.LoopAt - Loop.LoopStartsAt)) + Loop.LoopStartsAt;
                }
                // The comparison uses the folded level. With LoopAt 888, areas 1 and 888 both
                // become 1 and count as the same area.
                if (lastAreaLevel != null && lastAreaLevel.Value == areaLevel) {
                    return false;
                }
                lastAreaLevel = areaLevel;
                int? target = null;
                // Walks from the highest MinArea down and stops at the first entry at or below the
                // area, which is the latest entry that has started. With entries at 1, 50 and 200,
                // area 120 picks the entry for 50. An entry with a null MinArea sorts as 99999 and
                // matches any area, so it is picked ahead of every entry sorted before it.
                for (int i = items.Count - 1; i >= 0; --i)
                {
                    if (items[i].MinArea == null || items[i].MinArea <= areaLevel)
                    {
                        target = i;
                        break;
                    }
                }
                // True when the index changed, including a move from no entry to index 0 or back.
                // The first part maps both of those to 0, so the HasValue check is what catches
                // them.
                bool wasChange = (target ?? 0) != (lastIndex ?? 0) || target.HasValue != lastIndex.HasValue;
                lastIndex = target;
                return wasChange;
            }

            /// <summary>
            /// Returns the live sorted list, not a copy. Items added through it skip the sort that
            /// the search depends on.
            /// </summary>
            public List<T> GetAll()
            {
                return items;
            }

            public void AddChange(T change)
            {
                // Re-sorting after each add keeps the downward search valid. List.Sort is not
                // stable, so entries with equal MinArea can end up in either order.
                items.Add(change);
                items.Sort();
            }

            public void AddChanges(IEnumerable<T> changes)
            {
                // Sorts once after the whole batch is added, with the same ordering rules as
                // AddChange.
                items.AddRange(changes);
                items.Sort();
            }
        }

        /// <summary>
        /// One weighted entry in the random-monster table. Chance is its share of the roll, and
        /// every rule key except monster_ids, monster_id, chance and type is passed on as a monster
        /// property.
        /// </summary>
        public abstract class RandomMonsterInfoBase
        {
            public readonly double Chance;
            public readonly Dictionary<string, object> Details;

            public RandomMonsterInfoBase(double chance, Dictionary<string, object> details)
            {
                Chance = chance;
                Details = details;

                // Fills newMonsterProperties. That field's initializer runs before this
                // constructor body even though it is declared further down, so the dictionary
                // already exists here. For
                // {"type":"random_monster","monster_id":5,"chance":1,"power_boosts":true}, only
                // power_boosts is passed on.
                foreach(var key in Details.Keys)
                {
                    if(key != "monster_ids" && key != "monster_id" && key != "chance" && key != "type")
                    {
                        newMonsterProperties[key] = Details[key];
                    }
                }
            }

            /// <summary>
            /// Builds the monster to spawn for the given area level; each subclass decides where
            /// the definition comes from.
            /// </summary>
            public abstract MonsterDef GetMonsterDef(CrusadersGameController controller, AreaLevel level);

            protected readonly Dictionary<string, object> newMonsterProperties = new Dictionary<string, object>();

            /// <summary>
            /// Ids this entry can spawn. GetRandomMonster uses them to count queued and active
            /// copies against max_at_once. The base returns none, so such an entry never counts
            /// toward the cap.
            /// </summary>
            public virtual IEnumerable<int> PotentialMonsterIDs()
            {
                return Enumerable.Empty<int>();
            }
        }

        /// <summary>
        /// Entry tied to one fixed monster definition, assigned through Def right after
        /// construction.
        /// </summary>
        public class RandomMonsterInfo : RandomMonsterInfoBase
        {
            public MonsterDef Def;

            public RandomMonsterInfo(double chance, Dictionary<string, object> details) : base(chance, details)
            {
            }

            public override MonsterDef GetMonsterDef(CrusadersGameController controller, AreaLevel level)
            {
                // Builds the monster from the stored definition and adds the keys passed on from
                // the rule.
                return level.CreateMonsterDef(Def, newMonsterProperties, false);
            }

            public override IEnumerable<int> PotentialMonsterIDs()
            {
                // A single id, so only this monster counts toward max_at_once for this entry.
                return Def.ID.ToSingleEnumerable();
            }
        }

        /// <summary>
        /// Entry that spawns the last boss of an area ahead of the current one. The target is
        /// picked at random between offsets MinRange and MaxRange in steps of five. It reports no
        /// potential ids, so it never counts toward max_at_once.
        /// </summary>
        public class FutureBossRandomMonsterInfo : RandomMonsterInfoBase
        {
            public int MinRange;
            public int MaxRange;

            public FutureBossRandomMonsterInfo(double chance, Dictionary<string, object> details) : base(chance, details)
            {
            }

            public override MonsterDef GetMonsterDef(CrusadersGameController controller, AreaLevel level)
            {
                var options = new List<int>();
                // Used to step from the current level up to the next multiple of five. A level
                // that is already a multiple of five moves a full five.
                var levelMod5 = level.Level % 5;
                // MaxRange must exceed MinRange; otherwise options stays empty and the index
                // lookup below throws. With level 23 and range [15,60], levelMod5 is 3, i runs 0,
                // 5, … 40, and the options are 40, 45, … 80, nine in all.
                for (int i = 0; i < MaxRange - MinRange; i += 5)
                {
                    var future = level.Level + MinRange + i + (5 - levelMod5);
                    options.Add(future);
                }
                var futureLevel = options[(int)Math.Floor(Utils.RandomDouble() * options.Count)];
                // Finds the chosen area in the current adventure through the active campaign data
                // and returns that area's last boss, with the rule's extra properties added.
                var areaLevel = controller.UserData.ObjectiveHandler.CurrentAdventure.GetAreaByLevel(controller.ActiveCampaignData, futureLevel);
                return areaLevel.GetLastBossMonster(newMonsterProperties);
            }
        }

        /// <summary>
        /// A single allow or block rule for heroes. Subclasses decide whether a hero matches, and
        /// IsHeroAvailable turns a match into availability according to AllowFlag. The optional
        /// portrait ids are read only when the rule uses the nested dictionary form.
        /// </summary>
        public abstract class AllowedHeroesInfo
        {
            public AllowedHeroesFlag AllowFlag { get; private set; }
            public int? AllowedPortrait { get; private set; }
            public int? BlockedPortrait { get; private set; }

            protected AllowedHeroesInfo()
            {
                AllowedPortrait = (int?)null;
                BlockedPortrait = (int?)null;
            }

            /// <summary>
            /// Returns this so that subclasses can chain it from their own Init. When details is
            /// null, both portraits stay null.
            /// </summary>
            protected AllowedHeroesInfo Init(AllowedHeroesFlag allowFlag, Dictionary<string, object> details)
            {
                this.AllowFlag = allowFlag;
                if (details != null && details.ContainsKey("allowed_portrait"))
                {
                    AllowedPortrait = SafeRead.Int(details, "allowed_portrait");
                }
                if (details != null && details.ContainsKey("blocked_portrait"))
                {
                    BlockedPortrait = SafeRead.Int(details, "blocked_portrait");
                }
                return this;
            }

            protected abstract bool AllowsHero(HeroDef heroDef);

            /// <summary>
            /// Allow makes only matching heroes available, and Block makes every non-matching hero
            /// available. Any other flag value makes no hero available.
            /// </summary>
            public virtual bool IsHeroAvailable(HeroDef heroDef)
            {
                switch (AllowFlag)
                {
                    case AllowedHeroesFlag.Allow:
                        return AllowsHero(heroDef);
                    case AllowedHeroesFlag.Block:
                        return !AllowsHero(heroDef);
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// Adds a payload of type T. Init sets it right after construction, because the new()
        /// constraint in GetRuleFromInfo requires a parameterless constructor.
        /// </summary>
        private abstract class AllowedHeroesInfoTagged<T> : AllowedHeroesInfo
        {
            protected T info;
            /// <summary>
            /// Calls the base Init first for the flag and portraits, then stores the payload. It
            /// returns this so it can be used inside an expression.
            /// </summary>
            public AllowedHeroesInfoTagged<T> Init(AllowedHeroesFlag allowFlag, T info, Dictionary<string, object> details)
            {
                this.Init(allowFlag, details);
                this.info = info;
                return this;
            }
        }

        private class AllowedByTag : AllowedHeroesInfoTagged<string>
        {
            public AllowedByTag() : base() { }
            protected override bool AllowsHero(HeroDef heroDef)
            {
                // info is the expression string read from by_tags; HeroDef.ParseTagExpression
                // decides how it is evaluated.
                return heroDef.ParseTagExpression(info, false);
            }
        }

        private class AllowedById : AllowedHeroesInfoTagged<List<int>>
        {
            public AllowedById() : base() { }
            protected override bool AllowsHero(HeroDef heroDef)
            {
                // Matches when the hero's id is in the by_ids list. An empty list matches no hero.
                return info.Contains(heroDef.ID);
            }
        }

        private class AllowedByStat : AllowedHeroesInfoTagged<List<StatComparison>>
        {
            public AllowedByStat() : base() { }
            protected override bool AllowsHero(HeroDef heroDef)
            {
                // Every comparison must pass. An empty stat list matches every hero, because All
                // returns true on an empty sequence.
                return info.All((s) => s.Check(heroDef.CharacterDetails));
            }
        }

        /// <summary>
        /// Accepts two shapes for the key's value. A bare value, as in {"by_ids":[1,2]}, is read
        /// under key itself with no details. A dictionary, as in
        /// {"by_ids":{"ids":[1,2],"allowed_portrait":5}}, is read under innerKey and passed on as
        /// details so its portrait keys are seen. Returns null when key is absent.
        /// </summary>
        private static AllowedHeroesInfo GetRuleFromInfo<T, V>(AllowedHeroesFlag allowFlag, Dictionary<string, object> rule, string key, string innerKey, Func<Dictionary<string, object>, string, V> infoGetter) where T : AllowedHeroesInfoTagged<V>, new()
        {
            if (rule.ContainsKey(key))
            {
                if (rule[key] is Dictionary<string, object>)
                {
                    var innerRule = SafeRead.DictStrObj(rule, key);
                    return new T().Init(allowFlag, infoGetter(innerRule, innerKey), innerRule);
                }
                else
                {
                    return new T().Init(allowFlag, infoGetter(rule, key), null);
                }
            }
            return null;
        }

        /// <summary>
        /// A single rule may carry by_tags, by_ids and by_stat together. Each key present adds its
        /// own entry, and entries from earlier rules are kept.
        /// </summary>
        private void AddAllAllowInfo(Dictionary<string, object> rule, AllowedHeroesFlag allowFlag)
        {
            if (rule.ContainsKey("by_tags"))
            {
                var allowed = GetRuleFromInfo<AllowedByTag, string>(allowFlag, rule, "by_tags", "tags", SafeRead.GetString);
                if (allowed != null)
                {
                    AllowedAndBlockedHeroes.Add(allowed);
                }
            }
            if (rule.ContainsKey("by_ids"))
            {
                var allowed = GetRuleFromInfo<AllowedById, List<int>>(allowFlag, rule, "by_ids", "ids", (d, k) => SafeRead.ListInt(d, k, shortList: true));
                if (allowed != null)
                {
                    AllowedAndBlockedHeroes.Add(allowed);
                }
            }
            if (rule.ContainsKey("by_stat"))
            {
                // Each dictionary under stats becomes one StatComparison, for example
                // {"stat":"some_stat","comp":">=","value":3}.
                var allowed = GetRuleFromInfo<AllowedByStat, List<StatComparison>>(allowFlag, rule, "by_stat", "stats", (d, k) => SafeRead.ListDictStrObj(d, k).Select((o) => new StatComparison(o)).ToList());
                if (allowed != null)
                {
                    AllowedAndBlockedHeroes.Add(allowed);
                }
            }
        }

        public enum StatCompOp
        {
            GT, GTE, LT, LTE, EQ, NEQ,
        }

        /// <summary>
        /// Matches word or symbol spellings without regard to case. Any string not listed, typos
        /// included, yields LTE, the same as "lte" and "&lt;="; a null string throws on ToLower.
        /// </summary>
        public static StatCompOp GetStatCompOp(string str)
        {
            switch (str.ToLower())
            {
                case "greater_than":
                case "gt":
                case ">":
                    return StatCompOp.GT;
                case "less_than":
                case "lt":
                case "<":
                    return StatCompOp.LT;
                case "greater_than_equal":
                case "greater_than_or_equal":
                case "gte":
                case ">=":
                    return StatCompOp.GTE;
                case "eq":
                case "equal":
                case "equal_to":
                case "=":
                case "==":
                    return StatCompOp.EQ;
                case "ne":
                case "neq":
                case "not_equal":
                case "not_equal_to":
                case "!=":
                case "<>":
                    return StatCompOp.NEQ;
                case "lte":
                case "<=":
                default:
                    return StatCompOp.LTE;
            }
        }

        /// <summary>
        /// A single test of a named hero stat against an integer, read from a stat, comp and value
        /// dictionary.
        /// </summary>
        public struct StatComparison
        {
            public string Stat;
            public StatCompOp Comp;
            public int Value;

            public StatComparison(Dictionary<string, object> details)
            {
                Stat = SafeRead.GetString(details, "stat");
                // A missing comp means EQ, whereas a comp that is present but not recognised means
                // LTE through GetStatCompOp.
                Comp = details.ContainsKey("comp") ? GetStatCompOp(SafeRead.GetString(details, "comp")) : StatCompOp.EQ;
                Value = SafeRead.Int(details, "value");
            }

            public bool Check(HeroDef.CharacterSheetDetails details)
            {
                int stat = details.StatFromString(Stat);
                // -1 is treated as an unknown stat name, so the check fails for every operator,
                // NEQ included.
                if (stat == -1)
                {
                    return false;
                }
                switch (Comp)
                {
                    case StatCompOp.EQ:
                        return stat == Value;
                    case StatCompOp.GT:
                        return stat > Value;
                    case StatCompOp.GTE:
                        return stat >= Value;
                    case StatCompOp.LT:
                        return stat < Value;
                    case StatCompOp.LTE:
                        return stat <= Value;
                    case StatCompOp.NEQ:
                        return stat != Value;
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// Set only by the dont_show_objective rule; it is exposed as IsQAOnly.
        /// </summary>
        private bool dontShowObjective = false;
        public bool IsQAOnly { get { return dontShowObjective; } }

        private double treasureMonsterOdds = 0.01;

        /// <summary>
        /// Set by force_reset from its area key; null means no forced reset rule was read.
        /// </summary>
        private int? forceResetArea = null;
        public int? ForceResetArea { get { return forceResetArea; } }

        public double TreasureMonsterOdds { get { return treasureMonsterOdds; } }

        /// <summary>
        /// Set by quest_requirement_multiplier. It scales QuestKillGoal.
        /// </summary>
        private double questRequirementMultiplier = 1.0;
        public double QuestRequirementMultiplier { 
            get
            {
                return questRequirementMultiplier;
            }
            set
            {
                questRequirementMultiplier = value;
            }
        }

        private double monsterMoveSpeedMultiplier = 1.0;
        public double MonsterMoveSpeedMultiplier
        {
            get { return monsterMoveSpeedMultiplier; }
            set { monsterMoveSpeedMultiplier = value; }
        }

        private int questKillGoalBase = 25;
        /// <summary>
        /// Rounds 25 times the multiplier using Math.Round's default round-half-to-even rule. A
        /// multiplier of 1.5 gives 37.5, which rounds to 38, and 0.5 gives 12.5, which rounds to
        /// 12.
        /// </summary>
        public int QuestKillGoal { get { return (int)Math.Round(questKillGoalBase * questRequirementMultiplier); } }

        /// <summary>
        /// Set by enemy_multiplier. RandomMonsterWaveInfo scales its non-uniform wave sizes and
        /// bounds by it.
        /// </summary>
        private double enemyMultiplier = 1.0;
        public double EnemyMultiplier
        {
            get
            {
                return enemyMultiplier;
            }
            set
            {
                enemyMultiplier = value;
            }
        }

        /// <summary>
        /// Set from the x key of a change_wipe_point rule.
        /// </summary>
        private int changeWipePoint = 0;
        public int WipePoint
        {
            get { return changeWipePoint; }
            set { changeWipePoint = value; }
        }

        // {"type":"random_monster", "monster_ids":[10,20,30], "chance":"33.3", "power_boosts":true}
        // OR
        // {"type":"random_monster", "use_random_future_boss_def":[15,60], "chance":"1"}
        private List<RandomMonsterInfoBase> randomMonsters = new List<RandomMonsterInfoBase>();
        /// <summary>
        /// Sum of the Chance of every entry added. A roll below it picks an entry in
        /// GetRandomMonster; a roll at or above it spawns nothing.
        /// </summary>
        private double randomMonsterChanceTotal = 0;
        /// <summary>
        /// Cap on random monsters queued or active at once, shared by all entries. The last rule
        /// that has max_at_once sets it; null means no cap.
        /// </summary>
        private int? maxRandomMonstersAtOnce = null;

        /// <summary>
        /// Adds the entries from one random_monster rule. Several such rules stack into the same
        /// table and the same chance total.
        /// </summary>
        public void AddRandomMonsters(Dictionary<string, object> details)
        {
            var powerBoosts = details.ContainsKey("power_boosts") && SafeRead.Bool(details, "power_boosts");
            var indestructible = details.ContainsKey("indestructible") && SafeRead.Bool(details, "indestructible");
            var blocksSpawns = !details.ContainsKey("blocks_spawns") || SafeRead.Bool(details, "blocks_spawns");
            var properties = details.ContainsKey("monster_properties") ? SafeRead.DictStrObj(details, "monster_properties") : null;
            if (details.ContainsKey("max_at_once"))
            {
                maxRandomMonstersAtOnce = SafeRead.Int(details, "max_at_once");
            }
            // The future-boss form adds this chance whole to the total, while the id form splits
            // it across ids.
            var chance = SafeRead.Double(details, "chance");
            if (details.ContainsKey("use_random_future_boss_def"))
            {
                var offsets = SafeRead.ListInt(details, "use_random_future_boss_def", shortList: true);
                // Any count other than exactly two offsets drops the rule without adding anything.
                if (offsets.Count == 2)
                {
                    var rm = new FutureBossRandomMonsterInfo(chance, details) { MinRange = offsets[0], MaxRange = offsets[1] };
                    randomMonsters.Add(rm);
                    randomMonsterChanceTotal += chance;
                }
            }
            else
            {
                // monster_ids takes precedence when present; monster_id is read only without it.
                // With neither key, ids is empty and nothing is added.
                var ids = details.ContainsKey("monster_ids") ? SafeRead.ListInt(details, "monster_ids", shortList:true) : new List<int>();
                if (!details.ContainsKey("monster_ids") && details.ContainsKey("monster_id"))
                {
                    ids.Add(SafeRead.Int(details, "monster_id"));
                }
                if (ids.Count > 0)
                {
                    // Splits the rule's chance evenly across ids: chance 33.3 over ids [10,20,30]
                    // gives 11.1 to each.
                    var eqChance = chance / ids.Count;
                    foreach (var monsterId in ids)
                    {
                        var def = CrusadersGameDataSet.Instance.GetMonsterDefByID(monsterId);
                        // An id the data set doesn't know is skipped and its share is not added to
                        // the total. The remaining entries keep their per-id chance rather than
                        // growing to fill the gap.
                        if (def != null)
                        {
                            // Properties from monster_properties are added to the object returned
                            // by Copy, not to the one returned by the data set.
                            def = def.Copy();
                            if (properties != null)
                            {
                                def.StartModifyProperties();
                                def.Properties.AddRange(properties);
                                def.ProcessProperties();
                            }
                            var rm = new RandomMonsterInfo(eqChance, details){ Def = def };
                            randomMonsters.Add(rm);
                            randomMonsterChanceTotal += eqChance;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when the max_at_once cap is reached or when the roll misses. Otherwise it
        /// walks the cumulative chances in the order entries were added.
        /// </summary>
        public RandomMonsterInfoBase GetRandomMonster(CrusadersGameController controller)
        {
            if (maxRandomMonstersAtOnce != null)
            {
                // found adds up monsters waiting to spawn under each listed id, then active
                // monsters whose definition id belongs to any entry. Reaching the cap at either
                // stage returns null at once.
                int found = 0;
                foreach (var rm in randomMonsters)
                {
                    foreach (var monsterId in rm.PotentialMonsterIDs())
                    {
                        found += controller.Area.CountWaitingToSpawnByMonsterId(monsterId);
                        if (found >= maxRandomMonstersAtOnce.Value)
                        {
                            return null;
                        }
                    }
                }
                // The same active monster counts only once here, even when several entries list
                // its id.
                foreach (var monster in controller.Area.ActiveMonsters)
                {
                    if (randomMonsters.Any((rm) => rm.PotentialMonsterIDs().Contains(monster.MonsterDef.ID)))
                    {
                        ++found;
                        if (found >= maxRandomMonstersAtOnce.Value)
                        {
                            return null;
                        }
                    }
                }
            }
            var random = Utils.RandomDouble();
            // Cumulative walk: with chances 0.1 and 0.2 (total 0.3), a roll of 0.05 picks the
            // first entry and 0.25 picks the second. A roll of 0.35 fails this check and returns
            // null.
            if (random < randomMonsterChanceTotal)
            {
                var min = 0.0;
                foreach (var rm in randomMonsters)
                {
                    if (random <= min + rm.Chance)
                    {
                        return rm;
                    }
                    min += rm.Chance;
                }
            }
            return null;
        }

        /// <summary>
        /// Set by limit_active_crusaders from its max key; null means no limit.
        /// </summary>
        private int? limitActiveCrusaders;

        /// <summary>
        /// The index equals the monster level. Entry 0 is a placeholder of 1, and
        /// FillMonsterHealthTable fills the rest.
        /// </summary>
        public List<double> MonsterHealthByLevel = new List<double>();

        /// <summary>
        /// Buff effect names from cant_use_buff_effect rules. Being a set, it ignores repeats.
        /// </summary>
        private HashSet<string> cantUseBuffEffect = new HashSet<string>();
        /// <summary>
        /// Effect keys from cant_use_effect rules. Being a set, it ignores repeats.
        /// </summary>
        private HashSet<string> cantUseEffects = new HashSet<string>();

        /// <summary>
        /// Entries from only_allow_crusaders and disallow_crusaders rules, kept in the order they
        /// were read.
        /// </summary>
        public List<AllowedHeroesInfo> AllowedAndBlockedHeroes = new List<AllowedHeroesInfo>();

        public HashSet<string> DisabledBuffEffects { get { return cantUseBuffEffect; } }
        public HashSet<string> DisabledEffectKeys { get { return cantUseEffects; } }

        public int? MaxActiveCrusaders { get { return limitActiveCrusaders; } }


        /// <summary>
        /// A miss rebuilds the whole table up to level + 1000, using the stats and difficulty in
        /// effect at that moment. Asking for level 10 on an empty table fills levels 0 to 1009. A
        /// negative level throws.
        /// </summary>
        public double GetHealthAtLevel(int level)
        {
            if (MonsterHealthByLevel.Count <= level)
            {
                FillMonsterHealthTable(level + 1000);
            }
            return MonsterHealthByLevel[level];
        }

        public void FillMonsterHealthTable(int maxLevel)
        {
            // Starts a new list rather than extending the old one, so any earlier values are
            // thrown away.
            MonsterHealthByLevel = new List<double>();
            MonsterHealthByLevel.Add(1);

            double healthBase = MonsterBaseStats.BaseHealth;
            double growthMult = MonsterBaseStats.HealthGrowthRate;

            for (int i = 1; i < maxLevel; i++)
            {
                // Geometric growth in which only the part of the rate above 1 is scaled by
                // GrowthMultiplier and Offset shifts the exponent. With the defaults 53 and 1.56,
                // level 1 is 53, level 2 is ceil(82.68) = 83 and level 4 is ceil(201.21) = 202.
                double stat = Math.Ceiling(healthBase * Math.Pow(1 + ((growthMult - 1) * DifficultyAdjustment.GrowthMultiplier), (i - 1) + DifficultyAdjustment.Offset));
                if (MonsterBaseStats.HealthGrowthRateCurve != null)
                {
                    // When a health curve is set, its value replaces the formula entirely and is
                    // not rounded up.
                    stat = MonsterBaseStats.GetCurveValue(MonsterBaseStats.HealthGrowthRateCurve, i + DifficultyAdjustment.Offset, healthBase);
                }

                // Every fifth level is a boss level with 1.9 times the health. With the defaults,
                // level 5's 314 becomes ceil(596.6) = 597.
                double bossDifficulty = 1.9;
                if (i % 5 == 0)
                {
                    MonsterHealthByLevel.Add(Math.Ceiling(bossDifficulty * stat));
                }
                else if (i > 5 && i % 5 > 0 && i % 5 < 3)
                {
                    // From level 6 on, the two levels right after a boss level are eased. The
                    // first copies the entry at index nextbossat - 1, and the second takes the
                    // midpoint between that entry and its own stat. With the defaults, level 6
                    // copies level 4's 202, and level 7 is 202 + (764 - 202) / 2 = 483.
                    int levelmod = i % 5;
                    int nextbossat = i - (i % 5);
                    double prevBossHealth = MonsterHealthByLevel[nextbossat - 1];
                    if (levelmod == 1)
                    {
                        MonsterHealthByLevel.Add(prevBossHealth);
                    }
                    else
                    {
                        MonsterHealthByLevel.Add(prevBossHealth + ((stat - prevBossHealth) / 2));
                    }
                }
                else
                {
                    // Levels 1 to 4, and the third and fourth levels after each boss level, use
                    // the formula value unchanged.
                    MonsterHealthByLevel.Add(stat);
                }
            }
        }

        /// <summary>
        /// Applies rules in list order. Rules without a type key, and types not matched below, are
        /// skipped. A scalar setting takes the value of the last rule that sets it, while lists and
        /// sets accumulate. sourceName is passed only to SlotEffects.
        /// </summary>
        public void ReadGameChanges(List<Dictionary<string, object>> ruleChanges, string sourceName)
        {
            for (int k = 0; k < ruleChanges.Count; k++)
            {
                var rule = ruleChanges[k];
                if (rule.ContainsKey("type"))
                {
                    string type = SafeRead.GetString(rule, "type");
                    switch (type)
                    {
                        case "quest_requirement_multiplier":
                            this.questRequirementMultiplier = SafeRead.Double(rule, "value");
                            break;
                        case "enemy_multiplier":
                            this.enemyMultiplier = SafeRead.Double(rule, "value");
                            break;
                        case "change_wipe_point":
                            changeWipePoint = SafeRead.Int(rule, "x");
                            break;
                        case "random_monster":
                            AddRandomMonsters(rule);
                            break;
                        case "cant_use_buff_effect":
                            string buffeffect = SafeRead.GetString(rule, "buff_effect");
                            this.cantUseBuffEffect.Add(buffeffect);
                            break;
                        case "cant_use_effect":
                            string effectkey = SafeRead.GetString(rule, "effect_key");
                            this.cantUseEffects.Add(effectkey);
                            break;
                        case "limit_active_crusaders":
                            // A later limit_active_crusaders rule replaces the earlier max.
                            limitActiveCrusaders = SafeRead.Int(rule, "max");
                            break;
                        case "only_allow_crusaders":
                            AddAllAllowInfo(rule, AllowedHeroesFlag.Allow);
                            break;
                        case "disallow_crusaders":
                            AddAllAllowInfo(rule, AllowedHeroesFlag.Block);
                            break;
                        case "monster_move_speed_multiplier":
                            this.monsterMoveSpeedMultiplier = SafeRead.Double(rule, "value");
                            break;
                        case "blocked_heroes_by_area":
                            // Each blocked_heroes_by_area rule replaces the whole earlier object,
                            // including its loop bounds.
                            this.heroesBlockedByArea = new AreaHeroesBlocked(rule);
                            break;
                        case "formation":
                            // Replaces the default formation built in the constructor.
                            this.formation = new FormationDef(rule);
                            break;
                        case "difficulty_adjustment":
                            // ReadFrom overwrites only the keys present, so an offset from one
                            // rule survives a later rule that sets only growth_mult.
                            this.difficultyAdjustment.ReadFrom(rule);
                            break;
                        case "monster_health":
                            break;
                        case "monster_level_offsets":
                            if (rule.ContainsKey("health"))
                            {
                                // Negative offsets are clamped to 0. The same holds for damage and
                                // gold.
                                MonsterLevelOffsets.Health = Math.Max(0, SafeRead.Int(rule, "health"));
                            }
                            if (rule.ContainsKey("damage"))
                            {
                                MonsterLevelOffsets.Damage = Math.Max(0, SafeRead.Int(rule, "damage"));
                            }
                            if (rule.ContainsKey("gold"))
                            {
                                MonsterLevelOffsets.Gold = Math.Max(0, SafeRead.Int(rule, "gold"));
                            }
                            break;
                        case "monster_base_stats":
                            this.monsterbaseStats.ReadFrom(rule);
                            break;
                        case "gold_adjustment":
                            // When both keys are present, divisor is read second and wins. A
                            // divisor of 0 gives positive infinity through double division rather
                            // than throwing.
                            if (rule.ContainsKey("mult"))
                            {
                                this.monsterGoldMultiplier = SafeRead.Double(rule, "mult");
                            }
                            if (rule.ContainsKey("divisor"))
                            {
                                this.monsterGoldMultiplier = 1.0 / SafeRead.Double(rule, "divisor");
                            }
                            break;
                        case "enable_upgrade":
                            // Upgrade ids are appended without removing repeats, here and in the
                            // other three upgrade cases.
                            this.enabledUpgrades.Add(SafeRead.Int(rule, "upgrade_id"));
                            break;
                        case "enable_upgrades":
                            this.enabledUpgrades.AddRange(SafeRead.ListInt(rule, "upgrade_ids", shortList:true));
                            break;
                        case "disable_upgrade":
                            this.disabledUpgrades.Add(SafeRead.Int(rule, "upgrade_id"));
                            break;
                        case "disable_upgrades":
                            this.disabledUpgrades.AddRange(SafeRead.ListInt(rule, "upgrade_ids", shortList:true));
                            break;
                        case "monster_health_adjustment":
                            this.monsterHealthAdjustment = SafeRead.Double(rule, "mult");
                            break;
                        case "crusader_cost_adjustment":
                            this.crusaderCostAdjustment = SafeRead.Double(rule, "mult");
                            break;
                        case "crusader_cost_power":
                            this.crusaderCostPower = SafeRead.Double(rule, "power");
                            break;
                        case "no_abandon":
                            noAbandon = true;
                            break;
                        case "slot_escort":
                            // A single escort entry joins any by-area escorts in the same sorted
                            // list.
                            escorts.AddChange(new EscortInfo(rule));
                            break;
                        case "slot_escort_by_area":
                            var escortSets = SafeRead.ListDictStrObj(rule, "escorts");
                            escorts.AddChanges(escortSets.Select(dict => new EscortInfo(dict)));
                            // Also sets the escort loop bounds; loop_at absent leaves earlier
                            // bounds in place.
                            escorts.ReadLoopAt(rule);
                            break;
                        case "slot_offset":
                            // Entries with min_area become their own area entry, and entries
                            // without it merge into one shared entry; SlotOffsetSet.AddData does
                            // the split.
                            SlotOffsets.AddData(rule);
                            break;
                        case "slot_offset_by_area":
                            SlotOffsets.ReadLoopAt(rule);
                            var byArea = SafeRead.ListDictStrObj(rule, "offsets");
                            foreach (var offsetSet in byArea)
                            {
                                SlotOffsets.AddData(offsetSet);
                            }
                            break;
                        case "unknown_formation_changes":
                            unknownFormationChanges = true;
                            break;
                        case "hero_death_wipes":
                            heroDeathWipes.AddChange(new HeroDeathWipeData(rule));
                            break;
                        case "hero_death_wipes_by_area":
                            heroDeathWipes.ReadLoopAt(rule);
                            heroDeathWipes.AddChanges(SafeRead.ListDictStrObj(rule, "wipes").Select((data) => new HeroDeathWipeData(data)));
                            break;
                        case "boss_drops_buff":
                            bossDropsBuff = new BossDropBuffData(rule);
                            break;
                        case "monster_drops_buff":
                            monsterDropsBuff = new MonsterDropBuffData(rule);
                            break;
                        case "replace_all_bosses":
                            replaceAllBosses = SafeRead.Int(rule, "monster_id");
                            break;
                        case "crusader_dps_adjustment":
                            crusaderDPSAdjustment = SafeRead.Double(rule, "mult");
                            break;
                        case "no_idol_bonuses":
                            noIdolBonuses = true;
                            break;
                        case "no_talent_bonuses":
                            noTalentBonuses = true;
                            break;
                        case "initial_formation":
                            initial_formation = SafeRead.ListInt(rule, "initial", shortList:true);
                            break;
                        case "dont_show_objective":
                            this.dontShowObjective = true;
                            break;
                        case "slot_effects":
                        case "slot_effects_by_area":
                            // Both spellings build one SlotEffects object. A later rule replaces
                            // the field, and every object built is added to activeGameChanges.
                            SlotEffectsByArea = new SlotEffects(rule, sourceName);
                            activeGameChanges.Add(SlotEffectsByArea);
                            break;
                        case "monster_has_effects":
                            MonsterEffectsInfo info = new MonsterEffectsInfo(rule);
                            // Dictionary.Add throws on a repeated monster id, so only one
                            // monster_has_effects rule is allowed per monster.
                            this.MonsterEffects.Add(info.MonsterID, info);
                            break;
                        case "damage_crusaders_over_time":
                            SlotDOT = new SlotDOT(rule);
                            activeGameChanges.Add(SlotDOT);
                            break;
                        case "slot_formation_abilites":
                            AddedSlotFormationAbilities = new SlotFormationAbilities(rule);
                            break;
                        case "monster_damage_adjustment":
                            MonsterDamageModifier = SafeRead.Double(rule, "mult");
                            break;
                        case "replace_all_enemies":
                            if(rule.ContainsKey("monster_ids"))
                            {
                                // Each of the three lists is replaced only when its key is
                                // present, so a rule can override bosses without touching regular
                                // monsters.
                                OverrideMonsterIDs = SafeRead.ListInt(rule, "monster_ids", shortList:true);
                            }
                            if(rule.ContainsKey("boss_ids"))
                            {
                                OverrideBossIDs = SafeRead.ListInt(rule, "boss_ids", shortList:true);
                            }
                            if(rule.ContainsKey("treasure_chest_ids"))
                            {
                                OverrideTreasureMonsterIDs = SafeRead.ListInt(rule, "treasure_chest_ids", shortList:true);
                            }
                            break;
                        case "no_offline_gold":
                            this.AllowOfflineGold = false;
                            break;
                        case "hero_effects":
                        case "hero_effects_by_area":
                            AddedHeroEffects = new HeroEffectsByArea(rule);
                            break;
                        case "change_area_quest":
                            this.ChangeAreaQuests.Add(new ChangeAreaQuest(rule));
                            break;
                        case "random_crusader_damage":
                            this.RandomCrusaderDamage = new RandomCrusaderDamage(rule);
                            activeGameChanges.Add(RandomCrusaderDamage);
                            break;
                        case "add_monster_properties":
                            // affects_bosses chooses which of the two property sets this rule
                            // replaces. A later rule of this type overwrites that set whole.
                            if (rule.ContainsKey("affects_bosses") && SafeRead.Bool(rule, "affects_bosses"))
                            {
                                AddedBossMonsterProperties = SafeRead.DictStrObj(rule, "properties");
                            }
                            else
                            {
                                AddedMonsterProperties = SafeRead.DictStrObj(rule, "properties");
                            }
                            break;
                        case "add_monster_properties_by_tag":
                            this.AddedMonsterPropertiesByTag = SafeRead.DictStrDictStrObj(rule, "by_tag");
                            this.AddMonsterPropertiesByTagToBoss = rule.ContainsKey("affects_bosses") && SafeRead.Bool(rule, "affects_bosses");
                            this.AddMonsterPropertiesByTagOnBossLevels = rule.ContainsKey("affects_boss_levels") && SafeRead.Bool(rule, "affects_boss_levels");
                            break;
                        case "gold_bonus_adjustment":
                            this.GoldBonusAdjustmentChange = new GoldBonusAdjustment(rule);
                            break;
                        case "effect_strength_by_area":
                            var es = new EffectStrengthByArea(rule);
                            EffectStrengthByAreaChanges.Add(es);
                            activeGameChanges.Add(es);
                            break;
                        case "darken_by_area":
                            DarkenByAreaChange = new DarkenByArea();
                            DarkenByAreaChange.InitByArea(rule);
                            activeGameChanges.Add(DarkenByAreaChange);
                            break;
                        case "darken":
                            DarkenByAreaChange = new DarkenByArea();
                            DarkenByAreaChange.InitStatic(rule);
                            activeGameChanges.Add(DarkenByAreaChange);
                            break;
                        case "force_reset":
                            forceResetArea = SafeRead.Int(rule, "area");
                            break;
                        case "idle_gold_rate":
                            IdleGoldRateModifier = SafeRead.Double(rule, "multiplier");
                            break;
                        case "click_damage_settings":
                            clickDamageData = new ClickDamageData(rule);
                            break;
                        case "random_monster_waves":
                            RandomMonsterWaves = new RandomMonsterWaveInfo(this, rule);
                            break;
                        case "global_effects":
                            // Strings are looked up as effect keys and dictionaries as inline
                            // definitions. Entries of any other type are skipped, and results are
                            // appended to GlobalEffects across rules.
                            if (rule.ContainsKey("effects") && rule["effects"] is List<object>)
                            {
                                foreach (var effects in (rule["effects"] as List<object>))
                                {
                                    if(effects is string)
                                    {
                                        string effectKey = (string)effects;
                                        GlobalEffects.Add(EffectDef.GetEffectDefFromString(effectKey, null));
                                    }
                                    if(effects is Dictionary<string, object>)
                                    {
                                        Dictionary<string, object> effectKey = (Dictionary<string, object>)effects;
                                        GlobalEffects.Add(EffectDef.GetEffectDefFromString(null, effectKey));
                                    }
                                }
                            }
                            break;
                        case "moving_effects":
                            this.MovingEffects = new MovingEffects(rule);
                            this.activeGameChanges.Add(this.MovingEffects);
                            break;
                        case "regular_monsters":
                            RegularMonsterSpawnTime = (float)SafeRead.Double(rule, "spawn_time");
                            break;
                        case "champion_death_stacks_effect":
                            this.DeathStacksEffect = new ChampionDeathStacksEffect(rule);
                            this.activeGameChanges.Add(DeathStacksEffect);
                            break;
                        case "disallow_ultimates":
                            this.allowUltimates = false;
                            break;
                        case "locked_slots":
                            // Replaces any earlier set rather than merging with it.
                            // force_use_heroes behaves the same way.
                            this.lockedSlots = new HashSet<int>(SafeRead.ListInt(rule, "slots", shortList:true));
                            break;
                        case "active_monster_limit":
                            this.ActiveMonsterLimit = SafeRead.Int(rule, "limit");
                            break;
                        case "force_use_heroes":
                            this.forceUseHeroes = new HashSet<int>(SafeRead.ListInt(rule, "hero_ids", shortList:true));
                            break;
                        case "stacking_effect":
                            this.StackingEffect = new StackingActiveEffect(rule);
                            this.activeGameChanges.Add(this.StackingEffect);
                            break;
                        case "monster_kills_damage_heroes":
                            this.MonsterKillsDamageHeroes = new MonsterKillsDamageHeroes(rule);
                            this.activeGameChanges.Add(MonsterKillsDamageHeroes);
                            break;
                        case "even_number_of_tags":
                            this.MustMatchTags = new RefPair<string, string>(SafeRead.GetString(rule, "tag1"), SafeRead.GetString(rule, "tag2"));
                            break;
                        case "weather_by_tags":
                            this.WeatherByTags = new Dictionary<string, AreaDef.WeatherType>();
                            // Each value is converted to text before it is parsed as a weather
                            // type.
                            WeatherByTags.AddRange(SafeRead.DictStrObj(rule, "weather_by_tags").Select((kvp) => new KeyValuePair<string, AreaDef.WeatherType>(kvp.Key, AreaDef.GetWeatherFromString(kvp.Value.ToString()))));
                            break;
                        case "random_attack_damage_multiplier":
                            this.RandomAttackDamageMult = SafeRead.DoubleRangeRef(rule, "mult");
                            break;
                        case "spawn_monster_timer":
                            SpawnMonsterTimer = new SpawnMonsterTimer(rule);
                            this.activeGameChanges.Add(this.SpawnMonsterTimer);
                            break;
                        case "random_effect_when_monster_killed":
                            // The list is created on first use, so it stays null when no
                            // kill-effect rule exists. All three kill-effect types append to it.
                            if (this.EffectsWhenMonsterKilled == null)
                                this.EffectsWhenMonsterKilled = new List<EffectsWhenMonsterKilledInfo>();
                            // needs_hero defaults to true. Only this random form sets Random. A
                            // missing monster_ids leaves MonsterIds null rather than empty.
                            this.EffectsWhenMonsterKilled.Add(new EffectsWhenMonsterKilledInfo()
                            {
                                NeedsHero = !rule.ContainsKey("needs_hero") || SafeRead.Bool(rule, "needs_hero"),
                                Random = true,
                                Effects =
                                    SafeRead.ListObject(rule, "effects")
                                    .Select(EffectDef.GetEffectDefFromJSONObject)
                                    .ToList(),
                                MonsterIds = rule.ContainsKey("monster_ids") ? SafeRead.ListInt(rule, "monster_ids", shortList: true) : null
                            });
                            break;
                        case "effect_when_monster_killed":
                            if (this.EffectsWhenMonsterKilled == null)
                                this.EffectsWhenMonsterKilled = new List<EffectsWhenMonsterKilledInfo>();
                            // The single effect is wrapped in a one-item list so that all three
                            // forms produce the same shape.
                            this.EffectsWhenMonsterKilled.Add(new EffectsWhenMonsterKilledInfo()
                            {
                                NeedsHero = !rule.ContainsKey("needs_hero") || SafeRead.Bool(rule, "needs_hero"),
                                Random = false,
                                Effects =
                                    EffectDef.GetEffectDefFromJSONObject(rule["effect"])
                                    .ToSingleEnumerable()
                                    .ToList(),
                                MonsterIds = rule.ContainsKey("monster_ids") ? SafeRead.ListInt(rule, "monster_ids", shortList: true) : null
                            });
                            break;
                        case "effects_when_monster_killed":
                            if (this.EffectsWhenMonsterKilled == null)
                                this.EffectsWhenMonsterKilled = new List<EffectsWhenMonsterKilledInfo>();
                            this.EffectsWhenMonsterKilled.Add(new EffectsWhenMonsterKilledInfo()
                            {
                                NeedsHero = !rule.ContainsKey("needs_hero") || SafeRead.Bool(rule, "needs_hero"),
                                Random = false,
                                Effects =
                                    SafeRead.ListObject(rule, "effects")
                                    .Select(EffectDef.GetEffectDefFromJSONObject)
                                    .ToList(),
                                MonsterIds = rule.ContainsKey("monster_ids") ? SafeRead.ListInt(rule, "monster_ids", shortList: true) : null
                            });
                            break;
                        case "monster_power_up":
                            this.MonsterPowerUp = new MonsterPowerUp(rule);
                            this.activeGameChanges.Add(this.MonsterPowerUp);
                            break;
                    }
                }
            }
        }

        public interface IChangeByArea
        {
            /// <summary>
            /// Returns true when the entry that applies changed because of the new area.
            /// </summary>
            bool SetNewAreaAndCheckForChange(int areaLevel);
        }

        /// <summary>
        /// min_area is always read here, so these entries never have a null MinArea. Seats holds
        /// the seat numbers read from seats.
        /// </summary>
        public class HeroesByArea : MinAreaChange, IComparable<HeroesByArea>
        {
            public List<int> Seats;

            public HeroesByArea(Dictionary<string, object> data)
            {
                MinArea = SafeRead.Int(data, "min_area");
                Seats = SafeRead.ListInt(data,"seats", shortList:true);
            }

            /// <summary>
            /// Delegates to the MinArea comparison, so List.Sort, which prefers
            /// IComparable&lt;HeroesByArea&gt;, orders these entries by area.
            /// </summary>
            public int CompareTo(GameRules.HeroesByArea other)
            {
                return base.CompareTo(other);
            }
        }

        /// <summary>
        /// Area-keyed seat lists plus display options, all read from a single
        /// blocked_heroes_by_area rule.
        /// </summary>
        public class AreaHeroesBlocked : ChangeByArea<HeroesByArea>
        {
            public int? EffectGraphic;
            public int? FormationReplaceGraphic;
            public int? PortraitReplaceGraphic;
            public List<HeroesByArea> EffectedByArea;

            /// <summary>
            /// Stays true unless can_field_crusaders is given.
            /// </summary>
            public bool CanFieldBlockedCrusaders = true;
            public List<int> BlockedHeroEffects = new List<int>();
            /// <summary>
            /// False when greyscale_blocked is absent.
            /// </summary>
            public bool GreyscaleBlocked;

            public AreaHeroesBlocked(Dictionary<string, object> data)
            {
                this.ReadLoopAt(data);

                if (data.ContainsKey("replace_with_doodad"))
                {
                    FormationReplaceGraphic = SafeRead.Int(data, "replace_with_doodad");
                }
                else
                {
                    FormationReplaceGraphic = null;
                }
                if (data.ContainsKey("replace_portrait_with_graphic"))
                {
                    PortraitReplaceGraphic = SafeRead.Int(data, "replace_portrait_with_graphic");
                }
                else
                {
                    PortraitReplaceGraphic = null;
                }
                if (data.ContainsKey("effect_graphic"))
                {
                    EffectGraphic = SafeRead.Int(data, "effect_graphic");
                }
                else
                {
                    //No effect graphic used.
                }
                if (data.ContainsKey("blocked_hero_effects"))
                {
                    BlockedHeroEffects = SafeRead.ListInt(data, "blocked_hero_effects", shortList:true);
                }
                if (data.ContainsKey("can_field_crusaders"))
                {
                    CanFieldBlockedCrusaders = SafeRead.Bool(data, "can_field_crusaders");
                }
                if(data.ContainsKey("greyscale_blocked"))
                {
                    GreyscaleBlocked = SafeRead.Bool(data, "greyscale_blocked");
                }
                // Every item under blocked_heroes becomes one area entry and is sorted in with the
                // others.
                this.AddChanges(SafeRead.ListDictStrObj(data, "blocked_heroes").Select((dict) => new HeroesByArea(dict)));
            }
        }

        /// <summary>
        /// Inputs to the health formula in FillMonsterHealthTable. GrowthMultiplier scales only the
        /// growth above 1: a rate of 1.56 with 0.5 becomes 1 + 0.56 * 0.5 = 1.28. Offset adds to
        /// the exponent, so an offset of 2 gives level 1 the value level 3 would otherwise have.
        /// </summary>
        public class DifficultyAdjustmentData
        {
            public int Offset = 0;
            public double GrowthMultiplier = 1.0;

            public void ReadFrom(Dictionary<string, object> data)
            {
                if (data.ContainsKey("offset"))
                {
                    Offset = SafeRead.Int(data, "offset");
                }
                if (data.ContainsKey("growth_mult"))
                {
                    GrowthMultiplier = SafeRead.Double(data, "growth_mult");
                }
            }
        }

        /// <summary>
        /// Per-stat level offsets set by monster_level_offsets; values read from a rule are never
        /// below 0.
        /// </summary>
        public class MonsterLevelOffsetsData
        {
            public int Health = 0;
            public int Damage = 0;
            public int Gold = 0;
        }

        /// <summary>
        /// Monster stat defaults that monster_base_stats overrides key by key. Within this file,
        /// only BaseHealth, HealthGrowthRate and HealthGrowthRateCurve are read, all by
        /// FillMonsterHealthTable.
        /// </summary>
        public class MonsterBaseStatsData
        {
            public double BaseHealth = 53;
            public double HealthGrowthRate = 1.56;
            public double BaseDPS = 1.56;
            public double DPSGrowthRate = 1.56;
            public double BaseSpeed = 1.56;
            public double SpeedGrowthRate = 1.56;
            public double HeathGoldRatio = 1.56;
            public double PowerBoostGrowthRate = 1.4;
            public float PowerBoostTime = 5.0f;
            /// <summary>
            /// Each curve maps a starting level to a per-level growth factor; null means no curve
            /// is used.
            /// </summary>
            public Dictionary<int, double> HealthGrowthRateCurve;
            public Dictionary<int, double> DPSGrowthRateCurve;
            public Dictionary<int, double> SpeedGrowthRateCurve;
            public Dictionary<int, double> HealthGoldRatioCurve;

            /// <summary>
            /// Replaced whole, not merged, whenever gold_overrides is present.
            /// </summary>
            public Dictionary<int, double> GoldOverrides = new Dictionary<int, double>();

            public void ReadFrom(Dictionary<string, object> data)
            {
                if (data.ContainsKey("base_health"))
                {
                    BaseHealth = SafeRead.Double(data, "base_health");
                }
                if (data.ContainsKey("health_growth_rate"))
                {
                    HealthGrowthRate = SafeRead.Double(data, "health_growth_rate");
                }
                if (data.ContainsKey("base_dps"))
                {
                    BaseDPS = SafeRead.Double(data, "base_dps");
                }
                if (data.ContainsKey("dps_growth_rate"))
                {
                    DPSGrowthRate = SafeRead.Double(data, "dps_growth_rate");
                }
                if (data.ContainsKey("base_speed"))
                {
                    BaseSpeed = SafeRead.Double(data, "base_speed");
                }
                if (data.ContainsKey("speed_growth_rate"))
                {
                    SpeedGrowthRate = SafeRead.Double(data, "speed_growth_rate");
                }
                if (data.ContainsKey("health_gold_ratio"))
                {
                    HeathGoldRatio = SafeRead.Double(data, "health_gold_ratio");
                }
                if (data.ContainsKey("gold_overrides"))
                {
                    GoldOverrides = SafeRead.DictIntDouble(data, "gold_overrides");
                }
                if (data.ContainsKey("power_boost_growth_rate"))
                {
                    PowerBoostGrowthRate = SafeRead.Double(data, "power_boost_growth_rate");
                }
                if (data.ContainsKey("power_boost_time"))
                {
                    PowerBoostTime = (float)SafeRead.Double(data, "power_boost_time");
                }
                if (data.ContainsKey("health_growth_rate_curve"))
                {
                    HealthGrowthRateCurve = SafeRead.DictIntDouble(data, "health_growth_rate_curve");
                }
                if (data.ContainsKey("dps_growth_rate_curve"))
                {
                    DPSGrowthRateCurve = SafeRead.DictIntDouble(data, "dps_growth_rate_curve");
                }
                if (data.ContainsKey("speed_growth_rate_curve"))
                {
                    SpeedGrowthRateCurve = SafeRead.DictIntDouble(data, "speed_growth_rate_curve");
                }
                if (data.ContainsKey("health_gold_ratio_curve"))
                {
                    HealthGoldRatioCurve = SafeRead.DictIntDouble(data, "health_gold_ratio_curve");
                }
            }

            /// <summary>
            /// Multiplies baseValue by each curve factor once for each level it covers, up to
            /// index. With curve {1:1.5, 10:1.2} and index 12, the result is base * 1.5^9 * 1.2^2:
            /// the first key spans levels 1 to 10 and the last spans 10 to 12. An index below the
            /// first key returns baseValue unchanged.
            /// </summary>
            public double GetCurveValue(Dictionary<int, double> curve, int index, double baseValue)
            {

                // The keys are copied and sorted because Dictionary enumeration order is not
                // guaranteed.
                var curveKeys = new List<int>(curve.Keys);
                curveKeys.Sort();
                double retValue = baseValue;

                for (int i = 0;i < curveKeys.Count;i++)
                {
                    if(curveKeys[i] > index)
                    {
                        break;
                    }

                    double curValue = curve[curveKeys[i]];
                    int numLevels;
                    // A key whose next key is at or above index counts only up to index. At index
                    // 10 with keys 1 and 10, the first key counts 9 levels and key 10 counts 0.
                    if(i != curveKeys.Count -1 && index > curveKeys[i+1])
                    {
                        numLevels = curveKeys[i+1] - curveKeys[i];
                    }
                    else
                    {
                        numLevels = index - curveKeys[i];
                    }

                    retValue = retValue * Math.Pow(curValue, numLevels);
                }

                return retValue;
            }
        }

        /// <summary>
        /// Per-slot position offsets that take effect from MinArea on. A slot id may appear only
        /// once per object, since Dictionary.Add throws on a repeat.
        /// </summary>
        public class SlotOffsetData : MinAreaChange
        {
            public Dictionary<int, Vector2> Offsets = new Dictionary<int, Vector2>();

            public SlotOffsetData() { }

            public SlotOffsetData(Dictionary<string, object> data)
            {
                AddData(data);
            }

            /// <summary>
            /// The single slot_id form and the parallel list form may both appear in the same data
            /// and add to the same dictionary.
            /// </summary>
            public void AddData(Dictionary<string, object> data)
            {
                if (data.ContainsKey("min_area"))
                {
                    MinArea = SafeRead.Int(data, "min_area");
                }
                if (data.ContainsKey("slot_id"))
                {
                    int slotId = SafeRead.Int(data, "slot_id");
                    // A missing x or y defaults to 0.
                    float x = 0;
                    float y = 0;
                    if (data.ContainsKey("x"))
                    {
                        x = (float)SafeRead.Double(data, "x");
                    }
                    if (data.ContainsKey("y"))
                    {
                        y = (float)SafeRead.Double(data, "y");
                    }
                    Offsets.Add(slotId, new Vector2(x, y));
                }
                if (data.ContainsKey("slot_ids") && data.ContainsKey("x_offsets") && data.ContainsKey("y_offsets"))
                {
                    var slotIds = SafeRead.ListInt(data, "slot_ids", shortList:true);
                    var xOffsets = SafeRead.ListDouble(data, "x_offsets", shortList:true);
                    var yOffsets = SafeRead.ListDouble(data, "y_offsets", shortList:true);
                    // The parallel lists are cut to the shortest, so three ids with only two x
                    // values add two offsets.
                    for (int i = 0; i < Math.Min(slotIds.Count, Math.Min(xOffsets.Count, yOffsets.Count)); ++i)
                    {
                        Offsets.Add(slotIds[i], new Vector2((float)xOffsets[i], (float)yOffsets[i]));
                    }
                }
            }
        }

        /// <summary>
        /// Area-keyed slot offsets, filled through AddData from slot_offset and slot_offset_by_area
        /// rules.
        /// </summary>
        public class SlotOffsetSet : ChangeByArea<SlotOffsetData>
        {
            /// <summary>
            /// Created lazily as the shared entry for offsets without min_area. Its MinArea stays
            /// null.
            /// </summary>
            SlotOffsetData globalSlotOffsets = null;
            public SlotOffsetSet() : base() { }

            /// <summary>
            /// Entries with min_area each become a separate area entry. Entries without it all
            /// merge into globalSlotOffsets, which is added to the list only once.
            /// </summary>
            public void AddData(Dictionary<string, object> data)
            {
                if(data.ContainsKey("min_area"))
                {
                    this.AddChange(new SlotOffsetData(data));
                }
                else
                {
                    if (globalSlotOffsets == null)
                    {
                        globalSlotOffsets = new SlotOffsetData();
                        AddChange(globalSlotOffsets);
                    }
                    globalSlotOffsets.AddData(data);
                }
            }
        }

        public struct SlotEscort
        {
            public int SlotID;
            public int? Graphic;
            public int? HeroID;
            public string Name;
            public int HP;
            public FormationSlot.FormationSlotSorting Sort;
            public List<EffectDef> EscortEffects;
        }

        /// <summary>
        /// One area step of escorts, read in either a single-slot form (slot_id with graphic,
        /// hero_id, hp, effect(s) and name) or a list form (slot_ids with parallel lists). With
        /// neither key, Escorts stays empty.
        /// </summary>
        public class EscortInfo : MinAreaChange, IComparable<EscortInfo>
        {
            public List<SlotEscort> Escorts = new List<SlotEscort>();

            public EscortInfo(Dictionary<string, object> data)
            {
                if (data.ContainsKey("slot_id"))
                {
                    var escort = new SlotEscort()
                    {
                        SlotID = SafeRead.Int(data, "slot_id"),
                        Graphic = data.ContainsKey("graphic") ? (int?)SafeRead.Int(data, "graphic") : null,
                        HeroID = data.ContainsKey("hero_id") ? (int?)SafeRead.Int(data, "hero_id") : null,
                        HP = SafeRead.Int(data, "hp"),
                        EscortEffects = new List<EffectDef>(),
                    };
                    // effect and effects may both be given. Every effect that parses is kept,
                    // effect first, and null results are dropped.
                    if (data.ContainsKey("effect"))
                    {
                        var effectDef = EffectDef.GetEffectDefFromJSONObject(data["effect"]);
                        if (effectDef != null)
                        {
                            escort.EscortEffects.Add(effectDef);
                        }
                    }
                    if (data.ContainsKey("effects") && data["effects"] is List<object>)
                    {
                        foreach (var newEffectDataObject in data["effects"] as List<object>)
                        {
                            var effectDef = EffectDef.GetEffectDefFromJSONObject(newEffectDataObject);
                            if (effectDef != null)
                            {
                                escort.EscortEffects.Add(effectDef);
                            }
                        }
                    }
                    // Without name, the label is "an Escort", or the hero's own name when hero_id
                    // is set.
                    escort.Name = data.ContainsKey("name") ? SafeRead.GetString(data, "name") : "an Escort";
                    if (!data.ContainsKey("name") && escort.HeroID.HasValue)
                    {
                        // Reads hero_id from data again rather than from escort.HeroID; both come
                        // from the same key.
                        var heroDef = CrusadersGameDataSet.Instance.GetHeroDefByID(SafeRead.Int(data, "hero_id"));
                        escort.Name = heroDef.Name;
                    }
                    // The single-slot form always uses default sorting.
                    escort.Sort = FormationSlot.FormationSlotSorting.Default;
                    Escorts.Add(escort);
                }
                else if (data.ContainsKey("slot_ids"))
                {
                    var slotList = SafeRead.ListInt(data, "slot_ids", shortList:true);
                    // Short lists are padded to the slot count: graphics with -1, hero flags with
                    // 0, hps with 0 and sorting positions with "default".
                    var graphicsList = EnsureLength(SafeRead.ListInt(data, "graphics", shortList:false), slotList.Count, -1);
                    // hero_ids holds flags, not ids. A 1 means the graphics entry at the same
                    // index is a hero id, and any other value keeps it a graphic.
                    var heroList = EnsureLength(SafeRead.ListInt(data, "hero_ids", shortList:false), slotList.Count, 0).Select(isId => isId == 1).ToList();
                    var hpList = EnsureLength(SafeRead.ListInt(data, "hps", shortList:false), slotList.Count, 0);
                    var sortList = EnsureLength(SafeRead.ListString(data, "sorting_positions", shortList:false), slotList.Count, "default");
                    var effectsList = new List<List<EffectDef>>();
                    // effect_sets gives each slot either a list of effects or a single effect.
                    // Slots past the end of effect_sets get empty lists.
                    if (data.ContainsKey("effect_sets") && data["effect_sets"] is List<object>)
                    {
                        var effectSetData = data["effect_sets"] as List<object>;
                        for (int i = 0; i < slotList.Count; ++i)
                        {
                            var list = new List<EffectDef>();
                            if(i < effectSetData.Count)
                            {
                                if (effectSetData[i] is List<object>)
                                {
                                    foreach (var effectData in (List<object>)effectSetData[i])
                                    {
                                        var effectDef = EffectDef.GetEffectDefFromJSONObject(effectData);
                                        if (effectDef != null)
                                        {
                                            list.Add(effectDef);
                                        }
                                    }
                                }
                                else
                                {
                                    var effectDef = EffectDef.GetEffectDefFromJSONObject(effectSetData[i]);
                                    if (effectDef != null)
                                    {
                                        list.Add(effectDef);
                                    }
                                }
                            }
                            effectsList.Add(list);
                        }
                    }
                    // all_have_effect and all_have_effects are appended to every slot after its
                    // own set. The per-slot lists are created here when effect_sets was absent.
                    if (data.ContainsKey("all_have_effect"))
                    {
                        var effectDef = EffectDef.GetEffectDefFromJSONObject(data["all_have_effect"]);
                        if (effectDef != null)
                        {
                            for (int i = 0; i < slotList.Count; ++i)
                            {
                                if(i >= effectsList.Count)
                                {
                                    effectsList.Add(new List<EffectDef>());
                                }
                                effectsList[i].Add(effectDef);
                            }
                        }
                    }
                    if (data.ContainsKey("all_have_effects") && data["all_have_effects"] is List<object>)
                    {
                        var all_have_effects = (data["all_have_effects"] as List<object>).Select(EffectDef.GetEffectDefFromJSONObject).Where(def=>def!=null).ToList();
                        for (int i = 0; i < slotList.Count; ++i)
                        {
                            if (i >= effectsList.Count)
                            {
                                effectsList.Add(new List<EffectDef>());
                            }
                            effectsList[i].AddRange(all_have_effects);
                        }
                    }
                    var namesList = data.ContainsKey("names") ? SafeRead.ListString(data, "names", shortList:false) : new List<string>();
                    namesList = EnsureLength(namesList, slotList.Count, "an Escort");
                    // Sorting maps exactly "top" and "bottom"; any other string, including a
                    // different case, gives Default.
                    for (int i = 0; i < slotList.Count; ++i)
                    {
                        Escorts.Add(new SlotEscort()
                        {
                            SlotID = slotList[i],
                            Graphic = heroList[i] ? (int?)null : graphicsList[i],
                            HeroID = heroList[i] ? (int?)graphicsList[i] : null,
                            Name = namesList[i],
                            HP = hpList[i],
                            EscortEffects = i < effectsList.Count ? effectsList[i] : new List<EffectDef>(),
                            Sort = 
                                sortList[i] == "top" ? 
                                    FormationSlot.FormationSlotSorting.Top : 
                                (sortList[i] == "bottom" ? 
                                    FormationSlot.FormationSlotSorting.Bottom : 
                                    FormationSlot.FormationSlotSorting.Default) 
                        });
                    }
                }

                // Without min_area, MinArea stays null, so the entry sorts last and matches any
                // area in ChangeByArea.
                if (data.ContainsKey("min_area"))
                {
                    MinArea = SafeRead.Int(data, "min_area");
                }
            }

            /// <summary>
            /// Pads in place and returns the same list when one is given; a null list becomes a new
            /// one. A list longer than length is kept whole.
            /// </summary>
            private static List<T> EnsureLength<T>(List<T> list, int length, T fill)
            {
                if(list == null)
                {
                    list = new List<T>();
                }
                while(list.Count < length)
                {
                    list.Add(fill);
                }
                return list;
            }

            public int CompareTo(EscortInfo info)
            {
                return base.CompareTo(info);
            }
        }

        /// <summary>
        /// Slots named for a hero death wipe from MinArea on, with an optional kill graphic.
        /// </summary>
        public class HeroDeathWipeData : MinAreaChange
        {
            public List<int> SlotIDs;
            public GraphicDef KillGraphic;

            public HeroDeathWipeData(Dictionary<string, object> data)
            {
                if (data.ContainsKey("min_area"))
                {
                    MinArea = SafeRead.Int(data, "min_area");
                }
                // slot_ids takes precedence over slot_id. With neither key, the list is empty
                // rather than null.
                if (data.ContainsKey("slot_ids"))
                {
                    SlotIDs = SafeRead.ListInt(data, "slot_ids", shortList:true);
                }
                else if (data.ContainsKey("slot_id"))
                {
                    SlotIDs = new List<int>();
                    SlotIDs.Add(SafeRead.Int(data, "slot_id"));
                }
                else
                {
                    SlotIDs = new List<int>();
                }
                if (data.ContainsKey("kill_graphic"))
                {
                    var graphicName = SafeRead.GetString(data, "kill_graphic");
                    // The name Animations.EffectExplosion is mapped to EffectExplosion before the
                    // lookup; any other name is passed as given.
                    if (graphicName == "Animations.EffectExplosion")
                    {
                        graphicName = "EffectExplosion";
                    }
                    KillGraphic = GraphicFactory.Instance.GetGraphicDefByName(graphicName);
                }
                else
                {
                    KillGraphic = null;
                }
            }
        }

        /// <summary>
        /// Buff id and interval read from a boss_drops_buff rule; a later rule replaces it.
        /// </summary>
        public class BossDropBuffData
        {
            public int BuffID;
            public int Every;

            public BossDropBuffData(Dictionary<string, object> data)
            {
                BuffID = SafeRead.Int(data, "buff_id");
                Every = SafeRead.Int(data, "every");
            }
        }

        /// <summary>
        /// Click cost and damage both grow geometrically from level 1. With base_cost 10 and
        /// cost_curve 1.5, level 1 costs 10 and level 3 costs 10 * 1.5^2 = 22.5.
        /// </summary>
        public class ClickDamageData
        {
            public double BaseCost;
            public double BasePower;
            public double CostCurve;
            public double PowerCurve;

            public ClickDamageData(Dictionary<string, object> data)
            {
                BaseCost = SafeRead.Double(data, "base_cost");
                BasePower = SafeRead.Double(data, "base_power");
                CostCurve = SafeRead.Double(data, "cost_curve");
                PowerCurve = SafeRead.Double(data, "power_curve");
            }

            public double CostAtLevel(int level)
            {
                return BaseCost * Math.Pow(CostCurve, level - 1);
            }

            public double DamageAtLevel(int level)
            {
                return BasePower * Math.Pow(PowerCurve, level - 1);
            }
        }

        /// <summary>
        /// AllowedKillTime stays null when if_killed_within_time is absent.
        /// </summary>
        public class MonsterDropBuffData
        {
            public int BuffID;
            public int MonsterID;
            public float? AllowedKillTime;

            public MonsterDropBuffData(Dictionary<string, object> data)
            {
                BuffID = SafeRead.Int(data, "buff_id");
                MonsterID = SafeRead.Int(data, "monster_id");
                if (data.ContainsKey("if_killed_within_time"))
                {
                    AllowedKillTime = (float)SafeRead.Double(data, "if_killed_within_time");
                }
            }
        }

        /// <summary>
        /// For dictionary input, the three wrapper keys are read and then removed from the caller's
        /// dictionary before the rest is parsed as an effect. The parser therefore never sees them,
        /// and reading the same dictionary again finds them gone. Any other input, such as a plain
        /// key string, gets the defaults.
        /// </summary>
        public struct MonsterEffect
        {
            public EffectDef EffectDef;
            public string Targets;
            public int? PersistAfterDeathSeconds;
            public bool StartAtDeath;
            public MonsterEffect(object data)
            {
                if (data is Dictionary<string, object>)
                {
                    var details = (Dictionary<string, object>)data;
                    Targets = details.ContainsKey("targets") ? SafeRead.GetString(details, "targets") : null;
                    PersistAfterDeathSeconds = details.ContainsKey("persist_after_death_seconds") ? (int?)SafeRead.Int(details, "persist_after_death_seconds") : (int?)null;
                    StartAtDeath = details.ContainsKey("start_at_death") ? SafeRead.Bool(details, "start_at_death") : false;
                    details.Remove("targets");
                    details.Remove("persist_after_death_seconds");
                    details.Remove("start_at_death");
                }
                else
                {
                    Targets = null;
                    PersistAfterDeathSeconds = null;
                    StartAtDeath = false;
                }
                // Parses the input after the wrapper keys have been stripped.
                this.EffectDef = EffectDef.GetEffectDefFromJSONObject(data);
            }
        }

        public class MonsterEffectsInfo
        {
            public int MonsterID;
            public List<MonsterEffect> Effects = new List<MonsterEffect>();

            /// <summary>
            /// effect and effects may both appear. Each entry becomes a MonsterEffect and reads its
            /// own wrapper keys.
            /// </summary>
            public MonsterEffectsInfo(Dictionary<string, object> data)
            {
                var targets = data.ContainsKey("targets") ? SafeRead.GetString(data, "targets") : null;
                int? persistTime = data.ContainsKey("persist_after_death_seconds") ? (int?)SafeRead.Int(data, "persist_after_death_seconds") : (int?)null;
                bool startAtDeath = data.ContainsKey("start_at_death") ? SafeRead.Bool(data, "start_at_death") : false;
                MonsterID = SafeRead.Int(data, "monster_id");
                if (data.ContainsKey("effect"))
                {
                    this.Effects.Add(new MonsterEffect(data["effect"]));
                }
                if (data.ContainsKey("effects") && data["effects"] is List<object>)
                {
                    var ef = data["effects"] as List<object>;
                    this.Effects.AddRange(ef.Select(d => new MonsterEffect(d)));
                }
            }
        }

        public class SlotFormationAbilities
        {
            public int FormationAbilityID;
            public List<int> SlotIDs;

            public SlotFormationAbilities(Dictionary<string, object> details)
            {
                FormationAbilityID = SafeRead.Int(details, "formation_ability_id");
                SlotIDs = SafeRead.ListInt(details, "slots", shortList:true);
            }
        }

        /// <summary>
        /// Maps seats and hero ids to effect ids from MinArea on. Each entry's effect_id and
        /// effect_ids are combined and appended to every seat or hero it lists, so a seat named in
        /// two entries gets both sets, repeats included.
        /// </summary>
        public class HeroEffects : MinAreaChange
        {
            public Dictionary<int, List<int>> EffectsBySeat = new Dictionary<int, List<int>>();
            public Dictionary<int, List<int>> EffectsByHero = new Dictionary<int, List<int>>();

            public HeroEffects(Dictionary<string, object> details)
            {
                if (details.ContainsKey("min_area"))
                {
                    this.MinArea = SafeRead.Int(details, "min_area");
                }
                List<Dictionary<string, object>> data;
                if (details.ContainsKey("seats_by_effect"))
                {
                    data = SafeRead.ListDictStrObj(details, "seats_by_effect");
                    foreach (var effect in data)
                    {
                        var effects = new List<int>();
                        if (effect.ContainsKey("effect_id"))
                        {
                            effects.Add(SafeRead.Int(effect, "effect_id"));
                        }
                        if (effect.ContainsKey("effect_ids"))
                        {
                            effects.AddRange(SafeRead.ListInt(effect, "effect_ids", shortList:true));
                        }
                        var seats = SafeRead.ListInt(effect, "seats", shortList:true);
                        foreach (var seat in seats)
                        {
                            if (!EffectsBySeat.ContainsKey(seat))
                            {
                                EffectsBySeat[seat] = new List<int>();
                            }
                            EffectsBySeat[seat].AddRange(effects);
                        }
                    }
                }
                if (details.ContainsKey("heroes_by_effect"))
                {
                    data = SafeRead.ListDictStrObj(details, "heroes_by_effect");
                    foreach (var effect in data)
                    {
                        var effects = new List<int>();
                        if (effect.ContainsKey("effect_id"))
                        {
                            effects.Add(SafeRead.Int(effect, "effect_id"));
                        }
                        if (effect.ContainsKey("effect_ids"))
                        {
                            effects.AddRange(SafeRead.ListInt(effect, "effect_ids", shortList:true));
                        }
                        var heroes = SafeRead.ListInt(effect, "heroes", shortList:true);
                        foreach (var hero in heroes)
                        {
                            if (!EffectsByHero.ContainsKey(hero))
                            {
                                EffectsByHero[hero] = new List<int>();
                            }
                            EffectsByHero[hero].AddRange(effects);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Built from one hero_effects rule: loop bounds, display flags, and one HeroEffects per
        /// item under effects. A later hero_effects rule replaces the whole object.
        /// </summary>
        public class HeroEffectsByArea : ChangeByArea<HeroEffects>
        {
            public bool PortraitOverlay = false;
            public bool OwnedByHero = true;
            public string FromName;

            public HeroEffectsByArea(Dictionary<string, object> details)
            {
                ReadLoopAt(details);
                if (details.ContainsKey("from_name_override"))
                {
                    this.FromName = SafeRead.GetString(details, "from_name_override");
                }
                if (details.ContainsKey("portrait_overlay"))
                {
                    this.PortraitOverlay = SafeRead.Bool(details, "portrait_overlay");
                }
                if (details.ContainsKey("owned_by_hero"))
                {
                    this.OwnedByHero = SafeRead.Bool(details, "owned_by_hero");
                }
                var effectData = SafeRead.ListDictStrObj(details, "effects");
                foreach (var effectDetail in effectData)
                {
                    this.AddChange(new HeroEffects(effectDetail));
                }
            }
        }

        /// <summary>
        /// Keys are checked in the order set, multiplier, divisor, so when several are present the
        /// last one checked wins. With none of them, the result is a multiplier of 1.0.
        /// </summary>
        public class GoldBonusAdjustment
        {
            public enum AdjustmentType
            {
                Set, Multiplier, Divisor
            }

            public AdjustmentType Type = AdjustmentType.Multiplier;
            public double Value = 1.0;

            public GoldBonusAdjustment(Dictionary<string, object> details)
            {
                if (details.ContainsKey("set"))
                {
                    Type = AdjustmentType.Set;
                    Value = SafeRead.Double(details, "set");
                }
                if (details.ContainsKey("multiplier"))
                {
                    Type = AdjustmentType.Multiplier;
                    Value = SafeRead.Double(details, "multiplier");
                }
                if (details.ContainsKey("divisor"))
                {
                    Type = AdjustmentType.Divisor;
                    Value = SafeRead.Double(details, "divisor");
                }
            }
        }

        // {"type":"darken", "base":0.8, "growth":0, "max_value":0.8, "start_area":1, "every_areas":100, "except_with_effects":["F46"], "cutout_offset_y":-5.4, "cutout_offset_x":-3.2, "cutout_scale":1.75}
        // {"type":"darken_by_area", "base":0.7, "growth":0.05, "max_value":.8, "start_area":1, "every_areas":100, "except_with_effects":["F46"], "cutout_offset_y":-5.2, "cutout_offset_x":-3.0, "cutout_scale":1.75}
        public class DarkenByArea : IManualActiveGameChange
        {
            /// <summary>
            /// The tint percentage grows by growthAmount every everyAreas areas from startArea and
            /// is capped at maxValue; HandleAreaChanged does the arithmetic.
            /// </summary>
            int startArea;
            int everyAreas;
            double baseAmount;
            double growthAmount;
            double maxValue;
            /// <summary>
            /// Effect keys that exempt a hero's slot from the darkening. Null means no cutouts are
            /// computed and no hero callbacks are set up.
            /// </summary>
            HashSet<string> exceptWithEffects = null;
            /// <summary>
            /// Set by ApplyEffects. HandleAreaChanged and RemoveEffects use it, so ApplyEffects
            /// must run first.
            /// </summary>
            CrusadersGameController controller = null;
            string cutoutGraphicName = "FormationSlotCutout";
            float cutoutOffsetX = 0.0f;
            float cutoutOffsetY = 0.0f;
            bool flicker = true;
            float cutoutScaleX = 1.0f;
            float cutoutScaleY = 1.0f;

            public void InitByArea(Dictionary<string, object> details)
            {
                this.startArea = SafeRead.Int(details, "start_area");
                this.everyAreas = SafeRead.Int(details, "every_areas");
                this.baseAmount = SafeRead.Double(details, "base");
                this.growthAmount = SafeRead.Double(details, "growth");
                this.maxValue = SafeRead.Double(details, "max_value");
                this.InitGeneric(details);
            }

            /// <summary>
            /// Fixed tint of 80 percent at every area: growth 0 leaves the base at 80, and maxValue
            /// 80 is the cap.
            /// </summary>
            public void InitStatic(Dictionary<string, object> details)
            {
                this.startArea = 1;
                this.everyAreas = 100;
                this.baseAmount = 80;
                this.growthAmount = 0;
                this.maxValue = 80;
                this.InitGeneric(details);
            }

            /// <summary>
            /// cutout_scale is checked last, so it overrides both cutout_scale_x and
            /// cutout_scale_y.
            /// </summary>
            private void InitGeneric(Dictionary<string, object> details)
            {
                if(details.ContainsKey("except_with_effects"))
                {
                    this.exceptWithEffects = new HashSet<string>(SafeRead.ListString(details, "except_with_effects", shortList:true));
                }

                if(details.ContainsKey("cutout_graphic_name"))
                {
                    this.cutoutGraphicName = SafeRead.GetString(details, "cutout_graphic_name");
                }

                if(details.ContainsKey("flicker"))
                {
                    this.flicker = SafeRead.Bool(details, "flicker");
                }

                if(details.ContainsKey("cutout_offset_x"))
                {
                    this.cutoutOffsetX = (float)SafeRead.Double(details, "cutout_offset_x"); ;
                }

                if(details.ContainsKey("cutout_offset_y"))
                {
                    this.cutoutOffsetY = (float)SafeRead.Double(details, "cutout_offset_y");
                }

                if(details.ContainsKey("cutout_scale_x"))
                {
                    this.cutoutScaleX = (float)SafeRead.Double(details, "cutout_scale_x");
                }

                if(details.ContainsKey("cutout_scale_y"))
                {
                    this.cutoutScaleY = (float)SafeRead.Double(details, "cutout_scale_y");
                }

                if(details.ContainsKey("cutout_scale"))
                {
                    this.cutoutScaleX = this.cutoutScaleY = (float)SafeRead.Double(details, "cutout_scale");
                }
            }

            /// <summary>
            /// Stores the controller. Only when exemptions exist does it subscribe to slot changes,
            /// watch the heroes already placed and compute the first cutouts.
            /// </summary>
            public void ApplyEffects(CrusadersGameController controller)
            {
                this.controller = controller;
                if (exceptWithEffects != null)
                {
                    controller.ActiveCampaignData.EventDispatcher.HeroSlotChanged += HeroSlotChanged;
                    foreach (var slot in controller.Formation.Slots)
                    {
                        if (slot.HasHero)
                        {
                            ListenHero(slot.GetHero(), false);
                        }
                    }
                    UpdateCutoutSlots();
                }
            }

            private void UpdateCutoutSlots()
            {
                // A slot is cut out when it holds a hero with any exempting effect, parent effects
                // included.
                controller.Formation.SetOverlayCutoutSlots(controller.Formation.Slots
                    .Where(s => s.HasHero && (exceptWithEffects == null || exceptWithEffects.Any((effect) => s.GetHero().EffectKeys.HasEffect(effect, CrusadersGame.Effects.EffectKeyCollection.ParentMode.IncludeParents)))),
                    this.cutoutGraphicName, this.flicker, this.cutoutOffsetX, this.cutoutOffsetY, this.cutoutScaleX, this.cutoutScaleY);
            }

            /// <summary>
            /// Heroes whose effect callbacks are registered, so each hero is hooked once.
            /// </summary>
            private HashSet<Hero> listeningHeroes = new HashSet<Hero>();
            private void ListenHero(Hero hero, bool updateSlots)
            {
                if (listeningHeroes == null)
                {
                    listeningHeroes = new HashSet<Hero>();
                }
                else if (listeningHeroes.Contains(hero))
                {
                    return;
                }
                listeningHeroes.Add(hero);
                if (exceptWithEffects != null)
                {
                    foreach (var effect in exceptWithEffects)
                    {
                        hero.EffectKeys.AddCallback(effect, HeroEffectChanged);
                    }
                }
                if (updateSlots)
                {
                    UpdateCutoutSlots();
                }
            }

            /// <summary>
            /// remove is false when the caller is iterating listeningHeroes, because removing from
            /// a HashSet during foreach throws. RemoveEffects clears the set afterwards instead.
            /// </summary>
            private void UnlistenHero(Hero hero, bool remove, bool updateSlots)
            {
                if (listeningHeroes == null || !listeningHeroes.Contains(hero))
                {
                    return;
                }
                if (remove)
                {
                    listeningHeroes.Remove(hero);
                }
                if (exceptWithEffects != null)
                {
                    foreach (var effect in exceptWithEffects)
                    {
                        hero.EffectKeys.RemoveCallback(effect, HeroEffectChanged);
                    }
                }
                if (updateSlots)
                {
                    UpdateCutoutSlots();
                }
            }

            /// <summary>
            /// Any change to a watched effect recomputes all cutouts.
            /// </summary>
            private void HeroEffectChanged(CrusadersGame.Effects.EffectKeyCollection.EventCallbackType type, string key, CrusadersGame.Effects.EffectKeyCollection collection)
            {
                UpdateCutoutSlots();
            }

            /// <summary>
            /// A benched hero is dropped, its callbacks removed and the cutouts refreshed. Any
            /// other hero is hooked and the cutouts refreshed, unless it is already watched.
            /// </summary>
            private void HeroSlotChanged(ActiveCampaignData e, Hero hero)
            {
                if (hero.Benched)
                {
                    UnlistenHero(hero, true, true);
                }
                else
                {
                    ListenHero(hero, true);
                }
            }

            /// <summary>
            /// Clears the tint and undoes every subscription made by ApplyEffects and ListenHero.
            /// </summary>
            public void RemoveEffects()
            {
                controller.Formation.SetOverlayTint(this, 0.0);
                if (exceptWithEffects != null)
                {
                    controller.ActiveCampaignData.EventDispatcher.HeroSlotChanged -= HeroSlotChanged;
                }
                if (listeningHeroes != null)
                {
                    foreach (var hero in listeningHeroes)
                    {
                        UnlistenHero(hero, false, false);
                    }
                    listeningHeroes.Clear();
                }
            }

            /// <summary>
            /// Uses the controller's current area rather than the areaLevel argument. With base 70,
            /// growth 5, max 80, start 1 and every 100, area 250 gives floor(249 / 100) = 2, so 70
            /// + 10 = 80, capped at 80 and divided to 0.8. Areas below startArea make the floor
            /// negative and lower the tint.
            /// </summary>
            public void HandleAreaChanged(int areaLevel)
            {
                var pc = Math.Min(this.maxValue, this.baseAmount + (Math.Floor((double)(controller.ActiveCampaignData.CurrentAreaLevel - this.startArea) / this.everyAreas) * this.growthAmount)) / 100.0;
                controller.Formation.SetOverlayTint(this, pc);
            }
        }

        // {"type":"random_monster_waves", "monster_ids":[5,6,7,8], "wave_delay":2, "range":"3,7", "chance":50, "replace_wave":true, "uniform_distribution":false}
        public class RandomMonsterWaveInfo
        {
            /// <summary>
            /// Ids drawn from with equal odds for each monster in a wave; the list must not be
            /// empty when a wave has monsters.
            /// </summary>
            public List<int> MonsterIDs = new List<int>();
            public Dictionary<string, object> Properties = new Dictionary<string, object>();
            /// <summary>
            /// Stored as a fraction, so chance 50 in the rule becomes 0.5.
            /// </summary>
            public double Chance = 0.0;
            // min and max (int) to pick from at uniform distribution
            public Pair<int, int> NumRange;
            /// <summary>
            /// True when replace_wave is absent.
            /// </summary>
            public bool ReplaceWave;
            // if we need to use a unifrom distribution for choose the number of the enemies
            public bool UniformDistribution = true;
            // delay per wave
            public double WaveDelay = 1.8;
            /// <summary>
            /// Gives access to EnemyMultiplier when sizing non-uniform waves.
            /// </summary>
            private GameRules rules;

            /// <summary>
            /// Without details, the fields keep their initial values and NumRange is left unset.
            /// </summary>
            public RandomMonsterWaveInfo(GameRules rules, Dictionary<string, object> details = null)
            {
                this.rules = rules;
                if (details != null)
                {
                    ReadFrom(details);
                }
            }

            private void ReadFrom(Dictionary<string, object> details)
            {
                MonsterIDs = SafeRead.ListInt(details, "monster_ids", shortList:true);
                Chance = SafeRead.Double(details, "chance") / 100.0;
                if (details.ContainsKey("monster_properties"))
                {
                    Properties = SafeRead.DictStrObj(details, "monster_properties");
                }
                var rangeString = SafeRead.GetString(details, "range");

                // range must be two comma-separated integers such as "3,7". Any other number of
                // parts falls back to 1 to 4, while a non-numeric part makes int.Parse throw.
                var range = rangeString.Split(',');
                if (range.Length == 2)
                {
                    NumRange = new Pair<int, int>(int.Parse(range[0]), int.Parse(range[1]));
                }
                else
                {
                    NumRange = new Pair<int, int>(1, 4);
                }

                ReplaceWave = details.ContainsKey("replace_wave") ? SafeRead.Bool(details, "replace_wave") : true;
                UniformDistribution = details.ContainsKey("uniform_distribution") ? SafeRead.Bool(details, "uniform_distribution") : true;
                if (details.ContainsKey("wave_delay"))
                {
                    WaveDelay = SafeRead.Double(details, "wave_delay");
                }
            }

            public List<MonsterDef> GetMonstersForWave(AreaLevel level)
            {
                var monstersForWave = new List<MonsterDef>();
                var monsterCount = 0;

                if (UniformDistribution)
                {
                    // Uniform pick over the inclusive range. With a roll in [0,1), "3,7" yields 3,
                    // 4, 5, 6 or 7, and the count is not scaled by EnemyMultiplier.
                    monsterCount = NumRange.First + ((int)Math.Floor(Utils.RandomDouble() * (NumRange.Second - NumRange.First + 1)));
                }
                else
                {
                    // The count is 1 plus the absolute value of a standard normal draw, both
                    // scaled by EnemyMultiplier, then rounded and clamped to the range scaled the
                    // same way. With multiplier 2, a draw of 0.7 and range 3,7, 2 + 1.4 = 3.4
                    // rounds to 3 and is raised to the minimum of 6; the maximum is 14.
                    double mean = 1.0;
                    double dev = Math.Abs(Utils.BoxMullerRandomNormal(0, 1));

                    var mult = rules.EnemyMultiplier;
                    mean *= mult;
                    dev *= mult;

                    int min = (int)Math.Round(NumRange.First * mult);
                    int max = (int)Math.Round(NumRange.Second * mult);

                    monsterCount = (int)Math.Round(mean + dev);
                    monsterCount = Math.Max(min, monsterCount);
                    // The maximum is applied last, so if the scaled minimum exceeds the scaled
                    // maximum, the result is the maximum.
                    monsterCount = Math.Min(max, monsterCount);
                }

                for (int i = 0; i < monsterCount; ++i)
                {
                    // Each monster is picked independently, so a wave may repeat ids.
                    var monsterId = MonsterIDs[((int)(Math.Floor(Utils.RandomDouble() * MonsterIDs.Count)))];
                    monstersForWave.Add(level.CreateMonsterDef(monsterId, Properties));
                }

                return monstersForWave;
            }
        }

        /// <summary>
        /// One kill-effect rule: whether a hero is needed, whether one effect is picked at random,
        /// the effects, and an optional id filter.
        /// </summary>
        public struct EffectsWhenMonsterKilledInfo
        {
            public bool NeedsHero;
            public bool Random;
            public List<EffectDef> Effects;
            public List<int> MonsterIds;
        }

        // {"type":"global_effects", "effects":[{},"F69"]}
        public List<EffectDef> GlobalEffects = new List<EffectDef>();

        /// <summary>
        /// Each effect_strength_by_area rule adds an entry here and also to activeGameChanges.
        /// </summary>
        private List<EffectStrengthByArea> EffectStrengthByAreaChanges = new List<EffectStrengthByArea>();

        /// <summary>
        /// Set by idle_gold_rate from its multiplier key.
        /// </summary>
        public double IdleGoldRateModifier = 1.0;

        /// <summary>
        /// Helpers taking part in InitActive, AreaChanged and Clear. A HashSet has no fixed
        /// iteration order, so no helper may rely on being handled before another.
        /// </summary>
        private HashSet<IActiveGameChange> activeGameChanges = new HashSet<IActiveGameChange>();

        public enum AllowedHeroesFlag
        {
            Allow, Block
        }

        // {"type":"even_number_of_tags", "tag1":"tag1", "tag2":"tag2"}
        public RefPair<string, string> MustMatchTags = null;

        /// <summary>
        /// Null until a weather_by_tags rule is read; each such rule replaces the whole map.
        /// </summary>
        public Dictionary<string, AreaDef.WeatherType> WeatherByTags = null;

        /// <summary>
        /// Read with DoubleRangeRef from the mult key; null means no
        /// random_attack_damage_multiplier rule was read.
        /// </summary>
        public RefPair<double, double> RandomAttackDamageMult = null;

        /// <summary>
        /// Set by spawn_monster_timer, which also registers it in activeGameChanges.
        /// </summary>
        public SpawnMonsterTimer SpawnMonsterTimer;

        // {"type":"active_monster_limit", "limit":30}
        public int ActiveMonsterLimit = 100;

        // {"type":"slot_offset", "offsets":[{"slot_id":4, "x":1.0, "y":1.0}, ...]}
        // {"type":"slot_offset", "slot_ids":[4,1,7], "x_offsets":[1.0,2.0,3.0], "y_offsets":[1.0,2.0,3.0]}
        // {"type":"slot_offset_by_area", "offsets":[{"min_area":3, "slot_id":4, "x":1.0, "y":1.0}, {"min_area":1000, "slot_id":4, "x":-1.0, "y":-1.0}, ...], "loop_at":..., "loop_starts_at":...}
        // {"type":"slot_offset_by_area", "offsets":[{"min_area":3, "slot_ids":[4,1,3], "x_offsets":[1.0,1.0,1.0], "y_offsets":[1.0,1.0,1.0]}, {"min_area":900, "slot_ids":[4,1,3], "x_offsets":[-1.0,-1.0,-1.0], "y_offsets":[-1.0,-1.0,-1.0]}], "loop_at":440, "loop_starts_at":400}
        public SlotOffsetSet SlotOffsets = new SlotOffsetSet();

        // {"type":"slot_escort", "slot_id":1, "graphic":311, "hp":100000000000, "effect":"F1234", "name":"Test Trench"}
        // {"type":"slot_escort_by_area", "escorts":[{"min_area":1, "slot_id":1, "graphic":311, "hp":20, "effect":"F1234", "name":"Test Trench"}, ...], "loop_at":888}
        // {"type":"slot_escort", "slot_ids":[5,7,11], "graphics":[1,10,20], "hps":[1,2,3], "effect":"F2332"}
        ChangeByArea<EscortInfo> escorts = new ChangeByArea<EscortInfo>();

        /// <summary>
        /// Null unless a blocked_heroes_by_area rule was read.
        /// </summary>
        private AreaHeroesBlocked heroesBlockedByArea;
        public AreaHeroesBlocked HeroesBlockedByArea { get { return heroesBlockedByArea; } }

        // {"type":"formation", "name":"Square 333", "formation":[{"x":0, "y":0, "col":0, "adj":[1,2]},{"x":0, "y":60, "col":0, "adj":[1,2]},{"x":60, "y":30, "col":1, "adj":[0,3]},{"x":30, "y":60, "col":1, "adj":[0,3]},{}]}
        private FormationDef formation = null;

        /// <summary>
        /// Parsed in the constructor into a ten-slot formation.
        /// </summary>
        private readonly static string defaultFormationJSON = "{\"type\":\"formation\", \"name\":\"Default Formation\", \"formation\":[{\"x\":60, \"y\":30, \"col\":0, \"adj\":[1,2]},{\"x\":40, \"y\":20, \"col\":1, \"adj\":[0,2,3,4]},{\"x\":40, \"y\":40, \"col\":1, \"adj\":[0,1,4,5]},{\"x\":20, \"y\":10, \"col\":2, \"adj\":[1,4,6,7]},{\"x\":20, \"y\":30, \"col\":2, \"adj\":[1,2,3,5,7,8]},{\"x\":20, \"y\":50, \"col\":2, \"adj\":[2,4,8,9]},{\"x\":0, \"y\":0, \"col\":3, \"adj\":[3,7]},{\"x\":0, \"y\":20, \"col\":3, \"adj\":[3,4,6,8]},{\"x\":0, \"y\":40, \"col\":3, \"adj\":[4,5,7,9]},{\"x\":0, \"y\":60, \"col\":3, \"adj\":[5,8]}]}";

        public FormationDef Formation { get { return formation; } }

        // {"type":"unknown_formation_changes"}
        private bool unknownFormationChanges = false;

        // {"type":"hero_death_wipes", "slot_ids":[1,2,3,4,5,6,7,8,9,10,11,12,13,14,15], "kill_graphic":"EffectExplosion"}
        // {"type":"hero_death_wipes", "slot_id":16, "kill_graphic":"EffectExplosion"}
        // {"type":"hero_death_wipes_by_area", "wipes":[{"min_area":282, "slot_ids":[1,2,3,4,5,6,7,8,9,10,11,12,13,14,15]},
        //                                              {"min_area":282, "slot_id":16, "kill_graphic":"Animation.EffectExplosion"},
        //                                              {"min_area":500, "slot_id":16},
        //                                              {"min_area":500, "slot_ids":[5,7,8]}]}
        // {"type":"hero_death_wipes", "slot_ids":[1,2,3,4,5,6,7,8,9,10], "kill_graphic":"EffectExplosion"}
        ChangeByArea<HeroDeathWipeData> heroDeathWipes = new ChangeByArea<HeroDeathWipeData>();

        // {"type":"boss_drops_buff", "buff_id": "19", "every": 5}// buff ID, how often?
        private BossDropBuffData bossDropsBuff;

        // {"type":"monster_drops_buff", "monster_id": "1", "buff_id": "34" } // monsterID, buff ID
        // {"type":"monster_drops_buff", "monster_id": "1", "buff_id": "34", "if_killed_within_time":3.7 } // monsterID, buff ID
        private MonsterDropBuffData monsterDropsBuff;

        // {"type":"replace_all_bosses", "monster_id":20}
        int? replaceAllBosses = null;
        public int? ReplaceAllBossesWithMonsterID { get { return replaceAllBosses; } }

        // {"type":"crusader_dps_adjustment", "mult":1.2}
        private double crusaderDPSAdjustment = 1;
        public double CrusaderDPSMultiplier { get { return crusaderDPSAdjustment; } }

        // {"type":"no_idol_bonuses"}
        private bool noIdolBonuses = false;
        public bool NoIdolBonuses { get { return noIdolBonuses; } }

        // {"type":"no_talent_bonuses"}
        private bool noTalentBonuses = false;
        public bool NoTalentBonuses { get { return noTalentBonuses; } }

        // {"type":"initial_formation", initial:[5,12]}
        private List<int> initial_formation = new List<int>(new int[] { -1, -1, -1, -1, -1, -1, -1, -1, 1, -1, -1, -1 });
        public List<int> InitialFormation { get { return initial_formation; } }

        /// <summary>
        /// Also read by FillMonsterHealthTable; difficulty_adjustment rules update it in place.
        /// </summary>
        private DifficultyAdjustmentData difficultyAdjustment = new DifficultyAdjustmentData();
        public DifficultyAdjustmentData DifficultyAdjustment { get { return difficultyAdjustment; } }
                
        /// <summary>
        /// Updated key by key by monster_level_offsets rules.
        /// </summary>
        public MonsterLevelOffsetsData MonsterLevelOffsets = new MonsterLevelOffsetsData();

        /// <summary>
        /// Updated in place by monster_base_stats rules, so a later rule can change single keys set
        /// by an earlier one.
        /// </summary>
        MonsterBaseStatsData monsterbaseStats = new MonsterBaseStatsData();

        public MonsterBaseStatsData MonsterBaseStats { get { return monsterbaseStats; } }

        /// <summary>
        /// Set by gold_adjustment, either directly from mult or as 1 / divisor.
        /// </summary>
        double monsterGoldMultiplier = 1.0;
        public double MonsterGoldMultiplier { get { return monsterGoldMultiplier; } }

        private List<int> enabledUpgrades = new List<int>();
        public List<int> EnabledUpgrades { get { return enabledUpgrades; } }

        private List<int> disabledUpgrades = new List<int>();
        public List<int> DisabledUpgrades { get { return disabledUpgrades; } }

        private double monsterHealthAdjustment = 1.0;
        public double MonsterHealthMultiplier { get { return monsterHealthAdjustment; } }


        private double crusaderCostAdjustment = 1.0;
        public double CrusaderCostMultiplier { get { return crusaderCostAdjustment; } }
        private double crusaderCostPower = 1.0;
        public double CrusaderCostPower { get { return crusaderCostPower; } }
        // {"type":"no_abandon"}
        private bool noAbandon = false;
        public bool NoAbandon { get { return noAbandon; } }

        // {"type":"disallow_ultimates"}
        private bool allowUltimates = true;
        public bool AllowUltimates { get { return allowUltimates; } }

        // {"type":"locked_slots", "slots":[0,1,2]}
        HashSet<int> lockedSlots;
        /// <summary>
        /// Null, not empty, until a locked_slots rule is read.
        /// </summary>
        public IEnumerable<int> LockedSlots { get { return lockedSlots; } }

        // {"type":"force_use_heroes", "hero_ids":[0,1,2]}
        HashSet<int> forceUseHeroes;
        /// <summary>
        /// Null, not empty, until a force_use_heroes rule is read.
        /// </summary>
        public IEnumerable<int> ForceUseHeroes { get { return forceUseHeroes; } }

        /// <summary>
        /// Callers drive this with SetNewAreaAndCheckForChange and read CurrentChange.
        /// </summary>
        public ChangeByArea<EscortInfo> Escorts { get { return escorts; } }

        public bool UnknownFormationChanges { get { return unknownFormationChanges; } }

        public ChangeByArea<HeroDeathWipeData> HeroDeathWipes { get { return heroDeathWipes; } }

        public BossDropBuffData BossDropsBuff { get { return bossDropsBuff; } }

        public ClickDamageData ClickDamage { get { return clickDamageData; } }

        public MonsterDropBuffData MonsterDropsBuff { get { return monsterDropsBuff; } }

        public SlotEffects SlotEffectsByArea;

        public SlotDOT SlotDOT;
        public SlotFormationAbilities AddedSlotFormationAbilities;
        /// <summary>
        /// Keyed by monster id, one entry per monster_has_effects rule.
        /// </summary>
        public Dictionary<int, MonsterEffectsInfo> MonsterEffects = new Dictionary<int, MonsterEffectsInfo>();
        /// <summary>
        /// Set by monster_damage_adjustment from its mult key.
        /// </summary>
        public double MonsterDamageModifier = 1.0;
        public List<int> OverrideMonsterIDs;
        public List<int> OverrideBossIDs;
        public List<int> OverrideTreasureMonsterIDs;
        /// <summary>
        /// ReadGameChanges only ever sets it to false, through no_offline_gold.
        /// </summary>
        public bool AllowOfflineGold = true;
        public HeroEffectsByArea AddedHeroEffects;
        /// <summary>
        /// GetRulesArea checks these in insertion order, and the first one that applies wins.
        /// </summary>
        public List<ChangeAreaQuest> ChangeAreaQuests = new List<ChangeAreaQuest>();
        public RandomCrusaderDamage RandomCrusaderDamage;
        public Dictionary<string, object> AddedMonsterProperties;
        public Dictionary<string, object> AddedBossMonsterProperties;
        public bool AddMonsterPropertiesToBoss;
        public Dictionary<string, Dictionary<string, object>> AddedMonsterPropertiesByTag;
        public bool AddMonsterPropertiesByTagToBoss;
        public bool AddMonsterPropertiesByTagOnBossLevels;
        public GoldBonusAdjustment GoldBonusAdjustmentChange;
        public DarkenByArea DarkenByAreaChange;
        public TimedEffects TimedEffects;
        public RandomEffectTween RandomEffectTween;
        public double? XPDecreasesDPSAtRate;
        public int? FixedXPMinutes;
        public RandomMonsterWaveInfo RandomMonsterWaves;
        public MovingEffects MovingEffects;
        public float? RegularMonsterSpawnTime;
        public ChampionDeathStacksEffect DeathStacksEffect;
        public StackingActiveEffect StackingEffect;
        public MonsterKillsDamageHeroes MonsterKillsDamageHeroes;
        public List<EffectsWhenMonsterKilledInfo> EffectsWhenMonsterKilled;
        public MonsterPowerUp MonsterPowerUp;

        private ClickDamageData clickDamageData;

        /// <summary>
        /// Sets the default formation first and then applies every rule defined in the data set, so
        /// rules passed to ReadGameChanges later override these defaults.
        /// </summary>
        public GameRules()
        {
            {
                Dictionary<string, object> data = null;
                try
                {
                    // A parse or construction failure is caught and logged, leaving formation
                    // null; a later formation rule can still set it.
                    data = Json.Deserialize(defaultFormationJSON) as Dictionary<string, object>;
                    this.formation = new FormationDef(data);
                    this.formation.Name = CrusadersGameDataSet.Instance.GetTextDefineByKey("default_formation_name");
                }
                catch
                {
                    Debug.Log("error default formation json! WTF?");
                }
            }

            {
                var allRules = CrusadersGameDataSet.Instance.GameRuleDefinesByRuleName;
                var rules = new List<Dictionary<string, object>>();
                foreach (var kvp in allRules)
                {
                    // Writes each rule's name as its type into the dictionary held by the data
                    // set's define, so that ReadGameChanges can dispatch on it.
                    kvp.Value.Rule["type"] = kvp.Key;
                    rules.Add(kvp.Value.Rule);
                }
                this.ReadGameChanges(rules, "Defaults");
            }
        }

        /// <summary>
        /// Undoes the live effects of every registered helper and empties the set. The rule fields
        /// keep their values, so InitActive run after this finds nothing to initialise.
        /// </summary>
        public void Clear()
        {
            foreach (var val in activeGameChanges)
            {
                val.RemoveEffects();
            }
            activeGameChanges.Clear();
        }

        /// <summary>
        /// Returns the replacement from the first ChangeAreaQuest that applies, or def unchanged
        /// when none does.
        /// </summary>
        public CrusadersGame.Defs.AreaDef GetRulesArea(int level, int area, CrusadersGame.Defs.AreaDef def)
        {
            foreach (var change in ChangeAreaQuests)
            {
                if (change.AppliesToArea(level, area, def))
                {
                    return change.GetAreaDefReplacement(area, def);
                }
            }
            return def;
        }

        /// <summary>
        /// Runs InitializeEffects on every registered helper. Helpers added by a later
        /// ReadGameChanges call need another call.
        /// </summary>
        public void InitActive(CrusadersGameController controller)
        {
            foreach (var change in activeGameChanges)
            {
                change.InitializeEffects(controller);
            }
        }

        /// <summary>
        /// Passes the new area to every registered helper, in set order.
        /// </summary>
        public void AreaChanged(int areaLevel, CrusadersGameController controller)
        {
            foreach (var change in activeGameChanges)
            {
                change.AreaChanged(areaLevel, controller);
            }
        }
    }
}
