/*
 * Modal dialog that lets the player pick a hero from a scrolling grid. Show stores the callback
 * and display options, derives the column and row counts from the screen size, sizes the dialog,
 * and then adds one (index, hero) entry per hero. The scroll window asks GetHeroItem for pooled
 * items and gives them back through ReturnHeroItem, and activeItems mirrors the items on screen
 * for gamepad navigation. Choosing a hero records it and hides the dialog. Hide always calls the
 * callback, passing null when the dialog closed without a choice.
 */
using System;
using System.Collections.Generic;
using CrusadersGame.GameScreen;
using UnityEngine;
using UnityGameEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Dialogs;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs.HeroSelector
{
    public class HeroSelectorDialog : Dialog
    {
        protected GenericDialogBackground mainBackground;
        public CrusadersGameController controller;

        Drawable descText = new Drawable();
        ScrollWindow<Pair<int, Hero>, HeroSelectorItem> scrollWindow;
        int baseRows = 2;
        int baseColumns = 4;

        /// <summary>
        /// Reset to null by Show, so closing the dialog without clicking a hero reports null.
        /// </summary>
        Hero chosenHero = null;
        Action<Hero> callback;

        bool showLoot;
        bool showSpecializations;

        ObjectPool<HeroSelectorItem> itemPool = new ObjectPool<HeroSelectorItem>();
        /// <summary>
        /// Items currently handed out to the scroll window; GetAllGamepadElements and
        /// GetDefaultGamepadElement read from it.
        /// </summary>
        List<HeroSelectorItem> activeItems = new List<HeroSelectorItem>();
        HeroSelectorItem.DisplayType mode;

        int layoutWidth = 10;
        int layoutHeight = 10;

        public HeroSelectorDialog(Drawable parentClip)
            : base(parentClip)
        {
            scrollWindow = new ScrollWindow<Pair<int, Hero>, HeroSelectorItem>(1);
            scrollWindow.DisplayItemSource = GetHeroItem;
            scrollWindow.DisplayItemReturn = ReturnHeroItem;

            mainBackground = new GenericDialogBackground("Choose a Champion", 600, 400, ClickedClose, false, true);
            addChild(mainBackground);
            addChild(scrollWindow);

            descText.X = 40;
            descText.Y = 45;
            addChild(descText);

            if(GameSettings.IsConsole)
            {
                var buttonData = new ConsoleButtonData[]
                {
                    
                };

                SetBottomContextMenu(buttonData, true);
                addChild(bottomContextMenu);
            }
        }

        private void ClickedClose()
        {
            Hide(false);
        }

        /// <summary>
        /// Calls the callback with the current choice before running the base hide.
        /// </summary>
        public override void Hide(bool instant = false)
        {
            if (callback != null)
            {
                callback(chosenHero);
            }
            base.Hide(instant);
        }

        public void Show(CrusadersGameController controller, string desc, IEnumerable<Hero> heroes, Action<Hero> callback, HeroSelectorItem.DisplayType mode, bool showLoot = false, bool showSpecializations = false)
        {
            this.controller = controller;
            this.callback = callback;
            this.mode = mode;
            this.showLoot = showLoot;
            this.showSpecializations = showSpecializations;
            chosenHero = null;

            // Columns are floor((ScreenWidth - 200) / (itemWidth * 1.1)), capped at 10. For a 1280
            // screen and 100-wide items this is floor(1080 / 110) = 9.
            baseColumns = Math.Min(10, (int)Math.Floor((GameSettings.ScreenWidth - 200) / (HeroSelectorItem.GetItemWidth(mode) * 1.1)));
            var itemDisplayedHeight = HeroSelectorItem.GetItemHeight(mode, showLoot, showSpecializations);
            // Rows are capped at 70% of the columns and by the screen height. With 9 columns, a
            // 720 screen and 120-high items: min(6, floor(420 / 132) = 3) = 3.
            baseRows = Math.Min((int)Math.Floor(baseColumns * 0.7f), (int)Math.Floor((GameSettings.ScreenHeight - 300) / (itemDisplayedHeight * 1.1)));
            // 9 columns of 100-wide items give 9 * 105 + 40 = 985.
            var maxWidth = baseColumns * (HeroSelectorItem.GetItemWidth(mode) + 5) + 40;

            // The description wraps with 40 pixels of room on each side.
            descText.TextAreaWidth = maxWidth - 80;
            descText.SetText(desc, "Verdana14", Drawable.AlignCenter, 1);

            if(GameSettings.IsConsole)
            {
                descText.SetText(descText.GetText(), "Tiamat16", descText.GetAlignment(), 1);
            }

            // The description text must be set first, because both the height here and Layout read
            // descText.TextHeight.
            Layout(maxWidth, baseRows * (itemDisplayedHeight + 5) + 70 + (int)descText.TextHeight + 20);

            // The running index i determines each item's row and column in GetHeroItem.
            scrollWindow.Clear();
            int i = 0;
            foreach(var hero in heroes)
            {
                scrollWindow.AddItem(new Pair<int, Hero>(i, hero), HeroSelectorItem.GetItemWidth(mode), itemDisplayedHeight);
                i++;
            }

            ShowDialog(null);
        }

        public HeroSelectorItem GetHeroItem(Pair<int, Hero> indexHero)
        {
            var item = itemPool.GetNextObject();
            activeItems.Add(item);
            item.OnHeroSelected = HeroSelected;

            // Recovers the grid cell from the entry index. The value passed to Init alternates
            // between 13 and 14 in a checkerboard: index 0 gives 13, index 1 gives 14, and index
            // baseColumns gives 14.
            var row = (int)Math.Floor(indexHero.First / (double)baseColumns);
            var col = (int)indexHero.First % baseColumns;
            item.Init(this, controller, (3 + (row % 2 + col % 2) % 2) + 10, indexHero.Second, mode, showLoot, showSpecializations);
            return item;
        }

        /// <summary>
        /// Selecting a hero records it and closes the dialog, which sends it to the callback
        /// through Hide.
        /// </summary>
        private void HeroSelected(Hero hero)
        {
            chosenHero = hero;
            Hide();
        }

        public void ReturnHeroItem(HeroSelectorItem item)
        {
            itemPool.ReturnObject(item);
            activeItems.Remove(item);
        }

        /// <summary>
        /// Places the scroll window 20 pixels in and 40 pixels below the description; its height
        /// subtracts 100 pixels of chrome plus the description's height.
        /// </summary>
        private void Layout(int width, int height)
        {
            layoutWidth = width;
            layoutHeight = height;

            DialogWidth = width;
            DialogHeight = height;

            mainBackground.Layout(width, height);
            scrollWindow.Layout(width - 40, height - 100 - (int)descText.TextHeight, baseColumns, default(Vector2));
            scrollWindow.X = 20;
            scrollWindow.Y = descText.Y + descText.TextHeight + 40;

            if(GameSettings.IsConsole)
            {
                // On console, the context menu sits directly under the dialog at its full width.
                bottomContextMenu.Layout(DialogWidth, 60);
                bottomContextMenu.X = mainBackground.X;
                bottomContextMenu.Y = height;
            }
        }
        
        public override IGamepadElement[] GetAllGamepadElements()
        {
            return activeItems.ToArray();
        }

        public override IGamepadElement GetDefaultGamepadElement()
        {
            // Defaults to the first item the scroll window requested, so at least one item must be
            // on screen.
            return activeItems[0];
        }

        public override bool OnGamepadOwnerButton(GamepadButton button, GamepadButtonMode mode)
        {
            return base.OnGamepadOwnerButton(button, mode);
        }

        public override bool OnGamepadOwnerAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector)
        {
            return base.OnGamepadOwnerAxis(axis, mode, vector);
        }
    }
}
