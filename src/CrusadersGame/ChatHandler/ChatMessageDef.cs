/*
 * Holds one chat message with display defaults, filled from a server dictionary when one is given.
 * ReadFromData stamps the local receive time and copies each known key only when present. It also
 * maps named colors to hex strings and reads the admin level from the properties table. Copy makes
 * a new definition that shares the same Properties dictionary.
 */
using System;
using System.Collections.Generic;
using UnityGameEngine.Utilities;

namespace CrusadersGame.ChatHandler
{
    public class ChatMessageDef
    {
        public int          ID = -1;

        public string       Name = "Unknown";

        public string       Message = String.Empty;
        public int          RoomID = -1;
        public int          UserID = -1;
        public int          CharacterID = -1;

        public string       ChannelName = "world";

        public bool         Reported = false;

        public string       Prefix = String.Empty;

        /// <summary>
        /// ReadFromData does not set this; HexColor is the value taken from data.
        /// </summary>
        public uint         Color = 0xFFFFFF;
        public string       HexColor = "#FFFFFF";

        public bool         UserLinkOnly = false;

        public ChatRoomData Room;
        public bool         Bold = false;
        public int          AdminLevel = 0;
        public uint         Time;
        public int          Sticky = 0;
        public bool         IsLocalUser = false;

        public Dictionary<string, object> Properties = new Dictionary<string, object>();

        public string       ClickLink = String.Empty;

        /// <summary>
        /// Without data every field keeps its default and Time stays 0.
        /// </summary>
        public ChatMessageDef(Dictionary<string, object> defData = null)
        {
            if (defData != null)
                ReadFromData(defData);
        }

        public void ReadFromData(Dictionary<string, object> defData)
        {
            // Time is the moment of reading, not a value from the data.
            Time                        = Utils.NowTime();

            // Absent keys leave the defaults in place, such as -1 for ids.
            if (defData.ContainsKey("message_id") == true)
                ID                      = SafeRead.Int(defData, "message_id");

            if (defData.ContainsKey("room_id") == true)
                RoomID                  = SafeRead.Int(defData, "room_id");

            if (defData.ContainsKey("user_id") == true)
                UserID                  = SafeRead.Int(defData, "user_id");

            if (defData.ContainsKey("character_id") == true)
                CharacterID             = SafeRead.Int(defData, "character_id");

            if (defData.ContainsKey("message") == true)
                Message                 = SafeRead.GetString(defData, "message");

            if (defData.ContainsKey("name") == true)
                Name                    = SafeRead.GetString(defData, "name");

            if (defData.ContainsKey("color") == true)
            {
                HexColor = SafeRead.GetString(defData, "color");
                // Named colors map to fixed hex strings, one specific hex value is replaced with
                // the same default HexColor starts with, and any other string is kept.
                switch (HexColor)
                {
                    case "green":
                        HexColor = "#67FA05";
                        break;
                    case "red":
                        HexColor = "#FF0000";
                        break;
                    case "#0000FF":
                        HexColor = "#FFFFFF";   // blue no buena
                        break;
                    case "purple":
                        HexColor = "#FF3399";
                        break;
                    default:
                        break;

                };
            }

            if (defData.ContainsKey("properties") == true)
            {
                // A present key replaces the empty default table.
                Properties                  = SafeRead.DictStrObj(defData, "properties");

            }

            // admin_level is read only from properties, not from the top level.
            if (Properties != null && Properties.ContainsKey("admin_level"))
                AdminLevel                  = SafeRead.Int(Properties, "admin_level");
        }

        public ChatMessageDef Copy()
        {
            // Properties is shared rather than duplicated, so edits through either message show in
            // both. HexColor, UserLinkOnly, Room, Bold, IsLocalUser and ClickLink are not copied
            // and keep their defaults.
            return new ChatMessageDef {
                ID = ID,
                Name = Name,
                Message = Message,
                RoomID = RoomID,
                UserID = UserID,
                CharacterID = CharacterID,
                ChannelName = ChannelName,
                Reported = Reported,
                Prefix = Prefix,
                Color = Color,
                AdminLevel = AdminLevel,
                Time = Time,
                Properties = Properties,
                Sticky = Sticky };
        }
    }
}
