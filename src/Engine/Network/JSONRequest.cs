using System;
using System.Collections.Generic;
using UnityEngine;
using Engine.Core;
using Engine.Dialogs;

namespace Engine.Network
{
	/// <summary>
	/// A server call: the Variables (call, user_id, hash, ...) are posted as form fields to
	/// GameSettings.WebRoot and the server answers with a JSON object. Every request carries a
	/// request_id counted up across the session. A request that fails to reach the server is sent
	/// again up to RetryTimes times before its callback runs; GetJSON then answers with
	/// internet_error set.
	/// </summary>
	public class JSONRequest : WebRequest
	{
		private static int incrementingID = 0;

		public Dictionary<string, string> Variables = new Dictionary<string, string>();
		public int RetryTimes = 3;

		private Action<JSONRequest> callback;
		private Dialog waitingBox;
		private int retries;

		public static int GetIncrementingID()
		{
			return ++incrementingID;
		}

		public static void ResetIncrementingID()
		{
			incrementingID = 0;
		}

		/// <summary>
		/// With a waiting message, a loading box shows it once the answer has taken delay seconds,
		/// until the answer arrives.
		/// </summary>
		public void MakeBuiltRequest(Action<JSONRequest> callback, string waitingMessage, float delay)
		{
			this.callback = callback;
			if (!Variables.ContainsKey("request_id"))
			{
				Variables["request_id"] = string.Empty + GetIncrementingID();
			}
			if (!string.IsNullOrEmpty(waitingMessage))
			{
				waitingBox = DialogManager.Instance.ShowLoadingTextBox(waitingMessage, delay);
			}
			retries = 0;
			Send();
		}

		/// <summary>
		/// Sends the same Variables again; the callback gets the new answer.
		/// </summary>
		public void Retry()
		{
			retries = 0;
			Send();
		}

		private void Send()
		{
			WWWForm form = new WWWForm();
			foreach (KeyValuePair<string, string> variable in Variables)
			{
				form.AddField(variable.Key, variable.Value);
			}
			Send(GameSettings.WebRoot, form);
		}

		protected override void Done()
		{
			if (!string.IsNullOrEmpty(www.error) && retries < RetryTimes)
			{
				retries++;
				Debug.LogWarning("JSONRequest: " + Variables["call"] + " failed (" + www.error + "), retry " + retries);
				Send();
				return;
			}

			if (waitingBox != null)
			{
				waitingBox.Hide();
				waitingBox = null;
			}

			if (callback != null)
			{
				callback(this);
			}
		}

		/// <summary>
		/// The answer as a JSON object; null when the body is not one.
		/// </summary>
		public Dictionary<string, object> GetJSON()
		{
			if (!string.IsNullOrEmpty(www.error))
			{
				Dictionary<string, object> failed = new Dictionary<string, object>();
				failed["success"] = false;
				failed["internet_error"] = true;
				failed["failure_reason"] = www.error;
				return failed;
			}

			return MiniJSON.Json.Deserialize(www.text) as Dictionary<string, object>;
		}
	}
}
