/*
 * Holds the game's process-wide configuration in static fields and passes some of the values on to
 * EngineSettings. Load runs LoadLocalSettings first, which reads the player's saved JSON file in
 * the persistent data path. It then runs LoadFromResource, which applies the bundled settings and
 * up to two override sources through ReadSettings, so a key found in a later source replaces the
 * value from an earlier one. SaveLocalSettings writes the player-adjustable values back to the
 * same file. Several properties store nothing here: they read and write EngineSettings or
 * BakeHandler directly.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using MiniJSON;
using UnityGameEngine.Display;
using UnityGameEngine.Utilities;
using UnityGameEngine.Core;

namespace CrusadersGame
{
	/// <summary>
	/// Only one instance is built, through Instance; almost all state is static, and the instance
	/// itself carries only instanceID.
	/// </summary>
	public class GameSettings
	{
		// Singleton

		private static volatile GameSettings _instance;
		/// <summary>
		/// Guards the first creation of _instance inside Instance.
		/// </summary>
		private static object _lock = new object();

		// Game info
		static public int FACEBOOK		= 1;
		/// <summary>
		/// Codes matched against Platform by value; Platform itself is sent to the server as the
		/// network_id default.
		/// </summary>
		static public int WEB			= 3;
		static public int KONGREGATE	= 5;
		static public int BIGFISH		= 8;
		static public int GAMESDOTCOM	= 9;
		static public int ARMORGAMES	= 6;
		static public int STEAM			= 11;
		static public int KIZI			= 12;
		static public int MOBILE_DEVICE	= 13;
		static public int ANDROID_DEVICE	= 14;
		static public int MINICLIP		= 15;
		static public int PS4			= 16;
		static public int XBOX_ONE		= 17;

		static public string SupportLinkURL = string.Empty;
		static public string ForumURL = string.Empty;
		static public string FeedbackURL = string.Empty;
		static public string NewsletterURL = string.Empty;
		static public string PrivacyURL = "http://www.studio.example/?page=privacy";

		/// <summary>
		/// UserID, UnlinkedUserID and Hash keep these starting values unless ReadSettings finds the
		/// user_id, unlinked_user_id and hash keys.
		/// </summary>
		static public int UserID = 0;
		static public int UnlinkedUserID = 0;
		static public string Hash = string.Empty;

		///////////////
		// Protected //
		///////////////

		protected long instanceID = 0;

		////////////
		// Public //
		////////////

		static public int LanguageID = 1;

		/// <summary>
		/// Filled from the numeric dl key and kept in its string form.
		/// </summary>
		static public string DL = string.Empty;

		/// <summary>
		/// Starts as STEAM until a platform key is read; IsXBox and IsPlayStation are not derived
		/// from this default, only from a platform key in ReadSettings.
		/// </summary>
		static public int Platform = GameSettings.STEAM;
		static public string PlatformID = string.Empty;
		/// <summary>
		/// LoadLocalSettings copies this into JSONDefaults as mobile_client_version.
		/// </summary>
		static public int MobileClientVersion = 114;

		static public bool ISLOCAL = false;

		// The resolution of the game window.
		static public int ResolutionWidth = 0;
		/// <summary>
		/// ResolutionWidth and ResolutionHeight stay 0 when no local settings file can be read,
		/// because the default-resolution fallback runs only inside that branch.
		/// </summary>
		static public int ResolutionHeight = 0;
		static public bool IsFullscreen = false;
		static public double UIScale = 1;
		static public int TargetFramerate = 60;
		static public bool ReduceFramerateWhenNotInFocus = false;

		static public bool IsTwitchPlays = false;
		static public string TwitchPlaysListenChannel = string.Empty;
		static public string TwitchPlaysNickname = string.Empty;
		static public string TwitchPlaysOAuth = string.Empty;
		static public string TwitchPlaysHost = "irc.twitch.tv";
		static public int TwitchPlaysPort = 6667;
		static public int PercentOfParticlesSpawned = 25;

		static public bool IsXBox = false;
		static public bool IsPlayStation = false;
		static public bool IsGamepadDesktop = false;

		static public bool ChatOpen = false;
		static public bool ChatPoppedOut = false;
		/// <summary>
		/// The chat layout values start at -1 and change only when the local settings file holds
		/// them.
		/// </summary>
		static public int ChatWidth = -1;
		static public int ChatHeight = -1;
		static public int ChatX = -1;
		static public int ChatY = -1;
		static public int ChatUserListHeight = -1;
		static public int ChatServerID = -1;
		static public int ChatInstanceID = -1;
		/// <summary>
		/// Backing field for UICaching; write through the property so that
		/// BakeHandler.BakingAllowed stays in step.
		/// </summary>
		static bool uiCaching = true;

		// Buy Levels Last Used
		static public int LevelupAmountIndex = 0;

		static public bool IsQA = false;

		// Volume related stuff
		static public int SoundVolume = 50;
		static public bool DontShowSoftCurrencyWarning = false;
		static public bool DontShowUpgradeWarning = false;
		/// <summary>
		/// Backing field for RazerSupport; LoadLocalSettings writes it directly, so loading never
		/// raises RazerSupportChanged.
		/// </summary>
		static bool razerSupport = true;
		/// <summary>
		/// Raised by the RazerSupport setter only when the value actually changes.
		/// </summary>
		public static Action RazerSupportChanged;

		public enum ForceUIMode
		{
			None,
			Web,
			Mobile
		}
		/// <summary>
		/// Set from force_ui; None remains when that key is absent or holds an unrecognized string.
		/// </summary>
		static public ForceUIMode UIMode = ForceUIMode.None;

		public static string RateURLIOS = string.Empty;
		public static string RateURLAndroid = string.Empty;
		public static string SocialLocalUserId = string.Empty;
		public static string SocialLocalUserName = string.Empty;

		public static string IosAppAdKey = string.Empty;
		public static string AndroidAppAdKey = string.Empty;
		/// <summary>
		/// Replaced whole by twitch_plays_listen_channel or twitch_plays_listen_channels; when both
		/// are present the list key is read later and wins.
		/// </summary>
		public static string[] TwitchPlaysListenChannels = new string[]{};

		/// <summary>
		/// Private, so the object is built only through Instance.
		/// </summary>
		private GameSettings()
		{
		}

		/// <summary>
		/// Each Is* platform property compares Platform with one code; IsMobileDevice accepts both
		/// MOBILE_DEVICE and ANDROID_DEVICE.
		/// </summary>
		static public bool IsFacebook {
			get {
				if (GameSettings.Platform == GameSettings.FACEBOOK)
					return true;
				else
					return false;
			}
		}
		static public bool IsKongregate {
			get {
				if (GameSettings.Platform == GameSettings.KONGREGATE)
					return true;
				else
					return false;
			}
		}
		static public bool IsBigFish {
			get {
				if (GameSettings.Platform == GameSettings.BIGFISH)
					return true;
				else
					return false;
			}
		}
		static public bool IsGamesDotCom {
			get {
				if (GameSettings.Platform == GameSettings.GAMESDOTCOM)
					return true;
				else
					return false;
			}
		}
		static public bool IsArmorGames {
			get {
				if (GameSettings.Platform == GameSettings.ARMORGAMES)
					return true;
				else
					return false;
			}
		}

		static public bool IsSteam {
			get {
				if (GameSettings.Platform == GameSettings.STEAM)
					return true;
				else
					return false;
			}
		}
		static public bool IsMobileDevice {
			get {
				if (GameSettings.Platform == GameSettings.MOBILE_DEVICE || GameSettings.Platform == GameSettings.ANDROID_DEVICE)
					return true;
				else
					return false;
			}
		}
		/// <summary>
		/// WebRoot, AssetRoot and LocalAssetRoot forward to EngineSettings, so a set here changes
		/// the engine's value.
		/// </summary>
		static public string WebRoot {
			get {return EngineSettings.WebRoot;}
			set {EngineSettings.WebRoot = value;}
		}
		static public string AssetRoot {
			get {return EngineSettings.AssetRoot;}
			set {EngineSettings.AssetRoot = value;}
		}
		static public string LocalAssetRoot {
			get {return EngineSettings.LocalAssetRoot;}
			set {EngineSettings.LocalAssetRoot = value;}
		}

		/// <summary>
		/// Setting also writes the value as a string into EngineSettings.JSONDefaults under
		/// instance_id, so 42 becomes "42".
		/// </summary>
		public long InstanceID {
			set {
				instanceID = value;
				EngineSettings.JSONDefaults["instance_id"] = string.Empty+instanceID;
			}
			get {
				return instanceID;
			}
		}

		// Admin player
		static public bool ADMIN{
			// True when the WebRoot string contains dev3 anywhere; it is worked out again on each
			// read, so it follows later WebRoot changes.
			get{
				return WebRoot.Contains("dev3");
			}
		}



		///////////////////////
		// Screen Resolution //
		///////////////////////

		static public int ScreenWidth {
			get{return EngineSettings.ScreenWidth;}
			set{EngineSettings.ScreenWidth = value;}
		}
		
		static public int ScreenHeight {
			get{return EngineSettings.ScreenHeight;}
			set{EngineSettings.ScreenHeight = value;}
		}
		
		/// <summary>
		/// True for either console flag or for the gamepad_desktop setting.
		/// </summary>
		static public bool IsConsole
		{
			get
			{
				return IsXBox || IsPlayStation || IsGamepadDesktop;
			}
		}
		
		/// <summary>
		/// Five percent of the screen width, truncated: a width of 1920 gives 96.
		/// </summary>
		static public int UnsafeSpaceSide
		{
			get
			{
				float unsafeRatio = 0.05f;
				return (int)((float)ScreenWidth * unsafeRatio);
			}
		}

		/// <summary>
		/// The same ratio applied to height: 1080 gives 54.
		/// </summary>
		static public int UnsafeSpaceEnd
		{
			get
			{
				float unsafeRatio = 0.05f;
				return (int)((float)ScreenHeight * unsafeRatio);
			}
		}

		// A bool determining if a Drawable-object should cache itself or not.
		static public bool UICaching {
			get{
				return uiCaching;
			}
			// Copies the value to BakeHandler.BakingAllowed on every set, even when it has not
			// changed.
			set{
				uiCaching = value;
				UnityGameEngine.Display.BakeHandler.BakingAllowed = uiCaching;
			}
		}

		static public bool RazerSupport {
			get {
				return razerSupport;
			}
			set {
				if (value != razerSupport) {
					razerSupport = value;
					if (RazerSupportChanged != null)
					{
						RazerSupportChanged();
					}
				}
			}
		}

		static public OrthoCamera Default2DCamera {
			get {return EngineSettings.Default2DCamera;}
			set {EngineSettings.Default2DCamera = value;}
		}


		// Thread safe singleton 
		static public GameSettings Instance {
			// Double-checked locking: the outer check skips the lock once the instance exists, and
			// the inner check stops two threads that both saw null from each building one.
			// _instance is volatile so that other threads see the fully built object.
			get
			{
				if (_instance == null)
				{
					lock (_lock)
					{
						if (_instance == null)
						{
							_instance = new GameSettings();
						}
					}
				}
				
				return _instance;
			}
		}

		//
		// Load system 
		//

		public void Load() {
			// The local file is read first and the settings sources after it, so a language_id in
			// a settings source replaces the one the player saved. network_id is written again
			// here because LoadLocalSettings wrote it before the settings sources could change
			// Platform.
			LoadLocalSettings();
			LoadFromResource();
			EngineSettings.JSONDefaults["network_id"] = string.Empty+Platform;
		}

		/// <summary>
		/// Applies only the keys present in data; missing keys leave current values alone, and a
		/// null dictionary changes nothing. Keys are checked in source order, and that order
		/// decides which key wins when two keys set the same field.
		/// </summary>
		protected void ReadSettings(Dictionary<string, object> data)
		{
			if (data != null) {
				if (data.ContainsKey("host")) {
					WebRoot = SafeRead.GetString(data, "host");
				}
				// asset_root is checked after flash_root, so when both keys are present asset_root
				// wins.
				if (data.ContainsKey("flash_root")) {
					AssetRoot = SafeRead.GetString(data, "flash_root");
				}
				if (data.ContainsKey("asset_root")) {
					AssetRoot = SafeRead.GetString(data, "asset_root");
				}

				if (data.ContainsKey("user_id")) {
					UserID = SafeRead.Int(data, "user_id");
				}
				if (data.ContainsKey("unlinked_user_id")) {
					UnlinkedUserID = SafeRead.Int(data, "unlinked_user_id");
				}
				if (data.ContainsKey("hash")) {
					Hash = SafeRead.GetString(data, "hash");
				}

				// IsXBox and IsPlayStation are set only here, so a later source with a different
				// platform resets both.
				if (data.ContainsKey("platform")) {
					Platform = SafeRead.Int(data, "platform");
					IsXBox = Platform == XBOX_ONE;
					IsPlayStation = Platform == PS4;
				}
				if (data.ContainsKey("gamepad_desktop")) {
					IsGamepadDesktop = SafeRead.Bool(data, "gamepad_desktop");
				}
				if (data.ContainsKey("platform_user_id")) {
					PlatformID = SafeRead.GetString(data, "platform_user_id");
				}

				if (data.ContainsKey("dl")) {
					DL = string.Empty + SafeRead.Double(data, "dl");
				}

				if (data.ContainsKey("language_id")) {
					LanguageID = SafeRead.Int(data, "language_id");
				}

				// The oauth key alone switches IsTwitchPlays on, and nothing in this method
				// switches it off.
				if (data.ContainsKey("twitch_plays_oauth")) {
					TwitchPlaysOAuth = SafeRead.GetString(data, "twitch_plays_oauth");
					IsTwitchPlays = true;
				}

				if (data.ContainsKey("twitch_plays_host")) {
					TwitchPlaysHost = SafeRead.GetString(data, "twitch_plays_host");
				}
				if (data.ContainsKey("twitch_plays_port")) {
					TwitchPlaysPort = SafeRead.Int(data, "twitch_plays_port");
				}

				if (data.ContainsKey("twitch_plays_nickname")) {
					TwitchPlaysNickname = SafeRead.GetString(data, "twitch_plays_nickname");
				}

				if (data.ContainsKey("twitch_plays_listen_channel")) {
					TwitchPlaysListenChannels = new string[]{ SafeRead.GetString(data, "twitch_plays_listen_channel") };
				}

				if (data.ContainsKey("twitch_plays_listen_channels")) {
					List<string> listenChannels = SafeRead.ListString(data, "twitch_plays_listen_channels");
					TwitchPlaysListenChannels = new string[listenChannels.Count];
					for (int i=0;i<TwitchPlaysListenChannels.Length;i++) {
						TwitchPlaysListenChannels[i] = listenChannels[i];
					}
				}

				if (data.ContainsKey("is_qa")) {
					// Only the integer 1 counts as QA; any other number clears the flag.
					IsQA = SafeRead.Int(data, "is_qa") == 1;
				}

				if (data.ContainsKey("force_ui")) {
					// tablet and phone are older spellings that map to Web and Mobile and log an
					// error; any other string leaves UIMode unchanged.
					switch (SafeRead.GetString(data, "force_ui")) {
					case "web":
						UIMode = ForceUIMode.Web;
						break;
					case "tablet":
						Debug.LogError("You are using an old \"force_ui\" string! Please change \"force_ui\":\"tablet\" to \"web\"!!");
						UIMode = ForceUIMode.Web;
						break;
					case "mobile":
						UIMode = ForceUIMode.Mobile;
						break;
					case "phone":
						Debug.LogError("You are using an old \"force_ui\" string! Please change \"force_ui\":\"phone\" to \"mobile\"!!");
						UIMode = ForceUIMode.Mobile;
						break;
					}
				}
			}
		}

		/// <summary>
		/// Applies up to three layers in order: the bundled settings resource, a settings-override
		/// resource, then settings-override.txt in the streaming assets folder. A layer that is
		/// missing, fails to parse or is not a JSON object ends up as null and is skipped, so
		/// earlier values stay in place.
		/// </summary>
		protected void LoadFromResource()
		{
			// Read settings from the default file
			string jsonStr = UnityEngine.Resources.Load<TextAsset>("settings").text;
			Dictionary<string, object> data = null;

			try {
				// If parsing fails, data stays null and the ReadSettings call below changes
				// nothing.
				data = Json.Deserialize(jsonStr) as Dictionary<string, object>;
			} catch {
				Debug.Log("error in json!"); // Yeah, we don't care about json errors.
				data = null;
			}

			ReadSettings(data);

			// Read overriden settings to Android / iOS
			try {
				// Drops each line whose first non-blank character is '#', so override files can
				// hold comment lines. A '#' later in a line is kept: "  # note" is removed, while
				// "\"hash\":\"a#b\"" stays.
				string file = string.Join("\r\n", Utils.GetLines(UnityEngine.Resources.Load<TextAsset>("settings-override").text).Where(line => line.Trim().IndexOf('#') != 0).ToArray());
				data = null;

				data = Json.Deserialize(file) as Dictionary<string, object>;
				Debug.Log("Override json read!");
			} catch {
				Debug.Log("no override json!"); // Yeah, we don't care about json errors.
				data = null;
			}
			
			if (data != null) {
				ReadSettings(data);
			}

			// Try loading override using File IO

			try {
				// Read with plain file IO from streamingAssetsPath; if the file can't be opened,
				// the exception is caught and this layer is skipped.
				FileStream fs = new FileStream(Application.streamingAssetsPath + "/settings-override.txt", FileMode.Open, FileAccess.Read);
				StreamReader sr = new StreamReader(fs);
				
				string file = sr.ReadToEnd();
				sr.Dispose();
				fs.Dispose();

				// Uses the same '#' line filter as the resource override.
				file = string.Join("\r\n", Utils.GetLines(file).Where(line => line.Trim().IndexOf('#') != 0).ToArray());
				data = null;
				
				data = Json.Deserialize(file) as Dictionary<string, object>;
			} catch {
				Debug.Log("no override json!"); // Yeah, we don't care about json errors.
				data = null;
			}

			if (data != null) {
				ReadSettings(data);
			}

		}
		
		/// <summary>
		/// Reads localSettings.json from the persistent data path; a null result skips every saved
		/// value, including the resolution fallback. When no saved language id is found, the
		/// language falls back to the system language.
		/// </summary>
		private void LoadLocalSettings()
		{
			int savedLanguageId = -1;
			string relativePath = "\\";

			// Loading settings from local file
			Dictionary<string, object> localSettings = LocalFiles.Instance.ReadJSONFile("localSettings.json", Application.persistentDataPath + relativePath);
			if(localSettings != null)
			{
				if(localSettings.ContainsKey("language_id"))
				{
					savedLanguageId = SafeRead.Int(localSettings, "language_id");
					Debug.Log("Loaded language id " + savedLanguageId + " from local setting.");
				}
				
				// All three resolution keys must be present. A saved side below 500 is replaced,
				// so a saved 400x900 becomes 1280x900.
				if(localSettings.ContainsKey("resolution_x") && localSettings.ContainsKey("resolution_y") && localSettings.ContainsKey("resolution_fullscreen"))
				{
					int savedResolutionX = SafeRead.Int(localSettings, "resolution_x");
					int savedResolutionY = SafeRead.Int(localSettings, "resolution_y");
					ResolutionWidth = savedResolutionX < 500 ? 1280 : savedResolutionX;
					ResolutionHeight= savedResolutionY < 500 ? 720 : savedResolutionY;
					IsFullscreen = SafeRead.Bool(localSettings, "resolution_fullscreen");	
				}
				else
				{
					// Falls back to a resolution picked from Screen.resolutions, with fullscreen
					// off.
					SetToDefaultResolution();	
				}


				if(localSettings.ContainsKey("RazerSupport"))
				{
					razerSupport = SafeRead.Bool(localSettings, "RazerSupport");
				}

				if (localSettings.ContainsKey("UICaching"))
				{
					// Set through the property so that BakeHandler follows the saved value.
					UICaching = SafeRead.Bool(localSettings, "UICaching");
				}

				if(localSettings.ContainsKey("LevelupAmountIndex"))
				{
					LevelupAmountIndex = SafeRead.Int(localSettings, "LevelupAmountIndex");
				}

				if (localSettings.ContainsKey("UIScale"))
				{
					UIScale = SafeRead.Double(localSettings, "UIScale");
				}

				if(localSettings.ContainsKey("ChatOpen"))
				{
					ChatOpen = SafeRead.Bool(localSettings, "ChatOpen");
				}

                if (localSettings.ContainsKey("ChatPoppedOut"))
				{
					ChatPoppedOut= SafeRead.Bool(localSettings, "ChatPoppedOut");
				}

				if(localSettings.ContainsKey("ChatWidth"))
				{
					ChatWidth = SafeRead.Int(localSettings, "ChatWidth");
				}

				if(localSettings.ContainsKey("ChatHeight"))
				{
					ChatHeight = SafeRead.Int(localSettings, "ChatHeight");
				}

				if(localSettings.ContainsKey("ChatX"))
				{
					ChatX = SafeRead.Int(localSettings, "ChatX");
				}

				if(localSettings.ContainsKey("ChatY"))
				{
					ChatY = SafeRead.Int(localSettings, "ChatY");
				}

				if(localSettings.ContainsKey("ChatUserListHeight"))
				{
					ChatUserListHeight = SafeRead.Int(localSettings, "ChatUserListHeight");
				}

				if(localSettings.ContainsKey("ChatServerID"))
				{
					ChatServerID = SafeRead.Int(localSettings, "ChatServerID");
				}

				if(localSettings.ContainsKey("LastChatInstanceID"))
				{
					ChatInstanceID = SafeRead.Int(localSettings, "LastChatInstanceID");
				}

				// These lines run after the reads above, so PercentOfParticlesSpawned is always
				// 25, and ChatOpen and ChatPoppedOut always start false, whatever the file holds.
				PercentOfParticlesSpawned = 25;
				ChatOpen = false;
                ChatPoppedOut = false;

				// Volume
				if(localSettings.ContainsKey("SoundVolume"))
				{
					SoundVolume = SafeRead.Int(localSettings, "SoundVolume");
				}

				if(localSettings.ContainsKey("TargetFramerate"))
				{
					TargetFramerate= SafeRead.Int(localSettings, "TargetFramerate");
				}
				// The saved TargetFramerate read above is replaced by 60 before it is used.
				// Setting vSyncCount to 0 turns off vertical sync, which Unity requires before
				// targetFrameRate takes effect.
				TargetFramerate = 60;
				QualitySettings.vSyncCount = 0;
				Application.targetFrameRate = TargetFramerate;

				if(localSettings.ContainsKey("ReduceFramerateWhenNotInFocus"))
				{
					ReduceFramerateWhenNotInFocus = SafeRead.Bool(localSettings, "ReduceFramerateWhenNotInFocus");
				}
				
				if(localSettings.ContainsKey("DontShowSoftCurrencyWarning"))
				{
					DontShowSoftCurrencyWarning = SafeRead.Bool(localSettings, "DontShowSoftCurrencyWarning");
				}
				
				if(localSettings.ContainsKey("DontShowUpgradeWarning"))
				{
					DontShowUpgradeWarning = SafeRead.Bool(localSettings, "DontShowUpgradeWarning");
				}

			}

			// Also reached when the file is missing, so a first run takes the language from the
			// system setting; languages not listed fall back to 1.
			if (savedLanguageId == -1)
			{
				switch (Application.systemLanguage)
				{
				case SystemLanguage.English:
					savedLanguageId = 1;
					break;

				case SystemLanguage.German:
					savedLanguageId = 2;
					break;

				case SystemLanguage.Russian:
					savedLanguageId = 3;
					break;
					
				case SystemLanguage.French:
					savedLanguageId = 4;
					break;
					
				case SystemLanguage.Portuguese:
					savedLanguageId = 5;
					break;

				case SystemLanguage.Spanish:
					savedLanguageId = 6;
					break;

				default:
					// This is done separately because it's otherwise impossible to detect what was the default language.
					savedLanguageId = 1;
					break;
				}
				
				Debug.Log("Selected language id "+savedLanguageId+" based on system language.");
			}
			// During Load this can still be replaced by a language_id from the settings sources.
			LanguageID = savedLanguageId;

			// The Platform written here is the value before the settings sources are read; Load
			// writes network_id again afterwards.
			EngineSettings.JSONDefaults["network_id"] = string.Empty+Platform;
			EngineSettings.JSONDefaults["mobile_client_version"] = string.Empty+MobileClientVersion;
		}

		/// <summary>
		/// Builds a fresh dictionary of the player-adjustable values and saves it as
		/// localSettings.json. Each key matches one read by LoadLocalSettings;
		/// PercentOfParticlesSpawned is also saved, but loading resets it to 25.
		/// </summary>
		public void SaveLocalSettings()
		{
			string relativePath = "\\";
			var data = new Dictionary<string, object>();

			data.Add ("language_id", LanguageID);

			data.Add ("resolution_x", ResolutionWidth);
			data.Add ("resolution_y", ResolutionHeight);
			data.Add ("resolution_fullscreen", IsFullscreen);
			data.Add ("UIScale", UIScale);

			data.Add ("ChatOpen", ChatOpen);
			data.Add ("ChatPoppedOut", ChatPoppedOut);
			data.Add ("ChatWidth", ChatWidth);
			data.Add ("ChatHeight", ChatHeight);
			data.Add ("ChatServerID", ChatServerID);
			data.Add ("LastChatInstanceID", ChatInstanceID);
			data.Add ("ChatX", ChatX);
			data.Add ("ChatY", ChatY);
			data.Add ("ChatUserListHeight", ChatUserListHeight);
			data.Add ("PercentOfParticlesSpawned", PercentOfParticlesSpawned);

			data.Add ("ReduceFramerateWhenNotInFocus", ReduceFramerateWhenNotInFocus);
			data.Add ("TargetFramerate", TargetFramerate);
			data.Add("SoundVolume", SoundVolume);
			data.Add("DontShowSoftCurrencyWarning", DontShowSoftCurrencyWarning);
			data.Add("DontShowUpgradeWarning", DontShowUpgradeWarning);
			data.Add("RazerSupport", razerSupport);
			data.Add("UICaching", UICaching);
			data.Add("LevelupAmountIndex", LevelupAmountIndex);

			LocalFiles.Instance.SaveJSON("localSettings.json", data, Application.persistentDataPath + relativePath);
		}

		/// <summary>
		/// Uses the same under-500 substitution as the saved values, so an empty mode list, which
		/// gives width and height 0, ends at 1280x720.
		/// </summary>
		private void SetToDefaultResolution()
		{
			Resolution defResolution = GetDefaultResolution(Screen.resolutions);
			
			ResolutionWidth = defResolution.width < 500 ? 1280 : defResolution.width;
			ResolutionHeight = defResolution.height < 500 ? 720 : defResolution.height;
			IsFullscreen = false;
		}

		/// <summary>
		/// Sorts the modes by height and considers only heights from 720 to 1080 inclusive. It
		/// returns the first of these within 0.1 of 16:9 (about 1.778); failing that, the lowest
		/// in-range mode; failing that, the lowest mode overall. For example, modes 1024x768 and
		/// 1280x720 give 1280x720, while 800x600 alone gives 800x600.
		/// </summary>
		private Resolution GetDefaultResolution(Resolution[] resolutions)
		{
			Resolution resdouble;
			resdouble = new Resolution(); 
			
			Resolution resD3D;
			resD3D = new Resolution(); 
			
			float wideAspectRatio = 16f / 9f;
			
			if (resolutions.Length == 0)
			{
				return resdouble;
			} 
			
			resolutions = resolutions.OrderBy(r => r.height).ToArray();
			
			for (int j=0;j<resolutions.Length;j++) {
				Resolution curRes = resolutions[j];
				
				if (curRes.height > 1080 || curRes.height < 720) {
					continue;
				}
				
				// An empty Resolution means resD3D is not yet set, so it keeps the first in-range
				// mode, which has the lowest height.
				if (resD3D.Equals(new Resolution()))
				{
					resD3D = curRes;
				}
				
				float aspectRatio = (float) ((float)curRes.width / (float)curRes.height);
				
				if (Math.Abs(aspectRatio - wideAspectRatio) < 0.1f) {
					return curRes;
				}
				
			}
			
			if (resD3D.Equals(new Resolution()))
			{
				resD3D = resolutions [0];
			}
			
			return resD3D;
		}

		// Saving partial changes

		public void SaveLocalLanguage(int language_id)
		{
			// Saves the whole settings file, not just the language.
			LanguageID = language_id;
			SaveLocalSettings();
		}

		// Misc load overloads

		public void LoadFromWebParams()
		{
			// Load test
			string loadTest = "http://dev2.studio.example/~idle/WebPlayer.unity3d?user_id=457&hash=HASH_PLACEHOLDER&host=http%3A%2F%2Fdev2.studio.example%2F%7Eidle%2F&platform=1&app_root=https%3A%2F%2Fapps.facebook.com%2FAPP_NAMESPACE_PLACEHOLDER%2F&flash_root=https%3A%2F%2Fdev2.studio.example%2F%7Eidle%2F&socket_server=wss%3A%2F%2Fdev2.studio.example%3A8886%2Fwebsocket%2F&dl=0.1&loader_version=1.65&latest_flash=10.1.102.64&patch_version=0.30&instance_key=-1347047593";			
			// Parses the query string of the fixed test address above rather than live parameters.
			// The whole string is unescaped first and then split at '?', '&' and '='. Each pair
			// needs an '=' because p[1] is read directly, and a repeated key keeps its last value.
			loadTest = WWW.UnEscapeURL(loadTest);
			string[] parts = loadTest.Split(new char[] { '?' });
			Dictionary<string, object> loadParams = new Dictionary<string, object>();
			if (parts.Length > 1) {
				string[] pureParams = parts[1].Split(new char[] { '&' });
				for (int i=0;i<pureParams.Length;i++){
					string[] p = pureParams[i].Split(new char[] { '=' });
					
					loadParams[p[0]] = p[1];
				}
			}
			ReadSettings(loadParams);

			
		}

		static public void SetGameQuality(int quality)
		{
		}
		
	}
}
