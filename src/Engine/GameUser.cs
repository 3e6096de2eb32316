/*
 * The base user record: identity fields, a load flag and a stored completion callback.
 * LoadFromPlatform publishes the identity to GameSettings and stores the callback, and
 * UserDataLoaded marks the user loaded and invokes that callback.
 */
using System;
using System.Collections.Generic;
using Engine.Core;
using Engine.Utilities;

namespace Engine
{
	namespace UserLogin
	{
		public class GameUser
		{
			public enum UserPlatform { Facebook, Kongregate, Device };
			public UserPlatform Platform;
			
			public bool Loaded = false;
			public int ID, UnlinkedID;
			public string Name = string.Empty, ExternalID = string.Empty;
			public string Hash = string.Empty;
			public string SocialLocalUserId = string.Empty;
		
			protected System.Action loadedCallback;
			
			/// <summary>
			/// The base version never invokes the callback. Subclasses or UserDataLoaded must do
			/// that.
			/// </summary>
			public virtual void LoadFromPlatform(System.Action callback)
			{
				GameSettings.Hash = Hash;
				GameSettings.UserID = ID;
				GameSettings.UnlinkedUserID = UnlinkedID;
				
				loadedCallback = callback;
			}
			
			/// <summary>
			/// Clears identity and load state on this object only. GameSettings and
			/// SocialLocalUserId keep their values.
			/// </summary>
			public virtual void ResetUser()
			{
				
				ID = 0;
				UnlinkedID = 0;
				Name = string.Empty;
				Loaded = false;
				
				Hash = "";
				ExternalID = "";
			}
			
			public override string ToString()
			{
				return "ID: "+ID+" Name:"+Name;
			}
			
			public virtual void UserDataLoaded(Dictionary<string, object> details)
			{	
				// Null details leave the user unloaded and the callback not invoked.
				if (details != null)
				{
					int maxID = SafeRead.Int(details, "max_notification_id");
					
					Loaded = true;
					loadedCallback.Invoke();
				}
			}
			
			public virtual string GetSupportUrl()
			{
				return GameSettings.SupportLinkURL;
			}
		}
	}
}
