/*
 * Singleton that makes definition-related server calls and, when first built, installs
 * GenericErrorCallback as the shared error handler. SelectPlayServerForDefinitions asks for a play
 * server, and LoadToPlayServer applies the answer to GameSettings before calling done.
 * GetDefinitionsCall asks for definitions in the current language, sending a checksum when one is
 * given, and passes the parsed reply to the caller.
 */
using System;
using System.Collections.Generic;
using Engine.Core;
using Engine.Dialogs;
using Engine.Network;
using Engine.Utilities;
using UnityEngine;

namespace Engine
{
	public class ServerRequestsEngine : ServerRequestsBase
	{
		private static readonly object _lock = new object();
		private static volatile ServerRequestsEngine _instance;
		
		/// <summary>
		/// Counts retries across the singleton's lifetime; it is never reset.
		/// </summary>
		private int playServerAttempts = 0;

		private ServerRequestsEngine() : base()
		{
			// ErrorCallback is set only here, so error code 6 reaches this handler once Instance
			// has been read.
			ErrorCallback = GenericErrorCallback;
		}

		public static ServerRequestsEngine Instance
		{
			get
			{
				if (_instance == null)
				{
					lock (_lock)
					{
						if (_instance == null)
							_instance = new ServerRequestsEngine();			
					}
				}
				
				return _instance;
			}
		}
		
		public void SelectPlayServerForDefinitions(Action done)
		{
			JSONRequest request = new JSONRequest();
			request.Variables["call"] = "getPlayServerForDefinitions";
			request.MakeBuiltRequest((j)=> { ParseAndCallBack(j, (data) => { LoadToPlayServer(data, done); }); }, string.Empty, 0);
		}
		
		private void LoadToPlayServer(Dictionary<string, object> data, Action done)
		{
			// ParseAndCallBack passes null on failure; after five retries only a message box
			// appears and done is not called.
			if (data == null)
			{
				if (playServerAttempts < 5)
				{
					playServerAttempts++;
					SelectPlayServerForDefinitions(done);
				}
				else
				{
					string message = "Unable to contact server. Check your internet connection and try again.";
					DialogManager.Instance.ShowMessageBox(message, "Ok", "Will Do", null, null, null);
				}
				
				return;
			}
			
			
			if (data.ContainsKey("play_server"))
			{
				string play_server = SafeRead.GetString(data, "play_server");
				// Falls back to the play server address when no analytics_server key is sent.
				string analytics_server = !data.ContainsKey("analytics_server") ? SafeRead.GetString(data, "play_server") : SafeRead.GetString(data, "analytics_server");
				
				// An empty or missing play_server leaves the current roots as they are, but done
				// still runs.
				if (play_server != null && play_server != string.Empty)
				{
					GameSettings.WebRoot = (string)data["play_server"];
					GameSettings.AnalyticsRoot = analytics_server;
					JSONRequest.ResetIncrementingID();
				}
			}
			
			if (done != null)
			{
				done();
				return;
			}
		}
		
		public void GetDefinitionsCall(RequestResponse callback, string checksum = "")
		{
			JSONRequest request = new JSONRequest();
			request.Variables["call"] = "getDefinitions";
			request.Variables["language_id"] = string.Empty + GameSettings.LanguageID;
			// The default empty checksum leaves the key out of the request.
			if (checksum != string.Empty)
			{
				request.Variables["checksum"] = checksum;
			}
			request.MakeBuiltRequest((JSONRequest j) => { ParseAndCallBack(j, callback); }, string.Empty, 0);
		}
		
		/// <summary>
		/// Only error code 6 shows a dialog; other routed replies, such as an outdated instance id,
		/// are ignored here.
		/// </summary>
		public void GenericErrorCallback(Dictionary<string, object> deserializedResponse)
		{
			if(deserializedResponse == null)
			{
				return;
			}
			
			if (deserializedResponse.ContainsKey("error_code") && SafeRead.Int(deserializedResponse, "error_code") == 6)
			{
				DialogManager.Instance.ShowMessageBox("Game server has been updated please update your version.", string.Empty, "OK", null, null, null);
			}
		}
	}
}
