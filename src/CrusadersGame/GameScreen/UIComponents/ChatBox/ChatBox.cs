/*
 * Docked-or-floating chat panel that connects a ChatHandler's events to a room selector, user
 * list, message list and input row, and lays these out from top to bottom. It starts docked with
 * no user list attached. PopOutOrIn switches it to floating, which attaches the user list and its
 * splitter strip and enables dragging, window resizing and splitter resizing. Each mouse gesture
 * starts in a MouseDown handler that records the starting mouse position and geometry and
 * subscribes a MouseUp handler; that handler ends the gesture, unsubscribes and saves the position
 * or sizes into GameSettings. While floating, the panel hides itself whenever its screen rectangle
 * overlaps a registered avoid region.
 */
using System;
using System.Collections.Generic;
using CrusadersGame.ChatHandler;
using CrusadersGame.Dialogs;
using UnityEngine;
using UnityGameEngine.Core;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;

namespace CrusadersGame.GameScreen.UIComponents.ChatBox
{
    public class ChatBox : Drawable
    {
        /// <summary>
        /// Screen-space rectangle that the floating panel must not overlap. The set holds
        /// instances, so two regions with equal rectangles both stay registered.
        /// </summary>
        public class ChatAvoidRegion
        {
            public Rect Rectangle;
        }

        /// <summary>
        /// Smallest size Resize allows. 189 equals the selector (34) plus the input (37) plus the
        /// 59-pixel minimum message box and the 59-pixel minimum user list.
        /// </summary>
        private float minWidth = 200f;

        private float minHeight = 189f;

        /// <summary>
        /// Margin that Drag and Resize keep between the panel and the screen edges.
        /// </summary>
        private float screenBoundaryThickness = 10f;

        /// <summary>
        /// Mouse position when the current gesture started; the End handlers reset it to -1.
        /// </summary>
        private float mouseX = -1f;

        private float mouseY = -1f;

        /// <summary>
        /// Panel position when the drag began. Drag adds the total mouse delta to it instead of
        /// accumulating per-move deltas.
        /// </summary>
        private float originalX = -1f;

        private float originalY = -1f;

        /// <summary>
        /// Heights captured by StartUserListResize. The sum stays fixed, so the splitter only moves
        /// height between the user list and the message box.
        /// </summary>
        private int originalUserListHeight = -1;

        private int originalUserListAndMessageHeight = -1;

        public int serverRefreshSeconds = 60;

        private HashSet<ChatAvoidRegion> avoidRegions = new HashSet<ChatAvoidRegion>();

        protected Drawable moveButton = new Drawable("Button_SimpleBlue");

        protected Drawable moveArrows = new Drawable("Icon_ChatMove");

        protected Drawable resizeButton = new Drawable("Button_TinyBlue");

        protected Drawable resizeArrows = new Drawable("Icon_SizeBox");

        protected DrawableButton popOutInButton = new DrawableButton("Button_TinyBlue", string.Empty);

        protected Drawable popOutInArrow = new Drawable("Icon_DockChat");

        /// <summary>
        /// Invisible 10-pixel strip that straddles the boundary between the user list and the
        /// message box and acts as the splitter handle. Like the user list, it is only a child
        /// while floating.
        /// </summary>
        protected Drawable userListResize = new Drawable();

        /// <summary>
        /// False means docked: the user list is detached, StartResize does nothing and buttons show
        /// no hover frames.
        /// </summary>
        private bool isPoppedOut;

        /// <summary>
        /// Raised after each pop-out and pop-in, once the new state has been written to
        /// GameSettings.
        /// </summary>
        public System.Action PoppedOut;

        protected ChatRoomSelector chatRoomSelector;

        protected ChatUserList chatUserList;

        protected ChatMessageBox chatMessageBox;

        protected ChatInput chatInput;

        protected ChatHandler.ChatHandler chatHandler;

        private const int chatRoomSelectorFixedHeight = 34;

        private const int chatInputFixedHeight = 37;

        private const int minMessageBoxHeight = 59;

        private const int minUserListHeight = 59;

        private CrusadersGameController gameController;

        private ChatRoomData chatRoomData;

        private int dialogWidth;

        private int dialogHeight;

        private bool shouldDrag;

        private float prevWidth;

        private float prevHeight;

        private bool resizing;

        private bool userListResizing;

        private float timeToRefreshServers;

        /// <summary>
        /// Set while an avoid region hides the panel, so TempHideChat and TempShowChat do not
        /// repeat their work.
        /// </summary>
        private bool chatTempHidden;

        public bool IsPoppedOut => isPoppedOut;

        public ChatHandler.ChatHandler ChatHandler => chatHandler;

        /// <summary>
        /// Builds the child widgets and subscribes to the handler's events. The user list and
        /// splitter are left unattached because the panel starts docked.
        /// </summary>
        public ChatBox(CrusadersGameController gameController)
        {
            this.gameController = gameController;
            chatRoomSelector = new ChatRoomSelector(this);
            chatUserList = new ChatUserList(this);
            chatMessageBox = new ChatMessageBox(this);
            chatInput = new ChatInput(this);
            addChild(chatMessageBox);
            addChild(chatInput);
            addChild(resizeButton);
            addChild(resizeArrows);
            addChild(chatRoomSelector);
            addChild(popOutInButton);
            addChild(popOutInArrow);
            addChild(moveButton);
            addChild(moveArrows);
            this.Alpha = 1f;
            this.chatHandler = new ChatHandler.ChatHandler();
            this.chatInput.OnMessage = SendChatMessage;
            this.chatInput.OnReconnect = ReconnectToServer;
            // Handler events feed the child widgets: joins and leaves update both the list and the
            // selector, new messages refresh the message box, and a disconnect swaps the input for
            // its reconnect button.
            this.chatHandler.ServerDisconnectedEvent += this.ServerDisconnectedEvent;
            this.chatHandler.ChatMessageEvent += this.NewChatMessage;
            this.chatHandler.ChatRoomChangedEvent += this.ChatRoomChangedEvent;
            this.chatHandler.ChatRoomListUpdatedEvent += this.ChatRoomListUpdatedEvent;
            this.chatHandler.ChatUserLeftEvent += this.ChatUserLeftEvent;
            this.chatHandler.ChatUserJoinedEvent += this.ChatUserJoinedEvent;
            this.chatUserList.UserClicked += UserSelected;
            this.chatMessageBox.MessageClicked += MessageSelected;
            // The move button is fully transparent and serves only as the hit area under the arrow
            // icon.
            this.moveButton.Alpha = 0f;
            this.moveButton.NineRect = Drawable.DefaultNineRect;
            this.resizeButton.NineRect = Drawable.DefaultNineRect;
            this.popOutInButton.NineRect = Drawable.DefaultNineRect;
            this.moveButton.Events.MouseDown += delegate
            {
                StartDrag();
            };
            this.moveButton.Events.MouseEnter += delegate (Drawable d)
            {
                ButtonOver(d);
            };
            this.moveButton.Events.MouseExit += delegate (Drawable d)
            {
                ButtonExit(d);
            };
            this.resizeButton.Events.MouseDown += delegate
            {
                StartResize();
            };
            this.resizeButton.Events.MouseEnter += delegate (Drawable d)
            {
                ButtonOver(d);
            };
            this.resizeButton.Events.MouseExit += delegate (Drawable d)
            {
                ButtonExit(d);
            };
            this.userListResize.Events.MouseDown += delegate
            {
                StartUserListResize();
            };
            this.popOutInButton.OnClick = delegate
            {
                PopOutOrIn();
            };
            this.moveButton.gotoAndStop(1);
            this.resizeButton.gotoAndStop(0);
            // Icons ignore the mouse so that presses on them reach the button they sit on.
            this.moveArrows.MouseEnabled = false;
            this.resizeArrows.MouseEnabled = false;
            this.popOutInArrow.MouseEnabled = false;
            this.popOutInButton.MinimumClickRegionSize = 6;
            // The greyed resize icon reflects that StartResize does nothing while docked.
            this.resizeArrows.Greyscale = !this.isPoppedOut;
            this.popOutInArrow.rotation = (this.isPoppedOut ? 0f : 180f);
        }

        private void ReconnectToServer()
        {
            this.chatHandler.Reconnect();
        }

        private void ChatUserJoinedEvent(ChatUserDef userDef)
        {
            this.chatUserList.AddUser(userDef);
            this.chatRoomSelector.UserJoined(userDef);
        }

        private void ChatUserLeftEvent(ChatUserDef userDef)
        {
            this.chatUserList.RemoveUser(userDef);
            this.chatRoomSelector.UserLeft(userDef);
        }

        private void ChatRoomListUpdatedEvent(List<ChatRoomDef> chatrooms)
        {
            this.chatRoomSelector.SetRooms(chatrooms);
            // Keeps the handler's active room selected if it is still in the refreshed list;
            // otherwise falls back to the first room of the new list.
            ChatRoomDef roomByInstanceId = this.chatHandler.GetRoomByInstanceID(this.chatHandler.ActiveRoom.InstanceID);
            if (roomByInstanceId == null)
            {
                roomByInstanceId = chatrooms[0];
            }
            this.chatRoomSelector.SetCurrentRoom(roomByInstanceId);
        }

        private void ChatRoomChangedEvent(ChatRoomData data)
        {
            this.chatUserList.RefreshList(data);
            this.chatRoomSelector.SetCurrentRoom(this.chatHandler.GetRoomByInstanceID(data.InstanceID));
        }

        private void NewChatMessage(ChatRoomData data)
        {
            this.chatRoomData = data;
            this.chatMessageBox.UpdateMessages(data);
        }

        private void ServerDisconnectedEvent(ChatRoomData data)
        {
            this.chatInput.Disconnected();
        }

        private void SendChatMessage(string message)
        {
            this.chatHandler.chatRoomData.SendMessage(message);
        }

        private void MessageSelected(ChatMessageDef message)
        {
            // Only absolute http or https links open in the browser. In either case, a message
            // from a user in the current list also opens that user's dialog with the message
            // attached.
            if (message.ClickLink != string.Empty && IsWebLink(message.ClickLink))
            {
                Application.OpenURL(message.ClickLink);
            }
            foreach (ChatUserDef item in this.chatUserList.chatUsers)
            {
                if (item.ID == message.UserID)
                {
                    GameDialogs.Instance.ShowUserMessageDialog(item, this.chatHandler, message);
                    break;
                }
            }
        }

        /// <summary>
        /// An absolute https address passes. Schemes such as ftp or mailto fail, and so do relative
        /// paths.
        /// </summary>
        private static bool IsWebLink(string link)
        {
            Uri uri;
            return Uri.TryCreate(link, UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>
        /// Matching uses only message.UserID. It opens the first matching user's dialog without a
        /// quoted message.
        /// </summary>
        private void UserSelected(ChatMessageDef message)
        {
            foreach (ChatUserDef item in this.chatUserList.chatUsers)
            {
                if (item.ID == message.UserID)
                {
                    GameDialogs.Instance.ShowUserMessageDialog(item, this.chatHandler, null);
                    return;
                }
            }
        }

        /// <summary>
        /// Stacks the selector, optional user list, message box and input from top to bottom within
        /// the given size. It stores that size as the panel size used by drag clamping, avoid
        /// checks and later relayouts.
        /// </summary>
        public void Layout(int width, int height)
        {
            dialogWidth = width;
            dialogHeight = height;
            int selectorHeight = chatRoomSelectorFixedHeight;
            int inputHeight = chatInputFixedHeight;
            // User list height: 0 when detached (docked), the saved splitter height when one
            // exists, otherwise 46.
            int userListHeight = 46;
            if (GameSettings.ChatUserListHeight != -1 && this.chatUserList.HasParent)
            {
                userListHeight = GameSettings.ChatUserListHeight;
            }
            else if (!this.chatUserList.HasParent)
            {
                userListHeight = 0;
            }
            // The message box gets whatever height remains. Example: height 300 with a 46-pixel
            // list gives 300 - (34 + 46 + 37) = 183.
            int messageHeight = height - (selectorHeight + userListHeight + inputHeight);
            // If the message box would drop below 59 while the list is taller than 59, the list
            // gives up the shortfall. Example: height 250 with a saved list of 150 leaves 29 for
            // messages, so 30 moves across, giving messages 59 and list 120.
            if (messageHeight < 59 && userListHeight > 59)
            {
                int shortfall = 59 - messageHeight;
                messageHeight += shortfall;
                userListHeight -= shortfall;
            }
            moveButton.X = 0f;
            moveButton.Y = 0f;
            moveButton.Height = selectorHeight;
            moveButton.Width = selectorHeight;
            // Centres the arrow icon on the square move button, shifted 2 pixels right and down.
            this.moveArrows.X = this.moveButton.X + (this.moveButton.Width - this.moveArrows.Width) / 2f + 2f;
            this.moveArrows.Y = this.moveButton.Y + (this.moveButton.Height - this.moveArrows.Height) / 2f + 2f;
            this.chatRoomSelector.X = 0f;
            this.chatRoomSelector.Y = 0f;
            this.chatRoomSelector.Layout(width, selectorHeight);
            // The pop button is 25 wide, 4 pixels shorter than the selector row and 6 pixels in
            // from the right edge. Its arrow is placed at the button's centre.
            this.popOutInButton.SetHeight(selectorHeight - 4);
            this.popOutInButton.SetWidth(25);
            this.popOutInButton.X = (float)width - this.popOutInButton.Width - 6f;
            this.popOutInButton.Y = 4f;
            this.popOutInArrow.X = this.popOutInButton.X + this.popOutInButton.Width / 2f;
            this.popOutInArrow.Y = this.popOutInButton.Y + this.popOutInButton.Height / 2f;
            this.chatUserList.X = 0f;
            this.chatUserList.Y = this.chatRoomSelector.Y + (float)selectorHeight;
            this.chatUserList.Layout(width, userListHeight);
            this.chatMessageBox.X = 0f;
            // When docked, the list is detached and 0 high, so the message box starts directly
            // below the selector.
            if (this.chatUserList.HasParent)
            {
                this.chatMessageBox.Y = this.chatUserList.Y + (float)userListHeight;
            }
            else
            {
                this.chatMessageBox.Y = this.chatUserList.Y;
            }
            this.chatMessageBox.Layout(width, messageHeight);
            this.userListResize.X = 0f;
            // Centres the 10-pixel splitter strip on the boundary, 5 pixels to each side.
            this.userListResize.Y = this.chatMessageBox.Y - 5f;
            this.userListResize.GetSprite().SetAsBox(width, 10, Color.clear, Color.clear);
            this.resizeButton.Width = 25f;
            // The resize button sits in the input row's right corner: 25 wide, 29 high (37 - 8), 7
            // pixels up from the bottom and 6 in from the right.
            this.resizeButton.Height = inputHeight - 7 - 1;
            this.resizeButton.X = (float)width - this.resizeButton.Width - 6f;
            this.resizeButton.Y = (float)height - this.resizeButton.Height - 7f;
            this.resizeArrows.X = resizeButton.X + (resizeButton.Width - resizeArrows.Width) / 2f;
            this.resizeArrows.Y = resizeButton.Y + (resizeButton.Height - resizeArrows.Height) / 2f;
            this.chatInput.X = 0f;
            this.chatInput.Y = this.chatMessageBox.Y + (float)messageHeight;
            this.chatInput.Layout(width, inputHeight);
            // Re-tests the avoid regions, because the new size may now overlap or clear one.
            this.CheckAvoidRegions();
        }

        public void Connect()
        {
            this.chatHandler.Connect();
        }

        public void Disconnect()
        {
            this.chatHandler.Disconnect();
        }

        /// <summary>
        /// Hover frames change only while floating; docked buttons keep their static frames.
        /// </summary>
        private void ButtonOver(Drawable d)
        {
            if (this.isPoppedOut)
            {
                d.gotoAndStop(2);
            }
        }

        private void ButtonExit(Drawable d)
        {
            if (this.isPoppedOut)
            {
                d.gotoAndStop(1);
            }
        }

        /// <summary>
        /// PopOut and PopIn first set the flag to the opposite state, so the toggle always ends in
        /// the requested state. If the panel is already there, the steps for that state run again.
        /// </summary>
        public void PopOut()
        {
            this.isPoppedOut = false;
            this.PopOutOrIn();
        }

        public void PopIn()
        {
            this.isPoppedOut = true;
            this.PopOutOrIn();
        }

        /// <summary>
        /// Docking detaches the user list and splitter, so the next Layout gives their height to
        /// the message box. It also clears any temporary hide, because avoid checks only run while
        /// floating. Floating attaches both; with moveToPreviousPosition it restores the saved
        /// position and size, otherwise it keeps the current spot and records the current size.
        /// Either way, the state is saved, PoppedOut is raised and the panel is laid out again.
        /// </summary>
        private void PopOutOrIn(bool moveToPreviousPosition = true)
        {
            if (this.isPoppedOut)
            {
                this.isPoppedOut = false;
                this.moveButton.gotoAndStop(1);
                this.resizeButton.gotoAndStop(0);
                this.popOutInArrow.rotation = 180f;
                this.removeChild(this.chatUserList);
                this.removeChild(this.userListResize);
                TempShowChat();
            }
            else
            {
                this.isPoppedOut = true;
                this.moveButton.gotoAndStop(1);
                this.resizeButton.gotoAndStop(1);
                this.popOutInArrow.rotation = 0f;
                this.addChild(this.chatUserList);
                this.addChild(this.userListResize);
                if (moveToPreviousPosition)
                {
                    // A saved coordinate of 0 or less counts as unsaved. Each axis falls back on
                    // its own and shifts 10 pixels toward the top-left.
                    if (GameSettings.ChatX > 0)
                    {
                        this.X = (float)GameSettings.ChatX;
                    }
                    else
                    {
                        this.X -= 10f;
                    }
                    if (GameSettings.ChatY > 0)
                    {
                        this.Y = (float)GameSettings.ChatY;
                    }
                    else
                    {
                        this.Y -= 10f;
                    }
                    if (GameSettings.ChatHeight > 0 && GameSettings.ChatWidth > 0)
                    {
                        this.Layout(GameSettings.ChatWidth, GameSettings.ChatHeight);
                    }
                }
                else
                {
                    // A pop-out started by dragging keeps the current size and records it as the
                    // floating size.
                    GameSettings.ChatWidth = this.dialogWidth;
                    GameSettings.ChatHeight = this.dialogHeight;
                }
                this.CheckAvoidRegions();
            }
            this.popOutInArrow.rotation = (this.isPoppedOut ? 0f : 180f);
            this.resizeArrows.Greyscale = !this.isPoppedOut;
            GameSettings.ChatPoppedOut = this.IsPoppedOut;
            GameSettings.Instance.SaveLocalSettings();
            if (this.PoppedOut != null)
            {
                this.PoppedOut();
            }
            this.chatMessageBox.RelayoutWindow();
            // dialogWidth and dialogHeight already hold any restored size, so this relayout keeps
            // that size while reflowing for the attached or detached user list.
            this.Layout(this.dialogWidth, this.dialogHeight);
        }

        /// <summary>
        /// Dragging a docked panel first pops it out in place. It then records the starting mouse
        /// and panel positions and hooks EndDrag to MouseUp.
        /// </summary>
        public void StartDrag()
        {
            if (!this.isPoppedOut)
            {
                this.PopOutOrIn(false);
            }
            this.shouldDrag = true;
            MouseUpdater.Instance.MouseUp += EndDrag;
            this.mouseX = Input.mousePosition.x;
            this.mouseY = Input.mousePosition.y;
            this.originalX = this.X;
            this.originalY = this.Y;
        }

        /// <summary>
        /// Saves the final position as whole pixels so the next restoring pop-out returns here.
        /// </summary>
        private void EndDrag(Vector2 pos)
        {
            this.mouseX = -1f;
            this.mouseY = -1f;
            MouseUpdater.Instance.MouseUp -= EndDrag;
            this.shouldDrag = false;
            GameSettings.ChatX = (int)this.X;
            GameSettings.ChatY = (int)this.Y;
            GameSettings.Instance.SaveLocalSettings();
        }

        /// <summary>
        /// Moves the panel by the mouse delta since StartDrag. Input.mousePosition y grows upward,
        /// while the panel's Y is clamped against ScreenHeight at the bottom, so the vertical delta
        /// is reversed. The right and bottom clamps run last, so they win for a panel larger than
        /// the screen. Example: screen width 1280 and panel width 400 cap X at 1280 - 400 - 10 =
        /// 870.
        /// </summary>
        private void Drag()
        {
            if (!shouldDrag)
            {
                return;
            }
            this.X = this.originalX + Input.mousePosition.x - this.mouseX;
            this.Y = this.originalY + this.mouseY - Input.mousePosition.y;
            if (this.X < this.screenBoundaryThickness)
            {
                this.X = this.screenBoundaryThickness;
            }
            if (this.Y < this.screenBoundaryThickness)
            {
                this.Y = this.screenBoundaryThickness;
            }
            if (this.X + (float)dialogWidth > (float)GameSettings.ScreenWidth - this.screenBoundaryThickness)
            {
                this.X = (float)GameSettings.ScreenWidth - (float)dialogWidth - this.screenBoundaryThickness;
            }
            if (this.Y + (float)dialogHeight > (float)GameSettings.ScreenHeight - this.screenBoundaryThickness)
            {
                this.Y = (float)GameSettings.ScreenHeight - (float)dialogHeight - this.screenBoundaryThickness;
            }
        }

        /// <summary>
        /// The new size is the size at StartResize plus the mouse delta; dragging down grows the
        /// height. It is first capped to leave a 10-pixel margin, then raised to the minimum, so
        /// the minimum wins near an edge. Example: screen width 1280 with X at 1000 caps width at
        /// 270; at X 1100 the cap of 170 is raised to 200.
        /// </summary>
        private void Resize()
        {
            if (!this.resizing)
            {
                return;
            }
            float newWidth = prevWidth + (Input.mousePosition.x - this.mouseX);
            float newHeight = prevHeight + (this.mouseY - Input.mousePosition.y);
            if (newWidth > (float)GameSettings.ScreenWidth - this.screenBoundaryThickness - this.X)
            {
                newWidth = (float)GameSettings.ScreenWidth - this.screenBoundaryThickness - this.X;
            }
            if (newHeight > (float)GameSettings.ScreenHeight - this.screenBoundaryThickness - this.Y)
            {
                newHeight = (float)GameSettings.ScreenHeight - this.screenBoundaryThickness - this.Y;
            }
            if (newWidth < this.minWidth)
            {
                newWidth = this.minWidth;
            }
            if (newHeight < this.minHeight)
            {
                newHeight = this.minHeight;
            }
            this.Layout((int)newWidth, (int)newHeight);
        }

        /// <summary>
        /// Does nothing while docked. Otherwise it records the starting size and mouse position and
        /// hooks EndResize to MouseUp.
        /// </summary>
        private void StartResize()
        {
            if (this.isPoppedOut)
            {
                this.resizing = true;
                this.prevWidth = dialogWidth;
                this.prevHeight = dialogHeight;
                this.mouseX = Input.mousePosition.x;
                this.mouseY = Input.mousePosition.y;
                MouseUpdater.Instance.MouseUp += EndResize;
            }
        }

        /// <summary>
        /// Saves the final size and lets the message box and user list reflow to fit it.
        /// </summary>
        private void EndResize(Vector2 pos)
        {
            this.resizing = false;
            this.mouseX = -1f;
            this.mouseY = -1f;
            MouseUpdater.Instance.MouseUp -= EndResize;
            GameSettings.ChatWidth = this.dialogWidth;
            GameSettings.ChatHeight = this.dialogHeight;
            GameSettings.Instance.SaveLocalSettings();
            this.chatMessageBox.RelayoutWindow();
            this.chatUserList.RelayoutWindow(true);
        }

        /// <summary>
        /// Runs only while floating with the list attached. It stores the starting list height and
        /// the list-plus-messages total that UserListResize keeps constant.
        /// </summary>
        private void StartUserListResize()
        {
            if (this.isPoppedOut && this.chatUserList.HasParent)
            {
                this.userListResizing = true;
                this.mouseY = Input.mousePosition.y;
                this.originalUserListHeight = this.chatUserList.LayoutHeight;
                this.originalUserListAndMessageHeight = this.chatUserList.LayoutHeight + this.chatMessageBox.LayoutHeight;
                MouseUpdater.Instance.MouseUp += this.EndUserListResize;
            }
        }

        /// <summary>
        /// Saves the list height so that Layout reuses it for the list later.
        /// </summary>
        private void EndUserListResize(Vector2 pos)
        {
            this.userListResizing = false;
            this.mouseY = -1f;
            MouseUpdater.Instance.MouseUp -= this.EndUserListResize;
            GameSettings.ChatUserListHeight = this.chatUserList.LayoutHeight;
            GameSettings.Instance.SaveLocalSettings();
            this.chatMessageBox.RelayoutWindow();
        }

        /// <summary>
        /// Dragging down grows the list and shrinks the message box by the same amount, and each
        /// keeps at least 59. Example: list 100 of a 300 total; moving up 60 gives 40, which is
        /// raised to 59; moving down 200 gives 300, which is capped at 241.
        /// </summary>
        private void UserListResize()
        {
            if (!userListResizing)
            {
                return;
            }
            float deltaY = Input.mousePosition.y - this.mouseY;
            float newUserListHeight = (float)this.originalUserListHeight - deltaY;
            if (newUserListHeight < 59f)
            {
                newUserListHeight = 59f;
            }
            else if (newUserListHeight > (float)(this.originalUserListAndMessageHeight - 59))
            {
                newUserListHeight = this.originalUserListAndMessageHeight - 59;
            }
            this.chatUserList.Layout(dialogWidth, (int)newUserListHeight);
            // Only the list, message box and strip move. The panel size and input row stay where
            // they are because the total is fixed.
            this.chatMessageBox.Y = this.chatUserList.Y + newUserListHeight;
            this.chatMessageBox.Layout(dialogWidth, (int)(this.originalUserListAndMessageHeight - newUserListHeight));
            this.userListResize.Y = this.chatMessageBox.Y - 5f;
        }

        public void Update(float timeElapsed)
        {
        }

        /// <summary>
        /// Duplicate registrations are ignored. A new region triggers an immediate overlap check.
        /// </summary>
        public void AddChatAvoidRegion(ChatAvoidRegion region)
        {
            if (!this.avoidRegions.Contains(region))
            {
                this.avoidRegions.Add(region);
                this.CheckAvoidRegions();
            }
        }

        /// <summary>
        /// Removing the last region shows the panel without an overlap test; otherwise the
        /// remaining regions are checked again.
        /// </summary>
        public void RemoveChatAvoidRegion(ChatAvoidRegion region)
        {
            if (this.avoidRegions.Contains(region))
            {
                this.avoidRegions.Remove(region);
                if (this.avoidRegions.Count == 0)
                {
                    TempShowChat();
                }
                else
                {
                    this.CheckAvoidRegions();
                }
            }
        }

        /// <summary>
        /// Acts only while floating. It compares the panel's global rectangle at its laid-out size
        /// with each region, hides the panel on the first overlap and shows it again when none
        /// overlap.
        /// </summary>
        public void CheckAvoidRegions()
        {
            if (this.isPoppedOut)
            {
                Vector2 globalPosition = (Vector2)LocalToGlobal(new VectorD());
                Rect rect = new Rect(globalPosition.x, globalPosition.y, dialogWidth, dialogHeight);
                bool overlaps = false;
                foreach (ChatAvoidRegion avoidRegion in this.avoidRegions)
                {
                    if (avoidRegion.Rectangle.Overlaps(rect))
                    {
                        overlaps = true;
                        break;
                    }
                }
                if (overlaps)
                {
                    TempHideChat();
                }
                else
                {
                    TempShowChat();
                }
            }
        }

        /// <summary>
        /// Acts only when TempHideChat hid the panel.
        /// </summary>
        private void TempShowChat()
        {
            if (chatTempHidden)
            {
                chatTempHidden = false;
                this.Visible = true;
                this.MouseEnabled = true;
                this.MouseChildren = true;
            }
        }

        /// <summary>
        /// Hiding also turns off mouse input for the panel and its children, so the hidden panel
        /// takes no clicks.
        /// </summary>
        private void TempHideChat()
        {
            if (!chatTempHidden)
            {
                chatTempHidden = true;
                Visible = false;
                MouseEnabled = false;
                MouseChildren = false;
            }
        }
    }
}
