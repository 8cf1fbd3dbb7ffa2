using System;
using System.Collections.Generic;
using BestHTTP;
using UnityEngine;
#if UNITY_WEBGL|| UNITY_2018
using UnityEngine.Networking;
#endif
using UnityGameEngine.Core;

namespace UnityGameEngine.Network
{
#if UNITY_WEBGL || UNITY_2018
	public class WebRequestUnity : WebRequest
	{

		UnityWebRequest wwwRequest;
		WebRequestReturn callback;

		public string URL = null;

		public WebRequestUnity()
		{

		}

		static byte[] empty = new byte[0];

		public override byte[] Bytes
		{
			get
			{
				return wwwRequest != null ? wwwRequest.downloadHandler.data: empty;
			}
		}

		public override bool IsDone
		{
			get
			{
				return wwwRequest != null && wwwRequest.downloadHandler != null && wwwRequest.downloadHandler.isDone;
			}
		}

		Texture2D texture = new Texture2D(100, 100);
		public override Texture2D Texture
		{
			get
			{
				return texture;
			}

		}

		public override float Progress
		{
			get
			{
				return wwwRequest != null ? wwwRequest.downloadProgress : 0f;
			}
		}


		public override void MakeRequest(string url, WebRequestReturn callback)
		{
			URL = url;
			this.callback = callback;

			wwwRequest = UnityWebRequest.Get(url);

			wwwRequest.Send();

			EnterFrameManager.Instance.Add(this, (float timeElapsed) => {
				this.CheckComplete(timeElapsed);
			});
		}

		public override void MakeCachedRequest(string url, WebRequestReturn callback, int version)
		{
			MakeRequest(url, callback);
		}

		public override void CheckComplete(float timeElapsed)
		{
			try
			{
				if (wwwRequest != null && wwwRequest.downloadHandler.isDone )
				{
					if(wwwRequest.isNetworkError || wwwRequest.isHttpError)
					{
						if(wwwRequest.downloadHandler.text == null || wwwRequest.downloadHandler.text == string.Empty)
						{
							Debug.Log("WWWUnity Error: " + wwwRequest.error + " URL:" + URL);
							Failed = true;
						}
					}


					callback(this);

					EnterFrameManager.Instance.Remove(this);
				}
			}catch(Exception e)
			{
				Debug.Log("Check Complete Exception markign as Failed: " + e.StackTrace);
				Failed = true;
				EnterFrameManager.Instance.Remove(this);
			}
		}
	}

#endif
}
