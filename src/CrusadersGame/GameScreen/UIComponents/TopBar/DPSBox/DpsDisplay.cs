/*
 * Shows gold, gold find and DPS in two columns, each a banner graphic followed by a text block,
 * with a hover box over the DPS side that shows a DPS tooltip. Layout scales the banners to the
 * given size, centres the gap between the columns and steps fonts down until the text fits.
 * UpdateDisplay reads values from ActiveCampaignData and keeps it, so a change to the
 * scientific-notation option can re-render from the last data. The setters are virtual; power,
 * crit damage and click damage do nothing here and are left for subclasses to fill in.
 */
using CrusadersGame.User;
using System;
using UnityEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.Dialogs;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen.UIComponents.TopBar.DPSBox
{
    public class DpsDisplay : Drawable
    {
        protected CrusadersGameController controller;
        protected CountingText dpsText = new CountingText();
        protected Drawable critDmgText = new CountingText();
        protected Drawable goldText = new Drawable();
        protected Drawable goldFindText = new Drawable();
        protected Drawable dpsBanner = new Drawable("DPSBar_BlueBanner");
        protected Drawable goldBanner = new Drawable("DPSBar_RedBanner");
        /// <summary>
        /// Current fonts: SetFonts overwrites both, and every SetText call reads them.
        /// </summary>
        protected string DPSFont = "Tiamat36";
        protected string goldFindFont = "Tiamat30";
        /// <summary>
        /// A transparent hitbox that Layout sizes over the DPS banner and its text.
        /// </summary>
        protected Drawable tooltipBox = new Drawable();
        private ToolTipData data = new ToolTipData(null);
        private ColoredGameToolTip tooltip = new ColoredGameToolTip();
        /// <summary>
        /// The last non-null campaign data, reused when UpdateDisplay receives null.
        /// </summary>
        private ActiveCampaignData acd;
        protected int paddingX = 25;
        protected int paddingY = 10;

        public DpsDisplay(CrusadersGameController controller)
        {
            this.controller = controller;
            addChild(dpsBanner);
            addChild(goldBanner);
            addChild(dpsText);
            addChild(goldText);
            addChild(goldFindText);
            addChild(tooltipBox);
            // Starting and ending the DPS animation adjusts the unbakeable count through
            // DPSAnimationChanged.
            dpsText.OnAnimationChanged += DPSAnimationChanged;
            goldText.SetText(string.Empty, DPSFont, "center");
            goldFindText.SetText(string.Empty, goldFindFont, "center");
            dpsText.SetText(string.Empty, DPSFont, "center");
            critDmgText.SetText(string.Empty, goldFindFont, "center");
            tooltipBox.Events.MouseEnter += ShowToolTip;
            tooltipBox.Events.MouseExit += delegate(Drawable e) { tooltip.Hide(); };
            // Re-renders from the last campaign data, once UpdateDisplay has received non-null
            // data.
            UserOptions.OnForceScientificChanged += delegate(bool b) { if (acd != null) UpdateDisplay(null); };
        }
        
        public virtual Vector2 GoldIconPosition
        {
            get
            {
                return new Vector2(this.ScreenX + goldBanner.X + goldBanner.Width / 2, this.ScreenY + goldBanner.Y + goldBanner.Height / 2 + 5);
            }
        }

        private void DPSAnimationChanged(bool animating)
        {
            // Pairs one increment with one decrement over a single animation.
            if (animating)
            {
                IncrementUnbakeableComponents();
            }
            else
            {
                DecrementUnbakeableComponents();
            }
        }

        private void HideToolTip(Drawable e)
        {
            tooltip.Hide();
        }

        private void ShowToolTip(Drawable e)
        {
            data.BuildFromDescription("Current formation's total DPS");
            tooltip.Init(data);
            tooltip.SetArrow(true, "ToolTip_AboveArrow");
            tooltip.SetBackground("BGThin");
            // Anchored below the DPS text, at the horizontal centre of its text area.
            tooltip.Show(DialogManager.Instance.GetUILayer(), dpsText.ScreenX + (int)(dpsText.TextAreaWidth / 2), dpsText.ScreenY + (int)dpsText.TextHeight, ColoredGameToolTip.Position.Below);
        }

        public virtual void Layout(int width, int height)
        {
            IncrementUnbakeableComponents();
            
            float baseBannerAreaHeight = 100f;
            float baseBannerWidths = 480f;
            float paddingX = 12f;
            
            
            //Banners scale with height of status bar, then spread to fit width
            paddingX = (width / baseBannerWidths) * paddingX;
            float paddingY = 6f;
            paddingY = (height / baseBannerAreaHeight) * paddingY;

            dpsBanner.ScaleY = height / baseBannerAreaHeight;
            dpsBanner.ScaleX = width / baseBannerWidths;

            goldBanner.ScaleY = dpsBanner.ScaleY;
            goldBanner.ScaleX = dpsBanner.ScaleX;
            
            //Spread banners and text to width of display, with gap always at center
            float wideGap = (width - ((paddingX * 2) + 2f + goldBanner.Width + dpsBanner.Width)) / 2f;
            goldBanner.X = paddingX;
            dpsBanner.X = goldBanner.X + goldBanner.Width + wideGap;
            
            goldText.TextAreaWidth = wideGap;
            goldFindText.TextAreaWidth = wideGap;
            dpsText.TextAreaWidth = wideGap;
            critDmgText.TextAreaWidth = wideGap;

            SetFonts(height);
            goldText.SetText(goldText.GetText(), DPSFont, "center");
            goldFindText.SetText(goldFindText.GetText(), goldFindFont, "center");
            dpsText.SetText(dpsText.GetText(), DPSFont, "center");
            critDmgText.SetText(critDmgText.GetText(), goldFindFont, "center");

            // The taller of the two columns must fit. height drops by 11 each attempt, at most six
            // times, stepping down the SetFonts tiers: 80 gives Tiamat26, then 69 gives Tiamat22,
            // 58 Tiamat20, 47 Tiamat18 and 36 Tiamat16. Because height itself is lowered, the code
            // below sees the reduced value.
            for (int attempts = 0; Math.Max(goldText.TextHeight + goldFindText.TextHeight, dpsText.TextHeight + critDmgText.TextHeight) > height && attempts < 6; attempts++)
            {
                SetFonts(height -= 11);
                goldText.SetText(goldText.GetText(), DPSFont, "center");
                goldFindText.SetText(goldFindText.GetText(), goldFindFont, "center");
                dpsText.SetText(dpsText.GetText(), DPSFont, "center");
                critDmgText.SetText(critDmgText.GetText(), goldFindFont, "center");
            }

            goldText.X = goldBanner.X + goldBanner.Width;
            // Centres the gold pair vertically within the banner height minus 16; the DPS column
            // shares this top so the rows line up.
            goldText.Y = (goldBanner.Height - 16f - (goldText.TextHeight + goldFindText.TextHeight)) / 2f;
            goldFindText.X = goldText.X;
            goldFindText.Y = goldText.Y + goldText.TextHeight;
            
            dpsText.X = dpsBanner.X + dpsBanner.Width;
            dpsText.Y = goldText.Y;
            critDmgText.X = dpsText.X;
            critDmgText.Y = dpsText.Y + dpsText.TextHeight;

            tooltipBox.X = dpsBanner.X;
            tooltipBox.Y = dpsBanner.Y;
            // The box spans the DPS banner plus its text column, and its height is the value left
            // after the fitting loop.
            tooltipBox.GetSprite().SetAsBox((int)(dpsBanner.Width + dpsText.TextAreaWidth), height, Color.clear, Color.clear);

            DecrementUnbakeableComponents();
        }

        void SetFonts(int height)
        {
            // Example: a height of 70 selects Tiamat22 and Tiamat10.
            if (height >= 77)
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

        public virtual void UpdateDisplay(ActiveCampaignData activeCampaignData)
        {
            if (activeCampaignData == null)
            {
                // Null reuses the last data, so the first call must pass non-null data; this is
                // why the option handler checks acd first.
                activeCampaignData = acd;
            }
            acd = activeCampaignData;
            this.SetGold(activeCampaignData.Gold);
            this.SetGoldFind(activeCampaignData.GoldMultiplier);
            this.SetDPS(activeCampaignData.AttackBasedDPS);
            this.SetCritDamage(activeCampaignData.CritMultiplier);
            this.SetPower(activeCampaignData.PowerScore);
            this.SetClickDamage(activeCampaignData.ClickDamage);
        }

        public virtual void SetGold(double gold, bool flash = false)
        {
            // The value is rounded before formatting, and SetText with its unbakeable bracket is
            // skipped when the formatted text is unchanged.
            String text = UnityGameEngine.Utilities.Utils.FormatBigNumber(Math.Round(gold), false);
            if (text !=  goldText.GetText())
            {
                IncrementUnbakeableComponents();
                goldText.SetText(text, DPSFont, "center");
                DecrementUnbakeableComponents();
            }
        }
        
        public virtual void SetGoldFind(double goldFind)
        {
            // A multiplier of 1.5 shows +50% Gold Find, and a multiplier of exactly 1 gives empty
            // text.
            goldFind = goldFind - 1d;
            String text = "";
            if (goldFind != 0d)
            {
                text = "+" + UnityGameEngine.Utilities.Utils.FormatBigNumber(goldFind*100, true) + "% Gold Find";
            }
            if (text != goldFindText.GetText())
            {
                IncrementUnbakeableComponents();
                goldFindText.SetText(text, goldFindFont, "center");
                DecrementUnbakeableComponents();
            }
        }
        
        public virtual void SetDPS(double dps, bool animate = false)
        {
            // CountingText handles any animation and raises OnAnimationChanged around it.
            dpsText.SetValue(dps, animate, DPSFont);
        }
        
        public virtual void SetPower(double power, bool animate = false)
        {
        }
        
        public virtual void SetCritDamage(double critDamage)
        {
        }
        
        public virtual void SetClickDamage(double clickDamage, bool animate = false)
        {
        }
        
        public virtual Drawable GetClickDamageText()
        {
            // Returns null here, so callers must handle null.
            return null;
        }
        
        public virtual Drawable GetDPSText()
        {
            return dpsText;
        }
    }
}
