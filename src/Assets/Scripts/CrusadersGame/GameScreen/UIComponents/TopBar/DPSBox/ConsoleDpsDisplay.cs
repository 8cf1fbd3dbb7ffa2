/*
 * Shows gold, gold find, DPS and crit-damage text beside two icons, one in the top half and one in
 * the bottom half, as a console variant of DpsDisplay. The constructor swaps the inherited banners
 * and tooltip box for the two icons. Layout scales the icons to the given size and steps fonts
 * down until the stacked text fits. The gold setters write left-aligned text on every call, with
 * no check for a change. The text fields and font names are inherited, so SetFonts must run before
 * any SetText call that reads DPSFont or goldFindFont.
 */
using UnityGameEngine.Display;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.UIComponents.TopBar.DPSBox;
using UnityEngine;
using System;

namespace Assets.Scripts.CrusadersGame.GameScreen.UIComponents.TopBar.DPSBox
{
    public class ConsoleDpsDisplay : DpsDisplay
    {
        protected Drawable dpsIcon = new Drawable("DPSBar_Sword");
        protected Drawable goldIcon = new Drawable("DPSBar_Coin");

        public ConsoleDpsDisplay(CrusadersGameController controller) : base(controller)
        {
            // The base constructor has already added the banners and the tooltip box; removing
            // them here leaves only the icons and the inherited texts.
            removeChild(dpsBanner);
            removeChild(goldBanner);
            removeChild(tooltipBox);
            addChild(goldIcon);
            addChild(dpsIcon);
        }

        public override Vector2 GoldIconPosition
        {
            get
            {
                // Anchors at the gold icon's horizontal centre, four fifths of the way down its
                // height, in screen coordinates.
                return new Vector2(this.goldIcon.ScreenX + this.goldIcon.Width / 2f, this.goldIcon.ScreenY + this.goldIcon.Height * 4f / 5f);
            }
        }

        public override void Layout(int width, int height)
        {
            IncrementUnbakeableComponents();
            
            // These are the icon art dimensions: at 680 by 154 both scales are 1 and the padding
            // stays 8.
            float iconWidth = 680f;
            float iconHeight = 154f;
            float paddingX = 8f;
            // Padding scales with height, so a height of 77 gives a padding of 4.
            paddingX = (height / iconHeight) * paddingX;

            dpsIcon.ScaleY = height / iconHeight;
            dpsIcon.ScaleX = width / iconWidth;
            goldIcon.ScaleY = dpsIcon.ScaleY;
            goldIcon.ScaleX = dpsIcon.ScaleX;

            goldIcon.Y = 0;
            // The gold icon fills the top half and the DPS icon starts at the midpoint.
            dpsIcon.Y = height / 2f;

            // goldIcon.Width is read after scaling, so the text column takes the rest of the
            // width.
            var textWidth = width - goldIcon.Width;
            var textHeight = height - paddingX * 2;
            goldText.TextAreaWidth = textWidth;
            goldFindText.TextAreaWidth = textWidth;
            dpsText.TextAreaWidth = textWidth;
            critDmgText.TextAreaWidth = textWidth;
            goldText.TextAreaHeight = textHeight;
            goldFindText.TextAreaHeight = textHeight;
            dpsText.TextAreaHeight = textHeight;
            critDmgText.TextAreaHeight = textHeight;

            // This SetFonts has an extra top tier for heights of 140 and above.
            SetFonts(height);
            goldText.SetText(goldText.GetText(), DPSFont, "left");
            goldFindText.SetText(goldFindText.GetText(), goldFindFont, "left");
            dpsText.SetText(dpsText.GetText(), DPSFont, "left");
            critDmgText.SetText(critDmgText.GetText(), goldFindFont, "left");

            // The four texts stack vertically, so their heights are summed. lowerHeight drops by
            // 11 per attempt, at most six times (154 down to 88), while height stays intact for
            // the positions below. If the text still overflows, the last font tried is kept.
            for (int attempts = 0, lowerHeight = height; goldText.TextHeight + goldFindText.TextHeight + dpsText.TextHeight + critDmgText.TextHeight > lowerHeight && attempts < 6; attempts++) 
            {
                SetFonts(lowerHeight -= 11);
                goldText.SetText(goldText.GetText(), DPSFont, "left");
                goldFindText.SetText(goldFindText.GetText(), goldFindFont, "left");
                dpsText.SetText(dpsText.GetText(), DPSFont, "left");
                critDmgText.SetText(critDmgText.GetText(), goldFindFont, "left");
            }

            float textPadding = 10f;
            goldText.X = goldIcon.X + goldIcon.Width + textPadding;
            goldText.Y = paddingX;
            goldFindText.X = goldText.X;
            // Gold find sits directly under the gold text, and crit damage likewise under DPS.
            goldFindText.Y = goldText.Y + goldText.TextHeight;

            dpsText.X = dpsIcon.X + dpsIcon.Width + textPadding;
            // The DPS rows start half a padding below the midpoint, inside the DPS icon's half.
            dpsText.Y = height / 2f + paddingX / 2;
            critDmgText.X = dpsText.X;
            critDmgText.Y = dpsText.Y + dpsText.TextHeight;

            DecrementUnbakeableComponents();
        }

        void SetFonts(int height)
        {
            // Example: a height of 100 selects Tiamat26 and Tiamat12, and a height of 30 falls
            // through to the last branch.
            if (height >= 140)
            {
                DPSFont = "Tiamat36";
                goldFindFont = "Tiamat18";
            }
            else if (height >= 77)
            {
                DPSFont = "Tiamat26";
                goldFindFont = "Tiamat12";
            }
            else if (height >= 65)
            {
                DPSFont = "Tiamat22";
                goldFindFont = "Tiamat10";
            }
            else if (height >= 54)
            {
                DPSFont = "Tiamat20";
                goldFindFont = "Tiamat9";
            }
            else if (height >= 43)
            {
                DPSFont = "Tiamat18";
                goldFindFont = "Tiamat9";
            }
            else
            {
                DPSFont = "Tiamat16";
                goldFindFont = "Tiamat9";
            }
        }

        public override void SetGold(double gold, bool flash = false)
        {
            IncrementUnbakeableComponents();
            // The value is rounded before formatting, and the text is replaced even when
            // unchanged.
            goldText.SetText(UnityGameEngine.Utilities.Utils.FormatBigNumber(System.Math.Round(gold), false), DPSFont, "left");
            DecrementUnbakeableComponents();
        }

        public override void SetGoldFind(double goldFind)
        {
            // A multiplier of 1.25 becomes 0.25 and shows as +25% Gold Find; a multiplier of
            // exactly 1 clears the text.
            goldFind = goldFind - 1d;
            IncrementUnbakeableComponents();
            if (goldFind != 0d)
            {
                goldFindText.SetText("+" + UnityGameEngine.Utilities.Utils.FormatBigNumber(goldFind*100, true) + "% Gold Find", goldFindFont, "left");
            }
            else
            {
                goldFindText.SetText(string.Empty, goldFindFont, "left");
            }
            DecrementUnbakeableComponents();
        }
    }
}
