/*
 * Shows the campaign's seated heroes as a horizontally scrolling strip in the bottom bar, with the
 * click-damage box always first and one recycled HeroBox per seated hero after it. SetHeros
 * rebuilds the pane's items from the hero list and then calls Layout, which sizes every item from
 * the panel height and places the mask, blockers, arrows and particle strip. Campaign events (new
 * heroes, loot, enchantments) add heroes to a "new star" set and rebuild the list. Opening a
 * hero's info dialog removes that hero from the set. Show and Hide attach and detach the scroll
 * input handlers, and a global mouse-move check turns HeroBox UI baking off while the pointer is
 * over the panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen.VisualEffects;
using CrusadersGame.GameChanges;
using CrusadersGame.User;
using CrusadersGame.GameScreen.UIComponents;
using UnityEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.Dialogs;
using UnityGameEngine.Utilities;
using CrusadersGame.Dialogs;

namespace CrusadersGame.GameScreen.UIComponents.BottomBar
{

    public class HeroPanel : BottomBarPanel
    {
        /// <summary>
        /// Invoked after the new-star set changes, whether a hero was added to it or removed from
        /// it, so other UI can refresh its star indicator.
        /// </summary>
        public System.Action StarPanelCallback;
        private const int heroBoxSpacing = 5;
        private CrusadersGameController gameController;
        /// <summary>
        /// Last known result of the pointer-inside test in GlobalMouseMove. HandleMouseEnter runs
        /// only when this value changes.
        /// </summary>
        private bool mouseOver = false;
        private bool hasScrollListeners = false;
        private ClickDamageBox clickDamageBox;
        /// <summary>
        /// Baking is allowed only while the mouse is outside the panel. Boxes handed out later by
        /// GetHeroBoxItem pick up this value.
        /// </summary>
        private bool allowBaking = false;
        private bool shown = false;
        /// <summary>
        /// Last size passed to Layout. SetHeros uses it to lay out again after rebuilding the
        /// items.
        /// </summary>
        private int currentWidth;
        private int currentHeight;

        private DrawableButton leftArrowButton = new DrawableButton("Button_SimpleYellow");
        private DrawableButton rightArrowButton = new DrawableButton("Button_SimpleYellow");
        private Drawable leftArrowIcon = new Drawable("Icon_ScrollArrow");
        private Drawable rightArrowIcon = new Drawable("Icon_ScrollArrow");
        private Drawable panelMask = new Drawable();

        /// <summary>
        /// Invisible (alpha 0) strips that Layout places immediately left and right of the mask.
        /// </summary>
        private Drawable leftBlocker = new Drawable();
        private Drawable rightBlocker = new Drawable();

        private ScrollPaneVHRecycling<int, Drawable> heroScrollPane = new ScrollPaneVHRecycling<int, Drawable>();
        private ScrollBar scrollPaneController = new ScrollBar();
        private int itemWidth = 175;
        private int itemHeight = 232;
        /// <summary>
        /// Not used by this class. HeroBoxes are cached per seat in heroBoxsBySeat instead.
        /// </summary>
        private ObjectPool<HeroBox,CrusadersGameController> heroBoxLargePool = new ObjectPool<HeroBox,CrusadersGameController>();
        
        /// <summary>
        /// Boxes currently handed to the scroll pane. GetHeroBoxItem adds to it and
        /// ReturnHeroBoxItem removes from it; Update and the baking toggle iterate it.
        /// </summary>
        private List<HeroBox> activeBoxes = new List<HeroBox>();

        /// <summary>
        /// One HeroBox per seat, created on first request and reused every time the pane recycles
        /// that seat's item.
        /// </summary>
        private Dictionary<int, HeroBox> heroBoxsBySeat = new Dictionary<int, HeroBox>();
        /// <summary>
        /// Heroes that should show a "new" star. Loot, enchant and new-hero events add to it;
        /// opening the hero info dialog for that hero removes it.
        /// </summary>
        private HashSet<HeroDef> showNewStarSet = new HashSet<HeroDef>();

        private VisualEffects.ParticleSystem system = new VisualEffects.ParticleSystem();

        /// <summary>
        /// Number of heroes in ShowHeroes, refreshed in Init and NewAvailableHeroes.
        /// </summary>
        int currentlyUnlockedHeroesCount;

        /// <summary>
        /// Keeps Init from subscribing to the campaign events a second time when it is called
        /// again.
        /// </summary>
        private bool eventsHooked = false;

        public HeroPanel(CrusadersGameController gameController)
            : base(gameController)
        {
            this.gameController = gameController;

            clickDamageBox = new ClickDamageBox(gameController);

            addChild(panelMask);
            // Index 0 puts the mask behind the scroll pane and every later child.
            setChildIndex(panelMask, 0);

            addChild(heroScrollPane);

            // the bmp of the button is facing left, so just flip it over.
            rightArrowButton.ScaleX *= -1;
            rightArrowIcon.ScaleX *= -1;
            rightArrowIcon.MouseEnabled = false;
            leftArrowIcon.MouseEnabled = false;

            scrollPaneController.SetScrollPane(heroScrollPane);
            scrollPaneController.Init("ScrollButtonUp", "ScrollBG", "InventoryScroller", false, 450, null, true);

            // Placeholder mask size; Layout replaces it with the real strip width.
            panelMask.GetSprite().SetAsBox(GameSettings.ScreenWidth - 65, 190, Color.blue, Color.red);
            panelMask.SetMask(3);
            panelMask.X = 30;
            panelMask.MouseWheel = true;
            // Wheel events over the mask are forwarded to the scroll bar, which does the actual
            // scrolling.
            panelMask.Events.MouseWheel += new DrawableEventDispatcher.MouseWheelEventHandler(Events_MouseWheel);

            gameController.TutorialEvents.OnTutorialOptionAdded += TutorialOptionAdded;
            gameController.TutorialEvents.OnTutorialOptionRemoved += TutorialOptionRemoved;

            heroScrollPane.OnScroll += new ScrollPaneBase.ScrollEvent(HeroScrollPane_OnScroll);

            leftBlocker.Alpha = 0;
            rightBlocker.Alpha = 0;
            addChild(leftBlocker);
            addChild(rightBlocker);

            addChild(leftArrowButton);
            addChild(rightArrowButton);
            addChild(leftArrowIcon);
            addChild(rightArrowIcon);

            // Subscribed for the lifetime of the panel, unlike the click, mouse-down and flick
            // handlers that follow Show/Hide.
            MouseUpdater.Instance.MouseMove += GlobalMouseMove;
        }

        public CrusadersGameController GameController
        {
            get
            {
                return gameController;
            }
        }

        private void GlobalMouseMove(Vector2 e)
        {
            // Only a change in the inside/outside state triggers HandleMouseEnter, so baking is
            // toggled on entry and exit rather than on every move.
            bool mouseOver = ScreenRect.Contains(e);
            if (this.mouseOver != mouseOver)
            {
                this.mouseOver = mouseOver;
                HandleMouseEnter(mouseOver);
            }
        }

        private void HandleMouseEnter(bool mouseOver)
        {
            // Turns baking off while hovered, presumably so the boxes can redraw in response to
            // the pointer, and back on once the pointer leaves.
            allowBaking = !mouseOver;
            foreach (HeroBox heroBox in activeBoxes)
            {
                heroBox.AllowUIBake(allowBaking);
            }
        }

        private void Events_MouseWheel(Drawable e, float velocity)
        {
            scrollPaneController.MouseWheel(velocity);
        }

        /// <summary>
        /// Refreshes the arrow states after any scroll. The left arrow is enabled above 3% and the
        /// right arrow below 97%, so a pane within 3% of an end counts as being at that end.
        /// </summary>
        private void HeroScrollPane_OnScroll(ScrollPaneBase s)
        {
            float scrollPercent = heroScrollPane.ScrollPercent;
            leftArrowButton.Enabled = (scrollPercent > .03f);
            leftArrowIcon.Greyscale = !leftArrowButton.Enabled;

            rightArrowButton.Enabled = (scrollPercent < .97f);
            rightArrowIcon.Greyscale = !rightArrowButton.Enabled;

            // If there are no items, or the last item's right edge is below ScrollAreaHeight, both
            // arrows are disabled and greyed, whatever the percentage.
            if (heroScrollPane.Items.Count == 0 || heroScrollPane.Items[heroScrollPane.Items.Count - 1].X + heroScrollPane.Items[heroScrollPane.Items.Count - 1].Width < heroScrollPane.ScrollAreaHeight)
            {
                leftArrowButton.Enabled = rightArrowButton.Enabled = false;
                leftArrowIcon.Greyscale = rightArrowIcon.Greyscale = true;
            }
        }

        private void TutorialOptionAdded(string option)
        {
            // IndexOf == 0 is a prefix test. It matches any option beginning with
            // "suppress_hero_unlocks", including the "_past_bw" option that SetHeros checks, so
            // the hero list is rebuilt whenever such an option appears.
            if (option.IndexOf("suppress_hero_unlocks") == 0 && activeCampaignData !=  null)
            {
                SetHeros(activeCampaignData.HeroHandler.ShowHeroes);
            }
            if (option == "no_hero_pane_scroll")
            {
                scrollPaneController.AllowScroll = false;
            }
        }

        private void TutorialOptionRemoved(string option)
        {
            // Same prefix test as in TutorialOptionAdded. Removing the option rebuilds the list
            // without the seat limit.
            if (option.IndexOf("suppress_hero_unlocks") == 0 && activeCampaignData != null)
            {
                SetHeros(activeCampaignData.HeroHandler.ShowHeroes);
            }
            if (option == "no_hero_pane_scroll")
            {
                scrollPaneController.AllowScroll = true;
            }
        }

        /// <summary>
        /// Expects Init to have run already, since activeCampaignData is read without a null check.
        /// </summary>
        public void UpdateHeroList()
        {
            SetHeros(activeCampaignData.HeroHandler.ShowHeroes);
        }

        /// <summary>
        /// Guarded by hasScrollListeners, so repeated Show calls never subscribe twice.
        /// </summary>
        private void AddScrollListeners()
        {
            if (hasScrollListeners)
                return;

            leftArrowButton.OnClick += LeftArrowButtonPressed;
            rightArrowButton.OnClick += RightArrowButtonPressed;

            MouseUpdater.Instance.MouseDown += GlobalMouseDown;
            MouseUpdater.Instance.MouseFlick += GlobalMouseFlick;

            hasScrollListeners = true;
        }

        void RightArrowButtonPressed()
        {
            ScrollToNextBox(true);
        }

        void LeftArrowButtonPressed()
        {
            ScrollToNextBox(false);
        }

        /// <summary>
        /// Moves by whole boxes. It finds the box under the left edge of the view (left arrow) or
        /// the right edge (right arrow) and scrolls so that box lines up with that edge. If less
        /// than half of it is showing, the view moves one more box width. It does nothing when
        /// scrolling is disabled or the pane is empty.
        /// </summary>
        private void ScrollToNextBox(bool wasRightButton)
        {
            if (!scrollPaneController.AllowScroll)
            {
                return;
            }

            float width = itemWidth;
            int itemCount = heroScrollPane.Items.Count;
            if (itemCount > 0)
            {
                // Every item has the same width, so the first item's width is used as the step for
                // all of them.
                width = heroScrollPane.Items[0].Width;
            }
            else
            {
                return;
            }

            // For the right arrow this is the content position at the right edge of the view: the
            // scroll offset plus the mask width.
            float scrollAmt = heroScrollPane.CurrentScrollAmount + (wasRightButton ? panelMask.Width : 0);
            int checkingIdx = 0;
            int distInto = 0;
            float count = 0;
            // Walks the items in fixed steps of one width to find the box containing scrollAmt and
            // how far into it that point lies. If no box contains it, the index and offset stay 0.
            for (int i = 0; i < itemCount; ++i)
            {
                if (scrollAmt >= count && scrollAmt < count + width)
                {
                    checkingIdx = i;
                    distInto = (int)(scrollAmt - count);
                    break;
                }
                count += width;
            }

            float halfWidth = width / 2;
            float newValue = 0, moveBy = 0;
            // Worked example with width 180, mask width 900 and offset 250. Right arrow: scrollAmt
            // 1150 lies in box 6 (1080–1260) with distInto 70, so distInFromRight is 110. newValue
            // = 1150 − 900 + 110 = 360, and since 110 > 90 no extra box is added. Left arrow:
            // scrollAmt 250 lies in box 1 with distInto 70; 70 ≤ 90, so newValue = 180 − 180 = 0.
            if (wasRightButton)
            {
                float distInFromRight = width - distInto;

                newValue = scrollAmt - panelMask.Width + distInFromRight;
                if (distInFromRight <= halfWidth)
                {
                    newValue += width;
                }
            }
            else
            {
                float distInFromLeft = distInto;
                newValue = scrollAmt - distInFromLeft;
                if (distInFromLeft <= halfWidth)
                {
                    newValue -= width;
                }
            }

            // The pixel target is turned into a fraction of the full scroll length and clamped, so
            // a target past either end stops at 0 or 1.
            float newScrollPercent = newValue / heroScrollPane.GetScrollHeight();
            newScrollPercent = Mathf.Clamp01(newScrollPercent);
            heroScrollPane.ScrollToPercent(newScrollPercent, false);
        }

        private void RemoveScrollListeners()
        {
            if (!hasScrollListeners)
                return;

            leftArrowButton.OnClick -= LeftArrowButtonPressed;
            rightArrowButton.OnClick -= RightArrowButtonPressed;

            MouseUpdater.Instance.MouseDown -= GlobalMouseDown;
            MouseUpdater.Instance.MouseFlick -= GlobalMouseFlick;

            hasScrollListeners = false;
        }

        private void GlobalMouseFlick(Vector2 e)
        {
            // Flicks and presses are ignored while any dialog is open, even when the pointer is
            // over the strip.
            if (DialogManager.Instance.ActiveDialogCount > 0)
                return;

            // Only a flick that starts over the masked strip scrolls the heroes.
            if (panelMask.ScreenRect.Contains(MouseUpdater.MousePos))
            {
                scrollPaneController.Flicked(null, e);
            }
        }

        private void GlobalMouseDown(Vector2 e)
        {
            if (DialogManager.Instance.ActiveDialogCount > 0)
                return;

            if (panelMask.ScreenRect.Contains(e))
            {
                scrollPaneController.BeginTouchScroll(null);
            }
        }
        
        /// <summary>
        /// Rebuilds the pane's item list from scratch. The click-damage box always goes first with
        /// id -1, then one item per seated hero keyed by seat ID. Each item carries its own get and
        /// return callbacks, which the recycling pane uses to create or release the drawable.
        /// </summary>
        public void SetHeros(IEnumerable<Hero> heroes)
        {
            int? lastSeatToShow = null;
            // While this tutorial option is active, any hero whose Def.ID is above 1 is skipped.
            if (gameController.TutorialActive && gameController.TutorialController.Option("suppress_hero_unlocks_past_bw"))
            {
                lastSeatToShow = 1;
            }
            heroScrollPane.ClearPane();
            heroScrollPane.AddItem(new RecycledScrollItem<int, Drawable>(
                -1,
                itemWidth + heroBoxSpacing,
                itemHeight,
                GetClickBoxItem,
                ReturnClickBoxItem
            ));

            foreach (Hero hero in heroes)
            {
                if (lastSeatToShow.HasValue && hero.Def.ID > lastSeatToShow.Value )
                {
                    continue;
                }
                // Heroes that are not in a seat get no box.
                if (!hero.InSeat)
                    continue;

                heroScrollPane.AddItem(new RecycledScrollItem<int, Drawable>(
                    hero.Def.SeatID,
                    itemWidth + heroBoxSpacing,
                    itemHeight,
                    GetHeroBoxItem,
                    ReturnHeroBoxItem
                ));
            }
            // Re-running Layout with the stored size gives the new items their scaled dimensions
            // and positions.
            Layout(currentWidth, currentHeight);

            // Called directly so the arrow states match the rebuilt list even if the pane never
            // fires a scroll event.
            HeroScrollPane_OnScroll(heroScrollPane);
        }

        public ClickDamageBox ClickDamageBox
        {
            get
            {
                return clickDamageBox;
            }
        }

        /// <summary>
        /// The single click-damage box is shared. It is recreated only if the field is null, then
        /// sized, masked and re-initialised with the current campaign's gold every time the pane
        /// requests it.
        /// </summary>
        private ClickDamageBox GetClickBoxItem(int id)
        {
            if (clickDamageBox == null)
            {
                clickDamageBox = new ClickDamageBox(gameController);
            }
            clickDamageBox.Layout(itemWidth, itemHeight);
            clickDamageBox.SetMaskedBy(panelMask, UnityGameEngine.Display.DrawableProperties.Masked.MaskType.Mask);
            clickDamageBox.Init(activeCampaignData, activeCampaignData.Gold);
            clickDamageBox.AttachChangeListener(activeCampaignData);

            return clickDamageBox;
        }

        /// <summary>
        /// Deliberately empty: the click-damage box is kept alive in the field and never pooled.
        /// </summary>
        private void ReturnClickBoxItem(Drawable item)
        {
        }

        /// <summary>
        /// Finds a box by hero Def.ID, searching only items that currently hold a HeroBox. Returns
        /// null when that hero has no box in the pane.
        /// </summary>
        private HeroBox GetHeroBox(int heroId)
        {
            foreach (RecycledScrollItem<int, Drawable> item in heroScrollPane.Items)
            {
                if (item.Clip is HeroBox)
                {
                    HeroBox heroBox = (HeroBox)item.Clip;
                    if (heroBox.Hero.Def.ID == heroId)
                    {
                        return heroBox;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Forces the not-hovered state, so baking is allowed again for every active box.
        /// </summary>
        public void GameScreenShown()
        {
            HandleMouseEnter(false);
        }

        /// <summary>
        /// Same search as GetHeroBox, but matching on Def.SeatID.
        /// </summary>
        private HeroBox GetSeatBox(int seatId)
        {
            foreach (RecycledScrollItem<int, Drawable> item in heroScrollPane.Items)
            {
                if (item.Clip is HeroBox)
                {
                    HeroBox heroBox = (HeroBox)item.Clip;
                    if (heroBox.Hero.Def.SeatID == seatId)
                    {
                        return heroBox;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Tutorial and overlay code use these lookups. Each returns null when the hero or seat has
        /// no box in the pane.
        /// </summary>
        public DrawableButton GetLevelUpButton(int heroId)
        {
            HeroBox box = GetHeroBox(heroId);
            if (box == null)
                return null;

            return box.LevelUpButton;
        }

        public UniformScaledGraphic GetHeroPortrait(int heroId)
        {
            HeroBox box = GetHeroBox(heroId);
            if (box == null)
                return null;

            return box.HeroPortrait;
        }

        public UniformScaledGraphic GetSeatPortrait(int seatId)
        {
            HeroBox box = GetSeatBox(seatId);
            if (box == null)
                return null;

            return box.HeroPortrait;
        }

        public DrawableButton GetUpgradeButton(int heroId)
        {
            HeroBox box = GetHeroBox(heroId);
            if (box == null)
                return null;

            return box.UpgradeButton;
        }
        
        /// <summary>
        /// Called by the recycling pane when a seat's item needs a drawable. The cached box for the
        /// seat is reused and registered as active. The drag callback and the change listener are
        /// attached only on first use, while the box has no Hero yet. The box is then
        /// re-initialised with whichever hero is in that seat now.
        /// </summary>
        public HeroBox GetHeroBoxItem(int seatId)
        {
            if (!heroBoxsBySeat.ContainsKey(seatId))
            {
                heroBoxsBySeat.Add(seatId, new HeroBox(gameController));
            }

            HeroBox heroBox = heroBoxsBySeat[seatId];

            activeBoxes.Add(heroBox);

            heroBox.SetMaskedBy(panelMask, UnityGameEngine.Display.DrawableProperties.Masked.MaskType.Mask);
            if (heroBox.Hero == null)
            {
                heroBox.OnBeginDragHero = BeginDragHero;
                heroBox.AttachChangeListener(activeCampaignData);
            }
            heroBox.Init(gameController, gameController.UserData.HeroHandler.GetHeroInSeat(seatId), activeCampaignData.Gold);

            heroBox.Layout(itemWidth, itemHeight);

            // A box created or reused while baking is allowed has it turned on straight away.
            // Otherwise it keeps its current state.
            if (allowBaking)
            {
                heroBox.AllowUIBake(true);
            }

            return heroBox;
        }
        /// <summary>
        /// Hero dragging is refused when the hero is blocked and the current rules say blocked
        /// heroes can't be fielded. Otherwise the pane's own drag-scrolling is stopped first, so
        /// the drag goes to the formation.
        /// </summary>
        private void BeginDragHero(Hero hero)
        {
            if (hero.Blocked)
            {
                GameRules gameRules = gameController.ActiveCampaignData.CurrentRules;
                if (gameRules.HeroesBlockedByArea != null &&
                    !gameRules.HeroesBlockedByArea.CanFieldBlockedCrusaders)
                {
                    return;
                }
            }
            scrollPaneController.StopDragging = true;
            gameController.Formation.StartDragSlot(hero);
        }

        public void StopDragging()
        {
            scrollPaneController.StopDragging = true;
        }

        /// <summary>
        /// The pane calls this when a seat's item scrolls away. The box is hidden and removed from
        /// the active list but stays in heroBoxsBySeat for reuse.
        /// </summary>
        public void ReturnHeroBoxItem(Drawable returnItem)
        {
            if ((returnItem as HeroBox) != null)
            {
                (returnItem as HeroBox).Hide();
            }

            activeBoxes.Remove((returnItem as HeroBox));
            returnItem.AllowUIBake(false);
        }

        public bool ShowNewStarSetEmpty
        {
            get {
                return showNewStarSet.Count == 0;
            }
        }

        public bool ShowStarForHero(HeroDef heroDef)
        {
            return showNewStarSet.Contains(heroDef);
        }
        /// <summary>
        /// Refreshes the hero count and rebuilds the list for the given campaign. Event handlers
        /// are attached only on the first call. The hero info dialog is also fetched and given a
        /// callback, so opening a hero's info clears that hero's star.
        /// </summary>
        public override void Init(ActiveCampaignData activeCampaignData)
        {
            base.Init(activeCampaignData);

            currentlyUnlockedHeroesCount = activeCampaignData.HeroHandler.ShowHeroes.Count();

            SetHeros(activeCampaignData.HeroHandler.ShowHeroes);

            if (!eventsHooked)
            {
                activeCampaignData.EventDispatcher.AvailableHeroesChanged += NewAvailableHeroes;
                activeCampaignData.EventDispatcher.FormationHeroClicked += FormationHeroClicked;
                activeCampaignData.EventDispatcher.HeroEnchanted += HeroEnchantedEvent;
                activeCampaignData.UserData.EventDispatcher.LootGained += LootGainedEvent;
                eventsHooked = true;
            }

            HeroInfoDialogPanel hip = (HeroInfoDialogPanel)DialogManager.Instance.GetDialog(
                typeof(HeroInfoDialogPanel).ToString(), 
                DialogManager.UseLayer.Dialogs
            );
            hip.Init(null, gameController);
            hip.heroInitCallback = HeroinfoDialogPanelInit;
        }

        /// <summary>
        /// Clears the star when the info dialog opens for a hero that has one, then rebuilds the
        /// list and notifies listeners. A null hero or an unstarred hero changes nothing.
        /// </summary>
        private void HeroinfoDialogPanelInit(Hero hero)
        {
            if (hero == null)
                return;
            if (showNewStarSet.Contains(hero.Def))
            {
                showNewStarSet.Remove(hero.Def);
                SetHeros(activeCampaignData.HeroHandler.ShowHeroes);
                if (StarPanelCallback != null)
                {
                    StarPanelCallback();
                }
            }
        }

        private void LootGainedEvent(UserData e, LootDef data)
        {
            // Only new non-trinket loot stars its owning hero.
            if (data.IsNewItem && !data.IsTrinket)
            {
                Hero hero = activeCampaignData.HeroHandler.GetHeroByID(data.HeroID);
                showNewStarSet.Add(hero.Def);
                SetHeros(activeCampaignData.HeroHandler.ShowHeroes);
                if (StarPanelCallback != null)
                {
                    StarPanelCallback();
                }
            }
        }

        private void HeroEnchantedEvent(ActiveCampaignData e, Hero data)
        {
            showNewStarSet.Add(data.Def);
            SetHeros(activeCampaignData.HeroHandler.ShowHeroes);
            if (StarPanelCallback != null) 
            {
                StarPanelCallback();
            }
        }

        /// <summary>
        /// Scrolls so the clicked hero's seat starts at the left edge. Seat 1 maps to index 0; when
        /// UISettings.LargeHeroBox is off the index is halved. Example: seat 5, width 180, total
        /// 1800 gives index 4 and a percentage of 720 / 1800 = 0.4. The width falls back to 315
        /// when the pane is empty.
        /// </summary>
        public void FormationHeroClicked(ActiveCampaignData e, Hero hero)
        {
            if (!scrollPaneController.AllowScroll)
                return;

            if (hero == null) return;

            float width = 315;
            if (heroScrollPane.Items.Count > 0)
            {
                width = heroScrollPane.Items[0].Width;
            }
            int index = hero.Def.SeatID - 1;
            if (!UISettings.LargeHeroBox)
            {
                index /= 2;
            }
            float totalWidth = heroScrollPane.GetScrollHeight();
            float newScrollPercent = index * width / (totalWidth);
            heroScrollPane.ScrollToPercent(newScrollPercent, false);
        }

        /// <summary>
        /// Brings the item at the clamped index into view with the least movement. force lets this
        /// run even when tutorial scrolling is disabled.
        /// </summary>
        public void ScrollToItemIndex(int index, bool force=false)
        {
            if (!scrollPaneController.AllowScroll && !force)
            {
                return;
            }

            index = Math.Max(0, Math.Min(heroScrollPane.Items.Count-1, index));
            
            float left = heroScrollPane.Items[index].X;
            float right = heroScrollPane.Items[index].X + heroScrollPane.Items[index].Width;

            int totalWidth = heroScrollPane.GetScrollHeight();

            // maxScrollPct puts the item's left edge at the view's left edge; minScrollPct puts
            // its right edge at the view's right edge. Example: total 2000, visible 800, item at
            // 1000–1180 gives max 0.5 and min 0.19. At 0.1 the pane scrolls to 0.19; anywhere
            // between 0.19 and 0.5 it stays put.
            float maxScrollPct = Math.Min(totalWidth, left) / totalWidth;
            float minScrollPct = Math.Max(0, right - heroScrollPane.VisibleHeight) / totalWidth;

            if (heroScrollPane.ScrollPercent > maxScrollPct)
            {
                heroScrollPane.ScrollToPercent(maxScrollPct, true);
            }
            else if (heroScrollPane.ScrollPercent < minScrollPct)
            {
                heroScrollPane.ScrollToPercent(minScrollPct, true);
            }
        }

        /// <summary>
        /// Stars every newly available hero, recounts the shown heroes, rebuilds the list and
        /// notifies StarPanelCallback.
        /// </summary>
        private void NewAvailableHeroes(ActiveCampaignData activeCampaign, List<Hero> heroes)
        {
            foreach (Hero hero in heroes)
            {
                showNewStarSet.Add(hero.Def);
            }

            currentlyUnlockedHeroesCount = activeCampaign.HeroHandler.ShowHeroes.Count();

            SetHeros(activeCampaign.HeroHandler.ShowHeroes);
            if (StarPanelCallback != null)
            {
                StarPanelCallback();
            }
        }

        /// <summary>
        /// Configures a slow upward drift of faint red circles: alpha fades in to 0.1 and back out
        /// over each 3.5 s life. It is inserted just below the scroll pane so the boxes draw over
        /// it. Layout sets the spawn area and rate afterwards.
        /// </summary>
        private void SetUpParticleSystem()
        {
            system.SpawnRate = 10;
            system.SetParticleGraphic("circle_14");
            system.ScaleJitter = .1f;
            system.BaseScale = .2f;
            system.InitialVelocity = new Vector2(0, -45);
            system.VelocityDamp = .003f;
            system.TimeToLive = 3.5f;
            system.AlphaJitter = .5f;
            system.AlphaLerp = new FloatLerpSet();
            system.AlphaLerp.Add(0, 0);
            system.AlphaLerp.Add(1, .1f);
            system.AlphaLerp.Add(0, 1);
            system.TintLerp = new ColorLerpSet();
            system.TintLerp.Add(Color.red);
            addChildAt(system, getChildIndex(heroScrollPane) - 1);
            addChildAt(system.ParticleLayer, getChildIndex(heroScrollPane) - 1);
            ParticleEffector pe = new ParticleEffector();
            pe.ParticleUpdate = (float time, VisualEffects.Particle p) => {
                p.Velocity.x += (float)Math.Sin(p.TimeAlive/p.Lifetime) * 5;
            };
        }

        private void StartParticleSystem()
        {
            system.Activate(0);
        }

        /// <summary>
        /// Scroll input is live only while the panel is shown; Hide detaches the same handlers.
        /// </summary>
        public override void Show(Drawable parentClip)
        {
            shown = true;
            AddScrollListeners();
            base.Show(parentClip);
            
        }

        public override void Hide()
        {
            shown = false;
            RemoveScrollListeners();
            base.Hide();
        }

        /// <summary>
        /// Empties the pane and resets the scroll to the start. Cached HeroBoxes and the
        /// click-damage box are kept.
        /// </summary>
        public override void Clear()
        {
            base.Clear();
            heroScrollPane.ClearPane();
            heroScrollPane.SetScrollPercent(0.0f);
        }

        /// <summary>
        /// Sizes everything from the panel height. The scale is height / 246, so a height of 246
        /// keeps boxes at HeroBox.BaseWidth × BaseHeight. The scroll strip is the width minus room
        /// for one arrow plus padding on each side. Example: width 1000 and 40-px buttons give
        /// arrowSpace 56, a strip 888 wide, and the strip placed at X 56.
        /// </summary>
        public override void Layout(int width, int height)
        {
            int MAX_GRAPHIC_WIDTH = 246;
            int MAX_GRAPHIC_HEIGHT = 244;

            float scaleWidth = (float)height / MAX_GRAPHIC_WIDTH;
            itemHeight = (int)(HeroBox.BaseHeight * scaleWidth);
            itemWidth = (int)(HeroBox.BaseWidth * scaleWidth);

            currentWidth = width;
            currentHeight = height;

            // Right edge of the furthest item. It decides whether the arrows are enabled and how
            // much empty space the particles fill.
            int maxX = 0;
            //apply height to all items in the scroll pane
            foreach (RecycledScrollItem<int, Drawable> item in heroScrollPane.Items)
            {
                item.Width = itemWidth + heroBoxSpacing;
                item.Height = itemHeight;
                if (item.GetDrawable() is HeroBox)
                {
                    ((HeroBox)item.GetDrawable()).Layout(itemWidth, itemHeight);
                }
                maxX = Math.Max(maxX, (int)(item.X + item.Width));
            }
            
            clickDamageBox.Layout(itemWidth, itemHeight);
            
            int sidePadding = 8;
            float arrowSpace = leftArrowButton.Width + sidePadding * 2;
            int greaterWidth = width - ((int)arrowSpace) * 2;
            // Saved before Init and restored afterwards, so changing size keeps the current scroll
            // position.
            float scrollPct = heroScrollPane.ScrollPercent;

            scrollPaneController.SetHeight(greaterWidth, 0, 0);
            int columns = 1;
            heroScrollPane.Init(greaterWidth, columns, true);
            heroScrollPane.UpdateItemPositions();
            heroScrollPane.X = (width - greaterWidth) / 2;
            heroScrollPane.Y = heroBoxSpacing;
            heroScrollPane.SetScrollPercent(scrollPct);

            panelMask.GetSprite().SetAsBox(greaterWidth, height, Color.blue, Color.blue);
            panelMask.X = heroScrollPane.X;
            // Each blocker takes half of whatever screen width the strip leaves over, and sits
            // against one side of the mask.
            int blockerWidth = (GameSettings.ScreenWidth - greaterWidth) / 2;
            leftBlocker.GetSprite().SetAsBox(blockerWidth, height, Color.white, Color.white);
            rightBlocker.GetSprite().SetAsBox(blockerWidth, height, Color.white, Color.white);
            leftBlocker.X = panelMask.X - leftBlocker.Width;
            leftBlocker.Y = panelMask.Y;
            rightBlocker.X = panelMask.X + panelMask.Width;
            rightBlocker.Y = panelMask.Y;

            //arrow layout
            leftArrowButton.SetHeight(51);
            rightArrowButton.SetHeight(51);
            leftArrowButton.X = sidePadding + 4;
            leftArrowButton.Y = (height - leftArrowButton.Height) / 2;
            leftArrowIcon.X = leftArrowButton.X + (leftArrowButton.Width - leftArrowIcon.Width) / 2;
            leftArrowIcon.Y = leftArrowButton.Y + (leftArrowButton.Height - leftArrowIcon.Height) / 2;


            rightArrowButton.X = width - sidePadding - 4;
            rightArrowButton.Y = leftArrowButton.Y;
            rightArrowIcon.X = rightArrowButton.X + (rightArrowButton.Width - rightArrowIcon.Width) / 2;
            rightArrowIcon.Y = rightArrowButton.Y + (rightArrowButton.Height - rightArrowIcon.Height) / 2;

            // The arrows are enabled only when the content reaches at least the mask's right edge.
            // Both arrows share this state until the next scroll event updates them separately.
            rightArrowButton.Enabled = panelMask.X + panelMask.Width <= maxX;
            leftArrowButton.Enabled = rightArrowButton.Enabled;
            rightArrowIcon.Greyscale = leftArrowIcon.Greyscale = !rightArrowButton.Enabled;

            // Empty space between the last box and the mask's right edge. Below 20 px the
            // particles stop. Otherwise they spawn across that gap along the bottom 50 px, at a
            // rate scaled to the gap's share of the mask: a 444-px gap in an 888-px mask gives 5.
            float amtAfterScroll = panelMask.X + panelMask.Width - maxX;
            if (amtAfterScroll < 20) {
                system.Deactivate();
            }
            else {
                SetUpParticleSystem();
                Rect spawnArea = new Rect(maxX, panelMask.Y + panelMask.Height - 50, amtAfterScroll, 50);
                system.SpawnShape = VisualEffects.ParticleSystem.GetBoxSpawnShape(spawnArea);
                system.SpawnRate = (amtAfterScroll / panelMask.Width) * 10;
            }
        }

        /// <summary>
        /// Divides out the game's time-scale multiplier, so box animations run at the same pace
        /// whatever the game speed: at a multiplier of 2, each box receives half the elapsed time.
        /// </summary>
        public override void Update(float timeElapsed)
        {
            timeElapsed /= gameController.Game.CurrentTimeScaleMultiplier;
            activeBoxes.ForEach(box => box.Update(timeElapsed));
        }
    }
}
