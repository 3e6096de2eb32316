using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Engine.Core;
using Engine.Display;
using Engine.Utilities;
using CrusadersGame.Defs;
using CrusadersGame.GameChanges;
using CrusadersGame.GameScreen.Goobers;
using CrusadersGame.Payments;
using CrusadersGame.Tutorial;
using CrusadersGame.User;

namespace CrusadersGame.GameScreen
{
	/// <summary>
	/// Plays the game on the game screen's layers: it owns the area (monsters, background), the
	/// formation, the goobers and the tutorial, moves between areas, pauses and resumes play and
	/// runs them all every frame. The game screen makes it, calls Init once the user is loaded and
	/// its UI exists, passes it the frames and screen size changes, and calls Clear before a
	/// reload.
	/// </summary>
	public class CrusadersGameController
	{
		/// <summary>
		/// A pause that has its pause timer running ends by itself after this many seconds, so a
		/// message left open does not stop an idle game for good.
		/// </summary>
		public static readonly float MaxTimedPauseSeconds = 30f;

		private Game game;
		private CrusadersGameScreen gameScreen;
		private UserData userData;
		private ActiveCampaignData activeCampaignData;

		private GamePlayAreaRect playAreaRect = new GamePlayAreaRect();
		private Formation formation;
		private Area area;
		private GooberManager gooberManager;
		private PaymentsController paymentsController;

		private TutorialEvents tutorialEvents = new TutorialEvents();
		private TutorialController tutorialController;
		private TutorialBlocker tutorialBlocker;
		private List<Action> tutorialDoneActions = new List<Action>();

		private int tutorialPauses;
		private int otherPauses;
		private bool pauseTimerEnabled = true;
		private SimpleTimer pauseTimer = new SimpleTimer();

		private bool transitioning;
		private bool transitionReachedNewArea;
		private bool transitionForward;
		private AreaLevel transitionTarget;

		private List<Drawable> depthSortBuffer = new List<Drawable>();

		/// <summary>
		/// The screen size changed (width, height); raised by the game screen after the UI has
		/// been laid out.
		/// </summary>
		public Action<int, int> OnResize;

		public event Action OnPause;
		public event Action OnResume;

		public CrusadersGameController(Game game, CrusadersGameScreen gameScreen)
		{
			this.game = game;
			this.gameScreen = gameScreen;
			userData = UserData.Instance;
			activeCampaignData = userData.ActiveCampaignData;

			OnResize += Resize;

			formation = new Formation(this);
			area = new Area(this);
			gooberManager = new GooberManager(this, gameScreen.CharacterLayer, gameScreen.UILayer);
			paymentsController = PaymentsController.GetPaymentController(this);
			paymentsController.Init();

			tutorialEvents.OnTutorialFinished += TutorialFinished;
		}

		#region Properties

		public Game Game
		{
			get { return game; }
		}

		public CrusadersGameScreen GameScreen
		{
			get { return gameScreen; }
		}

		public UserData UserData
		{
			get { return userData; }
		}

		public ActiveCampaignData ActiveCampaignData
		{
			get { return activeCampaignData; }
		}

		public GameRules CurrentRules
		{
			get { return activeCampaignData.CurrentRules; }
		}

		public Formation Formation
		{
			get { return formation; }
		}

		public Area Area
		{
			get { return area; }
		}

		public GamePlayAreaRect PlayAreaRect
		{
			get { return playAreaRect; }
		}

		public GooberManager GooberManager
		{
			get { return gooberManager; }
		}

		public PaymentsController PaymentsController
		{
			get { return paymentsController; }
		}

		public TutorialEvents TutorialEvents
		{
			get { return tutorialEvents; }
		}

		public TutorialController TutorialController
		{
			get { return tutorialController; }
		}

		public TutorialBlocker TutorialBlocker
		{
			get { return tutorialBlocker; }
		}

		public bool TutorialActive
		{
			get { return tutorialController != null && tutorialController.Active; }
		}

		/// <summary>
		/// True while the formation runs from one area to another.
		/// </summary>
		public bool Transistioning
		{
			get { return transitioning; }
		}

		/// <summary>
		/// True in the second half of a move, once the new area is set up and the formation runs
		/// into it.
		/// </summary>
		public bool TransitionReachedNewArea
		{
			get { return transitionReachedNewArea; }
		}

		#endregion

		/// <summary>
		/// Builds the play on the loaded user: the formation and its heroes, the area the user is
		/// in, and the tutorial from where the user left it unless it was finished once (a reset
		/// starts the run again, not the tutorial). Needs the game screen's UIController.
		/// </summary>
		public void Init()
		{
			activeCampaignData.SetGameController(this);

			tutorialBlocker = new TutorialBlocker(this);
			tutorialController = new TutorialController(this);

			formation.Init(activeCampaignData.GetFormationDef());
			area.Setup();

			userData.InitActive(this);
			CurrentRules.InitActive(this);
			activeCampaignData.EventDispatcher.HeroPurchased += HeroPurchased;

			if (activeCampaignData.CurrentArea != null)
			{
				SetActiveArea(activeCampaignData.CurrentArea, true);
			}

			tutorialController.Init(CrusadersGameDataSet.Instance.TutorialStateDefines);
			if (!userData.StatHandler.ForcedTutorialDone)
			{
				tutorialController.Start();
			}
		}

		/// <summary>
		/// Ends play before the game is reloaded. Calling it again does nothing more.
		/// </summary>
		public void Clear()
		{
			if (tutorialController != null)
			{
				tutorialController.CancelTutorial();
			}
			if (tutorialBlocker != null)
			{
				tutorialBlocker.Deactivate();
			}
			tutorialDoneActions.Clear();
			activeCampaignData.EventDispatcher.HeroPurchased -= HeroPurchased;

			pauseTimer.Stop();
			tutorialPauses = 0;
			otherPauses = 0;

			transitioning = false;
			transitionReachedNewArea = false;
			transitionTarget = null;

			area.Deactivate();
			area.Clear();
			area.Remove();
			formation.Clear();
			gooberManager.Clear();
			// The bars stop listening before the campaign's rules go (the reset screen clears here).
			gameScreen.UIController.Clear();
			activeCampaignData.Clear();
		}

		public void Update(float timeElapsed)
		{
			userData.Update(timeElapsed, Paused);
			activeCampaignData.Update(timeElapsed);
			area.Update(timeElapsed);
			gooberManager.Update(timeElapsed);
			UpdateDepths();
		}

		/// <summary>
		/// A crusader hired for the first time takes a free place in the formation.
		/// </summary>
		private void HeroPurchased(ActiveCampaignData e, Hero hero)
		{
			if (hero.Benched)
			{
				formation.PlaceInAvailableSlot(hero);
			}
		}

		private void Resize(int width, int height)
		{
			Rect center = gameScreen.UIController.GetCenterRegion();
			playAreaRect.SetPlayArea((int)center.x, (int)center.y, (int)center.width, (int)center.height);
			area.PlayAreaSizeChanged();
		}

		/// <summary>
		/// Puts the character layer in drawing order: things higher on the screen behind lower
		/// ones, as the formation's custom depths say.
		/// </summary>
		public void UpdateDepths()
		{
			formation.SetupForSort();

			Drawable characterLayer = gameScreen.CharacterLayer;
			List<Drawable> children = characterLayer.GetAllChildren();

			depthSortBuffer.Clear();
			depthSortBuffer.AddRange(children.OrderBy(child => formation.GetCustomDepth(child)));

			bool changed = false;
			for (int i = 0; i < children.Count; i++)
			{
				if (children[i] != depthSortBuffer[i])
				{
					children[i] = depthSortBuffer[i];
					changed = true;
				}
			}
			depthSortBuffer.Clear();

			if (changed)
			{
				characterLayer.SetNeedsGlobalOrderUpdate();
			}
		}

		#region Areas

		public void SetActiveAreaByID(int level)
		{
			SetActiveArea(activeCampaignData.CampaignDef.GetAreaByLevel(activeCampaignData, level), false);
		}

		/// <summary>
		/// Moves play to areaLevel. Instantly when instant is set; otherwise the formation runs
		/// off the screen, the new area is set up, and the formation runs into it (off to the right
		/// and in from the left going forward, the other way going back). A move asked for while
		/// the formation is still running off changes where it goes; once the new area is
		/// reached, further moves wait for the next request.
		/// </summary>
		public void SetActiveArea(AreaLevel areaLevel, bool instant)
		{
			if (areaLevel == null)
			{
				return;
			}

			if (instant)
			{
				EnterArea(areaLevel, false);
				ActivateArea();
				return;
			}

			if (transitioning)
			{
				if (!transitionReachedNewArea)
				{
					transitionTarget = areaLevel;
				}
				return;
			}

			transitioning = true;
			transitionReachedNewArea = false;
			transitionTarget = areaLevel;
			transitionForward = activeCampaignData.CurrentArea == null || areaLevel.Level >= activeCampaignData.CurrentArea.Level;

			// The monsters stop until the new area clears them; that happens from the formation's
			// callback, outside any area update.
			area.Deactivate();
			formation.Transition(transitionForward ? FormationSlot.TransitionDirection.OffToRight : FormationSlot.TransitionDirection.OffToLeft, TransitionOffDone);
		}

		private void TransitionOffDone()
		{
			transitionReachedNewArea = true;
			EnterArea(transitionTarget, true);
			formation.Transition(transitionForward ? FormationSlot.TransitionDirection.OnFromLeft : FormationSlot.TransitionDirection.OnFromRight, TransitionOnDone);
		}

		private void TransitionOnDone()
		{
			transitioning = false;
			transitionReachedNewArea = false;
			transitionTarget = null;

			ActivateArea();
			// Protips that came up during the move were held back until the formation arrived.
			gameScreen.UIController.ProtipManager.PushQueuedProTips();

			if (gameScreen.OnTransitionComplete != null)
			{
				gameScreen.OnTransitionComplete();
			}
		}

		/// <summary>
		/// Makes areaLevel the current area: the campaign, the formation, the heroes and the rules
		/// follow it, and the area clears the old monsters and shows its background. A formation
		/// wiped out in the old area arrives healed.
		/// </summary>
		private void EnterArea(AreaLevel areaLevel, bool inTransition)
		{
			if (formation.AllWiped)
			{
				formation.RestoreHeroHealth();
			}

			activeCampaignData.CurrentArea = areaLevel;
			activeCampaignData.CurrentAreaLevel = areaLevel.Level;

			formation.SetNewArea(areaLevel);
			userData.HeroHandler.SetNewArea(areaLevel, this);
			CurrentRules.AreaChanged(areaLevel.Level, this);

			area.Init(areaLevel, inTransition);
		}

		private void ActivateArea()
		{
			area.Activate(true);
			formation.ShowHeroUIDisplays();
		}

		#endregion

		#region Pausing

		public bool Paused
		{
			get { return tutorialPauses + otherPauses > 0; }
		}

		/// <summary>
		/// Stops play until the matching Resume. Pauses nest; the tutorial's (fromTutorial) and
		/// the others' are counted apart, so neither ends the other's. A pause from outside the
		/// tutorial ends by itself after MaxTimedPauseSeconds while the pause timer is enabled.
		/// </summary>
		public void Pause(bool fromTutorial)
		{
			bool wasPaused = Paused;

			if (fromTutorial)
			{
				tutorialPauses++;
			}
			else
			{
				otherPauses++;
				if (pauseTimerEnabled)
				{
					pauseTimer.Start(MaxTimedPauseSeconds, PauseTimerDone, false);
				}
			}

			if (!wasPaused && OnPause != null)
			{
				OnPause();
			}
		}

		public void Resume(bool fromTutorial)
		{
			bool wasPaused = Paused;

			if (fromTutorial)
			{
				tutorialPauses = Math.Max(0, tutorialPauses - 1);
			}
			else
			{
				otherPauses = Math.Max(0, otherPauses - 1);
				if (otherPauses == 0)
				{
					pauseTimer.Stop();
				}
			}

			if (wasPaused && !Paused && OnResume != null)
			{
				OnResume();
			}
		}

		/// <summary>
		/// Turns the pause timer on or off; off, a pause lasts until it is resumed.
		/// </summary>
		public void EnablePauseTimer(bool enable)
		{
			pauseTimerEnabled = enable;

			if (!enable)
			{
				pauseTimer.Stop();
			}
			else if (otherPauses > 0 && !pauseTimer.Active)
			{
				pauseTimer.Start(MaxTimedPauseSeconds, PauseTimerDone, false);
			}
		}

		private void PauseTimerDone()
		{
			bool wasPaused = Paused;
			otherPauses = 0;

			if (wasPaused && !Paused && OnResume != null)
			{
				OnResume();
			}
		}

		#endregion

		#region Tutorial

		/// <summary>
		/// Runs action now when no tutorial is running, else once the tutorial finishes.
		/// </summary>
		public void RunOnTutorialDone(Action action)
		{
			if (!TutorialActive)
			{
				action();
			}
			else if (!tutorialDoneActions.Contains(action))
			{
				tutorialDoneActions.Add(action);
			}
		}

		public void CancelOnTutorialDone(Action action)
		{
			tutorialDoneActions.Remove(action);
		}

		private void TutorialFinished()
		{
			List<Action> actions = new List<Action>(tutorialDoneActions);
			tutorialDoneActions.Clear();

			foreach (Action action in actions)
			{
				action();
			}
		}

		#endregion
	}
}
