namespace Engine.Core
{
	using System;
	using System.Collections.Generic;
	using UnityEngine;
	using Engine.Data;
	using Engine.Dialogs;
	using Engine.Display;
	using Engine.GameScreenController;
	using Engine.UserLogin;
	using CrusadersGame;
	using CrusadersGame.Defs;
	using CrusadersGame.Kong;
	using CrusadersGame.ResetScreen;
	using CrusadersGame.User;

	/// <summary>
	/// The running game: the display root with the screen layer under the dialog layers, the
	/// screens, and the way between them. It starts on the loading screen; when loading completes
	/// the game screen is built and shown. A reload clears the game and goes through a new loading
	/// screen. The scene's entry component makes one and passes it Unity's frame calls.
	/// </summary>
	public class Game
	{
		/// <summary>
		/// The gold reminder is set for this long after the player leaves the app.
		/// </summary>
		private const double GoldNotificationSeconds = 8 * 3600;

		private OrthoCamera camera;
		private ScreenController screenController;
		private Drawable screenLayer = new Drawable();

		private GameUser gameUser = new DeviceUser();

		private LoadingScreen loadingScreen;
		private CrusadersGame.GameScreen.CrusadersGameScreen gameScreen;
		private SoftResetScreen resetScreen;

		private bool applicationPaused;
		private List<Action> pauseUnsafeActions = new List<Action>();

		/// <summary>
		/// True from the game screen's start until the game is cleared for a reload.
		/// </summary>
		public bool GameStarted;

		/// <summary>
		/// Set before the app is left for the store or an ad, so coming back skips the reload a
		/// normal resume does.
		/// </summary>
		public bool NextResumeDisabled;

		public bool ClearAndReloadOnNextUpdate;

		public Game(OrthoCamera camera)
		{
			this.camera = camera;
			GameSettings.Camera = camera;
			Display.Init(camera.mainCamera.pixelWidth, camera.mainCamera.pixelHeight, Screen.dpi);
			MouseUpdater.Instance.SetCamera(camera);
			GameSettings.ScreenWidth = (int)camera.resolution.x;
			GameSettings.ScreenHeight = (int)camera.resolution.y;

			// The root's y is flipped against the screen height, so its children are placed with
			// y measured down from the top of the screen.
			Drawable.Root = new Drawable();
			Drawable.Root.name = "Root";
			Drawable.Root.ActivateGameObject(true);
			Drawable.Root.Y = -GameSettings.ScreenHeight;

			screenLayer.name = "ScreenLayer";
			Drawable.Root.addChild(screenLayer);
			DialogManager.Instance.Init(Drawable.Root);
			screenController = new ScreenController(screenLayer);

			GameData.Instance.CurrentDataSet = CrusadersGameDataSet.Instance;
			UserData.Instance.GameRef = this;
			UserData.Instance.GameDataRef = GameData.Instance;
			PermissionsManager.Instance.OnAccountNeedsReload = () => { DoPauseUnsafeAction(() => { ClearAndReload(true); }); };

			ShowLoadingScreen();
			BeginLoading();
		}

		public CrusadersGame.GameScreen.CrusadersGameScreen GetGameScreen()
		{
			return gameScreen;
		}

		private void ShowLoadingScreen()
		{
			loadingScreen = new LoadingScreen(this, screenController);
			loadingScreen.Show();
		}

		private void BeginLoading()
		{
			loadingScreen.BeginLoading(gameUser, LoadingComplete);
		}

		private void LoadingComplete()
		{
			StartGameScreen();

			loadingScreen.BeginHide();
			loadingScreen.UnloadGraphics();
			loadingScreen = null;
		}

		/// <summary>
		/// Builds the game screen on the loaded user's data and shows it.
		/// </summary>
		private void StartGameScreen()
		{
			gameScreen = new CrusadersGame.GameScreen.CrusadersGameScreen(this, screenController);
			gameScreen.Show();
			gameScreen.Start();

			PermissionsManager.Instance.SetController(gameScreen.gameController);
			KongAccountLinkHandler.Instance.GameStarted(gameScreen.gameController);
			GameStarted = true;
		}

		/// <summary>
		/// Stops the game and lets go of its screen; the user's data is reset for the next read.
		/// </summary>
		private void ClearGame()
		{
			GameStarted = false;
			DialogManager.Instance.DismissReloadDialogs();

			if (resetScreen != null)
			{
				resetScreen.Hide();
			}

			if (gameScreen != null)
			{
				gameScreen.Clear();
				UserData.Instance.Reset(gameScreen.gameController);
				gameScreen.Hide();
				gameScreen = null;
			}
		}

		/// <summary>
		/// Clears the game and loads it again through the loading screen. reloadUser signs the user
		/// in again from the start (after an account switch). beforeLoading, when given, runs once
		/// the loading screen shows and gets the step that continues the loading.
		/// </summary>
		public void ClearAndReload(bool reloadUser = false, Action<Action> beforeLoading = null)
		{
			ClearGame();

			if (reloadUser)
			{
				gameUser.ResetUser();
			}

			ShowLoadingScreen();
			if (beforeLoading != null)
			{
				beforeLoading(BeginLoading);
			}
			else
			{
				BeginLoading();
			}
		}

		/// <summary>
		/// Restarts the game on user data already fetched from the server, without the loading
		/// screen.
		/// </summary>
		public void ClearAndReloadWithData(Dictionary<string, object> data)
		{
			ClearGame();
			UserData.Instance.loadCallback = StartGameScreen;
			UserData.Instance.ReadUserData(data);
		}

		public void DisplayCannotLoadDataMessage()
		{
			DialogManager.Instance.ShowMessageBox("Unable to load your game from the server. Check your internet connection and try again.",
				string.Empty, "Reload", (notUsed) => { ClearAndReload(); }, 400, 200);
		}

		public void OpenSupportURL()
		{
			Application.OpenURL(gameUser.GetSupportUrl());
		}

		public void ShowResetScreen(UserResetHandler.ResetInfo resetInfo, Action resetScreenComplete)
		{
			if (resetScreen == null)
			{
				resetScreen = new SoftResetScreen(this, screenController);
			}
			resetScreen.Show();
			resetScreen.Start(resetInfo, resetScreenComplete);
		}

		/// <summary>
		/// After a reset the gold reminder set for the old progress no longer holds.
		/// </summary>
		public void ResetLocalNotificationTimer()
		{
			MobileNotificationsManager.Instance.Init();
		}

		/// <summary>
		/// Runs the action now, or when the app comes back if it is in the background.
		/// </summary>
		public void DoPauseUnsafeAction(Action action)
		{
			if (applicationPaused)
			{
				pauseUnsafeActions.Add(action);
			}
			else
			{
				action();
			}
		}

		public void Update(float timeElapsed)
		{
			UpdateScreenSize();

			if (ClearAndReloadOnNextUpdate)
			{
				ClearAndReloadOnNextUpdate = false;
				ClearAndReload();
			}

			// The back button of an Android device.
			if (Input.GetKeyDown(KeyCode.Escape))
			{
				DialogManager.Instance.BackPressed();
			}

			MouseUpdater.Instance.Update(timeElapsed);
			EnterFrameManager.Instance.Update(timeElapsed);
			screenController.Update(timeElapsed);

			Drawable.Root.SortUpdate(Drawable.MaxOrderRange);
			Drawable.Root.DrawableUpdate(timeElapsed);
		}

		public void OnGUI()
		{
			GUIManager.Instance.GUIEvent();
		}

		/// <summary>
		/// Leaving the app saves and sets the gold reminder; coming back fetches the user again
		/// and restarts the game on it, unless NextResumeDisabled or waiting actions say otherwise.
		/// </summary>
		public void ApplicationPaused(bool paused)
		{
			if (applicationPaused == paused)
			{
				return;
			}
			applicationPaused = paused;

			if (loadingScreen != null)
			{
				loadingScreen.TogglePause(paused);
			}

			if (paused)
			{
				if (GameStarted)
				{
					UserData.Instance.ForceSave();
					MobileNotificationsManager.Instance.ScheduleGoldNotification(GoldNotificationSeconds);
				}
				return;
			}

			if (pauseUnsafeActions.Count > 0)
			{
				List<Action> actions = new List<Action>(pauseUnsafeActions);
				pauseUnsafeActions.Clear();
				NextResumeDisabled = false;
				foreach (Action action in actions)
				{
					action();
				}
				return;
			}

			if (NextResumeDisabled)
			{
				NextResumeDisabled = false;
				return;
			}

			if (GameStarted)
			{
				UserData.Instance.ReStartMobileSession();
			}
		}

		private void UpdateScreenSize()
		{
			int width = (int)camera.resolution.x;
			int height = (int)camera.resolution.y;
			if (width == GameSettings.ScreenWidth && height == GameSettings.ScreenHeight)
			{
				return;
			}

			GameSettings.ScreenWidth = width;
			GameSettings.ScreenHeight = height;
			Drawable.Root.Y = -height;

			screenController.Resize(width, height);
			DialogManager.Instance.ResolutionChanged(width, height);
		}
	}
}
