/*
 * Describes one chat server and the rooms it reports. The constructor reads the id, name and base
 * address; UpdateDetails later merges a status dictionary, creating a ChatRoomDef for each new
 * instance id and refreshing user counts on each call.
 */
using System.Collections.Generic;
using UnityEngine;

using UnityGameEngine.Data;
using UnityGameEngine.Utilities;

namespace CrusadersGame.ChatHandler {
	public class ChatServerDetails {
		public int ID;
		public string Name;
		public string BaseAddress;
		public int MaxConnections;
		public int TotalCurrentConnections=0;
		/// <summary>
		/// Keyed by each room's instance_id from the status data, not by RoomID.
		/// </summary>
		public Dictionary<int, ChatRoomDef> rooms=new Dictionary<int, ChatRoomDef>();

		public ChatServerDetails(Dictionary<string,object> details)
		{
			ID=SafeRead.Int(details, "id");
			Name=SafeRead.GetString(details, "name");
			BaseAddress=SafeRead.GetString(details, "server_addess");
		}

		public string WebsocketAddress {
			get {
				return "ws://"+BaseAddress+"/websocket/";
			}
		}

		public void UpdateDetails(ChatHandler parentServer, Dictionary<string, object> status)
		{
			if(status.ContainsKey("total_connections"))
				TotalCurrentConnections=SafeRead.Int(status, "total_connections");

			if(status.ContainsKey("max_connections"))
				MaxConnections=SafeRead.Int(status, "max_connections");

			if(status.ContainsKey("rooms"))
			{
				List<Dictionary<string, object>> roomsInfo=SafeRead.ListDictStrObj(status, "rooms");
				
				for(int i=0; i<roomsInfo.Count; i++)
				{
					int instanceID=SafeRead.Int(roomsInfo[i], "instance_id");

					// A room is built only the first time its instance id appears; later updates
					// change only its UserCount.
					if(!rooms.ContainsKey(instanceID))
					{
						rooms[instanceID]=new ChatRoomDef(roomsInfo[i]);
						rooms[instanceID].ServerID=ID;
					}


					// The count is not refreshed for the one room the parent handler is connected
					// to on this server, so the status data never replaces that room's UserCount.
					if(parentServer.connectedServerID!=ID || rooms[instanceID].InstanceID!=parentServer.connectionRoomInstanceID)
						rooms[instanceID].UserCount=SafeRead.Int(roomsInfo[i], "connected_users");
				}
			}
		}
	}
}
