/*
 * Turns one server play-history record into a journal entry. The constructor or ReadData first
 * calls Clear, then reads the record's type, id and date, and passes its "info" dictionary to the
 * one nested holder that matches the type. Each holder keeps its own values plus an Active flag,
 * which is set once it has parsed data, so a consumer can tell which holder belongs to the entry.
 * Dates are shifted by the shared static ServerOffset, so SetServerOffset has to run before
 * records are read for the local times to be right. AnalyzeLoot turns one non-chest loot entry
 * into a sentence for RedeemInfo.
 */
using UnityEngine;
using UnityGameEngine.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CrusadersGame.User;
using UnityGameEngine.Network;
namespace CrusadersGame.Defs
{
    /// <summary>
    /// One journal entry. Which nested Info instance carries its data is decided by HistoryTypeDef,
    /// and Skip tells the caller to leave the entry out.
    /// </summary>
    public class PlayHistoryDef : UnityGameEngine.Data.DataDef
    {
        /// <summary>
        /// Values are the raw integer "type" codes. Chests through RedeemedCoupons are 0 to 6,
        /// Admin is 10, the members after it count on from 11 (so WelcomeBack is 19), and Cinematic
        /// is 99. ReadData casts the int without checking it, so any code without a case falls to
        /// the default branch.
        /// </summary>
        public enum HistoryType
        {
            Chests,
            Resets,
            Rubies,
            PremiumPurchases,
            StartQuests,
            EndQuests,
            RedeemedCoupons,
            Admin = 10,
            SpendEventTokens,
            SuspectSave,
            AccountLink,
            MassChestShop,
            Talent,
            Mission,
            UseBuff,
            BossLoot,
            WelcomeBack,
            Cinematic = 99
        }

        public HistoryType HistoryTypeDef;
        public string DisplayString = string.Empty;
        public string DisplayDate = string.Empty;
        public int PlayHistoryId;

        // Server date is in UTC, so what is the offset to the local time
        public static TimeSpan ServerOffset = new TimeSpan(0);
        public CinematicDef.CinematicSequence Cinematic;
        public BossInfo BossInfoInstance = new BossInfo();
        public ChestInfo ChestInfoInstance = new ChestInfo();
        public ResetInfo ResetInfoInstance = new ResetInfo();
        public RedeemInfo RedeemInfoInstance = new RedeemInfo();
        public PremiumInfo PremiumInfoInstance = new PremiumInfo();
        public WelcomeBackInfo WelcomeBackInstance = new WelcomeBackInfo();
        public EventTokenSpentInfo EventTokenSpentInfoInstance = new EventTokenSpentInfo();
        public BuffInfo BuffInfoInstance = new BuffInfo();
        public TalentInfo TalentInfoInstance = new TalentInfo();
        public bool NoDataLeft;
        public int AreaID;
        public bool IsAreaDef;
        public string QuestInfo;
        /// <summary>
        /// Set to true by ReadData for an unknown type, or for a welcome-back record without
        /// gold_before. Neither Clear nor ReadData sets it back to false, so once true it stays
        /// true for this instance.
        /// </summary>
        private bool skip;

        /// <summary>
        /// Leaves every field at its initialiser. ReadData fills the entry later.
        /// </summary>
        public PlayHistoryDef() : base(null)
        {
        }

        /// <summary>
        /// A null dictionary gives an entry that holds only the field initialisers and is not
        /// skipped.
        /// </summary>
        public PlayHistoryDef(Dictionary<string, object> data) : base(null)
        {
            if (data != null)
            {
                ReadData(data);
            }
        }

        public bool Skip
        {
            get { return skip; }
        }

        /// <summary>
        /// Resets state before a new record is parsed. Talent, Buff and Chest data are emptied
        /// through their own Clear methods, while the other holders only lose Active (and
        /// ForJournal) because their ReadData methods reset their own values. DisplayString is
        /// emptied because ReadData appends to it with +=.
        /// </summary>
        public void Clear()
        {
            TalentInfoInstance.Clear();
            BuffInfoInstance.Clear();
            EventTokenSpentInfoInstance.Active = false;
            PremiumInfoInstance.Active = false;
            RedeemInfoInstance.Active = false;
            ChestInfoInstance.Clear();
            BossInfoInstance.Active = false;
            BossInfoInstance.ForJournal = false;
            ResetInfoInstance.Active = false;
            ResetInfoInstance.ForJournal = false;
            WelcomeBackInstance.Active = false;
            NoDataLeft = false;
            IsAreaDef = false;
            QuestInfo = null;
            Cinematic = null;
            // Placeholder only: ReadData overwrites it with the record's type straight after
            // Clear.
            HistoryTypeDef = HistoryType.AccountLink;
            DisplayDate = string.Empty;
            PlayHistoryId = 0;
            DisplayString = string.Empty;
        }

        public override void ReadData(Dictionary<string, object> data)
        {
            // Must run first so that nothing from a previously read record leaks into this one and
            // DisplayString starts empty before the appends below.
            Clear();
            HistoryTypeDef = (HistoryType)SafeRead.Int(data, "type");
            // If parsing or formatting the server date throws, the raw server string is shown
            // instead, so a bad date never stops the rest of the record from being read.
            try
            {
                DisplayDate = CalculateAndFormatDate(SafeRead.GetString(data, "history_date"));
            }
            catch
            {
                Debug.LogError("Display date formatting caused an issue");
                DisplayDate = SafeRead.GetString(data, "history_date");
            }
            PlayHistoryId = SafeRead.Int(data, "play_history_id");
            // The holders call ContainsKey on this dictionary directly, so the types handled below
            // need an "info" object in the record.
            Dictionary<string, object> historyInfo = SafeRead.DictStrObj(data, "info");

            // Rubies, StartQuests, EndQuests, Admin, SuspectSave, AccountLink, MassChestShop,
            // Mission and Cinematic have no case, so they reach default and are marked to skip.
            switch (HistoryTypeDef)
            {
                case HistoryType.Chests:
                    ChestInfoInstance.ReadData(historyInfo);
                    break;
                case HistoryType.Resets:
                    // The text starts with a tab, and the reward amounts are left in
                    // ResetInfoInstance for the view to show.
                    DisplayString += "\t Reset and earned";
                    ResetInfoInstance.ReadData(historyInfo);
                    break;
                case HistoryType.PremiumPurchases:
                    DisplayString += "\t Performed a purchase and obtained";
                    PremiumInfoInstance.ReadData(historyInfo);
                    break;
                case HistoryType.RedeemedCoupons:
                    // RedeemInfo builds its whole line, including the formatted date and any loot
                    // text, and that line is then copied into this entry.
                    RedeemInfoInstance.ReadData(historyInfo, DisplayDate);
                    DisplayString += RedeemInfoInstance.DisplayString;
                    break;
                case HistoryType.SpendEventTokens:
                    DisplayString += string.Empty;
                    EventTokenSpentInfoInstance.ReadData(historyInfo);
                    break;
                case HistoryType.BossLoot:
                    BossInfoInstance.ReadData(historyInfo);
                    // For example, area_id 5 gives "Area 5 Boss Loot". A record without area_id
                    // gives "Area 0 Boss Loot".
                    DisplayString += "Area " + BossInfoInstance.AreaNumber + " Boss Loot";
                    break;
                case HistoryType.UseBuff:
                    BuffInfoInstance.ReadData(historyInfo);
                    break;
                case HistoryType.WelcomeBack:
                    WelcomeBackInstance.ReadData(historyInfo);
                    // -1 is the value WelcomeBackInfo stores when gold_before is missing, so such
                    // records are hidden.
                    if (WelcomeBackInstance.goldBefore == -1)
                    {
                        skip = true;
                    }
                    break;
                case HistoryType.Talent:
                    TalentInfoInstance.ReadData(historyInfo);
                    break;
                default:
                    skip = true;
                    Debug.Log("Unknown journal entry: " + HistoryTypeDef);
                    break;
            }
        }

        /// <summary>
        /// Stores local time minus server time. For example, a server timestamp of 12:00 read while
        /// the local clock shows 14:00 gives +2 hours. The argument must be the server's current
        /// time for the offset to be meaningful.
        /// </summary>
        public static void SetServerOffset(string date)
        {
            DateTime serverDate = Utils.ServerDateStringToDateTime(date);
            DateTime localDate = DateTime.Now;
            ServerOffset = localDate - serverDate;
        }

        /// <summary>
        /// Adds the shared offset to a server timestamp and formats the result. With an offset of
        /// +2 hours, a record stamped 09:30 is shown as 11:30. A parse failure is thrown to
        /// ReadData, which catches it.
        /// </summary>
        private static string CalculateAndFormatDate(string date)
        {
            DateTime dateTime = Utils.ServerDateStringToDateTime(date);
            dateTime += ServerOffset;
            return Utils.DateTimeToFormattedString(dateTime);
        }

        /// <summary>
        /// Gems and chests granted by a boss kill. Active becomes true only when the record has a
        /// "loot" list.
        /// </summary>
        public class BossInfo
        {
            public bool Active;
            public bool ForJournal;
            public int BeforeGems;
            public int AfterGems;
            public int AreaNumber;
            public Dictionary<int, int> ChestIDToChestCount = new Dictionary<int, int>();

            internal void ReadData(Dictionary<string, object> historyInfo)
            {
                // A missing area_id gives area 0.
                AreaNumber = historyInfo.ContainsKey("area_id") ? SafeRead.Int(historyInfo, "area_id") : 0;
                // Emptied on every read because ProcessBossLoot uses Add, which throws on a key
                // that is already present.
                ChestIDToChestCount.Clear();

                if (historyInfo.ContainsKey("loot"))
                {
                    ProcessBossLoot(SafeRead.ListDictStrObj(historyInfo, "loot"));
                }
                else
                {
                    // Without loot the holder stays inactive and the gem values keep whatever they
                    // held before.
                    return;
                }
                Active = true;
            }

            /// <summary>
            /// Walks the loot entries. A gem entry gives the after balance and the gain, and the
            /// before balance is derived from them: after 150 with add_soft_currency 50 gives
            /// BeforeGems 100. If several gem entries appear, the last one wins.
            /// </summary>
            private void ProcessBossLoot(List<Dictionary<string, object>> loots)
            {
                foreach (var loot in loots)
                {
                    if (loot.ContainsKey("add_soft_currency"))
                    {
                        AfterGems = SafeRead.Int(loot, "after");
                        BeforeGems = AfterGems - SafeRead.Int(loot, "add_soft_currency");
                    }

                    if (loot.ContainsKey("add_chest"))
                    {
                        int chestId = SafeRead.Int(loot, "add_chest");
                        int count = SafeRead.Int(loot, "count");
                        // Dictionary.Add throws if the same chest id appears twice in one record.
                        ChestIDToChestCount.Add(chestId, count);
                    }
                }
            }
        }
        /// <summary>
        /// Chest-opening details. The currency fields use -1 to mean that no currency block was
        /// read.
        /// </summary>
        public class ChestInfo
        {
            public bool Active;
            public ChestTypeDef ChestType;
            public int ChestsBefore;
            public int ChestsUsed;
            public int ChestsAfter;
            public int CurrencyGraphicID;
            public double CurrencyBefore;
            public double CurrencyAfter;
            public List<UserLootHandler.ChestLootDetails> Loot = new List<UserLootHandler.ChestLootDetails>();

            /// <summary>
            /// Sets the -1 markers and empties Loot. ReadData never clears Loot itself, so reuse
            /// depends on this running first, which the outer Clear does.
            /// </summary>
            public void Clear()
            {
                Active = false;
                CurrencyGraphicID = -1;
                CurrencyBefore = -1;
                CurrencyAfter = -1;
                Loot.Clear();
            }

            public void ReadData(Dictionary<string, object> historyInfo)
            {
                // Both early returns leave Active false. ChestType is still set when "chests" is
                // missing.
                if (!historyInfo.ContainsKey("chest_type_id")) return;
                int chestID = SafeRead.Int(historyInfo, "chest_type_id");
                ChestType = CrusadersGameDataSet.Instance.GetChestTypeDefByID(chestID);


                if (!historyInfo.ContainsKey("chests")) return;
                Dictionary<string, object> chestsDict = SafeRead.DictStrObj(historyInfo, "chests");
                ChestsBefore = SafeRead.Int(chestsDict, "before");
                ChestsAfter = SafeRead.Int(chestsDict, "after");
                ChestsUsed = SafeRead.Int(chestsDict, "used");

                Active = true;

                if (historyInfo.ContainsKey("loot"))
                {
                    ProcessLoot(SafeRead.ListDictStrObj(historyInfo, "loot"));
                }

                if (historyInfo.ContainsKey("currency"))
                {
                    Dictionary<string, object> currencyDict = SafeRead.DictStrObj(historyInfo, "currency");
                    // When the currency type is "rubies", a fixed graphic id is used in place of
                    // the record's graphic_id.
                    if (SafeRead.GetString(currencyDict, "type").Equals("rubies"))
                    {
                        CurrencyGraphicID = 557; // data is incorrect, type is wrong, but graphic id is right, use rubies1
                    }
                    else
                    {
                        CurrencyGraphicID = SafeRead.Int(currencyDict, "graphic_id");
                    }
                    
                    CurrencyBefore = SafeRead.Double(currencyDict, "before");
                    CurrencyAfter = SafeRead.Double(currencyDict, "after");
                }
            }
            /// <summary>
            /// Wraps each loot dictionary as ChestLootDetails, resolved against the current user's
            /// active campaign.
            /// </summary>
            private void ProcessLoot(List<Dictionary<string, object>> loot)
            {
                foreach (Dictionary<string, object> dict in loot)
                {
                    Loot.Add(new UserLootHandler.ChestLootDetails(UserData.Instance.ActiveCampaignData, dict));
                }
            }
        }

        /// <summary>
        /// Reset rewards. ResetCurrencyGraphic starts at the default id and is reassigned only when
        /// a reset_currency block is read, so without that block it keeps whatever value it had.
        /// </summary>
        public class ResetInfo
        {
            public bool Active;
            public bool ForJournal;
            public double BeforeResetCurrency;
            public double AfterResetCurrency;
            public double BeforeGems;
            public double AfterGems;
            public int ResetCurrencyGraphic = 757;
            public void ReadData(Dictionary<string, object> historyInfo)
            {
                // Values are zeroed on each read, so keys missing from the record show as 0.
                Active = true;
                BeforeResetCurrency = 0;
                AfterResetCurrency = 0;
                BeforeGems = 0;
                AfterGems = 0;
                if(historyInfo.ContainsKey("adventure_rewards"))
                {
                    Dictionary<string, object> rewards = SafeRead.DictStrObj(historyInfo, "adventure_rewards");
                    // Only the two ruby keys are used; every other reward key is ignored.
                    foreach (KeyValuePair<string, object> kvp in rewards)
                    {
                        switch (kvp.Key)
                        {
                            case "total_red_rubies":
                                AfterGems = SafeRead.Double(rewards, kvp.Key);
                                break;
                            case "red_rubies_before":
                                BeforeGems = SafeRead.Double(rewards, kvp.Key);
                                break;
                        }
                    }
                }
                if (historyInfo.ContainsKey("reset_currency"))
                {
                    Dictionary<string, object> rewards = SafeRead.DictStrObj(historyInfo, "reset_currency");
                    // The "current" value is the balance before the reset.
                    BeforeResetCurrency = SafeRead.Double(rewards, "current");
                    AfterResetCurrency = SafeRead.Double(rewards, "after");
                    ResetCurrencyGraphic = rewards.ContainsKey("graphic_id") ? SafeRead.Int(rewards, "graphic_id") : 757;
                }
            }
        }

        /// <summary>
        /// Welcome-back gains. goldBefore and goldAfter use -1 when their keys are missing, which
        /// ReadData uses to skip the entry.
        /// </summary>
        public class WelcomeBackInfo
        {
            public bool Active;
            public bool ForJournal;
            public uint secondsOffline;
            public double goldBefore;
            public double goldAfter;
            public int tokensBefore;
            public int tokensAfter;
            public int EventID;

            public void ReadData(Dictionary<string, object> welcomeBackInfo)
            {
                Active = true;
                secondsOffline = 0;
                goldBefore = 0;
                goldAfter = 0;
                tokensBefore = 0;
                tokensAfter = 0;
                EventID = 0;
                if (welcomeBackInfo.ContainsKey("seconds"))
                {
                    secondsOffline = SafeRead.UInt(welcomeBackInfo, "seconds");
                }
                if (welcomeBackInfo.ContainsKey("gold_before"))
                {
                    // Math.Round(double) rounds to the nearest whole number, with midpoints going
                    // to the even neighbour (2.5 becomes 2 and 3.5 becomes 4).
                    goldBefore = Math.Round(SafeRead.Double(welcomeBackInfo, "gold_before"));
                }
                else
                {
                    goldBefore = -1;
                }
                if (welcomeBackInfo.ContainsKey("gold_after"))
                {
                    goldAfter = Math.Round(SafeRead.Double(welcomeBackInfo, "gold_after"));
                }
                else
                {
                    goldAfter = -1;
                }
                if (welcomeBackInfo.ContainsKey("event_id"))
                {
                    EventID = SafeRead.Int(welcomeBackInfo, "event_id");
                }
                if (welcomeBackInfo.ContainsKey("tokens_before"))
                {
                    tokensBefore = SafeRead.Int(welcomeBackInfo, "tokens_before");
                }
                if (welcomeBackInfo.ContainsKey("tokens_after"))
                {
                    tokensAfter = SafeRead.Int(welcomeBackInfo, "tokens_after");
                }
            }
        }

        /// <summary>
        /// Result of a redeemed code. ChestDefs and ChestAmounts are parallel lists: index i in
        /// both describes the same chest reward.
        /// </summary>
        public class RedeemInfo
        {
            public bool Active;
            public List<int> ChestDefs = new List<int>();
            public List<int> ChestAmounts = new List<int>();
            public string DisplayString = string.Empty;

            public void ReadData(Dictionary<string, object> historyInfo, string displayDate)
            {
                Active = true;
                ChestDefs.Clear();
                ChestAmounts.Clear();

                DisplayString = "Redeemed Code " + SafeRead.GetString(historyInfo, "code") + " on " + displayDate;
                Dictionary<string, object> redeemResults = SafeRead.DictStrObj(historyInfo, "redeem_results");
                // The code counts as a success only when "success" is present and true. Otherwise
                // the failure reason is added on a new line.
                if (redeemResults.ContainsKey("success") && SafeRead.Bool(redeemResults, "success"))
                {
                    if(redeemResults.ContainsKey("loot_details"))
                    {
                        List<Dictionary<string, object>> loot = SafeRead.ListDictStrObj(redeemResults, "loot_details");
                        foreach (Dictionary<string, object> loot_detail in loot)
                        {
                            if(loot_detail.ContainsKey("chest_type_id"))
                            {
                                ChestDefs.Add(SafeRead.Int(loot_detail, "chest_type_id"));
                                ChestAmounts.Add(SafeRead.Int(loot_detail, "count"));
                            }
                            else
                            { 
                                // Text for each non-chest reward is appended with no separator
                                // between entries.
                                DisplayString += string.Empty+ AnalyzeLoot(loot_detail);
                            }
                        }
                    }
                }
                else
                {
                    DisplayString += "\n" + SafeRead.GetString(redeemResults, "failure_reason");
                }
            }

        }

        /// <summary>
        /// Checks the keys in a fixed order and returns at the first branch that produces text. A
        /// loot_item that is neither a rare nor a known generic chest falls through to the buff
        /// checks, and anything unmatched gives "Received Some Loot".
        /// </summary>
        public static string AnalyzeLoot(Dictionary<string, object> loot)
        {
            if (loot.ContainsKey("add_gold_amount"))
            {
                return "Received " + SafeRead.Double(loot, "add_gold_amount").FormatBigNumber(false) + " Gold";
            }
            else if (loot.ContainsKey("add_item_id"))
            {
                LootDef lootDef = CrusadersGameDataSet.Instance.GetLootDefByID(SafeRead.Int(loot, "add_item_id"));
                HeroDef heroDef = null;
                if (lootDef.HeroID != 0)
                {
                    heroDef = CrusadersGameDataSet.Instance.GetHeroDefByID(lootDef.HeroID);
                }

                return "Received Item: " + lootDef.Name + ((heroDef == null) ? string.Empty : " for " + heroDef.Name);
            }
            else if (loot.ContainsKey("disenchant_item_id"))
            {
                string message = "Received duplicate Item: " + CrusadersGameDataSet.Instance.GetLootDefByID(SafeRead.Int(loot, "disenchant_item_id")).Name + " and Disenchanted";

                if (loot.ContainsKey("new_disenchant_points"))
                {
                    int newPoints = SafeRead.Int(loot, "new_disenchant_points");
                    int pointsEarned = SafeRead.Int(loot, "disenchant_amount");

                    // The earlier total is derived: new_disenchant_points 30 with
                    // disenchant_amount 10 reads "from 20 to 30".
                    message += " (Disenchantment Points from " + (newPoints - pointsEarned) + " to " + newPoints + ")";
                }

                return message;
            }
            else if (loot.ContainsKey("loot_item"))
            {
                if(SafeRead.GetString(loot,"loot_item") == "rare_chest")
                {
                    // A rare chest without a count is reported as x1.
                    return "Received Rare Chest x" + ((loot.ContainsKey("count")) ? SafeRead.Int(loot, "count") : 1);
                }
                if (SafeRead.GetString(loot, "loot_item") == "generic_chest")
                {
                    ChestTypeDef chestDef = CrusadersGameDataSet.Instance.GetChestTypeDefByID(SafeRead.Int(loot, "chest_type_id"));
                    if(chestDef != null)
                    {
                        return "Received " + chestDef.Name + " x" + SafeRead.Int(loot, "count");
                    }
                }
            }

            int buffID = -1;
            string prefix = string.Empty;

            if(loot.ContainsKey("add_inventory_buff_id"))
            {
                buffID = SafeRead.Int(loot, "add_inventory_buff_id");
            }

            // An active buff id takes precedence over an inventory buff id when both are present,
            // and adds the "Active " prefix.
            if(loot.ContainsKey("add_buff_id"))
            {
                prefix = "Active ";
                buffID = SafeRead.Int(loot, "add_buff_id");
            }

            if(buffID != -1)
            {
                return "Received " + prefix + "Buff: " + CrusadersGameDataSet.Instance.GetBuffDefByID(buffID).Name;
            }

            return "Received Some Loot";
        }

        /// <summary>
        /// Premium purchase details. The chest dictionaries are replaced only when chest_inventory
        /// is present, while Loot is emptied on every read.
        /// </summary>
        public class PremiumInfo
        {
            public bool Active;
            public Dictionary<string, int> ChestsBefore = new Dictionary<string, int>();
            public Dictionary<string, int> ChestsAfter = new Dictionary<string, int>();
            public List<UserLootHandler.ChestLootDetails> Loot = new List<UserLootHandler.ChestLootDetails>();

            public void ReadData(Dictionary<string, object> historyInfo)
            {
                Active = true;
                if (historyInfo.ContainsKey("chest_inventory"))
                {
                    ChestsBefore = SafeRead.DictStrInt(SafeRead.DictStrObj(historyInfo, "chest_inventory"), "before");
                    ChestsAfter = SafeRead.DictStrInt(SafeRead.DictStrObj(historyInfo, "chest_inventory"), "after");
                }

                Loot.Clear();
                if (historyInfo.ContainsKey("loot"))
                {
                    ProcessLoot(SafeRead.ListDictStrObj(historyInfo, "loot"));
                }
                Active = true;
            }
            private void ProcessLoot(List<Dictionary<string, object>> loot)
            {
                foreach (Dictionary<string, object> dict in loot)
                {
                    Loot.Add(new UserLootHandler.ChestLootDetails(UserData.Instance.ActiveCampaignData, dict));
                }
            }
        }

        /// <summary>
        /// Token balances come from the nested event_tokens block, while event_id is read from the
        /// top level of the record.
        /// </summary>
        public class EventTokenSpentInfo
        {
            public bool Active;
            public double TokensBefore;
            public double TokensAfter;
            public int EventID;

            public void ReadData(Dictionary<string, object> historyInfo)
            {
                Dictionary<string, object> eventTokens = SafeRead.DictStrObj(historyInfo, "event_tokens");
                TokensBefore = SafeRead.Double(eventTokens, "before");
                TokensAfter = SafeRead.Double(eventTokens, "after");
                EventID = SafeRead.Int(historyInfo, "event_id");
                Active = true;
            }
        }

        /// <summary>
        /// Buff counts before and after use, keyed by buff id.
        /// </summary>
        public class BuffInfo
        {
            public bool Active;
            public Dictionary<int,int> BuffsBefore = new Dictionary<int, int>();
            public Dictionary<int, int> BuffsAfter = new Dictionary<int, int>();

            public void Clear()
            {
                Active = false;
                BuffsBefore.Clear();
                BuffsAfter.Clear();
            }

            /// <summary>
            /// Active is set even when there are no details. The dictionaries are not emptied here,
            /// so reuse relies on Clear, and Add throws on a buff id that is already present.
            /// </summary>
            public void ReadData(Dictionary<string, object> historyInfo)
            {
                Active = true;
                if(!(historyInfo.ContainsKey("buff_use_details")))
                {
                    return;
                }
                Dictionary<int, Dictionary<string, object>> buffUseDetailsDict = SafeRead.DictIntDictStrObj(historyInfo, "buff_use_details");
                foreach (KeyValuePair<int, Dictionary<string, object>> kvp in buffUseDetailsDict)
                {
                    int buffID = kvp.Key;
                    Dictionary<string, object> useDetail = kvp.Value;
                    

                    // An entry missing either side is dropped, so both dictionaries always hold
                    // the same buff ids.
                    if(!(useDetail.ContainsKey("before") && useDetail.ContainsKey("after")))
                        continue;

                    BuffsBefore.Add(buffID, SafeRead.Int(useDetail, "before"));
                    BuffsAfter.Add(buffID, SafeRead.Int(useDetail, "after"));
                }

            }
        }

        /// <summary>
        /// Talent (reset-upgrade) actions, turned into a Title and a list of icon rows.
        /// </summary>
        public class TalentInfo
        {
            public enum Action
            {
                BuyUpgrade,
                ResetUpgrades,
                Convert
            }

            public bool Active;
            public string Title;
            /// <summary>
            /// Each inner list is [currency graphic id, balance before, balance after]. For a
            /// conversion, the first row is [source graphic id, amount converted, 0].
            /// </summary>
            public List<List<double>> Icons = new List<List<double>>();

            /// <summary>
            /// Without "action" nothing is set. An unrecognised action leaves Active true with no
            /// Title or icons. Rows are appended, so Icons has to be cleared between records.
            /// </summary>
            public void ReadData(Dictionary<string, object> dict)
            {
                if (dict.ContainsKey("action"))
                {
                    Active = true;
                    string action = SafeRead.GetString(dict, "action");

                    if (action.Equals("buy_upgrade"))
                    {
                        int resetTypeID = SafeRead.Int(dict, "reset_currency_id");
                        int upgradeID = SafeRead.Int(dict, "reset_upgrade_id");
                        double costAmount = SafeRead.Double(dict, "cost");
                        double beforeBalance = SafeRead.Double(dict, "currency_before");
                        double afterBalance = SafeRead.Double(dict, "currency_after");
                        ResetCurrencyDef resetType = CrusadersGameDataSet.Instance.GetResetCurrencyDefByID(resetTypeID);
                        ResetUpgradeDef resetUpgrade = CrusadersGameDataSet.Instance.GetResetUpgradeDefByID(upgradeID);
                        Title = string.Format("Purchased {0} with {1} {2}", resetUpgrade.Name, costAmount.FormatBigNumber(true), resetType.Name);
                        Icons.Add(new List<double>() { resetType.GraphicID, beforeBalance, afterBalance });
                        return;
                    }
                    if(action.Equals("reset_upgrades"))
                    {
                        int resetTypeID = SafeRead.Int(dict, "reset_currency_id");
                        ResetCurrencyDef resetType = CrusadersGameDataSet.Instance.GetResetCurrencyDefByID(resetTypeID);
                        Title = string.Format("Reset blessings for {0}", resetType.Name);
                        double afterBalance = SafeRead.Double(dict, "currency_after");
                        double beforeBalance = SafeRead.Double(dict, "currency_before");
                        Icons.Add(new List<double> { resetType.GraphicID, beforeBalance, afterBalance });
                        return;
                    }
                    if(action.Equals("convert"))
                    {
                        int fromResetTypeID = SafeRead.Int(dict, "from_currency_id");
                        int toResetTypeID = SafeRead.Int(dict, "to_currency_id");
                        double amountConverted = SafeRead.Double(dict, "amount_converted");
                        double amountEarned = SafeRead.Double(dict, "amount_earned");
                        double toBeforeBalance = SafeRead.Double(dict, "to_currency_before");
                        double toAfterBalance = SafeRead.Double(dict, "to_currency_after");
                        ResetCurrencyDef fromResetType = CrusadersGameDataSet.Instance.GetResetCurrencyDefByID(fromResetTypeID);
                        ResetCurrencyDef toResetType = CrusadersGameDataSet.Instance.GetResetCurrencyDefByID(toResetTypeID);
                        Title = string.Format("Converted {0} to {1}", fromResetType.Name, toResetType.Name);
                        Icons.Add(new List<double> { fromResetType.GraphicID, amountConverted, 0 });
                        Icons.Add(new List<double> { toResetType.GraphicID, toBeforeBalance, toAfterBalance });
                        return;
                    }
                    Debug.LogError("Unknown talent play history");
                }
            }

            public void Clear()
            {
                Active = false;
                Icons.Clear();
            }
        }
    }
}
