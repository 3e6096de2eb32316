// Stand-in for the Supersonic ads plug-in (rewarded videos): Supersonic.Agent, SupersonicEvents,
// SupersonicError, SupersonicPlacement. No video is available unless the host sets
// Supersonic.RewardedVideoAvailable; a video that is shown plays at once and reports, over the next
// two frames, opened and started, then ended, rewarded (Supersonic.RewardName/RewardAmount) and
// closed. Showing with none available reports onRewardedVideoShowFailEvent.
using System;
using UnityEngine;
using UnityEngine.Internal;

public class SupersonicError
{
    private readonly int code;
    private readonly string description;

    public SupersonicError(int errorCode, string errorDescription)
    {
        code = errorCode;
        description = errorDescription;
    }

    public int getCode() { return code; }
    public string getDescription() { return description; }

    public override string ToString()
    {
        return code + " : " + description;
    }
}

public class SupersonicPlacement
{
    private readonly string placementName;
    private readonly string rewardName;
    private readonly int rewardAmount;

    public SupersonicPlacement(string placementName, string rewardName, int rewardAmount)
    {
        this.placementName = placementName;
        this.rewardName = rewardName;
        this.rewardAmount = rewardAmount;
    }

    public string getPlacementName() { return placementName; }
    public string getRewardName() { return rewardName; }
    public int getRewardAmount() { return rewardAmount; }

    public override string ToString()
    {
        return placementName + " : " + rewardName + " : " + rewardAmount;
    }
}

/// <summary>
/// The agent below raises these events directly on the host loop, whereas the plugin's
/// SupersonicEvents receives them from the native SDK as Unity messages.
/// </summary>
public class SupersonicEvents : MonoBehaviour
{
    public static event Action onRewardedVideoInitSuccessEvent;
    public static event Action<SupersonicError> onRewardedVideoInitFailEvent;
    public static event Action onRewardedVideoAdOpenedEvent;
    public static event Action onRewardedVideoAdClosedEvent;
    public static event Action<SupersonicPlacement> onRewardedVideoAdRewardedEvent;
    public static event Action<SupersonicError> onRewardedVideoShowFailEvent;
    public static event Action<bool> onVideoAvailabilityChangedEvent;
    public static event Action onVideoStartEvent;
    public static event Action onVideoEndEvent;

    private static void Raise(Action handler)
    {
        if (handler != null)
        {
            handler();
        }
    }

    internal static void RaiseInitSuccess() { Raise(onRewardedVideoInitSuccessEvent); }
    internal static void RaiseAdOpened() { Raise(onRewardedVideoAdOpenedEvent); }
    internal static void RaiseAdClosed() { Raise(onRewardedVideoAdClosedEvent); }
    internal static void RaiseVideoStart() { Raise(onVideoStartEvent); }
    internal static void RaiseVideoEnd() { Raise(onVideoEndEvent); }

    internal static void RaiseInitFail(SupersonicError error)
    {
        Action<SupersonicError> handler = onRewardedVideoInitFailEvent;
        if (handler != null)
        {
            handler(error);
        }
    }

    internal static void RaiseShowFail(SupersonicError error)
    {
        Action<SupersonicError> handler = onRewardedVideoShowFailEvent;
        if (handler != null)
        {
            handler(error);
        }
    }

    internal static void RaiseRewarded(SupersonicPlacement placement)
    {
        Action<SupersonicPlacement> handler = onRewardedVideoAdRewardedEvent;
        if (handler != null)
        {
            handler(placement);
        }
    }

    internal static void RaiseAvailabilityChanged(bool available)
    {
        Action<bool> handler = onVideoAvailabilityChangedEvent;
        if (handler != null)
        {
            handler(available);
        }
    }
}

/// <summary>The agent behind Supersonic.Agent (the SDK's SupersonicIAgent).</summary>
public class SupersonicAgent
{
    private bool rewardedVideoInitialised;

    internal bool Initialised { get { return rewardedVideoInitialised; } }

    public void start()
    {
    }

    public void validateIntegration()
    {
        Debug.Log("Supersonic: integration checked (host stand-in)");
    }

    /// <summary>Reports init success and the current availability on the next frame.</summary>
    public void initRewardedVideo(string appKey, string userId)
    {
        // In this stub, appKey and userId are ignored and init always reports success, whereas the
        // SDK uses the app key to register with the ad network and can report
        // onRewardedVideoInitFailEvent.
        rewardedVideoInitialised = true;
        HostLoop.Post(() =>
        {
            SupersonicEvents.RaiseInitSuccess();
            SupersonicEvents.RaiseAvailabilityChanged(Supersonic.RewardedVideoAvailable);
        });
    }

    public bool isRewardedVideoAvailable()
    {
        return rewardedVideoInitialised && Supersonic.RewardedVideoAvailable;
    }

    public void showRewardedVideo()
    {
        string placementName = Supersonic.PlacementName;
        if (!isRewardedVideoAvailable())
        {
            Debug.Log("Supersonic: no rewarded video available");
            HostLoop.Post(() => SupersonicEvents.RaiseShowFail(new SupersonicError(509, "No ads to show")));
            return;
        }
        Debug.Log("Supersonic: showing rewarded video (" + placementName + ")");
        SupersonicPlacement placement = new SupersonicPlacement(placementName, Supersonic.RewardName, Supersonic.RewardAmount);
        HostLoop.Post(() =>
        {
            SupersonicEvents.RaiseAdOpened();
            SupersonicEvents.RaiseVideoStart();
            HostLoop.Post(() =>
            {
                SupersonicEvents.RaiseVideoEnd();
                SupersonicEvents.RaiseRewarded(placement);
                SupersonicEvents.RaiseAdClosed();
            });
        });
    }
}

public class Supersonic
{
    private static readonly SupersonicAgent agent = new SupersonicAgent();
    private static bool rewardedVideoAvailable;

    public static SupersonicAgent Agent { get { return agent; } }

    /// <summary>Host/test setting: whether a rewarded video is ready to show (default false).</summary>
    public static bool RewardedVideoAvailable
    {
        get { return rewardedVideoAvailable; }
        set
        {
            if (value == rewardedVideoAvailable)
            {
                return;
            }
            rewardedVideoAvailable = value;
            if (agent.Initialised)
            {
                HostLoop.Post(() => SupersonicEvents.RaiseAvailabilityChanged(value));
            }
        }
    }

    /// <summary>Host/test setting: the placement a plain showRewardedVideo() uses.</summary>
    public static string PlacementName { get; set; } = "DefaultRewardedVideo";

    /// <summary>Host/test setting: the reward reported when a video is watched.</summary>
    public static string RewardName { get; set; } = "Virtual Item";

    public static int RewardAmount { get; set; } = 1;
}
