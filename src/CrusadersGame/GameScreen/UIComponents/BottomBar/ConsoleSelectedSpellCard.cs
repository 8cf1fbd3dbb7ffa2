/*
 * Selected card for spell (click) damage: a fixed icon and title, a line showing the current click
 * level, and a purchase button that buys click levels through the campaign data. The
 * level-to-upgrade choice counts as a single level here.
 */
namespace CrusadersGame.GameScreen.UIComponents.BottomBar
{
    using CrusadersGame;
    using UnityEngine;
    using UnityGameEngine.Display;
    using UnityGameEngine.GamePad;
    using UnityGameEngine.Utilities;

    public class ConsoleSelectedSpellCard : ConsoleSelectedCard
    {
        private bool eventsInited;
        private Drawable levelText = new Drawable();
        private string levelFont = "Tiamat26";

        public ConsoleSelectedSpellCard(CrusadersGameController controller) : base(controller)
        {
            this.addChild(this.levelText);
        }

        /// <summary>
        /// Sets the level text, then base.Init subscribes to events and computes the button. The
        /// level text is written only here.
        /// </summary>
        public override void Init()
        {
            if (!this.eventsInited)
            {
                this.eventsInited = true;
            }
            this.SetHighlights(true);
            this.portrait.SetGraphicByName("Icon_ClickDamage", 1);
            this.title.SetText("Spell Damage", "Tiamat26", "center", 1f);
            this.levelText.SetText("Level " + this.controller.ActiveCampaignData.UserData.ClickLevel, "Verdana12", "left", 1f);
            base.Init();
        }

        /// <summary>
        /// Buys the levelUpAmount stored by the last SetButtonStatesAndLevelUpText call.
        /// </summary>
        public override void LevelUp()
        {
            this.controller.ActiveCampaignData.BuyClickLevels(this.levelUpAmount);
        }

        /// <summary>
        /// The level text takes the title's area and is centred vertically on the background. The
        /// purchase button is centred under it with its bottom level with the portrait's bottom.
        /// </summary>
        public override void Layout()
        {
            base.Layout();
            this.levelFont = GameSettings.ScreenHeight < 0x438 ? "Tiamat18" : "Tiamat26";
            this.levelText.TextAreaWidth = this.title.TextAreaWidth;
            this.levelText.TextAreaHeight = this.title.TextAreaHeight;
            this.levelText.SetText(this.levelText.GetText(), this.levelFont, "center", 1f);
            this.levelText.X = this.title.X;
            this.purchaseButtonData.Font = this.levelUpFont;
            this.purchaseButtonData.EmbedHeight = new float?(this.title.TextHeight);
            this.consolePurchaseButton.Init(this.purchaseButtonData);
            this.consolePurchaseButton.X = this.levelText.X + ((this.levelText.TextAreaWidth - this.consolePurchaseButton.Width) / 2f);
            this.consolePurchaseButton.Y = (this.portrait.Y + this.portrait.Height) - this.consolePurchaseButton.Height;
            this.levelText.Y = this.background.Y + ((this.background.Height - this.levelText.Height) / 2f);
        }

        protected override void SetButtonStatesAndLevelUpText(double gold)
        {
            // LEVEL_TO_UPGRADE buys one level; any other amount, such as 10, buys that many.
            if (this.selectedLevelUpAmount == BottomBar.LEVEL_TO_UPGRADE)
            {
                this.levelUpAmount = 1;
            }
            else
            {
                this.levelUpAmount = this.selectedLevelUpAmount;
            }
            double cost = this.controller.ActiveCampaignData.FutureClickLevelCost(this.levelUpAmount);
            string buttonText = "$Level +" + this.levelUpAmount + " for [DPSBar_Coin] {" + Utils.FormatBigNumber(cost, false) + "}";
            bool canAfford = gold >= cost;
            this.consolePurchaseButton.Enabled = canAfford;
            this.purchaseButtonData = new ConsoleButtonData(GamepadButton.X, buttonText, this.levelUpFont, new int?((int) this.title.TextHeight), new Color?(canAfford ? Color.yellow : Color.red));
            this.Layout();
        }
    }
}
