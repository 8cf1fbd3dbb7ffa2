/*
 * Horizontal strip of menu buttons, one per value of the menu type enum, created in enum order.
 * selectedIndex marks the single selected item. Init re-initialises every item with its selected
 * flag and a callback, then moves the selected item to the end of the child list. Layout places
 * items left to right by each item's own width, and GetWidth computes the strip's total width with
 * the selected item at its wider size, which the top panel uses to centre the strip.
 * MenuItemCallback opens the inventory or buffs dialog.
 */
using CrusadersGame.Dialogs;
using CrusadersGame.GameScreen;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen.UIComponents.BottomBar
{
    public class ConsoleMenuDisplay : Drawable
    {
        public static readonly int BaseWidth = 64;
        public static readonly int BaseHeight = 64;

        private int basePadding = 5;

        private CrusadersGameController controller;

        private List<ConsoleMenuItem> items = new List<ConsoleMenuItem>();
        private int selectedIndex;

        public ConsoleMenuDisplay(CrusadersGameController controller)
        {
            this.controller = controller;

            foreach(ConsoleMenuItem.MenuType value in Enum.GetValues(typeof(ConsoleMenuItem.MenuType)))
            {
                var item = new ConsoleMenuItem(controller, value);
                items.Add(item);
                addChild(item);
            }
        }

        public int ItemCount
        {
            get
            {
                return items.Count;
            }
        }

        public bool ItemSelected
        {
            get
            {
                // An index outside 0..Count − 1, such as the negative value the top panel passes
                // while an ultimate is selected, means nothing is selected.
                return items.Count > 0 && selectedIndex >= 0 && selectedIndex < items.Count;
            }
        }

        private bool eventsAdded = false;
        public void Init()
        {
            if (!eventsAdded)
            {
                eventsAdded = true;
            }

            for (int i = 0; i < items.Count; i ++)
            {
                // Every call hands each item a new callback along with its selected flag.
                items[i].Init(selectedIndex == i, type => MenuItemCallback(type));
            }

            if (ItemSelected)
            {
                // Re-adding makes the selected item the last child.
                removeChild(items[selectedIndex]);
                addChild(items[selectedIndex]);
            }
        }

        public void SelectItem(int selectedItem)
        {
            var oldIndex = selectedIndex;
            selectedIndex = selectedItem;

            // An unchanged index skips both the gamepad move and the re-init.
            if (oldIndex == selectedIndex)
                return;

            // Gamepad focus follows the selection only when the new index is in range.
            if (ItemSelected)
                GamepadManager.Instance.SelectElement(items[selectedIndex]);

            Init();
        }

        public float GetWidth()
        {
            int itemWidth = (int)(ConsoleMenuItem.BaseWidth * scale);
            int selectedWidth = (int)(ConsoleMenuItem.SelectedWidth * scale);

            // Example with three items, item width 60, selected width 120 and padding 5: 2·60 +
            // 2·5 + 120 = 250.
            float totalWidth = (itemWidth * (items.Count - 1)) + padding * (items.Count - 1);

            if (ItemSelected)
                totalWidth += selectedWidth;
            else
                totalWidth += itemWidth;

            return totalWidth;
        }

        private int width, height;
        private float scale;
        private int padding;
        public void Layout(int width, int height)
        {
            this.width = width;
            this.height = height;

            scale = ((float)width) / (float)BaseWidth;
            // scale is the width handed down by the parent relative to the 64-unit base; padding
            // scales with it.
            padding = (int) (basePadding * scale);
            Layout();
        }

        private void Layout()
        {
            var currentX = 0;
            for (int i = 0; i < items.Count; i++)
            {
                items[i].Layout( (int)(ConsoleUltimateItem.BaseWidth * scale), (int)(ConsoleUltimateItem.BaseHeight * scale));
                items[i].X = currentX;
                // Each advance uses the item's own width, so a wider selected item pushes the
                // later items right.
                currentX += (int)items[i].GetWidth() + padding;
            }
        }

        public void ChangeMode(bool inThisMode)
        {
            foreach (var item in items)
            {
                item.ChangeMode(inThisMode);
            }
        }

        public void MenuItemCallback(ConsoleMenuItem.MenuType item)
        {
            // Only Inventory and Buffs open dialogs; any other type does nothing.
            switch(item)
            {
                case ConsoleMenuItem.MenuType.Inventory:
                    GameDialogs.Instance.ShowInventoryDialog(controller);
                    break;
                case ConsoleMenuItem.MenuType.Buffs:
                    GameDialogs.Instance.ShowBuffsDialog(controller);
                    break;
                default:
                    break;
            }
        }

        public IGamepadElement[] GetAllGamepadElements()
        {
            return items.ToArray();
        }

        public IGamepadElement GetDefaultGamepadElement()
        {
            if (items.Count == 0)
                return null;

            // Pulls an index past the end back to the last item and stores it, so later calls see
            // the corrected index.
            if (items.Count <= selectedIndex)
                selectedIndex = items.Count - 1;

            return items[selectedIndex];
        }
    }
}
