using System.Linq;
using CrusadersGame.Defs;
using CrusadersGame.Dialogs;
using CrusadersGame.Dialogs.Tutorial;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.Loot;
using CrusadersGame.GameScreen.UIComponents;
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
	/// The dialogs and branches that only the mobile layout reaches, each opened the way the
	/// mobile screen opens it; every test plays on the mobile preset and goes back to the web one.
	/// </summary>
	[Collection("game")]
	public class MobileDialogsTests
	{
		private readonly GameFixture game;

		public MobileDialogsTests(GameFixture game)
		{
			this.game = game;
		}

		private CrusadersGameController C { get { return game.Controller; } }

		private UIController UI { get { return C.GameScreen.UIController; } }

		private static Dialog Active(string type)
		{
			return DialogManager.Instance.GetActiveDialog(type, DialogManager.UseLayer.Dialogs);
		}

		private static bool HasText(Drawable d, string text)
		{
			return FindAll<Drawable>(d).Any(t => t.GetText() == text);
		}

		/// <summary>
		/// Plays the tutorial through as the hero panel and a monster click do, rebuilds the screen
		/// on the mobile preset, runs the test and rebuilds on the web preset.
		/// </summary>
		private void OnMobile(System.Action test)
		{
			for (int i = 0; i < 300 && C.TutorialActive; i++)
			{
				TutorialDialog tip = FindAll<TutorialDialog>(Drawable.Root).FirstOrDefault();
				if (tip != null && tip.CloseButton.Parent != null)
					tip.CloseButton.OnClick();
				if (C.UserData.HeroHandler.GetHeroByID(1).Level == 0)
					UI.BottomBar.HeroPanel.GetLevelUpButton(1).OnClick();
				foreach (Monster m in C.Area.ActiveMonsters.ToList()) m.MonsterClicked(null);
				game.Player.RunFrames(10);
			}
			DialogManager.Instance.HideAllActiveDialogs();
			int errors = HostLoop.ExceptionCount;
			game.UseLayout(true);
			try
			{
				Assert.False(C.TutorialActive);
				test();
				Assert.True(errors == HostLoop.ExceptionCount, "exception: " + HostLoop.LastException);
			}
			finally
			{
				DialogManager.Instance.HideAllActiveDialogs();
				game.UseLayout(false);
			}
		}

		[Fact]
		public void TheBuffButtonsLargeDialogStartsTheBuffUsedAsItClosesAndItsBoxShowsTheDetails()
		{
			OnMobile(() =>
			{
				UserBuffHandler buffs = C.UserData.BuffHandler;
				buffs.AddBuffInventory(1);
				BuffDef stock = buffs.GetBuffsByType("global_dps_multiplier_mult").Single(b => b.ID == 1);
				int potions = stock.InventoryAmount;
				float time = buffs.ActiveBuffs.Where(b => b.ID == 1).Sum(b => b.RemainingTime);

				UI.TopBar.OnBuffButtonClick();
				var dialog = (BuffDialog)Active("CrusadersGame.Dialogs.BuffDialog");
				Get<System.Collections.Generic.List<DrawableButton>>(FindAll<BuffsQuickMenu>(dialog).Single(), "buttons")[0].OnClick();
				BuffsItemBoxLarge potion = FindAll<BuffsItemBoxLarge>(dialog).First(b => b.Parent != null);
				Get<DrawableButton>(potion, "useButton").OnClick();
				Assert.True(HasText(potion, "x" + (potions - 1)));
				Assert.Equal(potions, stock.InventoryAmount);

				// Closing starts it: the inventory gives it up and its box is in the active bar.
				Get<DrawableButton>(dialog, "closeButton").OnClick();
				game.Player.RunFrames(30);
				Assert.Equal(potions - 1, stock.InventoryAmount);
				Assert.True(buffs.GetActiveBuff(1).RemainingTime > time + 800);
				ActiveBuffBox box = FindAll<ActiveBuffBox>(UI.TopBar.ActiveBuffBar).Single(b => b.Def != null && b.Def.ID == 1);

				UnityEngine.Rect r = box.ScreenRect;
				OrthoCamera cam = game.Player.Camera;
				HostInput.SetMousePosition(r.center.x * cam.scale, (cam.resolution.y - r.center.y) * cam.scale);
				game.Player.RunFrames(3);
				game.Player.Click(r.center.x, r.center.y);
				game.Player.RunFrames(20);
				Assert.True(HasText(Active("CrusadersGame.Dialogs.ActiveBuffsDetailsDialog"), buffs.GetActiveBuff(1).Name));
			});
		}

		[Fact]
		public void ThePresetPicksTheFullScreenShopLargeMessageBoxAltCampaignSelectAndFullScreenResetWarning()
		{
			OnMobile(() =>
			{
				game.Player.Server.User["red_rubies"] = 0;
				UserData.Instance.RedRubies = 0;
				var card = FindAll<StackDisplayNotification<UserPromotionHandler.Promotion>>(UI.RightNotificationStack).First();
				card.OnClick(card);
				game.Player.RunFrames(30);
				var shop = (ShopDialog)Active("CrusadersGame.Dialogs.ShopDialogFullScreen");
				FindAll<Dialogs.Shop.ShopItemRadioButton>(shop).First(i => i.Details.Rubies).OnClick();
				Get<DrawableButton>(shop, "buyButton").OnClick();
				game.Player.RunFrames(10);
				Assert.True(HasText(Active("Engine.Dialogs.MessageBoxLarge"), "Not Enough Rubies."));
				DialogManager.Instance.HideAllActiveDialogs();
				game.Player.RunFrames(30);

				// A "gained while away" message from the reload covers the screen with its blocker
				// on the UI layer for its few seconds; the click waits for it to go.
				Assert.True(game.Player.RunUntil(() => ((DialogLayer)DialogManager.Instance.GetUILayer()).ActiveBlockers == 0, 600));
				// The objective box drops its details down; their button lists the campaigns,
				// whose objective opens in its own window.
				TopBarObjectiveDisplay objective = UI.TopBar.ObjectiveDisplay;
				UnityEngine.Rect r = objective.ScreenRect;
				game.Player.Click(r.center.x, r.center.y);
				game.Player.RunFrames(30);
				ObjectiveToolTip tip = FindAll<ObjectiveToolTip>(Drawable.Root).Single(OnStage);
				Get<DrawableButton>(tip, "seeAllButton").OnClick();
				game.Player.RunFrames(30);
				var select = (Dialogs.CampaignSelect.CampaignSelectAltDialog)Active("CrusadersGame.Dialogs.CampaignSelect.CampaignSelectAltDialog");
				select.ShowObjective(C.UserData.ObjectiveHandler.CurrentObjective);
				game.Player.RunFrames(30);
				Assert.True(HasText(Active("CrusadersGame.Dialogs.CampaignSelect.CampaignMobileObjectivesDialog"), C.UserData.ObjectiveHandler.CurrentObjective.Name));
				DialogManager.Instance.HideAllActiveDialogs();
				game.Player.RunFrames(30);

				// The reset upgrade's warning; cancelling it keeps the run.
				CrusadersGameController playing = C;
				C.UserData.ResetHandler.ShowSoftResetWarningDialog(CrusadersGameDataSet.Instance.GetUpgradeDefByID(96));
				Dialog warning = Active("CrusadersGame.Dialogs.SoftReset.SoftResetWarningDialogFullScreen");
				Get<DrawableButton>(warning, "cancelButton").OnClick();
				game.Player.RunFrames(30);
				Assert.Null(Active("CrusadersGame.Dialogs.SoftReset.SoftResetWarningDialogFullScreen"));
				Assert.Same(playing, C);
			});
		}

		[Fact]
		public void TheChestsTabOpensAChestIntoLargeCardsAndTheLootIsKept()
		{
			OnMobile(() =>
			{
				((System.Collections.Generic.Dictionary<string, object>)game.Player.Server.User["chests"])["1"] = 1;
				UserData.Instance.ChestHandler.SetChestCount(1, 1);
				UI.BottomBar.BottomBarTabs.SetTab(BottomBarTabs.BottomBarTab.Chests);
				game.Player.RunFrames(10);
				InventoryChestItemBox row = FindAll<InventoryChestItemBox>(UI.BottomBar).First(OnStage);
				Get<DrawableButton>(row, "button").OnClick();
				game.Player.RunFrames(30);
				var dialog = (OpenChestDialog)Active("CrusadersGame.Dialogs.OpenChestDialog");
				dialog.ChestClicked(FindAll<Dialogs.OpenChest.DragChest>(dialog).First());
				Assert.True(game.Player.RunUntil(() => dialog.state == OpenChestDialog.State.CARDS_SHOWN, 300));
				ChestCard card = FindAll<ChestCard>(dialog).First(OnStage);
				Assert.Equal(1.4f, Get<Drawable>(card, "cardBack").ScaleX);

				// A click turns the top card, the next puts it away, until every card is kept.
				for (int i = 0; i < 40 && dialog.state != OpenChestDialog.State.IDLE; i++)
				{
					game.Player.Click(640, 100);
					game.Player.RunFrames(20);
				}
				Assert.Equal(OpenChestDialog.State.IDLE, dialog.state);
				Assert.Equal(0, game.Player.Server.ChestCount(1));
				Assert.Equal(0, UserData.Instance.ChestHandler.GetChestCount(1));
			});
		}
	}
}
