/*
 * Drives the started game's HUD through its public objects and checks what the player would see.
 * Each test reaches the UI through the fixture's controller, by calling buttons' OnClick directly
 * or by clicking screen points and running frames, and it finds drawables by walking the drawable
 * tree with Find. The game state persists between tests, so most tests first read where the game
 * stands (hero levels, tutorial state, current area, open protips) and act only on what is still
 * missing. A test takes the host loop's exception count at its start and compares it at its end,
 * so an exception raised inside any frame fails the test even when every assertion holds.
 */
using System.Linq;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.UIComponents;
using CrusadersGame.GameScreen.UIComponents.BottomBar;
using CrusadersGame.User;
using Engine.Display;
using Xunit;
using Xunit.Abstractions;
using static CrusadersGame.Tests.GameTestHelpers;

namespace CrusadersGame.Tests
{
	/// <summary>
	/// The game screen's top bar, bottom bar and ability bar, stack notifications, the tutorial,
	/// protips and the reset screen, driven on the started game.
	/// </summary>
	[Collection("game")]
	public class HudTests
	{
		/// <summary>
		/// The started game shared with the other tests of the "game" collection; xUnit runs a
		/// collection's tests one at a time, so no other test changes it during a run.
		/// </summary>
		private readonly GameFixture game;
		private readonly ITestOutputHelper output;

		public HudTests(GameFixture game, ITestOutputHelper output)
		{
			this.game = game;
			this.output = output;
		}

		/// <summary>
		/// Read anew on every use, so after an objective change or a reset swaps the controller,
		/// this and the UI and Campaign properties below follow the new one. The reset test relies
		/// on that when it compares Controller with a copy it took earlier.
		/// </summary>
		private CrusadersGameController Controller
		{
			get { return game.Controller; }
		}

		private UIController UI
		{
			get { return Controller.GameScreen.UIController; }
		}

		private ActiveCampaignData Campaign
		{
			get { return Controller.ActiveCampaignData; }
		}

		/// <summary>
		/// The host loop's running count of exceptions caught while it ran frames.
		/// </summary>
		private int Exceptions
		{
			get { return UnityEngine.Internal.HostLoop.ExceptionCount; }
		}

		/// <summary>
		/// Passes only when no exception was counted since `before` was taken; the failure message
		/// carries the host loop's last exception.
		/// </summary>
		private void AssertNoNewException(int before)
		{
			Assert.True(before == Exceptions, "exception: " + UnityEngine.Internal.HostLoop.LastException);
		}

		/// <summary>
		/// Depth-first, pre-order search that returns the first drawable accepted by `match`, or
		/// null. An invisible node is never returned itself, but its children are still searched.
		/// `root` must not be null.
		/// </summary>
		private static Drawable Find(Drawable root, System.Func<Drawable, bool> match)
		{
			if (root.Visible && match(root))
			{
				return root;
			}
			for (int i = 0; i < root.NumChildren; i++)
			{
				Drawable found = Find(root.getChildAt(i), match);
				if (found != null)
				{
					return found;
				}
			}
			return null;
		}

		[Fact]
		public void TopBarShowsGoldAndQuestAndTheSettingsMenuTogglesSavedOptions()
		{
			int before = Exceptions;
			// Adding the difference sets the gold to exactly 1234 from any starting amount, for
			// example 500 gains 734 and 2000 loses 766.
			Campaign.AddGold(1234 - Campaign.Gold);
			// Frames let the top bar pick up the new gold before its text is read.
			game.Player.RunFrames(40);
			Assert.NotNull(Find(UI.TopBar, d => d.GetText() == Engine.Utilities.Utils.FormatBigNumber(1234)));
			AreaLevel area = Campaign.CurrentArea;
			// A finished area shows the "complete" text; otherwise done over total, so a quest of
			// 25 with 10 remaining reads "15/25".
			string progress = area.IsComplete ? Defs.CrusadersGameDataSet.Instance.GetTextDefineByKey("campaign_select_dialog_info_box_complete")
				: (area.QuestAmount - area.QuestRemaining) + "/" + area.QuestAmount;
			Assert.NotNull(Find(UI.TopBar, d => d.GetText() == progress));

			var quick = UI.TopBar.QuickMenu;
			bool sound = UserOptions.Sound;
			quick.SettingsButton.OnClick();
			Assert.True(quick.SettingsMenu.Active);
			// The first button in pre-order under the settings menu is taken as the sound toggle;
			// the next line checks that it flipped UserOptions.Sound.
			DrawableButton soundButton = (DrawableButton)Find(quick.SettingsMenu, d => d is DrawableButton);
			soundButton.OnClick();
			Assert.Equal(!sound, UserOptions.Sound);
			bool saved = false;
			// The save reports through a callback, so the frames run until `saved` turns true, at
			// most 200 of them.
			Controller.UserData.ForceSave(ok => saved = ok);
			game.Player.RunUntil(() => saved, 200);
			// The option must also reach the server's stored user, not only the local setting.
			var options = (System.Collections.Generic.Dictionary<string, object>)game.Player.Server.User["options"];
			Assert.Equal(!sound, options["sound"]);
			// Toggles the sound back and closes the menu so later tests find the options as they
			// were.
			soundButton.OnClick();
			quick.SettingsButton.OnClick();
			AssertNoNewException(before);
		}

		private Hero HeroOne
		{
			get { return Controller.UserData.HeroHandler.GetHeroByID(1); }
		}

		/// <summary>
		/// Same difference trick as above: the gold becomes exactly `gold`.
		/// </summary>
		private void SetGold(double gold)
		{
			Campaign.AddGold(gold - Campaign.Gold);
		}

		[Fact]
		public void MapMovesToAnotherUnlockedArea()
		{
			int before = Exceptions;
			// An area move still in progress would swallow the map click.
			game.Player.RunUntil(() => !Controller.Transistioning, 600);
			AreaLevel area = Campaign.CurrentArea;
			// With no higher area unlocked, finishing the current quest unlocks the next one, so a
			// second area exists to move to.
			if (Campaign.HighestAvailableAreaLevel <= area.Level)
			{
				area.AddQuestProgress(Controller, area.QuestRemaining);
				game.Player.RunFrames(5);
			}
			Assert.True(Campaign.HighestAvailableAreaLevel > area.Level);
			// From area 1 the target is 2, unlocked by the assertion above; from any other area it
			// is 1.
			int target = area.Level == 1 ? 2 : 1;
			var map = Find(UI.TopBar, d => d.GetType().Name == "MapContainer");
			// The map node is the button directly under the map whose next sibling shows the
			// target level's number.
			var node = (DrawableButton)Find(map, d => d is DrawableButton && d.Parent == map && d.Parent.getChildAt(d.Parent.GetAllChildren().IndexOf(d) + 1).GetText() == target.ToString());
			node.OnClick();
			Assert.True(game.Player.RunUntil(() => !Controller.Transistioning && Campaign.CurrentAreaLevel == target, 600));
			AssertNoNewException(before);
		}

		[Fact]
		public void TheMapAndItsArrowsStayOnANarrowScreen()
		{
			try
			{
				// A narrower screen than usual; the finally block restores the configured size so
				// later tests get their usual layout even when this one fails.
				UI.Layout(1024, 768);
				game.Player.RunFrames(1);
				var map = Find(UI.TopBar, d => d.GetType().Name == "MapDisplay");
				// Each arrow button's right edge must stay within the 1024-pixel width.
				foreach (Drawable arrow in map.GetAllChildren().OfType<DrawableButton>())
					Assert.True(arrow.ScreenBounds.xMax <= 1024, "arrow at " + arrow.ScreenBounds);
			}
			finally
			{
				UI.Layout(Engine.Core.GameSettings.ScreenWidth, Engine.Core.GameSettings.ScreenHeight);
			}
		}

		[Fact]
		public void LevelUpButtonBuysTheChosenMultipleAndUpgradesUnlockTheAbilityBar()
		{
			int before = Exceptions;
			Hero hero = HeroOne;
			// An unhired hero is hired first with exactly its cost, so the multiple bought below
			// counts from a level of at least 1.
			if (hero.Level == 0)
			{
				SetGold(hero.LevelCost);
				UI.BottomBar.HeroPanel.GetLevelUpButton(1).OnClick();
			}
			int level = hero.Level;
			SetGold(1e9);
			// Sets the bar's buy amount to 25 levels per click; the test fires -1 after the check,
			// as the reset test does after its own 100.
			Campaign.EventDispatcher.FireHeroLevelAmount(25);
			UI.BottomBar.HeroPanel.GetLevelUpButton(1).OnClick();
			Assert.Equal(level + 25, hero.Level);
			Campaign.EventDispatcher.FireHeroLevelAmount(-1);

			// Ability 2's item is taken before its upgrade is bought so the same item can be
			// checked once it is unlocked.
			var abilityItem = (GameScreen.UIComponents.AbilityBar.AbilityBarItem)Find(Controller.GameScreen.UILayer, d => d is GameScreen.UIComponents.AbilityBar.AbilityBarItem && ((GameScreen.UIComponents.AbilityBar.AbilityBarItem)d).AbilityDef.ID == 2);
			// An earlier test may already have bought the upgrade.
			if (!hero.IsUpgradePurchased(2))
			{
				UI.BottomBar.HeroPanel.GetUpgradeButton(1, 2).PurchaseButtonClicked();
			}
			Assert.True(hero.IsUpgradePurchased(2));
			game.Player.RunFrames(2);
			Assert.True(abilityItem.AbilityDef.Available);
			Assert.Null(Find(abilityItem, d => d.Graphic != null && d.Graphic.Name == "UI_LockIcon"));
			// A ready ability is used now. One that is not ready is already cooling down, so
			// either way a cooldown is running after the frames below.
			if (abilityItem.AbilityDef.Ready)
			{
				((DrawableButton)Find(abilityItem, d => d is DrawableButton)).OnClick();
			}
			game.Player.RunFrames(40);
			Assert.True(abilityItem.AbilityDef.CooldownRemaining > 0);
			// The cooldown shows as minutes and seconds, such as "01:23".
			Assert.NotNull(Find(abilityItem, d => System.Text.RegularExpressions.Regex.IsMatch(d.GetText() ?? "", @"^\d\d:\d\d$")));
			AssertNoNewException(before);
		}

		[Fact]
		public void MobileHeroBoxLevelsItsHeroOnAClickAtItsButton()
		{
			int before = Exceptions;
			// The tutorial is finished first so its steps do not catch the click.
			FinishTheTutorial();
			// Switches to the mobile layout; the finally block switches back even when an
			// assertion fails.
			game.UseLayout(true);
			try
			{
				Hero hero = HeroOne;
				SetGold(hero.LevelCost * 10);
				game.Player.RunFrames(2);
				int level = hero.Level;
				// The click goes to the centre of the button's background on screen, so that
				// rectangle must lie inside the 1280x720 screen.
				UnityEngine.Rect r = UI.BottomBar.HeroPanel.GetLevelUpButton(1).background.ScreenRect;
				Assert.True(r.xMin >= 0 && r.xMax <= 1280 && r.yMin >= 0 && r.yMax <= 720, "level up button at " + r);
				game.Player.Click(r.center.x, r.center.y);
				// A few frames let the host loop deliver the click and the hero panel act on it.
				game.Player.RunFrames(4);
				Assert.True(hero.Level > level);
			}
			finally
			{
				game.UseLayout(false);
			}
			AssertNoNewException(before);
		}

		[Fact]
		public void PromotionNotificationOpensTheShop()
		{
			int before = Exceptions;
			FinishTheTutorial();
			game.Player.RunFrames(30);
			// The promotion card lives in the right-hand notification stack.
			var stack = UI.RightNotificationStack;
			var card = (StackDisplayNotificationBase)Find(stack, d => d is StackDisplayNotification<UserPromotionHandler.Promotion>);
			Assert.NotNull(card);
			Assert.NotNull(Find(card, d => d.GetText() == "Rubies on sale!"));
			// The card takes the click on its background, inside the screen.
			UnityEngine.Rect r = card.LocalRectToGlobal(card.GetBounds());
			Assert.True(r.xMin >= 0 && r.xMax <= 1280 && r.yMin >= 0 && r.yMax <= 720 && r.width > 0, "card at " + r);
			game.Player.Click(r.center.x, r.center.y);
			game.Player.RunFrames(10);
			// The shop is looked up on the dialogs layer by its type's full name, then hidden so
			// later tests start without it.
			var shop = Engine.Dialogs.DialogManager.Instance.GetActiveDialog(typeof(Dialogs.ShopDialog).FullName, Engine.Dialogs.DialogManager.UseLayer.Dialogs);
			Assert.NotNull(shop);
			shop.Hide();
			game.Player.RunFrames(10);
			AssertNoNewException(before);
		}

		[Fact]
		public void SaleNotificationShowsTheSalesGraphic()
		{
			var card = (StackDisplayNotification<UserSaleHandler.Sale>)Find(UI.RightNotificationStack, d => d is StackDisplayNotification<UserSaleHandler.Sale>);
			Assert.NotNull(card);
			// The sale card's definition names background graphic 1801, and a drawable using the
			// "PromotionNotificationBG" graphic must be inside the card.
			Assert.Equal(1801, card.NotificationDef.BackgroundGraphicID);
			Assert.NotNull(Find(card, d => d.Graphic != null && d.Graphic.Name == "PromotionNotificationBG"));
		}

		[Fact]
		public void NewUsersTutorialAdvancesStepByStepOnItsEvents()
		{
			int before = Exceptions;
			FinishTheTutorial();
			// Once the forced tutorial ends, the bottom bar tabs and the notification stack,
			// hidden during it, are on the stage.
			Assert.True(Controller.UserData.StatHandler.ForcedTutorialDone);
			Assert.True(OnStage(UI.BottomBar.BottomBarTabs));
			Assert.True(OnStage(UI.RightNotificationStack));
			AssertNoNewException(before);
		}

		/// <summary>
		/// Plays the forced tutorial from wherever it is to its end, checking each step on the way.
		/// </summary>
		private void FinishTheTutorial()
		{
			// Three guarded phases (welcome, hire, kill monsters) let this resume from any
			// tutorial state an earlier test left; once the tutorial is inactive it does nothing.
			var tutorial = Controller.TutorialController;
			if (tutorial.Active && !tutorial.AtOrPastState("hire_hero"))
			{
				var dialog = Find(Engine.Dialogs.DialogManager.Instance.GetTutorialLayer(), d => d is Dialogs.Tutorial.TutorialDialog);
				Assert.NotNull(dialog);
				// During the welcome step the bottom bar tabs are kept off the stage.
				Assert.False(OnStage(UI.BottomBar.BottomBarTabs));
				// The steps go in order: the hire step waits for the welcome to close even when a
				// hire is affordable.
				SetGold(HeroOne.LevelCost);
				game.Player.RunFrames(2);
				Assert.False(tutorial.AtOrPastState("hire_hero"));
				((Dialogs.Tutorial.TutorialDialog)dialog).CloseButton.OnClick();
				game.Player.RunFrames(2);
				Assert.True(tutorial.AtOrPastState("hire_hero"));
			}
			// The hire phase: with the gold for one level, the blocker and the pointing arrow
			// appear, and a real screen click on the recruit button completes the step.
			if (tutorial.Active && !tutorial.AtOrPastState("kill_monsters"))
			{
				SetGold(HeroOne.LevelCost);
				game.Player.RunFrames(2);
				Assert.True(Controller.TutorialBlocker.Active);
				Assert.NotNull(Find(Drawable.Root, d => d is Tutorial.TutorialArrow));
				// The hire goes through a click at the centre of the recruit button on the screen.
				UnityEngine.Rect r = UI.BottomBar.HeroPanel.GetLevelUpButton(1).background.ScreenRect;
				Assert.True(r.xMin >= 0 && r.xMax <= 1280 && r.yMin >= 0 && r.yMax <= 720, "recruit button at " + r);
				game.Player.Click(r.center.x, r.center.y);
				game.Player.RunFrames(4);
				Assert.True(tutorial.AtOrPastState("kill_monsters"));
				Assert.False(Controller.TutorialBlocker.Active);
			}
			// Final phase: monsters are clicked until the tutorial ends, within 3000 frames at
			// most.
			if (tutorial.Active)
			{
				// Taken only so a failure message can show how many kills were made.
				long kills = Controller.UserData.StatHandler.MonsterKills;
				for (int i = 0; i < 3000 && tutorial.Active; i++)
				{
					var monster = Find(Controller.GameScreen.CharacterLayer, d => d is Monster);
					// Clicks land on frames 0, 3, 6 and so on, at most 1000 clicks over the 3000
					// frames, with frames between them for the game to react.
					if (monster != null && i % 3 == 0)
					{
						UnityEngine.Rect r = monster.ScreenRect;
						game.Player.Click(r.center.x, r.center.y);
					}
					game.Player.RunFrames(1);
				}
				Assert.False(tutorial.Active, "clicks " + Controller.UserData.StatHandler.GetStatValue("Clicks") + " kills " + kills + " -> " + Controller.UserData.StatHandler.MonsterKills);
			}
		}

		/// <summary>
		/// Searches the whole drawable tree from Drawable.Root; with no `match` the first visible T
		/// is returned, and null when none is found.
		/// </summary>
		private T FindOnStage<T>(System.Func<T, bool> match = null) where T : Drawable
		{
			return (T)Find(Drawable.Root, d => d is T && (match == null || match((T)d)));
		}

		/// <summary>
		/// The text must match exactly; a longer text containing it does not count.
		/// </summary>
		private static bool HasText(Drawable root, string text)
		{
			return Find(root, d => d.GetText() == text) != null;
		}

		[Fact]
		public void ResetUpgradeShowsTheResetScreenWithIdolsAndRewardsAndStartsTheCampaignAgain()
		{
			int before = Exceptions;
			FinishTheTutorial();
			// The run needs an objective with a goal: a free play one is swapped for the first
			// goal of its campaign, by abandoning it as the player would.
			Defs.ObjectiveDef objective = Controller.UserData.ObjectiveHandler.CurrentObjective;
			// A free play objective has no "reach_area" completion condition.
			if (objective.GetCompleteCondition("reach_area") == null)
			{
				var goal = objective.CampaignDef.Objectives.First(o => o.GetCompleteCondition("reach_area") != null);
				var playing = Controller;
				// The objective is chosen as a player would: the campaign select dialog, the goal
				// objective, Start, then OK on the abandon dialog.
				var campaigns = (Dialogs.CampaignSelect.CampaignSelectDialog)Dialogs.GameDialogs.Instance.ShowCampaignSelectDialog(Controller.UserData.ObjectiveHandler.ObjectiveStatus, null, true);
				campaigns.ShowObjective(goal);
				campaigns.StartObjectiveClicked();
				FindOnStage<Dialogs.AbandonCampaignDialog>().ClickedOK();
				// `playing` was kept because Controller is read anew; the wait ends once a
				// different controller has an area, within 2000 frames.
				Assert.True(game.Player.RunUntil(() => Controller != null && Controller != playing && Controller.Area != null, 2000), "objective chosen");
				objective = goal;
			}
			game.Player.RunUntil(() => !Controller.Transistioning, 600);
			var user = Controller.UserData;
			// A potion another test drank may still run; it is let run out first, as its time does.
			foreach (Defs.BuffDef buff in user.BuffHandler.ActiveBuffs.Where(b => b.RemainingTime > 0).ToList())
			{
				// A remaining time this small lets the buff expire on its own within the 60-frame
				// wait below.
				buff.RemainingTime = 0.01f;
			}
			Assert.True(game.Player.RunUntil(() => user.BuffHandler.ActiveBuffs.All(b => b.RemainingTime <= 0), 60), "buffs run out");
			Hero hero = HeroOne;
			// Each pass sets 1e15 gold and buys 100 levels, so a hero at level 30 reaches 130
			// after one pass.
			while (hero.Level < 100)
			{
				SetGold(1e15);
				Campaign.EventDispatcher.FireHeroLevelAmount(100);
				UI.BottomBar.HeroPanel.GetLevelUpButton(1).OnClick();
			}
			Campaign.EventDispatcher.FireHeroLevelAmount(-1);
			// The run reaches the objective's area: the campaign unlocks it as a completed area does.
			int goalArea = Engine.Utilities.SafeRead.Int(objective.GetCompleteCondition("reach_area"), "area");
			if (Campaign.HighestAvailableAreaLevel < goalArea)
			{
				Campaign.EventDispatcher.FireAreaCompleted(Campaign.CampaignDef.GetAreaByLevel(Campaign, goalArea - 1), 1);
			}
			Assert.True(user.ObjectiveHandler.ObjectiveCompletedLocal);
			int levels = user.StatHandler.CountHeroLevels();
			// Integer division: with, say, 25 levels per idol, 530 hero levels earn 21 idols.
			int idols = levels / user.ResetHandler.LevelsPerResetCurrency;
			// The server's idols and rubies before the reset, to check exactly what the reset
			// adds.
			int idolsBefore = Engine.Utilities.SafeRead.Int(game.Player.Server.User, "reset_currency");
			int rubiesBefore = game.Player.Server.Rubies;
			// Only the objective's red ruby rewards count toward the ruby total.
			int rubyReward = objective.Rewards.Where(r => r.RewardType == Defs.ObjectiveDef.RewardType.RedRubies).Sum(r => r.Amount);
			game.Player.RunFrames(2);

			// Buying upgrade 96 of hero 1 is the reset upgrade; it brings up the warning dialog.
			UI.BottomBar.HeroPanel.GetUpgradeButton(1, 96).PurchaseButtonClicked();
			game.Player.RunFrames(2);
			var warning = FindOnStage<Dialogs.SoftReset.SoftResetWarningDialog>();
			Assert.NotNull(warning);
			// The warning text is checked in full: hero levels, idols earned, a blank line, then
			// the objective's name.
			Assert.True(HasText(warning, "Hero levels: " + Engine.Utilities.Utils.FormatBigNumber(levels) + "\nIdols earned: " + idols + "\n\n" + objective.Name), "warning");
			((DrawableButton)Find(warning, d => d is DrawableButton && ((DrawableButton)d).Text.GetText() == "Reset")).OnClick();
			// Clicking Reset replaces the game screen with the reset screen, within 300 frames;
			// the warning must then be gone.
			Assert.True(game.Player.RunUntil(() => FindOnStage<ResetScreen.SoftResetScreen>() != null, 300), "reset screen");
			game.Player.RunFrames(30);
			Assert.Null(FindOnStage<Dialogs.SoftReset.SoftResetWarningDialog>());

			var screen = FindOnStage<ResetScreen.SoftResetScreen>();
			((DrawableButton)Find(screen, d => d is DrawableButton && d.Parent is ResetScreen.ResetButtonPanel)).OnClick();
			DrawableButton close = null;
			// The close button is assigned inside the condition; it appears in the rewards panel
			// after the reset screen's own button is clicked.
			Assert.True(game.Player.RunUntil(() => (close = (DrawableButton)Find(screen, d => d is DrawableButton && d.Parent is ResetScreen.ResetRewardsPanel)) != null, 600), "close button");
			Assert.True(HasText(screen, "+" + idols + " Idols"), "idols");
			Assert.True(HasText(screen, objective.Name) && HasText(screen, "Complete"), "objective");
			Assert.NotNull(Find(screen, d => d is Dialogs.CampaignSelect.ObjectiveRewardItem));
			// The server's idol total and ruby count, and the user's rubies, must each grow by
			// exactly what was earned.
			Assert.Equal(idolsBefore + idols, Engine.Utilities.SafeRead.Int(game.Player.Server.User, "reset_currency"));
			Assert.Equal(rubiesBefore + rubyReward, game.Player.Server.Rubies);
			Assert.Equal(rubiesBefore + rubyReward, user.RedRubies);

			var oldController = Controller;
			close.OnClick();
			// Closing the reset screen opens campaign select, where the same objective is started
			// again.
			var select = FindOnStage<Dialogs.CampaignSelect.CampaignSelectDialog>();
			Assert.NotNull(select);
			select.ShowObjective(objective);
			select.StartObjectiveClicked();
			Assert.True(game.Player.RunUntil(() => Controller != null && Controller != oldController && Controller.Area != null, 2000), "game screen");
			game.Player.RunFrames(10);
			Assert.Null(FindOnStage<ResetScreen.SoftResetScreen>());
			Assert.Same(Controller.GameScreen, FindOnStage<CrusadersGameScreen>());
			// A fresh run starts in area 1 with hero 1 unhired, keeps the idols and shows no
			// tutorial.
			Assert.Equal(1, Campaign.CurrentAreaLevel);
			Assert.Equal(0, HeroOne.Level);
			Assert.Equal(idolsBefore + idols, Controller.UserData.ResetCurrency);
			Assert.False(Controller.TutorialActive);
			Assert.True(OnStage(UI.BottomBar.BottomBarTabs));
			AssertNoNewException(before);
		}

		/// <summary>
		/// Waits out any move in progress, moves by area ID, then waits until the game has arrived,
		/// up to 600 frames each.
		/// </summary>
		private void MoveTo(int level)
		{
			game.Player.RunUntil(() => !Controller.Transistioning, 600);
			Controller.SetActiveAreaByID(level);
			Assert.True(game.Player.RunUntil(() => !Controller.Transistioning && Campaign.CurrentAreaLevel == level, 600));
		}

		[Fact]
		public void AProtipHeldBackDuringAnAreaMoveShowsWhenTheFormationArrives()
		{
			int before = Exceptions;
			// Protips show one at a time: the player first clicks away any that is up.
			Drawable shown;
			// Closing one protip may let another come up, so the loop repeats until none is left.
			while ((shown = Find(Controller.GameScreen.UILayer, d => d is Dialogs.Protip.ProtipDialog)) != null)
			{
				((Dialogs.Protip.ProtipDialog)shown).CloseClicked();
			}
			var stats = Controller.UserData.StatHandler;
			// Completing area 6 unlocks area 7.
			if (Campaign.HighestAvailableAreaLevel < 7)
			{
				Campaign.EventDispatcher.FireAreaCompleted(Campaign.CampaignDef.GetAreaByLevel(Campaign, 6), 1);
			}
			// Moving to area 1 or 2 first makes the move to area 7 below a real area change.
			MoveTo(Campaign.CurrentAreaLevel == 1 ? 2 : 1);
			// The ad bonus protip comes up on reaching area 7 once the buff inventory was shown.
			stats.AdBonusProtipSeen = false;
			stats.BuffInventoryShown = true;
			Controller.SetActiveAreaByID(7);
			// The protip is marked seen once the new area is reached, but it is not shown until
			// the transition has ended.
			Assert.True(game.Player.RunUntil(() => Controller.TransitionReachedNewArea, 600));
			Assert.True(stats.AdBonusProtipSeen);
			System.Func<Drawable> adTip = () => Find(Controller.GameScreen.UILayer, d => d is Dialogs.Protip.ProtipDialog && HasText(d, "Free Buffs"));
			Assert.Null(adTip());
			Assert.True(game.Player.RunUntil(() => !Controller.Transistioning, 600));
			var tip = adTip();
			Assert.NotNull(tip);
			((Dialogs.Protip.ProtipDialog)tip).CloseClicked();
			// A closed tip leaves the stage; the test then moves back to area 1.
			Assert.False(OnStage(tip));
			MoveTo(1);
			AssertNoNewException(before);
		}

		private Hero HeroByID(int id)
		{
			return Controller.UserData.HeroHandler.GetHeroByID(id);
		}

		/// <summary>
		/// Hires the crusader and those in the seats before it, which reveal it.
		/// </summary>
		private void Hire(int heroId)
		{
			// Each crusader still at level 0 gets exactly its hire cost before its button is
			// clicked, so the gold is spent and no other purchase happens.
			for (int id = 1; id <= heroId; id++)
			{
				if (HeroByID(id).Level == 0)
				{
					SetGold(HeroByID(id).LevelCost);
					UI.BottomBar.HeroPanel.GetLevelUpButton(id).OnClick();
					game.Player.RunFrames(1);
				}
				Assert.True(HeroByID(id).Level > 0);
			}
		}

		/// <summary>
		/// Holds the key until it is released through here, across frames, unlike
		/// HostInput.PressKey, which releases it after one frame.
		/// </summary>
		private static void Hold(UnityEngine.KeyCode key, bool held)
		{
			UnityEngine.Internal.HostInput.SetKey(key, held);
		}

		[Fact]
		public void HeldModifierKeysSetHowManyLevelsAPressBuysUpToWhatTheGoldAllows()
		{
			int before = Exceptions;
			Hire(2);
			Hero hero = HeroByID(2);
			DrawableButton levelUp = UI.BottomBar.HeroPanel.GetLevelUpButton(2);
			// Shift buys 10, Ctrl 100, both 25; with neither, one level.
			var cases = new[]
			{
				new { Keys = new[] { UnityEngine.KeyCode.LeftShift }, Amount = 10 },
				new { Keys = new[] { UnityEngine.KeyCode.LeftControl }, Amount = 100 },
				new { Keys = new[] { UnityEngine.KeyCode.LeftControl, UnityEngine.KeyCode.LeftShift }, Amount = 25 },
				new { Keys = new UnityEngine.KeyCode[0], Amount = 1 },
			};
			// For each case the keys are held, two frames let the game read them, and the gold is
			// set to exactly the cost of that many levels before the click.
			foreach (var c in cases)
			{
				foreach (var key in c.Keys)
				{
					Hold(key, true);
				}
				game.Player.RunFrames(2);
				int level = hero.Level;
				SetGold(hero.FutureLevelCost(c.Amount));
				levelUp.OnClick();
				foreach (var key in c.Keys)
				{
					Hold(key, false);
				}
				game.Player.RunFrames(2);
				Assert.Equal(level + c.Amount, hero.Level);
			}

			// Shift with gold for 3 levels and a bit buys the 3 levels; too little for one buys none.
			Hold(UnityEngine.KeyCode.LeftShift, true);
			game.Player.RunFrames(2);
			int start = hero.Level;
			// The gold covers 3 levels but not 4, so Shift's 10 is cut down to the 3 affordable
			// levels.
			SetGold(hero.FutureLevelCost(4) - 1);
			levelUp.OnClick();
			Assert.Equal(start + 3, hero.Level);
			// One coin short of a single level: this click must buy nothing.
			SetGold(hero.LevelCost - 1);
			levelUp.OnClick();
			Hold(UnityEngine.KeyCode.LeftShift, false);
			game.Player.RunFrames(2);
			Assert.Equal(start + 3, hero.Level);
			AssertNoNewException(before);
		}

		[Fact]
		public void TheLevelMultiplierSelectorOffersItsAmountsAndMirrorsAnotherWithoutReporting()
		{
			// A separate selector, built apart from the bottom bar's own one.
			var selector = new BuyLevelMultiplySelector(BuyLevelMultiplySelector.ExpandDirection.UP);
			selector.Init(Controller);
			selector.InitBuyMaxButtons();
			var picked = new System.Collections.Generic.List<int>();
			selector.OnMultiplierSelected = picked.Add;
			// Each option opens the drop-down, picks the option, and must update the button's
			// label and close the drop-down, leaving no other button.
			foreach (var option in new[] { "x10", "x25", "x100", "x1" })
			{
				selector.Button.OnClick();
				((DrawableButton)Find(selector, d => d is DrawableButton && d != selector.Button && ((DrawableButton)d).Text.GetText() == option)).OnClick();
				Assert.Equal(option, selector.Button.Text.GetText());
				Assert.Null(Find(selector, d => d is DrawableButton && d != selector.Button));
			}
			// The callback received each choice once, in the order picked.
			Assert.Equal(new[] { 10, 25, 100, 1 }, picked);
			// Max is offered only with the talent that allows it.
			selector.Button.OnClick();
			Assert.Null(Find(selector, d => d is DrawableButton && ((DrawableButton)d).Text.GetText() == "Max"));
			// Setting the amount from code updates the label but must not call the callback, so
			// the count stays at 4.
			selector.MultiplierSelected(25);
			Assert.Equal("x25", selector.Button.Text.GetText());
			Assert.Equal(4, picked.Count);
			// The bar's own selector is centred in the gap left of its tabs, which sit at the right here.
			Assert.Equal(UI.BottomBar.X + UI.BottomBar.BottomBarTabs.X / 2, UI.BottomBar.GetLevelMultiplierPosition().x, 0);
		}

		[Fact]
		public void MaxLevelBuyingSpendsTheGoldOnTheCheapestNextLevelsUntilNoneIsAffordable()
		{
			int before = Exceptions;
			// Heroes 1 to 4 are hired and their levels recorded before buying.
			int[] ids = { 1, 2, 3, 4 };
			Hire(4);
			int[] levels = ids.Select(id => HeroByID(id).Level).ToArray();
			double gold = 1e6;
			SetGold(gold);
			// The checks follow with no frames run, so the buyer must finish its buying within
			// Start.
			new MaxHeroLevelBuyer().Start(Campaign);

			double spent = 0;
			for (int i = 0; i < ids.Length; i++)
			{
				Hero hero = HeroByID(ids[i]);
				// Buying has stopped only when each hero's next level costs more than the gold
				// left.
				Assert.True(hero.LevelCost > Campaign.Gold, "hero " + ids[i] + " could still level");
				for (int level = levels[i]; level < hero.Level; level++)
				{
					// Adds the cost of each level bought, from the old level up to the new one.
					spent += hero.GetCostOfLevelUpAtLevel(level);
				}
			}
			// More than one hero must have gained levels, so the gold went to more than one
			// crusader.
			Assert.True(ids.Count(id => HeroByID(id).Level > levels[System.Array.IndexOf(ids, id)]) > 1);
			// The gold left equals the starting gold minus that sum, to 3 decimal places.
			Assert.Equal(gold - spent, Campaign.Gold, 3);
			AssertNoNewException(before);
		}

		[Fact]
		public void ResetIdolsCountOnePerWholeBlockOfHeroLevels()
		{
			int before = Exceptions;
			var reset = Controller.UserData.ResetHandler;
			Hire(2);
			Hero hero = HeroByID(2);
			int per = reset.LevelsPerResetCurrency;
			SetGold(1e15);
			// Up to one level short of the next whole block: the leftover levels earn nothing yet.
			int levels = Controller.UserData.StatHandler.CountHeroLevels();
			// With 25 levels per idol and 60 hero levels, 60 % 25 is 10, so 14 more levels give
			// 74, one short of the next block of 75.
			int shortOfBlock = per - 1 - levels % per;
			if (shortOfBlock > 0)
			{
				hero.BulkLevelUp(shortOfBlock);
			}
			levels = Controller.UserData.StatHandler.CountHeroLevels();
			Assert.Equal(per - 1, levels % per);
			var info = reset.GenerateCurrentResetInfo();
			Assert.Equal(levels, info.HeroLevels);
			// Integer division: the 24 leftover levels of the example earn no idol yet.
			Assert.Equal(levels / per, info.Idols);
			// Without reset fatigue nothing is taken off.
			Assert.Equal(info.Idols, info.OriginalIdols);
			Assert.Equal(1.0, info.IdolDebuffMultiplier);

			// One more level completes the block and adds exactly one idol.
			hero.BulkLevelUp(1);
			Assert.Equal(levels / per + 1, reset.GenerateCurrentResetInfo().Idols);
			AssertNoNewException(before);
		}

		[Fact]
		public void InventoryTabShowsChestsRubiesAndIdolsAndUsesABuffThatTheTopBarThenShows()
		{
			int before = Exceptions;
			var user = Controller.UserData;
			var buffs = user.BuffHandler;
			// Buff 1 is the potion; one is added to the inventory so the test can use it.
			Defs.BuffDef potion = Defs.CrusadersGameDataSet.Instance.GetBuffDefByID(1);
			buffs.AddBuffInventory(potion.ID, 1);
			UI.BottomBar.BottomBarTabs.SetTab(BottomBarTabs.BottomBarTab.Inventory);
			game.Player.RunFrames(2);
			var panel = Find(UI.BottomBar, d => d is InventoryPanel);
			Assert.NotNull(panel);
			// The panel's chest count is the sum over every chest kind.
			int chests = user.ChestHandler.ChestCounts.Values.Sum();
			Assert.True(HasText(panel, "Total Chests x" + chests), "chests");
			Assert.True(HasText(panel, "Red Rubies x" + user.RedRubies), "rubies");
			// StartsWith, since the idols text continues after the total.
			Assert.NotNull(Find(panel, d => (d.GetText() ?? "").StartsWith("Idols x" + user.TotalResetCurrency)));

			// The first buff kind button drops down the DPS buffs; Use starts the potion.
			var menu = Find(panel, d => d is GameScreen.UIComponents.TopBar.BuffsQuickMenu);
			((DrawableButton)Find(menu, d => d is DrawableButton)).OnClick();
			var item = (GameScreen.UIComponents.TopBar.BuffsItemBox)Find(panel, d => d is GameScreen.UIComponents.TopBar.BuffsItemBox && ((GameScreen.UIComponents.TopBar.BuffsItemBox)d).Def != null && ((GameScreen.UIComponents.TopBar.BuffsItemBox)d).Def.ID == potion.ID);
			Assert.NotNull(item);
			// The potion's count before use; using it must lower the count by one, start the buff
			// and add its box to the top bar.
			int held = buffs.GetBuffsByType("global_dps_multiplier_mult").First(b => b.ID == potion.ID).InventoryAmount;
			((DrawableButton)Find(item, d => d is DrawableButton)).OnClick();
			game.Player.RunFrames(5);
			Assert.Equal(held - 1, buffs.GetBuffsByType("global_dps_multiplier_mult").First(b => b.ID == potion.ID).InventoryAmount);
			Assert.NotNull(buffs.GetActiveBuff(potion.ID));
			var box = (GameScreen.UIComponents.TopBar.ActiveBuffBox)Find(UI.TopBar.ActiveBuffBar, d => d is GameScreen.UIComponents.TopBar.ActiveBuffBox && ((GameScreen.UIComponents.TopBar.ActiveBuffBox)d).Def != null && ((GameScreen.UIComponents.TopBar.ActiveBuffBox)d).Def.ID == potion.ID);
			Assert.NotNull(box);
			// Back to the heroes tab, which later tests use.
			UI.BottomBar.BottomBarTabs.SetTab(BottomBarTabs.BottomBarTab.Heros);
			AssertNoNewException(before);
		}

		[Fact]
		public void StatsTabFollowsPlay()
		{
			int before = Exceptions;
			FinishTheTutorial();
			UI.BottomBar.BottomBarTabs.SetTab(BottomBarTabs.BottomBarTab.Stats);
			game.Player.RunFrames(2);
			var stats = Controller.UserData.StatHandler;
			// The click count before play; the loop runs up to 200 passes of 3 frames until a
			// click has counted.
			double clicks = stats.GetStatValue("Clicks");
			// Until a click counts: a monster still walking in, off the screen or under the cards,
			// is not clicked.
			for (int i = 0; i < 200 && stats.GetStatValue("Clicks") <= clicks; i++)
			{
				// Only a monster that GameTestHelpers.TakesClickAt accepts at its centre is
				// clicked.
				var monster = FindAll<Monster>(Controller.GameScreen.CharacterLayer).FirstOrDefault(m => TakesClickAt(m, game.Player, m.ScreenRect.center.x, m.ScreenRect.center.y));
				if (monster != null)
				{
					game.Player.Click(monster.ScreenRect.center.x, monster.ScreenRect.center.y);
				}
				game.Player.RunFrames(3);
			}
			Assert.True(stats.GetStatValue("Clicks") > clicks);
			SetGold(HeroOne.LevelCost);
			double gained = stats.GetStatValue("GoldGained");
			UI.BottomBar.HeroPanel.GetLevelUpButton(1).OnClick();
			// Spent gold is no gold gained.
			Assert.Equal(gained, stats.GetStatValue("GoldGained"));
			// Pairs of a text key for the row's label and the stat it shows; each row must read
			// "label : value", within 90 frames for the panel to refresh.
			string[,] rows = { { "stat_total_clicks_name", "Clicks" }, { "stat_monster_kills_name", "MonsterKills" }, { "stat_total_hero_levels_name", "TotalHeroLevels" }, { "stat_gold_gained_name", "GoldGained" } };
			Assert.True(game.Player.RunUntil(() => Enumerable.Range(0, rows.GetLength(0)).All(r => HasText(UI.BottomBar, Defs.CrusadersGameDataSet.Instance.GetTextDefineByKey(rows[r, 0]) + " : " + Engine.Utilities.Utils.FormatBigNumber(stats.GetStatValue(rows[r, 1])))), 90));
			UI.BottomBar.BottomBarTabs.SetTab(BottomBarTabs.BottomBarTab.Heros);
			AssertNoNewException(before);
		}

		[Fact]
		public void BottomBarTabsShowTheirPanels()
		{
			int before = Exceptions;
			BottomBarTabs tabs = UI.BottomBar.BottomBarTabs;
			// Every tab is opened in turn, heroes last, so the hero panel is on the stage at the
			// end.
			foreach (var tab in new[] { BottomBarTabs.BottomBarTab.DailyQuests, BottomBarTabs.BottomBarTab.Inventory, BottomBarTabs.BottomBarTab.Achievements, BottomBarTabs.BottomBarTab.Stats, BottomBarTabs.BottomBarTab.Heros })
			{
				tabs.SetTab(tab);
				game.Player.RunFrames(2);
			}
			Assert.True(OnStage(UI.BottomBar.HeroPanel));
			AssertNoNewException(before);
		}
	}
}
