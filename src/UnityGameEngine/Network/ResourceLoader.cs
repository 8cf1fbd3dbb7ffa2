/*
 * Downloads byte data one item at a time through CacheableWWW. LoadBytesFromURL queues a loader
 * keyed by URL and version. LoadNext starts one queued loader whenever none is active.
 * CachedDataReturned gives the caller its bytes, or null on failure, then clears the active slot
 * and starts the next loader.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityGameEngine.Network 
{
	class ResourceLoader
	{
		Dictionary<string, CacheableWWW> LoaderQue = new Dictionary<string, CacheableWWW>();

		private ResourceLoader(){ 
        }

		private static volatile ResourceLoader _instance;
		private static object _lock = new object();
		public static ResourceLoader Instance
		{
			get
			{
				if (_instance == null)
				{
					lock (_lock)
					{
						if (_instance == null) 
						{
							_instance = new ResourceLoader();
						}
					}
				}
				return _instance;
			}
		}


		public void LoadBytesFromURL(string url, int version, System.Action<byte[]> bytesLoadedCallback)
		{
			// The key joins URL and version, so "a.png" at version 3 becomes "a.png_v3". A repeat
			// request for a key still waiting in the queue is dropped, along with its callback.
			string name = url + "_v" + version;

			if (LoaderQue.ContainsKey(name))
				return;

			CacheableWWW w = new CacheableWWW(url, version, (CacheableWWW reg)=>{CachedDataReturned(reg, bytesLoadedCallback);}, false);

			LoaderQue.Add(name, w);

			LoadNext();
		}

		CacheableWWW ActiveLoader;

		public void LoadNext()
		{
			if (ActiveLoader != null)
				return;

			foreach (KeyValuePair<string, CacheableWWW> pair in LoaderQue)
			{
				ActiveLoader = pair.Value;

				// Breaking right after Remove stops the dictionary enumerator from advancing after
				// the collection has been modified.
				LoaderQue.Remove(pair.Key);
				break;
			}

			if (ActiveLoader != null)
				ActiveLoader.Load();
		}

		public void CachedDataReturned(CacheableWWW reg, System.Action<byte[]> bytesLoadedCallback)
		{
			// Exceptions from the callback are swallowed, so the active slot is still cleared and
			// the queue keeps moving.
			try
			{
				if (reg.Failed)
				{
					bytesLoadedCallback(null);
				}
				else
				{
					bytesLoadedCallback(reg.Bytes);
				}
			}
			catch
			{}
				
			ActiveLoader = null;

			LoadNext();
		}

	}
}
