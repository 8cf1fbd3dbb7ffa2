/*
 * Chat user profile filled from a dictionary. Absent keys keep the defaults, such as ID -1 and
 * white HexColor, and MuteList stays null unless mute_list is present.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

using UnityGameEngine.Data;
using UnityGameEngine.Utilities;

namespace CrusadersGame.ChatHandler {
	public class ChatUserDef {
		public int ID=-1;
		public string Name=String.Empty;
		public int Color=0xFFFFFF;
		public string HexColor="#FFFFFF";

		public int AdminLevel=0;
		public bool AlreadyJoined=false;
		public List<int> MuteList;

		public ChatUserDef(Dictionary<string, object> defData=null)
		{
			if(defData!=null)
				ReadFromData(defData);
		}

		public void ReadFromData(Dictionary<string, object> defData)
		{
			if(defData.ContainsKey("user_id"))
				ID=SafeRead.Int(defData, "user_id");

			if(defData.ContainsKey("name"))
				Name=SafeRead.GetString(defData, "name");

			if(defData.ContainsKey("color"))
			{
				HexColor=SafeRead.GetString(defData, "color");

				// Two colour names become hex strings and one hex value is replaced with white;
				// any other value is kept as received.
				switch(HexColor)
				{
					case "green":
						HexColor="#67FA05";
						break;
					case "red":
						HexColor="#FF0000";
						break;
					case "#0000FF":
						HexColor="#FFFFFF";
						break;
				}
			}

			if(defData.ContainsKey("already_joined"))
				AlreadyJoined=SafeRead.Bool(defData, "already_joined");

			if(defData.ContainsKey("admin_level"))
				AdminLevel=SafeRead.Int(defData, "admin_level");

			if(defData.ContainsKey("mute_list"))
				MuteList=SafeRead.ListInt(defData, "mute_list", null, true);
		}
	}
}
