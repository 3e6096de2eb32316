// Stands in for the game server's progress calls: daily quests (a new one a day, claimed for
// their rewards), talents bought and respecced with idols, missions (start, finish, rewards
// from the mission definitions) and crafting (craft, upgrade and disenchant legendary items with
// crafting materials).
using System;
using System.Collections.Generic;
using System.Linq;

namespace GameServer
{
	public partial class Server
	{
		private const int DailyQuestSeconds = 86400;
		private const int MaxActiveQuests = 3;
		private const int CommonMaterial = 1;
		private const int LegendaryCatalyst = 5;
		private const int FreeLegendaryCraft = 6;

		private void RegisterProgressCalls()
		{
			calls["getnewdailyquests"] = GetNewDailyQuests;
			calls["completedailyquest"] = CompleteDailyQuest;
			calls["buyTalentLevel"] = BuyTalentLevel;
			calls["respectalents"] = RespecTalents;
			calls["startmission"] = StartMission;
			calls["completemission"] = CompleteMission;
			calls["getmissionsupdate"] = GetMissionsUpdate;
			calls["craftItem"] = CraftItem;
			calls["disenchantLegendary"] = DisenchantLegendary;
		}

		#region Daily quests

		/// <summary>
		/// Once the day's timer has run out, one quest the user does not have yet.
		/// </summary>
		private Dictionary<string, object> GetNewDailyQuests(Call call)
		{
			Account user = call.User;
			long now = Now();
			List<object> newIds = new List<object>();
			if (now >= user.NextDailyTime)
			{
				List<object> quests = V.ListAt(user.Details, "quests");
				Dictionary<string, object> def = quests.Count >= MaxActiveQuests ? null :
					defs.Set("daily_quest_defines").FirstOrDefault(q => V.Find(quests, "quest_id", V.Long(V.Get(q, "id"))) == null);
				if (def != null)
				{
					int id = V.Int(V.Get(def, "id"));
					List<object> progress = new List<object>();
					foreach (Dictionary<string, object> goal in V.Dicts(V.Get(def, "goals")))
					{
						progress.Add(new Dictionary<string, object> { { "goal", V.Str(V.Get(goal, "goal")) }, { "progress", 0 }, { "amount", V.Double(V.Get(goal, "amount")) } });
					}
					quests.Add(new Dictionary<string, object> { { "quest_id", id }, { "progress", progress } });
					newIds.Add(id);
					AddHistory(user, 4, new Dictionary<string, object> { { "quest_id", id } });
				}
				user.NextDailyTime = now + DailyQuestSeconds;
			}
			Dictionary<string, object> reply = Ok();
			reply["new_quest_ids"] = newIds;
			reply["seconds_to_next_daily"] = Math.Max(0, user.NextDailyTime - now);
			return reply;
		}

		/// <summary>
		/// Claims an active quest: it goes away and its rewards (rubies, chests) are given.
		/// </summary>
		private Dictionary<string, object> CompleteDailyQuest(Call call)
		{
			Account user = call.User;
			int questId = call.Int("quest_id");
			List<object> quests = V.ListAt(user.Details, "quests");
			Dictionary<string, object> quest = V.Find(quests, "quest_id", questId);
			Dictionary<string, object> def = defs.DailyQuest(questId);
			if (quest == null || def == null)
			{
				return Fail("That quest is not active");
			}
			quests.Remove(quest);

			int rubiesBefore = GetInt(user, "red_rubies");
			List<object> actions = new List<object>();
			Dictionary<string, object> rewards = new Dictionary<string, object>();
			foreach (Dictionary<string, object> reward in V.Dicts(V.Get(def, "rewards")))
			{
				switch (V.Str(V.Get(reward, "reward")))
				{
					case "red_rubies":
						AddInt(user, "red_rubies", V.Int(V.Get(reward, "amount")));
						break;
					case "chest":
						int chestTypeId = V.Int(V.Get(reward, "chest_type_id"), NormalChest);
						int count = Math.Max(1, V.Int(V.Get(reward, "amount"), 1));
						SetChests(user, chestTypeId, GetChests(user, chestTypeId) + count);
						Dictionary<string, object> chests = V.DictAt(rewards, "chests");
						chests["" + chestTypeId] = V.Int(V.Get(chests, "" + chestTypeId)) + count;
						actions.Add(ChestCountAction(user, chestTypeId));
						break;
				}
			}
			int rubiesAfter = GetInt(user, "red_rubies");
			if (rubiesAfter != rubiesBefore)
			{
				rewards["total_red_rubies"] = rubiesAfter;
			}
			AddHistory(user, 5, new Dictionary<string, object> { { "quest_id", questId }, { "rubies_before", rubiesBefore }, { "rubies_after", rubiesAfter } });

			Dictionary<string, object> reply = Ok();
			reply["okay"] = true;
			reply["rewards"] = rewards;
			reply["actions"] = actions;
			reply["seconds_to_next_daily"] = Math.Max(0, user.NextDailyTime - Now());
			return reply;
		}

		#endregion

		#region Talents

		private static Dictionary<string, object> Talents(Account user)
		{
			return V.DictAt(user.Details, "talents");
		}

		private static int TalentLevel(Account user, long talentId)
		{
			return V.Int(V.Get(Talents(user), "" + talentId));
		}

		/// <summary>
		/// The next level of a talent, for its idol cost, when its requirements are met.
		/// </summary>
		private Dictionary<string, object> BuyTalentLevel(Call call)
		{
			Account user = call.User;
			int talentId = call.Int("talent_id");
			int level = call.Int("level");
			Dictionary<string, object> def = defs.Talent(talentId);
			if (def == null)
			{
				return Fail("Unknown talent");
			}
			int maxLevel = V.Int(V.Get(def, "num_levels"), -1);
			if (level != TalentLevel(user, talentId) + 1 || (maxLevel != -1 && level > maxLevel))
			{
				return Fail("That talent level is not available");
			}
			foreach (Dictionary<string, object> requirement in V.Dicts(V.Get(def, "requirements")))
			{
				if (V.Str(V.Get(requirement, "requirement")) == "talent_level" &&
					TalentLevel(user, V.Long(V.Get(requirement, "talent_id"))) < V.Int(V.Get(requirement, "level")))
				{
					return Fail("That talent's requirements are not met");
				}
			}
			int cost = Definitions.TalentCost(def, level);
			if (GetInt(user, "reset_currency") < cost)
			{
				return Fail("Not enough idols");
			}
			AddInt(user, "reset_currency", -cost);
			AddInt(user, "reset_currency_spent", cost);
			Talents(user)["" + talentId] = level;

			List<object> actions = new List<object>();
			IdolActions(user, actions);
			Dictionary<string, object> reply = Ok();
			reply["actions"] = actions;
			return reply;
		}

		/// <summary>
		/// Takes back every talent level and returns the idols they cost; a free respec is used
		/// first, else the respec costs its price.
		/// </summary>
		private Dictionary<string, object> RespecTalents(Call call)
		{
			Account user = call.User;
			int freeRespecs = GetInt(user, "free_talent_respecs");
			int price = freeRespecs > 0 ? 0 : GetInt(user, "talent_respec_cost");
			int refund = 0;
			foreach (KeyValuePair<string, object> talent in Talents(user))
			{
				Dictionary<string, object> def = defs.Talent(V.Long(talent.Key));
				for (int level = 1; level <= V.Int(talent.Value); level++)
				{
					refund += Definitions.TalentCost(def, level);
				}
			}
			if (GetInt(user, "reset_currency") + refund < price)
			{
				return Fail("Not enough idols");
			}
			user.Details["reset_currency"] = GetInt(user, "reset_currency") + refund - price;
			user.Details["reset_currency_spent"] = Math.Max(0, GetInt(user, "reset_currency_spent") - refund) + price;
			if (freeRespecs > 0)
			{
				user.Details["free_talent_respecs"] = freeRespecs - 1;
			}
			user.Details["talents"] = new Dictionary<string, object>();

			List<object> actions = new List<object>();
			IdolActions(user, actions);
			actions.Add(new Dictionary<string, object> { { "action", "update_free_talent_respecs" }, { "value", GetInt(user, "free_talent_respecs") } });
			Dictionary<string, object> reply = Ok();
			reply["actions"] = actions;
			return reply;
		}

		#endregion

		#region Missions

		/// <summary>
		/// The missions as the client reads them: running ones with their time left and heroes,
		/// then the ones that can be started.
		/// </summary>
		private Dictionary<string, object> MissionData(Account user, long now)
		{
			List<object> active = new List<object>();
			long nextUpdate = 0;
			bool ready = false;
			foreach (KeyValuePair<int, ActiveMission> m in user.Missions)
			{
				long left = Math.Max(0, m.Value.Started + m.Value.Duration - now);
				active.Add(new Dictionary<string, object>
				{
					{ "mission_id", m.Key },
					{ "complete_timer", left },
					{ "crusaders", m.Value.Crusaders.Cast<object>().ToList() },
				});
				ready |= left == 0;
				if (left > 0 && (nextUpdate == 0 || left < nextUpdate))
				{
					nextUpdate = left;
				}
			}
			List<object> available = new List<object>();
			foreach (int id in user.AvailableMissions)
			{
				if (defs.Mission(id) != null && !user.Missions.ContainsKey(id))
				{
					available.Add(new Dictionary<string, object> { { "mission_id", id }, { "expires_in", DailyQuestSeconds }, { "crusaders", new List<object>() } });
				}
			}
			return new Dictionary<string, object>
			{
				{ "active_missions", active },
				{ "available_missions", available },
				{ "new_mission_available", available.Count > 0 },
				{ "ready_to_complete", ready },
				{ "time_to_next_update", nextUpdate },
			};
		}

		private Dictionary<string, object> StartMission(Call call)
		{
			Account user = call.User;
			int missionId = call.Int("mission_id");
			Dictionary<string, object> def = defs.Mission(missionId);
			if (def == null || !user.AvailableMissions.Contains(missionId) || user.Missions.ContainsKey(missionId))
			{
				return Fail("That mission is not available");
			}
			List<int> crusaders = (V.List(Json.Parse(call.Str("crusaders"))) ?? new List<object>()).Select(o => V.Int(o)).ToList();
			int slots = Math.Max(1, V.Int(V.Get(def, "slots"), 1));
			if (crusaders.Count == 0 || crusaders.Count > slots)
			{
				return Fail("That mission takes 1 to " + slots + " crusaders");
			}
			List<int> owned = OwnedHeroIds(user);
			foreach (int heroId in crusaders)
			{
				if (!owned.Contains(heroId) || user.Missions.Values.Any(m => m.Crusaders.Contains(heroId)))
				{
					return Fail("A chosen crusader is busy or not yours");
				}
			}

			long now = Now();
			user.Missions[missionId] = new ActiveMission { Started = now, Duration = V.Long(V.Get(def, "duration")), Crusaders = crusaders };
			user.AvailableMissions.Remove(missionId);
			AddHistory(user, 16, new Dictionary<string, object> { { "mission_id", missionId }, { "action", "start_mission" }, { "hero_ids", crusaders.Cast<object>().ToList() } });

			Dictionary<string, object> reply = Ok();
			reply["mission_started"] = true;
			reply["mission_data"] = MissionData(user, now);
			reply["actions"] = new List<object>();
			return reply;
		}

		/// <summary>
		/// Ends a finished mission: it succeeds by its odds and then gives its rewards; another
		/// mission becomes available in its place.
		/// </summary>
		private Dictionary<string, object> CompleteMission(Call call)
		{
			Account user = call.User;
			int missionId = call.Int("mission_id");
			ActiveMission mission;
			Dictionary<string, object> def = defs.Mission(missionId);
			if (def == null || !user.Missions.TryGetValue(missionId, out mission))
			{
				return Fail("That mission is not running");
			}
			long now = Now();
			if (mission.Started + mission.Duration > now)
			{
				return Fail("That mission is not finished yet");
			}

			double chance = V.Double(V.Get(def, "base_success"), 100);
			bool successful = random.NextDouble() * 100 < chance;
			user.Missions.Remove(missionId);
			int completeCount;
			user.MissionCompleteCounts.TryGetValue(missionId, out completeCount);
			user.MissionCompleteCounts[missionId] = ++completeCount;
			user.AvailableMissions.Add(NextMissionId(user, missionId));

			List<object> actions = new List<object>();
			Dictionary<string, object> rewards = null;
			if (successful)
			{
				rewards = GrantMissionRewards(user, def, mission.Crusaders);
				actions.Add(new Dictionary<string, object> { { "action", "mission_rewards" }, { "rewards", rewards } });
			}
			Dictionary<string, object> info = new Dictionary<string, object>
			{
				{ "mission_id", missionId }, { "action", "complete_mission" }, { "successful", successful }, { "success_chance", chance },
			};
			if (rewards != null)
			{
				info["rewards"] = rewards;
			}
			AddHistory(user, 16, info);

			Dictionary<string, object> reply = Ok();
			reply["mission_completed"] = true;
			reply["mission_successful"] = successful;
			reply["complete_count"] = completeCount;
			reply["mission_data"] = MissionData(user, now);
			reply["actions"] = actions;
			return reply;
		}

		/// <summary>
		/// The mission after this one (by order in the definitions) that is neither running nor
		/// offered, or this one again.
		/// </summary>
		private int NextMissionId(Account user, int missionId)
		{
			List<int> ids = defs.Set("mission_defines").Select(m => V.Int(V.Get(m, "id"))).ToList();
			int at = ids.IndexOf(missionId);
			for (int i = 1; i <= ids.Count; i++)
			{
				int id = ids[(at + i + ids.Count) % ids.Count];
				if (!user.Missions.ContainsKey(id) && !user.AvailableMissions.Contains(id))
				{
					return id;
				}
			}
			return missionId;
		}

		private Dictionary<string, object> GetMissionsUpdate(Call call)
		{
			Dictionary<string, object> reply = Ok();
			reply["mission_data"] = MissionData(call.User, Now());
			reply["actions"] = new List<object>();
			return reply;
		}

		/// <summary>
		/// Gives the mission's rewards and returns them in the shape of the client's
		/// "mission_rewards" action.
		/// </summary>
		private Dictionary<string, object> GrantMissionRewards(Account user, Dictionary<string, object> def, List<int> crusaders)
		{
			Dictionary<string, object> rewards = new Dictionary<string, object>();
			foreach (Dictionary<string, object> reward in V.Dicts(V.Get(def, "reward")))
			{
				int amount = V.Int(V.Get(reward, "amount"));
				switch (V.Str(V.Get(reward, "reward")))
				{
					case "gold":
						rewards["gold_time"] = V.Long(V.Get(reward, "gold_time"));
						break;
					case "red_rubies":
						rewards["red_rubies_before"] = GetInt(user, "red_rubies");
						AddInt(user, "red_rubies", amount);
						rewards["red_rubies"] = amount;
						rewards["total_red_rubies"] = GetInt(user, "red_rubies");
						break;
					case "chest":
						int chestTypeId = V.Int(V.Get(reward, "chest_type_id"), NormalChest);
						int count = Math.Max(1, amount);
						SetChests(user, chestTypeId, GetChests(user, chestTypeId) + count);
						Dictionary<string, object> chests = V.DictAt(rewards, "chests");
						chests["" + chestTypeId] = V.Int(V.Get(chests, "" + chestTypeId)) + count;
						break;
					case "idols":
						int total = GetInt(user, "reset_currency") + GetInt(user, "reset_currency_spent");
						int idols = (int)Math.Max(V.Double(V.Get(reward, "min")), total * 0.01 * V.Double(V.Get(reward, "idol_percent")));
						rewards["idols_before"] = GetInt(user, "reset_currency");
						AddInt(user, "reset_currency", idols);
						rewards["idols"] = idols;
						rewards["idols_after"] = GetInt(user, "reset_currency");
						break;
					case "claim_crusader":
						int heroId = V.Int(V.Get(reward, "crusader_id"));
						HeroEntry(user, heroId)["owned"] = 1;
						rewards["crusader_id"] = heroId;
						break;
					case "enchantment":
						int points = V.Int(V.Get(reward, "enchantment"));
						foreach (int hero in crusaders)
						{
							AddDisenchantPoints(user, hero, points);
						}
						rewards["enchantment"] = new Dictionary<string, object> { { "points", points }, { "hero_ids", crusaders.Cast<object>().ToList() } };
						break;
					case "buff":
						V.ListAt(rewards, "activate_buffs").Add(new Dictionary<string, object>
						{
							{ "buff_id", V.Int(V.Get(reward, "buff_id")) }, { "duration", V.Int(V.Get(reward, "duration")) },
						});
						break;
					case "crafting_materials":
					case "legendary_catalysts":
						int materialId = V.Str(V.Get(reward, "reward")) == "legendary_catalysts" ? LegendaryCatalyst : V.Int(V.Get(reward, "crafting_material_id"), CommonMaterial);
						AddMaterial(user, materialId, amount);
						Dictionary<string, object> materials = V.DictAt(rewards, "crafting_materials");
						materials["" + materialId] = V.Int(V.Get(materials, "" + materialId)) + amount;
						break;
					case "crafting_recipe":
						List<object> recipes = V.ListAt(user.Details, "owned_crafting_recipes");
						List<object> gained = V.ListAt(rewards, "crafting_recipes");
						int wanted = Math.Max(1, V.Int(V.Get(reward, "count"), 1));
						foreach (Dictionary<string, object> loot in defs.Set("loot_defines"))
						{
							int lootId = V.Int(V.Get(loot, "id"));
							if (gained.Count >= wanted) break;
							if (V.Int(V.Get(loot, "crafting_cost_id")) > 0 && !recipes.Any(r => V.Int(r) == lootId))
							{
								recipes.Add(lootId);
								gained.Add(lootId);
							}
						}
						break;
					case "gear_upgrade":
						Dictionary<string, object> upgrade = UpgradeHeroGear(user, V.Int(V.Get(reward, "crusader_id")));
						if (upgrade != null)
						{
							V.DictAt(rewards, "loot")["" + V.Int(V.Get(reward, "crusader_id"))] = upgrade;
						}
						break;
				}
			}
			return rewards;
		}

		/// <summary>
		/// Raises one of the hero's items a rarity (below legendary), or gives its first item.
		/// </summary>
		private Dictionary<string, object> UpgradeHeroGear(Account user, int heroId)
		{
			List<Dictionary<string, object>> heroLoot = defs.Set("loot_defines").Where(l => Definitions.HeroId(l) == heroId && heroId != 0 && !Definitions.Golden(l) && Definitions.Rarity(l) < 5).ToList();
			foreach (IGrouping<int, Dictionary<string, object>> slot in heroLoot.GroupBy(Definitions.SlotId))
			{
				Dictionary<string, object> owned = OwnedInSlot(user, heroId, slot.Key);
				int ownedRarity = owned == null ? 0 : Definitions.Rarity(owned);
				Dictionary<string, object> better = slot.Where(l => Definitions.Rarity(l) > ownedRarity).OrderBy(Definitions.Rarity).FirstOrDefault();
				if (better == null) continue;
				Dictionary<string, object> change = new Dictionary<string, object> { { "add_item_id", V.Int(V.Get(better, "id")) }, { "remove_item_id", -1 } };
				if (owned != null)
				{
					RemoveOwnedLoot(user, V.Int(V.Get(owned, "id")));
					change["remove_item_id"] = V.Int(V.Get(owned, "id"));
				}
				AddOwnedLoot(user, V.Int(V.Get(better, "id")));
				return change;
			}
			return null;
		}

		#endregion

		#region Crafting

		private Dictionary<string, object> CraftReply(Account user)
		{
			Dictionary<string, object> reply = Ok();
			reply["okay"] = true;
			reply["crafting_materials"] = Json.Copy(Materials(user));
			reply["legendary_cost"] = V.Int(V.Get(user.Details, "legendary_cost"), 1);
			reply["actions"] = new List<object>();
			return reply;
		}

		private static bool CanPay(Account user, Dictionary<int, int> cost)
		{
			return cost.All(c => GetMaterial(user, c.Key) >= c.Value);
		}

		private static void Pay(Account user, Dictionary<int, int> cost)
		{
			foreach (KeyValuePair<int, int> c in cost)
			{
				AddMaterial(user, c.Key, -c.Value);
			}
		}

		private static Dictionary<string, object> CostInfo(Dictionary<int, int> cost)
		{
			return cost.ToDictionary(c => "" + c.Key, c => (object)c.Value);
		}

		/// <summary>
		/// Crafts an item from a known recipe for its crafting cost (a legendary one with a free
		/// craft when the user has one), replacing the hero's item in that slot; with a crafting
		/// material, upgrades an owned legendary item a level instead.
		/// </summary>
		private Dictionary<string, object> CraftItem(Call call)
		{
			Account user = call.User;
			int lootId = call.Int("loot_id");
			Dictionary<string, object> def = defs.Loot(lootId);
			if (def == null)
			{
				return Fail("Unknown item");
			}
			bool legendary = Definitions.Rarity(def) == 5;

			if (call.Has("crafting_material_id"))
			{
				int materialId = call.Int("crafting_material_id");
				Dictionary<string, object> owned = OwnedLootEntry(user, lootId);
				int baseCost = V.Int(V.Get(V.Dict(V.Get(user.Details, "legendary_upgrade_costs")), "" + materialId));
				if (owned == null || !legendary || baseCost <= 0)
				{
					return Fail("That item cannot be upgraded with that material");
				}
				int level = Math.Max(1, V.Int(V.Get(owned, "legendary_level"), 1));
				Dictionary<int, int> upgradeCost = new Dictionary<int, int> { { materialId, baseCost * (int)Math.Pow(2, level - 1) } };
				if (!CanPay(user, upgradeCost))
				{
					return Fail("Not enough crafting materials");
				}
				Pay(user, upgradeCost);
				owned["legendary_level"] = level + 1;
				AddHistory(user, 18, new Dictionary<string, object> { { "action", "upgrade_legendary" }, { "loot_id", lootId }, { "level", level + 1 }, { "cost", CostInfo(upgradeCost) } });
				return CraftReply(user);
			}

			List<object> recipes = V.List(V.Get(user.Details, "owned_crafting_recipes"));
			if (recipes == null || !recipes.Any(r => V.Int(r) == lootId))
			{
				return Fail("You don't know that recipe");
			}
			if (OwnedLootEntry(user, lootId) != null && !Definitions.IsTrinket(def))
			{
				return Fail("You already have that item");
			}
			Dictionary<int, int> cost = new Dictionary<int, int>();
			bool freeCraft = legendary && GetMaterial(user, FreeLegendaryCraft) > 0;
			if (freeCraft)
			{
				cost[FreeLegendaryCraft] = 1;
			}
			else
			{
				foreach (KeyValuePair<string, object> c in V.Dict(V.Get(defs.CraftingCost(V.Int(V.Get(def, "crafting_cost_id"))), "costs")) ?? new Dictionary<string, object>())
				{
					cost[V.Int(c.Key)] = V.Int(c.Value);
				}
			}
			if (!CanPay(user, cost))
			{
				return Fail("Not enough crafting materials");
			}
			Pay(user, cost);
			if (!Definitions.IsTrinket(def))
			{
				Dictionary<string, object> old = OwnedInSlot(user, Definitions.HeroId(def), Definitions.SlotId(def));
				if (old != null)
				{
					RemoveOwnedLoot(user, V.Int(V.Get(old, "id")));
				}
			}
			AddOwnedLoot(user, lootId);
			if (legendary)
			{
				OwnedLootEntry(user, lootId)["legendary_level"] = 1;
			}
			AddHistory(user, 18, new Dictionary<string, object>
			{
				{ "action", legendary ? "craft_legendary" : "craft_loot" }, { "loot_id", lootId }, { "cost", CostInfo(cost) },
				{ "is_free_craft", freeCraft }, { "materials_after", Json.Copy(Materials(user)) },
			});
			return CraftReply(user);
		}

		/// <summary>
		/// Turns an owned legendary item back into the hero's epic item of that slot (refused when
		/// there is none), returning the common materials its upgrades cost and a free legendary
		/// craft.
		/// </summary>
		private Dictionary<string, object> DisenchantLegendary(Call call)
		{
			Account user = call.User;
			int lootId = call.Int("loot_id");
			Dictionary<string, object> def = defs.Loot(lootId);
			Dictionary<string, object> owned = OwnedLootEntry(user, lootId);
			if (!V.Bool(V.Get(user.Details, "legendary_disenchanting_enabled")))
			{
				return Fail("Legendary disenchanting is not available");
			}
			if (def == null || owned == null || Definitions.Rarity(def) != 5)
			{
				return Fail("You have no such legendary item");
			}
			Dictionary<string, object> epic = defs.Set("loot_defines").FirstOrDefault(l =>
				Definitions.HeroId(l) == Definitions.HeroId(def) && Definitions.SlotId(l) == Definitions.SlotId(def) &&
				Definitions.Rarity(l) == 4 && Definitions.Golden(l) == Definitions.Golden(def));
			if (epic == null)
			{
				return Fail("That item has no epic version to turn back into");
			}
			int level = Math.Max(1, V.Int(V.Get(owned, "legendary_level"), 1));
			int baseCommon = V.Int(V.Get(V.Dict(V.Get(user.Details, "legendary_upgrade_costs")), "" + CommonMaterial));
			int returned = 0;
			for (int i = 1; i < level; i++)
			{
				returned += baseCommon * (int)Math.Pow(2, i - 1);
			}
			RemoveOwnedLoot(user, lootId);
			AddOwnedLoot(user, V.Int(V.Get(epic, "id")));
			AddMaterial(user, CommonMaterial, returned);
			AddMaterial(user, FreeLegendaryCraft, 1);
			AddHistory(user, 18, new Dictionary<string, object> { { "action", "disenchant_legendary" }, { "loot_id", lootId }, { "free_crafts_after", GetMaterial(user, FreeLegendaryCraft) } });
			return CraftReply(user);
		}

		#endregion
	}
}
