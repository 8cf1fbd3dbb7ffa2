/*
 * Describes one reward an adventure can grant, as a chest, a crusader or red rubies, with an
 * amount, a graphic and a display description. The public constructor reads a reward entry and
 * then fills the graphic and description from the chest or hero definitions in the data set.
 * ParseRewardsData instead builds rewards from a flat map keyed by reward kind, and the rewards it
 * builds keep the default graphic and description.
 */
using System.Collections.Generic;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Defs
{
    public class AdventureRewardData
    {
        public enum RewardType
        {
            Chest,
            Crusader,
            RedRubies,
            Unknown,
        }

        public RewardType Type;
        public int Amount;
        public int GraphicID;
        public int? PreviewGraphicID; 
        public string Description;
        public int CrusaderID;
        public List<int> ChestIDs;
        public List<int> ChestOdds;

        /// <summary>
        /// Defaults: CrusaderID -1 stands for no crusader, and both chest lists start empty so
        /// later code can add to them or count them.
        /// </summary>
        private AdventureRewardData()
        {
            Type = RewardType.Unknown;
            Amount = 0;
            GraphicID = 0;
            PreviewGraphicID = null;
            Description = string.Empty;
            CrusaderID = -1;
            ChestIDs = new List<int>();
            ChestOdds = new List<int>();
        }

        public AdventureRewardData(Dictionary<string, object> data)
            : this()
        {
            // "chest" and "claim_crusader" default the amount to 1; an "amount" key read after
            // this overrides it.
            if (data.ContainsKey("reward"))
            {
                switch (data.GetString("reward"))
                {
                    case "chest":
                        Amount = 1;
                        Type = RewardType.Chest;
                        break;
                    case "claim_crusader":
                        Amount = 1;
                        Type = RewardType.Crusader;
                        break;
                    case "red_rubies":
                        Type = RewardType.RedRubies;
                        break;
                }
            }
            if (data.ContainsKey("amount"))
            {
                Amount = data.Int("amount");
            }
            if (data.ContainsKey("graphic_id"))
            {
                GraphicID = data.Int("graphic_id");
            }
            if (data.ContainsKey("preview_graphic_id"))
            {
                PreviewGraphicID = data.Int("preview_graphic_id");
            }
            if (data.ContainsKey("crusader_id"))
            {
                CrusaderID = data.Int("crusader_id");
            }
            if (data.ContainsKey("chest_type_id"))
            {
                // A single "chest_type_id" is added to the list, but a "chest_type_ids" key read
                // later replaces the list entirely.
                ChestIDs.Add(data.Int("chest_type_id"));
            }
            if (data.ContainsKey("chest_odds"))
            {
                ChestOdds = data.ListInt("chest_odds");
            }
            if (data.ContainsKey("chest_type_ids"))
            {
                ChestIDs =  data.ListInt("chest_type_ids");
            }
            // A "red_rubies" key forces the rubies type and uses its value as the amount, whatever
            // "reward" said.
            if (data.ContainsKey("red_rubies"))
            {
                Type = RewardType.RedRubies;
                Amount = data.Int("red_rubies");
            }

            // The graphic and description are filled from the resolved type. One chest ID uses
            // that chest's own graphic and name. Several IDs use the preview graphic, or -1
            // without one, and the last word of the first chest's short name: "Small Gold" gives
            // "Random Gold Chest". A crusader ID of 0 or less skips the hero lookup.
            switch (Type)
            {
                case RewardType.Chest:
                    if (ChestIDs.Count == 0)
                    {
                        break;
                    }
                    if (ChestIDs.Count == 1)
                    {
                        ChestTypeDef chest = CrusadersGameDataSet.Instance.GetChestTypeDefByID(ChestIDs[0]);
                        GraphicID = chest.GraphicID;
                        Description = chest.Name;
                    }
                    else
                    {
                        GraphicID = PreviewGraphicID ?? -1;
                        ChestTypeDef chest = CrusadersGameDataSet.Instance.GetChestTypeDefByID(ChestIDs[0]);
                        string[] name = chest.ShortName.Split(' ');
                        Description = "Random " + name[name.Length -1] + " Chest";
                    }
                    break;
                case RewardType.Crusader:
                    if (CrusaderID <= 0)
                    {
                        break;
                    }
                    HeroDef hero = CrusadersGameDataSet.Instance.GetHeroDefByID(CrusaderID);
                    GraphicID = hero.Graphic;
                    Description = hero.Name;
                    break;
                case RewardType.RedRubies:
                    GraphicID = 557;
                    Description = "Gems";
                    break;
            }
        }

        /// <summary>
        /// Only "red_rubies", "crusader_id" and "chests" are handled, and other keys are ignored.
        /// "chests" maps chest IDs written as strings to amounts, giving one reward per entry. A
        /// non-numeric chest key makes int.Parse throw FormatException.
        /// </summary>
        public static List<AdventureRewardData> ParseRewardsData(Dictionary<string, object> data)
        {
            List<AdventureRewardData> rewards = new List<AdventureRewardData>();
            foreach (string key in data.Keys)
            {
                switch (key)
                {
                    case "red_rubies":
                        var reward = new AdventureRewardData();
                        reward.Type = RewardType.RedRubies;
                        reward.Amount = data.Int(key);
                        rewards.Add(reward);
                        break;
                    case "crusader_id":
                        var crReward = new AdventureRewardData();
                        crReward.Type = RewardType.Crusader;
                        crReward.Amount = 1;
                        crReward.CrusaderID = data.Int(key);
                        rewards.Add(crReward);
                        break;
                    case "chests":
                        Dictionary<string, object> chestData = data.DictStrObj("chests");
                        foreach (string chestIDString in chestData.Keys)
                        {
                            int chestAmount = chestData.Int(chestIDString);
                            int chestID = int.Parse(chestIDString);
                            var chestReward = new AdventureRewardData();
                            chestReward.Type = RewardType.Chest;
                            chestReward.Amount = chestAmount;
                            chestReward.ChestIDs.Add(chestID);
                            rewards.Add(chestReward);
                        }
                        break;
                }
            }
            return rewards;
        }
    }
}
