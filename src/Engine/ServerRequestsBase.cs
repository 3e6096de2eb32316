/*
 * Reads a server reply and routes it. Successful replies go to the caller's callback, unless the
 * server names a different play server, in which case the request is resent there. Replies with
 * error code 6 or an outdated instance id go only to the static ErrorCallback. Other failures with
 * a parsed reply show a dialog, remember the message and call the callback with null, so callers
 * treat null as failure.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Engine.Core;
using Engine.Dialogs;
using Engine.Utilities;
using Engine.Network;

namespace Engine
{
	public abstract class ServerRequestsBase
	{
		/// <summary>
		/// Static, so it holds whichever handler was assigned last; ServerRequestsEngine assigns it
		/// in its constructor.
		/// </summary>
		public static Action<Dictionary<string, object>> ErrorCallback;

		private string systemFailMessage = string.Empty;

		public ServerRequestsBase()
		{
		}

		public void ParseAndCallBack(JSONRequest json, RequestResponse callback)
		{
			Dictionary<string, object> deserializedResponse = json.GetJSON();
			
			// A missing or non-true success key falls through to the failure handling below.
			if (deserializedResponse != null && deserializedResponse.ContainsKey("success") && (bool)deserializedResponse["success"])
			{
				if (deserializedResponse.ContainsKey("switch_play_server") && json != null)
				{
					// retry with the new play server
					Debug.Log("ServerRequests: Switching play servers...");
					// The new root applies to all later requests; the id counter restarts and this
					// request gets a fresh id before being resent, and the callback is not called
					// for this reply.
					GameSettings.WebRoot = (string)deserializedResponse["switch_play_server"];
					JSONRequest.ResetIncrementingID();
					json.Variables["request_id"] = string.Empty + JSONRequest.GetIncrementingID();
					json.Retry();
					return;
				} 
				else if (callback != null)
				{
					callback(deserializedResponse);
				}
				return;
			}
			
			if (deserializedResponse != null && (deserializedResponse.ContainsKey("error_code") && SafeRead.Int(deserializedResponse, "error_code") == 6
				|| deserializedResponse.ContainsKey("failure_reason") && SafeRead.GetString(deserializedResponse, "failure_reason") == "Outdated instance id"))
			{
				ErrorCallback(deserializedResponse);
				return;
			}
			
			string message = "Success Not True";
			
			if (deserializedResponse != null)
			{
				if (deserializedResponse.ContainsKey("failure_reason"))
				{
					message = (string)deserializedResponse["failure_reason"];
				}
				
				if (deserializedResponse.ContainsKey("error_code"))
				{
					int errorCode = SafeRead.Int(deserializedResponse, "error_code");

					// Code 22 shows a plain message box, and the branch below still shows a second
					// dialog as well.
					if (errorCode == 22)
					{
						DialogManager.Instance.ShowMessageBox(message, string.Empty, string.Empty, null, null, null);
						systemFailMessage = message;
					}
				}

				// An internet_error key replaces any failure_reason text with a fixed connection
				// message.
				if (deserializedResponse.ContainsKey("internet_error"))
				{
					message = "Unable to contact server. Check your internet connection and try again.";
					DialogManager.Instance.ShowMessageBox(message, "Ok", "Will Do", null, null, null);
					systemFailMessage = message;
				}
				else
				{
					Debug.LogError(message + " " + (callback == null ? "unknown callback" : callback.Method.Name));
					DialogManager.Instance.ShowErrorBox(message, 1f);
					systemFailMessage = message;
				}
				
				if (callback != null)
				{
					callback(null);
				}
			}
		}
	}
}
