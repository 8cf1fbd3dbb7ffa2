/*
 * Manages one websocket chat connection: choosing a server, connecting, validating the user,
 * tracking room members, mutes and room changes, and raising events for the UI. Construction
 * builds the server table, restores the saved server and room instance, and requests each server's
 * status; a status reply chooses a server and connects if Connect was already called. Connecting
 * registers message listeners and sends a validate request whose reply sets the local user, room
 * and mute list. A disconnect while active schedules a reconnect, and ChangeRoom reconnects only
 * when the target server differs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityGameEngine.Utilities;

namespace CrusadersGame.ChatHandler
{
    public class ChatHandler
    {
        /// <summary>
        /// Replaced by a new object on each validation; ActiveRoom returns it.
        /// </summary>
        public ChatRoomData                         chatRoomData;
        public int                                  UserID;

        private ChatUserDef                         localUserDef;

        protected List<ChatRoomData>                chatRooms = new List<ChatRoomData>();
        /// <summary>
        /// Server details keyed by server id; each holds rooms keyed by instance id whose UserCount
        /// this class keeps updated.
        /// </summary>
        protected Dictionary<int, ChatServerDetails>
                                                    servers = new Dictionary<int, ChatServerDetails>();

        /// <summary>
        /// Rooms of all known servers, rebuilt on each status update and sorted by server then
        /// instance; ChatroomsLoaded also replaces it.
        /// </summary>
        public List<ChatRoomDef>                    RoomList = new List<ChatRoomDef>();

        /// <summary>
        /// Set once a status reply has been handled; Connect waits on it.
        /// </summary>
        private bool                                haveServerInformation;
        /// <summary>
        /// Records a Connect made before server information arrived, so FirstTimeServerListUpdated
        /// can connect then.
        /// </summary>
        private bool                                waitingForConnection;

        private ChatServerRequests                  serverRequests;

        // variables to provide a uniform state
        private  bool                               active;
        /// <summary>
        /// True while message listeners are registered; IsConnected reports it.
        /// </summary>
        public  bool                               listenersSetup;

        /// <summary>
        /// -1 or 0 means no server chosen yet, which makes FirstTimeServerListUpdated pick one.
        /// </summary>
        public int                                  connectedServerID = -1;
        public int                                  connectionRoomInstanceID = -1;
        private bool                                validated;


        private SimpleTimer                         reconnectTimer;

        protected bool                              isValidated = false;
        /// <summary>
        /// Set during a cross-server ChangeRoom to suppress the disconnect announcement and welcome
        /// message; cleared in FinishChangeRoom.
        /// </summary>
        private bool                                switchingServers = false;

        /// <summary>
        /// A false entry means unmuted; only a true entry counts as muted.
        /// </summary>
        private Dictionary<int, bool>               muteListByID = new Dictionary<int, bool>();

        public ChatHandler()
        {
            // Duplicate ids in the settings list keep the first entry.
            foreach (ChatServerDetails cs in ChatSettings.ServerList)
            {
                if (!servers.ContainsKey(cs.ID))
                    servers[cs.ID] = cs;
            }

            // With no configured server, a single default server with id 1 is built, and the game
            // id, user id and socket hash are set for it.
            if (servers.Count == 0)
            {
                ChatSettings.GameID                         = 1;
                ChatSettings.UserID                         = GameSettings.UserID;
                ChatSettings.SocketHash                     = GameSettings.Hash;
                Dictionary<string, object> serverData       = new Dictionary<string, object>();
                serverData["id"]                            = 1;
                serverData["name"]                          = "Tavern";
                serverData["server_addess"]                 = "chat.example:8887";
                servers[1]                                  = new ChatServerDetails(serverData);
            }

            // A saved server id is used only if it is still in the table; otherwise
            // connectedServerID stays -1 so a server is chosen automatically.
            if (GameSettings.ChatServerID > 0 && servers.ContainsKey(GameSettings.ChatServerID))
            {
                connectedServerID                           = GameSettings.ChatServerID;
                ChatSettings.SocketServer                   = servers[GameSettings.ChatServerID].WebsocketAddress;
            }

            if (GameSettings.ChatInstanceID >= 0)
            {
                connectionRoomInstanceID                    = GameSettings.ChatInstanceID;
            }

            // The callback is passed with every server's status request, so it can run once per
            // reply; after a server is chosen, later runs skip the selection.
            RefreshServerList(FirstTimeServerListUpdated);

            serverRequests                                  = new ChatServerRequests();

            chatRoomData                                    = new ChatRoomData(this);
        }

        public ChatRoomData ActiveRoom
        {
            get
            {
                return chatRoomData;
            }
        }

        public bool IsConnected
        {
            get
            {
                return listenersSetup;
            }
        }

        public bool IsAdminUser
        {
            get
            {
                // Any admin level above zero counts as admin.
                return (localUserDef.AdminLevel > 0);
            }
        }

        /// <summary>
        /// Ids absent from the table count as not muted.
        /// </summary>
        public bool IsUserMuted(int user_id)
        {
            bool muted = true;
            return (muteListByID.ContainsKey(user_id) && muteListByID[user_id] == muted);
        }

        // first time the server list is returned we setup the connection
        private void FirstTimeServerListUpdated()
        {
            // Picks the lowest server id that has a free connection slot. With ids 1, 2 and 3
            // where only 2 has room, 2 is chosen; if all are full, a random id from the list is
            // taken.
            if (connectedServerID <= 0)
            {
                // determine the least populated server
                List<int>       sids = servers.Keys.ToList();
                sids.Sort();

                foreach (int sid in sids)
                {
                    if (servers[sid].MaxConnections > servers[sid].TotalCurrentConnections)
                    {
                        connectedServerID = sid;
                        break;
                    }
                }

                if (connectedServerID <= 0)
                    connectedServerID = sids[Utils.GetRandom(0, sids.Count)];                        

                ChatSettings.SocketServer                   = servers[connectedServerID].WebsocketAddress;
            }

            haveServerInformation = true;

            if (waitingForConnection)
                Connect();
        }

        public void Disconnect()
        {
            // Clearing active first stops Disconnected from scheduling a reconnect.
            active = false;
            serverRequests.Disconnect();
        }

        public void Connect()
        {
            // Before server information arrives this only records the request.
            if (!haveServerInformation)
            {
                waitingForConnection = true;
                return;
            }
            active = true;

            ConnectAndValidate(Connected, Validated);
        }

        // set up websocket messages after we own the websocket
        protected void Connected()
        {
            serverRequests.AddMessageListener("server_disconnected", HandleDisconnectedMessage);
            serverRequests.AddMessageListener("chat", HandleChatMessage);
            serverRequests.AddMessageListener("join", HandleJoinedMessage);
            serverRequests.AddMessageListener("leave", HandleLeaveMessage);

            listenersSetup = true;
        }

        // set up websocket messages after we own the websocket
        protected void Validated()
        {
            validated = true;
        }

        protected void ConnectAndValidate(Action connectCallback, Action validateCallback)
        {
            // Success runs ConnectedToServer with both callbacks; a dropped socket calls
            // Disconnected with its close code.
            serverRequests.Connect(() => { ConnectedToServer(connectCallback, validateCallback); }, Disconnected);
        }

        #region Events
        public delegate void EventHandler<in T>(T data);

        public event EventHandler<ChatRoomData>              ChatRoomChangedEvent;
        /// <summary>
        /// Each Fire method raises its event only when a handler is attached.
        /// </summary>
        public void FireChatRoomChangedEvent(ChatRoomData chatRoomData)
        {
            if (ChatRoomChangedEvent != null)
                ChatRoomChangedEvent(chatRoomData);
        }

        public event EventHandler<ChatRoomData>              ServerDisconnectedEvent;
        public void FireServerDisconnectedEvent(ChatRoomData chatRoomData)
        {
            if (ServerDisconnectedEvent != null)
                ServerDisconnectedEvent(chatRoomData);
        }

        public event EventHandler<ChatRoomData>              ChatMessageEvent;
        public void FireChatMessageEvent(ChatRoomData chatRoomData)
        {
            if (ChatMessageEvent != null)
                ChatMessageEvent(chatRoomData);
        }

        public event EventHandler<ChatUserDef>          ChatUserJoinedEvent;
        public void FireChatUserJoinedEvent(ChatUserDef userDef)
        {
            if (ChatUserJoinedEvent != null)
                ChatUserJoinedEvent(userDef);
        }

        public event EventHandler<ChatUserDef>          ChatUserLeftEvent;
        public void FireChatUserLeftEvent(ChatUserDef userDef)
        {
            if (ChatUserLeftEvent != null)
                ChatUserLeftEvent(userDef);
        }

        public event EventHandler<List<ChatRoomDef>>    ChatRoomListUpdatedEvent;
        public void FireChatRoomListUpdatedEvent(List<ChatRoomDef> roomList)
        {
            if (ChatRoomListUpdatedEvent != null)
                ChatRoomListUpdatedEvent(roomList);
        }
        #endregion

        // when we get back a validate, we need to setup the username that we use for the rest of the connection
        public void HandleValidateMessage(WebSocketMessage message)
        {
            UserID                      = message.UserID;
            localUserDef                = new ChatUserDef(message.Data);
            ChatMessageDef welcome      = new ChatMessageDef();
            welcome.Time                = Utils.NowTime();
            welcome.RoomID              = -1;
            string msg                  = "http://www.studio.example/?page=conduct";
            welcome.Message             = msg;
            welcome.Name                = "Code of Conduct";
            welcome.ClickLink           = msg;

            // A fresh room object is made on each validation, so earlier messages and users are
            // not carried over.
            chatRoomData                = new ChatRoomData(this);

            // A server-provided instance id overrides the saved one.
            if (message.Data.ContainsKey("heavy_instance_id"))
            {
                int irc_id                  = SafeRead.Int(message.Data, "heavy_instance_id");
                connectionRoomInstanceID    = irc_id;
            }

            // Room id is fixed at 1 here; other rooms are entered through ChangeRoom.
            chatRoomData.SetRoom(1, connectionRoomInstanceID);

            FireChatRoomChangedEvent(chatRoomData);

            // The welcome line is skipped during a server switch, so it shows only on a normal
            // connect.
            if (!switchingServers)
            {
                chatRoomData.AddMessage(welcome);

                FireChatMessageEvent(chatRoomData);
            }

            // The server's list replaces the whole mute table.
            if (message.Data.ContainsKey("mute_list"))
            {
                var mute_list   = SafeRead.ListInt(message.Data, "mute_list");
                muteListByID.Clear();

                for (int i = 0; i < mute_list.Count; i++)
                    muteListByID.Add(mute_list[i], true);
            }


            chatRoomData.AddChatUser(localUserDef);
            // User counts are written to the server's room entry only when that room is known.
            if (servers.ContainsKey(connectedServerID) && servers[connectedServerID].rooms.ContainsKey(connectionRoomInstanceID))
            {
                servers[connectedServerID].rooms[connectionRoomInstanceID].UserCount = chatRoomData.GetAllUsers().Count;
            }
            FireChatUserJoinedEvent(localUserDef);

            Validated();

            // The listener is removed after use; ConnectedToServer adds it again on each
            // connection.
            serverRequests.RemoveMessageListener("validateuser", HandleValidateMessage);
        }

        // connect loaded the websocket, now we need to login to see everyone else
        public void ConnectedToServer(Action callback, Action validateCallback)
        {
            if (callback != null)
                callback();

            serverRequests.AddMessageListener("validateuser", HandleValidateMessage);
            // Validation asks for room 1 in the current instance, and its reply goes through
            // ValidateCallback.
            serverRequests.ValidateUser((message) => { ValidateCallback(message, validateCallback); }, 1, connectionRoomInstanceID);
        }

        // disconnected
        protected void Disconnected(ushort code)
        {
            // During a server switch the disconnect is expected, so no announcement is made.
            if (!switchingServers)
            {
                if (chatRoomData != null)
                    chatRoomData.Announce("Disconnected from chat server...");

                FireChatMessageEvent(chatRoomData);
            }

			isValidated = false;

            // Reconnects only while active; Disconnect and the server_disconnected message clear
            // active, so those closes do not retry. The timer is created with a 5.0 delay.
            if (active)
			    reconnectTimer  = new SimpleTimer(5.0f, new SimpleTimerTick(Reconnect), false);

            // Removing the listeners lets the next Connected call register them again without
            // duplicates.
            serverRequests.RemoveMessageListener("server_disconnected", HandleDisconnectedMessage);
            serverRequests.RemoveMessageListener("chat", HandleChatMessage);
            serverRequests.RemoveMessageListener("join", HandleJoinedMessage);
            serverRequests.RemoveMessageListener("leave", HandleLeaveMessage);

            listenersSetup = false;
        }

        public void Reconnect()
        {
            // Does nothing if the socket already reports a connection.
            if (!serverRequests.CheckConnected(false,true))
            {
                if (chatRoomData != null)
                    chatRoomData.Announce("Reconnecting to chat server...");

                FireChatMessageEvent(chatRoomData);

                if (active)
				    Connect();
            }
        }

        // when a user is validated to start connecting, we want to inspect the data as soon as possible
        public void ValidateCallback(WebSocketMessage message, Action callback)
        {
            isValidated = true;

            serverRequests.WasValidated();

            HandleValidateMessage(message);

            if (callback != null)
                callback();
        }

        // disconnected message
        public void HandleDisconnectedMessage(WebSocketMessage message)
        {
            // active is cleared before Disconnect, so the resulting close schedules no reconnect.
            active = false;
            ChatMessageDef discon       = new ChatMessageDef();
            discon.Name                 = "Disconnected";
            discon.Message              = "You have been disconnected from the server! Safe Travels!";

            chatRoomData.AddMessage(discon);
            FireChatMessageEvent(chatRoomData);

            FireServerDisconnectedEvent(chatRoomData);

            Disconnect();

        }


        // we received a chat message
        public void HandleChatMessage(WebSocketMessage message)
        {
            ChatMessageDef chatMessage  = new ChatMessageDef(message.Data);

            // Messages from muted users are dropped before reaching the room.
            if (!IsUserMuted(chatMessage.UserID) )
            {
                chatRoomData.AddMessage(chatMessage);
                FireChatMessageEvent(chatRoomData);
            }
        }

        // someone joined the room
        public void HandleJoinedMessage(WebSocketMessage message)
        {
            ChatUserDef userDef     = new ChatUserDef(message.Data);

            chatRoomData.AddChatUser(userDef);
            if (servers.ContainsKey(connectedServerID) && servers[connectedServerID].rooms.ContainsKey(connectionRoomInstanceID))
            {
                servers[connectedServerID].rooms[connectionRoomInstanceID].UserCount = chatRoomData.GetAllUsers().Count;
            }
            FireChatUserJoinedEvent(userDef);
        }

        // someone left the room
        public void HandleLeaveMessage(WebSocketMessage message)
        {
            // A missing or non-positive user id is ignored.
            int userID = (message.Data.ContainsKey("user_id")) ? SafeRead.Int(message.Data, "user_id") : -1;

            if (userID > 0)
            {
                ChatUserDef userDef = chatRoomData.GetChatUser(userID);

                // Users not in the room produce no removal or event.
                if (userDef != null)
                {
				    chatRoomData.RemoveChatUser(userID);
                    if (servers.ContainsKey(connectedServerID) && servers[connectedServerID].rooms.ContainsKey(connectionRoomInstanceID))
                    {
                        servers[connectedServerID].rooms[connectionRoomInstanceID].UserCount = chatRoomData.GetAllUsers().Count;
                    }
				    FireChatUserLeftEvent(userDef);
                }
            }
        }

        public void LoadAvailableRooms()
        {
            serverRequests.GetChatRooms(ChatroomsLoaded);
        }

        /// <summary>
        /// Looks only in the connected server's rooms; returns null when absent.
        /// </summary>
        public ChatRoomDef GetRoomByInstanceID(int id)
        {
            if (servers.ContainsKey(connectedServerID) && servers[connectedServerID].rooms.ContainsKey(id))
                return servers[connectedServerID].rooms[id];
            return null;
        }

        public void ChatroomsLoaded(WebSocketMessage message)
        {
            // Replaces RoomList wholesale with the server's rooms list.
            RoomList            = new List<ChatRoomDef>();
            var rooms           = SafeRead.ListDictStrObj(message.Data, "rooms");

            for (int i=0;i<rooms.Count;i++)
            {
                RoomList.Add(new ChatRoomDef(rooms[i]));
            }

            FireChatRoomListUpdatedEvent(RoomList);
        }

        public void ChangeRoom(int serverID, int roomId, int instanceId)
        {
            // The local user is counted out of the old room, never going below zero.
            if (servers.ContainsKey(connectedServerID) && servers[connectedServerID].rooms.ContainsKey(connectionRoomInstanceID) && chatRoomData != null)
            {
                servers[connectedServerID].rooms[connectionRoomInstanceID].UserCount = Math.Max(0, chatRoomData.GetAllUsers().Count -1);
                FireChatUserLeftEvent(localUserDef);
            }

            // The target is saved to settings so the constructor restores it on the next start.
            GameSettings.ChatServerID       = serverID;
            GameSettings.ChatInstanceID     = instanceId;
            GameSettings.Instance.SaveLocalSettings();

            // A different server means disconnecting, pointing the socket at the new address and
            // reconnecting, with FinishChangeRoom running after validation. The same server goes
            // straight to FinishChangeRoom.
            if (connectedServerID != serverID)
            {
                switchingServers    = true;
                Disconnect();

                connectedServerID               = serverID;
                connectionRoomInstanceID        = instanceId;
                ChatSettings.SocketServer       = servers[serverID].WebsocketAddress;

                active                          = true;
                ConnectAndValidate(Connected, () => { FinishChangeRoom(roomId, instanceId); } );
            }
            else
            {
                FinishChangeRoom(roomId, instanceId);
            }
        }

        public void FinishChangeRoom(int roomId, int instanceId)
        {
            validated = true;

            // The room is cleared, then only the local user is added back.
            chatRoomData.Clear();
            chatRoomData.SetRoom(roomId, instanceId);
            chatRoomData.AddChatUser(localUserDef);

            FireChatRoomChangedEvent(chatRoomData);

            ChatRoomDef roomDef = GetRoomByInstanceID(instanceId);
            chatRoomData.Announce("Changed to: " + roomDef.Name);

           FireChatMessageEvent(chatRoomData);

            connectionRoomInstanceID = instanceId;

            serverRequests.JoinChatRoom(roomId, instanceId, JoinChatRoomCallback);

            // Cleared only here, so the flag spans the whole reconnect and validation of a server
            // switch.
            switchingServers = false;
        }

        public void JoinChatRoomCallback(WebSocketMessage message)
        {
            // Updates the count and raises the join event only when the room is known.
            if (servers.ContainsKey(connectedServerID) && servers[connectedServerID].rooms.ContainsKey(connectionRoomInstanceID))
            {
                servers[connectedServerID].rooms[connectionRoomInstanceID].UserCount = chatRoomData.GetAllUsers().Count;
                FireChatUserJoinedEvent(localUserDef);
            }
        }

        public void SendMessage(string messageText, int roomId)
        {
            serverRequests.SendChat(messageText, roomId);
        }

        public void ReportMessage(ChatMessageDef messageDef)
        {
            serverRequests.ReportUser(messageDef.UserID, messageDef.Message, MessageReported);
        }

        public void MessageReported(WebSocketMessage details)
        {
        }


        public void KickUser(int userId)
        {
            serverRequests.KickUser(userId, UserKicked);
        }

        public void UserKicked(WebSocketMessage details)
        {
        }

        public void BanUser(int userId)
        {
            serverRequests.BanUser(userId, UserBanned);
        }

        public void UserBanned(WebSocketMessage details)
        {
        }

        public void MuteUser(int user_id)
        {
            // The local table changes before the server call, so incoming messages are filtered at
            // once.
            muteListByID[user_id]       = true;

            serverRequests.MuteUser(user_id, UserMuted);
        }

        public void UserMuted(WebSocketMessage details)
        {
        }

        public void UnmuteUser(int user_id)
        {
            // The false entry stays in the table and counts as unmuted.
            muteListByID[user_id]       = false;

            serverRequests.UnmuteUser(user_id, UserUnmuted);
        }

        public void UserUnmuted(WebSocketMessage details)
        {
        }

        public void RefreshServerList(Action callback = null)
        {
            // One status request goes to each server's base address, each carrying the same
            // callback.
            foreach (ChatServerDetails server in servers.Values)
                ServerRequests.Instance.ChatServerStatus(server.BaseAddress, status => HandleServerStatus(status, callback));
        }

        private void ServerListUpdated(WebSocketMessage message, Action callback)
        {
            // Reads all_server_statuses instead of server_statuses, then updates the same way.
            RoomList        = new List<ChatRoomDef>();

            var statuses    = SafeRead.ListDictStrObj(message.Data, "all_server_statuses");
            UpdateChatServerDetails(statuses, callback);

        }

        private void HandleServerStatus(Dictionary<string, object> status, Action callback)
        {
            // A null reply is ignored and the callback does not run.
            if (status != null)
            {
                var statuses    = SafeRead.ListDictStrObj(status, "server_statuses");
                UpdateChatServerDetails(statuses, callback);
            }
        }

        private void UpdateChatServerDetails(List<Dictionary<string, object>> statuses, Action callback)
        {
            RoomList.Clear();

            foreach (var statusObj in statuses)
            {
                int id          = SafeRead.Int(statusObj, "server_id");
                // Only ids already in the table are updated; unknown server ids are skipped.
                if (servers.ContainsKey(id))
                {
                    servers[id].UpdateDetails(this, statusObj);
                    foreach (var room in servers[id].rooms.Values)
                    {
                        RoomList.Add(room);
                    }
                }
            }

            // The key is the server difference times 1000 plus the instance difference: server 1
            // instance 5 against server 2 instance 0 gives -1000 + 5 = -995, so it sorts first.
            // Server order wins as long as instance ids differ by less than 1000.
            RoomList.Sort((r1,r2) => ((r1.ServerID - r2.ServerID) * 1000) + (r1.InstanceID - r2.InstanceID));

            FireChatRoomListUpdatedEvent(RoomList);

            if (callback != null)
                callback();
        }

    }
}
