/*
 * Selected card for one hero: portrait, name, a level bar filled by progress to the next upgrade,
 * the next upgrade's icon, a Details button and the purchase button. Init(hero) loads the hero's
 * pending upgrades first, because SetLevelBar, SetButtonStatesAndLevelUpText and LevelUp all read
 * that list. SetButtonStatesAndLevelUpText picks one of three states (recruit, choose a
 * specialization, or level up), computes levelUpAmount and rebuilds purchaseButtonData. LevelUp
 * acts on the same state using the stored amount. HeroLeveled and HeroUpgradeAdded events for this
 * hero refresh the list, the bar and the button.
 */
namespace CrusadersGame.GameScreen.UIComponents.BottomBar
{
    using CrusadersGame;
    using CrusadersGame.Defs;
    using System;
    using System.Collections.Generic;
    using UnityEngine;
    using UnityGameEngine.Display;
    using UnityGameEngine.GamePad;
    using UnityGameEngine.Utilities;

    public class ConsoleSelectedHeroCard : ConsoleSelectedCard
    {
        private bool eventsInited;
        private ConsoleProgressBar levelBar = new ConsoleProgressBar("MainScreen_AreaBG", "MainScreen_ProgressBar_Yellow", "MainScreen_AreaBorder");
        private Hero hero;
        private UnityGameEngine.GamePad.ConsoleButton selectButton = new UnityGameEngine.GamePad.ConsoleButton();
        private UniformScaledGraphic nextUpgradeIcon = new UniformScaledGraphic();
        protected ColoredGameToolTip toolTip = new ColoredGameToolTip();
        private List<UpgradeDef> upgrades;

        public ConsoleSelectedHeroCard(CrusadersGameController controller) : base(controller)
        {
            this.selectButton.Init(new ConsoleButtonData(GamepadButton.Y, "$Details", "Tiamat18", new int?(-1), null));
            this.addChild(this.selectButton);
            this.addChild(this.levelBar);
            this.addChild(this.nextUpgradeIcon);
        }

        /// <summary>
        /// Hero events are subscribed only once. base.Init runs last because it calls
        /// SetButtonStatesAndLevelUpText, which needs hero and upgrades set. The card is tinted
        /// green while the hero is not benched.
        /// </summary>
        public void Init(Hero hero)
        {
            this.hero = hero;
            this.SetNextUpgrades();
            if (!this.eventsInited)
            {
                this.controller.ActiveCampaignData.EventDispatcher.HeroLeveled += new ActiveCampaignEventDispatcher.EventHandler<Hero>(this.HeroLeveledEvent);
                this.controller.ActiveCampaignData.EventDispatcher.HeroUpgradeAdded += new ActiveCampaignEventDispatcher.EventHandler<Hero, UpgradeDef>(this.HeroUpgradeAddedEvent);
                this.eventsInited = true;
            }
            this.SetHighlights(!this.hero.Benched);
            this.portrait.SetGraphicByID(hero.HeroPortraitGraphic, 1);
            this.title.SetText(hero.Def.Name, "Tiamat26", "center", 1f);
            this.SetLevelBar(true);
            base.Init();
        }

        /// <summary>
        /// At level 0 the hero is recruited by levelling once. If the first pending upgrade's
        /// required level is reached, upgrades are added from that level through the current one;
        /// for example, required level 25 at level 30 gives start 25 and count 6. Otherwise the
        /// hero levels by levelUpAmount from the last button refresh, and the tooltip upgrades
        /// between the old and new levels are collected.
        /// </summary>
        public override void LevelUp()
        {
            List<UpgradeDef> newUpgrades = new List<UpgradeDef>();
            if (this.hero.Level == 0)
            {
                this.hero.BulkLevelUp(1, true, true);
            }
            else if ((this.upgrades.Count > 0) && (this.upgrades[0].RequiredLevel <= this.hero.Level))
            {
                this.hero.AddUpgradesInLevelRange(this.upgrades[0].RequiredLevel, (this.hero.Level - this.upgrades[0].RequiredLevel) + 1);
            }
            else
            {
                int levelBefore = this.hero.Level;
                this.hero.BulkLevelUp(this.levelUpAmount, true, true);
                int levelAfter = this.hero.Level;
                newUpgrades = this.hero.GetTooltipUpgradesInRange(levelBefore, levelAfter - levelBefore);
            }
            // Only the last branch fills newUpgrades. Each upgrade gets a notification placed at
            // the level bar's centre in screen coordinates.
            foreach (UpgradeDef def in newUpgrades)
            {
                Vector2 globalOffset = new Vector2(0f, this.toolTip.Height + this.levelBar.Y);
                Vector2 position = new Vector2(this.levelBar.ScreenX + (this.levelBar.Width / 2f), this.levelBar.ScreenY + (this.levelBar.Height / 2f));
                this.controller.GameScreen.UIController.ShowUpgradeNotification(def, (int) this.levelBar.Width, globalOffset, position);
            }
        }

        public override void Layout()
        {
            // Must run first, because every position below depends on the title, portrait and
            // background that the base places.
            base.Layout();
            UnityGameEngine.GamePad.ConsoleButton selectButton = this.selectButton;
            float scale = this.selectButton.ScaleY = this.SetScale;
            selectButton.ScaleX = scale;
            // The Details button is right-aligned to the title area and centred vertically on the
            // title text.
            this.selectButton.X = (this.title.X + this.title.TextAreaWidth) - this.selectButton.Width;
            this.selectButton.Y = this.title.Y + ((this.title.TextHeight - this.selectButton.Height) / 2f);
            int iconSize = 0x24;
            this.nextUpgradeIcon.SetSize((int) (iconSize * this.SetScale), (int) (iconSize * this.SetScale), 4f, false);
            this.nextUpgradeIcon.X = (this.title.X + this.title.TextAreaWidth) - this.nextUpgradeIcon.Width;
            // The bar is laid out in base units (the second column less the icon and inner
            // padding, 36 tall) and then scaled by SetScale, like the icon.
            this.levelBar.Layout(((this.secondColumnBaseWidth - iconSize) - this.BaseInnerPadding), iconSize);
            ConsoleProgressBar levelBar = this.levelBar;
            scale = this.levelBar.ScaleY = this.SetScale;
            levelBar.ScaleX = scale;
            this.levelBar.X = this.title.X;
            // Font and embed height are reapplied on every layout because
            // SetButtonStatesAndLevelUpText replaces purchaseButtonData. Init then rebuilds the
            // button, which is centred under the title with its bottom level with the portrait's
            // bottom.
            this.purchaseButtonData.Font = this.levelUpFont;
            this.purchaseButtonData.EmbedHeight = new float?(this.title.TextHeight);
            this.consolePurchaseButton.Init(this.purchaseButtonData);
            this.consolePurchaseButton.X = this.title.X + ((this.title.TextAreaWidth - this.consolePurchaseButton.Width) / 2f);
            this.consolePurchaseButton.Y = (this.portrait.Y + this.portrait.Height) - this.consolePurchaseButton.Height;
            // The bar is centred vertically on the background, and the upgrade icon shares its top
            // edge.
            this.levelBar.Y = this.background.Y + ((this.background.Height - this.levelBar.Height) / 2f);
            this.nextUpgradeIcon.Y = this.levelBar.Y;
        }

        /// <summary>
        /// With no pending upgrades the bar is full. Otherwise it shows First/Second from
        /// GetProgressToNextUpgrade; for example, 3 of 10 gives 0.3. Passing instant as true skips
        /// the animation.
        /// </summary>
        private void SetLevelBar(bool instant)
        {
            this.levelBar.OverrideText("Lvl " + this.hero.Level, "Tiamat18");
            if (this.upgrades.Count == 0)
            {
                this.levelBar.UpdateBar(1.0, false);
            }
            else
            {
                Pair<int, int> progressToNextUpgrade = this.hero.GetProgressToNextUpgrade();
                float progress = ((float)progressToNextUpgrade.First) / ((float)progressToNextUpgrade.Second);
                this.levelBar.UpdateBar(progress, !instant);
            }
        }

        protected override void SetButtonStatesAndLevelUpText(double gold)
        {
            // Nothing happens until Init(hero) has set a hero.
            if (this.hero != null)
            {
                double cost = 0.0;
                string buttonText = string.Empty;
                if (this.hero.Level == 0)
                {
                    cost = this.hero.LevelCost;
                    buttonText = "$Recruit for [DPSBar_Coin] {" + Utils.FormatBigNumber(cost, false) + "}";
                }
                else if ((this.upgrades.Count > 0) && (this.upgrades[0].RequiredLevel <= this.hero.Level))
                {
                    buttonText = "$Choose Specilization";
                }
                else
                {
                    bool levelToUpgrade = false;
                    bool allUpgradesUnlocked = false;
                    // The LEVEL_TO_UPGRADE sentinel means levelling exactly to the next upgrade's
                    // required level; for example, level 37 with required level 50 gives 13. Any
                    // other amount is used as given.
                    if (this.selectedLevelUpAmount == BottomBar.LEVEL_TO_UPGRADE)
                    {
                        levelToUpgrade = true;
                        if (this.upgrades.Count == 0)
                        {
                            allUpgradesUnlocked = true;
                            this.levelUpAmount = 0;
                        }
                        else
                        {
                            this.levelUpAmount = (this.hero.Level == 0) ? 1 : (this.upgrades[0].RequiredLevel - this.hero.Level);
                        }
                    }
                    else
                    {
                        this.levelUpAmount = this.selectedLevelUpAmount;
                    }
                    if (allUpgradesUnlocked)
                    {
                        // A cost of double.MaxValue makes gold >= cost false for any smaller
                        // amount, so the button is disabled.
                        cost = double.MaxValue;
                        buttonText = "$All upgrades unlocked";
                    }
                    else
                    {
                        cost = this.hero.FutureLevelCost(this.levelUpAmount);
                        buttonText = "$Level " + (levelToUpgrade ? ("to Upg (+" + this.levelUpAmount + ") ") : ("+" + this.levelUpAmount)) + " for [DPSBar_Coin] {" + Utils.FormatBigNumber(cost, false) + "}";
                    }
                }
                bool canAfford = gold >= cost;
                this.consolePurchaseButton.Enabled = canAfford;
                // The button is red and disabled when unaffordable, yellow otherwise. Layout
                // reruns to apply the current font and size.
                this.purchaseButtonData = new ConsoleButtonData(GamepadButton.X, buttonText, this.levelUpFont, new int?(-1), new Color?(canAfford ? Color.yellow : Color.red));
                this.Layout();
            }
        }

        /// <summary>
        /// The icon follows the first pending upgrade's type, and specialization upgrades get the
        /// Specialization icon. An empty list leaves the previous icon in place.
        /// </summary>
        private void SetNextUpgrades()
        {
            this.upgrades = this.hero.GetNextUpgrades();
            if (this.upgrades.Count > 0)
            {
                UpgradeDef.UpgradeType type = this.upgrades[0].Type;
                if (this.upgrades[0].IsSpecialization())
                {
                    type = UpgradeDef.UpgradeType.Specialization;
                }
                this.nextUpgradeIcon.SetGraphicByName(UpgradeDef.TypeToIcon[type], 1);
            }
        }

        public override void Update(float timeElapsed)
        {
            this.levelBar.Update(timeElapsed);
        }

        private void HeroLeveledEvent(ActiveCampaignData e, Hero hero)
        {
            // Events for other heroes are ignored by reference comparison. The bar animates here
            // because instant is false.
            if (this.hero == hero)
            {
                this.SetLevelBar(false);
                this.SetButtonStatesAndLevelUpText(this.controller.ActiveCampaignData.Gold);
            }
        }

        private void HeroUpgradeAddedEvent(ActiveCampaignData e, Hero hero, UpgradeDef upgradeDef)
        {
            if (this.hero == hero)
            {
                this.SetNextUpgrades();
                this.SetButtonStatesAndLevelUpText(this.controller.ActiveCampaignData.Gold);
            }
        }
    }
}
