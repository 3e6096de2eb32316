/*
 * Levels an owned hero, waits for the save that a pause sends, then starts a second server on the
 * state file that save wrote and resumes onto it. It passes only if the resumed game asked that
 * second server for the user's details and got back the same hero level.
 */
using System.Linq;
using CrusadersGame.GameScreen;
using CrusadersGame.User;
using Engine.Core;
using UnityEngine.Internal;
using Xunit;

namespace CrusadersGame.Tests
{
	[Collection("game")]
	public class PlayerTests
	{
		private readonly GameFixture game;

		public PlayerTests(GameFixture game)
		{
			this.game = game;
		}

		/// <summary>
		/// Counts the saveuserdetails requests logged so far, so a rise in the count after the
		/// pause shows that a save went out.
		/// </summary>
		private int Saves
		{
			get { return game.Player.Server.CallLog.Count(c => c == "saveuserdetails"); }
		}

		[Fact]
		public void AStartOnTheSavedServerStateResumesTheSavedLevels()
		{
			int errors = HostLoop.ExceptionCount;
			Hero hero = game.Controller.ActiveCampaignData.HeroHandler.Heroes.First(h => h.Owned);
			hero.BulkLevelUp(3, true);
			int level = hero.Level;
			// Cleared so that the resume below reloads the game from the server and does not skip
			// the reload.
			UserData.Instance.GameRef.NextResumeDisabled = false;
			int saves = Saves;
			game.Player.Input("pause");
			Assert.True(game.Player.RunUntil(() => Saves > saves, 900));

			// A second start: a server that reads the state file the first one wrote, and the game coming back to it.
			GameServer.Server second = new GameServer.Server();
			string first = GameSettings.WebRoot;
			// From here the game's requests go to the second server, which answers from the saved
			// state file.
			GameSettings.WebRoot = second.Start(null, System.IO.Path.Combine(UnityEngine.Application.persistentDataPath, "server-state.json"));
			try
			{
				CrusadersGameController before = game.Controller;
				game.Player.Input("resume");
				Assert.True(game.Player.RunUntil(() => game.Controller != null && game.Controller != before && game.Controller.Area != null, 900));
				Assert.Contains("getuserdetails", second.CallLog);
				Assert.Equal(level, UserData.Instance.HeroHandler.GetHeroByID(hero.Def.ID).Level);
			}
			finally
			{
				// Restored in finally, so later tests in the shared collection talk to the first
				// server even when an assertion above fails.
				GameSettings.WebRoot = first;
				second.Stop();
			}
			Assert.Equal(errors, HostLoop.ExceptionCount);
		}
	}
}
