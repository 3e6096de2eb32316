/*
 * Checks the game's data path inside the shared running game. JSON built with MiniJSON goes
 * through GameData.LoadDataFromJSON into the current data set and into a cache file. SafeRead
 * gives defaults for missing or mistyped keys, though Int throws on a non-numeric string.
 * GameDataSet.AddRecordSet replaces a record whose id it already holds. The first test points
 * Application.persistentDataPath at a temporary folder, swaps GameData.Instance.CurrentDataSet for
 * a recording set, and puts the game's own set back at its end. Parallel runs are turned off for
 * the whole assembly because the tests share the game and its singletons.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Engine.Data;
using Engine.Utilities;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CrusadersGame.Tests
{
	[Collection("game")]
	public class DataTests
	{
		private readonly GameFixture game;

		public DataTests(GameFixture game)
		{
			this.game = game;
		}

		/// <summary>
		/// Keeps the dictionary GameData hands to ReadData, so the test can check what survived the
		/// JSON round trip.
		/// </summary>
		private class RecordingDataSet : GameDataSet
		{
			public Dictionary<string, object> Read;

			public override void ReadData(Dictionary<string, object> details)
			{
				Read = details;
			}
		}

		/// <summary>
		/// Smallest DataDef that reads an id and a name, enough to see which record AddRecordSet
		/// replaced.
		/// </summary>
		private class NamedDef : DataDef
		{
			public string Name;

			public override void ReadData(Dictionary<string, object> data)
			{
				ID = SafeRead.Int(data, "id");
				Name = SafeRead.GetString(data, "name");
			}
		}

		[Fact]
		public void MiniJsonRoundTripsThroughGameDataIntoTheDataSetAndTheCache()
		{
			// Done first so the cache file below is written under a test folder and not the game's
			// own data folder.
			TestPaths.UseTempDataFolder();
			RecordingDataSet set = new RecordingDataSet();
			GameData.Instance.CurrentDataSet = set;
			int loaded = 0;
			// Sets the callback that a load runs; the running game's server answers its request below.
			GameData.Instance.LoadServerData(() => loaded++);

			// Each JSON kind is present: an integer, a string with escaped quotes, a double, a
			// bool and a null. MiniJSON reads integers back as long, which is why the asserts use
			// 42L.
			var source = new Dictionary<string, object>
			{
				{ "checksum", 42L },
				{ "hero_defines", new List<object> { new Dictionary<string, object> { { "id", 1L }, { "name", "A \"knight\"" }, { "dps", 1.5 }, { "hidden", false }, { "extra", null } } } },
			};
			GameData.Instance.LoadDataFromJSON(MiniJSON.Json.Serialize(source));

			// One call shows that LoadDataFromJSON ran the callback that LoadServerData had set.
			Assert.Equal(1, loaded);
			Assert.Equal(42L, set.Read["checksum"]);
			var hero = (Dictionary<string, object>)((List<object>)set.Read["hero_defines"])[0];
			Assert.Equal("A \"knight\"", hero["name"]);
			Assert.Equal(1.5, hero["dps"]);
			Assert.Equal(false, hero["hidden"]);
			Assert.Null(hero["extra"]);
			// LoadDataFromJSON also writes the definitions to
			// downloaded_files/cached_definitions.json under persistentDataPath.
			string cached = File.ReadAllText(Path.Combine(UnityEngine.Application.persistentDataPath, "downloaded_files", "cached_definitions.json"));
			Assert.Equal(42L, SafeRead.Long((Dictionary<string, object>)MiniJSON.Json.Deserialize(cached), "checksum"));

			// The request's answer loads the server's definitions again and puts them back in the cache.
			Assert.True(game.Player.RunUntil(() => loaded == 2, 900));
			// Puts back the game's own data set so later tests read real definitions.
			GameData.Instance.CurrentDataSet = CrusadersGame.Defs.CrusadersGameDataSet.Instance;
		}

		[Fact]
		public void SafeReadGivesDefaultsForMissingAndMistypedKeys()
		{
			// The values are of the wrong type on purpose: text where numbers or a bool are read,
			// and a long where a string is read.
			var d = new Dictionary<string, object> { { "n", "not a number" }, { "flag", "true" }, { "s", 5L }, { "list", new List<object> { 1L, 2L } } };
			Assert.Equal(0, SafeRead.Int(d, "missing"));
			Assert.Equal(0.0, SafeRead.Double(d, "n"));
			Assert.Equal(0L, SafeRead.Long(d, "missing"));
			// The string "true" is not taken as a bool; the default false comes back.
			Assert.False(SafeRead.Bool(d, "flag"));
			Assert.Equal(string.Empty, SafeRead.GetString(d, "s"));
			Assert.Empty(SafeRead.ListObject(d, "missing"));
			Assert.Equal(2, SafeRead.ListObject(d, "list").Count);
			// Int and Double differ on the same key: Double gave 0.0, while Int throws
			// FormatException.
			Assert.Throws<FormatException>(() => SafeRead.Int(d, "n"));
		}

		[Fact]
		public void AddRecordSetUpdatesARecordWhoseIdIsAlreadyListed()
		{
			GameDataSet set = new GameDataSet();
			var defs = new List<NamedDef>();
			var byId = new Dictionary<int, NamedDef>();
			set.AddRecordSet(new List<Dictionary<string, object>> { Record(1, "first"), Record(2, "second") }, defs, byId);
			// The second call has only id 1, so the list keeps two entries and entry 0 is renamed
			// in place rather than a third being added.
			set.AddRecordSet(new List<Dictionary<string, object>> { Record(1, "renamed") }, defs, byId);

			Assert.Equal(2, defs.Count);
			Assert.Equal("renamed", defs[0].Name);
			// The list and the id map still hold one and the same object for id 1.
			Assert.Same(defs[0], byId[1]);
		}

		private static Dictionary<string, object> Record(int id, string name)
		{
			// The id is stored as long, the type MiniJSON gives for integers.
			return new Dictionary<string, object> { { "id", (long)id }, { "name", name } };
		}
	}

	internal static class TestPaths
	{
		public static void UseTempDataFolder()
		{
			// A folder already named crusaders-tests is reused, so repeated calls in one run share
			// it; otherwise a new folder with a GUID suffix is made.
			if (string.IsNullOrEmpty(UnityEngine.Application.persistentDataPath) || !UnityEngine.Application.persistentDataPath.Contains("crusaders-tests"))
			{
				string dir = Path.Combine(Path.GetTempPath(), "crusaders-tests-" + Guid.NewGuid().ToString("N"));
				Directory.CreateDirectory(dir);
				UnityEngine.Application.persistentDataPath = dir;
			}
		}
	}
}
