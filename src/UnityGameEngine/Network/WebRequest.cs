/*
 * Wraps a Unity WWW download behind virtual members so a subclass can replace the transport.
 * MakeRequest or MakeCachedRequest starts the download and registers a per-frame check with
 * EnterFrameManager. CheckComplete then polls until the download is done, sets Failed if an error
 * string is present, invokes the callback and unregisters.
 */
using System;
using UnityEngine;

using UnityGameEngine.Core;

namespace UnityGameEngine.Network 
{
	public delegate void WebRequestReturn(WebRequest request);

	
	public class WebRequest
	{
		WWW wwwRequest;
		WebRequestReturn callback;

		public bool Failed = false;
		public string URL = null;

		public WebRequest()
		{

		}

		/// <summary>
		/// Bytes, IsDone, Texture and Progress all read the current WWW, so MakeRequest or
		/// MakeCachedRequest must have run first.
		/// </summary>
		public virtual byte[] Bytes
		{
			get
			{
				return wwwRequest.bytes;
			}
		}

		public virtual bool IsDone
		{
			get
			{
				return wwwRequest.isDone;
			}
		}

		public virtual Texture2D Texture
		{
			get
			{
				return wwwRequest.texture;
			}
		
		}

		public virtual float Progress
		{
			get
			{
				return wwwRequest.progress;
			}
		}

		public virtual void MakeRequest(string url, WebRequestReturn callback)
		{
			URL = url;
			this.callback = callback;


			wwwRequest = new WWW(url);

			Debug.Log("WWW Request: " + url);

			EnterFrameManager.Instance.Add(this, (float timeElapsed) => {
				this.CheckComplete(timeElapsed);
			});
		}

		public virtual void MakeCachedRequest(string url, WebRequestReturn callback, int version)
		{
			URL = url;

			this.callback = callback;

			wwwRequest = WWW.LoadFromCacheOrDownload(url, version);

			Debug.Log("LoadFromCacheOrDownload Request: " + url + " v:" + version);

			EnterFrameManager.Instance.Add(this, (float timeElapsed) => {
				this.CheckComplete(timeElapsed);
			});
		}

		public virtual void CheckComplete(float timeElapsed)
		{
			if(wwwRequest.isDone)
			{
				if(wwwRequest.error != null && wwwRequest.error != string.Empty)
				{
					Debug.Log("WWW Error: " + wwwRequest.error + " URL:" + URL);
					Failed = true;
				}

				// The callback also runs on failure, so callers must check Failed. It runs before
				// the request is removed from EnterFrameManager.
				callback(this);

				EnterFrameManager.Instance.Remove(this);
			}
		}

		static public WebRequest GetWebRequest()
		{
			return new WebRequest();
		}
	}
}
