// Stand-in for the Kongregate mobile SDK plug-in (portal sign-in): KongregateAPI,
// KongregateGameObject (the SDK's scene object, named "KongregateGameObject") and KongLoginState.
// By default there is no portal: the API is ready at once and the login state is Failed.
// KongregateGameObject.SetPortalUser(id, name, token) makes it a signed-in portal user (state
// User), before start or during play (then OnLoginStateChanged fires); ClearPortalUser signs out.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Internal;

public enum KongLoginState
{
    None = 0,
    Waiting = 1,
    Guest = 2,
    User = 3,
    Failed = 4
}

/// <summary>A portal account the host can sign in (see KongregateGameObject.SetPortalUser).</summary>
public sealed class KongregatePortalUser
{
    public KongregatePortalUser(long userId, string username, string authToken)
    {
        UserID = userId;
        Username = username;
        AuthToken = authToken;
    }

    public long UserID { get; private set; }
    public string Username { get; private set; }
    public string AuthToken { get; private set; }
}

public class KongregateAnalytics
{
    private Func<Dictionary<string, object>> commonPropsCallback;

    public void SetCommonPropsCallback(Func<Dictionary<string, object>> callback)
    {
        commonPropsCallback = callback;
    }

    /// <summary>The common properties the game supplies (empty until it sets the callback).</summary>
    public Dictionary<string, object> GetCommonProps()
    {
        return commonPropsCallback == null ? new Dictionary<string, object>() : commonPropsCallback();
    }
}

public class KongregateAPI
{
    private static KongregateAPI instance;

    private readonly KongregateAnalytics analytics = new KongregateAnalytics();
    private GameObject sdkObject;

    public KongregateAnalytics Analytics { get { return analytics; } }

    /// <summary>Starts the SDK: makes its "KongregateGameObject" scene object.</summary>
    public static KongregateAPI Initialize(long gameId, string apiKey)
    {
        if (instance == null)
        {
            instance = new KongregateAPI();
        }
        instance.EnsureSceneObject();
        return instance;
    }

    /// <summary>The SDK (started on first use if the game has not started it).</summary>
    public static KongregateAPI GetAPI()
    {
        if (instance == null)
        {
            return Initialize(0, string.Empty);
        }
        instance.EnsureSceneObject();
        return instance;
    }

    public bool IsReady()
    {
        return sdkObject != null;
    }

    private void EnsureSceneObject()
    {
        if (sdkObject != null)
        {
            return;
        }
        sdkObject = new GameObject("KongregateGameObject");
        sdkObject.AddComponent<KongregateGameObject>();
    }
}

public class KongregateGameObject : MonoBehaviour
{
    private static KongregatePortalUser portalUser;
    private static readonly List<KongregateGameObject> live = new List<KongregateGameObject>();

    public event Action OnAPIReady;
    public event Action<KongLoginState> OnLoginStateChanged;

    /// <summary>Host/test setting: the signed-in portal account, or null for none.</summary>
    public static KongregatePortalUser PortalUser
    {
        get { return portalUser; }
    }

    public static void SetPortalUser(long userId, string username, string authToken)
    {
        portalUser = new KongregatePortalUser(userId, username, authToken);
        NotifyAll();
    }

    public static void ClearPortalUser()
    {
        portalUser = null;
        NotifyAll();
    }

    private static void NotifyAll()
    {
        foreach (KongregateGameObject kong in live.ToArray())
        {
            if (kong != null)
            {
                kong.RaiseLoginStateChanged();
            }
        }
    }

    public KongLoginState LoginState
    {
        get { return portalUser != null ? KongLoginState.User : KongLoginState.Failed; }
    }

    public long UserID { get { return portalUser != null ? portalUser.UserID : 0L; } }
    public string Username { get { return portalUser != null ? portalUser.Username : string.Empty; } }
    public string AuthToken { get { return portalUser != null ? portalUser.AuthToken : string.Empty; } }

    private void Awake()
    {
        live.Add(this);
        HostLoop.Post(RaiseAPIReady);
    }

    private void OnDestroy()
    {
        live.Remove(this);
    }

    private void RaiseAPIReady()
    {
        Action handler = OnAPIReady;
        if (handler != null)
        {
            handler();
        }
    }

    private void RaiseLoginStateChanged()
    {
        Debug.Log("Kongregate: login state " + LoginState);
        Action<KongLoginState> handler = OnLoginStateChanged;
        if (handler != null)
        {
            handler(LoginState);
        }
    }
}
