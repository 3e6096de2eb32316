/*
 * Builds and runs the game screen's bottom bar: a background, a row of tabs, one panel per enabled
 * tab, and an optional level-multiplier selector and hide button. The constructor creates the
 * panels and the tab list from UISettings flags. The order in which allowedTabs is filled sets the
 * tabs' left-to-right order, and every later position lookup reuses it. Init must follow
 * construction: it hands the campaign data to each panel, selects the Heros tab and subscribes to
 * loot, achievement and mission events, and Clear undoes the loot and achievement subscriptions.
 * Tab clicks arrive through TabChanged, which swaps the visible panel, and a SimpleTween slides
 * the bar between openedY and closedY.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using C5;
using CrusadersGame.Defs;
using CrusadersGame.Dialogs;
using CrusadersGame.Dialogs.Missions;
using CrusadersGame.GameScreen.UIComponents;
using CrusadersGame.User;
using Engine;
using Engine.Core;
using Engine.Data;
using Engine.Dialogs;
using Engine.Display;
using Engine.Utilities;
using UnityEngine;

namespace CrusadersGame.GameScreen.UIComponents.BottomBar
{
	public class BottomBar : Drawable
	{
		private Drawable background = new Drawable();
		
		private HeroPanel heroPanel;
		private InventoryPanel inventoryPanel;
		private DailyQuestsPanel dailyQuestPanel;
		private BottomBarPanel achievementsPanel;
		private StatsPanel statsPanel;
		private TrinketPanel trinketPanel;
		private ChestsPanel chestsPanel;
		private AchieveStatsPanelLarge achieveStatsPanel;
		private AbilitiesPanel abilitiesPanel;

		protected ActiveCampaignData activeCampaignData;
		
		protected UIController parentUIController;
		
		private BottomBarTabs tabs = new BottomBarTabs();
		/// <summary>
		/// Centre of the DailyQuests tab; relative to the tab row in the constructor, then in bar
		/// coordinates once SetSize adds tabs.X.
		/// </summary>
		private float dailyQuestXLocation;
		private CrusadersGameController controller;

		private BuyLevelMultiplySelector levelMultiplierSelector = new BuyLevelMultiplySelector(BuyLevelMultiplySelector.ExpandDirection.UP);

		private List<BottomBarPanel> panels = new List<BottomBarPanel>();

		private StarItem heroPanelStarItem = new StarItem(false);
		private StarItem achievementStarItem = new StarItem(false);
		private StarItem trinketStarItem = new StarItem(false);
		
		private int barHeight = 200;

		private DrawableButton hideButton = new DrawableButton("UI_GenericGreenButton", "");
		private bool open = true;
		private SimpleTween slideTween = new SimpleTween();
		
		/// <summary>
		/// Enabled tabs in display order, passed to every BottomBarTabs lookup so that a list
		/// position maps to an on-screen slot.
		/// </summary>
		private List<BottomBarTabs.BottomBarTab> allowedTabs;
		private SimpleTween indicatorTween = new SimpleTween();
		private StarBoxIndicator chestIndicator = new StarBoxIndicator();
		private StarBoxIndicator missionIndicator = new StarBoxIndicator();
		private AchievementsDialog achieveDialog;
		private int requestedWidth;

		public bool isMultiplierSelectorShowing = false;

		/// <summary>
		/// Bar Y when fully open and when fully slid down; UpdateSlide interpolates between the
		/// two.
		/// </summary>
		private int openedY;
		private int closedY;

		public BottomBar(CrusadersGameController controller,
		                 UIController parentUIController)
		{
			heroPanel = new HeroPanel(controller);
			dailyQuestPanel = new DailyQuestsPanel(controller);
			this.controller = controller;
			this.parentUIController = parentUIController;

			if (UISettings.ShortBottomBar)
			{
				background.LoadFromGraphicName("UIPhone_HeroBench_Background");
			}
			else
			{
				background.LoadFromGraphicName("UI_GeneralBox");
			}

			background.NineRect = new Rect(0.4f, 0.6f, 0.6f, 0.7f);
			addChild(background);

			addChild(tabs);

			// The hero and daily quest panels always exist; every other panel field stays null
			// unless its setting below is on.
			panels.Add(heroPanel);
			panels.Add(dailyQuestPanel);

			if (UISettings.ShowLevelMutliplesButton)
			{
				levelMultiplierSelector.OnMultiplierSelected = SetLevelUpAmount;
				addChild(levelMultiplierSelector);
			}

			tabs.OnTabChanged = TabChanged;

			// This order becomes the on-screen order: Heros, then each enabled optional tab, with
			// DailyQuests always after Trinkets and before Achievements.
			allowedTabs = new List<BottomBarTabs.BottomBarTab>();
			allowedTabs.Add(BottomBarTabs.BottomBarTab.Heros);

			if (UISettings.ShowAbilityTab)
			{
				abilitiesPanel = new AbilitiesPanel(controller);
				panels.Add(abilitiesPanel);
				allowedTabs.Add(BottomBarTabs.BottomBarTab.Abilities);
			}

			if (UISettings.ShowChestTab)
			{
				chestsPanel = new ChestsPanel(controller);
				panels.Add(chestsPanel);
				allowedTabs.Add(BottomBarTabs.BottomBarTab.Chests);
			}

			if (UISettings.ShowInventoryTab)
			{
				inventoryPanel = new InventoryPanel(controller);
				panels.Add(inventoryPanel);
				allowedTabs.Add(BottomBarTabs.BottomBarTab.Inventory);
			}

			if (UISettings.ShowTrinketsTab)
			{
				trinketPanel = new TrinketPanel(controller);
				panels.Add(trinketPanel);
				trinketPanel.HideNewItemStarCallback = HideTrinketStar;
				allowedTabs.Add(BottomBarTabs.BottomBarTab.Trinkets);
			}

			allowedTabs.Add(BottomBarTabs.BottomBarTab.DailyQuests);

			if (UISettings.ShowAchieveTab)
			{
				achievementsPanel = new AchievementsPanel(controller);
				panels.Add(achievementsPanel);
				allowedTabs.Add(BottomBarTabs.BottomBarTab.Achievements);
			}

			if (UISettings.ShowStatsTab)
			{
				statsPanel = new StatsPanel(controller);
				panels.Add(statsPanel);
				allowedTabs.Add(BottomBarTabs.BottomBarTab.Stats);
			}

			if (UISettings.ShowAchieveStatsTab)
			{
				achieveStatsPanel = new AchieveStatsPanelLarge(controller);
				panels.Add(achieveStatsPanel);
				achieveStatsPanel.HideNewItemStarCallback = HideAchievementStar;
				allowedTabs.Add(BottomBarTabs.BottomBarTab.AchieveStats);
			}

			// Only these buttons are shown, packed left to right in list order.
			tabs.SetVisibleTabs(allowedTabs);
			dailyQuestXLocation = tabs.GetXPositionOfTab(allowedTabs, BottomBarTabs.BottomBarTab.DailyQuests);

			// The click handler is wired even when the button isn't added, so SlideUp can add it
			// later.
			if (UISettings.BottomBarHideable)
			{
				addChild(hideButton);
			}

			hideButton.OnClick = HideClicked;
			hideButton.SetButtonText("Hide", "Grobold14", "left", 1.0f);

			// barHeight must be set before SetSize, which sizes the background and lays out the
			// panels from it.
			barHeight = UISettings.BottomBarHeight;
			SetSize(GameSettings.ScreenWidth, 200);
		}
		
		public BottomBarTabs BottomBarTabs
		{
			get
			{
				return tabs;
			}
		}
		
		public DailyQuestsPanel DailyQuestsPanel
		{
			get { return dailyQuestPanel; }
		}

		public HeroPanel HeroPanel
		{
			get
			{
				return this.heroPanel;
			}
		}
		
		public BuyLevelMultiplySelector LevelMultiplierSelector
		{
			get
			{
				return levelMultiplierSelector;
			}
		}

		/// <summary>
		/// Callback from the multiplier selector; it relies on Init having stored
		/// activeCampaignData.
		/// </summary>
		private void SetLevelUpAmount(int levelUpAmount)
		{
			activeCampaignData.EventDispatcher.FireHeroLevelAmount(levelUpAmount);
			heroPanel.LevelUpAmount = levelUpAmount;
		}

		public void Init(ActiveCampaignData activeCampaignData)
		{
			this.activeCampaignData = activeCampaignData;

			// Panels get their data before SetTab, so the hero panel it shows is already
			// initialised.
			foreach (BottomBarPanel panel in panels)
			{
				panel.Init(activeCampaignData);
			}

			// SetTab fires OnTabChanged, so this runs TabChanged and attaches the hero panel.
			tabs.SetTab(BottomBarTabs.BottomBarTab.Heros);

			// Clear removes these two handlers; calling Init again without Clear would subscribe
			// them a second time.
			activeCampaignData.UserData.EventDispatcher.LootGained += TrinketGainedEvent;
			activeCampaignData.EventDispatcher.AchievementUnlocked += AchievementUnlockedEvent;

			activeCampaignData.EventDispatcher.FireGoldChanged(0);
			// Mission listeners are hooked up only after at least one reset, and
			// RegisterMissionListeners also runs the check once straight away.
			if (controller.UserData.StatHandler.Resets > 0)
			{
				RegisterMissionListeners();
			}

			// Same gate as ShowLevelMultiplierSelector: on a first playthrough with the highest
			// completed area below 52, the selector stays off.
			if (controller.UserData.IsFirstPlaythrough &&
			    UserData.Instance.StatHandler.HighestAreaCompletedEver < 52 &&
			    UISettings.ShowLevelMutliplesButton)
			{
				HideLevelMultiplierSelector();
			}

			achieveDialog = (AchievementsDialog)DialogManager.Instance.GetDialog(typeof(AchievementsDialog).ToString(), DialogManager.UseLayer.Dialogs);
			achieveDialog.AddEvents(activeCampaignData);
			levelMultiplierSelector.Init(controller);
			levelMultiplierSelector.InitBuyMaxButtons();

			InitHeroPanelStarItem();
			heroPanel.StarPanelCallback = InitHeroPanelStarItem;
		}

		private void RegisterMissionListeners()
		{
			this.activeCampaignData.EventDispatcher.MissionDataUpdated += this.MissionUpdatedEvent;
			this.MissionUpdatedEvent(this.activeCampaignData);
		}

		public void InitHeroPanelStarItem()
		{
			heroPanelStarItem.Hide();
		}

		/// <summary>
		/// Skipped during the tutorial; otherwise the star's X is the AchieveStats tab centre moved
		/// into bar coordinates by tabs.X, plus one star width.
		/// </summary>
		private void AchievementUnlockedEvent(ActiveCampaignData e, AchievementDef data)
		{
			if (controller.TutorialActive)
			{
				return;
			}
			achievementStarItem.Show(this, null);
			
			float xForTab = tabs.GetXPositionOfTab(allowedTabs,
			                                               BottomBarTabs.BottomBarTab.AchieveStats);
			achievementStarItem.X = xForTab + tabs.X + achievementStarItem.Width;
			achievementStarItem.Y = tabs.Y;
		}

		private void HideAchievementStar()
		{
			achievementStarItem.Hide();
		}

		/// <summary>
		/// Only trinket loot shows the star, placed the same way over the Trinkets tab.
		/// </summary>
		private void TrinketGainedEvent(UserData e, LootDef data)
		{
			if (data.IsTrinket)
			{
				trinketStarItem.Show(this, null);

				float xForTab = tabs.GetXPositionOfTab(allowedTabs,
				                                       BottomBarTabs.BottomBarTab.Trinkets);
				trinketStarItem.X = xForTab + tabs.X + trinketStarItem.Width;
				trinketStarItem.Y = tabs.Y;
			}
		}

		private void HideTrinketStar()
		{
			trinketStarItem.Hide();
		}

		public void Clear()
		{
			foreach (BottomBarPanel panel in panels)
			{
				panel.Clear();
			}

			activeCampaignData.UserData.EventDispatcher.LootGained -= TrinketGainedEvent;
			activeCampaignData.EventDispatcher.AchievementUnlocked -= AchievementUnlockedEvent;
			achieveDialog.RemoveEvents();
		}
		
		public int BarHeight
		{
			get
			{
				return barHeight;
			}
		}

		/// <summary>
		/// Unlike BarHeight, this includes the tab row above the bar and comes straight from
		/// UISettings, so sliding doesn't change it.
		/// </summary>
		public float GetScreenHeightUsed()
		{
			return UISettings.BottomBarHeight + UISettings.BottomBarTabHeight;
		}
		
		public void SetSize(int width, int height)
		{
			this.requestedWidth = width;
			int xPad = 10;
			int yPad = 0;
			int topPad = 0;
			// With the short bar, the background spans exactly the width and starts 10 above the
			// origin: barHeight 200 gives background Y -10 and height 220. Otherwise it overhangs
			// 10 on each side and is barHeight + 10 tall.
			if (UISettings.ShortBottomBar)
			{
				xPad = 0;
				yPad = 10;
				topPad = yPad + 10;
			}

			background.X = -xPad;
			background.Y = -yPad;
			background.Width = width + 2 * xPad;
			background.Height = barHeight + yPad + 10;

			// The tabs sit above the bar (negative Y), right-aligned with a 10 margin; large tabs
			// are centred and raised further.
			tabs.X = width - (tabs.Width + 10.0f);
			tabs.Y = -22.0f;

			if (UISettings.LargeBottomBarTabs)
			{
				tabs.X = (width - tabs.Width) / 2.0f;
				tabs.Y = -44.0f;
			}

			foreach (BottomBarPanel panel in panels)
			{
				panel.Layout(width, barHeight);
			}

			PositionLevelMultiplierSelector();

			// Slid down, the bar sits one background height below openedY.
			closedY = (int)(openedY + background.Height);

			hideButton.X = 0.0f;
			hideButton.Y = -22.0f;

			dailyQuestXLocation = tabs.GetXPositionOfTab(allowedTabs, BottomBarTabs.BottomBarTab.DailyQuests) + tabs.X;
			// The daily quest panel gets the tab centre in bar coordinates and a screen Y computed
			// as if the background's bottom edge meets the screen's bottom edge.
			dailyQuestPanel.TabLocation(dailyQuestXLocation, GameSettings.ScreenHeight - background.Height + tabs.Y);
		}

		private void PositionLevelMultiplierSelector()
		{
			// Centres the selector in the gap left of the tabs. Example: tabs starting at 600,
			// selector 200 wide gives X = (600 - 200) / 2 = 200.
			levelMultiplierSelector.X = (tabs.X - levelMultiplierSelector.Width) / 2.0f;
			levelMultiplierSelector.Y = tabs.Y;
		}

		public void HideTabs()
		{
			this.removeChild(tabs);
		}

		public void ShowTabs()
		{
			this.addChild(tabs);
		}

		public void HideLevelMultiplierSelector()
		{
			isMultiplierSelectorShowing = false;
			this.removeChild(levelMultiplierSelector);
		}
		
		/// <summary>
		/// Adds the selector unless this is a first playthrough with the highest completed area
		/// below 52, then re-centres it against the current tab row.
		/// </summary>
		public void ShowLevelMultiplierSelector()
		{
			if (!controller.UserData.IsFirstPlaythrough ||
			    controller.UserData.StatHandler.HighestAreaCompletedEver >= 52)
			{
				isMultiplierSelectorShowing = true;
				this.addChild(levelMultiplierSelector);
				PositionLevelMultiplierSelector();
			}
		}

		/// <summary>
		/// Re-centres first so the result matches the current layout, then returns the selector's
		/// top centre in global coordinates.
		/// </summary>
		public Vector2 GetLevelMultiplierPosition()
		{
			PositionLevelMultiplierSelector();
			VectorD offset = new VectorD(levelMultiplierSelector.X + (levelMultiplierSelector.Width / 2.0f),
			                             levelMultiplierSelector.Y );
			VectorD global = LocalToGlobal(offset);
			return new Vector2((float)global.x, (float)global.y);
		}
		
		/// <summary>
		/// While a slide is running, Y is left to the tween, which reads the new openedY and
		/// closedY on its next step.
		/// </summary>
		public void SetOpenPosition(int x, int y)
		{
			openedY = y;
			closedY = (int)(openedY + background.Height - 10);
			if (!slideTween.Active)
			{
				if (open == true)
				{
					Y = openedY;
				}
				else
				{
					Y = closedY;
				}
			}
		}

		/// <summary>
		/// The hide button stays off while the bar is down; SlideUp puts it back.
		/// </summary>
		private void HideClicked()
		{
			removeChild(hideButton);
			SlideDown();
		}

		/// <summary>
		/// Drives UpdateSlide from 1 to 0 over 0.3 with a quadratic ease-in; stopping first ends
		/// any slide already in progress.
		/// </summary>
		public void SlideDown()
		{
			open = false;
			slideTween.Stop();
			slideTween.Init(UpdateSlide, SimpleTween.QuadEaseIn, 1.0f, 0.0f, 0.3f, false);
			slideTween.OnFinish = SlideDownComplete;
		}

		/// <summary>
		/// Snaps to closedY and re-enables every tab, including the active one SetTab disabled, so
		/// clicking it reaches TabChanged and slides the bar back up.
		/// </summary>
		public void SlideDownComplete()
		{
			Y = closedY;
			tabs.EnableAllTabs();
		}
		
		public void SlideUp()
		{
			open = true;
			if (UISettings.BottomBarHideable)
			{
				addChild(hideButton);
			}
			slideTween.Stop();
			// Percent runs from 0 to 1 here, and OnFinish snaps Y exactly to openedY.
			slideTween.Init(UpdateSlide, SimpleTween.QuadEaseIn, 0.0f, 1.0f, 0.3f, false);
			slideTween.OnFinish = delegate()
			{
				Y = openedY;
			};
		}

		/// <summary>
		/// Percent 1 is fully open and 0 is fully closed: with openedY 500 and closedY 710, percent
		/// 0.5 gives Y = 710 - 105 = 605. The ability bar position is refreshed on every step so it
		/// follows the bar.
		/// </summary>
		public void UpdateSlide(float percent)
		{
			float slidePercent = (closedY - openedY) * percent;
			Y = closedY - slidePercent;
			parentUIController.UpdateAbilityBarPosition();
		}

		public void TabChanged(BottomBarTabs.BottomBarTab tab)
		{
			Debug.Log("Tab " + tab);

			// The selector is removed up front and re-added only for Heros, and all panels are
			// hidden, so only the chosen panel stays attached.
			removeChild(levelMultiplierSelector);

			foreach (BottomBarPanel panel in panels)
			{
				panel.Hide();
			}

			switch (tab)
			{
				case BottomBarTabs.BottomBarTab.Heros:
					heroPanel.Show(this);
					if (UISettings.ShowLevelMutliplesButton)
					{
						ShowLevelMultiplierSelector();
					}
					break;
				case BottomBarTabs.BottomBarTab.Inventory:
					inventoryPanel.Show(this);
					break;
				case BottomBarTabs.BottomBarTab.DailyQuests:
					// Opening daily quests clears the mission indicator.
					removeChild(missionIndicator);
					dailyQuestPanel.Show(this);
					break;
				case BottomBarTabs.BottomBarTab.Achievements:
					achievementsPanel.Show(this);
					break;
				case BottomBarTabs.BottomBarTab.AchieveStats:
					achieveStatsPanel.Show(this);
					break;
				case BottomBarTabs.BottomBarTab.Stats:
					statsPanel.Show(this);
					break;
				case BottomBarTabs.BottomBarTab.Trinkets:
					trinketPanel.Show(this);
					break;
				case BottomBarTabs.BottomBarTab.Chests:
					chestsPanel.Show(this);
					break;
				case BottomBarTabs.BottomBarTab.Abilities:
					abilitiesPanel.Show(this);
					break;
			}
			// Choosing any tab while the bar is down slides it back up.
			if (!open)
			{
				SlideUp();
			}
		}

		public void Update(float timeElapsed)
		{
			// Only the abilities panel gets per-frame updates.
			if (UISettings.ShowAbilityTab)
			{
				abilitiesPanel.Update(timeElapsed);
			}
		}

		/// <summary>
		/// Gives the centre top of the ability bar, or the centre of the Abilities tab; if both
		/// settings are off it gives the bar's own origin in global coordinates.
		/// </summary>
		public Vector2 GetAbilityBarPosition()
		{
			VectorD top = new VectorD();
			if (UISettings.ShowAbilityBar)
			{
				// The ability bar is the bottom bar's sibling on the UI layer.
				top.x = parentUIController.AbilityBar.X - X + (parentUIController.AbilityBar.Width / 2.0f);
				top.y = parentUIController.AbilityBar.Y - Y;
			}
			else if (UISettings.ShowAbilityTab)
			{
				// Falls back to the Abilities tab centre on the tab row.
				top.x = tabs.X + tabs.GetXPositionOfTab(allowedTabs, BottomBarTabs.BottomBarTab.Abilities);
				top.y = tabs.Y;
			}

			VectorD global = LocalToGlobal(top);
			return new Vector2((float)global.x, (float)global.y);
		}

		/// <summary>
		/// Returns the Abilities tab's background only when the tab, not the ability bar, is in
		/// use; otherwise it returns null.
		/// </summary>
		public Drawable GetAbilityBarButton()
		{
			Drawable background = null;
			
			if (UISettings.ShowAbilityBar)
			{
				background = null;
			}
			else if (UISettings.ShowAbilityTab)
			{
				DrawableButton tab = tabs.GetTab(allowedTabs, BottomBarTabs.BottomBarTab.Abilities);
				if (tab != null)
				{
					background = tab.background;
				}
			}

			return background;
		}

		public Vector2 GetChestTabPosition()
		{
			VectorD top = new VectorD();
			top.x = tabs.X + tabs.GetXPositionOfTab(allowedTabs, BottomBarTabs.BottomBarTab.Chests);
			top.y = tabs.Y;

			VectorD global = LocalToGlobal(top);
			return new Vector2((float)global.x, (float)global.y);
		}

		/// <summary>
		/// Null when Chests isn't among the allowed tabs.
		/// </summary>
		public Drawable GetChestTabButton()
		{
			Drawable background = null;

			DrawableButton tab = tabs.GetTab(allowedTabs, BottomBarTabs.BottomBarTab.Chests);
			if (tab != null)
			{
				background = tab.background;
			}

			return background;
		}

		/// <summary>
		/// Centres the indicator on the Chests tab and lets it overlap the tab row by 20 units;
		/// clicking it starts the fade.
		/// </summary>
		public void ShowNewChestIndicator()
		{
			addChild(chestIndicator);
			chestIndicator.Init(CrusadersGameDataSet.Instance.GetTextDefineByKey("notification_new_chest"));
			float chestXInPanel = tabs.GetXPositionOfTab(allowedTabs, BottomBarTabs.BottomBarTab.Chests);
			chestIndicator.X = tabs.X + chestXInPanel - (chestIndicator.Width / 2.0f);
			chestIndicator.Y = (tabs.Y - chestIndicator.Height) + 20.0f;
			chestIndicator.OnClick += FadeChestIndicator;
		}

		public void MissionUpdatedEvent(ActiveCampaignData acd)
		{
			// Nothing happens while the mission dialog is open.
			if (this.controller != null)
			{
				Dialog dialog =
					DialogManager.Instance.GetActiveDialog(typeof(MissionDialog).FullName, DialogManager.UseLayer.Dialogs);

				if (dialog == null)
				{
					UserMissionHandler missionHandler = this.controller.UserData.MissionHandler;
					int numCompleteMissions =
						missionHandler.ActiveMissions.Count(m => m.ReadyToComplete);
					// Holds the smallest slot count among available missions, or 0 when none are
					// available.
					int fiveStarMissions =
						missionHandler.AvailableMissions.Count <= 0
						? 0
						: missionHandler.AvailableMissions.Min(m => m.Slots);

					// Example: missions needing 3 and 5 slots with 4 crusaders free give min 3 <=
					// 4, so the indicator shows. Any mission ready to complete shows it too, with
					// the ready text in place of the new-missions text.
					if (numCompleteMissions > 0 ||
					    (missionHandler.AvailableMissions.Count > 0 &&
					     fiveStarMissions <= this.controller.UserData.MissionHandler.NumCrusadersAvailableToMission))
					{
						addChild(missionIndicator);

						string missionMessage = CrusadersGameDataSet.Instance.GetTextDefineByKey("notification_new_missions");
						if (numCompleteMissions > 0)
						{
							missionMessage = CrusadersGameDataSet.Instance.GetTextDefineByKey("notification_missions_ready");
						}
						missionIndicator.Init(missionMessage);
						float xForTab = tabs.GetXPositionOfTab(allowedTabs, BottomBarTabs.BottomBarTab.DailyQuests);
						missionIndicator.X = tabs.X + xForTab - (missionIndicator.Width / 2.0f);
						missionIndicator.Y = (tabs.Y - missionIndicator.Height) + 20.0f;
						missionIndicator.OnClick += FadeMissionIndicator;
					}
				}
			}
		}

		/// <summary>
		/// Unsubscribes first so more clicks during the 0.5 fade do nothing, then fades alpha from
		/// 1 to 0 and removes the indicator when done; indicatorTween is shared with the mission
		/// indicator.
		/// </summary>
		public void FadeChestIndicator()
		{
			chestIndicator.OnClick -= FadeChestIndicator;
			indicatorTween.Init(delegate (float alpha)
			                    {
				chestIndicator.Alpha = alpha;
			}, SimpleTween.EaseLinear, 1.0f, 0.0f, 0.5f, false);
			indicatorTween.OnFinish = RemoveChestIndicator;
		}

		public void FadeMissionIndicator()
		{
			missionIndicator.OnClick -= FadeMissionIndicator;
			// Opening the mission dialog also keeps MissionUpdatedEvent from re-adding the
			// indicator while that dialog is active.
			GameDialogs.Instance.ShowMissionDialog(controller, controller.ActiveCampaignData);
			indicatorTween.Init(delegate (float alpha)
			                    {
				missionIndicator.Alpha = alpha;
			}, SimpleTween.EaseLinear, 1.0f, 0.0f, 0.5f, false);
			indicatorTween.OnFinish = RemoveMissionIndicator;
		}

		public void RemoveChestIndicator()
		{
			Alpha = 1;
			removeChild(chestIndicator);
		}

		public void RemoveMissionIndicator()
		{
			Alpha = 1;
			removeChild(missionIndicator);
		}
	}
}
