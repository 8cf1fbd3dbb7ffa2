/*
 * Loads a reset upgrade record from a dictionary, including its cost curve and its list of
 * effects, and later turns those effects into player-facing text. ReadData must run first, because
 * it builds each ResetEffect from its own sub-dictionary. Init then resolves every effect against
 * the game controller and joins their descriptions into EffectDescription. CostWithScaling holds
 * the base cost and growth factor used to price each level, and Copy makes a new definition that
 * shares the same effect list.
 */
using UnityGameEngine.Data;
using System.Collections.Generic;
using UnityGameEngine.Utilities;
using System;
using System.Linq;
using CrusadersGame.Effects;
using CrusadersGame.GameUtils;
using CrusadersGame.GameScreen;

namespace CrusadersGame.Defs
{
    public class ResetUpgradeDef : DataDef
    {
        public string Name;
        public string EffectDescription = string.Empty;
        public int Tier;
        public int Levels;
        public int ResetCurrencyID;
        public int GraphicId;
        public bool RemoveGlobalText;
        public enum ResetUpgradeType
        {
            ForCurrency,
            Global
        };
        public ResetUpgradeType Type;
        public CostWithScaling Cost;

        public List<ResetEffect> Effects;
        public int Progress = 0;

        public ResetUpgradeDef()
            : base(null)
        {
        }

        public override void ReadData(Dictionary<string, object> data)
        {
            if (data.ContainsKey("id"))
            {
                this.ID = SafeRead.Int(data, "id");
            }

            if (data.ContainsKey("reset_currency_id"))
            {
                this.ResetCurrencyID = SafeRead.Int(data, "reset_currency_id");
            }

            if (data.ContainsKey("name"))
            {
                this.Name = SafeRead.GetString(data, "name");
            }

            if (data.ContainsKey("tier_id"))
            {
                this.Tier = SafeRead.Int(data, "tier_id");
            }

            if (data.ContainsKey("type"))
            {
                // The data stores the type as a 1-based number, so 1 selects ForCurrency and 2
                // selects Global; any other number falls outside the enum value array.
                this.Type = (ResetUpgradeType)Enum.GetValues(typeof(ResetUpgradeType)).GetValue(SafeRead.Int(data, "type") - 1);
            }

            if (data.ContainsKey("graphic_id"))
            {
                this.GraphicId = SafeRead.Int(data, "graphic_id");
            }

            if (data.ContainsKey("cost"))
            {
                Dictionary<string, object> costDict = SafeRead.DictStrObj(data, "cost");
                this.Cost = new CostWithScaling(costDict);
            }

            if (data.ContainsKey("levels"))
            {
                this.Levels = SafeRead.Int(data, "levels");
            }

            if (data.ContainsKey("effects"))
            {
                this.Effects = new List<ResetEffect>();
                List<Dictionary<string, object>> effects = SafeRead.ListDictStrObj(data, "effects");
                foreach (Dictionary<string, object> e in effects)
                {
                    // Each ResetEffect keeps a back-reference to this upgrade and strips its own
                    // formatting keys out of the sub-dictionary.
                    ResetEffect effect = new ResetEffect(this, e);
                    this.Effects.Add(effect);
                }
            }

            if (data.ContainsKey("properties"))
            {
                Dictionary<string, object> propDict = SafeRead.DictStrObj(data, "properties");
                if (propDict.ContainsKey("remove_global_text"))
                {
                    this.RemoveGlobalText = SafeRead.Bool(propDict, "remove_global_text");
                }
            }
        }

        /// <summary>
        /// Requires Effects to be non-null, so ReadData must have received an "effects" entry; each
        /// effect is initialised before its Description is read.
        /// </summary>
        public void Init(CrusadersGameController controller)
        {
            foreach (ResetEffect effect in Effects)
            {
                effect.Init(controller);
            }
            // Joins the effect descriptions into one list phrase in the "And" style of
            // CrusadersUtils.GetListString.
            EffectDescription = CrusadersUtils.GetListString(Effects.Select(e => e.Description).ToArray(), CrusadersUtils.ListType.And);
            if (Type == ResetUpgradeType.Global && !RemoveGlobalText)
            {
                EffectDescription += " over all Campaigns";
            }
            
        }
        public ResetUpgradeDef Copy()
        {
            // The new instance holds the same Effects list object as this one, so the ResetEffect
            // objects are shared; Progress and EffectDescription are not carried over and start at
            // their defaults.
            return new ResetUpgradeDef { ID = this.ID, Name = this.Name, ResetCurrencyID = this.ResetCurrencyID, Tier = this.Tier, Type = this.Type, Levels = this.Levels, Cost = this.Cost, Effects = Effects, RemoveGlobalText = this.RemoveGlobalText, GraphicId = this.GraphicId };
        }

        public struct CostWithScaling
        {
            public double BaseCost;
            public double Scaling;

            /// <summary>
            /// Missing keys default to zero, so a cost dictionary with neither key gives a cost of
            /// zero at level 1 and above.
            /// </summary>
            public CostWithScaling(Dictionary<string, object> costDict)
            {
                if (costDict.ContainsKey("base_cost"))
                {
                    BaseCost = SafeRead.Double(costDict, "base_cost");
                }
                else
                {
                    BaseCost = 0;
                }

                if (costDict.ContainsKey("scaling"))
                {
                    Scaling = SafeRead.Double(costDict, "scaling");
                }
                else
                {
                    Scaling = 0;
                }
            }

            /// <summary>
            /// Cost grows geometrically and is floored: with BaseCost 100 and Scaling 1.5, level 0
            /// gives 100, level 2 gives 225 and level 3 gives floor(337.5) = 337; with Scaling 0,
            /// level 0 still gives BaseCost because 0 to the power 0 is 1.
            /// </summary>
            public double GetCurrentCost(int currentLevel)
            {
                return Math.Floor(BaseCost * Math.Pow(Scaling, currentLevel));
            }
        }

        public class ResetEffect : IEffectSource, ICrusadersObject
        {
            public EffectDef EffectDef { get; private set; }
            public Dictionary<string, object> EffectData;
            public double PerLevel;
            public string Description = string.Empty;
            public string ValueSuffix = "%";
            public string ValuePrefix = "+";
            public ResetUpgradeDef ParentUpgrade;
            public string ReplaceParamName;

            /// <summary>
            /// Removes per_level, value_prefix and value_suffix from the dictionary passed in, so
            /// the caller's dictionary is changed and EffectData holds only the remaining effect
            /// fields; prefix and suffix otherwise stay "+" and "%".
            /// </summary>
            public ResetEffect(ResetUpgradeDef parentUpgrade, Dictionary<string, object> effectDict)
            {
                ParentUpgrade = parentUpgrade;

                if (effectDict.ContainsKey("per_level"))
                {
                    PerLevel = SafeRead.Double(effectDict, "per_level");
                    effectDict.Remove("per_level");
                }

                if (effectDict.ContainsKey("value_prefix"))
                {
                    ValuePrefix = SafeRead.GetString(effectDict, "value_prefix");
                    effectDict.Remove("value_prefix");
                }
                 
                if (effectDict.ContainsKey("value_suffix"))
                {
                    ValueSuffix = SafeRead.GetString(effectDict, "value_suffix");
                    effectDict.Remove("value_suffix");
                }
                EffectData = effectDict;
            }

            public void Init(CrusadersGameController controller)
            {
                EffectDef = EffectDef.GetEffectDefFromString(null, EffectData);
                string[] effectStr = EffectDef.BaseEffectKeyParams.OriginalEffectString.Split(',');
                // Finds the position of the "$replace" token in the comma-split effect string; if
                // it is absent, IndexOf gives -1 and the lookup below uses key -2.
                int indexOfParam = Array.IndexOf(effectStr, "$replace");

                // The parameter key is the token position minus one: for an effect string
                // "key,$replace" the token sits at index 1, so parameter 0 is the one replaced.
                if (EffectDef.BaseEffectKeyParams.Def.EffectParams.ContainsKey(indexOfParam - 1))
                {
                    ReplaceParamName = EffectDef.BaseEffectKeyParams.Def.EffectParams[indexOfParam - 1].Name;
                    // A copy of DescriptionData is edited, so the EffectDef's own description data
                    // keeps its value while the text shows PerLevel instead.
                    Dictionary<string, object> extraData = new Dictionary<string, object>(EffectDef.DescriptionData);
                    extraData[ReplaceParamName] = PerLevel;

                    Description = EffectDef.GetCustomEffectDescription(controller, EffectDef.Description, extraData, this, null, "all Champions");
                }
                else
                {
                    Description = EffectDef.GetEffectDescription(controller, this, null, "all Champions");
                }
            }
        }
    }
}
