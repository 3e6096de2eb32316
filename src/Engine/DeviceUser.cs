/*
 * Logs in a user by device identity, optionally through a Kong account override. LoadFromPlatform
 * picks the device ID and asks the server either for platform-ID details (ending in
 * UserDataLoaded) or for Kong details (KongDetailsLoaded). The Kong path then requests device
 * details into DeviceUserLoadedWithKongLogin, which either links automatically, shows link dialogs
 * through KongLinkProcess, or finishes. LoadData writes server roots and the device-account fields
 * into shared GameSettings. Finished paths end in MakeLoadedCallback, which invokes the callback
 * stored by LoadFromPlatform. ReloadUserIds restarts the whole flow by zeroing ID.
 */
using UnityEngine;
using Engine.Core;
using System;
using System.Collections.Generic;
using Engine.Utilities;
using CrusadersGame;
using CrusadersGame.Kong;

namespace Engine
{
	namespace UserLogin
	{
		public class DeviceUser : GameUser
		{
			/// <summary>
			/// Chosen in LoadFromPlatform on a fresh load, and copied into ExternalID there.
			/// </summary>
			protected string DeviceID = string.Empty;
			/// <summary>
			/// The device-account fields hold what the platform-ID lookup returned. They stay
			/// separate from ID, UnlinkedID and Hash, which may instead belong to the Kong account.
			/// </summary>
			public string DeviceAccountHash = string.Empty;

			public DeviceUser() : base()
			{
				Platform = UserPlatform.Device;
			}

			/// <summary>
			/// A non-null token set by SetKongOverride sends LoadFromPlatform down the Kong branch.
			/// KongDetailsLoaded clears it when the Kong reply is unusable.
			/// </summary>
			private string overrideKongAuthToken;
			private long overrideKongUserId;
			/// <summary>
			/// Filled from is_new_account in the Kong details reply, and used by
			/// DeviceUserLoadedWithKongLogin to decide on an automatic link.
			/// </summary>
			public bool KongAccountWasNew;

			public int DeviceAccountUserID;
			public int DeviceAccountUnlinkedUserID;

			/// <summary>
			/// Filled from is_new_account in the device details reply, and used to pick the
			/// automatic link direction.
			/// </summary>
			public bool DeviceAccountWasNew;
			/// <summary>
			/// Set by MakeLoadedCallback and never reset here. A later pass through
			/// DeviceUserLoadedWithKongLogin uses it to finish directly instead of fetching link
			/// info.
			/// </summary>
			private bool hasAlreadyLoadedSuccessfully;

			public bool HasKongOverride
			{
				get
				{
					return overrideKongAuthToken != null;
				}
			}

			/// <summary>
			/// With a nonzero ID, only the base runs: it copies ID, Hash and UnlinkedID into
			/// GameSettings and stores the callback, and no server request is made. With ID zero,
			/// the device ID is resolved and one of two server requests is sent, depending on
			/// whether a Kong override is set.
			/// </summary>
			public override void LoadFromPlatform(System.Action callback)
			{
				loadedCallback = callback;
				if (ID != 0)
				{
					base.LoadFromPlatform(callback);
				}
				else
				{
					// An empty PlatformID means no ID has been stored yet, so the Android unique
					// ID is used. Writing it back below lets later loads reuse the same ID.
					if (GameSettings.PlatformID == string.Empty)
					{
						DeviceID = PermissionsManager.Instance.GetAndroidUniqueId();
					}
					else
					{
						DeviceID = GameSettings.PlatformID;
					}
					
					GameSettings.PlatformID = DeviceID;
					
					if (overrideKongAuthToken == null)
					{
						KongAccountLinkHandler.Log("No Kong override, getting standard platform details");
						ServerRequests.Instance.GetUserDetailsFromPlatformIDCall(UserDataLoaded);
					} else
					{
						KongAccountLinkHandler.Log("Kong override present, getting Kong details");
						ServerRequests.Instance.GetKongDetails(overrideKongUserId, overrideKongAuthToken, KongDetailsLoaded);
					}
				}
				
				ExternalID = DeviceID;
			}
			
			/// <summary>
			/// Null details do nothing, so the stored callback is not invoked on this path.
			/// </summary>
			public override void UserDataLoaded(Dictionary<string, object> details)
			{
				if (details != null)
				{
					LoadData(details, true);
					KongAccountLinkHandler.Log("DeviceUser Callback (normal User) " + ID + "(" + UnlinkedID + ") Device: " + DeviceAccountUserID + "(" + DeviceAccountUnlinkedUserID + ")   " + (HasKongOverride ? overrideKongUserId.ToString() : "No Kong"));
					MakeLoadedCallback();
				}
			}
			
			/// <summary>
			/// Always refreshes the server roots, ad keys, URLs and device-account fields from the
			/// reply. Only when loadAllData is true does it overwrite the active identity (Hash,
			/// ID, UnlinkedID) and its GameSettings copies; the Kong path passes false so the Kong
			/// identity it already set survives.
			/// </summary>
			void LoadData(Dictionary<string, object> details, bool loadAllData)
			{
				if (details != null)
				{
					string loadedHash = SafeRead.GetString(details, "hash");
					int loadedUserId = SafeRead.Int(details, "user_id");
					int loadedUnlinkedUserId = SafeRead.Int(details, "unlinked_user_id");

					string playServer = SafeRead.GetString(details, "play_server");
					// Uses analytics_server when the key is present and otherwise falls back to
					// play_server.
					string analyticsServer = details.ContainsKey("analytics_server") ? SafeRead.GetString(details, "analytics_server") : SafeRead.GetString(details, "play_server");

					GameSettings.WebRoot = playServer;
					GameSettings.AnalyticsRoot = analyticsServer;
					// Joined with no separator, so a play_server ending in "/" yields play_server
					// + "mobile_assets/".
					GameSettings.AssetRoot = playServer + "mobile_assets/";

					// The placeholder strings are used when the reply has no ad-key entry.
					GameSettings.IosAppAdKey = !details.ContainsKey("ios_app_ad_key") ? "YOUR_IOS_APP_AD_KEY" : SafeRead.GetString(details, "ios_app_ad_key");
					GameSettings.AndroidAppAdKey = !details.ContainsKey("android_app_ad_key") ? "YOUR_ANDROID_APP_AD_KEY" : SafeRead.GetString(details, "android_app_ad_key");

					if (loadAllData)
					{
						Hash = loadedHash;
						ID = loadedUserId;
						UnlinkedID = loadedUnlinkedUserId;
						
						GameSettings.Hash = Hash;
						GameSettings.UserID = ID;
						GameSettings.UnlinkedUserID = UnlinkedID;
					}
					
					DeviceAccountUserID = loadedUserId;
					DeviceAccountUnlinkedUserID = loadedUnlinkedUserId;
					DeviceAccountHash = loadedHash;

					GameSettings.SupportLinkURL = SafeRead.GetString(details, "support_url");
					
					// Only overwritten when the key is present, so an absent key keeps the value
					// from an earlier load.
					if (details.ContainsKey("is_new_account")) {
						DeviceAccountWasNew = SafeRead.Bool(details, "is_new_account");
					}

					GameSettings.RateURLIOS = SafeRead.GetString(details, "rate_url_ios");
					GameSettings.RateURLAndroid = SafeRead.GetString(details, "rate_url_android");
					// The application identifier is appended directly to the forum URL.
					GameSettings.RateForumURL = SafeRead.GetString(details, "rate_forum_url") + Application.identifier;
				}
			}
			
			/*
			 * Called after login call is done with user details AND got successful Kong connection, in the case that this
			 * device account is tied to Kong (it doesn't matter what the user id is, which is the slightly confusing thing,
			 * the hash is definitely tied and lets you access the Kong account, which is all that matters)
			 */
			public void DeviceUserLoadedWithKongLogin(Dictionary<string, object> details) 
			{
				if (details != null)
				{
					LoadData(details, false);

					var kongregate = KongAccountLinkHandler.Instance.Kong;
					
					// Equal user and unlinked IDs are read as a device account not yet linked. An
					// automatic link or link dialog is also attempted only when a Kong session has
					// an auth token; otherwise loading finishes directly.
					if (DeviceAccountUserID == DeviceAccountUnlinkedUserID && kongregate != null && kongregate.AuthToken != null)
					{
						if (KongAccountWasNew)
						{
							//This was an easy check that is being used to mean "do we need to link" -- we don't have a linked account for the
							//device, so check to see if there's someone perhaps playing on kong already. this will automatically link them and log
							//them in as however far in day 1 they are.
							KongAccountLinkHandler.Log("Attempting automatic link... ("+DeviceAccountUnlinkedUserID+"["+DeviceAccountUserID+"], "+UnlinkedID+"["+ID+"])");
							
							// A new device account is linked to Kong and then reloaded through
							// LinkMobileToKongCallback. An existing one is linked the other way,
							// and LinkKongToMobileCallback switches the identity to the device
							// account. The bool argument carries the same choice to the server.
							if (DeviceAccountWasNew)
							{
								KongAccountLinkHandler.Log("...from new device account to kong");
								ServerRequests.Instance.LinkKongAccountForMobile(DeviceAccountUserID, DeviceAccountHash, kongregate.UserID, kongregate.AuthToken, true, LinkMobileToKongCallback);
							} else {
								KongAccountLinkHandler.Log("...from kong to device");
								ServerRequests.Instance.LinkKongAccountForMobile(DeviceAccountUserID, DeviceAccountHash, kongregate.UserID, kongregate.AuthToken, false, LinkKongToMobileCallback);
							}
						} else if (hasAlreadyLoadedSuccessfully)
						{
							//this happens after linking. hood solution to avoid another message popping up that system now wants to link kong to device!
							//there's some kind of cache or something that conflicts.
							MakeLoadedCallback();
						} else {
							//for all other cases, go ahead and find out data about the two accounts to see if we should warn the user the merging will
							//wipe a lot of stuff, merge it, or do nothing.
							KongAccountLinkHandler.Log("DeviceUser: User had Kong progress on an old account, so get info to show linking dialogs");
							// Info about the current Kong account is fetched and handed, together
							// with the internal account info, to
							// KongAccountDetailsForLinkCallback.
							var kongInfo = kongregate.GetCurrentAccountInfo();

							KongAccountLinkHandler.Instance.GetKongInternalAccountInfo(kongInfo, delegate(KongInternalAccountInfo internalInfo) 
							{
								KongAccountDetailsForLinkCallback(kongInfo, internalInfo);
		                	});
						}
					} else {
						KongAccountLinkHandler.Log("DeviceUser Callback (kong user) " + ID + "(" + UnlinkedID + ") Device: " + DeviceAccountUserID + "(" + DeviceAccountUnlinkedUserID + ")   " + (HasKongOverride ? overrideKongUserId.ToString() : "No Kong"));
						MakeLoadedCallback();
					}
				}
			}
			
			/// <summary>
			/// Finishes loading when the info request failed (null) or says the mobile account
			/// cannot be linked. Otherwise it starts the link dialogs, whose outcome arrives in
			/// KongLinkCallback.
			/// </summary>
			void KongAccountDetailsForLinkCallback(KongAccountInfo kongInfo, KongInternalAccountInfo internalInfo)
			{
				if (internalInfo != null)
				{
					if (internalInfo.CanLinkMobileToKong)
					{
						KongAccountLinkHandler.Log("DeviceUser: Attempt showing linking dialogs");
						var process = new KongLinkProcess();
						process.Start(this, null, kongInfo, internalInfo, false, false, KongLinkCallback);
					} else {
						KongAccountLinkHandler.Log("DeviceUser: GetKongAccountForMobile returned that we shouldn't link");
						MakeLoadedCallback();
					}
				} else {
					KongAccountLinkHandler.Log("DeviceUser: Failed GetKongAccountForMobile, making normal callback");
					MakeLoadedCallback();
				}
			}
			
			/// <summary>
			/// NoLink and LinkKongToMobile finish loading immediately. LinkMobileToKong changes the
			/// server-side IDs, so it restarts the load via ReloadUserIds, and the callback fires
			/// at the end of that new pass.
			/// </summary>
			void KongLinkCallback(KongLinkProcess.LinkDialogResults results)
			{
				switch (results)
				{
					case KongLinkProcess.LinkDialogResults.NoLink:
						KongAccountLinkHandler.Log("DeviceUser: user picked no link, making normal callback");
						MakeLoadedCallback();
						break;
						
					case KongLinkProcess.LinkDialogResults.LinkKongToMobile:
						KongAccountLinkHandler.Log("DeviceUser: user picked kong to mobile");
						SetupKongToMobileLink();
						MakeLoadedCallback();
						break;
					
					case KongLinkProcess.LinkDialogResults.LinkMobileToKong:
						KongAccountLinkHandler.Log("DeviceUser: user picked mobile to kong");
						ReloadUserIds();
						break;
				}
			}

			void LinkMobileToKongCallback(Dictionary<string, object> details)
			{
				ReloadUserIds();
			}

			/// <summary>
			/// Zeroing ID forces LoadFromPlatform back onto the server-request branch. The stored
			/// callback and any Kong override are kept, so the same path runs again with fresh IDs.
			/// </summary>
			void ReloadUserIds()
			{
				KongAccountLinkHandler.Log("DeviceUser: doing a complete reload of device account user ids");
				ID = 0;
				LoadFromPlatform(loadedCallback);
			}

			/// <summary>
			/// Loading finishes whether or not the link succeeded. Only an "okay" reply switches
			/// the identity to the device account.
			/// </summary>
			void LinkKongToMobileCallback(Dictionary<string, object> details)
			{
				if (details != null && SafeRead.Bool(details, "okay"))
				{
					SetupKongToMobileLink();
				} else {
					KongAccountLinkHandler.Log("DeviceUser: LinkKongToMobile failed???");
				}
				
				MakeLoadedCallback();
			}
			
			/// <summary>
			/// Makes the device account the active identity. ID and Hash are updated in both this
			/// object and GameSettings, while UnlinkedID is left as it was.
			/// </summary>
			void SetupKongToMobileLink()
			{
				ID = DeviceAccountUserID;
				Hash = DeviceAccountHash;
				
				GameSettings.UserID = DeviceAccountUserID;
				GameSettings.Hash = DeviceAccountHash;
				
				KongAccountLinkHandler.Log("DeviceUser Callback after LinkKongToMobile " + ID + "(" + UnlinkedID + ") Device: " + DeviceAccountUserID + "(" + DeviceAccountUnlinkedUserID + ")   " + (HasKongOverride ? overrideKongUserId.ToString() : "No Kong"));
			}
			
			/// <summary>
			/// Requires loadedCallback to be set, which LoadFromPlatform does before any server
			/// request.
			/// </summary>
			void MakeLoadedCallback()
			{
				hasAlreadyLoadedSuccessfully = true;
				Loaded = true;
				loadedCallback.Invoke();
			}

			/// <summary>
			/// Both okay and has_account must be true, and a missing key counts as false. On
			/// success it stores the Kong identity, then requests device details into
			/// DeviceUserLoadedWithKongLogin. Otherwise it drops the override and falls back to the
			/// standard platform-ID request.
			/// </summary>
			void KongDetailsLoaded(Dictionary<string, object> details)
			{
				if (details != null) {
					var okay = details.ContainsKey("okay") && SafeRead.Bool(details, "okay");
					var hasAccount = details.ContainsKey("has_account") && SafeRead.Bool(details, "has_account");
					
					if (okay && hasAccount)
					{      
						KongAccountLinkHandler.Log("DeviceUser: kong details are ok");
						Hash = (string)(details["hash"]);
						ID = SafeRead.Int(details, "user_id");
						UnlinkedID = SafeRead.Int(details, "unlinked_user_id");
						
						GameSettings.Hash = Hash;
						GameSettings.UserID = ID;
						GameSettings.UnlinkedUserID = UnlinkedID;
						
						if (details.ContainsKey("is_new_account")) {
							KongAccountWasNew = SafeRead.Bool(details, "is_new_account");
						}
						
						ServerRequests.Instance.GetUserDetailsFromPlatformIDCall(DeviceUserLoadedWithKongLogin);
						return;
					} 
				}
				
				//get around problem with kong not sending OK when you're doing mobile login, but you have stale info stored (a bug with the game).
				//just revert to standard
				overrideKongAuthToken = null;
				overrideKongUserId = 0;
				// With the override cleared, HasKongOverride is false, so this and any later load,
				// ReloadUserIds included, take the standard path.
				ServerRequests.Instance.GetUserDetailsFromPlatformIDCall(UserDataLoaded);
			}
			
			public override string GetSupportUrl()
			{
				// The parameters begin with "&", so they are appended to the query string of the
				// base support URL, e.g. "…&network=mobile&user_id=42&device_hash=…".
				var url = base.GetSupportUrl() + "&network=mobile&user_id="+ID+"&device_hash="+Hash;
				
				if (GameSettings.Platform == GameSettings.ANDROID_DEVICE) {
					url += "&is_android=true";
				}
				
				return url;
			}
			
			/// <summary>
			/// Takes effect only on a later LoadFromPlatform call with ID zero.
			/// </summary>
			public void SetKongOverride(long kongUserId, string kongAuthToken)
			{
				overrideKongUserId = kongUserId;
				overrideKongAuthToken = kongAuthToken;
			}
			
			public void ClearKongOverride()
			{
				overrideKongUserId = 0;
				overrideKongAuthToken = null;
			}
		}
	}
}
