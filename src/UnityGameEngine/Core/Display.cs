/*
 * Reports screen traits and controls autorotation through static members, with a lazily created
 * singleton that holds no state of its own. The tablet and high-density checks derive from DPI,
 * which reads the Android density and falls back to 100 elsewhere. Each result is cached in a
 * tri-state int (-1 unknown, 0 false, 1 true), and the Override methods write that cache, so an
 * override wins over any later measurement. The orientation helpers set Unity's autorotate flags
 * and track the locked state in one shared field.
 */
using System;
using UnityEngine;

namespace UnityGameEngine.Core
{
	/// <summary>
	/// Set various meta-info about the Unity Display.
	/// </summary>
	public class Display
	{
		private static volatile Display _instance;
		private static object _lock = new object();

	    private static int isTablet = -1;
	    private static int isHD = -1;

		private Display()
		{ }
		
		public static Display Instance
		{
			get
			{
				if(_instance == null)
				{
					lock(_lock)
					{
						if(_instance == null)
						{
							_instance = new Display();
						}
					}
				}
				
				return _instance;
			}
		}

        public static void OverrideTablet(bool tablet)
        {
            isTablet = 0;
            if (tablet) isTablet = 1;
        }
        
        public static bool Tablet
        {
            get 
            {
                // Once a value is cached or overridden, later screen size changes are never
                // measured again.
                if (isTablet != -1) return isTablet == 1;
                int dpi = DPI;
                
                float mxRes = (float)Screen.width / dpi;//inches
                float myRes = (float)Screen.height / dpi;//inches
                // Diagonal in inches: 1920x1080 at 400 dpi gives 4.8 by 2.7 inches, about 5.5
                // diagonal, so not a tablet, while 1024x768 at the fallback 100 dpi gives 10.24 by
                // 7.68, a diagonal of 12.8, and counts as a tablet.
                float xyDist = (float)Math.Sqrt(mxRes * mxRes + myRes * myRes);
                
                isTablet = 0; if (xyDist > 7) isTablet = 1;
                return isTablet == 1;
            }
        }

		public static void OverrideHighDensity(bool hd)
        {
            isHD = 0;
            if (hd) isHD = 1;
        }
    
		public static bool HighDensityDisplay
		{
			get
			{
				if (isHD != -1) return isHD == 1;
				isHD = 0;
				// Off Android DPI is always 100, so this is false there unless overridden.
				if (DPI >= 200) isHD = 1;
				return isHD == 1;
			}
		}
        
		public static int DPI
		{
			get
			{
				if (Application.platform == RuntimePlatform.Android)
				{
					return DisplayMetricsAndroid.DensityDPI;
				}
				return 100;
			}
		}

        public static bool orientationLocked;
		public static bool OrientationLocked
        {
            get { return orientationLocked; }
            set { orientationLocked = value; LockScreenOrientation(value); }
        }
        
        public static void LockScreenOrientation(bool locked)
        {
            Screen.autorotateToLandscapeLeft = !locked;
            Screen.autorotateToLandscapeRight = !locked;
            Screen.autorotateToPortraitUpsideDown = !locked;
            Screen.autorotateToPortrait = !locked;
            orientationLocked = locked;
        }
        
        public static void LockAsPortrait()
        {
            // Clears any earlier lock and enables every autorotation before narrowing it to the
            // portrait pair; the field is set directly because the property setter would disable
            // all four directions again.
            LockScreenOrientation(false);
            Screen.orientation = ScreenOrientation.Portrait;
            Screen.autorotateToLandscapeLeft = false;
            Screen.autorotateToLandscapeRight = false;
            Screen.autorotateToPortraitUpsideDown = true;
            Screen.autorotateToPortrait = true;
            orientationLocked = true;
        }
        
        public static void LockAsLandscape()
        {
            LockScreenOrientation(false);
            Screen.orientation = ScreenOrientation.LandscapeLeft;
            Screen.autorotateToLandscapeLeft = true;
            Screen.autorotateToLandscapeRight = true;
            Screen.autorotateToPortraitUpsideDown = false;
            Screen.autorotateToPortrait = false;
            orientationLocked = true;
        }
	}
}
