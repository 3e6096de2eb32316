/*
 * Holds a daily quest's definition, read from a string-keyed dictionary, and a separate per-user
 * list of QuestGoal entries that track progress. NewUserData builds fresh goals from Goals.
 * ReadUserData restores saved progress and falls back to NewUserData when the saved goal count
 * differs from Goals. GetSaveObject writes the same shape back out. Progress, ProgressRequired and
 * Complete sum over UserGoals, and GoalText builds one localized line per goal. ReadData must fill
 * Goals before either user-data method runs, and UserGoals must be set before the summing
 * properties or GoalText are used.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Engine.Data;
using Engine.Utilities;
using CrusadersGame.User;
using CrusadersGame.Abilities;

namespace CrusadersGame.Defs
{
	public class DailyQuestDef : DataDef
	{
		public string Name;
		public string Description;
		public int GraphicID;
		/// <summary>
		/// Goals and Rewards stay as raw dictionaries; NewUserData reads the "goal" and "amount"
		/// keys from each goal entry.
		/// </summary>
		public List<Dictionary<string, object>> Goals;
		public List<Dictionary<string, object>> Rewards;

		/// <summary>
		/// Per-user state, null until NewUserData or ReadUserData runs; the summing properties and
		/// GoalText read it.
		/// </summary>
		public List<QuestGoal> UserGoals;

		public DailyQuestDef() : base(null)
        {
        }

        public DailyQuestDef(Dictionary<string, object> readFrom) : base(null)
        {
            if (readFrom != null) {
            	ReadData(readFrom);
            }
        }

        /// <summary>
        /// Each key is read only when present, so a missing key leaves that field at its current
        /// value instead of overwriting it.
        /// </summary>
        public override void ReadData(Dictionary<string, object> details)
        {
			if (details.ContainsKey("id")) {
            	ID = SafeRead.Int(details, "id");
			}
            if (details.ContainsKey("name")) {
				Name = SafeRead.GetString(details, "name");
			}
			if (details.ContainsKey("description")) {
				Description = SafeRead.GetString(details, "description");
			}
			if (details.ContainsKey("graphic_id")) {
				GraphicID = SafeRead.Int(details, "graphic_id");
			}
			if (details.ContainsKey("goals")) {
            	Goals = SafeRead.ListDictStrObj(details, "goals");
			}
			if (details.ContainsKey("rewards")) {
				Rewards = SafeRead.ListDictStrObj(details, "rewards");
			}
        }

		/// <summary>
		/// Goals and Rewards are assigned by reference, so the copy shares those lists with this
		/// instance. UserGoals is not copied, so the copy needs NewUserData or ReadUserData before
		/// its progress is read.
		/// </summary>
		public DailyQuestDef Copy()
		{
			DailyQuestDef ret = new DailyQuestDef();

			ret.ID = ID;
			ret.Name = Name;
			ret.Description = Description;
			ret.GraphicID = GraphicID;
			ret.Goals = Goals;
			ret.Rewards = Rewards;

			return ret;
		}

		public void NewUserData()
		{
			UserGoals = new List<QuestGoal>();
			// Builds one QuestGoal per definition goal, in the same order, each starting at zero
			// progress.
			foreach (Dictionary<string, object> curGoal in Goals) {
				QuestGoal userGoal = new QuestGoal();
				userGoal.Goal = SafeRead.GetString(curGoal, "goal");
				userGoal.Amount = SafeRead.Int(curGoal, "amount");
				userGoal.Progress = 0;
				// For this goal the definition's amount is a number of hours. It is turned into
				// seconds (2 hours gives 7200) and into the gold that much idle time yields. The
				// result is floored at 1 so the goal never requires zero.
				if (userGoal.Goal == "earn_idle_hours_gold") {
					double hoursToGet = userGoal.Amount;
					double shouldGet = Math.Max(1, UserData.Instance.ComputeGoldGainedOverTime(hoursToGet * 3600, true));
					userGoal.Amount = shouldGet;
				}
				UserGoals.Add(userGoal);
			}
		}

		public void ReadUserData(Dictionary<string, object> details)
		{
			List<Dictionary<string, object>> progressDetails = SafeRead.ListDictStrObj(details, "progress");
			// Only the counts are compared. Saved entries are kept when the count matches, even if
			// the goal keys differ.
			if (progressDetails.Count != Goals.Count) {
				// The quest's goals changed, so generate a new user dataset
				NewUserData();
				return;
			}
			UserGoals = new List<QuestGoal>();
			if (progressDetails != null) {
				for (int i = 0; i < progressDetails.Count; i++) {
					// Each saved entry carries its own goal key and amount, so an amount fixed
					// when the quest was created, such as the idle gold target, is restored rather
					// than recomputed.
					QuestGoal userGoal = new QuestGoal(progressDetails[i]);
					UserGoals.Add(userGoal);
				}
			}
		}

		/// <summary>
		/// Produces the quest_id and progress shape whose "progress" list ReadUserData reads back.
		/// </summary>
		public Dictionary<string, object> GetSaveObject()
		{
			Dictionary<string, object> questSave = new Dictionary<string, object>();
			List<Dictionary<string, object>> goalsSave = new List<Dictionary<string, object>>();
			foreach (QuestGoal goal in UserGoals) {
				goalsSave.Add(goal.GetSaveObject());
			}
			questSave.Add("quest_id", ID);
			questSave.Add("progress", goalsSave);
			return questSave;
		}

		/// <summary>
		/// One goal's key, its current progress and the amount required, held as doubles so large
		/// gold targets fit.
		/// </summary>
		public class QuestGoal
		{
			public string Goal;
			public double Progress;
			public double Amount;

			public QuestGoal()
			{
			}

			/// <summary>
			/// Restores a goal from a saved entry or a progress entry.
			/// </summary>
			public QuestGoal(Dictionary<string, object> data)
			{
				Goal = SafeRead.GetString(data, "goal");
				// fresh claimed quests may not have progress set.
				if (data.ContainsKey("progress")) {
					Progress = SafeRead.Double(data, "progress");
				} else {
					Progress = 0;
				}
				Amount = SafeRead.Double(data, "amount");
			}

			public Dictionary<string, object> GetSaveObject()
			{
				Dictionary<string, object> goalSave = new Dictionary<string, object>();
				goalSave.Add("goal", Goal);
				goalSave.Add("progress", Progress);
				goalSave.Add("amount", Amount);
				return goalSave;
			}
		}

		/// <summary>
		/// Compares summed progress with summed amounts across all goals, not goal by goal. For
		/// example, goals of 5 and 3 with progress 8 and 0 give 8 &gt;= 8, so the quest counts as
		/// complete.
		/// </summary>
		public bool Complete
		{
			get {
				return (Progress >= ProgressRequired);
			}
		}

		public double ProgressRequired
		{
			get {
				double needed = 0;
				for (int i = 0; i < UserGoals.Count; i++) {
					needed += UserGoals[i].Amount;
				}
				// Floored at 1, so a quest with no goals or with all-zero amounts still needs at
				// least 1 progress to complete.
				return Math.Max(1, needed);
			}
		}

		public double Progress
		{
			get {
				double progress = 0;
				for (int i = 0; i < UserGoals.Count; i++) {
					progress += UserGoals[i].Progress;
				}
				return progress;
			}
		}

		/// <summary>
		/// Returns the number after the prefix; "use_ability_12" with prefix "use_ability_" gives
		/// 12.
		/// </summary>
		protected int? StartsWithStringThenID(string goal, string str)
		{
			// A goal shorter than the prefix does not match and gives null.
			// int.Parse throws when the rest is not a whole number.
			if (goal.StartsWith(str, StringComparison.Ordinal)) {
                return int.Parse(goal.Substring(str.Length));
            }
            return null;
		}

		/// <summary>
		/// Maps a goal key to a localized template and fills $(amount) with the formatted number.
		/// It uses the singular word only when the amount is exactly 1 and the plural word
		/// otherwise. A key that matches nothing gives an empty string.
		/// </summary>
		protected string GetGoalDescription(string goal, double amount)
		{
			string commaSeparatedNumber = Utils.FormatBigNumber(amount);
			CrusadersGameDataSet defs = CrusadersGameDataSet.Instance;
			string desc;
			if (goal == "click_times") {
				desc = defs.GetTextDefineByKey("daily_quest_click_times_goal");
				desc = desc.Replace("$(amount)", commaSeparatedNumber);
				if (amount == 1) {
					desc = desc.Replace("$(times_word)", defs.GetTextDefineByKey("daily_quest_word_times_singular"));
				} else {
					desc = desc.Replace("$(times_word)", defs.GetTextDefineByKey("daily_quest_word_times_plural"));
				}
				return desc;
			} else if (goal == "use_buff") {
				desc = defs.GetTextDefineByKey("daily_quest_use_buff_goal");
				desc = desc.Replace("$(amount)", commaSeparatedNumber);
				if (amount == 1) {
					desc = desc.Replace("$(buffs_word)", defs.GetTextDefineByKey("daily_quest_word_buffs_singular"));
					desc = desc.Replace("$(warps_word)", defs.GetTextDefineByKey("daily_quest_word_warps_singular"));
				} else {
					desc = desc.Replace("$(buffs_word)", defs.GetTextDefineByKey("daily_quest_word_buffs_plural"));
					desc = desc.Replace("$(warps_word)", defs.GetTextDefineByKey("daily_quest_word_warps_plural"));
				}
				return desc;
			} else if (goal == "kill_monster") {
				desc = defs.GetTextDefineByKey("daily_quest_kill_monster_goal");
				desc = desc.Replace("$(amount)", commaSeparatedNumber);
				if (amount == 1) {
					desc = desc.Replace("$(monsters_word)", defs.GetTextDefineByKey("daily_quest_word_monsters_singular"));
				} else {
					desc = desc.Replace("$(monsters_word)", defs.GetTextDefineByKey("daily_quest_word_monsters_plural"));
				}
				return desc;
			} else if (goal == "kill_boss") {
				desc = defs.GetTextDefineByKey("daily_quest_kill_boss_goal");
				desc = desc.Replace("$(amount)", commaSeparatedNumber);
				if (amount == 1) {
					desc = desc.Replace("$(bosses_word)", defs.GetTextDefineByKey("daily_quest_word_bosses_singular"));
				} else {
					desc = desc.Replace("$(bosses_word)", defs.GetTextDefineByKey("daily_quest_word_bosses_plural"));
				}
				return desc;
			} else if (goal == "unlock_area") {
				desc = defs.GetTextDefineByKey("daily_quest_unlock_area_goal");
				desc = desc.Replace("$(amount)", commaSeparatedNumber);
				if (amount == 1) {
					desc = desc.Replace("$(areas_word)", defs.GetTextDefineByKey("daily_quest_word_areas_singular"));
				} else {
					desc = desc.Replace("$(areas_word)", defs.GetTextDefineByKey("daily_quest_word_areas_plural"));
				}
				return desc;
			} else if (goal == "earn_idle_hours_gold") {
				desc = defs.GetTextDefineByKey("daily_quest_earn_idle_hours_gold_goal");
				desc = desc.Replace("$(amount)", commaSeparatedNumber);
				return desc;
			} else if (goal == "open_chest") {
				desc = defs.GetTextDefineByKey("daily_quest_open_chest_goal");
				desc = desc.Replace("$(amount)", commaSeparatedNumber);
				if (amount == 1) {
					desc = desc.Replace("$(chests_word)", defs.GetTextDefineByKey("daily_quest_word_chests_singular"));
				} else {
					desc = desc.Replace("$(chests_word)", defs.GetTextDefineByKey("daily_quest_word_chests_plural"));
				}
				return desc;
			} else if (goal == "reset") {
				desc = defs.GetTextDefineByKey("daily_quest_reset_goal");
				desc = desc.Replace("$(amount)", commaSeparatedNumber);
				if (amount == 1) {
					desc = desc.Replace("$(times_word)", defs.GetTextDefineByKey("daily_quest_word_times_singular"));
				} else {
					desc = desc.Replace("$(times_word)", defs.GetTextDefineByKey("daily_quest_word_times_plural"));
				}
			    // A reset goal with an amount of 1 returns fixed English text in place of the
			    // filled template.
			    if (amount == 1) {
			    	return "Reset the World!";
			    } else {
					return desc;
			    }
			}
			// Prefixed goals are tried only after every fixed key has failed. The number after the
			// prefix is looked up to get the ability's name.
			int? tryAbility = StartsWithStringThenID(goal, "use_ability_");
            if (tryAbility != null) {
				desc = defs.GetTextDefineByKey("daily_quest_use_ability_goal");
				desc = desc.Replace("$(name)", CrusadersGameDataSet.Instance.GetAbilityDefByID((int)tryAbility).Name);
				desc = desc.Replace("$(amount)", commaSeparatedNumber);
				if (amount == 1) {
					desc = desc.Replace("$(times_word)", defs.GetTextDefineByKey("daily_quest_word_times_singular"));
				} else {
					desc = desc.Replace("$(times_word)", defs.GetTextDefineByKey("daily_quest_word_times_plural"));
				}
				return desc;
			}
			// Same pattern as abilities, but the number after the prefix selects a hero by ID for
			// $(name).
			int? tryHero = StartsWithStringThenID(goal, "level_hero_");
            if (tryHero != null) {
				desc = defs.GetTextDefineByKey("daily_quest_level_hero_goal");
				desc = desc.Replace("$(name)", CrusadersGameDataSet.Instance.GetHeroDefByID((int)tryHero).Name);
				desc = desc.Replace("$(amount)", commaSeparatedNumber);
				if (amount == 1) {
					desc = desc.Replace("$(times_word)", defs.GetTextDefineByKey("daily_quest_word_times_singular"));
				} else {
					desc = desc.Replace("$(times_word)", defs.GetTextDefineByKey("daily_quest_word_times_plural"));
				}
				return desc;
			}
			return string.Empty;
		}

		/// <summary>
		/// Joins one description per goal with newlines and adds no trailing newline. It is empty
		/// when there are no goals.
		/// </summary>
		public string GoalText
		{
			get {
				string text = string.Empty;
				string separator = string.Empty;
				foreach (QuestGoal goal in UserGoals) {
					text = text + separator + GetGoalDescription(goal.Goal, goal.Amount);
					separator = "\n";
				}
				return text;
			}
		}
	}
}
