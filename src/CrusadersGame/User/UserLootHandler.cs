/*
 * Keeps a user's equipped and owned loot in step with the live campaign, and turns server chest
 * responses into awards. ReadData rebuilds currentLoot and inventoryLoot from saved data.
 * InitActive then applies effects for campaign-wide loot and for each hero whose equipment should
 * be active. Bench events and the Enable/Disable methods switch a hero's loot effects through
 * SetHeroLootState, which records per-hero state so effects are applied or removed only on a
 * change. Chest opening sends a gold figure to the server, parses each returned entry into a
 * ChestLootDetails, and applies it through AddChestLoot, either at once or later through
 * AddChestLoots.
 */
namespace CrusadersGame.User
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using UnityEngine;
    using UnityGameEngine;
    using UnityGameEngine.Data;
    using UnityGameEngine.Utilities;

    using CrusadersGame.Defs;
    using CrusadersGame.Dialogs;
    using CrusadersGame.Effects;
    using CrusadersGame.GameScreen;

    /// <summary>
    /// Effects created for each loot ID are kept in effectsByLootId so that RemoveLootEffects can
    /// unapply them and UpdateLootBonus can refresh their multiplier when gild or enchant values
    /// change.
    /// </summary>
    public class UserLootHandler : UserDataHandler
    {
        #region Inner Types

        private enum LootEffectType
        {
            Effect,
        }

        private struct ActiveLootEffect
        {
            public LootEffectType Type;
            public object EffectObject;
        }

        /// <summary>
        /// The default value has LootActivated false, so a hero with no recorded entry counts as
        /// having inactive equipment.
        /// </summary>
        private struct HeroActivatedState
        {
            public bool LootActivated;
        }

        /// <summary>
        /// One award parsed from a single server loot entry; it carries both the amounts to grant,
        /// read by AddChestLoot, and the card text and graphic that describe the award.
        /// </summary>
        public class ChestLootDetails : ChestCardDef
        {
            #region Properties

            public double AddGoldAmount { get; internal set; }
            public int AddLootID { get; internal set; }
            public int RemoveLootID { get; internal set; }
            public int DisenchantLootID { get; internal set; }
            public int AddBuffID { get; internal set; }
            public int AddActiveBuffID { get; internal set; }
            public bool IsChest { get; internal set; }
            public int ChestTypeDefID { get; internal set; }
            public int ClaimHeroID { get; internal set; }
            public int ChestCount { get; internal set; }
            public int AddSoftCurrencyAmount { get; internal set; }
            public int AddChestID { get; internal set; }
            public int AddFamiliarID { get; internal set; }
            public int AddBuffAmount { get; internal set; }
            #endregion Properties

            #region Methods

            /// <summary>
            /// Sets defaults for every award field; the public constructor does not chain to this
            /// one, so properties it never sets keep their type defaults (0, false or null) rather
            /// than these values.
            /// </summary>
            private ChestLootDetails( )
            {
                this.CardRarity = Rarity.Common;
                this.ChestCardType = CardType.Gold;
                this.CardShininess = Shininess.Bronze;
                this.IsChest = false;
                this.ChestTypeDefID = 0;
                this.ChestCount = 0;
                this.AddGoldAmount = 0;
                this.AddLootID = 0;
                this.RemoveLootID = 0;
                this.DisenchantLootID = 0;
                this.AddBuffID = 0;
                this.AddBuffAmount = 1;
                this.AddSoftCurrencyAmount = 0;
                this.AddChestID = 0;
                this.CardLootAction = "none";
            }

            /// <summary>
            /// LootAction parser.
            /// </summary>
            /// <param name="data">Loot data</param>
            public ChestLootDetails(ActiveCampaignData activeCampaign, Dictionary<string, object> data)
            {
                // Each key is tested in turn and is not exclusive, so one entry can set several
                // award fields; each later CopyDetails call, and the gold block near the end,
                // overwrites the card display fields set by earlier ones.
                this.CardLootAction = data.ContainsKey("loot_action") ? SafeRead.GetString(data, "loot_action") : string.Empty;

                if (data.ContainsKey("rarity")) 
                {
                    // A rarity value that ReadEnum cannot map falls back to Common.
                    this.CardRarity = DataDef.ReadEnum<Rarity>(SafeRead.Int(data, "rarity"), Rarity.Common);
                }

                if (this.CardLootAction == "generic_chest")
                {
                    // For generic_chest the entry's count is passed to the chest type so the card
                    // can describe the quantity.
                    this.ChestTypeDefID = SafeRead.Int(data, "chest_type_id");

                    this.ChestCount = SafeRead.Int(data, "count");

                    ChestTypeDef ctd = CrusadersGameDataSet.Instance.GetChestTypeDefByID(this.ChestTypeDefID);

                    if (ctd == null)
                    {   // This should only happen if someone has cheated a prelaunch version of the game and gained a chest that was meant to be added at launch, but we shouldn't crash out
                        GameDialogs.Instance.ShowPrettyMessageBox("Looks like you are trying to redeem a code for a new type of chest. Please reload you game to see the new chest!", "OK", "Got it!");
                        this.CardLootAction = "none";
                        this.AddGoldAmount = 0;
                        this.ChestCardType = CardType.Gold;
                        this.CardName = "Reload!";
                        this.CardDescription = "Reload for A new Chest!";
                        this.CardTitle = "Reload the Game!";
                        this.CardGraphic = 1013;
                    }
                    else
                    {
                        this.CopyDetails(ctd.GetChestCardDef(activeCampaign, this.ChestCount));
                    }
                }

                // Like the other lookups below, the definition result is used without a null
                // check, so an unknown ID leads to a null dereference here.
                if (this.CardLootAction == "unlock_hero")
                {
                    this.ClaimHeroID = SafeRead.Int(data, "hero_id");

                    HeroDef hd = CrusadersGameDataSet.Instance.GetHeroDefByID(this.ClaimHeroID);

                    this.CopyDetails(hd.GetChestCardDef(activeCampaign));
                }

                // Chest-found events fire while parsing, before AddChestLoot grants the chests;
                // count defaults to 1 when absent, and only IDs 1 and 2 fire an event.
                if (data.ContainsKey("add_chest"))
                {
                    this.AddChestID = SafeRead.Int(data, "add_chest");
                    this.ChestCount = (data.ContainsKey("count")) ? SafeRead.Int(data, "count") : 1;

                    if (this.AddChestID == 1)
                    {
                        activeCampaign.UserData.EventDispatcher.FireSilverChestsFound(this.ChestCount);
                    }
                    else if (this.AddChestID == 2)
                    {
                        activeCampaign.UserData.EventDispatcher.FireGoldChestsFound(this.ChestCount);
                    }
                }

                if (data.ContainsKey("add_soft_currency"))
                {
                    this.AddSoftCurrencyAmount = SafeRead.Int(data, "add_soft_currency");
                    // The rubies-found event also fires at parse time; the currency itself is
                    // added later in AddChestLoot.
                    activeCampaign.UserData.EventDispatcher.FireRedRubiesFound(this.AddSoftCurrencyAmount);
                }

                if (data.ContainsKey("add_item_id"))
                {
                    this.AddLootID = SafeRead.Int(data, "add_item_id");
                    LootDef ld = CrusadersGameDataSet.Instance.GetLootDefByID(this.AddLootID);
                    this.CopyDetails(ld.GetChestCardDef(activeCampaign));
                }

                if (data.ContainsKey("remove_item_id"))
                {
                    // Only the ID is stored here; the card shown for a removal comes from whatever
                    // other key in the same entry set it.
                    this.RemoveLootID = SafeRead.Int(data, "remove_item_id");
                }

                if (data.ContainsKey("disenchant_item_id"))
                {
                    this.DisenchantLootID = SafeRead.Int(data, "disenchant_item_id");
                    LootDef ld = CrusadersGameDataSet.Instance.GetLootDefByID(this.DisenchantLootID);
                    this.CopyDetails(ld.GetChestCardDef(activeCampaign));
                }

                if (data.ContainsKey("add_inventory_buff_id"))
                {
                    this.AddBuffID = SafeRead.Int(data, "add_inventory_buff_id");
                    // Count defaults to 1 when absent and is shared with add_chest, so an entry
                    // holding both keys uses the same count for each.
                    this.AddBuffAmount = (data.ContainsKey("count")) ? SafeRead.Int(data, "count") : 1;
                    BuffDef bd = CrusadersGameDataSet.Instance.GetBuffDefByID(this.AddBuffID);
                    this.CopyDetails(bd.GetChestCardDef(activeCampaign));
                }

                if (data.ContainsKey("recover_inventory_buff"))
                {
                    // Recovery reuses AddBuffID, so AddChestLoot adds the recovered buffs to
                    // inventory exactly as it does for add_inventory_buff_id; only the flip
                    // message differs, e.g. count 3 of a buff named X gives "3x X recovered from
                    // this upgrade.".
                    Dictionary<string, object> recoverBuff = SafeRead.DictStrObj(data, "recover_inventory_buff");
                    this.AddBuffID     = SafeRead.Int(recoverBuff, "id");
                    // The null test guards the count lookup; when no count is present the amount
                    // is 1.
                    this.AddBuffAmount = (recoverBuff != null && recoverBuff.ContainsKey("count")) ? SafeRead.Int(recoverBuff, "count") : 1;
                    BuffDef bd         = CrusadersGameDataSet.Instance.GetBuffDefByID(this.AddBuffID);
                    this.FlipMessage   = string.Format("{0}x {1} recovered from this upgrade.", this.AddBuffAmount, bd.Name);
                }

                if (data.ContainsKey("add_buff_id"))
                {
                    this.AddActiveBuffID = SafeRead.Int(data, "add_buff_id");
                    BuffDef bd = CrusadersGameDataSet.Instance.GetBuffDefByID(this.AddActiveBuffID);
                    this.CopyDetails(bd.GetChestCardDef(activeCampaign));
                }

                if (data.ContainsKey("add_familiar_id"))
                {
                    this.AddFamiliarID = SafeRead.Int(data, "add_familiar_id");
                    FamiliarDef fd = CrusadersGameDataSet.Instance.GetFamiliarDefByID(this.AddFamiliarID);
                    this.CopyDetails(fd.GetChestCardDef());
                }

                if (data.ContainsKey("add_gold_amount"))
                {
                    // Gold is parsed as a double and the card is rebuilt from scratch, overriding
                    // any card copied by the keys above.
                    this.AddGoldAmount = SafeRead.Double(data, "add_gold_amount");

                    this.ChestCardType = CardType.Gold;
                    this.CardName = "Gold";
                    this.CardDescription = "A hefty bag of gold!";
                    this.CardTitle = "Gain " + Utils.FormatBigNumber(this.AddGoldAmount) + " Gold Coins";
                    this.CardGraphic = 212;

                    // Thresholds are strict and checked from largest down; for example 5,000,000
                    // gold is not above 100 B but is above 100 K, so it takes 214, while exactly
                    // 1000 keeps the base graphic 212.
                    if (this.AddGoldAmount > 100000000000000)    // > 100 T
                    {
                        this.CardGraphic = 217;
                    }
                    else if (this.AddGoldAmount > 100000000000)  // > 100 B
                    {
                        this.CardGraphic = 216;
                    }
                    else if (this.AddGoldAmount > 100000000)     // > 100 M
                    {
                        this.CardGraphic = 215;
                    }
                    else if (this.AddGoldAmount > 100000)        // > 100 K
                    {
                        this.CardGraphic = 214;
                    }
                    else if (this.AddGoldAmount > 1000)          // > 1 K
                    {
                        this.CardGraphic = 213;
                    }

                }

                if (data.ContainsKey("disenchant_amount"))
                {
                    this.CardDisenchantPoints = SafeRead.Int(data, "disenchant_amount");
                }

                // Shininess changes only when gilded is true and a gild_level is present; the
                // level is cast directly to the Shininess enum.
                if (data.ContainsKey("gilded") && SafeRead.Bool(data, "gilded") && data.ContainsKey("gild_level"))
                {
                    this.CardShininess = (Shininess)SafeRead.Int(data, "gild_level");
                }
            }
            #endregion Methods
        }
        #endregion Inner Types

        // Setup
        private CrusadersGameController controller;
        /// <summary>
        /// Gates SetHeroLootState: true between InitActive and ResetActive, so bench events outside
        /// an active session change nothing.
        /// </summary>
        private bool inited;

        // Loot we have
        private List<LootDef> currentLoot = new List<LootDef>();
        private List<LootDef> inventoryLoot = new List<LootDef>();

        /// <summary>
        /// Last loot state applied per hero, compared against the requested state so effects are
        /// not added or removed twice.
        /// </summary>
        private Dictionary<Hero, HeroActivatedState> heroEquipmentActivated = new Dictionary<Hero, HeroActivatedState>();

        // Effects applied from loot
        private Dictionary<int, List<Effect>> effectsByLootId = new Dictionary<int, List<Effect>>();

        /// <summary>
        /// Effects created per loot ID; RemoveLootEffects clears a list but keeps its key, so
        /// UpdateLootBonus on removed loot finds an empty list and does nothing.
        /// </summary>
        public UserLootHandler(UserData parentUser) : base(parentUser)
        {
        }

        #region Properties
        
        public List<LootDef> CurrentLoot
        {
            get { return this.currentLoot; }
        }
        
        public LootDef GetLootByID(int lootId)
        {
            // Returns the first equipped loot with this ID, or null when none matches.
            return this.currentLoot.FirstOrDefault(l => l.ID == lootId);
        }
        
        public List<LootDef> InventoryLoot { get { return this.inventoryLoot; } }
        #endregion Properties
        #region Methods
        public override void Setup()
        {
            // Both bench handlers recompute from hero.ShouldApplyEquipment rather than assuming a
            // direction.
            this.parentUser.ActiveCampaignData.EventDispatcher.HeroBenched += this.HeroBenched;
            this.parentUser.ActiveCampaignData.EventDispatcher.HeroUnbenched += this.HeroUnbenched;
        }

        public override void ReadData(Dictionary<string, object> data)
        {
            // Without a loot key both lists are left untouched; with one they are fully rebuilt.
            if (!data.ContainsKey("loot"))
            {
                return;
            }

            this.currentLoot.Clear();
            this.inventoryLoot.Clear();

            List<Dictionary<string, object>> lootList = SafeRead.ListDictStrObj(data, "loot");
            foreach (Dictionary<string, object> lootData in lootList)
            {
                // Missing fields become -1; entries with no hero ID are skipped entirely.
                int heroID   = (lootData.ContainsKey("hero_id")) ? SafeRead.Int(lootData, "hero_id") : -1;
                int slotID   = (lootData.ContainsKey("slot_id")) ? SafeRead.Int(lootData, "slot_id") : -1;
                int rarityID = (lootData.ContainsKey("rarity")) ? SafeRead.Int(lootData, "rarity") : -1;
                
                if (heroID == -1)
                {
                    continue;
                }

                LootDef lootDef = LootDef.GetLootByHSR(heroID, slotID, rarityID);

                if (lootDef == null)
                {
                    Debug.LogWarning("Loading loot def returned null!");
                    continue;
                }

                // The user's state is written into the result of Copy rather than into the
                // definition that GetLootByHSR returned.
                lootDef = lootDef.Copy();

                lootDef.ReadUserData(lootData);
                this.currentLoot.Add(lootDef);

                // Each key in found is a rarity number and its value is a count; keys that do not
                // parse as integers, or that match no definition, are skipped, and each match adds
                // a copied definition to inventoryLoot.
                Dictionary<string, object> foundLoot = SafeRead.DictStrObj(lootData, "found");
                foreach (KeyValuePair<string, object> kvp in foundLoot)
                {
                    rarityID = 0;
                    if (int.TryParse(kvp.Key, out rarityID))
                    {
                        lootDef = LootDef.GetLootByHSR(heroID, slotID, rarityID);
                        if (lootDef == null)
                        {
                            continue;
                        }

                        lootDef = lootDef.Copy();
                        lootDef.Count = SafeRead.Int(foundLoot, kvp.Key);
                        this.inventoryLoot.Add(lootDef);
                    }
                }
            }
        }

        public override void InitActive(CrusadersGameController controller)
        {
            // inited must be true before the loops, or SetHeroLootState would return without
            // applying anything.
            this.controller = controller;
            this.inited = true;

            foreach (LootDef loot in this.currentLoot)
            {
                // HeroID 0 marks campaign-wide loot, whose effects target the campaign; hero loot
                // is handled per hero below.
                if (loot.HeroID == 0)
                {
                    this.AddLootEffects(loot);
                }
            }

            foreach (Hero hero in this.parentUser.HeroHandler.Heroes)
            {
                this.SetHeroLootState(hero, hero.ShouldApplyEquipment);
            }
        }

        public override void ResetActive(CrusadersGameController controller)
        {
            foreach (LootDef loot in this.currentLoot)
            {
                if (loot.HeroID == 0)
                {
                    // Only campaign-wide loot is removed here; hero loot is removed through
                    // SetHeroLootState in the next loop.
                    this.RemoveLootEffects(loot);
                }
            }

            foreach (Hero hero in this.parentUser.HeroHandler.Heroes)
            {
                this.SetHeroLootState(hero, false);
            }
            // Cleared last, because SetHeroLootState above returns early once inited is false and
            // would leave hero effects applied.
            this.inited = false;
        }

        public override void ResetData()
        {
            // Only the activation record is cleared; applied effects and effectsByLootId are left
            // unchanged.
            this.heroEquipmentActivated.Clear();
        }
        
        private void HeroBenched(ActiveCampaignData act, Hero hero)
        {
            this.SetHeroLootState(hero, hero.ShouldApplyEquipment);
        }

        private void HeroUnbenched(ActiveCampaignData act, Hero hero)
        {
            this.SetHeroLootState(hero, hero.ShouldApplyEquipment);
        }

        private void SetHeroLootState(Hero hero, bool lootActive)
        {
            if (!this.inited)
            {
                return;
            }

            bool updateLootActivationState = false;
            // An unrecorded hero counts as inactive, so asking to deactivate a new hero does
            // nothing, while asking to activate applies all its loot.
            UserLootHandler.HeroActivatedState activatedState = (this.heroEquipmentActivated.ContainsKey(hero) ? this.heroEquipmentActivated[hero] : default(UserLootHandler.HeroActivatedState));
            if (lootActive != activatedState.LootActivated)
            {
                updateLootActivationState = true;
                // Effects go through hero.Loot, so this switches whatever the hero reports as its
                // loot, one item at a time.
                foreach (LootDef loot in hero.Loot)
                {
                    if (lootActive)
                    {
                        this.AddLootEffects(loot, hero);
                    }
                    else
                    {
                        this.RemoveLootEffects(loot);
                    }
                }
            }

            // The record changes only on a transition, which makes repeated calls with the same
            // value no-ops.
            if (updateLootActivationState)
            {
                this.heroEquipmentActivated[hero] = new UserLootHandler.HeroActivatedState()
                {
                    LootActivated = lootActive
                };
            }
        }

        public void EnableHeroEquipment(Hero hero)
        {
            this.SetHeroLootState(hero, true);
        }

        public void DisableHeroEquipment(Hero hero)
        {
            this.SetHeroLootState(hero, false);
        }

        public void AddLoot(LootDef loot)
        {
            // Campaign loot targets the campaign; hero loot targets the hero and may replace
            // lower-rarity items in the same slot.
            IEffectOwner target = this.parentUser.ActiveCampaignData;
            Hero hero = null;
            if (loot.HeroID != 0)
            {
                hero = this.parentUser.ActiveCampaignData.HeroHandler.GetHeroByID(loot.HeroID);
                this.inventoryLoot.Add(loot);

                // Definitions for the same hero and slot with higher rarity; if any of them is
                // already equipped, the new item is kept only in inventory.
                var upgrades = CrusadersGameDataSet.Instance.LootDefines
                    .Where(l => l.HeroID == loot.HeroID &&
                    l.SlotID == loot.SlotID &&
                    l.RarityValue > loot.RarityValue)
                    .ToList();

                HashSet<int> lowerLoots = new HashSet<int>();
                lowerLoots.AddRange(CrusadersGameDataSet.Instance.LootDefines
                    .Where(l => l.HeroID == loot.HeroID &&
                    l.SlotID == loot.SlotID &&
                    l.RarityValue < loot.RarityValue)
                    .Select(l => l.ID));

                bool addReplacement = false;
                foreach(LootDef upgrade in upgrades)
                {
                    if (this.currentLoot.Select(l => l.ID).Contains(upgrade.ID))
                    {
                        addReplacement = true;
                        break;
                    }
                }

                if(addReplacement)
                {
                    // This early return skips equipping, effects and the IsNewItem flag.
                    return;
                }

                // Equipped lower-rarity items in the same slot hand their progress to the new
                // item: the highest gild is kept and enchant values are summed, e.g. lower items
                // with enchant 3 and 5 and gilds 0 and 2, plus new loot with gild 1, give the new
                // loot gild 2 and enchant 8.
                List<LootDef> replacedItems = this.currentLoot.Where(l => lowerLoots.Contains(l.ID)).ToList();

                // add together leveling values / shininess before sending along to parsing / application
                double totalBought = 0;
                Shininess highestShininess = loot.Gild;
                foreach (LootDef replaceLoot in replacedItems)
                {
                    highestShininess = (Shininess)Math.Max((int)highestShininess, (int)replaceLoot.Gild);
                    totalBought += replaceLoot.Enchant ?? 0;
                    // The donor's enchant is zeroed and its effect multiplier refreshed so the
                    // bonus is not counted twice; this method leaves the donor in currentLoot.
                    replaceLoot.Enchant = 0;
                    this.UpdateLootBonus(replaceLoot);
                }

                loot.Gild = highestShininess;
                loot.Enchant = totalBought;
                this.currentLoot.Add(loot);
                this.parentUser.ActiveCampaignData.EventDispatcher.FireHeroChanged(hero);
                target = hero;
            }

            // Campaign loot always gets its effects; hero loot gets them only when that hero's
            // equipment is recorded as active, otherwise SetHeroLootState applies them when the
            // hero is activated.
            if(hero == null || 
                (this.heroEquipmentActivated.ContainsKey(hero) && this.heroEquipmentActivated[hero].LootActivated))
            {
                this.AddLootEffects(loot, target);
            }
            loot.IsNewItem = true;
        }

        private void AddLootEffects(LootDef loot, IEffectOwner target = null)
        {
            // With no target given, campaign loot targets the campaign and hero loot targets the
            // hero looked up by HeroID.
            if (target == null)
            {
                target = this.parentUser.ActiveCampaignData;

                if (loot.HeroID != 0)
                {
                    target = this.parentUser.ActiveCampaignData.HeroHandler.GetHeroByID(loot.HeroID);
                }
            }

            if (!this.effectsByLootId.ContainsKey(loot.ID))
            {
                this.effectsByLootId[loot.ID] = new List<Effect>();
            }

            // One Effect is created per LootEffectInfo and appended to the list for this loot ID,
            // so calling twice without a removal in between leaves two sets in the list.
            foreach (LootEffectInfo effInfo in loot.Effects)
            {
                Effect effect = new Effect(this.controller, loot, effInfo.EffectDef, target);
                effect.Name = loot.Name;
                effect.Owner = (target is Hero) ? (Hero)target : null;
                effect.BlockedFromDuplication = true;

                effect.CheckRequirementsAndApply();

                this.effectsByLootId[loot.ID].Add(effect);
            }

            // Sets the multiplier straight after applying so new effects start with the loot's
            // current gild and enchant bonus.
            this.UpdateLootBonus(loot);
        }

        public void UpdateLootBonus(LootDef loot)
        {
            if (!this.effectsByLootId.ContainsKey(loot.ID))
            {
                return;
            }

            foreach (Effect eff in this.effectsByLootId[loot.ID])
            {
                // Every effect for the loot gets the same value from GetMultBonus, recomputed on
                // each call.
                eff.SetStaticBonusMult(loot.GetMultBonus());
            }
        }

        public void RemoveLoot(LootDef loot)
        {
            IEffectOwner target = this.parentUser.ActiveCampaignData;
            if (loot.HeroID != 0)
            {
                Hero h = this.parentUser.ActiveCampaignData.HeroHandler.GetHeroByID(loot.HeroID);

                // Only the first entry with a matching ID is removed from currentLoot; campaign
                // loot (HeroID 0) stays in the list, and only its effects are removed.
                for (int i = 0; i < this.currentLoot.Count; i++)
                {
                    if (this.currentLoot[i].ID == loot.ID)
                    {
                        this.currentLoot.RemoveAt(i);
                        break;
                    }
                }

                this.parentUser.ActiveCampaignData.EventDispatcher.FireHeroChanged(h);

                target = h;
            }
            // Effects are unapplied for both hero and campaign loot.
            this.RemoveLootEffects(loot);
        }

        private void RemoveLootEffects(LootDef loot)
        {
            if (this.effectsByLootId.ContainsKey(loot.ID))
            {
                foreach (Effect effect in this.effectsByLootId[loot.ID])
                {
                    effect.UnApply();
                }

                this.effectsByLootId[loot.ID].Clear();
            }
        }

        public int GetLootCount(LootDef def)
        {
            for (int i = 0; i < this.currentLoot.Count; ++i)
            {
                if (def.ID == this.currentLoot[i].ID)
                {
                    // Count of the first equipped match; 0 when the definition is not equipped.
                    return this.currentLoot[i].Count;
                }
            }
            return 0;
        }

        public int GetEquipmentCount(LootDef def)
        {
            for (int i = 0; i < this.inventoryLoot.Count; ++i)
            {
                if (def.ID == this.inventoryLoot[i].ID)
                {
                    // Same lookup over inventoryLoot, again returning the first match's Count or
                    // 0.
                    return this.inventoryLoot[i].Count;
                }
            }
            return 0;
        }

        private void DisenchantLoot(LootDef loot, int ep, Shininess shiny)
        {
            // Falls back to whatever is equipped in the same hero and slot, so points reach the
            // current item even when the given ID is a different rarity.
            LootDef currentLootDef = this.GetLootByID(loot.ID);

            if(currentLootDef == null)
            {
                currentLootDef = this.currentLoot.FirstOrDefault(l => l.SlotID == loot.SlotID && l.HeroID == loot.HeroID);
            }

            if(currentLootDef != null)
            {
                // Gild only rises, never drops; enchant points are added to the existing total and
                // the effect multiplier is refreshed.
                currentLootDef.Gild = (Shininess)Math.Max((int)currentLootDef.Gild, (int)shiny);
                currentLootDef.Enchant += ep;
                UpdateLootBonus(currentLootDef);

                // A shiny level above 0 also raises the shiny-disenchant event.
                if ((int)shiny > 0)
                {
                    this.parentUser.ActiveCampaignData.EventDispatcher.FireShinyLootDisenchanted(currentLootDef);
                }

                parentUser.ActiveCampaignData.DisplayValuesUpdated(ActiveCampaignData.AnimateDPSMode.Default, false);
            }

            // The sound plays even when no equipped item matched.
            SoundPlayer.Instance.PlaySound(86, .5f);            
        }

        public List<LootDef> GetLootByHeroID(int heroID)
        {
            return this.currentLoot.Where(lootDef => lootDef.HeroID == heroID).ToList();
        }

        private double GetSilverChestGoldMultiplier()
        {
            // Combines every silver_chest_gold_find effect key multiplicatively, starting from 1,
            // so the result is 1 when none apply.
            return this.parentUser.ActiveCampaignData.EffectKeys.GetEffectKeyValue("silver_chest_gold_find",
                                                                                    null,
                                                                                    1,
                                                                                    EffectKeyCombineMode.Multiplicative,
                                                                                    new EffectKeyQueryParams(null, false, true, true, false, true, null),
                                                                                    null);
        }

        public void OpenGenericChest(ChestTypeDef chestDef, int count, Action<List<ChestLootDetails>> callback)
        {

            // Gold sent with the request is ComputeGoldGainedOverTime(5), scaled by the silver
            // chest multiplier unless the chest details contain gold_is_quantum; e.g. 1000 base
            // with multiplier 1.5 sends 1500.
            double chestGold = this.parentUser.ComputeGoldGainedOverTime(5);
            if (!chestDef.Details.ContainsKey("gold_is_quantum"))
            {
                chestGold = this.parentUser.ComputeGoldGainedOverTime(5) * GetSilverChestGoldMultiplier();
            }

            // The server reply is handed to ProcessChestLoot, which passes the parsed awards to
            // the callback.
            ServerRequests.Instance.OpenGenericChest(chestGold,
                                                     chestDef.ID,
                                                     null,
                                                     (Dictionary<string, object> details) =>
                                                     {
                                                         this.ProcessChestLoot(details, callback);
                                                     },
                                                     count);
        }

        public void OpenGenericChestPack(UserChestHandler.ChestPack pack, int count, Action<List<UserLootHandler.ChestLootDetails>> callback)
        {
            // Same gold rule as OpenGenericChest, but the chest type comes from the pack and the
            // pack ID is sent with the request.
            double chestGold = this.parentUser.ComputeGoldGainedOverTime(5);

            ChestTypeDef chestTypeDef = pack.ChestType;

            if (!chestTypeDef.Details.ContainsKey("gold_is_quantum"))
            {
                chestGold = this.parentUser.ComputeGoldGainedOverTime(5) * GetSilverChestGoldMultiplier();
            }

            ServerRequests.Instance.OpenGenericChest(chestGold,
                                                     chestTypeDef.ID,
                                                     pack.PackID,
                                                     (Dictionary<string, object> details) =>
                                                     {
                                                         this.ProcessChestLoot(details, callback);
                                                     },
                                                     count);
        }

        /// <summary>
        /// Reads and Acts on a server response with loot data
        /// </summary>
        public List<ChestLootDetails> ProcessChestLoot(Dictionary<string, object> lootDetails,
                                                       Action<List<ChestLootDetails>> callback = null)
        {
            // NOTE: DO NOT COMBINE THESE
            // If we read pack details first, we've already cleared the count
            this.parentUser.ReadActions(lootDetails);
            // Reads the pack details after the user actions, keeping the order the note above
            // requires.
            this.parentUser.ChestHandler.ReadPackDetails(lootDetails);

            List<ChestLootDetails> lootToAward;
            const string key = "loot_details";
            if ((lootDetails != null) &&
               (lootDetails.ContainsKey(key)))
            {
                // Entries with show_present false are awarded inside this call; the rest come back
                // to the caller unapplied.
                lootToAward = this.ProcessChestLoot(SafeRead.ListDictStrObj(lootDetails, key));
            }
            else
            {
                lootToAward = new List<ChestLootDetails>();
            }

            if (callback != null)
            {
                // The callback runs before the shuffle below.
                callback(lootToAward);
            }

            Utils.Shuffle(lootToAward);
            return lootToAward;
        }

        /// <summary>
        /// Reads and Acts on a server response with loot data
        /// </summary>
        public List<ChestLootDetails> ProcessChestLoot(List<Dictionary<string, object>> lootDetails)
        {
            List<ChestLootDetails> lootToAward = new List<ChestLootDetails>();

            foreach (Dictionary<string, object> data in lootDetails)
            {
                // A missing show_present flag counts as true.
                bool showInGUI = (!data.ContainsKey("show_present")) ||
                                 (SafeRead.Bool(data, "show_present"));

                if (showInGUI)
                {
                    lootToAward.Add(new ChestLootDetails(this.parentUser.ActiveCampaignData, data));
                }
                else
                {
                    ChestLootDetails lootDetail = new ChestLootDetails(this.parentUser.ActiveCampaignData, data);
                    // Hidden entries are awarded at once, in server order, without the
                    // removal-first sort that AddChestLoots applies.
                    this.AddChestLoot(lootDetail);
                }
            }

            return lootToAward;
        }

        /// <summary>
        /// Handle everything associated with a single chest drop
        /// </summary>
        public void AddChestLoots(List<ChestLootDetails> lootToAward)
        {
            // sort so that item disenchants / removals process before adds
            lootToAward.Sort((a, b) =>
                {
                    // Rank per entry: add 1, disenchant -1, removal -2, otherwise 0; later tests
                    // override earlier ones, so an entry with both add and removal ranks -2.
                    int aparam = 0;
                    int bparam = 0;
                    if (a.AddLootID != 0)
                    {
                        aparam = 1;
                    }
                    if (b.AddLootID != 0)
                    {
                        bparam = 1;
                    }

                    if (a.RemoveLootID != 0)
                    {
                        aparam = -2;
                    }
                    if (b.RemoveLootID != 0)
                    {
                        bparam = -2;
                    }

                    if (a.DisenchantLootID != 0)
                    {
                        aparam = -1;
                    }
                    if (b.DisenchantLootID != 0)
                    {
                        bparam = -1;
                    }

                    // Ascending order, so removals run first, then disenchants, then plain awards,
                    // then item adds; the ranks range from -2 to 1, so the subtraction cannot
                    // overflow, and List.Sort is unstable, so entries with equal rank may change
                    // order.
                    return aparam - bparam;
                });

            foreach (ChestLootDetails lootDetails in lootToAward)
            {
                AddChestLoot(lootDetails);
            }

            // Display values refresh once after all awards rather than per entry.
            this.parentUser.ActiveCampaignData.DisplayValuesUpdated(ActiveCampaignData.AnimateDPSMode.Default, false);
        }

        private void AddChestLoot(ChestLootDetails lootDetails)
        {
            if (lootDetails.AddGoldAmount > 0)
            {
                this.parentUser.ActiveCampaignData.AddGold(lootDetails.AddGoldAmount, true);
            }

            if (lootDetails.AddChestID > 0)
            {
                this.parentUser.ChestHandler.AddChests(lootDetails.AddChestID, lootDetails.ChestCount);
            }

            if (lootDetails.AddSoftCurrencyAmount > 0)
            {
                this.parentUser.RedRubies += lootDetails.AddSoftCurrencyAmount;
            }

            // Add loot
            if (lootDetails.AddLootID > 0)
            {
                // When the award also removes an item, points and gild go into whatever is
                // equipped in the same hero and slot before the new copy is added, so AddLoot can
                // carry them forward.
                LootDef lootDef = CrusadersGameDataSet.Instance.GetLootDefByID(lootDetails.AddLootID).Copy();
                if (lootDetails.RemoveLootID > 0)
                {
                    this.DisenchantLoot(lootDef, lootDetails.CardDisenchantPoints ?? 0, lootDetails.CardShininess);
                }
                // The card's shininess overwrites the copy's gild before AddLoot, which then
                // raises it to the highest among replaced lower items.
                lootDef.Gild = lootDetails.CardShininess;

                this.AddLoot(lootDef);

                if (lootDef.IsTrinket)
                {
                    // The count rises after AddLoot, on the same object that AddLoot may have
                    // placed in currentLoot.
                    lootDef.Count = lootDef.Count + 1;
                }

                this.parentUser.EventDispatcher.FireLootGained(lootDef);

                // Inventory receives the definition from GetLootDefByID without Copy, not the copy
                // equipped above.
                this.InventoryLoot.Add(CrusadersGameDataSet.Instance.GetLootDefByID(lootDetails.AddLootID));
            }

            // Removal takes priority over disenchant: an entry with both IDs only runs the removal
            // branch.
            if (lootDetails.RemoveLootID > 0)
            {
                LootDef lost = CrusadersGameDataSet.Instance.GetLootDefByID(lootDetails.RemoveLootID).Copy();
                // Points go to the equipped item before the removal, so when the lookup falls back
                // to a different item in the same slot, that item keeps them.
                this.DisenchantLoot(lost, lootDetails.CardDisenchantPoints ?? 0, lootDetails.CardShininess);
                this.InventoryLoot.Add(CrusadersGameDataSet.Instance.GetLootDefByID(lootDetails.RemoveLootID));
                this.RemoveLoot(lost);
            }
            else if(lootDetails.DisenchantLootID > 0)
            {
                LootDef lost = CrusadersGameDataSet.Instance.GetLootDefByID(lootDetails.DisenchantLootID).Copy();
                this.DisenchantLoot(lost, lootDetails.CardDisenchantPoints ?? 0, lootDetails.CardShininess);
                this.InventoryLoot.Add(CrusadersGameDataSet.Instance.GetLootDefByID(lootDetails.DisenchantLootID));
                this.controller.ActiveCampaignData.EventDispatcher.FireLootEnchanted(lost); 
            }

            // Give inventory boosters
            if (lootDetails.AddBuffID > 0)
            {
                BuffDef def = CrusadersGameDataSet.Instance.GetBuffDefByID(lootDetails.AddBuffID);

                // Uses AddBuffAmount, which the constructor set from count, defaulting to 1.
                this.parentUser.BuffHandler.AddBuffInventory(lootDetails.AddBuffID, lootDetails.AddBuffAmount);
                this.parentUser.EventDispatcher.FireInventoryBuffGained(def);
            }

            // Apply active buffs
            if (lootDetails.AddActiveBuffID > 0)
            {
                // The active buff is added with 0 as its second argument.
                this.parentUser.BuffHandler.AddActiveBuff(lootDetails.AddActiveBuffID, 0);
            }

            // Claim a hero
            if (lootDetails.ClaimHeroID > 0)
            {
                this.parentUser.HeroHandler.ClaimHero(lootDetails.ClaimHeroID);
            }

            // Add Familiar
            if (lootDetails.AddFamiliarID > 0)
            {
                // Familiar is added by ID alone; its card was already copied during parsing.
                this.parentUser.FamiliarHandler.AddFamiliar(lootDetails.AddFamiliarID);
            }
        }
        #endregion Methods
    }
}
