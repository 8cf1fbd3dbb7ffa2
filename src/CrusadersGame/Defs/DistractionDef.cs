/*
 * Builds a distraction definition from a parsed key-value dictionary and makes the random choices
 * that depend on it. ReadData fills the plain fields, turns each entry of the "rewards" list into
 * a Reward, and turns the "properties" dictionary into Properties, whose constructor supplies a
 * default for every missing key. The spawn, speed and reward helpers read only
 * AdditionalProperties and Rewards, so they see loaded values only after ReadData has run.
 * GetReward makes a weighted pick among Rewards by their Odds, and each Reward can then draw a
 * goober count, a double or an int from its own range.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

using UnityGameEngine.Utilities;
using UnityGameEngine.Data;

namespace CrusadersGame.Defs
{
    public class DistractionDef : DataDef
    {

        public string Name;
        /// <summary>
        /// Starts empty; ReadData appends to it and GetReward picks from it.
        /// </summary>
        public List<Reward> Rewards = new List<Reward>();
        public int Graphic_id;
        /// <summary>
        /// ReadData always assigns this, using an empty dictionary when "properties" is absent, so
        /// every field then holds its Properties default.
        /// </summary>
        public Properties AdditionalProperties;
        public DistractionType Type;

        public DistractionDef() : base(null)
        {
        }

        /// <summary>
        /// Integer view of Type used by ReadData. The setter accepts only values defined in
        /// DistractionType (1 or 2); any other value logs an error and leaves Type unchanged.
        /// </summary>
        private int TypeInt
        {
            get { return (int)Type; }
            set
            {
                if (System.Enum.IsDefined(typeof(DistractionType), value))
                     Type = (DistractionType)value;
                else
                    Debug.LogError("Value of Distraction Def Type is not valid");
            }
        }
        
        /// <summary>
        /// Each key is read only when present, so a missing key leaves that field at its current
        /// value, except AdditionalProperties, which is always replaced.
        /// </summary>
        public override void ReadData(Dictionary<string, object> data)
        {
            if (data.ContainsKey("distraction_id"))
                ID = SafeRead.Int(data, "distraction_id");
            if (data.ContainsKey("name"))
                Name = SafeRead.GetString(data, "name");
            if (data.ContainsKey("graphic_id"))
                Graphic_id = SafeRead.Int(data, "graphic_id");
            if (data.ContainsKey("type"))
                TypeInt = SafeRead.Int(data, "type");
            
            // Each reward dictionary becomes a Reward that is appended to Rewards; existing
            // entries are kept.
            if (data.ContainsKey("rewards"))
            {
                var RewardList = SafeRead.ListDictStrObj(data, "rewards");
                RewardList.ForEach(delegate(Dictionary<string, object> dict) {
                    Rewards.Add(new Reward(dict));
                });
            }
            if (data.ContainsKey("properties"))
                AdditionalProperties = new Properties(SafeRead.DictStrObj(data, "properties"));
            else
                AdditionalProperties = new Properties(new Dictionary<string, object>());
        }

        //GetRandom(MinSpawnTime, MaxSpawnTime)
        public int GetNextSpawnTime()
        {
            return Utils.GetRandom(AdditionalProperties.MinSpawnTime, AdditionalProperties.MaxSpawnTime);
        }
        public bool ShouldSpawn()
        {
            // ChanceOfSpawning works as a percentage: with 30, a roll below 30 spawns, and with
            // the default 0 no roll from 0 upward can pass.
            return (Utils.GetRandom(0, 100) < AdditionalProperties.ChanceOfSpawning);
        }
        //GetRandom(MinSpeed, MaxSpeed);
        public int GetSpeed(double rand = -1)
        {
            // A negative rand means no value was supplied, so a fresh random speed is drawn.
            // Otherwise rand is scaled linearly between the bounds and truncated, e.g. 250 + 0.5 *
            // (800 - 250) = 525.
            if (rand < 0)
                return Utils.GetRandom(AdditionalProperties.MinSpeed, AdditionalProperties.MaxSpeed);
            else
                return (int)(AdditionalProperties.MinSpeed + (rand * (AdditionalProperties.MaxSpeed - AdditionalProperties.MinSpeed)));
        }
        public Reward GetReward()
        {
            return GetReward(Rewards);
        }
        public static Reward GetReward(List<Reward> rewards)
        {
            // First pass sums all Odds to get the range of the roll.
            int max = 0;
            for (int i = 0; i < rewards.Count; i++)
                max = max + rewards[i].Odds;

            // With Odds 10 and 30 the total is 40; a choice of 0 to 9 selects the first reward and
            // 10 to 39 the second.
            int choice = Utils.GetRandom(0, max);
            max = 0;
            for (int i = 0; i < rewards.Count; i++)
            {
                // Each reward owns the half-open slice from max up to max plus its Odds, so a
                // reward with Odds 0 has an empty slice and is never chosen.
                if (choice >= max && choice < (max + rewards[i].Odds))
                    return rewards[i];
                max = max + rewards[i].Odds;
            }
            // Reached when no slice holds the choice, for example when the list is empty; the
            // result is a default Reward with zeroed fields and a null Monster_IDs.
            return new Reward();
        }

        public struct Reward
        {
            public enum Type
            {
                Monster,
                Gold,
                Undefined,
            }

            public Type RewardType;
            public int Odds;
            public List<int> Monster_IDs;
            public double Min, Max;

            /// <summary>
            /// A struct constructor must assign every field, which is why each key below has an
            /// else branch with a default.
            /// </summary>
            public Reward(Dictionary<string, object> data)
            {
                if (data.ContainsKey("reward"))
                {
                    string reward = SafeRead.GetString(data, "reward");
                    // Only "spawn_monster" and "gold_multiple" are recognised; any other string
                    // gives Undefined.
                    if(reward.Equals("spawn_monster"))
                        this.RewardType = Type.Monster;
                    else if(reward.Equals("gold_multiple"))
                        this.RewardType = Type.Gold;
                    else
                        this.RewardType = Type.Undefined;
                }
                else
                    this.RewardType = Type.Undefined;


                if (data.ContainsKey("odds"))
                    this.Odds = SafeRead.Int(data, "odds");
                else
                    this.Odds = 0;
                
                if (data.ContainsKey("monster_ids"))
                    Monster_IDs = SafeRead.ListInt(data, "monster_ids", null, true);
                else
                    Monster_IDs = new List<int>();

                
                if (data.ContainsKey("min"))
                    Min = SafeRead.Double(data, "min");
                else
                    Min = 0;

                if (data.ContainsKey("max"))
                    Max = SafeRead.Double(data, "max");
                else
                    Max = 0;

                // Goober counts default to the range 1 to 12.
                if (data.ContainsKey("min_goobers"))
                    MinNumberOfGoobers = SafeRead.Int(data, "min_goobers");
                else
                    MinNumberOfGoobers = 1;

                if (data.ContainsKey("max_goobers"))
                    MaxNumberOfGoobers = SafeRead.Int(data, "max_goobers");
                else
                    MaxNumberOfGoobers = 12;
            }

            public int MinNumberOfGoobers;
            public int MaxNumberOfGoobers;
            public int GetRandomGooberAmount(double rand = -1)
            {
                if (rand < 0)
                    rand = Utils.RandomDouble();
                
                // Rounds rather than truncates, e.g. rand 0.25 with 1 to 12 gives 1 + round(2.75)
                // = 4.
                return MinNumberOfGoobers + Mathf.RoundToInt((float)(rand * (MaxNumberOfGoobers - MinNumberOfGoobers)));
            }
            public double GetRandomDouble(double rand = -1)
            {
                if (rand < 0)
                    rand = Utils.RandomDouble();

                return Min + (rand * (Max - Min));
            }
            public int GetRandomInt(double rand = -1)
            {
                // Without a supplied rand, one past the truncated Max is passed as the upper
                // argument to Utils.GetRandom; with a supplied rand the value is scaled from Min
                // and truncated.
                if (rand < 0)
                    return Utils.GetRandom((int)Min, (int)Max + 1);
                else
                    return (int)(Min + (rand * (Max - Min)));
            }
        }

        public struct Properties
        {
            public enum PathType
            {
                RegularBird,
                FastBird,
                RegularGround,
                FastGround,
            }
            public int MinSpeed, MaxSpeed;
            public int MinSpawnTime, MaxSpawnTime;
            public PathType Path;
            public float StopTime;
            public int ChanceOfSpawning;
            public double ClickableTime, SecondsForDeactiveToActive;
            /// <summary>
            /// Defaults: speed 250 to 800, spawn time 5 to 30, 0% spawn chance, RegularBird path,
            /// and int.MaxValue for both timing values.
            /// </summary>
            public Properties(Dictionary<string, object> data)
            {
                if (data.ContainsKey("min_speed"))
                    MinSpeed = SafeRead.Int(data, "min_speed");
                else
                    MinSpeed = 250;

                if (data.ContainsKey("max_speed"))
                    MaxSpeed = SafeRead.Int(data, "max_speed");
                else
                    MaxSpeed = 800;

                if (data.ContainsKey("deactive_to_active"))
                    SecondsForDeactiveToActive = SafeRead.Double(data, "deactive_to_active");
                else
                    SecondsForDeactiveToActive = int.MaxValue;

                if (data.ContainsKey("clickable_time"))
                    ClickableTime = SafeRead.Double(data, "clickable_time");
                else
                    ClickableTime = int.MaxValue;

                if (data.ContainsKey("chance_of_spawning"))
                    ChanceOfSpawning = SafeRead.Int(data, "chance_of_spawning");
                else
                    ChanceOfSpawning = 0;

                if (data.ContainsKey("max_spawn_time"))
                    MaxSpawnTime = SafeRead.Int(data, "max_spawn_time");
                else
                    MaxSpawnTime = 30;

                if (data.ContainsKey("min_spawn_time"))
                    MinSpawnTime = SafeRead.Int(data, "min_spawn_time");
                else
                    MinSpawnTime = 5;

                if (data.ContainsKey("path"))
                    Path = (PathType)SafeRead.Int(data, "path");
                else
                    Path = PathType.RegularBird;

                // The stored integer is read as hundredths, so 50 becomes 0.5f, which is also the
                // default.
                if (data.ContainsKey("stop_time"))
                    StopTime = SafeRead.Int(data, "stop_time") / 100.0f;
                else
                    StopTime = 0.5f;
            }
        }

        /// <summary>
        /// Numbering starts at 1, so the zero value of Type is not a defined member.
        /// </summary>
        public enum DistractionType
        {
            Flying = 1,
            Background = 2,
        }
    }
}
