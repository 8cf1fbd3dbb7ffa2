/*
 * Describes a monster type and turns its server dictionary into typed fields. ReadData sets the
 * core stats and keeps the raw properties dictionary, then ProcessProperties derives most
 * behaviour flags, offsets, effects, health ranges and overlays from it. Copy builds a def that
 * shares Properties, Tags, Sounds and AnimationFrames and reruns ProcessProperties, so derived
 * fields are rebuilt rather than copied. StartModifyProperties gives a def its own Properties
 * dictionary before edits. Attack looks up the attack def by AttackID on first use and keeps a
 * private copy of it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.GameUtils;
using UnityEngine;
using UnityGameEngine.Data;
using UnityGameEngine.Utilities;
using CrusadersGame.GameScreen;

namespace CrusadersGame.Defs
{
    public class MonsterDef : DataDef
    {
        public string Name = string.Empty;
        public int Graphic;
        public double HealthMultiplier = 1;
        public double GoldMultiplier = 1;
        public double BaseSpeed = 50;
        public double SpeedMultiplier = 1;
		public double Speed = 50;
		public bool StaticMonster;
		public Vector2? StaticPosition;
		public float ZOffset;
        public double DamageMod = 1;
        public double Scale = 1;
        public float? HealthBarBottomOffsetY;
        public float HealthBarRangeY;
        
        public bool AllowStun = true;
        public float GoldDropOffsetY;

        /// <summary>
        /// Cache filled by the Attack getter; because it is public, a value assigned here is
        /// returned instead of doing the lookup.
        /// </summary>
        public AttackDef attackDef;
        /// <summary>
        /// Id used by Attack; zero or below means no lookup happens, and Attack returns whatever
        /// attackDef already holds.
        /// </summary>
        public int AttackID = 1;
        /// <summary>
        /// ReadData resets these to monster defaults, and a 'sequences' property can then override
        /// them; Copy shares this instance with the copy.
        /// </summary>
        public AnimationSequencesDef AnimationFrames = new AnimationSequencesDef(0, 1, 2, 3, 4, 5, 6, 7, 3);

        public int Level;
        
        /// <summary>
        /// Starts with one Normal range. ProcessProperties sets its type and may add ranges before
        /// and after it, and tracks its position in defaultHealthRangeIndex.
        /// </summary>
        public List<HealthRange> HealthRanges = new List<HealthRange>
        {
            new HealthRange { HealthType = MonsterHealthType.Normal, MaxHealth = 0, DontOverrideMaxHealth = false }
        };
        int defaultHealthRangeIndex = 0; // HealthRanges index that customisation takes place on
        
        public double SpeedScale = 1;
        public double Gold;
        public bool Boss;
        public bool PowerBoosts;
        public double AttackDPS;
        public bool Indestructible;
        public bool StartIndestructible;
        public double? RemoveIndestructibleTimer;
        public bool OneShotDamage;
        public string InstaKill;
        public bool InstaWipe;
        public bool DieAfterDamageHero;
        public int? DieAfterDamageGraphicID;
        public bool DiesAtFormation;

        public bool ClickDamageOnly;
        public bool StartClickDamageOnly;

        public bool StartInvisible;
        public double? RemoveInvisibleTimer;

        public bool BlocksSpawns = true;

        public Vector2 TargetOffset = new Vector2(0, 0);
        public Vector2 AttackOffset = new Vector2(64, 0);
        /// <summary>
        /// Set only by ProcessProperties, which uses 20 and (-60, -85) when the properties give no
        /// values.
        /// </summary>
        int shootFrame;
        Vector2 shootOffset;
        
        public bool HitStuns = true;

        public Dictionary<string, object> Properties;
        public Dictionary<string, object> Sounds;
        public List<EffectDef> MonsterEffects;
        
        public double? OverrideHealth;
        public double? HealsAllMonstersPercent;
        /// <summary>
        /// Effects this monster applies to other monsters. ProcessProperties rebuilds the list, and
        /// GetOtherMonsterEffects returns it.
        /// </summary>
        private List<AdditionalMonsterEffects> otherMonsterEffects = new List<AdditionalMonsterEffects>();
        public bool IsObjectiveGeneratedMonster;
        public bool IsQuestCollectMonster;

        /// <summary>
        /// Extra multipliers taken from the properties dictionary, kept apart from the top-level
        /// modifiers; AdditionalDamageMultiplier enters GetAttackDamage.
        /// </summary>
        public double AdditionalHealthMultiplier = 1;
        public double? OverrideHealthMultiplier = null;
        public double AdditionalGoldMultiplier = 1;
        public double AdditionalDamageMultiplier = 1;
        public double AdditionalSpeedMultiplier = 1;

        public int? AttackFrame;

        public List<EffectDef> EffectsOnHit;
        public List<EffectDef> EffectsWhenHit;

        /// <summary>
        /// Filled by ReadData and tested by ParseTagExpression; Copy shares the same set.
        /// </summary>
        public HashSet<string> Tags = new HashSet<string>();

        public double? UndeadRespawnTime;

        public Dictionary<string, object> BecomeStaticAt;
        public Dictionary<string, object> WaitForMonsterDeath;
        public Dictionary<string, object> WaitForMonsterSpawn;
        public Dictionary<string, object> SpawnsOnDeath;
        public Dictionary<string, object> SpecialAbility;

        public float? ForceSpawnY;

        public string DeathAnimation;
        public bool DeathAnimationReplacesHit;

        /// <summary>
        /// Built from each 'overlays' entry; missing x, y and scale read as 0, and missing bottom
        /// reads as false.
        /// </summary>
        public struct DefaultOverlay {
            public int Graphic;
            public float XOffset;
            public float YOffset;
            public bool IsBottom;
            public float Scale;
        }

        /// <summary>
        /// Built from 'spawn_doodad_on_death'; the sequence defaults to 0 when absent.
        /// </summary>
        public struct DeathDoodad {
            public int GraphicId;
            public int Sequence;
        }

        public List<DefaultOverlay> DefaultOverlays;

        public List<AdditionalLayer> AdditionalLayers;
        public DeathDoodad? SpawnDoodadOnDeath;

        public enum MonsterHealthType {
            Normal,
            HitsBased,
            ArmorBased,
            Favor,
        }

        public struct HealthRange {
            public MonsterHealthType HealthType;
            public double MaxHealth;
            public bool DontOverrideMaxHealth;

            /// <summary>
            /// The type stays Normal when 'type' is absent or not recognised. 'amount' is read
            /// whether or not it is present, and the no-override flag is true only when its key
            /// exists and reads true.
            /// </summary>
            public HealthRange(Dictionary<string, object> details) {
                HealthType = MonsterHealthType.Normal;
                if (details.ContainsKey("type")) {
                    HealthType = GetHealthType(details.GetString("type"));
                }
                MaxHealth = details.Double("amount");
                DontOverrideMaxHealth = details.ContainsKey("dont_override") && details.Bool("dont_override");
            }
        }
        /// <summary>
        /// Any unlisted string, including null, falls to Normal.
        /// </summary>
        public static MonsterHealthType GetHealthType(string type) {
            switch (type) {
                case "hits_based":
                    return MonsterHealthType.HitsBased;
                case "armor_based":
                    return MonsterHealthType.ArmorBased;
                case "favor":
                    return MonsterHealthType.Favor;
                case "normal":
                default:
                    return MonsterHealthType.Normal;
            }
        }

        /// <summary>
        /// Position of the range built from this def's own properties; it moves up by one for each
        /// range inserted in front of it.
        /// </summary>
        public int DefaultHealthRangeIndex => defaultHealthRangeIndex;
        /// <summary>
        /// HealthRange is a struct, so changing a value read from here leaves the list untouched;
        /// assign a whole new value to change the stored range.
        /// </summary>
        public HealthRange DefaultHealthRange {
            get => HealthRanges[defaultHealthRangeIndex];
            set => HealthRanges[defaultHealthRangeIndex] = value;
        }

        public double? KillsDecreaseFavor;
        /// <summary>
        /// Default is a 64-by-64 rectangle centred on the origin; the 'footprint' property can
        /// replace it.
        /// </summary>
        public Rect Footprint = new Rect(-32, -32, 64, 64);
        public bool Passable = true;
        public bool TreasureMonster;
        public struct AdditionalLayer {
            public int GraphicID;
            public float ZOffset;
            /// <summary>
            /// graphic_id is read as required, and z_offset defaults to 0.
            /// </summary>
            public AdditionalLayer(Dictionary<string, object> data) {
                GraphicID = data.Int("graphic_id");
                ZOffset = data.ContainsKey("z_offset") ? (float)data.Double("z_offset") : 0;
            }
        }

        /// <summary>
        /// Looks up the def on first access when none is cached and AttackID is positive. A found
        /// def is copied, so changes to it stay with this monster def. A missing one is reported
        /// once per AttackID, together with the current objective id and area level, or -1 for both
        /// when no objective is active. The field then stays null, so later reads repeat the lookup
        /// but not the report.
        /// </summary>
        public AttackDef Attack
        {
            get
            {
                if (attackDef == null && AttackID > 0)
                {
                    attackDef = CrusadersGameDataSet.Instance.GetAttackDefByID(AttackID);
                    if (attackDef == null)
                    {
                        if (!reportedNullAttackDefs.Contains(AttackID))
                        {
                            reportedNullAttackDefs.Add(AttackID);

                            int objAbbrev = -1;
                            int areaLevel = -1;
                            if (User.UserData.Instance.ActiveCampaignData != null && User.UserData.Instance.ActiveCampaignData.CurrentObjective != null)
                            {
                                objAbbrev = User.UserData.Instance.ActiveCampaignData.CurrentObjective.ID;
                                areaLevel = User.UserData.Instance.ActiveCampaignData.CurrentAreaLevel;
                            }
                            ServerRequests.Instance.ReportException($"Tried to get AttackID {AttackID} for monster {ID}, and it was null (obj: {objAbbrev}, area: {areaLevel})", null);
                        }
                    }
                    else
                    {
                        attackDef = attackDef.Copy();
                    }
                }
                return attackDef;
            }
        }

        /// <summary>
        /// Damage per attack is DPS times the attack's base cooldown, scaled by three modifiers.
        /// For example, AttackDPS 10, cooldown 2, DamageMod 1.5, DamageModifier 1 and
        /// AdditionalDamageMultiplier 2 gives 10*2*1.5*1*2 = 60.
        /// </summary>
        public double GetAttackDamage(AttackDef attack)
        {
            return AttackDPS * attack.BaseCooldownTime * DamageMod * attack.DamageModifier * AdditionalDamageMultiplier;
        }

        /// <summary>
        /// Goes through Attack, so reading it can trigger the lookup and its one-time report.
        /// </summary>
        public bool IsRanged => Attack != null && Attack.AnimationInfo.Type == AttackDef.AttackAnimationInfo.AttackType.RANGED;

        public int ShootFrame => shootFrame;
        public Vector2 ShootOffset => shootOffset;

        public MonsterDef()
            : base(null)
        {
        }

        /// <summary>
        /// A null dictionary skips ReadData, so every field keeps its initial value and Properties
        /// and Sounds stay null.
        /// </summary>
        public MonsterDef(Dictionary<string, object> data) : base(null)
        {
            if (data != null)
            {
                ReadData(data);
            }
        }

        /// <summary>
        /// Evaluates the expression against this def's tags; defaultVal is passed through to
        /// TagParser.
        /// </summary>
        public bool ParseTagExpression(string tagExpression, bool defaultVal = false)
        {
            return TagParser.Parse(tagExpression, Tags, defaultVal);
        }

        public override void ReadData(Dictionary<string, object> data)
        {
            // Reset first, so a 'sequences' property applied later by ProcessProperties overrides
            // the monster defaults.
            AnimationFrames.SetAsMonsterDefaults();

            if (data.ContainsKey("id"))
            {
                ID = SafeRead.Int(data, "id");
            }

            if (data.ContainsKey("name"))
            {
                // The name passes through localization before it is stored.
                Name = CrusadersGameDataSet.LocalizeString(SafeRead.GetString(data, "name"));
            }

            if (data.ContainsKey("graphic_id"))
            {
                Graphic = SafeRead.Int(data, "graphic_id");
            }

            if (data.ContainsKey("health_modifier"))
            {
                HealthMultiplier = SafeRead.Double(data, "health_modifier");
            }

            if (data.ContainsKey("gold_modifier"))
            {
                GoldMultiplier = SafeRead.Double(data, "gold_modifier");
            }

            if (data.ContainsKey("damage_modifier"))
            {
                DamageMod = SafeRead.Double(data, "damage_modifier");
            }

            if (data.ContainsKey("speed_modifier"))
            {
                SpeedMultiplier = SafeRead.Double(data, "speed_modifier");
            }

            if (data.ContainsKey("scale"))
            {
                Scale = SafeRead.Double(data, "scale");
            }

            if (data.ContainsKey("attack_id"))
            {
                AttackID = SafeRead.Int(data, "attack_id");
            }

            if (data.ContainsKey("properties"))
            {
                Properties = SafeRead.DictStrObj(data, "properties");
            }
            else
            {
                // Properties is non-null after ReadData, so ProcessProperties runs its parsing
                // even when there is no 'properties' key.
                Properties = new Dictionary<string, object>();
            }

            if (data.ContainsKey("tags"))
            {
                // Tags are added to the existing set, so reading again, or reading into a def
                // whose set is shared, accumulates tags.
                Tags.AddRange(SafeRead.ListString(data, "tags"));
            }

            if (data.ContainsKey("sounds"))
            {
                Sounds = SafeRead.DictStrObj(data, "sounds");
            }
            // Sounds is non-null after this, whether the key was missing or read as null.
            if (Sounds == null)
            {
                Sounds = new Dictionary<string, object>();
            }

            // Runs last because it parses the Properties dictionary set above.
            ProcessProperties();
        }

        public void ProcessProperties()
        {
            // Without a dictionary every derived field keeps its current value, including the
            // shoot frame and offset.
            if (Properties == null)
            {
                return;
            }

            shootFrame = Properties.ContainsKey("shoot_frame") ? SafeRead.Int(Properties, "shoot_frame") : 20;
            int x = Properties.ContainsKey("projectile_x") ? SafeRead.Int(Properties, "projectile_x") : -60;
            int y = Properties.ContainsKey("projectile_y") ? SafeRead.Int(Properties, "projectile_y") : -85;

            shootOffset = new Vector2(x, y);

            if (Properties.ContainsKey("power_boosts"))
            {
                PowerBoosts = SafeRead.Bool(Properties, "power_boosts");
            }

            // A bool sets Indestructible directly. The string 'until_attack' sets only
            // StartIndestructible, and other strings change nothing. Any other value, such as a
            // number, makes the monster indestructible and is read as RemoveIndestructibleTimer,
            // so 5 gives a timer of 5.
            if (Properties.ContainsKey("indestructible"))
            {
                if (Properties["indestructible"] is bool)
                {
                    Indestructible = (bool) Properties["indestructible"];
                }
                else if (Properties["indestructible"] is string)
                {
                    string indestructibleMode = (string)Properties["indestructible"];
                    if (indestructibleMode == "until_attack")
                    {
                        StartIndestructible = true;
                    }
                }
                else
                {
                    Indestructible = true;
                    RemoveIndestructibleTimer = SafeRead.Double(Properties, "indestructible");
                }
            }

            if (Properties.ContainsKey("blocks_spawns"))
            {
                BlocksSpawns = SafeRead.Bool(Properties, "blocks_spawns");
            }

            // True maps to the mode 'hero' and false leaves InstaKill unchanged; any other value
            // is read as the mode string.
            if (Properties.ContainsKey("insta_kill"))
            {
                if (Properties["insta_kill"] is bool)
                {
                    if ((bool) Properties["insta_kill"])
                    {
                        InstaKill = "hero";
                    }
                }
                else
                {
                    InstaKill = SafeRead.GetString(Properties, "insta_kill");
                }
            }

            // Only the presence of the key matters; its value is not read.
            if (Properties.ContainsKey("insta_wipe"))
            {
                InstaWipe = true;
            }

            if (Properties.ContainsKey("die_after_damage_hero"))
            {
                DieAfterDamageHero = SafeRead.Bool(Properties, "die_after_damage_hero");
            }

            if (Properties.ContainsKey("die_after_damage_graphic_id"))
            {
                DieAfterDamageGraphicID = SafeRead.Int(Properties, "die_after_damage_graphic_id");
            }
            
            if (Properties.ContainsKey("dies_at_formation"))
            {
                DiesAtFormation = SafeRead.Bool(Properties, "dies_at_formation");
            }

            if (Properties.ContainsKey("click_only"))
            {
                ClickDamageOnly = SafeRead.Bool(Properties, "click_only");
            }

            if (Properties.ContainsKey("start_click_only"))
            {
                StartClickDamageOnly = SafeRead.Bool(Properties, "start_click_only");
            }

            if (Properties.ContainsKey("override_health"))
            {
                OverrideHealth = SafeRead.Double(Properties, "override_health");
            }

            // A bool sets the flag; any other value starts the monster invisible and is read as
            // RemoveInvisibleTimer.
            if (Properties.ContainsKey("start_invisible"))
            {
                if (Properties["start_invisible"] is bool)
                {
                    StartInvisible = (bool)Properties["start_invisible"];
                }
                else
                {
                    StartInvisible = true;
                    RemoveInvisibleTimer = SafeRead.Double(Properties, "start_invisible");
                }
            }

            // Each axis is read as an int and overridden on its own, so the other axis keeps its
            // default.
            if (Properties.ContainsKey("target_offset_x"))
            {
                TargetOffset.x = SafeRead.Int(Properties, "target_offset_x");
            }

            if (Properties.ContainsKey("target_offset_y"))
            {
                TargetOffset.y = SafeRead.Int(Properties, "target_offset_y");
            }

            if (Properties.ContainsKey("attack_offset_x"))
            {
                AttackOffset.x = SafeRead.Int(Properties, "attack_offset_x");
            }

            if (Properties.ContainsKey("attack_offset_y"))
            {
                AttackOffset.y = SafeRead.Int(Properties, "attack_offset_y");
            }

            // Cleared first so that reprocessing rebuilds the list instead of appending to it.
            otherMonsterEffects.Clear();
            if (Properties.ContainsKey("protects_other_monsters"))
            {
                otherMonsterEffects.Add(new GameScreen.MonsterEffectProtection(SafeRead.DictStrObj(Properties, "protects_other_monsters")));
            }
            if (Properties.ContainsKey("effects_on_other_monsters"))
            {
                otherMonsterEffects.Add(new GameScreen.AllMonsterAdditionalEffects(SafeRead.ListDictStrObj(Properties, "effects_on_other_monsters"), false, false));
            }

            if (Properties.ContainsKey("heal_monsters_percent"))
            {
                HealsAllMonstersPercent = SafeRead.Double(Properties, "heal_monsters_percent");
            }

            if (Properties.ContainsKey("health_multiplier"))
            {
                AdditionalHealthMultiplier = SafeRead.Double(Properties, "health_multiplier");
            }
            if (Properties.ContainsKey("override_health_multiplier"))
            {
                OverrideHealthMultiplier = SafeRead.Double(Properties, "override_health_multiplier");
            }
            if (Properties.ContainsKey("gold_multiplier"))
            {
                AdditionalGoldMultiplier = SafeRead.Double(Properties, "gold_multiplier");
            }
            if (Properties.ContainsKey("damage_multiplier"))
            {
                AdditionalDamageMultiplier = SafeRead.Double(Properties, "damage_multiplier");
            }
            if (Properties.ContainsKey("speed_multiplier"))
            {
                AdditionalSpeedMultiplier = SafeRead.Double(Properties, "speed_multiplier");
            }
            if (Properties.ContainsKey("attack_frame"))
            {
                AttackFrame = SafeRead.Int(Properties, "attack_frame");
            }

            // Works on a copy of the struct and writes it back. The type is reset to Normal first,
            // so an absent flag undoes an earlier type. If both flags are true, armor-based wins
            // because it is checked second.
            HealthRange hr = HealthRanges[defaultHealthRangeIndex];
            hr.HealthType = MonsterHealthType.Normal;
            if (Properties.ContainsKey("hits_based_damage") && SafeRead.Bool(Properties, "hits_based_damage")) {
                hr.HealthType = MonsterHealthType.HitsBased;
            }
            if (Properties.ContainsKey("armor_based_damage") && SafeRead.Bool(Properties, "armor_based_damage")) {
                hr.HealthType = MonsterHealthType.ArmorBased;
            }
            HealthRanges[defaultHealthRangeIndex] = hr;

            // Each entry is inserted at the front, so the list order is reversed and the default
            // index moves up one per entry; ranges A then B give [B, A, default] with the index at
            // 2.
            if (Properties.ContainsKey("first_health_ranges")) {
                List<Dictionary<string, object>> healthRangesData = SafeRead.ListDictStrObj(Properties, "first_health_ranges");
                foreach (Dictionary<string, object> data in healthRangesData) {
                    HealthRanges.Insert(0, new HealthRange(data));
                    ++defaultHealthRangeIndex;
                }
            }
            // Appended after the default range, in the given order.
            if (Properties.ContainsKey("last_health_ranges")) {
                List<Dictionary<string, object>> healthRangesData = SafeRead.ListDictStrObj(Properties, "last_health_ranges");
                foreach (Dictionary<string, object> data in healthRangesData) {
                    HealthRanges.Add(new HealthRange(data));
                }
            }

            // A single effect may be a string or a dictionary; whichever form is not used is
            // passed as null.
            if (Properties.ContainsKey("effect_on_hit"))
            {
                string effectjson = null;
                Dictionary<string, object> effectObj = null;
                if (Properties["effect_on_hit"] is string)
                {
                    effectjson = (string)Properties["effect_on_hit"];
                }
                else
                {
                    effectObj = SafeRead.DictStrObj(Properties, "effect_on_hit");
                }
                EffectsOnHit = new List<EffectDef>{ EffectDef.GetEffectDefFromString(effectjson, effectObj) };
            }
            // Checked after the single form, so a list here replaces EffectsOnHit. A value that is
            // not a List<object> is ignored, and non-string items are cast to dictionaries.
            if (Properties.ContainsKey("effects_on_hit") && Properties["effects_on_hit"] is List<object>)
            {
                EffectsOnHit = new List<EffectDef>(((List<object>)Properties["effects_on_hit"])
                    .Select(effectData =>
                    {
                        if (effectData is string)
                        {
                            return EffectDef.GetEffectDefFromString((string)effectData, null);
                        }
                        return EffectDef.GetEffectDefFromString(null, (Dictionary<string, object>)effectData);
                    }));
            }

            // Same forms and precedence as the on-hit effects above.
            if (Properties.ContainsKey("effect_when_hit"))
            {
                string effectjson = null;
                Dictionary<string, object> effectObj = null;
                if (Properties["effect_when_hit"] is string)
                {
                    effectjson = (string)Properties["effect_when_hit"];
                }
                else
                {
                    effectObj = SafeRead.DictStrObj(Properties, "effect_when_hit");
                }
                EffectsWhenHit = new List<EffectDef>{ EffectDef.GetEffectDefFromString(effectjson, effectObj) };
            }
            if (Properties.ContainsKey("effects_when_hit") && Properties["effects_when_hit"] is List<object>)
            {
                EffectsWhenHit = new List<EffectDef>(((List<object>)Properties["effects_when_hit"])
                    .Select(effectData =>
                    {
                        if (effectData is string)
                        {
                            return EffectDef.GetEffectDefFromString((string)effectData, null);
                        }
                        return EffectDef.GetEffectDefFromString(null, (Dictionary<string, object>)effectData);
                    }));
            }

            // Overlays are appended to any existing list, which is created on first use.
            if (Properties.ContainsKey("overlays")) {
                List<Dictionary<string, object>> overlays = SafeRead.ListDictStrObj(Properties, "overlays");
                foreach (Dictionary<string, object> overlayData in overlays) {
                    DefaultOverlay overlay = new DefaultOverlay() {
                        Graphic = overlayData.Int("graphic"),
                        XOffset = overlayData.ContainsKey("x") ? (float)overlayData.Double("x") : 0,
                        YOffset = overlayData.ContainsKey("y") ? (float)overlayData.Double("y") : 0,
                        IsBottom = overlayData.ContainsKey("bottom") ? overlayData.Bool("bottom") : false,
                        Scale = overlayData.ContainsKey("scale") ? (float)overlayData.Double("scale") : 0,
                    };
                    if (DefaultOverlays == null) {
                        DefaultOverlays = new List<DefaultOverlay>();
                    }
                    DefaultOverlays.Add(overlay);
                }
            }

            if (Properties.ContainsKey("undead_respawn_time"))
            {
                UndeadRespawnTime = SafeRead.Double(Properties, "undead_respawn_time");
            }

            if (Properties.ContainsKey("footprint"))
            {
                Footprint = SafeRead.GetRect(Properties, "footprint");
            }

            if (Properties.ContainsKey("passable"))
            {
                Passable = SafeRead.Bool(Properties, "passable");
            }

            if (Properties.ContainsKey("spawn_doodad_on_death")) {
                Dictionary<string, object> data = SafeRead.DictStrObj(Properties, "spawn_doodad_on_death");
                SpawnDoodadOnDeath = new DeathDoodad() {
                    GraphicId = data.Int("graphic_id"),
                    Sequence = data.ContainsKey("sequence") ? data.Int("sequence") : 0,
                };
            }
            
            if (Properties.ContainsKey("become_static_at"))
            {
                BecomeStaticAt = SafeRead.DictStrObj(Properties, "become_static_at");
            }

            if (Properties.ContainsKey("wait_for_monster_death"))
            {
                WaitForMonsterDeath = SafeRead.DictStrObj(Properties, "wait_for_monster_death");
            }
            if (Properties.ContainsKey("wait_for_monster_spawn"))
            {
                WaitForMonsterSpawn = SafeRead.DictStrObj(Properties, "wait_for_monster_spawn");
            }

            if (Properties.ContainsKey("one_shot_damage"))
            {
                OneShotDamage = SafeRead.Bool(Properties, "one_shot_damage");
            }
            if (Properties.ContainsKey("spawns_monster_on_death"))
            {
                SpawnsOnDeath = SafeRead.DictStrObj(Properties, "spawns_monster_on_death");
            }
            // Each entry becomes a layer through the AdditionalLayer constructor, and the result
            // replaces any earlier list.
            if (Properties.ContainsKey("additional_layers")) {
                AdditionalLayers = new List<AdditionalLayer>(SafeRead.ListDictStrObj(Properties, "additional_layers").Select((data) =>
                {
                    return new AdditionalLayer(data);
                }));
            }
            if (Properties.ContainsKey("hit_stuns"))
            {
                HitStuns = SafeRead.Bool(Properties, "hit_stuns");
            }

            if (Properties.ContainsKey("special_ability"))
            {
                SpecialAbility = SafeRead.DictStrObj(Properties, "special_ability");
            }

            if (Properties.ContainsKey("health_bar_bottom_offset_y"))
            {
                HealthBarBottomOffsetY = (float)SafeRead.Double(Properties, "health_bar_bottom_offset_y");
            }
            if (Properties.ContainsKey("health_bar_range_y"))
            {
                HealthBarRangeY = (float)SafeRead.Double(Properties, "health_bar_range_y");
            }
            if (Properties.ContainsKey("gold_drop_offset_y"))
            {
                GoldDropOffsetY = (float)SafeRead.Double(Properties, "gold_drop_offset_y");
            }

            // Applied after ReadData's reset to monster defaults.
            if (Properties.ContainsKey("sequences"))
            {
                AnimationFrames.ReadData(SafeRead.DictStrInt(Properties, "sequences"));
            }

            if (Properties.ContainsKey("force_spawn_y"))
            {
                ForceSpawnY = (float)SafeRead.Double(Properties, "force_spawn_y");
            }

            // Each item is converted by EffectDef.GetEffectDefFromJSONObject; a value that is not
            // a List<object> is ignored.
            if (Properties.ContainsKey("monster_effects") && Properties["monster_effects"] is List<object>)
            {
                MonsterEffects = ((List<object>)Properties["monster_effects"]).Select(EffectDef.GetEffectDefFromJSONObject).ToList();
            }

            if (Properties.ContainsKey("kills_decrease_favor"))
            {
                KillsDecreaseFavor = SafeRead.Double(Properties, "kills_decrease_favor");
            }

            if (Properties.ContainsKey("death_animation"))
            {
                DeathAnimation = SafeRead.GetString(Properties, "death_animation");

                // Read only when a death animation is given; otherwise the flag stays false.
                if (Properties.ContainsKey("death_animation_replaces_hit"))
                {
                    DeathAnimationReplacesHit = SafeRead.Bool(Properties, "death_animation_replaces_hit");
                }
            }
        }

        /// <summary>
        /// Returns the internal list itself, so it reflects any later ProcessProperties call.
        /// </summary>
        public IEnumerable<AdditionalMonsterEffects> GetOtherMonsterEffects()
        {
            return otherMonsterEffects;
        }

        /// <summary>
        /// True while Properties may be a dictionary shared with other defs, as it is after Copy.
        /// </summary>
        bool hasOriginalProperties = true;

        /// <summary>
        /// The first call replaces Properties with a shallow copy, so later edits don't reach a def
        /// sharing the old dictionary; nested dictionaries and lists are still shared. Call this
        /// before changing Properties.
        /// </summary>
        public void StartModifyProperties()
        {
            if (hasOriginalProperties)
            {
                Properties = new Dictionary<string, object>(Properties);
                hasOriginalProperties = false;
            }
        }

        /// <summary>
        /// Static, so each missing AttackID is reported once across all monster defs.
        /// </summary>
        static HashSet<int> reportedNullAttackDefs = new HashSet<int>();

        /// <summary>
        /// The copy shares Properties, Tags, Sounds and AnimationFrames with this def and leaves
        /// attackDef empty, so it fetches its own attack copy. Fields not assigned here, such as
        /// Level, Gold, Boss, BaseSpeed and StaticMonster, keep their initial values.
        /// </summary>
        public MonsterDef Copy()
        {
            MonsterDef newDef = new MonsterDef();
            newDef.ID = ID;
            newDef.Name = Name;
            newDef.Graphic = Graphic;
            newDef.HealthMultiplier = HealthMultiplier;
            newDef.GoldMultiplier = GoldMultiplier;
            newDef.DamageMod = DamageMod;
            newDef.Speed = Speed;
            newDef.Scale = Scale;
            newDef.Properties = Properties;
            newDef.IsObjectiveGeneratedMonster = IsObjectiveGeneratedMonster;
            newDef.Tags = Tags;
            // Rebuilds the derived fields from the shared Properties on a fresh def, whose health
            // ranges and other-monster effects start from their initial values.
            newDef.ProcessProperties();
            newDef.AttackID = AttackID;
            newDef.Sounds = Sounds;
            newDef.AnimationFrames = AnimationFrames;
            newDef.SpeedMultiplier = SpeedMultiplier;
            newDef.AllowStun = AllowStun;
            newDef.StaticPosition = StaticPosition;
            newDef.ZOffset = ZOffset;
            return newDef;
        }
    }
}
