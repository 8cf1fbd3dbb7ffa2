/*
 * Singleton loader for game definitions, fetched from the server or parsed from a JSON string.
 * LoadServerData stores its callback and parameters, then sends either a checksum request based on
 * a cached file or a plain request. Every non-null response ends in GameDataLoaded, which rewrites
 * the cache, hands the dictionary to CurrentDataSet and invokes the callback. CurrentDataSet must
 * be assigned before any data arrives, since GameDataLoaded calls ReadData on it.
 */
using System;
using System.Collections.Generic;
using UnityGameEngine.Utilities;
using MiniJSON;

namespace UnityGameEngine.Data
{
    public class GameData
    {
        private static volatile GameData _instance;
        private static object _lock = new Object();

        public GameData()
        {

        }
        public static GameData Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                            _instance = new GameData();
                    }
                }
                return _instance;
            }
        }

        private GameDataSet currentDataSet;
        public GameDataSet CurrentDataSet
        {
            get
            {
                return this.currentDataSet;
            }
            set
            {
                this.currentDataSet = value;
            }
        }

        /// <summary>
        /// Kept so the follow-up request in ConfirmChecksum sends the same extra parameters.
        /// </summary>
        private Dictionary<string, string> additionalDefinitionsParams;

        private Action loadedCallback;
        private Dictionary<string, object> cachedDefinitions;
        private bool checkSumMatchedShortcut;

        /// <summary>
        /// If the cache file's root is a dictionary with a "checksum" key, the first request
        /// carries that checksum and ConfirmChecksum handles the reply. A missing cache, a
        /// non-dictionary root or no checksum key sends an empty checksum and goes straight to
        /// GameDataLoaded.
        /// </summary>
        public virtual void LoadServerData(Action callback, bool checksumShortcut = false, Dictionary<string, string> additionalDefinitionsParams = null)
        {
            this.additionalDefinitionsParams = additionalDefinitionsParams;
            this.loadedCallback = callback;
            this.checkSumMatchedShortcut = checksumShortcut;
            bool foundMatch = false;
            // First, see if we've got a cached definitions
            string cached = LocalFiles.Instance.GetFileContentsFromCache("cached_definitions.json");
            if (cached != null)
            {
                object parsed = Json.Deserialize(cached);
                if (parsed != null && parsed is Dictionary<string, object>)
                {
                    this.cachedDefinitions = (Dictionary<string, object>)parsed;
                    if (this.cachedDefinitions.ContainsKey("checksum"))
                    {
                        foundMatch = true;
                        // The checksum is read as a long and concatenated onto an empty string to
                        // form the request argument.
                        ServerRequestsUnityGameEngine.Instance.GetDefinitionsCall(new RequestResponse(this.ConfirmChecksum), string.Empty + SafeRead.Long(this.cachedDefinitions, "checksum"), additionalDefinitionsParams);
                    }

                }
            }

            if (!foundMatch)
            {
                ServerRequestsUnityGameEngine.Instance.GetDefinitionsCall(new RequestResponse(this.GameDataLoaded), string.Empty, additionalDefinitionsParams);
            }
        }

        public void LoadLocalData()
        {
            LoadDataFromResourceDir();
        }

        public void LoadDataFromResourceDir()
        {
            
        }



        /// <summary>
        /// If parsing throws, the error is logged and the method returns. If the root is not an
        /// object, it returns without touching the data set. Otherwise it follows the
        /// server-response path, including the cache write and the callback stored by
        /// LoadServerData.
        /// </summary>
        public void LoadDataFromJSON(string json)
        {
            Dictionary<string, object> data = null;

            try
            {
                data = Json.Deserialize(json) as Dictionary<string, object>;
            }
            catch
            {
                UnityEngine.Debug.Log("error in json!");
                data = null;
            }

            if (data == null)
                return;

            GameDataLoaded(data);
        }

        /// <summary>
        /// Ignores the checksum reply and always requests the full definitions with an empty
        /// checksum, sending the answer to GameDataLoaded.
        /// </summary>
        public void ConfirmChecksum(Dictionary<string, object> details)
        {
            ServerRequestsUnityGameEngine.Instance.GetDefinitionsCall(new RequestResponse(this.GameDataLoaded), string.Empty, additionalDefinitionsParams);
        }

        /// <summary>
        /// A null response is dropped with no cache write and no callback; otherwise the cache is
        /// overwritten before the data set reads the dictionary.
        /// </summary>
        public void GameDataLoaded(Dictionary<string, object> details)
        {
            if (details != null)
            {
                LocalFiles.Instance.SaveFileContentsToCache("cached_definitions.json", Json.Serialize(details), string.Empty);
                this.currentDataSet.ReadData(details);

                this.loadedCallback();
            }
        }
    }
}
