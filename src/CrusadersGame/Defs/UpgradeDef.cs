/*
 * Defines a hero upgrade. ReadData loads its fields and optional type name. AllDataLoaded needs
 * the whole data set in place: it parses the effect string into an EffectDef, flags world-reset
 * upgrades, infers the type when the data gave none, and records the hero on any ability the
 * upgrade unlocks. During play, CampaignActivated creates the effect key collection once,
 * GetFinalCost prices the upgrade for the active campaign, and MeetsRequiredLevel checks the
 * owning hero's level. The type also selects the button graphic and icon through two static lookup
 * tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using CrusadersGame.Effects;
using CrusadersGame.GameScreen;
using CrusadersGame.GameUtils;
using CrusadersGame.User;
using UnityGameEngine.Data;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Defs
{
    public class UpgradeDef : DataDef, IEffectSource, ISourceWithController<Hero>, IEffectOwner
    {
        public enum UpgradeType
        {
            SelfDPS,
            GlobalDPS,
            UnlockUltimate,
            UnlockAbility,
            UpgradeAbility,
            GoldFind,
            Specialization,
            IncreaseHealth,
            Taunt,
            None
        };

        #region Data

        
        public string Description = String.Empty;
        public int Graphic;
        public string Name = String.Empty;

        public string SpecializationName = String.Empty;
        public string SpecializationDescription = String.Empty;
        public string TipText = String.Empty;
        /// <summary>
        /// Falls back to the self-DPS icon if the public static TypeToIcon map no longer holds the
        /// type.
        /// </summary>
        public string TypeIcon
        {
            get
            {
                return TypeToIcon.ContainsKey(Type) ? TypeToIcon[Type] : "Icon_SelfDPS";
            }
        }

        private double cost;
        public double BaseCost
        {
            get { return cost; }
            set { cost = value; }
        }
        public string BaseEffectString;
        /// <summary>
        /// Null until AllDataLoaded parses BaseEffectString.
        /// </summary>
        public EffectDef EffectDef { get; internal set; }

        /// <summary>
        /// Built lazily on the first ReadData that carries an upgrade_type name, then shared by all
        /// instances.
        /// </summary>
        private static Dictionary<string, UpgradeType> upgradeTypesByDataName = null;

        private EffectKeyCollection buffEffectKeys;

        public EffectKeyCollection EffectKeys
        {
            get { return buffEffectKeys; }
        }

        /// <summary>
        /// Null means no type yet; Type reports None in that case, and AllDataLoaded fills it by
        /// inference.
        /// </summary>
        private UpgradeType? type;

        public UpgradeType Type
        {
            get { return type ?? UpgradeType.None; }
        }

        public int HeroID;
        public int RequiredLevel;
        public bool IsDefaultEnabled;

        public bool IsWorldReset;

        public int RequiredUpgradeID;
        public int SpecializationGraphic;
        #endregion

        #region Instance State

        public bool IsPurchased;

        #endregion

        #region Static Members

        public static Dictionary<UpgradeType, string> TypeToGraphic = new Dictionary<UpgradeType, string>
            {
                {UpgradeType.SelfDPS, "Button_UpgradeSelfDPS"},
                {UpgradeType.GlobalDPS, "Button_UpgradeGlobalDPS"},
                {UpgradeType.UnlockUltimate, "Button_UpgradeUltimateUnlock"},
                {UpgradeType.UnlockAbility, "Button_UpgradeAbilityUnlock"}, 
                {UpgradeType.UpgradeAbility, "Button_UpgradeAbility"},
                {UpgradeType.GoldFind, "Button_UpgradeGoldFind"},
                {UpgradeType.Specialization, "Button_UpgradeSpecialization"},
                {UpgradeType.IncreaseHealth, "Button_UpgradeIncreaseHealth"},
                {UpgradeType.Taunt , "Button_UpgradeTaunt"},
                {UpgradeType.None, "Button_UpgradeSelfDPS"}
            };

        public static Dictionary<UpgradeType, string> TypeToIcon = new Dictionary<UpgradeType, string>
            {
                {UpgradeType.SelfDPS, "Icon_SelfDPS"},
                {UpgradeType.GlobalDPS, "Icon_GlobalDPS"},
                {UpgradeType.UnlockUltimate, "Icon_UnlockUltimate"},
                {UpgradeType.UnlockAbility, "Icon_UnlockAbility"}, 
                {UpgradeType.UpgradeAbility, "Icon_UpgradeAbility"},
                {UpgradeType.GoldFind, "Icon_GoldFind"},
                {UpgradeType.Specialization, "Icon_Specialization"},
                {UpgradeType.IncreaseHealth, "Icon_IncreaseHealth"},
                {UpgradeType.Taunt, "Icon_Taunt"},
                {UpgradeType.None, "Icon_NoUpgrade"}
            };


        /// <summary>
        /// Captures the ability ID that follows "unlock_ability," in an effect string.
        /// </summary>
        private static readonly Regex abilityUnlock = new Regex(@"unlock_ability,(\d+)");

        #endregion

        #region Methods


        public UpgradeDef()
            : base(null)
        {
        }


        public UpgradeDef(Dictionary<string, object> data)
            : base(null)
        {
            if (null != data)
            {
                ReadData(data);
            }
        }

        /// <summary>
        /// Resolves the owning hero in the controller's active campaign by HeroID.
        /// </summary>
        Hero ISourceWithController<Hero>.GetAs(CrusadersGameController controller)
        {
            return controller.ActiveCampaignData.HeroHandler.GetHeroByID(HeroID);
        }
        /// <summary>
        /// Only the first call creates the collection; later calls keep it, even when they pass
        /// other campaign data.
        /// </summary>
        public void CampaignActivated(ActiveCampaignData acd)
        {
            if (buffEffectKeys == null)
            {
                buffEffectKeys = new EffectKeyCollection(acd, this);
            }
        }

        /// <summary>
        /// Starts from the base cost, multiplies it by the campaign rules' crusader cost
        /// multiplier, and for world-reset upgrades adds the cost of levelling the hero up to
        /// RequiredLevel; with no campaign the base cost is returned unchanged.
        /// </summary>
        public double GetFinalCost(ActiveCampaignData activeCampaign)
        {
            double retVal = cost;
            if (activeCampaign == null)
                return retVal;

            if (activeCampaign.CurrentRules != null)
            {
                retVal *= activeCampaign.CurrentRules.CrusaderCostMultiplier;
            }

            Hero hero = activeCampaign.HeroHandler.GetHeroByID(HeroID);
            if (null != hero)
            {
                // The level-up cost is added after the multiplier, so it is not scaled: a base of
                // 1000 with multiplier 2 gives 2000 plus the level cost.
                if (IsWorldReset && activeCampaign.HeroHandler.CanPurchaseHero(this.HeroID))
                {

                    // The number of levels still needed is clamped at zero: RequiredLevel 25 with
                    // hero level 10 asks for 15 levels, while a hero already at 30 asks for 0; the
                    // gold passed comes from UserData.Instance's active campaign rather than from
                    // the argument.
                    LevelUpProperties lup = hero.GetLevelUpInformation(Math.Max(0, this.RequiredLevel - hero.Level), false, UserData.Instance.ActiveCampaignData.Gold);
                    retVal += lup.Cost;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Returns false when there is no campaign or the hero is not found in it.
        /// </summary>
        public bool MeetsRequiredLevel(ActiveCampaignData activeCampaign)
        {
            if (null == activeCampaign)
                return false;

            Hero h = activeCampaign.HeroHandler.GetHeroByID(HeroID);
            if (null != h && h.Level >= RequiredLevel)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// An upgrade counts as a specialization whenever its specialization name is not empty.
        /// </summary>
        public bool IsSpecialization()
        {
            if (this.SpecializationName != String.Empty)
            {
                return true;
            }
            return false;
        }

        public override void ReadData(Dictionary<string, object> data)
        {
            if (data.ContainsKey("id"))
                ID = SafeRead.Int(data, "id");

            // ID is read first so that the fallback name, such as "Upgrade 7", uses it; a "name"
            // key further down replaces it.
            Name = String.Format("Upgrade {0}", ID);

            //the upgrade thats required to purchase in order to buy this upgrade
            if (data.ContainsKey("required_upgrade_id"))
                RequiredUpgradeID = SafeRead.Int(data, "required_upgrade_id");

            if (data.ContainsKey("specialization_name"))
                this.SpecializationName = SafeRead.GetString(data, "specialization_name");

            if (data.ContainsKey("specialization_description"))
                this.SpecializationDescription = SafeRead.GetString(data, "specialization_description");

            if (data.ContainsKey("specialization_graphic_id"))
                this.SpecializationGraphic = SafeRead.Int(data, "specialization_graphic_id");

            if (data.ContainsKey("name"))
                Name = SafeRead.GetString(data, "name");

            // Read without a key check, unlike the other fields.
            BaseEffectString = SafeRead.GetString(data, "effect");

            if (data.ContainsKey("hero_id"))
                HeroID = SafeRead.Int(data, "hero_id");

            if (data.ContainsKey("required_level"))
                RequiredLevel = SafeRead.Int(data, "required_level");

            if (data.ContainsKey("default_enabled"))
                IsDefaultEnabled = SafeRead.Int(data, "default_enabled") == 1;

            if (data.ContainsKey("tip_text"))
                TipText = SafeRead.GetString(data, "tip_text");

            // A missing, null or empty upgrade_type leaves type null, so AllDataLoaded can infer
            // it.
            if (data.ContainsKey("upgrade_type") && data["upgrade_type"] != null)
            {
                var upgradeTypeName = SafeRead.GetString(data, "upgrade_type");
                if (upgradeTypeName != null && upgradeTypeName != String.Empty)
                {
                    if (upgradeTypesByDataName == null)
                    {
                        upgradeTypesByDataName = new Dictionary<string, UpgradeType>();
                        var upgradeTypes = Enum.GetValues(typeof(UpgradeType));
                        for (var i = 0; i < upgradeTypes.Length; i++)
                        {
                            var val = upgradeTypes.GetValue(i);
                            var typeName = Enum.GetName(typeof(UpgradeType), val);
                            // Keys are the enum names converted by Utils.ToUnderlineCase and are
                            // matched exactly against the data string.
                            upgradeTypesByDataName.Add(Utils.ToUnderlineCase(typeName), (UpgradeType)val);
                        }
                    }

                    // Unknown names are ignored, which again leaves the type for inference.
                    if (upgradeTypesByDataName.ContainsKey(upgradeTypeName))
                    {
                        type = upgradeTypesByDataName[upgradeTypeName];
                    }
                }
            }

            // Description is not read from data here, so this localizes whatever value it already
            // holds; both calls run after all fields are read, so a name from the data is the one
            // localized.
            Description = CrusadersGameDataSet.LocalizeString(Description);
            Name = CrusadersGameDataSet.LocalizeString(Name);
        }

        /// <summary>
        /// Hides the base Copy; EffectDef and the effect key collection are shared with this
        /// instance rather than duplicated, while BaseEffectString and IsPurchased are not carried
        /// over.
        /// </summary>
        public new UpgradeDef Copy()
        {
            UpgradeDef newUpgrade = new UpgradeDef
                                  {
                                      ID = this.ID,
                                      Name = this.Name,
                                      Description = this.Description,
                                      Graphic = Graphic,
                                      EffectDef = EffectDef,
                                      cost = this.cost,
                                      HeroID = this.HeroID,
                                      RequiredLevel = this.RequiredLevel,
                                      IsDefaultEnabled = this.IsDefaultEnabled,
                                      IsWorldReset = this.IsWorldReset,
                                      RequiredUpgradeID = this.RequiredUpgradeID,
                                      SpecializationName = this.SpecializationName,
                                      SpecializationDescription = this.SpecializationDescription,
                                      SpecializationGraphic = this.SpecializationGraphic,
                                      TipText = this.TipText,
                                      buffEffectKeys = buffEffectKeys,
                                      type = type
                                  };

            return newUpgrade;
        }

        /// <summary>
        /// Must run after all definitions are loaded, because it looks up ability definitions in
        /// CrusadersGameDataSet.Instance.
        /// </summary>
        public override void AllDataLoaded()
        {
            EffectDef = EffectDef.GetEffectDefFromString(this.BaseEffectString, null);
            // Any effect key parameter named reset_world marks the upgrade as a world reset, which
            // GetFinalCost uses to add the level-up cost.
            IsWorldReset = EffectDef.EffectKeyParams.Any(keyParams => keyParams.OriginalEffectKey == "reset_world");

            // A type read from the data takes precedence over the inferred one.
            if (type == null)
            {
                type = this.GetTypeFromEffectDef(EffectDef);
            }

            if (EffectDef.BaseEffectKeyParams != null)
            {
                // For an effect string such as "unlock_ability,12", group 1 is "12", so this
                // upgrade's HeroID is added to ability 12's HeroIDs.
                Match m = abilityUnlock.Match(EffectDef.BaseEffectKeyParams.OriginalEffectString);
                if (null != m && m.Success)
                {
                    AbilityDef def = CrusadersGameDataSet.Instance.GetAbilityDefByID(int.Parse(m.Groups[1].Value));
                    if (null != def)
                    {
                        def.HeroIDs.Add(HeroID);
                    }
                }
            }
        }

        /// <summary>
        /// Maps the base effect key to an upgrade type; no base key, or an unlisted key, falls
        /// through to SelfDPS, and Specialization and None are never returned.
        /// </summary>
        private UpgradeType GetTypeFromEffectDef(EffectDef def)
        {
            switch (def.BaseEffectKeyParams != null ? def.BaseEffectKeyParams.OriginalEffectKey : null)
            {
                case "hero_dps_multiplier_mult":
                    // A DPS multiplier aimed at the hero itself, or with no target, counts as self
                    // DPS; any other target makes it global.
                    if (def.BaseEffectKeyParams != null && def.BaseEffectKeyParams.Target != null && def.BaseEffectKeyParams.Target.IsSelf)
                    {
                        return UpgradeType.SelfDPS;
                    }
                    if (def.BaseEffectKeyParams != null && def.BaseEffectKeyParams.Target == null)
                    {
                        return UpgradeType.SelfDPS;
                    }
                    return UpgradeType.GlobalDPS;
                case "hero_dps_mult_per_target_crusader":
                case "monster_with_tag_more_damage":
                case "attacks_ricochet":
                case "add_damage_over_time":
                case "reduce_attack_cooldown":
                case "next_attack_reduce_cooldown":
                    return UpgradeType.SelfDPS;
                case "global_dps_multiplier_mult":
                case "attacking_monsters_global_dps_mult":
                    return UpgradeType.GlobalDPS;
                case "unlock_ability":
                    return UpgradeType.UnlockAbility;
                case "buff_upgrade":
                case "buff_ability":
                case "buff_ultimate":
                case "add_attack_nearby_targets":
                case "add_attack_targets":
                    return UpgradeType.UpgradeAbility;
                case "grant_temporary_hp":
                case "grant_timed_temporary_hp":
                case "grant_attack_damage_timed_temporary_hp":
                case "heal":
                case "heal_if_damaged_below":
                case "health_add":
                case "health_mult":
                    return UpgradeType.IncreaseHealth;
                case "owner_killing_blow_gold_bonus":
                case "gold_multiplier_mult":
                    return UpgradeType.GoldFind;
                case "increase_monster_attack_priority":
                    return UpgradeType.Taunt;
                case "set_ultimate_attack":
                    return UpgradeType.UnlockUltimate;
                default:
                    return UpgradeType.SelfDPS;
            }
        }

        #endregion
    }
}
