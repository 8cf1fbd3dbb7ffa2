/*
 * Shows a hero summary popup: the name, a gender/race/class line, base and ultimate attack boxes,
 * and a column of upgrade tips inside a two-part bordered background. Init does nothing for a null
 * or escort hero. Otherwise it fills the texts, rebuilds the tips from a pool and subscribes to
 * area events, so the popup fades out and removes itself on area change, or on area completion
 * while auto-progress is on. It then re-runs Layout with the last size given. On console the
 * attack boxes and corner flairs are not displayed, tips start higher and the bottom background
 * shrinks to fit them. UpgradeTip draws one upgrade as an icon, a requirement line and a
 * description.
 */
using System;
using System.Collections.Generic;
using CrusadersGame.Dialogs.HeroDialog;
using UnityEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
using Random = UnityEngine.Random;

namespace CrusadersGame.GameScreen.UIComponents
{
    public class HeroSummaryPopup : Drawable
    {
        Drawable backgroundTop = new Drawable("ThickBorderBlueTop");
        Drawable backgroundBottom = new Drawable("ThickBorderBlue_Bottom");
        HeroInfoDamageBoxItem baseAttackInfo = new HeroInfoDamageBoxItem();
        HeroInfoDamageBoxItem ultimateAttackInfo = new HeroInfoDamageBoxItem();
        Drawable nameText = new Drawable();
        Drawable classText = new Drawable();
        Drawable bottomLeftGarnish = new Drawable("BorderFlair_2");
        Drawable bottomRightGarnish = new Drawable("BorderFlair_2");

        /// <summary>
        /// Tips are pooled: SetUpTips hands every active tip back to this pool before taking new
        /// ones, so repeated Init calls reuse instances.
        /// </summary>
        ObjectPool<UpgradeTip> tips = new ObjectPool<UpgradeTip>();

        List<UpgradeTip> activeTips = new List<UpgradeTip>();
        UIController parentUIController;

        Hero hero;

        string nameFont = "Tiamat26";
        string classFont = "Tiamat22";

        SimpleTween fadeTween = new SimpleTween();

        /// <summary>
        /// These hold the size from the last Layout call and stay -1 until Layout first runs; Init
        /// lays out with them.
        /// </summary>
        int dialogWidth = -1;
        int dialogHeight = -1;

        public HeroSummaryPopup(UIController parentUIController)
        {
            this.parentUIController = parentUIController;
            backgroundTop.NineRect = new Rect(0.4f, 0.5f, 0.6f, 0.55f);
            backgroundBottom.NineRect = Drawable.DefaultNineRect;
            // The negative ScaleX mirrors the right-hand flair horizontally, which is why Layout
            // places it at width + 7 rather than inside the width.
            bottomRightGarnish.ScaleX *= -1;

            addChild(backgroundTop);
            addChild(backgroundBottom);
            addChild(nameText);
            addChild(classText);
            addChild(baseAttackInfo);
            addChild(ultimateAttackInfo);
            addChild(bottomLeftGarnish);
            addChild(bottomRightGarnish);

            // Console layout drops the attack boxes and flairs, but they stay as fields and are
            // still initialised and positioned.
            if (GameSettings.IsConsole)
            {
                removeChild(baseAttackInfo);
                removeChild(ultimateAttackInfo);
                removeChild(bottomLeftGarnish);
                removeChild(bottomRightGarnish);
            }
        }

        void EventDispatcher_AreaChanged(ActiveCampaignData e, AreaLevel data1, bool data2)
        {
            // On an area change the popup fades out and then detaches itself from its parent.
            FadeOut(() => RemoveFromParent());
        }

        void EventDispatcher_AreaCompleted(ActiveCampaignData e, AreaLevel data)
        {
            // Area completion closes the popup only while auto-progress is on the area level bar;
            // otherwise it stays open.
            if(parentUIController.TopBar.ObjectiveProgressBox.AreaLevelBar.AutoProgress)
                FadeOut(() => RemoveFromParent());
        }

        public void Init(Hero hero)
        {
            this.hero = hero;

            // The hero is stored even when null, so FadeIn later sees the null or escort hero and
            // skips the fade.
            if (hero == null)
                return;

            if (hero.IsEscort)
                return;

            Defs.HeroDef heroDef = hero.Def;

            nameText.SetText(heroDef.Name, nameFont, "center");
            classText.SetText(heroDef.CharacterDetails.Gender + " " + heroDef.CharacterDetails.Race + " " + heroDef.CharacterDetails.Class, classFont, "center");

            baseAttackInfo.Init(hero, hero.BaseAttack, "Base");
            ultimateAttackInfo.Init(hero, hero.UltimateAttack, "Ultimate");

            SetUpTips();

            // Removing each handler before adding it keeps repeated Init calls from subscribing
            // twice and firing FadeOut more than once.
            parentUIController.GameController.ActiveCampaignData.EventDispatcher.AreaChanged -= EventDispatcher_AreaChanged;
            parentUIController.GameController.ActiveCampaignData.EventDispatcher.AreaChanged += EventDispatcher_AreaChanged;
            parentUIController.GameController.ActiveCampaignData.EventDispatcher.AreaCompleted -= EventDispatcher_AreaCompleted;
            parentUIController.GameController.ActiveCampaignData.EventDispatcher.AreaCompleted += EventDispatcher_AreaCompleted;

            // Lays out with the stored size, which is -1 × -1 if Layout has never been called.
            Layout(dialogWidth, dialogHeight);
        }

        /// <summary>
        /// Builds one tip per run of consecutive upgrades that share a RequiredLevel. The inner
        /// loop advances the same i, and the outer i++ then starts the next run. For required
        /// levels [10, 25, 25, 50] this gives three tips: level 10, the 25 pair, and level 50. A
        /// run of two or more is a specialization choice. If the chosen upgrade has a prerequisite,
        /// the option whose prerequisite was bought is picked and the choice flag cleared. A
        /// purchased option always replaces the choice, and the last match in the run wins.
        /// </summary>
        private void SetUpTips()
        {
            List<Defs.UpgradeDef> statUpgrades = hero.UpgradesWithTips;
            activeTips.ForEach(tip => { tips.ReturnObject(tip); tip.RemoveFromParent(); });
            activeTips.Clear();
            var specialization = false;
            var previousSectionSpecialization = false;
            Defs.UpgradeDef upgradeToUse = null;

            for (int i = 0; i < statUpgrades.Count; i++)
            {
                specialization = false;
                previousSectionSpecialization = false;
                upgradeToUse = statUpgrades[i];

                for (; i < statUpgrades.Count - 1; i++)
                {
                    if (statUpgrades[i].RequiredLevel != statUpgrades[i + 1].RequiredLevel)
                        break;

                    specialization = true;

                    // Once set, previousSectionSpecialization stays true even when specialization
                    // is cleared; UpgradeTip only reads it while the tip is an unpurchased
                    // specialization.
                    if (upgradeToUse.RequiredUpgradeID != 0)
                    {
                        previousSectionSpecialization = true;
                        if (hero.IsUpgradePurchased(statUpgrades[i].RequiredUpgradeID))
                        {
                            specialization = false;
                            upgradeToUse = statUpgrades[i];
                        }

                        if (hero.IsUpgradePurchased(statUpgrades[i + 1].RequiredUpgradeID))
                        {
                            specialization = false;
                            upgradeToUse = statUpgrades[i + 1];
                        }
                    }

                    if (statUpgrades[i].IsPurchased)
                        upgradeToUse = statUpgrades[i];
                    if (statUpgrades[i + 1].IsPurchased)
                        upgradeToUse = statUpgrades[i + 1];
                }

                // Tips are added as children here but positioned only in Layout.
                UpgradeTip tip = tips.GetNextObject();
                activeTips.Add(tip);

                tip.Init(upgradeToUse, specialization, previousSectionSpecialization);

                addChild(tip);
            }
        }

        public void FadeIn()
        {
            if (hero == null)
                return;

            if (hero.IsEscort)
                return;

            // Stopping the tween and clearing OnFinish stops a pending FadeOut from removing the
            // popup after it has been faded back in.
            fadeTween.Stop();
            fadeTween.OnFinish = null;
            fadeTween.Init(FadeUpdate, SimpleTween.EaseLinear, Alpha, 1f, 0.4f);
        }

        private void FadeUpdate(float cVal)
        {
            Alpha = cVal;
        }

        public void FadeOut(Action fadeoutComplete)
        {
            fadeTween.Stop();
            fadeTween.OnFinish = (() => fadeoutComplete());
            fadeTween.Init(FadeUpdate, SimpleTween.EaseLinear, Alpha, 0f, 0.4f);
        }

        /// <summary>
        /// Returns the bottom edge of the lower background. Off console that equals the height
        /// passed to Layout; on console it follows the tip column.
        /// </summary>
        internal int GetHeight()
        {
            return (int)(backgroundBottom.Y + backgroundBottom.Height);
        }

        /// <summary>
        /// The top background is a fixed 75 high and the bottom fills the rest. The attack boxes
        /// are centred as a pair with a 10 gap; for example, width 400 and box width 150 give X =
        /// (400 - 310) / 2 = 45 for base and 205 for ultimate.
        /// </summary>
        public void Layout(int width, int height)
        {
            dialogWidth = width;
            dialogHeight = height;
            int pad = 75;

            backgroundTop.Width = width;
            backgroundTop.Height = pad;
            backgroundBottom.Y = pad;
            backgroundBottom.Width = width;
            backgroundBottom.Height = height - pad;

            int spacer = 10;

            nameText.TextAreaWidth = width;
            nameText.Y = 6;
            classText.TextAreaWidth = width;
            classText.Y = nameText.Y + 36;


            baseAttackInfo.X = (width - ((2 * baseAttackInfo.Width) + spacer)) / 2;
            baseAttackInfo.Y = nameText.Y + 75;

            ultimateAttackInfo.X = baseAttackInfo.X + baseAttackInfo.Width + spacer;
            ultimateAttackInfo.Y = baseAttackInfo.Y;

            // Off console, tips start 6 below the attack boxes. On console they start at
            // nameText.Y + 75 = 81, where the boxes would have been.
            int y = (int)(ultimateAttackInfo.Y + ultimateAttackInfo.Height + 6);

            if (GameSettings.IsConsole)
            {
                y = (int)(nameText.Y + 75);
            }

            for (int i = 0; i < activeTips.Count; i++)
            {
                activeTips[i].X = 15;
                activeTips[i].Y = y;
                activeTips[i].Layout(width - 30, -1);
                // Each tip moves y down by its height plus 6, so y ends 6 below the last tip.
                y += activeTips[i].GetHeight() + 6;
            }

            if (GameSettings.IsConsole)
            {
                // Only on console does the bottom background resize to the tips, ending 8 past y.
                // Elsewhere it keeps height - 75 regardless of tip count.
                backgroundBottom.Height = y - backgroundTop.Height + 8;
            }

            // The flairs sit 33 above the requested height, not the computed tip height.
            bottomLeftGarnish.X = -9f;
            bottomLeftGarnish.Y = height - 33;

            bottomRightGarnish.X = width + 7;
            bottomRightGarnish.Y = bottomLeftGarnish.Y;
        }
    }

    /// <summary>
    /// Draws one upgrade tip: a lock or unlock icon on the left, and a requirement line above a
    /// description to its right, on a fixed-height box.
    /// </summary>
    public class UpgradeTip : Drawable
    {
        protected Drawable background = new Drawable("FancyInnerContainerBox");
        protected UniformScaledGraphic unlockedIcon = new UniformScaledGraphic("Icon_Tip", 32, 32);
        protected UniformScaledGraphic lockedIcon = new UniformScaledGraphic("Icon_TipLocked", 32, 32);
        protected Drawable requirementText = new Drawable();
        protected Drawable descriptionText = new Drawable();

        public UpgradeTip()
        {
            addChild(background);
            addChild(requirementText);
            addChild(descriptionText);

            background.NineRect = Drawable.DefaultNineRect;
        }

        public int GetHeight()
        {
            return (int)background.Height;
        }

        /// <summary>
        /// An unpurchased specialization shows a choice placeholder instead of the upgrade's
        /// TipText. A purchased upgrade shows the unlocked icon, no requirement line and white
        /// text. A locked one shows the locked icon, grey text and "Unlocks at Level: N". Icons are
        /// swapped by adding one and removing the other.
        /// </summary>
        public void Init(Defs.UpgradeDef upgrade, bool specialization, bool dependsOnPreviousSection)
        {
            if (specialization && !upgrade.IsPurchased)
            {
                if (dependsOnPreviousSection)
                    descriptionText.SetText("Depends on previous specialization choice", "Verdana12", "left");
                else
                    descriptionText.SetText("Specialization Choice", "Verdana12", "left");
            }
            else
                descriptionText.SetText(upgrade.TipText, "Verdana12", "left");

            if (upgrade.IsPurchased)
            {
                removeChild(lockedIcon);
                addChild(unlockedIcon);

                requirementText.SetText(string.Empty, "Verdana9", "left");
                descriptionText.Tint = Color.white;
            }
            else
            {
                addChild(lockedIcon);
                removeChild(unlockedIcon);
                descriptionText.Tint = new Color(0.8f, 0.8f, 0.8f);

                requirementText.SetText("Unlocks at Level: " + upgrade.RequiredLevel, "Verdana9", "left");
            }

            // Console re-applies the already chosen texts in Tiamat16, so the wording is decided
            // before the font changes.
            if (GameSettings.IsConsole)
            {
                descriptionText.SetText(descriptionText.GetText(), "Tiamat16", "left");
                requirementText.SetText(requirementText.GetText(), "Tiamat16", "left");
            }
        }

        /// <summary>
        /// The text width is width - 67, starting at X 50. The box height is fixed at 85, or 120 on
        /// console. Icons are centred vertically at X 10, and the two text blocks are centred as a
        /// pair; for example, height 85 with text heights 12 and 30 gives requirement Y 21.5 and
        /// description Y 33.5.
        /// </summary>
        public virtual void Layout(int width, int height)
        {
            requirementText.TextAreaWidth = width - 50 - 17;
            // Re-setting the same text and font makes it wrap at the new TextAreaWidth.
            requirementText.SetText(requirementText.GetText(), requirementText.GetFont(), "left");

            descriptionText.TextAreaWidth = requirementText.TextAreaWidth;
            descriptionText.SetText(descriptionText.GetText(), descriptionText.GetFont(), "left");


            background.Width = width;

            if (GameSettings.IsConsole)
            {
                background.Height = 120;
            }
            else
            {
                background.Height = 85;
            }

            lockedIcon.X = 10f;
            lockedIcon.Y = (background.Height - lockedIcon.Height) / 2;

            unlockedIcon.X = lockedIcon.X;
            unlockedIcon.Y = (background.Height - unlockedIcon.Height) / 2;

            requirementText.X = 50;
            requirementText.Y = (background.Height - (requirementText.TextHeight + descriptionText.TextHeight)) / 2;

            descriptionText.X = requirementText.X;
            descriptionText.Y = requirementText.Y + requirementText.TextHeight;
        }
    }
}
