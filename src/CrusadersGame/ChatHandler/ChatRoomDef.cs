/*
 * Describes one chat room as listed by a server, filled from a dictionary in which every key is
 * optional; absent keys leave the defaults (RoomID -1, CanJoin and IsInstance true). ServerID is
 * never read from the data; ChatServerDetails assigns it.
 */
using System.Collections.Generic;
using UnityEngine;

using UnityGameEngine.Data;
using UnityGameEngine.Utilities;

namespace CrusadersGame.ChatHandler {
	public class ChatRoomDef {
		public int ServerID=-1;
		public int RoomID=-1;
		public string Name=string.Empty;
		public int MaxUsers;
		public int UserCount=0;
		public bool CanJoin=true;
		public bool IsInstance=true;
		public int InstanceID;

		public ChatRoomDef(Dictionary<string, object> defData=null)
		{
			if(defData!=null)
				ReadFromData(defData);
		}

		public void ReadFromData(Dictionary<string, object> defData)
		{
			if(defData.ContainsKey("room_id"))
				RoomID=SafeRead.Int(defData, "room_id");

			if(defData.ContainsKey("name"))
				Name=SafeRead.GetString(defData, "name");

			if(defData.ContainsKey("heavy_instance_id"))
				InstanceID=SafeRead.Int(defData, "heavy_instance_id");

			// Read after heavy_instance_id, so instance_id wins when both are present.
			if(defData.ContainsKey("instance_id"))
				InstanceID=SafeRead.Int(defData, "instance_id");

			if(defData.ContainsKey("is_instance"))
				IsInstance=SafeRead.Bool(defData, "is_instance");

			if(defData.ContainsKey("can_join"))
				CanJoin=SafeRead.Bool(defData, "can_join");

			if(defData.ContainsKey("max_users"))
				MaxUsers=SafeRead.Int(defData, "max_users");

			if(defData.ContainsKey("user_count"))
				UserCount=SafeRead.Int(defData, "user_count");

			// Read after user_count, so connected_users wins when both are present.
			if(defData.ContainsKey("connected_users"))
				UserCount=SafeRead.Int(defData, "connected_users");
		}
	}
}
