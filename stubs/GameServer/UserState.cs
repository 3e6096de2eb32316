// Stands in for the game server's user-state rules: the parts of the user details only the
// server changes (rubies, idols, chests, owned loot, crafting materials, enchantment points) and
// the play-history log, kept per account for the run.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace GameServer
{
	public partial class Server
	{
		public const int NormalChest = 1;
		public const int RareChest = 2;

		/// <summary>
		/// Folds the dedicated normal/rare chest keys into "chests" so one place holds every count.
		/// </summary>
		private static void NormalizeChests(Dictionary<string, object> details)
		{
			Dictionary<string, object> chests = V.DictAt(details, "chests");
			if (details.ContainsKey("normal_loot_chests"))
			{
				chests["" + NormalChest] = V.Int(details["normal_loot_chests"]);
				details.Remove("normal_loot_chests");
			}
			if (details.ContainsKey("rare_loot_chests"))
			{
				chests["" + RareChest] = V.Int(details["rare_loot_chests"]);
				details.Remove("rare_loot_chests");
			}
		}

		private static int GetChests(Account user, int chestTypeId)
		{
			return V.Int(V.Get(V.Dict(V.Get(user.Details, "chests")), "" + chestTypeId));
		}

		private static void SetChests(Account user, int chestTypeId, int count)
		{
			V.DictAt(user.Details, "chests")["" + chestTypeId] = Math.Max(0, count);
		}

		private static Dictionary<string, object> ChestCountAction(Account user, int chestTypeId)
		{
			return new Dictionary<string, object>
			{
				{ "action", "update_chest_count" },
				{ "chest_type_id", chestTypeId },
				{ "count", GetChests(user, chestTypeId) },
			};
		}

		private static int GetInt(Account user, string key)
		{
			return V.Int(V.Get(user.Details, key));
		}

		private static void AddInt(Account user, string key, int amount)
		{
			user.Details[key] = GetInt(user, key) + amount;
		}

		private static void IdolActions(Account user, List<object> actions)
		{
			actions.Add(new Dictionary<string, object> { { "action", "update_idols" }, { "value", GetInt(user, "reset_currency") } });
			actions.Add(new Dictionary<string, object> { { "action", "update_idols_spent" }, { "value", GetInt(user, "reset_currency_spent") } });
		}

		private static Dictionary<string, object> Stats(Account user)
		{
			return V.DictAt(user.Details, "stats");
		}

		private static double GetStat(Account user, string stat)
		{
			return V.Double(V.Get(Stats(user), stat));
		}

		/// <summary>
		/// The hero's entry in the user's "heroes" list, created (not owned, level 0) when missing.
		/// </summary>
		private static Dictionary<string, object> HeroEntry(Account user, int heroId)
		{
			List<object> heroes = V.ListAt(user.Details, "heroes");
			Dictionary<string, object> entry = V.Find(heroes, "hero_id", heroId);
			if (entry == null)
			{
				entry = new Dictionary<string, object> { { "hero_id", heroId }, { "level", 0 }, { "owned", 0 } };
				heroes.Add(entry);
			}
			return entry;
		}

		private static List<int> OwnedHeroIds(Account user)
		{
			return V.Dicts(V.Get(user.Details, "heroes")).Where(h => V.Int(V.Get(h, "owned")) == 1).Select(h => V.Int(V.Get(h, "hero_id"))).ToList();
		}

		private static void AddDisenchantPoints(Account user, int heroId, int points)
		{
			if (heroId == 0 || points == 0) return;
			Dictionary<string, object> hero = HeroEntry(user, heroId);
			hero["disenchant"] = V.Int(V.Get(hero, "disenchant")) + points;
		}

		private static List<object> OwnedLoot(Account user)
		{
			return V.ListAt(user.Details, "loot");
		}

		private static Dictionary<string, object> OwnedLootEntry(Account user, int lootId)
		{
			return V.Find(OwnedLoot(user), "loot_id", lootId);
		}

		private void AddOwnedLoot(Account user, int lootId)
		{
			Dictionary<string, object> entry = OwnedLootEntry(user, lootId);
			if (entry != null)
			{
				entry["count"] = V.Int(V.Get(entry, "count"), 1) + 1;
				return;
			}
			OwnedLoot(user).Add(new Dictionary<string, object> { { "loot_id", lootId }, { "count", 1 } });
		}

		private void RemoveOwnedLoot(Account user, int lootId)
		{
			Dictionary<string, object> entry = OwnedLootEntry(user, lootId);
			if (entry != null)
			{
				OwnedLoot(user).Remove(entry);
			}
		}

		/// <summary>
		/// The owned, non-trinket item of the hero in that slot (the loot record), or null.
		/// </summary>
		private Dictionary<string, object> OwnedInSlot(Account user, int heroId, int slotId)
		{
			foreach (Dictionary<string, object> owned in V.Dicts(OwnedLoot(user)))
			{
				Dictionary<string, object> def = defs.Loot(V.Int(V.Get(owned, "loot_id")));
				if (def != null && !Definitions.IsTrinket(def) && Definitions.HeroId(def) == heroId && Definitions.SlotId(def) == slotId)
				{
					return def;
				}
			}
			return null;
		}

		private static Dictionary<string, object> Materials(Account user)
		{
			return V.DictAt(user.Details, "crafting_materials");
		}

		private static int GetMaterial(Account user, int materialId)
		{
			return V.Int(V.Get(Materials(user), "" + materialId));
		}

		private static void AddMaterial(Account user, int materialId, int amount)
		{
			Materials(user)["" + materialId] = GetMaterial(user, materialId) + amount;
		}

		/// <summary>
		/// The inventory count of a buff in the user's "buffs" list raised by amount.
		/// </summary>
		private static void AddBuffInventory(Account user, int buffId, int amount)
		{
			List<object> buffs = V.ListAt(user.Details, "buffs");
			Dictionary<string, object> entry = V.Find(buffs, "buff_id", buffId);
			if (entry == null)
			{
				entry = new Dictionary<string, object> { { "buff_id", buffId }, { "inventory_amount", 0 }, { "remaining_time", 0 }, { "total_duration", 0 } };
				buffs.Add(entry);
			}
			entry["inventory_amount"] = V.Int(V.Get(entry, "inventory_amount")) + amount;
		}

		private static void AddHistory(Account user, int type, Dictionary<string, object> info)
		{
			user.History.Add(new Dictionary<string, object>
			{
				{ "play_history_id", user.History.Count + 1 },
				{ "type", type },
				{ "history_date", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) },
				{ "info", info },
			});
		}

		private static Dictionary<string, object> BeforeAfter(string countKey, int count, int before, int after)
		{
			return new Dictionary<string, object> { { countKey, count }, { "before", before }, { "after", after } };
		}
	}
}
