/*
 * Shows an event's FAQ as a scrolling list of headers and paragraphs, in a dialog sized to 70% of
 * the screen. Init lays out first, then loads the event's FAQ text by key and splits it into
 * alternating header and body rows. Each row is added with a height measured on a spare item. The
 * scroll window builds visible rows on demand through GetEventItem, which draws items from a pool,
 * and hands them back through ReturnEventItem. Show resets the scroll to the top and enables the
 * window, Hide disables it, and holding the stick up or down scrolls it.
 */
using System.Linq;
using System;
using System.Text.RegularExpressions;
using CrusadersGame.Defs;
using CrusadersGame.SpecialEvent;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Dialogs;
using UnityGameEngine.GamePad;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Dialogs
{
    class EventFAQDialog : Dialog
    {
        /// <summary>
        /// Per-row data. The drawable for a row is built only when the scroll window asks for it.
        /// </summary>
        struct ScrollPaneItem
        {
            public string String;
            public bool IsHeader;

            public ScrollPaneItem(string String, bool IsHeader)
            {
                this.String = String;
                this.IsHeader = IsHeader;
            }
        }

        private GenericDialogBackground background;
        private Drawable scrollPaneBackground = new Drawable("ContainerBox2");
        private ScrollWindow<ScrollPaneItem> scrollPane =
            new ScrollWindow<ScrollPaneItem>("Chat_ScrollButton", "ScrollBG", "Button_TinyDarkGray", false, 2);
        /// <summary>
        /// Used only to measure the height of each row before it is added.
        /// </summary>
        private EventFAQItem tempItem = new EventFAQItem();
        ObjectPool<EventFAQItem> eventFaqItemPool = new ObjectPool<EventFAQItem>();

        private int itemWidth;

        public EventFAQDialog(Drawable parentClip)
            : base(parentClip)
        {
            background = new GenericDialogBackground("Event FAQ", (int)(GameSettings.ScreenWidth * .7f),
                (int)(GameSettings.ScreenHeight * .7f), OnCloseButtonPressed);

            // A provisional width that Layout replaces with the scroll pane's inner width.
            itemWidth = (int)(background.BackgroundWidth * .95f);

            ClickBackgroundToClose = true;

            scrollPane.DisplayItemReturn = ReturnEventItem;
            scrollPane.DisplayItemSource = GetEventItem;

            scrollPaneBackground.NineRect = Drawable.DefaultNineRect;

            addChild(background);
            addChild(scrollPaneBackground);
            addChild(scrollPane);

            if (GameSettings.IsConsole)
            {
                // Console shows a bottom context menu with no buttons.
                ConsoleButtonData[] consoleContextMenuButtons = new ConsoleButtonData[0];
                SetBottomContextMenu(consoleContextMenuButtons);
                addChild(bottomContextMenu);
            }
        }

        private void OnCloseButtonPressed()
        {
            Hide();
        }

        private void SetEventFAQItems(string eventText)
        {
            // The capturing group makes Split keep each title span as its own element, and the
            // lazy match ends each one at the first closing span tag. For <span
            // class="italic_title">Q</span><span class="italic">A</span>, the result with empties
            // removed is the title span followed by the body span.
            var texts = Regex.Split(eventText, "(<span class=\"italic_title\">[\\s\\S]+?<\\/span>)").Where(l => l != String.Empty).ToArray();
            scrollPane.Clear();

            for (int i = 0; i < texts.Length; i++)
            {
                string text = String.Empty;
                // Relies on the text starting with a title span and then alternating with bodies.
                // Even positions become headers and odd ones become bodies, each stripped of its
                // span tags.
                bool isHeader = i % 2 == 0;
                if (i % 2 == 0)
                    text = texts[i].Replace("<span class=\"italic_title\">", String.Empty).Replace("</span>", String.Empty);
                else
                    text = texts[i].Replace("<span class=\"italic\">", String.Empty).Replace("</span>", String.Empty);

                tempItem.Init(text, itemWidth, isHeader);
                // Rows are added with the height their text takes at itemWidth, so Layout must set
                // itemWidth before this runs.
                scrollPane.AddItem(new ScrollPaneItem(text, isHeader), itemWidth, tempItem.ItemHeight);
            }
        }

        private Drawable GetEventItem(ScrollPaneItem data)
        {
            var item = eventFaqItemPool.GetNextObject();

            item.Init(data.String, itemWidth, data.IsHeader);

            return item;
        }

        private void ReturnEventItem(Drawable returnItem)
        {
            eventFaqItemPool.ReturnObject(returnItem);
        }

        public void Init(SpecialEventHandler specialEvent)
        {
            // Layout runs first so that itemWidth matches the scroll pane before rows are
            // measured.
            Layout();

            // The key is "event", then the event ID, then "faqs"; event 12 reads "event12faqs".
            string textDefineKey = "event" + specialEvent.EventID + "faqs";
            var eventText = CrusadersGameDataSet.Instance.GetTextDefineByKey(textDefineKey);
            SetEventFAQItems(eventText);
        }

        public void Show()
        {
            Layout();

            scrollPane.SetScrollPercent(0);
            scrollPane.Enabled = true;

            ShowDialog(null);
        }

        public override void Hide(bool instant = false)
        {
            base.Hide(instant);

            scrollPane.Enabled = false;
        }

        public void Layout()
        {
            background.Layout((int)(GameSettings.ScreenWidth * .7f), (int)(GameSettings.ScreenHeight * .7f));

            scrollPaneBackground.Width = background.BackgroundWidth - 40;
            // The panel sits 20 pixels in from each side. Its top is half the title box's height
            // plus 20 below the top of the main background, and its height leaves a further 20
            // pixels at the bottom.
            scrollPaneBackground.Height = background.BackgroundHeight - ((background.TitleBoxHeight / 2f) + 20) - 20;
            scrollPaneBackground.X = 20;
            scrollPaneBackground.Y = (background.TopOfMainBG) + (background.TitleBoxHeight / 2f) + 20;

            scrollPane.X = scrollPaneBackground.X + 4;
            scrollPane.Y = scrollPaneBackground.Y + 4;
            scrollPane.Layout((int)scrollPaneBackground.Width - 8, (int)scrollPaneBackground.Height - 9, 1, Vector2.zero, true);

            // Rows span the pane's inner width, less the scroll bar.
            itemWidth = (int)(scrollPaneBackground.Width - 8 - scrollPane.ScrollBar.Width);

            if (GameSettings.IsConsole)
            {
                // The console context menu is placed directly below the background.
                bottomContextMenu.Layout((int)background.BackgroundWidth, 60);
                bottomContextMenu.X = background.X;
                bottomContextMenu.Y = background.BackgroundHeight;
            }
        }

        public override bool OnGamepadOwnerAxis(GamepadAxis axis, GamepadAxisMode mode, Vector2 vector)
        {
            var dir = GamepadUtils.GetDirectionFromVector(vector);

            // Only held up or down stick input scrolls. Up passes the vector's magnitude and down
            // passes its negative, so a down push of length 0.8 scrolls by -0.8. All other input
            // goes to the base dialog.
            if (mode == GamepadAxisMode.Sustain && (dir == AxisDirection.Up || dir == AxisDirection.Down))
            {
                switch (axis)
                {
                    case GamepadAxis.LeftStick:
                    case GamepadAxis.RightStick:
                    {
                        var mag = dir == AxisDirection.Up ? vector.magnitude : -vector.magnitude;
                        scrollPane.ScrollByGamepad(mag);
                        return true;
                    }
                }
            }

            return base.OnGamepadOwnerAxis(axis, mode, vector);
        }
    }
}
