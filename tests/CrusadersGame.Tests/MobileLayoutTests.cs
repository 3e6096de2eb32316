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
		private readonly GameFixture game;

		public MobileLayoutTests(GameFixture game)
		{
			this.game = game;
		}

		private CrusadersGameController C { get { return game.Controller; } }

		private UIController UI { get { return C.GameScreen.UIController; } }

		private Dialog Active(string type)
		{
			game.Player.RunFrames(10);
			return DialogManager.Instance.GetActiveDialog(type, DialogManager.UseLayer.Dialogs);
		}

		private void NoErrors(int before)
		{
			Assert.True(before == HostLoop.ExceptionCount, "exception: " + HostLoop.LastException);
		}

		[Fact]
		public void TheCondensedTopBarShowsGoldAndItsButtonsOpenTheBuffsAndTheSettingsWithWhatTheyOffer()
		{
			game.UseLayout(true);
			try
			{
				int errors = HostLoop.ExceptionCount;
				TopBar top = UI.TopBar;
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
				var options = Get<List<SettingsPanelOption>>(settings, "options");
				System.Action<string> click = text => options.First(o => Get<DrawableButton>(o, "button").Text.GetText() == text).OnClick();
				click("Credits");
				Active("CrusadersGame.Dialogs.CreditsDialog").Hide(true);
				click("Sign Up");
				Active("CrusadersGame.Dialogs.SingleLineInputBox").Hide(true);
				click("Link");
				Dialog links = Active("CrusadersGame.Dialogs.LinkedAccountDialog");
				Get<DrawableButton>(links, "seeLinksButton").OnClick();
				Assert.NotNull(Active("CrusadersGame.Dialogs.LinkInfoDialog"));
				DialogManager.Instance.HideAllActiveDialogs();

				// The language chosen reloads the game in it, on the same layout.
				click("Language");
				CrusadersGameController old = C;
				FindAll<DrawableButton>(Active("CrusadersGame.Dialogs.SelectLanguageDialog")).First(b => b.Text.GetText() == "German").OnClick();
				Assert.True(game.Player.RunUntil(() => C != null && C != old && C.Area != null, 900));
				Assert.Equal((int)Engine.Core.Language.German, Engine.Core.GameSettings.LanguageID);
				Assert.Single(FindAll<CondensedDpsDisplay>(UI.TopBar));
				NoErrors(errors);
			}
			finally
			{
				Engine.Core.GameSettings.LanguageID = (int)Engine.Core.Language.English;
				DialogManager.Instance.HideAllActiveDialogs();
				game.UseLayout(false);
			}
		}

		[Fact]
		public void TheMobileBottomBarLevelsHeroesByTheChosenMultipleAndItsTabsShowAbilitiesChestsTrinketsAndAchievements()
		{
			// A trinket on the user's account, read when the game loads.
			var loot = (List<object>)game.Player.Server.User["loot"];
			if (!loot.Any(l => Engine.Utilities.SafeRead.Int((Dictionary<string, object>)l, "loot_id") == 8))
			{
				loot.Add(new Dictionary<string, object> { { "loot_id", 8 }, { "count", 1 } });
			}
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
				tabs.SetTab(BottomBarTabs.BottomBarTab.Abilities);
				tabs.SetTab(BottomBarTabs.BottomBarTab.Heros);
				Assert.True(OnStage(bar.LevelMultiplierSelector));
				bar.LevelMultiplierSelector.Button.OnClick();
				FindAll<DrawableButton>(bar.LevelMultiplierSelector).First(b => b.Text.GetText() == "x25").OnClick();
				Hero bramble = user.HeroHandler.GetHeroByID(1);
				int level = bramble.Level;
				C.ActiveCampaignData.SetGold(bramble.FutureLevelCost(25));
				FindAll<HeroBoxLargeSimplified>(bar).First(b => b.Hero == bramble).LevelUpButton.OnClick();
				Assert.Equal(level + 25, bramble.Level);
				if (!bramble.IsUpgradePurchased(2))
				{
					C.ActiveCampaignData.SetGold(500);
					Assert.True(bramble.PurchaseUpgrade(2, C));
				}

				// Abilities: a tile per ability; its icon opens the info, its use button starts it.
				tabs.SetTab(BottomBarTabs.BottomBarTab.Abilities);
				game.Player.RunFrames(2);
				List<AbilityPanelItem> items = FindAll<AbilityPanelItem>(bar).ToList();
				Assert.Equal(user.AbilityHandler.Abilities.Select(a => a.ID), items.Select(i => i.AbilityDef.ID));
				AbilityPanelItem battleCry = items.First(i => i.AbilityDef.ID == 2);
				Get<DrawableButton>(battleCry, "backgroundButton").OnClick();
				Active("CrusadersGame.Dialogs.AbilityInfoDialog").Hide(true);
				battleCry.AbilityDef.CooldownRemaining = 0;
				game.Player.RunFrames(40);
				Assert.Null(Get<Drawable>(battleCry, "lockIcon").Parent);
				Get<DrawableButton>(battleCry, "useButton").OnClick();
				Assert.True(battleCry.AbilityDef.Active);

				// Chests: each kind held with its count; Open opens the chest dialog.
				tabs.SetTab(BottomBarTabs.BottomBarTab.Chests);
				user.ChestHandler.SetChestCount(1, 2);
				game.Player.RunFrames(2);
				var chestRow = FindAll<InventoryChestItemBox>(bar).Single(r => FindAll<Drawable>(r).Any(d => d.GetText() == CrusadersGameDataSet.Instance.GetChestTypeDefByID(1).Name + " x2"));
				FindAll<DrawableButton>(chestRow).Single().OnClick();
				Assert.NotNull(Active("CrusadersGame.Dialogs.OpenChestDialog"));
				DialogManager.Instance.HideAllActiveDialogs();

				// Trinkets: the trinket held shows in its group's box.
				tabs.SetTab(BottomBarTabs.BottomBarTab.Trinkets);
				Assert.Contains(FindAll<HeroEquipmentBox>(bar), b => OnStage(b));

				// Achievements and stats: the achievements with their progress, then the stats.
				tabs.SetTab(BottomBarTabs.BottomBarTab.AchieveStats);
				game.Player.RunFrames(2);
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
	}
}
