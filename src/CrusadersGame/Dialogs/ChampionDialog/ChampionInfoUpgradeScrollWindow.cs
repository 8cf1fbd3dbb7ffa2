/*
 * Shows upgrades as a horizontal strip of columns inside a scroll window, with each column
 * covering a block of five upgrades. Init stores the list (plain upgrades or group upgrades) and
 * adds one scroll entry per block, keyed by the block's start index. The scroll window calls
 * GetItem when a column is needed and ReturnItem when it is released, and columns are recycled
 * through a pool. The showGroupUpgrades flag set by the last Init decides which stored list
 * GetItem hands to a column.
 */
using System.Collections.Generic;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs.ChampionDialog
{
    public class ChampionInfoUpgradeScrollWindow : Drawable
    {
        /// <summary>
        /// Sized for two columns side by side.
        /// </summary>
        public static readonly int BaseWidth = 2 * ChampionInfoUpgradeColumn.BaseWidth;
        public static readonly int BaseHeight = ChampionInfoUpgradeColumn.BaseHeight;

        CrusadersGameController controller;
        Hero hero;
        /// <summary>
        /// Set by whichever Init ran last; GetItem uses it to choose between upgrades and
        /// groupUpgrades.
        /// </summary>
        bool showGroupUpgrades;

        ScrollWindow<int> scrollWindow = new ScrollWindow<int>("Chat_ScrollButton", "ScrollBG", "Button_TinyDarkGray", false, 2);
        List<UpgradeDef> upgrades = new List<UpgradeDef>();
        List<ChampionInfoGroupUpgrade> groupUpgrades = new List<ChampionInfoGroupUpgrade>();
        /// <summary>
        /// Counted in upgrades, not columns. Because the loop steps by 5, entries at 0 and 5 always
        /// exist, so at least two columns are shown even for a short list.
        /// </summary>
        int minItems = 10;
        ObjectPool<ChampionInfoUpgradeColumn> pool = new ObjectPool<ChampionInfoUpgradeColumn>();

        public ChampionInfoUpgradeScrollWindow()
        {
            addChild(scrollWindow);
            scrollWindow.Horz = true;
            // Scrolls sideways with no visible scroll bar.
            scrollWindow.RemoveScrollBar();
            scrollWindow.SetMaskLayer(3);
            // Wires the pool into the scroll window so that columns are created and released on
            // demand instead of all at once.
            scrollWindow.DisplayItemReturn = ReturnItem;
            scrollWindow.DisplayItemSource = GetItem;
        }

        public ScrollWindow<int> ScrollWindow
        {
            get { return scrollWindow; }
        }

        /// <summary>
        /// Loads a plain upgrade list and rebuilds the entries from the start.
        /// </summary>
        public void Init(CrusadersGameController controller, Hero hero, List<UpgradeDef> upgrades)
        {
            this.controller = controller;
            this.hero = hero;
            this.upgrades = upgrades;
            showGroupUpgrades = false;

            // Clears the old entries and resets the scroll position so that a previous hero's
            // columns do not remain.
            scrollWindow.Clear();
            scrollWindow.SetScrollPercent(0);
            // Adds one entry per five upgrades. For example, 12 upgrades give starts 0, 5 and 10
            // (three columns), and 3 upgrades still give 0 and 5 because of minItems.
            for (int upgradeStart = 0; upgradeStart < upgrades.Count || upgradeStart < minItems; upgradeStart += 5)
            {
                scrollWindow.AddItem(upgradeStart, ChampionInfoUpgradeColumn.BaseWidth, ChampionInfoUpgradeColumn.BaseHeight);
            }
            scrollWindow.Enabled = true;
        }

        /// <summary>
        /// Same as the other Init, but for group upgrades, and it switches GetItem to the group
        /// list.
        /// </summary>
        public void Init(CrusadersGameController controller, Hero hero, List<ChampionInfoGroupUpgrade> groupUpgrades)
        {
            this.controller = controller;
            this.hero = hero;
            this.groupUpgrades = groupUpgrades;
            showGroupUpgrades = true;

            scrollWindow.Clear();
            scrollWindow.SetScrollPercent(0);
            for (int upgradeStart = 0; upgradeStart < groupUpgrades.Count || upgradeStart < minItems; upgradeStart += 5)
            {
                scrollWindow.AddItem(upgradeStart, ChampionInfoUpgradeColumn.BaseWidth, ChampionInfoUpgradeColumn.BaseHeight);
            }
            scrollWindow.Enabled = true;
        }

        /// <summary>
        /// Only disables the scroll window; the next Init turns it back on.
        /// </summary>
        public void RemoveListeners()
        {
            scrollWindow.Enabled = false;
        }

        /// <summary>
        /// The cast holds because every item handed to the scroll window comes from GetItem.
        /// </summary>
        void ReturnItem(Drawable item)
        {
            pool.ReturnObject((ChampionInfoUpgradeColumn)item);
        }

        /// <summary>
        /// Builds the column for the block that starts at upgradeStart, using the stored hero,
        /// controller and the list chosen by showGroupUpgrades.
        /// </summary>
        ChampionInfoUpgradeColumn GetItem(int upgradeStart)
        {
            var item = pool.GetNextObject();
            if(showGroupUpgrades == true)
            {
                item.Init(controller, hero, groupUpgrades, upgradeStart);
            }
            else
            {
                item.Init(controller, hero, upgrades, upgradeStart);
            }
            
            // Columns are laid out at a fixed 380 by 96, regardless of the size given to this
            // window's Layout.
            item.Layout(380, 96);
            return item;
        }

        public void Layout(int width, int height)
        {
            scrollWindow.Layout(width, height, 1, default(Vector2));
        }
    }
}
