/*
 * Draws one purchasable upgrade row in a blessing tier, with the name and current bonus, a
 * description, a level progress bar, and a right-hand column holding the cost and a buy button.
 * Init stores the definitions and purchase callback and fills the display. Layout splits the row
 * into a left area and a buy column one fifth of the width wide. UpdateDisplay recomputes the
 * texts and bar from the upgrade's Progress and enables the button only when the upgrade is
 * affordable and not complete. An A press while the row has focus hands the currency and upgrade
 * to onPurchase.
 */
namespace CrusadersGame.Dialogs {
    using CrusadersGame.Defs;
    using CrusadersGame.GameScreen;
    using CrusadersGame.GameScreen.UIComponents;
    using CrusadersGame.User;
    using System;
    using System.Runtime.CompilerServices;
    using UnityEngine;
    using UnityGameEngine.Display;
    using UnityGameEngine.GamePad;
    using UnityGameEngine.Utilities;

    public class ConsoleBlessingTierUpgrade : Drawable, IGamepadElement {
        private ResetCurrencyDef currencyDef;
        private ResetTierDef tierDef;
        private ResetUpgradeDef upgradeDef;
        private Action<ResetCurrencyDef, ResetUpgradeDef> onPurchase;
        public static readonly int BaseWidth = 0x510;
        /// <summary>
        /// Unscaled row size; ConsoleBlessingTier scales it by its own width ratio.
        /// </summary>
        public static readonly int BaseHeight = 120;
        private Drawable background = new Drawable("FancyInnerContainerBox");
        private Drawable title = new Drawable();
        private Drawable bonusText = new Drawable();
        private Drawable description = new Drawable();
        private ProgressBar progressBar = new ProgressBar("BlessingsDialog_ProgressBar", "QuestBar_QuestProgressBar");
        private Drawable buySeperator = new Drawable("LineFadeVertical");
        private Drawable costText = new Drawable();
        /// <summary>
        /// A child only while the row is selected, together with the background.
        /// </summary>
        private ConsoleButton buyButton = new ConsoleButton();
        private string textFont = "Tiamat22";
        private string descriptionFont = "Tiamat18";
        private string barFont = "Tiamat20";
        private string buyFont = "Tiamat36";
        private int basePadding = 10;

        public ConsoleBlessingTierUpgrade() {
            this.background.NineRect = Drawable.DefaultNineRect;
            base.addChild(this.title);
            base.addChild(this.bonusText);
            base.addChild(this.description);
            base.addChild(this.progressBar);
            base.addChild(this.buySeperator);
            base.addChild(this.costText);
            this.bonusText.SetTint(Color.yellow);
            this.description.SetTint(Color.yellow);
            this.buySeperator.NineRect = Drawable.DefaultNineRect;
        }

        public void Init(ResetCurrencyDef currencyDef, ResetTierDef tierDef, ResetUpgradeDef upgradeDef, Action<ResetCurrencyDef, ResetUpgradeDef> onPurchase) {
            this.currencyDef = currencyDef;
            this.tierDef = tierDef;
            this.upgradeDef = upgradeDef;
            this.onPurchase = onPurchase;
            this.progressBar.Init(0.2f, 0.6f, 0.5f);
            this.UpdateDisplay();
        }

        /// <summary>
        /// Example: width 1296 and height 120 give scale 1, padding 10 and a 259-pixel buy column.
        /// The bar is then 1296 - 259 - 20 = 1017 wide and 40 high, placed at Y 120 - 10 - 40 = 70.
        /// </summary>
        public void Layout(int width, int height) {
            float scale = ((float) width) / ((float) BaseWidth);
            int padding = (int) (this.basePadding * scale);
            if (GameSettings.ScreenHeight < 0x438) {
                this.textFont = "Tiamat18";
                this.descriptionFont = "Tiamat14";
                this.barFont = "Tiamat16";
                this.buyFont = "Tiamat26";
            } else {
                this.textFont = "Tiamat22";
                this.descriptionFont = "Tiamat18";
                this.barFont = "Tiamat20";
                this.buyFont = "Tiamat36";
            }
            // Sets the texts in the chosen fonts so the widths and heights below are measured from
            // them.
            this.SetTexts();
            int buyColumnWidth = (int) (width * 0.2f);
            this.background.Width = width;
            this.background.Height = height;
            this.title.X = padding;
            this.title.Y = padding;
            this.bonusText.X = (this.title.X + this.title.TextWidth) + (2 * padding);
            this.bonusText.Y = this.title.Y;
            this.description.X = padding;
            this.description.Y = this.title.Y + this.title.TextHeight;
            this.progressBar.Layout((width - buyColumnWidth) - (2 * padding), height / 3);
            // The fill area is inset 3 pixels on the left, right and top and 5 at the bottom.
            this.progressBar.SetProgressBarMaxSize(new Rect(3f, 3f, this.progressBar.Width - 6f, this.progressBar.Height - 8f));
            this.progressBar.X = padding;
            this.progressBar.Y = (height - padding) - this.progressBar.Height;
            // Gives the cost text the column's width and re-sets it so the centre alignment
            // applies across that width.
            this.costText.TextAreaWidth = buyColumnWidth;
            this.costText.ReSetText();
            this.costText.X = width - buyColumnWidth;
            this.costText.Y = this.title.Y;
            this.buyButton.X = (width - buyColumnWidth) + ((buyColumnWidth - this.buyButton.Width) / 2f);
            // Centres the button vertically in the space between the cost text and the bottom of
            // the row.
            this.buyButton.Y = (this.costText.Y + this.costText.TextHeight) + (((height - (this.costText.Y + this.costText.TextHeight)) - this.buyButton.Height) / 2f);
            this.buySeperator.Height = height;
            this.buySeperator.X = width - buyColumnWidth;
        }

        /// <summary>
        /// Only the first effect feeds the bonus label, which stays empty when there are no
        /// effects. The value is PerLevel times Progress, so PerLevel 2 at Progress 3 shows 6. The
        /// "$s" token in the suffix becomes empty when the bonus is exactly 1 and "s" otherwise.
        /// </summary>
        private void SetTexts() {
            this.title.SetText(this.upgradeDef.Name, this.textFont, "left", 1f);
            string bonusLabel = string.Empty;
            if (this.upgradeDef.Effects.Count > 0) {
                double bonus = this.upgradeDef.Effects[0].PerLevel * this.upgradeDef.Progress;
                string valueSuffix = this.upgradeDef.Effects[0].ValueSuffix;
                if (valueSuffix.Contains("$s")) {
                    valueSuffix = valueSuffix.Replace("$s", (bonus == 1.0) ? string.Empty : "s");
                }
                bonusLabel = this.upgradeDef.Effects[0].ValuePrefix + " " + bonus + valueSuffix;
            }
            this.bonusText.SetText(bonusLabel, this.textFont, "left", 1f);
            double cost = this.upgradeDef.Cost.GetCurrentCost(this.upgradeDef.Progress);
            string costLabel = "Cost x" + Utils.FormatBigNumber(cost, false);
            // Once Progress reaches Levels, the cost is replaced by "Complete".
            if (this.upgradeDef.Progress >= this.upgradeDef.Levels) {
                costLabel = "Complete";
            }
            this.costText.SetText(costLabel, this.textFont, "center", 1f);
            this.description.SetText(this.upgradeDef.EffectDescription, this.descriptionFont, "left", 1f);
            this.progressBar.SetFont(this.barFont);
            // The button is re-initialised on every text refresh so it picks up the current buy
            // font.
            this.buyButton.Init(new ConsoleButtonData(GamepadButton.A, "$Buy", this.buyFont, new int?(-1), null));
        }

        public void Update(float timeElapsed) {
            this.progressBar.Update(timeElapsed);
        }

        public void UpdateDisplay() {
            this.SetTexts();
            this.progressBar.UpdateBar(this.upgradeDef.Progress, this.upgradeDef.Levels, true);
            double currentCost = this.upgradeDef.Cost.GetCurrentCost(this.upgradeDef.Progress);
            // Disabled when the currency's amount is below the cost at the current Progress, or
            // when Progress has reached Levels.
            if ((this.currencyDef.CurrentAmount < currentCost) || (this.upgradeDef.Progress >= this.upgradeDef.Levels)) {
                this.buyButton.Enabled = false;
            } else {
                this.buyButton.Enabled = true;
            }
        }

        public bool OnGamepadAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector) {
            return false;
        }

        /// <summary>
        /// Calls onPurchase on A down and returns true to mark the press handled; any other input
        /// returns false.
        /// </summary>
        public bool OnGamepadButton(GamepadButton button, GamepadButtonMode mode) {
            if ((button == GamepadButton.A) && (mode == GamepadButtonMode.Down)) {
                if (this.onPurchase != null) {
                    this.onPurchase(this.currencyDef, this.upgradeDef);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// The background and buy button appear only on the focused row. Returns true either way.
        /// </summary>
        public bool OnGamepadSelectionChanged(bool wasSelected) {
            if (wasSelected) {
                base.addChild(this.background);
                base.addChild(this.buyButton);
            } else {
                base.removeChild(this.background);
                base.removeChild(this.buyButton);
            }
            return true;
        }

        public ResetUpgradeDef UpgradeDef {
            get {
                return this.upgradeDef;
            }
        }

        public ResetTierDef TierDef {
            get {
                return this.tierDef;
            }
        }
    }
}
