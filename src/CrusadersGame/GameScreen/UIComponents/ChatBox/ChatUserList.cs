/*
 * Lists a chat room's users in a scrolling, clipped panel with up and down buttons that step one
 * row at a time. Each user is wrapped in a ChatMessageDef marked as link-only and drawn with the
 * same pooled ChatMessageItem rows used for messages. Those rows are created and returned through
 * callbacks given to the scroll window. AddUser skips users whose ID is already listed.
 * RefreshList and RelayoutWindow both clear the list and add users again, so only the order and
 * content of chatUsers decide what is shown. Layout must run first, because row widths come from
 * the laid-out widths.
 */
using CrusadersGame.ChatHandler;
using CrusadersGame.Dialogs;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen.UIComponents.ChatBox
{
    public class ChatUserList : Drawable
    {
        private ChatBox chatBox;

        protected Drawable background = new Drawable("ChatBoxMid");

        protected DrawableButton scrollUp = new DrawableButton("Button_TinyDarkGray", string.Empty);
        protected DrawableButton scrollDown = new DrawableButton("Button_TinyDarkGray", string.Empty);

        protected Drawable scrollUpArrow = new Drawable("Icon_ScrollUp");
        protected Drawable scrollDownArrow = new Drawable("Icon_ScrollDown");

        /// <summary>
        /// Users currently shown, in display order; AddUser uses it to reject duplicate IDs.
        /// </summary>
        public List<ChatUserDef> chatUsers = new List<ChatUserDef>();

        private ScrollWindow<ChatMessageDef> scrollWindow = new ScrollWindow<ChatMessageDef>("Chat_ScrollButton", "ScrollBG", "Button_TinyDarkGray", false, 2);

        /// <summary>
        /// Receives the user's wrapped ChatMessageDef, not the ChatUserDef itself.
        /// </summary>
        public Action<ChatMessageDef> UserClicked;

        public int LayoutWidth;
        public int LayoutHeight;

        private int scrollWindowWidth;
        public ChatUserList(ChatBox chatBox)
        {
            this.chatBox = chatBox;
            background.NineRect = new Rect(0.45f, 0.5f, 0.55f, 0.55f);
            scrollWindow.DisplayItemSource = GetChatMessageItem;
            scrollWindow.DisplayItemReturn = ReturnChatMessageItem;
            scrollWindow.ScrollBar.SetScrollerIcon("Icon_ScrollBar");
            scrollWindow.ScrollBar.SetScrollerOnly(true);
            scrollWindow.SetMaskLayer(4);

            // Unlike the message box's fixed pixel steps, these buttons move by a whole row.
            scrollUp.OnClick = scrollWindow.ScrollPane.ScrollUpOneItem;

            scrollDown.OnClick = scrollWindow.ScrollPane.ScrollDownOneItem;

            scrollUp.MinimumClickRegionSize = scrollDown.MinimumClickRegionSize = 7;

            scrollUpArrow.MouseEnabled = false;
            scrollDownArrow.MouseEnabled = false;

            scrollWindow.Enabled = true;

            addChild(background);
            addChild(scrollWindow);
            addChild(scrollUp);
            addChild(scrollDown);
            addChild(scrollUpArrow);
            addChild(scrollDownArrow);
        }

        private void ReturnChatMessageItem(Drawable item)
        {
            itemPool.ReturnObject(item);
            activeItems.Remove((ChatMessageItem)item);
        }

        ObjectPool<ChatMessageItem> itemPool = new ObjectPool<ChatMessageItem>();
        List<ChatMessageItem> activeItems = new List<ChatMessageItem>();
        ChatMessageItem metricItem = new ChatMessageItem();
        private Dictionary<ChatUserDef, ChatMessageDef> displayItemsByChatUserDef = new Dictionary<ChatUserDef, ChatMessageDef>();

        private Drawable GetChatMessageItem(ChatMessageDef data)
        {
            ChatMessageItem item = itemPool.GetNextObject();
            // Rows are 33 pixels narrower than the list's full layout width.
            item.Layout(LayoutWidth - 26 - 7);
            item.Init(data, (d) =>
            {
                CheckClick(d, item);
            });
            activeItems.Add(item);
            return item;
        }

        /// <summary>
        /// Unity's mouse Y counts up from the bottom, so it is flipped before testing the
        /// background's screen rect. Clicks are forwarded only when the pointer is inside the list.
        /// </summary>
        private void CheckClick(ChatMessageDef def, Drawable d)
        {
            Rect itemRect = background.ScreenRect;
            if (itemRect.Contains(new Vector2(Input.mousePosition.x, GameSettings.ScreenHeight - Input.mousePosition.y)))
            {
                UserClicked?.Invoke(def);
            }
        }

        public void AddUser(ChatUserDef chatUserDef)
        {
            // Duplicates are found by ID with a linear scan, so adding a user already shown has no
            // effect.
            for (int i = 0; i < chatUsers.Count; i++)
            {
                if (chatUsers[i].ID == chatUserDef.ID)
                {
                    return;
                }
            }

            
            // The user is shown as a name-only entry with an empty channel name, carrying the
            // user's ID, admin level and color.
            ChatMessageDef displayItem = new ChatMessageDef(null);
            displayItem.UserID = chatUserDef.ID;
            displayItem.Name = chatUserDef.Name;
            displayItem.ChannelName = string.Empty;
            displayItem.UserLinkOnly = true;
            displayItem.AdminLevel = chatUserDef.AdminLevel;
            displayItem.HexColor = chatUserDef.HexColor;

            metricItem.Layout(scrollWindowWidth - 20);
            metricItem.Init(displayItem, UserClicked);

            // The row height is the measured height plus 5 pixels of spacing, at scrollWindowWidth
            // - 20.
            scrollWindow.AddItem(displayItem, scrollWindowWidth - 20, (int)metricItem.GetMessageHeight() + 5);
            scrollWindow.Enabled = true;
            chatUsers.Add(chatUserDef);
        }

        /// <summary>
        /// Removes the user from chatUsers using List.Remove's equality, drops any mapped display
        /// item, then rebuilds the whole list.
        /// </summary>
        public void RemoveUser(ChatUserDef chatUserDef)
        {
            Debug.Log("RemoveUser< "+ chatUsers.Count);
            chatUsers.Remove(chatUserDef);
            Debug.Log("RemoveUser: user removed....? " + chatUsers.Count);
            if (displayItemsByChatUserDef.ContainsKey(chatUserDef))
            {
                Debug.Log("displayItems had a chat user ");
                ChatMessageDef displayItem = displayItemsByChatUserDef[chatUserDef];
                scrollWindow.RemoveItem(displayItem);
                displayItemsByChatUserDef.Remove(chatUserDef);
            }

            RelayoutWindow(false);
        }

        /// <summary>
        /// Reused scratch list for RelayoutWindow, so a rebuild does not allocate a new list.
        /// </summary>
        List<ChatUserDef> listCopy = new List<ChatUserDef>();

        /// <summary>
        /// The parameter is not read; the view always ends at percent 0.
        /// </summary>
        public void RelayoutWindow(bool scrollToTo = true)
        {
            scrollWindow.Clear();

            listCopy.Clear();
            chatUsers.ForEach((ChatUserDef u) =>
            {
                listCopy.Add(u);
            });
            // chatUsers must be emptied before re-adding, or AddUser's ID check would skip every
            // user and leave the window empty.
            chatUsers.Clear();

            foreach (var user in listCopy)
            {
                AddUser(user);
            }

            scrollWindow.SetScrollPercent(0);
        }

        public void Clear()
        {
            chatUsers.Clear();
            displayItemsByChatUserDef.Clear();
            scrollWindow.Clear();
        }

        /// <summary>
        /// Users are added in the dictionary's enumeration order; repeated IDs are dropped by
        /// AddUser.
        /// </summary>
        public void RefreshList(ChatRoomData chatRoomData)
        {
            Clear();
            Dictionary<int, ChatUserDef> users = chatRoomData.GetAllUsers();
            foreach (KeyValuePair<int, ChatUserDef> user in users)
            {
                AddUser(user.Value);
            }
        }

        public void Layout(int width, int height)
        {
            LayoutHeight = height;
            LayoutWidth = width;
            background.Width = width;
            background.Height = height;

            scrollWindow.X = 7;
            scrollWindow.Y = 4;
            // Example with width 200: scrollWindowWidth is 187, the window is laid out 185 wide,
            // and the buttons sit at X 178.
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

            scrollUpArrow.X = scrollUp.X + (scrollUp.Width - scrollUpArrow.Width) / 2;
            scrollUpArrow.Y = scrollUp.Y + (scrollUp.Height - scrollUpArrow.Height) / 2;

            scrollDownArrow.X = scrollDown.X + (scrollDown.Width - scrollDownArrow.Width) / 2;
            scrollDownArrow.Y = scrollDown.Y + (scrollDown.Height - scrollDownArrow.Height) / 2;

            int barWidth = 16;
            int barX = scrollWindowWidth - barWidth;

            // The bar's Y is relative to the scroll window: 1 + 17 + 1 - 4 = 15.
            int barY = (int)(scrollUp.Y + scrollButtonHeight + 1 - scrollWindow.Y);
            int barH = (int)(background.Height - ((2 * scrollUp.Height) + 3));

            scrollWindow.SetScrollBarRect(barX, barY, barWidth, barH);
        }
    }
}
