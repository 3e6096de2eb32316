/*
 * Drives dialogs of the running game through its shared GamePlayer. Choosing a language reloads
 * the game, which replaces the controller, so every helper reads C afresh and waits until a new
 * controller with an area appears. The formation test levels and places two heroes side by side,
 * clicks a hero's art and reads the descriptions shown. The event test writes an event into the
 * fake server's user record, reloads, then opens the FAQ from the event's notification. Each test
 * counts host-loop exceptions before and after. Finally blocks put back the language, options,
 * stats and event data that later tests depend on.
 */
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.Defs;
using CrusadersGame.Dialogs;
using CrusadersGame.GameScreen;
using CrusadersGame.GameScreen.UIComponents;
using CrusadersGame.SpecialEvent;
using CrusadersGame.User;
using Engine.Dialogs;
using Engine.Display;
using UnityEngine.Internal;
using Xunit;
using static CrusadersGame.Tests.GameTestHelpers;

namespace CrusadersGame.Tests
{
	/// <summary>
	/// The last dialogs: formation descriptions and the event FAQ. (The game centre dialog
	/// is never asked for by the game: nothing calls GameDialogs.ShowGameCenterRequiredDialog.)
	/// </summary>
	[Collection("game")]
	public class DialogsMoreTests
	{
		private readonly GameFixture game;

		public DialogsMoreTests(GameFixture game)
		{
			this.game = game;
			// Closes dialogs left by earlier tests and lets two frames pass, so that each test
			// starts with no dialog open.
			DialogManager.Instance.HideAllActiveDialogs();
			game.Player.RunFrames(2);
		}

		/// <summary>
		/// Read through the fixture each time: after a reload the fixture holds a new controller,
		/// and a cached one would be the old game.
		/// </summary>
		private CrusadersGameController C { get { return game.Controller; } }
		/// <summary>
		/// The fake server's user record; edits to it are what the next reload receives.
		/// </summary>
		private Dictionary<string, object> Server { get { return game.Player.Server.User; } }

		private static List<string> Texts(Drawable d)
		{
			// Keeps texts only from drawables that still have a parent and drops empty ones.
			return FindAll<Drawable>(d).Where(t => t.Parent != null).Select(t => t.GetText()).Where(t => !string.IsNullOrEmpty(t)).ToList();
		}

		private Hero Hire(int heroId, int level)
		{
			Hero hero = C.ActiveCampaignData.HeroHandler.GetHeroByID(heroId);
			// Levels only when needed. A hero at level 10 asked for 50 gets FutureLevelCost(40)
			// passed to SetGold, then BulkLevelUp(40).
			if (hero.Level < level)
			{
				C.ActiveCampaignData.SetGold(hero.FutureLevelCost(level - hero.Level));
				hero.BulkLevelUp(level - hero.Level);
			}
			game.Player.RunFrames(5);
			return hero;
		}

		/// <summary>
		/// Event record in the server's shape. Its name, description and plural token name are the
		/// texts the FAQ check looks for later.
		/// </summary>
		private static Dictionary<string, object> Fair()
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
						{ "chest_ids", new List<object> { 3 } }, { "hero_ids", new List<object> { 1 } },
						{ "notification_background", 700 }, { "notification_type", "event" },
					}
				},
			};
		}

		/// <summary>
		/// Picks a language by its button in the language dialog and waits for the game to reload.
		/// </summary>
		private void ChooseLanguage(string name)
		{
			GameDialogs.Instance.ShowSelectLanguageDialog();
			// Frames let the dialog open before its buttons are searched.
			game.Player.RunFrames(20);
			Dialog dialog = DialogManager.Instance.GetActiveDialog(typeof(SelectLanguageDialog).FullName, DialogManager.UseLayer.Dialogs);
			// The old controller is kept so the wait can tell when the reload has made a new one.
			CrusadersGameController old = C;
			// Single fails unless exactly one button shows the language's name.
			FindAll<DrawableButton>(dialog).Single(b => Texts(b).Contains(name)).OnClick();
			Assert.True(game.Player.RunUntil(() => C != null && C != old && C.Area != null, 900));
		}

		[Fact]
		public void AChosenLanguageReloadsTheGameWithItsTexts()
		{
			// The count is compared at the end, so an exception thrown anywhere during the reloads
			// fails the test.
			int errors = HostLoop.ExceptionCount;
			try
			{
				// Builds the settings dialog before the reload, so the test can check below that
				// it is rebuilt in German.
				GameDialogs.Instance.ShowSettingsDialog(C).Hide(true);
				// A setting changed just before is saved, not lost with the reload.
				UserOptions.Music = false;
				ChooseLanguage("Deutsch");
				// The game's id for Deutsch is 2; English, restored in the finally block, is 1.
				Assert.Equal(2, Engine.Core.GameSettings.LanguageID);
				Assert.False(UserOptions.Music);
				// A dialog built before the reload is built again, in the language chosen.
				Assert.Contains("Ton", Texts(GameDialogs.Instance.ShowSettingsDialog(C)));
				DialogManager.Instance.HideAllActiveDialogs();
				// Klickschaden is the German label in the top bar, which proves the reload used
				// the new texts.
				Assert.Contains(Texts(C.GameScreen.UIController.TopBar), t => t.StartsWith("Klickschaden"));
			}
			finally
			{
				UserOptions.Music = true;
				// English is chosen again only if the language changed, so later tests see English
				// texts.
				if (Engine.Core.GameSettings.LanguageID != 1)
					ChooseLanguage("English");
			}
			// Back in English, no German label is left in the top bar.
			Assert.DoesNotContain(Texts(C.GameScreen.UIController.TopBar), t => t.StartsWith("Klickschaden"));
			Assert.Equal(errors, HostLoop.ExceptionCount);
		}

		[Fact]
		public void FormationDescriptionsAndTheEventFAQShowWhatTheyAreHanded()
		{
			int errors = HostLoop.ExceptionCount;

			// Tapping a hero's art in his info lists the formation ability he gives his neighbour.
			Hero bramble = Hire(1, 50), gilda = Hire(2, 1);
			// The upgrade is bought only once across runs, with enough gold set first.
			if (!bramble.IsUpgradePurchased(3))
			{
				C.ActiveCampaignData.SetGold(1e9);
				Assert.True(bramble.PurchaseUpgrade(3, C));
			}
			List<FormationSlot> slots = C.Formation.Slots;
			// A SlotID below zero means the hero is not in the formation yet.
			if (bramble.SlotID < 0)
				C.Formation.PlaceInAvailableSlot(bramble);
			// Gilda is moved only when she is not already next to Bramble. She leaves her slot,
			// then takes the first empty slot adjacent to his; First throws if none is free.
			if (!slots[bramble.SlotID].SlotDef.Adjacent.Contains(gilda.SlotID))
			{
				if (gilda.SlotID >= 0)
					slots[gilda.SlotID].Init(null);
				slots.First(sl => !sl.HasHero && slots[bramble.SlotID].SlotDef.Adjacent.Contains(sl.SlotDef.SlotID)).Init(gilda);
			}
			game.Player.RunFrames(5);
			HeroInfoDialogPanel info = (HeroInfoDialogPanel)GameDialogs.Instance.ShowHeroInfoPanelDialog(bramble, C, 640, 360, 1);
			game.Player.RunFrames(20);
			// The art's click region is fetched from the info box by its member name.
			Drawable art = Get<Drawable>(FindAll<HeroInfoBox>(info).Single(), "heroCoveringFormationBuffClickRegion");
			UnityEngine.Rect r = art.ScreenRect;
			// Clicks through the mouse at the centre of the region's screen rectangle.
			game.Player.Click(r.x + r.width / 2, r.y + r.height / 2);
			game.Player.RunFrames(10);
			FormationDescriptionBox box = FindAll<FormationDescriptionBox>(info).Single();
			Assert.NotNull(box.Parent);
			List<string> shown = FindAll<FormationDescription>(box).Where(d => d.Parent != null).SelectMany(Texts).ToList();
			// Only the outgoing side is expected: the ability Bramble gives is listed, not one he
			// receives.
			Assert.Contains(CrusadersGameDataSet.Instance.GetTextDefineByKey("formation_description_outgoing_text"), shown);
			Assert.Contains("Stalwart Guard", shown);
			Assert.DoesNotContain("from Sir Bramble", shown);
			info.Hide(true);
			game.Player.RunFrames(20);

			// An event's dialog, opened from its notification, opens its FAQ through its own button.
			UserSpecialEvents events = UserData.Instance.SpecialEvents;
			// Events are cleared so that, after the reload, the Fair is the only event.
			events.Events.Clear();
			int resets = UserData.Instance.StatHandler.Resets;
			// The fake server now reports the Fair and one more reset than the player has; both
			// are restored in the finally block.
			Server["event_details"] = new List<object> { Fair() };
			((Dictionary<string, object>)Server["stats"])["Resets"] = resets + 1;
			CrusadersGameController old = C;
			// Reloads the game from the changed server record, making a new controller as a
			// language change does.
			C.Game.ClearAndReload(true);
			Assert.True(game.Player.RunUntil(() => C != null && C != old && C.Area != null, 900));
			// May give null if the event did not load; the finally block checks this before ending
			// it.
			SpecialEventHandler ev = events.GetActiveEvent();
			try
			{
				NotificationStackDisplay stack = C.GameScreen.UIController.RightNotificationStack;
				// The stack's notification list is read by member name. OfType keeps only event
				// notifications, and Single requires exactly one.
				var notification = Get<List<StackDisplayNotificationBase>>(stack, "notifications")
					.OfType<StackDisplayNotification<SpecialEventHandler>>().Single();
				notification.OnClick(notification);
				game.Player.RunFrames(30);
				Dialog dialog = DialogManager.Instance.GetActiveDialog("CrusadersGame.Dialogs.Event.SpecialEventDialog", DialogManager.UseLayer.Dialogs);
				Get<DrawableButton>(dialog, "faqButton").OnClick();
				game.Player.RunFrames(30);
				Dialog faq = DialogManager.Instance.GetActiveDialog("CrusadersGame.Dialogs.Event.EventFAQDialog", DialogManager.UseLayer.Dialogs);
				List<string> texts = Texts(faq);
				Assert.Contains("Harvest Fair", texts);
				// The FAQ joins the event's description with its token text in one string.
				Assert.Contains(texts, t => t.StartsWith("Gather acorns for Harvest Chests.") && t.Contains("Acorns are found about every"));
				Assert.Equal(errors, HostLoop.ExceptionCount);
			}
			finally
			{
				// The event ends through its own timer and the game reloads without it.
				Server["event_details"] = new List<object>();
				((Dictionary<string, object>)Server["stats"])["Resets"] = resets;
				// The local stat is set back as well as the server's, so the next reload finds
				// both equal.
				UserData.Instance.StatHandler.UpdateStatByStatKey("Resets", resets);
				DialogManager.Instance.HideAllActiveDialogs();
				old = C;
				if (ev != null)
				{
					// Setting the end one second in the past lets the event's own timer end it and
					// trigger the reload. The wait's result is not asserted, because cleanup
					// should not fail the test.
					ev.EndsAt = Engine.Utilities.Utils.NowTime() - 1;
					game.Player.RunUntil(() => C != null && C != old && C.Area != null, 900);
				}
				events.Events.Clear();
			}
		}
	}
}
