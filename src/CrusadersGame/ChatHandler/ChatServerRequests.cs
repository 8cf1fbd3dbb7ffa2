/*
 * Client for the chat server protocol, built on WebSocketHandler. Connect opens the socket at
 * ChatSettings.SocketServer; once the socket opens, Connected starts a repeating keepalive timer
 * and calls the connect callback. Each request method checks the connection, starts from
 * GetDefaultMessageData, which stamps the ChatSettings user id and hash, then sets a type and
 * fields and sends with an optional reply callback matched by message id. Messages that answer no
 * request are routed by type to listeners added with AddMessageListener. A close resets connected
 * and validated, stops the timer, drops every listener and passes the close code to the disconnect
 * callback.
 */
using System;
using System.Collections.Generic;
using UnityEngine;


using UnityGameEngine.Utilities;

namespace CrusadersGame.ChatHandler {
	public class ChatServerRequests {
		protected SimpleTimer pingTimer;

		protected bool validated;
		protected bool connected;
		protected WebSocketHandler network;
		protected Action connectCallback;
		protected Action<ushort> disconnectCallback;

		/// <summary>
		/// Last measured round-trip time, sent in the next keepalive; it is 0 until the first reply
		/// arrives.
		/// </summary>
		private long lastPingTime;
		private long pingStartTime;

		/// <summary>
		/// Listeners for unsolicited messages, grouped by message type; several may share a type
		/// and run in the order they were added.
		/// </summary>
		protected Dictionary<string, List<Action<WebSocketMessage>>> broadcastCallbacks=new Dictionary<string, List<Action<WebSocketMessage>>>();

		public void AddMessageListener(string messageType, Action<WebSocketMessage> listenerFunction)
		{
			Debug.Log("Adding listener for: "+messageType);
			if(!broadcastCallbacks.ContainsKey(messageType))
				broadcastCallbacks.Add(messageType, new List<Action<WebSocketMessage>>());

			broadcastCallbacks[messageType].Add(listenerFunction);
		}

		/// <summary>
		/// Runs for messages that have no waiting reply callback; a type with no listener is logged
		/// and then dropped.
		/// </summary>
		protected void MainEventListener(WebSocketHandler websocket, WebSocketMessage message)
		{
			Debug.Log("Received Message: "+message.Type);
			if(broadcastCallbacks.ContainsKey(message.Type))
			{
				List<Action<WebSocketMessage>> callbacks=broadcastCallbacks[message.Type];
				for(int i=0; i<callbacks.Count; i++)
					callbacks[i](message);
			}
		}

		public void RemoveMessageListener(string messageType, Action<WebSocketMessage> listenerFunction)
		{
			if(broadcastCallbacks.ContainsKey(messageType))
				broadcastCallbacks[messageType].Remove(listenerFunction);
		}

		/// <summary>
		/// Removes the whole list for that type, unlike RemoveMessageListener, which removes a
		/// single delegate.
		/// </summary>
		public void RemoveAllMessageListeners(string messageType)
		{
			if(broadcastCallbacks.ContainsKey(messageType))
				broadcastCallbacks.Remove(messageType);
		}

		public void WasValidated()
		{
			validated=true;
		}

		public WebSocketHandler GetNetworkSocket()
		{
			return network;
		}

		/// <summary>
		/// With an empty SocketServer it logs and returns, but the callbacks passed in are still
		/// stored.
		/// </summary>
		public void Connect(Action callback, Action<ushort> disconnectCallback)
		{
			this.connectCallback=callback;
			this.disconnectCallback=disconnectCallback;

			if(ChatSettings.SocketServer==String.Empty)
			{
				Debug.LogError("No Chat URL");
				return;
			}

			Debug.Log("Connecting to "+ChatSettings.SocketServer);
			this.network=new WebSocketHandler(ChatSettings.SocketServer);
			this.network.Activate();
			this.network.OnConnected=Connected;
			this.network.OnDisconnected=ConnectionClosed;
			this.network.OnMessage=MainEventListener;
		}

		protected void Connected(WebSocketHandler handler)
		{
			connected=true;
			// Keepalives repeat through SendPing, which does nothing after a close because
			// ConnectionClosed resets connected.
			pingTimer=new SimpleTimer(50, SendPing, true);
			if(connectCallback!=null)
				connectCallback();
		}

		public void Disconnect()
		{
			if(network!=null)
				network.Deactivate();
		}

		protected void SendPing()
		{
			if(!connected)
				return;

			Ping();
		}

		protected void ConnectionClosed(WebSocketHandler handler, ushort code)
		{
			connected=false;
			validated=false;

			if(pingTimer!=null)
			{
				pingTimer.Stop();
				pingTimer=null;
			}

			// Every listener is dropped on close, so listeners must be added again with
			// AddMessageListener after a reconnect.
			broadcastCallbacks.Clear();

			if(disconnectCallback!=null)
				disconnectCallback(code);
		}
		
		protected void SendMessage(WebSocketMessage message, Action<WebSocketMessage> callback=null)
		{
			network.SendMessage(message, callback);
		}

		/// <summary>
		/// Every request method here passes checkValidation false, so each needs only an open
		/// connection; validated counts only when checkValidation is true.
		/// </summary>
		public bool CheckConnected(bool checkValidation=true, bool showError=true)
		{
			if(!connected || (!validated && checkValidation))
				return false;

			return true;
		}

		/// <summary>
		/// room_id is added only when roomId is not -1; entries from additional are written
		/// afterwards and overwrite same-named fields, room_id included.
		/// </summary>
		public WebSocketMessage GetDefaultMessageData(int roomId=-1, Dictionary<string, object> additional=null)
		{
			WebSocketMessage message=new WebSocketMessage(null);
			message.UserID=ChatSettings.UserID;
			message.Hash=ChatSettings.SocketHash;

			if(roomId!=-1)
				message.SetField("room_id", roomId);

			if(additional!=null)
			{
				foreach(KeyValuePair<string,object> pair in additional)
				{
					message.SetField(pair.Key, pair.Value);
				}
			}

			return message;
		}

		public void Ping()
		{
			if(!CheckConnected(false, false))
				return;

			WebSocketMessage message=GetDefaultMessageData();
			message.Type="keepalive";
			// Carries the previous round trip, not the one being measured now.
			message.SetField("ping", lastPingTime);
			pingStartTime=Utils.GetTimer();
			SendMessage(message, Pinged);
		}

		protected void Pinged(WebSocketMessage message)
		{
			// Round trip in Utils.GetTimer units from send to reply; a second ping sent before a
			// reply overwrites pingStartTime, so the measurement then starts at the later send.
			lastPingTime=Utils.GetTimer()-pingStartTime;
			Debug.Log("Ping:"+lastPingTime);
		}

		public void ValidateUser(Action<WebSocketMessage> callback, int room_id=-1, int instance_id=-1)
		{
			if(!CheckConnected(false, true))
				return;

			WebSocketMessage message=GetDefaultMessageData();
			message.Type="validateuser";
			message.SetField("game_id", ChatSettings.GameID);
			message.SetField("unlinked_user_id", GameSettings.UnlinkedUserID);

			// Only positive ids are sent, and room_id goes as a string here but as a number in
			// SendChat; a positive instance id is written under both instance keys.
			if(room_id>0)
				message.SetField("room_id",String.Empty+room_id);

			if(instance_id>0)
			{
				message.SetField("heavy_instance_id", instance_id);
				message.SetField("instance_id", instance_id);
			}

			SendMessage(message, callback);
		}

		public void SendChat(string chatMessage, int roomId, Action<WebSocketMessage> callback = null)
		{
			if(!CheckConnected(false, true))
				return;

			WebSocketMessage message=GetDefaultMessageData();
			message.Type="chat";
			message.SetField("room_id", roomId);
			message.SetField("message", chatMessage);
			SendMessage(message, callback);
		}
		
		public void JoinChatRoom(int room_id, int instance_id, Action<WebSocketMessage> callback)
		{
			if(!CheckConnected(false, true))
				return;

			Debug.Log("Sending a Join Chat Room Call instance_id"+instance_id);
			WebSocketMessage message=GetDefaultMessageData();
			message.Type="join";
			message.SetField("room_id", String.Empty+room_id);
			message.SetField("heavy_instance_id", instance_id);
			SendMessage(message, callback);
		}

		public void GetChatRooms(Action<WebSocketMessage> callback)
		{
			if(!CheckConnected(false, true))
				return;

			WebSocketMessage message=GetDefaultMessageData();
			message.Type="getrooms";
			// The game id travels in the room_id field.
			message.SetField("room_id", ChatSettings.GameID);
			SendMessage(message, callback);
		}

		public void MuteUser(int user_id, Action<WebSocketMessage> callback)
		{
			if(!CheckConnected(false, true))
				return;

			WebSocketMessage message=GetDefaultMessageData();
			message.Type="mutelist";
			message.SetField("action", "add");
			// The target goes in UserID, replacing the sender id set by GetDefaultMessageData;
			// report, kick and ban send the target as other_user_id instead.
			message.UserID=user_id;
			SendMessage(message, callback);
		}

		public void UnmuteUser(int user_id, Action<WebSocketMessage> callback)
		{
			if(!CheckConnected(false, true))
				return;

			WebSocketMessage message=GetDefaultMessageData();
			message.Type="mutelist";
			message.SetField("action", "remove");
			message.UserID=user_id;
			SendMessage(message, callback);
		}

		public void ReportUser(int user_id, string message_content, Action<WebSocketMessage> callback)
		{
			if(!CheckConnected(false, true))
				return;

			WebSocketMessage message=GetDefaultMessageData();
			message.Type="report";
			message.SetField("message", message_content);
			message.SetField("other_user_id", user_id);
			SendMessage(message, callback);
		}
		
		public void KickUser(int user_id,Action<WebSocketMessage> callback)
		{
			if(!CheckConnected(false, true))
				return;

			WebSocketMessage message=GetDefaultMessageData();
			message.Type="kick";
			message.SetField("other_user_id", user_id);
			SendMessage(message, callback);
		}

		public void BanUser(int user_id,Action<WebSocketMessage> callback)
		{
			if(!CheckConnected(false, true))
				return;

			WebSocketMessage message=GetDefaultMessageData();
			message.Type="ban";
			message.SetField("other_user_id", user_id);
			SendMessage(message, callback);
		}

		public void GetServerStatusUpdate(Action<WebSocketMessage> callback)
		{
			if(!CheckConnected(false, true))
				return;

			WebSocketMessage message=GetDefaultMessageData();
			message.Type="allserverstatus";
			SendMessage(message, callback);
		}
	}
}
