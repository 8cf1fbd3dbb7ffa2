/*
 * Defines loot items and the effects they grant, read from data. Each LootDef turns its effects
 * list into LootEffectInfo objects, and each of those builds its EffectDef once, when constructed.
 * After all data loads, AllDataLoaded files hero-bound items into two static indexes that the
 * static lookups query. Per-player gild and enchant come in through ReadUserData and scale
 * GetMultBonus, which the chest card also reaches through a delegate.
 */
using System.Collections.Generic;
using CrusadersGame.Effects;
using CrusadersGame.GameScreen;
using CrusadersGame.GameUtils;
using System;
using System.Linq;
using UnityEngine;
using UnityGameEngine.Data;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Defs
{
    /// <summary>
    /// Pairs an effect string with its extra parameters and the EffectDef built from them.
    /// </summary>
    public class LootEffectInfo
    {
        string baseEffectString;
        public EffectDef EffectDef;
        LootDef parentLoot;
        LevelGrowth levelGrowth;

        public LootEffectInfo(LootDef parentLoot, string effectString)
        {
            this.parentLoot = parentLoot;
            baseEffectString = effectString;
            // A bare string has no extra parameters, so Data starts empty.
            this.Data = new Dictionary<string, object>();
            this.ProcessData();
        }

        /// <summary>
        /// The dictionary is copied and effect_string is removed from the copy. Data then holds
        /// only the extra parameters, and the caller's dictionary is left intact.
        /// </summary>
        public LootEffectInfo(LootDef parentLoot, Dictionary<string, object> data)
        {
            this.parentLoot = parentLoot;
            this.baseEffectString = data.GetString("effect_string");
            this.Data = new Dictionary<string, object>(data);
            this.Data.Remove("effect_string");
            this.ProcessData();
        }

        public string BaseEffectString
        {
            get { return baseEffectString; }
        }

        public string EffectString
        {
            get
            {
                return baseEffectString;
            }
        }

        /// <summary>
        /// Reassigning Data does not rebuild EffectDef, because ProcessData runs only from the
        /// constructors.
        /// </summary>
        public Dictionary<string, object> Data { get; internal set; }

        public LevelGrowth LevelGrowth { get { return levelGrowth; } }

        private void ProcessData()
        {
            this.EffectDef = EffectDef.GetEffectDefFromString(this.EffectString, this.Data);
        }
    }

    public class LootDef : DataDef, IChestCardSource, IEffectSource, ISourceWithController<Hero>, IEffectBonus, ICrusadersObject
    {
        /// <summary>
        /// Each enchant point adds 0.4% to GetMultBonus.
        /// </summary>
        public const double Enchant_Multiplier = .004;

        public LootDef() : base(null)
        {
        }

        public LootDef(Dictionary<string, object> data) : base(null)
        {
            if (data != null)
                this.ReadData(data);
        }

        #region Fields
        public string Name = string.Empty;
        public string Description = string.Empty;
        public int Graphic = 0;
        public int HeroID = 0;

        /// <summary>
        /// Stack size, 1 by default; GetSaveData writes it out.
        /// </summary>
        private int count = 1;

        public List<LootEffectInfo> Effects = new List<LootEffectInfo>();
        public static readonly string[] RarityKeys =
        {
            "rarity_common",
            "rarity_uncommon",
            "rarity_rare",
            "rarity_epic",
            "rarity_legendary"
        };

        public int Odds = 0;
        public Rarity RarityValue;
        public int SlotID = 0;
        public string LootAction = string.Empty;
        public bool CardTooltip = true;
        public bool Golden = false;

        public int GroupID = 0;

        public System.Collections.Generic.Dictionary<string, object> Properties = new System.Collections.Generic.Dictionary<string, object>();

        public bool Unique = false;

        /// <summary>
        /// ReadData replaces this with a fresh CustomDef on every call.
        /// </summary>
        public CustomDef customDef = null;

        public Shininess Gild
        {
            get; set;
        }
        public double? Enchant
        {
            get; set;
        }

        public bool IsNewItem = false;

        #endregion
        #region Methods
        /// <summary>
        /// An item with no positive hero ID counts as a trinket; hero-bound items appear as weapons
        /// on the chest card.
        /// </summary>
        public bool IsTrinket { get { return HeroID <= 0; } }

        /// <summary>
        /// Recognised only by its name matching Gold exactly.
        /// </summary>
        public bool IsGold { get { return Name == "Gold"; } }

        public ChestCardDef GetChestCardDef(ActiveCampaignData activeCampaign = null)
        {
            // DisenchantMultBonus receives the GetMultBonus method, not its result, so the value
            // reflects Gild and Enchant at the moment it is called. Each effect is paired with a
            // null leveling parameter.
            ChestCardDef card = new ChestCardDef()
            {
                CardName = this.Name,
                CardDescription = this.Description,
                CardGraphic = this.Graphic,
                CardRarity = this.RarityValue,
                ChestCardType = (this.IsTrinket ? CardType.Loot_Trinket : CardType.Loot_Weapon),
                CardHeroID = this.HeroID,
                CardSlotID = this.SlotID,
                CardDuration = 0,
                CardShininess = Gild,
                CardLootAction = string.Empty,
                CardEffectSource = this,

                CardDisenchantPoints = null,
                DisenchantMultBonus = GetMultBonus,

                CardEffectDefs = Effects.Select(e => new Pair<EffectDef, EffectKeyLevelingParam?>(e.EffectDef, null)).ToList(),
            };
            return card;

        }

        public bool ConditionsMet(ActiveCampaignData activeCampaign)
        {
            Hero heroOutput = activeCampaign.HeroHandler.GetHeroByID(this.HeroID);
            // Passes when no hero with this ID is found; otherwise the hero must be alive and not
            // benched.
            return heroOutput == null || (heroOutput.Alive && !heroOutput.Benched);
        }

        public CustomDef GetCustomDef()
        {
            return customDef;
        }

        public void GenerateCustomDef()
        {
            this.customDef = new CustomDef();
        }

        /// <summary>
        /// Each key is optional, and a missing one keeps the current value. Rarity goes through
        /// ReadEnum with Common as the fallback. golden is true only for the value 1. A positive
        /// hero ID marks the item Unique, and nothing here clears that flag, so it stays set across
        /// later reads.
        /// </summary>
        public override void ReadData(Dictionary<string, object> data)
        {
            if (data.ContainsKey("id"))
                this.ID = data.Int("id");
            if (data.ContainsKey("name"))
                this.Name = data.GetString("name");
            if (data.ContainsKey("description"))
                this.Description = data.GetString("description");
            if (data.ContainsKey("graphic_id"))
                this.Graphic = data.Int("graphic_id");
            if (data.ContainsKey("hero_id"))
                this.HeroID = data.Int("hero_id");
            if (data.ContainsKey("effects"))
            {
                var effectsList = data.ListDictStrObj("effects");
                // Each effect entry becomes a LootEffectInfo owned by this def, replacing any
                // earlier list.
                this.Effects = effectsList.Select(e => new LootEffectInfo(this, e)).ToList();
            }
            if (data.ContainsKey("odds"))
                this.Odds = data.Int("odds");
            if (data.ContainsKey("rarity"))
                this.RarityValue = ReadEnum<Rarity>(data.Int("rarity"), Rarity.Common);
            if (data.ContainsKey("slot_id"))
                this.SlotID = data.Int("slot_id");
            if (data.ContainsKey("group_id"))
                this.GroupID = data.Int("group_id");
            if (data.ContainsKey("loot_action"))
                this.LootAction = data.GetString("loot_action");
            if (data.ContainsKey("golden"))
                this.Golden = data.Int("golden") == 1;

            if (this.HeroID > 0)
                this.Unique = true;

            GenerateCustomDef();
        }


        //Makes a shallow copy
        public LootDef Copy()
        {
            // Effects is the same list object as the original's, and its LootEffectInfo entries
            // still name the original as parent. Count, Properties, Unique, CardTooltip and
            // customDef are not carried over, so the copy has Count 1 and no CustomDef until
            // GenerateCustomDef runs.
            LootDef copy = new LootDef()
            {
                ID = this.ID,
                Name = this.Name,
                Description = this.Description,
                Graphic = this.Graphic,
                HeroID = this.HeroID,
                Effects = this.Effects,
                Odds = this.Odds,
                RarityValue = this.RarityValue,
                SlotID = this.SlotID,
                LootAction = this.LootAction,
                GroupID = this.GroupID,
                Golden = this.Golden,
                Gild = this.Gild,
                Enchant = this.Enchant,
            };
            return copy;
        }

        public Dictionary<string, object> GetSaveData()
        {
            return new Dictionary<string, object>()
            {
                { "loot_id", this.ID },
                { "count", this.Count},
            };
        }

        // Statically store our loot info for sorting once the data is loaded
        static readonly Dictionary<string, LootDef> lootByHeroSlotRarity = new Dictionary<string, LootDef>();

        static readonly Dictionary<int, List<LootDef>> lootByHeroId = new Dictionary<int, List<LootDef>>();

        public int Count { get { return count; } set { count = value; } }

        /// <summary>
        /// Reads information that we got from our call to pull inventory details, which gets extra data, such as gild and enchant levels for items
        /// </summary>
        /// <param name="data"></param>
        public void ReadUserData(Dictionary<string, object> data)
        {
            // Only keys that are present are applied, so a missing gild or enchant keeps the
            // earlier value. The gild integer is cast directly to Shininess.
            if (data.ContainsKey("gild"))
            {
                Gild = (Shininess)data.Int("gild");
            }
            if (data.ContainsKey("enchant"))
            {
                Enchant = data.Double("enchant");
            }
        }

        Hero ISourceWithController<Hero>.GetAs(CrusadersGameController controller)
        {
            // Hero ID 0 has no controlling hero; any other ID is looked up in the active campaign.
            if (this.HeroID == 0)
                return null;
            return controller.ActiveCampaignData.HeroHandler.GetHeroByID(this.HeroID);
        }

        /// <summary>
        /// Indexes every def with a non-zero hero ID into the two static tables. Each call appends
        /// to the hero's list, so it must run once per def. In the hero-slot-rarity table, a later
        /// def with the same key replaces the earlier one.
        /// </summary>
        public override void AllDataLoaded()
        {
            if (this.HeroID != 0)
            {
                if (!lootByHeroId.ContainsKey(HeroID))
                {
                    lootByHeroId[HeroID] = new List<LootDef>();
                }
                lootByHeroId[HeroID].Add(this);

                // Example: hero 12, slot 3, rarity value 2 gives the key 12_3_2, the same format
                // GetLootByHSR builds.
                string key = HeroID + "_" + SlotID + "_" + (int)RarityValue;
                lootByHeroSlotRarity[key] = this;
            }
        }

        public static LootDef GetLootByHSR(int heroId, int slotId, int rarity)
        {
            string key = heroId + "_" + slotId + "_" + rarity;
            return lootByHeroSlotRarity.ContainsKey(key) ? lootByHeroSlotRarity[key] : null;
        }

        public static IEnumerable<LootDef> GetLootForHero(int heroId)
        {
            // Returns the stored list itself, or an empty sequence for a hero with no indexed
            // loot.
            return lootByHeroId.ContainsKey(heroId) ? lootByHeroId[heroId] : Enumerable.Empty<LootDef>();
        }

        /// <summary>
        /// Loot contributes no additive bonus; its effect is only multiplicative.
        /// </summary>
        public double GetAdditiveBonus()
        {
            return 0;
        }

        /// <summary>
        /// Gild sets the multiplier: Bronze 1, Shiny 1.5, Gold 2, and any other value keeps 1.
        /// Enchant adds 0.4% per point, and null counts as 0. Example: Shiny with Enchant 50 gives
        /// (1 + 50 × 0.004) × 1.5 = 1.8.
        /// </summary>
        public double GetMultBonus()
        {
            float gildMult = 1;
            switch (Gild)
            {
                case Shininess.Bronze:
                    gildMult = 1;
                    break;
                case Shininess.Shiny:
                    gildMult = 1.5f;
                    break;
                case Shininess.Gold:
                    gildMult = 2;
                    break;
            }
            return (1 + Enchant.GetValueOrDefault(0) * Enchant_Multiplier) * gildMult;
        }

        #endregion

    }
}
