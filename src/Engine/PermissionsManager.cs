/*
 * Runs runtime permission checks through a plugin component found in the scene. The flow goes
 * through our explanation dialog, then the platform prompt, then (when refused) a risks dialog,
 * and finally one stored callback. CheckForPermissions puts the request, callback and flags into
 * fields that the later dialog and plugin callbacks read, so a second call before the first
 * finishes overwrites them. Permissions the player refused are saved in permissions.json and
 * reloaded when the singleton is built, which lets checks skip requests already denied. After the
 * callback, OnAccountNeedsReload fires when a player-started check got the phone-state permission
 * granted.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Engine.Dialogs;
using Engine.Utilities;
using CrusadersGame.Dialogs;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;

namespace Engine
{
	public class PermissionsManager
	{
		private static readonly object _lock = new object();
		/// <summary>
		/// Volatile so the double-checked lock in Instance never hands out a half-built object.
		/// </summary>
		private static volatile PermissionsManager _instance;
		
		/// <summary>
		/// Null when no PermissionsPluginInterface is in the scene; the boolean queries then answer
		/// false and checks go straight to the callback.
		/// </summary>
		private PermissionsPluginInterface plugin;
		/// <summary>
		/// One check: the permission strings plus text keys for the explanation dialog and the
		/// risks dialog.
		/// </summary>
		public struct PermissionRequest
		{
			public List<string> Permissions;
			public string DescTextKey;
			public string RisksTextKey;
		}
		private CrusadersGameController controller;
		private PermissionRequest currentPermissionRequest;
		private System.Action callback;
		/// <summary>
		/// True when the player started the check: saved denials are cleared up front, the risks
		/// dialog is skipped, and a refusal brings up a denied notice in MakeCallback.
		/// </summary>
		private bool userRequested = false;
		private bool anyBlocked = false;
		/// <summary>
		/// Set only when a player-started check sees the phone-state permission granted.
		/// </summary>
		private bool needsAccountReload = false;
		public System.Action OnAccountNeedsReload;
		
		// strings of permissions we need to check permissions for
		private List<string> currentRequestStrings = new List<string>();
		/// <summary>
		/// Permission name to denied flag, mirrored in permissions.json; SaveDenied stores true and
		/// removes cleared entries, though values loaded from file may be false.
		/// </summary>
		private Dictionary<string, bool> savedAsDenied = new Dictionary<string, bool>();
		
		private PermissionsManager()
		{
			// Looked up once when the singleton is built, so a plugin added to the scene later is
			// not seen.
			this.plugin = UnityEngine.Object.FindObjectOfType<PermissionsPluginInterface>();
			
			Dictionary<string, object> json = LocalFiles.Instance.ReadJSONFile("permissions.json");
			Debug.Log("Permissions: permissions.json = " + MiniJSON.Json.Serialize(json));
			foreach (string perm in json.Keys)
			{
				string tmp = perm;
				// A stored key "denied" is read as the phone-state permission; any other key is
				// used as a permission name as is.
				if (perm == "denied")
				{
					tmp = PermissionsPluginInterface.Permission_READ_PHONE_STATE;
				}
				this.savedAsDenied[tmp] = SafeRead.Bool(json, perm);
			}
		}
		
		public static PermissionsManager Instance
		{
			get
			{
				if (PermissionsManager._instance == null)
				{
					lock (PermissionsManager._lock)
					{
						if (PermissionsManager._instance == null)
						{
							PermissionsManager._instance = new PermissionsManager();
						}
					}
				}
				
				return PermissionsManager._instance;
			}
		}
		
		public bool RequiresRuntimePermissions
		{
			get
			{
				return this.plugin != null && this.plugin.RequiresRuntimePermissions;
			}
		}
		
		public void SetController(CrusadersGameController controller)
		{
			this.controller = controller;
		}
		
		private bool WasSavedAsDenied(string permission)
		{
			// Permissions never stored count as not denied.
			return this.savedAsDenied.ContainsKey(permission) && this.savedAsDenied[permission];
		}
		
		/// <summary>
		/// Ignores a null permission, otherwise rewrites the whole file on every call, even when
		/// the map did not change.
		/// </summary>
		private void SaveDenied(string permission, bool denied)
		{
			if (permission == null)
			{
				return;
			}
			
			if (denied)
			{
				this.savedAsDenied[permission] = true;
			}
			else if (this.savedAsDenied.ContainsKey(permission))
			{
				this.savedAsDenied.Remove(permission);
			}
			
			// make dictionary in form MiniJSON expects
			Dictionary<string, object> json = new Dictionary<string, object>();
			foreach (string key in this.savedAsDenied.Keys)
			{
				json[key] = this.savedAsDenied[key];
			}
			Debug.Log("Permissions: Saving permissions.json as " + MiniJSON.Json.Serialize(json));
			LocalFiles.Instance.SaveJSON("permissions.json", json);
		}
		
		
		public bool HasPermission(string permission)
		{
			if (this.plugin == null)
			{
				return false;
			}
			
			return this.plugin.HasPermission(permission);
		}
		
		public bool ShouldShowExplanation(string permission)
		{
			if (this.plugin == null)
			{
				return false;
			}
			
			return this.plugin.ShouldShowExplanation(permission);
		}
		
		/// <summary>
		/// Returns true only when runtime permissions are required and every listed permission is
		/// already held, running the callback first. A false return means the callback already ran
		/// (no plugin, none required, all saved as denied) or will run later from the dialog chain.
		/// Example: A saved denied, B not, neither held: allDenied is false, both are queued and
		/// the explanation dialog opens.
		/// </summary>
		public bool CheckForPermissions(PermissionRequest request, System.Action callback, bool userRequested = false)
		{
			this.callback = callback;
			this.currentPermissionRequest = request;
			this.userRequested = userRequested;
			this.anyBlocked = false;
			this.needsAccountReload = false;
			
			if (userRequested)
			{
				// A player-started check forgets earlier refusals, so the all-denied shortcut
				// below cannot skip it.
				foreach (string permission in request.Permissions)
				{
					SaveDenied(permission, false);
				}
			}
			
			Debug.Log("Permissions: checking... plugin: " + (this.plugin != null) + " requires: " + RequiresRuntimePermissions);
			if (this.plugin == null || !RequiresRuntimePermissions)
			{
				MakeCallback();
				return false;
			}
			else
			{
				// unless user has asked for them, if all were saved as denied don't bother
				bool allDenied = true;
				// With an empty permission list allDenied stays true and the callback runs at
				// once.
				foreach (string permission in request.Permissions)
				{
					if (!WasSavedAsDenied(permission))
					{
						allDenied = false;
						break;
					}
				}
				if (allDenied)
				{
					MakeCallback();
					return false;
				}
				
				// Only permissions not yet held are queued; every later plugin request asks for
				// exactly this list.
				this.currentRequestStrings.Clear();
				foreach (string permission in request.Permissions)
				{
					if (!this.HasPermission(permission))
					{
						Debug.Log("Permissions: " + permission + " " + this.HasPermission(permission) + " " + ShouldShowExplanation(permission));
						this.currentRequestStrings.Add(permission);
					}
				}
				
				if (this.currentRequestStrings.Count > 0)
				{
					// ALWAYS show our dialog
					GameDialogs.Instance.ShowPermissionsDialog(controller, this.currentPermissionRequest.DescTextKey, this.InitialPermissionsDialogCallback);
					return false;
				}
				
				MakeCallback();
				return true;
			}
		}
		
		/// <summary>
		/// Allow sends the queued permissions to the platform prompt, where a refusal can lead to
		/// the risks dialog. Close shows the risks dialog for login-chain checks. For
		/// player-started checks it saves the refusals and finishes without setting anyBlocked, so
		/// no denied notice appears.
		/// </summary>
		private void InitialPermissionsDialogCallback(PermissionsDialog.PermissionsDialogResult action)
		{
			switch (action)
			{
				case PermissionsDialog.PermissionsDialogResult.Allow:
				this.plugin.RequestPermissions(this.currentRequestStrings.ToArray(), RequestPermissionsCallbackNoExplanationShowRisks);
				break;
				case PermissionsDialog.PermissionsDialogResult.Close:
				
				// if requested by login chain, show them the risks
				if (!this.userRequested)
				{
					ShowRisksDialog();
				}
				else
				{
					foreach (string permission in this.currentRequestStrings)
					{
						SaveDenied(permission, true);
					}
					MakeCallback();
				}
				break;
			}
		}
		
		private void ShowRisksDialog()
		{
			GameDialogs.Instance.ShowPermissionsRisksDialog(controller, this.currentPermissionRequest.RisksTextKey, this.RisksDialogCallback);
		}
		
		/// <summary>
		/// Allow asks the platform again without reopening the risks dialog; Close marks the
		/// request blocked and saves every queued permission as denied.
		/// </summary>
		private void RisksDialogCallback(CrusadersGame.Dialogs.PermissionsDialog.PermissionsDialogResult action)
		{
			switch (action)
			{
				case PermissionsDialog.PermissionsDialogResult.Allow:
				this.plugin.RequestPermissions(this.currentRequestStrings.ToArray(), RequestPermissionsCallbackNoExplanation);
				break;
				case PermissionsDialog.PermissionsDialogResult.Close:
				this.anyBlocked = true;
				foreach (string permission in this.currentRequestStrings)
				{
					SaveDenied(permission, true);
				}
				MakeCallback();
				break;
			}
		}
		
		
		
		
		
		private void RequestPermissionsCallbackWithExplanation(List<PermissionsPluginInterface.PermissionsResult> results)
		{
			RequestPermissionsCallback(results, true, false);
		}
		private void RequestPermissionsCallbackNoExplanationShowRisks(List<PermissionsPluginInterface.PermissionsResult> results)
		{
			RequestPermissionsCallback(results, false, true);
		}
		private void RequestPermissionsCallbackNoExplanation(List<PermissionsPluginInterface.PermissionsResult> results)
		{
			RequestPermissionsCallback(results, false, false);
		}
		
		/// <summary>
		/// A refused permission either asks for another explanation (only if showExplanation is set
		/// and the platform advises it), or jumps to the risks dialog for a login-chain check when
		/// showRisks is set, or is recorded as denied. The jump returns at once, so refusals
		/// gathered earlier in the loop are not saved and RisksDialogCallback carries on.
		/// </summary>
		private void RequestPermissionsCallback(List<PermissionsPluginInterface.PermissionsResult> results, bool showExplanation, bool showRisks)
		{
			bool needsExplanation = false;
			List<string> deny = new List<string>();
			foreach (PermissionsPluginInterface.PermissionsResult result in results)
			{
				if (!result.Granted)
				{
					if (this.plugin.ShouldShowExplanation(result.Permission) && showExplanation)
					{
						needsExplanation = true;
					}
					else
					{
						// if requested by login chain, show them the risks
						if (showRisks && !userRequested)
						{
							ShowRisksDialog();
							return;
						}
						
						this.anyBlocked = true;
						deny.Add(result.Permission);
					}
				}
				else
				{
					if (result.Permission == PermissionsPluginInterface.Permission_READ_PHONE_STATE && this.userRequested)
					{
						this.needsAccountReload = true;
					}
				}
			}
			
			foreach (string permission in deny)
			{
				SaveDenied(permission, true);
			}
			
			// The explanation dialog's Allow requests the same queued list again, including
			// permissions just granted.
			if (needsExplanation)
			{
				GameDialogs.Instance.ShowPermissionsDialog(controller, this.currentPermissionRequest.DescTextKey, PermissionsDialogCallback);
			}
			else
			{
				MakeCallback();
			}
		}
		
		/// <summary>
		/// Any result other than Allow just finishes the request.
		/// </summary>
		private void PermissionsDialogCallback(PermissionsDialog.PermissionsDialogResult action)
		{
			switch (action)
			{
				case PermissionsDialog.PermissionsDialogResult.Allow:
				this.plugin.RequestPermissions(this.currentRequestStrings.ToArray(), RequestPermissionsCallbackNoExplanation);
				break;
				case PermissionsDialog.PermissionsDialogResult.Close:
				MakeCallback();
				break;
				default:
				MakeCallback();
				break;
			}
		}
		
		/// <summary>
		/// For a player-started check with a refusal, a denied notice comes first; its button
		/// re-enters here with anyBlocked already false. The stored callback is cleared before it
		/// is invoked, so it runs at most once per check.
		/// </summary>
		private void MakeCallback()
		{
			if (this.anyBlocked && this.userRequested)
			{
				// reset in case they click the button again after they dismissed this dialog
				this.anyBlocked = false;
				GameDialogs.Instance.ShowPrettyMessageBox(CrusadersGameDataSet.Instance.GetTextDefineByKey("permissions_denied"), string.Empty, "OK", (notUsed) => { this.MakeCallback(); }, controller);
			}
			else
			{
				System.Action callback = this.callback;
				this.callback = null;
				
				if (callback != null)
				{
					callback();
				}
				
				// Raised after the callback, not in place of it.
				if (this.needsAccountReload && this.OnAccountNeedsReload != null)
				{
					this.OnAccountNeedsReload();
				}
			}
		}
		
		public string GetAndroidUniqueId()
		{
			// Without the plugin, Unity's own device identifier is returned.
			if (this.plugin == null)
			{
				return UnityEngine.SystemInfo.deviceUniqueIdentifier;
			}
			return this.plugin.GetAndroidUniqueId();
		}
	}
}
