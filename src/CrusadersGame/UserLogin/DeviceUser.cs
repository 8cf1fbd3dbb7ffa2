using System;
using System.Collections.Generic;
using CrusadersGame.Dialogs;
using UnityEngine;
using UnityGameEngine.UserLogin;
using UnityGameEngine.Utilities;
using XboxSupport;

namespace CrusadersGame.UserLogin
{
	public class DeviceUser : GameUser
	{
		protected string DeviceID = string.Empty;
		private string overrideKongAuthToken;
		private long overrideKongUserId;
		public bool KongAccountWasNew;
		public int DeviceAccountUserID;
		public int DeviceAccountUnlinkedUserID;
		public bool DeviceAccountWasNew;
		private bool hasAlreadyLoadedSuccessfully;
		public string DeviceAccountHash = string.Empty;
		
		public DeviceUser()
		{
			// Every platform except Facebook becomes the Android device platform, which
			// GetSupportUrl reads to add is_android.
			if (GameSettings.Platform != GameSettings.FACEBOOK)//so hides in background can switch to kong account
			{
				Platform = UserPlatform.Device;
				GameSettings.Platform = GameSettings.ANDROID_DEVICE;
			}
		}

		//when kong accounts change user id / token
		public bool HasKongOverride {get { return (overrideKongAuthToken != null); } }

		/// <summary>
		/// The callback is stored first because both paths finish through it. A known ID loads by
		/// the existing id and hash; otherwise the server is asked for details by platform ID.
		/// </summary>
		public override void LoadFromPlatform(Action callback)
		{
			loadedCallback = callback;
			
			//if user is already established (won't be for a device user that failed at first), then use their id hash
			if (ID != 0)
			{
				base.LoadFromPlatform(callback);
			}
			else
			{
				//this account should have been created to overwrite and id/hash that exists on the device
				if (GameSettings.PlatformID == string.Empty) { 
					DeviceID = SystemInfo.deviceUniqueIdentifier; 
					DeviceID = PermissionsManager.Instance.GetAndroidUniqueId();
					GameSettings.SocialLocalUserId = string.Empty;
				}
				else DeviceID = GameSettings.PlatformID;
				// Saving the ID back lets the next launch take the else branch and ask the server
				// for the same account.
				GameSettings.PlatformID = DeviceID;
				ServerRequests.Instance.GetUserDetailsFromPlatformIDCall(UserDataLoaded);
			}
			// On the ID != 0 path DeviceID keeps its previous value, which is string.Empty on a
			// new instance.
			ExternalID = DeviceID;
		}
		
		/// <summary>
		/// Null details are ignored. Loaded is left as it was and the stored callback is not made.
		/// </summary>
		public override void UserDataLoaded(Dictionary<string, object> details)
		{
			if (details != null)
			{
				LoadData (details, true);

				MakeLoadedCallback ();
			}
		}

		//when first loaded, we are loading all data
		//when a kong login, we're loading device details and external ids, but we want to stay as the kong user
		private void LoadData(Dictionary <string, object> details, bool loadAllData)
		{
			// Server, support and device-account fields are always overwritten. The active hash
			// and ids change only when loadAllData is true, so a Kong login keeps the Kong user as
			// the active identity.
			if (details != null)
			{
				//current user data
				string currentHash = SafeRead.GetString (details, "hash");
				int currentUserID = SafeRead.Int (details, "user_id");
				int currentUnlinkedID = SafeRead.Int (details, "unlinked_user_id");
				
				string playServer = SafeRead.GetString(details, "play_server");//including https
				//WORKAROUND: (ideally, /status shouldn't return an empty string, but we have to update the servers to do this)
				string analyticsServer = details.ContainsKey("analytics_server") ? SafeRead.GetString(details, "analytics_server") : SafeRead.GetString(details, "play_server");//including https
				//iOS App Ad Key
				GameSettings.WebRoot = playServer; 
				// AssetRoot is plain concatenation, so play_server must end with a slash:
				// ".../play/" gives ".../play/mobile_assets/".
				GameSettings.AssetRoot = playServer + "mobile_assets/";
				// If the server sends no ad key, the literal placeholder string is kept rather
				// than an empty one.
				GameSettings.IosAppAdKey = details.ContainsKey("ios_app_ad_key") ? SafeRead.GetString(details, "ios_app_ad_key") : "YOUR_IOS_APP_AD_KEY";
				GameSettings.AndroidAppAdKey = details.ContainsKey("android_app_ad_key") ? SafeRead.GetString(details, "android_app_ad_key") : "YOUR_ANDROID_APP_AD_KEY";
				
				//set current data
				if (loadAllData)
				{
					Hash 			= currentHash;
					ID 				= currentUserID;
					UnlinkedID 		= currentUnlinkedID;
					GameSettings.Hash 			= Hash;
					GameSettings.UserID 		= ID;
					GameSettings.UnlinkedUserID 	= UnlinkedID;
				}
				
				// The chat servers come with the login, as for a Steam user.
				ChatHandler.ChatSettings.UserID = currentUserID;
				ChatHandler.ChatSettings.ServerList.Clear();
				foreach (var item in SafeRead.ListDictStrObj(details, "chat_server_list"))
					ChatHandler.ChatSettings.ServerList.Add(new ChatHandler.ChatServerDetails(item));

				//device account data (only needed for now to link to facebook in the future
				DeviceAccountUserID 	= currentUserID;
				DeviceAccountUnlinkedUserID 	= currentUnlinkedID;
				DeviceAccountHash 		= currentHash;
								
				SupportLinkURL = SafeRead.GetString(details, "support_url");//unique per player
				GameSettings.SupportLinkURL = SupportLinkURL;
								
				// If the key is absent, the previous value is kept.
				if (details.ContainsKey("is_new_account")) DeviceAccountWasNew = SafeRead.Bool(details, "is_new_account");
				
				GameSettings.RateURLIOS = SafeRead.GetString(details, "rate_url_ios");//unique per mcv
				GameSettings.RateURLAndroid = SafeRead.GetString(details, "rate_url_android");//unique per mcv
			}
		}

		/// <summary>
		/// Kong-login path: refreshes server and device-account details without replacing the
		/// active identity and without making the loaded callback.
		/// </summary>
		public void DeviceUserLoadedWithKongLogin(Dictionary<string, object> details)
		{
			if (details != null) LoadData(details, false);
		}

		/// <summary>
		/// Loaded is set before the callback so the callback already sees it true. LoadFromPlatform
		/// must have stored a callback first.
		/// </summary>
		private void MakeLoadedCallback()
		{
			hasAlreadyLoadedSuccessfully = true;
			Loaded = true;
			loadedCallback();
		}

		public override string GetSupportUrl()
		{
			string url = base.GetSupportUrl();
			// With ID 42 and hash abc this appends "&network=mobile&user_id=42&device_hash=abc".
			url += "&network=mobile&user_id=" + ID + "&device_hash=" + Hash;
			if (GameSettings.Platform == GameSettings.ANDROID_DEVICE) url += "&is_android=true";
			
			return url;
		}
		
		/// <summary>
		/// The override counts as active only while the token is non-null. A null token leaves
		/// HasKongOverride false even with a user id set.
		/// </summary>
		public void SetKongOverride(long kongUserId, string kongAuthToken)
		{
			overrideKongUserId = kongUserId;
			overrideKongAuthToken = kongAuthToken;
		}
		
		public void ClearKongOverride()
		{
			overrideKongUserId = 0;
			overrideKongAuthToken = null;
		}
		
	}
	
	public class SteamUser : UnityGameEngine.UserLogin.GameUser
	{
		protected string SteamID = string.Empty;
		protected string SteamUserName = string.Empty;
		private bool hasAlreadyLoadedSuccessfully;

		public SteamUser()
		{
			Platform = UserPlatform.Device;
		}

		public override void LoadFromPlatform(Action callback)
		{
			Debug.LogError("Tried to load a steam user while steamworks was disabled!");
			
			GameDialogs.Instance.ShowGenericConfirmationDialog("Unable to connect to Steam. Please make sure you are signed into the Steam client!");
		}
		
		public override void UserDataLoaded(Dictionary<string, object> details)
		{
			if (details != null)
			{
				LoadData (details, true);
				
				MakeLoadedCallback ();
			}
		}
		
		private void LoadData(Dictionary <string, object> details, bool loadAllData)
		{
			if (details != null)
			{
				//current user data
				string currentHash = SafeRead.GetString (details, "hash");
				// Steam responses carry the id under internal_user_id, not user_id.
				int currentUserID = SafeRead.Int (details, "internal_user_id");
				int currentUnlinkedID = SafeRead.Int (details, "unlinked_user_id");
				
				string playServer = SafeRead.GetString(details, "play_server");//including https
				
				ChatHandler.ChatSettings.SocketServer = SafeRead.GetString(details, "chat_socket_server");
				ChatHandler.ChatSettings.SocketHash = SafeRead.GetString(details, "chat_socket_hash");
				ChatHandler.ChatSettings.UserID = currentUserID;
				ChatHandler.ChatSettings.GameID = 1;
				
				// The list is cleared first so a repeated load replaces the chat servers instead
				// of appending to them.
				ChatHandler.ChatSettings.ServerList.Clear();
				if (details.ContainsKey("chat_server_list"))
				{
					var listData = SafeRead.ListDictStrObj(details, "chat_server_list");
					foreach (var item in listData)
					{
						ChatHandler.ChatSettings.ServerList.Add(new ChatHandler.ChatServerDetails(item));
					}
				}
				//iOS App Ad Key added in for safe read since person using a build (while logged in) shouldn't get caught in exception
				GameSettings.WebRoot = playServer; 
				GameSettings.AssetRoot = playServer + "mobile_assets/";
				GameSettings.IosAppAdKey = details.ContainsKey("ios_app_ad_key") ? SafeRead.GetString(details, "ios_app_ad_key") : "YOUR_IOS_APP_AD_KEY";
				GameSettings.AndroidAppAdKey = details.ContainsKey("android_app_ad_key") ? SafeRead.GetString(details, "android_app_ad_key") : "YOUR_ANDROID_APP_AD_KEY";
				
				//set current data
				if (loadAllData)
				{
					Hash 			= currentHash;
					ID 				= currentUserID;
					UnlinkedID 		= currentUnlinkedID;
					GameSettings.Hash 			= Hash;
					GameSettings.UserID 		= ID;
					GameSettings.UnlinkedUserID 	= UnlinkedID;
				}
				
				SupportLinkURL = SafeRead.GetString(details, "support_url");//unique per player
				GameSettings.SupportLinkURL = SupportLinkURL;

				GameSettings.ForumURL = SafeRead.GetString(details, "forum_url");
				GameSettings.FeedbackURL = SafeRead.GetString(details, "feedback_url");

				// A missing newsletter_url becomes an empty string, not the previous value.
				GameSettings.NewsletterURL = details.ContainsKey("newsletter_url") ? SafeRead.GetString(details, "newsletter_url") : string.Empty;

				// This is the only place this class sets Loaded. A negative id leaves it false,
				// while zero counts as loaded.
				Loaded = (currentUserID >= 0);
			}
		}

		/// <summary>
		/// Unlike the device and Xbox versions, Loaded is not set here; LoadData decides it from
		/// the id.
		/// </summary>
		private void MakeLoadedCallback()
		{
			hasAlreadyLoadedSuccessfully = true;
			loadedCallback();
		}
		
		public override string GetSupportUrl()
		{
			string url = base.GetSupportUrl();
			// This also passes the client version as mcv.
			url += "&network=mobile&user_id=" + ID + "&device_hash=" + Hash + "&mcv=" + GameSettings.MobileClientVersion;
			if (GameSettings.Platform == GameSettings.ANDROID_DEVICE) url += "&is_android=true";
			
			return url;
		}
	}
	
	public class XboxUser : UnityGameEngine.UserLogin.GameUser
	{
		protected string XID = string.Empty;
		public int XboxSessionUserID = 0;
		private bool hasAlreadyLoadedSuccessfully;
		
		public XboxUser()
		{
			
		}
		
		public override void LoadFromPlatform(Action callback)
		{
			// Only the callback is stored here. Loading completes when UserDataLoaded is called
			// with details.
			loadedCallback = callback;
		}
		
		private void SigninCompleted(int resultType, int userId)
		{
		}
		
		public override void UserDataLoaded(Dictionary<string, object> details)
		{
			if (details != null)
			{
				LoadData (details, true);
				
				MakeLoadedCallback ();
			}
		}
		
		private void LoadData(Dictionary <string, object> details, bool loadAllData)
		{
			if (details != null)
			{
				//current user data
				string currentHash = SafeRead.GetString (details, "hash");
				int currentUserID = SafeRead.Int (details, "user_id");
				int currentUnlinkedID = SafeRead.Int (details, "unlinked_user_id");
				
				
				string playServer = SafeRead.GetString(details, "play_server");//including https
				//WORKAROUND: (ideally, /status shouldn't return an empty string, but we have to update the servers to do this)
				string analyticsServer = details.ContainsKey("analytics_server") ? SafeRead.GetString(details, "analytics_server") : SafeRead.GetString(details, "play_server");//including https
				
				GameSettings.WebRoot = playServer; 
				GameSettings.AssetRoot = playServer + "mobile_assets/";
				
				//set current data
				if (loadAllData)
				{
					Hash 			= currentHash;
					ID 				= currentUserID;
					UnlinkedID 		= currentUnlinkedID;
					GameSettings.Hash 			= Hash;
					GameSettings.UserID 		= ID;
					GameSettings.UnlinkedUserID 	= UnlinkedID;
				}
				
				
				SupportLinkURL = SafeRead.GetString(details, "support_url");//unique per player
				GameSettings.SupportLinkURL = SupportLinkURL;
			}
		}

		private void MakeLoadedCallback()
		{
			hasAlreadyLoadedSuccessfully = true;
			Loaded = true;
			loadedCallback();
		}
		
		public override string GetSupportUrl()
		{
			string url = base.GetSupportUrl();
			// Xbox reports network=xbox and never adds the is_android flag.
			url += "&network=xbox&user_id=" + ID + "&device_hash=" + Hash;
			
			return url;
		}
	}
}
