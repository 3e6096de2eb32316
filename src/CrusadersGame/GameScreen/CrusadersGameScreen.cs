using System;
using Engine.Core;
using Engine.Display;
using Engine.GameScreenController;
using CrusadersGame.User;

namespace CrusadersGame.GameScreen
{
	/// <summary>
	/// The play screen. It holds the layers the game draws on, bottom to top: the area
	/// background, the area's click region, the characters and the UI, plus the game controller
	/// that plays on them and the UIController that runs the bars. Start begins play on the loaded
	/// user; Clear ends it before a reload.
	/// </summary>
	public class CrusadersGameScreen : Engine.GameScreenController.GameScreen
	{
		public CrusadersGameController gameController;

		public Drawable AreaBackgroundLayer = new Drawable();
		public Drawable ClickLayer = new Drawable();
		public Drawable CharacterLayer = new Drawable();
		public Drawable UILayer = new Drawable();

		private UIController uiController;

		/// <summary>
		/// Raised by the game controller when a move to another area has finished.
		/// </summary>
		public Action OnTransitionComplete;

		/// <summary>
		/// When the newest answer to the player's support ticket came, as the server gave it; 0
		/// while there is none.
		/// </summary>
		public int NewTicketUpdateTime;

		public CrusadersGameScreen(Game parentGame, ScreenController screenController)
		{
			this.name = "CrusadersGameScreen";
			this.parentGame = parentGame;
			this.screenController = screenController;

			AreaBackgroundLayer.name = "AreaBackgroundLayer";
			ClickLayer.name = "ClickLayer";
			CharacterLayer.name = "CharacterLayer";
			UILayer.name = "UILayer";

			addChild(AreaBackgroundLayer);
			addChild(ClickLayer);
			addChild(CharacterLayer);
			addChild(UILayer);

			gameController = new CrusadersGameController(parentGame, this);
			uiController = new UIController(UILayer, gameController);
		}

		public UIController UIController
		{
			get { return uiController; }
		}

		/// <summary>
		/// Sets the game going on the user data already read: the controller builds the world,
		/// the bars follow the active campaign, and the user's timed work (saves, login
		/// notifications) starts.
		/// </summary>
		public void Start()
		{
			gameController.Init();
			uiController.Init(gameController.ActiveCampaignData);
			Resize(GameSettings.ScreenWidth, GameSettings.ScreenHeight);
			UserData.Instance.UIInitialized();
			UserData.Instance.StartGame();
		}

		/// <summary>
		/// Ends play: the world and the bars let go of the campaign.
		/// </summary>
		public void Clear()
		{
			gameController.Clear();
		}

		public void ShowNewTicketIndicator(int lastUpdateTime)
		{
			NewTicketUpdateTime = lastUpdateTime;
		}

		public override void Update(float timeElapsed)
		{
			base.Update(timeElapsed);
			gameController.Update(timeElapsed);
			uiController.Update(timeElapsed);
		}

		public override void Resize(int width, int height)
		{
			base.Resize(width, height);
			uiController.Layout(width, height);
			if (gameController.OnResize != null)
			{
				gameController.OnResize(width, height);
			}
		}
	}
}
