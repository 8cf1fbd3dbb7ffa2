/*
 * Shows a two-tab journal over a list that is filled from paged play-history requests to the
 * server. The Journal tab opens by default from Show. It loads enough pages for the campaign's
 * highest area level, then builds a per-area timeline of quest text, intro and outro cinematics,
 * boss loot and a reset entry. The Loot tab shows the raw history in reverse of the server's order
 * and fetches one more page each time the list is scrolled near its top. Both tabs fill the shared
 * HistoryDefs list through AddPageToPlayHistory, and a generation counter makes replies to a
 * replaced request get ignored. On consoles, the bumpers and a horizontal stick switch tabs and a
 * vertical stick scrolls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using UnityEngine;
using UnityGameEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Dialogs;
using UnityGameEngine.Utilities;
using UnityGameEngine.GamePad;

namespace CrusadersGame.Dialogs
{
    class JournalDialog : Dialog
    {
        /// <summary>
        /// Set by Show and cleared by Hide; because it is static, every instance shares it.
        /// </summary>
        public static bool IsOpen = false;

        private GenericDialogBackground background;
        private DrawableButton currentTab;

        private CrusadersGameController controller;

        // Tab 1
        private List<PlayHistoryDef> HistoryDefs
        {
            // Backed by the data set singleton rather than a field, so the constructor's new list
            // replaces whatever the singleton held, and every read and write here goes to it.
            get => CrusadersGameDataSet.Instance.PlayHistoryDefines;
            set => CrusadersGameDataSet.Instance.PlayHistoryDefines = value;
        }
        /// <summary>
        /// Recycles history entries: ClearHistoryDefs returns them here and AddPageToPlayHistory
        /// draws from it.
        /// </summary>
        private ObjectPool<PlayHistoryDef> historyDefPool = new ObjectPool<PlayHistoryDef>();
        private PlayHistoryList playhistoryList = new PlayHistoryList();
        /// <summary>
        /// Blocks a second scroll request while one is in flight; it is cleared when the reply
        /// arrives, whether the reply is used or dropped.
        /// </summary>
        private bool waitingForLootResponse;
        /// <summary>
        /// Last page requested by the Loot tab; reset to 1 when the tab opens and incremented
        /// before each scroll request.
        /// </summary>
        private int lootPageNumber;
        /// <summary>
        /// Turns false once a short page or an end marker shows the server has no further entries.
        /// </summary>
        private bool shouldSendMoreRequests = true;
        private const int itemsPerPage = 50;
        private bool waitingForResponse;
        /// <summary>
        /// Incremented by each SetHistoryDefsFromServer call; callbacks capture it and drop their
        /// reply if it has changed, e.g. a Loot page arriving after the Journal tab was chosen.
        /// </summary>
        private int historyRequestGeneration;

        // Cinematic History Tab
        private List<PlayHistoryDef> cinematicPlayHistoryDefs = new List<PlayHistoryDef>();
        /// <summary>
        /// Pool for entries made only for the Journal tab (cinematics, quest text, area headers,
        /// markers), kept apart from historyDefPool.
        /// </summary>
        private ObjectPool<PlayHistoryDef> cinematicDefPool = new ObjectPool<PlayHistoryDef>();
        private DrawableButton cinematicsTab = new DrawableButton("UI_Tab", String.Empty);
        private DrawableButton lootTab = new DrawableButton("UI_Tab", String.Empty);
        private DropShadowText cinematicsText = new DropShadowText();
        private DropShadowText rewardsText = new DropShadowText();
        private Drawable listBackground = new Drawable("ContainerBox2");
        private ConsoleButton leftBump = new ConsoleButton();
        private ConsoleButton rightBump = new ConsoleButton();

        /// <summary>
        /// Builds the fixed parts once. The tabs are not added as children here; SetTab inserts
        /// them on the first tab choice. On consoles, bumper icons and an empty bottom context menu
        /// are added.
        /// </summary>
        public JournalDialog(Drawable parentClip) : base(parentClip)
        {
            this.name = "Journal Dialog";
            this.HistoryDefs = new List<PlayHistoryDef>();

            background = new GenericDialogBackground("Journal", 500, 800, this.CloseClicked, false, true);

            cinematicsTab.NineRect = Drawable.DefaultNineRect;
            lootTab.NineRect = Drawable.DefaultNineRect;
            listBackground.NineRect = Drawable.DefaultNineRect;

            cinematicsTab.OnClick = CinematicTabClicked;
            lootTab.OnClick = LootTabClicked;

            this.cinematicsTab.addChild(cinematicsText);
            this.lootTab.addChild(rewardsText);
            cinematicsTab.ShowClickHighlight = false;
            lootTab.ShowClickHighlight = false;

            this.ClickBackgroundToClose = true;

            cinematicsText.SetText("Journal", "Tiamat16", "left", 1f);
            rewardsText.SetText("Loot", "Tiamat16", "left", 1f);

            this.addChild(background);
            this.addChild(this.listBackground);
            this.addChild(this.playhistoryList);
            // Scroll events drive Loot paging; LootTabScrolled ignores them while the other tab is
            // shown.
            this.playhistoryList.ScrollWindow.ScrollPane.OnScroll += LootTabScrolled;

            if (GameSettings.IsConsole)
            {
                leftBump.Init(new ConsoleButtonData(GamepadButton.LeftBump, null));
                this.addChild(leftBump);

                rightBump.Init(new ConsoleButtonData(GamepadButton.RightBump, null));
                this.addChild(rightBump);

                ConsoleButtonData[] buttons = { };
                this.SetBottomContextMenu(buttons, true, true);
                this.addChild(this.bottomContextMenu);
            }
        }

        /// <summary>
        /// With 50 as the minimum, SetHistoryDefsFromServer requests exactly page 1. The callback
        /// shows the entries reversed, and the list starts at the bottom.
        /// </summary>
        private void LootTabClicked()
        {
            SetTab(lootTab, cinematicsTab);
            lootPageNumber = 1;
            shouldSendMoreRequests = true;
            SetHistoryDefsFromServer(itemsPerPage, () =>
            {
                var reversedDefs = new List<PlayHistoryDef>(HistoryDefs);
                reversedDefs.Reverse();
                playhistoryList.SetPlayHistory(reversedDefs, true);
                // No end marker means a full page, so more entries may exist.
                shouldSendMoreRequests = !reversedDefs.Any(def => def.NoDataLeft);
                this.Layout();
            });
        }

        /// <summary>
        /// Requests the next page when the Loot tab is scrolled into the top 5% of the list. Only
        /// one request runs at a time, and only while more pages may exist.
        /// </summary>
        private void LootTabScrolled(ScrollPaneBase scrollPaneBase)
        {
            if (currentTab != lootTab)
                return;

            bool reachedTop = scrollPaneBase.ScrollPercent <= 0.05f;
            if (reachedTop == false || waitingForLootResponse || shouldSendMoreRequests == false)
            {
                return;
            }

            waitingForLootResponse = true;
            // If a tab click starts a new load before the reply, the reply is dropped, but the
            // in-flight flag is still cleared so scrolling can request again.
            int generation = historyRequestGeneration;
            ServerRequests.Instance.GetPlayHistory(++lootPageNumber, details =>
            {
                if (generation == historyRequestGeneration)
                    LootPageLoaded(details);
                else
                    waitingForLootResponse = false;
            });
        }

        /// <summary>
        /// Appends one scroll-requested page, rebuilds the whole reversed list, then restores the
        /// scroll position measured from the bottom.
        /// </summary>
        private void LootPageLoaded(Dictionary<string, object> details)
        {
            waitingForLootResponse = false;

            List<Dictionary<string, object>> pageEntries = SafeRead.ListDictStrObj(details, "entries");
            // A full page (count greater than 49) means more may follow. A page of 49 or fewer
            // ends paging, and AddPageToPlayHistory also appends an end marker for it.
            shouldSendMoreRequests = pageEntries.Count > (itemsPerPage - 1);

            this.AddPageToPlayHistory(details);

            // Measured before the rebuild. Example: height 1000 and scroll 900 give 100; if the
            // rebuild makes the height 2000, the percent set below is 1 - 100/2000 = 0.95.
            float deltaFromBottomOfScrollList = playhistoryList.ScrollWindow.ScrollPane.GetScrollHeight() - playhistoryList.ScrollWindow.ScrollPane.CurrentScrollAmount;
            var reversedDefs = new List<PlayHistoryDef>(HistoryDefs);
            reversedDefs.Reverse();
            playhistoryList.SetPlayHistory(reversedDefs, true);

            playhistoryList.ScrollWindow.ScrollPane.SetScrollPercent(1f - deltaFromBottomOfScrollList / playhistoryList.ScrollWindow.ScrollPane.GetScrollHeight());

            this.Layout();
        }
        
        /// <summary>
        /// The count passed is (highest level - 1) / 5, at least 1, and one 50-entry page is
        /// requested per started 50 of it. Level 23 gives 4, so one page; level 256 gives 51, so
        /// two pages.
        /// </summary>
        private void CinematicTabClicked()
        {
            SetTab(cinematicsTab, lootTab);

            int neededTabNumberForLevel = (this.controller.ActiveCampaignData.HighestAvailableAreaLevel - 1) / 5;
            neededTabNumberForLevel = Math.Max(neededTabNumberForLevel, 1);
            // ShowCinematicsTab runs once per page reply, so with several pages the tab is rebuilt
            // as each page arrives.
            SetHistoryDefsFromServer(neededTabNumberForLevel, ShowCinematicsTab);
        }

        /// <summary>
        /// Walks levels from the highest available down to 1 and appends each level's entries in
        /// reverse, then reverses the whole list. The result reads from level 1 upward: area
        /// header, intro, quest text, boss loot, outro, then the next level, with any Resets entry
        /// at the very top.
        /// </summary>
        private void ShowCinematicsTab()
        {
            // Only boss-loot entries can fill the boss slots below.
            var referenceDefs = HistoryDefs.Where(def => def.HistoryTypeDef == PlayHistoryDef.HistoryType.BossLoot).ToList();

            // Only entries holding a cinematic or quest text are handed back to cinematicDefPool
            // before the list is emptied for the rebuild.
            cinematicPlayHistoryDefs.ForEach(def => { if (def.Cinematic != null || def.QuestInfo != null) cinematicDefPool.ReturnObject(def); });
            cinematicPlayHistoryDefs.Clear();

            // Set once a boss slot, scanning downward, has no matching loot. That slot gets an end
            // marker and lower levels get no boss entries. Example: highest 23 with no loot for
            // area 15 gives loot at 20, the marker at 15, and nothing at 10 or 5.
            bool hasBoss = false;
            for (int level = this.controller.ActiveCampaignData.HighestAvailableAreaLevel; level > 0; --level)
            {
                AreaLevel area = this.controller.ActiveCampaignData.AdventureDef.GetAreaByLevel(this.controller.ActiveCampaignData, level);
                CinematicDef.CinematicSequence outroCinematicSequence = null;
                CinematicDef.CinematicSequence introCinematicSequence = null;

                // Quest text and cinematics are only looked up for levels within the adventure's
                // base areas.
                if (area != null && level <= this.controller.ActiveCampaignData.AdventureDef.BaseNumAreas)
                {
                    int id = area.AreaDef.CinematicID;
                    CinematicDef def = CrusadersGameDataSet.Instance.GetCinematicDefByID(id);

                    if (def != null)
                    {
                        // If a cinematic has several sequences of one type, the last one wins.
                        foreach (CinematicDef.CinematicSequence seq in def.Sequences)
                        {
                            if (seq.Type == CinematicDef.CinematicSequenceType.Start)
                                introCinematicSequence = seq;

                            if (seq.Type == CinematicDef.CinematicSequenceType.End)
                                outroCinematicSequence = seq;
                        }
                    }
                }

                // Start with outro of the old boss, so it comes after the boss loot in history
                if ((level < this.controller.ActiveCampaignData.HighestAvailableAreaLevel) && (outroCinematicSequence != null))
                {
                    var itemDef = cinematicDefPool.GetNextObject();
                    itemDef.Clear();

                    itemDef.Cinematic = outroCinematicSequence;
                    cinematicPlayHistoryDefs.Add(itemDef);
                }

                // Boss slots are levels divisible by 5 below the highest, so the highest level
                // never gets one.
                bool showBoss = false;
                if ((level < this.controller.ActiveCampaignData.HighestAvailableAreaLevel)
                    && ((level % 5) == 0)
                    && (hasBoss) == false)
                {
                    foreach (PlayHistoryDef historyDef in referenceDefs)
                    {
                        if (historyDef.BossInfoInstance.AreaNumber == level)
                        {
                            showBoss = true;
                            cinematicPlayHistoryDefs.Add(historyDef);
                            // Marks the shared history entry with ForJournal; nothing in this
                            // dialog clears that flag again.
                            historyDef.BossInfoInstance.ForJournal = true;
                            break;
                        }
                    }

                    if (showBoss == false)
                    {
                        hasBoss = true;

                        var itemDef = cinematicDefPool.GetNextObject();
                        itemDef.Clear();
                        // Uses the same NoDataLeft flag that AddPageToPlayHistory sets at the end
                        // of server data.
                        itemDef.NoDataLeft = true;

                        cinematicPlayHistoryDefs.Add(itemDef);
                    }
                }

                if (area != null && level <= this.controller.ActiveCampaignData.AdventureDef.BaseNumAreas)
                {
                    var itemDef = cinematicDefPool.GetNextObject();
                    itemDef.Clear();

                    itemDef.QuestInfo = area.QuestDesc;
                    cinematicPlayHistoryDefs.Add(itemDef);
                }

                if (introCinematicSequence != null)
                {
                    var itemDef = cinematicDefPool.GetNextObject();
                    itemDef.Clear();

                    itemDef.Cinematic = introCinematicSequence;
                    cinematicPlayHistoryDefs.Add(itemDef);
                }

                // Header for base areas, and for later levels only when their boss loot was found.
                if (level <= this.controller.ActiveCampaignData.AdventureDef.BaseNumAreas || showBoss)
                {
                    var itemDef = cinematicDefPool.GetNextObject();
                    itemDef.Clear();

                    itemDef.IsAreaDef = true;
                    itemDef.AreaID = level;
                    cinematicPlayHistoryDefs.Add(itemDef);
                }
            }

            // attempt to add a Resets entry
            foreach (PlayHistoryDef definstance in HistoryDefs)
            {
                // Only the first Resets entry is used; after the final reversal it sits at the
                // top.
                if (definstance.HistoryTypeDef == PlayHistoryDef.HistoryType.Resets)
                {
                    definstance.ResetInfoInstance.ForJournal = true;
                    cinematicPlayHistoryDefs.Add(definstance);
                    break;
                }
            }

            cinematicPlayHistoryDefs.Reverse();

            // Starting at the bottom puts the highest level in view.
            playhistoryList.SetPlayHistory(cinematicPlayHistoryDefs, true);

            this.Layout();
        }

        /// <summary>
        /// Changes only the tabs' enabled state and z-order; loading data is left to the caller.
        /// The other tab goes just above the background, under listBackground. The selected tab
        /// goes above the list, so it covers the 6-pixel overlap with listBackground set in Layout.
        /// Calling it with the current tab changes nothing.
        /// </summary>
        private void SetTab(DrawableButton selectedTab, DrawableButton otherTab)
        {
            if (selectedTab == currentTab)
                return;

            selectedTab.Enabled = false;
            otherTab.Enabled = true;

            selectedTab.RemoveFromParent();
            otherTab.RemoveFromParent();

            this.addChildAt(otherTab, this.getChildIndex(background) + 1);
            this.addChildAt(selectedTab, this.getChildIndex(playhistoryList) + 1);

            currentTab = selectedTab;
        }

        private void CloseClicked()
        {
            this.Hide(false);
        }

        /// <summary>
        /// Clears IsOpen before the base hide.
        /// </summary>
        public override void Hide(bool instant = false)
        {
            IsOpen = false;
            base.Hide(instant);
        }

        /// <summary>
        /// Must run before either tab is used. It stores the controller that CinematicTabClicked
        /// reads, lays out the dialog, starts the Journal load and shows the dialog; the list fills
        /// when the server replies.
        /// </summary>
        public void Show(CrusadersGameController controller)
        {
            Active = true;
            this.parentClip.addChild(this);

            this.controller = controller;
            this.playhistoryList.SetController(controller);

            this.Layout();

            IsOpen = true;
            CinematicTabClicked();
            this.ShowDialog(null);
        }

        /// <summary>
        /// Bumps the generation so replies to earlier requests are dropped, returns current entries
        /// to the pool, and requests pages 1, 2 and so on until minNumberOfItems is covered (50
        /// gives one page, 51 gives two). Each reply is appended as it arrives, and the callback
        /// runs after each one.
        /// </summary>
        private void SetHistoryDefsFromServer(int minNumberOfItems, Action onPlayHistoryDefsSet)
        {
            waitingForResponse = true;
            int generation = ++historyRequestGeneration;
            ClearHistoryDefs();

            int pageNumber = 1;
            for (int numberLoaded = 0; numberLoaded < minNumberOfItems; numberLoaded += itemsPerPage)
            {
                ServerRequests.Instance.GetPlayHistory(pageNumber,
                    responseDict =>
                    {
                        if (generation != historyRequestGeneration)
                            return;
                        AddPageToPlayHistory(responseDict);
                        onPlayHistoryDefsSet();
                    });

                pageNumber++;
            }
        }

        /// <summary>
        /// Entries returned here are handed out again by AddPageToPlayHistory.
        /// </summary>
        private void ClearHistoryDefs()
        {
            HistoryDefs.ForEach(def => { historyDefPool.ReturnObject(def); });
            HistoryDefs.Clear();
        }

        /// <summary>
        /// A "date" value updates PlayHistoryDef's server offset. Each entry is read into a pooled
        /// def. A redeem entry with no chest amounts or no chest defs is cleared and returned to
        /// the pool instead of being added.
        /// </summary>
        private void AddPageToPlayHistory(Dictionary<string, object> details)
        {
            waitingForResponse = false;

            List<Dictionary<string, object>> pageEntries = SafeRead.ListDictStrObj(details, "entries");
            if (details.ContainsKey("date"))
            {
                PlayHistoryDef.SetServerOffset(SafeRead.GetString(details, "date"));
            }
            foreach (Dictionary<string, object> historyData in pageEntries)
            {
                var def = historyDefPool.GetNextObject();
                def.ReadData(historyData);

                if (def.RedeemInfoInstance.Active)
                {
                    if (def.RedeemInfoInstance.ChestAmounts.Count == 0 || def.RedeemInfoInstance.ChestDefs.Count == 0)
                    {
                        def.Clear();
                        historyDefPool.ReturnObject(def);
                        continue;
                    }
                }

                HistoryDefs.Add(def);
            }

            // A page shorter than 50, even an empty one, gets an end marker; LootTabClicked and
            // ShowCinematicsTab rely on it.
            if (pageEntries.Count < itemsPerPage)
            {
                var def = historyDefPool.GetNextObject();
                def.Clear();
                def.NoDataLeft = true;

                HistoryDefs.Add(def);
            }
        }

        public override void ResolutionChanged(int width, int height)
        {
            this.Layout();

            base.ResolutionChanged(width, height);
        }

        /// <summary>
        /// Uses a fixed 1000 by 600 size. The tabs sit under the title box, listBackground starts 6
        /// pixels above their bottom edge, and the list is inset 5 pixels on each side. On
        /// consoles, the bumper icons sit above the list's two ends and the tabs shift right past
        /// the left one.
        /// </summary>
        public void Layout()
        {
            this.DialogWidth = 1000;
            this.DialogHeight = 600;

            background.Layout((int)this.DialogWidth, (int)this.DialogHeight);

            cinematicsTab.SetWidth(100);
            lootTab.SetWidth(100);

            cinematicsTab.X = 30;
            cinematicsTab.Y = (background.TitleBoxHeight / 2f) + 10;

            cinematicsText.X = (cinematicsTab.Width - cinematicsText.TextWidth) / 2;
            cinematicsText.Y = (cinematicsTab.Height - cinematicsText.TextHeight) / 2 - 2;

            lootTab.X = cinematicsTab.X + cinematicsTab.Width + 10;
            lootTab.Y = cinematicsTab.Y;

            rewardsText.X = (lootTab.Width - rewardsText.TextWidth) / 2;
            rewardsText.Y = (lootTab.Height - rewardsText.TextHeight) / 2 - 2;

            this.listBackground.X = 25;
            this.listBackground.Y = cinematicsTab.Y + cinematicsTab.Height - 6;
            this.listBackground.Width = 950;
            this.listBackground.Height = background.BackgroundHeight - (background.TitleBoxHeight / 2f) - 10 - cinematicsTab.Height + 6 - 20 - 5;

            this.playhistoryList.X = this.listBackground.X + 5;
            this.playhistoryList.Y = this.listBackground.Y + 5;
            // PlayHistoryList.Layout does nothing when the size is unchanged, so repeated Layout
            // calls after data changes keep its scroll.
            this.playhistoryList.Layout((int)this.listBackground.Width - 10, (int)this.listBackground.Height - 10);

            if (GameSettings.IsConsole)
            {
                const int margin = 10;
                leftBump.X = this.listBackground.X + margin;
                leftBump.Y = this.listBackground.Y - leftBump.Height;
                cinematicsTab.X = leftBump.X + leftBump.Width + margin;
                lootTab.X = cinematicsTab.X + cinematicsTab.Width + margin;

                rightBump.X = this.listBackground.X + this.listBackground.Width - rightBump.Width - margin;
                rightBump.Y = leftBump.Y;

                bottomContextMenu.Layout((int)background.BackgroundWidth, 60);
                bottomContextMenu.X = background.X;
                bottomContextMenu.Y = background.Y + background.BackgroundHeight;
            }
        }

        public override IGamepadElement[] GetAllGamepadElements()
        {
            return base.GetAllGamepadElements();
        }

        /// <summary>
        /// Gamepad focus starts on the Journal tab.
        /// </summary>
        public override IGamepadElement GetDefaultGamepadElement()
        {
            return cinematicsTab;
        }

        /// <summary>
        /// A bumper press selects the neighbouring element in that direction and presses A on it.
        /// </summary>
        public override bool OnGamepadOwnerButton(GamepadButton button, GamepadButtonMode mode)
        {
            if (mode == GamepadButtonMode.Down)
            {
                switch (button)
                {
                    case GamepadButton.LeftBump:
                    case GamepadButton.RightBump:
                        Vector2 vector = button == GamepadButton.LeftBump ? Vector2.left : Vector2.right;
                        GamepadManager.Instance.SelectNextElement(vector);
                        GamepadManager.Instance.SelectedElement.OnGamepadButton(GamepadButton.A, GamepadButtonMode.Down);
                        return true;
                }
            }
            return base.OnGamepadOwnerButton(button, mode);
        }

        /// <summary>
        /// Releasing either stick left or right acts like a bumper. Holding it up or down scrolls
        /// the list by the stick's magnitude, positive for up.
        /// </summary>
        public override bool OnGamepadOwnerAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector)
        {
            AxisDirection direction = GamepadUtils.GetDirectionFromVector(vector);
            if (mode == GamepadAxisMode.Release)
            {
                switch (axis)
                {
                    case GamepadAxis.RightStick:
                    case GamepadAxis.LeftStick:
                        if (direction == AxisDirection.Left || direction == AxisDirection.Right)
                        {
                            var mappedVector = (direction == AxisDirection.Left) ? Vector2.left : Vector2.right;
                            GamepadManager.Instance.SelectNextElement(mappedVector);
                            if (GamepadManager.Instance.SelectedElement != null)
                                GamepadManager.Instance.SelectedElement.OnGamepadButton(GamepadButton.A, GamepadButtonMode.Down);

                            return true;
                        }
                        break;
                }
            }
            else if (mode == GamepadAxisMode.Sustain)
            {
                switch (axis)
                {
                    case GamepadAxis.RightStick:
                    case GamepadAxis.LeftStick:
                        if (direction == AxisDirection.Up || direction == AxisDirection.Down)
                        {
                            var mappedValue = direction == AxisDirection.Up ? vector.magnitude : -vector.magnitude;
                            this.playhistoryList.ScrollWindow.ScrollByGamepad(mappedValue);
                            return true;
                        }
                        break;
                }
            }
            return base.OnGamepadOwnerAxis(axis, mode, vector);
        }

        /// <summary>
        /// Bumper icons are enabled only while this dialog owns gamepad focus.
        /// </summary>
        protected override void ChangeFocusEvent(IGamepadElementOwner newOwner)
        {
            base.ChangeFocusEvent(newOwner);

            bool focus = (this == newOwner);

            leftBump.Enabled = focus;
            rightBump.Enabled = focus;
        }
    }
}
