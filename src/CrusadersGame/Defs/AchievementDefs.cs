/*
 * Holds one achievement definition that is built from a data dictionary. ReadData fills the
 * display fields and parses the requirement text into a stat name, a comparison and a numeric
 * threshold. It also takes the category and the optional event link from the properties map.
 * AllDataLoaded must run after ReadData to turn the stored effect string into EffectDef, which
 * GetEffectDescription and Copy depend on. Description puts the formatted threshold into the
 * stored text each time it is read.
 */
using System;
using System.Collections.Generic;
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
    public class AchievementDef : DataDef, IEffectSource, ICrusadersObject
    {
        /// <summary>
        /// Operator between the user's stat and RequiredAchievementValue; ReadData maps "&gt;=" and
        /// any unmatched operator text to GreaterThanOrEqual, which is also the field default.
        /// </summary>
        public enum AchievementComparison
        {
            Equal,
            LessThan,
            LessThanOrEqual,
            GreaterThan,
            GreaterThanOrEqual,
        }

        /// <summary>
        /// Group 1 is the stat name, group 2 the operator and group 3 the value; "&gt;=" and
        /// "&lt;=" are still matched whole because a lone "=" cannot match at the '&gt;' or '&lt;'
        /// position, so "gold&gt;=1,000" gives "gold", "&gt;=", "1,000"; the trailing .* runs to
        /// the end of the line.
        /// </summary>
        private static string RequirementRegexPattern = @"(\w+)(=|>=|<=|>|<)(\d*,?\d*.*)";

        public string Name = string.Empty;
        public string Category = string.Empty;
        public int Graphic;
        public string BaseEffectString;
        public Dictionary<string, object> Properties;

        /// <summary>
        /// Raw text that may hold an amount placeholder; it is only exposed through Description
        /// after substitution.
        /// </summary>
        private string description = string.Empty;

        public string RequirementString = string.Empty;
        public string AchievementStatName = string.Empty;
        public AchievementComparison Comparison = AchievementComparison.GreaterThanOrEqual;
        public double RequiredAchievementValue;
        public bool IsNewItem;

        public AchievementDef()
            : base(null)
        {
        }

        public AchievementDef(Dictionary<string, object> data)
            : base(null)
        {
            if (data != null)
            {
                ReadData(data);
            }
        }

        /// <summary>
        /// For a threshold of 1000 and stored text "Reach $(amount) gold", both the "$(amount)" and
        /// "$amount" spellings are replaced with the result of Utils.FormatBigNumber(1000).
        /// </summary>
        public string Description
        {
            get 
            {
                string formattedValue = Utils.FormatBigNumber(RequiredAchievementValue);
                return description.Replace("$(amount)", formattedValue).Replace("$amount", formattedValue); 
            }
        }

        public EffectDef EffectDef { get; internal set; }

        /// <summary>
        /// EffectDef is null until AllDataLoaded has run, so this must not be called before that.
        /// </summary>
        public string GetEffectDescription(CrusadersGameController controller)
        {
            return EffectDef.GetEffectDescription(controller, this, null, null);
        }

        /// <summary>
        /// Each field is only overwritten when its key is present, so missing keys keep the
        /// defaults declared above.
        /// </summary>
        public override void ReadData(Dictionary<string, object> data)
        {
            if (data.ContainsKey("id"))
            {
                ID = data.Int("id");
            }
            if (data.ContainsKey("name"))
            {
                Name = data.GetString("name");
            }
            if (data.ContainsKey("description"))
            {
                description = data.GetString("description");
            }
            if (data.ContainsKey("graphic_id"))
            {
                Graphic = data.Int("graphic_id");
            }
            if (data.ContainsKey("effect"))
            {
                BaseEffectString = data.GetString("effect");
            }
            if (data.ContainsKey("requirements"))
            {
                RequirementString = data.GetString("requirements");
                // Every match overwrites the same three fields, so when the text yields several
                // matches the values of the last one are kept.
                MatchCollection matches = Regex.Matches(RequirementString, RequirementRegexPattern);
                foreach (Match match in matches)
                {
                    AchievementStatName = UserStatHandler.TranslateStatNameForBetterAccess(match.Groups[1].Value);
                    switch (match.Groups[2].Value)
                    {
                        case "<":
                            Comparison = AchievementComparison.LessThan;
                            break;
                        case "<=":
                            Comparison = AchievementComparison.LessThanOrEqual;
                            break;
                        case "=":
                            Comparison = AchievementComparison.Equal;
                            break;
                        case ">":
                            Comparison = AchievementComparison.GreaterThan;
                            break;
                        case ">=":
                        default:
                            Comparison = AchievementComparison.GreaterThanOrEqual;
                            break;
                    }
                    // Group 3 may contain thousands separators, so it goes through
                    // ParseBigNumberString rather than a plain numeric parse.
                    RequiredAchievementValue = Utils.ParseBigNumberString(match.Groups[3].Value);
                }
            }
            if (data.ContainsKey("properties"))
            {
                Properties = data.DictStrObj("properties");
                
            }
            // Category is only assigned when a properties map exists; it then falls back to
            // "Other" if that map has no "category" key, and otherwise stays an empty string.
            if (Properties != null)
            {
                Category = Properties.ContainsKey("category") ? Properties.GetString("category") : "Other";
            }
        }

        public override void AllDataLoaded()
        {
            // Turns the raw effect text into an EffectDef once all data is loaded.
            EffectDef = EffectDef.GetEffectDefFromString(BaseEffectString);
        }

        /// <summary>
        /// The copy shares the same EffectDef and Properties objects as this instance rather than
        /// duplicating them.
        /// </summary>
        public AchievementDef Copy()
        {
            return new AchievementDef()
            {
                ID = ID,
                Name = Name,
                Graphic = Graphic,
                description = description,
                RequirementString = RequirementString,
                EffectDef = EffectDef,
                Properties = Properties,
                AchievementStatName = AchievementStatName,
                Comparison = Comparison,
                RequiredAchievementValue = RequiredAchievementValue
            };
        }

        /// <summary>
        /// Returns the "for_event" property as the linked event ID, or null when there are no
        /// properties or no such key.
        /// </summary>
        public int? GetEventID()
        {
            if (Properties != null && Properties.ContainsKey("for_event"))
            {
                return Properties.Int("for_event");
            }
            return null;
        }
    }
}
