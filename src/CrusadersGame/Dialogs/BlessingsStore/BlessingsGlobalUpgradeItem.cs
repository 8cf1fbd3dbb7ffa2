/*
 * Lays out a blessing upgrade as a centered vertical column: icon box, title, effect description,
 * and a buy button with its cost. It builds on BlessingsUpgradeItem but drops the base's progress
 * bar, progress text and background. Init adds the effect description text after the base setup.
 * Layout sizes each element, sums their heights to center the column in the given box, and then
 * centers the cost and the completed check on the buy button.
 */
namespace CrusadersGame.Dialogs.BlessingsStore
{
    using System;
    using CrusadersGame.Defs;
    using CrusadersGame.GameUtils;
    using UnityGameEngine.Display;
    using UnityGameEngine.Utilities;

    public class BlessingsGlobalUpgradeItem : BlessingsUpgradeItem {
        public static int LayoutHeight = 273;
        public BlessingsGlobalUpgradeItem() {
            progressBar.RemoveFromParent();
            progress.RemoveFromParent();
            background.RemoveFromParent();
        }

        public override void Init(ResetUpgradeDef resetUpgradeDef, Action<ResetUpgradeDef, DrawableButton> OnPurchaseCallback, ResetCurrencyDef currencyDef) {
            base.Init(resetUpgradeDef, OnPurchaseCallback, currencyDef);
            this.effects.SetText(resetUpgradeDef.EffectDescription, effects.GetFont(), "left", 1f);
        }
        public override void Layout(int width, int height) {
            this.lastWidth = width;
            this.lastHeight = height;

            iconBG.Width = 76;
            iconBG.Height = 76;

            this.icon.SetSize(66, 66);

            this.buyButton.SetWidth(171);
            this.buyButton.SetHeight(56);

            // Wraps the effects text to three quarters of the width and recenters it, so
            // TextHeight is current before totalHeight reads it.
            this.effects.TextAreaWidth = 3 * width / 4f;
            this.effects.RecenterText();

            // Stacks the elements with 5-pixel gaps. For example, 76 + 5 + 20 + 5 + 40 + 5 + 56 =
            // 207; with height 273 the column starts at (273 - 207) / 2 = 33.
            float totalHeight = iconBG.Height + 5 + this.title.TextHeight + 5 + this.effects.TextHeight + 5 + this.buyButton.Height;

            this.iconBG.X = (width - iconBG.Width) / 2;
            this.iconBG.Y = (height - totalHeight) / 2;

            this.icon.X = iconBG.X + 5;
            this.icon.Y = iconBG.Y + 5;

            this.title.X = (width - this.title.TextWidth) / 2;
            this.title.Y = iconBG.Y + iconBG.Height + 5;

            this.effects.X = (width - this.effects.TextAreaWidth) / 2;
            this.effects.Y = this.title.Y + this.title.TextHeight + 5;

            this.buyButton.X = (width - this.buyButton.Width) / 2;
            this.buyButton.Y = this.effects.Y + this.effects.TextHeight + 5;

            // Measures the cost at a 100-wide area, then shrinks the area to the text width plus
            // 1, so TextWidth gives the exact width for centering the icon and cost together.
            this.costText.TextAreaWidth = 100;
            this.costText.RecenterText();
            this.costText.TextAreaWidth = this.costText.TextWidth + 1;
            this.costText.RecenterText();

            this.currencyIcon.SetSize(28, 28);

            // Centers icon, 1-pixel gap and cost as one unit on the button: width 171, icon 28 and
            // text 30 give an offset of (171 - 59) / 2 = 56.
            this.currencyIcon.X = this.buyButton.X + (this.buyButton.Width - (this.currencyIcon.MaxWidth + 1 + this.costText.TextWidth)) / 2;
            this.currencyIcon.Y = this.buyButton.Y + (this.buyButton.Height - this.currencyIcon.MaxHeight) / 2;

            this.costText.X = this.currencyIcon.X + this.currencyIcon.MaxWidth + 1;
            this.costText.Y = this.currencyIcon.Y + (this.currencyIcon.Height - this.costText.TextHeight) / 2;

            // The completed check is centered on the buy button, in the same spot.
            this.completedCheck.X = this.buyButton.X + (this.buyButton.Width - this.completedCheck.Width) / 2;
            this.completedCheck.Y = this.buyButton.Y + (this.buyButton.Height - this.completedCheck.Height) / 2;
        }
    }
}
