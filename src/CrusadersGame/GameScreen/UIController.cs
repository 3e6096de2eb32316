/*
 * Builds the game-screen HUD of top bar, bottom bar, ability bar, notification stacks, ad-buff
 * holder and protips on a shared UI layer, and keeps the top bar in step with campaign state. Init
 * subscribes handlers to the campaign's EventDispatcher that mostly forward gold, DPS, crit, quest
 * and area changes to TopBar. Clear removes that same set, so Init must come before Clear, and any
 * handler added in one must also be removed in the other. Layout positions every piece from the
 * screen size and fires OnInitialLayoutComplete once per Init/Clear cycle, while Update ticks the
 * animated parts each frame.
 */
using Engine.Display;
using UnityEngine;
using Engine.Utilities;
using CrusadersGame;
using Engine.Core;
using System;
using CrusadersGame.Dialogs;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen.UIComponents.TopBar;
using CrusadersGame.GameScreen.UIComponents.BottomBar;
using CrusadersGame.GameScreen.UIComponents.AbilityBar;
using CrusadersGame.GameScreen.UIComponents;

namespace CrusadersGame.GameScreen
{
	public class UIController 
	{
		private Drawable UILayer;
		
		private TopBar topBar;
		public TopBar TopBar
		{
			get {return topBar;}
		}
		
		private BottomBar bottomBar;
		public BottomBar BottomBar
		{
			get {return bottomBar;}
		}

		private AbilityBar abilityBar;
		public AbilityBar AbilityBar
		{
			get {return abilityBar;}
		}
		
		protected CrusadersGameController gameController;
		public CrusadersGameController GameController
		{
			get {return gameController; }
		}
		
		private ActiveCampaignData activeCampaignData;
		
		protected NotificationManager notificationManager;
		public NotificationManager NotificationManager 
		{
			get { return notificationManager; }
		}

		protected CrusadersGame.Dialogs.Protip.ProtipManager protipManager;
		public CrusadersGame.Dialogs.Protip.ProtipManager ProtipManager {
			get { return protipManager; }
		}

		private NotificationStackDisplay leftNotificationStack; 
		private NotificationStackDisplay rightNotificationStack;
		public NotificationStackDisplay LeftNotificationStack 
		{
			get { return leftNotificationStack; }
		}
		public NotificationStackDisplay RightNotificationStack 
		{
			get { return rightNotificationStack; }
		}

		protected AdBuffDisplay adBuffDisplay;
		public AdBuffDisplay AdBuffDisplay {
			get { return adBuffDisplay; }
		}

		private bool initialLayoutComplete = false;
		public Action OnInitialLayoutComplete;

		/// <summary>
		/// Last size passed to Layout, reused by UpdateAbilityBarPosition and GetCenterRegion; both
		/// are 0 until Layout runs.
		/// </summary>
		private int width, height;

		/// <summary>
		/// adBuffDisplayHolder is declared below, but field initialisers run before this body, so
		/// the holder already exists when AdBuffDisplay receives it. The ability bar is always
		/// built but joins the layer only if UISettings.ShowAbilityBar is set at construction; a
		/// later change to the flag neither adds nor removes it.
		/// </summary>
		public UIController (Drawable UILayer, CrusadersGameController gameController)
		{			
			this.gameController = gameController;
			this.UILayer = UILayer;
			
			topBar = new TopBar(gameController);
			bottomBar = new BottomBar(gameController, this);
			abilityBar = new AbilityBar(this);
			
			notificationManager = new NotificationManager(this);
			protipManager = new CrusadersGame.Dialogs.Protip.ProtipManager();

			leftNotificationStack = new NotificationStackDisplay(this);
			leftNotificationStack.SetAlignment(NotificationStackDisplay.Alignment.Left);
			rightNotificationStack = new NotificationStackDisplay(this);
			rightNotificationStack.SetAlignment(NotificationStackDisplay.Alignment.Right);
			adBuffDisplay = new AdBuffDisplay(adBuffDisplayHolder);

			UILayer.addChild(bottomBar);
			UILayer.addChild(leftNotificationStack);
			UILayer.addChild(rightNotificationStack);
			UILayer.addChild(adBuffDisplayHolder);
			UILayer.addChild(topBar);
			UILayer.addChild(protipManager);

			if(UISettings.ShowAbilityBar)
			{
				UILayer.addChild(abilityBar);
			}
		}
		
		/// <summary>
		/// Created once and attached to the layer only between ShowSaveIndicator and
		/// HideSaveIndicator; Layout positions it even while it is detached.
		/// </summary>
		private SaveIndicator saveIndicator = new SaveIndicator();
		protected Drawable adBuffDisplayHolder = new Drawable();

		public void Init(ActiveCampaignData activeCampaignData)
		{

			this.activeCampaignData = activeCampaignData;
			

			activeCampaignData.EventDispatcher.DailyQuestFinished += DailyQuestFinished;
			
			//add event listener for gold, dps, clickdamage, quests change and call respective handlers
			activeCampaignData.EventDispatcher.DPSChanged += DPSChangedEvent;
			activeCampaignData.EventDispatcher.ClickDamageChanged += ClickDamageChangedEvent;
			activeCampaignData.EventDispatcher.GoldChanged += GoldChangedEvent;
			
			activeCampaignData.EventDispatcher.AreaQuestUpdated += QuestDisplayEvent;
			activeCampaignData.EventDispatcher.AreaChanged += AreaChanged;
			
			activeCampaignData.EventDispatcher.CritChanceChanged += UpdateCrits;
			activeCampaignData.EventDispatcher.CritMultiplierChanged += UpdateCrits;

			activeCampaignData.EventDispatcher.GoldMultiplierChanged += UpdateGoldMultiplier;

			activeCampaignData.EventDispatcher.AreaCompleted += OnAreaComplete;
            activeCampaignData.EventDispatcher.ObjectiveStatusChanged += OnObjectiveChange;
			
			topBar.Init(activeCampaignData);
			bottomBar.Init(activeCampaignData);
			abilityBar.Init(activeCampaignData);
			notificationManager.Init();
			protipManager.Init(activeCampaignData, gameController);

			// The ad-buff display gets campaign data only when ShowAdBuff is set at Init time; its
			// holder was put on the layer in the constructor regardless.
			if(UISettings.ShowAdBuff)
			{
				adBuffDisplay.Init(activeCampaignData);
			}
			// The stacks added in the constructor stay off the layer until the tutorial is done;
			// RunOnTutorialDone re-adds them through AddNotificactionStacks, and Clear cancels
			// that pending callback.
			UILayer.removeChild(leftNotificationStack);
			UILayer.removeChild(rightNotificationStack);
			gameController.RunOnTutorialDone(AddNotificactionStacks);
		}
		
		private void AddNotificactionStacks()
		{
			UILayer.addChild(leftNotificationStack);
			UILayer.addChild(rightNotificationStack);
		}

		/// <summary>
		/// Reads activeCampaignData from the last Init. Resetting initialLayoutComplete makes the
		/// next Layout match the layer again and fire OnInitialLayoutComplete again.
		/// </summary>
		public void Clear()
		{
			initialLayoutComplete = false;
			activeCampaignData.EventDispatcher.DailyQuestFinished -= DailyQuestFinished;
			activeCampaignData.EventDispatcher.DPSChanged -= DPSChangedEvent;
			activeCampaignData.EventDispatcher.ClickDamageChanged -= ClickDamageChangedEvent;
			activeCampaignData.EventDispatcher.GoldChanged -= GoldChangedEvent;
			activeCampaignData.EventDispatcher.AreaQuestUpdated -= QuestDisplayEvent;
			activeCampaignData.EventDispatcher.AreaChanged -= AreaChanged;
			activeCampaignData.EventDispatcher.CritChanceChanged -= UpdateCrits;
			activeCampaignData.EventDispatcher.CritMultiplierChanged -= UpdateCrits;
			activeCampaignData.EventDispatcher.GoldMultiplierChanged -= UpdateGoldMultiplier;
			activeCampaignData.EventDispatcher.AreaCompleted -= OnAreaComplete;
			activeCampaignData.EventDispatcher.ObjectiveStatusChanged -= OnObjectiveChange;

			leftNotificationStack.ClearItems(true);
			rightNotificationStack.ClearItems(true);

			topBar.Clear();
			bottomBar.Clear();
			protipManager.Clear();
			gameController.CancelOnTutorialDone(AddNotificactionStacks);
		}

		private void GoldChangedEvent(ActiveCampaignData e, double amount)
		{
			// Any amount above 0 passes true, and a zero or negative change passes false; the
			// total shown is always e.Gold, not amount.
			topBar.UpdateGold(e.Gold, (amount > 0) ? true : false );
		}
		
		private void DPSChangedEvent(ActiveCampaignData e, bool countUpNumbers)
		{
			topBar.UpdateDPS(e.DPS, countUpNumbers);
		}
		
		private void ClickDamageChangedEvent(ActiveCampaignData e)
		{
			topBar.UpdateClickDamage(e.ClickDamage);
		}
		
		private void QuestDisplayEvent(ActiveCampaignData e, AreaLevel areaLevel)
		{
			topBar.UpdateQuest(e, areaLevel);
		}
		
		/// <summary>
		/// Re-lays the whole UI at full screen size before refreshing the top bar. With
		/// CondensedQuestDisplay on, the quest popup opens only when the new area is the highest
		/// available one, so revisiting an earlier area does not open it.
		/// </summary>
		public void AreaChanged(ActiveCampaignData e, AreaLevel areaLevel)
		{
			
			Layout(Engine.Core.GameSettings.ScreenWidth, Engine.Core.GameSettings.ScreenHeight);
			topBar.UpdateDisplay(e);
			topBar.AreaChanged();

            if (UISettings.CondensedQuestDisplay && areaLevel.Level == e.HighestAvailableAreaLevel)
			{
				topBar.ShowQuestPopup();
			}

		}
		
		public void UpdateCrits(ActiveCampaignData e)
		{
			topBar.UpdateDisplay(e);
		}
		
		public void UpdateGoldMultiplier(ActiveCampaignData e)
		{
			topBar.UpdateDisplay(e);
		}
		
		/// <summary>
		/// Text and arrow are chosen separately. Sprint text needs both more than one unlocked
		/// level and AutoProgress, while the arrow depends only on the level count. unlockedLevels
		/// 3 with AutoProgress off gives the area-complete text with the highest-area arrow;
		/// unlockedLevels 1 gives that text with the next-area arrow.
		/// </summary>
		public void OnAreaComplete(ActiveCampaignData e, AreaLevel areaLevel, int unlockedLevels)
		{
            if (unlockedLevels > 1 && User.UserOptions.AutoProgress)
			{
			    topBar.ShowSprintText();
			}
			else
			{
			    topBar.ShowAreaCompleteText();
			}

			if(unlockedLevels > 1)
			{
				TopBar.ShowHighestAreaArrow();
			}
			else
			{
				topBar.ShowNextAreaArrow();
			}
			
			topBar.UpdateMap(e);

			SoundPlayer.Instance.PlaySound(Sounds.AreaComplete, 0.2f, true);
        }

        public void OnObjectiveChange(ActiveCampaignData e, ObjectiveDef def)
		{
            topBar.UpdateObjective(e);
		}
		
		public void UpdateDisplay()
		{
			
			topBar.UpdateDisplay(activeCampaignData);
		}
		
		public void Update(float timeElapsed)
		{
			abilityBar.Update(timeElapsed);
			bottomBar.Update(timeElapsed);
			leftNotificationStack.Update(timeElapsed);
			rightNotificationStack.Update(timeElapsed);
			
			// One else-if chain, so at most one FireHeroLevelAmount call per frame: both left keys
			// held give 25, Control alone 100, Shift alone 10. The -1 branch is reached only on a
			// release frame where neither key is still held; releasing Control while Shift stays
			// down gives 10.
			if (Input.GetKey ((KeyCode.LeftControl)) && Input.GetKey (KeyCode.LeftShift))
			{
				activeCampaignData.EventDispatcher.FireHeroLevelAmount ((25));
			}
			else if (Input.GetKey ((KeyCode.LeftControl))) 
			{
				activeCampaignData.EventDispatcher.FireHeroLevelAmount ((100));
			}
			else if (Input.GetKey (KeyCode.LeftShift)) 
			{
				activeCampaignData.EventDispatcher.FireHeroLevelAmount ((10));
			}
		 	else if (Input.GetKeyUp ((KeyCode.LeftControl)) || Input.GetKeyUp (KeyCode.LeftShift))  
			{
				activeCampaignData.EventDispatcher.FireHeroLevelAmount ((-1));
			}		
			
			topBar.Update(timeElapsed);
		}

		private void DailyQuestFinished(ActiveCampaignData activeCampaign, DailyQuestDef def)
		{
			
		}
		
		public bool InitialLayoutComplete
		{
			get{return initialLayoutComplete;}
		}
		
		
		public void Layout(int width, int height)
		{
			this.width = width;
			this.height = height;
			
			topBar.Layout(width, height);
			topBar.X = 0;
			topBar.Y = 0;

			// The ad-buff holder sits 5 pixels in from the right edge and 136 below the top bar's
			// Y.
			adBuffDisplayHolder.X = width  - adBuffDisplay.Width - 5;
			adBuffDisplayHolder.Y = topBar.Y + 100f + 36 ;

			bottomBar.SetSize(width, height);
			bottomBar.SetOpenPosition(0, (int)(height - bottomBar.BarHeight));
			// Centred horizontally 40 above the bottom bar: width 1000 and a 400-wide bar give X
			// 300.
			abilityBar.X = (width - abilityBar.Width)/2 ;
			abilityBar.Y = bottomBar.Y - 40;
			
			notificationManager.Layout(width, height);

			protipManager.SetDimensions(width, height);

			leftNotificationStack.Y = bottomBar.Y;
			// The right stack starts above where a completed daily quest pops up over the tabs.
			rightNotificationStack.Y = bottomBar.DailyQuestsPanel.PopupTop;
			// The right stack's X is the screen's right edge itself; its Right alignment was set
			// in the constructor.
			rightNotificationStack.X = width;

			// Keeps a 10-pixel margin from the bottom-right corner.
			saveIndicator.Y = height - saveIndicator.Height - 10;
			saveIndicator.X = width - saveIndicator.Width - 10;
			
			UpdateDisplay();

			// Only the first Layout after construction or Clear matches the layer to its children
			// and fires the callback; later calls only reposition.
			if(!initialLayoutComplete)
			{
				UILayer.MatchToSpriteWithChildren();

				initialLayoutComplete = true;
				
				if(OnInitialLayoutComplete != null)
				{
					OnInitialLayoutComplete();
				}
			}
		}
		
		/// <summary>
		/// Recomputes just the ability-bar placement from Layout, using the stored width and the
		/// bottom bar's current Y.
		/// </summary>
		public void UpdateAbilityBarPosition()
		{
			abilityBar.X = (width - abilityBar.Width)/2 ;
			abilityBar.Y = bottomBar.Y - 40;
		}
		
		public void ShowSaveIndicator()
		{
			UILayer.addChild(saveIndicator);
		}

		public void HideSaveIndicator()
		{
			UILayer.removeChild(saveIndicator);
		}

		public void HideAdBuffDisplay() {
			UILayer.removeChild(adBuffDisplayHolder);
		}

		public void ShowAdBuffDisplay() {
			// Inserting at the right stack's index puts the holder just before the stack in child
			// order and pushes the stack one place later; without the stack on the layer, the
			// holder is appended.
			if (rightNotificationStack.Parent != null) {
				// Let them steal my spot.
				UILayer.addChildAt(adBuffDisplayHolder, UILayer.getChildIndex(rightNotificationStack));
			} else {
				UILayer.addChild(adBuffDisplayHolder);
			}
		}

		public Vector2 GetAdBuffDisplayPosition() {
			if (UISettings.ShowAdBuff) {
				// The holder's left edge at its vertical middle: Y 136 and height 40 give 156.
				// With ShowAdBuff off it returns (0, 0).
				return new Vector2(adBuffDisplayHolder.X, adBuffDisplayHolder.Y + (adBuffDisplayHolder.Height/2));
			}
			return new Vector2(0,0);
		}

		private DailyQuestNotificationBox dailyQuestNotificationBox;
		public void ShowDailyQuestNotificationBox(DailyQuestDef dailyQuestDef, 
		                                          ActiveCampaignData activeCampaignData,
		                                          int x, 
		                                          int y,
		                                          Action redeemButtonCallback = null)
		{
			// Created on the first call, with its type chosen by MobileDailyQuestNofication at
			// that moment, then reused. Each call re-initialises it with the new quest and
			// callback before showing it at (x, y) on the UI layer.
			if (dailyQuestNotificationBox == null)
			{
				if(UISettings.MobileDailyQuestNofication)
				{
					dailyQuestNotificationBox = new MobileDailyQuestNotificationBox();
				}
				else
				{
					dailyQuestNotificationBox = new DailyQuestNotificationBox();
				}
			}

			dailyQuestNotificationBox.Init(dailyQuestDef, gameController, redeemButtonCallback);
			dailyQuestNotificationBox.Show(UILayer, x, y);
		}
		
		/// <summary>
		/// Needs an earlier ShowDailyQuestNotificationBox call, since the box does not exist before
		/// the first one.
		/// </summary>
		public void HideDailyQuestNotificationBox()
		{
			dailyQuestNotificationBox.Hide();
		}

		/// <summary>
		/// The region between the bars. For example, screen height 768, a top bar using 100 and a
		/// bottom bar using 200 give a rect at Y 100 with height 468. The bottom edge uses
		/// GameSettings.ScreenHeight, while the width is the one stored by Layout.
		/// </summary>
		public Rect GetCenterRegion()
		{
			float topBarHeight = topBar.GetScreenHeightUsed();
			
			float bottomBarY = GameSettings.ScreenHeight - bottomBar.GetScreenHeightUsed();
			
			return new Rect(0, topBarHeight, width, bottomBarY - topBarHeight);
		}
    }
}
