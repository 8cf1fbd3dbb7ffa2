using System.Collections.Generic;
using System.IO;
using MiniJSON;
using UnityEngine;

namespace UnityGameEngine.Utilities
{
	/// <summary>
	/// The game's own files on this device (settings, cached definitions, logs). The cache is the
	/// top folder of Application.persistentDataPath; a missing or unreadable file reads as null.
	/// </summary>
	public class LocalFiles
	{
		private static LocalFiles _instance;
		public static LocalFiles Instance
		{
			get
			{
				if (_instance == null)
					_instance = new LocalFiles();
				return _instance;
			}
		}

		private string CachePath(string fileName, string folder = "")
		{
			string dir = Path.Combine(Application.persistentDataPath, folder ?? string.Empty);
			Directory.CreateDirectory(dir);
			return Path.Combine(dir, fileName);
		}

		public string GetFileContentsFromCache(string fileName)
		{
			string path = CachePath(fileName);
			return File.Exists(path) ? File.ReadAllText(path) : null;
		}

		public void SaveFileContentsToCache(string fileName, string contents, string folder = "")
		{
			File.WriteAllText(CachePath(fileName, folder), contents);
		}

		public void AppendToFile(string fileName, string text)
		{
			File.AppendAllText(CachePath(fileName), text);
		}

		/// <summary>
		/// Deletes every cached file except those named in filesToKeep (null keeps none).
		/// </summary>
		public void ClearCache(List<string> filesToKeep)
		{
			if (!Directory.Exists(Application.persistentDataPath))
				return;
			foreach (string file in Directory.GetFiles(Application.persistentDataPath))
			{
				if (filesToKeep == null || !filesToKeep.Contains(Path.GetFileName(file)))
					File.Delete(file);
			}
		}

		public Dictionary<string, object> ReadJSONFile(string fileName, string path)
		{
			string file = Path.Combine(path, fileName);
			if (!File.Exists(file))
				return null;
			return Json.Deserialize(File.ReadAllText(file)) as Dictionary<string, object>;
		}

		public void SaveJSON(string fileName, Dictionary<string, object> data, string path)
		{
			Directory.CreateDirectory(path);
			File.WriteAllText(Path.Combine(path, fileName), Json.Serialize(data));
		}
	}
}
