/*
 * Builds the upgrades tab of the champion popup: a horizontally scrolling window of upgrade items
 * between two arrow buttons, plus a checkbox that switches between a flat and a grouped list. Init
 * filters the hero's ordered upgrades into the flat list. It also folds them by name and
 * description into ChampionInfoGroupUpgrade entries that count owned and total copies and sum
 * their amounts. SetItems hands whichever list is selected to the scroll window. Scroll events,
 * and every SetItems call, update which arrow buttons are enabled. ChampionInfoUpgradeColumn shows
 * up to five upgrades from such a list as a fixed stack of five slots.
 */
using CrusadersGame.Defs;
using CrusadersGame.Dialogs.Settings;
using CrusadersGame.GameScreen;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;


namespace CrusadersGame.Dialogs.ChampionDialog
{
    /// <summary>
    /// This panel shows the Upgrades Panel in the Champion modal popup
    /// </summary>
    public class ChampionInfoUpgradesPanel : Drawable
    {
        public static readonly int BaseWidth = 900;
        public static readonly int BaseHeight = 610;

        /// <summary>
        /// Kept from Init so SetItems can rebuild the scroll window when grouping is toggled later.
        /// </summary>
        private CrusadersGameController controller;
        private Hero hero;

        private Drawable background = new Drawable("BGStandard");
        private DrawableButton leftButton = new DrawableButton("Button_SimpleYellow", string.Empty);
        private DrawableButton rightButton = new DrawableButton("Button_SimpleYellow", string.Empty);
        private Drawable leftIcon = new Drawable("Icon_ScrollArrow");
        private Drawable rightIcon = new Drawable("Icon_ScrollArrow");

        private ChampionInfoUpgradeScrollWindow scroller = new ChampionInfoUpgradeScrollWindow();

        /// <summary>
        /// Flat list built by Init: one visible option per upgrade or specialization run, in the
        /// hero's upgrade order.
        /// </summary>
        private List<UpgradeDef> upgrades = new List<UpgradeDef>();

        /// <summary>
        /// Grouped entries keyed by upgrade name plus effect description; upgrades sharing a key
        /// collapse into one entry.
        /// </summary>
        private Dictionary<string, ChampionInfoGroupUpgrade> groupUpgrades = new Dictionary<string, ChampionInfoGroupUpgrade>();

        private TitledCheckbox allUpgradesToggleButton = new TitledCheckbox(false);
        private TitledCheckbox groupUpgradesToggleButton = new TitledCheckbox(false);
        private ConsoleButton groupUpgradesConsoleButton = new ConsoleButton();
        private bool showAllUpgrades = true;
        /// <summary>
        /// False shows the flat list and true the grouped one; flipped by the checkbox click or by
        /// ButtonPress.
        /// </summary>
        private bool showGroupUpgrades = false;

        private int outerPadding = 10;

        public ChampionInfoUpgradesPanel()
        {
            addChild(background);
            addChild(leftButton);
            addChild(rightButton);
            addChild(leftIcon);
            addChild(rightIcon);
            addChild(scroller);
            addChild(groupUpgradesToggleButton);

            background.NineRect = Drawable.DefaultNineRect;
            leftButton.NineRect = Drawable.DefaultNineRect;
            rightButton.NineRect = Drawable.DefaultNineRect;

            allUpgradesToggleButton.Init("Show All Upgrades", "Tiamat16");
            groupUpgradesToggleButton.Init("Group Upgrades", "Tiamat16"); 

            leftButton.SetHeight(64);
            leftButton.SetWidth(30);
            rightButton.SetHeight(64);
            rightButton.SetWidth(30);

            // Negative scale mirrors the shared arrow image so it points the other way; Layout
            // compensates for the flip when centring it.
            rightIcon.ScaleX = -1;

            // The icons sit over the buttons and ignore the mouse so clicks reach the buttons
            // underneath.
            leftIcon.MouseEnabled = false;
            rightIcon.MouseEnabled = false;

            leftButton.OnClick = LeftButtonClicked;
            rightButton.OnClick = RightButtonClicked;

            groupUpgradesToggleButton.OnClick = GroupUpgradesClicked;

            // Keeps the arrow buttons' enabled state in step with the scroll position.
            scroller.ScrollWindow.ScrollPane.OnScroll += OnScroll;
            

            // On console an X-button hint is added beside the grouping checkbox; Layout also
            // positions it only on console.
            if (GameSettings.IsConsole)
            {
                groupUpgradesConsoleButton.Init(new ConsoleButtonData(GamepadButton.X));
                addChild(groupUpgradesConsoleButton);
            }
        }

        public ChampionInfoUpgradeScrollWindow Scroller
        {
            get { return scroller; }
        }

        private void LeftButtonClicked()
        {
            scroller.ScrollWindow.ScrollPane.ScrollUpOneItem();
        }

        private void RightButtonClicked()
        {
            scroller.ScrollWindow.ScrollPane.ScrollDownOneItem();
        }
        
        /// <summary>
        /// Checkbox click handler: flips grouping and rebuilds the scroll window's contents from
        /// the other list.
        /// </summary>
        private void GroupUpgradesClicked()
        {
            showGroupUpgrades = !showGroupUpgrades;
            SetItems();
        }

        /// <summary>
        /// Gamepad path to the same toggle. The checkbox is set afterwards to show the new state,
        /// because the change did not come through its own click.
        /// </summary>
        public void ButtonPress()
        {
            GroupUpgradesClicked();
            groupUpgradesToggleButton.CheckBox.Toggled = showGroupUpgrades;
        }

        /// <summary>
        /// Clears and rebuilds both lists on every call, then shows the currently selected one
        /// through SetItems.
        /// </summary>
        public void Init(CrusadersGameController controller, Hero hero)
        {
            this.controller = controller;
            this.hero = hero;
            upgrades.Clear();
            for (int i = 0; i < hero.AllUpgradesOrdered.Count; i++) {
                UpgradeDef upgrade = hero.AllUpgradesOrdered[i];
                // Skip the specialization upgrades until they are unlocked.
                if (upgrade.SpecializationName != String.Empty) {
                    // A specialization upgrade starts a run of consecutive entries sharing its
                    // RequiredLevel, and the run is shown as one option. An entry is swapped in
                    // only while the kept one is unpurchased. The kept option is therefore the
                    // first purchased entry of the run, or the last entry if none is purchased.
                    // With A, B, C and only B purchased, B is kept; with none purchased, C is
                    // kept.
                    for (; i < hero.AllUpgradesOrdered.Count && upgrade.RequiredLevel == hero.AllUpgradesOrdered[i].RequiredLevel; i++) {
                        // Grab the first unpurcahsed option to display.
                        if (!upgrade.IsPurchased) {
                            upgrade = hero.AllUpgradesOrdered[i];
                        }
                    }
                    // The inner loop leaves i on the first entry past the run; stepping back one
                    // lets the outer i++ land there instead of skipping it.
                    i--;
                }
                // Skip any upgrades with unpurchased requirements.
                if (upgrade.RequiredUpgradeID != 0) {
                    // Only nonzero prerequisite IDs are looked up, and an upgrade whose
                    // prerequisite is unpurchased is left out of the list entirely.
                    UpgradeDef previousUpgrade = hero.UpgradeById(upgrade.RequiredUpgradeID);
                    if (!previousUpgrade.IsPurchased) {
                        continue;
                    }
                }
                upgrades.Add(upgrade);
            }



            groupUpgrades.Clear();
            foreach (UpgradeDef upgrade in upgrades) {
                // Unpurchased specialization options stay out of the grouped view, while purchased
                // ones are grouped like any other upgrade.
                if (upgrade.SpecializationName != String.Empty && !upgrade.IsPurchased) {
                    continue;
                }

                // Upgrades with the same name and effect text share one entry. The first one seen
                // becomes the entry's template and is then counted like the rest.
                string key = upgrade.Name + upgrade.EffectDef.Description;
                if (!groupUpgrades.ContainsKey(key)) {
                    groupUpgrades.Add(key, new ChampionInfoGroupUpgrade(upgrade));
                }
                groupUpgrades[key].Add(upgrade);


            }

            SetItems();
        }

        private void SetItems()
        {

            if (showGroupUpgrades) {
                // A new list is built from the dictionary's values on each call, in the
                // dictionary's enumeration order.
                scroller.Init(controller, hero, new List<ChampionInfoGroupUpgrade>(groupUpgrades.Values));
            }
            else {
                scroller.Init(controller, hero, upgrades);
            }

            // Called directly because new contents can change whether scrolling is possible, and
            // the arrows must reflect that straight away.
            OnScroll(scroller.ScrollWindow.ScrollPane);
        }

        public void Layout(int width, int height)
        {
            // The background height comes from BaseHeight, not the height argument: 610 - 70 =
            // 540, leaving a strip below it for the grouping checkbox.
            background.Width = width - 2 * outerPadding;
            background.Height = BaseHeight - 70;
            background.X = outerPadding;
            background.Y = outerPadding;

            leftButton.X = background.X + outerPadding;
            // Arrow buttons are centred vertically on the background, one pixel higher. With the
            // background at Y 10, 540 tall, and a 64-high button, Y = 10 + (540 - 64) / 2 - 1 =
            // 247.
            leftButton.Y = background.Y + (background.Height - leftButton.Height) / 2 - 1;
            leftIcon.X = leftButton.X + (leftButton.Width - leftIcon.Width) / 2;
            leftIcon.Y = leftButton.Y + (leftButton.Height - leftIcon.Height) / 2;

            // For width 900 the right button sits at X = 10 + 880 - 10 - 30 = 850, mirroring the
            // left button at X 20.
            rightButton.X = background.X + background.Width - outerPadding - rightButton.Width;
            rightButton.Y = leftButton.Y;
            // X is placed at the button centre plus half the icon width, the right edge of the
            // centred spot, to suit the flipped icon. Math.Abs makes the offset independent of the
            // sign Width reports.
            rightIcon.X = rightButton.X + (rightButton.Width + Math.Abs(rightIcon.Width)) / 2;
            rightIcon.Y = rightButton.Y + (rightButton.Height - rightIcon.Height) / 2;

            // Half the space left between the two buttons once the scroll window's base width is
            // taken out, which centres the scroller between them.
            int xDiff = (int)(((rightButton.X - (leftButton.X + leftButton.Width)) - ChampionInfoUpgradeScrollWindow.BaseWidth) / 2);

            scroller.Layout(ChampionInfoUpgradeScrollWindow.BaseWidth, ChampionInfoUpgradeScrollWindow.BaseHeight);
            scroller.X = leftButton.X + leftButton.Width + xDiff;
            scroller.Y = background.Y + outerPadding;

            int buttonPadding = 40;

            allUpgradesToggleButton.X = width / 2 - allUpgradesToggleButton.Width - buttonPadding / 2;
            allUpgradesToggleButton.Y = height - allUpgradesToggleButton.Height - outerPadding - 2;

            groupUpgradesToggleButton.X = width / 2 - groupUpgradesToggleButton.Width / 2;
            // Centres the grouping checkbox vertically in the strip between the background's
            // bottom and the panel height; with height 610 that strip is 610 - 550 = 60 pixels.
            groupUpgradesToggleButton.Y = background.Y + background.Height + (height - (background.Y + background.Height) - groupUpgradesToggleButton.Height) / 2;

            if (GameSettings.IsConsole) {
                groupUpgradesConsoleButton.X = groupUpgradesToggleButton.X - groupUpgradesConsoleButton.Width;
                groupUpgradesConsoleButton.Y = groupUpgradesToggleButton.Y + (groupUpgradesToggleButton.Height - groupUpgradesConsoleButton.Height) / 2;
            }
        }

        /// <summary>
        /// The left arrow is enabled once scrolled past 3% and the right arrow until 97%, so a pane
        /// resting near either end disables that side.
        /// </summary>
        private void OnScroll(ScrollPaneBase s)
        {
            ScrollPaneVHRecycling<int, Drawable> pane = scroller.ScrollWindow.ScrollPane;
            float p = pane.ScrollPercent;
            leftButton.Enabled = p > 0.03f;
            leftIcon.Greyscale = !leftButton.Enabled;

            rightButton.Enabled = p < 0.97f;
            rightIcon.Greyscale = !rightButton.Enabled;
            
            // Hide scroll buttons when there isn't more to scroll.
            if (pane.Items.Count == 0 || pane.Items[pane.Items.Count -1].X + pane.Items[pane.Items.Count - 1].Width <= scroller.Width) {
                // When the pane is empty, or its last item's right edge already fits within the
                // scroller's width, nothing can scroll. Both arrows are then disabled and greyed
                // whatever the percentage said.
                leftButton.Enabled = rightButton.Enabled = false;
                leftIcon.Greyscale = rightIcon.Greyscale = !leftButton.Enabled;
            }
        }
    }

    /// <summary>
    /// One row of the grouped view: a copy of the first upgrade with its amount reset to 0, plus
    /// counts of purchased (Owned) and all (Total) upgrades added to it. Three matching +25
    /// upgrades with two purchased give Owned 2, Total 3 and amount 50.
    /// </summary>
    public class ChampionInfoGroupUpgrade
    {

        public int Owned { get; set; }
        public int Total { get; set; }
        public UpgradeDef UpgradeDef;

        public ChampionInfoGroupUpgrade(UpgradeDef upgradeDef)
        {
            UpgradeDef = upgradeDef.Copy();
            // The copy's EffectDef is replaced by one looked up from the effect ID, falling back
            // to the original effect string when that lookup gives null; the amount reset and sums
            // below act on this EffectDef.
            UpgradeDef.EffectDef = EffectDef.GetEffectDefFromString("effect_def," + upgradeDef.EffectDef.ID);
            if (UpgradeDef.EffectDef == null) {
                UpgradeDef.EffectDef = EffectDef.GetEffectDefFromString(upgradeDef.EffectDef.BaseEffectKeyParams.OriginalEffectString);
            }
            // The amount starts at 0 so it ends as the sum over purchased upgrades only;
            // descriptions without an amount are left unchanged.
            if (UpgradeDef.EffectDef.DescriptionData.ContainsKey("amount")) {
                UpgradeDef.EffectDef.DescriptionData["amount"] = 0;
            }
            Owned = 0;
            Total = 0;
        }

        /// <summary>
        /// Every added upgrade counts toward Total, while only purchased ones raise Owned and add
        /// their amount. The added upgrade's amount is read without a key check, so it must carry
        /// one whenever the template does.
        /// </summary>
        public void Add(UpgradeDef upgradeDef)
        {
            if (upgradeDef.IsPurchased) {
                Owned++;
                if (UpgradeDef.EffectDef.DescriptionData.ContainsKey("amount")) {
                    int groupAmount = Convert.ToInt32(UpgradeDef.EffectDef.DescriptionData["amount"]);
                    int addedAmount = Convert.ToInt32(upgradeDef.EffectDef.DescriptionData["amount"]);
                    UpgradeDef.EffectDef.DescriptionData["amount"] = groupAmount + addedAmount;
                }
            }
            Total++;
        }
    }

    /// <summary>
    /// Stack of exactly five upgrade items. Each Init discards the current five and creates items
    /// for up to five entries starting at startIndex. Blank items fill the rest, so Layout always
    /// has five to place. With 12 upgrades and startIndex 10, slots 0 and 1 show upgrades 10 and
    /// 11, and slots 2 to 4 are blank.
    /// </summary>
    public class ChampionInfoUpgradeColumn : Drawable
    {
        public static readonly int BaseWidth = 390;
        public static readonly int BaseHeight = 520;
        private static readonly int maxItems = 5;

        private ChampionInfoUpgradeItem[] upgradeItems = new ChampionInfoUpgradeItem[maxItems];

        int padding = 10;
        
        /// <summary>
        /// Fills every slot so the array holds no nulls before the first Init.
        /// </summary>
        public ChampionInfoUpgradeColumn()
        {
            for (int i = 0; i < upgradeItems.Length; i++)
            {
                upgradeItems[i] = new ChampionInfoUpgradeItem();
            }
        }

        public void Init(CrusadersGameController controller, Hero hero, List<UpgradeDef> allUpgrades, int startIndex)
        {
            int i = 0;

            for (; i < upgradeItems.Length; i++)
            {
                removeChild(upgradeItems[i]);
            }

            for (i = 0; i < upgradeItems.Length && (i + startIndex) < allUpgrades.Count; i++)
            {
                ChampionInfoUpgradeItem upgradeItem = new ChampionInfoUpgradeItem();
                upgradeItem.Init(controller, hero, allUpgrades[i + startIndex]);
                upgradeItems[i] = upgradeItem;
                addChild(upgradeItems[i]);
            }

            for (; i < maxItems; i++)
            {
                ChampionInfoUpgradeItem upgradeItem = new ChampionInfoUpgradeItem();
                upgradeItems[i] = upgradeItem;
                addChild(upgradeItems[i]);
            }
        }


        /// <summary>
        /// Same as the overload above, except each item is built from a grouped entry.
        /// </summary>
        public void Init(CrusadersGameController controller, Hero hero, List<ChampionInfoGroupUpgrade> allGroupUpgrades, int startIndex)
        {
            int i = 0;

            for (; i < upgradeItems.Length; i++)
            {
                removeChild(upgradeItems[i]);
            }

            for (i = 0; i < upgradeItems.Length && (i + startIndex) < allGroupUpgrades.Count; i++)
            {
                ChampionInfoUpgradeItem upgradeItem = new ChampionInfoUpgradeItem();
                upgradeItem.Init(controller, hero, allGroupUpgrades[i + startIndex]);
                upgradeItems[i] = upgradeItem;
                addChild(upgradeItems[i]);
            }

            for (; i < maxItems; i++)
            {
                ChampionInfoUpgradeItem upgradeItem = new ChampionInfoUpgradeItem();
                upgradeItems[i] = upgradeItem;
                addChild(upgradeItems[i]);
            }
        }

        /// <summary>
        /// Places the five items top to bottom at 380 x 96 with a 10-pixel gap. If each item's
        /// Height is 96, they start at Y 0, 106, 212, 318 and 424, and the stack is 5 * 96 + 4 * 10
        /// = 520 tall, the column's base height.
        /// </summary>
        public void Layout(int width, int height)
        {
            int yPos = 0;

            for (int i = 0; i < upgradeItems.Length; i++)
            {
                upgradeItems[i].Layout(380, 96);
                upgradeItems[i].Y = yPos;
                yPos = (int)(yPos + upgradeItems[i].Height + padding);
            }
        }
    }
}
