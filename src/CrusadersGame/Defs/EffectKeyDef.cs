/*
 * Reads one effect key definition from a data dictionary and turns an effect string such as
 * "key,amount,…" into typed entries in a parameter dictionary. ReadData fills the public flags,
 * the description texts and the positional parameter list from "param_names", then derives
 * TargetChangeSafeDescription, IsDPSEffect and IsInstantAction from what it read.
 * ProcessEffectStringAndData is static: it may first take the effect string from the data or pick
 * one at random by weight, then looks up the EffectKeyDef for the string's first token and uses
 * its EffectParams to parse the other tokens into the same data dictionary. A static table of
 * amount keys per effect key is shared by all instances and can be extended at runtime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.Effects;
using UnityEngine;
using UnityGameEngine.Data;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Defs
{
    /// <summary>
    /// Basic information about effect
    /// </summary>
    public class EffectKeyDef : DataDef
    {
        /// <summary>
        /// Set from the "owner" text in ReadData; Auto is both the field's default and the value
        /// for any unrecognised owner text.
        /// </summary>
        public enum EffectKeyOwner
        {
            Auto,
            Global,
            Ability,
            Hero,
            AreaDefault,
            Upgrade,
            AllHeroes,
            Resurrect
        }

        /// <summary>
        /// Chosen from the "time_stack_type" property text by GetTimeStackType.
        /// </summary>
        public enum EffectKeyTimeStacking
        {
            TimeReset,
            TimeAdd,
            None,
            NoneAndResetOthers,
            NoneAndAlwaysResetOthers
        }
        public enum EffectKeyAllowedStacking
        {
            AnySameKey,
            SameEffectOnly
        }
        public enum ParamType
        {
            String,
            Int,
            Double
        }
        public enum BonusDisplayType
        {
            None,
            General,
            HeroSpecific
        }
        public enum AmountCalculationLocation
        {
            BeforeBonus,
            AfterBonus
        }

        /// <summary>
        /// One positional parameter of an effect string, as declared in "param_names": its name,
        /// its value type and whether it takes all remaining tokens as a list.
        /// </summary>
        public struct EffectKeyParam
        {
            public string Name;
            public bool IsList;
            public ParamType Type;
        }
        /// <summary>
        /// Result of ProcessEffectStringAndData: the effect string that was actually used, the
        /// EffectKeyDef found for its first token, and the suffixed parameter name that held the
        /// leveling placeholder, or null if no token matched it.
        /// </summary>
        public struct EffectStringInfo
        {
            public string EffectString;
            public EffectKeyDef EffectKeyDef;
            public string LevelReplacementParamName;
        }

        public string Key;
        public EffectKeyOwner Owner;
        public bool Negative;
        /// <summary>
        /// Starts as true and becomes false only when the properties hold "percent_bonus" set to
        /// false.
        /// </summary>
        public bool IsPercentBonus = true;
        /// <summary>
        /// Looked up from AmountFuncName while ReadData runs, so it reflects the amount functions
        /// EffectKeyCollection knows at that moment.
        /// </summary>
        public AmountFunction AmountCalculator;
        public string AmountFuncName;
        /// <summary>
        /// Stored inverted: it is true when the data says "has_target_description" is false.
        /// </summary>
        public bool NoTargetDescription;
        public bool ExcludeSelfTags;
        public bool ManualBonusCalc;
        /// <summary>
        /// Stays null unless the properties hold "bonus_keys".
        /// </summary>
        public HashSet<string> BonusKeys;
        /// <summary>
        /// Null means no forced target; it gets a value only when the properties hold
        /// "force_target_id".
        /// </summary>
        public int? ForceTargetID;
        public bool IsInstantAction;
        public bool IsFormationEffect;
        public bool TurnOffWhenBenched;
        /// <summary>
        /// Computed at the end of ReadData: true when no stored description mentions "$target" or
        /// "$(target)".
        /// </summary>
        public bool TargetChangeSafeDescription;
        public BonusDisplayType BonusDisplay;
        public EffectKeyTimeStacking TimeStackType;
        public AmountCalculationLocation AmountCalcLocation;
        
        /// <summary>
        /// Description text per description type; a type that is missing makes GetDescriptionString
        /// return a placeholder text.
        /// </summary>
        private Dictionary<EffectDescription.DescriptionType, string> descriptions = new Dictionary<EffectDescription.DescriptionType, string>();
        /// <summary>
        /// Parameters keyed by their zero-based position after the effect key in an effect string.
        /// Without "param_names" the only parameter is a non-list Double named "amount" at position
        /// 0.
        /// </summary>
        private Dictionary<int, EffectKeyParam> effectParams = new Dictionary<int, EffectKeyParam>
        {
            {0, new EffectKeyParam { Name = "amount", Type = ParamType.Double, IsList = false}}
        };

        /// <summary>
        /// Static, so every EffectKeyDef and every caller sees the same table, and
        /// AddEffectUsesAmountKey adds to it for the whole program.
        /// </summary>
        private static readonly Dictionary<string, List<string>> amountKeysByEffect =
            new Dictionary<string, List<string>>
            {
                {"absorb_and_buff_dps_percent", new List<string> {"buff", "absorb"}},
                {"add_chance_revive", new List<string> {"chance"}},
                {"chance_multiply_monster_quest_rewards", new List<string> {"chance"}},
                {"hero_dps_mult_reduced_by_tag", new List<string> {"reduction"}},
                {"store_dps_for_clk_dmg", new List<string> {"stored", "released"}},
                {"global_dps_multiplier_mult_minus_targets", new List<string> {"reduce"}},
                {"hero_dps_multiplier_reduced_by_age", new List<string> {"reduce", "min"}},
                {"bonus_damage_range", new List<string> {"min_amount"}},
                {"stun_does_cooldown_and_damage_mult", new List<string> {"limit"}}
            };

        /// <summary>
        /// Set by ReadData when EffectKeyCollection.EffectInChain reports Key in the "hero_dps_mod"
        /// chain.
        /// </summary>
        public bool IsDPSEffect;

        public EffectKeyDef() : base(null) { }

        /// <summary>
        /// A null dictionary leaves every field at its default, so the object keeps only the
        /// default "amount" parameter.
        /// </summary>
        public EffectKeyDef(Dictionary<string, object> data) : base(null)
        {
            if (data != null)
            {
                ReadData(data);
            }
        }

        public string GetDescriptionString(EffectDescription.DescriptionType type)
        {
            // A type that was never filled returns the fixed text "NO DESCRIPTION" instead of
            // null, so callers can always show a string.
            if (!descriptions.ContainsKey(type))
            {
                return "NO DESCRIPTION";
            }
            return descriptions[type];
        }

        public Dictionary<int, EffectKeyParam> EffectParams
        {
            get { return effectParams; }
        }

        public override void ReadData(Dictionary<string, object> data)
        {
            // Each field is read only when its key is present. A second ReadData call on the same
            // object therefore keeps the values that the new data leaves out.
            if (data.ContainsKey("effect_key_id"))
            {
                ID = SafeRead.Int(data, "effect_key_id");
            }
            if (data.ContainsKey("key"))
            {
                Key = SafeRead.GetString(data, "key");
            }
            if (data.ContainsKey("param_names"))
            {
                var paramDefList = SafeRead.GetString(data, "param_names");

                // An empty "param_names" keeps the current parameter list, which by default is the
                // single "amount" parameter.
                if (paramDefList.Length > 0)
                {
                    // The default "amount" entry is removed, so an effect that needs an amount has
                    // to name it in its own list.
                    effectParams.Clear();

                    var splitByComma = paramDefList.Split(',');

                    // The key is the index of the comma-separated entry, not a running count: in
                    // "a,,b" the empty middle entry is skipped, giving keys 0 and 2, and position
                    // 1 has no parameter.
                    for (int i = 0; i < splitByComma.Length; i++)
                    {
                        var typeAndName = splitByComma[i];

                        if (typeAndName.Length > 0)
                        {
                            // An entry is "type name" or just "name". For example " amount" splits
                            // into "" and "amount", so the name is "amount" and the empty type
                            // text leaves it as Double.
                            var splitByTypeAndName = typeAndName.Split(' ');

                            var name = splitByTypeAndName[0];
                            var type = ParamType.Double;
                            bool isList = false;

                            // With only one word, that word is the name and the parameter is a
                            // non-list Double.
                            if (splitByTypeAndName.Length > 1)
                            {
                                name = splitByTypeAndName[1];
                                var typeStr = splitByTypeAndName[0];

                                // parse out list designation
                                if (typeStr.Length > 2 && typeStr.Substring(0, 1) == "[")
                                {
                                    isList = true;
                                    // The first and last characters are cut off, so "[int]"
                                    // becomes "int". Any type text longer than two characters that
                                    // starts with "[" is treated as a list.
                                    typeStr = typeStr.Substring(1, (typeStr.Length - 2));
                                }

                                // Type text other than "str", "int" or "double" leaves the type as
                                // Double.
                                if (typeStr == "str")
                                {
                                    type = ParamType.String;
                                }
                                if (typeStr == "int")
                                {
                                    type = ParamType.Int;
                                }
                                if (typeStr == "double")
                                {
                                    type = ParamType.Double;
                                }
                            }

                            effectParams.Add(i, new EffectKeyParam
                            {
                                Name = name,
                                Type = type,
                                IsList = isList
                            });
                        }
                    }
                }
            }
            if (data.ContainsKey("owner"))
            {
                string ownerStr = SafeRead.GetString(data, "owner");
                // The owner text is matched exactly; "area" maps to AreaDefault, and any other
                // text maps to Auto.
                switch (ownerStr)
                {
                    case "ability":
                        Owner = EffectKeyOwner.Ability;
                        break;
                    case "global":
                        Owner = EffectKeyOwner.Global;
                        break;
                    case "hero":
                        Owner = EffectKeyOwner.Hero;
                        break;
                    case "area":
                        Owner = EffectKeyOwner.AreaDefault;
                        break;
                    case "upgrade":
                        Owner = EffectKeyOwner.Upgrade;
                        break;
                    case "all_heroes":
                        Owner = EffectKeyOwner.AllHeroes;
                        break;
                    case "resurrect":
                        Owner = EffectKeyOwner.Resurrect;
                        break;
                    default:
                        Owner = EffectKeyOwner.Auto;
                        break;
                }
            }
            if (data.ContainsKey("properties"))
            {
                var props = SafeRead.DictStrObj(data, "properties");
                if (props.ContainsKey("negative"))
                {
                    Negative = SafeRead.Bool(props, "negative");
                }
                if (props.ContainsKey("has_target_description"))
                {
                    NoTargetDescription = !SafeRead.Bool(props, "has_target_description");
                }
                if (props.ContainsKey("percent_bonus"))
                {
                    IsPercentBonus = SafeRead.Bool(props, "percent_bonus");
                }
                if (props.ContainsKey("amount_func"))
                {
                    AmountFuncName = SafeRead.GetString(props, "amount_func");
                    // The function is resolved once, here, from the name just read.
                    AmountCalculator = EffectKeyCollection.GetAmountFunctionByName(AmountFuncName);
                }
                if (props.ContainsKey("exclude_self_tags"))
                {
                    ExcludeSelfTags = SafeRead.Bool(props, "exclude_self_tags");
                }
                if (props.ContainsKey("time_stack_type"))
                {
                    // Text that is not a known stacking name gives TimeAdd (see GetTimeStackType).
                    TimeStackType = GetTimeStackType(SafeRead.GetString(props, "time_stack_type"));
                }
                if (props.ContainsKey("bonus_display") && SafeRead.Bool(props, "bonus_display"))
                {
                    BonusDisplay = BonusDisplayType.General;
                }
                // This check comes after the general one, so when both flags are true,
                // HeroSpecific wins.
                if (props.ContainsKey("bonus_display_per_hero") && SafeRead.Bool(props, "bonus_display_per_hero"))
                {
                    BonusDisplay = BonusDisplayType.HeroSpecific;
                }
                if (props.ContainsKey("bonus_keys"))
                {
                    BonusKeys = new HashSet<string>(SafeRead.ListString(props, "bonus_keys", null, true));
                }
                // These flags are only ever set to true here, so a later ReadData call with the
                // flag false leaves an earlier true in place.
                if (props.ContainsKey("manual_bonus_calc") && SafeRead.Bool(props, "manual_bonus_calc"))
                {
                    ManualBonusCalc = true;
                }
                if (props.ContainsKey("amount_calc_after_bonus") && SafeRead.Bool(props, "amount_calc_after_bonus"))
                {
                    AmountCalcLocation = AmountCalculationLocation.AfterBonus;
                }
                if (props.ContainsKey("force_target_id"))
                {
                    ForceTargetID = SafeRead.Int(props, "force_target_id");
                }
                if (props.ContainsKey("formation_effect"))
                {
                    IsFormationEffect = SafeRead.Bool(props, "formation_effect");
                }
                if (props.ContainsKey("off_when_benched"))
                {
                    TurnOffWhenBenched = SafeRead.Bool(props, "off_when_benched");
                }
            }
            if (data.ContainsKey("descriptions"))
            {
                // The value under "descriptions" holds either one "all" text or separate "desc",
                // "short" and "bonus" texts.
                var descScope = SafeRead.DictStrObj(data, "descriptions");
                if (descScope.ContainsKey("all"))
                {
                    // special case for using the same description for all types
                    var descText = SafeRead.GetString(descScope, "all");

                    // "all" fills every value of DescriptionType with the same text and overwrites
                    // texts that are already stored.
                    foreach (EffectDescription.DescriptionType desc in Enum.GetValues(typeof(EffectDescription.DescriptionType)))
                    {
                        descriptions[desc] = descText;
                    }
                }
                else
                {
                    // individual descriptions
                    foreach (var descEntry in descScope)
                    {
                        EffectDescription.DescriptionType? descType = null;

                        // Entries whose value is not a string are skipped, and so are keys other
                        // than "desc", "short" and "bonus".
                        if (descEntry.Value is string)
                        {
                            switch (descEntry.Key)
                            {
                                case "desc":
                                    descType = EffectDescription.DescriptionType.Normal;
                                    break;
                                case "short":
                                    descType = EffectDescription.DescriptionType.Short;
                                    break;
                                case "bonus":
                                    descType = EffectDescription.DescriptionType.Bonus;
                                    break;
                            }

                            // A type that already has a text keeps it, so a repeated ReadData call
                            // does not replace individual descriptions; only "all" does.
                            if (descType != null && !descriptions.ContainsKey(descType.Value))
                            {
                                descriptions[descType.Value] = descEntry.Value as string;
                            }
                        }
                    }
                }

            }

            // Checked after all descriptions are in place, including ones kept from an earlier
            // ReadData call.
            TargetChangeSafeDescription = !descriptions.Values.Any(d => d.Contains("$target") || d.Contains("$(target)"));
            // Runs after Key has been read, so the chain lookup uses the key from this data if it
            // was present.
            IsDPSEffect = EffectKeyCollection.EffectInChain(Key, "hero_dps_mod");

            // Called last so that IsInstantAction matches the final Key.
            CheckInstantAction();
        }

        public void CheckInstantAction()
        {
            // True when EffectActionParser recognises Key as an action type other than None. It is
            // public so it can be run again if Key is changed later.
            IsInstantAction = EffectActionParser.GetActionType(Key) != EffectActionParser.ActionType.None;
        }

        /// <summary>
        /// Maps the stacking text to the enum. Unknown text, including null, falls through to
        /// TimeAdd, the same result as "time_add".
        /// </summary>
        public static EffectKeyTimeStacking GetTimeStackType(string timeStackStr)
        {
            if (timeStackStr == "time_reset")
            {
                return EffectKeyTimeStacking.TimeReset;
            }
            if (timeStackStr == "time_add")
            {
                return EffectKeyTimeStacking.TimeAdd;
            }
            if (timeStackStr == "none")
            {
                return EffectKeyTimeStacking.None;
            }
            if (timeStackStr == "none_and_reset_others")
            {
                return EffectKeyTimeStacking.NoneAndResetOthers;
            }
            if (timeStackStr == "none_and_always_reset_others")
            {
                return EffectKeyTimeStacking.NoneAndAlwaysResetOthers;
            }

            return EffectKeyTimeStacking.TimeAdd;
        }

        public static IEnumerable<string> GetAmountKeysForEffect(string effectKey)
        {
            // For a known key this returns the live list from the shared table, not a copy; for an
            // unknown key it returns an empty sequence.
            return amountKeysByEffect.ContainsKey(effectKey) ? amountKeysByEffect[effectKey] : Enumerable.Empty<string>();
        }

        /// <summary>
        /// Creates the list on first use and appends without checking, so adding the same amount
        /// key twice lists it twice.
        /// </summary>
        public static void AddEffectUsesAmountKey(string effectKey, string amountKey)
        {
            if (!amountKeysByEffect.ContainsKey(effectKey))
            {
                amountKeysByEffect[effectKey] = new List<string>();
            }
            amountKeysByEffect[effectKey].Add(amountKey);
        }

        /// <summary>
        /// Settles the effect string, then parses its comma-separated tokens into data under
        /// parameter names plus keySuffix and returns what was resolved. It changes data in place:
        /// it may overwrite the effect string key, copy in details from a random pick, remove the
        /// random-effect keys and add parsed parameters. It throws if no effect string can be
        /// settled.
        /// </summary>
        public static EffectStringInfo ProcessEffectStringAndData(string effectString, 
                                                            Dictionary<string, object> data, 
                                                            bool doRandomEffectReplacement = false, 
                                                            string keySuffix = "",
                                                            bool ensureDataContainsEffectKey = false,
                                                            string levelingParamReplacementKey = null)
        {
            // The suffix lets several effects share one data dictionary, for example
            // "effect_string2" together with "amount2".
            var effectStringKey = "effect_string" + keySuffix;

            // apply effect string override from data if it is present, and data is a valid param
            if (data != null && data.ContainsKey(effectStringKey))
            {
                // override with data from over-ride
                effectString = SafeRead.GetString(data, effectStringKey);
            }

            // process random effect if needed 
            if (data != null && effectString == "pick_random_effect" && doRandomEffectReplacement)
            {
                // Random selection only happens when the caller asks for it and the effect string
                // is exactly "pick_random_effect". If the random list key is missing, the string
                // stays "pick_random_effect" and is parsed as an ordinary effect key.
                string randomEffectsKey = "random_effects" + keySuffix;
                if (data.ContainsKey(randomEffectsKey))
                {
                    // Cleared first, so an empty random list, where nothing can be picked, ends in
                    // the exception below.
                    effectString = null;

                    var randomEffectsDef = SafeRead.ListDictStrObj(data, randomEffectsKey);

                    Pair<float, Dictionary<string, object>>[] weightAndEffects = new Pair<float, Dictionary<string, object>>[randomEffectsDef.Count];

                    float weightTotal = 0f;
                    for (int i = 0; i < randomEffectsDef.Count; i++)
                    {
                        // Entries with no "weight" count as 10.
                        float weight = 10f;
                        if (randomEffectsDef[i].ContainsKey("weight"))
                        {
                            weight = (float)SafeRead.Double(randomEffectsDef[i], "weight");
                        }

                        weightAndEffects[i] = new Pair<float, Dictionary<string, object>>(weight, randomEffectsDef[i]);
                        weightTotal += weightAndEffects[i].First;
                    }

                    // randomly select 1 entry based on weight
                    float randPoint = (float)Utils.RandomDouble() * weightTotal;
                    // Entries are walked with a running total until it reaches the random point.
                    // For example, with weights 10 and 30 the total is 40, so a random value of
                    // 0.3 gives a point of 12; the running total is 10 after the first entry,
                    // which is below 12, and 40 after the second, so the second entry is picked.
                    float currentWeight = 0f;

                    for (int i = 0; i < weightAndEffects.Length; i++)
                    {
                        currentWeight += weightAndEffects[i].First;
                        // Using >= means a point exactly at an entry's upper edge picks that
                        // entry.
                        if (currentWeight >= randPoint)
                        {
                            // if there is an details dictionary, copy src+values to data dictionary

                            effectString = SafeRead.GetString(weightAndEffects[i].Second, "effect_string");

                            if (weightAndEffects[i].Second.ContainsKey("details"))
                            {

                                var details = SafeRead.DictStrObj(weightAndEffects[i].Second, "details");

                                foreach (var detailEntry in details)
                                {
                                    // Detail keys get the same suffix as the effect and overwrite
                                    // values already in data under those names.
                                    data[detailEntry.Key + keySuffix] = detailEntry.Value;
                                }
                            }
                            break;
                        }
                    }

                    // remove replaced keys from data to avoid conflicts
                    data.Remove(effectStringKey);
                    // Both keys are removed after a pick so that a later call with the same data
                    // does not roll again or see the old placeholder.
                    data.Remove(randomEffectsKey);
                }
            }

            // Null here means either no string was passed and data gave none, or a random list
            // yielded no pick.
            if (effectString == null)
            {
                throw new Exception("Not enough data for effect!");
            }

            if (ensureDataContainsEffectKey && data != null)
            {
                // This write happens after the random keys were removed, so data ends up holding
                // the resolved effect string rather than "pick_random_effect".
                data["effect_string" + keySuffix] = effectString;
            }

            // Parse the effect string - first part is key, second is amount
            string[] splitEffectString = effectString.Split(',');
            // The first token is the effect key; each later token is matched by position to the
            // key's EffectParams.
            string effectKey = splitEffectString[0];
            string levelParameterName = null;

            // The rest of the parse depends on this definition's EffectParams, so the data set has
            // to have loaded this effect key already.
            var effectKeyDef = CrusadersGameDataSet.Instance.GetEffectKeyDefByKey(effectKey);
            string transitionalAmountParamName = "amount" + keySuffix;

            if (splitEffectString.Length > 0)
            {
                // Token j matches parameter j-1: in "key,2.5,x", "2.5" goes to parameter 0 and "x"
                // to parameter 1. Tokens with no parameter at their position are skipped.
                for (int j = 1; j < splitEffectString.Length; j++)
                {
                    if (!effectKeyDef.EffectParams.ContainsKey(j - 1))
                    {
                        continue;
                    }

                    var param = effectKeyDef.EffectParams[j - 1];

                    string currentParamStr = splitEffectString[j];

                    // A token equal to the leveling placeholder is not parsed. A zero of the
                    // parameter's type is stored under the suffixed parameter name, which is also
                    // returned as LevelReplacementParamName.
                    if (param.IsList == false && currentParamStr == levelingParamReplacementKey)
                    {
                        levelParameterName = param.Name + keySuffix;

                        if (param.Type == ParamType.Double)
                        {
                            data[levelParameterName] = 0.0;
                        }
                        else if (param.Type == ParamType.Int)
                        {
                            data[levelParameterName] = 0;
                        }
                        else if (param.Type == ParamType.String)
                        {
                            data[levelParameterName] = "0";
                        }
                    }
                    else if (param.Name == "amount" && param.IsList == false && param.Type == ParamType.Double)
                    {
                        // convert amount to double
                        double amount;
                        // Parsed with the invariant culture, so "2.5" reads the same whatever the
                        // system locale is. Text that is not a number becomes 0.
                        try
                        {
                            amount = Double.Parse(currentParamStr, System.Globalization.CultureInfo.InvariantCulture);
                        }
                        catch (FormatException)
                        {
                            amount = 0;
                        }

                        // special case "amount" key
                        if (data.ContainsKey(transitionalAmountParamName))
                        {
                            // Removing the key and then setting it has the same outcome as
                            // overwriting it directly.
                            data.Remove(transitionalAmountParamName);
                        }
                        data[transitionalAmountParamName] = amount;
                    }
                    else
                    {
                        // Parameters other than a plain Double "amount" are stored under their own
                        // name plus the suffix.
                        string paramName = param.Name + keySuffix;

                        // A list parameter takes its own token and every token after it. With a
                        // list of ints in position 0, "key,1,2,3" stores [1, 2, 3].
                        if (param.IsList)
                        {
                            if (param.Type == ParamType.Double)
                            {
                                data[paramName] = splitEffectString
                                    .Skip(j)
                                    .Select(part =>
                                    {
                                        try
                                        {
                                            return Double.Parse(part);
                                        }
                                        catch (FormatException)
                                        {
                                            // A token that is not a number becomes 0 in the list
                                            // instead of ending the parse.
                                            return 0d;
                                        }
                                    })
                                    .ToList();
                            }
                            if (param.Type == ParamType.Int)
                            {
                                data[paramName] = splitEffectString
                                    .Skip(j)
                                    .Select(part =>
                                    {
                                        try
                                        {
                                            return Int32.Parse(part);
                                        }
                                        catch (FormatException)
                                        {
                                            return 0;
                                        }
                                    })
                                    .ToList();
                            }
                            if (param.Type == ParamType.String)
                            {
                                data[paramName] = splitEffectString
                                    .Skip(j)
                                    .ToList();
                            }
                            // Stops the loop, because the list has already used up all remaining
                            // tokens.
                            break;
                        }

                        // A String parameter keeps the raw token. Int and Double tokens that do
                        // not parse become 0 or 0.0.
                        object val = currentParamStr;
                        if (param.Type == ParamType.Int)
                        {
                            try
                            {
                                val = Int32.Parse(currentParamStr);
                            }
                            catch (FormatException)
                            {
                                val = 0;
                            }
                        }
                        if (param.Type == ParamType.Double)
                        {
                            try
                            {
                                val = Double.Parse(currentParamStr, System.Globalization.CultureInfo.InvariantCulture);
                            }
                            catch (FormatException)
                            {
                                val = 0.0;
                            }
                        }
                        data[paramName] = val;
                    }
                }
            }
            else
            {
                // When there are no tokens to parse, an "amount" entry that is missing is set to
                // 0.0, so callers can read it without checking first.
                if (!data.ContainsKey(transitionalAmountParamName))
                {
                    data[transitionalAmountParamName] = 0.0;
                }
            }

            // return the base key
            return new EffectStringInfo
            {
                EffectKeyDef = effectKeyDef,
                EffectString = effectString,
                LevelReplacementParamName = levelParameterName
            };
        }
    }
}
