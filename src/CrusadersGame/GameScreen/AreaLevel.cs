using System;
using System.Collections.Generic;
using System.Linq;
using CrusadersGame.Defs;
using CrusadersGame.Effects;
using CrusadersGame.GameChanges;
using CrusadersGame.User;
using Engine;
using Engine.Utilities;

namespace CrusadersGame.GameScreen
{
	/// <summary>
	/// One level of the running campaign: the area it plays (AreaDef), the strength and gold of
	/// the monsters met there, and the progress of its quest. Campaign levels are built once by
	/// CampaignDef.GetAreaByLevel and keep their quest progress until the campaign is reset.
	/// </summary>
	public class AreaLevel
	{
		/// <summary>
		/// Health of an ordinary monster on level 1, before its own multiplier.
		/// </summary>
		public static readonly double BaseMonsterHealth = 10;
		/// <summary>
		/// Each level makes monsters this much tougher.
		/// </summary>
		public static readonly double MonsterHealthGrowth = 1.25;
		/// <summary>
		/// Gold a monster drops is its level's health divided by this.
		/// </summary>
		public static readonly double MonsterHealthPerGold = 10;
		/// <summary>
		/// Damage per second a monster deals to the crusader it attacks.
		/// </summary>
		public static readonly double BaseMonsterAttackDamage = 1;
		/// <summary>
		/// Seconds between waves.
		/// </summary>
		public static readonly double BaseSpawnTime = 6;
		/// <summary>
		/// A treasure monster drops this many times the gold of an ordinary one.
		/// </summary>
		public static readonly double TreasureGoldMultiplier = 10;
		/// <summary>
		/// Levels that are multiples of this hold a boss.
		/// </summary>
		public static readonly int BossLevelInterval = 5;

		private ActiveCampaignData activeCampaign;
		private AreaDef areaDef;
		private int level;
		private int area;

		private int questProgress;
		/// <summary>
		/// Quest items dropped but not picked up yet; they still count against what may drop.
		/// </summary>
		private int questLootOnGround;
		private bool questComplete;
		private bool areaCompleteFired;

		public AreaLevel(ActiveCampaignData activeCampaign, AreaDef areaDef, int level, int area)
		{
			this.activeCampaign = activeCampaign;
			this.areaDef = areaDef;
			this.level = level;
			this.area = area;
		}

		public AreaDef AreaDef
		{
			get { return areaDef; }
		}

		public int Level
		{
			get { return level; }
		}

		/// <summary>
		/// Which of the campaign's areas this level plays, counted from 1.
		/// </summary>
		public int Area
		{
			get { return area; }
		}

		public AreaLevel NextArea
		{
			get { return activeCampaign.CampaignDef == null ? null : activeCampaign.CampaignDef.GetAreaByLevel(activeCampaign, level + 1); }
		}

		public AreaLevel PreviousArea
		{
			get { return activeCampaign.CampaignDef == null ? null : activeCampaign.CampaignDef.GetAreaByLevel(activeCampaign, level - 1); }
		}

		private GameRules Rules
		{
			get { return activeCampaign.CurrentRules; }
		}

		#region Quest

		/// <summary>
		/// Levels below the highest unlocked one were completed (or sprinted past) before.
		/// </summary>
		public bool IsComplete
		{
			get { return questComplete || (level > 0 && level < activeCampaign.HighestAvailableAreaLevel); }
		}

		public int QuestAmount
		{
			get
			{
				double multiplier = Rules != null ? Rules.QuestRequirementMultiplier : 1;
				switch (areaDef.QuestType)
				{
					case AreaDef.QuestTypes.Boss:
						return 1;
					case AreaDef.QuestTypes.Tutorial:
						return Math.Max(1, areaDef.BaseQuestAmount);
					case AreaDef.QuestTypes.Kill:
						if (areaDef.BaseQuestAmount <= 0 && Rules != null)
						{
							return Rules.QuestKillGoal;
						}
						break;
				}
				return Math.Max(1, (int)Math.Round(areaDef.BaseQuestAmount * multiplier));
			}
		}

		public int QuestRemaining
		{
			get { return IsComplete ? 0 : Math.Max(0, QuestAmount - questProgress); }
		}

		/// <summary>
		/// Starts the quest over; fireEvent tells the quest display.
		/// </summary>
		public void ResetQuest(bool fireEvent)
		{
			questProgress = 0;
			questLootOnGround = 0;
			questComplete = false;

			if (fireEvent)
			{
				activeCampaign.EventDispatcher.FireAreaQuestUpdated(this);
			}
		}

		/// <summary>
		/// Marks the quest done without any events, as offline progress does.
		/// </summary>
		public void SetQuestComplete()
		{
			questProgress = QuestAmount;
			questComplete = true;
		}

		/// <summary>
		/// Adds quest progress; returns false when the quest had nothing left to do. Finishing the
		/// quest completes the level, unless waitToComplete is set because a boss chest is still
		/// being looked up (the area completes the level afterwards). The tutorial's made-up quest
		/// never completes a level.
		/// </summary>
		public bool AddQuestProgress(CrusadersGameController controller, int amount = 1, bool waitToComplete = false)
		{
			if (QuestRemaining <= 0)
			{
				return false;
			}

			questProgress = Math.Min(QuestAmount, questProgress + amount);
			questLootOnGround = Math.Max(0, questLootOnGround - amount);
			activeCampaign.EventDispatcher.FireAreaQuestUpdated(this);

			if (questProgress >= QuestAmount)
			{
				questComplete = true;
				if (!waitToComplete && areaDef.QuestType != AreaDef.QuestTypes.Tutorial)
				{
					DoAreaComplete(controller, Utils.GetTimer());
				}
			}

			return true;
		}

		/// <summary>
		/// How many of amount quest items may drop now: no more than the quest still needs, less
		/// those already lying on the ground.
		/// </summary>
		public int SpawnNextQuestLoot(int amount)
		{
			int count = Math.Max(0, Math.Min(amount, QuestRemaining - questLootOnGround));
			questLootOnGround += count;
			return count;
		}

		/// <summary>
		/// A dropped quest item was stolen and will never be picked up, so another may drop.
		/// </summary>
		public void LootStolen()
		{
			questLootOnGround = Math.Max(0, questLootOnGround - 1);
		}

		/// <summary>
		/// Completes the level: tells everyone (once) how many levels it unlocks, and with auto
		/// progress on moves the game there. completeTime is when the quest was finished, which
		/// decides whether a sprint made it in time. Returns the number of levels unlocked.
		/// </summary>
		public int DoAreaComplete(CrusadersGameController controller, long completeTime)
		{
			int unlockedLevels = 1;

			Effect sprintModeEffect = GetSprintModeEffect();
			if (sprintModeEffect != null && controller.Area != null)
			{
				double seconds = SafeRead.Double(sprintModeEffect.Data, "seconds");
				if ((completeTime - controller.Area.LastAreaStartTime) / 1000.0 <= seconds)
				{
					unlockedLevels = Math.Max(1, GetLevelsToNextBossLevel());
				}
			}

			questComplete = true;
			if (!areaCompleteFired)
			{
				areaCompleteFired = true;
				activeCampaign.EventDispatcher.FireAreaCompleted(this, unlockedLevels);
			}

			if (UserOptions.AutoProgress && activeCampaign.CurrentArea == this)
			{
				controller.SetActiveAreaByID(level + unlockedLevels);
			}

			return unlockedLevels;
		}

		/// <summary>
		/// The sprint effect that covers this level (key "sprint_mode", up to its "max_area"), or
		/// null.
		/// </summary>
		public Effect GetSprintModeEffect()
		{
			foreach (Effect effect in activeCampaign.Effects.GetEffectsByKey("sprint_mode", null))
			{
				if (level <= effect.GetDefaultComputedAmount("max_area"))
				{
					return effect;
				}
			}
			return null;
		}

		/// <summary>
		/// From level 7 the next boss level is 10, three levels on; from a boss level it is the
		/// next one.
		/// </summary>
		public int GetLevelsToNextBossLevel()
		{
			return BossLevelInterval - (level % BossLevelInterval);
		}

		#endregion

		#region Monsters

		/// <summary>
		/// Seconds between waves.
		/// </summary>
		public double SpawnTime
		{
			get { return BaseSpawnTime; }
		}

		/// <summary>
		/// Health of an ordinary monster here before its own multiplier: it grows by
		/// MonsterHealthGrowth a level, as the rules' difficulty adjustment shifts and stretches
		/// the levels.
		/// </summary>
		private double LevelHealth
		{
			get
			{
				double offset = 0;
				double growthMultiplier = 1;
				if (Rules != null)
				{
					offset = Rules.DifficultyAdjustment.Offset;
					growthMultiplier = Rules.DifficultyAdjustment.GrowthMultiplier;
				}
				double steps = Math.Max(0, (Math.Max(1, level) - 1) * growthMultiplier + offset);
				return BaseMonsterHealth * Math.Pow(MonsterHealthGrowth, steps);
			}
		}

		private double LevelGold
		{
			get { return LevelHealth / MonsterHealthPerGold; }
		}

		public MonsterDef CreateMonsterDef(int monsterID, Dictionary<string, object> properties = null)
		{
			return CreateMonsterDef(CrusadersGameDataSet.Instance.GetMonsterDefByID(monsterID), properties);
		}

		/// <summary>
		/// A copy of def made for this level: its health, gold and attack follow the level and the
		/// rules, and properties (then the rules' added properties) are laid over its own.
		/// </summary>
		public MonsterDef CreateMonsterDef(MonsterDef def, Dictionary<string, object> properties = null)
		{
			MonsterDef monsterDef = def.Copy();

			AddProperties(monsterDef, properties);
			if (Rules != null && Rules.AddedMonsterProperties != null
				&& (!areaDef.IsBossArea || Rules.AddMonsterPropertiesToBossAreas)
				&& (Rules.AddedMonsterPropertiesIgnoreIDs == null || !Rules.AddedMonsterPropertiesIgnoreIDs.Contains(def.ID)))
			{
				AddProperties(monsterDef, Rules.AddedMonsterProperties);
			}

			double healthMultiplier = Rules != null ? Rules.MonsterHealthMultiplier : 1;
			double goldMultiplier = Rules != null ? Rules.MonsterGoldMultiplier : 1;
			double damageMultiplier = Rules != null ? Rules.MonsterDamageModifier : 1;
			double speedMultiplier = Rules != null ? Rules.MonsterMoveSpeedMultiplier : 1;

			monsterDef.Level = level;
			monsterDef.MaxHealth = monsterDef.OverrideHealth ?? LevelHealth * monsterDef.HealthMultiplier * healthMultiplier;
			monsterDef.Gold = LevelGold * monsterDef.GoldMultiplier * goldMultiplier;
			monsterDef.AttackDamage = BaseMonsterAttackDamage * monsterDef.DamageMod * damageMultiplier;
			monsterDef.Speed *= speedMultiplier;

			return monsterDef;
		}

		private static void AddProperties(MonsterDef monsterDef, Dictionary<string, object> properties)
		{
			if (properties == null || properties.Count == 0)
			{
				return;
			}

			monsterDef.StartModifyProperties();
			foreach (KeyValuePair<string, object> property in properties)
			{
				monsterDef.Properties[property.Key] = property.Value;
			}
			monsterDef.ProcessProperties();
		}

		/// <summary>
		/// A treasure monster: it drops TreasureGoldMultiplier times the gold. A percent of 0 or
		/// more sets its health to that percent of an ordinary monster's here; -1 keeps the usual
		/// health.
		/// </summary>
		public MonsterDef CreateTreasureMonster(double percent)
		{
			int monsterID;
			if (Rules != null && Rules.OverrideTreasureMonsterIDs != null && Rules.OverrideTreasureMonsterIDs.Count > 0)
			{
				monsterID = Rules.OverrideTreasureMonsterIDs.GetRandomElement();
			}
			else
			{
				monsterID = SpawnMonsterIDs.GetRandomElement();
			}

			MonsterDef monsterDef = CreateMonsterDef(monsterID);
			monsterDef.TreasureMonster = true;
			monsterDef.Gold *= TreasureGoldMultiplier;
			if (percent >= 0)
			{
				monsterDef.MaxHealth = Math.Max(1, LevelHealth * percent / 100.0);
			}
			return monsterDef;
		}

		/// <summary>
		/// The monsters of boss wave number wave (from 1), or null past the last wave.
		/// </summary>
		public List<MonsterDef> GetBossWave(int wave)
		{
			if (wave < 1 || wave > areaDef.Bosses.Count)
			{
				return null;
			}
			return areaDef.Bosses[wave - 1].Select(id => CreateMonsterDef(id)).ToList();
		}

		/// <summary>
		/// The boss of the last wave, with properties laid over it, or null for an area without a
		/// boss.
		/// </summary>
		public MonsterDef GetLastBossMonster(Dictionary<string, object> properties)
		{
			if (!areaDef.IsBossArea)
			{
				return null;
			}

			List<int> lastWave = areaDef.Bosses[areaDef.Bosses.Count - 1];
			MonsterDef boss = CreateMonsterDef(lastWave[lastWave.Count - 1], properties);
			boss.Boss = true;
			return boss;
		}

		/// <summary>
		/// Ids of the monsters that spawn here: the area's list, or every monster of its boss
		/// waves.
		/// </summary>
		private List<int> SpawnMonsterIDs
		{
			get
			{
				if (areaDef.Monsters.Count > 0)
				{
					return areaDef.Monsters;
				}
				return areaDef.Bosses.SelectMany(wave => wave).ToList();
			}
		}

		private List<MonsterDef> SpawnMonsterDefs
		{
			get { return SpawnMonsterIDs.Select(id => CreateMonsterDef(id)).ToList(); }
		}

		public double GetAverageMonsterHealth()
		{
			List<MonsterDef> defs = SpawnMonsterDefs;
			if (defs.Count == 0)
			{
				return LevelHealth;
			}
			return defs.Average(def => def.MaxHealth * def.AdditionalHealthMultiplier);
		}

		/// <summary>
		/// Average gold dropped by a monster here.
		/// </summary>
		public double MonsterGold
		{
			get
			{
				List<MonsterDef> defs = SpawnMonsterDefs;
				if (defs.Count == 0)
				{
					return LevelGold;
				}
				return defs.Average(def => def.Gold);
			}
		}

		/// <summary>
		/// A wave is 1 plus the size of a normal sample (0.8 on average), times the rules' enemy
		/// multiplier, held to 1 to 4 times that multiplier; a boss area spawns its first wave.
		/// </summary>
		public int GetAverageNumberOfMonstersPerWave()
		{
			if (areaDef.IsBossArea)
			{
				return areaDef.Bosses[0].Count;
			}

			double multiplier = Rules != null ? Rules.EnemyMultiplier : 1;
			double average = multiplier * (1 + Math.Sqrt(2 / Math.PI));
			int min = (int)Math.Round(multiplier);
			int max = (int)Math.Round(4 * multiplier);
			return Math.Max(min, Math.Min(max, (int)Math.Round(average)));
		}

		/// <summary>
		/// Seconds from a monster's spawn until it reaches the formation: the run-in at spawn speed,
		/// then the walk across the play area at its own speed.
		/// </summary>
		public double GetMonsterAverageTimeUntilAttack()
		{
			double spawnSpeedMultiplier = Rules != null ? Rules.SpawnSpeedMultiplier : 1;
			double runIn = (Monster.MONSTER_SPAWN_X_OFFSCREEN + Monster.MONSTER_TRANSITION_THRESHOLD) / (Monster.BaseSpawnSpeed * spawnSpeedMultiplier);

			List<MonsterDef> defs = SpawnMonsterDefs;
			double speed = defs.Count > 0 ? defs.Average(def => def.Speed) : new MonsterDef().Speed;
			double walk = (GamePlayAreaRect.DEFAULT_PLAY_AREA_WIDTH - GamePlayAreaRect.DEFAULT_FORMATION_WIDTH) / Math.Max(1, speed);

			return runIn + walk;
		}

		#endregion

		public override string ToString()
		{
			return "AreaLevel " + level + " (area " + area + ")";
		}
	}
}
