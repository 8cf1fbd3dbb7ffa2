/*
 * Shows the chat box's header with the current room and its user count. It toggles a room list
 * panel that pops up above the header and lets the header act as a handle for dragging the chat
 * box. A mouse-down on the header subscribes to global mouse move and up events. Moving more than
 * 15 pixels before release starts the drag, and release unsubscribes. While the panel is open, a
 * global mouse-up outside both the panel and the header closes it. Choosing a room closes the
 * panel and asks the chat handler to change rooms. ChatRoomSelectorPanel keeps its own copy of the
 * room list and rebuilds its pooled rows whenever users join or leave.
 */
using CrusadersGame.ChatHandler;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen.UIComponents.ChatBox
{
    public class ChatRoomSelector : Drawable
    {
        private ChatBox chatBox;

        protected Drawable background = new Drawable("ChatBoxTop");

        protected Drawable currentChatRoomName = new Drawable();

        private ChatRoomSelectorPanel chatRoomSelectionPanel;

        /// <summary>
        /// Invisible overlay that receives the header's clicks and drags.
        /// </summary>
        private Drawable clickRegion = new Drawable("circle_14");

        private ChatRoomDef currentRoom;

        private Vector2 dragStartPosition = new Vector2();

        public ChatRoomSelector(ChatBox chatBox)
        {
            clickRegion.NineRect = Drawable.CenterNineRect;
            clickRegion.Alpha = 0;

            this.chatBox = chatBox;
            background.NineRect = Drawable.DefaultNineRect;
            addChild(background);

            chatRoomSelectionPanel = new ChatRoomSelectorPanel(chatBox);

            addChild(currentChatRoomName);
            

            clickRegion.Events.MouseClick += Events_MouseClick;
            clickRegion.Events.MouseDown += Events_MouseDown;
            

            addChild(clickRegion);

            chatRoomSelectionPanel.OnRoomSelected = RoomSelected;
        }

        /// <summary>
        /// Records where the press began; these subscriptions last until MouseUp removes them.
        /// </summary>
        private void Events_MouseDown(Drawable e)
        {
            dragStartPosition = MouseUpdater.MousePos;

            MouseUpdater.Instance.MouseUp += MouseUp;
            MouseUpdater.Instance.MouseMove += MouseMove;            
        }

        private void MouseUp(Vector2 e)
        {
            MouseUpdater.Instance.MouseUp -= MouseUp;
            MouseUpdater.Instance.MouseMove -= MouseMove;
        }

        private void MouseMove(Vector2 e)
        {
            // Movement of more than 15 pixels from the press point counts as a drag. The move
            // handler then removes itself so StartDrag is called only once per press; the later
            // removal in MouseUp is harmless, because removing an absent delegate does nothing.
            if((dragStartPosition - e).magnitude > 15)
            {
                chatBox.StartDrag();
                MouseUpdater.Instance.MouseMove -= MouseMove;
            }
        }

        /// <summary>
        /// Whether the panel is open is read from whether it currently has a parent.
        /// </summary>
        private void Events_MouseClick(Drawable e)
        {
            if(!chatRoomSelectionPanel.HasParent)
            {
                ShowSelectionPanel();
            }
            else
            {
                HideSelectionPanel();
            }
        }

        /// <summary>
        /// Takes a release point in screen coordinates and closes the panel only if it falls
        /// outside both the panel and the header background, so clicks inside either one leave it
        /// open.
        /// </summary>
        private void CheckHideRoomSelectionPanel(Vector2 e)
        {
            if (!chatRoomSelectionPanel.ScreenRect.Contains(e))
            {
                if (!background.ScreenRect.Contains(e))
                {
                    HideSelectionPanel();
                }
            }
        }


        /// <summary>
        /// The panel is hidden before the room change is requested.
        /// </summary>
        public void RoomSelected(ChatRoomDef def)
        {
            HideSelectionPanel();

            chatBox.ChatHandler.ChangeRoom(def.ServerID, def.RoomID, def.InstanceID);
        }

        /// <summary>
        /// The outside-click handler is subscribed only while the panel is shown, and
        /// HideSelectionPanel removes it.
        /// </summary>
        public void ShowSelectionPanel()
        {
            MouseUpdater.Instance.MouseUp += CheckHideRoomSelectionPanel;
            addChild(chatRoomSelectionPanel);
        }

        public void HideSelectionPanel()
        {
            MouseUpdater.Instance.MouseUp -= CheckHideRoomSelectionPanel;
            removeChild(chatRoomSelectionPanel);
        }

        public void SetRooms(List<ChatRoomDef> chatRooms)
        {
            chatRoomSelectionPanel.SetRooms(chatRooms);
        }

        int layoutWidth;
        int layoutHeight;

        /// <summary>
        /// The label is refreshed with the stored room, so a changed UserCount on that def shows
        /// up.
        /// </summary>
        public void UserJoined(ChatUserDef user)
        {
            SetCurrentRoom(currentRoom);
            
            chatRoomSelectionPanel.UserJoined(user) ;
        }

        

        public void UserLeft(ChatUserDef user)
        {
            SetCurrentRoom(currentRoom);

            chatRoomSelectionPanel.UserLeft(user);
        }

        /// <summary>
        /// A null room is stored, but the label keeps its previous text.
        /// </summary>
        public void SetCurrentRoom(ChatRoomDef currentRoom)
        {
            this.currentRoom = currentRoom;
            if (currentRoom != null)
            {
                currentChatRoomName.SetText(currentRoom.Name + " (" + currentRoom.UserCount + ")", ChatRoomListItem.Font, "center");
            }
        }

        public void Layout(int width, int height)
        {
            layoutWidth = width;
            layoutHeight = height;
            background.Width = width;
            background.Height = height;

            currentChatRoomName.X = 25;
            currentChatRoomName.Y = 10;

            clickRegion.X = 25;
            // The click region and the label both start at 25 and are width - 57 wide, leaving the
            // right end uncovered; with width 250 they are 193 wide.
            clickRegion.Width = width - 57;
            clickRegion.Height = height;

            int submenuHeight = 180;
            chatRoomSelectionPanel.Layout(width - 32, submenuHeight);
            // The panel is 180 high and sits at Y -173, so it opens above the header and overlaps
            // it by 7 pixels.
            chatRoomSelectionPanel.Y = -submenuHeight + 7;

            currentChatRoomName.TextAreaWidth = width - 57;
            currentChatRoomName.SetText(currentChatRoomName.GetText(), ChatRoomListItem.Font, "center");
        }
    }

    /// <summary>
    /// Room list that pops up from ChatRoomSelector, with one pooled ChatRoomListItem for each room
    /// shown in its scroll window.
    /// </summary>
    public class ChatRoomSelectorPanel : Drawable
    {
        private ChatBox chatBox;

        public Action<ChatRoomDef> OnRoomSelected;

        protected Drawable background = new Drawable("Chat_RoomSelectorBG");
        private Dialogs.ScrollWindow<ChatRoomDef> scrollWindow = new Dialogs.ScrollWindow<ChatRoomDef>("Chat_ScrollButton", "ScrollBG", "Button_TinyDarkGray", false, 2);

        private int layoutWidth;
        private int layoutHeight;

        private ObjectPool<ChatRoomListItem> itemPool = new ObjectPool<ChatRoomListItem>();
        private List<ChatRoomListItem> activeItems = new List<ChatRoomListItem>();

        /// <summary>
        /// Laid out and filled for each added room, although rows are added at a fixed height of
        /// 21.
        /// </summary>
        private ChatRoomListItem metricItem = new ChatRoomListItem();

        private List<ChatRoomDef> currDefs = new List<ChatRoomDef>();

        public ChatRoomSelectorPanel(ChatBox chatBox)
        {
            this.chatBox = chatBox;
            background.NineRect = Drawable.DefaultNineRect;
            addChild(background);
            scrollWindow.DisplayItemSource = GetChatRoomListItem;
            scrollWindow.DisplayItemReturn = ReturnChatRoomListItem;
            addChild(scrollWindow);
            scrollWindow.SetMaskLayer(4);
            scrollWindow.ScrollBar.SetScrollerIcon("Icon_ScrollBar");
        }

        private void ReturnChatRoomListItem(Drawable item)
        {
            itemPool.ReturnObject(item);
            activeItems.Remove((ChatRoomListItem)item);
        }

        /// <summary>
        /// Rows are created 20 pixels narrower than the panel and report clicks through
        /// RoomClicked.
        /// </summary>
        private Drawable GetChatRoomListItem(ChatRoomDef data)
        {
            ChatRoomListItem item = itemPool.GetNextObject();
            item.Layout(layoutWidth - 20);
            item.Init(data);
            item.OnClick = RoomClicked;
            activeItems.Add(item);
            return item;
        }

        private void RoomClicked(ChatRoomDef room)
        {
            OnRoomSelected?.Invoke(room);
        }

        /// <summary>
        /// Each room is added as a 21-pixel row, layoutWidth - 20 wide, so Layout should run before
        /// rooms are added.
        /// </summary>
        public void AddRoom(ChatRoomDef chatRoomDef)
        {
            metricItem.Layout(layoutWidth - 20);
            metricItem.Init(chatRoomDef);
            scrollWindow.AddItem(chatRoomDef, layoutWidth - 20, 21);
            scrollWindow.Enabled = true;
        }

        public void Clear()
        {
            scrollWindow.Clear();
        }

        public void SetRooms(List<ChatRoomDef> chatrooms)
        {
            // The reference check matters when the panel's own list is passed in, as UserJoined
            // and UserLeft do: clearing currDefs and then copying from it would otherwise leave
            // nothing.
            if(chatrooms != currDefs)
            {
                currDefs.Clear();
                currDefs.AddRange(chatrooms);
            }

            Clear();
            
            foreach (var def in currDefs)
            {
                AddRoom(def);
            }
        }

        public void Layout(int width, int height)
        {
            layoutWidth = width;
            layoutHeight = height;
            background.Width = width;
            background.Height = height;

            scrollWindow.X = 7;
            scrollWindow.Y = 5;
            // Example with width 218 and height 180: the scroll window is at (7, 5) and is 206
            // wide and 168 tall.
            int scrollWindowWidth = width - (int)scrollWindow.X - 5;

            scrollWindow.Layout(scrollWindowWidth, height - (int)scrollWindow.Y - 7, 1);

            activeItems.ForEach((ChatRoomListItem item) =>
            {
                item.Layout(scrollWindowWidth);
            });
        }

        /// <summary>
        /// Rebuilds all rows from the stored list, so every row shows the rooms' current user
        /// counts.
        /// </summary>
        public void UserJoined(ChatUserDef user)
        {
            SetRooms(currDefs);
        }

        public void UserLeft(ChatUserDef user)
        {
            SetRooms(currDefs);
        }
    }
}
