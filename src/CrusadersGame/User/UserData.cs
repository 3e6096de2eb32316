/*
 * Keeps the player's account state in one process-wide object and handles loading it from the
 * server, merging server actions into it and saving it back. A session starts with
 * InitializeSession, which records the instance key and then loads the user details through
 * ReadUserData. ReadUserData fills the plain fields and hands the details to every registered
 * sub-handler in list order. Server actions that arrive before InitActive are queued and replayed
 * once the handlers are active. After StartGame, a timer-driven Save runs every 30 seconds and
 * sends the JSON built by GetSaveObject. The saveFailed and preventSave flags can block any
 * further saves.
 */
using CrusadersGame.Defs;
using CrusadersGame.Dialogs;
using CrusadersGame.GameScreen;
using CrusadersGame.SpecialEvent;
using Engine;
using Engine.Core;
using Engine.Data;
using Engine.Network;
using Engine.Utilities;
using MiniJSON;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CrusadersGame.User
{
	/// <summary>
	/// This class is how UserData should interact with the server. Any server communications should be
	/// done through this class, along with any special predefined getter functions that are available.
	/// 
	/// This class will also handle any saving and loading of UserData, along with other frequently
	/// used serverside calculations.
	/// </summary>
	public class UserData
	{
		// Singleton

		private static volatile UserData _instance;
		/// <summary>
		/// Guards the first creation of the singleton so two threads that both see a null instance
		/// build only one UserData.
		/// </summary>
		private static object _lock = new object();

		/// <summary>
		/// Every handler gets a back-reference to this object. EventDispatcher and
		/// ActiveCampaignData are kept outside dataHandlers, so the broadcast loops below never
		/// reach them.
		/// </summary>
		private UserData()
		{
			EventDispatcher       = new UserEventDispatcher(this);
			HeroHandler           = new UserHeroHandler(this);
			LootHandler           = new UserLootHandler(this);
			ChestHandler          = new UserChestHandler(this);
			BuffHandler           = new UserBuffHandler(this);
			StatHandler           = new UserStatHandler(this);
			AbilityHandler        = new UserAbilityHandler(this);
			FormationSaveHandler  = new UserFormationSaveHandler(this);
			DailyQuestHandler     = new UserDailyQuestHandler(this);
			MissionHandler        = new UserMissionHandler(this);
			ObjectiveHandler      = new UserObjectiveHandler(this);
			ResetHandler          = new UserResetHandler(this);
			TalentHandler         = new UserTalentHandler(this);
			SaleHandler           = new UserSaleHandler(this);
			SpecialEvents         = new UserSpecialEvents(this);
			PromotionHandler      = new UserPromotionHandler(this);
			AchievementHandler    = new UserAchievementHandler(this);
			AnalyticsHandler      = new UserAnalyticsHandler(this);
			PackageDealsHandler   = new UserPackageDealsHandler(this);
			CraftingHandler       = new UserCraftingHandler(this);

			// The order in this list is the order in which ReadData, Setup, AddSaveData,
			// SaveFinished, Update and the reset calls reach the handlers.
			dataHandlers.Add(HeroHandler);
			dataHandlers.Add(LootHandler);
			dataHandlers.Add(ChestHandler);
			dataHandlers.Add(BuffHandler);
			dataHandlers.Add(StatHandler);
			dataHandlers.Add(AbilityHandler);
			dataHandlers.Add(FormationSaveHandler);
			dataHandlers.Add(DailyQuestHandler);
			dataHandlers.Add(MissionHandler);
			dataHandlers.Add(ObjectiveHandler);
			dataHandlers.Add(ResetHandler);
			dataHandlers.Add(TalentHandler);
			dataHandlers.Add(SaleHandler);
			dataHandlers.Add(SpecialEvents);
			dataHandlers.Add(PromotionHandler);
			dataHandlers.Add(AchievementHandler);
			dataHandlers.Add(AnalyticsHandler);
			dataHandlers.Add(PackageDealsHandler);
			dataHandlers.Add(CraftingHandler);

			ActiveCampaignData = new ActiveCampaignData();
		}

		public static UserData Instance
		{
			get
			{
				// Double-checked locking: the outer test skips the lock once the instance exists,
				// and the inner test stops a second construction by a thread that waited on the
				// lock. The field is volatile so the assignment is visible across threads.
				if (_instance == null)
				{
					lock (_lock)
					{
						if (_instance == null)
						{
							_instance = new UserData();
						}
					}
				}
				return _instance;
			}
		}

		// Handlers
		public UserHeroHandler HeroHandler;
		public UserLootHandler LootHandler;
		public UserChestHandler ChestHandler;
		public UserBuffHandler BuffHandler;
		public UserStatHandler StatHandler;
		public UserAbilityHandler AbilityHandler;
		public UserFormationSaveHandler FormationSaveHandler;
		public UserDailyQuestHandler DailyQuestHandler;
		public UserMissionHandler MissionHandler;
		public UserObjectiveHandler ObjectiveHandler;
		public UserResetHandler ResetHandler;
		public UserTalentHandler TalentHandler;
		public UserSaleHandler SaleHandler;
		public UserSpecialEvents SpecialEvents;
		public UserPromotionHandler PromotionHandler;
		public UserAchievementHandler AchievementHandler;
		public UserAnalyticsHandler AnalyticsHandler;
		public UserPackageDealsHandler PackageDealsHandler;
		public UserCraftingHandler CraftingHandler;

		public UserEventDispatcher EventDispatcher;

		public ActiveCampaignData ActiveCampaignData;

		/// <summary>
		/// Handlers that receive every broadcast from this class; it is filled once in the
		/// constructor.
		/// </summary>
		private List<UserDataHandler> dataHandlers = new List<UserDataHandler>();
		/// <summary>
		/// Set on the first successful ReadUserData, so Setup runs once for the life of the
		/// singleton even when the user is reloaded.
		/// </summary>
		protected bool handlersSetup = false;

		public void AdWatched()
		{
			StatHandler.RecordAdWatched();
		}
		
		public void ResetStatHandlerForTestAccountReset()
		{
			
			dataHandlers.Remove(StatHandler);
			StatHandler = new UserStatHandler(this);
			


		}

		// References
		public Game GameRef;
		public GameData GameDataRef;

		public int LastDamageAmount = 0;

		// Widget stuff
		public bool SignedUpForNewsLetter = false;
		public bool ShownNewsletterDialog = false;
		public int LastChangelogSeen = -1;

        public string UserID = string.Empty;
        public string UnlinkedUserID = string.Empty;
		public int LastEventChestTypeID = 1;
		public int AnalyticsAreaLevel = 1;
		public int LastNewsSeen = -1;

		/// <summary>
		/// Link code state: the code, the lifetime the server reported in seconds, and the local
		/// timer second at which it was received.
		/// </summary>
		protected string linkCode = string.Empty;
		protected int linkCodeTimeLeft = 0;
		protected int linkCodeSet = 0;

        /// <summary>
        /// Filled from the "dont_show_kong_mobile_link" list in the user details, and exposed
        /// read-only through DontShowKongMobileLinkIds.
        /// </summary>
        private List<string> dontShowKongMobileLinkKongIds = new List<string>();
        public List<Dictionary<string, object>> LinkedAccounts = new List<Dictionary<string, object>>();

		public List<string> DontShowKongMobileLinkIds
		{
			get { return dontShowKongMobileLinkKongIds; }
		}

		public int LinkCodeTimeLeft
		{
			get
			{
				// An empty code means none has been received, and -1 reports that. Otherwise the
				// result is the server lifetime minus the seconds elapsed since receipt, clamped
				// at 0. For example, 600 seconds received at second 1000 and read at second 1120
				// gives 480.
				if (linkCode != string.Empty)
				{
					int now = (int)System.Math.Ceiling((double)(Engine.Utilities.Utils.GetTimer() / 1000L));
					return System.Math.Max(0, linkCodeTimeLeft - (now - linkCodeSet));
				}
				return -1;
			}
		}

		/// <summary>
		/// Server clock snapshot: serverReferenceTime is the server's time and
		/// serverReferenceTimeSet is the local NowTime when it arrived.
		/// </summary>
		protected uint serverReferenceTimeSet = 0;
		protected uint serverReferenceTime = 0;
		public uint ServerReferenceTime
		{
			get
			{
				// Extrapolates the server clock by the local time elapsed since it was set. If it
				// was set to 5000 at local time 200, reading it at local time 260 returns 5060.
				return serverReferenceTime + (Engine.Utilities.Utils.NowTime() - serverReferenceTimeSet);
			}

			set
			{
				// The local timestamp is taken in the setter, so assigning the property is the
				// only way to keep both fields consistent.
				serverReferenceTimeSet = Engine.Utilities.Utils.NowTime();
				serverReferenceTime = value;
			}
		}

		public bool ShowNewsLetterMenuItem
		{
			// All four conditions must hold: highest area above 10, not yet signed up, more than
			// 86400 seconds (one day) played, and a Kongregate build.
			get { return (ActiveCampaignData.HighestAvailableAreaLevel > 10 && !SignedUpForNewsLetter && StatHandler.SecondsPlayed > 24 * 3600 && GameSettings.IsKongregate); }
		}

		public bool ShowNewsLetterDialogAtLoad
		{
			// The menu item conditions apply, and the dialog also must not have been shown before.
			get { return (ShowNewsLetterMenuItem && !ShownNewsletterDialog); }
		}


		// Red Rubies

		private int redRubies = 0;
		private int redRubiesSpent = 0;

		public int RedRubies
		{
			get { return redRubies; }

			set { 
				// The change event fires only when the value actually differs, so assigning the
				// same amount again is silent.
				if (value != redRubies)
				{
					redRubies = value;
					EventDispatcher.FireRedRubiesChanged();
				}
			}
		}

		/// <summary>
		/// Unlike RedRubies, a change here raises no event.
		/// </summary>
		public int RedRubiesSpent
		{
			get { return redRubiesSpent; }

			set { 
				if (value != redRubiesSpent)
				{
					redRubiesSpent = value;
				}
			}
		}

		// Idols are what are commonly known as Reset Currency
        private int resetCurrency = 0;
        private int resetCurrencySpent = 0;

        /// <summary>
        /// Plain assignment with no event. ReadActions writes the backing field directly and raises
        /// FireIdolsChanged itself.
        /// </summary>
        public int ResetCurrency
        {
            get { return resetCurrency; }
            set { resetCurrency = value; }
        }

		public int ResetCurrencySpent
		{
			get { return resetCurrencySpent; }
		}

		/// <summary>
		/// Sum of idols held and idols spent, for example 30 held plus 70 spent gives 100.
		/// </summary>
		public int TotalResetCurrency
		{
			get { return resetCurrency + resetCurrencySpent; }
		}

		/// <summary>
		/// Set in ReadUserData from StatHandler.Resets after the handlers have read their data, so
		/// it is true only when no reset has been recorded.
		/// </summary>
		private bool isFirstPlaythrough = false;
		public bool IsFirstPlaythrough
		{
			get{ return isFirstPlaythrough;}
		}

		// Loading
		public bool Loaded = false;
		public bool IsNewGame = false;

		/// <summary>
		/// Key returned by the session initialization; it is passed with every user-details
		/// request.
		/// </summary>
		public long InstanceKey = 0;

		/// <summary>
		/// Becomes true in InitActive and false again in ResetActive. While it is false,
		/// ReadActions queues its input instead of applying it.
		/// </summary>
		private bool inited = false;

		// Might not be totally necessary per se since we load userdata before loading the UI, but if we change that later, then this will be useful.
		public System.Action loadCallback;
		public System.Action initializdCallback;

		/// <summary>
		/// Stores both callbacks, then asks the server to start a session. ReadInitializedData
		/// later uses the second callback to choose between a normal load and a custom
		/// continuation.
		/// </summary>
		public void InitializeSession(System.Action loadCallback, System.Action initializdCallback=null)
		{
            this.loadCallback = loadCallback;
            this.initializdCallback = initializdCallback;

            // Concatenating with string.Empty yields a string even when the setting is null.
            UserID = GameSettings.UserID + string.Empty;
            UnlinkedUserID = GameSettings.UnlinkedUserID + string.Empty;
			ServerRequests.Instance.InitializeMobileSessionCall(ReadInitializedData);
		}

		public void ReinitializeSession()
		{
			// Passing a non-null second callback makes ReadInitializedData call FetchDataAndResume
			// instead of LoadUser, so a fresh session resumes the running game rather than loading
			// from scratch.
			InitializeSession(null, FetchDataAndResume);
		}

        public void ReStartMobileSession()
        {
            // Reloads the server game data first, then opens a new session once that completes.
            GameData.Instance.LoadServerData(ReinitializeSession, true);
        }


        /// <summary>
        /// Reads the initialized data.
        /// </summary>
        /// <param name="response">Response.</param>
        private void ReadInitializedData(Dictionary<string, object> response)
		{
			// The instance key is overwritten only when the response carries one; otherwise the
			// previous key stays in use.
			if (response.ContainsKey("instance_key"))
			{
				InstanceKey = SafeRead.Long(response, "instance_key");
			}

            if (initializdCallback == null)
            {
                LoadUser();
            }
            else
            {
                Debug.Log("Should be calling initialized call back... " + initializdCallback.Method.Name);
                initializdCallback();
            }
		}
        /// <summary>
        /// Loads the user.
        /// </summary>
        private void LoadUser()
        {
            UserID = GameSettings.UserID + string.Empty;
            UnlinkedUserID = GameSettings.UnlinkedUserID + string.Empty;
            ServerRequests.Instance.GetUserDetailsCall(ReadUserData, InstanceKey);
        }

		public int UserLoadTimeSinceLastSave
		{
			get{return userLoadTimeSinceLastSave;}
		}

		/// <summary>
		/// Without a "details" dictionary in the response, nothing past the link-code,
		/// linked-accounts and chest-type reads runs. Loaded stays false and the load callback is
		/// not called.
		/// </summary>
		public void ReadUserData(Dictionary<string, object> data)
		{
			if (data == null)
			{
				return;
			}

			// Add form data to localization data
			List<string> descriptionFields = new List<string>();
			descriptionFields.Add("name");
			descriptionFields.Add("description");
			descriptionFields.Add("desc");
			descriptionFields.Add("text");
			descriptionFields.Add("requirements_text");
			descriptionFields.Add("promo_buff_title");
			descriptionFields.Add("promo_buff_desc");

			// The listed text fields in the response are copied into the localization data before
			// any handler reads them.
			CrusadersGameDataSet.LocalizeKeys(descriptionFields, data);

			Dictionary<string, object> userDetails = null;

			if (data.ContainsKey("details"))
			{
				userDetails = SafeRead.DictStrObj(data, "details");
			}

			if (data.ContainsKey("link_code"))
			{
				// The whole response is passed because LinkCodeRecieved looks for its own
				// "link_code" entry; with a null callback it only stores the code.
				LinkCodeRecieved(data, null);
			}

            if (data.ContainsKey("linked_accounts"))
            {
                LinkedAccounts = SafeRead.ListDictStrObj(data, "linked_accounts");
            }

			if (data.ContainsKey("last_event_chest_type_id"))
			{
				LastEventChestTypeID = SafeRead.Int(data, "last_event_chest_type_id");
			}

			// Read all our standard stuff
			if (userDetails != null)
			{
				if (userDetails.ContainsKey("instance_id"))
				{
					GameSettings.InstanceID = SafeRead.Long(userDetails, "instance_id");
				}

				
				if (userDetails.ContainsKey("signed_up_for_newsletter"))
				{
					SignedUpForNewsLetter = SafeRead.Bool(userDetails, "signed_up_for_newsletter");
				}

				if (userDetails.ContainsKey("shown_newsletter_dialog"))
				{
					ShownNewsletterDialog = SafeRead.Bool(userDetails, "shown_newsletter_dialog");
				}

				// Reset Currency
				if (userDetails.ContainsKey("reset_currency"))
				{
					resetCurrency = SafeRead.Int(userDetails, "reset_currency");
				}

				if (userDetails.ContainsKey("reset_currency_spent"))
				{
					resetCurrencySpent = SafeRead.Int(userDetails, "reset_currency_spent");
				}

				if (userDetails.ContainsKey("last_changelog_seen"))
				{
					LastChangelogSeen = SafeRead.Int(userDetails, "last_changelog_seen");
				}

				if (userDetails.ContainsKey("last_news_seen"))
				{
					LastNewsSeen = SafeRead.Int(userDetails, "last_news_seen");
				}

                if (userDetails.ContainsKey("dont_show_kong_mobile_link"))
                {
                    dontShowKongMobileLinkKongIds = SafeRead.ListString(userDetails, "dont_show_kong_mobile_link");
                }

				// Sales arrive at the top level of the response but are copied into the details,
				// so the handlers, which see only the details, can read them.
				if (data.ContainsKey("current_sales"))
				{
					userDetails["current_sales"] = data["current_sales"];
				}

				// Assigned through the property, so a changed ruby count raises its event during
				// the load.
				RedRubies = SafeRead.Int(userDetails, "red_rubies");
				RedRubiesSpent = SafeRead.Int(userDetails, "red_rubies_spent");

				ActiveCampaignData.SetGold(SafeRead.Double(userDetails, "gold"));

                IsNewGame = userDetails.ContainsKey("is_new_game") && (SafeRead.Int(userDetails, "is_new_game") == 1);

				// Set before the handler loop so that serverReferenceTimeSet, which is passed to
				// every ReadData, is the local time of this response.
				ServerReferenceTime = SafeRead.UInt(data, "current_time");

				UserOptions.Load(SafeRead.DictStrObj(userDetails, "options"));
				GameSettings.SetGameQuality(UserOptions.Quality);

				int areaLevel = SafeRead.Int(userDetails, "current_area");
				AnalyticsAreaLevel = areaLevel;
				int highestAvailableLevel = SafeRead.Int(userDetails, "highest_area");
				ActiveCampaignData.HighestAvailableAreaLevel = highestAvailableLevel;
	
				userLoadTimeSinceLastSave = SafeRead.Int(userDetails, "seconds_since_last_save");

				// Every handler reads its own part of the details on each load, including reloads.
				for (int i = 0; i < dataHandlers.Count; i++)
				{
					dataHandlers[i].ReadData(userDetails, serverReferenceTimeSet);
				}

				// Must come after the handler loop, because StatHandler.Resets is filled by its
				// ReadData.
				isFirstPlaythrough = (StatHandler.Resets == 0);

				// Setup runs only after the first complete read, so handlers can depend on each
				// other's loaded data, and later reloads do not repeat it.
				if (!handlersSetup)
				{
					handlersSetup = true;
					for (int i = 0; i < dataHandlers.Count; i++)
					{
						dataHandlers[i].Setup();
					}
				}

                // Uses the objective the ObjectiveHandler just read, then reactivates campaign
                // events that ReloadUser switched off.
                ActiveCampaignData.Init(ObjectiveHandler.CurrentObjective, areaLevel, highestAvailableLevel);
				ActiveCampaignData.EventDispatcher.Active = true;

				// Actions in the load response are applied now if InitActive has run, otherwise
				// queued until it does.
				ReadActions(data);
				Loaded = true;

				if (loadCallback != null)
				{
					// The field is cleared before the call, so a callback that starts another load
					// can install its own callback without it being wiped afterwards.
					System.Action callback = loadCallback;
					loadCallback = null;
					callback();
				}

			}

		}

		/// <summary>
		/// Campaign events are switched off until ReadUserData finishes the reload and turns them
		/// back on.
		/// </summary>
		public void ReloadUser(System.Action loadCallback)
		{
			ActiveCampaignData.EventDispatcher.Active = false;
			this.loadCallback = loadCallback;
			  
			LoadUser();
		}

		/// <summary>
		/// Fetches the user details for the current instance key and hands them to the running game
		/// instead of going through ReadUserData.
		/// </summary>
		public void FetchDataAndResume()
		{
            ServerRequests.Instance.GetUserDetailsCall(ResumeFromFetchedData, InstanceKey);
		}

		private void ResumeFromFetchedData(Dictionary<string, object> data)
		{


			// A null response means the request itself failed; the player sees the cannot-load
			// message and there is no retry.
			if (data == null)
			{
				if (GameRef != null)
				{
					GameRef.DisplayCannotLoadDataMessage();
				}

				return;
			} else if (data.ContainsKey("success") && !SafeRead.Bool(data,"success")){
			
				// The post-increment lets the first "success": false through, which starts a new
				// session (whose continuation fetches again) and raises the counter to 1. A second
				// failure before any success shows the cannot-load message instead.
				if (reloadAttempts++ > 0) {
					
					if (GameRef != null)
					{
						GameRef.DisplayCannotLoadDataMessage();
					}

					return;
				}
				
				ReinitializeSession();

			}else  
				if (GameRef != null)
				{
					// The retry counter is reset only on a successful fetch with a game present;
					// the game then rebuilds itself from the data.
					reloadAttempts = 0;
					GameRef.ClearAndReloadWithData(data);
				}
				else
				{
					UnityEngine.Debug.LogError("Tried to RELOAD data when there was no GameRef set on the user WTF?!");
				}
		}

		/// <summary>
		/// Runs at most once between resets. After activating every handler it replays the actions
		/// that ReadActions queued while uninitialized, in arrival order.
		/// </summary>
		public void InitActive(CrusadersGameController controller)
		{
			if (inited)
			{
				return;
			}

			for (int i = 0; i < dataHandlers.Count; i++)
			{
				dataHandlers[i].InitActive(controller);
			}

			inited = true;


            foreach (Dictionary<string, object> actionData in savedActionsData)
            {
                ReadActions(actionData);
            }
            // Emptied after the replay so the same actions are not applied again by a later
            // InitActive.
            savedActionsData.Clear();


		}

		public void UIInitialized()
		{
			for (int i = 0; i < dataHandlers.Count; i++)
			{
				dataHandlers[i].UIInitialized();
			}
		}

		// Save
		public SimpleTimer saveTimer;
		private int userLoadTimeSinceLastSave;
        private int reloadAttempts = 0;

		/// <summary>
		/// Re-enables saving and schedules the first save 5 seconds out; Save then re-arms itself
		/// every 30 seconds.
		/// </summary>
		public void StartGame()
		{
			preventSave = false;
			saveTimer = new SimpleTimer(5, Save, false);
			UnityEngine.Debug.Log("Sending Login Notifications!");
			SendLoginNotifications();
		}

		/// <summary>
		/// Deactivates handlers first (which also stops the save timer), then clears their data and
		/// blocks saving.
		/// </summary>
		public void Reset(CrusadersGameController controller)
		{
			ResetActive(controller);
			ResetData();
		}

		public void ResetActive(CrusadersGameController controller)
		{
			// Cleared so ReadActions queues again until the next InitActive.
			inited = false;

			if (saveTimer != null && saveTimer.Active)
			{
				saveTimer.Stop();
			}

			for (int i = 0; i < dataHandlers.Count; i++)
			{
				dataHandlers[i].ResetActive(controller);
			}
		}

		public void ResetData()
		{
			// Saving stays blocked after a reset until StartGame clears the flag.
			preventSave = true;

			for (int i = 0; i < dataHandlers.Count; i++)
			{
				dataHandlers[i].ResetData();
			}
		}

		// Login Notifications

		protected Dictionary<string, object> claimChestData;
		private const double previousLevelsGoldFactor = 0.1;

		public void SendLoginNotifications()
		{
			// Returning players get offline gold, XP and event-token notifications. A new game
			// instead marks the newest changelog and news as already seen.
			if (!IsNewGame)
			{
				// Compute the gold gained while away
				double goldGained = ComputeGoldGainedOverTime(UserLoadTimeSinceLastSave, false, 0, true);

				if (goldGained > 0)
				{
					if (!ActiveCampaignData.CurrentRules.AllowOfflineGold)
					{
						goldGained = 0;
					}
					UnityEngine.Debug.Log("Gold Gained while away : " + goldGained);
					// Show notification if the time elapsed is great enough
					if (UserLoadTimeSinceLastSave > 300) // 5 minutes
					{
						GameRef.GetGameScreen().UIController.NotificationManager.GoldGainedNotification(UserLoadTimeSinceLastSave, goldGained);
                    }

					if (goldGained > 0)
					{
						ActiveCampaignData.AddGold(goldGained);
					}
				}

				// Compute Xp gained while away
				int totalXpIncrease = 0;

                // Each hero's XP gain is measured as the change in EXPPoints around AddXPWhileAway
                // and summed over all heroes; totals under 5 show no notification.
                foreach (var hero in ActiveCampaignData.HeroHandler.Heroes) 
					{
						var startingXpPoints = hero.EXPPoints;

						hero.AddXPWhileAway(UserLoadTimeSinceLastSave);

						totalXpIncrease += (hero.EXPPoints - startingXpPoints);
					}

					// show notification of the xp gained
					// Show notification if the time elapsed is great enough
					if (totalXpIncrease >= 5)
					{
						
							
						GameRef.GetGameScreen().UIController.NotificationManager.XPGainedNotification(totalXpIncrease);
					}

				// compute special events tokens gained
				var switchSpecialEvent = SpecialEvents.GetActiveEvent();
				if (switchSpecialEvent != null && switchSpecialEvent.EventToken != null)
				{
					var tovestburgEvent = switchSpecialEvent;
					// LastOfflineTokens is set by the "offline_event_tokens" action in
					// ReadActions, so this shows only what an action has already recorded.
					if (tovestburgEvent.EventToken.LastOfflineTokens > 0)
					{
						var tokensGained = tovestburgEvent.EventToken.LastOfflineTokens;
						GameRef.GetGameScreen().UIController.NotificationManager.EventTokensGainedNotification(tovestburgEvent, tokensGained);
					}
				}

			}
			else
			{
				// Update changes and news seen

				var changelogs = CrusadersGameDataSet.Instance.ChangeLogDefines;
				// Sort them so we can get the newest one
				changelogs.Sort((ChangeLogDef a, ChangeLogDef b) => { return a.Timestamp.CompareTo(b.Timestamp); });

				if (changelogs.Count > 0)
				{
					SetLastChangelogSeen(changelogs[changelogs.Count - 1].ID, null);
				}

				var newsdefs = CrusadersGameDataSet.Instance.NewsDefines;
				// Sort them so we can get the newest one
				newsdefs.Sort((NewsDef a, NewsDef b) => { return a.Timestamp.CompareTo(b.Timestamp); });

				if (newsdefs.Count > 0)
				{
					SetLastNewsSeen(newsdefs[newsdefs.Count - 1].ID, null);
				}
			}

			// When chest compensation data is present, its dialog is opened as part of the login
			// sequence.
			if (claimChestData != null)
			{
				ChestHandler.ShowChestCompensationDialog(claimChestData);
			}

			// Signals listeners that loading is complete, then applies the saved sound and music
			// options.
			EventDispatcher.FireUserLoadedFinal();
			
			SoundPlayer.Instance.Muted = !UserOptions.Sound;
			if (!UserOptions.Music)
			{
				SoundPlayer.Instance.BGMusic.Stop();
			}
		}

		public void ReloadUser(Dictionary<string, object> data)
		{

		}

		/// <summary>
		/// Only ever turns chat on; a false answer leaves the existing option unchanged.
		/// </summary>
		public void ChatPopupCallback(bool chat)
		{
			if (chat)
			{
				UserOptions.ChatEnabled = chat;
			}
		}

		// Read actions from the server response.
        private List<Dictionary<string, object>> savedActionsData = new List<Dictionary<string, object>>();

        /// <summary>
        /// Reads the actions.
        /// </summary>
        /// <param name="details">Details.</param>
		public void ReadActions(Dictionary<string, object> details)
        {
			// Each call either queues the whole response or applies its "actions" list. Unknown or
			// missing action names are skipped without error.
			if (details == null)
            {
				return;
			}

			if (!inited)
            {
				savedActionsData.Add(details);
				return;
			}

			if (details.ContainsKey("actions"))
            {
				List<Dictionary<string, object>> actions = SafeRead.ListDictStrObj(details, "actions");

				// The normal (type 1) and rare (type 2) counts are applied before the action list,
				// so a later "update_chest_count" for the same type takes precedence.
				if (details.ContainsKey("normal_chests_remaining"))
                {
					ChestHandler.SetChestCount(1, SafeRead.Int(details, "normal_chests_remaining"));
				}

				if (details.ContainsKey("rare_chests_remaining"))
                {
					ChestHandler.SetChestCount(2, SafeRead.Int(details, "rare_chests_remaining"));
				}

				for (int i = 0; i < actions.Count; i++)
                {
					Dictionary<string, object> action = actions[i];
					string actionName = SafeRead.GetString(action, "action");

					if (actionName == null)
                    {
						continue;
					}

					switch (actionName)
                    {
						case "update_chest_count":
							int chestTypeId = SafeRead.Int(action, "chest_type_id");
							int chestCount = SafeRead.Int(action, "count");
							ChestHandler.SetChestCount(chestTypeId, chestCount);
							break;

						// These two survey actions are recognized and deliberately ignored.
						case "show_buff_survey":
						break;

						case "show_external_survey":
						break;

						case "display_ticket":
							GameRef.GetGameScreen().ShowNewTicketIndicator(SafeRead.Int(action, "last_update_time"));

							if (action.ContainsKey("show_dialog"))
							{
								// The dialog's callback receives the player's choice;
								// ShowSupportPage opens the support page only for a true answer.
								GameDialogs.Instance.ShowPrettyMessageBox("You have a new response to your support ticket waiting to be read!", "Read Now", "Wait", ShowSupportPage);
							}

							break;

						case "update_idols":
							// Written to the field directly, so the ResetCurrency setter is
							// bypassed and the event and display refresh are raised here.
							resetCurrency = SafeRead.Int(action, "value");
							EventDispatcher.FireIdolsChanged();
							ActiveCampaignData.DisplayValuesUpdated(true);
							break;

						case "update_idols_spent":
							resetCurrencySpent = SafeRead.Int(action, "value");
							EventDispatcher.FireIdolsChanged();
							ActiveCampaignData.DisplayValuesUpdated(true);
							break;

						case "update_free_talent_respecs":
							var freeRespecs = SafeRead.Int(action, "value");
							TalentHandler.UpdateFreeRespecs(freeRespecs);							
							break;
						case "offline_event_tokens":
							var tokensToAdd = SafeRead.Int(action, "added");
							var totalTokens = SafeRead.Int(action, "amount");
							var eventVH = SpecialEvents.GetActiveEvent();

							if (eventVH != null && eventVH.EventToken != null)
							{
								eventVH.EventToken.LastOfflineTokens = tokensToAdd;
								// The server sends the total, and only the difference from the
								// displayed count is added, so the display ends equal to the
								// total. For example, 40 displayed and an amount of 55 adds 15.
								eventVH.EventToken.AddTokens(totalTokens - eventVH.EventToken.DisplayCount);
							}
							break;
						case "remove_event_tokens":
							var eventId = SafeRead.Int(action, "event_id");
							var eventToEdit = SpecialEvents.GetEvent(eventId);

							if (eventToEdit != null && eventToEdit.EventToken != null)
							{
								eventToEdit.EventToken.RemoveTokens(SafeRead.Int(action, "removed"));
							}
							break;
						case "update_stat":
							// The raw value is passed through uncast; the dictionary indexer
							// throws if the action has no "value" key.
							StatHandler.UpdateStatByStatKey(SafeRead.GetString(action, "stat"), action["value"]);
							break;
						case "update_stats":
							StatHandler.UpdateStatsByStatKey(SafeRead.DictStrObj(action, "stats"));
							break;


						case "update_objective_status":
							ObjectiveHandler.UpdateObjectiveStatusData(action);
							break;

						case "update_level_req_per_idol":
							ResetHandler.LevelsPerResetCurrency = SafeRead.Int(action, "req");
							break;

						case "mission_rewards":
							MissionHandler.HandleMissionRewards(action);
							break;

						case "injured_hero":
							ActiveCampaignData.HeroHandler.InjureHero(action);
							break;

						case "change_active_buff_effect":
							int buffId = SafeRead.Int(action, "buff_id");
							// The effect string is replaced and the buff reapplied only when the
							// id matches a currently active buff.
							BuffDef buff = BuffHandler.GetActiveBuff(buffId, false);

							if (buff != null)
							{
								buff.UserEffectString = SafeRead.GetString(action, "effect_string");
								BuffHandler.ReapplyBuff(buffId);
							}
							break;
					}
				}
			}
		}

		protected void ShowSupportPage(bool show)
		{
			if (show)
			{
				GameRef.OpenSupportURL();
			}
		}

		/// <summary>
		/// Gold is the idle rate multiplied by time, rounded. On login, each area gained beyond the
		/// load-time highest area first takes 40 seconds at a tenth of the rate. For example, a
		/// rate of 10, 1000 seconds and 5 such areas: 200 seconds give round(200*10*0.1) = 200, the
		/// remaining 800 seconds give 8000, total 8200.
		/// </summary>
		public double ComputeGoldGainedOverTime(double time, bool includeBuffs = true, int minLevel = 0, bool isLogin = false)
		{
			Debug.Log("Calculating gold gained while away!");

			double goldGained = 0;
			Debug.Log("Calculating gold gained while away! start:" + goldGained);

			var goldPerSecond = ActiveCampaignData.CalculateIdleGoldRate(minLevel, includeBuffs);

			// calculate added gold for all areas we skipped over
			if (isLogin)
			{
				// Areas beyond the highest one available at load time; only a positive difference
				// takes time away from the normal rate.
				var areaDif = ActiveCampaignData.CurrentAreaLevel - ActiveCampaignData.LoadTimeHighestAvailableAreaLevel;
				if (areaDif > 0) {
					double timeRequiredForGold = areaDif * 40d;
					goldGained += System.Math.Round(timeRequiredForGold * goldPerSecond * previousLevelsGoldFactor);
					time -= timeRequiredForGold;
				}
			}
			Debug.Log("Calculating gold gained while away! time:" + time + " gold rate" + goldPerSecond + " total at this point " + goldGained);
			goldGained += System.Math.Round(goldPerSecond * time);
			Debug.Log("Calculating gold gained while away! end:" + goldGained);
			
			return goldGained;
		}

		/**
		 * Prevents saving. Used when an objective notifying a limit is created,
		 * or when something occurs which would cause there to be a problem with the user's data.
		 **/
		protected bool preventSave = false;

		public bool PreventSave
		{
			get { return preventSave; }
			set { preventSave = value; }
		}

		/**
		 * Called externally when saving needs to be done. Will save everything marked as dirty.
		 **/
		public bool isDirty = false;
		protected bool saveFailed = false;
		private int skippedSaves = 0;
		private System.Action<bool> forceSaveCallback;

		/// <summary>
		/// No save is sent before the game has started, after a failed save or while saving is prevented.
		/// </summary>
		private bool SaveBlocked
		{
			// True when there is no game, it has not started, a save has failed, or saving is
			// prevented; any one of these suppresses every save request.
			get { return GameRef == null || !GameRef.GameStarted || saveFailed || preventSave; }
		}

		public void MakeSaveCall(string saveJSONString, System.Action<Dictionary<string, object>> callback)
		{
			if (SaveBlocked)
			{
				return;
			}

			// The indicator is hidden in SaveCallCompleted when the response returns, before the
			// caller's callback runs.
			GameRef.GetGameScreen().UIController.ShowSaveIndicator();

			// The request carries an MD5 of the JSON with a fixed suffix appended, alongside the
			// JSON itself.
			string hash = Engine.Utilities.Utils.md5(saveJSONString + "SAVE_HASH_SALT");

            ServerRequests.Instance.SaveUserDetailsCall(saveJSONString, hash, (details) =>
			{
				SaveCallCompleted(details, callback);
			});
		}

		protected void SaveCallCompleted(Dictionary<string, object> details, System.Action<Dictionary<string, object>> callback)
		{
			GameRef.GetGameScreen().UIController.HideSaveIndicator();

			if (callback != null)
			{
				callback(details);
			}

		}

		/// <summary>
		/// Skipped while a chest-add call is pending or a reset is in progress. Otherwise a save is
		/// sent when data is dirty or when more than 12 ticks were skipped. At 30 seconds per tick,
		/// an idle player still saves about every 390 seconds.
		/// </summary>
		public void Save()
		{
			// Clears any pending force-save callback, so the response to this periodic save
			// reports to no caller.
			forceSaveCallback = null;
			if (!ChestHandler.WaitingForAddChestCall && !ResetHandler.Resetting)
			{
				if (isDirty || skippedSaves > 12)
				{
					skippedSaves = 0;
					// Null if there's a serialization failure
					string saveData = GetSaveJSON();
					if (saveData != null)
					{
						showSaveErrorBox = false;

						MakeSaveCall(saveData, Saved);
					}

					// Raised whenever a send was attempted, even if serialization returned null
					// and nothing was sent.
					EventDispatcher.FireSaveStarted();
				}
				else
				{
					skippedSaves++;
				}
			}
			else
			{
				skippedSaves++;
			}

			// Always re-arms a 30-second timer, whether or not anything was sent.
			saveTimer = new SimpleTimer(30, Save, false);
		}

		/// <summary>
		/// Builds the full save (includeAll) immediately and reports the outcome to the callback:
		/// false on serialization failure or when saves are blocked, otherwise the result passed on
		/// by Saved. During a reset it returns without calling the callback.
		/// </summary>
		public void ForceSave(System.Action<bool> callback = null, bool showErrorBox = false)
		{
			if (!ResetHandler.Resetting)
			{
				// Null if there's a serialization failure
				string saveData = GetSaveJSON(showErrorBox, true);

				if (saveData == null && showErrorBox)
				{
					SaveFailed();
				}

				if (saveData == null)
				{
					if (callback != null)
					{
						callback(false);
					}
					return;
				}

				if (SaveBlocked)
				{
					if (callback != null)
					{
						callback(false);
					}
					return;
				}

				// Stored so Saved can report the result. A periodic Save that starts before the
				// response arrives clears it.
				forceSaveCallback = callback;
				showSaveErrorBox = showErrorBox;
				MakeSaveCall(saveData, Saved);
			}
		}

		public void Saved(Dictionary<string, object> details)
		{
			// Captured and cleared first, so callback code that starts another save cannot have
			// its own callback consumed by this response.
			System.Action<bool> capturedCallback = forceSaveCallback;
			forceSaveCallback = null;

			// A null response counts as a failed save; the failure dialog appears only if the
			// triggering call asked for it.
			if (details == null)
			{
				if (showSaveErrorBox)
				{
					SaveFailed();
				}
				if (capturedCallback != null)
				{
					capturedCallback(false);
				}
				return;
			}

			// Only a successful save clears the dirty flag and lets each handler react to the
			// server's reply, before the caller is told true.
			isDirty = false;
			EventDispatcher.FireSaveFinished();

			for (int i = 0; i < dataHandlers.Count; i++)
			{
				dataHandlers[i].SaveFinished(details);
			}

			if (capturedCallback != null)
			{
				capturedCallback(true);
			}

			// Save responses can carry server actions, which are applied (or queued) like those
			// from a load.
			ReadActions(details);
		}

		public void SaveFailed()
		{
			// The dialog appears only for the first failure. The flag then blocks every later save
			// through SaveBlocked, and no method here clears it.
			if (!saveFailed)
			{
				GameDialogs.Instance.ShowPrettyMessageBox("There was a problem connecting with the server. Please reload the game to avoid losing any future progress.", string.Empty, string.Empty, null, null);
			}

			saveFailed = true;
		}

		protected Dictionary<string, object> currentSaveObject;
		protected Dictionary<string, object> lastSaveObject;

		/// <summary>
		/// Returns null and, if asked, triggers SaveFailed when the save object cannot be built;
		/// includeAll is passed through to every handler.
		/// </summary>
		public string GetSaveJSON(bool showErrorBox = true, bool includeAll = false)
		{
			Dictionary<string, object> obj = GetSaveObject(includeAll);

			if (obj == null)
			{
				if (showErrorBox)
				{
					SaveFailed();
				}
				return null;
			}

			return Json.Serialize(obj);
		}

		/// <summary>
		/// Returns null when there is no campaign definition or when anything inside throws;
		/// callers treat null as a serialization failure.
		/// </summary>
		protected Dictionary<string, object> GetSaveObject(bool includeAll = false)
		{
			try
			{
				Dictionary<string, object> obj = new Dictionary<string, object>();
				obj.Add("achievements", new List<Dictionary<string, object>>());

				var campaignData = ActiveCampaignData.CampaignDef;

				if (campaignData != null)
				{

					int highestLevel = ActiveCampaignData.HighestAvailableAreaLevel;

					obj.Add("current_area", ActiveCampaignData.CurrentAreaLevel);
					obj.Add("highest_area", highestLevel);

					// Keeps the campaign stat at one less than the highest available area when
					// that area is higher. For example, highest area 15 with a stat of 12 sets the
					// stat to 14.
					if (highestLevel > StatHandler.HighestAreaCompletedEverThisCampaign)
					{
						StatHandler.HighestAreaCompletedEverThisCampaign = highestLevel - 1;
					}

					// Gold is written as a string rather than as a JSON number.
					obj.Add("gold", "" + ActiveCampaignData.Gold);
					obj.Add("options", UserOptions.GetSaveData());

					Dictionary<string, object> adWatchSaveData = StatHandler.GetAdWatchSaveData();
					if (adWatchSaveData != null)
					{
						obj.Add("ad_watch_save_data", adWatchSaveData);
					}

					// Every handler appends its own keys to the shared dictionary, in list order.
					for (int i = 0; i < dataHandlers.Count; i++)
					{
						dataHandlers[i].AddSaveData(obj, includeAll);
					}

					return obj;
				}
			}
			catch (Exception)
			{
			}
			return null;
		}

		/// <summary>
		/// Forwards each frame's elapsed time and pause state to every handler.
		/// </summary>
		public void Update(float timeElapsed, bool paused)
		{
			for (int i = 0; i < dataHandlers.Count; i++)
			{
				dataHandlers[i].Update(timeElapsed, paused);
			}
		}

		private static int MAXCLICKSPERSECOND = 30;
		private float lastClickTime = -1;

		/// <summary>
		/// Fails a click that comes within 1/30 second (about 33 ms) of the previous one; the first
		/// click always passes. The timer is read as milliseconds, so a click 20 ms after the last
		/// gives 0.02 s and fails.
		/// </summary>
		public bool CheckClicksPerSecond()
		{
			bool pass = true;

			float time = Engine.Utilities.Utils.GetTimer();
			float clickDeltaTimeInSeconds = (time - lastClickTime) / 1000f;
			if ((lastClickTime != -1) && clickDeltaTimeInSeconds < (1.0 / MAXCLICKSPERSECOND))
			{
				pass = false;
			}

			// Updated on failed clicks too, so sustained rapid clicking keeps failing until a gap
			// of at least 1/30 second appears.
			lastClickTime = time;

			return pass;
		}

		public void SetLastNewsSeen(int lastNewsId, RequestResponse callback)
		{
			// The local value changes immediately, and the server is told separately; the callback
			// may be null.
			this.LastNewsSeen = lastNewsId;
			ServerRequests.Instance.SetLastNewsSeen(lastNewsId, callback);

		}

		public void SetLastChangelogSeen(int lastChangelogId, RequestResponse callback = null)
		{
			this.LastChangelogSeen = lastChangelogId;
			ServerRequests.Instance.SetLastChangelogSeen(lastChangelogId, callback);

		}

		private float secondTick = 1.0f;

        public void SubmitNewsletterEmail(string email, RequestResponse callback)
        {

            ServerRequests.Instance.SubmitNewsletterEmail(email, (details) =>
            {

                NewsletterCallback(details, callback);
            });
        }

        /// <summary>
        /// Marks the player as signed up whatever the response contains, then calls the callback,
        /// which must not be null.
        /// </summary>
        public void NewsletterCallback(Dictionary<string, object> details, RequestResponse callback)
        {
            SignedUpForNewsLetter = true;
            EventDispatcher.FireNewsletterSignup();
            callback(details);
        }

        /// <summary>
        /// The first detection blocks saving and tells the player to reload; later calls do
        /// nothing.
        /// </summary>
        public void BadValuesDetected()
        {
            if (!preventSave)
            {
                preventSave = true;
				GameDialogs.Instance.ShowPrettyMessageBox("Uh oh! Looks like something went wrong with the game! Please reload.", string.Empty, string.Empty, null, null);
            }

        }



		public void GetLinkCode(System.Action<string, int> callback, bool createIfNotFound)
		{
			ServerRequests.Instance.GetLinkCode(createIfNotFound, (details) =>
			{
                LinkCodeRecieved(details, callback);
			});
		}

        /// <summary>
        /// Reads the nested "link_code" dictionary and records when it was received, in whole
        /// seconds of the local timer. The callback receives an empty code and the remaining time
        /// derived from LinkCodeTimeLeft when no code was present.
        /// </summary>
        protected void LinkCodeRecieved(Dictionary<string, object> details, System.Action<string, int> callback)
        {
            string code = string.Empty;

            if (details != null && details.ContainsKey("link_code"))
            {
                var codeObj = SafeRead.DictStrObj(details, "link_code");
                code = SafeRead.GetString(codeObj, "code");
                linkCode = code ?? string.Empty;
                linkCodeTimeLeft = SafeRead.Int(codeObj, "seconds_left");
                linkCodeSet = (int)System.Math.Floor(Engine.Utilities.Utils.GetTimer() / 1000d);
            }

            if (callback != null)
            {
                callback(code, LinkCodeTimeLeft);
            }
        }

        public void LinkAccount(string linkCode)
        {
            // Saving is blocked from the moment linking starts; both result dialogs ask the player
            // to reload.
            preventSave = true;
            ServerRequests.Instance.LinkAccount(linkCode, LinkAccountCallback);
        }

        protected void LinkAccountCallback(Dictionary<string, object> details)
        {
            bool okay = false;

            if (details != null)
            {
                okay = SafeRead.Bool(details, "okay");
                if (okay)
                {
                    GameDialogs.Instance.ShowPrettyMessageBox("Accounts successfully Linked!\n\nPlease restart/reload the game to Continue.", string.Empty, string.Empty, null, null);
                }
            }

            if (!okay)
            {
				GameDialogs.Instance.ShowPrettyMessageBox("An error occurred with Linking.\n\nPlease restart/reload the game.", string.Empty, string.Empty, null, null);
            }
        }

		private Engine.Utilities.SimpleTween hideSavePopupTween;

		/// <summary>
		/// Controls whether a failed save response shows the dialog. Save sets it to false and
		/// ForceSave sets it from its argument.
		/// </summary>
		public bool showSaveErrorBox = true;

	}
}
