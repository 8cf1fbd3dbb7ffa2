/*
 * Shared UI constants: colors, font asset names and small lookups that map game enums or button
 * graphics to colors. Most colors are written as 0–255 channel values divided by M to get Unity's
 * 0–1 range. Nothing here changes after static initialization, and each static class is only read
 * from.
 */
using CrusadersGame.Defs;
using UnityEngine;
using UnityGameEngine.Display;

namespace CrusadersGame.GameUtils
{
    public static class UIConstants
    {
        #region Colors

        /// <summary>
        /// A pair of colors marking the two ends of a gradient. The struct only stores them and
        /// does no blending itself.
        /// </summary>
        public struct ColorGradient
        {
            public Color Start;
            public Color End;

            public ColorGradient(Color start, Color end)
            {
                Start = start;
                End = end;
            }
        }

        /// <summary>
        /// Divisor that turns 8-bit channel values into the 0–1 floats that UnityEngine.Color
        /// expects. It is a float so that integer channel values are divided as floats and not
        /// truncated.
        /// </summary>
        private const float M = 255f;

        /// <summary>
        /// The three-argument Color constructor leaves alpha at 1, so this border is fully opaque.
        /// </summary>
        public static readonly Color GoldBorder = new Color(249 / M, 220 / M, 0 / M);

        /// <summary>
        /// Goes from dark red at alpha 102/255 (0.4) to red 0.5 at alpha 0, so the gradient fades
        /// out completely by its end.
        /// </summary>
        public static readonly ColorGradient RedGradient = new ColorGradient(new Color(102 / M, 0 / M, 0 / M, 102 / M), new Color(0.5f, 0 / M, 0 / M, 0 / M));

        public static readonly Color BorderColor = new Color(217 / M, 226 / M, 232 / M);

        #endregion

        #region Fonts

        public static class TiamatFont
        {
            public static readonly string Tiamat9 = "Tiamat9";
            public static readonly string Tiamat10 = "Tiamat10";
            public static readonly string Tiamat11 = "Tiamat11";
            public static readonly string Tiamat12 = "Tiamat12";
            public static readonly string Tiamat13 = "Tiamat13";
            public static readonly string Tiamat14 = "Tiamat14";
            public static readonly string Tiamat15 = "Tiamat15";
            public static readonly string Tiamat16 = "Tiamat16";
            public static readonly string Tiamat18 = "Tiamat18";
            public static readonly string Tiamat19 = "Tiamat19";
            public static readonly string Tiamat20 = "Tiamat20";
            public static readonly string Tiamat22 = "Tiamat22";
            public static readonly string Tiamat26 = "Tiamat26";
            public static readonly string Tiamat36 = "Tiamat36";

            /// <summary>
            /// Lists the font names from largest size to smallest, returning a new array on each
            /// call so callers can change it freely.
            /// </summary>
            public static string[] GetTiamatFonts()
            {
                return new string[]
                {
                    Tiamat36,
                    Tiamat26,
                    Tiamat22,
                    Tiamat20,
                    Tiamat19,
                    Tiamat18,
                    Tiamat16,
                    Tiamat15,
                    Tiamat14,
                    Tiamat13,
                    Tiamat12,
                    Tiamat11,
                    Tiamat10,
                    Tiamat9
                };
            }
        }

        public static class VerdanaFont
        {
            public static readonly string Verdana7 = "Verdana7";
            public static readonly string Verdana8 = "Verdana8";
            public static readonly string Verdana9 = "Verdana9";
            public static readonly string Verdana10 = "Verdana10";
            public static readonly string Verdana11 = "Verdana11";
            public static readonly string Verdana12 = "Verdana12";
            public static readonly string Verdana13 = "Verdana13";
            public static readonly string Verdana14 = "Verdana14";
            public static readonly string Verdana15 = "Verdana15";
            public static readonly string Verdana16 = "Verdana16";

            /// <summary>
            /// Same largest-to-smallest order as GetTiamatFonts, with a new array on each call.
            /// </summary>
            public static string[] GetVerdanaFonts()
            {
                return new string[]
                {
                    Verdana16,
                    Verdana15,
                    Verdana14,
                    Verdana13,
                    Verdana12,
                    Verdana11,
                    Verdana10,
                    Verdana9,
                    Verdana8,
                    Verdana7
                };
            }
        }

        #endregion

        #region SHININESS

        public static class ShininessColors
        {
            public static readonly Color Bronze = new Color(86 / M, 42 / M, 27 / M);

            public static readonly Color Silver = new Color(116 / M, 133 / M, 158 / M);

            public static readonly Color Gold = new Color(219 / M, 125f / M, 0 / M);

            public static readonly Color BrightBronze = new Color(122 / M, 77 / M, 53 / M);

            public static readonly Color BrightSilver = new Color(166f / M, 177f / M, 194f / M);

            public static readonly Color BrightGold = new Color((251 / M), (186 / M), (55 / M));

            /// <summary>
            /// Shininess.Shiny uses the silver color. Any value other than the three listed falls
            /// back to Bronze.
            /// </summary>
            public static Color GetColorFromShininess(Shininess shininess)
            {
                switch (shininess)
                {
                    case Shininess.Bronze:
                        return Bronze;
                    case Shininess.Shiny:
                        return Silver;
                    case Shininess.Gold:
                        return Gold;
                    default:
                        return Bronze;
                }
            }

            /// <summary>
            /// Uses the brighter variants and the same mapping as GetColorFromShininess, also
            /// falling back to bronze.
            /// </summary>
            public static Color GetBrightColorFromShininess(Shininess shininess)
            {
                switch (shininess)
                {
                    case Shininess.Bronze:
                        return BrightBronze;
                    case Shininess.Shiny:
                        return BrightSilver;
                    case Shininess.Gold:
                        return BrightGold;
                    default:
                        return BrightBronze;
                }
            }
        }
        #endregion

        #region GLOW_TINTS

        public static class GlowTints
        {
            /// <summary>
            /// Glow tints in 0–255 channel values divided by M, each fully opaque.
            /// </summary>
            public static readonly Color DivineFavor = new Color((147 / M), (188 / M), (234 / M));

            public static readonly Color Gold = new Color((216 / M), (152 / M), (49 / M));

            public static readonly Color Gem = new Color((36 / M), (181 / M), (62 / M));

            public static readonly Color GoldChest = new Color((214 / M), (157 / M), (0 / M));

            public static readonly Color SilverChest = new Color((200 / M), (205 / M), (209 / M));
        }
        #endregion

        #region RARITY

        public static class RarityColors
        {
            /// <summary>
            /// Common is an even light grey, 0.8 in each channel, written directly as floats.
            /// </summary>
            public static readonly Color Common = new Color(0.8f, 0.8f, 0.8f);

            public static readonly Color Uncommon = new Color(83 / M, 225 / M, 5 / M);

            public static readonly Color Rare = new Color(42 / M, 140 / M, 250 / M);

            /// <summary>
            /// Blue is given as 1f, the full channel, next to channels scaled from 0–255.
            /// </summary>
            public static readonly Color Epic = new Color(162 / M, 0 / M, 1f);

            public static readonly Color Legendary = new Color(1f, 153 / M, 0 / M);

            /// <summary>
            /// Casts the raw number to Rarity without checking it. A number with no named member
            /// reaches the default branch and gets white.
            /// </summary>
            public static Color GetRarityColor(int rarity)
            {
                return GetRarityColor((CrusadersGame.Defs.Rarity)rarity);
            }

            public static Color GetRarityColor(Rarity rarity)
            {
                switch (rarity)
                {
                    case Rarity.Legendary:
                        return Legendary;
                    case Rarity.Epic:
                        return Epic;
                    case Rarity.Rare:
                        return Rare;
                    case Rarity.Uncommon:
                        return Uncommon;
                    case Rarity.Common:
                        return Common;
                    // White is the fallback for any Rarity value not listed above.
                    default:
                        return Color.white;
                }
            }
        }
        #endregion

        #region DRAWABLE BUTTON COLORS

        public static class ButtonColors
        {
            public static readonly Color Green = new Color((70 / M), (154 / M), (38 / M));

            public static readonly Color Blue = new Color((70 / M), (126 / M), (193 / M));

            public static readonly Color Red = new Color((162 / M), (0 / M), (8 / M));

            public static readonly Color Yellow = new Color((225 / M), (149 / M), (36 / M));

            /// <summary>
            /// Lerp at 0.5 toward black halves each RGB channel, so Green (70,154,38) becomes about
            /// (35,77,19) out of 255. These fields must stay below the colors they read, because
            /// static initializers run in textual order and an earlier line would read an unset
            /// (0,0,0,0) color.
            /// </summary>
            public static readonly Color GreenShadow = Color.Lerp(Green, Color.black, 0.5f);

            public static readonly Color BlueShadow = Color.Lerp(Blue, Color.black, 0.5f);

            public static readonly Color RedShadow = Color.Lerp(Red, Color.black, 0.5f);

            public static readonly Color YellowShadow = Color.Lerp(Yellow, Color.black, 0.5f);

            /// <summary>
            /// Picks the color from the name of the button's background graphic, so it depends on
            /// button.background being set.
            /// </summary>
            public static Color GetColorFromButton(DrawableButton button)
            {
                return GetColorFromButtonName(button.background.GraphicName);
            }

            /// <summary>
            /// Matches exact graphic names, case included.
            /// </summary>
            public static Color GetColorFromButtonName(string graphicName)
            {
                switch (graphicName)
                {
                    case "Button_SimpleGreen":
                        return Green;
                    case "Button_SimpleRed":
                        return Red;
                    case "Button_SimpleBlue":
                        return Blue;
                    case "Button_SimpleYellow":
                        return Yellow;
                    // Unknown graphic names get white rather than an error.
                    default:
                        return Color.white;
                }
            }
        }
        #endregion
    }
}
