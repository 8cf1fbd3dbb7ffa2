/*
 * Reads one attack definition from a string-keyed dictionary and holds its cooldown and queue
 * state while the game runs. ReadData fills the top-level fields and builds an AttackAnimationInfo
 * from the first entry of "animations". That object in turn builds AttackFrameSequence,
 * DamageOverTimeData and AdditionalTargetsInfo objects from nested dictionaries. At run time,
 * Activate restarts CooldownTimer from CooldownTime, and Ready turns true once the timer reaches
 * zero or below. GetNumTargets and GetProjectileCount start from a base count, add the amounts of
 * "add_ultimate_targets" or "add_attack_targets" buffs, and can add extra targets that scale with
 * the number of monsters on screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.Effects;
using CrusadersGame.GameScreen;
using CrusadersGame.GameUtils;
using UnityEngine;
using UnityGameEngine.Data;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Defs
{
    public class AttackDef : DataDef, ICrusadersObject
    {
        /// <summary>
        /// ReadData sets this from the "target" string. When the key is absent or the string is not
        /// listed, the value stays FRONT, the enum's zero value.
        /// </summary>
        public enum AttackTarget
        {
            FRONT,
            BACK,
            RANDOM,
            CHAINSOURCE,
            GROUND,
            NONE,
            FRONT_2_COL
        }

        /// <summary>
        /// Stays Normal unless the animation's "jump_from" value is exactly "offscreen".
        /// </summary>
        public enum MeleeJumpPoint
        {
            Normal,
            FromOffScreen
        }

        /// <summary>
        /// Stays Hero unless the animation's "character" value is exactly "companion".
        /// </summary>
        public enum AttackCharacter
        {
            Hero,
            Companion
        }
        /// <summary>
        /// Has a single member, so every parsed additional-target entry ends up with this type.
        /// </summary>
        public enum AdditionalTargetsType
        {
            PerMonster
        }

        /// <summary>
        /// Frame timing and per-frame extras for one pass of an attack animation. Every key is
        /// optional and falls back to a default in the constructor.
        /// </summary>
        public class AttackFrameSequence
        {
            public int StartFrame;
            public int DamageFrame;
            public int EndFrame;
            public Dictionary<int, int> SoundFrames;
            public Dictionary<string, EffectDef> EffectFrames;
            public List<EffectDef> EffectsOnMonstersBeforeDamage;
            public List<EffectDef> EffectsOnMonstersAfterDamage;
            public Dictionary<string, Dictionary<string, object>> VisualEffectFrames;
            public List<int> HitFrames;
            public int TargetOffsetX;
            public int TargetOffsetY;

            /// <summary>
            /// Stays -1 when "animation_sequence" is absent.
            /// </summary>
            public int Sequence = -1;
            public int ShootFrame;
            public string ProjectileName;
            public int ProjectileGraphicID;
            public int AOERadius;
            public int ShootOffsetY;
            public int ShootOffsetX;
            public bool Repeat;
            /// <summary>
            /// Both scales stay 1 unless "scale_x" or "scale_y" is given; those values are read as
            /// doubles and narrowed to float.
            /// </summary>
            public float ScaleX = 1f;
            public float ScaleY = 1f;
            /// <summary>
            /// Keeps the same dictionary that was passed in, so callers can read keys this class
            /// does not parse.
            /// </summary>
            public Dictionary<string, object> AllData;

            public AttackFrameSequence(Dictionary<string, object> data)
            {
                AllData = data;
                StartFrame = data.ContainsKey("start_frame") ? SafeRead.Int(data, "start_frame") : 0;
                DamageFrame = data.ContainsKey("damage_frame") ? SafeRead.Int(data, "damage_frame") : 0;
                EndFrame = data.ContainsKey("end_frame") ? SafeRead.Int(data, "end_frame") : 0;
                SoundFrames = data.ContainsKey("sound_frames") ? SafeRead.DictIntInt(data, "sound_frames") : new Dictionary<int, int>();
                Dictionary<string, Dictionary<string, object>> EffectFrames_data = data.ContainsKey("effect_frames") ? SafeRead.DictStrDictStrObj(data, "effect_frames") : new Dictionary<string, Dictionary<string, object>>();
                EffectFrames = new Dictionary<string, EffectDef>();
                // Each "effect_frames" entry keeps its string key, and its value is turned into an
                // EffectDef by GetEffectDefFromString with a null first argument.
                EffectFrames.AddRange(EffectFrames_data.Select(kvp =>
                    new KeyValuePair<string, EffectDef>(kvp.Key, EffectDef.GetEffectDefFromString(null, kvp.Value))));
                // Gathers the single "effect_on_monsters" dictionary first, then each entry of the
                // "effects_on_monsters" list, so both spellings can appear together.
                var effects_on_monsters_datas = new List<Dictionary<string, object>>();
                if (data.ContainsKey("effect_on_monsters"))
                {
                    effects_on_monsters_datas.Add(SafeRead.DictStrObj(data, "effect_on_monsters"));
                }
                if (data.ContainsKey("effects_on_monsters"))
                {
                    effects_on_monsters_datas.AddRange(SafeRead.ListDictStrObj(data, "effects_on_monsters"));
                }
                foreach (var effect_data in effects_on_monsters_datas)
                {
                    // Sends an entry to the after-damage list only when "after_damage" is true.
                    // The key is removed in both branches before conversion, which changes the
                    // caller's nested dictionaries. A list stays null when no entry goes to it, so
                    // readers must check for null.
                    if (effect_data.ContainsKey("after_damage") && SafeRead.Bool(effect_data, "after_damage"))
                    {
                        effect_data.Remove("after_damage");
                        EffectsOnMonstersAfterDamage ??= new List<EffectDef>();
                        EffectsOnMonstersAfterDamage.Add(EffectDef.GetEffectDefFromString(null, effect_data));
                    }
                    else
                    {
                        effect_data.Remove("after_damage");
                        EffectsOnMonstersBeforeDamage ??= new List<EffectDef>();
                        EffectsOnMonstersBeforeDamage.Add(EffectDef.GetEffectDefFromString(null, effect_data));
                    }
                }
                VisualEffectFrames = data.ContainsKey("visual_effect_frames") ? SafeRead.DictStrDictStrObj(data, "visual_effect_frames") : new Dictionary<string, Dictionary<string, object>>();
                // Entries that are null or empty strings are skipped while reading the list.
                HitFrames = data.ContainsKey("hit_frames") ? SafeRead.ListInt(data, "hit_frames", skipNullOrEmptyString: true) : new List<int>();
                TargetOffsetX = data.ContainsKey("target_offset_x") ? SafeRead.Int(data, "target_offset_x") : 0;
                TargetOffsetY = data.ContainsKey("target_offset_y") ? SafeRead.Int(data, "target_offset_y") : 0;
                ShootOffsetX = data.ContainsKey("shoot_offset_x") ? SafeRead.Int(data, "shoot_offset_x") : 0;
                ShootOffsetY = data.ContainsKey("shoot_offset_y") ? SafeRead.Int(data, "shoot_offset_y") : 0;
                ProjectileName = data.ContainsKey("projectile") ? SafeRead.GetString(data, "projectile") : string.Empty;
                // Defaults to 1, not 0, when "projectile_graphic_id" is absent.
                ProjectileGraphicID = data.ContainsKey("projectile_graphic_id") ? SafeRead.Int(data, "projectile_graphic_id") : 1;
                ShootFrame = data.ContainsKey("shoot_frame") ? SafeRead.Int(data, "shoot_frame") : 0;
                AOERadius = data.ContainsKey("aoe_radius") ? SafeRead.Int(data, "aoe_radius") : 0;
                // With no usable hit frames, DamageFrame becomes the only hit. For example,
                // damage_frame 12 and no "hit_frames" gives [12]; an empty "hit_frames" list gives
                // the same result.
                if (HitFrames.Count == 0)
                {
                    HitFrames.Add(DamageFrame);
                }

                Repeat = data.ContainsKey("repeat") ? SafeRead.Bool(data, "repeat") : false;
                ScaleX = data.ContainsKey("scale_x") ? (float)SafeRead.Double(data, "scale_x") : 1f;
                ScaleY = data.ContainsKey("scale_y") ? (float)SafeRead.Double(data, "scale_y") : 1f;
                Sequence = data.ContainsKey("animation_sequence") ? SafeRead.Int(data, "animation_sequence") : -1;
            }
        }

        /// <summary>
        /// Damage-over-time settings from "damage_over_time". All four keys are read without
        /// presence checks, and the double values are narrowed to float.
        /// </summary>
        public class DamageOverTimeData
        {
            public float PercentOfAttackDamage;
            public float Time;
            public float TickTime;
            public int GraphicID;
            public DamageOverTimeData(Dictionary<string, object> data)
            {
                var r = new SafeReader(data);
                PercentOfAttackDamage = (float)r.Double("percent");
                Time = (float)r.Double("time");
                TickTime = (float)r.Double("tick_time");
                GraphicID = r.Int("graphic_id");
            }
        }

        /// <summary>
        /// Describes extra targets added on top of an attack's count. As a struct, each list
        /// element is a copy.
        /// </summary>
        public struct AdditionalTargetsInfo
        {
            public AdditionalTargetsType Type;
            public double Amount;
            public Dictionary<string, object> Details;

            public AdditionalTargetsInfo(Dictionary<string, object> details)
            {
                Details = details;
                Amount = details.ContainsKey("amount") ? SafeRead.Double(details, "amount") : 0;
                // A type string other than "per_monster" still gives PerMonster, but forces Amount
                // to 0, so the entry adds nothing. For example, "per_monster" with amount 0.5 and
                // 7 monsters on screen adds (int)3.5 = 3.
                switch (SafeRead.GetString(details, "type"))
                {
                    case "per_monster":
                        Type = AdditionalTargetsType.PerMonster;
                        break;
                    default:
                        Type = AdditionalTargetsType.PerMonster;
                        Amount = 0;
                        break;
                }
            }
        }

        /// <summary>
        /// Built only from the first entry of an attack's "animations" list.
        /// </summary>
        public class AttackAnimationInfo
        {
            public enum AttackType
            {
                MELEE,
                RANGED,
                STRIX_ULT,
                NRAKK_ULT,
                EVELYN_ULT
            }

            /// <summary>
            /// An absent or unrecognised "type" string leaves this at MELEE.
            /// </summary>
            public AttackType Type;
            public AttackFrameSequence PowerUpSequence;
            public List<AttackFrameSequence> AttackFrameSequences = new List<AttackFrameSequence>();
            public string Animation;
            public AttackFrameSequence FinalSequence;
            public float ShakeOnHit;

            public bool ReturnToFormation = true;
            public int HitSound;
            public int JumpSound;
            public int ShootSound;
            public int LineDamageDistance;
            /// <summary>
            /// Private; callers read it only through GetProjectileCount, where it is the starting
            /// value (default 1).
            /// </summary>
            private int projectileCount;
            public List<AdditionalTargetsInfo> AdditionalTargets;
            /// <summary>
            /// Starts as an all-zero Rect and changes only when "aoe_rect" has all four keys.
            /// </summary>
            public Rect AOERect = new Rect();
            public float ProjectileDelay;
            public bool JumpToTarget;
            public bool JumpFromTarget;
            public int ConeDamageAngle;
            public int ConeDamageDistance;
            public AttackCharacter Character;
            public MeleeJumpPoint JumpPoint;
            /// <summary>
            /// A value of -1 means no chained attack; ChainedAttackDef looks up an attack only when
            /// this differs from -1.
            /// </summary>
            public int ChainAttackID = -1;
            public bool ProjectileMultiHits;
            /// <summary>
            /// Held in milliseconds, although the data gives seconds. It stays null when
            /// "unique_hit_cooldown_time" is absent.
            /// </summary>
            public long? UniqueHitCooldownTime;
            public int UniqueHitMultiplier = 1;
            public int? MaxTargetUniqueHits;
            public int? MaxUniqueHits;
            /// <summary>
            /// Stays -1 when "stun_on_hit" is absent. The nullable stun fields that follow stay
            /// null instead.
            /// </summary>
            public float StunOnHit = -1;
            public double? StunChance;
            public int? StunGraphic;
            public EffectDef CompleteEffect;
            public bool UniqueFinalSequence;
            public DamageOverTimeData DoT;
            public AnimationSequencesDef CustomSequences;
            public Dictionary<string, object> AllData;
            public bool HoldShootFrame;
            public bool UniqueHitOnDamageOnly;

            public AttackAnimationInfo(Dictionary<string, object> data)
            {
                AllData = data;
                Type = AttackType.MELEE;
                if (data.ContainsKey("type"))
                {
                    switch (SafeRead.GetString(data, "type"))
                    {
                        case "melee_attack":
                            Type = AttackType.MELEE;
                            break;
                        case "ranged_attack":
                            Type = AttackType.RANGED;
                            break;
                        case "strix_ultimate":
                            Type = AttackType.STRIX_ULT;
                            break;
                        case "nrakk_ultimate":
                            Type = AttackType.NRAKK_ULT;
                            break;
                        case "evelyn_ultimate":
                            Type = AttackType.EVELYN_ULT;
                            break;
                    }
                }

                Animation = data.ContainsKey("animation") ? SafeRead.GetString(data, "animation") : "default";

                // Each "sequences" entry becomes one frame sequence. Without that key, the whole
                // animation dictionary is read as a single sequence, so frame keys may sit
                // directly on the animation entry. The accessors further down index element 0, so
                // they rely on at least one sequence being present.
                if (data.ContainsKey("sequences"))
                {
                    var sequences = SafeRead.ListDictStrObj(data, "sequences");
                    foreach (var sequence in sequences)
                    {
                        AttackFrameSequences.Add(new AttackDef.AttackFrameSequence(sequence));
                    }
                }
                else
                {
                    AttackFrameSequences.Add(new AttackDef.AttackFrameSequence(data));
                }


                // Stays null unless "power_up_sequence" is present.
                PowerUpSequence = data.ContainsKey("power_up_sequence") ? new AttackFrameSequence(SafeRead.DictStrObj(data, "power_up_sequence")) : null;
                JumpSound = data.ContainsKey("jump_sound") ? SafeRead.Int(data, "jump_sound") : 30;
                ShootSound = data.ContainsKey("shoot_sound") ? SafeRead.Int(data, "shoot_sound") : 107;
                JumpToTarget = data.ContainsKey("jump_to_target") ? SafeRead.Bool(data, "jump_to_target") : false;
                JumpFromTarget = data.ContainsKey("jump_from_target") ? SafeRead.Bool(data, "jump_from_target") : false;
                HitSound = data.ContainsKey("hit_sound") ? SafeRead.Int(data, "hit_sound") : 142;
                LineDamageDistance = data.ContainsKey("line_damage_distance") ? SafeRead.Int(data, "line_damage_distance") : 0;
                ConeDamageAngle = data.ContainsKey("cone_damage_angle") ? SafeRead.Int(data, "cone_damage_angle") : 0;
                ConeDamageDistance = data.ContainsKey("cone_damage_distance") ? SafeRead.Int(data, "cone_damage_distance") : 0;
                // The base projectile count defaults to 1.
                projectileCount = data.ContainsKey("projectile_count") ? SafeRead.Int(data, "projectile_count") : 1;
                ProjectileDelay = data.ContainsKey("projectile_delay") ? (float)SafeRead.Double(data, "projectile_delay") : 0;
                ShakeOnHit = data.ContainsKey("shake_on_hit") ? (float)SafeRead.Double(data, "shake_on_hit") : 0;
                ReturnToFormation = data.ContainsKey("return_to_formation") ? SafeRead.Bool(data, "return_to_formation") : true;
                ChainAttackID = data.ContainsKey("chain_attack_id") ? SafeRead.Int(data, "chain_attack_id") : -1;
                StunOnHit = data.ContainsKey("stun_on_hit") ? (float)SafeRead.Double(data, "stun_on_hit") : -1;
                StunGraphic = data.ContainsKey("stun_graphic") ? SafeRead.Int(data, "stun_graphic") : (int?)null;
                StunChance = data.ContainsKey("stun_chance") ? SafeRead.Double(data, "stun_chance") : (double?)null;
                if (data.ContainsKey("complete_effect"))
                {
                    // This effect is built with GetEffectDefFromJSONObject, while the monster and
                    // frame effects use GetEffectDefFromString.
                    CompleteEffect = EffectDef.GetEffectDefFromJSONObject(SafeRead.DictStrObj(data, "complete_effect"));
                }
                if (data.ContainsKey("damage_over_time"))
                {
                    DoT = new DamageOverTimeData(SafeRead.DictStrObj(data, "damage_over_time"));
                }

                if (data.ContainsKey("character"))
                {
                    var character = SafeRead.GetString(data, "character");
                    if (character == "companion")
                    {
                        Character = AttackCharacter.Companion;
                    }
                }

                if (data.ContainsKey("jump_from"))
                {
                    var jump_from = SafeRead.GetString(data, "jump_from");
                    if (jump_from == "offscreen")
                    {
                        JumpPoint = MeleeJumpPoint.FromOffScreen;
                    }
                }

                if (data.ContainsKey("unique_hit_cooldown_time"))
                {
                    var cooldownTimeInSeconds = SafeRead.Double(data, "unique_hit_cooldown_time");
                    // Converts seconds to whole milliseconds, cutting off any fraction. For
                    // example, 0.25 s becomes 250, and 0.0015 s becomes 1.
                    UniqueHitCooldownTime = (long)(cooldownTimeInSeconds * 1000);
                }

                if (data.ContainsKey("projectile_multi_hits"))
                {
                    ProjectileMultiHits = SafeRead.Bool(data, "projectile_multi_hits");
                }

                if (data.ContainsKey("unique_hit_multiplier"))
                {
                    UniqueHitMultiplier = SafeRead.Int(data, "unique_hit_multiplier");
                }

                if (data.ContainsKey("max_target_unique_hits"))
                {
                    MaxTargetUniqueHits = SafeRead.Int(data, "max_target_unique_hits");
                }

                if (data.ContainsKey("max_unique_hits"))
                {
                    MaxUniqueHits = SafeRead.Int(data, "max_unique_hits");
                }

                if (data.ContainsKey("additional_targets"))
                {
                    AdditionalTargets = new List<AdditionalTargetsInfo>();

                    var targetsData = SafeRead.ListDictStrObj(data, "additional_targets");
                    foreach (var targetsDataItem in targetsData)
                    {
                        AdditionalTargets.Add(new AdditionalTargetsInfo(targetsDataItem));
                    }
                }

                if (data.ContainsKey("unique_final_sequence"))
                {
                    UniqueFinalSequence = SafeRead.Bool(data, "unique_final_sequence");
                }

                if (data.ContainsKey("aoe_rect"))
                {
                    var rectData = SafeRead.DictStrInt(data, "aoe_rect");
                    // A partial rectangle is ignored, and AOERect keeps its earlier value.
                    if (Utils.ContainsKeys(rectData, "x", "y", "width", "height"))
                    {
                        AOERect = Rect.zero;
                        AOERect.x = rectData["x"];
                        AOERect.y = rectData["y"];
                        AOERect.width = rectData["width"];
                        AOERect.height = rectData["height"];
                    }
                }

                if (data.ContainsKey("custom_sequences"))
                {
                    // Starts from SetAsMonsterDefaults, then ReadData applies only the integer
                    // keys given in "custom_sequences".
                    CustomSequences = new AnimationSequencesDef();
                    CustomSequences.SetAsMonsterDefaults();
                    CustomSequences.ReadData(SafeRead.DictStrInt(data, "custom_sequences"));
                }

                HoldShootFrame = data.ContainsKey("hold_shoot_frame") ? SafeRead.Bool(data, "hold_shoot_frame") : false;

                if (data.ContainsKey("unique_hit_on_damage_only"))
                {
                    UniqueHitOnDamageOnly = SafeRead.Bool(data, "unique_hit_on_damage_only");
                }
            }

            /// <summary>
            /// Cycles through the sequences by seq modulo the count. With UniqueFinalSequence, the
            /// last sequence is kept out of the cycle and returned only for the last target. For
            /// example, with 3 sequences and UniqueFinalSequence set, l is 2: seq 0, 1, 2, 3 map to
            /// 0, 1, 0, 1, and lastTarget gives index 2. Without the flag, seq 4 maps to 4 % 3 = 1.
            /// seq should be non-negative.
            /// </summary>
            public AttackFrameSequence GetAttackFrameSequence(int seq, bool lastTarget = false)
            {
                if (lastTarget && UniqueFinalSequence)
                {
                    return AttackFrameSequences[AttackFrameSequences.Count - 1];
                }

                var l = UniqueFinalSequence ? AttackFrameSequences.Count - 1 : AttackFrameSequences.Count;
                return AttackFrameSequences[seq % l];
            }

            /// <summary>
            /// These shortcut properties read only the first sequence, whatever sequence is
            /// playing.
            /// </summary>
            public int TargetOffsetX
            {
                get { return AttackFrameSequences[0].TargetOffsetX; }
            }
            public int TargetOffsetY
            {
                get { return AttackFrameSequences[0].TargetOffsetY; }
            }
            public int DamageFrame
            {
                get { return AttackFrameSequences[0].DamageFrame; }
            }
            public List<int> HitFrames
            {
                get { return AttackFrameSequences[0].HitFrames; }
            }
            public string ProjectileName
            {
                get { return AttackFrameSequences[0].ProjectileName; }
            }
            public int ShootOffsetY
            {
                get { return AttackFrameSequences[0].ShootOffsetY; }
            }
            public int ShootOffsetX
            {
                get { return AttackFrameSequences[0].ShootOffsetX; }
            }

            /// If controller and buffs is null, the value of the field will be returned
            /// instead of processing the buffs/areaeffects/etc
            public int GetProjectileCount(
                AttackDef baseAttack,
                CrusadersGameController controller = null,
                EffectKeyCollection buffs = null
                )
            {
                // Buff amounts are cut to int one at a time before they are added, so two buffs of
                // 1.6 add 2, not 3. Unlike AttackDef.GetNumTargets, buffs here are not filtered by
                // "optional_attack_id". baseAttack is needed whenever buffs is non-null, because
                // it decides between the ultimate and the normal key.
                var count = projectileCount;

                if (buffs != null)
                {
                    var q = new EffectKeyQueryParams(controller, false, true, true, false, true);

                    var effectKeyName = baseAttack.IsUltimate
                        ? "add_ultimate_targets"
                        : "add_attack_targets";

                    var _effects = buffs.GetEffectsByKey(
                        effectKeyName,
                        EffectKeyCollection.ParentMode.IncludeParents,
                        q
                        );

                    foreach (var effect in _effects)
                    {
                        count += (int)effect.GetDefaultComputedAmount();
                    }
                }

                // Per-monster targets need a controller, because they scale with
                // NumMonstersOnScreen at the time of the call. Each entry's product is cut to int
                // separately.
                if (AdditionalTargets != null && controller != null)
                {
                    foreach (var additionalTarget in AdditionalTargets)
                    {
                        switch (additionalTarget.Type)
                        {
                            case AdditionalTargetsType.PerMonster:
                                count += (int)(additionalTarget.Amount * controller.Area.NumMonstersOnScreen);
                                break;
                        }
                    }
                }

                return count;
            }
        }

        /// <summary>
        /// Parsed from the top-level "target" string in ReadData.
        /// </summary>
        public AttackTarget Target;
        public int AOERadius;
        /// <summary>
        /// Read from the first animation entry, not from the top level.
        /// GetBaseCooldownTimeForDamage uses it as a hero ID.
        /// </summary>
        public int? DamageUsesCooldownFromHeroBaseAttack;
        /// <summary>
        /// Also read from the first animation entry; it holds an attack ID taken from
        /// "use_damage_from_other_attack".
        /// </summary>
        public int? UseDamageFromOtherAttack;

        public string Name = "Attack Type J";
        public Dictionary<string, object> AnimationData = new Dictionary<string, object>();
        public float DamageModifier = 1;

        private AttackAnimationInfo animationInfo;
        /// <summary>
        /// Starts at 1 and is replaced by "num_targets" when that key is present.
        /// </summary>
        private int numTargets = 1;
        public int NumTargetsBase => numTargets;

        /// <summary>
        /// Starts from numTargets and adds the amounts of matching buffs, each cut to int. Then,
        /// when withAdditionalTargets is set and a controller is given, it adds per-monster extras.
        /// For example, a base of 1, one matching buff of 2, and amount 0.5 with 5 monsters on
        /// screen gives 1 + 2 + 2 = 5.
        /// </summary>
        public int GetNumTargets(CrusadersGameController controller, EffectKeyCollection buffs, bool withAdditionalTargets)
        {
            int count = numTargets;

            if (buffs != null)
            {
                var q = new EffectKeyQueryParams(controller, false, true, true, false, true);

                var effectKeyName = IsUltimate
                    ? "add_ultimate_targets"
                    : "add_attack_targets";

                var _effects = buffs.GetEffectsByKey(
                    effectKeyName,
                    EffectKeyCollection.ParentMode.IncludeParents,
                    q
                    );

                foreach (var effect in _effects)
                {
                    // A buff without "optional_attack_id" applies to every attack; a buff with it
                    // applies only when the value equals this attack's ID.
                    if (effect.Data.ContainsKey("optional_attack_id") == false)
                    {
                        count += (int)effect.GetDefaultComputedAmount();
                    }
                    else
                    {
                        int optional_attack_id = SafeRead.Int(effect.Data, "optional_attack_id");
                        if (optional_attack_id == this.ID)
                        {
                            count += (int)effect.GetDefaultComputedAmount();
                        }
                    }
                }
            }

            // Needs the animation info, its additional-target list and a controller, and runs only
            // when the caller asks for the extras.
            if (animationInfo != null &&
                animationInfo.AdditionalTargets != null &&
                controller != null &&
                withAdditionalTargets)
            {
                foreach (var additionalTarget in animationInfo.AdditionalTargets)
                {
                    switch (additionalTarget.Type)
                    {
                        case AdditionalTargetsType.PerMonster:
                            count += (int)(additionalTarget.Amount * controller.Area.NumMonstersOnScreen);
                            break;
                    }
                }
            }

            return count;
        }

        public AttackAnimationInfo AnimationInfo => animationInfo;

        public int AttackIconId = 1;

        public string Description = string.Empty;
        public string LongDescription = string.Empty;

        public bool RequiresManualQueue;
        /// <summary>
        /// Queue stores the time from Utils.NowTime here.
        /// </summary>
        public uint LastQueueTime;
        public bool Active;

        /// <summary>
        /// ReadData replaces the whole set when "tags" is present. IsUltimate depends on the
        /// "ultimate" tag.
        /// </summary>
        private HashSet<string> tags = new HashSet<string>();
        private HashSet<string> damageTypes = new HashSet<string>();

        /// <summary>
        /// ReadData sets all three cooldown fields to the same "cooldown" value. CooldownTimer
        /// counts the time left, and Activate and ResetCooldown refill it from CooldownTime.
        /// </summary>
        public float BaseCooldownTime = 1f;
        public float CooldownTime = 1f;
        public float CooldownTimer = 1f;
        /// <summary>
        /// Starts true, so a new attack counts as queued before Queue is ever called.
        /// </summary>
        public bool Queued = true;

        public void Queue()
        {
            Queued = true;
            LastQueueTime = Utils.NowTime();
        }

        public void Dequeue()
        {
            Queued = false;
        }

        public bool IsUltimate => tags.Contains("ultimate");

        public bool HasTag(string tag) { return tags.Contains(tag); }

        public HashSet<string> DamageTypes => damageTypes;

        /// <summary>
        /// Borrows the base cooldown of another hero's base attack when
        /// DamageUsesCooldownFromHeroBaseAttack is set and both the hero and its base attack are
        /// found. Otherwise it returns this attack's own base cooldown. acd must be non-null
        /// whenever that ID is set.
        /// </summary>
        public float GetBaseCooldownTimeForDamage(ActiveCampaignData acd)
        {
            if (this.DamageUsesCooldownFromHeroBaseAttack != null)
            {
                Hero hero = acd.HeroHandler.GetHeroByID(this.DamageUsesCooldownFromHeroBaseAttack.Value);
                if (hero != null && hero.BaseAttack != null)
                {
                    return hero.BaseAttack.BaseCooldownTime;
                }
            }
            return BaseCooldownTime;
        }

        /// <summary>
        /// Gives progress from 0 to 1, with a negative timer treated as 0. For example,
        /// CooldownTime 4 and CooldownTimer 1 give (4 - 1) / 4 = 0.75, and a timer of -0.2 gives 1.
        /// </summary>
        public float CooldownPercent => (CooldownTime - Math.Max(0, CooldownTimer)) / CooldownTime;
        public bool Ready => CooldownTimer <= 0;

        /// <summary>
        /// An attack that needs manual queueing loses its queued flag when it fires, so it must be
        /// queued again. Every attack restarts its timer from the full CooldownTime.
        /// </summary>
        public void Activate()
        {
            if (RequiresManualQueue)
                Queued = false;

            Active = true;
            CooldownTimer = CooldownTime;
        }

        public void Deactivate()
        {
            Active = false;
        }

        /// <summary>
        /// Unlike Activate, this marks the attack inactive and leaves Queued unchanged.
        /// </summary>
        public void ResetCooldown()
        {
            Active = false;
            CooldownTimer = CooldownTime;
        }

        private AttackDef chainedAttackDef;
        /// <summary>
        /// Looks up the chained attack by ChainAttackID when first read and caches it. Reading this
        /// needs a non-null animationInfo. A null lookup result is not cached, so the lookup
        /// repeats on the next read.
        /// </summary>
        public AttackDef ChainedAttackDef
        {
            get 
            { 
                if(chainedAttackDef == null && animationInfo.ChainAttackID != -1)
                {
                    chainedAttackDef = CrusadersGameDataSet.Instance.GetAttackDefByID(animationInfo.ChainAttackID);
                }
                return chainedAttackDef;
            }
        }

        public AttackDef() : base(null)
        {
        }

        /// <summary>
        /// With null data, every field keeps its initializer value.
        /// </summary>
        public AttackDef(Dictionary<string, object> data) : base(null)
        {
            if (data != null)
            {
                ReadData(data);
            }
        }

        /// <summary>
        /// Most keys are optional, and a missing key leaves the current value unchanged.
        /// "long_description" is the exception and is read every time.
        /// </summary>
        public override void ReadData(Dictionary<string, object> data)
        {
            if (data.ContainsKey("id"))
            {
                ID = SafeRead.Int(data, "id");
            }

            if (data.ContainsKey("target"))
            {
                switch (SafeRead.GetString(data, "target"))
                {
                    case "front":
                        Target = AttackTarget.FRONT;
                        break;
                    case "back":
                        Target = AttackTarget.BACK;
                        break;
                    case "random":
                        Target = AttackTarget.RANDOM;
                        break;
                    case "chain_source":
                        Target = AttackTarget.CHAINSOURCE;
                        break;
                    case "ground":
                        Target = AttackTarget.GROUND;
                        break;
                    case "none":
                        Target = AttackTarget.NONE;
                        break;
                    case "front_2_col":
                        Target = AttackTarget.FRONT_2_COL;
                        break;
                }
            }

            if (data.ContainsKey("damage_modifier"))
            {
                DamageModifier = (float)SafeRead.Double(data, "damage_modifier");
            }

            if (data.ContainsKey("num_targets"))
            {
                numTargets = SafeRead.Int(data, "num_targets");
            }

            if (data.ContainsKey("aoe_radius"))
            {
                AOERadius = SafeRead.Int(data, "aoe_radius");
            }

            if (data.ContainsKey("name"))
            {
                Name = SafeRead.GetString(data, "name");
            }

            if (data.ContainsKey("cooldown"))
            {
                // One value sets the base cooldown, the current cooldown and the running timer, so
                // a freshly read attack starts with a full timer and is not Ready.
                BaseCooldownTime = CooldownTime = CooldownTimer = (float)SafeRead.Double(data, "cooldown");
            }

            if (data.ContainsKey("animations"))
            {
                var animationData = SafeRead.ListDictStrObj(data, "animations");
                // Only the first animation entry is parsed; any further entries are not read.
                if (animationData.Count > 0)
                {
                    var anim_0 = animationData[0];
                    animationInfo = new AttackAnimationInfo(anim_0);
                    if (anim_0.ContainsKey("damage_uses_cooldown_from_hero_base_attack"))
                    {
                        DamageUsesCooldownFromHeroBaseAttack = SafeRead.Int(anim_0, "damage_uses_cooldown_from_hero_base_attack");
                    }
                    if (anim_0.ContainsKey("use_damage_from_other_attack"))
                    {
                        UseDamageFromOtherAttack = SafeRead.Int(anim_0, "use_damage_from_other_attack");
                    }
                }
            }

            if (data.ContainsKey("tags"))
            {
                // Null and empty tag strings are skipped before the set is built.
                tags = new HashSet<string>(SafeRead.ListString(data, "tags", skipNullOrEmptyString: true));
            }

            if (data.ContainsKey("damage_types"))
            {
                damageTypes = new HashSet<string>(SafeRead.ListString(data, "damage_types", skipNullOrEmptyString: true));
            }

            if (data.ContainsKey("graphic_id"))
            {
                AttackIconId = SafeRead.Int(data, "graphic_id");
            }

            if (data.ContainsKey("description"))
            {
                Description = SafeRead.GetString(data, "description");
            }

            // Read without a ContainsKey check, unlike the other keys in this method.
            LongDescription = SafeRead.GetString(data, "long_description");
        }

        /// <summary>
        /// The copy shares the same AttackAnimationInfo object as this attack. Fields not listed,
        /// such as tags, damage types, AttackIconId, CooldownTimer and the queue flags, keep their
        /// initializer values in the copy.
        /// </summary>
        public AttackDef Copy()
        {
            return new AttackDef
            {
                ID = ID,
                Target = Target,
                AOERadius = AOERadius,
                DamageModifier = DamageModifier,
                numTargets = numTargets,
                animationInfo = animationInfo,
                Name = Name,
                BaseCooldownTime = BaseCooldownTime,
                CooldownTime = CooldownTime,
                LongDescription = LongDescription,
                Description = Description,
                DamageUsesCooldownFromHeroBaseAttack = DamageUsesCooldownFromHeroBaseAttack,
                UseDamageFromOtherAttack = UseDamageFromOtherAttack,
            };
        }

        /// <summary>
        /// Returns a predicate for effect keys. Effects without "optional_attack_ids" always pass.
        /// Effects with it pass only for a non-null attack whose ID is in that list. This is the
        /// plural list key, while GetNumTargets checks the single "optional_attack_id" value.
        /// </summary>
        public static Func<EffectKey, bool> GetOptionalAttackIdsFilterFunc(AttackDef attackDef)
        {
            return (EffectKey effectKey) =>
            {
                // If the buff has optional ids, check to see if they match the current attack id
                if (effectKey.Data.ContainsKey("optional_attack_ids"))
                {
                    if (attackDef != null)
                    {
                        // Read the data and see if we should apply this attack
                        var optionalAttackIDList = SafeRead.ListInt(effectKey.Data, "optional_attack_ids", skipNullOrEmptyString: true);

                        return optionalAttackIDList.Contains(attackDef.ID);
                    }

                    // we're ignoring the buff
                    return false;
                }
                else
                {
                    // No optional ids in this effect, we can apply it
                    return true;
                }
            };
        }
    }
}
