/*
 * Two game-driven tests check the hero panel's max levels button and a potion running when the
 * player resets. The first buys the talent if the user lacks it and sets a known amount of gold.
 * It confirms the prompt and checks that many levels were bought until no seated hero can afford
 * its next one, then removes the talent in a finally block. The second plays out the tutorial,
 * moves to an objective with a reach_area goal, levels hero 1 to 100 and starts a potion. It then
 * resets through the upgrade button and starts the game again from the reset screen. Both compare
 * the host loop's exception count with a snapshot taken at the start.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.UIComponents;
using CrusadersGame.User;
using Engine.Display;
using Xunit;
using static CrusadersGame.Tests.GameTestHelpers;

namespace CrusadersGame.Tests
{
	/// <summary>
	/// The hero panel's max levels button once the talent is bought, and a potion running into a reset.
	/// </summary>
	[Collection("game")]
	public class HudMoreTests
	{
		/// <summary>
		/// Shared xUnit collection fixture: tests in the "game" collection run one at a time
		/// against the same game and user, so state left by one test is seen by the next.
		/// </summary>
		private readonly GameFixture game;

		public HudMoreTests(GameFixture game)
		{
			this.game = game;
		}

		/// <summary>
		/// Read fresh on each use because starting an objective or resetting replaces the
		/// controller, as the second test's waits rely on.
		/// </summary>
		private CrusadersGameController Controller
		{
			get { return game.Controller; }
		}

		private ActiveCampaignData Campaign
		{
			get { return Controller.ActiveCampaignData; }
		}

		[Fact]
		public void TheHeroPanelsMaxLevelsButtonSpendsTheGoldOnLevels()
		{
			// Snapshot of exceptions caught by the host loop; the last assert fails if any frame
			// run during the test threw, and it reports the last exception.
			int before = UnityEngine.Internal.HostLoop.ExceptionCount;
			game.Player.RunUntil(() => !Controller.Transistioning, 600);
			var talents = UserData.Instance.TalentHandler;
			AllowTalents(game.Player);
			var panel = Controller.GameScreen.UIController.BottomBar.HeroPanel;
			var button = Get<DrawableButton>(panel, "maxLevelButton");
			try
			{
				// The shared user may already hold the talent; BuyTalent answers through its
				// callback, so frames run until bought is set or the limit of 120 passes.
				if (talents.GetTalentLevel(4) < 1)
				{
					bool? bought = null;
					talents.BuyTalent(4, 1, ok => bought = ok);
					game.Player.RunUntil(() => bought.HasValue, 120);
					Assert.True(bought.Value);
				}
				Assert.True(OnStage(button), "max levels button shown");
				Hero hero = Controller.UserData.HeroHandler.GetHeroByID(1);
				// Adding the difference makes gold exactly 1e6 whatever it was before, which is
				// enough for the first level that gives the hero a level cost to compare.
				if (hero.Level == 0)
				{
					Campaign.AddGold(1e6 - Campaign.Gold);
					panel.GetLevelUpButton(1).OnClick();
				}
				int level = hero.Level;
				// For example, with 250 gold this adds 999,999,750, leaving exactly 1e9 for the
				// max button to spend.
				Campaign.AddGold(1e9 - Campaign.Gold);
				button.OnClick();
				// The max button asks first; the first message box found on stage is taken as that
				// prompt and confirmed.
				var box = FindAll<Engine.Dialogs.MessageBox>(Drawable.Root).FirstOrDefault(OnStage);
				Assert.NotNull(box);
				box.ClickedOK();
				game.Player.RunFrames(2);
				// More than ten levels from a billion gold shows a bulk purchase, and the gold it
				// left must be below 1e9 but not negative.
				Assert.True(hero.Level > level + 10, "levels bought: " + (hero.Level - level));
				Assert.True(Campaign.Gold < 1e9 && Campaign.Gold >= 0);
				// No seated hero's next level is still affordable.
				foreach (Hero h in Controller.UserData.HeroHandler.Heroes.Where(h => h.InSeat && h.Level > 0))
				{
					Assert.True(h.LevelCost > Campaign.Gold);
				}
			}
			finally
			{
				// Other tests expect a user without this talent: take it back off.
				RemoveTalent(game.Player, 4);
			}
			Assert.True(before == UnityEngine.Internal.HostLoop.ExceptionCount, "exception: " + UnityEngine.Internal.HostLoop.LastException);
		}
	
		/// <summary>
		/// First drawable of type T under the root that is visible and on stage, or null if there
		/// is none.
		/// </summary>
		private T FindOnStage<T>() where T : Drawable
		{
			return FindAll<T>(Drawable.Root).FirstOrDefault(d => d.Visible && OnStage(d));
		}

		[Fact]
		public void APotionRunningIntoAResetLeavesTheResetScreenWorking()
		{
			int before = UnityEngine.Internal.HostLoop.ExceptionCount;
			var tutorial = Controller.TutorialController;
			// Each pass keeps gold at 1e6, closes a visible tip, buys hero 1's first level and
			// clicks a clickable monster on every third pass; after 3000 passes the assert fails
			// if the tutorial is still active.
			for (int i = 0; i < 3000 && tutorial.Active; i++)
			{
				Campaign.AddGold(1e6 - Campaign.Gold);
				var dialog = FindAll<Dialogs.Tutorial.TutorialDialog>(Engine.Dialogs.DialogManager.Instance.GetTutorialLayer()).FirstOrDefault(d => d.Visible);
				if (dialog != null) dialog.CloseButton.OnClick();
				if (Controller.UserData.HeroHandler.GetHeroByID(1).Level == 0) Controller.GameScreen.UIController.BottomBar.HeroPanel.GetLevelUpButton(1).OnClick();
				var monster = FindAll<Monster>(Controller.GameScreen.CharacterLayer).FirstOrDefault(m => TakesClickAt(m, game.Player, m.ScreenRect.center.x, m.ScreenRect.center.y));
				if (monster != null && i % 3 == 0) game.Player.Click(monster.ScreenRect.center.x, monster.ScreenRect.center.y);
				game.Player.RunFrames(1);
			}
			Assert.False(tutorial.Active);
			Defs.ObjectiveDef objective = Controller.UserData.ObjectiveHandler.CurrentObjective;
			// The reset screen later restarts this objective, which must have a reach_area goal.
			// If it lacks one, the campaign's first such objective is started through campaign
			// select, and the abandon prompt is confirmed.
			if (objective.GetCompleteCondition("reach_area") == null)
			{
				var goal = objective.CampaignDef.Objectives.First(o => o.GetCompleteCondition("reach_area") != null);
				// Kept so the wait can tell when a new controller with an area has replaced this
				// one.
				var playing = Controller;
				var campaigns = (Dialogs.CampaignSelect.CampaignSelectDialog)Dialogs.GameDialogs.Instance.ShowCampaignSelectDialog(Controller.UserData.ObjectiveHandler.ObjectiveStatus, null, true);
				campaigns.ShowObjective(goal);
				campaigns.StartObjectiveClicked();
				FindOnStage<Dialogs.AbandonCampaignDialog>().ClickedOK();
				Assert.True(game.Player.RunUntil(() => Controller != null && Controller != playing && Controller.Area != null, 2000), "objective chosen");
				objective = goal;
			}
			game.Player.RunUntil(() => !Controller.Transistioning, 600);
			var user = Controller.UserData;
			Hero hero = user.HeroHandler.GetHeroByID(1);
			// Each pass sets gold to 1e15 and fires a level amount of 100 before clicking,
			// repeating until hero 1 reaches level 100.
			while (hero.Level < 100)
			{
				Campaign.AddGold(1e15 - Campaign.Gold);
				Campaign.EventDispatcher.FireHeroLevelAmount(100);
				Controller.GameScreen.UIController.BottomBar.HeroPanel.GetLevelUpButton(1).OnClick();
			}
			Campaign.EventDispatcher.FireHeroLevelAmount(-1);
			int goalArea = Engine.Utilities.SafeRead.Int(objective.GetCompleteCondition("reach_area"), "area");
			// If the goal area is not yet reachable, the area just before it is reported
			// completed; for a goal of 50, area 49 is fired.
			if (Campaign.HighestAvailableAreaLevel < goalArea)
			{
				Campaign.EventDispatcher.FireAreaCompleted(Campaign.CampaignDef.GetAreaByLevel(Campaign, goalArea - 1), 1);
			}
			// A potion runs, shown in the top bar, when the player resets.
			user.BuffHandler.AddBuffInventory(1);
			user.BuffHandler.UserActivateBuff(Controller, 1);
			game.Player.RunFrames(2);
			// Buying this upgrade of hero 1 brings up the reset warning, whose Reset button is
			// found by its text.
			Controller.GameScreen.UIController.BottomBar.HeroPanel.GetUpgradeButton(1, 96).PurchaseButtonClicked();
			game.Player.RunFrames(2);
			var warning = FindOnStage<Dialogs.SoftReset.SoftResetWarningDialog>();
			FindAll<DrawableButton>(warning).First(b => b.Visible && b.Text.GetText() == "Reset").OnClick();
			Assert.True(game.Player.RunUntil(() => FindOnStage<ResetScreen.SoftResetScreen>() != null, 300), "reset screen");
			game.Player.RunFrames(30);
			Assert.True(before == UnityEngine.Internal.HostLoop.ExceptionCount, "exception: " + UnityEngine.Internal.HostLoop.LastException);

			// The game starts again after the reset screen.
			var screen = FindOnStage<ResetScreen.SoftResetScreen>();
			// The reset panel's button starts the reset; the rewards panel's visible button
			// appears later and is polled for up to 600 frames.
			FindAll<DrawableButton>(screen).First(b => b.Parent is ResetScreen.ResetButtonPanel).OnClick();
			DrawableButton close = null;
			Assert.True(game.Player.RunUntil(() => (close = FindAll<DrawableButton>(screen).FirstOrDefault(b => b.Visible && b.Parent is ResetScreen.ResetRewardsPanel)) != null, 600), "close button");
			var oldController = Controller;
			close.OnClick();
			// Closing the reset screen leaves campaign select on stage, and the same reach_area
			// objective is restarted from it.
			var select = FindOnStage<Dialogs.CampaignSelect.CampaignSelectDialog>();
			select.ShowObjective(objective);
			select.StartObjectiveClicked();
			Assert.True(game.Player.RunUntil(() => Controller != null && Controller != oldController && Controller.Area != null, 2000), "game screen");
			game.Player.RunFrames(10);
			Assert.True(before == UnityEngine.Internal.HostLoop.ExceptionCount, "exception: " + UnityEngine.Internal.HostLoop.LastException);
		}
}
}
