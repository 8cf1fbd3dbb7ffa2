/*
 * Builds analytics payloads and sends them to the server through ServerRequests, covering
 * prestige, tutorial steps, economy changes, ads and boss fights. Economy events pass through one
 * method that formats a readable resource summary and maps chests, rubies, idols and event chests
 * to numbered currency fields. Boss fights are tracked as plays: starting a fight creates a play
 * ID, clears the skill log and counts attempts at the same area, and the first end reported
 * afterwards closes the play as a win, loss or retreat. The endSent flag and playGuid together
 * make sure each start produces at most one end event. GetCommonProps gathers balances and
 * progress figures describing the user's overall state.
 */
namespace CrusadersGame.User
{
    using System.Collections.Generic;
    using Defs;
    using GameScreen;
    using UnityEngine;
    using UnityGameEngine.Utilities;

    public class UserAnalyticsHandler : UserDataHandler
    {
        /// <summary>
        /// Shared by ad start and ad end payloads; each build clears it, so a returned payload
        /// changes when the next ad payload is built.
        /// </summary>
        private Dictionary<string, object> adDetails = new Dictionary<string, object>();
        /// <summary>
        /// Starts true so no end event can be sent before a fight has started.
        /// </summary>
        private bool endSent = true;

        /// <summary>
        /// Identifier of the current boss-fight play; set empty when the play's end event is built.
        /// </summary>
        private string playGuid;
        /// <summary>
        /// Area level of the last boss fight started, used to detect retreats and repeated
        /// attempts.
        /// </summary>
        private int lastBossArea;
        /// <summary>
        /// Number of consecutive fight starts at the same area; goes back to 1 when a fight starts
        /// at a different area.
        /// </summary>
        private int location_attempts;
        /// <summary>
        /// Abilities used during the current play, as appended by SkillUsed.
        /// </summary>
        private string skills = string.Empty;

        /// <summary>
        /// Reused payload objects; each fight start or end clears and refills its dictionary.
        /// </summary>
        private Dictionary<string, object> playStartsEventData = new Dictionary<string, object>();
        private Dictionary<string, object> playEndsEventData = new Dictionary<string, object>();

        public UserAnalyticsHandler(UserData parentUser)
            : base(parentUser)
        {
        }

        public override void InitActive(CrusadersGameController controller)
        {
            base.InitActive(controller);
        }

        public override void ResetActive(CrusadersGameController controller)
        {
            base.ResetActive(controller);
        }

        public void SendInAppMessageReadyAction()
        {
        }

        public void SendPrestigeEvent(Dictionary<string, object> prestigeData)
        {
            ServerRequests.Instance.ReportAnalytics("play_prestige", this.GetKongPrestigeEventData(prestigeData));
        }

        public void SendTutorialStepEndEvent(Dictionary<string, object> tutorialData)
        {
            ServerRequests.Instance.ReportAnalytics("tutorial_step_ends", tutorialData);
        }

        public void SendStartBossFightEvent()
        {
            ServerRequests.Instance.ReportAnalytics("play_starts", this.GetStartBossBattleEventData());
        }

        public void SendEndBossFightEvent(string end_type)
        {
            // A second end for the same play is dropped, because building the payload sets endSent
            // back to true.
            if (this.endSent == false)
            {
                ServerRequests.Instance.ReportAnalytics("play_ends", this.GetEndBossBattleEventData(end_type));
            }
        }

        public void SendEconomyTransactionsEvent(
            string type,
            string context,
            int regularJeweledChestsChange = 0,
            int rubiesChange = 0,
            double idolsChange = 0,
            int eventJeweledChestsChange = 0)
        {
            // Construct the resources summary
            string resourcesSummary = this.GetResourcesSummary(
                regularJeweledChestsChange,
                rubiesChange,
                idolsChange,
                eventJeweledChestsChange);
            // The summary text and the separate numeric fields describe the same changes.
            ServerRequests.Instance.ReportAnalytics(
                "economy_transactions",
                this.GetKongEconomyTransactionsEventData(
                    type,
                    resourcesSummary,
                    context,
                    regularJeweledChestsChange,
                    rubiesChange,
                    idolsChange,
                    eventJeweledChestsChange));
        }

        /// <summary>
        /// Each nonzero change adds a signed, pluralised part, joined by commas with no spaces.
        /// Example: chests 2 and rubies -1 give "+2 Normal Jeweled Chests,-1 Ruby"; all zeros give
        /// an empty string.
        /// </summary>
        private string GetResourcesSummary(
            int regularJeweledChestsChange,
            int rubiesChange,
            double idolsChange,
            int eventJeweledChestsChange)
        {
            string resourcesChangeSummary = string.Empty;
            string comma = string.Empty;
            if (regularJeweledChestsChange != 0)
            {
                resourcesChangeSummary += comma;
                resourcesChangeSummary += regularJeweledChestsChange > 0 ? "+" : string.Empty;
                // Negative values already carry their minus sign, so only positive ones get an
                // explicit "+".
                resourcesChangeSummary += regularJeweledChestsChange + " Normal Jeweled Chest" + (System.Math.Abs(regularJeweledChestsChange) == 1 ? string.Empty : "s");
                comma = ",";
            }

            if (rubiesChange != 0)
            {
                resourcesChangeSummary += comma;
                resourcesChangeSummary += rubiesChange > 0 ? "+" : string.Empty;
                resourcesChangeSummary += rubiesChange + " Rub" + (System.Math.Abs(rubiesChange) == 1 ? "y" : "ies");
                comma = ",";
            }

            if (idolsChange != 0)
            {
                resourcesChangeSummary += comma;
                resourcesChangeSummary += idolsChange > 0 ? "+" : string.Empty;
                // Idols are a double, so pluralisation tests the absolute value against exactly 1.
                resourcesChangeSummary += idolsChange + " Idol" + (System.Math.Abs(idolsChange) == 1 ? string.Empty : "s");
                comma = ",";
            }

            if (eventJeweledChestsChange != 0)
            {
                resourcesChangeSummary += comma;
                resourcesChangeSummary += eventJeweledChestsChange > 0 ? "+" : string.Empty;
                resourcesChangeSummary += eventJeweledChestsChange + " Event Jeweled Chest" + (System.Math.Abs(eventJeweledChestsChange) == 1 ? string.Empty : "s");
                comma = ",";
            }

            return resourcesChangeSummary;
        }

        public void SendJeweledChestFound(int chests, string context)
        {
            this.SendEconomyTransactionsEvent("Normal Jeweled Chest Found", context, chests, 0, 0, 0);
        }

        /// <summary>
        /// A premium purchase reports no ruby change, whatever rubyChange is passed.
        /// </summary>
        public void SendNormalJeweledChestBought(int rubyChange, int chestChange, string context, bool premium = false)
        {
            this.SendEconomyTransactionsEvent(
                "Normal Jeweled Chest " + (premium ? "IAP" : "Purchase With Rubies"),
                context,
                chestChange,
                premium ? 0 : rubyChange,
                0,
                0);
        }

        public void SendPackageDealBought(string packName, int chestChange, string context)
        {
            this.SendEconomyTransactionsEvent(packName + " IAP", context, chestChange, 0, 0, 0);
        }

        public void SendJeweledChestOpened(int chestChange, string context)
        {
            this.SendEconomyTransactionsEvent("Open Normal Jeweled Chest", context, chestChange, 0, 0, 0);
        }

        public void SendEventJeweledChestOpened(int chestChange, string context)
        {
            this.SendEconomyTransactionsEvent("Open Event Jeweled Chest", context, 0, 0, 0, chestChange);
        }

        public void SendDailyQuestCompleted(int rubies, string context)
        {
            this.SendEconomyTransactionsEvent("Daily Quest Complete", context, 0, rubies, 0, 0);
        }

        public void SendPrestigeSummary(int rubies, double idols, int eventChests, string context)
        {
            this.SendEconomyTransactionsEvent("Prestige Reward", context, 0, rubies, idols, eventChests);
        }

        public void SendTalentPurchased(string name, int idolsDiff, string context)
        {
            this.SendEconomyTransactionsEvent("Talent Purchase - " + name, context, 0, 0, idolsDiff, 0);
        }

        public void SendTalentRespec(int idolsDiff, string context)
        {
            this.SendEconomyTransactionsEvent("Talent Respec", context, 0, 0, idolsDiff);
        }

        public void SendAdStartEvent(string context)
        {
            Dictionary<string, object> jsonData = this.GetAdStartedEventData("rewarded video", context, true);
            ServerRequests.Instance.ReportAnalytics("ad_start", jsonData);
        }

        public void SendAdEndEvent(string context)
        {
            // The context is passed as both the reward and the context of the offer.
            Dictionary<string, object> jsonData = this.GetAdEndedEventData(context, "rewarded video", context);
            ServerRequests.Instance.ReportAnalytics("ad_end", jsonData);
        }
        
        /// <summary>
        /// Converts the server's prestige response: reset_details supplies the adventure, the
        /// highest area unlocked and objective completion, and its nested rewards supply the ruby
        /// and idol figures.
        /// </summary>
        protected Dictionary<string, object> GetKongPrestigeEventData(Dictionary<string, object> prestigeData)
        {
            Dictionary<string, object> nextResetData = SafeRead.DictStrObj(prestigeData, "reset_details");
            AdventureDef resetAdventure = CrusadersGameDataSet.Instance.GetAdventureDefByID(SafeRead.Int(nextResetData, "adventure_id"));

            Dictionary<string, object> kongData = new Dictionary<string, object>();
            kongData["type"] = "Adventure " + resetAdventure.ID;
            // Objective fields stay null unless objective_id resolves to a known adventure.
            kongData["type_id"] = null;
            kongData["goal"] = null;
            kongData["max_progress"] = SafeRead.Int(nextResetData, "highest_area_unlocked");
            kongData["goal_complete"] = SafeRead.Bool(nextResetData, "objective_completed");
            // Defaults to 0 and is replaced only when objective_details, objective_rewards and
            // red_rubies are all present.
            kongData["soft_currency_2_change"] = 0;

            UnityEngine.Debug.Log("----- Kong Prestige Event: Goal = " + kongData["goal"]);

            AdventureDef objectiveAdventure = CrusadersGameDataSet.Instance.GetAdventureDefByID(SafeRead.Int(nextResetData, "objective_id"));
            if (objectiveAdventure != null)
            {
                kongData["type_id"] = objectiveAdventure.ID;
                kongData["goal"] = objectiveAdventure.Description;
            }

            if (nextResetData.ContainsKey("objective_details"))
            {
                Dictionary<string, object> objDetails = SafeRead.DictStrObj(nextResetData, "objective_details");
                if (objDetails.ContainsKey("objective_rewards"))
                {
                    Dictionary<string, object> rewards = SafeRead.DictStrObj(objDetails, "objective_rewards");
                    if (rewards.ContainsKey("red_rubies"))
                    {
                        kongData["soft_currency_2_change"] = SafeRead.Int(rewards, "red_rubies");
                    }
                }
            }

            Dictionary<string, object> rewardsData = SafeRead.DictStrObj(nextResetData, "rewards");
            // Idols default to 0 when the rewards contain no idols entry.
            kongData["soft_currency_3_change"] = rewardsData.ContainsKey("idols") ? 
                SafeRead.Int(rewardsData, "idols") : 0;

            return kongData;
        }

        /// <summary>
        /// Field mapping: soft_currency is normal jeweled chests, soft_currency_2 is rubies,
        /// soft_currency_3 is idols and event_currency is event jeweled chests.
        /// </summary>
        protected Dictionary<string, object> GetKongEconomyTransactionsEventData(
            string type,
            string resourcesSummary,
            string context,
            int regularJeweledChestsChange,
            int rubiesChange,
            double idolsChange,
            int eventJeweledChestsChange)
        {
            Dictionary<string, object> kongData = new Dictionary<string, object>();
            kongData["type"] = type;
            kongData["resources_summary"] = resourcesSummary;
            kongData["soft_currency_change"] = regularJeweledChestsChange;
            kongData["soft_currency_2_change"] = rubiesChange;
            kongData["soft_currency_3_change"] = idolsChange;
            kongData["event_currency_change"] = eventJeweledChestsChange;
            kongData["context_of_offer"] = context;
            return kongData;
        }

        /// <summary>
        /// Campaign and objective come from the active campaign; when there is none and a reset is
        /// underway, they come from the adventure being reset.
        /// </summary>
        public Dictionary<string, object> GetCommonProps()
        {
            UserData user = this.parentUser;

            CampaignDef campaignDef = null;
            AdventureDef currentObjective = null;
            if (user.ActiveCampaignData != null)
            {
                campaignDef = user.ActiveCampaignData.AdventureDef.CampaignDef;
                currentObjective = user.ActiveCampaignData.CurrentObjective;
            }

            if (campaignDef == null && user.ResetHandler.Resetting)
            {
                currentObjective = user.ResetHandler.CurrentResetInfo.AdventureBeforeReset;
                campaignDef = currentObjective.CampaignDef;
            }

            // Most earned figures are derived as balance plus spent, and chest figures also
            // subtract premium purchases so earned counts only non-bought chests.
            Dictionary<string, object> kongProps = new Dictionary<string, object>()
            {
                // Soft Currencies
                { "soft_currency_balance", user.ChestHandler.GetChestCount(
                        UserChestHandler.BASE_JEWELED_CHEST_ID, UserChestHandler.PackMode.AllChests) },
                { "soft_currency_bought", user.StatHandler.RareChestsBoughtPremium },
                { "soft_currency_spent", 0 /* Handled in event */ },
                { "soft_currency_earned", user.ChestHandler.GetChestCount(
                        UserChestHandler.BASE_JEWELED_CHEST_ID, UserChestHandler.PackMode.AllChests) - user.StatHandler.RareChestsBoughtPremium },
                { "soft_currency_2_balance", user.RedRubies },
                { "soft_currency_2_spent", user.RedRubiesSpent },
                { "soft_currency_2_earned", user.RedRubies + user.RedRubiesSpent },
                { "soft_currency_3_balance", user.CurrentCampaignResetCurrency.CurrentAmount },
                { "soft_currency_3_spent", user.CurrentCampaignResetCurrency.AmountSpent },
                { "soft_currency_3_earned", user.CurrentCampaignResetCurrency.CurrentAmount + user.CurrentCampaignResetCurrency.AmountSpent },
                { "soft_currency_4_balance", user.ChestHandler.TotalNormalChestCount },
                { "soft_currency_4_spent", user.ChestHandler.TotalNormalChestsOpenedCount },
                { "soft_currency_4_earned", user.ChestHandler.TotalNormalChestCount + user.ChestHandler.TotalNormalChestsOpenedCount },
                { "event_currency_balance", user.ChestHandler.GenericRareChestsCount },
                { "event_currency_bought", user.StatHandler.RareGenericChestsBoughtPremium },
                { "event_currency_spent", user.ChestHandler.GenericRareChestsOpenedCount },
                { "event_currency_earned", user.ChestHandler.GenericRareChestsCount + user.ChestHandler.GenericRareChestsOpenedCount - user.StatHandler.RareGenericChestsBoughtPremium },

                // Game progress
                { "num_prestige", user.StatHandler.Resets },
                { "num_objectives", user.ObjectiveHandler.CountCompletedObjectives() },
                { "max_level", user.StatHandler.HighestAreaCompletedOverAllCampaigns },
                { "hours_since_last_prestige", user.StatHandler.SecondsSinceReset / 3600 },
                { "current_campaign", campaignDef != null ? "Campaign " + campaignDef.ID : "None" },
                { "current_mission", currentObjective != null ? currentObjective.ID : -1 },
                { "current_location", user.AnalyticsAreaLevel },

                // Upgrades
                { "num_upgrades", user.StatHandler.HeroUpgradesPurchasedThisReset },
            };

            // Example: SecondsSinceReset of 7200 reports 2 hours since the last prestige; with no
            // campaign the payload shows "None" and mission -1.
            return kongProps;
        }

        /// <summary>
        /// Entering a boss area at the highest available level starts a fight. Otherwise, with a
        /// play open, moving below the last boss area ends it as a retreat; for example, leaving
        /// boss area 50 for area 49.
        /// </summary>
        private void AreaChangedEvent(ActiveCampaignData acd, AreaLevel area, bool wasUserAction)
        {
            int highestArea = acd.HighestAvailableAreaLevel;
            if (area.IsBossArea && (highestArea == area.Level))
            {
                this.SendStartBossFightEvent();
            }
            else if (this.endSent == false)
            {
                if (area.Level < this.lastBossArea)
                {
                    if (this.playGuid != string.Empty)
                    {
                        this.SendEndBossFightEvent("retreat");
                    }
                }
            }
        }

        /// <summary>
        /// An end is sent only while a play ID is set, and SendEndBossFightEvent also skips it when
        /// the play has already ended.
        /// </summary>
        private void AreaCompletedEvent(ActiveCampaignData acd, AreaLevel area)
        {
            if (this.playGuid != string.Empty)
            {
                this.SendEndBossFightEvent("win");
            }
        }

        /// <summary>
        /// Unlike a win, a loss is not gated on playGuid; only the endSent check applies.
        /// </summary>
        private void AreaFailedEvent(ActiveCampaignData acd, AreaLevel area)
        {
            this.SendEndBossFightEvent("lose");
        }

        private void SkillUsed(ActiveCampaignData acd, AbilityDef ability)
        {
            // Entries accumulate as "Name(ID); " until the next fight start resets the log.
            this.skills += ability.Name + "(" + ability.ID + "); ";
        }

        /// <summary>
        /// Must be called to open a play, since it arms endSent. Example: starts at area 50, 50 and
        /// then 100 report attempts 1, 2 and 1.
        /// </summary>
        private Dictionary<string, object> GetStartBossBattleEventData()
        {
            this.endSent = false;

            this.playGuid = System.Guid.NewGuid().ToString();
            this.skills = string.Empty;

            this.playStartsEventData.Clear();
            this.playStartsEventData["mode"] = "Campaign";
            this.playStartsEventData["play_id"] = this.playGuid;

            if (this.parentUser.ActiveCampaignData != null)
            {
                if (this.parentUser.ActiveCampaignData.AdventureDef.EventID.HasValue)
                {
                    this.playStartsEventData["mode"] = "Event Campaign";
                }

                // Without an active campaign the counter is not reset and lastBossArea becomes 0.
                if (this.parentUser.ActiveCampaignData.CurrentAreaLevel != this.lastBossArea)
                {
                    this.location_attempts = 0;
                }
            }

            this.location_attempts++;
            this.lastBossArea = this.parentUser.ActiveCampaignData != null ? this.parentUser.ActiveCampaignData.CurrentAreaLevel : 0;

            return this.playStartsEventData;
        }

        /// <summary>
        /// Closes the play: endSent blocks any further end and the play ID is cleared, while the
        /// attempt count is kept for later starts at the same area.
        /// </summary>
        private Dictionary<string, object> GetEndBossBattleEventData(string end_type)
        {
            this.endSent = true;

            this.playEndsEventData.Clear();
            this.playEndsEventData["mode"] = "Campaign";
            if (this.parentUser.ActiveCampaignData != null)
            {
                if (this.parentUser.ActiveCampaignData.AdventureDef.EventID.HasValue)
                {
                    this.playEndsEventData["mode"] = "Event Campaign";
                }
            }

            this.playEndsEventData["play_id"] = this.playGuid;
            this.playEndsEventData["location_attempts"] = this.location_attempts;
            this.playEndsEventData["end_type"] = end_type;
            this.playEndsEventData["skills_used"] = this.skills;

            this.playGuid = string.Empty;

            return this.playEndsEventData;
        }

        private Dictionary<string, object> GetAdStartedEventData(string adType, string contextOfOffer, bool optional)
        {
            this.adDetails.Clear();
            this.adDetails["ad_type"] = adType;
            this.adDetails["context_of_offer"] = contextOfOffer;
            this.adDetails["is_optional"] = optional;

            return this.adDetails;
        }

        /// <summary>
        /// Writes into the same dictionary as the ad start payload, clearing its is_optional entry.
        /// </summary>
        private Dictionary<string, object> GetAdEndedEventData(string reward, string adType, string contextOfOffer)
        {
            this.adDetails.Clear();
            this.adDetails["reward"] = reward;
            this.adDetails["ad_type"] = adType;
            this.adDetails["context_of_offer"] = contextOfOffer;

            return this.adDetails;
        }
    }
}
