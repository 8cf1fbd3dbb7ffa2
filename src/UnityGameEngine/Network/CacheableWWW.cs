using System;

namespace UnityGameEngine.Network
{
	/// <summary>
	/// One download kept in the local cache under its version (a new version downloads again).
	/// It starts in the constructor when loadNow is set, otherwise on Load; the callback gets this
	/// object back once it is done, with Failed or Bytes set.
	/// </summary>
	public class CacheableWWW
	{
		public string URL;
		public int Version;
		public bool Failed;
		public byte[] Bytes;
		private Action<CacheableWWW> callback;

		public CacheableWWW(string url, int version, Action<CacheableWWW> callback, bool loadNow)
		{
			URL = url;
			Version = version;
			this.callback = callback;
			if (loadNow)
				Load();
		}

		public void Load()
		{
			WebRequest.GetWebRequest().MakeCachedRequest(URL, (WebRequest req) =>
			{
				Failed = req.Failed;
				Bytes = req.Failed ? null : req.Bytes;
				callback(this);
			}, Version);
		}
	}
}
