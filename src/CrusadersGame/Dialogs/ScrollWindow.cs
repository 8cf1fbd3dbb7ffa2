/*
 * Shows a scrollable, masked list of data items whose display objects come from the caller. Each
 * item is wrapped in a RecycledScrollItem that calls back into GetItem and ReturnItem, and these
 * forward to the DisplayItemSource and DisplayItemReturn delegates. A box sprite sized in Layout
 * masks the pane. The scroll bar attached to the pane responds to the mouse wheel, the gamepad,
 * and global press and flick events that are hooked only while the window is active. Header
 * indices are kept beside the pane's items and passed to its layout; on console the scroll bar is
 * attached or detached depending on the pane's scroll height.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
using UnityEngine;

namespace CrusadersGame.Dialogs
{
    public class ScrollWindow<TData, TClip> : Drawable where TClip : Drawable
    {
        /// <summary>
        /// Factory for display clips; when null, GetItem returns null.
        /// </summary>
        public Func<TData, TClip> DisplayItemSource;
        public Action<TClip> DisplayItemReturn;

        private ScrollPaneVHRecycling<TData, TClip> scrollPane = new ScrollPaneVHRecycling<TData, TClip>();
        private ScrollBar scrollBar = new ScrollBar();
        private Drawable scrollBox = new Drawable();

        private Drawable mask = new Drawable();
        private int maskLayer = 2;

        /// <summary>
        /// width is narrowed by the scroll bar in Layout, while layoutWidth keeps the width as
        /// passed, for Init to reuse.
        /// </summary>
        private int width;
        private int layoutWidth;
        private int height;

        private bool enabled;
        /// <summary>
        /// Positions in scrollPane.Items of the header entries; RemoveItem shifts them when an item
        /// goes.
        /// </summary>
        HashSet<int> headerIndices = new HashSet<int>();

        public ScrollWindow(int maskLayer):
            this("Chat_ScrollButton", "ScrollBG", "Button_TinyDarkGray", false, maskLayer)
        {
        }

        /// <summary>
        /// Uses the scroller icon for the default dark grey scroller or when dotsOnBar is set.
        /// Console builds then re-initialise the bar with console art.
        /// </summary>
        public ScrollWindow(string scrollButton = "Chat_ScrollButton", string scrollBarBG = "ScrollBG",
            string scrollBarScroller = "Button_TinyDarkGray", bool dotsOnBar = false, int maskLayer = 2)
        {
            this.maskLayer = maskLayer;

            scrollBar.SetScrollPane(scrollPane);
            scrollBar.Init(scrollButton, scrollBarBG, scrollBarScroller, false, 450, null, true);
            if (scrollBarScroller.Equals("Button_TinyDarkGray") || dotsOnBar)
                scrollBar.SetScrollerIcon("Icon_ScrollBar");

            if (GameSettings.IsConsole)
            {
                scrollBar.Init("ScrollButtonUp", "ScrollBG", "ConsoleScroller", true, 450, null, false);
            }

            mask.MouseEnabled = false;
            mask.SetGameObjectName("Mask");
            mask.SetMask(maskLayer);

            // The mask takes wheel events even though its other mouse input is off, so scrolling
            // works over the visible area.
            mask.MouseWheel = true;
            mask.Events.MouseWheel += Events_MouseWheel;

            // Enabled follows activation, so the global handlers are attached only while the
            // window is active.
            Events.Activated += Events_Activated;
            Events.Deactivated += Events_Deactivated;

            addChild(mask);
            addChild(scrollPane);
            addChild(scrollBar);

            scrollPane.SetMaskedBy(mask, UnityGameEngine.Display.DrawableProperties.Masked.MaskType.Mask);

            this.isGamepadTraversible = true;
            scrollPane.IsGamepadTraversible = true;
        }

        public ScrollPaneVHRecycling<TData, TClip> ScrollPane { get { return scrollPane; } }
        public ScrollBar ScrollBar { get { return scrollBar; } }

        public int ItemCount
        {
            get { return scrollPane.Items.Count; }
        }

        public Drawable Mask
        {
            get { return mask; }
        }

        public bool Horz
        {
            get { return ScrollPane.Horz; }
            set { ScrollPane.Horz = value; }
        }

        /// <summary>
        /// The same-value guard keeps the global handlers from being added twice, which would make
        /// them fire twice.
        /// </summary>
        public bool Enabled
        {
            get { return enabled; }
            set
            {
                if (enabled == value)
                    return;

                enabled = value;

                if (enabled)
                {
                    MouseUpdater.Instance.MouseDown += GlobalMouseDown;
                    MouseUpdater.Instance.MouseFlick += GlobalMouseFlick;
                }
                else
                {
                    MouseUpdater.Instance.MouseDown -= GlobalMouseDown;
                    MouseUpdater.Instance.MouseFlick -= GlobalMouseFlick;
                }
            }
        }

        private void GlobalMouseFlick(Vector2 e)
        {
            // A flick counts only if the press began inside the mask's screen rectangle.
            if (!mask.ScreenRect.Contains(MouseUpdater.Instance.MouseDownPos))
                return;
            scrollBar.Flicked(null, e);
        }

        private void GlobalMouseDown(Vector2 e)
        {
            // A press outside the visible area does not start touch scrolling.
            if (!mask.ScreenRect.Contains(MouseUpdater.MousePos))
                return;
            scrollBar.BeginTouchScroll(null);
        }

        private void Events_MouseWheel(Drawable e, float velocity)
        {
            if (Enabled && scrollBar.AllowScroll)
                scrollBar.MouseWheel(velocity);
        }

        private void Events_Deactivated(Drawable e)
        {
            Enabled = false;
        }

        private void Events_Activated(Drawable e)
        {
            Enabled = true;
        }

        public void ScrollPixelAmount(int pixels, bool instant = false)
        {
            // Converts pixels into a fraction of the scroll height: 50 pixels on a scroll height
            // of 1000 adds 0.05 to the current percent.
            ScrollPane.ScrollToPercent(ScrollPane.ScrollPercent + (float)pixels / (float)ScrollPane.GetScrollHeight(), instant);
        }

        public void ScrollByGamepad(float velocity)
        {
            // Reuses the wheel path with the velocity divided by 20.
            if (Enabled && scrollBar.AllowScroll)
                scrollBar.MouseWheel(velocity / 20);
        }

        /// <summary>
        /// The pane's masking is set again so it follows the changed mask.
        /// </summary>
        public void SetMaskLayer(int maskLayer)
        {
            this.maskLayer = maskLayer;
            mask.SetMask(maskLayer);
            scrollPane.SetMaskedBy(mask, UnityGameEngine.Display.DrawableProperties.Masked.MaskType.Mask);
        }

        /// <summary>
        /// Re-runs Layout with the last size but with the default columns, spacing and scroll bar
        /// setting.
        /// </summary>
        public void Init()
        {
            Layout(layoutWidth, height);
        }

        public HashSet<int> HeaderIndices { get { return headerIndices; } }

        /// <summary>
        /// The header's index is the current item count, recorded before the item is appended.
        /// </summary>
        public RecycledScrollItem<TData, TClip> AddHeader(TData data, int itemWidth, int itemHeight)
        {
            headerIndices.Add(scrollPane.Items.Count);
            RecycledScrollItem<TData, TClip> headerScrollItem = AddItem(data, itemWidth, itemHeight);

            return headerScrollItem;
        }

        public RecycledScrollItem<TData, TClip> AddItem(TData data, int itemWidth, int itemHeight)
        {
            RecycledScrollItem<TData, TClip> ret = new RecycledScrollItem<TData, TClip>(data, itemWidth, itemHeight,
                GetItem, ReturnItem);
            // On console the bar is attached as soon as the pane reports a positive scroll height.
            scrollPane.AddItem(ret);
            scrollPane.UpdateVisible();

            if (GameSettings.IsConsole && scrollPane.GetScrollHeight() > 0)
            {
                AddScrollBar();
            }
            return ret;
        }

        public void Clear()
        {
            headerIndices.Clear();
            scrollPane.ClearPane();
        }

        /// <summary>
        /// Matches by reference identity, not Equals, and removes only the first match.
        /// </summary>
        public void RemoveItem(TData itemDef)
        {
            RecycledScrollItem<TData, TClip> foundItem = null;
            // Kind of a hack: don't have easy access to the recycled scroll items
            // :( , so we have to iterate through the whole list.
            for (int i = 0; i < scrollPane.Items.Count; i++)
            {
                if (object.ReferenceEquals(scrollPane.Items[i].Data, itemDef))
                {
                    foundItem = scrollPane.Items[i];
                    break;
                }
            }
            if (foundItem != null)
                RemoveItem(foundItem);
        }

        public void RemoveItem(RecycledScrollItem<TData, TClip> item)
        {
            // The pane is rebuilt from a copy, because ClearPane empties the items being iterated.
            List<RecycledScrollItem<TData, TClip>> newItems = new List<RecycledScrollItem<TData, TClip>>(scrollPane.Items);
            int removedIndex = newItems.IndexOf(item);
            newItems.Remove(item);
            if (removedIndex >= 0)
            {
                HashSet<int> shifted = new HashSet<int>();
                // Indices after the removed one shift down by one and the removed one is dropped:
                // headers {0,3,5} with index 3 removed become {0,4}.
                foreach (int index in headerIndices)
                {
                    if (index != removedIndex)
                        shifted.Add(index > removedIndex ? index - 1 : index);
                }
                headerIndices.Clear();
                headerIndices.UnionWith(shifted);
            }
            scrollPane.ClearPane();
            for (int i = 0; i < newItems.Count; i++)
            {
                scrollPane.AddItem(newItems[i]);
            }
            scrollPane.UpdateVisible();

            // On console the bar is detached once the pane reports nothing to scroll.
            if (GameSettings.IsConsole && scrollPane.GetScrollHeight() <= 0)
            {
                RemoveScrollBar();
            }
        }

        /// <summary>
        /// Replaces every item and clears all headers.
        /// </summary>
        public void SetItems(List<TData> data, int itemWidth, int itemHeight)
        {
            headerIndices.Clear();
            scrollPane.ClearPane();
            foreach (TData def in data)
            {
                scrollPane.AddItem(new RecycledScrollItem<TData, TClip>(def, itemWidth, itemHeight,
                        GetItem, ReturnItem));
            }

            // Here visibility compares the scroll height with the window height rather than with
            // zero.
            scrollBar.Visible = scrollPane.GetScrollHeight() > this.height;
            scrollPane.UpdateVisible();
        }

        public void SetScrollPercent(float percent)
        {
            scrollPane.SetScrollPercent(percent);
        }

        public float GetScrollPercent()
        {
            return scrollPane.ScrollPercent;
        }

        public TClip GetItem(TData data)
        {
            return DisplayItemSource != null ? DisplayItemSource(data) : null;
        }

        public void ReturnItem(TClip returnItem)
        {
            if (DisplayItemReturn != null)
                DisplayItemReturn(returnItem);
        }

        /// <summary>
        /// Saved scroll bar placement kept across Layout calls; null means a default is used in
        /// SetScrollBarRect.
        /// </summary>
        int? scrollX = null, scrollY = null, scrollHeight = null, scrollWidth = null, scrollButtonSpacing = null;
        public void Layout(int width, int height, int numColumns = 1, Vector2 itemSpacing = new Vector2(),
            bool includeScrollBar = true)
        {
            this.height = height;
            this.width = width;
            this.layoutWidth = width;

            // Reapplies the saved placement; this.width is still the full width here, so a default
            // X puts the bar at the right edge.
            SetScrollBarRect(scrollX, scrollY, scrollWidth, scrollHeight, scrollButtonSpacing);

            if (GameSettings.IsConsole)
            {
                // Console forces a bar width of 10 unless a width was saved.
                SetScrollBarRect(null, null, scrollWidth ?? 10);
            }

            // The content width shrinks by the bar width only when the bar is attached and
            // includeScrollBar is true.
            this.width = width - (HasScrollBar() && includeScrollBar ? (int)scrollBar.Width : 0);

            mask.GetSprite().SetAsBox(this.width, height, Color.black, Color.black);
            mask.X = 0;
            mask.Y = 0;

            scrollBox.GetSprite().SetAsBox(this.width, height, Color.black, Color.black);
            scrollBox.X = 0;
            scrollBox.Y = 0;
            scrollBox.Alpha = 0;

            // A vertical pane gets the height as its extent, and a horizontal one gets the full,
            // un-narrowed width.
            if (!Horz)
                scrollPane.Init(height, numColumns, false);
            else
                scrollPane.Init(width, numColumns, true);
            // Header indices go to the pane so it can position header entries when laying out
            // items.
            scrollPane.UpdateItemPositions((int)itemSpacing.x, (int)itemSpacing.y, headerIndices);
            scrollPane.Y = 0;

            if (GameSettings.IsConsole)
            {
                if (scrollPane.GetScrollHeight() > 0)
                {
                    AddScrollBar();
                }
                else
                {
                    RemoveScrollBar();
                }
            }
        }

        /// <summary>
        /// Non-null arguments replace the saved values and nulls keep them, except buttonSpacing,
        /// which resets to 0. The bar defaults to the window's height, and its X to the right edge:
        /// width 300 with a 20-pixel bar gives X 280.
        /// </summary>
        public void SetScrollBarRect(int? x = null, int? y = null, int? width = null, int? height = null,
            int? buttonSpacing = null)
        {
            scrollX = x ?? this.scrollX;
            scrollY = y ?? this.scrollY;
            scrollHeight = height ?? this.scrollHeight;
            scrollWidth = width ?? this.scrollWidth;
            scrollButtonSpacing = buttonSpacing ?? 0;
            scrollBar.SetHeight(scrollHeight ?? this.height, width ?? 0, buttonSpacing ?? 0);
            scrollBar.X = scrollX ?? this.width - (int)scrollBar.Width;
            scrollBar.Y = scrollY ?? 0;
        }

        public void RemoveScrollBar()
        {
            removeChild(scrollBar);
        }

        public void AddScrollBar()
        {
            addChild(scrollBar);
        }

        /// <summary>
        /// The bar counts as present while it has a parent, which AddScrollBar and RemoveScrollBar
        /// control.
        /// </summary>
        public bool HasScrollBar()
        {
            return scrollBar.HasParent;
        }
    }
}
