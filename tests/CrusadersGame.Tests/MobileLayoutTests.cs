/*
 * Three tests switch the fixture to the mobile layout, use screens that only that layout builds,
 * and switch back in a finally block that also hides every dialog. The first checks that the
 * condensed top bar shows gold and that its buff and settings buttons open dialogs, following
 * settings on to credits and linked accounts. The second sets the highest-area stat by reflection,
 * buys levels by a chosen multiple and walks the bottom bar's tabs. The third drags a hero into
 * the formation and completes a kill quest so the mobile notice shows. Each test compares the host
 * loop's exception count with a snapshot.
 */
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.Defs;
using CrusadersGame.Dialogs;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.UIComponents;
using CrusadersGame.GameScreen.UIComponents.AbilityBar;
using CrusadersGame.GameScreen.UIComponents.BottomBar;
using CrusadersGame.GameScreen.UIComponents.TopBar;
using CrusadersGame.User;
using Engine.Dialogs;
using Engine.Display;
using UnityEngine.Internal;
using Xunit;
using static CrusadersGame.Tests.GameTestHelpers;

namespace CrusadersGame.Tests
{
	/// <summary>
	/// What only the mobile layout (the start's on Android) shows: the condensed top bar with its
	/// buff and settings buttons, the settings and what they open, the bottom bar's mobile tabs,
	/// the large hero boxes with the level multiple selector, and the mobile daily quest notice.
	/// Each test rebuilds the screen on the mobile preset and goes back to the web one.
	/// </summary>
	[Collection("game")]
	public class MobileLayoutTests
	{
		/// <summary>
		/// Shared collection fixture; the user and controller carry over between tests, so each
		/// test checks or resets the state it needs.
		/// </summary>
		private readonly GameFixture game;

		public MobileLayoutTests(GameFixture game)
		{
			this.game = game;
		}

		/// <summary>
		/// Read fresh on each use so they follow the screen that UseLayout rebuilds.
		/// </summary>
		private CrusadersGameController C { get { return game.Controller; } }

		private UIController UI { get { return C.GameScreen.UIController; } }

		/// <summary>
		/// Runs 10 frames before looking up the active dialog by full type name on the dialogs
		/// layer, so a dialog opened by a click has time to appear; every lookup therefore also
		/// advances the game.
		/// </summary>
		private Dialog Active(string type)
		{
			game.Player.RunFrames(10);
			return DialogManager.Instance.GetActiveDialog(type, DialogManager.UseLayer.Dialogs);
		}

		/// <summary>
		/// Fails with the last host loop exception if the count has moved since the snapshot.
		/// </summary>
		private void NoErrors(int before)
		{
			Assert.True(before == HostLoop.ExceptionCount, "exception: " + HostLoop.LastException);
		}

		[Fact]
		public void TheCondensedTopBarShowsGoldAndItsButtonsOpenTheBuffsAndTheSettingsWithWhatTheyOffer()
		{
			// Once the switch is made, the finally block restores the web layout and hides dialogs
			// even when an assert fails, so later tests see the usual screen.
			game.UseLayout(true);
			try
			{
				int errors = HostLoop.ExceptionCount;
				TopBar top = UI.TopBar;
				// Adding the difference makes gold exactly 1234; 40 frames let the condensed
				// display refresh before its text is compared with the formatted number.
				C.ActiveCampaignData.AddGold(1234 - C.ActiveCampaignData.Gold);
				game.Player.RunFrames(40);
				Assert.Contains(FindAll<Drawable>(FindAll<CondensedDpsDisplay>(top).Single()), d => d.GetText() == Engine.Utilities.Utils.FormatBigNumber(1234));
				Assert.Single(FindAll<CondensedQuestDisplay>(top));
				Assert.Single(FindAll<CondensedMapDisplay>(top));

				Get<DrawableButton>(top, "buffButton").OnClick();
				Dialog buffs = Active("CrusadersGame.Dialogs.BuffDialog");
				Assert.NotNull(buffs);
				buffs.Hide(true);

				Get<DrawableButton>(top, "settingsButton").OnClick();
				var settings = (SettingsDialog)Active("CrusadersGame.Dialogs.SettingsDialog");
				Assert.NotNull(settings);
				// The settings dialog's private options list; click picks the option whose button
				// text matches, with the credits label taken from the text defines and "Link"
				// given as a literal.
				var options = Get<List<SettingsPanelOption>>(settings, "options");
				System.Action<string> click = text => options.First(o => Get<DrawableButton>(o, "button").Text.GetText() == text).OnClick();
				click(CrusadersGameDataSet.Instance.GetTextDefineByKey("button_text_credits"));
				Dialog credits = Active("CrusadersGame.Dialogs.CreditsDialog");
				game.Player.RunFrames(20);
				// Credits is closed by a real click at the centre of its close button rather than
				// OnClick, so input reaches it through the stage.
				UnityEngine.Rect close = Get<DrawableButton>(credits, "closeButton").ScreenRect;
				game.Player.Click(close.center.x, close.center.y);
				game.Player.RunFrames(20);
				Assert.False(credits.Active);
				click("Link");
				Dialog links = Active("CrusadersGame.Dialogs.LinkedAccountDialog");
				Get<DrawableButton>(links, "seeLinksButton").OnClick();
				Assert.NotNull(Active("CrusadersGame.Dialogs.LinkInfoDialog"));
				NoErrors(errors);
			}
			finally
			{
				DialogManager.Instance.HideAllActiveDialogs();
				game.UseLayout(false);
			}
		}

		[Fact]
		public void TheMobileBottomBarLevelsHeroesByTheChosenMultipleAndItsTabsShowAbilitiesChestsTrinketsAndAchievements()
		{
			game.UseLayout(true);
			try
			{
				int errors = HostLoop.ExceptionCount;
				BottomBar bar = UI.BottomBar;
				BottomBarTabs tabs = bar.BottomBarTabs;
				UserData user = C.UserData;

				// Crusaders: the large hero boxes buy the multiple chosen on the selector, offered past area 52.
				typeof(UserStatHandler).GetMethod("SetStat", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
					.Invoke(user.StatHandler, new object[] { "HighestAreaCompletedEver", 60.0 });
				// The stat is written through the handler's private SetStat. The tab is then
				// switched away and back before the selector is checked.
				tabs.SetTab(BottomBarTabs.BottomBarTab.Abilities);
				tabs.SetTab(BottomBarTabs.BottomBarTab.Heros);
				Assert.True(OnStage(bar.LevelMultiplierSelector));
				// Opening the selector shows its multiples; the x25 one is picked by its text.
				bar.LevelMultiplierSelector.Button.OnClick();
				FindAll<DrawableButton>(bar.LevelMultiplierSelector).First(b => b.Text.GetText() == "x25").OnClick();
				Hero bramble = user.HeroHandler.GetHeroByID(1);
				int level = bramble.Level;
				// Gold is set to exactly the cost of the next 25 levels, so the click must buy all
				// of them; level 10 becomes 35.
				C.ActiveCampaignData.SetGold(bramble.FutureLevelCost(25));
				FindAll<HeroBoxLargeSimplified>(bar).First(b => b.Hero == bramble).LevelUpButton.OnClick();
				Assert.Equal(level + 25, bramble.Level);
				// Bought with 500 gold only if earlier tests have not already bought it for the
				// shared user.
				if (!bramble.IsUpgradePurchased(2))
				{
					C.ActiveCampaignData.SetGold(500);
					Assert.True(bramble.PurchaseUpgrade(2, C));
				}

				// Abilities: a tile per ability; its icon opens the info, its use button starts it.
				tabs.SetTab(BottomBarTabs.BottomBarTab.Abilities);
				game.Player.RunFrames(2);
				List<AbilityPanelItem> items = FindAll<AbilityPanelItem>(bar).ToList();
				// The tiles must match the user's abilities one for one and in the same order.
				Assert.Equal(user.AbilityHandler.Abilities.Select(a => a.ID), items.Select(i => i.AbilityDef.ID));
				AbilityPanelItem battleCry = items.First(i => i.AbilityDef.ID == 2);
				Get<DrawableButton>(battleCry, "backgroundButton").OnClick();
				Active("CrusadersGame.Dialogs.AbilityInfoDialog").Hide(true);
				// With the cooldown cleared, 40 frames let the tile drop its lock icon before the
				// use button is pressed.
				battleCry.AbilityDef.CooldownRemaining = 0;
				game.Player.RunFrames(40);
				Assert.Null(Get<Drawable>(battleCry, "lockIcon").Parent);
				Get<DrawableButton>(battleCry, "useButton").OnClick();
				Assert.True(battleCry.AbilityDef.Active);

				// Chests: each kind held with its count; Open opens the chest dialog.
				tabs.SetTab(BottomBarTabs.BottomBarTab.Chests);
				// Two of chest type 1 make the row's label read its name with " x2"; that row's
				// only button opens the chest dialog.
				user.ChestHandler.SetChestCount(1, 2);
				game.Player.RunFrames(2);
				var chestRow = FindAll<InventoryChestItemBox>(bar).Single(r => FindAll<Drawable>(r).Any(d => d.GetText() == CrusadersGameDataSet.Instance.GetChestTypeDefByID(1).Name + " x2"));
				FindAll<DrawableButton>(chestRow).Single().OnClick();
				Assert.NotNull(Active("CrusadersGame.Dialogs.OpenChestDialog"));
				DialogManager.Instance.HideAllActiveDialogs();

				// Trinkets: a trinket dealt from a chest shows in its group's box.
				var card = new Dictionary<string, object> { { "loot_action", "add_item" }, { "add_item_id", 8 } };
				// A loot card is processed as if dealt from a chest, giving the user item 8.
				user.LootHandler.AddChestLoots(user.LootHandler.ProcessChestLoot(new List<Dictionary<string, object>> { card }));
				tabs.SetTab(BottomBarTabs.BottomBarTab.Trinkets);
				Assert.Contains(FindAll<HeroEquipmentBox>(bar), b => OnStage(b));

				// Achievements and stats: the achievements with their progress, then the stats.
				tabs.SetTab(BottomBarTabs.BottomBarTab.AchieveStats);
				game.Player.RunFrames(2);
				// Each visible row shows its progress as the value capped at the requirement, over
				// the requirement, both formatted; a value of 150 against 100 shows as 100/100.
				List<AchievementsListItemLarge> rows = FindAll<AchievementsListItemLarge>(bar).Where(OnStage).ToList();
				Assert.NotEmpty(rows);
				foreach (AchievementsListItemLarge row in rows)
				{
					double value = System.Math.Min(user.AchievementHandler.GetUserAchievementValue(row.Def.ID), row.Def.RequiredAchievementValue);
					Assert.Contains(FindAll<Drawable>(row), d => d.GetText() == row.Def.Name);
					Assert.Contains(FindAll<Drawable>(row), d => d.GetText() == Engine.Utilities.Utils.FormatBigNumber(value) + "/" + Engine.Utilities.Utils.FormatBigNumber(row.Def.RequiredAchievementValue));
				}
				FindAll<DrawableButton>(bar).First(b => b.Text.GetText() == CrusadersGameDataSet.Instance.GetTextDefineByKey("stats_word")).OnClick();
				Assert.Contains(FindAll<StatsPanel>(bar), p => OnStage(p));
				tabs.SetTab(BottomBarTabs.BottomBarTab.Heros);
				NoErrors(errors);
			}
			finally
			{
				DialogManager.Instance.HideAllActiveDialogs();
				game.UseLayout(false);
			}
		}

		[Fact]
		public void TheMobileFormationSeatsAHeroDraggedFromItsLargeBoxAndADailyQuestDonePopsTheMobileNotice()
		{
			game.UseLayout(true);
			try
			{
				int errors = HostLoop.ExceptionCount;
				// Gilda, dragged by her box's portrait onto a free seat, joins the formation.
				Hero gilda = C.UserData.HeroHandler.GetHeroByID(2);
				// Heroes 1 and 2 each get a first level if they have none, with gold set to that
				// level's cost and the purchase made from their large box.
				foreach (Hero hero in new[] { C.UserData.HeroHandler.GetHeroByID(1), gilda }.Where(h => h.Level == 0))
				{
					C.ActiveCampaignData.SetGold(hero.FutureLevelCost(1));
					game.Player.RunFrames(2);
					FindAll<HeroBoxLargeSimplified>(UI.BottomBar).First(b => b.Hero == hero).LevelUpButton.OnClick();
				}
				// If Gilda is seated, she is dragged from her seat down to y 700, which must leave
				// her benched.
				FormationSlot seat = C.Formation.Slots.FirstOrDefault(s => s.GetHero() == gilda);
				if (seat != null)
				{
					Drag(Spot(seat), new UnityEngine.Vector2(Spot(seat).x, 700));
				}
				Assert.True(gilda.Benched);
				// The first free slot; dragging her box's portrait onto its centre must seat her
				// there.
				FormationSlot free = C.Formation.Slots.First(s => !s.HasHero);
				Drag(FindAll<HeroBoxLargeSimplified>(UI.BottomBar).First(b => b.Hero == gilda).HeroPortrait.ScreenRect.center, Spot(free));
				Assert.Same(gilda, free.GetHero());

				// A kill quest done pops the mobile notice above the quests tab.
				UserDailyQuestHandler quests = C.UserData.DailyQuestHandler;
				// Without a kill_monster quest, the server clock moves two days ahead and the
				// handler's private next quest time is set to now, then frames run until such a
				// quest appears.
				if (!quests.ActiveQuests.Any(q => q.UserGoals.Any(g => g.Goal == "kill_monster")))
				{
					GameServer.Server.ClockOffset += 2 * 24 * 3600;
					typeof(UserDailyQuestHandler).GetField("nextQuestTime", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(quests, (long)Engine.Utilities.Utils.NowTime());
					Assert.True(game.Player.RunUntil(() => quests.ActiveQuests.Any(q => q.UserGoals.Any(g => g.Goal == "kill_monster")), 600));
				}
				DailyQuestDef quest = quests.ActiveQuests.First(q => q.UserGoals.Any(g => g.Goal == "kill_monster"));
				// Kills in earlier tests may have counted already.
				quest.UserGoals.First(g => g.Goal == "kill_monster").Progress = 0;
				while (!quest.Complete)
				{
					C.ActiveCampaignData.EventDispatcher.FireMonsterKilled(CrusadersGameDataSet.Instance.MonsterDefines.First(), Monster.MonsterDamageType.DPS);
				}
				// The UI's private notice field must hold the mobile subclass, and it must be on
				// stage.
				var notice = Get<DailyQuestNotificationBox>(UI, "dailyQuestNotificationBox");
				Assert.IsType<MobileDailyQuestNotificationBox>(notice);
				Assert.True(OnStage(notice));
				NoErrors(errors);
			}
			finally
			{
				DialogManager.Instance.HideAllActiveDialogs();
				game.UseLayout(false);
			}
		}

		/// <summary>
		/// Drags through host input: the mouse presses at from, makes eight interpolated moves and
		/// releases. Stage points become screen pixels by scaling and flipping y against the
		/// camera's height, so y 100 with height 720 and scale 1 becomes 620.
		/// </summary>
		private void Drag(UnityEngine.Vector2 from, UnityEngine.Vector2 to)
		{
			OrthoCamera cam = game.Player.Camera;
			System.Action<UnityEngine.Vector2> move = p => HostInput.SetMousePosition(p.x * cam.scale, (cam.resolution.y - p.y) * cam.scale);
			move(from);
			game.Player.RunFrames(1);
			HostInput.SetMouseButton(0, true);
			game.Player.RunFrames(1);
			for (int i = 1; i <= 8; i++)
			{
				move(UnityEngine.Vector2.Lerp(from, to, i / 8f));
				game.Player.RunFrames(1);
			}
			HostInput.SetMouseButton(0, false);
			game.Player.RunFrames(3);
		}

		/// <summary>
		/// The slot's centre offset mapped to global stage coordinates and converted to a Vector2
		/// for Drag.
		/// </summary>
		private static UnityEngine.Vector2 Spot(FormationSlot slot)
		{
			Engine.Utilities.VectorD p = slot.LocalToGlobal(new Engine.Utilities.VectorD(FormationSlot.CenterOffsetX, FormationSlot.CenterOffsetY));
			return new UnityEngine.Vector2((float)p.x, (float)p.y);
		}
	}
}
