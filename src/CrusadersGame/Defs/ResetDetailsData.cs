/*
 * Holds the outcome of a reset: the adventure it was on, the highest area reached, whether the
 * objective was met, what it unlocked and what it rewarded. ReadData accepts either the reset
 * details dictionary itself or a wrapper holding it under reset_details, and reads each section
 * only when its key is present. CampaignID and Map look the adventure up in the game data set on
 * every access rather than storing the result.
 */
using System.Collections.Generic;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Defs
{
    public class ResetDetailsData
    {
        public bool ObjectiveCompleted;
        public int AdventureID;
        public int HighestAreaUnlocked;

        public List<int> CampaignsUnlocked = new List<int>();
        public List<int> LocationsUnlocked = new List<int>();
        public List<int> AdventuresUnlocked = new List<int>();
        public List<string> PathsUnlocked = new List<string>();

        public List<string> VisiblePathIDs = new List<string>();
        public List<int> VisibleLocationIDs = new List<int>();
        public List<int> AvailableAdventureIDs = new List<int>();

        public List<AdventureRewardData> Rewards = new List<AdventureRewardData>();

        public ResetCurrencyDef ResetCurrency;
        public double ResetCurrencyAmount;

        public ResetDetailsData(Dictionary<string, object> data = null)
        {
            if (data != null)
            {
                ReadData(data);
            }
        }

        public int CampaignID
        {
            get
            {
                // Looked up on every access; an unknown adventure gives 0.
                var adventure = CrusadersGameDataSet.Instance.GetAdventureDefByID(AdventureID);
                if (adventure != null)
                    return adventure.CampaignID;
                else
                    return 0;
            }
        }

        public MapDef Map
        {
            get
            {
                // Follows the adventure to its location and then to the map, returning null if any
                // step is missing.
                var adventure = CrusadersGameDataSet.Instance.GetAdventureDefByID(AdventureID);
                if (adventure != null)
                {
                    var location = CrusadersGameDataSet.Instance.GetLocationDefByID(adventure.LocationID);
                    if (location != null)
                        if (location.MapDef != null)
                            return location.MapDef;
                }
                return null;
            }
        }

        public void ReadData(Dictionary<string, object> data)
        {
            // Unwraps the inner dictionary so that the wrapped and unwrapped shapes are read by
            // the same code below.
            if (data.ContainsKey("reset_details"))
                data = SafeRead.DictStrObj(data, "reset_details");
            if (data.ContainsKey("adventure_id"))
                AdventureID = SafeRead.Int(data, "adventure_id");
            if (data.ContainsKey("highest_area_unlocked"))
                HighestAreaUnlocked = SafeRead.Int(data, "highest_area_unlocked");

            if (data.ContainsKey("objective_complete"))
                ObjectiveCompleted = SafeRead.Bool(data, "objective_complete");
            // Read after objective_complete, so when both keys are present this one decides the
            // value.
            if (data.ContainsKey("objective_completed"))
                ObjectiveCompleted = SafeRead.Bool(data, "objective_completed");

            if (data.ContainsKey("unlocks"))
            {
                var showData = SafeRead.DictStrObj(data, "unlocks");
                // Each list is replaced entirely from the unlocks section; the empty defaults
                // remain only when unlocks is absent.
                CampaignsUnlocked = SafeRead.ListInt(showData, "campaigns_unlocked", null, true);
                LocationsUnlocked = SafeRead.ListInt(showData, "locations_unlocked", null, true);
                AdventuresUnlocked = SafeRead.ListInt(showData, "adventures_unlocked", null, true);
                PathsUnlocked = SafeRead.ListString(showData, "paths_unlocked", null, true);
            }

            if (data.ContainsKey("rewards"))
            {
                var rewardsData = SafeRead.DictStrObj(data, "rewards");

                // Reward entries come from the nested adventure_rewards dictionary and replace the
                // previous Rewards list, while reset_currency is a plain amount stored alongside
                // it.
                var adventureRewards = SafeRead.DictStrObj(rewardsData, "adventure_rewards");

                if (rewardsData.ContainsKey("reset_currency"))
                    ResetCurrencyAmount = SafeRead.Double(rewardsData, "reset_currency");
                
                Rewards = AdventureRewardData.ParseRewardsData(adventureRewards);
            }
        }
    }
}
