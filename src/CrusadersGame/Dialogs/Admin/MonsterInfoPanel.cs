/*
 * Fills two text columns with a monster definition's properties: field labels on the left and
 * their values on the right. Init builds both strings in parallel, and each optional row (extra
 * tags, speed and damage multipliers, details) is added to both or to neither, so labels and
 * values stay on matching lines. GetMonsterType, GetExtraTags and GetExtraDetails turn the def's
 * tags and flags into text. Layout places the value column just past the widest label.
 */
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Core;
using CrusadersGame.GameScreen;
using System.Collections.Generic;

namespace CrusadersGame.Dialogs.Admin
{
    public class MonsterInfoPanel : Drawable
    {
        public int CurrentWidth;
        public int CurrentHeight;

        private OutlineText titlesText = new OutlineText();
        private OutlineText descsText = new OutlineText();
        private string extraDetails = string.Empty;

        /// <summary>
        /// Known type tags; their order decides which type is shown when a def has more than one.
        /// </summary>
        public static string[] Types = new string[]
        {
            "beast","fey","monstrosity","humanoid","undead","ooze",
            "fiend","plant","elemental","construct","abberation","spawner"
        };
        /// <summary>
        /// Graphic names keyed by graphic ID, public so callers can fill it; when it is empty or
        /// lacks the def's graphic, "not found" is shown.
        /// </summary>
        public Dictionary<int, string> GraphicNames = new Dictionary<int, string>();
        public MonsterInfoPanel()
        {
            addChild(titlesText);
            addChild(descsText);
        }

        /// <summary>
        /// Returns the first entry of Types found in the tags: tags containing both "undead" and
        /// "fiend" give "undead"; none give "unknown".
        /// </summary>
        private string GetMonsterType(Defs.MonsterDef def)
        {
            string type = "unknown";
            foreach (var category in Types)
            {
                if (def.Tags.Contains(category))
                {
                    type = category;
                    break;
                }
            }
            return type;
        }

        public void Init(Defs.MonsterDef def)
        {

            bool isBoss = def.Tags.Contains("boss");
            // Multipliers appear only when they differ from 1, as judged by Mathf.Approximately;
            // for example, 1.5 shows and 1.0 is hidden.
            bool showSpeedMult = Mathf.Approximately((float)def.SpeedMultiplier, 1f) == false;
            bool showDamageMult = Mathf.Approximately((float)def.DamageMod, 1f) == false;
            string extras = GetExtraTags(def.Tags);
            string details = GetExtraDetails(def);
            string strTitles = "ID:" +
                "\nName:" +
                "\nGraphic ID:" +
                "\nGraphic Name:" +
                "\nType:" +
                "\nIs Boss:" +
                "\nAttack Type:" +
                ((extras != string.Empty) ? "\nExtra Tags:" : string.Empty) +
                (showSpeedMult ? "\nSpeed Mult:" : string.Empty) +
                (showDamageMult ? "\nDamage Mult:" : string.Empty) +
                (details != string.Empty ? "\nDetails:" : string.Empty);
            // Details can span several lines; only the first lines up with the "Details:" label,
            // and the rest run below it.
            string strDescs = string.Empty +
                def.ID +
                "\n" + def.Name +
                "\n" + def.Graphic +
                "\n" + (GraphicNames.Count == 0 ? "not found" : (GraphicNames.ContainsKey(def.Graphic) ? GraphicNames[def.Graphic] : "not found")) +
                "\n" + GetMonsterType(def) +
                "\n" + isBoss +
                "\n" + (def.IsRanged ? "Ranged" : "Melee") +
                ((extras != string.Empty) ? "\n" + extras : string.Empty) +
                (showSpeedMult ? "\n" + def.SpeedMultiplier : string.Empty) +
                (showDamageMult ? "\n" + def.DamageMod : string.Empty) +
                (details != string.Empty ? "\n" + details : string.Empty);
            titlesText.SetText(strTitles, "Verdana14", "left", 0.95f);
            descsText.SetText(strDescs, "Verdana14", "left", 0.95f);
        }

        /// <summary>
        /// Adds one line per flag that is set, then trims the leading newline so the result is
        /// empty when no flag applies.
        /// </summary>
        private string GetExtraDetails(Defs.MonsterDef def)
        {
            string details = string.Empty;
            if (def.ClickDamageOnly || def.StartClickDamageOnly)
            {
                details += "\nClick Damage Only";
            }
            if (def.StartInvisible)
            {
                details += "\nStarts Invisible";
            }
            if (def.DieAfterDamageHero)
            {
                details += "\nDies After Attack";
            }
            if (def.DiesAtFormation)
            {
                details += "\nDies At Formation";
            }
            if (def.EffectsOnHit != null && def.EffectsOnHit.Count > 0)
            {
                details += "\nApplies Effect On Attack";
            }
            if (def.EffectsWhenHit != null && def.EffectsWhenHit.Count > 0)
            {
                details += "\nApplies Effect When Hit";
            }
            // Shown when a heal percentage is set at all, even if its value is 0.
            if (def.HealsAllMonstersPercent != null)
            {
                details += "\nHeals Other Monsters (" + def.HealsAllMonstersPercent.Value + "%)";
            }
            if (def.InstaKill != null)
            {
                details += "\nInsta-Kill";
            }
            if (def.InstaWipe)
            {
                details += "\nInsta-Wipe";
            }
            return details.TrimStart('\n');
        }

        /// <summary>
        /// Joins the tags that are not types, "boss", "melee" or "ranged" with ", " in HashSet
        /// enumeration order; {"boss","undead","flying"} gives "flying".
        /// </summary>
        private string GetExtraTags(HashSet<string> tags)
        {
            string result = string.Empty;
            HashSet<string> ignoreTags = new HashSet<string>(Types);
            ignoreTags.Add("boss");
            ignoreTags.Add("melee");
            ignoreTags.Add("ranged");
            int commaCount = 0;
            foreach (var tag in tags)
            {
                if (ignoreTags.Contains(tag)) continue;
                // The separator is skipped before the first kept tag only.
                if (commaCount++ != 0) result += ", ";
                result += tag;
            }
            return result;
        }

        public void Layout(int width, int height)
        {
            CurrentWidth = width;
            CurrentHeight = height;
            titlesText.X = 20;
            titlesText.Y = 5;
            // The value column starts 5 px past the widest label line, so Init must set the text
            // before this runs.
            descsText.X = titlesText.X + titlesText.TextWidth + 5;
            descsText.Y = titlesText.Y;
        }
    }
}
