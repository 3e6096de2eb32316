// Stands in for the game server's session calls: choosing the play server, the definitions,
// device and portal sign-in, the mobile session, loading and saving the user details, the soft
// reset, the objective choice, news/changelog/newsletter flags, play history and the client's
// reports (analytics, exceptions).
using System;
using System.Collections.Generic;
using System.Linq;

namespace GameServer
{
	public partial class Server
	{
		private const int PlayHistoryPageSize = 45;

		private void RegisterSessionCalls()
		{
			calls["getPlayServerForDefinitions"] = GetPlayServerForDefinitions;
			calls["getDefinitions"] = GetDefinitions;
			calls["getuserdetailsfromplatformid"] = GetUserDetailsFromPlatformId;
			calls["getkongdetails"] = GetKongDetails;
			calls["initializemobilesession"] = InitializeMobileSession;
			calls["getuserdetails"] = GetUserDetails;
			calls["saveuserdetails"] = SaveUserDetails;
			calls["softreset"] = SoftReset;
			calls["setcurrentobjective"] = SetCurrentObjective;
			calls["setlastchangelogseen"] = c => SetDetail(c, "last_changelog_seen", c.Int("changelog_id"));
			calls["setlastnewsseen"] = c => SetDetail(c, "last_news_seen", c.Int("news_id"));
			calls["newsletterdialogshown"] = c => SetDetail(c, "shown_newsletter_dialog", true);
			calls["submitnewsletteremail"] = SubmitNewsletterEmail;
			calls["triggerchatannouncement"] = c => Ok();
			calls["getPlayHistory"] = GetPlayHistory;
			calls["reportanalytics"] = c => Ok();
			calls["reportException"] = ReportException;
		}

		private Dictionary<string, object> GetPlayServerForDefinitions(Call call)
		{
			Dictionary<string, object> reply = Ok();
			reply["play_server"] = Url;
			reply["analytics_server"] = Url;
			return reply;
		}

		/// <summary>
		/// The whole definitions in the language_id asked, with their checksum; when the client's
		/// cached checksum (sent as "&definitions_checksum=N" in the checksum field) matches, only
		/// passed_checksum.
		/// </summary>
		private Dictionary<string, object> GetDefinitions(Call call)
		{
			string checksumField = call.Str("checksum");
			string given = null;
			int at = checksumField.IndexOf("definitions_checksum=", StringComparison.Ordinal);
			if (at >= 0)
			{
				given = checksumField.Substring(at + "definitions_checksum=".Length).Split('&')[0];
			}

			long checksum;
			Dictionary<string, object> all = defs.InLanguage(call.Long("language_id", 1), out checksum);
			if (given != null && V.Long(given, -1) == checksum)
			{
				Dictionary<string, object> passed = Ok();
				passed["passed_checksum"] = true;
				return passed;
			}

			Dictionary<string, object> reply = new Dictionary<string, object>(all);
			reply["success"] = true;
			reply["checksum"] = checksum;
			return reply;
		}

		private Account CreateAccount()
		{
			Account a = accounts.Create(newUserDetails);
			foreach (Dictionary<string, object> m in V.Dicts(V.Get(V.Dict(V.Get(newUserDetails, "mission_data")), "available_missions")))
			{
				a.AvailableMissions.Add(V.Int(V.Get(m, "mission_id")));
			}
			return a;
		}

		private Dictionary<string, object> SignInReply(Account account, bool isNew)
		{
			Account user = accounts.Effective(account);
			Dictionary<string, object> reply = Ok();
			reply["user_id"] = user.Id;
			reply["unlinked_user_id"] = account.Id;
			reply["hash"] = user.Hash;
			reply["is_new_account"] = isNew;
			reply["play_server"] = Url;
			reply["analytics_server"] = Url;
			reply["support_url"] = Url + "support?from=game";
			reply["rate_url_ios"] = Url + "rate?store=ios";
			reply["rate_url_android"] = Url + "rate?store=android";
			reply["rate_forum_url"] = Url + "forum?app=";
			reply["max_notification_id"] = 0;
			return reply;
		}

		/// <summary>
		/// Finds the device's account by its platform id, or creates it.
		/// </summary>
		private Dictionary<string, object> GetUserDetailsFromPlatformId(Call call)
		{
			string platformUserId = call.Str("platform_user_id");
			Account account = accounts.ByPlatform(platformUserId);
			bool isNew = account == null;
			if (isNew)
			{
				account = CreateAccount();
				account.PlatformId = platformUserId;
				account.PlatformType = call.Str("platform_id");
				account.Network = "mobile";
				account.Name = "Device player " + account.Id;
			}
			return SignInReply(account, isNew);
		}

		/// <summary>
		/// The portal user's account, created on first sign-in. Without a portal user and token
		/// there is nothing to sign in to (okay false).
		/// </summary>
		private Dictionary<string, object> GetKongDetails(Call call)
		{
			long kongId = call.Long("kong_user_id");
			if (kongId == 0 || string.IsNullOrEmpty(call.Str("kong_auth_token")))
			{
				Dictionary<string, object> none = Ok();
				none["okay"] = false;
				none["has_account"] = false;
				return none;
			}
			Account account = accounts.ByKong(kongId);
			bool isNew = account == null;
			if (isNew)
			{
				account = CreateAccount();
				account.KongId = kongId;
				account.Network = "kongregate";
				account.Name = "Portal player " + kongId;
			}
			Dictionary<string, object> reply = SignInReply(account, isNew);
			reply["okay"] = true;
			reply["has_account"] = true;
			return reply;
		}

		/// <summary>
		/// A new session: its instance key makes any older session's getuserdetails outdated.
		/// </summary>
		private Dictionary<string, object> InitializeMobileSession(Call call)
		{
			call.User.InstanceKey = 1 + (long)(random.NextDouble() * 1e12);
			current = call.Account;
			Dictionary<string, object> reply = Ok();
			reply["instance_key"] = call.User.InstanceKey;
			return reply;
		}

		private Dictionary<string, object> GetUserDetails(Call call)
		{
			Account user = call.User;
			if (call.Has("instance_key") && user.InstanceKey != 0 && call.Long("instance_key") != user.InstanceKey)
			{
				return Fail("Outdated instance id");
			}
			current = call.Account;
			long now = Now();

			Dictionary<string, object> reply = Ok();
			foreach (KeyValuePair<string, object> extra in newUserExtras)
			{
				reply[extra.Key] = extra.Value;
			}
			reply["current_time"] = now;
			reply["actions"] = new List<object>();
			reply["linked_accounts"] = LinkedAccountsInfo(user);
			if (user.LinkCode != null && user.LinkCodeExpires > now)
			{
				reply["link_code"] = LinkCodeInfo(user, now);
			}

			Dictionary<string, object> details = new Dictionary<string, object>(user.Details);
			details["instance_id"] = user.InstanceKey;
			details["is_new_game"] = user.Saved ? 0 : 1;
			details["seconds_since_last_save"] = user.Saved ? now - user.LastSaveTime : 0;
			details["seconds_to_next_daily"] = Math.Max(0, user.NextDailyTime - now);
			details["mission_data"] = MissionData(user, now);
			reply["details"] = details;
			return reply;
		}

		/// <summary>
		/// Stores the client's save in the user details. Lists of heroes, buffs and abilities
		/// update the entries they name (the client sends only changed ones); event tokens go to
		/// their event; anything else replaces what was there. Rubies, idols, chests, loot and
		/// materials are the server's and are not in a save.
		/// </summary>
		private Dictionary<string, object> SaveUserDetails(Call call)
		{
			Dictionary<string, object> save = Json.Parse(call.Str("details")) as Dictionary<string, object>;
			if (save == null)
			{
				return Fail("The save could not be read");
			}
			Account user = call.User;
			Dictionary<string, object> details = user.Details;
			int lastBuffSaved = 0;

			foreach (KeyValuePair<string, object> kv in save)
			{
				switch (kv.Key)
				{
					case "heroes":
						MergeById(V.ListAt(details, "heroes"), kv.Value, "hero_id");
						break;
					case "buffs":
						MergeById(V.ListAt(details, "buffs"), kv.Value, "buff_id");
						break;
					case "abilities":
						MergeById(V.ListAt(details, "abilities"), kv.Value, "ability_id");
						break;
					case "used_buffs":
						foreach (Dictionary<string, object> use in V.Dicts(kv.Value))
						{
							lastBuffSaved = Math.Max(lastBuffSaved, V.Int(V.Get(use, "id")));
						}
						break;
					case "events":
						foreach (Dictionary<string, object> saved in V.Dicts(kv.Value))
						{
							Dictionary<string, object> ev = V.Find(V.Get(details, "event_details"), "event_id", V.Long(V.Get(saved, "event_id")));
							if (ev != null && saved.ContainsKey("event_tokens"))
							{
								V.DictAt(ev, "user_data")["event_tokens"] = V.Int(saved["event_tokens"]);
							}
						}
						break;
					case "gold":
						details["gold"] = V.Str(kv.Value);
						break;
					case "achievements":
						break;
					case "quests":
						// The server deals and removes the quests; a save carries their progress.
						foreach (Dictionary<string, object> saved in V.Dicts(kv.Value))
						{
							Dictionary<string, object> quest = V.Find(V.ListAt(details, "quests"), "quest_id", V.Long(V.Get(saved, "quest_id")));
							if (quest != null)
							{
								quest["progress"] = Json.Copy(V.Get(saved, "progress"));
							}
						}
						break;
					default:
						details[kv.Key] = Json.Copy(kv.Value);
						break;
				}
			}

			int highestCompleted = V.Int(V.Get(details, "highest_area"), 1) - 1;
			Dictionary<string, object> stats = Stats(user);
			foreach (string stat in new[] { "HighestAreaCompletedEver", "HighestAreaCompletedOverAllCampaigns" })
			{
				stats[stat] = Math.Max(V.Double(V.Get(stats, stat)), highestCompleted);
			}

			user.Saved = true;
			user.LastSaveTime = Now();

			Dictionary<string, object> reply = Ok();
			if (lastBuffSaved > 0)
			{
				details["last_buff_saved"] = Math.Max(lastBuffSaved, V.Int(V.Get(details, "last_buff_saved")));
				reply["last_buff_saved"] = lastBuffSaved;
			}
			reply["actions"] = new List<object>();
			return reply;
		}

		private static void MergeById(List<object> stored, object saved, string idKey)
		{
			foreach (Dictionary<string, object> entry in V.Dicts(saved))
			{
				if (!entry.ContainsKey(idKey)) continue;
				Dictionary<string, object> existing = V.Find(stored, idKey, V.Long(entry[idKey]));
				if (existing == null)
				{
					stored.Add(Json.Copy(entry));
					continue;
				}
				foreach (KeyValuePair<string, object> field in entry)
				{
					existing[field.Key] = Json.Copy(field.Value);
				}
			}
		}

		/// <summary>
		/// Ends the run: idols for the hero levels, the objective's rewards when the run completed
		/// it, and the run's progress (gold, areas, hero levels and upgrades, formation, ability
		/// cooldowns) back to a new user's.
		/// </summary>
		private Dictionary<string, object> SoftReset(Call call)
		{
			Account user = call.User;
			Dictionary<string, object> details = user.Details;
			bool abandon = call.Bool("abandon_objective");

			int heroLevels = V.Dicts(V.Get(details, "heroes")).Where(h => V.Int(V.Get(h, "owned")) == 1).Sum(h => V.Int(V.Get(h, "level")));
			int levelsPerIdol = Math.Max(1, V.Int(V.Get(details, "levels_per_reset_currency"), 1));
			int idols = heroLevels / levelsPerIdol;
			int idolsBefore = GetInt(user, "reset_currency");
			AddInt(user, "reset_currency", idols);

			Dictionary<string, object> resetDetails = new Dictionary<string, object>();
			resetDetails["rewards"] = new Dictionary<string, object> { { "idols", idols } };

			int objectiveId = V.Int(V.Get(details, "current_objective_id"), -1);
			Dictionary<string, object> objective = defs.Objective(objectiveId);
			bool completed = !abandon && objective != null && V.Bool(V.Get(details, "objective_completed")) && ConditionsMet(objective, details);
			Dictionary<string, object> objectiveRewards = null;
			if (completed)
			{
				objectiveRewards = GrantObjectiveRewards(user, objective);
				resetDetails["objective_details"] = new Dictionary<string, object>
				{
					{ "objective_id", objectiveId },
					{ "objective_rewards", objectiveRewards },
				};
			}
			if (objective != null)
			{
				List<object> statuses = V.ListAt(details, "objectives");
				Dictionary<string, object> status = V.Find(statuses, "objective_id", objectiveId);
				if (status == null)
				{
					status = new Dictionary<string, object> { { "objective_id", objectiveId }, { "campaign_id", V.Int(V.Get(objective, "campaign_id")) }, { "complete", 0 } };
					statuses.Add(status);
				}
				if (completed)
				{
					status["complete"] = V.Int(V.Get(status, "complete")) + 1;
				}
				resetDetails["objectives"] = Json.Copy(statuses);
			}

			Dictionary<string, object> historyInfo = new Dictionary<string, object>
			{
				{ "total_hero_levels", heroLevels },
				{ "current_area", V.Int(V.Get(details, "current_area"), 1) },
				{ "idols", new Dictionary<string, object> { { "gained", idols }, { "current", idolsBefore }, { "after", idolsBefore + idols } } },
				{ "campaign_id", objective == null ? V.Int(V.Get(defs.Set("campaign_defines").FirstOrDefault(), "id")) : V.Int(V.Get(objective, "campaign_id")) },
				{ "objective_id", objective == null ? -1 : objectiveId },
				{ "play_time", call.Int("play_time_minutes") * 60 },
			};
			if (completed)
			{
				// The history lists the awarded chest types, not their counts.
				Dictionary<string, object> awards = (Dictionary<string, object>)Json.Copy(objectiveRewards);
				if (awards.ContainsKey("chests"))
				{
					awards["chests"] = V.Dict(awards["chests"]).Keys.Select(k => (object)V.Int(k)).ToList();
				}
				historyInfo["objective_complete"] = true;
				historyInfo["objective_awards"] = awards;
			}
			AddHistory(user, 1, historyInfo);
			resetDetails["campaign_id"] = historyInfo["campaign_id"];
			resetDetails["objective_id"] = historyInfo["objective_id"];
			resetDetails["highest_area_unlocked"] = V.Int(V.Get(details, "highest_area"), 1);
			resetDetails["objective_completed"] = completed;

			foreach (string key in new[] { "gold", "current_area", "highest_area", "formation", "abilities" })
			{
				details[key] = Json.Copy(V.Get(newUserDetails, key));
			}
			foreach (Dictionary<string, object> hero in V.Dicts(V.Get(details, "heroes")))
			{
				hero["level"] = 0;
				hero["upgrades"] = new List<object>();
				hero.Remove("health");
			}
			Dictionary<string, object> stats = Stats(user);
			stats["Resets"] = GetStat(user, "Resets") + 1;
			foreach (string stat in new[] { "SecondsSinceReset", "HeroUpgradesPurchasedThisReset", "WipesThisReset", "EscortDeathsThisReset" })
			{
				stats[stat] = 0;
			}
			details["objective_completed"] = false;
			user.BossChestArea = 0;

			Dictionary<string, object> reply = Ok();
			reply["reset_details"] = resetDetails;
			reply["actions"] = new List<object>();
			return reply;
		}

		/// <summary>
		/// The objective's conditions the server can check: every "reach_area" area reached in
		/// the run (the others are the client's to judge).
		/// </summary>
		private static bool ConditionsMet(Dictionary<string, object> objective, Dictionary<string, object> details)
		{
			int highest = V.Int(V.Get(details, "highest_area"), 1);
			foreach (Dictionary<string, object> condition in V.Dicts(V.Get(objective, "complete_conditions")))
			{
				if (V.Str(V.Get(condition, "condition")) == "reach_area" && highest < V.Int(V.Get(condition, "area")))
				{
					return false;
				}
			}
			return V.Int(V.Get(objective, "is_free_play")) != 1;
		}

		/// <summary>
		/// Grants an objective's rewards (rubies, chests, a hero) and returns them in the shape
		/// the client reads ("red_rubies", "chests" by chest type, "crusader_id").
		/// </summary>
		private Dictionary<string, object> GrantObjectiveRewards(Account user, Dictionary<string, object> objective)
		{
			Dictionary<string, object> granted = new Dictionary<string, object>();
			foreach (Dictionary<string, object> reward in V.Dicts(V.Get(objective, "rewards")))
			{
				switch (V.Str(V.Get(reward, "reward")))
				{
					case "red_rubies":
						int rubies = V.Int(V.Get(reward, "amount"));
						AddInt(user, "red_rubies", rubies);
						granted["red_rubies"] = V.Int(V.Get(granted, "red_rubies")) + rubies;
						break;
					case "chest":
						int chestType = V.Int(V.Get(reward, "chest_type_id"), RareChest);
						int count = Math.Max(1, V.Int(V.Get(reward, "amount"), 1));
						SetChests(user, chestType, GetChests(user, chestType) + count);
						Dictionary<string, object> chests = V.DictAt(granted, "chests");
						chests["" + chestType] = V.Int(V.Get(chests, "" + chestType)) + count;
						break;
					case "claim_crusader":
						int heroId = V.Int(V.Get(reward, "crusader_id"));
						HeroEntry(user, heroId)["owned"] = 1;
						granted["crusader_id"] = heroId;
						break;
				}
			}
			return granted;
		}

		/// <summary>
		/// Makes the objective the current one, if its campaign's requirements are met.
		/// </summary>
		private Dictionary<string, object> SetCurrentObjective(Call call)
		{
			Dictionary<string, object> objective = defs.Objective(call.Int("objective_id"));
			if (objective == null || V.Int(V.Get(objective, "campaign_id")) != call.Int("campaign_id"))
			{
				return Fail("Unknown objective");
			}
			Dictionary<string, object> campaign = defs.ById("campaign_defines", call.Int("campaign_id"));
			List<object> statuses = V.List(V.Get(call.User.Details, "objectives"));
			foreach (Dictionary<string, object> requirement in V.Dicts(V.Get(campaign, "requirements")).Concat(V.Dicts(V.Get(objective, "requirements"))))
			{
				if (V.Str(V.Get(requirement, "requirement")) == "objective_complete")
				{
					Dictionary<string, object> status = V.Find(statuses, "objective_id", V.Long(V.Get(requirement, "objective_id")));
					if (status == null || V.Int(V.Get(status, "complete")) <= 0)
					{
						return Fail("That objective is not unlocked yet");
					}
				}
			}
			call.User.Details["current_objective_id"] = call.Int("objective_id");
			call.User.Details["objective_completed"] = false;
			Dictionary<string, object> reply = Ok();
			reply["actions"] = new List<object>();
			return reply;
		}

		private Dictionary<string, object> SetDetail(Call call, string key, object value)
		{
			call.User.Details[key] = value;
			return Ok();
		}

		private Dictionary<string, object> SubmitNewsletterEmail(Call call)
		{
			string email = call.Str("email").Trim();
			int at = email.IndexOf('@');
			if (at <= 0 || email.IndexOf('.', at) < 0)
			{
				return Fail("Please enter a valid email address");
			}
			call.User.NewsletterEmail = email;
			call.User.Details["signed_up_for_newsletter"] = true;
			return Ok();
		}

		/// <summary>
		/// One page (1-based) of the user's play history, newest first.
		/// </summary>
		private Dictionary<string, object> GetPlayHistory(Call call)
		{
			int page = Math.Max(1, call.Int("page", 1));
			List<object> entries = new List<object>();
			List<Dictionary<string, object>> history = call.User.History;
			for (int i = history.Count - 1 - (page - 1) * PlayHistoryPageSize, n = 0; i >= 0 && n < PlayHistoryPageSize; i--, n++)
			{
				entries.Add(history[i]);
			}
			Dictionary<string, object> reply = Ok();
			reply["entries"] = entries;
			return reply;
		}

		private Dictionary<string, object> ReportException(Call call)
		{
			Console.Error.WriteLine("GameServer: client reported an exception:\n" + call.Str("exception"));
			return Ok();
		}
	}
}
