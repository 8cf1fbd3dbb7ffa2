/*
 * Shows every changelog entry as a vertically scrolling, recycled list with a scroll bar, a mask,
 * and mouse-wheel, flick and gamepad scrolling. Layout sizes the mask and scroll bar and then
 * rebuilds the pane. SetChangelog measures each entry's text height with one scratch Drawable so
 * that the pane knows each row's height before any row exists. The pane asks GetChangeLogListItem
 * for a pooled ChangelogListItem when a row needs one and returns it through
 * ReturnChangeLogListItem, so the same item objects are reused for different entries.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

using CrusadersGame.Defs;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
using UnityGameEngine.GamePad;
using CrusadersGame.GameScreen;

namespace CrusadersGame.Dialogs
{
    class ChangelogList : Drawable
    {
        ScrollPaneVHRecycling<ChangeLogDef, ChangelogListItem> changelogPane = new ScrollPaneVHRecycling<ChangeLogDef, ChangelogListItem>();
        ScrollBar scrollBar = new ScrollBar();
        public Action<GraphicDef> OnItemSelected;
        int height = 10;
        int width = 10;

        Drawable mask = new Drawable();
        ObjectPool<ChangelogListItem> changelogListItemPool = new ObjectPool<ChangelogListItem>();

        public ChangelogList()
        {
            scrollBar.SetScrollPane(changelogPane);

            scrollBar.Init("AdventureSelectScrollButton", "ScrollBG", "AdventureScroller");
            
            // Mask level 8 is the level that ChangelogListItem passes to SetMasked, so the rows
            // are clipped to this box.
            mask.SetMask(8);
            mask.MouseWheel = true;
            mask.Events.MouseWheel += Events_MouseWheel;
            // These handlers let touches on empty space drive the scroll bar; GetChangeLogListItem
            // hooks the same two handlers on each row background.
            mask.Events.MouseFlick += scrollBar.Flicked;
            mask.Events.MouseDown += scrollBar.BeginTouchScroll;

            addChild(mask);
            // Index 0 puts the mask behind the pane and the scroll bar, so it only receives input
            // that nothing on top takes.
            setChildIndex(mask, 0);
            addChild(changelogPane);
            addChild(scrollBar);
        }

        void Events_MouseWheel(Drawable e, float velocity)
        {
            scrollBar.MouseWheel(velocity);
        }

        public void ScrollByGamepad(float velocity)
        {
            // Gamepad input is scaled down by 20 against mouse-wheel input. A full stick push
            // (magnitude 1) scrolls like a wheel step of 0.05.
            if (scrollBar.AllowScroll)
                scrollBar.MouseWheel(velocity / 20f);
        }

        public void Layout(int width, int height)
        {
            this.height = height;
            scrollBar.SetHeight(height, 0, 0);
            scrollBar.X = width - scrollBar.Width;
            // The content width leaves room for the scroll bar plus half of it again. For example,
            // width 1235 with a 20-wide bar gives 1205.
            this.width = width - (int)(scrollBar.Width * 1.5f);

            mask.GetSprite().SetAsBox(this.width, height, Color.black, Color.black);
            mask.X = 0;

            this.changelogPane.Init(height, 1, false);
            changelogPane.UpdateItemPositions(0, 0);
            // Every Layout rebuilds all rows from the global changelog data, not from a list
            // passed in earlier.
            SetChangelog(Defs.CrusadersGameDataSet.Instance.ChangeLogDefines);
        }

        /// <summary>
        /// Row heights are worked out here because the pane needs them before any ChangelogListItem
        /// exists; `width` inside this method is the content width set by Layout.
        /// </summary>
        public void SetChangelog(List<ChangeLogDef> changelogDefs)
        {
            Drawable d = new Drawable();
            float upHeight = 0;
            d.TextAreaWidth = this.width - 20;
            
            changelogPane.ClearPane();
            // Entries are added from the end of the list backwards, so the last definition becomes
            // the first row.
            for (int i = changelogDefs.Count - 1; i >= 0; i--)
            {
                d.SetText(changelogDefs[i].Version, "Verdana12", "left");
                upHeight += d.TextHeight;
                d.SetText(changelogDefs[i].Title, "Verdana12", "left");
                upHeight += d.TextHeight;
                string fullContent = changelogDefs[i].Content.Replace("\r", string.Empty);
                // Content is measured in 10000-character chunks. A 25000-character text gives mod
                // 2 and chunks of 10000, 10000 and 5000; a text of exactly 20000 ends with an
                // empty chunk.
                int mod = fullContent.Length / 10000;
                int start = 0;

                for (int j = 0; j <= mod; j++)
                {
                    var stringLength = j == mod ? (fullContent.Length - start) : 10000;
                    d.SetText(fullContent.Substring(start, stringLength), UISettings.LargeChangeLogFont || GameSettings.IsConsole ? "Verdana16" : "Verdana11", "left");
                    start += 10000;
                    upHeight += d.TextHeight;
                }


                changelogPane.AddItem(new RecycledScrollItem<ChangeLogDef, ChangelogListItem>(
                    changelogDefs[i],
                    width,
                    (int)upHeight + (UISettings.LargeChangeLogFont ? 85 : 50),                    
                    GetChangeLogListItem,
                    ReturnChangeLogListItem));
                
                upHeight = 0;
            }
        }

        public ChangelogListItem GetChangeLogListItem(ChangeLogDef def)
        {
            // Pooled items keep their event hooks across reuse. A null Def marks an item that has
            // never been initialized, because Init always sets Def.
            ChangelogListItem li = changelogListItemPool.GetNextObject();

            if (li.Def == null)
            {
                // This object is a new object, we need to set up the initial Drawable Events
                li.background.Events.MouseFlick += scrollBar.Flicked;
                li.background.Events.MouseDown += scrollBar.BeginTouchScroll;
            }
            
            // Layout runs before Init so the item's width is set before SetTexts wraps the text;
            // Init then lays the item out again with its new content.
            li.Layout(width);
            li.Init(def);
            return li;
        }

        public void ReturnChangeLogListItem(Drawable returnItem)
        {
            changelogListItemPool.ReturnObject((ChangelogListItem)returnItem);
        }

        public bool OnGamepadAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector)
        {
            AxisDirection direction = GamepadUtils.GetDirectionFromVector(vector);

            // Only sustained up or down pushes on either stick scroll; all other input returns
            // false for the dialog to handle.
            if (mode == GamepadAxisMode.Sustain && (direction == AxisDirection.Up || direction == AxisDirection.Down))
            {
                switch (axis)
                {
                    case GamepadAxis.RightStick:
                    case GamepadAxis.LeftStick:

                        float velocity = direction == AxisDirection.Up ? vector.magnitude : -vector.magnitude;
                        ScrollByGamepad(velocity);

                        // Returns true even when the scroll bar refuses to scroll, so the dialog
                        // never sees that input.
                        return true;
                }
            }

            return false;
        }
    }
}
