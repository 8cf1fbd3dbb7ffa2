/*
 * Shows a vertically scrolling list of blessing tiers. Each visible row is a pooled
 * BlessingsTierItem that the ScrollWindow asks for through GetTierItem and hands back through
 * ReturnTierItem as rows come into and leave view. Init stores the purchase callback and measures
 * every tier with one reusable testItem, so the scroll window knows each row's height before any
 * row exists. Those measurements use itemWidth, which stays -1 until Layout has run. A purchase
 * click is passed on only when the clicked button sits inside the visible band, and on consoles
 * the stick input scrolls the list to follow the gamepad selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.Defs;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs.BlessingsStore
{
    public class BlessingStoreScrollWindow : Drawable
    {
        private Action<ResetUpgradeDef> onPurchase;

        /// <summary>
        /// Only ResetTierDef values are stored in the scroll window, and the drawable rows are
        /// built from them on demand.
        /// </summary>
        private ScrollWindow<ResetTierDef> scrollWindow = new ScrollWindow<ResetTierDef>(4);
        private ObjectPool<BlessingsTierItem> tierPool = new ObjectPool<BlessingsTierItem>();
        private List<BlessingsTierItem> activeTiers = new List<BlessingsTierItem>();
        /// <summary>
        /// This item is never added to the display. Its only use is to be filled with each def and
        /// laid out so its height can be read.
        /// </summary>
        private BlessingsTierItem testItem = new BlessingsTierItem();
        private Drawable background = new Drawable("ContainerBox4");
        private Drawable scrollBarBackground = new Drawable("ContainerBox2_SideBar");

        private Drawable scrollButtonSeparatorLineTop = new Drawable();
        private Drawable scrollButtonSeparatorLineBottom = new Drawable();

        /// <summary>
        /// The -1 start makes sure the first Layout call always runs. The same value is the visible
        /// band height that CheckButtonIsOnScrollPane tests against.
        /// </summary>
        private int height = -1;

        private int itemWidth = -1;
        
        public ScrollWindow<ResetTierDef> ScrollWindow { get { return scrollWindow; } }

        public BlessingStoreScrollWindow()
        {
            background.NineRect = Drawable.DefaultNineRect;
            scrollBarBackground.NineRect = Drawable.DefaultNineRect;

            // The scroll window pulls rows from the pool as they become visible and returns them
            // when they scroll away.
            scrollWindow.DisplayItemSource = GetTierItem;
            scrollWindow.DisplayItemReturn = ReturnTierItem;
            scrollWindow.SetMaskLayer(1);
            scrollWindow.ScrollBar.RemoveScrollBackground();

            addChild(background);
            addChild(scrollBarBackground);
            addChild(scrollWindow);

            addChild(scrollButtonSeparatorLineTop);
            addChild(scrollButtonSeparatorLineBottom);
        }

        /// <summary>
        /// Each row is laid out at the current itemWidth and tracked in activeTiers, so UpdateItems
        /// and the gamepad queries only reach rows that currently exist.
        /// </summary>
        private BlessingsTierItem GetTierItem(ResetTierDef def)
        {
            BlessingsTierItem d = tierPool.GetNextObject();
            d.Init(def, CheckButtonIsOnScrollPane);
            d.Layout(itemWidth);
            activeTiers.Add(d);
            if (GameSettings.IsConsole)
            {
                foreach (IGamepadElement element in d.GetAllGamepadElements())
                {
                    GamepadManager.Instance.AddElement(element);
                }
            }
            return d;
        }

        private void ReturnTierItem(Drawable d)
        {
            // The cast relies on every drawable the scroll window hands back having come from
            // GetTierItem.
            BlessingsTierItem item = (BlessingsTierItem)d;
            activeTiers.Remove(item);
            if (GameSettings.IsConsole)
            {
                foreach (IGamepadElement element in item.GetAllGamepadElements())
                {
                    GamepadManager.Instance.RemoveElement(element);
                }
            }
            tierPool.ReturnObject(item);
        }

        private void ScrollWindowInit(IEnumerable<ResetTierDef> resetTierDefs)
        {
            // Clearing first keeps a repeated Init from adding to the previous list of tiers.
            // Consoles also jump back to the top.
            scrollWindow.Clear();
            if (GameSettings.IsConsole)
            {
                scrollWindow.SetScrollPercent(0);
            }
            foreach (ResetTierDef def in resetTierDefs)
            {
                testItem.Init(def, CheckButtonIsOnScrollPane);
                testItem.Layout(itemWidth);
                // The height comes from the measuring item after it has been laid out at
                // itemWidth, so it matches what GetTierItem later builds for the same def.
                scrollWindow.AddItem(def, itemWidth, testItem.GetHeight());
            }
            scrollWindow.Enabled = true;
        }

        public void Init(IEnumerable<ResetTierDef> resetTierDefs, Action<ResetUpgradeDef> onPurchase)
        {
            this.onPurchase = onPurchase;
            ScrollWindowInit(resetTierDefs);
        }

        private void CheckButtonIsOnScrollPane(ResetUpgradeDef def, DrawableButton button)
        {
            // The button's vertical centre must lie strictly inside the band. For example, with
            // ScreenY 100 and height 400, a button centred at 100 or at 500 is ignored and one
            // centred at 300 buys.
            if (button.ScreenY + (button.Height / 2) > scrollWindow.ScreenY && button.ScreenY + (button.Height / 2) < scrollWindow.ScreenY + height)
            {
                if (onPurchase != null)
                {
                    onPurchase(def);
                }
            }
        }

        public void Layout(int width, int height)
        {
            // A call with an unchanged height returns at once, even if the width has changed.
            if (this.height == height)
            {
                return;
            }
            this.height = height;
            // The background leaves room for the scroll bar plus 5 px. The scroll bar background
            // then overlaps it by 3 px and is 7 px wider than the bar.
            background.Width = width - (scrollWindow.ScrollBar.Width + 5);
            background.Height = height;

            scrollBarBackground.X = background.Width - 3;
            scrollBarBackground.Width = scrollWindow.ScrollBar.Width + 7;
            scrollBarBackground.Height = height;

            scrollWindow.X = 4;
            scrollWindow.Y = 4;
            // For example, with width 800 and a 20-px scroll bar: the background is 775 wide, the
            // side bar starts at 772 and is 27 wide, and itemWidth = 800 - 4 - 2 - 27 = 767.
            int itemWidth = width - 4 - 2 - (int)scrollBarBackground.Width;
            this.itemWidth = itemWidth;
            scrollWindow.SetScrollBarRect(itemWidth + 5, null, 16, null, 3);
            // The 8 px taken off the height matches the 4-px inset at the top and at the bottom.
            scrollWindow.Layout(itemWidth, height - 8);

            // Two 18x1 grey lines sit 3 px from the right edge, 21 px below the top and 21 px
            // above the bottom.
            scrollButtonSeparatorLineTop.X = width - 3 - 18;
            scrollButtonSeparatorLineTop.Y = 21;
            scrollButtonSeparatorLineTop.GetSprite().SetAsBox(18, 1, Utils.CreateColor(73, 72, 71), Utils.CreateColor(73, 72, 71));

            scrollButtonSeparatorLineBottom.X = scrollButtonSeparatorLineTop.X;
            scrollButtonSeparatorLineBottom.Y = height - 21 - 1;
            scrollButtonSeparatorLineBottom.GetSprite().SetAsBox(18, 1, Utils.CreateColor(73, 72, 71), Utils.CreateColor(73, 72, 71));
        }

		public void UpdateItems()
		{
			foreach (BlessingsTierItem tierItem in activeTiers)
			{
				tierItem.UpdateItem();
			}
		}
			
        public IGamepadElement[] GetAllGamepadElements()
        {
            IEnumerable<IGamepadElement> allElements = Enumerable.Empty<IGamepadElement>();
            foreach (BlessingsTierItem tierItem in activeTiers)
            {
                // Only rows that currently exist contribute, so elements of tiers scrolled out of
                // view are not included.
                allElements = allElements.Concat(tierItem.GetAllGamepadElements());
            }

            return allElements.ToArray();
        }

        public IGamepadElement GetDefaultGamepadElement()
        {
            // This returns null when no row is active.
            if (activeTiers.Count > 0)
            {
                return activeTiers[0].GetDefaultGamepadElement();
            }
            return null;
        }

        /// <summary>
        /// A true result means the input was used here. A false result lets other handlers act on
        /// it.
        /// </summary>
        public bool OnGamepadAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector)
        {
            AxisDirection direction = GamepadUtils.GetDirectionFromVector(vector);
            if (mode == GamepadAxisMode.Impulse && axis == GamepadAxis.LeftStick)
            {
                // A left-stick impulse moves the selection first. The list is then scrolled so the
                // tier holding the newly selected upgrade comes into view.
                GamepadManager.Instance.Moved(vector);
                Drawable selected = GamepadManager.Instance.SelectedElement as Drawable;
                // When the selection is not inside an upgrade item, the input is still used but
                // nothing scrolls.
                if (!(selected.Parent is BlessingsUpgradeItem))
                {
                    return true;
                }
                Drawable upgradeItem = selected.Parent.Parent;
                Drawable mask = scrollWindow.Mask;
                int newPos = 0;
                // The offset is the tier row's distance below the mask top, minus a third of the
                // spare mask height. For example, mask at 100 with height 400 and a row at 600
                // with height 100 gives 500 - 100 = 400.
                newPos = upgradeItem.ScreenY - mask.ScreenY - ((int)(mask.Height - upgradeItem.Height) / 3);

                scrollWindow.ScrollPixelAmount(newPos, false);

                return true;
            }
            if (mode == GamepadAxisMode.Sustain)
            {
                if (direction == AxisDirection.Up || direction == AxisDirection.Down)
                {
                    if (axis == GamepadAxis.RightStick)
                    {
                        Drawable selected = GamepadManager.Instance.SelectedElement as Drawable;
                        if (!(selected.Parent is BlessingsUpgradeItem))
                        {
                            return true;
                        }
                        // Holding the right stick up scrolls by a positive amount and holding it
                        // down by a negative one, scaled by how far the stick is pushed.
                        float amount = direction == AxisDirection.Up ? vector.magnitude : -vector.magnitude;
                        scrollWindow.ScrollByGamepad(amount);
                        Drawable mask = scrollWindow.Mask;
                        // If scrolling pushes the selected element partly outside the mask, the
                        // selection steps one place in the scroll direction so it stays visible.
                        if (selected.ScreenY < mask.ScreenY || selected.ScreenY + selected.Height > mask.ScreenY + mask.Height)
                        {
                            Vector2 arrowVector = new Vector2(0, direction == AxisDirection.Down ? -1 : 1);
                            GamepadManager.Instance.Moved(arrowVector);
                        }
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
