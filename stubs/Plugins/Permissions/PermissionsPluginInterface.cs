// Stand-in for the Android runtime-permissions plug-in (PermissionsPluginInterface, a scene
// component the game finds with FindObjectOfType). The device's answers are host settings:
// RuntimePermissionsRequired (Android 6+ style prompts, default false: granted at install;
// only on the Android platform), GrantedPermissions (already granted, default none),
// GrantWhenAsked (the player's answer to the system prompt, default true), ExplanationWanted (ShouldShowExplanation, default
// false) and AndroidUniqueId (default: SystemInfo.deviceUniqueIdentifier).
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Internal;

public class PermissionsPluginInterface : MonoBehaviour
{
    public const string Permission_READ_PHONE_STATE = "android.permission.READ_PHONE_STATE";

    public class PermissionsResult
    {
        public string Permission;
        public bool Granted;
    }

    private static readonly HashSet<string> granted = new HashSet<string>();

    public static bool RuntimePermissionsRequired { get; set; }

    /// <summary>Permissions the device has already granted (a live set the host may change).</summary>
    public static ISet<string> GrantedPermissions { get { return granted; } }

    public static bool GrantWhenAsked { get; set; } = true;

    public static bool ExplanationWanted { get; set; }

    public static string AndroidUniqueId { get; set; }

    public bool RequiresRuntimePermissions
    {
        get { return RuntimePermissionsRequired && Application.platform == RuntimePlatform.Android; }
    }

    public bool HasPermission(string permission)
    {
        return !RequiresRuntimePermissions || granted.Contains(permission);
    }

    public bool ShouldShowExplanation(string permission)
    {
        return ExplanationWanted && !HasPermission(permission);
    }

    /// <summary>The system prompt answers on the next frame, by GrantWhenAsked.</summary>
    public void RequestPermissions(string[] permissions, Action<List<PermissionsResult>> callback)
    {
        HostLoop.Post(() =>
        {
            List<PermissionsResult> results = new List<PermissionsResult>();
            foreach (string permission in permissions)
            {
                bool ok = HasPermission(permission) || GrantWhenAsked;
                if (ok)
                {
                    granted.Add(permission);
                }
                Debug.Log("Permissions: " + permission + (ok ? " granted" : " denied"));
                results.Add(new PermissionsResult { Permission = permission, Granted = ok });
            }
            if (callback != null)
            {
                callback(results);
            }
        });
    }

    public string GetAndroidUniqueId()
    {
        return AndroidUniqueId ?? SystemInfo.deviceUniqueIdentifier;
    }
}
