/*
 * Turns a finished JSON request into a callback. A response with success true goes to the
 * callback, unless it carries switch_play_server; then the web root is changed, request ids
 * restart and the same request is resent. A failed response sets SystemFailMessage, may show a
 * dialog and calls the callback with null. Expired instance responses go instead to the static
 * ErrorCallback, and unparseable responses are only logged. activeErrorMessage allows one of these
 * message boxes at a time.
 */
using System;
using UnityEngine;
using System.Text;
using System.Collections.Generic;
using UnityGameEngine.Network;
using UnityGameEngine.Core;
using UnityGameEngine.Dialogs;
using UnityGameEngine.Utilities;
using UnityGameEngine.UserLogin;
using UnityGameEngine;

namespace UnityGameEngine
{
	public delegate void RequestResponse(Dictionary<string, object> details);

	public abstract class ServerRequestsBase
    {
		/// <summary>
		/// Non-null while a box opened here is showing; each box's close delegate sets it back to
		/// null, so repeated failures do not stack dialogs.
		/// </summary>
		private MessageBox activeErrorMessage = null;
		public static Action<Dictionary<string, object>> ErrorCallback; 
		
		/// <summary>
		/// Only failure paths write this, so after a success it still holds the text of the last
		/// failure.
		/// </summary>
		private string systemFailMessage = string.Empty;

		public string SystemFailMessage {
			get{ return systemFailMessage; }
		}
		
		public void ParseAndCallBack(JSONRequestBase json, RequestResponse callback)
		{
			Dictionary<string, object> deserializedResponse = json.GetJSON();
	
			if(deserializedResponse != null && deserializedResponse.ContainsKey("success") && (bool)deserializedResponse["success"])
			{
				if(deserializedResponse.ContainsKey("switch_play_server") && json != null)
				{
					Debug.Log("ServerRequests: Switching play servers...");
					EngineSettings.WebRoot = (string)deserializedResponse["switch_play_server"];
					UnityGameEngine.Network.JSONRequestBase.ResetIncrementingID();
					// The ids were just reset, so the retried request takes the first id of the
					// new server's sequence rather than the id it was first sent with.
					json.Variables["request_id"] = "" + JSONRequestBase.GetIncrementingID();
					json.Retry();
					return;
				}

				if(callback != null)
					callback(deserializedResponse);

			}
			else
			{
				if(deserializedResponse != null)
				{
					systemFailMessage = "Unknown Reason";
					// && binds tighter than ||, so either error_code 6 alone or that
					// failure_reason alone counts as an expired instance id.
					if(deserializedResponse.ContainsKey("error_code") && SafeRead.Int(deserializedResponse, "error_code") == 6
						||
						deserializedResponse.ContainsKey("failure_reason") && SafeRead.GetString(deserializedResponse, "failure_reason") == "Outdated instance id")
					{ //Expired instance id
						ErrorCallback(deserializedResponse);
					}
					else
					{
						string message = "Success Not True";
						systemFailMessage = message;
						if(deserializedResponse.ContainsKey("failure_reason"))
						{
							message = SafeRead.GetString(deserializedResponse, "failure_reason");
							if(message != null && message.Trim() != string.Empty)
								systemFailMessage = "Failure_Reason: " + message;
						}
						if(deserializedResponse.ContainsKey("error_code"))
						{
							int errCode = SafeRead.Int(deserializedResponse, "error_code");
							// For codes 22 and 23 the failure_reason text itself is shown to the
							// player, and the code is appended to SystemFailMessage.
							if(errCode == 22 || errCode == 23) 
							{
								if(activeErrorMessage == null)
								{
									activeErrorMessage = DialogManager.Instance.ShowMessageBox(message, string.Empty, string.Empty, delegate(bool b) {
										activeErrorMessage = null;
									});
								}
								systemFailMessage = message + " Error Code:" + errCode;
							}
						}
						
						// If the 22/23 box above has just opened, activeErrorMessage is already
						// set and this connection box is skipped.
						if(deserializedResponse.ContainsKey("internet_error"))
						{ //this is an internal internet error created in JSONRequestBase. No dialog if its already open.
							message = "Unable to contact server. Check your internet connection and try again.";
							if(activeErrorMessage == null)
							{
								activeErrorMessage = DialogManager.Instance.ShowMessageBox(message, string.Empty, "Ok", delegate(bool b) {
									activeErrorMessage = null;
								});
							}
							systemFailMessage = message;
						}
						else
						{
							string callbackName = "unknown callback";
							if(callback != null)
							{
								callbackName = callback.Method.Name;
							}
							Debug.LogError(message + " " + callbackName);
							DialogManager.Instance.ShowErrorBox(message);
						}
						// Callers get null on failure, so every callback must accept a null
						// dictionary.
						if(callback != null)
							callback(null);
					}
					
				}
				else
				{ // the response could not be parsed as json
					// No callback runs on this path, so a caller waiting on the callback is never
					// resumed.
					Debug.LogError("JSON RESPONSE ERROR <<<" + json.GetRawResult() + ">>>> RAW RESULT BEFORE THIS");
					systemFailMessage = "JSON RESPONSE ERROR " + json.GetRawResult();
				}
			}
		}
    }

}
