// Part of the stand-in for the Unity engine: the running player. dataPath is the folder of the
// running program, where the build copies StreamingAssets/ and Resources/.
using System;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
    public static class Application
    {
        static string persistent;

        public static RuntimePlatform platform { get; set; } = RuntimePlatform.WindowsPlayer;
        public static bool isPlaying { get; set; } = true;
        public static int targetFrameRate { get; set; } = -1;

        /// <summary>Set by Quit, cleared by CancelQuit; the player stops when it is set after a frame.</summary>
        public static bool quitRequested { get; private set; }

        public static string dataPath => AppContext.BaseDirectory.TrimEnd('/', '\\');
        public static string streamingAssetsPath => dataPath + "/StreamingAssets";

        /// <summary>Where saved data lives: a folder under local app data (or the temp folder) named after the program.</summary>
        public static string persistentDataPath
        {
            get
            {
                if (persistent == null)
                {
                    string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    if (string.IsNullOrEmpty(root)) root = Path.GetTempPath();
                    persistent = Path.Combine(root, ProgramName);
                    Directory.CreateDirectory(persistent);
                }
                return persistent;
            }
            set { persistent = value; Directory.CreateDirectory(value); }
        }

        public static string temporaryCachePath
        {
            get
            {
                string path = Path.Combine(Path.GetTempPath(), ProgramName);
                Directory.CreateDirectory(path);
                return path;
            }
        }

        static string ProgramName => Assembly.GetEntryAssembly()?.GetName().Name ?? "UnityPlayer";

        /// <summary>The language of the user's interface culture.</summary>
        public static SystemLanguage systemLanguage
        {
            get
            {
                switch (CultureInfo.CurrentUICulture.TwoLetterISOLanguageName)
                {
                    case "en": return SystemLanguage.English;
                    case "fr": return SystemLanguage.French;
                    case "de": return SystemLanguage.German;
                    case "pt": return SystemLanguage.Portuguese;
                    case "ru": return SystemLanguage.Russian;
                    case "es": return SystemLanguage.Spanish;
                    default: return SystemLanguage.Unknown;
                }
            }
        }

        public static void Quit() { quitRequested = true; }
        public static void CancelQuit() { quitRequested = false; }

        /// <summary>No browser here: the address is printed.</summary>
        public static void OpenURL(string url) { Console.WriteLine("OpenURL: " + url); }
    }
}
