/*
 * Draws one ability-score tile with a stat name, its score and a modifier derived from the score,
 * over a background sprite that can show a tooltip on hover. The constructor positions the three
 * labels once, inside the background's width. Init fills in the text and the optional tooltip
 * text. Hover events are wired on the background only, so the tooltip opens and closes as the
 * pointer crosses that sprite.
 */
using CrusadersGame.GameScreen.UIComponents;
using System;
using UnityEngine;
using UnityGameEngine.Display;

namespace CrusadersGame.Dialogs.ChampionDialog
{ 
    public class ChampionInfoAbilityScoreBox : Drawable
    {
        public const int BaseWidth = 46;
        public const int BaseHeight = 55;

        private Drawable background = new Drawable("UI_CharacterScreen_Stat");
        private Drawable abilityScoreName = new Drawable();
        private Drawable abilityScoreValue = new Drawable();
        private Drawable abilityScoreBonus = new Drawable();

        private string mouseOverText = string.Empty;
        /// <summary>
        /// Reused for every hover; Init only stores the raw text, and MouseEnter rebuilds this from
        /// it each time.
        /// </summary>
        private ToolTipData data = new ToolTipData(null);

        public ChampionInfoAbilityScoreBox()
        {
            // All three labels take their width from the background sprite, so they centre within
            // it.
            int boxWidth = (int)background.Width;

            abilityScoreName.TextAreaWidth = boxWidth;
            abilityScoreName.Y = 20;

            abilityScoreValue.TextAreaWidth = boxWidth;
            abilityScoreValue.Y = -2;

            abilityScoreBonus.TextAreaWidth = boxWidth - 1;
            abilityScoreBonus.Y = 35;

            background.Events.MouseEnter += MouseEnter;
            background.Events.MouseExit += MouseExit;

            addChild(background);
            addChild(abilityScoreName);
            addChild(abilityScoreValue);
            addChild(abilityScoreBonus);
        }

        public void Init(string abilityScoreName, string abilityScoreValue, string mouseOverText = "")
        {
            this.mouseOverText = mouseOverText;

            this.abilityScoreName.SetText(abilityScoreName, "Verdana12", "center");
            this.abilityScoreValue.SetText(abilityScoreValue, "Tiamat22", "center");

            // The score text must parse as an integer, or int.Parse throws. Odd positive scores
            // are rounded down to even, then halved around 10: 15 becomes 14 and gives "+2", 8
            // gives "-1", 10 gives "0".
            int tempValue = int.Parse(abilityScoreValue);
            if (tempValue % 2 == 1)
            {
                tempValue -= 1;
            }

            int abilityBonus = ((tempValue - 10) / 2);
            string directionality = string.Empty + abilityBonus;
            // Only positive bonuses get a sign added here, because negatives already carry "-".
            if (abilityBonus > 0)
            {
                directionality = "+" + abilityBonus;
            }

            this.abilityScoreBonus.SetText(directionality, "Verdana11", "center");
        }

        private void MouseEnter(Drawable d)
        {
            // An empty text means no tooltip is shown; MouseExit still hides any tooltip.
            if (mouseOverText.Equals(string.Empty))
            {
                return;
            }

            data.BuildFromDescription(mouseOverText);
            // The tooltip is anchored above the background's horizontal centre and vertical
            // middle, in screen coordinates.
            GameDialogs.Instance.ShowColoredToolTip(data, (int)(background.ScreenX + (background.Width / 2f)), background.ScreenY + ((int)background.Height/2), null, ColoredGameToolTip.Position.Above);
        }

        private void MouseExit(Drawable d)
        {
            GameDialogs.Instance.HideColoredToolTip();
        }
    }
}
