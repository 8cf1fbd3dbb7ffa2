/*
 * Wraps a BestHTTP WebSocket and exchanges JSON objects as WebSocketMessage instances. SendMessage
 * gives each outgoing message the next message id and, when a callback is given, stores the
 * callback under that id. OnMessageReceived parses each frame, which may hold one message or a
 * batch under messages, and hands each message to the waiting callback for its id or else to
 * OnMessage. Close and error events detach the socket's listeners and report through
 * OnDisconnected, with code 0 when an error leaves the socket closed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using BestHTTP.WebSocket;
using MiniJSON;
using UnityGameEngine.Utilities;

namespace CrusadersGame.ChatHandler {
	public class WebSocketHandler
	{
		private BestHTTP.WebSocket.WebSocket webSocket;
		private string url=String.Empty;
		/// <summary>
		/// Starts at 1 and only grows, so server messages without message_id (MessageID -1) never
		/// match a waiting callback.
		/// </summary>
		private int nextMessageID=1;

		public Action<WebSocketHandler> OnConnected;
		public Action<WebSocketHandler, ushort> OnDisconnected;
		public Action<WebSocketHandler, WebSocketMessage> OnMessage;
		public bool Active;

		/// <summary>
		/// One-shot reply callbacks keyed by message id; each entry stays until a reply with that
		/// id arrives.
		/// </summary>
		private Dictionary<int, Action<WebSocketMessage>> waitingCallbacks=new Dictionary<int, Action<WebSocketMessage>>();

		public WebSocketHandler(string url)
		{
			this.url=url;
		}

		public void Activate()
		{
			Active=true;
			Connect();
		}

		public void Deactivate()
		{
			Active=false;
			Disconnect();
		}

		/// <summary>
		/// Creates a new socket object on each call, so a reconnect gets fresh listeners; the close
		/// paths remove the old socket's listeners.
		/// </summary>
		public void Connect()
		{
			webSocket=new BestHTTP.WebSocket.WebSocket(new Uri(url));
			SetupEventListeners();
			webSocket.Open();
		}

		private void SetupEventListeners()
		{
			webSocket.OnOpen += OnWebSocketOpen;
			webSocket.OnMessage += OnMessageReceived;
			webSocket.OnBinary += OnBinaryMessageReceived;
			webSocket.OnClosed += OnWebSocketClosed;
			webSocket.OnError += OnError;
			webSocket.OnErrorDesc += OnErrorDesc;
		}

		private void RemoveEventListeners()
		{
			webSocket.OnOpen -= OnWebSocketOpen;
			webSocket.OnMessage -= OnMessageReceived;
			webSocket.OnBinary -= OnBinaryMessageReceived;
			webSocket.OnClosed -= OnWebSocketClosed;
			webSocket.OnError -= OnError;
			webSocket.OnErrorDesc -= OnErrorDesc;
		}

		public void SendMessage(WebSocketMessage message, Action<WebSocketMessage> callback=null)
		{
			message.MessageID=nextMessageID++;

			if(callback!=null)
				waitingCallbacks.Add(message.MessageID, callback);

			// GetJSONFields writes the header fields into the message's own dictionary before
			// serialization.
			string text=Json.Serialize(message.GetJSONFields());
			webSocket.Send(text);
		}

		private void OnWebSocketOpen(BestHTTP.WebSocket.WebSocket webSocket)
		{
			if(OnConnected!=null)
				OnConnected(this);
		}

		private void OnMessageReceived(BestHTTP.WebSocket.WebSocket webSocket, string messageText)
		{
			Dictionary<string, object> messageData=null;
			WebSocketMessage[] messages=null;

			try
			{
				messageData=Json.Deserialize(messageText) as Dictionary<string, object>;

				// A frame holding a messages list is a batch, and anything else is read as a
				// single message; a frame that is not a JSON object leaves messageData null, so
				// ContainsKey throws and the catch below logs the frame.
				if(messageData.ContainsKey("messages"))
				{
					List<Dictionary<string,object>> rawMessages=SafeRead.ListDictStrObj(messageData, "messages");

					messages=new WebSocketMessage[rawMessages.Count];
					for(int i=0; i<messages.Length; i++)
					{
						messages[i]=new WebSocketMessage(null);
						messages[i].ReadData(rawMessages[i]);
					}
				} else
				{
					messages=new WebSocketMessage[1];
					messages[0]=new WebSocketMessage(null);
					messages[0].ReadData(messageData);
				}
			} catch
			{
				Debug.Log("JSON Parse Error: "+messageText);
				messageData=new Dictionary<string, object>();
				messageData["failure_reason"]="JSON Parse Error.";
			}

			if(messages!=null)
			{
				foreach(WebSocketMessage destHandler in messages)
				{
					if(waitingCallbacks.ContainsKey(destHandler.MessageID))
					{
						Action<WebSocketMessage> messageCallback=waitingCallbacks[destHandler.MessageID];
						// Removed before the call, so each callback runs at most once and can send
						// a new request without clashing with its own entry.
						waitingCallbacks.Remove(destHandler.MessageID);
						messageCallback(destHandler);
					} else if(OnMessage!=null)
					{
						OnMessage(this,destHandler);
					}
				}
			}
		}

		private void OnBinaryMessageReceived(BestHTTP.WebSocket.WebSocket webSocket, byte[] message)
		{
			Debug.Log("Binary Message received from server. Length: "+message.Length);
		}

		private void OnWebSocketClosed(BestHTTP.WebSocket.WebSocket webSocket, ushort code, string message)
		{
			Debug.Log("WebSocket Closed! "+code+" "+message);
			RemoveEventListeners();
			if(OnDisconnected!=null)
				OnDisconnected(this,code);
		}

		private void ClosedOnError()
		{
			Debug.Log("Error Closed Websocket! ClosedOnError, I have no code");
			RemoveEventListeners();
			if(OnDisconnected!=null)
				OnDisconnected(this,0);
		}

		private void OnError(BestHTTP.WebSocket.WebSocket ws, Exception ex)
		{
			string errorMsg=string.Empty;
			if(ws.InternalRequest.Response!=null)
				errorMsg=string.Format("Status Code from Server: {0} and Message: {1}", ws.InternalRequest.Response.StatusCode, ws.InternalRequest.Response.Message);

			Debug.Log("An error occured: "+(ex!=null? ex.Message: "Unknown: "+errorMsg));
		}

		private void OnErrorDesc(BestHTTP.WebSocket.WebSocket ws, string error)
		{
			Debug.Log("Error: "+error);

			// An error that leaves the socket closed is reported as a disconnect with code 0,
			// since no close code is available.
			if(!webSocket.IsOpen)
			{
				ClosedOnError();
			}
		}

		public void Disconnect()
		{
			webSocket.Close();
		}
	}
}
