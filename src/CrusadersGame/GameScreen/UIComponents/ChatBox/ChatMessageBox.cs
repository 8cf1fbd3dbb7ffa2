/*
 * Shows a chat room's message history in a scrolling, clipped panel with its own up and down
 * buttons. UpdateMessages appends the room's latest message to a capped history list and to the
 * scroll window. RelayoutWindow rebuilds the whole window from that list. Row heights come from
 * one off-screen measuring item, and visible rows are pooled ChatMessageItems created and returned
 * through callbacks given to the scroll window. Layout must run before messages are added, because
 * row widths come from scrollWindowWidth. Scrolling is turned off while any active dialog has
 * blocker info.
 */
using CrusadersGame.ChatHandler;
using CrusadersGame.Dialogs;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityGameEngine.Dialogs;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen.UIComponents.ChatBox
{
    public class ChatMessageBox : Drawable
    {
        private ChatBox chatBox;

        protected Drawable background = new Drawable("ChatBoxMid");

        /// <summary>
        /// Holds ChatMessageDef data rather than drawables; the drawable for each row is produced
        /// by GetChatMessageItem and handed back through ReturnChatMessageItem.
        /// </summary>
        private ScrollWindow<ChatMessageDef> scrollWindow = new ScrollWindow<ChatMessageDef>("Chat_ScrollButton", "ScrollBG", "Button_TinyDarkGray",false, 2);

        protected DrawableButton scrollUp = new DrawableButton("Button_TinyDarkGray", string.Empty);
        protected DrawableButton scrollDown = new DrawableButton("Button_TinyDarkGray", string.Empty);

        protected Drawable scrollUpArrow = new Drawable("Icon_ScrollUp");
        protected Drawable scrollDownArrow = new Drawable("Icon_ScrollDown");

        /// <summary>
        /// History that RelayoutWindow rebuilds the scroll window from; UpdateMessages keeps it at
        /// no more than 199 entries.
        /// </summary>
        protected List<ChatMessageDef> messages = new List<ChatMessageDef>();

        /// <summary>
        /// Invoked without a null check, so a handler must be attached before any message can be
        /// clicked.
        /// </summary>
        public Action<ChatMessageDef> MessageClicked;

        private int layoutWidth;
        private int scrollWindowWidth;

        public int LayoutHeight;

        public ChatMessageBox(ChatBox chatBox)
        {
            this.chatBox = chatBox;
            background.NineRect = new Rect(0.45f, 0.5f, 0.55f, 0.55f);
            scrollWindow.DisplayItemSource = GetChatMessageItem;
            scrollWindow.DisplayItemReturn = ReturnChatMessageItem;
            scrollWindow.ScrollBar.SetScrollerIcon("Icon_ScrollBar");
            scrollWindow.ScrollBar.SetScrollerOnly(true);
            scrollWindow.SetMaskLayer(30);
            

            scrollUpArrow.MouseEnabled = false;
            scrollDownArrow.MouseEnabled = false;

            // Each button click moves the view 60 pixels; negative moves up.
            scrollUp.OnClick = () =>
            {
                scrollWindow.ScrollPixelAmount(-60);
            };

            scrollDown.OnClick = () =>
            {
                scrollWindow.ScrollPixelAmount(60);
            };

            scrollUp.MinimumClickRegionSize = scrollDown.MinimumClickRegionSize = 7;

            // All three dialog events lead to the same recheck, so scrolling follows whichever
            // dialogs are currently active.
            DialogManager.Instance.ActiveDialogsChanged +=OpenDialogsChanged;
            DialogManager.Instance.DialogAvailableChanged  +=(a) =>
            {
                OpenDialogsChanged();
            };

            DialogManager.Instance.DialogTransitioned+=(a, b) =>
            {
                OpenDialogsChanged();
            }; 
            

            addChild(background);
            addChild(scrollWindow);
            addChild(scrollUp);
            addChild(scrollDown);
            addChild(scrollUpArrow);
            addChild(scrollDownArrow);
        }

        public ScrollWindow<ChatMessageDef> ScrollWindow { get { return scrollWindow; } }

        /// <summary>
        /// Scrolling is enabled only when no active dialog has a non-null BlockerInfo; the loop
        /// stops at the first one that does.
        /// </summary>
        private void OpenDialogsChanged()
        {
            bool hasModal = false;

            foreach (var dialog in DialogManager.Instance.ActiveDialogs)
            {
                hasModal = dialog.BlockerInfo != null;
                if (hasModal)
                {
                    break;
                }
            }

            scrollWindow.Enabled = !hasModal;
        }

        /// <summary>
        /// Puts the row back in the pool and stops tracking it, pairing with GetChatMessageItem.
        /// </summary>
        private void ReturnChatMessageItem(Drawable item)
        {
            itemPool.ReturnObject(item);
            activeItems.Remove((ChatMessageItem)item);
        }

        ObjectPool<ChatMessageItem> itemPool = new ObjectPool<ChatMessageItem>();
        List<ChatMessageItem> activeItems = new List<ChatMessageItem>();
        /// <summary>
        /// Never added as a child; it is only laid out and filled with a message so its height can
        /// be measured before the row is added.
        /// </summary>
        ChatMessageItem metricItem = new ChatMessageItem();

        /// <summary>
        /// Each row is laid out 25 pixels narrower than the scroll window, the same width used when
        /// measuring, so the measured height matches the shown row.
        /// </summary>
        private Drawable GetChatMessageItem(ChatMessageDef data)
        {
            ChatMessageItem item = itemPool.GetNextObject();
            item.Layout(scrollWindowWidth - 25);
            item.Init(data, (def) =>
            {
                MessageClickedCheckOutOfBounds(def, item);
            });
            activeItems.Add(item);
            return item;
        }

        /// <summary>
        /// Only the room's LastMessage is appended, so this must be called once for each new
        /// message.
        /// </summary>
        public void UpdateMessages(ChatRoomData chatroom)
        {
            ChatMessageDef lastMessage = chatroom.LastMessage;

            // When the history already holds 199 entries, the oldest is dropped before adding; for
            // example 199 becomes 198, then 199 again.
            if (messages.Count >= 199)
            {
                messages.RemoveAt(0);
            }

            messages.Add(lastMessage);

            metricItem.Layout(scrollWindowWidth - 25);
            metricItem.Init(lastMessage, (def) =>
            {
                MessageClickedCheckOutOfBounds(def, metricItem);
            });

            // The row height is the measured text height plus 5 pixels of spacing; a 32-pixel
            // message takes 37.
            scrollWindow.AddItem(lastMessage, scrollWindowWidth, (int)metricItem.GetMessageHeight() + 5);
            // The view jumps to percent 1 only if it was already at 1 or below 0.05, so a reader
            // scrolled part way through keeps their place.
            if (scrollWindow.GetScrollPercent() == 1 || 
                scrollWindow.GetScrollPercent() < 0.05f)
            {
                scrollWindow.SetScrollPercent(1);
            }
            scrollWindow.Enabled = true;
        }

        /// <summary>
        /// Every stored message is measured again at the current width, which is needed after a
        /// width change because wrapped heights change.
        /// </summary>
        public void RelayoutWindow()
        {
            scrollWindow.Clear();

            foreach(var message in messages)
            {
                metricItem.Layout(scrollWindowWidth - 25);
                metricItem.Init(message, (def) =>
                {
                    MessageClickedCheckOutOfBounds(def, metricItem);
                });
                scrollWindow.AddItem(message, scrollWindowWidth, (int)metricItem.GetMessageHeight() + 5);
            }

            scrollWindow.SetScrollPercent(1);
        }

        /// <summary>
        /// Unity's mouse Y counts up from the bottom, so it is flipped against the screen height
        /// before testing the box's top-down screen rect. A click is forwarded only when the
        /// pointer lies inside the box.
        /// </summary>
        private void MessageClickedCheckOutOfBounds(ChatMessageDef def, Drawable d)
        {
            Rect itemRect = background.ScreenRect;
            if (itemRect.Contains(new Vector2(Input.mousePosition.x, GameSettings.ScreenHeight - Input.mousePosition.y)))
            {
                MessageClicked(def);
            }
        }

        /// <summary>
        /// Example with width 200: scrollWindowWidth is 200 - 7 - 6 = 187, the window is laid out
        /// 185 wide and height - 6 tall, and the buttons sit at X 178.
        /// </summary>
        public void Layout(int width, int height)
        {
            LayoutHeight = height;
            layoutWidth = width;
            background.Width = width;
            background.Height = height;

            scrollWindow.X = 7;
            scrollWindow.Y = 4;

            scrollWindowWidth = width - (int)scrollWindow.X - 6;

            scrollWindow.Layout(scrollWindowWidth - 2, height - (int)scrollWindow.Y - 2, 1);

           

            int scrollButtonWidth = 16;
            scrollUp.X = width - 6 - scrollButtonWidth;
            scrollUp.Y = 1;
            scrollUp.SetWidth(scrollButtonWidth);
            int scrollButtonHeight = 17;
            scrollUp.SetHeight(scrollButtonHeight);

            scrollDown.X = scrollUp.X;
            scrollDown.Y = height - scrollButtonHeight;
            scrollDown.SetHeight(scrollButtonHeight);
            scrollDown.SetWidth(scrollButtonWidth);

            int barWidth = 16;
            int barX = scrollWindowWidth - barWidth;

            // The bar rect is relative to the scroll window, so its Y subtracts the window's own
            // Y: 1 + 17 + 1 - 4 = 15.
            int barY = (int)(scrollUp.Y + scrollButtonHeight + 1 - scrollWindow.Y);
            int barH = (int)(background.Height - ((2*scrollUp.Height)+3));

            scrollWindow.SetScrollBarRect(barX, barY, barWidth, barH);

            // Centers each arrow on its button; a 16-wide button with an 8-wide arrow puts the
            // arrow 4 pixels in.
            scrollUpArrow.X = scrollUp.X + (scrollUp.Width - scrollUpArrow.Width) / 2;
            scrollUpArrow.Y = scrollUp.Y + (scrollUp.Height - scrollUpArrow.Height) / 2;
            
            scrollDownArrow.X = scrollDown.X + (scrollDown.Width - scrollDownArrow.Width) / 2;
            scrollDownArrow.Y = scrollDown.Y + (scrollDown.Height - scrollDownArrow.Height) / 2;
        }
    }
}
