/*
 * Describes one upgrade tier of a reset currency and the requirements for unlocking it. ReadData
 * loads the IDs and raw requirement dictionaries. AllDataLoaded then collects the upgrades whose
 * tier and currency match, so the data set's upgrade list must already be loaded. The requirement
 * check and the requirement text compare the user's purchased upgrade count per currency against
 * each reset_upgrades_purchased requirement; other requirement types are ignored.
 */
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.User;
using UnityGameEngine.Data;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Defs
{
    public class ResetTierDef : DataDef
    {
        public int ResetCurrencyId;
        public int TierID;
        public List<ResetUpgradeDef> UpgradeDefs = new List<ResetUpgradeDef>();
        public List<Dictionary<string, object>> Requirements;

        public ResetTierDef() : base(null)
        {
        }

        public override void ReadData(Dictionary<string, object> data)
        {
            if (data.ContainsKey("id"))
                ID = SafeRead.Int(data, "id");
            if (data.ContainsKey("reset_currency_id"))
                ResetCurrencyId = SafeRead.Int(data, "reset_currency_id");
            if (data.ContainsKey("tier_id"))
                TierID = SafeRead.Int(data, "tier_id");
            // Left null when absent, which both requirement methods treat as having no
            // requirements.
            if(data.ContainsKey("requirements"))
                Requirements = SafeRead.ListDictStrObj(data, "requirements");
        }

        public override void AllDataLoaded()
        {
            // Matches are appended to the existing UpgradeDefs without clearing it first.
            var resetUpgradeDefs = CrusadersGameDataSet.Instance.ResetUpgradeDefines;
            foreach (ResetUpgradeDef def in resetUpgradeDefs)
            {
                if (def.Tier == TierID && def.ResetCurrencyID == ResetCurrencyId)
                    UpgradeDefs.Add(def);
            }
        }

        public ResetTierDef Copy()
        {
            var resetTierDef = new ResetTierDef();
            resetTierDef.ID = ID;
            resetTierDef.ResetCurrencyId = ResetCurrencyId;
            resetTierDef.TierID = TierID;
            // Requirements is shared with the source, while each upgrade gets its own copy.
            resetTierDef.Requirements = Requirements;
            resetTierDef.UpgradeDefs = new List<ResetUpgradeDef>();
            foreach (ResetUpgradeDef upgradeDef in UpgradeDefs)
            {
                resetTierDef.UpgradeDefs.Add(upgradeDef.Copy());
            }

            return resetTierDef;
        }

        /// <summary>
        /// Builds one bracketed note per unmet requirement whose currency exists, with no separator
        /// between notes. For example, amount 10 with 4 purchased yields (Requires 6 more Blessings
        /// from X), where X is the currency name with 's Favor removed. Met requirements and
        /// unknown currencies add nothing, and null Requirements gives an empty string.
        /// </summary>
        public string GetRequirementsString()
        {
            string requirementString = string.Empty;
            if (Requirements == null)
                return requirementString;
            foreach (var requirement in Requirements)
            {
                if (requirement.ContainsKey("type"))
                { 
                    if (SafeRead.GetString(requirement, "type").Equals("reset_upgrades_purchased"))
                    {
                        var currencyId = SafeRead.Int(requirement, "reset_currency_id");
                        var amountRequired = SafeRead.Int(requirement, "amount");
                        var amountPurchased = UserData.Instance.ResetUpgradeHandler.ResetUpgradesPurchased(currencyId);
                        if (CrusadersGameDataSet.Instance.GetResetCurrencyDefByID(currencyId) != null && amountRequired > amountPurchased)
                            requirementString += "(Requires " + (amountRequired - amountPurchased) +
                                              " more Blessings from " +
                                              CrusadersGameDataSet.Instance.GetResetCurrencyDefByID(currencyId).Name
                                                  .Replace("'s Favor", string.Empty) + ")";
                    }
                }
            }
            return requirementString;
        }

        /// <summary>
        /// True when Requirements is null or every reset_upgrades_purchased entry has at least its
        /// amount purchased; the loop stops at the first shortfall.
        /// </summary>
        public bool RequirementsSatisfied()
        {
            bool reqsSatisfied = true;
            if (Requirements == null)
                return reqsSatisfied;
            foreach (var requirement in Requirements)
            {
                if (requirement.ContainsKey("type"))
                {
                    if (SafeRead.GetString(requirement, "type").Equals("reset_upgrades_purchased"))
                    {
                        var currencyId = SafeRead.Int(requirement, "reset_currency_id");
                        var amountRequired = SafeRead.Int(requirement, "amount");
                        var amountPurchased = UserData.Instance.ResetUpgradeHandler.ResetUpgradesPurchased(currencyId);
                        if (amountPurchased < amountRequired)
                        {
                            reqsSatisfied = false;
                            break;
                        }
                    }
                }
            }

            return reqsSatisfied;
        }

        /// <summary>
        /// Sums Progress over this tier's upgrades, so it counts them only after AllDataLoaded has
        /// filled UpgradeDefs.
        /// </summary>
        public int GetAmountUpgradesPurchased()
        {
            int upgradesPurchased = 0;
            foreach (ResetUpgradeDef upgradeDef in UpgradeDefs)
            {
                upgradesPurchased += upgradeDef.Progress;
            }
            return upgradesPurchased;
        }

        /// <summary>
        /// Returns the name of the first campaign tied to this tier's currency, or null when there
        /// are no campaigns or none match.
        /// </summary>
        public string GetCampaignName()
        {
            List<CampaignDef> campaignDefines = CrusadersGameDataSet.Instance.CampaignDefines;
            if (campaignDefines.Count == 0)
                return null;
            List<CampaignDef> campaignDefs =
                campaignDefines.Where(campaign => campaign.ResetCurrencyID == ResetCurrencyId).ToList();
            return campaignDefs.Any() ? campaignDefs.First().Name : null;
        }
    }
}
