/*
 * Describes one condition attached to an objective and evaluates it against live player state in
 * UserData. ReadData maps the condition string to a ConditionType and reads only the extra keys
 * that type needs into private fields that start at -1; a missing key is logged and its field
 * stays -1, and an unrecognised string leaves the type at None. ConditionMet and HasFailed are
 * computed on each read from heroes, campaign progress, stats and the server clock, so their
 * results change as play goes on without the object being updated.
 */
using System;
using System.Collections.Generic;
using CrusadersGame.GameScreen;
using CrusadersGame.User;
using UnityEngine;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Defs
{
    public class ObjectiveCondition
    {
        public enum ConditionType
        {
            None,
            NoWipe,
            ReachArea,
            CompleteArea,
            TimeLimit,
            SeatLevel,
            AllHeroesLevel,
            HeroLevel,
            NoEscortDeaths
        }
        /// <summary>
        /// Stays None unless ReadData recognises the condition string; None is never met and never
        /// fails.
        /// </summary>
        public ConditionType Condition;

        /// <summary>
        /// Each parameter keeps -1 when not read; only time is tested against -1, in TimeRemaining.
        /// </summary>
        private int areaLevel = -1;
        private int time = -1;
        private int heroId = -1;
        private int seatId = -1;
        private int level = -1;

        private static Dictionary<string, int> ama;

        public ObjectiveCondition()
        {
        }

        public ObjectiveCondition(Dictionary<string, object> readFromData)
        {
            if (readFromData != null)
            {
                ReadData(readFromData);
            }
        }

        /// <summary>
        /// Each case sets only the fields it uses, so a HeroLevel condition, for example, keeps
        /// areaLevel and time at -1.
        /// </summary>
        public void ReadData(Dictionary<string, object> details)
        {
            switch (SafeRead.GetString(details, "condition"))
            {
                case "no_wipe":
                    Condition = ConditionType.NoWipe;
                    break;
                case "no_escort_deaths":
                    Condition = ConditionType.NoEscortDeaths;
                    break;
                case "hero_min_level":
                    Condition = ConditionType.HeroLevel;
                    if (details.ContainsKey("hero_id"))
                    {
                        heroId = SafeRead.Int(details, "hero_id");
                    }
                    else
                    {
                        Debug.Log("Missing hero_id from Objective");
                    }
                    if (details.ContainsKey("level"))
                    {
                        level = SafeRead.Int(details, "level");
                    }
                    else
                    {
                        Debug.Log("Missing level from Objective");
                    }
                    break;
                case "seat_min_level":
                    Condition = ConditionType.SeatLevel;
                    if (details.ContainsKey("seat_id"))
                    {
                        seatId = SafeRead.Int(details, "seat_id");
                    }
                    else
                    {
                        Debug.Log("Missing seat_id from Objective");
                    }
                    if (details.ContainsKey("level"))
                    {
                        level = SafeRead.Int(details, "level");
                    }
                    else
                    {
                        Debug.Log("Missing level from Objective");
                    }
                    break;
                case "all_heroes_min_level":
                    Condition = ConditionType.AllHeroesLevel;
                    if (details.ContainsKey("level"))
                    {
                        level = SafeRead.Int(details, "level");
                    }
                    else
                    {
                        Debug.Log("Missing level from Objective");
                    }
                    break;
                case "objective_time_limit":
                    Condition = ConditionType.TimeLimit;
                    if (details.ContainsKey("time"))
                    {
                        time = SafeRead.Int(details, "time");
                    }
                    else
                    {
                        Debug.Log("Missing time from Objective");
                    }
                    break;
                case "reach_area":
                    Condition = ConditionType.ReachArea;
                    if (details.ContainsKey("area"))
                    {
                        areaLevel = SafeRead.Int(details, "area");
                    }
                    else
                    {
                        Debug.Log("Missing area from Objective");
                    }
                    break;
                case "complete_area":
                    Condition = ConditionType.CompleteArea;
                    if (details.ContainsKey("area"))
                    {
                        areaLevel = SafeRead.Int(details, "area");
                    }
                    else
                    {
                        Debug.Log("Missing area from Objective");
                    }
                    break;
            }
        }

        /// <summary>
        /// Returns null when no time limit was read, otherwise the time left since the objective
        /// was chosen, in the same units as time and ServerReferenceTime.
        /// </summary>
        public uint? TimeRemaining
        {
            get
            {
                if (time != -1)
                {
                    uint elapsed = UserData.Instance.ServerReferenceTime - UserData.Instance.StatHandler.LastChooseObjectiveTime;
                    // The subtraction is done in long so an overrun clamps to 0 instead of
                    // wrapping: with time 600 and elapsed 250 the result is 350, with elapsed 700
                    // it is 0.
                    return (uint)Math.Max(0, time - (long)elapsed);
                }
                return null;
            }
        }

        /// <summary>
        /// Each type is checked in turn; a level or time check that does not succeed falls through
        /// to the final false.
        /// </summary>
        public bool ConditionMet
        {
            get
            {
                if (Condition == ConditionType.HeroLevel)
                {
                    Dictionary<int, Hero> heroesByID = UserData.Instance.HeroHandler.HeroesByID;
                    // A hero missing from HeroesByID counts as not met rather than raising an
                    // error.
                    if (heroesByID.ContainsKey(heroId) && heroesByID[heroId].Level >= level)
                    {
                        return true;
                    }
                }
                if (Condition == ConditionType.SeatLevel)
                {
                    List<Hero> heroesBySeatID = UserData.Instance.HeroHandler.GetHeroesBySeatID(seatId);
                    // Met as soon as any one hero assigned to the seat reaches the level.
                    foreach (Hero item in heroesBySeatID)
                    {
                        if (item.Level >= level)
                        {
                            return true;
                        }
                    }
                }
                if (Condition == ConditionType.AllHeroesLevel)
                {
                    Dictionary<int, Hero> heroesByID = UserData.Instance.HeroHandler.HeroesByID;
                    bool allAtLevel = true;
                    foreach (Hero hero in heroesByID.Values)
                    {
                        // Heroes that are not owned or not seated pass automatically; the loop
                        // stops at the first owned, seated hero below the level. With no heroes at
                        // all the result is true.
                        allAtLevel = (!hero.Owned || !hero.InSeat || hero.Level >= level);
                        if (!allAtLevel)
                        {
                            break;
                        }
                    }
                    return allAtLevel;
                }
                // ReachArea needs the highest available area to be at least areaLevel,
                // CompleteArea strictly above it: with areaLevel 50, a highest area of 50 meets
                // only ReachArea, while 51 meets both.
                if (Condition == ConditionType.ReachArea && UserData.Instance.ActiveCampaignData.HighestAvailableAreaLevel >= areaLevel)
                {
                    return true;
                }
                if (Condition == ConditionType.CompleteArea && UserData.Instance.ActiveCampaignData.HighestAvailableAreaLevel > areaLevel)
                {
                    return true;
                }
                if (Condition == ConditionType.TimeLimit)
                {
                    uint? timeRemaining = TimeRemaining;
                    // Met while time remains; at 0 it is not met, and HasFailed reports failure
                    // instead.
                    if (timeRemaining.HasValue && timeRemaining.GetValueOrDefault() != 0)
                    {
                        return true;
                    }
                }
                if (Condition == ConditionType.NoWipe)
                {
                    return UserData.Instance.StatHandler.WipesThisReset == 0;
                }
                if (Condition == ConditionType.NoEscortDeaths)
                {
                    return UserData.Instance.StatHandler.EscortDeathsThisReset == 0;
                }
                return false;
            }
        }

        /// <summary>
        /// Only time limits, wipes and escort deaths can fail; level and area conditions return
        /// false here and simply stay unmet.
        /// </summary>
        public bool HasFailed
        {
            get
            {
                if (Condition == ConditionType.TimeLimit)
                {
                    uint? timeRemaining = TimeRemaining;
                    // Fails once the remaining time is exactly 0; a null value, meaning no limit
                    // was read, never fails.
                    if (timeRemaining.GetValueOrDefault() == 0u && timeRemaining.HasValue)
                    {
                        return true;
                    }
                }
                if (Condition == ConditionType.NoWipe)
                {
                    return UserData.Instance.StatHandler.WipesThisReset > 0;
                }
                if (Condition == ConditionType.NoEscortDeaths)
                {
                    return UserData.Instance.StatHandler.EscortDeathsThisReset > 0;
                }
                return false;
            }
        }
    }
}
