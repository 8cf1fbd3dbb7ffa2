/*
 * Runs the full-screen chest-opening screen. A left inventory panel lists chests, a pack display
 * slides up for chest packs, and an animated chest drops to a spot right of the panel and bursts
 * into cards the player flips. OpenLoot or OpenInitalLoot start chest.DropAndOpen, and the chest's
 * data callback (LootDataReceived) and mid-animation callback (ChestAnimationStarted) both feed
 * EnableChestItems; cards are dealt only after both have fired. Appear and flip callbacks move the
 * state field from WAITING to CARDS_SHOWN to CARDS_REVEALED, which unlocks Done and sometimes
 * Next, and those call FinishedViewingCards to award the deferred loot and return to IDLE. Show
 * must run before Hide, since Hide uses the controller that Show stores.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityGameEngine.Dialogs;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;
using CrusadersGame.Defs;
using CrusadersGame.Dialogs.OpenChest;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.Loot;
using CrusadersGame.User;

namespace CrusadersGame.Dialogs
{
    public class OpenChestDialog: Dialog
    {
        /// <summary>
        /// Static flag raised in Show and lowered in Hide, so it can be read without a reference to
        /// the dialog.
        /// </summary>
        public static bool IsOpen;

        /// <summary>
        /// Time for the pack display to travel its whole distance; a partial show or hide scales
        /// this by the distance left, so reversing a tween halfway takes half as long.
        /// </summary>
        private static readonly float PackShowTime = 0.4f;

        /// <summary>
        /// Where the chest starts its drop (above the top edge, y = -75) and where it lands; Layout
        /// recomputes both, and the drop spot is also where cards start and fly out from.
        /// </summary>
        protected Vector2 chestOriginVector = new Vector2();
        protected Vector2 chestDropSpot = new Vector2();

        protected DrawableButton closeButton = new DrawableButton("Button_SimpleGreen", "");
        protected Chest chest = new Chest();
        /// <summary>
        /// Cards and chest items are pooled; GetCard and GetChestChest give each item a
        /// ReturnToPool delegate, and ClearItems calls it when the item is taken off screen.
        /// </summary>
        protected ObjectPool<ChestCard> cardPool = new ObjectPool<ChestCard>();
        protected ObjectPool<ChestChest> chestPool = new ObjectPool<ChestChest>();
        /// <summary>
        /// Items from the current chest in deal order; index i pairs with cardPositions[i], and the
        /// count drives layout, flip completion and gamepad navigation.
        /// </summary>
        protected List<ChestItem> activeChestItems = new List<ChestItem>();
        public Drawable background = new Drawable(780);
        /// <summary>
        /// Solid black box sized to the screen in Layout and added first, so it draws beneath
        /// everything else in the dialog.
        /// </summary>
        private Drawable backgroundBlocker = new Drawable();
        public enum State
        {
            IDLE,
            CHEST_SHOWN,
            CARDS_SHOWN,
            CARDS_REVEALED,
            WAITING
        }
        public State state;
        /// <summary>
        /// Initial loot to present, at most six entries after SetInitalLoot; when not null,
        /// FinishSlide opens it as a present chest.
        /// </summary>
        private List<UserLootHandler.ChestLootDetails> lootSource;
        /// <summary>
        /// Width of the left strip reserved for the inventory panel; the chest, cards, pack display
        /// and buttons are centred in the space to its right.
        /// </summary>
        public readonly int InventoryPanelWidth = 180;
        private OpenChestInventoryPanel inventoryPanel;
        private ChestPackDisplay packDisplay = new ChestPackDisplay();
        private DrawableButton doneButton = new DrawableButton("Button_SimpleBlue", "Done");
        private DrawableButton nextButton = new DrawableButton("Button_SimpleBlue", "Next Chest");
        /// <summary>
        /// On console these wrappers replace the plain Done and Next buttons on screen, and
        /// LayoutDoneButtons centres them over those buttons.
        /// </summary>
        private ConsoleButton doneButtonConsole = new ConsoleButton();
        private ConsoleButton nextButtonConsole = new ConsoleButton();
        private CrusadersGameController controller;
        /// <summary>
        /// Game time-scale multiplier in effect when the dialog opened, reapplied in Hide.
        /// </summary>
        private float closeTimeScale = 1.0f;

        public enum PackDisplayMode
        {
            Hidden,
            Hiding,
            Shown,
            Showing,
        }

        /// <summary>
        /// 0 means the pack display is fully off-screen below, 1 fully shown; UpdatePackDisplayY
        /// interpolates between the two positions with it.
        /// </summary>
        float packDisplayShowFactor;
        /// <summary>
        /// Showing and Hiding last while packDisplayShowTween runs; the tween's OnFinish switches
        /// to Shown or Hidden.
        /// </summary>
        PackDisplayMode packDisplayMode;
        private SimpleTween packDisplayShowTween = new SimpleTween();

        /// <summary>
        /// Loot from the last chest opened; it is only handed to the loot handler in
        /// FinishedViewingCards, once the player is done with the cards.
        /// </summary>
        List<UserLootHandler.ChestLootDetails> lootToAwardAfterViewing = new List<UserLootHandler.ChestLootDetails>();

        /// <summary>
        /// Child order sets draw order: blocker, background, inventory panel, pack display, then
        /// the buttons on top. Done and Next are added here, but Show removes them again until
        /// every card is flipped. On console the close button is dropped, A and Y wrappers stand in
        /// for Done and Next, and a bottom context menu shows A as select.
        /// </summary>
        public OpenChestDialog(Drawable parentClip)
            : base(parentClip)
        {
            DialogWidth = GameSettings.ScreenWidth;
            DialogHeight = GameSettings.ScreenHeight;

            inventoryPanel = new OpenChestInventoryPanel(this);

            addChild(backgroundBlocker);
            addChild(background);
            addChild(inventoryPanel);
            addChild(packDisplay);
            addChild(closeButton);
            addChild(doneButton);
            addChild(nextButton);

            closeButton.UseDropShadow = true;
            closeButton.DropShadowTint = GameUtils.UIConstants.ButtonColors.GreenShadow;
            closeButton.SetWidth(75);
            closeButton.SetHeight(75);
            closeButton.MatchTextSize = false;
            closeButton.SetButtonText("Close", "Tiamat16", "left", 1.0f);
            closeButton.OnClick = CloseClicked;

            doneButton.UseDropShadow = true;
            doneButton.DropShadowTint = GameUtils.UIConstants.ButtonColors.BlueShadow;
            doneButton.SetWidth(100);
            doneButton.SetHeight(50);
            doneButton.MatchTextSize = false;
            doneButton.SetButtonText("Done", "Tiamat16", "left", 1.0f);
            doneButton.OnClick = DoneButtonClicked;

            nextButton.UseDropShadow = true;
            nextButton.DropShadowTint = GameUtils.UIConstants.ButtonColors.BlueShadow;
            nextButton.SetWidth(100);
            nextButton.SetHeight(50);
            nextButton.MatchTextSize = false;
            nextButton.SetButtonText("Next Chest", "Tiamat16", "left", 1.0f);
            nextButton.OnClick = NextButtonClicked;

            // The chest reports back three times: when loot data arrives, midway through its burst
            // animation, and when the animation ends.
            chest.OnDataAcquired = LootDataReceived;
            chest.OnExplosionMidWay = ChestAnimationStarted;
            chest.OnAnimationCompleted = ChestAnimationComplete;

            // Background scaling in Layout only applies once the graphic is loaded, so Layout runs
            // again when loading finishes.
            background.OnGraphicLoaded += Background_OnGraphicLoaded;

            packDisplay.OnClose += ClosedChestPackDisplay;
            packDisplay.OnOpenChest += OpenChestPackChest;

            // Subscribed for the dialog's whole life; CheckStoreHidden only reacts to the shop
            // closing.
            DialogManager.Instance.DialogTransitioned += CheckStoreHidden;

            if(GameSettings.IsConsole)
            {
                removeChild(closeButton);

                doneButtonConsole.Init(new ConsoleButtonData(GamepadButton.A, "$Done", "Tiamat22"));
                nextButtonConsole.Init(new ConsoleButtonData(GamepadButton.Y, "$Next", "Tiamat22"));

                SetBottomContextMenu(new ConsoleButtonData[] { GetCMBData(GamepadButton.A, "$Select", "Tiamat22") }, true);
                addChild(bottomContextMenu);
            }
        }

        /// <summary>
        /// Mirrors the close button, which is disabled from the moment a chest starts opening until
        /// FinishedViewingCards.
        /// </summary>
        public bool AllowClose { get { return closeButton.Enabled; } }
        /// <summary>
        /// Number of chests to open at once chosen in the inventory panel; for a non-pack chest any
        /// value other than 1 takes the bulk path in SidebarChestClicked.
        /// </summary>
        public int ChestOpenMultiplier { get { return inventoryPanel.MultipleChestButton.Multiplier; } }
        public bool ReadyToOpen { get { return state == State.IDLE; } }

        /// <summary>
        /// Runs DialogAvailableChanged when the shop dialog finishes hiding while this dialog is
        /// active, such as after a visit started from VisitShopClicked.
        /// </summary>
        void CheckStoreHidden(string className, DialogManager.TransitionType transition)
        {
            if(Active && className == "ShopDialog" && transition == DialogManager.TransitionType.Hidden)
            {
                DialogAvailableChanged();
            }
        }

        /// <summary>
        /// Positions everything for a width × height screen. Example at 1280 × 720: showcaseWidth =
        /// min(750, 1100) = 750 and packDisplay.X = 180 + 350 / 2 = 355; chestOriginVector.x = 1100
        /// / 2 + 180 = 730 using integer division, and chestDropSpot = (730, 400).
        /// </summary>
        public void Layout(int width, int height)
        {
            DialogWidth = width;
            DialogHeight = height;
            inventoryPanel.Layout(InventoryPanelWidth, height);

            int showcaseWidth = System.Math.Min(750, width - InventoryPanelWidth);

            packDisplay.Layout(showcaseWidth, 550);
            packDisplay.X = InventoryPanelWidth + (width - InventoryPanelWidth - showcaseWidth) / 2.0f;
            // Rerun here so the pack display keeps its current show factor after a resize.
            UpdatePackDisplayY();

            backgroundBlocker.GetSprite().SetAsBox(width, height, Color.black, Color.black);

            closeButton.X = width - closeButton.Width - 5;
            closeButton.Y = height - closeButton.Height - 5;

            LayoutDoneButtons();

            chestOriginVector.x = (width - InventoryPanelWidth) / 2 + InventoryPanelWidth;
            chestOriginVector.y = -75f;
            chestDropSpot.x = chestOriginVector.x;
            chestDropSpot.y = height / 2 + 40;

            // Scales the background so its pixel (954, 729) lands on chestDropSpot, with the scale
            // taken from the room below the drop spot over 470. Example at 1280 × 720: scale =
            // (720 - 400) / 470 ≈ 0.681, that pixel maps to (649.5, 496.3), so the background is
            // placed at (80.5, -96.3).
            if(background.Graphic.LoadStatus == GraphicDef.LoadState.Loaded)
            {
                background.ScaleX = 1f;
                background.ScaleY = 1f;
                background.X = 0f;
                background.Y = 0f;

                float scaleRatioX = (height - chestDropSpot.y) / 470;
                float scaleRatioY = (width - chestDropSpot.x) / 720;
                float scaleRatio = scaleRatioX;

                Vector2 originalOrigin = new Vector2(954 * scaleRatio, 729 * scaleRatio);
                Vector2 offPoint = originalOrigin - chestDropSpot;

                background.X = -offPoint.x;
                background.Y = -offPoint.y;
                background.ScaleX = scaleRatio;
                background.ScaleY = scaleRatio;
            }

            // On console the panel is pushed in by the unsafe side margin, and the context menu, a
            // quarter of the screen wide, is pinned bottom-right inside the safe area.
            if(GameSettings.IsConsole)
            {
                inventoryPanel.X = GameSettings.UnsafeSpaceSide;
                
                bottomContextMenu.Layout(GameSettings.ScreenWidth / 4, 60);
                int safeX = GameSettings.ScreenWidth - GameSettings.UnsafeSpaceSide;
                bottomContextMenu.X = GameSettings.ScreenWidth - GameSettings.UnsafeSpaceSide - GameSettings.ScreenWidth / 4;
                bottomContextMenu.Y = GameSettings.ScreenHeight - GameSettings.UnsafeSpaceEnd - bottomContextMenu.Height;
            }
        }

        /// <summary>
        /// Opens the dialog for a controller, optionally with initial loot to present once the
        /// slide-in finishes. The game's time scale is multiplied by the reciprocal of its current
        /// multiplier: with a multiplier of 4 it is scaled by 0.25, and Hide scales it by 4 again.
        /// </summary>
        public void Show(CrusadersGameController controller, List<UserLootHandler.ChestLootDetails> initalLootSource = null)
        {
            // Clears the chest from any previous session so Next and pack reopening do not act on
            // it.
            currentChestType = null;
            currentChestPack = null;
            this.controller = controller;

            controller.Pause(false);
            closeTimeScale = controller.Game.CurrentTimeScaleMultiplier;
            controller.Game.TimeScaleMult(1.0f / controller.Game.CurrentTimeScaleMultiplier);

            Active = true;
            // Splits the loot into a first batch of six and a queued remainder before anything
            // reads lootSource.
            SetInitalLoot(initalLootSource);

            UpdateSidebar();

            // Done and Next stay hidden until CardFlipped finds every card turned.
            doneButton.Enabled = false;
            nextButton.Enabled = false;
            removeChild(doneButton);
            removeChild(nextButton);
            if(GameSettings.IsConsole)
            {
                removeChild(doneButtonConsole);
                removeChild(nextButtonConsole);
            }

            Layout(GameSettings.ScreenWidth, GameSettings.ScreenHeight); // This will reset button locations

            inventoryPanel.StartParticleSystem();

            // Factor 0 puts the pack display at ScreenHeight + 50, below the screen.
            packDisplayShowFactor = 0;
            UpdatePackDisplayY();
            packDisplayMode = PackDisplayMode.Hidden;

            IsOpen = true;
            ShowDialog();
        }

        /// <summary>
        /// Only hides the pack display when it is fully shown; a close request during a tween is
        /// ignored.
        /// </summary>
        void ClosedChestPackDisplay()
        {
            if(packDisplayMode == PackDisplayMode.Shown)
            {
                HidePackDisplay();
            }
        }

        /// <summary>
        /// Opens the next chest of currentChestPack; reached from the pack display's open event and
        /// from NextButtonClicked. It acts when the pack display is fully shown or when the dialog
        /// is idle or showing revealed cards, and does nothing without a current pack.
        /// </summary>
        void OpenChestPackChest()
        {
            if (packDisplayMode == PackDisplayMode.Shown || state == State.CARDS_REVEALED || state == State.IDLE)
            {
                if(currentChestPack != null)
                {
                    OpenLoot(currentChestPack.ChestType, currentChestPack);
                }
            }
        }

        /// <summary>
        /// Tweens the show factor from its current value up to 1 over the remaining fraction of
        /// PackShowTime: from 0.25 that is 0.75 × 0.4 = 0.3. Stop is called first so a hide still
        /// running does not keep moving the display, and OnFinish is replaced so only this tween
        /// sets the final mode.
        /// </summary>
        public void ShowPackDisplay()
        {
            packDisplayShowTween.Stop();
            packDisplayShowTween.Init(PackDisplayTweenY, SimpleTween.EaseLinear, packDisplayShowFactor, 1f, (1 - packDisplayShowFactor) * PackShowTime);
            packDisplayMode = PackDisplayMode.Showing;
            packDisplayShowTween.OnFinish = () => { packDisplayMode = PackDisplayMode.Shown; };
        }

        /// <summary>
        /// Mirror of ShowPackDisplay toward 0: from 0.25 it takes 0.25 × 0.4 = 0.1, and from 0 the
        /// duration is 0.
        /// </summary>
        public void HidePackDisplay()
        {
            packDisplayShowTween.Stop();
            packDisplayShowTween.Init(PackDisplayTweenY, SimpleTween.EaseLinear, packDisplayShowFactor, 0f, packDisplayShowFactor * PackShowTime);
            packDisplayMode = PackDisplayMode.Hiding;
            packDisplayShowTween.OnFinish = () => { packDisplayMode = PackDisplayMode.Hidden; };
        }

        void PackDisplayTweenY(float v)
        {
            packDisplayShowFactor = v;
            UpdatePackDisplayY();
        }

        /// <summary>
        /// Linear blend between a hidden spot 50 below the screen and a shown spot where Y plus
        /// GetCenterY() meets the Done button's vertical middle, never above y = 10. At exactly 0.5
        /// the display sits halfway, but IsPastHalfwayDisplayed only turns true strictly above 0.5.
        /// </summary>
        void UpdatePackDisplayY()
        {
            float hidden = GameSettings.ScreenHeight + 50;
            float shown = Math.Max(10f, doneButton.Y + doneButton.Height * 0.5f - packDisplay.GetCenterY());

            packDisplay.Y = hidden * (1f - packDisplayShowFactor) + shown * packDisplayShowFactor;

            if(packDisplayShowFactor > 0.5f)
            {
                packDisplay.IsPastHalfwayDisplayed = true;
            }
            else
            {
                packDisplay.IsPastHalfwayDisplayed = false;
            }
        }

        void Background_OnGraphicLoaded(Drawable obj)
        {
            Layout(GameSettings.ScreenWidth, GameSettings.ScreenHeight);
        }

        /// <summary>
        /// Undoes what Show set up: the static flag, game speed and pause, the particles, any
        /// twitch window (its OnClose runs first), and the pooled card items. Needs Show to have
        /// run, since it uses the stored controller.
        /// </summary>
        public override void Hide(bool instant = false)
        {
            packDisplayShowTween.Stop();
            OpenChestDialog.IsOpen = false;
            base.Hide(instant);
            controller.Game.TimeScaleMult(closeTimeScale);
            controller.Resume(false);
            inventoryPanel.StopParticleSystem();
            if(twitchWindow != null)
            {
                if (twitchWindow.OnClose != null)
                    twitchWindow.OnClose();
                twitchWindow = null;
            }
            ClearItems();
        }

        /// <summary>
        /// Reloads the chest list from the user's chest handler; called after each round so the
        /// panel shows the counts as they stand.
        /// </summary>
        public void UpdateSidebar()
        {
            inventoryPanel.ChestPanel.Init(CrusadersGame.User.UserData.Instance.ChestHandler);
        }

        /// <summary>
        /// Gate for dealing cards: "data" and "chest" each clear one flag, and ShowCards runs on
        /// whichever call clears the second, so the chest animation and the loot response may
        /// arrive in either order. Any other source string clears nothing but still calls ShowCards
        /// if both flags are already clear.
        /// </summary>
        public void EnableChestItems(string source)
        {
            if (source == "data")
                waitingOnData = false;
            if (source == "chest")
                waitingOnAnimation = false;

            if(!waitingOnData && !waitingOnAnimation)
            {
                ShowCards();
            }
        }

        /// Loot Chest

        bool waitingOnData = false;
        /// <summary>
        /// Both flags are set together when a chest starts opening and cleared one at a time by
        /// EnableChestItems; waitingOnAnimation also keeps console prompts disabled in
        /// ChangeFocusEvent.
        /// </summary>
        bool waitingOnAnimation = false;

        /// <summary>
        /// Kept across Next so the same chest type or pack can be opened again;
        /// FinishedViewingCards(false) clears the type.
        /// </summary>
        ChestTypeDef currentChestType = null;
        UserChestHandler.ChestPack currentChestPack = null;
        /// <summary>
        /// Invoked by ShowCards right after dealing starts, and kept until the next OpenLoot
        /// replaces it.
        /// </summary>
        private Action extraCardsShownCallback = null;

        private const int horizontalGap = 50;
        private const int verticalGap = 50;

        /// <summary>
        /// Starts an animated single-chest open. The chest is inserted just above the background,
        /// so the inventory panel, pack display, buttons and later cards draw over it. A pack
        /// initialises the chest from the pack, otherwise from the type; the loot arrives later
        /// through the chest's OnDataAcquired. The close button stays disabled until the cards are
        /// dismissed.
        /// </summary>
        public void OpenLoot(ChestTypeDef type, UserChestHandler.ChestPack pack, Action ExtraCardsShownCallback = null)
        {
            HidePackDisplay();

            currentChestType = type;
            currentChestPack = pack;
            extraCardsShownCallback = ExtraCardsShownCallback;

            closeButton.Enabled = false;
            addChildAt(chest, getChildIndex(background) + 1);
            if (pack != null)
            {
                chest.Init(pack);
            }
            else
            {
                chest.Init(type);
            }

            SoundPlayer.Instance.PlaySound(205, 0.5f);

            waitingOnAnimation = true;
            waitingOnData = true;
            state = State.WAITING;

            controller.TutorialEvents.FireChestOpened(type);

            chest.DropAndOpen(chestDropSpot, chestOriginVector);
        }

        /// <summary>
        /// Keeps at most six entries in lootSource, matching the six card slots UpdateCardPositions
        /// lays out, and queues the rest in restOfLoot for DoneButtonClicked. Example: 14 entries
        /// leave 0–5 in lootSource and 6–13 in restOfLoot; the next round takes 6–11 and leaves
        /// 12–13. With null or six or fewer entries, restOfLoot is just emptied.
        /// </summary>
        public void SetInitalLoot(List<UserLootHandler.ChestLootDetails> lootToShow)
        {
            restOfLoot.Clear();
            if(lootToShow != null)
            {
                if(lootToShow.Count > 6)
                {
                    var theRest = lootToShow.GetRange(6, lootToShow.Count - 6);
                    restOfLoot.AddRange(theRest.ToList());
                    lootToShow = lootToShow.GetRange(0, 6);
                }
            }

            lootSource = lootToShow;
        }

        List<UserLootHandler.ChestLootDetails> restOfLoot = new List<UserLootHandler.ChestLootDetails>();

        /// <summary>
        /// Presents lootSource as a "PresentChest" with the same drop-and-open flow as OpenLoot,
        /// but without setting a chest type or pack and without firing the tutorial event.
        /// </summary>
        public void OpenInitalLoot()
        {
            HidePackDisplay();

            addChild(chest);

            chest.Init(lootSource, "PresentChest");
            closeButton.Enabled = false;

            waitingOnAnimation = true;
            waitingOnData = true;
            chest.DropAndOpen(chestDropSpot, chestOriginVector);

            state = State.WAITING;
        }

        /// <summary>
        /// Builds one card per loot entry, replacing the previous chest's items. An "equip" card is
        /// given the enchant its item would have after disenchanting: the Enchant of the hero's
        /// current item in that slot (0 if there is no hero or item) plus CardDisenchantPoints (0
        /// if null), so 3 + 2 = 5. Other cards get null.
        /// </summary>
        public void LootDataReceived(List<UserLootHandler.ChestLootDetails> loot)
        {
            // Awarding is deferred; this list is handed to the loot handler in
            // FinishedViewingCards.
            lootToAwardAfterViewing = loot;

            ClearItems();

            foreach(UserLootHandler.ChestLootDetails foo in loot)
            {
                ChestCard card = GetCard();
                // Each card starts invisible on the drop spot so Appear moves it out of the chest.
                InitializeChestItem(card);
                card.otherChests = loot;
                double? enchantPointsAfterDisenchant = null;

                if (foo.CardLootAction.Equals("equip"))
                {
                    enchantPointsAfterDisenchant = 0;
                    double? oldEnchant = 0;
                    var heroForThisCard = controller.ActiveCampaignData.HeroHandler.GetHeroByID(foo.CardHeroID);
                    if (heroForThisCard != null)
                    {
                        var oldLootInThisSlot = heroForThisCard.GetLootBySlotID(foo.CardSlotID);
                        if (oldLootInThisSlot != null)
                        {
                            oldEnchant = oldLootInThisSlot.Enchant;
                        }
                    }

                    enchantPointsAfterDisenchant = (oldEnchant)+(foo.CardDisenchantPoints ?? 0);
                }
                
                card.Init(foo, false, enchantPointsAfterDisenchant);
            }

            EnableChestItems("data");
        }

        public void ChestAnimationStarted()
        {
            EnableChestItems("chest");
        }

        public void ChestAnimationComplete()
        {
        }

        /// <summary>
        /// Takes a card from the pool and tracks it as active; the ReturnToPool delegate captures
        /// this card, so ClearItems returns the right instance.
        /// </summary>
        public ChestCard GetCard()
        {
            Debug.Log("Getting Card");
            ChestCard card = cardPool.GetNextObject();
            card.ReturnToPool = delegate { cardPool.ReturnObject(card); };

            activeChestItems.Add(card);

            return card;
        }

        public ChestChest GetChestChest()
        {
            ChestChest chest = chestPool.GetNextObject();
            chest.ReturnToPool = delegate { chestPool.ReturnObject(chest); };

            activeChestItems.Add(chest);

            return chest;
        }

        protected List<Vector3> cardPositions = new List<Vector3>();

        private ObjectPool<SimpleTimer> showCardTimers = new ObjectPool<SimpleTimer>();

        /// <summary>
        /// Builds slots around chestDropSpot from the first item's size. The count blocks stack: 3,
        /// 5 and 6 or more items start from the three-slot row, and 5 and 6 or more then add their
        /// own slots, giving 1, 2, 3, 4, 5 or 6 positions. Example with 150 × 200 cards and drop
        /// spot (730, 400): centre slot at (730, 400 - 100 - 100) = (730, 200), and wings one card
        /// width plus 50 to each side and 50 lower, at (530, 250) and (930, 250).
        /// </summary>
        protected void UpdateCardPositions()
        {
            cardPositions.Clear();
            Vector3 originalPosition = new Vector3();
            Vector3 currentPosition = new Vector3();

            float width = 0f;
            float height = 0f;


            if (activeChestItems.Count == 1)
            {
                Debug.Log("Showing 1 card?");
                width = activeChestItems[0].GetWidth();
                height = activeChestItems[0].GetHeight();
                currentPosition.x = chestDropSpot.x;
                currentPosition.y = chestDropSpot.y - height / 2 - 100;
                cardPositions.Add(currentPosition);
            }
            if (activeChestItems.Count == 2)
            {
                width = activeChestItems[0].GetWidth();
                height = activeChestItems[0].GetHeight();
                currentPosition.x = chestDropSpot.x;
                currentPosition.y = chestDropSpot.y - height / 2 - 100;
                originalPosition.x = currentPosition.x - width - 50;
                originalPosition.y = chestDropSpot.y - height / 2 - 50;
                cardPositions.Add(originalPosition);
                originalPosition.x = currentPosition.x + width + 50;
                cardPositions.Add(originalPosition);
            }
            if (activeChestItems.Count >= 3 && activeChestItems.Count != 4)
            {
                width = activeChestItems[0].GetWidth();
                height = activeChestItems[0].GetHeight();
                currentPosition.x = chestDropSpot.x;
                currentPosition.y = chestDropSpot.y - height / 2 - 100;
                originalPosition.x = currentPosition.x - width - 50;
                originalPosition.y = chestDropSpot.y - height / 2 - 50;
                cardPositions.Add(originalPosition);
                cardPositions.Add(currentPosition);
                originalPosition.x = currentPosition.x + width + 50;
                cardPositions.Add(originalPosition);
            }
            if (activeChestItems.Count == 4)
            {
                width = activeChestItems[0].GetWidth();
                height = activeChestItems[0].GetHeight();
                currentPosition.x = chestDropSpot.x;
                currentPosition.y = chestDropSpot.y - height / 2 - 100;
                originalPosition.x = currentPosition.x - width - 50;
                originalPosition.y = chestDropSpot.y - height / 2 - 50;
                cardPositions.Add(originalPosition);
                originalPosition.x = currentPosition.x + width + 50;
                cardPositions.Add(originalPosition);
                originalPosition.x = cardPositions[0].x;
                originalPosition.y = chestDropSpot.y + height / 2 + 25;
                cardPositions.Add(originalPosition);
                originalPosition.x = cardPositions[1].x;
                cardPositions.Add(originalPosition);
            }
            // Builds on the three-slot row above: two slots below, the first half a card-plus-gap
            // left of centre and the next one item Width plus 50 to its right. With the example
            // sizes: (630, 525) and (830, 525).
            if (activeChestItems.Count == 5)
            {
                originalPosition.x = currentPosition.x - ((width + 50) / 2);
                originalPosition.y = chestDropSpot.y + height / 2 + 25;
                cardPositions.Add(originalPosition);
                originalPosition.x = originalPosition.x + activeChestItems[0].Width + 50;
                cardPositions.Add(originalPosition);
            }
            // Also builds on the three-slot row: two lower slots under the wings at dropY + height
            // / 2, and one under the centre 25 lower still; with the example sizes (530, 500),
            // (930, 500) and (730, 525). A seventh or later item gets no slot, and ShowCards does
            // not deal it.
            if (activeChestItems.Count >= 6)
            {
                originalPosition.x = currentPosition.x - width - 50;
                originalPosition.y = chestDropSpot.y + height / 2 + 25 - 25;
                cardPositions.Add(originalPosition);
                originalPosition.x = currentPosition.x + width + 50;
                cardPositions.Add(originalPosition);
                originalPosition.x = currentPosition.x;
                originalPosition.y = chestDropSpot.y + height / 2 + 50 - 25;
                cardPositions.Add(originalPosition);
            }

        }

        /// <summary>
        /// Deals the cards into their slots. With no items the round finishes at once without
        /// waiting for flips. Only min(items, slots) cards are dealt, and maxShowCards is the count
        /// CardShown waits for.
        /// </summary>
        public void ShowCards()
        {
            cardsShown = true;

            UpdateCardPositions();

            if(activeChestItems.Count == 0)
            {
                // Nothing to view, so carry on into it
                FinishedViewingCards(false);
                return;
            }

            maxShowCards = Math.Min(activeChestItems.Count, cardPositions.Count);

            for (int i = 0; i < maxShowCards; i++)
            {
                ShowCard(activeChestItems[i], cardPositions[i]);
            }

            Debug.LogWarning("Could call extra callback");
            if(extraCardsShownCallback != null)
            {
                extraCardsShownCallback();
            }
        }   

        /// <summary>
        /// Adds the item to the display and animates it from the drop spot to its slot; the flip
        /// callback is wired through a ChestCard cast.
        /// </summary>
        void ShowCard(ChestItem item, Vector3 position)
        {
            addChild(item);
            item.Appear(position, chestDropSpot, CardShown, 0.2f);
            ((ChestCard)item).OnFlip = CardFlipped;
        }

        private bool cardsShown = false;
        private bool openingCards = false;
        private int maxShowCards = 0;
        private int shownCards = 0;
        private int flippedCards = 0;

        /// <summary>
        /// Counts finished appear animations; once maxShowCards have landed, every active item gets
        /// CanShow and the state moves to CARDS_SHOWN. The counter resets here so the next chest
        /// starts from zero.
        /// </summary>
        public void CardShown(ChestItem item)
        {
            shownCards++;

            if (shownCards >= maxShowCards)
            {
                foreach (ChestItem chest in activeChestItems)
                {
                    chest.CanShow = true;
                }

                shownCards = 0;
                state = State.CARDS_SHOWN;

                if (GameSettings.IsConsole)
                {
                    GamepadManager.Instance.RefreshOwner(GamepadManager.SelectionType.Default);
                }
            }
        }

        /// <summary>
        /// Loot from "equip" cards flipped this round; the equipped events fire in
        /// FinishedViewingCards, not at flip time.
        /// </summary>
        List<LootDef> newEquippedLoot = new List<LootDef>();

        /// <summary>
        /// Shiny and disenchant events fire on each flip, and a non-empty FlipMessage opens a
        /// message box. When the flip count reaches the active item count, Done appears, plus Next
        /// if the current pack has chests left or, with no pack, the user still holds non-pack
        /// chests of the current type.
        /// </summary>
        private void CardFlipped(ChestItem item)
        {
            if(item is ChestCard)
            {
                ChestCardDef def = ((ChestCard)item).GetLootDef();
                if(def != null)
                {
                    if (def.CardEffectSource is LootDef)
                    {
                        if (def.CardShininess == Shininess.Shiny)
                        {
                            controller.ActiveCampaignData.EventDispatcher.FireShinyLootShown((LootDef)def.CardEffectSource);
                        }

                        if (def.CardLootAction.Equals("disenchant"))
                        {
                            controller.ActiveCampaignData.EventDispatcher.FireLootEnchanted((LootDef)def.CardEffectSource);
                        }
                        else if (def.CardLootAction.Equals("equip"))
                        {
                            newEquippedLoot.Add((LootDef)def.CardEffectSource);
                        }

                        if (def.FlipMessage != string.Empty)
                        {
                            GameDialogs.Instance.ShowPrettyMessageBox(def.FlipMessage, "Great", string.Empty, null, null, false);
                        }
                    }
                }
            }

            flippedCards++;
            if(flippedCards >= activeChestItems.Count) // can never be greater than
            {
                state = State.CARDS_REVEALED;

                doneButton.Enabled = true;
                addChild(doneButton);

                if (GameSettings.IsConsole)
                {
                    removeChild(doneButton);
                    addChild(doneButtonConsole);
                }

                if (currentChestPack != null)
                {
                    if (currentChestPack.ChestsRemaining > 0)
                    {
                        nextButton.Enabled = true;
                        addChild(nextButton);
                        if(GameSettings.IsConsole)
                        {
                            removeChild(nextButton);
                            addChild(nextButtonConsole);
                        }
                        LayoutDoneButtons();
                    }
                }
                else if (currentChestType != null && controller.UserData.ChestHandler.GetChestCount(currentChestType.ID, UserChestHandler.PackMode.NonPackChests) > 0)
                {
                    nextButton.Enabled = true;
                    addChild(nextButton);
                    if (GameSettings.IsConsole)
                    {
                        removeChild(nextButton);
                        addChild(nextButtonConsole);
                    }
                    LayoutDoneButtons();
                }
            }
        }

        /// <summary>
        /// Centres Done, with Next 15 below it, in the space right of the inventory panel, and
        /// centres the pair vertically; Next counts toward the height only when it or its console
        /// wrapper is on screen. Example at 1280 × 720: X = 180 + (1280 - 180 - 100) / 2 = 680, and
        /// with only Done, Y = (720 - 50) / 2 = 335.
        /// </summary>
        void LayoutDoneButtons()
        {
            float totalHeight = doneButton.Height;
            if (nextButton.HasParent || nextButtonConsole.HasParent)
            {
                totalHeight += nextButton.Height + 15;
            }

            doneButton.X = InventoryPanelWidth + (GameSettings.ScreenWidth - InventoryPanelWidth - doneButton.Width) / 2;
            doneButton.Y = (GameSettings.ScreenHeight - totalHeight) / 2;

            nextButton.X = InventoryPanelWidth + (GameSettings.ScreenWidth - InventoryPanelWidth - nextButton.Width) / 2;
            nextButton.Y = doneButton.Y + doneButton.Height + 15;

            if(GameSettings.IsConsole)
            {
                doneButtonConsole.X = doneButton.X + (doneButton.Width - doneButtonConsole.Width) / 2;
                doneButtonConsole.Y = doneButton.Y + (doneButton.Height - doneButtonConsole.Height) / 2;
                nextButtonConsole.X = nextButton.X + (nextButton.Width - nextButtonConsole.Width) / 2;
                nextButtonConsole.Y = nextButton.Y + (nextButton.Height - nextButtonConsole.Height) / 2;
            }
        }

        /// <summary>
        /// Ends a round: awards the deferred loot, fires the equipped events, resets flip counting
        /// and returns to IDLE with only Close enabled. With openingNextChest true the chest type,
        /// items and overlay are left alone because the caller opens another chest straight away.
        /// Otherwise items go back to their pools, and a pack with chests left brings the pack
        /// display back up.
        /// </summary>
        public void FinishedViewingCards(bool openingNextChest)
        {
            CrusadersGame.User.UserData.Instance.LootHandler.AddChestLoots(lootToAwardAfterViewing);
            lootToAwardAfterViewing.Clear();

            foreach(var foo in newEquippedLoot)
            {
                controller.ActiveCampaignData.EventDispatcher.FireLootEquipped(foo);
            }
            newEquippedLoot.Clear();

            cardsShown = false;
            UpdateSidebar();
            if(!openingNextChest)
            {
                currentChestType = null;
            }
            flippedCards = 0;
            state = State.IDLE;
            closeButton.Enabled = true;
            doneButton.Enabled = false;
            nextButton.Enabled = false;
            removeChild(doneButton);
            removeChild(nextButton);
            if(GameSettings.IsConsole)
            {
                removeChild(doneButtonConsole);
                removeChild(nextButtonConsole);
            }
            if(!openingNextChest)
            {
                AddTwitchPlaysOverlay();
                DialogAvailableChanged();
                ClearItems();
                if(GameSettings.IsConsole)
                {
                    GamepadManager.Instance.RefreshOwner(GamepadManager.SelectionType.Default);
                }

                if(currentChestPack != null && currentChestPack.ChestsRemaining > 0)
                {
                    packDisplay.Init(controller, currentChestPack, false);
                    ShowPackDisplay();
                }
            }
        }

        private void InitializeChestItem(ChestItem item)
        {
            item.X = chestDropSpot.x;
            item.Y = chestDropSpot.y;
            item.Alpha = 0.0f;
        }

        /// <summary>
        /// Takes every active item off the display and back to its pool, then empties the list; the
        /// clear comes after the loop because the loop iterates that list.
        /// </summary>
        public void ClearItems()
        {
            foreach (ChestItem item in activeChestItems)
            {
                removeChild(item);
                if (item.ReturnToPool != null)
                {
                    item.ReturnToPool();
                }
            }
            activeChestItems.Clear();
        }

        /// <summary>
        /// Only in twitch-plays mode: an existing twitch window has its OnClose run and is reused,
        /// otherwise one is created, and either way it is registered with the close button as its
        /// single clickable.
        /// </summary>
        public void AddTwitchPlaysOverlay()
        {
            if(GameSettings.IsTwitchPlays)
            {
                if (twitchWindow != null)
                {
                    if (twitchWindow.OnClose != null)
                        twitchWindow.OnClose();
                }
                else
                {
                    twitchWindow = new TwitchPlaysInstrumentedWindow();
                }

                clickables.Clear();
                clickables.Add(closeButton);
                twitchWindow.TwitchButtons = clickables;

                controller.Game.TwitchPlaysHandler.ButtonManager.RegisterWindow(twitchWindow);
            }
        }

        List<Drawable> clickables = new List<Drawable>();

        private TwitchPlaysInstrumentedWindow twitchWindow = null;

        SimpleTimer autoShowTimer = new SimpleTimer();
        int autoShowIdx = 0;

        /// <summary>
        /// In twitch-plays mode, clicks through the cards automatically. With three items the timer
        /// fires clicks at offsets 0.5, 0.75 and 1.0, then Done at 6.0.
        /// </summary>
        public void StartShowTimer()
        {
            if (GameSettings.IsTwitchPlays)
            {
                autoShowIdx = 0;
                autoShowTimer.Start(0.5f, DoNextAutoShow);
            }
        }

        SimpleTimer dismissTimer = new SimpleTimer();

        /// <summary>
        /// Each call fires a mouse-down on the next item and reschedules itself; once past the last
        /// item it calls the Done button's handler directly, which does nothing unless the state is
        /// CARDS_REVEALED.
        /// </summary>
        private void DoNextAutoShow()
        {
            if(activeChestItems.Count > autoShowIdx)
            {
                activeChestItems[autoShowIdx++].ClickDrawable.Events.FireMouseDown();
                autoShowTimer.Start(autoShowIdx < activeChestItems.Count ? 0.25f : 5, DoNextAutoShow);
            }
            else
            {
                doneButton.OnClick();
                AddTwitchPlaysOverlay();
            }
        }

        /// <summary>
        /// Bulk open: the loot handler opens amount chests, and DataAcquired receives all the loot
        /// at once instead of the animated flow.
        /// </summary>
        private void OpenChests(ChestTypeDef type, int amount)
        {
            CrusadersGame.User.UserData.Instance.LootHandler.OpenGenericChest(type, amount, (loot) => DataAcquired(loot, type, amount));
        }

        private void OpenChests(UserChestHandler.ChestPack pack, int amount)
        {
            CrusadersGame.User.UserData.Instance.LootHandler.OpenGenericChestPack(pack, amount, (loot) => DataAcquired(loot, pack.ChestType, amount));
        }

        /// <summary>
        /// Hands the loot to the multi-chest dialog and closes this one; the loot is only added to
        /// the user's loot when that dialog reports closing.
        /// </summary>
        private void DataAcquired(List<UserLootHandler.ChestLootDetails> loot, ChestTypeDef type, int amount)
        {
            GameDialogs.Instance.ShowMultiChestOpenDialog(type, amount, loot, () => MultiChestDialogClosed(loot));
            Hide();
        }

        private void MultiChestDialogClosed(List<UserLootHandler.ChestLootDetails> loot)
        {
            CrusadersGame.User.UserData.Instance.LootHandler.AddChestLoots(loot);
            UpdateSidebar();
        }

        public void CloseClicked()
        {
            Hide();
        }


        /// <summary>
        /// Entry point for a chest chosen in the inventory panel, ignored unless IDLE. If the
        /// multiplier asks for more chests than owned (pack chests remaining, or non-pack chests of
        /// the type), a confirmation offers the shop. A pack only raises the pack display, where
        /// the player opens it; a plain chest with multiplier 1 opens animated, and any other
        /// multiplier goes through the bulk path.
        /// </summary>
        public void SidebarChestClicked(ChestTypeDef type, UserChestHandler.ChestPack pack)
        {
            if(state != State.IDLE)
            {
                return;
            }

            int chestCount = 0;
            if(pack != null)
            {
                chestCount = pack.ChestsRemaining;
            }
            else
            {
                chestCount = CrusadersGame.User.UserData.Instance.ChestHandler.GetChestCount(type.ID, UserChestHandler.PackMode.NonPackChests);
            }

            if(inventoryPanel.MultipleChestButton.Multiplier > chestCount)
            {
                GameDialogs.Instance.ShowGenericConfirmationDialog(
                    "Sadly, you don't have " + inventoryPanel.MultipleChestButton.Multiplier + " " + type.Name + "s to open.",
                    string.Empty, "Open Shop", "Close", string.Empty, null, null, VisitShopClicked);
                return;
            }


            if(pack != null)
            {
                currentChestPack = pack;
                packDisplay.Init(controller, pack, true);
                ShowPackDisplay();
            }
            else
            {
                packDisplay.Init(controller, null, false);
                HidePackDisplay();
                if (inventoryPanel.MultipleChestButton.Multiplier != 1)
                {
                    OpenChests(type, inventoryPanel.MultipleChestButton.Multiplier);
                }
                else
                {
                    OpenLoot(type, pack);
                }
            }            
        }

        /// <summary>
        /// Passes a positive answer on to the shop.
        /// </summary>
        void NotEnoughChestsDialog(bool toStore)
        {
            if (toStore)
            {
                VisitShopClicked();
            }
        }

        /// <summary>
        /// Ignored unless IDLE, so the shop cannot open over a chest being opened; this dialog is
        /// passed to the shop.
        /// </summary>
        public void VisitShopClicked()
        {
            if(state != State.IDLE)
            {
                return;
            }

            GameDialogs.Instance.ShowShopDialog(controller.ActiveCampaignData, controller, null, this);
        }

        /// <summary>
        /// Dismisses the cards and chest and finishes the round. If the initial loot was split into
        /// batches, it then presents the next batch of up to six.
        /// </summary>
        public void DoneButtonClicked()
        {
            if(state != State.CARDS_REVEALED)
            {
                return;
            }
            activeChestItems.ForEach(it => it.Dismiss());
            chest.RemoveFromParent();

            FinishedViewingCards(false);

            SoundPlayer.Instance.PlaySound(206, 0.5f);

            if(restOfLoot.Count > 0)
            {
                // SetInitalLoot empties restOfLoot before reading its argument, so passing
                // restOfLoot itself would lose the batch.
                List<UserLootHandler.ChestLootDetails> variableTypeIsAmusing = restOfLoot.FindAll(t => true); // Copy over
                SetInitalLoot(variableTypeIsAmusing);
                OpenInitalLoot();
            }
        }

        void ClearCardsAndChest()
        {
        }

        /// <summary>
        /// Opens the next chest of the same pack or type. FinishedViewingCards(true) runs first, so
        /// the previous loot is awarded and the state is IDLE when OpenChestPackChest checks it. If
        /// nothing is left, the round finishes normally.
        /// </summary>
        public void NextButtonClicked()
        {
            if(state != State.CARDS_REVEALED)
            {
                return;
            }

            activeChestItems.ForEach(it => it.Dismiss());
            chest.RemoveFromParent();

            SoundPlayer.Instance.PlaySound(206, 0.5f);

            nextButton.Enabled = false;

            bool openedNextChest = false;

            if(currentChestPack != null)
            {
                if(currentChestPack.ChestsRemaining > 0)
                {
                    openedNextChest = true;
                    FinishedViewingCards(true);
                    OpenChestPackChest();
                }
            }
            else if (currentChestType != null && controller.UserData.ChestHandler.GetChestCount(currentChestType.ID, UserChestHandler.PackMode.NonPackChests) > 0)
            {
                openedNextChest = true;
                FinishedViewingCards(true);
                OpenLoot(currentChestType, null);
            }

            if(!openedNextChest)
            {
                FinishedViewingCards(false);
            }

        }

        /// <summary>
        /// Moves each dealt item to its recomputed slot, then lays the whole dialog out again for
        /// the new size.
        /// </summary>
        public override void ResolutionChanged(int width, int height)
        {
            UpdateCardPositions();
            for(int i = 0; i < Math.Min(activeChestItems.Count, cardPositions.Count); i++)
            {
                activeChestItems[i].MoveTo(cardPositions[i].x, cardPositions[i].y);
            }
            Layout(width, height);
        }

        /// <summary>
        /// With initial loot, the state becomes WAITING before the base slide finish, so
        /// ReadyToOpen is already false, and the present chest opens after it.
        /// </summary>
        public override void FinishSlide()
        {
            if(lootSource != null)
            {
                state = State.WAITING;
            }

            base.FinishSlide();

            if (lootSource != null)
            {
                OpenInitalLoot();
            }
        }

        /// <summary>
        /// While items are active, gamepad navigation covers only the cards; otherwise it falls
        /// back to the inventory panel.
        /// </summary>
        public override IGamepadElement[] GetAllGamepadElements()
        {
            if(activeChestItems.Count() > 0)
            {
                return activeChestItems.Select(item => (IGamepadElement)item).ToArray();
            }
            return inventoryPanel.GetAllGamepadElements();
        }

        /// <summary>
        /// Same split as above: the first card while any are active, else the panel's default.
        /// </summary>
        public override IGamepadElement GetDefaultGamepadElement()
        {
            if (activeChestItems.Count() > 0)
            {
                return activeChestItems.Select(item => (IGamepadElement)item).ToArray()[0];
            }
            return inventoryPanel.GetDefaultGamepadElement();
        }

        /// <summary>
        /// A acts as Done once every card is flipped, or forwards to the selected element before
        /// cards are dealt; Y acts as Next or opens the shop in the same two cases. B is swallowed
        /// while cards are on screen. Anything else, including A or Y while cards are dealt but not
        /// all flipped, goes to the base handler.
        /// </summary>
        public override bool OnGamepadOwnerButton(GamepadButton button, GamepadButtonMode mode)
        {
            if (mode == GamepadButtonMode.Down)
            {
                if (button == GamepadButton.A)
                {
                    if (cardsShown && flippedCards >= activeChestItems.Count)
                    {
                        DoneButtonClicked();
                        EnableConsoleButtons(true);
                        return true;
                    }
                    else if(!cardsShown)
                    {
                        GamepadManager.Instance.SelectedElement.OnGamepadButton(button, mode);
                        EnableConsoleButtons(false);
                        return true;
                    }
                }
                else if (button == GamepadButton.Y)
                {
                    if (cardsShown && flippedCards >= activeChestItems.Count)
                    {
                        NextButtonClicked();
                        return true;
                    }
                    else if(!cardsShown)
                    {
                        VisitShopClicked();
                        return true;
                    }
                }
                else if (button == GamepadButton.B)
                {
                    if (cardsShown)
                    {
                        return true;
                    }
                }
            }
            return base.OnGamepadOwnerButton(button, mode);
        }

        /// <summary>
        /// Left-stick impulses move the selection, then scroll the chest list so the selected
        /// element is centred in the list's mask. Example: a mask at screen y 100 with height 400
        /// and an element of height 60 give a target top of 270, so an element at 350 scrolls by
        /// 80.
        /// </summary>
        public override bool OnGamepadOwnerAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector)
        {
            AxisDirection dir = GamepadUtils.GetDirectionFromVector(vector);
            if(mode == GamepadAxisMode.Impulse)
            {
                if(axis == GamepadAxis.LeftStick)
                {
                    Debug.Log("Befire" + GamepadManager.Instance.SelectedElement);
                    GamepadManager.Instance.Moved(vector);
                    Debug.Log("Aftre" + GamepadManager.Instance.SelectedElement);

                    Drawable selectedDrawable = GamepadManager.Instance.SelectedElement as Drawable;
                    Drawable mask = inventoryPanel.ChestScroll.Window.Mask;
                    int scrollDelta = 0;

                    int selectedMid = (int)(mask.ScreenY + mask.Height / 2 - selectedDrawable.Height / 2);
                    scrollDelta = selectedDrawable.ScreenY - selectedMid;

                    inventoryPanel.ChestScroll.Window.ScrollPixelAmount(scrollDelta, false);

                    return true;
                }
            }
            return base.OnGamepadOwnerAxis(axis, mode, vector);
        }

        /// <summary>
        /// Console prompts are enabled only when this dialog takes gamepad focus with no cards
        /// dealt and no chest animating.
        /// </summary>
        protected override void ChangeFocusEvent(IGamepadElementOwner newOwner)
        {
            bool enable = this == newOwner && !cardsShown && !waitingOnAnimation;
            EnableConsoleButtons(enable);
        }


        /// <summary>
        /// Switches the bottom context menu entries and the inventory panel's console prompts
        /// together.
        /// </summary>
        private void EnableConsoleButtons(bool enable)
        {
            bottomContextMenu.ActiveDisplays.ForEach(b => b.Enabled = enable);
            inventoryPanel.EnableConsoleButtons(enable);
        }
    }
}
