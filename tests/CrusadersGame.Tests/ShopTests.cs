/*
 * Drives the started game's shop, chest, crafting, talent, hero-info and buff dialogs by clicking
 * their drawables and running frames, then checks that the server's user record and the client's
 * UserData agree. The Give helpers write each value into both the server dictionary and the
 * matching client handler, so a test starts from known numbers whatever earlier tests in the
 * collection left. Most tests record HostLoop.ExceptionCount first and compare it at the end, so
 * only exceptions raised during that test fail it. Tests hide the dialogs they open, because the
 * one game and its display tree persist across the collection.
 */
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.Defs;
using CrusadersGame.Dialogs;
using CrusadersGame.Dialogs.Crafting;
using CrusadersGame.Dialogs.HeroDialog;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.UIComponents.TopBar;
using CrusadersGame.Dialogs.OpenChest;
using CrusadersGame.Dialogs.Shop;
using CrusadersGame.User;
using Engine.Dialogs;
using Engine.Display;
using Engine.Utilities;
using UnityEngine.Internal;
using Xunit;
using static CrusadersGame.Tests.GameTestHelpers;

namespace CrusadersGame.Tests
{
	/// <summary>
	/// The shop, chests, crafting, talents and the hero, buff and ad dialogs, driven as the
	/// started game has them.
	/// </summary>
	[Collection("game")]
	public class ShopTests
	{
		/// <summary>
		/// One fixture is shared by every test in the "game" collection, so currencies, chests,
		/// loot, hero levels and formation carry over between tests unless a test sets them itself.
		/// </summary>
		private readonly GameFixture game;

		public ShopTests(GameFixture game)
		{
			this.game = game;
		}

		/// <summary>
		/// The server's user record, keyed by field name; the helpers below cast its nested
		/// "chests", "crafting_materials" and "loot" entries to the dictionary and list types they
		/// hold.
		/// </summary>
		private Dictionary<string, object> Server
		{
			get { return game.Player.Server.User; }
		}

		/// <summary>
		/// Sets the count on the server and on the client alike; the assertions read both sides, so
		/// setting only one would leave them disagreeing from the start.
		/// </summary>
		private void GiveRubies(int rubies)
		{
			Server["red_rubies"] = rubies;
			UserData.Instance.RedRubies = rubies;
		}

		/// <summary>
		/// The server keys chests by the type id as a string, so 2 becomes "2"; the client count is
		/// set to the same absolute value.
		/// </summary>
		private void GiveChests(int chestTypeId, int count)
		{
			((Dictionary<string, object>)Server["chests"])["" + chestTypeId] = count;
			UserData.Instance.ChestHandler.SetChestCount(chestTypeId, count);
		}

		/// <summary>
		/// Makes the count exactly count on both sides whatever was there before.
		/// </summary>
		private void GiveMaterial(CraftingMaterialDef def, int count)
		{
			((Dictionary<string, object>)Server["crafting_materials"])["" + def.ID] = count;
			// AddCraftingMaterial takes a change rather than a total, so the current count is
			// subtracted: holding 30 and asking for 250 adds 220, and holding 300 and asking for
			// 250 adds -50.
			UserData.Instance.CraftingHandler.AddCraftingMaterial(def, count - UserData.Instance.CraftingHandler.GetCraftingMaterialCount(def));
		}

		/// <summary>
		/// Adds one entry of count 1 to the server's loot list and the matching def to the client;
		/// it removes nothing, so PutInSlot clears the slot first.
		/// </summary>
		private void GiveLoot(int lootId)
		{
			((List<object>)Server["loot"]).Add(new Dictionary<string, object> { { "loot_id", lootId }, { "count", 1 } });
			UserData.Instance.LootHandler.AddLoot(CrusadersGameDataSet.Instance.GetLootDefByID(lootId));
		}

		private int ServerMaterial(int id)
		{
			// Reads the server's count for a material id, with the id turned into its string key
			// as in GiveMaterial.
			return SafeRead.Int((Dictionary<string, object>)Server["crafting_materials"], "" + id);
		}

		private bool ServerOwns(int lootId)
		{
			// True when any server loot entry carries the id, which the crafting test uses to
			// follow items being replaced.
			return ((List<object>)Server["loot"]).Cast<Dictionary<string, object>>().Any(l => SafeRead.Int(l, "loot_id") == lootId);
		}

		/// <summary>
		/// Clicks through the player at dx into the drawable, dy (or 5) below its top.
		/// </summary>
		private void Click(Drawable d, float dx, float dy = 5)
		{
			// ScreenRect's x and y are the drawable's corner, so dx and dy are offsets inside it.
			UnityEngine.Rect r = d.ScreenRect;
			game.Player.Click(r.x + dx, r.y + dy);
			// Three frames let the game handle the click before the caller reads any state.
			game.Player.RunFrames(3);
		}

		/// <summary>
		/// Shows the shop for the active campaign and waits 30 frames so its item buttons exist
		/// before FindAll looks for them.
		/// </summary>
		private ShopDialog OpenShop()
		{
			ShopDialog shop = (ShopDialog)GameDialogs.Instance.ShowShopDialog(game.Controller.ActiveCampaignData, game.Controller);
			game.Player.RunFrames(30);
			return shop;
		}

		private void BuyItem(ShopDialog shop, System.Func<ShopItemRadioButton, bool> which)
		{
			// Selects the first item matching which by clicking 20 units into its button, then
			// finds the Buy button as the one with a descendant whose text is "Buy".
			Click(FindAll<ShopItemRadioButton>(shop).First(which), 20);
			DrawableButton buy = FindAll<DrawableButton>(shop).First(b => FindAll<Drawable>(b).Any(t => t.GetText() == "Buy"));
			Click(buy, buy.ScreenRect.width / 2);
			// Sixty frames give the purchase request and its answer time to come back before the
			// caller asserts.
			game.Player.RunFrames(60);
		}

		[Fact]
		public void ShopListsItsChestsAndPricesAndBuysAChestWithRubies()
		{
			// HostLoop.ExceptionCount is cumulative for the process, so the test compares against
			// this starting value rather than zero.
			int errors = HostLoop.ExceptionCount;
			GiveRubies(250);
			GiveChests(2, 0);
			ShopDialog shop = OpenShop();

			List<ShopItemRadioButton> items = FindAll<ShopItemRadioButton>(shop).ToList();
			// The ruby chest is listed at 100 rubies, the price the next purchase pays: 250 - 100
			// leaves 150.
			Assert.Contains(items, i => i.Details.Rubies && i.Details.Cost == 100);
			// Item 1 is priced in real money, shown as the text "$4.99" inside its button.
			Assert.Contains(items, i => i.Details.ItemID == 1 && FindAll<Drawable>(i).Any(t => t.GetText() == "$4.99"));

			BuyItem(shop, i => i.Details.Rubies);

			Assert.Equal(150, game.Player.Server.Rubies);
			Assert.Equal(150, UserData.Instance.RedRubies);
			// Type 2 is the chest the client counts as RareLootChests, so one bought chest shows
			// as 1 on both sides.
			Assert.Equal(1, game.Player.Server.ChestCount(2));
			Assert.Equal(1, UserData.Instance.ChestHandler.RareLootChests);
			Assert.Equal(errors, HostLoop.ExceptionCount);
			shop.Hide(true);
		}

		[Fact]
		public void ARealMoneyPurchaseGoesToTheStoreAndIsNeverGranted()
		{
			GiveRubies(0);
			GiveChests(2, 0);
			ShopDialog shop = OpenShop();

			// The store answers on the web as on the device, so a second item can be tried.
			foreach (UnityEngine.RuntimePlatform platform in new[] { UnityEngine.RuntimePlatform.WebGLPlayer, UnityEngine.RuntimePlatform.Android })
			{
				// Each pass sets the platform and buys item 1 again, so the same checks run once
				// for WebGL and once for Android.
				UnityEngine.Application.platform = platform;
				BuyItem(shop, i => i.Details.ItemID == 1);
				game.Player.RunFrames(120);

				Assert.Equal(0, game.Player.Server.ChestCount(2));
				Assert.Equal(0, UserData.Instance.ChestHandler.RareLootChests);
				Assert.Equal(0, game.Player.Server.Rubies);
				// The store was asked for the item's own product, and the dialog is free again.
				Assert.Equal("rubies_small", game.Controller.PaymentsController.GetSku(1));
				// The shop's private waiting flag, read by reflection, must be cleared once the
				// store answers, or further purchases would stay blocked.
				Assert.False(Get<bool>(shop, "waiting"));
				Assert.Null(DialogManager.Instance.GetActiveDialog("Engine.Dialogs.LoadingTextBox", DialogManager.UseLayer.Dialogs));
			}

			// Claiming without a paid purchase gives nothing either.
			bool? claimed = null;
			// The callback only records ok; RunUntil waits up to 120 frames for the answer before
			// the value is read.
			UserData.Instance.ChestHandler.ClaimPremium((ok, loot) => claimed = ok);
			game.Player.RunUntil(() => claimed.HasValue, 120);
			Assert.False(claimed.Value);
			Assert.Equal(0, game.Player.Server.ChestCount(2));
			shop.Hide(true);
		}

		[Fact]
		public void TooFewRubiesBuyNothing()
		{
			// One ruby short of the 100-ruby chest, so both the shop and the direct server call
			// must refuse.
			GiveRubies(99);
			GiveChests(2, 0);
			ShopDialog shop = OpenShop();

			BuyItem(shop, i => i.Details.Rubies);

			Assert.Equal(99, game.Player.Server.Rubies);
			Assert.Equal(0, game.Player.Server.ChestCount(2));
			// The refusal is shown as a MessageBox anywhere under the root, found by its text.
			Assert.Contains(FindAll<MessageBox>(Drawable.Root), m => FindAll<Drawable>(m).Any(t => t.GetText() == "Not Enough Rubies."));

			// The server refuses as well when asked directly.
			bool? bought = null;
			// Calls the chest handler directly, bypassing the shop's own ruby check, so this
			// refusal comes from the server.
			UserData.Instance.ChestHandler.BuyJeweledChest((ok, loot) => bought = ok);
			game.Player.RunUntil(() => bought.HasValue, 120);
			Assert.False(bought.Value);
			Assert.Equal(99, game.Player.Server.Rubies);
			shop.Hide(true);
			// FindAll walks the tree lazily, so the boxes are copied to a list before any is
			// hidden and removed from the tree.
			foreach (MessageBox m in FindAll<MessageBox>(Drawable.Root).ToList())
				m.Hide(true);
		}

		/// <summary>
		/// Waits for the opened chest's cards and clicks through them until they are kept.
		/// </summary>
		private void ViewCards(OpenChestDialog dialog)
		{
			// The chest must reach CARDS_SHOWN within 300 frames; then the loop clicks at most 40
			// times, 20 frames apart, and stops early once the dialog is IDLE, leaving the caller
			// to assert that it got there.
			Assert.True(game.Player.RunUntil(() => dialog.state == OpenChestDialog.State.CARDS_SHOWN, 300));
			// A click on the top card turns it over, a click on the turned card puts it away.
			for (int i = 0; i < 40 && dialog.state != OpenChestDialog.State.IDLE; i++)
			{
				// The point 640, 100 is where the cards are expected to be clicked.
				game.Player.Click(640, 100);
				game.Player.RunFrames(20);
			}
		}

		[Fact]
		public void AnOpenedChestDealsItsCardsAndTheLootIsKept()
		{
			int errors = HostLoop.ExceptionCount;
			// One chest of type 1; gold, common material and loot counts are recorded first so the
			// gains can be measured.
			GiveChests(1, 1);
			double gold = game.Controller.ActiveCampaignData.Gold;
			int materials = UserData.Instance.CraftingHandler.GetCraftingMaterialCount(CrusadersGameDataSet.Instance.GetCraftingMaterialDefByID(1));
			int lootBefore = UserData.Instance.LootHandler.CurrentLoot.Count;

			// Passed no loot, unlike the gift chest below, which passes loot already fetched.
			OpenChestDialog dialog = (OpenChestDialog)GameDialogs.Instance.ShowOpenChestDialog(null);
			game.Player.RunFrames(30);
			// An arrow clicked while the shelf is idle leaves its top chest to be picked up by a click.
			DragChest chest = FindAll<DragChest>(dialog).First(c => c.DragEnabled());
			// The arrow button is found by its background graphic and its OnClick is called
			// directly rather than through a click.
			FindAll<DrawableButton>(dialog).First(b => b.background.GraphicName == "YellowArrowButtonLarge").OnClick();
			// Clicking the chest's centre picks it up and opens it.
			Click(chest, chest.ScreenRect.width / 2, chest.ScreenRect.height / 2);
			ViewCards(dialog);

			Assert.Equal(OpenChestDialog.State.IDLE, dialog.state);
			Assert.Equal(0, game.Player.Server.ChestCount(1));
			Assert.Equal(0, UserData.Instance.ChestHandler.GetChestCount(1));
			// Two cards (gold or gear) and the chest's common materials, as the server dealt them.
			bool gainedGold = game.Controller.ActiveCampaignData.Gold > gold;
			// Gear counts as gained if either the server list or the client list grew.
			bool gainedGear = ((List<object>)Server["loot"]).Count > lootBefore || UserData.Instance.LootHandler.CurrentLoot.Count > lootBefore;
			Assert.True(gainedGold || gainedGear);
			// The loot lists on both sides must end the same length, so any gear the server dealt
			// also reached the client.
			Assert.Equal(((List<object>)Server["loot"]).Count, UserData.Instance.LootHandler.CurrentLoot.Count);
			// The chest adds exactly 5 of material 1: a player holding 20 ends with 25.
			Assert.Equal(materials + 5, UserData.Instance.CraftingHandler.GetCraftingMaterialCount(CrusadersGameDataSet.Instance.GetCraftingMaterialDefByID(1)));
			Assert.Equal(ServerMaterial(1), UserData.Instance.CraftingHandler.GetCraftingMaterialCount(CrusadersGameDataSet.Instance.GetCraftingMaterialDefByID(1)));
			dialog.Hide(true);

			// A gift chest (loot already dealt, as the shop shows a bought chest) keeps Done disabled
			// while it falls, so a click on Done does not lose its loot.
			GiveChests(1, 1);
			List<UserLootHandler.ChestLootDetails> loot = null;
			// Fetches the loot for one chest ahead of time and waits up to 120 frames for the
			// callback, as a bought chest would arrive with its loot.
			UserData.Instance.LootHandler.GetChestLoot(false, 1, l => loot = l);
			Assert.True(game.Player.RunUntil(() => loot != null, 120));
			dialog = (OpenChestDialog)GameDialogs.Instance.ShowOpenChestDialog(loot);
			// Waits until a chest has been placed directly in the dialog, which is when the Done
			// click below is made.
			Assert.True(game.Player.RunUntil(() => FindAll<DragChest>(dialog).Any(c => c.Parent == dialog), 120));
			DrawableButton done = FindAll<DrawableButton>(dialog).First(b => FindAll<Drawable>(b).Any(t => t.GetText() == "Done"));
			// This click lands while the chest is still falling; the checks below show it neither
			// closed the dialog nor lost the loot.
			Click(done, done.ScreenRect.width / 2, done.ScreenRect.height / 2);
			ViewCards(dialog);
			Assert.Equal(ServerMaterial(1), UserData.Instance.CraftingHandler.GetCraftingMaterialCount(CrusadersGameDataSet.Instance.GetCraftingMaterialDefByID(1)));
			// The dialog is still showing, so Done did not close it early.
			Assert.True(dialog.Active);
			Assert.Equal(errors, HostLoop.ExceptionCount);
			dialog.Hide(true);
		}

		[Fact]
		public void SeveralChestsOpenAtOnce()
		{
			// Three chests are opened in one request; the server's count must drop to 0.
			GiveChests(1, 3);
			List<UserLootHandler.ChestLootDetails> loot = null;
			UserData.Instance.LootHandler.GetChestLoot(false, 3, l => loot = l);
			game.Player.RunUntil(() => loot != null, 120);

			Assert.Equal(0, game.Player.Server.ChestCount(1));
			// At least two entries per chest: 3 chests give at least 6.
			Assert.True(loot.Count >= 6);
			GameDialogs.Instance.ShowMultiChestOpenDialog(CrusadersGameDataSet.Instance.GetChestTypeDefByID(1), 3, loot, null);
			game.Player.RunFrames(30);
			// Single fails if another multi-chest dialog is left in the tree, so earlier tests
			// must have hidden theirs.
			MultiChestOpenDialog dialog = FindAll<MultiChestOpenDialog>(Drawable.Root).Single();
			Assert.True(dialog.Active);
			dialog.Hide(true);
		}

		/// <summary>
		/// Makes lootId the hero's only item in its slot, on the server and in the game.
		/// </summary>
		private void PutInSlot(int lootId)
		{
			LootDef def = CrusadersGameDataSet.Instance.GetLootDefByID(lootId);
			// The list is copied before the loop because each pass removes loot from the handler
			// being read.
			foreach (LootDef old in UserData.Instance.LootHandler.GetLootByHeroID(def.HeroID).Where(l => l.SlotID == def.SlotID).ToList())
			{
				((List<object>)Server["loot"]).RemoveAll(l => SafeRead.Int((Dictionary<string, object>)l, "loot_id") == old.ID);
				UserData.Instance.LootHandler.RemoveLoot(old);
			}
			GiveLoot(lootId);
		}

		private void ClickButton(Drawable holder, string text)
		{
			DrawableButton button = FindAll<DrawableButton>(holder).First(b => b.Parent != null && FindAll<Drawable>(b).Any(t => t.GetText() == text));
			Click(button, button.ScreenRect.width / 2);
		}

		private void ClickSlot(CraftingDialog dialog)
		{
			// Single requires exactly one card slot attached in the dialog; detached ones are
			// skipped.
			CardSlot slot = FindAll<CardSlot>(dialog).Single(c => c.Parent != null);
			Click(slot, slot.ScreenRect.width / 2, slot.ScreenRect.height / 2);
			// Sixty frames let the slot's list or panel open before the caller looks for it.
			game.Player.RunFrames(60);
		}

		[Fact]
		public void CraftingMakesALegendaryThatReplacesTheEpicAndTheLegendaryPanelDisenchantsAndRemakesIt()
		{
			int errors = HostLoop.ExceptionCount;
			CraftingMaterialDef common = CrusadersGameDataSet.Instance.GetCraftingMaterialDefByID(1);
			// Loot 9 is made the hero's only item in its slot, so the recipe list below holds
			// exactly one recipe.
			PutInSlot(9);
			GiveMaterial(common, 250);
			GiveMaterial(UserCraftingHandler.LegendaryCatalystDef, 1);
			// No free crafts, so the craft must spend the common material and the catalyst.
			GiveMaterial(UserCraftingHandler.FreeLegendaryCraftDef, 0);
			GameDialogs.Instance.ShowCraftingDialog(game.Controller, null);
			game.Player.RunFrames(30);
			// The dialog is fetched from the dialog manager by its full type name, since
			// ShowCraftingDialog's result is not used.
			CraftingDialog dialog = (CraftingDialog)DialogManager.Instance.GetActiveDialog(typeof(CraftingDialog).FullName, DialogManager.UseLayer.Dialogs);

			// The hero's epic bow lists the legendary recipe above it; crafting it replaces the epic.
			Click(FindAll<HeroItem>(dialog).First(h => h.Hero.Def.ID == 2), 20);
			ClickSlot(dialog);
			CraftingItem recipe = FindAll<CraftingItem>(dialog).Single(i => i.Parent != null);
			Assert.Equal(4, recipe.Loot.ID);
			Click(recipe, recipe.ScreenRect.width / 2, recipe.ScreenRect.height / 2);
			game.Player.RunFrames(60);
			ClickButton(dialog, "Craft");
			// Waits up to 600 frames until the server owns the legendary and the dialog takes
			// input again.
			game.Player.RunUntil(() => ServerOwns(4) && !dialog.InputBlocked, 600);

			Assert.False(ServerOwns(9));
			// Slot 1 of hero 2 must hold only loot 4, so the epic was removed on the client too.
			Assert.Equal(new[] { 4 }, UserData.Instance.LootHandler.GetLootByHeroID(2).Where(l => l.SlotID == 1).Select(l => l.ID));
			// The craft used all 250 common materials, leaving 0 on both sides.
			Assert.Equal(0, ServerMaterial(1));
			Assert.Equal(0, UserData.Instance.CraftingHandler.GetCraftingMaterialCount(common));
			Assert.Equal(0, UserData.Instance.CraftingHandler.GetCraftingMaterialCount(UserCraftingHandler.LegendaryCatalystDef));

			// The legendary opens the legendary panel: disenchanting, confirmed in its dialog, turns it
			// back into the epic and gives a free craft, which the panel then offers to remake it.
			ClickSlot(dialog);
			LegendaryDisplay panel = FindAll<LegendaryDisplay>(dialog).Single();
			Assert.Equal(4, panel.OldLoot.ID);
			ClickButton(panel, "Disenchant");
			game.Player.RunFrames(30);
			// The second Disenchant is the confirming button in the separate DisenchantDialog
			// under the root.
			ClickButton(FindAll<DisenchantDialog>(Drawable.Root).Single(), "Disenchant");
			// Done when the panel's old item has become the epic again and input is unblocked.
			game.Player.RunUntil(() => panel.OldLoot.ID == 9 && !dialog.InputBlocked, 600);

			Assert.True(ServerOwns(9));
			Assert.False(ServerOwns(4));
			Assert.Equal(new[] { 9 }, UserData.Instance.LootHandler.GetLootByHeroID(2).Where(l => l.SlotID == 1).Select(l => l.ID));
			// Disenchanting grants exactly one free legendary craft.
			Assert.Equal(1, UserData.Instance.CraftingHandler.GetCraftingMaterialCount(UserCraftingHandler.FreeLegendaryCraftDef));
			Assert.Equal(4, panel.NewLoot.ID);

			ClickButton(panel, "Free Craft");
			// The free craft needs no common material or catalyst, and the panel's old item
			// becomes the legendary again.
			game.Player.RunUntil(() => panel.OldLoot.ID == 4 && !dialog.InputBlocked, 600);

			Assert.True(ServerOwns(4));
			Assert.False(ServerOwns(9));
			Assert.Equal(new[] { 4 }, UserData.Instance.LootHandler.GetLootByHeroID(2).Where(l => l.SlotID == 1).Select(l => l.ID));
			// The free craft was spent, so the server holds 0.
			Assert.Equal(0, ServerMaterial(UserCraftingHandler.FreeLegendaryCraftID));
			Assert.Equal(errors, HostLoop.ExceptionCount);
			dialog.Hide(true);
		}

		[Fact]
		public void CraftingIsRefusedWithoutTheMaterials()
		{
			CraftingMaterialDef common = CrusadersGameDataSet.Instance.GetCraftingMaterialDefByID(1);
			GiveMaterial(common, 10);
			LootDef bow = CrusadersGameDataSet.Instance.GetLootDefByID(3);
			// Ten common materials are below the bow's crafting cost, as the campaign data judges
			// it.
			Assert.False(bow.CraftingCost.CanAfford(game.Controller.ActiveCampaignData));

			bool? crafted = null;
			// Asks the handler to craft loot 3 directly, without the dialog.
			UserData.Instance.CraftingHandler.CraftLoot(3, ok => crafted = ok);
			game.Player.RunUntil(() => crafted.HasValue, 120);

			Assert.False(crafted.Value);
			// The refused craft leaves the 10 materials untouched on both sides.
			Assert.Equal(10, ServerMaterial(1));
			Assert.Equal(10, UserData.Instance.CraftingHandler.GetCraftingMaterialCount(common));
		}

		[Fact]
		public void ATalentIsBoughtWithIdolsOnlyWhenItsRequirementsAreMet()
		{
			// Talents 2 and 3 may already have levels from an earlier test in the collection, so
			// each step below only runs when the level is still too low.
			UserTalentHandler talents = UserData.Instance.TalentHandler;
			// The first tier opens once area 150 was completed.
			AllowTalents(game.Player);
			GameDialogs.Instance.ShowTalentDialog(game.Controller);
			game.Player.RunFrames(20);

			// Chest Hoarder needs Fortune at level 5 first.
			Assert.False(talents.IsLevelAvailable(3, talents.GetTalentLevel(3) + 1) && talents.GetTalentLevel(2) < 5);
			bool? bought = null;
			if (talents.GetTalentLevel(2) < 5)
			{
				talents.BuyTalent(3, 1, ok => bought = ok);
				// No frames run before bought.Value is read, which throws if the callback has not
				// run, so this relies on the refusal being reported at once.
				Assert.False(bought.Value);
			}

			// Buys talent 2 one level at a time, waiting for each answer, until it reaches 5.
			while (talents.GetTalentLevel(2) < 5)
			{
				int level = talents.GetTalentLevel(2) + 1;
				bought = null;
				talents.BuyTalent(2, level, ok => bought = ok);
				game.Player.RunUntil(() => bought.HasValue, 120);
				Assert.True(bought.Value);
			}
			if (talents.GetTalentLevel(3) < 1)
			{
				// Idols are read after talent 2's purchases, so the 50 below is the cost of talent
				// 3 alone: 1000 read here would leave 950.
				int idols = SafeRead.Int(Server, "reset_currency");
				bought = null;
				talents.BuyTalent(3, 1, ok => bought = ok);
				game.Player.RunUntil(() => bought.HasValue, 120);
				Assert.True(bought.Value);
				Assert.Equal(idols - 50, SafeRead.Int(Server, "reset_currency"));
			}

			Assert.Equal(1, talents.GetTalentLevel(3));
			// Owning talent 3 at level 1 turns on the multi_open_chests feature.
			Assert.True(talents.IsFeatureActive("multi_open_chests"));
			FindAll<TalentDialog>(Drawable.Root).ToList().ForEach(d => d.Hide(true));
		}

		private Hero Hire(int heroId, int level)
		{
			// Only raises the hero's level and never lowers it; a hero already at or above level
			// is returned after the frames.
			Hero hero = game.Controller.ActiveCampaignData.HeroHandler.GetHeroByID(heroId);
			if (hero.Level < level)
			{
				// Gold is set, not added, to exactly the cost of the missing levels, so
				// BulkLevelUp can pay them and any earlier gold is overwritten.
				game.Controller.ActiveCampaignData.SetGold(hero.FutureLevelCost(level - hero.Level));
				hero.BulkLevelUp(level - hero.Level);
			}
			game.Player.RunFrames(5);
			return hero;
		}

		[Fact]
		public void AHerosInfoShowsItsUpgradesGearAndFormationBuffs()
		{
			int errors = HostLoop.ExceptionCount;
			// Hero 1 at level 50 and hero 2 at level 1.
			Hero bramble = Hire(1, 50), gilda = Hire(2, 1);
			PutInSlot(1);
			// A million gold covers the upgrade bought through the details below.
			game.Controller.ActiveCampaignData.SetGold(1e6);
			HeroInfoDialogPanel info = (HeroInfoDialogPanel)GameDialogs.Instance.ShowHeroInfoPanelDialog(bramble, game.Controller, 640, 360, 1);
			game.Player.RunFrames(20);

			// His upgrades up to his level, his sword and an empty box for each other slot.
			List<HeroUpgradeBoxLarge> upgrades = FindAll<HeroUpgradeBoxLarge>(info).Where(b => b.Parent != null).ToList();
			// Only attached boxes count: upgrades 1 to 3, in the order FindAll visits them.
			Assert.Equal(new[] { 1, 2, 3 }, upgrades.Select(b => b.UpgradeDef.ID));
			List<GameScreen.UIComponents.BottomBar.HeroEquipmentBox> gear = FindAll<GameScreen.UIComponents.BottomBar.HeroEquipmentBox>(info).Where(b => b.Parent != null).ToList();
			// Three equipment boxes: loot 1 in the first and the other two empty.
			Assert.Equal(new int?[] { 1, null, null }, gear.Select(b => b.Loot == null ? (int?)null : b.Loot.ID));
			// The enchantment and experience points each sit on their background.
			List<Drawable> points = FindAll<Drawable>(info).Where(b => b is GameScreen.UIComponents.BottomBar.HeroEnchantmentPointsBoxLarge || b is GameScreen.UIComponents.BottomBar.HeroExperiencePointsBoxLarge).ToList();
			Assert.Equal(2, points.Count);
			// Each points box's first child carries the background graphic.
			Assert.All(points, b => Assert.Equal("UIPhone_Character_EnchantBackground", b.getChildAt(0).GraphicName));

			// Buying the formation ability through its box and the details' buy button.
			HeroUpgradeBoxLarge guard = upgrades.Single(b => b.UpgradeDef.ID == 3);
			Click(guard, guard.ScreenRect.width / 2, guard.ScreenRect.height / 2);
			// Clicking the box fills the details with that same upgrade def.
			Assert.Same(guard.UpgradeDef, info.UpgradeDetails.UpgradeDef);
			DrawableButton buy = info.UpgradeDetails.BuyButton;
			// A click at its middle, under its price and coin, buys.
			Click(buy, buy.ScreenRect.width / 2, buy.ScreenRect.height / 2);
			// The click on the details' buy button purchased upgrade 3.
			Assert.True(bramble.IsUpgradePurchased(3));
			Assert.Equal(errors, HostLoop.ExceptionCount);
			info.Hide(true);
			game.Player.RunFrames(20);

			// Gilda, next to him, shows his ability among the formation buffs she gets.
			List<FormationSlot> slots = game.Controller.Formation.Slots;
			// Placed straight into a free slot: a hero hired while a monster is near stays benched.
			if (bramble.SlotID < 0)
				slots.First(sl => !sl.HasHero).Init(bramble);
			// SlotID below 0 means not placed; if hero 2 is not next to hero 1, she is moved into
			// a free slot adjacent to his.
			if (!slots[bramble.SlotID].SlotDef.Adjacent.Contains(gilda.SlotID))
			{
				// Her old slot is emptied first so she is not in two slots.
				if (gilda.SlotID >= 0)
					slots[gilda.SlotID].Init(null);
				slots.First(sl => !sl.HasHero && slots[bramble.SlotID].SlotDef.Adjacent.Contains(sl.SlotDef.SlotID)).Init(gilda);
				game.Player.RunFrames(5);
			}
			info = (HeroInfoDialogPanel)GameDialogs.Instance.ShowHeroInfoPanelDialog(gilda, game.Controller, 640, 360, 1);
			game.Player.RunFrames(20);
			// Hero 2's info counts one buff, from hero 1's purchased upgrade.
			Assert.Contains(FindAll<Drawable>(info), d => d.GetText() == "Formation Buffs: 1");
			List<string> buffs = FindAll<FormationDescription>(info).Where(d => d.Parent != null).SelectMany(d => FindAll<Drawable>(d)).Select(d => d.GetText()).ToList();
			Assert.Contains("Stalwart Guard", buffs);
			Assert.Contains("from Sir Bramble", buffs);
			Assert.Equal(errors, HostLoop.ExceptionCount);
			info.Hide(true);
			game.Player.RunFrames(20);
		}

		private void SwapSeatThroughTheInfo(Hero seated, Hero other)
		{
			HeroInfoDialogPanel info = (HeroInfoDialogPanel)GameDialogs.Instance.ShowHeroInfoPanelDialog(seated, game.Controller, 640, 360, 1);
			game.Player.RunFrames(20);
			// The swap button is the one holding the UIPhone_SwapText graphic, and it must be
			// enabled.
			DrawableButton swap = FindAll<DrawableButton>(info).Single(b => FindAll<Drawable>(b).Any(d => d.GraphicName == "UIPhone_SwapText"));
			Assert.True(swap.Enabled);
			Click(swap, swap.ScreenRect.width / 2, swap.ScreenRect.height / 2);
			// The single attached swap box offers the other hero of the seat.
			HeroDialogSwapSeatPanelBox box = FindAll<HeroDialogSwapSeatPanelBox>(info).Single(b => b.Parent != null);
			Assert.Same(other, box.Hero);
			DrawableButton take = box.SeatSwapButton;
			Click(take, take.ScreenRect.width / 2, take.ScreenRect.height / 2);

			Assert.True(other.InSeat);
			Assert.False(seated.InSeat);
			// Looking up the first hero's seat id now returns the other hero, so the two shared a
			// seat.
			Assert.Same(other, game.Controller.ActiveCampaignData.HeroHandler.GetHeroInSeat(seated.Def.SeatID));
			// The box now shows the hero who took the seat.
			Assert.Same(other, info.Hero);
			// Afterwards the info shows the new hero and no swap box stays attached.
			Assert.Empty(FindAll<HeroDialogSwapSeatPanelBox>(info).Where(b => b.Parent != null));
			info.Hide(true);
			game.Player.RunFrames(20);
		}

		[Fact]
		public void AHerosSeatIsSwappedThroughItsInfo()
		{
			int errors = HostLoop.ExceptionCount;
			Hero bramble = Hire(1, 1);
			Hero thistle = game.Controller.ActiveCampaignData.HeroHandler.GetHeroByID(6);
			// His info looked at before the seat's second hero is owned.
			GameDialogs.Instance.ShowHeroInfoPanelDialog(bramble, game.Controller, 640, 360, 1).Hide(true);
			// Hero 6 is marked owned directly so a second hero for the seat exists.
			thistle.Owned = true;
			try
			{
				SwapSeatThroughTheInfo(bramble, thistle);
				// After the swap, hero 1 is in no formation slot.
				Assert.Null(game.Controller.Formation.Slots.FirstOrDefault(s => s.GetHero() == bramble));
				// Swapping back puts hero 1 in the seat again for later tests.
				SwapSeatThroughTheInfo(thistle, bramble);
				Assert.Equal(errors, HostLoop.ExceptionCount);
			}
			finally
			{
				// Restores ownership and re-places hero 1 if he ended benched, so later tests in
				// the collection find him in the formation.
				thistle.Owned = false;
				if (bramble.Benched)
					game.Controller.Formation.PlaceInAvailableSlot(bramble);
			}
		}

		[Fact]
		public void TheAbilitiesDialogAndAnAbilitysInfoOpen()
		{
			int errors = HostLoop.ExceptionCount;
			Dialog abilities = GameDialogs.Instance.ShowAbilitiesDialog(game.Controller);
			game.Player.RunFrames(20);
			Assert.True(abilities.Active);
			abilities.Hide(true);

			AbilityDef ability = CrusadersGameDataSet.Instance.AbilityDefines.First();
			Dialog info = GameDialogs.Instance.ShowAbilityInfoDialog(game.Controller, ability);
			game.Player.RunFrames(20);
			Assert.True(info.Active);
			Assert.Contains(FindAll<Drawable>(info), d => d.GetText() == ability.Name);
			Assert.Equal(errors, HostLoop.ExceptionCount);
			info.Hide(true);
		}

		[Fact]
		public void TheBuffDialogOffersAnAdOnlyWhenOneIsAvailable()
		{
			int errors = HostLoop.ExceptionCount;
			// With no video available the dialog leaves its adButton unattached; the button is
			// read from a private field.
			Supersonic.RewardedVideoAvailable = false;
			BuffDialog dialog = (BuffDialog)GameDialogs.Instance.ShowBuffDialog(game.Controller);
			game.Player.RunFrames(10);
			DrawableButton adButton = Get<DrawableButton>(dialog, "adButton");
			Assert.Null(adButton.Parent);
			dialog.Hide(true);
			game.Player.RunFrames(10);

			Supersonic.RewardedVideoAvailable = true;
			try
			{
				dialog = (BuffDialog)GameDialogs.Instance.ShowBuffDialog(game.Controller);
				game.Player.RunFrames(10);
				// The same button object read from the first showing is now attached to the
				// dialog, because a video is available.
				Assert.Same(dialog, adButton.Parent);
				dialog.OpenAdIconDropDown();
				game.Player.RunFrames(10);
				Assert.NotEmpty(FindAll<AdBuffDetails>(dialog));
				Assert.Equal(errors, HostLoop.ExceptionCount);
			}
			finally
			{
				// Resets the flag even on failure so later tests see no video available.
				Supersonic.RewardedVideoAvailable = false;
				dialog.Hide(true);
			}
		}

		[Fact]
		public void AnAdBuffWatchedTakesEffectAndTheBuffDetailsShowIt()
		{
			int errors = HostLoop.ExceptionCount;
			Hero bramble = Hire(1, 1);
			UserBuffHandler buffs = UserData.Instance.BuffHandler;
			// No DPS ad buff may be running at the start, or the doubling check below would fail.
			Assert.True(buffs.GetDPSAdBuff() == null || buffs.GetDPSAdBuff().RemainingTime == 0);
			double dps = bramble.DPS;
			// The ad buff box under the top bar offers an ad only when one can be watched.
			GameScreen.UIComponents.AdBuffDisplay offerBox = game.Controller.GameScreen.UIController.AdBuffDisplay;
			Supersonic.RewardedVideoAvailable = false;
			// Forty frames without a video leave the offer box hidden.
			game.Player.RunFrames(40);
			Assert.False(offerBox.Showing);
			Supersonic.RewardedVideoAvailable = true;
			try
			{
				// Waits up to 120 frames after a video becomes available for the box to show.
				game.Player.RunUntil(() => offerBox.Showing, 120);
				Assert.Contains(FindAll<Drawable>(offerBox), d => d.GetText() == "Buff Me Up!");

				// The buff dialog's ad offers: the DPS buff's get button plays a video, whose reward starts the buff.
				BuffDialog dialog = (BuffDialog)GameDialogs.Instance.ShowBuffDialog(game.Controller);
				game.Player.RunFrames(10);
				dialog.OpenAdIconDropDown();
				game.Player.RunFrames(10);
				BuffsItemBoxLargeAd offer = FindAll<BuffsItemBoxLargeAd>(dialog).Single(b => b.Parent != null && b.Def.ID == UserBuffHandler.OPTINADBUFFID);
				DrawableButton get = FindAll<DrawableButton>(offer).Single(b => b.Parent != null);
				// A click at its centre, on its label, reaches the button.
				Click(get, get.ScreenRect.width / 2, get.ScreenRect.height / 2);
				// Waits until the reward has started the buff with time left.
				game.Player.RunUntil(() => buffs.GetDPSAdBuff() != null && buffs.GetDPSAdBuff().RemainingTime > 0, 120);
				game.Player.RunFrames(5);

				BuffDef buff = buffs.GetDPSAdBuff();
				Assert.True(buff.RemainingTime > 0);
				// The buff doubles hero 1's DPS, compared to 6 decimal places: 10 becomes 20.
				Assert.Equal(dps * 2, bramble.DPS, 6);
				// Taking the reward closed the buff dialog.
				Assert.False(dialog.Active);
				// The offer box now shows text starting with the buff's name and a newline.
				Assert.Contains(FindAll<Drawable>(offerBox), d => d.GetText() != null && d.GetText().StartsWith(buff.Name + "\n"));

				// Its box in the active buffs bar opens the details, which list it (mobile layout).
				ActiveBuffBox box = FindAll<ActiveBuffBox>(game.Controller.GameScreen.UIController.TopBar.ActiveBuffBar).Single(b => b.Def == buff);
				// Switches to the large details dialog and calls the box's click handler directly
				// at its own screen position.
				UISettings.LargeBuffDialog = true;
				box.buffBoxClicked(box.ScreenX, box.ScreenY);
				game.Player.RunFrames(20);
				Dialog details = DialogManager.Instance.GetActiveDialog("CrusadersGame.Dialogs.ActiveBuffsDetailsDialog", DialogManager.UseLayer.Dialogs);
				Assert.Contains(FindAll<Drawable>(details), d => d.GetText() == buff.Name);
				Assert.Equal(errors, HostLoop.ExceptionCount);
				details.Hide(true);
			}
			finally
			{
				// Resets both globals even on failure, so later tests run with the web details and
				// no video.
				UISettings.LargeBuffDialog = false;
				Supersonic.RewardedVideoAvailable = false;
			}
		}
	}
}
