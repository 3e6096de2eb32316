/*
 * Checks the loaded definitions against the definitions.json file, then how definition loads,
 * resumes, saves and failed calls go through the game server. Each test learns which requests the
 * game made from the server's call log, through Calls, and what they carried from the server's
 * stored user dictionary. Waits run game frames through game.Player.RunUntil with a frame limit,
 * and the test asserts that the wait returned true. Every class in the "game" collection shares
 * one running game. The constructor therefore resets the data set and closes dialogs, so each test
 * starts from the same definitions and no open dialog.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CrusadersGame.Defs;
using ActiveCampaignData = CrusadersGame.GameScreen.ActiveCampaignData;
using CrusadersGame.User;
using Engine.Data;
using Engine.Dialogs;
using Engine.Utilities;
using UnityEngine.Internal;
using Xunit;

namespace CrusadersGame.Tests
{
	/// <summary>
	/// Definitions, the device user's session and its saves, against the server stand-in.
	/// </summary>
	[Collection("game")]
	public class SessionTests
	{
		private readonly GameFixture game;

		public SessionTests(GameFixture game)
		{
			this.game = game;
			// Another test class may have pointed the definitions at its own data set.
			GameData.Instance.CurrentDataSet = CrusadersGameDataSet.Instance;
			// Closes any error or message box a previous test left open, since some tests below
			// look for their own box by its text or type.
			DialogManager.Instance.HideAllActiveDialogs();
		}

		private int Calls(string name)
		{
			return game.Player.Server.CallLog.Count(c => c == name);
		}

		/// <summary>
		/// Reads data/definitions.json from the folder that holds the server's assembly and returns
		/// the list of entries stored under the given key, such as hero_defines.
		/// </summary>
		private static List<Dictionary<string, object>> DefinitionsFile(string set)
		{
			string path = Path.Combine(Path.GetDirectoryName(typeof(GameServer.Server).Assembly.Location), "data", "definitions.json");
			return SafeRead.ListDictStrObj((Dictionary<string, object>)MiniJSON.Json.Deserialize(File.ReadAllText(path)), set);
		}

		[Fact]
		public void TheLoadedDefinitionsLinkHeroesToUpgradesAndAreasToMonsters()
		{
			CrusadersGameDataSet defs = CrusadersGameDataSet.Instance;
			List<Dictionary<string, object>> upgrades = DefinitionsFile("upgrade_defines");
			foreach (Dictionary<string, object> hero in DefinitionsFile("hero_defines"))
			{
				int heroId = SafeRead.Int(hero, "id");
				List<UpgradeDef> linked = CrusadersGameDataSet.GetUpgradesByHero(heroId);
				// The upgrade ids linked to each hero must match, as a set, the ids of the file's
				// upgrades that carry that hero_id.
				Assert.Equal(upgrades.Where(u => SafeRead.Int(u, "hero_id") == heroId).Select(u => SafeRead.Int(u, "id")).OrderBy(id => id), linked.Select(u => u.ID).OrderBy(id => id));
				// The linked list must already be sorted by required level, because its own order
				// is compared with its sorted order.
				Assert.Equal(linked.Select(u => u.RequiredLevel).OrderBy(l => l), linked.Select(u => u.RequiredLevel));
			}
			// An upgrade that unlocks an ability names its hero on the ability.
			Dictionary<string, object> unlock = upgrades.First(u => SafeRead.GetString(u, "effect").StartsWith("unlock_ability,"));
			// The ability id is the second comma-separated field of the effect string, as in
			// unlock_ability,<id>.
			Assert.Contains(SafeRead.Int(unlock, "hero_id"), defs.GetAbilityDefByID(int.Parse(SafeRead.GetString(unlock, "effect").Split(',')[1])).HeroIDs);

			foreach (Dictionary<string, object> area in DefinitionsFile("area_defines"))
			{
				CampaignDef campaign = defs.CampaignDefines.Single(c => c.ID == SafeRead.Int(area, "campaign_id"));
				AreaDef areaDef = campaign.Areas.Single(a => a.ID == SafeRead.Int(area, "id"));
				// The monster ids are compared in order, so the area definition must keep the
				// file's order and must not drop an id.
				Assert.Equal(SafeRead.ListInt(area, "monsters"), areaDef.Monsters);
				Assert.All(areaDef.Monsters, id => Assert.NotNull(defs.GetMonsterDefByID(id)));
			}
		}

		[Fact]
		public void ASecondLoadConfirmsTheCachedChecksumInsteadOfDownloading()
		{
			// Without the cached copy, the first load has nothing to confirm and must download the
			// definitions.
			File.Delete(Path.Combine(UnityEngine.Application.persistentDataPath, "downloaded_files", "cached_definitions.json"));
			int loaded = 0;
			int before = Calls("getDefinitions");
			GameData.Instance.LoadServerData(() => loaded++);
			Assert.True(game.Player.RunUntil(() => loaded == 1, 900));
			Assert.Equal(before + 1, Calls("getDefinitions"));

			// The loading screen's form: the cached copy is read once the server confirms it.
			GameData.Instance.LoadServerData(() => loaded++);
			Assert.True(game.Player.RunUntil(() => loaded == 2, 900));
			game.Player.RunFrames(10);
			// The extra frames let a late second callback or request show up before the counts are
			// checked, so the second load is seen to make exactly one request and one callback.
			Assert.Equal(before + 2, Calls("getDefinitions"));
			Assert.Equal(2, loaded);
		}

		[Fact]
		public void AResumedSessionReadsTheUsersGoldHeroesAndAreaFromTheServer()
		{
			int exceptions = HostLoop.ExceptionCount;
			// A store visit left open by another test would make this resume skip its reload.
			UserData.Instance.GameRef.NextResumeDisabled = false;
			int saves = Calls("saveuserdetails");
			// Pausing makes the game save, and the save is awaited before the stored user is
			// edited, so the save cannot overwrite the edits.
			HostLoop.SendApplicationPause(true);
			Assert.True(game.Player.RunUntil(() => Calls("saveuserdetails") > saves, 900));
			game.Player.RunFrames(2);

			Dictionary<string, object> user = game.Player.Server.User;
			// Gold is stored as a string, which is the form a save writes, as the later save test
			// reads it with GetString.
			user["gold"] = "123456789";
			user["current_area"] = 3;
			user["highest_area"] = 4;
			Dictionary<string, object> hero = SafeRead.ListDictStrObj(user, "heroes").First(h => SafeRead.Int(h, "hero_id") == 2);
			hero["level"] = 7;
			hero["owned"] = 1;

			var before = game.Controller;
			int calls = game.Player.Server.CallLog.Count;
			HostLoop.SendApplicationPause(false);
			Assert.True(game.Player.RunUntil(() => game.Controller != null && game.Controller != before && game.Controller.Area != null, 900));

			// The device user signed in at the start is the account the server plays on.
			Engine.UserLogin.GameUser signedIn = Engine.UserLogin.LoginManager.Instance.LoggedInUser;
			Assert.IsType<Engine.UserLogin.DeviceUser>(signedIn);
			Assert.Equal(game.Player.Server.UserId, signedIn.ID);
			Assert.Equal(signedIn.ID + string.Empty, UserData.Instance.UserID);

			ActiveCampaignData campaign = UserData.Instance.ActiveCampaignData;
			Assert.Equal(3, campaign.CurrentAreaLevel);
			Assert.Equal(4, campaign.HighestAvailableAreaLevel);
			// Gold may come back up to 0.1% above the stored value, allowing for gold earned while
			// away.
			Assert.InRange(campaign.Gold, 123456789, 123456789 * 1.001);
			Assert.Equal(7, campaign.HeroHandler.HeroesByID[2].Level);
			// Resuming confirms the cached definitions and starts one new session.
			Assert.Equal(new[] { "getDefinitions", "initializemobilesession", "getuserdetails" }, game.Player.Server.CallLog.Skip(calls).Take(3));
			Assert.Equal(exceptions, HostLoop.ExceptionCount);
		}

		[Fact]
		public void TheGamesSaveReachesTheServerAndALaterLoadReturnsIt()
		{
			ActiveCampaignData campaign = UserData.Instance.ActiveCampaignData;
			campaign.SetGold(987654);
			bool? saved = null;
			UserData.Instance.ForceSave(ok => saved = ok);
			Assert.True(game.Player.RunUntil(() => saved != null, 900));
			Assert.True(saved);
			Assert.Equal("987654", SafeRead.GetString(game.Player.Server.User, "gold"));

			Dictionary<string, object> loaded = null;
			ServerRequests.Instance.GetUserDetailsCall(d => loaded = d, UserData.Instance.InstanceKey);
			Assert.True(game.Player.RunUntil(() => loaded != null, 900));
			Dictionary<string, object> details = SafeRead.DictStrObj(loaded, "details");
			Assert.Equal(987654, SafeRead.Double(details, "gold"));
			Assert.Equal(campaign.CurrentAreaLevel, SafeRead.Int(details, "current_area"));
			// A loaded user whose save has gone through is not treated as a new game.
			Assert.Equal(0, SafeRead.Int(details, "is_new_game"));

			// While saving is prevented the caller is still answered, with false.
			saved = null;
			UserData.Instance.PreventSave = true;
			try
			{
				UserData.Instance.ForceSave(ok => saved = ok);
				// The wait's result is not asserted; Assert.False below fails when the answer is
				// true and also when no answer came.
				game.Player.RunUntil(() => saved != null, 60);
			}
			finally
			{
				UserData.Instance.PreventSave = false;
			}
			Assert.False(saved);
		}

		[Fact]
		public void AFailedCallReachesTheErrorCallbacksTheCodeNames()
		{
			// Error code 6: only the error callback runs, with the update message.
			game.Player.Server.ReplyOnce("setlastnewsseen", new Dictionary<string, object> { { "success", false }, { "error_code", 6 } });
			int called = 0;
			ServerRequests.Instance.SetLastNewsSeen(1, d => called++);
			string refreshed = CrusadersGameDataSet.Instance.GetTextDefineByKey("game_refreshed_message");
			Assert.True(game.Player.RunUntil(() => game.Player.Dump().Contains(refreshed), 900));
			game.Player.RunFrames(5);
			// With error code 6 the success callback never runs, even after a few more frames.
			Assert.Equal(0, called);
			DialogManager.Instance.HideAllActiveDialogs();

			// Any other failure: the error box, and the callback gets null.
			game.Player.Server.ReplyOnce("setlastnewsseen", new Dictionary<string, object> { { "success", false }, { "failure_reason", "Refused" } });
			List<Dictionary<string, object>> answers = new List<Dictionary<string, object>>();
			ServerRequests.Instance.SetLastNewsSeen(1, d => answers.Add(d));
			Assert.True(game.Player.RunUntil(() => answers.Count > 0, 900));
			// Exactly one answer arrives, and it is null.
			Assert.Null(answers.Single());
			Assert.NotNull(DialogManager.Instance.GetActiveDialog("Engine.Dialogs.ErrorBox", DialogManager.UseLayer.Dialogs));
		}

		[Fact]
		public void AGetUserDetailsOfAnOutdatedSessionAsksAndStartsANewSession()
		{
			int exceptions = HostLoop.ExceptionCount;
			// A session started elsewhere makes the game's instance key outdated.
			long ownKey = UserData.Instance.InstanceKey;
			bool started = false;
			// Starting a session here makes the server hold a newer instance key than the one the
			// game kept.
			ServerRequests.Instance.InitializeMobileSessionCall(d => started = true);
			Assert.True(game.Player.RunUntil(() => started, 900));

			var before = game.Controller;
			UserData.Instance.FetchDataAndResume();
			string lost = CrusadersGameDataSet.Instance.GetTextDefineByKey("lost_instance_id");
			Assert.True(game.Player.RunUntil(() => game.Player.Dump().Contains(lost), 900));
			// The game is not reloaded while the lost-instance box waits for its answer.
			Assert.Same(before, game.Controller);
			MessageBox box = (MessageBox)DialogManager.Instance.GetActiveDialog("Engine.Dialogs.MessageBox", DialogManager.UseLayer.Dialogs);

			// The box's one button (ok_button) starts the new session.
			int calls = game.Player.Server.CallLog.Count;
			// ClickedCancel is called directly here in place of a click on the box.
			box.ClickedCancel();
			Assert.True(game.Player.RunUntil(() => game.Controller != null && game.Controller != before && game.Controller.Area != null, 900));
			Assert.Equal(new[] { "initializemobilesession", "getuserdetails" }, game.Player.Server.CallLog.Skip(calls).Take(2));
			// The new session replaces the outdated instance key.
			Assert.NotEqual(ownKey, UserData.Instance.InstanceKey);
			Assert.Equal(exceptions, HostLoop.ExceptionCount);
		}
	}
}
