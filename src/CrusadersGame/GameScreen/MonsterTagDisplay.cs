/*
 * Shows a monster's tags as one centered, comma-separated line, keeping only tags listed under
 * "tags" in the enemy_hover_tags game rule. The rule is read once, in the constructor. Init
 * filters, capitalizes and joins the tags in the set's order; for example, allowed tags "beast"
 * and "undead" give "Beast, Undead". A larger font is used on console.
 */
using System.Collections.Generic;
using CrusadersGame.Defs;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen
{
    public class MonsterTagDisplay : Drawable
    {
        private List <string> allTypes = new List <string> ();
        private List <string> types    = new List <string> ();

        private DropShadowText typeText = new DropShadowText ();

        public MonsterTagDisplay()
        {
            addChild(typeText);
            GameRuleDef ruleDef = CrusadersGameDataSet.Instance.GetGameRuleDefByRuleName("enemy_hover_tags");
            // Without the rule, allTypes stays empty and Init shows nothing.
            if (ruleDef != null)
            {
                allTypes = SafeRead.ListString(ruleDef.Rule, "tags", null, true);
            }
        }

        public void Init(HashSet <string> tags, int width)
        {
            types.Clear();
            foreach (var t in tags)
            {
                if (allTypes.Contains(t))
                {
                    types.Add(t);
                }
            }

            typeText.TextAreaWidth = width;
            var typeString = string.Empty;
            foreach (var type in types)
            {
                typeString += Capitalize(type) + ", ";
            }
            // Trims the trailing ", "; if no tag passed the filter, the text stays empty.
            if (typeString.Length >= 2)
            {
                typeString = typeString.Remove(typeString.Length - 2);
            }
			typeText.SetText (typeString, GameSettings.IsConsole ? "Tiamat18" : "Tiamat14", "center", 1);
        }

        private string Capitalize (string str)
        {
            if (str == null)
            {
                return null;
            }
            if (str.Length > 1)
            {
                return char.ToUpper(str[0]) + str.Substring(1);
            }
            // A single character is upper-cased whole; an empty string stays empty.
            return str.ToUpper();
        }
    }
}
