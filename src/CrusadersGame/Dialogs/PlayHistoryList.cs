/*
 * Displays play-history entries in a scroll window that draws rows on demand. Each row's height is
 * measured with one reusable item, and visible rows are taken from and returned to a pool of list
 * items bound to the controller. SetPlayHistory replaces all rows, and Layout rebuilds them only
 * when the size changes.
 */
using System.Collections.Generic;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs
{
    class PlayHistoryList : Drawable
    {
        private CrusadersGameController controller;

        private int layoutWidth;
        private int layoutHeight;

        private List<PlayHistoryDef> defs = new List<PlayHistoryDef>();

        private ScrollWindow<PlayHistoryDef> scrollWindow = new ScrollWindow<PlayHistoryDef>("Chat_ScrollButton", "ScrollBG", "Button_TinyDarkGray", true, 2);
        /// <summary>
        /// Used only to measure rows before they are added; it is never added as a child.
        /// </summary>
        private PlayHistoryListItem item = new PlayHistoryListItem(null);
        private ObjectPool<PlayHistoryListItem, CrusadersGameController> playHistoryListItemPool = new ObjectPool<PlayHistoryListItem, CrusadersGameController>();

        public PlayHistoryList()
        {
            this.addChild(scrollWindow);

            this.scrollWindow.Enabled = true;
            scrollWindow.DisplayItemSource = this.GetPlayHistoryListItem;
            scrollWindow.DisplayItemReturn = this.ReturnPlayHistoryListItem;
        }

        public List<PlayHistoryDef> Defs
        {
            get { return this.defs; }
        }

        public ScrollWindow<PlayHistoryDef> ScrollWindow
        {
            get { return scrollWindow; }
        }

        /// <summary>
        /// Call before rows are built, so both the measuring item and pooled items get the
        /// controller.
        /// </summary>
        public void SetController(CrusadersGameController controller)
        {
            this.controller = controller;
            this.item.Controller = controller;
        }

        /// <summary>
        /// Rows are 20 pixels narrower than the list.
        /// </summary>
        private int GetItemWidth()
        {
            return this.layoutWidth - 20;
        }

        /// <summary>
        /// Keeps the given list itself as defs, so Layout can rebuild from it later. Entries
        /// flagged Skip get no row.
        /// </summary>
        public void SetPlayHistory(List<PlayHistoryDef> playHistoryDefs, bool startAtBottom)
        {
            defs = playHistoryDefs;

            this.scrollWindow.Clear();
            for (int i = 0; i < playHistoryDefs.Count; i++)
            {
                if (defs[i].Skip)
                    continue;

                item.Init(defs[i]);
                item.Layout(GetItemWidth());
                this.scrollWindow.AddItem(defs[i], GetItemWidth(), item.GetHeight());
            }

            this.scrollWindow.SetScrollPercent(startAtBottom ? 1 : 0);
        }

        /// <summary>
        /// Appends rows without changing defs and without the Skip check that SetPlayHistory
        /// applies.
        /// </summary>
        public void AddToPlayHistory(List<PlayHistoryDef> playHistory)
        {
            foreach (PlayHistoryDef def in playHistory)
            {
                item.Init(def);
                item.Layout(GetItemWidth());
                this.scrollWindow.AddItem(def, GetItemWidth(), item.GetHeight());
            }
        }

        /// <summary>
        /// On a real size change, lays out the window, scrolls to the top and rebuilds every row
        /// from defs, since row heights depend on the width.
        /// </summary>
        public void Layout(int width, int height)
        {
            // no need to redundantly re-layout
            if ((this.layoutWidth == width) && (this.layoutHeight == height) )
                return;
            this.layoutWidth = width;
            this.layoutHeight = height;

            this.scrollWindow.Layout(width, height, 1, new Vector2(), true);
            this.scrollWindow.SetScrollPercent((0));
            SetPlayHistory(this.defs, false);
        }

        public PlayHistoryListItem GetPlayHistoryListItem(PlayHistoryDef def)
        {
            var item = playHistoryListItemPool.GetNextObject(this.controller);
            item.Init(def);
            item.Layout(GetItemWidth());
            return item;
        }

        public void ReturnPlayHistoryListItem(Drawable returnItem)
        {
            playHistoryListItemPool.ReturnObject((PlayHistoryListItem)returnItem);
        }
    }
}
