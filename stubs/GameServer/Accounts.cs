// Stands in for the game server's account store: one account per device (platform id) or
// portal (Kong id), found or created at sign-in, each with its hash and its game state (the
// user details the client loads and saves). An account linked to another plays on that one's
// state. Everything is kept in memory for the run, and written to a state file when the host names one.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GameServer
{
	public class Account
	{
		public int Id;
		public string Hash;
		public string PlatformId;
		public string PlatformType;
		public long KongId;
		/// <summary>
		/// The account this one is linked to (plays on), 0 when none.
		/// </summary>
		public int LinkedTo;
		public string Name;
		public string Network;

		/// <summary>
		/// The user details: what getuserdetails returns under "details" and saves change.
		/// </summary>
		public Dictionary<string, object> Details;

		public long InstanceKey;
		public bool Saved;
		public long LastSaveTime;
		public long NextDailyTime;
		public int BossChestArea;
		public string LinkCode;
		public long LinkCodeExpires;
		public string NewsletterEmail;
		public readonly HashSet<string> Redeemed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		public readonly List<Dictionary<string, object>> History = new List<Dictionary<string, object>>();
		public readonly Dictionary<int, ActiveMission> Missions = new Dictionary<int, ActiveMission>();
		public readonly Dictionary<int, int> MissionCompleteCounts = new Dictionary<int, int>();
		public readonly List<int> AvailableMissions = new List<int>();
	}

	public class ActiveMission
	{
		public long Started;
		public long Duration;
		public List<int> Crusaders = new List<int>();
	}

	public class Accounts
	{
		private readonly List<Account> all = new List<Account>();
		private readonly Random random;
		private int nextId = 1;

		public Accounts(Random random)
		{
			this.random = random;
		}

		public IEnumerable<Account> All { get { return all; } }

		public Account ById(int id)
		{
			return all.FirstOrDefault(a => a.Id == id);
		}

		public Account ByPlatform(string platformId)
		{
			return all.FirstOrDefault(a => a.PlatformId != null && a.PlatformId == platformId);
		}

		public Account ByKong(long kongId)
		{
			return all.FirstOrDefault(a => a.KongId != 0 && a.KongId == kongId);
		}

		/// <summary>
		/// The account whose state this one plays on: itself, or the one it is linked to.
		/// </summary>
		public Account Effective(Account a)
		{
			int guard = 0;
			while (a != null && a.LinkedTo != 0 && guard++ < 10)
			{
				Account to = ById(a.LinkedTo);
				if (to == null) break;
				a = to;
			}
			return a;
		}

		/// <summary>
		/// Accounts linked (directly or through others) to the given one, the account itself
		/// first.
		/// </summary>
		public List<Account> LinkedTo(Account effective)
		{
			List<Account> result = new List<Account> { effective };
			foreach (Account a in all)
			{
				if (a != effective && Effective(a) == effective)
				{
					result.Add(a);
				}
			}
			return result;
		}

		public Account Create(Dictionary<string, object> newUserDetails)
		{
			Account a = new Account();
			a.Id = nextId++;
			a.Hash = NewHash();
			a.Details = (Dictionary<string, object>)Json.Copy(newUserDetails);
			all.Add(a);
			return a;
		}

		public string NewHash()
		{
			byte[] bytes = new byte[16];
			random.NextBytes(bytes);
			return string.Concat(bytes.Select(b => b.ToString("x2")));
		}

		private static readonly JsonSerializerOptions StateOptions = new JsonSerializerOptions
		{
			IncludeFields = true,
			PreferredObjectCreationHandling = JsonObjectCreationHandling.Populate,
			Converters = { new PlainValues() },
		};

		/// <summary>
		/// Every account as JSON, as the state file holds them.
		/// </summary>
		public string Write()
		{
			return JsonSerializer.Serialize(all, StateOptions);
		}

		/// <summary>
		/// Takes back the accounts that Write gave.
		/// </summary>
		public void Read(string text)
		{
			all.AddRange(JsonSerializer.Deserialize<List<Account>>(text, StateOptions));
			nextId = all.Select(a => a.Id + 1).DefaultIfEmpty(1).Max();
		}

		/// <summary>
		/// The user details' values as the server's Json reads and writes them.
		/// </summary>
		private class PlainValues : JsonConverter<object>
		{
			public override object Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
			{
				using (JsonDocument doc = JsonDocument.ParseValue(ref reader))
				{
					return Json.Parse(doc.RootElement.GetRawText());
				}
			}

			public override void Write(Utf8JsonWriter writer, object value, JsonSerializerOptions options)
			{
				writer.WriteRawValue(Json.Write(value));
			}
		}

		public Account ByLinkCode(string code, long now)
		{
			return all.FirstOrDefault(a => a.LinkCode != null && string.Equals(a.LinkCode, code, StringComparison.OrdinalIgnoreCase) && a.LinkCodeExpires > now);
		}
	}
}
