/*
 * Shows the Divine Favor a soft reset will award. It displays the currency icon with a large
 * "+earned" amount, an optional "+bonus" beside it, and two grey lines giving the gold the award
 * is based on and the amount already held. The constructor fills every text with placeholder
 * values so the first Layout has sizes to work with. Init picks the icon and whether the bonus
 * text is attached, then UpdateGold refreshes the three gold-based texts. UpdateGold can also be
 * called alone to refresh the numbers, and each method ends by running Layout again.
 */
namespace CrusadersGame.Dialogs.SoftReset
{
    using CrusadersGame.Defs;
    using CrusadersGame.Dialogs.CampaignSelect;
    using CrusadersGame.GameScreen;
    using CrusadersGame.GameUtils;
    using UnityEngine;
    using UnityGameEngine.Display;
    using UnityGameEngine.Utilities;

    public class DivineFavorIncreaseDisplay : Drawable
    {
        private UnderTitledPanel panel = new UnderTitledPanel();
        private UniformScaledGraphic divineIcon = new UniformScaledGraphic(64, 64);
        private DropShadowText currentText = new DropShadowText();
        private DropShadowText bonusText = new DropShadowText();
        private Drawable basedOnText = new Drawable();
        private Drawable currentAmountText = new Drawable();
        private Drawable divineFavorGainBackground = new Drawable("DivineFavorGainBackground");
        private CrusadersGameController controller;

        private int boxWidth = 460;
        private int boxHeight = 145;

        private Color arrowTint = new Color(133f / 255f, 181f / 255f, 229f / 255f);
        private Color backgroundTint = UIConstants.GlowTints.DivineFavor;

        public DivineFavorIncreaseDisplay()
        {
            this.addChild(this.panel);
            this.addChild(this.divineFavorGainBackground);
            this.addChild(this.divineIcon);
            this.addChild(this.currentText);
            this.addChild(this.basedOnText);
            this.addChild(this.currentAmountText);

            // Set some placeholder sizes to start with.
            this.divineFavorGainBackground.ScaleX = this.divineFavorGainBackground.ScaleY = 1.3f;
            this.currentText.SetText("300M", "Tiamat36");
            this.bonusText.SetText("+ 0.00e00 Bonus", "Tiamat36");
            this.currentAmountText.SetText("300M", "Tiamat36");
            this.basedOnText.SetText($"Based on your {Utils.FormatBigNumber(10)} gold collected this Adventure.", "Verdana11");
            this.panel.Init("DIVINE FAVOR", "Verdana11", "Verdana14");
            this.currentAmountText.Tint = this.basedOnText.Tint = new Color(155f / 255f, 155f / 255f, 155f / 255f);

            if (GameSettings.IsConsole)
            {
                this.basedOnText.SetText(this.basedOnText.GetText(), "Tiamat16", this.basedOnText.GetAlignment());
                this.panel.Init("DIVINE FAVOR", "Tiamat16", "Verdana14");
            }

            this.Layout(this.boxWidth, this.boxHeight);
        }

        /// <summary>
        /// Exposes the fixed box size that every Layout call uses, so containers can reserve room
        /// for the box.
        /// </summary>
        public int BoxHeight
        {
            get
            {
                return this.boxHeight;
            }
        }

        public int BoxWidth
        {
            get
            {
                return this.boxWidth;
            }
        }

        public void Init(ResetCurrencyDef resetCurrency, double earned, double bonus, double gold)
        {
            this.divineIcon.SetGraphicByID(resetCurrency.GraphicID);
            // The bonus text is attached only for a positive bonus. Layout checks HasParent to
            // decide whether to leave room for it.
            if (bonus > 0)
            {
                this.addChild(this.bonusText);
            }
            else
            {
                this.removeChild(this.bonusText);
            }

            // UpdateGold's own Layout runs before the current-amount text below is set. The final
            // Layout in this method re-centres that text.
            this.UpdateGold(earned, bonus, gold);

            this.currentAmountText.SetText($"You currently have {Utils.FormatBigNumber(resetCurrency.CurrentAmount)} {resetCurrency.Name}.", "Verdana11");
            if (GameSettings.IsConsole)
            {
                this.currentAmountText.SetText(this.currentAmountText.GetText(), "Tiamat16");
            }

            this.divineFavorGainBackground.Tint = this.backgroundTint;

            this.Layout(this.boxWidth, this.boxHeight);
        }

        public void UpdateGold(double earned, double bonus, double gold)
        {
            this.currentText.SetText("+" + Utils.FormatBigNumber(earned), "Tiamat36");
            // The bonus text is updated even while detached, so it is ready if a later Init
            // attaches it.
            this.bonusText.SetText("+" + Utils.FormatBigNumber(bonus) + " Bonus", "Tiamat22");
            this.basedOnText.SetText($"Based on your {Utils.FormatBigNumber(gold)} gold collected this Adventure.", "Verdana11");
            if (GameSettings.IsConsole)
            {
                this.basedOnText.SetText(this.basedOnText.GetText(), "Tiamat16");
            }

            this.Layout(this.boxWidth, this.boxHeight);
        }

        public void Layout(int width, int height)
        {
            this.panel.Layout(width, height);
            if (GameSettings.IsConsole)
            {
                // Console lays the panel out again 8 units taller, replacing the layout just
                // above.
                this.panel.Layout(width, height + 8);
            }

            var bonusScalePaddng = 10;
            if (this.bonusText.HasParent)
            {
                // Centres the row of icon, current text and optional bonus text, with 10 of
                // padding per gap. With width 460, icon 64, current text 100 and no bonus, the
                // icon goes at (460 - 64 - 100 - 10) / 2 = 143.
                this.divineIcon.X = (width - this.divineIcon.MaxWidth - this.currentText.TextWidth - this.bonusText.TextWidth - (2 * bonusScalePaddng)) / 2;
            }
            else
            {
                this.divineIcon.X = (width - this.divineIcon.MaxWidth - this.currentText.TextWidth - bonusScalePaddng) / 2;
            }

            // Centres the icon plus the based-on line vertically in the height left below the
            // panel's title, then shifts it 5 units down.
            this.divineIcon.Y = ((height - this.panel.MinHeight - (this.divineIcon.MaxHeight + this.basedOnText.TextHeight)) / 2) + 5;
            this.currentText.X = this.divineIcon.X + this.divineIcon.MaxWidth + 15;
            this.currentText.Y = this.divineIcon.Y + ((this.divineIcon.MaxHeight - this.currentText.TextHeight) / 2);
            this.bonusText.X = this.currentText.X + this.currentText.TextWidth + bonusScalePaddng;
            // The bonus text uses a smaller font and is centred vertically on the current amount
            // text.
            this.bonusText.Y = this.currentText.Y + ((this.currentText.TextHeight - this.bonusText.TextHeight) / 2);
            this.basedOnText.X = (width - this.basedOnText.TextWidth) / 2;
            this.basedOnText.Y = this.divineIcon.Y + this.divineIcon.MaxHeight;
            this.basedOnText.TextAreaWidth = width - (2 * bonusScalePaddng);
            this.currentAmountText.X = (width - this.currentAmountText.TextWidth) / 2;
            // The current-amount line sits directly below the based-on line, and both are centred
            // across the width.
            this.currentAmountText.Y = this.basedOnText.Y + this.basedOnText.TextHeight;

            this.divineFavorGainBackground.X = (width - this.divineFavorGainBackground.Width) / 2;
            // The glow graphic is centred on the box horizontally and on the icon vertically.
            this.divineFavorGainBackground.Y = this.divineIcon.Y + ((this.divineIcon.Height - this.divineFavorGainBackground.Height) / 2);
        }
    }
}
