/*
 * CurrencyBoxDisplay is a boxed currency label: an icon with a masked, tinted glow behind it and
 * centred text. Init sets its size, and SetEarnedText widens it when the text overflows.
 * ResetCurrencyCounter stacks a gold box, a reset-currency box and a line explaining the reward.
 * Go counts both boxes up from zero over the given time and calls the callback when the
 * reset-currency tween ends. Each tick rewrites the text and plays a sound; the reset-currency
 * tick also lays the counter out again, because that box can grow.
 */
using System;
using CrusadersGame.Defs;
using CrusadersGame.User;
using UnityEngine;
using UnityGameEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.ResetScreen
{
    public class CurrencyBoxDisplay: Drawable
    {
        public enum CurrencyType {Gold, Divine, Gems}
        private CurrencyType type;

        /// <summary>
        /// Used by Init whenever it is given a negative width or height.
        /// </summary>
        public int DefaultWidth = 275;
        public int DefaultHeight = 65;

        public int GoldGraphicID = 713;
        public int ResetGraphicID = 757;
        public int GemsGraphicID = 557;

        /// <summary>
        /// Real size after the last Init; the parent layouts read these instead of Width.
        /// </summary>
        public int ActualWidth;
        public int ActualHeight;

        private Drawable glowCenterHolder = new Drawable();
        private Drawable glow = new Drawable("DivineFavorIconBackground");
        private Drawable glowMask = new Drawable();
        private UniformScaledGraphic icon = new UniformScaledGraphic(48, 48, 1);
        private Drawable background = new Drawable("ContainerBox1");
        private DropShadowText text = new DropShadowText();

        public CurrencyBoxDisplay(CurrencyType type)
        {
            this.type = type;
            background.NineRect = DefaultNineRect;

            addChild(background);

            // Placeholder text; Init replaces it with the real string and font.
            text.SetText("x999M", "Tiamat26");

            // The fallback ID 1 and white tint apply only to a type outside the three cases.
            int graphicID = 1;
            Color tint = Color.white;

            switch (type)
            {
                case CurrencyType.Gold:
                    graphicID = GoldGraphicID;
                    tint = GameUtils.UIConstants.GlowTints.Gold;
                    break;

                case CurrencyType.Divine:
                    graphicID = ResetGraphicID;
                    tint = GameUtils.UIConstants.GlowTints.DivineFavor;
                    break;

                case CurrencyType.Gems:
                    graphicID = GemsGraphicID;
                    tint = GameUtils.UIConstants.GlowTints.Gem;
                    break;
            }

            icon.SetGraphicByID(graphicID);
            glow.Tint = tint;
            // The glow is clipped by glowMask, a box inset 2 px inside the background (set in
            // Init), so it stays inside the box.
            glowMask.SetMask(4);
            glowCenterHolder.SetMaskedBy(glowMask, UnityGameEngine.Display.DrawableProperties.Masked.MaskType.Mask);

            addChild(glowMask);
            addChild(glowCenterHolder);
            glowCenterHolder.addChild(glow);
            addChild(icon);
            addChild(text);
        }

        public Drawable Text
        {
            get {  return text; }
        }

        public void Init(string textString, int width = -1, int height = -1)
        {
            // Example with defaults: 275 x 65 gives a mask box of 271 x 60 at (2, 2).
            ActualWidth = width < 0 ? DefaultWidth : width;
            ActualHeight = height < 0 ? DefaultHeight : height;

            background.Width = ActualWidth;
            background.Height = ActualHeight;

            int maskP = 2;
            glowMask.GetSprite().SetAsBox(ActualWidth - 2*maskP, ActualHeight - 2*maskP - 1, Color.red, Color.red);
            glowMask.X = maskP;
            glowMask.Y = maskP;

            // Centres the glow on glowCenterHolder, which sits at the icon's X and the box's
            // vertical middle.
            glow.X = -glow.Width / 2f;
            glow.Y = -glow.Height / 2f;

            // Centres the icon vertically and uses the same value for X, so the left margin equals
            // the top margin: (65 - 48) / 2 = 8.5 for both.
            icon.Y = (background.Height - icon.MaxHeight) / 2f;
            icon.X = icon.Y;

            glowCenterHolder.X = icon.X + icon.Contents.X;
            glowCenterHolder.Y = background.Height / 2f;

            // Text fills the space right of the icon less 6 px: for width 275, 275 - 8.5 - 48 - 6
            // = 212.5.
            text.TextAreaWidth = ActualWidth - icon.X - icon.MaxWidth - 6;
            text.SetText(textString, "Tiamat22", "center");
            text.X = icon.X + icon.MaxWidth;
            text.Y = (ActualHeight - text.TextHeight) / 2f;
        }

        public void SetGraphic(int id)
        {
            icon.SetGraphicByID(id);
        }

        public void SetEarnedText(string txt)
        {
            text.SetText(txt, "Tiamat22", "center");

            // If the centred text wraps below the box, it is measured on one 1000-wide
            // left-aligned line and the box is re-initialised 32 px wider than the text's right
            // edge; Init then resets the text to centred in the new area.
            if(text.Y + text.TextHeight > background.Y + background.Height)
            {
                text.TextAreaWidth = 1000;
                text.SetText(txt, "Tiamat22", "left");
                Init(txt, (int)text.X + (int)text.TextWidth + 32, -1);
            }
        }
    }

    /// <summary>
    /// Animated pair of counters for gold earned and reset currency gained; Go must be called to
    /// start a run.
    /// </summary>
    public class ResetCurrencyCounter : Drawable
    {
        public bool Active;
        public Action OnComplete;

        private DropShadowText divinePerGoldText = new DropShadowText();
        private CurrencyBoxDisplay goldDisplay = new CurrencyBoxDisplay(CurrencyBoxDisplay.CurrencyType.Gold);
        private CurrencyBoxDisplay divineDisplay = new CurrencyBoxDisplay(CurrencyBoxDisplay.CurrencyType.Divine);

        private UserResetHandler.ResetInfo resetInfo;

        public ResetCurrencyCounter()
        {
            addChild(divinePerGoldText);
            addChild(goldDisplay);
            addChild(divineDisplay);

            goldDisplay.Init("x0 Gold");
            // The reset-currency box is 80 px wider than the default, 355 in all.
            divineDisplay.Init("x0 Divine Favor", divineDisplay.DefaultWidth + 80);
        }

        public CurrencyBoxDisplay GoldDisplay { get { return goldDisplay; } }
        public CurrencyBoxDisplay DivineDisplay { get { return divineDisplay; } }

        public void Go(float time, UserResetHandler.ResetInfo resetInfo, Action completeCallback)
        {
            divineDisplay.SetGraphic(resetInfo.AdventureBeforeReset.CampaignDef.ResetCurrency.GraphicID);
            string text = "Based on your total gold earned";
            // Example: a bonus of 0.257 is floored to 25, giving "Based on your total gold earned,
            // plus 25% bonus."
            if (resetInfo.ResetCurrencyPercentBonus > 0)
            {
                text += ", plus " + Math.Floor(resetInfo.ResetCurrencyPercentBonus * 100) + "% bonus";
            }
            text += ".";
            divinePerGoldText.SetText(text, "Verdana20", "left");

            Layout();

            this.resetInfo = resetInfo;
            OnComplete = completeCallback;

            // Both tweens use the same time and easing; only the second has OnFinish, so
            // completion is tied to it.
            SimpleTweenDouble goldTween = new SimpleTweenDouble((double t) =>
            {
                LevelCounterUpdate((t));
            }, SimpleTweenDouble.QuadEaseIn, 0, resetInfo.GoldEarned, time);

            SimpleTweenDouble idolTween = new SimpleTweenDouble((double t) =>
            {
                IdolCounterUpdate((t));
            }, SimpleTweenDouble.QuadEaseIn, 0, 1, time);
            idolTween.OnFinish = Complete;
        }
        private void Complete()
        {
            if(OnComplete != null)
            {
                OnComplete();
            }
        }

        private void LevelCounterUpdate(double t)
        {
            string levelText = Utils.FormatBigNumber(t, true);
            goldDisplay.SetEarnedText(levelText + " Gold");

            SoundPlayer.Instance.PlaySound(20, 0.5f);
        }

        private void IdolCounterUpdate(double t)
        {
            // The tween runs 0 to 1 and is scaled here: at t = 0.5 with ResetCurrency 200 the box
            // shows +100.
            string idolText = Utils.FormatBigNumber(t * resetInfo.ResetCurrency, true);
            divineDisplay.SetEarnedText("+" + idolText + " " + resetInfo.AdventureBeforeReset.CampaignDef.ResetCurrency.Name);

            Layout();

            SoundPlayer.Instance.PlaySound(11, 0.5f);
        }

        public void Layout()
        {
            // Shifts the gold box right by half the width difference so both boxes share a centre:
            // (355 - 275) / 2 = 40.
            float goldPosXOffset = divineDisplay.ActualWidth - divineDisplay.DefaultWidth;

            goldDisplay.X = goldPosXOffset / 2;
            goldDisplay.Y = 0;

            divineDisplay.X = 0;
            divineDisplay.Y = goldDisplay.Height + 15;

            // The explanation line is centred under the reset-currency box, 3 px below it.
            divinePerGoldText.X = (divineDisplay.ActualWidth - divinePerGoldText.TextWidth)/2f;
            divinePerGoldText.Y = divineDisplay.Y + divineDisplay.ActualHeight + 3;

        }
    }
}
