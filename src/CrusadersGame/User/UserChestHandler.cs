/*
 * Tracks a user's chests as counts per chest type plus server-described chest packs, and applies
 * server responses for chest purchases, code redemptions, premium claims and boss-completion chest
 * awards. Counts arrive through ReadData or the response callbacks and pass through SetChestCount,
 * which stores only positive counts and fires opened or updated events when a count drops or
 * changes. Packs are held in two indexes, one by pack ID and one by chest type, which AddChestPack
 * and ReadChestPacks keep in step. Pack counts come from each pack's remaining chests, and
 * non-pack counts are the total minus those. Server calls go through ServerRequests with
 * callbacks, and CheckBossCompleteChest leaves a waiting flag and a stored callback that
 * AddChestReturned later consumes.
 */
namespace CrusadersGame.User
{
    using CrusadersGame.Defs;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using UnityEngine;
    using UnityGameEngine.Utilities;

    public class UserChestHandler : UserDataHandler
    {
        /// <summary>
        /// Base chest type IDs: the generic rare counts skip both, AddChestReturned files normal
        /// gains under 1 and rare gains under 2, and ChestData falls back to 2 when no type is
        /// given.
        /// </summary>
        public const int BASE_SILVER_CHEST_ID = 1;
        public const int BASE_JEWELED_CHEST_ID = 2;
        /// <summary>
        /// Chest type ID to count; SetChestCount never stores a zero or negative count, so a
        /// missing key means zero.
        /// </summary>
        private Dictionary<int, int> chestCounts = new Dictionary<int, int>();
        /// <summary>
        /// Pack ID to pack; the same objects also sit in chestPacksByChestTypeID, so removals must
        /// touch both.
        /// </summary>
        private Dictionary<int, ChestPack> chestPacks = new Dictionary<int, ChestPack>();
        /// <summary>
        /// Chest type ID to the packs of that type, sorted by ascending PackID after each
        /// ReadChestPacks.
        /// </summary>
        private Dictionary<int, List<ChestPack>> chestPacksByChestTypeID = new Dictionary<int, List<ChestPack>>();
        /// <summary>
        /// Set by CheckBossCompleteChest and cleared as soon as AddChestReturned runs.
        /// </summary>
        private bool waitingForAddChestCall;
        /// <summary>
        /// Receives a map of chest type ID to chests gained and a success flag once the boss chest
        /// request returns.
        /// </summary>
        protected Action<Dictionary<int, int>, bool> addChestCallback;
        /// <summary>
        /// Area passed to the boss chest request; stays -1 until CheckBossCompleteChest is first
        /// called.
        /// </summary>
        private int addChestAreaID = -1;
        /// <summary>
        /// Loot held between SetWaitingBossLoot and AwardWaitingBossLoot, which clears it.
        /// </summary>
        private List<UserLootHandler.ChestLootDetails> waitingBossLootDetails;

        public UserChestHandler(UserData parentUser) : base(parentUser)
        {
        }

        public bool WaitingForAddChestCall
        {
            get { return this.waitingForAddChestCall; }
        }

        /// <summary>
        /// Exposes the live dictionary, so enumerating it while SetChestCount changes it throws
        /// InvalidOperationException.
        /// </summary>
        public IEnumerable<KeyValuePair<int, int>> AllChestCounts
        {
            get { return this.chestCounts; }
        }

        /// <summary>
        /// Yields lazily; each count is the total minus chests left in packs, e.g. 10 held with 4
        /// left in packs yields 6, and types whose packs cover all chests are skipped.
        /// </summary>
        public IEnumerable<KeyValuePair<int, int>> NonPackChestCounts
        {
            get
            {
                foreach (var chestType in this.chestCounts.Keys)
                {
                    var nonPackCount = this.GetChestCount(chestType, PackMode.NonPackChests);
                    if (nonPackCount > 0)
                    {
                        yield return new KeyValuePair<int, int>(chestType, nonPackCount);
                    }
                }
            }
        }

        /// <summary>
        /// Yields each type whose packs still hold chests, with the sum of their remaining chests.
        /// </summary>
        public IEnumerable<KeyValuePair<int, int>> PackChestCounts
        {
            get
            {
                foreach (var chestType in this.chestCounts.Keys)
                {
                    var packCount = this.GetChestCount(chestType, PackMode.PackChests);
                    if (packCount > 0)
                    {
                        yield return new KeyValuePair<int, int>(chestType, packCount);
                    }
                }
            }
        }

        public IEnumerable<ChestPack> ChestPacks
        {
            // Sorted again on each enumeration, so callers get ascending PackID order.
            get { return this.chestPacks.Values.OrderBy(p => p.PackID); }
        }

        public IEnumerable<ChestPack> GetChestPacksByChestTypeID(int chestTypeId)
        {
            // Returns the stored list itself, or an empty sequence for a type with no packs.
            return this.chestPacksByChestTypeID.ContainsKey(chestTypeId) ? this.chestPacksByChestTypeID[chestTypeId] : Enumerable.Empty<ChestPack>();
        }

        /// <summary>
        /// Upserts a pack: a known pack ID is refreshed in place, keeping the same object in
        /// whatever by-type list it was first filed under; a new ID is added to both indexes.
        /// </summary>
        private ChestPack AddChestPack(Dictionary<string, object> details)
        {
            var packID = SafeRead.Int(details, "pack_id");
            if (this.chestPacks.ContainsKey(packID))
            {
                this.chestPacks[packID].ReadFrom(details);
                return this.chestPacks[packID];
            }
            else
            {
                var packData = new ChestPack(details);
                this.chestPacks.Add(packData.PackID, packData);
                if (!this.chestPacksByChestTypeID.ContainsKey(packData.ChestType.ID))
                {
                    this.chestPacksByChestTypeID.Add(packData.ChestType.ID, new List<ChestPack>());
                }
                this.chestPacksByChestTypeID[packData.ChestType.ID].Add(packData);
                return packData;
            }
        }

        /// <summary>
        /// Only types listed under "chests" are set, so a type missing from the data keeps its
        /// earlier count; packs are then synced from the same data.
        /// </summary>
        public override void ReadData(Dictionary<string, object> data)
        {
            Dictionary<string, object> chests = SafeRead.DictStrObj(data, "chests");
            foreach (var c in chests)
            {
                // Keys arrive as strings and are parsed, so a non-numeric key throws a
                // FormatException.
                var _type = Convert.ToInt32(c.Key);
                var _count = Convert.ToInt32(c.Value);
                // Going through SetChestCount rather than writing the dictionary means loaded
                // counts fire the same opened and updated events as live changes.
                SetChestCount(_type, _count);
            }
            ReadChestPacks(data);
        }

        /// <summary>
        /// A full sync that runs only when "chest_packs" is present: every listed pack is upserted,
        /// and any held pack not listed is dropped from both indexes.
        /// </summary>
        private void ReadChestPacks(Dictionary<string, object> data)
        {
            if (data.ContainsKey("chest_packs"))
            {
                var packs = SafeRead.ListDictStrObj(data, "chest_packs");
                var foundPackIDs = new HashSet<int>();
                foreach (var packDetails in packs)
                {
                    var foundPackData = AddChestPack(packDetails);
                    foundPackIDs.Add(foundPackData.PackID);
                }
                // Iterates over a copy of the keys because removing from a dictionary while
                // enumerating its Keys would throw.
                foreach (var stalePackID in this.chestPacks.Keys.ToList())
                {
                    if (!foundPackIDs.Contains(stalePackID))
                    {
                        var stalePackData = chestPacks[stalePackID];
                        chestPacks.Remove(stalePackID);
                        if (chestPacksByChestTypeID.ContainsKey(stalePackData.ChestType.ID))
                        {
                            chestPacksByChestTypeID[stalePackData.ChestType.ID].Remove(stalePackData);
                        }
                    }
                }
                foreach (var packList in chestPacksByChestTypeID.Values)
                {
                    // Subtracting IDs gives ascending order, e.g. comparing 7 with 3 returns 4, so
                    // pack 3 sorts first.
                    packList.Sort(new Comparison<ChestPack>((a, b) => a.PackID - b.PackID));
                }
            }
        }

        /// <summary>
        /// Adds a signed amount to the current count, e.g. 5 plus -2 stores 3, and an amount at or
        /// below minus the current count removes the type.
        /// </summary>
        public void AddChests(int type, int amount)
        {
            int old = 0;
            if (chestCounts.ContainsKey(type))
            {
                old = chestCounts[type];
            }
            SetChestCount(type, old + amount);
        }
        /// <summary>
        /// Every count change funnels through here so that events fire in one place.
        /// </summary>
        public void SetChestCount(int type, int count)
        {
            int old = chestCounts.ContainsKey(type) ? chestCounts[type] : 0;
            if (count > 0)
            {
                if (!chestCounts.ContainsKey(type))
                {
                    chestCounts.Add(type, count);
                }
                chestCounts[type] = count;
            }
            else if (chestCounts.ContainsKey(type))
            {
                chestCounts.Remove(type);
            }
            int after = chestCounts.ContainsKey(type) ? chestCounts[type] : 0;
            // A drop is reported as chests opened, e.g. 5 to 3 fires opened with 2; any change
            // also fires an update, and setting 0 on a missing type fires nothing.
            if (old > after)
            {
                this.parentUser.EventDispatcher.FireGenericChestOpened(type, old - after);
            }
            if (after != old)
            {
                this.parentUser.EventDispatcher.FireChestsUpdated(type);
            }
        }
        public void ShowChestCompensationDialog(Dictionary<string, object> chestData)
        {
        }

        /// <summary>
        /// Sums counts for defined chest types whose definition lacks a true "premium" flag; held
        /// types with no definition are not counted.
        /// </summary>
        public int TotalNormalChestCount
        {
            get
            {
                var count = 0;
                var chestDefs = CrusadersGameDataSet.Instance.GetAllChestTypeDefines();
                foreach (var defData in chestDefs)
                {
                    if (this.chestCounts.ContainsKey(defData.ID))
                    {
                        if (!defData.Details.ContainsKey("premium") || !SafeRead.Bool(defData.Details, "premium"))
                        {
                            count += this.chestCounts[defData.ID];
                        }
                    }
                }
                return count;
            }
        }

        /// <summary>
        /// Sums counts for premium chest types, leaving out the two base types even if flagged
        /// premium.
        /// </summary>
        public int GenericRareChestsCount
        {
            get
            {
                var count = 0;
                var chestDefs = CrusadersGameDataSet.Instance.GetAllChestTypeDefines();
                foreach (var defData in chestDefs)
                {
                    if (defData.ID == BASE_JEWELED_CHEST_ID || defData.ID == BASE_SILVER_CHEST_ID)
                    {
                        continue;
                    }
                    if (this.chestCounts.ContainsKey(defData.ID))
                    {
                        if (defData.Details.ContainsKey("premium") && SafeRead.Bool(defData.Details, "premium"))
                        {
                            count += this.chestCounts[defData.ID];
                        }
                    }
                }
                return count;
            }
        }

        /// <summary>
        /// Same filter as GenericRareChestsCount, but the figures come from the stat handler's
        /// opened totals rather than current counts.
        /// </summary>
        public int GenericRareChestsOpenedCount
        {
            get
            {
                var count = 0;
                var chestDefs = CrusadersGameDataSet.Instance.GetAllChestTypeDefines();
                foreach (var defData in chestDefs)
                {
                    if (defData.ID == BASE_JEWELED_CHEST_ID || defData.ID == BASE_SILVER_CHEST_ID)
                    {
                        continue;
                    }
                    if (defData.Details.ContainsKey("premium") && SafeRead.Bool(defData.Details, "premium"))
                    {
                        count += this.parentUser.StatHandler.GetChestsOpenedByType(defData.ID);
                    }
                }
                return count;
            }
        }

        public long TotalNormalChestsOpenedCount
        {
            get
            {
                return 0;
            }
        }

        public enum PackMode
        {
            AllChests, NonPackChests, PackChests
        }

        /// <summary>
        /// NonPackChests is AllChests minus PackChests and can go below zero if packs report more
        /// remaining chests than the stored count.
        /// </summary>
        public int GetChestCount(int type, PackMode mode)
        {
            if (mode == PackMode.AllChests)
            {
                return this.chestCounts.ContainsKey(type) ? this.chestCounts[type] : 0;
            }
            else if (mode == PackMode.NonPackChests)
            {
                return this.GetChestCount(type, PackMode.AllChests) - this.GetChestCount(type, PackMode.PackChests);
            }
            else if (mode == PackMode.PackChests)
            {
                return this.GetChestPacksByChestTypeID(type).Sum(p => p.ChestsRemaining);
            }
            // Reached only for values outside the three named modes, such as a cast integer.
            return 0;
        }
        /// <summary>
        /// Upserts a single pack only when "pack_details" is a non-empty dictionary; unlike
        /// ReadChestPacks it removes no stale packs.
        /// </summary>
        public void ReadPackDetails(Dictionary<string, object> details)
        {
            if (details.ContainsKey("pack_details") && details["pack_details"] is Dictionary<string, object>)
            {
                var packDetails = SafeRead.DictStrObj(details, "pack_details");
                if (packDetails.Count > 0)
                {
                    AddChestPack(packDetails);
                }
            }
        }

        /// <summary>
        /// Sorts a copy of the counts by ascending type ID; an index past the end is clamped to the
        /// last entry, e.g. counts {5:2, 1:7} with index 9 returns type 5 with count 2.
        /// </summary>
        public ChestCount GetChestCountByIndex(int index)
        {
            if (index >= chestCounts.Count)
                index = chestCounts.Count - 1;

            List<KeyValuePair<int, int>> chestList = chestCounts.ToList();
            chestList.Sort(delegate (KeyValuePair<int, int> p1, KeyValuePair<int, int> p2)
            {
                return p1.Key - p2.Key;
            });

            return new ChestCount(chestList[index].Key, chestList[index].Value);
        }

        /// <summary>
        /// One pack of chests of a single type as described by the server, with its progress and
        /// guaranteed loot.
        /// </summary>
        public class ChestPack
        {
            public int PackID;
            public ChestTypeDef ChestType;
            public int TotalChests;
            public int OpenedChests;
            public Dictionary<string, object> GuaranteedLoot;

            public ChestPack(Dictionary<string, object> details)
            {
                ReadFrom(details);
            }

            /// <summary>
            /// E.g. 10 total and 3 opened leaves 7.
            /// </summary>
            public int ChestsRemaining
            {
                get { return this.TotalChests - this.OpenedChests; }
            }

            /// <summary>
            /// Overwrites every field, including PackID, from the server data.
            /// </summary>
            public void ReadFrom(Dictionary<string, object> details)
            {
                this.PackID = SafeRead.Int(details, "pack_id");
                this.ChestType = CrusadersGameDataSet.Instance.GetChestTypeDefByID(SafeRead.Int(details, "chest_type_id"));
                this.TotalChests = SafeRead.Int(details, "total_chests");
                this.OpenedChests = SafeRead.Int(details, "opened_chests");
                this.GuaranteedLoot = SafeRead.DictStrObj(details, "guaranteed_loot");
            }
        }

        /// <summary>
        /// Type ID and count pair returned by GetChestCountByIndex.
        /// </summary>
        public struct ChestCount
        {
            public readonly int ChestTypeID;
            public int Count;

            public ChestCount(int type, int count)
            {
                ChestTypeID = type;
                Count = count;
            }
        }

        /// <summary>
        /// Handles a loot response: null details or empty loot only log and return, so the callback
        /// is not called in those cases.
        /// </summary>
        protected void ChestLootReturned(Dictionary<string, object> details, Action<List<UserLootHandler.ChestLootDetails>> callback = null, int chestTypeId = -1)
        {
            if (details == null)
            {
                Debug.Log("ERROR: No chests to open?");
                return;
            }

            List<Dictionary<string, object>> lootDetails = SafeRead.ListDictStrObj(details, "loot_details");

            if (lootDetails == null || lootDetails.Count <= 0)
            {
                Debug.Log("ERROR: NO LOOT!!!");
                return;
            }

            List<UserLootHandler.ChestLootDetails> ret = this.parentUser.LootHandler.ProcessChestLoot(lootDetails);

            // Do the callback
            if (callback != null)
                callback(ret);

            // The count is only synced when the caller gave a chest type and the server sent a
            // remaining count; RedeemCode passes neither type, so its counts are left alone.
            if (details.ContainsKey("chests_remaining") && chestTypeId != -1)
            {
                var chestsRemaining = SafeRead.Int(details, "chests_remaining");

                ChestTypeDef chestType = CrusadersGameDataSet.Instance.GetChestTypeDefByID(chestTypeId);
                SetChestCount(chestTypeId, SafeRead.Int(details, "chests_remaining"));
                this.parentUser.EventDispatcher.FireGenericChestUpdated(chestTypeId);
            }
        }

        /// <summary>
        /// Wraps the raw shop response in ChestShopData and passes showDialog through unchanged.
        /// </summary>
        public void GetShop(ShopDataHandler callback, bool showDialog)
        {
            ServerRequests.Instance.GetShop(delegate (Dictionary<string, object> details)
            {
                callback(new ChestShopData(details), showDialog);
            });
        }

        public delegate void ShopDataHandler(ChestShopData e, bool show);

        /// <summary>
        /// One shop entry parsed from server data, with defaults for optional keys.
        /// </summary>
        public struct ChestData
        {
            public readonly int ItemID;
            public readonly int ChestTypeID;
            public readonly int EventID;
            public readonly int Cost;
            public readonly string Name;
            public readonly string Description;
            public readonly bool Rubies;
            public readonly bool Tokens;
            public readonly int RareChestCount;
            public readonly int AddActiveBuffID;
            public readonly int NumShiny;
            public ChestData(Dictionary<string, object> data)
            {
                // Missing optional IDs default to -1, meaning none.
                ItemID = data.ContainsKey("item_id") ? SafeRead.Int(data, "item_id") : -1;
                EventID = data.ContainsKey("event_id") ? SafeRead.Int(data, "event_id") : -1;
                ChestTypeID = data.ContainsKey("chest_type_id") ? SafeRead.Int(data, "chest_type_id") : BASE_JEWELED_CHEST_ID;
                Cost = SafeRead.Int(data, "cost");
                Name = SafeRead.GetString(data, "name");
                Description = SafeRead.GetString(data, "description");
                Rubies = data.ContainsKey("rubies") ? SafeRead.Bool(data, "rubies") : false;
                Tokens = data.ContainsKey("tokens") ? SafeRead.Bool(data, "tokens") : false;
                RareChestCount = SafeRead.Int(data, "rare_chest_count");
                AddActiveBuffID = data.ContainsKey("add_buff_id") ? SafeRead.Int(data, "add_buff_id") : -1;
                NumShiny = data.ContainsKey("shiny_count") ? SafeRead.Int(data, "shiny_count") : 0;
            }
        }

        public struct ChestShopData
        {
            public readonly List<ChestData> Items;

            /// <summary>
            /// Items is always a list, empty when data is null.
            /// </summary>
            public ChestShopData(Dictionary<string, object> data)
            {
                CrusadersGameDataSet.LocalizeKeys(new List<string>() { "name", "description" }, data);
                Items = new List<ChestData>();
                if (data == null)
                    return;
                var items = SafeRead.ListDictStrObj(data, "items");

                for (int i = 0; i < items.Count; ++i)
                    Items.Add(new ChestData(items[i]));
            }
        }

        /// <summary>
        /// Redeems a code and hands any returned loot to the callback through ChestLootReturned.
        /// </summary>
        public void RedeemCode(string code, Action<List<UserLootHandler.ChestLootDetails>> callback)
        {
            ServerRequests.Instance.RedeemCode(code, delegate (Dictionary<string, object> details)
            {
                ChestLootReturned(details, callback);
            });
        }

        /// <summary>
        /// Captures chestTypeID so the callback knows which count to set from the response.
        /// </summary>
        public void BuyJeweledChest(Action<bool, List<UserLootHandler.ChestLootDetails>> buyCallback, int chestTypeID, int count)
        {
            ServerRequests.Instance.BuySoftCurrencyChest(delegate (Dictionary<string, object> details)
            {
                this.BuyChestsCallback(chestTypeID, details, buyCallback);
            }, chestTypeID, count);
        }

        /// <summary>
        /// The shop callback is always called once, with success false when details are null or
        /// "okay" is false, and its loot list is always null.
        /// </summary>
        protected void BuyChestsCallback(int chestTypeID, Dictionary<string, object> details, Action<bool, List<UserLootHandler.ChestLootDetails>> shopcallback)
        {
            bool success = false;

            if (details != null)
            {
                success = SafeRead.Bool(details, "okay");
                Debug.Log("Purchase complete!!!");
                foreach (var then in details)
                {
                    Debug.Log("Details! Key : " + then.Key + " => " + then.Value);
                }
                if (success)
                {
                    ChestTypeDef chestType = CrusadersGameDataSet.Instance.GetChestTypeDefByID(chestTypeID);
                    int oldRubyCount = this.parentUser.RedRubies;
                    int oldCount = this.GetChestCount(chestTypeID, PackMode.AllChests);

                    // The response's chest_count is applied after ReadActions, so it sets the
                    // final count for this type in this handler.
                    this.parentUser.ReadActions(details);
                    SetChestCount(chestTypeID, SafeRead.Int(details, "chest_count"));
                    this.parentUser.RedRubies = SafeRead.Int(details, "currency_remaining");
                    this.parentUser.RedRubiesSpent = SafeRead.Int(details, "currency_spent");
                    this.parentUser.EventDispatcher.FireRareChestsUpdated();
                    this.parentUser.EventDispatcher.FireBoughtNewChest();
                }
            }

            if (shopcallback != null)
                shopcallback(success, null);
        }
        /// <summary>
        /// Unlike BuyJeweledChest, the response does not set a chest count here; only ReadActions
        /// applies its changes.
        /// </summary>
        public void BuyEventJeweledChest(int chestType, int count, Action<bool, List<UserLootHandler.ChestLootDetails>> buyCallback)
        {
            ServerRequests.Instance.BuySoftCurrencyChest(delegate (Dictionary<string, object> details)
            {
                this.BuyEventChestsCallback(details, buyCallback);
            }, chestType, count);
        }

        protected void BuyEventChestsCallback(Dictionary<string, object> details, Action<bool, List<UserLootHandler.ChestLootDetails>> shopcallback)
        {
            bool success = false;

            if (details != null)
            {
                success = SafeRead.Bool(details, "okay");
                this.parentUser.ReadActions(details);
                // Fires even when "okay" is false, as long as details came back.
                this.parentUser.EventDispatcher.FireBoughtNewChest();
            }

            if (shopcallback != null)
                shopcallback(success, null);
        }

        /// <summary>
        /// Asks the server to claim premium items and passes the response to PremiumItemsClaimed.
        /// </summary>
        public void ClaimPremium(Action<bool, List<UserLootHandler.ChestLootDetails>> buyCallback)
        {
            ServerRequests.Instance.ClaimPremium(delegate (Dictionary<string, object> details)
            {
                this.PremiumItemsClaimed(details, buyCallback);
            });
        }

        /// <summary>
        /// Packs are synced before anything else, and the jeweled count is read before ReadActions
        /// so the later stat increase measures the whole change.
        /// </summary>
        public void PremiumItemsClaimed(Dictionary<string, object> details, Action<bool, List<UserLootHandler.ChestLootDetails>> callback)
        {
            List<UserLootHandler.ChestLootDetails> lootDetails = null;
            bool success = false;
            if (details != null)
            {
                ReadChestPacks(details);
                var oldCount = GetChestCount(BASE_JEWELED_CHEST_ID, PackMode.AllChests);

                this.parentUser.ReadActions(details);

                success = SafeRead.Bool(details, "okay");
                if (success)
                {
                    this.parentUser.RedRubies = SafeRead.Int(details, "rubies_remaining");
                    // The server's remaining rare chest count replaces the jeweled count outright.
                    SetChestCount(BASE_JEWELED_CHEST_ID, SafeRead.Int(details, "rare_chests_remaining"));
                    this.parentUser.EventDispatcher.FireRareChestsUpdated();
                    this.parentUser.EventDispatcher.FireBoughtNewChest();

                    List<Dictionary<string, object>> lootList = SafeRead.ListDictStrObj(details, "loot_details");
                    if (lootList != null && lootList.Count > 0)
                    {
                        lootDetails = this.parentUser.LootHandler.ProcessChestLoot(lootList);
                    }
                    if (details.ContainsKey("promotions"))
                    {
                        // Reset comes before the read so promotions absent from the new data are
                        // not kept.
                        this.parentUser.PromotionHandler.ResetData();
                        this.parentUser.PromotionHandler.ReadData(details);
                    }
                    if (details.ContainsKey("package_deals"))
                    {
                        this.parentUser.PackageDealsHandler.ReadData(details);
                        this.parentUser.PackageDealsHandler.UpdateNotifications();
                    }
                    if (details.ContainsKey("claimed_premium_item_ids"))
                    {
                        List<int> ids = SafeRead.ListInt(details, "claimed_premium_item_ids");
                        int itemId = ids[0];

                        PremiumItemDef itemDef = CrusadersGameDataSet.Instance.GetPremiumItemDefByID(itemId);
                    }

                    // Adds the change in jeweled chests, e.g. 3 before and 8 after adds 5; a drop
                    // would subtract.
                    this.parentUser.StatHandler.RareChestsBoughtPremium += GetChestCount(BASE_JEWELED_CHEST_ID, PackMode.AllChests) - oldCount;
                }
            }

            if (callback != null)
                callback(success, lootDetails);
        }

        /// <summary>
        /// Order matters: callback, flag and area are stored before the request is sent, and a
        /// second call before the reply replaces the stored callback.
        /// </summary>
        public void CheckBossCompleteChest(int level, Action<Dictionary<int, int>, bool> callback = null)
        {
            this.addChestCallback = callback;
            this.waitingForAddChestCall = true;
            this.addChestAreaID = level;
            this.parentUser.ForceSave(SaveForChest);
            ServerRequests.Instance.CheckBossCompleteChest(this.addChestAreaID, this.AddChestReturned);
        }

        public void SetWaitingBossLoot(List<UserLootHandler.ChestLootDetails> lootDetails)
        {
            this.waitingBossLootDetails = lootDetails;
        }
        public List<UserLootHandler.ChestLootDetails> GetWaitingBossLoot()
        {
            return this.waitingBossLootDetails;
        }
        public void AwardWaitingBossLoot()
        {
            this.waitingBossLootDetails = null;
        }

        private void SaveForChest(bool success)
        {
            if (success)
            {
            }
        }

        public override void SaveFinished(Dictionary<string, object> details)
        {
            base.SaveFinished(details);
        }

        /// <summary>
        /// Clears the waiting flag first so it is reset on every reply, including the failure path
        /// below.
        /// </summary>
        private void AddChestReturned(Dictionary<string, object> details)
        {
            this.waitingForAddChestCall = false;

            var chests = SafeRead.DictStrObj(details, "chest_details");
            Dictionary<int, int> ret = new Dictionary<int, int>();

            // With neither gain key present the callback gets an empty map and false, and the
            // response's actions are not read.
            if (chests == null || (!chests.ContainsKey("normal_chests_gained") && !chests.ContainsKey("rare_chests_gained")))
            {
                if (this.addChestCallback != null)
                {
                    this.addChestCallback(ret, false);
                }
                Debug.LogWarning("Error: chest_details returned false when trying to add a chest. Check error log!");
                return;
            }

            bool processedNormalOK = true;
            if (chests.ContainsKey("normal_chests_gained") == true)
            {
                // The normal gain is recorded even when zero, while the rare gain is only recorded
                // when above zero, e.g. 0 normal and 2 rare gives {1:0, 2:2}.
                ret[BASE_SILVER_CHEST_ID] = SafeRead.Int(chests, "normal_chests_gained");
            }

            if (chests.ContainsKey("rare_chests_gained") == true && SafeRead.Int(chests, "rare_chests_gained") > 0)
            {
                ret[BASE_JEWELED_CHEST_ID] = SafeRead.Int(chests, "rare_chests_gained");
            }

            // The callback runs before ReadActions, so it sees the state from before this
            // response's actions are applied.
            if (this.addChestCallback != null)
            {
                this.addChestCallback(ret, processedNormalOK);
            }

            this.parentUser.ReadActions(details);
        }
    }
}
