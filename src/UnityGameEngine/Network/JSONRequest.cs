using System;
using System.Collections.Generic;
using System.Threading;
using UnityGameEngine.Core;
using UnityGameEngine.Dialogs;
using UnityGameEngine.Utilities;
using UnityEngine;
using MiniJSON;
namespace UnityGameEngine.Network 
{

	public class JSONRequest : JSONRequestBase
	{
		WWW wwwRequest;
		public bool IncludeDefaults = true;
		public JSONRequest ()
		{
	     
		}

		override public string GetRawResult()
		{
			return wwwRequest.text;
		}

		public void MakeRequest(string url, JSONRequestReturn callback, string loadingMessage = "", float messageDelay = 0)
		{
			this.callback = callback;

			wwwRequest = new WWW(url);

			EnterFrameManager.Instance.Add(this, (float timeElapsed) => {
				this.CheckComplete(timeElapsed);
			});
		}

		override protected void MakeBuiltRequestInternal()
		{
			string url = baseURL;

			if (IncludeDefaults) 
			{
				Variables["timestamp"] = "" + CalculateTimeStamp();
				Variables["request_id"] = "" + GetIncrementingID();
				Variables.AddRange<string,string>(EngineSettings.JSONDefaults);
				Variables["network_id"] = "" + CrusadersGame.GameSettings.Platform;
			}
			WWWForm form = new WWWForm();
			string prefix = "";

			foreach (KeyValuePair<string, string> pair in Variables)
			{

				if (Variables.ContainsKey ("call") && Variables ["call"] == "saveuserdetails" && pair.Key != "call") 
				{
					form.AddField (pair.Key, pair.Value);
				} 
				else 
				{
					url += prefix + WWW.EscapeURL (pair.Key) + "=" + WWW.EscapeURL (Variables [pair.Key]);
					prefix = "&";
				}

			}

			if (!Variables.ContainsKey ("call") || Variables ["call"] != "saveuserdetails") 
			{
				wwwRequest = new WWW (url);
			} 
			else 
			{
				wwwRequest = new WWW (url, form.data);
			}

			Debug.Log("JSON Request: " + url);

			if(Headers.Count > 0)
			{
				Debug.Log("Included Headers");

				foreach (KeyValuePair<string, string> pair in Headers)
					Debug.Log(pair.Key + " -> " + pair.Value);
			}


			lastURL = url;
		}

		protected override bool CheckCompleteInternal(float timeElapsed)
		{
			bytesCheckTime += timeElapsed;
			if(bytesCheckTime > 1)
			{  
				
				int bytes = wwwRequest.bytesDownloaded;
				bytesCheckTime = 0;
			}

			if(wwwRequest != null && wwwRequest.isDone)
			{
				Debug.Log("*********************************Web Request Complete! " + (wwwRequest.isDone ? "Done" : "NOT DONE") + " " + wwwRequest.error);

				if(wwwRequest.error != null && wwwRequest.error != string.Empty && showErrors)
				{
					Debug.Log("WWW Error: " + wwwRequest.error);

					JSONResult = new Dictionary<string, object>();
					JSONResult["failure_reason"] =  "WWW Error: " + wwwRequest.error;
					JSONResult["internet_error"] = true;
					CompleteRequest();
				}
				else
				{
					webRequestReturnedText = wwwRequest.text;
					StartThreadedParse();
				}

				return true;
			}

			return false;
		}

	}

	public abstract class JSONRequestBase
	{
		/// <summary>Server error_code values. 6: the identifiers (instance id) are no longer valid.</summary>
		public enum ErrorType { ECD_INVALID_IDENTIFIERS = 6 }

		protected Dictionary<string, object> JSONResult;
		protected JSONRequestReturn callback;
		protected LoadingTextBox loadingBox;

		protected float requestTime = 0;
		protected float bytesCheckTime;
		protected bool parsing = false;
		private bool parsingComplete = false;


		public Dictionary<string, string> Variables = new Dictionary<string, string>();
		public Dictionary<string, string> Headers = new Dictionary<string, string>();
		protected string baseURL = EngineSettings.WebRoot + "post.php?";
		protected bool showErrors = true;
		public string BaseURL
		{
			get { return baseURL; }
			set 
			{ 
				baseURL = value;
				showErrors = baseURL == EngineSettings.WebRoot + "post.php?";
			}
		}

		protected static int TimeStampStart = 0;
		protected static int TimeStampDelta = 0;
		protected static bool TimeStampSet = false;

		public abstract string GetRawResult();

		public Dictionary<string, object> GetJSON()
		{
			return JSONResult;
		}

		public void MakeBuiltRequest(JSONRequestReturn callback, string loadingMessage = "", float messageDelay = 0)
		{
			requestTime = 0;
			RetryTimes = 2;
			this.callback = callback;

			MakeBuiltRequestInternal();

			EnterFrameManager.Instance.Add(this, (float timeElapsed) => {
				this.CheckComplete(timeElapsed);
			});

			loadingBox = null;
			if (loadingMessage != string.Empty)
				loadingBox = (LoadingTextBox)DialogManager.Instance.ShowLoadingTextBox(loadingMessage, messageDelay);
		}
		protected abstract void MakeBuiltRequestInternal();

		protected void AddUpdate()
		{
			EnterFrameManager.Instance.Add(this, (float timeElapsed) => {
				this.CheckComplete(timeElapsed);
			});
		}

		public int RetryTimes = 2;
		public void Retry()
		{
			requestTime = 0;
			RetryTimes--;

			if (loadingBox != null)
			{
				loadingBox.Show("Retrying Request");
			}

			MakeBuiltRequestInternal();
		}

		public void CheckComplete(float timeElapsed)
		{
			if (parsing)
			{
				CheckParseComplete();
				return;
			}
			requestTime += timeElapsed;
			bool complete = CheckCompleteInternal(timeElapsed);

			if (!complete && requestTime > TimeoutTime)
			{
				if (RetryTimes > 0)
				{
					Debug.LogError("RETRYING WEB REQUEST BECAUSE OF TIMEOUT");
					Retry();
				}
				else
				{
					EnterFrameManager.Instance.Remove(this);

					JSONResult = new Dictionary<string, object>();
					JSONResult["failure_reason"] = "Request Timed Out.\nCheck your Internet Connection and Retry.";

					if (loadingBox != null)
						loadingBox.Hide();

					if (callback != null)
						callback(this);
				}
			}
		}

		public float TimeoutTime = 15f;
		abstract protected bool CheckCompleteInternal(float timeElapsed);
		protected string lastURL = string.Empty;


		protected void CompleteRequest()
		{
			EnterFrameManager.Instance.Remove(this);

			if (loadingBox != null)
				loadingBox.Hide();

			if (callback != null)
				callback(this);
		}
			

		static bool isIdSet = false;
		static int uniqueId = 0;
		static public int GetIncrementingID()
		{
			if (!isIdSet)
			{
				uniqueId = UnityEngine.Random.Range(0, Int32.MaxValue);
			}

			return uniqueId++;
		}

		static public void ResetIncrementingID()
		{
			uniqueId = UnityEngine.Random.Range(0, Int32.MaxValue);
			isIdSet = true;
		}

		public delegate void JSONRequestReturn(JSONRequestBase req);



		protected string webRequestReturnedText = string.Empty;
		public void CheckParseComplete()
		{
			if (parsingComplete)
				CompleteRequest();
		}

		public void Parse()
		{
			try
			{
				JSONResult = MiniJSON.Json.Deserialize(webRequestReturnedText) as Dictionary<string, object>;

			}
			catch
			{
				Debug.Log("JSON Parse Error: " + webRequestReturnedText);
				JSONResult = new Dictionary<string, object>();
				JSONResult["failure_reason"] = "JSON Parse Error.";
			}

			parsingComplete = true;

		}

		public void StartThreadedParse()
		{
			try
			{
				parsingComplete = false;
				parsing = true;
				Thread parseThread = new Thread(Parse);
				parseThread.Start();
			}
			catch
			{
				parsingComplete = false;
				parsing = true;
				Parse();
			}
		}

		static public void SetTimeStamp(int serverValue)
		{
			if (!TimeStampSet)
			{
				TimeStampSet = true;
				TimeStampStart = (int)Math.Floor(Time.time);
				TimeStampDelta = serverValue;
			}
		}

		protected int CalculateTimeStamp()
		{
			int seconds = (int)Math.Floor(Time.time);
			int timeAdvance = seconds - TimeStampStart;

			return (timeAdvance + TimeStampDelta);
		}
	}


	public class JSONRequestBestHTTP : JSONRequestBase
	{
		BestHTTP.HTTPRequest wwwRequest;
		BestHTTP.HTTPResponse response;

		public JSONRequestBestHTTP()
		{

		}

		override public string GetRawResult()
		{
			return response.DataAsText;
		}

		public void OnRequestFinished(BestHTTP.HTTPRequest request, BestHTTP.HTTPResponse response)
		{
			this.response = response;
		}


		override protected void MakeBuiltRequestInternal()
		{
			string url = baseURL;

			Variables["timestamp"] = "" + CalculateTimeStamp();
			Variables["request_id"] = "" + GetIncrementingID();
			foreach (var pair in EngineSettings.JSONDefaults)
			{
				Variables[pair.Key] = pair.Value;
			}
			Variables["network_id"] = "" + CrusadersGame.GameSettings.Platform;

			foreach (KeyValuePair<string, string> pair in Variables)
			{

				if (!Variables.ContainsKey("call") || (Variables["call"] != "saveuserdetails" && Variables["call"] != "verifypremium") || pair.Key == "call")
				{
					url += WWW.EscapeURL(pair.Key) + "=" + WWW.EscapeURL(Variables[pair.Key]) + "&";
				}

			}


			if (!Variables.ContainsKey("call") || (Variables["call"] != "saveuserdetails" && Variables["call"] != "verifypremium"))
			{
				wwwRequest = new BestHTTP.HTTPRequest(new Uri(url), this.OnRequestFinished);
			}
			else 
			{
				wwwRequest = new BestHTTP.HTTPRequest(new Uri(url), BestHTTP.HTTPMethods.Post, this.OnRequestFinished);
				foreach (KeyValuePair<string, string> pair in Variables)
				{
					wwwRequest.AddField(pair.Key, pair.Value);
				}
			}

			wwwRequest.OnProgress = this.OnDownloadProgress;
			wwwRequest.Send();


			Debug.Log("JSON Request: " + url);

			lastURL = url;
		}

		void OnDownloadProgress(BestHTTP.HTTPRequest originalRequest, long downloaded, long downloadLength)
		{
			float percent = ((float)downloaded / (float)downloadLength) * 100f;
		}

		protected override bool CheckCompleteInternal(float timeElapsed)
		{
			if(wwwRequest != null && response != null)
			{
				Debug.Log("*********************************Web Request Complete!");

				if(wwwRequest.State == BestHTTP.HTTPRequestStates.Error && wwwRequest.Exception != null)
				{
					Debug.Log("WWW Error: " + wwwRequest.Exception.Message);

					JSONResult = new Dictionary<string, object>();
					JSONResult["failure_reason"] =  "WWW Error: " + wwwRequest.Exception.Message;
					JSONResult["internet_error"] = true;
					CompleteRequest();
				}
				else
				{
					webRequestReturnedText = response.DataAsText;
					StartThreadedParse();
				}

				return true;
			}

			return false;

		}

	}

	#if UNITY_WEBGL || UNITY_2018
	public class JSONRequestUnityWebRequest : JSONRequestBase
	{
		UnityEngine.Networking.UnityWebRequest wwwRequest;

		public JSONRequestUnityWebRequest()
		{

		}

		WWWForm form = new WWWForm();

		override public string GetRawResult()
		{
			return wwwRequest.downloadHandler.text;
		}
		override protected void MakeBuiltRequestInternal()
		{
			string url = baseURL;

			Variables["timestamp"] = "" + CalculateTimeStamp();
			Variables["request_id"] = "" + GetIncrementingID();
			foreach (var pair in EngineSettings.JSONDefaults)
			{
				Variables[pair.Key] = pair.Value;
			}

			if (!Variables.ContainsKey("call") || Variables["call"] != "saveuserdetails")
			{
				foreach (KeyValuePair<string, string> pair in Variables)
				{

					if (!Variables.ContainsKey("call") || Variables["call"] != "saveuserdetails" || pair.Key == "call")
					{
						url += WWW.EscapeURL(pair.Key) + "=" + WWW.EscapeURL(Variables[pair.Key]) + "&";
					}

				}

				wwwRequest = UnityEngine.Networking.UnityWebRequest.Get(url);
			} 
			else 
			{
				form = new WWWForm();

				foreach (KeyValuePair<string, string> pair in Variables)
				{
					form.AddField(pair.Key, pair.Value);
				}

				if (Variables.ContainsKey("call"))
					url += "call=" +  WWW.EscapeURL(Variables["call"]);

				wwwRequest = UnityEngine.Networking.UnityWebRequest.Post(url, form);
			}

			wwwRequest.SendWebRequest();


			Debug.Log("Unity Web JSON Request: " + url);

			lastURL = url;
		}

		protected override bool CheckCompleteInternal(float timeElapsed)
		{
			if(wwwRequest != null && wwwRequest.downloadHandler.isDone)
			{
				Debug.Log("*********************************Web Request Complete!");

				if(wwwRequest.isNetworkError || wwwRequest.isHttpError)
				{
					if(wwwRequest.downloadHandler.text == null || wwwRequest.downloadHandler.text == string.Empty)
					{
						Debug.Log("WWW Error: " + wwwRequest.error);

						JSONResult = new Dictionary<string, object>();
						JSONResult["failure_reason"] =  "WWW Error: " + wwwRequest.error;
						JSONResult["internet_error"] = true;
						CompleteRequest();

						return true;
					}

				}
					webRequestReturnedText = wwwRequest.downloadHandler.text;
					StartThreadedParse();

				return true;
			}

			return false;

		}

	}
	#endif
}
