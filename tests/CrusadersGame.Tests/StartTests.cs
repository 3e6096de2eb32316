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
			Player = new GamePlayer(UnityEngine.Application.persistentDataPath, serverState: System.IO.Path.Combine(UnityEngine.Application.persistentDataPath, "server-state.json"));
			Player.RunUntil(() => Controller != null && Controller.Area != null, 20000);
			StartedMobile = UISettings.LargeHeroBox;
			// The game starts on Android with the mobile layout; most tests are of the web one.
			UseLayout(false);
		}

		/// <summary>
		/// The layout the start picked on this Android device: mobile.
		/// </summary>
		public bool StartedMobile;

		/// <summary>
		/// Sets the mobile or web preset and rebuilds the game screen through the game's own reload.
		/// </summary>
		public void UseLayout(bool mobile)
		{
			// Once the start's calls are answered: a reload with calls out leaves their loading boxes.
			Player.RunUntil(Calm, 600);
			CrusadersGameController old = Controller;
			// The preset changes once the old screen is cleared, before the new one is built.
			old.Game.ClearAndReload(false, load =>
			{
				if (mobile)
					UISettings.SetForMobile();
				else
					UISettings.SetForWeb();
				load();
			});
			Player.RunUntil(() => Controller != null && Controller != old && Controller.Area != null && Calm(), 2000);
		}

		private static bool Calm()
		{
			return UnityEngine.Internal.HttpJob.Pending == 0 && Engine.Dialogs.DialogManager.Instance.GetActiveDialog("Engine.Dialogs.LoadingTextBox", Engine.Dialogs.DialogManager.UseLayer.Dialogs) == null;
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
			Assert.True(game.StartedMobile);
			Assert.Equal(0, UnityEngine.Internal.HostLoop.ExceptionCount);
		}
	}
}

namespace CrusadersGame.Tests
{
	/// <summary>
	/// What the game tests share: walking the display tree, reading a private field, and the
	/// talent set-up several tests need.
	/// </summary>
	internal static class GameTestHelpers
	{
		public static System.Collections.Generic.IEnumerable<T> FindAll<T>(Engine.Display.Drawable d) where T : Engine.Display.Drawable
		{
			if (d is T)
				yield return (T)d;
			for (int i = 0; i < d.NumChildren; i++)
				foreach (T found in FindAll<T>(d.getChildAt(i)))
					yield return found;
		}

		public static bool OnStage(Engine.Display.Drawable d)
		{
			while (d != null && d != Engine.Display.Drawable.Root)
			{
				d = d.Parent;
			}
			return d != null;
		}

		/// <summary>
		/// Whether a click at the point (game units, y down) reaches d: the point is on the screen
		/// and d, or a drawable inside it, is the top one there. A monster walking in under the
		/// notification cards is covered by them, and its centre there would close a card.
		/// </summary>
		public static bool TakesClickAt(Engine.Display.Drawable d, GamePlayer player, float x, float y)
		{
			UnityEngine.Vector2 screen = player.Camera.resolution;
			if (x < 0 || y < 0 || x > screen.x || y > screen.y)
				return false;
			for (Engine.Display.Drawable t = Engine.Display.Drawable.Root.GetTopDrawableUnderCoord((int)x, (int)(screen.y - y)); t != null; t = t.Parent)
			{
				if (t == d)
					return true;
			}
			return false;
		}

		public static T Get<T>(object o, string field)
		{
			for (System.Type t = o.GetType(); t != null; t = t.BaseType)
			{
				System.Reflection.FieldInfo f = t.GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
				if (f != null)
				{
					return (T)f.GetValue(o);
				}
			}
			throw new System.MissingFieldException(o.GetType().Name, field);
		}

		/// <summary>
		/// Opens the first talent tier (area 150 completed) and gives 1000 idols, on the client and
		/// the server stand-in.
		/// </summary>
		public static void AllowTalents(GamePlayer player)
		{
			typeof(UserStatHandler).GetMethod("SetStat", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
				.Invoke(UserData.Instance.StatHandler, new object[] { "HighestAreaCompletedOverAllCampaigns", 300.0 });
			player.Server.User["reset_currency"] = 1000;
			UserData.Instance.ResetCurrency = 1000;
		}

		/// <summary>
		/// Takes a bought talent back off the client and the server stand-in, for tests that expect
		/// a user without it.
		/// </summary>
		public static void RemoveTalent(GamePlayer player, int id)
		{
			Get<System.Collections.Generic.Dictionary<int, int>>(UserData.Instance.TalentHandler, "talentLevels").Remove(id);
			((System.Collections.Generic.Dictionary<string, object>)player.Server.User["talents"]).Remove(id.ToString());
		}
	}
}
