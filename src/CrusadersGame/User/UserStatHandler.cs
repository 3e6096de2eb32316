/*
 * Keeps the user's named stats as doubles, adds to them from game events while a campaign runs,
 * and hands them to the save. ReadData replaces the stats from server data. SetStat is the single
 * writer: it marks the data changed, flags the user dirty and fires StatChanged. AddSaveData
 * writes the whole table only when something changed or a full save is asked for, and SaveFinished
 * clears that flag. InitActive subscribes the counters and ResetActive removes them; the active
 * flag they set also gates play-time counting in Update and the storm rider refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using CrusadersGame.Defs;
using CrusadersGame.GameScreen;
using Engine.Utilities;

namespace CrusadersGame.User
{
	/// <summary>
	/// The user's stats by name ("MonsterKills", "Resets", "storm_rider_mult", ...), read from the
	/// "stats" of the user details, counted while the game runs and written back with the saves.
	/// Every change fires the campaign's StatChanged, which achievements and the stats panel
	/// listen to. Flags such as the protips seen are stats of 0 or 1.
	/// </summary>
	public class UserStatHandler : UserDataHandler
	{
		/// <summary>
		/// Names never written read as 0 through GetStat; the int, long and uint properties
		/// truncate these doubles.
		/// </summary>
		private Dictionary<string, double> stats = new Dictionary<string, double>();
		/// <summary>
		/// Set by every SetStat and cleared by ReadData and SaveFinished; it decides whether
		/// AddSaveData writes anything.
		/// </summary>
		private bool dataChanged;
		private bool active;
		/// <summary>
		/// The fraction of a second left over from earlier frames, carried until it reaches a whole
		/// second.
		/// </summary>
		private float unsavedSeconds;
		/// <summary>
		/// Gold gained since the last whole-second tick, moved into goldBySecond on that tick.
		/// </summary>
		private double goldThisSecond;
		/// <summary>
		/// Gold per second for at most the last 60 ticks, oldest first.
		/// </summary>
		private Queue<double> goldBySecond = new Queue<double>();

		/// <summary>
		/// Ads watched since the last save, kept apart from the lasting "AdsWatched" stat and
		/// cleared by SaveFinished.
		/// </summary>
		private int adsWatched;
		private uint lastAdWatchTime;

		public UserStatHandler(UserData parentUser) : base(parentUser) { }

		#region Named stats

		public int Resets { get { return (int)GetStat("Resets"); } }
		public long SecondsPlayed { get { return (long)GetStat("SecondsPlayed"); } }
		public long SecondsSinceReset { get { return (long)GetStat("SecondsSinceReset"); } }
		public long MonsterKills { get { return (long)GetStat("MonsterKills"); } }
		public long NormalChestsOpened { get { return (long)GetStat("NormalChestsOpened"); } }
		public int RareChestsOpened { get { return (int)GetStat("RareChestsOpened"); } }
		public int TreasureChestsOpened { get { return (int)GetStat("TreasureChestsOpened"); } }
		public int HeroUpgradesPurchasedThisReset { get { return (int)GetStat("HeroUpgradesPurchasedThisReset"); } }
		public int HighestAreaCompletedEver { get { return (int)GetStat("HighestAreaCompletedEver"); } }
		public int HighestAreaCompletedOverAllCampaigns { get { return (int)GetStat("HighestAreaCompletedOverAllCampaigns"); } }
		public double HighestGoldHoarded { get { return GetStat("HighestGoldHoarded"); } }
		public int RecoveriesNormal { get { return (int)GetStat("RecoveriesNormal"); } }
		public int BossDefeatsOnHighestLevel { get { return (int)GetStat("BossDefeatsOnHighestLevel"); } }
		public int WipesThisReset { get { return (int)GetStat("WipesThisReset"); } }
		public int EscortDeathsThisReset { get { return (int)GetStat("EscortDeathsThisReset"); } }
		public uint LastAbandonTime { get { return (uint)GetStat("LastAbandonTime"); } }
		public double StormRiderMult { get { return GetStat("storm_rider_mult"); } }
		public double StormRiderGoldBonusMult { get { return GetStat("storm_rider_gold_bonus_mult"); } }

		/// <summary>
		/// Unlike AreaCompleted, which only raises this stat, the setter can also lower it.
		/// </summary>
		public int HighestAreaCompletedEverThisCampaign
		{
			get { return (int)GetStat("HighestAreaCompletedEverThisCampaign"); }
			set { SetStat("HighestAreaCompletedEverThisCampaign", value); }
		}

		public uint LastChooseObjectiveTime
		{
			get { return (uint)GetStat("LastChooseObjectiveTime"); }
			set { SetStat("LastChooseObjectiveTime", value); }
		}

		public int RareChestsBoughtPremium
		{
			get { return (int)GetStat("RareChestsBoughtPremium"); }
			set { SetStat("RareChestsBoughtPremium", value); }
		}

		public int RareGenericChestsBoughtPremium
		{
			get { return (int)GetStat("RareGenericChestsBoughtPremium"); }
			set { SetStat("RareGenericChestsBoughtPremium", value); }
		}

		/// <summary>
		/// These flags are stored as 1 or 0, and any nonzero stored value reads as true.
		/// </summary>
		public bool ObjectivePreviouslyCompleted
		{
			get { return GetStat("ObjectivePreviouslyCompleted") != 0; }
			set { SetStat("ObjectivePreviouslyCompleted", value ? 1 : 0); }
		}

		public bool AbilityBarShown
		{
			get { return GetStat("AbilityBarShown") != 0; }
			set { SetStat("AbilityBarShown", value ? 1 : 0); }
		}

		public bool AdBonusProtipSeen
		{
			get { return GetStat("AdBonusProtipSeen") != 0; }
			set { SetStat("AdBonusProtipSeen", value ? 1 : 0); }
		}

		public bool BuffInventoryShown
		{
			get { return GetStat("BuffInventoryShown") != 0; }
			set { SetStat("BuffInventoryShown", value ? 1 : 0); }
		}

		public bool ForcedTutorialDone
		{
			get { return GetStat("ForcedTutorialDone") != 0; }
			set { SetStat("ForcedTutorialDone", value ? 1 : 0); }
		}

		public bool MobileRateUsProtipSeen
		{
			get { return GetStat("MobileRateUsProtipSeen") != 0; }
			set { SetStat("MobileRateUsProtipSeen", value ? 1 : 0); }
		}

		public bool SwappingProtipSeen
		{
			get { return GetStat("SwappingProtipSeen") != 0; }
			set { SetStat("SwappingProtipSeen", value ? 1 : 0); }
		}

		public bool WalkAwayProtipSeen
		{
			get { return GetStat("WalkAwayProtipSeen") != 0; }
			set { SetStat("WalkAwayProtipSeen", value ? 1 : 0); }
		}

		/// <summary>
		/// When this device first ran the game (seconds); kept on the device, not with the user.
		/// </summary>
		public uint LocalDeviceInstallTime
		{
			get
			{
				// Only the first read on a device writes the value; it is stored as an int for
				// PlayerPrefs and read back as uint.
				if (!PlayerPrefs.HasKey("LocalDeviceInstallTime"))
				{
					PlayerPrefs.SetInt("LocalDeviceInstallTime", (int)Utils.NowTime());
					PlayerPrefs.Save();
				}
				return (uint)PlayerPrefs.GetInt("LocalDeviceInstallTime");
			}
		}

		public int NumHeroesBenched
		{
			// Counted from the live hero list each time, not from a stored stat.
			get { return parentUser.HeroHandler.Heroes.Count(hero => hero.Owned && hero.Benched); }
		}

		public int CountHeroLevels()
		{
			return parentUser.HeroHandler.Heroes.Where(hero => hero.Owned).Sum(hero => hero.Level);
		}

		public int GetChestsOpenedByType(int chestTypeID)
		{
			// The stat name is built from the id, so chest type 3 reads "ChestsOpenedByType_3".
			return (int)GetStat("ChestsOpenedByType_" + chestTypeID);
		}

		#endregion

		/// <summary>
		/// A stat by name; stats never counted give 0. Hero levels, benched heroes and
		/// achievements unlocked are counted from the live data.
		/// </summary>
		public double GetStatValue(string statName)
		{
			// These three names are computed from live data and win over any stored stat with the
			// same name.
			switch (statName)
			{
				case "TotalHeroLevels":
					return CountHeroLevels();
				case "NumHeroesBenched":
					return NumHeroesBenched;
				case "AchievementsUnlocked":
					return parentUser.AchievementHandler.NumUnlockedAchievements;
			}
			return GetStat(statName);
		}

		private double GetStat(string statName)
		{
			// Unknown names give 0 instead of throwing, so counters can start from nothing.
			return stats.ContainsKey(statName) ? stats[statName] : 0;
		}

		private void SetStat(string statName, double value)
		{
			// The value is stored before StatChanged fires, so listeners that read it back see the
			// new value.
			stats[statName] = value;
			dataChanged = true;
			parentUser.isDirty = true;
			parentUser.ActiveCampaignData.EventDispatcher.FireStatChanged(statName);

			// The storm rider refresh runs only after InitActive; before that, changes to these
			// two stats are only stored.
			if (active && (statName == "storm_rider_mult" || statName == "storm_rider_gold_bonus_mult"))
			{
				parentUser.AbilityHandler.UpdateStormRider();
			}
		}

		private void AddToStat(string statName, double amount)
		{
			// For example, "Clicks" at 41 plus 1 is stored as 42 and fires one StatChanged.
			SetStat(statName, GetStat(statName) + amount);
		}

		private void RaiseStat(string statName, double value)
		{
			// Only a strictly higher value is written; an equal or lower one changes nothing and
			// fires no event.
			if (value > GetStat(statName))
			{
				SetStat(statName, value);
			}
		}

		/// <summary>
		/// A stat the server changed ("update_stat" action).
		/// </summary>
		public void UpdateStatByStatKey(string statName, object value)
		{
			SetStat(statName, Convert.ToDouble(value));
		}

		/// <summary>
		/// Stats the server changed ("update_stats" action).
		/// </summary>
		public void UpdateStatsByStatKey(Dictionary<string, object> newStats)
		{
			foreach (KeyValuePair<string, object> stat in newStats)
			{
				UpdateStatByStatKey(stat.Key, stat.Value);
			}
		}

		/// <summary>
		/// Called when the current objective's status was checked; a completed objective stays
		/// counted as completed for the rest of the run.
		/// </summary>
		public void ObjectiveStatusUpdated()
		{
			// The flag is written only on its first change, so later checks fire no further
			// StatChanged.
			if (parentUser.ObjectiveHandler.ObjectiveCompletedLocal && !ObjectivePreviouslyCompleted)
			{
				ObjectivePreviouslyCompleted = true;
			}
		}

		public void RecordAdWatched()
		{
			// Both the session count and the lasting stat go up; only the session count is sent by
			// GetAdWatchSaveData.
			adsWatched++;
			lastAdWatchTime = parentUser.ServerReferenceTime;
			AddToStat("AdsWatched", 1);
		}

		/// <summary>
		/// The ads watched since the last save, or null when none were.
		/// </summary>
		public Dictionary<string, object> GetAdWatchSaveData()
		{
			// Null lets the save skip the ad entry entirely.
			if (adsWatched == 0)
			{
				return null;
			}

			Dictionary<string, object> data = new Dictionary<string, object>();
			data["ads_watched"] = adsWatched;
			data["last_ad_watch_time"] = lastAdWatchTime;
			return data;
		}

		#region Data Saving and Reading

		public override void ReadData(Dictionary<string, object> data)
		{
			// Without a "stats" entry, the stats already held are kept; with one, they are
			// replaced entirely.
			if (!data.ContainsKey("stats"))
			{
				return;
			}

			Dictionary<string, object> statData = SafeRead.DictStrObj(data, "stats");
			stats.Clear();
			foreach (KeyValuePair<string, object> stat in statData)
			{
				stats[stat.Key] = Convert.ToDouble(stat.Value);
			}
			// Freshly read data counts as saved, so the next incremental save does not send it
			// back.
			dataChanged = false;
		}

		public override void AddSaveData(Dictionary<string, object> allData, bool includeAllData = false)
		{
			// Incremental saves skip the stats when nothing changed; includeAllData always sends
			// them.
			if (!includeAllData && !dataChanged)
			{
				return;
			}

			Dictionary<string, object> statData = new Dictionary<string, object>();
			foreach (KeyValuePair<string, double> stat in stats)
			{
				statData[stat.Key] = stat.Value;
			}
			// Dictionary.Add throws if allData already holds "stats", so no other writer may add
			// that key.
			allData.Add("stats", statData);
		}

		public override void SaveFinished(Dictionary<string, object> details)
		{
			// lastAdWatchTime is kept, and the next ad overwrites it.
			dataChanged = false;
			adsWatched = 0;
		}

		#endregion

		#region Counting

		public override void InitActive(CrusadersGameController controller)
		{
			// Each += here has a matching -= in ResetActive, so the two calls are expected to
			// alternate.
			ActiveCampaignEventDispatcher dispatcher = parentUser.ActiveCampaignData.EventDispatcher;
			dispatcher.MonsterKilled += MonsterKilled;
			dispatcher.MonsterClicked += MonsterClicked;
			dispatcher.GoldGained += GoldGained;
			dispatcher.GoldChanged += GoldChanged;
			dispatcher.UpgradePurchased += UpgradePurchased;
			dispatcher.AreaCompleted += AreaCompleted;
			dispatcher.AreaFailed += AreaFailed;
			dispatcher.HeroKilled += HeroKilled;
			dispatcher.AchievementUnlocked += AchievementUnlocked;
			parentUser.EventDispatcher.NormalChestOpened += NormalChestOpened;
			parentUser.EventDispatcher.RareChestOpened += RareChestOpened;
			active = true;
		}

		public override void ResetActive(CrusadersGameController controller)
		{
			ActiveCampaignEventDispatcher dispatcher = parentUser.ActiveCampaignData.EventDispatcher;
			dispatcher.MonsterKilled -= MonsterKilled;
			dispatcher.MonsterClicked -= MonsterClicked;
			dispatcher.GoldGained -= GoldGained;
			dispatcher.GoldChanged -= GoldChanged;
			dispatcher.UpgradePurchased -= UpgradePurchased;
			dispatcher.AreaCompleted -= AreaCompleted;
			dispatcher.AreaFailed -= AreaFailed;
			dispatcher.HeroKilled -= HeroKilled;
			dispatcher.AchievementUnlocked -= AchievementUnlocked;
			parentUser.EventDispatcher.NormalChestOpened -= NormalChestOpened;
			parentUser.EventDispatcher.RareChestOpened -= RareChestOpened;
			active = false;
		}

		/// <summary>
		/// Play time is counted in whole seconds while the game runs and is not paused.
		/// </summary>
		public override void Update(float timeElapsed, bool isPaused)
		{
			// While paused or inactive, no time is added and the leftover fraction in
			// unsavedSeconds is kept.
			if (!active || isPaused)
			{
				return;
			}

			unsavedSeconds += timeElapsed;
			if (unsavedSeconds >= 1)
			{
				// For example, 0.7 left over plus a 1.6 second frame gives 2.3, so 2 seconds are
				// counted and 0.3 is carried.
				int seconds = (int)Math.Floor(unsavedSeconds);
				unsavedSeconds -= seconds;
				AddToStat("SecondsPlayed", seconds);
				AddToStat("SecondsSinceReset", seconds);
				UpdateGoldGainedInLastMinute(seconds);
			}
		}

		/// <summary>
		/// Gold gained in the last 60 seconds, kept a second at a time; the estimate scales the
		/// seconds counted so far up to a minute. Each stats panel row refreshes when the estimate
		/// changes, so the panel follows play once a second.
		/// </summary>
		private void UpdateGoldGainedInLastMinute(int seconds)
		{
			for (int i = 0; i < seconds; i++)
			{
				// The gold is put in the first new slot and the other whole seconds of a long
				// frame get 0: 3 seconds with 50 gold queue 50, 0, 0.
				goldBySecond.Enqueue(i == 0 ? goldThisSecond : 0);
			}
			goldThisSecond = 0;
			// Trims to the 60 newest seconds, so the sum covers at most one minute.
			while (goldBySecond.Count > 60)
			{
				goldBySecond.Dequeue();
			}
			double lastMinute = goldBySecond.Sum();
			SetStat("GoldGainedInLastMinute", lastMinute);
			// Count is at least 1 here because every tick enqueues at least one slot; for example,
			// 200 gold over 10 counted seconds gives 200 * 60 / 10 = 1200.
			SetStat("GoldGainedInLastMinuteEstimate", lastMinute * 60 / goldBySecond.Count);
		}

		private void MonsterKilled(ActiveCampaignData e, MonsterDef monster, Monster.MonsterDamageType damageType)
		{
			AddToStat("MonsterKills", 1);
			// A boss kill adds to both MonsterKills and BossKills.
			if (monster.Boss)
			{
				AddToStat("BossKills", 1);
			}
		}

		private void MonsterClicked(ActiveCampaignData e, MonsterDef monster)
		{
			AddToStat("Clicks", 1);
		}

		/// <summary>
		/// Gold spent comes through here as a negative amount and is not counted.
		/// </summary>
		private void GoldGained(ActiveCampaignData e, double amount, bool gainedAtCurrentTime)
		{
			// Zero amounts are also skipped, so they fire no StatChanged.
			if (amount <= 0)
			{
				return;
			}
			goldThisSecond += amount;
			AddToStat("GoldGained", amount);
			AddToStat("GoldGainedAcrossAllResets", amount);
		}

		private void GoldChanged(ActiveCampaignData e, double gold)
		{
			// Both stats follow the same gold value and are only ever raised.
			RaiseStat("HighestGoldHoarded", gold);
			RaiseStat("HighestGoldHoardedEver", gold);
		}

		private void UpgradePurchased(ActiveCampaignData e, UpgradeDef upgrade)
		{
			AddToStat("HeroUpgradesPurchasedThisReset", 1);
			AddToStat("TotalHeroUpgradesPurchasedAcrossAllResets", 1);
		}

		private void AreaCompleted(ActiveCampaignData e, AreaLevel area, int unlockedLevels)
		{
			// All three highest-area stats are raised by the same completed level, each only if it
			// is higher.
			RaiseStat("HighestAreaCompletedEver", area.Level);
			RaiseStat("HighestAreaCompletedEverThisCampaign", area.Level);
			RaiseStat("HighestAreaCompletedOverAllCampaigns", area.Level);
		}

		private void AreaFailed(ActiveCampaignData e, AreaLevel area)
		{
			AddToStat("TotalDefeats", 1);
			// Every failure adds to TotalDefeats and to exactly one of BossDefeats or
			// NormalDefeats.
			AddToStat(area.AreaDef.IsBossArea ? "BossDefeats" : "NormalDefeats", 1);
		}

		private void HeroKilled(ActiveCampaignData e, Hero hero)
		{
			AddToStat("HeroesKilled", 1);
		}

		private void AchievementUnlocked(ActiveCampaignData e, AchievementDef achievement)
		{
			// No stat is stored here; the event makes listeners re-read "AchievementsUnlocked",
			// which GetStatValue counts live.
			parentUser.ActiveCampaignData.EventDispatcher.FireStatChanged("AchievementsUnlocked");
		}

		private void NormalChestOpened(UserData e, int amount)
		{
			// The handler adds the event's amount, so one event can count several chests.
			AddToStat("NormalChestsOpened", amount);
		}

		private void RareChestOpened(UserData e, int amount)
		{
			AddToStat("RareChestsOpened", amount);
		}

		#endregion
	}
}
