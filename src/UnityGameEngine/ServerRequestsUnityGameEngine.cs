/*
 * Singleton that sends definition-related calls. SelectPlayServerForDefinitions asks for a play
 * server. On reply, LoadToPlayServer points EngineSettings.WebRoot at it and resets request ids
 * before running done, or retries the lookup. GetDefinitionsCall sends getDefinitions with the
 * language id, an optional checksum and extra parameters, and passes the parsed result to its
 * callback through ParseAndCallBack. Creating the instance installs GenericErrorCallback as the
 * shared static ErrorCallback.
 */
using System;
using System.Collections.Generic;
using UnityEngine; 
using UnityGameEngine;
using UnityGameEngine.Network;
using UnityGameEngine.Core;
using UnityGameEngine.Dialogs;
using UnityGameEngine.Utilities;

namespace UnityGameEngine
{
	public class ServerRequestsUnityGameEngine : ServerRequestsBase
	{	
		
		private static volatile ServerRequestsUnityGameEngine _instance;
		private static object _lock = new object();
		private int playServerAttempts;
		private ServerRequestsUnityGameEngine()
		{
			// The static ErrorCallback is assigned only here, so it stays unset until Instance is
			// first read.
			ErrorCallback = GenericErrorCallback;
		}
		
		public static ServerRequestsUnityGameEngine Instance
		{
			get{
				// Double-checked locking: the volatile field lets the unlocked read skip the lock
				// once built, and the second check inside the lock stops two threads each creating
				// one.
				if (_instance == null)
	            {
					lock (_lock)
	                	if (_instance == null)
							_instance = new ServerRequestsUnityGameEngine();
			    }
	            return _instance;
			}
		}
		
		public void SelectPlayServerForDefinitions(Action done)
		{
			JSONRequest request = new JSONRequest();
			request.Variables["call"] = "getPlayServerForDefinitions";
			request.MakeBuiltRequest((JSONRequestBase j) => {
				this.ParseAndCallBack(j, delegate(Dictionary<String, object> data) {
					this.LoadToPlayServer(data, done);
				});
			});
		}
		
		private void LoadToPlayServer(Dictionary<String, object> data, Action done)
		{
			bool loaded = false;
			if(data != null && data.ContainsKey("play_server"))
			{
				String playServer = SafeRead.GetString(data, "play_server");
				if(playServer != null && playServer != String.Empty)
				{
					EngineSettings.WebRoot = (String)data["play_server"];
					UnityGameEngine.Network.JSONRequestBase.ResetIncrementingID();
					loaded = true;
					if(done != null)
						done.Invoke();
				}
			}
			if(!loaded)
			{
				// The counter is never reset. Values 0 to 4 pass, so a failing lookup is retried
				// five times (six requests in all) before the message shows, and later calls get
				// no retries. An unparseable reply never reaches here, so it is not retried.
				if(playServerAttempts++ < 5)
				{
					SelectPlayServerForDefinitions(done);
				}
				else
				{
					string message = "Unable to contact server. Check your internet connection and try again.";
					DialogManager.Instance.ShowMessageBox( message, "Ok", "Will Do");
				}
			}
		}
	
		public void GetDefinitionsCall(RequestResponse callback, string checksum = "", Dictionary<String, String> additionalParams = null)
		{
			JSONRequest request = new JSONRequest();
			request.Variables["call"] = "getDefinitions";
			request.Variables["language_id"] = "" + EngineSettings.LanguageID;
			if(additionalParams != null)
			{
				request.Variables.AddRange(additionalParams);
			}
			// The default empty checksum leaves the variable out of the request.
			if(checksum != string.Empty)
				request.Variables["checksum"] = checksum;
			
			request.MakeBuiltRequest((JSONRequestBase j) => {
				ParseAndCallBack(j, callback);
			});
		}
		
		/// <summary>
		/// Only error_code 6 gets a dialog; a response flagged only by the outdated instance
		/// failure_reason arrives here but shows nothing.
		/// </summary>
		public void GenericErrorCallback(Dictionary<string, object> deserializedResponse)
		{
			if(deserializedResponse == null)
			{
				return;
			}
			
			if(deserializedResponse.ContainsKey("error_code") && SafeRead.Int(deserializedResponse, "error_code") == 6)
			{ //Expired instance id
				DialogManager.Instance.ShowMessageBox("Game server has been updated please update your version.",string.Empty,"OK");
			}		
		}

	}


}
