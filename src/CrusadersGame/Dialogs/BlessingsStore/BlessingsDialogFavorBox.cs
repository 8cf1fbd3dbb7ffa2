/*
 * Shows a strip for one reset currency: an icon with the current amount and the currency name. For
 * a permanent currency it adds the spent amount, a warnings checkbox and a reset button; for any
 * other it shows a highlighted conversion text. The owner wires the two Action fields, calls Init
 * with the currency, and then calls UpdateCurrentCurrency and Layout. Layout repeats the last
 * conversion text so it wraps to the new width. The reset button and checkbox are also exposed for
 * gamepad navigation.
 */
using System;
using System.Linq;
using CrusadersGame.Defs;
using CrusadersGame.Dialogs.Settings;
using CrusadersGame.GameScreen.UIComponents;
using CrusadersGame.GameUtils;
using CrusadersGame.User;
using UnityEngine;
using UnityGameEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;
using Random = System.Random;

namespace CrusadersGame.Dialogs.BlessingsStore
{
    public class BlessingsDialogFavorBox : Drawable
    {
        /// <summary>
        /// Fired through Utils.Fire when the reset button is clicked.
        /// </summary>
        public Action ResetButtonClicked;
        /// <summary>
        /// Receives the negation of the checkbox's Selected value as read inside its click handler.
        /// </summary>
        public Action<bool> ShowWarningsToggled;
        public ResetCurrencyDef CurrentCurrency;

        private Drawable background = new Drawable("FancyInnerContainerBox");
        private Drawable backgroundHue = new Drawable("BlessingsDialogFavorBG");
        private UniformScaledGraphic currentFavorIcon = new UniformScaledGraphic(60, 60);
        private Drawable currentFavorAmount = new Drawable();
        private Drawable currentFavorName = new Drawable();
        private Drawable currentFavorSpent = new Drawable();

        private Drawable spentText = new Drawable();
        private TitledCheckbox warningsToggle = new TitledCheckbox();
        private DrawableButton resetButton = new DrawableButton("Button_SimpleBlue", string.Empty);
        private Drawable convertText = new Drawable();
        /// <summary>
        /// A single tooltip data object, rebuilt from the description each time the tooltip is
        /// shown.
        /// </summary>
        private ToolTipData data = new ToolTipData(null);

        public BlessingsDialogFavorBox()
        {
            background.NineRect = Drawable.DefaultNineRect;

            resetButton.MatchTextSize = false;
            resetButton.UseDropShadow = true;
            resetButton.ShadowOffsetX = 2;
            resetButton.ShadowOffsetY = 2;
            resetButton.DropShadowTint = Utils.CreateColor(19, 61, 112);
            resetButton.OnClick = () => Utils.Fire(ResetButtonClicked);

            resetButton.background.Events.MouseEnter += ShowResetTooltip;
            resetButton.background.Events.MouseExit += HideResetTooltip;
            resetButton.SetButtonText("Reset Blessings", UIConstants.TiamatFont.Tiamat16, "left");

            warningsToggle.Init("Warnings Enabled: ", UIConstants.TiamatFont.Tiamat18);
            // The checkbox starts as the inverse of DontShowUpgradeWarning.
            warningsToggle.Selected = !GameSettings.DontShowUpgradeWarning;
            warningsToggle.OnClick += () => Utils.Fire(ShowWarningsToggled, !warningsToggle.Selected);

            spentText.SetText("Spent", UIConstants.TiamatFont.Tiamat14, "left");
            spentText.Tint = Utils.CreateColor(125, 196, 249);
            currentFavorName.Tint = spentText.Tint;

            // The constructor attaches the permanent-currency controls but not warningsToggle or
            // convertText. Init later decides which of them stay.
            addChild(background);
            addChild(backgroundHue);
            addChild(currentFavorIcon);
            addChild(currentFavorAmount);
            addChild(resetButton);
            addChild(currentFavorName);
            addChild(currentFavorSpent);
            addChild(spentText);
        }

        public void SetWarningsEnabled(bool toggle)
        {
            warningsToggle.Selected = toggle;
        }

        private void ShowResetTooltip(Drawable e)
        {
            data.BuildFromDescription("Reset all upgrades and get divine favor back for a price.");
			// Anchors the tooltip above the horizontal center of the reset button, in screen
			// coordinates.
			GameDialogs.Instance.ShowColoredToolTip(this.data, (int)this.resetButton.ScreenX + (int)this.resetButton.Width / 2, (int)this.resetButton.ScreenY, position: ColoredGameToolTip.Position.Above);
        }

        private void HideResetTooltip(Drawable e)
        {
            GameDialogs.Instance.HideColoredToolTip();
        }

        /// <summary>
        /// Must run before UpdateCurrentCurrency and Layout, which both read CurrentCurrency.
        /// </summary>
        public void Init(ResetCurrencyDef currencyDef)
        {
            CurrentCurrency = currencyDef;
            currentFavorName.SetText(currencyDef.Name, UIConstants.TiamatFont.Tiamat18, "left", 1f);

            // Permanent currencies get the reset controls and lose the conversion text;
            // non-permanent ones get the reverse.
            if (CurrentCurrency.IsPermanent) {
                addChild(resetButton);
                addChild(spentText);
                addChild(currentFavorSpent);
                addChild(warningsToggle);
                convertText.RemoveFromParent();
                // The reset button is disabled when the active campaign's rules set NoAbandon.
                resetButton.Enabled = !CrusadersGame.User.UserData.Instance.ActiveCampaignData.CurrentRules.NoAbandon && CurrentCurrency.IsPermanent;
            } else {
                addChild(convertText);
                resetButton.RemoveFromParent();
                spentText.RemoveFromParent();
                currentFavorSpent.RemoveFromParent();
                warningsToggle.RemoveFromParent();
            }
            currentFavorIcon.SetGraphicByID(CurrentCurrency.OutlinedGraphicID);
        }

        /// <summary>
        /// The last conversion text and color, kept so Layout can redraw them after changing the
        /// text width.
        /// </summary>
        private string lastSetText;
        private Color lastSetHighlightColor;
        public void SetConvertString(string textWithHighlighting, Color highlightColor)
        {
            // A null or empty string is ignored and the previous text stays, so Layout before any
            // set does nothing here.
            if (textWithHighlighting == null || textWithHighlighting.Equals(string.Empty)) {
                return;
            }
            lastSetText = textWithHighlighting;
            lastSetHighlightColor = highlightColor;
            convertText.SetTextWithHighlightFormating(textWithHighlighting, highlightColor, "Verdana12", "left", 1f);
            // On console the text is rendered a second time in Tiamat14, taking the string back
            // from the first render.
            if (GameSettings.IsConsole) {
                this.convertText.SetTextWithHighlightFormating(this.convertText.GetText(), highlightColor, "Tiamat14", "left", 1f);
            }
        }

        private void SetConvertString()
        {
            SetConvertString(lastSetText, lastSetHighlightColor);
        }

        public void UpdateCurrentCurrency()
        {
            string amount = "x" + Utils.FormatBigNumber(CurrentCurrency.CurrentAmount);
            string spent = "x" + Utils.FormatBigNumber(CurrentCurrency.AmountSpent);

            currentFavorAmount.SetText(amount, UIConstants.TiamatFont.Tiamat26, "left", 1f);
            currentFavorSpent.SetText(spent, UIConstants.TiamatFont.Tiamat22, "left", 1f);
        }

        public void Layout(int width, int height)
        {
            background.Width = width;
            background.Height = height;

            backgroundHue.X = 0;
            backgroundHue.Y = 0;

            currentFavorIcon.SetSize(60, 60);
            currentFavorIcon.X = 6;
            // Centers the icon vertically; with height 80 and MaxHeight 60, Y = 10.
            currentFavorIcon.Y = (height - currentFavorIcon.MaxHeight) / 2;

            currentFavorAmount.X = currentFavorIcon.X + currentFavorIcon.MaxWidth + 3f;
            // Amount and name are stacked with a 3-pixel gap, and the pair is centered on the
            // icon's height.
            currentFavorAmount.Y = currentFavorIcon.Y +
                                    (currentFavorIcon.MaxHeight - (currentFavorAmount.TextHeight + 3 + currentFavorName.TextHeight)) / 2;

            currentFavorName.X = currentFavorAmount.X;
            currentFavorName.Y = currentFavorAmount.Y + currentFavorAmount.TextHeight + 3;

            // Runs for every currency type, so the permanent-only controls are positioned even
            // when they are detached.
            PermanentDefLayout();

            // The conversion text starts at the right edge of the amount or name, whichever is
            // wider, and never left of 200. Its width runs from there to 5 pixels short of the box
            // edge.
            int textRight = (int)Mathf.Max(currentFavorAmount.X + currentFavorAmount.TextWidth,
                currentFavorName.X + currentFavorName.TextWidth, 200f);
            convertText.TextAreaWidth = width - textRight - 5;
            // Redraws after the width is set, so TextHeight matches the new wrapping before Y is
            // computed from it.
            SetConvertString();
            convertText.X = textRight;
            convertText.Y = (height - convertText.TextHeight) / 2;
        }

        private void PermanentDefLayout()
        {
            currentFavorSpent.TextAreaWidth = 200;
            currentFavorSpent.RecenterText();

            // Starts 5 pixels right of the wider of amount and name. When the spent number is
            // wider than the label, it shifts right by half the difference, so both share a
            // center: number width 60 and label width 40 gives +10.
            spentText.X = Math.Max(currentFavorAmount.X + currentFavorAmount.TextWidth,
                currentFavorName.X + currentFavorName.TextWidth) + 5 +
                           Math.Max(0, (currentFavorSpent.TextWidth - spentText.TextWidth) / 2);
            // Centers the 200-wide spent-number area on the label: with a label width of 40, X =
            // spentText.X + (40 - 200) / 2 = spentText.X - 80.
            currentFavorSpent.X = (float)(spentText.X +
                                           (spentText.TextWidth - currentFavorSpent.TextAreaWidth) / 2.0);
            currentFavorSpent.Y = currentFavorIcon.Y +
                                   (currentFavorIcon.MaxHeight -
                                    (currentFavorSpent.TextHeight + 3 + spentText.TextHeight)) / 2;

            spentText.Y = currentFavorSpent.Y + currentFavorSpent.TextHeight + 3;

            // A 140 by 50 button, placed 15 pixels in from the right edge and centered vertically.
            resetButton.SetWidth(140);
            resetButton.SetHeight(50);
            resetButton.X = background.Width - 15 - resetButton.Width;
            resetButton.Y = (background.Height - resetButton.Height) / 2;

            // The checkbox sits 14 pixels left of the reset button, centered on its height.
            warningsToggle.X = resetButton.X - 14 - warningsToggle.TotalWidth;
            warningsToggle.Y = resetButton.Y + (resetButton.Height - warningsToggle.TotalHeight) / 2;
        }
        
        /// <summary>
        /// Returns the checkbox's child elements followed by the reset button, whatever the
        /// currency type.
        /// </summary>
        public IGamepadElement[] GetAllGamepadElements()
        {
            return GamepadManager.Instance.GetAllChildrenElements(warningsToggle).Concat(new IGamepadElement[] { resetButton }).ToArray();
        }
        
        public IGamepadElement GetDefaultGamepadElement()
        {
            return resetButton;
        }
    }
}
