// Stands in for the game server's chest and shop calls: opening chests (loot built from the
// definitions' chest types and loot), the boss chest, buying chests with rubies or event tokens,
// redeeming codes, the shop list, and the store purchase steps, which never grant anything
// (no purchase is ever verified).
using System;
using System.Collections.Generic;
using System.Linq;

namespace GameServer
{
	public partial class Server
	{
		/// <summary>
		/// Rubies one jeweled chest costs (the shop's price).
		/// </summary>
		public const int JeweledChestCost = 100;

		private void RegisterShopCalls()
		{
			calls["getnormalchestloot"] = c => OpenChestCall(c, NormalChest, "normal_chests_remaining", "use_normal", "normal_chests");
			calls["getrarechestloot"] = c => OpenChestCall(c, RareChest, "rare_chests_remaining", "use_rare", "rare_chests");
			calls["openGenericChest"] = c => OpenChestCall(c, c.Int("chest_type_id"), "chests_remaining", "use_generic_chest", "chests");
			calls["addnormalchest"] = AddNormalChest;
			calls["buyjeweledchest"] = BuyJeweledChest;
			calls["buyeventjeweledchest"] = BuyEventJeweledChest;
			calls["redeemcoupon"] = RedeemCoupon;
			calls["getshop"] = GetShop;
			calls["initializepurchase"] = c => Ok();
			calls["claimpremium"] = ClaimPremium;
			calls["verifypremium"] = c => Fail("The purchase could not be verified");
			calls["makeqapurchase"] = c => Fail("Test purchases are not available");
			calls["claimcompensationchests"] = ClaimCompensationChests;
			calls["admincheats"] = c => Fail("Not an admin account");
		}

		/// <summary>
		/// Takes count chests of the type from the user and returns their loot.
		/// </summary>
		private Dictionary<string, object> OpenChestCall(Call call, int chestTypeId, string remainingKey, string historyAction, string historyKey)
		{
			Account user = call.User;
			Dictionary<string, object> chestDef = defs.ChestType(chestTypeId);
			if (chestDef == null)
			{
				return Fail("Unknown chest type");
			}
			int count = Math.Max(1, call.Int("count", 1));
			int before = GetChests(user, chestTypeId);
			if (before < count)
			{
				return Fail("You don't have enough chests to open");
			}
			SetChests(user, chestTypeId, before - count);

			List<object> loot = OpenChests(user, chestDef, count, call.Double("gold_per_second"));

			Dictionary<string, object> info = new Dictionary<string, object>
			{
				{ "action", historyAction },
				{ historyKey, BeforeAfter("used", count, before, before - count) },
				{ "chest_type_id", chestTypeId },
				{ "loot", loot },
			};
			if (chestTypeId == RareChest)
			{
				info["rare"] = true;
			}
			AddHistory(user, 0, info);

			Dictionary<string, object> reply = Ok();
			reply["loot_details"] = loot;
			reply[remainingKey] = before - count;
			reply["actions"] = new List<object> { ChestCountAction(user, chestTypeId) };
			return reply;
		}

		private bool IsPremiumChest(Dictionary<string, object> chestDef)
		{
			return V.Int(V.Get(chestDef, "id")) == RareChest || V.Bool(Definitions.Field(chestDef, "premium"));
		}

		/// <summary>
		/// The cards of count chests: each card is gear for an owned hero (or a trinket) or gold;
		/// with crafting on, each chest also brings common crafting materials.
		/// </summary>
		private List<object> OpenChests(Account user, Dictionary<string, object> chestDef, int count, double goldPerSecond)
		{
			bool premium = IsPremiumChest(chestDef);
			int cards = Math.Max(1, V.Int(V.Get(chestDef, "loot_count"), 1));
			bool materials = V.Bool(V.Get(user.Details, "crafting_enabled")) && defs.ById("crafting_material_defines", 1) != null;
			List<object> loot = new List<object>();
			for (int chest = 0; chest < count; chest++)
			{
				Dictionary<string, object> card = null;
				for (int i = 0; i < cards; i++)
				{
					card = null;
					if (random.NextDouble() < (premium ? 0.8 : 0.5))
					{
						card = GearCard(user, chestDef, premium);
					}
					if (card == null)
					{
						double gold = Math.Max(10, Math.Round(goldPerSecond * (premium ? 900 : 180)));
						card = new Dictionary<string, object> { { "loot_action", "add_gold" }, { "rarity", 1 }, { "add_gold_amount", gold } };
					}
					loot.Add(card);
				}
				if (materials)
				{
					int amount = premium ? 25 : 5;
					card["crafting_materials"] = new Dictionary<string, object> { { "1", amount } };
					AddMaterial(user, 1, amount);
				}
			}
			return loot;
		}

		private int RollRarity(bool premium)
		{
			double r = random.NextDouble();
			if (premium)
			{
				return r < 0.5 ? 2 : r < 0.85 ? 3 : 4;
			}
			return r < 0.75 ? 1 : r < 0.95 ? 2 : 3;
		}

		private static int EnchantmentPoints(int rarity)
		{
			return 1 << Math.Max(0, rarity - 1);
		}

		/// <summary>
		/// A gear card, applied to the user's loot: a new item, an upgrade over a lower item in
		/// the same slot (the old one is taken and its points given), or, when the slot already
		/// holds as good an item, the item's enchantment points. Null when no gear fits.
		/// </summary>
		private Dictionary<string, object> GearCard(Account user, Dictionary<string, object> chestDef, bool premium)
		{
			List<int> heroes = OwnedHeroIds(user);
			List<object> only = V.List(Definitions.Field(chestDef, "only_for_crusaders"));
			if (only != null)
			{
				heroes = heroes.Where(h => only.Any(o => V.Int(o) == h)).ToList();
			}
			List<Dictionary<string, object>> pool = defs.Set("loot_defines").Where(l =>
				Definitions.Rarity(l) < 5 && !Definitions.Golden(l) &&
				(Definitions.IsTrinket(l) ? only == null : heroes.Contains(Definitions.HeroId(l)))).ToList();
			if (pool.Count == 0)
			{
				return null;
			}

			int rarity = RollRarity(premium);
			List<Dictionary<string, object>> candidates = pool.Where(l => Definitions.Rarity(l) == rarity).ToList();
			if (candidates.Count == 0) candidates = pool.Where(l => Definitions.Rarity(l) <= rarity).ToList();
			if (candidates.Count == 0) candidates = pool;
			Dictionary<string, object> def = candidates[random.Next(candidates.Count)];

			int id = V.Int(V.Get(def, "id"));
			int heroId = Definitions.HeroId(def);
			rarity = Definitions.Rarity(def);
			Dictionary<string, object> card = new Dictionary<string, object> { { "rarity", rarity } };

			Dictionary<string, object> owned = Definitions.IsTrinket(def) ? null : OwnedInSlot(user, heroId, Definitions.SlotId(def));
			if (owned == null)
			{
				AddOwnedLoot(user, id);
				card["loot_action"] = "add_item";
				card["add_item_id"] = id;
			}
			else if (Definitions.Rarity(owned) < rarity)
			{
				int oldId = V.Int(V.Get(owned, "id"));
				int points = EnchantmentPoints(Definitions.Rarity(owned));
				RemoveOwnedLoot(user, oldId);
				AddOwnedLoot(user, id);
				AddDisenchantPoints(user, heroId, points);
				card["loot_action"] = "upgrade_item";
				card["add_item_id"] = id;
				card["remove_item_id"] = oldId;
				card["disenchant_amount"] = points;
			}
			else
			{
				int points = EnchantmentPoints(rarity);
				AddDisenchantPoints(user, heroId, points);
				card["loot_action"] = "disenchant_item";
				card["disenchant_item_id"] = id;
				card["disenchant_amount"] = points;
			}
			return card;
		}

		/// <summary>
		/// The areas of the current objective's campaign, in order; an area level maps onto them
		/// cyclically as the client maps it.
		/// </summary>
		private List<Dictionary<string, object>> CampaignAreas(Account user)
		{
			Dictionary<string, object> objective = defs.Objective(V.Int(V.Get(user.Details, "current_objective_id")));
			int campaignId = objective == null ? 0 : V.Int(V.Get(objective, "campaign_id"));
			List<Dictionary<string, object>> areas = defs.Set("area_defines").Where(a => V.Int(V.Get(a, "campaign_id")) == campaignId).ToList();
			return areas.Count > 0 ? areas : defs.Set("area_defines").ToList();
		}

		private static bool IsBossArea(Dictionary<string, object> area)
		{
			List<object> bosses = V.List(V.Get(area, "bosses"));
			return (bosses != null && bosses.Count > 0) || V.Str(V.Get(V.Dict(V.Get(area, "quest")), "type")) == "boss";
		}

		/// <summary>
		/// A silver chest for every boss area beaten this run up to the given area level (each
		/// boss gives one once per run).
		/// </summary>
		private Dictionary<string, object> AddNormalChest(Call call)
		{
			Account user = call.User;
			int level = call.Int("area_id");
			List<Dictionary<string, object>> areas = CampaignAreas(user);
			int gained = 0;
			for (int l = Math.Max(1, user.BossChestArea + 1); l <= level && areas.Count > 0; l++)
			{
				if (IsBossArea(areas[(l - 1) % areas.Count]))
				{
					gained++;
				}
			}
			user.BossChestArea = Math.Max(user.BossChestArea, level);

			int before = GetChests(user, NormalChest);
			SetChests(user, NormalChest, before + gained);
			if (gained > 0)
			{
				AddHistory(user, 0, new Dictionary<string, object>
				{
					{ "action", "add_normal" },
					{ "normal_chests", BeforeAfter("gained", gained, before, before + gained) },
					{ "rare_chests", BeforeAfter("gained", 0, GetChests(user, RareChest), GetChests(user, RareChest)) },
				});
			}

			Dictionary<string, object> reply = Ok();
			reply["chest_details"] = new Dictionary<string, object> { { "normal_chests_gained", gained }, { "rare_chests_gained", 0 } };
			reply["actions"] = new List<object> { ChestCountAction(user, NormalChest) };
			return reply;
		}

		private Dictionary<string, object> BuyJeweledChest(Call call)
		{
			Account user = call.User;
			int rubies = GetInt(user, "red_rubies");
			if (rubies < JeweledChestCost)
			{
				return Fail("Not enough rubies");
			}
			int before = GetChests(user, RareChest);
			AddInt(user, "red_rubies", -JeweledChestCost);
			AddInt(user, "red_rubies_spent", JeweledChestCost);
			SetChests(user, RareChest, before + 1);
			AddHistory(user, 0, new Dictionary<string, object>
			{
				{ "action", "buy_rare" },
				{ "rare", true },
				{ "rare_chests", BeforeAfter("gained", 1, before, before + 1) },
			});

			Dictionary<string, object> reply = Ok();
			reply["okay"] = true;
			reply["rare_chests_remaining"] = before + 1;
			reply["rubies_remaining"] = GetInt(user, "red_rubies");
			reply["rubies_spent"] = GetInt(user, "red_rubies_spent");
			return reply;
		}

		/// <summary>
		/// A running event's premium chest for its token price.
		/// </summary>
		private Dictionary<string, object> BuyEventJeweledChest(Call call)
		{
			Account user = call.User;
			int eventId = call.Int("event_id");
			Dictionary<string, object> ev = V.Find(V.Get(user.Details, "event_details"), "event_id", eventId);
			if (ev == null || V.Int(V.Get(ev, "active")) != 1)
			{
				return Fail("That event is not running");
			}
			Dictionary<string, object> evDetails = V.Dict(V.Get(ev, "details")) ?? new Dictionary<string, object>();
			Dictionary<string, object> tiers = V.Dict(V.Get(evDetails, "premium_chest_ids_by_tier"));
			int chestTypeId = tiers != null && tiers.ContainsKey(call.Str("tier"))
				? V.Int(tiers[call.Str("tier")])
				: V.Int(V.Get(evDetails, "premium_chest_type_id"), -1);
			if (defs.ChestType(chestTypeId) == null)
			{
				return Fail("That event has no chest for sale");
			}
			int cost = V.Int(V.Get(evDetails, "premium_chest_token_cost"));
			Dictionary<string, object> userData = V.DictAt(ev, "user_data");
			int tokens = V.Int(V.Get(userData, "event_tokens"));
			if (tokens < cost)
			{
				return Fail("Not enough event tokens");
			}
			userData["event_tokens"] = tokens - cost;
			SetChests(user, chestTypeId, GetChests(user, chestTypeId) + 1);
			AddHistory(user, 11, new Dictionary<string, object> { { "event_tokens", new Dictionary<string, object> { { "before", tokens }, { "after", tokens - cost } } } });

			Dictionary<string, object> reply = Ok();
			reply["okay"] = true;
			reply["actions"] = new List<object>
			{
				ChestCountAction(user, chestTypeId),
				new Dictionary<string, object> { { "action", "remove_event_tokens" }, { "event_id", eventId }, { "removed", cost } },
			};
			return reply;
		}

		/// <summary>
		/// Codes come from data/coupons.json ({"CODE": {"chests": {"chest type id": count}}});
		/// each can be redeemed once per user. Any other code is refused.
		/// </summary>
		private Dictionary<string, object> RedeemCoupon(Call call)
		{
			Account user = call.User;
			string code = call.Str("code").Trim();
			string reason = null;
			Dictionary<string, object> coupon = null;
			if (code.Length == 0)
			{
				reason = "Please enter a code";
			}
			else
			{
				string key = coupons.Keys.FirstOrDefault(k => string.Equals(k, code, StringComparison.OrdinalIgnoreCase));
				coupon = key == null ? null : V.Dict(coupons[key]);
				if (coupon == null)
				{
					reason = "That code is not valid";
				}
				else if (user.Redeemed.Contains(code))
				{
					reason = "That code has already been redeemed";
				}
			}
			if (reason != null)
			{
				AddHistory(user, 6, new Dictionary<string, object> { { "code", code }, { "redeem_results", new Dictionary<string, object>() }, { "failure_reason", reason } });
				return Fail(reason);
			}

			user.Redeemed.Add(code);
			List<object> loot = new List<object>();
			foreach (KeyValuePair<string, object> chest in V.Dict(V.Get(coupon, "chests")) ?? new Dictionary<string, object>())
			{
				int chestTypeId = V.Int(chest.Key);
				int count = V.Int(chest.Value);
				if (count <= 0 || defs.ChestType(chestTypeId) == null) continue;
				SetChests(user, chestTypeId, GetChests(user, chestTypeId) + count);
				loot.Add(chestTypeId == RareChest
					? new Dictionary<string, object> { { "loot_action", "rare_chest" }, { "count", count }, { "rarity", 3 } }
					: new Dictionary<string, object> { { "loot_action", "generic_chest" }, { "chest_type_id", chestTypeId }, { "count", count }, { "rarity", 1 } });
			}
			AddHistory(user, 6, new Dictionary<string, object> { { "code", code }, { "redeem_results", new Dictionary<string, object> { { "success", true }, { "loot_details", loot } } } });

			Dictionary<string, object> reply = Ok();
			reply["loot_details"] = loot;
			reply["normal_chests_remaining"] = GetChests(user, NormalChest);
			reply["rare_chests_remaining"] = GetChests(user, RareChest);
			return reply;
		}

		/// <summary>
		/// The store's items: the definitions' premium items (bought only through the store).
		/// </summary>
		private Dictionary<string, object> GetShop(Call call)
		{
			List<object> items = new List<object>();
			foreach (Dictionary<string, object> item in defs.Set("premium_item_defines"))
			{
				items.Add(new Dictionary<string, object>
				{
					{ "item_id", V.Int(V.Get(item, "id")) },
					{ "name", V.Str(V.Get(item, "name")) },
					{ "description", V.Str(Definitions.Field(item, "description")) },
					{ "cost", V.Int(Definitions.Field(item, "cost")) },
					{ "chest_type_id", V.Int(Definitions.Field(item, "chest_type_id"), RareChest) },
					{ "rare_chest_count", V.Int(Definitions.Field(item, "rare_chest_count")) },
				});
			}
			Dictionary<string, object> reply = Ok();
			reply["items"] = items;
			return reply;
		}

		/// <summary>
		/// Nothing was ever paid for, so there is nothing to claim.
		/// </summary>
		private Dictionary<string, object> ClaimPremium(Call call)
		{
			Dictionary<string, object> reply = Ok();
			reply["okay"] = false;
			reply["chest_type_ids"] = new List<object>();
			return reply;
		}

		private Dictionary<string, object> ClaimCompensationChests(Call call)
		{
			Dictionary<string, object> reply = Ok();
			reply["okay"] = false;
			reply["chests"] = new Dictionary<string, object>();
			return reply;
		}
	}
}
