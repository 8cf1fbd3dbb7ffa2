/*
 * Holds one chat room's client-side state: a message history and a user table keyed by user id.
 * Incoming messages pass through AddMessage, which fills in the sender's name, admin level and
 * colour from the user table, so AddChatUser or AddChatUsers must run before a sender's messages
 * arrive if those messages are to be filled in. Sticky messages sit at the front of Messages and
 * stickyMessages counts them, so the overflow step can drop everything else while keeping them.
 * Outgoing text goes through the owning ChatHandler with this room's RoomID.
 */
using System.Collections.Generic;

namespace CrusadersGame.ChatHandler {
	public class ChatRoomData {
		/// <summary>
		/// Static, so one limit is shared by every room; the overflow checks use &gt;, so a list
		/// reaches MAXMESSAGES+1 entries before it is cut.
		/// </summary>
		public static int MAXMESSAGES=400;

		public int RoomID=1;
		public int InstanceID=1;
		public string RoomType;
		public List<ChatMessageDef> Messages=new List<ChatMessageDef>();
		public string Prefix=string.Empty;
		public uint Color=0xFFFFFF;

		protected ChatHandler chatHandler;
		
		protected Dictionary<int,ChatUserDef> userDetails=new Dictionary<int,ChatUserDef>();

		/// <summary>
		/// Number of entries at the front of Messages that overflow never removes; it must match
		/// the real number of sticky entries, because RemoveRange uses it as a start index.
		/// </summary>
		protected int stickyMessages;

		public ChatRoomData (ChatHandler chatHandler) {
			this.chatHandler=chatHandler;
		}

		/// <summary>
		/// Returns the live dictionary, so changes made by the caller alter this room's user table.
		/// </summary>
		public Dictionary<int,ChatUserDef> GetAllUsers()
		{
			return userDetails;
		}

		/// <summary>
		/// Throws when Messages is empty, because the index becomes -1.
		/// </summary>
		public ChatMessageDef LastMessage {
			get {
				return Messages[Messages.Count-1];
			}
		}

		public void SetRoom(int roomId, int instanceId=1)
		{ 
			RoomID=roomId;
			InstanceID=instanceId;
		}
		
		public void Clear()
		{
			Messages.Clear();
			userDetails.Clear();
			// Reset together with the list; a stale count would make the next overflow RemoveRange
			// start past the end and throw.
			stickyMessages=0;
		}

		public void AddStickyMessage(ChatMessageDef chatMessage)
		{
			chatMessage.Sticky=1;
			// Each sticky message goes to index 0, so the newest sticky one comes first and all
			// sticky ones stay ahead of normal messages.
			Messages.Insert(0, chatMessage);
			stickyMessages++;
		}

		public void AddMessage(ChatMessageDef chatMessage)
		{
			string name="Unknown";
			if(Prefix!=null)
				chatMessage.Prefix=Prefix;

			// Senders missing from userDetails keep whatever Name, AdminLevel and HexColor the
			// message already carried.
			if(userDetails.ContainsKey(chatMessage.UserID))
			{
				ChatUserDef foundUser=userDetails[chatMessage.UserID];
				name=foundUser.Name;

				chatMessage.AdminLevel=foundUser.AdminLevel;
				chatMessage.HexColor=foundUser.HexColor;

				// Local-user highlighting applies only at admin level 0, so an admin's own
				// messages keep the admin colour.
				if(chatHandler.UserID==chatMessage.UserID && chatMessage.AdminLevel==0)
				{
					chatMessage.IsLocalUser=true;
					chatMessage.HexColor="#0099FF";
				}

				chatMessage.Name=name;
			}
			
			chatMessage.ChannelName=RoomType;

			chatMessage.Room=this;

			// The history is emptied, not trimmed: with MAXMESSAGES 400 the list grows to 401, and
			// the next add leaves only the sticky messages and that new message.
			if(Messages.Count > MAXMESSAGES)
			{
				Messages.RemoveRange(stickyMessages, Messages.Count-stickyMessages);
            }

			Messages.Add(chatMessage);
		}

		public void Announce(string message)
		{
			// Announcements use UserID -1 and skip the user lookup and the Prefix and Room
			// assignment done in AddMessage, but they follow the same overflow rule.
			ChatMessageDef announcement=new ChatMessageDef(null);
			announcement.UserID=-1;
			announcement.Name="Chat";
			announcement.ChannelName=string.Empty;
			announcement.HexColor="#FFFFFF";
			announcement.Message=message;

			if(Messages.Count > MAXMESSAGES)
			{
				Messages.RemoveRange(stickyMessages, Messages.Count-stickyMessages);
			}

			Messages.Add(announcement);
		}
		
		public void SendMessage(string message)
		{
			chatHandler.SendMessage(message, RoomID);
		}

		public void AddChatUsers(List<ChatUserDef> users)
		{
			for(int i=0; i<users.Count; i++)
			{
				if(userDetails.ContainsKey(users[i].ID))
					userDetails[users[i].ID]=users[i];
				else
					userDetails.Add(users[i].ID, users[i]);
			}
		}

		/// <summary>
		/// A repeated id replaces the stored entry, so the last definition received wins.
		/// </summary>
		public void AddChatUser(ChatUserDef userDef)
		{
			if(userDetails.ContainsKey(userDef.ID))
			{
				userDetails[userDef.ID]=userDef;
			} else
				userDetails.Add(userDef.ID, userDef);
		}

		public ChatUserDef GetChatUser(int userID)
		{
			return userDetails.ContainsKey(userID)? userDetails[userID] : null;
		}

		public void RemoveChatUser(int userId)
		{
			if(userDetails.ContainsKey(userId))
				userDetails.Remove(userId);
		}

		/// <summary>
		/// Call after SetRoom so the sticky entries carry the new RoomID; normal messages are left
		/// unchanged.
		/// </summary>
		public void UpdateStickyMessageRoom()
		{
			for(int i=0; i<stickyMessages; i++)
			{
				Messages[i].RoomID=RoomID;
			}
		}

		public bool HasUser(int userId)
		{
			return userDetails.ContainsKey(userId);
		}

		public ChatUserDef GetUser(int userId)
		{
			return userDetails.ContainsKey(userId)? userDetails[userId] : null;
		}
	}
}
