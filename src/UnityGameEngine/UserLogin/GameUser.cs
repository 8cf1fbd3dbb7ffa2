/*
 * Holds a player's identity and platform ids. LoadFromPlatform stores a callback that
 * UserDataLoaded fires later, once non-null data arrives, and that also marks the user Loaded.
 * ResetUser clears the ids, name, hash and Loaded flag.
 */
using System;
using System.Collections.Generic;
using UnityGameEngine.Utilities;
using UnityGameEngine.Network;
using UnityGameEngine.Core;
using UnityEngine;

namespace UnityGameEngine.UserLogin
{
	//Blank constructor for JSON conversion
	public class GameUser
	{
		public enum UserPlatform { Facebook, Kongregate, Device, XBox, PlayStation }
		public UserPlatform Platform;
		
		public String Name = string.Empty;
		public bool Loaded;
		
		public int ID;
		public int UnlinkedID;
		public String ExternalID = string.Empty;
		public String Hash = String.Empty;
		public String SupportLinkURL = string.Empty;
		public String SocialLocalUserId = string.Empty;
		public String SocialLocalUserName = string.Empty;
		
		protected Action loadedCallback;
		
		public GameUser ()
		{
		}
		
		//For platform specifc loading use
		public virtual void LoadFromPlatform(Action callback)
		{
			// The base version only stores the callback; nothing runs it until UserDataLoaded
			// receives data.
			loadedCallback = callback;
		}
		
		public virtual void ResetUser()
		{//call this from login screen when failed login
			this.ID = 0;
			this.UnlinkedID = 0;
			this.Name = string.Empty;
			this.Loaded = false;
			this.Hash = string.Empty;
			// Platform, SupportLinkURL and the social fields are left as they were.
			this.ExternalID = string.Empty;
		}
		
		public override string ToString ()
		{
			return "ID: " + this.ID + " Name:" + this.Name;
		}
		
		public virtual void UserDataLoaded(Dictionary<string, object> details)
		{
			if(details != null)
			{
				int maxNotificationId = SafeRead.Int(details, "max_notification_id");
				this.Loaded = true;
				// LoadFromPlatform must have stored a callback before this runs; with null details
				// nothing changes and the callback is not fired.
				loadedCallback();
			}
		}
		
		public virtual string GetSupportUrl()
		{
			return SupportLinkURL;
		}
	}
}
