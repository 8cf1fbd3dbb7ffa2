/*
 * Holds engine-wide settings as static fields: server and asset roots, screen size, language id,
 * the active user, the texture compression switch, JSON default strings and the default 2D camera.
 * The Instance singleton is created lazily under a lock with a double null check but carries no
 * fields, since every setting is static.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityGameEngine.Display;
using UnityGameEngine.UserLogin;

namespace UnityGameEngine.Core
{
	public class EngineSettings
	{
		private static volatile EngineSettings _instance;
		private static object _lock = new object();

		public static string WebRoot = string.Empty;
		public static string AssetRoot = string.Empty;
		public static string LocalAssetRoot = "Graphics/";
		
		public static int ScreenWidth = 0;
		public static int ScreenHeight = 0;
		public static int LanguageID = 1;
		public static GameUser ActiveGameUser = null;
		
		public static bool AllowTextureCompression = true;
		
		public static Dictionary<string, string> JSONDefaults = new Dictionary<string, string>();

		public static OrthoCamera Default2DCamera = null;
		
		private EngineSettings()
		{}
		
		public static EngineSettings Instance
		{
			get
			{
				if(_instance == null)
				{
					lock(_lock)
					{
						if(_instance == null)
						{
							_instance = new EngineSettings();
						}
					}
				}
				
				return _instance;
			}
		}
		
	}
}
