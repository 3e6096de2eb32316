using CrusadersGame.GameScreen;
using CrusadersGame.User;
using Engine.Utilities;
using Player;
using Xunit;

namespace CrusadersGame.Tests
{
	/// <summary>
	/// One game per test run: the game's singletons live for the process, as in Unity.
	/// </summary>
	public class GameFixture : System.IDisposable
	{
		public GamePlayer Player;

		public GameFixture()
		{
			TestPaths.UseTempDataFolder();
			Player = new GamePlayer(UnityEngine.Application.persistentDataPath);
			Player.RunUntil(() => Controller != null && Controller.Area != null, 20000);
		}

		public CrusadersGameController Controller
		{
			get
			{
				var game = UserData.Instance.GameRef;
				return game != null && game.GetGameScreen() != null ? game.GetGameScreen().gameController : null;
			}
		}

		public void Dispose()
		{
			Player.Dispose();
		}
	}

	[CollectionDefinition("game")]
	public class GameCollection : ICollectionFixture<GameFixture> { }

	[Collection("game")]
	public class StartTests
	{
		private readonly GameFixture game;

		public StartTests(GameFixture game)
		{
			this.game = game;
		}

		[Fact]
		public void StartReachesTheGameScreenOnTheUsersArea()
		{
			Assert.NotNull(game.Controller);
			Assert.NotNull(game.Controller.Area);
			int userArea = SafeRead.Int(game.Player.Server.User, "current_area");
			Assert.Equal(userArea, game.Controller.ActiveCampaignData.CurrentAreaLevel);
			Assert.Equal(0, UnityEngine.Internal.HostLoop.ExceptionCount);
		}
	}
}
