/*
 * Tracks achievement progress for one user by keeping each achievement's current stat value,
 * unlocking an achievement once its comparison against the required value passes, then firing an
 * unlock event and adding the achievement's effect to the active campaign. ReadData builds a
 * stat-name index once and clears progress. InitActive seeds and checks every achievement, then
 * subscribes to stat changes until ResetActive unsubscribes. Achievements keyed on the
 * "AchievementsUnlocked" stat are checked only after all others.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Engine.Utilities;
using UnityEngine;
using CrusadersGame.Effects;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using Engine.Core;
using CrusadersGame.GameScreen.VisualEffects;

namespace CrusadersGame.User
{
	public class UserAchievementHandler : UserDataHandler
	{
		public UserAchievementHandler(UserData userData) : base(userData) { }

		protected Dictionary<int, double> userValues = new Dictionary<int, double>();
		protected HashSet<int> unlockedAchievements = new HashSet<int>();
		public HashSet<int> UnlockedAchievements { get { return unlockedAchievements; } }
		public int NumUnlockedAchievements { get { return unlockedAchievements.Count; } }

		//Key: stat name, value: list of achievement ids that use this stat name
		protected Dictionary<string, List<int>> achievementsByStat;

		public override void ReadData(Dictionary<string, object> data)
		{
			// The index comes from static defines, so it is built on the first read and reused;
			// several achievements may share one stat name.
			if (achievementsByStat == null)
			{
				achievementsByStat = new Dictionary<string, List<int>>();
				foreach (AchievementDef def in CrusadersGameDataSet.Instance.AchievementDefines.Values)
				{
					if (!achievementsByStat.ContainsKey(def.AchievementStatName))
						achievementsByStat.Add(def.AchievementStatName, new List<int>());
					achievementsByStat[def.AchievementStatName].Add(def.ID);
				}
			}

			userValues.Clear();
			unlockedAchievements.Clear();
		}

		public override void InitActive(CrusadersGame.GameScreen.CrusadersGameController controller)
		{
			// Cleared first because Add below throws if an id is already present.
			userValues.Clear();

			//Sanity check - set AchievementsUnlocked first
			List<AchievementDef> achievementsUnlocked = new List<AchievementDef>();
			foreach (AchievementDef def in CrusadersGameDataSet.Instance.AchievementDefines.Values)
			{
				if (def.AchievementStatName == "AchievementsUnlocked")
					achievementsUnlocked.Add(def);
				else
				{
					userValues.Add(def.ID, parentUser.StatHandler.GetStatValue(def.AchievementStatName));
					CheckAchievementUnlocked(def);
				}
			}
			foreach (AchievementDef def in achievementsUnlocked)
			{
				userValues.Add(def.ID, parentUser.StatHandler.GetStatValue(def.AchievementStatName));
				CheckAchievementUnlocked(def);
			}

			parentUser.ActiveCampaignData.EventDispatcher.StatChanged += StatChanged;
		}

		public override void ResetActive(CrusadersGame.GameScreen.CrusadersGameController controller)
		{
			parentUser.ActiveCampaignData.EventDispatcher.StatChanged -= StatChanged;
		}

		/// <summary>
		/// Stats with no achievement are ignored; values of already unlocked achievements are still
		/// refreshed so GetUserAchievementValue stays current.
		/// </summary>
		protected void StatChanged(CrusadersGame.GameScreen.ActiveCampaignData campaignData, string statName)
		{
			if (achievementsByStat.ContainsKey(statName))
			{
				double newValue = parentUser.StatHandler.GetStatValue(statName);
				foreach (int id in achievementsByStat[statName])
				{
					userValues[id] = newValue;
					if (!unlockedAchievements.Contains(id))
					{
						AchievementDef def = CrusadersGameDataSet.Instance.GetAchievementDefByID(id);
						CheckAchievementUnlocked(def);
					}
				}
			}
		}

		public double GetUserAchievementValue(int id)
		{
			// Ids with no tracked value, such as before InitActive, read as 0.
			return userValues.ContainsKey(id) ? userValues[id] : 0;
		}

		protected void CheckAchievementUnlocked(AchievementDef def)
		{
			// Skips achievements not seeded yet and those already unlocked, so the unlock event
			// and effect happen once per id.
			if (!userValues.ContainsKey(def.ID))
				return;

			if (unlockedAchievements.Contains(def.ID))
				return;

			//Check if we've surpassed the value for this achievement
			bool unlocked = false;
			double userValue = userValues[def.ID];
			// With a required value of 100, GreaterThanOrEqual unlocks at 100, Equal only at
			// exactly 100, and LessThan at anything below 100; any other comparison leaves the
			// achievement locked.
			switch (def.Comparison)
			{
				case AchievementDef.AchievementComparison.LessThan:
					unlocked = userValue < def.RequiredAchievementValue;
					break;
				case AchievementDef.AchievementComparison.Equal:
					unlocked = userValue == def.RequiredAchievementValue;
					break;
				case AchievementDef.AchievementComparison.GreaterThanOrEqual:
					unlocked = userValue >= def.RequiredAchievementValue;
					break;
			}

			if (unlocked)
			{
				unlockedAchievements.Add(def.ID);
				parentUser.ActiveCampaignData.EventDispatcher.FireAchievementUnlocked(def);

				//Add this achievement's effect
				Effect effect = new Effect(def, def.EffectString);
				parentUser.ActiveCampaignData.AddEffect(effect, parentUser.ActiveCampaignData);
			}
		}

		public bool IsAchievementUnlocked(int id)
		{
			return unlockedAchievements.Contains(id);
		}

		public static void ReportSocialAchievement(string key)
		{
			// Progress 100 is reported as complete; the callback ignores the result.
			Social.ReportProgress(key, 100, (bool success) => { });
		}

		public static void ReportSocialLeaderboard(string key, long amount)
		{
			Social.ReportScore(amount, key, (bool success) => { });
		}
	}
}
