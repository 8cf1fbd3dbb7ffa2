/*
 * Builds the champion dialog's tips panel: a 30-pixel title bar and two 60-pixel boxes, each
 * overlaid by a reusable tip item. Init first detaches both tip items, then SetUpTips picks at
 * most two upgrades from the hero's tip list and reattaches one item per pick, so a hero with a
 * single pick shows only one item. Layout positions both items whether or not they are attached,
 * using the same 60-pixel height and 5-pixel gap as the boxes so each item lands on its box.
 */
using System.Collections.Generic;
using CrusadersGame.Defs;
using UnityGameEngine.Display;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.UIComponents;

namespace CrusadersGame.Dialogs.ChampionDialog
{
    public class ChampionInfoChampionTipsDisplay : Drawable
    {
        public const int BaseWidth = 680;
        public const int BaseHeight = 160;

        private Drawable titleBG = new Drawable("ContainerBox1");
        private Drawable title = new Drawable();

        private Drawable tip1BG = new Drawable("ContainerBox1");
        private Drawable tip2BG = new Drawable("ContainerBox1");

        /// <summary>
        /// Created once in the constructor and reused; Init removes them and SetUpTips re-adds only
        /// the slots it fills.
        /// </summary>
        private ChampionInfoTipItem[] tips = new ChampionInfoTipItem[2];

        private int outerPadding = 10;
        private int innerPadding = 5;

        public ChampionInfoChampionTipsDisplay()
        {
            addChild(titleBG);
            addChild(title);
            addChild(tip1BG);
            addChild(tip2BG);
            for(int i = 0; i < tips.Length; i++)
            {
                tips[i] = new ChampionInfoTipItem();
            }

            titleBG.NineRect = Drawable.DefaultNineRect;
            tip1BG.NineRect = Drawable.DefaultNineRect;
            tip2BG.NineRect = Drawable.DefaultNineRect;
            title.SetText("Champion Tips", "Tiamat16", "left");
        }

        public void Init(Hero hero)
        {
            // Detach both items first so a slot left unfilled for this hero does not keep showing
            // an earlier tip.
            foreach(ChampionInfoTipItem tipItem in tips)
            {
                removeChild(tipItem);
            }
            SetUpTips(hero);
        }

        public void Layout(int width, int height)
        {
            titleBG.Width = width;
            titleBG.Height = 30;
            title.X = titleBG.X + (titleBG.Width - title.TextWidth) / 2f;
            title.Y = titleBG.Y + (titleBG.Height - title.TextHeight) / 2f;

            tip1BG.Width = width;
            tip1BG.Height = 60;
            // With titleBG.Y at 0 the boxes start at 35 (30 + 5) and 100 (35 + 60 + 5).
            tip1BG.Y = titleBG.Y + titleBG.Height + innerPadding;

            tip2BG.Width = width;
            tip2BG.Height = 60;
            tip2BG.Y = tip1BG.Y + tip1BG.Height + innerPadding;

            // Items use the same offsets as the boxes, 35 then 100, so each item sits exactly over
            // its box.
            int yPos = (int)(titleBG.Y + titleBG.Height + innerPadding);
            for (int i = 0; i < tips.Length; i++)
            {
                tips[i].Layout(width, 60);
                tips[i].Y = yPos;
                yPos += (int)(tip1BG.Height + innerPadding);
            }
        }

        private void SetUpTips(Hero hero)
        {
            // This local shadows the item array field, which is why the array is reached below
            // through this.tips.
            List<UpgradeDef> tips = hero.UpgradesWithTips;
            bool hasAlternativeRequirements = false;
            bool addTip;
            UpgradeDef tip;
            int count = 0;
            // Entries sharing a RequiredLevel with the next one form a group that fills a single
            // slot; levels 10, 10, 25 give slot 0 from the first two and slot 1 from the third.
            for (int i = 0; i < tips.Count; i++)
            {
                addTip = false;
                hasAlternativeRequirements = false;
                tip = tips[i];
                // Each pass advances i, so when the loop ends i is on the group's last entry and
                // the for loop's increment moves on to the next group; runs of three or more
                // collapse the same way.
                while (i < tips.Count - 1 && tips[i].RequiredLevel == tips[i + 1].RequiredLevel)
                {
                    addTip = true;
                    // If the currently chosen entry has a required upgrade, the group counts as
                    // alternatives: the entry whose required upgrade the hero owns becomes the
                    // pick and clears addTip, and the later of the pair wins if both are owned.
                    if (tip.RequiredUpgradeID != 0)
                    {
                        hasAlternativeRequirements = true;
                        if (hero.IsUpgradePurchased(tips[i].RequiredUpgradeID))
                        {
                            addTip = false;
                            tip = tips[i];
                        }
                        if (hero.IsUpgradePurchased(tips[i + 1].RequiredUpgradeID))
                        {
                            addTip = false;
                            tip = tips[i + 1];
                        }
                    }
                    // A purchased entry overrides the choice made above; again the later one of
                    // the pair wins.
                    if (tips[i].IsPurchased)
                    {
                        tip = tips[i];
                    }
                    if (tips[i + 1].IsPurchased)
                    {
                        tip = tips[i + 1];
                    }
                    i++;
                }
                // addTip stays true only for groups where no owned requirement chose an entry; an
                // entry with no equal-level neighbour is passed with both flags false.
                this.tips[count].Init(tip, addTip, hasAlternativeRequirements);
                addChild(this.tips[count]);
                count++;

                // Only two item slots exist, so stop once both are filled; an empty list fills
                // none.
                if (count >= 2)
                {
                    break;
                }
            }
        }
    }
}
