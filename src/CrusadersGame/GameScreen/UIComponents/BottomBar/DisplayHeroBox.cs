/*
 * Console layout of the bottom-bar hero box. It strips most of the base HeroBox's children and
 * rebuilds the box as a portrait, a name column with a progress bar and next-upgrade text, and
 * equipment and effect panels to its right. Init binds a hero and subscribes to upgrade events,
 * and those events, loot changes and UpdateHero calls re-run SetTexts so the column keeps showing
 * the hero's next upgrade. Layout scales every piece from a 292-high design. CallLevelUp either
 * opens the specialization dialog or spends gold on a bulk level-up, and SetParent must be called
 * before level-to-upgrade mode is used.
 */
using System.Collections.Generic;
using CrusadersGame.Defs;
using CrusadersGame.Dialogs;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;
using UnityEngine;  

namespace CrusadersGame.GameScreen.UIComponents.BottomBar
{
    public class DisplayHeroBox : HeroBox
    {
        /// <summary>
        /// Set only through SetParent; CallLevelUp dereferences it when the bottom bar is in
        /// level-to-upgrade mode.
        /// </summary>
        private ConsoleHeroPanel parentPanel;
        private DropShadowText heroName = new DropShadowText();
        private ConsoleProgressBar consoleProgressBar = new ConsoleProgressBar("MainScreen_AreaBG", "MainScreen_ProgressBar_Yellow", "MainScreen_AreaBorder");

        private Drawable swordIcon = new Drawable("MainScreen_Icon_SelfDamage");
        private DropShadowText nextUpgradeTitle = new DropShadowText();
        private DropShadowText nextUpgradeText = new DropShadowText();

        private ConsoleHeroEquipmentDisplay consoleEquipmentDisplay = new ConsoleHeroEquipmentDisplay();
        private ConsoleHeroEffectDisplay consoleEffectDisplay = new ConsoleHeroEffectDisplay();

        /// <summary>
        /// Shared font list passed, with each label's area height, to every SetText call in this
        /// class.
        /// </summary>
        private string[] textFonts = new string[] { "Tiamat36", "Tiamat26", "Tiamat20", "Tiamat18", "Tiamat16", "Tiamat16", "Tiamat14", "Tiamat12", "Tiamat11", "Tiamat10", "Tiamat9" };

        private ConsoleButton selectButton = new ConsoleButton();
        /// <summary>
        /// Drives the automatic hide of the upgrade tooltip started by ShowNextUpdatePopup.
        /// </summary>
        private SimpleTimer upgradeShownTimer = new SimpleTimer();

        public DisplayHeroBox(CrusadersGameController controller)
            : base(controller)
        {
            // The base constructor's children are detached so only console pieces remain. The
            // portrait is removed and re-added so that it comes before the children added below in
            // child order.
            this.removeChild(background);
            this.removeChild(levelUpButtonDisplay);
            this.removeChild(equipmentDisplayShadow);
            this.removeChild(equipmentDisplay);
            this.removeChild(progressBar);
            this.removeChild(progressBarMouseArea);
            this.removeChild(upgradeButton);
            this.removeChild(boxEffects);
            this.removeChild(magBanner);
            this.removeChild(swapIcon);
            this.removeChild(heroPortrait);
            this.addChild(heroPortrait);

            // progressBar and equipmentDisplay are base fields. Replacing them with the console
            // widgets means base-class code that uses those fields acts on the console versions.
            progressBar = consoleProgressBar;
            this.addChild(progressBar);
            this.addChild(heroName);

            selectButton.Init(new ConsoleButtonData(GamepadButton.Select, "$Details", "Tiamat18", 18));
            this.addChild(selectButton);
               
            this.addChild(swordIcon);
            this.addChild(nextUpgradeTitle);
            this.addChild(nextUpgradeText);

            equipmentDisplay = consoleEquipmentDisplay;
            this.addChild(equipmentDisplay);
            this.addChild(consoleEffectDisplay);

            // These are static, so they set the design size for every HeroBox, not just this one.
            // Layout divides by BaseHeight.
            HeroBox.BaseHeight = 292;
            HeroBox.BaseWidth = 1382;
        }

        public ConsoleHeroEquipmentDisplay ConsoleEquipmentDisplay
        {
            get { return consoleEquipmentDisplay; }
        }

        public ConsoleHeroEffectDisplay ConsoleEffectDisplay
        {
            get { return consoleEffectDisplay; }
        }

        public override void Init(CrusadersGameController controller, Hero hero, double gold)
        {
            // Re-initializing with the same hero only refreshes texts and effects, skipping
            // base.Init and the re-subscription.
            if (this.hero == hero)
            {
                UpdateHero(hero, gold);
                return;
            }

            base.Init(controller, hero, gold);
            this.HideNextUpgrade();

            // The swap icon is detached again after base.Init, which runs after the constructor's
            // removal.
            this.removeChild(swapIcon);
            // Unsubscribing first keeps a single HeroUpgradeAdded handler when Init runs for
            // successive heroes.
            controller.ActiveCampaignData.EventDispatcher.HeroUpgradeAdded -= HeroUpgradeAdded;
            controller.ActiveCampaignData.EventDispatcher.HeroUpgradeAdded += HeroUpgradeAdded;
        }

        public void SetParent(ConsoleHeroPanel parentPanel)
        {
            this.parentPanel = parentPanel;
        }

        protected override string heroLvlFont
        {
            get { return "Tiamat16"; }
        }


        public override void Layout(int width, int height)
        {
            SetTexts(hero);
            // Example: height 146 gives scale 0.5, a 146 border, a 130 portrait, a 90 name block
            // and heroName.X of 156.
            float scale = height / (float)HeroBox.BaseHeight;

            layoutWidth = width;
            layoutHeight = height;

            int borderWidth = (int)(292 * scale);

            portraitHeight = (int)(260 * scale);
            heroPortrait.SetHeight(portraitHeight, 4, false);
            heroPortrait.X = (16 * scale);
            // The portrait is aligned to the bottom edge of the box.
            heroPortrait.Y = height - heroPortrait.Height;

            int progressBarWidth = 360;
            int progressBarColumnWidth = (int)(360 * scale);
            int heroNameHeight = (int)(180 * scale);

            heroName.TextAreaWidth = progressBarColumnWidth;
            heroName.TextAreaHeight = heroNameHeight / 4;
            heroName.X = borderWidth + (20 * scale);
            // The name block is centered vertically, and the name label gets a quarter of its
            // height.
            heroName.Y = (height - heroNameHeight) / 2;

            selectButton.ScaleX = selectButton.ScaleY = scale;
            // The Details button is right-aligned in the name column and centered vertically on
            // the name text.
            selectButton.X = heroName.X + (progressBarColumnWidth - selectButton.Width);
            selectButton.Y = heroName.Y + ((heroName.TextHeight - selectButton.Height) / 2);

            // The bar is laid out at the unscaled 360 by 36 and then scaled, so its final size
            // follows scale like the other pieces.
            progressBar.Layout(progressBarWidth, 36);
            progressBar.ScaleX = progressBar.ScaleY = scale;
            progressBar.X = heroName.X;
            progressBar.Y = heroName.Y + heroName.TextHeight;

            swordIcon.X = progressBar.X;
            swordIcon.Y = progressBar.Y + progressBar.Height;
            swordIcon.ScaleX = swordIcon.ScaleY = scale;
            nextUpgradeTitle.X = swordIcon.X + swordIcon.Width + 10 * scale;
            nextUpgradeTitle.Y = swordIcon.Y;
            nextUpgradeTitle.TextAreaWidth = progressBarColumnWidth - swordIcon.Width;
            // Space below the name and bar is split one third for the title and two thirds for the
            // text. At scale 1 with a 45-high name and a 36-high bar, 99 remains, giving 33 and
            // 66.
            nextUpgradeTitle.TextAreaHeight = (heroNameHeight - heroName.TextHeight - progressBar.Height) / 3;
            nextUpgradeTitle.SetTint(new Color32(255, 200, 0, 255));
            nextUpgradeText.X = nextUpgradeTitle.X;
            nextUpgradeText.Y = nextUpgradeTitle.Y + nextUpgradeTitle.TextHeight;
            nextUpgradeText.TextAreaWidth = progressBarColumnWidth - swordIcon.Width;
            nextUpgradeText.TextAreaHeight = (heroNameHeight - heroName.TextHeight - progressBar.Height)  * 2 / 3;

            consoleEquipmentDisplay.Layout((int)(360 * scale), (int)(56 * scale));
            // Equipment and effect displays form a row to the right of the name column, each 360
            // by 56 at scale 1 and 20 apart.
            equipmentDisplay.X = heroName.X + heroName.TextAreaWidth + (20 * scale);
            equipmentDisplay.Y = heroName.Y;

            consoleEffectDisplay.Layout((int)(360 * scale), (int)(56 * scale));
            consoleEffectDisplay.X = equipmentDisplay.X + equipmentDisplay.Width + (20 * scale);
            consoleEffectDisplay.Y = equipmentDisplay.Y;

            // Overlays are repositioned last, after every child has its new place.
            foreach (Drawable overlay in overlays)
            {
                PositionOverlay(overlay);
            }
        }
        public override void Update(float timeElapsed)
        {
            base.Update(timeElapsed);
        }

        public override void UpdateHero(Hero hero, double gold)
        {
            base.UpdateHero(hero, gold);
            // Box effects are detached after base.UpdateHero, leaving the console effect display
            // to show the hero's effects.
            removeChild(boxEffects);
            consoleEffectDisplay.Init(controller, hero);
            SetTexts(hero);
        }

        private void SetTexts(Hero hero)
        {
            // A null hero leaves every label unchanged.
            if (hero != null)
            {
                heroName.SetText(hero.Def.Name, heroName.TextAreaHeight, textFonts, "center", 1);
                // Only the first entry is read as the next upgrade; an empty list means no
                // upgrades remain.
                List<UpgradeDef> defs = hero.GetNextUpgrades();
                if (defs.Count == 0)
                {
                    nextUpgradeTitle.SetText("NO MORE UPGRADES", nextUpgradeTitle.TextAreaHeight, textFonts, "left", 1);
                }
                else
                {
                    int reqLevel = defs[0].RequiredLevel;
                    nextUpgradeTitle.SetText("NEXT UPGRADE (LVL " + reqLevel + "):", nextUpgradeTitle.TextAreaHeight, textFonts, "left", 1);
                }
                if (defs.Count == 0)
                {
                    nextUpgradeText.SetText(string.Empty, nextUpgradeText.TextAreaHeight, textFonts, "left", 1);
                }
                else if (defs[0].SpecializationDescription != string.Empty)
                {
                    nextUpgradeText.SetText("Choose Specialization", nextUpgradeText.TextAreaHeight, textFonts, "left", 1);
                }
                else
                {
                    nextUpgradeText.SetText(defs[0].EffectDef.GetEffectDescription(controller, defs[0], hero, null), nextUpgradeText.TextAreaHeight, textFonts, "left", 1);
                }
            }
        }

        public void ShowNextUpdatePopup()
        {
            ShowUpgradeTooltip();
            // A running timer is stopped first, so each call restarts the countdown from the
            // latest request.
            if (upgradeShownTimer.Active)
            {
                upgradeShownTimer.Stop();
            }
            upgradeShownTimer.Start(10, HideUpgradeTooltip, false);
        }

        public void HideNextUpgrade()
        {
            HideUpgradeTooltip();
        }

        public void CallLevelUp()
        {
            UpgradeDef lastUpgrade = hero.LastUnlockedUpgrade();
            List<UpgradeDef> defs = hero.GetNextUpgrades();
            bool needsUpgradeSelection = false;
            // The upgrade is due once its required level is reached; a choice is then requested
            // instead of levelling.
            if (defs.Count > 0 && defs[0].RequiredLevel <= hero.Level)
            {
                needsUpgradeSelection = true;
            }
            if (needsUpgradeSelection)
            {
                int reqLevel = defs[0].RequiredLevel;
                List<UpgradeDef> specDefs = new List<UpgradeDef>();
                // Collects the leading run of upgrades that share the first required level. The
                // loop stops at the first different level, so it relies on the list being grouped
                // by level.
                foreach (UpgradeDef def in defs)
                {
                    if (def.RequiredLevel == reqLevel)
                    {
                        specDefs.Add(def);
                    }
                    else
                    {
                        break;
                    }
                }
                GameDialogs.Instance.ShowSpecializationDialog(controller, specDefs,
                    (UpgradeDef d) =>
                    {
					    // hero.Level is read when the dialog reports the choice. Example: reqLevel
					    // 25 and level 30 pass 26 and 4.
					    hero.UpgradeSpecializationSelected(d, (reqLevel + 1), hero.Level - (reqLevel +1));
					});
            }
            else
            {
                // Nothing happens if current gold cannot cover levelUpAmount levels.
                if (hero.FutureLevelCost(levelUpAmount) > controller.ActiveCampaignData.Gold)
                {
                    return;
                }
                // Progress is read before levelling. If the levels left fit within this level-up,
                // the notification is shown. Example: First 20, Second 25 and amount 10 give 5 ≤
                // 10.
                Pair<int, int> progress = hero.GetProgressToNextUpgrade();
                if ((progress.Second - progress.First) <= levelUpAmount)
                {
                    ShowUnlockedUpgradeNotification();
                }
                hero.BulkLevelUp(levelUpAmount, true, true);
                // In level-to-upgrade mode, LevelHeroToUpgradePressed runs again and the parent
                // panel's controls are refreshed, so parentPanel must already be set.
                if (controller.GameScreen.UIController.BottomBar.LevelUpAmount == BottomBar.LEVEL_TO_UPGRADE)
                {
                    LevelHeroToUpgradePressed(controller.ActiveCampaignData, true);
                    parentPanel.RefreshControlPanel();
                }
            }
        }

        protected override int GetTooltipXPos()
        {
            // The tooltip is anchored at the right edge of the progress bar mouse area, in screen
            // coordinates.
            return (int)(progressBarMouseArea.ScreenX + progressBarMouseArea.Width);
        }

        public override void OnLootEquipped(ActiveCampaignData activeCampaignData, LootDef data)
        {
            if (hero == null)
            {
                return;
            }
            // Loot for other heroes is ignored.
            if (data.HeroID == hero.Def.ID)
            {
                consoleEquipmentDisplay.Init(controller, hero);
            }
        }

        public void HeroUpgradeAdded(ActiveCampaignData activeCampaignData, Hero heroData, UpgradeDef upgradeData)
        {
            // Reference comparison: upgrades for other heroes are ignored, and the refresh uses
            // the campaign's current gold.
            if (hero == heroData)
            {
                UpdateHero(hero, activeCampaignData.Gold);
            }
        }

    }
}
