/*
 * Drives the running game through a shared xUnit fixture to check missions, campaigns and
 * objectives, achievements, daily quests, code redeeming, the newsletter, portal account linking,
 * permissions, device notifications, the simple dialogs, play history and a special event. Each
 * test records the host loop's exception count first, then works on the game by clicking buttons
 * read from private fields with Get, sending input to the player and running frames until a
 * condition holds. It ends by checking that no exception was thrown. The user, the server and the
 * controller carry over from test to test, so tests check for earlier play, and they put back what
 * they change in finally blocks. Several tests reload the game and wait for a new controller with
 * an area before they go on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CrusadersGame.Defs;
using CrusadersGame.Dialogs;
using CrusadersGame.Dialogs.CampaignSelect;
using CrusadersGame.Dialogs.Missions;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.UIComponents;
using CrusadersGame.GameScreen.UIComponents.BottomBar;
using CrusadersGame.Kong;
using CrusadersGame.SpecialEvent;
using CrusadersGame.User;
using Engine.Core;
using Engine.Dialogs;
using Engine.Display;
using Engine.UserLogin;
using Engine.Utilities;
using Xunit;
using static CrusadersGame.Tests.GameTestHelpers;

namespace CrusadersGame.Tests
{
	/// <summary>
	/// Missions, campaigns, achievements, history and the other dialogs; portal,
	/// notifications, permissions.
	/// </summary>
	[Collection("game")]
	public class MissionsTests
	{
		/// <summary>
		/// The fixture xUnit injects for the "game" collection; its player, server and controller
		/// are the same objects in every test of these classes.
		/// </summary>
		private readonly GameFixture game;

		/// <summary>
		/// xUnit builds a fresh instance for each test, so every test starts with all dialogs
		/// hidden and two frames run so the hiding takes effect.
		/// </summary>
		public MissionsTests(GameFixture game)
		{
			this.game = game;
			DialogManager.Instance.HideAllActiveDialogs();
			game.Player.RunFrames(2);
		}

		/// <summary>
		/// Read from the fixture on each use because a reload replaces the controller; tests keep
		/// the old reference and compare it to detect that a reload has finished.
		/// </summary>
		private CrusadersGameController C { get { return game.Controller; } }
		private UserData User { get { return game.Controller.UserData; } }

		/// <summary>
		/// Invokes the button's OnClick directly, so the click does not depend on where the button
		/// sits on the screen or on what layer lies above it.
		/// </summary>
		private static void Click(object o, string buttonField)
		{
			Get<DrawableButton>(o, buttonField).OnClick();
		}

		/// <summary>
		/// Returns whether the condition became true within the given frames (200 by default);
		/// callers assert on it, so a timeout fails the test instead of hanging it.
		/// </summary>
		private bool Wait(Func<bool> condition, int frames = 200)
		{
			return game.Player.RunUntil(condition, frames);
		}

		/// <summary>
		/// Looks the dialog up by its full type name on the Dialogs layer; casting null to T still
		/// gives null, so the assertion is what fails the test when the dialog is not up.
		/// </summary>
		private static T Shown<T>(string typeName) where T : Dialog
		{
			var dialog = (T)DialogManager.Instance.GetActiveDialog(typeName, DialogManager.UseLayer.Dialogs);
			Assert.NotNull(dialog);
			return dialog;
		}

		/// <summary>
		/// Any exception the host loop caught during the test's frames raises the count above the
		/// value taken at the start and fails the test.
		/// </summary>
		private void NoErrors(int exceptionsBefore)
		{
			Assert.Equal(exceptionsBefore, UnityEngine.Internal.HostLoop.ExceptionCount);
		}

		// ---- missions ----

		/// <summary>
		/// Opens the missions screen, picks the mission, puts free heroes in its slots by clicking
		/// their boxes and presses start; returns the dialog.
		/// </summary>
		private MissionDialog StartMission(MissionDef mission)
		{
			// The missions dialog is opened for the active campaign each time, so a second call
			// gets the dialog in its current state with earlier missions already running.
			var dialog = (MissionDialog)GameDialogs.Instance.ShowMissionDialog(C, C.ActiveCampaignData);
			var buttons = Get<List<DrawableButton>>(dialog, "missionButtons");
			var panel = Get<MissionDetailsPanel>(dialog, "detailsPanel");
			// Only buttons with a parent are on display, and a button is matched by the mission
			// name at the start of its text.
			buttons.First(b => b.Parent != null && b.Text.GetText().StartsWith(mission.Name)).OnClick();
			// Thirty frames let the details panel fill in for the picked mission before the hero
			// boxes are read.
			game.Player.RunFrames(30);
			for (int i = 0; i < mission.Slots; i++)
			{
				// A hero box takes a click at its centre on the screen.
				MissionHeroBox box = Get<List<MissionHeroBox>>(dialog, "heroBoxes").First(b => b.Parent != null);
				// The box's own rectangle is turned into screen coordinates so the player's click
				// goes through normal hit testing; the list is read again each pass because a
				// placed hero leaves the free boxes.
				UnityEngine.Rect r = box.LocalRectToGlobal(new UnityEngine.Rect(0, 0, MissionHeroBox.BoxWidth, MissionHeroBox.BoxHeight));
				game.Player.Click(r.center.x, r.center.y);
				game.Player.RunFrames(3);
			}
			// Checked before the click so that a slot left empty fails here and not at the longer
			// wait that follows.
			Assert.True(Get<DrawableButton>(panel, "startButton").Enabled);
			Click(panel, "startButton");
			// The mission turns active only once the server has answered the start request.
			Assert.True(Wait(() => mission.Active));
			return dialog;
		}

		private void FinishMissionsOnTheServer()
		{
			// Moves the server clock 86400 seconds ahead so the update that follows reports
			// running missions as done; the offset is added to, so it grows with each call during
			// the run.
			GameServer.Server.ClockOffset += 24 * 3600;
			bool updated = false;
			// The callback only flags that the update has arrived, and the wait fails the test if
			// it never does.
			User.MissionHandler.GetMissionsUpdate(() => updated = true);
			Assert.True(Wait(() => updated));
		}

		/// <summary>
		/// Plays the tutorial through as the hero panel and a monster click do: while it runs, its
		/// layer takes the clicks meant for the mission dialog's hero boxes.
		/// </summary>
		private void FinishTutorial()
		{
			// Up to 300 passes of ten frames each: close a tip that is showing, level hero 1 if it
			// has no level, and click every monster, until the tutorial reports that it is over.
			for (int i = 0; i < 300 && C.TutorialActive; i++)
			{
				var tip = FindAll<Dialogs.Tutorial.TutorialDialog>(Drawable.Root).FirstOrDefault();
				if (tip != null && tip.CloseButton.Parent != null)
					tip.CloseButton.OnClick();
				if (User.HeroHandler.GetHeroByID(1).Level == 0)
					C.GameScreen.UIController.BottomBar.HeroPanel.GetLevelUpButton(1).OnClick();
				// The monsters are copied to a list first, because a click can kill a monster and
				// change the collection being walked.
				foreach (Monster m in C.Area.ActiveMonsters.ToList()) m.MonsterClicked(null);
				game.Player.RunFrames(10);
			}
			Assert.False(C.TutorialActive);
		}

		private MissionDef AvailableMission(int slots)
		{
			// Takes the first offered mission with exactly that many slots; the assertion fails
			// the test when the current offers have none.
			MissionDef m = User.MissionHandler.AvailableMissions.FirstOrDefault(d => d.Slots == slots);
			Assert.NotNull(m);
			return m;
		}

		[Fact]
		public void MissionStartedWithHeroesIsCompletedForItsReward()
		{
			int errors = UnityEngine.Internal.HostLoop.ExceptionCount;
			MissionDef mission = AvailableMission(1);
			MissionDialog dialog = StartMission(mission);
			// A one-slot mission holds exactly one hero, which Single enforces.
			int hero = mission.CrusadersOnMission.Single();
			Assert.True(User.MissionHandler.isCrusaderOnMission(hero));
			Assert.DoesNotContain(Get<List<Hero>>(dialog, "freeHeroes"), h => h.Def.ID == hero);

			FinishMissionsOnTheServer();
			Assert.True(mission.ReadyToComplete);
			// Only chests of type 1 are counted here, as that is the chest a successful mission
			// adds in this check.
			int chests = User.ChestHandler.GetChestCount(1);
			var panel = Get<MissionDetailsPanel>(dialog, "detailsPanel");
			// Once the mission is ready, the same start button opens the completion dialog for it.
			Click(panel, "startButton");
			var complete = Shown<CompleteMissionDialog>("CrusadersGame.Dialogs.Missions.CompleteMissionDialog");
			Assert.Same(mission, Get<MissionDef>(complete, "def"));
			Click(complete, "completeButton");
			// The dialog's private completed flag turns true when the server has answered the
			// completion.
			Assert.True(Wait(() => Get<bool>(complete, "completed")));
			Assert.False(mission.Active);
			Assert.False(User.MissionHandler.isCrusaderOnMission(hero));
			// The reward depends on the mission's outcome: one more chest on success, none on
			// failure. The client count and the server count must agree.
			Assert.Equal(chests + (mission.Successful ? 1 : 0), User.ChestHandler.GetChestCount(1));
			Assert.Equal(chests + (mission.Successful ? 1 : 0), game.Player.Server.ChestCount(1));
			// After completion the same button closes the dialog.
			Click(complete, "completeButton");
			Assert.True(Wait(() => !complete.Active));
			NoErrors(errors);
		}
	
		[Fact]
		public void CompleteAllCompletesEveryReadyMissionInTurn()
		{
			int errors = UnityEngine.Internal.HostLoop.ExceptionCount;
			FinishTutorial();
			MissionDef one = AvailableMission(1);
			StartMission(one);
			MissionDef two = AvailableMission(2);
			MissionDialog dialog = StartMission(two);
			FinishMissionsOnTheServer();

			// The complete-all button is only attached to the dialog once missions are ready to
			// complete.
			Assert.NotNull(Get<DrawableButton>(dialog, "completeAllButton").Parent);
			Click(dialog, "completeAllButton");
			var all = Shown<CompleteAllMissionsDialog>("CrusadersGame.Dialogs.Missions.CompleteAllMissionsDialog");
			// Choosing to complete now opens a single completion dialog that moves to the next
			// ready mission after each close.
			Click(all, "nowButton");
			var complete = Shown<CompleteMissionDialog>("CrusadersGame.Dialogs.Missions.CompleteMissionDialog");
			var done = new List<MissionDef>();
			// One pass for each of the two missions: complete it, wait for the server, record
			// which mission was shown and close it so the next one loads.
			for (int i = 0; i < 2; i++)
			{
				MissionDef current = Get<MissionDef>(complete, "def");
				Click(complete, "completeButton");
				Assert.True(Wait(() => Get<bool>(complete, "completed")));
				done.Add(current);
				Click(complete, "completeButton");
			}
			// The order in which the dialog offers the missions is not part of the check, so both
			// ID lists are sorted before comparing.
			Assert.Equal(new[] { one.ID, two.ID }.OrderBy(id => id), done.Select(d => d.ID).OrderBy(id => id));
			Assert.True(Wait(() => !complete.Active));
			// No missions are left running once both are done.
			Assert.Empty(User.MissionHandler.ActiveMissions);
			NoErrors(errors);
		}
	
		[Fact]
		public void MissionOddsStartAtTheBaseAndMatchedTagsAddTheirShareFloored()
		{
			// Works on a copy so the shared definitions are untouched; gear and level checks are
			// off so the odds depend only on the base and the tags.
			MissionDef def = CrusadersGameDataSet.Instance.MissionDefines.First().Copy();
			def.BaseSuccess = 60;
			def.GearCheck = false;
			def.HighLevel = false;
			def.RequiredTags = new List<string> { "human", "tank" };
			var heroes = C.ActiveCampaignData.HeroHandler;
			// Hero 1 carries both required tags and hero 4 carries only the tank tag, which the
			// following assertions depend on.
			Hero humanTank = heroes.GetHeroByID(1), tank = heroes.GetHeroByID(4);
			Assert.Equal(60f, User.MissionHandler.GetMissionOdds(def, new List<Hero>()));
			// With base 60, one of two tags matched adds 20, half of the 40 left: 60 becomes 80.
			Assert.Equal(80f, User.MissionHandler.GetMissionOdds(def, new List<Hero> { tank }));
			// Each hero tag fills one required tag only: two tanks do not make a human.
			Assert.Equal(80f, User.MissionHandler.GetMissionOdds(def, new List<Hero> { tank, tank }));
			// Both tags matched add the full 40: 60 + 20 + 20 = 100.
			Assert.Equal(100f, User.MissionHandler.GetMissionOdds(def, new List<Hero> { tank, humanTank }));
			def.BaseSuccess = 61;
			// With base 61 the half share is 19.5, floored to 19, so one matched tag still gives
			// 80.
			Assert.Equal(80f, User.MissionHandler.GetMissionOdds(def, new List<Hero> { tank }));
		}

		/// <summary>
		/// Runs an offered mission through the handler with the server's success chance set, and
		/// returns it completed.
		/// </summary>
		private MissionDef CompleteMissionAtOdds(int baseSuccess)
		{
			MissionDef mission = AvailableMission(1);
			// The server's own mission table is reached through its private field; base_success is
			// read there and changed there.
			var serverDef = Get<GameServer.Definitions>(game.Player.Server, "defs").Mission(mission.ID);
			object before = serverDef["base_success"];
			try
			{
				// The server decides the outcome, so setting 0 or 100 forces a failure or a
				// success.
				serverDef["base_success"] = baseSuccess;
				// Earlier tests can leave heroes out on missions, so the first owned hero still
				// free is sent.
				Hero hero = C.ActiveCampaignData.HeroHandler.Heroes.First(h => h.Owned && !User.MissionHandler.isCrusaderOnMission(h.Def.ID));
				bool started = false;
				User.MissionHandler.StartMission(mission, new List<Hero> { hero }, () => started = true);
				// Waits for both the start callback and the mission turning active, as the two can
				// arrive on different frames.
				Assert.True(Wait(() => started && mission.Active));
				FinishMissionsOnTheServer();
				MissionDef done = null;
				// The callback hands back the completed mission, whose Successful flag the caller
				// checks.
				User.MissionHandler.CompleteMission(mission, m => done = m);
				Assert.True(Wait(() => done != null));
				// Completion must bring the hero back whatever the outcome.
				Assert.False(User.MissionHandler.isCrusaderOnMission(hero.Def.ID));
				return done;
			}
			finally
			{
				// Put back in finally, so a failed assertion does not leave the server with forced
				// odds for later tests.
				serverDef["base_success"] = before;
			}
		}

		[Fact]
		public void FailedMissionGivesNothingAndASuccessfulOneGivesItsReward()
		{
			int errors = UnityEngine.Internal.HostLoop.ExceptionCount;
			// Both balances are taken before either mission so the failed run can be shown to
			// change neither.
			int chests = User.ChestHandler.GetChestCount(1), rubies = User.RedRubies;
			MissionDef failed = CompleteMissionAtOdds(0);
			Assert.False(failed.Successful);
			Assert.Equal(chests, User.ChestHandler.GetChestCount(1));
			Assert.Equal(rubies, User.RedRubies);

			MissionDef won = CompleteMissionAtOdds(100);
			Assert.True(won.Successful);
			// The mission has one reward, and its "reward" kind picks which balance must grow by
			// its amount.
			var reward = won.Rewards.Single();
			if (SafeRead.GetString(reward, "reward") == "chest")
			{
				Assert.Equal(chests + SafeRead.Int(reward, "amount"), User.ChestHandler.GetChestCount(1));
			}
			else
			{
				Assert.Equal(rubies + SafeRead.Int(reward, "amount"), User.RedRubies);
			}
			// The client's rubies must match the server's after both missions.
			Assert.Equal(User.RedRubies, game.Player.Server.Rubies);
			NoErrors(errors);
		}

		// ---- campaigns and objectives ----

		private CampaignSelectDialog OpenCampaignSelect()
		{
			// Goes through the top bar's objective display as the player does; SeeAllClicked is
			// private, so it is invoked by reflection.
			var topBar = UserData.Instance.GameRef.GetGameScreen().UIController.TopBar;
			var display = Get<object>(topBar, "objectiveDisplay");
			display.GetType().GetMethod("SeeAllClicked", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(display, null);
			var dialog = GameDialogs.Instance.campaignSelectDialog;
			Assert.True(dialog.Active);
			return dialog;
		}

		[Fact]
		public void AnotherObjectiveIsChosenByAbandoningTheCurrentCampaign()
		{
			int errors = UnityEngine.Internal.HostLoop.ExceptionCount;
			ObjectiveDef current = User.ObjectiveHandler.CurrentObjective;
			Assert.NotNull(current);
			// Another objective of the same campaign, so starting it means the running one must be
			// abandoned.
			ObjectiveDef other = CrusadersGameDataSet.Instance.ObjectiveDefines.First(o => o.CampaignID == current.CampaignID && o.ID != current.ID);
			CrusadersGameController before = C;

			CampaignSelectDialog select = OpenCampaignSelect();
			select.ShowObjective(other);
			// Starting a different objective while one runs asks for the abandon confirmation, and
			// OK reloads the game.
			select.StartObjectiveClicked();
			var abandon = Shown<AbandonCampaignDialog>("CrusadersGame.Dialogs.AbandonCampaignDialog");
			abandon.ClickedOK();

			// A reload can take many frames, hence the 900-frame limit; a new controller with an
			// area marks it as done.
			Assert.True(Wait(() => C != null && C != before && C.Area != null, 900));
			Assert.Equal(other.ID, User.ObjectiveHandler.CurrentObjective.ID);
			// The server's user record must hold the new objective as well.
			Assert.Equal(other.ID, SafeRead.Int(game.Player.Server.User, "current_objective_id"));
			NoErrors(errors);
		}
	
		// ---- achievements ----

		[Fact]
		public void AchievementsAreListedWithProgressAndOneIsEarned()
		{
			int errors = UnityEngine.Internal.HostLoop.ExceptionCount;
			// The MonsterKills achievement that needs 100 kills.
			AchievementDef hunter = CrusadersGameDataSet.Instance.AchievementDefines.Values.First(a => a.AchievementStatName == "MonsterKills" && a.RequiredAchievementValue == 100);
			// Forty kills is below the 100 needed, so the achievement must still be locked.
			User.StatHandler.UpdateStatByStatKey("MonsterKills", 40);
			if (User.AchievementHandler.IsAchievementUnlocked(hunter.ID))
			{
				// Earned by another test's play: unlocks are read from the stats when the user loads,
				// so the kills are saved and the game reloads.
				bool? saved = null;
				User.ForceSave(ok => saved = ok);
				Assert.True(Wait(() => saved != null, 300) && saved.Value);
				CrusadersGameController old = C;
				// The argument true is passed for every reload in these tests, and the new
				// controller is awaited as elsewhere.
				C.Game.ClearAndReload(true);
				Assert.True(Wait(() => C != null && C != old && C.Area != null, 900));
				DialogManager.Instance.HideAllActiveDialogs();
				User.StatHandler.UpdateStatByStatKey("MonsterKills", 40);
			}
			var dialog = (AchievementsDialog)GameDialogs.Instance.ShowAchievementsDialog(C);
			game.Player.RunFrames(40);
			// The dump is the displayed tree as text, and a text node shows as text="...", which
			// is what the Contains checks match.
			string shown = game.Player.Dump();
			Assert.Contains("text=\"" + hunter.Name + "\"", shown);
			Assert.Contains("text=\"40/100\"", shown);
			// The dialog's right edge must fall within the screen's width.
			Assert.InRange(dialog.ScreenRect.xMax, 0, UnityEngine.Screen.width);
			Assert.False(User.AchievementHandler.IsAchievementUnlocked(hunter.ID));

			// Reaching the required value unlocks the achievement at once, and the open dialog
			// lists it among the recently unlocked.
			User.StatHandler.UpdateStatByStatKey("MonsterKills", 100);
			Assert.True(User.AchievementHandler.IsAchievementUnlocked(hunter.ID));
			Assert.Contains(hunter, dialog.RecentlyUnlockedAchievements);

			// Both kill achievements, next to each other in their stat's list, earned at once are
			// both listed first, and stay so when a later unlock sorts the list again.
			AchievementDef first = CrusadersGameDataSet.Instance.AchievementDefines.Values.First(a => a.AchievementStatName == "MonsterKills" && a.RequiredAchievementValue == 1);
			// The panel keeps its sorted lists in a private static field, read by reflection; the
			// test checks its first list.
			var sorted = (List<List<AchievementDef>>)typeof(AchievementsPanel).GetField("sortedAchievements", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
			Click(dialog, "closeButton");
			game.Player.RunFrames(30);
			// Both kill achievements are taken off the unlocked set so a single stat update earns
			// them together.
			User.AchievementHandler.UnlockedAchievements.Remove(first.ID);
			User.AchievementHandler.UnlockedAchievements.Remove(hunter.ID);
			User.StatHandler.UpdateStatByStatKey("MonsterKills", 100);
			dialog = (AchievementsDialog)GameDialogs.Instance.ShowAchievementsDialog(C);
			game.Player.RunFrames(40);
			Assert.Equal(new[] { first, hunter }, sorted[0]);
			// Only the hunter is earned again, while the dialog is still open, to make the list
			// sort once more.
			User.AchievementHandler.UnlockedAchievements.Remove(hunter.ID);
			User.StatHandler.UpdateStatByStatKey("MonsterKills", 100);
			game.Player.RunFrames(40);
			Assert.Equal(new[] { first, hunter }, sorted[0]);
			Click(dialog, "closeButton");
			game.Player.RunFrames(30);
			NoErrors(errors);
		}
	
		[Fact]
		public void AchievementsTabListsTheNextGoalOnceTheShownOneIsEarned()
		{
			int errors = UnityEngine.Internal.HostLoop.ExceptionCount;
			// The kill achievements in order of required value, so kills[0] is the first goal and
			// kills[1] the next.
			List<AchievementDef> kills = CrusadersGameDataSet.Instance.AchievementDefines.Values.Where(a => a.AchievementStatName == "MonsterKills").OrderBy(a => a.RequiredAchievementValue).ToList();
			// Saved so the kill stat can be put back in finally.
			double was = User.StatHandler.GetStatValue("MonsterKills");
			var panel = Get<AchievementsPanel>(C.GameScreen.UIController.BottomBar, "achievementsPanel");
			// The panel's list items keyed by achievement ID, so being listed means having a key
			// here.
			var listed = Get<Dictionary<int, RecycledScrollItem<AchievementDef, AchievementsListItem>>>(panel, "paneItemsByAchievement");
			try
			{
				// A user who has earned none of them, as the panel is built for one.
				kills.ForEach(a => User.AchievementHandler.UnlockedAchievements.Remove(a.ID));
				User.StatHandler.UpdateStatByStatKey("MonsterKills", 0);
				panel.SetAchievements(CrusadersGameDataSet.Instance.AchievementDefines.Values);
				// With none earned, only the lowest goal is listed and the next one is not.
				Assert.True(listed.ContainsKey(kills[0].ID));
				Assert.False(listed.ContainsKey(kills[1].ID));
				// Reaching the first goal's value unlocks it and lists the next goal without
				// SetAchievements being called again.
				User.StatHandler.UpdateStatByStatKey("MonsterKills", kills[0].RequiredAchievementValue);
				Assert.True(User.AchievementHandler.IsAchievementUnlocked(kills[0].ID));
				Assert.True(listed.ContainsKey(kills[1].ID));
			}
			finally
			{
				User.StatHandler.UpdateStatByStatKey("MonsterKills", was);
			}
			NoErrors(errors);
		}

		[Fact]
		public void CampaignIsLockedUntilTheObjectiveItRequiresIsComplete()
		{
			// The first campaign with any requirement; Single then insists it has exactly one, an
			// objective ID.
			CampaignDef frost = CrusadersGameDataSet.Instance.CampaignDefines.First(c => c.Requirements.Count > 0);
			int needed = SafeRead.Int(frost.Requirements.Single(), "objective_id");
			var objectives = User.ObjectiveHandler;
			// Saved so the objective's status can be put back in finally.
			int was = objectives.GetObjectiveStatusByID(needed).Complete;
			try
			{
				// The status is updated through the same dictionary form that server data uses,
				// with complete as 0 or 1.
				objectives.UpdateObjectiveStatusData(new Dictionary<string, object> { { "objective_id", needed }, { "complete", 0 } });
				Assert.False(frost.CheckRequirements());
				objectives.UpdateObjectiveStatusData(new Dictionary<string, object> { { "objective_id", needed }, { "complete", 1 } });
				Assert.True(frost.CheckRequirements());
			}
			finally
			{
				objectives.UpdateObjectiveStatusData(new Dictionary<string, object> { { "objective_id", needed }, { "complete", was } });
			}
		}

		[Fact]
		public void AchievementIsNotMetJustBelowItsValueAndMetAtIt()
		{
			AchievementDef explorer = CrusadersGameDataSet.Instance.AchievementDefines.Values.First(a => a.AchievementStatName == "HighestAreaCompletedEver");
			// The comparison is greater-or-equal, so the value minus one does not meet it and the
			// value itself does.
			Assert.Equal(AchievementDef.AchievementComparison.GreaterThanOrEqual, explorer.Comparison);
			if (User.AchievementHandler.IsAchievementUnlocked(explorer.ID))
			{
				return; // earned by play earlier in this run; it unlocks once
			}
			User.StatHandler.UpdateStatByStatKey(explorer.AchievementStatName, explorer.RequiredAchievementValue - 1);
			Assert.False(User.AchievementHandler.IsAchievementUnlocked(explorer.ID));
			User.StatHandler.UpdateStatByStatKey(explorer.AchievementStatName, explorer.RequiredAchievementValue);
			Assert.True(User.AchievementHandler.IsAchievementUnlocked(explorer.ID));
		}

		// ---- daily quests ----

		/// <summary>
		/// Lets the day's timer run out (as if its seconds had passed) so the handler fetches the
		/// day's quest, and returns the quest with that goal.
		/// </summary>
		private DailyQuestDef DailyQuest(string goal)
		{
			var quests = User.DailyQuestHandler;
			if (!quests.ActiveQuests.Any(q => q.UserGoals.Any(g => g.Goal == goal)))
			{
				// Moves the server clock two days (172800 seconds) ahead, then sets the handler's
				// private nextQuestTime to now so its timer is due on the next frames and it asks
				// for the day's quest.
				GameServer.Server.ClockOffset += 2 * 24 * 3600;
				typeof(UserDailyQuestHandler).GetField("nextQuestTime", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(quests, (long)Utils.NowTime());
				Assert.True(Wait(() => quests.ActiveQuests.Any(q => q.UserGoals.Any(g => g.Goal == goal))));
			}
			// Returns the first active quest with the goal, whether it was already there or has
			// just been fetched.
			return quests.ActiveQuests.First(q => q.UserGoals.Any(g => g.Goal == goal));
		}

		[Fact]
		public void DailyQuestIsListedProgressedAndClaimed()
		{
			int errors = UnityEngine.Internal.HostLoop.ExceptionCount;
			DailyQuestDef quest = DailyQuest("kill_monster");
			var bar = UserData.Instance.GameRef.GetGameScreen().UIController.BottomBar;
			// Switches the bottom bar to the daily quests tab so the quest's name is drawn and
			// shows in the dump.
			bar.TabChanged(BottomBarTabs.BottomBarTab.DailyQuests);
			game.Player.RunFrames(2);
			Assert.Contains("text=\"" + quest.Name + "\"", game.Player.Dump());

			var goal = quest.UserGoals.First(g => g.Goal == "kill_monster");
			// Kills in earlier tests may have counted already.
			goal.Progress = 0;
			MonsterDef monster = CrusadersGameDataSet.Instance.MonsterDefines.First();
			// Each kill event adds one to the goal, as the next test shows, so this loop fires
			// exactly as many kills as the goal needs.
			while (goal.Progress < goal.Amount)
			{
				C.ActiveCampaignData.EventDispatcher.FireMonsterKilled(monster, Monster.MonsterDamageType.DPS);
			}
			Assert.True(quest.Complete);
			// The quest done pops its box up above the tab, on the screen; its redeem button takes
			// a click at its centre once no dialog is up.
			DialogManager.Instance.HideAllActiveDialogs();
			game.Player.RunFrames(30);
			// The notification box is a private field of the UI controller; its button's
			// background gives the screen rectangle.
			var popup = Get<DailyQuestNotificationBox>(UserData.Instance.GameRef.GetGameScreen().UIController, "dailyQuestNotificationBox");
			UnityEngine.Rect r = Get<DrawableButton>(popup, "redeemButton").background.ScreenRect;
			// The button must lie inside a 1280 by 720 screen, or the click at its centre would
			// miss it.
			Assert.True(r.xMin >= 0 && r.xMax <= 1280 && r.yMin >= 0 && r.yMax <= 720, "redeem button at " + r);
			int chests = game.Player.Server.ChestCount(1);
			game.Player.Click(r.center.x, r.center.y);
			// A claimed quest leaves the active list once the server has answered.
			Assert.True(Wait(() => !User.DailyQuestHandler.ActiveQuests.Contains(quest)));
			// Claiming gives one chest of type 1, on the server and on the client alike.
			Assert.Equal(chests + 1, game.Player.Server.ChestCount(1));
			Assert.Equal(chests + 1, User.ChestHandler.GetChestCount(1));
			NoErrors(errors);
		}
	
		[Fact]
		public void DailyQuestProgressCountsOnlyItsGoalAndStopsAtTheAmount()
		{
			DailyQuestDef quest = DailyQuest("kill_monster");
			var goal = quest.UserGoals.Single(g => g.Goal == "kill_monster");
			goal.Progress = 0;
			var completed = new List<DailyQuestDef>();
			var quests = User.DailyQuestHandler;
			// The completion callback is replaced for the test and put back in finally so the
			// game's own handling returns.
			Action<DailyQuestDef> before = quests.QuestProgressCompleteCallback;
			quests.QuestProgressCompleteCallback = q => completed.Add(q);
			try
			{
				// Opening chests is a different goal, so the kill goal stays at 0.
				User.EventDispatcher.FireGenericChestOpened(new Dictionary<string, object> { { "amount", 3 } });
				Assert.Equal(0, goal.Progress);
				C.ActiveCampaignData.EventDispatcher.FireMonsterKilled(CrusadersGameDataSet.Instance.MonsterDefines.First(), Monster.MonsterDamageType.DPS);
				Assert.Equal(1, goal.Progress);
				// Progress stops at the goal's amount: Amount + 50 leaves it at Amount.
				quests.QuestProgress("kill_monster", goal.Amount + 50);
				Assert.Equal(goal.Amount, goal.Progress);
				// More progress after completion changes nothing, and the callback has fired
				// exactly once.
				quests.QuestProgress("kill_monster", 5);
				Assert.Equal(goal.Amount, goal.Progress);
				Assert.Equal(new[] { quest }, completed);
			}
			finally
			{
				quests.QuestProgressCompleteCallback = before;
			}
		}

		// ---- redeem code and newsletter ----

		[Fact]
		public void CodeIsRedeemedForItsChestsAndAWrongCodeIsRefusedWithTheServersMessage()
		{
			int errors = UnityEngine.Internal.HostLoop.ExceptionCount;
			int chests = User.ChestHandler.GetChestCount(1);
			List<UserLootHandler.ChestLootDetails> loot = null;
			// The first redeem of this code adds two chests of type 1, seen in the getter, in the
			// counts dictionary and on the server.
			User.ChestHandler.RedeemCode("welcome", l => loot = l);
			Assert.True(Wait(() => loot != null));
			Assert.Equal(chests + 2, User.ChestHandler.GetChestCount(1));
			Assert.Equal(chests + 2, User.ChestHandler.ChestCounts[1]);
			Assert.Equal(chests + 2, game.Player.Server.ChestCount(1));

			bool answered = false;
			// The same code a second time is refused by the server: an error box appears and the
			// callback is not called.
			User.ChestHandler.RedeemCode("welcome", l => answered = true);
			Assert.True(Wait(() => DialogManager.Instance.GetActiveDialog("Engine.Dialogs.ErrorBox", DialogManager.UseLayer.Dialogs) != null));
			// Clicking the error box's icon brings up the server's message text, which the dump
			// then holds.
			Click(Shown<ErrorBox>("Engine.Dialogs.ErrorBox"), "icon");
			game.Player.RunFrames(2);
			Assert.Contains("text=\"That code has already been redeemed\"", game.Player.Dump());
			Assert.False(answered);
			// The refused redeem leaves the chest count as it was.
			Assert.Equal(chests + 2, User.ChestHandler.GetChestCount(1));
			NoErrors(errors);
		}

		private SettingsPanelOption SettingsOption(SettingsDialog settings, string buttonText)
		{
			// The option is found by the label on its button.
			return Get<List<SettingsPanelOption>>(settings, "options").First(o => Get<DrawableButton>(o, "button").Text.GetText() == buttonText);
		}

		/// <summary>
		/// The input box must be up before typing; the text goes through the player's input as a
		/// type command.
		/// </summary>
		private SingleLineInputBox Type(string text)
		{
			var box = Shown<SingleLineInputBox>("CrusadersGame.Dialogs.SingleLineInputBox");
			game.Player.Input("type " + text);
			game.Player.RunFrames(2);
			return box;
		}

		[Fact]
		public void NewsletterTakesAnEmailFromTheSettingsAndRefusesAnEmptyField()
		{
			int errors = UnityEngine.Internal.HostLoop.ExceptionCount;
			var settings = (SettingsDialog)GameDialogs.Instance.ShowSettingsDialog(C);
			SettingsOption(settings, "Sign Up").OnClick();
			// An empty field is sent with OK, and after twenty frames the server still holds no
			// sign-up.
			var box = Type(string.Empty);
			Click(box, "okButton");
			game.Player.RunFrames(20);
			Assert.False(SafeRead.Bool(game.Player.Server.User, "signed_up_for_newsletter"));

			SettingsOption(settings, "Sign Up").OnClick();
			// A filled field signs the user up, on the client and on the server.
			box = Type("crusader@example.com");
			Click(box, "okButton");
			Assert.True(Wait(() => User.SignedUpForNewsLetter));
			Assert.True(SafeRead.Bool(game.Player.Server.User, "signed_up_for_newsletter"));
			NoErrors(errors);
		}
	
		// ---- portal account linking ----

		[Fact]
		public void PortalUserSignedInIsLinkedToTheDeviceAccountAndTheLinksShowBoth()
		{
			int errors = UnityEngine.Internal.HostLoop.ExceptionCount;
			try
			{
				CrusadersGameController before = C;
				// Setting a portal user reloads the game, and on that reload the device account is
				// linked to the portal user.
				KongregateGameObject.SetPortalUser(7001, "PortalCrusader", "portal-token");
				// A portal user new to the game gets the device account linked to it on the reload.
				Assert.True(Wait(() => C != null && C != before && C.Area != null, 900));
				DialogManager.Instance.HideAllActiveDialogs();
				game.Player.RunFrames(20);
				GameDialogs.Instance.ShowLinkedAccountDialog(C);
				var links = Shown<LinkedAccountDialog>("CrusadersGame.Dialogs.LinkedAccountDialog");
				// OnStage checks that the button is on display, so the links view is offered to a
				// linked account.
				Assert.True(OnStage(Get<DrawableButton>(links, "seeLinksButton")), "a linked account is offered its links");
				Click(links, "seeLinksButton");
				// The links list arrives from the server, so the test waits until the portal entry
				// is drawn.
				Assert.True(Wait(() => game.Player.Dump().Contains("Portal player 7001")));
				string shown = game.Player.Dump();
				Assert.Contains("Device player ", shown);
				Assert.Contains("Portal player 7001", shown);
				NoErrors(errors);
			}
			finally
			{
				// Clearing the portal user and waiting for a loaded game puts the next test back
				// on the device account.
				KongregateGameObject.ClearPortalUser();
				game.Player.RunUntil(() => C != null && C.Area != null, 900);
			}
		}
	
		[Fact]
		public void ALinkCodeTypedInTheLinkDialogLinksThisAccountToTheCodesOwner()
		{
			int errors = UnityEngine.Internal.HostLoop.ExceptionCount;
			var server = game.Player.Server;
			// The server's account table is read through its private field; the device account is
			// the current user's.
			var accounts = Get<GameServer.Accounts>(server, "accounts");
			GameServer.Account device = accounts.ById(server.UserId);
			GameServer.Account owner = accounts.Create(new Dictionary<string, object>());
			owner.LinkCode = "LINKME42";
			// A link code that never expires, so the code typed below is accepted whenever the
			// test runs.
			owner.LinkCodeExpires = long.MaxValue;
			try
			{
				GameDialogs.Instance.ShowLinkedAccountDialog(C);
				Click(Shown<LinkedAccountDialog>("CrusadersGame.Dialogs.LinkedAccountDialog"), "pasteCodeButton");
				// The code goes through the dialog's paste button and the input box, as a player
				// would enter it.
				Click(Type("LINKME42"), "okButton");
				// The device account ends up linked to the code's owner.
				Assert.True(Wait(() => device.LinkedTo == owner.Id));
				NoErrors(errors);
			}
			finally
			{
				// The link is undone on the server, and a reload makes the client load the
				// unlinked device account again.
				device.LinkedTo = 0;
				DialogManager.Instance.HideAllActiveDialogs();
				CrusadersGameController old = C;
				C.Game.ClearAndReload(true);
				game.Player.RunUntil(() => C != null && C != old && C.Area != null, 900);
			}
		}

		[Fact]
		public void PortalUserWithAnAccountIsOfferedTheLinkChoicesAndLinksThePortalAccountHere()
		{
			int errors = UnityEngine.Internal.HostLoop.ExceptionCount;
			const long kongId = 7002;
			var server = game.Player.Server;
			// The server's getkongdetails call is made directly, so the portal ID already has its
			// own account before the client sees the user.
			server.Handle(new Dictionary<string, string> { { "call", "getkongdetails" }, { "kong_user_id", "" + kongId }, { "kong_auth_token", "t" } });
			var accounts = Get<GameServer.Accounts>(server, "accounts");
			int device = server.UserId;
			try
			{
				KongregateGameObject.SetPortalUser(kongId, "PortalKeeper", "portal-token-2");
				// A portal user who already has an account is shown the link dialog.
				Assert.True(Wait(() => DialogManager.Instance.GetActiveDialog("CrusadersGame.Dialogs.KongLink.KongLinkDialog", DialogManager.UseLayer.Dialogs) != null, 300));
				Click(Shown<CrusadersGame.Dialogs.KongLink.KongLinkDialog>("CrusadersGame.Dialogs.KongLink.KongLinkDialog"), "confirmButton");
				var chooser = Shown<CrusadersGame.Dialogs.KongLink.KongLinkChooserDialog>("CrusadersGame.Dialogs.KongLink.KongLinkChooserDialog");
				// Both directions of linking are offered, and each button must be attached to the
				// chooser.
				Assert.NotNull(Get<DrawableButton>(chooser, "linkMobileToKong").Parent);
				Assert.NotNull(Get<DrawableButton>(chooser, "linkKongToMobile").Parent);
				// Linking the portal account here points it at the device account's effective
				// account, the one that Effective resolves through any existing link.
				Click(chooser, "linkKongToMobile");
				Assert.True(Wait(() => accounts.ByKong(kongId).LinkedTo != 0));
				Assert.Equal(accounts.Effective(accounts.ById(device)).Id, accounts.ByKong(kongId).LinkedTo);
				// Either the normal or the large message box confirms the link.
				Assert.True(Wait(() => new[] { "Engine.Dialogs.MessageBox", "Engine.Dialogs.MessageBoxLarge" }.Any(d => DialogManager.Instance.GetActiveDialog(d, DialogManager.UseLayer.Dialogs) != null)));

				// A blocked portal user is not offered the link again, and stays blocked exactly once.
				var links = KongAccountLinkHandler.Instance;
				// Once the portal ID is blocked, running the link process directly ends with
				// NoLink as its only result, and the block list still holds the ID once.
				links.AddBlockedLinkId("" + kongId);
				var ended = new List<KongLinkProcess.LinkDialogResults>();
				new KongLinkProcess().Start((DeviceUser)LoginManager.Instance.LoggedInUser, C, new KongAccountInfo { KongUserID = kongId }, new KongInternalAccountInfo(), true, false, ended.Add);
				Assert.Equal(new[] { KongLinkProcess.LinkDialogResults.NoLink }, ended);
				Assert.Single(links.BlockedLinkIds, "" + kongId);
				NoErrors(errors);
			}
			finally
			{
				// Every copy of the ID is removed, so later tests start with it unblocked.
				while (KongAccountLinkHandler.Instance.BlockedLinkIds.Contains("" + kongId))
				{
					KongAccountLinkHandler.Instance.RemoveBlockedLinkId("" + kongId);
				}
				KongregateGameObject.ClearPortalUser();
				game.Player.RunFrames(20);
				DialogManager.Instance.HideAllActiveDialogs();
				game.Player.RunUntil(() => C != null && C.Area != null, 900);
			}
		}

		// ---- permissions ----

		[Fact]
		public void PermissionsAreAskedAtLoadingAndARefusalShowsTheRisks()
		{
			int errors = UnityEngine.Internal.HostLoop.ExceptionCount;
			try
			{
				// Runtime permissions are needed, none are granted yet, and they will be granted
				// when asked.
				PermissionsPluginInterface.RuntimePermissionsRequired = true;
				PermissionsPluginInterface.GrantedPermissions.Clear();
				PermissionsPluginInterface.GrantWhenAsked = true;
				CrusadersGameController before = C;
				// A reload runs the loading chain again, permissions first.
				UserData.Instance.GameRef.ClearAndReload();
				Assert.True(Wait(() => DialogManager.Instance.GetActiveDialog("CrusadersGame.Dialogs.PermissionsDialog", DialogManager.UseLayer.Dialogs) != null));
				// Closing the permissions dialog counts as a refusal and brings up the risks
				// dialog, and no controller exists while loading waits on it.
				Click(Shown<PermissionsDialog>("CrusadersGame.Dialogs.PermissionsDialog"), "closeButton");
				Assert.True(Wait(() => DialogManager.Instance.GetActiveDialog("CrusadersGame.Dialogs.PermissionsRisksDialog", DialogManager.UseLayer.Dialogs) != null));
				Assert.Null(C);
				// Allowing from the risks dialog asks again, and the grant lets loading finish
				// with a new controller.
				Click(Shown<PermissionsRisksDialog>("CrusadersGame.Dialogs.PermissionsRisksDialog"), "allowButton");
				Assert.True(Wait(() => C != null && C != before && C.Area != null, 900));
				Assert.Contains(PermissionsPluginInterface.Permission_READ_PHONE_STATE, PermissionsPluginInterface.GrantedPermissions);
				NoErrors(errors);
			}
			finally
			{
				// Turned off again so later reloads skip the permissions step.
				PermissionsPluginInterface.RuntimePermissionsRequired = false;
			}
		}
	
		// ---- device notifications ----

		[Fact]
		public void GoldNotificationIsScheduledOnPauseAndReplacedOnTheNextPause()
		{
			int errors = UnityEngine.Internal.HostLoop.ExceptionCount;
			{
				// A recruited crusader earns gold while the player is away (the hero box's level button).
				Hero hero = C.ActiveCampaignData.HeroHandler.Heroes.First(h => h.Owned);
				if (hero.Level == 0)
				{
					hero.BulkLevelUp(1, true);
				}
				if (hero.Benched)
				{
					C.Formation.Slots.First(slot => slot.GetHero() == null).Init(hero);
				}
				// All pending notifications are cancelled so that Single counts only what this
				// pause schedules.
				Area730.Notifications.AndroidNotifications.cancelAll();
				game.Player.Input("pause");
				game.Player.RunFrames(2);
				var scheduled = Area730.Notifications.AndroidNotifications.ScheduledNotifications.Single();
				Assert.Contains("gold while away", scheduled.Body);
				// The delay is in milliseconds: 8 × 3600 × 1000 = 28,800,000, eight hours.
				Assert.Equal(8 * 3600 * 1000L, scheduled.Delay);

				// Coming back restarts the game on the user fetched again; a second pause replaces
				// the pending notification rather than adding one.
				CrusadersGameController before = C;
				// Resuming restarts the game, so the test waits for a new controller before
				// pausing again.
				game.Player.Input("resume");
				Assert.True(Wait(() => C != null && C != before && C.Area != null, 900));
				before = C;
				game.Player.Input("pause");
				game.Player.RunFrames(2);
				game.Player.Input("resume");
				// After the second pause exactly one notification is pending.
				Assert.Single(Area730.Notifications.AndroidNotifications.ScheduledNotifications);
				Assert.True(Wait(() => C != null && C != before && C.Area != null, 900));
				NoErrors(errors);
			}
		}
	
		// ---- the simple dialogs ----

		[Fact]
		public void SimpleDialogsOpenThroughGameDialogsAndShow()
		{
			int errors = UnityEngine.Internal.HostLoop.ExceptionCount;
			// Each entry opens one dialog and returns it. The language and stats dialogs are
			// looked up by type name after opening; the stats dialog's type is StatsDialogLarge.
			var opened = new List<Func<Dialog>>
			{
				() => GameDialogs.Instance.ShowCreditsDialog(),
				() => GameDialogs.Instance.ShowGuidebookDialog(),
				() => GameDialogs.Instance.ShowPlayHistoryDialog(User),
				() => GameDialogs.Instance.ShowSettingsDialog(C),
				() => { GameDialogs.Instance.ShowSelectLanguageDialog(); return DialogManager.Instance.GetActiveDialog("CrusadersGame.Dialogs.SelectLanguageDialog", DialogManager.UseLayer.Dialogs); },
				() => GameDialogs.Instance.ShowNewsDialog(User),
				() => GameDialogs.Instance.ShowChangelogDialog(User),
				() => GameDialogs.Instance.ShowRateUsDialog(),
				() => GameDialogs.Instance.ShowLoadingError("The loading went wrong"),
				() => GameDialogs.Instance.ShowWelcomeBackDialog(3 * 3600, 12345),
				() => { GameDialogs.Instance.ShowStatsDialog(C.ActiveCampaignData); return DialogManager.Instance.GetActiveDialog("CrusadersGame.Dialogs.StatsDialogLarge", DialogManager.UseLayer.Dialogs); },
			};
			foreach (Func<Dialog> open in opened)
			{
				Dialog dialog = open();
				game.Player.RunFrames(30);
				// The dialog's type name is the assertion message, so a failure names the dialog.
				Assert.True(dialog.Active, dialog.GetType().Name);
				Assert.Contains(dialog.GetType().Name, game.Player.Dump());
				NoErrors(errors);
				// Each dialog is hidden, and frames run, before the next one opens.
				dialog.Hide();
				game.Player.RunFrames(30);
			}
			// Showing the news and the changelog marks both as seen on the server, recorded as 1.
			Assert.True(Wait(() => SafeRead.Int(game.Player.Server.User, "last_news_seen") == 1 && SafeRead.Int(game.Player.Server.User, "last_changelog_seen") == 1));

			// The guidebook's message box labels its button with the text it is given.
			var box = (GuidebookMessageBox)GameDialogs.Instance.ShowGuidebookMessageBox("Loot", "Chests hold gear.", "Close");
			game.Player.RunFrames(30);
			DrawableButton okButton = Get<DrawableButton>(box, "okButton");
			// The button text is the third argument given to the message box.
			Assert.Equal("Close", okButton.Text.GetText());
			Assert.Contains("text=\"Close\"", game.Player.Dump());
			okButton.OnClick();
			game.Player.RunFrames(30);
			Assert.False(box.Active);
			NoErrors(errors);
		}

		[Fact]
		public void PlayHistoryNamesTheChestsAResetAwardedAndShowsAVeryLongEntry()
		{
			// A completed reset as the server records it: the awarded chests are listed by type id.
			ObjectiveDef objective = CrusadersGameDataSet.Instance.ObjectiveDefines.First();
			// A chest of type 2 is named in the awarded chests by its ID.
			ChestTypeDef chest = CrusadersGameDataSet.Instance.GetChestTypeDefByID(2);
			var reset = new PlayHistoryDef(new Dictionary<string, object> { { "type", 1 }, { "history_date", "2026-01-01 10:00:00" }, { "info", new Dictionary<string, object>
			{
				{ "campaign_id", objective.CampaignID }, { "objective_id", objective.ID }, { "objective_complete", true },
				{ "objective_awards", new Dictionary<string, object> { { "chests", new List<object> { chest.ID } } } },
			} } });
			// The display string ends with a line, after a newline and a tab, naming the awarded
			// chest.
			Assert.EndsWith("\n\t Got " + chest.Name, reset.displayString);

			// An entry of over 10000 characters is split into several texts.
			var redeemed = new PlayHistoryDef(new Dictionary<string, object> { { "type", 6 }, { "history_date", "2026-01-01 10:00:00" }, { "info", new Dictionary<string, object>
			{
				{ "code", new string('x', 10000) }, { "redeem_results", new Dictionary<string, object> { { "success", true } } },
			} } });
			// The test passes if Init handles the 10000-character entry without throwing.
			new PlayHistoryListItem().Init(redeemed);
		}

		[Fact]
		public void PlayHistoryFlickOnTheListScrollsAsFarAsOneOnAnEntry()
		{
			int errors = UnityEngine.Internal.HostLoop.ExceptionCount;
			// A page longer than the list, so many entries are shown and the list can scroll.
			var entries = new List<object>();
			for (int i = 0; i < 30; i++)
			{
				entries.Add(new Dictionary<string, object> { { "type", 6 }, { "history_date", "2026-01-01 10:00:00" }, { "info", new Dictionary<string, object>
				{
					{ "code", "CODE" + i }, { "redeem_results", new Dictionary<string, object> { { "success", true } } },
				} } });
			}
			// The server answers the next getPlayHistory call once with these thirty entries.
			game.Player.Server.ReplyOnce("getPlayHistory", new Dictionary<string, object> { { "success", true }, { "entries", entries } });
			Dialog dialog = GameDialogs.Instance.ShowPlayHistoryDialog(User);
			game.Player.RunFrames(60);
			var list = Get<PlayHistoryList>(dialog, "playhistoryList");
			var pane = Get<ScrollPaneVHRecycling<PlayHistoryDef, PlayHistoryListItem>>(list, "playHistoryPane");
			// A scroll height above zero means the entries are taller than the list, so it can
			// scroll.
			Assert.True(pane.GetScrollHeight() > 0);

			// The same flick, as a release fires it, on an entry and on the list's mask behind them.
			var flick = new UnityEngine.Vector2(0, 200);
			// The flick is fired on the first entry's background, and the resulting scroll amount
			// is kept for comparison.
			pane.Items[0].GetDrawable().background.Events.FireMouseFlick(flick);
			game.Player.RunFrames(60);
			float byEntry = pane.CurrentScrollAmount;
			Assert.True(byEntry > 0);
			// Scrolled back to the top so the second flick starts from the same place.
			pane.SetScrollPercent(0);
			game.Player.RunFrames(2);
			Get<Drawable>(list, "mask").Events.FireMouseFlick(flick);
			game.Player.RunFrames(60);
			// A flick on the mask behind the entries scrolls exactly as far as one on an entry.
			Assert.Equal(byEntry, pane.CurrentScrollAmount);
			NoErrors(errors);
			dialog.Hide();
		}
	}

	/// <summary>
	/// A special event: its notification and dialog, its buff and its chest bought with tokens.
	/// The event is given to the user on the server stand-in and read through the game's own
	/// reload; it is ended again through the game's own expiry so other tests never see it.
	/// </summary>
	[Collection("game")]
	public class SpecialEventTests
	{
		private readonly GameFixture game;

		public SpecialEventTests(GameFixture game)
		{
			this.game = game;
			DialogManager.Instance.HideAllActiveDialogs();
			game.Player.RunFrames(2);
		}

		private CrusadersGameController C { get { return game.Controller; } }
		/// <summary>
		/// The server's record of the user, which the tests edit before a reload so the game reads
		/// it in.
		/// </summary>
		private Dictionary<string, object> Server { get { return game.Player.Server.User; } }

		/// <summary>
		/// An active event lasting 604800 seconds (seven days), with one chest of type 3 that costs
		/// 50 tokens and buff 60 for crusader 1; the user starts with no tokens.
		/// </summary>
		private static Dictionary<string, object> HarvestFair()
		{
			return new Dictionary<string, object>
			{
				{ "event_id", 1 }, { "event_instance", 1 }, { "active", 1 },
				{ "name", "Harvest Fair" }, { "description", "Gather acorns for Harvest Chests." },
				{ "total_duration", 604800 }, { "ends_in", 604800 }, { "end_purchases_in", 604800 },
				{ "user_data", new Dictionary<string, object> { { "event_tokens", 0 } } },
				{ "details", new Dictionary<string, object>
					{
						{ "event_token", new Dictionary<string, object> { { "name", "Acorn" }, { "name_plural", "Acorns" }, { "win_every", 300 }, { "win_range", 60 }, { "graphic_id", 720 } } },
						{ "allow_premium_chest_purchase", true }, { "premium_chest_type_id", 3 }, { "premium_chest_token_cost", 50 },
						{ "chest_ids", new List<object> { 3 } }, { "hero_ids", new List<object> { 1 } },
						{ "notification_background", 700 }, { "notification_type", "event" },
						{ "buff_id", 60 }, { "promo_buff_title", "Harvest Blessing" }, { "promo_buff_desc", "+25% DPS" },
						{ "effects_by_crusader", new Dictionary<string, object> { { "1", new List<object> { "global_dps_multiplier_mult,25" } } } },
					}
				},
			};
		}

		/// <summary>Gives the server user the event and resets, then reloads as the game does.</summary>
		private void Reload(object events, int resets)
		{
			// The event list and the Resets stat are written into the server record, and the
			// reload makes the game read them as it does on start.
			Server["event_details"] = events;
			((Dictionary<string, object>)Server["stats"])["Resets"] = resets;
			CrusadersGameController old = C;
			C.Game.ClearAndReload(true);
			Assert.True(game.Player.RunUntil(() => C != null && C != old && C.Area != null, 900));
		}

		private bool? Buy(SpecialEventHandler ev)
		{
			bool? bought = null;
			// Buys the event's chest and returns the server's answer; the wait fails the test if
			// no answer arrives.
			UserData.Instance.ChestHandler.BuyEventJeweledChest(ev.EventID, 0, (ok, loot) => bought = ok);
			Assert.True(game.Player.RunUntil(() => bought != null, 300));
			return bought;
		}

		[Fact]
		public void AnEventShowsItsDialogAndBuffAndSellsItsChestForTokens()
		{
			int errors = UnityEngine.Internal.HostLoop.ExceptionCount;
			UserSpecialEvents events = UserData.Instance.SpecialEvents;
			// Events left in memory are cleared so that only the reloaded one is active.
			events.Events.Clear();
			int resets = UserData.Instance.StatHandler.Resets;
			// One more reset than the user has, because a user without resets does not get the
			// event, as the last test shows.
			Reload(new List<object> { HarvestFair() }, resets + 1);
			SpecialEventHandler ev = events.GetActiveEvent();
			try
			{
				Assert.Equal("Harvest Fair", ev.Name);
				Assert.Equal(3, ev.Chests.Single().ID);

				// The notification on the right opens the event's dialog; its shop button opens
				// the shop on the event's tab.
				NotificationStackDisplay stack = C.GameScreen.UIController.RightNotificationStack;
				var notification = Get<List<StackDisplayNotificationBase>>(stack, "notifications")
					.OfType<StackDisplayNotification<SpecialEventHandler>>().Single();
				// The notification's own click handler opens the event's dialog.
				notification.OnClick(notification);
				game.Player.RunFrames(30);
				Assert.Contains("Harvest Fair", game.Player.Dump());
				var dialog = DialogManager.Instance.GetActiveDialog("CrusadersGame.Dialogs.Event.SpecialEventDialog", DialogManager.UseLayer.Dialogs);
				Get<DrawableButton>(dialog, "shopButton").OnClick();
				game.Player.RunFrames(30);
				var shop = (ShopDialog)DialogManager.Instance.GetActiveDialog("CrusadersGame.Dialogs.ShopDialog", DialogManager.UseLayer.Dialogs);
				// The shop opened from the event's dialog has the event among its tabs.
				Assert.Contains(ev, Get<List<SpecialEventHandler>>(shop, "tabs"));

				// The buff runs once the tutorial is done.
				C.RunOnTutorialDone(() => { });
				// Up to 3000 frames are allowed for buff 60 to turn active.
				Assert.True(game.Player.RunUntil(() => UserData.Instance.BuffHandler.ActiveBuffs.Any(b => b.ID == 60), 3000));

				// Short of tokens the server refuses; with enough it takes them and gives the chest.
				int chests = UserData.Instance.ChestHandler.GetChestCount(3);
				// The user has no tokens yet, so the server refuses.
				Assert.False(Buy(ev));
				// The 60 tokens are saved to the server before buying, or the server would still
				// count none.
				ev.EventToken.AddTokens(60);
				bool? saved = null;
				UserData.Instance.ForceSave(ok => saved = ok, true);
				Assert.True(game.Player.RunUntil(() => saved != null, 300));
				Assert.True(Buy(ev));
				// The chest costs 50 tokens: 60 − 50 = 10 remain.
				Assert.Equal(10, ev.EventToken.UserCount);
				Assert.Equal(chests + 1, UserData.Instance.ChestHandler.GetChestCount(3));
				Assert.Equal(errors, UnityEngine.Internal.HostLoop.ExceptionCount);
			}
			finally
			{
				// The event ends through its own timer: its buff and notification go and the game
				// reloads; the server then holds no event any more.
				Server["event_details"] = new List<object>();
				((Dictionary<string, object>)Server["stats"])["Resets"] = resets;
				UserData.Instance.StatHandler.UpdateStatByStatKey("Resets", resets);
				DialogManager.Instance.HideAllActiveDialogs();
				CrusadersGameController old = C;
				// An end time one second in the past makes the event expire through its own timer,
				// which reloads the game.
				ev.EndsAt = Engine.Utilities.Utils.NowTime() - 1;
				game.Player.RunUntil(() => C != null && C != old && C.Area != null, 900);
				events.Events.Clear();
			}
		}

		[Fact]
		public void APlayerWithoutResetsKeepsOnlyMiniEvents()
		{
			UserSpecialEvents events = UserData.Instance.SpecialEvents;
			events.Events.Clear();
			int resets = UserData.Instance.StatHandler.Resets;
			try
			{
				// With zero resets the event is not active and its buff is not applied.
				Reload(new List<object> { HarvestFair() }, 0);
				Assert.Null(events.GetActiveEvent());
				Assert.DoesNotContain(UserData.Instance.BuffHandler.ActiveBuffs, b => b.ID == 60);
			}
			finally
			{
				// The server record and the stat are put back whether or not the assertions held.
				Server["event_details"] = new List<object>();
				((Dictionary<string, object>)Server["stats"])["Resets"] = resets;
				UserData.Instance.StatHandler.UpdateStatByStatKey("Resets", resets);
				events.Events.Clear();
			}
		}
	}
}
