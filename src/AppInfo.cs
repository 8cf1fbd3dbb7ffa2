/*
 * Holds the app's fixed name and store id strings, and lazily loads the version numbers. The first
 * read of majorVersion, minorversion or buildCount runs UpdateFromFile. That call either sets
 * defaults of 1.0 with build 0 or parses a text resource, and then marks the load as done so later
 * reads return the cached fields. The static constructor only runs CheckForDefaults.
 */
using System;
using UnityEngine;
using System.IO;

public static class AppInfo
{
    private static int _majorversion = 0;
    private static int _minorversion = 0;
    private static int _buildCount = 0;
    public static string companyName {
        get {
            return "Example Interactive";
        }
    }

    public static string longName {
        get {
            return "Idle Dragons";
        }
    }

    public static string shortName {
        get {
            return "idledragons";
        }
    }

    /// <summary>
    /// Joins major and minor with a dot, so the defaults give "1.0". Reading either part triggers
    /// the one-time load.
    /// </summary>
    public static string baseversion {
        get {
            return "" + majorVersion + "." + minorversion; 
        }
    }
    public static int majorVersion{
        get {
            if (!updatedFromFile) {
                UpdateFromFile();
            }
            return _majorversion;
        }
        private set {// This really shouldn't work outside
            _majorversion = value;
        }
    }

    public static int minorversion {
        get {
            if (!updatedFromFile) {
                UpdateFromFile();
            }
            return _minorversion;
        }
        private set {// This really shouldn't work outside
            _minorversion = value;
        }
    }

    public static int buildCount {
        get {
            if (!updatedFromFile) {
                UpdateFromFile();
            }
            return _buildCount;
        }
        private set {// This really shouldn't work outside
            _buildCount = value;
        }
    }

    public static string appleAppId {
        get {
            return "0123456789";
        }
    }

    public static string bundleId {
        get {
            return "com.privaren.idlechampions";
        }
    }

    public static string appleBundleId {
        get {
            return "com.privaren.mobile.champions";
        }
    }

    public static string steamAppId {
        get {
            return "9876543210";
        }
    }

    /// <summary>
    /// Formats the current local time as six digits: two-digit year, month and day.
    /// </summary>
    private static string currentDateString{
        get {
            return string.Format("{0:yyMMdd}", DateTime.Now);
        }
    }

    private static string buildInfoPath {
        get {
            return string.Empty;
        }
    }
    static AppInfo() {
        CheckForDefaults();
    }

    public static void IncrementBuildNumber() {
    }

    /// <summary>
    /// This is set only at the end of UpdateFromFile. Until then, each version getter retries the
    /// load.
    /// </summary>
    private static bool updatedFromFile = false;

    private static void UpdateFromFile() {
        // Without the file, the versions fall back to 1.0 with build count 0, and the resource is
        // not read.
        if (!File.Exists(buildInfoPath)) {
            majorVersion = 1;
            minorversion = 0;
            buildCount = 0;
        } else {
            var textAsset = Resources.Load("AppInfo/build_info") as TextAsset;
            string text = textAsset.text;
            // The text is expected as "major.minor,build": "2.5,130" gives major 2, minor 5 and
            // build 130. Any other number of comma parts leaves all three fields unchanged.
            var parts = text.Split(',');

            if (parts.Length == 2) {
                if(!String.IsNullOrEmpty(parts[0])){
                    var vers = parts[0].Split('.');
                    if (!String.IsNullOrEmpty(vers[0])) {
                        majorVersion = Int32.Parse(vers[0]);
                    }

                    if (!String.IsNullOrEmpty(vers[1])) {
                        minorversion = Int32.Parse(vers[1]);
                    }
                }

                if(!String.IsNullOrEmpty(parts[1])){
                    buildCount = Int32.Parse(parts[1]);
                }
            }
        }

        // This is reached only if no Parse threw. After that, even a resource that matched no
        // field is not reread.
        updatedFromFile = true;
    }

    private static void WriteToInfoFile(string date, int count) {
    }

    // Confirm the default settings have been replaced
    public static void CheckForDefaults() {
        // A match with the placeholder name only logs an error; it does not stop startup.
        if (longName == "GAMENAME")
        {
            // Logs an error rather than asserting, since AppInfo is not a MonoBehaviour
            Debug.LogError("[APPINFO] Defaults Still Set.");
        }
    }
}
