/*
 * Wraps the rewarded-video ad SDK behind a lazily created singleton. Init starts the SDK, picks
 * the app key for the running platform and subscribes the event handlers. WatchAvailableVideo then
 * stores a reward callback and an analytics label and shows an ad. The SDK's events drive the
 * rest: opening an ad records that the ad tip was seen and sends a start event, and the reward
 * event sends an end event and runs the stored callback, both tagged with that label.
 */
namespace CrusadersGame
{
    using CrusadersGame.User;
    using MiniJSON;
    using UnityEngine;
    using System;
    using Engine.Core;
    using Engine.Utilities;

    public class IncentivizedAdsManager
    {
        /// <summary>
        /// Double-checked locking: the volatile field lets the unlocked null test see a finished
        /// instance, and the second test inside the lock stops two threads from both creating one.
        /// </summary>
        private static volatile IncentivizedAdsManager _instance;
        private static object _lock = new object();
        /// <summary>
        /// Prevents subscribing the handlers twice, which would make each SDK event run them twice.
        /// </summary>
        private bool eventListenersHooked = false;
        private Action callback;
        /// <summary>
        /// Label attached to analytics events. It stays "UnknownType" until the first
        /// WatchAvailableVideo call.
        /// </summary>
        private string analyticsType = "UnknownType";

        private IncentivizedAdsManager() { }

        public static IncentivizedAdsManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new IncentivizedAdsManager();
                        }
                    }
                }
                return _instance;
            }
        }

        public void Init()
        {
            Supersonic.Agent.start();


            Supersonic.Agent.validateIntegration();

            string iOS_appKey = GameSettings.IosAppAdKey;
            string android_appKey = GameSettings.AndroidAppAdKey;

            // On any platform other than Android or iOS the key stays empty.
            string appKey = string.Empty;
            if (Application.platform == RuntimePlatform.Android)
            {
                appKey = android_appKey;
            }
            if (Application.platform == RuntimePlatform.IPhonePlayer)
            {
                appKey = iOS_appKey;
            }

            string uuid = (GameSettings.UserID + "");

            Supersonic.Agent.initRewardedVideo(appKey, uuid);

            AddEventListeners();
        }

        public bool AdAvailable => Supersonic.Agent.isRewardedVideoAvailable();
        
        /// <summary>
        /// A second call returns without subscribing again. RemoveEventListeners undoes the
        /// subscriptions and clears the flag.
        /// </summary>
        public void AddEventListeners()
        {
            if (eventListenersHooked)
            {
                return;
            }

            //Platform specific events
            SupersonicEvents.onRewardedVideoInitSuccessEvent += RewardedVideoInitSuccessEvent;
            SupersonicEvents.onRewardedVideoInitFailEvent += RewardedVideoInitFailEvent;
            SupersonicEvents.onRewardedVideoAdOpenedEvent += RewardedVideoAdOpenedEvent;
            SupersonicEvents.onRewardedVideoAdRewardedEvent += RewardedVideoAdRewardedEvent;
            SupersonicEvents.onRewardedVideoAdClosedEvent += RewardedVideoAdClosedEvent;
            SupersonicEvents.onVideoAvailabilityChangedEvent += VideoAvailabilityChangedEvent;
            SupersonicEvents.onVideoStartEvent += VideoStartEvent;
            SupersonicEvents.onVideoEndEvent += VideoEndEvent;
            eventListenersHooked = true;
        }

        public void RemoveEventListeners()
        {
            if (!eventListenersHooked)
            {
                return;
            }

            SupersonicEvents.onRewardedVideoInitSuccessEvent -= RewardedVideoInitSuccessEvent;
            SupersonicEvents.onRewardedVideoInitFailEvent -= RewardedVideoInitFailEvent;
            SupersonicEvents.onRewardedVideoAdOpenedEvent -= RewardedVideoAdOpenedEvent;
            SupersonicEvents.onRewardedVideoAdRewardedEvent -= RewardedVideoAdRewardedEvent;
            SupersonicEvents.onRewardedVideoAdClosedEvent -= RewardedVideoAdClosedEvent;
            SupersonicEvents.onVideoAvailabilityChangedEvent -= VideoAvailabilityChangedEvent;
            SupersonicEvents.onVideoStartEvent -= VideoStartEvent;
            SupersonicEvents.onVideoEndEvent -= VideoEndEvent;

            eventListenersHooked = false;
        }
        
        #region Platform Specific

        #region Ad Availability
        protected void RewardedVideoInitSuccessEvent()
        {
        }

        protected void RewardedVideoInitFailEvent(SupersonicError error)
        {
            UnityEngine.Debug.Log("Init rewarded video error ");
        }

        protected void RewardedVideoAdOpenedEvent()
        {
            // Opening any ad marks the ad tip as seen.
            UserData.Instance.StatHandler.AdBonusProtipSeen = true;
            UserData.Instance.AnalyticsHandler.SendAdStartEvent(this.analyticsType);
        }

        protected void RewardedVideoAdClosedEvent()
        {            
        }

        protected void VideoAvailabilityChangedEvent(bool available)
        {
            bool isAdAvailable = available;
            UnityEngine.Debug.Log("Video Available");
        }
        #endregion

        #region Watching Ads
        /// <summary>
        /// Rewards reach the callback only through the handlers that Init subscribes. The callback
        /// and label are kept until the next call, so every reward event in between runs the same
        /// callback. The next resume is disabled before the ad is shown.
        /// </summary>
        public void WatchAvailableVideo(Action callback, string analyticsType)
        {
            this.callback = callback;
            this.analyticsType = analyticsType;

            UserData.Instance.GameRef.NextResumeDisabled = true;
            Supersonic.Agent.showRewardedVideo();
        }

        protected  void VideoStartEvent()
        {
        }

        protected void VideoEndEvent()
        {
        }

        /// <summary>
        /// The reward is delivered here rather than when the video ends. A null callback simply
        /// skips the reward.
        /// </summary>
        protected void RewardedVideoAdRewardedEvent(SupersonicPlacement ssp)
        {
            UserData.Instance.AnalyticsHandler.SendAdEndEvent(this.analyticsType);

            if (callback != null)
                callback();
        }
        #endregion Watching Ads

        #endregion

    }
}
