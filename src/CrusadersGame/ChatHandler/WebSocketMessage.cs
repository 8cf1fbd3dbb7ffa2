/*
 * One protocol message: the header fields MessageID, Type, UserID and Hash plus a dictionary of
 * other fields. ReadData adopts an incoming dictionary and lifts the header fields out of it;
 * GetJSONFields writes the headers back into that dictionary for serialization.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityGameEngine.Utilities;

namespace CrusadersGame.ChatHandler {
	public class WebSocketMessage {
		public int MessageID=-1;
		public string Type=String.Empty;
		public int UserID=-1;
		public string Hash=String.Empty;

		private Dictionary<string, object> messageFields=new Dictionary<string, object>();

		public WebSocketMessage(Dictionary<string, object> data=null)
		{
			if(data!=null)
				ReadData(data);
		}

		public Dictionary<string,object> Data {
			get {
				return messageFields;
			}
		}

		public void ReadData(Dictionary<string, object> data)
		{
			// The passed dictionary itself becomes the field store, so later SetField calls also
			// change the caller's dictionary.
			messageFields=data;

			if(data.ContainsKey("message_id"))
				MessageID=SafeRead.Int(data, "message_id");

			if(data.ContainsKey("type"))
				Type=SafeRead.GetString(data, "type");

			if(data.ContainsKey("user_id"))
				UserID=SafeRead.Int(data, "user_id");
		}

		public void SetField(string fieldName, object value)
		{
			if(messageFields.ContainsKey(fieldName))
			{
				messageFields[fieldName]=value;
			} else
				messageFields.Add(fieldName, value);
		}

		public Dictionary<string, object> GetJSONFields()
		{
			// Header fields overwrite same-named entries set through SetField, so the properties
			// decide the values that are sent.
			SetField("message_id", MessageID);
			SetField("type", Type);
			SetField("user_id", UserID);
			SetField("hash", Hash);

			return messageFields;
		}
	}
}
