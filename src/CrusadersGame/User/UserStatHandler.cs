/*
 * Stats live in one name-to-number map, and a second set records which names changed since the
 * last finished save. The server's keys go through TranslateStatNameForBetterAccess once on the
 * way in; internal code reads and writes the translated names directly. InitActive hooks the
 * campaign's play events, and ResetActive must unhook them from the same dispatcher. AddSaveData
 * builds the "stats" entry from the pending names, and only SaveFinished clears them, so changes
 * stay pending across saves until one finishes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using UnityGameEngine.Utilities;

namespace CrusadersGame.User
{
    /// <summary>
    /// The player's stats (kills, gold, areas, resets, flags), kept by name as numbers. The server's
    /// snake_case keys ("monster_kills") are stored under the names the game reads ("MonsterKills");
    /// a flag is 1 or 0. Play counts gold, kills and areas; every change is told through StatChanged
    /// and saved under "stats".
    /// </summary>
    public class UserStatHandler : UserDataHandler
    {
        private Dictionary<string, double> stats = new Dictionary<string, double>();
        /// <summary>
        /// Names set since the last SaveFinished; AddSaveData sends only these unless
        /// includeAllData is set.
        /// </summary>
        private HashSet<string> changedStats = new HashSet<string>();
        /// <summary>
        /// Counted apart from the AdsWatched total so GetAdWatchSaveData can report just the ads
        /// since the last save.
        /// </summary>
        private int adsWatchedSinceSave;

        public UserStatHandler(UserData user) : base(user)
        {
        }

        /// <summary>
        /// "highest_area_completed_ever" gives "HighestAreaCompletedEver"; a name already in that
        /// form is returned unchanged.
        /// </summary>
        public static string TranslateStatNameForBetterAccess(string statName)
        {
            // Each underscore-separated part gets an upper-case first letter and the parts are
            // joined; empty parts from doubled or edge underscores are dropped, so
            // "monster__kills_" also gives "MonsterKills". An all-lowercase name without
            // underscores, such as "monsterkills", becomes "Monsterkills" and will not match
            // "MonsterKills".
            return string.Concat(statName.Split('_').Where(part => part.Length > 0).Select(part => char.ToUpperInvariant(part[0]) + part.Substring(1)));
        }

        public double? TryGetStatValue(string statName)
        {
            double value;
            // Translating first lets callers use either the server key or the game name for the
            // same entry.
            return stats.TryGetValue(TranslateStatNameForBetterAccess(statName), out value) ? value : (double?)null;
        }

        /// <summary>
        /// A stat never set reads as 0.
        /// </summary>
        public double GetStatValue(string statName)
        {
            return TryGetStatValue(statName) ?? 0;
        }

        /// <summary>
        /// No translation here, so callers must pass the exact stored name; a missing name yields 0
        /// because TryGetValue leaves the out value at its default.
        /// </summary>
        private double Stat(string statName)
        {
            double value;
            stats.TryGetValue(statName, out value);
            return value;
        }

        private void SetStat(string statName, double value)
        {
            stats[statName] = value;
            // Every set marks the name and fires StatChanged, even when the value is unchanged.
            changedStats.Add(statName);
            parentUser.ActiveCampaignData.EventDispatcher.FireStatChanged(statName);
        }

        public void UpdateStatByStatKey(string statKey, object value)
        {
            // Invariant culture parses "1.5" the same on any device locale; a bool becomes 1 or 0,
            // a null becomes 0, and a non-numeric string throws.
            SetStat(TranslateStatNameForBetterAccess(statKey), Convert.ToDouble(value, CultureInfo.InvariantCulture));
        }

        public void UpdateStatsByStatKey(Dictionary<string, object> statValues)
        {
            foreach (var pair in statValues)
            {
                UpdateStatByStatKey(pair.Key, pair.Value);
            }
        }

        public override void ReadData(Dictionary<string, object> data)
        {
            if (data.ContainsKey("stats"))
            {
                // Loading goes through SetStat, so each loaded stat fires StatChanged; stats
                // absent from the data keep their current values.
                UpdateStatsByStatKey(SafeRead.DictStrObj(data, "stats"));
                // Loaded values already match the server, so they are not left pending for the
                // next save.
                changedStats.Clear();
            }
        }

        public override void ResetData()
        {
            // adsWatchedSinceSave is not reset here.
            stats.Clear();
            changedStats.Clear();
        }

        public override void AddSaveData(Dictionary<string, object> allData, bool includeAllData)
        {
            // Play time grows every frame without a change event, so it is always sent.
            changedStats.Add("SecondsPlayed");
            // Names not yet in the map are dropped by the ContainsKey filter, so before the first
            // Update these two are not sent.
            changedStats.Add("SecondsSinceReset");
            // Values are copied as they are now; later changes do not alter the built dictionary.
            allData["stats"] = (includeAllData ? stats.Keys : (IEnumerable<string>)changedStats)
                .Where(stats.ContainsKey).ToDictionary(name => name, name => (object)stats[name]);
        }

        public override void SaveFinished(Dictionary<string, object> details)
        {
            // Clears every pending name, including any set after AddSaveData built the save.
            changedStats.Clear();
            adsWatchedSinceSave = 0;
        }

        public override void Update(float timeElapsed, bool isPaused)
        {
            // Written straight into the map, bypassing SetStat, so no event fires and the names
            // are not marked; AddSaveData adds them instead.
            stats["SecondsPlayed"] = SecondsPlayed + timeElapsed;
            stats["SecondsSinceReset"] = SecondsSinceReset + timeElapsed;
        }

        public override void InitActive(CrusadersGameController controller)
        {
            var events = parentUser.ActiveCampaignData.EventDispatcher;
            events.GoldGained += GoldGainedInPlay;
            events.GoldChanged += GoldChanged;
            events.MonsterKilled += MonsterKilled;
            events.AreaCompleted += AreaCompleted;
        }

        public override void ResetActive(CrusadersGameController controller)
        {
            var events = parentUser.ActiveCampaignData.EventDispatcher;
            events.GoldGained -= GoldGainedInPlay;
            events.GoldChanged -= GoldChanged;
            events.MonsterKilled -= MonsterKilled;
            events.AreaCompleted -= AreaCompleted;
        }

        private void AddToStat(string statName, double amount)
        {
            // A missing stat starts from 0, so the first kill turns an absent "MonsterKills" into
            // 1.
            SetStat(statName, Stat(statName) + amount);
        }

        /// <summary>
        /// Spending comes through as a negative gain and is not counted.
        /// </summary>
        private void GoldGainedInPlay(ActiveCampaignData campaign, double amount, bool gainedAtCurrentTime)
        {
            if (amount > 0)
                AddToStat("GoldGained", amount);
        }

        private void GoldChanged(ActiveCampaignData campaign, double amount)
        {
            // Compares the campaign's current gold, not the change: with 500 gold and a record of
            // 300 the record becomes 500; it never goes down.
            if (campaign.Gold > HighestGoldHoarded)
                SetStat("HighestGoldHoarded", campaign.Gold);
        }

        private void MonsterKilled(ActiveCampaignData campaign, MonsterDef monster)
        {
            // One kill raises both the lifetime and the per-reset count.
            AddToStat("MonsterKills", 1);
            AddToStat("ThisResetMonsterKills", 1);
        }

        private void AreaCompleted(ActiveCampaignData campaign, AreaLevel area)
        {
            // The two records are checked separately; a level equal to the record sets nothing and
            // fires no event.
            if (area.Level > HighestAreaCompletedEver)
                SetStat("HighestAreaCompletedEver", area.Level);
            if (area.Level > HighestAreaCompletedOverAllCampaigns)
                SetStat("HighestAreaCompletedOverAllCampaigns", area.Level);
        }

        public void RecordAdWatched()
        {
            // Raises both the per-save count and the saved lifetime total.
            adsWatchedSinceSave++;
            AddToStat("AdsWatched", 1);
        }

        /// <summary>
        /// Null when no ad was watched since the last save.
        /// </summary>
        public Dictionary<string, object> GetAdWatchSaveData()
        {
            if (adsWatchedSinceSave == 0)
                return null;
            // Sends only the count since the last save, under a snake_case key.
            return new Dictionary<string, object> { { "ads_watched", adsWatchedSinceSave } };
        }

        public void ObjectiveStatusUpdated()
        {
            // Overwrites rather than adds, so the stat always equals the handler's current count.
            SetStat("ObjectivesCompleted", parentUser.ObjectiveHandler.CountCompletedObjectives());
        }

        public int CountHeroLevels()
        {
            // Only owned heroes count; the sum is of their levels, not of the heroes.
            return parentUser.HeroHandler.Heroes.Where(hero => hero.Owned).Sum(hero => hero.Level);
        }

        public int GetChestsOpenedByType(int chestTypeID)
        {
            // Chest type 2 reads "ChestsOpenedType2", which the server key "chests_opened_type2"
            // translates to.
            return (int)Stat("ChestsOpenedType" + chestTypeID);
        }

        /// <summary>
        /// The loot count never reads less than the loot the player owns.
        /// </summary>
        public void RunLootStatVerification()
        {
            int owned = parentUser.LootHandler.CurrentLoot.Count;
            // Only raises the count, and only when fewer loot items are recorded than are owned.
            if (Stat("LootAcquired") < owned)
                SetStat("LootAcquired", owned);
        }

        public void UpdateLootAcquiredOffline(List<PremiumItemDef.PremiumItemLoot> loot)
        {
            // Adds one per item in the list.
            AddToStat("LootAcquired", loot.Count);
        }

        /// <summary>
        /// Any nonzero value reads as true.
        /// </summary>
        private bool GetFlag(string statName) { return Stat(statName) != 0; }
        private void SetFlag(string statName, bool value) { SetStat(statName, value ? 1 : 0); }

        public bool ForcedTutorialDone { get { return GetFlag("ForcedTutorialDone"); } set { SetFlag("ForcedTutorialDone", value); } }
        public bool EverSetAutoprogress { get { return GetFlag("EverSetAutoprogress"); } set { SetFlag("EverSetAutoprogress", value); } }
        public bool BuffInventoryShown { get { return GetFlag("BuffInventoryShown"); } set { SetFlag("BuffInventoryShown", value); } }
        public bool AdBonusProtipSeen { get { return GetFlag("AdBonusProtipSeen"); } set { SetFlag("AdBonusProtipSeen", value); } }
        public bool StrixRevived { get { return GetFlag("StrixRevived"); } set { SetFlag("StrixRevived", value); } }

        /// <summary>
        /// Stats are doubles, and these getters truncate them toward zero.
        /// </summary>
        public int Resets { get { return (int)Stat("Resets"); } }
        public int MonsterKills { get { return (int)Stat("MonsterKills"); } }
        public int TreasureChestsOpened { get { return (int)Stat("TreasureChestsOpened"); } }
        public int WipesThisReset { get { return (int)Stat("WipesThisReset"); } }
        public int EscortDeathsThisReset { get { return (int)Stat("EscortDeathsThisReset"); } }
        public int HeroUpgradesPurchasedThisReset { get { return (int)Stat("HeroUpgradesPurchasedThisReset"); } }
        public int RareChestsBoughtPremium { get { return (int)Stat("RareChestsBoughtPremium"); } set { SetStat("RareChestsBoughtPremium", value); } }
        public int RareGenericChestsBoughtPremium { get { return (int)Stat("RareGenericChestsBoughtPremium"); } set { SetStat("RareGenericChestsBoughtPremium", value); } }
        public int HighestAreaCompletedEver { get { return (int)Stat("HighestAreaCompletedEver"); } }
        public int HighestAreaCompletedOverAllCampaigns { get { return (int)Stat("HighestAreaCompletedOverAllCampaigns"); } }
        public int HighestAreaCompletedEverThisCampaign { get { return (int)Stat("HighestAreaCompletedEverThisCampaign"); } set { SetStat("HighestAreaCompletedEverThisCampaign", value); } }
        /// <summary>
        /// Read through an unsigned cast, unlike the other counters.
        /// </summary>
        public uint LastChooseObjectiveTime { get { return (uint)Stat("LastChooseObjectiveTime"); } }
        public double GoldGained { get { return Stat("GoldGained"); } }
        public double HighestGoldHoarded { get { return Stat("HighestGoldHoarded"); } }
        public double SecondsPlayed { get { return Stat("SecondsPlayed"); } }
        public double SecondsSinceReset { get { return Stat("SecondsSinceReset"); } }

        public int ThisResetMonsterKills { get { return (int)Stat("ThisResetMonsterKills"); } }
        public int ThisResetBossKills { get { return (int)Stat("ThisResetBossKills"); } }
        public int ThisResetDistractionsClicked { get { return (int)Stat("ThisResetDistractionsClicked"); } }
        public int ThisResetSilverChestsFound { get { return (int)Stat("ThisResetSilverChestsFound"); } }
        public int ThisResetGoldChestsFound { get { return (int)Stat("ThisResetGoldChestsFound"); } }
        public int ThisResetGemsEarned { get { return (int)Stat("ThisResetGemsEarned"); } }
        public double ThisResetDamageDealt { get { return Stat("ThisResetDamageDealt"); } }
        public double ThisResetDamageTaken { get { return Stat("ThisResetDamageTaken"); } }
        public double ThisResetDamageHealed { get { return Stat("ThisResetDamageHealed"); } }
    }
}
