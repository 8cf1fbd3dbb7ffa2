// Part of the stand-in for the Unity engine: small saved settings, kept as "key<TAB>value" lines
// in PlayerPrefs.txt under the persistent data folder and written on every change.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        static Dictionary<string, string> values;

        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.txt");

        static Dictionary<string, string> Values
        {
            get
            {
                if (values == null)
                {
                    values = new Dictionary<string, string>();
                    if (File.Exists(FilePath))
                        foreach (string line in File.ReadAllLines(FilePath))
                        {
                            int tab = line.IndexOf('\t');
                            if (tab > 0) values[line.Substring(0, tab)] = line.Substring(tab + 1);
                        }
                }
                return values;
            }
        }

        public static bool HasKey(string key) => Values.ContainsKey(key);

        public static int GetInt(string key, int defaultValue = 0) =>
            Values.TryGetValue(key, out string s) && int.TryParse(s, out int v) ? v : defaultValue;

        public static void SetInt(string key, int value)
        {
            Values[key] = value.ToString();
            Save();
        }

        /// <summary>
        /// Private in this stub, unlike Unity's public PlayerPrefs.Save, and it runs after every
        /// SetInt rather than only when Unity chooses to save.
        /// </summary>
        static void Save() =>
            File.WriteAllLines(FilePath, Values.Select(kv => kv.Key + "\t" + kv.Value));
    }
}
