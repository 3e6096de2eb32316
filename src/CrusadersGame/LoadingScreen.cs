/*
 * Shows the splash screen, drives the start-up loading chain and advances a progress bar as it
 * goes. Update loads one local sprite sheet per frame; when none remain, game definitions load
 * locally and then from a chosen server. A permission check follows and, for device users, a wait
 * for the Kong login. Login waits on social sign-in on mobile, then the user session starts, the
 * current area's background is preloaded and, after a short delay, the callback given to
 * BeginLoading runs. Each stage starts the next from its own callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Engine.GameScreenController;
using Engine.Display;
using Engine.Dialogs;
using Engine.Data;

using CrusadersGame.User;
using Engine.Utilities;
using Engine;

using Engine.Core;
using CrusadersGame.GameScreen;
using CrusadersGame.Defs;

using UnityEngine.SocialPlatforms;
using UnityEngine;

using CrusadersGame.Payments;

using CrusadersGame.Kong;

using Engine.UserLogin;
using CrusadersGame.GameScreen.UIComponents;

namespace CrusadersGame
{
	public class LoadingScreen : Engine.GameScreenController.GameScreen
	{
		private DrawableButton supportButton;

		private Drawable devServerText = new Drawable();
		private Drawable loadingText = new Drawable();

		private Drawable title = new Drawable("LoadScreen_Crusaders");
		
		private Drawable background = new Drawable("SplashBackground");
		private Drawable codename = new Drawable("CodenameLogo");
		private Drawable userIDText = new Drawable();
		private Drawable userID = new Drawable();

		/// <summary>
		/// The bar's denominator is 130. A typical run reaches 40 from the four local sheets, 40
		/// from the definitions ramp, and 10 each from LoadUser, PreloadGraphics, one background
		/// preload and Complete, giving 120/130, about 0.92, when the game starts.
		/// </summary>
		LoadingScreenProgressBar progressBar = new LoadingScreenProgressBar(300);
		private int loadingProgressStates = 130;

		/// <summary>
		/// Maps sprite sheet names to the flag passed as LoadFromResource's second argument; Update
		/// drains one entry per frame.
		/// </summary>
		private Dictionary<string, bool> LocalResourcesToLoad = new Dictionary<string, bool>();
		
		List<int> preloadGraphicIDs = new List<int>();
		List<string> graphicNames = new List<string>();

		private Action loadingComplete;

		private GameUser gameUser;
		/// <summary>
		/// This flag and loadUserReady form a two-way gate: whichever of social sign-in and the
		/// Kong check finishes last starts LoadGameUser.
		/// </summary>
		private bool socialUserAuthenticationDone;
		private bool loadUserReady;
		
		public LoadingScreen(Game parentGame,
			                 ScreenController screenController)
		{
			this.screenController = screenController;
			this.parentGame = parentGame;
			
			
			addChild(background);
			addChild(title);
			addChild(codename);
			addChild(progressBar);
			addChild(loadingText);

			if (GameSettings.ADMIN)
			{
				devServerText.TextAreaWidth = GameSettings.ScreenWidth;
				devServerText.Y = 20;
				devServerText.SetText(GameSettings.WebRoot + "\n***** GAME POINTS AT DEV - DO NOT SHIP! *****", "Grobold26", "center");
				addChild(devServerText);
			}

			// Language IDs 2 to 5 replace the two loading strings; any other ID keeps the English
			// defaults set at their declarations.
			switch (GameSettings.LanguageID)
			{
			case 2:
				loadingString = "Laden";
				loadingDefinitionsString = "Laden Definitionen";
				break;
			case 3:
				loadingString = "Загрузка";
				loadingDefinitionsString = "Загрузка Определения";
				break;
			case 4:
				loadingString = "Chargement";
				loadingDefinitionsString = "Définitions de chargement";
				break;
			case 5:
				loadingString = "Carregando";
				loadingDefinitionsString = "Carregando Definições";
				break;
			}
		}

		protected void AddSupportButton()
		{
			string supportText = CrusadersGameDataSet.Instance.GetTextDefineByKey("get_support_button_text");

			supportButton = new DrawableButton("UI_GenericGreenButton", string.Empty);
			
			addChild(supportButton);

			supportButton.SetButtonText(supportText, "Grobold14", "left");

			supportButton.OnClick = SupportClicked;
			
			// Placed 5 units in from the bottom-right corner, using the width and height from the
			// latest Resize.
			supportButton.X = width - supportButton.Width - 5;
			supportButton.Y = height - supportButton.Height - 5;
		}

		protected void AddUserID()
		{
			addChild(userID);
			userID.SetText(string.Empty + gameUser.ID, "Verdana12", "left");
			userID.X = 0;
			userID.Y = height - userID.TextHeight;
			userID.Tint = new Color(0.2f, 0.2f, 0.2f);
		}

		private void SupportClicked()
		{
			Application.OpenURL(gameUser.GetSupportUrl());
		}

		public void BeginLoading(GameUser gameUser, Action loadingComplete)
		{
			this.gameUser = gameUser;
			// Only mobile players sign in to the social platform; elsewhere sign-in counts as done
			// at once.
			if (Application.platform == RuntimePlatform.IPhonePlayer || 
			    Application.platform == RuntimePlatform.Android)
			{
				// Calls AuthenticateFailed after 10 seconds; that call does nothing if sign-in has
				// already reported.
				SimpleTimer failTimer = new SimpleTimer(10,
					AuthenticateFailed,
					false);		
				Social.localUser.Authenticate(SocialUserAuthenticated);
			}
			else
			{
				socialUserAuthenticationDone = true;
			}
			this.loadingComplete = loadingComplete;
			LoadGraphics();
		}
		
		private void AuthenticateFailed()
		{
			if (socialUserAuthenticationDone)
				return;
				
			DialogManager.Instance.ShowMessageBox("Game Center Authentication Timed-Out!\nPlease log out and then back in to"
				+ " the Game Center from your device settings.", "Ok", "Sure", null, 400, 200);
			SocialUserAuthenticated(false);
		}
	
		
		private void SocialUserAuthenticated(bool success)
		{
			// Captured before the flag is set, so only the first report, from the platform or the
			// timeout, can start LoadGameUser; a later report sees it as done and does nothing.
			bool authAlreadyDone = socialUserAuthenticationDone;
			GameSettings.SocialLocalUserId = Social.localUser.id;
		
			if (success)
			{					
				GameSettings.SocialLocalUserId = Social.localUser.id;
				Social.LoadAchievements(ProcessLoadedAchievements);
				socialUserAuthenticationDone = true;
			}
			else
			{
				socialUserAuthenticationDone = true;
			}
			if (!authAlreadyDone && socialUserAuthenticationDone && loadUserReady && !loadingGameUser)
			{
				LoadGameUser();
			}
		}

			
		private void SocialNotificationClosed(bool success)
		{
		}
		
		private void ProcessLoadedAchievements(IAchievement[] achievements)
		{
			
		}

		public void LoadGraphics()
		{
			LocalResourcesToLoad.Add("CrusadersUI", false);
			LocalResourcesToLoad.Add("UIPeter", false);				
			LocalResourcesToLoad.Add("iconSheet", true);
			LocalResourcesToLoad.Add("VisualEffects", true);
		}
		
		public void LoadNextGraphic()
		{
			string nextRemove = string.Empty;
			// Takes only the first entry and breaks; the key is removed after the loop, so the
			// dictionary is unchanged while it is being enumerated.
			foreach(KeyValuePair<string, bool> definition in LocalResourcesToLoad)
			{
				GraphicFactory.Instance.LoadFromResource<SpriteSheetLoader>(definition.Key, definition.Value, true);
				nextRemove = definition.Key;
				loadingProgress += 10;
				SetLoadingText(loadingString + ": " + nextRemove);
				break;
			}
			if (nextRemove != string.Empty)
				LocalResourcesToLoad.Remove(nextRemove);
			
			// Once the last sheet is removed, definitions load; the loadingDefinitions flag keeps
			// this to a single start.
			if (LocalResourcesToLoad.Count == 0)
			{
				LoadDefinitions();
			}

		}
		
		/// <summary>
		/// Runs after the server definitions load; the permission check's callback moves on to the
		/// Kong check.
		/// </summary>
		private void CheckPermissions()
		{
			AddSupportButton();
			
			PermissionsManager.PermissionRequest request = new PermissionsManager.PermissionRequest
				{
					Permissions = 
					new List<string>
					{
						PermissionsPluginInterface.Permission_READ_PHONE_STATE
					},
					DescTextKey = "permissions_description_phone",
					RisksTextKey = "permissions_risks_phone"
				};
			PermissionsManager.Instance.CheckForPermissions(request,
			                                                CheckKong);
		}
		
		private void CheckKong()
		{
			// Only device users wait for the Kong API; any other user type logs in directly.
			if (gameUser is DeviceUser)
			{
				KongAccountLinkHandler.Log("DeviceUser, checking kong");
				KongAccountLinkHandler.Instance.WaitForKongAPI(KongReady);
			}
			else
			{
				LoadGameUser();
			}
		}
		
		private void KongReady(KongregateGameObject kong)
		{
			if (kong == null)
			{
				LoadGameUser();
				return;
			}
			
			// A null object or a failed login goes straight to login without Kong; Waiting
			// subscribes for the next state change; any other state is handled at once.
			if (kong.LoginState == KongLoginState.Failed)
			{
				LoadGameUser();
			}
			else if (kong.LoginState == KongLoginState.Waiting)
			{
				KongAccountLinkHandler.Log("LoadingScreen: waiting for api");
				kong.OnLoginStateChanged += KongLoginChanged;
			}
			else
			{
				KongLoginChanged(kong.LoginState);
			}
		}
		
		private void KongLoginChanged(KongLoginState state)
		{
			KongAccountLinkHandler.Log("LoadingScreen: kong login state: " + state);
			KongregateGameObject kong = KongAccountLinkHandler.Instance.Kong;
			
			if (kong != null)
			{
				// Unsubscribed first, so each state change is handled once; if the handler has no
				// Kong object, nothing happens and login does not start from here.
				kong.OnLoginStateChanged -= KongLoginChanged;
				
				// A signed-in Kong user overrides the device user's identity with its ID and token
				// before login.
				if (kong.LoginState == KongLoginState.User && gameUser is DeviceUser)
				{
					KongAccountLinkHandler.Log("LoadingScreen: device user override with kong user id " + kong.UserID);
					DeviceUser devUser = (DeviceUser)gameUser;
					devUser.SetKongOverride(kong.UserID, kong.AuthToken);
				}
				
				LoadGameUser();
			}
		}

		public void TogglePause(bool pause)
		{
			// Resuming while login is in progress calls SetLoggedInUser again.
			if (loadingGameUser && !pause)
			{
				LoginManager.Instance.SetLoggedInUser(gameUser);
			}
		}

		private bool loadingGameUser;
		
		public void LoadGameUser()
		{
			loadUserReady = true;
			// Records the request and waits; SocialUserAuthenticated calls back in once sign-in
			// finishes.
			if (!socialUserAuthenticationDone)
			{
				return;
			}
			
			loadingGameUser = true;

			SetLoadingText(CrusadersGameDataSet.Instance.GetTextDefineByKey("connecting_to_server"));
			
			// Subscribed before SetLoggedInUser, so the change is heard even if it is raised at
			// once; UserLoggedIn unsubscribes.
			LoginManager.Instance.LogginChanged += UserLoggedIn;
			LoginManager.Instance.SetLoggedInUser(gameUser);
		}
		
		private void UserLoggedIn(GameUser e)
		{
			LoginManager.Instance.LogginChanged -= UserLoggedIn;
			
			loadingGameUser = false;
			// Each manager is started in its own try block, so a failure in one is logged and
			// loading continues.
			try
			{
				IncentivizedAdsManager.Instance.Init();
			}
			catch (Exception ex)
			{
				Debug.Log("InitException: IncentivizedAdsManager:\n" + ex.StackTrace);
			}
			try
			{
				MobileNotificationsManager.Instance.Init();
			}
			catch (Exception ex) 
			{
				Debug.Log("InitException: MobileNotificationsManager:\n" + ex.StackTrace);
			}

			LoadUser();
			AddUserID();
		}
		
		private bool loadingDefinitions;

		
		public void LoadDefinitions()
		{
			// Guards against a second start; LoadUser clears the flag once definitions are done.
			if (loadingDefinitions)
				return;
			
			loadingDefinitions = true;
			
			SetLoadingText(loadingDefinitionsString);

			GameData.Instance.LoadLocalData();
			ServerRequestsEngine.Instance.SelectPlayServerForDefinitions(ContinueDefinitions);
		}
		
		private void ContinueDefinitions()
		{
			GameData.Instance.LoadServerData(CheckPermissions);
		}
		string loadingString = "Loading";
		string loadingDefinitionsString = "Loading Game Definitions";

		public void LoadUser()
		{
			// Sets the definitions share of the bar to its 40 cap even if the ramp had not reached
			// it.
			loadingDefinitionsProgress = 40;
			loadingDefinitions = false;

			SetLoadingText(CrusadersGameDataSet.Instance.GetTextDefineByKey("loading_user_account"));
			loadingProgress += 10;
			
			UserData.Instance.InitializeSession(PreloadGraphics);
		}

		public void PreloadGraphics()
		{
			SetLoadingText(CrusadersGameDataSet.Instance.GetTextDefineByKey("loading_background_graphics"));
			loadingProgress += 10;
			
			// With no current area, no graphic is queued and PreloadNextGraphic goes straight to
			// Complete.
			if (UserData.Instance.ActiveCampaignData.CurrentArea != null)
			{
				int currentBackgroundID = UserData.Instance.ActiveCampaignData.CurrentArea.AreaDef.Graphic;
				preloadGraphicIDs.Add(currentBackgroundID);
				graphicNames.Add("Background Graphics");
			}
			
			PreloadNextGraphic();
		}
		
		protected void PreloadNextGraphic()
		{
			// The ID and name lists are kept in step and consumed from the front; when each
			// graphic loads, its handler destroys the temporary drawable and loads the next one.
			if (preloadGraphicIDs.Count > 0)
			{
				int preloadGraphic = preloadGraphicIDs[0];
				preloadGraphicIDs.RemoveAt(0);
				
				string name = graphicNames[0];
				graphicNames.RemoveAt(0);
				
				loadingProgress += 10;
				SetLoadingText("Loading: " + name);

			    Drawable graphicPreloader = new Drawable();
				graphicPreloader.OnGraphicLoaded += GraphicPreloaded;
				graphicPreloader.LoadFromGraphicID(preloadGraphic, -1, -1);
			}
			else
			{
				Complete();
			}
		}
		
		protected void GraphicPreloaded(Drawable d)
		{
			d.OnGraphicLoaded -= GraphicPreloaded;
			d.Destroy();
			PreloadNextGraphic();
		}
		
		public void Complete()
		{
			SetLoadingText(CrusadersGameDataSet.Instance.GetTextDefineByKey("starting_game"));
			loadingProgress += 10;
			
			// Waits half a second before the completion callback.
			SimpleTimer delayTimer = new SimpleTimer(.5f, MakeCallback, false);
		}
		
		public void MakeCallback()
		{
			if (loadingComplete != null)
				loadingComplete();
		}

		public override void Show()
		{			
			Resize(GameSettings.ScreenWidth, GameSettings.ScreenHeight);
			
			base.Show ();
		}

		public void UnloadGraphics()
		{
			GraphicFactory.Instance.UnloadGraphicDef(background.Graphic);
			GraphicFactory.Instance.UnloadGraphicDef(title.Graphic);
		}
		
		public void SetLoadingText(string text)
		{
			loadingText.SetText(text, "Grobold16", "left");
			loadingText.X = (width - loadingText.TextWidth) / 2;
			loadingText.Y = progressBar.Y - loadingText.TextHeight;
		}

		private float loadingDefinitionsProgress;
		public override void Update(float timeElapsed)
		{
			if (loadingDefinitions)
			{
				// While definitions load, their share of the bar rises by 4 per second and caps at
				// 40, so it fills in 10 seconds.
				loadingDefinitionsProgress += timeElapsed * 4;
				if (loadingDefinitionsProgress > 40)
					loadingDefinitionsProgress = 40;
			}
			
			if (LocalResourcesToLoad.Count > 0)
			{
				LoadNextGraphic();
			}

			// The bar is redrawn when step progress has changed, and on every frame during the
			// definitions ramp.
			if (lastLoadingProgress != loadingProgress || loadingDefinitions)
			{
				progressBar.UpdateBar((loadingProgress + loadingDefinitionsProgress) / loadingProgressStates);
				lastLoadingProgress = loadingProgress;
			}
			
			base.Update (timeElapsed);
		}
		private int lastLoadingProgress;
		private int loadingProgress;
		
		private int width;
		private int height;
		public override void Resize(int width, int height)
		{
			this.width = width;
			this.height = height;

			base.Resize (width, height);
			// Scale is reset to 1 before Width and Height are read, so the stretch factors are
			// computed from scale 1 and not from the previous resize.
			background.ScaleX = 1;
			background.ScaleY = 1;
			background.ScaleX = width / background.Width;
			background.ScaleY = height / background.Height;
			title.X = width / 2;
			title.Y = height / 2;
			codename.X = (width - codename.Width) / 2;
			codename.Y = height - codename.Height - 20;
			// The bar sits 100 above the bottom logo and 15 to the right of centre, and the
			// loading text sits 10 above the bar.
			progressBar.X = 15 + (width - progressBar.Width) / 2;
			progressBar.Y = codename.Y - 100;
			loadingText.X = (width - loadingText.TextWidth) / 2;
			loadingText.Y = progressBar.Y - loadingText.TextHeight - 10;
		}
	}
}
