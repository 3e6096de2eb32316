using System;
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.Dialogs.Tutorial;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.UIComponents.BottomBar;
using CrusadersGame.User;
using CrusadersGame.Defs;
using CrusadersGame.Effects;
using CrusadersGame.GameScreen.Goobers;
using CrusadersGame.GameScreen.UIComponents.AbilityBar;
using Engine.Display;
using Engine.Utilities;
using UnityEngine.Internal;
using Xunit;
using static CrusadersGame.Tests.GameTestHelpers;

namespace CrusadersGame.Tests
{
	[Collection("game")]
	public class PlayTests
	{
		private readonly GameFixture game;

		public PlayTests(GameFixture game)
		{
			this.game = game;
			exceptions = HostLoop.ExceptionCount;
		}

		private readonly int exceptions;

		private CrusadersGameController C { get { return game.Controller; } }

		/// <summary>Moves the mouse onto a drawable, rests there (so the press is no flick) and clicks it.</summary>
		private void ClickDrawable(Drawable d)
		{
			CloseProtips();
			UnityEngine.Rect r = d.ScreenRect;
			OrthoCamera cam = game.Player.Camera;
			HostInput.SetMousePosition(r.center.x * cam.scale, (cam.resolution.y - r.center.y) * cam.scale);
			game.Player.RunFrames(3);
			game.Player.Click(r.center.x, r.center.y);
			game.Player.RunFrames(2);
		}

		private HeroBoxBase HeroBox(int heroId)
		{
			return FindAll<HeroBoxBase>(Drawable.Root).First(b => b.Hero != null && b.Hero.Def.ID == heroId);
		}

		/// <summary>Plays the tutorial through as a player does: closes its dialog, hires the first hero, kills monsters.</summary>
		private void FinishTutorial()
		{
			Ready();
			for (int i = 0; i < 300 && C.TutorialActive; i++)
			{
				TutorialDialog dialog = FindAll<TutorialDialog>(Drawable.Root).FirstOrDefault();
				if (dialog != null && dialog.CloseButton.Parent != null)
				{
					ClickDrawable(dialog.CloseButton);
				}
				Hero bramble = C.UserData.HeroHandler.GetHeroByID(1);
				if (bramble.Level == 0)
				{
					HeroBox(1).LevelUpButton.OnClick();
				}
				foreach (Monster m in C.Area.ActiveMonsters.ToList()) m.MonsterClicked(null);
				game.Player.RunFrames(10);
			}
			Assert.False(C.TutorialActive);
		}

		private Hero H(int id) { return C.UserData.HeroHandler.GetHeroByID(id); }

		/// <summary>Gives gold through the campaign and levels a hero through its box's level-up button.</summary>
		private Hero Hire(int id, int levels)
		{
			Hero hero = H(id);
			C.ActiveCampaignData.SetGold(C.ActiveCampaignData.Gold + hero.FutureLevelCost(levels));
			for (int i = 0; i < levels; i++)
			{
				HeroBox(id).LevelUpButton.OnClick();
			}
			game.Player.RunFrames(2);
			return hero;
		}

		/// <summary>Presses at one point, moves in steps and releases at another, in the game's units (y down),
		/// through the player's press, move and release input lines.</summary>
		private void Drag(UnityEngine.Vector2 from, UnityEngine.Vector2 to)
		{
			CloseProtips();
			Action<string, UnityEngine.Vector2> input = (kind, p) => game.Player.Input(kind + " " + p.x + " " + p.y);
			input("move", from);
			game.Player.RunFrames(1);
			input("press", from);
			game.Player.RunFrames(1);
			for (int i = 1; i <= 8; i++)
			{
				input("move", UnityEngine.Vector2.Lerp(from, to, i / 8f));
				game.Player.RunFrames(1);
			}
			input("release", to);
			game.Player.RunFrames(3);
		}

		private static UnityEngine.Vector2 Spot(FormationSlot slot)
		{
			VectorD p = slot.LocalToGlobal(new VectorD(FormationSlot.CenterOffsetX, FormationSlot.CenterOffsetY));
			return new UnityEngine.Vector2((float)p.x, (float)p.y);
		}

		private FormationSlot SlotOf(Hero hero)
		{
			return C.Formation.Slots.FirstOrDefault(s => s.GetHero() == hero);
		}

		/// <summary>Closes the protips on the screen as a click on one does (its CloseClicked); a closed one may
		/// bring up the next queued one, so keep closing until none remain.</summary>
		private void CloseProtips()
		{
			for (int i = 0; i < 50; i++)
			{
				List<CrusadersGame.Dialogs.Protip.ProtipDialog> tips = FindAll<CrusadersGame.Dialogs.Protip.ProtipDialog>(Drawable.Root).ToList();
				if (tips.Count == 0) break;
				foreach (CrusadersGame.Dialogs.Protip.ProtipDialog tip in tips) tip.CloseClicked();
			}
			Assert.Empty(FindAll<CrusadersGame.Dialogs.Protip.ProtipDialog>(Drawable.Root));
		}

		/// <summary>Closes the protips and waits for play to go on.</summary>
		private void WaitForPlay()
		{
			CloseProtips();
			Assert.True(game.Player.RunUntil(() => !C.Transistioning && C.Area.Active && !C.Paused && !C.Area.WaitingForEarnedChestDialog, 900));
		}

		/// <summary>
		/// Waits for the game screen (another test may have reloaded the game) and closes the
		/// dialogs and menus another test left open.
		/// </summary>
		private void Ready()
		{
			Assert.True(game.Player.RunUntil(() => C != null && C.Area != null, 900));
			if (!C.TutorialActive)
			{
				Engine.Dialogs.DialogManager.Instance.HideAllActiveDialogs();
			}
			C.GameScreen.UIController.TopBar.QuickMenu.Clear();
			game.Player.RunFrames(2);
		}

		/// <summary>
		/// Plays on an area whose quest is still open: auto progress is turned on in the top bar's
		/// settings menu, which moves play from a finished area to the highest open one.
		/// </summary>
		private void PlayNewestArea()
		{
			WaitForPlay();
			var quick = C.GameScreen.UIController.TopBar.QuickMenu;
			quick.SettingsButton.OnClick();
			DrawableButton toggle = FindAll<DrawableButton>(quick.SettingsMenu).First(b => b.background.GraphicName == "QuickButton_Dropdown_AutoProgress");
			if (UserOptions.AutoProgress && C.ActiveCampaignData.CurrentArea.IsComplete)
			{
				toggle.OnClick();
			}
			if (!UserOptions.AutoProgress)
			{
				toggle.OnClick();
			}
			quick.SettingsButton.OnClick();
			Assert.True(UserOptions.AutoProgress);
			game.Player.RunFrames(2);
			WaitForPlay();
			Assert.False(C.ActiveCampaignData.CurrentArea.IsComplete);
		}

		/// <summary>Puts a benched hero in a free slot as a player does: dragged up from its box.</summary>
		private void PlaceInFormation(Hero hero)
		{
			if (SlotOf(hero) != null) return;
			FormationSlot free = C.Formation.Slots.First(s => !s.HasHero);
			UnityEngine.Rect box = HeroBox(hero.Def.ID).HeroPortrait.ScreenRect;
			Drag(box.center, Spot(free));
			Assert.Same(hero, free.GetHero());
		}

		// ---- the jobs, through the started game ----

		[Fact]
		public void AreaPlaysHeroesKillMonstersGoldIsCollectedAndTheNextAreaOpens()
		{
			FinishTutorial();
			PlayNewestArea();
			Hire(1, 40);
			Hire(2, 40);
			ActiveCampaignData acd = C.ActiveCampaignData;
			AreaLevel area = acd.CurrentArea;
			long kills = C.UserData.StatHandler.MonsterKills;
			int questLeft = area.QuestRemaining;
			double gold = acd.Gold;

			Assert.True(game.Player.RunUntil(() => C.UserData.StatHandler.MonsterKills >= kills + 3, 900));
			// A kill quest counts each kill; a collect quest counts what a later kill drops.
			Assert.True(game.Player.RunUntil(() => area.QuestRemaining < questLeft, 1800));
			Assert.True(game.Player.RunUntil(() => acd.Gold > gold, 900));

			Assert.True(game.Player.RunUntil(() => acd.CurrentArea != area && !C.Transistioning, 3000));
			Assert.Equal(area.Level + 1, acd.CurrentAreaLevel);
			Assert.True(acd.HighestAvailableAreaLevel > area.Level);
			Assert.Equal(0, area.QuestRemaining);
			Assert.Equal(exceptions, HostLoop.ExceptionCount);
		}

		[Fact]
		public void BossAreaSpawnsItsBossAndItsChestGooberOpensOnClick()
		{
			FinishTutorial();
			PlayNewestArea();
			ActiveCampaignData acd = C.ActiveCampaignData;
			// The quest of each area before the boss is finished as a kill finishes it.
			while (!acd.CurrentArea.AreaDef.IsBossArea)
			{
				AreaLevel area = acd.CurrentArea;
				area.AddQuestProgress(C, area.QuestRemaining);
				Assert.True(game.Player.RunUntil(() => acd.CurrentArea != area && !C.Transistioning, 600));
			}
			Assert.True(game.Player.RunUntil(() => C.Area.ActiveMonsters.Any(m => m.MonsterDef.Boss), 600));
			Assert.Contains(C.Area.ActiveMonsters, m => m.MonsterDef.Boss && m.MonsterDef.Name == "Goblin King");

			Hire(1, 100);
			Hire(2, 100);
			Goober chest = null;
			Assert.True(game.Player.RunUntil(() => (chest = FindAll<Goober>(Drawable.Root).FirstOrDefault(g => g.GooberDataObj.GooberType == "chest")) != null, 1500));
			// Clicked once it has landed and the loading box of the chest check has gone.
			Assert.True(game.Player.RunUntil(() => chest.OnGround && Engine.Dialogs.DialogManager.Instance.GetNumActiveDialogs() == 0, 90));
			ClickDrawable(FindAll<Drawable>(chest).First(d => d != chest && d.Graphic != null));
			Assert.True(C.Area.WaitingForEarnedChestDialog);
			var dialog = FindAll<CrusadersGame.Dialogs.EarnChest.EarnedChestDialog>(Drawable.Root).FirstOrDefault();
			Assert.NotNull(dialog);

			// Its OK closes it and the game moves on past the boss.
			int bossLevel = acd.CurrentAreaLevel;
			game.Player.RunFrames(30);
			ClickDrawable(FindAll<DrawableButton>(dialog).Single(b => b.OnClick != null).background);
			Assert.True(game.Player.RunUntil(() => !C.Area.WaitingForEarnedChestDialog && acd.CurrentAreaLevel == bossLevel + 1 && !C.Transistioning, 600));
			Assert.Equal(exceptions, HostLoop.ExceptionCount);
		}

		[Fact]
		public void ABossBeatenWithoutAutoProgressOrAChestBringsBackNoMoreWaves()
		{
			FinishTutorial();
			PlayNewestArea();
			ActiveCampaignData acd = C.ActiveCampaignData;
			while (!acd.CurrentArea.AreaDef.IsBossArea || acd.CurrentArea.IsComplete)
			{
				AreaLevel passed = acd.CurrentArea;
				passed.AddQuestProgress(C, passed.QuestRemaining);
				Assert.True(game.Player.RunUntil(() => acd.CurrentArea != passed && !C.Transistioning, 600));
			}
			Assert.True(game.Player.RunUntil(() => C.Area.ActiveMonsters.Any(), 300));
			int spawned = 0;
			ActiveCampaignEventDispatcher.EventHandler<MonsterDef> countSpawn = (campaign, monster) => spawned++;
			try
			{
				UserOptions.AutoProgress = false;
				// The server gives no chest for this boss.
				game.Player.Server.ReplyOnce("addnormalchest", new Dictionary<string, object> { { "success", true }, { "chest_details", new Dictionary<string, object> { { "normal_chests_gained", 0 }, { "rare_chests_gained", 0 } } } });
				acd.EventDispatcher.MonsterSpawned += countSpawn;
				// As the boss quest's last kill does, once that kill has restarted the boss waves.
				C.Area.CheckForBossChest();
				Assert.True(game.Player.RunUntil(() => !C.UserData.ChestHandler.WaitingForAddChestCall, 300));
				game.Player.RunFrames(2);
				Assert.Equal(0, spawned);
			}
			finally
			{
				acd.EventDispatcher.MonsterSpawned -= countSpawn;
				UserOptions.AutoProgress = true;
			}
		}

		[Fact]
		public void AChestGooberTakenFromThePoolAgainRunsItsClickOnce()
		{
			FinishTutorial();
			WaitForPlay();
			ChestTypeDef chestType = CrusadersGameDataSet.Instance.GetChestTypeDefByID(1);
			int clicks = 0;
			// Opened at once, as the boss chest's auto-open timer does, it goes back to the pool and is
			// the next chest goober.
			Goober first = C.GooberManager.AddChestGoober(chestType, 640, 300, () => clicks++);
			first.OnClick(null);
			Goober chest = C.GooberManager.AddChestGoober(chestType, 640, 300, () => clicks++);
			Assert.Same(first, chest);
			Assert.True(game.Player.RunUntil(() => chest.OnGround, 300));
			ClickDrawable(FindAll<Drawable>(chest).First(d => d != chest && d.Graphic != null));
			Assert.Equal(2, clicks);
		}

		[Fact]
		public void ClickingAMonsterDoesClickDamage()
		{
			FinishTutorial();
			WaitForPlay();
			Assert.True(game.Player.RunUntil(() => C.Area.ActiveMonsters.Any(m => m.ClickRect.x > 0 && m.ClickRect.xMax < 1280), 600));
			Monster monster = C.Area.ActiveMonsters.First(m => m.ClickRect.x > 0 && m.ClickRect.xMax < 1280);
			double health = monster.Health;
			double damage = C.ActiveCampaignData.ClickDamage;
			long kills = C.UserData.StatHandler.MonsterKills;
			UnityEngine.Rect r = monster.ClickRect;
			CloseProtips();
			game.Player.Click(r.center.x, r.center.y);
			game.Player.RunFrames(1);
			if (damage < health)
			{
				Assert.True(health - monster.Health >= damage);
			}
			else
			{
				// The click kills it (and its object goes back to the pool).
				Assert.True(C.UserData.StatHandler.MonsterKills > kills);
			}
		}

		[Fact]
		public void BuyingAHeroLevelSpendsGoldAndRaisesLevelAndDamage()
		{
			FinishTutorial();
			Hero hero = Hire(1, 1);
			int level = hero.Level;
			double dps = hero.DPS;
			double cost = hero.LevelCost;
			C.ActiveCampaignData.SetGold(cost + 1);
			HeroBox(1).LevelUpButton.OnClick();
			Assert.Equal(level + 1, hero.Level);
			Assert.Equal(1, C.ActiveCampaignData.Gold, 6);
			Assert.True(hero.DPS > dps);
			// Without the gold, the button buys nothing.
			HeroBox(1).LevelUpButton.OnClick();
			Assert.Equal(level + 1, hero.Level);
		}

		[Fact]
		public void AnUpgradeBoughtAppliesItsEffect()
		{
			FinishTutorial();
			Hero hero = H(1);
			if (hero.Level < 10) Hire(1, 10 - hero.Level);
			Assert.False(hero.IsUpgradePurchased(1));
			double dps = hero.DPS;
			C.ActiveCampaignData.SetGold(50);
			Assert.True(hero.PurchaseUpgrade(1, C));
			Assert.Equal(0, C.ActiveCampaignData.Gold, 6);
			Assert.Equal(dps * 2, hero.DPS, 6);
		}

		[Fact]
		public void DraggingHeroesInAndOutOfTheFormationChangesWhoAttacksAndWhomTheFormationAbilityReaches()
		{
			FinishTutorial();
			WaitForPlay();
			Hero bramble = H(1), gilda = H(2);
			if (bramble.Level < 50) Hire(1, 50 - bramble.Level);
			if (gilda.Level == 0) Hire(2, 1);
			PlaceInFormation(bramble);
			PlaceInFormation(gilda);
			if (!bramble.IsUpgradePurchased(3))
			{
				C.ActiveCampaignData.SetGold(1000);
				Assert.True(bramble.PurchaseUpgrade(3, C));
			}
			FormationSlot brambleSlot = SlotOf(bramble);
			Assert.NotNull(brambleSlot);
			List<int> adjacent = brambleSlot.SlotDef.Adjacent;
			FormationSlot near = C.Formation.Slots.First(s => adjacent.Contains(s.SlotDef.SlotID) && s.GetHero() != gilda);
			FormationSlot far = C.Formation.Slots.First(s => s != brambleSlot && !adjacent.Contains(s.SlotDef.SlotID) && !s.HasHero);

			// Gilda dragged next to Sir Bramble: his formation ability raises her damage by 15%.
			Drag(Spot(SlotOf(gilda)), Spot(near));
			Assert.Same(gilda, near.GetHero());
			double nearDps = gilda.DPS;
			Drag(Spot(near), Spot(far));
			Assert.Same(gilda, far.GetHero());
			Assert.Equal(nearDps / 1.15, gilda.DPS, 6);

			// Dragged down onto the bottom bar she leaves the formation and no longer attacks.
			Drag(Spot(far), new UnityEngine.Vector2(Spot(far).x, 700));
			Assert.Null(SlotOf(gilda));
			Assert.True(gilda.Benched);
			Assert.Equal(exceptions, HostLoop.ExceptionCount);
		}

		[Fact]
		public void AnAbilityUsedFromTheBarTakesEffectAndGoesOnCooldown()
		{
			FinishTutorial();
			WaitForPlay();
			Hero bramble = H(1);
			if (bramble.Level < 25) Hire(1, 25 - bramble.Level);
			if (!bramble.IsUpgradePurchased(2))
			{
				C.ActiveCampaignData.SetGold(500);
				Assert.True(bramble.PurchaseUpgrade(2, C));
			}
			// The kills while it runs must not earn a DPS achievement in between: those for kills are earned first.
			double kills = CrusadersGameDataSet.Instance.AchievementDefines.Values.Where(a => a.AchievementStatName == "MonsterKills").Max(a => a.RequiredAchievementValue);
			if (C.UserData.StatHandler.MonsterKills < kills) C.UserData.StatHandler.UpdateStatByStatKey("MonsterKills", kills);
			game.Player.RunFrames(2);
			AbilityBarItem item = FindAll<AbilityBarItem>(Drawable.Root).First(i => i.AbilityDef != null && i.AbilityDef.ID == 2);
			AbilityDef def = item.AbilityDef;
			Assert.True(def.Available);
			Assert.True(def.Ready);
			double dps = bramble.DPS;

			ClickDrawable(item);
			Assert.True(def.Active);
			Assert.True(def.CooldownRemaining > 0);
			Assert.Equal(dps * 2, bramble.DPS, 6);

			// Battle Cry lasts 30 seconds.
			game.Player.RunFrames(31 * 30);
			Assert.False(def.Active);
			Assert.Equal(dps, bramble.DPS, 6);
			Assert.False(def.Ready);
		}

		[Fact]
		public void ABuffUsedTakesEffectForItsTime()
		{
			FinishTutorial();
			WaitForPlay();
			Hero hero = H(1);
			if (hero.Level == 0) Hire(1, 1);
			UserBuffHandler buffs = C.UserData.BuffHandler;
			buffs.AddBuffInventory(1);
			double dps = hero.DPS;
			buffs.UserActivateBuff(C, 1);
			Assert.Equal(dps * 1.5, hero.DPS, 6);
			BuffDef active = buffs.GetActiveBuff(1);
			Assert.True(active.RemainingTime > 0);

			// Its time runs with the game; two seconds before the end it still acts, then it expires.
			active.RemainingTime = 2;
			game.Player.RunFrames(30);
			Assert.Equal(dps * 1.5, hero.DPS, 6);
			game.Player.RunFrames(45);
			Assert.Equal(dps, hero.DPS, 6);
		}

		[Fact]
		public void TheSavedStateReachesTheServerAndAReloadResumesIt()
		{
			FinishTutorial();
			WaitForPlay();
			Hero hero = H(2);
			Hire(2, 3);
			ActiveCampaignData acd = C.ActiveCampaignData;
			acd.SetGold(12345);
			int area = acd.CurrentAreaLevel;
			int level = hero.Level;
			bool? saved = null;
			C.UserData.ForceSave(ok => saved = ok);
			Assert.True(game.Player.RunUntil(() => saved != null, 300));
			Assert.True(saved.Value);

			Dictionary<string, object> user = game.Player.Server.User;
			Assert.Equal(area, SafeRead.Int(user, "current_area"));
			Assert.Equal(12345, SafeRead.Double(user, "gold"), 0);
			Dictionary<string, object> savedHero = SafeRead.ListDictStrObj(user, "heroes").First(h => SafeRead.Int(h, "hero_id") == 2);
			Assert.Equal(level, SafeRead.Int(savedHero, "level"));

			// The game's own reload signs in again and reads the user from the server.
			CrusadersGameController old = C;
			C.Game.ClearAndReload(true);
			Assert.True(game.Player.RunUntil(() => C != null && C != old && C.Area != null, 900));
			Assert.Equal(area, C.ActiveCampaignData.CurrentAreaLevel);
			// Gold found while away may be added on top.
			Assert.True(C.ActiveCampaignData.Gold >= 12345);
			Assert.Equal(level, H(2).Level);
			Assert.Equal(exceptions, HostLoop.ExceptionCount);
		}

		// ---- the rules the jobs rest on ----

		[Fact]
		public void EffectCopiesStackByTheirCombineMode()
		{
			Effect effect = new Effect(new SimpleEffectSource("test"), "global_dps_multiplier_mult,50");
			effect.SetController(C);
			Assert.Equal(15, effect.GetEffectValue(10, null, EffectCombineMode.Multiplicative, null), 6);
			effect.Count = 2;
			// Each copy multiplies: 10 x 1.5 x 1.5.
			Assert.Equal(22.5, effect.GetEffectValue(10, null, EffectCombineMode.Multiplicative, null), 6);
			// In a pool the copies add up first: 10 x (1 + 0.5 + 0.5).
			Assert.Equal(20, effect.GetEffectValue(10, null, EffectCombineMode.MultiplicativeAddPools, null), 6);
			Assert.Equal(110, effect.GetEffectValue(10, null, EffectCombineMode.Additive, null), 6);
		}

		[Fact]
		public void NegativePercentCopiesCompoundTheReduction()
		{
			Effect effect = new Effect(new SimpleEffectSource("test"), "global_dps_multiplier_mult,50");
			effect.SetController(C);
			effect.Count = 2;
			effect.Def.Negative = true;
			try
			{
				// Each copy halves: 10 x 0.5 x 0.5.
				Assert.Equal(2.5, effect.GetEffectValue(10, null, EffectCombineMode.Multiplicative, null), 6);
			}
			finally
			{
				effect.Def.Negative = false;
			}
		}

		[Fact]
		public void EffectsInACampaignCombineIntoTheHerosDamage()
		{
			FinishTutorial();
			Hero hero = H(1);
			if (hero.Level == 0) Hire(1, 1);
			double dps = hero.DPS;
			Effect a = new Effect(new SimpleEffectSource("a"), "global_dps_multiplier_mult,100");
			Effect b = new Effect(new SimpleEffectSource("b"), "global_dps_multiplier_mult,50");
			C.ActiveCampaignData.AddEffect(a, C.ActiveCampaignData);
			C.ActiveCampaignData.AddEffect(b, C.ActiveCampaignData);
			Assert.Equal(dps * 2 * 1.5, hero.DPS, 6);
			C.ActiveCampaignData.RemoveEffect(a);
			Assert.Equal(dps * 1.5, hero.DPS, 6);
			C.ActiveCampaignData.RemoveEffect(b);
			Assert.Equal(dps, hero.DPS, 6);
		}

		[Fact]
		public void AMonsterDiesOnlyWhenItsHealthIsGoneAndItsKillIsCounted()
		{
			FinishTutorial();
			WaitForPlay();
			Assert.True(game.Player.RunUntil(() => C.Area.ActiveMonsters.Any(m => m.Health > 1), 600));
			Monster monster = C.Area.ActiveMonsters.First(m => m.Health > 1);
			long kills = C.UserData.StatHandler.MonsterKills;
			double health = monster.Health;

			Assert.False(monster.DamageMonster(health - 0.5, Monster.MonsterDamageType.Click));
			Assert.Equal(0.5, monster.Health, 6);
			Assert.True(monster.DamageMonster(1, Monster.MonsterDamageType.Click));
			// A dead monster takes no more damage and dies only once.
			Assert.False(monster.DamageMonster(1, Monster.MonsterDamageType.Click));
			Assert.Equal(kills + 1, C.UserData.StatHandler.MonsterKills);
		}

		[Fact]
		public void AHeroTakesDamageScaledByItsModifierAndDiesAtNoHealth()
		{
			FinishTutorial();
			Hero hero = H(1);
			if (hero.Level == 0) Hire(1, 1);
			hero.RestoreHealth();
			double max = hero.MaxHealth;
			Assert.Equal(max / 4, hero.TakeDamage(max / 4), 6);
			Assert.Equal(max * 3 / 4, hero.Health, 6);
			Assert.True(hero.Alive);
			hero.TakeDamage(max);
			Assert.False(hero.Alive);
			hero.RestoreHealth();
			Assert.True(hero.Alive);
		}

		[Fact]
		public void AQuestCountsUpToItsAmountAndCompletesOnce()
		{
			FinishTutorial();
			AreaLevel area = C.ActiveCampaignData.CampaignDef.GetAreaByLevel(C.ActiveCampaignData, 42);
			int amount = area.QuestAmount;
			Assert.True(area.AddQuestProgress(C, amount - 1, true));
			Assert.Equal(1, area.QuestRemaining);
			Assert.False(area.IsComplete);
			// More than is left only fills the quest.
			Assert.True(area.AddQuestProgress(C, 5, true));
			Assert.Equal(0, area.QuestRemaining);
			Assert.True(area.IsComplete);
			Assert.False(area.AddQuestProgress(C, 1, true));
		}

		[Fact]
		public void AnUpgradeNeedsItsHerosLevelAndItsGoldAndIsBoughtOnce()
		{
			FinishTutorial();
			if (H(2).Level == 0) Hire(2, 1);
			Hero bard = H(3);
			UpgradeDef sadStory = CrusadersGameDataSet.Instance.GetUpgradeDefByID(54);
			if (bard.Level < sadStory.RequiredLevel - 1) Hire(3, sadStory.RequiredLevel - 1 - bard.Level);
			Assert.Equal(sadStory.RequiredLevel - 1, bard.Level);
			C.ActiveCampaignData.SetGold(1e9);
			Assert.False(bard.CanPurchaseUpgrade(54));
			Assert.False(bard.PurchaseUpgrade(54, C));
			Assert.Equal(1e9, C.ActiveCampaignData.Gold, 0);

			Hire(3, 1);
			C.ActiveCampaignData.SetGold(sadStory.BaseCost - 1);
			Assert.False(bard.CanPurchaseUpgrade(54));
			Assert.False(bard.PurchaseUpgrade(54, C));

			C.ActiveCampaignData.SetGold(sadStory.BaseCost);
			Assert.True(bard.CanPurchaseUpgrade(54));
			Assert.True(bard.PurchaseUpgrade(54, C));
			Assert.True(bard.IsUpgradePurchased(54));
			C.ActiveCampaignData.SetGold(1e9);
			Assert.False(bard.CanPurchaseUpgrade(54));
		}
	}
}
