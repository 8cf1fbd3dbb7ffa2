/*
 * Holds the game's definition records in one shared instance and answers lookups on them. ReadData
 * takes a dictionary of named record arrays and appends each known array to its typed list or
 * dictionary. It then rebuilds the text and SKU indexes, registers graphic names with
 * GraphicFactory, and hands the sound ID table to SoundPlayer. After that it calls AllDataLoaded
 * on the defs yielded by GetListsOfDataDefs, numbers the tutorial states and fires OnDefsUpdated.
 * The Get methods search these collections afterward, most by linear scan and a few through keyed
 * dictionaries. Static helpers resolve "key|fallback" strings against TranslatedStrings and cache
 * upgrades grouped by hero.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using System;
using UnityGameEngine.Data;
using UnityGameEngine.Utilities;
using CrusadersGame.Tutorial;
using UnityGameEngine.Display;

namespace CrusadersGame.Defs {

    /// <summary>
    /// Extends GameDataSet by overriding ReadData. The private constructor means every caller
    /// shares the object returned by Instance.
    /// </summary>
    public class CrusadersGameDataSet : UnityGameEngine.Data.GameDataSet {

        public List<AbilityDef> AbilityDefines = new List<AbilityDef>();
        /// <summary>
        /// Keyed by each record's "id" field, as ReadData passes to AddRecordSet, so
        /// GetAchievementDefByID is a dictionary lookup rather than a scan.
        /// </summary>
        public Dictionary<int, AchievementDef> AchievementDefines = new Dictionary<int, AchievementDef>();
        public List<AreaDef> AreaDefines = new List<AreaDef>();
        public List<BuffDef> BuffDefines = new List<BuffDef>();
        public List<CampaignDef> CampaignDefines = new List<CampaignDef>();
        public List<ChangeLogDef> ChangeLogDefines = new List<ChangeLogDef>();
        public List<NewsDef> NewsDefines = new List<NewsDef>();
        public List<ChestTypeDef> ChestTypeDefines = new List<ChestTypeDef>();
        public List<PlayHistoryDef> PlayHistoryDefines = new List<PlayHistoryDef>();
        public List<EffectDef> EffectDefines = new List<EffectDef>();
        public List<FormationDef> FormationDefines = new List<FormationDef>();
        public List<FormationSaveDef> FormationSaveDefines = new List<FormationSaveDef>();
        public List<FormationSlotDef> FormationSlotDefines = new List<FormationSlotDef>();
        /// <summary>
        /// Gets every def of each GraphicDefNameSet, so one graphic name can contribute several
        /// entries here.
        /// </summary>
        public List<GraphicDef> GraphicDefs = new List<GraphicDef>();
        public List<HeroDef> HeroDefines = new List<HeroDef>();
        /// <summary>
        /// Filled in the same AddRecordSet call as HeroDefines, which lets GetHeroDefByID use a
        /// keyed lookup.
        /// </summary>
        public Dictionary<int, HeroDef> HeroDefinesByID = new Dictionary<int, HeroDef>();
        public List<ExternalAchievementDef> ExternalAchievementDefines = new List<ExternalAchievementDef>();
        /// <summary>
        /// Filled alongside ExternalAchievementDefines by the same three-argument AddRecordSet
        /// call, backing GetExternalAchievementByID.
        /// </summary>
        public Dictionary<int, ExternalAchievementDef> ExternalAchievementDefinesByID = new Dictionary<int, ExternalAchievementDef>();
        public List<LootDef> LootDefines = new List<LootDef>();
        public List<MonsterDef> MonsterDefines = new List<MonsterDef>();
        public List<PromotionDef> PromotionDefines = new List<PromotionDef>();
        public List<SoundDef> SoundDefines = new List<SoundDef>();
        public List<TextDef> TextDefines = new List<TextDef>();
        /// <summary>
        /// Index over TextDefines by Key. When keys repeat, the first def in list order is the one
        /// kept, as built in ReadData.
        /// </summary>
        public Dictionary<string, TextDef> TextDefinesByKey = new Dictionary<string, TextDef>();
        public List<UpgradeDef> UpgradeDefines = new List<UpgradeDef>();
        /// <summary>
        /// Keyed by each record's "key" field; GetEffectKeyDefByKey also adds entries here for keys
        /// the data never supplied.
        /// </summary>
        public Dictionary<string, EffectKeyDef> EffectKeyDefines = new Dictionary<string, EffectKeyDef>();
        public List<PremiumItemDef> PremiumItemDefines = new List<PremiumItemDef>();
        /// <summary>
        /// Maps both the mobile SKU and the iOS SKU of a premium item to that item. If two items
        /// share a SKU, the one later in PremiumItemDefines wins.
        /// </summary>
        public Dictionary<string, PremiumItemDef> PremiumItemDefinesBySku = new Dictionary<string, PremiumItemDef>();
        public List<LanguageDef> LanguageDefines = new List<LanguageDef>();
        public List<AttackDef> AttackDefines = new List<AttackDef>();
        public List<QuestDef> QuestDefines = new List<QuestDef>();
        public List<BackgroundDef> BackgroundDefines = new List<BackgroundDef>();
        public List<LocationDef> LocationDefines = new List<LocationDef>();
        public List<MapDef> MapDefines = new List<MapDef>();
        public List<AdventureDef> AdventureDefines = new List<AdventureDef>();
        public List<ResetCurrencyDef> ResetCurrencyDefines = new List<ResetCurrencyDef>();
        public List<ResetTierDef> ResetTierDefines = new List<ResetTierDef>();
        public List<ResetUpgradeDef> ResetUpgradeDefines = new List<ResetUpgradeDef>();
        public List<AreaSetDef> AreaSetDefines = new List<AreaSetDef>();
        public List<CinematicDef> CinematicDefines = new List<CinematicDef>();
        public List<DistractionDef> DistractionDefines = new List<DistractionDef>();
        public List<TutorialStateDef> TutorialStateDefines = new List<TutorialStateDef>();
        /// <summary>
        /// Keyed by each record's "rule_name" field, so rule names act as the identity here instead
        /// of numeric IDs.
        /// </summary>
        public Dictionary<string, GameRuleDef> GameRuleDefinesByRuleName = new Dictionary<string, GameRuleDef>();
        public List<FamiliarDef> FamiliarDefines = new List<FamiliarDef>();

        
        /// <summary>
        /// Private so that Instance is the only way to obtain the data set.
        /// </summary>
        private CrusadersGameDataSet() : base() {
        }

        /// <summary>
        /// Volatile so a thread taking the unlocked null check in Instance reads the published
        /// reference and not a stale null.
        /// </summary>
        private static volatile CrusadersGameDataSet _instance;
        private static object _lock = new object();

        /// <summary>
        /// Double-checked locking: the outer check skips the lock once the instance exists, and the
        /// inner check stops two threads that both saw null from each building one.
        /// </summary>
        public static CrusadersGameDataSet Instance {
            get {
                if (_instance == null) {
                    lock (_lock) {
                        if (_instance == null) {
                            _instance = new CrusadersGameDataSet();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Called once at the end of every ReadData that gets non-null details, after all lists,
        /// indexes and tutorial numbering are done. As a public field, assigning it with = replaces
        /// earlier subscribers.
        /// </summary>
        public Action OnDefsUpdated;
        
        /// <summary>
        /// Nothing in this method clears the collections first, so the text, SKU and sound indexes
        /// below are rebuilt from the whole lists, including records from earlier calls. Categories
        /// missing from details are simply skipped.
        /// </summary>
        public override void ReadData(Dictionary<string, object> details) {

            // A null payload returns before OnDefsUpdated fires, so listeners see no update.
            if (details == null) {
                return;
            }
            
            // Effect records are scanned here, before they are added further down, only to seed
            // the temporary effect ID counter.
            if (details.ContainsKey("effect_defines")) {
                var defines = SafeRead.ListDictStrObj(details, "effect_defines");
                if (defines.Any()) {
                    // Highest "id" in this payload's effect records; the Any check above keeps Max
                    // from throwing on an empty array.
                    var maxID = defines.Max(d => SafeRead.Int(d, "id"));
                    // Rounds the highest ID up to a multiple of 1000, using 1000.0 to avoid
                    // integer division. Example: max 2345 gives 2.345, ceiling 3, so 3000; a max
                    // of exactly 3000 stays 3000.
                    EffectDef.NextAvailableTmpID = (int)Math.Ceiling(maxID / 1000.0) * 1000;
                }
            }
            if (details.ContainsKey("text_defines")) {
                var defines = SafeRead.ListDictStrObj(details, "text_defines");
                AddRecordSet(defines, TextDefines);
            }
            // Runs whether or not text_defines was present, walking the full TextDefines list.
            // ContainsKey keeps the first def for a repeated key instead of letting Add throw.
            foreach (TextDef def in TextDefines) {
                if (TextDefinesByKey.ContainsKey(def.Key)) {
                    continue;
                }
                TextDefinesByKey.Add(def.Key, def);
            }

            if (details.ContainsKey("ability_defines")) {
                var defines = SafeRead.ListDictStrObj(details, "ability_defines");
                AddRecordSet(defines, AbilityDefines);
            }
            if (details.ContainsKey("premium_item_defines")) {
                var defines = SafeRead.ListDictStrObj(details, "premium_item_defines");
                AddRecordSet(defines, PremiumItemDefines);
                // Covers every premium item in the list, not just this payload's, so SKU mappings
                // from earlier loads are reapplied each time.
                foreach (PremiumItemDef def in PremiumItemDefines) {
                    // Blank SKUs are skipped, so an item with only one platform SKU is not indexed
                    // under an empty key.
                    if (def.MobileSku != string.Empty) {
                        PremiumItemDefinesBySku[def.MobileSku] = def;
                    }
                    if (def.IosSku != string.Empty) {
                        PremiumItemDefinesBySku[def.IosSku] = def;
                    }
                }
            }
            if (details.ContainsKey("achievement_defines")) {
                var defines = SafeRead.ListDictStrObj(details, "achievement_defines");
                // The string overload keys records into the dictionary by the named field, here
                // "id".
                AddRecordSet(defines, "id", AchievementDefines);
            }
            if (details.ContainsKey("adventure_area_defines")) {
                var defines = SafeRead.ListDictStrObj(details, "adventure_area_defines");
                AddRecordSet(defines, AreaDefines);
            }
            if (details.ContainsKey("buff_defines")) {
                var defines = SafeRead.ListDictStrObj(details, "buff_defines");
                AddRecordSet(defines, BuffDefines);
            }
            if (details.ContainsKey("campaign_defines")) {
                var defines = SafeRead.ListDictStrObj(details, "campaign_defines");
                AddRecordSet(defines, CampaignDefines);
            }
            if (details.ContainsKey("changelog_defines")) {
                var defines = SafeRead.ListDictStrObj(details, "changelog_defines");
                AddRecordSet(defines, ChangeLogDefines);
            }
            if (details.ContainsKey("news_defines")) {
                var defines = SafeRead.ListDictStrObj(details, "news_defines");
                AddRecordSet(defines, NewsDefines);
            }
            if (details.ContainsKey("chest_type_defines")) {
                var defines = SafeRead.ListDictStrObj(details, "chest_type_defines");
                AddRecordSet(defines, ChestTypeDefines);
            }
            if (details.ContainsKey("effect_key_defines")) {
                var defines = SafeRead.ListDictStrObj(details, "effect_key_defines");
                AddRecordSet(defines, "key", EffectKeyDefines);
            }
            // Effect defs are added only now, after NextAvailableTmpID was computed from the same
            // array above.
            if (details.ContainsKey("effect_defines")) {
                var defines = SafeRead.ListDictStrObj(details, "effect_defines");
                AddRecordSet(defines, EffectDefines);
            }
            if (details.ContainsKey("graphic_defines")) {
                var defines = SafeRead.ListDictStrObj(details, "graphic_defines");
                // Each graphic entry becomes a GraphicDefNameSet, whose defs all go into
                // GraphicDefs whether or not the name is registered below.
                foreach (Dictionary<string, object> graphics in defines) {
                    GraphicDefNameSet nameSet = new GraphicDefNameSet(graphics);
                    foreach (GraphicDef def in nameSet.Defs) {
                        GraphicDefs.Add(def);
                    }

                    GraphicDef defaultSizeDef = nameSet.GetDefaultSize();

                    // A name set is considered for registration only when it has a default-size
                    // def whose folder path does not contain "Character/".
                    if (defaultSizeDef != null && defaultSizeDef.Folder.IndexOf("Character/") == -1) {
                        var version = defaultSizeDef.Version;
                        var assetID = defaultSizeDef.AssetID;

                        // It must also carry a positive version or asset ID. With both values at
                        // zero or below, the name set stays out of GraphicFactory, though its defs
                        // remain in GraphicDefs.
                        if (version > 0 || assetID > 0) {
                            GraphicFactory.Instance.AddGraphicName(nameSet);
                        }
                    }
                    
                }
            }
            if (details.ContainsKey("hero_defines")) {
                var defines = SafeRead.ListDictStrObj(details, "hero_defines");
                // The three-argument overload fills both the list and the by-ID dictionary from
                // the same records.
                AddRecordSet(defines, HeroDefines, this.HeroDefinesByID);
            }
            if (details.ContainsKey("external_achievement_defines")) {
                var defines = SafeRead.ListDictStrObj(details, "external_achievement_defines");
                AddRecordSet(defines, ExternalAchievementDefines, this.ExternalAchievementDefinesByID);
                // Reports the size of the whole list, which after repeated loads includes earlier
                // records.
                Debug.Log("Definitions had external_achievement_defines " + ExternalAchievementDefines.Count);
            }
            if (details.ContainsKey("loot_defines")) {
                var defines = SafeRead.ListDictStrObj(details, "loot_defines");
                AddRecordSet(defines, LootDefines);
            }
            if (details.ContainsKey("monster_defines")) {
                var defines = SafeRead.ListDictStrObj(details, "monster_defines");
                AddRecordSet(defines, MonsterDefines);
            }
            if (details.ContainsKey("sound_defines")) {
                var defines = SafeRead.ListDictStrObj(details, "sound_defines");
                AddRecordSet(defines, SoundDefines);
                // A fresh table built from all SoundDefines replaces SoundPlayer's IDTable
                // outright. When IDs repeat, the first def in list order is kept.
                Dictionary<int, ISoundEffect> soundIDs = new Dictionary<int, ISoundEffect>();
                foreach (SoundDef def in SoundDefines) {
                    if(!soundIDs.ContainsKey(def.ID))
                        soundIDs.Add(def.ID, def);
                }
                SoundPlayer.Instance.IDTable = soundIDs;
            }
            if (details.ContainsKey("upgrade_defines")) {
                var defines = SafeRead.ListDictStrObj(details, "upgrade_defines");
                AddRecordSet(defines, UpgradeDefines);
            }
            if (details.ContainsKey("language_defines")) {
                var defines = SafeRead.ListDictStrObj(details, "language_defines");
                AddRecordSet(defines, LanguageDefines);
            }
            if (details.ContainsKey("attack_defines")) {
                var defines = SafeRead.ListDictStrObj(details, "attack_defines");
                AddRecordSet(defines, AttackDefines);
            }
            if (details.ContainsKey("quest_defines")) {
                var defines = SafeRead.ListDictStrObj(details, "quest_defines");
                AddRecordSet(defines, QuestDefines);
            }
            if (details.ContainsKey("background_defines")) {
                var defines = SafeRead.ListDictStrObj(details, "background_defines");
                AddRecordSet(defines, BackgroundDefines);
            }
            if (details.ContainsKey("location_defines")) {
                var defines = SafeRead.ListDictStrObj(details, "location_defines");
                AddRecordSet(defines, LocationDefines);
            }
            if (details.ContainsKey("map_defines")) {
                var defines = SafeRead.ListDictStrObj(details, "map_defines");
                AddRecordSet(defines, MapDefines);
            }
            if (details.ContainsKey("adventure_defines")) {
                var defines = SafeRead.ListDictStrObj(details, "adventure_defines");
                AddRecordSet(defines, AdventureDefines);
            }
            if (details.ContainsKey("reset_currency_defines")) {
                var defines = SafeRead.ListDictStrObj(details, "reset_currency_defines");
                AddRecordSet(defines, ResetCurrencyDefines);
            }
            if (details.ContainsKey("area_set_defines")) {
                var defines = SafeRead.ListDictStrObj(details, "area_set_defines");
                AddRecordSet(defines, AreaSetDefines);
            }
            if (details.ContainsKey("cinematics_defines")) {
                var defines = SafeRead.ListDictStrObj(details, "cinematics_defines");
                AddRecordSet(defines, CinematicDefines);
            }
            if (details.ContainsKey("reset_tier_defines")) {
                var defines = SafeRead.ListDictStrObj(details, "reset_tier_defines");
                AddRecordSet(defines, ResetTierDefines);
            }
            if (details.ContainsKey("reset_upgrade_defines")) {
                var defines = SafeRead.ListDictStrObj(details, "reset_upgrade_defines");
                AddRecordSet(defines, ResetUpgradeDefines);
            }
            if (details.ContainsKey("distraction_defines")) {
                var defines = SafeRead.ListDictStrObj(details, "distraction_defines");
                AddRecordSet(defines, DistractionDefines);
            }
            if (details.ContainsKey("tutorial_state_defines")) {
                var defines = SafeRead.ListDictStrObj(details, "tutorial_state_defines");
                AddRecordSet(defines, TutorialStateDefines);
            }
            if (details.ContainsKey("familiar_defines")) {
                var defines = SafeRead.ListDictStrObj(details, "familiar_defines");
                AddRecordSet(defines, FamiliarDefines);
            }
            if (details.ContainsKey("game_rule_defines")) {
                var defines = SafeRead.ListDictStrObj(details, "game_rule_defines");
                AddRecordSet(defines, "rule_name", GameRuleDefinesByRuleName);
            }
            // Runs only after every category is read, so each def's AllDataLoaded can find defs of
            // other kinds. Only the collections yielded by GetListsOfDataDefs receive this call,
            // and defs from earlier loads get it again.
            foreach (var defVar in GetListsOfDataDefs()) {
				defVar.ForEach(def => def.AllDataLoaded());
			}


			// Sorts a copy so TutorialStateDefines keeps its loaded order. The subtraction
			// comparer sorts by Order ascending, and List.Sort does not keep ties in a fixed
			// order.
			var tutorialStateDefsSortedByOrder = new List<TutorialStateDef>(TutorialStateDefines);
			tutorialStateDefsSortedByOrder.Sort((a, b) => a.Order - b.Order);
			for ( int i = 0; i < tutorialStateDefsSortedByOrder.Count; i++ ) {
				// Index is 1-based in Order rank. Example: Orders 30, 10 and 20 get Index 3, 1 and
				// 2.
				tutorialStateDefsSortedByOrder[i].Index = i + 1;
			}

			// Fired last so listeners see finished indexes and tutorial numbering.
			if (OnDefsUpdated != null) {
                OnDefsUpdated();
            }

		}

        /// <summary>
        /// An iterator, so nothing runs until enumerated. Each yield is a lazy Select over the live
        /// collection, so later additions show up on the next walk. Collections not listed here,
        /// such as QuestDefines or FamiliarDefines, are left out of the AllDataLoaded pass in
        /// ReadData.
        /// </summary>
        public IEnumerable<IEnumerable<UnityGameEngine.Data.DataDef>> GetListsOfDataDefs() {

            yield return AbilityDefines.Select(def => def as DataDef);
            yield return AchievementDefines.Values.Select(def => def as DataDef);
            yield return AreaDefines.Select(def => def as DataDef);
            yield return BuffDefines.Select(def => def as DataDef);
            yield return CampaignDefines.Select(def => def as DataDef);
            yield return ChangeLogDefines.Select(def => def as DataDef);
            yield return ChestTypeDefines.Select(def => def as DataDef);
            yield return EffectKeyDefines.Values.Select(def => def as DataDef);
            yield return FormationDefines.Select(def => def as DataDef);
            yield return FormationSaveDefines.Select(def => def as DataDef);
            yield return FormationSlotDefines.Select(def => def as DataDef);
            yield return GraphicDefs.Select(def => def as DataDef);
            yield return HeroDefines.Select(def => def as DataDef);
            yield return LootDefines.Select(def => def as DataDef);
            yield return MonsterDefines.Select(def => def as DataDef);
            yield return PromotionDefines.Select(def => def as DataDef);
            yield return SoundDefines.Select(def => def as DataDef);
            yield return TextDefines.Select(def => def as DataDef);
            yield return UpgradeDefines.Select(def => def as DataDef);
            yield return EffectDefines.Select(def => def as DataDef);
            yield return PremiumItemDefines.Select(def => def as DataDef);
            yield return AdventureDefines.Select(def => def as DataDef);
            yield return ResetTierDefines.Select(def => def as DataDef);
            yield return ResetUpgradeDefines.Select(def => def as DataDef);
            yield return DistractionDefines.Select(def => def as DataDef);
            yield return TutorialStateDefines.Select(def => def as DataDef);
            yield return GameRuleDefinesByRuleName.Values.Select(def => def as DataDef);
            yield return LocationDefines.Select(def => def as DataDef);
            yield return MapDefines.Select(def => def as DataDef);


        }

        /// <summary>
        /// Returns the stored list itself, so callers that modify it change the data set.
        /// </summary>
        public List<ChestTypeDef> GetAllChestTypeDefines() {
            return ChestTypeDefines;
        }

        public List<HeroDef> GetAllHeroDefines() {
            return HeroDefines;
        }

        /// <summary>
        /// Falls back to the literal "Text not found" for unknown keys. A null key throws, since
        /// Dictionary rejects null keys.
        /// </summary>
        public string GetTextDefineByKey(string key) {
            if (TextDefinesByKey.ContainsKey(key)) {
                return TextDefinesByKey[key].Contents;
            }
            return "Text not found";
        }

        /// <summary>
        /// Linear scan returning the first def whose ID matches, or null. The other ID lookups over
        /// lists below follow this same pattern, costing one pass per call.
        /// </summary>
        public AreaSetDef GetAreaSetDefByID(int id) {
            for (int i = 0; i < AreaSetDefines.Count; i++) {
                if (AreaSetDefines[i].ID == id) {
                    return AreaSetDefines[i];
                }
            }
            return null;
        }

        public BackgroundDef GetBackgroundDefByID(int id) {
            for (int i = 0; i < BackgroundDefines.Count; i++) {
                if (BackgroundDefines[i].ID == id) {
                    return BackgroundDefines[i];
                }
            }
            return null;
        }

        public LocationDef GetLocationDefByID(int id) {
            for (int i = 0; i < LocationDefines.Count; i++) {
                if (LocationDefines[i].ID == id) {
                    return LocationDefines[i];
                }
            }
            return null;
        }

        public MapDef GetMapDefByID(int id) {
            for (int i = 0; i < MapDefines.Count; i++) {
                if (MapDefines[i].ID == id) {
                    return MapDefines[i];
                }
            }
            return null;
        }

        public AdventureDef GetAdventureDefByID(int id) {
            for (int i = 0; i < AdventureDefines.Count; i++) {
                if (AdventureDefines[i].ID == id) {
                    return AdventureDefines[i];
                }
            }
            return null;
        }

        public QuestDef GetQuestDefByID(int id) {
            for (int i = 0; i < QuestDefines.Count; i++) {
                if (QuestDefines[i].ID == id) {
                    return QuestDefines[i];
                }
            }
            return null;
        }

        public AbilityDef GetAbilityDefByID(int id) {
            for (int i = 0; i < AbilityDefines.Count; i++) {
                if (AbilityDefines[i].ID == id) {
                    return AbilityDefines[i];
                }
            }
            return null;
        }

        public AttackDef GetAttackDefByID(int id) {
            for (int i = 0; i < AttackDefines.Count; i++) {
                if (AttackDefines[i].ID == id) {
                    return AttackDefines[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Dictionary lookup filled by the keyed AddRecordSet call in ReadData; an unknown ID
        /// returns null.
        /// </summary>
        public ExternalAchievementDef GetExternalAchievementByID(int id) {
            if (ExternalAchievementDefinesByID.ContainsKey(id)) {
                return ExternalAchievementDefinesByID[id];
            }
            return null;
        }

        public EffectDef GetEffectDefByID(int id) {
            for (int i = 0; i < EffectDefines.Count; i++) {
                if (EffectDefines[i].ID == id) {
                    return EffectDefines[i];
                }
            }
            return null;
        }

        public BuffDef GetBuffDefByID(int id) {
            for (int i = 0; i < BuffDefines.Count; i++) {
                if (BuffDefines[i].ID == id) {
                    return BuffDefines[i];
                }
            }
            return null;
        }

        public CampaignDef GetCampaignDefByID(int id) {
            for (int i = 0; i < CampaignDefines.Count; i++) {
                if (CampaignDefines[i].ID == id) {
                    return CampaignDefines[i];
                }
            }
            return null;
        }

        public ChestTypeDef GetChestTypeDefByID(int id) {
            for (int i = 0; i < ChestTypeDefines.Count; i++) {
                if (ChestTypeDefines[i].ID == id) {
                    return ChestTypeDefines[i];
                }
            }
            return null;
        }

        public LootDef GetLootDefByID(int id) {
            for (int i = 0; i < LootDefines.Count; i++) {
                if (LootDefines[i].ID == id) {
                    return LootDefines[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Keyed lookup on HeroDefinesByID; null when the ID was never loaded.
        /// </summary>
        public HeroDef GetHeroDefByID(int id) {
            return HeroDefinesByID.ContainsKey(id) ? HeroDefinesByID[id] : null;
        }

        public MonsterDef GetMonsterDefByID(int id) {
            for (int i = 0; i < MonsterDefines.Count; i++) {
                if (MonsterDefines[i].ID == id) {
                    return MonsterDefines[i];
                }
            }
            return null;
        }

        public UpgradeDef GetUpgradeDefByID(int id) {
            for (int i = 0; i < UpgradeDefines.Count; i++) {
                if (UpgradeDefines[i].ID == id) {
                    return UpgradeDefines[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Reads the achievement dictionary directly, returning null rather than throwing for a
        /// missing ID.
        /// </summary>
        public AchievementDef GetAchievementDefByID(int id) {
            if (AchievementDefines.ContainsKey(id)) {
                return AchievementDefines[id];
            }
            return null;
        }

        /// <summary>
        /// Scans the list by ID, unlike the SKU lookup below, which uses the index built in
        /// ReadData.
        /// </summary>
        public PremiumItemDef GetPremiumItemDefByID(int id) {
            for (int i = 0; i < PremiumItemDefines.Count; i++) {
                if (PremiumItemDefines[i].ID == id) {
                    return PremiumItemDefines[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Either platform's SKU resolves to the same item, since ReadData indexes both.
        /// </summary>
        public PremiumItemDef GetPremiumItemDefBySku(string sku) {
            return PremiumItemDefinesBySku.ContainsKey(sku) ? PremiumItemDefinesBySku[sku] : null;
        }

        public ResetCurrencyDef GetResetCurrencyDefByID(int id) {
            for (int i = 0; i < ResetCurrencyDefines.Count; i++) {
                if (ResetCurrencyDefines[i].ID == id) {
                    return ResetCurrencyDefines[i];
                }
            }
            return null;
        }

        public CinematicDef GetCinematicDefByID(int id) {
            for (int i = 0; i < CinematicDefines.Count; i++) {
                if (CinematicDefines[i].ID == id) {
                    return CinematicDefines[i];
                }
            }
            return null;
        }

        public ResetTierDef GetResetTierDefByID(int id) {
            for (int i = 0; i < ResetTierDefines.Count; i++) {
                if (ResetTierDefines[i].ID == id) {
                    return ResetTierDefines[i];
                }
            }
            return null;
        }

        public ResetUpgradeDef GetResetUpgradeDefByID(int id) {
            for (int i = 0; i < ResetUpgradeDefines.Count; i++) {
                if (ResetUpgradeDefines[i].ID == id) {
                    return ResetUpgradeDefines[i];
                }
            }
            return null;
        }

        public DistractionDef GetDistractionDefByID(int id) {
            for (int i = 0; i < DistractionDefines.Count; i++) {
                if (DistractionDefines[i].ID == id) {
                    return DistractionDefines[i];
                }
            }
            return null;
        }

        public TutorialStateDef GetTutorialStateDefByID(int id) {
            for (int i = 0; i < TutorialStateDefines.Count; i++) {
                if (TutorialStateDefines[i].ID == id) {
                    return TutorialStateDefines[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Exact, case-sensitive string comparison; the first state in loaded order with that Name
        /// wins.
        /// </summary>
        public TutorialStateDef GetTutorialStateDefByName(string name) {
            for (int i = 0; i < TutorialStateDefines.Count; i++) {
                if (TutorialStateDefines[i].Name == name) {
                    return TutorialStateDefines[i];
                }
            }
            return null;
        }

        public FamiliarDef GetFamiliarDefByID(int id) {
            for (int i = 0; i < FamiliarDefines.Count; i++) {
                if (FamiliarDefines[i].ID == id) {
                    return FamiliarDefines[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Null for an unknown rule name; a null rule name throws, as with any Dictionary key.
        /// </summary>
        public GameRuleDef GetGameRuleDefByRuleName(string ruleName) {
            if (GameRuleDefinesByRuleName.ContainsKey(ruleName)) {
                return GameRuleDefinesByRuleName[ruleName];
            }
            return null;
        }

        /// <summary>
        /// Never returns null for a non-null key: an unknown key gets a new EffectKeyDef that runs
        /// CheckInstantAction and is cached, so later calls return the same object.
        /// </summary>
        public EffectKeyDef GetEffectKeyDefByKey(string key) {
            if (!EffectKeyDefines.ContainsKey(key)) {
                var effectDef = new EffectKeyDef();
                effectDef.Key = key;
                effectDef.CheckInstantAction();
                EffectKeyDefines.Add(key, effectDef);
            }
            return EffectKeyDefines[key];
        }


        public static void LocalizeKeys(List<string> keys, Dictionary<string, object> data, List<string> excludeKeys = null) {
        }

        /// <summary>
        /// Splits at the first pipe only, so the fallback may itself contain pipes. Example:
        /// "TITLE|Hello|there" looks up "TITLE" and falls back to "Hello|there". Input with no pipe
        /// comes back unchanged.
        /// </summary>
        public static string LocalizeString(string input) {
            string[] split = input.Split(new char[] { '|' }, 2);
            if (split.Length == 2) {

                if(split[0] == "OBJECTIVE_27_INFLATION_REQUIREMENTS_TEXT") {
                    Debug.Log("key");
                }
                if (TranslatedStrings.ContainsKey(split[0])) {
                    return TranslatedStrings[split[0]];
                }
                return split[1];
            }
            return input;
        }


        /// <summary>
        /// Static and shared by all callers; LocalizeString reads it and returns the text after the
        /// pipe for any key missing here.
        /// </summary>
        public static Dictionary<string, string> TranslatedStrings = new Dictionary<string, string>();

        /// <summary>
        /// Lazy per-hero cache built by GetUpgradesByHero. It is not rebuilt by ReadData, so
        /// upgrades loaded later are missing until this is set back to null.
        /// </summary>
        static public Dictionary<int, List<UpgradeDef>> UpgradesByHero = null;

        /// <summary>
        /// On first call, groups every UpgradeDef by HeroID and sorts each group by RequiredLevel
        /// ascending. Later calls only read the cache.
        /// </summary>
        static public List<UpgradeDef> GetUpgradesByHero(int hero_id) {

            if (UpgradesByHero == null) {
                UpgradesByHero = new Dictionary<int, List<UpgradeDef>>();
                var upgradeDefs = Instance.UpgradeDefines;
                for (int i = 0; i < upgradeDefs.Count; i++) {
                    if (!UpgradesByHero.ContainsKey(upgradeDefs[i].HeroID)) {
                        UpgradesByHero[upgradeDefs[i].HeroID] = new List<UpgradeDef>();
                    }
                    UpgradesByHero[upgradeDefs[i].HeroID].Add(upgradeDefs[i]);
                }

                foreach (List<UpgradeDef> upgradeList in UpgradesByHero.Values) {
                    // Subtraction comparer gives ascending RequiredLevel. Example: levels 50, 10
                    // and 25 end up ordered 10, 25, 50.
                    upgradeList.Sort((a, b) => a.RequiredLevel - b.RequiredLevel);
                }
            }

            // Known heroes get the shared cached list, so editing it changes the cache. Unknown
            // heroes get a new empty list each call, which is not stored.
            return UpgradesByHero.ContainsKey(hero_id) ? UpgradesByHero[hero_id] : new List<UpgradeDef>();
        }

        private object xboxAchievementDefs;

        /// <summary>
        /// Returns the live PremiumItemDefines list rather than a copy.
        /// </summary>
        public List<PremiumItemDef> GetAllPremiumItemDefines() {
            return PremiumItemDefines;
        }
    }
}
