/*
 * Builds the chest-opening panels: a view of one chest pack with its falling chests and guaranteed
 * shiny cards, a scrolling list of chest types and packs, and a button that cycles an open-count
 * multiplier. ChestScroll reads the user's chest handler, turns packs and non-pack chest counts
 * into rows, and reports a clicked row through ChestClicked only while the parent dialog is idle.
 * ChestPackDisplay.Init takes a pack, turns its "shiny" guaranteed-loot entries into a row of
 * cards in ChestPackShinyDisplay, and lays the panel out. Chests for the pack appear only once
 * IsPastHalfwayDisplayed is true and a pack has been given. Shaking moves one shared holder, so
 * every child of the pack panel shakes together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.Dialogs.Shop;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.Loot;
using CrusadersGame.GameUtils;
using CrusadersGame.User;
using CrusadersGame.Defs;
using UnityEngine;
using UnityGameEngine;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs.OpenChest
{
    /// <summary>
    /// Every visible child is placed in holder rather than directly on this drawable, so Shake can
    /// move the whole panel by changing holder.Y alone.
    /// </summary>
    public class ChestPackDisplay : Drawable
    {
        GenericDialogBackground bg;
        ChestPackShinyDisplay shinyDisplay = new ChestPackShinyDisplay();
        ChestDropDisplay chestsDisplay;

        Drawable chestsLeftText = new Drawable();
        DrawableButton openButton = new DrawableButton("Button_SimpleBlue", "Open a Chest");

        Drawable holder = new Drawable();

        public Action OnClose;
        public Action OnOpenChest;

        protected SimpleTween shakeTween = new SimpleTween();

        /// <summary>
        /// Gates chest display. Chests are shown only after this becomes true while a pack is set,
        /// whichever of the two happens last.
        /// </summary>
        bool isPastHalfwayDisplayed = false;

        public ChestPackDisplay()
        {
            // DisplayWidth and DisplayHeight are still 0 at this point. The real size is applied
            // later by Layout.
            bg = new GenericDialogBackground("Open Chest Pack", DisplayWidth, DisplayHeight, CloseClicked, false, true);
            holder.addChild(bg);

            // The drop display is given ResetShake and Shake as callbacks, so it can shake and
            // settle the whole holder.
            chestsDisplay = new ChestDropDisplay(ResetShake, Shake);
            chestsDisplay.StartDropSizeForNumChests = new Dictionary<int, int>()
            {
                { 0, 10 },
                { 25, 15 }
            };
            holder.addChild(chestsDisplay);

            chestsLeftText.TextAreaWidth = 1000;
            holder.addChild(chestsLeftText);
            openButton.UseDropShadow = true;
            openButton.DropShadowTint = UIConstants.ButtonColors.BlueShadow;
            openButton.SetWidth(100);
            openButton.SetHeight(50);
            openButton.MatchTextSize = false;
            openButton.SetButtonText("Open a Chest", "Tiamat16", "left");
            openButton.OnClick = OpenClicked;
            holder.addChild(openButton);

            bg.OnCloseClicked += delegate
            {
                CloseClicked();
            };

            holder.addChild(shinyDisplay);

            this.addChild(holder);
            // Placeholder size until Init or an outside caller runs Layout.
            DisplayWidth = 10;
            DisplayHeight = 10;
        }

        void CloseClicked()
        {
            if (OnClose != null)
                OnClose();
        }

        void OpenClicked()
        {
            if (OnOpenChest != null)
                OnOpenChest();
        }

        /// <summary>
        /// The setter acts only on a change. A change to true with a pack present clears the chests
        /// and shows them again. A change to false only stores the flag and does not hide chests
        /// that are already shown.
        /// </summary>
        public bool IsPastHalfwayDisplayed
        {
            get { return isPastHalfwayDisplayed; }

            set
            {
                if (isPastHalfwayDisplayed != value)
                {
                    isPastHalfwayDisplayed = value;
                    CheckShowPacks();
                }
            }
        }

        /// <summary>
        /// Needs both the halfway flag and a pack. dropChests, stored by Init, chooses between the
        /// animated drop and a static display of ChestsRemaining chests.
        /// </summary>
        void CheckShowPacks()
        {
            if (isPastHalfwayDisplayed && pack != null)
            {
                chestsDisplay.ClearChests();
                if (dropChests)
                    chestsDisplay.DropChests(pack.ChestType.ID, pack.ChestsRemaining);
                else
                    chestsDisplay.DisplayChests(pack.ChestType.ID, pack.ChestsRemaining);
            }
        }

        CrusadersGameController controller;
        UserChestHandler.ChestPack pack;
        bool dropChests;
        /// <summary>
        /// Stores the pack and rebuilds the shiny row from pack.GuaranteedLoot["shiny"] when that
        /// value is a List&lt;object&gt;. A true entry becomes a shiny copy of loot def 3, a false
        /// entry becomes null, which is drawn as an unopened card, and any other entry is parsed as
        /// a loot ID. For example, [true, false, "12"] gives three cards, two of them opened, and a
        /// panel height of 550.
        /// </summary>
        public void Init(CrusadersGameController controller, UserChestHandler.ChestPack pack, bool dropChests)
        {
            this.controller = controller;
            this.dropChests = dropChests;
            // Detaches the shiny cards from the previous call, because ChestPackShinyDisplay.Init
            // only adds holders and never removes extra ones.
            shinyDisplay.Clear();
            this.pack = pack;
            if (pack == null)
            {
                shinyDisplay.Init(new List<LootDef>());
                chestsLeftText.ClearSprite();
            }
            else
            {
                if (pack.GuaranteedLoot.ContainsKey("shiny") && pack.GuaranteedLoot["shiny"] is List<object>)
                {
                    List<object> shinyList = (List<object>)pack.GuaranteedLoot["shiny"];
                    shinyDisplay.Init(shinyList.Select(delegate(System.Object entry)
                                                     {
                        LootDef loot = null;
                        if (entry is bool)
                        {
                            if ((bool)entry)
                            {
                                loot = CrusadersGameDataSet.Instance.GetLootDefByID(3).Copy();
                                loot.Gild = Shininess.Shiny;
                            }
                        }
                        else
                        {
                            // int.Parse throws if the entry's text is not an integer, and
                            // GetLootDefByID must return a def for the parsed ID.
                            loot = CrusadersGameDataSet.Instance.GetLootDefByID(int.Parse(entry.ToString())).Copy();
                            loot.Gild = Shininess.Shiny;
                        }
                        return loot;
                    }).ToList());
                }
                else
                {
                    shinyDisplay.Init(new List<LootDef>());
                }

                // For example, a pack with 7 of 10 chests left reads "7 / 10 Chests Remaining".
                // The text is set before Layout so that its TextWidth is current when the text and
                // button are centered.
                chestsLeftText.SetText(pack.ChestsRemaining + " / " + pack.TotalChests + " Chests Remaining", "Tiamat22", "left");
            }
            // Chests are always cleared here. CheckShowPacks brings them back only if the halfway
            // flag is already set.
            chestsDisplay.ClearChests();

            // With no shiny entries the row is removed entirely, and the panel height below drops
            // from 550 to 250.
            if (shinyDisplay.NumShiny > 0)
                holder.addChild(shinyDisplay);
            else
                holder.removeChild(shinyDisplay);
            // Keeps the width from the last Layout, or 10 if only the constructor has run, and
            // picks the height by whether any shiny cards exist.
            Layout(DisplayWidth, NumShiny > 0 ? 550 : 250);


            CheckShowPacks();
        }

        /// <summary>
        /// Returns the holder to its resting position. It is also used as the tween's OnFinish, so
        /// the panel ends at rest whatever the last tween value was.
        /// </summary>
        void ResetShake()
        {
            holder.Y = 0;
        }

        /// <summary>
        /// Tweens holder.Y from 0 with amplitude strength over a duration of 0.7, using the damped
        /// sine in ShakeTween.
        /// </summary>
        void Shake(float strength)
        {
            shakeTween.Init(ShakeUpdate, ShakeTween, 0, strength, 0.7f);
            shakeTween.OnFinish = ResetShake;
        }

        // simulate strum damping
        protected float ShakeTween(float t, float b, float c, float d)
        {
            // t is normalised to 0..1. The sine runs through 6.5 cycles, and its amplitude falls
            // linearly from c to 0.4c. For example, at t = 0.5 the sine of 6.5π is 1 and the
            // damping factor is 0.7, so the result is b + 0.7c. At t = 1, sin(13π) is 0, so the
            // value returns to about b.
            t /= d;
            return b + (float)(Math.Sin(t * Math.PI * 13) * c * (1f - t * 0.6f));
        }


        /// <summary>
        /// Called by the tween each update. It moves the holder and every child in it together.
        /// </summary>
        public void ShakeUpdate(float value)
        {
            holder.Y = value;
        }

        public int DisplayWidth { get; private set; }
        public int DisplayHeight { get; private set; }
        /// <summary>
        /// Works from the bottom up. The shiny row is centered 15 px above the bottom edge, the
        /// chest area sits 30 px above the row, and the count text and Open button sit 40 px above
        /// the row. With no shiny cards and a height of 250, shinyDisplay.DisplayHeight is 0, so
        /// the row's Y is 235, rowHeight is 350, and the chest area's Y is -145, which starts above
        /// the panel's top.
        /// </summary>
        public void Layout(int width, int height)
        {
            this.DisplayWidth = width;
            this.DisplayHeight = height;
            bg.Layout(width, height);
            // The shiny row gets the full width minus 40, and its height is capped at 40% of that
            // width. For example, at width 600 and height 550 the cap is min(510, 224) = 224.
            shinyDisplay.Layout((int)(width - 40), (int)Math.Min(height - 40, (width - 40) * 0.4f));

            shinyDisplay.X = (width - shinyDisplay.DisplayWidth) * 0.5f;
            shinyDisplay.Y = height - shinyDisplay.DisplayHeight - 15;

            int rowHeight = height + 100 - shinyDisplay.DisplayHeight;
            chestsDisplay.Layout(width - 40, rowHeight, false);
            chestsDisplay.X = 20;
            chestsDisplay.Y = shinyDisplay.Y - 30 - rowHeight;

            // Centers the text and the button as one group separated by a 10 px gap. For example,
            // text 200 wide and button 100 wide give btnDiff 310, so at width 600 the text starts
            // at 145 and the button at 355.
            int btnDiff = (int)(chestsLeftText.TextWidth + openButton.Width + 10);
            chestsLeftText.X = (int)(width - btnDiff) / 2;
            chestsLeftText.Y = shinyDisplay.Y - 40;

            openButton.X = chestsLeftText.X + chestsLeftText.TextWidth + 10;
            openButton.Y = chestsLeftText.Y - 20;
        }

        public int NumShiny
        {
            get { return shinyDisplay.NumShiny; }
        }

        /// <summary>
        /// Integer division, so odd heights round down: 551 gives 275.
        /// </summary>
        public float GetCenterY()
        {
            return DisplayHeight / 2;
        }
    }

    /// <summary>
    /// Shows one card per guaranteed shiny loot entry. Null entries appear as unopened cards that
    /// ignore the mouse. Opened cards show an enlarged preview while hovered. Cards and their
    /// holders are kept in lists that only grow and are reused across Init calls.
    /// </summary>
    public class ChestPackShinyDisplay : Drawable
    {
        LootDef unopenedShinyLootDef;
        ChestCardDef unopenedShinyCardDef;

        /// <summary>
        /// Read from a temporary ChestCard in the constructor. Layout divides by the base width to
        /// get each card's scale.
        /// </summary>
        float defaultCardWidth;
        float defaultCardHeight;
        float cardAspect = 1;

        /// <summary>
        /// Parallel lists: cards[i] is the only child of holders[i]. Entries at or beyond numLoot
        /// are left over from earlier calls and are ignored by the mouse handlers and by Layout.
        /// </summary>
        List<ChestCard> cards = new List<ChestCard>();
        List<Drawable> holders = new List<Drawable>();
        int numLoot = 0;
        List<LootDef> loots;



        Drawable background = new Drawable("circle_16");
        Drawable openedText = new Drawable();

        public ChestPackShinyDisplay()
        {
            ChestCard chestCard = new ChestCard();

            addChild(background);
            background.NineRect = CenterBottomNineRect;
            background.Tint = Color.black;
            background.Alpha = 0.7f;

            defaultCardWidth = chestCard.CardWidth;
            defaultCardHeight = chestCard.CardHeight;
            cardAspect = defaultCardHeight / defaultCardWidth;

            unopenedShinyLootDef = new LootDef();
            unopenedShinyLootDef.RarityValue = Rarity.Common;
            unopenedShinyLootDef.Gild = Shininess.Shiny;
            unopenedShinyCardDef = unopenedShinyLootDef.GetChestCardDef(null);

            openedText.TextAreaWidth = 1000;
            openedText.SetText("Shiny Cards Found:", "Tiamat16", "center");
            openedText.Tint = Color.white;
            addChild(openedText);

            DisplayWidth = 10;
            DisplayHeight = 10;

            bigDisplayCard.MouseEnabled = false;
            bigDisplayCard.MouseChildren = false;
            bigDisplayCard.ScaleX = bigDisplayCard.ScaleY = 1.3f;
        }

        /// <summary>
        /// Detaches every holder from this display but keeps them pooled for the next Init.
        /// </summary>
        public void Clear()
        {
            foreach (var holder in holders)
            {
                holder.RemoveFromParent();
            }
        }

        ChestCard mousedOver = null;
        public int NumShiny
        {
            get { return numLoot; }
        }
        /// <summary>
        /// For each loot entry, reuses the pooled card and holder at that index or creates new
        /// ones, then attaches the holder. Only opened entries enable the mouse on their holder.
        /// The card itself never takes the mouse, so hover events reach the holder that
        /// MouseOverCard looks up. For example, [def, null, def] reads "Opened Shiny Cards: 2 / 3".
        /// </summary>
        public void Init(List<LootDef> loots)
        {
            // Drops any preview first, because it refers to an index in the old loot list.
            RemoveMouseoverCard();
            this.loots = loots;
            numLoot = loots.Count;
            int numOpened = 0;
            for (int i = 0; i < loots.Count; i++)
            {
                LootDef loot = loots[i];
                ChestCard card;
                Drawable holder;
                if (i >= cards.Count)
                {
                    holder = new Drawable();
                    holder.Events.MouseEnter += MouseOverCard;
                    holder.Events.MouseExit += MouseOutCard;
                    holders.Add(holder);
                    card = new ChestCard();
                    holder.addChild(card);
                    cards.Add(card);
                }
                else
                {
                    card = cards[i];
                    holder = holders[i];
                }
                addChild(holder);
                if (loot == null)
                {
                    card.Init(unopenedShinyCardDef, false);
                    holder.MouseEnabled = false;
                    holder.MouseChildren = false;
                }
                else
                {
                    numOpened++;
                    card.Init(loot.GetChestCardDef(), true, loot.Enchant);
                    holder.MouseEnabled = true;
                    holder.MouseChildren = true;

                }
                card.MouseEnabled = false;
                card.MouseChildren = false;
            }

            openedText.SetText("Opened Shiny Cards: " + numOpened + " / " + numLoot, "Tiamat16", "center");
            // numLoot has already been updated, so DisplayHeight here returns the stored height as
            // the maximum rather than 0.
            Layout(DisplayWidth, DisplayHeight);
        }

        public int DisplayWidth { get; private set; }
        /// <summary>
        /// Reports 0 when there is no loot, so ChestPackDisplay stacks its other parts as if the
        /// row were absent. The stored height is kept for the next Layout.
        /// </summary>
        public int DisplayHeight { get { return numLoot > 0 ? displayHeight : 0; } private set { displayHeight = value; } }
        int displayHeight;
        static readonly int VPadding = 8;
        static readonly int InnerPadding = 40;

        /// <summary>
        /// Maps the holder back to its index. Only holders of opened entries receive mouse events,
        /// so loots[index] is not null here. The index &lt; numLoot check skips pooled holders left
        /// over from a longer list.
        /// </summary>
        void MouseOverCard(Drawable d)
        {
            int index = holders.IndexOf(d);
            if (index != -1)
            {
                if (index < numLoot)
                {
                    var loot = loots[index];
                    mousedOver = cards[index];
                    bigDisplayCard.Init(loot.GetChestCardDef(), true, loot.Enchant);
                    addChild(bigDisplayCard);

                }
            }
        }

        /// <summary>
        /// The preview is removed only if it belongs to the card being left. This way, leaving one
        /// card after entering another does not hide the newer preview.
        /// </summary>
        void MouseOutCard(Drawable d)
        {
            int index = holders.IndexOf(d);
            if (index != -1)
            {
                if (index < numLoot)
                {
                    var card = cards[index];

                    if (card == mousedOver)
                    {
                        RemoveMouseoverCard();
                    }
                }
            }
        }
        

        /// <summary>
        /// Does nothing when no preview is showing, so it can be called on every Init.
        /// </summary>
        void RemoveMouseoverCard()
        {
            if (mousedOver != null)
            {
                bigDisplayCard.RemoveFromParent();
                mousedOver = null;
            }
        }

        /// <summary>
        /// One shared preview card. The constructor scales it to 1.3 and turns off its mouse input
        /// so it does not take hover away from the holders.
        /// </summary>
        ChestCard bigDisplayCard = new ChestCard();
        /// <summary>
        /// Card width is the smaller of an equal share of the width and the width that fits the
        /// height. For example, at width 560 with 3 cards the share is (560 - 20 - 80) / 3 = 153.
        /// At maxHeight 224 with text 20 tall the height limit is 188. If cardAspect were 1.4, that
        /// gives width 134 and height 187, a row 482 wide starting at 39, and a DisplayHeight of
        /// 223.
        /// </summary>
        public void Layout(int width, int maxHeight)
        {
            this.DisplayWidth = width;
            this.background.Width = width;

            // Math.Max keeps numLoot 0 from dividing by zero or adding negative padding.
            int maxCardWidth = (int)((width - 20 - InnerPadding * Math.Max(0, numLoot - 1)) / (float)Math.Max(1, numLoot));
            int maxCardHeight = maxHeight - VPadding * 2 - (int)openedText.TextHeight;
            int cardWidth = (int)Math.Min(maxCardWidth, maxCardHeight / cardAspect);
            int cardHeight = (int)(cardWidth * cardAspect);

            this.DisplayHeight = cardHeight + VPadding * 2 + (int)openedText.TextHeight;
            this.background.Height = DisplayHeight;

            var CARD_ROW_WIDTH = cardWidth * numLoot + InnerPadding * Math.Max(0, numLoot - 1);
            var start = (int)((width - CARD_ROW_WIDTH) * 0.5f);
            for (int i = 0; i < numLoot; i++)
            {
                holders[i].X = start + (cardWidth + InnerPadding) * i;
                holders[i].Y = VPadding + openedText.TextHeight;
                // Each card is offset by half its scaled size inside its holder.
                cards[i].X = cardWidth * 0.5f;
                cards[i].Y = cardHeight * 0.5f;

                float newScale = cardWidth / defaultCardWidth;
                cards[i].ScaleY = cards[i].ScaleX = newScale;
                // Gives each holder an invisible, fully transparent box matching the scaled card,
                // so the holder's area matches the card.
                holders[i].GetSprite().SetAsBox((int)(defaultCardWidth * cards[i].ScaleX), (int)(defaultCardHeight * cards[i].ScaleX), new Color(0,0,0,0), new Color(0,0,0,0));
            }

            openedText.TextAreaWidth = width;
            openedText.RecenterText();
            openedText.Y = VPadding * 0.5f;

            // Simplifies to width / 2, which centers the preview. Y lifts it above the row by half
            // its scaled width plus 30 px.
            bigDisplayCard.X = ((width - (defaultCardWidth * bigDisplayCard.ScaleX)) * 0.5f) + ((defaultCardWidth * bigDisplayCard.ScaleX) * 0.5f);
            bigDisplayCard.Y = ((defaultCardWidth * bigDisplayCard.ScaleY) * -0.5f) - 30;
        }



    }


    /// <summary>
    /// Rows are created and recycled through the ScrollWindow callbacks GetItem and ReturnItem,
    /// using a ChestInfo pool. The active list holds the rows currently shown, so UpdateChests and
    /// gamepad navigation can reach them.
    /// </summary>
    public class ChestScroll : Drawable
    {
        public static readonly int WindowItemHeight = 80;
        /// <summary>
        /// Row spacing of 88 is the 80 px row height plus an 8 px gap.
        /// </summary>
        public static readonly int WindowItemScrollSpacing = WindowItemHeight + 8;
        /// <summary>
        /// A row with a null Pack stands for the non-pack chests of Def. IsLastPack marks the final
        /// pack row of a run of packs with the same chest type.
        /// </summary>
        public struct ChestScrollDetails
        {
            public ChestTypeDef Def;
            public UserChestHandler.ChestPack Pack;
            public bool IsLastPack;
        }

        ScrollWindow<ChestScrollDetails, ChestInfo> window = new ScrollWindow<ChestScrollDetails, ChestInfo>("Chat_ScrollButton", "ScrollBG", "Button_TinyDarkGray", false, 2);
        ObjectPool<ChestInfo> drawables = new ObjectPool<ChestInfo>();
        List<ChestInfo> active = new List<ChestInfo>();

        Drawable background = new Drawable();
        DropShadowText noChests = new DropShadowText();

        private OpenChestDialog parentDialog;

        Drawable scrollUpButton = new Drawable("Button_ScrollArrow");
        Drawable scrollDownButton = new Drawable("Button_ScrollArrow");

        public ChestScroll(OpenChestDialog parentDialog)
        {
            this.parentDialog = parentDialog;
            SetGameObjectName("ChestScroll");

            addChild(background);
            addChild(window);
            window.DisplayItemReturn = ReturnItem;
            window.DisplayItemSource = GetItem;
            window.RemoveScrollBar();

            background.NineRect = DefaultNineRect;
            noChests.SetText("You have no chests, purchase some at the shop.", "Tiamat18", "left");

            scrollUpButton.rotation = -90;
            scrollDownButton.rotation = 90;
            scrollUpButton.Events.MouseDown += ScrollUp;
            scrollDownButton.Events.MouseDown += ScrollDown;

            Layout(180, 350);
        }

        public ScrollWindow<ChestScrollDetails, ChestInfo> Window { get { return window; } }

        void ScrollDown(Drawable e)
        {
            window.ScrollPane.ScrollDown();
        }

        void ScrollUp(Drawable e)
        {
            window.ScrollPane.ScrollUp();
        }

        /// <summary>
        /// Reverses GetItem: removes the row from active, unregisters it from the gamepad on
        /// consoles, and returns it to the pool.
        /// </summary>
        void ReturnItem(ChestInfo item)
        {
            active.Remove(item);
            if (GameSettings.IsConsole)
                GamepadManager.Instance.RemoveElement(item);
            drawables.ReturnObject(item);
        }

        /// <summary>
        /// A pack row shows that pack's remaining chests. A row without a pack shows the handler's
        /// non-pack count for the type.
        /// </summary>
        ChestInfo GetItem(ChestScrollDetails details)
        {
            var drawable = drawables.GetNextObject();

            int numChests = details.Pack != null ? details.Pack.ChestsRemaining : chestHandler.GetChestCount(details.Def.ID, UserChestHandler.PackMode.NonPackChests);

            drawable.SetChestType(details, numChests);
            drawable.OpenClicked = ChestInfoClicked;

            // Rows are 14 px narrower while a scroll bar is present. The AddItem calls below use
            // the same width rule.
            drawable.Layout(windowWidth - (window.HasScrollBar() ? 14 : 0), WindowItemHeight);
            active.Add(drawable);
            if (GameSettings.IsConsole)
                GamepadManager.Instance.AddElement(drawable);
            return drawable;
        }


        UserChestHandler chestHandler;
        ChestInfo saveSelected;

        /// <summary>
        /// Rebuilds every row. First come packs with chests left whose type has no non-pack chests,
        /// grouped by type under a header row. Then, for each entry in NonPackChestCounts with a
        /// known def, comes a header row followed by that type's packs with chests left. The "no
        /// chests" message replaces the window when nothing counted.
        /// </summary>
        public void Init(UserChestHandler chestHandler)
        {
            this.chestHandler = chestHandler;
            Debug.Log(GamepadManager.Instance.SelectedElement);
            // On consoles, remembers the selected row while this dialog owns the gamepad, and
            // restores it after the rebuild.
            if (GameSettings.IsConsole && GamepadManager.Instance.ActiveOwner == parentDialog)
            {
                saveSelected = (ChestInfo)GamepadManager.Instance.SelectedElement;
            }

            window.Clear();

            bool hasChests = false;

            var chestEntries = new List<UserChestHandler.ChestPack>();
            foreach (var pack in chestHandler.ChestPacks)
            {
                if (chestHandler.GetChestCount(pack.ChestType.ID, UserChestHandler.PackMode.NonPackChests) == 0 && pack.ChestsRemaining > 0)
                {
                    chestEntries.Add(pack);
                }
            }

            // only take the packs that have remaining chests and no normal chests of their type

            var orderedEntries = chestEntries.OrderBy(pack =>
            {
                // The sort key is ID * 100 plus the fraction of chests still unopened, which is
                // between 0 and 1, so types stay grouped and the most-opened packs come first
                // within a type. For example, type 2 with 8 of 10 opened gives 200.2, which sorts
                // before 200.7 for 3 of 10 opened.
                float progress = 1 - (float)pack.OpenedChests / pack.TotalChests;
                return (pack.ChestType.ID * 100) + progress;
            }).ToList();

            ChestTypeDef currType = null;
            for (int i = 0; i < orderedEntries.Count; i++)
            {
                var entry = orderedEntries[i];

                // Adds a header row each time the chest type changes. Because the sort keeps each
                // type together, each type gets one header.
                if (entry.ChestType != currType)
                {
                    window.AddItem(new ChestScrollDetails
                    {
                        Def = entry.ChestType,
                        Pack = null,
                        IsLastPack = false
                    }, windowWidth - (window.HasScrollBar() ? 14 : 0), WindowItemScrollSpacing);
                    currType = entry.ChestType;
                }

                window.AddItem(new ChestScrollDetails
                {
                    Def = entry.ChestType,
                    Pack = entry,
                    IsLastPack = i == orderedEntries.Count - 1 || orderedEntries[i + 1].ChestType != currType
                }, windowWidth - (window.HasScrollBar() ? 14 : 0), WindowItemScrollSpacing);
                hasChests = true;

            }


            foreach (var nonPackCount in chestHandler.NonPackChestCounts)
            {
                var def = CrusadersGameDataSet.Instance.GetChestTypeDefByID(nonPackCount.Key);
                if (def == null) continue;
                window.AddItem(new ChestScrollDetails
                {
                    Def = def,
                    Pack = null,
                    IsLastPack = false // could still have packs
                }, windowWidth - (window.HasScrollBar() ? 14 : 0), WindowItemScrollSpacing);
                // The header row is added even for a count of 0, but only a positive count or a
                // pack marks the list as having chests.
                if (nonPackCount.Value > 0)
                    hasChests = true;

                // Same order as above within a type: most-opened packs first.
                var packs = chestHandler.GetChestPacksByChestTypeID(def.ID).Where(pack => pack.ChestsRemaining > 0).OrderBy(pack => 1 - (float)pack.OpenedChests / pack.TotalChests).ToList();
                for (int i = 0; i < packs.Count; i++)
                {
                    var pack = packs[i];
                    window.AddItem(new ChestScrollDetails
                    {
                        Def = pack.ChestType,
                        Pack = pack,
                        IsLastPack = i == packs.Count - 1
                    }, windowWidth - (window.HasScrollBar() ? 14 : 0), WindowItemScrollSpacing);
                    hasChests = true;
                }
            }

            if (GameSettings.IsConsole && saveSelected != null)
                GamepadManager.Instance.SelectedElement = saveSelected;


            if (hasChests)
            {
                addChild(window);
                removeChild(noChests);
            }
            else
            {
                addChild(noChests);
                removeChild(window);
            }


            window.Enabled = true;
        }

        /// <summary>
        /// Refreshes the counts on the rows shown now without rebuilding the list, for example
        /// after a chest has been opened.
        /// </summary>
        public void UpdateChests()
        {
            foreach (var existingChest in active)
            {
                if (existingChest.Details.Pack != null)
                    existingChest.SetChestType(existingChest.Details, existingChest.Details.Pack.ChestsRemaining);
                else
                    existingChest.SetChestType(existingChest.Details, chestHandler.GetChestCount(existingChest.Details.Def.ID, UserChestHandler.PackMode.NonPackChests));
            }
        }

        void ChestInfoClicked(ChestScrollDetails details)
        {
            // Clicks are ignored unless the parent dialog is idle. After the
            // callback, the counts on every visible row are refreshed.
            if (parentDialog.state != OpenChestDialog.State.IDLE) return;
            Debug.Log("Chest Clicked: " + details.Def.Name);
            if (ChestClicked != null)
                ChestClicked(details.Def, details.Pack);

            UpdateChests();
        }

        public Action<ChestTypeDef, UserChestHandler.ChestPack> ChestClicked;

        int windowWidth = 0;
        /// <summary>
        /// Init runs again first, so the item count used for the arrow check is current. Arrows
        /// appear when the items at 80 px each do not fit the height minus two arrow widths. For
        /// example, at height 350 with arrows 30 wide, four items (320) exceed 290. The
        /// constructor's first call skips Init because no handler is set yet.
        /// </summary>
        public void Layout(int width, int height)
        {

            this.background.Width = width;
            this.background.Height = height;


            if (chestHandler != null)
                Init(chestHandler);

            if (height - scrollUpButton.Width*2 < window.ScrollPane.Items.Count * WindowItemHeight)
            {
                addChild(scrollUpButton);
                addChild(scrollDownButton);
            }
            else
            {
                removeChild(scrollDownButton);
                removeChild(scrollUpButton);
            }

            // When the arrows are shown, the window is inset at the top and the bottom by the up
            // arrow's Width.
            var scrollOffset = scrollUpButton.HasParent ? (int)scrollUpButton.Width : 0;

            window.X = 0;
            window.Y = scrollOffset;

            windowWidth = width;
            var windowHeight = height - scrollOffset - scrollOffset;

            window.Layout(windowWidth, windowHeight);

            noChests.TextAreaWidth = width;
            noChests.SetText(noChests.GetText(), noChests.GetFont(), "center");
            noChests.Y = (height - noChests.TextHeight) / 2;
            noChests.X = 0;


            // The two arrows are offset by half their Height in opposite directions. For example,
            // at width 180 with Height 20, up sits at X 100 and down at X 80.
            scrollUpButton.X = (width + scrollUpButton.Height) / 2;
            scrollUpButton.Y = 0;
            scrollDownButton.X = (width - scrollUpButton.Height) / 2;
            scrollDownButton.Y = window.Y + windowHeight + scrollDownButton.Width + 5;
        }

        public IGamepadElement[] GetAllGamepadElements()
        {
            return active.ToArray();
        }

        IGamepadElement selectedElement;
        public IGamepadElement GetDefaultGamepadElement()
        {
            return selectedElement;
        }
    }


    /// <summary>
    /// Each click moves the multiplier through x1, x10, x25, x100 and back to x1, and reports the
    /// new value through NewMultiplier.
    /// </summary>
    public class MultiChestSelect : Drawable
    {
        public Action<int> NewMultiplier;

        Drawable background = new Drawable();
        DrawableButton timesButton = new DrawableButton("Button_SimpleGreen", "");
        int multiplier = 1;
        Dictionary<string, int> nextMultipler = new Dictionary<string, int>
        {
            {"x1", 10 },
            {"x10", 25 },
            {"x25", 100 },
            {"x100", 1 },
        };

        public MultiChestSelect()
        {
            SetGameObjectName("MultiChestButtons");

            addChild(background);
            addChild(timesButton);

            timesButton.OnClick += MultiplierClicked;
            timesButton.MatchTextSize = false;
            timesButton.SetButtonText("x1", "Tiamat14", "left");

            Layout(80, 40);
        }

        public int Multiplier
        {
            get { return this.multiplier; }
        }

        void MultiplierClicked()
        {
            // The next value is looked up by the button's current text, so the text must stay one
            // of the four keys. Any other text throws KeyNotFoundException.
            multiplier = nextMultipler[timesButton.Text.GetText()];
            timesButton.SetButtonText("x" + multiplier, timesButton.Text.GetFont(), "left");
            
            if (NewMultiplier != null)
                NewMultiplier(multiplier);
        }


        /// <summary>
        /// The width and height arguments are not used. The button is always 80 by 40 at the
        /// origin.
        /// </summary>
        public void Layout(int width, int height)
        {
            int SIZE = 80;
            int BUTTON_W = 40;

            timesButton.X = 0;
            timesButton.Y = 0;
            timesButton.SetWidth(SIZE);
            timesButton.SetHeight(BUTTON_W);
        }
    }
}
