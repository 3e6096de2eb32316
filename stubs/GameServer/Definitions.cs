// Stands in for the game server's definitions store: data/definitions.json holds every
// *_defines set the client reads (getDefinitions hands them out whole, with the texts of the
// language asked where data/translations.json has them); the server's own rules (chest loot,
// costs, rewards) look records up here by set and id.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GameServer
{
	public class Definitions
	{
		public readonly Dictionary<string, object> All;
		public readonly long Checksum;
		private readonly Dictionary<string, object> translations;

		public Definitions(string path)
		{
			string text = File.ReadAllText(path);
			All = Json.Parse(text) as Dictionary<string, object> ?? new Dictionary<string, object>();
			All.Remove("success");
			All.Remove("checksum");
			Checksum = Hash(text);
			string translationsPath = Path.Combine(Path.GetDirectoryName(path), "translations.json");
			translations = File.Exists(translationsPath) ? V.Dict(Json.Parse(File.ReadAllText(translationsPath))) : null;
			translations = translations ?? new Dictionary<string, object>();
		}

		/// <summary>
		/// FNV-1a over the text: the same text gives the same checksum, any change another.
		/// </summary>
		private static long Hash(string text)
		{
			ulong hash = 14695981039346656037UL;
			foreach (byte b in System.Text.Encoding.UTF8.GetBytes(text))
			{
				hash ^= b;
				hash *= 1099511628211UL;
			}
			return (long)(hash & 0x7FFFFFFF);
		}

		/// <summary>
		/// The definitions in a language: text defines whose key the language's translations hold
		/// carry its contents, the others stay as they are. A language with translations has its
		/// own checksum, so a copy cached in another language is not taken for it.
		/// </summary>
		public Dictionary<string, object> InLanguage(long languageId, out long checksum)
		{
			List<object> texts = V.List(V.Get(translations, "" + languageId));
			checksum = Checksum;
			if (texts == null)
			{
				return All;
			}
			checksum = Hash(Checksum + "/" + languageId + "/" + Json.Write(texts));
			Dictionary<string, string> byKey = V.Dicts(texts).ToDictionary(t => V.Str(V.Get(t, "key")), t => V.Str(V.Get(t, "contents")));
			List<object> translated = new List<object>();
			foreach (Dictionary<string, object> text in Set("text_defines"))
			{
				Dictionary<string, object> copy = new Dictionary<string, object>(text);
				string key = V.Str(V.Get(text, "key"));
				if (byKey.ContainsKey(key))
				{
					copy["contents"] = byKey[key];
				}
				translated.Add(copy);
			}
			Dictionary<string, object> all = new Dictionary<string, object>(All);
			all["text_defines"] = translated;
			return all;
		}

		public IEnumerable<Dictionary<string, object>> Set(string name)
		{
			return V.Dicts(V.Get(All, name));
		}

		public Dictionary<string, object> ById(string set, long id)
		{
			return V.Find(V.Get(All, set), "id", id);
		}

		public Dictionary<string, object> Loot(long id) { return ById("loot_defines", id); }
		public Dictionary<string, object> ChestType(long id) { return ById("chest_type_defines", id); }
		public Dictionary<string, object> Mission(long id) { return ById("mission_defines", id); }
		public Dictionary<string, object> Talent(long id) { return ById("talent_defines", id); }
		public Dictionary<string, object> Objective(long id) { return ById("objective_defines", id); }
		public Dictionary<string, object> DailyQuest(long id) { return ById("daily_quest_defines", id); }
		public Dictionary<string, object> CraftingCost(long id) { return ById("crafting_cost_defines", id); }

		/// <summary>
		/// Reads a field of a record, looking in its "details" too (some sets keep their data
		/// there).
		/// </summary>
		public static object Field(Dictionary<string, object> record, string key)
		{
			if (record == null) return null;
			if (record.ContainsKey(key)) return record[key];
			Dictionary<string, object> details = V.Dict(V.Get(record, "details"));
			return V.Get(details, key);
		}

		public static int Rarity(Dictionary<string, object> loot)
		{
			return V.Int(Field(loot, "rarity"), 1);
		}

		public static int HeroId(Dictionary<string, object> loot)
		{
			return V.Int(Field(loot, "hero_id"));
		}

		public static int SlotId(Dictionary<string, object> loot)
		{
			return V.Int(Field(loot, "slot_id"));
		}

		public static bool Golden(Dictionary<string, object> loot)
		{
			return V.Bool(Field(loot, "golden"));
		}

		/// <summary>
		/// Loot of no hero: shared by every hero, owned in a count.
		/// </summary>
		public static bool IsTrinket(Dictionary<string, object> loot)
		{
			return HeroId(loot) == 0;
		}

		/// <summary>
		/// Idols the talent's next level costs: per-level list, else base_cost with linear or
		/// exponential growth, else 100 (the client's own cost rule).
		/// </summary>
		public static int TalentCost(Dictionary<string, object> talent, int level)
		{
			Dictionary<string, object> cost = V.Dict(Field(talent, "cost")) ?? new Dictionary<string, object>();
			List<object> levelCosts = V.List(V.Get(cost, "level_costs"));
			if (levelCosts != null)
			{
				return level < levelCosts.Count ? V.Int(levelCosts[level]) : 100;
			}
			if (cost.ContainsKey("base_cost"))
			{
				double baseCost = V.Double(cost["base_cost"]);
				double factor = V.Double(V.Get(cost, "factor"), 1.0);
				if (V.Str(V.Get(cost, "cost_type")) == "exp")
				{
					return (int)Math.Ceiling(baseCost * Math.Pow(factor, level - 1));
				}
				return (int)Math.Ceiling(baseCost + (level - 1) * factor);
			}
			return 100;
		}
	}
}
